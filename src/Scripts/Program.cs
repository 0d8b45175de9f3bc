/*
 * Boots the game from the first scene. Awake registers this object as ActiveComponent.Program,
 * creates the Model and applies saved input and screen settings. It then loads static data, sorts
 * building ids into the Model's tick lists, resets Logic's static state, updates texts, creates
 * Sound, looks up a holiday event for the current date, adds a persistent Controller and loads the
 * main menu. The other members return version strings and folder paths under
 * Application.persistentDataPath.
 */
using System;
using System.Collections.Generic;
using Soldadex.Operator;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Program : MonoBehaviour
{
    public static bool GameInitialized;

    public AmplitudeAPI Amp = new AmplitudeAPI();
    public GogManager GogManager = new GogManager();
    public HolidayEvent CurrentEvent;
    public bool EventActive;
    public CursorSizeViewController CursorView;

    public string twitchClientId = string.Empty;
    public string twitchRedirectUrl = "http://localhost:8974/";
    public string twitchAuthUrl = "https://id.twitch.tv/oauth2/authorize";

    public List<string> CommonSteamResolutions = new List<string> { "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440", "3840x2160" };

    const string Version = "1.0.0";

    public string GetVersionString()
    {
        return Version;
    }

    public string GetShortVersion()
    {
        // Drops the last dot-separated part, so "a.b.c" gives "a.b".
        return Version.Substring(0, Version.LastIndexOf('.'));
    }

    public string GetSignature()
    {
        return "STANDALONE";
    }

    public string GetTempPath()
    {
        return Application.persistentDataPath + "/Temp/";
    }

    public string GetScenariosPath()
    {
        return Application.persistentDataPath + "/Scenarios/";
    }

    public string GetTutorialsPath()
    {
        return Application.persistentDataPath + "/Tutorials/";
    }

    // Sorts every building id into the lists the simulation tick walks, by the class its data makes.
    static void FillBuildingIds(Model model, StaticData data)
    {
        // All three building lists are handled alike, except that only ids from data.Buildings
        // join AchievementCheckIds.
        List<BuildingData> all = new List<BuildingData>();
        all.AddRange(data.Buildings);
        all.AddRange(data.ServiceBuildings);
        all.AddRange(data.ResourcesSources);
        // First pass: every non-empty ';'-separated id in any PlaceOnTop goes into
        // SmthCanBePlacedOver.
        foreach (BuildingData d in all)
            if (!string.IsNullOrEmpty(d.PlaceOnTop))
                foreach (string under in d.PlaceOnTop.Split(';'))
                    if (under.Length > 0)
                        model.SmthCanBePlacedOver.TryAdd(under);
        foreach (BuildingData d in all)
        {
            // A Building is created from each data record only to read its class and flags, and
            // the id is sorted by those.
            Building b = Logic.GetBuildingFromBuildingData(d, 0, true, false);
            string id = d.Id;
            // Every id, transporter or not, joins the drop-start, received-clear and views-end
            // lists.
            model.DropStartTickIds.TryAdd(id);
            model.RecievedOnThisTickClearIds.TryAdd(id);
            if (b.PocketRef != null) // a view's Tick reads its building's pocket (the Turing tree has none)
                model.ViewsTicksIds.TryAdd(id);
            model.ViewsEndTicksIds.TryAdd(id);
            if (b.IsNeighsImportant())
                model.NeighImportantsIds.TryAdd(id);
            // Transporters stop here, so none of them joins the start-tick, end-tick or category
            // lists below.
            if (b is Transporter)
            {
                model.TransportersBaseClassesIds.TryAdd(id);
                continue;
            }
            model.StartTickIds.TryAdd(id);
            model.NotTransportersEndTicksIds.TryAdd(id);
            model.NotTransportersEndTicksNonMultithrIds.TryAdd(id);
            // Each non-transporter lands in exactly one of ManipulatorIds and
            // StartTickNonMultiThrIds.
            if (b.IsManipulator)
                model.ManipulatorIds.TryAdd(id);
            else
                model.StartTickNonMultiThrIds.TryAdd(id);
            if (data.Buildings.Contains(d))
                model.AchievementCheckIds.TryAdd(id);
            if (b.IsShop())
                model.ShopsIds.TryAdd(id);
            if (b.IsSideShop)
                model.SideShopIds.TryAdd(id);
            if (b.IsCraftingBuilding())
                model.CraftingBuildingIds.TryAdd(id);
            if (b is ResearchLab)
                model.ReseachLabsIds.TryAdd(id);
            if (b is Monument)
                model.MonumentsIds.TryAdd(id);
            if (b.IsDock)
                model.DockIds.TryAdd(id);
            if (b.IsTradePort)
                model.TradePortIds.TryAdd(id);
            if (b.IsAdvCatGate)
                model.CatGatesIds.TryAdd(id);
            if (b.IsCatArchive)
                model.CatArchives.TryAdd(id);
            if (b.IsDataStorage)
                model.DataStoragesIds.TryAdd(id);
            if (b.IsResource)
            {
                model.ResourcesIds.TryAdd(id);
                // Only resource data with a MaxTier above 0 counts as changing.
                if (d is ResourceData r && r.MaxTier > 0)
                    model.ChangingResourcesIds.TryAdd(id);
            }
            if (b.IsML())
            {
                model.MLIds.TryAdd(id);
                // ML buildings split into the upsale list and the price list, never both.
                if (b.IsUpsaleMl)
                    model.UpsaleMlIds.TryAdd(id);
                else
                    model.PriceMLIds.TryAdd(id);
            }
            if (d.Cluster)
                model.ClusterIds.TryAdd(id);
        }
        // Zeppelins come from their own list and get only an id entry.
        foreach (ZeppelinData z in data.Zeppelins)
            model.ZeppelinIds.TryAdd(z.Id);
    }

    void Awake()
    {
        ActiveComponent.Program = this;
        DontDestroyOnLoad(gameObject);

        ActiveComponent.Model = new Model();
        GlobalData globalData = ClientDataController.LoadGlobalData();
        globalData.InputController.Init();
        globalData.InputController.TryToUpdate();
        // With no saved resolution, the current screen resolution is stored and then applied.
        if (globalData.Resolution == null)
            globalData.Resolution = new Pair<int, int>(Screen.currentResolution.width, Screen.currentResolution.height);
        Screen.SetResolution(globalData.Resolution.First, globalData.Resolution.Second, globalData.FullScreen);
        // AzertyCheck follows whether this is the first launch.
        ActiveComponent.Model.AzertyCheck = globalData.FirstLaunch;
        ActiveComponent.Model.GlobalData = globalData;

        // Both calls below read the static data, so it is loaded first.
        StaticData.Load();
        FillBuildingIds(ActiveComponent.Model, ActiveComponent.StaticData);
        Logic.InitStaticState();
        Localization.TextResources.UpdateTexts();
        ActiveComponent.Sound = new Sound();

        // The event is picked once, at startup, from the local date.
        CurrentEvent = HolidayEvent.Find(DateTime.Now);
        EventActive = CurrentEvent != null;

        // The Controller gets its own GameObject, kept across scene loads like this one.
        GameObject controller = new GameObject("Controller");
        DontDestroyOnLoad(controller);
        ActiveComponent.Controller = controller.AddComponent<Controller>();

        GameInitialized = true;
        SceneManager.LoadScene("MAIN_MENU");
    }
}
