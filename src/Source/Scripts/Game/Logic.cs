/*
 * Resolves building and zeppelin sprites and keeps resolved building sprites in static
 * dictionaries, so each resource path is probed at most once per key. It also scales recipe times
 * by tile fertility, checks whether recipes can be crafted, and turns building crafts into queued
 * work. It holds small helpers for tick logs, shop capacity, night time and selection. The
 * craft-cost code shares static buffers: buildingsBuf, sumResources, sumBuildings and craftQueue.
 * Callers reset the buffers they need before each call to CalcSumCraftCost, which only adds to
 * them.
 */
using System.Collections.Generic;
using UnityEngine;


public partial class Logic : ActiveComponent
{
    /// <summary>
    /// Looks up four paths in order: the biome and rotation variant, the biome-only variant, the
    /// rotation-only variant, then the plain type. For type "MINE", rotation 2 and prefix "X", it
    /// tries "Buildings/MINE_2_X", then "Buildings/MINE_X", then "Buildings/MINE_2", then
    /// "Buildings/MINE". A biome result is cached under the rotated biome key, even when it is
    /// null. The rotation fallback is cached under "Buildings/MINE_2".
    /// </summary>
    public static Sprite GetBuildingSpriteWithRotation(string buildingType, int rotation, Building b = null)
    {                 
        var spriteId = string.Empty;
        if (b != null)
        {
            var biomPrefix = string.Empty;
            if (!b.InsideBlueprintScheme)
            {
                // Buildings inside a blueprint scheme get no biome prefix. The prefix table is
                // indexed by layer z first, then by cell [x, y].
                biomPrefix = Model.CurrentData.BiomConvertPrefix[b.Coordinate.z][b.Coordinate.x, b.Coordinate.y];
            }

            if (!string.IsNullOrEmpty(biomPrefix))
            {
                spriteId = "Buildings/" + buildingType + "_" + rotation + "_" + biomPrefix;
                if (cachedBuildingSprites.ContainsKey(spriteId))
                {
                    // A cached null means neither biome variant exists. Control falls through to
                    // the rotation-only lookup instead of returning null.
                    if (cachedBuildingSprites[spriteId] != null)
                    {
                        return cachedBuildingSprites[spriteId];
                    }
                }
                else
                {
                    var withPostfix = GetSprite("Buildings/" + buildingType + "_" + rotation + "_" + biomPrefix);
                    if (withPostfix != null)
                    {
                        cachedBuildingSprites.Add(spriteId, withPostfix);
                        return withPostfix;
                    }

                    // Default arguments take the non-random branch of GetBuildingSprite. With no
                    // building passed, this loads "Buildings/" + type + "_" + prefix.
                    withPostfix = GetBuildingSprite(buildingType + "_" + biomPrefix);
                    // The entry is stored even when it is null, so a later call skips both biome
                    // lookups.
                    cachedBuildingSprites.Add(spriteId, withPostfix);
                    if (withPostfix != null)
                    {
                        return withPostfix;
                    }
                }
            }
        }


        // The key has no biome part, so every biome shares this entry. A null stored here is
        // returned as-is.
        spriteId = "Buildings/" + buildingType + "_" + rotation;
        if (cachedBuildingSprites.ContainsKey(spriteId))
        {
            return cachedBuildingSprites[spriteId];
        }

        var s = GetSprite("Buildings/" + buildingType + "_" + rotation);
        if (s != null && s != null)
        {
            cachedBuildingSprites.Add(spriteId, s);
            return s;
        }

        // The result may be null if the plain sprite is missing too. It is still cached, so the
        // load is not retried.
        s = GetBuildingSprite(buildingType);
        cachedBuildingSprites.Add(spriteId, s);
        return s;
    }

    public static Sprite GetZeppelinSprite(string id)
    {
        var path = "Zeppelins/" + id;
        return GetSprite(path);
    }

    public static Sprite[] GetZeppelinSprites(string id)
    {
        var path = "Zeppelins/" + id;
        return GetSprites(path);
    }


