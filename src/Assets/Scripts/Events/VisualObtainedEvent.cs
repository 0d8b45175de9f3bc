/// <summary>
/// Fading notice for an obtained visual, with ToCharacter set and an icon from
/// "Character/Icons/key_ICON".
/// </summary>
public class VisualObtainedEvent : Event
{
	public VisualObtainedEvent()
	{
	}

	public VisualObtainedEvent(string key)
	{
		this.Fade = true;
		this.SpriteKey = "Character/Icons/" + key + "_ICON";
		this.TextKey = "VISUAL_OBTAINED";
		this.Key = key;
		this.IconTooltip = true;
		this.ToCharacter = true;
	}
}
