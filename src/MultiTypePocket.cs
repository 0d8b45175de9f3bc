/*
 * Stores items as per-type lists of counts indexed by quality, bounded by capacities keyed either
 * by type and quality or by type alone. SetSpecifiedLimit adds a capacity and, the first time a
 * type appears, a zeroed three-entry count list for qualities 0 to 2. RemoveSpecifiedLimit sends
 * the affected stock to the player's pocket and drops the list once no limit for the type is left.
 * The Move methods push stock into ActiveComponent.Model.CurrentData.PlayerPocket and then reduce
 * or zero the local counts, raising PocketUpdated on both pockets. State-changing methods clear
 * PrevSaveValid, so ToJson rebuilds its cached JSON instead of returning stale text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class MultiTypePocket : BasePocket
{
    /// <summary>
    /// Maps an item type to its counts, where the list index is the quality. Lists created by
    /// SetSpecifiedLimit hold three entries.
    /// </summary>
    public Dictionary<string, List<int>> ItemsDict = new Dictionary<string, List<int>>();
    /// <summary>
    /// Each value is the highest count allowed. A key is either a type-and-quality key or a bare
    /// type, depending on which SetSpecifiedLimit overload added it.
    /// </summary>
    public Dictionary<string, int> SpecifiedLimits = new Dictionary<string, int>();
    /// <summary>
    /// Both dictionaries are always written, and TotalCount only when it is positive.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid) return prevSave;
        MultiTypePocket pocket = this;

        System.IO.StringWriter storageJson = new System.IO.StringWriter();

        JsonTextWriter writer = new JsonTextWriter(storageJson);

        writer.WriteStartObject();

        writer.WritePropertyName("$type");
        writer.WriteValue("MultiTypePocket, Assembly-CSharp");

        writer.WritePropertyName("ItemsDict");
        serializer.Serialize(writer, pocket.ItemsDict);

        writer.WritePropertyName("SpecifiedLimits");
        serializer.Serialize(writer, pocket.SpecifiedLimits);

        if (pocket.TotalCount > 0)
        {
            writer.WritePropertyName("TotalCount");
            writer.WriteValue(pocket.TotalCount);
        }

        writer.WriteEndObject();
        
        prevSave = storageJson.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    
    
    /// <summary>
    /// An existing limit is kept, not overwritten: calling with 5 and then 8 leaves 5. A count list
    /// is created only for a new type, so stock already held survives.
    /// </summary>
    public void SetSpecifiedLimit(string type, int quality, int limit)
    {
        if (!SpecifiedLimits.ContainsKey(Logic.ItemKeyFromQuality(type, quality)))
            SpecifiedLimits.Add(Logic.ItemKeyFromQuality(type, quality), limit);
        
        if (!ItemsDict.ContainsKey(type))
        {
            ItemsDict.Add(type, new List<int>());
            ItemsDict[type].Add(0);
            ItemsDict[type].Add(0);
            ItemsDict[type].Add(0);
        }

        PrevSaveValid = false;
    }


    /// <summary>
    /// An unknown type counts as 0. For a known type, quality must index into its list.
    /// </summary>
    public override int Count(string itemType, int quality)
    {
        if (!ItemsDict.ContainsKey(itemType))
        {
            return 0;
        }
        
        return ItemsDict[itemType][quality];
    }
    
    /// <summary>
    /// Same as the per-quality overload, but the limit is keyed by the bare type, so it covers
    /// every quality of that type.
    /// </summary>
    public void SetSpecifiedLimit(string type, int limit)
    {
        if (!SpecifiedLimits.ContainsKey(type))
            SpecifiedLimits.Add(type, limit);        
        
        if (!ItemsDict.ContainsKey(type))
        {
            ItemsDict.Add(type, new List<int>());
            ItemsDict[type].Add(0);
            ItemsDict[type].Add(0);
            ItemsDict[type].Add(0);
        }

        PrevSaveValid = false;
    }

    /// <summary>
    /// The stock at this quality goes to the player's pocket before the type's list can be dropped,
    /// so removing a limit does not lose items. The list is deleted only when neither a bare-type
    /// limit nor any per-quality limit remains. For example, with "Ore_0" and "Ore_2" set, removing
    /// quality 2 keeps the list.
    /// </summary>
    public void RemoveSpecifiedLimit(string type, int quality)
    {
        if (!SpecifiedLimits.ContainsKey(type + "_" + quality))
            return;

        PrevSaveValid = false;

        SpecifiedLimits.Remove(type + "_" + quality);
        MoveAllToPocket(type, quality);
        if (ItemsDict.ContainsKey(type))
        {
            bool otherLimits = SpecifiedLimits.ContainsKey(type);
            for (int i = 0; i < ItemsDict[type].Count; i++)
            {
                if (SpecifiedLimits.ContainsKey(type + "_" + i))
                    otherLimits = true;
            }
            if (!otherLimits)
                ItemsDict.Remove(type);
        }
    }

    /// <summary>
    /// Every quality of the type is moved out, and then the list is removed without checking for
    /// other limits.
    /// </summary>
    public void RemoveSpecifiedLimit(string type)
    {
        if (!SpecifiedLimits.ContainsKey(type))
            return;

        PrevSaveValid = false;

        SpecifiedLimits.Remove(type);
        MoveAllToPocket(type);
        ItemsDict.Remove(type);
    }


    /// <summary>
    /// The keys are copied first, because assigning dictionary values while enumerating that same
    /// dictionary can invalidate the enumerator. size is added to every limit, so a negative size
    /// shrinks them all.
    /// </summary>
    public override void AddSize(int size)
    {
        PrevSaveValid = false;
        var keys = new List<string>();
        foreach (var pair in SpecifiedLimits)
        {
            keys.Add(pair.Key);
        }

        foreach (var key in keys)
        {
            SpecifiedLimits[key] += size;
        }
    }

    /// <summary>
    /// Refuses while this pocket is the active drag source. Otherwise it returns a fresh ItemData
    /// for the quality when any is held, and leaves the stock unchanged.
    /// </summary>
    public override ItemData PeekItem(string itemId, int quality)
    {
        if (ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return null;
        
        if (!ItemsDict.ContainsKey(itemId))
            return null;

        if (ItemsDict[itemId][quality] > 0)
            return new ItemData(itemId, quality);

        return null;
        
    }
    
    /// <summary>
    /// Space is checked at exactly the offered quality, with no fallback to lower qualities.
    /// </summary>
    public override bool CanReceive(string itemType, int quality, int count, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (!ignoreSource && ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return false;
        
        var receivable = GetReceivableCount(itemType, quality);
        return count <= receivable;
    }
    
    /// <summary>
    /// Both a limit for the quality key and a count list are required, and missing either gives 0.
    /// </summary>
    public override int GetReceivableCount(string itemType, int itemQuality)
    {
        if (!SpecifiedLimits.ContainsKey(Logic.ItemKeyFromQuality(itemType, itemQuality)))
            return 0;

        if (!ItemsDict.ContainsKey(itemType))
            return 0;

        var currentAmount = ItemsDict[itemType][itemQuality];

        return SpecifiedLimits[Logic.ItemKeyFromQuality(itemType, itemQuality)] - currentAmount;
    }

    /// <summary>
    /// Clear runs first so that the stock is returned to the player while the count lists still
    /// exist. Only then are the limits and lists wiped.
    /// </summary>
    public void DropPocketSettings()
    {
        Clear();
        SpecifiedLimits.Clear();
        ItemsDict.Clear();
    }
    
    /// <summary>
    /// After everything is transferred, each count and TotalCount is zeroed, while types and limits
    /// are kept.
    /// </summary>
    public override void Clear()
    {
        MoveAllToPocket();
        PrevSaveValid = false;
        
        foreach (var pair in ItemsDict)
        {
            for (int i = 0; i < pair.Value.Count; i++)
            {
                pair.Value[i] = 0;
            }
        }

        TotalCount = 0;
    }
    
    /// <summary>
    /// The items are added to the player's pocket before the local RemoveItems. Both pockets are
    /// flagged once at the end, instead of on every step.
    /// </summary>
    public override void MoveAllToPocket(string itemType, int quality)
    {
        if (!ItemsDict.ContainsKey(itemType))
            return;

        PrevSaveValid = false;
        
        if (ItemsDict[itemType][quality] == 0)
            return;
        ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(itemType, quality, ItemsDict[itemType][quality], false);
        RemoveItems(itemType, quality, ItemsDict[itemType][quality], false);


        ActiveComponent.Model.CurrentData.PlayerPocket.PocketUpdated = true;
        PocketUpdated = true;
    }

    /// <summary>
    /// Each quality moves half its count rounded down, but at least one: 7 moves 3, and 1 moves 1.
    /// </summary>
    public override void MoveHalfToPocket(string itemType)
    {
        if (!ItemsDict.ContainsKey(itemType))
            return;

        PrevSaveValid = false;
        
        for (int i = 0; i < ItemsDict[itemType].Count; i++)
        {
            if (ItemsDict[itemType][i] != 0)
            {
                var amount = Mathf.Max(1, ItemsDict[itemType][i] / 2);
                ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(itemType, i, amount, false);
                RemoveItems(itemType, i, amount, false);
            }
        }

        ActiveComponent.Model.CurrentData.PlayerPocket.PocketUpdated = true;
        PocketUpdated = true;
    }

    public override void MoveAllToPocket(string itemType)
    {
        if (!ItemsDict.ContainsKey(itemType))
            return;

        PrevSaveValid = false;
        
        for (int i = 0; i < ItemsDict[itemType].Count; i++)
        {
            if (ItemsDict[itemType][i] != 0)
            {
                ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(itemType, i, ItemsDict[itemType][i], false);
                RemoveItems(itemType, i, ItemsDict[itemType][i], false);
            }
        }

        ActiveComponent.Model.CurrentData.PlayerPocket.PocketUpdated = true;
        PocketUpdated = true;
    }

    /// <summary>
    /// Counts are zeroed directly rather than through RemoveItems, and TotalCount is reset once at
    /// the end.
    /// </summary>
    public override void MoveAllToPocket()
    {
        PrevSaveValid = false;
        
        foreach (var pair in ItemsDict)
        {
            for (int i = 0; i < pair.Value.Count; i++)
            {
                if (ItemsDict[pair.Key][i] != 0)
                {
                    ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(pair.Key, i, ItemsDict[pair.Key][i], false);
                    ItemsDict[pair.Key][i] = 0;
                }
            }
        }
        TotalCount = 0;

        ActiveComponent.Model.CurrentData.PlayerPocket.PocketUpdated = true;
        PocketUpdated = true;
    }
    
    /// <summary>
    /// The amounts are worked out for every type and quality before anything moves, so each is
    /// based on the count at call time. A count of 5 moves 2 and leaves 3.
    /// </summary>
    public override void MoveHalfToPocket()
    {
        PrevSaveValid = false;
        
        var toMove = new Dictionary<string, List<int>>();
        foreach (var pair in ItemsDict)
        {
            toMove.Add(pair.Key, new List<int>());
            foreach (var item in pair.Value)
            {
                if (item == 0)
                {
                    toMove[pair.Key].Add(0);
                }
                else
                {
                    toMove[pair.Key].Add(Mathf.Max(1, item / 2));
                }
            }
        }

        foreach (var pair in toMove)
        {
            for (int i = 0; i < pair.Value.Count; i++)
            {
                if (toMove[pair.Key][i] != 0)
                {
                    ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(pair.Key, i, toMove[pair.Key][i], false);
                    RemoveItems(pair.Key, i, toMove[pair.Key][i], false);
                }
            }
        }
        
        ActiveComponent.Model.CurrentData.PlayerPocket.PocketUpdated = true;
        PocketUpdated = true;
    }
    
    /// <summary>
    /// Nothing changes when the type is missing or holds fewer than count. invoke false lets the
    /// Move methods raise PocketUpdated once instead of on every removal.
    /// </summary>
    public override bool RemoveItems(string itemId, int quality, int count = 1, bool invoke = true)
    {
        if (!ItemsDict.ContainsKey(itemId))
            return false;

        if (ItemsDict[itemId][quality] < count)
        {
            return false;
        }

        PrevSaveValid = false;
        
        ItemsDict[itemId][quality] -= count;
        TotalCount -= count;

        if (invoke) PocketUpdated = true;
        return true;
    }

    /// <summary>
    /// Removes one unit. The result is true even when RemoveItems found nothing to remove.
    /// </summary>
    public bool Remove(string itemId, int quality, bool invoke = true)
    {
        PrevSaveValid = false;
        
        RemoveItems(itemId, quality, 1, invoke);
        return true;
    }

    public override bool Remove(ItemData item, bool invoke = true)
    {
        // A null item is treated as already removed.
        if (item == null) return true;
        
        PrevSaveValid = false;
        
        return Remove(item.Id, item.Quality, invoke);
    }

    /// <summary>
    /// Hands the item to AddItem without a capacity check.
    /// </summary>
    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        AddItem(item.Id, item.Quality, invokeUpdateEvent);
        
        return true;
    }
    
    /// <summary>
    /// Keys here are built as id, underscore and quality. For a quality 2 item where Ore_2 is full
    /// and Ore_1 holds 3 of 5, the quality 1 count becomes 4.
    /// </summary>
    public virtual void AddItemWithDownGrade(ItemData item)
    {
        if (item.IsCatData())
        {
            return;
        }

        PrevSaveValid = false;

        for (int i = item.Quality; i >= 0; i--)
        {
            var key = item.Id + "_" + i;
            
            if (SpecifiedLimits.ContainsKey(key) && SpecifiedLimits[key] > ItemsDict[item.Id][i])
            {
                ItemsDict[item.Id][i]++;
                TotalCount++;
                break;
            }
        }
        
        PocketUpdated = true;
        
    }

    /// <summary>
    /// No limit is checked. itemId must already be in ItemsDict, or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public override void AddItems(string itemId, int quality, int count = 1, bool invoke = true)
    {
        PrevSaveValid = false;
        
        ItemsDict[itemId][quality] += count;
        TotalCount += count;

        if (invoke) PocketUpdated = true;
    }
}
