/// <summary>
/// Base for keyed records: a single string Id, null until set.
/// </summary>
public class BaseKeyData
{
    public string Id;
}
