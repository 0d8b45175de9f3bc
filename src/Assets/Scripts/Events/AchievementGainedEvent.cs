/// <summary>
/// Big, non-stackable notice built from an achievement id, e.g. id "A" gives keys "A_TITLE",
/// "A_BODY" and sprite "Achievements/A".
/// </summary>
public class AchievementGainedEvent : Event
{
	public AchievementGainedEvent(string id)
	{
		this.Stackable = false;
		this.FadeTimer = 200;
		this.Key = id + "_TITLE";
		this.SpriteKey = "Achievements/" + id;
		this.TitleKey = "ACHIEVEMENT_GAINED";
		this.TextKey = id + "_BODY";
		this.Big = true;
		this.IndicatorColorKey = "ACHIEVEMENT_GAINED_EVENT";
	}
}
