/// <summary>
/// A keyed record with two hide flags, both false unless set.
/// </summary>
public class Achievement : BaseKeyData
{
    public bool Hidden;
    public bool HiddenAchievement;
}
