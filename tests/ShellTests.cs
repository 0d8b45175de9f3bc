/*
 * Drives whole games through Play host scripts and then checks live state through
 * ActiveComponent's model and controller: pausing, hiding the interface, walking and the camera,
 * map keys, buying character looks, options and saving, the ruin editor, autosaves, naming the
 * factory, the tick loop, story replays and the night overlay. Each test makes its own Play, which
 * sets a fresh home folder and starts the game. It then runs one of the script prefixes below and
 * alternates further script steps with reads or direct writes of Data, so each assertion sees the
 * state left by the step before it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ShellTests
{
    // The price-model tutorial: a small map that is loaded at once, with the tutorial done.
    const string Tutorial = "frames 5\nclick MainMenu/MenuBtnsContainer/TutorialBtn\n" +
                            "click MainMenu/WindowsContainer/TutorialsWindow/Panel/Viewport/Content/TutorialPrototype(Clone)[1]\nframes 400\n";

    /// <summary>
    /// Starts a free-play game by typing 96 into the map generation width field, starting and
    /// confirming, then runs 400 frames so the map is loaded before the test goes on.
    /// </summary>
    const string SmallFreePlay = "frames 5\nclick MainMenu/MenuBtnsContainer/FreePlayBtn\ntype MainMenu/WindowsContainer/MapGeneration/Panel/WidthField 96\n" +
                                 "click MainMenu/WindowsContainer/MapGeneration/Panel/StartBtn\nclick MainMenu/WindowsContainer/MapGeneration/MapStart/Panel/ConfirmBtn\nframes 400\n";

    /// <summary>
    /// Prefix for paths under the in-game settings menu. Tests append "Buttons/..." or a window
    /// name to it.
    /// </summary>
    const string Menu = "UI/Settings/Settings/";

    /// <summary>
    /// Read anew on each access, so after every Do it returns whatever data the model holds at that
    /// moment.
    /// </summary>
    static Data Data
    {
        get { return ActiveComponent.Model.CurrentData; }
    }

    [Fact]
    public void SpacePausesTheSimulationAndF9HidesTheInterface()
    {
        var play = new Play();
        play.Do(Tutorial + "key Space\nframes 2");
        // The two frames after Space let the pause take effect before this tick is taken as the
        // reference.
        int pausedAt = Data.Tick;
        play.Do("frames 60");
        int stillAt = Data.Tick;
        // Space is pressed a second time here, so the later check that the tick grew shows the
        // game resumed; F9 then hides the tools view.
        play.Do("key Space\nframes 60\nkey F9");

        Assert.Equal(pausedAt, stillAt);
        Assert.True(Data.Tick > stillAt);
        Assert.False(ActiveComponent.Controller.ToolsView.gameObject.activeSelf);
        play.Do("key F9");
        Assert.True(ActiveComponent.Controller.ToolsView.gameObject.activeSelf);
    }

    [Fact]
    public void PauseWaitsUntilTheCampaignTutorialIsDone()
    {
        var play = new Play();
        play.Do(Play.NewCampaign + "key Space\nframes 2");

        // NewCampaign ends as soon as the comics are dismissed, so Space comes while the campaign
        // tutorial is still running.
        Assert.False(ActiveComponent.Model.Paused);
        Assert.Contains(Data.Events, e => e is PauseNotAvialable);
    }

    [Fact]
    public void TheCharacterWalksRunsAndTheCameraFollows()
    {
        var play = new Play();
        play.Do(Tutorial);
        Vector3Int start = Data.PlayerCell;
        play.Do("key D down\nframes 60\nkey D up");
        // Only the x change is measured, since D is held alone.
        int walked = Data.PlayerCell.x - start.x;
        play.Do("key LeftShift down\nkey D down\nframes 60\nkey D up\nkey LeftShift up\nframes 10");
        // Running is measured from where the walk ended. If start x is 10, the walk ends at 14
        // (walked 4) and the run ends at 24, then ran = 24 - 10 - 4 = 10.
        int ran = Data.PlayerCell.x - start.x - walked;

        Assert.True(walked > 0, "walked " + walked);
        Assert.True(ran > walked, "walked " + walked + ", ran " + ran);
        Vector3 camera = Camera.main.transform.position;
        // Compares only x and y, so the camera's z offset does not count toward the 2-unit limit.
        Assert.True(Vector2.Distance(new Vector2(camera.x, camera.y), ActiveComponent.Controller.Player.transform.position) < 2f);
    }

    [Fact]
    public void MapControlKeysSwitchGridAirshipsAndMapSize()
    {
        var play = new Play();
        play.Do(Tutorial);
        bool grid = Data.GridEnabled;
        int airships = Data.ShowZeppelinsState;
        int size = ActiveComponent.Controller.MapAndControls.SizeId;
        int depth = Data.CurDepth;
        play.Do("key Z\nkey X\nkey M\nkey Tab");

        Assert.NotEqual(grid, Data.GridEnabled);
        // The airship state cycles through three values, so one press from 2 is expected to give
        // (2 + 1) % 3 = 0.
        Assert.Equal((airships + 1) % 3, Data.ShowZeppelinsState);
        Assert.NotEqual(size, ActiveComponent.Controller.MapAndControls.SizeId);
        // Tab is pressed too, and the depth must still be the same as before afterward.
        Assert.Equal(depth, Data.CurDepth);
    }

    [Fact]
    public void ACharacterVisualIsBoughtWhenThereIsMoneyAndWorn()
    {
        const string preview = "CharacterCreation/Panel/ObjectPreview/Purchase/Buy/BuyBtn";
        var play = new Play();
        play.Do(Tutorial + "key P\nclick CharacterCreation/Panel/Settings/Items/SUIT_BODY");
        // Taken right after opening the suit, before any money is set, while the tutorial's own
        // funds are in place.
        bool offeredFor100 = GameObject.Find(preview).activeSelf;
        play.Do("click CharacterCreation/Panel/Exit");
        Data.Money = 250;
        // The baseline is FullMoney after Money is set, so the check below only sees the purchase.
        // If it reads 250, it must end at 150.
        int money = Data.FullMoney;
        play.Do("key P\nclick CharacterCreation/Panel/Settings/Items/SUIT_BODY\nclick " + preview + "\nclick CharacterCreation/Panel/Buttons/AcceptBtn");

        Assert.False(offeredFor100);
        Assert.Equal("SUIT_BODY", Data.CurrentCharacter["BODY"]);
        Assert.Equal(money - 100, Data.FullMoney);
    }

    [Fact]
    public void GameplayOptionsApplyAndSaveAndExitSavesThenQuits()
    {
        const string options = Menu + "GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/";
        var play = new Play();
        play.Do(SmallFreePlay + "key Escape\nclick " + Menu + "Buttons/ViewGameplayOptions");
        // Both settings are read before the option toggles are clicked, so each assertion below
        // only needs the value to have flipped.
        bool fall = Data.ItemsFallFromTransporters;
        bool run = ActiveComponent.Model.GlobalData.InputController.RunToggle;
        string done = play.Do("click " + options + "ItemsFallOfTransporters\nclick " + options + "RunToggle\n" +
                              "select " + options + "MaxZoom/MaxZoomSlider 11\nselect " + options + "LineAttach/LineAttachSlider 4\n" +
                              "click " + Menu + "GameplayOptions/Exit\nclick " + Menu + "Buttons/SaveAndExit\nframes 300");

        Assert.NotEqual(fall, Data.ItemsFallFromTransporters);
        Assert.NotEqual(run, ActiveComponent.Model.GlobalData.InputController.RunToggle);
        Assert.Equal(11, ActiveComponent.Model.GlobalData.MaxZoom);
        // The slider value must reach both the stored MaxZoom and the camera's maximum size.
        Assert.Equal(11f, ActiveComponent.Controller.Camera.SizeMax);
        Assert.Equal(4, ActiveComponent.Model.GlobalData.DraggingAndBuildingCheck);
        // The printed output of the script step must show that the host quit after the save.
        Assert.Contains("quit after", done);
        // Looks for a save whose file name has "2" as its third underscore-separated field. The
        // length check keeps names with fewer fields from failing on the index.
        Assert.Contains(ClientDataController.GetAllSavesNames(), n => System.IO.Path.GetFileName(n).Split('_').Length > 2 && System.IO.Path.GetFileName(n).Split('_')[2] == "2");
    }

    [Fact]
    public void TheEditorSavesARuinOnlyAtRuinSizeAndTutorialsDoNotSave()
    {
        const string window = "MainMenu/WindowsContainer/ScenariosAndEditor/Panel/";
        var play = new Play();
        play.Do(Tutorial + "key Escape");
        // Read while the tutorial's pause menu is open, before leaving to the main menu.
        bool tutorialSaves = GameObject.Find(Menu + "Buttons/SaveButton").activeSelf;
        play.Do("click " + Menu + "Buttons/ExitButton\nframes 300\nclick MainMenu/MenuBtnsContainer/ScenariosAndEditorBtn\n" +
                "click \"" + window + "Scroll View/Viewport/Content/NewScenario\"\ntype " + window + "MapSizeSetting/WidthField 10\n" +
                "click " + window + "StartNewBtn\nframes 400\nkey Escape\nclick " + Menu + "Buttons/SaveAsRuin\n" +
                "type " + Menu + "SaveGameContainer/EnterName/Panel/SaveNameInput hut\nclick " + Menu + "SaveGameContainer/EnterName/Panel/SaveBtn\nframes 10");

        Assert.False(tutorialSaves);
        // The editor map opened at width 10 also hides the ordinary Save button, so it can only be
        // saved as a ruin.
        Assert.False(GameObject.Find(Menu + "Buttons/SaveButton").activeSelf);
        // The ruin name typed into SaveNameInput becomes the file name under Ruins in the
        // persistent data path.
        Assert.True(System.IO.File.Exists(Application.persistentDataPath + "/Ruins/hut"));
    }

    [Fact]
    public void AutosavesComeEveryDelayAndKeepTheNewest()
    {
        var play = new Play();
        play.Do(SmallFreePlay);
        // The delay and cap are set on the live global data after the map loads, so they affect
        // the run that follows.
        ActiveComponent.Model.GlobalData.AutoSaveDelay = 3;
        ActiveComponent.Model.GlobalData.MaxAutoSaves = 2;
        play.Do("seconds 12");

        // Autosaves are picked out by "0" in the third underscore-separated field, using the same
        // length guard as the save-and-exit test.
        string[] autosaves = ClientDataController.GetAllSavesNames().Where(n => System.IO.Path.GetFileName(n).Split('_').Length > 2 && System.IO.Path.GetFileName(n).Split('_')[2] == "0").ToArray();
        // With a cap of 2, exactly two autosave files must be left after the 12 seconds.
        Assert.Equal(2, autosaves.Length);
        // Sequence equality checks order, so the files on disk must be listed in the same order as
        // PrevAutoSavesNames.
        Assert.Equal(autosaves.Select(System.IO.Path.GetFileName), ActiveComponent.Model.GlobalData.PrevAutoSavesNames);
    }

    [Fact]
    public void FreePlayAsksForTheFactoryNameAfterItsTicks()
    {
        var play = new Play();
        play.Do(SmallFreePlay);
        bool askedEarly = ActiveComponent.Controller.RenameFactory.gameObject.activeSelf;
        // Jumps the tick straight to the threshold instead of playing until it is reached.
        Data.Tick = ActiveComponent.StaticData.Settings.TicksBeforeFactoryName;
        // The typed name keeps its space, so the type command takes the rest of the line after the
        // path as the text.
        play.Do("seconds 2\ntype UI/RenameFactory/Panel/ShopNameField Whiskers Inc\nclick UI/RenameFactory/Panel/Accept");

        Assert.False(askedEarly);
        Assert.Equal("Whiskers Inc", Data.FactoryName);
        Assert.False(ActiveComponent.Controller.RenameFactory.gameObject.activeSelf);
    }

    [Fact]
    public void TheTickLoopKeepsStatsRemindsAndBringsHolidayGrandmas()
    {
        var play = new Play();
        play.Do(SmallFreePlay);
        // A CAT_ORIGIN is built at cell (40, 32), and the tick loop then runs with it on the map.
        ActiveComponent.Controller.MapController.Build(new Vector3Int(40, 32, 0), 0, Logic.GetCraftableObject("CAT_ORIGIN"), true);
        // Starting at 995 means only a few ticks are needed to cross 1000, which the first
        // assertion checks.
        Data.Tick = 995;
        ActiveComponent.Model.HydratedTimer = Time.time;
        play.Do("seconds 5");

        Assert.True(Data.Tick > 1000);
        // The MONEY history must hold exactly FactoryStatsTicks entries.
        Assert.Equal(ActiveComponent.StaticData.Settings.FactoryStatsTicks, Data.FactoryStats["MONEY"].Count);
        Assert.Contains(Data.Events, e => e is StayHydratedEvent);
        Assert.Contains(Data.Events, e => e is HolidaysEvent);
        Assert.Contains("CAT_GRANDMA", Data.OrganicQueue);
        Assert.True(Data.HolidaysTime > 0);
    }

    [Fact]
    public void TheStoryTabReplaysWatchedComicsAndKeepsLaterOnesLocked()
    {
        const string stories = "\"UI/Research/Story/Stories/Viewport/Content/ComicsPrototype(Clone)";
        var play = new Play();
        play.Do(Play.NewCampaign + "key Escape");
        BuildingData monument = Logic.GetCraftableObject("MONUMENT");
        // Tries cells from (131, 125) down to (150, 106) along a diagonal. Select is lazy, so
        // building stops at the first cell where Build returns non-null, and First throws if none
        // succeed.
        Assert.NotNull(Enumerable.Range(3, 20).Select(d => ActiveComponent.Controller.MapController.Build(new Vector3Int(128 + d, 128 - d, 0), 0, monument, true)).First(b => b != null));
        // Prints the second story entry to read its locked text, then clicks the first entry to
        // replay it. It then prints the comics view so its slide state appears in the output.
        string list = play.Do("frames 40\nkey T\nclick UI/Research/ToStory\nprint " + stories + "[1]\"\nclick " + stories + "[0]\"\nframes 5\nprint UI/Comics");

        Assert.Contains("Later in the campaign", list);
        Assert.True(ActiveComponent.Controller.ComicsView.gameObject.activeSelf);
        // The replay must open at slide 0.
        Assert.Contains("UI/Comics/BigSlide: (0)", list);
        // a replay is not the intro: the one tick loop goes on at its pace
        play.Do("click UI/Comics/Ok\nframes 2");
        int tick = Data.Tick;
        play.Do("seconds 5");
        // Five seconds must advance between 5 and 14 ticks, so a stalled or sped-up loop fails.
        Assert.InRange(Data.Tick - tick, 5, 14);
    }

    [Fact]
    public void TheNightOverlayComesAtNightAndGoesInTheMorning()
    {
        var play = new Play();
        play.Do(Tutorial);
        Data.DayTime = 21;
        // Two seconds let the controller react to the new hour before the overlay is read.
        play.Do("seconds 2");
        bool atNight = ActiveComponent.Controller.nightImg.gameObject.activeSelf;
        // Setting morning must hide the overlay again.
        Data.DayTime = 9;
        play.Do("seconds 2");

        Assert.True(atNight);
        Assert.False(ActiveComponent.Controller.nightImg.gameObject.activeSelf);
    }
}
