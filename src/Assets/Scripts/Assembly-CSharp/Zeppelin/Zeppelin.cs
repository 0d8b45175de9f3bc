/*
 * Runs one airship through its dock route tick by tick and writes its save by hand. StartTick
 * decides what happens this tick: it checks the path with CheckPath, starts a leg if none is set,
 * and once the leg's time is used up claims the dock. It then unloads on one tick and loads on a
 * later one, and departs on the next leg. EndTick only moves: it counts the leg's ticks and places
 * Coordinate along the line between CurFrom and CurTo. The editing methods change the zeppelin's
 * own Route.Path, then call FitToRoute and CheckPath. ZPockets, PocketsType and PocketsQuality are
 * parallel lists indexed by pocket. ToJson caches its text in prevSave until a change clears
 * PrevSaveValid.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

// An airship: flies its own copy of a (sub)route from dock to dock; at each dock it first unloads
// into the dock's output slots, then loads from the dock's input pocket, then flies on.
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Zeppelin
{
    /// <summary>
    /// Set by Init as a clone of the given data, and kept on later Init calls unless the controller
    /// forces a data update. Pocket count, pocket size, speed, MaxPath and Id are read from here.
    /// </summary>
    public ZeppelinData Data;
    public int Id;
    public string Name = string.Empty;
    /// <summary>
    /// The cell where the zeppelin stands or flies. During a leg EndTick rounds it to whole cells.
    /// Its z is the depth that CheckPath and AddNextDock compare against the docks' depth.
    /// </summary>
    public Vector3Int Coordinate;

    public ZeppelinRoute Route = new ZeppelinRoute();
    /// <summary>
    /// -1 means the zeppelin is on no route. LeaveRoute, ClearRoute and SetRoute(null) all set it
    /// back to -1, with SubRouteId 0.
    /// </summary>
    public int RouteId = -1;
    public int SubRouteId = 0;
    public int ColorScheme = 0;
    public int SecondaryColorScheme = 5;

    // index in Route.Path of the dock the zeppelin flies to or stays at, -1 without a path
    public int PathId = -1;
    // a leg CurFrom -> CurTo is set; Time counts its ticks up to CurrentMoveTime (arrived)
    public bool PathInited = false;
    // without a leg the zeppelin stands at Coordinate
    public Vector3Int CurFrom
    {
        get { return PathInited ? curFrom : Coordinate; }
        set { curFrom = value; }
    }
    public Vector3Int CurTo
    {
        get { return PathInited ? curTo : Coordinate; }
        set { curTo = value; }
    }
    /// <summary>
    /// Ticks the current leg takes. 0 for a leg of zero length, which GetCurTime then treats as
    /// already arrived.
    /// </summary>
    public int CurrentMoveTime = 0;
    public int Time = 0;
    // at the dock: the unloading is done, now loading
    public bool WasDrop = false;

    public bool SpawnedInTerritory = false;
    public bool ForceHideWarnings = false;
    /// <summary>
    /// The flags of this tick, cleared at the top of StartTick. Waiting is set when another
    /// zeppelin holds the dock; Loading and Unloading are set when a dock point makes it stay until
    /// full or empty.
    /// </summary>
    public bool WaitingThisTick = false;
    public bool LoadingThisTick = false;
    public bool UnloadingThisTick = false;
    /// <summary>
    /// Set at the end of each full lap to whether no cargo or cat moved during that lap.
    /// </summary>
    public bool NoInterractionsInLastTrip = false;
    /// <summary>
    /// Set by CheckPath when the path is not usable. While true, StartTick releases the dock and
    /// EndTick does not move the zeppelin.
    /// </summary>
    public bool PausedBecouseNoWalidPath = false;

    /// <summary>
    /// Pocket i holds items of type PocketsType[i] at quality PocketsQuality[i]. An empty type
    /// string marks a free pocket, which Load may take for any item.
    /// </summary>
    public List<SingleTypePocket> ZPockets = new List<SingleTypePocket>();
    public CatDockPocket ZCatPocket = new CatDockPocket();
    public List<string> PocketsType = new List<string>();
    public List<int> PocketsQuality = new List<int>();
    /// <summary>
    /// The sum of ExtraSize over the researched upgrades of this zeppelin type. Init recomputes it,
    /// and PocketSize adds it to Data.PocketSize.
    /// </summary>
    public int ExtraPocketSize = 0;

    // path of old saves, moved into Route by the loader
    public List<Vector3Int> Path = new List<Vector3Int>();
    public List<bool> LoadUntilFull = new List<bool>();
    public List<bool> UnloadUntilEmpty = new List<bool>();

    /// <summary>
    /// While true, ToJson returns prevSave without writing anything. The methods that change the
    /// zeppelin set it to false.
    /// </summary>
    public bool PrevSaveValid = false;
    protected string prevSave = string.Empty;

    /// <summary>
    /// Becomes true when Unload, Load or MoveCats moves anything. Depart resets it at the end of a
    /// lap, and ToJson writes it only when it is true.
    /// </summary>
    [JsonProperty("InterractedInTrip")]
    private bool interractedInTrip = false;
    /// <summary>
    /// Read only while PathInited is true; otherwise the CurFrom and CurTo properties return
    /// Coordinate instead.
    /// </summary>
    private Vector3Int curFrom;
    private Vector3Int curTo;

    public void Init(ZeppelinData data)
    {
        if (data == null)
        {
            return;
        }
        if (Data == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            Data = Logic.Clone(data);
        }
        PrevSaveValid = false;
        if (Route == null)
        {
            Route = new ZeppelinRoute();
        }

        // Reset before summing, so repeated Init calls don't add the upgrades twice. Example:
        // Data.PocketSize 20 with researched upgrades of ExtraSize 5 and 10 gives a limit of 35.
        ExtraPocketSize = 0;
        foreach (BuildingUpgrade upgrade in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (upgrade.IsResearched() && upgrade.ParentId == Data.Id && upgrade.ExtraSize > 0)
            {
                ExtraPocketSize += upgrade.ExtraSize;
            }
        }

        while (ZPockets.Count < Data.PocketsCount)
        {
            ZPockets.Add(new SingleTypePocket());
        }
        // The type and quality lists are padded to ZPockets' count after ZPockets itself grows, so
        // all three lists end with the same length.
        while (PocketsType.Count < ZPockets.Count)
        {
            PocketsType.Add(string.Empty);
        }
        while (PocketsQuality.Count < ZPockets.Count)
        {
            PocketsQuality.Add(0);
        }
        // Extra pockets are removed from the end. Their cargo goes to the player's pocket, so
        // nothing is lost when the pocket count drops.
        while (ZPockets.Count > Data.PocketsCount)
        {
            int last = ZPockets.Count - 1;
            ZPockets[last].MoveAllToPocket();
            ActiveComponent.Model.CurrentData.PlayerPocket.PrevSaveValid = false;
            ZPockets.RemoveAt(last);
            PocketsType.RemoveAt(last);
            PocketsQuality.RemoveAt(last);
        }
        // Limits are set after trimming, so every pocket that remains gets the size that includes
        // the upgrades.
        for (int i = 0; i < ZPockets.Count; i++)
        {
            ZPockets[i].Limit = PocketSize();
            ZPockets[i].PrevSaveValid = false;
        }
        ZCatPocket.Size = PocketSize();
    }

    private int PocketSize()
    {
        return Data.PocketSize + ExtraPocketSize;
    }

    public string GetTooltipName()
    {
        string typeName = Localization.TextResources.GetString(Data.Id + "_NAME", true);
        if (string.IsNullOrEmpty(Name))
        {
            return typeName;
        }
        return typeName + ": " + Name;
    }

    public ZeppelinViewController GetZeppelinView()
    {
        return Logic.GetZeppelinView(this);
    }

    public bool IsEmpty()
    {
        foreach (SingleTypePocket pocket in ZPockets)
        {
            if (pocket.TotalCount > 0)
            {
                return false;
            }
        }
        return ZCatPocket.IsEmpty();
    }

    public float GetCurTime()
    {
        if (CurrentMoveTime <= 0)
        {
            return PathInited ? 1f : 0f;
        }
        return Mathf.Clamp01((float)Time / CurrentMoveTime);
    }

    public void StartTick()
    {
        // colours, names and route flags are also changed from outside, so the save is rebuilt every tick
        PrevSaveValid = false;
        WaitingThisTick = false;
        LoadingThisTick = false;
        UnloadingThisTick = false;
        if (Data == null)
        {
            return;
        }
        // A zeppelin placed in territory that is not the player's stays idle until the cell's
        // territory value becomes 0. It then joins the normal tick from that same tick on.
        if (SpawnedInTerritory)
        {
            if (!Logic.IsOnMap(Coordinate) || ActiveComponent.Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0)
            {
                return;
            }
            // its territory was bought: it is the player's now
            SpawnedInTerritory = false;
        }

        // CheckPath may reset PathId, stop a leg whose target changed, or set the pause flag
        // before anything below is decided.
        CheckPath();
        if (PathId == -1 || PausedBecouseNoWalidPath)
        {
            LeaveDock();
            return;
        }
        if (!PathInited)
        {
            // The first leg starts from where the zeppelin stands. Because StartLeg sets
            // PathInited, the next tick skips this step.
            StartLeg(Coordinate, Route.Path[PathId].Coord);
        }
        // Still in flight; EndTick advances Time until it reaches CurrentMoveTime.
        if (Time < CurrentMoveTime)
        {
            return;
        }

        ZeppelinDockPoint point = Route.Path[PathId];
        Dock dock = GetDock(point.Coord);
        // The dock is gone, is a blueprint, or its cell is no longer the player's. The zeppelin
        // waits where it arrived without claiming anything.
        if (dock == null)
        {
            return;
        }
        if (!TryOccupy(dock))
        {
            WaitingThisTick = true;
            return;
        }
        // Unloading takes at least one tick of its own. After WasDrop is set the method returns,
        // so loading starts on the next tick at the earliest.
        if (!WasDrop)
        {
            Unload(dock);
            // With UnloadUntilEmpty the zeppelin stays while it still carries anything this dock's
            // output slots accept.
            if (point.UnloadUntilEmpty && !dock.UnloadDisabled && HasCargoFor(dock))
            {
                UnloadingThisTick = true;
                return;
            }
            WasDrop = true;
            return;
        }
        Load(dock);
        // With LoadUntilFull it stays while the dock's item still fits. Otherwise Depart starts
        // the next leg on this same tick.
        if (point.LoadUntilFull && !dock.LoadDisabled && !IsFullFor(dock))
        {
            LoadingThisTick = true;
            return;
        }
        Depart(dock);
    }

    public void EndTick()
    {
        if (Data == null || !PathInited || SpawnedInTerritory || PausedBecouseNoWalidPath)
        {
            return;
        }
        if (Time < CurrentMoveTime)
        {
            Time++;
            PrevSaveValid = false;
            Coordinate = new Vector3Int(
                Mathf.RoundToInt(Mathf.Lerp(CurFrom.x, CurTo.x, GetCurTime())),
                Mathf.RoundToInt(Mathf.Lerp(CurFrom.y, CurTo.y, GetCurTime())),
                CurTo.z);
        }
    }

    private void StartLeg(Vector3Int from, Vector3Int to)
    {
        CurFrom = from;
        CurTo = to;
        Time = 0;
        float distance = new Vector2(to.x - from.x, to.y - from.y).magnitude;
        if (distance <= 0f)
        {
            CurrentMoveTime = 0;
        }
        else
        {
            CurrentMoveTime = Mathf.Max(1, Mathf.CeilToInt(distance / Mathf.Max(Data.Speed, 0.01f)));
        }
        PathInited = true;
        WasDrop = false;
        PrevSaveValid = false;
    }

    // stops where it is; the next tick starts a new leg from here to Route.Path[PathId]
    private void StopMoving()
    {
        // CurFrom and CurTo fall back to Coordinate once PathInited is false, so no stale target
        // remains.
        PathInited = false;
        Time = 0;
        CurrentMoveTime = 0;
        WasDrop = false;
        PrevSaveValid = false;
    }

    private void Depart(Dock dock)
    {
        if (dock.DockOccupied == Id)
        {
            dock.DropDockOccupation();
        }
        if (PathId >= Route.Path.Count - 1)
        {
            NoInterractionsInLastTrip = !interractedInTrip;
            interractedInTrip = false;
        }
        PathId = (PathId + 1) % Route.Path.Count;
        StartLeg(Coordinate, Route.Path[PathId].Coord);
    }

    private bool TryOccupy(Dock dock)
    {
        if (dock.DockOccupied == Id)
        {
            return true;
        }
        if (dock.DockOccupied != -1)
        {
            int occupant = dock.DockOccupied;
            Zeppelin other = ActiveComponent.Model.CurrentData.Zeppelins.Find(z => z.Id == occupant);
            if (other != null && other.PathInited && other.Coordinate == dock.Coordinate)
            {
                return false;
            }
        }
        dock.DockOccupied = Id;
        dock.PrevSaveValid = false;
        return true;
    }

    private void LeaveDock()
    {
        foreach (string id in ActiveComponent.Model.DockIds)
        {
            if (!ActiveComponent.Model.CurrentData.BuildingsDict.ContainsKey(id))
            {
                continue;
            }
            foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[id])
            {
                Dock dock = b as Dock;
                if (dock != null && dock.DockOccupied == Id)
                {
                    dock.DropDockOccupation();
                }
            }
        }
    }

    // a usable dock: placed (not a blueprint) in the player's territory
    private static Dock GetDock(Vector3Int coord)
    {
        // Blueprints are skipped. If the building found at the cell is not a Dock, the cast yields
        // null, which callers treat as no dock.
        if (!Logic.IsOnMap(coord) || ActiveComponent.Model.CurrentData.Territories[coord.x, coord.y] != 0)
        {
            return null;
        }
        foreach (string id in ActiveComponent.Model.DockIds)
        {
            if (!ActiveComponent.Model.CurrentData.BuildingsDict.ContainsKey(id))
            {
                continue;
            }
            foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[id])
            {
                if (b.Coordinate == coord && !b.Blueprint)
                {
                    return b as Dock;
                }
            }
        }
        return null;
    }

    private static List<Dock> GetAvailableDocks(int depth)
    {
        List<Dock> docks = new List<Dock>();
        foreach (string id in ActiveComponent.Model.DockIds)
        {
            if (!ActiveComponent.Model.CurrentData.BuildingsDict.ContainsKey(id))
            {
                continue;
            }
            foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[id])
            {
                Dock dock = b as Dock;
                if (dock == null || dock.Blueprint || dock.Coordinate.z != depth)
                {
                    continue;
                }
                if (ActiveComponent.Model.CurrentData.Territories[dock.Coordinate.x, dock.Coordinate.y] != 0)
                {
                    continue;
                }
                docks.Add(dock);
            }
        }
        return docks;
    }

    private static bool IsDragSource(BasePocket pocket)
    {
        DragNDropController dnd = ActiveComponent.Controller.DragNDropController;
        return dnd != null && dnd.SourceInited && dnd.Source == pocket;
    }

    // output slot of the dock for this item: same quality, else a lower one when the dock downgrades,
    // else (assign) an empty slot that takes the item type
    private static int FindOutputSlot(Dock dock, string itemType, int quality, bool assign)
    {
        // Slots are compared by index across both output lists, up to the shorter one. Example:
        // the slots hold iron at quality 2 and quality 0; for iron at quality 3 with downgrade on,
        // there is no exact match, so the quality-2 slot wins as the highest lower quality.
        int count = Mathf.Min(dock.ItemSlotsOutput.Count, dock.QualitySlotsOutput.Count);
        for (int k = 0; k < count; k++)
        {
            if (dock.ItemSlotsOutput[k] == itemType && dock.QualitySlotsOutput[k] == quality)
            {
                return k;
            }
        }
        if (dock.OutItemDowngrade)
        {
            int best = -1;
            for (int k = 0; k < count; k++)
            {
                if (dock.ItemSlotsOutput[k] == itemType && dock.QualitySlotsOutput[k] < quality && (best < 0 || dock.QualitySlotsOutput[k] > dock.QualitySlotsOutput[best]))
                {
                    best = k;
                }
            }
            if (best >= 0)
            {
                return best;
            }
        }
        // Only Unload assigns. Assigning writes the item into the dock's empty slot even when
        // nothing then fits into it. HasCargoFor passes false so that it only checks.
        if (assign)
        {
            for (int k = 0; k < count; k++)
            {
                if (string.IsNullOrEmpty(dock.ItemSlotsOutput[k]))
                {
                    dock.SetDataToSlot(itemType, quality, false, k);
                    return k;
                }
            }
        }
        return -1;
    }

    // cats go from one cat pocket to the other while it has room
    private void MoveCats(Dock dock, CatDockPocket from, CatDockPocket to)
    {
        // PeekCat is read again on each pass. The loop stops at the first cat the destination
        // refuses, so the cats behind it stay where they are.
        while (from.TotalCount > 0 && to.CanReceive(from.PeekCat()))
        {
            CatData cat = from.PeekCat();
            from.Remove(cat);
            to.Add(cat);
            dock.PrevSaveValid = false;
            interractedInTrip = true;
        }
    }

    private void Unload(Dock dock)
    {
        // With unloading disabled or the output pocket being dragged, nothing is unloaded, cats
        // included.
        if (dock.UnloadDisabled || IsDragSource(dock.OutDockPocket))
        {
            return;
        }
        CatDock catDock = dock as CatDock;
        if (catDock != null)
        {
            MoveCats(dock, ZCatPocket, catDock.OutCatPocket);
        }
        for (int i = 0; i < ZPockets.Count; i++)
        {
            SingleTypePocket pocket = ZPockets[i];
            if (pocket.TotalCount <= 0 || string.IsNullOrEmpty(PocketsType[i]) || IsDragSource(pocket))
            {
                continue;
            }
            string itemType = PocketsType[i];
            int quality = PocketsQuality[i];
            int slot = FindOutputSlot(dock, itemType, quality, true);
            if (slot < 0)
            {
                continue;
            }
            int slotQuality = dock.QualitySlotsOutput[slot];
            int moved = Mathf.Min(pocket.TotalCount, dock.OutDockPocket.GetReceivableCount(itemType, slotQuality));
            if (moved <= 0)
            {
                continue;
            }
            pocket.RemoveItems(itemType, quality, moved);
            dock.OutDockPocket.AddItems(itemType, slotQuality, moved);
            dock.PrevSaveValid = false;
            interractedInTrip = true;
            // An emptied pocket is made free again, so Load can give it a different item later.
            if (pocket.TotalCount <= 0)
            {
                SetDataToSlot(string.Empty, i, 0);
            }
        }
    }

    private void Load(Dock dock)
    {
        SingleTypePocket from = dock.InPocket;
        if (dock.LoadDisabled || from == null || IsDragSource(from))
        {
            return;
        }
        CatDock catDock = dock as CatDock;
        if (catDock != null)
        {
            MoveCats(dock, catDock.InCatPocket, ZCatPocket);
        }
        string itemType = from.Item;
        int quality = from.Quaility;
        if (string.IsNullOrEmpty(itemType) || from.TotalCount <= 0)
        {
            return;
        }
        // first the pockets that already carry this item, then the free ones
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < ZPockets.Count; i++)
            {
                if (from.TotalCount <= 0)
                {
                    return;
                }
                SingleTypePocket pocket = ZPockets[i];
                if (IsDragSource(pocket))
                {
                    continue;
                }
                bool same = PocketsType[i] == itemType && PocketsQuality[i] == quality;
                bool free = string.IsNullOrEmpty(PocketsType[i]) && pocket.TotalCount == 0;
                if (pass == 0 ? !same : !free)
                {
                    continue;
                }
                // A free pocket is typed for the item before filling, because SetDataToSlot sets
                // its specified limit.
                if (pass == 1)
                {
                    SetDataToSlot(itemType, i, quality);
                }
                int moved = Mathf.Min(from.TotalCount, pocket.GetReceivableCount(itemType, quality));
                if (moved <= 0)
                {
                    continue;
                }
                from.RemoveItems(itemType, quality, moved);
                pocket.AddItems(itemType, quality, moved);
                dock.PrevSaveValid = false;
                interractedInTrip = true;
            }
        }
    }

    // still carries something this dock takes
    private bool HasCargoFor(Dock dock)
    {
        // A free output slot could take any item, so then any cargo counts. Otherwise some pocket
        // must match a slot under FindOutputSlot's rules, without assigning.
        bool freeSlot = dock.ItemSlotsOutput.Contains(string.Empty);
        for (int i = 0; i < ZPockets.Count; i++)
        {
            if (ZPockets[i].TotalCount <= 0 || string.IsNullOrEmpty(PocketsType[i]))
            {
                continue;
            }
            if (freeSlot || FindOutputSlot(dock, PocketsType[i], PocketsQuality[i], false) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    // no room left for the item this dock gives (or for anything, while the dock has no item yet)
    private bool IsFullFor(Dock dock)
    {
        // A free pocket of positive size means room for anything. When the dock has no item yet,
        // any pocket below its limit counts as room.
        if (dock.InPocket == null)
        {
            return true;
        }
        string itemType = dock.InPocket.Item;
        int quality = dock.InPocket.Quaility;
        for (int i = 0; i < ZPockets.Count; i++)
        {
            if (string.IsNullOrEmpty(PocketsType[i]) && ZPockets[i].TotalCount == 0)
            {
                if (PocketSize() > 0)
                {
                    return false;
                }
                continue;
            }
            if (string.IsNullOrEmpty(itemType))
            {
                if (ZPockets[i].TotalCount < ZPockets[i].Limit)
                {
                    return false;
                }
            }
            else if (PocketsType[i] == itemType && PocketsQuality[i] == quality && ZPockets[i].GetReceivableCount(itemType, quality) > 0)
            {
                return false;
            }
        }
        return true;
    }

    public void SetDataToSlot(string itemType, int slot, int quality)
    {
        PrevSaveValid = false;
        if (slot < 0 || slot >= ZPockets.Count)
        {
            return;
        }
        if (itemType == null)
        {
            itemType = string.Empty;
        }
        string oldKey = Logic.ItemKeyFromQuality(PocketsType[slot], PocketsQuality[slot]);
        string newKey = Logic.ItemKeyFromQuality(itemType, quality);
        if (oldKey == newKey)
        {
            return;
        }
        SingleTypePocket pocket = ZPockets[slot];
        if (pocket.TotalCount > 0)
        {
            pocket.MoveAllToPocket();
            ActiveComponent.Model.CurrentData.PlayerPocket.PrevSaveValid = false;
        }
        // Freeing a pocket also drops its quality to 0. An empty PocketsType with quality 0 is the
        // shape that Load and IsFullFor test for.
        if (itemType.Length == 0)
        {
            pocket.Clear();
            pocket.Limit = PocketSize();
            quality = 0;
        }
        else
        {
            pocket.SetSpecifiedLimit(itemType, quality, PocketSize());
        }
        pocket.PocketUpdated = true;
        PocketsType[slot] = itemType;
        PocketsQuality[slot] = quality;
    }

    // all the cargo goes to the player's pocket and the pockets become free
    public void DropPockets()
    {
        // Every pocket ends free with the full limit, whatever it held. The player's pocket is
        // marked for saving only when something moved into it.
        PrevSaveValid = false;
        for (int i = 0; i < ZPockets.Count; i++)
        {
            SingleTypePocket pocket = ZPockets[i];
            if (pocket.TotalCount > 0)
            {
                pocket.MoveAllToPocket();
                ActiveComponent.Model.CurrentData.PlayerPocket.PrevSaveValid = false;
            }
            pocket.Clear();
            pocket.Limit = PocketSize();
            pocket.PocketUpdated = true;
            PocketsType[i] = string.Empty;
            PocketsQuality[i] = 0;
        }
    }

    // validates the path: at least two docks, each a usable dock on the zeppelin's depth;
    // keeps PathId in range and drops a leg whose target is no longer Route.Path[PathId]
    public void CheckPath()
    {
        // Example: two docks where the second lies at another depth gives a paused path. A
        // one-dock path is also paused, since fewer than two points never count as valid.
        if (Route == null)
        {
            Route = new ZeppelinRoute();
        }
        if (Route.Path.Count == 0)
        {
            PathId = -1;
            if (PathInited)
            {
                LeaveDock();
                StopMoving();
            }
            // An empty path pauses the zeppelin, unless it is still waiting in foreign territory.
            PausedBecouseNoWalidPath = !SpawnedInTerritory;
            return;
        }
        if (PathId < 0 || PathId >= Route.Path.Count)
        {
            PathId = 0;
        }
        // The leg's target was edited away. Stopping here lets the next StartTick fly from the
        // current Coordinate to the new Route.Path[PathId].
        if (PathInited && CurTo != Route.Path[PathId].Coord)
        {
            LeaveDock();
            StopMoving();
        }
        bool valid = Route.Path.Count >= 2;
        foreach (ZeppelinDockPoint point in Route.Path)
        {
            if (!valid)
            {
                break;
            }
            valid = point.Coord.z == Coordinate.z && GetDock(point.Coord) != null;
        }
        PausedBecouseNoWalidPath = !valid;
    }

    // leaves its route and subroute (removing a dummy route left empty)
    private void LeaveRoute()
    {
        // Clears the route ids even when the zeppelin was on no route.
        if (RouteId != -1)
        {
            Logic.DeleteZeppelinFromRoute(RouteId, this);
        }
        RouteId = -1;
        SubRouteId = 0;
    }

    // after an edit of its own path the zeppelin goes to the route with the same docks (or a new one)
    private void FitToRoute()
    {
        // An empty path is not matched against the routes; the zeppelin just leaves its route.
        if (Route.Path.Count == 0)
        {
            LeaveRoute();
            return;
        }
        Logic.TryToFitPathToRoute(this);
    }

    private void ResetPath()
    {
        LeaveDock();
        Route = new ZeppelinRoute();
        PathId = -1;
        StopMoving();
        NoInterractionsInLastTrip = false;
        interractedInTrip = false;
    }

    // puts the zeppelin on the subroute (null: on no route), flying its own copy of the path
    public void SetRoute(ZeppelinRoute subRoute)
    {
        // When joining a route, the heading is kept where possible. It stays on the current leg's
        // target if the new path holds it, else the dock at the zeppelin's own cell, else the
        // first point. Example: old path A,B,C heading to B, new path C,B gives PathId 1.
        PrevSaveValid = false;
        ZeppelinRouteWithSubroutes newRoute = null;
        if (subRoute != null)
        {
            newRoute = ActiveComponent.Model.CurrentData.ZeppelinRoutes.Find(r => r.RouteId == subRoute.RouteId);
        }
        if (RouteId != -1)
        {
            bool sameRoute = subRoute != null && subRoute.RouteId == RouteId;
            // The third argument tells the route code whether the zeppelin is moving to a
            // different route.
            Logic.DeleteZeppelinFromRoute(RouteId, this, !sameRoute);
        }

        if (subRoute == null)
        {
            RouteId = -1;
            SubRouteId = 0;
            ResetPath();
            CheckPath();
            return;
        }

        // The target is read from the old Route before that route is replaced.
        Vector3Int? target = null;
        if (PathId >= 0 && PathId < Route.Path.Count)
        {
            target = Route.Path[PathId].Coord;
        }
        RouteId = subRoute.RouteId;
        SubRouteId = subRoute.SubRouteId;
        // The route's colour scheme is applied only when the route is found in ZeppelinRoutes. The
        // subroute always gives the secondary scheme.
        if (newRoute != null)
        {
            ColorScheme = newRoute.ColorScheme;
        }
        SecondaryColorScheme = subRoute.SecondaryColorScheme;
        Route = new ZeppelinRoute(subRoute.Path, subRoute.RouteId, subRoute.SubRouteId);
        Route.SecondaryColorScheme = subRoute.SecondaryColorScheme;

        PathId = -1;
        if (target.HasValue)
        {
            PathId = Route.Path.FindIndex(p => p.Coord == target.Value);
        }
        if (PathId < 0)
        {
            PathId = Route.Path.FindIndex(p => p.Coord == Coordinate);
        }
        if (PathId < 0 && Route.Path.Count > 0)
        {
            PathId = 0;
        }
        subRoute.AddZepelin(this);
        NoInterractionsInLastTrip = false;
        interractedInTrip = false;
        CheckPath();
    }

    public void SetSubRoute(ZeppelinRoute subRoute)
    {
        if (subRoute == null)
        {
            return;
        }
        SetRoute(subRoute);
    }

    // the route this zeppelin is on is deleted
    public void ClearRoute()
    {
        // Detaches from the route's subroute entry, then clears the path and pauses, since an
        // empty path fails CheckPath.
        PrevSaveValid = false;
        ZeppelinRouteWithSubroutes route = ActiveComponent.Model.CurrentData.ZeppelinRoutes.Find(r => r.RouteId == RouteId);
        if (route != null)
        {
            route.RemoveZeppelin(this, SubRouteId);
        }
        RouteId = -1;
        SubRouteId = 0;
        ResetPath();
        CheckPath();
    }

    // the zeppelin is removed from the map
    public void ClearZeppelin()
    {
        // Cargo goes to the player's pocket first, then the zeppelin leaves its route and its path
        // is reset, releasing any dock it held.
        PrevSaveValid = false;
        DropPockets();
        LeaveRoute();
        ResetPath();
    }

    public void PasteConfig(Zeppelin other)
    {
        if (other == null || other == this)
        {
            return;
        }
        PrevSaveValid = false;
        if (other.RouteId != RouteId)
        {
            DropPockets();
        }
        ZeppelinRoute subRoute = null;
        ZeppelinRouteWithSubroutes route = ActiveComponent.Model.CurrentData.ZeppelinRoutes.Find(r => r.RouteId == other.RouteId);
        if (route != null)
        {
            subRoute = route.SubRoutes.Find(s => s.SubRouteId == other.SubRouteId);
        }
        if (subRoute != null)
        {
            SetRoute(subRoute);
        }
        else if (other.Route.Path.Count > 0)
        {
            LeaveRoute();
            LeaveDock();
            // The other zeppelin's path with no route ids. FitToRoute then looks for a route with
            // the same docks.
            Route = new ZeppelinRoute(other.Route.Path, -1, 0);
            PathId = -1;
            StopMoving();
            FitToRoute();
            CheckPath();
        }
        else
        {
            SetRoute(null);
        }
        ColorScheme = other.ColorScheme;
        SecondaryColorScheme = other.SecondaryColorScheme;
    }

    public void AddDock(Dock dock)
    {
        if (dock == null)
        {
            return;
        }
        AddDock(dock.Coordinate);
    }

    // updateRoute: an edit of this zeppelin alone (it then joins the matching route);
    // false when the route itself was edited and passes the change on
    public void AddDock(Vector3Int coord, bool updateRoute = true)
    {
        // The MaxPath limit applies only to edits of this zeppelin alone; 0 or less means no
        // limit. Example: MaxPath 4 with 4 points already ignores the call.
        if (updateRoute && Data != null && Data.MaxPath > 0 && Route.Path.Count >= Data.MaxPath)
        {
            return;
        }
        PrevSaveValid = false;
        Route.Path.Add(new ZeppelinDockPoint(coord));
        if (updateRoute)
        {
            FitToRoute();
        }
        CheckPath();
    }

    // adds the first usable dock not yet on the path, else one that differs from the last dock
    public void AddNextDock()
    {
        // Example: when docks A and B are both on the path A,B, the last dock B is excluded, so A
        // is added. If the only dock is B, it is added again.
        if (Data != null && Data.MaxPath > 0 && Route.Path.Count >= Data.MaxPath)
        {
            return;
        }
        List<Dock> docks = GetAvailableDocks(Coordinate.z);
        if (docks.Count == 0)
        {
            return;
        }
        foreach (Dock dock in docks)
        {
            if (Route.Path.Find(p => p.Coord == dock.Coordinate) == null)
            {
                AddDock(dock.Coordinate);
                return;
            }
        }
        List<Dock> others = docks;
        if (Route.Path.Count > 0)
        {
            Vector3Int last = Route.Path[Route.Path.Count - 1].Coord;
            others = docks.FindAll(d => d.Coordinate != last);
            if (others.Count == 0)
            {
                others = docks;
            }
        }
        AddDock(others.GetRandomItem().Coordinate);
    }

    public void ChangeDockInPath(int id, Vector3Int coord, bool updateRoute = true)
    {
        if (id < 0 || id >= Route.Path.Count)
        {
            return;
        }
        PrevSaveValid = false;
        Route.Path[id].Coord = coord;
        if (updateRoute)
        {
            FitToRoute();
        }
        CheckPath();
    }

    public void RemoveDockInPath(int id, bool updateRoute = true)
    {
        if (id < 0 || id >= Route.Path.Count)
        {
            return;
        }
        PrevSaveValid = false;
        Route.Path.RemoveAt(id);
        if (id < PathId)
        {
            PathId--;
        }
        if (PathId >= Route.Path.Count)
        {
            PathId = Route.Path.Count > 0 ? 0 : -1;
        }
        if (updateRoute)
        {
            FitToRoute();
        }
        CheckPath();
    }

    public void SwapWithNeigh(int curId, int neigh, bool updateRoute = true)
    {
        if (curId < 0 || neigh < 0 || curId >= Route.Path.Count || neigh >= Route.Path.Count)
        {
            return;
        }
        PrevSaveValid = false;
        ZeppelinDockPoint t = Route.Path[curId];
        Route.Path[curId] = Route.Path[neigh];
        Route.Path[neigh] = t;
        if (PathId == curId)
        {
            PathId = neigh;
        }
        else if (PathId == neigh)
        {
            PathId = curId;
        }
        if (updateRoute)
        {
            FitToRoute();
        }
        CheckPath();
    }

    public void MaybeDockIsMoved(Vector3Int from, Vector3Int to)
    {
        bool changed = false;
        foreach (ZeppelinDockPoint point in Route.Path)
        {
            if (point.Coord == from)
            {
                point.Coord = to;
                changed = true;
            }
        }
        if (!changed)
        {
            return;
        }
        PrevSaveValid = false;
        if (PathInited && CurTo == from)
        {
            if (Time >= CurrentMoveTime && Coordinate == from)
            {
                // docked there: the dock carries it along
                Coordinate = to;
                CurFrom = to;
                CurTo = to;
                Time = 0;
                CurrentMoveTime = 0;
            }
            else
            {
                bool wasDrop = WasDrop;
                StartLeg(Coordinate, to);
                WasDrop = wasDrop;
            }
        }
        CheckPath();
    }

    public void TryRemoveDock(Building dock)
    {
        if (dock == null)
        {
            return;
        }
        for (int i = Route.Path.Count - 1; i >= 0; i--)
        {
            if (Route.Path[i].Coord == dock.Coordinate)
            {
                RemoveDockInPath(i, false);
            }
        }
    }

    public string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid) { return prevSave; }
        Zeppelin curZeppelin = this;
        StringWriter stringWriter = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
        {
            writer.WriteStartObject();

            writer.WritePropertyName("$type");
            writer.WriteValue("Zeppelin, Assembly-CSharp");

            writer.WritePropertyName("Data");
            serializer.Serialize(writer, curZeppelin.Data);

            writer.WritePropertyName("Id");
            writer.WriteValue(curZeppelin.Id);

            writer.WritePropertyName("Name");
            writer.WriteValue(curZeppelin.Name);

            writer.WritePropertyName("Coordinate");
            serializer.Serialize(writer, curZeppelin.Coordinate);

            writer.WritePropertyName("RouteId");
            writer.WriteValue(curZeppelin.RouteId);

            writer.WritePropertyName("SubRouteId");
            writer.WriteValue(curZeppelin.SubRouteId);

            writer.WritePropertyName("ColorScheme");
            writer.WriteValue(curZeppelin.ColorScheme);

            writer.WritePropertyName("SecondaryColorScheme");
            writer.WriteValue(curZeppelin.SecondaryColorScheme);

            if (curZeppelin.SpawnedInTerritory)
            {
                writer.WritePropertyName("SpawnedInTerritory");
                writer.WriteValue(true);
            }

            if (curZeppelin.ForceHideWarnings)
            {
                writer.WritePropertyName("ForceHideWarnings");
                writer.WriteValue(true);
            }

            writer.WritePropertyName("Route");
            serializer.Serialize(writer, curZeppelin.Route);

            writer.WritePropertyName("PathId");
            writer.WriteValue(curZeppelin.PathId);

            if (curZeppelin.PathInited)
            {
                writer.WritePropertyName("PathInited");
                writer.WriteValue(true);

                writer.WritePropertyName("CurFrom");
                serializer.Serialize(writer, curZeppelin.CurFrom);

                writer.WritePropertyName("CurTo");
                serializer.Serialize(writer, curZeppelin.CurTo);

                writer.WritePropertyName("CurrentMoveTime");
                writer.WriteValue(curZeppelin.CurrentMoveTime);

                writer.WritePropertyName("Time");
                writer.WriteValue(curZeppelin.Time);
            }

            if (curZeppelin.WasDrop)
            {
                writer.WritePropertyName("WasDrop");
                writer.WriteValue(true);
            }

            if (curZeppelin.NoInterractionsInLastTrip)
            {
                writer.WritePropertyName("NoInterractionsInLastTrip");
                writer.WriteValue(true);
            }

            if (curZeppelin.interractedInTrip)
            {
                writer.WritePropertyName("InterractedInTrip");
                writer.WriteValue(true);
            }

            if (curZeppelin.ExtraPocketSize > 0)
            {
                writer.WritePropertyName("ExtraPocketSize");
                writer.WriteValue(curZeppelin.ExtraPocketSize);
            }

            writer.WritePropertyName("ZPockets");
            writer.WriteStartArray();
            foreach (SingleTypePocket item in curZeppelin.ZPockets)
            {
                serializer.Serialize(writer, item);
            }
            writer.WriteEndArray();

            writer.WritePropertyName("ZCatPocket");
            serializer.Serialize(writer, curZeppelin.ZCatPocket);

            writer.WritePropertyName("PocketsType");
            writer.WriteStartArray();
            foreach (string item in curZeppelin.PocketsType)
            {
                writer.WriteValue(item);
            }
            writer.WriteEndArray();

            writer.WritePropertyName("PocketsQuality");
            writer.WriteStartArray();
            foreach (int item in curZeppelin.PocketsQuality)
            {
                writer.WriteValue(item);
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        // The text stays cached until a change clears PrevSaveValid. StartTick clears it on every
        // tick.
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
}
