/*
 * Moves items across a two-input, two-output tile so that an item in pocket i always leaves
 * through output 1 - i. Each tick runs DropTickStats first, then Tick, then EndTick. Tick decides
 * for each output whether the opposite pocket's item can be sent, and EndTick does the sends.
 * Upstream buildings call CanReceive and then AddItem, which find the pocket from the "x_y" key in
 * PointToOutputId. Most changes clear PrevSaveValid, so ToJson rebuilds its cached text only after
 * the state has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Random = UnityEngine.Random;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class CrossRouter : Transporter
{
    /// <summary>
    /// Always two pockets; index i holds the item that will leave through outputs[1 - i].
    /// </summary>
    public List<SingleItemPocket> Pockets = new List<SingleItemPocket>();
    /// <summary>
    /// Maps an "x_y" key to a pocket index; z is not part of the key.
    /// </summary>
    public Dictionary<string, int> PointToOutputId = new Dictionary<string, int>();

    /// <summary>
    /// Per pocket, true while no source has reserved the pocket this tick; reset in DropTickStats.
    /// </summary>
    public bool[] WillRecieveEmptyToPoint = new bool[2];
    /// <summary>
    /// Source coordinate that reserved each pocket; Vector3Int.down marks "none".
    /// </summary>
    public Vector3Int[] WillReceiveToPoint = new Vector3Int[2];
    public ItemData[] ItemToPoint = new ItemData[2];
    /// <summary>
    /// Indexed by output, not by pocket: true when outputs[i] may send the item from pocket 1 - i.
    /// </summary>
    public bool[] CanSendFromOutput = new bool[2];
    public bool[] ItemsGainedOnThisStateFromBuilding = new bool[2];

    /// <summary>
    /// Items that left this tick, collected by OnItemGone and cleared in DropTickStats.
    /// </summary>
    public List<ItemData> ItemsGone = new List<ItemData>();

    public override bool IsRouter => true;

    public override BasePocket PocketRef => null;

    /// <summary>
    /// Returns the cached prevSave while PrevSaveValid holds. Angle, Locked, LockedInEditor and
    /// Blueprint are written only when they differ from their defaults.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;
        var building = this;
        var sw = new StringWriter();
        var writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("CrossRouter, Assembly-CSharp");

        writer.WritePropertyName("BData");
        serializer.Serialize(writer, building.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, building.Coordinate);

        if (building.Angle > 0)
        {
            writer.WritePropertyName("Angle");
            writer.WriteValue(building.Angle);
        }

        if (building.Locked)
        {
            writer.WritePropertyName("Locked");
            writer.WriteValue(true);
        }

        if (building.LockedInEditor)
        {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue(true);
        }

        if (building.Blueprint)
        {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue(true);
        }

        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (var cur in building.tiles) serializer.Serialize(writer, cur);
        writer.WriteEndArray();

        writer.WritePropertyName("outputs");
        writer.WriteStartArray();
        foreach (var cur in building.outputs) serializer.Serialize(writer, cur);
        writer.WriteEndArray();

        writer.WritePropertyName("Pockets");
        serializer.Serialize(writer, building.Pockets);
        writer.WritePropertyName("PointToOutputId");
        serializer.Serialize(writer, building.PointToOutputId);
        writer.WriteEndObject();

        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Without a loaded model this returns with Pockets empty, so the indexers below only run once
    /// model data exists.
    /// </summary>
    public CrossRouter()
    {
        if (ActiveComponent.Model == null)
            return;
        if (ActiveComponent.Model.CurrentData == null)
            return;
        if (Pockets.Count == 0)
        {
            Pockets = new List<SingleItemPocket>();
            Pockets.Add(new SingleItemPocket());
            Pockets.Add(new SingleItemPocket());
        }

        ItemToPoint[0] = Pockets[0].Item;
        WillRecieveEmptyToPoint[0] = true;
        WillReceiveToPoint[0] = Vector3Int.down;

        ItemToPoint[1] = Pockets[1].Item;
        WillRecieveEmptyToPoint[1] = true;
        WillReceiveToPoint[1] = Vector3Int.down;
    }

    /// <summary>
    /// The pocket map must be rebuilt here because it depends on Angle and outputs.
    /// </summary>
    public override void Init(BuildingData data)
    {
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
            BData = (BuildingData) Logic.Clone(data);
        Destroyed = false;
        RecalcPointToOutput();
    }

    /// <summary>
    /// Shifts each output one step against the facing given by Angle to get the point where items
    /// enter. For example, Angle 0 and output (5,3) give key "4_3" for pocket 0. Two outputs that
    /// map to the same key make Add throw.
    /// </summary>
    private void RecalcPointToOutput()
    {
        PointToOutputId = new Dictionary<string, int>();
        var counter = 0;
        var curDir = Vector3Int.zero;

        switch (Angle)
        {
            case 0:
                curDir = Vector3Int.left;
                break;
            case 1:
                curDir = Vector3Int.up;
                break;
            case 2:
                curDir = Vector3Int.right;
                break;
            case 3:
                curDir = Vector3Int.down;
                break;
        }

        foreach (var way in outputs)
        {
            var output = way + curDir;

            PointToOutputId.Add(output.x + "_" + output.y, counter);
            counter++;
        }
    }

    /// <summary>
    /// Outputs may change after base parsing, so the pocket map is rebuilt.
    /// </summary>
    public override void DropOutputsParse()
    {
        base.DropOutputsParse();
        RecalcPointToOutput();
    }

    public override bool HasPocket()
    {
        return true;
    }

    public override void Clear()
    {
        Pockets[0].Clear();
        Pockets[1].Clear();
    }

    /// <summary>
    /// Empties both pockets and returns their items; an entry may be null when a pocket is empty.
    /// </summary>
    public override List<ItemData> GetAllItemsInPockets()
    {
        var output = new List<ItemData>();
        output.Add(Pockets[0].Item);
        output.Add(Pockets[1].Item);

        Pockets[0].DeleteAllItems();
        Pockets[1].DeleteAllItems();

        return output;
    }

    /// <summary>
    /// Clears the flags and pocket reservations so that CanReceive and SendItem start fresh for the
    /// next tick.
    /// </summary>
    public override void DropTickStats()
    {
        endTicked = false;
        ticked = false;
        ItemsGainedOnThisStateFromBuilding[0] = false;
        ItemsGainedOnThisStateFromBuilding[1] = false;
        ItemRecieved = null;

        ItemsGone.Clear();
        marked = false;
        WillRecieveEmptyToPoint[0] = true;
        WillRecieveEmptyToPoint[1] = true;
        WillReceiveToPoint[0] = Vector3Int.down;
        WillReceiveToPoint[1] = Vector3Int.down;

        receivedFrom.Clear();
    }

    /// <summary>
    /// An item whose Coord has a negative component is treated as invalid. It is dropped from the
    /// pocket and null is returned.
    /// </summary>
    public virtual ItemData GetItem(int pocketId)
    {
        var item = Pockets[pocketId].Item;
        if (item != null)
            if (item.Coord.x < 0 || item.Coord.y < 0 || item.Coord.z < 0)
            {
                Pockets[pocketId].Clear();
                item = null;
                PrevSaveValid = false;
            }

        // Keeps the item's z in step with this building's layer.
        if (!Pockets[pocketId].IsEmpty())
        {
            item.Coordinate.z = Coordinate.z;
            PrevSaveValid = false;
            item.PrevSaveValid = false;
        }

        return item;
    }

    /// <summary>
    /// Clears the map cell at the item's Coordinate so the item no longer shows on this tile.
    /// </summary>
    protected override void OnItemGone(ItemData item)
    {
        PrevSaveValid = false;
        Map.MapLayers[item.Coordinate.z].Items[item.Coordinate.x, item.Coordinate.y] = null;

        ItemsGone.Add(item);
    }

    /// <summary>
    /// A pocket is taken by whichever source first asks for it this tick; other sources are
    /// refused. An empty pocket accepts at once. A full pocket accepts only when its item can move
    /// on through the opposite output, and never during StartTick.
    /// </summary>
    public override bool CanReceive(ItemData itemData, Vector3Int @from, Vector3Int to, int count = 1)
    {
        if (StopedBecouseOfPriority)
            return false;
        if (to.y <= -1) return false;
        if (to.x <= -1) return false;

        var outputName = to.x + "_" + to.y;
        // Throws KeyNotFoundException if the target point is not one of this router's entry
        // points.
        var pocketId = PointToOutputId[outputName];
        if (!WillRecieveEmptyToPoint[pocketId] && WillReceiveToPoint[pocketId] != from) return false;

        if (Pockets[pocketId].IsEmpty())
        {
            WillReceiveToPoint[pocketId] = from;
            WillRecieveEmptyToPoint[pocketId] = false;
            return true;
        }

        if (ActiveComponent.Model.CurTickState == TickState.StartTick)
            return false;
        ItemToPoint[pocketId] = Pockets[pocketId].Item;
        if (ItemToPoint[pocketId] != null)
        {
            // Refuse when the sender is the very building that would receive our item, so two
            // items cannot swap between the two buildings.
            if (from == outputs[1 - pocketId])
            {
                CanSendFromOutput[1 - pocketId] = false;
                return false;
            }

            CanSendFromOutput[1 - pocketId] = false;
            var outputCoord = outputs[1 - pocketId];
            // Sending frees the pocket, so its result also decides whether the incoming item is
            // accepted.
            CanSendFromOutput[1 - pocketId] = CanSendItem(outputCoord, ItemToPoint[pocketId]);
            if (CanSendFromOutput[1 - pocketId])
            {
                WillReceiveToPoint[pocketId] = from;
                WillRecieveEmptyToPoint[pocketId] = false;
                if (WillReceiveToPoint[pocketId] == outputs[1 - pocketId])
                {
                    CanSendFromOutput[1 - pocketId] = false;
                    return false;
                }
            }
        }

        return CanSendFromOutput[1 - pocketId];
    }

    /// <summary>
    /// Records whether the item arrived during StartTick, per pocket.
    /// </summary>
    public override void AddItem(ItemData item, Vector3Int to)
    {
        PrevSaveValid = false;
        Pockets[PointToOutputId[to.x + "_" + to.y]].Add(item);
        item.Coord = to;
        ItemsGainedOnThisStateFromBuilding[PointToOutputId[to.x + "_" + to.y]] =
            ActiveComponent.Model.CurTickState == TickState.StartTick;
    }

    public override void MoveAllFromPockets()
    {
        Pockets[0].MoveAllToPocket();
        Pockets[1].MoveAllToPocket();
    }


    /// <summary>
    /// Pushes an item out to neighbour o. It goes to the neighbour's CanReceive and AddItem if a
    /// building is there, or onto the ground if the tile has no building and no item. Returns
    /// whether the item left.
    /// </summary>
    public override bool SendItem(Vector3Int o, ItemData item)
    {
        PrevSaveValid = false;
        {
            // Wraps the layer into [0, Depth): z = -1 with Depth 3 becomes 2.
            o.z = (o.z + ActiveComponent.StaticData.Settings.Depth) % ActiveComponent.StaticData.Settings.Depth;
            // The map check runs until a call finds the output on the map; after that, outputOnMap
            // skips it.
            if (!outputOnMap)
            {
                outputOnMap = Logic.IsOnMap(o);
                if (!outputOnMap) return false;
            }

            var building = Map.MapLayers[o.z].Buildings[o.x, o.y];
            nextNull = building == default;
            // A transporter downstream is end-ticked first so it can free its pocket before we ask
            // it to receive. This is what raises recursion depth.
            if (!nextNull)
                if (building.IsTransporter)
                    if (!building.endTicked)
                        building.EndTick();
            if (!coordParsed)
            {
                coordParsed = true;
                itemMatrix = Map.MapLayers[Coordinate.z].Items;
            }

            x = o.x;
            y = o.y;
            var movedOut = false;

            if (!nextNull)
            {
                if (building.CanReceive(item, Coordinate, o))
                {
                    // The item leaving through outputs[1] sits in pocket 0, and any other output
                    // is fed by pocket 1.
                    var pocketId = 1;
                    if (outputs[1] == o)
                        pocketId = 0;
                    Pockets[pocketId].Remove(item);
                    OnItemGone(item);
                    building.AddItem(item, o);
                    movedOut = true;
                }
            }

            if (!movedOut)
                if (nextNull)
                    if (itemMatrix[x, y] == default)
                    {
                        var pocketId = 1;
                        if (outputs[1] == o)
                            pocketId = 0;
                        Pockets[pocketId].Remove(item);
                        OnItemGone(item);

                        // Items dropped on the ground are listed by item Id in the model data and
                        // put into the layer's item matrix.
                        if (!ActiveComponent.Model.CurrentData.Items.ContainsKey(item.Id))
                            ActiveComponent.Model.CurrentData.Items.Add(item.Id, new List<ItemData>());

                        itemMatrix[item.Coordinate.x, item.Coordinate.y] = null;
                        ActiveComponent.Model.CurrentData.Items[item.Id].Add(item);
                        itemMatrix[x, y] = item;
                        item.Coord = o;
                        movedOut = true;
                    }

            return movedOut;
        }
    }

    /// <summary>
    /// Only outputs whose opposite pocket holds an item get a fresh decision; the others keep their
    /// flag.
    /// </summary>
    public override void Tick()
    {
        for (var out_ = 0; out_ < outputs.Length; out_++)
        {
            ItemToPoint[1 - out_] = Pockets[1 - out_].Item;


            if (ItemToPoint[1 - out_] != null)
            {
                var outputCoord = outputs[out_];
                CanSendFromOutput[out_] = CanSendItem(outputCoord, ItemToPoint[1 - out_]);
            }
        }
    }

    /// <summary>
    /// endTicked is set before sending so that a recursive SendItem from a neighbour does not run
    /// this building's EndTick again.
    /// </summary>
    public override void EndTick()
    {
        {
            RemovedWithManipulator = false;
            ActiveComponent.Model.CurTransporterRecursionDepth++;
            endTicked = true;


            for (var out_ = 0; out_ < outputs.Length; out_++)
                if (CanSendFromOutput[out_])
                {
                    PrevSaveValid = false;
                    SendItem(outputs[out_], ItemToPoint[1 - out_]);
                    // The flag is cleared even when SendItem fails, so each decision is used once.
                    CanSendFromOutput[out_] = false;
                }
        }
    }
}
