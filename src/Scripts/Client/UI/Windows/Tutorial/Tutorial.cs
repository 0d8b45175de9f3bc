/// <summary>
/// Data record adding nothing to BaseKeyData.
/// </summary>
public class Tutorial : BaseKeyData
{
}
