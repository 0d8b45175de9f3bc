/*
 * Quest counting completed researches under Key "RESEARCH", visible from the start, whose random
 * reward is sized at ten per research: max 5 gives 50.
 */
using UnityEngine;

// complete a number of researches
public class ResearchQuest : Quest
{
    public ResearchQuest() { }
    public ResearchQuest(int max)
    {
        Activate();
        TextKey = "RESEARCH_QUEST";
        Key = "RESEARCH";
        SpriteKey = "StatIcons/RESEARCH";
        Max = max;
        VisibleThreshold = 0;
        AddRandomReward(Mathf.RoundToInt(10f * max));
    }

    public override bool IsResearch()
    {
        return true;
    }
}
