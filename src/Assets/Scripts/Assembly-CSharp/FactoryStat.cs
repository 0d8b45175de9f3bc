/// <summary>
/// Keyed data with one flag, NoCategory, false by default.
/// </summary>
public class FactoryStat : BaseKeyData
{
    public bool NoCategory;
}
