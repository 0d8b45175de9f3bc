/*
 * Map-side game queries and edits for a layered tile map: it looks up buildings, free items,
 * zeppelins and recipes by coordinate or id, and moves items between map cells, the per-id item
 * lists and the player pocket. Zeppelin paths are matched against the shared route list by
 * rotation-insensitive comparison of dock coordinates, then by load and unload flags, to pick or
 * create a route and sub-route. Cat customers are drawn from static data by filters plus frequency
 * weighting, and a drawn cat can then be upgraded or stepped down through tiers. Several lookups
 * memoize results in static dictionaries, and InitItemKeyFromQuality must run before
 * ItemKeyFromQuality is used.
 */
using Newtonsoft.Json;
using NumSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;


public partial class Logic : ActiveComponent
{
    public static void TryRefresh(Vector3Int coordinate)
    {
        // Only x and y are passed on, so the view is always taken from the current layer, whatever
        // coordinate.z holds.
        BuildingViewController buildingView = GetBuildingObject(coordinate.x, coordinate.y);
        if (buildingView == null)
            return;

        buildingView.Refresh();
    }

    public static List<string> GetObservedCatTypes()
    {
        List<string> types = new List<string>();
        // Each key is added once, in enumeration order; the values are not read.
        foreach (KeyValuePair<string, List<Pair<int, string>>> pair in Model.CurrentData.ObservedCatsAndRequestsByTier)
        {
            if (!types.Contains(pair.Key))
                types.Add(pair.Key);
        }

        return types;
    }

    /// <summary>
    /// Searches collect recipes first, then craft, then service ones, so when an id appears in more
    /// than one list the first match wins; returns null if none match.
    /// </summary>
    public static Receipt GetRecieptByID(string id)
    {
        foreach (Receipt receipt in StaticData.CollectReceipts)
        {
            if (receipt.Id == id)
                return receipt;
        }

        foreach (Receipt receipt in StaticData.CraftReceipts)
        {
            if (receipt.Id == id)
                return receipt;
        }

        foreach (ServiceReceipt receipt in StaticData.ServiceReceipts)
        {
            if (receipt.Id == id)
                return receipt;
        }

        return null;
    }

    /// <summary>
    /// Keeps the order of ids and silently drops ids that match no recipe, so the result can be
    /// shorter than the input.
    /// </summary>
    public static List<Receipt> GetRecieptsByID(List<string> ids)
    {
        List<Receipt> receipts = new List<Receipt>();
        foreach (string id in ids)
        {
            Receipt receipt = GetRecieptByID(id);
            if (receipt != null)
                receipts.Add(receipt);
        }

        return receipts;
    }

    /// <summary>
    /// Re-files a zeppelin inside its current route after its per-dock load/unload flags changed,
    /// moving it to the sub-route with matching flags or creating one.
    /// </summary>
    public static void TryToFitPathToSubRoute(Zeppelin zeppelin)
    {
        ZeppelinRouteWithSubroutes route = Model.CurrentData.ZeppelinRoutes.Find(i => i.RouteId == zeppelin.RouteId);
        if (route == null)
            return;

        ZeppelinRoute subRoute = route.SubRoutes.Find(i => i.SubRouteId == zeppelin.SubRouteId);

        // Finds the rotation f under which the zeppelin path equals the route's first sub-route
        // path by coordinates. Example: route coords [A,B,C] and zeppelin path [B,C,A] give f=1,
        // since path[0..2] match route indices 1, 2 and 0 (j % Count wraps).
        int offset = -1;
        List<ZeppelinDockPoint> path = zeppelin.Route.Path;

        for (int f = 0; f < path.Count; ++f)
        {
            bool equal = true;

            for (int j = f; j < path.Count + f; ++j)
            {
                var cj = j % path.Count;

                if (route.SubRoutes[0].Path[cj].Coord != path[j - f].Coord)
                {
                    equal = false;
                    break;
                }
            }

            if (equal)
            {
                offset = f;
                break;
            }
        }

        // Removal must happen before SubRouteId is overwritten below, because it uses the
        // zeppelin's old sub-route id; false keeps the route even if it becomes an empty dummy,
        // since the zeppelin is re-added to it right after.
        DeleteZeppelinFromRoute(zeppelin.RouteId, zeppelin, false);

        ZeppelinRoute finalSubRoute = null;

        foreach (var i in route.SubRoutes)
        {
            bool equal = true;

            // Compares flags at the same rotation found above, so a sub-route whose path starts at
            // a different dock still matches.
            for (int j = offset; j < path.Count + offset; ++j)
            {
                var cj = j % path.Count;

                if (i.Path[cj].LoadUntilFull != path[j - offset].LoadUntilFull)
                {
                    equal = false;
                    break;
                }

                if (i.Path[cj].UnloadUntilEmpty != path[j - offset].UnloadUntilEmpty)
                {
                    equal = false;
                    break;
                }
            }

            if (equal)
            {
                finalSubRoute = i;
                break;
            }
        }

        // No sub-route has these flags, so a new one is built from the zeppelin path and the
        // newest entry is taken as the target.
        if (finalSubRoute == null)
        {
            route.AddSubRoute(path, zeppelin, false);
            finalSubRoute = route.SubRoutes.LastItem();
        }

        zeppelin.SubRouteId = finalSubRoute.SubRouteId;
        zeppelin.SecondaryColorScheme = finalSubRoute.SecondaryColorScheme;

        route.AddZepelinToRoute(zeppelin, finalSubRoute.SubRouteId);

        // The sub-route the zeppelin left is dropped only when it is a dummy and now has no
        // zeppelins.
        if (subRoute.Dummy && subRoute.IsEmpty())
        {
            route.SubRoutes.Remove(subRoute);
        }

        // The view is looked up last so the color it redraws already reflects the new secondary
        // scheme.
        ZeppelinViewController _zeppelin = GetZeppelinView(zeppelin);
        if (_zeppelin == null)
            return;

        _zeppelin.RedrawColor();
    }