    /// <summary>
    /// Mirrors the texture left to right in place. Each row swaps pixels from both ends until the
    /// indices meet. For width 4, pixel 0 swaps with 3 and pixel 1 with 2; for an odd width the
    /// middle pixel stays put. The texture must be readable for GetPixels32, and Apply uploads the
    /// changed pixels.
    /// </summary>
    public static void FlipTexture(ref Texture2D texture)
    {
        var width = texture.width;
        var height = texture.height;
        var textureToFlip = texture.GetPixels32();

        for (var y = 0; y < height; y++)
        {
            // i starts at the first pixel of row y and j at its last pixel, so the swaps never
            // cross into another row.
            for (int i = y * width, j = i + width - 1; i < j; i++, j--)
            {
                var t = textureToFlip[i];
                textureToFlip[i] = textureToFlip[j];
                textureToFlip[j] = t;
            }
        }

        texture.SetPixels32(textureToFlip);
        texture.Apply();
    }

    /// <summary>
    /// Has three modes. Random mode builds and reuses a shuffled list of numbered variants and
    /// their mirror images: first for the building's biome, then for the plain type. Without random
    /// mode, it returns the biome sprite "Buildings/type_prefix" if one exists, else
    /// "Buildings/type".
    /// </summary>
    public static Sprite GetBuildingSprite(string buildingType, bool getRandomSprite = false, int randomNum = -1, Building b = null)
    {
        if (getRandomSprite)
        {
            string path;
            if (b != null)
            {
                var spriteId = string.Empty;
                var biomPrefix = string.Empty;
                if (!b.InsideBlueprintScheme)
                {
                    // Uses the same layer-then-cell indexing as the rotation lookup. Blueprint
                    // buildings keep an empty prefix and go straight to the plain variants.
                    biomPrefix = Model.CurrentData.BiomConvertPrefix[b.Coordinate.z][b.Coordinate.x, b.Coordinate.y];
                }

                if (!string.IsNullOrEmpty(biomPrefix))
                {
                    spriteId = buildingType + "_" + biomPrefix;
                    if (!randomCachedBuildingSprites.ContainsKey(spriteId))
                    {
                        // The list is registered before loading. If no numbered biome variant
                        // exists, it stays empty and cached, so later calls skip the probing and
                        // fall back to the plain-type list.
                        randomCachedBuildingSprites.Add(spriteId, new List<Sprite>());
                        var num = 0;
                        // Variants are numbered from 0. Probing stops at the first missing number,
                        // so variants after a gap are never found.
                        path = "Buildings/" + buildingType + "_" + num + "_" + biomPrefix;
                        var sp = GetSprite(path);
                        while (sp != null)
                        {
                            var loadedTexture = GetTexture2D("Buildings/" + buildingType + "_" + num + "_" + biomPrefix);
                            // Copies into a new RGBA32 texture with mipmaps so the flip never
                            // changes the loaded asset. Each variant then adds two list entries:
                            // the original and its mirror. Three variants give six sprites.
                            var copiedTexture = new Texture2D(loadedTexture.width, loadedTexture.height, TextureFormat.RGBA32, true, false);
                            copiedTexture.SetPixels(loadedTexture.GetPixels());
                            copiedTexture.Apply();
                            FlipTexture(ref copiedTexture);
                            // The mirrored sprite uses the whole texture, a centred pivot and 64
                            // pixels per unit.
                            var copiedSprite = Sprite.Create(copiedTexture, new Rect(0.0f, 0.0f, copiedTexture.width, copiedTexture.height), new Vector2(0.5f, 0.5f), 64f);

                            randomCachedBuildingSprites[spriteId].Add(sp);
                            randomCachedBuildingSprites[spriteId].Add(copiedSprite);
                            num++;
                            path = "Buildings/" + buildingType + "_" + num + "_" + biomPrefix;
                            sp = GetSprite(path);
                        }

                        // now we have num sprites in path list, right? we need to shuffle them
                        UnityTypeExtensions.Shuffle(randomCachedBuildingSprites[spriteId]);
                    }

                    // now just return sprite with randomNum number if it in border, or modulo

                    if (randomCachedBuildingSprites[spriteId].Count != 0)
                    {
                        // A negative randomNum picks a fresh random entry on each call. A
                        // non-negative one is wrapped into range. The list is shuffled only once
                        // when it is built, so the same number keeps mapping to the same sprite
                        // while the cache lives.
                        if (randomNum < 0)
                        {
                            randomNum = Random(0, randomCachedBuildingSprites[spriteId].Count);
                        }
                        else
                        {
                            // For example, randomNum 7 with a list of 4 gives index 3.
                            randomNum = randomNum % randomCachedBuildingSprites[spriteId].Count;
                        }

                        return randomCachedBuildingSprites[spriteId][randomNum];
                    }
                }
            }

            // Reached when no building is passed, when the building has no biome prefix, or when
            // its biome list is empty.
            if (!randomCachedBuildingSprites.ContainsKey(buildingType))
            {
                randomCachedBuildingSprites.Add(buildingType, new List<Sprite>());
                var num = 0;
                // Probes "Buildings/type_0", "Buildings/type_1" and so on, stopping at the first
                // missing number, as in the biome branch.
                path = "Buildings/" + buildingType + "_" + num;
                var sp = GetSprite(path);
                while (sp != null)
                {
                    var loadedTexture = GetTexture2D("Buildings/" + buildingType + "_" + num);
                    var copiedTexture = new Texture2D(loadedTexture.width, loadedTexture.height, TextureFormat.RGBA32, true, false);
                    copiedTexture.SetPixels(loadedTexture.GetPixels());
                    copiedTexture.Apply();
                    FlipTexture(ref copiedTexture);
                    var copiedSprite = Sprite.Create(copiedTexture, new Rect(0.0f, 0.0f, copiedTexture.width, copiedTexture.height), new Vector2(0.5f, 0.5f), 64f);

                    randomCachedBuildingSprites[buildingType].Add(sp);
                    randomCachedBuildingSprites[buildingType].Add(copiedSprite);
                    num++;
                    path = "Buildings/" + buildingType + "_" + num;
                    sp = GetSprite(path);
                }

                // now we have num sprites in path list, right? we need to shuffle them
                UnityTypeExtensions.Shuffle(randomCachedBuildingSprites[buildingType]);
            }

            // now just return sprite with randomNum number if it in border, or modulo

            if (randomCachedBuildingSprites[buildingType].Count == 0)
            {
                // No numbered variant exists for this type. The empty list stays cached, so every
                // later random request also returns null here.
                return null;
            }

            if (randomNum < 0)
            {
                randomNum = Random(0, randomCachedBuildingSprites[buildingType].Count);
            }
            else
            {
                randomNum = randomNum % randomCachedBuildingSprites[buildingType].Count;
            }

            return randomCachedBuildingSprites[buildingType][randomNum];
        }

        // Non-random mode: it tries one biome-suffixed sprite without rotation and caches nothing.
        if (b != null && !b.InsideBlueprintScheme)
        {
            var biomPrefix = Model.CurrentData.BiomConvertPrefix[b.Coordinate.z][b.Coordinate.x, b.Coordinate.y];
            if (!string.IsNullOrEmpty(biomPrefix))
            {
                var withPostfix = GetSprite("Buildings/" + buildingType + "_" + biomPrefix);
                if (withPostfix != null)
                {
                    return withPostfix;
                }
            }
        }

        return GetSprite("Buildings/" + buildingType);
    }

