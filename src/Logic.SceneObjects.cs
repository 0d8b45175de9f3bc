/*
 * Builds, pools and recycles the scene objects that show buildings and items on the layered map,
 * and loads and caches the sprites, textures and texts they use. Building views come from
 * CreateBuildingSceneView, which makes one view per covered layer through
 * GetOrCreateBuildingObject. That method reuses a pooled object or instantiates a prefab and
 * attaches a controller type chosen by id and type; SpawnVisualForBuilding then registers those
 * views on the map layers and in Model.BuildingsViews. Items follow CreateItemView, then
 * CreateItemSceneView, then GetOrCreateItemObject, and go back through ReturnItemToPool or
 * ReturnStockItemToPool into simpleObjectsPool via AddObjectToPool. Item sprites, ground sprites,
 * feature textures and blueprints fill static caches on first request and are served from them
 * afterwards.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public partial class Logic : ActiveComponent
{
    /// <summary>
    /// Creates the layer views for building b starting at its own z and links every occupied tile
    /// to the view for that tile's layer. It then positions, binds, activates and finishes each
    /// view, and returns the views keyed by layer index. Each tile's z must be one of the layers
    /// the views were created for, because blds[z] is read directly.
    /// </summary>
    public static Dictionary<int, BuildingViewController> SpawnVisualForBuilding(Building b, Vector3Int[] Tiles, Vector3Int[] Inputs, Vector3Int[] Outputs, int angle, bool builtManuallyByPlayer = false)
    {
        var blds = CreateBuildingSceneView(b.Data, false, b.Coordinate.z);
        int z = 0;
        int _x = 0;
        int _y = 0;
        foreach (var c in b.tiles)
        {
            z = c.z;
            _x = c.x;
            _y = c.y;
            Map.MapLayers[z].BuildingsObjects[_x, _y] = blds[z];
        }
        foreach (var bld in blds)
        {
            PositionBuildingOnMap(bld.Value, Tiles, Inputs, Outputs, angle);
            bld.Value.AssociateWithBuilding(b);
            bld.Value.Highlight(false, -Vector3Int.one);
            // Appends the view to the list kept for this building's data id, so all views of one
            // building type are tracked together.
            Model.BuildingsViews[bld.Value.Building.Data.Id].Add(bld.Value);
            bld.Value.SwitchMarkers(false);
        }
        int curZ = b.Coordinate.z;
        foreach (var bld in blds)
        {
            bld.Value.gameObject.SetActive(true);
            SetVisualOfBuilngToState(bld.Value, true);
            curZ++;
        }
        CreateHybridForBuilding(b);
        // For stock buildings, each stock point on the current layer is pointed at the base-layer
        // view. A different building view already sitting there is first returned to the pool and
        // dropped from its id's list.
        if (b.Data.Type == "STOCK")
        {
            foreach (var point in (b as Stock).Points)
            {
                if (Map.CurLayer.BuildingsObjects[point.x, point.y] != blds[b.Coordinate.z] && Map.CurLayer.BuildingsObjects[point.x, point.y] != null)
                {
                    ReturnBuildingToPool(Map.CurLayer.BuildingsObjects[point.x, point.y]);
                    Model.BuildingsViews[Map.CurLayer.BuildingsObjects[point.x, point.y].Building.Data.Id].Remove(Map.CurLayer.BuildingsObjects[point.x, point.y]);
                }
                Map.CurLayer.BuildingsObjects[point.x, point.y] = blds[b.Coordinate.z];
            }
            (blds[b.Coordinate.z] as STOCK_ViewController).InitStockPoints();
        }
        // Redrawing runs as its own pass, after every view has been positioned, bound and
        // activated. BuildingCompleted is set only after all views have redrawn.
        foreach (var bld in blds)
        {
            bld.Value.ForceRedraw();
        }
        foreach (var bld in blds)
        {
            bld.Value.BuildingCompleted = true;
        }
        // Only buildings whose id appears in the current map data's PlaceOnTop list get an area
        // added under them. This is done only for the view on the currently viewed depth, and only
        // if the building covers that depth.
        if (Controller.MapController.CurrentData != null && Controller.MapController.CurrentData.PlaceOnTop != null && Controller.MapController.CurrentData.PlaceOnTop.Length > 0 &&  Controller.MapController.CurrentData.PlaceOnTop.Contains(b.Data.Id))
        {
                if (blds.ContainsKey(Model.CurrentData.CurDepth))
                    Controller.MapController.AddAreaUnderBuilding(blds[Model.CurrentData.CurDepth].gameObject, true);
        }
        return blds;
    }

    /// <summary>
    /// Does nothing when the controller or its auto-save label does not exist yet. Otherwise it
    /// shows the localized text for key in the warning colour.
    /// </summary>
    public static void SetSmallAutoSavingText(string key)
    {
        if (Controller == null)
        {
            return;
        }
        if (Controller.AutoSavingText == null)
        {
            return;
        }
        Controller.AutoSavingText.text = ColorTransform("WARNING_TEXT", Localization.TextResources.GetString(key));
    }

    /// <summary>
    /// Re-enables the child named Cou before pooling, so a reused stock item starts with it active.
    /// Transform.Find returns null when that child is missing, and the chained gameObject access
    /// would then fail.
    /// </summary>
    public static void ReturnStockItemToPool(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        go.transform.Find("Cou").gameObject.SetActive(true);
        go.gameObject.SetActive(false);
        go.isStatic = false;
        AddObjectToPool(simpleObjectsPool, "STOCK_ITEM" , go);
    }

    /// <summary>
    /// Strips every child object before the item goes into the pool. isCat picks the CAT or ITEM
    /// key, which must match the id later passed to GetOrCreateItemObject.
    /// </summary>
    public static void ReturnItemToPool(GameObject go, bool isCat = false)
    {
        if (go == null)
        {
            return;
        }
        go.isStatic = false;

        if (go.transform.childCount > 0)
        {
            // Children are copied to a list first because destroying them while enumerating the
            // transform would change the set being iterated.
            List<Transform> childs = new List<Transform>();
            foreach (Transform t in go.transform)
            {
                childs.Add(t);
            }
            foreach (Transform t in childs)
            {
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
        }

        AddObjectToPool(simpleObjectsPool, isCat ? "CAT" : "ITEM", go);
    }

    public static void DestroyItemObject(GameObject go)
    {
        UnityEngine.Object.DestroyImmediate(go);
    }

    /// <summary>
    /// Looks up the display text for a key by its enum name in StaticData.KeyCodes. With no
    /// matching entry it falls back to the name itself, e.g. KeyCode.Space gives "Space".
    /// </summary>
    public static string GetKeyCodeText(KeyCode code)
    {
        string text = code.ToString();
        KeyCodeText keyCodeText = StaticData.KeyCodes.Find((i) => {
            return i.Id == text;
        });
        if (keyCodeText != null)
        {
            return keyCodeText.Text;
        }
        return text;
    }
    #region PoolObjects

    /// <summary>
    /// Each pool id gets its own list, created on first use. An object already in the list is
    /// ignored, so the same object is never stored twice. Objects are deactivated on entering the
    /// pool.
    /// </summary>
    private static void AddObjectToPool(Dictionary<string, List<GameObject>> pool, string id, GameObject go)
    {
        if (go == null)
        {
            return;
        }

        if (!pool.ContainsKey(id))
        {
            pool.Add(id, new List<GameObject>());
        }

        if (pool[id].Contains(go))
        {
            return;
        }

        pool[id].Add(go);
        go.gameObject.SetActive(false);
    }

    /// <summary>
    /// Reuses a pooled object for id unless forced. Otherwise it picks a controller type, picks a
    /// prefab, instantiates it and returns the controller found on or added to the instance. The
    /// type is resolved in this order: a class named id plus "_ViewController", the zeppelin class
    /// for ZEPPELIN, a class named type plus "_ViewController", then the resource class for
    /// RESOURCE_SOURCE. CATEGORY_SHOP always takes SHOP_ViewController.
    /// </summary>
    private static BuildingViewController GetOrCreateBuildingObject(string id, string type, bool forceCreateAndAddToPool = false)
    {
        if (!forceCreateAndAddToPool)
        {
            GameObject goo = GetObjFromPool(buildingsPool, id);
            if (goo != null)
            {
                return (BuildingViewController)goo.GetComponent<BuildingViewController>();
            }
        }

        // Type.GetType with an unqualified name searches only the calling assembly and the core
        // library, so controller classes must live there to be found by name.
        Type viewType = Type.GetType(id + "_ViewController");
        if (type == "ZEPPELIN")
        {
            viewType = typeof(ZeppelinViewController);
        }
        if (viewType == null)
        {
            viewType = Type.GetType(type + "_ViewController");
        }
        if (viewType == null && type == "RESOURCE_SOURCE")
        {
            viewType = typeof(ResourceBuildingViewController);
        }
        if (type == "CATEGORY_SHOP")
        {
            viewType = typeof(SHOP_ViewController);
        }
        bool isResourceSource = false;
        bool isCraftingBuilding = false;
        bool resourceCollectingBuilding = false;

        bool isService = type == "SERVICE";
        bool isDock = type == "DOCK";
        bool isCatDock = type == "CAT_DOCK";
        bool isTunnel = type == "TUNNEL";


        // The craft flags are set only when no class matched by name. A CRAFT building with its
        // own controller class therefore falls through to the generic prefab fallback rather than
        // the craft prefabs.
        if (viewType == null)
        {
            if (type == "CRAFT" || type == "COLLECT" || type == "FAKE_CRAFT")
            {
                viewType = typeof(CraftBuildingViewController);
                isCraftingBuilding = true;
                if (type == "COLLECT")
                {
                    resourceCollectingBuilding = true;
                }
            }
        }

        if (viewType == null)
        {
            viewType = typeof(BuildingViewController);
        }

        // A prefab named after the id wins. Otherwise one is chosen by type; for example, a
        // COLLECT building without its own prefab gets InputLimitedCraftBuildingGameObject. A type
        // containing "_VEIN" is handled like RESOURCE_SOURCE.
        GameObject prefab = GetPrefab("Buildings/" + id + "_GameObject");
        if (prefab == null)
        {
            if (type == "ZEPPELIN")
            {
                prefab = GetPrefab("Zeppelins/ZeppelinGameObject");
            }
            else if (isCraftingBuilding)
            {
                if (resourceCollectingBuilding)
                {
                    prefab = GetPrefab("Buildings/InputLimitedCraftBuildingGameObject");
                }
                else
                {
                    prefab = GetPrefab("Buildings/CraftBuildingGameObject");
                }
            }
            else if (isService)
            {
                prefab = GetPrefab("Buildings/ServiceBuildingGameObject");
            }
            else if (isDock) 
            {
                prefab = GetPrefab("Buildings/DockGameObject");
            }
            else if (isCatDock)
            {
                prefab = GetPrefab("Buildings/CatDockGameObject");
            }
            else if (isTunnel)
            {
                prefab = GetPrefab("Buildings/TUNNEL_GameObject");
            }
            else if (type == "RESOURCE_SOURCE" || type.Contains("_VEIN"))
            {
                isResourceSource = true;
                prefab = GetPrefab("Buildings/ResourceBuildingGameObject");
            }
            else
            {
                prefab = GetPrefab("Buildings/BuildingGameObject");
            }
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab);
        go.name = id;
        BuildingViewController bld = null;
        // Every branch does the same thing: it reuses the prefab's existing component of viewType
        // or adds one. The cast requires viewType to derive from BuildingViewController.
        if (isResourceSource)
        {
            Component component = go.GetComponent(viewType);
            if (component != null)
            {
                bld = (BuildingViewController)component;
            }
            else
            {
                bld = (BuildingViewController)go.AddComponent(viewType);
            }
        }
        else if (isService)
        {
            Component component = go.GetComponent(viewType);
            if (component != null)
            {
                bld = (BuildingViewController)component;
            }
            else
            {
                bld = (BuildingViewController)go.AddComponent(viewType);
            }
        }

        else if (isCraftingBuilding)
        {

            Component component = go.GetComponent(viewType);
            if (component != null)
            {
                bld = (BuildingViewController)component;
            }
            else
            {
                bld = (BuildingViewController)go.AddComponent(viewType);
            }
        }
        else if (isDock)
        {
            Component component = go.GetComponent(viewType);
            if (component != null)
            {
                bld = (BuildingViewController)component;
            }
            else
            {
                bld = (BuildingViewController)go.AddComponent(viewType);
            }
        }
        else
        {
            Component component = go.GetComponent(viewType);
            if (component != null)
            {
                bld = (BuildingViewController)component;
            }
            else
            {
                bld = (BuildingViewController)go.AddComponent(viewType);
            }
        }
        return bld;
    }

    /// <summary>
    /// Only "ITEM" maps to the plain item prefab; any other id instantiates the cat item prefab. In
    /// practice the ids are "ITEM" and "CAT", matching the keys ReturnItemToPool uses.
    /// </summary>
    private static GameObject GetOrCreateItemObject(string id = "ITEM", bool forceCreateAndAddToPool = false)
    {
        if (!forceCreateAndAddToPool)
        {
            GameObject goo = GetObjFromPool(simpleObjectsPool, id);
            if (goo != null)
            {
                return goo;
            }
        }
        return UnityEngine.Object.Instantiate(GetPrefab(id == "ITEM" ? "Items/ItemGameObject" : "Items/CatItemGameObject"));
    }
    #endregion

    #region Building SceneView
    /// <summary>
    /// Lists ids in this order: resource sources, zeppelins, buildings, service buildings,
    /// terraformings. An id present in two collections appears twice.
    /// </summary>
    public static List<string> GetBuildingsSortingOrder()
    {
        List<string> order = new List<string>();

        foreach (var bld in StaticData.ResourcesSources)
        {
            order.Add(bld.Id);
        }
        foreach (var bld in StaticData.Zeppelins)
        {
            order.Add(bld.Id);
        }
        foreach (var bld in StaticData.Buildings)
        {
            order.Add(bld.Id);
        }
        foreach (var bld in StaticData.ServiceBuildings)
        {
            order.Add(bld.Id);
        }
        foreach (var bld in StaticData.Terraformings)
        {
            order.Add(bld.Id);
        }
        return order;
    }

    /// <summary>
    /// The result is built once and then returned from CachedUnlockedBlueprints as the same
    /// instance. Every value is 1, so the dictionary works as a set of ids. Researches are skipped
    /// when they are hidden, unlocks, zeppelins, terraformings or DYNAMITE. Outside the editor a
    /// research also needs its unlock objective done and must be researched; in the editor its
    /// craftable object must be marked Editor.
    /// </summary>
    public static Dictionary<string, int> GetBlueprints()
    {
        if (CachedUnlockedBlueprints != null)
        {
            return CachedUnlockedBlueprints;
        }

        Dictionary<string, int> blueprints = new Dictionary<string, int>();
        foreach (var bld in Model.CurrentData.Researches)
        {
            if (bld.Hidden)
            {
                continue;
            }
            if (bld.IsUnlock())
            {
                continue;
            }
            if (!Model.IsEditor)
            {
                if (!Model.CurrentData.DoneObjectives.Contains(bld.UnlockObjective))
                {
                    continue;
                }
                if (!bld.IsResearched())
                {
                    continue;
                }
            }
            else
            {
                BuildingData resultBld = GetCraftableObject(bld.Id);
                if(resultBld == null || !resultBld.Editor)
                {
                    continue;
                }
            }
            if (bld.IsZeppelin())
            {
                continue;
            }
            if (bld.IsTerraforming())
            {
                continue;
            }
            if (bld.Type == "DYNAMITE")
            {
                continue;
            }
            blueprints.Add(bld.Id, 1);
        }
        // Upgrades add the building produced by their ExtraManualRecipe, with the same
        // terraforming, DYNAMITE and editor filters. Ids already added are skipped.
        foreach (var upgrade in Model.CurrentData.Upgrades)
        {
            if (upgrade.Hidden)
            {
                continue;
            }
            if (string.IsNullOrEmpty(upgrade.ExtraManualRecipe))
            {
                continue;
            }
            if (!Model.IsEditor)
            {
                if (!upgrade.IsResearched())
                {
                    continue;
                }
            }
            Receipt rec = StaticData.CraftReceipts.Find(r => r.Id == upgrade.ExtraManualRecipe);
            if (rec == null)
            {
                continue;
            }
            // Only the key of the recipe's first output entry is used as the building id.
            string _bldId = rec.Output.ToList()[0].Key;
            BuildingData resultBld = GetCraftableObject(_bldId);
            if (resultBld.IsTerraforming())
            {
                continue;
            }
            if (resultBld.Type == "DYNAMITE")
            {
                continue;
            }
            if (Model.IsEditor && !resultBld.Editor)
            {
                continue;
            }
            if (blueprints.ContainsKey(_bldId))
            {
                continue;
            }
            blueprints.Add(_bldId, 1);
        }
        CachedUnlockedBlueprints = blueprints;
        return blueprints;
    }
    #endregion

    #region Item SceneView
    /// <summary>
    /// Same pool-or-instantiate pattern as the item variant, using the STOCK_ITEM key that
    /// ReturnStockItemToPool fills.
    /// </summary>
    private static GameObject GetOrCreateStockItemObject(bool forceCreateAndAddToPool = false)
    {
        if (!forceCreateAndAddToPool)
        {
            GameObject goo = GetObjFromPool(simpleObjectsPool, "STOCK_ITEM");
            if (goo != null)
            {
                return goo;
            }
        }
        return UnityEngine.Object.Instantiate(GetPrefab("Items/StockItemGameObject"));
    }

    /// <summary>
    /// Takes a stock item object and sets its sprite via GetItemSprite, naming it
    /// "&lt;itemType&gt;_&lt;quality&gt;". The colour is reset to white so a reused object does not
    /// keep an earlier tint.
    /// </summary>
    public static SpriteRenderer CreateStockItemSceneView(string itemType, int cou, int quality)
    {
        GameObject go = GetOrCreateStockItemObject();
        SpriteRenderer sr = null;
        sr = go.GetComponent<SpriteRenderer>();
        sr.enabled = true;
        go.gameObject.SetActive(true);
        sr.color = Color.white;
        sr.sprite = GetItemSprite(itemType, quality);
        go.name = itemType + "_" + quality;
        return sr;
    }

    /// <summary>
    /// Example: "ORE" with quality 2 first tries the key ORE_2_NAME. If that key is absent, it
    /// returns the localized ORE_NAME followed by " ++". Quality 0 gives the plain name.
    /// </summary>
    public static string GetItemTooltipName(string item, int quality)
    {
        string key = item + "_" + quality + "_NAME";
        if (Localization.TextResources.IsKeyExists(key))
        {
            return Localization.TextResources.GetString(key, true);
        }
        string name = Localization.TextResources.GetString(item + "_NAME");
        if (quality > 0)
        {
            name += " ";
            for (int i = 0; i < quality; i++)
            {
                name += "+";
            }
        }
        return name;
    }

    /// <summary>
    /// Returns null for a negative layer or a point the player cannot currently see, so nothing is
    /// drawn off screen. Cats get a generated sprite and are named by their base cat type; other
    /// items use the item sprite and id.
    /// </summary>
    public static SpriteRenderer CreateItemSceneView(ItemData itData)
    {
        if (itData.Coord.z < 0)
        {
            return null;
        }

        //For optimization
        if (!Controller.Player.IsPointCurrentlyVisisble(itData.Coord))
        {
            return null;
        }


        GameObject go = GetOrCreateItemObject(itData.IsCatData() ? "CAT" : "ITEM");
        //for better ordering
        go.transform.SetParent(Map.MapLayers[itData.Coord.z].ItemsRoot);

        SpriteRenderer sr = null;
        sr = go.GetComponent<SpriteRenderer>();
        // A pooled object without a SpriteRenderer is destroyed and the whole call repeated. Each
        // call takes a new object from the pool or a fresh instance.
        if(sr == null)
        {
            UnityEngine.Object.DestroyImmediate(go);
            var r = CreateItemSceneView(itData);
            r.gameObject.SetActive(true);
            return r;
        }
        sr.enabled = true;
        if (!itData.IsCatData())
        {
            sr.sprite = GetItemSprite(itData.Id, itData.Quality);
            go.name = itData.Id;
        }
        else
        {
            CatData itd = itData as CatData;
            sr.sprite = GenerateCatSprite(itd);
            go.name = itd.BaseCat.BaseCatType;
        }
        sr.color = Color.white;
        return sr;
    }

    /// <summary>
    /// Rejects any negative coordinate and wraps z into the layer count; with a depth of 3, a z of
    /// 4 becomes 1. Items already present in the layer's ItemObjects are not shown twice.
    /// </summary>
    public static SpriteRenderer CreateItemView(ItemData item)
    {
        if (item.Coord.x < 0 || item.Coord.y < 0 || item.Coord.z < 0)
        {
            return null;
        }
        item.Coordinate.z = item.Coordinate.z % StaticData.Settings.Depth;
        item.PrevSaveValid = false;
        if (Map.MapLayers[item.Coord.z].ItemObjects.ContainsKey(item))
        {
            return null;
        }

        // When GetTileState is false, the item is recorded with a null renderer, so it is tracked
        // on the layer without a view.
        if (!Map.MapLayers[item.Coord.z].GetTileState(item.Coordinate))
        {
            Map.MapLayers[item.Coord.z].ItemObjects.Add(item, null);
            return null;
        }

        var itemView = CreateItemSceneView(item);
        if(itemView == null)
        {
            return null;
        }
        // Any fake out-of-tunnel object for this item is destroyed once the real view exists.
        if (FakeOutTunnelObjects.ContainsKey(item))
        {
            var r = FakeOutTunnelObjects[item];
            FakeOutTunnelObjects.Remove(item);
            UnityEngine.Object.DestroyImmediate(r);
        }
        SpriteRenderer sr = itemView.GetComponent<SpriteRenderer>();
        Map.MapLayers[item.Coord.z].ItemObjects.Add(item, sr);
        sr.transform.position = GetWorldPosition(item.Coord.x, item.Coord.y);
        if (sr.sprite != null)
        {
            // Scales the sprite to a 64-pixel footprint; for example, a 128 by 64 sprite gets a
            // scale of 0.5 by 1. The rect sizes are truncated to whole pixels first.
            float width = (int)sr.sprite.rect.width, height = (int)sr.sprite.rect.height;
            float haveToBe = 64f;
            sr.transform.localScale = new Vector3(haveToBe / width, haveToBe / height, 1.0f);
        }
        sr.gameObject.SetActive(true);
        return sr;
    }

    /// <summary>
    /// Keeps at most one fake object per item. Entries whose object reads as null, as destroyed
    /// Unity objects do, are purged first, collected in a list because the dictionary cannot change
    /// while it is enumerated. An existing entry for the item is destroyed and replaced.
    /// </summary>
    public static void AddFakeOutTunnelObject(ItemData it, GameObject go)
    {
        List<ItemData> forDel = new List<ItemData>();
        foreach (var o in FakeOutTunnelObjects)
        {
            if (o.Value == null)
            {
                forDel.Add(o.Key);
            }
        }
        foreach (var o in forDel)
        {
            FakeOutTunnelObjects.Remove(o);
        }
        if (FakeOutTunnelObjects.ContainsKey(it))
        {
            var r = FakeOutTunnelObjects[it];
            FakeOutTunnelObjects.Remove(it);
            UnityEngine.Object.DestroyImmediate(r);
        }
        FakeOutTunnelObjects.Add(it, go);
    }

    /// <summary>
    /// Builds and places a scaled view like CreateItemView, but without the coordinate checks or
    /// registering it in the layer's ItemObjects.
    /// </summary>
    public static SpriteRenderer GetItemViewWithoutPosition(ItemData item)
    {
        var itemView = CreateItemSceneView(item);
        if (itemView == null)
        {
            return null;
        }
        SpriteRenderer sr = itemView.GetComponent<SpriteRenderer>();
        sr.transform.position = GetWorldPosition(item.Coord.x, item.Coord.y);
        if (sr.sprite != null)
        {
            float width = (int)sr.sprite.rect.width, height = (int)sr.sprite.rect.height;
            float haveToBe = 64f;
            sr.transform.localScale = new Vector3(haveToBe / width, haveToBe / height, 1.0f);
        }
        sr.gameObject.SetActive(true);
        return sr;
    }

    /// <summary>
    /// A startDepth of -1 means the current depth. Zeppelins get one view on startDepth with all
    /// renderers on.
    /// </summary>
    public static Dictionary<int, BuildingViewController> CreateBuildingSceneView(BuildingData data, bool dummy = false, int startDepth = -1, bool onlyOne = false)
    {
        Dictionary<int, BuildingViewController> res = new Dictionary<int, BuildingViewController>();
        if (startDepth == -1)
        {
            startDepth = Model.CurrentData.CurDepth;
        }
        if (data.IsZeppelin())
        {
            ZeppelinViewController bld = GetOrCreateBuildingObject(data.Id, data.Type) as ZeppelinViewController;
            GameObject go = bld.gameObject;
            if (go.transform.parent != Map.MapLayers[startDepth].BuildingsRoot)
            {
                go.transform.SetParent(Map.MapLayers[startDepth].BuildingsRoot);
            }
            bld.Init(data);
            bld.Dummy = false;
            foreach (SpriteRenderer sr in bld.GetComponentsInChildren<SpriteRenderer>())
            {
                sr.enabled = true;
            }
            res.Add(startDepth, bld);
            return res;
        }
        Transform parent = null;
        // Other buildings get one view per layer of data.Depth, wrapped by the map depth. For
        // example, with a map depth of 3, startDepth 2 and a building depth of 2, the keys are 2
        // and 0. data.Depth must not exceed the map depth, or a wrapped key repeats and Add fails.
        for (int i = 0; i < data.Depth; i++)
        {
            BuildingViewController bld = GetOrCreateBuildingObject(data.Id, data.Type);
            GameObject go = bld.gameObject;
            //Пересчитываем z-координату при спавне, чтобы предметы на полу башен появлялись на нужном слое
            int z = (startDepth + i) % StaticData.Settings.Depth;
            parent = Map.MapLayers[z].BuildingsRoot;
            if (go.transform.parent != parent)
            {
                go.transform.SetParent(parent);
            }
            bld.Init(data);
            bld.Dummy = false;
            foreach (SpriteRenderer sr in bld.GetComponentsInChildren<SpriteRenderer>())
            {
                // Only the view on the currently viewed depth has visible renderers. onlyOne stops
                // after the first layer.
                sr.enabled = z == Model.CurrentData.CurDepth;
            }
            res.Add(z, bld);
            if (onlyOne)
            {
                break;
            }
        }
        return res;
    }
    #endregion

    public static bool IsOnMap(Vector3Int p)
    {
        return IsOnMap(p.x, p.y, -1);
    }

    public static Sprite GetAchievementSprite(string id)
    {
        return GetSprite("Achievements/" + id);
    }

    /// <summary>
    /// Gathers unique, existing theme sprite paths from unlocked promo codes, from the
    /// semicolon-separated default themes and from organization owner images, then picks one at
    /// random. Random.Range excludes its integer maximum, so any index is valid, but at least one
    /// path must resolve.
    /// </summary>
    public static string GetRandomThemePath()
    {
        List<string> themes = new List<string>();
        foreach (string def in Model.GlobalData.UnlockedPromoCodes)
        {
            if (GetSprite("MenuThemes/" + def) != null)
            {
                if (!themes.Contains("MenuThemes/" + def))
                {
                    themes.Add("MenuThemes/" + def);
                }
            }
        }
        foreach (string def in StaticData.Settings.DefaultThemes.Split(';'))
        {
            if (GetSprite("MenuThemes/" + def) != null)
            {
                if (!themes.Contains("MenuThemes/" + def))
                {
                    themes.Add("MenuThemes/" + def);
                }
            }
        }
        foreach (var to in StaticData.TradingOrganizations)
        {
            if (GetSprite("UI/Organizations/" + to.Id + "_OWNER") != null)
            {
                if (!themes.Contains("UI/Organizations/" + to.Id + "_OWNER"))
                {
                    themes.Add("UI/Organizations/" + to.Id + "_OWNER");
                }
            }
        }

        return themes[UnityEngine.Random.Range(0, themes.Count)];
    }

    /// <summary>
    /// Example with "ORE": GetItemSprite looks for Items/ORE_DEFAULT_1_0, then Items/ORE_DEFAULT_1,
    /// then the ORE_DEFAULT pair, then the building icon, and last the item sprite at the given
    /// quality.
    /// </summary>
    public static Sprite GetTradingResultSprite(string itemType, int quality = 0)
    {
        Sprite res = GetItemSprite(itemType + "_DEFAULT_1");
        if (res == null)
        {
            res = GetItemSprite(itemType + "_DEFAULT");
        }
        if (res == null)
        {
            res = GetBuildingIcon(itemType);
        }
        if (res == null)
        {
            res = GetItemSprite(itemType, quality);
        }
        return res;
    }

    /// <summary>
    /// Sprites are cached by "&lt;type&gt;_&lt;layer&gt;", then by size. Loading tries
    /// "Map/&lt;key&gt;_&lt;size&gt;_0", then _1 and so on, stopping at the first missing index, so
    /// a gap ends the set. An empty set is cached and returns null. With no random source the first
    /// sprite is returned; otherwise it is rand.Next() modulo the count.
    /// </summary>
    public static Sprite GetGroundSprite(string type, int layer, int size, System.Random rand = null, bool flipIfPossible = false)
    {
        string key = type + "_" + layer;
        if (!groundSprites.ContainsKey(key))
        {
            groundSprites.Add(key, new Dictionary<int, List<Sprite>>());
        }
        if (!groundSprites[key].ContainsKey(size))
        {
            int i = 0;
            string path = "Map/" + key + "_" + size + "_";
            Sprite spr = GetSprite(path + i);
            groundSprites[key].Add(size, new List<Sprite>());
            while (spr != null)
            {
                i++;
                groundSprites[key][size].Add(spr);
                spr = GetSprite(path + i);
            }
        }
        if (groundSprites[key][size].Count == 0)
        {
            return null;
        }
        if (rand == null)
        {
            return groundSprites[key][size][0];
        }
        int rIndex = rand.Next() % groundSprites[key][size].Count;
        return groundSprites[key][size][rIndex];
    }

    /// <summary>
    /// The cache key holds type and quality but not the event id, so a sprite cached during an
    /// event is still returned afterwards. Misses are cached as null too. Example: "ORE" with
    /// quality 2 outside an event tries Items/ORE_2, then Items/ORE.
    /// </summary>
    public static Sprite GetItemSprite(string itemType, int quality = 0)
    {
        string key = itemType + "_" + quality;
        if (cachedItemSprites.ContainsKey(key))
        {
            return cachedItemSprites[key];
        }
        Sprite res = null;
        if (Program.EventActive)
        {
            res = GetSprite("Items/" + itemType + "_" + quality+ "_" + Program.CurrentEvent.Id);
            if (res != null)
            {
                cachedItemSprites.Add(key, res);
                return res;
            }
            res = GetSprite("Items/" + itemType + "_" + Program.CurrentEvent.Id);
            if (res != null)
            {
                cachedItemSprites.Add(key, res);
                return res;
            }
        }
        res = GetSprite("Items/" + itemType + "_" + quality);
        if (res != null)
        {
            cachedItemSprites.Add(key, res);
            return res;
        }
        res = GetSprite("Items/" + itemType);
        cachedItemSprites.Add(key, res);
        return res;
    }

    public static Sprite GetResearcherSprite(string type)
    {
        return GetSprite("Researchers/" + type);
    }

    /// <summary>
    /// Copies the texture's pixels into a [x, y] colour array and caches it by type. A missing
    /// texture is not cached, so it is looked up again on each call. GetPixel requires the texture
    /// to be readable.
    /// </summary>
    public static Color[,] GetCatFeatureTexture(string itemType)
    {
        if (cachedCatFeatureTextures.ContainsKey(itemType))
        {
            return cachedCatFeatureTextures[itemType];
        }
        Texture2D res = GetTexture2D("Items/CatFeatures/" + itemType);
        if (res == null)
        {
            return null;
        }
        Color[,] colors = new Color[res.width, res.height];
        int w = res.width;
        int h = res.height;
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                var col = res.GetPixel(x, y);
                colors[x, y] = col;
            
            }

        }
        cachedCatFeatureTextures.Add(itemType, colors);
        return colors;
    }

    /// <summary>
    /// Same copy-and-cache pattern as the cat feature textures, reading from the researcher path
    /// with its own cache.
    /// </summary>
    public static Color[,] GetResearcherFeatureTexture(string itemType)
    {
        if (cachedCatResearcherFeatureTextures.ContainsKey(itemType))
        {
            return cachedCatResearcherFeatureTextures[itemType];
        }
        Texture2D res = GetTexture2D("Researchers/CatFeatures/" + itemType);
        if (res == null)
        {
            return null;
        }
        Color[,] colors = new Color[res.width, res.height];
        int w = res.width;
        int h = res.height;
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                var col = res.GetPixel(x, y);
                colors[x, y] = col;

            }

        }
        cachedCatResearcherFeatureTextures.Add(itemType, colors);
        return colors;
    }

    public static Sprite GetGlobalProgressionIcon(string objective)
    {
        return GetSprite("GlobalProgression/" + objective + "_ICON");
    }

    public static Sprite GetCharacterSkinIcon(string id)
    {
        return GetSprite("Character/Icons/" + id + "_ICON");
    }

    /// <summary>
    /// With blueprint set, a BLUEPRINT_-prefixed icon is preferred when it exists; otherwise the
    /// plain icon is used.
    /// </summary>
    public static Sprite GetBuildingIcon(string buildingType, bool blueprint = false)
    {
        if (blueprint)
        {
            Sprite def = GetBuildingSprite("Icons/BLUEPRINT_" + buildingType + "_ICON");
            if (def != null)
            {
                return def;
            }
        }
        return GetBuildingSprite("Icons/" + buildingType + "_ICON");
    }

    public static Sprite GetPerkPropertyIcon(string buildingType)
    {
        return GetBuildingSprite("Icons/" + buildingType + "_ICON");
    }

    /// <summary>
    /// Loads UI/BigZoom/0, 1 and so on once, up to the first missing index. It returns null when
    /// none exist; otherwise it picks one through GetRandomItem.
    /// </summary>
    public static Sprite GetTandomBigZoomCatIcon()
    {
        if (cashedBigZoomSprites == null)
        {
            cashedBigZoomSprites = new List<Sprite>();
            int i = 0;
            Sprite spr = GetSprite("UI/BigZoom/" + i);
            while (spr != null)
            {
                cashedBigZoomSprites.Add(spr);
                i++;
                spr = GetSprite("UI/BigZoom/" + i);
            }
        }
        if(cashedBigZoomSprites.Count == 0)
        {
            return null;
        }
        return cashedBigZoomSprites.GetRandomItem();
    }
    
    public static Sprite GetUpgradeIcon(string upgradeType)
    {
        return GetSprite("Buildings/Upgrades/UPGRADE_" + upgradeType);
    }
    #region Test

    /// <summary>
    /// Counts cells whose territory value is 0, or every cell when Territories is null. For
    /// example, a 10 by 10 map with no territory data gives 100.
    /// </summary>
    public static void RecalcOpenedTilesCount()
    {
        Model.OpenedTerritoryTilesCount = 0;
        for (int x = 0; x < Model.CurrentData.MapWidth; x++)
        {
            for (int y = 0; y < Model.CurrentData.MapHeight; y++)
            {
                if (Model.CurrentData.Territories != null)
                {
                    if (Model.CurrentData.Territories[x, y] == 0)
                    {
                        Model.OpenedTerritoryTilesCount++;
                    }
                }
                else
                {
                    Model.OpenedTerritoryTilesCount++;
                }
            }
        }
    }
    #endregion
}
