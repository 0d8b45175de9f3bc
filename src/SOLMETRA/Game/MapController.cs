/*
 * Places one building on the layered map grid and keeps the game state around it consistent. Build
 * first handles a few early exits and the effects that apply only to player placements, and hands
 * terraforming off to Terraform. Otherwise it replaces whatever occupies the anchor and any
 * blueprints under the new footprint, merges touching stocks, writes the building into every
 * footprint cell, and moves free items on those cells into the building or the player pocket. It
 * then refreshes neighbours, spawns visuals and links ML models with shops in the same cluster.
 * BlueprintBrush may be switched on for one call by Shift; it is put back at the
 * identical-blueprint exit and at the end. CheckAchievements and the hybrid helpers are called
 * from this flow, and the fields below are shared scratch and state for the controller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public partial class MapController : ActiveComponent
{
    #region tools
    #region buildingTool

    /// <summary>
    /// Returns the new building, or null when nothing new is placed: a zeppelin, an identical
    /// blueprint already there, or a move-pipette relocation. Terraforming returns whatever
    /// Terraform returns. builtManuallyByPlayer gates sound, quests, achievements, Shift-forced
    /// blueprints and pipette config. copyPosition rebuilds the footprint from
    /// curCopyTilesFromBuilding offset by StartSchemeBuildCoord.
    /// </summary>
    public Building Build(Vector3Int coordinate, int angle, BuildingData data, bool builtManuallyByPlayer,
        bool destroyCall = false, bool copyPosition = false)
    {
        // Reset on every call, so it reports only whether this call turned on blueprint mode
        // through Shift.
        WasForcedBlueprint = false;
        if (data.Type == "ZEPPELIN")
        {
            return null;
        }

        // The building already at the anchor cell, read before anything on the grid changes;
        // layers are indexed by z, then cells by x and y.
        Building curB = Map.MapLayers[coordinate.z].Buildings[coordinate.x, coordinate.y];

        // Saved so that a Shift-forced blueprint lasts only for this one placement.
        bool realBlueprint = BlueprintBrush;

        if (!data.IsTerraforming()) //внезапная кастыль
        {
            // Shift forces a blueprint only for a player placement outside move mode, when the
            // brush is not already in blueprint mode, something is selected, and the blueprint
            // registry holds this id.
            if (builtManuallyByPlayer && !MovePipette && !BlueprintBrush && CurrentData != null)
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if (Logic.GetBlueprints().ContainsKey(data.Id))
                    {
                        WasForcedBlueprint = true;
                        BlueprintBrush = true;
                    }
                }
            }
        }

        // Placing the selected id as a blueprint with the same angle and anchor over an existing
        // matching blueprint would duplicate it, so the brush is restored and nothing is built.
        // The check compares against CurrentData and AngleState, not against data and angle.
        if (curB != null && CurrentData != null)
            if (curB.Data.Id == CurrentData.Id)
                if (BlueprintBrush && curB.Blueprint && curB.Angle == AngleState && curB.Coordinate == coordinate)
                {
                    BlueprintBrush = realBlueprint;
                    return null;
                }

        // A trade port takes the angle of the building already at the cell. There is no null check
        // here, so a building must be present at the coordinate.
        if (data.Id == "TRADE_PORT")
        {
            angle = Map.MapLayers[coordinate.z].Buildings[coordinate.x, coordinate.y].Angle;
        }

        if (builtManuallyByPlayer)
        {
            Sound.Play("ITEM_SOUND", SoundGroup.UI);
            Model.UIDragged = false;
            if (MovePipette)
            {
                // Move mode relocates the held building and its view to the coordinate and clears
                // both brushes. No new building is created, so the method returns null.
                PlaceBuildingInNewPlace(new Pair<Building, BuildingViewController>(moveBuilding, moveView), coordinate,
                    angle);
                ClearMoveBrush();
                ClearBrush();
                Logic.SetBuildBrush(string.Empty);
                return null;
            }

            if (data.Id == "TURING_TREE")
            {
                InterractedWithTuringTree();
            }

            if (data.Id == "GOLD_GLORIOUS_MONUMENT")
            {
                Logic.UnlockAchievement("GOLDEN_STATUE", false);
            }

            // The coordinate goes into both interaction slots, and the total rises by 2 to match
            // those two additions.
            Model.InterractedInLastTicks[0].Add(coordinate);
            Model.InterractedInLastTicks[1].Add(coordinate);

            Model.TotalInterractedTilesInTime += 2;

            // The quest attempt runs when the roll is above the chance. With
            // ProduceQuestStartChance 0.8, a roll of 0.9 tries a quest and a roll of 0.5 does not.
            if (Logic.Random(0f, 1f) > data.ProduceQuestStartChance)
            {
                Logic.TryStartProduceRandomQuest(data);
            }
        }

        // The Turing tree flag is set only for a real player placement, not for a blueprint or an
        // automatic build.
        if (data.Id == "TURING_TREE")
        {
            if (builtManuallyByPlayer)
                if (!BlueprintBrush)
                {
                    Model.CurrentData.HaveTuringTree = true;
                }
        }

        // Keys are gathered first and removed afterwards, because removing from a Dictionary while
        // enumerating it throws. The match is by substring, so any key that contains "_" plus the
        // id anywhere is dropped.
        List<string> fulldelkeys = new List<string>();
        foreach (KeyValuePair<string, int> j in Model.CurrentData.NotCheckedBuildings)
        {
            if (j.Key.Contains("_" + data.Id))
            {
                fulldelkeys.Add(j.Key);
            }
        }

        foreach (string str in fulldelkeys)
        {
            Model.CurrentData.NotCheckedBuildings.Remove(str);
        }

        // Terraforming leaves here, after the quest and NotCheckedBuildings bookkeeping above. The
        // placement, stock merging and ML linking below do not run for it.
        if (data.IsTerraforming())
        {
            return Terraform(coordinate, angle, data as TerraformingData, builtManuallyByPlayer, destroyCall,
                true, true, true, builtManuallyByPlayer && !destroyCall, !destroyCall);
        }

        // The first-build message is raised on every non-terraforming call with a non-empty
        // FirstBuild, including automatic ones.
        if (!string.IsNullOrEmpty(data.FirstBuild))
        {
            Model.OnMessage.Invoke(data.FirstBuild);
        }

        // Runs with the final angle, after the trade port override, before the code below reads
        // Tiles, Inputs and Outputs.
        CalculateLocations(coordinate, angle, data, false, null);
        if (copyPosition)
        {
            // Each copied tile is shifted by the scheme start in x and y, but keeps its stored
            // layer. For example, stored (2,1,1) with start (10,5,1) sums to (12,6,2), and z is
            // then reset to 1, giving (12,6,1).
            for (int i = 0; i < Tiles.Length; i++)
            {
                Tiles[i] = curCopyTilesFromBuilding.tiles[i] + StartSchemeBuildCoord;
                Tiles[i].z = curCopyTilesFromBuilding.tiles[i].z;
            }

            // Inputs and outputs are copied only when both arrays exist. Unlike tiles, their z is
            // shifted too. The loop length comes from this building's arrays, so the stored arrays
            // must be at least as long.
            if (Inputs != null && curCopyTilesFromBuilding.inputs != null)
            {
                for (int i = 0; i < Inputs.Length; i++)
                {
                    Inputs[i] = curCopyTilesFromBuilding.inputs[i] + StartSchemeBuildCoord;
                }
            }

            if (Outputs != null && curCopyTilesFromBuilding.outputs != null)
            {
                for (int i = 0; i < Outputs.Length; i++)
                {
                    Outputs[i] = curCopyTilesFromBuilding.outputs[i] + StartSchemeBuildCoord;
                }
            }
        }

        if (builtManuallyByPlayer)
        {
            Logic.TryAddToLatest(data.Id);
        }

        // Initial BuildingState handed to the constructor. It stays 0 unless it comes from a
        // replaced same-id blueprint, from the position in PlaceOnTop, or from the current depth.
        int cyrState = 0;

        Building pasteConfigBuild = null;

        // Config source pasted near the end. It starts as the pipette copy when the ids match, and
        // is replaced by a same-id blueprint being built over.
        if (PipetteCopyConfig != null)
            if (PipetteCopyConfig.Data.Id == data.Id)
                pasteConfigBuild = PipetteCopyConfig;
        if (curB != null)
        {
            // The anchor snaps to the existing building's coordinate, so clicking any tile of a
            // multi-tile building anchors the new one at that building's coordinate.
            coordinate = curB.Coordinate;

            // Building a blueprint of the same id inherits its state and config before the
            // blueprint is destroyed.
            if (curB.Blueprint)
            {
                if (curB.Data.Id == data.Id)
                {
                    cyrState = curB.BuildingState;
                    pasteConfigBuild = curB;
                    Logic.UnlockAchievement("BLUEPRINT_EASY_ACH", false);
                }

                DestroyBuilding(curB, true, true, false, false, false, true);
            }
            else
            {
                string cId = curB.Data.Id;
                if (!string.IsNullOrEmpty(data.PlaceOnTop))
                {
                    // PlaceOnTop is a semicolon-separated list of ids this building can sit on,
                    // and the position of the covered id becomes the state. With "A;B;C" over B
                    // the state is 1; with no match it stays 0.
                    string[] ids = data.PlaceOnTop.Split(';');
                    for (int i = 0; i < ids.Length; i++)
                    {
                        if (ids[i] == cId)
                        {
                            cyrState = i;
                            break;
                        }
                    }
                }
                else if (data.WorkLogics.Count == 2 && data.AllowedDepth == "0,1")
                {
                    cyrState = Model.CurrentData.CurDepth;
                }

                // The first flag is true only when placing on top, matching the blueprint branch,
                // which always passes true.
                DestroyBuilding(curB, !string.IsNullOrEmpty(data.PlaceOnTop), true, true, false, false, true);
            }
        }
        else if (string.IsNullOrEmpty(data.PlaceOnTop) && data.WorkLogics.Count == 2 && data.AllowedDepth == "0,1")
        {
            cyrState = Model.CurrentData.CurDepth;
        }

        // Clears any other blueprints under the new footprint. Real buildings on those cells are
        // not removed by this loop.
        foreach (Vector3Int i in Tiles)
        {
            curB = Map.MapLayers[i.z].Buildings[i.x, i.y];
            if (curB != null)
            {
                if (curB.Blueprint)
                {
                    DestroyBuilding(curB, true, true, false, false, false, true);
                }
            }
        }

        // The building is a blueprint only when the blueprint brush is on and the player placed
        // it; automatic calls always create real buildings.
        Building currentBuilding =
            BuilingFromBuildingDataAndInfo(data, Tiles, Inputs, Outputs, angle, coordinate, cyrState,
                BlueprintBrush && builtManuallyByPlayer);
        // Pipette config is pasted at once for splitters and manipulators, or for any building
        // while Shift is held.
        if (builtManuallyByPlayer)
            if (PipetteCopyConfig != null)
            {
                if (currentBuilding.IsSplitter || currentBuilding.IsManipulator ||
                    Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    currentBuilding.PasteConfig(PipetteCopyConfig);
                }
            }

        // Declared outside the stock branch, because its count later decides whether the normal
        // visual spawn runs.
        List<Stock> mergedStocks = new List<Stock>();
        // Merging happens only for real buildings, never for player-placed blueprints.
        if (!(BlueprintBrush && builtManuallyByPlayer))
        {
            if (data.Type == "STOCK")
            {
                List<BuildingViewController> viewControllersForRemove = new List<BuildingViewController>();
                Stock currentStock = currentBuilding as Stock;
                nearby.Clear();
                // The four orthogonal neighbour offsets within the same layer. The list is a
                // shared field, so it is cleared before it is refilled.
                nearby.Add(new Vector3Int(1, 0, 0));
                nearby.Add(new Vector3Int(0, -1, 0));
                nearby.Add(new Vector3Int(-1, 0, 0));
                nearby.Add(new Vector3Int(0, 1, 0));

                List<Vector3Int> placedPoints = new List<Vector3Int>();
                // Every footprint tile's neighbours are checked, with IsOnMap guarding the grid
                // index. Each distinct real stock other than the new one is collected once,
                // together with the view found at that neighbour cell.
                foreach (Vector3Int tile in currentBuilding.tiles)
                {
                    placedPoints.Add(tile);
                    foreach (Vector3Int i in nearby)
                    {
                        Vector3Int tPos = tile + i;
                        if (Logic.IsOnMap(tPos))
                        {
                            Building target = Map.MapLayers[tPos.z].Buildings[tPos.x, tPos.y];
                            if (target != null)
                            {
                                if (target.IsStock())
                                {
                                    if (!target.Blueprint)
                                    {
                                        Stock targetStock = target as Stock;
                                        if (targetStock != currentStock)
                                            if (!mergedStocks.Contains(targetStock))
                                            {
                                                mergedStocks.Add(targetStock);
                                                viewControllersForRemove.Add(
                                                    Map.MapLayers[tPos.z].BuildingsObjects[tPos.x, tPos.y]);
                                            }
                                    }
                                }
                            }
                        }
                    }
                }

                // Views of absorbed stocks leave the STOCK view list and are destroyed immediately
                // instead of at the end of the frame.
                foreach (BuildingViewController remove in viewControllersForRemove)
                {
                    if (remove != null)
                    {
                        Model.BuildingsViews["STOCK"].Remove(remove);
                        remove.Clear();
                        UnityEngine.Object.DestroyImmediate(remove.gameObject);
                    }
                }

                {
                    // If any absorbed stock was selected, its selection entry and helper sprites
                    // are removed. The merged stock is then selected in its place further down.
                    bool selected = false;
                    foreach (Stock mergedStock in mergedStocks)
                    {
                        if (CurSelectedBuildings.ContainsKey(mergedStock))
                        {
                            selected = true;
                            CurSelectedBuildings.Remove(mergedStock);
                            foreach (SpriteRenderer remove in SelectHelpAreas[mergedStock])
                            {
                                UnityEngine.Object.Destroy(remove.gameObject);
                            }

                            SelectHelpAreas.Remove(mergedStock);
                        }

                        // The absorbed stock's contents move into the new stock. Its tile count
                        // comes off OccupiedTiles, and off OccupiedAvailableTiles when the
                        // territory at its anchor is 0. It is also unregistered, so it is no
                        // longer counted as a separate building.
                        currentStock.AddStock(mergedStock);
                        Model.OccupiedTiles -= mergedStock.tiles.Length;
                        if (Model.CurrentData.Territories[mergedStock.Coordinate.x, mergedStock.Coordinate.y] == 0)
                        {
                            Model.OccupiedAvailableTiles -= mergedStock.tiles.Length;
                        }

                        Model.CurrentData.BuildingsDict[mergedStock.Data.Id].Remove(mergedStock);
                    }

                    if (mergedStocks.Count > 0)
                    {
                        if (selected)
                        {
                            SelectBuildingToBluprint(currentBuilding,
                                CraftBlueprintBuildingFromBuilding(currentBuilding),
                                Model.CurrentData.CurDepth);
                        }

                        // A merged stock gets its visual here from its own tiles, and the later
                        // spawn is skipped because mergedStocks is not empty.
                        Logic.SpawnVisualForBuilding(currentBuilding, currentBuilding.tiles, Inputs, Outputs, angle,
                            builtManuallyByPlayer);
                    }
                }
            }
        }

        // Registers the building under its id. BuildingsDict must already hold a list for every
        // id.
        Model.CurrentData.BuildingsDict[currentBuilding.Data.Id].Add(currentBuilding);
        int z = 0, x = 0, y = 0;
        // Every footprint cell now points at the building. Only layer-0 cells count toward
        // OccupiedTiles, and toward OccupiedAvailableTiles when Territories is 0.
        foreach (Vector3Int tile in currentBuilding.tiles)
        {
            z = tile.z;
            x = tile.x;
            y = tile.y;
            Map.MapLayers[z].Buildings[x, y] = currentBuilding;
            if (z == 0)
            {
                Model.OccupiedTiles++;
                if (Model.CurrentData.Territories[x, y] == 0)
                {
                    Model.OccupiedAvailableTiles++;
                }
            }
        }

        List<ItemData> itemsForRandomPlacement = new List<ItemData>();
        // Covered cells whose tile state is true are logged in this tick's slot, chosen by Tick %
        // 2.
        foreach (Vector3Int tile in currentBuilding.tiles)
        {
            z = tile.z;
            x = tile.x;
            y = tile.y;
            if (Map.MapLayers[z].GetTileState(tile))
            {
                Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(x, y, z));
                Model.TotalInterractedTilesInTime++;
            }

            ItemData currItem = Map.MapLayers[z].Items[x, y];
            if (currItem != null)
            {
                // An item stays for pickup only by a building that is not a router, stock, shop or
                // cat origin and can receive it. Otherwise it leaves the map and goes into the
                // player pocket, except cat data.
                if (!currentBuilding.IsRouter && !currentBuilding.IsStock() && !currentBuilding.IsShop() &&
                    !currentBuilding.IsCatOrigin() && currentBuilding.CanReceive(currItem, currItem.Coord, tile))
                {
                    itemsForRandomPlacement.Add(currItem);
                }
                else
                {
                    Logic.RemoveFreeItemFromMap(currItem, true, true);
                    if (!Model.CurrentData.TutorialDone)
                    {
                        Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                    }

                    if (!currItem.IsCatData())
                    {
                        Model.CurrentData.PlayerPocket.Add(currItem, true);
                    }
                }
            }
        }

        // The collected items are handled only here. Each one is rechecked at its own coordinate;
        // one that still fits is added to the building, and the rest go to the pocket.
        if (currentBuilding.HasPocket() && !currentBuilding.IsRouter)
        {
            bool isPort = currentBuilding.IsTransporter;
            foreach (ItemData item in itemsForRandomPlacement)
            {
                if (currentBuilding.CanReceive(item, item.Coord, item.Coord))
                {
                    Logic.RemoveFreeItemFromMap(item, true);
                    // A port re-anchors the item to its own coordinate.
                    if (isPort)
                        item.Coord = currentBuilding.Coordinate;
                    if (currentBuilding.IsTunnel())
                    {
                        // A tunnel puts the item at its first output, with z wrapped by the depth
                        // count; with Depth 2, a z of 3 becomes 1.
                        item.Coord = currentBuilding.outputs[0];
                        item.Coordinate.z = item.Coord.z % StaticData.Settings.Depth;
                    }

                    currentBuilding.AddItem(item, item.Coord);
                    Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();
                }
                else
                {
                    Logic.RemoveFreeItemFromMap(item, true, true);
                    if (!Model.CurrentData.TutorialDone)
                    {
                        Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                    }

                    Model.CurrentData.PlayerPocket.Add(item, true);
                    Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();
                }
            }
        }

        // The built log and the OnBuilt event fire only for player placements.
        if (builtManuallyByPlayer)
        {
            Model.CurrentData.BuiltLog.TryAdd(data.Id);
            Model.OnBuilt.Invoke(data);
        }

        // Runs after the grid is written, so neighbours see the new building. Cluster recheck
        // happens only for real player-placed cluster buildings.
        RefreshNeigh(currentBuilding);
        if (builtManuallyByPlayer)
            if (!BlueprintBrush)
                if (data.Cluster)
                {
                    RecheckClusters();
                }

        if (builtManuallyByPlayer)
        {
            // The water achievement needs a player build on layer 0 that is not wood-ocean and not
            // a resource, on an anchor biome that contains OCEAN but not WOOD_OCEAN.
            if (coordinate.z == 0 && !data.Id.Contains("WOOD_OCEAN") && !data.IsResource() &&
                Model.CurrentData.Bioms[0][coordinate.x, coordinate.y].Contains("OCEAN") &&
                !Model.CurrentData.Bioms[0][coordinate.x, coordinate.y].Contains("WOOD_OCEAN"))
            {
                Logic.UnlockAchievement("BUILD_WATER", false);
            }

            CheckAchievements(data.Id);
        }

        // Research buildings also check achievements when placed automatically, so a player-placed
        // research building is checked twice.
        if (data.Type == "RESEARCH")
        {
            CheckAchievements(data.Id);
        }

        Controller.MapAndControls.AddBuildingToMiniMap(currentBuilding);


        // Decides whether the visual is spawned below. A stock updates its surroundings within 3
        // of each tile and skips the spawn if any of its Points has a false tile state. A depth-1
        // building skips it if any footprint tile is false. Other buildings always spawn.
        bool todayNeedToUpdateSensetive = true;
        if (currentBuilding.IsStock())
        {
            foreach (Vector3Int tile in currentBuilding.tiles)
            {
                UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(tile, 3);
            }

            foreach (Vector3Int point in (currentBuilding as Stock).Points)
            {
                if (!Map.MapLayers[point.z].GetTileState(point))
                {
                    todayNeedToUpdateSensetive = false;
                    break;
                }
            }
        }
        else if (currentBuilding.Data.Depth == 1)
        {
            foreach (Vector3Int point in currentBuilding.tiles)
            {
                if (!Map.MapLayers[point.z].GetTileState(point))
                {
                    todayNeedToUpdateSensetive = false;
                    break;
                }
            }
        }

        // Pasted after the neighbour refresh. The source is either the replaced same-id blueprint
        // or the matching pipette copy.
        if (pasteConfigBuild != null)
        {
            currentBuilding.PasteConfig(pasteConfigBuild);
        }

        UpdateNextTransporterBuildingsAroundOrTerraformSensitive(currentBuilding);
        if (todayNeedToUpdateSensetive)
            if (mergedStocks.Count == 0)
            {
                // Views come back keyed by depth. A blueprint is highlighted on the current depth
                // at BuildCoordinate, and an automatically placed Turing tree starts its fade on
                // its layer-0 view.
                Dictionary<int, BuildingViewController> bvc = Logic.SpawnVisualForBuilding(currentBuilding, Tiles,
                    Inputs, Outputs, angle, builtManuallyByPlayer);

                if (currentBuilding.Blueprint)
                {
                    bvc[Model.CurrentData.CurDepth].Highlight(false, BuildCoordinate);
                }

                if (!builtManuallyByPlayer)
                {
                    if (currentBuilding.IsTuringTree())
                    {
                        (bvc[0] as TURING_TREE_ViewController).StartFade();
                    }
                }
            }

        // With the receipts window open, the pocket is flagged as updated.
        if (builtManuallyByPlayer)
            if (Controller.ReceiptsWindow.gameObject.activeSelf)
            {
                Model.CurrentData.PlayerPocket.PocketUpdated = true;
            }

        // Links are made only for real player-placed buildings.
        if (builtManuallyByPlayer && currentBuilding != null && !currentBuilding.Blueprint)
        {
            if (currentBuilding.IsLab)
            {
                // A new lab gets the first researcher other than DRKATZ that no lab in
                // ReseachLabsIds holds. The inner break only leaves the current id's list, but the
                // flag stays true.
                foreach (Researcher researcher in Model.CurrentData.Researchers)
                {
                    if (researcher.Id != "DRKATZ")
                    {
                        bool notFunny = false;
                        foreach (string labId in Model.ReseachLabsIds)
                        {
                            foreach (Building lab in Model.CurrentData.BuildingsDict[labId])
                            {
                                if ((lab as ResearchLab).Researcher == researcher)
                                {
                                    notFunny = true;
                                    break;
                                }
                            }
                        }

                        if (!notFunny)
                        {
                            (currentBuilding as ResearchLab).SetResearcher(researcher);
                            break;
                        }
                    }
                }
            }
            else if (currentBuilding.IsSmartShop && !currentBuilding.IsSideShop)
            {
                // Picks the price ML model in the same cluster that is not a blueprint. Higher
                // Tier wins; on a tie, one with a log beats one without, and between two logs the
                // smaller LastItem wins, so last items 5 and 3 at equal tier pick 3.
                MLModel targetML = null;
                foreach (string id in Model.PriceMLIds)
                {
                    foreach (Building build in Model.CurrentData.BuildingsDict[id])
                    {
                        MLModel ml = (build as MLModel);
                        if (ml.ClusterId == currentBuilding.ClusterId && !ml.Blueprint)
                        {
                            if (targetML == null)
                            {
                                targetML = ml;
                            }
                            else if (ml.Tier > targetML.Tier)
                            {
                                targetML = ml;
                            }
                            else if (ml.Tier == targetML.Tier)
                            {
                                //для того чтобы была уверенность что у фиксед картель сказки не достанется модель от
                                //нубучения, а наученая, потому что её префаб новее и, возможно, обучена по новым скриптам
                                if (ml.log != null)
                                {
                                    if (targetML.log == null)
                                    {
                                        targetML = ml;
                                    }
                                    else if (ml.log.LastItem() < targetML.log.LastItem())
                                    {
                                        targetML = ml;
                                    }
                                }
                            }
                        }
                    }
                }

                // With no model found, the shop keeps its normal pricing and no link.
                if (targetML != null)
                {
                    (currentBuilding as Shop).ConnectedML = targetML.ModelId;
                    (currentBuilding as Shop).ConnectedMLBaseId = targetML.Data.Id;
                    (currentBuilding as Shop).NormalPricingMode = false;
                }
            }
            else if (currentBuilding.IsSideShop)
            {
                // Same selection rule as for smart shops, but over the upsale model ids.
                MLModel targetML = null;
                foreach (string id in Model.UpsaleMlIds)
                {
                    foreach (Building build in Model.CurrentData.BuildingsDict[id])
                    {
                        MLModel ml = (build as MLModel);
                        if (ml.ClusterId == currentBuilding.ClusterId && !ml.Blueprint)
                        {
                            if (targetML == null)
                            {
                                targetML = ml;
                            }
                            else if (ml.Tier > targetML.Tier)
                            {
                                targetML = ml;
                            }
                            else if (ml.Tier == targetML.Tier)
                            {
                                //для того чтобы была уверенность что у фиксед картель сказки не достанется модель от
                                //нубучения, а наученая, потому что её префаб новее и, возможно, обучена по новым скриптам
                                if (ml.log != null)
                                {
                                    if (targetML.log == null)
                                    {
                                        targetML = ml;
                                    }
                                    else if (ml.log.LastItem() < targetML.log.LastItem())
                                    {
                                        targetML = ml;
                                    }
                                }
                            }
                        }
                    }
                }

                if (targetML != null)
                {
                    (currentBuilding as Shop).ConnectedML = targetML.ModelId;
                    (currentBuilding as Shop).ConnectedMLBaseId = targetML.Data.Id;
                    (currentBuilding as Shop).NormalPricingMode = false;
                }
            }
            else if (currentBuilding.IsML() && !currentBuilding.IsUpsaleMl)
            {
                // A new price model attaches to every real smart shop (not a side shop) in its
                // cluster that has no model yet; shops already linked keep their link.
                MLModel ml = currentBuilding as MLModel;
                foreach (string id in Model.ShopsIds)
                {
                    foreach (Building build in Model.CurrentData.BuildingsDict[id])
                    {
                        if (build.IsSmartShop && !build.IsSideShop)
                        {
                            Shop shop = build as Shop;
                            if (!shop.Blueprint)
                                if (shop.ClusterId == ml.ClusterId && string.IsNullOrEmpty(shop.ConnectedML))
                                {
                                    shop.ConnectedML = ml.ModelId;
                                    shop.ConnectedMLBaseId = ml.Data.Id;
                                    shop.NormalPricingMode = false;
                                }
                        }
                    }
                }
            }
            else if (currentBuilding.IsUpsaleMl)
            {
                // A new upsale model attaches in the same way to unlinked real side shops in its
                // cluster.
                MLModel ml = currentBuilding as MLModel;
                foreach (string id in Model.SideShopIds)
                {
                    foreach (Building build in Model.CurrentData.BuildingsDict[id])
                    {
                        if (build.IsSideShop)
                        {
                            SideShop shop = build as SideShop;
                            if (!shop.Blueprint)
                                if (shop.ClusterId == ml.ClusterId && string.IsNullOrEmpty(shop.ConnectedML))
                                {
                                    shop.ConnectedML = ml.ModelId;
                                    shop.ConnectedMLBaseId = ml.Data.Id;
                                    shop.NormalPricingMode = false;
                                }
                        }
                    }
                }
            }
        }

        // ML capacity counts only outside the tutorial and editor, and only for real buildings.
        // The quest view is redrawn to show the new total.
        if (!Model.IsTutorial && !Model.IsEditor)
            if (currentBuilding.Data.MLCapacity > 0 && !currentBuilding.Blueprint)
            {
                Model.CurrentData.MLCapacityCoordinates.TryAdd(currentBuilding.Coordinate);
                Model.CurrentData.CurMLCapacity += currentBuilding.Data.MLCapacity;
                Controller.QuestsView.ForceRedraw();
            }

        // Restores the caller's brush mode after any Shift-forced blueprint.
        BlueprintBrush = realBlueprint;
        return currentBuilding;
    }

    /// <summary>
    /// Unlocks the achievement whose id equals the building id, if one exists. It then counts
    /// buildings of the tracked ids whose anchor territory is 0 and unlocks at 10 and at 50, so 12
    /// buildings unlock only the first. Counting stops once 50 is gained.
    /// </summary>
    private void CheckAchievements(string curerntKey)
    {
        if (StaticData.Achievements.Find(i => i.Id == curerntKey) != null)
        {
            Logic.UnlockAchievement(curerntKey, false);
        }

        int achsCount = 0;
        if (!Model.GlobalData.GainedAchievements.Contains("50_BUILDINGS"))
        {
            foreach (string id in Model.AchievementCheckIds)
            {
                foreach (Building build in Model.CurrentData.BuildingsDict[id])
                {
                    if (Model.CurrentData.Territories[build.Coordinate.x, build.Coordinate.y] == 0)
                        achsCount++;
                }
            }

            if (achsCount >= 10)
                Logic.UnlockAchievement("10_BUILDINGS", false);
            if (achsCount >= 50)
                Logic.UnlockAchievement("50_BUILDINGS", false);
        }
    }

    /// <summary>
    /// Buildings deeper than 1 are skipped; otherwise every footprint tile is handled.
    /// </summary>
    private void DestroyHybridForBuilding(Building b)
    {
        if (b.Data.Depth > 1)
        {
            return;
        }

        foreach (Vector3Int tile in b.tiles)
        {
            DestroyHybridForPoint(tile);
        }
    }

    /// <summary>
    /// An ocean cell keeps its hybrid object but recolours it to the biome's pixel colour and marks
    /// it as created. Any other cell returns its hybrid to the pool and clears the slot.
    /// </summary>
    private void DestroyHybridForPoint(Vector3Int pos)
    {
        if (Model.CurrentData.Bioms[pos.z][pos.x, pos.y].Contains("OCEAN"))
        {
            GameObject hybrid = Map.MapLayers[pos.z].Hybrids[pos.x, pos.y];
            if (hybrid == null)
            {
                return;
            }

            hybrid.GetComponent<SpriteRenderer>().color =
                Logic.GetUIColorAsNormalizaedFloat(Model.CurrentData.Bioms[pos.z][pos.x, pos.y] + "_PIXEL_COLOR");
            Model.HybridForOceanCreated[pos.z][pos.x, pos.y] = true;
        }
        else
        {
            if (Map.MapLayers[pos.z].Hybrids[pos.x, pos.y] != null)
            {
                Logic.ReturnHybridToPool(Map.MapLayers[pos.z].Hybrids[pos.x, pos.y].gameObject);
            }

            Map.MapLayers[pos.z].Hybrids[pos.x, pos.y] = null;
        }
    }
    #endregion

    #region buildings

    public List<Transform> BuildingsRoots = new List<Transform>();
    public List<Transform> HybridsRoots = new List<Transform>();
    public List<Transform> GroundRoots = new List<Transform>();
    public List<Transform> ItemsRoots = new List<Transform>();

    public List<string> InputBioms = new List<string>();
    public string OutProduct = string.Empty;

    public List<Receipt> CurReceipts = new List<Receipt>();



    #endregion
    #endregion

    #region ticks

    public bool IgnoreBrush = true;


    private Color beforeHighlightedColor = Color.white;

    #region splitTicks

    private int SplitStartTicks = 3;
    List<bool> splitTickThreadsFinished = new List<bool>();
    List<Thread> splitTickThreads = new List<Thread>();

    private WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();
    #endregion

    #region ticksMixed
    List<Transporter> transportes = new List<Transporter>();
    List<Building> notTransporters = new List<Building>();

    /// <summary>
    /// 0.033333335 seconds is one thirtieth of a second.
    /// </summary>
    private float delayTime = 0.033333335f;
    #endregion

    #region remove syn build

    /// <summary>
    /// Scratch list shared across calls; Build clears and refills it with the four neighbour
    /// offsets for stock merging.
    /// </summary>
    List<Vector3Int> nearby = new List<Vector3Int>();
    List<Vector3Int> nearbyTree = new List<Vector3Int>();
    List<Vector3Int> lifeCheckPoints = new List<Vector3Int>();
    List<GameObject> areaHelpers = new List<GameObject>();
    List<SpriteRenderer> areaTileHelpers = new List<SpriteRenderer>();

    /// <summary>
    /// Starts at (-1,-1,-1), a coordinate with negative components.
    /// </summary>
    private Vector3Int prevBuildTransporterCoordinate = Vector3Int.one * -1;
    private Vector3Int mouseDown = Vector3Int.one * -1;
    private Vector3Int buildDirection = Vector3Int.zero;

    private Vector3Int startSnap = Vector3Int.zero;

    private Vector2 startScreenSelectPos = Vector2.zero;
    /// <summary>
    /// Build removes absorbed stocks from both this and SelectHelpAreas, and indexes
    /// SelectHelpAreas for every selected stock, so the two dictionaries must be kept in step.
    /// </summary>
    private Dictionary<Building, Building> CurSelectedBuildings = new Dictionary<Building, Building>();
    private Dictionary<Building, List<SpriteRenderer>> SelectHelpAreas = new Dictionary<Building, List<SpriteRenderer>>();

    private Dictionary<Vector3Int, GameObject> InQueueIndicators = new Dictionary<Vector3Int, GameObject>();


    #endregion
    #region cursor

    private int maxForceApplyCursorTicks = 8;
    private Vector2Int moveCursorPosition = Vector2Int.zero;

    #endregion
    #region ticksPoint
    List<Vector3Int> nerabyRefresh = new List<Vector3Int>();



    #endregion


    #endregion

}
