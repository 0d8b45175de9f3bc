/*
 * Holds one receipt of an organization's tier: an input and an output, each a string with a count,
 * two quality pairs, and per-cycle counts. ToJson writes it by hand as one JSON object: a "$type"
 * entry first, then the fields in declaration order, with the four Pair fields passed to the
 * serializer so their own conversion applies. TransactionsInPort groups these receipts by Tier and
 * builds its save-state string from CurPerCycle and Paused.
 */
using System.IO;
using Newtonsoft.Json;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class TradingReceipt : BaseKeyData
{
    public string Organization = string.Empty;
    public int Tier;
    public Pair<string, int> Input = new Pair<string, int>(string.Empty, 1);
    public Pair<string, int> InputQuality = new Pair<string, int>(string.Empty, 0);
    public Pair<string, int> Output = new Pair<string, int>(string.Empty, 1);
    public Pair<string, int> OutputQuality = new Pair<string, int>(string.Empty, 0);
    public int DefaultPerCycle = 1;
    public int MaxPerCycle = 1;
    public int CurPerCycle = 1;
    public bool Paused;

    /// <summary>
    /// The serializer argument is used only for the Pair fields; scalars go straight to the writer.
    /// Leaving the using block closes the JsonTextWriter, which flushes it into stringWriter before
    /// ToString reads the text.
    /// </summary>
    public string ToJson(JsonSerializer serializer)
    {
        var receipt = this;
        var stringWriter = new StringWriter();
        using (var writer = new JsonTextWriter(stringWriter))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("TradingReceipt, Assembly-CSharp");
            writer.WritePropertyName("Id");
            writer.WriteValue(receipt.Id);
            writer.WritePropertyName("Organization");
            writer.WriteValue(receipt.Organization);
            writer.WritePropertyName("Tier");
            writer.WriteValue(receipt.Tier);
            writer.WritePropertyName("Input");
            serializer.Serialize(writer, receipt.Input);
            writer.WritePropertyName("InputQuality");
            serializer.Serialize(writer, receipt.InputQuality);
            writer.WritePropertyName("Output");
            serializer.Serialize(writer, receipt.Output);
            writer.WritePropertyName("OutputQuality");
            serializer.Serialize(writer, receipt.OutputQuality);
            writer.WritePropertyName("DefaultPerCycle");
            writer.WriteValue(receipt.DefaultPerCycle);
            writer.WritePropertyName("MaxPerCycle");
            writer.WriteValue(receipt.MaxPerCycle);
            writer.WritePropertyName("CurPerCycle");
            writer.WriteValue(receipt.CurPerCycle);
            // Paused is written only when true, so an unpaused receipt's JSON has no Paused
            // property at all and the field keeps its default false when read.
            if (receipt.Paused)
            {
                writer.WritePropertyName("Paused");
                writer.WriteValue(true);
            }
            writer.WriteEndObject();
        }
        return stringWriter.ToString();
    }
}
