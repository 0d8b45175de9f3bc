/*
 * Keeps one organization's receipts grouped by tier, together with per-tier lists of values,
 * timers, spacing and buyouts, and writes them to JSON through a cache. Init fills ReceiptsByTier
 * once from a shared receipt list, taking the receipts whose Organization equals this object's Id.
 * GetTierInProgress compares the organization's value in the current data with a running sum of
 * ValuesByTier. ToJson rebuilds the JSON only when PrevSaveValid is false or the save state
 * differs from the last one written.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class TransactionsInPort : BaseKeyData
{
    public int ActiveTier;
    public Dictionary<int, List<TradingReceipt>> ReceiptsByTier = new Dictionary<int, List<TradingReceipt>>();
    public List<float> ValuesByTier = new List<float>();
    public List<float> ValueGainedByTier = new List<float>();
    public List<int> TradeTimersByTier = new List<int>();
    public List<float> VisualSpacingByTier = new List<float>();
    public List<float> BuyoutValueByTier = new List<float>();
    public List<List<Pair<string, float>>> BuyoutItemsValuePer100ByTier = new List<List<Pair<string, float>>>();

    /// <summary>
    /// PrevSaveValid, prevSave and prevSaveState form the ToJson cache; Init clears the flag, and
    /// clearing it anywhere makes the next ToJson rebuild the text.
    /// </summary>
    public bool PrevSaveValid;
    string prevSave = string.Empty;
    string prevSaveState = string.Empty;

    public void Init(List<TradingReceipt> tradingReceipts)
    {
        // Any existing tier makes the call return at once, so calling Init twice doesn't add
        // receipts twice.
        if (ReceiptsByTier.Count > 0)
            return;
        // The tier count is the larger of ValuesByTier's length and the highest matching tier plus
        // one, so every tier a receipt uses has a list; e.g. 3 values and a receipt at tier 4 give
        // lists 0 to 4.
        int tiers = ValuesByTier.Count;
        foreach (var receipt in tradingReceipts)
            if (receipt.Organization == Id && receipt.Tier >= tiers)
                tiers = receipt.Tier + 1;
        for (int tier = 0; tier < tiers; tier++)
            ReceiptsByTier.Add(tier, new List<TradingReceipt>());
        // Receipts with a negative tier are skipped, since no list exists for them.
        foreach (var receipt in tradingReceipts)
            if (receipt.Organization == Id && receipt.Tier >= 0)
                ReceiptsByTier[receipt.Tier].Add(receipt);
        PrevSaveValid = false;
    }

    public int GetTierInProgress()
    {
        // Stays 0 when there is no model, no current data or no entry for this Id.
        float value = 0f;
        if (ActiveComponent.Model != null && ActiveComponent.Model.CurrentData != null)
            ActiveComponent.Model.CurrentData.TradingOrganizationsValue.TryGetValue(Id, out value);
        int tier;
        float sum = 0f;
        // Returns the first tier whose running sum exceeds the value; e.g. values 100, 200, 300
        // and value 250 give sums 100 then 300, so tier 1. A value at or above the total ends the
        // loop with ValuesByTier.Count, one past the last tier.
        for (tier = 0; tier < ValuesByTier.Count; tier++)
        {
            sum += ValuesByTier[tier];
            if (sum > value)
                break;
        }
        return tier;
    }

    public float GetSumValue()
    {
        float sum = 0f;
        foreach (var value in ValuesByTier)
            sum += value;
        return sum;
    }

    public float GetSumVisualValue()
    {
        float sum = 0f;
        foreach (var value in VisualSpacingByTier)
            sum += value;
        return sum;
    }

    /// <summary>
    /// Covers only the active tier and each receipt's pause flag and CurPerCycle, so changes to the
    /// other fields leave ToJson returning the cached text until PrevSaveValid is cleared; e.g.
    /// tier 1 with receipts at 2 and at 3 paused gives "1;2;p3".
    /// </summary>
    string GetSaveState()
    {
        var state = new System.Text.StringBuilder();
        state.Append(ActiveTier);
        foreach (var pair in ReceiptsByTier)
            foreach (var receipt in pair.Value)
                state.Append(receipt.Paused ? ";p" : ";").Append(receipt.CurPerCycle);
        return state.ToString();
    }

    public string ToJson(JsonSerializer serializer)
    {
        string state = GetSaveState();
        if (PrevSaveValid && state == prevSaveState)
            return prevSave;
        var transactions = this;
        var stringWriter = new StringWriter();
        using (var writer = new JsonTextWriter(stringWriter))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("TransactionsInPort, Assembly-CSharp");
            writer.WritePropertyName("Id");
            writer.WriteValue(transactions.Id);
            writer.WritePropertyName("ActiveTier");
            writer.WriteValue(transactions.ActiveTier);
            writer.WritePropertyName("ReceiptsByTier");
            serializer.Serialize(writer, transactions.ReceiptsByTier);
            writer.WritePropertyName("ValuesByTier");
            serializer.Serialize(writer, transactions.ValuesByTier);
            writer.WritePropertyName("ValueGainedByTier");
            serializer.Serialize(writer, transactions.ValueGainedByTier);
            writer.WritePropertyName("TradeTimersByTier");
            serializer.Serialize(writer, transactions.TradeTimersByTier);
            writer.WritePropertyName("VisualSpacingByTier");
            serializer.Serialize(writer, transactions.VisualSpacingByTier);
            writer.WritePropertyName("BuyoutValueByTier");
            serializer.Serialize(writer, transactions.BuyoutValueByTier);
            writer.WritePropertyName("BuyoutItemsValuePer100ByTier");
            serializer.Serialize(writer, transactions.BuyoutItemsValuePer100ByTier);
            writer.WriteEndObject();
        }
        prevSave = stringWriter.ToString();
        prevSaveState = state;
        PrevSaveValid = true;
        return prevSave;
    }
}
