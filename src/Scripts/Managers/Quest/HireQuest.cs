/*
 * Quest counting hires under Key "HIRE", visible from the start, whose random reward is sized at
 * ten per hire: max 3 gives a value of 30.
 */
using UnityEngine;

// hire a number of researchers
public class HireQuest : Quest
{
    public HireQuest() { }
    public HireQuest(int max)
    {
        Activate();
        TextKey = "HIRE_QUEST";
        Key = "HIRE";
        SpriteKey = "UI/HIRE_ICON";
        Max = max;
        VisibleThreshold = 0;
        AddRandomReward(Mathf.RoundToInt(10f * max));
    }

    public override bool IsHire()
    {
        return true;
    }
}
