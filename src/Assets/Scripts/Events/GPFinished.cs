/// <summary>
/// Notice for a finished global progression point, with a wiki link keyed by id.
/// </summary>
public class GPFinished : Event
{
	public GPFinished(string id)
	{
		this.IconTooltip = true;
		this.Fade = true;
		this.ToWiki = true;
		this.Key = id;
		this.SpriteKey = "GlobalProgression/" + id + "_ICON";
		this.TextKey = "GLOBAL_PROGRESSION_POINT_FINISHED_TEXT";
		GlobalProgressionPoint globalProgressionPoint = ActiveComponent.StaticData.GlobalProgression.Find((GlobalProgressionPoint gp) => gp.Id == id);
		// A matching point with comics in a campaign game becomes a story-chapter notice;
		// otherwise, including no match, the generic text stays.
		if (globalProgressionPoint != null && !string.IsNullOrEmpty(globalProgressionPoint.Comics) && ActiveComponent.Model.CurrentData.GameType == "CAMPAIGN")
		{
			this.TextKey = "NEW_STORY_CHAPTER";
			this.ReplaceKeys.Add(globalProgressionPoint.Comics + "_NAME");
			this.ComicsKey = globalProgressionPoint.Comics;
			this.FadeTimer = 600;
			this.SpriteKey = "COMICS_ICON";
		}
		this.IndicatorColorKey = "GP_FINISHED_EVENT";
	}
}
