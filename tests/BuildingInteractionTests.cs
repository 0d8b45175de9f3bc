using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

// The map jobs: harvest, craft, build, dismantle, terraform, configure, copy, blueprints and the pocket, played from a new
// campaign. The start area holds a grove of trees at (120..123, 131..132); buildings go on the ground west of the player.
public class BuildingInteractionTests
{
    // A campaign started as the player does; the script goes on from where the last one stopped.
    sealed class Campaign
    {
        readonly StringWriter output = new StringWriter();
        readonly GameHost host;

        public Campaign()
        {
            // Set before the host starts, so each campaign reads and writes under its own fresh
            // directory from Play.NewHome.
            Environment.SetEnvironmentVariable("HOME", Play.NewHome());
            host = new GameHost(output);
            host.Start();
            // The last Escape closes the first objective's message.
            Run("frames 5\nclick MainMenu/MenuBtnsContainer/NewCampaignBtn\nclick MainMenu/DifficultyWindow/NormalStart\n" +
                "frames 400\nclick UI/Comics/Ok\nframes 60\nkey Escape");
        }

        public string Run(string script)
        {
            // The buffer length before this script marks where its output begins, so Run returns
            // only what this script printed.
            int from = output.GetStringBuilder().Length;
            // A failed script fails the test with the whole output so far as the message.
            Assert.True(host.Run(script.Split('\n')), output.ToString());
            return output.ToString().Substring(from);
        }

        // Crafted stock for jobs that are not about crafting (making it needs research and materials).
        public void Give(string id, int count)
        {
            // Adds to any existing count (Crafted gives 0 for an absent id), so two Give calls for
            // one id add up.
            Data.CraftedBuildings[id] = Crafted(id) + count;
            // The dictionary is written directly, so the update event is raised here and one frame
            // is run for its listeners to react.
            ActiveComponent.Model.OnCraftedBuildingsUpdated.Invoke();
            Run("frames 1");
        }

        // Where the tutorial ends (BUILD_CLOTH done) with the given buildings researched.
        public void FinishTutorial(params string[] researched)
        {
            Data.TutorialDone = true;
            // Objectives are marked in static order up to and including BUILD_CLOTH; the Contains
            // check keeps ids from being added twice. If BUILD_CLOTH were absent, every objective
            // would be marked.
            foreach (ObjectiveData objective in ActiveComponent.StaticData.Objectives)
            {
                if (!Data.DoneObjectives.Contains(objective.Id)) Data.DoneObjectives.Add(objective.Id);
                if (objective.Id == "BUILD_CLOTH") break;
            }
            foreach (string id in researched)
            {
                // Every id must be in Data.Researches: Find returns null otherwise and the next
                // line throws.
                BuildingData research = Data.Researches.Find(r => r.Id == id);
                research.CurResearchProgress = research.ResearchCost;
            }
            // Cleared after research changes so the unlocked blueprints are worked out again.
            Logic.CachedUnlockedBlueprints = null;
            Run("seconds 1");
        }

        // Esc drops a held brush (with none held it would open the game menu).
        public void DropBrush()
        {
            if (ActiveComponent.Controller.MapController.Brush != null) Run("key Escape");
        }

        // The objectives' messages come one after another; Esc closes each.
        public void CloseMessages()
        {
            // Capped at five so a message that won't close can't keep the loop going.
            for (int i = 0; i < 5 && ActiveComponent.Controller.CurrentMessage != null; i++) Run("key Escape\nframes 5");
        }

        public static Data Data => ActiveComponent.Model.CurrentData;

        public static int Crafted(string id) => Data.CraftedBuildings.TryGetValue(id, out int count) ? count : 0;

        public static int Pocket(string item) => Data.PlayerPocket.Count(item, 0);

        /// <summary>
        /// Layer 0 is the surface and layer 1 is underground; a tunnel stands on both.
        /// </summary>
        public static Building At(int x, int y, int z = 0) => Map.MapLayers[z].Buildings[x, y];

        public static string Biom(int x, int y) => Data.Bioms[0][x, y];

