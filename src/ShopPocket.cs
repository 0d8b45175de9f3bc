/*
 * Holds goods offered for sale, plus Customer, the cat currently at the shop. Capacity is per type
 * regardless of quality: limits are keyed by the bare type, and GetReceivableCount subtracts the
 * total across all qualities. GetLowestQuality prices a wanted order from the lowest qualities
 * upward, weighting quality i as i+1. RemoveHighestItems sells from the highest quality down,
 * registers each sale and returns the same kind of weighted sum. Adding cat data sets Customer
 * instead of adding stock.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class ShopPocket : MultiTypePocket
{
    public CatData Customer;
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid) return prevSave;
        ShopPocket pocket = this;

        System.IO.StringWriter storageJson = new System.IO.StringWriter();

        JsonTextWriter writer = new JsonTextWriter(storageJson);

        writer.WriteStartObject();

        writer.WritePropertyName("$type");
        writer.WriteValue("ShopPocket, Assembly-CSharp");

        if (pocket.TotalCount > 0)
        {
            writer.WritePropertyName("TotalCount");
            writer.WriteValue(pocket.TotalCount);
        }
        
        // Counts are saved only when a limit exists, so a pocket without limits saves no stock.
        if (SpecifiedLimits.Count != 0)
        {
            writer.WritePropertyName("SpecifiedLimits");
            serializer.Serialize(writer, pocket.SpecifiedLimits);

            writer.WritePropertyName("ItemsDict");
            serializer.Serialize(writer, pocket.ItemsDict);
        }


        if (Customer != null)
        {
            writer.WritePropertyName("Customer");
            serializer.Serialize(writer, pocket.Customer);
        }
        
        writer.WriteEndObject();
        prevSave = storageJson.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    /// <summary>
    /// Sums the counts of every quality of the type, and an unknown type gives 0.
    /// </summary>
    public int Count(string itemType)
    {
        if (!ItemsDict.ContainsKey(itemType))
        {
            return 0;
        }

        var count = 0;
        foreach (var i in ItemsDict[itemType].ToList())
        {
            count += i;
        }

        return count;
    }

    /// <summary>
    /// Returns the first quality with stock. An empty type also returns 0, so 0 alone does not
    /// prove stock exists.
    /// </summary>
    public int GetMinQuality(string itemType)
    {
        for (int i = 0; i < 3; i++)
        {
            if (ItemsDict[itemType][i] > 0)
            {
                return i;
            }
        }

        return 0;
    }
    
    public override int GetReceivableCount(string itemType, int itemQuality)
    {
        if (!SpecifiedLimits.ContainsKey(itemType))
            return 0;

        return SpecifiedLimits[itemType] - Count(itemType);
    }

    /// <summary>
    /// Offers the lowest quality in stock and leaves the stock unchanged.
    /// </summary>
    public ItemData PeekItem(string itemId)
    {
        if (ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return null;
        
        if (!ItemsDict.ContainsKey(itemId))
            return null;

        for (int i = 0; i < 3; i++)
        {
            if (ItemsDict[itemId][i] > 0)
                return new ItemData(itemId, i);
        }

        return null;
    }

    public override bool Remove(ItemData item, bool invoke = true)
    {
        // Cat data counts as removed, and Customer is left unchanged.
        if (item.IsCatData()) return true;


        PrevSaveValid = false;
        
        return Remove(item.Id, item.Quality, invoke);
    }

    /// <summary>
    /// The first value is the weighted sum and the second is the total quantity asked for. For
    /// {Ore: 3} with counts [1,4,0], this gives 1*1 + 2*2 = 5 and 3.
    /// </summary>
    public Pair<int, int> GetLowestQuality(Dictionary<string, int> desiredItems)
    {
        var result = 0;
        var countSum = 0;

        foreach (var pair in desiredItems)
        {
            result += GetSumLowestQuality(pair.Key, pair.Value);
            countSum += pair.Value;
        }

        return new Pair<int, int>(result, countSum);
    }
    /// <summary>
    /// Only reads counts, taking from the lowest quality upward. If stock runs short, the sum
    /// covers only what exists.
    /// </summary>
    public int GetSumLowestQuality(string itemType, int count)
    {
        var sum = 0;
        
        PrevSaveValid = false;
        
        var remainingCount = count;
        for (int i = 0; i < ItemsDict[itemType].Count; i++)
        {
            var removed = Mathf.Min(ItemsDict[itemType][i], remainingCount);
            remainingCount -= removed;
            sum += removed * (i + 1);
            if (remainingCount == 0)
                break;
        }

        return sum;
    }

    /// <summary>
    /// Sells from quality 2 down. With counts [2,0,3] and a count of 4, it sells 3 at quality 2 for
    /// 9 and 1 at quality 0 for 1, returning 10. Selling any quality 2 unit triggers the
    /// achievement.
    /// </summary>
    public int RemoveHighestItems(string itemType, int count, bool invoke = true)
    {
        var sum = 0;
        PrevSaveValid = false;
        
        var remainingCount = count;
        for (int i = ItemsDict[itemType].Count - 1; i >= 0; i--)
        {
            if (ItemsDict[itemType][i] != 0)
            {
                var removed = Mathf.Min(ItemsDict[itemType][i], remainingCount);

                if (i == 2 && removed > 0)
                {
                    Logic.UnlockAchievement("SELL_HIGH_QUALITY_ACH", false);
                }
                
                remainingCount -= removed;
                sum += removed * (i + 1);
                Logic.RegisterSoldItem(itemType, i, removed);
                RemoveItems(itemType, i, removed, false);

                if (remainingCount == 0)
                    break;
            }
        }

        if (invoke)
            PocketUpdated = true;
        return sum;
    }

    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (item.IsCatData())
        {
            Customer = item as CatData;
            PrevSaveValid = false;
            return true;
        }
        else
        {
            AddItem(item.Id, item.Quality, invokeUpdateEvent);
            return true;
        }
    }

    /// <summary>
    /// Returns the only quality that holds stock, or -1 when none or several do: [0,4,0] gives 1,
    /// and [1,4,0] gives -1.
    /// </summary>
    public int IsOnlyOneQuality(string type)
    {
        var foundQualityIndex = 0;
        var index = 0;
        var foundCount = 0;
        
        foreach (var quality in ItemsDict[type])
        {
            if (quality != 0)
            {
                foundCount++;
                foundQualityIndex = index;
            }

            index++;
        }

        if (foundCount > 1)
            return -1;
        
        if (foundCount == 0)
            return -1;
        
        return foundQualityIndex;
    }
}
