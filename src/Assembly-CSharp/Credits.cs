/// <summary>
/// Plain data with ten text fields for credit sections, each starting empty rather than null, and
/// no behaviour.
/// </summary>
public class Credits
{
    public string AlphaCredits_0 = string.Empty;
    public string AlphaCredits_1 = string.Empty;
    public string AlphaCredits_2 = string.Empty;
    public string Thanks = string.Empty;
    public string Moderators = string.Empty;
    public string Streamers_0 = string.Empty;
    public string Streamers_1 = string.Empty;
    public string Streamers_2 = string.Empty;
    public string Developers = string.Empty;
    public string EduCredits = string.Empty;
}
