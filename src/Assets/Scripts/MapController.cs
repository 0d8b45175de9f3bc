/*
 * Runs the map's recurring simulation and manages the build brush with its placement helpers.
 * Ticks sets the session timers and snapshots, then runs Tick back to back until the scene is
 * being destroyed. LifeTick applies Game of Life rules to TURING_TREE buildings. It spreads the
 * neighbour counting over six ticks and applies all deaths and births together once the last slice
 * is done. ResetBrush builds the brush view and fills InputBioms and CurReceipts through
 * InitInputBioms. CreateHelpAreaForBrush and AddAreaUnderBuilding attach area, grid and tile
 * markers. ClearBrush tears them down and keeps the shared helpArea instance for reuse, which is
 * why areaHelpers, areaTileHelpers, helpArea, AngleState and Brush must stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using UnityEngine.EventSystems;

public partial class MapController : ActiveComponent
{
    private IEnumerator Ticks()
    {
        // The hydration and stretch timers count in scaled game time and fall due 1800 and 2700
        // seconds after ticking starts. The auto-save and save-start stamps use real time, which
        // Time.timeScale does not affect.
        Model.HydratedTimer = Time.time + 1800f;
        Model.StretchTimer = Time.time + 2700f;
        Model.AutoSaveTimer = Time.realtimeSinceStartup;
        // Only the first Tick runs with this flag set; the loop below clears it once that Tick has
        // finished.
        TickWithoutDelay = true;
        Model.SaveStarted = Time.realtimeSinceStartup;

        Model.OnDayNightChanged.Invoke(Logic.IsNight());

        // Setting the counter to 0 makes the next LifeTick allocate its arrays and rebuild the
        // checkpoint list from the trees now on the map.
        lifeCheckPoints.Clear();
        ticksSinceLastTreeInterraction = 0;
        Model.CurrentTickOrgValues.Clear();
        // Copies each trading organization's current value under its Id, so every organization in
        // StaticData needs an entry in TradingOrganizationsValue.
        foreach (TransactionsInPort tOrg in StaticData.TradingOrganizations)
        {
            Model.CurrentTickOrgValues.Add(tOrg.Id, Model.CurrentData.TradingOrganizationsValue[tOrg.Id]);
        }

        Controller.MapAndControls.UpdateCorners();
        Controller.MapAndControls.SetPlayerPoint();
        Controller.MapAndControls.UpdateZeppelinsAndPlayerPoints();
        Sound.WaitBetweenTracks = true;

        Controller.BigPauseOverlay.gameObject.SetActive(Model.Paused);

        // In the editor the coroutine stops here, so no Tick ever runs.
        if (!Model.IsEditor)
        {
            InitOptimization();

            // Forces one full collection after setup and before the first Tick.
            GC.Collect();

            // yield return on the nested coroutine waits for each Tick to finish before the next
            // starts, so DestroyingScene is only checked between ticks and a Tick already running
            // completes.
            while (true)
            {
                if (Model.DestroyingScene) yield break;
                yield return StartCoroutine(Tick());
                TickWithoutDelay = false;
            }
        }
    }

    public void InterractedWithTuringTree()
    {
        // Pauses LifeTick for 15 calls; after they count down, the next call reallocates the life
        // arrays, and the cleared checkpoint list forces a rebuild from the current trees.
        ticksSinceLastTreeInterraction = 15;
        lifeCheckPoints.Clear();
    }

    void LifeTick()
    {
        // Counts the pause down, e.g. after InterractedWithTuringTree the next 15 calls return
        // here and the 16th sees 0.
        if (ticksSinceLastTreeInterraction > 0)
        {
            ticksSinceLastTreeInterraction--;
            return;
        }
        // Decrementing to -1 makes this allocation run once per reset, on the call that finds the
        // counter at exactly 0.
        if (ticksSinceLastTreeInterraction == 0)
        {
            life = new bool[StaticData.Settings.Depth, Map.CurLayer.Width, Map.CurLayer.Height];              //Заполняем массивы (тут и ниже) только при первом запуске. В последствии они заполняются точечно в нужных местах
            checkedThisTick = new bool[StaticData.Settings.Depth, Map.CurLayer.Width, Map.CurLayer.Height];
            ticksSinceLastTreeInterraction--;
        }
        if (Model.CurrentData.HaveTuringTree == false)
        {
            lifeCheckPoints.Clear();
            return;
        }
        // The eight offsets of the surrounding cells on the same layer; z is 0, so neighbours
        // never cross depth.
        if (nearbyTree.Count == 0)
        {
            nearbyTree.Clear();
            nearbyTree.Add(new Vector3Int(1, 0, 0));
            nearbyTree.Add(new Vector3Int(0, -1, 0));
            nearbyTree.Add(new Vector3Int(-1, 0, 0));
            nearbyTree.Add(new Vector3Int(0, 1, 0));
            nearbyTree.Add(new Vector3Int(1, 1, 0));
            nearbyTree.Add(new Vector3Int(-1, -1, 0));
            nearbyTree.Add(new Vector3Int(1, -1, 0));
            nearbyTree.Add(new Vector3Int(-1, 1, 0));
        }

        // threads is a slice count, not OS threads: one generation's evaluation is spread over six
        // consecutive ticks, one slice per tick.
        int threads = 6;

        // A new checkpoint list is only built when Tick % 6 == 0, so each generation starts at
        // slice 0.
        if (lifeCheckPoints.Count == 0 && Model.CurrentData.Tick % threads != 0) return;

        int threadStartInd;
        int threadFinishInd;
        // Candidates are every tree cell that is not a blueprint, is on the map and has
        // Territories 0, plus each such neighbour of every tree; curTuringTrees counts every entry
        // in BuildingsDict["TURING_TREE"], blueprints included.
        if (lifeCheckPoints.Count == 0)
        {
            foreach (Building o in Model.CurrentData.BuildingsDict["TURING_TREE"])
            {
                if (!o.Blueprint && Logic.IsOnMap(o.Coordinate) && Model.CurrentData.Territories[o.Coordinate.x, o.Coordinate.y] == 0)
                    lifeCheckPoints.TryAdd(o.Coordinate);
                foreach (Vector3Int dp in nearbyTree)
                {
                    Vector3Int c = o.Coordinate + dp;
                    if (Logic.IsOnMap(c) && Model.CurrentData.Territories[c.x, c.y] == 0)
                        lifeCheckPoints.TryAdd(c);
                }
                curTuringTrees++;
            }
        }
        var curThreadNum = Model.CurrentData.Tick % threads;
        // With 20 checkpoints each slice gets 20 / 6 = 3 cells: slice 0 covers 0..2 and slice 4
        // covers 12..14. Slice 5 covers 15..17, plus the remainder 20 % 6 = 2, so it ends at index
        // 20 and covers 15..19.
        threadStartInd = lifeCheckPoints.Count / threads * curThreadNum;
        threadFinishInd = lifeCheckPoints.Count / threads * (curThreadNum + 1);
        if (curThreadNum == threads - 1)
        {
            threadFinishInd += lifeCheckPoints.Count % threads;
        }

        for (int ind = threadStartInd; ind < threadFinishInd; ind++)
        {
            int z = lifeCheckPoints[ind].z;
            int x = lifeCheckPoints[ind].x;
            int y = lifeCheckPoints[ind].y;
            // Only GROUND cells in territory 0 that are empty or hold a tree are evaluated; any
            // other cell keeps whatever life value it already had.
            if (Model.CurrentData.Bioms[z][x, y].Contains("GROUND") && Model.CurrentData.Territories[x, y] == 0)
            {
                if (Map.MapLayers[z].Buildings[x, y] == null || Map.MapLayers[z].Buildings[x, y].IsTuringTree())
                {
                    life[z, x, y] = false;
                    var cnt = 0;
                    foreach (Vector3Int dp in nearbyTree)
                    {
                        Vector3Int c = dp;
                        c.x += x;
                        c.y += y;
                        c.z = z;
                        // A neighbour counts only if it is on the map, in territory 0, on GROUND
                        // and holds a tree.
                        if (Logic.IsOnMap(c.x, c.y, c.z) && Model.CurrentData.Territories[c.x, c.y] == 0 &&
                            Model.CurrentData.Bioms[z][c.x, c.y].Contains("GROUND") &&
                            Map.MapLayers[z].Buildings[c.x, c.y] != null && Map.MapLayers[z].Buildings[c.x, c.y].IsTuringTree())
                        {
                            cnt++;
                        }
                    }
                    // Standard B3/S23: a tree with 2 or 3 tree neighbours survives, and an empty
                    // cell becomes alive only with exactly 3, e.g. an empty cell with 2 stays
                    // empty. Any other count dies.
                    if (cnt == 2 || cnt == 3)
                    {
                        if (Map.MapLayers[z].Buildings[x, y] == null)
                        {
                            life[z, x, y] = cnt == 3;
                        }
                        else
                        {
                            life[z, x, y] = true;
                        }
                    }
                    else
                    {
                        life[z, x, y] = false;
                    }
                }
            }
        }

        // Only the slice that reaches the end of the list falls through to apply changes. With
        // fewer than six checkpoints slices 0 to 4 are empty and slice 5 covers them all. An empty
        // list that was just rebuilt falls through at once and only refreshes HaveTuringTree.
        if (threadFinishInd != lifeCheckPoints.Count)
            return;

        // Each tree that is alive after a full generation gets Time incremented once. The first
        // one to reach exactly 100 unlocks the achievement and ends the scan; after that Time is
        // no longer counted.
        if (!Model.GlobalData.GainedAchievements.Contains("STABLE_EVOLUTION"))
        {
            for (int ind = 0; ind < lifeCheckPoints.Count; ind++)
            {
                int z = lifeCheckPoints[ind].z;
                int x = lifeCheckPoints[ind].x;
                int y = lifeCheckPoints[ind].y;

                if (Map.MapLayers[z].Buildings[x, y] != null && Map.MapLayers[z].Buildings[x, y].IsTuringTree() && life[z, x, y])
                {
                    Map.MapLayers[z].Buildings[x, y].Time++;
                    if (Map.MapLayers[z].Buildings[x, y].Time == 100)
                    {
                        Logic.UnlockAchievement("STABLE_EVOLUTION", false);
                        break;
                    }
                }
            }
        }

        // Deaths and births are applied only after every slice is evaluated, so all cells of a
        // generation are judged on the same previous state. Cells whose tree is destroyed here are
        // marked in checkedThisTick, and the birth pass skips them.
        for (int ind = 0; ind < lifeCheckPoints.Count; ind++)
        {
            int z = lifeCheckPoints[ind].z;
            int x = lifeCheckPoints[ind].x;
            int y = lifeCheckPoints[ind].y;

            checkedThisTick[z, x, y] = false;

            if (Map.MapLayers[z].Buildings[x, y] != null && Model.CurrentData.Territories[x, y] == 0 && Map.MapLayers[z].Buildings[x, y].IsTuringTree() && life[z, x, y] == false)
            {
                DestroyBuilding(Map.MapLayers[z].Buildings[x, y], true);
                curTuringTrees--;
                checkedThisTick[z, x, y] = true;
            }
        }

        // Each birth builds a tree and appends it and its neighbours to lifeCheckPoints, so the
        // next generation considers the area it has grown into.
        for (int ind = 0; ind < lifeCheckPoints.Count; ind++)
        {
            int z = lifeCheckPoints[ind].z;
            int x = lifeCheckPoints[ind].x;
            int y = lifeCheckPoints[ind].y;
            if (!checkedThisTick[z, x, y] && Map.MapLayers[z].Buildings[x, y] == null && Model.CurrentData.Territories[x, y] == 0 && life[z, x, y] == true)
            {
                Vector3Int c = new Vector3Int(x, y, z);
                Model.CurrentData.TuringTreesGenerated++;
                // Exact equality unlocks the achievement when the 1000th generated tree is built.
                if (Model.CurrentData.TuringTreesGenerated == 1000)
                {
                    Logic.UnlockAchievement("TURING_TREES_GENERATED", false);
                }
                Build(c, 0, Logic.GetCraftableObject("TURING_TREE"), false);
                curTuringTrees++;
                lifeCheckPoints.TryAdd(c);
                foreach (Vector3Int dp in nearbyTree)
                {
                    Vector3Int c1 = c + dp;
                    if (Logic.IsOnMap(c1) && Model.CurrentData.Territories[c1.x, c1.y] == 0)
                        lifeCheckPoints.TryAdd(c1);
                }
            }
        }

        // When no trees remain this becomes false, and the next LifeTick clears the checkpoints
        // and returns early.
        Model.CurrentData.HaveTuringTree = curTuringTrees > 0;
    }

    /// <summary>
    /// For each receipt, OutProduct becomes that receipt's first output key, so the last receipt's
    /// output is kept. Each input that is not an item adds bioms: a biom Id adds itself, and a
    /// collect-biom adds all its weight keys. Otherwise the input must be a resource source or a
    /// building Id, and every biom not in its IllegalBioms is added; a null or empty list adds all
    /// bioms.
    /// </summary>
    void InitInputBioms(List<Receipt> receipts)
    {
        if (receipts != null)
        {
            foreach (Receipt r in receipts)
            {
                foreach (KeyValuePair<string, int> op in r.Output)
                {
                    OutProduct = op.Key;
                    break;
                }

                foreach (KeyValuePair<string, int> kvp in r.Input)
                {
                    if (StaticData.Items.Find(it => it.Id == kvp.Key) == null)   //работает только для рецептов, в которых нет итемов
                    {
                        Biom biom = StaticData.Bioms.Find(it => it.Id == kvp.Key);
                        if (biom != null)
                        {
                            InputBioms.Add(kvp.Key);
                            continue;
                        }
                        CollectBiom collectBiom = StaticData.CollectBioms.Find(it => it.Id == kvp.Key);
                        if (collectBiom != null)
                        {
                            foreach (KeyValuePair<string, float> kvp2 in collectBiom.Weights)
                            {
                                InputBioms.Add(kvp2.Key);
                            }
                            continue;
                        }
                        ResourceData resourceSource = StaticData.ResourcesSources.Find(it => it.Id == kvp.Key);
                        List<string> illegalBioms = null;
                        if (resourceSource != null)
                        {
                            illegalBioms = resourceSource.IllegalBioms;
                        }
                        else
                        {
                            // Requires the Id to exist in StaticData.Buildings when it is not a
                            // resource source, since Find's result is used directly.
                            illegalBioms = StaticData.Buildings.Find(it => it.Id == kvp.Key).IllegalBioms;
                        }
                        foreach (Biom b in StaticData.Bioms)
                        {
                            if (illegalBioms == null || illegalBioms.Count == 0 || !illegalBioms.Contains(b.Id))
                            {
                                InputBioms.Add(b.Id);
                            }
                        }
                    }
                }
            }
        }
    }

    public void ResetBrush()
    {
        // With no selected building the brush is only cleared and nothing is rebuilt.
        if (CurrentData == null)
        {
            ClearBrush();
            return;
        }
        if (Brush != null)
        {
            ClearBrush();
        }

        // Restores the blueprint flag from its buffer, because ClearBrush resets BlueprintBrush to
        // false.
        BlueprintBrush = BlueprintBrushBuf;
        AngleState = 0;
        // The scene view is created for every depth, and only the view for the current depth
        // becomes the brush.
        Brush = Logic.CreateBuildingSceneView(CurrentData, true, -1, true)[Model.CurrentData.CurDepth];
        Brush.AssociateWithBuilding(null);
        Brush.ForceRedraw();
        if (Brush == null)
        {
            return;
        }
        Brush.Highlight(false, BuildCoordinate);
        Brush.SetColor(Color.white);

        // Every building type except ZEPPELIN draws its brush sprites on the "Brush" sorting
        // layer, 5 orders above their own order.
        if (CurrentData.Type != "ZEPPELIN")
        {
            foreach (var sprite in Brush.GetComponentsInChildren<SpriteRenderer>())
            {
                sprite.sortingOrder += 5;
                sprite.sortingLayerName = "Brush";
            }
        }

        InputBioms.Clear();
        List<Receipt> recieptsById = null;
        if (CurrentData.WorkLogics != null && CurrentData.WorkLogics.Count > 0)
        {
            // A building that is not placed on top of anything and has exactly two work logics
            // uses the logic for the current depth (index 0 or 1); every other building uses the
            // first.
            if (string.IsNullOrEmpty(CurrentData.PlaceOnTop) && CurrentData.WorkLogics.Count == 2)
            {
                recieptsById = Logic.GetRecieptsByID(CurrentData.WorkLogics[Model.CurrentData.CurDepth]);
                InitInputBioms(recieptsById);
            }
            else
            {
                recieptsById = Logic.GetRecieptsByID(CurrentData.WorkLogics[0]);
                InitInputBioms(recieptsById);
            }
        }
        // CurReceipts stays null when the building has no work logics.
        CurReceipts = recieptsById;

        // The brush starts hidden, and Dirty marks it for the next update.
        Brush.gameObject.SetActive(false);

        Dirty = true;
    }

    private void CreateRotateHelp()
    {
        if (CurrentData.Rotatable)
        {
            if (RotateBrushHelp != null)
            {
                Destroy(RotateBrushHelp);
            }
            // Starting from -int.MaxValue lets any tile coordinate replace the start value.
            Vector3 targetPosition = Vector3.one * -int.MaxValue;
            targetPosition.z = 0f;
            foreach (Vector3Int t in Tiles)
            {
                if (t.x > targetPosition.x)
                {
                    targetPosition.x = t.x;
                } // need to find the upper-right vertex of the sprite
                if (t.y > targetPosition.y)
                {
                    targetPosition.y = t.y;
                }
            }
            // E.g. tiles (3,4), (4,4) and (4,5) give a maximum of (4,5) and a marker at (4.5,5.5).
            targetPosition.x += 0.5f; // offset to the top-right corner of the grounds's tile
            targetPosition.y += 0.5f;

            GameObject helper = new GameObject("R_HELP");
            // Parenting to the brush makes the marker follow it; the position is then set in world
            // space.
            helper.transform.SetParent(Brush.transform);
            helper.transform.position = targetPosition;
            SpriteRenderer indicator = helper.AddComponent<SpriteRenderer>();
            indicator.sprite = Logic.GetSprite("Markers/R");
            indicator.sortingLayerName = "Brush";
            indicator.sortingOrder = 16;

            RotateBrushHelp = helper;
        }
    }

    /// <summary>
    /// Show help area around the brush.
    /// </summary>
    private void CreateHelpAreaForBrush()
    {
        // Zeppelins get no helpers at all, not even the rotate marker.
        if (CurrentData.IsZeppelin()) return;

        CreateRotateHelp();

        // Old helpers are only removed for buildings that are not placed on top. For placed-on-top
        // buildings, existing overlays are kept, and the branch below only creates them when none
        // exist yet.
        if (areaHelpers.Count > 0 && string.IsNullOrEmpty(CurrentData.PlaceOnTop))
        {            
            foreach (GameObject temp_help in areaHelpers)
            {
                if (temp_help.transform == helpArea)
                {
                    //Don't delete the original area helper (to reuse it later)
                    helpArea.SetParent(null);
                    helpArea.gameObject.SetActive(false);
                    continue;
                }

                DestroyImmediate(temp_help.gameObject);
            }
            areaHelpers.Clear();

            //Destroy tile markers
            foreach (SpriteRenderer spr in areaTileHelpers)
            {
                DestroyImmediate(spr.gameObject);
            }
            areaTileHelpers.Clear();
        }

        // PlaceOnTop is matched with string Contains. Every existing building of each matching
        // type that has a scene object gets its own new area (ignoreHelpArea is true), so the
        // shared helpArea is not moved.
        if (CurrentData.PlaceOnTop != null && CurrentData.PlaceOnTop.Length > 0 && areaHelpers.Count == 0)
        {
            foreach (string s in Model.SmthCanBePlacedOver)
            {
                if (CurrentData.PlaceOnTop.Contains(s))
                {
                    foreach (Building b in Model.CurrentData.BuildingsDict[s])
                    {
                        BuildingViewController obj = Map.MapLayers[b.Coordinate.z].BuildingsObjects[b.Coordinate.x, b.Coordinate.y];
                        if (obj != null)
                        {
                            AddAreaUnderBuilding(obj.gameObject, true);
                        }
                    }
                }
            }
        }
        else
        {
            // Manipulators reuse the shared helpArea, centred on the brush at half size; dividing
            // by the brush's x scale cancels the parent's scale.
            if (CurrentData.Id.Contains("MANIPULATOR"))
            {
                Transform graphic = Brush.gameObject.transform.Find("Sprite");
                if (graphic == null)
                {
                    foreach (RectTransform rt in Brush.GetComponentsInChildren<RectTransform>())
                    {
                        if (rt.gameObject.name == "Sprite")
                        {
                            graphic = rt.transform;
                            break;
                        }
                    }
                }
                RectTransform graphicRect = graphic.GetComponent<RectTransform>();
                if (helpArea == null)
                {
                    helpArea = Logic.InstantiatePrefab("Markers/Area").transform;
                }
                Transform area = helpArea;
                area.transform.SetParent(Brush.transform);
                area.transform.SetAsFirstSibling();
                area.transform.localPosition = Vector3.zero;
                areaHelpers.Add(area.gameObject);
                area.transform.localScale = new Vector3(0.5f, 0.5f, 1f) / Brush.transform.localScale.x;
                SpriteRenderer helpAreaGrid = area.transform.GetChild(0).GetComponent<SpriteRenderer>();
                if (Model.CurrentData.GridEnabled)
                {
                    if (CurrentData.GridWidth == 0 || CurrentData.GridHeight == 0)
                    {
                        helpAreaGrid.gameObject.SetActive(false);
                    }
                    else
                    {
                        helpAreaGrid.sprite = Logic.GetGrid(CurrentData.GridWidth, CurrentData.GridHeight, Model.CurrentData.CurDepth);
                        // Dividing by lossyScale draws the grid at world scale 1. On odd
                        // AngleState (90° or 270° turns) the axes swap and the grid is turned 90°.
                        if (AngleState % 2 == 1)
                        {
                            helpAreaGrid.transform.localScale = new Vector3(1 / area.transform.lossyScale.y, 1 / area.transform.lossyScale.x, 1);
                            helpAreaGrid.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
                        }
                        else
                        {
                            helpAreaGrid.transform.localScale = new Vector3(1 / area.transform.lossyScale.x, 1 / area.transform.lossyScale.y, 1);
                            helpAreaGrid.transform.rotation = Quaternion.identity;
                        }
                        helpAreaGrid.transform.localPosition = area.transform.localPosition;
                        helpAreaGrid.gameObject.SetActive(helpAreaGrid.sprite != null);
                    }
                }
                else
                {
                    helpAreaGrid.gameObject.SetActive(false);
                }
                area.gameObject.SetActive(true);
            }
            else
            {
                // All other brushes that are not placed on top get the shared area through
                // AddAreaUnderBuilding.
                if (string.IsNullOrEmpty(CurrentData.PlaceOnTop))
                {
                    AddAreaUnderBuilding(Brush.gameObject);
                }
            }
        }
    }

    public void AddAreaUnderBuilding(GameObject building, bool ignoreHelpArea = false)
    {
        // Looks for a direct child named "Sprite", then for any RectTransform descendant with that
        // name, and finally falls back to the building itself.
        Transform graphic = building.gameObject.transform.Find("Sprite");
        if (graphic == null)
        {
            foreach (RectTransform rt in building.GetComponentsInChildren<RectTransform>())
            {
                if (rt.gameObject.name == "Sprite")
                {
                    graphic = rt.transform;
                    break;
                }
            }
        }
        if (graphic == null)
        {
            graphic = building.gameObject.transform;
        }
        RectTransform graphicRect = graphic.GetComponent<RectTransform>();
        if (helpArea == null)
        {
            helpArea = Logic.InstantiatePrefab("Markers/Area").transform;
        }
        Transform newarea = helpArea;
        // Overlays on existing buildings each get a new instance; otherwise the single helpArea is
        // moved under this building.
        if (ignoreHelpArea)
        {
            newarea = Logic.InstantiatePrefab("Markers/Area").transform;
        }

        newarea.transform.SetParent(building.transform);
        newarea.transform.SetAsFirstSibling();
        newarea.transform.localPosition = Vector3.zero;

        SpriteRenderer original = graphicRect.GetComponent<SpriteRenderer>();
        SpriteRenderer newAreaSP = newarea.transform.GetChild(1).GetComponent<SpriteRenderer>();
        // If either sprite is missing, the area stays parented here but is not scaled, activated
        // or added to areaHelpers.
        if (original.sprite == null || newAreaSP.sprite == null) return;

        // Scales the area to match the building sprite, e.g. a 256 px wide building sprite over a
        // 128 px area sprite gives xScale 2. The result is divided by the building's x scale to
        // cancel the parent's scale.
        var xScale = original.sprite.rect.width / newAreaSP.sprite.rect.width;
        var yScale = original.sprite.rect.height / newAreaSP.sprite.rect.height;
        newarea.transform.localScale = new Vector3(graphicRect.transform.localScale.x * xScale, graphicRect.transform.localScale.y * yScale, 1) / building.transform.localScale.x;

        // The offset is half the gap between visual size and footprint, taken from the brush's
        // CurrentData even when an existing building is passed. E.g. VisualWidth 4 and Width 2
        // give 1, which AngleState 0 or 1 negates to -1.
        float gridSize = CurrentData.VisualWidth - CurrentData.Width;
        float curTarget = CurrentData.VisualHeight - CurrentData.Height;
        gridSize = gridSize / 2f;
        curTarget = curTarget / 2f;
        if (AngleState < 2)
        {
            gridSize *= -1;
            curTarget *= -1;
        }
        var tempTrans = (RectTransform)newAreaSP.transform.GetComponent<RectTransform>();
        tempTrans.sizeDelta = new Vector2(graphicRect.rect.width, graphicRect.rect.height);

        // Odd angles swap the axes, and the width term moves y with its sign flipped.
        if (AngleState % 2 == 0)
        {
            newarea.transform.localPosition = new Vector3(gridSize, curTarget, 0);
        }
        else
        {
            newarea.transform.localPosition = new Vector3(curTarget, -gridSize, 0);
        }

        SpriteRenderer helpAreaGrid = newarea.transform.GetChild(0).GetComponent<SpriteRenderer>();
        if (Model.CurrentData.GridEnabled)
        {
            if (CurrentData.GridWidth == 0 || CurrentData.GridHeight == 0)
            {
                helpAreaGrid.gameObject.SetActive(false);
            }
            else
            {
                // Resources use the map-wide GridType grid instead of their own size.
                if (CurrentData.IsResource())
                {
                    helpAreaGrid.sprite = Logic.GetGrid(Model.CurrentData.GridType, Model.CurrentData.CurDepth);
                }
                else
                {
                    helpAreaGrid.sprite = Logic.GetGrid(CurrentData.GridWidth, CurrentData.GridHeight, Model.CurrentData.CurDepth);
                }
                if (AngleState % 2 == 1)
                {
                    helpAreaGrid.transform.localScale = new Vector3(1 / newarea.transform.lossyScale.y, 1 / newarea.transform.lossyScale.x, 1);
                    helpAreaGrid.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
                }
                else
                {
                    helpAreaGrid.transform.localScale = new Vector3(1 / newarea.transform.lossyScale.x, 1 / newarea.transform.lossyScale.y, 1);
                    helpAreaGrid.transform.rotation = Quaternion.identity;
                }
                helpAreaGrid.transform.localPosition = newarea.transform.localPosition;
                helpAreaGrid.gameObject.SetActive(helpAreaGrid.sprite != null);
            }
        }
        else
        {
            helpAreaGrid.gameObject.SetActive(false);
        }
        newarea.gameObject.SetActive(true);

        // The parent of the area sprite is newarea itself, so the shared helpArea is recorded
        // here, which ClearBrush recognizes and keeps.
        areaHelpers.Add(tempTrans.transform.parent.gameObject);

        // Multi-tile brushes that are not placed on top get one marker per footprint tile on the
        // current depth, placed at that tile's world position.
        if (string.IsNullOrEmpty(CurrentData.PlaceOnTop) && Tiles.Length > 1)
        {
            //Not optimal, but it works and we are not going to create hundreds of building at a time ¯\_(ツ)_/¯ (perfomance)
            foreach (Vector3Int tile in Tiles)
            {
                if (tile.z == Model.CurrentData.CurDepth)
                {
                    GameObject temp_obj = new GameObject(tile.ToString());
                    temp_obj.gameObject.SetActive(false);
                    temp_obj.transform.SetParent(building.transform);
                    temp_obj.transform.position = Logic.GetWorldPosition(tile);
                    SpriteRenderer temp_rend = temp_obj.AddComponent<SpriteRenderer>();
                    temp_rend.sprite = Logic.GetSprite("Markers/TILE");
                    temp_rend.color = Logic.GetUIColor("NOT_FREE_AREA_TILE").AsNormalizedFloat();
                    temp_rend.sortingLayerName = "Brush";
                    temp_rend.sortingOrder = 35;    //Looks like it should be made more high level. Currently it is a little lower than the building it self
                    areaTileHelpers.Add(temp_rend);
                    temp_obj.gameObject.SetActive(true);                    
                }
            }
        }
    }

    public void UpdateBrushDepth()      //Changes only visiblity. Doesn't create and new buildings
    {
        // AllowedDepth is a string checked with Contains for the depth digit, e.g. "0,1". At depth
        // 1 such a building also needs its Id in BothDepthAvialable; otherwise the brush is
        // dropped by selecting an empty brush.
        if (Brush == null) return;

        if (!CurrentData.AllowedDepth.Contains(Model.CurrentData.CurDepth.ToString()))
        {
            Logic.SetBuildBrush(string.Empty);
            return;
        }
        else
        {
            if (Model.CurrentData.CurDepth == 1 && CurrentData.AllowedDepth == "0,1" && !Model.CurrentData.BothDepthAvialable.Contains(CurrentData.Id))
            {
                Logic.SetBuildBrush(string.Empty);
                return;
            }
        }

        // Moves the brush under the current layer's root and makes all its sprites visible.
        Brush.transform.SetParent(Map.MapLayers[Model.CurrentData.CurDepth].BuildingsRoot);

        foreach (var sprite in Brush.transform.GetComponentsInChildren<SpriteRenderer>())
        {
            sprite.enabled = true;
        }
    }

    public void ClearBrush()
    {
        if (Brush != null)
        {
            ClearMoveBrush();
            if (areaHelpers.Count > 0)
            {
                foreach (var area in areaHelpers)
                {
                    // helpArea sits under the brush, so it is hidden and detached before the brush
                    // is destroyed below; otherwise it would be destroyed with it.
                    if (area.transform == helpArea)
                    {
                        //Don't delete the original area helper (to reuse it later)
                        helpArea.gameObject.SetActive(false);
                        helpArea.SetParent(null);
                        continue;
                    }

                    DestroyImmediate(area.gameObject);
                }
                areaHelpers.Clear();

                // Tile markers are only destroyed here when area helpers also existed.
                foreach (var area in areaTileHelpers)
                {
                    DestroyImmediate(area.gameObject);
                }
                areaTileHelpers.Clear();
            }
            DestroyImmediate(Brush.gameObject);
            Controller.ToolsView.Deselect();
            // Resets rotation and the blueprint flag; ResetBrush restores BlueprintBrush from its
            // buffer.
            AngleState = 0;
            Brush = null;
            BlueprintBrush = false;
        }
    }

    /// <summary>
    /// Each coordinate pair becomes a Vector3Int, has offset added and is rotated around pivot by
    /// angle. The result has one cell per pair, in the same order, and is null when coordinates is
    /// null.
    /// </summary>
    private Vector3Int[] CalculateCells(Vector3Int pivot, Vector3Int offset, int[][] coordinates, int angle)
    {
        if (coordinates == null)
        {
            return null;
        }

        Vector3Int[] cells = new Vector3Int[coordinates.Length];
        for (var i = 0; i < cells.Length; i++)
        {
            cells[i] = (offset + UnityUtils.Vector3IntFrom2DIntArray(coordinates[i])).RotateAroundPivot(pivot, angle);
        }

        return cells;
    }
}
