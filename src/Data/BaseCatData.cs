/*
 * Cat data whose Tiers string lists tiers separated by ';', with items inside a tier separated by
 * ','. ToJson hand-writes a small JSON object holding a type tag, the Id and any non-empty Tiers.
 * It caches the result in prevSave while PrevSaveValid is true. The tier helpers re-split Tiers on
 * every call.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class BaseCatData : BaseKeyData
{
    public string Extra = string.Empty;
    public string Tiers = string.Empty;
    public string prevSave = string.Empty;
    public bool PrevSaveValid = false;

    public virtual string ToJson(JsonSerializer serializer)
    {
        // The cache is returned as-is, so PrevSaveValid has to be set false after Id or Tiers
        // change before a new string is written.
        if (PrevSaveValid)
            return prevSave;

        var value = this;
        var sw = new StringWriter();

        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();

            writer.WritePropertyName("$type");
            writer.WriteValue("BaseCatData, Assembly-CSharp");

            writer.WritePropertyName("Id");
            writer.WriteValue(value.Id);

            if (!string.IsNullOrEmpty(Tiers))
            {
                writer.WritePropertyName("Tiers");
                writer.WriteValue(value.Tiers);
            }

            writer.WriteEndObject();
        }

        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public int GetTier(string id)
    {
        string[] tiers = Tiers.Split(';');
        for (int i = 0; i < tiers.Length; i++)
        {
            // This matches a substring of the whole tier text, and the first such tier wins; for
            // Tiers "a,b;c" and id "c" the result is 1, and with no match it is -1.
            if (tiers[i].Contains(id))
                return i;
        }

        return -1;
    }

    public int GetTiersCount()
    {
        // An empty Tiers still counts as one tier, because Split returns a single empty element.
        return Tiers.Split(';').Length;
    }

    public List<string> GetTiers()
    {
        return new List<string>(Tiers.Split(';'));
    }

    public bool HasItemInTier(int tierNum)
    {
        // tierNum must be between 0 and GetTiersCount() - 1, otherwise the array index throws; the
        // result is true as soon as any item Id in that tier exists in
        // ActiveComponent.StaticData.Items.
        string[] items = Tiers.Split(';')[tierNum].Split(',');
        for (int i = 0; i < items.Length; i++)
        {
            string item = items[i];

            if (ActiveComponent.StaticData.Items.FindIndex(x => x.Id == item) >= 0)
                return true;
        }

        return false;
    }
}
