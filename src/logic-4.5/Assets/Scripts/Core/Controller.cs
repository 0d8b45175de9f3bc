/*
 * Loads or creates a save and rebuilds the game state, the map objects and the interface from it,
 * all as one coroutine. Each stage shows a localized progress label and yields a frame before
 * doing its work. The order matters: data is loaded and patched first, then view registries and
 * global stats are rebuilt. Only after that are map objects built, so the later steps can walk the
 * views and buildings. After OnSaveReady fires, the coroutine waits for other processes to report
 * completion before it sets up layers, buildings, research and character rendering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NumSharp;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public partial class Controller : ActiveComponent
{
    /// <summary>
    /// The mapKey, gameType, x and y arguments are passed to LoadOrCreateTutorial. gameType also
    /// gates the campaign-only setup further down.
    /// </summary>
    public IEnumerator LoadSave(string saveName, string mapKey, string gameType = "CAMPAIGN", int x = 0, int y = 0)
    {
        Log.Debug("loading save... " + saveName);

        // fullT measures the whole load. t is reset after each timed stage, so each timing message
        // shows only the seconds spent since the previous one.
        float fullT = Time.realtimeSinceStartup;
        float t = Time.realtimeSinceStartup;

        // Cleared here so that only a step later in this load can turn it on. The tutorial and
        // fast-start blocks below depend on it.
        NewCampaignCreated = false;

        // Captured before any loading happens, so it reflects whether the file existed on entry.
        // It is then passed to PossibleDataUpdate.
        bool newSave = !ClientDataController.DoesSaveFileExist(saveName);

        ForceUpdateDataInBuildings = false;
        LoadingProgress.text = Localization.TextResources.GetString("LOADING_DATA_FROM_DISC");

        // Yielding until the end of the frame lets the new progress text render before the
        // blocking work starts.
        yield return new WaitForEndOfFrame();

        yield return StartCoroutine(LoadOrCreateTutorial(saveName, mapKey, gameType, x, y));

        LoadingProgress.text = Localization.TextResources.GetString("DATA_PATCH");

        yield return new WaitForEndOfFrame();

        yield return StartCoroutine(PossibleDataUpdate(newSave));

        Logic.RecheckBlueprintLayers();

        Model.SaveUpdated = true;

        // These are cached lookups by id. If no entry has the id, Find returns the element type's
        // default value.
        Logic.JetPackResearch = Model.CurrentData.Researches.Find(i => i.Id == "JETPACK");
        Logic.HoverboardResearch = Model.CurrentData.Researches.Find(i => i.Id == "HOVERBOARD");
        Logic.MultitoolUpgrade = Model.CurrentData.Upgrades.Find(i => i.Id == "MANUAL_HARVEST_SPEEED_UPGRADE");

        Debug.LogError("Data loaded in " + (Time.realtimeSinceStartup - t));
        t = Time.realtimeSinceStartup;

        // Registries are recreated on every load. Every building, resource-source and
        // service-building id is seeded with an empty list, so later code can index by id
        // directly. An id that appears in more than one static list is added only once.
        Model.ZeppelinViews = new List<ZeppelinViewController>();
        Model.BuildingsViews = new Dictionary<string, List<BuildingViewController>>();

        foreach (BuildingData data in StaticData.Buildings)
        {
            if (!Model.BuildingsViews.ContainsKey(data.Id))
            {
                Model.BuildingsViews.Add(data.Id, new List<BuildingViewController>());
            }
        }
        foreach (ResourceData data in StaticData.ResourcesSources)
        {
            if (!Model.BuildingsViews.ContainsKey(data.Id))
            {
                Model.BuildingsViews.Add(data.Id, new List<BuildingViewController>());
            }
        }
        foreach (BuildingData data in StaticData.ServiceBuildings)
        {
            if (!Model.BuildingsViews.ContainsKey(data.Id))
            {
                Model.BuildingsViews.Add(data.Id, new List<BuildingViewController>());
            }
        }

        // Global stats are rebuilt from scratch on every load. A point counts only if it is
        // finished and unlocked, and it must also be major, have no requirement, or have its
        // required point finished. A non-major point's Requirement must name an existing point,
        // because the result of Find is dereferenced.
        Model.GlobalCurrentStats = new GlobalCurrentStats();
        foreach (GlobalProgressionPoint i in Model.CurrentData.GlobalProgress)
        {
            if (i.IsFinished() && i.IsUnlocked())
            {
                if (i.Major || string.IsNullOrEmpty(i.Requirement) || Model.CurrentData.GlobalProgress.Find(gp => gp.Id == i.Requirement).IsFinished())
                {
                    // The Contains check keeps the id list duplicate-free when the same save is
                    // loaded again.
                    if (!Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(i.Id))
                    {
                        Model.CurrentData.UnlockedGlobalProgressionPoints.Add(i.Id);
                    }

                    // Only positive bonuses are summed. For example, two qualifying points with
                    // HypeMult 0.1 and 0.2 raise HypeMult by 0.3 over its default.
                    if (i.HypeMult > 0)
                    {
                        Model.GlobalCurrentStats.HypeMult += i.HypeMult;
                    }

                    if (i.ArticleQuality > 0)
                    {
                        Model.GlobalCurrentStats.BaseAddArticleValue += i.ArticleQuality;
                    }

                    if (i.ResearchersExpMult > 0)
                    {
                        Model.GlobalCurrentStats.GlobalExpMult += i.ResearchersExpMult;
                    }

                    if (i.ResearchersValue > 0)
                    {
                        Model.GlobalCurrentStats.BaseResearchersValue += i.ResearchersValue;
                    }
                }
            }
        }

        Logic.TryRerollLoadingHint();

        LoadingProgress.text = Localization.TextResources.GetString("INSTANTIATING_OBJECTS");

        yield return new WaitForEndOfFrame();

        // Map objects are instantiated from the loaded data. This must happen before the tutorial
        // setup below, which reads the BuildingsDict and places a zeppelin.
        yield return StartCoroutine(MapController.BuildFromSave());

        // For a newly created campaign, the docks in territory 0 get the tutorial names, and a
        // named zeppelin is placed to fly between them.
        if (NewCampaignCreated && !Model.FastFeaturesStart && gameType == "CAMPAIGN")
        {
            Vector3Int DockCoordZero = Vector3Int.zero;
            // This loop and the next scan the same list with the same test, so DockCoordZero is
            // the coordinate of allDocks[0].
            foreach (Building building in Model.CurrentData.BuildingsDict["DOCK"])
            {
                if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0)
                {
                    DockCoordZero = building.Coordinate;
                    break;
                }
            }

            List<Dock> allDocks = new List<Dock>();
            foreach (Building building in Model.CurrentData.BuildingsDict["DOCK"])
            {
                if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0)
                {
                    allDocks.Add(building as Dock);
                }
            }

            // Once any dock qualifies, at least two must exist, because index 1 is written as
            // well.
            if (allDocks.Count != 0)
            {
                allDocks[0].DockName = Localization.TextResources.GetString("TUTORIAL_DOCK_FROM");
                allDocks[1].DockName = Localization.TextResources.GetString("TUTORIAL_DOCK_TO");

                // The zeppelin starts at the first dock. AddNextDock is called twice, once for
                // each tutorial dock.
                Zeppelin zep = MapController.PlaceZeppelin(DockCoordZero, Logic.GetCraftableObject("SINGLE_ITEM_AIRSHIP") as ZeppelinData, false);
                zep.AddNextDock();
                zep.AddNextDock();
                zep.Name = Localization.TextResources.GetString("TUTORIAL_ZEPPELIN_NAME");
                zep.ForceHideWarnings = true;
                zep.PrevSaveValid = false;
                Model.CurrentData.ShowZeppelinsState = 1;
            }
        }

        // RecheckClusters runs before any ClusterId is compared below. The model takes the current
        // MLModelId as its id; for example, counter 3 gives the model id "3" and leaves the
        // counter at 4.
        if (Model.FastFeaturesStart && NewCampaignCreated && gameType == "CAMPAIGN")
        {
            MapController.RecheckClusters();
            MLModel ml = Model.CurrentData.BuildingsDict["LR_PRICE"][0] as MLModel;
            ml.ModelName = Localization.TextResources.GetString("TUTORIAL_LR_PRICE");
            ml.ModelId = Model.CurrentData.MLModelId.ToString();
            Model.CurrentData.MLModelId++;

            foreach (string id in Model.ShopsIds)
            {
                foreach (Building shop in Model.CurrentData.BuildingsDict[id])
                {
                    // A shop is linked only if it is a smart shop, not a side shop and not a
                    // blueprint. It must also be in the model's cluster and have no model
                    // connected yet.
                    if (shop.IsSmartShop && !shop.IsSideShop)
                    {
                        Shop s = shop as Shop;
                        if (!s.Blueprint)
                        {
                            if (s.ClusterId == ml.ClusterId)
                            {
                                if (string.IsNullOrEmpty(s.ConnectedML))
                                {
                                    s.PrevSaveValid = false;
                                    s.ConnectedML = ml.ModelId;
                                    s.ConnectedMLBaseId = ml.Data.Id;
                                    s.NormalPricingMode = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        Model.OnResourcesChanged.Invoke();

        // Every view gets SetVisualState(false). Tunnels and stocks keep their current active
        // state, while all other views follow NotHiddenForOptimization.
        foreach (KeyValuePair<string,List<BuildingViewController>> list in Model.BuildingsViews)
        {
            foreach (BuildingViewController bvs in list.Value)
            {
                bvs.SetVisualState(false);
                if (!bvs.Building.IsTunnel() && !bvs.Building.IsStock())
                {
                    bvs.gameObject.SetActive(bvs.NotHiddenForOptimization);
                }
            }
        }

        Controller.LoadingProgress.text = Localization.TextResources.GetString("INITIALISING_INTERFACE");
        
        yield return new WaitForEndOfFrame();

        Debug.LogError("Buildings placed in " + (Time.realtimeSinceStartup - t));
        t = Time.realtimeSinceStartup;

        Player.SetPlayerPosition(Model.CurrentData.PlayerPos, Model.CurrentData.PlayerCell, true);

        Debug.LogError("Player && surrounding placed " + (Time.realtimeSinceStartup - t));
        t = Time.realtimeSinceStartup;

        EventsView.ForceRedraw();
        QuestsView.ForceRedraw();

        // Listeners of OnSaveReady may raise WaitingProcessesAfterSave. The loop only continues
        // once that counter drops to zero or below, so a counter that never falls stalls the load.
        Model.OnSaveReady.Invoke();

        while (Model.WaitingProcessesAfterSave > 0)
        {
            yield return new WaitForEndOfFrame();
        }

        t = Time.realtimeSinceStartup;

        QuestsView.gameObject.SetActive(Model.CurrentData.TutorialDone && !Model.IsEditor && !Model.IsTutorial);

        // Only the roots of the current depth layer stay active; the other depths are hidden.
        for (int a = 0; a < StaticData.Settings.Depth; a++)
        {
            Map.MapLayers[a].BuildingsRoot.gameObject.SetActive(Model.CurrentData.CurDepth == a);
            Map.MapLayers[a].ItemsRoot.gameObject.SetActive(Model.CurrentData.CurDepth == a);
        }

        // These ids are indexed without checks, so they must exist in the static building lists
        // that seed the registry. On the current depth root, their views get every sprite and text
        // renderer enabled.
        List<string> fullHeightBuildingIds = new List<string> {"STOCK", "TUNNEL", "WATER_TUNNEL"};
        foreach (string id in fullHeightBuildingIds)
        {
            foreach (BuildingViewController bvs in Model.BuildingsViews[id])
            {
                if (bvs.transform.parent == Controller.MapController.BuildingsRoots[Model.CurrentData.CurDepth])
                {
                    foreach (SpriteRenderer sr in bvs.GetComponentsInChildren<SpriteRenderer>())
                    {
                        sr.enabled = true;
                    }

                    foreach (TMP_Text sr in bvs.GetComponentsInChildren<TMP_Text>())
                    {
                        sr.enabled = true;
                    }
                }
            }
        }

        // With multi-threading on, every building is passed to the JSON save buffer.
        if (Model.GlobalData.MultiThreading)
        {
            foreach (KeyValuePair<string, List<Building>> keyValuePair in Model.CurrentData.BuildingsDict)
            {
                foreach (Building bul in keyValuePair.Value)
                {
                    Logic.TryAddToJsonSaveBuffer(bul);
                }
            }
        }

        LoadingProgress.text = Localization.TextResources.GetString("PRECALC_RUNTIME_OPTIMIZATION_VALUES");

        yield return new WaitForEndOfFrame();

        // InitAfterLoad runs once for every building, after objects are placed and the player is
        // positioned.
        foreach (KeyValuePair<string,List<Building>> keyValuePair in Model.CurrentData.BuildingsDict)
        {
            foreach (Building bul in keyValuePair.Value)
            {
                bul.InitAfterLoad();
            }
        }

        Controller.LoadingProgress.text = Logic.ColorTransform("LOADING_PROGRESS_COLOR", Localization.TextResources.GetString("INITIALISING_RESEARCH_TREE"));

        yield return new WaitForEndOfFrame();

        // The tree is initialised before RedrawStats and InitStartingGraphs, which run on it.
        Controller.ResearchView.InitResearchTree();
        
        Debug.LogError("Research tree " + (Time.realtimeSinceStartup - t));
        t = Time.realtimeSinceStartup;

        Controller.ResearchView.RedrawStats(true);

        Controller.ResearchView.InitStartingGraphs();
        
        Debug.LogError("Graphs " + (Time.realtimeSinceStartup - t));
        t = Time.realtimeSinceStartup;

        Controller.ResearchView.TavernView.ForceRedraw();
        Controller.ResearchView.DormitoryView.ForceRedraw();

        ScenarioSettings.gameObject.SetActive(Model.IsEditor);

        LoadingProgress.text = Localization.TextResources.GetString("BUILDING_CHARACTER_ANIMATION");

        yield return new WaitForEndOfFrame();

        Logic.BuildCharacterAnimation(null);
        
        Debug.LogError("Character render " + (Time.realtimeSinceStartup - t));
        
        // Waits one more frame before recording the session.
        yield return null;

        // The session is recorded as launched only once loading has finished.
        Model.GlobalData.LastLaunchedSession = Model.CurrentData.CurrentSession;
        
        Debug.LogError("Full load: " + (Time.realtimeSinceStartup - fullT));
    }

    private List<DialogViewController> dialogs = new List<DialogViewController>();
    private List<DialogViewController> sideDialogs = new List<DialogViewController>();

    private int loadingDotNum = 1;

    private List<Info> infos = new List<Info>();

    private PointerEventData _ped = new PointerEventData(null);
    private List<RaycastResult> _results = new List<RaycastResult>();
}
