/*
 * Keeps a bounded list of MLData records for a building and scores their spread. AddRawData
 * appends records and drops the oldest once Data.PocketSize is reached. It counts additions in
 * curId and marks the whole batch Old when a new cycle starts. Init must run first: it builds
 * Keys, whose order sets the feature columns used by CalcDataQuality and written by ToJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NumSharp;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class DataStorage : Building
{
    public List<MLData> RawDatas = new List<MLData>();
    /// <summary>
    /// Count of additions in the current cycle, from 1 to Data.PocketSize; see AddRawData.
    /// </summary>
    public int curId;
    public bool WasFilledEver;
    public bool FilledThisIter;
    /// <summary>
    /// Feature names in column order: "&lt;id&gt;_COUNT" and "&lt;id&gt;_PRICE" for each static
    /// item, then "RESULT".
    /// </summary>
    public List<string> Keys;

    public bool IsFull()
    {
        return RawDatas.Count >= Data.PocketSize;
    }

    /// <summary>
    /// True while the current cycle has not yet reached PocketSize additions.
    /// </summary>
    public bool HasOldData()
    {
        return curId < Data.PocketSize;
    }

    public override void NextRecalc()
    {
    }

    /// <summary>
    /// Counts only the records not marked Old, that is, those added in the current cycle.
    /// </summary>
    public int GetActualDataCount()
    {
        var res = 0;
        foreach (var data in RawDatas)
            if (!data.Old)
                res++;
        return res;
    }

    public override bool IsDataStorage => true;

    public override bool IsOpticCable()
    {
        return false;
    }


    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;
        var building = this;
        var sw = new StringWriter();
        var writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("DataStorage, Assembly-CSharp");
        if (building.Blueprint)
        {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue(true);
        }

        writer.WritePropertyName("BData");
        serializer.Serialize(writer, building.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, building.Coordinate);

        writer.WritePropertyName("RawDatas");
        writer.WriteStartArray();
        foreach (var v in building.RawDatas) serializer.Serialize(writer, v);
        writer.WriteEndArray();

        writer.WritePropertyName("Keys");
        writer.WriteStartArray();
        foreach (var v in building.Keys) writer.WriteValue(v);
        writer.WriteEndArray();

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

        writer.WritePropertyName("curId");
        writer.WriteValue(building.curId);
        if (building.WasFilledEver)
        {
            writer.WritePropertyName("WasFilledEver");
            writer.WriteValue(true);
        }

        if (building.FilledThisIter)
        {
            writer.WritePropertyName("FilledThisIter");
            writer.WriteValue(true);
        }

        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (var cur in building.tiles) serializer.Serialize(writer, cur);
        writer.WriteEndArray();
        writer.WriteEndObject();

        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Drops the oldest record once the list is full. With PocketSize 3, the third add sets curId
    /// to 3 and raises both fill flags. The fourth add takes curId to 4, which marks every stored
    /// record Old, including the one just added, and sets curId back to 1.
    /// </summary>
    public void AddRawData(MLData data)
    {
        PrevSaveValid = false;

        if (RawDatas.Count >= Data.PocketSize)
            RawDatas.RemoveAt(0);
        RawDatas.Add(data);
        curId++;
        if (curId == Data.PocketSize)
        {
            WasFilledEver = true;
            FilledThisIter = true;
        }

        if (curId == Data.PocketSize + 1)
        {
            foreach (var raw in RawDatas)
                raw.Old = true;

            curId = 1;
        }
    }

    public DataStorage()
    {
    }

    public override void EndTick()
    {
    }

    /// <summary>
    /// Builds a records-by-keys matrix, with 0 for any missing feature. It takes the standard
    /// deviation over all cells, divides by 8, adds 1 and rounds to two decimals. For example, a
    /// deviation of 4 gives 1.5. With no records it returns 0.
    /// </summary>
    public float CalcDataQuality()
    {
        var quality = 0f;

        if (RawDatas.Count == 0)
            return quality;

        float[,] data = new float[RawDatas.Count, Keys.Count];

        for (var i = 0; i < RawDatas.Count; i++)
        for (var j = 0; j < Keys.Count; j++)
            if (RawDatas[i].DataFeatures.ContainsKey(Keys[j]))
                data[i, j] = RawDatas[i].DataFeatures[Keys[j]];
            else
                data[i, j] = 0;
        quality = (float) np.std(data) / 8;
        quality++; 
        quality = Mathf.RoundToInt(quality * 100) / 100f;
        return quality;
    }

    /// <summary>
    /// Keys is rebuilt on each Init, so its order follows ActiveComponent.StaticData.Items.
    /// </summary>
    public override void Init(BuildingData data)
    {
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
            BData = (BuildingData) Logic.Clone(data);

        Keys = new List<string>();
        foreach (var item in ActiveComponent.StaticData.Items)
        {
            Keys.Add(item.Id + "_COUNT");
            Keys.Add(item.Id + "_PRICE");
        }

        PrevSaveValid = false;
        Keys.Add("RESULT");
    }
}
