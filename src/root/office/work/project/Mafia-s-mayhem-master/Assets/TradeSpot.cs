/*
 * TradeSpot is a Building that builds its tooltip label from its own data id and from the trading
 * place stored under its map coordinate. It also writes itself to JSON by hand and caches that
 * text until PrevSaveValid is cleared.
 */
using Newtonsoft.Json;
using UnityEngine;

#nullable disable
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class TradeSpot : Building
{
  public override string GetTooltipName()
  {
    if (this.Data == null)
      return string.Empty;
    // The lookup key uses only x and y joined by an underscore; for example, coordinate (3, 7, 1)
    // gives "3_7", so the layer plays no part in the match.
    string key = this.Coordinate.x.ToString() + "_" + this.Coordinate.y.ToString();
    // A trade spot with no trading place under its key shows an empty tooltip rather than a
    // partial name.
    if (!ActiveComponent.Model.CurrentData.TradingPlaces.ContainsKey(key))
      return string.Empty;
    // The result has the form "<building name>: <short trading place name>", with both parts taken
    // from localized resources whose keys are the ids plus a suffix.
    return Localization.TextResources.GetString(this.Data.Id + "_NAME", true) + ": " + Localization.TextResources.GetString(ActiveComponent.Model.CurrentData.TradingPlaces[key].Id + "_NAME_SHORT", true);
  }

  public override string ToJson(JsonSerializer serializer)
  {
    // While PrevSaveValid stays true, the earlier JSON is returned unchanged, so any change to
    // saved state has to clear that flag first.
    if (this.PrevSaveValid)
      return this.prevSave;
    TradeSpot tradeSpot = this;
    System.IO.StringWriter stringWriter = new System.IO.StringWriter();
    Newtonsoft.Json.JsonWriter jsonTextWriter = (Newtonsoft.Json.JsonWriter) new JsonTextWriter((System.IO.TextWriter) stringWriter);
    jsonTextWriter.WriteStartObject();
    jsonTextWriter.WritePropertyName("$type");
    jsonTextWriter.WriteValue("TradeSpot, Assembly-CSharp");
    jsonTextWriter.WritePropertyName("BData");
    serializer.Serialize(jsonTextWriter, (object) tradeSpot.BData);
    jsonTextWriter.WritePropertyName("Coordinate");
    serializer.Serialize(jsonTextWriter, (object) tradeSpot.Coordinate);
    // Locked, Angle (only when above zero) and LockedInEditor are written only when they differ
    // from false or zero, so a missing property means the default.
    if (tradeSpot.Locked)
    {
      jsonTextWriter.WritePropertyName("Locked");
      jsonTextWriter.WriteValue(true);
    }
    if (tradeSpot.Angle > 0)
    {
      jsonTextWriter.WritePropertyName("Angle");
      jsonTextWriter.WriteValue(tradeSpot.Angle);
    }
    if (tradeSpot.LockedInEditor)
    {
      jsonTextWriter.WritePropertyName("LockedInEditor");
      jsonTextWriter.WriteValue(true);
    }
    jsonTextWriter.WritePropertyName("tiles");
    jsonTextWriter.WriteStartArray();
    foreach (Vector3Int tile in tradeSpot.tiles)
      serializer.Serialize(jsonTextWriter, (object) tile);
    jsonTextWriter.WriteEndArray();
    jsonTextWriter.WriteEndObject();
    this.prevSave = ((object) stringWriter).ToString();
    this.PrevSaveValid = true;
    return this.prevSave;
  }
}
