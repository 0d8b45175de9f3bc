/*
 * Scores the territories of a generated map and can roll a buyable template for each, keeps the
 * per-tick factory statistics and cat-tier spawn chances up to date, and manages pooled scene
 * objects. CalculateTerriotiresValue walks the territory id grid once to collect per-id tallies,
 * then turns them into floored scores, connection counts and, when a key is given, cloned
 * TerritoryBuyTemplate instances. StatsTick drains the per-tick crafted, sold, imported, exported
 * and used logs into Model.CurrentData.FactoryStats through AddFactoryStat, and then shifts every
 * rolling window by one slot. The hybrid and building pool methods share the static hybridsPool
 * and buildingsPool lists, and the hybrid cells they hand out are stored in
 * Map.MapLayers[z].Hybrids.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class Logic : ActiveComponent
{
    /// <summary>
    /// Returns the floored score per territory id as First, and, only when generateBuyoutKey is
    /// non-empty, the rolled templates as Second and the connection counts as Third. All three
    /// lists are indexed by territory id, and id 0 marks cells that belong to no territory. Only
    /// layer 0 of map and prefixConvert is read, and layers 0 and 1 of resources. Every id in the
    /// grid must also index those layers at the same i,j.
    /// </summary>
    public static Triple<List<int>, List<TerritoryBuyTemplate>, List<int>> CalculateTerriotiresValue(List<string[,]> map, List<string[,]> prefixConvert,List<string[,]> resources, int[,] terriotires, string generateBuyoutKey = "")
    {
        // Per-id tallies. Each list gets maxId+1 entries, so a cell's id can be used directly as
        // the index.
        List<float> totalTiles = new List<float>();
        List<int> connectionsCount = new List<int>();
        List<bool> hasBorder = new List<bool>();
        List<bool> hasWaterBorder = new List<bool>();
        List<float> isSolid = new List<float>();
        List<float> isWater = new List<float>();
        List<float> isDesert = new List<float>();
        List<float> isArctic = new List<float>();
        List<float> hasCotton = new List<float>();
        List<float> hasMetal = new List<float>();
        List<float> hasTrees = new List<float>();
        // The highest id sets the list length. Ids are assumed to be non-negative, because a
        // negative id would fail as an index.
        int maxId = 0;
        for (int i = 0; i < terriotires.GetLength(0); i++)
        {
            for (int j = 0; j < terriotires.GetLength(1); j++)
            {
                maxId = Mathf.Max(maxId, terriotires[i, j]);
            }
        }
        // Four-neighbour offsets used for the border test. Diagonal cells are not checked.
        List<Vector3Int> points = new List<Vector3Int>();
        points.Add(Vector3Int.left);
        points.Add(Vector3Int.right);
        points.Add(Vector3Int.up);
        points.Add(Vector3Int.down);

        for (int i = 0; i <= maxId; i++)
        {
            totalTiles.Add(0);
            hasWaterBorder.Add(false);
            hasBorder.Add(false);
            // Connection count starts at 1. Touching the grid edge adds one, and touching an id-0
            // cell removes one, so the final value is 0, 1 or 2.
            connectionsCount.Add(1);
            isSolid.Add(0f);
            isWater.Add(0f);
            isDesert.Add(0f);
            isArctic.Add(0f);
            hasCotton.Add(0f);
            hasTrees.Add(0f);
            hasMetal.Add(0f);
        }
        int x = terriotires.GetLength(0);
        int y = terriotires.GetLength(1);
        for (int i = 0; i < x; i++)
        {
            for (int j = 0; j < y; j++)
            {
                
                // Score per cell: +1 for any tile, another +1 with a non-empty prefix, -2 when
                // impassable, +0.2 when rich, -0.3 for ocean, +0.1 per resource layer, and +2 more
                // for a vein. For example, a plain tile with one vein resource gives 1 + 0.1 + 2 =
                // 3.1.
                if (terriotires[i,j] != 0)
                {
                    isSolid[terriotires[i, j]]++;
                    totalTiles[terriotires[i, j]]++;
                    // A prefix counts as arctic when it contains ARCTIC. Any other non-empty
                    // prefix counts as desert.
                    if (!string.IsNullOrEmpty(prefixConvert[0][i, j]))
                    {
                        isSolid[terriotires[i, j]]++;
                        if (prefixConvert[0][i, j].Contains("ARCTIC"))
                            isArctic[terriotires[i, j]]++;
                        else
                            isDesert[terriotires[i, j]]++;
                    }
                    if (map[0][i, j].Contains("IMPASSABLE"))
                    {
                        isSolid[terriotires[i, j]] -= 2;
                    }
                    if (map[0][i, j].Contains("RICH"))
                    {
                        isSolid[terriotires[i, j]] += 0.2f;
                    }
                    if(map[0][i, j].Contains("OCEAN"))
                    {
                        isWater[terriotires[i, j]]++;
                        isSolid[terriotires[i, j]] -= 0.3f;
                    }
                    // Resources are optional. With null, the cotton, metal and tree tallies stay
                    // at zero, so the three resource flags passed to InitAsRandom are all false.
                    if (resources!=null)
                        for (int k = 0; k < 2; k++)
                        {
                            if(!string.IsNullOrEmpty(resources[k][i,j]))
                            {
                                if(resources[k][i,j].Contains("COTTON"))
                                {
                                    hasCotton[terriotires[i, j]]++;
                                }
                                isSolid[terriotires[i, j]] += 0.1f;
                                if(resources[k][i,j].Contains("VEIN"))
                                {
                                    isSolid[terriotires[i, j]] += 2;
                                    hasMetal[terriotires[i, j]]+=2;
                                }
                                else if(resources[k][i,j].Contains("COPPER") || resources[k][i,j].Contains("METAL") || resources[k][i,j].Contains("GOLD"))
                                {
                                    hasMetal[terriotires[i, j]] += 1;
                                }
                                else if(resources[k][i,j]=="FIR_TREE" || resources[k][i,j]=="TREE" || resources[k][i,j]=="APPLE_TREE")
                                {
                                    hasTrees[terriotires[i, j]] += 1;
                                }
                            }
                        }
                    // A neighbour outside the grid sets the edge flag, and an in-grid neighbour
                    // with id 0 sets the other flag. A cell can set both.
                    bool oceanBorder = false;
                    bool desertBorder = false;
                    foreach (var point in points)
                    {
                        Vector3Int pos = point + new Vector3Int(i, j, 0);
                        if (pos.x == -1 || pos.y == -1 || pos.x == x || pos.y == y)
                            oceanBorder = true;
                        else if (terriotires[pos.x, pos.y] == 0)
                            desertBorder = true;
                    }
                    // The flags are OR-ed across all cells, so one qualifying cell marks the whole
                    // territory.
                    hasBorder[terriotires[i,j]] = hasBorder[terriotires[i,j]] || oceanBorder;
                    hasWaterBorder[terriotires[i,j]] = hasWaterBorder[terriotires[i,j]] || desertBorder;
                }
            }
        }

        // The divisor for territories that touch id 0 is drawn from a generator seeded with the
        // key's hash. Ids are visited in ascending order, so the draws follow the same order on
        // every call.
        var random = new System.Random(generateBuyoutKey.GetStableHashCode());
        for (int k = 0; k <= maxId; k++)
        {
            // Final score = raw × 0.8, then × 1.5 if the territory touches the grid edge, then ÷
            // (3.2 + a random value in [0,1)) if it touches id 0. For example, 10 raw points on
            // the edge and touching nothing else gives 10 × 0.8 × 1.5 = 12.
            isSolid[k] *= 0.8f;
            if (hasBorder[k])
            {
                isSolid[k] *= 1.5f;
                connectionsCount[k]++;
            }
            if (hasWaterBorder[k])
            {
                isSolid[k] /= 3.2f + (float)random.NextDouble();
                connectionsCount[k]--;
            }
        }
        // Id 0 is the empty area and always gets zero connections. Its score entry is still
        // computed and returned.
        connectionsCount[0] = 0;
        List<int> result = new List<int>();
        // FloorToInt rounds toward negative infinity, so a raw score of -1.3 becomes -2.
        foreach (var item in isSolid)
        {
            result.Add(Mathf.FloorToInt(item));
        }
        Triple<List<int>, List<TerritoryBuyTemplate>, List<int>> triple = new Triple<List<int>, List<TerritoryBuyTemplate>, List<int>>();
        triple.First = result;
        triple.Second = null;
        triple.Third = null;

        // Only a keyed call rolls templates, which means unkeyed callers get null for Second and
        // Third.
        if (!string.IsNullOrEmpty(generateBuyoutKey))
        {
            List<TerritoryBuyTemplate> defaults = new List<TerritoryBuyTemplate>();
            // The template picker is seeded from a fixed string rather than from the key. The same
            // set of connection counts therefore draws the same sequence of picks.
            System.Random r = new System.Random("TERRITORIES".GetStableHashCode());

            List<TerritoryBuyTemplate> bTerriotires = new List<TerritoryBuyTemplate>();
            bTerriotires.Add(null);
            for (int k = 1; k <= maxId; k++)
            {
                List<TerritoryBuyTemplate> localDrops = new List<TerritoryBuyTemplate>();
                // Builds a weighted pool: each visible template whose TiersAvialable contains the
                // connection count as text is added Freq times. For example, a template with Freq
                // 3 is three times as likely as one with Freq 1.
                foreach (TerritoryBuyTemplate prefab in StaticData.Territories)
                {
                    if (((TerritoryBuyTemplate)prefab).Hidden)
                        continue;
                    if (((TerritoryBuyTemplate)prefab).TiersAvialable.Contains("" + connectionsCount[k]))
                        for (int i = 0; i < ((TerritoryBuyTemplate)prefab).Freq; i++)
                            localDrops.Add((TerritoryBuyTemplate)prefab);
                }
                // At least one visible template must list every connection count that occurs;
                // otherwise localDrops is empty and the modulo divides by zero.
                int index = r.Next() % localDrops.Count;
                TerritoryBuyTemplate original = localDrops[index];
                TerritoryBuyTemplate territory = Clone(original);
                territory.TerritoryId = k;
                bTerriotires.Add(territory);

                // Each flag needs a share above its threshold: water, desert and arctic over 75%
                // of tiles, cotton over 10%, metal over 5%, trees over 6%. A resource flag also
                // needs that resource to strictly outnumber the other two. An id with no tiles
                // yields 0/0 = NaN, so every flag is false for it.
                territory.InitAsRandom(
                    connectionsCount[k] == 2,
                    (isWater[k]/totalTiles[k]) > 0.75f,
                    (isDesert[k] / totalTiles[k]) > 0.75f,
                    (isArctic[k] / totalTiles[k]) > 0.75f,
                    hasCotton[k] / totalTiles[k] > 0.1f && hasCotton[k] > hasMetal[k] && hasCotton[k] > hasTrees[k],
                    hasMetal[k] / totalTiles[k] > 0.05f && hasMetal[k] > hasCotton[k] && hasMetal[k] > hasTrees[k],
                    hasTrees[k] / totalTiles[k] > 0.06f && hasTrees[k] > hasMetal[k] && hasTrees[k] > hasCotton[k]
                    );
                // Only territories with two connections (edge, no id-0 contact) can receive the
                // extra ML capacity below.
                if (connectionsCount[k] > 1)
                    defaults.Add(territory);
            }

            triple.Second = bTerriotires;
            triple.Third = connectionsCount;

            //add 5 extra slots
            for (int i = 0; i < 5; i++)
            {
                // Index 0 of Second holds the null placeholder. A pick that lands on it adds
                // nothing, so up to five slots are granted.
                var territory = triple.Second.GetRandomItem();
                if (territory != null)
                    territory.ExtraDormitorySlot++;
            }
            // After shuffling, walks the two-connection territories in order and gives
            // AddMaxMLCapacity to the first two that got no dormitory slot. The loop stops early
            // when the list runs out.
            defaults.Shuffle();
            int counter = 2;
            int defaultsCounter = -1;
            while (counter > 0)
            {
                defaultsCounter++;
                if (defaultsCounter == defaults.Count)
                    break;
                var current = defaults[defaultsCounter];
                if (current != null && current.ExtraDormitorySlot <= 0)
                {
                    current.AddMaxMLCapacity++;
                    counter--;
                }
            }
        }
        return triple;
    }
    /// <summary>
    /// Adds value to the newest slot of the named stat, which is the current tick's bucket. Calls
    /// within one tick accumulate, for example 2 + 3 → 5. Nothing is recorded in the editor.
    /// </summary>
    public static void AddFactoryStat(string key, float value)
    {
        if (Model.IsEditor)
            return;

        // A new key gets a zero-filled window of FactoryStatsTicks entries so that it lines up
        // with the existing stats.
        if (!Model.CurrentData.FactoryStats.ContainsKey(key))
        {
            var data = new List<float>();
            for (int i = 0; i < StaticData.Settings.FactoryStatsTicks; i++)
            {
                data.Add(0);

            }
            Model.CurrentData.FactoryStats.Add(key, data);
            Model.OnFactoryStatsChanged.Invoke();
            // A newly created stat can satisfy objectives. Each completed objective advances to
            // the next one, and the loop runs until an objective is not done.
            while (TryDoneObjective(Model.CurrentData.CurrentObjective))
                TrySetCurrentObjective();
        }
        // The last index is the bucket that StatsTick shifts out of the newest position at the end
        // of each tick.
        Model.CurrentData.FactoryStats[key][StaticData.Settings.FactoryStatsTicks - 1] += (float)value;
    }
    /// <summary>
    /// Runs once per tick. Every stat for the tick must be written before the FactoryStats shift
    /// further down; otherwise the values land in the next tick's bucket. Does nothing until a
    /// model with current data exists.
    /// </summary>
    public static void StatsTick()
    {
        if (Model == null)
            return;
        if (Model.CurrentData == null)
            return;
        // Recomputed every tick from FullMoney. A value over 10000 sets the flag and a lower value
        // clears it.
        Model.CurrentData.WasBigMoney = (Model.CurrentData.FullMoney > 10000);
        // The loop enumerates the value returned by Clone and writes zeroed lists back into the
        // live log under the same keys.
        Dictionary<string, List<int>> itemCraftedClone = Clone(Model.CurrentTickCraftedLog);


        int allItemsCraftedInThisTick = 0;
        float allItemsQualityInThisTick = 0;
        foreach (var item in itemCraftedClone)
        {
            int itemAmountCrafted = 0;
            float itemQuality = 0;
            int i = 1;
            // Position i in the list is quality level i starting at 1, so the weighted sum divided
            // by the count gives the average quality. For example, {2,0,1} gives 3 items and (1·2
            // + 3·1)/3 ≈ 1.67.
            foreach (var entry in item.Value)
            {
                itemAmountCrafted += entry;
                itemQuality += i * entry;
                i++;
            }
            if (itemAmountCrafted != 0)
            {
                allItemsQualityInThisTick += itemQuality;
                allItemsCraftedInThisTick += itemAmountCrafted;
                itemQuality /= itemAmountCrafted;
                AddFactoryStat("ITEMS_CRAFTED", itemAmountCrafted);
                AddFactoryStat(item.Key + "_CRAFTED", itemAmountCrafted);
                AddFactoryStat(item.Key + "_QUALITY", itemQuality);
                AddFactoryStat("ITEMS_TOTAL_CREATED", itemAmountCrafted);
                AddFactoryStat(item.Key + "_TOTALCREATED", itemAmountCrafted);
                // When TryAdd reports true, the item counts as crafted for the first time: the
                // first-craft event fires, and a video card also unlocks its achievement.
                if (Model.CurrentData.CraftedLog.TryAdd(item.Key))
                {
                    if (item.Key == "VIDEO_CARD")
                        UnlockAchievement("PRODUCE_VIDEOCARD", false);

                    Model.OnFirstTimeCrafted.Invoke(item.Key);
                }
                foreach (var quest in Model.CurrentData.Quests)
                {
                    if (quest.Key == item.Key)
                        quest.Inc(itemAmountCrafted);
                }
                // Resets to three zeros, which assumes exactly three quality levels per item.
                Model.CurrentTickCraftedLog[item.Key] = new List<int>() { 0, 0, 0 };
            }
        }
        // Overall crafted quality is weighted by item count across all items. A tick with nothing
        // crafted records 0 rather than skipping.
        if (allItemsCraftedInThisTick != 0)
            AddFactoryStat("QUALITY_CRAFTED", allItemsQualityInThisTick / allItemsCraftedInThisTick);
        else
            AddFactoryStat("QUALITY_CRAFTED", 0);

        //SOLD QUALITY
        Dictionary<string, List<int>> itemSoldClone = Clone(Model.CurrentTickSoldLog);
        int allItemsSoldInThisTick = 0;
        float allItemsSoldQualityInThisTick = 0;
        foreach (var item in itemSoldClone)
        {
            int itemAmountSold = 0;
            float itemQuality = 0;
            int i = 1;
            // Same quality averaging as the crafted pass, applied to the sold log.
            foreach (var entry in item.Value)
            {
                itemAmountSold += entry;
                itemQuality += i * entry;
                i++;
            }
            if (itemAmountSold != 0)
            {
                allItemsSoldQualityInThisTick += itemQuality;
                allItemsSoldInThisTick += itemAmountSold;
                itemQuality /= itemAmountSold;
                AddFactoryStat(item.Key + "_SOLDQUALITY", itemQuality);
                Model.CurrentTickSoldLog[item.Key] = new List<int>() { 0, 0, 0 };
            }
        }
        // Overall sold quality is weighted by count, and a tick with no sales records 0.
        if (allItemsSoldInThisTick != 0)
            AddFactoryStat("QUALITY_SOLD", allItemsSoldQualityInThisTick / allItemsSoldInThisTick);
        else
            AddFactoryStat("QUALITY_SOLD", 0);

        //IMPORT/EXPORT
        Dictionary<string, int> itemImportClone = Clone(Model.CurrentTickImportedLog);
        // Imported items also count toward the TOTAL_CREATED stats, so the not-used figures below
        // cover both crafted and imported items.
        foreach (var item in itemImportClone)
        {
            int itemAmountImported = 0;
            itemAmountImported += item.Value;
            if (itemAmountImported != 0)
            {
                AddFactoryStat("ITEMS_IMPORTED", itemAmountImported);
                AddFactoryStat(item.Key + "_IMPORTED", itemAmountImported);
                AddFactoryStat("ITEMS_TOTAL_CREATED", itemAmountImported);
                AddFactoryStat(item.Key + "_TOTALCREATED", itemAmountImported);
                Model.CurrentTickImportedLog[item.Key] = 0;
            }
        }
        // Exports only feed the export stats and do not reduce TOTAL_CREATED.
        Dictionary<string, int> itemExportClone = Clone(Model.CurrentTickExportedLog);
        foreach (var item in itemExportClone)
        {
            int itemAmountexported = 0;
            itemAmountexported += item.Value;
            if (itemAmountexported != 0)
            {
                AddFactoryStat("ITEMS_EXPORTED", itemAmountexported);
                AddFactoryStat(item.Key + "_EXPORTED", itemAmountexported);
                Model.CurrentTickExportedLog[item.Key] = 0;
            }
        }
        //USED IN CRAFT etc...
        Dictionary<string, int> itemUsedClone = Clone(Model.CurrentTickUsedInCraftedLog);
        // Not-used = this tick's total created minus used. A zero entry still records the full
        // created amount as not used. The stat is skipped when the item was never created.
        foreach (var item in itemUsedClone)
        {
            //edge case
            if (item.Value == 0)
            {
                if (Model.CurrentData.FactoryStats.ContainsKey(item.Key + "_TOTALCREATED"))
                    AddFactoryStat(item.Key + "_NOTUSEDINCRAFTING", Model.CurrentData.FactoryStats[item.Key + "_TOTALCREATED"][StaticData.Settings.FactoryStatsTicks - 1]);
                continue;
            }
            AddFactoryStat("ITEMS_USED_IN_CRAFTING", item.Value);
            AddFactoryStat(item.Key + "_USEDINCRAFTING", item.Value);
            // Reads the current bucket, which already holds this tick's created count because the
            // crafted and import passes ran first. A result can be negative when usage exceeds
            // what was created this tick.
            if (Model.CurrentData.FactoryStats.ContainsKey(item.Key + "_TOTALCREATED"))
                AddFactoryStat(item.Key + "_NOTUSEDINCRAFTING", Model.CurrentData.FactoryStats[item.Key + "_TOTALCREATED"][StaticData.Settings.FactoryStatsTicks - 1] - item.Value);
            Model.CurrentTickUsedInCraftedLog[item.Key] = 0;
        }
        // Needs both stats to exist. Until something has been used in crafting, no overall
        // not-used value is written.
        if (Model.CurrentData.FactoryStats.ContainsKey("ITEMS_TOTAL_CREATED") && Model.CurrentData.FactoryStats.ContainsKey("ITEMS_USED_IN_CRAFTING"))
            AddFactoryStat("ITEMS_NOT_USED_IN_CRAFTING", Model.CurrentData.FactoryStats["ITEMS_TOTAL_CREATED"][StaticData.Settings.FactoryStatsTicks - 1] - Model.CurrentData.FactoryStats["ITEMS_USED_IN_CRAFTING"][StaticData.Settings.FactoryStatsTicks - 1]);

        // The newest hype entry is recorded as a percentage. The window then drops its oldest
        // entry and appends 0, so its length stays fixed.
        AddFactoryStat("HYPE", 100f * Model.CurrentData.RecentHype.LastItem());
        Model.CurrentData.RecentHype.RemoveAt(0);
        Model.CurrentData.RecentHype.Add(0f);



        // Shifts every stat window by one slot. The newest slot becomes a fresh zero bucket for
        // the next tick, and the oldest value is discarded.
        foreach (var item in Model.CurrentData.FactoryStats)
        {
            item.Value.RemoveAt(0);
            item.Value.Add(0);
        }

        //WILL SHIFT ITS VALUES EVERY MINUTE FOR EVERY CATLEVEL
        if (Model.CurrentData.Tick % 60 == 0)
        {
            // Every 60 ticks, drops the oldest satisfaction sample per tier but always keeps at
            // least one. This applies only to cats that have observation data.
            foreach (var item in Model.CurrentData.CatSatisfactionByTier)
            {
                if (Model.CurrentData.ObservedCatsAndRequestsByTier.ContainsKey(item.Key))
                    foreach (var tier in item.Value)
                    {
                        if (tier.Value.Count > 1)
                            tier.Value.RemoveAt(0);
                    }
            }

        }
        //WILL CHECK EVERY FRAME TO ADD OR TO REMOVE
        foreach (var item in Model.CurrentData.CatSatisfactionByTier)
        {
            if (Model.CurrentData.ObservedCatsAndRequestsByTier.ContainsKey(item.Key))
            {
                // newCanSpawn is the product of the tier averages seen so far. A locked tier
                // forces both it and that tier's chance to 0. After the loop, the upgrade chance
                // copies the chance of tier Count-1 when the product is above 0.01, and is 0
                // otherwise.
                float newCanSpawn = 1;
                foreach (var tier in item.Value)
                {
                    if (!Model.CurrentData.CatTierAvialabale[item.Key][tier.Key])
                    {
                        newCanSpawn = 0;
                        Model.CurrentData.ChanceToAddTierForCat[item.Key][tier.Key] = 0;
                        continue;
                    }
                    //slight spam
                    while (tier.Value.Count > 100)
                    {
                        // Caps the sample history at 100 entries by dropping the oldest.
                        tier.Value.RemoveAt(0);
                    }
                    float avg = 0;
                    // An empty history leaves avg at 0. Infinity becomes 1 and NaN becomes 0 so
                    // that later products stay finite.
                    if (tier.Value.Count > 0)
                    {
                        foreach (var entry in tier.Value)
                        {
                            avg += entry;
                        }
                        avg /= tier.Value.Count;
                    }
                    if (float.IsInfinity(avg))
                        avg = 1;
                    else if (float.IsNaN(avg))
                        avg = 0;
                    
                    //we want even this to be a factor, it will wear off slowly anyway
                    newCanSpawn *= avg;
                    // Higher tiers are scaled by the chance stored for the tier below, so chances
                    // shrink as tiers rise.
                    if(tier.Key>0)
                        avg *= Model.CurrentData.ChanceToAddTierForCat[item.Key][tier.Key-1];

                    // Floor of 0.2 − 0.05 × tier: 0.2 for tier 0, 0.15 for tier 1, 0.1 for tier 2.
                    // From tier 4 up the floor is 0 or negative and has no effect.
                    avg = Mathf.Max(0.2f - 0.05f * tier.Key, avg);
                    // For example, a tier-0 average of 0.005 makes the product 0.005. The floor
                    // raises the chance to 0.2, and the low product then cuts it to about 0.067.
                    if (newCanSpawn < 0.01f)
                        avg /= 3;
                    Model.CurrentData.ChanceToAddTierForCat[item.Key][tier.Key] = avg;
                }
                //TOO STRICT -> we don't want tier two masters to exist, and we NEED them to convert eventually
                if (newCanSpawn > 0.01f)
                    Model.CurrentData.ChanceToUpgradeCat[item.Key] = Model.CurrentData.ChanceToAddTierForCat[item.Key][item.Value.Count - 1];
                else
                    Model.CurrentData.ChanceToUpgradeCat[item.Key] = 0f;

                // When the top tier has no item of its own, it is unlocked only while every lower
                // tier is unlocked, and it is locked again as soon as any of them is not.
                var tt = GetBaseCatData(item.Key);
                {
                    var tiers = tt.GetTiers();
                    if (!tt.HasItemInTier(tiers.Count - 1))
                    {
                        bool unlockTier = true;
                        for (int i = 0; i < tiers.Count-1; i++)
                        {
                            if (!Model.CurrentData.CatTierAvialabale[item.Key][i])
                            {
                                unlockTier = false;
                                break;
                            }
                        }
                        Model.CurrentData.CatTierAvialabale[item.Key][tiers.Count - 1] = unlockTier;
                    }
                }
            }
        }

        // Advances the rolling observation windows by appending 0 and dropping the oldest entry.
        // CatsConverted sits inside the tier loop, so it shifts once per tier each tick.
        foreach (var cat in StaticData.BaseCatTypes)
        {
            for (int k = 0; k < cat.GetTiersCount(); k++)
            {
                Model.CurrentData.RecentCatObservedByTier[cat.Id][k].Add(0);
                Model.CurrentData.RecentCatObservedByTier[cat.Id][k].RemoveAt(0);

                Model.CurrentData.RecentSatisfiedCatObservedByTier[cat.Id][k].Add(0);
                Model.CurrentData.RecentSatisfiedCatObservedByTier[cat.Id][k].RemoveAt(0);
                Model.CurrentData.CatsConverted[cat.Id].Add(0);
                Model.CurrentData.CatsConverted[cat.Id].RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Instantiates a window prefab named by message from Resources. If none exists, it either
    /// returns null or falls back to a message box that shows message as its text.
    /// </summary>
    public static GameObject GetWindow(string message, bool spwanMessageAlternative = true)
    {
        var windowPrefab = Resources.Load("UI/Windows/" + message) as GameObject;
        GameObject overlayWindow = null;

        if (windowPrefab == null)
        {
            if(!spwanMessageAlternative)
                return null;
            windowPrefab = Resources.Load("UI/Windows/MessageBox") as GameObject;
            overlayWindow = UnityEngine.Object.Instantiate(windowPrefab) as GameObject;
            overlayWindow.GetComponent<MessageBox>().Init();

            overlayWindow.GetComponent<MessageBox>().Enable();
            overlayWindow.GetComponent<MessageBox>().OnMessage(message);

        }
        else
            overlayWindow = UnityEngine.Object.Instantiate(windowPrefab) as GameObject;
        // Parents the window under the UI raycaster and resets scale and local position so it
        // appears centred.
        overlayWindow.transform.SetParent(Controller.UIRaycaster.transform);
        overlayWindow.transform.localScale = Vector3.one;
        overlayWindow.transform.localPosition = Vector3.zero;

        return overlayWindow;

    }

    /// <summary>
    /// Hands out a hybrid cell, reusing the front of the pool when possible. Pool members stay
    /// inactive, and reused cells are neither activated nor reparented here.
    /// </summary>
    public static GameObject GetOrCreateHybrid(Vector3 pos, bool forceCreateAndAddToPool = false, Transform parent = null)
    {
        // Discards destroyed entries at the front of the pool, which compare equal to null in
        // Unity, until a live one or an empty pool remains.
        if (hybridsPool.Count > 0)
        {
            var hyrbid = hybridsPool[0];
            while (hyrbid == null && hybridsPool.Count > 0)
            {
                hybridsPool.RemoveAt(0);
                if (hybridsPool.Count > 0)
                    hyrbid = hybridsPool[0];
            }
        }
        if (hybridsPool.Count == 0 || forceCreateAndAddToPool)
        {
            var createPrefab = GetPrefab("Buildings/HYBRID_CELL");
            GameObject build = UnityEngine.Object.Instantiate(createPrefab, pos, Quaternion.identity, parent);
            build.isStatic = true;
            // A forced create both returns the new cell and puts it in the pool, inactive.
            if (forceCreateAndAddToPool)
            {
                hybridsPool.Add(build);
                build.SetActive(false);
            }
            return build;
        }
        // A reused cell is taken from the pool, moved to pos and marked static.
        var hybrid = hybridsPool[0];
        hybridsPool.RemoveAt(0);
        hybrid.transform.position = pos;
        hybrid.isStatic = true;
        return hybrid;
    }

    /// <summary>
    /// Keeps a list of recent building ids with no immediate repeats, for example A,B,B → A,B.
    /// </summary>
    public static void TryAddToLatest(string id)
    {
        int latestCount = Model.CurrentData.LatestBuiltOrDestroyedBuildings.Count;
        if(latestCount==0)
        {
            Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add(id);
            return;
        }
        if (Model.CurrentData.LatestBuiltOrDestroyedBuildings[latestCount-1]!=id)
            Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add(id);

        // The trim uses the count from before the add, so a full list of 30 stays at 30 after a
        // new id. A repeated id on a full list still drops the oldest, leaving 29.
        if (latestCount>=30)
            Model.CurrentData.LatestBuiltOrDestroyedBuildings.RemoveAt(0);
    }
    /// <summary>
    /// Deactivates the cell and clears its static flag before pooling, and GetOrCreateHybrid sets
    /// the flag again on reuse.
    /// </summary>
    public static void ReturnHybridToPool(GameObject hybrid)
    {
        hybrid.gameObject.SetActive(false);
        hybrid.gameObject.isStatic = false;
        hybridsPool.Add(hybrid);
    }

    /// <summary>
    /// Returns the first inactive object for id and removes it from the list. Null entries and
    /// active entries before it are discarded from the pool along the way.
    /// </summary>
    private static GameObject GetObjFromPool(Dictionary<string, List<GameObject>> pool, string id)
    {
        if (!pool.ContainsKey(id))
            return null;
        if (pool[id].Count == 0)
            return null;

        for (int i = 0; i < pool[id].Count; i++)
        {
            if (pool[id][i] == null)
            {
                pool[id].RemoveAt(i);
                i--;
            }
            else if (!pool[id][i].gameObject.activeSelf)
            {
                // An inactive object is treated as free, so the scan stops at the first one.
                break;
            }
            else
            {
                // An active object is in use elsewhere, so it is dropped from the pool instead of
                // being handed out.
                pool[id].RemoveAt(i);
                i--;

            }
        }
        if (pool[id].Count == 0)
            return null;
        var result = pool[id][0];
        pool[id].RemoveAt(0);
        return result;
    }
    public static void ReturnBuildingToPool(BuildingViewController go)
    {
        // Objects named STOCK are destroyed immediately instead of being pooled.
        if (go.name == "STOCK")
        {
            UnityEngine.Object.DestroyImmediate(go.gameObject);
            return;
        }
        // Clears the view, deactivates it and pools it under its GameObject name, which acts as
        // the pool key.
        go.Clear();
        go.gameObject.SetActive(false);
        AddObjectToPool(buildingsPool, go.gameObject.name, go.gameObject);
    }

    public static void CreateHybridForPoint(Vector3Int p, string colorId)
    {
        CreateHybridForPoint(p, GetUIColorAsNormalizaedFloat(colorId));
    }
    /// <summary>
    /// Stores the coordinates in the static Hybx, Hyby and Hybz fields, then colours the existing
    /// cell at that point or creates one.
    /// </summary>
    public static void CreateHybridForPoint(Vector3Int p, Color c)
    {
        Hybz = p.z;
        Hybx = p.x;
        Hyby = p.y;
        var hybrid = Map.MapLayers[Hybz].Hybrids[Hybx, Hyby];
        // A missing cell is fetched from the pool or created at the point's world position under
        // the layer's hybrid root. The cell is then recoloured.
        if (hybrid == null)
        {
            var mapRoot = Controller.MapController.HybridsRoots[Hybz];
            Map.MapLayers[Hybz].Hybrids[Hybx, Hyby] = GetOrCreateHybrid(GetWorldPosition(p), parent: mapRoot);

            var sp = Map.MapLayers[Hybz].Hybrids[Hybx, Hyby].GetComponent<SpriteRenderer>();
            // A pooled cell keeps its previous parent, so it is moved under this layer's root when
            // they differ.
            if(mapRoot != sp.gameObject.transform)
                sp.gameObject.transform.SetParent(mapRoot);
            sp.color = c;
        }
        else
        {
            hybrid.GetComponent<SpriteRenderer>().color = c;
        }
    }

    /// <summary>
    /// Colours every tile of the building on the hybrid layer and activates the cells. Buildings
    /// deeper than 1 get no cells.
    /// </summary>
    public static void CreateHybridForBuilding(Building b)
    {
        //dont create
        if (b.Data.Depth > 1)
            return;
        var color = GetUIColorAsNormalizaedFloat(GetBuildingMapColorId(b));
        // Blueprints mix the building colour and the blueprint colour half and half, for example
        // red (1,0,0,1) and blue (0,0,1,1) → (0.5,0,0.5,1).
        if (b.Blueprint)
            color = color * 0.5f + GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f;
        foreach (var key in b.tiles)
        {
           if (Map.MapLayers[key.z].Hybrids[key.x, key.y] == null)
            {
                Logic.CreateHybridForPoint(key, color);
                // Newly created cells are then placed at the raw tile coordinates, replacing the
                // world position used at creation.
                Map.MapLayers[key.z].Hybrids[key.x, key.y].transform.position = key;

            }
            else
            {
                Map.MapLayers[key.z].Hybrids[key.x, key.y].GetComponent<SpriteRenderer>().color = color;
            }
            // Activation happens on every call because pooled cells come back inactive.
            Map.MapLayers[key.z].Hybrids[key.x, key.y].gameObject.SetActive(true);
        }

    }
    /// <summary>
    /// Converts input and output tiles to world positions and centres the building between its
    /// first and last location tile.
    /// </summary>
    public static void PositionBuildingOnMap(BuildingViewController building, Vector3Int[] locations, Vector3Int[] inputs, Vector3Int[] outputs, int angleState)
    {
        Vector3Int[] ins = null;
        Vector3Int[] outs = null;
        // Null inputs or outputs stay null in the arrays passed to SetMarkers.
        if (inputs != null)
        {
            ins = new Vector3Int[inputs.Length];
            for (int i = 0; i < ins.Length; i++)
            {
                ins[i] = Logic.GetWorldPositionInt(inputs[i]);
            }
        }
        if (outputs != null)
        {
            outs = new Vector3Int[outputs.Length];
            for (int i = 0; i < outs.Length; i++)
            {
                outs[i] = Logic.GetWorldPositionInt(outputs[i]);
            }
        }
        if (locations != null && locations.Length > 0)
        {
            Vector3 first = Logic.GetWorldPosition(locations[0]);
            Vector3 last = Logic.GetWorldPosition(locations[locations.Length - 1]);
            // Midpoint of the first and last tiles, for example world (0,0,0) and (2,0,0) →
            // (1,0,0). Tiles between them are not considered.
            building.transform.position = 0.5f * (last + first);
        }
        building.SetMarkers(ins, outs);
    }

    public static ZeppelinViewController SpawnVisualForZeppelin(Zeppelin zeppelin)
    {
        // Reads the entry for the zeppelin's own layer from the returned views. The as-cast yields
        // null when that entry is not a ZeppelinViewController.
        var zppView = Logic.CreateBuildingSceneView(zeppelin.Data, false, zeppelin.Coordinate.z, false)[zeppelin.Coordinate.z] as ZeppelinViewController;
        zppView.SetData(zeppelin);
        return zppView;
    }
}