        public static bool HasEvent<T>() => Data.Events.Any(e => e is T);
    }

    const string Tools = "Tools/Panel/Panel/";
    const string Recipes = "UI/Receipts/Panel/AllItems/Panel/Viewport/Content/";

    [Fact]
    public void WoodIsHarvestedCraftedIntoAConveyorAndPlaced()
    {
        var game = new Campaign();

        // With an empty pocket the recipe can't be clicked.
        game.Run("key C");
        Assert.False(GameObject.Find(Recipes + "TRANSPORTER").GetComponent<UnityEngine.UI.Button>().interactable);
        game.Run("key C");

        // Holding the mouse on a tree for its destruction time (1 s) cuts it: two wood each; letting go early gives nothing.
        game.Run("cell 120 131\npress 0\nframes 30\nrelease 0");
        Assert.Equal(0, Campaign.Pocket("WOOD"));
        // Moving the mouse while it is held goes on cutting the next tree: three trees at two wood
        // each make 6.
        game.Run("cell 120 131\npress 0\nframes 65\ncell 121 131\nframes 65\ncell 122 131\nframes 65\nrelease 0");
        Assert.Equal(6, Campaign.Pocket("WOOD"));
        Assert.Equal(0, ((ResourceBuilding)Campaign.At(120, 131)).Tier);
        Assert.Contains("COLLECT_WOOD", Campaign.Data.DoneObjectives);

        // The recipe takes one wood and the craft queue delivers the conveyor, after a small cotton tree queued before it.
        game.CloseMessages();
        Campaign.Data.PlayerPocket.AddItems("COTTON", 0, 1);
        // A second conveyor queued is taken back by a right click on its entry of the queue, which shows all three.
        const string Queue = "UI/Receipts/Panel/CraftQueue/Panel/CraftQueueElement(Clone)";
        game.Run("key C\nclick " + Recipes + "SMALL_COTTON_TREE\nclick " + Recipes + "TRANSPORTER\nclick " + Recipes + "TRANSPORTER");
        // Two conveyors at one wood each: 6 - 2 = 4, so the cotton tree takes no wood.
        Assert.Equal(4, Campaign.Pocket("WOOD"));
        // Only active clones count, so entries left over and hidden are not included.
        Assert.Equal(3, GameObject.Find("UI/Receipts/Panel/CraftQueue/Panel").transform.Cast<Transform>().Count(t => t.gameObject.activeSelf && t.name.EndsWith("(Clone)")));
        // Button 1 is the right click; it gives back one wood, 4 + 1 = 5.
        game.Run("click " + Queue + "[2] 1");
        Assert.Equal(5, Campaign.Pocket("WOOD"));
        game.Run("frames 120");
        Assert.Equal(1, Campaign.Crafted("SMALL_COTTON_TREE"));
        Assert.Equal(1, Campaign.Crafted("TRANSPORTER"));
        game.CloseMessages();

        // The tools panel button takes it as the brush; a click on the map builds it.
        game.Run("click " + Tools + "TRANSPORTER/Button\ncell 126 127\npress 0\nrelease 0");
        Assert.IsType<Transporter>(Campaign.At(126, 127));
        Assert.Equal(0, Campaign.Crafted("TRANSPORTER"));
        Assert.Contains("BUILD_TRANSPORTER", Campaign.Data.DoneObjectives);

        // Holding the mouse on water fishes: a fish each time the progress fills.
        game.CloseMessages();
        game.Give("OCEAN", 1);
        // The first click lays the water and the hold fishes for 12 s; the range allows for frame
        // timing.
        game.Run("click " + Tools + "OCEAN/Button\ncell 125 125\npress 0\nrelease 0\ncell 125 125\npress 0\nseconds 12\nrelease 0");
        Assert.InRange(Campaign.Pocket("FISH"), 2, 4);
    }