    /// <summary>
    /// Moves a zeppelin to the first route whose dock coordinates equal its path up to rotation, or
    /// to a new dummy route, then picks or creates the sub-route by load/unload flags as
    /// TryToFitPathToSubRoute does.
    /// </summary>
    public static void TryToFitPathToRoute(Zeppelin zeppelin) 
    {
        bool hasColorChanged = false;

        int index = -1;
        int i = 0;
        List<ZeppelinDockPoint> path = zeppelin.Route.Path;
        // Captured before RouteId is overwritten so the zeppelin can still be removed from the
        // route it was on.
        int prevRouteId = zeppelin.RouteId;

        ZeppelinRouteWithSubroutes foundTotalTemplate = null;
        int foundTotalOffset = -1;

        foreach (ZeppelinRouteWithSubroutes route in Model.CurrentData.ZeppelinRoutes)
        {
            // Routes whose first sub-route has a different dock count are skipped without the
            // rotation test; i still advances so it keeps pointing at the matching list index.
            if (route.SubRoutes[0].Path.Count != path.Count)
            {
                ++i;
                continue;
            }

            foundTotalOffset = -1;

            for (int f = 0; f < path.Count; ++f)
            {
                bool equal = true;

                for (int j = f; j < path.Count + f; ++j)
                {
                    var cj = j % path.Count;

                    if (route.SubRoutes[0].Path[cj].Coord != path[j - f].Coord)
                    {
                        equal = false;
                        break;
                    }
                }

                if (equal)
                {
                    foundTotalOffset = f;
                    break;
                }
            }

            if (foundTotalOffset != -1)
            {
                index = i;
                foundTotalTemplate = route;
                break;
            }

            ++i;
        }

        // Already on the matching route: nothing is moved and no sub-route is re-chosen.
        if (index != -1 && Model.CurrentData.ZeppelinRoutes[index].RouteId == zeppelin.RouteId)
            return;
       
        // No route matches, so a dummy route is made from a cloned path; offset 0 because its path
        // starts where the zeppelin path starts.
        if (index == -1)
        {
            var route = new ZeppelinRouteWithSubroutes(Clone(path), zeppelin);
            route.Dummy = true;

            Model.CurrentData.ZeppelinRoutes.Add(route);
            zeppelin.RouteId = route.RouteId;

            foundTotalTemplate = route;
            foundTotalOffset = 0;
        }
        else
        {
            // Joining an existing route takes over that route's color scheme, which is why a
            // redraw is needed at the end.
            hasColorChanged = true;
            zeppelin.RouteId = Model.CurrentData.ZeppelinRoutes[index].RouteId;
            zeppelin.ColorScheme = Model.CurrentData.ZeppelinRoutes[index].ColorScheme;
        }

        // Uses the default checkRouteRemove, so a previous dummy route left empty is deleted; this
        // runs before SubRouteId is reassigned because removal uses the old id.
        DeleteZeppelinFromRoute(prevRouteId, zeppelin);

        ZeppelinRoute finalSubRoute = null;

        foreach (ZeppelinRoute route in foundTotalTemplate.SubRoutes)
        {
            bool equal = true;

            // Same rotated flag comparison as in TryToFitPathToSubRoute, here with
            // foundTotalOffset from the coordinate match or 0 for a new route.
            for (int j = foundTotalOffset; j < path.Count + foundTotalOffset; ++j)
            {
                var cj = j % path.Count;

                if (route.Path[cj].LoadUntilFull != path[j - foundTotalOffset].LoadUntilFull)
                    equal = false;

                if (route.Path[cj].UnloadUntilEmpty != path[j - foundTotalOffset].UnloadUntilEmpty)
                    equal = false;

                if (!equal)
                    break;
            }

            if (equal)
            {
                finalSubRoute = route;
                break;
            }
        }

        if (finalSubRoute == null)
        {
            foundTotalTemplate.AddSubRoute(path, zeppelin, false);
            finalSubRoute = foundTotalTemplate.SubRoutes.LastItem();
        }

        zeppelin.SubRouteId = finalSubRoute.SubRouteId;
        zeppelin.SecondaryColorScheme = finalSubRoute.SecondaryColorScheme;

        foundTotalTemplate.AddZepelinToRoute(zeppelin, finalSubRoute.SubRouteId);

        // Redraw only when the color scheme was replaced; each guard returns quietly when the
        // model or views are not ready yet.
        if (hasColorChanged)
        {
            if (Model == null)
                return;

            if (Model.ZeppelinViews == null)
                return;

            ZeppelinViewController z = GetZeppelinView(zeppelin);
            if (z == null)
                return;

            z.RedrawColor();
        }
    }

