/// <summary>
/// A keyed record that adds one text field, empty by default.
/// </summary>
public class Language : BaseKeyData
{
	public string Text = string.Empty;
}
