/*
 * A plant building that counts as a Turing tree unless it is a blueprint. It exposes no pocket and
 * saves a reduced JSON form that carries a $type tag.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.IO;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class TuringTree : Building
{ 
    public override bool IsTuringTree() {
        if (Blueprint) {
            return false;
        }
        return true;
    } 
    public override bool IsPlant {get{ return true; }}
    /// <summary>
    /// Returns null, so the base HasPocket reports false for this building.
    /// </summary>
    public override BasePocket PocketRef {
        get {
            return null;
        }
    }
    /// <summary>
    /// Unlike the base form, this writes $type, always writes Time, and omits Angle, inputs,
    /// outputs, BuildingState and BasePocket. It shares the base prevSave cache.
    /// </summary>
    public override string ToJson(JsonSerializer serializer) {
      if (PrevSaveValid) {
        return prevSave;
      }
      var s = this;
      StringWriter sw = new StringWriter();
      using (JsonTextWriter writer = new JsonTextWriter(sw)) {
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("TuringTree, Assembly-CSharp");
        if (s.Blueprint) {
          writer.WritePropertyName("Blueprint");
          writer.WriteValue(true);
        }
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, s.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, s.Coordinate);
        if (s.Locked) {
          writer.WritePropertyName("Locked");
          writer.WriteValue(true);
        }
        if (s.LockedInEditor) {
          writer.WritePropertyName("LockedInEditor");
          writer.WriteValue(true);
        }
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (Vector3Int i in s.tiles) {
          serializer.Serialize(writer, i);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("Time");
        writer.WriteValue(s.Time);
        writer.WriteEndObject();
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
      }
    }
}
