using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays a host script from the start of the game, with the player's files in a folder of its own.
public static class Play
{
    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "catfactory-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    public static string Run(string script, string home = null)
    {
        Environment.SetEnvironmentVariable("HOME", home ?? NewHome());
        var output = new StringWriter();
        var host = new GameHost(output);
        host.Start();
        bool ok = host.Run(script.Split('\n'));
        Assert.True(ok, output.ToString());
        return output.ToString();
    }
}
