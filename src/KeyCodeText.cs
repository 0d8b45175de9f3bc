/// <summary>
/// A keyed record that pairs its Id with a text, empty by default.
/// </summary>
public class KeyCodeText : BaseKeyData
{
    public string Text = string.Empty;
}