    [Fact]
    public void BrushBuildsRotatedAndDraggedAndNotOnTakenCells()
    {
        var game = new Campaign();
        game.Give("WOOD_MAKER", 3);
        game.Give("TRANSPORTER", 5);
        game.Give("STOCK", 1);

        // R turns the brush a quarter, F half a turn; the angle stays for the next building.
        game.Run("click " + Tools + "WOOD_MAKER/Button\ncell 118 125\nkey R\npress 0\nrelease 0\ncell 118 122\nkey F\npress 0\nrelease 0");
        // R once gives angle 1; F then adds half a turn to that kept angle: 1 + 2 = 3.
        Assert.Equal(1, Campaign.At(118, 125).Angle);
        Assert.Equal(3, Campaign.At(118, 122).Angle);

        // A taken cell is refused and the stock kept.
        game.Run("cell 118 125\npress 0\nrelease 0\nkey Escape");
        // Three given, two placed; the refused third leaves 1.
        Assert.Equal(1, Campaign.Crafted("WOOD_MAKER"));

        // Favourite slot 1 holds the conveyor; dragging builds one on every cell passed.
        game.Run("key Alpha1\ncell 120 120\npress 0\ncell 121 120\ncell 122 120\nrelease 0\nkey Escape");
        // 5 given, 3 dragged: 2 left.
        Assert.Equal(2, Campaign.Crafted("TRANSPORTER"));
        // A dragged conveyor outputs to the next cell in the drag.
        Assert.Equal(new Vector3Int(121, 120, 0), Campaign.At(120, 120).outputs[0]);
        Assert.Equal(new Vector3Int(122, 120, 0), Campaign.At(121, 120).outputs[0]);

        // With the conveyors used up the tool bar moves the wood maker to another slot; its button still takes the brush.
        game.Run("key Alpha1\ncell 120 118\npress 0\ncell 121 118\nrelease 0\nkey Escape\n" +
                 "click " + Tools + "WOOD_MAKER/Button\ncell 114 125\npress 0\nrelease 0\nkey Escape");
        // The last two conveyors and the third wood maker use up both stocks.
        Assert.Equal(0, Campaign.Crafted("TRANSPORTER"));
        Assert.Equal(0, Campaign.Crafted("WOOD_MAKER"));
        // The storage is chosen from the tool bar like any other building.
        game.Run("click " + Tools + "STOCK/Button\ncell 125 122\npress 0\nrelease 0\nkey Escape");
        Assert.IsType<Stock>(Campaign.At(125, 122));
        Assert.Equal(0, Campaign.Crafted("STOCK"));
    }

    [Fact]
    public void ConveyorPathTurnsItsCornerAndTunnelGoesUnderground()
    {
        var game = new Campaign();
        game.Give("TRANSPORTER", 6);
        game.Give("TUNNEL", 2);

        // The turn at (128, 119) bends the path from east to south.
        game.Run("key Alpha1\ncell 126 119\npress 0\ncell 127 119\ncell 128 119\ncell 128 120\ncell 128 121\nrelease 0\nkey Escape");
        Assert.Equal(new Vector3Int(128, 119, 0), Campaign.At(127, 119).outputs[0]);
        Assert.Equal(new Vector3Int(128, 120, 0), Campaign.At(128, 119).outputs[0]);
        Assert.Equal(new Vector3Int(128, 121, 0), Campaign.At(128, 120).outputs[0]);

        // A tunnel stands on both layers and hands on underground; it can't stand in water.
        game.Run("click " + Tools + "TUNNEL/Button\ncell 129 121\npress 0\nrelease 0");
        Building tunnel = Campaign.At(129, 121);
        Assert.True(tunnel.IsTunnel());
        Assert.Same(tunnel, Campaign.At(129, 121, 1));
        // The tunnel hands on to the next cell east on layer 1.
        Assert.Equal(new Vector3Int(130, 121, 1), tunnel.outputs[0]);
        Assert.Equal(1, Campaign.Crafted("TUNNEL"));
    }

