/*
 * Static game-logic helpers that work on the shared Model, StaticData, Controller and Map state.
 * AddDepth moves the player between map layers: it relocates the player out of a blocked cell,
 * shows only the new layer's scene roots, and re-applies a multilayer blueprint brush on the new
 * layer. GenerateNoise and the key-parsing GenerateBioms produce terrain inputs: the key overload
 * turns slider values into fractions for another GenerateBioms overload.
 * GetBuildingFromBuildingData maps a type string to a Building subclass. BuildCharacterAnimation
 * and RerollLoadingScreen fill static caches on first use and reuse them on later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.EventSystems;

public partial class Logic : ActiveComponent
{
    /// <summary>
    /// Shifts the current layer by the signed delta depth and rebuilds the visible scene for the
    /// new layer. Any call that changes CurDepth must also update the player's cell z, the
    /// per-layer roots and the brush state, because all of them depend on it.
    /// </summary>
    public static void AddDepth (int depth)
    {
        // A pipette move in progress refers to the old layer, so the brush is cleared before
        // switching.
        if (Controller.MapController.MovePipette)
        {
            Controller.MapController.ClearBrush();
        }
        // Only a multilayer scheme is kept so it can be rebuilt on the new layer at the end; a
        // single-layer scheme is dropped along with the brush.
        BlueprintScheme blueprintSchemeForNextLayer = Controller.MapController.CurBlueprintScheme;
        if (blueprintSchemeForNextLayer != null && !blueprintSchemeForNextLayer.Multilayer)
        {
            blueprintSchemeForNextLayer = null;
        }
        // The scheme reference is captured first because clearing the brush here may discard it on
        // the controller.
        Controller.MapController.ClearBlueprintSchemeBrush();

        Controller.MapController.DropSelection();

        // Wraps into 0..Depth-1: with Depth 2 and CurDepth 0, a delta of -1 gives (-1 + 2) % 2 =
        // 1, and +1 gives 1. The added Depth keeps the result non-negative only while CurDepth +
        // depth is at least -Depth.
        int newPlayerDepth = Model.CurrentData.CurDepth + depth;
        newPlayerDepth = (newPlayerDepth + StaticData.Settings.Depth) % StaticData.Settings.Depth;

        // The walkability test uses the new depth explicitly, because CurDepth still holds the old
        // layer at this point.
        if (!IsWalkable(Model.CurrentData.PlayerPos, new Vector3Int(Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y, newPlayerDepth)))
        {
            // ImpassableBioms is matched as a substring with the biom id followed by ";". A target
            // cell whose biom is listed this way sends the player to the closest tile.
            if (StaticData.Settings.ImpassableBioms.Contains(Model.CurrentData.Bioms[newPlayerDepth][Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y] + ";"))
            {
                Model.CurrentData.PlayerPos = ClosestTile(new Vector3Int(Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y, newPlayerDepth));
            }
            else if (Map.MapLayers[newPlayerDepth].Buildings[Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y] != null)
            {
                // When a building occupies the target cell, the player is placed at the closest
                // corner of that building instead.
                Model.CurrentData.PlayerPos = ClosestCorner(Map.MapLayers[newPlayerDepth].Buildings[Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y]);
            }
            else
            {
                Model.CurrentData.PlayerPos = ClosestTile(new Vector3Int(Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y, newPlayerDepth));
            }
            // The cell is recomputed from the new position. Its z is overwritten with the new
            // depth further down.
            Model.CurrentData.PlayerCell = WorldToCell(Model.CurrentData.PlayerPos);
        }
        if (newPlayerDepth == 1)
        {
            UnlockAchievement("UNDERGROUND", false);
        }
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        // Committed only after relocation, so the layer-specific checks above are not affected by
        // a half-applied state.
        Model.CurrentData.CurDepth = newPlayerDepth;

        // Every ground root is hidden first, so exactly the current layer's root stays active even
        // if an earlier state had several roots on.
        foreach (Transform child in Controller.MapController.GroundRoots)
        {
            child.gameObject.SetActive(false);
        }
        Controller.MapController.GroundRoots[Model.CurrentData.CurDepth].gameObject.SetActive(true);

        foreach (Transform child in Controller.MapController.HybridsRoots)
        {
            child.gameObject.SetActive(false);
        }
        // The hybrid view shows the other layer: with CurDepth 0 it activates HybridsRoots[1], and
        // with CurDepth 1 it activates HybridsRoots[0]. It is shown only while Model.ShowHybrid is
        // set.
        Controller.MapController.HybridsRoots[1 - Model.CurrentData.CurDepth].gameObject.SetActive(Model.ShowHybrid);

        // Building and item roots follow the same one-active-layer rule for each of the Depth
        // layers.
        for (int i = 0; i < StaticData.Settings.Depth; i++)
        {
            Map.MapLayers[i].BuildingsRoot.gameObject.SetActive(Model.CurrentData.CurDepth == i);
            Map.MapLayers[i].ItemsRoot.gameObject.SetActive(Model.CurrentData.CurDepth == i);
        }

        // Re-enables every sprite object and renderer under the current items root, undoing any
        // per-item hiding left from earlier.
        foreach (SpriteRenderer itemsRoot in Controller.MapController.ItemsRoots[Model.CurrentData.CurDepth].
            GetComponentsInChildren<SpriteRenderer>())
        {
            itemsRoot.gameObject.SetActive(true);
            itemsRoot.enabled = true;
        }

        // Keeps PlayerCell.z in step with CurDepth whether or not the player was relocated.
        Model.CurrentData.PlayerCell.z = newPlayerDepth;

        // Only a delta of exactly 1 closes windows and re-places the player view. Other deltas,
        // including -1, skip this block and the panel switch below.
        if (depth == 1)
        {
            Controller.CloseWindows();
            Controller.Player.SetPlayerPosition(Model.CurrentData.PlayerPos, Model.CurrentData.PlayerCell);
        }

        // Views of these three building ids under the current layer get their sprite and text
        // renderers turned back on. Each id must exist as a key in Model.BuildingsViews.
        List<string> curbIds = new List<string>();
        curbIds.Add("STOCK"); curbIds.Add("TUNNEL"); curbIds.Add("WATER_TUNNEL");

        foreach (string curbId in curbIds)
        {
            foreach (BuildingViewController childBuildingView in Model.BuildingsViews[curbId])
            {
                // The parent comparison limits the re-enabling to views placed on the layer now
                // shown.
                if (childBuildingView.transform.parent == Controller.MapController.BuildingsRoots[Model.CurrentData.CurDepth])
                {
                    foreach (SpriteRenderer renderer in childBuildingView.GetComponentsInChildren<SpriteRenderer>())
                    {
                        renderer.enabled = true;
                    }
                    foreach (TMP_Text tmpText in childBuildingView.GetComponentsInChildren<TMP_Text>())
                    {
                        tmpText.enabled = true;
                    }
                }
            }
        }

        // While paused, LockStartTickStats is called on each view of every transporter base class
        // id.
        if (Model.Paused)
        {
            foreach (string id in Model.TransportersBaseClassesIds)
            {
                foreach (BuildingViewController view in Model.BuildingsViews[id])
                {
                    view.LockStartTickStats();
                }
            }
        }

        foreach (var zepView in Model.ZeppelinViews)
        {
            zepView.CheckVisualOnDepthChange();
        }

        // Step objects are destroyed immediately and the list is emptied. Null entries, including
        // objects Unity has already destroyed, are skipped.
        foreach (var step in Model.Steps)
        {
            if (step != null)
                GameObject.DestroyImmediate(step.gameObject);
        }
        Model.Steps.Clear();

        // Layer 0 selects the surface tools panel; any other layer selects the underground panel.
        if(depth == 1)
        {
            Model.OnDepthChanged.Invoke();
            if (newPlayerDepth == 0)
            {
                Controller.ToolsView.SwitchToSurfacePanel();
            }
            else
            {
                Controller.ToolsView.SwitchToUndergroundPanel();
            }
        }
        // The minimap level is updated for every delta, unlike the window and panel handling
        // above.
        Controller.MapAndControls.ShowMiniMapLevel(newPlayerDepth);

        // Rebuilds the kept multilayer scheme at the new depth, after it was cleared earlier in
        // this method.
        if(blueprintSchemeForNextLayer != null)
        {
            blueprintSchemeForNextLayer.SetDepth(newPlayerDepth);
            Controller.MapController.CurBlueprintScheme = blueprintSchemeForNextLayer;
            Controller.MapController.BuildBlueprintBrush();
        }
    }

    /// <summary>
    /// Установка постройки на сцену
    /// </summary>
    public static Dictionary<int, BuildingViewController> CreateBuildingSceneView (Building building, bool dummy = false)
    {
        // The overload may return several views. They are parented to successive layers starting
        // at the building's z and wrapping modulo Depth.
        Dictionary<int, BuildingViewController> res = CreateBuildingSceneView(building.Data, dummy, building.Coordinate.z);
        int index = building.Coordinate.z;

        // Keys are not used; views are assigned in the order the dictionary enumerates them. With
        // Depth 2 and z 1, the first view goes to layer 1 and the second to layer 0.
        foreach (KeyValuePair<int, BuildingViewController> kvp in res)
        {
            kvp.Value.transform.SetParent(Map.MapLayers[index % StaticData.Settings.Depth].BuildingsRoot);
            ++index;
        }

        return res;
    }

    /// <summary>
    /// Unnormalised Gaussian amp·exp(-(x-avg)²/(2·std²)). At x = avg it returns amp; with the
    /// default std 0.15, x = 0.15 gives about 0.61·amp.
    /// </summary>
    private static float Gauss (float x, float amp = 1, float avg = 0, float std = 0.15f)
    {
        float powTerm = (x - avg) * (x - avg) / (2 * std * std);
        return amp * (float)Math.Exp(-powTerm);
    }
    /// <summary>
    /// Генерация шумового поля для биомов (генерация идёт так: сначала генерируется что-то похожее на равномерный шум, 
    /// затем в эту область накладывается маска и так как она имеет меньшее максимальное значение, появляются пропуски между высотами,
    /// чтобы это исправить, необходим маленький Gauss подъем непосредственно маски)
    /// </summary>
    public static float[,] GenerateNoise(int width, int height, int layersNumber = 3, string extraSeedKey = "HEIGHT", float scale = 1, float gaussianAdd = 0.5f)
    {
        // The seed combines lastSeed with the key's stable hash, so the same seed and key
        // reproduce the same field, and different keys give unrelated fields.
        System.Random rnd = new System.Random(lastSeed + extraSeedKey.GetStableHashCode());
        float[,] res = new float[width, height];

        float maxV = 0;
        float minV = int.MaxValue;
        // rnd.Next() is non-negative, so each offset is in 0..9999. The offsets move sampling to a
        // different region of the Perlin plane for each seed.
        var py_x = rnd.Next() % 10000;
        var py_y = rnd.Next() % 10000;

        // At scale 1, one Perlin unit spans 512 cells; a larger scale samples more noise over the
        // same grid.
        float z = 512;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                float curNoise = 0;
                float curCoefficient = 1;
                Vector2 coordinate = new Vector2(x + py_x, y + py_y) / z * scale;

                // Octave sum: each layer doubles the frequency and halves the weight. With 3
                // layers the weights are 1, 0.5 and 0.25.
                for (int i = 0; i < layersNumber; i++)
                {
                    // (p + 1) * 0.5 maps a Perlin value p in 0..1 to 0.5..1 before weighting.
                    curNoise += (Mathf.PerlinNoise(coordinate.x, coordinate.y) + 1) * 0.5f * curCoefficient;
                    coordinate *= 2;
                    curCoefficient *= 0.5f;
                }

                if (curNoise > maxV) maxV = curNoise;
                if (curNoise < minV) minV = curNoise;
                res[x, y] = curNoise;
            }
        }

        // Min-max normalisation: the smallest summed value becomes 0 and the largest becomes 1.
        maxV = maxV - minV;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                res[x, y] -= minV;
                res[x, y] /= maxV;
            }
        }

        // The centre mask is applied only when gaussianAdd exceeds 0.01; smaller values return the
        // plain normalised noise.
        if (gaussianAdd > 0.01f)
        {
            maxV = 0;
            minV = int.MaxValue;
            float[,] mask = new float[width, height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Coordinates are centred on the grid middle (integer division) and scaled by
                    // the same 512, so the falloff is about 0.61 at roughly 77 cells from the
                    // centre.
                    Vector2 coordinate = new Vector2(x - width / 2, y - height / 2) / z;
                    mask[x, y] = (Gauss(coordinate.x) + Gauss(coordinate.y)) * 0.5f;
                    if (mask[x, y] > maxV) maxV = mask[x, y];
                    if (mask[x, y] < minV) minV = mask[x, y];
                }
            }

            // The mask is the mean of two Gaussians, so it peaks at the centre. It is normalised
            // to 0..1 before use.
            maxV = maxV - minV;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    mask[x, y] -= minV;
                    mask[x, y] /= maxV;
                }
            }

            maxV = 0;
            minV = int.MaxValue;
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Lowers values by up to gaussianAdd at the centre: a value of 0.8 where the
                    // mask is 1, with gaussianAdd 0.5, becomes 0.3.
                    res[x, y] -= mask[x, y] * gaussianAdd;
                    if (res[x, y] > maxV) maxV = res[x, y];
                    if (res[x, y] < minV) minV = res[x, y];
                }
            }
            // Shifts the field so its minimum is 0 and divides by the maximum found in the
            // subtraction loop above.
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    res[x, y] -= minV;
                    res[x, y] /= maxV;
                }
            }
        }

        return res;
    }

    public static string RandomString (int length)
    {
        // Seeded by the current millisecond (0..999), so calls within the same millisecond return
        // the same string for a given length. The characters are drawn from A–Z and 0–9.
        System.Random rand = new System.Random(DateTime.Now.Millisecond);
        return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
          .Select(s => s[rand.Next(s.Length)]).ToArray());
    }

    /// <summary>
    /// Shows or hides a building view. Returns without action for a null view or a null game
    /// object.
    /// </summary>
    public static void SetVisualOfBuilngToState (BuildingViewController building, bool state)
    {
        if (building == null) { return; }
        if (building.gameObject == null) { return; }

        // When showing, the object is activated first so that SetVisualState runs on an active
        // object.
        if (state)
        {
            building.gameObject.SetActive(state);
        }

        building.SetVisualState(state);
        // When hiding, a non-tunnel view that has a Building ends up active or inactive according
        // to NotHiddenForOptimization. Tunnels and views without a Building keep their active
        // state.
        if (!state && building.Building != null && !building.Building.IsTunnel())
        {
            building.gameObject.SetActive(building.NotHiddenForOptimization);
        }
    }

    public static void TryRerollLoadingHint ()
    {
        // A negative PrevHintTime means no hint was rolled yet. After that, a new hint id
        // (0..9999) is rolled at most once every 20 real seconds, which are not affected by time
        // scale.
        if (Model.PrevHintTime < 0 || Time.realtimeSinceStartup - Model.PrevHintTime > 20)
        {
            Model.PrevHintTime = Time.realtimeSinceStartup;
            Model.HintId = UnityEngine.Random.Range(0, 10000);
            Model.OnHintUpdated.Invoke();
        }
    }

    public static BlueprintScheme GetBlueprint(string id)
    {
        // The global library is searched first, so it wins when both libraries hold the same id.
        // Returns null if neither has the id.
        foreach (var scheme in Model.GlobalData.BlueprintLibrary)
        {
            if (scheme.Id == id) return scheme;
        }

        foreach (var scheme in Model.CurrentData.BlueprintLibrary)
        {
            if (scheme.Id == id) return scheme;
        }

        return null;
    }

    public static void RerollLoadingScreen ()
    {
        Model.HintId = UnityEngine.Random.Range(0, 10000);
        // The path list is built once and cached in a static field. Event entries therefore
        // reflect the event state at the first call only.
        if (LoadingImgPaths == null)
        {
            LoadingImgPaths = new List<string>();
            foreach (TransactionsInPort port in StaticData.TradingOrganizations)
            {
                LoadingImgPaths.Add($"UI/Organizations/{port.Id}_OWNER");
            }

            LoadingImgPaths.Add("MenuThemes/ILLUMINATI");
            LoadingImgPaths.Add("MenuThemes/KOTOVOD");
            LoadingImgPaths.Add("MenuThemes/MAIN");
            LoadingImgPaths.Add("MenuThemes/HALLOWEEN_WTL");
            LoadingImgPaths.Add("MenuThemes/HALLOWEEN");
            LoadingImgPaths.Add("MenuThemes/NEW_YEAR");
            LoadingImgPaths.Add("MenuThemes/CALL");
            LoadingImgPaths.Add("MenuThemes/FACTORY_PLAN");
            LoadingImgPaths.Add("MenuThemes/KNOWLEDGE");
            LoadingImgPaths.Add("MenuThemes/PROGRAMMING");
            LoadingImgPaths.Add("MenuThemes/ADV_THEME");

            // Extra copies raise the weight of event images. During Halloween, HALLOWEEN_WTL
            // appears 3 times and HALLOWEEN 4 times, against 1 for each other entry.
            if (Program.EventActive)
            {
                if(Program.CurrentEvent.Id == "HALLOWEEN")
                {
                    LoadingImgPaths.Add("MenuThemes/HALLOWEEN_WTL");
                    LoadingImgPaths.Add("MenuThemes/HALLOWEEN_WTL");
                    LoadingImgPaths.Add("MenuThemes/HALLOWEEN");
                    LoadingImgPaths.Add("MenuThemes/HALLOWEEN");
                    LoadingImgPaths.Add("MenuThemes/HALLOWEEN");

                }
                if (Program.CurrentEvent.Id == "NEW_YEAR")
                {
                    LoadingImgPaths.Add("MenuThemes/NEW_YEAR");
                    LoadingImgPaths.Add("MenuThemes/NEW_YEAR");
                    LoadingImgPaths.Add("MenuThemes/NEW_YEAR");
                    LoadingImgPaths.Add("MenuThemes/NEW_YEAR");
                    LoadingImgPaths.Add("MenuThemes/NEW_YEAR");

                }

            }
        }


        // Picks an entry by taking a value in 0..9999 modulo the count. The list always holds at
        // least the eleven theme paths, so the count is never zero.
        Model.LoadingScreenImagePath = LoadingImgPaths[(UnityEngine.Random.Range(0, 10000) % LoadingImgPaths.Count)]; 
        Model.OnHintUpdated.Invoke();
    }

    public static bool IsCubeUsed(string researchId)
    {
        return Model.CurrentData.CubesUsedInResearches.Contains(researchId);
    }

    public static void IncRemoveOrDestroyBuilding(int cou = 1)
    {
        Model.CurrentData.ItemsOrBuildingsDestr++;
        // The counter grows by one per call. From the 1000th call on, every call requests the
        // achievement again.
        if (Model.CurrentData.ItemsOrBuildingsDestr >= 1000)
        {
            UnlockAchievement("DISMANTLE_1000_ACH");
        }
    }

    public static Zeppelin ZeppelinFromZeppilinData (ZeppelinData zeppelinData)
    {
        Zeppelin newZep = new Zeppelin();
        newZep.Init(zeppelinData);
        return newZep;
    }

    /// <summary>
    /// Выбирает из BuildingData данные, которые зависят от текущего состояния 
    /// постройки, и возвращает объект с адекватными данными
    /// </summary>
    public static Building GetBuildingFromBuildingData(BuildingData data,int BuildingState=0,bool dummy=false,bool blueprint=false)
    {
        // Maps data.Type to a Building subclass and sets its Blueprint flag. Unknown types fall
        // back to a plain Building.
        Building newBuilding = null;
        switch (data.Type) {
            case "TRANSPORTER":newBuilding = new Transporter();break;
            case "TRADE_SPOT":newBuilding = new TradeSpot();break;
            case "CAT_ARCHIVE":newBuilding = new CatArchive();break;
            case "DOCK":newBuilding = new Dock();break;
            case "CAT_DOCK":newBuilding = new CatDock();break;
            case "TRADE_PORT":newBuilding = new TradePort();break;
            case "GENERATOR":newBuilding = new CatOrigin();break;
            case "ADV_GENERATOR":newBuilding = new CatAdvOrigin();break;
            case "SHOP":newBuilding = new Shop();break;
            case "CATEGORY_SHOP":newBuilding = new CategoryShop(); break;
            case "SERVICE":newBuilding = new ServiceBuilding();break;
            case "SIDE_SHOP":newBuilding = new SideShop();break;
            case "RESEARCH":    newBuilding = new Monument();break;
            case "MANIPULATOR": newBuilding = new Manipulator();break;
            case "SMART_MANIPULATOR": newBuilding = new SmartManipulator();break;
            case "ITEM_CATEGORY_MANIPULATOR": newBuilding = new ItemCategoryManipulator();break;
            case "LOYALTY_MANIPULATOR": newBuilding = new LoyaltyManipulator();break;
            case "SPLITTER":newBuilding = new Splitter();break;
            case "REVERSE_SPLITTER": newBuilding = new ReverseSplitter(); break;
            case "CAT_SPLITTER":newBuilding = new CatSplitter();break;
            case "LOYALTY_SPLITTER":newBuilding = new LoyaltySplitter();break;
            case "QUALITY_SPLITTER": newBuilding = new QualitySplitter(); break;
            case "CAT_EXIT":newBuilding = new CatExit();break;
            case "INV_TELEPORT":newBuilding = new InventoryTeleport();break;
            case "ITEM_ML_SPLITTER":newBuilding = new ItemMlSplitter();break;
            case "ITEM_SPLITTER":newBuilding = new ItemSplitter();break;
            case "TUNNEL":newBuilding = new Tunnel();break;
            case "STOCK":newBuilding = new Stock();break;
            case "RESEARCH_LAB":newBuilding = new ResearchLab();break;
            case "DYNAMITE":newBuilding = new Dynamite();break;
            case "CROSSROUTER":newBuilding = new CrossRouter();break;
            // Craft-like types get their recipes from WorkLogics[BuildingState] through
            // GetRecieptsByID, or null when WorkLogics is missing or too short. Dummies use the
            // parameterless constructor and get no recipes.
            case "FISHING_PIER": newBuilding = dummy ? 
                    new InputLimitedCraftBulding() : 
                    new InputLimitedCraftBulding(data.WorkLogics != null && data.WorkLogics.Count > BuildingState ? GetRecieptsByID(data.WorkLogics[BuildingState]) : null);break;
            case "COLLECT":     newBuilding = dummy ? 
                    new InputLimitedCraftBulding() : 
                    new InputLimitedCraftBulding(data.WorkLogics != null && data.WorkLogics.Count > BuildingState ? GetRecieptsByID(data.WorkLogics[BuildingState]) : null);break;
            case "CRAFT":       newBuilding = dummy ? 
                    new CraftBuilding() : 
                    new CraftBuilding(data.WorkLogics != null && data.WorkLogics.Count > BuildingState ? GetRecieptsByID(data.WorkLogics[BuildingState]) : null); break;
            case "LR_PRICE":    newBuilding = new LinearRegressionPrice();break;
            case "LOGREG":      newBuilding = new LogRegUpsale();break;
            case "NN_UPSALE":   newBuilding = new NNUpsale();break;
            case "PR_PRICE":    newBuilding = new PolynomialRegressionPrice();break;
            case "NN_PRICE":    newBuilding = new NNPrice();break; 
            case "NN4_PRICE":   newBuilding = new NN4Price();break;
            case "DATA_STORAGE":newBuilding = new DataStorage();break;
            case "RESOURCE_SOURCE": newBuilding = new ResourceBuilding(); break;
            case "TURING_TREE": newBuilding = new TuringTree();break;
            case "JUPYTER_CORE": newBuilding = new JupyterCore();break;
            default:
                // A type that starts with '!' and contains "_VEIN" yields a ResourceBuilding. It
                // returns early, so Blueprint is not assigned for it.
                if (data.Type.Length > 0 && data.Type[0] == '!' && data.Type.Contains("_VEIN"))
                {
                    newBuilding = new ResourceBuilding();
                    return newBuilding;
                }
                else
                {
                    newBuilding = new Building();
                    break;
                }
        }
        newBuilding.Blueprint = blueprint;
        return newBuilding;
    }

    public static Monument GetMonument()
    {
        // Checks ids in MonumentsIds order and returns the first building of the first id that has
        // any. The cast gives null if that building is not a Monument. Every id must be a key in
        // BuildingsDict.
        foreach (string st in Model.MonumentsIds)
        {
            if (Model.CurrentData.BuildingsDict[st].Count > 0)
            {
                return Model.CurrentData.BuildingsDict[st][0] as Monument;
            }
        }
        return null;
    }

    public static bool HasMonumentOnMap()
    {
        foreach (string st in Model.MonumentsIds)
        {
            if (Model.CurrentData.BuildingsDict[st].Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    public static void TryAddToNonCheckedBuildings(string id, string categories, List<string> categoriesList)
    {
        // Counts a building as not yet checked only when a specific category filter is active and
        // the building's categories text does not contain it. Contains is a substring test.
        if (Model.CurrentData.BuildingsCategory != "ALL" && !categories.Contains(Model.CurrentData.BuildingsCategory))
        {
            bool res = true;
            // Under the LATEST or FAVORITES filters, a building already listed in that filter is
            // not counted.
            if (Model.CurrentData.BuildingsCategory == "LATEST" && Model.CurrentData.LatestBuiltOrDestroyedBuildings.Contains(id))
            {
                res = false;
            }
            if (Model.CurrentData.BuildingsCategory == "FAVORITES" && Model.CurrentData.FavoritesBuildings.Contains(id))
            {
                res = false;
            }
            if (res)
            {
                // One counter per category, keyed "category_id". With id SPLITTER and category
                // LOGISTICS, the key LOGISTICS_SPLITTER goes from 0 to 1 on the first call.
                foreach (var categoryId in categoriesList)
                {
                    if (!Model.CurrentData.NotCheckedBuildings.ContainsKey($"{categoryId}_{id}"))
                    {
                        Model.CurrentData.NotCheckedBuildings.Add($"{categoryId}_{id}", 0);
                    }
                    Model.CurrentData.NotCheckedBuildings[$"{categoryId}_{id}"]++;
                }
            }
        }
    }
    public static Dictionary<string, Dictionary<string, List<Sprite[]>>> BuildCharacterAnimation (Dictionary<string, string> character = null)
    {
        // A null argument falls back to the current character. Every id in CharacterLayers must be
        // a key of the dictionary, or the lookups below throw.
        if (character == null) { character = Model.CurrentData.CurrentCharacter; }
        // The cache key joins only the values, in enumeration order, each followed by "_": values
        // A and B give "A_B_". Characters with equal values in the same order share one cached
        // result.
        string key = String.Empty;
        foreach (var kvp in character)
        {
            key += kvp.Value + "_";
        }

        // A cache hit returns the shared dictionary itself, so callers must not modify it.
        if (cachedCharacterAnimations.ContainsKey(key))
        {
            return cachedCharacterAnimations[key];
        }

        Dictionary<string, Dictionary<string, List<Sprite[]>>> res = new Dictionary<string, Dictionary<string, List<Sprite[]>>>();

        // Builds the full animation → layer → 8 slots structure with 16-sprite placeholder arrays.
        // The loop below replaces every slot with a loaded array, whose length may differ.
        foreach (var anim in StaticData.CharacterAnimations)
        {
            res.Add(anim.Id, new Dictionary<string, List<Sprite[]>>());
            foreach (var layer in StaticData.CharacterLayers)
            {
                res[anim.Id].Add(layer.Id, new List<Sprite[]>());
                for (int i = 0; i < 8; i++)
                {
                    res[anim.Id][layer.Id].Add(new Sprite[16]);
                }
            }
        }

        foreach (var anim in StaticData.CharacterAnimations)
        {
            foreach (var layer in StaticData.CharacterLayers)
            {
                // The per-slot key is "anim_layer_value_" plus the slot index. These sprite arrays
                // are reused across characters that share a layer value.
                var animKey = anim.Id + "_" + layer.Id + "_" + character[layer.Id] + "_";
                for (int i = 0; i < 8; i++)
                {
                    var key2 = animKey + i;
                    if (cachedAnimationSprites.ContainsKey(key2))
                    {
                        res[anim.Id][layer.Id][i] = cachedAnimationSprites[key2];
                        continue;
                    }
                    // Resources are loaded from Character/layer/value/anim/slot. A missing folder
                    // leaves an empty array, which is stored as that slot.
                    var keyPath = $"Character/{layer.Id}/{character[layer.Id]}/{anim.Id}/{i}";
                    var sprites = Resources.LoadAll<Sprite>(keyPath);
                    if (sprites == null)
                    {
                        sprites = new Sprite[0];
                    }
                    // Both caches are filled together. A path already in cachedSpriteLists without
                    // a matching animation key would make Add throw.
                    cachedSpriteLists.Add(keyPath, sprites);
                    cachedAnimationSprites.Add(key2, sprites);
                    res[anim.Id][layer.Id][i] = sprites;
                }
            }
        }
        cachedCharacterAnimations.Add(key, res);
        return res;
    }

    public static QuadPair<List<string[,]>,List<float[,]>,
        List<int[,]>,List<string[,]>> GenerateBioms(string key, bool campaign=false, bool getLastGeneration = false)
    {
        // The key is split on '_' and must have at least 38 fields. Any field parsed here that is
        // not an integer makes int.Parse throw.
        string[] args = key.Split('_');

        string type = args[0];
        int width = int.Parse(args[1]);
        int height = int.Parse(args[2]);

        int depth = int.Parse(args[3]);
        int lengthWaves = int.Parse(args[4]);
        // These sliders are inverted: with MaxSliderValue 10, a stored 3 becomes 1 + 10 - 3 = 8.
        int height1 = 1 + Mathf.RoundToInt(StaticData.Settings.MaxSliderValue) - int.Parse(args[5]);
        int wavesGradHeight = int.Parse(args[6]);
        int heightVariationsCnt = int.Parse(args[7]);
        int heightVariationsHeight = int.Parse(args[8]);
        int waveHeigth = 1 + Mathf.RoundToInt(StaticData.Settings.MaxSliderValue) - int.Parse(args[9]);

        // Most slider values are later divided by MaxSliderValue to give fractions, for example 5
        // of 10 gives 0.5.
        int selectedLayersIndexes = int.Parse(args[21]);
        int selectedLayersHeight = int.Parse(args[22]);
        int selectedLayersRiverLength = int.Parse(args[23]);
        int selectedLayersNoiseSum = int.Parse(args[24]);
        int selectedLayersMix = int.Parse(args[25]);
        int biomsWavesThreshold = int.Parse(args[26]);
        int layersRiverWaveDetail = int.Parse(args[27]);
        int layersRiverWaveMagnitude = int.Parse(args[28]);
        int addTunnelsPercentage = int.Parse(args[29]);
        int addOresPercentage = int.Parse(args[30]);

        // Flags are true only for the exact text "1".
        bool layersRivers = args[31] == "1";
        bool layersOres = args[32] == "1";
        bool layersConveyorBelts = args[33] == "1";

        int signalModesIndexes = int.Parse(args[34]);
        int signalModesCnt = int.Parse(args[35]);
        int signalModesScale = 1 + Mathf.RoundToInt(StaticData.Settings.MaxSliderValue) - int.Parse(args[36]);
        int signalModesThreshold = int.Parse(args[37]);

        // The type field seeds generation through its stable hash. heightVariationsCnt is passed
        // as 1 minus its fraction, and the river height as RiverSparseTilesMax minus the slider.
        // The signal-mode index fraction is halved before being passed.
        return GenerateBioms(width, height, type.GetStableHashCode(), depth / StaticData.Settings.MaxSliderValue, lengthWaves, 1 - heightVariationsCnt / StaticData.Settings.MaxSliderValue,
        (float)height1, (float)waveHeigth, heightVariationsHeight, wavesGradHeight / StaticData.Settings.MaxSliderValue, false,
        selectedLayersIndexes / StaticData.Settings.MaxSliderValue, StaticData.Settings.RiverSparseTilesMax - selectedLayersHeight,
        selectedLayersRiverLength / StaticData.Settings.MaxSliderValue, selectedLayersNoiseSum / StaticData.Settings.MaxSliderValue, selectedLayersMix / StaticData.Settings.MaxSliderValue,
        biomsWavesThreshold / StaticData.Settings.MaxSliderValue, layersRiverWaveDetail, (float)layersRiverWaveMagnitude,
        addTunnelsPercentage / StaticData.Settings.MaxSliderValue, addOresPercentage / StaticData.Settings.MaxSliderValue,
        layersRivers, layersConveyorBelts, layersOres,
        signalModesThreshold / StaticData.Settings.MaxSliderValue, signalModesIndexes / StaticData.Settings.MaxSliderValue * 0.5f, signalModesCnt, (float)signalModesScale);
    }
}