    /// <summary>
    /// An id of -1 means the zeppelin is on no route, and the call does nothing; an unknown id also
    /// returns without change.
    /// </summary>
    public static void DeleteZeppelinFromRoute(int id, Zeppelin zeppelin, bool checkRouteRemove = true)
    {
        if (id != -1)
        {
            ZeppelinRouteWithSubroutes route = Model.CurrentData.ZeppelinRoutes.Find(r => r.RouteId == id);
            
            if (route == null)
                return;

            route.RemoveZeppelin(zeppelin, zeppelin.SubRouteId);

            // A route is removed only when the caller allows it, it is a dummy and it has no
            // zeppelins left.
            if (checkRouteRemove && route.Dummy && route.IsEmpty())
                Model.CurrentData.ZeppelinRoutes.Remove(route);

        }
    }

    /// <summary>
    /// Finds the view by reference equality with its Zeppelin in a linear scan; returns null at
    /// once when there are no zeppelins.
    /// </summary>
    public static ZeppelinViewController GetZeppelinView(Zeppelin z)
    {
        
        if (Model.CurrentData.Zeppelins.Count == 0)
            return null;

        foreach (ZeppelinViewController zV in Model.ZeppelinViews)
        {
            if (zV.Zeppelin == z)
            {
                return zV;
            }
        }

        return null;
    }

    /// <summary>
    /// Hit-tests zeppelins at a map coordinate and returns the nearest one with its view, or null
    /// when none qualify.
    /// </summary>
    public static Pair<Zeppelin, ZeppelinViewController> GetZeppelin(Vector3Int coordinate, bool visualMouse = true, bool force = false)
    {
        if (Model.CurrentData.Zeppelins.Count == 0)
            return null;

        if (!force)
        {
            // State 2 hides zeppelins from picking unless force is set.
            if (Model.CurrentData.ShowZeppelinsState == 2)
                return null;
        }

        if (!IsOnMap(coordinate))
            return null;

        // Only cells whose Territories value is 0 can yield a zeppelin.
        if (Model.CurrentData.Territories[coordinate.x, coordinate.y] != 0)
            return null;

        int x = coordinate.x;
        int y = coordinate.y;
        int z = coordinate.z;

        if (!IsOnMap(x, y))
            return null;

        Pair<Zeppelin, ZeppelinViewController> nPair = new Pair<Zeppelin, ZeppelinViewController>();

        // Starts above any real squared distance so the first candidate always wins; later
        // candidates replace it only when strictly closer, so ties keep the earlier view.
        float minSqrDistance = int.MaxValue;
        bool hasFind = false;

        foreach (ZeppelinViewController zV in Model.ZeppelinViews)
        {
            // With visualMouse the candidate must share the depth and contain the point, and in
            // state 0 high zeppelins are skipped unless forced; without visualMouse every view is
            // a candidate and the nearest one overall is returned.
            if (visualMouse)
            {
                if (zV.Zeppelin.Coordinate.z != z)
                    continue;

                if (!zV.IsPointInZeppelin(coordinate))
                    continue;

                if (!force)
                {
                    if (Model.CurrentData.ShowZeppelinsState == 0 && visualMouse && zV.IsHigh())
                        continue;
                }
            }

            // The integer coordinate is converted to Vector3 and compared to the view's world
            // position, so the distance is in world units.
            float sqrMagnitude = (zV.transform.position - coordinate).sqrMagnitude;
            if (sqrMagnitude < minSqrDistance)
            {
                nPair.First = zV.Zeppelin;
                nPair.Second = zV;
                minSqrDistance = sqrMagnitude;

                hasFind = true;
            }
                


        }

        if (!hasFind)
            return null;

        return nPair;
    }

    /// <summary>
    /// Reads both arrays at the given layer z; z itself is not range-checked, only x and y.
    /// </summary>
    public static Pair<Building, BuildingViewController> GetBuilding(Vector3Int coordinate)
    {
        int x = coordinate.x;
        int y = coordinate.y;

        if (!IsOnMap(x, y))
            return null;

        int z = coordinate.z;

        Pair<Building, BuildingViewController> nPair = new Pair<Building, BuildingViewController>();
        nPair.First = Map.MapLayers[z].Buildings[x, y];
        nPair.Second = Map.MapLayers[z].BuildingsObjects[x, y];
        return nPair;
    }

    public static BuildingViewController GetBuildingObject(Vector3Int coordinate)
    {
        return GetBuildingObject(coordinate.x, coordinate.y);
    }

    /// <summary>
    /// Always reads the current layer, so callers needing another depth use GetBuilding instead.
    /// </summary>
    public static BuildingViewController GetBuildingObject(int x, int y)
    {
        if (!IsOnMap(x, y))
            return null;

        return Map.CurLayer.BuildingsObjects[x, y];
    }

