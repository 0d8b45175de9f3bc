/// <summary>
/// Decides whether a character look is unlocked by checking, in order: already obtained, promo code
/// redeemed, hidden (locked), a named legendary cat satisfied, a positive cost (locked), then
/// progress toward a goal. GetUnlockProgress reads ProduceUnlockTrigger as "item,quality,target",
/// with the quality optional, and sums crafted counts from that quality up. Otherwise it reads
/// SatisfyCats as "cat,target" and takes the satisfied count. For "X,2,50" with crafted counts
/// [5,4,3,2] it returns (5, 50). A zero target, or neither field set, counts as unlocked.
/// GetUnlockTriggerKey returns the first part of the first trigger field that is set.
/// </summary>
public class CharacterVisualOption : BaseKeyData
{
    public int Cost;
    public bool Promo;
    public bool Hidden;
    public string UnlockedWithLegendaryCat = string.Empty;
    public string ProduceUnlockTrigger = string.Empty;
    public string SatisfyCats = string.Empty;

    public Pair<float, float> GetUnlockProgress()
    {
        var result = new Pair<float, float>(0f, 0f);
        var data = ActiveComponent.Model.CurrentData;

        if (!string.IsNullOrEmpty(ProduceUnlockTrigger))
        {
            var parts = ProduceUnlockTrigger.Split(',');
            var firstQuality = parts.Length > 2 ? int.Parse(parts[1]) : 0;
            result.Second = float.Parse(parts[parts.Length - 1]);
            if (data.TotalItemsCraftedWithQuality.ContainsKey(parts[0]))
            {
                var crafted = data.TotalItemsCraftedWithQuality[parts[0]];
                var sum = 0;
                for (var i = firstQuality; i < crafted.Count; i++)
                    sum += crafted[i];
                result.First = sum;
            }
        }
        else if (!string.IsNullOrEmpty(SatisfyCats))
        {
            var parts = SatisfyCats.Split(',');
            result.Second = float.Parse(parts[parts.Length - 1]);
            if (data.TotalBaseCatSatisfied.ContainsKey(parts[0]))
                result.First = data.TotalBaseCatSatisfied[parts[0]];
        }

        return result;
    }

    public string GetUnlockTriggerKey()
    {
        if (!string.IsNullOrEmpty(UnlockedWithLegendaryCat))
            return UnlockedWithLegendaryCat;
        if (!string.IsNullOrEmpty(ProduceUnlockTrigger))
            return ProduceUnlockTrigger.Split(',')[0];
        if (!string.IsNullOrEmpty(SatisfyCats))
            return SatisfyCats.Split(',')[0];
        return string.Empty;
    }

    public bool IsUnlocked()
    {
        var data = ActiveComponent.Model.CurrentData;
        if (data.ObtainedCharacterVisual.Contains(Id))
            return true;
        if (Promo)
            return ActiveComponent.Model.GlobalData.UnlockedPromoCodes.Contains(Id);
        if (Hidden)
            return false;
        if (!string.IsNullOrEmpty(UnlockedWithLegendaryCat))
            return data.SatisfiedLegendaryCats.Contains(UnlockedWithLegendaryCat);
        if (Cost > 0)
            return false;
        var progress = GetUnlockProgress();
        if (progress.Second == 0)
            return true;
        return progress.First >= progress.Second;
    }
}
