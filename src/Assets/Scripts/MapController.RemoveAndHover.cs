/*
 * Handles three kinds of cursor work on the map: removing zeppelins, buildings and biome tiles,
 * turning placed buildings, and left-click setting changes on manipulators, splitters and tunnels.
 * Removal is held, not instant. CheckRemoveZeppelin and CheckDestroy run while the right button
 * stays down or a remove key is held. Each frame they add to progressTimer and publish the
 * fraction done in Model.Progress, and the target is removed once that fraction passes 0.98. The
 * two turn handlers first clear items and pockets from a building whose footprint will change,
 * then call RotatePlacedBuilding and refresh nearby transporters. These methods share
 * progressTimer, processSeq, Dirty, Model.Progress and the HoverBuilding/HoverZeppelin pairs,
 * whose First is the data object and Second its view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Application = UnityEngine.Application;


public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Takes a zeppelin off the map and the save data, frees its view and any dock it holds, and
    /// adds one to its crafted count. The view search below depends on the zeppelin still being
    /// present in Model.ZeppelinViews.
    /// </summary>
    public void RemoveZeppelin(Zeppelin zeppelin, bool playDestroyFX = true)
    {
        Controller.MapAndControls.RemoveZeppelinFromMap(zeppelin);
        zeppelin.ClearZeppelin();
        Model.CurrentData.ZeppelinInterfaceAvialable = true;
        Model.CurrentData.Zeppelins.Remove(zeppelin);

        // The search stops at the first matching view. RemoveAt therefore never shifts an index
        // that the loop still has to visit.
        for (int i = 0; i < Model.ZeppelinViews.Count; i++)
            if (Model.ZeppelinViews[i].Zeppelin == zeppelin)
            {
                Model.ZeppelinViews[i].Clear();
                // The FX position is read from the view before the view goes back to the pool.
                if (playDestroyFX) PlayDestroyFX(Model.ZeppelinViews[i].Main.gameObject.transform.position);
                Logic.ReturnBuildingToPool(Model.ZeppelinViews[i]);
                Model.ZeppelinViews.RemoveAt(i);
                break;
            }

        // Creates the key so the increment below cannot fail. For an id not yet listed, the entry
        // is added as 0 and then becomes 1.
        if (!Model.CurrentData.CraftedBuildings.ContainsKey(zeppelin.Data.Id))
            Model.CurrentData.CraftedBuildings.Add(zeppelin.Data.Id, 0);

        // Every building stored under a dock id is treated as a Dock. Any dock that names this
        // zeppelin's Id is freed by setting it to -1.
        foreach (string id in Model.DockIds)
        {
            foreach (var building in Model.CurrentData.BuildingsDict[id])
            {
                Dock dock = building as Dock;
                if (dock.DockOccupied == zeppelin.Id) dock.DockOccupied = -1;
            }
        }

        // The removed zeppelin goes back into the crafted stock as one more unit. Listeners are
        // then told the counts changed.
        Model.CurrentData.CraftedBuildings[zeppelin.Data.Id]++;
        Model.OnCraftedBuildingsUpdated.Invoke();

        // Closes the zeppelin window only when it is showing this zeppelin.
        if (Controller.ZeppelinWindow.CurZeppelin == zeppelin) Controller.ZeppelinWindow.Disable();
    }

    /// <summary>
    /// Called once per frame while removal is held. It returns true only on the frame the zeppelin
    /// is actually removed. A negative DestructionTime makes a zeppelin impossible to remove
    /// outside the editor.
    /// </summary>
    public bool TryToRemoveZeppelin(Zeppelin zeppelin)
    {
        if (RMBStartedWithBrush) return false;
        if (zeppelin != null)
        {
            if (!Model.IsEditor && zeppelin.Data.DestructionTime < 0) return false;

            bool isInstant = false;

            // With the multitool upgrade researched, time builds up EffectMult times faster. With
            // EffectMult 2, a 1-second DestructionTime finishes after about half a second of
            // holding.
            if (Logic.IsMultitoolUpgradeResearched())
                progressTimer += Time.deltaTime * Logic.MultitoolUpgrade.EffectMult;
            else
                progressTimer += Time.deltaTime;

            // Any fishing in progress stops while removal is being held.
            fishingValue = 0;
            Model.Fishing = false;
            // The fraction of DestructionTime held so far. With DestructionTime 1.5 and
            // progressTimer 0.75, Progress is 0.5.
            Model.Progress = progressTimer / zeppelin.Data.DestructionTime;
            // A zero DestructionTime means instant removal. Progress is forced to 2 so it is
            // always past the threshold, and the timer is cleared.
            if (zeppelin.Data.DestructionTime == 0)
            {
                isInstant = true;
                Model.Progress = 2;
                progressTimer = 0;
            }

            // Removes when past 98%, when instant, or on any frame in the editor. The threshold
            // sits just under 1 so that frame-time rounding cannot keep progress from ever
            // arriving.
            if (Model.Progress > 0.98 | isInstant || Model.IsEditor)
            {
                progressTimer = 0;

                if (!System.String.IsNullOrEmpty(zeppelin.Data.MsgDestroy))
                    Model.OnMessage.Invoke(zeppelin.Data.MsgDestroy);

                RemoveZeppelin(zeppelin);
                // The old highlight is cleared because the zeppelin's view has just gone back to
                // the pool.
                _lastHighlightedViewController = null;
                ResetProgressProcess();
                return true;
            }
            else
                return false;
        }
        else
            return false;
    }

    /// <summary>
    /// Returns true whenever a hovered zeppelin took the remove input, even if it is not removed
    /// yet. The caller can then skip other actions on that frame.
    /// </summary>
    private bool CheckRemoveZeppelin()
    {
        if (Model.UIDragged) return false;
        if (RMBStartedWithBrush) return false;
        if (Controller.DragNDropController.SourceInited) return false;

        // The right button counts only after the frame it was pressed, the "input delay". Because
        // && binds tighter than ||, the remove key group works even without the mouse.
        if (Input.GetMouseButton(1) && !Input.GetMouseButtonDown(1) || Helper.CheckGroupPressed("KEYS_REMOVE")) //input delay
        {
            // With either Ctrl key held, no removal is tried.
            if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            {
                if (!Logic.IsOnMap(Coordinate)) return false;
                // Only tiles whose Territories value is 0 can be cleared.
                if (Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0) return false;

                // Removal needs no focused input field, no brush or blueprint brush in hand, no
                // running processSeq, and a zeppelin under the cursor.
                if (Model.InputFieldSelected == 0 && Brush == null && BlueprintSchemeBrush == null && !processSeq && HoverZeppelin != null && HoverZeppelin.First != null)
                {
                    currentyDestroyingZeppelin = HoverZeppelin.First;
                    // The label shown with the progress value while this removal runs.
                    Model.ProgressKey = "REMOVING_ZEPPELIN";
                    if (TryToRemoveZeppelin(currentyDestroyingZeppelin))
                    {
                        Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0f, true, "");
                        processSeq = false;
                        ResetProgressProcess();
                        // Dirty is raised after a removal that succeeded.
                        Dirty = true;
                    }
                    return true;
                }
            }
        }
        return false;
    }



    /// <summary>
    /// Works like CheckRemoveZeppelin, but for the hovered building or, when there is none, for the
    /// biome tile under the cursor. Progress and processSeq are reset only in the fall-through
    /// case, when removal input is absent or Ctrl is held. An off-map tile or a claimed territory
    /// returns early and keeps its progress.
    /// </summary>
    private bool CheckDestroy()
    {
        if (Model.UIDragged) return false;
        if (RMBStartedWithBrush) return false;
        if (Controller.DragNDropController.SourceInited) return false;
        if ((Input.GetMouseButton(1) && !Input.GetMouseButtonDown(1)) || Helper.CheckGroupPressed("KEYS_REMOVE")) //input delay
        {
            if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            {
                if (!Logic.IsOnMap(Coordinate)) return false;
                if (Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0) return false;

                if (Model.InputFieldSelected == 0 && Brush == null && BlueprintSchemeBrush == null && !processSeq)
                {
                    if (HoverBuilding != null && HoverBuilding.First != null)
                    {
                        _currentDestroyingOrHarvestBuilding = HoverBuilding.First;

                        // Holds a separate reference to the building for the grid spread below,
                        // after the destroy call has run.
                        Building resBuilding = HoverBuilding.First;

                        if (TryToDestroyBuilding(_currentDestroyingOrHarvestBuilding, false, true))
                        {
                            Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0f, true, "");
                            processSeq = false;
                            ResetProgressProcess();
                            Dirty = true;

                            // Multitool spread. After a resource building that is not a vein is
                            // destroyed, with the upgrade researched and the grid on, every grid
                            // offset around it is checked for a building with the same id.
                            if (resBuilding.IsResource && !resBuilding.Data.Id.Contains("_VEIN") && Logic.IsMultitoolUpgradeResearched() && Model.CurrentData.GridEnabled) //есть исследование, ресурс, и сетка разрешает
                            {
                                foreach (var p in Helper.GridTiles[Model.CurrentData.GridType]) //добираем по сетке здания
                                {
                                    // Each offset from Helper.GridTiles for the current grid type
                                    // is added to the building's coordinate. For example, an
                                    // offset of (1,0,0) from (4,7,0) gives (5,7,0).
                                    Vector3Int tileCoord = resBuilding.Coordinate + p;

                                    if (Logic.IsOnMap(tileCoord) && Model.CurrentData.Territories[tileCoord.x, tileCoord.y] == 0) //если на мире и не за территорией
                                    {
                                        Building bld = Map.CurLayer.Buildings[tileCoord.x, tileCoord.y]; //берем здание

                                        if (bld != null && !bld.Locked && !bld.LockedInEditor && bld.Data != null && bld.Data.Id == resBuilding.Data.Id)//если здания нет - дропаем, если оно нелочено в редакторе и совпадает в айди
                                        {
                                            // Setting progress to full lets the neighbour be
                                            // removed at once instead of waiting out its own hold
                                            // time.
                                            Model.Progress = 2; //ставим прогресс на полный

                                            //удаляем
                                            TryToDestroyBuilding(bld, true, true);
                                        }
                                        
                                    }
                                    
                                }
                            }
                            
                        }

                        // Returns true even when the hovered building is still only partly
                        // removed, because the input was used.
                        return true;
                    }
                    else
                    {
                        // The biome id is read before the tile is destroyed, so the neighbour
                        // comparison uses the biome the tile had.
                        string curBiom = Model.CurrentData.Bioms[Coordinate.z][Coordinate.x, Coordinate.y];

                        if (TryToDestroyBiom(Coordinate))
                        {
                            Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0f, true, "");
                            processSeq = false;
                            Dirty = true;
                            ResetProgressProcess();

                            // Only biomes whose id contains WOOD_OCEAN spread, with the same
                            // upgrade and grid rules as resources.
                            if (curBiom.Contains("WOOD_OCEAN") && Logic.IsMultitoolUpgradeResearched() && Model.CurrentData.GridEnabled)
                            {
                                foreach (var p in Helper.GridTiles[Model.CurrentData.GridType])
                                {
                                    Vector3Int tileCoord = Coordinate + p;

                                    // A neighbour tile is cleared only if it is on the map,
                                    // unclaimed, has no building and holds exactly the same biome
                                    // string on its own layer.
                                    if (Logic.IsOnMap(tileCoord) && Model.CurrentData.Territories[tileCoord.x, tileCoord.y] == 0 && Map.CurLayer.Buildings[tileCoord.x, tileCoord.y] == null && curBiom == Model.CurrentData.Bioms[tileCoord.z][tileCoord.x, tileCoord.y])
                                    {
                                        Model.Progress = 2;
                                        TryToDestroyBiom(tileCoord, true);
                                    }
                                }
                            }
                        }

                        return true;
                    }
                }

                return false;
            }
        }
        // Reached when remove input is not active or Ctrl is held. Any half-done removal is
        // dropped here.
        ResetProgressProcess();
        processSeq = false;
        return false;
    }

    /// <summary>
    /// Spawns the destruction effect at a world position. No effect plays in the editor or when any
    /// coordinate is NaN.
    /// </summary>
    void PlayDestroyFX(Vector3 pos)
    {
        if (Model.IsEditor) return;


        if (float.IsNaN(pos.x)) return;
        if (float.IsNaN(pos.y)) return;
        if (float.IsNaN(pos.z)) return;

        UnityEngine.Object.Instantiate(Resources.Load("FX/DestroyFX"), pos, Quaternion.identity);
    }

    /// <summary>
    /// Spawns the collect effect at the given position, but never in the editor.
    /// </summary>
    public void PlayCubeCollectedFX(Vector3 pos)
    {
        if (Model.IsEditor) return;

        UnityEngine.Object.Instantiate(Resources.Load("FX/CubeCollectedFX"), pos, Quaternion.identity);
    }

    /// <summary>
    /// Turns the hovered building when a rotate-right key is first pressed. It expects
    /// HoverBuilding and its First to be set. Transporters can turn even when their data is not
    /// marked Rotatable.
    /// </summary>
    bool CheckHoveredBuildingR()
    {
        if (SelectingArea) return false;
        if (Helper.CheckGroupPressedDown("KEYS_ROTATE_RIGHT"))
        {
            // Locked buildings, whether locked in play or in the editor, are never turned.
            if (HoverBuilding.First.Locked || HoverBuilding.First.LockedInEditor) return false;

            if (HoverBuilding.First.Data.Rotatable || HoverBuilding.First.IsTransporter)
            {
                // A transporter's lock stats and parsed outputs are dropped so that its links are
                // worked out again after the turn.
                if (HoverBuilding.First.IsTransporter)
                {
                    (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                    HoverBuilding.First.DropOutputsParse();
                }

                // A quarter turn changes which tiles a non-square footprint covers, and a
                // manipulator is always treated this way too. Held items are moved out and every
                // touched tile is marked before the turn.
                if (HoverBuilding.First.Data.Width != HoverBuilding.First.Data.Height || HoverBuilding.First.IsManipulator)
                {
                    // Routers empty their pockets. Manipulators and splitters instead gather their
                    // contents into the pocket.
                    if (HoverBuilding.First.IsRouter)
                        HoverBuilding.First.MoveAllFromPockets();
                    else if (HoverBuilding.First.IsManipulator || HoverBuilding.First.IsSplitter)
                        HoverBuilding.First.PocketRef.MoveAllToPocket();

                    if (HoverBuilding.First.inputs != null)
                        foreach (var p in HoverBuilding.First.inputs)
                            if (Logic.IsOnMap(p))
                            {
                                // Tick % 2 switches between two sets, so tiles touched in this
                                // tick go into one set and the next tick's go into the other. A
                                // neighbouring transporter on an input tile also loses its lock
                                // stats.
                                Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(p.x, p.y, p.z));
                                Model.TotalInterractedTilesInTime++;
                                if (Map.MapLayers[p.z].Buildings[p.x, p.y] != null && Map.MapLayers[p.z].Buildings[p.x, p.y].IsTransporter)
                                    (Map.MapLayers[p.z].BuildingsObjects[p.x, p.y] as TRANSPORTER_ViewController).DropLockStats();
                            }
                    if (HoverBuilding.First.outputs != null)
                        foreach (var p in HoverBuilding.First.outputs)
                            if (Logic.IsOnMap(p))
                            {
                                // The same marking is done for output tiles, so neighbours on the
                                // output side update as well.
                                Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(p.x, p.y, p.z));
                                Model.TotalInterractedTilesInTime++;
                                if (Map.MapLayers[p.z].Buildings[p.x, p.y] != null && Map.MapLayers[p.z].Buildings[p.x, p.y].IsTransporter)
                                    (Map.MapLayers[p.z].BuildingsObjects[p.x, p.y] as TRANSPORTER_ViewController).DropLockStats();
                            }
                    // Every item standing on the building's own tiles is cleared. Its pooled
                    // object is returned, its map entry removed and the grid cell set to null, so
                    // nothing is left floating at the old footprint.
                    foreach (var p in HoverBuilding.First.tiles)
                    {
                        Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(p.x, p.y, p.z));
                        Model.TotalInterractedTilesInTime++;
                        if (Map.MapLayers[p.z].Items[p.x, p.y] != null)
                        {
                            if (Map.MapLayers[p.z].ItemObjects.ContainsKey(Map.MapLayers[p.z].Items[p.x, p.y]))
                            {
                                if (Map.MapLayers[p.z].ItemObjects[Map.MapLayers[p.z].Items[p.x, p.y]] != null)
                                    Logic.ReturnItemToPool(Map.MapLayers[p.z].ItemObjects[Map.MapLayers[p.z].Items[p.x, p.y]].gameObject, false);
                                Map.MapLayers[p.z].ItemObjects.Remove(Map.MapLayers[p.z].Items[p.x, p.y]);
                            }

                            Map.MapLayers[p.z].Items[p.x, p.y] = null;
                        }
                    }

                    // A manipulator's held item is cleared. Manipulators, splitters and routers
                    // then rebuild their outputs and empty their pockets.
                    if (HoverBuilding.First.IsManipulator) (HoverBuilding.Second as MANIPULATOR_ViewController).ClearItem();
                    if (HoverBuilding.First.IsManipulator || HoverBuilding.First.IsSplitter || HoverBuilding.First.IsRouter)
                    {
                        HoverBuilding.First.DropOutputsParse();
                        HoverBuilding.First.MoveAllFromPockets();
                    }
                }

                // Angles are quarter turns from 0 to 3, and OnlyFlip buildings step by two.
                // Turning left adds 4 before the modulo so the value never goes negative. From 0
                // turning left, 0 - 1 + 4 = 3, and 3 % 4 = 3. An OnlyFlip building at 3 turning
                // right gives 5 % 4 = 1.
                AngleState = HoverBuilding.First.Angle;
                if (Helper.CheckGroupPressed("KEYS_ROTATE_LEFT"))
                {
                    AngleState += HoverBuilding.First.Data.OnlyFlip ? -2 : -1;
                    AngleState += 4;
                }
                else
                    AngleState += HoverBuilding.First.Data.OnlyFlip ? 2 : 1;
                AngleState %= 4;

                // After the turn, nearby transporters and terraform-sensitive buildings are
                // refreshed. The cached save state is marked stale, and the view and tooltip are
                // redrawn.
                RotatePlacedBuilding(HoverBuilding, AngleState);
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                HoverBuilding.First.PrevSaveValid = false;
                HoverBuilding.Second.ForceRedrawAfterRelocation();
                Controller.Tooltip.RedrawDefaultTooltipWithText(HoverBuilding.First.GetTooltipName());
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The half-turn version of CheckHoveredBuildingR, with the same lock checks and the same
    /// clearing of items and pockets for non-square buildings and manipulators.
    /// </summary>
    bool CheckHoveredBuildingF()
    {
        if (SelectingArea) return false;
        if (Helper.CheckGroupPressedDown("KEYS_ROTATE_180"))
        {
            if (HoverBuilding.First.Locked || HoverBuilding.First.LockedInEditor) return false;

            if (HoverBuilding.First.Data.Rotatable || HoverBuilding.First.IsTransporter)
            {
                if (HoverBuilding.First.IsTransporter)
                {
                    (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                    HoverBuilding.First.DropOutputsParse();
                }

                if (HoverBuilding.First.Data.Width != HoverBuilding.First.Data.Height || HoverBuilding.First.IsManipulator)
                {
                    if (HoverBuilding.First.IsRouter)
                        HoverBuilding.First.MoveAllFromPockets();
                    else if (HoverBuilding.First.IsManipulator || HoverBuilding.First.IsSplitter)
                        HoverBuilding.First.PocketRef.MoveAllToPocket();
                    if (HoverBuilding.First.inputs != null)
                        foreach (var p in HoverBuilding.First.inputs)
                            if (Logic.IsOnMap(p))
                            {
                                Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(p.x, p.y, p.z));
                                Model.TotalInterractedTilesInTime++;
                                if (Map.MapLayers[p.z].Buildings[p.x, p.y] != null && Map.MapLayers[p.z].Buildings[p.x, p.y].IsTransporter)
                                    (Map.MapLayers[p.z].BuildingsObjects[p.x, p.y] as TRANSPORTER_ViewController).DropLockStats();
                            }
                    if (HoverBuilding.First.outputs != null)
                        foreach (var p in HoverBuilding.First.outputs)
                            if (Logic.IsOnMap(p))
                            {
                                Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(p.x, p.y, p.z));
                                Model.TotalInterractedTilesInTime++;
                                if (Map.MapLayers[p.z].Buildings[p.x, p.y] != null && Map.MapLayers[p.z].Buildings[p.x, p.y].IsTransporter)
                                    (Map.MapLayers[p.z].BuildingsObjects[p.x, p.y] as TRANSPORTER_ViewController).DropLockStats();
                            }
                    foreach (var p in HoverBuilding.First.tiles)
                    {
                        Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(p.x, p.y, p.z));
                        Model.TotalInterractedTilesInTime++;
                        if (Map.MapLayers[p.z].Items[p.x, p.y] != null)
                        {
                            if (Map.MapLayers[p.z].ItemObjects.ContainsKey(Map.MapLayers[p.z].Items[p.x, p.y]))
                            {
                                if (Map.MapLayers[p.z].ItemObjects[Map.MapLayers[p.z].Items[p.x, p.y]] != null)
                                    Logic.ReturnItemToPool(Map.MapLayers[p.z].ItemObjects[Map.MapLayers[p.z].Items[p.x, p.y]].gameObject, false);
                                Map.MapLayers[p.z].ItemObjects.Remove(Map.MapLayers[p.z].Items[p.x, p.y]);
                            }

                            Map.MapLayers[p.z].Items[p.x, p.y] = null;
                        }
                    }

                    if (HoverBuilding.First.IsManipulator) (HoverBuilding.Second as MANIPULATOR_ViewController).ClearItem();
                    if (HoverBuilding.First.IsManipulator || HoverBuilding.First.IsSplitter || HoverBuilding.First.IsRouter)
                    {
                        HoverBuilding.First.DropOutputsParse();
                        HoverBuilding.First.MoveAllFromPockets();
                    }
                }

                // A half turn always adds 2. From angle 3, 3 + 2 = 5, and 5 % 4 = 1.
                AngleState = HoverBuilding.First.Angle;

                AngleState += 2;

                AngleState %= 4;

                // Unlike the right-turn path, CalculateLocations runs for the new angle before the
                // turn is applied, with the building itself passed in.
                CalculateLocations(HoverBuilding.First.Coordinate, AngleState, HoverBuilding.First.Data, false, HoverBuilding.First);

                RotatePlacedBuilding(HoverBuilding, AngleState);
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                HoverBuilding.Second.ForceRedrawAfterRelocation();
                HoverBuilding.First.PrevSaveValid = false;
                Controller.Tooltip.RedrawDefaultTooltipWithText(HoverBuilding.First.GetTooltipName());
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Handles a left click on the hovered building by its type. Each branch plays a sound, changes
    /// the building's setting (with Shift passed as a modifier), and redraws. It returns true when
    /// the click was used.
    /// </summary>
    bool CheckLeftClickHoveredInterractable()
    {
        if (HoverBuilding != null && HoverBuilding.First != null)
        {
            // With buildings selected and a blueprint under the cursor, a Ctrl-click is not used
            // here.
            if (CurSelectedBuildings.Count > 0 && HoverBuilding.First.Blueprint)
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) return false;

            // Buildings whose data is not Interactable never take the click.
            if (!HoverBuilding.First.Data.Interactable)
                return false;

            Building hoverBuildingRef = HoverBuilding.First;
            // Plain category manipulators come first. The item-category and loyalty kinds are left
            // out here because they have branches of their own below.
            if (hoverBuildingRef.IsManipulator && hoverBuildingRef.IsCatManipulator && !hoverBuildingRef.IsItemCategoryManipulator && !hoverBuildingRef.IsLoyaltyManipulator)
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (hoverBuildingRef as SmartManipulator).Interract(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                (HoverBuilding.Second as SMART_MANIPULATOR_ViewController).ObjectTypeRedraw();
                return true;
            }
            else if (hoverBuildingRef.IsManipulator && hoverBuildingRef.IsItemCategoryManipulator)
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as ItemCategoryManipulator).Interract(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                (HoverBuilding.Second as ITEM_CATEGORY_MANIPULATOR_ViewController).ObjectTypeRedraw();
                return true;
            }
            else if (hoverBuildingRef.IsManipulator && hoverBuildingRef.IsLoyaltyManipulator)
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as LoyaltyManipulator).Interract(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                (HoverBuilding.Second as LOYALTY_MANIPULATOR_ViewController).ObjectTypeRedraw();
                return true;
            }
            else if (HoverBuilding.First.Data.Id == "CAT_SPLITTER")
            {
                // Splitters are matched by data id. They get the cursor Coordinate so the click
                // acts on the cell of the splitter that was clicked, and nearby transporters are
                // refreshed because routing may have changed.
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as CatSplitter).InterractWithPoint(Coordinate, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                HoverBuilding.Second.ForceRedraw();
                return true;
            }
            else if (HoverBuilding.First.Data.Id == "LOYALTY_SPLITTER")
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as LoyaltySplitter).InterractWithPoint(Coordinate, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                HoverBuilding.Second.ForceRedraw();
                return true;
            }
            else if (HoverBuilding.First.Data.Id == "QUALITY_SPLITTER")
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as QualitySplitter).InterractWithPoint(Coordinate, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                HoverBuilding.Second.ForceRedraw();
                return true;
            }
            else if (HoverBuilding.First.Data.Id == "ITEM_ML_SPLITTER")
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as ItemMlSplitter).InterractWithPoint(Coordinate, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                HoverBuilding.Second.ForceRedraw();
                return true;
            }
            else if (HoverBuilding.First.Data.Id == "ITEM_SPLITTER")
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as ItemSplitter).InterractWithPoint(Coordinate, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                HoverBuilding.Second.ForceRedraw();
                return true;
            }
            else if (HoverBuilding.First.Data.Id == "REVERSE_SPLITTER")
            {
                // The reverse splitter takes no point or modifier. Its markers are shown again
                // after the redraw.
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                (HoverBuilding.First as ReverseSplitter).InterractWithPoint();
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                HoverBuilding.Second.ForceRedraw();
                HoverBuilding.Second.SwitchMarkers(true);
                return true;
            }
            else if (HoverBuilding.First.IsTunnel())
            {
                // Tunnel click: pocket and tile items are cleared, the output layer is switched,
                // and both ends are redrawn.
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                // Without a transporter view the click is still used, but nothing changes.
                if (HoverBuilding.Second == null) return true;
                if (HoverBuilding.Second as TRANSPORTER_ViewController == null) return true;
                (HoverBuilding.Second as TRANSPORTER_ViewController).DropLockStats();
                // Contents are gathered into the pocket, items on the tunnel's tiles are returned
                // to the pool, and then the pocket is cleared. The tunnel is empty before it
                // changes layer.
                HoverBuilding.First.PocketRef.MoveAllToPocket();
                foreach (var p in HoverBuilding.First.tiles)
                {
                    if (Map.MapLayers[p.z].Items[p.x, p.y] != null)
                    {
                        if (Map.MapLayers[p.z].ItemObjects.ContainsKey(Map.MapLayers[p.z].Items[p.x, p.y]))
                        {
                            if (Map.MapLayers[p.z].ItemObjects[Map.MapLayers[p.z].Items[p.x, p.y]] != null)
                                Logic.ReturnItemToPool(Map.MapLayers[p.z].ItemObjects[Map.MapLayers[p.z].Items[p.x, p.y]].gameObject, false);
                            Map.MapLayers[p.z].ItemObjects.Remove(Map.MapLayers[p.z].Items[p.x, p.y]);
                        }

                        Map.MapLayers[p.z].Items[p.x, p.y] = null;
                    }
                }
                HoverBuilding.First.PocketRef.Clear();

                (HoverBuilding.First as Tunnel).ChangeOutputLayer();
                UpdateNextTransporterBuildingsAroundOrTerraformSensitive(HoverBuilding.First);
                HoverBuilding.Second.ForceRedraw();
                HoverBuilding.Second.SwitchMarkers(true);


                Vector3Int coord = Coordinate;
                // 1 - z switches between layers 0 and 1, so z = 0 becomes 1. The building at the
                // same x,y on the other layer is redrawn.
                coord.z = 1 - coord.z;
                Logic.GetBuilding(coord).Second.ForceRedraw();
                return true;
            }
        }

        return false;
    }
}
