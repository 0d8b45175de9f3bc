/*
 * A transporter tile that holds one item in TPocket and passes it to the first of its outputs that
 * accepts it, rotating the starting output after each send. Tick and CanReceive search outputs
 * starting at checkExit and record the accepting index in SendId and shiftExit. SendItem then
 * moves checkExit one past shiftExit: with three outputs and checkExit 2 the search order is 2, 0,
 * 1. ToJson caches its string in prevSave, and each method that changes state clears
 * PrevSaveValid.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Splitter : Transporter
{
    public override bool IsSplitter {
		get { return true; }
    }
    public override bool IsSimpleSplitter {
        get { return true; }
    }

	/// <summary>
	/// Returns the cached string until something clears PrevSaveValid. A blueprint never writes
	/// TPocket, Angle is written only when positive, and inputs are not saved.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		if (PrevSaveValid)
		{
			return prevSave;
		}
		var _this4 = this;
		var stringWriter = new StringWriter();
		var writer = new JsonTextWriter(stringWriter);
		writer.WriteStartObject();
		writer.WritePropertyName("$type");
		writer.WriteValue("Splitter, Assembly-CSharp");
		if (_this4.Blueprint)
		{
			writer.WritePropertyName("Blueprint");
			writer.WriteValue(true);
		}
		else if (!_this4.TPocket.Empty)
		{
			writer.WritePropertyName("TPocket");
			serializer.Serialize(writer, _this4.TPocket);
		}
		writer.WritePropertyName("BData");
		writer.WriteRawValue(_this4.BData.GetSplitterData(serializer));
		writer.WritePropertyName("Coordinate");
		serializer.Serialize(writer, _this4.Coordinate);
		if (_this4.Angle > 0)
		{
			writer.WritePropertyName("Angle");
			writer.WriteValue(_this4.Angle);
		}
		if (_this4.Locked)
		{
			writer.WritePropertyName("Locked");
			writer.WriteValue(true);
		}
        if (_this4.LockedInEditor) {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue(true);
        }
        writer.WritePropertyName("tiles");
		writer.WriteStartArray();
		foreach (var tile in _this4.tiles)
		{
			serializer.Serialize(writer, tile);
		}
		writer.WriteEndArray();
		writer.WritePropertyName("outputs");
		writer.WriteStartArray();
		foreach (var output in _this4.outputs)
		{
			serializer.Serialize(writer, output);
		}
		writer.WriteEndArray();
		writer.WriteEndObject();
		prevSave = stringWriter.ToString();
		PrevSaveValid = true;
		return prevSave;
	}

	/// <summary>
	/// Refuses in order: a blueprint, a priority stop from a downstream shop, or an item from a
	/// source other than the one already reserved. An empty pocket reserves the sender and accepts.
	/// A full splitter refuses during the start-tick state; otherwise it accepts only when its held
	/// item can move on.
	/// </summary>
	public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
	{
		if (Blueprint)
		{
			return false;
		}
		if (StopedBecouseOfPriority)
		{
			return false;
		}
		if (!WillReceiveEmpty && (WillReceive != from))
		{
			return false;
		}
		if (TPocket.Empty)
		{
			WillReceive = from;
			WillReceiveEmpty = false;
			return true;
		}
		if (ActiveComponent.Model.CurTickStateIsStartTick)
		{
			return false;
		}
		Item = TPocket.Item;
		if (Item != null)
		{
			// Never accepts from one of its own outputs, which keeps items from bouncing back.
			for (var i = 0; i < outputs.Length; i++)
			{
				if (from == outputs[i])
				{
					CanSend = false;
					return false;
				}
			}
			CanSend = false;
			// Rotating search from checkExit; the first output that accepts fixes SendId.
			for (var j = 0; j < outputs.Length; j++)
			{
				shiftExit = checkExit + j;
				shiftExit %= outputs.Length;
				var output = outputs[shiftExit];
				CanSend = (CanSend || CanSendItem(output, Item));
				if (CanSend)
				{
					SendId = shiftExit;
					break;
				}
			}
			if (CanSend) {
				WillReceive = from;
				WillReceiveEmpty = false;
                for (int i = 0; i < outputs.Length; i++) {
                    if (WillReceive == outputs[i]) {
                        CanSend = false;
                        return false;
                    }
                }
            }
		}
		return CanSend;
    }

    /// <summary>
    /// Caches the item layer of the first tile once, then clears the item cell under every tile.
    /// </summary>
    protected override void OnItemGone(ItemData item)
	{
		if (!exitLayerChecked)
		{
			itemsTable = Map.MapLayers[tiles[0].z].Items;
			exitLayerChecked = true;
		}
		PrevSaveValid = false;
		foreach (var tile in tiles)
		{
			itemsTable[tile.x, tile.y] = null;
		}
		ItemGone = item;
		Item = null;
	}

	/// <summary>
	/// Reuses a single bufItems list for OnItemReceived and places the item in the map cell at
	/// Coordinate.
	/// </summary>
	public override void AddItem(ItemData item, Vector3Int to)
	{
		PrevSaveValid = false;
		TPocket.Add(item);
		bufItems.Clear();
		bufItems.Add(item);
		OnItemReceived(bufItems);
		Map.MapLayers[Coordinate.z].Items[Coordinate.x, Coordinate.y] = item;
		item.Coord = Coordinate;
	}

	/// <summary>
	/// A null entry clears Item and stops before any state changes. Otherwise the first item
	/// becomes Item, and the tick state it arrived in is recorded.
	/// </summary>
	protected override void OnItemReceived(List<ItemData> items)
	{
		foreach (var item in items) {
			if (item == null) {
				Item = null;
				return;
			}
            item.Coord = Coordinate;
		}
		PrevSaveValid = false;
		ItemRecieved = items[0];
		Item = ItemRecieved;
        Item.Coord = Coordinate;
		ItemGainedOnThisStateFromBuilding = ActiveComponent.Model.CurTickStateIsStartTick;
		endTicked = true;
	}

	/// <summary>
	/// Advances the rotation: with three outputs and shiftExit 2, checkExit becomes 0. The layer is
	/// wrapped into [0, Depth), so z = -1 with Depth 4 becomes 3. A transporter target not yet
	/// end-ticked is end-ticked first, and this tile's item cell is cleared before the base send.
	/// </summary>
	public override bool SendItem(Vector3Int o, ItemData item)
	{
		PrevSaveValid = false;
		checkExit = shiftExit + 1;
		checkExit %= outputs.Length;
		o.z = (o.z + ActiveComponent.StaticData.Settings.Depth) % ActiveComponent.StaticData.Settings.Depth;
		if (!outputOnMap)
		{
			outputOnMap = Logic.IsOnMap(o);
			if (!outputOnMap)
			{
				return false;
			}
		}
		var building = Map.MapLayers[o.z].Buildings[o.x, o.y];
		if (building != null && building.IsTransporter && !building.endTicked)
		{
			building.EndTick();
		}
		if (!coordParsed)
		{
			coordParsed = true;
			x = Coordinate.x;
			y = Coordinate.y;
			itemMatrix = Map.MapLayers[Coordinate.z].Items;
		}
		itemMatrix[x, y] = null;
		return SendItemInBaseClass(o, item);
	}

	/// <summary>
	/// Only selects SendId; the actual send happens elsewhere through SendItem.
	/// </summary>
	public override void Tick()
	{
		CanSend = false;
		if (Item == null)
		{
			Time = 0;
		}
		Item = TPocket.Item;
		if (Item != null)
		{
			CanSend = false;
			for (var i = 0; i < outputs.Length; i++) {
				shiftExit = checkExit + i;
				shiftExit %= outputs.Length;
				var output = outputs[shiftExit];
				CanSend = (CanSend || CanSendItem(output, Item));
				if (CanSend)
				{
					SendId = shiftExit;
					return;
				}
			}
		}
	}

	/// <summary>
	/// Index of the output tried first on the next search; only SendItem advances it.
	/// </summary>
	public int checkExit;

	/// <summary>
	/// Last output index examined by a search; SendItem derives the next checkExit from it.
	/// </summary>
	public int shiftExit;
}
