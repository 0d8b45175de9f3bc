/*
 * Feature bonus data for money and upsale chance, with a hand-written JSON form. ToJson leaves out
 * zero values and reuses the cached prevSave string while PrevSaveValid is true.
 */
using Newtonsoft.Json;
using System.IO;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Feature : BaseKeyData
{
    protected string prevSave = string.Empty;

    public int AddMoney;
    public float AddUpsaleChance;
    public bool PrevSaveValid = false;

    public string ToJson(JsonSerializer serializer)
    {
        // Fields are public and their setters do not touch the cache, so PrevSaveValid must be
        // cleared after changing them.
        if (PrevSaveValid)
            return prevSave;

        var value = this;
        var sw = new StringWriter();

        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();

            writer.WritePropertyName("$type");
            writer.WriteValue("Feature, Assembly-CSharp");
            
            // A zero value is skipped, so in this output a missing AddMoney or AddUpsaleChance key
            // stands for zero.
            if (value.AddMoney != 0)
            {
                writer.WritePropertyName("AddMoney");
                writer.WriteValue(value.AddMoney);
            }
            if (value.AddUpsaleChance != 0)
            {
                writer.WritePropertyName("AddUpsaleChance");
                writer.WriteValue(value.AddUpsaleChance);
            }
            writer.WritePropertyName("Id");
            writer.WriteValue(value.Id);

            writer.WriteEndObject();
        }

        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
}
