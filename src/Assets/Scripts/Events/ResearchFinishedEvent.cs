/// <summary>
/// Non-stackable, wiki-linked notice for finished research on itemType, with FadeTimer 200.
/// </summary>
public class ResearchFinishedEvent : Event
{
	public ResearchFinishedEvent(string itemType)
	{
		this.IconTooltip = true;
		this.ToWiki = true;
		this.Fade = true;
		this.FadeTimer = 200;
		this.Key = itemType;
		this.SpriteKey = "Buildings/Icons/" + itemType + "_ICON";
		this.TextKey = "RESEARCH_FINISHED";
		this.Stackable = false;
		this.IndicatorColorKey = "RESEARCH_FINISHED_EVENT";
	}

	/// <summary>
	/// A merge swaps to the incoming event's icon built from its Key, e.g. Key "X" gives
	/// "Buildings/Icons/X_ICON".
	/// </summary>
	public override void MergeEvent(Event ev)
	{
		this.SpriteKey = "Buildings/Icons/" + ev.Key + "_ICON";
		this.TextKey = "RESEARCH_FINISHED";
	}
}
