
/// <summary>
/// Research-linked notice for an unlocked upgrade, with its own extra and indicator colours; e.g.
/// ParentId "P" and UpgradeType "T" give icons "Buildings/Icons/P_ICON" and
/// "Buildings/Upgrades/UPGRADE_T".
/// </summary>
public class UnlockFinishedEvent : Event
{
	public UnlockFinishedEvent()
	{
	}

	public UnlockFinishedEvent(BuildingUpgrade up)
	{
		this.IconTooltip = true;
		this.ToResearch = true;
		this.Fade = true;
		this.FadeTimer = 200;
		this.Key = up.Id;
		this.SpriteKey = "Buildings/Icons/" + up.ParentId + "_ICON";
		this.ExtraKey = "Buildings/Upgrades/UPGRADE_" + up.UpgradeType;
		this.TextKey = "UNLOCK_FINISHED";
		this.ExtraColorKey = "UNLOCKED_UPGRADE_COLOR";
		this.Stackable = false;
		this.IndicatorColorKey = "UNLOCK_FINISHED_EVENT";
	}
}
