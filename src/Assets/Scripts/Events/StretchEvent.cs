/// <summary>
/// Big fading notice with stretch icon, title and text keys.
/// </summary>
public class StretchEvent : Event
{
	public StretchEvent()
	{
		this.Fade = true;
		this.SpriteKey = "UI/STRETCH_ICON";
		this.TitleKey = "STRETCH_TITLE";
		this.TextKey = "STRETCH_TEXT";
		this.Big = true;
	}
}
