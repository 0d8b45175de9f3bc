/*
 * Holds every table of static game data plus the text table. Load builds a fresh instance by
 * reading each field from a JSON text asset in Resources under StaticData/, named after the field.
 * It then publishes the instance as ActiveComponent.StaticData, runs Init on the record lists, and
 * fills Texts for the active language. ResetLanguage can run again later to rebuild Texts, and
 * TextResources copies from Texts only when its UpdateTexts runs.
 */
using System.Collections.Generic;
using UnityEngine;

public class StaticData
{
    /// <summary>
    /// These initializers only cover instances made with new. Load overwrites every field, and
    /// LoadAsset never hands back null, so no field is null after Load.
    /// </summary>
    public Settings Settings = new Settings();
    public Credits Credits = new Credits();

    /// <summary>
    /// Cats and LegendaryCats share the CatData type but load from separate assets.
    /// </summary>
    public List<BaseCatData> BaseCatTypes = new List<BaseCatData>();
    public List<CatType> CatTypes = new List<CatType>();
    public List<Feature> Features = new List<Feature>();
    public List<CatData> Cats = new List<CatData>();
    public List<CatData> LegendaryCats = new List<CatData>();

    public List<ItemData> Items = new List<ItemData>();
    public List<ItemCategory> ItemCategories = new List<ItemCategory>();
    public List<Category> Categories = new List<Category>();

    public List<BuildingData> Buildings = new List<BuildingData>();
    /// <summary>
    /// Buildings and ServiceBuildings share BuildingData, and CraftReceipts and CollectReceipts
    /// share Receipt, yet each list reads its own asset.
    /// </summary>
    public List<BuildingData> ServiceBuildings = new List<BuildingData>();
    public List<ResourceData> ResourcesSources = new List<ResourceData>();
    public List<TerraformingData> Terraformings = new List<TerraformingData>();
    public List<ZeppelinData> Zeppelins = new List<ZeppelinData>();
    public List<UnlockData> Unlocks = new List<UnlockData>();
    public List<BuildingUpgrade> BuildingsUpgrades = new List<BuildingUpgrade>();
    public List<PreMadeBlueprint> PreMadeBlueprints = new List<PreMadeBlueprint>();

    public List<Receipt> CraftReceipts = new List<Receipt>();
    public List<Receipt> CollectReceipts = new List<Receipt>();
    public List<ServiceReceipt> ServiceReceipts = new List<ServiceReceipt>();

    public List<TransactionsInPort> TradingOrganizations = new List<TransactionsInPort>();
    public List<TradingReceipt> TradingReceipts = new List<TradingReceipt>();
    public List<TerritoryBuyTemplate> Territories = new List<TerritoryBuyTemplate>();

    public List<Biom> Bioms = new List<Biom>();
    public List<CollectBiom> CollectBioms = new List<CollectBiom>();
    public List<MapPreset> MapPresets = new List<MapPreset>();

    public List<Researcher> Researchers = new List<Researcher>();
    public List<ResearcherPerk> ResearchersPerks = new List<ResearcherPerk>();
    public List<ObjectiveData> Objectives = new List<ObjectiveData>();
    public List<GlobalProgressionPoint> GlobalProgression = new List<GlobalProgressionPoint>();
    public List<Achievement> Achievements = new List<Achievement>();
    public List<FactoryStat> FactoryStats = new List<FactoryStat>();
    public List<BannerPart> BannerParts = new List<BannerPart>();

    public List<CharacterVisualOption> CharacterVisualOptions = new List<CharacterVisualOption>();
    public List<CharacterLayer> CharacterLayers = new List<CharacterLayer>();
    public List<CharacterAnimation> CharacterAnimations = new List<CharacterAnimation>();
    public List<AnimationDirection> AnimationDirections = new List<AnimationDirection>();

    public List<Comics> Comics = new List<Comics>();
    public List<Tutorial> Tutorials = new List<Tutorial>();
    public List<UIColor> Colors = new List<UIColor>();
    public List<KeyCodeText> KeyCodes = new List<KeyCodeText>();
    public List<Language> Languages = new List<Language>();

    /// <summary>
    /// Maps each text key to its string; it stays empty until ResetLanguage runs.
    /// </summary>
    public Dictionary<string, string> Texts = new Dictionary<string, string>();

