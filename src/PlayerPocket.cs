/*
 * Holds the player's own inventory, which takes any amount: GetReceivableCount reports
 * int.MaxValue and the two-argument CanReceive returns true. Other pockets push stock here through
 * AddItems, and RemoveLowestItems pays out from the lowest qualities at or above a floor. Until
 * the tutorial is done, adding an item records its type in BackpackLog, and AddItems also tries to
 * complete the current objective. ToJson saves only the counts and the total, not limits.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class PlayerPocket : MultiTypePocket
{
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid) return prevSave;
        PlayerPocket pocket = this;

        System.IO.StringWriter storageJson = new System.IO.StringWriter();

        JsonTextWriter writer = new JsonTextWriter(storageJson);

        writer.WriteStartObject();

        writer.WritePropertyName("$type");
        writer.WriteValue("PlayerPocket, Assembly-CSharp");

        if (pocket.TotalCount > 0)
        {
            writer.WritePropertyName("TotalCount");
            writer.WriteValue(pocket.TotalCount);
        }

        writer.WritePropertyName("ItemsDict");
        serializer.Serialize(writer, pocket.ItemsDict);

        writer.WriteEndObject();
        
        prevSave = storageJson.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    /// <summary>
    /// The tutorial log is written even for types this pocket does not track. After that, unknown
    /// types are ignored and the objective is not checked.
    /// </summary>
    public override void AddItems(string itemId, int quality, int count = 1, bool invoke = true)
    {
        if (!ActiveComponent.Model.CurrentData.TutorialDone)
            ActiveComponent.Model.CurrentData.BackpackLog.TryAdd(itemId);

        if (!ItemsDict.ContainsKey(itemId))
            return;

        if (!ActiveComponent.Model.CurrentData.TutorialDone)
            Logic.TryDoneObjective(ActiveComponent.Model.CurrentData.CurrentObjective);

        PrevSaveValid = false;
        
        ItemsDict[itemId][quality] += count;
        TotalCount += count;

        if (invoke) PocketUpdated = true;
    }

    public override int GetReceivableCount(string itemType, int itemQuality)
    {
        return int.MaxValue;
    }

    private string keyCheck = string.Empty;
    /// <summary>
    /// Walks up from atLeastQuality until count units are gone. With counts [0,2,5], a floor of 1
    /// and a count of 4, it takes 2 from quality 1 and 2 from quality 2. If there are too few, it
    /// removes what exists. The type must be present.
    /// </summary>
    public void RemoveLowestItems(string itemType, int atLeastQuality, int count, bool invoke = true)
    {
        PrevSaveValid = false;
        
        var remainingCount = count;
        for (int i = atLeastQuality; i < ItemsDict[itemType].Count; i++)
        {
            var removed = Mathf.Min(ItemsDict[itemType][i], remainingCount);
            remainingCount -= removed;
            RemoveItems(itemType, i, removed, false);
            if (remainingCount == 0)
                break;
        }

        if (invoke) PocketUpdated = true;
    }

    public override bool IsEmpty()
    {
        return TotalCount == 0;
    }

    /// <summary>
    /// Only non-zero counts for qualities 0 to 2 are included, keyed by Logic.ItemKeyFromQuality.
    /// </summary>
    public override Dictionary<string, int> GetItemCountWithKeys()
    {
        var result = new Dictionary<string, int>();
        foreach (var pair in ItemsDict)
        {
            for (int i = 0; i < 3; i++)
            {
                if (Count(pair.Key, i) != 0)
                {
                    keyCheck = Logic.ItemKeyFromQuality(pair.Key, i);
                    result.Add(keyCheck, Count(pair.Key, i));
                }
            }
        }

        return result;
    }
    
    public override bool CanReceive(string itemType, int itemQuality)
    {
        return true;
    }

    /// <summary>
    /// Counts are zeroed in place without being sent anywhere, and the types are kept.
    /// </summary>
    public override void Clear()
    {
        PrevSaveValid = false;
        
        foreach (var qualities in ItemsDict.Values)
        {
            for (int i = 0; i < qualities.Count; i++)
                qualities[i] = 0;
        }
        TotalCount = 0;
        PocketUpdated = true;
    }

    /// <summary>
    /// Both cat data and the plain "CAT" id are refused.
    /// </summary>
    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (item.IsCatData() || item.Id == "CAT")
        {
            return false;
        }
        
        if (!ActiveComponent.Model.CurrentData.TutorialDone)
            ActiveComponent.Model.CurrentData.BackpackLog.TryAdd(item.Id);
        
        AddItem(item.Id, item.Quality, invokeUpdateEvent);

        return true;
    }

    /// <summary>
    /// There is no guard here, so an unknown type throws KeyNotFoundException.
    /// </summary>
    public override int Count(string itemType, int quality)
    {
        return ItemsDict[itemType][quality];
    }

    /// <summary>
    /// Sums the counts from quality up to 2: counts [1,2,3] from quality 1 give 5.
    /// </summary>
    public int CountAtLeastQuality(string itemType, int quality = 0)
    {
        if (!ItemsDict.ContainsKey(itemType))
        {
            return 0;
        }
        
        var sum = 0;
        
        for (int i = quality; i < 3; i++)
        {
            sum += ItemsDict[itemType][i];
        }

        return sum;
    }
}
