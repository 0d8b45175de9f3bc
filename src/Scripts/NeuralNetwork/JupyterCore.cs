/*
 * A building that holds ML data lists and a list of feature key names built from the game's item
 * data. Init stores the building data and builds Keys, and ToJson saves only placement fields and
 * caches the text in prevSave.
 */
using Localization;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Tilemaps;

public class JupyterCore : Building
{
    /// <summary>
    /// Filled by Init: for each item in StaticData.Items it adds Id_COUNT then Id_PRICE, with
    /// RESULT last, so items A and B give A_COUNT, A_PRICE, B_COUNT, B_PRICE, RESULT.
    /// </summary>
    public List<string> Keys;
    public Dictionary<string, int> RawDatasParams = new Dictionary<string, int>();
    public List<MLData> RawDatas = new List<MLData>();
    public List<MLData> DataFeatures = new List<MLData>();

    public JupyterCore()
    {
    }

    /// <summary>
    /// Writes only the type name, flags, BData, Coordinate and tiles, so Keys and the ML data lists
    /// are not part of the saved text; the cached text is returned while PrevSaveValid holds.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        JsonTextWriter writer = new JsonTextWriter(stringWriter);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("JupyterCore, Assembly-CSharp");
        if (Blueprint)
        {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue(true);
        }
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, Coordinate);
        if (Locked)
        {
            writer.WritePropertyName("Locked");
            writer.WriteValue(true);
        }
        if (LockedInEditor)
        {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue(true);
        }
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (Vector3Int tile in tiles)
        {
            serializer.Serialize(writer, tile);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public override void Init(BuildingData data)
    {
        // BData is set to the result of Logic.Clone rather than to the passed data object.
        BuildingData target = Logic.Clone<BuildingData>(data);
        this.BData = target;
        Keys = new List<string>();
        foreach (ItemData item in ActiveComponent.StaticData.Items)
        {
            Keys.Add(item.Id + "_COUNT");
            Keys.Add(item.Id + "_PRICE");
        }
        Keys.Add("RESULT");
    }
}
