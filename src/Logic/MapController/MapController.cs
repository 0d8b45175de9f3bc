/*
 * Turns mouse and keyboard input over the map into actions: collecting items from transporters and
 * stocks, selecting buildings, zeppelins and free items, rotating the placement brush, and judging
 * whether the brush can be placed. BrushUpdate is the entry point. With no brush it highlights
 * what is hovered and hands input to CheckBrushEmpty, which tries its handlers in a fixed order
 * and stops at the first that consumes the input. With a brush it handles the rotation keys and,
 * when the cell changed or Dirty is set, UpdateDirtyBrush repositions the brush and colours it
 * white, yellow or red. Dirty, AngleState, isCorrectPlace and LastCellCoordinate carry state
 * between these calls.
 */
using NumSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;

public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Collects what sits under the cursor: transporter contents, stock cells or a free item on the
    /// ground. Returns true when the input is consumed, so CheckBrushEmpty stops there.
    /// </summary>
    bool CheckLeftClickHoveredCollect()
    {
        // Recorded only on the press frame, so the stock branch can tell, while the button stays
        // held, whether this drag began with an item on the cursor.
        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
        {
            statrtedCollectionWithItemOnMouse = Controller.DragNDropController.Source != null;
        }

        if (HoverBuilding != null)
        {
            if (HoverBuilding.First != null && Input.GetMouseButton(0))
            {
                // Blueprint buildings are skipped; returning false lets CheckBrushEmpty go on to
                // building selection.
                if (HoverBuilding.First.Blueprint)
                {
                    return false;
                }

                if (HoverBuilding.First.Data.Id == "TRANSPORTER")
                {
                    // With Ctrl held and a selection present, the click belongs to
                    // multi-selection, so collection stands aside.
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        if (CurSelectedBuildings.Count > 0)
                        {
                            return false;
                        }
                    }

                    // Gathers the hovered transporter plus, with the grid brush on, each
                    // transporter under the grid pattern around the cursor, keeping only those
                    // whose pocket holds something.
                    List<Building> transporters = new List<Building>();
                    if (!HoverBuilding.First.PocketRef.IsEmpty())
                    {
                        transporters.Add(HoverBuilding.First);
                    }
                    if (Model.CurrentData.GridEnabled)
                    {
                        // GridTiles holds offsets for the active grid type; each offset is added
                        // to the cursor cell and checked with IsOnMap before indexing, since
                        // offsets near the edge can leave the map.
                        foreach (var tile in Helper.GridTiles[Model.CurrentData.GridType])
                        {
                            Vector3Int coordinate = Coordinate + tile;
                            if (Logic.IsOnMap(coordinate))
                            {
                                Building b = Map.CurLayer.Buildings[coordinate.x, coordinate.y];
                                if (b != null && b.Data.Id == "TRANSPORTER" && !b.PocketRef.IsEmpty())
                                {
                                    transporters.Add(b);
                                }
                            }
                        }
                    }

                    if (transporters.Count > 0)
                    {
                        // One sound per click, not one per transporter.
                        Sound.Play("ITEM_SOUND", SoundGroup.UI, looped: false);
                        foreach (var tb in transporters)
                        {
                            // PeekItem only reads; the pocket is cleared explicitly below.
                            var ireturn = tb.PocketRef.PeekItem();
                            if (ireturn != null)
                            {
                                if (ireturn.IsCatData())
                                {
                                    Model.CurrentData.CatsClicked++;
                                }
                                // Clearing the pocket, invalidating PrevSaveValid and nulling Item
                                // empty the transporter's state; the item's pooled view is then
                                // returned and its ItemObjects entry removed so no stale view
                                // stays mapped to it.
                                tb.PocketRef.Clear();
                                tb.PrevSaveValid = false;
                                ((Transporter)tb).Item = null;
                                if (Map.CurLayer.ItemObjects.ContainsKey(ireturn))
                                {
                                    if (Map.CurLayer.ItemObjects[ireturn] != null)
                                    {
                                        Logic.ReturnItemToPool(Map.CurLayer.ItemObjects[ireturn].gameObject);
                                    }
                                    Map.CurLayer.ItemObjects.Remove(ireturn);
                                }

                                Vector3 ireturnpos = Vector3.zero;
                                // Walks every tile of the transporter on the layer its z names,
                                // clearing any item lying there and returning its view to the
                                // pool, while summing the tile coordinates for the effect
                                // position.
                                foreach (var tile in tb.tiles)
                                {
                                    ireturnpos += tile;
                                    if (Map.MapLayers[tile.z].Items[tile.x, tile.y] != null && Map.MapLayers[tile.z].ItemObjects.ContainsKey(Map.MapLayers[tile.z].Items[tile.x, tile.y]))
                                    {
                                        if (Map.MapLayers[tile.z].ItemObjects[Map.MapLayers[tile.z].Items[tile.x, tile.y]] != null)
                                        {
                                            Logic.ReturnItemToPool(Map.MapLayers[tile.z].ItemObjects[Map.MapLayers[tile.z].Items[tile.x, tile.y]].gameObject);
                                        }
                                        Map.MapLayers[tile.z].ItemObjects.Remove(Map.MapLayers[tile.z].Items[tile.x, tile.y]);
                                    }
                                    Map.MapLayers[tile.z].Items[tile.x, tile.y] = null;

                                }

                                // Average of the tile coordinates, flattened to z 0: tiles (3,4,0)
                                // and (4,4,0) give (3.5,4,0).
                                ireturnpos /= tb.tiles.Length;
                                ireturnpos.z = 0;

                                // The view is stored at the building's anchor Coordinate and is
                                // cast to TRANSPORTER_ViewController to drop its lock display.
                                BuildingViewController bv = Map.CurLayer.BuildingsObjects[tb.Coordinate.x, tb.Coordinate.y];
                                if (bv != null)
                                {
                                    ((TRANSPORTER_ViewController)bv).DropLockStats();
                                }
                                // InterractedInLastTicks holds two buckets picked by tick parity,
                                // so tick 7 records into bucket 1 and tick 8 into bucket 0.
                                Model.InterractedInLastTicks[Model.CurrentData.Tick % 2].Add(new Vector3Int(tb.Coordinate.x, tb.Coordinate.y, tb.Coordinate.z));
                                Model.TotalInterractedTilesInTime++;
                                Vector3 ireturnpos2 = Logic.GetWorldPosition(tb.Coordinate);

                                // The destroy effect plays at the anchor's world position; the
                                // item effect uses the averaged tile position.
                                PlayDestroyFX(ireturnpos2);
                                PlayCustomItemFX(ireturn, ireturnpos, 1);
                            }
                        }
                        // Fired once after all transporters are handled, so pocket listeners
                        // refresh a single time.
                        Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();
                    }
                    // Returns true even when no transporter held anything, so a held left click on
                    // a transporter is consumed here.
                    return true;
                }
                else
                if (HoverBuilding.First.Data.Id == "STOCK" && !HoverBuilding.First.Blueprint && !statrtedCollectionWithItemOnMouse && Controller.DragNDropController.Source == null &&
                    !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl) &&
                    Input.GetMouseButton(0))
                {
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        if (CurSelectedBuildings.Count > 0)
                        {
                            return false;
                        }
                    }

                    // Stock collection needs the left button held with no drag source, no drag
                    // begun with an item and no Ctrl key, and removes per cell instead of emptying
                    // the building. PeekItem takes the cell because a stock spans many cells;
                    // RemoveItemsWithCoordinateToPocket returns how many items moved, which scales
                    // the item effect.
                    ItemData ireturn = ((Stock)HoverBuilding.First).PeekItem(Coordinate);
                    if (ireturn != null)
                    {
                        Sound.Play("ITEM_SOUND", SoundGroup.UI, looped: false);
                        int count = ((Stock)HoverBuilding.First).RemoveItemsWithCoordinateToPocket(Coordinate);
                        // If the view is not a STOCK_ViewController, the type pattern skips the
                        // visual update.
                        if (HoverBuilding.Second is STOCK_ViewController stockView)
                        {
                            stockView.RemoveItemInCoord(Coordinate);
                        }
                        Vector3 ireturnpos = Logic.GetWorldPosition(Coordinate);
                        
                        PlayDestroyFX(ireturnpos);
                        PlayCustomItemFX(ireturn, ireturnpos, count);
                    }

                    // With the grid on, the same removal repeats for each grid-offset cell that
                    // lies on the map and inside this stock's Points; cells outside the stock are
                    // ignored.
                    if (Model.CurrentData.GridEnabled)
                    {
                        Stock stock = (Stock)HoverBuilding.First;
                        foreach (var tile in Helper.GridTiles[Model.CurrentData.GridType])
                        {
                            Vector3Int coordinate = Coordinate + tile;
                            if (Logic.IsOnMap(coordinate))
                            {
                                if (stock.Points.Contains(coordinate))
                                {
                                    ireturn = stock.PeekItem(coordinate);
                                    if (ireturn != null)
                                    {
                                        Sound.Play("ITEM_SOUND", SoundGroup.UI, looped: false);
                                        int count = stock.RemoveItemsWithCoordinateToPocket(coordinate);
                                        if (HoverBuilding.Second is STOCK_ViewController stockView)
                                        {
                                            stockView.RemoveItemInCoord(coordinate);
                                        }
                                        Vector3 ireturnpos = Logic.GetWorldPosition(coordinate);

                                        PlayDestroyFX(ireturnpos);
                                        PlayCustomItemFX(ireturn, ireturnpos, count);
                                    }
                                }
                            }
                        }
                    }
                    return true;
                }
            }

            // Free items: with a building hovered, a right-button hold is left to other handlers;
            // with no building the item is selected and freeItem is read again at the cursor so it
            // reflects what remains on the cell.
            if (freeItem != null)
            {
                if (HoverBuilding.First != null)
                {
                    if (Input.GetMouseButton(1))
                    {
                        return false;
                    }
                }
                else
                {
                    SelectFreeItem(freeItem);
                    freeItem = Logic.GetFreeItem(Coordinate);
                }
                // A hovered building that is neither transporter nor stock also reaches here;
                // unless the right button is held, the input is consumed without selecting
                // anything.
                return true;
            }

        }
        return false;
    }

    /// <summary>
    /// Input handling while no brush is active. Checks run in priority order and the first
    /// returning true consumes the input: hotkeys on the hovered building, a click on an
    /// interactable, collection, a zeppelin click. Building selection and free-item highlighting
    /// still return false.
    /// </summary>
    bool CheckBrushEmpty()
    {
        // Area selection owns the mouse while it runs.
        if (SelectingArea)
        {
            return false;
        }

        if (HoverBuilding != null && HoverBuilding.First != null)
        {
            if (CheckHoveredBuildingR())
            {
                return true;
            }

            if (CheckHoveredBuildingF())
            {
                return true;
            }
        }

        // Interactable clicks fire only on the press frame and are skipped when Ctrl adds to an
        // existing selection.
        if (Input.GetMouseButtonDown(0) && CurrentData == null)
        {
            if (CurSelectedBuildings.Count == 0 || (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)))
            {
                if (CheckLeftClickHoveredInterractable())
                {
                    return true;
                }
            }
        }

        // Collection runs on every frame either button is held, so dragging over transporters or
        // stock cells keeps collecting.
        if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
        {
            if (CurrentData == null)
            {
                if (CheckLeftClickHoveredCollect())
                {
                    return true;
                }
            }
        }

        if (HoverZeppelin != null)
        {
            if (Input.GetMouseButtonDown(0))
            {
                Controller.ZeppelinSelected(HoverZeppelin.First);
                return true;
            }
        }

        // prevTryPushItemsToBuilding remembers the last building selected during this press, so a
        // held drag selects each building once as the cursor enters it, not every frame; it resets
        // on release or when nothing is hovered.
        if (HoverBuilding != null)
        {
            if (CurSelectedBuildings.Count == 0 || (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)))
            {
                if (!Input.GetMouseButton(0))
                {
                    prevTryPushItemsToBuilding = null;
                }

                // With a drag source active, the held left button selects each new building it
                // passes over.
                if (Controller.DragNDropController.Source != null)
                {
                    if (Input.GetMouseButton(0) && HoverBuilding.First != prevTryPushItemsToBuilding)
                    {
                        prevTryPushItemsToBuilding = HoverBuilding.First;
                        SelectBuilding(new Pair<Building, MouseState>(HoverBuilding.First, MouseState.Left));
                    }
                }
                else
                {
                    if (Input.GetMouseButtonDown(0))
                    {
                        prevTryPushItemsToBuilding = HoverBuilding.First;
                        SelectBuilding(new Pair<Building, MouseState>(HoverBuilding.First, MouseState.Left));
                    }
                    else if (Input.GetMouseButton(0))
                    {
                        if (HoverBuilding.First != prevTryPushItemsToBuilding)
                        {
                            prevTryPushItemsToBuilding = HoverBuilding.First;
                            SelectBuilding(new Pair<Building, MouseState>(HoverBuilding.First, MouseState.Left));
                        }
                    }
                    else if (Input.GetMouseButtonDown(1) &&
                        (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                    {
                        // Ctrl with a right press selects with MouseState.Right instead.
                        prevTryPushItemsToBuilding = HoverBuilding.First;
                        SelectBuilding(new Pair<Building, MouseState>(HoverBuilding.First, MouseState.Right));
                    }
                }
            }
        }
        else
        {
            prevTryPushItemsToBuilding = null;
        }

        // A free item with nothing else under the cursor is only highlighted, and only if its view
        // object exists.
        if (freeItem != null && HoverBuilding.First == null && HoverZeppelin == null)
        {
            if (Map.CurLayer.ItemObjects.ContainsKey(freeItem) && Map.CurLayer.ItemObjects[freeItem] != null)
            {
                TryHighlightFreeItem(Map.CurLayer.ItemObjects[freeItem].gameObject, freeItem);
            }
        }

        return false;
    }

    /// <summary>
    /// Ignored while the blueprint detail panel or character creation is open, and for brushes that
    /// are not rotatable.
    /// </summary>
    void CheckR()
    {
        if (Controller.BlueprintLibrary.gameObject.activeSelf && Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.CharacterCreation.gameObject.activeSelf)
        {
            return;
        }

        // Holding the left-rotate group while pressing right-rotate turns the other way. OnlyFlip
        // brushes step two quarters, so they alternate between two angles. Adding 4 before the
        // modulo keeps the value non-negative: from 0 a left turn gives 0-1+4=3, a flipped left
        // turn 0-2+4=2, and a right turn from 3 gives 4 % 4 = 0.
        if (Helper.CheckGroupPressedDown("KEYS_ROTATE_RIGHT") && CurrentData.Rotatable)
        {
            if (Helper.CheckGroupPressed("KEYS_ROTATE_LEFT"))
            {
                AngleState += CurrentData.OnlyFlip ? -2 : -1;
                AngleState += 4;
            }
            else
            {
                AngleState += CurrentData.OnlyFlip ? 2 : 1;
            }
            AngleState %= 4;

            RotateBrushToAngle(AngleState);
        }
    }

    /// <summary>
    /// Shown callers assign AngleState first. Connections are dropped before and drawn again after
    /// so they follow the new orientation; Dirty and DirtyRotate make the next BrushUpdate
    /// recompute locations and redraw.
    /// </summary>
    public void RotateBrushToAngle(int angle)
    {
        DropBrushConnections();
        Dirty = true;
        DirtyRotate = true;
        if (Brush != null)
        {
            Brush.ForceRedrawAfterRelocation();
            CreateHelpAreaForBrush();
        }
        DrawBrushConnections();
    }

    /// <summary>
    /// Same guards as CheckR; the half turn ignores OnlyFlip, so from 3 it gives 5 % 4 = 1.
    /// </summary>
    void CheckF()
    {
        if (Controller.BlueprintLibrary.gameObject.activeSelf && Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
        {
            return;
        }

        if (Controller.CharacterCreation.gameObject.activeSelf)
        {
            return;
        }

        if (Helper.CheckGroupPressedDown("KEYS_ROTATE_180") && CurrentData.Rotatable)
        {
            DropBrushConnections();
            AngleState += 2;
            AngleState %= 4;
            Dirty = true;
            DirtyRotate = true;
            if (Brush != null)
            {
                Brush.ForceRedrawAfterRelocation();
                CreateHelpAreaForBrush();
            }

            DrawBrushConnections();
        }
    }

    /// <summary>
    /// Uses LastCellCoordinate, which BrushUpdate sets whenever the cursor cell changes.
    /// </summary>
    public void UpdateBrushBuildOverBuilding()
    {
        Vector3Int c = LastCellCoordinate;
        UpdateBrushBuildOverBuilding(c);
    }

    /// <summary>
    /// Validates a brush that must sit on another building and sets isCorrectPlace, the brush
    /// colour and the help message.
    /// </summary>
    public void UpdateBrushBuildOverBuilding(Vector3Int c)
    {
        // Capacity guard outside tutorial, editor, blueprint and move-pipette modes; a
        // MaxMLCapacity of 0 turns it off. Example: current 90, brush 20, max 100 gives 110 > 100,
        // so placement is rejected and the brush colour is left unchanged.
        if (!Model.IsTutorial && !Model.IsEditor && !BlueprintBrush && !MovePipette &&
                CurrentData.MLCapacity > 0 && Model.CurrentData.MaxMLCapacity > 0 &&
                Model.CurrentData.CurMLCapacity + CurrentData.MLCapacity > Model.CurrentData.MaxMLCapacity)
        {
            Controller.ShowContextHelp("OVER_MAX_ML_CAPACITY");
            isCorrectPlace = false;
            return;
        }

        // Valid when the cell on the current depth holds a building whose Id occurs in the
        // PlaceOnTop string (a substring test) and whose anchor Coordinate is this cell, so a
        // multi-tile building accepts the brush only at its anchor.
        isCorrectPlace = Logic.IsOnMap(c) &&
            Map.MapLayers[Model.CurrentData.CurDepth].Buildings[c.x, c.y] != null && CurrentData.PlaceOnTop.Contains(Map.MapLayers[Model.CurrentData.CurDepth].Buildings[c.x, c.y].Data.Id)
            && Map.MapLayers[Model.CurrentData.CurDepth].Buildings[c.x, c.y].Coordinate == c;

        // A blueprint of the same building anchored here also counts, so the brush can go over its
        // own blueprint.
        if (!isCorrectPlace && Logic.IsOnMap(c))
        {
            Building trigger = Map.MapLayers[Model.CurrentData.CurDepth].Buildings[c.x, c.y];
            if (trigger != null)
            {
                if (trigger.Blueprint && this.CurrentData.Id == trigger.Data.Id && trigger.Coordinate == c)
                {
                    isCorrectPlace = true;
                }
            }
        }

        // No brush tile may cover the player's cell, except in the editor.
        foreach (Vector3Int t in Tiles)
        {
            if(t == Model.CurrentData.PlayerCell && !Model.IsEditor)
            {
                isCorrectPlace = false;
                break;
            }
        }
        Brush.SetColor(isCorrectPlace ? Color.white : Color.red);

        // Without a PlaceOnTop requirement only the area colour is set and the help message is
        // left as it is.
        if(string.IsNullOrEmpty(CurrentData.PlaceOnTop))
        {
            SetAreaColor(isCorrectPlace ? Logic.GetUIColor("FREE_AREA").AsNormalizedFloat() : Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat());
            return;
        }

        if (isCorrectPlace)
        {
            // MatchRotation snaps the brush to the angle of the building beneath it, going through
            // RotateBrushToAngle only when the angles differ.
            if(CurrentData.MatchRotation && AngleState != Map.MapLayers[Model.CurrentData.CurDepth].Buildings[c.x, c.y].Angle)
            {
                AngleState = Map.MapLayers[Model.CurrentData.CurDepth].Buildings[c.x, c.y].Angle;
                RotateBrushToAngle(AngleState);
            }
            Controller.HelpContextMessage.gameObject.SetActive(false);
        }
        else
        {
            Controller.HelpContextMessage.gameObject.SetActive(false);
            // An off-map tile wins as the message; otherwise the message depends on building type
            // and game mode, with the flag set when the cell's z differs from the current depth.
            foreach (Vector3Int t in Tiles)
            {
                if (!Logic.IsOnMap(t))
                {
                    Controller.ShowContextHelp("COORDINATE_OUT_OF_MAP");
                    return;
                }
            }

            if (CurrentData.Id == "TRADE_PORT")
            {
                Controller.ShowContextHelp("TRADE_PORT_PLACING_ERROR", (c.z != Model.CurrentData.CurDepth));
            }
            else if (!Model.CurrentData.TutorialDone || Model.IsEditor || Model.IsTutorial)
            {
                Controller.ShowContextHelp("RESOURCE_REQUIRED_FOR_PLACING", (c.z != Model.CurrentData.CurDepth));
            }
        }
        // The area stays the free colour on this path even after a failure; the brush colour
        // carries the verdict.
        SetAreaColor(Logic.GetUIColor("FREE_AREA").AsNormalizedFloat());
    }

    /// <summary>
    /// Redraws the brush at c and decides isCorrectPlace. Dirty is cleared first, so BrushUpdate
    /// redraws only when the cell changes or something sets Dirty again.
    /// </summary>
    public void UpdateDirtyBrush(Vector3Int c)
    {
        if (Brush == null)
        {
            return;
        }

        Brush.gameObject.SetActive(true);

        Dirty = false;

        // An empty PlaceOnTop means the brush needs free ground; the flag is reused later for the
        // transporters-only test.
        bool isAltCond = string.IsNullOrEmpty(CurrentData.PlaceOnTop);

        // Zeppelins go straight to the cell; other buildings go through PositionBuildingOnMap with
        // the computed Tiles, Inputs and Outputs.
        if (!CurrentData.IsZeppelin())
        {
            Logic.PositionBuildingOnMap(Brush, Tiles, Inputs, Outputs, AngleState);
        }
        else
        {
            Brush.transform.position = c;
        }

        Brush.SwitchMarkers(true);

        Brush.SetSortingOrder(13);

        Brush.Refresh();

        Brush.gameObject.SetActive(true);

        CreateHelpAreaForBrush();

        // Fertilizer starts invalid and red, and becomes valid only on a non-blueprint resource
        // building that can still grow and is not fertilized yet. Empty or non-resource cells hide
        // the help message; a blueprint returns without touching it.
        if(CurrentData.Type == "FERTILIZER")
        {
            isCorrectPlace = false;
            Brush.SetColor(Color.red);
            SetAreaColor(Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat());
            if (!Logic.IsOnMap(c))
            {
                Controller.ShowContextHelp("COORDINATE_OUT_OF_MAP");
                return;
            }

            Building b = (Map.MapLayers[Model.CurrentData.CurDepth].Buildings[c.x, c.y]);

            if (b == null)
            {
                Controller.HelpContextMessage.gameObject.SetActive(false);
                return;
            }

            if (!b.IsResource)
            {
                Controller.HelpContextMessage.gameObject.SetActive(false);
                return;
            }

            if (b.Blueprint)
            {
                return;
            }

            // The cast depends on the IsResource check just above.
            ResourceBuilding rb = ((ResourceBuilding)b);

            isCorrectPlace = !rb.CantGrow();
            isCorrectPlace = isCorrectPlace && !rb.Fertilized;

            if (rb.Fertilized)
            {
                Controller.ShowContextHelp("ALREADY_FERTILZIED");
            }
            else
            {
                Controller.HelpContextMessage.gameObject.SetActive(false);
            }

            Brush.SetColor(isCorrectPlace ? Color.white : Color.red);
            SetAreaColor(isCorrectPlace ? Logic.GetUIColor("FREE_AREA").AsNormalizedFloat() : Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat());
            return;
        }

        if (!CurrentData.IsZeppelin())
        {
            // Same capacity rule as UpdateBrushBuildOverBuilding, but here the brush and area are
            // also painted red.
            if (!Model.IsTutorial && !Model.IsEditor && !BlueprintBrush && CurrentData.MLCapacity > 0 && !MovePipette &&
                Model.CurrentData.MaxMLCapacity > 0 && Model.CurrentData.CurMLCapacity + CurrentData.MLCapacity > Model.CurrentData.MaxMLCapacity)
            {
                Controller.ShowContextHelp("OVER_MAX_ML_CAPACITY");
                Brush.SetColor(Color.red);
                SetAreaColor(Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat());
                isCorrectPlace = false;
                return;
            }

            if (isAltCond)
            {
                // Free ground is tried first. When that fails and the building is not
                // terraforming, ground holding only transporters or free tiles is accepted with a
                // yellow brush and warning area, and isCorrectPlace takes that result, so such
                // placement counts as valid.
                isCorrectPlace = IsEmptyPlace(Tiles, CurrentData, null, true);
                bool isFreePlace = isCorrectPlace;
                if (!isFreePlace && isAltCond && !CurrentData.IsTerraforming())
                {
                    isAltCond = IsOnlyTransportersOrFree(Tiles, CurrentData, true);
                    if (isFreePlace)
                    {
                        Brush.SetColor(Color.white);
                        SetAreaColor(Logic.GetUIColor("FREE_AREA").AsNormalizedFloat());
                    }
                    else
                    {
                        Brush.SetColor(isAltCond ? Color.yellow : Color.red);
                        if (isAltCond)
                        {
                            Controller.HelpContextMessage.gameObject.SetActive(false);
                        }

                        SetAreaColor(isAltCond ? Logic.GetUIColor("WARNING_AREA_TILE").AsNormalizedFloat() : Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat());
                        isCorrectPlace = isAltCond;
                    }
                }
                else
                {
                    Brush.SetColor(isCorrectPlace ? Color.white : Color.red);
                    SetAreaColor(isCorrectPlace ? Logic.GetUIColor("FREE_AREA").AsNormalizedFloat() : Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat());
                }


            }
            else
            {

                // Place-on-top brushes show a grid sprite in each area helper when the grid is on
                // and the building has a non-zero grid size.
                foreach (var g in areaHelpers)
                {
                    SpriteRenderer spriteRenderer = g.transform.GetChild(0).GetComponent<SpriteRenderer>();

                    if (Model.CurrentData.GridEnabled)
                    {
                        if (CurrentData.GridWidth == 0 || CurrentData.GridHeight == 0)
                        {
                            spriteRenderer.gameObject.SetActive(false);
                        }
                        else
                        {
                            spriteRenderer.sprite = Logic.GetGrid(CurrentData.GridWidth, CurrentData.GridHeight, Model.CurrentData.CurDepth);
                            // Dividing by the helper's lossyScale cancels its scale so the sprite
                            // keeps its own size. For odd angles the sprite turns 90 degrees and
                            // the axes swap: a lossyScale of (2,1) gives (0.5,1) unrotated but
                            // (1,0.5) rotated.
                            if (AngleState % 2 == 1)
                            {
                                spriteRenderer.transform.localScale = new Vector3(1 / g.transform.lossyScale.y, 1 / g.transform.lossyScale.x, 1);
                                spriteRenderer.transform.rotation = Quaternion.Euler(0, 0, 90);
                            }
                            else
                            {
                                spriteRenderer.transform.localScale = new Vector3(1 / g.transform.lossyScale.x, 1 / g.transform.lossyScale.y, 1);
                                spriteRenderer.transform.rotation = Quaternion.identity;
                            }
                            spriteRenderer.transform.localPosition = g.transform.localPosition;
                            // Hidden when GetGrid returns no sprite.
                            spriteRenderer.gameObject.SetActive(spriteRenderer.sprite != null);
                        }
                    }
                    else
                    {
                        spriteRenderer.gameObject.SetActive(false);
                    }

                }

                // Validates at LastCellCoordinate, which equals c when called from BrushUpdate.
                UpdateBrushBuildOverBuilding();

            }

            // Tile helpers refresh for both branches; zeppelin brushes skip this whole block.
            UpdateTilesHelpers();
        }

    }

    private void UpdateTransportersAroundPoint(Vector3Int point)
    {
    }

    /// <summary>
    /// Splits a straight horizontal or vertical move into unit steps, returning parallel lists of
    /// step starts and ends; a diagonal move or no move gives empty lists. Example: (2,5) to (5,5)
    /// gives three steps, (2,5)→(3,5), (3,5)→(4,5), (4,5)→(5,5), with z kept from prev.
    /// </summary>
    private Pair<List<Vector3Int>, List<Vector3Int>> InterpolatePrevToCutPoints(Vector3Int prev, Vector3Int cur)
    {
        Pair<List<Vector3Int>, List<Vector3Int>> result = new Pair<List<Vector3Int>, List<Vector3Int>>();
        result.First = new List<Vector3Int>();
        result.Second = new List<Vector3Int>();

        if (prev.x != cur.x && prev.y != cur.y)
        {
            return result;
        }

        int dX = cur.x - prev.x;
        int dY = cur.y - prev.y;

        int maxSteps = Mathf.Max(Math.Abs(dX), Math.Abs(dY));

        // Normalises each delta to -1, 0 or 1; the zero check avoids dividing by zero on the
        // unchanged axis.
        if (dX != 0)
        {
            dX /= Math.Abs(dX);
        }

        if (dY != 0)
        {
            dY /= Math.Abs(dY);
        }

        Vector3Int current = prev;
        Vector3Int next = prev;
        for (int i = 0; i < maxSteps; i++)
        {
            next.x += dX;
            next.y += dY;

            result.First.Add(current);
            result.Second.Add(next);

            current.x += dX;
            current.y += dY;
        }

        return result;
    }

    /// <summary>
    /// In transporter-drawing mode, turns each transporter on the path from
    /// prevBuildTransporterCoordinate to the cursor to face its next step, then refreshes the
    /// buildings around it. Off-map steps are skipped.
    /// </summary>
    private void UpdatePrevTransporterAngle()
    {
        if (prevBuildTransporterCoordinate != BuildCoordinate && Model.DrawTransporterMode)
        {
            Pair<List<Vector3Int>, List<Vector3Int>> interpolated = InterpolatePrevToCutPoints(prevBuildTransporterCoordinate, BuildCoordinate);

            for (int i = 0; i < interpolated.First.Count; ++i)
            {
                Vector3Int prevCoord = interpolated.First[i];
                Vector3Int curCoord = interpolated.Second[i];

                if (Logic.IsOnMap(prevCoord))
                {

                    Vector3Int diff = curCoord - prevCoord;
                    // Step direction to angle: +x is 0, -y is 1, -x is 2, and anything else, that
                    // is +y, is 3.
                    if (diff.x == 1)
                    {
                        AngleState = 0;
                    }
                    else if (diff.y == -1)
                    {
                        AngleState = 1;
                    }
                    else if (diff.x == -1)
                    {
                        AngleState = 2;
                    }
                    else
                    {
                        AngleState = 3;
                    }

                    Building trigger = Map.CurLayer.Buildings[prevCoord.x, prevCoord.y];
                    if (trigger != null)
                    {

                        // Locked transporters keep their angle; with a blueprint brush only
                        // blueprint transporters are turned.
                        if (!trigger.Locked && !trigger.LockedInEditor)
                        {
                            if(trigger.Data.Id == "TRANSPORTER")
                            {
                                if (BlueprintBrush && !trigger.Blueprint)
                                {
                                    continue;
                                }

                                trigger.Angle = AngleState;

                                // CalculateLocations fills the shared Outputs for this cell and
                                // angle, which is assigned to the transporter before
                                // DropOutputsParse runs on it; the brush's own Outputs are
                                // overwritten in the process.
                                CalculateLocations(prevCoord, AngleState, trigger.Data, false);

                                trigger.outputs = Outputs;
                                trigger.DropOutputsParse();
                            }
                        }
                    }

                    // Neighbours are refreshed for every on-map step, even when no transporter
                    // changed.
                    UpdateNextTransporterBuildingsAroundOrTerraformSensitiveAroundPoint(prevCoord, 3);
                }
            }

        }
    }

    /// <summary>
    /// Per-update brush driver; returns true only when CheckBrushEmpty consumed the input. A
    /// blueprint scheme brush bypasses it.
    /// </summary>
    public bool BrushUpdate(bool checkKeys = true)
    {
        if(BlueprintSchemeBrush != null)
        {
            return false;
        }
        // While forceApplyCursorTicks is positive the brush is only marked Dirty, so the redraw
        // happens on the first update after the count reaches zero.
        if(forceApplyCursorTicks > 0)
        {
            Dirty = true;
            return false;
        }
        // A cell change forces a full redraw, and processSeq is reset with it.
        bool fullDirty = (LastCellCoordinate != BuildCoordinate);
        if (fullDirty)
        {
            LastCellCoordinate = BuildCoordinate;
            processSeq = false;
        }

        // Without a brush a grid outline follows the cursor when the grid is on, and hover
        // priority is zeppelin, building, territory tooltip, then nothing.
        if (Brush == null && BlueprintSchemeBrush == null)
        {
            DefaultGridBrush.gameObject.SetActive(Model.CurrentData.GridEnabled);
            DefaultGridBrush.sprite = Logic.GetGrid(Model.CurrentData.GridType, Model.CurrentData.CurDepth);
            DefaultGridBrush.transform.position = Logic.WorldToCell(Camera.main.ScreenToWorldPoint(Input.mousePosition));
            if (HoverZeppelin != null)
            {
                TryHighlightZeppelin(HoverZeppelin.First, HoverZeppelin.Second, true);
            }
            else if (HoverBuilding != null && HoverBuilding.First != null)
            {
                TryHighlightBuilding(HoverBuilding.First, HoverBuilding.Second, true);
            }
            else if (Logic.IsOnMap(Coordinate) && Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0)
            {
                DropLastBuildingHighlight();
                ShowTerritoryTooltip(Model.CurrentData.Territories[Coordinate.x, Coordinate.y]);
            }
            else
            {
                DropLastBuildingHighlight();
                Controller.Tooltip.DisableTooltip();
            }

            return CheckBrushEmpty();
        }

        // With a brush, the building highlight is dropped over a territory or when nothing is
        // hovered; the hovered building is highlighted with false as the last argument, unlike the
        // brushless call.
        if (Logic.IsOnMap(Coordinate) && Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0)
        {
            DropLastBuildingHighlight();
        }
        else
        {
            if (HoverZeppelin == null)
            {
                if (HoverBuilding == null || HoverBuilding.First == null)
                {
                    DropLastBuildingHighlight();
                }
            }
        }
        DefaultGridBrush.gameObject.SetActive(false);

        if (HoverBuilding != null)
        {
            TryHighlightBuilding(HoverBuilding.First, HoverBuilding.Second, false);
        }

        if (checkKeys)
        {
            CheckR();
            CheckF();
        }

        // When only Dirty is set, locations are recomputed here for the unchanged cell; a rotation
        // from CheckR or CheckF takes this path.
        if (Dirty && !fullDirty)
        {
            CalculateLocations(LastCellCoordinate, AngleState, CurrentData, true);
        }

        if (fullDirty || Dirty)
        {
            UpdateDirtyBrush(BuildCoordinate);
        }
        return false;
    }

    /// <summary>
    /// Rotation keys for a blueprint scheme brush; returns true when a key was handled. The
    /// half-turn key and unshifted right-rotate both call Rotate(true) once, Shift with
    /// right-rotate calls Rotate(false), and placement is recomputed before the brush is rebuilt.
    /// </summary>
    private bool CheckBlueprintSchemeRotate()
    {
        if (Model == null)
        {
            return false;
        }
        if (Model.DestroyingScene)
        {
            return false;
        }

        if (BlueprintSchemeBrush == null)
        {
            return false;
        }
        if (Helper.CheckGroupPressedDown("KEYS_ROTATE_180"))
        {
            CurBlueprintScheme.Rotate(true);
            UpdateBlueprintSchemePlacing();
            BuildBlueprintBrush();
            return true;
        }
        if (Helper.CheckGroupPressedDown("KEYS_ROTATE_RIGHT"))
        {
            if(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                CurBlueprintScheme.Rotate(false);
            }
            else
            {
                CurBlueprintScheme.Rotate(true);
            }
            UpdateBlueprintSchemePlacing();
            BuildBlueprintBrush();
            return true;
        }
        return false;
    }

}
