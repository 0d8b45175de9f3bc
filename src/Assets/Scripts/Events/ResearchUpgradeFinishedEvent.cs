
/// <summary>
/// Notice for a finished building upgrade that links to research, not the wiki; e.g. ParentId "P"
/// and UpgradeType "T" give icons "Buildings/Icons/P_ICON" and "Buildings/Upgrades/UPGRADE_T".
/// </summary>
public class ResearchUpgradeFinishedEvent : Event
{
	public ResearchUpgradeFinishedEvent()
	{
	}

	public ResearchUpgradeFinishedEvent(BuildingUpgrade up)
	{
		this.IconTooltip = true;
		this.ToResearch = true;
		this.ToWiki = false;
		this.Fade = true;
		this.FadeTimer = 200;
		this.Key = up.Id;
		this.SpriteKey = "Buildings/Icons/" + up.ParentId + "_ICON";
		this.ExtraKey = "Buildings/Upgrades/UPGRADE_" + up.UpgradeType;
		this.TextKey = "RESEARCH_UPGRADE_FINISHED";
		this.Stackable = false;
		this.IndicatorColorKey = "RESEARCH_FINISHED_EVENT";
	}
}
