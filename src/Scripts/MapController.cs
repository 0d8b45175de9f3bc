/*
 * Rebuilds and runs the game map: it creates per-depth scene roots and layer arrays, restores a
 * saved world, tracks the build brush, and runs the per-tick simulation steps. InitAfterLoad binds
 * the scene fields, initialises the map, creates the roots and subscribes to model events.
 * OnGameScreenReady resets the interaction stats and, outside the editor, starts the Ticks
 * coroutine. BuildFromSave relies on the roots from InitRoots and allocates the layer arrays
 * itself through InitMap. Each tick, StartTickStats advances time and the two interaction buckets,
 * the craft-queue pair counts down and finishes crafts, and StartTick runs building start ticks on
 * the main thread or on worker threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MapController : ActiveComponent
{
    /// <summary>
    /// InitRoots parents the per-depth building and hybrid roots under this transform.
    /// </summary>
    [SceneBind("BuildingsRoot")]
    public Transform buildingsRoot;
    /// <summary>
    /// OnGameScreenReady shows this only when the save has the grid enabled, and picks its sprite
    /// from the grid type and current depth.
    /// </summary>
    [SceneBind("DefaultGridBrush")]
    public SpriteRenderer DefaultGridBrush;
    /// <summary>
    /// InitRoots looks up a child named "GROUND_&lt;depth&gt;" here for each depth. A missing child
    /// leaves ground null, and reading ground.gameObject then throws.
    /// </summary>
    [SceneBind("GroundsRoot")]
    public Transform grounds;
    /// <summary>
    /// Parent of the per-depth item roots. Each starts inactive, and BuildFromSave activates only
    /// the current depth's root.
    /// </summary>
    [SceneBind("ItemsRoot")]
    public Transform _itemsRoot;
    [SceneBind("DebugText")]
    public TMP_Text _debugText;

    public BuildingViewController Brush;

    /// <summary>
    /// ValidateBrush keeps this value when it swaps to a blueprint brush and reapplies it through
    /// RotateBrushToAngle.
    /// </summary>
    public int AngleState = 0;

    public Vector3Int[] Tiles = new Vector3Int[0];
    public Vector3Int[] Inputs;
    public Vector3Int[] Outputs;

    public Vector3Int Coordinate;
    public Vector3Int LastCellCoordinate;
    bool isCorrectPlace = false;

    public bool DirtyRotate = false;
    public bool Dirty = false;

    bool processSeq = false;

    /// <summary>
    /// Win32 call that moves the system cursor to screen coordinates. It resolves only on Windows.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int X, int Y);

    public Zeppelin ZeppelinData;
    public BuildingData CurrentData;

    Building _currentDestroyingOrHarvestBuilding = null;
    Zeppelin currentyDestroyingZeppelin = null;

    float progressTimer = 0f;

    public Building _lastHighlightedBuildingB = null;
    BuildingViewController _lastHighlightedViewController = null;
    GameObject _lastHighlightedItem = null;

    /// <summary>
    /// Set by OnBuildBrushUpdated when the brush id carries the "BLUEPRINT_" prefix. While it is
    /// true, ValidateBrush leaves the brush alone.
    /// </summary>
    public bool BlueprintBrush;
    private bool BlueprintBrushBuf;
    private bool night;

    private float transporterTime;
    private Building trBuffer;
    private float stTime;
    private float trTime;
    private float notTrTime;
    private float viewsTime;
    private float endTick;
    private float viewsEndTick;
    private int tCount;
    private bool[,,] life;
    private bool[,,] checkedThisTick;
    private int ticksSinceLastTreeInterraction;
    private int curTuringTrees;
    private GameObject RotateBrushHelp;
    private GameObject ActiveBrushHelp;
    private Transform helpArea;
    private int x1;
    private int x2;
    private int y1;
    private int y2;
    public Pair<Building, BuildingViewController> HoverBuilding;
    public Pair<Zeppelin, ZeppelinViewController> HoverZeppelin;
    private ItemData freeItem;
    public Vector3Int BuildCoordinate;
    private bool directionBuildInited;
    private int directionCounter;
    public bool RMBStartedWithBrush;
    private bool DraggingAndBuilding;
    private bool wasHarvestInThisDrag;
    public bool statrtedCollectionWithItemOnMouse;
    private Building prevTryPushItemsToBuilding;
    private bool BlueprintSchemeCanBePlaced;
    private Vector3Int StartSchemeBuildCoord;
    private Building curCopyTilesFromBuilding;
    /// <summary>
    /// Cleared whenever the brush is set to an empty id.
    /// </summary>
    public Building PipetteCopyConfig;
    /// <summary>
    /// While true, moveView must be non-null, because ClearMoveBrush calls it without a check.
    /// StartTickStats counts moveBuilding's tiles as interacted on every tick.
    /// </summary>
    public bool MovePipette;
    private Building moveBuilding;
    private BuildingViewController moveView;
    public Building CopyConfigue;
    public Zeppelin CopyZeppelinConfigue;
    private Rect selectingRect;
    public bool SelectingArea;
    private float fishingValue;
    private GameObject FishingBrush;
    private bool wasFishingInThisDrag;
    private int forceApplyCursorTicks;
    public BlueprintScheme CurBlueprintScheme;
    public BlueprintSchemeView BlueprintSchemeBrush;
    private bool onCraftedBuildingUpdatedInvoke;
    private float sumForceBuild;
    public bool WasForcedBlueprint;

    /// <summary>
    /// Order matters. Binding must come first because InitRoots reads grounds, buildingsRoot and
    /// _itemsRoot. Map.Init must run before InitRoots, which writes into Map.MapLayers[i].
    /// </summary>
    public void InitAfterLoad()
    {
        SceneBindContainer.BindObjects(this);        
        Map.Init();
        InitRoots();
        Model.OnBuildBrushUpdated.AddListener(OnBuildBrushUpdated);
        Model.OnGameScreenReady.AddListener(OnGameScreenReady);
        Model.OnDepthChanged.AddListener(UpdateBrushDepth);
    }

    private void OnGameScreenReady()
    {
        // Two buckets, keyed 0 and 1, alternate by tick parity in StartTickStats. The running
        // total restarts at zero with them.
        Model.InterractedInLastTicks = new Dictionary<int, List<Vector3Int>>();
        Model.TotalInterractedTilesInTime = 0;
        Model.InterractedInLastTicks.Add(0, new List<Vector3Int>());
        Model.InterractedInLastTicks.Add(1, new List<Vector3Int>());

        DefaultGridBrush.gameObject.SetActive(Model.CurrentData.GridEnabled);
        DefaultGridBrush.sprite = Logic.GetGrid(Model.CurrentData.GridType, Model.CurrentData.CurDepth);
        // The tick coroutine is never started in the editor, so no simulation runs there.
        if (!Model.IsEditor)
        {
            StartCoroutine(Ticks());
        }
    }

    /// <summary>
    /// Clears the four root lists first, so each call holds exactly one entry per depth, indexed by
    /// depth. Building and item roots share the name "DEPTH_&lt;i&gt;" but sit under different
    /// parents.
    /// </summary>
    public void InitRoots()
    {
        BuildingsRoots.Clear();
        HybridsRoots.Clear();
        ItemsRoots.Clear();
        GroundRoots.Clear();

        for (int i = 0; i < StaticData.Settings.Depth; i++)
        {
            // Relies on Map.MapLayers having at least Depth entries, assigned at the end of this
            // loop.
            Transform ground = grounds.Find("GROUND_" + i.ToString());
            GroundRoots.Add(ground);

            GameObject buildings = new GameObject("DEPTH_" + i.ToString());
            buildings.transform.SetParent(buildingsRoot);
            buildings.transform.localScale = Vector3.one;
            buildings.transform.localPosition = Vector3.zero;
            BuildingsRoots.Add(buildings.transform);
            GameObject hybrids = new GameObject("HYBRID_" + i.ToString());
            hybrids.transform.SetParent(buildingsRoot);
            hybrids.transform.localScale = Vector3.one;
            hybrids.transform.localPosition = Vector3.zero;
            HybridsRoots.Add(hybrids.transform);

            GameObject items = new GameObject("DEPTH_" + i.ToString());
            items.transform.SetParent(_itemsRoot);
            items.transform.localScale = Vector3.one;
            items.transform.localPosition = Vector3.zero;
            ItemsRoots.Add(items.transform);

            Map.MapLayers[i].BuildingsRoot = buildings.transform;
            Map.MapLayers[i].ItemsRoot = items.transform;
            Map.MapLayers[i].GroundRoot = ground.gameObject;

            // Item roots start hidden. BuildFromSave shows only the current depth's root once the
            // layers are ready.
            items.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Allocates a fresh set of per-tile arrays for every depth, sized from the save's map width
    /// and height, which discards any earlier layer contents. It also creates two width-by-height
    /// flag grids in HybridForOceanCreated. It logs the elapsed time.
    /// </summary>
    private void InitMap()
    {
        Stopwatch stopForall = new Stopwatch();
        stopForall.Start();
        for (int i = 0; i < StaticData.Settings.Depth; i++)
        {
            Map.MapLayers[i].MapLayerId = i;
            Map.MapLayers[i].Width = Model.CurrentData.MapWidth;
            Map.MapLayers[i].Height = Model.CurrentData.MapHeight;
            Map.MapLayers[i].Items = new ItemData[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
            Map.MapLayers[i].ItemObjects = new Dictionary<ItemData, SpriteRenderer>();
            Map.MapLayers[i].Buildings = new Building[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
            Map.MapLayers[i].Hybrids = new GameObject[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
            Map.MapLayers[i].BuildingsObjects = new BuildingViewController[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
            Map.MapLayers[i].GroundTiles = new GameObject[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
            Map.MapLayers[i].RightMapBorderCreated = new GameObject[Map.MapLayers[i].Height];
            Map.MapLayers[i].LeftMapBorderCreated = new GameObject[Map.MapLayers[i].Height];
            Map.MapLayers[i].TopMapBorderCreated = new GameObject[Map.MapLayers[i].Height];
            Map.MapLayers[i].BotMapBorderCreated = new GameObject[Map.MapLayers[i].Height];

            Map.MapLayers[i].GroundTilesState = new bool[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
            Map.MapLayers[i].Corners = new List<GameObject>[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
            Map.MapLayers[i].Borders = new List<GameObject>[Map.MapLayers[i].Width, Map.MapLayers[i].Height];
        }

        Model.HybridForOceanCreated = new List<bool[,]>();
        Model.HybridForOceanCreated.Add(new bool[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
        Model.HybridForOceanCreated.Add(new bool[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);

        stopForall.Stop();
        UnityEngine.Debug.Log("map layers inited " + stopForall.ElapsedMilliseconds.ToString() + " ms");
    }

    /// <summary>
    /// Picks random map points until count items have been placed on tiles of the current layer
    /// that have neither an item nor a building. The counter advances only on success, so the
    /// current layer needs at least count free tiles.
    /// </summary>
    private void SpawnFreeItem(string type, int count)
    {
        Log.Debug("spawning {0}x{1}", type, count);
        int i = 0;
        while (i < count)
        {
            Vector3Int pos = Logic.GetRandomPointOnMap();
            pos.z = 1;
            if (Map.CurLayer.Items[pos.x, pos.y] == null && Map.CurLayer.Buildings[pos.x, pos.y] == null)
            {
                Logic.PlaceFreeItemOnMap(new ItemData(type, pos.x, pos.y), false);
                i++;
            }
        }
    }

    /// <summary>
    /// Coroutine that restores a loaded save in phases. Each WaitForEndOfFrame lets the updated
    /// loading text render before the next heavy step. The phases run in this order: layer arrays,
    /// buildings, zeppelin views, opened-tile count, manipulator and side-shop priming, neighbour
    /// refresh and cluster recheck, free items, then layer visibility. OnDepthChanged fires last,
    /// after the terrain text.
    /// </summary>
    public IEnumerator BuildFromSave()
    {
        Stopwatch stopWatch = new Stopwatch();
        
        InitMap();

        ActiveComponent.Controller.LoadingProgress.text = Localization.TextResources.GetString("SPAWNING_BUILDING", true);
        yield return new WaitForEndOfFrame();

        stopWatch = new Stopwatch();
        stopWatch.Start();

        Model.OccupiedTiles = 0;
        foreach (var list in Model.CurrentData.BuildingsDict)
        {
            foreach (var b in list.Value)
            {
                ForceBuild(b, true);
            }
        }

        foreach (Zeppelin zpz in Model.CurrentData.Zeppelins)
        {
            Model.ZeppelinViews.Add(Logic.SpawnVisualForZeppelin(zpz));
        }

        Logic.RecalcOpenedTilesCount();

        // Runs only after every saved building has been force-built. The casts assume that every
        // entry under a manipulator id is a Manipulator; any other type gives null and the call
        // throws.
        foreach(string mid in Model.ManipulatorIds)
        {
            foreach (Building b in Model.CurrentData.BuildingsDict[mid])
            {
                (b as Manipulator).NextGrabBuldingUpdate();
                (b as Manipulator).NextGrabUpdate();
                b.NextRecalc();
            }
        }
        // The lookup expects a "SIDE_SHOP" entry in BuildingsDict, and every building in it must
        // be a SideShop.
        foreach (Building b in Model.CurrentData.BuildingsDict["SIDE_SHOP"])
        {
            (b as SideShop).NextGrabBuldingUpdate();
            (b as SideShop).NextGrabUpdate();
            b.NextRecalc();
        }

        stopWatch.Stop();
        UnityEngine.Debug.Log("buildings placed in " + stopWatch.ElapsedMilliseconds.ToString() + " ms");

        stopWatch = new Stopwatch();
        stopWatch.Start();

        // Neighbour data is refreshed only for the building types in NeighImportantsIds.
        // RecheckClusters then runs once over the result.
        foreach (string bid in Model.NeighImportantsIds)
        {
            foreach (Building b in Model.CurrentData.BuildingsDict[bid])
            {
                RefreshNeigh(b);
            }
        }

        RecheckClusters();

        stopWatch.Stop();
        UnityEngine.Debug.Log("neigh calculated " + stopWatch.ElapsedMilliseconds.ToString() + " ms");

        ActiveComponent.Controller.LoadingProgress.text = Localization.TextResources.GetString("PLACING_ITEMS", true);
        yield return new WaitForEndOfFrame();

        stopWatch.Start();
        foreach (string bid in Model.CurrentData.Items.Keys)
        {
            List<ItemData> toRemove = new List<ItemData>();
            // Strips null entries in place. The i-- re-examines the index that the next element
            // shifted into. For [a, null, null, b], removing at 1 gives [a, null, b], and i
            // returns to 1 so the second null is caught too.
            for (int i = 0; i < Model.CurrentData.Items[bid].Count; i++)
            {
                if (Model.CurrentData.Items[bid][i] == null)
                {
                    Model.CurrentData.Items[bid].RemoveAt(i);
                    i--;
                }
            }
            // Drops an item when its depth is outside 0..1, when it lies off the map, or when a
            // building occupies its tile. Rejected items are collected and removed after the loop,
            // because removing from a list inside its own foreach throws
            // InvalidOperationException.
            foreach (var item in Model.CurrentData.Items[bid])
            {
                if (item.Coord.z > 1 || item.Coord.z < 0)
                {
                    toRemove.Add(item);
                    continue;
                }
                if (!Logic.IsOnMap(item.Coord.x, item.Coord.y, -1))
                {
                    toRemove.Add(item);
                    continue;
                }
                if (Map.MapLayers[item.Coord.z].Buildings[item.Coord.x, item.Coord.y] != null)
                {
                    toRemove.Add(item);
                    continue;
                }

                Logic.PlaceFreeItemOnMap(item, true);
            }
            foreach (var item in toRemove)
            {
                Model.CurrentData.Items[bid].Remove(item);
            }
        }

        stopWatch.Stop();
        UnityEngine.Debug.Log("free items placed in " + stopWatch.ElapsedMilliseconds.ToString() + " ms");

        ActiveComponent.Controller.LoadingProgress.text = Localization.TextResources.GetString("UPDATING_LAYERS", true);
        yield return new WaitForEndOfFrame();

        stopWatch = new Stopwatch();
        stopWatch.Start();

        // k tracks each root's depth index. Sprite renderers are disabled under every depth's
        // building root except the current one, so only that depth draws buildings.
        int k = 0;
        foreach (Transform t in BuildingsRoots)
        {
            if (k != Model.CurrentData.CurDepth)
            {
                foreach (var b in t.GetComponentsInChildren<SpriteRenderer>())
                {
                    b.enabled = false;
                }
            }
            k++;
        }
        // All hybrid roots and ground roots are hidden, and then only the current depth's ground
        // is shown again.
        foreach (Transform h in HybridsRoots)
        {
            h.gameObject.SetActive(false);
        }
        foreach (Transform t in GroundRoots)
        {
            t.gameObject.SetActive(false);
        }
        GroundRoots[Model.CurrentData.CurDepth].gameObject.SetActive(true);
        ActiveComponent.Controller.LoadingProgress.text = Localization.TextResources.GetString("INSTANTIATING_TERRAIN", true);
        yield return new WaitForEndOfFrame();
        // Raised after the visibility setup, so listeners such as UpdateBrushDepth see the final
        // layer state.
        Model.OnDepthChanged.Invoke();

        ItemsRoots[Model.CurrentData.CurDepth].gameObject.SetActive(true);

        stopWatch.Stop();
        UnityEngine.Debug.Log("layers fnished in " + stopWatch.ElapsedMilliseconds.ToString() + " ms");

        yield return null;
    }

    /// <summary>
    /// Applies only outside the editor, when the brush is not a blueprint and the selected building
    /// has not been crafted. It then switches to the blueprint form of the same id if automatic
    /// blueprint use applies and that blueprint is known. Otherwise it clears the brush.
    /// </summary>
    private void ValidateBrush()
    {
        if(CurrentData == null)
        {
            return;
        }
        if (!BlueprintBrush && !Model.CurrentData.CraftedBuildings.ContainsKey(CurrentData.Id) && !Model.IsEditor)
        {
            if (Logic.IsAutomaticBlueprintUse(CurrentData) && Logic.GetBlueprints().ContainsKey(CurrentData.Id))
            {
                // SetBuildBrush can change AngleState, so the angle is saved and restored around
                // it, then reapplied to the brush, and the blueprint keeps the current rotation.
                int lastTimeAngle = AngleState;
                Logic.SetBuildBrush("BLUEPRINT_" + CurrentData.Id);
                AngleState = lastTimeAngle;
                RotateBrushToAngle(AngleState);
            }
            else
            {
                Logic.SetBuildBrush(string.Empty);
            }
        }
    }

    /// <summary>
    /// Leaves move mode. The view's ready-to-move mark is cleared before the references are
    /// dropped. MovePipette ends false in every case.
    /// </summary>
    private void ClearMoveBrush()
    {
        if (MovePipette)
        {
            moveBuilding = null;
            moveView.SetReadyToMove(false);
            moveView = null;
        }
        MovePipette = false;
    }
    /// <summary>
    /// Listener for Model.OnBuildBrushUpdated. id must not be null. An empty id clears move mode,
    /// the help message, the pipette config and CurrentData. Otherwise a "BLUEPRINT_" prefix sets
    /// BlueprintBrush and is stripped before the lookup. For example, "BLUEPRINT_X" sets
    /// BlueprintBrush and loads data for "X".
    /// </summary>
    private void OnBuildBrushUpdated(string id)
    {
        forceApplyCursorTicks = -1;
        SelectingArea = false;
        if (id == String.Empty)
        {
            ClearMoveBrush();
            ActiveComponent.Controller.HelpContextMessage.gameObject.SetActive(false);

            PipetteCopyConfig = null;
            CurrentData = null;
        }
        BlueprintBrush = id.Contains("BLUEPRINT_");
        BlueprintBrushBuf = BlueprintBrush;
        if (BlueprintBrush)
        {
            id = id.Replace("BLUEPRINT_", "");
        }
        CurrentData = id == String.Empty ? null : Logic.GetCraftableObject(id);

        // Choosing any brush clears drag-and-drop and the area selection, while an empty brush
        // only stops drag-building. ResetBrush runs in both cases.
        if (id.Length > 0)
        {
            ActiveComponent.Controller.DragNDropController.Clear();
            DropSelection();
        }
        else
            DraggingAndBuilding = false;

        ResetBrush();
    }
    /// <summary>
    /// Yields once per frame until keyCode is pressed in the current frame.
    /// </summary>
    private IEnumerator WaitForKeyDown(KeyCode keyCode)
    {
        while (!Input.GetKeyDown(keyCode))
            yield return null;
    }
    /// <summary>
    /// Re-syncs item views with the saved item lists. The method does nothing while the scene is
    /// being destroyed, and it skips items with a -1 coordinate.
    /// </summary>
    private void CheckNewPlacedItems()
    {
        if (Model.DestroyingScene)
            return;

        foreach (var list in Model.CurrentData.Items)
        {
            foreach (var item in list.Value)
            {
                if (item == null)
                    continue;
                if (item.Coord.x == -1 || item.Coord.y == -1 || item.Coord.z == -1)
                    continue;

                // Wraps the depth into 0..Depth-1. For example, with Depth 2 a z of 2 becomes
                // (2+2)%2 = 0.
                item.Coordinate.z = (item.Coord.z + StaticData.Settings.Depth) % StaticData.Settings.Depth;
                item.PrevSaveValid = false;

                // No view is made for items off the map, under a building, or on a tile whose
                // state is false.
                if (!Logic.IsOnMap(item.Coord))
                    continue;

                if (Map.MapLayers[item.Coord.z].Buildings[item.Coord.x, item.Coord.y] != null)
                    continue;

                if (!Map.MapLayers[item.Coord.z].GetTileState(item.Coord))
                    continue;

                if (!Map.MapLayers[item.Coord.z].ItemObjects.ContainsKey(item))
                    Logic.CreateItemView(item);

                // If CreateItemView registered no view, the item is skipped.
                if (!Map.MapLayers[item.Coord.z].ItemObjects.ContainsKey(item))
                    continue;

                // A destroyed Unity object compares equal to null, so a dead view is removed and
                // recreated. A live view is moved back to the tile's world position and its tint
                // is reset.
                if (Map.MapLayers[item.Coord.z].ItemObjects[item] == null)
                {
                    Map.MapLayers[item.Coord.z].ItemObjects.Remove(item);
                    Logic.CreateItemView(item);
                }
                else
                {
                    Map.MapLayers[item.Coord.z].ItemObjects[item].transform.position = Logic.GetWorldPosition(item.Coord);
                    Map.MapLayers[item.Coord.z].ItemObjects[item].color = Color.white;
                }
            }
        }
    }

    /// <summary>
    /// Runs at the start of each tick. The bucket cleared here is for (Tick+1)%2, which is the
    /// parity the tick is about to have. For example, at Tick 4 bucket 1 is emptied and its count
    /// is subtracted from the total, and then Tick becomes 5.
    /// </summary>
    private void StartTickStats()
    {
        Model.TotalInterractedTilesInTime -= Model.InterractedInLastTicks[(Model.CurrentData.Tick + 1) % 2].Count;
        Model.InterractedInLastTicks[(Model.CurrentData.Tick + 1) % 2].Clear();
        if (MovePipette)
        {
            if (moveBuilding != null)
            {
                // A building being moved has its tiles added to both buckets, and the total rises
                // by twice its tile count.
                foreach (Vector3Int tile in moveBuilding.tiles)
                {
                    Model.InterractedInLastTicks[0].Add(tile);
                }
                foreach (Vector3Int tile in moveBuilding.tiles)
                {
                    Model.InterractedInLastTicks[1].Add(tile);
                }
                Model.TotalInterractedTilesInTime += 2 * moveBuilding.tiles.Length;
            }
        }
        // With both buckets empty, the total is forced back to zero so it cannot drift.
        if (Model.InterractedInLastTicks[0].Count + Model.InterractedInLastTicks[1].Count == 0)
        {
            Model.TotalInterractedTilesInTime = 0;
        }

        Model.ManipulatorGrabbedFromPointThisTick.Clear();
        Model.ResearchStartedThisTick = false;
        Model.CurrentData.Tick++;



        Logic.IsNight();
        // Each tick adds 0.1 hours. Past 24 the clock wraps to 0, which takes about 240 ticks.
        // Days then counts 0 to 6 and wraps.
        Model.CurrentData.DayTime += 0.1f;
        if (Model.CurrentData.DayTime > 24)
        {
            Model.CurrentData.DayTime = 0;
            Model.CurrentData.Days++;
            Model.CurrentData.Days %= 7;
        }
        Model.GlobalQuestDelay--;
    }
    /// <summary>
    /// Starts the next craft only when the queue has an entry and no craft is running, which is
    /// when CraftTime is 0. EndCraftQueueTick counts the time down.
    /// </summary>
    private void StartCraftQueueTick()
    {
        if (Model.CurrentData.CraftQueue.Count > 0 && Model.CurrentData.CraftTime == 0)
        {
            BuildingData b = Logic.GetCraftableObject(Model.CurrentData.CraftQueue[0].First);
            if (b != null)
            {
                int craftTime = b.CraftTime;
                // With the multitool upgrade researched, craft time is halved but kept at least 1.
                // For example, 5 becomes 2, and 1 becomes 0 and is raised back to 1. An unknown id
                // takes 1 tick.
                if (Logic.IsMultitoolUpgradeResearched())
                {
                    craftTime /= 2;
                    craftTime = Mathf.Max(craftTime, 1);
                }
                Model.CurrentData.CraftTime = craftTime;
            }
            else
            {
                Model.CurrentData.CraftTime = 1;
            }
        }
    }
    /// <summary>
    /// Increments every produce quest whose key matches id. QuestsUpdated is set once if any quest
    /// matched.
    /// </summary>
    private void AddProduceQuestCou(string id)
    {
        bool reset = false;
        foreach (Quest q in Model.CurrentData.Quests)
        {
            if (q.IsProduce() && q.Key == id)
            {
                q.Inc();
                reset = true;
            }
        }
        if (reset)
            Model.QuestsUpdated = true;
    }
    /// <summary>
    /// Counts down the running craft. When it reaches 0 with an entry queued, the head entry
    /// finishes. If its Second flag is true, the building is credited. In either case the head of
    /// CraftQueue and of ReservedForPlacing are removed together, so the two lists must stay the
    /// same length and in the same order.
    /// </summary>
    private void EndCraftQueueTick()
    {
        if (Model.CurrentData.CraftTime > 0)
        {
            Model.CurrentData.CraftTime--;
            if (Model.CurrentData.CraftTime == 0 && Model.CurrentData.CraftQueue.Count > 0)
            {
                if (Model.CurrentData.CraftQueue[0].Second)
                {
                    // A first craft adds the id with count 1, and later crafts increment it.
                    // TotalBuildingsCrafted is indexed directly, so it must already hold the id.
                    if (!Model.CurrentData.CraftedBuildings.ContainsKey(Model.CurrentData.CraftQueue[0].First))
                    {
                        Model.CurrentData.CraftedBuildings.Add(Model.CurrentData.CraftQueue[0].First, 1);
                        Model.CurrentData.TotalBuildingsCrafted[Model.CurrentData.CraftQueue[0].First]++;
                    }
                    else
                    {
                        Model.CurrentData.CraftedBuildings[Model.CurrentData.CraftQueue[0].First]++;
                        Model.CurrentData.TotalBuildingsCrafted[Model.CurrentData.CraftQueue[0].First]++;
                    }
                    if (!Model.CurrentData.TutorialDone)
                    {
                        Logic.TrySetCurrentObjective();
                        // Keeps completing objectives, so several consecutive objectives can
                        // finish in one step if this craft satisfies them all.
                        while (Logic.TryDoneObjective(Model.CurrentData.CurrentObjective))
                        {
                            Logic.TrySetCurrentObjective();
                        }
                    }
                    // The locked resource and building lists are popped from the front in step,
                    // which assumes they line up with the queue order.
                    if (Model.CurrentData.LockedForCraftResourcesWithQuality.Count > 0)
                    {
                        Model.CurrentData.LockedForCraftResourcesWithQuality.RemoveAt(0);
                        Model.CurrentData.LockedForCraftBuildings.RemoveAt(0);
                    }
                    var craftableObject = Logic.GetCraftableObject(Model.CurrentData.CraftQueue[0].First);
                    if (craftableObject != null)
                        Logic.TryAddToNonCheckedBuildings(craftableObject.Id, craftableObject.categories, craftableObject.Categories);
                    AddProduceQuestCou(Model.CurrentData.CraftQueue[0].First);
                    Logic.TryAddToLatest(Model.CurrentData.CraftQueue[0].First);
                    if (craftableObject != null && craftableObject.OneCraft)
                    {
                        Model.CurrentData.OneCrafted.Add(Model.CurrentData.CraftQueue[0].First);
                        if (ActiveComponent.Controller.ReceiptsWindow.gameObject.activeSelf)
                            ActiveComponent.Controller.ReceiptsWindow.ForceRedraw();
                    }

                    // Vector3Int.left, which is (-1,0,0), marks a craft with no reserved place.
                    // Any other point has the new building placed over the blueprint there.
                    Vector3Int placePoint = Model.CurrentData.ReservedForPlacing[0];
                    if (placePoint != Vector3Int.left)
                    {
                        BuildOverBlueprint(placePoint, Model.CurrentData.CraftQueue[0].First);
                        if (ActiveComponent.Controller.ReceiptsWindow.gameObject.activeSelf)
                            ActiveComponent.Controller.ReceiptsWindow.ForceRedraw();
                    }

                    Model.OnCraftedBuildingsUpdated.Invoke();
                }

                Model.CurrentData.CraftQueue.RemoveAt(0);
                Model.CurrentData.ReservedForPlacing.RemoveAt(0);
                Model.OnCraftQueueUpdated.Invoke(false);
            }
        }
    }

    /// <summary>
    /// When true, StartTick runs every building's start tick in a single frame on the main thread.
    /// </summary>
    public bool TickWithoutDelay = false;
    private WaitForSeconds delay;
    /// <summary>
    /// Set by the worker thread at the end of StartTickManipulatorBuildings, and polled once per
    /// frame by StartTick before it finishes.
    /// </summary>
    private bool extraThreadFinished = false;
    private Thread extraThread;
    /// <summary>
    /// Coroutine for the start phase of a tick. Zeppelins tick first, then buildings, in one of
    /// three modes. The first runs everything at once. The second uses worker threads for stat
    /// dropping and manipulators while the other buildings tick on the main thread. The third
    /// spreads work over frames, yielding after every step buildings. A step of 0 or less never
    /// matches ++curStep, so those loops never yield. Zeppelin view stats are locked at the end.
    /// </summary>
    IEnumerator StartTick(int step)
    {
        Model.CurTickState = TickState.StartTick;
        Model.CurTickStateIsStartTick = true;
        delay = new WaitForSeconds(delayTime);
        int curStep = 0;

        foreach (Zeppelin zepp in Model.CurrentData.Zeppelins)
        {
            zepp.StartTick();
        }

        if (TickWithoutDelay)
        {
            foreach (string bid in Model.DropStartTickIds)
            {
                foreach (Building b in Model.CurrentData.BuildingsDict[bid])
                {
                    b.DropTickStats();
                }
            }

            Building building = null;
            List<Building> buildings = null;
            foreach (string bid in Model.StartTickIds)
            {
                buildings = Model.CurrentData.BuildingsDict[bid];
                for (int i = 0; i < buildings.Count; i++)
                {
                    building = buildings[i];
                    if (building == null || building.Blueprint)
                    {
                        continue;
                    }
                    building.StartTick();
                }
            }
        }
        else
        {
            List<Building> buildings = null;
            Building building = null;
            int buildingsCount = 0;

            if (Model.GlobalData.MultiThreading)
            {
                int curCount = 0;
                foreach (var bid in Model.DropStartTickIds)
                {
                    curCount += Model.CurrentData.BuildingsDict[bid].Count;
                }

                int curFrom = 0;
                // Splits the buildings whose stats are dropped into contiguous ranges, one per
                // thread slot. All slots but the last get curCount / SplitStartTicks, and the last
                // takes the rest. For example, with 10 buildings, SplitStartTicks 4 and four
                // slots, the ranges are [0,2), [2,4), [4,6) and [6,10).
                int needToExecute = curCount / SplitStartTicks;
                for (int i = 0; i < splitTickThreadsFinished.Count - 1; i++)
                {
                    StartDropTickPartBuildingsWithThreadsCreation(i, curFrom, curFrom + needToExecute);
                    curFrom += needToExecute;
                }
                StartDropTickPartBuildingsWithThreadsCreation(splitTickThreadsFinished.Count - 1, curFrom, curCount);

                foreach (var thread in splitTickThreads)
                {
                    thread.Start();
                }
                // Polls the per-thread finished flags once per frame until all are set, so stats
                // are dropped before any start tick runs.
                bool allThreadsFinished = false;
                while (!allThreadsFinished)
                {
                    allThreadsFinished = true;
                    for (int i = 0; i < splitTickThreads.Count; i++)
                    {
                        allThreadsFinished &= splitTickThreadsFinished[i];
                    }
                    yield return waitFrame;
                }

                curCount = 0;
                foreach (var mid in Model.ManipulatorIds)
                {
                    curCount += Model.CurrentData.BuildingsDict[mid].Count;
                }
                // Manipulators tick on the extra thread while the main thread walks
                // StartTickNonMultiThrIds. The coroutine waits for the thread before moving on.
                StartTickManipulatorsWithThreadsCreation(0, 0, curCount);
                extraThread.Start();
                float cur = Time.realtimeSinceStartup;

                int i2 = 0;
                buildings = null;
                buildingsCount = 0;
                building = null;
                // curStep carries across ids, so the yield happens every step buildings overall
                // rather than per type.
                foreach (string bid in Model.StartTickNonMultiThrIds)
                {
                    buildings = Model.CurrentData.BuildingsDict[bid];
                    buildingsCount = buildings.Count;
                    for (i2 = 0; i2 < buildingsCount; i2++)
                    {
                        building = buildings[i2];
                        if (building == null || building.Blueprint)
                        {
                            continue;
                        }
                        building.StartTick();
                        if (++curStep == step)
                        {
                            yield return waitFrame;
                            cur = Time.realtimeSinceStartup;
                            curStep = 0;
                        }
                    }
                }
                while (!extraThreadFinished)
                {
                    yield return waitFrame;
                }
            }
            else
            {
                // Blueprint buildings are skipped here, both when dropping stats and when running
                // start ticks.
                foreach (var bid in Model.DropStartTickIds)
                {
                    foreach (Building b in Model.CurrentData.BuildingsDict[bid])
                    {
                        if (b.Blueprint)
                            continue;
                        b.DropTickStats();
                    }
                }

                float cur = Time.realtimeSinceStartup;

                int i = 0;
                buildings = null;
                buildingsCount = 0;
                building = null;
                foreach (string bid in Model.StartTickIds)
                {
                    buildings = Model.CurrentData.BuildingsDict[bid];
                    buildingsCount = buildings.Count;
                    for (i = 0; i < buildingsCount; i++)
                    {
                        building = buildings[i];
                        if (building == null || building.Blueprint)
                        {
                            continue;
                        }
                        building.StartTick();
                        if (++curStep == step)
                        {
                            yield return waitFrame;
                            cur = Time.realtimeSinceStartup;
                            curStep = 0;
                        }
                    }
                }
            }
        }
        foreach (ZeppelinViewController zvc in Model.ZeppelinViews)
        {
            zvc.LockStartTickStats();
        }

        yield return null;
    }

    /// <summary>
    /// Resets the finished flag and joins any still-running previous thread before replacing it.
    /// The new thread is only created here, and the caller starts it.
    /// </summary>
    private void StartTickManipulatorsWithThreadsCreation(int i, int from, int to)
    {
        extraThreadFinished = false;
        if (extraThread != null && extraThread.IsAlive)
        {
            extraThread.Join();
        }
        extraThread = new Thread(StartTickManipulatorBuildings);
    }
    /// <summary>
    /// Runs on the worker thread. It calls StartTick on every non-null, non-blueprint building
    /// under the manipulator ids, reading each list's count once before its loop, and sets
    /// extraThreadFinished when done.
    /// </summary>
    private void StartTickManipulatorBuildings()
    {
        Building building = null;
        List<Building> buildings = null;
        int curBuildingsCount = 0;

        foreach (string bid in Model.ManipulatorIds)
        {
            buildings = Model.CurrentData.BuildingsDict[bid];
            curBuildingsCount = buildings.Count;
            for (int i = 0; i < curBuildingsCount; i++)
            {
                building = buildings[i];
                if (building == null || building.Blueprint)
                {
                    continue;
                }
                building.StartTick();
            }
        }
        extraThreadFinished = true;
    }
}
