/*
 * Keeps a multi-tile storage building where each map tile in Points holds at most one item kind
 * and quality, up to maxPerPoint units, with ResourcesList parallel to Points and PointToId
 * mapping a key from Logic.StockIdHelper back to that shared index. Incoming items are checked by
 * CanReceive, which keeps per-tick totals and asks CanFitRecievedOnThisTick whether they fit.
 * OnItemReceived then places each item on the nearest matching tile. Items leave through
 * RemoveItemWithCoord, the pocket moves and the PeekClosestItem searches. UpdateTiles rebuilds the
 * derived counts, limits and index map after any change to the tile set, and DropTickStats resets
 * per-tick state. Footprints can be merged (AddStock), removed (DeleteStock) or split into
 * connected pieces (TrySplitStocks), and every mutator clears PrevSaveValid so ToJson rebuilds its
 * cached text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Newtonsoft.Json.JsonConverter(converterType: typeof(GlobalSettings.JsonManualConverter))]
public class Stock : Building
{
    /// <summary>
    /// Capacity of one tile; UpdateTiles and both Init overloads reset it to 10 and then add
    /// ExtraSize from every researched upgrade whose ParentId is this building's Id.
    /// </summary>
    public int maxPerPoint = 10;
    /// <summary>
    /// Tile coordinates owned by this stock; the index of a tile here is the same index used in
    /// ResourcesList and stored in PointToId, so the two lists must be added to and removed from
    /// together.
    /// </summary>
    public List<Vector3Int> Points = new List<Vector3Int>();
    /// <summary>
    /// Bottom-left corner of each Width by Height footprint merged into this stock; DeleteStock and
    /// TrySplitStocks rebuild footprints from these corners.
    /// </summary>
    public List<Vector3Int> StartPoints = new List<Vector3Int>();
    public List<Pair<string, int>> Resources;
    /// <summary>
    /// Contents per tile, parallel to Points: First is the item id, Second the unit count and Third
    /// the quality, while null marks an empty tile.
    /// </summary>
    [NonSerialized]
    public List<Triple<string, int, int>> ResourcesList = new List<Triple<string, int, int>>();
    /// <summary>
    /// Holds the same Triple objects as ResourcesList for tiles with a count between 1 and
    /// maxPerPoint - 1; removals use reference equality, so entries must not be replaced by copies.
    /// </summary>
    [NonSerialized]
    public List<Triple<string, int, int>> NotFullNotEmptyResourcesList = new List<Triple<string, int, int>>();
    /// <summary>
    /// Maps the key Logic.StockIdHelper gives for a tile's x and y to that tile's index in Points
    /// and ResourcesList; it is rebuilt in Points order by UpdateTiles.
    /// </summary>
    public Dictionary<string, int> PointToId;

    /// <summary>
    /// Tiles that lost items this tick; DropTickStats copies them into dirtyCoords and then clears
    /// this list.
    /// </summary>
    [NonSerialized]
    public List<Vector3Int> ItemsFrommCoordsGone = new List<Vector3Int>();

    /// <summary>
    /// Tiles whose contents changed recently; kept for one extra tick through
    /// ItemsAddedOrRemovedCounter.
    /// </summary>
    [NonSerialized]
    public List<Vector3Int> dirtyCoords = new List<Vector3Int>();

    /// <summary>
    /// Set to 2 on every change and decremented once per DropTickStats, so dirtyCoords survives the
    /// tick of the change and the next one.
    /// </summary>
    public int ItemsAddedOrRemovedCounter;
    /// <summary>
    /// Total unit capacity, Points.Count * maxPerPoint once UpdateTiles has run; CanReceive rejects
    /// everything while the stock holds that many or more.
    /// </summary>
    public int ItemsLimit = -1;
    public int TotalItemsCount;
    /// <summary>
    /// Units accepted by CanReceive since the last ReceivedOnThisTickClear, summed over all item
    /// keys.
    /// </summary>
    private int sumItemsReceivedOnThisTick = 0;
    /// <summary>
    /// Counts tiles whose ResourcesList entry is null, that is tiles with room for a new item kind.
    /// </summary>
    public int FullEmptyTiles;
    [SerializeField]
    private int quality = 0;
    /// <summary>
    /// Scratch fields reused between calls, holding the last computed item key and item id.
    /// </summary>
    private string keyCheck = string.Empty;
    private Dictionary<string, int> bufRecieved = new Dictionary<string, int>();
    /// <summary>
    /// Item keys ever seen here; InitBufRecieved seeds a zero entry for each one.
    /// </summary>
    private List<string> KnownItemsidInThisStock = new List<string>();
    private string id = string.Empty;
    private string fullKeyCheck = string.Empty;

    /// <summary>
    /// Once set, CanReceive and both PeekClosestItem overloads refuse to work until DropTickStats
    /// clears it.
    /// </summary>
    public bool InterractedManuallyThisTick = false;

    /// <summary>
    /// Called once per tick: records the tiles that changed into dirtyCoords, clears every per-tick
    /// collection and ages the dirty counter.
    /// </summary>
    public override void DropTickStats()
    {
        if (ItemsReceived.Count > 0 || ItemsFrommCoordsGone.Count > 0)
        {
            ItemsAddedOrRemovedCounter = 2;
            foreach (ItemData received in ItemsReceived)
            {
                dirtyCoords.Add(received.Coord);
            }
            foreach (Vector3Int gone in ItemsFrommCoordsGone)
            {
                dirtyCoords.Add(gone);
            }
        }

        ItemsReceived.Clear();
        ItemsFrommCoordsGone.Clear();

        Destroyed = false;
        receivedFrom.Clear();

        // With multithreading on, existing keys are kept and only their values zeroed, so the
        // dictionary's key set stays unchanged.
        if (!ActiveComponent.Model.GlobalData.MultiThreading)
            receivedOnThisTick.Clear();
        else
        {
            foreach (string key in receivedOnThisTick.Keys.ToList())
            {
                receivedOnThisTick[key] = 0;
            }
        }

        grabbedFromPoints.Clear();

        InterractedManuallyThisTick = false;

        // Example: a change sets the counter to 2, this line lowers it to 1 and dirtyCoords is
        // kept; a quiet next tick lowers it to 0 and the list is cleared.
        ItemsAddedOrRemovedCounter--;
        if (ItemsAddedOrRemovedCounter == 0)
        {
            dirtyCoords.Clear();
        }

    }
    public override bool IsStock()
    {
        return true;
    }
    public override void NextRecalc()
    {
    }
    /// <summary>
    /// Counts units of one item kind and quality that could still be stored: an empty tile adds
    /// maxPerPoint, a tile of the same kind adds its free room, and others add nothing. Example
    /// with maxPerPoint 10 and tiles [empty, wood 7, stone 3], asking for wood gives 10 + 3 = 13.
    /// It also records the key as known to this stock.
    /// </summary>
    public int GetReceivableCount(string itemType, int itemQuality = 0)
    {
        keyCheck = Logic.ItemKeyFromQuality(itemType, itemQuality);
        if (!KnownItemsidInThisStock.Contains(keyCheck))
            KnownItemsidInThisStock.Add(keyCheck);

        int retValue = 0;

        foreach (Triple<string, int, int> curRes in ResourcesList)
        {
            if (curRes == null)
                retValue += maxPerPoint;
            else if (curRes.First == itemType && curRes.Third == itemQuality)
                retValue += maxPerPoint - curRes.Second;
        }

        return retValue;
    }

    /// <summary>
    /// Invalidates the cached save and rebuilds all derived tile state from the current Points.
    /// </summary>
    public override void AddSize(int size)
    {
        PrevSaveValid = false;

        UpdateTiles();
    }

    /// <summary>
    /// Empties every tile into the player's pocket and resets the counters directly, without
    /// calling UpdateTiles. It also flags the stock as touched by hand for this tick.
    /// </summary>
    public void MoveAllToPocket()
    {
        PrevSaveValid = false;
        foreach (Vector3Int p in Points)
        {
            ItemsFrommCoordsGone.Add(p);
        }
        for (int i = 0; i < ResourcesList.Count; i++)
        {
            if (ResourcesList[i] != null)
            {
                ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(
                    ResourcesList[i].First,
                    ResourcesList[i].Third,
                    ResourcesList[i].Second,
                    true);
                ResourcesList[i] = null;
            }
        }
        NotFullNotEmptyResourcesList.Clear();
        // Every tile is now null, so all of them count as empty.
        FullEmptyTiles = ResourcesList.Count;
        TotalItemsCount = 0;

        InterractedManuallyThisTick = true;

        MarkAllTilesAsInteracted();
    }
    /// <summary>
    /// Adds each tile to both InterractedInLastTicks collections and adds 2 per tile to the running
    /// total, matching the two additions.
    /// </summary>
    public void MarkAllTilesAsInteracted()
    {
        foreach (Vector3Int p in Points)
        {
            ActiveComponent.Model.InterractedInLastTicks[0].Add(p);
            ActiveComponent.Model.InterractedInLastTicks[1].Add(p);
            ActiveComponent.Model.TotalInterractedTilesInTime += 2;
        }
    }

    /// <summary>
    /// Moves half of each tile, rounded down but at least one unit, to the pocket. Example: a tile
    /// of 7 gives 3 and keeps 4, and a tile of 1 gives its last unit and becomes empty.
    /// </summary>
    public void MoveHalfToPocket()
    {
        PrevSaveValid = false;
        foreach (Vector3Int p in Points)
        {
            ItemsFrommCoordsGone.Add(p);
        }
        for (int i = 0; i < ResourcesList.Count; i++)
        {
            if (ResourcesList[i] != null)
            {
                int count = Mathf.Max(1, ResourcesList[i].Second / 2);
                // A full tile is about to lose units, so it is moved onto the partial list before
                // its count drops.
                if (ResourcesList[i].Second == maxPerPoint)
                    NotFullNotEmptyResourcesList.Add(ResourcesList[i]);
                ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(
                    ResourcesList[i].First,
                    ResourcesList[i].Third,
                    count,
                    true);
                ResourcesList[i].Second -= count;
                if (ResourcesList[i].Second == 0)
                {
                    // The emptied tile leaves the partial list by reference before its slot
                    // becomes null.
                    Triple<string, int, int> removing = NotFullNotEmptyResourcesList.Find(j => j == ResourcesList[i]);
                    if (removing != null)
                        NotFullNotEmptyResourcesList.Remove(removing);

                    ResourcesList[i] = null;
                    FullEmptyTiles++;
                }
                TotalItemsCount -= count;
            }
        }
        InterractedManuallyThisTick = true;

        MarkAllTilesAsInteracted();
    }

    /// <summary>
    /// Builds a working copy of this tick's per-key counts, with a zero entry for every known key
    /// that has not been received this tick.
    /// </summary>
    private void InitBufRecieved()
    {
        PrevSaveValid = false;
        bufRecieved.Clear();
        foreach (string knownItem in KnownItemsidInThisStock)
        {
            if (!bufRecieved.ContainsKey(knownItem))
                bufRecieved[knownItem] = 0;
        }
        foreach (KeyValuePair<string, int> pair in receivedOnThisTick)
        {
            bufRecieved[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Decides whether all units accepted this tick fit in the empty tiles, trying cheaper
    /// estimates first. Example with maxPerPoint 10: 25 units of one key need 3 tiles, but 4 free
    /// units on a partial tile of that key leave 21 units, which still need 3 tiles.
    /// </summary>
    private bool CanFitRecievedOnThisTick()
    {
        int neededTiles = 0;
        // Tile check
        int filledPoints = sumItemsReceivedOnThisTick / maxPerPoint;
        // Rounds up, so a part-filled tile still counts as a whole tile.
        if (sumItemsReceivedOnThisTick % maxPerPoint != 0)
            filledPoints++;
        // Quick accept when the rounded total, plus the StaticData item count as a margin, fits in
        // the empty tiles.
        if (filledPoints + ActiveComponent.StaticData.Items.Count <= FullEmptyTiles)
            return true;

        // Counts tiles per item key, because different keys cannot share a tile.
        InitBufRecieved();
        // Recalculate the result
        foreach (KeyValuePair<string, int> pair in bufRecieved)
        {
            if (pair.Value > 0)
            {
                // just rewrite
                neededTiles += pair.Value / maxPerPoint;
                if (pair.Value % maxPerPoint > 0)
                    neededTiles++;
            }
        }
        if (neededTiles <= FullEmptyTiles)
        {
            return true;
        }
        int id = 0;
        // recalc bufreceived with notfull not empty items
        Triple<string, int, int> curRes = null;
        // Free room on partial tiles of the same key is subtracted from that key's demand, because
        // those units need no new tile.
        for (int i = 0; i < NotFullNotEmptyResourcesList.Count; i++)
        {
            curRes = NotFullNotEmptyResourcesList[i];
            if (curRes != null)
            {
                id = maxPerPoint - curRes.Second;
                if (id != 0)
                    bufRecieved[curRes.First + "_" + curRes.Third.ToString()] -= id;
            }
        }

        // Recalculate the result
        neededTiles = 0;
        foreach (KeyValuePair<string, int> pair in bufRecieved)
        {
            if (pair.Value > 0)
            {
                // just rewrite
                neededTiles += pair.Value / maxPerPoint;
                if (pair.Value % maxPerPoint > 0)
                    neededTiles++;
            }
        }

        return FullEmptyTiles >= neededTiles;
    }

    /// <summary>
    /// Accepts or rejects an item for this tick. Blueprints, cat items and stocks handled by hand
    /// this tick are refused. Null items and items with an empty id are accepted without being
    /// counted. Otherwise the count is added to the tick totals and kept only if
    /// CanFitRecievedOnThisTick still succeeds.
    /// </summary>
    public override bool CanReceive(ItemData itemData,
        Vector3Int from,
        Vector3Int to,
        int count = 1)
    {
        if (Blueprint)
            return false;
        //  Disable cats
        if (itemData != null && itemData.IsCatData())
            return false;
        // No, because if user move items and want something 
        //   from stock, then game breaks
        if (InterractedManuallyThisTick)
            return false;
        if (itemData == null)
            return true;
        id = itemData.Id;
        if (id == string.Empty)
            return true;
        // A source already accepted this tick is accepted again without adding its count a second
        // time.
        if (receivedFrom.Contains(from))
            return true;
        // Disable cats
        if (itemData.IsCatData())
            return false;

        // Both stored units and units promised this tick count against the limit.
        if (TotalItemsCount + sumItemsReceivedOnThisTick >= ItemsLimit)
            return false;

        quality = itemData.Quality;
        fullKeyCheck = Logic.ItemKeyFromQuality(id, quality);

        // Creates the key with zero so the increment below cannot fail on a new key.
        receivedOnThisTick.TryAdd(fullKeyCheck, 0);

        if (!KnownItemsidInThisStock.Contains(fullKeyCheck))
            KnownItemsidInThisStock.Add(fullKeyCheck);

        receivedOnThisTick[fullKeyCheck] += count;
        sumItemsReceivedOnThisTick += count;

        bool canFit = CanFitRecievedOnThisTick();
        if (canFit)
        {
            receivedFrom.Add(from);
            return canFit;
        }
        else
        {
            // Rolls the trial counts back so a rejected offer leaves the tick totals unchanged.
            sumItemsReceivedOnThisTick -= count;
            receivedOnThisTick[fullKeyCheck] -= count;
            return canFit;
        }
    }
    /// <summary>
    /// Resets the per-tick intake totals, zeroing values instead of removing keys under
    /// multithreading, as DropTickStats does.
    /// </summary>
    public override void ReceivedOnThisTickClear()
    {
        if (!ActiveComponent.Model.GlobalData.MultiThreading)
            receivedOnThisTick.Clear();
        else
        {
            foreach (string key in receivedOnThisTick.Keys.ToList())
            {
                receivedOnThisTick[key] = 0;
            }
        }
        sumItemsReceivedOnThisTick = 0;
    }
    /// <summary>
    /// Writes the stock as a JSON object through the given serializer and caches the text in
    /// prevSave. Later calls return the cache until some mutator clears PrevSaveValid.
    /// </summary>
    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }

        Stock s = this;
        var stringWriter = new System.IO.StringWriter();
        var jsonWriter = new Newtonsoft.Json.JsonTextWriter(stringWriter);

        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type");
        jsonWriter.WriteValue("Stock, Assembly-CSharp");
        jsonWriter.WritePropertyName("BData");
        serializer.Serialize(jsonWriter, s.BData);
        jsonWriter.WritePropertyName("Coordinate");
        serializer.Serialize(jsonWriter, s.Coordinate);
        // A blueprint writes only its flag and none of the contents, limit or index map.
        if (s.Blueprint)
        {
            jsonWriter.WritePropertyName("Blueprint");
            jsonWriter.WriteValue(true);
        }
        else
        {
            jsonWriter.WritePropertyName("TotalItemsCount");
            jsonWriter.WriteValue(s.TotalItemsCount);
            jsonWriter.WritePropertyName("ItemsLimit");
            jsonWriter.WriteValue(s.ItemsLimit);
            jsonWriter.WritePropertyName("PointToId");
            serializer.Serialize(jsonWriter, s.PointToId);
            jsonWriter.WritePropertyName("ResourcesList");
            jsonWriter.WriteStartArray();
            foreach (var item in s.ResourcesList)
            {
                serializer.Serialize(jsonWriter, item);
            }
            jsonWriter.WriteEndArray();
        }


        if (s.Locked)
        {
            jsonWriter.WritePropertyName("Locked");
            jsonWriter.WriteValue(true);
        }

        if (s.LockedInEditor)
        {
            jsonWriter.WritePropertyName("LockedInEditor");
            jsonWriter.WriteValue(true);
        }

        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach (var item in s.tiles)
        {
            serializer.Serialize(jsonWriter, item);
        }
        jsonWriter.WriteEndArray();

        jsonWriter.WritePropertyName("Points");
        jsonWriter.WriteStartArray();
        foreach (var item in s.Points)
        {
            serializer.Serialize(jsonWriter, item);
        }
        jsonWriter.WriteEndArray();

        jsonWriter.WritePropertyName("StartPoints");
        jsonWriter.WriteStartArray();
        foreach (var item in s.StartPoints)
        {
            serializer.Serialize(jsonWriter, item);
        }
        jsonWriter.WriteEndArray();

        jsonWriter.WriteEndObject();

        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    /// <summary>
    /// Adds ExtraSize from matching researched upgrades onto the current value without resetting it
    /// first, so it relies on maxPerPoint still holding its starting value.
    /// </summary>
    public void RecalcMaxPerPoint()
    {
        foreach (BuildingUpgrade upg in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (upg.IsResearched() && upg.ParentId == Data.Id)
                maxPerPoint += upg.ExtraSize;
        }
    }
    public Stock()
    {
    }
    /// <summary>
    /// Clones the data when BData is empty or an update is forced, then sets the limit from a
    /// single footprint. Example: a 2 by 3 footprint with maxPerPoint 10 gives 60.
    /// </summary>
    public Stock(BuildingData data)
    {
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
            BData = Logic.Clone(from: data);

        RecalcMaxPerPoint();

        ItemsLimit = Data.Width * Data.Height * maxPerPoint;
    }

    /// <summary>
    /// Recomputes every value derived from Points and ResourcesList: tiles, capacity, empty and
    /// partial tiles, total count and PointToId. Mutators that change the tile set call it
    /// afterwards.
    /// </summary>
    public void UpdateTiles()
    {

        // Forces CheckLayout to rebuild the search grids, because the set of stock tiles may have
        // changed.
        willBeCheckedLayout = null;
        willBeCheckedLayoutInited = false;

        tiles = new Vector3Int[Points.Count];

        NotFullNotEmptyResourcesList.Clear();
        maxPerPoint = 10;

        FullEmptyTiles = 0;
        foreach (BuildingUpgrade upg in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (upg.IsResearched() && upg.ParentId == Data.Id)
                maxPerPoint += upg.ExtraSize;
        }

        ItemsLimit = maxPerPoint * Points.Count;

        TotalItemsCount = 0;
        Triple<string, int, int> curPair = null;
        // When ResourcesList is shorter than Points, it is replaced with all-empty slots, so any
        // existing contents are dropped rather than realigned.
        if (ResourcesList.Count < Points.Count)
        {
            ResourcesList.Clear();
            for (int i = 0; i < Points.Count; i++)
            {
                ResourcesList.Add(null);
            }
        }

        for (int i = 0; i < Points.Count; i++)
        {
            tiles[i] = Points[i];

            curPair = ResourcesList[i];
            if (curPair != null)
            {
                TotalItemsCount += curPair.Second;
                if (curPair.Second < maxPerPoint)
                    NotFullNotEmptyResourcesList.Add(curPair);
            }
            else
            {
                FullEmptyTiles++;
            }
        }

        if (PointToId == null)
            PointToId = new Dictionary<string, int>();

        // Indices are assigned in Points order so that PointToId stays aligned with both lists;
        // inside a blueprint scheme the map is left empty.
        PointToId.Clear();
        int nextValue = 0;
        if (!InsideBlueprintScheme)
            foreach (Vector3Int p in Points)
            {
                PointToId.Add(Logic.StockIdHelper[p.x, p.y], nextValue++);
            }

        ItemsLimit = Points.Count * maxPerPoint;

        PrevSaveValid = false;
	}

    /// <summary>
    /// Merges another stock's tiles, contents, known keys and footprint corners into this one,
    /// skipping tiles this stock already has.
    /// </summary>
    public void AddStock(Stock stock)
    {
        PrevSaveValid = false;
        for (int i = 0; i < stock.Points.Count; i++)
        {
            if (!Points.Contains(stock.Points[i]))
            {
                Points.Add(stock.Points[i]);
                // The new tile was appended, so its index is the last one.
                PointToId.Add(Logic.StockIdHelper[stock.Points[i].x, stock.Points[i].y], Points.Count - 1);
                Triple<string, int, int> res = stock.ResourcesList[i];
                ResourcesList.Add(res);
                if (res != null)
                {
                    if (res.Second < maxPerPoint)
                        NotFullNotEmptyResourcesList.Add(res);
                    string keys = res.First + "_" + res.Third.ToString();
                    if (!KnownItemsidInThisStock.Contains(keys))
                        KnownItemsidInThisStock.Add(keys);
                }
            }
        }
        foreach (Vector3Int p in stock.StartPoints)
        {
            if (!StartPoints.Contains(p))
                StartPoints.Add(p);
        }
        UpdateTiles();
    }

    /// <summary>
    /// Removes the single footprint that contains p. Its items go to the player's pocket, its tiles
    /// are removed from both lists and its map cells are cleared. The removed coordinates are
    /// returned.
    /// </summary>
    public List<Vector3Int> DeleteStock(Vector3Int p)
    {
        PrevSaveValid = false;
        List<Vector3Int> removing = new List<Vector3Int>();

        foreach (Vector3Int sp in StartPoints)
        {
            // The footprint test treats the start point as the lower-left corner of a Width by
            // Height rectangle.
            if (p.x < sp.x + Data.Width && p.y < sp.y + Data.Height && p.x >= sp.x && p.y >= sp.y)
            {
                for (int i = 0; i < Data.Width; i++)
                {
                    for (int j = 0; j < Data.Height; j++)
                    {
                        int pos = Points.FindIndex(k => k.x == sp.x + i && k.y == sp.y + j);
                        if (pos != -1)
                        {
                            Triple<string, int, int> res = ResourcesList[pos];
                            if (res != null)
                            {
                                ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(res.First,
                                    res.Third, res.Second, true);
                            }

                            removing.Add(new Vector3Int(sp.x + i, sp.y + j, 0));
                            // Both lists are removed from at the same index so they stay parallel.
                            ResourcesList.RemoveAt(pos);
                            Points.RemoveAt(pos);
                        }
                    }
                }
                StartPoints.Remove(sp);
                // Leaving the loop right after removing from StartPoints avoids going on with a
                // foreach over a changed list.
                break;
            }
        }

        foreach (Vector3Int p2 in removing)
        {
            Map.CurLayer.Buildings[p2.x, p2.y] = null;
        }

        ItemsLimit -= Data.Width * Data.Height * maxPerPoint;
        UpdateTiles();
        InterractedManuallyThisTick = true;

		return removing;
	}

    /// <summary>
    /// Splits this stock into its 4-connected pieces with a breadth-first flood fill. The piece
    /// holding the first point in Points stays here, and each further piece becomes a new Stock in
    /// the result list.
    /// </summary>
    public List<Stock> TrySplitStocks()
    {
        int curId = 0;
        PrevSaveValid = false;
        // A value of -1 means not yet labelled; otherwise it is the piece number.
        Dictionary<Vector3Int, int> used = new Dictionary<Vector3Int, int>();
        foreach (Vector3Int p in Points)
        {
            used.Add(p, -1);
        }

        List<Vector3Int> towave = new List<Vector3Int>();
        towave.Add(new Vector3Int(-1, 0, 0));
        towave.Add(new Vector3Int(1, 0, 0));
        towave.Add(new Vector3Int(0, 1, 0));
        towave.Add(new Vector3Int(0, -1, 0));

        List<Stock> Result = new List<Stock>();

        foreach (Vector3Int p in Points)
        {
            if (used[p] == -1)
            {
                List<Vector3Int> q = new List<Vector3Int>();
                q.Add(p);
                // Piece 0 needs no new stock, so piece n is stored in Result[n - 1]. Example:
                // piece 1 is created when curId is 1 and the count is 0.
                if (curId > Result.Count)
                {
                    Stock newStock = new Stock(Data);
                    Result.Add(newStock);
                    newStock.KnownItemsidInThisStock.Clear();
                    foreach (string knownItem in KnownItemsidInThisStock)
                    {
                        if (!newStock.KnownItemsidInThisStock.Contains(knownItem))
                            newStock.KnownItemsidInThisStock.Add(knownItem);
                    }
                    newStock.ItemsLimit = 0; 
                }
                // Breadth-first search over the four neighbours; a cell can be queued twice, so
                // the used check skips repeats.
                while (q.Count > 0)
                {
                    Vector3Int cur = q[0];
                    q.RemoveAt(0);
                    if (used[cur] == -1)
                    {
                        used[cur] = curId;
                        foreach (Vector3Int wv in towave)
                        {
                            if (Points.Contains(cur + wv) && used[cur + wv] == -1)
                                q.Add(cur + wv);
                        }
                    }
                }
                curId++;
            }
        }

        // Moves every tile of pieces 1 and up into its new stock, clearing its map cells here; i
        // is stepped back because RemoveAt shifts the remaining items down.
        for (int i = 0; i < Points.Count; i++)
        {
            if (used[Points[i]] > 0)
            {


                Map.CurLayer.Buildings[Points[i].x, Points[i].y] = null;
                Map.CurLayer.BuildingsObjects[Points[i].x, Points[i].y] = null;

                Result[used[Points[i]] - 1].Points.Add(Points[i]);
                Result[used[Points[i]] - 1].ResourcesList.Add(ResourcesList[i]);
                Result[used[Points[i]] - 1].ItemsLimit += maxPerPoint;

                ResourcesList.RemoveAt(i);
                Points.RemoveAt(i);

                ItemsLimit -= maxPerPoint;

                i--;
            }
        }

        // Each footprint corner goes to the stock owning its piece, which also takes that corner
        // as Coordinate and gets the footprint's tiles.
        for (int j = 0; j < StartPoints.Count; j++)
        {
            if (used[StartPoints[j]] > 0)
            {
                Result[used[StartPoints[j]] - 1].StartPoints.Add(StartPoints[j]);
                Result[used[StartPoints[j]] - 1].Coordinate = StartPoints[j];
                Result[used[StartPoints[j]] - 1].tiles = new Vector3Int[Data.Width * Data.Height];
                int pos = 0;
                for (int i = 0; i < Data.Width; i++)
                {
                    for (int k = 0; k < Data.Height; k++)
                    {
                            Result[used[StartPoints[j]] - 1].tiles[pos] = new Vector3Int(StartPoints[j].x + i,
                            StartPoints[j].y + k, 0);
                            pos++;
                    }
                }

                StartPoints.RemoveAt(j);
                j--;
            }
        }
        // Rebuilds the derived state of this stock and each new one from their new tile lists.
        UpdateTiles();
        foreach (Stock s in Result)
        {
            s.UpdateTiles();
            s.InterractedManuallyThisTick = true;
        }

        InterractedManuallyThisTick = true;

        return Result;
    }

    /// <summary>
    /// Moves all units on one tile to the player's pocket one at a time and returns how many there
    /// were, or 0 for an empty tile.
    /// </summary>
    public int RemoveItemsWithCoordinateToPocket(Vector3Int coordinate)
    {
        Triple<string, int, int> resource = ResourcesList[PointToId[Logic.StockIdHelper[coordinate.x,coordinate.y]]];
        
        if (resource == null) return 0;
        PrevSaveValid = false;
        int removed = resource.Second;
        // removed is read before the loop because each RemoveItemWithCoord call lowers
        // resource.Second.
        for (int i = 0; i < removed; i++)
        {
            ActiveComponent.Model.CurrentData.PlayerPocket.Add(new ItemData(resource.First, resource.Third), false, false, false, false);
            RemoveItemWithCoord(coordinate, -1, true);
        }
        // Only the first manual action in a tick rebuilds the tiles and marks them as interacted.
        if (!InterractedManuallyThisTick)
        {
            UpdateTiles();
            MarkAllTilesAsInteracted();
        }
        InterractedManuallyThisTick = true;
        ActiveComponent.Model.CurrentData.PlayerPocket.PocketUpdated = true;
        return removed;
    }
    public override void RemoveItem(ItemData item)
    {
        RemoveItemWithId(item, -1);
    }
    /// <summary>
    /// Removes one unit from the tile at item.Coord.
    /// </summary>
    public void RemoveItemWithId(ItemData item, int ind = -1, bool manualExtarction = false)
    {
        RemoveItemWithCoord(item.Coord, ind, manualExtarction);
    }
    /// <summary>
    /// Removes one unit from a tile given by coordinate or by a known index, keeping the partial
    /// list, the empty-tile count and the total in step.
    /// </summary>
    public void RemoveItemWithCoord(Vector3Int Coord, int ind = -1, bool manualExtarction = false)
    {
        ItemsAddedOrRemovedCounter = 2;
        PrevSaveValid = false;
        // -1 means look the index up from the coordinate.
        if (ind == -1)
            ind = PointToId[Logic.StockIdHelper[Coord.x, Coord.y]];

        // Manual extraction on an empty tile does nothing; other callers must pass a filled tile.
        if (manualExtarction && ResourcesList[ind] == null)
            return;

        // A full tile is about to become partial, so it joins the partial list first.
        if (ResourcesList[ind].Second == maxPerPoint)
            NotFullNotEmptyResourcesList.Add(ResourcesList[ind]);
        

        Triple<string, int, int> resource = ResourcesList[ind];
        resource.Second--;
        TotalItemsCount--;
        // At zero the tile becomes empty and leaves the partial list by reference.
        if (ResourcesList[ind].Second == 0)
        {
            FullEmptyTiles++;
            NotFullNotEmptyResourcesList.Remove(ResourcesList[ind]);
            ResourcesList[ind] = null;
        }
        // Prevents the same tile being added again when several units leave it in one tick.
        if (!dirtyCoords.Contains(Points[ind]))
        {
            ItemsFrommCoordsGone.Add(Points[ind]);
            dirtyCoords.Add(Points[ind]);
        }
    }

    /// <summary>
    /// Places each received item on the nearest tile by squared distance. It first looks for a
    /// non-full tile of the same id and quality, and only then for the nearest empty tile. Example:
    /// an item at (0,0) with wood tiles at (1,0) and (3,0) goes to (1,0), distance 1 against 9.
    /// item.Coord is rewritten to the chosen tile.
    /// </summary>
    protected override void OnItemReceived(List<ItemData> items)
    {
        PrevSaveValid = false;
        float sqrMagnitude = int.MaxValue, g = 0;
        int curId = -1;
        foreach (ItemData item in items)
        {
            bool checkForBest = false;
            Vector3 itemPos = item.Coord;
            Vector3Int optP = Vector3Int.zero;
            curId = -1;
            sqrMagnitude = int.MaxValue;
            string resourcesListName = item.Id;
            int resourcesListQuality = item.Quality;
            // Empty, full or different-kind tiles are skipped, so this pass only tops up matching
            // tiles.
            for (int i = 0; i < ResourcesList.Count; i++)
            {
                Triple<string, int, int> curItemInfo = ResourcesList[i];
                if (curItemInfo == null || curItemInfo.Second >= maxPerPoint || curItemInfo.First != resourcesListName
                    || curItemInfo.Third != resourcesListQuality)
                    continue;
                g = (itemPos - Points[i]).sqrMagnitude;
                if (g < sqrMagnitude)
                {
                    sqrMagnitude = g;
                    optP = Points[i];
                    curId = i;
                    checkForBest = true;
                }

            }

            if (curId >= 0)
            {
                string keys;
                if (ResourcesList[curId] == null)
                {
                    ResourcesList[curId] = new Triple<string, int, int>(item.Id, 1, item.Quality);
                    keys = Logic.ItemKeyFromQuality(item.Id, item.Quality);
                    if (!KnownItemsidInThisStock.Contains(keys))
                        KnownItemsidInThisStock.Add(keys);
                    NotFullNotEmptyResourcesList.Add(ResourcesList[curId]);
                    FullEmptyTiles--;
                }
                else if (ResourcesList[curId] != null)
                {
                    ResourcesList[curId].Second++;
                    if (ResourcesList[curId].Second == maxPerPoint)
                        NotFullNotEmptyResourcesList.Remove(ResourcesList[curId]);
                }
                dirtyCoords.Add(optP);
                item.Coord = optP;
                ItemsReceived.Add(item);
            }
            else if (!checkForBest)
            {
                // Reached when no matching tile had room; the nearest empty tile starts a new
                // entry with count 1.
                for (int i = 0; i < ResourcesList.Count; i++)
                {
                    if (ResourcesList[i] == null)
                    {
                        g = (itemPos - Points[i]).sqrMagnitude;
                        if (g < sqrMagnitude)
                        {
                            sqrMagnitude = g;
                            optP = Points[i];
                            curId = i;
                        }
                    }
                }

                if (curId >= 0)
                {
                    if (ResourcesList[curId] == null)
                    {
                        ResourcesList[curId] = new Triple<string, int, int>(item.Id, 1, item.Quality);
                        FullEmptyTiles--;
                        NotFullNotEmptyResourcesList.Add(ResourcesList[curId]);
                    }
                    else
                    {
                        ResourcesList[curId].Second++;
                        if (ResourcesList[curId].Second == maxPerPoint)
                            NotFullNotEmptyResourcesList.Remove(ResourcesList[curId]);
                    }
                    dirtyCoords.Add(optP);
                    item.Coord = optP;
                    ItemsReceived.Add(item);
                }
            }
        }
        ItemsAddedOrRemovedCounter = 2;
        // The total is raised by the number of items passed in.
        TotalItemsCount += items.Count;
    }

    /// <summary>
    /// Tiles already taken from this tick; the peek searches skip them, and DropTickStats clears
    /// the list.
    /// </summary>
    private List<Vector3Int> grabbedFromPoints = new List<Vector3Int>();
    public void AddPointToGrabbed(Vector3Int p)
    {
        grabbedFromPoints.Add(p);
    }

    /// <summary>
    /// Map-sized grids and a queue reused by the peek searches. willBeCheckedLayout must be all
    /// false between calls, and UpdateTiles forces a rebuild.
    /// </summary>
    private bool willBeCheckedLayoutInited = false;
    private bool[,] willBeCheckedLayout;
    private bool[,] currentStock;
    private int[] nearbyX;
    private int[] nearbyY;
    private Vector3Int[] queue;
    private int x = -1;
    private int y = -1;
    /// <summary>
    /// Builds the search state lazily: a grid marking stock tiles, a visited grid, the four
    /// neighbour offsets and a queue sized to the tile count.
    /// </summary>
    private void CheckLayout()
    {
        if (!willBeCheckedLayoutInited || queue == null || willBeCheckedLayout == null || currentStock == null)
        {
            willBeCheckedLayoutInited = true;
            willBeCheckedLayout = new bool[ActiveComponent.Model.CurrentData.MapWidth, ActiveComponent.Model.CurrentData.MapHeight];
            currentStock = new bool[ActiveComponent.Model.CurrentData.MapWidth, ActiveComponent.Model.CurrentData.MapHeight];
            foreach (Vector3Int p in Points)
            {
                currentStock[p.x, p.y] = true;
            }
            nearbyX = new int[4] { 1, -1, 0, 0 };
            nearbyY = new int[4] { 0, 0, 1, -1 };
            // Every stock tile enters the queue at most once, so Points.Count slots are enough.
            queue = new Vector3Int[Points.Count];
            mapWidthPeek = willBeCheckedLayout.GetLength(0);
            mapHeightPeek = willBeCheckedLayout.GetLength(1);
        }
    }

    private int realQueueLenPeek = 1;
    private int idPeek = 0, nxPeek = 0, nyPeek = 0, optXPeek = 0, optYPeek = 0;
    private bool itemFoundPeek = false;
    /// <summary>
    /// The same Pair object is returned by every successful peek, so a later call overwrites what
    /// an earlier caller got.
    /// </summary>
    private Pair<ItemData, int> peekClosestResult = new Pair<ItemData, int>();
    private int mapWidthPeek, mapHeightPeek;
    /// <summary>
    /// Breadth-first search through connected stock tiles from start, returning the first non-empty
    /// tile not grabbed this tick. The result holds the item's id and quality and the tile's index,
    /// or null if nothing is found.
    /// </summary>
    public Pair<ItemData, int> PeekClosestItem(Vector3Int start)
    {
        if (InterractedManuallyThisTick)
            return null;
        CheckLayout();

        x = start.x;
        y = start.y;

        // The start must itself be a stock tile, which also keeps the search inside this stock.
        if (!currentStock[x, y]) return null;

        ItemData resultData = null;

        Vector3Int optiomalPoint = Vector3Int.down;
        queue[0] = new Vector3Int(x, y, 0);
        idPeek = 0;
        realQueueLenPeek = 1;
        // The start is marked visited before the loop so it is not queued again.
        willBeCheckedLayout[queue[0].x, queue[0].y] = true;

        nxPeek = 0; nyPeek = 0; optXPeek = 0; optYPeek = 0;
        itemFoundPeek = false;
        while (idPeek < realQueueLenPeek)
        {
            optiomalPoint = queue[idPeek];
            optXPeek = optiomalPoint.x; optYPeek = optiomalPoint.y;
            idPeek++;

            // Found the closest tile in breadth-first order; the search stops here.
            if (currentStock[optXPeek, optYPeek] && !grabbedFromPoints.Contains(optiomalPoint)
                && ResourcesList[PointToId[Logic.StockIdHelper[optXPeek, optYPeek]]] != null)
            {
                itemFoundPeek = true;
                break;
            }
            for (int i = 0; i < 4; i++)
            {
                nxPeek = nearbyX[i] + optXPeek;
                nyPeek = nearbyY[i] + optYPeek;
                if (nxPeek >= 0 && nyPeek >= 0 && nxPeek < mapWidthPeek && nyPeek < mapHeightPeek
                    && currentStock[nxPeek, nyPeek] && !willBeCheckedLayout[nxPeek, nyPeek])
                {
                    willBeCheckedLayout[nxPeek, nyPeek] = true;
                    queue[realQueueLenPeek] = new Vector3Int(nxPeek, nyPeek, 0);
                    realQueueLenPeek++;
                }
            }
        }

        // Clears only the cells visited, so the shared grid is reset without a full-map sweep.
        for (int i = 0; i < realQueueLenPeek; i++)
        {
            willBeCheckedLayout[queue[i].x, queue[i].y] = false;
        }

        if (!itemFoundPeek) return null;

        x = optiomalPoint.x;
        y = optiomalPoint.y;

        int pointId = PointToId[Logic.StockIdHelper[x, y]];

        if (ResourcesList[pointId] == null)
            return null;

        resultData = new ItemData(ResourcesList[pointId].First, ResourcesList[pointId].Third);

        // The shared result object is filled in place; see peekClosestResult.
        peekClosestResult.First = resultData;
        peekClosestResult.Second = pointId;
        return peekClosestResult;
    }

    /// <summary>
    /// Same breadth-first search, but a tile matches only if it holds the given item id and
    /// quality.
    /// </summary>
    public Pair<ItemData, int> PeekClosestItem(Vector3Int start, string itemType, int itemQuality)
    {
        if (InterractedManuallyThisTick)
            return null;
        CheckLayout();

        x = start.x;
        y = start.y;

        if (!currentStock[x, y]) return null;

        ItemData resultData = null;

        Vector3Int optiomalPoint = Vector3Int.down;
        queue[0] = new Vector3Int(x, y, 0);
        idPeek = 0;
        realQueueLenPeek = 1;
        willBeCheckedLayout[queue[0].x, queue[0].y] = true;

        nxPeek = 0; nyPeek = 0; optXPeek = 0; optYPeek = 0;
        itemFoundPeek = false;
        Triple<string, int, int> curRes;
        while (idPeek < realQueueLenPeek)
        {
            optiomalPoint = queue[idPeek];
            optXPeek = optiomalPoint.x; optYPeek = optiomalPoint.y;
            idPeek++;

            if (currentStock[optXPeek, optYPeek] && !grabbedFromPoints.Contains(optiomalPoint))
            {
                curRes = ResourcesList[PointToId[Logic.StockIdHelper[optXPeek,optYPeek]]];
                if (curRes != null && curRes.First == itemType && curRes.Third == itemQuality)
                {
                    itemFoundPeek = true;
                    break;
                }
            }
            for (int i = 0; i < 4; i++)
            {
                nxPeek = nearbyX[i] + optXPeek;
                nyPeek = nearbyY[i] + optYPeek;
                if (nxPeek >= 0 && nyPeek >= 0 && nxPeek < mapWidthPeek && nyPeek < mapHeightPeek
                    && currentStock[nxPeek, nyPeek] && !willBeCheckedLayout[nxPeek, nyPeek])
                {
                    willBeCheckedLayout[nxPeek, nyPeek] = true;
                    queue[realQueueLenPeek] = new Vector3Int(nxPeek, nyPeek, 0);
                    realQueueLenPeek++;
                }
            }
        }

        for (int i = 0; i < realQueueLenPeek; i++)
        {
            willBeCheckedLayout[queue[i].x, queue[i].y] = false;
        }

        if (!itemFoundPeek) return null;

        x = optiomalPoint.x;
        y = optiomalPoint.y;

        int pointId = PointToId[Logic.StockIdHelper[x, y]];

        if (ResourcesList[pointId] == null)
            return null;

        // Builds the result from the requested kind, which equals the tile's contents after the
        // match above.
        resultData = new ItemData(itemType, itemQuality);

        peekClosestResult.First = resultData;
        peekClosestResult.Second = pointId;
        return peekClosestResult;
    }

    /// <summary>
    /// Returns a new ItemData with the id and quality on the tile, without removing anything, or
    /// null for an empty tile.
    /// </summary>
    public ItemData PeekItem(Vector3Int point)
    {
        Triple<string, int, int> res = ResourcesList[PointToId[Logic.StockIdHelper[point.x, point.y]]];

        if (res == null)
        {
            return null;
        }

        return new ItemData(res.First, res.Third);
    }
    /// <summary>
    /// Optionally runs the full Init first, then recomputes capacity, rebuilds the known-key list
    /// from the tile contents and refreshes the tiles.
    /// </summary>
    public void Init(BuildingData data, bool reinit)
    {
        if (reinit)
            Init(data);
        maxPerPoint = 10;
        foreach (BuildingUpgrade upg in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (upg.IsResearched() && upg.ParentId == Data.Id)
                maxPerPoint += upg.ExtraSize;
        }
        ItemsLimit = data.Width * data.Height * maxPerPoint;
        KnownItemsidInThisStock.Clear();
        foreach (Triple<string, int, int> res in ResourcesList)
        {
            if (res != null)
            {
                string key = res.First + "_" + res.Third.ToString();
                if (!KnownItemsidInThisStock.Contains(key))
                    KnownItemsidInThisStock.Add(key);
            }
        }
        UpdateTiles();
    }

    public override void AddItem(ItemData item, Vector3Int to)
    {
        ItemsAddedOrRemovedCounter = 2;
        PrevSaveValid = false;
        List<ItemData> l = new List<ItemData>();
        l.Add(item);
        OnItemReceived(l);
    }
    /// <summary>
    /// Clones the building data if needed. On first use it builds the footprint of tiles around
    /// Coordinate and the PointToId map, then refreshes the derived state.
    /// </summary>
    public override void Init(BuildingData data)
    {
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
            BData = Logic.Clone(from: data);

        // An empty Points list means first use, so the footprint is created here.
        if (Points.Count == 0)
        {
            // First init
            maxPerPoint = 10;
            foreach (BuildingUpgrade upg in ActiveComponent.Model.CurrentData.Upgrades)
            {
                if (upg.IsResearched() && upg.ParentId == Data.Id)
                    maxPerPoint += upg.ExtraSize;
            }
            ItemsLimit = data.Width * data.Height * maxPerPoint;
            int width = data.Width;
            int height = data.Height;
            // Centres the footprint on Coordinate. Example: width 3, height 2 at (10,10) gives
            // halfx 1 and halfy 1, so x runs 9 to 11 and y runs 9 to 10, six tiles in all.
            int halfx = Mathf.FloorToInt(width * 0.5f);
            int halfy = Mathf.FloorToInt(height * 0.5f);
            Vector3Int zero = Coordinate - new Vector3Int(halfx, halfy, 0);
            Vector3Int one = Coordinate + new Vector3Int(width - halfx - 1, height - halfy - 1, 0);
            int minx = Mathf.Min(zero.x, one.x);
            int maxx = Mathf.Max(zero.x, one.x);
            int miny = Mathf.Min(zero.y, one.y);
            int maxy = Mathf.Max(zero.y, one.y);
            for (int i = minx; i <= maxx; i++)
            {
                for (int j = miny; j <= maxy; j++)
                {
                    Points.Add(new Vector3Int(i, j, 0));
                    ResourcesList.Add(null);
                }
            }
            // The footprint's lower-left corner is stored, as DeleteStock and TrySplitStocks
            // expect.
            StartPoints.Add(new Vector3Int(minx, miny, 0));
        }

        // The map is built only when missing; UpdateTiles below rebuilds it anyway outside a
        // blueprint scheme.
        if (!InsideBlueprintScheme)
        {
            if (PointToId == null)
            {
                PointToId = new Dictionary<string, int>();
                int nextValue = 0;
                foreach (Vector3Int p in Points)
                {
                    PointToId.Add(Logic.StockIdHelper[p.x, p.y], nextValue++);
                }
            }
        }

        UpdateTiles();
    }
}
