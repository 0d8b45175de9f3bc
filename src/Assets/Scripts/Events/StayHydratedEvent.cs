/// <summary>
/// Big fading notice with the stay-hydrated icon, title and text keys.
/// </summary>
public class StayHydratedEvent : Event
{
	public StayHydratedEvent()
	{
		this.Fade = true;
		this.SpriteKey = "UI/STAY_HYDRATED_ICON";
		this.TitleKey = "STAY_HYDRATED_EVENT_TITLE";
		this.TextKey = "STAY_HYDRATED_EVENT_TEXT";
		this.Big = true;
	}
}