    /// <summary>
    /// coordinate.z is not passed on, so the item is read from the current depth.
    /// </summary>
    public static ItemData GetFreeItem(Vector3Int coordinate)
    {
        return GetFreeItem(coordinate.x, coordinate.y);
    }

    public static ItemData GetFreeItem(int x, int y, int z = -1)
    {
        if (!IsOnMap(x, y, z))
            return null;

        // -1 selects the current depth, so Items is indexed at a real layer.
        if (z == -1)
            z = Model.CurrentData.CurDepth;

        return Map.MapLayers[z].Items[x, y];
    }

    /// <summary>
    /// Both bounds are exclusive at the top because Random(int,int) returns values in [from, to);
    /// depth is always the current one.
    /// </summary>
    public static Vector3Int GetRandomPointOnMap()
    {
        int x = Random(0, Map.CurLayer.Width);
        int y = Random(0, Map.CurLayer.Height);

        return new Vector3Int(x, y, Model.CurrentData.CurDepth);
    }

    /// <summary>
    /// Searches buildings, resource sources, terraformings, zeppelins and service buildings in that
    /// order and caches the result per key, including null for unknown keys, so later lookups skip
    /// the search.
    /// </summary>
    public static BuildingData GetCraftableObject(string key)
    {
        if (CraftableObjects.ContainsKey(key))
            return CraftableObjects[key];

        var performed = StaticData.Buildings.Find(i => i.Id == key);
        if (performed == null)
            performed = StaticData.ResourcesSources.Find(i => i.Id == key);

        if (performed == null)
            performed = StaticData.Terraformings.Find(i => i.Id == key);

        if (performed == null)
            performed = StaticData.Zeppelins.Find(i => i.Id == key);

        if (performed == null)
            performed = StaticData.ServiceBuildings.Find(i => i.Id == key);


        CraftableObjects.Add(key, performed);

        return performed;
    }

    /// <summary>
    /// Same search order as GetCraftableObject, but only the yes/no answer is cached.
    /// </summary>
    public static bool IsBuilding(string key)
    {
        if(IsBuildingCached.ContainsKey(key))
            return IsBuildingCached[key];

        var performed = StaticData.Buildings.Find(i => i.Id == key);
        if (performed == null)
            performed = StaticData.ResourcesSources.Find(i => i.Id == key);

        if (performed == null)
            performed = StaticData.Terraformings.Find(i => i.Id == key);

        if (performed == null)
            performed = StaticData.Zeppelins.Find(i => i.Id == key);

        if (performed == null)
            performed = StaticData.ServiceBuildings.Find(i => i.Id == key);

        IsBuildingCached.Add(key, performed != null);

        return performed != null;
    }

    /// <summary>
    /// Caches the found biome per key, and an unknown key is cached as null.
    /// </summary>
    public static CollectBiom GetCollectBiom(string key)
    {
        if (CollectBioms.ContainsKey(key))
            return CollectBioms[key];

        var performed = StaticData.CollectBioms.Find(i => i.Id == key);

        CollectBioms.Add(key, performed);

        return performed;
    }

