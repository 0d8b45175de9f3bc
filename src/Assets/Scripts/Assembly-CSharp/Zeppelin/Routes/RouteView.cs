/*
 * Draws one row of the routes list and handles its edits: the docks of the route's first subroute,
 * its name, its colour scheme, duplicate, delete, move up or down, add dock, add subroute, and
 * showing or hiding its secondary routes. OnInit binds scene objects and wires every button once.
 * SetData fills the row for a route and its index in Model.CurrentData.ZeppelinRoutes. Most edits
 * change the model and then call RoutesController.ForceRedraw to rebuild every row. Reordering
 * also swaps the SecondaryRoutesVisible state with the neighbouring row, so the expanded state
 * moves with the route.
 */
using System;
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RouteView : ActiveComponent
{
	[SceneBind("Docks/Viewport/Content/DockPrototype", true)]
	public RouteDockView DockPrototype;

	[SceneBind("Docks/Viewport/Content/AddDocksContainer", true)]
	public RectTransform AddDockRoot;

	[SceneBind("Docks/Viewport/Content/AddDocksContainer/AddDock/AddDock", true)]
	public Button AddDockBtn;

	[SceneBind("Docks/Viewport/Content/AddDocksContainer/AddUDock/AddUDock", true)]
	public Button AddUDock;

	[SceneBind("Docks/Viewport/Content", true)]
	public RectTransform Content;

	[SceneBind("Docks", true)]
	public ScrollRect DocksScrollRect;

	[SceneBind("Docks/Viewport/Content", true)]
	public HorizontalLayoutGroup ContentGroup;

	[SceneBind("Colors/ColorPrototype", true)]
	public RectTransform ColorPrototype;

	[SceneBind("RouteNameField", true)]
	public TMP_InputField RouteNameField;

	[SceneBind("ShowHideSecondaryRoutes", true)]
	public Button ShowHideSecondaryRoutesBtn;

	[SceneBind("Buttons/AddSubRoute", true)]
	public Button AddSubRouteBtn;

	[SceneBind("Buttons/Duplicate", true)]
	public Button Duplicate;

	[SceneBind("Buttons/Delete", true)]
	public Button Delete;

	[SceneBind("Down", true)]
	public Button Down;

	[SceneBind("Up", true)]
	public Button Up;

	[SceneBind("ShowHideSecondaryRoutes/ArrowImg", true)]
	public Transform ArrowImg;

	/// <summary>
	/// Pool of dock views; entry 0 is DockPrototype itself. SetData clones more when a path is
	/// longer than the pool and hides surplus views instead of destroying them.
	/// </summary>
	private List<RouteDockView> docks = new List<RouteDockView>();

	/// <summary>
	/// One swatch per entry in the semicolon-separated ZeppelinColors setting; a swatch's index is
	/// the scheme id passed to SetMainColorScheme and read back from CurRoute.ColorScheme.
	/// </summary>
	private List<GameObject> Colors = new List<GameObject>();

	/// <summary>
	/// Index of CurRoute in Model.CurrentData.ZeppelinRoutes and in RoutesController.Routes,
	/// assigned by SetData; -1 until a non-null route is set.
	/// </summary>
	private int IdInList = -1;

	public bool SecondaryRoutesVisible;

	public ZeppelinRouteWithSubroutes CurRoute;

	public void MoveRouteUp()
	{
		Sound.Play("DEFAULT_SOUND");
		bool secondaryRoutesVisible = SecondaryRoutesVisible;
		// The Up button is shown only when the index is above 0, so IdInList - 1 is valid; the
		// expanded flags of this row and the row above are swapped alongside the model entries.
		Controller.ResearchView.RoutesController.Routes[IdInList].SecondaryRoutesVisible = Controller.ResearchView.RoutesController.Routes[IdInList - 1].SecondaryRoutesVisible;
		Controller.ResearchView.RoutesController.Routes[IdInList - 1].SecondaryRoutesVisible = secondaryRoutesVisible;
		// The arrow's y scale is -1 while secondary routes are shown and 1 while hidden.
		Controller.ResearchView.RoutesController.Routes[IdInList - 1].ArrowImg.localScale = new Vector3(1f, (!Controller.ResearchView.RoutesController.Routes[IdInList - 1].SecondaryRoutesVisible) ? 1 : (-1), 1f);
		Controller.ResearchView.RoutesController.Routes[IdInList].ArrowImg.localScale = new Vector3(1f, (!Controller.ResearchView.RoutesController.Routes[IdInList].SecondaryRoutesVisible) ? 1 : (-1), 1f);
		// CurRoute is written into the upper slot because it is the route currently held at
		// IdInList.
		Model.CurrentData.ZeppelinRoutes[IdInList] = Model.CurrentData.ZeppelinRoutes[IdInList - 1];
		Model.CurrentData.ZeppelinRoutes[IdInList - 1] = CurRoute;
		Controller.ResearchView.RoutesController.ForceRedraw();
	}

	public void MoveRouteDown()
	{
		Sound.Play("DEFAULT_SOUND");
		bool secondaryRoutesVisible = SecondaryRoutesVisible;
		// The Down button is shown only when the index is below the last entry, so IdInList + 1 is
		// valid.
		Controller.ResearchView.RoutesController.Routes[IdInList].SecondaryRoutesVisible = Controller.ResearchView.RoutesController.Routes[IdInList + 1].SecondaryRoutesVisible;
		Controller.ResearchView.RoutesController.Routes[IdInList + 1].SecondaryRoutesVisible = secondaryRoutesVisible;
		Controller.ResearchView.RoutesController.Routes[IdInList + 1].ArrowImg.localScale = new Vector3(1f, (!Controller.ResearchView.RoutesController.Routes[IdInList + 1].SecondaryRoutesVisible) ? 1 : (-1), 1f);
		Controller.ResearchView.RoutesController.Routes[IdInList].ArrowImg.localScale = new Vector3(1f, (!Controller.ResearchView.RoutesController.Routes[IdInList].SecondaryRoutesVisible) ? 1 : (-1), 1f);
		Model.CurrentData.ZeppelinRoutes[IdInList] = Model.CurrentData.ZeppelinRoutes[IdInList + 1];
		Model.CurrentData.ZeppelinRoutes[IdInList + 1] = CurRoute;
		Controller.ResearchView.RoutesController.ForceRedraw();
	}

	private void DeleteRoute()
	{
		Sound.Play("WINDOW_OPEN_SOUND");
		// Nothing is removed here; the row and route are stored on the controller, and a
		// confirmation dialog acts on them.
		Controller.ResearchView.RoutesController.DeleteRouteView = this;
		Controller.ResearchView.RoutesController.DeleteRoute = CurRoute;
		Controller.ResearchView.RoutesController.DeleteConfirmation.gameObject.SetActive(true);
		Controller.Tooltip.Disable();
	}

	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, base.transform);
		DockPrototype.Init();
		// The prototype is also the first pooled dock view, so a one-dock route needs no clone.
		docks.Add(DockPrototype);
		Delete.onClick.AddListener(DeleteRoute);
		AddDockBtn.onClick.AddListener(delegate
		{
			AddDock();
		});
		AddUDock.onClick.AddListener(delegate
		{
			AddDock(1);
		});
		Colors.Add(ColorPrototype.gameObject);
		string[] array = StaticData.Settings.ZeppelinColors.Split(';');
		// The prototype serves as the first swatch, so a setting with three entries gives the
		// prototype plus two clones.
		for (int i = 1; i < array.Length; i++)
		{
			GameObject item = UnityUtils.CloneUIElement(ColorPrototype.gameObject);
			Colors.Add(item);
		}
		for (int j = 0; j < array.Length; j++)
		{
			Transform transform = Colors[j].transform.Find("Color");
			transform.GetComponent<Image>().color = Logic.GetUIColorAsNormalizaedFloat(array[j]);
			// The loop index is copied because the for variable j is shared by all closures and
			// would hold array.Length when clicked.
			int curId = j;
			transform.transform.GetComponent<Button>().onClick.AddListener(delegate
			{
				Sound.Play("DEFAULT_SOUND");
				CurRoute.SetMainColorScheme(curId);
				foreach (GameObject color in Colors)
				{
					color.transform.Find("Selected").gameObject.SetActive(false);
				}
				// The marker follows CurRoute.ColorScheme after the call, not curId, so it shows
				// whatever scheme SetMainColorScheme stored.
				Colors[CurRoute.ColorScheme].transform.Find("Selected").gameObject.SetActive(true);
			});
		}
		Up.onClick.AddListener(MoveRouteUp);
		Down.onClick.AddListener(MoveRouteDown);
		RouteNameField.onValueChanged.AddListener(RouteNameChanged);
		ShowHideSecondaryRoutesBtn.onClick.AddListener(ShowHideSecondaryRoutes);
		AddSubRouteBtn.onClick.AddListener(AddSubRoute);
		Duplicate.onClick.AddListener(DuplicateRoute);
		DocksScrollRect.onValueChanged.AddListener(DocksScrollRectChanged);
	}

	private void DuplicateRoute()
	{
		Sound.Play("DEFAULT_SOUND");
		ZeppelinRouteWithSubroutes zeppelinRouteWithSubroutes = Logic.Clone(CurRoute);
		// The copy takes the next id from the Model.CurrentData.RouteId counter, which is then
		// incremented. For example, a route "North" with counter 7 becomes "North - 7 " plus the
		// ROUTE_COPY text.
		zeppelinRouteWithSubroutes.RouteId = Model.CurrentData.RouteId;
		zeppelinRouteWithSubroutes.RouteName = CurRoute.RouteName + " - " + zeppelinRouteWithSubroutes.RouteId + " " + TextResources.GetString("ROUTE_COPY");
		Model.CurrentData.RouteId++;
		foreach (ZeppelinRoute subRoute in zeppelinRouteWithSubroutes.SubRoutes)
		{
			foreach (KeyValuePair<string, List<int>> item in subRoute.ZeppelinsOnRoute)
			{
				// The copy keeps the structure of every subroute but starts with no zeppelins
				// assigned, so no zeppelin is listed on both routes.
				item.Value.Clear();
			}
		}
		zeppelinRouteWithSubroutes.Dummy = false;
		// The copy is inserted directly after the source route; if no route matched, FindIndex
		// gives -1 and it goes to the front.
		int index = Model.CurrentData.ZeppelinRoutes.FindIndex((ZeppelinRouteWithSubroutes i) => i.RouteId == CurRoute.RouteId);
		Model.CurrentData.ZeppelinRoutes.Insert(index + 1, zeppelinRouteWithSubroutes);
		Controller.ResearchView.RoutesController.ForceRedraw();
	}

	private void DocksScrollRectChanged(Vector2 value)
	{
		// Keeps the subroute rows of this route scrolled in step with this row by copying this
		// content's world x to each matching variant's content.
		foreach (RouteVariant routeVariant in Controller.ResearchView.RoutesController.RouteVariants)
		{
			if (routeVariant.CurRoute != null && routeVariant.CurRoute.RouteId == CurRoute.RouteId)
			{
				Vector3 position = routeVariant.Content.transform.position;
				position.x = ContentGroup.transform.position.x;
				routeVariant.Content.transform.position = position;
			}
		}
	}

	private void LateUpdate()
	{
		if (RouteNameField.isFocused)
		{
			Model.InputFieldSelected = 2;
		}
	}

	public void AddSubRoute()
	{
		Sound.Play("DEFAULT_SOUND");
		CurRoute.AddEmptySubRoute();
		Controller.ResearchView.RoutesController.ForceRedraw();
	}

	private void ShowHideSecondaryRoutes()
	{
		Sound.Play("DEFAULT_SOUND");
		SecondaryRoutesVisible = !SecondaryRoutesVisible;
		ArrowImg.localScale *= -1f;
		if (SecondaryRoutesVisible)
		{
			Controller.ResearchView.RoutesController.ShowSubRoutesForRoute(CurRoute);
		}
		else
		{
			Controller.ResearchView.RoutesController.HideSubRoutesForRoute(CurRoute);
		}
	}

	private void RouteNameChanged(string value)
	{
		CurRoute.RouteName = value;
	}

	/// <summary>
	/// Depth 0 comes from the AddDock button and 1 from the AddUDock button; it matches the dock
	/// Coord.z tested at the end of SetData.
	/// </summary>
	private void AddDock(int depth = 0)
	{
		Sound.Play("DEFAULT_SOUND");
		CurRoute.AddDock(depth);
		Controller.ResearchView.RoutesController.ForceRedraw();
	}

	public void SetData(ZeppelinRouteWithSubroutes route, int id)
	{
		CurRoute = route;
		// A null route only resets the arrow to unflipped and leaves IdInList and every other view
		// as they were.
		if (route == null)
		{
			ArrowImg.localScale = Vector3.one;
			return;
		}
		IdInList = id;
		Up.gameObject.SetActive(id > 0);
		Down.gameObject.SetActive(id < Model.CurrentData.ZeppelinRoutes.Count - 1);
		for (int i = docks.Count; i < route.SubRoutes[0].Path.Count; i++)
		{
			RouteDockView component = UnityUtils.CloneUIElement(DockPrototype.gameObject).GetComponent<RouteDockView>();
			docks.Add(component);
			component.Init();
		}
		for (int j = 0; j < route.SubRoutes[0].Path.Count; j++)
		{
			// Moving each active view to the end in path order keeps the layout in path order;
			// AddDockRoot is moved after them so it stays last.
			docks[j].transform.SetAsLastSibling();
			docks[j].gameObject.SetActive(true);
			docks[j].SetData(Logic.GetBuildingByWorldCoordClamp(route.SubRoutes[0].Path[j].Coord) as Dock, route, j);
		}
		for (int k = route.SubRoutes[0].Path.Count; k < docks.Count; k++)
		{
			docks[k].gameObject.SetActive(false);
		}
		AddDockRoot.SetAsLastSibling();
		// The add-dock controls stay visible only while the first subroute has fewer docks than
		// GetMinDocksOnRoute returns.
		AddDockRoot.gameObject.SetActive(route.GetMinDocksOnRoute() > route.SubRoutes[0].Path.Count);
		foreach (GameObject color in Colors)
		{
			color.transform.Find("Selected").gameObject.SetActive(false);
		}
		Colors[CurRoute.ColorScheme].transform.Find("Selected").gameObject.SetActive(true);
		RouteNameField.text = route.RouteName;
		// The content width is the larger of the docks' total width and the room for four docks,
		// each plus the add container when it is shown. With dock width 100, spacing 10 and add
		// width 50, two docks give max(270, 490) = 490 and six docks give 710.
		Vector2 sizeDelta = new Vector2(0f, Helper.GetWorldRect(Content.transform.parent.GetComponent<RectTransform>()).height);
		float num = 4f * (Helper.GetWorldRect(DockPrototype.GetComponent<RectTransform>()).width + ContentGroup.spacing);
		float num2 = (float)route.SubRoutes[0].Path.Count * (Helper.GetWorldRect(DockPrototype.GetComponent<RectTransform>()).width + ContentGroup.spacing);
		if (AddDockRoot.gameObject.activeSelf)
		{
			float width = Helper.GetWorldRect(AddDockRoot.transform.GetComponent<RectTransform>()).width;
			num2 += width;
			num += width;
		}
		sizeDelta.x = Mathf.Max(num2, num);
		Content.sizeDelta = sizeDelta;
		// An empty route offers the surface button, and the underground one only when "DOCK" is in
		// BothDepthAvialable. Otherwise only the button for the first dock's depth (z 0 or 1) is
		// shown.
		if (route.SubRoutes[0].Path.Count == 0)
		{
			AddDockBtn.transform.parent.gameObject.SetActive(true);
			AddUDock.transform.parent.gameObject.SetActive(Model.CurrentData.BothDepthAvialable.Contains("DOCK"));
		}
		else
		{
			AddDockBtn.transform.parent.gameObject.SetActive(route.SubRoutes[0].Path[0].Coord.z == 0);
			AddUDock.transform.parent.gameObject.SetActive(route.SubRoutes[0].Path[0].Coord.z == 1);
		}
	}
}
