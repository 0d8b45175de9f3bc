/*
 * Drives the main menu through text scripts given to Play.Run and checks the printed widget states
 * and the saved model for each menu feature. Each script waits five frames first, then clicks,
 * types, selects, presses keys or prints UI paths. Tests that pass the same home directory to two
 * runs check what the first run saved, as the second run reads it back at start.
 */
using System.Linq;
using Soldadex.Operator;
using UnityEngine;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// The path contains the space of "Scroll View", so it opens with a quote, and every use
    /// appends the closing quote after its own suffix so that the script reads the whole path as
    /// one argument.
    /// </summary>
    const string Settings = "\"MainMenu/WindowsContainer/SettingsWindow/Settings/Container/Scroll View/Viewport/GroupBack";
    const string Controls = "MainMenu/WindowsContainer/SettingsWindow/Controls/ControlsPanel";

    [Fact]
    public void MenuShowsTheVersion()
    {
        // The first five frames give the menu time to build before anything is printed or clicked.
        string output = Play.Run("frames 5\nprint VersionSignatureText");

        Assert.Contains("VersionSignatureText: 1.0.0 STANDALONE", output);
    }

    [Fact]
    public void ChangedSettingsAreKeptForTheNextStart()
    {
        // A fresh home shared by both runs; whatever the first run saves there is what the second
        // run loads.
        string home = Play.NewHome();
        Play.Run("frames 5\nclick MainMenu/MenuBtnsContainer/SettingsBtn\n" +
                 "click " + Settings + "/AccessebilityOptions/CursorSettings/CursorColors/CURSOR_GREEN_1\"\n" +
                 "select " + Settings + "/AccessebilityOptions/CursorSettings/CursorSizeSlider\" 2\n" +
                 "click " + Settings + "/Perfomance/MultiThreading\"", home);

        // A separate process-level start with the same home, so the asserted values can only come
        // from saved settings, not from the first run's memory.
        string output = Play.Run("frames 5\nclick MainMenu/MenuBtnsContainer/SettingsBtn\nprint " + Settings + "\"", home);

        Assert.Contains("Perfomance/MultiThreading: off", output);
        // The cursor colour has no printed value to match, so the test reads it from the global
        // data loaded in the second run.
        Assert.True(ActiveComponent.Model.GlobalData.CursorType == "CURSOR_GREEN_1");
        Assert.Contains("CursorSettings/CursorSizeSlider: 2", output);
        // Slider value 2, printed above, is expected to map to the big cursor flag.
        Assert.True(ActiveComponent.Model.GlobalData.BigCursor);
    }

    [Fact]
    public void KeyIsReboundAndForbiddenKeysAreRefused()
    {
        // Choosing AZERTY first makes Z the primary MOVE_UP key, which is checked in slot 0 below;
        // slot 1 of MOVE_UP is then bound to K, and slot 1 of MOVE_DOWN is offered Escape.
        string output = Play.Run("frames 5\nclick MainMenu/ChooseAzerty/Panel/AzertyBtn\n" +
                                 "click MainMenu/MenuBtnsContainer/SettingsBtn\nclick MainMenu/WindowsContainer/SettingsWindow/OpenControls\n" +
                                 "click " + Controls + "/MOVE_UP/1\nkey K\n" +
                                 "click " + Controls + "/MOVE_DOWN/1\nkey Escape\n" +
                                 "print " + Controls + "/MOVE_UP\nprint " + Controls + "/MOVE_DOWN");

        Assert.Contains("MOVE_UP/0/Icon: (Z)", output);
        Assert.Contains("MOVE_UP/1/Icon: (K)", output);
        // Escape is refused as a binding, so MOVE_DOWN slot 1 keeps DownArrow.
        Assert.Contains("MOVE_DOWN/1/Icon: (DownArrow)", output);
        // The key list holds the slots in order, so slot 0 is Z and slot 1 is K.
        Assert.Equal(new[] { KeyCode.Z, KeyCode.K }, ActiveComponent.Model.GlobalData.InputController.Keys["MOVE_UP"]);
    }

    [Fact]
    public void PromoCodeUnlocksOnlyAThemeTheGameHas()
    {
        string output = Play.Run("frames 5\nclick MainMenu/MenuBtnsContainer/CommunityBtn\n" +
                                 "type MainMenu/WindowsContainer/CommunityWindow/Promo/PromoField free-theme\n" +
                                 "click MainMenu/WindowsContainer/CommunityWindow/Promo/PromoEnter\nprint MainMenu/BackImg\n" +
                                 "type MainMenu/WindowsContainer/CommunityWindow/Promo/PromoField kotovod\n" +
                                 "click MainMenu/WindowsContainer/CommunityWindow/Promo/PromoEnter\nprint MainMenu/BackImg\n" +
                                 "click MainMenu/WindowsContainer/CommunityWindow/HelpUsBack/ShareLink\n" +
                                 "click MainMenu/WindowsContainer/CommunityWindow/HelpUsBack/ShareVideo");

        // Carriage returns are removed so the two consecutive prints can be matched with a plain
        // newline on any platform; the background after the first code is still ADV_THEME, and
        // only the second code changes it.
        Assert.Contains("MainMenu/BackImg: (ADV_THEME)\nMainMenu/BackImg: (KOTOVOD)", output.Replace("\r", ""));
        // Only the code that changed the theme is recorded as unlocked.
        Assert.Equal(new[] { "KOTOVOD" }, ActiveComponent.Model.GlobalData.UnlockedPromoCodes);
        Assert.Contains("opened https://example.invalid/survey?version=1.0", output);
        Assert.Contains("opened https://example.invalid/share-video", output);
    }

    [Fact]
    public void AchievementsListShowsGainedBeforeLocked()
    {
        string home = Play.NewHome();
        Play.Run("frames 5", home);
        // The achievement is added straight to the model of the finished run and saved, so the
        // next run starts with it already gained.
        ActiveComponent.Model.GlobalData.GainedAchievements.Add("TRAIN_ML");
        ClientDataController.SaveGlobalData();

        string output = Play.Run("frames 5\nclick MainMenu/MenuBtnsContainer/AchievementsBtn\nprint MainMenu/WindowsContainer/AchievementsWindow/Panel/Viewport/Content", home);

        // Each list entry prints an Icon line, and their order in the output is the order shown in
        // the window.
        string[] icons = output.Split('\n').Where(l => l.Contains("/Icon: ")).ToArray();
        // The gained achievement comes first even though it is not first in the data; a locked one
        // follows it.
        Assert.EndsWith("(TRAIN_ML)", icons[0].Trim());
        Assert.EndsWith("(10000_CATS_HIDDEN)", icons[1].Trim());
        Assert.DoesNotContain(icons, l => l.Contains("VOID"));
    }

    [Fact]
    public void CreditsShowTheListsFromTheData()
    {
        string output = Play.Run("frames 5\nclick MainMenu/MenuBtnsContainer/CreditsBtn\nprint MainMenu/CreditsWindow");

        Assert.Contains("Content/ModeratorsList: Community moderators", output);
    }

    [Fact]
    public void ReportIsSentOnlyWithAMessage()
    {
        // Three more frames let the report window open before the first send, which has an empty
        // message.
        string output = Play.Run("frames 5\nclick MainMenu/Report\nframes 3\n" +
                                 "click MainMenu/WindowsContainer/ReportWindow/Panel/SendBtn\nprint MainMenu/WindowsContainer/ReportWindow/Panel/Status\n" +
                                 "type MainMenu/WindowsContainer/ReportWindow/Panel/MessageField The conveyor stops at night\n" +
                                 "click MainMenu/WindowsContainer/ReportWindow/Panel/SendBtn");

        // The empty send only sets this status; the count of one below shows that it sent nothing.
        Assert.Contains("Status: Write what happened first.", output);
        OperatorTools tools = Object.FindObjectOfType<OperatorTools>();
        Assert.Equal(1, tools.FeedbackCount);
        Assert.Contains("The conveyor stops at night", tools.LastFeedback.Text);
        // Each sent report carries a screenshot as well as the typed text.
        Assert.NotNull(tools.LastFeedback.Screenshot);
    }

    [Fact]
    public void ExitQuitsTheGame()
    {
        // A hundred frames after the click leave time for the quit to be requested before the run
        // ends.
        string output = Play.Run("frames 5\nclick MainMenu/MenuBtnsContainer/ExitGameBtn\nframes 100");

        Assert.Contains("quit after", output);
        Assert.True(Headless.QuitRequested);
    }
}
