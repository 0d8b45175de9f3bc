using UnityEngine;

// satisfy a number of cats of one base type (Key) in the shops
public class SatisfyQuest : Quest
{
    public SatisfyQuest() { }
    public SatisfyQuest(string key, int max, float rewardScale = 1f)
    {
        Activate();
        TextKey = "SATISFY_QUEST";
        Key = key;
        SpriteKey = "Items/" + key + "_DEFAULT";
        InputKey = key + "_NAME";
        Max = max;
        VisibleThreshold = Mathf.RoundToInt(0.2f * max);
        AddRandomReward(Mathf.RoundToInt(rewardScale * max));
    }

    public override bool IsSatisfy()
    {
        return true;
    }
}
