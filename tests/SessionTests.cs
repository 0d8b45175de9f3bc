/*
 * End-to-end tests that drive the game through command scripts passed to Play.Do or Play.Run, then
 * check the static game state under ActiveComponent.Model and the saves counted by
 * ClientDataController. A script is newline-separated commands such as frames, click, type, key,
 * hover and print, and Do returns the text of its print commands, which the tests search or parse
 * with Names. The shared constants and SaveAs are script fragments that are concatenated, so their
 * order matters. Each one ends in a newline so the next fragment begins a new command.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SessionTests
{
    /// <summary>
    /// The path holds a space ("Scroll View"), so it opens with a quote; every use appends the rest
    /// of the path and then a closing "\"" itself.
    /// </summary>
    const string SaveList = "\"MainMenu/WindowsContainer/LoadGameWindow/Background/Scroll View/Viewport/Content";

    // Esc closes what is on top: the message a new campaign opens with, or the menu after a save.
    const string CloseTop = "key Escape\n";

    /// <summary>
    /// Builds the script that stores the running game under the given name. It presses Escape
    /// before clicking the save button, types the name and confirms. It then waits 10 frames so the
    /// save completes before the next command; callers put CloseTop in front when something else is
    /// on top.
    /// </summary>
    static string SaveAs(string name)
    {
        return "key Escape\nclick UI/Settings/Settings/Buttons/SaveButton\n" +
               "type UI/Settings/Settings/SaveGameContainer/EnterName/Panel/SaveNameInput " + name + "\n" +
               "click UI/Settings/Settings/SaveGameContainer/EnterName/Panel/SaveBtn\nframes 10\n";
    }

    /// <summary>
    /// The 300 frames give the main menu time to come up before the next click in the same script.
    /// </summary>
    const string ExitToMenu = "click UI/Settings/Settings/Buttons/ExitButton\nframes 300\n";

    [Fact]
    public void NewCampaignPlaysTheStartComicThenTicks()
    {
        var play = new Play();
        // The comic is printed and the tick is read before Ok is clicked, so tick 0 shows that
        // time stays frozen while the opening comic is on screen.
        string comic = play.Do("frames 5\nclick MainMenu/MenuBtnsContainer/NewCampaignBtn\nclick MainMenu/DifficultyWindow/NormalStart\nframes 400\nprint UI/Comics");
        int tick = ActiveComponent.Model.CurrentData.Tick;
        float day = ActiveComponent.Model.CurrentData.DayTime;

        // Only after the comic is dismissed do the 300 frames let ticks advance and the day time
        // move, which the asserts below compare against the values captured above.
        play.Do("click UI/Comics/Ok\nframes 300");

        Assert.Contains("UI/Comics/BigSlide: (0)", comic);
        Assert.Equal(0, tick);
        Assert.True(ActiveComponent.Model.CurrentData.Tick >= 8);
        Assert.NotEqual(day, ActiveComponent.Model.CurrentData.DayTime);
        Assert.Equal("COLLECT_WOOD", ActiveComponent.Model.CurrentData.CurrentObjective.Id);
        Assert.Equal(new Vector3Int(128, 128, 0), ActiveComponent.Model.CurrentData.PlayerCell);

        // A second campaign in the same session generates its map anew.
        string again = play.Do(CloseTop + "key Escape\n" + ExitToMenu + "click MainMenu/MenuBtnsContainer/NewCampaignBtn\nclick MainMenu/DifficultyWindow/NormalStart\nframes 400\nprint UI/Comics");
        Assert.Contains("UI/Comics/BigSlide: (0)", again);
    }

    [Fact]
    public void FastStartConnectsThePriceModelToTheSmartShop()
    {
        // Play.Run sends the whole script in one call; no Play instance is kept because nothing
        // else is sent afterwards.
        Play.Run("frames 5\nclick MainMenu/MenuBtnsContainer/NewCampaignBtn\nclick MainMenu/DifficultyWindow/FastStart\nframes 400\nclick UI/Comics/Ok\nframes 60");

        var shop = (Shop)ActiveComponent.Model.CurrentData.BuildingsDict["SHOP_T2"].Single();
        var model = (MLModel)ActiveComponent.Model.CurrentData.BuildingsDict["LR_PRICE"].Single();
        Assert.True(ActiveComponent.Model.CurrentData.FastFeaturesStart);
        Assert.Equal(model.ModelId, shop.ConnectedML);
        Assert.False(shop.NormalPricingMode);
    }

    [Fact]
    public void ContinueLoadsTheLastSaveWithItsBuildings()
    {
        var play = new Play();
        play.Do(Play.NewCampaign);
        // The buildings are placed directly through the map controller, bypassing the UI, so their
        // coordinates are known for the grid lookups asserted after the reload.
        var shop = ActiveComponent.Controller.MapController.Build(new Vector3Int(124, 130, 0), 1, Logic.GetCraftableObject("SHOP_T2"), true);
        var maker = ActiveComponent.Controller.MapController.Build(new Vector3Int(124, 127, 0), 0, Logic.GetCraftableObject("YARN_BALL_MAKER"), true);
        var catDock = ActiveComponent.Controller.MapController.Build(new Vector3Int(121, 127, 0), 0, Logic.GetCraftableObject("CAT_DOCK"), true);
        var dock = (Dock)ActiveComponent.Controller.MapController.Build(new Vector3Int(121, 124, 0), 0, Logic.GetCraftableObject("DOCK"), true);
        var stock = ActiveComponent.Controller.MapController.Build(new Vector3Int(127, 124, 0), 0, Logic.GetCraftableObject("STOCK"), true);
        dock.OutputsDisabled = true;
        dock.SetDataToSlot("YARN_BALL", 0, false, 0);
        // Money is set before the first save, and the asserts expect 77 to survive through both
        // saves and the Continue load.
        ActiveComponent.Model.CurrentData.Money = 77;
        play.Do("frames 30\n" + CloseTop + SaveAs("first"));
        // What pockets receive after a save goes into the next one (the maker needs two cotton, so it keeps this one).
        ActiveComponent.Model.CurrentData.PlayerPocket.AddItems("METAL", 0, 7);
        maker.AddItem(new ItemData("COTTON", 0), maker.Coordinate);
        catDock.AddItem(Logic.GetCat(false, "CAT"), catDock.Coordinate);
        for (int i = 0; i < 3; i++) stock.AddItem(new ItemData("APPLE", 0), new Vector3Int(127, 123, 0));
        // as an airship unloads three yarn balls into the dock
        dock.OutDockPocket.AddItems("YARN_BALL", 0, 3);
        dock.PrevSaveValid = false;
        // The second save is the last one made, so Continue should load it. Every later pocket and
        // stock count is checked against what was added between the two saves.
        play.Do(CloseTop + SaveAs("second") + ExitToMenu);

        // The Continue button is printed before it is clicked, so its ButtonGreen style is
        // captured while a save exists.
        string menu = play.Do("print MainMenu/MenuBtnsContainer/ContinueBtn\nclick MainMenu/MenuBtnsContainer/ContinueBtn\nframes 400");

        Assert.Contains("ContinueBtn: (ButtonGreen)", menu);
        Building loaded = ActiveComponent.Model.CurrentData.BuildingsDict["SHOP_T2"].Single();
        Assert.Equal(shop.Coordinate, loaded.Coordinate);
        // Assert.Same requires the map layer grid and BuildingsDict to hold the same reloaded
        // instance, not two separate copies.
        Assert.Same(loaded, Map.MapLayers[0].Buildings[124, 130]);
        Assert.Equal(77, ActiveComponent.Model.CurrentData.Money);
        Assert.False(ActiveComponent.Model.CurrentData.FastFeaturesStart);
        Assert.Equal(7, ActiveComponent.Model.CurrentData.PlayerPocket.Count("METAL", 0));
        Assert.Equal(1, Map.MapLayers[0].Buildings[124, 127].PocketRef.Count("COTTON", 0));
        Assert.Equal(1, Map.MapLayers[0].Buildings[121, 127].PocketRef.TotalCount);
        Assert.Equal(3, ((Dock)Map.MapLayers[0].Buildings[121, 124]).OutDockPocket.Count("YARN_BALL", 0));
        Assert.Equal(3, ((Stock)Map.MapLayers[0].Buildings[127, 124]).TotalItemsCount);
    }

    [Fact]
    public void SavesAreListedDeletedAndDeletedAllOnlyWithTheWord()
    {
        var play = new Play();
        // Two saves are made in order, "first" then "second", and the game then returns to the
        // menu.
        play.Do(Play.NewCampaign + CloseTop + SaveAs("first") + "frames 40\n" + CloseTop + SaveAs("second") + ExitToMenu);
        string list = play.Do("click MainMenu/MenuBtnsContainer/LoadGameBtn\nprint " + SaveList + "\"");

        // Index [1] is the second row of the list. The list reads "second", "first", so this
        // removes "first", and afterDelete is expected to hold only "second".
        string afterDelete = play.Do("click " + SaveList + "/SavePrototype(Clone)[1]/Remove\"\n" +
                                     "click MainMenu/WindowsContainer/LoadGameWindow/RemoveSave/Panel/ConfirmBtn\nprint " + SaveList + "\"");
        play.Do("click MainMenu/WindowsContainer/LoadGameWindow/DeleteAll\n" +
                "type MainMenu/WindowsContainer/LoadGameWindow/DeleteAllWindow/Panel/Panel/ConfirmInput delete all\nframes 2");
        // After typing "delete all" the Delete button must stay inactive; only the exact word
        // "delete", typed next, makes it clickable.
        bool deleteOfferedForWrongWord = GameObject.Find("MainMenu/WindowsContainer/LoadGameWindow/DeleteAllWindow/Panel/Panel/Delete").activeSelf;
        play.Do("type MainMenu/WindowsContainer/LoadGameWindow/DeleteAllWindow/Panel/Panel/ConfirmInput delete\nframes 2\n" +
                "click MainMenu/WindowsContainer/LoadGameWindow/DeleteAllWindow/Panel/Panel/Delete\nframes 2");
        string menu = play.Do("print MainMenu/MenuBtnsContainer/ContinueBtn");

        Assert.Equal(new[] { "second", "first" }, Names(list));
        Assert.Equal(new[] { "second" }, Names(afterDelete));
        Assert.False(deleteOfferedForWrongWord);
        Assert.Equal(0, ClientDataController.GetGameSavesCount());
        // With no saves left, Continue is expected to turn grey.
        Assert.Contains("ContinueBtn: (ButtonGrey)", menu);
    }

    [Fact]
    public void TutorialLoadsItsMapInTutorialModeWithoutAutosaves()
    {
        var play = new Play();
        string list = play.Do("frames 5\nclick MainMenu/MenuBtnsContainer/TutorialBtn\nprint MainMenu/WindowsContainer/TutorialsWindow/Panel/Viewport/Content");
        // The autosave delay is set to 1 before the tutorial starts, so any autosave would fire
        // almost at once; the zero save count asserted below therefore shows that tutorials make
        // no autosaves.
        ActiveComponent.Model.GlobalData.AutoSaveDelay = 1;
        // The second tutorial row is opened, and the asserts expect its map to hold exactly one
        // LR_PRICE building.
        play.Do("click MainMenu/WindowsContainer/TutorialsWindow/Panel/Viewport/Content/TutorialPrototype(Clone)[1]\nframes 400");

        Assert.Contains("TutorialPrototype(Clone)/Title: Price models", list);
        Assert.True(ActiveComponent.Model.IsTutorial);
        Assert.Single(ActiveComponent.Model.CurrentData.BuildingsDict["LR_PRICE"]);
        Assert.True(ActiveComponent.Model.CurrentData.Tick > 5);
        Assert.Equal(0, ClientDataController.GetGameSavesCount());
    }

    [Fact]
    public void FreePlayStartsOnTheMapOfTheChosenSizeAndRefusesSizesOutOfRange()
    {
        const string window = "MainMenu/WindowsContainer/MapGeneration/";
        var play = new Play();
        // A width of 5000 is refused with a warning, and the MapStart confirmation must not
        // appear.
        string warning = play.Do("frames 5\nclick MainMenu/MenuBtnsContainer/FreePlayBtn\ntype " + window + "Panel/WidthField 5000\nclick " + window + "Panel/StartBtn\nprint " + window + "Panel/Warning");
        bool startedAfterRefusal = GameObject.Find(window + "MapStart").activeSelf;
        // A height of 120 is also refused, so the confirmation stays hidden, and only 96 reaches
        // ConfirmBtn.
        play.Do("type " + window + "Panel/HeightField 120\nclick " + window + "Panel/StartBtn");
        bool startedAt120 = GameObject.Find(window + "MapStart").activeSelf;
        play.Do("type " + window + "Panel/HeightField 96\nclick " + window + "Panel/StartBtn\n" +
                "click " + window + "MapStart/Panel/ConfirmBtn\nframes 400");

        Assert.Contains("out of range", warning);
        Assert.False(startedAfterRefusal);
        Assert.False(startedAt120);
        Assert.Equal("FREEPLAY", ActiveComponent.Model.CurrentData.GameType);
        Assert.Equal(96, ActiveComponent.Model.CurrentData.MapWidth);
        Assert.Equal(96, ActiveComponent.Model.CurrentData.MapHeight);
        // the player starts at the centre (and steps off it where the generator put something there)
        Assert.InRange(ActiveComponent.Model.CurrentData.PlayerCell.x, 44, 52);
        Assert.InRange(ActiveComponent.Model.CurrentData.PlayerCell.y, 44, 52);
        Assert.True(ActiveComponent.Model.CurrentData.Tick > 5);
        // the map key places the resources the same on every start (here the westmost tree)
        Assert.Equal(new Vector3Int(23, 59, 0), ActiveComponent.Model.CurrentData.BuildingsDict["TREE"].Select(b => b.Coordinate).OrderBy(c => c.x).ThenBy(c => c.y).First());
        // Counts exceptions raised during the whole headless run, so any error logged while
        // generating or starting the map fails the test.
        Assert.Equal(0, Headless.ExceptionCount);
    }

    [Fact]
    public void EditorSavesAScenarioThatPlaysWithItsCoinsAndCats()
    {
        const string window = "MainMenu/WindowsContainer/ScenariosAndEditor/Panel/";
        var play = new Play();
        play.Do("frames 5\nclick MainMenu/MenuBtnsContainer/ScenariosAndEditorBtn\nclick \"" + window + "Scroll View/Viewport/Content/NewScenario\"\n" +
                "type " + window + "MapSizeSetting/WidthField 56\nclick " + window + "StartNewBtn\nframes 400\n" +
                "click ScenarioSettings/Other/OtherBtn\ntype ScenarioSettings/Other/Coins/CoinsQuantity 500\n" +
                "click ScenarioSettings/Cats/CatsBtn\nclick ScenarioSettings/Cats/CatPrototype(Clone)[0]/CatActivate\n" + SaveAs("island") + ExitToMenu);
        // Both print outputs land in one string: the scenario list rows feed Names, and the
        // preview print supplies the MapPreviewBack line.
        string list = play.Do("click MainMenu/MenuBtnsContainer/ScenariosAndEditorBtn\nprint \"" + window + "Scroll View/Viewport/Content\"\n" +
                              "click \"" + window + "Scroll View/Viewport/Content/SavePrototype(Clone)\"\nhover " + window + "StartScenarioBtn\n" +
                              "print " + window + "MapSizeSetting/MapPreview\nclick " + window + "StartScenarioBtn\nframes 400");

        Assert.Equal(new[] { "island" }, Names(list));
        Assert.Contains("MapPreviewBack/Map: (", list);
        Assert.Equal("SCENARIO", ActiveComponent.Model.CurrentData.GameType);
        // the typed width 56 was taken up to the next size the map takes
        Assert.Equal(64, ActiveComponent.Model.CurrentData.MapWidth);
        Assert.Equal(500, ActiveComponent.Model.CurrentData.Money);
        Assert.Equal(new[] { ActiveComponent.StaticData.BaseCatTypes[0].Id }, ActiveComponent.Model.CurrentData.AllowedCatsInScenario);
        Assert.True(ActiveComponent.Model.CurrentData.Tick > 5);
        // The scenario saved from the editor is not counted as a game save, so the count stays 0.
        Assert.Equal(0, ClientDataController.GetGameSavesCount());
    }

    /// <summary>
    /// Keeps the text after "/Name: " (7 characters) on each printed line, in print order; for
    /// example "…/SavePrototype(Clone)/Name: first" yields "first".
    /// </summary>
    static string[] Names(string printed)
    {
        return printed.Split('\n').Where(l => l.Contains("/Name: ")).Select(l => l.Substring(l.IndexOf("/Name: ") + 7)).ToArray();
    }
}
