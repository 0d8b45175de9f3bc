/*
 * Defines two pocket stores for a trading port. SingleTypePocket holds one configured item key
 * with a limit and tracks only a count, handing items back to the player's pocket when cleared.
 * TradePortPocket keeps per-key limits, per-type counters indexed by quality, and separate lists
 * of cat items with their own limits. Both cache their JSON in prevSave, which mutating methods
 * invalidate through PrevSaveValid. SingleTypePocket refuses items and TradePortPocket refuses
 * peeks while a drag from the same pocket is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using System.Linq;
using Localization;
using UnityEngine.EventSystems;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class SingleTypePocket : BasePocket
{
    /// <summary>
    /// Quality of the configured item, passed along when stored items move to the player's pocket.
    /// </summary>
    public int Quaility = 0;
    /// <summary>
    /// Maximum count: GetReceivableCount returns Limit - TotalCount, and AddSize raises it.
    /// </summary>
    public int Limit = 0;
    public string Item = "";
    /// <summary>
    /// Key built by Logic.ItemKeyFromQuality from the item and its quality; an incoming item must
    /// produce the same key to be receivable or removable.
    /// </summary>
    public string ItemKey = "";

    public SingleTypePocket() : base() { }

    public override void AddSize(int size)
    {
        PrevSaveValid = false;
        Limit += size;
    }

    /// <summary>
    /// Limit, Item and quality are written only while an item key is configured, and TotalCount
    /// only when it is positive.
    /// </summary>
    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;

        var instance = this;

        StringWriter textWriter = new StringWriter();

        using (JsonTextWriter writer = new JsonTextWriter(textWriter))
        {

            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("SingleTypePocket, Assembly-CSharp");
            if (instance.TotalCount > 0)
            {
                writer.WritePropertyName("TotalCount");
                writer.WriteValue(instance.TotalCount);
            }
            if (!string.IsNullOrEmpty(ItemKey))
            {
                writer.WritePropertyName("ItemKey");
                writer.WriteValue(instance.ItemKey);
                writer.WritePropertyName("Item");
                writer.WriteValue(instance.Item);
                writer.WritePropertyName("Limit");
                writer.WriteValue(instance.Limit);
                writer.WritePropertyName("Quaility");
                writer.WriteValue(instance.Quaility);
            }
            writer.WriteEndObject();
        }

        prevSave = textWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public void SetSpecifiedLimit(string type, int quality, int limit)
    {
        ItemKey = Logic.ItemKeyFromQuality(type, quality);
        Item = type;
        Limit = limit;
        Quaility = quality;
        PrevSaveValid = false;
    }

    /// <summary>
    /// Returns false while a drag from this same pocket is in progress, and otherwise checks for
    /// room for a single item.
    /// </summary>
    public override bool CanReceive(string itemType, int itemQuality)
    {
        if (ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return false;

        return CanReceive(itemType, itemQuality, 1); ;
    }

    public override bool CanReceive(string itemType, int quality, int count, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (!ignoreSource && ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return false;

        int r = GetReceivableCount(itemType, quality);
        return count <= r;
    }

    /// <summary>
    /// Example: Limit 10 and TotalCount 7 give 3, so CanReceive with count 4 fails; any other item
    /// or quality gives 0.
    /// </summary>
    public override int GetReceivableCount(string itemType, int quality)
    {
        if (Logic.ItemKeyFromQuality(itemType, quality) != ItemKey)
            return 0;

        return Limit - TotalCount;
    }

    /// <summary>
    /// Returns the stored items to the player before dropping the item key; Limit and Quaility are
    /// kept.
    /// </summary>
    public override void Clear()
    {
        MoveAllToPocket();
        PrevSaveValid = false;
        ItemKey = "";
        Item = "";
        TotalCount = 0;
    }

    /// <summary>
    /// Both overloads ignore the requested type and quality and move the configured item.
    /// </summary>
    public override void MoveAllToPocket(string itemType, int quality) //рандомный тип
    {
        MoveAllToPocket();
    }

    public override void MoveHalfToPocket(string itemType, int quality) //показанный тип
    {
        MoveHalfToPocket();
    }

    public override void MoveAllToPocket() //все из трейда
    {
        PrevSaveValid = false;
        if (TotalCount > 0 && !string.IsNullOrEmpty(Item)) //to player pocket
            ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(Item, Quaility, TotalCount);
        TotalCount = 0;
        PocketUpdated = true;
    }

    public override void MoveHalfToPocket() //половину из трейда
    {
        PrevSaveValid = false;
        if (TotalCount == 0)
            return;
        if (string.IsNullOrEmpty(Item))
            return;
        // At least one item moves: TotalCount 5 moves 2 and keeps 3, and TotalCount 1 moves 1.
        int amount = Mathf.Max(TotalCount / 2, 1);
        ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(Item, Quaility, amount);
        TotalCount -= amount;
        PocketUpdated = true;
    }
    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (item.IsCatData())
            return false;

        AddItem(item.Id, item.Quality, invokeUpdateEvent);
        return true;
    }

    public override void AddItem(string itemId, int quality = 0, bool invoke = true)
    {
        AddItems(itemId, quality, 1, invoke);
    }

    /// <summary>
    /// Only TotalCount changes; itemId and quality are neither stored nor compared here.
    /// </summary>
    public override void AddItems(string itemId, int quality = 0, int count = 1, bool invoke = true)
    {
        TotalCount += count;
        if (invoke)
            PocketUpdated = true;
        PrevSaveValid = false;
    }

    /// <summary>
    /// Returns the whole count whatever type or quality is asked for.
    /// </summary>
    public override int Count(string itemType, int quality)
    {
        return TotalCount;
    }

    public override bool Remove(ItemData item, bool invoke = true)
    {
        PrevSaveValid = false;
        return Remove(item.Id, item.Quality, invoke);
    }

    public bool Remove(string itemId, int quality, bool invoke = true)
    {
        PrevSaveValid = false;
        RemoveItems(itemId, quality, 1, invoke);
        return true;
    }

    /// <summary>
    /// Returns false without changing TotalCount when the item's key differs from ItemKey.
    /// </summary>
    public override bool RemoveItems(string itemId, int quality, int count = 1, bool invoke = true)
    {
        PrevSaveValid = false;
        if (ItemKey != Logic.ItemKeyFromQuality(itemId, quality))
            return false;
        TotalCount -= count;
        if (invoke)
            PocketUpdated = true;
        return true;
    }
}
/// <summary>
/// Regular items live in the inherited SpecifiedLimits and ItemsDict, while cats are kept as
/// objects in Cats, keyed by id.
/// </summary>
public class TradePortPocket : MultiTypePocket
{
    /// <summary>
    /// SpecifiedLimits and ItemsDict are written together only when some limit exists, and Cats and
    /// CatsLimit only when a cat limit exists.
    /// </summary>
    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;

        var instance = this;

        StringWriter textWriter = new StringWriter();

        using (JsonTextWriter writer = new JsonTextWriter(textWriter))
        {

            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("TradePortPocket, Assembly-CSharp");
            if (instance.TotalCount > 0)
            {
                writer.WritePropertyName("TotalCount");
                writer.WriteValue(instance.TotalCount);
            }
            if (SpecifiedLimits.Count > 0)
            {
                writer.WritePropertyName("SpecifiedLimits");
                serializer.Serialize(writer, instance.SpecifiedLimits);
                writer.WritePropertyName("ItemsDict");
                serializer.Serialize(writer, instance.ItemsDict);
            }
            if (CatsLimit.Count > 0)
            {
                writer.WritePropertyName("Cats");
                serializer.Serialize(writer, instance.Cats);
                writer.WritePropertyName("CatsLimit");
                serializer.Serialize(writer, instance.CatsLimit);
            }
            writer.WriteEndObject();
        }

        prevSave = textWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Cat objects per type id. Add and Remove index this dictionary directly, so a cat's type must
    /// already have an entry, as created by SetCatsLimit.
    /// </summary>
    public Dictionary<string, List<CatData>> Cats = new Dictionary<string, List<CatData>>();
    public Dictionary<string, int> CatsLimit = new Dictionary<string, int>();

    public TradePortPocket() : base() { }
    /// <summary>
    /// Only the first call for a type registers it; later calls keep the original limit.
    /// </summary>
    public void SetCatsLimit(string type, int limit)
    {
        if (!Cats.ContainsKey(type))
        {
            Cats.Add(type, new List<CatData>());
            CatsLimit.Add(type, limit);
        }
    }
    /// <summary>
    /// For regular items, this adds the limit under the quality-specific key only if that key is
    /// absent. It also creates, once per type, a counter list with three zero slots indexed by
    /// quality, which every quality of that type shares.
    /// </summary>
    public void SetSpecifiedLimit(string type, int limit, int quality, bool cat = false)
    {
        if (cat)
        {
            SetCatsLimit(type, limit);
            return;
        }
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

    public override int GetReceivableCount(string itemType, int itemQuality)
    {
        if (!SpecifiedLimits.ContainsKey(itemType + "_" + itemQuality.ToString()))
            return 0;

        // Example: a limit of 20 for quality 1, with ItemsDict[type][1] equal to 5, leaves room
        // for 15.
        int curItemCount = ItemsDict[itemType][itemQuality];
        return SpecifiedLimits[itemType + "_" + itemQuality.ToString()] - curItemCount;
    }

    /// <summary>
    /// After MoveAllToPocket, this zeroes every counter but keeps the limit entries and list
    /// lengths, so configured limits survive; cat lists are not touched here.
    /// </summary>
    public override void Clear()
    {
        MoveAllToPocket();
        PrevSaveValid = false;
        foreach (var v in ItemsDict)
        {
            for (int i = 0; i < v.Value.Count; i++)
            {
                v.Value[i] = 0;
            }
        }
        TotalCount = 0;
    }
    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (item.IsCatData())
        {
            Cats[item.Id].Add(item as CatData);
            PrevSaveValid = false;
            return true;
        }

        AddItem(item.Id, item.Quality, invokeUpdateEvent);
        return true;
    }

    /// <summary>
    /// A type without a counter list falls back to its number of stored cats, ignoring quality.
    /// </summary>
    public override int Count(string itemType, int quality)
    {
        if (!ItemsDict.ContainsKey(itemType)) //не айтем
        {
            if (Cats.ContainsKey(itemType))
                return (Cats[itemType].Count);
            return 0;
        }
        return ItemsDict[itemType][quality];
    }

    public override bool Remove(ItemData item, bool invoke = true)
    {
        if (item.IsCatData())
        {
            PrevSaveValid = false;
            Cats[item.Id].Remove(item as CatData);
            return true;
        }
        PrevSaveValid = false;
        return Remove(item.Id, item.Quality, invoke);
    }
    /// <summary>
    /// A cat peek returns the first stored cat object itself; a regular item peek returns a new
    /// ItemData only when the counter for that quality is positive.
    /// </summary>
    public override ItemData PeekItem(string itemId, int quality)
    {
        if (ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return null;

        if (Cats.ContainsKey(itemId))
        {
            if (Cats[itemId].Count == 0)
                return null;
            return Cats[itemId][0];
        }

        if (!ItemsDict.ContainsKey(itemId))
            return null;

        if (ItemsDict[itemId][quality] > 0)
            return new ItemData(itemId, quality);
        else
            return null;
    }
}
