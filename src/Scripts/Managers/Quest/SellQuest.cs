/*
 * Builds a quest to sell one item key, with text, sprite and name keys derived from that key, and
 * one randomly chosen reward scaled by rewardScale times max.
 */
using UnityEngine;
using UnityEngine.UI;

public class SellQuest : Quest
{
    public SellQuest() { }
    public SellQuest(string key, int max, float rewardScale)
    {
        TickInterracted = ActiveComponent.Model.CurrentData.Tick;
        TextKey = "SELL_QUEST";
        Key = key;
        SpriteKey = "Items/" + key;
        InputKey = key + "_NAME";
        Max = max;
        // Threshold is 20% of max, rounded; for example, max 12 gives 2.
        VisibleThreshold = Mathf.RoundToInt(0.2f * max);
        var r = Logic.Random(0f, 1f);
        // Odds are 5% CAT_KNOWLEDGE, 20% COPPER, 45% METAL, and 30% GOLD if SHOP_T3 is researched,
        // otherwise METAL. For example, rewardScale 2 and max 30 give 60, which yields knowledge 6
        // (integer division by 10, minimum 3), copper 30, metal 60 or gold 6.
        if (r < 0.05f)
            Rewards.Add("CAT_KNOWLEDGE", Mathf.Max(3, Mathf.Min(100, Mathf.RoundToInt(rewardScale * max)) / 10));
        else if (r < 0.25f)
            Rewards.Add("COPPER", Mathf.Min(100, Mathf.RoundToInt(rewardScale * max * 0.5f)));
        else if (r < 0.7f)
            Rewards.Add("METAL", Mathf.Min(100, Mathf.RoundToInt(rewardScale * max)));
        else if (ActiveComponent.Model.CurrentData.Researches.Find(i => i.Id == "SHOP_T3").IsResearched())
            Rewards.Add("GOLD", Mathf.Max(1, Mathf.Min(100, Mathf.RoundToInt(rewardScale * max * 0.1f))));
        else
            Rewards.Add("METAL", Mathf.Min(100, Mathf.RoundToInt(rewardScale * max)));
    }

    public override bool IsSell()
    {
        return true;
    }
}
