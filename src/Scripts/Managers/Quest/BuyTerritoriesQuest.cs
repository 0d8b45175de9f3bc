using UnityEngine;

// buy a number of territories; the reward is money, or a reward picked by chance when randomReward is set
public class BuyTerritoriesQuest : Quest
{
    public BuyTerritoriesQuest() { }
    public BuyTerritoriesQuest(int max, float rewardScale, bool randomReward)
    {
        Activate();
        TextKey = "BUY_TERRITORIES_QUEST";
        Key = "TERRITORY";
        SpriteKey = "UI/TERRITORY_ICON";
        Max = max;
        VisibleThreshold = 0;
        if (randomReward)
        {
            AddRandomReward(Mathf.RoundToInt(25f * rewardScale * max));
        }
        else
        {
            Rewards.Add("COIN", Mathf.Max(1, Mathf.RoundToInt(100f * rewardScale * max)));
        }
    }
}