    /// <summary>
    /// Loads a PNG or JPG from disk into a point-filtered, clamped sprite with a centered pivot and
    /// 64 pixels per unit; only successful loads are cached, so a missing file is checked again on
    /// the next call.
    /// </summary>
    public static Sprite LoadMiniMapSprite(string key, bool scenario = false, bool tutorial = false)
    {
        if (cachedMinimapSprites.ContainsKey(key))
            return cachedMinimapSprites[key];

        string path = string.Empty;

        // The checks run in order, so tutorial wins over scenario, and the temp folder is used
        // only when neither flag is set.
        if(!scenario && !tutorial)
            path = Program.GetTempPath() + "Minimaps/" + key;

        if (scenario)
            path =  Program.GetScenariosPath() + "Minimaps/" + key;

        if (tutorial)
            path = Program.GetTutorialsPath() + "Icons/" + key;

        if (File.Exists(path))
        {
            try
            {
                var bytes = File.ReadAllBytes(path);

                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image's real
                // size.
                Texture2D texture = new Texture2D(2, 2);
                texture.anisoLevel = 0;
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.LoadImage(bytes);

                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 64.0f);

                cachedMinimapSprites.Add(key, sprite);

                return sprite;
            }
            catch
            {
                // Any read or decode error yields null instead of an exception, and nothing is
                // cached.
                return null;
            }
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to the unlock list only when no craftable object has the key;
    /// GetCraftableObject's cache is filled either way.
    /// </summary>
    public static BuildingData GetResearch(string key)
    {
        var performed = GetCraftableObject(key);

        if (performed == null)
            performed = StaticData.Unlocks.Find(i => i.Id == key);

        return performed;
    }

    /// <summary>
    /// Sums buildings across all dock ids and returns true as soon as the sum passes one, e.g.
    /// counts 1 then 1 stop at the second id.
    /// </summary>
    public static bool IsMoreThaOneDockAvialable()
    {
        int count = 0;
        foreach (string id in ActiveComponent.Model.DockIds)
        {
            count += ActiveComponent.Model.CurrentData.BuildingsDict[id].Count;
            if (count > 1) return true;
        }

        return false;
    }

    public static BuildingUpgrade GetUpgrade(string key)
    {
        return Model.CurrentData.Upgrades.Find(i => i.Id == key);
    }

    /// <summary>
    /// Builds per-id key lists for qualities 0 to 2, e.g. id "A" maps to "A_0", "A_1", "A_2". Cats
    /// are added only when no item already uses the id; "" and "CAT" both map to "_0".."_2",
    /// matching the "CAT" id given to legendary cats.
    /// </summary>
    public static void InitItemKeyFromQuality()
    {
        foreach (ItemData item in StaticData.Items)
        {
            cachedItemKeysFromQuality.Add(item.Id, new List<string>());

            for (int CurQuality = 0; CurQuality < 3; ++CurQuality)
            {
                cachedItemKeysFromQuality[item.Id].Add(item.Id + "_" + CurQuality);
            }
        }

        foreach (CatData cat in StaticData.Cats)
        {
            if (!cachedItemKeysFromQuality.ContainsKey(cat.Id))
            {
                cachedItemKeysFromQuality.Add(cat.Id, new List<string>());

                for (int CurQuality = 0; CurQuality < 3; ++CurQuality)
                {
                    cachedItemKeysFromQuality[cat.Id].Add(cat.Id + "_" + CurQuality);
                }
            }
        }

        cachedItemKeysFromQuality.Add("", new List<string>());

        for (int CurQuality = 0; CurQuality < 3; ++CurQuality)
        {
            cachedItemKeysFromQuality[""].Add("_" + CurQuality);
        }


        cachedItemKeysFromQuality.Add("CAT", new List<string>());

        for (int CurQuality = 0; CurQuality < 3; ++CurQuality)
        {
            cachedItemKeysFromQuality["CAT"].Add("_" + CurQuality);
        }
    }

    /// <summary>
    /// Needs InitItemKeyFromQuality first; quality must be 0, 1 or 2 and the id must have been
    /// registered there, as no fallback is made.
    /// </summary>
    public static string ItemKeyFromQuality(string id, int quality)
    {

        return cachedItemKeysFromQuality[id][quality];
    }

    /// <summary>
    /// Stocks are never higher at the end; other non-transporters always are; transporters are
    /// higher only at even Angle values, e.g. 0 or 2 but not 1 or 3.
    /// </summary>
    public static bool EndMovementIsHigher(Building b)
    {
        if (b.IsStock())
        {
            return false;
        }

        if (!b.IsTransporter || b.Angle % 2 == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks x and y against the model's map width and height.
    /// </summary>
    public static bool IsOnMap(int x, int y, int z = -1)
    {
        if (z == -1)
            z = Model.CurrentData.CurDepth;

        return x >= 0 && x < Model.CurrentData.MapWidth && y >= 0 && y < Model.CurrentData.MapHeight;
    }

    public static void RemoveFreeItemFromMap(ItemData item, bool destroyView = true, bool toPlayerPocket = false)
    {
        // Negative coordinates mean the item is not on the map, so there is nothing to clear.
        if (item.Coord.x < 0 || item.Coord.y < 0)
            return;

        // Wraps z into the range 0..Depth-1 for values down to -Depth; with Depth 2, a z of -1
        // gives 1.
        item.Coordinate.z = (item.Coord.z + StaticData.Settings.Depth) % StaticData.Settings.Depth;
        item.PrevSaveValid = false;

        // Clears the cell and the per-id list entry; the view is only queued for removal, not
        // destroyed here.
        Map.MapLayers[item.Coord.z].Items[item.Coord.x, item.Coord.y] = null;

        if (Model.CurrentData.Items.ContainsKey(item.Id))
            Model.CurrentData.Items[item.Id].Remove(item);

        if (destroyView)
        {
            RemoveItemVisuals.Add(item);

            // A building on the freed cell with a pocket has its pocket contents moved after the
            // item leaves.
            Building building = Map.MapLayers[item.Coord.z].Buildings[item.Coord.x, item.Coord.y];
            if (building != null)
            {
                if (building.HasPocket())
                    building.MoveAllFromPockets();
            }

            // Marks a pocketed item with -1 coordinates; DestroyItemSceneView treats z -1 by
            // checking depth layers 0 and 1.
            if(toPlayerPocket)
                item.Coord = -Vector3Int.one;
        }
    }

    /// <summary>
    /// Uniform float in [from, to) from the shared generator, e.g. Random(2f, 4f) with NextDouble
    /// 0.5 gives 3.
    /// </summary>
    public static float Random(float from, float to)
    {
        return (float)Model.GlobalRandom.NextDouble() * (to - from) + from;
    }

    /// <summary>
    /// Result lies in [from, to); e.g. Random(0, 10) yields 0..9.
    /// </summary>
    public static int Random(int from, int to)
    {
        return (Model.GlobalRandom.Next() % (to - from)) + from;
    }

    /// <summary>
    /// Stale entries whose view is already gone are removed from the dictionary; live views are
    /// returned to the pool.
    /// </summary>
    static void CheckDeleteItemViewInDepth(int depth, ItemData item)
    {
        if (!Map.MapLayers[depth].ItemObjects.ContainsKey(item))
            return;

        if (Map.MapLayers[depth].ItemObjects[item] == null)
        {
            Map.MapLayers[depth].ItemObjects.Remove(item);
            return;
        }

        ReturnItemToPool(Map.MapLayers[depth].ItemObjects[item].gameObject);
    }

    public static void DestroyItemSceneView(ItemData item)
    {
        // z -1 marks an item held off-map, so both layers 0 and 1 are checked.
        if (item.Coord.z == -1)
        {
            CheckDeleteItemViewInDepth(0, item);
            CheckDeleteItemViewInDepth(1, item);
        }
        else
        {
            CheckDeleteItemViewInDepth(item.Coord.z, item);
        }
    }

    /// <summary>
    /// Puts an item into its map cell and creates its view; returns false when the coordinate is
    /// off the map or, outside save loading, when the cell is taken.
    /// </summary>
    public static bool PlaceFreeItemOnMap(ItemData item, bool loadingFromSave = false)
    {
        // Save loading writes the cell even if it is occupied and does not add the item to the
        // per-id lists.
        if (loadingFromSave)
        {
            if (IsOnMap(item.Coord.x, item.Coord.y, item.Coord.z))
            {
                Map.MapLayers[item.Coord.z].Items[item.Coord.x, item.Coord.y] = item;
                CreateItemView(item);

                return true;
            }
        }
        else
        {
            if (IsOnMap(item.Coord.x, item.Coord.y, item.Coord.z))
            {
                if (Map.MapLayers[item.Coord.z].Items[item.Coord.x, item.Coord.y] == null)
                {
                    // The per-id list is created on first use, so Items holds an entry only for
                    // ids that have been placed.
                    if (!Model.CurrentData.Items.ContainsKey(item.Id))
                        Model.CurrentData.Items.Add(item.Id, new List<ItemData>());

                    Model.CurrentData.Items[item.Id].Add(item);

                    Map.MapLayers[item.Coord.z].Items[item.Coord.x, item.Coord.y] = item;
                    CreateItemView(item);

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The item is removed from the map only when the pocket accepted it, and removal also queues
    /// its view for deletion.
    /// </summary>
    public static bool PutFreeItemToPocket(ItemData item)
    {
        if (item == null)
            return false;

        if (PutItemToPocket(item))
        {
            RemoveFreeItemFromMap(item, true, true);
            return true;
        }

        return false;
    }

    public static bool PutItemToPocket(ItemData item)
    {
        if (item == null)
            return false;

        // Cat data counts as pocketed without touching the pocket or firing events.
        if (item.IsCatData())
            return true;

        bool result = Model.CurrentData.PlayerPocket.Add(item);

        // While the tutorial is unfinished each pickup re-checks the current objective.
        if (!Model.CurrentData.TutorialDone)
            TryDoneObjective(Model.CurrentData.CurrentObjective);

        // Fires even when the pocket rejected the item; the return value carries the real outcome.
        Model.OnFreeItemCollected.Invoke(item.Id);

        return result;
    }

    /// <summary>
    /// Re-selecting the same brush returns early so brush connections and listeners are not reset.
    /// </summary>
    public static void SetBuildBrush(string type)
    {
        if (type == Model.CurrentBuildBrush)
            return;

        Controller.MapController.DropBrushConnections();

        Model.CurrentBuildBrush = type;

        Model.OnBuildBrushUpdated.Invoke(type);

        // An empty brush type means no tool is active, so all tool buttons are deselected.
        if (type.Length == 0)
            Controller.ToolsView.DropSelectionOfAllButtons();
    }

    public static bool IsAlwaysResearched(BuildingData r)
    {
        // A cost of zero means no research is needed.
        return r.ResearchCost == 0;
    }

    /// <summary>
    /// Progress exactly equal to the cost means finished; any other value leaves it open.
    /// </summary>
    public static bool IsAvailableForResearch(BuildingData r)
    {
        return !IsAlwaysResearched(r) && r.CurResearchProgress != r.ResearchCost;
    }

    /// <summary>
    /// Weights each visible, unlocked legendary cat by repeating it Freq times, so Freq 3 is three
    /// times as likely as Freq 1; returns null when no cat qualifies.
    /// </summary>
    public static CatData GetRandomLegendaryCat(bool ignoreObjectiveUnlock = false)
    {
        List<CatData> cats = new List<CatData>();

        foreach (CatData cat in StaticData.LegendaryCats)
        {
            if (cat.Hidden)
                continue;

            if (!ignoreObjectiveUnlock)
            {
                if (!IsCatCanSpawn(cat))
                    continue;
            }

            for (int i = 0; i < cat.Freq; ++i)
            {
                cats.Add(cat);
            }
        }

        if (cats.Count == 0)
            return null;

        // Upsale cats keep a copy of their wanted items and money in the upsale fields of the
        // returned clone.
        CatData result = Clone(cats.GetRandomItem());
        if(result.Upsale)
        {
            result.UpsaleDesiredItems = Clone(result.DesiredItems);
            result.UpsaleMoney = result.Money;
        }

        // Every legendary cat gets the shared id "CAT", which InitItemKeyFromQuality registers.
        result.Id = "CAT";

        return result;
    }

    /// <summary>
    /// Splits the unlock objective on '_' and caches the parts per string. "RESEARCH_A_B" joins
    /// back to "A_B" and needs that research fully paid; "UNLOCK_..." needs the progress point
    /// finished and unlocked; any other string must be in the done objectives.
    /// </summary>
    public static bool IsCatCanSpawn(CatData cat)
    {
        string[] split;
        if (!CatSplits.ContainsKey(cat.UnlockObjective))
        {
            split = cat.UnlockObjective.Split('_');
            CatSplits.Add(cat.UnlockObjective, split);
        }
        else
        {
            split = CatSplits[cat.UnlockObjective];
        }

        if(split[0] == "RESEARCH")
        {
            string _str = split[1];
            for (int i = 2; i < split.Length; ++i)
                _str += "_" + split[i];

            BuildingData research = Model.CurrentData.Researches.Find(r => r.Id == _str);

            return research.CurResearchProgress >= research.ResearchCost;
        }

        if(split[0] == "UNLOCK")
        {
            string _str = split[1];
            for (int i = 2; i < split.Length; ++i)
                _str += "_" + split[i];

            GlobalProgressionPoint research = Model.CurrentData.GlobalProgress.Find(r => r.Id == _str);

            return research.IsFinished() && research.IsUnlocked();
        }

        return Model.CurrentData.DoneObjectives.Contains(cat.UnlockObjective);
    }

    /// <summary>
    /// Collects every cat passing the filters, weighted by Freq, and returns a re-initialized clone
    /// of one picked at random, or null when none pass.
    /// </summary>
    public static CatData GetRandomBaseCat(bool anyCat, bool requredMassCat, string requredCatType = "", string requestBaseItemType = "", bool ignoreHoldiay = false, bool upsale = false, bool ignoreObjectiveUnlock = false)
    {
        List<CatData> cats = new List<CatData>();
    
        IsNight();

        foreach (CatData cat in StaticData.Cats)
        {
            if (cat == null)
                continue;

            if (cat.Hidden)
                continue;

            // Upsale draws need cats flagged Upsale and normal draws need NotUpsale, so a cat with
            // both flags can appear in either.
            if (!cat.Upsale && upsale)
                continue;

            if(!cat.NotUpsale && !upsale)
                continue;

            // A required type matches either the cat's base id or its base type.
            if (!string.IsNullOrEmpty(requredCatType) && cat.BaseCat.Id != requredCatType && cat.BaseCat.BaseCatType != requredCatType)
                continue;

            // Tutorials and scenarios also require the base type and every wanted item to be on
            // the allowed lists.
            if (Model.IsTutorial || Model.IsScenario)
            {
                if (!Model.CurrentData.AllowedCatsInScenario.Contains(cat.BaseCat.BaseCatType))
                    continue;

                bool skip = false;
                foreach (KeyValuePair<string, int> pair in cat.DesiredItems)
                {
                    if (!Model.CurrentData.AllowedItemsInScenario.Contains(pair.Key))
                    {
                        skip = true;
                        break;
                    }
                }

                if (skip)
                    continue;
            }

            // When holidays are active only holiday cats pass, otherwise only non-holiday cats,
            // unless ignoreHoldiay is set.
            if (!ignoreHoldiay)
            {
                if (Model.CurrentData.HolidaysTime > 0 && !cat.Holiday)
                    continue;

                if (Model.CurrentData.HolidaysTime <= 0 && !cat.NotHoliday)
                    continue;
            }

            bool mark = false;

            // The mass-buyer check applies only when a type is required and anyCat is false; a cat
            // can also match through its PossibleCatTypes.
            if (requredCatType.IsEmpty())
            {
                mark = true;
            }
            else if(!anyCat && requredMassCat != cat.MassBuyer)
            {
                mark = false;
            }
            else if (cat.BaseCat.BaseCatType == requredCatType)
            {
                mark = true;
            }
            else
            {
                foreach (string v in cat.PossibleCatTypes)
                {
                    if (v == requredCatType)
                    {
                        mark = true;
                        break;
                    }
                }
            }

            if (mark)
            {
                // A requested base item must be among the cat's wanted items.
                if (!requestBaseItemType.IsEmpty())
                {
                    bool find = false;

                    foreach (var p in cat.DesiredItems)
                    {
                        if (p.Key == requestBaseItemType)
                        {
                            find = true;
                            break;
                        }
                    }

                    if (!find)
                        continue;
                }

                if (!cat.UnlockObjective.IsEmpty() && !ignoreObjectiveUnlock)
                {
                    mark = IsCatCanSpawn(cat);
                }
                

                if(mark)
                {
                    for (int i = 0; i < cat.Freq; ++i)
                    {
                        cats.Add(cat);
                    }
                }
            }
        }

        if (cats.Count == 0)
            return null;

        // Every list entry has equal chance, so a cat's odds equal its Freq over the total; e.g.
        // Freq 1 and 3 give 25% and 75%.
        CatData result = Clone(cats[Model.GlobalRandom.Next() % cats.Count]);
        result.ReInit();

        return result;
    }

    /// <summary>
    /// Returns (upgraded, new id or catId, points). An upgrade is tried first; if it happens, the
    /// downgrade block is skipped. Otherwise, with canBeDowngraded, the given cat's requests may be
    /// stepped down tier by tier in place.
    /// </summary>
    static Triple<bool, string, bool> DowngradeOrUpgradeCat(string catId, CatData cat = null, bool canBeUpgraded = true, bool canBeDowngraded = false)
    {
        Triple<bool, string, bool> result = new Triple<bool, string, bool>(false, string.Empty, false);
        result.First = false;

        result.Third = false;
        result.Second = catId;

        BaseCatData baseData = StaticData.BaseCatTypes.Find((BaseCatData c) => { return c.Id == catId; });
        bool _canBeUpgraded = canBeUpgraded;

        // Upgrading needs the cat type's top tier to be available.
        if(!Model.CurrentData.CatTierAvialabale[catId][baseData.GetTiersCount() - 1])
            _canBeUpgraded = false;

        // Upgrade block
        if (_canBeUpgraded && Random(0f, 1f) < Model.CurrentData.ChanceToUpgradeCat[catId])
        {
            result.First = true;

            List<string> types = GetBaseCatData(catId).GetTiers();
            string value = types[types.Count - 1];
            // The last tier holds comma-separated options of the form name or name.count; options
            // whose name is not an observed key are dropped, and i is decremented so the shifted
            // entry is not skipped.
            List<string> tiersOptions = new List<string>(value.Split(','));
            for(int i = 0; i < tiersOptions.Count; ++i)
            {
                if (!Model.CurrentData.ObservedCatsAndRequestsByTier.ContainsKey(tiersOptions[i].Split('.')[0]))
                {
                    tiersOptions.RemoveAt(i);
                    --i;
                }
            }

            if (tiersOptions.Count == 0)
            {
                result.First = false;
                return result;
            }

            // A count repeats the option, e.g. "A.2,B" becomes [A, A, B], so A is drawn two times
            // in three.
            var options = new List<string>();
            foreach (var option in tiersOptions)
            {
                var split = option.Split('.');

                if(split.Length == 1)
                {
                    options.Add(split[0]);
                }
                else
                {
                    int count = int.Parse(split[1]);
                    for (int i = 0; i < count; ++i)
                        options.Add(split[0]);
                }
            }

            string tier = options.GetRandomItem();

            // Drawing "POINTS" sets Third and leaves Second as catId; any other option becomes the
            // new id.
            result.Third = tier == "POINTS";
            if(!result.Third)
                result.Second = tier;

            return result;
        }

        // Downgrade block
        if (canBeDowngraded)
        {
            BaseCatData data = GetBaseCatData(catId);
            List<string> desiredItems = cat.DesiredItems.Keys.ToList();
            // The current tier is taken from the first wanted item; tier 0 cannot go lower.
            int tier = data.GetTier(desiredItems[0]);

            if (tier == 0)
                return result;

            while(tier > 0)
            {
                if (!Model.CurrentData.CatTierAvialabale[catId][tier - 1])
                    return result;

                float rand = Random(0f, 1f);
                // Chance to step down is 75% of the chance not to add a tier; e.g. an add-tier
                // chance of 0.2 gives (1 - 0.2) * 0.75 = 0.6.
                float chanceToDowngrade = (1f - Model.CurrentData.ChanceToAddTierForCat[catId][tier]) * 0.75f;
                if (rand < chanceToDowngrade)
                {
                    tier--;
                    // Picks a random item type from the new tier's comma list in the ';'-separated
                    // Tiers string and draws a cat of this type wanting it, ignoring holidays.
                    string type = data.Tiers.Split(';')[tier].Split(',').ToList().GetRandomItem();

                    CatData downgradedCat = GetRandomBaseCat(false, false, catId, type, true, false, false);
                    // The found cat's requests, money and friend values replace the given cat's,
                    // and the loop may step down again.
                    if (downgradedCat != null)
                    {
                        cat.ItemsCategory = downgradedCat.ItemsCategory;
                        cat.DesiredItems = downgradedCat.DesiredItems;
                        cat.Money = downgradedCat.Money;
                        cat.AddFriend = downgradedCat.AddFriend;
                        cat.DeleteFriend = downgradedCat.DeleteFriend;
    
                    }
                    else
                    {
                        // With no suitable cat, the friend gain is halved and the loss doubled,
                        // and stepping stops.
                        cat.AddFriend /= 2f;
                        cat.DeleteFriend *= 2f;

                        break;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// A negative value means hype is not yet computed, so CalcHype runs once and later calls reuse
    /// the stored value.
    /// </summary>
    public static float GetCurHype()
    {
        if (CurrentTickHype < 0f)
            CalcHype();

        return CurrentTickHype;
    }
}
