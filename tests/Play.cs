using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays host scripts from the start of the game, with the player's files in a folder of its own.
public class Play
{
    /// <summary>
    /// The opening every campaign test shares: it starts a new campaign on normal difficulty, waits
    /// for it to load, then closes the comic.
    /// </summary>
    public const string NewCampaign = "frames 5\nclick MainMenu/MenuBtnsContainer/NewCampaignBtn\nclick MainMenu/DifficultyWindow/NormalStart\nframes 400\nclick UI/Comics/Ok\nframes 60\n";

    readonly StringWriter output = new StringWriter();
    readonly GameHost host;

    public Play(string home = null)
    {
        // Set before the host is made so that this game reads and writes its player files in this
        // folder; tests that pass the same folder share those files.
        Environment.SetEnvironmentVariable("HOME", home ?? NewHome());
        host = new GameHost(output);
        host.Start();
    }

    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "catfactory-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    // Plays more of the script in this game; returns what the host printed for it.
    public string Do(string script)
    {
        // Where this script's output begins, so only what it printed is returned.
        int start = output.GetStringBuilder().Length;
        bool ok = host.Run(script.Split('\n'));
        // Carriage returns are dropped so assertions can match lines ending in "\n" on every
        // platform.
        string printed = output.ToString().Substring(start).Replace("\r", "");
        Assert.True(ok, printed);
        return printed;
    }

    public static string Run(string script, string home = null)
    {
        return new Play(home).Do(script);
    }
}
