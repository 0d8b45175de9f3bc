using UnityEngine;

// produce a number of items of one type (Key); a negative visibleThreshold means the usual fifth of Max
public class ProduceItemQuest : Quest
{
    public ProduceItemQuest() { }
    public ProduceItemQuest(string key, int max, float rewardScale = 1f, int visibleThreshold = -1)
    {
        Activate();
        TextKey = "PRODUCE_ITEM_QUEST";
        Key = key;
        SpriteKey = "Items/" + key;
        InputKey = key + "_NAME";
        Max = max;
        VisibleThreshold = visibleThreshold >= 0 ? visibleThreshold : Mathf.RoundToInt(0.2f * max);
        AddRandomReward(Mathf.RoundToInt(rewardScale * max));
    }

    public override bool IsProduceItem()
    {
        return true;
    }
}
