/*
 * Shows two toggles that edit the unload-until-empty and load-until-full flags of one dock point
 * in a subroute. SetData must run before either toggle fires, because the handlers index the
 * stored route, subroute and point id. Each change is also copied to every zeppelin currently
 * flying that route and subroute. The Dummy flag on both the subroute and its parent route is
 * cleared only when the stored flag actually changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DockSettingsInSubRoute : ActiveComponent
{
	[SceneBind("Unload", true)]
	public Toggle Unload;

	[SceneBind("Load", true)]
	public Toggle Load;

	private ZeppelinRouteWithSubroutes route;

	private int id;

	private ZeppelinRoute curSubRoute;

	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, base.transform);
		Unload.onValueChanged.AddListener(UnloadChanged);
		Load.onValueChanged.AddListener(LoadChanged);
	}

	private void UnloadChanged(bool value)
	{
		foreach (Zeppelin zeppelin in Model.CurrentData.Zeppelins)
		{
			// The Path.Count > id check skips zeppelins whose copy of the path is too short to
			// have this point, so indexing cannot go out of range.
			if (zeppelin.RouteId == route.RouteId && zeppelin.SubRouteId == curSubRoute.SubRouteId && zeppelin.Route.Path.Count > id && zeppelin.Route.Path[id].UnloadUntilEmpty != value)
			{
				zeppelin.Route.Path[id].UnloadUntilEmpty = value;
			}
		}
		if (curSubRoute.Path[id].UnloadUntilEmpty != value)
		{
			curSubRoute.Dummy = false;
			route.Dummy = false;
			curSubRoute.Path[id].UnloadUntilEmpty = value;
		}
	}

	private void LoadChanged(bool value)
	{
		foreach (Zeppelin zeppelin in Model.CurrentData.Zeppelins)
		{
			if (zeppelin.Route.Path.Count > id && zeppelin.RouteId == route.RouteId && zeppelin.SubRouteId == curSubRoute.SubRouteId)
			{
				zeppelin.Route.Path[id].LoadUntilFull = value;
			}
		}
		if (curSubRoute.Path[id].LoadUntilFull != value)
		{
			curSubRoute.Dummy = false;
			route.Dummy = false;
			curSubRoute.Path[id].LoadUntilFull = value;
		}
	}

	public void SetData(ZeppelinDockPoint d, ZeppelinRouteWithSubroutes route, ZeppelinRoute subRoute, int pointId)
	{
		this.route = route;
		curSubRoute = subRoute;
		id = pointId;
		// Setting isOn raises onValueChanged, so route, subroute and id are assigned first; the
		// value equals the stored flag, so Dummy stays untouched.
		Unload.isOn = d.UnloadUntilEmpty;
		Load.isOn = d.LoadUntilFull;
		// The "as Dock" cast yields null for any other building, so the point's coord is expected
		// to hold a Dock.
		Dock dock = Logic.GetBuildingClamp(d.Coord) as Dock;
		Unload.gameObject.SetActive(!dock.UnloadDisabled);
		Load.gameObject.SetActive(!dock.LoadDisabled);
	}
}
