/*
 * Holds static helpers shared across the game: JSON cloning, lookups against StaticData, loading
 * of sprites, textures and prefabs from Resources, minimap texture drawing, and objective progress
 * checks. Most lookups build a static dictionary on first use and reuse it for every later call,
 * so results stay cached for the life of the process. Several methods read Model.CurrentData and
 * Map, so a game has to be loaded before they are called. StartPopulateObjectsPool is the
 * exception: it runs as a coroutine before a game loads and stops once Model.CurrentData is set.
 */
using Localization;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Logic : ActiveComponent {
    /// <summary>
    /// Built on first call to GetUIColor and keyed by the hash of each color Id, not by the Id
    /// string itself.
    /// </summary>
    static Dictionary<int, UIColor> cachedColors;
    /// <summary>
    /// Same keys as cachedColors, but holds each color already converted by AsNormalizedFloat.
    /// </summary>
    static Dictionary<int, Color>   cachedColorsAsNormalizedFlaots;
    /// <summary>
    /// Remembers both hits and misses for IsItem, so StaticData.Items is scanned at most once per
    /// distinct string. Nothing here clears it.
    /// </summary>
    static Dictionary<string, bool> isItemCached = new Dictionary<string, bool>();
    static Dictionary<string, bool> isBiomCached = new Dictionary<string, bool>();
    static Dictionary<string, bool> isCollectBiomCached = new Dictionary<string, bool>();
    public static GameObject        PrePopulateRoot;
    static Dictionary<string, Sprite[]>         cachedSpriteLists = new Dictionary<string, Sprite[]>();
    /// <summary>
    /// One list of 16 per-sprite color grids for each texture path read by
    /// GetCharacterTexturesAsColors.
    /// </summary>
    static Dictionary<string, List<Color[,]>>   cachedTexture2DAsColorsLists;
    /// <summary>
    /// Reusable scratch buffer for GetCharacterTexturesAsColors. It is created on first use with
    /// the first texture's width and kept for later paths.
    /// </summary>
    static Color[,]                             colorMatrix;
    static Texture2D                            chcracterTexture2D;
    static Dictionary<string, Sprite> cachedSprites;
    static Dictionary<string, Texture2D> cachedTextures;
    public static Dictionary<string, GameObject> loadedPrefabs = new Dictionary<string, GameObject>();
    static List<GameObject> CloudPrefabs;
    static Dictionary<string, CollectBiom> CollectBioms = new Dictionary<string, CollectBiom>();
    static List<string[,]> map;
    /// <summary>
    /// Side length, in map cells, of the ruin marker that CreateMapSprite draws from each ruin
    /// start point.
    /// </summary>
    public static int RuinSize = 10;

    /// <summary>
    /// Deep copy through a JSON round trip with the shared serializer settings. Only members those
    /// settings serialize survive the copy.
    /// </summary>
    public static T Clone<T>(object obj) {
        return Logic.DeserializeObject<T>(Logic.SerializeObject(obj));
    }

    public static T Clone<T>(T from) {
        return Logic.DeserializeObject<T>(Logic.SerializeObject(from));
    }

    public static string SerializeObject(object obj) {
        return JsonConvert.SerializeObject(obj, Formatting.None, GlobalSettings.SerializerSettings);
    }

    public static T DeserializeObject<T>(string json) {
        return JsonConvert.DeserializeObject<T>(json, GlobalSettings.SerializerSettings);
    }

    /// <summary>
    /// Matches by the hash of each entry's Id, so callers pass the Id's GetHashCode rather than the
    /// Id string.
    /// </summary>
    static T FindItemByHash<T>(int hash, List<T> list) where T : BaseKeyData {
        return list.Find((T y) => {
            return y.Id.GetHashCode() == hash;
        });
    }

    /// <summary>
    /// Unlike the other Is* checks below, this one is not cached and scans StaticData.BaseCatTypes
    /// on every call.
    /// </summary>
    public static bool IsCat(string type) {
        foreach (var cat in StaticData.BaseCatTypes) {
            if (cat.Id == type)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The first query for a type scans StaticData.Items and stores the answer, true or false.
    /// Later queries for that type return the stored answer without scanning again.
    /// </summary>
    public static bool IsItem(string type) {
        if (isItemCached.ContainsKey(type))
            return isItemCached[type];

        foreach (var item in StaticData.Items) {
            if (item.Id == type) {
                isItemCached.Add(type, true);
                return true;
            }
        }

        isItemCached.Add(type, false);
        return false;
    }

    public static bool IsBiom(string type) {
        if (isBiomCached.ContainsKey(type))
            return isBiomCached[type];

        foreach (var biom in StaticData.Bioms) {
            if (biom.Id == type) {
                isBiomCached.Add(type, true);
                return true;
            }
        }

        isBiomCached.Add(type, false);
        return false;
    }

    public static bool IsCollectBiom(string type) {
        if (isCollectBiomCached.ContainsKey(type))
            return isCollectBiomCached[type];

        foreach (var item in StaticData.CollectBioms) {
            if (item.Id == type) {
                isCollectBiomCached.Add(type, true);
                return true;
            }
        }

        isCollectBiomCached.Add(type, false);
        return false;
    }

    public static UIColor GetUIColor(string keyName) {
        return GetUIColor(keyName.GetHashCode());
    }

    /// <summary>
    /// The dictionary is built from StaticData.Colors on the first call, so color Ids must be
    /// unique, because Dictionary.Add throws on a repeated key. An unknown hash returns null.
    /// </summary>
    public static UIColor GetUIColor(int hash) {
        if (cachedColors == null) {
            cachedColors = new Dictionary<int, UIColor>();
            foreach (var item in StaticData.Colors) {
                cachedColors.Add(item.Id.GetHashCode(), item);
            }
        }

        if (!cachedColors.ContainsKey(hash))
            return null;

        return cachedColors[hash];
    }

    public static Color GetUIColorAsNormalizaedFloat(string keyName) {
        return GetUIColorAsNormalizaedFloat(keyName.GetHashCode());
    }

    /// <summary>
    /// An unknown hash returns Color.white instead of null, so callers can use the result directly
    /// as a pixel color.
    /// </summary>
    public static Color GetUIColorAsNormalizaedFloat(int hash) {
        if (cachedColorsAsNormalizedFlaots == null) {
            cachedColorsAsNormalizedFlaots = new Dictionary<int, Color>();
            foreach (var item in StaticData.Colors) {
                cachedColorsAsNormalizedFlaots.Add(item.Id.GetHashCode(), item.AsNormalizedFloat());
            }
        }

        if (!cachedColorsAsNormalizedFlaots.ContainsKey(hash))
            return Color.white;

        return cachedColorsAsNormalizedFlaots[hash];
    }

    /// <summary>
    /// Coroutine that warms the object pools before a game is loaded. It waits one second, then
    /// creates buildings, items and hybrids in the counts stored from the last save. Every loop
    /// stops as soon as Model.CurrentData becomes non-null.
    /// </summary>
    public static IEnumerator StartPopulateObjectsPool() {
        yield return new WaitForSeconds(1F);
        // One delay object is reused for all yields. Yielding spreads the instantiation over
        // several frames.
        WaitForSeconds delay = new WaitForSeconds(0.033333335f);

        Dictionary<BuildingData, int> preload = new Dictionary<BuildingData, int>();
        // Maps each building type in the last save to the number of instances to pre-create. STOCK
        // entries and types that GetCraftableObject cannot resolve are skipped.
        foreach (var item in Model.GlobalData.LastSaveBuildings) {
            if (item.Key != "STOCK") {
                var data = GetCraftableObject(item.Key);
                if (data != null)
                    preload.Add(data, item.Value);
            }
        }

        if (PrePopulateRoot == null)
            PrePopulateRoot = GameObject.Find("PrePopulateRoot");

        foreach (var pair in preload) {
            for (int i = 0; i < pair.Value; i++) {
                if (Model.CurrentData != null)
                    break;
                // Each building is created, initialised, parented under PrePopulateRoot and
                // returned to the pool at once, so the pool holds it ready for reuse.
                var bldView = GetOrCreateBuildingObject(pair.Key.Id, pair.Key.Type, true);
                bldView.Init(pair.Key, true); 
                bldView.gameObject.transform.SetParent(PrePopulateRoot.transform);
                ReturnBuildingToPool(bldView);
                // Pauses after indices 0, 15, 30 and so on. For example, 40 buildings of one type
                // give three pauses.
                if (i % 15 == 0)
                    yield return delay;
            }

            if (Model.CurrentData != null)
                break;
        }

        for (int i = 0; i < Model.GlobalData.LastItems; i++) {
            if (Model.CurrentData != null)
                break;
            var itemGO = GetOrCreateItemObject("ITEM", true);
            itemGO.gameObject.transform.SetParent(PrePopulateRoot.transform);
            ReturnItemToPool(itemGO, false);
            if (i % 15 == 0)
                yield return delay;
        }

        for (int i = 0; i < Model.GlobalData.LastHybrids; i++) {
            if (Model.CurrentData != null)
                break;
            // Hybrids are only created and parented here, and pause every 50 instead of every 15.
            var hybridGO = GetOrCreateHybrid(Vector3.zero, true, null);
            hybridGO.gameObject.transform.SetParent(PrePopulateRoot.transform);
            if (i % 50 == 0)
                yield return delay;
        }
    }

    public static void TryAddToJsonSaveBuffer(Building b) {
        Model.JsonSavingBuffer.TryAdd(b);
    }

    /// <summary>
    /// Blueprint requests try, in order: a dedicated BLUEPRINT_&lt;type&gt;_&lt;rotation&gt;
    /// sprite, then the first frame of the Buildings/&lt;type&gt;_&lt;rotation&gt; sheet, then
    /// GetBuildingSpriteWithRotation. Each of these returns a single sprite. For example, type BELT
    /// with rotation 1 first tries BLUEPRINT_BELT_1.
    /// </summary>
    public static Sprite[] GetBuildingsSpriteWithRotation(string buildingType, int rotation, bool blueprint = false) {
        if (blueprint) {
            var bpSpr = GetBuildingSprite("BLUEPRINT_" + buildingType + "_" + rotation, false);
            if (bpSpr != null)
                return new Sprite[] { bpSpr };
            var singleSpr = GetSprites("Buildings/" + buildingType + "_" + rotation);
            if (singleSpr.Length == 0) {
                var spr = GetBuildingSpriteWithRotation(buildingType, rotation);
                return new Sprite[] { spr };
            }
            return new Sprite[] { singleSpr[0] };
        }

        // Non-blueprint requests return the whole rotation sheet, so animated frames are kept. If
        // that sheet is empty, they fall back to the base building sprite.
        var sprites = GetSprites("Buildings/" + buildingType + "_" + rotation);
        if (sprites != null && sprites.Length > 0)
            return sprites;

        var sprite = GetBuildingSprite(buildingType, false);
        return new Sprite[] { sprite };
    }

    /// <summary>
    /// Only records a link event, with the key and the current game type when a game is loaded. No
    /// URL is opened here.
    /// </summary>
    public static void OpenUrl(string key) {
        var dict = new Dictionary<string, object>();
        dict.Add("id", key);
        if (Model.CurrentData != null)
            dict.Add("gameType", Model.CurrentData.GameType);

        Program.Amp.Event("link", dict);
    }

    public static void OpenSurvey() {
        var dict = new Dictionary<string, object>();
        dict.Add("id", "SURVEY_URL");
        if (Model.CurrentData != null)
            dict.Add("gameType", Model.CurrentData.GameType);

        Program.Amp.Event("link", dict);

        // The survey address is appended with the short program version.
        Application.OpenURL(TextResources.GetString("SURVEY_URL") + Program.GetShortVersion());
    }

    public static void OpenVideo() {
        var dict = new Dictionary<string, object>();
        dict.Add("id", "SHARE_VIDEO_URL");
        if (Model.CurrentData != null)
            dict.Add("gameType", Model.CurrentData.GameType);

        Program.Amp.Event("link", dict);

        Application.OpenURL(TextResources.GetString("SHARE_VIDEO_URL"));
    }

    /// <summary>
    /// Resources.LoadAll returns an empty array for a missing folder, and that empty array is
    /// cached too, so the path is not retried.
    /// </summary>
    public static Sprite[] GetSprites(string path) {
        if (cachedSpriteLists == null)
            cachedSpriteLists = new Dictionary<string, Sprite[]>();

        if (cachedSpriteLists.ContainsKey(path))
            return cachedSpriteLists[path];

        var spriteList = Resources.LoadAll<Sprite>(path);
        cachedSpriteLists.Add(path, spriteList);
        return spriteList;
    }

    /// <summary>
    /// Splits a square sheet into a 4 by 4 grid of color grids. For example, a 256-pixel-wide
    /// texture gives 16 grids of 64 by 64. The result is cached per path, including an empty list
    /// when the texture is missing.
    /// </summary>
    public static List<Color[,]> GetCharacterTexturesAsColors(string path) {
        if (cachedTexture2DAsColorsLists == null)
            cachedTexture2DAsColorsLists = new Dictionary<string, List<Color[,]>>();

        if (cachedTexture2DAsColorsLists.ContainsKey(path))
            return cachedTexture2DAsColorsLists[path];

        List<Color[,]> colorLists = new List<Color[,]>();
        chcracterTexture2D = Resources.Load<Texture2D>(path);
        if (chcracterTexture2D != null) {
            int width = chcracterTexture2D.width;
            // The texture is treated as square, so width is also used as the height.
            int widthPerSprite = width / 4;
            // Reading raw texture data requires the texture to be readable and stored as 32-bit
            // color.
            var colors = chcracterTexture2D.GetRawTextureData<Color32>();

            if (colorMatrix == null)
                colorMatrix = new Color[width, width];

            for (int x = 0; x < width; x++) {
                for (int y = 0; y < width; y++) {
                    // Raw data is laid out row by row. Here the first index is the texture row and
                    // the second is the column.
                    colorMatrix[x, y] = colors[x * width + y];
                }
            }

            Color transparent = Color.white;
            transparent.a = 0;
            Color readColor = Color.white;

            for (int sprX = 0; sprX < 4; sprX++) {
                for (int sprY = 0; sprY < 4; sprY++) {
                    Color[,] sprColors = new Color[widthPerSprite, widthPerSprite];
                    for (int x = 0; x < widthPerSprite; x++) {
                        for (int y = 0; y < widthPerSprite; y++) {
                            int offsetX = sprX * widthPerSprite;
                            // The sprite row counts from the top of the sheet: sprY 0 reads the
                            // highest band, offset 3 times widthPerSprite.
                            int offsetY = (3 - sprY) * widthPerSprite;
                            readColor = colorMatrix[x + offsetX, y + offsetY];
                            // Pixels with alpha at or below 0.03 become fully transparent white,
                            // which removes faint edge noise.
                            if (readColor.a > 0.03f) {
                                // The indices are swapped when writing, so each grid comes out as
                                // [column, row] again.
                                sprColors[y, x] = readColor;
                            } else {
                                sprColors[y, x] = transparent;
                            }
                        }
                    }

                    colorLists.Add(sprColors);
                }
            }

            // The list is filled with sprX as the outer loop. Reversing it puts the sprite with
            // sprX 3 and sprY 3 first.
            colorLists.Reverse();
        }

        cachedTexture2DAsColorsLists.Add(path, colorLists);

        return colorLists;
    }

    /// <summary>
    /// A specific &lt;Id&gt;_PIXEL_COLOR entry wins. Otherwise the first matching category decides,
    /// in the order shown. For example, a Cluster building that is also a service building gets
    /// HYBRID_ML.
    /// </summary>
    public static string GetBuildingMapColorId(Building b) {
        string id = "";
        string findId = b.Data.Id + "_PIXEL_COLOR";
        var color = StaticData.Colors.Find(i => i.Id == findId);
        if (color != null)
            return findId;

        if (b.Data.Cluster || b.Data.Type == "RESEARCH" || b.Data.Type == "SHOP") {
            id = "HYBRID_ML";
        } else if (b.IsServiceBuilding) {
            id = "HYBRID_SERVICE";
        } else if (b.Data.Type == "CRAFT" || b.Data.Type == "COLLECT" || 
            b.Data.Type == "GENERATOR" || b.IsCraftingBuilding()) {
            id = "HYBRID_PROD";
        } else if (b.IsTransporter || b.IsManipulator) {
            id = "HYBRID_LOG";
        } else if (b.IsStock()) {
            id = "HYBRID_STOCK";
        } else {
            id = "HYBRID_RESOURCE";
        }

        return id;
    }

    public static Color GetBuildingMapColor(Building b) {
        return GetUIColor(GetBuildingMapColorId(b)).AsNormalizedFloat();
    }

    /// <summary>
    /// Draws two textures, each cell as a mapScale by mapScale block. Layer 0 goes to the first
    /// texture and layer 1 to the second. Ruin outlines, trade markers and territory borders are
    /// then painted over the base colors, in that order, so later passes overwrite earlier ones.
    /// </summary>
    public static QuadPair<Sprite, Texture2D, Sprite, Texture2D> CreateMapSprite(List<string[,]> map, List<string[,]> res,
        int[,] territories = null, List<Vector3Int> ruinsStartPoints = null, int mapScale = 4) {
        // Both textures take their size from layer 0, so every layer and the territories grid must
        // be at least w by h.
        int w = map[0].GetLength(0);
        int h = map[0].GetLength(1);
        var mapTex = new Texture2D(w * mapScale, h * mapScale, TextureFormat.RGBA4444, false);
        var resTex = new Texture2D(w * mapScale, h * mapScale, TextureFormat.RGBA4444, false);
        // One shared block of pixels is refilled for every SetPixels call.
        Color[] col = new Color[mapScale * mapScale];
        Color c;
        for (int x = 0; x < w; x++) {
            for (int y = 0; y < h; y++) {
                c = Color.black;
                // Resource cells use their own color. TRADE and CAT_ARCHIVE cells show the ground
                // color here and are drawn later as outlined squares.
                if (res == null || res[0][x, y].Length == 0 || 
                    res[0][x, y].Contains("TRADE") || res[0][x, y].Contains("CAT_ARCHIVE"))
                    c = Logic.GetUIColorAsNormalizaedFloat(map[0][x, y] + "_PIXEL_COLOR");
                else
                    c = GetUIColorAsNormalizaedFloat(res[0][x, y] + "_PIXEL_COLOR");

                // Blending with black, whose alpha is 1, darkens locked cells by a quarter. For
                // example, (0.8, 0.4, 0.2, 1) becomes (0.6, 0.3, 0.15, 1).
                if (territories != null && territories[x,y] != 0)
                    c = c * 0.75f + Color.black * 0.25f;

                for (int i = 0; i < col.Length; i++) {
                    col[i] = c;
                }
                mapTex.SetPixels(x * mapScale, y * mapScale, mapScale, mapScale, col);
                c = Color.black;
                if (res == null || res[1][x, y].Length == 0)
                    c = GetUIColorAsNormalizaedFloat(map[1][x, y] + "_PIXEL_COLOR");
                else
                    c = GetUIColorAsNormalizaedFloat(res[1][x, y] + "_PIXEL_COLOR");

                if (territories != null && territories[x, y] != 0)
                    c = c * 0.75f + Color.black * 0.25f;

                for (int i = 0; i < col.Length; i++) {
                    col[i] = c;
                }
                resTex.SetPixels(x * mapScale, y * mapScale, mapScale, mapScale, col);
            }
        }

        if (ruinsStartPoints != null) {
            foreach (var ruinPoint in ruinsStartPoints) {
                // Paints a RuinSize square but skips the ring one cell inside its edge. With size
                // 10 this leaves a solid outer border, a one-cell gap and a 6 by 6 core.
                for (int x = ruinPoint.x; x < ruinPoint.x + RuinSize; x++) {
                    for (int y = ruinPoint.y; y < ruinPoint.y + RuinSize; y++) {
                        if (x == ruinPoint.x + 1 && y != ruinPoint.y && y != ruinPoint.y + RuinSize - 1)
                            continue;
                        if (x == ruinPoint.x + RuinSize - 2 && y != ruinPoint.y && y != ruinPoint.y + RuinSize - 1)
                            continue;
                        if (y == ruinPoint.y + 1 && x != ruinPoint.x && x != ruinPoint.x + RuinSize - 1)
                            continue;
                        if (y == ruinPoint.y + RuinSize - 2 && x != ruinPoint.x && x != ruinPoint.x + RuinSize - 1)
                            continue;
                        // The point's z picks the texture: 0 draws on the map texture, any other
                        // value on the resource texture.
                        if (ruinPoint.z == 0) {
                            c = GetUIColorAsNormalizaedFloat("RUINS_PIXEL_COLOR");
                            for (int i = 0; i < col.Length; i++) {
                                col[i] = c;
                            }
                            mapTex.SetPixels(x * mapScale, y * mapScale, mapScale, mapScale, col);
                        } else {
                            c = GetUIColorAsNormalizaedFloat("RUINS_PIXEL_COLOR");
                            for (int i = 0; i < col.Length; i++) {
                                col[i] = c;
                            }
                            resTex.SetPixels(x * mapScale, y * mapScale, mapScale, mapScale, col);
                        }
                    }
                }
            }
        }

        if (res != null) {
            // Records every cell of a marker already drawn as an "x_y" string, so the other cells
            // of the same marker do not start another square.
            List<string> processed = new List<string>();
            for (int x = 0; x < w; x++) {
                for (int y = 0; y < h; y++) {
                    if (res[0][x, y].Contains("TRADE") ||
                        res[0][x, y].Contains("CAT_ARCHIVE")) {

                        string key = x.ToString() + "_" + y.ToString();
                        if (processed.Contains(key))
                            continue;

                        Vector2Int start = new Vector2Int(x, y);
                        // The marker is a 5 by 5 square anchored at the first marker cell the scan
                        // meets. It uses the same skip rules as ruins, which leave an outer ring
                        // and a single center cell.
                        int size = 5;
                        for (int iX = start.x; iX < start.x + size; iX++) {
                            for (int iY = start.y; iY < start.y + size; iY++) {
                                processed.Add(iX.ToString() + "_" + iY.ToString());
                                if (iX == start.x + 1 && iY != start.y && iY != start.y + size - 1)
                                    continue;
                                if (iX == start.x + size - 2 && iY != start.y && iY != start.y + size - 1)
                                    continue;
                                if (iY == start.y + 1 && iX != start.x && iX != start.x + size - 1)
                                    continue;
                                if (iY == start.y + size - 2 && iX != start.x && iX != start.x + size - 1)
                                    continue;

                                // Every cell of the square takes the color of the anchor cell's
                                // resource, while darkening is checked per cell.
                                c = GetUIColorAsNormalizaedFloat(res[0][x, y] + "_PIXEL_COLOR");
                                if (territories != null && territories[iX, iY] != 0)
                                    c = c * 0.75f + Color.black * 0.25f;

                                for (int i = 0; i < col.Length; i++) {
                                    col[i] = c;
                                }
                                mapTex.SetPixels(iX * mapScale, iY * mapScale, mapScale, mapScale, col);
                            }
                        }
                    }
                }
            }
        }

        if (territories != null) {
            for (int x = 0; x < w; x++) {
                for (int y = 0; y < h; y++) {
                    int cur = territories[x, y];
                    bool drawBorder = false;
                    // The offsets -1 and 0 on both axes, minus the diagonal, compare each cell
                    // with itself, its left neighbor and the one below. A border is drawn where a
                    // territory id changes toward either neighbor.
                    for (int checkX = -1; checkX < 1; checkX++) {
                        int resX = x + checkX;
                        if (resX >= 0 && resX < w) {
                            for (int checkY = -1; checkY < 1; checkY++) {
                                int resY = y + checkY;
                                if (resY >= 0 && resY < h) {
                                    if (checkX < 0 && checkY < 0)
                                        continue;
                                    if (cur != territories[resX, resY]) {
                                        drawBorder = true;
                                        break;
                                    }
                                }
                            }

                            if (drawBorder)
                                break;
                        }
                    }

                    if (drawBorder) {
                        c = Logic.GetUIColorAsNormalizaedFloat("TERRITORY_BORDER_PIXEL_COLOR");
                        for (int i = 0; i < col.Length; i++) {
                            col[i] = c;
                        }
                        // Border pixels are drawn on both textures so the line shows on either
                        // view.
                        mapTex.SetPixels(x * mapScale, y * mapScale, mapScale, mapScale, col);
                        resTex.SetPixels(x * mapScale, y * mapScale, mapScale, mapScale, col);
                    }
                }
            }
        }

        // Apply uploads the pixel changes to the GPU. Without it the sprites would show the
        // textures' initial contents.
        mapTex.Apply();
        resTex.Apply();
        // Sprites are centered and use 64 pixels per unit.
        Sprite s1 = Sprite.Create(mapTex, new Rect(0, 0, mapTex.width, mapTex.height), new Vector2(0.5f, 0.5f), 64f);
        Sprite s2 = Sprite.Create(resTex, new Rect(0, 0, mapTex.width, mapTex.height), new Vector2(0.5f, 0.5f), 64f);
        QuadPair<Sprite, Texture2D, Sprite, Texture2D> res2 = new QuadPair<Sprite, Texture2D, Sprite, Texture2D>(
            s1, mapTex, s2, resTex);
        return res2;
    }

    public static Sprite GetGrid(int x, int y, int z) {
        return  Logic.GetSprite("Grid/GRID_" + x + "_" + y + "_" + z);
    }

    public static Sprite GetGrid(string key, int z) {
        return  Logic.GetSprite("Grid/GRID_" + key + "_" + z);
    }

    public static Sprite GetMarker(string path) {
        return Logic.GetSprite("Markers/" + path);
    }

    /// <summary>
    /// When an event is active, a sprite named &lt;path&gt;_&lt;event id&gt; is preferred. Whatever
    /// is found first, including null, is cached under the plain path, so later lookups return it
    /// even if the event state changes.
    /// </summary>
    public static Sprite GetSprite(string path) {
        if (path == null)
            return null;

        if (cachedSprites == null)
            cachedSprites = new Dictionary<string, Sprite>();

        if (cachedSprites.ContainsKey(path))
            return cachedSprites[path];

        Sprite s = null;
        if (Program.EventActive) {
            s = Resources.Load<Sprite>(path + "_" + Program.CurrentEvent.Id);
            if (s != null) {
                cachedSprites.Add(path, s);
                return s;
            }
        }

        s = Resources.Load<Sprite>(path);
        cachedSprites.Add(path, s);
        return s;
    }

    /// <summary>
    /// Same event-first lookup and caching as GetSprite, keyed by the plain name.
    /// </summary>
    public static Texture2D GetTexture2D(string keyName) {
        if (cachedTextures == null)
            cachedTextures = new Dictionary<string, Texture2D>();
        if (!cachedTextures.ContainsKey(keyName)) {
            if (Program.EventActive) {
                var res = Resources.Load<Texture2D>(keyName + "_" + Program.CurrentEvent.Id);
                if (res != null) {
                    cachedTextures.Add(keyName, res);
                    return res;
                }
            }
            
            var texture2D = Resources.Load<Texture2D>(keyName);
            cachedTextures.Add(keyName, texture2D);
        }

        return cachedTextures[keyName];
    }

    /// <summary>
    /// Falls back to white both when StaticData is not loaded and when the key has no color entry.
    /// </summary>
    public static string GetHexColor(string keyName) {
        if (StaticData == null)
            return "#ffffff";

        UIColor color = GetUIColor(keyName);
        if (color == null)
            return "#ffffff";
        return color.hex;
    }

    /// <summary>
    /// Wraps text in a rich-text color tag. For example, key K and text Hi give "&lt;color=" + hex
    /// of K + "&gt;Hi&lt;/color&gt;".
    /// </summary>
    public static string ColorTransform(string keyName, string text) {
        return "<color=" + GetHexColor(keyName) + ">" + text + "</color>";
    }

    /// <summary>
    /// A failed load is cached as null, so a missing path is not retried.
    /// </summary>
    public static GameObject GetPrefab(string path) {
        if (!loadedPrefabs.ContainsKey(path)) {
            GameObject prefab = Resources.Load(path) as GameObject;
            loadedPrefabs.Add(path, prefab);
            return prefab;
        }

        return loadedPrefabs[path];
    }

    /// <summary>
    /// Loads FX/Clouds/0, 1, 2 and so on until the first missing index. A gap in the numbering ends
    /// the list there.
    /// </summary>
    public static GameObject GetRandomCloudPrefab() {
        if (CloudPrefabs == null) {
            int i = 0;
            CloudPrefabs = new List<GameObject>();
            GameObject prefab = Resources.Load("FX/Clouds/" + i) as GameObject;
            while (prefab != null) {
                CloudPrefabs.Add(prefab);
                i++;
                prefab = Resources.Load("FX/Clouds/" + i) as GameObject;
            }
        }

        return CloudPrefabs.GetRandomItem();
    }

    public static GameObject InstantiatePrefab(string path) {
        return UnityEngine.Object.Instantiate(GetPrefab(path));
    }

    /// <summary>
    /// An objective is done only when every non-empty requirement field is met. Empty fields count
    /// as met.
    /// </summary>
    public static bool IsObjectiveDone(ObjectiveData data) {
        if (data == null)
            return false;

        bool research = false;
        if (data.ResearchId != string.Empty) {
            // ResearchId is a comma list whose last entry may be the number of researches
            // required. For example, "A,B,1" needs one of A or B, and "A,B" needs one. Empty
            // entries from extra commas are dropped.
            string[] ids = data.ResearchId.Split(',');
            List<string> notEmpty = new List<string>();
            foreach (var item in ids) {
                if (item.Length > 0)
                    notEmpty.Add(item);
            }

            int offs = 0;
            int countNeeded = 1;
            // A failed TryParse sets countNeeded to 0, so it is reset to 1. offs excludes the
            // numeric entry from the research checks.
            if (Int32.TryParse(notEmpty[notEmpty.Count - 1], out countNeeded))
                offs = 1;
            else
                countNeeded = 1;

            int countDone = 0;
            for (int i = 0; i < notEmpty.Count - offs; i++) {
                if (notEmpty[i].Length > 0) {
                    var researchData = Model.CurrentData.Researches.Find((r) => {
                        return r.Id == notEmpty[i];
                    });
                    // A research counts once its progress reaches its cost.
                    if (researchData.CurResearchProgress >= researchData.ResearchCost)
                        countDone++;
                }
            }

            research = countDone >= countNeeded;
        } else {
            research = true;
        }

        bool craft = false;
        if (data.CraftBuildingId != string.Empty) {
            // Either the running total or the current crafted stock being positive satisfies the
            // craft requirement.
            craft = Model.CurrentData.TotalBuildingsCrafted.ContainsKey(data.CraftBuildingId) && Model.CurrentData.TotalBuildingsCrafted[data.CraftBuildingId] > 0;
            craft = craft || Model.CurrentData.CraftedBuildings.ContainsKey(data.CraftBuildingId) && Model.CurrentData.CraftedBuildings[data.CraftBuildingId] > 0;
        } else {
            craft = true;
        }

        bool build = false;
        if (data.BuildBuildingId != string.Empty) {
            build = Model.CurrentData.BuiltLog.Contains(data.BuildBuildingId);
        } else {
            build = true;
        }

        bool destroy = false;
        if (data.DestroyId != string.Empty) {
            destroy = Model.CurrentData.DestroyedLog.Contains(data.DestroyId);
        } else {
            destroy = true;
        }

        bool crafted = false;
        if (data.ItemCrafted != string.Empty) {
            crafted = Model.CurrentData.CraftedLog.Contains(data.ItemCrafted);
        } else {
            crafted = true;
        }

        bool taken = false;
        if (data.BackpackItem != string.Empty) {
            // A required count of 1 is also met if the item was ever taken into the backpack.
            // Higher counts need that many items of at least the required quality in the pocket
            // now.
            if (data.BackpackItemCount == 1) {
                taken = Model.CurrentData.BackpackLog.Contains(data.BackpackItem) || Model.CurrentData.PlayerPocket.CountAtLeastQuality(data.BackpackItem) >= data.BackpackItemCount;
            } else {
                taken = Model.CurrentData.PlayerPocket.CountAtLeastQuality(data.BackpackItem) >= data.BackpackItemCount;
            }
        } else {
            taken = true;
        }

        bool sold = false;
        if (data.ItemSold != string.Empty) {
            // An item counts as sold once a FactoryStats entry named <item>_INCOME exists,
            // whatever its value.
            sold = Model.CurrentData.FactoryStats.ContainsKey(data.ItemSold + "_" + "INCOME");
        } else {
            sold = true;
        }
        
        return research && build && destroy && crafted && taken && sold && craft;
    }

    /// <summary>
    /// Picks the first objective, in StaticData order, that is not yet done. Returns true only when
    /// the current objective changes. It returns false and clears CurrentObjective when every
    /// objective is done.
    /// </summary>
    public static bool TrySetCurrentObjective() {
        ObjectiveData res = null;
        foreach (var item in StaticData.Objectives) {
            if (!Model.CurrentData.DoneObjectives.Contains(item.Id)) {
                res = item;
                break;
            }
        }

        if (res == null) {
            Model.CurrentData.CurrentObjective = null;
            return false;
        }

        if (Model.CurrentData.CurrentObjective == null || res.Id != Model.CurrentData.CurrentObjective.Id) {
            Model.CurrentData.CurrentObjective = res;
            if (!String.IsNullOrEmpty(res.ResearchId)) {
                // Matches the whole ResearchId string. When a research matches, it becomes the
                // selected research.
                var researchData = Model.CurrentData.Researches.Find((i) => {
                    return i.Id == res.ResearchId;
                });

                if (researchData != null)
                    Model.SelectedResearch = researchData;
            }

            return true;
        }

        return false;
    }

    public static bool TryDoneObjective(ObjectiveData data) {
        if (data == null)
            return false;

        // Marks the objective done once, and only when IsObjectiveDone passes. Returns true only
        // on that transition.
        if (!Model.CurrentData.DoneObjectives.Contains(data.Id) && IsObjectiveDone(data)) {
            // BUILD_CLOTH ends the tutorial. With FastFeaturesStart, it also grants fixed counts
            // of four buildings, unlocks their wiki entries and rebuilds the tool buttons.
            if (data.Id == "BUILD_CLOTH") {
                Model.CurrentData.TutorialDone = true;

                if (Model.CurrentData.FastFeaturesStart) {
                    Model.CurrentData.CraftedBuildings.Add("TUNNEL", 6);
                    Model.CurrentData.UnlockedWikiBuildings.TryAdd("TUNNEL");
                    Model.CurrentData.CraftedBuildings.Add("DOCK", 6);
                    Model.CurrentData.UnlockedWikiBuildings.TryAdd("DOCK");
                    Model.CurrentData.CraftedBuildings.Add("SINGLE_ITEM_AIRSHIP", 3);
                    Model.CurrentData.UnlockedWikiBuildings.TryAdd("SINGLE_ITEM_AIRSHIP");
                    Model.CurrentData.CraftedBuildings.Add("RESEARCH_LAB", 2);
                    Model.CurrentData.UnlockedWikiBuildings.TryAdd("RESEARCH_LAB");

                    Controller.ToolsView.RebuildButtons();
                }

                AddQuest(new ProduceItemQuest("YARN_BALL", 10), true);

                Model.QuestsUpdated = true;
            }
            Model.CurrentData.DoneObjectives.Add(data.Id);
            Model.QuestsUpdated = false;
            // Moves the progression point to the first major entry that can currently progress.
            foreach (var item in Model.CurrentData.GlobalProgress) {
                if (item.Major && item.CanProgress()) {
                    Model.CurrentProgressionPoint = item;
                    break;
                }
            }
            // The quests view is shown only once the tutorial is done.
            Controller.QuestsView.gameObject.SetActive(Model.CurrentData.TutorialDone);
            Model.OnObjectiveDone.Invoke(data);
            return true;
        }
        return false;
    }

    /// <summary>
    /// x and y are rounded and clamped to the current layer's size. z is only rounded and picks the
    /// layer directly.
    /// </summary>
    public static Building GetBuildingByWorldCoordClamp(Vector3 location) {
        int x = Mathf.Clamp(Mathf.RoundToInt(location.x), 0, Map.CurLayer.Width - 1);
        int y = Mathf.Clamp(Mathf.RoundToInt(location.y), 0, Map.CurLayer.Height - 1);
        return Map.MapLayers[Mathf.RoundToInt(location.z)].Buildings[x, y];
    }

    /// <summary>
    /// Cells with a non-zero territory id report no building.
    /// </summary>
    public static Building GetBuildingClamp(Vector3Int coordinate) {
        int x = Mathf.Clamp(coordinate.x, 0, Map.CurLayer.Width - 1);
        int y = Mathf.Clamp(coordinate.y, 0, Map.CurLayer.Height - 1);
        if (Model.CurrentData.Territories[x, y] != 0)
            return null;

        return Map.MapLayers[Mathf.RoundToInt(coordinate.z)].Buildings[x, y];
    }

    /// <summary>
    /// Always reads items from the current layer. The coordinate's z is not used.
    /// </summary>
    public static ItemData GetFreeItemClamp(Vector3Int coordinate) {
        int x = Mathf.Clamp(coordinate.x, 0, Map.CurLayer.Width - 1);
        int y = Mathf.Clamp(coordinate.y, 0, Map.CurLayer.Height - 1);
        return Map.CurLayer.Items[x, y];
    }
}