    [Fact]
    public void DismantlingGivesBackStockButNotFromLockedBuildings()
    {
        var game = new Campaign();
        game.Give("TRANSPORTER", 4);
        game.Give("SHOP", 1);
        game.Give("WOOD_OCEAN", 1);
        game.Give("OCEAN", 1);

        game.Run("key Alpha1\ncell 120 122\npress 0\ncell 121 122\ncell 122 122\nrelease 0\nkey Escape\n" +
                 "click " + Tools + "SHOP/Button\ncell 125 124\npress 0\nrelease 0");
        // 4 given, 3 placed: 1 left.
        Assert.Equal(1, Campaign.Crafted("TRANSPORTER"));

        // Holding the right button removes the building; the stock comes back.
        game.Run("cell 125 124\npress 1\nframes 60\nrelease 1");
        Assert.Null(Campaign.At(125, 124));
        Assert.Equal(1, Campaign.Crafted("SHOP"));

        // A locked conveyor stays under the remove key until it is unlocked.
        game.Run("cell 121 122\nkey L\nkey G down\nframes 30\nkey G up");
        Assert.NotNull(Campaign.At(121, 122));
        game.Run("key L\nkey G down\nframes 30\nkey G up");
        Assert.Null(Campaign.At(121, 122));
        // 1 left + 1 given back = 2.
        Assert.Equal(2, Campaign.Crafted("TRANSPORTER"));

        // A wooden floor laid on water comes off again: the water stays, the floor goes back to stock once.
        game.Run("click " + Tools + "OCEAN/Button\ncell 124 119\npress 0\nrelease 0\nclick " + Tools + "WOOD_OCEAN/Button\ncell 124 119\npress 0\nrelease 0");
        Assert.Equal("WOOD_OCEAN", Campaign.Biom(124, 119));
        game.Run("cell 124 119\nkey G down\nframes 70\nkey G up");
        Assert.Equal("OCEAN", Campaign.Biom(124, 119));
        Assert.Equal(1, Campaign.Crafted("WOOD_OCEAN"));
    }

    [Fact]
    public void CollectAllTakesEveryUnlockedBuildingAfterTheConfirmationWord()
    {
        var game = new Campaign();
        game.FinishTutorial();
        game.Give("TRANSPORTER", 3);
        game.Run("key Alpha1\ncell 120 122\npress 0\ncell 121 122\ncell 122 122\nrelease 0\ncell 121 122\nkey L\n" +
                 "click Objectives/MiniMapContainer/CollectAll/CollectAll\ntype UI/CollectAll/Panel/Panel/ConfirmInput collet\nframes 1");
        Assert.False(GameObject.Find("UI/CollectAll/Panel/Panel/Collect").activeSelf);

        game.Run("type UI/CollectAll/Panel/Panel/ConfirmInput collect\nframes 1\nclick UI/CollectAll/Panel/Panel/Collect");
        Assert.Null(Campaign.At(120, 122));
        Assert.Null(Campaign.At(122, 122));
        // The locked middle conveyor stays; its two neighbours go back to stock.
        Assert.NotNull(Campaign.At(121, 122));
        Assert.Equal(2, Campaign.Crafted("TRANSPORTER"));
    }