    /// <summary>
    /// Precomputes an "x_y" string for every map cell, for example "3_5" for cell (3, 5). Callers
    /// can then read it from StockIdHelper[x, y] instead of building the string each time.
    /// </summary>
    public static void InitStockIdHelper(Data cd)
    {
        StockIdHelper = new string[cd.MapWidth, cd.MapHeight];
        for (var i = 0; i < cd.MapWidth; i++)
        {
            for (var j = 0; j < cd.MapHeight; j++)
            {
                StockIdHelper[i, j] = i + "_" + j;
            }
        }
    }

    /// <summary>
    /// Scales the recipe time by how fertile the input tiles are. Only tiles that are on the map
    /// and hold no building count. A plain biome input adds the fertility of each tile whose biome
    /// matches it. A collect-biome input adds fertility times the weight that input gives the
    /// tile's biome. For Time 100 with four inputs and a total of 2.0, the result is round(100 * 4
    /// / 2.0) = 200. The time does not change while Model.SaveUpdated is false.
    /// </summary>
    public static int GetResultTimeForReceipt(Vector3Int[] inputs, Receipt receipt)
    {
        if (!Model.SaveUpdated)
        {
            return receipt.Time;
        }

        var hasBiom = false;
        float fertilility = 0;

        foreach (var inp in receipt.Input)
        {
            if (IsBiom(inp.Key))
            {
                hasBiom = true;
                // A tile can add to the sum once for each matching biome input in the recipe.
                // Off-map tiles add nothing but still count in inputs.Length, which raises the
                // time.
                foreach (var i in inputs)
                {
                    if (IsOnMap(i))
                    {
                        if (Model.CurrentData.Bioms[i.z][i.x, i.y] == inp.Key)
                        {
                            if (Map.MapLayers[i.z].Buildings[i.x, i.y] == null)
                            {
                                fertilility += Model.CurrentData.Fertility[i.z][i.x, i.y];
                            }
                        }
                    }
                }
            }

            if (IsCollectBiom(inp.Key))
            {
                hasBiom = true;
                var b = StaticData.CollectBioms.Find((it) => { return it.Id == inp.Key; });
                foreach (var i in inputs)
                {
                    if (IsOnMap(i))
                    {
                        if (b.Weights.ContainsKey(Model.CurrentData.Bioms[i.z][i.x, i.y]))
                        {
                            if (Map.MapLayers[i.z].Buildings[i.x, i.y] == null)
                            {
                                // A tile whose biome is not among the weighted keys adds nothing.
                                fertilility += Model.CurrentData.Fertility[i.z][i.x, i.y] * b.Weights[Model.CurrentData.Bioms[i.z][i.x, i.y]];
                            }
                        }
                    }
                }
            }
        }

        if (hasBiom)
        {
            if (fertilility == 0)
            {
                // A biome recipe with no usable fertility returns int.MaxValue, which is far
                // longer than any real craft time.
                return int.MaxValue;
            }

            // inputs.Length divided by total fertility is the inverse of the average fertility.
            // Average fertility 1 keeps the base time; 0.5 doubles it.
            return Mathf.RoundToInt((float)receipt.Time * inputs.Length / fertilility);
        }

        return receipt.Time;
    }

