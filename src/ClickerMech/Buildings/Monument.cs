/*
 * Writes a monument building by hand as a JSON object whose "$type" names the class, and sets up
 * its building data from a template. Init keeps existing data unless a controller flag forces a
 * refresh. ToJson rebuilds the whole string on every call and keeps no cached copy.
 */
using System;
using UnityEngine;


[Serializable]
[Newtonsoft.Json.JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Monument : Building
{
    public Monument() : base()
    {

    }

    public override void Init(BuildingData data)
    {
        // A clone is taken when there is no data yet or when the controller forces building data
        // to be refreshed; otherwise BData that is already set, such as loaded data, is kept.
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
            BData = Logic.Clone(data);
    }
    
    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        Monument baset = this;
        
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        Newtonsoft.Json.JsonTextWriter jsonWriter = new Newtonsoft.Json.JsonTextWriter(stringWriter);
        
        jsonWriter.WriteStartObject();
        // "$type" is written first, ahead of every other property of the object.
        jsonWriter.WritePropertyName("$type");
        jsonWriter.WriteValue("Monument, Assembly-CSharp");
        // Blueprint, Locked and LockedInEditor are written only when true, so a missing property
        // stands for false.
        if (baset.Blueprint)
        {
            jsonWriter.WritePropertyName("Blueprint");
            jsonWriter.WriteValue(true);
        }
        jsonWriter.WritePropertyName("BData");
        
        // BData and Coordinate go through the passed serializer, while Angle and Time are always
        // written as plain values.
        serializer.Serialize(jsonWriter, baset.BData);
        
        jsonWriter.WritePropertyName("Coordinate");
        serializer.Serialize(jsonWriter, baset.Coordinate);
        jsonWriter.WritePropertyName("Angle");
        jsonWriter.WriteValue(baset.Angle);
        
        if (baset.Locked)
        {
            jsonWriter.WritePropertyName("Locked");
            jsonWriter.WriteValue(baset.Locked);
        }

        if (baset.LockedInEditor)
        {
            jsonWriter.WritePropertyName("LockedInEditor");
            jsonWriter.WriteValue(baset.LockedInEditor);
        }

        jsonWriter.WritePropertyName("tiles");
        
        jsonWriter.WriteStartArray();
        // tiles is iterated without a null check and must be non-null; inputs and outputs are
        // optional and are left out entirely when null.
        foreach(var tilesValue in baset.tiles)
        {
            serializer.Serialize(jsonWriter, tilesValue);
        }
        jsonWriter.WriteEndArray();
        if(baset.inputs != null)
        {
            jsonWriter.WritePropertyName("inputs");
            jsonWriter.WriteStartArray();
            foreach(var inputsValue in baset.inputs)
            {
                serializer.Serialize(jsonWriter, inputsValue);
            }
            jsonWriter.WriteEndArray();
        }
        if(baset.outputs != null)
        {
            jsonWriter.WritePropertyName("outputs");
            jsonWriter.WriteStartArray();
            foreach(var outputsValue in baset.outputs)
            {
                serializer.Serialize(jsonWriter, outputsValue);
            }
            jsonWriter.WriteEndArray();
        }
        jsonWriter.WritePropertyName("Time");
        jsonWriter.WriteValue(baset.Time);
        
        jsonWriter.WriteEndObject();
        return stringWriter.ToString();   
    }
}
