public class HolidaysEvent : Event
{
	public HolidaysEvent()
	{
		this.Fade = true;
		// Carries both a title and a body key, with Big set.
		this.Big = true;
		this.SpriteKey = "UI/HOLIDAY_ICON";
		this.TitleKey = "HOLIDAY_EVENT_TITLE";
		this.TextKey = "HOLIDAY_EVENT_TEXT";
	}
}