    public static bool IsNight()
    {
        // Night runs from 20 inclusive, wraps past midnight, and ends before 8. A DayTime of 7.9
        // is night and 8 is day.
        return Model.CurrentData.DayTime >= 20f || Model.CurrentData.DayTime < 8f;
    }

    /// <summary>
    /// Adds ExtraSpace from every researched upgrade attached to this shop id to a base count. The
    /// base is 3 for "SIDE_SHOP" and Settings.ShopItemsCount otherwise. Two researched upgrades of
    /// 1 and 2 give 6 for the side shop.
    /// </summary>
    public static int GetCurrentShopItemsCount(string id)
    {
        var res = 0;
        foreach (var up in Model.CurrentData.Upgrades)
        {
            if (up.ExtraSpace > 0 && up.ParentId == id && up.IsResearched())
            {
                res += up.ExtraSpace;
            }
        }

        if (id == "SIDE_SHOP")
        {
            return res + 3;
        }

        return res + StaticData.Settings.ShopItemsCount;
    }

    /// <summary>
    /// Removes every input at the recipe's input quality without checking stock first. Callers use
    /// IsCraftable for that. The result maps each output to (count plus bonusQuantity, quality).
    /// This is the reverse of sumResources, whose First is the quality and Second the count.
    /// </summary>
    public static Dictionary<string, Pair<int, int>> Craft(Receipt receipt, BasePocket pocket, int bonusQuantity = 0)
    {
        foreach (var r in receipt.Input)
        {
            pocket.RemoveItems(r.Key, receipt.InputQuality[r.Key], r.Value, true);
        }

        var returnValue = new Dictionary<string, Pair<int, int>>();

        foreach (var res in receipt.Output)
        {
            returnValue.Add(res.Key, new Pair<int, int>(res.Value + bonusQuantity, receipt.OutputQuality[res.Key]));
        }

        return returnValue;
    }

