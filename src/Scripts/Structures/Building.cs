/*
 * Implements a dock building with a single-slot input pocket and a multi-type output pocket whose
 * slots hold one or two item/quality pairs. Neighbours query CanReceive and then call AddItem to
 * deliver items. Each tick, StartTick pushes items from the output slots through SendItem to the
 * building on the matching output tile, or drops them onto an empty ground tile. ToJson
 * hand-writes the save and caches it in prevSave, and every method that changes saved state clears
 * PrevSaveValid. Init must run before SetDataToSlot or CanReceive, because those index the slot
 * lists that Init pads.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Dock : Building
{
    public override string ToJson(JsonSerializer serializer)
    {
        // The cached string is reused until a mutating method (SetDataToSlot, SendItem, AddItem,
        // PasteConfig, DropDockOccupation) sets PrevSaveValid to false.
        if (PrevSaveValid) { return prevSave; }
		Dock curBuilding = this;
		System.IO.StringWriter stringWriter = new System.IO.StringWriter();
		using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
		{
			writer.WriteStartObject();

			writer.WritePropertyName("$type");
			// The type tag is written literally because this converter writes the whole object by
			// hand.
			writer.WriteValue("Dock, Assembly-CSharp");

			// Blueprint, DockOccupied and the boolean flags are written only when they differ from
			// the field initialisers in this class, which keeps typical saves short.
			if (curBuilding.Blueprint==true)
			{
				writer.WritePropertyName("Blueprint");
				writer.WriteValue(true);
			}

			writer.WritePropertyName("BData");
			serializer.Serialize(writer, curBuilding.BData);

			writer.WritePropertyName("Coordinate");
			serializer.Serialize(writer, curBuilding.Coordinate);

            if (curBuilding.Angle > 0)
			{
				writer.WritePropertyName("Angle");
				writer.WriteValue(curBuilding.Angle);
			}

            if (curBuilding.ExtraPocketSize >0)
			{
				writer.WritePropertyName("ExtraPocketSize");
				writer.WriteValue(curBuilding.ExtraPocketSize);
			}

			if (curBuilding.DockOccupied != -1)
			{
				writer.WritePropertyName("DockOccupied");
				writer.WriteValue(curBuilding.DockOccupied);
			}

			if (curBuilding.OutputsDisabled)
			{
				writer.WritePropertyName("OutputsDisabled");
				writer.WriteValue(true);
			}

			// InItemDowngrade is saved under the property name "ItemDowngrade", and only when
			// false, since its initial value is true.
			if (!curBuilding.InItemDowngrade)
			{
				writer.WritePropertyName("ItemDowngrade");
				writer.WriteValue(false);
			}

			if (!curBuilding.OutItemDowngrade)
			{
				writer.WritePropertyName("OutItemDowngrade");
				writer.WriteValue(false);
			}

			if (curBuilding.UnloadDisabled)
			{
				writer.WritePropertyName("UnloadDisabled");
				writer.WriteValue(true);
			}

			if (curBuilding.LoadDisabled)
			{
				writer.WritePropertyName("LoadDisabled");
				writer.WriteValue(true);
			}

			if (curBuilding.Locked)
			{
				writer.WritePropertyName("Locked");
				writer.WriteValue(true);
			}

			if (curBuilding.LockedInEditor)
			{
				writer.WritePropertyName("LockedInEditor");
				writer.WriteValue(true);
			}

			// DockName and DockId are always written, even when the name is still empty.
			writer.WritePropertyName("DockName");
			writer.WriteValue(curBuilding.DockName);

			writer.WritePropertyName("DockId");
			writer.WriteValue(curBuilding.DockId);

			// Slot and quality lists are written as parallel arrays in index order, so entry i of
			// ItemSlotsOutput pairs with entry i of QualitySlotsOutput. CanSend and the SendItem
			// lists are not saved; StartTick rebuilds them.
			writer.WritePropertyName("tiles");
			writer.WriteStartArray();
			foreach(Vector3Int item in curBuilding.tiles)
			{
				serializer.Serialize(writer, item);
			}
			writer.WriteEndArray();

			writer.WritePropertyName("outputs");
			writer.WriteStartArray();
			foreach(Vector3Int item in curBuilding.outputs)
			{
				serializer.Serialize(writer, item);
			}
			writer.WriteEndArray();

			writer.WritePropertyName("ItemSlotsInput");
			writer.WriteStartArray();
			foreach(string item in curBuilding.ItemSlotsInput)
			{
				serializer.Serialize(writer, item);
			}
			writer.WriteEndArray();

			writer.WritePropertyName("ItemSlotsOutput");
			writer.WriteStartArray();
			foreach(string item in curBuilding.ItemSlotsOutput)
			{
				serializer.Serialize(writer, item);
			}
			writer.WriteEndArray();

			writer.WritePropertyName("QualitySlotsInput");
			writer.WriteStartArray();
			foreach(int item in curBuilding.QualitySlotsInput)
			{
				serializer.Serialize(writer, item);
			}
			writer.WriteEndArray();

			writer.WritePropertyName("QualitySlotsOutput");
			writer.WriteStartArray();
			foreach(int item in curBuilding.QualitySlotsOutput)
			{
				serializer.Serialize(writer, item);
			}
			writer.WriteEndArray();

			writer.WritePropertyName("InPocket");
			serializer.Serialize(writer, curBuilding.InPocket);

			writer.WritePropertyName("OutDockPocket");
			serializer.Serialize(writer, curBuilding.OutDockPocket);
			
			writer.WriteEndObject();
		}
		// The cache is stored only after the writer is disposed, so a partially written object is
		// never cached.
		prevSave = stringWriter.ToString();
		PrevSaveValid = true;
		return prevSave;
    }

    /// <summary>
    /// Copies only the behaviour flags from another dock. Slot contents, name, id and pockets are
    /// left alone, and a non-dock source is ignored.
    /// </summary>
    public override void PasteConfig(Building b)
    {
        var d = b as Dock;
        if (d == null) { return; }
        InItemDowngrade = d.InItemDowngrade;
        OutItemDowngrade = d.OutItemDowngrade;
        OutputsDisabled = d.OutputsDisabled;
        UnloadDisabled = d.UnloadDisabled;
        LoadDisabled = d.LoadDisabled;
        PrevSaveValid = false;
    }

    public void DropDockOccupation()
    {
        // Resets occupation to -1, the value ToJson treats as unoccupied and omits. Under
        // multithreading the dock is queued so its changed save is picked up.
        PrevSaveValid = false;
        DockOccupied = -1;
        if (ActiveComponent.Model.GlobalData.MultiThreading)
        {
            Logic.TryAddToJsonSaveBuffer(this);
        }
    }

    /// <summary>
    /// Builds a name from the map third the dock sits in on each axis, plus an underground prefix
    /// when z is 1. Example: MapWidth 100 gives bounds 33 and 33/3*2... more exactly 100/3 = 33 and
    /// 100/3*2 = 66, so x = 20 is left, x = 50 is mid and x = 70 is right. The result looks like
    /// "&lt;LEFT&gt;-&lt;TOP&gt; 4".
    /// </summary>
    public void GenerateNamefromPosition()
    {
        string n = string.Empty;
        if (Coordinate.z == 1)
        {
            n = Localization.TextResources.GetString("SHORT_DOCK_UNDERGROUND_REGION") + "-";
        }
        if (Coordinate.x < ActiveComponent.Model.CurrentData.MapWidth/3)
        {
            n += Localization.TextResources.GetString("LEFT_DOCK_REGION");
        }
        else if (Coordinate.x > ActiveComponent.Model.CurrentData.MapWidth / 3 * 2)
        {
            n += Localization.TextResources.GetString("RIGHT_DOCK_REGION");
        }
        else
        {
            n += Localization.TextResources.GetString("MID_DOCK_REGION");
        }

        if (Coordinate.y < ActiveComponent.Model.CurrentData.MapHeight / 3)
        {
            n += "-"+ Localization.TextResources.GetString("BOT_DOCK_REGION");
        }
        else if (Coordinate.y > ActiveComponent.Model.CurrentData.MapHeight / 3 * 2)
        {
            n += "-" + Localization.TextResources.GetString("TOP_DOCK_REGION");
        }
        else
        {
            n += "-" + Localization.TextResources.GetString("MID_DOCK_REGION");
        }
        // DockId is appended so docks in the same region get distinct names.
        DockName = n + " "+ DockId.ToString();  
    }

    /// <summary>
    /// There is one input slot, padded by Init. Each list entry is an item id, and an empty string
    /// marks an unset slot.
    /// </summary>
    public List<string> ItemSlotsInput = new List<string>();
    public List<string> ItemSlotsOutput = new List<string>();
    /// <summary>
    /// These quality lists run parallel to the item slot lists at the same index; 0 is the default
    /// quality.
    /// </summary>
    public List<int> QualitySlotsInput = new List<int>();
    public List<int> QualitySlotsOutput = new List<int>();
    public SingleTypePocket InPocket = new SingleTypePocket();
    public MultiTypePocket OutDockPocket = new MultiTypePocket();
    /// <summary>
    /// -1 means not occupied.
    /// </summary>
    public int DockOccupied = -1;

    public string DockName = string.Empty;
    public int DockId = 0;

    public bool OutputsDisabled = false;
	public bool UnloadDisabled = false;
	public bool LoadDisabled = false;

    /// <summary>
    /// Per-output bookkeeping, indexed like outputs and ItemSlotsOutput. StartTick sizes it once
    /// and refreshes it on each pass.
    /// </summary>
    public List<bool> CanSend = new List<bool>();
	public List<string> SendItemKey = new List<string>();
	public List<int> SendItemQuality = new List<int>();

    /// <summary>
    /// When true, incoming items may be stored at a lower quality than they arrive with, so they
    /// can match the existing pocket or slot.
    /// </summary>
    public bool InItemDowngrade = true;
	public bool OutItemDowngrade = true;

	public override bool IsDock { get { return true; } }
    /// <summary>
    /// The input pocket is what other code sees as this building's pocket, including drag-and-drop
    /// source checks.
    /// </summary>
    public override BasePocket PocketRef { get { return InPocket; } }

    public override string GetTooltipName()
    {
        // An unnamed dock shows the building type name, prefixed with a coloured blueprint marker
        // when it is a blueprint. A named dock shows "Type: Name" without the marker.
        if (DockName.Length == 0)
        {
            if (Blueprint == false)
            {
                return Localization.TextResources.GetString(this.Data.Id + "_NAME");
            }
            else
            {
                return Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT") + " - ") + Localization.TextResources.GetString(this.Data.Id + "_NAME");
            }
        }
        return Localization.TextResources.GetString(this.Data.Id + "_NAME") + ": " + DockName;
    }

    public void SetDataToSlot(string itemType, int quality, bool input, int id)
    {
        // The cache is cleared before the early returns, so even a rejected call forces a fresh
        // save.
        PrevSaveValid = false;
        // A negative id arrives from CanReceive when FindIndex finds no empty slot, and nothing is
        // changed.
        if(id < 0)
        {
            return;
        }

        if (input)
        {
            int oldDataQuality = 0;
            // A quality list shorter than the slot index is treated as quality 0 when building the
            // old key.
            if (QualitySlotsInput.Count >= id+1)
            {
                oldDataQuality = QualitySlotsInput[id];
            }
            string oldDataKey = Logic.ItemKeyFromQuality(ItemSlotsInput[id], oldDataQuality);
            string newDataKey = Logic.ItemKeyFromQuality(itemType, quality);
            // Item and quality are compared as one combined key, so changing only the quality
            // still counts as a change.
            if (oldDataKey == newDataKey)
            {
                return;
            }
            
            if (!string.IsNullOrEmpty(ItemSlotsInput[id]))
            {
                // Items of the previously configured type are moved out before the pocket is
                // limited to the new type.
                InPocket.MoveAllToPocket();
            }
            // Example: PocketSize 10 with ExtraPocketSize 5 gives an input limit of 15.
            InPocket.SetSpecifiedLimit(itemType, quality, Data.PocketSize + ExtraPocketSize);
            ItemSlotsInput[id] = itemType;
            QualitySlotsInput[id] = quality;
        }
        else
        {
            int oldDataQuality = 0;
            if (QualitySlotsOutput.Count >= id+1)
            {
                oldDataQuality = QualitySlotsOutput[id];
            }
            string oldDataKey = Logic.ItemKeyFromQuality(ItemSlotsOutput[id], oldDataQuality);
            string newDataKey = Logic.ItemKeyFromQuality(itemType, quality);
            if (oldDataKey == newDataKey)
            {
                return;
            }

            if (!string.IsNullOrEmpty(ItemSlotsOutput[id]))
            {
                // Only the old item/quality limit is removed from the shared output pocket, so
                // other output slots keep their limits.
                OutDockPocket.RemoveSpecifiedLimit(ItemSlotsOutput[id], oldDataQuality);
            }
            // Output capacity is twice the input size; with the numbers above that is 30 per slot.
            OutDockPocket.SetSpecifiedLimit(itemType, quality, 2*(Data.PocketSize + ExtraPocketSize));
            ItemSlotsOutput[id] = itemType;
            QualitySlotsOutput[id] = quality;
        }
    }

    public override void Init(BuildingData data)
    {
        // Runs on first init or when a data refresh is forced. The padding loops only append, so
        // slot values loaded from a save are kept.
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            BData = Logic.Clone(data);

            for (int i = ItemSlotsInput.Count; i < 1; i++)
            {
                ItemSlotsInput.Add(string.Empty);
            }

            // Only the DOCK and TWO_ITEM_DOCK ids get output slots (1 and 2); any other id gets
            // none.
            int desiredSlotsCount = 0;
            if (data.Id == "DOCK")
            {
                desiredSlotsCount = 1;
            }
            else if (data.Id == "TWO_ITEM_DOCK")
            {
                desiredSlotsCount = 2;
            }
            for (int i = ItemSlotsOutput.Count; i < desiredSlotsCount; i++)
            {
                ItemSlotsOutput.Add(string.Empty);
            }

            for (int i = QualitySlotsInput.Count; i < 1; i++)
            {
                QualitySlotsInput.Add(0);
            }

            for (int i = QualitySlotsOutput.Count; i < desiredSlotsCount; i++)
            {
                QualitySlotsOutput.Add(0);
            }
        }
    }

    public override void StartTick()
    {
        // The tick is skipped when outputs are disabled, when the tile's territory value is
        // non-zero, while the player is dragging from this dock's input pocket, and when there is
        // no output tile.
        if (OutputsDisabled) { return; }
        if (ActiveComponent.Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0) { return; }
		if (ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == PocketRef) { return; }

		if(outputs.Length == 0) { return; }

		// The send lists are sized to outputs.Length once, on the first tick that gets this far.
		if (CanSend.Count == 0)
		{
			for (int i = 0; i < outputs.Length; i++)
			{
				CanSend.Add(false);
				SendItemKey.Add(string.Empty);
				SendItemQuality.Add(0);
			}
		}

		int index = 0;
        // Output slot i is sent through outputs[i], so each slot needs a matching output tile.
        // CanSend is reset first, so it is true only for slots sent this tick.
        foreach (var outputItemKey in ItemSlotsOutput)
        {
			CanSend[index] = false;
			// Peeks at the stored item for the slot's item and quality without removing it;
			// SendItem does the removal.
			ItemData curItem = OutDockPocket.PeekItem(outputItemKey, QualitySlotsOutput[index]);
			if (curItem != null)
			{
				if (CanSendItem(outputs[index], curItem))
				{
					CanSend[index] = true;
					SendItemKey[index] = curItem.Id;
					SendItemQuality[index] = curItem.Quality;
					// The return value is ignored; a failed send leaves the item in the pocket for
					// the next tick.
					SendItem(outputs[index], curItem);
				}
			}
            index++;
        }
    }

	public override bool SendItem(Vector3Int o, ItemData item)
    {
        PrevSaveValid = false;
        bool sendComplete = false;
        // With a single output the target building is looked up once and cached in next. With
        // several outputs, o differs per call, so the lookup is repeated each time.
        if (outputs.Length==1)
        {
           if (!nextUpdated)
           {
               next = Map.MapLayers[o.z].Buildings[o.x, o.y];
               nextNull = next == null;
               nextUpdated = true;
           }
       }
        else
        {
           next = Map.MapLayers[o.z].Buildings[o.x, o.y];
           nextNull = next == null;     
        }

        // First choice is a building on the output tile that accepts the item.
        if (!nextNull && next.CanReceive(item, Coordinate, o))
        {
             OutDockPocket.Remove(item, true);
             OnItemGone(item); 
             next.AddItem(item, o);
                    
             sendComplete = true;
        }
        //перемещение на клетку со стрелой
        if (!sendComplete && nextNull && Map.MapLayers[o.z].Items[o.x, o.y] == null)
        {
            OutDockPocket.Remove(item, true);
            // Ground item references on every tile the dock covers, and on its own coordinate in
            // the output layer, are cleared before the item is placed.
            foreach (Vector3Int lt in tiles)
            {
                Map.MapLayers[lt.z].Items[lt.x, lt.y] = null;
            }
            Map.MapLayers[o.z].Items[Coordinate.x, Coordinate.y] = null;
            
            OnItemGone(item);
            // The item is registered in the global per-id item list so the map's item bookkeeping
            // can find it.
            if (!ActiveComponent.Model.CurrentData.Items.ContainsKey(item.Id))
            {
                ActiveComponent.Model.CurrentData.Items.Add(item.Id, new List<ItemData>());
            }
            ActiveComponent.Model.CurrentData.Items[item.Id].Add(item);
            Map.MapLayers[o.z].Items[o.x, o.y] = item;
            item.Coord = o;

            sendComplete = true;
        }
        return sendComplete;
    }

    public override void Clear()
    {
        // Before the pockets are emptied, the dock is detached from every zeppelin route and every
        // zeppelin.
        foreach (var route in ActiveComponent.Model.CurrentData.ZeppelinRoutes)
        {
            route.TryToRemoveDock(this);
        }

        foreach(var zep in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            zep.TryRemoveDock(this);
        }

        PocketRef.Clear();
        OutDockPocket.Clear();

    }

    public virtual bool IsEmpty()
    {
        return PocketRef.IsEmpty() && OutDockPocket.IsEmpty();
    }

    /// <summary>
    /// Blueprints, null items and cat data are refused before the id/quality check.
    /// </summary>
    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        if (Blueprint)
        {
            return false;
        }
        
        if(itemData == null)
        {
            return false;
        }
		if(itemData.IsCatData())
		{
			return false;
		}

        return CanReceive(itemData.Id, from, to, itemData.Quality, count);
    }

    public override bool CanReceive(string itemId, Vector3Int from, Vector3Int to, int quality = 0, int count = 1)
    {
        if (Blueprint)
        {
            return false;
        }
        // The id is kept in a field so other members can see the last queried item.
        this.itemId = itemId;

        // An empty id is a probe that always succeeds and sets WillReceive to Vector3Int.down.
        if(itemId == string.Empty)
        {
            WillReceive = Vector3Int.down;
            return true;
        }

        // Items cannot be put back into this dock while one of its own pockets is the drag source.
        if (ActiveComponent.Controller.DragNDropController.SourceInited)
        {
            if (ActiveComponent.Controller.DragNDropController.Source == PocketRef || ActiveComponent.Controller.DragNDropController.Source == OutDockPocket)
            {
                return false;
            }
        }
        // A source already accepted while it remains in receivedFrom is accepted again without
        // another capacity check.
        if (receivedFrom.Contains(from))
        {
            return true;
        }
        this.itemQuality = quality;
        // receivedOnThisTick counts items promised per item+quality key. Outside EndTick that
        // running total plus count is checked against capacity; during EndTick only count is
        // checked.
        string tickKey = Logic.ItemKeyFromQuality(this.itemId, itemQuality);
        if (!receivedOnThisTick.ContainsKey(tickKey))
        {
            receivedOnThisTick.TryAdd(tickKey, 0);
        }
        bool result = false;
        if (!LoadDisabled)
        {
            // The input path is taken when the item already owns the input slot or an empty slot
            // can be claimed.
            if (ItemSlotsInput.Contains(itemId) || ItemSlotsInput.Contains(string.Empty))
            {

                if (!ItemSlotsInput.Contains(itemId))
                {
                    // A query for an unconfigured item claims the first empty slot, so calling
                    // CanReceive can change the dock's configuration.
                    int emptySlotId = ItemSlotsInput.FindIndex(i => i.Length == 0);
                    SetDataToSlot(itemId, quality, true, emptySlotId);
                }
                
              
                int q = quality;
                if (!InItemDowngrade)
                {
                    // Without downgrade, only an exact item and quality match on slot 0 is
                    // accepted.
                    if (ItemSlotsInput[0] == itemId && QualitySlotsInput[0] == q)
                    {
                        if (ActiveComponent.Model.CurTickState != TickState.EndTick)
                        {
                            result = PocketRef.CanReceive(itemId, q, receivedOnThisTick[tickKey] + count);
                        }
                        else
                        {
                            result = PocketRef.CanReceive(itemId, q, count);
                        }
                    }

                }
                else if (InPocket.Item == itemId) 
                {
                    bool hasItems = false;
                    if (InPocket.ItemKey.Length > 0)
                    {
                        // An empty pocket that still has an item key is switched to the incoming
                        // quality and flagged so its icon refreshes.
                        if (!InPocket.IsEmpty())
                        {
                            hasItems = true;
                        }
                        else
                        {
                            QualitySlotsInput[0] = quality;
                            InPocket.Quaility = quality;
                            InPocket.ItemKey = Logic.ItemKeyFromQuality(InPocket.Item, quality);
                            InPocket.PocketUpdated = true;//to refresh item icon
                        }
                    }

                    // When the pocket already holds a lower quality, the incoming item is counted
                    // at the pocket's quality. Example: the pocket holds quality 1 and quality 3
                    // arrives, so q becomes 1 and the tick counter for quality 1 is used.
                    if (hasItems && InPocket.Quaility < quality)
                    {
                        for (int i = quality; i >= 0; i--)
                        {
                            if (InPocket.Quaility == i)
                            {
                                q = i;
                                break;
                            }
                        }
                    }
  
                    // The tick key is rebuilt for the possibly lowered quality q, so counting and
                    // capacity use the same key.
                    tickKey = Logic.ItemKeyFromQuality(itemId, q);
                    if (!receivedOnThisTick.ContainsKey(tickKey))
                    {
                        receivedOnThisTick.TryAdd(tickKey, 0);
                    }
                    if (ActiveComponent.Model.CurTickState != TickState.EndTick)
                    {
                        result = InPocket.CanReceive(itemId, q, receivedOnThisTick[tickKey] + count);
                    }
                    else
                    {
                        result = InPocket.CanReceive(itemId, q, count);
                    }
                }

                if (result)
                {
                    receivedFrom.Add(from);
                    receivedOnThisTick[tickKey] += count;
                }
            }
        }
        
        // The output pocket is tried only when the input path is disabled or refused.
        if (!UnloadDisabled && !result)
        {
            if (ItemSlotsOutput.Contains(itemId))
            {
                int index = -1;
                // Looks for an output slot matching both item and quality; when none exists, index
                // stays -1 and the exact check is skipped.
                for (int i = 0; i < ItemSlotsOutput.Count; i++)
                {
                    if (ItemSlotsOutput[i] == itemId && QualitySlotsOutput[i] == quality)
                    {
                        index = i;
                        break;
                    }
                }
                if (index != -1)
                {
                    if (ActiveComponent.Model.CurTickState != TickState.EndTick)
                    {
                        result = OutDockPocket.CanReceive(itemId, quality, receivedOnThisTick[tickKey] + count);
                    }
                    else
                    {
                        result = OutDockPocket.CanReceive(itemId, quality, count);
                    }
                }
                // With downgrade, qualities are tried from the incoming one down to 0, and the
                // first that fits wins. Example: quality 2 into a quality-0 slot tries 2, then 1,
                // then 0.
                if (!result && OutItemDowngrade)
                {
                    int q = 0;
                    for (int i = quality; i >= 0; i--)
                    {
						q = i;
                        if (ActiveComponent.Model.CurTickState != TickState.EndTick)
		                {
		                    result = OutDockPocket.CanReceive(itemId, i, receivedOnThisTick[tickKey] + count);
		                }
		                else
		                {
		                    result = OutDockPocket.CanReceive(itemId, i, count);
		                }
		                if (result)
		                {
		                    break;
		                }
					}
					if (result)
					{
						// The accepted quality's key becomes tickKey, so the counter is charged at
						// that quality.
						tickKey = Logic.ItemKeyFromQuality(itemId, q);
						if (!receivedOnThisTick.ContainsKey(tickKey))
						{
							receivedOnThisTick.TryAdd(tickKey, 0);
						}
					}
                }
                // Recording the source and the count makes repeated queries within the tick
                // account for items already promised.
                if (result)
                {
                    receivedFrom.Add(from);
                    receivedOnThisTick[tickKey] += count;
                }       
            }
        }
        return result;
    }

    public override void AddItem(ItemData item, Vector3Int to)
    {
        PrevSaveValid = false;
        bool added = false;
        // Delivery mirrors CanReceive: the input pocket first, then the output pocket.
        if (ItemSlotsInput.Contains(item.Id))
        {
            int q = item.Quality;
            // With input downgrade, q becomes the pocket's quality when that is at or below the
            // item's quality. Otherwise the item's own quality is used for the capacity check.
            if (InItemDowngrade)
            {
                for (int i = item.Quality; i >= 0; i--)
                {
                    if (InPocket.Quaility == i)
                    {
                        q = i;
                        break;
                    }
                }
            }
            if (InPocket.CanReceive(item.Id, q))
            {
                // The item object itself is added; q is used only for the check.
                InPocket.Add(item, true);
                added = true;
            }
        }
        if (!added && ItemSlotsOutput.Contains(item.Id))
        {
            if (OutDockPocket.CanReceive(item.Id, item.Quality))
            {
                OutDockPocket.Add(item, true);
            }
            else if (OutItemDowngrade)
            {
                // When the exact quality does not fit, the first lower quality that fits is stored
                // by id and quality instead of the original item object.
                for (int i = item.Quality; i >= 0; i--)
                {
                    if (OutDockPocket.CanReceive(item.Id, i))
                    {
                        OutDockPocket.AddItem(item.Id, i, true);
                        break;
                    }
                }
            }
        }

        // A fresh one-item list is passed to the receive notification on every call.
        items = new List<ItemData>();
		items.Add(item);
        OnItemReceived(items);
    }





}
