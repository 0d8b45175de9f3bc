/*
 * Holds the static state shared by the partial Logic class: constants for map levels, location
 * names and building types, the per-level grids of the world generator, the parameters of its last
 * run, object pools, sprite and texture caches, lookups built from the static data, work queues
 * and scratch buffers for the craft cost calculation. Program.Awake calls InitStaticState after
 * StaticData.Load and FillBuildingIds. InitStaticState must run after StaticData is loaded,
 * because it rebuilds the quality lookup from StaticData.Items and StaticData.Cats.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class Logic : ActiveComponent {
    /// <summary>
    /// Index values that line up with the per-level lists of the world generator below.
    /// </summary>
    public static class LEVELS {
        public const int SURFACE     = 0;
        public const int UNDERGROUND = 1;
    }

    /// <summary>
    /// Each value is the same string as the Biom constant of the same name, so location names and
    /// biome keys can be compared directly.
    /// </summary>
    public static class LOCATION_NAMES {
        public const string GROUND             = "GROUND";
        public const string RICH_GROUND        = "RICH_GROUND";
        public const string ARCTIC_GROUND      = "ARCTIC_GROUND";
        public const string DESERT_GROUND      = "DESERT_GROUND";
        public const string DESERT_RICH_GROUND = "DESERT_RICH_GROUND";
        public const string OCEAN              = "OCEAN";
        public const string ARCTIC_OCEAN       = "ARCTIC_OCEAN";
        public const string ARCTIC_RICH_OCEAN  = "ARCTIC_RICH_OCEAN";
        public const string DESERT_OCEAN       = "DESERT_OCEAN";
        public const string UNDERGROUND        = "UNDERGROUND";
        public const string ARCTIC_UNDERGROUND = "ARCTIC_UNDERGROUND";
        public const string DESERT_UNDERGROUND = "DESERT_UNDERGROUND";
    }

    /// <summary>
    /// GROUND here is the same string as LOCATION_NAMES.GROUND and Biom.GROUND.
    /// </summary>
    public static class LOCATION_PARTS {
        public const string GROUND = "GROUND";
        public const string LAVA   = "LAVA";
    }

    /// <summary>
    /// Keys of the tree, ore source and iceberg kinds; each constant's value is its own name.
    /// </summary>
    public static class BUILDING_TYPES {
        public const string TREE            = "TREE";
        public const string FIR_TREE        = "FIR_TREE";
        public const string APPLE_TREE      = "APPLE_TREE";
        public const string COTTON_TREE     = "COTTON_TREE";
        public const string GRASS_TREE      = "GRASS_TREE";
        public const string DEAD_TREE       = "DEAD_TREE";
        public const string CACTUS_TREE     = "CACTUS_TREE";
        public const string METAL_SOURCE    = "METAL_SOURCE";
        public const string COPPER_SOURCE   = "COPPER_SOURCE";
        public const string CONCRETE_SOURCE = "CONCRETE_SOURCE";
        public const string ICEBERG         = "ICEBERG";
        public const string MILK_ICEBERG    = "MILK_ICEBERG";
    }

    // world generator: [0] is the surface, [1] the underground
    static List<string[,]> resourcesMap;
    /// <summary>
    /// Each list holds one grid per level, indexed like LEVELS; the single float grids below are
    /// not split by level.
    /// </summary>
    static List<int[,]>    heightMap;
    static List<float[,]>  fertility;
    static List<string[,]> prefixConvert;
    static List<bool[,]>   lockedByRivers;
    static float[,]        heightNoise;
    static float[,]        richGroundNoise;
    static float[,]        richOceanNoise;
    static bool            RegenerateMap;
    /// <summary>
    /// Offsets of the four edge-sharing neighbours of a cell, in the order +x, -y, -x, +y; z is
    /// always zero.
    /// </summary>
    static readonly Vector3Int[] nearby = {
        new Vector3Int(1, 0, 0),
        new Vector3Int(0, -1, 0),
        new Vector3Int(-1, 0, 0),
        new Vector3Int(0, 1, 0)
    };

    // parameters of the last GenerateBioms call, to regenerate only what changed
    static int   lastSeed;
    /// <summary>
    /// Width and height start at -1, the same value InitStaticState puts back.
    /// </summary>
    static int   lastWidth = -1;
    static int   lastHeight = -1;
    static int   lastRelief;
    static float lastReliefSparse;
    static float lastReliefCentralization;
    static float lastWaterLevel;
    static float lastRichLevel;
    static int   lastRichReleif;
    static float lastRichSparse;
    static int   lastRiverSparse;
    static float lastRiverCoverage;
    static float lastRiverMult;
    static float lastHillsLevel;
    static int   lastHillsRelief;
    static float lastHillsSparse;
    static float lastHillsCentralization;
    static float lastHillsMix;

    // object pools
    static Dictionary<string, List<GameObject>> simpleObjectsPool = new Dictionary<string, List<GameObject>>();
    /// <summary>
    /// Pools are keyed by a string id, with a list of GameObjects per key; hybridsPool is one list
    /// without keys.
    /// </summary>
    static Dictionary<string, List<GameObject>> buildingsPool     = new Dictionary<string, List<GameObject>>();
    static List<GameObject>                     hybridsPool       = new List<GameObject>();
    static int Hybx, Hyby, Hybz;

    // sprite and texture caches
    static Dictionary<string, Sprite>          cachedBuildingSprites       = new Dictionary<string, Sprite>();
    /// <summary>
    /// Every cache is keyed by string; this one keeps several sprites per key, and
    /// cachedAnimationSprites keeps an array of frames per key.
    /// </summary>
    static Dictionary<string, List<Sprite>>    randomCachedBuildingSprites = new Dictionary<string, List<Sprite>>();
    static Dictionary<string, Sprite>          cachedItemSprites           = new Dictionary<string, Sprite>();
    static Dictionary<string, Sprite>          cachedCats                  = new Dictionary<string, Sprite>();
    static Dictionary<string, Sprite>          cachedStats                 = new Dictionary<string, Sprite>();
    static Dictionary<string, Sprite>          cachedResearchers           = new Dictionary<string, Sprite>();
    static Dictionary<string, Sprite>          cachedMinimapSprites        = new Dictionary<string, Sprite>();
    static Dictionary<string, Sprite[]>        cachedAnimationSprites      = new Dictionary<string, Sprite[]>();
    static Dictionary<string, Dictionary<string, Dictionary<string, List<Sprite[]>>>> cachedCharacterAnimations =
        new Dictionary<string, Dictionary<string, Dictionary<string, List<Sprite[]>>>>();
    static Dictionary<string, Color[,]>        cachedCatFeatureTextures           = new Dictionary<string, Color[,]>();
    static Dictionary<string, Color[,]>        cachedCatResearcherFeatureTextures = new Dictionary<string, Color[,]>();
    /// <summary>
    /// Maps a string key and then an int to a list of sprites.
    /// </summary>
    static Dictionary<string, Dictionary<int, List<Sprite>>> groundSprites = new Dictionary<string, Dictionary<int, List<Sprite>>>();
    static List<Sprite>                        cashedBigZoomSprites;
    static Dictionary<int, Color>              clusterColorsDict;
    static Dictionary<int, Color>              territoryColorsDict;
    static List<string>                        LoadingImgPaths;
    static Vector3[]                           canvasCorners;
    static MenuViewController                  menu;

    // lookups into the static data
    static Dictionary<string, List<string>>    cachedItemKeysFromQuality = new Dictionary<string, List<string>>();
    /// <summary>
    /// InitStaticState empties the Dictionary lookups in this group and sets PossibleUpsales,
    /// allResearches and ImpassableArray to null.
    /// </summary>
    static Dictionary<string, bool>            IsBuildingCached          = new Dictionary<string, bool>();
    static Dictionary<string, BuildingData>    CraftableObjects          = new Dictionary<string, BuildingData>();
    static Dictionary<string, BaseCatData>     baseCats                  = new Dictionary<string, BaseCatData>();
    static Dictionary<string, string[]>        CatSplits                 = new Dictionary<string, string[]>();
    static Dictionary<string, bool>            AutoBlueprintUse          = new Dictionary<string, bool>();
    static List<string>                        PossibleUpsales;
    static List<BuildingData>                  allResearches;
    static List<string>                        ImpassableArray;

    // game state
    public static Dictionary<string, int> CachedUnlockedBlueprints;
    public static float                   CurrentTickHype = -1f;
    public static string[,]               StockIdHelper;
    public static BuildingData            HoverboardResearch;
    public static BuildingData            JetPackResearch;
    public static BuildingUpgrade         MultitoolUpgrade;
    static bool                           wasEvent;
    static Dictionary<ItemData, GameObject> FakeOutTunnelObjects = new Dictionary<ItemData, GameObject>();

    // work queues filled by the simulation and emptied by MapController.Update
    public static List<ItemData>         RemoveItemVisuals      = new List<ItemData>();
    public static List<ResourceBuilding> ChangeResourceBuilding = new List<ResourceBuilding>();
    /// <summary>
    /// Each entry pairs a map cell with the building data to spawn there.
    /// </summary>
    public static List<Pair<Vector3Int, BuildingData>> SpawnResourceBuilding = new List<Pair<Vector3Int, BuildingData>>();

    // scratch state of the craft cost calculation
    static Dictionary<string, int>             buildingsBuf;
    /// <summary>
    /// Working buffers of the craft cost calculation; sumResources pairs two ints per resource key.
    /// </summary>
    static Dictionary<string, int>             sumBuildings;
    static Dictionary<string, Pair<int, int>>  sumResources;
    static List<string>                        craftQueue;

    /// <summary>
    /// Empties the work queues, so nothing queued before the call is handled after it, and empties
    /// or drops every lookup filled from earlier static data, so no record from data loaded earlier
    /// is kept.
    /// </summary>
    public static void InitStaticState() {
        RemoveItemVisuals.Clear();
        ChangeResourceBuilding.Clear();
        SpawnResourceBuilding.Clear();
        CurrentTickHype = -1f;
        CachedUnlockedBlueprints = null;

        // lookups that hold records of the static data just loaded
        isItemCached.Clear();
        isBiomCached.Clear();
        isCollectBiomCached.Clear();
        CollectBioms.Clear();
        IsBuildingCached.Clear();
        CraftableObjects.Clear();
        baseCats.Clear();
        CatSplits.Clear();
        AutoBlueprintUse.Clear();
        PossibleUpsales = null;
        allResearches = null;
        ImpassableArray = null;

        // the first map of a run is generated in full
        lastWidth = -1;
        lastHeight = -1;

        // A fresh dictionary replaces the old one instead of being cleared, and is filled here
        // only when static data with items and cats is present; otherwise it stays empty.
        cachedItemKeysFromQuality = new Dictionary<string, List<string>>();
        if (StaticData != null && StaticData.Items != null && StaticData.Cats != null)
            InitItemKeyFromQuality();
    }
}
