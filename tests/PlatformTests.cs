/*
 * Tests Twitch sign-in and its chat and PubSub events, achievements and their handoff to
 * GogManager, and the analytics events recorded by Amp. A Play instance keeps one game session
 * across several Do scripts, so a test can switch between scripted input and direct calls on the
 * live model through M and D. Twitch sign-in is driven from outside like a browser would: the test
 * fetches the local redirect page, then posts a token with a state taken from the printed
 * authorize address. FinishTutorial and Build change the campaign state directly, so buildings and
 * post-tutorial events can be reached without playing. Web answers for the Twitch users endpoint
 * are preset in Headless.WebAnswers before the token arrives, so the game finds the channel's id
 * and login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TwitchChatConnect.Client;
using TwitchChatConnect.Data;
using TwitchLib.PubSub;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// Twitch (I1), achievements and the platform sides (I2), analytics (I3).
public class PlatformTests
{
    const string Twitch = "MainMenu/WindowsContainer/SettingsWindow/Twitch/";
    const string TwitchSettings = Twitch + "Settings/Viewport/Content/";
    const string OpenTwitch = "click MainMenu/MenuBtnsContainer/SettingsBtn\nclick MainMenu/WindowsContainer/SettingsWindow/OpenTwitch\n";
    const string UsersUrl = "https://api.twitch.tv/helix/users";
    const string ExitToMenu = "key Escape\nclick UI/Settings/Settings/Buttons/ExitButton\nframes 300\n";

    /// <summary>
    /// Shared by all requests; the five second timeout keeps a listener that never answers from
    /// hanging a test.
    /// </summary>
    static readonly HttpClient Browser = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    readonly ITestOutputHelper log;

    public PlatformTests(ITestOutputHelper log)
    {
        this.log = log;
    }

    static Model M => ActiveComponent.Model;

    static Data D => ActiveComponent.Model.CurrentData;

    // Twitch's sign-in sends the browser to the game's local listener, which serves a page...
    static void OpenRedirectPage()
    {
        string page = Browser.GetStringAsync("http://localhost:8974/").Result;
        Assert.Contains("xhr.send(window.location)", page);
    }

    // ...that posts the address it was opened with (the token in its fragment) back to the listener, which never answers.
    static void PostBack(string token, string state)
    {
        var content = new StringContent("http://localhost:8974/#access_token=" + token + "&scope=chat%3Aread&state=" + state, Encoding.UTF8);
        Browser.PostAsync("http://localhost:8974/http%3A%2F%2Flocalhost%3A8974%2F", content).ContinueWith(t => t.Exception);
        // The post is not awaited, since the listener never answers; ContinueWith observes its
        // exception. The loop polls up to twenty times at 100 ms, so a token the game rejects,
        // such as one with a wrong state, costs about two seconds and leaves the old value in
        // place.
        for (int i = 0; i < 20 && M.TwitchOAUTH != "oauth:" + token; i++) Thread.Sleep(100);
    }

    static string State(string printed)
    {
        // Takes the digits of the state parameter from the authorize address the game printed as
        // opened; the login click is the only source of it.
        return Regex.Match(printed, @"opened https://id\.twitch\.tv/oauth2/authorize\?.*&state=(\d+)&").Groups[1].Value;
    }

    static TwitchChatMessage Chat(string user, string text, bool sub = false, int bits = 0)
    {
        return new TwitchChatMessage { User = new TwitchUser { Username = user, DisplayName = user.ToUpperInvariant(), IsSub = sub }, Message = text, Bits = bits };
    }

    static string Events(params string[] names)
    {
        // Formats each recorded event as name{key=value,...} and joins them with spaces in the
        // order Amp recorded them. With no names every event is kept; otherwise only those named,
        // so an expected string also checks their order.
        return string.Join(" ", ActiveComponent.Program.Amp.Events.Where(e => names.Length == 0 || names.Contains(e.Key))
            .Select(e => e.Key + "{" + string.Join(",", e.Value.Select(kv => kv.Key + "=" + kv.Value)) + "}"));
    }

    // The end of the campaign's tutorial (BUILD_CLOTH done), where cats, holidays and legendary cats start.
    static void FinishTutorial()
    {
        // Objectives are marked done in their static-data order up to and including BUILD_CLOTH;
        // TryAdd leaves any already done in place.
        foreach (ObjectiveData objective in ActiveComponent.StaticData.Objectives)
        {
            D.DoneObjectives.TryAdd(objective.Id);
            if (objective.Id == "BUILD_CLOTH") break;
        }
        D.TutorialDone = true;
    }

    // Places a building as the player's brush does, on the n-th free cell of the start territory around the player.
    static Building Build(string id, int n = 0)
    {
        BuildingData data = Logic.GetCraftableObject(id);
        Vector3Int c = D.PlayerCell;
        // Rings grow outward from the player's cell with radius 2 to 39, stepping by 2 on both
        // axes. A spot counts as free only when its footprint plus a one-cell border has no
        // territory, no building, no ocean or impassable biome and not the player's cell.
        for (int r = 2; r < 40; r++)
            for (int x = c.x - r; x <= c.x + r; x += 2)
                for (int y = c.y - r; y <= c.y + r; y += 2)
                {
                    bool free = true;
                    for (int i = -1; i <= data.Width && free; i++)
                        for (int j = -1; j <= data.Height && free; j++)
                        {
                            string biom = D.Bioms[0][x + i, y + j];
                            free = D.Territories[x + i, y + j] == 0 && Map.MapLayers[0].Buildings[x + i, y + j] == null &&
                                   !biom.Contains("OCEAN") && !biom.Contains("IMPASSABLE") && new Vector3Int(x + i, y + j, 0) != D.PlayerCell;
                        }
                    // With n = 1 the first free spot is skipped and the second is built on; n is
                    // decremented only for free spots.
                    if (free && n-- == 0) return ActiveComponent.Controller.MapController.Build(new Vector3Int(x, y, 0), 0, data, true);
                }
        throw new InvalidOperationException("no room for " + id);
    }

    [Fact]
    public void TwitchSignInBringsChatAndChannelEventsIntoTheGameUntilLogout()
    {
        var play = new Play();
        string login = play.Do("frames 5\n" + OpenTwitch + "click " + TwitchSettings + "Coins/Back/Enabled\ntype " + TwitchSettings + "Coins/Back/Coins 5\n" +
                               "click " + Twitch + "LoginBtn");
        // Answers the users lookup that follows a valid token, giving the channel id 4321 that the
        // PubSub topics below are built from.
        Headless.WebAnswers[UsersUrl] = "{\"data\":[{\"id\":\"4321\",\"login\":\"streamer\",\"display_name\":\"Streamer\"}]}";
        OpenRedirectPage();
        // State "1" does not match the login's state, so this token must be refused, and the empty
        // value read next checks that.
        PostBack("forged", "1");
        string forged = M.TwitchOAUTH;
        PostBack("abc123", State(login));
        play.Do("frames 5");
        bool chatAccepted = TwitchChatClient.instance.AcceptConnection();
        TwitchPubSub pubSub = TwitchPubSub.Latest;
        // The fake PubSub reports its connection here, after the token has been taken, so the
        // subscribed topics can be checked.
        pubSub.RaiseServiceConnected();

        Assert.Contains("opened https://id.twitch.tv/oauth2/authorize?client_id=&redirect_uri=http%3A%2F%2Flocalhost%3A8974%2F&state=", login);
        Assert.Equal("", forged);
        Assert.Equal("oauth:abc123", M.TwitchOAUTH);
        Assert.True(chatAccepted);
        Assert.Equal(("streamer", "oauth:abc123", "streamer"), (TwitchChatClient.instance.Config.Username, TwitchChatClient.instance.Config.UserToken, TwitchChatClient.instance.Config.ChannelName));
        Assert.Equal(new[] { "following.4321", "channel-subscribe-events-v1.4321", "raid.4321" }, pubSub.Topics);
        Assert.Equal("oauth:abc123", pubSub.OAuth);
        Assert.Equal("twitchSessionStarted{streamerName=streamer}", Events("twitchSessionStarted"));

        // In a game: chat lines become cat phrases, chatters and subscribers are kept for researcher names, bits give money.
        play.Do(Play.NewCampaign + "key Escape\nframes 5");
        Assert.True(M.GlobalData.LastSessionLaunchedWithTwitch);
        int money = D.FullMoney;
        TwitchChatClient.instance.Receive(Chat("viewer1", "meow!", sub: true, bits: 10));
        TwitchChatClient.instance.Receive(Chat("viewer2", "this line is too long for a cat"));
        TwitchChatClient.instance.Receive(Chat("", "a line from nobody"));
        TwitchChatClient.instance.Receive(Chat("streamer", "hi chat"));
        // The Coins field was set to 5, so the 10 bits from viewer1 give 10 × 5 = 50 money; the
        // other lines carry no bits.
        Assert.Equal(50, D.FullMoney - money);
        // Only short lines from named users enter the talk list: the too-long line and the empty
        // user are left out. The channel owner talks but is not kept among the users.
        Assert.Equal(new[] { "viewer1", "streamer" }, M.TwitchTalkList);
        Assert.Equal("meow!", M.TwitchTalkQueue["viewer1"]);
        Assert.Equal(new[] { "viewer1", "viewer2" }, M.TwitchAllUsers.Keys);
        Assert.Equal(new[] { "viewer1" }, M.TwitchSubs.Keys);

        // A follow brings a legendary cat out of the cat gate, a raid a holiday, a subscription a researcher's CV.
        FinishTutorial();
        Build("CAT_ORIGIN");
        // Single & makes all three events get raised even if one returns false.
        bool heard = pubSub.RaiseFollow() & pubSub.RaiseRaidGo() & pubSub.RaiseChannelSubscription("SubCat", "hire me");
        play.Do("frames 30");
        Assert.True(heard);
        // The follow's pending legendary cat is used up within the thirty frames, since the cat
        // gate built above is present.
        Assert.Equal(0, M.GenerateTwitchLegendary);
        Assert.True(D.FactoryStats["LEGENDARY_CATS"].Sum() >= 1f);
        Assert.False(M.TwitchHolidayActive);
        Assert.True(D.HolidaysTime > 0);
        Assert.Contains("CAT_GRANDMA", D.OrganicQueue);
        Researcher cv = Assert.Single(D.SuggestedResearchersQueue);
        Assert.Equal(("SubCat", "hire me"), (cv.Name, cv.SuggestionText));
        Assert.Equal("twitch_follow{} twitch_raid{} twitch_subscribe{}", Events("twitch_follow", "twitch_raid", "twitch_subscribe"));

        // Logging out in the menu disconnects both: nothing from chat or PubSub reaches the game any more.
        play.Do(ExitToMenu + OpenTwitch + "frames 2");
        // Read before logout to show that both connections were still up after returning to the
        // menu.
        bool stillConnected = TwitchChatClient.instance.IsConnected() && pubSub.Connected && TwitchPubSub.Latest == pubSub;
        play.Do("click " + Twitch + "LogoutBtn");
        Assert.True(stillConnected);
        // After logout, Receive and RaiseFollow return false, since no handler takes the event any
        // more.
        Assert.False(TwitchChatClient.instance.Receive(Chat("viewer3", "still here?")));
        Assert.False(pubSub.RaiseFollow());
        Assert.Null(M.TwitchOAUTH);
        Assert.False(M.ChatConnected || M.PubSubConnected);
        Assert.Equal("Disconnect Twitch", TwitchChatClient.instance.SentMessages.Last());
        Assert.Equal(0, M.GenerateTwitchLegendary);
    }

    [Fact]
    public void TwitchSignInTakesOnlyTheTokenOfTheLatestLoginAndSettingsKeepTheirBounds()
    {
        var play = new Play();
        string first = play.Do("frames 5\n" + OpenTwitch + "click " + Twitch + "LoginBtn");
        // The second login click replaces the first login's state. The typed 80 and 0 are outside
        // the fields' bounds and are expected to end up as 50 and 1, as checked below.
        string second = play.Do("click " + Twitch + "LoginBtn\ntype " + TwitchSettings + "Coins/Back/Coins 80\ntype " + TwitchSettings + "ChatPhrases/Back/MaxPhrases 0\n" +
                                "print " + TwitchSettings + "Coins\nprint " + TwitchSettings + "ChatPhrases/Back");
        Headless.WebAnswers[UsersUrl] = "{\"data\":[{\"id\":\"77\",\"login\":\"other\",\"display_name\":\"Other\"}]}";
        OpenRedirectPage();
        // A token carrying the first login's state is refused once a newer login has begun.
        PostBack("stale", State(first));
        string stale = M.TwitchOAUTH;
        PostBack("fresh", State(second));
        string fresh = M.TwitchOAUTH;
        play.Do("frames 3\nclick " + Twitch + "LogoutBtn\nframes 2");
        log.WriteLine(first + second);

        Assert.NotEqual(State(first), State(second));
        Assert.Equal("", stale);
        Assert.Equal("oauth:fresh", fresh);
        Assert.Null(M.TwitchOAUTH);
        Assert.Contains("Coins/Back/Coins: [50]", second);
        Assert.Equal(50, M.GlobalData.TwitchData.BitsToMoneyCoef);
        Assert.Contains("MaxPhrases: [1]", second);
        Assert.Equal(1, M.GlobalData.TwitchData.MaxCatTalkPhrases);
    }

    [Fact]
    public void AchievementMetInAGameIsShownAndHandedToGogAgainAtEveryStart()
    {
        string home = Play.NewHome();
        var play = new Play(home);
        play.Do(Play.NewCampaign + "key Escape\nframes 5");
        FinishTutorial();
        // Nine hedges are one short of the 10_BUILDINGS threshold, so the achievement must still
        // be missing here.
        for (int i = 0; i < 9; i++) Build("HEDGE");
        bool earlyUnlock = M.GlobalData.GainedAchievements.Contains("10_BUILDINGS");
        Build("HEDGE");
        // The eleventh hedge shows that reaching the threshold again neither adds a second entry
        // nor shows the event twice.
        Build("HEDGE");
        // Copied now, because the queue is read again after a restart and compared with this one.
        List<string> gog = new List<string>(ActiveComponent.Program.GogManager.AchievementsQueue);
        int shown = D.Events.Count(e => e is AchievementGainedEvent && e.Key == "10_BUILDINGS_TITLE");
        string window = play.Do(ExitToMenu + "click MainMenu/MenuBtnsContainer/AchievementsBtn\nprint MainMenu/WindowsContainer/AchievementsWindow");
        log.WriteLine(window);

        Assert.False(earlyUnlock);
        Assert.Equal(new[] { "10_BUILDINGS" }, M.GlobalData.GainedAchievements);
        Assert.Equal(new[] { "10_BUILDINGS" }, gog);
        Assert.Equal(1, shown);
        Assert.Contains("AchievementPrototype(Clone)/Icon: (10_BUILDINGS)\n", window);
        Assert.Contains("AchievementPrototype(Clone)/Icon: (10000_CATS_HIDDEN)\n", window);

        // The next start of the game hands the gained achievements to GOG again (its queue lives only in memory).
        new Play(home).Do("frames 5");
        Assert.Equal(new[] { "10_BUILDINGS" }, ActiveComponent.Program.GogManager.AchievementsQueue);
    }

    [Fact]
    public void AnalyticsRecordTheEventsOfTheMenuAndTheGameWithTheirValues()
    {
        var play = new Play();
        play.Do("frames 5\nclick MainMenu/MenuBtnsContainer/CommunityBtn\nclick MainMenu/WindowsContainer/CommunityWindow/HelpUsBack/ShareLink\nkey Escape\n" +
                Play.NewCampaign + "key Escape\nframes 5");
        FinishTutorial();
        Build("HEDGE");

        // The expected order is the order of the actions: the survey link in the menu, the
        // campaign start with its language, the start comic on tick 0, then the hedge built in the
        // campaign.
        Assert.Equal("link{id=SURVEY_URL} campaignStart{pro=False} language{lang=EN,version=1.0} comicsOpened{id=START} comicsOpenedFirstTime{id=START,tick=0} " +
                     "intro_comics_done{} built{id=HEDGE,gameType=CAMPAIGN}",
                     Events("link", "campaignStart", "language", "comicsOpened", "comicsOpenedFirstTime", "intro_comics_done", "built"));
    }
}
