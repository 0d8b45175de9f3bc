/*
 * Checks and carries out building placement on the map grid, both for a single-building brush and
 * for a blueprint scheme (a set of buildings stored with offsets from one origin). It also runs
 * the Ctrl-drag rectangle selection that turns placed buildings into blueprint entries. Each
 * frame, UpdateBlueprintSchemePlacing validates the whole scheme and records the result in
 * BlueprintSchemeCanBePlaced, which CheckBlueprintBrushBuildingPlace reads when the player clicks
 * or pastes. The methods share mutable fields, chiefly BuildCoordinate, AngleState, Tiles and
 * isCorrectPlace. Per-building checks overwrite these fields, so callers save the scheme origin
 * and rotation first and restore them afterwards. Selection state is kept in CurSelectedBuildings,
 * with matching helper sprites in SelectHelpAreas, and both are cleared together.
 */
using NumSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Validates one scheme entry against the map and tints it when it does not fit, returning the
    /// result and also leaving it in isCorrectPlace. It expects StartSchemeBuildCoord to hold the
    /// scheme origin, and it overwrites AngleState, BuildCoordinate and Tiles with the values for
    /// this entry.
    /// </summary>
    bool CheckPlaceForBuildingInBlueprintScheme(Building i)
    {
        AngleState = i.Angle;
        // The entry's stored coordinate is an offset from the scheme origin; for example, origin
        // (10,5,0) plus offset (2,1,0) gives anchor (12,6,·). The layer is then chosen separately.
        BuildCoordinate = StartSchemeBuildCoord + i.Coordinate;

        if (!CurBlueprintScheme.BothLayers)
        {
            BuildCoordinate.z = Model.CurrentData.CurDepth;
        }
        else
        {
            BuildCoordinate.z = i.Coordinate.z;
        }
        // CalculateLocations runs first, and the loop below then overwrites every Tiles slot with
        // the entry's stored tiles shifted by the origin, keeping each stored tile's own layer.
        CalculateLocations(BuildCoordinate, i.Angle, i.Data);

        for (int j = 0; j < Tiles.Length; j++)
        {
            Tiles[j] = i.tiles[j] + StartSchemeBuildCoord;
            Tiles[j].z = i.tiles[j].z;
        }

        // An empty PlaceOnTop means the entry stands on its own, so it only needs free tiles. A
        // non-empty value lists the building ids it may be placed over.
        if (string.IsNullOrEmpty(i.Data.PlaceOnTop))
        {
            bool flag = IsEmptyPlace(Tiles, i.Data, null, false);
            isCorrectPlace = flag;
            if (!flag)
            {
                // The warning tint is an even mix of red and the UI blueprint colour. For example,
                // a blueprint colour of (0, 0.5, 1) gives (0.5, 0.25, 0.5). The alpha is then
                // forced to 0.8, whatever the mix produced.
                Color blueprint_COLOR = Color.red / 2f + Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") / 2f;
                blueprint_COLOR.a = 0.8f;
                // BlueprintBrush is cleared only for the duration of SetColor and set back to
                // true, the value UpdateBlueprintSchemePlacing establishes before its checks.
                BlueprintBrush = false;
                BlueprintSchemeBrush.SetColor(i, blueprint_COLOR);
                BlueprintBrush = true;
            }
        }
        else
        {

            isCorrectPlace = true;
            // Every tile must lie on the map and on territory whose value is 0. The first tile
            // that fails shows its help text and stops the scan.
            foreach (Vector3Int o in Tiles)
            {
                if (!Logic.IsOnMap(o.x, o.y, o.z))
                {
                    Controller.ShowContextHelp("COORDINATE_OUT_OF_MAP");
                    isCorrectPlace = false;
                    break;
                }
                if (Model.CurrentData.Territories[o.x, o.y] != 0)
                {
                    Controller.ShowContextHelp("NOT_UNLOCKED_TERRITORY");
                    isCorrectPlace = false;
                    break;
                }
            }

            if (isCorrectPlace)
            {

                // Only the building at the entry's anchor cell is tested as the thing to place on
                // top of.
                Building building = Map.MapLayers[BuildCoordinate.z].Buildings[BuildCoordinate.x, BuildCoordinate.y];

                if (building == null)
                {
                    isCorrectPlace = false;
                }
                else
                {
                    // PlaceOnTop is a string, so this is a substring test of the existing
                    // building's id within it.
                    if (i.Data.PlaceOnTop.Contains(building.Data.Id))
                    {
                        // When the anchors coincide, the entry sits exactly over the target and
                        // passes. A different anchor is accepted only when the target has an even
                        // width or height and covers every tile of the entry.
                        if (building.Coordinate != BuildCoordinate)
                        {
                            if (building.Data.Width % 2 == 0 || building.Data.Height % 2 == 0)
                            {
                                // Despite its name, this flag becomes true as soon as one tile is
                                // empty or belongs to a different building. A true value means the
                                // entry is not fully over the target.
                                bool allHasOldSchemeBuilding = false;
                                foreach (Vector3Int t in Tiles)
                                {
                                    Building b = Map.MapLayers[BuildCoordinate.z].Buildings[t.x, t.y];
                                    if (b == null)
                                    {
                                        allHasOldSchemeBuilding = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (b != building)
                                        {
                                            allHasOldSchemeBuilding = true;
                                            break;
                                        }
                                    }
                                }

                                if (allHasOldSchemeBuilding)
                                {
                                    isCorrectPlace = false;
                                    Controller.ShowContextHelp("SHOULD_BE_PLACED_OVER_BUILDING", BuildCoordinate.z != Model.CurrentData.CurDepth);
                                }
                            }
                            else
                            {
                                isCorrectPlace = false;
                                Controller.ShowContextHelp("SHOULD_BE_PLACED_OVER_BUILDING", BuildCoordinate.z != Model.CurrentData.CurDepth);
                            }


                        }
                    }
                    else if (i.Data.Id != building.Data.Id || BuildCoordinate != building.Coordinate || !building.Blueprint)
                    {
                        isCorrectPlace = false;
                        Controller.ShowContextHelp("COLLISION_WITH_BUILDING", BuildCoordinate.z != Model.CurrentData.CurDepth);
                    }
                }
            }

            // This second pass only picks which help message to show for the failed entry. It
            // stops at the first tile that triggers a message, or keeps going past tiles that
            // pass.
            if (!isCorrectPlace)
            {
                Color blueprint_COLOR = Color.red / 2f + Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") / 2f;
                blueprint_COLOR.a = 0.8f;
                BlueprintBrush = false;
                BlueprintSchemeBrush.SetColor(i, blueprint_COLOR);
                BlueprintBrush = true;

                foreach (Vector3Int a in Tiles)
                {

                    // Each tile here is offset by BuildCoordinate again, and its layer is set the
                    // same way the anchor's layer was chosen.
                    Vector3Int z = a + BuildCoordinate;

                    if (!CurBlueprintScheme.BothLayers)
                    {
                        z.z = Model.CurrentData.CurDepth;
                    }
                    else
                    {
                        z.z = i.Coordinate.z;
                    }
                    if (!Logic.IsOnMap(z.x, z.y, z.z))
                    {
                        Controller.ShowContextHelp("COORDINATE_OUT_OF_MAP");
                        break;
                    }
                    if (Model.CurrentData.Territories[z.x, z.y] != 0)
                    {
                        Controller.ShowContextHelp("NOT_UNLOCKED_TERRITORY");
                        break;
                    }
                    Building building = Map.MapLayers[z.z].Buildings[z.x, z.y];
                    if (building == null)
                    {
                        Controller.ShowContextHelp("SHOULD_BE_PLACED_OVER_BUILDING", BuildCoordinate.z != Model.CurrentData.CurDepth);
                        break;
                    }
                    else
                    {
                        if (!i.Data.PlaceOnTop.Contains(building.Data.Id))
                        {
                            Controller.ShowContextHelp("COLLISION_WITH_BUILDING", BuildCoordinate.z != Model.CurrentData.CurDepth);
                            break;
                        }
                        else
                        {
                            if (BuildCoordinate != building.Coordinate)
                            {
                                if (building.Data.Width % 2 == 0 || building.Data.Height % 2 == 0)
                                {
                                    bool allHasOldSchemeBuilding = false;
                                    foreach (Vector3Int t in Tiles)
                                    {
                                        Building b = Map.MapLayers[BuildCoordinate.z].Buildings[t.x, t.y];
                                        if (b == null)
                                        {
                                            allHasOldSchemeBuilding = true;
                                            break;
                                        }
                                        else
                                        {
                                            if (b != building)
                                            {
                                                allHasOldSchemeBuilding = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (!allHasOldSchemeBuilding)
                                    {
                                        // The even-sized target covers every tile, so this tile
                                        // raises no message and the scan moves on to the next one.
                                        continue;
                                    }

                                    isCorrectPlace = false;
                                    Controller.ShowContextHelp("SHOULD_BE_PLACED_OVER_BUILDING", BuildCoordinate.z != Model.CurrentData.CurDepth);
                                    break;
                                }
                                else
                                {
                                    isCorrectPlace = false;
                                    Controller.ShowContextHelp("SHOULD_BE_PLACED_OVER_BUILDING", BuildCoordinate.z != Model.CurrentData.CurDepth);
                                    break;
                                }

                            }
                        }
                    }
                }
            }

        }
        return isCorrectPlace;
    }
    /// <summary>
    /// Re-validates the whole scheme at the cursor position and sets BlueprintSchemeCanBePlaced. It
    /// does nothing while the model is missing or the scene is being destroyed.
    /// </summary>
    void UpdateBlueprintSchemePlacing()
    {
        if (Model == null)
        {
            return;
        }

        if (Model.DestroyingScene)
        {
            return;
        }

        // A single-building brush takes precedence, so while one is active the scheme is reported
        // as not placeable.
        if (Brush != null)
        {
            BlueprintSchemeCanBePlaced = false;
            return;
        }
        if (BlueprintSchemeBrush == null)
        {
            BlueprintSchemeCanBePlaced = false;
            return;
        }
        BlueprintSchemeCanBePlaced = true;
        Controller.HelpContextMessage.gameObject.SetActive(false);
        // Colours are reset before the checks, so only entries that fail in this pass end up
        // tinted.
        BlueprintSchemeBrush.DropToDefaultColors();
        BlueprintBrush = true;

        // The cursor cell becomes the scheme origin, and the rotation is kept in a local copy.
        // Each entry check overwrites BuildCoordinate and AngleState, so both are restored after
        // the loop.
        StartSchemeBuildCoord = BuildCoordinate;
        int AngleState = this.AngleState;

        // The loop does not stop at the first failure, so every failing entry is checked and
        // tinted, and any single failure clears BlueprintSchemeCanBePlaced.
        foreach (Building i in CurBlueprintScheme.Buildings)
        {
            isCorrectPlace = CheckPlaceForBuildingInBlueprintScheme(i);

            if (!isCorrectPlace)
            {
                BlueprintSchemeCanBePlaced = false;
            }
        }

        if (BlueprintSchemeCanBePlaced)
        {
            Controller.HelpContextMessage.gameObject.SetActive(false);
        }
        this.AngleState = AngleState;
        // Restoring BuildCoordinate to the origin matters because CheckBlueprintBrushBuildingPlace
        // uses it as the base for every entry's target cell.
        BuildCoordinate = StartSchemeBuildCoord;
    }

    /// <summary>
    /// Places the current blueprint scheme when the player clicks or pastes, and returns true when
    /// a placement attempt was handled. It relies on BlueprintSchemeCanBePlaced having been set by
    /// UpdateBlueprintSchemePlacing.
    /// </summary>
    public bool CheckBlueprintBrushBuildingPlace()
    {
        if (Model == null)
        {
            return false;
        }

        if (Model.DestroyingScene)
        {
            return false;
        }
        if (Brush != null)
        {
            return false;
        }
        if (BlueprintSchemeBrush == null)
        {
            return false;
        }

        // A left click counts only when the UI is not being dragged. Ctrl together with the paste
        // key group also counts as a trigger, but only when there was no click and no UI drag.
        bool leftMouseButtonDown = Input.GetMouseButtonDown(0) && !Model.UIDragged;

        if (!leftMouseButtonDown && !Model.UIDragged)
        {
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                if (Helper.CheckGroupPressedDown("KEYS_PASTE"))
                {
                    leftMouseButtonDown = true;
                }
            }
        }
        if (!leftMouseButtonDown)
        {
            return false;
        }

        // When the scheme does not fully fit, only Ctrl plus a left click places anything, and it
        // places just the entries that pass. A Ctrl-paste without a click, or a plain click, plays
        // the fail sound and returns false.
        if (!BlueprintSchemeCanBePlaced)
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    bool placed = false;

                    // The origin is captured before the loop because each entry check overwrites
                    // BuildCoordinate.
                    Vector3Int startCoord = BuildCoordinate;
                    int placedCount = 0;

                    foreach (Building i in CurBlueprintScheme.Buildings)
                    {
                        isCorrectPlace = CheckPlaceForBuildingInBlueprintScheme(i);
                        if (isCorrectPlace)
                        {
                            PipetteCopyConfig = i;

                            Vector3Int k = startCoord + i.Coordinate;

                            if (!CurBlueprintScheme.BothLayers)
                            {
                                k.z = Model.CurrentData.CurDepth;
                            }
                            else
                            {
                                k.z = i.Coordinate.z;
                            }


                            Building building = Map.MapLayers[k.z].Buildings[k.x, k.y];
                            // An entry is built when its anchor is empty, holds a different id, or
                            // holds a blueprint. A finished building with the same id is left
                            // alone and is not counted.
                            if (building == null || building.Data.Id != i.Data.Id || building.Blueprint)
                            {
                                // PipetteCopyConfig and curCopyTilesFromBuilding are shared
                                // fields, assigned per entry right before Build. In this partial
                                // path PipetteCopyConfig is not cleared afterwards.
                                curCopyTilesFromBuilding = i;
                                Build(k, i.Angle, i.Data, true, false, true);
                                placedCount++;
                                placed = true;
                            }
                        }
                    }

                    // Only entries actually built count toward the threshold of 50 for the
                    // achievement.
                    if (placedCount >= 50)
                    {
                        Logic.UnlockAchievement("BLUEPRINT_HARD_ACH", false);
                    }


                    if (!placed)
                    {
                        Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, "");
                    }
                    else
                    {
                        // An analytics event is sent only for pre-made schemes, which are
                        // identified by a non-empty PreMadeId.
                        if (!string.IsNullOrEmpty(CurBlueprintScheme.PreMadeId))
                        {
                            var data = new Dictionary<string, object>();
                            data.Add("id", CurBlueprintScheme.PreMadeId);
                            Program.Amp.Event("blueprintSchemePlaced", data, null);
                        }
                    }


                    return true;
                }
            }
            Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, "");
            return false;
        }

        {
            {
                // The whole scheme fits, so every entry is built without a further check, using
                // the same skip rule for matching non-blueprint buildings.
                int placedCount = 0;
                foreach (Building i in CurBlueprintScheme.Buildings)
                {
                    PipetteCopyConfig = i;

                    Vector3Int k = BuildCoordinate + i.Coordinate;

                    if (!CurBlueprintScheme.BothLayers)
                    {
                        k.z = Model.CurrentData.CurDepth;

                    }
                    else
                    {
                        k.z = i.Coordinate.z;

                    }

                    Building building = Map.MapLayers[k.z].Buildings[k.x, k.y];
                    if (building == null || building.Data.Id != i.Data.Id || building.Blueprint)
                    {
                        placedCount++;
                        curCopyTilesFromBuilding = i;
                        Build(k, i.Angle, i.Data, true, false, true);
                    }
                }

                if (placedCount >= 50)
                {
                    Logic.UnlockAchievement("BLUEPRINT_HARD_ACH", false);
                }
                // In this path the event is sent even if every entry was skipped and placedCount
                // is 0.
                if (!string.IsNullOrEmpty(CurBlueprintScheme.PreMadeId))
                {
                    var data = new Dictionary<string, object>();
                    data.Add("id", CurBlueprintScheme.PreMadeId);
                    Program.Amp.Event("blueprintSchemePlaced", data, null);
                }

                PipetteCopyConfig = null;
            }

            return true;
        }
    }



    /// <summary>
    /// Handles placing one building from the current brush, and returns true only in frames where
    /// something was built. It is the single-building counterpart to
    /// CheckBlueprintBrushBuildingPlace and does nothing while a scheme brush is active.
    /// </summary>
    public bool CheckBuildingPlace()
    {
        bool result;
        if (Model == null)
        {
            result = false;
        }
        else if (Model.DestroyingScene)
        {
            result = false;
        }
        else if (Brush == null)
        {
            result = false;
        }
        else if (BlueprintSchemeBrush != null)
        {
            result = false;
        }
        else
        {
            if (Input.GetMouseButtonDown(0))
            {
                // mouseDown records the cell where the press started, and is reset to (-1,-1,-1)
                // on release.
                mouseDown = BuildCoordinate;
            }
            if (Input.GetMouseButtonUp(0))
            {
                mouseDown = Vector3Int.one * -1;
            }
            if (CurrentData == null)
            {
                ClearBrush();
                return false;
            }
            // Zeppelin and fertilizer brushes are never placed through this method.
            if (CurrentData.Type == "ZEPPELIN")
            {
                return false;
            }
            if (CurrentData.Type == "FERTILIZER")
            {
                return false;
            }
            // Outside the editor, and unless the brush is moving a building or is a blueprint
            // brush, the player must own a crafted copy of the building. If there is no stock, the
            // brush is cleared and may be replaced by the building's blueprint brush.
            if (!MovePipette && !BlueprintBrush && !Model.CurrentData.CraftedBuildings.ContainsKey(CurrentData.Id))
            {
                if (!Model.IsEditor)
                {
                    ClearBrush();
                    if (Logic.IsAutomaticBlueprintUse(CurrentData) && Logic.GetBlueprints().ContainsKey(CurrentData.Id))
                    {
                        // AngleState is saved around SetBuildBrush and reapplied with
                        // RotateBrushToAngle, so the replacement blueprint brush keeps the
                        // player's rotation.
                        int AngleState = this.AngleState;
                        Logic.SetBuildBrush("BLUEPRINT_" + CurrentData.Id);
                        this.AngleState = AngleState;
                        RotateBrushToAngle(this.AngleState);
                    }
                    else
                    {
                        Logic.SetBuildBrush(string.Empty);
                    }
                    return false;
                }
            }
            // This indexer is reached only when the key exists, because the check above already
            // returned for a missing key outside the editor, and this check excludes the editor.
            if (!MovePipette && !BlueprintBrush && !Model.IsEditor && Model.CurrentData.CraftedBuildings[CurrentData.Id] == 0)
            {
                ClearBrush();
                if (Logic.IsAutomaticBlueprintUse(CurrentData) && Logic.GetBlueprints().ContainsKey(CurrentData.Id))
                {
                    int AngleState = this.AngleState;
                    Logic.SetBuildBrush("BLUEPRINT_" + CurrentData.Id);
                    this.AngleState = AngleState;
                    RotateBrushToAngle(this.AngleState);
                }
                else
                {
                    Logic.SetBuildBrush(string.Empty);
                }
                return false;
            }
            // Placement happens every frame while the button is held, not only on the press, which
            // allows drag-building.
            bool flag2 = Input.GetMouseButton(0) && !Model.UIDragged;
            if (flag2 && CurrentData.Id == "TRANSPORTER")
            {
                UpdatePrevTransporterAngle();
                Dirty = true;
            }
            if (flag2 && isCorrectPlace)
            {
                if (CurrentData.Id == "TRANSPORTER")
                {
                    // Transporters are laid along the path from the previous transporter cell to
                    // the cursor. Second holds the cells to build, and it falls back to the cursor
                    // cell when the list is empty.
                    Pair<List<Vector3Int>, List<Vector3Int>> pair = InterpolatePrevToCutPoints(prevBuildTransporterCoordinate, BuildCoordinate);
                    if (pair.Second.Count == 0)
                    {
                        pair.Second.Add(BuildCoordinate);
                    }
                    for (int i = 0; i < pair.Second.Count; i++)
                    {
                        // Stock is checked again for each cell, because every build below can
                        // remove one crafted copy and the stock may run out partway along the
                        // path.
                        if (!MovePipette && ((!BlueprintBrush && !Model.IsEditor && !Model.CurrentData.CraftedBuildings.ContainsKey(CurrentData.Id)) ||
                            (!BlueprintBrush && !Model.IsEditor && Model.CurrentData.CraftedBuildings[CurrentData.Id] == 0)))
                        {
                            break;
                        }
                        CalculateLocations(pair.Second[i], AngleState, CurrentData);
                        if (IsOnlyTransportersOrFree(Tiles, CurrentData, false))
                        {
                            List<Building> list = new List<Building>();
                            foreach (Vector3Int vector3Int in Tiles)
                            {
                                // Distinct occupants of the footprint are collected, skipping the
                                // building being moved. With a blueprint brush, any finished
                                // (non-blueprint) occupant makes the method return false at once,
                                // even if earlier cells in this path were already built.
                                if (Map.MapLayers[vector3Int.z].Buildings[vector3Int.x, vector3Int.y] != null)
                                {
                                    if (!MovePipette || Map.MapLayers[vector3Int.z].Buildings[vector3Int.x, vector3Int.y] != moveBuilding)
                                    {
                                        if (BlueprintBrush && !Map.MapLayers[vector3Int.z].Buildings[vector3Int.x, vector3Int.y].Blueprint)
                                        {
                                            return false;
                                        }
                                        if (!list.Contains(Map.MapLayers[vector3Int.z].Buildings[vector3Int.x, vector3Int.y]))
                                        {
                                            list.Add(Map.MapLayers[vector3Int.z].Buildings[vector3Int.x, vector3Int.y]);
                                        }
                                    }
                                }
                            }
                            foreach (Building building in list)
                            {
                                // Occupants are destroyed unless the blueprint brush is over a
                                // same-id blueprint at the same angle. That blueprint is kept, and
                                // Build runs over it.
                                if (building.Data.Id != CurrentData.Id ||
                                    !BlueprintBrush ||
                                    !building.Blueprint || building.Angle != AngleState)
                                {
                                    DestroyBuilding(building, false, true, true, false, false, true);
                                }
                            }
                            Build(pair.Second[i], AngleState, CurrentData, true, false, false);
                            // A crafted copy is consumed only for a real placement: not a move,
                            // not a blueprint brush, and not a forced blueprint.
                            if (!MovePipette && !BlueprintBrush)
                            {
                                if (!WasForcedBlueprint)
                                {
                                    if (CurrentData != null)
                                    {
                                        Logic.RemoveCraftedBuilding(CurrentData.Id);
                                        onCraftedBuildingUpdatedInvoke = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (Input.GetMouseButtonDown(0))
                            {
                                // The fail sound here plays only on the press frame, and only when
                                // the footprint counts as empty under the relaxed check.
                                if (IsEmptyPlace(Tiles, CurrentData, null, true))
                                {
                                    Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, "");
                                }
                            }
                        }
                    }
                    ValidateBrush();
                    Dirty = true;
                    if (pair.Second.Count > 0)
                    {
                        return true;
                    }
                }
                else
                {
                    // Resources placed without moving use the grid branch further down, and
                    // everything else goes through this branch.
                    if (!CurrentData.IsResource() || MovePipette)
                    {
                        bool flag3 = string.IsNullOrEmpty(CurrentData.PlaceOnTop);
                        CalculateLocations(BuildCoordinate, AngleState, CurrentData);
                        if (flag3)
                        {
                            List<Building> list2 = new List<Building>();
                            // The footprint must be empty, or, for non-terraforming buildings,
                            // hold only transporters or free cells. In that case the occupants are
                            // collected so they can be replaced.
                            bool flag4 = IsEmptyPlace(Tiles, CurrentData, null, true);
                            if (!flag4 && !CurrentData.IsTerraforming())
                            {
                                flag4 = IsOnlyTransportersOrFree(Tiles, CurrentData, false);
                                if (flag4)
                                {
                                    foreach (Vector3Int vector3Int2 in Tiles)
                                    {
                                        if (Map.MapLayers[vector3Int2.z].Buildings[vector3Int2.x, vector3Int2.y] != null)
                                        {
                                            if (!MovePipette || Map.MapLayers[vector3Int2.z].Buildings[vector3Int2.x, vector3Int2.y] != moveBuilding)
                                            {
                                                if (!list2.Contains(Map.MapLayers[vector3Int2.z].Buildings[vector3Int2.x, vector3Int2.y]))
                                                {
                                                    list2.Add(Map.MapLayers[vector3Int2.z].Buildings[vector3Int2.x, vector3Int2.y]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (flag4)
                            {
                                foreach (Building building3 in list2)
                                {
                                    if (building3.Data.Id != CurrentData.Id ||
                                        !BlueprintBrush ||
                                        !building3.Blueprint || building3.Angle != AngleState)
                                    {
                                        DestroyBuilding(building3, false, true, true, false, false, true);
                                    }
                                }
                                // MovePipette is read before Build, so the stock decision uses its
                                // value from before the build, whatever Build does to it.
                                bool flg = MovePipette;
                                // This branch builds at LastCellCoordinate, while the footprint
                                // was computed from BuildCoordinate.
                                Build(LastCellCoordinate, AngleState, CurrentData, true, false, false);
                                if (!flg && !BlueprintBrush)
                                {
                                    if (!WasForcedBlueprint)
                                    {
                                        if (CurrentData != null)
                                        {
                                            Logic.RemoveCraftedBuilding(CurrentData.Id);
                                        }
                                        onCraftedBuildingUpdatedInvoke = true;
                                    }

                                }
                                ValidateBrush();
                                Dirty = true;
                                return true;
                            }
                            else
                            {
                                if (Input.GetMouseButtonDown(0))
                                {
                                    Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, "");
                                }
                            }
                        }
                        else
                        {
                            // Buildings with PlaceOnTop are validated by IsCorrectPosition and
                            // built without clearing any occupants.
                            if (IsCorrectPosition())
                            {
                                Build(LastCellCoordinate, AngleState, CurrentData, true, false, false);
                                if (!MovePipette && !BlueprintBrush)
                                {
                                    if (!WasForcedBlueprint)
                                    {
                                        Logic.RemoveCraftedBuilding(CurrentData.Id);
                                        onCraftedBuildingUpdatedInvoke = true;
                                    }
                                }
                                ValidateBrush();
                                Dirty = true;
                                return true;
                            }
                            if (Input.GetMouseButtonDown(0))
                            {
                                Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, "");
                            }
                        }
                    }
                    else
                    {
                        // A resource is placed on the cursor cell and, when the grid is enabled,
                        // also on every offset of the current grid type that is on the map and on
                        // territory 0.
                        List<Vector3Int> list3 = new List<Vector3Int>();
                        list3.Add(BuildCoordinate);
                        if (Model.CurrentData.GridEnabled)
                        {
                            foreach (Vector3Int vector3Int3 in Helper.GridTiles[Model.CurrentData.GridType])
                            {
                                Vector3Int vector3Int4 = BuildCoordinate + vector3Int3;
                                if (Logic.IsOnMap(vector3Int4.x, vector3Int4.y, vector3Int4.z) && Model.CurrentData.Territories[vector3Int4.x, vector3Int4.y] == 0)
                                {
                                    list3.Add(vector3Int4);
                                }
                            }
                        }
                        int num = 0;
                        foreach (Vector3Int vector3Int5 in list3)
                        {
                            // CurrentData is checked again on each pass because ValidateBrush runs
                            // after every build inside this loop.
                            if (CurrentData == null)
                            {
                                break;
                            }
                            CalculateLocations(vector3Int5, AngleState, CurrentData);
                            List<Building> list4 = new List<Building>();
                            bool flag5 = IsEmptyPlace(Tiles, CurrentData, null, true);
                            if (!flag5 && !CurrentData.IsTerraforming())
                            {
                                flag5 = IsOnlyTransportersOrFree(Tiles, CurrentData, false);
                                if (flag5)
                                {
                                    foreach (Vector3Int vector3Int6 in Tiles)
                                    {
                                        if (Map.MapLayers[vector3Int6.z].Buildings[vector3Int6.x, vector3Int6.y] != null)
                                        {
                                            if (!MovePipette || Map.MapLayers[vector3Int6.z].Buildings[vector3Int6.x, vector3Int6.y] != moveBuilding)
                                            {
                                                if (!list4.Contains(Map.MapLayers[vector3Int6.z].Buildings[vector3Int6.x, vector3Int6.y]))
                                                {
                                                    list4.Add(Map.MapLayers[vector3Int6.z].Buildings[vector3Int6.x, vector3Int6.y]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (flag5)
                            {
                                foreach (Building building5 in list4)
                                {
                                    if (building5.Data.Id != CurrentData.Id ||
                                        !BlueprintBrush ||
                                        !building5.Blueprint || building5.Angle != AngleState)
                                    {
                                        DestroyBuilding(building5, false, true, true, false, false, true);
                                    }
                                }
                                // num counts successful placements, so the fail sound plays on a
                                // press only when none of the grid cells accepted the resource.
                                num++;
                                bool flg = MovePipette;
                                Build(vector3Int5, AngleState, CurrentData, true, false, false);
                                if (!flg && !BlueprintBrush)
                                {
                                    if (!WasForcedBlueprint)
                                    {
                                        if (CurrentData != null)
                                        {
                                            Logic.RemoveCraftedBuilding(CurrentData.Id);
                                        }
                                        onCraftedBuildingUpdatedInvoke = true;
                                    }

                                }
                                ValidateBrush();
                                Dirty = true;
                            }
                        }
                        if (num == 0 && Input.GetMouseButtonDown(0))
                        {
                            Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, "");
                        }
                    }
                }
            }
            else
            {
                if (Input.GetMouseButtonDown(0))
                {
                    Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, "");
                }
            }
            // A held button that produced no build in this frame ends here with false.
            result = false;
        }
        return result;
    }

    /// <summary>
    /// OnGUI can run several times per frame, and it draws the selection rectangle computed by
    /// CheckAreaSelect only while a drag is active.
    /// </summary>
    void OnGUI()
    {
        if (SelectingArea)
        {
            DrawRectangle(selectingRect, 1, Color.black);
        }
    }
    /// <summary>
    /// Empties the selection and destroys every helper sprite. When nothing is selected it returns
    /// early and leaves SelectHelpAreas untouched.
    /// </summary>
    public void DropSelection()
    {
        if (CurSelectedBuildings.Count == 0)
        {
            return;
        }
        CurSelectedBuildings.Clear();
        foreach (var kp in SelectHelpAreas)
        {
            foreach (SpriteRenderer i in kp.Value)
            {
                if (i != null)
                {
                    Destroy(i.gameObject);
                }
            }
        }
        SelectHelpAreas.Clear();
    }
    /// <summary>
    /// Draws a translucent gray fill and then four frame strips, each frameWidth thick. For area
    /// (100,200,50,40) with width 1, the strips are (100,200,50,1), (100,239,50,1), (100,200,1,40)
    /// and (149,200,1,40). Two new 1x1 textures are created on every call.
    /// </summary>
    void DrawRectangle(Rect area, int frameWidth, Color color)
    {
        Texture2D tx = new Texture2D(1, 1);
        tx.SetPixel(0, 0, color);
        tx.Apply();
        Texture2D txback = new Texture2D(1, 1);
        Color txColor = Color.gray;
        txColor.a = 0.33f;
        txback.SetPixel(0, 0, txColor);
        txback.Apply();
        GUI.DrawTexture(area, txback);

        Rect r = area;
        r.height = frameWidth;
        GUI.DrawTexture(r, tx);
        r.y = area.yMax - frameWidth;
        GUI.DrawTexture(r, tx);
        r = area;
        r.width = frameWidth;
        GUI.DrawTexture(r, tx);
        r.x = area.xMax - frameWidth;
        GUI.DrawTexture(r, tx);
    }

    /// <summary>
    /// Drives the Ctrl-drag selection each frame, and returns true while a drag selection is in
    /// progress. A fishing or harvest drag, or a UI drag, cancels it.
    /// </summary>
    bool CheckAreaSelect()
    {
        if (wasFishingInThisDrag ||
            wasHarvestInThisDrag)
        {
            SelectingArea = false;
            return false;
        }

        if (Model.UIDragged)
        {
            SelectingArea = false;
            return false;
        }

        if (!SelectingArea)
        {
            // The dismantle key destroys only the selected buildings that are blueprints, then
            // clears the whole selection.
            if (Helper.CheckGroupPressedDown("KEYS_DISMANTLE"))
            {
                // The keys are copied into a new list first, because DestroyBuilding may change
                // the dictionary during the loop.
                foreach (var dict in new List<Building>(CurSelectedBuildings.Keys))
                {
                    if (dict.Blueprint)
                    {
                        DestroyBuilding(dict, false, false, true, false, false, false);
                    }
                }
                DropSelection();
                return false;
            }
            if (Input.GetMouseButtonDown(0))
            {
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    // Ctrl-clicking a hovered building toggles it. A selected building is removed
                    // together with its helper sprites. An unselected one is added only when a
                    // selection already exists; otherwise the click goes on to start an area drag.
                    if (HoverBuilding.First != null)
                    {
                        Building building = HoverBuilding.First;
                        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
                        if (CurSelectedBuildings.ContainsKey(building))
                        {
                            CurSelectedBuildings.Remove(building);
                            foreach (var kp in SelectHelpAreas[building])
                            {
                                Destroy(kp.gameObject);
                            }
                            SelectHelpAreas.Remove(building);
                            return true;
                        }
                        if (CurSelectedBuildings.Count > 0)
                        {
                            SelectBuildingToBluprint(building, CraftBlueprintBuildingFromBuilding(building), Model.CurrentData.CurDepth);
                            return true;
                        }
                    }
                }
            }
        }


        // When the button is released, a drag in progress is finished by selecting the buildings
        // inside the rectangle.
        if (!Input.GetMouseButton(0))
        {
            if (SelectingArea)
            {
                SelectBuildings();
            }
            SelectingArea = false;
            return false;
        }
        // A new drag never starts while a brush is active, a drag-and-drop source is set up, or
        // the cursor is over a selectable building.
        if (!SelectingArea)
        {
            if (Brush != null)
            {
                return false;
            }
            if (BlueprintSchemeBrush != null)
            {
                return false;
            }
            if (Controller.DragNDropController.SourceInited)
            {
                return false;
            }
            if (HoverBuilding != null && HoverBuilding.First != null)
            {
                if (Logic.IsSelecatble(HoverBuilding.First))
                {
                    return false;
                }
            }
        }
        if (Input.GetMouseButtonDown(0))
        {
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                Controller.Tooltip.DisableTooltip();
                startScreenSelectPos = Input.mousePosition;
                SelectingArea = true;
                DropLastBuildingHighlight();
            }
            else
            {
                // A left click without Ctrl clears the selection and does not start a drag.
                DropSelection();
                return false;
            }
        }

        Vector3 mouse = Input.mousePosition;
        float w = Math.Abs(mouse.x - startScreenSelectPos.x);
        float h = Math.Abs(mouse.y - startScreenSelectPos.y);
        float x = startScreenSelectPos.x;
        // GUI coordinates grow downward while Input.mousePosition grows upward, so the start row
        // is flipped against Screen.height.
        float y = Screen.height - startScreenSelectPos.y;

        selectingRect = new Rect();

        // The signs of width and height follow the drag direction. For example, on a screen 1080
        // high, a start of (100,100) and a mouse at (150,60) give w=50, h=40 and y=980. That falls
        // into the third case, Rect(100,980,50,40), which spans GUI rows 980 to 1020. Equal
        // coordinates fall to the last case.
        if (startScreenSelectPos.x < mouse.x && startScreenSelectPos.y < mouse.y)
        {
            selectingRect = new Rect(x, y, w, -h);
        }
        else if (startScreenSelectPos.x > mouse.x && startScreenSelectPos.y < mouse.y)
        {
            selectingRect = new Rect(x, y, -w, -h);
        }
        else if (startScreenSelectPos.x < mouse.x && startScreenSelectPos.y > mouse.y)
        {
            selectingRect = new Rect(x, y, w, h);
        }
        else
        {
            selectingRect = new Rect(x, y, -w, h);
        }

        return true;
    }

    /// <summary>
    /// Returns the building that stands for b in a blueprint selection. That is b itself when a
    /// blueprint exists for its id. For a resource, it is a newly created "SMALL_" variant at the
    /// same coordinate with the same tiles. Otherwise, and for null or dynamite, it returns null.
    /// </summary>
    public Building CraftBlueprintBuildingFromBuilding(Building b)
    {
        if (b == null)
        {
            return null;
        }
        if (b.IsDynamite())
        {
            return null;
        }
        if (Logic.GetBlueprints().ContainsKey(b.Data.Id))
        {
            return b;
        }
        if (b.IsResource)
        {
            ResourceBuilding rb = b as ResourceBuilding;
            // Resources for which CanNothing returns true are excluded from selection.
            if (rb.CanNothing())
            {
                return null;
            }
            ResourceData data = StaticData.ResourcesSources.Find(r => r.Id == "SMALL_" + rb.Data.Id);
            if (data != null)
            {
                Building s = Logic.GetBuildingFromBuildingData(data, 0, true, false);
                s.Init(data);
                s.Coordinate = rb.Coordinate;
                s.tiles = b.tiles;
                return s;
            }
        }
        return null;
    }
    /// <summary>
    /// Converts the screen rectangle to a start and end grid cell and scans every cell between them
    /// inclusively, on the start cell's layer.
    /// </summary>
    void SelectBuildings()
    {
        Pair<Vector3Int, Vector3Int> startEnd = StartEndPosFromSelectArea(selectingRect);
        if (startEnd == null)
        {
            return;
        }
        int z = startEnd.First.z;
        Dictionary<Building, Building> dictionary = new Dictionary<Building, Building>();
        for (int x = startEnd.First.x; x <= startEnd.Second.x; x++)
        {
            for (int y = startEnd.First.y; y <= startEnd.Second.y; y++)
            {
                Building building = Map.MapLayers[z].Buildings[x, y];
                Building building2 = CraftBlueprintBuildingFromBuilding(building);
                // The && stops the check before a null building reaches ContainsKey. The
                // dictionary holds each multi-tile building once, even though it appears in
                // several scanned cells.
                if (building2 != null && !dictionary.ContainsKey(building))
                {
                    dictionary.Add(building, building2);
                }
            }
        }
        foreach (var kp in dictionary)
        {
            // Buildings that are already selected are skipped, so a drag only adds to the
            // selection and never toggles.
            if (!CurSelectedBuildings.ContainsKey(kp.Key))
            {
                SelectBuildingToBluprint(kp.Key, kp.Value, z);
            }
        }
    }
}
