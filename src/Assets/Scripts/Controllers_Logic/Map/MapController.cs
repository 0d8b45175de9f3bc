/*
 * Handles the map's mouse work for the partial MapController: placing a zeppelin from the brush,
 * toggling a building's lock, picking up free items, hover highlights with tooltips,
 * hold-to-progress harvesting and terrain removal, and tearing down a whole stock. progressTimer
 * builds up Time.deltaTime over the frames an action lasts, and Model.Progress shows it as a
 * fraction of the target's DestructionTime; ResetProgressProcess clears that state.
 * _lastHighlightedViewController remembers the highlighted view so that the next highlight can
 * undo it. Touched tiles go into Model.InterractedInLastTicks, a pair of buckets chosen by tick
 * parity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using static Logic;
using Random = UnityEngine.Random;

public partial class MapController : ActiveComponent
    {
        /// <summary>
        /// Returns true only on the call that actually places a zeppelin. The guards run in order:
        /// a brush exists, no blueprint scheme brush is active, the brush has data (if not, the
        /// brush is cleared), and the data is of type ZEPPELIN. Then come the spacing check and the
        /// map bounds check.
        /// </summary>
        private bool CheckZeppelinPlacing()
        {
            if (Brush == null)
            {
                return false;
            }

            if (BlueprintSchemeBrush != null)
            {
                return false;
            }

            if (CurrentData == null)
            {
                ClearBrush();
                return false;
            }

            if (CurrentData.Type != "ZEPPELIN")
            {
                return false;
            }

            // Only zeppelins whose path is not yet set up block placement. With a distance limit
            // of 2, cells one diagonal step apart (about 1.41) are refused, while an offset of
            // (2,2) (about 2.83) passes.
            foreach (Zeppelin zeppelin in Model.CurrentData.Zeppelins)
            {
                if (!zeppelin.PathInited)
                {
                    if ((zeppelin.Coordinate - LastCellCoordinate).magnitude <= 2)
                    {
                        Controller.ShowContextHelp("TOO_CLOSE_TO_ANOTHER_ZEPPELIN");

                        return false;
                    }
                }
            }

            if (!IsOnMap(LastCellCoordinate))
            {
                Controller.ShowContextHelp("COORDINATE_OUT_OF_MAP");
                return false;
            }

            // Once every check passes, the help message is hidden even if the mouse is not
            // pressed, so an earlier warning does not linger.
            Controller.HelpContextMessage.gameObject.SetActive(false);

            // Placement needs the left button held and no UI drag in progress, so releasing a
            // dragged UI element over the map does not drop a zeppelin.
            if (Input.GetMouseButton(0) && !Model.UIDragged)
            {
                PlaceZeppelin(LastCellCoordinate, CurrentData as ZeppelinData);
                // The crafted zeppelin is removed by its Id before ValidateBrush runs, so the
                // brush check sees the reduced stock; the flag defers the crafted-buildings
                // notification.
                RemoveCraftedBuilding(CurrentData.Id);
                onCraftedBuildingUpdatedInvoke = true;
                ValidateBrush();

                Dirty = true;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Always returns false, whether or not the lock key toggled anything, so callers cannot
        /// use the result to tell that input was used.
        /// </summary>
        private bool CheckLock()
        {
            if (Helper.CheckGroupPressedDown("KEYS_LOCK"))
            {
                if (HoverBuilding != null)
                {
                    if (HoverBuilding.First != null)
                    {
                        // After the lock state changes, the view is redrawn and its markers are
                        // switched on so the new state shows at once.
                        HoverBuilding.First.ChangeLockState();
                        HoverBuilding.Second.ForceRedraw();
                        HoverBuilding.Second.SwitchMarkers(true);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when nothing is hovered or the pair is empty. A building that cannot be
        /// selected plays the fail sound only if it is a resource that cannot be harvested by hand;
        /// other cases stay silent.
        /// </summary>
        private void SelectBuilding(Pair<Building, MouseState> buf)
        {
            if (HoverBuilding == null)
            {
                return;
            }

            if (buf == null)
            {
                return;
            }

            if (buf.First == null)
            {
                return;
            }

            if (Logic.IsSelecatble(buf.First))
            {
                Logic.SelectBuilding(buf);
            }
            else
            {
                if (buf.First.IsResource)
                {
                    if (!buf.First.CanBeHarvestedManually())
                    {
                        Sound.Play("FAIL_SOUND");
                    }
                }
            }
        }

        /// <summary>
        /// Effects and tile tracking happen only when the pocket accepts the item. The tile goes
        /// into bucket Tick % 2, so tick 7 writes to bucket 1 and tick 8 to bucket 0.
        /// </summary>
        private void SelectFreeItem(ItemData item)
        {
            if (Logic.PutFreeItemToPocket(item))
            {
                Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0f, true, "");

                var pos = Logic.GetWorldPosition(Coordinate);

                PlayDestroyFX(pos);

                PlayCustomItemFX(item, pos);

                Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(Coordinate);
                Model.TotalInterractedTilesInTime++;
            }
        }

        /// <summary>
        /// Skipped in the editor. Cat items use a generated sprite and always show a single copy;
        /// other items use the sprite for their Id and quality, with cou copies after delay.
        /// </summary>
        private void PlayCustomItemFX(ItemData it, Vector3 pos, int cou = 1, int delay = 0)
        {
            if (Model.IsEditor)
                return;
            
            if (!it.IsCatData())
                Logic.PlayCustomItemFXSprite(Logic.GetItemSprite(it.Id, it.Quality), pos, cou, delay);
            else
            {
                Logic.PlayCustomItemFXSprite(GenerateCatSprite(it as CatData), pos, 1, delay);
            }
        }

        /// <summary>
        /// Only views parented directly under the current layer's BuildingsRoot react, and nothing
        /// happens while an area is being selected. The previous highlight is undone first, and the
        /// tooltip is hidden before it is shown again.
        /// </summary>
        private void TryHighlightZeppelin(Zeppelin data, ZeppelinViewController view, bool showTooltip)
        {
            if (view.transform.parent != Map.CurLayer.BuildingsRoot)
            {
                return;
            }

            if (SelectingArea)
            {
                return;
            }

            if (_lastHighlightedViewController != null)
            {
                _lastHighlightedViewController.SwitchMarkers(false);
                _lastHighlightedViewController.Highlight(false, Coordinate);
                _lastHighlightedBuildingB = null;
            }

            Controller.Tooltip.Switch(Vector3.zero, false, false);

            _lastHighlightedViewController = view;
            view.SwitchMarkers(true);
            view.Highlight(true, Coordinate);

            // The tooltip is shown only when asked for and when no UI element was hit by the
            // raycast this tick, so it does not sit over open panels. It is drawn 30 units above
            // the cursor.
            if (showTooltip)
            {
                if (!Controller.UIRayCastedThisTick)
                {
                    Controller.Tooltip.RedrawDefaultTooltipWithText(
                        data.GetTooltipName());
                    Controller.Tooltip.Switch(Input.mousePosition,
                        new Vector3(0, 30, 0));
                }
            }
        }

        /// <summary>
        /// The localized territory name holds variants separated by ';', and TerritoryNameId modulo
        /// the variant count picks one. For example, "A;B;C" with id 4 gives index 1, which is "B".
        /// </summary>
        public void ShowTerritoryTooltip(int territory)
        {
            if (SelectingArea)
            {
                return;
            }

            var l = Localization.TextResources
                .GetString(Model.CurrentData.TerriotoryTemplates[territory].TerritoryNameKey).Split(';');
            if (l.Length > 0)
            {
                string buf = l[Model.CurrentData.TerriotoryTemplates[territory]
                    .TerritoryNameId % l.Length];
                Logic.Tooltip.RedrawDefaultTooltipWithText(buf);

                Controller.Tooltip.Switch(Input.mousePosition,
                    new Vector3(0, 30, 0), true, false, true);
            }
        }

        /// <summary>
        /// Unlike the undo step in TryHighlightZeppelin, this also forgets the view, so a later
        /// highlight will not try to unmark it again.
        /// </summary>
        public void DropLastBuildingHighlight()
        {
            if (_lastHighlightedViewController != null)
            {
                _lastHighlightedViewController.SwitchMarkers(false);
                _lastHighlightedViewController.Highlight(false, Coordinate);
                _lastHighlightedBuildingB = null;
                _lastHighlightedViewController = null;
            }
        }

        /// <summary>
        /// Has two phases. First, if the hovered view is the one already highlighted, only the
        /// tooltip is refreshed, and territory cells show the territory name and return early. Then
        /// the code falls through to re-apply the highlight.
        /// </summary>
        private void TryHighlightBuilding(Building data, BuildingViewController building, bool showTooltip)
        {
            if (data == null)
            {
                return;
            }
            
            if (SelectingArea)
            {
                return;
            }

            if (showTooltip)
            {
                if (_lastHighlightedViewController == building)
                {
                    if (building != null)
                    {
                        if (Model.CurrentData.Territories[data.Coordinate.x, data.Coordinate.y] != 0)
                        {
                            ShowTerritoryTooltip(Model.CurrentData.Territories[data.Coordinate.x, data.Coordinate.y]);
                            return;
                        }
                        
                        if (data.IsResource)
                        {
                            // Only resources get fresh tooltip text here; for other buildings the
                            // tooltip keeps its last text and is just moved to the cursor.
                            Controller.Tooltip.RedrawDefaultTooltipWithText(data.GetTooltipName());
                        }
                        
                        if (!Controller.UIRayCastedThisTick)
                        {
                            Controller.Tooltip.Switch(Input.mousePosition,
                                new Vector3(0, 30, 0));
                        }
                    }
                }
            }

            // Views outside the current layer's BuildingsRoot are ignored. A null view passes this
            // check and ends up clearing the current highlight.
            if (building != null && building.transform.parent != Map.CurLayer.BuildingsRoot)
            {
                return;
            }

            // The old highlight is dropped only when the view changes, so hovering the same
            // building keeps its markers on.
            if (_lastHighlightedViewController != building)
            {
                DropLastBuildingHighlight();
            }

            Controller.Tooltip.Switch(Vector3.zero, false, false);

            _lastHighlightedViewController = building;

            if (_lastHighlightedViewController != null)
            {
                // On territory cells the view is remembered but not marked, and the territory
                // tooltip replaces the building tooltip.
                if (Model.CurrentData.Territories[data.Coordinate.x, data.Coordinate.y] != 0)
                {
                    ShowTerritoryTooltip(Model.CurrentData.Territories[data.Coordinate.x, data.Coordinate.y]);
                    return;
                }
                
                _lastHighlightedBuildingB = data;
                _lastHighlightedViewController.SwitchMarkers(true);
                _lastHighlightedViewController.Highlight(true, Coordinate);

                if (showTooltip)
                {
                    if (!Controller.UIRayCastedThisTick)
                    {
                        // A transporter's tooltip describes the first item in its pocket instead
                        // of the building. Legendary cats are shown by their base cat Id, other
                        // cats by their base cat type, and plain items by Id and quality.
                        if (data.Data.Id == "TRANSPORTER")
                        {
                            if (!data.PocketRef.IsEmpty())
                            {
                                var t = data.PocketRef.PeekItem();

                                if (t.IsCatData())
                                {
                                    if ((t as CatData).Legendary)
                                    {
                                        Controller.Tooltip.RedrawItem((t as CatData).BaseCat.Id);
                                    }
                                    else
                                    {
                                        Controller.Tooltip.RedrawItem((t as CatData).BaseCat.BaseCatType);
                                    }
                                    
                                }
                                else
                                {
                                    Controller.Tooltip.RedrawItem(t.Id, t.Quality);
                                }
                            }
                            else
                            {
                                Controller.Tooltip.RedrawDefaultTooltipWithText(
                                    data.GetTooltipName());
                            }
                        }
                        else
                        {
                            Controller.Tooltip.RedrawDefaultTooltipWithText(
                                data.GetTooltipName());
                        }

                        Controller.Tooltip.Switch(Input.mousePosition,
                            new Vector3(0, 30, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Sets the previously highlighted item back to white, keeping its alpha, then tints the
        /// new one with HighlightColor, also keeping its alpha. Passing null just clears the old
        /// tint and shows no tooltip.
        /// </summary>
        private void TryHighlightFreeItem(GameObject item, ItemData itemData)
        {
            if (_lastHighlightedItem != null)
            {
                var rend2 = _lastHighlightedItem.GetComponent<SpriteRenderer>();
                if (rend2 != null)
                {
                    Color t2 = Color.white;
                    t2.a = rend2.color.a;
                    rend2.color = t2;
                }
            }

            _lastHighlightedItem = item;

            if (_lastHighlightedItem != null)
            {
                var rend2 = _lastHighlightedItem.GetComponent<SpriteRenderer>();
                if (rend2 != null)
                {
                    // The color before tinting is kept in beforeHighlightedColor; only its alpha
                    // is used for the tint here.
                    beforeHighlightedColor = rend2.color;
                    Color t2 = Controller.ViewSettings.HighlightColor;
                    t2.a = beforeHighlightedColor.a;
                    rend2.color = t2;
                }

                if (itemData.IsCatData())
                {
                    CatData d = itemData as CatData;
                    if ((itemData as CatData).Legendary)
                    {
                        Controller.Tooltip.RedrawItem(d.BaseCat.Id);
                    }
                    else
                    {
                        Controller.Tooltip.RedrawItem(d.BaseCat.BaseCatType);
                    }
                }
                else
                {
                    Controller.Tooltip.RedrawItem(itemData.Id, itemData.Quality);
                }

                Controller.Tooltip.Switch(Input.mousePosition,
                    new Vector3(0, 30, 0));
            }
        }

        /// <summary>
        /// Clears the harvest or destroy target and both timers. PrevUpdateWasFishing is set to 3
        /// before Fishing is cleared, because after that line the earlier fishing state can no
        /// longer be read.
        /// </summary>
        private void ResetProgressProcess()
        {
            _currentDestroyingOrHarvestBuilding = null;
            currentyDestroyingZeppelin = null;
            progressTimer = 0f;
            fishingValue = 0f;
            if (Model.Fishing)
            {
                Model.PrevUpdateWasFishing = 3;
            }
            
            Model.Fishing = false;
            Model.Progress = 0f;
        }

        /// <summary>
        /// Meant to be called every frame while the player holds the action on a building. It
        /// returns true only on the frame the harvest completes. progressTimer keeps growing across
        /// calls until the harvest completes or ResetProgressProcess runs.
        /// </summary>
        public bool TryToHarvestBuilding(Building building)
        {
            if (RMBStartedWithBrush)
                return false;

            if (building != null)
            {
                // Outside the editor, a building with no positive DestructionTime cannot be
                // harvested at all.
                if (!Model.IsEditor)
                {
                    if (building.Data.DestructionTime <= 0)
                    {
                        return false;
                    }
                }

                if (!building.IsResource)
                    return false;

                if (building.CanBeHarvestedManually())
                {
                    wasHarvestInThisDrag = true;

                    // The multitool upgrade scales the time gained per frame. With DestructionTime
                    // 2 and EffectMult 2, a harvest takes about 1 second of holding.
                    if (Logic.IsMultitoolUpgradeResearched())
                    {
                        progressTimer += Time.deltaTime * (Logic.MultitoolUpgrade.EffectMult);
                    }
                    else
                    {
                        progressTimer += Time.deltaTime;
                    }

                    fishingValue = 0f;
                    Model.PrevUpdateWasHarvesting = 3;
                    Model.Fishing = false;
                    Model.PrevUpdateWasFishing = 0;
                    // Progress is the timer divided by the building's time; a timer of 1.0 on a
                    // 2-second resource gives 0.5.
                    Model.Progress = progressTimer / building.Data.DestructionTime;

                    // A type that starts with '!' is labelled as mining, and any other type as
                    // harvesting.
                    if (building.Data.Type[0] == '!')
                    {
                        Model.ProgressKey = "MINING";
                    }
                    else
                    {
                        Model.ProgressKey = "HARVESTING_RESOURCE";
                    }

                    // With the multitool, resources whose DestructionTime is below 0.23 finish on
                    // the first frame because Progress is forced to 1.
                    if (Logic.IsMultitoolUpgradeResearched() && building.Data.DestructionTime > -0.01f && building.Data.DestructionTime < 0.23f)
                    {
                        Model.Progress = 1f;
                        Model.PrevUpdateWasHarvesting = 0;
                    }
                }
                else
                {
                    // The fail sound plays only on the frame the button goes down, not on every
                    // frame it is held.
                    if (Input.GetMouseButtonDown(0))
                    {
                        Sound.Play("FAIL_SOUND");
                    }
                }

                // Completion is checked against 0.98 rather than 1. A resource at tier 0 that has
                // higher tiers has nothing to give, so nothing is harvested and false is returned.
                if (Model.Progress > 0.98)
                {
                    progressTimer = 0;
                    var buf = building as ResourceBuilding;
                    if (buf.Tier == 0 && buf.RData.MaxTier > 0)
                    {
                        return false;
                    }
                    buf.Tier = 0;

                    // The effects start at the mean of the resource's tile positions; tiles
                    // (0,0,0) and (1,0,0) give (0.5,0,0).
                    Vector3 average = Vector3.zero;
                    foreach (var tile in buf.tiles)
                    {
                        average += tile;
                    }

                    average /= buf.tiles.Length;

                    int count = 0;

                    if (buf == null)
                    {
                        return false;
                    }

                    if (buf.RData == null)
                    {
                        return false;
                    }

                    if (buf.RData.HarvestResources == null)
                    {
                        return false;
                    }

                    // For each harvest resource, the item is unlocked, added to the pocket with
                    // its quality and amount, and shown as an effect. The running count is passed
                    // as the delay, so effects for different resources play one after another.
                    foreach (var keyValueResPair in buf.RData.HarvestResources)
                    {
                        Model.CurrentData.UnlockedItems
                            .TryAdd(keyValueResPair.Key);

                        ItemData data =
                            new ItemData(keyValueResPair.Key,
                                buf.RData.HarvestResourcesQuality[
                                    keyValueResPair.Key]);


                        Model.CurrentData.PlayerPocket.AddItems(
                            keyValueResPair.Key,
                            buf.RData.HarvestResourcesQuality[
                                keyValueResPair.Key],
                            keyValueResPair.Value);

                        if (!Model.CurrentData.TutorialDone)
                        {
                            Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                        }

                        PlayCustomItemFX(data, average, keyValueResPair.Value, count);

                        count++;
                    }

                    // The pocket is marked updated and notified once, after all items are added,
                    // not once per resource.
                    Model.CurrentData.PlayerPocket.PocketUpdated = true;
                    Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();

                    buf.ChangeTier(-1);
                    buf.Cut("HARVESTED");

                    // Resets the forced 1 from the instant-harvest case, so the next frame starts
                    // again from zero progress.
                    if (Logic.IsMultitoolUpgradeResearched() &&
                        building.Data.DestructionTime > -0.01f && building.Data.DestructionTime < 0.23f)
                    {
                        Model.Progress = 0f;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Progress builds up in the same timer as harvesting. The terraforming is looked up by the
        /// biom Id at cell (x, y) on layer z, and the player's own cell is never removed. Unless
        /// forced, terrain with a DestructionTime of 0.01 or less cannot be removed.
        /// </summary>
        public bool TryToDestroyBiom(Vector3Int c, bool forced = false, bool playFX = true)
        {
            if (RMBStartedWithBrush)
                return false;

            if (!IsOnMap(c))
            {
                return false;
            }

            TerraformingData biom = ActiveComponent.StaticData.Terraformings.Find(b =>
                b.Id == Model.CurrentData.Bioms[c.z][c.x, c.y]);

            if (biom == null)
            {
                return false;
            }
            
            if (c == Model.CurrentData.PlayerCell)
            {
                return false;
            }
            
            if (!forced)
            {
                if (biom.DestructionTime <= 0.01f)
                {
                    return false;
                }
            }
            
            if (Logic.IsMultitoolUpgradeResearched())
            {
                progressTimer += Time.deltaTime * (Logic.MultitoolUpgrade.EffectMult);
            }
            else
            {
                progressTimer += Time.deltaTime;
            }
            
            fishingValue = 0f;
            Model.Fishing = false;
            Model.Progress = progressTimer / biom.DestructionTime;
            Model.ProgressKey = "REMOVING_BUILDING";
            
            // In the editor, or when forced, removal completes on the first call no matter how far
            // progress has got.
            if ((Model.Progress > 0.98 || Model.IsEditor) | forced)
            {
                progressTimer = 0;

                // Removed terrain is counted in CraftedBuildings under its own Id, and a missing
                // entry starts at 0.
                if (!Model.CurrentData.CraftedBuildings.ContainsKey(biom.Id))
                {
                    Model.CurrentData.CraftedBuildings.Add(biom.Id, 0);
                }

                Model.CurrentData.CraftedBuildings[biom.Id]++;

                if (!Model.CurrentData.UnlockedWikiBuildings.Contains(biom.Id))
                {
                    Model.CurrentData.UnlockedWikiBuildings.Add(biom.Id);
                }

                // The cell is rebuilt with the terraforming named in TerrainAfterDestraction.
                Build(c, 0, ActiveComponent.StaticData.Terraformings.Find(b =>
                    b.Id == biom.TerrainAfterDestraction), false, true);

                Model.OnCraftedBuildingsUpdated.Invoke();

                if (playFX)
                PlayDestroyFX(c);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes a stock at once, with no progress step. Each of its points is recorded in both
        /// tick buckets, so the interaction total grows by twice the point count.
        /// </summary>
        public void DestroyFullStock(Stock stock)
        {
            foreach (var point in stock.Points)
            {
                Model.InterractedInLastTicks[0].Add(point);
                Model.InterractedInLastTicks[1].Add(point);
            }

            Model.TotalInterractedTilesInTime += stock.Points.Count * 2;

            // Available tiles are reduced only when the stock's anchor cell has territory 0; the
            // check uses that single cell for every point.
            Model.OccupiedTiles -= stock.Points.Count;
            if (Model.CurrentData.Territories[stock.Coordinate.x, stock.Coordinate.y] == 0)
            {
                Model.OccupiedAvailableTiles -= stock.Points.Count;
            }
            
            foreach (var res in stock.ResourcesList)
            {
                if (res == null)
                {
                    continue;
                }
                // Each stored stack goes back to the player's pocket. Going by the AddItems call
                // used in harvesting, First is the Id, Third the quality and Second the amount.
                Model.CurrentData.PlayerPocket.AddItems(res.First, res.Third, res.Second, true);
            }
            
            Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();

            // The view is read from the anchor cell before the loop below sets every point's cell
            // to null.
            var buf = Map.MapLayers[stock.Coordinate.z].BuildingsObjects[
                stock.Coordinate.x,
                stock.Coordinate.y];

            Controller.MapAndControls.RemoveBuildingTilesFromMiniMap(stock.Points);

            foreach (var point in stock.Points)
            {
                DestroyHybridForPoint(point);

                // Each point's building and view slots are cleared on the stock's layer, after its
                // hybrid object has been removed.
                Map.MapLayers[stock.Coordinate.z].BuildingsObjects[point.x, point.y] = null;
                Map.MapLayers[stock.Coordinate.z].Buildings[point.x, point.y] = null;
            }

            Model.CurrentData.BuildingsDict[
                stock.Data.Id
            ].Remove(stock);

            if (buf != null)
            {
                // The view is removed from the view registry and, for a stock view, cleared before
                // its GameObject is destroyed.
                Model.BuildingsViews[stock.Data.Id].Remove(buf);
                var castedDialogued = buf as STOCK_ViewController;
                if (castedDialogued != null)
                {
                    castedDialogued.Clear();
                }

                DestroyImmediate(buf.gameObject);
            }

            if (!Model.IsEditor)
            {
                if (!Model.CurrentData.CraftedBuildings.ContainsKey("STOCK"))
                {
                    Model.CurrentData.CraftedBuildings.Add("STOCK", 0);
                }

                // Outside the editor, the refund is the point count divided by 4 with integer
                // division, so 8 points refund 2 and 6 points refund 1.
                Model.CurrentData.CraftedBuildings["STOCK"] += stock.Points.Count / 4;
            }

            Model.OnCraftedBuildingsUpdated.Invoke();
            Model.CurrentData.DestroyedLog.TryAdd("STOCK");
            Model.OnDestroyed.Invoke(stock);
            // The highlight reference is dropped because the view it may point to has just been
            // destroyed; its markers are not switched off first.
            _lastHighlightedViewController = null;
            Model.CurrentData.PlayerPocket.PocketUpdated = true;
        }
    }