    /// <summary>
    /// Memoizes the lookup by id. A missed Find result is cached too, so the same id is never
    /// searched again.
    /// </summary>
    public static BaseCatData GetBaseCatData(string id)
    {
        if (baseCats.ContainsKey(id))
        {
            return baseCats[id];
        }

        var data = StaticData.BaseCatTypes.Find((i) => { return i.Id == id; });
        baseCats.Add(id, data);
        return data;
    }

    /// <summary>
    /// SPLITTER and TUNNEL match anywhere in the name. TRANSPORTER must match exactly.
    /// </summary>
    public static bool IsLogisticBuilding(string name)
    {
        if (name.Contains("SPLITTER"))
        {
            return true;
        }

        if (name.Contains("TUNNEL"))
        {
            return true;
        }

        if (name == "TRANSPORTER")
        {
            return true;
        }

        return false;
    }

    public static void RegisterCraftedItem(string itemType, int quality)
    {
        // The nested log entry is indexed directly, so it is not created here and must already
        // exist for this item type and quality.
        Model.CurrentTickCraftedLog[itemType][quality]++;
    }

    public static void RegisterSoldItem(string itemType, int quality)
    {
        Model.CurrentTickSoldLog[itemType][quality]++;
    }

    public static void RegisterSoldItem(string itemType, int quality, int cou)
    {
        Model.CurrentTickSoldLog[itemType][quality] += cou;
    }

    public static void RegisterCraftedItem(string itemType, int quality, int cou)
    {
        Model.CurrentTickCraftedLog[itemType][quality] += cou;
    }

    public static void RegisterUsedInCraftingItem(string itemType)
    {
        Model.CurrentTickUsedInCraftedLog[itemType]++;
    }

    public static void RegisterUsedInCraftingItem(string itemType, int value)
    {
        Model.CurrentTickUsedInCraftedLog[itemType] += value;
    }

    public static void RegisterExportedItem(string itemType, int value)
    {
        Model.CurrentTickExportedLog[itemType] += value;
    }

    public static void RegisterImportedItem(string itemType, int value)
    {
        Model.CurrentTickImportedLog[itemType] += value;
    }

