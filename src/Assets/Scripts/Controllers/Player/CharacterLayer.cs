/*
 * Keeps a layer's options as one semicolon-separated string and, after Init, as a list of its
 * non-empty parts.
 */
using System.Collections.Generic;

public class CharacterLayer : BaseKeyData
{
    public string options = string.Empty;
    public List<string> Options = new List<string>();
    public bool OnlyMenu;
    public bool Hidden;

    /// <summary>
    /// Init must run before Options is read. For example, "a;;b;" yields [a, b].
    /// </summary>
    public void Init()
    {
        Options = new List<string>();
        foreach (string option in options.Split(';'))
        {
            if (option.Length > 0)
            {
                Options.Add(option);
            }
        }
    }
}
