/*
 * Quest to craft max buildings of one key, shown with that key's building icon. It becomes visible
 * at a fifth of max (max 12 gives 2.4, rounded to 2), and its random reward is sized rewardScale ×
 * max.
 */
using UnityEngine;

// craft a number of buildings of one type (Key)
public class ProduceQuest : Quest
{
    public ProduceQuest() { }
    public ProduceQuest(string key, int max, float rewardScale)
    {
        Activate();
        TextKey = "PRODUCE_QUEST";
        Key = key;
        SpriteKey = "Buildings/Icons/" + key + "_ICON";
        InputKey = key + "_NAME";
        Max = max;
        VisibleThreshold = Mathf.RoundToInt(0.2f * max);
        AddRandomReward(Mathf.RoundToInt(rewardScale * max));
    }

    public override bool IsProduce()
    {
        return true;
    }
}
