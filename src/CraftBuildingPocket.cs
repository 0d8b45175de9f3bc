/*
 * Keeps a crafting building's stock, with per-quality capacities and per-quality target amounts
 * built from the building's recipes. UpdateRecieptRequirements clears both tables and rebuilds
 * them from the recipes that are not paused. Every input and output item quality gets a capacity
 * of pocketSize and a target amount. CanReceive uses the targets to pick the highest quality, at
 * or below the offered one, that is still short, and then sums the free capacity from there down.
 * ToJson writes the state and reuses its cached string until a change clears PrevSaveValid.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class CraftBuildingPocket : MultiTypePocket
{
    /// <summary>
    /// With no recipes there are no limits, so GetReceivableCount returns 0 for every item until
    /// UpdateRecieptRequirements runs.
    /// </summary>
    public CraftBuildingPocket() { }

    /// <summary>
    /// Returns the cached string while PrevSaveValid holds, so every state change has to clear that
    /// flag or the saved JSON goes stale.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid) return prevSave;
        CraftBuildingPocket pocket = this;

        System.IO.StringWriter storageJson = new System.IO.StringWriter();

        JsonTextWriter writer = new JsonTextWriter(storageJson);

        writer.WriteStartObject();

        writer.WritePropertyName("$type");
        writer.WriteValue("CraftBuildingPocket, Assembly-CSharp");

        // TotalCount is left out when it is zero, so an empty pocket saves no count property.
        if (pocket.TotalCount > 0)
        {
            writer.WritePropertyName("TotalCount");
            writer.WriteValue(pocket.TotalCount);
        }

        writer.WritePropertyName("ItemsDict");
        serializer.Serialize(writer, pocket.ItemsDict);

        // Limits and recipe targets are written only when some limit exists, so a pocket with no
        // active recipes saves just its counts.
        if (SpecifiedLimits.Count > 0)
        {
            writer.WritePropertyName("SpecifiedLimits");
            serializer.Serialize(writer, pocket.SpecifiedLimits);

            writer.WritePropertyName("receiptRequirements");
            serializer.Serialize(writer, pocket.receiptRequirements);
        }

        writer.WriteEndObject();
        
        prevSave = storageJson.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    /// <summary>
    /// The tables are built at once, so the pocket is usable as soon as it is constructed.
    /// </summary>
    public CraftBuildingPocket(List<Receipt> receipts, int pocketSize = 0)
    {
        PrevSaveValid = false;
        UpdateRecieptRequirements(receipts, pocketSize);
    }
    
    
    /// <summary>
    /// Holds the last free-space figure computed by CanReceiveWithoutDowngrade.
    /// </summary>
    int canReceiveCountCanReceiveWithoutDowngrade;
    /// <summary>
    /// Scratch key that is reused by GetReceivableCountWithoutDowngrade.
    /// </summary>
    private string checkKey = string.Empty;
    /// <summary>
    /// Both tables are cleared first, but ItemsDict keeps its counts, because SetSpecifiedLimit
    /// only creates a count list for a type that has none.
    /// </summary>
    public void UpdateRecieptRequirements(List<Receipt> receipts, int pocketSize = 0)
    {
        PrevSaveValid = false;
        SpecifiedLimits.Clear();
        receiptRequirements.Clear();
        #region Set recipe requirements

        // A null list leaves both tables empty, so the pocket accepts nothing.
        if (receipts != null)
        {
            foreach (var receipt in receipts)
            {
                // Paused recipes add no limits and no targets.
                if (receipt != null && receipt.Paused == false)
                {
                    if (receipt.Input != null)
                    {
                        foreach (var inputs in receipt.Input)
                        {
                            if (Logic.IsItem(inputs.Key))
                            {
                                // The target key joins type, underscore and quality, so type
                                // "Wood" at quality 1 gives "Wood_1".
                                var reqItemName = inputs.Key + "_"  + receipt.InputQuality[inputs.Key].ToString();
                                SetSpecifiedLimit(inputs.Key, receipt.InputQuality[inputs.Key], pocketSize);
                                if (!receiptRequirements.ContainsKey(reqItemName))
                                {
                                    // The target is three times the recipe's input amount, so an
                                    // input of 2 gives 6.
                                    receiptRequirements.Add(reqItemName, inputs.Value * 3);
                                }
                                else
                                {
                                    // When several recipes need the same item and quality, the
                                    // largest target wins: inputs of 2 and 5 give max(6, 15) = 15.
                                    receiptRequirements[reqItemName] = Mathf.Max(receiptRequirements[reqItemName], inputs.Value * 3);
                                }
                            }
                        }
                    }

                    if (receipt.Output != null)
                    {
                        foreach (var result in receipt.Output)
                        {
                            if (Logic.IsItem(result.Key))
                            {
                                var reqItemName = result.Key + "_" + receipt.OutputQuality[result.Key];
                                SetSpecifiedLimit(result.Key, receipt.OutputQuality[result.Key], pocketSize);
                                if (!receiptRequirements.ContainsKey(reqItemName))
                                {
                                    // An output targets the whole pocketSize.
                                    receiptRequirements.Add(reqItemName, pocketSize);
                                }
                                else
                                {
                                    // An output met after an input with the same key replaces the
                                    // tripled input amount with pocketSize, so the result depends
                                    // on recipe order.
                                    receiptRequirements[reqItemName] = pocketSize;
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
    
    /// <summary>
    /// Unless ignoreSource is set, the pocket refuses while it is the active drag source holding an
    /// item type, so a drag cannot drop back into its own source. Otherwise count is compared with
    /// the free space at exactly this quality.
    /// </summary>
    public bool CanReceiveWithoutDowngrade(string itemType, int quality, int count, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (!ignoreSource && ActiveComponent.Controller.DragNDropController.SourceInited &&
            ActiveComponent.Controller.DragNDropController.Source == this &&
            ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return false;
        
        canReceiveCountCanReceiveWithoutDowngrade = GetReceivableCountWithoutDowngrade(itemType, quality);

        return count <= canReceiveCountCanReceiveWithoutDowngrade;
    }

    public int GetReceivableCountWithoutDowngrade(string itemType, int itemQuality)
    {
        checkKey = Logic.ItemKeyFromQuality(itemType, itemQuality);

        if (!SpecifiedLimits.ContainsKey(checkKey))
            return 0;

        // A limit for the key implies a count list for the type when the limit came from
        // SetSpecifiedLimit, which creates both together.
        var currentAmount = ItemsDict[itemType][itemQuality];

        // The result is negative when the stored count is above the limit.
        return SpecifiedLimits[checkKey] - currentAmount;
    }

    /// <summary>
    /// Without manualSet, the item is taken only if some quality from the offered one down to 0 is
    /// below its recipe target. Capacity is then measured from that quality down. Example: quality
    /// 2 is offered, its target is met, and quality 1 holds 3 of 6. The downgrade level is then 1,
    /// and count is compared with the free space at qualities 1 and 0.
    /// </summary>
    public override bool CanReceive(string itemType, int quality, int count, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (!ignoreSource && ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == this && ActiveComponent.Controller.DragNDropController.GetItemType().Length > 0)
            return false;

        var downgradeAmount = quality;

        // manualSet skips the target check and measures space from the offered quality down.
        if (!manualSet)
        {
            var needsDowngrade = false;

            for (int i = quality; i >= 0; i--)
            {
                var key = Logic.ItemKeyFromQuality(itemType, i);

                if (receiptRequirements.ContainsKey(key) && ItemsDict[itemType][i] <
                    receiptRequirements[key])
                {
                    needsDowngrade = true;
                    downgradeAmount = i;
                    break;
                }
            }

            // If every quality has met its target, the item is refused even when capacity is free.
            if (!needsDowngrade)
                return false;
        }

        var receivable = GetReceivableCount(itemType, downgradeAmount);
        return count <= receivable;
    }

    /// <summary>
    /// Adds up the free space of each quality, from itemQuality down to 0, that has a limit. For
    /// quality 2, with limit 10 holding 4 at quality 1 and limit 10 holding 10 at quality 0, the
    /// result is 6 + 0 = 6.
    /// </summary>
    public override int GetReceivableCount(string itemType, int itemQuality)//how many items can be received into this pocket
    {
        var receivable = 0;
        for (int i = itemQuality; i >= 0; i--)
        {
            var key = Logic.ItemKeyFromQuality(itemType, i);

            if (SpecifiedLimits.ContainsKey(key))
                receivable += SpecifiedLimits[key] - ItemsDict[itemType][i];
        }

        return receivable;
    }

    /// <summary>
    /// Cat data is rejected. Any other item is passed to AddItem here without a capacity check.
    /// </summary>
    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        if (item.IsCatData())
        {
            return false;
        }

        AddItem(item.Id, item.Quality, invokeUpdateEvent);

        return true;
    }
    
    /// <summary>
    /// Stores exactly one unit, in the highest quality at or below the item's that still has room.
    /// If no quality has room, nothing is stored, but PocketUpdated is still raised.
    /// </summary>
    public override void AddItemWithDownGrade(ItemData item)
    {
        if (item.IsCatData())
        {
            return;
        }

        PrevSaveValid = false;

        for (int i = item.Quality; i >= 0; i--)
        {
            var key = Logic.ItemKeyFromQuality(item.Id, i);

            if (SpecifiedLimits.ContainsKey(key) && SpecifiedLimits[key] > ItemsDict[item.Id][i])
            {
                ItemsDict[item.Id][i]++;
                TotalCount++;
                break;
            }
        }
        
        PocketUpdated = true;
        
    }
    
    /// <summary>
    /// quality defaults to 0, and an unknown type counts as 0.
    /// </summary>
    public override int Count(string itemType,  int quality = 0)
    {
        if (!ItemsDict.ContainsKey(itemType))
        {
            return 0;
        }
        
        return ItemsDict[itemType][quality];
    }
}
