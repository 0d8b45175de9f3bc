/*
 * Constructing a tier-unlock notice also runs side effects: it sends an event through Program.Amp
 * and unlocks achievements, so each construction matters beyond display.
 */
using System.Collections.Generic;

public class TradingTierUnlockedEvent : Event
{
	/// <summary>
	/// Runs none of the side effects below.
	/// </summary>
	public TradingTierUnlockedEvent()
	{
	}

	public TradingTierUnlockedEvent(string org, int tier)
	{
		// The payload records organization, tier and the current tick.
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		dictionary.Add("organization", org);
		dictionary.Add("tier", tier);
		dictionary.Add("ticks", ActiveComponent.Model.CurrentData.Tick);
		ActiveComponent.Program.Amp.Event("traingTierUnlocked", dictionary, null);
		// Any unlock grants the second-tier achievement; tier 4 also grants the max-tier one.
		Logic.UnlockAchievement("SECOND_TRADE_TIER", false);
		if (tier == 4)
		{
			Logic.UnlockAchievement("MAX_TRADE_TIER", false);
		}
		this.Fade = true;
		this.SpriteKey = "UI/Organizations/" + org + "_" + tier;
		this.TextKey = "NEW_TRADING_TIER_UNLOCKED";
		this.Key = org;
		this.Tier = tier;
		this.IconTooltip = true;
		this.ToTradingOrg = true;
		this.IndicatorColorKey = "TRADING_TIER_UNLOCKED";
		this.FadeTimer = 600;
	}

	public int Tier;
}
