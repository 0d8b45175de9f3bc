/*
 * Holds one game's saved state as public fields, turns it into a JSON string, and keeps a total
 * balance split across two money fields. The fields are counters, flags, lists, dictionaries and
 * grids. Fields declared before the DefaultNulls region start at the language default (0, false or
 * null), while every field inside it has an initializer. ToJson writes one JSON object by hand
 * with a Json.NET JsonTextWriter: scalars and string lists are written directly, structured values
 * go to the supplied JsonSerializer, and many keys are left out while their field still holds its
 * default. FullMoney presents Money plus StaticMoney as one total, and its setter spreads any
 * change over both using the transfer-rate fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static GlobalSettings;
using System.Reflection;
using NumSharp;
using System.Linq;

/// <summary>
/// Json.NET sends every Data it serializes or deserializes through JsonManualConverter instead of
/// its default member-by-member handling, so the saved format is defined by code rather than by
/// this field list.
/// </summary>
[JsonConverter(typeof(JsonManualConverter))]
public class Data
{
	/// <summary>
	/// From here to the DefaultNulls region no field has an initializer. A new instance therefore
	/// holds 0 and false here, and null in reference-typed fields such as Territories and
	/// SourcePoints. ToJson leaves several of these out while they are still 0 or false.
	/// </summary>
	public bool HideCompletedUpgradesOnTree;
	public bool GrabOnlyCraftResult;
	public int MaxMLCapacity;
	public int BlueprintSchemesCou;
	public int CurMLCapacity;
	public bool IsPlayerUsingFastMoveMode;
	public bool WasBigMoney;
	public int TradeDealsDone;
	public bool SortDataInShops;
	public bool LongHourSaveSend;
	public bool Hour20SaveSend;
	public bool Hour50SaveSend;
	public bool RecalcStartPointsAfterTerritoryChange;
	public int ShowZeppelinsState;
	public bool ZeppelinInterfaceAvialable;
	public bool MoreThan5SlotsEvent;
	public bool MoreThan8SlotsEvent;
	public bool GridEnabled;
	public int TotalSoldItems;
	public int TotalAdvCatsSummoned;
	public int ResearchMoneyBurned;
	public int ResearchesCompleted;
	public int MaxComplexityCompleted;
	public int FriendsAdded;
	public int FriendsLost;
	public int AdvMoneyBurned;
	public int CatsTransformed;
	public int CatsClicked;
	public bool HaveTuringTree;
	public int TilesTrvaledByZeppelins;
	public int CompletedQuests;
	public bool ResearchPaused;
	public bool Warning;
	public bool AddBadResearchers;
	public float ReservedResearch;
	public int TavernTier;
	public int TilesTerraformed;
	public int TilesTerraformedForOptimization;
	public int TilesTravaled;
	public int SessionId;
	public int TransactionSuccessCounter;
	public int Tick;
	public int CurDepth;
	public Vector3Int PlayerCell;
	public int CraftTime;
	public int CurrentSession;
	public bool EnvGenerated;
	/// <summary>
	/// One of the two balances that FullMoney adds together. It receives chunks while
	/// SendToFreeMoney is true, absorbs any loss StaticMoney cannot cover, and takes whatever
	/// StaticMoney holds above MaxDeposit after a gain.
	/// </summary>
	public int Money;
	public int ItemsOrBuildingsDestr;
	/// <summary>
	/// The second balance behind FullMoney. It receives chunks while SendToFreeMoney is false, is
	/// drawn down first when the total shrinks, and is capped at MaxDeposit after a gain.
	/// </summary>
	public int StaticMoney;
	/// <summary>
	/// Chunk size loaded into CurrentTransferMoneyRate each time the FullMoney setter switches
	/// deposits over to StaticMoney.
	/// </summary>
	public int StaticMoneyRate;
	/// <summary>
	/// How much of a gain the FullMoney setter still sends to the current target before flipping
	/// SendToFreeMoney. It counts down by each transferred amount and keeps its value between
	/// assignments, so a split begun in one assignment carries on in the next.
	/// </summary>
	public int CurrentTransferMoneyRate;
	public bool TransporterDrawModeAttach;
	public bool PlantAttach;
	public bool TerraformingAttach;
	public int LRModelTrainSetLength;
	public ObjectiveData CurrentObjective;
	public float DayTime;
	public int Days;
	public int MLModelId;
	public int DockId;
	public int ZeppelinId;
	public int RouteId;
	/// <summary>
	/// Has no initializer, and it is the one grid field ToJson checks for null. While it is null
	/// the Territories key is omitted. Otherwise it is written as GetLength(0) row arrays, each
	/// holding GetLength(1) ints.
	/// </summary>
	public int[,] Territories;
	/// <summary>
	/// A list of grids of cell coordinates. ToJson writes each grid as rows of cells and hands
	/// every cell to the serializer, because Vector3Int is a Unity struct rather than a JSON
	/// primitive.
	/// </summary>
	public List<Vector3Int[,]> SourcePoints;
	public int HolidaysTime;
	public int GrandmasSatisfied;
	public int TuringTreesGenerated;

	#region DefaultNulls

	/// <summary>
	/// Every field from here to the end of the region has an initializer, so collections start
	/// empty rather than null, and strings and numbers start at the value shown.
	/// </summary>
	public bool FastFeaturesStart = true;

	public List<string> BothDepthAvialable = new List<string>();
	/// <summary>
	/// It is Vector3Int presented in form "5_5"
	/// </summary>
	public string GridType = "5_5";
	public List<BlueprintScheme> BlueprintLibrary = new();
	public Dictionary<string, int> GeneratedCubes = new Dictionary<string, int>();
	public string ReceiptsCategoryFilter = string.Empty;
	public Dictionary<string, int> CubesCollected = new Dictionary<string, int>();
	public List<string> CubesUsedInResearches = new List<string>();

	public List<ZeppelinRouteWithSubroutes> ZeppelinRoutes = new();
	public List<Zeppelin> Zeppelins = new();
	public bool RecieveTerritoryEvents = true;

	public List<int> TerriotoryValues = new();
	public List<int> TerriotoryTiers = new();
	public List<UnityEngine.Vector3Int> MLCapacityCoordinates = new();
	public List<TerritoryBuyTemplate> TerriotoryTemplates = new();
	public List<string> NewBuildingsInReciepts = new();
	public List<string> NewBuildingsInPanel = new();
	public List<string> NewResearches = new();

	public List<string> ObtainedCharacterVisual = new List<string>();
	public Dictionary<string, string> CurrentCharacter = new Dictionary<string, string>();

	public List<Researcher> SuggestedResearchersQueue = new List<Researcher>();
	public int TimeBeforeResearcherSuggestion = 2000;
	public Dictionary<string, int> TotalItemsCrafted = new Dictionary<string, int>();
	public Dictionary<string, int> AddingExtraLoyalty = new Dictionary<string, int>();
	public Dictionary<string, List<int>> TotalItemsCraftedWithQuality = new();
	public Dictionary<string, int> TotalBuildingsCrafted = new Dictionary<string, int>();
	public Dictionary<string, int> TotalBaseCatSatisfied = new Dictionary<string, int>();
	public List<string> OneCrafted = new List<string>();
	public List<string> WatchedComicses = new List<string>();
	public List<string> ComicsesAvialable = new List<string>();
	public List<string> EventWasShowenAboutComicses = new List<string>();
	public string FactoryName = string.Empty;
	public string ScenarioSaveName = string.Empty;
	public string ScenarioName = string.Empty;
	public List<string> AllowedCraftsInScenario = new List<string>();
	public List<string> AllowedItemsInScenario = new List<string>();
	public List<string> AllowedCatsInScenario = new List<string>();
	public List<string> AllowedResearchesInScenario = new List<string>();
	public List<Pair<string, int>> LastQuests = new List<Pair<string, int>>();
	public Dictionary<string, int> NotCheckedBuildings = new Dictionary<string, int>();
	public string BuildingsCategory = "ALL";
	public List<string> ResearchQueue = new List<string>();
	public List<string> HiredUniqueCats = new List<string>();
	public string MapKey = "KEY_MISSING";
	public List<Researcher> TavernResearchers = new List<Researcher>();
	public List<Researcher> Researchers = new List<Researcher>();
	public List<bool> TavernResearhcersHired = new List<bool>();
	public int DormintoryTier = 2;
	public List<string> LatestBuiltOrDestroyedBuildings = new List<string>();
	public List<string> FavoritesBuildings = new List<string>();


	/// <summary>
	/// Its initial value is also the value ToJson compares against. Only a GameType that differs
	/// from exactly "CAMPAIGN" (C# string inequality is ordinal) is written, so an absent key
	/// corresponds to the campaign value.
	/// </summary>
	public string GameType = "CAMPAIGN";
	public int MapWidth = 128;
	public int MapHeight = 64;
	public bool LabWasOpened = true;
	public bool BuildingWasDestroyed = true;
	public string Version = string.Empty;
	public List<string> UnlockedItems = new List<string>();
	public List<string> UnlockedWikiBuildings = new List<string>();
	public List<string> UnlockedUpgrades = new List<string>();
	public List<string> UnlockedExtraManualRecepies = new List<string>();
	public List<string> RequestedItems = new List<string>();
	public Dictionary<string, List<Pair<int, string>>> ObservedCatsAndRequestsByTier = new Dictionary<string, List<Pair<int, string>>>();
	public Dictionary<string, List<string>> ObservedCatsMassRequests = new Dictionary<string, List<string>>();
	public List<string> ObservedCatTypesWithMassRequests = new List<string>();
	public Dictionary<string, List<string>> ObservedCatsUpsaleRequests = new Dictionary<string, List<string>>();
	public List<string> ObservedLegendaryCats = new List<string>();
	public List<string> SatisfiedLegendaryCats = new List<string>();

	public Dictionary<string, Dictionary<int, float>> ChanceToAddTierForCat = new Dictionary<string, Dictionary<int, float>>();
	public Dictionary<string, TransactionsInPort> TradingPlaces = new Dictionary<string, TransactionsInPort>();
	public Dictionary<string, float> TradingOrganizationsValue = new Dictionary<string, float>();
	public Dictionary<string, float> ChanceToUpgradeCat = new Dictionary<string, float>();
	public Dictionary<string, Dictionary<int, List<int>>> CatSatisfactionByTier = new Dictionary<string, Dictionary<int, List<int>>>();
	public Dictionary<string, Dictionary<int, List<int>>> RecentCatObservedByTier = new Dictionary<string, Dictionary<int, List<int>>>();
	public Dictionary<string, List<int>> CatsConverted = new Dictionary<string, List<int>>();

	public Dictionary<string, Dictionary<int, List<int>>> RecentSatisfiedCatObservedByTier = new Dictionary<string, Dictionary<int, List<int>>>();
	public Dictionary<string, Dictionary<int, bool>> CatTierAvialabale = new Dictionary<string, Dictionary<int, bool>>();
	public List<float> RecentHype = new List<float>();
	public List<Event> Events = new List<Event>();
	public List<Quest> Quests = new List<Quest>();
	public PlayerPocket PlayerPocket = new PlayerPocket();
	public List<Building> Buildings = new List<Building>();
	public Dictionary<string, List<Building>> BuildingsDict = new Dictionary<string, List<Building>>();
	public Dictionary<string, List<ItemData>> Items = new Dictionary<string, List<ItemData>>();
	/// <summary>
	/// Assigned from Vector3.zero through Unity's implicit Vector3-to-Vector2 conversion, which
	/// drops z, so it starts at (0, 0).
	/// </summary>
	public Vector2 PlayerPos = Vector3.zero;
	public Dictionary<string, int> CraftedBuildings = new Dictionary<string, int>();
	public List<BuildingData> Researches = new List<BuildingData>();
	public List<GlobalProgressionPoint> GlobalProgress = new List<GlobalProgressionPoint>();
	public List<BuildingUpgrade> Upgrades = new List<BuildingUpgrade>();
	public List<Vector3Int> ReservedForPlacing = new List<Vector3Int>();
	public List<Pair<string, bool>> CraftQueue = new List<Pair<string, bool>>();
	public List<Dictionary<string, Pair<int, int>>> LockedForCraftResourcesWithQuality = new();
	public List<Dictionary<string, int>> LockedForCraftBuildings = new List<Dictionary<string, int>>();
	public string CurrentResearchId = string.Empty;
	public bool IntroDone = true;
	public float Time = 7;
	/// <summary>
	/// Chunk size loaded into CurrentTransferMoneyRate whenever the FullMoney setter switches
	/// deposits back to Money.
	/// </summary>
	public int FreeMoneyRate = 10;
	/// <summary>
	/// Chooses which balance the FullMoney setter is filling: true means Money and false means
	/// StaticMoney. The setter flips it each time CurrentTransferMoneyRate counts down to zero.
	/// </summary>
	public bool SendToFreeMoney = true;
	/// <summary>
	/// Upper bound the FullMoney setter applies to StaticMoney after a gain. Any excess moves into
	/// Money, which leaves the total unchanged.
	/// </summary>
	public int MaxDeposit = 1000000;
	public bool AcceptCatResearchers = true;
	public bool RecieveHydrateEvents = true;
	public bool RecieveStretchEvents = true;
	public bool RecieveMLPeriodicalevents = true;
	public bool RecieveDataStorageEvents = true;
	public bool ItemsFallFromTransporters = true;
	public int CloudDensity = 2;
	public bool TransporterAltModeAttach = true;
	public bool BuildingAttach = true;
	/// <summary>
	/// Each new instance draws this value from Logic.Random, with the full int range as bounds,
	/// when it is constructed.
	/// </summary>
	public int Seed = Logic.Random(int.MinValue, int.MaxValue);
	public bool TutorialDone = true;
	public List<string> DoneObjectives = new List<string>();
	public List<string> UnlockedGlobalProgressionPoints = new List<string>();
	public List<string> ShowedMessages = new List<string>();
	public List<string> BackpackLog = new List<string>();
	public List<string> CraftedLog = new List<string>();
	public List<string> BuiltLog = new List<string>();
	public List<string> DestroyedLog = new List<string>();
	public Dictionary<string, List<float>> FactoryStats = new Dictionary<string, List<float>>();
	/// <summary>
	/// Each entry in these grid lists is a two-dimensional array. ToJson writes such a list as
	/// three levels of arrays: the list, then rows by the first dimension, then values by the
	/// second.
	/// </summary>
	public List<string[,]> Bioms = new List<string[,]>();
	public List<int[,]> DefaultHeightMap = new List<int[,]>();
	public List<int[,]> HeightMap = new List<int[,]>();
	public List<string[,]> BiomConvertPrefix = new List<string[,]>();
	public List<float[,]> Fertility = new List<float[,]>();
	public List<string> OrganicQueue = new List<string>();
	#endregion
	#region JsonSave

	/// <summary>
	/// Serializes this instance into a JSON object and returns it as a string. Scalars and string
	/// lists are written with WriteValue. Dictionaries, object lists and Unity vectors go through
	/// serializer.Serialize, so their shape depends on that serializer's settings and converters.
	/// Most keys come from nameof, so renaming a field changes its key in new output. Keys appear
	/// in statement order, with $type first.
	/// </summary>
	public string ToJson(JsonSerializer serializer)
	{
		// Alias for this. The few blocks that read fields without it refer to the same object.
		var data = this;
		// The JSON writer appends into this StringWriter, and the text it accumulates is the
		// return value.
		var stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		jsonTextWriter.WriteStartObject();
		// Json.NET's metadata property, giving type name and assembly in "Type, Assembly" form;
		// Assembly-CSharp is Unity's default script assembly name. It comes first because Json.NET
		// by default recognizes $type only as the first property of an object.
		jsonTextWriter.WritePropertyName("$type");
		jsonTextWriter.WriteValue("Data, Assembly-CSharp");


		// LatestBuiltOrDestroyedBuildings
		jsonTextWriter.WritePropertyName(nameof(LatestBuiltOrDestroyedBuildings));
		// This list is written unconditionally, so an empty list still produces [] rather than a
		// missing key.
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.LatestBuiltOrDestroyedBuildings)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// FavoritesBuildings
		jsonTextWriter.WritePropertyName(nameof(FavoritesBuildings));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.FavoritesBuildings)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// CubesUsedInResearches
		if (data.CubesUsedInResearches.Count > 0)
		{
			// Unlike the lists above, this key is dropped entirely when the list is empty. An
			// absent key therefore has to be read as an empty list.
			jsonTextWriter.WritePropertyName(nameof(CubesUsedInResearches));
			jsonTextWriter.WriteStartArray();
			foreach (var key in data.CubesUsedInResearches)
			{
				jsonTextWriter.WriteValue(key);
			}
			jsonTextWriter.WriteEndArray();
		}

		// BlueprintLibrary
		if (data.BlueprintLibrary.Count > 0)
		{
			// Also omitted when empty. When present, each BlueprintScheme is passed to the
			// serializer on its own, inside an array this method opens and closes itself.
			jsonTextWriter.WritePropertyName(nameof(BlueprintLibrary));
			jsonTextWriter.WriteStartArray();
			foreach (var key in data.BlueprintLibrary)
			{
				serializer.Serialize(jsonTextWriter, key);
			}
			jsonTextWriter.WriteEndArray();
		}

		// BothDepthAvialable
		jsonTextWriter.WritePropertyName(nameof(BothDepthAvialable));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.BothDepthAvialable)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// LongHourSaveSend
		if (data.LongHourSaveSend)
		{
			// Flags in this stretch are written only when true, always as the literal true. A
			// false value is represented by the key being absent.
			jsonTextWriter.WritePropertyName(nameof(LongHourSaveSend));
			jsonTextWriter.WriteValue(true);
		}

		// ZeppelinInterfaceAvialable
		if (data.ZeppelinInterfaceAvialable)
		{
			jsonTextWriter.WritePropertyName(nameof(ZeppelinInterfaceAvialable));
			jsonTextWriter.WriteValue(true);
		}

		// SortDataInShops
		if (data.SortDataInShops)
		{
			jsonTextWriter.WritePropertyName(nameof(SortDataInShops));
			jsonTextWriter.WriteValue(true);
		}

		// TradeDealsDone
		if (data.TradeDealsDone > 0)
		{
			// Counters guarded by > 0 are skipped at zero and below, so only positive values
			// appear in the output.
			jsonTextWriter.WritePropertyName(nameof(TradeDealsDone));
			jsonTextWriter.WriteValue(data.TradeDealsDone);
		}

		// MaxMLCapacity
		if (data.MaxMLCapacity > 0)
		{
			jsonTextWriter.WritePropertyName(nameof(MaxMLCapacity));
			jsonTextWriter.WriteValue(data.MaxMLCapacity);
		}

		// BlueprintSchemesCou
		jsonTextWriter.WritePropertyName(nameof(BlueprintSchemesCou));
		// Written even when zero, unlike the capacity counters on either side of it.
		jsonTextWriter.WriteValue(data.BlueprintSchemesCou);

		// GridType
		jsonTextWriter.WritePropertyName(nameof(GridType));
		jsonTextWriter.WriteValue(data.GridType);

		// CurMLCapacity
		if (data.CurMLCapacity > 0)
		{
			jsonTextWriter.WritePropertyName(nameof(CurMLCapacity));
			jsonTextWriter.WriteValue(data.CurMLCapacity);
		}

		// Hour20SaveSend
		if (data.Hour20SaveSend)
		{
			jsonTextWriter.WritePropertyName(nameof(Hour20SaveSend));
			jsonTextWriter.WriteValue(true);
		}

		// Hour50SaveSend
		if (data.Hour50SaveSend)
		{
			jsonTextWriter.WritePropertyName(nameof(Hour50SaveSend));
			jsonTextWriter.WriteValue(true);
		}

		// RecalcStartPointsAfterTerritoryChange
		if (data.RecalcStartPointsAfterTerritoryChange)
		{
			jsonTextWriter.WritePropertyName(nameof(RecalcStartPointsAfterTerritoryChange));
			jsonTextWriter.WriteValue(true);
		}

		// WasBigMoney
		if (data.WasBigMoney)
		{
			jsonTextWriter.WritePropertyName(nameof(WasBigMoney));
			jsonTextWriter.WriteValue(true);
		}

		// FastFeaturesStart
		if (data.FastFeaturesStart == false)
		{
			// Defaults to true, so only the non-default false is written. IntroDone, TutorialDone,
			// LabWasOpened, BuildingWasDestroyed and RecieveTerritoryEvents follow the same
			// write-when-false rule. Other flags that start true, such as SendToFreeMoney, are
			// always written.
			jsonTextWriter.WritePropertyName(nameof(FastFeaturesStart));
			jsonTextWriter.WriteValue(false);
		}

		// GrabOnlyCraftResult
		if (data.GrabOnlyCraftResult)
		{
			jsonTextWriter.WritePropertyName(nameof(GrabOnlyCraftResult));
			jsonTextWriter.WriteValue(true);
		}

		// HideCompletedUpgradesOnTree
		if (data.HideCompletedUpgradesOnTree)
		{
			jsonTextWriter.WritePropertyName(nameof(HideCompletedUpgradesOnTree));
			jsonTextWriter.WriteValue(true);
		}

		// IsPlayerUsingFastMoveMode
		if (data.IsPlayerUsingFastMoveMode)
		{
			jsonTextWriter.WritePropertyName(nameof(IsPlayerUsingFastMoveMode));
			jsonTextWriter.WriteValue(true);
		}

		// GameType
		if (data.GameType != "CAMPAIGN")
		{
			jsonTextWriter.WritePropertyName(nameof(GameType));
			jsonTextWriter.WriteValue(data.GameType);
		}

		// MapWidth
		jsonTextWriter.WritePropertyName(nameof(MapWidth));
		// Map dimensions are always written, including the initial 128 by 64.
		jsonTextWriter.WriteValue(data.MapWidth);

		// MapHeight
		jsonTextWriter.WritePropertyName(nameof(MapHeight));
		jsonTextWriter.WriteValue(data.MapHeight);

		// LabWasOpened
		if (data.LabWasOpened == false)
		{
			jsonTextWriter.WritePropertyName(nameof(LabWasOpened));
			jsonTextWriter.WriteValue(false);
		}

		// BuildingWasDestroyed
		if (data.BuildingWasDestroyed == false)
		{
			jsonTextWriter.WritePropertyName(nameof(BuildingWasDestroyed));
			jsonTextWriter.WriteValue(false);
		}

		// SessionId
		if (data.SessionId > 0)
		{
			jsonTextWriter.WritePropertyName(nameof(SessionId));
			jsonTextWriter.WriteValue(data.SessionId);
		}

		// TransactionSuccessCounter
		jsonTextWriter.WritePropertyName(nameof(TransactionSuccessCounter));
		jsonTextWriter.WriteValue(data.TransactionSuccessCounter);

		// Tick
		jsonTextWriter.WritePropertyName(nameof(Tick));
		jsonTextWriter.WriteValue(data.Tick);

		// Version
		jsonTextWriter.WritePropertyName(nameof(Version));
		jsonTextWriter.WriteValue(data.Version);

		// ReceiptsCategoryFilter
		jsonTextWriter.WritePropertyName(nameof(ReceiptsCategoryFilter));
		jsonTextWriter.WriteValue(data.ReceiptsCategoryFilter);

		// CurDepth
		if (data.CurDepth != 0)
		{
			// Guarded by != 0 rather than > 0, so negative depths are kept and only exactly zero
			// is left out.
			jsonTextWriter.WritePropertyName(nameof(CurDepth));
			jsonTextWriter.WriteValue(data.CurDepth);
		}

		// AddBadResearchers
		if (data.AddBadResearchers)
		{
			jsonTextWriter.WritePropertyName(nameof(AddBadResearchers));
			jsonTextWriter.WriteValue(true);
		}

		if (ShowZeppelinsState != 0)
		{
			// Reads the field without the data alias; it is the same object. Only non-zero values
			// are written.
			jsonTextWriter.WritePropertyName(nameof(ShowZeppelinsState));
			jsonTextWriter.WriteValue(ShowZeppelinsState);
		}

		// UnlockedItems
		jsonTextWriter.WritePropertyName(nameof(UnlockedItems));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.UnlockedItems)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// RequestedItems
		jsonTextWriter.WritePropertyName(nameof(RequestedItems));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.RequestedItems)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// ObservedLegendaryCats
		jsonTextWriter.WritePropertyName(nameof(ObservedLegendaryCats));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.ObservedLegendaryCats)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// SatisfiedLegendaryCats
		jsonTextWriter.WritePropertyName(nameof(SatisfiedLegendaryCats));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.SatisfiedLegendaryCats)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// A plain string list, written as an array even when it is empty.
		jsonTextWriter.WritePropertyName(nameof(ObservedCatTypesWithMassRequests));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.ObservedCatTypesWithMassRequests)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// A dictionary of lists of Pair values, serialized as one structure. How each Pair appears
		// is decided by the serializer, not by this method.
		jsonTextWriter.WritePropertyName(nameof(ObservedCatsAndRequestsByTier));
		serializer.Serialize(jsonTextWriter, data.ObservedCatsAndRequestsByTier);

		// Events
		if (data.Events.Count > 0)
		{
			jsonTextWriter.WritePropertyName(nameof(Events));
			// Omitted when empty. When present, the whole list is serialized in one call rather
			// than element by element.
			serializer.Serialize(jsonTextWriter, data.Events);
		}

		// Quests
		if (data.Quests.Count > 0)
		{
			jsonTextWriter.WritePropertyName(nameof(Quests));
			serializer.Serialize(jsonTextWriter, data.Quests);
		}

		// PlayerPocket
		jsonTextWriter.WritePropertyName(nameof(PlayerPocket));
		// Starts as a new PlayerPocket and is always written through the serializer.
		serializer.Serialize(jsonTextWriter, data.PlayerPocket);

		// CubesCollected
		jsonTextWriter.WritePropertyName(nameof(CubesCollected));
		serializer.Serialize(jsonTextWriter, data.CubesCollected);

		// GeneratedCubes
		jsonTextWriter.WritePropertyName(nameof(GeneratedCubes));
		serializer.Serialize(jsonTextWriter, data.GeneratedCubes);

		// BuildingsDict
		jsonTextWriter.WritePropertyName(nameof(BuildingsDict));
		serializer.Serialize(jsonTextWriter, data.BuildingsDict);

		// Items
		jsonTextWriter.WritePropertyName(nameof(Items));
		serializer.Serialize(jsonTextWriter, data.Items);

		// PlayerCell
		jsonTextWriter.WritePropertyName(nameof(PlayerCell));
		// Unity vector structs are handed to the serializer. How their components appear depends
		// on converters and settings that this method does not set.
		serializer.Serialize(jsonTextWriter, data.PlayerCell);

		// PlayerPos
		jsonTextWriter.WritePropertyName(nameof(PlayerPos));
		serializer.Serialize(jsonTextWriter, data.PlayerPos);

		// CraftedBuildings
		jsonTextWriter.WritePropertyName(nameof(CraftedBuildings));
		serializer.Serialize(jsonTextWriter, data.CraftedBuildings);

		// Researches
		jsonTextWriter.WritePropertyName(nameof(Researches));
		serializer.Serialize(jsonTextWriter, data.Researches);

		// GlobalProgress
		jsonTextWriter.WritePropertyName(nameof(GlobalProgress));
		serializer.Serialize(jsonTextWriter, data.GlobalProgress);

		// Upgrades
		jsonTextWriter.WritePropertyName(nameof(Upgrades));
		serializer.Serialize(jsonTextWriter, data.Upgrades);

		// CraftTime
		if (data.CraftTime != 0)
		{
			// Guarded by != 0, so any non-zero value, including a negative one, is written.
			jsonTextWriter.WritePropertyName(nameof(CraftTime));
			jsonTextWriter.WriteValue(data.CraftTime);
		}

		// CraftQueue
		jsonTextWriter.WritePropertyName(nameof(CraftQueue));
		serializer.Serialize(jsonTextWriter, data.CraftQueue);

		// ReservedForPlacing
		jsonTextWriter.WritePropertyName(nameof(ReservedForPlacing));
		serializer.Serialize(jsonTextWriter, data.ReservedForPlacing);

		// LockedForCraftResourcesWithQuality
		jsonTextWriter.WritePropertyName(nameof(LockedForCraftResourcesWithQuality));
		serializer.Serialize(jsonTextWriter, data.LockedForCraftResourcesWithQuality);

		// LockedForCraftBuildings
		jsonTextWriter.WritePropertyName(nameof(LockedForCraftBuildings));
		serializer.Serialize(jsonTextWriter, data.LockedForCraftBuildings);

		// CurrentResearchId
		jsonTextWriter.WritePropertyName(nameof(CurrentResearchId));
		jsonTextWriter.WriteValue(data.CurrentResearchId);

		// CurrentSession
		jsonTextWriter.WritePropertyName(nameof(CurrentSession));
		jsonTextWriter.WriteValue(data.CurrentSession);

		// IntroDone
		if (data.IntroDone == false)
		{
			jsonTextWriter.WritePropertyName(nameof(IntroDone));
			jsonTextWriter.WriteValue(false);
		}

		// Time
		jsonTextWriter.WritePropertyName(nameof(Time));
		jsonTextWriter.WriteValue(data.Time);

		// Money
		jsonTextWriter.WritePropertyName(nameof(Money));
		// The two balances are written separately, never as their FullMoney sum. The rate fields
		// and CurrentTransferMoneyRate follow, so the state of a partly finished transfer split is
		// part of the output.
		jsonTextWriter.WriteValue(data.Money);

		// ItemsOrBuildingsDestr
		if (data.ItemsOrBuildingsDestr > 0)
		{
			jsonTextWriter.WritePropertyName(nameof(ItemsOrBuildingsDestr));
			jsonTextWriter.WriteValue(data.ItemsOrBuildingsDestr);
		}

		// StaticMoney
		jsonTextWriter.WritePropertyName(nameof(StaticMoney));
		jsonTextWriter.WriteValue(data.StaticMoney);

		// StaticMoneyRate
		jsonTextWriter.WritePropertyName(nameof(StaticMoneyRate));
		jsonTextWriter.WriteValue(data.StaticMoneyRate);

		// FreeMoneyRate
		jsonTextWriter.WritePropertyName(nameof(FreeMoneyRate));
		jsonTextWriter.WriteValue(data.FreeMoneyRate);

		// SendToFreeMoney
		jsonTextWriter.WritePropertyName(nameof(SendToFreeMoney));
		jsonTextWriter.WriteValue(data.SendToFreeMoney);

		// MaxDeposit
		jsonTextWriter.WritePropertyName(nameof(MaxDeposit));
		jsonTextWriter.WriteValue(data.MaxDeposit);

		// AcceptCatResearchers
		jsonTextWriter.WritePropertyName(nameof(AcceptCatResearchers));
		jsonTextWriter.WriteValue(data.AcceptCatResearchers);

		// RecieveHydrateEvents
		jsonTextWriter.WritePropertyName(nameof(RecieveHydrateEvents));
		jsonTextWriter.WriteValue(data.RecieveHydrateEvents);

		// RecieveMLPeriodicalevents
		jsonTextWriter.WritePropertyName(nameof(RecieveMLPeriodicalevents));
		jsonTextWriter.WriteValue(data.RecieveMLPeriodicalevents);

		// RecieveDataStorageEvents
		jsonTextWriter.WritePropertyName(nameof(RecieveDataStorageEvents));
		jsonTextWriter.WriteValue(data.RecieveDataStorageEvents);

		// RecieveStretchEvents
		jsonTextWriter.WritePropertyName(nameof(RecieveStretchEvents));
		jsonTextWriter.WriteValue(data.RecieveStretchEvents);

		// ItemsFallFromTransporters
		jsonTextWriter.WritePropertyName(nameof(ItemsFallFromTransporters));
		jsonTextWriter.WriteValue(data.ItemsFallFromTransporters);

		// Always written, including its initial value of 2.
		jsonTextWriter.WritePropertyName(nameof(CloudDensity));
		jsonTextWriter.WriteValue(data.CloudDensity);

		// TransporterAltModeAttach
		jsonTextWriter.WritePropertyName(nameof(TransporterAltModeAttach));
		jsonTextWriter.WriteValue(data.TransporterAltModeAttach);

		// TransporterDrawModeAttach
		jsonTextWriter.WritePropertyName(nameof(TransporterDrawModeAttach));
		jsonTextWriter.WriteValue(data.TransporterDrawModeAttach);

		// BuildingAttach
		jsonTextWriter.WritePropertyName(nameof(BuildingAttach));
		jsonTextWriter.WriteValue(data.BuildingAttach);

		// PlantAttach
		jsonTextWriter.WritePropertyName(nameof(PlantAttach));
		jsonTextWriter.WriteValue(data.PlantAttach);

		// TerraformingAttach
		jsonTextWriter.WritePropertyName(nameof(TerraformingAttach));
		jsonTextWriter.WriteValue(data.TerraformingAttach);

		// CurrentTransferMoneyRate
		jsonTextWriter.WritePropertyName(nameof(CurrentTransferMoneyRate));
		jsonTextWriter.WriteValue(data.CurrentTransferMoneyRate);

		// LRModelTrainSetLength
		jsonTextWriter.WritePropertyName(nameof(LRModelTrainSetLength));
		jsonTextWriter.WriteValue(data.LRModelTrainSetLength);

		// TutorialDone
		if (data.TutorialDone == false)
		{
			jsonTextWriter.WritePropertyName(nameof(TutorialDone));
			// Inside this branch the field is always false, so writing the field gives the same
			// result as the literal false used for the other default-true flags.
			jsonTextWriter.WriteValue(data.TutorialDone);
		}

		// DoneObjectives
		jsonTextWriter.WritePropertyName(nameof(DoneObjectives));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.DoneObjectives)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// UnlockedGlobalProgressionPoints
		jsonTextWriter.WritePropertyName(nameof(UnlockedGlobalProgressionPoints));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.UnlockedGlobalProgressionPoints)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// CurrentObjective
		jsonTextWriter.WritePropertyName(nameof(CurrentObjective));
		// Passed to the serializer without a null check. If it holds a null reference, Json.NET
		// writes a JSON null token for it.
		serializer.Serialize(jsonTextWriter, data.CurrentObjective);

		// ShowedMessages
		jsonTextWriter.WritePropertyName(nameof(ShowedMessages));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.ShowedMessages)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// HiredUniqueCats
		jsonTextWriter.WritePropertyName(nameof(HiredUniqueCats));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.HiredUniqueCats)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// TilesTerraformed
		jsonTextWriter.WritePropertyName(nameof(TilesTerraformed));
		jsonTextWriter.WriteValue(data.TilesTerraformed);

		// TilesTerraformedForOptimization
		jsonTextWriter.WritePropertyName(nameof(TilesTerraformedForOptimization));
		jsonTextWriter.WriteValue(data.TilesTerraformedForOptimization);

		// TilesTravaled
		jsonTextWriter.WritePropertyName(nameof(TilesTravaled));
		jsonTextWriter.WriteValue(data.TilesTravaled);

		// DayTime
		jsonTextWriter.WritePropertyName(nameof(DayTime));
		jsonTextWriter.WriteValue(data.DayTime);

		// MapKey
		jsonTextWriter.WritePropertyName(nameof(MapKey));
		jsonTextWriter.WriteValue(data.MapKey);

		// Days
		jsonTextWriter.WritePropertyName(nameof(Days));
		jsonTextWriter.WriteValue(data.Days);

		// MLModelId
		jsonTextWriter.WritePropertyName(nameof(MLModelId));
		jsonTextWriter.WriteValue(data.MLModelId);

		// DockId
		jsonTextWriter.WritePropertyName(nameof(DockId));
		jsonTextWriter.WriteValue(data.DockId);

		// ZeppelinId
		jsonTextWriter.WritePropertyName(nameof(ZeppelinId));
		jsonTextWriter.WriteValue(data.ZeppelinId);

		// RouteId
		jsonTextWriter.WritePropertyName(nameof(RouteId));
		jsonTextWriter.WriteValue(data.RouteId);

		// BackpackLog
		jsonTextWriter.WritePropertyName(nameof(BackpackLog));
		// These logs are serialized as whole lists, while most string lists here are written
		// element by element. With default serializer settings, both give a JSON array of strings.
		serializer.Serialize(jsonTextWriter, data.BackpackLog);

		// CraftedLog
		jsonTextWriter.WritePropertyName(nameof(CraftedLog));
		serializer.Serialize(jsonTextWriter, data.CraftedLog);

		// BuiltLog
		jsonTextWriter.WritePropertyName(nameof(BuiltLog));
		serializer.Serialize(jsonTextWriter, data.BuiltLog);

		// DestroyedLog
		jsonTextWriter.WritePropertyName(nameof(DestroyedLog));
		serializer.Serialize(jsonTextWriter, data.DestroyedLog);

		// FactoryStats
		jsonTextWriter.WritePropertyName(nameof(FactoryStats));
		serializer.Serialize(jsonTextWriter, data.FactoryStats);

		// TavernResearchers
		jsonTextWriter.WritePropertyName(nameof(TavernResearchers));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.TavernResearchers)
		{
			// Each researcher is serialized separately into an array opened here. The three lists
			// that follow use the same pattern.
			serializer.Serialize(jsonTextWriter, key);
		}
		jsonTextWriter.WriteEndArray();

		// Researchers
		jsonTextWriter.WritePropertyName(nameof(Researchers));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.Researchers)
		{
			serializer.Serialize(jsonTextWriter, key);
		}
		jsonTextWriter.WriteEndArray();

		// LastQuests
		jsonTextWriter.WritePropertyName(nameof(LastQuests));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.LastQuests)
		{
			serializer.Serialize(jsonTextWriter, key);
		}
		jsonTextWriter.WriteEndArray();

		// Zeppelins
		jsonTextWriter.WritePropertyName(nameof(Zeppelins));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.Zeppelins)
		{
			serializer.Serialize(jsonTextWriter, key);
		}
		jsonTextWriter.WriteEndArray();

		// ZeppelinRoutes
		jsonTextWriter.WritePropertyName(nameof(ZeppelinRoutes));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.ZeppelinRoutes)
		{
			serializer.Serialize(jsonTextWriter, key);
		}
		jsonTextWriter.WriteEndArray();

		// TavernResearchersHired
		jsonTextWriter.WritePropertyName(nameof(TavernResearhcersHired));
		jsonTextWriter.WriteStartArray();
		foreach(var key in data.TavernResearhcersHired)
		{
			// Written as raw JSON booleans, one per list entry, in list order.
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// ResearchQueue
		jsonTextWriter.WritePropertyName(nameof(ResearchQueue));
		jsonTextWriter.WriteStartArray();
		foreach(var key in data.ResearchQueue)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(ScenarioSaveName));
		jsonTextWriter.WriteValue(data.ScenarioSaveName);

		// ReservedResearch
		jsonTextWriter.WritePropertyName(nameof(ReservedResearch));
		jsonTextWriter.WriteValue(data.ReservedResearch);

		// CompletedQuests
		jsonTextWriter.WritePropertyName(nameof(CompletedQuests));
		jsonTextWriter.WriteValue(data.CompletedQuests);

		// BuildingsCategory
		jsonTextWriter.WritePropertyName(nameof(BuildingsCategory));
		jsonTextWriter.WriteValue(data.BuildingsCategory);

		// TavernTier
		jsonTextWriter.WritePropertyName(nameof(TavernTier));
		jsonTextWriter.WriteValue(data.TavernTier);

		// ResearchPaused
		jsonTextWriter.WritePropertyName(nameof(ResearchPaused));
		jsonTextWriter.WriteValue(data.ResearchPaused);

		// Warning
		jsonTextWriter.WritePropertyName(nameof(Warning));
		jsonTextWriter.WriteValue(data.Warning);

		// DormintoryTier
		jsonTextWriter.WritePropertyName(nameof(DormintoryTier));
		jsonTextWriter.WriteValue(data.DormintoryTier);

		// ScenarioName
		jsonTextWriter.WritePropertyName(nameof(ScenarioName));
		jsonTextWriter.WriteValue(data.ScenarioName);

		// FactoryName
		jsonTextWriter.WritePropertyName(nameof(FactoryName));
		jsonTextWriter.WriteValue(data.FactoryName);

		// HaveTuringTree
		if (data.HaveTuringTree)
		{
			jsonTextWriter.WritePropertyName(nameof(HaveTuringTree));
			// Written only when true, following the same rule as the flags near the top of the
			// method.
			jsonTextWriter.WriteValue(true);
		}

		// TilesTrvaledByZeppelins
		if (data.TilesTrvaledByZeppelins > 0)
		{
			jsonTextWriter.WritePropertyName(nameof(TilesTrvaledByZeppelins));
			jsonTextWriter.WriteValue(data.TilesTrvaledByZeppelins);
		}

		//Biom
		jsonTextWriter.WritePropertyName(nameof(Bioms));
		// Three nested arrays: the outer level covers the list, the middle level covers rows
		// (GetLength(0)), and the inner level covers columns (GetLength(1)). Example: a list
		// holding one 2x3 grid with rows a b c and d e f becomes [[[a,b,c],[d,e,f]]], and an empty
		// list becomes []. HeightMap, DefaultHeightMap, BiomConvertPrefix, Fertility and
		// SourcePoints use the same layout.
		jsonTextWriter.WriteStartArray();
		foreach (var biom in data.Bioms)
		{
			jsonTextWriter.WriteStartArray();
			// Dimensions are read for each grid, so grids in one list can differ in size. Each row
			// gets its own brackets, so a reader can recover the width from the row length.
			int rows = biom.GetLength(0);
			int cols = biom.GetLength(1);
			for (int i = 0; i < rows; i++)
			{
				jsonTextWriter.WriteStartArray();
				for (int j = 0; j < cols; j++)
				{
					jsonTextWriter.WriteValue(biom[i, j]);
				}
				jsonTextWriter.WriteEndArray();
			}
			jsonTextWriter.WriteEndArray();
		}
		jsonTextWriter.WriteEndArray();

		// HeightMap
		jsonTextWriter.WritePropertyName(nameof(HeightMap));
		jsonTextWriter.WriteStartArray();
		foreach (var biom in data.HeightMap)
		{
			jsonTextWriter.WriteStartArray();
			int rows = biom.GetLength(0);
			int cols = biom.GetLength(1);
			for (int i = 0; i < rows; i++)
			{
				jsonTextWriter.WriteStartArray();
				for (int j = 0; j < cols; j++)
				{
					jsonTextWriter.WriteValue(biom[i, j]);
				}
				jsonTextWriter.WriteEndArray();
			}
			jsonTextWriter.WriteEndArray();
		}
		jsonTextWriter.WriteEndArray();

		// Territory
		if (Territories != null)
		{
			// A single grid rather than a list, so only two levels of arrays are written. For
			// example, a 2x2 grid holding 1, 2, 3, 4 becomes [[1,2],[3,4]].
			jsonTextWriter.WritePropertyName(nameof(Territories));
			jsonTextWriter.WriteStartArray();
			int cols = Territories.GetLength(1);
			for (int i = 0; i < Territories.GetLength(0); i++)
			{
				jsonTextWriter.WriteStartArray();
				for (int j = 0; j < cols; j++)
				{
					jsonTextWriter.WriteValue(Territories[i, j]);
				}
				jsonTextWriter.WriteEndArray();
			}
			jsonTextWriter.WriteEndArray();
		}

		// DefaultHeightMap
		jsonTextWriter.WritePropertyName(nameof(DefaultHeightMap));
		jsonTextWriter.WriteStartArray();
		foreach (var biom in data.DefaultHeightMap)
		{
			jsonTextWriter.WriteStartArray();
			int rows = biom.GetLength(0);
			int cols = biom.GetLength(1);
			for (int i = 0; i < rows; i++)
			{
				jsonTextWriter.WriteStartArray();
				for (int j = 0; j < cols; j++)
				{
					jsonTextWriter.WriteValue(biom[i, j]);
				}
				jsonTextWriter.WriteEndArray();
			}
			jsonTextWriter.WriteEndArray();
		}
		jsonTextWriter.WriteEndArray();

		//BiomConvertPrefix
		jsonTextWriter.WritePropertyName(nameof(BiomConvertPrefix));
		jsonTextWriter.WriteStartArray();
		foreach (var biom in data.BiomConvertPrefix)
		{
			jsonTextWriter.WriteStartArray();
			int rows = biom.GetLength(0);
			int cols = biom.GetLength(1);
			for (int i = 0; i < rows; i++)
			{
				jsonTextWriter.WriteStartArray();
				for (int j = 0; j < cols; j++)
				{
					jsonTextWriter.WriteValue(biom[i, j]);
				}
				jsonTextWriter.WriteEndArray();
			}
			jsonTextWriter.WriteEndArray();
		}
		jsonTextWriter.WriteEndArray();

		// A float grid list in the same list, rows, columns layout as Bioms.
		jsonTextWriter.WritePropertyName(nameof(Fertility));
		jsonTextWriter.WriteStartArray();
		foreach (var biom in data.Fertility)
		{
			jsonTextWriter.WriteStartArray();
			int rows = biom.GetLength(0);
			int cols = biom.GetLength(1);
			for (int i = 0; i < rows; i++)
			{
				jsonTextWriter.WriteStartArray();
				for (int j = 0; j < cols; j++)
				{
					jsonTextWriter.WriteValue(biom[i, j]);
				}
				jsonTextWriter.WriteEndArray();
			}
			jsonTextWriter.WriteEndArray();
		}
		jsonTextWriter.WriteEndArray();

		//SourcePoints
		jsonTextWriter.WritePropertyName(nameof(SourcePoints));
		jsonTextWriter.WriteStartArray();
		foreach (var biom in data.SourcePoints)
		{
			jsonTextWriter.WriteStartArray();
			int rows = biom.GetLength(0);
			int cols = biom.GetLength(1);
			for (int i = 0; i < rows; i++)
			{
				jsonTextWriter.WriteStartArray();
				for (int j = 0; j < cols; j++)
				{
					// Cells are serialized one by one rather than with WriteValue, because each is
					// a Vector3Int struct.
					serializer.Serialize(jsonTextWriter, biom[i,j]);
				}
				jsonTextWriter.WriteEndArray();
			}
			jsonTextWriter.WriteEndArray();
		}
		jsonTextWriter.WriteEndArray();

		// AllowedResearchesInScenario
		jsonTextWriter.WritePropertyName(nameof(AllowedResearchesInScenario));
		// The four scenario allow-lists are always written, even when empty.
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.AllowedResearchesInScenario)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// AllowedCatsInScenario
		jsonTextWriter.WritePropertyName(nameof(AllowedCatsInScenario));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.AllowedCatsInScenario)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// AllowedItemsInScenario
		jsonTextWriter.WritePropertyName(nameof(AllowedItemsInScenario));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.AllowedItemsInScenario)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// AllowedCraftsInScenario
		jsonTextWriter.WritePropertyName(nameof(AllowedCraftsInScenario));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.AllowedCraftsInScenario)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		// OrganicQueue
		jsonTextWriter.WritePropertyName(nameof(OrganicQueue));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.OrganicQueue)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(ObservedCatsAndRequestsByTier));
		serializer.Serialize(jsonTextWriter, data.ObservedCatsAndRequestsByTier);

		jsonTextWriter.WritePropertyName(nameof(ObservedCatsMassRequests));
		serializer.Serialize(jsonTextWriter, data.ObservedCatsMassRequests);

		jsonTextWriter.WritePropertyName(nameof(ObservedCatsUpsaleRequests));
		serializer.Serialize(jsonTextWriter, data.ObservedCatsUpsaleRequests);
		// A nested dictionary keyed by int on the inner level. Json.NET writes dictionary keys as
		// property names, so an inner key 3 appears as the string "3".
		jsonTextWriter.WritePropertyName(nameof(ChanceToAddTierForCat));
		serializer.Serialize(jsonTextWriter, data.ChanceToAddTierForCat);
		jsonTextWriter.WritePropertyName(nameof(TradingPlaces));
		// Dictionary values of type TransactionsInPort are written entirely by the serializer.
		serializer.Serialize(jsonTextWriter, data.TradingPlaces);
		jsonTextWriter.WritePropertyName(nameof(ChanceToUpgradeCat));
		serializer.Serialize(jsonTextWriter, data.ChanceToUpgradeCat);
		jsonTextWriter.WritePropertyName(nameof(TradingOrganizationsValue));
		serializer.Serialize(jsonTextWriter, data.TradingOrganizationsValue);
		jsonTextWriter.WritePropertyName(nameof(CatSatisfactionByTier));
		// Dictionaries keyed by name, then by int, holding int lists. The inner int keys become
		// string property names in the output.
		serializer.Serialize(jsonTextWriter, data.CatSatisfactionByTier);

		jsonTextWriter.WritePropertyName(nameof(RecentCatObservedByTier));
		serializer.Serialize(jsonTextWriter, data.RecentCatObservedByTier);

		jsonTextWriter.WritePropertyName(nameof(RecentSatisfiedCatObservedByTier));
		serializer.Serialize(jsonTextWriter, data.RecentSatisfiedCatObservedByTier);

		jsonTextWriter.WritePropertyName(nameof(CatTierAvialabale));
		serializer.Serialize(jsonTextWriter, data.CatTierAvialabale);
				
		jsonTextWriter.WritePropertyName(nameof(RecentHype));
		// A float list, serialized in one call.
		serializer.Serialize(jsonTextWriter, data.RecentHype);

		jsonTextWriter.WritePropertyName(nameof(CatsConverted));
		serializer.Serialize(jsonTextWriter, data.CatsConverted);

		jsonTextWriter.WritePropertyName(nameof(TotalItemsCraftedWithQuality));
		serializer.Serialize(jsonTextWriter, data.TotalItemsCraftedWithQuality);

		jsonTextWriter.WritePropertyName(nameof(AddingExtraLoyalty));
		serializer.Serialize(jsonTextWriter, data.AddingExtraLoyalty);

		jsonTextWriter.WritePropertyName(nameof(TotalBuildingsCrafted));
		serializer.Serialize(jsonTextWriter, data.TotalBuildingsCrafted);

		jsonTextWriter.WritePropertyName(nameof(TotalBaseCatSatisfied));
		serializer.Serialize(jsonTextWriter, data.TotalBaseCatSatisfied);

		jsonTextWriter.WritePropertyName(nameof(FriendsAdded));
		// The counters from here to the comics lists are always written, zero or not.
		jsonTextWriter.WriteValue(data.FriendsAdded);

		jsonTextWriter.WritePropertyName(nameof(FriendsLost));
		jsonTextWriter.WriteValue(data.FriendsLost);

		jsonTextWriter.WritePropertyName(nameof(TotalSoldItems));
		jsonTextWriter.WriteValue(data.TotalSoldItems);

		jsonTextWriter.WritePropertyName(nameof(TotalAdvCatsSummoned));
		jsonTextWriter.WriteValue(data.TotalAdvCatsSummoned);

		jsonTextWriter.WritePropertyName(nameof(AdvMoneyBurned));
		jsonTextWriter.WriteValue(data.AdvMoneyBurned);

		jsonTextWriter.WritePropertyName(nameof(CatsTransformed));
		jsonTextWriter.WriteValue(data.CatsTransformed);

		// The key is a literal that differs from the field name CatsClicked. Anything reading this
		// value must look for "CatClicked", and renaming the field does not change the key.
		jsonTextWriter.WritePropertyName("CatClicked");
		jsonTextWriter.WriteValue(data.CatsClicked);

		jsonTextWriter.WritePropertyName(nameof(ResearchMoneyBurned));
		jsonTextWriter.WriteValue(data.ResearchMoneyBurned);

		jsonTextWriter.WritePropertyName(nameof(ResearchesCompleted));
		jsonTextWriter.WriteValue(data.ResearchesCompleted);

		jsonTextWriter.WritePropertyName(nameof(MaxComplexityCompleted));
		jsonTextWriter.WriteValue(data.MaxComplexityCompleted);

		jsonTextWriter.WritePropertyName(nameof(HolidaysTime));
		jsonTextWriter.WriteValue(data.HolidaysTime);

		jsonTextWriter.WritePropertyName(nameof(GrandmasSatisfied));
		jsonTextWriter.WriteValue(data.GrandmasSatisfied);

		jsonTextWriter.WritePropertyName(nameof(TuringTreesGenerated));
		jsonTextWriter.WriteValue(data.TuringTreesGenerated);

		jsonTextWriter.WritePropertyName(nameof(WatchedComicses));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.WatchedComicses)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(EventWasShowenAboutComicses));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.EventWasShowenAboutComicses)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(ComicsesAvialable));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.ComicsesAvialable)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(UnlockedWikiBuildings));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.UnlockedWikiBuildings)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(UnlockedUpgrades));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.UnlockedUpgrades)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(UnlockedExtraManualRecepies));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.UnlockedExtraManualRecepies)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(OneCrafted));
		jsonTextWriter.WriteStartArray();
		foreach (var key in data.OneCrafted)
		{
			jsonTextWriter.WriteValue(key);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(SuggestedResearchersQueue));
		// Serialized as a whole list, unlike TavernResearchers and Researchers, which are written
		// element by element.
		serializer.Serialize(jsonTextWriter, data.SuggestedResearchersQueue);

		jsonTextWriter.WritePropertyName(nameof(TimeBeforeResearcherSuggestion));
		// Always written, including its initial value of 2000.
		jsonTextWriter.WriteValue(data.TimeBeforeResearcherSuggestion);

		if (data.MoreThan5SlotsEvent)
		{
			// Written only when true. MoreThan8SlotsEvent below follows the same rule.
			jsonTextWriter.WritePropertyName(nameof(MoreThan5SlotsEvent));
			jsonTextWriter.WriteValue(true);
		}

		if (data.MoreThan8SlotsEvent)
		{
			jsonTextWriter.WritePropertyName(nameof(MoreThan8SlotsEvent));
			jsonTextWriter.WriteValue(true);
		}

		jsonTextWriter.WritePropertyName(nameof(GridEnabled));
		// Always written, even when false, unlike most of the other flags in this method.
		jsonTextWriter.WriteValue(data.GridEnabled);

		jsonTextWriter.WritePropertyName(nameof(ObtainedCharacterVisual));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.ObtainedCharacterVisual)
		{
			jsonTextWriter.WriteValue(value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(TerriotoryValues));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.TerriotoryValues)
		{
			jsonTextWriter.WriteValue(value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(TerriotoryTiers));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.TerriotoryTiers)
		{
			jsonTextWriter.WriteValue(value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(MLCapacityCoordinates));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.MLCapacityCoordinates)
		{
			// Each coordinate goes through the serializer inside an array opened here, because
			// Vector3Int has no primitive JSON form.
			serializer.Serialize(jsonTextWriter, value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(TerriotoryTemplates));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.TerriotoryTemplates)
		{
			serializer.Serialize(jsonTextWriter, value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(NewBuildingsInReciepts));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.NewBuildingsInReciepts)
		{
			// String elements are passed to the serializer one at a time. Each is still written as
			// a JSON string.
			serializer.Serialize(jsonTextWriter, value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(NewResearches));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.NewResearches)
		{
			serializer.Serialize(jsonTextWriter, value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(NewBuildingsInPanel));
		jsonTextWriter.WriteStartArray();
		foreach (var value in data.NewBuildingsInPanel)
		{
			serializer.Serialize(jsonTextWriter, value);
		}
		jsonTextWriter.WriteEndArray();

		jsonTextWriter.WritePropertyName(nameof(CurrentCharacter));
		// A string-to-string dictionary, written as one JSON object through the serializer.
		serializer.Serialize(jsonTextWriter, data.CurrentCharacter);

		if (data.RecieveTerritoryEvents == false)
		{
			// Written only when false, because the field starts true.
			jsonTextWriter.WritePropertyName(nameof(RecieveTerritoryEvents));
				jsonTextWriter.WriteValue(data.RecieveTerritoryEvents);
		}
		// Closes the object opened before $type. Any new key must be written above this call, and
		// each property name must be followed by exactly one value.
		jsonTextWriter.WriteEndObject();

		// The accumulated text is the result. This method writes nothing to disk.
		return stringWriter.ToString();
	}
	#endregion
	/// <summary>
	/// The combined balance: reading it adds Money and StaticMoney. Assigning a target total first
	/// turns it into a difference from the current total. Gains are dealt out in alternating chunks
	/// to Money and StaticMoney, and losses come out of StaticMoney first, then Money. After a
	/// gain, StaticMoney is capped at MaxDeposit. In every branch the new sum equals the assigned
	/// value, because exactly the difference is moved.
	/// </summary>
	public int FullMoney
	{
		get => Money + StaticMoney;
		set
		{
			// Converts the target into the change to apply, read before either balance moves.
			// Example: with Money 40 and StaticMoney 10, assigning 75 gives value 25.
			value -= FullMoney;
			// A change of zero also takes this branch. The loop does not run, but the MaxDeposit
			// check below still does.
			if (value >= 0)
			{
				while (value > 0)
				{
					// Moves at most what is left in the current chunk. Example: start with
					// SendToFreeMoney true, CurrentTransferMoneyRate 10, FreeMoneyRate 10,
					// StaticMoneyRate 5, and a gain of 23. Then 10 goes to Money and the target
					// flips with rate 5, 5 goes to StaticMoney and it flips back with rate 10, and
					// the last 8 goes to Money, leaving the rate at 2 for the next gain.
					int toTransfer = Mathf.Min(CurrentTransferMoneyRate, value);
					value -= toTransfer;
					if (SendToFreeMoney)
						Money += toTransfer;
					else
						StaticMoney += toTransfer;
					// Counting down here, rather than resetting the rate on each assignment, is
					// what lets a chunk span several separate gains.
					CurrentTransferMoneyRate -= toTransfer;
					if (CurrentTransferMoneyRate == 0)
					{
						// When a chunk is used up, the target flips and the rate reloads from the
						// new target's chunk size, either FreeMoneyRate or StaticMoneyRate.
						SendToFreeMoney = !SendToFreeMoney;
						if (SendToFreeMoney)
							CurrentTransferMoneyRate = FreeMoneyRate;
						else
							CurrentTransferMoneyRate = StaticMoneyRate;
					}
				}
			}
			else
			{
				// Losses are taken from StaticMoney first. Example: with Money 40 and StaticMoney
				// 10, assigning 45 gives value -5 and newVal 5, so StaticMoney drops to 5 and
				// Money is untouched.
				int newVal = StaticMoney + value;
				if (newVal >= 0)
				{
					// Returning here skips the MaxDeposit check, because StaticMoney has only gone
					// down.
					StaticMoney += value;
					return;
				}
				else
				{
					StaticMoney = 0;
					// Money covers what StaticMoney could not. Example: with Money 40 and
					// StaticMoney 10, assigning 25 gives value -25 and newVal -15, so StaticMoney
					// becomes 0 and Money becomes 25.
					Money += newVal; // newVal is negative here
				}
			}
			// Moves any StaticMoney above MaxDeposit into Money without changing the total.
			// Example: with MaxDeposit 1000000 and StaticMoney 1000003 after a gain, 3 moves to
			// Money.
			if (StaticMoney > MaxDeposit)
			{
				var diff = StaticMoney - MaxDeposit;
				StaticMoney -= diff;
				Money += diff;
			}
		}
	}
}
