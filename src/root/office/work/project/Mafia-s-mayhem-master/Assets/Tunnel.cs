/*
 * Tunnel is a Transporter whose output layer ChangeOutputLayer switches between 0 and 1, along
 * with the tunnel's own layer. It follows the same tick steps as Transporter. When it commits to
 * send, it also records what it sends in CanSendFlag, SendItemForTunnelView, and either SendCat
 * for a cat or SendItemId and SendItemQuality otherwise. Received items get the output layer as
 * their z, and a leaving item clears every tile of the tunnel. ToJson writes Blueprint before
 * BData, serializes BData through the serializer, and still writes TPocket for blueprints.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

#nullable disable
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
internal class Tunnel : Transporter
{
  /// <summary>
  /// Set true when a send is committed and false when the tunnel is empty or refuses during the
  /// start tick. DropTickStats leaves it alone, so it carries over between ticks.
  /// </summary>
  public bool CanSendFlag;
  /// <summary>
  /// True when an item was added during the start tick; cleared in EndTick and DropTickStats.
  /// </summary>
  public bool GainedFromBuildingThisTick;
  public string SendItemId = string.Empty;
  public CatData SendCat;
  public ItemData SendItemForTunnelView;
  public int SendItemQuality;

  public override bool IsTunnel() => true;

  public override string ToJson(JsonSerializer serializer)
  {
    if (this.PrevSaveValid)
      return this.prevSave;
    Tunnel tunnel = this;
    System.IO.StringWriter stringWriter = new System.IO.StringWriter();
    Newtonsoft.Json.JsonWriter jsonTextWriter = (Newtonsoft.Json.JsonWriter) new JsonTextWriter((System.IO.TextWriter) stringWriter);
    jsonTextWriter.WriteStartObject();
    jsonTextWriter.WritePropertyName("$type");
    jsonTextWriter.WriteValue("Tunnel, Assembly-CSharp");
    // Unlike Transporter, a blueprint here still has its pocket saved further down if it is not
    // empty.
    if (tunnel.Blueprint)
    {
      jsonTextWriter.WritePropertyName("Blueprint");
      jsonTextWriter.WriteValue(true);
    }
    jsonTextWriter.WritePropertyName("BData");
    serializer.Serialize(jsonTextWriter, (object) tunnel.BData);
    jsonTextWriter.WritePropertyName("Coordinate");
    serializer.Serialize(jsonTextWriter, (object) tunnel.Coordinate);
    if (tunnel.Angle > 0)
    {
      jsonTextWriter.WritePropertyName("Angle");
      jsonTextWriter.WriteValue(tunnel.Angle);
    }
    jsonTextWriter.WritePropertyName("tiles");
    jsonTextWriter.WriteStartArray();
    foreach (Vector3Int tile in tunnel.tiles)
      serializer.Serialize(jsonTextWriter, (object) tile);
    jsonTextWriter.WriteEndArray();
    jsonTextWriter.WritePropertyName("outputs");
    jsonTextWriter.WriteStartArray();
    foreach (Vector3Int output in tunnel.outputs)
      serializer.Serialize(jsonTextWriter, (object) output);
    jsonTextWriter.WriteEndArray();
    if (tunnel.Locked)
    {
      jsonTextWriter.WritePropertyName("Locked");
      jsonTextWriter.WriteValue(true);
    }
    if (tunnel.LockedInEditor)
    {
      jsonTextWriter.WritePropertyName("LockedInEditor");
      jsonTextWriter.WriteValue(true);
    }
    if (!tunnel.TPocket.Empty)
    {
      jsonTextWriter.WritePropertyName("TPocket");
      serializer.Serialize(jsonTextWriter, (object) tunnel.TPocket);
    }
    jsonTextWriter.WriteEndObject();
    this.prevSave = ((object) stringWriter).ToString();
    this.PrevSaveValid = true;
    return this.prevSave;
  }

  protected override void OnItemReceived(List<ItemData> items)
  {
    this.PrevSaveValid = false;
    foreach (ItemData itemData in items)
    {
      // A null entry anywhere stops processing and clears Item, and entries before it have already
      // been stamped with this coordinate.
      if (itemData == null)
      {
        this.Item = (ItemData) null;
        return;
      }
      itemData.Coord = this.Coordinate;
    }
    this.PrevSaveValid = false;
    this.ItemRecieved = items[0];
    this.ItemGainedOnThisStateFromBuilding = ActiveComponent.Model.CurTickStateIsStartTick;
    this.Item = items[0];
    this.Item.Coord = this.Coordinate;
    // The item's z becomes the output layer modulo Depth; for example, with Depth 2 and output z
    // 1, it becomes 1.
    this.Item.Coordinate.z = this.outputs[0].z % ActiveComponent.StaticData.Settings.Depth;
    this.endTicked = true;
  }

  public override void AddItem(ItemData item, Vector3Int to)
  {
    // Unlike the base class, this flag reads the tick state directly.
    this.GainedFromBuildingThisTick = ActiveComponent.Model.CurTickState == TickState.StartTick;
    this.PrevSaveValid = false;
    this.TPocket.Add(item);
    this.bufItems.Clear();
    this.bufItems.Add(item);
    // Reuses bufItems as a one-item list, so the tunnel's own OnItemReceived does the stamping and
    // sets endTicked.
    this.OnItemReceived(this.bufItems);
    Map.MapLayers[this.Coordinate.z].Items[this.Coordinate.x, this.Coordinate.y] = item;
    item.Coord = this.Coordinate;
  }

  protected override void OnItemGone(ItemData item)
  {
    if (!this.exitLayerChecked)
    {
      // The cached table comes from the layer of tiles[0], and every tile is cleared on that one
      // table.
      this.itemsTable = Map.MapLayers[this.tiles[0].z].Items;
      this.exitLayerChecked = true;
    }
    this.PrevSaveValid = false;
    foreach (Vector3Int tile in this.tiles)
      this.itemsTable[tile.x, tile.y] = (ItemData) null;
    this.ItemGone = item;
    this.Item = (ItemData) null;
  }

  public override ItemData GetItem()
  {
    this.Item = this.TPocket.Item;
    if (this.Item != null)
    {
      // Stamps the output layer onto the item's Coordinate, not the tunnel's own layer.
      this.Item.Coordinate.z = this.outputs[0].z % ActiveComponent.StaticData.Settings.Depth;
      this.Item.PrevSaveValid = false;
    }
    return this.Item;
  }

  public void ChangeOutputLayer()
  {
    // A tunnel locked in the editor can only be switched while in the editor.
    if (this.LockedInEditor && !ActiveComponent.Model.IsEditor)
      return;
    this.PrevSaveValid = false;
    // 1 - z switches between layers 0 and 1, so 0 becomes 1 and 1 becomes 0, for both the output
    // and the tunnel itself.
    this.outputs[0].z = 1 - this.outputs[0].z;
    this.Coordinate.z = 1 - this.Coordinate.z;
    // The old output caches point to the previous layer, so they are dropped and rebuilt on the
    // next send.
    this.DropOutputsParse();
  }

  public override void EndTick()
  {
    if (this.endTicked)
      return;
    this.GainedFromBuildingThisTick = false;
    this.RemovedWithManipulator = false;
    ++ActiveComponent.Model.CurTransporterRecursionDepth;
    this.endTicked = true;
    // The sent cat and view item are cleared here, so they hold a value only between Tick or
    // CanReceive and the end of the tick. SendItemId and SendItemQuality keep their last values.
    this.SendCat = (CatData) null;
    this.SendItemForTunnelView = (ItemData) null;
    if (!this.CanSend)
      return;
    if (!this.TPocket.Empty)
    {
      this.Item = this.TPocket.Item;
      this.PrevSaveValid = false;
      this.SendItem(this.outputs[this.SendId], this.Item);
      this.CanSend = false;
    }
    this.Item = (ItemData) null;
  }

  public override void DropTickStats()
  {
    this.GainedFromBuildingThisTick = false;
    this.endTicked = this.ticked = this.CanSend = this.ItemGainedOnThisStateFromBuilding = this.ItemGainedFromManipulator = false;
    this.ItemRecieved = this.ItemGone = (ItemData) null;
    this.marked = false;
    this.WillReceive = Vector3Int.down;
    this.WillReceiveEmpty = true;
    this.receivedFrom.Clear();
  }

  public override void Tick()
  {
    if (this.ticked)
      return;
    this.ticked = true;
    this.CanSend = false;
    if (!this.TPocket.Empty)
    {
      this.Item = this.TPocket.Item;
      this.Item.Coord = this.Coordinate;
      this.CanSend = this.TransporterCanSendItem(this.outputs[0], this.Item);
      if (this.CanRecieveCallStackHackRequired)
      {
        this.curMarked = true;
        this.CanSend = this.next.CanReceive(this.Item, this.Coordinate, this.outputs[0]);
        this.curMarked = false;
      }
      // Records what will pass through; cats are kept as objects, other items only by id and
      // quality.
      if (this.CanSend)
      {
        this.CanSendFlag = true;
        this.SendItemForTunnelView = this.Item;
        if (this.Item.IsCatData())
        {
          this.SendCat = this.Item as CatData;
        }
        else
        {
          this.SendItemId = this.Item.Id;
          this.SendItemQuality = this.Item.Quality;
        }
      }
      this.SendId = 0;
    }
    else
    {
      this.CanSendFlag = false;
      this.Item = (ItemData) null;
    }
  }

  public override bool CanReceive(
    ItemData itemData,
    Vector3Int from,
    Vector3Int to,
    int count = 1)
  {
    if (this.Blueprint || this.StopedBecouseOfPriority || this.ItemGainedFromManipulator)
      return false;
    if (!this.WillReceiveEmpty && this.WillReceive.IsNotEqual(from))
      return false;
    if (this.TPocket.Empty)
    {
      // An empty tunnel accepts the sender and drops any earlier send flag.
      this.CanSendFlag = false;
      this.WillReceive = from;
      this.WillReceiveEmpty = false;
      return true;
    }
    if (ActiveComponent.Model.CurTickStateIsStartTick)
    {
      this.CanSendFlag = false;
      return false;
    }
    if (!this.outputPrecalculated)
    {
      this.outputPrecalculated = true;
      this.output = this.outputs[0];
    }
    if (from.IsEqual(this.output))
    {
      this.CanSend = false;
      return false;
    }
    this.Item = this.TPocket.Item;
    ++ActiveComponent.Model.CurTransporterRecursionDepth;
    this.CanSend = this.TransporterCanSendItem(this.output, this.Item);
    if (this.CanRecieveCallStackHackRequired)
    {
      this.curMarked = true;
      this.CanSend = this.next.CanReceive(this.Item, this.Coordinate, this.output);
      this.curMarked = false;
    }
    this.ticked = true;
    if (this.CanSend)
    {
      this.WillReceiveEmpty = false;
      this.WillReceive = from;
      if (this.output.IsEqual(this.WillReceive))
        return this.CanSend = false;
    }
    // A committed send records the same cat or id and quality data as Tick.
    if (this.CanSend)
    {
      this.CanSendFlag = true;
      if (this.Item.IsCatData())
      {
        this.SendCat = this.Item as CatData;
      }
      else
      {
        this.SendItemId = this.Item.Id;
        this.SendItemQuality = this.Item.Quality;
      }
    }
    return this.CanSend;
  }
}