    [Fact]
    public void TerrainIsTerraformedFertilisedAndBlownUp()
    {
        var game = new Campaign();
        game.Give("OCEAN", 1);
        game.Give("WOOD_OCEAN", 2);
        game.Give("FERTILIZER", 1);
        game.Give("DYNAMITE", 1);
        game.Give("TRANSPORTER", 4);

        // Water dug into rich ground gives the ground back; a wooden floor goes on water only.
        game.Run("click " + Tools + "OCEAN/Button\ncell 125 125\npress 0\nrelease 0\n" +
                 "click " + Tools + "WOOD_OCEAN/Button\ncell 126 125\npress 0\nrelease 0\ncell 125 125\npress 0\nrelease 0\nkey Escape");
        Assert.Equal("WOOD_OCEAN", Campaign.Biom(125, 125));
        Assert.Equal("RICH_GROUND", Campaign.Biom(126, 125));
        // The ground dug out for the water goes into stock as RICH_GROUND.
        Assert.Equal(1, Campaign.Crafted("RICH_GROUND"));
        Assert.Equal(1, Campaign.Crafted("WOOD_OCEAN"));

        // Fertiliser goes on a cut tree.
        game.Run("cell 123 132\npress 0\nframes 65\nrelease 0\nclick " + Tools + "FERTILIZER/Button\ncell 123 132\npress 0\nrelease 0");
        Assert.True(((ResourceBuilding)Campaign.At(123, 132)).Fertilized);
        Assert.Equal(0, Campaign.Crafted("FERTILIZER"));

        // Dynamite goes off after its work time and digs out the cells around it with the conveyors on them.
        game.Run("key Alpha1\ncell 120 124\npress 0\ncell 121 124\ncell 122 124\nrelease 0\nkey Escape\n" +
                 "click " + Tools + "DYNAMITE/Button\ncell 121 123\npress 0\nrelease 0");
        Assert.True(Campaign.At(121, 123).IsDynamite());
        // Five seconds is longer than the dynamite's work time.
        game.Run("seconds 5");
        Assert.Null(Campaign.At(121, 123));
        Assert.Null(Campaign.At(121, 124));
        // Both diagonals of (121, 123) are dug out, so the blast covers the 3×3 square around it.
        Assert.Equal("OCEAN", Campaign.Biom(120, 122));
        Assert.Equal("OCEAN", Campaign.Biom(122, 124));
    }

    [Fact]
    public void PlacedBuildingsAreConfiguredRotatedAndLockedInPlace()
    {
        var game = new Campaign();
        game.Give("ITEM_CATEGORY_MANIPULATOR", 2);
        game.Give("SMART_MANIPULATOR", 2);
        game.Run("click " + Tools + "ITEM_CATEGORY_MANIPULATOR/Button\ncell 120 122\npress 0\nrelease 0\n" +
                 "click " + Tools + "SMART_MANIPULATOR/Button\ncell 122 122\npress 0\nrelease 0\nkey Escape");
        var manipulator = (ItemCategoryManipulator)Campaign.At(120, 122);
        string first = manipulator.ObjectGrabType;

        // A click takes the next item category; with Shift the one before.
        game.Run("cell 120 122\npress 0\nrelease 0");
        string second = manipulator.ObjectGrabType;
        Assert.NotEqual(first, second);
        // Shift steps back to the category before, which is the first one again.
        game.Run("key LeftShift down\npress 0\nrelease 0\nkey LeftShift up");
        Assert.Equal(first, manipulator.ObjectGrabType);

        // Only plain cats have been seen so far: the cat filter has nothing else to take.
        game.Run("cell 122 122\npress 0\nrelease 0");
        Assert.Equal("CAT", ((SmartManipulator)Campaign.At(122, 122)).ObjectGrabType);

        // R and L act on the hovered building, not on a brush.
        game.Run("cell 120 122\nkey R\nkey L");
        Assert.Equal(1, manipulator.Angle);
        Assert.True(manipulator.Locked);
    }

