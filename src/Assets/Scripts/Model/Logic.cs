/*
 * Static helpers for the game model. They decide when random sell, satisfy and produce quests may
 * start and then create them. They spawn item-reward effects, unlock achievements, and generate
 * researcher cats along with their composited sprites. They also look up cluster and territory
 * colors and decide where the player may walk. All quest kinds pass the shared CanStartQuest gate,
 * then add their own duplicate checks before AddQuest and the raising of Model.QuestsUpdated.
 * Walkability is layered: IsWalkable checks territory and impassable biomes, then
 * IsWalkableVisually inspects a cell's corner objects, then the building overload tests the point
 * against the building footprint. Researcher sprites, the color tables and the impassable biome
 * list are held in static fields, each filled on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using NumSharp;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.UI;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Localization;
using Color = UnityEngine.Color;

/// <summary>
/// Set of useful functions used in the game
/// </summary>
public partial class Logic : ActiveComponent {
    /// <summary>
    /// Adds a produce quest for a freshly researched building, taking its target count and reward
    /// scale from the BuildingData, only when CanStartProduceQuest allows it; the QuestsUpdated
    /// flag is then raised for whatever reads it.
    /// </summary>
    public static void TryStartProduceQuestAfterResearch(BuildingData data) {
        if (!CanStartProduceQuest(data)) {
            return ;
        }
        AddQuest(new ProduceQuest(data.Id, data.ProduceCouAfterResearch, data.RewardScalePerProduce));
        Model.QuestsUpdated = true;
    }

    /// <summary>
    /// Allows a satisfy quest only when the shared CanStartQuest gate passes, a coin flip passes
    /// while WasBigMoney is set, and no satisfy quest with the same key is already active.
    /// </summary>
    public static bool CanStartSatisfyQuest(string id) {
        if (!CanStartQuest(id)) {
            return false;
        }
        // A fresh random roll is drawn on each call, so with WasBigMoney set about half of
        // otherwise allowed calls are refused.
        if (Model.CurrentData.WasBigMoney && Logic.Random(0.0f, 1.0f) < 0.5f) {
            return false; // добавили чтобы после кнопки с побаловаться не выпадало слишком часто квестов на производство
        }
        foreach (var q in Model.CurrentData.Quests) {
            if (q.IsSatisfy() && q.Key == id) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Same checks as CanStartSatisfyQuest, but the duplicate test looks only at active sell
    /// quests, so a sell quest and a satisfy quest for the same key can run together.
    /// </summary>
    public static bool CanStartSellQuest(string id) {
        if (!CanStartQuest(id)) {
            return false;
        }
        if (Model.CurrentData.WasBigMoney && Logic.Random(0.0f, 1.0f) < 0.5f) {
            return false; // добавили чтобы после кнопки с побаловаться не выпадало слишком часто квестов на производство
        }
        foreach (var q in Model.CurrentData.Quests) {
            if (q.IsSell() && q.Key == id) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Shared gate for every quest kind: nothing starts before the tutorial is done, and an id
    /// found as the First of any LastQuests pair is refused.
    /// </summary>
    public static bool CanStartQuest(string id) {
        if (Model.CurrentData.TutorialDone == false) {
            return false;
        }
        foreach (var p in Model.CurrentData.LastQuests) {
            if (p.First == id) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Produce-item variant of the same checks; only active produce-item quests with the same key
    /// count as duplicates.
    /// </summary>
    public static bool CanStartProduceItemQuest(string id) {
        if (!CanStartQuest(id)) {
            return false;
        }
        if (Model.CurrentData.WasBigMoney && Logic.Random(0.0f, 1.0f) < 0.5f) {
            return false; // добавили чтобы после кнопки с побаловаться не выпадало слишком часто квестов на производство
        }
        foreach (var q in Model.CurrentData.Quests) {
            if (q.IsProduceItem() && q.Key == id) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Creates a sell quest whose target is a fifth of all units of this item sold so far, never
    /// less than 10, with a reward scale of 1.
    /// </summary>
    public static void TryStartSellRandomQuest(string id) {
        if (!CanStartSellQuest(id)) {
            return ;
        }
        int sold_count = 0;
        {
            // Statistics are stored under the item id plus a suffix; the whole recorded history is
            // summed and rounded to an int.
            NDArray stat = Model.CurrentData.FactoryStats[id + "_SOLD"].ToArray();
            sold_count = Mathf.RoundToInt(np.sum(stat).ToArray<float>()[0]);
        }
        // Integer division then a floor of 10: a sum of 237 gives 47, while a sum of 30 gives 6,
        // which is raised to 10.
        sold_count /= 5;
        sold_count = System.Math.Max(10, sold_count);

        SellQuest quest = new SellQuest(id, sold_count, 1f);
        AddQuest(quest);

        Model.QuestsUpdated = true;
    }

    /// <summary>
    /// Same scheme as TryStartSellRandomQuest, but it counts from the _HAPPY statistics and builds
    /// a SatisfyQuest, which takes no reward scale.
    /// </summary>
    public static void TryStartSatisfyRandomQuest(string id) {
        if (!CanStartSatisfyQuest(id)) {
            return ;
        }
        int consumed_count = 0;
        {
            NDArray stat = Model.CurrentData.FactoryStats[id + "_HAPPY"].ToArray();
            consumed_count = Mathf.RoundToInt(np.sum(stat).ToArray<float>()[0]);
        }
        consumed_count /= 5;
        consumed_count = System.Math.Max(10, consumed_count);

        SatisfyQuest quest = new SatisfyQuest(id, consumed_count);
        AddQuest(quest);

        Model.QuestsUpdated = true;
    }

    /// <summary>
    /// Spawns the world-space CoinFX prefab showing the given sprite and returns its Coin
    /// component, or null when the prefab lacks a SpriteRenderer, Coin or child label, or when the
    /// sprite is null.
    /// </summary>
    public static Coin PlayCustomItemFXSprite(Sprite sp, Vector3 pos, int cou=1, int delay=0) { // for world objects
        GameObject prefab = Logic.GetPrefab("FX/CoinFX");
        GameObject go = GameObject.Instantiate(prefab, pos, Quaternion.identity);
        var spriteRenderer = go.GetComponent<SpriteRenderer>();

        if (spriteRenderer == null) {
            return null;
        }
        if (sp == null) {
            return null;
        }
        spriteRenderer.sprite = sp;
        var comp = spriteRenderer.GetComponent<Coin>();
        if (comp == null) {
            GameObject.DestroyImmediate(spriteRenderer.gameObject);
            return null;
        }
        comp.SetDelayCounter(delay);
        // Scales each axis so the sprite appears as large as a 64 by 64 pixel sprite would; for
        // example, a 128 by 32 sprite gets scale (0.5, 2, 1).
        var w = (int)spriteRenderer.sprite.rect.width;
        var h = (int)spriteRenderer.sprite.rect.height;
        var smallSide = 64.0f;
        spriteRenderer.transform.localScale = new Vector3(smallSide / w, smallSide / h, 1.0f);

        var tmp = spriteRenderer.GetComponentInChildren<TMP_Text>();
        if (tmp == null) {
            return null;
        }
        // The count label is visible only for more than one item, though its text is set either
        // way.
        tmp.gameObject.SetActive(cou > 1);
        tmp.text = "x" + cou.ToString();
        return comp;
    }
    /// <summary>
    /// UI counterpart using the CoinFXImage prefab with an Image. Unlike the world-space version it
    /// returns the GameObject, and it still returns it when the child label is missing.
    /// </summary>
    public static GameObject PlayCustomItemFXImage(Sprite sp, Vector3 pos, int cou = 1, float delay = 0.0f) { // for ui objects
        
        GameObject prefab = Logic.GetPrefab("FX/CoinFXImage");
        GameObject go = GameObject.Instantiate(prefab, pos, Quaternion.identity);
        var image = go.GetComponent<UnityEngine.UI.Image>();

        if (image == null) {
            return null;
        }
        if (sp == null) {
            return null;
        }
        image.sprite = sp;
        var comp = image.GetComponent<Coin>();
        if (comp == null) {
            GameObject.DestroyImmediate(image.gameObject);
            return null;
        }
        comp.SetDelayCounter(delay);
        var tmp = image.GetComponentInChildren<TMP_Text>();
        if (tmp == null) {
            return go;
        }
        tmp.gameObject.SetActive(cou > 1);
        tmp.text = "x" + cou.ToString();
        return go;
    }

    /// <summary>
    /// Records an achievement once in GlobalData and queues it for the platform manager; editor
    /// sessions and scenario games with loaded data never unlock anything.
    /// </summary>
    public static void UnlockAchievement(string id, bool force = false) {
        if (Model.IsEditor) {
            return;
        }
        if (Model.CurrentData != null && Model.IsScenario) {
            return;
        }
        // With force, the id is queued even when GainedAchievements already holds it.
        if (force) {
            Program.GogManager.AddAchievementToQueue(id);
        }
        if (Model.GlobalData.GainedAchievements.Contains(id) == false) {
            Model.GlobalData.GainedAchievements.Add(id);
            Program.GogManager.AddAchievementToQueue(id);

            // The popup event fires only for achievements found in StaticData and not marked
            // hidden; hidden or unknown ids are still stored and queued.
            var achievement = StaticData.Achievements.Find(i => i.Id == id);
            if (achievement == null) {
                return;
            }
            if (achievement.Hidden == false) {
                AddEvent(new AchievementGainedEvent(id));
                return ;
            }
            return ;
        }
    }

    /// <summary>
    /// Counts successful transactions and checks every threshold on each call; once a threshold has
    /// been passed, later calls stop at the GainedAchievements check in UnlockAchievement.
    /// </summary>
    public static void IncTransactionSuccess() {
        Model.CurrentData.TransactionSuccessCounter += 1;
        if (Model.CurrentData.TransactionSuccessCounter >= 10) {
            UnlockAchievement("10_CATS");
        }
        if (Model.CurrentData.TransactionSuccessCounter >= 100) {
            UnlockAchievement("100_CATS");
        }
        if (Model.CurrentData.TransactionSuccessCounter >= 10000) {
            UnlockAchievement("10000_CATS");
        }
    }

    /// <summary>
    /// Picks one variant from a semicolon-separated localized string, cycling by id: for "A;B;C" an
    /// id of 4 gives index 1, which is "B".
    /// </summary>
    public static string GetCatText(string key, int id) {
        var strings = TextResources.GetString(key).Split(';');
        var result = strings[id % strings.Length];
        return result;
    }

    /// <summary>
    /// Builds a random tavern researcher. On a 25% roll it tries a unique cat that is neither hired
    /// nor already in the tavern; otherwise it falls back to a weighted pick among non-unique cats.
    /// </summary>
    public static Researcher GenerateRandomResearcher(bool suggestion = false) {
        Researcher researcher = null;
        if (Random(0.0f, 1.0f) < 0.25f) {
            List<Researcher> uniqueCats = new List<Researcher>();
            foreach (var worker in StaticData.Researchers) {
                if (worker.Unique == false) {
                    continue;
                }
                if (Model.CurrentData.HiredUniqueCats.Contains(worker.Id)) {
                    continue;
                }
                bool need_add = true;
                foreach (var cat in Model.CurrentData.TavernResearchers) {
                    if (cat.Unique == false) {
                        continue;
                    }
                    if (cat.Id != worker.Id) {
                        continue;
                    }
                    need_add = false;
                    break;
                }
                if (need_add == false) {
                    continue;
                }
                uniqueCats.Add(worker);
            }
            // If every unique cat is taken, researcher stays null and the weighted fallback below
            // runs.
            if (uniqueCats.Count > 0) { // нашли уникального, верни его
                researcher = Logic.Clone(uniqueCats[(Logic.Random(0, uniqueCats.Count))]);
            }
        }

        if (researcher == null) {
            List<Researcher> nonUniqueCats = new List<Researcher>();
            foreach (var worker in StaticData.Researchers) {
                if (worker.Unique == false) {
                    nonUniqueCats.Add(worker);
                }
            }
            // Walks the list, accumulating weights until the running total reaches the roll. With
            // weights 3, 5 and 2 and a roll of 4, index 0 fails (3 < 4) and index 1 passes (3 + 5
            // = 8 >= 4), so the second cat is chosen.
            int weightSum = 0;
            foreach (var w in nonUniqueCats) {
                weightSum += w.Weight;
            }
            int choosedCatWeight = Logic.Random(0, weightSum);
            int curWeight = 0;
            int idx = 0;
            for (; idx < nonUniqueCats.Count; idx++) {
                if (nonUniqueCats[idx].Weight + curWeight >= choosedCatWeight) {
                    break;
                }
                curWeight += nonUniqueCats[idx].Weight;
            }

            researcher = Logic.Clone(nonUniqueCats[idx]);
        }

        // Random traits are applied to the object returned by Logic.Clone, with the suggestion
        // flag passed through.
        researcher.InitAsRandom(suggestion);

        return researcher;
    }

    public static Sprite GenerateResearcherSprite(Researcher cat) {
        return GenerateResearcherSprite(cat.BaseCatType, cat.MainFeature, cat.HeadFeature, cat.ExtraFeature);
    }

    /// <summary>
    /// Composites a researcher portrait from the base cat sprite and up to three feature layers.
    /// The result is cached under the four joined names, so each combination is built only once.
    /// </summary>
    public static Sprite GenerateResearcherSprite(string BaseCatType, string MainFeature, string HeadFeature, string ExtraFeature) {
        var key =  BaseCatType + "_" + MainFeature + "_" + HeadFeature + "_" + ExtraFeature;
        if (cachedResearchers.ContainsKey(key)) {
            return cachedResearchers[key];
        }

        Sprite baseCatSprite = GetResearcherSprite(BaseCatType);
        if (baseCatSprite == null) {
            return null;
        }

        Dictionary<string, Color[,]> sprites = new Dictionary<string, Color[,]>();
        if (baseCatSprite.texture == null) {
            return null;
        }
        // The output texture uses RGBA4444 without mipmaps, so colors are stored at 4 bits per
        // channel.
        var texture = new Texture2D(baseCatSprite.texture.width, baseCatSprite.texture.height, TextureFormat.RGBA4444, false);
        Color[,] pixelsMatrix = new Color[texture.width, texture.height];

        int width = texture.width;
        int height = texture.height;

        Color tranparentColor = Color.white;
        tranparentColor.a = 0.0f;
        // The flat pixel array is walked row by row into an [x, y] matrix, and pixels with alpha
        // at or below 0.03 become fully transparent white.
        Color[] pixelsArray = baseCatSprite.texture.GetPixels(0, 0, width, height);
        int arrayIdx = 0;

        for (int i = 0; i < height; i++) {
            for (int j = 0; j < width; j++) {
                var curPixel = pixelsArray[arrayIdx];
                if (curPixel.a > 0.03f) {
                    pixelsMatrix[j, i] = curPixel;
                } else {
                    pixelsMatrix[j, i] = tranparentColor;
                }
                arrayIdx++;
            }
        }
        
        Color[,] sprite = null;
        List<string> orderFeatures = new List<string>();

        // "NONE" means no layer for that slot. The head feature is skipped when its name equals
        // the main or extra one, because adding the same key twice to a Dictionary throws.
        if (MainFeature != "NONE") {
            sprite     = GetResearcherFeatureTexture(MainFeature);
            sprites.Add(MainFeature, sprite);
            orderFeatures.Add(MainFeature);
        }
        if (ExtraFeature != "NONE") {
            sprite      = GetResearcherFeatureTexture(ExtraFeature);
            sprites.Add(ExtraFeature, sprite);
            orderFeatures.Add(ExtraFeature);
        }
        if (HeadFeature != "NONE") {
            sprite      = GetResearcherFeatureTexture(HeadFeature);
            if (sprites.ContainsKey(HeadFeature) == false) {
                sprites.Add(HeadFeature, sprite);
                orderFeatures.Add(HeadFeature);
            }
        }

        if (sprites.Count > 0) {
            // Each feature matrix is indexed with the base texture's width and height, so it must
            // be at least that size. Feature pixels are blended over the current result by their
            // alpha: a background red of 1 under a feature red of 0 with alpha 0.25 gives 0.75,
            // and the resulting alpha is the larger of the two.
            foreach (var keyValue in sprites) {
                if (keyValue.Value == null) {
                    continue;
                }
                Color[,] curSprite = keyValue.Value;
                for (int i = 0; i < width; i++) {
                    for (int j = 0; j < height; j++) {
                        Color curPixel = curSprite[i, j];
                        if (curPixel.a <= 0.03f) {
                            continue;
                        }
                        Color fonPixel = pixelsMatrix[i, j];
                        curPixel.r = fonPixel.r * (1.0f - curPixel.a) + curPixel.r * curPixel.a;
                        curPixel.g = fonPixel.g * (1.0f - curPixel.a) + curPixel.g * curPixel.a;
                        curPixel.b = fonPixel.b * (1.0f - curPixel.a) + curPixel.b * curPixel.a;
                        curPixel.a = Mathf.Max(curPixel.a, fonPixel.a);
                        pixelsMatrix[i, j] = curPixel;
                    }
                }
            }
        } else if (sprites.Count == 1 && sprites[orderFeatures[0]] != null) {
            Color[,] curSprite = sprites[orderFeatures[0]];
            for (int i = 0; i < width; i++) {
                for (int j = 0; j < height; j++) {
                    Color curPixel = curSprite[i, j];
                    if (curPixel.a <= 0.03f) {
                        continue;
                    }
                    Color fonPixel = pixelsMatrix[i, j];
                    curPixel.r = fonPixel.r * (1.0f - curPixel.a) + curPixel.r * curPixel.a;
                    curPixel.g = fonPixel.g * (1.0f - curPixel.a) + curPixel.g * curPixel.a;
                    curPixel.b = fonPixel.b * (1.0f - curPixel.a) + curPixel.b * curPixel.a;
                    curPixel.a = Mathf.Max(curPixel.a, fonPixel.a);
                    pixelsMatrix[i, j] = curPixel;
                }
            }
        }

        // Flattens the matrix back into row order for SetPixels, again clearing near-transparent
        // pixels.
        Color[] result = new Color[width * height];
        arrayIdx = 0;
        for (int i = 0; i < height; i++) {
            for (int j = 0; j < width; j++) {
                if (pixelsMatrix[j, i].a > 0.03) {
                    result[arrayIdx] = pixelsMatrix[j, i];
                } else {
                    result[arrayIdx] = tranparentColor;
                }
                arrayIdx++;
            }
        }
        texture.SetPixels(0, 0, width, height, result);
        texture.Apply();
        
        // The sprite is centered and uses 64 pixels per unit.
        baseCatSprite = Sprite.Create(texture, new Rect(0.0f, 0.0f, width, height), new Vector2(0.5f, 0.5f), 64.0f);
        cachedResearchers.Add(key, baseCatSprite);
        return baseCatSprite;
    }

    /// <summary>
    /// Returns the color for a cluster id, or gray for -1. Colors are read once from the UI colors
    /// CLUSTER_COLOR_1, CLUSTER_COLOR_2 and so on, stopping at the first one that is missing.
    /// </summary>
    public static Color GetClusterColor(int id) {
        if (id == -1) {
            return Color.gray;
        }
        if (clusterColorsDict == null) {
            clusterColorsDict = new Dictionary<int, Color>();
            int i = 1;
            var col = Logic.GetUIColor("CLUSTER_COLOR_" + i.ToString());
            while (col != null) {
                clusterColorsDict.Add(i, col.AsNormalizedFloat());
                i++;
                col = Logic.GetUIColor("CLUSTER_COLOR_" + i.ToString());
            }
        }
        // Ids wrap around the table starting from 1: with 4 colors, id 6 maps to (5 % 4) + 1 = 2.
        // At least one color must exist, since a modulo by a zero count throws.
        id = ((id - 1) % clusterColorsDict.Count) + 1;
        return clusterColorsDict[id];
    }
    /// <summary>
    /// Territory counterpart, returning white for -1. Its table starts at TERRITORY_COLOR_0 and ids
    /// wrap with a plain modulo, so with 5 colors id 7 maps to 2.
    /// </summary>
    public static Color GetTerritoryColor(int id) {
        if (id == -1) {
            return Color.white;
        }
        if (territoryColorsDict == null) {
            territoryColorsDict = new Dictionary<int, Color>();
            int i = 0;
            var col = Logic.GetUIColor("TERRITORY_COLOR_" + i.ToString());
            while (col != null) {
                territoryColorsDict.Add(i, col.AsNormalizedFloat());
                i++;
                col = Logic.GetUIColor("TERRITORY_COLOR_" + i.ToString());
            }
        }
        id = id % territoryColorsDict.Count;
        return territoryColorsDict[id];
    }

    /// <summary>
    /// Parses the semicolon-separated ImpassableBioms setting once and caches it; empty entries,
    /// such as the one after a trailing semicolon, are dropped.
    /// </summary>
    public static List<string> GetImpassableBiomsList() {
        if (ImpassableArray != null) {
            return ImpassableArray;
        }
        ImpassableArray = new List<string>();
        var bioms = StaticData.Settings.ImpassableBioms.Split(';');
        for (int i = 0; i < bioms.Length; i++) {
            if (bioms[i].Length <= 0) {
                continue;
            }
            ImpassableArray.Add(bioms[i]);
        }
        return ImpassableArray;
    }

    /// <summary>
    /// Decides from a cell's corner decoration objects whether point c inside that cell can be
    /// stood on. Cells owned by a territory are refused outright.
    /// </summary>
    public static bool IsWalkableVisually(Vector3 c, Vector3Int cell) {
        if (Model.CurrentData.Territories[cell.x, cell.y] != 0) {
            return false;
        }

        var goArr = Map.MapLayers[cell.z].Corners[cell.x, cell.y];
        if (goArr == null) {
            return true;
        }
        if (goArr.Count == 0) {
            return true;
        }

        // When a building stands on the player's current cell, any point counts as walkable here.
        if (Map.MapLayers[Model.CurrentData.PlayerCell.z].Buildings[Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y] != null) {
            return true; // если под ногами что-то есть, то было бы странно, если бы исследователь не мог по этому гулять
        }

        if (Model.ForcePlayerUnstuck) {
            return true;
        }

        // While the jetpack is in use, walkability depends only on whether the JETPACK research is
        // complete.
        if (Model.UsingJetPack) {
            var jetpack = Model.CurrentData.Researches.Find(i => i.Id == "JETPACK");
            return jetpack.CurResearchProgress >= jetpack.ResearchCost;
        }

        bool needBlockTL = false;
        bool needBlockTR = false;
        bool needBlockBL = false;
        bool needBlockBR = false;
        // For each impassable biome, records which of the four corner quadrants holds an object
        // whose name contains the biome plus _TL, _TR, _BL or _BR. A WOOD_OCEAN object in the cell
        // skips every biome, so no corner gets blocked.
        foreach (var bName in GetImpassableBiomsList()) {
            if (goArr.Find(obj => { 
                return obj != null && obj.name.Contains("WOOD_OCEAN"); 
            } ) != null) {
                continue; // на воде можно ходить как угодно
            }
            if (needBlockTL == false) {
                needBlockTL = (goArr.Find(obj => {
                    return obj != null && obj.name.Contains(bName + "_TL");
                }) != null);
            }
            if (needBlockTR == false) {
                needBlockTR = (goArr.Find(obj => {
                    return obj != null && obj.name.Contains(bName + "_TR");
                }) != null);
            }
            if (needBlockBL == false) {
                needBlockBL = (goArr.Find(obj => {
                    return obj != null && obj.name.Contains(bName + "_BL");
                }) != null);
            }
            if (needBlockBR == false) {
                needBlockBR = (goArr.Find(obj => {
                    return obj != null && obj.name.Contains(bName + "_BR");
                }) != null);
            }
        }
        int cornersBlockedCounter = 0;
        if (needBlockTL) {
            cornersBlockedCounter++;
        }
        if (needBlockTR) {
            cornersBlockedCounter++;
        }
        if (needBlockBL) {
            cornersBlockedCounter++;
        }
        if (needBlockBR) {
            cornersBlockedCounter++;
        }
        // With two or more blocked corners the cell is treated as walkable; only a single blocked
        // corner limits movement.
        if (cornersBlockedCounter > 1) {
            return true;
        }
        var vecForPointToTile = c - cell;
        var maxValToCenter = 0.4f;
        if (needBlockTR && vecForPointToTile.x + vecForPointToTile.y > maxValToCenter) {
            return false;
        }
        if (needBlockTL && vecForPointToTile.y - vecForPointToTile.x > maxValToCenter) {
            return false;
        }
        if (needBlockBR && vecForPointToTile.y - vecForPointToTile.x < -maxValToCenter) {
            return false;
        }
        if (needBlockBL && vecForPointToTile.x + vecForPointToTile.y < -maxValToCenter) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Full walkability test for point c in a cell. The editor allows everything and territory
    /// cells are refused. Impassable biomes pass only when unstuck or with a finished jetpack. Then
    /// the visual corner test and the building footprint test run in turn.
    /// </summary>
    public static bool IsWalkable(Vector3 c, Vector3Int cell, bool ignoreVisual = false) {
        if (Model.IsEditor) {
            return true;
        }
        if (Model.CurrentData.Territories[cell.x, cell.y] != 0) {
            return false;
        }
        // Matching against the raw setting string relies on each biome name being followed by a
        // semicolon.
        if (StaticData.Settings.ImpassableBioms.Contains(Model.CurrentData.Bioms[cell.z][cell.x, cell.y] + ";")) {
            if (Model.ForcePlayerUnstuck) {
                return true;
            }
            if (Model.UsingJetPack == false) {
                return false;
            }
            // Even with a finished jetpack, the footprint test against GetBuildingClamp(cell) must
            // also pass.
            var jetpack = Model.CurrentData.Researches.Find(i => i.Id == "JETPACK");
            return (jetpack.CurResearchProgress >= jetpack.ResearchCost) && IsWalkable(GetBuildingClamp(cell), c);
        }
        // With ignoreVisual set, the corner-object test is skipped and only the building check
        // remains.
        if (ignoreVisual == false) {
            if (IsWalkableVisually(c, cell) == false) {
                return false;
            }
        }
        return IsWalkable(GetBuildingClamp(cell), c);
    }

    /// <summary>
    /// Tests a point against a building's footprint. Missing, walkable and blueprint buildings
    /// never block.
    /// </summary>
    public static bool IsWalkable(Building building, Vector3 c) {
        if (building == null || building.Data.Walkable || building.Blueprint == true) {
            return true;
        }
        // minBound and maxBound each take a whole tile whenever it is lower, or higher, on either
        // axis. Both bounds are then pushed outward by 0.39 on each axis.
        Vector3 minBound = Vector3.one * 2147483647;
        Vector3 maxBound = Vector3.one * -2147483647;
        foreach (var v in building.tiles) {
            if (v.x < minBound.x || v.y < minBound.y) {
                minBound = (Vector3)v;
            }
            if (v.x > maxBound.x || v.y > maxBound.y) {
                maxBound = (Vector3)v;
            }
        }
        minBound.x += -0.39000002f;
        maxBound.x -= -0.39000002f;
        minBound.y += -0.39000002f;
        maxBound.y -= -0.39000002f;

        // Points outside the widened box are walkable.
        if (c.x < minBound.x) {
            return true;
        }
        if (c.y < minBound.y) {
            return true;
        }
        if (c.x > maxBound.x) {
            return true;
        }
        if (c.y > maxBound.y) {
            return true;
        }
        // Inside the box, a one-tile building blocks only a radius of 0.4 around its coordinate: a
        // point 0.3 away on each axis lies about 0.42 away and is allowed. Larger buildings block
        // the whole box.
        if (building.Data.Width * building.Data.Height == 1) {
            Vector3 v = (Vector3)building.Coordinate - c;
            v.z = 0.0f;
            return v.magnitude > 0.4; // так можно будет только приближаться к одноклеточному строению
        }
        return false;
    }

    /// <summary>
    /// Returns the corner of the building's outer edge nearest the player, choosing each axis
    /// independently.
    /// </summary>
    public static Vector3 ClosestCorner(Building b) {
        Vector3 minBound = Vector3.one * int.MaxValue;
        Vector3 maxBound = Vector3.one * int.MinValue;
        foreach (var v in b.tiles) {
            if (v.x < minBound.x || v.y < minBound.y) {
                minBound.x = v.x;
                minBound.y = v.y;
            }
            if (v.x > maxBound.x || v.y > maxBound.y) {
                maxBound.x = v.x;
                maxBound.y = v.y;
            }
        }
        minBound.z = 0.0f;
        maxBound.z = 0.0f;
        // Tile centers are moved out by half a tile to reach the outer edge. For x bounds of 2.5
        // and 4.5 and a player at x 3, the distances are 0.5 and 1.5, so x becomes 2.5.
        minBound.x += -0.5f;
        maxBound.x -= -0.5f;
        minBound.y += -0.5f;
        maxBound.y -= -0.5f;
        var result = Vector3.zero;
        var minX = Mathf.Abs(minBound.x - Model.CurrentData.PlayerPos.x);
        var maxX = Mathf.Abs(maxBound.x - Model.CurrentData.PlayerPos.x);
        var minY = Mathf.Abs(minBound.y - Model.CurrentData.PlayerPos.y);
        var maxY = Mathf.Abs(maxBound.y - Model.CurrentData.PlayerPos.y);
        result = maxBound;
        if (minX < maxX) {
            result.x = minBound.x;
        }
        if (minY < maxY) {
            result.y = minBound.y;
        }
        return result;
    }

    /// <summary>
    /// Builds the four outer corners from the per-axis tile extents and returns the nearest one
    /// lying ahead in the direction from startPos to movePos.
    /// </summary>
    public static Vector3 ClosestCorner(Building b, Vector3 startPos, Vector3 movePos) {
        Vector3 minBound = Vector3.one * int.MaxValue;
        Vector3 maxBound = Vector3.one * int.MinValue;
        foreach (var v in b.tiles) {
            if (v.x < minBound.x) {
                minBound.x = v.x;
            }
            if (v.y < minBound.y) {
                minBound.y = v.y;
            }
            if (v.x > maxBound.x) {
                maxBound.x = v.x;
            }
            if (v.y > maxBound.y) {
                maxBound.y = v.y;
            }
        }
        minBound.z = 0.0f;
        maxBound.z = 0.0f;
        minBound.x += -0.5f;
        maxBound.x -= -0.5f;
        minBound.y += -0.5f;
        maxBound.y -= -0.5f;
        var points = new List<Vector3>();
        points.Add(minBound);
        points.Add(maxBound);
        points.Add(new Vector3(minBound.x, maxBound.y, 0.0f));
        points.Add(new Vector3(maxBound.x, minBound.y, 0.0f));
        return GetClosestPointInDirectionOutside(points, startPos, movePos);
    }

    /// <summary>
    /// Keeps the points whose offset from startPos has the same sign as the movement on every axis
    /// that moves by more than 0.01, then returns the nearest of them. Mathf.Sign treats 0 as
    /// positive.
    /// </summary>
    public static Vector3 GetClosestPointInDirectionOutside(List<Vector3> points, Vector3 startPos, Vector3 endPos) {
        var dir = endPos - startPos;
        bool xMove = Mathf.Abs(dir.x) > 0.01f;
        bool yMove = Mathf.Abs(dir.y) > 0.01f;
        // If no point qualifies, this far-away start value is returned. Example: from (0,0) toward
        // (1,0) only x moves. Among (2,1), (-1,1) and (3,-2), the point (-1,1) is dropped, and
        // (2,1) at about 2.24 beats (3,-2) at about 3.61.
        var BestMatch = new Vector3(int.MaxValue, int.MaxValue);
        foreach (var point in points) {
            var dirCur = point - startPos;
            int signErrorCounter = 0;
            if (xMove && Mathf.Sign(dirCur.x) != Mathf.Sign(dir.x)) {
                signErrorCounter++;
            }
            if (yMove && Mathf.Sign(dirCur.y) != Mathf.Sign(dir.y)) {
                signErrorCounter++;
            }
            if (signErrorCounter < 1) {
                if ((startPos - BestMatch).magnitude > (point - startPos).magnitude) {
                    BestMatch = point;
                }
            }
        }
        return BestMatch;
    }


    /// <summary>
    /// Scans every cell of the layer for the one nearest pos that is neither territory nor an
    /// impassable biome; the cost grows with width times height.
    /// </summary>
    public static Vector3 ClosestTile(Vector3Int pos) {
        var cur = float.MaxValue;
        var cell = Vector3Int.one * int.MaxValue;
        for (int i = 0; i < Map.MapLayers[pos.z].Width; i++) {
            for (int j = 0; j < Map.MapLayers[pos.z].Height; j++) {
                if (Model.CurrentData.Territories[i, j] != 0) {
                    continue;
                }
                if (StaticData.Settings.ImpassableBioms.Contains(Model.CurrentData.Bioms[pos.z][i, j] + ";")) {
                    continue;
                }
                var dist = (new Vector3(i, j, pos.z) - pos).magnitude;
                if (dist < cur) {
                    cur = dist;
                    cell = new Vector3Int(i, j, pos.z);
                }
            }
        }
        // The found cell center is returned if it is walkable; otherwise ClosestCorner of
        // GetBuildingClamp for that cell is returned.
        if (Logic.IsWalkable(cell, cell)) {
            return cell;
        }
        return ClosestCorner(Logic.GetBuildingClamp(cell));
    }
}
