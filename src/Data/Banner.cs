/*
 * Holds semicolon-separated name strings for the background, frame, main and extra banner parts.
 * Init splits each into the matching list, and the lists stay empty until Init runs.
 */
using System.Collections.Generic;

public class Banner
{
    public string background = string.Empty;
    public string frame = string.Empty;
    public string main = string.Empty;
    public string extra = string.Empty;

    public List<string> BackGrounds = new List<string>();
    public List<string> Frames = new List<string>();
    public List<string> Mains = new List<string>();
    public List<string> Extras = new List<string>();

    public void Init()
    {
        // Splitting an empty string yields one empty entry, so a blank field becomes a list
        // holding "" rather than an empty list.
        BackGrounds = new List<string>(background.Split(';'));
        Frames = new List<string>(frame.Split(';'));
        Mains = new List<string>(main.Split(';'));
        Extras = new List<string>(extra.Split(';'));
    }
}
