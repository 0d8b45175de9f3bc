/// <summary>
/// Data record of a researcher perk: a weight, experience and quality multipliers, added money and
/// time, and preferred item categories. GetPropertiesCount counts the fields that differ from their
/// neutral value (1 for the multipliers, 0 or empty otherwise), leaving Weight out; ExpMult 1.5
/// with AddMoney 10 gives 2.
/// </summary>
public class ResearcherPerk : BaseKeyData
{
    public float Weight;
    public float ExpMult = 1.0f;
    public float QualityMult = 1.0f;
    public int AddMoney;
    public int AddTime;
    public string PrefItemCategories = string.Empty;

    public int GetPropertiesCount()
    {
        int count = 0;
        if (ExpMult != 1.0f)
        {
            count++;
        }
        if (QualityMult != 1.0f)
        {
            count++;
        }
        if (AddMoney != 0)
        {
            count++;
        }
        if (AddTime != 0)
        {
            count++;
        }
        if (!string.IsNullOrEmpty(PrefItemCategories))
        {
            count++;
        }
        return count;
    }
}