    /// <summary>
    /// Asset names come from nameof, so renaming a field changes which file it reads: Items reads
    /// StaticData/Items.
    /// </summary>
    public static StaticData Load()
    {
        var data = new StaticData();
        data.Settings = LoadAsset<Settings>(nameof(Settings));
        data.Credits = LoadAsset<Credits>(nameof(Credits));

        data.BaseCatTypes = LoadAsset<List<BaseCatData>>(nameof(BaseCatTypes));
        data.CatTypes = LoadAsset<List<CatType>>(nameof(CatTypes));
        data.Features = LoadAsset<List<Feature>>(nameof(Features));
        data.Cats = LoadAsset<List<CatData>>(nameof(Cats));
        data.LegendaryCats = LoadAsset<List<CatData>>(nameof(LegendaryCats));

        data.Items = LoadAsset<List<ItemData>>(nameof(Items));
        data.ItemCategories = LoadAsset<List<ItemCategory>>(nameof(ItemCategories));
        data.Categories = LoadAsset<List<Category>>(nameof(Categories));

        data.Buildings = LoadAsset<List<BuildingData>>(nameof(Buildings));
        data.ServiceBuildings = LoadAsset<List<BuildingData>>(nameof(ServiceBuildings));
        data.ResourcesSources = LoadAsset<List<ResourceData>>(nameof(ResourcesSources));
        data.Terraformings = LoadAsset<List<TerraformingData>>(nameof(Terraformings));
        data.Zeppelins = LoadAsset<List<ZeppelinData>>(nameof(Zeppelins));
        data.Unlocks = LoadAsset<List<UnlockData>>(nameof(Unlocks));
        data.BuildingsUpgrades = LoadAsset<List<BuildingUpgrade>>(nameof(BuildingsUpgrades));
        data.PreMadeBlueprints = LoadAsset<List<PreMadeBlueprint>>(nameof(PreMadeBlueprints));

        data.CraftReceipts = LoadAsset<List<Receipt>>(nameof(CraftReceipts));
        data.CollectReceipts = LoadAsset<List<Receipt>>(nameof(CollectReceipts));
        data.ServiceReceipts = LoadAsset<List<ServiceReceipt>>(nameof(ServiceReceipts));

        data.TradingOrganizations = LoadAsset<List<TransactionsInPort>>(nameof(TradingOrganizations));
        data.TradingReceipts = LoadAsset<List<TradingReceipt>>(nameof(TradingReceipts));
        data.Territories = LoadAsset<List<TerritoryBuyTemplate>>(nameof(Territories));

        data.Bioms = LoadAsset<List<Biom>>(nameof(Bioms));
        data.CollectBioms = LoadAsset<List<CollectBiom>>(nameof(CollectBioms));
        data.MapPresets = LoadAsset<List<MapPreset>>(nameof(MapPresets));

        data.Researchers = LoadAsset<List<Researcher>>(nameof(Researchers));
        data.ResearchersPerks = LoadAsset<List<ResearcherPerk>>(nameof(ResearchersPerks));
        data.Objectives = LoadAsset<List<ObjectiveData>>(nameof(Objectives));
        data.GlobalProgression = LoadAsset<List<GlobalProgressionPoint>>(nameof(GlobalProgression));
        data.Achievements = LoadAsset<List<Achievement>>(nameof(Achievements));
        data.FactoryStats = LoadAsset<List<FactoryStat>>(nameof(FactoryStats));
        data.BannerParts = LoadAsset<List<BannerPart>>(nameof(BannerParts));

        data.CharacterVisualOptions = LoadAsset<List<CharacterVisualOption>>(nameof(CharacterVisualOptions));
        data.CharacterLayers = LoadAsset<List<CharacterLayer>>(nameof(CharacterLayers));
        data.CharacterAnimations = LoadAsset<List<CharacterAnimation>>(nameof(CharacterAnimations));
        data.AnimationDirections = LoadAsset<List<AnimationDirection>>(nameof(AnimationDirections));

        data.Comics = LoadAsset<List<Comics>>(nameof(Comics));
        data.Tutorials = LoadAsset<List<Tutorial>>(nameof(Tutorials));
        data.Colors = LoadAsset<List<UIColor>>(nameof(Colors));
        data.KeyCodes = LoadAsset<List<KeyCodeText>>(nameof(KeyCodes));
        data.Languages = LoadAsset<List<Language>>(nameof(Languages));

        // Published before InitRecords, so any Init that reads ActiveComponent.StaticData gets
        // this instance rather than an earlier one.
        ActiveComponent.StaticData = data;
        data.InitRecords();
        // If ActiveComponent.Model or its active language is not set yet, this fills English only.
        data.ResetLanguage();
        return data;
    }

