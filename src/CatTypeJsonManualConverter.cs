/*
 * Builds a CatType from a JSON object by reading each field by name rather than binding
 * automatically. Text fields are copied as strings, and numbers are parsed from their token text.
 * The three feature objects are deserialized separately through Logic.DeserializeObject, and only
 * when their keys are present.
 */
using UnityEngine;

public class CatTypeJsonManualConverter : GlobalSettings.JsonManualConverter
{
    public override bool CanRead { get { return true; } }

    public override object ReadJson(Newtonsoft.Json.JsonReader reader, System.Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        var jsonObject = Newtonsoft.Json.Linq.JObject.Load(reader);

        var catType = new CatType();
        // The keys read this way are required: indexing a JObject with a missing key gives null,
        // and calling ToString on it throws.
        catType.Id = jsonObject["Id"].ToString();
        catType.BaseCatType = jsonObject["BaseCatType"].ToString();
        // The numbers go through their text form, so float.Parse and int.Parse use the current
        // culture's number format.
        catType.AddPurchaseChance = float.Parse(jsonObject["AddPurchaseChance"].ToString());
        catType.AddFriend = float.Parse(jsonObject["AddFriend"].ToString());
        catType.DeleteFriend = float.Parse(jsonObject["DeleteFriend"].ToString());

        catType.AdvMoneyRequirement = int.Parse(jsonObject["AdvMoneyRequirement"].ToString());

        catType.head = jsonObject["head"].ToString();
        catType.main = jsonObject["main"].ToString();
        catType.extra = jsonObject["extra"].ToString();

        // Feature keys are optional; when one is absent, that CatType field keeps the value the
        // constructor gave it.
        if (jsonObject["HeadFeature"] != null) catType.HeadFeature = Logic.DeserializeObject<Feature>(jsonObject["HeadFeature"].ToString());
        if (jsonObject["MainFeature"] != null) catType.MainFeature = Logic.DeserializeObject<Feature>(jsonObject["MainFeature"].ToString());
        if (jsonObject["ExtraFeature"] != null) catType.ExtraFeature = Logic.DeserializeObject<Feature>(jsonObject["ExtraFeature"].ToString());

        return catType;
    }
}
