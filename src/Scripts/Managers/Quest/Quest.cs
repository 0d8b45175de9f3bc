/*
 * Base of all quests: a counter Cur that Inc raises toward Max, a visibility threshold, and a
 * table of rewards that Reward pays out. Subclass constructors call Activate and AddRandomReward,
 * both of which read Model.CurrentData. GiveReward turns each reward key into money, research
 * points, crafted buildings or pocket items.
 */
using System.Collections.Generic;
using UnityEngine;

public class Quest
{
    public string Id = string.Empty;
    public string Key = string.Empty;
    public string TextKey = string.Empty;
    public string SpriteKey = string.Empty;
    public string InputKey = string.Empty;
    public Dictionary<string, int> Rewards = new Dictionary<string, int>();
    public Dictionary<string, int> RewardsQuality = new Dictionary<string, int>();
    public int Max;
    public int Cur;
    public int VisibleThreshold;
    // last tick the quest made progress; quests left untouched too long are dropped by the quests view
    public int TickInterracted;
    public int ActivationTime;

    // also used by the save loader, so it must not touch the model
    public Quest()
    {
    }

    protected void Activate()
    {
        TickInterracted = ActiveComponent.Model.CurrentData.Tick;
        ActivationTime = ActiveComponent.Model.CurrentData.Tick;
    }

    // one reward picked by chance, its size growing with value
    protected void AddRandomReward(int value)
    {
        // Clamped to at least 1, so every case below gives a positive count.
        value = Mathf.Max(1, value);
        float r = Logic.Random(0f, 1f);
        BuildingData goldResearch = ActiveComponent.Model.CurrentData.Researches.Find(i => i.Id == "SHOP_T3");
        // Worked for value 50: below 0.05, CAT_KNOWLEDGE gets Max(3, 50 / 10) = 5; below 0.3, GOLD
        // gets 5 if SHOP_T3 is researched, otherwise the draw falls through to the next case;
        // below 0.5, COPPER gets 25; otherwise METAL gets 50. Knowledge caps at 10, the others at
        // 100.
        if (r < 0.05f)
        {
            Rewards.Add("CAT_KNOWLEDGE", Mathf.Max(3, Mathf.Min(100, value) / 10));
        }
        else if (r < 0.3f && goldResearch != null && goldResearch.IsResearched())
        {
            Rewards.Add("GOLD", Mathf.Max(1, Mathf.Min(100, value / 10)));
        }
        else if (r < 0.5f)
        {
            Rewards.Add("COPPER", Mathf.Max(1, Mathf.Min(100, value / 2)));
        }
        else
        {
            Rewards.Add("METAL", Mathf.Min(100, value));
        }
    }

    public void Inc()
    {
        Inc(1);
    }

    /// <summary>
    /// Non-positive steps are ignored and don't refresh TickInterracted; Cur never passes Max, so
    /// Max 10, Cur 8 and Inc(5) give 10.
    /// </summary>
    public void Inc(int value)
    {
        if (value <= 0)
        {
            return;
        }
        TickInterracted = ActiveComponent.Model.CurrentData.Tick;
        Cur = Mathf.Min(Max, Cur + value);
    }

    public bool IsCompleted()
    {
        return Cur >= Max;
    }

    public bool IsVisible()
    {
        return Cur >= VisibleThreshold;
    }

    public float GetProgress()
    {
        // A quest with no target counts as done, which also keeps the division below off zero.
        if (Max <= 0)
        {
            return 1f;
        }
        return Mathf.Clamp01((float)Cur / Max);
    }

    public void Reward()
    {
        foreach (KeyValuePair<string, int> reward in Rewards)
        {
            // Quality defaults to 0 for rewards without an entry in RewardsQuality.
            int quality = 0;
            if (RewardsQuality.ContainsKey(reward.Key))
            {
                quality = RewardsQuality[reward.Key];
            }
            GiveReward(reward.Key, reward.Value, quality);
        }
    }

    private static void GiveReward(string key, int count, int quality)
    {
        if (count <= 0)
        {
            return;
        }
        if (key == "COIN")
        {
            ActiveComponent.Model.CurrentData.FullMoney += count;
            Logic.AddFactoryStat("INCOME", count);
        }
        else if (key == "CAT_KNOWLEDGE")
        {
            // Gives one point per count, each to a research picked at random from a list fetched
            // again every time; giving stops early once that list is empty.
            for (int i = 0; i < count; i++)
            {
                List<string> researches = Logic.GetResearchesForCatKnowledge();
                if (researches.Count == 0)
                {
                    break;
                }
                Logic.AddPointToResearch(1f, researches.GetRandomItem(), true);
                Logic.AddFactoryStat("RANDOM_SCIENCE", 1f);
            }
        }
        else if (Logic.IsBuilding(key))
        {
            // Building keys are credited as crafted buildings, and listeners of
            // OnCraftedBuildingsUpdated are told.
            Logic.AddCraftedBuilding(key, count);
            ActiveComponent.Model.OnCraftedBuildingsUpdated.Invoke();
        }
        else
        {
            // Any other key is an item added to the player's pocket at the given quality, and the
            // pocket's PrevSaveValid is cleared.
            PlayerPocket pocket = ActiveComponent.Model.CurrentData.PlayerPocket;
            pocket.AddItems(key, quality, count, true);
            pocket.PrevSaveValid = false;
        }
    }

    public virtual bool IsSell()
    {
        return false;
    }

    public virtual bool IsProduce()
    {
        return false;
    }

    public virtual bool IsProduceItem()
    {
        return false;
    }

    public virtual bool IsSatisfy()
    {
        return false;
    }

    public virtual bool IsResearch()
    {
        return false;
    }

    public virtual bool IsHire()
    {
        return false;
    }
}
