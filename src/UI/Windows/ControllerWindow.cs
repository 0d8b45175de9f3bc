/*
 * Handles clicks on map buildings and builds the starting game data for a campaign, an editor map,
 * a tutorial or a scenario. OnBuildingSelected takes a building and a mouse state. An active
 * drag-and-drop gets the first chance to drop items into the building. Otherwise open windows are
 * closed according to the Control key and a global setting, and the click is dispatched by
 * building kind: Control or Shift clicks pull items into the player's pocket, and a fresh left
 * press opens the matching window. InitCampaign runs generation steps in a fixed order because
 * each step feeds the next, while InitTutorial loads data and then hands it to InitScenario; all
 * of them write to the shared Model.CurrentData.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class Controller : ActiveComponent
{
    /// <summary>
    /// buf.First is the clicked building and buf.Second the mouse state. The state only chooses
    /// between moving all items (Left) and half (Right). Opening a window additionally needs a left
    /// press in this very frame.
    /// </summary>
    private void OnBuildingSelected(Pair<Building, MouseState> buf)
    {
        // Clicks are ignored entirely while the comic view is active in the hierarchy.
        if (ComicsView != null && ComicsView.gameObject.activeInHierarchy)
            return;
        var building = buf.First;
        if(building == null)
            return;

        // GetMouseButtonDown(0) is true only in the frame the left button went down, so holding
        // the button does not reopen windows or replay fail sounds.
        bool MouseButtonDown = Input.GetMouseButtonDown(0);
        // CAT_ORIGIN buildings take no action at all; a fresh left press only plays the fail
        // sound.
        if (building.Data.Id == "CAT_ORIGIN")
        {
            if(MouseButtonDown)
                ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return;
        }

        _tooltip.Disable();
        MouseState state = buf.Second;
        bool isSpended = false;
        // While an item is being dragged and GetItemType returns a non-empty string, the drop goes
        // to the building and the handler returns. If the item type is empty, a shop, dock or
        // trade port falls through to normal click handling. These three drop calls pass
        // MouseState.Left whatever button was used.
        if (DragNDropController.Source != null)
        {
            if (building.IsShop())
            {
                if (DragNDropController.GetItemType().Length > 0)
                {
                    DragNDropController.TryMoveToShop(building as Shop, MouseState.Left);
                    return;
                }
            }
            else if (building.IsDock)
            {
                if (DragNDropController.GetItemType().Length > 0)
                {
                    DragNDropController.TryMoveToDock(building as Dock, MouseState.Left);
                    return;
                }
            }
            else if (building.IsTradePort)
            {
                if (DragNDropController.GetItemType().Length > 0)
                {
                    DragNDropController.TryMoveToTradePort(building as TradePort, MouseState.Left);
                    return;
                }
            }
            else if (DragNDropController.GetItemType().Length > 0)
            {
                // Other buildings register their own pocket as the drop receiver, and the real
                // mouse state is forwarded to RegisterReceiverAction.
                DragNDropController.RegisterReceiver(building.PocketRef, building);
                isSpended = DragNDropController.RegisterReceiverAction(state);
                return;
            }
        }

        // With Control held, windows close only when the CloseWindowsBuildingClick setting is on,
        // so Control-grabs can leave windows open. Without Control, every click closes them.
        bool ControlKeyOn = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (ControlKeyOn)
        {
            if (Model.GlobalData.CloseWindowsBuildingClick)
            {
                CloseWindows();
            }
        }
        else
        {
            CloseWindows();    
        }

        _tooltip.Disable();
        if (building != null && !isSpended)
        {
            // Only buildings on tiles whose Territories entry is 0 are handled further; any other
            // value ends the click here.
            if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] != 0)
            {
                return;
            }

            // Before branching, the building's pocket is stored as the currently open building
            // pocket and the pocket window is pointed at the player's pocket.
            Model.CurrentOpenBuildingPocket = building.PocketRef;
            PocketWindow.SetData(Model.CurrentData.PlayerPocket);
            // This if-chain is separate from the type chain below. A dock handled here is
            // therefore still tested against the gate and type checks that follow.
            if (building.Data.Id == "WIN_ALPHA")
            {
                OpenMessage("WIN_ALPHA_MSG");
            }
            else if (building.IsDock)
            {
                // The non-short-circuit & evaluates both operands but gives the same result as &&.
                // A cat dock without a fresh press, for example a held button, is handled like an
                // ordinary dock.
                if (building.IsCatDock & MouseButtonDown)
                {
                    CloseWindows();
                    CatDockWindow.Enable();
                }
                else
                {
                    Dock dock = building as Dock;
                    // Control grabs from both the inbound and the outgoing dock pockets: Left
                    // moves everything and Right moves half. Shift moves half whatever button was
                    // used. A plain fresh left press opens the dock and pocket windows with the
                    // deposit panel closed.
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        if (Model.GlobalData.CloseWindowsBuildingClick)
                        {
                            CloseWindows();
                        }

                        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                        if (state == MouseState.Left)
                        {
                            dock.InPocket.MoveAllToPocket();
                            dock.OutDockPocket.MoveAllToPocket();
                        }

                        if (state == MouseState.Right)
                        {
                            dock.InPocket.MoveHalfToPocket();
                            dock.OutDockPocket.MoveHalfToPocket();
                        }
                    }
                    else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        if (Model.GlobalData.CloseWindowsBuildingClick)
                        {
                            CloseWindows();
                        }

                        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                        dock.InPocket.MoveHalfToPocket();
                        dock.OutDockPocket.MoveHalfToPocket();
                    }
                    else if (MouseButtonDown)
                    {
                        CloseWindows();
                        DockWindow.Enable();
                        PocketWindow.Enable();
                        PocketWindow.CloseDeposit();
                    }
                }
            }

            // The advertisement gate opens its window and returns on any click that reaches here,
            // with no fresh-press requirement.
            if (building.IsAdvCatGate)
            {
                CloseWindows();
                AdvertisementWindow.Enable();
                return;
            }

            // Matches Shop and every subclass of it. The grab pattern is the same as for docks but
            // uses the single PocketRef. Before the window is enabled, the building is stored in
            // Model.CurrentOpenedBuilding.
            if (building.GetType() == typeof(Shop) || building.GetType().IsSubclassOf(typeof(Shop)))
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    if (Model.GlobalData.CloseWindowsBuildingClick)
                    {
                        CloseWindows();
                    }

                    ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    if (state == MouseState.Left)
                    {
                        building.PocketRef.MoveAllToPocket();
                    }

                    if (state == MouseState.Right)
                    {
                        building.PocketRef.MoveHalfToPocket();
                    }
                }
                else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if (Model.GlobalData.CloseWindowsBuildingClick)
                    {
                        CloseWindows();
                    }

                    ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    building.PocketRef.MoveHalfToPocket();
                }
                else if (MouseButtonDown)
                {
                    CloseWindows();
                    Model.CurrentOpenedBuilding = building;
                    ShopWindow.Enable();
                    PocketWindow.Enable();
                    PocketWindow.CloseDeposit();
                }
            }
            else if (building.GetType() == typeof(CatArchive))
            {
                // Matches only the exact CatArchive type. TakeCube is called on every click, even
                // when CubeRemoved is already set. In that case a fresh press also plays the fail
                // sound and shows the message.
                if (Model.GlobalData.CloseWindowsBuildingClick)
                {
                    CloseWindows();
                }

                CatArchive catArchive = building as CatArchive;
                if ((building as CatArchive).CubeRemoved)
                {
                    if (MouseButtonDown)
                    {
                        ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
                        OpenMessage("CUBE_ALREADY_REMOVED");
                    }
                }

                catArchive.TakeCube();
            }
            else if (building.GetType() == typeof(Monument))
            {
                // A monument opens the research view on a fresh left press only.
                if (MouseButtonDown)
                {
                    CloseWindows();
                    Model.CurrentOpenedBuilding = building;
                    ResearchView.Enable();
                }
            }
            else if (building.IsTradePort)
            {
                // A trade port pulls from both PocketRef and OutTradePocket, using the same
                // Control/Shift rules as docks.
                TradePort port = building as TradePort;
                if (ControlKeyOn)
                {
                    if (Model.GlobalData.CloseWindowsBuildingClick)
                    {
                        CloseWindows();
                    }

                    ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    if (state == MouseState.Left)
                    {
                        port.PocketRef.MoveAllToPocket();
                        port.OutTradePocket.MoveAllToPocket();
                    }

                    if (state == MouseState.Right)
                    {
                        port.PocketRef.MoveHalfToPocket();
                        port.OutTradePocket.MoveHalfToPocket();
                    }
                }
                else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if (Model.GlobalData.CloseWindowsBuildingClick)
                    {
                        CloseWindows();
                    }

                    ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    port.PocketRef.MoveHalfToPocket();
                    port.OutTradePocket.MoveHalfToPocket();
                }
                else if (MouseButtonDown)
                {
                    CloseWindows();

                    // The view controller is read from the map layer at the building's z
                    // coordinate, at cell x, y. A null cell just skips the redraw, which happens
                    // after the windows are enabled.
                    BuildingViewController BVC =
                        Map.MapLayers[building.Coordinate.z].BuildingsObjects[building.Coordinate.x,
                            building.Coordinate.y];

                    TradePortView.Enable();
                    PocketWindow.Enable();
                    Model.CurrentOpenedBuilding = building;
                    PocketWindow.CloseDeposit();

                    if (BVC != null)
                    {
                        BVC.ForceRedraw();
                    }
                }
                
            }
            else if (building.GetType() == typeof(ResearchLab))
            {
                if (MouseButtonDown)
                {
                    CloseWindows();
                    // OPEN_LAB is sent only on the first lab opening; the flag in the current data
                    // keeps it from firing again.
                    if (!Model.CurrentData.LabWasOpened)
                    {
                        Model.OnMessage.Invoke("OPEN_LAB");
                        Model.CurrentData.LabWasOpened = true;
                    }

                    Model.CurrentOpenedBuilding = building;
                    ResearchLabWindow.Enable();
                }
            }
            else if (building.GetType().IsSubclassOf(typeof(MLModel)))
            {
                if (MouseButtonDown)
                {
                    CloseWindows();

                    Model.CurrentOpenedBuilding = building;
                    PricePredictionWindow.Enable();
                }
            }
            else if (building.GetType() == typeof(DataStorage))
            {
                if (MouseButtonDown)
                {
                    CloseWindows();
                    Model.CurrentOpenedBuilding = building;
                    Model.OnMessage.Invoke("OPEN_DATA_STORAGE");
                    DataStorageWindow.Enable();
                }
            }
            else if (building.GetType() == typeof(CraftBuilding) || building.GetType().IsSubclassOf(typeof(CraftBuilding)))
            {
                // The open pocket is assigned again here, although it was already set above,
                // before the modifier checks.
                Model.CurrentOpenBuildingPocket = building.PocketRef;
                if (ControlKeyOn)
                {
                    if (Model.GlobalData.CloseWindowsBuildingClick)
                    {
                        CloseWindows();
                    }

                    ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    // With GrabOnlyCraftResult off, the whole pocket is moved: all on Left, half
                    // on Right. With it on, only the output item keys of non-null, unpaused
                    // receipts are moved, each at that receipt's OutputQuality for the key. For
                    // example, a receipt with outputs A and B moves A and B separately.
                    if (!Model.CurrentData.GrabOnlyCraftResult)
                    {
                        if (state == MouseState.Left)
                        {
                            building.PocketRef.MoveAllToPocket();
                        }

                        if (state == MouseState.Right)
                        {
                            building.PocketRef.MoveHalfToPocket();
                        }
                    }
                    else
                    {
                        foreach (var recipt in (building as CraftBuilding).Receipts)
                        {
                            if (recipt != null && !recipt.Paused)
                            {
                                foreach (var outItem in recipt.Output)
                                {

                                    if (state == MouseState.Left)
                                    {
                                        building.PocketRef.MoveAllToPocket(outItem.Key, recipt.OutputQuality[outItem.Key]);
                                    }

                                    if (state == MouseState.Right)
                                    {
                                        building.PocketRef.MoveHalfToPocket(outItem.Key, recipt.OutputQuality[outItem.Key]);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if (Model.GlobalData.CloseWindowsBuildingClick)
                    {
                        CloseWindows();
                    }

                    ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    // Shift follows the same GrabOnlyCraftResult split, but always moves half.
                    if (!Model.CurrentData.GrabOnlyCraftResult)
                    {
                        building.PocketRef.MoveHalfToPocket();
                    }
                    else
                    {
                        foreach (var recipt in (building as CraftBuilding).Receipts)
                        {
                            if (recipt != null && !recipt.Paused)
                            {
                                foreach (var outItem in recipt.Output)
                                {
                                    building.PocketRef.MoveHalfToPocket(outItem.Key, recipt.OutputQuality[outItem.Key]);
                                }
                            }
                        }
                    }
                }
                else if (MouseButtonDown)
                {
                    CloseWindows();
                    Model.CurrentOpenedBuilding = building;
                    CraftWindow.Enable();
                    PocketWindow.Enable();
                    PocketWindow.CloseDeposit();
                }
            }
            else if (building.Data.Id == "STOCK")
            {
                // A STOCK building reacts only to Control clicks; a plain click opens no window in
                // this branch.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    if (Model.GlobalData.CloseWindowsBuildingClick)
                    {
                        CloseWindows();
                    }

                    ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    if (state == MouseState.Left)
                    {
                        (building as Stock).MoveAllToPocket();
                    }
                    else if (state == MouseState.Right)
                    {
                        (building as Stock).MoveHalfToPocket();
                    }

                    // After grabbing, the view at the building's cell refreshes its visuals, but
                    // only if that view is a STOCK_ViewController.
                    var BVC =
                        Map.MapLayers[building.Coordinate.z].BuildingsObjects[building.Coordinate.x,
                            building.Coordinate.y];

                    if (BVC != null)
                    {
                        var vc = BVC as STOCK_ViewController;
                        if (vc != null)
                        {
                            vc.CheckVisuals(true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// GenerateBioms returns a four-part tuple. First holds the biome layers and gives the map
    /// size: GetLength(0) is the width and GetLength(1) the height of layer 0. Second is the
    /// fertility, Third goes to the preset loader, and Fourth is the biome convert prefix.
    /// </summary>
    private void InitCampaign(string mapKey = "")
    {
        NewCampaignCreated = true;
        ForceUpdateDataInBuildings = true; 
        var preset = Logic.GenerateBioms(mapKey);
        Model.CurrentData = ClientDataController.LoadTutorialPreset(
            preset.First,
            preset.Third,
            preset.First[0].GetLength(0),
            preset.First[0].GetLength(1),
            Model.FastFeaturesStart);
        Model.CurrentData.Money = StaticData.Settings.MoneyDefault;
        Model.CurrentData.BiomConvertPrefix = preset.Fourth;
        Model.CurrentData.TutorialDone = false;
        Model.CurrentData.FastFeaturesStart = Model.FastFeaturesStart;
        // A fast-features start marks the T2_SHOP_BUILD message as already shown and sets
        // MLModelId to 1.
        if (Model.FastFeaturesStart)
        {
            Model.CurrentData.ShowedMessages.Add("T2_SHOP_BUILD");
            Model.CurrentData.MLModelId = 1;
        }
        Model.CurrentData.MapKey = mapKey;
        Model.CurrentData.CurrentObjective = null;
        Model.CurrentData.Researches = new List<BuildingData>();
        Model.CurrentData.CurrentResearchId = string.Empty;
        Model.CurrentData.CraftedBuildings = new Dictionary<string, int>();
        Model.CurrentData.Fertility = preset.Second;
        Model.CurrentData.MapHeight = Model.CurrentData.Bioms[0].GetLength(1);
        Model.CurrentData.MapWidth = Model.CurrentData.Bioms[0].GetLength(0);
        Model.CurrentData.UnlockedItems.Add("METAL");
        Model.CurrentData.UnlockedItems.Add("COPPER");
        Model.CurrentData.UnlockedItems.Add("YARN_BALL");
        Model.CurrentData.UnlockedItems.Add("COTTON");
        Model.CurrentData.UnlockedItems.Add("FISH");
        Model.CurrentData.UnlockedItems.Add("WOOD");
        // The stock id helper and the buildings dictionary are set up first, because the loop
        // below indexes BuildingsDict by resource id.
        Logic.InitStockIdHelper(Model.CurrentData);
        UpdateBuildinsDict();

        // For every existing building of a changing resource type, its layer-0 GROUND tiles become
        // RICH_GROUND with fertility 1.0. Tiles with any other biome are left unchanged.
        foreach (var resId in Model.ChangingResourcesIds)
        {
            foreach (var bld in Model.CurrentData.BuildingsDict[resId])
            {
                foreach (var tile in bld.tiles)
                {
                    if (Model.CurrentData.Bioms[0][tile.x, tile.y] == "GROUND")
                    {
                        Model.CurrentData.Bioms[0][tile.x, tile.y] = "RICH_GROUND";
                        Model.CurrentData.Fertility[0][tile.x, tile.y] = 1.0f;
                    }
                }
            }
        }

        // Starts as all zeros. Without pregeneration it stays that way, so the territory check in
        // OnBuildingSelected lets every building through.
        var territoriesMap = new int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight];
        {
            // Pregeneration depends on whether the underscore-separated field at index 44 of
            // mapKey is "1". A key with fewer fields throws IndexOutOfRangeException, which
            // includes the default empty key.
            bool pregenerateTerritories = mapKey.Split('_')[44] == "1";
            Pair<int[,], List<Vector2>> map  = null;
            List<Vector2> centers = new List<Vector2>();
            if (pregenerateTerritories)
            {
                map = Logic.GenerateTerritories(Model.CurrentData.Bioms, Model.CurrentData.BiomConvertPrefix, mapKey);
                territoriesMap = map.First;
                centers = map.Second;
            }

            // Territory values are computed twice. The first pass, with null resources, supplies
            // the tiers (Third) that GenerateResources needs. The second pass reruns with the
            // generated resources, and its result is what gets stored.
            var terTierToValue = Logic.CalculateTerriotiresValue(Model.CurrentData.Bioms, Model.CurrentData.BiomConvertPrefix, null, territoriesMap, mapKey);
            var resources =
               Logic.GenerateResources(Model.CurrentData.Bioms, mapKey, territoriesMap, true, terTierToValue.Third);
            terTierToValue = Logic.CalculateTerriotiresValue(Model.CurrentData.Bioms, Model.CurrentData.BiomConvertPrefix, resources, territoriesMap, mapKey);

            // Resource cells covered by the tiles of already placed buildings are overwritten with
            // PLACEHOLDER, except on layer 1. The spawn loop below then places something there
            // only if static data defines that id.
            foreach (var bufferStruc in Model.CurrentData.BuildingsDict)
            {
                foreach (var bufferBuilding in bufferStruc.Value)
                {
                    foreach (var tile in bufferBuilding.tiles)
                    {
                        if (tile.z != 1)
                        {
                            resources[tile.z][tile.x, tile.y] = "PLACEHOLDER";
                        }
                    }
                }
            }

            Model.CurrentData.Territories = territoriesMap;
            Model.CurrentData.TerriotoryValues = terTierToValue.First;
            Model.CurrentData.TerriotoryTemplates = terTierToValue.Second;
            Model.CurrentData.TerriotoryTiers = terTierToValue.Third;

            // Territory centers are filled only when territories were pregenerated, because map
            // stays null otherwise. Each center is looked up by TerritoryId.
            foreach (var ter in Model.CurrentData.TerriotoryTemplates)
            {
                if(ter != null && map != null)
                    ter.TerritoryCenterPosition = map.Second[ter.TerritoryId];
            }

            // The ruin points in ruins.First feed trade-port generation and, later, ruin spawning.
            var ruins =
                Logic.GenerateRuins(Model.CurrentData.Bioms, resources, territoriesMap, terTierToValue.Third, -1, false, centers);

            // Bioms and resources are passed by ref, so trade-port generation can rewrite both.
            // The returned places are read below by "x_y" keys of the shifted anchor.
            Model.CurrentData.TradingPlaces = Logic.GenerateTradePorts(
                ref Model.CurrentData.Bioms, 
                ref resources, 
                territoriesMap, 
                terTierToValue.Third, 
                ruins.First, -1, false);

            // Scans every cell of layers 0 and 1. A non-empty id is looked up first in
            // ResourcesSources and then in Buildings; ids found in neither are skipped.
            for (var x = 0; x < Model.CurrentData.MapWidth; x++)
            {
                for (var y = 0; y < Model.CurrentData.MapHeight; y++)
                {
                    for (int i = 0; i <= 1; i++)
                    { 
                    if (resources[i][x, y].Length > 0)
                    {
                        BuildingData data =
                                StaticData.ResourcesSources.Find(id => id.Id == resources[i][x, y]);
                        if (data == null)
                            data = StaticData.Buildings.Find(id => id.Id == resources[i][x, y]);
                        if (data != null)
                        {
                            Vector3Int vector3 = new Vector3Int(x, y, i);
                            // The grid cell is shifted before placement: veins by 1 on both axes,
                            // and gold or gem veins, trade spots, trade ports and archives by 2.
                            // For example, IRON_VEIN at (10, 4) is placed from (11, 5).
                            if (resources[i][x, y].Contains("IRON_VEIN") || resources[i][x, y].Contains("COPPER_VEIN") || resources[i][x, y].Contains("MILK_VEIN"))
                            {
                                vector3.x += 1;
                                vector3.y += 1;
                            }
                            else if (resources[i][x, y].Contains("GROUND_GOLD_VEIN") || resources[i][x, y].Contains("WATER_GOLD_VEIN") || resources[i][x, y].Contains("WATER_GEM_VEIN") || resources[i][x, y] == "TRADE_SPOT" || resources[i][x, y] == "TRADE_PORT" || resources[i][x, y] == "CAT_ARCHIVE" || resources[i][x, y] == "WATER_CAT_ARCHIVE")
                            {
                                vector3.x += 2;
                                vector3.y += 2;
                            }
                            int isBorderPort = 0;

                            // Trade ports and spots are tested in order against the shifted
                            // position. With width 64, x == 61 gives 2. Otherwise y == 2 gives 3,
                            // and y == height - 3 gives 1. Any other position stays 0.
                            if (resources[i][x, y] == "TRADE_PORT" || resources[i][x, y] == "TRADE_SPOT")
                            {
                                if(vector3.x == Model.CurrentData.MapWidth - 3)
                                {
                                    isBorderPort = 2;
                                }
                                else if(vector3.y == 2)
                                {
                                    isBorderPort = 3;
                                }
                                else if(vector3.y == Model.CurrentData.MapHeight - 3)
                                {
                                    isBorderPort = 1;
                                }
                            }
                            var floorBuilding = MapController.CalculateLocations(vector3, isBorderPort, data, false, null);
                            var building = MapController.BuilingFromBuildingDataAndInfo(
                                data, floorBuilding.First,
                                floorBuilding.Second, floorBuilding.Third, isBorderPort, vector3, 0, false);
                            // A trade port is flagged as never opened and gets a Logic.Clone of
                            // the trading place stored under its shifted "x_y" key.
                            if (resources[i][x, y] == "TRADE_PORT")
                            {
                                (building as TradePort).TradePortWasNeverOpened = true;
                                (building as TradePort).SetTransactions(Logic.Clone(Model.CurrentData.TradingPlaces[vector3.x + "_" + vector3.y]), 0);
                            }
                            // Resource buildings start at their data's MaxTier, with Time drawn
                            // from Logic.Random between 0 and 50 + ChangeTime + SpawnCheckTime.
                            // For example, ChangeTime 100 and SpawnCheckTime 30 give an upper
                            // bound of 180.
                            if (building as ResourceBuilding != null)
                            {
                                (building as ResourceBuilding).Tier = (data as ResourceData).MaxTier;
                                (building as ResourceBuilding).Time = Logic.Random(0,
                                    50 + (building as ResourceBuilding).RData.ChangeTime +
                                    (building as ResourceBuilding).RData.SpawnCheckTime);
                            }
                            // Each new building is filed under its own Data.Id.
                            Model.CurrentData.BuildingsDict[building.Data.Id].Add(building);
                        }
                    }}
                }
            }

            // Ruins are spawned first, then cat archives, then docks and single-item airships;
            // each of the last two calls passes 10.
            SpawnRuinsFromRuinPoints(mapKey, ruins.First, ref resources, ruins.Second);

            InitCatArchives(mapKey);

            PlaceRandomBuildingsOnMap(Logic.GetCraftableObject("DOCK"), 10, mapKey, ref resources, false, centers, 2);

            PlaceRandomZeppelinsOnMap(Logic.GetCraftableObject("SINGLE_ITEM_AIRSHIP") as ZeppelinData, 10, mapKey, false, 2);

        }
    }

    /// <summary>
    /// mapKey is parsed as the side length of a square map, 64 by default; a non-numeric key throws
    /// FormatException. The method starts from a fresh Data and seeds CraftedBuildings with 0 for
    /// every editor-flagged id in the four static lists. Dictionary.Add throws if the same id
    /// appears in two of the lists.
    /// </summary>
    private void InitEditor(string mapKey = "64")
    {
        Model.CurrentData = new Data();
        UpdateBuildinsDict();
        Model.CurrentData.CurrentObjective = null;
        Model.CurrentData.MapKey = mapKey;
        Model.CurrentData.Researches = new List<BuildingData>();
        Model.CurrentData.CurrentResearchId = string.Empty;
        Model.CurrentData.CraftedBuildings = new Dictionary<string, int>();
        Model.CurrentData.LatestBuiltOrDestroyedBuildings = new List<string>();
        Model.CurrentData.Money = StaticData.Settings.MoneyDefault;
        foreach (var resData in StaticData.ResourcesSources)
        {
            if (resData.Editor)
            {
                Model.CurrentData.CraftedBuildings.Add(resData.Id, 0);
            }
        }

        foreach (var bld in StaticData.Buildings)
        {
            if (bld.Editor)
            {
                Model.CurrentData.CraftedBuildings.Add(bld.Id, 0);
            }
        }

        foreach (var bld in StaticData.Terraformings)
        {
            if (bld.Editor)
            {
                Model.CurrentData.CraftedBuildings.Add(bld.Id, 0);
            }
        }

        foreach (var bld in StaticData.ServiceBuildings)
        {
            if (bld.Editor)
            {
                Model.CurrentData.CraftedBuildings.Add(bld.Id, 0);
            }
        }

        Model.CurrentData.TutorialDone = true;
        // Objectives are marked done in list order up to and including BUILD_CLOTH. If that id is
        // absent, every objective is marked done.
        foreach (var obj in StaticData.Objectives)
        {
            Model.CurrentData.DoneObjectives.Add(obj.Id);
            if (obj.Id == "BUILD_CLOTH")
                break;
        }

        int width = int.Parse(mapKey);
        var bioms = new List<string[,]>();
        bioms.Add(new string[width, width]);
        bioms.Add(new string[width, width]);

        var prefix = new List<string[,]>();
        prefix.Add(new string[width, width]);
        prefix.Add(new string[width, width]);
        // Layer 1 is filled with UNDERGROUND everywhere, and its prefix grid is left with null
        // entries.
        for (int l2 = 0; l2 < width; l2++)
        {
            for (int i2 = 0; i2 < width; i2++)
            {
                bioms[1][l2, i2] = "UNDERGROUND";
            }
        }

        // If no terraforming matches Model.BiomEditor, terraform is null and the fill loop throws
        // NullReferenceException.
        var terraform = StaticData.Terraformings.Find(i => i.Id == Model.BiomEditor);

        for (int l = 0; l < width; l++)
        {
            for (int i = 0; i < width; i++)
            {
                prefix[0][l, i] = terraform.ConvertPrefix;
                bioms[0][l, i] =
                    Model.BiomEditor;
            }
        }
        
        var fertility = new List<float[,]>();
        fertility.Add(new float[width, width]);
        fertility.Add(new float[width, width]);

        // The loop bound of 1 sets fertility to 1.0 on layer 0 only; layer 1 keeps the float
        // default of 0.
        for (int l = 0; l < 1; l++)
        {
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    fertility[l][i, j] = 1.0f;
                }
            }
        }

        Model.CurrentData.Bioms = bioms;
        
        // Both height layers start at zero, and DefaultHeightMap receives a Logic.Clone of them.
        var hbuf = new List<int[,]>();
        hbuf.Add(new int[width, width]);
        hbuf.Add(new int[width, width]);
        Model.CurrentData.HeightMap = hbuf;
        Model.CurrentData.DefaultHeightMap = Logic.Clone(hbuf);
        
        Model.CurrentData.BiomConvertPrefix = prefix;
        

        // Territories are all zero, so the territory check in OnBuildingSelected lets every editor
        // building through.
        Model.CurrentData.Territories = new int[width, width];
        Model.CurrentData.Fertility = fertility;
        Model.CurrentData.MapHeight = Model.CurrentData.Bioms[0].GetLength(1);
        Model.CurrentData.MapWidth = Model.CurrentData.Bioms[0].GetLength(0);
        Model.CurrentData.GameType = "EDITOR";
        Model.CurrentData.IntroDone = true;
        Model.CurrentData.LabWasOpened = true;
        Logic.InitStockIdHelper(Model.CurrentData);
    }

    private void InitTutorial(string saveName = "")
    {
        // InitScenario skips its own load only while Model.IsTutorial is true; otherwise it
        // replaces this data with LoadScenario.
        Model.CurrentData = ClientDataController.LoadTutorial<Data>(saveName);
            
        InitScenario(saveName);
    }

    private void InitScenario(string saveName = "")
    {
        if (!Model.IsTutorial)
        {
            Model.CurrentData = ClientDataController.LoadScenario<Data>(saveName);
        }

        UpdateBuildinsDict();
        Model.CurrentData.TutorialDone = true;
        Model.CurrentData.GameType = "SCENARIO";
        Model.CurrentData.BuildingsCategory = "ALL";
        Model.CurrentData.ScenarioSaveName = saveName;
        Logic.InitStockIdHelper(Model.CurrentData);
        // Objectives chain: after the first one is set, each objective that TryDoneObjective
        // reports as done advances to the next. Objectives the loaded data already satisfies are
        // therefore completed in one pass.
        Logic.TrySetCurrentObjective();
        while (Logic.TryDoneObjective(Model.CurrentData.CurrentObjective))
        {
            Logic.TrySetCurrentObjective();
        }

        foreach (var res in Model.CurrentData.Researches)
        {
            // Researches not listed in AllowedResearchesInScenario have their progress set to
            // their full ResearchCost.
            if (!Model.CurrentData.AllowedResearchesInScenario.Contains(res.Id))
            {
                res.CurResearchProgress = res.ResearchCost;
            }
        }

        foreach (var key in Model.ChangingResourcesIds)
        {
            // The typed foreach casts every entry to ResourceBuilding; a different type in these
            // lists throws InvalidCastException. Each building gets MaxTier from the resource
            // source whose id equals the list key.
            foreach (ResourceBuilding building in Model.CurrentData.BuildingsDict[key])
            {
                building.Tier = StaticData.ResourcesSources.Find(i => i.Id == key).MaxTier;
            }
        }
    }
}