    /// <summary>
    /// A pocket that is the source or receiver of an active drag can never craft, unless
    /// ignorePocket is set. Player crafts may use already crafted buildings and expand missing ones
    /// into their recipes. Other crafts only total the recipe's direct inputs.
    /// </summary>
    public static bool IsCraftable(Receipt receipt, BasePocket pocket, bool ignorePocket = false, string id = "",
        bool playerCraft = false)
    {
        if (!ignorePocket && Controller.DragNDropController.SourceInited)
        {
            if (Controller.DragNDropController.Source == pocket || Controller.DragNDropController.Receiver == pocket)
            {
                return false;
            }
        }

        if (playerCraft)
        {
            var hasCraftBuilding = false;
            foreach (var needs in receipt.Input)
            {
                // Hidden buildings can't be crafted as sub-steps. The player must already hold at
                // least one crafted copy, though the exact count needed is not checked here.
                var building = GetCraftableObject(needs.Key);
                if (building != null)
                {
                    hasCraftBuilding = true;
                    if (building.Hidden)
                    {
                        if (!Model.CurrentData.CraftedBuildings.ContainsKey(needs.Key))
                        {
                            return false;
                        }

                        if (Model.CurrentData.CraftedBuildings[needs.Key] == 0)
                        {
                            return false;
                        }
                    }
                }
            }

            if (hasCraftBuilding)
            {
                // The copy lets CalcSumCraftCost use up stored buildings without changing the
                // saved counts. Non-player crafts skip this reset, because the cost pass never
                // touches these buffers in that mode.
                buildingsBuf = Clone(Model.CurrentData.CraftedBuildings);
            }
            else
            {
                buildingsBuf = new Dictionary<string, int>();
            }

            sumBuildings = new Dictionary<string, int>();
            craftQueue = new List<string>();
        }

        sumResources = new Dictionary<string, Pair<int, int>>();
        // sumResources is always reset first, because CalcSumCraftCost only adds to it.
        CalcSumCraftCost(id, receipt, playerCraft);

        if (playerCraft)
        {
            var playerPocket = pocket as PlayerPocket;
            foreach (var resourc in sumResources)
            {
                // Player crafts accept items at or above the required quality. Other pockets count
                // only the exact quality.
                if (playerPocket.CountAtLeastQuality(resourc.Key, resourc.Value.First) < resourc.Value.Second)
                {
                    return false;
                }
            }
        }
        else
        {
            foreach (var resourc in sumResources)
            {
                if (pocket.Count(resourc.Key, resourc.Value.First) < resourc.Value.Second)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// First holds the direct shortfall of the recipe's own inputs: buildings missing from the
    /// crafted stock and resources missing from the pocket. Second holds raw resources still
    /// missing after missing buildings are expanded into their recipes, with the direct needs
    /// already in First taken out. For example, the recipe needs 5 wood, the pocket holds 3, and a
    /// missing building needs 4 more. First gets wood 2. The total is 9, so Second gets (9 - 5) -
    /// (3 - 3) = 4.
    /// </summary>
    public static Pair<Dictionary<string, int>, Dictionary<string, int>> GetManualMissingCraftCost(Receipt receipt)
    {
        var returnValue =
            new Pair<Dictionary<string, int>, Dictionary<string, int>>();

        returnValue.First = new Dictionary<string, int>();
        returnValue.Second = new Dictionary<string, int>();

        var sumNotBuildings = new Dictionary<string, int>();
        var sumGainedNotBuildings = new Dictionary<string, int>();
        foreach (var needs in receipt.Input)
        {
            if (GetCraftableObject(needs.Key) != null)
            {
                if (!Model.CurrentData.CraftedBuildings.ContainsKey(needs.Key))
                {
                    returnValue.First.Add(needs.Key, needs.Value);
                }
                else if (Model.CurrentData.CraftedBuildings[needs.Key] < needs.Value)
                {
                    returnValue.First.Add(needs.Key,
                        needs.Value - Model.CurrentData.CraftedBuildings[needs.Key]);
                }
            }
            else
            {
                var has = Model.CurrentData.PlayerPocket.CountAtLeastQuality(needs.Key, receipt.InputQuality[needs.Key]);
                sumNotBuildings.Add(needs.Key, needs.Value);
                // Records how much of the direct need the pocket covers. This lets the second pass
                // subtract it from both have and need.
                sumGainedNotBuildings.Add(needs.Key, Mathf.Min(has, needs.Value));
                if (has < needs.Value)
                {
                    returnValue.First.Add(needs.Key, needs.Value - has);
                }
            }
        }

        // Same buffer reset as a player craft in IsCraftable. CalcSumCraftCost runs in player mode
        // by default, so buildings in stock are used before being expanded.
        buildingsBuf = Clone(Model.CurrentData.CraftedBuildings);
        sumBuildings = new Dictionary<string, int>();
        craftQueue = new List<string>();

        sumResources = new Dictionary<string, Pair<int, int>>();

        CalcSumCraftCost(string.Empty, receipt);

        foreach (var res in sumResources)
        {
            // Resources with a zero total are skipped.
            if (res.Value.Second > 0)
            {
                var has = Model.CurrentData.PlayerPocket.CountAtLeastQuality(res.Key, res.Value.First);
                var needs = res.Value.Second;
                if (sumGainedNotBuildings.ContainsKey(res.Key))
                {
                    has -= sumGainedNotBuildings[res.Key];
                    needs -= sumNotBuildings[res.Key];
                }

                if (has < needs)
                {
                    returnValue.Second.Add(res.Key, needs - has);
                }
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Adds the recipe's needs into the shared buffers and calls itself for each craftable input
    /// that must be built. sumResources maps item to (quality, count). The quality comes from the
    /// first time an item is seen; later hits only add to the count. The bid argument is not read.
    /// </summary>
    public static void CalcSumCraftCost(string bid, Receipt receipt, bool playerCraft = true)
    {
        foreach (var res in receipt.Input)
        {
            if (!playerCraft)
            {
                if (sumResources.ContainsKey(res.Key))
                {
                    sumResources[res.Key].Second += res.Value;
                }
                else
                {
                    sumResources[res.Key] = new Pair<int, int>(receipt.InputQuality[res.Key], res.Value);
                }
            }
            else
            {
                var craftData = GetCraftableObject(res.Key);
                if (craftData == null)
                {
                    if (sumResources.ContainsKey(res.Key))
                    {
                        sumResources[res.Key].Second += res.Value;
                    }
                    else
                    {
                        sumResources[res.Key] = new Pair<int, int>(receipt.InputQuality[res.Key], res.Value);
                    }
                }
                else
                {
                    if (buildingsBuf.ContainsKey(res.Key))
                    {
                        // Takes as many copies from the stock buffer as it can. For 3 needed with
                        // 1 stored, 1 is taken, counted in sumBuildings, and 2 are expanded.
                        var craftedCount = Mathf.Min(buildingsBuf[res.Key], res.Value);
                        buildingsBuf[res.Key] -= craftedCount;
                        if (sumBuildings.ContainsKey(res.Key))
                        {
                            sumBuildings[res.Key] += craftedCount;
                        }
                        else
                        {
                            sumBuildings[res.Key] = craftedCount;
                        }

                        for (var i = 0; i < res.Value - craftedCount; i++)
                        {
                            // Each missing unit is expanded on its own. Its id is added only after
                            // its sub-parts are queued, so craftQueue lists the deepest parts
                            // first.
                            CalcSumCraftCost(craftData.Id, craftData.Receipt, playerCraft);
                            craftQueue.Add(craftData.Id);
                        }
                    }
                    else
                    {
                        for (var i = 0; i < res.Value; i++)
                        {
                            CalcSumCraftCost(craftData.Id, craftData.Receipt, playerCraft);
                            craftQueue.Add(craftData.Id);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Commits a player building craft. Stored buildings it uses are deducted, every sub-craft and
    /// then the final craft is queued, the costs are locked, and resources are taken from the
    /// pocket. The cost pass must run after the buffer reset and before these changes.
    /// </summary>
    public static void CraftBuildingFromPlayerPocket(Receipt receipt, PlayerPocket pocket,
        Vector3Int reservedForPlacing, string id = "")
    {
        buildingsBuf = Clone(Model.CurrentData.CraftedBuildings);
        sumResources = new Dictionary<string, Pair<int, int>>();
        sumBuildings = new Dictionary<string, int>();
        craftQueue = new List<string>();
        CalcSumCraftCost(id, receipt);

        foreach (var sumb in sumBuildings)
        {
            // A count can reach zero here and stay in the dictionary. For hidden buildings,
            // IsCraftable treats zero the same as a missing key.
            Model.CurrentData.CraftedBuildings[sumb.Key] -= sumb.Value;
        }

        foreach (var cid in craftQueue)
        {
            // ReservedForPlacing and CraftQueue grow together, so index i in each refers to the
            // same craft. Sub-crafts get Vector3Int.left as their position and false as their
            // flag.
            Model.CurrentData.ReservedForPlacing.Add(Vector3Int.left);
            Model.CurrentData.CraftQueue.Add(new Pair<string, bool>(cid, false));
        }

        Model.CurrentData.ReservedForPlacing.Add(new Vector3Int(reservedForPlacing.x, reservedForPlacing.y,
            reservedForPlacing.z));

        // Only the final craft is marked true. Its entry lines up with the real placing position
        // added just before.
        Model.CurrentData.CraftQueue.Add(new Pair<string, bool>(id, true));

        // Both locked collections get one entry per craft, added in the same order.
        Model.CurrentData.LockedForCraftBuildings.Add(sumBuildings);
        Model.CurrentData.LockedForCraftResourcesWithQuality.Add(sumResources);
        foreach (var reses in sumResources)
        {
            // Uses the item's lowest qualities that still meet the recorded minimum quality.
            pocket.RemoveLowestItems(reses.Key, reses.Value.First, reses.Value.Second, false);
        }
    }

    public static void AddCraftedBuilding(string buildingType, int count)
    {
        // Each building type is unlocked in the wiki at most once.
        if (!Model.CurrentData.UnlockedWikiBuildings.Contains(buildingType))
        {
            Model.CurrentData.UnlockedWikiBuildings.Add(buildingType);
        }

        // TryAdd creates the entry at zero only if it is missing, so the increment works for both
        // new and existing types.
        Model.CurrentData.CraftedBuildings.TryAdd(buildingType, 0);
        Model.CurrentData.CraftedBuildings[buildingType] += count;

        if (!Model.CurrentData.TutorialDone)
        {
            TryDoneObjective(Model.CurrentData.CurrentObjective);
        }
    }

    /// <summary>
    /// Blueprint buildings can only be selected if they are splitters, manipulators or tunnels.
    /// Other buildings are selectable by type or by trade-port or dock flags.
    /// </summary>
    public static bool IsSelecatble(Building building)
    {
        if (building == null)
        {
            return false;
        }

        if (building.Blueprint)
        {
            if (building.IsSplitter)
            {
                return true;
            }

            if (building.IsManipulator)
            {
                return true;
            }

            if (building.IsTunnel())
            {
                return true;
            }

            return false;
        }

        if (building is CatArchive)
        {
            return true;
        }

        if (building is Monument)
        {
            return true;
        }

        if (building is CraftBuilding)
        {
            return true;
        }

        if (building is Shop)
        {
            return true;
        }

        if (building is Splitter)
        {
            return true;
        }

        if (building is LinearRegressionPrice)
        {
            return true;
        }

        if (building is PolynomialRegressionPrice)
        {
            return true;
        }

        if (building is DataStorage)
        {
            return true;
        }

        if (building is Stock)
        {
            return true;
        }

        if (building is CatOrigin)
        {
            return true;
        }

        if (building.IsTradePort)
        {
            return true;
        }

        if (building.IsDock)
        {
            return true;
        }

        if (building.GetType().IsSubclassOf(typeof(CraftBuilding)))
        {
            return true;
        }

        if (building.GetType().IsSubclassOf(typeof(Shop)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Does nothing for unknown types or in the editor. The key is removed when its count reaches
    /// zero, so ContainsKey there means at least one in stock.
    /// </summary>
    public static void RemoveCraftedBuilding(string buildingType)
    {
        if (!Model.CurrentData.CraftedBuildings.ContainsKey(buildingType))
        {
            return;
        }

        if (Model.IsEditor)
        {
            return;
        }

        Model.CurrentData.CraftedBuildings[buildingType]--;
        if (Model.CurrentData.CraftedBuildings[buildingType] == 0)
        {
            Model.CurrentData.CraftedBuildings.Remove(buildingType);
        }
    }

    public static void SelectBuilding(Pair<Building, MouseState> buf)
    {
        Model.SelectedBuilding = buf.First;
        // The model is updated before the event fires, so listeners already see the new selection.
        Model.OnBuildingSelected.Invoke(buf);
    }
}