    [Fact]
    public void SettingsAreCopiedPastedPickedAndMoved()
    {
        var game = new Campaign();
        game.Give("ITEM_CATEGORY_MANIPULATOR", 3);
        game.Give("TRANSPORTER", 2);
        // The last click changes the category of the manipulator at (120, 122) only, so the two
        // differ.
        game.Run("click " + Tools + "ITEM_CATEGORY_MANIPULATOR/Button\ncell 120 122\npress 0\nrelease 0\ncell 122 122\npress 0\nrelease 0\n" +
                 "key Alpha1\ncell 124 122\npress 0\nrelease 0\nkey Escape\ncell 120 122\npress 0\nrelease 0");
        string configured = ((ItemCategoryManipulator)Campaign.At(120, 122)).ObjectGrabType;
        Assert.NotEqual(configured, ((ItemCategoryManipulator)Campaign.At(122, 122)).ObjectGrabType);

        // Pasting before anything was copied is refused.
        game.Run("key LeftShift down\nkey V\nkey LeftShift up");
        Assert.True(Campaign.HasEvent<EmptyCopyBuffer>());

        // The paste onto the conveyor at (124, 122) doesn't fit a manipulator's settings and
        // raises WrongCopyConfig.
        game.Run("key LeftShift down\nkey C\ncell 122 122\nkey V\ncell 124 122\nkey V\nkey LeftShift up");
        Assert.True(Campaign.HasEvent<BuildingConfigCopied>());
        Assert.True(Campaign.HasEvent<BuildingConfigPasted>());
        Assert.Equal(configured, ((ItemCategoryManipulator)Campaign.At(122, 122)).ObjectGrabType);
        Assert.True(Campaign.HasEvent<WrongCopyConfig>());

        // The pipette takes the hovered building with its settings as the brush.
        game.Run("cell 122 122\nkey Q\ncell 120 124\npress 0\nrelease 0");
        Assert.Equal(configured, ((ItemCategoryManipulator)Campaign.At(120, 124)).ObjectGrabType);
        // The pipette brush uses stock: all three given are placed now.
        Assert.Equal(0, Campaign.Crafted("ITEM_CATEGORY_MANIPULATOR"));

        // V picks a building up and the next click puts it down elsewhere, without using stock.
        Building moved = Campaign.At(120, 124);
        game.Run("cell 120 124\nkey V\ncell 118 120\npress 0\nrelease 0");
        Assert.Null(Campaign.At(120, 124));
        Assert.Equal(configured, ((ItemCategoryManipulator)Campaign.At(118, 120)).ObjectGrabType);
        // Moving keeps the same building, so the count stays at 0.
        Assert.Equal(0, Campaign.Crafted("ITEM_CATEGORY_MANIPULATOR"));
    }

    [Fact]
    public void BlueprintsArePlacedInBlueprintModeAndBuiltOver()
    {
        var game = new Campaign();

        // Blueprint mode waits for the end of the tutorial.
        game.Run("key F7");
        Assert.False(ActiveComponent.Model.BlueprintMode);
        Assert.True(Campaign.HasEvent<BlueprintDisabledInTutorialEvent>());

        game.FinishTutorial("SPLITTER", "MANIPULATOR");
        // The second F7 turns blueprint mode off again after the two blueprints.
        game.Run("key F7\nclick " + Tools + "SPLITTER/Button\ncell 120 122\npress 0\nrelease 0\n" +
                 "click " + Tools + "MANIPULATOR/Button\ncell 124 122\npress 0\nrelease 0\nkey Escape\nkey F7");
        Assert.True(Campaign.At(120, 122).Blueprint);
        Assert.True(Campaign.At(124, 122).Blueprint);
        Assert.False(ActiveComponent.Model.BlueprintMode);

        // Shift and a click build the crafted splitter over its blueprint (the first time tells how).
        game.Give("SPLITTER", 1);
        game.Give("MANIPULATOR", 1);
        game.Run("cell 120 122\nkey LeftShift down\npress 0\nrelease 0\nkey LeftShift up");
        // The first Shift-click shows a message explaining it; it is closed before the checks.
        game.CloseMessages();
        Assert.False(Campaign.At(120, 122).Blueprint);
        Assert.Equal(0, Campaign.Crafted("SPLITTER"));

        // A brush of the same building snaps onto the blueprint under it and replaces it.
        game.Run("click " + Tools + "MANIPULATOR/Button\ncell 123 121\ncell 124 122\npress 0\nrelease 0");
        Assert.False(Campaign.At(124, 122).Blueprint);
        Assert.Equal(0, Campaign.Crafted("MANIPULATOR"));
        // Any exception logged by the headless host during the test fails it here.
        Assert.Equal(0, Headless.ExceptionCount);
    }

