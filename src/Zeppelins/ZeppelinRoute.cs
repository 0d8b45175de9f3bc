/*
 * Models a zeppelin route as a parent route that holds numbered subroutes. Each subroute keeps its
 * own list of dock points and a per-type record of the zeppelins assigned to it. Edits to the dock
 * list (add, remove, swap, change) go through ZeppelinRouteWithSubroutes. It applies the same edit
 * to every subroute's Path, then repeats it on each zeppelin in the current model data whose
 * RouteId matches, passing false as the last argument. Moved or removed docks are matched by
 * coordinate in each subroute.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class ZeppelinRouteWithSubroutes
{
    // for buildings in dock choice menu
    public bool Dummy; 
    public int RouteId;
    public string RouteName = string.Empty;
    public int ColorScheme;
    public int SubRoutesId = 0;
    public List<ZeppelinRoute> SubRoutes = new List<ZeppelinRoute>();

    /// <summary>
    /// Returns the smallest positive MaxPath among the zeppelin types on any subroute. The result
    /// is int.MaxValue when no subroute has a limited type, or when no subroute has any zeppelins.
    /// </summary>
    public int GetMinDocksOnRoute()
    {
        int min = int.MaxValue;
        foreach (var subr in SubRoutes)
        {
            int cur = subr.GetMinDocksOnRoute();
            if (cur != int.MaxValue)
            {
                min = Mathf.Min(min, cur);
            }
        }
        return min;
    }

    public void ClearRoute()
    {
        foreach (var zepl in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            if (zepl.RouteId == RouteId)
            {
                zepl.ClearRoute();
            }
        }
    }

    public ZeppelinRouteWithSubroutes()
    {
    }

    /// <summary>
    /// Takes the next route id from the model data and advances that counter, so routes built this
    /// way get distinct ids. The first subroute is built with defEmpty true, so its copied points
    /// start with both load and unload flags cleared.
    /// </summary>
    public ZeppelinRouteWithSubroutes(List<ZeppelinDockPoint> path, Zeppelin z)
    {
        RouteId = ActiveComponent.Model.CurrentData.RouteId;
        ActiveComponent.Model.CurrentData.RouteId++;
        RouteName = Localization.TextResources.GetString("ROUTE", true) + ": " + RouteId;
        SubRoutes.Clear();
        AddSubRoute(path, z, true);
        ColorScheme = z.ColorScheme;
    }

    public void MaybeDockIsMoved(Vector3Int from, Vector3Int to)
    {
        foreach (var route in SubRoutes)
        {
            route.MaybeDockIsMoved(from, to);
        }
    }

    /// <summary>
    /// Subroute 0 gets Dummy false and every later one gets Dummy true. For example, the
    /// constructor creates id 0 (not Dummy), and a second call then creates id 1 (Dummy).
    /// </summary>
    public void AddSubRoute(List<ZeppelinDockPoint> path, Zeppelin z, bool defEmpty = false)
    {
        var route = new ZeppelinRoute(path, RouteId, SubRoutesId, defEmpty);
        route.SecondaryColorScheme = z.SecondaryColorScheme;
        route.Dummy = SubRoutesId != 0;
        SubRoutes.Add(route);
        SubRoutesId++;
    }

    /// <summary>
    /// With no subroutes, this creates one with an empty path. Otherwise it copies subroute 0's
    /// path with the flags cleared. Unlike AddSubRoute, Dummy stays false and no secondary color is
    /// copied, so the default of 5 remains.
    /// </summary>
    public void AddEmptySubRoute()
    {
        if (SubRoutes.Count == 0)
        {
            ZeppelinRoute route = new ZeppelinRoute(RouteId, SubRoutesId);
            SubRoutes.Add(route);
            route.Dummy = false;
            SubRoutesId++;
        }
        else
        {
            var route = new ZeppelinRoute(SubRoutes[0].Path, RouteId, SubRoutesId, true);
            route.Dummy = false;
            SubRoutes.Add(route);
            SubRoutesId++;
        }
    }

    /// <summary>
    /// Clears Dummy, then pushes the color to every zeppelin on this RouteId and redraws those that
    /// have a view.
    /// </summary>
    public void SetMainColorScheme(int colorId)
    {
        Dummy = false;
        ColorScheme = colorId;
        foreach (var zepl in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            if (zepl.RouteId == RouteId)
            {
                zepl.ColorScheme = ColorScheme;
                var view = Logic.GetZeppelinView(zepl);
                if (view != null) 
                {
                    view.RedrawColor();
                }
            }
        }
    }

    /// <summary>
    /// Only subroute 0 is searched, so SubRoutes must hold at least one entry.
    /// </summary>
    public bool DockHasInPath(Building dock)
    {
        // first route contains everything:)
        foreach (var dp in SubRoutes[0].Path)
        {
            if (dock.Coordinate == dp.Coord)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Considers every dock of each id in DockIds at the given depth (z) whose territory cell is 0.
    /// The first such dock not yet in the path is appended at once. If every candidate is already
    /// in the path, a random one of them is appended again. If there is no candidate, nothing is
    /// added.
    /// </summary>
    public void AddDock(int depth = 0)
    {
        List<Vector3Int> dockCoords = new List<Vector3Int>();
        foreach (var id in ActiveComponent.Model.DockIds)
        {
            foreach (var b in ActiveComponent.Model.CurrentData.BuildingsDict[id])
            {
                if (ActiveComponent.Model.CurrentData.Territories[b.Coordinate.x, b.Coordinate.y] != 0 || b.Coordinate.z != depth)
                    continue;
                if (!DockHasInPath(b))
                {
                    AddDock(b.Coordinate);
                    return;
                }
                dockCoords.Add(b.Coordinate);
            }
        }
        if (dockCoords.Count == 0)
        {
            return;
        }
        AddDock(dockCoords.GetRandomItem());
    }

    public void TryToRemoveDock(Dock d)
    {
        foreach (var route in SubRoutes)
        {
            route.TryToRemoveDock(d);
        }
    }

    /// <summary>
    /// Appends the coordinate to every subroute and every matching zeppelin. This keeps all paths
    /// the same length, which the index-based edits below rely on.
    /// </summary>
    public void AddDock(Vector3Int c)
    {
        foreach (var route in SubRoutes)
        {
            route.Path.Add(new ZeppelinDockPoint(c));
        }
        foreach (var zepl in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            if (zepl.RouteId == RouteId)
            {
                zepl.AddDock(c, false);
            }
        }
        Dummy = false;
    }

    public bool IsEmpty()
    {
        foreach (var route in SubRoutes)
        {
            if (!route.IsEmpty())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Only the first subroute whose SubRouteId matches receives the zeppelin. If none matches, the
    /// call does nothing.
    /// </summary>
    public void AddZepelinToRoute(Zeppelin z, int subRouteId = 0)
    {
        foreach (var route in SubRoutes)
        {
            if (route.SubRouteId == subRouteId)
            {
                route.AddZepelin(z);
                return;
            }
        }
    }

    public void RemoveZeppelin(Zeppelin z, int subRouteId = 0)
    {
        foreach (var route in SubRoutes)
        {
            if (route.SubRouteId == subRouteId)
            {
                route.RemoveZeppelin(z);
                return;
            }
        }
    }

    /// <summary>
    /// The same index is removed from every subroute. For example, id 1 on [A,B,C] leaves [A,C]. An
    /// index outside any path throws.
    /// </summary>
    public void RemoveDockInPath(int id)
    {
        foreach (var route in SubRoutes)
        {
            route.Path.RemoveAt(id);
        }
        foreach (var zepl in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            if (zepl.RouteId == RouteId)
            {
                zepl.RemoveDockInPath(id, false);
            }
        }
        Dummy = false;
    }

    /// <summary>
    /// For example, curId 0 and neigh 1 turn [A,B,C] into [B,A,C] in each subroute.
    /// </summary>
    public void SwapWithNeigh(int curId, int neigh)
    {
        foreach (var route in SubRoutes)
        {
            ZeppelinDockPoint t = route.Path[curId];
            route.Path[curId] = route.Path[neigh];
            route.Path[neigh] = t;
        }

        foreach (var zepl in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            if (zepl.RouteId == RouteId)
            {
                zepl.SwapWithNeigh(curId, neigh, false);
            }
        }
        Dummy = false;
    }

    /// <summary>
    /// Changes the coordinate on the existing point object, so that point's load/unload flags are
    /// kept.
    /// </summary>
    public void ChangeDockInPath(int changePathId, Vector3Int coord)
    {
        foreach (var route in SubRoutes)
        {
            route.Path[changePathId].Coord = coord;
        }

        foreach (var zepl in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            if (zepl.RouteId == RouteId)
            {
                zepl.ChangeDockInPath(changePathId, coord, false);
            }
        }
        Dummy = false;
    }
}

/// <summary>
/// One version of a route: its dock path, the zeppelins assigned to it by type, and its secondary
/// color.
/// </summary>
public class ZeppelinRoute
{
    public int RouteId;
    public int SubRouteId;
    // only for buildings in dock choice menu
    public bool Dummy;
    public List<ZeppelinDockPoint> Path = new List<ZeppelinDockPoint>();
    // instance id
    public Dictionary<string, List<int>> ZeppelinsOnRoute = new Dictionary<string, List<int>>();
    public string SubRouteName = string.Empty;
    /// <summary>
    /// Keeps this default of 5 unless AddSubRoute or SetSecondaryColorScheme overwrites it.
    /// </summary>
    public int SecondaryColorScheme = 5;

    public ZeppelinRoute()
    {
    }

    /// <summary>
    /// Every point at the old coordinate is moved, including repeated visits to the same dock.
    /// </summary>
    public void MaybeDockIsMoved(Vector3Int from, Vector3Int to)
    {
        foreach (var dock in Path)
        {
            if (dock.Coord == from)
            {
                dock.Coord = to;
            }
        }
    }

    /// <summary>
    /// Types with no instances are skipped, and a MaxPath of 0 or less counts as unlimited.
    /// </summary>
    public int GetMinDocksOnRoute()
    {
        int min = int.MaxValue;
        foreach (var zAndC in ZeppelinsOnRoute)
        {
            if (zAndC.Value.Count == 0)
            {
                continue;
            }
            ZeppelinData data = ActiveComponent.StaticData.Zeppelins.Find(z => z.Id == zAndC.Key);
            if (data.MaxPath > 0)
            {
                min = Mathf.Min(min, data.MaxPath);
            }
        }
        return min;
    }

    /// <summary>
    /// Decrementing i after RemoveAt re-checks the slot that the next element shifted into. For
    /// example, [D,D,X] checks index 0 twice and ends as [X].
    /// </summary>
    public void TryToRemoveDock(Dock d)
    {
        for (int i = 0; i < Path.Count; ++i)
        {
            if (Path[i].Coord == d.Coordinate)
            {
                Path.RemoveAt(i);
                --i;
            }
        }
    }

    public bool IsEmpty()
    {
        foreach (var zAndC in ZeppelinsOnRoute)
        {
            if (zAndC.Value.Count > 0)
            {
                return false;
            }
        }
        return true;
    }

    public void SetSecondaryColorScheme(int colorId)
    {
        SecondaryColorScheme = colorId;
        foreach (var zepl in ActiveComponent.Model.CurrentData.Zeppelins)
        {
            if (zepl.RouteId == RouteId && zepl.SubRouteId == SubRouteId)
            {
                zepl.SecondaryColorScheme = SecondaryColorScheme;
                var view = Logic.GetZeppelinView(zepl);
                if (view != null) 
                {
                    view.RedrawColor();
                }
            }
        }
    }

    public void RemoveDockInPath(int id)
    {
        Path.RemoveAt(id);
    }

    /// <summary>
    /// The list is keyed by type id (z.Data.Id) and holds instance ids (z.Id), with no duplicate
    /// check. After each add, all instances are counted across types. Once the total reaches 20 or
    /// more, the achievement unlock is called again on every later add.
    /// </summary>
    public void AddZepelin(Zeppelin z)
    {
        if (!ZeppelinsOnRoute.ContainsKey(z.Data.Id))
        {
            ZeppelinsOnRoute.Add(z.Data.Id, new List<int>());
        }
        ZeppelinsOnRoute[z.Data.Id].Add(z.Id);

        int totalCount = 0;
        foreach (var zAndTypes in ZeppelinsOnRoute)
        {
            totalCount += zAndTypes.Value.Count;
        }
        if (totalCount >= 20)
        {
            Logic.UnlockAchievement("MASS_ROUTE_ACH", false);
        }
    }

    /// <summary>
    /// Removes only the first matching instance id. An emptied list stays in the dictionary, and
    /// IsEmpty and GetMinDocksOnRoute treat it as having no zeppelins.
    /// </summary>
    public void RemoveZeppelin(Zeppelin z)
    {
        if (!ZeppelinsOnRoute.ContainsKey(z.Data.Id))
        {
            return;
        }
        ZeppelinsOnRoute[z.Data.Id].Remove(z.Id);
    }

    public void RemoveZeppelinById(string type, int id)
    {
        if (!ZeppelinsOnRoute.ContainsKey(type))
        {
            return;
        }
        ZeppelinsOnRoute[type].Remove(id);
    }

    // creates route without dock path
    public ZeppelinRoute(int routeId, int subRouteId)
    {
        RouteId = routeId;
        SubRouteId = subRouteId;
        SubRouteName = "v" + subRouteId;
    }

    /// <summary>
    /// Each incoming point goes through Logic.Clone before it is added. When defEmpty is set, the
    /// flags are cleared on the points held in this route's Path.
    /// </summary>
    public ZeppelinRoute(List<ZeppelinDockPoint> path, int routeId, int subRouteId, bool defEmpty = false)
    {
        Path.Clear();
        RouteId = routeId;
        SubRouteId = subRouteId;
        SubRouteName = "v" + subRouteId;
        foreach (var dp in path)
        {
            Path.Add(Logic.Clone(dp));
        }
        if (defEmpty)
        {
            foreach (var dp in Path)
            {
                dp.LoadUntilFull = false;
                dp.UnloadUntilEmpty = false;
            }
        }
    }
}

/// <summary>
/// A stop on a route: the dock coordinate plus flags for whether to wait until fully loaded or
/// fully unloaded there.
/// </summary>
public class ZeppelinDockPoint
{
    public Vector3Int Coord = Vector3Int.zero;
    public bool UnloadUntilEmpty = false;
    public bool LoadUntilFull = false;

    public ZeppelinDockPoint(Vector3Int c)
    {
        Coord = c;
    }
}