    /// <summary>
    /// Every failure path yields an empty new T: a missing asset, blank text, or JSON that
    /// deserializes to null. For example, with no StaticData/Zeppelins asset, Zeppelins becomes an
    /// empty list.
    /// </summary>
    static T LoadAsset<T>(string name) where T : new()
    {
        // Resources.Load returns null when no TextAsset exists at that path, and the next check
        // turns that into the default.
        var asset = Resources.Load<TextAsset>("StaticData/" + name);
        if (asset == null)
        {
            return new T();
        }
        string json = asset.text;
        if (string.IsNullOrWhiteSpace(json))
        {
            return new T();
        }
        T result = Logic.DeserializeObject<T>(json);
        if (result == null)
        {
            return new T();
        }
        return result;
    }

    /// <summary>
    /// Runs only after every list is assigned; a null element in any of these lists throws here.
    /// </summary>
    void InitRecords()
    {
        foreach (var building in Buildings)
            building.Init();
        foreach (var building in ServiceBuildings)
            building.Init();
        foreach (var resource in ResourcesSources)
            resource.Init();
        foreach (var terraforming in Terraformings)
            terraforming.Init();
        foreach (var zeppelin in Zeppelins)
            zeppelin.Init();
        foreach (var unlock in Unlocks)
            unlock.Init();
        foreach (var upgrade in BuildingsUpgrades)
            upgrade.Init();

        foreach (var category in ItemCategories)
            category.Init();
        foreach (var layer in CharacterLayers)
            layer.Init();
        // Organizations receive the loaded TradingReceipts list as an argument, so that list must
        // be assigned first, which Load does.
        foreach (var organization in TradingOrganizations)
            organization.Init(TradingReceipts);

        foreach (var catType in CatTypes)
            catType.Init();
        foreach (var cat in Cats)
            cat.Init();
        foreach (var cat in LegendaryCats)
            cat.Init();
    }

    /// <summary>
    /// Picks the model's active language, or EN when the model, its global data or the language is
    /// missing or empty.
    /// </summary>
    public void ResetLanguage()
    {
        string language = "EN";
        if (ActiveComponent.Model != null && ActiveComponent.Model.GlobalData != null && !string.IsNullOrEmpty(ActiveComponent.Model.GlobalData.ActiveLanguage))
        {
            language = ActiveComponent.Model.GlobalData.ActiveLanguage;
        }

        // A new dictionary replaces the old one rather than clearing it, so code holding the
        // previous Texts keeps the old strings.
        Texts = new Dictionary<string, string>();
        // English loads first, then the chosen language overwrites key by key, so any key missing
        // from that language keeps its English text. For example, a key found only in Texts/EN
        // stays English under any other language.
        AddTexts("EN");
        if (language != "EN")
        {
            AddTexts(language);
        }
    }

    /// <summary>
    /// Merges Texts/&lt;language&gt; into Texts. A missing or blank asset, or a null deserialized
    /// result, adds nothing, and null values are skipped so they never erase an English string.
    /// </summary>
    void AddTexts(string language)
    {
        var asset = Resources.Load<TextAsset>("Texts/" + language);
        if (asset == null || string.IsNullOrWhiteSpace(asset.text))
        {
            return;
        }
        var texts = Logic.DeserializeObject<Dictionary<string, string>>(asset.text);
        if (texts == null)
        {
            return;
        }
        foreach (var text in texts)
        {
            if (text.Value != null)
            {
                // Uses indexer assignment rather than Add, so a key already set from English is
                // replaced without throwing.
                Texts[text.Key] = text.Value;
            }
        }
    }
}