    [Fact]
    public void SelectedAreaIsSavedCopiedRotatedAndPlacedAsBlueprints()
    {
        var game = new Campaign();
        game.FinishTutorial("SPLITTER", "CROSSROUTER");
        game.Give("TRANSPORTER", 4);
        game.Give("SPLITTER", 1);
        game.Give("CROSSROUTER", 1);
        game.Run("key Alpha1\ncell 120 122\npress 0\ncell 121 122\ncell 122 122\ncell 122 123\nrelease 0");
        game.DropBrush();
        game.Run("click " + Tools + "SPLITTER/Button\ncell 120 124\npress 0\nrelease 0\nkey Escape\n" +
                 "click " + Tools + "CROSSROUTER/Button\ncell 123 121\npress 0\nrelease 0\nkey Escape");

        // Ctrl and a drag from an empty cell select what is inside the rectangle.
        game.Run("cell 119 121\nkey LeftControl down\npress 0\ncell 123 124\nrelease 0\nkey S\nkey LeftControl up");
        BlueprintScheme saved = Assert.Single(Campaign.Data.BlueprintLibrary);
        Assert.Equal(6, saved.Buildings.Count);
        Assert.True(Campaign.HasEvent<BlueprintAdded>());

        // Ctrl+C makes the selection a brush centred on the mouse; R turns it a quarter clockwise (the conveyors with it);
        // a click lays it down as blueprints.
        game.Run("key LeftControl down\nkey C\nkey LeftControl up\ncell 120 126\nkey R\npress 0\nrelease 0\nkey Escape");
        foreach (var cell in new[] { (120, 127), (120, 126), (120, 125), (121, 125) })
        {
            Assert.True(Campaign.At(cell.Item1, cell.Item2).Blueprint, cell.ToString());
        }
        Assert.Equal(new Vector3Int(120, 125, 0), Campaign.At(120, 126).outputs[0]);
        Assert.Equal(new Vector3Int(121, 125, 0), Campaign.At(120, 125).outputs[0]);
        // All four conveyors were already placed; blueprints take no stock.
        Assert.Equal(0, Campaign.Crafted("TRANSPORTER"));
        Assert.Single(Campaign.Data.BuildingsDict["SPLITTER"], b => b.Blueprint);
        Assert.Single(Campaign.Data.BuildingsDict["CROSSROUTER"], b => b.Blueprint);
        Assert.Equal(0, Headless.ExceptionCount);
    }

    [Fact]
    public void LibraryRenamesRotatesExportsImportsDuplicatesAndRemovesSchemes()
    {
        // The leading quote opens the argument; every use appends a suffix and the closing quote.
        const string Item = "\"UI/BlueprintLibrary/Panel/Items/Viewport/Content/BlueprintSchemePrototype(Clone)";
        var game = new Campaign();
        game.FinishTutorial();
        game.Give("TRANSPORTER", 4);
        game.Run("key Alpha1\ncell 120 122\npress 0\ncell 121 122\ncell 122 122\ncell 122 123\nrelease 0");
        game.DropBrush();
        game.Run("cell 119 121\nkey LeftControl down\npress 0\ncell 123 124\nrelease 0\nkey S\nkey LeftControl up");

        string shown = game.Run("key B\nclick " + Item + "/Details\"\nprint UI/BlueprintLibrary/DetailPanel");
        // The name given by default is made from the building and how many there are.
        Assert.Contains("Name: Conveyor - x4", shown);

        game.Run("type UI/BlueprintLibrary/DetailPanel/NameField Corner\nclick UI/BlueprintLibrary/DetailPanel/RotateRight\n" +
                 "click UI/BlueprintLibrary/DetailPanel/ApllyBtn");
        Assert.Equal("Corner", Campaign.Data.BlueprintLibrary[0].Name);

        // The export string brings the scheme back through the import field; a broken one brings nothing.
        game.Run("click UI/BlueprintLibrary/DetailPanel/Export");
        // Export puts the string in the system copy buffer.
        string exported = GUIUtility.systemCopyBuffer;
        // A click on the import field runs the import; the broken string leaves the library at one
        // scheme.
        game.Run("type UI/BlueprintLibrary/Panel/Import/ImportField not-a-scheme\nclick UI/BlueprintLibrary/Panel/Import/ImportField");
        Assert.Single(Campaign.Data.BlueprintLibrary);
        game.Run("type UI/BlueprintLibrary/Panel/Import/ImportField " + exported + "\nclick UI/BlueprintLibrary/Panel/Import/ImportField\n" +
                 "click UI/BlueprintLibrary/DetailPanel/Duplicate");
        // The import and the duplicate each add a scheme: 1 + 2 = 3.
        Assert.Equal(3, Campaign.Data.BlueprintLibrary.Count);
        BlueprintScheme imported = Campaign.Data.BlueprintLibrary[1];
        Assert.Equal("Corner", imported.Name);
        // The imported copy keeps the coordinates of the renamed and rotated scheme.
        Assert.Equal(Campaign.Data.BlueprintLibrary[0].Buildings.Select(b => b.Coordinate), imported.Buildings.Select(b => b.Coordinate));

        game.Run("click " + Item + "/RemoveFromLocal\"");
        Assert.Equal(2, Campaign.Data.BlueprintLibrary.Count);

        // Its map takes the scheme as the brush.
        game.Run("click " + Item + "/Map\"");
        Assert.NotNull(ActiveComponent.Controller.MapController.BlueprintSchemeBrush);
    }

