/*
 * Items sent to this building go straight into the player's pocket rather than being held:
 * CanReceive admits non-cat items while the pocket holds fewer than 500 of that id and quality,
 * and AddItem adds each arrival to PlayerPocket. The tick methods and OnItemCrafted are empty, so
 * it has no timed behaviour of its own.
 */
using System;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class InventoryTeleport : Building
{
	/// <summary>
	/// Unlike the cached writers, this rebuilds the string on every call and writes only the base
	/// fields and tiles, with no inputs, outputs or Time.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		InventoryTeleport inventoryTeleport = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		jsonTextWriter.WriteStartObject();
		jsonTextWriter.WritePropertyName("$type");
		jsonTextWriter.WriteValue("InventoryTeleport, Assembly-CSharp");
		jsonTextWriter.WritePropertyName("BData");
		serializer.Serialize(jsonTextWriter, inventoryTeleport.BData);
		jsonTextWriter.WritePropertyName("Coordinate");
		serializer.Serialize(jsonTextWriter, inventoryTeleport.Coordinate);
		if (inventoryTeleport.Blueprint)
		{
			jsonTextWriter.WritePropertyName("Blueprint");
			jsonTextWriter.WriteValue(value: true);
		}
		if (inventoryTeleport.Locked)
		{
			jsonTextWriter.WritePropertyName("Locked");
			jsonTextWriter.WriteValue(value: true);
		}
		if (inventoryTeleport.LockedInEditor)
		{
			jsonTextWriter.WritePropertyName("LockedInEditor");
			jsonTextWriter.WriteValue(value: true);
		}
		jsonTextWriter.WritePropertyName("tiles");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int tile in inventoryTeleport.tiles)
		{
			serializer.Serialize(jsonTextWriter, tile);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WriteEndObject();
		return stringWriter.ToString();
	}

    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
	{
		if (itemData.IsCatData())
		{
			return false;
		}
        // The limit looks only at the current pocket total and ignores count: 499 of an item still
        // accepts, 500 refuses.
        if (ActiveComponent.Model.CurrentData.PlayerPocket.Count(itemData.Id, itemData.Quality) < 500)
		{
            return true;
		}
		return false;
	}

	public override bool IsCatOrigin()
	{
		return true;
	}

	public override bool IsInventoryTeleport => true;

	protected override void OnItemCrafted(string itemType, int quality)
	{
	}
	public override void AddItem(ItemData item, Vector3Int to)
	{
		ActiveComponent.Model.CurrentData.PlayerPocket.Add(item, true, false, false, false);
	}

	public override void StartTick()
	{
	}
	public override void EndTick()
	{
	}
	public override void Tick()
	{
	}
}
