/*
 * Models one placed building on the layered map: its footprint tiles, input and output cells, work
 * timer and item pocket, and the per-tick handshake that moves items between neighbours. A sender
 * calls CanSendItem for an output cell. That method finds the building there (cached in next when
 * there is exactly one output) and asks its CanReceive, which reserves space in
 * receivedOnThisTick. SendItem then removes the item from the pocket and either hands it over
 * through AddItem or drops it onto the map's item grid. DropTickStats resets the per-tick flags
 * and tallies, EndTick advances Time, and ToJson reuses prevSave until a change clears
 * PrevSaveValid.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using UnityEngine;
using NumSharp;
using Newtonsoft.Json;
using System.IO;
using System.Collections.Concurrent;
using TMPro;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Building
{	
	public int CheckRecursionDepth = 0;
    /// <summary>
    /// When true, ToJson returns prevSave untouched; the methods here that change saved state set
    /// it back to false.
    /// </summary>
    public bool PrevSaveValid = false;
    public int BonusWorkTime = 0;
    public int CurRecursionDepth = 0;
	public BuildingData BData;
	public Vector3Int Coordinate;
	public int Angle = 0;
	/// <summary>
	/// Cells as (x, y, layer), with z indexing Map.MapLayers; tiles is the footprint whose
	/// item-grid cells are cleared when an item leaves.
	/// </summary>
	public Vector3Int[] tiles;
	public Vector3Int[] inputs;
	/// <summary>
	/// When this holds a single cell, CanSendItem and SendItem cache the neighbour lookup in next;
	/// with several outputs they look it up on every call.
	/// </summary>
	public Vector3Int[] outputs;
	public int Time = 0;
	protected string prevSave = string.Empty;
	public bool ItemGainedOnThisStateFromBuilding = false;
	public bool ItemGainedFromManipulator = false;
	public bool RemovedWithManipulatorOnThisTick = false;
	public bool Locked = false;
	public bool LockedInEditor = false;
	public int BuildingState = 0;
	public int ExtraPocketSize = 0;
	public BasePocket BasePocket = new BasePocket();
	public bool Blueprint = false;
    public bool InsideBlueprintScheme = false;
    public List<string> InputBioms = new List<string>();
    public int ShowDepth = -1;
    
    public List<ItemData> ItemsReceived = new List<ItemData>();
    public string ItemCrafted = string.Empty;
    public string CraftStarted = string.Empty;
    public int ClusterId = -1;
    protected List<ItemData> items;
    public ItemData ItemGone;
    public bool Destroyed;
    public bool ticked;
    public bool endTicked;
    private bool PocketNullChecked;
    private bool PocketNotNull;
    public bool RemovedWithManipulator;
    protected int itemQuality;
    /// <summary>
    /// cantRecieveChecked is set only after both tests in CanReceive pass, so a building that
    /// refuses runs those tests again on each call.
    /// </summary>
    private bool cantRecieve;
    private bool cantRecieveChecked;
    private bool crCanReceive;
    /// <summary>
    /// marked stays set for the rest of the tick once this building has queried a neighbour, and
    /// DropTickStats clears it; curMarked is true only during that nested CanReceive call, so a
    /// re-entrant CanSendItem on this building returns false instead of recursing.
    /// </summary>
    public bool marked;
    public bool curMarked;
    /// <summary>
    /// Cached results of the output-loop and impassable-biome checks in CanSendItem;
    /// DropOutputsParse and a recent interaction on the output cell reset them.
    /// </summary>
    public bool outputConflictCheckedAndPassed;
    public bool terraformConflictCheckedAndPassed;
    protected bool cr;
    /// <summary>
    /// next is the building on the single output cell, nextUpdated says whether that lookup is
    /// current, and nextNull records that the cell had no building.
    /// </summary>
    public Building next;
    protected bool nextUpdated;
    protected bool nextNull;
    public bool outputOnMap;
    public bool StopedBecouseOfPriority;
    public Building nextGrab;
    protected bool nextGrabUpdated;
    protected bool grabNull;
    public virtual bool IsMirrorable { get { return true; } }
    public bool WillReceiveEmpty = true;
    /// <summary>
    /// Vector3Int.down serves as the "nothing pending" value, restored by DropTickStats and by
    /// CanReceive with an empty item id.
    /// </summary>
    public Vector3Int WillReceive = Vector3Int.down;
    /// <summary>
    /// Units reserved this tick per item-and-quality key, which CanReceive adds to; with
    /// MultiThreading on, resets zero the values and keep the keys.
    /// </summary>
    public ConcurrentDictionary<string, int> receivedOnThisTick = new ConcurrentDictionary<string, int>();
    /// <summary>
    /// Senders already accepted this tick; CanReceive answers them true again without adding to the
    /// tally.
    /// </summary>
    public List<Vector3Int> receivedFrom = new List<Vector3Int>();
    protected string itemId = string.Empty;
    private string keyCanReceive = string.Empty;
    public virtual BuildingData Data {
        get {
            return BData;
        }
    }
    public virtual BasePocket PocketRef {
        get {
            return BasePocket;
        }
    }
    public virtual bool TerraformSensitive() {
        return false;
    }
    public virtual bool IsTradePort { get{ return false; } }
    public virtual bool IsSimpleSplitter {get{ return false; } }
    public virtual bool IsInventoryTeleport {get{ return false; } }
    public virtual bool IsServiceBuilding {get{ return false; } }
    public virtual bool IsDock {get{ return false; } }
    public virtual bool IsCatDock {get{ return false; } }
    public virtual bool TerritorySensitive() {
        return false;
    }
    public virtual bool IsUpsaleMl { get{ return false; } }
    public virtual bool IsUpsaleNN { get{ return false; } }
    public virtual bool IsDynamite(){
        return false;
    }
    public virtual bool IsPlant {get{ return false; }}
    public virtual void AddSize(int size) {
        PrevSaveValid = false;
        PocketRef.AddSize(size);
    }
    public virtual bool IsItemCategoryManipulator {get{ return false; }}
    public virtual bool IsLoyaltyManipulator {get{ return false; }}
    public virtual bool IsCatManipulator {get{ return false; }}
    public virtual bool IsSimpleManipulator {get{ return false; }}
    public virtual bool IsAdvCatGate {get{ return false; }}
    public virtual bool IsSideShop {get{ return false; }}
    public virtual void RecalcTerraformChange() {
    }
    public virtual void BuildingInPositionChanged(Vector3 pos) {
    }
    /// <summary>
    /// Blueprints get a coloured "BLUEPRINT - " prefix before the localized name looked up by
    /// Data.Id plus "_NAME".
    /// </summary>
    public virtual string GetTooltipName() {
        if (!Blueprint) {
        return Localization.TextResources.GetString(Data.Id+"_NAME", true);
        } else { return Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT", true)+" - ") + Localization.TextResources.GetString(Data.Id+"_NAME", true); }
    }
    public virtual void NextRecalc() {
        nextUpdated = false;
    }
    public virtual bool IsCraftingBuilding() {
        return false;
    }
    public virtual bool WantUseTransporterPriority() {
        return false;
    }
    /// <summary>
    /// Pre-fills the single-output cache after loading so the first CanSendItem need not query the
    /// map; an off-map output is cached as no building and passable terrain. Buildings with no
    /// outputs or several outputs are left alone.
    /// </summary>
    public virtual void InitAfterLoad() {
        if (outputs == null) {
            return;
        }
        if (outputs.Length == 1) {
            Vector3Int o = outputs[0];
            outputOnMap = Logic.IsOnMap(o);
            if (outputOnMap) {
                // The biome name at the output cell, with ';' appended, is looked up in
                // ImpassableBioms; a hit marks the cell as blocked.
                terraformConflictCheckedAndPassed = !ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[o.z][o.x,o.y] + ";");
                next = Map.MapLayers[o.z].Buildings[o.x,o.y];
                nextNull = next == null;
            } else {
                nextNull = true;
                next = null;
                terraformConflictCheckedAndPassed = true;
            }
            nextUpdated = true;
        }
    }
    /// <summary>
    /// Invalidates every cached output lookup, so the next CanSendItem or SendItem reads the map
    /// again. Call it after anything around the outputs changes.
    /// </summary>
    public virtual void DropOutputsParse() {
        outputOnMap = false;
        terraformConflictCheckedAndPassed = false;
        outputConflictCheckedAndPassed = false;
        nextGrabUpdated = false;
        nextUpdated = false;
    }
    /// <summary>
    /// With MultiThreading on, the counts are zeroed and the keys kept rather than removed from the
    /// dictionary.
    /// </summary>
    public virtual void ReceivedOnThisTickClear() {
        if (ActiveComponent.Model.GlobalData.MultiThreading) {
            foreach (string s in receivedOnThisTick.Keys.ToList()) {
                receivedOnThisTick[s] = 0;
            }
        } else { 
            receivedOnThisTick.Clear();
        }
    }
    public virtual void PasteConfig(Building b) {
        
    }
    /// <summary>
    /// Optional fields are written only when set or non-zero (Blueprint, Angle, ExtraPocketSize,
    /// locks, BuildingState, Time), so a reader must treat a missing property as its default.
    /// inputs and outputs are skipped when null, and BasePocket only when Data.PocketSize is
    /// positive. The result is cached in prevSave.
    /// </summary>
    public virtual string ToJson(JsonSerializer serializer) {
      if (PrevSaveValid) {
        return prevSave;
      }
      var s = this;
      StringWriter sw = new StringWriter();
      using (JsonTextWriter writer = new JsonTextWriter(sw)) {
        writer.WriteStartObject();
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, s.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, s.Coordinate);
        if (s.Blueprint) {
          writer.WritePropertyName("Blueprint");
          writer.WriteValue(true);
        }
        if (s.InsideBlueprintScheme) {
          writer.WritePropertyName("InsideBlueprintScheme");
          writer.WriteValue(true);
        }
        if (s.Angle > 0) {
        writer.WritePropertyName("Angle");
        writer.WriteValue(s.Angle);
        }
        if (s.ExtraPocketSize > 0) {
        writer.WritePropertyName("ExtraPocketSize");
        writer.WriteValue(s.ExtraPocketSize);
        }
        if (s.Locked) {
          writer.WritePropertyName("Locked");
          writer.WriteValue(s.Locked);
        }
        if (s.LockedInEditor) {
          writer.WritePropertyName("LockedInEditor");
          writer.WriteValue(s.LockedInEditor);
        }
        if (s.BuildingState > 0) {
        writer.WritePropertyName("BuildingState");
        writer.WriteValue(s.BuildingState);
        }
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (Vector3Int i in s.tiles) {
          serializer.Serialize(writer, i);
        }
        writer.WriteEndArray();
        if (s.inputs != null) {
          writer.WritePropertyName("inputs");
          writer.WriteStartArray();
          foreach (Vector3Int i in s.inputs) {
            serializer.Serialize(writer, i);
          }
          writer.WriteEndArray();
        }
        if (s.outputs != null) {
          writer.WritePropertyName("outputs");
          writer.WriteStartArray();
          foreach (Vector3Int i in s.outputs) {
            serializer.Serialize(writer, i);
          }
          writer.WriteEndArray();
        }
        if (s.Time > 0) {
        writer.WritePropertyName("Time");
        writer.WriteValue(s.Time);
        }
        if (Data.PocketSize > 0) {
        writer.WritePropertyName("BasePocket");
        serializer.Serialize(writer, s.BasePocket);
        }
        writer.WriteEndObject();
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
      }
    }
    public virtual bool IsStock() {
        return false; 
    }
    public virtual bool IsTuringTree() {
        return false; 
    }
    public virtual bool IsCatArchive {get{ return false; }}
    public virtual bool IsLab {get{ return false; }}
    public virtual bool CanBeHarvestedManually() {
        return false; 
    }
    public virtual bool IsResource {get{ return false; }}
    public virtual bool IsDataStorage {get{ return false; }}
    public virtual bool IsTunnel() {
        return false; 
    }
    public virtual bool IsTransporter {get{ return false; }}
    public virtual bool IsSmartShop {get{ return false; }}
    public virtual bool IsCategoryShop {get{ return false; }}
    public virtual bool IsShop() {
        return false; 
    }
    public virtual bool IsManipulator {get{ return false; }}
    public virtual bool IsSplitter {get{ return false; }}
    public virtual bool IsRouter {get{ return false; }}
    public virtual bool IsML() {
        return false;
    }
    public virtual bool IsCatOrigin() {
        return false;
    }
    public virtual bool IsNeighsImportant() {
    return true;
    }
    public virtual bool IsOpticCable() {
        if (Data == null) {
            return false;
        }
        return Data.Id == "OPTIC_CABLE";
    }
    /// <summary>
    /// The target cell is not used here. Each call builds a fresh one-item list, so ItemsReceived
    /// reflects only the most recent item added this way.
    /// </summary>
    public virtual void AddItem(ItemData item, Vector3Int to) {
        PrevSaveValid = false;
        PocketRef.Add(item,true,false,false,false);
        items = new List<ItemData>();
        items.Add(item);
        OnItemReceived(items);
    }
    /// <summary>
    /// In the editor the new state is mirrored into LockedInEditor; outside the editor
    /// LockedInEditor keeps its old value.
    /// </summary>
    public void ChangeLockState() {
        PrevSaveValid = false;
        Locked = !Locked;
        if (ActiveComponent.Model.IsEditor) {
            LockedInEditor = Locked;
        }
    }
    /// <summary>
    /// Replaces BData with a Logic.Clone copy of the template only when none is set or the
    /// controller forces a refresh, so data loaded from a save is otherwise kept.
    /// </summary>
    public virtual void Init(BuildingData data) {
        if ((BData == null) || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        BData = Logic.Clone<BuildingData>(data);
    }
    /// <summary>
    /// Fraction of the work cycle done, e.g. Time 3 with WorkTime 12 gives 0.25. With WorkTime 0
    /// the float division gives NaN when Time is 0.
    /// </summary>
    public virtual float GetProgress() {
        return (float)Time / (float)Data.WorkTime;
    }
    public virtual void RemoveItem(ItemData item) {
        PrevSaveValid = false;
        PocketRef.Remove(item,true);
        OnItemGone(item);
    }
    /// <summary>
    /// Resets the per-tick markers and the reservations CanReceive accumulates, so that the next
    /// tick's counting starts from zero.
    /// </summary>
    public virtual void DropTickStats() {
        endTicked = false;
        ticked = false;
        ItemsReceived.Clear();
        ItemGone = null;
        ItemCrafted = string.Empty;
        CraftStarted = string.Empty;
        Destroyed = false;
        marked = false;
        WillReceiveEmpty = true;
        WillReceive = Vector3Int.down;
        receivedFrom.Clear();
        if (ActiveComponent.Model.GlobalData.MultiThreading) {
            foreach (string s in receivedOnThisTick.Keys.ToList()) {
                receivedOnThisTick[s] = 0;
            }
        } else { 
            receivedOnThisTick.Clear();
        }
    }
    /// <summary>
    /// Stamps this building's Coordinate on each received item and keeps the list itself as
    /// ItemsReceived.
    /// </summary>
    protected virtual void OnItemReceived(List<ItemData> items) {
        if (items == null) {
                return;
            }
        PrevSaveValid = false;
        foreach (var i in items) {
            i.Coord = Coordinate;
        }
        ItemsReceived = items;
        PocketRef.PocketUpdated = true;
    }
    /// <summary>
    /// Clears the item grid under every footprint tile, so no item remains drawn on the building's
    /// cells.
    /// </summary>
    protected virtual void OnItemGone(ItemData item) {
        PrevSaveValid = false;
        foreach (var c in tiles) {
            Map.MapLayers[c.z].Items[c.x,c.y] = null;
        }
        ItemGone = item;
        PocketRef.PocketUpdated = true;
    }
    protected virtual void OnItemCrafted(string itemType, int quality) {
        PrevSaveValid = false;
        Logic.RegisterCraftedItem(itemType, quality);
        ItemCrafted = itemType;
        PocketRef.PocketUpdated = true;
    }
    protected virtual void OnCraftStarted(string itemType) { 
        CraftStarted = itemType;
    }
    public virtual void OnDestroy() {
        Destroyed = true;
    }
    public virtual void StartTick() {

    }
    public virtual void Tick() {
        
    }
    /// <summary>
    /// Advances the work timer by one per tick and holds it at WorkTime, e.g. WorkTime 5: 4 becomes
    /// 5 and then stays 5. Buildings with no work time are not touched.
    /// </summary>
    public virtual void EndTick() { 
        if (Data.WorkTime > 0) {
            PrevSaveValid = false;
            Time = Mathf.Clamp(Time + 1,0, Data.WorkTime);
        }
    }
    public virtual void RecheckObtainedTerritory() {
        
    }
    public virtual bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1) {
        return CanReceive(itemData.Id, from, to, itemData.Quality, count);
    }
    /// <summary>
    /// Ids beginning with '!' and buildings with zero PocketSize refuse everything, and blueprints
    /// refuse too. An empty id only probes, returning true after resetting WillReceive. A pocket
    /// being dragged refuses. Otherwise the pocket is asked whether it fits the units already
    /// reserved for this id and quality plus count; in the EndTick phase only count is asked. On
    /// success the reservation and sender are recorded. Example: 2 reserved, count 1, so the pocket
    /// is asked for 3.
    /// </summary>
    public virtual bool CanReceive(string itemId, Vector3Int from, Vector3Int to, int quality = 0, int count = 1) {
        if (Blueprint) {
            return false;
        }
        if (!cantRecieveChecked) {
        cantRecieve = false;
        if (Data.Id[0] == '!') {
            cantRecieve = true;
            return false;
        }
        if (Data.PocketSize == 0) {
            cantRecieve = true;
            return false;
        }
        cantRecieveChecked = true;
        }
        if (cantRecieve) {
            return false;
        }
        this.itemId = itemId;
        if (itemId == string.Empty) {
            WillReceive = Vector3Int.down;
            return true;
        }
        if ((ActiveComponent.Controller.DragNDropController.SourceInited) && (ActiveComponent.Controller.DragNDropController.Source == PocketRef)) {
            return false;
        }
            // A neighbour probing again in the same tick gets true without reserving more space.
            if (receivedFrom.Contains(from)) {
                return true;
            }
        itemQuality = quality;
        keyCanReceive = Logic.ItemKeyFromQuality(itemId, itemQuality);
        crCanReceive = false;
        // Outside EndTick, earlier reservations count against capacity, so several senders cannot
        // all claim the same last free slot.
        if (ActiveComponent.Model.CurTickState != TickState.EndTick) {
                int c = 0;
                receivedOnThisTick.TryAdd(keyCanReceive, 0);
                if (receivedOnThisTick.ContainsKey(keyCanReceive)) {
                 c = receivedOnThisTick[keyCanReceive];
                }
                c += count;
                crCanReceive = PocketRef.CanReceive(itemId, quality, c, false, false, false);
        } else {
                crCanReceive = PocketRef.CanReceive(itemId, quality, count, false, false, false);
        }
        if (crCanReceive) {
            receivedOnThisTick.TryAdd(keyCanReceive, 0);
            receivedOnThisTick[keyCanReceive] += count;
            receivedFrom.Add(from);
        }
        return crCanReceive;
    }
    
    /// <summary>
    /// Checks a whole batch. It refuses while this pocket is the drag source or while this
    /// building's cell is in the latest interaction set. Every entry must pass, and quality must
    /// contain each key of items. Entries that pass before a failing one keep their reservations.
    /// </summary>
    public virtual bool CanReceive(Dictionary<string,int> items, Dictionary<string,int> quality, Vector3Int from) {
        if ((ActiveComponent.Controller.DragNDropController.SourceInited) && (ActiveComponent.Controller.DragNDropController.Source == PocketRef)) {
            return false;
        }
        if ((ActiveComponent.Model.TotalInterractedTilesInTime > 0) && ActiveComponent.Model.InterractedInLastTicks[0].Contains(Coordinate))
        {
            return false; 
        }
        foreach (var i in items) {
            if (!CanReceive(i.Key, from, Vector3Int.zero, quality[i.Key], i.Value))
                return false;
        }
        return true; 
    }
    /// <summary>
    /// Decides whether one item can leave through output cell o. The cell must be on the map and
    /// not touched in the last two interaction sets; a touch also drops all cached lookups. If a
    /// building stands there, it must not output onto this building's tiles, and its CanReceive
    /// must accept. If the cell is empty, its biome must be passable and no loose item may lie
    /// there.
    /// </summary>
    public virtual bool CanSendItem(Vector3Int o, ItemData itemData) {
        if (curMarked) {
            return false;
        }
        
        if (outputs.Length == 1) {
            if (!outputOnMap) {
                outputOnMap = Logic.IsOnMap(o);
                if (!outputOnMap) {
                    return false;
                }
            }
        } else {
            if (!Logic.IsOnMap(o)) {
                return false;
            }
        }
            if (ActiveComponent.Model.TotalInterractedTilesInTime > 0) {
               if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(o)) 
                {
                    terraformConflictCheckedAndPassed = false;
                    outputConflictCheckedAndPassed = false;
                nextGrabUpdated = false;
                nextUpdated = false;
                    return false; 
                }
                if (ActiveComponent.Model.InterractedInLastTicks[1].Contains(o)) 
                { 
                    terraformConflictCheckedAndPassed = false;
                    outputConflictCheckedAndPassed = false;
                nextGrabUpdated = false;
                nextUpdated = false;
                    return false; 
                }
            }
            // Wraps the layer into 0..Depth-1, e.g. Depth 3: z -1 becomes 2 and z 3 becomes 0.
            o.z = (o.z + ActiveComponent.StaticData.Settings.Depth)%ActiveComponent.StaticData.Settings.Depth;
        if (outputs.Length == 1) {
            if (!nextUpdated) {
                next = Map.MapLayers[o.z].Buildings[o.x,o.y];
                nextNull = next == null;
                nextUpdated = true;
            }
        } else {
            next = Map.MapLayers[o.z].Buildings[o.x,o.y];
            nextNull = next == null;
        }
        
        cr = false;
        if (!nextNull) {
            // Refuses when one of the neighbour's outputs lands on this building's tiles, which
            // would make the two feed each other; a pass is cached until invalidated.
            if (!outputConflictCheckedAndPassed) {
            if (next.outputs != null) {
            foreach (var c in next.outputs) {
            foreach (var ii in tiles) {
            if (ii == c) {
                outputConflictCheckedAndPassed = false;
                return false;
            }
            }
            }
            outputConflictCheckedAndPassed = true;
            } else { outputConflictCheckedAndPassed = true; }
            }
            
            // A neighbour already marked this tick is still asked, without marking this sender,
            // unless its id starts with '!'.
            if (next.marked) {
                if (next.Data.Id[0] == '!') {
                    return false;
                }
                curMarked = true;
                cr = next.CanReceive(itemData, Coordinate, o, 1);
                curMarked = false;
                return cr;
            }
            marked = true;
            curMarked = true;
            cr = next.CanReceive(itemData, Coordinate, o, 1);
            curMarked = false;
            return cr;
        }
        curMarked = false;
        if (outputs.Length == 1) {
            if (!terraformConflictCheckedAndPassed) {
                terraformConflictCheckedAndPassed = !ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[o.z][o.x,o.y] + ";");
            }
        } else {
            terraformConflictCheckedAndPassed = !ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[o.z][o.x,o.y] + ";");
        }
        if (!terraformConflictCheckedAndPassed) {
                return false;
            }
        // An empty cell accepts only when no item is already lying on it.
        return Map.MapLayers[o.z].Items[o.x,o.y] == null;
    }
    public virtual void MoveAllFromPockets() {
        PocketRef.MoveAllToPocket();
    }
    public virtual bool HasPocket() {
        if (PocketRef == null) {
            return false;
        }
        return Data.PocketSize > 0;
    }
    public virtual List<ItemData> GetAllItemsInPockets() {
        return null;
    }
    public virtual void Clear() {
        PocketRef.Clear();
    }
    /// <summary>
    /// If a building stands at o and its CanReceive accepts, the item moves from this pocket to it
    /// through AddItem. If there is no building and the grid cell is free, the item is dropped
    /// there: the footprint cells are cleared, the item is added to CurrentData.Items under its id,
    /// and its Coord is set to o. Returns whether either path ran.
    /// </summary>
    public virtual bool SendItem(Vector3Int o, ItemData item) {
        PrevSaveValid = false;
    
        bool sent = false;
        if (outputs.Length == 1) {
            if (!nextUpdated) {
                next = Map.MapLayers[o.z].Buildings[o.x,o.y];
                nextNull = next == null;
                nextUpdated = true;
            }
        } else {
            next = Map.MapLayers[o.z].Buildings[o.x,o.y];
            nextNull = next == null;
        }
        
        if (!nextNull) {
            if (next.CanReceive(item, Coordinate, o, 1)) {
                PocketRef.Remove(item,!IsTransporter);
                OnItemGone(item);
                next.AddItem(item, o);
                sent = true;
            }
        }
        if ((!sent) && (nextNull) && Map.MapLayers[o.z].Items[o.x,o.y] == null) { 
            PocketRef.Remove(item,!IsTransporter);
            foreach (var c in tiles) {
                Map.MapLayers[c.z].Items[c.x,c.y] = null;
            }
            Map.MapLayers[o.z].Items[Coordinate.x,Coordinate.y] = null;
            OnItemGone(item);
            ActiveComponent.Model.CurrentData.Items[item.Id].Add(item);
            Map.MapLayers[o.z].Items[o.x,o.y] = item;
            item.Coord = o;
            sent = true;
        }
    
        return sent;
    }
}