    [Fact]
    public void ClickOnABuildingOpensItsWindowAndPocketItemsAreCarriedToIt()
    {
        var game = new Campaign();
        game.Run("cell 120 131\npress 0\nframes 65\ncell 121 131\nframes 65\nrelease 0");
        game.Give("SHOP", 1);
        // The second click, on the placed shop, opens its window.
        game.Run("click " + Tools + "SHOP/Button\ncell 125 124\npress 0\nrelease 0\ncell 125 124\npress 0\nrelease 0");
        Assert.True(ActiveComponent.Controller.ShopWindow.gameObject.activeSelf);
        var shop = (Shop)Campaign.At(125, 124);

        // An item picked from the pocket and dropped on the shop goes on sale there.
        game.Run("key Escape\nkey E\nclick UI/Pocket/Panel/Items/Viewport/Content/ItemPrototype\ncell 125 124\npress 0\nrelease 0");
        Assert.Equal(0, Campaign.Pocket("WOOD"));
        // All four wood from the two trees went to the shop.
        Assert.Equal(4, shop.PocketRef.TotalCount);
        Assert.Equal("WOOD", shop.ShopItems[0]);

        // In the shop's window a right click brings its wood back to the pocket, and one on the pocket's wood puts it there again.
        game.Run("cell 125 124\npress 0\nrelease 0\nclick UI/Shop/Main/Panel/Item 1");
        Assert.Equal(4, Campaign.Pocket("WOOD"));
        game.Run("click UI/Pocket/Panel/Items/Viewport/Content/ItemPrototype 1");
        Assert.Equal(0, Campaign.Pocket("WOOD"));
        Assert.Equal(4, shop.PocketRef.TotalCount);
    }

    [Fact]
    public void PocketShowsItsItemsAndDeletesThemAfterConfirmation()
    {
        var game = new Campaign();
        game.Run("cell 120 131\npress 0\nframes 65\ncell 121 131\nframes 65\nrelease 0");
        string shown = game.Run("key E\nprint UI/Pocket/Panel/Items/Viewport/Content/ItemPrototype");
        Assert.Contains("ItemPrototype/Image: (WOOD_0)", shown);
        Assert.Contains("ItemPrototype/CounterText: 4", shown);

        // Deleting from the pocket waits for the end of the tutorial.
        game.Run("hover UI/Pocket/Panel/Items/Viewport/Content/ItemPrototype\nkey Delete");
        Assert.False(GameObject.Find("UI/Pocket/Panel/DeleteItems").activeSelf);

        game.FinishTutorial();
        game.Run("key Delete");
        Assert.True(GameObject.Find("UI/Pocket/Panel/DeleteItems").activeSelf);
        game.Run("click UI/Pocket/Panel/DeleteItems/CancelBtn");
        Assert.Equal(4, Campaign.Pocket("WOOD"));
        game.Run("key Delete\nclick UI/Pocket/Panel/DeleteItems/DeleteItemsBtn");
        Assert.Equal(0, Campaign.Pocket("WOOD"));
    }
}
