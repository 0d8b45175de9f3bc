/*
 * Runs a dock that moves cats instead of goods, with one pocket for arriving cats and one for cats
 * waiting to leave. CanReceive checks capacity during the tick, and AddItem then stores the cat in
 * the pocket that the same load and unload flags select. StartTick sends the first waiting cat
 * through SendItem, either to the building at the first output or onto the empty map tile there.
 * ToJson caches its output in prevSave, and every change to the pockets clears PrevSaveValid so
 * the next save rebuilds the text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using UnityEngine;
using System.IO;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class CatDock : Dock
{
    /// <summary>
    /// Pocket that incoming cats land in while loading is enabled; PocketRef exposes it to the base
    /// dock logic.
    /// </summary>
    public CatDockPocket InCatPocket = new CatDockPocket();
    /// <summary>
    /// Pocket holding cats that StartTick pushes out; it also takes arrivals when loading is
    /// disabled and unloading is enabled.
    /// </summary>
    public CatDockPocket OutCatPocket = new CatDockPocket();
    public CatData SendCat;
    public bool CanSendCat = false;

    public override bool IsCatDock => true;

    public override BasePocket PocketRef => InCatPocket;

    /// <summary>
    /// Copies the building data only on the first call or when a forced refresh is requested, so a
    /// loaded dock keeps its saved state; both pockets get the same size from that data.
    /// </summary>
    public override void Init(BuildingData data)
    {
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            BData = data.Clone();
            InCatPocket.Size = BData.PocketSize;
            OutCatPocket.Size = BData.PocketSize;
        }
    }

    /// <summary>
    /// Returns the cached string while PrevSaveValid holds, so SendItem and AddItem must clear that
    /// flag for pocket changes to reach the save. Optional fields are written only when they differ
    /// from their resting value, for example DockOccupied only when it is not -1.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }

        var obj = this;
        StringWriter stringWriter = new StringWriter();
        JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type"); jsonWriter.WriteValue("CatDock, Assembly-CSharp");
        jsonWriter.WritePropertyName("BData"); serializer.Serialize(jsonWriter, obj.BData);
        jsonWriter.WritePropertyName("Coordinate"); serializer.Serialize(jsonWriter, obj.Coordinate);
        if (obj.Angle > 0) { jsonWriter.WritePropertyName("Angle"); jsonWriter.WriteValue(obj.Angle); }
        if (obj.ExtraPocketSize > 0) { jsonWriter.WritePropertyName("ExtraPocketSize"); jsonWriter.WriteValue(obj.ExtraPocketSize); }
        if (obj.DockOccupied != -1) { jsonWriter.WritePropertyName("DockOccupied"); jsonWriter.WriteValue(obj.DockOccupied); }
        if (obj.OutputsDisabled) { jsonWriter.WritePropertyName("OutputsDisabled"); jsonWriter.WriteValue(true); }
        if (obj.UnloadDisabled) { jsonWriter.WritePropertyName("UnloadDisabled"); jsonWriter.WriteValue(true); }
        if (obj.LoadDisabled) { jsonWriter.WritePropertyName("LoadDisabled"); jsonWriter.WriteValue(true); }
        if (obj.Locked) { jsonWriter.WritePropertyName("Locked"); jsonWriter.WriteValue(true); }
        if (obj.LockedInEditor) { jsonWriter.WritePropertyName("LockedInEditor"); jsonWriter.WriteValue(true); }
        jsonWriter.WritePropertyName("DockName"); jsonWriter.WriteValue(obj.DockName);
        jsonWriter.WritePropertyName("DockId"); jsonWriter.WriteValue(obj.DockId);
        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach (var t in obj.tiles)
        {
            serializer.Serialize(jsonWriter, t);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WritePropertyName("outputs");
        jsonWriter.WriteStartArray();
        foreach (var t in obj.outputs)
        {
            serializer.Serialize(jsonWriter, t);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WritePropertyName("InCatPocket"); serializer.Serialize(jsonWriter, obj.InCatPocket);
        jsonWriter.WritePropertyName("OutCatPocket"); serializer.Serialize(jsonWriter, obj.OutCatPocket);
        jsonWriter.WriteEndObject();
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public override void StartTick()
    {
        if (OutputsDisabled) return;

        // A nonzero territory value at the dock's own coordinate stops all sending for this tick.
        if (ActiveComponent.Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0) return;

        if (outputs.Length == 0) return;

        // The per-output lists are filled lazily, once, with one default entry per output.
        if (CanSend.Count == 0)
        {
            for (int i = 0; i < outputs.Length; i++)
            {
                CanSend.Add(false);
                SendItemKey.Add(string.Empty);
                SendItemQuality.Add(0);
            }
        }

        int curDock = 0;
        CanSendCat = false;

        // Only the first output and the first waiting cat are tried, so at most one cat leaves per
        // tick.
        var sendCat = OutCatPocket.PeekCat();
        if (sendCat != null && CanSendItem(outputs[curDock], sendCat))
        {
            CanSendCat = true;
            SendCat = sendCat;
            SendItem(outputs[curDock], sendCat);
        }
        curDock++;
    }

    /// <summary>
    /// Returns true only when the cat has left OutCatPocket, either to a building or onto the map.
    /// </summary>
    public override bool SendItem(Vector3Int o, ItemData item)
    {
        PrevSaveValid = false;
        bool sentAway = false;

        // The building lookup for the output tile is cached and reused while nextUpdated stays
        // set.
        if (!nextUpdated)
        {
            next = Map.MapLayers[o.z].Buildings[o.x, o.y];
            nextNull = next == null;
            nextUpdated = true;
        }

        if (!nextNull && next.CanReceive(item, Coordinate, o))
        {
            OutCatPocket.Remove(item, true);
            OnItemGone(item);
            next.AddItem(item, o);
            sentAway = true;
        }

        // With no building at the output and no item already on that tile, the cat is dropped on
        // the map. The dock's own item cells are cleared, the cat is registered under its Id in
        // the model's item lists, and its Coord moves to the output.
        if (!sentAway && nextNull && (Map.MapLayers[o.z].Items[o.x, o.y] == null))
        {
            OutCatPocket.Remove(item, true);
            foreach (var t in tiles)
            {
                Map.MapLayers[t.z].Items[t.x, t.y] = null;
            }
            Map.MapLayers[o.z].Items[Coordinate.x, Coordinate.y] = null;
            OnItemGone(item);
            if (!ActiveComponent.Model.CurrentData.Items.ContainsKey(item.Id))
            {
                ActiveComponent.Model.CurrentData.Items.Add(item.Id, new List<ItemData>());
            }
            ActiveComponent.Model.CurrentData.Items[item.Id].Add(item);
            Map.MapLayers[o.z].Items[o.x, o.y] = item;
            item.Coord = o;
            sentAway = true;
        }

        return sentAway;
    }

    /// <summary>
    /// Unlinks this dock from every zeppelin route and zeppelin before emptying both pockets.
    /// </summary>
    public override void Clear()
    {
        foreach (var t in ActiveComponent.Model.CurrentData.ZeppelinRoutes)
        {
            t.TryToRemoveDock(this);
        }
        foreach (var t in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            t.TryRemoveDock(this);
        }
        PocketRef.Clear();
        OutCatPocket.Clear();
    }

    public override bool IsEmpty()
    {
        return PocketRef.IsEmpty() && OutCatPocket.IsEmpty();
    }

    /// <summary>
    /// A cat with an empty Id is accepted with no capacity check, and WillReceive is set to
    /// Vector3Int.down.
    /// </summary>
    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        if (itemData == null) return false;

        if (!itemData.IsCatData()) return false;

        if (itemData.Id == string.Empty)
        {
            WillReceive = Vector3Int.down;
            return true;
        }

        // A source that was already accepted is accepted again without counting a second time.
        if (receivedFrom.Contains(from)) return true;

        // One shared "CAT" counter tracks every cat accepted this tick, whatever its type.
        string name = "CAT";
        if (!receivedOnThisTick.ContainsKey(name))
        {
            receivedOnThisTick.TryAdd(name, 0);
        }

        bool result = false;
        if (!LoadDisabled)
        {
            // Outside EndTick the check includes cats already promised this tick. For example,
            // with 2 accepted and count 1, the pocket must have room for 3. During EndTick only
            // the new count is checked.
            if (ActiveComponent.Model.CurTickState != TickState.EndTick)
            {
                result = InCatPocket.CanReceiveCats(receivedOnThisTick[name] + count);
            }
            else
            {
                result = InCatPocket.CanReceiveCats(count);
            }

            if (result)
            {
                receivedFrom.Add(from);
                receivedOnThisTick[name] += count;
            }
        }

        // The out pocket is tried only when loading is disabled and unloading is enabled, which is
        // the same rule AddItem uses.
        if (!UnloadDisabled && !result && LoadDisabled)
        {
            if (ActiveComponent.Model.CurTickState != TickState.EndTick)
            {
                result = OutCatPocket.CanReceiveCats(receivedOnThisTick[name] + count);
            }
            else
            {
                result = OutCatPocket.CanReceiveCats(count);
            }

            if (result)
            {
                receivedFrom.Add(from);
                receivedOnThisTick[name] += count;
            }
        }

        return result;
    }

    public override void AddItem(ItemData item, Vector3Int to)
    {
        PrevSaveValid = false;

        // If neither pocket qualifies, the cat is not stored, but OnItemReceived is still raised
        // with it.
        if (!LoadDisabled && InCatPocket.CanReceive(item))
        {
            InCatPocket.Add(item, true);
        }
        else if (LoadDisabled && !UnloadDisabled && OutCatPocket.CanReceive(item))
        {
            OutCatPocket.Add(item, true);
        }

        items = new List<ItemData>();
        items.Add(item);

        OnItemReceived(items);
    }
}
