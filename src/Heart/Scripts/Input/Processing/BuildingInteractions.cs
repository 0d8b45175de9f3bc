/*
 * Removes buildings from the map, either as a timed removal advanced once per call or as an
 * immediate forced removal. TryToDestroyBuilding is the entry point: it applies tutorial, lock and
 * archive guards, advances the shared progressTimer, Model.Progress and Model.ProgressKey, and
 * once removal is due either takes apart a STOCK building tile by tile or passes the building to
 * DestroyBuilding. DestroyBuilding clears the building from layers, views, selection, pockets and
 * events. It refunds the building or its resources, may build a replacement described by its Type
 * or PlaceOnTop data, and refreshes neighbouring transporters. After a non-forced removal,
 * ResetProgressProcess resets the shared progress state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

public partial class MapController : ActiveComponent {
    /// <summary>
    /// Returns true only when the building was removed during this call; false means either that a
    /// guard refused removal or that the timed removal has not reached its threshold yet.
    /// forceDestroy skips the DestructionTime guard and the progress bookkeeping.
    /// destroyedManuallyByPlayer makes the call add one frame of time to progressTimer. The other
    /// flags are passed on to DestroyBuilding.
    /// </summary>
    public bool TryToDestroyBuilding(Building building, bool forceDestroy = false, bool destroyedManuallyByPlayer = false,
                                     bool removeFromMap = false, bool forceDismantle = false, bool playDestoryFx = true) {
        // Player removals are refused outright while RMBStartedWithBrush is set; DestroyBuilding
        // applies the same rule.
        if (destroyedManuallyByPlayer && RMBStartedWithBrush)
            return false;

        if (building != null) {
            // Until the tutorial is done, the monument, the cat origin gate and, in a
            // fast-features start, ML or data storage buildings cannot be removed; each branch
            // posts its refusal event and returns false.
            if (!Model.CurrentData.TutorialDone) {
                if (building.Data.Id == "MONUMENT") {
                    // When the removal key group is pressed down this frame, the refusal sounds
                    // play together with the event. Otherwise, if any current event has
                    // IsMonumentDestIntutorial set, the event is posted without sound.
                    if (Helper.CheckGroupPressedDown("KEYS_REMOVE")) {
                        Sound.Play("EVENT_SOUND", SoundGroup.UI);
                        Sound.Play("FAIL_SOUND", SoundGroup.UI);
                        Logic.AddEvent(new MonumentCantBeRemovedInTutorialEvent());
                        return false;
                    } else {
                        foreach (Event eve in Model.CurrentData.Events) {
                            if (eve.IsMonumentDestIntutorial) {
                                Logic.AddEvent(new MonumentCantBeRemovedInTutorialEvent());
                                return false;
                            }
                        }
                        // No flagged event was found, so the sounds play before the refusal event
                        // is posted.
                        Sound.Play("EVENT_SOUND", SoundGroup.UI);
                        Sound.Play("FAIL_SOUND", SoundGroup.UI);
                        Logic.AddEvent(new MonumentCantBeRemovedInTutorialEvent());
                        return false;
                    }
                } else if (building.IsCatOrigin()) {
                    if (Helper.CheckGroupPressedDown("KEYS_REMOVE")) {
                        Sound.Play("EVENT_SOUND", SoundGroup.UI);
                        Sound.Play("FAIL_SOUND", SoundGroup.UI);
                        Logic.AddEvent(new CatGateCantBeRemovedInTutorialEvent());
                        return false;
                    } else {
                        // The cat gate branch checks the same IsMonumentDestIntutorial flag as the
                        // monument branch does.
                        foreach (Event eve in Model.CurrentData.Events) {
                            if (eve.IsMonumentDestIntutorial) {
                                Logic.AddEvent(new CatGateCantBeRemovedInTutorialEvent());
                                return false;
                            }
                        }
                        Sound.Play("EVENT_SOUND", SoundGroup.UI);
                        Sound.Play("FAIL_SOUND", SoundGroup.UI);
                        Logic.AddEvent(new CatGateCantBeRemovedInTutorialEvent());
                        return false;
                    }
                } else if (Model.CurrentData.FastFeaturesStart) {
                    // Only ML buildings and data storage are protected here; other buildings
                    // continue to the general checks below, even in a fast-features tutorial.
                    if (building.IsML() || building.IsDataStorage) {
                        if (Helper.CheckGroupPressedDown("KEYS_REMOVE")) {
                            Sound.Play("EVENT_SOUND", SoundGroup.UI);
                            Sound.Play("FAIL_SOUND", SoundGroup.UI);
                            Logic.AddEvent(new MLCantBeRemovedInTutorialEvent(building.Data.Id));
                            return false;
                        } else {
                            foreach (Event eve in Model.CurrentData.Events) {
                                if (eve.IsMonumentDestIntutorial) {
                                    Logic.AddEvent(new MLCantBeRemovedInTutorialEvent(building.Data.Id));
                                    return false;
                                }
                            }
                            Sound.Play("EVENT_SOUND", SoundGroup.UI);
                            Sound.Play("FAIL_SOUND", SoundGroup.UI);
                            Logic.AddEvent(new MLCantBeRemovedInTutorialEvent(building.Data.Id));
                            return false;
                        }
                    }
                }
            }

            // Outside the editor, a negative DestructionTime blocks removal unless the call is
            // forced.
            if (!Model.IsEditor && building.Data.DestructionTime < 0 && !forceDestroy)
                return false;
            // A cat archive that still holds a cube (CubeCategory set and CubeRemoved false) is
            // refused; DestroyBuilding repeats this check for direct callers.
            if (building.IsCatArchive) {
                CatArchive ca = building as CatArchive;
                if (!ca.CubeRemoved && !string.IsNullOrEmpty(ca.CubeCategory)) {
                    return false;
                }
            }
            // A locked building can be removed only in the editor with either Shift key held, or
            // when its Type contains '!' followed by its own Id.
            if (building.Locked || building.LockedInEditor) {
                if (!Model.IsEditor || !(Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)))
                    if (!building.Data.Type.Contains('!' + building.Data.Id))
                        return false;
            }

            // Set when the removal must complete on this call whatever Model.Progress holds, as
            // for zero-time buildings, fast multitool removals and blueprints.
            bool ForceProccessUpdate = false;

            // Each player call adds one frame to progressTimer. With the multitool upgrade
            // researched, non-resources, veins and any building while the grid is off advance by
            // EffectMult, and a DestructionTime between about 0 and 0.23 sets progress to 2.
            // Grid-enabled resources under 0.23 advance at half speed, and everything else at
            // normal speed.
            if (destroyedManuallyByPlayer) {
                if (Logic.IsMultitoolUpgradeResearched()) {
                    if (!Model.CurrentData.GridEnabled || building.Data.Id.Contains("_VEIN") || !building.IsResource) {
                        progressTimer += (Time.deltaTime * Logic.MultitoolUpgrade.EffectMult);
                        if (Logic.IsMultitoolUpgradeResearched() && building.Data.DestructionTime > -0.01f && building.Data.DestructionTime < 0.23f)
                            Model.Progress = 2f;
                    } else if (Logic.IsMultitoolUpgradeResearched() && building.Data.DestructionTime < 0.23f) {
                        progressTimer += Time.deltaTime / 2;
                    } else {
                        progressTimer += Time.deltaTime;
                    }
                } else {
                    progressTimer += Time.deltaTime;
                }
            }

            // For non-forced calls, fishing is cancelled and the bar is driven by progressTimer.
            // Example: with DestructionTime 2 and progressTimer 1.5, Model.Progress is 0.75;
            // removal waits until the timer passes 1.96, which gives 0.98.
            if (!forceDestroy) {
                fishingValue = 0;
                Model.Fishing = false;
                Model.Progress = (progressTimer / building.Data.DestructionTime);
                // The progress label is MINING for resources whose Type starts with '!',
                // REMOVING_RESOURCE for other resources, DIGGING_SPHINX for the sphinx and
                // REMOVING_BUILDING for all others.
                if (building.Data.IsResource()) {
                    if (building.Data.Type[0] == '!')
                        Model.ProgressKey = "MINING";
                    else
                        Model.ProgressKey = "REMOVING_RESOURCE";
                } else if (building.Data.Id == "SPHINX") {
                    Model.ProgressKey = "DIGGING_SPHINX";
                } else {
                    Model.ProgressKey = "REMOVING_BUILDING";
                }

                // A zero-time building is flagged for completion on this call; for player removals
                // the bar is also set past full and the timer restarts from zero.
                if (building.Data.DestructionTime == 0) {
                    ForceProccessUpdate = true;
                    if (destroyedManuallyByPlayer) {
                        Model.Progress = 2f;
                        progressTimer = 0;
                    }
                }

                // With the upgrade, the same fast-time rule as above also completes the removal on
                // this call and restarts the timer.
                if (destroyedManuallyByPlayer && Logic.IsMultitoolUpgradeResearched()) {
                    if (!Model.CurrentData.GridEnabled || building.Data.Id.Contains("_VEIN") || !building.IsResource) {
                        if (building.Data.DestructionTime > -0.01f && building.Data.DestructionTime < 0.23f) {
                            Model.Progress = 2f;
                            ForceProccessUpdate = true;
                            progressTimer = 0;
                        }
                    }
                }
            }

            // Blueprints complete at once, whether or not the call is forced.
            if (building.Blueprint) {
                Model.Progress = 2f;
                ForceProccessUpdate = true;
                progressTimer = 0;
            }

            // Removal happens when progress is nearly full, when forced, when flagged above, or in
            // the editor at any progress.
            if (Model.Progress > 0.98f || forceDestroy || ForceProccessUpdate || Model.IsEditor) {
                if (destroyedManuallyByPlayer)
                    progressTimer = 0;

                // A building's destroy message, if it has one, is sent before any removal work
                // starts.
                if (!string.IsNullOrEmpty(building.Data.MsgDestroy))
                    Model.OnMessage.Invoke(building.Data.MsgDestroy);


                // check stock
                if (!building.Blueprint && building.Data.Id == "STOCK") {
                    // A stock covers several points, and only part of it is removed: DeleteStock
                    // works from the controller's own Coordinate (not building.Coordinate) and
                    // returns the ids of the tiles that left the stock.
                    Stock stockBuilding = building as Stock;

                    // The selection and its helper area renderers are removed now; wasSelected
                    // lets each stock that remains be selected again further down.
                    bool wasSelected = CurSelectedBuildings.ContainsKey(building);
                    if (wasSelected) {
                        CurSelectedBuildings.Remove(building);
                        foreach (var ren in SelectHelpAreas[building])
                            Destroy(ren.gameObject);
                        SelectHelpAreas.Remove(building);
                    }

                    List<Vector3Int> tiles = new List<Vector3Int>();

                    // nearby is refilled with the four orthogonal offsets that the neighbour
                    // refresh uses near the end of this branch.
                    nearby.Clear();
                    nearby.Add(new Vector3Int(1, 0, 0));
                    nearby.Add(new Vector3Int(0, -1, 0));
                    nearby.Add(new Vector3Int(-1, 0, 0));
                    nearby.Add(new Vector3Int(0, 1, 0));

                    // The stock's points are copied before DeleteStock runs, so the interaction
                    // counters and neighbour refresh cover every tile the stock had at that point.
                    foreach (Vector3Int Point in ((Stock)building).Points) {
                        tiles.Add(Point);
                    }

                    // The view is read before deletion; it is the single view shared by all points
                    // of the stock, as the write-back loop below shows.
                    var stockView = Map.CurLayer.BuildingsObjects[Coordinate.x, Coordinate.y];
                    var splittedIds = stockBuilding.DeleteStock(Coordinate);

                    // Each former tile goes into both recent-interaction sets, so the total
                    // counter grows by two per tile.
                    foreach (Vector3Int Tile in tiles) {
                        Model.InterractedInLastTicks[0].Add(Tile);
                        Model.InterractedInLastTicks[1].Add(Tile);
                    }
                    Model.TotalInterractedTilesInTime += tiles.Count * 2;

                    // Each removed tile lowers OccupiedTiles, and also OccupiedAvailableTiles when
                    // the building's own anchor has territory 0. It also leaves the minimap, loses
                    // its hybrid object and is cleared from both layer arrays.
                    if (splittedIds != null) {
                        Model.OccupiedTiles -= splittedIds.Count;
                        if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0)
                            Model.OccupiedAvailableTiles -= splittedIds.Count;

                        Controller.MapAndControls.RemoveBuildingTilesFromMiniMap(splittedIds);

                        foreach (Vector3Int item in splittedIds) {
                            DestroyHybridForPoint(item);
                            Map.CurLayer.BuildingsObjects[item.x, item.y] = null;
                            Map.CurLayer.Buildings[item.x, item.y] = null;
                        }
                    }

                    // The effect plays at the average position of the removed tiles, only when the
                    // stock is on the current depth and is not a blueprint.
                    if (playDestoryFx && building.Coordinate.z == Model.CurrentData.CurDepth) {
                        Vector3 center = Vector3.zero;
                        foreach (var item in splittedIds) {
                            center += item;
                        }
                        center /= splittedIds.Count;
                        if (!building.Blueprint)
                            PlayDestroyFX(center);
                    }

                    // With no points left, the stock is unregistered and its view destroyed at
                    // once. Otherwise each extra stock from TrySplitStocks is built, given a
                    // visual and registered, and the original keeps its remaining points, which
                    // are written back with the shared view.
                    if ((building as Stock).Points.Count == 0) {
                        Model.CurrentData.BuildingsDict[building.Data.Id].Remove(building);
                        Model.BuildingsViews[building.Data.Id].Remove(stockView);
                        (stockView as STOCK_ViewController).Clear();
                        DestroyImmediate(stockView.gameObject);
                    } else {
                        var splittedRemaining = (building as Stock).TrySplitStocks();
                        foreach (Stock item in splittedRemaining) {
                            // splitted remains
                            ForceBuild(item, false);
                            Logic.SpawnVisualForBuilding(item, item.tiles, null, null, item.Angle);
                            Model.CurrentData.BuildingsDict[item.Data.Id].Add(item);

                            if (wasSelected) {
                                // Each stock split off from a selected stock is selected again
                                // through a blueprint made from it.
                                SelectBuildingToBluprint(item, CraftBlueprintBuildingFromBuilding(item), Model.CurrentData.CurDepth);
                            }
                        }
                        (stockView as STOCK_ViewController).InitStockPoints();
                        foreach (Vector3Int item in (building as Stock).Points) {
                            Map.CurLayer.BuildingsObjects[item.x, item.y] = stockView;
                            Map.CurLayer.Buildings[item.x, item.y] = building;
                        }

                        if (wasSelected) {
                            SelectBuildingToBluprint(building, CraftBlueprintBuildingFromBuilding(building), Model.CurrentData.CurDepth);
                        }
                    }

                    // Outside the editor, removing any part of a stock refunds exactly one STOCK
                    // to the crafted count, whatever the number of tiles removed.
                    if (!Model.IsEditor) {
                        if (!Model.CurrentData.CraftedBuildings.ContainsKey("STOCK"))
                            Model.CurrentData.CraftedBuildings.Add("STOCK", 0);
                        Model.CurrentData.CraftedBuildings["STOCK"] += 1;
                    }

                    Model.OnCraftedBuildingsUpdated.Invoke();

                    // The removal is logged and announced, and the cached highlight is dropped
                    // because it may point at the removed view.
                    Model.CurrentData.DestroyedLog.TryAdd(building.Data.Id);
                    Model.OnDestroyed.Invoke(building);
                    _lastHighlightedViewController = null;

                    if (!forceDestroy) {
                        ResetProgressProcess();
                    }

                    // update neighs transporters
                    foreach (Vector3Int Tile in tiles) {
                        // Transporters and terraform-sensitive buildings within distance 3 of each
                        // former tile are updated. Each orthogonal neighbour view other than the
                        // stock's own is refreshed, and transporters among them also drop their
                        // lock stats.
                        UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(Tile, 3);

                        foreach (Vector3Int neigh in nearby) {
                            Vector3Int neighCoord = Tile + neigh;
                            if (Logic.IsOnMap(neighCoord)) {
                                var neighStock = Map.MapLayers[neighCoord.z].BuildingsObjects[(int)neighCoord.x, (int)neighCoord.y];
                                if (neighStock != null && stockView != neighStock) {
                                    neighStock.Refresh();
                                    if (neighStock.IsTransporter)
                                        (neighStock as TRANSPORTER_ViewController).DropLockStats();
                                }
                            }
                        }
                    }

                    // Fast removals hide the bar at once by zeroing progress and its show delay;
                    // with the upgrade this covers times below 0.23, and without it only zero.
                    Model.CurrentData.PlayerPocket.PocketUpdated = true;
                    if (Logic.IsMultitoolUpgradeResearched()) {
                        if (building.Data.DestructionTime > -0.01f && building.Data.DestructionTime < 0.23f) {
                            Model.Progress = 0f;
                            Model.DelayShowProgress = 0;
                        }
                    } else if (building.Data.DestructionTime == 0) {
                        Model.Progress = 0f;
                        Model.DelayShowProgress = 0;
                    }
                    // The stock branch returns here; its progress reset has already been done
                    // above.
                    return true;
                } else {
                    // Every other building goes through DestroyBuilding with ignoreDestrBuilding
                    // false, so refund and replacement rules apply.
                    DestroyBuilding(building, false, forceDestroy, destroyedManuallyByPlayer, removeFromMap, forceDismantle, playDestoryFx);
                    _lastHighlightedViewController = null;

                    // With the grid on, removing a blueprint also removes the blueprints found at
                    // the Helper.GridTiles offsets for the current grid type around the
                    // controller's Coordinate; non-blueprints there stay.
                    if (building.Blueprint && Model.CurrentData.GridEnabled) {
                        var gridTiles = Helper.GridTiles[Model.CurrentData.GridType];
                        foreach (Vector3Int Tile in gridTiles) {
                            Vector3Int gridCoord = Coordinate + Tile;
                            if (Logic.IsOnMap(gridCoord)) {
                                Building locBuildingInArea = Map.CurLayer.Buildings[gridCoord.x, gridCoord.y];
                                if (locBuildingInArea != null && locBuildingInArea.Blueprint) {
                                    DestroyBuilding(locBuildingInArea, false, forceDestroy, destroyedManuallyByPlayer, removeFromMap, forceDismantle, playDestoryFx);
                                }
                            }
                        }
                    }
                }

                if (!forceDestroy) {
                    ResetProgressProcess();
                }

                return true;
            }
            // Removal is still in progress; progressTimer keeps its value for the next call.
            return false;
        }

        return false;
    }


    /// <summary>
    /// Nulls the building and view entries of every tile of the building on the given depth only,
    /// so a building spanning several depths is cleared one layer at a time.
    /// </summary>
    void ClearBuildingTiles(Building building, int depth) {
        foreach (Vector3Int Tile in building.tiles) {
            if (Tile.z == depth) {
                Map.MapLayers[Tile.z].Buildings[Tile.x, Tile.y] = null;
                Map.MapLayers[Tile.z].BuildingsObjects[Tile.x, Tile.y] = null;
            }
        }
    }

    /// <summary>
    /// Removes the building with no progress timing. ignoreDestrBuilding skips the refund and
    /// replacement; forceDestroy skips the neighbour refresh and cluster recheck; removeFromMap
    /// prevents a replacement build; forceDismantle sends even refundable buildings to the resource
    /// branch, which yields items only for a ResourceBuilding.
    /// </summary>
    void DestroyBuilding(Building building, bool ignoreDestrBuilding = false, bool forceDestroy = false, bool destroyedManuallyByPlayer = false,
                         bool removeFromMap = false, bool forceDismantle = false, bool playDestoryFx = true) {
        // Nothing happens while the scene is being torn down, for a null building, or for a player
        // removal during a brush drag.
        if (Model.DestroyingScene)
            return;
        if (building == null)
            return;
        if (destroyedManuallyByPlayer && RMBStartedWithBrush)
            return;

        // The first campaign removal of a non-resource building with positive DestructionTime and
        // a Type not starting with '!' shows FIRST_REMOVE; the flag then stops it from showing
        // again.
        if (!Model.CurrentData.BuildingWasDestroyed && building.Data.DestructionTime > 0 && !building.IsResource && Model.CurrentData.GameType == "CAMPAIGN")

            if (building.Data.Type[0] != '!' && !building.IsResource && building.Data.Type != "RESOURCE_SOURCE") {
                Model.OnMessage.Invoke("FIRST_REMOVE");
                Model.CurrentData.BuildingWasDestroyed = true;
            }
        if (building.IsCatArchive) {
            CatArchive ca = building as CatArchive;
            if (!ca.CubeRemoved && !string.IsNullOrEmpty(ca.CubeCategory)) {
                return;
            }
        }

        // A queue indicator shown at the building's anchor is destroyed along with the building.
        if (InQueueIndicators.ContainsKey(building.Coordinate)) {
            DestroyImmediate(InQueueIndicators[building.Coordinate]);
            InQueueIndicators.Remove(building.Coordinate);
        }

        // Selection helper renderers are destroyed only when the building was selected and has a
        // helper entry.
        if (CurSelectedBuildings.ContainsKey(building)) {
            CurSelectedBuildings.Remove(building);
            if (SelectHelpAreas.ContainsKey(building)) {
                foreach (var ren in SelectHelpAreas[building])
                    Destroy(ren.gameObject);
                SelectHelpAreas.Remove(building);
            }
        }

        if (building.IsLab) {
            (building as ResearchLab).Clear();
        }

        // The anchor view is fetched before the tile loop nulls it, because the effect,
        // transporter stats, redraw listener and item effects below all use it.
        var view = Map.MapLayers[building.Coordinate.z].BuildingsObjects[building.Coordinate.x, building.Coordinate.y];
        if (building.IsTransporter) {
            (building as Transporter).DropTickStats(); // on destroy...
            if (view != null) {
                TRANSPORTER_ViewController tc = view as TRANSPORTER_ViewController;
                if (tc != null) {
                    tc.Clear();
                }
            }
        }

        Controller.MapAndControls.RemoveBuildingFromMiniMap(building);

        // Only player removals count as a Turing tree interaction and add the Id to the latest
        // list.
        if (destroyedManuallyByPlayer) {
            if (building.IsTuringTree())
                InterractedWithTuringTree();
            Logic.TryAddToLatest(building.Data.Id);
        }

        // Open windows close if they show this building or its pocket.
        if (building.PocketRef != null && building.PocketRef == Model.CurrentOpenBuildingPocket) {
            Controller.CloseWindows();
        }

        if (building == Model.CurrentOpenedBuilding) {
            Controller.CloseWindows();
        }

        Model.CurrentData.BuildingsDict[building.Data.Id].Remove(building);

        // The destroy effect plays at the view's position only for non-blueprint player removals
        // with effects enabled.
        if (view != null) {
            GameObject viewObject = view.gameObject;
            if (destroyedManuallyByPlayer && playDestoryFx && !building.Blueprint)
                PlayDestroyFX(viewObject.transform.position);
        }

        if (building.Blueprint)
            Model.OnMessage.Invoke("BLUEPRINT_TUTORIAL");

        DestroyHybridForBuilding(building);

        // A building may span several depths; each layer index counts up from the anchor's z and
        // wraps modulo the configured depth. Example: with 4 depths, a building at z 3 with Depth
        // 2 uses layers 3 and 0.
        for (int i = 0; i < building.Data.Depth; i++) {
            int viewDepth = (building.Coordinate.z + i) % StaticData.Settings.Depth;
            Model.BuildingsViews[building.Data.Id].Remove(Map.MapLayers[viewDepth].BuildingsObjects[building.Coordinate.x, building.Coordinate.y]);
        }

        int z = 0, x = 0, y = 0;
        // Two interaction entries are counted per tile, one for each recent-interaction set filled
        // in the loop.
        Model.TotalInterractedTilesInTime += building.tiles.Length * 2;
        foreach (Vector3Int Tile in building.tiles) {
            z = Tile.z;
            x = Tile.x;
            y = Tile.y;

            // Only tiles on depth 0 count toward the occupied tile totals.
            if (z == 0) {
                Model.OccupiedTiles--;
                if (Model.CurrentData.Territories[Tile.x, Tile.y] == 0)
                    Model.OccupiedAvailableTiles--;
            }

            MapLayer layer = Map.MapLayers[z];
            layer.Buildings[x, y] = null;

            var viewControler = layer.BuildingsObjects[x, y];

            // The first tile on a depth that still has a view returns it to the pool and clears
            // all of the building's tiles on that depth, so later tiles there find no view and do
            // not pool it again.
            if (viewControler != null) {
                Logic.ReturnBuildingToPool(viewControler);

                ClearBuildingTiles(building, z);
            }
            layer.BuildingsObjects[x, y] = null;

            Model.InterractedInLastTicks[0].Add(Tile);
            Model.InterractedInLastTicks[1].Add(Tile);
        }

        // Items held in the building's pockets are moved to the player pocket, and any map view or
        // slot for them is released.
        if (building.HasPocket()) {
            List<ItemData> itToDrop = building.GetAllItemsInPockets();

            int itemsInPockets = 0;
            if (itToDrop != null) {
                foreach (var item in itToDrop) {
                    if (item != null) {
                        itemsInPockets++;

                        Logic.PutItemToPocket(item);

                        // Before the tutorial is done, each moved item gets a chance to complete
                        // the current objective.
                        if (!Model.CurrentData.TutorialDone) {
                            Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                        }

                        // Coordinate.z is set from Coord.z wrapped into 0 to Depth-1; with 4
                        // depths, -1 becomes 3.
                        item.Coordinate.z = (item.Coord.z + StaticData.Settings.Depth) % StaticData.Settings.Depth;
                        item.PrevSaveValid = false;

                        if (Map.MapLayers[item.Coord.z].ItemObjects.ContainsKey(item)) {
                            if (Map.MapLayers[item.Coord.z].ItemObjects[item] != null) {
                                Logic.ReturnItemToPool(Map.MapLayers[item.Coord.z].ItemObjects[item].gameObject);
                                Map.MapLayers[item.Coord.z].ItemObjects.Remove(item);
                            } else {
                                Map.MapLayers[item.Coord.z].ItemObjects.Remove(item);
                            }

                            Map.MapLayers[item.Coord.z].Items[item.Coord.x, item.Coord.y] = null;
                        }
                    }
                }
            }

            // The player pocket is marked updated only when at least one item was moved.
            if (itemsInPockets > 0) {
                Model.CurrentData.PlayerPocket.PocketUpdated = true;
            }

            // remove item view
            foreach (Vector3Int tile in building.tiles) {
                // An item lying on any of the building's tiles is removed as well, with its view
                // pooled if present; the slot is nulled whether or not an item was found.
                if (Map.MapLayers[tile.z].Items[tile.x, tile.y] != null) {
                    ItemData item = Map.MapLayers[tile.z].Items[tile.x, tile.y];

                    if (Map.MapLayers[tile.z].ItemObjects.ContainsKey(item)) {
                        if (Map.MapLayers[tile.z].ItemObjects[item] != null) {
                            Logic.ReturnItemToPool(Map.MapLayers[tile.z].ItemObjects[item].gameObject);
                            Map.MapLayers[tile.z].ItemObjects.Remove(item);
                        } else {
                            Map.MapLayers[tile.z].ItemObjects.Remove(item);
                        }
                    }
                }
                Map.MapLayers[tile.z].Items[tile.x, tile.y] = null;
            }

            building.Clear(); // update ownership for belts
        }

        building.DropTickStats(); // on destroy...
        // Transporter lock stats are dropped after the pocket clear, using the view captured
        // before the tiles were nulled.
        if (building.IsTransporter && view != null) {
            TRANSPORTER_ViewController tc = view as TRANSPORTER_ViewController;
            if (tc != null) {
                tc.DropLockStats();
            }
        }

        building.OnDestroy();

        // Outside the editor and unless ignoreDestrBuilding is set, the building is either
        // refunded whole or broken into resources. A hidden building counts as refundable only if
        // it is not a resource and some craft receipt's first output key equals its Id.
        if (!ignoreDestrBuilding && !Model.IsEditor) {
            bool hasReceipt = true;
            if (building.Data.Hidden) {
                hasReceipt = false;
                if (!building.IsResource) {
                    hasReceipt = StaticData.CraftReceipts.Find(r => { return r.Output.Keys.ToList()[0] == building.Data.Id; }) != null;
                }
            }

            // Refundable buildings, transporters, research, cat archives and labs return one
            // crafted building, but only for player removals of non-blueprints; the flag is set
            // instead of invoking the update event here.
            if (!forceDismantle &&
                (hasReceipt || building.IsTransporter || building.Data.Type == "RESEARCH" || building.Data.Type == "CAT_ARCHIVE" || building.IsLab)) {
                if (destroyedManuallyByPlayer && !building.Blueprint) {
                    Logic.AddCraftedBuilding(building.Data.Id, 1);
                    onCraftedBuildingUpdatedInvoke = true;
                }
            } else {
                // Otherwise only a ResourceBuilding yields items: each ResourcesCost entry goes to
                // the player pocket at its listed quality, or 0 when none is listed.
                int itemsGeted = 0;
                if (building is ResourceBuilding) {
                    ResourceBuilding resBuilding = (building as ResourceBuilding);
                    ResourceData resData = resBuilding.RData;
                    Vector3 center = Vector3.zero;
                    foreach (Vector3Int Tile in resBuilding.tiles) {
                        center += Tile;
                    }
                    center /= resBuilding.tiles.Length;
                    foreach (var item in building.Data.ResourcesCost) {
                        int count = item.Value;
                        // Below the resource's MaxTier, the count is halved with integer division
                        // and then raised to at least 1. Example: cost 3 gives 1, and cost 1 gives
                        // 0, which is raised to 1.
                        if (resBuilding.Tier < resData.MaxTier) {
                            count /= 2;
                        }
                        count = Mathf.Max(1, count);
                        Model.CurrentData.UnlockedItems.TryAdd(item.Key);
                        int quality = 0;
                        if (building.Data.ResourcesCostQuality.ContainsKey(item.Key)) {
                            quality = building.Data.ResourcesCostQuality[item.Key];
                        }
                        ItemData iData = new ItemData(item.Key, quality);
                        Model.CurrentData.PlayerPocket.AddItems(iData.Id, iData.Quality, count, false);

                        if (!Model.CurrentData.TutorialDone)
                            Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                        Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();
                        Model.CurrentData.PlayerPocket.PocketUpdated = true;
                        // itemsGeted counts the entries handled so far and is passed to each
                        // player-visible item effect.
                        if (destroyedManuallyByPlayer && view != null)
                            PlayCustomItemFX(iData, center, count, itemsGeted);
                        itemsGeted++;
                    }
                }
            }
        }

        // The removal is logged and announced after the refund, so listeners see the updated
        // pocket.
        Model.CurrentData.DestroyedLog.TryAdd(building.Data.Id);
        Model.OnDestroyed.Invoke(building);

        if (view != null)
            view.RemoveRedrawListener();

        // Forced removals skip the neighbour refresh.
        if (!forceDestroy)
            RefreshNeigh(building);

        // A Type containing '!' describes what replaces the building. Without ';' it names one
        // craftable object, built at the same coordinate and angle with curCopyTilesFromBuilding
        // set first; the last Build argument is true when that object's Id differs from the
        // building's.
        if (!ignoreDestrBuilding && !Model.IsEditor) {
            if (building.Data.Type.Contains("!") && !removeFromMap) {
                if (!building.Data.Type.Contains(";")) {
                    curCopyTilesFromBuilding = building;
                    var objectData = Logic.GetCraftableObject(building.Data.Type.Replace("!", ""));
                    Build(building.Coordinate, building.Angle, objectData, false, false, objectData.Id != building.Data.Id);
                } else {
                    if (building.Data.Id == "SPHINX") {
                        Controller.CloseWindows();
                        Controller.OpenComics("KATZ");
                    }
                    // With ';', the Type lists id,dx,dy entries placed relative to a picked tile
                    // on the current depth. The pick replaces the current one whenever a tile is
                    // smaller in x or in y; tiles (5,5), (4,6), (5,4) in that order give (5,4).
                    Vector3Int minPoint = new Vector3Int(int.MaxValue, int.MinValue, 0);
                    foreach (Vector3Int item in building.tiles) {
                        if (item.x < minPoint.x || item.y < minPoint.y)
                            minPoint = item;
                    }
                    foreach (string item in building.Data.Type.Replace("!", "").Split(';')) {
                        // Empty entries, such as the one after a trailing ';', are skipped.
                        if (item.Length > 0) {
                            var split = item.Split(',');
                            Build(new Vector3Int(int.Parse(split[1]) + minPoint.x, int.Parse(split[2]) + minPoint.y, Model.CurrentData.CurDepth), building.Angle,
                                  Logic.GetCraftableObject(split[0]), false, false, false);
                        }
                    }
                }
                // Clusters are rechecked after any '!' replacement.
                RecheckClusters();
            } else if (building.Data.PlaceOnTop != null && building.Data.PlaceOnTop.Length > 0 && !removeFromMap) {
                Build(building.Coordinate, building.Angle, Logic.GetCraftableObject(building.Data.PlaceOnTop.Split(';')[building.BuildingState]),
                      false, false, false);
            }
        }

        // Clusters are also rechecked after a non-forced removal of a non-blueprint cluster
        // building.
        if (!forceDestroy) {
            if (!building.Blueprint && building.Data.Cluster)
                RecheckClusters();
        }

        // Events at the building's anchor are removed; the index steps back after each removal so
        // the element that shifted into its place is not skipped, and listeners are notified once.
        int eventRemCount = 0;
        for (int i = 0; i < Model.CurrentData.Events.Count; i++) {
            if (Model.CurrentData.Events[i].Coordinate == building.Coordinate) {
                Model.CurrentData.Events.RemoveAt(i);
                i--;
                eventRemCount++;
            }
        }
        if (eventRemCount > 0) {
            Model.OnEventsUpdated.Invoke();
        }

        // HaveTuringTree stays true only if a non-blueprint TURING_TREE is still registered; this
        // building was already taken out of BuildingsDict above.
        if (destroyedManuallyByPlayer) {
            if (building.IsTuringTree()) {
                Model.CurrentData.HaveTuringTree = false;
                foreach (var turingTree in Model.CurrentData.BuildingsDict["TURING_TREE"]) {
                    if (!turingTree.Blueprint) {
                        Model.CurrentData.HaveTuringTree = true;
                        break;
                    }
                }
            }
        }

        UpdateNextTransporterBuildingsAroundOrTerraformSensitive(building);

        // An open receipts window gets a pocket refresh after player removals.
        if (destroyedManuallyByPlayer) {
            if (Controller.ReceiptsWindow.gameObject.activeSelf)
                Model.CurrentData.PlayerPocket.PocketUpdated = true;
        }

        // Removing a dock redraws an open zeppelin window and closes an open dock window.
        if (building.IsDock && Controller.ZeppelinWindow.gameObject.activeSelf) {
            Controller.ZeppelinWindow.ForceRedraw();
        }
        if (building.IsDock && Controller.DockWindow.gameObject.activeSelf) {
            Controller.CloseWindows();
        }

        // Outside the tutorial and editor, a non-blueprint building with ML capacity subtracts it
        // only if its coordinate is listed in MLCapacityCoordinates.
        if (!Model.IsTutorial && !Model.IsEditor && building.Data.MLCapacity > 0 && !building.Blueprint) {
            if (Model.CurrentData.MLCapacityCoordinates.Contains(building.Coordinate)) {
                Model.CurrentData.CurMLCapacity -= building.Data.MLCapacity;
                Controller.QuestsView.ForceRedraw();
            }
        }
    }

    void UpdateNextTransporterBuildingsAroundOrTerraformSensitive(Building building) {
        // The radius is twice the larger side, with a minimum of 3; a 4x2 building gives 8 and a
        // 1x1 building gives 3.
        int MaxDist = Mathf.Max(3, 2 * Mathf.Max(building.Data.Width, building.Data.Height));

        UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(building.Coordinate, MaxDist);
    }
}
