/*
 * Builds a Feature from JSON using only the AddMoney and Id keys, parsing AddMoney as an int.
 * AddUpsaleChance keeps its default of zero, and PrevSaveValid stays false, so the next ToJson
 * call writes fresh output.
 */
using UnityEngine;

public class FeatureJsonManualConverter : GlobalSettings.JsonManualConverter
{
    public override bool CanRead { get { return true; } }

    public override object ReadJson(Newtonsoft.Json.JsonReader reader, System.Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        var jsonObject = Newtonsoft.Json.Linq.JObject.Load(reader);
        return new Feature()
        {
            AddMoney = int.Parse(jsonObject["AddMoney"].ToString()),
            Id = jsonObject["Id"].ToString()
        };
    }
}
