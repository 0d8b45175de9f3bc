/*
 * Acts as an endpoint building that takes in any cat and keeps none of them. Each arriving cat
 * lowers the latest hype value by 0.1. The first arrival of each base cat type also registers that
 * type as observed, notifies listeners and logs a new-cat event. Its tick methods do nothing, so
 * all of its work happens in AddItem.
 */
#pragma warning disable 660,661

using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using System.Linq;
using System.IO;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
class CatExit : Building
{
    /// <summary>
    /// Rebuilds the JSON on every call, with no cache, and writes the optional flags only when they
    /// are set.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        var obj = this;
        StringWriter stringWriter = new StringWriter();
        JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type"); jsonWriter.WriteValue("CatExit, Assembly-CSharp");
        jsonWriter.WritePropertyName("BData"); serializer.Serialize(jsonWriter, obj.BData);
        jsonWriter.WritePropertyName("Coordinate"); serializer.Serialize(jsonWriter, obj.Coordinate);
        if (obj.Angle != 0) { jsonWriter.WritePropertyName("Angle"); jsonWriter.WriteValue(obj.Angle); }
        if (obj.Blueprint) { jsonWriter.WritePropertyName("Blueprint"); jsonWriter.WriteValue(true); }
        if (obj.Locked) { jsonWriter.WritePropertyName("Locked"); jsonWriter.WriteValue(true); }
        if (obj.LockedInEditor) { jsonWriter.WritePropertyName("LockedInEditor"); jsonWriter.WriteValue(true); }
        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach (var t in obj.tiles)
        {
            serializer.Serialize(jsonWriter, t);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WriteEndObject();
        return stringWriter.ToString();
    }

    /// <summary>
    /// Accepts any cat and ignores the source, target and count, so cats are never refused for
    /// capacity.
    /// </summary>
    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        if (!itemData.IsCatData()) return false;

        return true;
    }

    public override bool IsCatOrigin()
    {
        return true;
    }

    protected override void OnItemCrafted(string itemType, int quality)
    {
    }

    public override void AddItem(ItemData item, Vector3Int to)
    {
        if (item == null) return;

        var newCat = item as CatData;
        // Only the first arrival of a base cat type adds an empty request list, fires
        // OnObservedCatsChanged and raises the NewCatEvent; later cats of that type skip this
        // block.
        if (!ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier.ContainsKey(newCat.BaseCat.BaseCatType))
        {
            ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier.Add(newCat.BaseCat.BaseCatType,
                new List<Pair<int, string>>());
            ActiveComponent.Model.OnObservedCatsChanged.Invoke();
            Logic.AddEvent(new NewCatEvent(newCat.BaseCat.BaseCatType, Coordinate));
        }

        // Every accepted cat, new type or not, takes 0.1 off the last entry of RecentHype.
        ActiveComponent.Model.CurrentData.RecentHype[^1] -= 0.1f;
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
