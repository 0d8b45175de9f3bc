/*
 * Transporter is a Building that carries one item in its pocket and moves it each tick toward the
 * tile at outputs[0]. The item goes either into the building found there, if that building accepts
 * it, or onto that tile's map item cell when no building stands there. Each tick starts with
 * DropTickStats, which clears per-tick flags. Tick, or an earlier CanReceive from an upstream
 * transporter, then decides CanSend through TransporterCanSendItem, and EndTick performs the move
 * through SendItem. Output coordinates, the next building and the map tables are cached lazily in
 * fields, and DropOutputsParse, RecalcTerraformChange and TransporterCanSendItem reset those
 * caches when the map changes. The save JSON is written by hand and cached until an item change
 * clears PrevSaveValid.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

#nullable disable
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Transporter : Building
{
  /// <summary>
  /// The pocket is the real store of the carried item; Item is refreshed from TPocket.Item at most
  /// points where it is read.
  /// </summary>
  public SingleItemPocket TPocket = new SingleItemPocket();
  public ItemData Item;
  /// <summary>
  /// Starts as Vector3Int.down and is replaced by outputs[0] in InitAfterLoad, or lazily in
  /// CanReceive once outputPrecalculated is false.
  /// </summary>
  protected Vector3Int output = Vector3Int.down;
  public bool CanSend;
  /// <summary>
  /// Index into outputs used by EndTick; Tick resets it to 0.
  /// </summary>
  public int SendId;
  protected bool outputPrecalculated;
  private bool outputOnMapChecked;
  public bool NotHiddenForOptimization;
  public bool nextNotEmpty;
  /// <summary>
  /// Set by TransporterCanSendItem when it leaves the answer to the caller, who must then ask
  /// next.CanReceive itself.
  /// </summary>
  public bool CanRecieveCallStackHackRequired;
  protected bool exitLayerChecked;
  /// <summary>
  /// tx, ty and tz copy this building's coordinate when itemsTable is first cached, and stay -1
  /// until then.
  /// </summary>
  private int tx = -1;
  private int ty = -1;
  private int tz = -1;
  /// <summary>
  /// Item layer of this transporter's own z. itemMatrix below is the item layer of the output z
  /// (oZ), which is where dropped items land.
  /// </summary>
  protected ItemData[,] itemsTable;
  public ItemData ItemRecieved;
  protected bool coordParsed;
  protected int x;
  protected int y;
  protected ItemData[,] itemMatrix;
  /// <summary>
  /// Lists of map items keyed by item id, taken from the current data; a dropped item is appended
  /// to the list for its id.
  /// </summary>
  protected Dictionary<string, List<ItemData>> globalItemsDict;
  private bool outParsed;
  /// <summary>
  /// oX, oY and oZ hold the parsed output tile, with oZ wrapped into the range 0 to Depth - 1.
  /// </summary>
  private int oX;
  private int oY;
  private int oZ;
  /// <summary>
  /// Building layer of the output z; the next building is read from it.
  /// </summary>
  protected Building[,] buildingMatrix;
  private bool pushedBaseSendForOptimization;
  private bool canReceiveBaseSendForOptimization;
  /// <summary>
  /// Reusable one-element list, so adding an item does not allocate a new list each time.
  /// </summary>
  protected List<ItemData> bufItems = new List<ItemData>();

  public override BasePocket PocketRef => (BasePocket) this.TPocket;

  public override bool IsTransporter => true;

  public override bool IsOpticCable() => false;

  public override bool HasPocket() => true;

  public override void ReceivedOnThisTickClear() => this.receivedOnThisTick.Clear();

  public override string ToJson(JsonSerializer serializer)
  {
    if (this.PrevSaveValid)
      return this.prevSave;
    Transporter transporter = this;
    System.IO.StringWriter stringWriter = new System.IO.StringWriter();
    Newtonsoft.Json.JsonWriter jsonTextWriter = (Newtonsoft.Json.JsonWriter) new JsonTextWriter((System.IO.TextWriter) stringWriter);
    jsonTextWriter.WriteStartObject();
    jsonTextWriter.WritePropertyName("$type");
    jsonTextWriter.WriteValue("Transporter, Assembly-CSharp");
    jsonTextWriter.WritePropertyName("BData");
    // BData is written as raw JSON produced by GetTransporterData instead of going through the
    // serializer.
    jsonTextWriter.WriteRawValue(transporter.BData.GetTransporterData(serializer));
    // Blueprint takes precedence over the pocket, so a blueprint's TPocket is never written even
    // when it holds an item.
    if (transporter.Blueprint)
    {
      jsonTextWriter.WritePropertyName("Blueprint");
      jsonTextWriter.WriteValue(true);
    }
    else if (!this.TPocket.Empty)
    {
      jsonTextWriter.WritePropertyName("TPocket");
      serializer.Serialize(jsonTextWriter, (object) transporter.TPocket);
    }
    jsonTextWriter.WritePropertyName("Coordinate");
    serializer.Serialize(jsonTextWriter, (object) transporter.Coordinate);
    if (transporter.Angle > 0)
    {
      jsonTextWriter.WritePropertyName("Angle");
      jsonTextWriter.WriteValue(transporter.Angle);
    }
    if (transporter.Locked)
    {
      jsonTextWriter.WritePropertyName("Locked");
      jsonTextWriter.WriteValue(true);
    }
    if (transporter.LockedInEditor)
    {
      jsonTextWriter.WritePropertyName("LockedInEditor");
      jsonTextWriter.WriteValue(true);
    }
    jsonTextWriter.WritePropertyName("tiles");
    jsonTextWriter.WriteStartArray();
    foreach (Vector3Int tile in transporter.tiles)
      serializer.Serialize(jsonTextWriter, (object) tile);
    jsonTextWriter.WriteEndArray();
    // Unlike TradeSpot, the outputs array is saved too.
    jsonTextWriter.WritePropertyName("outputs");
    jsonTextWriter.WriteStartArray();
    foreach (Vector3Int output in transporter.outputs)
      serializer.Serialize(jsonTextWriter, (object) output);
    jsonTextWriter.WriteEndArray();
    jsonTextWriter.WriteEndObject();
    this.prevSave = ((object) stringWriter).ToString();
    this.PrevSaveValid = true;
    return this.prevSave;
  }

  public Transporter()
  {
    // Without a loaded model and current data, the constructor returns at once and leaves the
    // receive reservation at whatever the base type sets.
    if (ActiveComponent.Model == null || ActiveComponent.Model.CurrentData == null || this.TPocket == null)
      return;
    this.Item = this.TPocket.Item;
    // WillReceiveEmpty set to true together with WillReceive at Vector3Int.down means that no
    // sender has reserved this transporter yet.
    this.WillReceiveEmpty = true;
    this.WillReceive = Vector3Int.down;
  }

  public override void Init(BuildingData data)
  {
    // BData is cloned only on first init or when the controller forces a refresh, so a building
    // keeps its own data copy otherwise.
    if (this.BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
      this.BData = Logic.Clone<BuildingData>(data);
    this.Destroyed = false;
    this.Item = this.TPocket.Item;
  }

  public override bool CanReceive(
    ItemData itemData,
    Vector3Int from,
    Vector3Int to,
    int count = 1)
  {
    // Blueprints, buildings stopped by priority and buildings that already got an item from a
    // manipulator this tick accept nothing.
    if (this.Blueprint || this.StopedBecouseOfPriority || this.ItemGainedFromManipulator)
      return false;
    // Only one sender per tick: once WillReceive holds a position, any other position is refused
    // until DropTickStats clears the reservation.
    if (!this.WillReceiveEmpty && this.WillReceive.IsNotEqual(from))
      return false;
    // An empty pocket always accepts and reserves the slot for this sender.
    if (this.TPocket.Empty)
    {
      this.WillReceive = from;
      this.WillReceiveEmpty = false;
      return true;
    }
    // A full transporter can make room only by passing its own item on, which is never allowed
    // during the start tick.
    if (ActiveComponent.Model.CurTickStateIsStartTick)
      return false;
    if (!this.outputPrecalculated)
    {
      this.outputPrecalculated = true;
      this.output = this.outputs[0];
    }
    // An item offered from the very tile this transporter outputs to is refused, and CanSend is
    // cleared as well.
    if (from.IsEqual(this.output))
    {
      this.CanSend = false;
      return false;
    }
    this.Item = this.TPocket.Item;
    // Counts one more step of the chain; each full transporter's CanReceive may call into the next
    // building, so the call runs along the line of belts.
    ++ActiveComponent.Model.CurTransporterRecursionDepth;
    this.CanSend = this.TransporterCanSendItem(this.output, this.Item);
    // curMarked stays set while next.CanReceive runs. If the chain loops back here,
    // TransporterCanSendItem sees curMarked and returns false, which stops the recursion.
    if (this.CanRecieveCallStackHackRequired)
    {
      this.curMarked = true;
      this.CanSend = this.next.CanReceive(this.Item, this.Coordinate, this.output);
      this.curMarked = false;
    }
    // Marking as ticked makes the later Tick call return early, so the CanSend worked out here is
    // the one EndTick uses.
    this.ticked = true;
    if (this.CanSend)
    {
      this.WillReceiveEmpty = false;
      this.WillReceive = from;
      // The reservation is kept, but if the sender sits on the output tile, the answer turns to
      // false.
      if (this.output.IsEqual(this.WillReceive))
        return this.CanSend = false;
    }
    return this.CanSend;
  }

  public override bool TerraformSensitive() => true;

  public override void InitAfterLoad()
  {
    base.InitAfterLoad();
    // Everything TransporterCanSendItem and SendItem would otherwise compute lazily is resolved
    // here at once from outputs[0].
    Vector3Int output = this.outputs[0];
    // Wraps the layer index. For example, with Depth 2, z = -1 gives (-1 + 2) % 2 = 1, and z = 3
    // gives 5 % 2 = 1.
    this.oZ = (output.z + ActiveComponent.StaticData.Settings.Depth) % ActiveComponent.StaticData.Settings.Depth;
    this.oX = output.x;
    this.oY = output.y;
    this.outputOnMap = Logic.IsOnMap(output);
    this.oZ = (output.z + ActiveComponent.StaticData.Settings.Depth) % ActiveComponent.StaticData.Settings.Depth;
    this.oX = output.x;
    this.oY = output.y;
    this.outParsed = true;
    this.buildingMatrix = Map.MapLayers[this.oZ].Buildings;
    if (this.outputOnMap)
    {
      this.next = Map.MapLayers[this.oZ].Buildings[this.oX, this.oY];
      // A destroyed building at the output counts as no building.
      if (this.next != null && this.next.Destroyed)
        this.next = (Building) null;
      this.nextNotEmpty = this.next != null;
    }
    else
    {
      this.next = (Building) null;
      this.nextNotEmpty = false;
    }
    this.nextNull = this.next == null;
    this.nextUpdated = true;
    this.outputOnMapChecked = true;
    // The item table follows this transporter's own layer, while next follows the output layer.
    this.itemsTable = Map.MapLayers[this.Coordinate.z].Items;
    this.exitLayerChecked = true;
    this.tx = this.Coordinate.x;
    this.ty = this.Coordinate.y;
    this.tz = this.Coordinate.z;
    this.outputPrecalculated = true;
    this.output = this.outputs[0];
  }

  public override void RecalcTerraformChange()
  {
    // Forces the terrain and output checks to run again on the next send attempt. The
    // next-building cache and the output-conflict result are left alone here, unlike in
    // DropOutputsParse.
    this.outputOnMapChecked = false;
    this.outputPrecalculated = false;
    this.outParsed = false;
    this.terraformConflictCheckedAndPassed = false;
    this.StopedBecouseOfPriority = false;
  }

  public override void BuildingInPositionChanged(Vector3 pos) => this.DropOutputsParse();

  public void UpdateNext()
  {
    if (this.nextUpdated)
      return;
    // Reads from this transporter's own layer (Coordinate.z), not from the wrapped output layer
    // oZ.
    if (!Logic.IsOnMap(this.outputs[0].x, this.outputs[0].y))
    {
      this.next = (Building) null;
      this.nextNull = true;
      this.nextUpdated = true;
    }
    else
    {
      this.next = Map.MapLayers[this.Coordinate.z].Buildings[this.outputs[0].x, this.outputs[0].y];
      this.nextNull = this.next == null;
      this.nextUpdated = true;
    }
  }

  public virtual bool TransporterCanSendItem(Vector3Int o, ItemData itemData)
  {
    // Cleared on every call, so the flag only reflects the most recent answer.
    this.CanRecieveCallStackHackRequired = false;
    // Set while this transporter is waiting on its own next.CanReceive, so a call that comes back
    // around the loop answers false.
    if (this.curMarked)
      return false;
    // An output tile listed in either of the two recent-interaction sets blocks sending, and the
    // cached checks are dropped so they are rebuilt once the tile settles.
    if (ActiveComponent.Model.TotalInterractedTilesInTime > 0)
    {
      if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(o))
      {
        this.terraformConflictCheckedAndPassed = false;
        this.outputConflictCheckedAndPassed = false;
        this.nextUpdated = false;
        return false;
      }
      if (ActiveComponent.Model.InterractedInLastTicks[1].Contains(o))
      {
        this.terraformConflictCheckedAndPassed = false;
        this.outputConflictCheckedAndPassed = false;
        this.nextUpdated = false;
        return false;
      }
    }
    // Resolves the output target once and then reuses it until a reset clears outputOnMapChecked.
    if (!this.outputOnMapChecked)
    {
      this.oZ = (o.z + ActiveComponent.StaticData.Settings.Depth) % ActiveComponent.StaticData.Settings.Depth;
      this.oX = o.x;
      this.oY = o.y;
      this.outputOnMap = Logic.IsOnMap(o);
      if (this.outputOnMap)
      {
        this.next = Map.MapLayers[this.oZ].Buildings[this.oX, this.oY];
        if (this.next != null && this.next.Destroyed)
          this.next = (Building) null;
        this.nextNotEmpty = this.next != null;
      }
      else
      {
        this.next = (Building) null;
        this.nextNotEmpty = false;
      }
      this.nextNull = this.next == null;
      this.nextUpdated = true;
      this.outputOnMapChecked = true;
    }
    if (!this.outputOnMap)
      return false;
    // The terrain check passes when the next building connects to transporters, or when there is
    // no building and the output biome, with ';' appended, is not found in ImpassableBioms. A
    // passing result is cached.
    if (!this.terraformConflictCheckedAndPassed)
      this.terraformConflictCheckedAndPassed = !this.nextNull && this.next.Data.TransporterConnect || this.nextNull && !ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[this.oZ][this.oX, this.oY].ToString() + ";");
    if (!this.terraformConflictCheckedAndPassed)
      return false;
    this.cr = false;
    if (this.nextNotEmpty)
    {
      // If any output of the next building points at one of this transporter's tiles, the two
      // would feed each other, so the send is refused. The check is cached once it passes.
      if (!this.outputConflictCheckedAndPassed)
      {
        if (this.next.outputs != null)
        {
          foreach (Vector3Int output in this.next.outputs)
          {
            foreach (Vector3Int tile in this.tiles)
            {
              if (tile == output)
              {
                this.outputConflictCheckedAndPassed = false;
                return false;
              }
            }
          }
          this.outputConflictCheckedAndPassed = true;
        }
        else
          this.outputConflictCheckedAndPassed = true;
      }
      // With a building ahead, this method never returns true itself. If next is already marked,
      // it asks the caller to delegate only when next connects to transporters; otherwise it marks
      // itself and always asks for delegation.
      if (this.next.marked)
      {
        if (this.next.Data.TransporterConnect)
          this.CanRecieveCallStackHackRequired = true;
        return false;
      }
      this.marked = true;
      this.CanRecieveCallStackHackRequired = true;
      return false;
    }
    this.curMarked = false;
    // With no building ahead, the item can only drop, and only if dropping from transporters is
    // enabled and the output item cell is empty.
    return ActiveComponent.Model.CurrentData.ItemsFallFromTransporters && Map.MapLayers[this.oZ].Items[this.oX, this.oY] == null;
  }

  protected override void OnItemGone(ItemData item)
  {
    // Caches this transporter's own item table and coordinate the first time an item leaves.
    if (!this.exitLayerChecked)
    {
      this.itemsTable = Map.MapLayers[this.Coordinate.z].Items;
      this.exitLayerChecked = true;
      this.tx = this.Coordinate.x;
      this.ty = this.Coordinate.y;
      this.tz = this.Coordinate.z;
    }
    this.PrevSaveValid = false;
    // Clears the map cell of the own tile and records the leaving item in ItemGone for the rest of
    // the tick.
    this.itemsTable[this.tx, this.ty] = (ItemData) null;
    this.ItemGone = item;
    this.Item = (ItemData) null;
  }

  protected override void OnItemReceived(List<ItemData> items)
  {
    // Only the first list entry is used, and a null entry leaves every field unchanged.
    if (items[0] == null)
      return;
    items[0].Coord = this.Coordinate;
    this.PrevSaveValid = false;
    this.ItemRecieved = items[0];
    this.Item = this.ItemRecieved;
    this.Item.Coord = this.Coordinate;
    // Remembers whether the item came during the start tick. Setting endTicked stops EndTick from
    // sending the new item again in the same tick.
    this.ItemGainedOnThisStateFromBuilding = ActiveComponent.Model.CurTickStateIsStartTick;
    this.endTicked = true;
  }

  public override void AddItem(ItemData item, Vector3Int to)
  {
    this.PrevSaveValid = false;
    // Puts the item in the pocket, stamps its coordinate and writes it into the map item cell of
    // the own tile. Setting endTicked keeps it here until the next tick.
    this.TPocket.Add(item);
    item.Coord = this.Coordinate;
    this.PrevSaveValid = false;
    this.ItemRecieved = item;
    if (!this.exitLayerChecked)
    {
      this.itemsTable = Map.MapLayers[this.Coordinate.z].Items;
      this.exitLayerChecked = true;
      this.tx = this.Coordinate.x;
      this.ty = this.Coordinate.y;
      this.tz = this.Coordinate.z;
    }
    this.Item = this.ItemRecieved;
    this.ItemGainedOnThisStateFromBuilding = ActiveComponent.Model.CurTickStateIsStartTick;
    this.endTicked = true;
    this.itemsTable[this.tx, this.ty] = item;
  }

  public override void DropTickStats()
  {
    // Has to run between ticks: without it, the WillReceive reservation and the marked flag from
    // the last tick would keep refusing senders.
    this.endTicked = this.ticked = this.CanSend = this.ItemGainedOnThisStateFromBuilding = this.ItemGainedFromManipulator = false;
    this.ItemRecieved = this.ItemGone = (ItemData) null;
    this.marked = false;
    this.WillReceive = Vector3Int.down;
    this.WillReceiveEmpty = true;
    this.receivedFrom.Clear();
  }

  public override List<ItemData> GetAllItemsInPockets()
  {
    List<ItemData> allItemsInPockets = new List<ItemData>();
    // Empties the pocket, so the caller takes over the item from the returned list.
    allItemsInPockets.Add(this.TPocket.Item);
    this.TPocket.DeleteAllItems();
    return allItemsInPockets;
  }

  public override void DropOutputsParse()
  {
    // Clears every lazily resolved output cache; each one is rebuilt on the next
    // TransporterCanSendItem or SendItem call.
    this.coordParsed = false;
    this.outParsed = false;
    this.outputPrecalculated = false;
    this.outputOnMapChecked = false;
    this.outputOnMap = false;
    this.nextUpdated = false;
    this.terraformConflictCheckedAndPassed = false;
    this.outputConflictCheckedAndPassed = false;
    this.StopedBecouseOfPriority = false;
  }

  /// <summary>
  /// Reaches Building.SendItem and skips this class's override and its map caching.
  /// </summary>
  protected bool SendItemInBaseClass(Vector3Int o, ItemData item) => base.SendItem(o, item);

  public override bool SendItem(Vector3Int o, ItemData item)
  {
    this.PrevSaveValid = false;
    // Caches the output coordinates and building layer the first time a send happens after a
    // reset.
    if (!this.outParsed)
    {
      this.oZ = (o.z + ActiveComponent.StaticData.Settings.Depth) % ActiveComponent.StaticData.Settings.Depth;
      this.oX = o.x;
      this.oY = o.y;
      this.outParsed = true;
      this.buildingMatrix = Map.MapLayers[this.oZ].Buildings;
    }
    // outputOnMap is only rechecked while it is false, and an off-map output ends the send.
    if (!this.outputOnMap)
    {
      this.outputOnMap = Logic.IsOnMap(o);
      if (!this.outputOnMap)
        return false;
    }
    if (!this.nextUpdated)
    {
      this.next = this.buildingMatrix[this.oX, this.oY];
      this.nextNull = this.next == null;
      this.nextUpdated = true;
    }
    // A transporter ahead that has not yet end-ticked is made to end-tick now, so its own item
    // moves on first and may free the slot this item needs.
    if (!this.nextNull && this.next.IsTransporter && !this.next.endTicked)
      this.next.EndTick();
    // itemMatrix is taken from the output layer oZ, while x and y are this transporter's own
    // position.
    if (!this.coordParsed)
    {
      this.coordParsed = true;
      this.x = this.Coordinate.x;
      this.y = this.Coordinate.y;
      this.itemMatrix = Map.MapLayers[this.oZ].Items;
      this.globalItemsDict = ActiveComponent.Model.CurrentData.Items;
    }
    // The own tile's map item cell is cleared before the push is tried.
    Map.MapLayers[this.Coordinate.z].Items[this.x, this.y] = (ItemData) null;
    return this.BaseSendForOptimization(o, item);
  }

  private bool BaseSendForOptimization(Vector3Int o, ItemData item)
  {
    this.pushedBaseSendForOptimization = false;
    if (!this.nextUpdated)
    {
      this.next = this.buildingMatrix[this.oX, this.oY];
      this.nextNull = this.next == null;
      this.nextUpdated = true;
    }
    // Push case: if the next building accepts, the item leaves the pocket, OnItemGone clears the
    // own cell, and next.AddItem stores it there.
    if (!this.nextNull)
    {
      this.canReceiveBaseSendForOptimization = false;
      this.canReceiveBaseSendForOptimization = this.next.CanReceive(item, this.Coordinate, o);
      if (this.canReceiveBaseSendForOptimization)
      {
        this.TPocket.Remove(item);
        this.OnItemGone(item);
        this.next.AddItem(item, o);
        this.pushedBaseSendForOptimization = true;
      }
    }
    // Drop case: with no building and an empty output cell, the item is cleared from every tile
    // and the own cell. It is then appended to the global list for its id, which has to be an
    // existing key, and placed in the output cell with its coordinate set to o.
    if (!this.pushedBaseSendForOptimization && this.nextNull && this.itemMatrix[this.oX, this.oY] == null)
    {
      this.TPocket.Remove(item);
      if (this.tiles.Length != 0)
      {
        foreach (Vector3Int tile in this.tiles)
          Map.MapLayers[tile.z].Items[tile.x, tile.y] = (ItemData) null;
      }
      Map.MapLayers[this.Coordinate.z].Items[this.x, this.y] = (ItemData) null;
      this.OnItemGone(item);
      this.globalItemsDict[item.Id].Add(item);
      this.itemMatrix[this.oX, this.oY] = item;
      item.Coord = o;
      this.pushedBaseSendForOptimization = true;
    }
    return this.pushedBaseSendForOptimization;
  }

  public override void StartTick()
  {
  }

  public override void Tick()
  {
    // Runs at most once per tick, and CanReceive may already have set ticked with its own CanSend
    // result.
    if (this.ticked)
      return;
    this.ticked = true;
    this.CanSend = false;
    if (!this.TPocket.Empty)
    {
      this.Item = this.TPocket.Item;
      this.Item.Coord = this.Coordinate;
      // Uses the same delegation to next.CanReceive as CanReceive, guarded by curMarked against
      // loops.
      this.CanSend = this.TransporterCanSendItem(this.outputs[0], this.Item);
      if (this.CanRecieveCallStackHackRequired)
      {
        this.curMarked = true;
        this.CanSend = this.next.CanReceive(this.Item, this.Coordinate, this.outputs[0]);
        this.curMarked = false;
      }
      this.SendId = 0;
    }
    else
      this.Item = (ItemData) null;
  }

  public virtual ItemData GetItem()
  {
    this.Item = this.TPocket.Item;
    // An item whose stored coordinate has any negative part is dropped from the pocket and null is
    // returned.
    if (this.Item != null && (this.Item.Coord.x < 0 || this.Item.Coord.y < 0 || this.Item.Coord.z < 0))
    {
      this.TPocket.DeleteAllItems();
      this.Item = (ItemData) null;
      this.PrevSaveValid = false;
      return (ItemData) null;
    }
    if (!this.TPocket.Empty)
    {
      // Stamps the item's Coordinate with this transporter's layer.
      this.Item.Coordinate.z = this.Coordinate.z;
      this.PrevSaveValid = false;
      this.Item.PrevSaveValid = false;
    }
    return this.Item;
  }

  public override void EndTick()
  {
    // Runs once per tick. SendItem may already have called it early from the transporter behind.
    if (this.endTicked)
      return;
    this.RemovedWithManipulator = false;
    ++ActiveComponent.Model.CurTransporterRecursionDepth;
    this.endTicked = true;
    // Moves the item only when Tick or CanReceive set CanSend earlier in this tick.
    if (!this.CanSend)
      return;
    if (!this.TPocket.Empty)
    {
      this.Item = this.TPocket.Item;
      this.PrevSaveValid = false;
      // Sends to outputs[SendId], which Tick sets to 0.
      this.SendItem(this.outputs[this.SendId], this.Item);
      this.CanSend = false;
    }
    this.Item = (ItemData) null;
  }
}
