/*
 * Gathers the game's shared runtime state into one class of public fields: flags and timers,
 * save-thread bookkeeping, Twitch user tables, per-tick logs, lists of building ids grouped by
 * role, view registries and a set of events. Apart from the constructor it has no methods, so
 * other code reads and writes these fields directly. Most collections and every event are created
 * with the object, while CurrentData, GlobalData, GlobalCurrentStats, HybridForOceanCreated and
 * the object references stay null until assigned. The constructor only reseeds GlobalRandom.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Components.Events;
using UnityEngine;

public class Model
{
    public bool AzertyCheck;
    public bool EventUpdated;
    public float VerticalItemOffset;
    public bool FastAutoSaveAsync;
    public Thread SaveJsonThread;
    public bool UpdateCraftingBuildings;
    /// <summary>
    /// Starts true, unlike most bools here, which default to false; the SaveJsonThread it sits
    /// beside starts null.
    /// </summary>
    public bool JsonThreadFinished = true;
    public bool AsynAutoSaveFailed;
    public int HintId;
    public int GenerateTwitchLegendary;
    public bool TwitchHolidayActive;
    public bool ChatConnected;
    public bool PubSubConnected;

    public bool RecordingInput;
    /// <summary>
    /// Created empty; Building references added here stay reachable through this list until
    /// removed.
    /// </summary>
    public List<Building> JsonSavingBuffer = new List<Building>();

    public bool EscCatcherDisabledThisTick;

    /// <summary>
    /// The field initializer builds this unseeded instance first, and the constructor body then
    /// replaces it, so it never survives construction.
    /// </summary>
    public System.Random GlobalRandom = new System.Random();

    public int NextBubbleBaseSortingLayer;

    public int WaitingProcessesAfterSave;
    public bool UsingJetPack;
    public bool ForcePlayerUnstuck;

    /// <summary>
    /// Starts at the lowest float, so Time.time minus this value is about 3.4e38 rather than a
    /// small number until a real time is stored.
    /// </summary>
    public float PrevHintTime = float.MinValue;
    /// <summary>
    /// Not created here even though its class has a parameterless constructor, so it is null on a
    /// new Model until assigned.
    /// </summary>
    public GlobalCurrentStats GlobalCurrentStats;
    public bool LoadingGame;
    public bool GameLoaded;
    public bool SaveUpdated;
    public string LoadingScreenImagePath = string.Empty;


    public float CurrentResearchVisualValue;

    /// <summary>
    /// The only list field with no initializer, so it is null on a new Model; each entry is a
    /// two-dimensional bool array.
    /// </summary>
    public List<bool[,]> HybridForOceanCreated;

    public int OccupiedTiles;
    public int OccupiedAvailableTiles;

    /// <summary>
    /// included tiles in territories
    /// </summary>
    public int OpenedTerritoryTilesCount;

    public float SaveStarted;
    public bool Paused = false;
    public int InputFieldSelected;

    public bool DrawTransporterMode = true;
    public bool IsEditor;
    public bool IsScenario;
    public bool IsTutorial;
    public int CurTransporterRecursionDepth;
    public Transporter TransporterAddedToProcessingQueue;
    public bool MovedThisSession;
    public float HydratedTimer;
    public float StretchTimer;
    public float AutoSaveTimer;
    public int TotalInterractedTilesInTime;
    public bool DestroyingScene;
    public string PrevSceneId = string.Empty;
    public bool ResearchStartedThisTick;
    public bool UIDragged = false;
    public bool ShowHybrid;
    public float StationaryFlucOffset = 0.025f;
    public string CurSaveName = string.Empty;
    public List<GameObject> TwitchChatBubbles = new List<GameObject>();
    /// <summary>
    /// These four tables map string to string and start empty; no key or value format is checked
    /// here.
    /// </summary>
    public Dictionary<string, string> TwitchActiveUsers = new Dictionary<string, string>();
    public Dictionary<string, string> TwitchAllUsers = new Dictionary<string, string>();
    public Dictionary<string, string> TwitchSubs = new Dictionary<string, string>();
    public Dictionary<string, string> TwitchTalkQueue = new Dictionary<string, string>();
    // used only for list displaing
    public List<string> TwitchTalkList = new List<string>();
    public string TwitchOAUTH = string.Empty;
    public string TwitchOAUTHOnlyId = string.Empty;
    public List<ControlCatcher> ControlCatchers = new List<ControlCatcher>();
    /// <summary>
    /// One float per string key, created empty; the dictionary indexer throws on a key that was
    /// never added.
    /// </summary>
    public Dictionary<string, float> CurrentTickOrgValues = new Dictionary<string, float>();
    public string SurfaceBuildingsCategory = string.Empty;
    public List<GameObject> Steps = new List<GameObject>();
    /// <summary>
    /// Defaults to "BODY" rather than an empty string.
    /// </summary>
    public string CharacterVisualChosenCategory = "BODY";
    /// <summary>
    /// Defaults to -1, a value distinct from the zero an uninitialised int field would hold.
    /// </summary>
    public int GlobalQuestDelay = -1;
    public TickState CurTickState;

    /// <summary>
    /// Crafted and sold logs keep a list of ints per key, while imported, exported and
    /// used-in-crafted logs keep a single int per key; all start empty.
    /// </summary>
    public Dictionary<string, List<int>> CurrentTickCraftedLog = new Dictionary<string, List<int>>();
    public Dictionary<string, List<int>> CurrentTickSoldLog = new Dictionary<string, List<int>>();
    public Dictionary<string, int> CurrentTickImportedLog = new Dictionary<string, int>();
    public Dictionary<string, int> CurrentTickExportedLog = new Dictionary<string, int>();
    public Dictionary<string, int> CurrentTickUsedInCraftedLog = new Dictionary<string, int>();
    public string RateGameOpened = string.Empty;

    /// <summary>
    /// The id lists from here on start empty, and nothing in this class keeps them disjoint, so one
    /// id can appear in several lists or twice in one.
    /// </summary>
    public List<string> ShopsIds = new List<string>();
    public List<string> TransportersBaseClassesIds = new List<string>();
    public List<string> TransportersNotBaseClassesIds = new List<string>();
    public List<string> MLIds = new List<string>();
    public List<string> PriceMLIds = new List<string>();
    public List<string> UpsaleMlIds = new List<string>();
    public List<string> ClusterIds = new List<string>();

    public List<string> ManipulatorIds = new List<string>();
    public List<string> SideShopIds = new List<string>();
    public List<string> CraftingBuildingIds = new List<string>();
    public List<string> DockIds = new List<string>();
    public List<string> ZeppelinIds = new List<string>();
    public List<string> TradePortIds = new List<string>();
    public List<string> ChangingResourcesIds = new List<string>();
    public List<string> ResourcesIds = new List<string>();
    public List<string> DataStoragesIds = new List<string>();
    public List<string> MonumentsIds = new List<string>();
    public List<string> ReseachLabsIds = new List<string>();
    public List<string> NeighImportantsIds = new List<string>();

    public List<string> DropStartTickIds = new List<string>();
    public List<string> CatArchives = new List<string>();

    public List<string> StartTickIds = new List<string>();
    public List<string> TunnelIds = new List<string>();
    /// <summary>
    /// These two lists are separate objects from StartTickIds; nothing here checks that their
    /// entries also appear there.
    /// </summary>
    public List<string> StartTickMultiThrIds = new List<string>();
    public List<string> StartTickNonMultiThrIds = new List<string>();
    public List<string> TickIds = new List<string>();
    public List<string> NotTransportersTickIds = new List<string>();

    public List<string> NotTransportersEndTicksIds = new List<string>();
    public List<string> NotTransportersEndTicksMultithrIds = new List<string>();
    public List<string> NotTransportersEndTicksNonMultithrIds = new List<string>();
    public List<string> RecievedOnThisTickClearIds = new List<string>();

    public List<string> ViewsTicksIds = new List<string>();

    public List<string> CatGatesIds = new List<string>();

    public List<string> ViewsEndTicksIds = new List<string>();

    public string CurrentScenarioName = string.Empty;

    public List<string> SmthCanBePlacedOver = new List<string>();
    public List<string> CanTakePriorityToPlaceSmthToTransporters = new List<string>();
    public List<string> AchievementCheckIds = new List<string>();
    public List<string> ScienceProductionLogisticsNotHiddenIds = new List<string>();
    public List<string> ShuffleRequiredAtStartIds = new List<string>();

    /// <summary>
    /// Defaults to "GROUND" rather than an empty string.
    /// </summary>
    public string BiomEditor = "GROUND";

    /// <summary>
    /// Holds 20 as the default cap; nothing in this class compares it with
    /// CurTransporterRecursionDepth or resets that counter.
    /// </summary>
    public int MaxTransporterRecursionDepth = 20;

    /// <summary>
    /// Each int key maps to a list of tile positions; a Dictionary never drops old keys on its own,
    /// so entries stay until removed.
    /// </summary>
    public Dictionary<int, List<Vector3Int>> InterractedInLastTicks = new Dictionary<int, List<Vector3Int>>();
    public List<Vector3Int> ManipulatorGrabbedFromPointThisTick = new List<Vector3Int>();

    /// <summary>
    /// One list of view controllers per string key; a key must be added with its list before views
    /// can be appended through the indexer.
    /// </summary>
    public Dictionary<string, List<BuildingViewController>> BuildingsViews = new Dictionary<string, List<BuildingViewController>>();
    public List<ZeppelinViewController> ZeppelinViews = new List<ZeppelinViewController>();

    public float TickVisualisationStartTime;

    public bool CurTickStateIsStartTick = true;
    /// <summary>
    /// Defaults to 0.5; the field accepts any float, including zero or negative values, with no
    /// clamping here.
    /// </summary>
    public float SimulationTimeScale = 0.5f;
    /// <summary>
    /// Map.CurLayer reads CurDepth through ActiveComponent.Model.CurrentData, so this must be
    /// assigned before that property is used; it starts null.
    /// </summary>
    public Data CurrentData;
    public bool FastFeaturesStart;
    public GlobalData GlobalData;
    public bool BlueprintMode;

    // Events

    public WeakEvent OnHintUpdated = new WeakEvent();
    /// <summary>
    /// Every WeakEvent field is created with the Model, so none is null on a fresh instance; each
    /// generic one carries one argument of its type, for example OnBuilt passes a BuildingData.
    /// </summary>
    public WeakEvent GameRated = new WeakEvent();
    public WeakEvent OnFactoryStatsChanged = new WeakEvent();
    public WeakEvent OnResourcesChanged = new WeakEvent();
    public WeakEvent<GlobalProgressionPoint> OnMonumentChanged = new WeakEvent<GlobalProgressionPoint>();
    public WeakEvent<string> OnResearchedItemsUpdated = new WeakEvent<string>();
    public WeakEvent OnCraftedBuildingsUpdated = new WeakEvent();
    public WeakEvent<bool> OnCraftQueueUpdated = new WeakEvent<bool>();
    public WeakEvent OnEventsUpdated = new WeakEvent();
    public WeakEvent<BuildingData> OnBuilt = new WeakEvent<BuildingData>();
    public WeakEvent<Building> OnDestroyed = new WeakEvent<Building>();
    public WeakEvent<string> OnFirstTimeCrafted = new WeakEvent<string>();
    public WeakEvent<string> OnFreeItemCollected = new WeakEvent<string>();
    public WeakEvent<string> OnBuildBrushUpdated = new WeakEvent<string>();
    public WeakEvent OnPauseSwitched = new WeakEvent();
    public WeakEvent<int> SummonPaid = new WeakEvent<int>();
    public WeakEvent<string> OnMessage = new WeakEvent<string>();
    public WeakEvent<ObjectiveData> OnObjectiveDone = new WeakEvent<ObjectiveData>();
    public WeakEvent OnGameScreenReady = new WeakEvent();
    public WeakEvent OnSaveReady = new WeakEvent();
    public WeakEvent<bool> OnComicsDone = new WeakEvent<bool>();
    /// <summary>
    /// Packs the building and the mouse state into one Pair because the event carries a single
    /// argument.
    /// </summary>
    public WeakEvent<Pair<Building, MouseState>> OnBuildingSelected = new WeakEvent<Pair<Building, MouseState>>();
    public WeakEvent OnBuildingWindowClosed = new WeakEvent();
    public WeakEvent<BuildingData> OnBuildingRequested = new WeakEvent<BuildingData>();
    /// <summary>
    /// A plain field, not an event, despite sitting among them; it starts null.
    /// </summary>
    public BuildingData SelectedResearch;
    public WeakEvent<string> OnWindowOpened = new WeakEvent<string>();
    public WeakEvent<bool> OnDayNightChanged = new WeakEvent<bool>();
    public WeakEvent OnSimulationTick = new WeakEvent();
    public WeakEvent OnObservedCatsChanged = new WeakEvent();
    public WeakEvent PointToReseaechAdded = new WeakEvent();
    public WeakEvent OnLRModelTrained = new WeakEvent();
    public WeakEvent OnDepthChanged = new WeakEvent();
    public WeakEvent OnScreenResoutionChanged = new WeakEvent();
    /// <summary>
    /// Starts null; OnMonumentChanged carries a value of the same type, but nothing in this class
    /// copies one into this field.
    /// </summary>
    public GlobalProgressionPoint CurrentProgressionPoint;

    public string ProgressKey = string.Empty;
    public bool Fishing;
    public int PrevUpdateWasFishing;
    public int PrevUpdateWasHarvesting;
    public int LRModelTrainSetLength;
    public float Progress;
    public int DelayShowProgress;
    public bool WindowOpened;
    public float StartTickTime;
    /// <summary>
    /// These selection references start null, and nothing here keeps SelectedBuilding and
    /// CurrentOpenedBuilding pointing at the same building.
    /// </summary>
    public Building SelectedBuilding;
    public string CurrentBuildBrush;
    public bool IsMessageBoxOpened;
    public BasePocket CurrentOpenBuildingPocket;
    public Building CurrentOpenedBuilding;
    public bool QuestsUpdated;



    public Model()
    {
        // Seeds from Time.time rounded to whole seconds, so Models built at 2.6 s and at 3.4 s
        // both get seed 3 and produce identical random sequences.
        GlobalRandom = new System.Random(Mathf.RoundToInt(Time.time));
    }
}
