/*
 * Drives the routes window. It lists airship routes and their sub-route variants as pooled UI
 * rows, shows counts of unassigned airships per type, and handles dragging, adding and deleting.
 * OnInit binds scene objects, clones one empty-airship tile per ZeppelinIds entry and wires the
 * buttons. Redraw grows the RouteView and RouteVariant pools to fit CurrentData.ZeppelinRoutes,
 * fills them in list order, hides the surplus, then sorts and sizes the content. DeleteRoute,
 * DeleteSubRoute and their views must be set before DeleteBtn fires DeleteAcept. Update and
 * LateUpdate set InputFieldSelected to 2 while the delete-all panel is open or its field has
 * focus.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RoutesController : ActiveComponent
{
    /// <summary>
    /// Pool of route rows; after Redraw, index i shows ZeppelinRoutes[i]. The pool never shrinks;
    /// surplus rows are hidden and given null data.
    /// </summary>
    public List<RouteView> Routes = new List<RouteView>();
    /// <summary>
    /// Pool of variant rows, filled route by route and then sub-route by sub-route, in list order.
    /// </summary>
    public List<RouteVariant> RouteVariants = new List<RouteVariant>();
    /// <summary>
    /// SceneBind paths are resolved against this transform by SceneBindContainer.BindObjects in
    /// OnInit, so these fields are unset before OnInit.
    /// </summary>
    [SceneBind("Routes/Viewport/Content/RoutePrototype")]
    protected RouteView RoutePrototype;
    [SceneBind("Routes/Viewport/Content")]
    protected RectTransform Content;
    [SceneBind("AddRoute/AddRouteBack/AddRouteBtn")]
    protected Button AddRouteBtn;
    [SceneBind("AddRoute/AddRouteBack/DeleteRoutesBtn")]
    protected Button DeleteRoutesBtn;
    [SceneBind("DeleteConfirmation")]
    public RectTransform DeleteConfirmation;
    [SceneBind("DeleteAllConfirmation")]
    public RectTransform DeleteAllConfirmation;
    [SceneBind("DeleteAllConfirmation/Panel/CancelBtn")]
    public Button DeleteAllConfirmationCancelBtn;
    [SceneBind("DeleteAllConfirmation/Panel/Delete")]
    public Button DeleteAllConfirmationDelete;
    [SceneBind("DeleteAllConfirmation/Panel/ConfirmInput")]
    public TMP_InputField DeleteAllConfirmInput;
    [SceneBind("DeleteAllConfirmation/Panel/Text")]
    public TMP_Text DeleteAllConfirmText;
    [SceneBind("DeleteConfirmation/Panel/DeleteBtn")]
    public Button DeleteBtn;
    [SceneBind("DeleteConfirmation/Panel/CancelBtn")]
    public Button CancelBtn;
    [SceneBind("AddRoute/NotUsedZeppelins/EmptyAirshipPrototype")]
    protected ZeppelinViewInSubRoute EmptyAirshipPrototype;
    [SceneBind("Routes/Viewport/Content/VersionPrototype")]
    protected RouteVariant VersionPrototype;

    /// <summary>
    /// One tile per id in ZeppelinIds; the first id maps to the prototype itself.
    /// </summary>
    private Dictionary<string, ZeppelinViewInSubRoute> EmptyZeppelins = new Dictionary<string, ZeppelinViewInSubRoute>();
    /// <summary>
    /// The floating copy that follows the mouse; refZeppelinObject is the tile it was taken from,
    /// and ClearDragZeppelin expects it to be set whenever a drag is active.
    /// </summary>
    public ZeppelinViewInSubRoute dragZeppelinObject;
    public ZeppelinViewInSubRoute refZeppelinObject;
    /// <summary>
    /// Pending deletion targets. In DeleteAcept a non-null DeleteSubRoute takes precedence, and
    /// DeleteRoute must also be set for that case.
    /// </summary>
    public ZeppelinRouteWithSubroutes DeleteRoute;
    public ZeppelinRoute DeleteSubRoute;
    public RouteView DeleteRouteView;
    public RouteVariant DeleteSubRouteView;

    void LateUpdate()
    {
        if (dragZeppelinObject != null)
        {
            dragZeppelinObject.transform.position = Input.mousePosition;
            bool key = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // A right click without Ctrl cancels the drag; holding either Ctrl key keeps it.
            if (Input.GetMouseButtonDown(1) && !key)
            {
                ClearDragZeppelin();
            }
        }
        if (DeleteAllConfirmationDelete != null)
        {
            // The delete-all button shows only when the typed text matches "DELETE" after
            // ToUpperInvariant, so "delete" enables it too.
            DeleteAllConfirmationDelete.gameObject.SetActive(DeleteAllConfirmInput.text.ToUpperInvariant() == "DELETE");
            if (DeleteAllConfirmInput.isFocused)
            {
                // InputFieldSelected is set to 2 here and in Update, but nothing in this class
                // resets it.
                ActiveComponent.Model.InputFieldSelected = 2;
            }
            if (DeleteAllConfirmation.gameObject.activeSelf)
            {
                ActiveComponent.Model.InputFieldSelected = 2;
            }
        }
    }

    void Update()
    {
        if (DeleteAllConfirmationDelete != null)
        {
            if (DeleteAllConfirmInput.isFocused)
            {
                ActiveComponent.Model.InputFieldSelected = 2;
            }
            if (DeleteAllConfirmation.gameObject.activeSelf)
            {
                ActiveComponent.Model.InputFieldSelected = 2;
            }
        }
    }

    /// <summary>
    /// Does nothing when no drag is active; otherwise zeroes the source tile's reserved count and
    /// redraws it before destroying the floating copy.
    /// </summary>
    public void ClearDragZeppelin()
    {
        if (dragZeppelinObject == null)
            return;
        refZeppelinObject.ReservedZeppelins = 0;
        refZeppelinObject.ForceRedraw();
        refZeppelinObject = null;
        GameObject.DestroyImmediate(dragZeppelinObject.gameObject);
        dragZeppelinObject = null;
    }

    /// <summary>
    /// Drops any drag, hides the window and clears the pending single delete.
    /// </summary>
    protected override void OnACDisabled()
    {
        ClearDragZeppelin();
        base.OnACDisabled();
        gameObject.SetActive(false);
        ClearDeleteConfirmation();
    }

    public void ClearDeleteConfirmation()
    {
        DeleteRoute = null;
        DeleteSubRoute = null;
        DeleteConfirmation.gameObject.SetActive(false);
    }

    /// <summary>
    /// Also closes the delete-all panel before the redraw, so it never reopens already showing.
    /// </summary>
    protected override void OnACEnabled()
    {
        ClearDragZeppelin();
        ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
        base.OnACEnabled();
        DeleteAllConfirmation.gameObject.SetActive(false);
        gameObject.SetActive(true);
        Redraw();
    }

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        DeleteConfirmation.gameObject.SetActive(false);
        // The #VALUE placeholder is filled with the same word that LateUpdate checks for.
        DeleteAllConfirmText.text = Localization.TextResources.GetString("DELETE_ALL_ROUTES_CONFIRM_TEXT").Replace("#VALUE", "DELETE");
        RoutePrototype.gameObject.SetActive(false);
        VersionPrototype.gameObject.SetActive(false);
        // Needs at least one ZeppelinIds entry; index 0 uses the prototype and each further id
        // gets a clone, e.g. three ids give the prototype plus two clones. A duplicate id makes
        // Dictionary.Add throw.
        EmptyZeppelins.Add(ActiveComponent.Model.ZeppelinIds[0], EmptyAirshipPrototype);
        EmptyAirshipPrototype.Init();
        for (int i = 1; i < ActiveComponent.Model.ZeppelinIds.Count; i++)
        {
            var zac = UnityUtils.CloneUIElement(EmptyAirshipPrototype.gameObject).GetComponent<ZeppelinViewInSubRoute>();
            zac.Init();
            EmptyZeppelins.Add(ActiveComponent.Model.ZeppelinIds[i], zac);
        }
        AddRouteBtn.onClick.AddListener(AddRoute);
        // Cancelling also clears the pending targets, so a later DeleteAcept has nothing to act
        // on.
        CancelBtn.onClick.AddListener(() => {
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DeleteConfirmation.gameObject.SetActive(false);
            DeleteRoute = null;
            DeleteSubRoute = null;
        });
        DeleteAllConfirmationCancelBtn.onClick.AddListener(() => {
            // Emptying the field hides the delete-all button on the next LateUpdate.
            DeleteAllConfirmInput.text = string.Empty;
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DeleteAllConfirmation.gameObject.SetActive(false);
        });
        DeleteRoutesBtn.onClick.AddListener(() => {
            ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DeleteAllConfirmation.gameObject.SetActive(true);
        });
        DeleteBtn.onClick.AddListener(DeleteAcept);
        DeleteAllConfirmationDelete.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            DeleteAllRoutes();
        });
    }

    private void DeleteAllRoutes()
    {
        var routes = ActiveComponent.Model.CurrentData.ZeppelinRoutes;
        // The increment "i--, i++" leaves i at 0, and each pass removes the route at index 0, so
        // the loop repeats until the list is empty.
        for (int i = 0; i < ActiveComponent.Model.CurrentData.ZeppelinRoutes.Count; i--, i++)
        {
            var route = ActiveComponent.Model.CurrentData.ZeppelinRoutes[i];
            foreach(var subroute in route.SubRoutes)
            {
                // Loops run over a clone of the map and a copy of the zeppelin list, so the
                // originals can change inside the loop body without breaking enumeration.
                foreach(var ident in subroute.ZeppelinsOnRoute.Clone())
                {
                    foreach(var id in ident.Value)
                    {
                        foreach (var zeppelin in new List<Zeppelin>(ActiveComponent.Model.CurrentData.Zeppelins))
                        {
                            if(zeppelin.Id == id)
                            {
                                // Every airship whose id appears on any sub-route of the route is
                                // removed from the map.
                                ActiveComponent.Controller.MapController.RemoveZeppelin(zeppelin, false);
                            }
                        }
                    }
                }
            }
            route.ClearRoute();
            ActiveComponent.Model.CurrentData.ZeppelinRoutes.Remove(route);
        }
        ActiveComponent.Controller.ResearchView.RoutesController.ForceRedraw();
        DeleteAllConfirmation.gameObject.SetActive(false);
    }

    private void DeleteAcept()
    {
        ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
        DeleteConfirmation.gameObject.SetActive(false);
        // Airships on the deleted sub-route are moved to the first sub-route of DeleteRoute before
        // the sub-route is removed from it.
        if (DeleteSubRoute != null)
        {
            foreach (var zep in ActiveComponent.Model.CurrentData.Zeppelins)
            {
                if(zep.RouteId == DeleteSubRoute.RouteId && zep.SubRouteId == DeleteSubRoute.SubRouteId)
                {
                    zep.SetSubRoute(DeleteRoute.SubRoutes[0]);
                }
            }
            // The view stops pointing at the sub-route before the next redraw rebinds the pool.
            DeleteSubRouteView.CurSubRoute = null;
            DeleteRoute.SubRoutes.Remove(DeleteSubRoute);
            ActiveComponent.Controller.ResearchView.RoutesController.ForceRedraw();
            DeleteRoute = null;
            DeleteSubRoute = null;
            return;
        }
        if (DeleteRoute != null)
        {
            // Removes the airships of every sub-route, the same way DeleteAllRoutes does, before
            // the route itself is cleared and removed.
            foreach(var route in DeleteRoute.SubRoutes)
            {
                foreach (var ident in route.ZeppelinsOnRoute.Clone())
                {
                    foreach (var id in ident.Value)
                    {
                        foreach (var zeppelin in new List<Zeppelin>(ActiveComponent.Model.CurrentData.Zeppelins))
                        {
                            if (zeppelin.Id == id)
                            {
                                ActiveComponent.Controller.MapController.RemoveZeppelin(zeppelin, false);
                            }
                        }
                    }
                }
            }
            DeleteRoute.ClearRoute();
            ActiveComponent.Model.CurrentData.ZeppelinRoutes.Remove(DeleteRoute);
            DeleteRouteView.CurRoute = null;
            ActiveComponent.Controller.ResearchView.RoutesController.ForceRedraw();
            DeleteRoute = null;
            return;
        }
    }

    /// <summary>
    /// Takes the current RouteId counter, then increments it, e.g. counter 4 gives route 4 named
    /// "&lt;ROUTE text&gt;: 4" and leaves the counter at 5. Each new route starts with one empty
    /// sub-route.
    /// </summary>
    private void AddRoute()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        ZeppelinRouteWithSubroutes route = new ZeppelinRouteWithSubroutes();
        route.RouteId = ActiveComponent.Model.CurrentData.RouteId;
        route.RouteName = Localization.TextResources.GetString("ROUTE") + ": " + route.RouteId.ToString();
        ActiveComponent.Model.CurrentData.RouteId ++;
        route.AddEmptySubRoute();
        route.Dummy = false;
        ActiveComponent.Model.CurrentData.ZeppelinRoutes.Add(route);
        Redraw();
    }

    public void ForceRedraw()
    {
        Redraw();
    }

    /// <summary>
    /// Moves each route's variant rows directly after that route's row, e.g. a route row at sibling
    /// 3 with two variants puts them at 4 and 5. Every route needs a row with a matching CurRoute,
    /// which Redraw ensures; otherwise Find returns null and this throws.
    /// </summary>
    public void SortSubRoutes()
    {
        foreach(var zr in ActiveComponent.Model.CurrentData.ZeppelinRoutes)
        {
            int rtindex = Routes.Find(r => r.CurRoute == zr).transform.GetSiblingIndex();
            foreach (var rv in RouteVariants)
            {
                if(rv.CurRoute == zr)
                {
                    rv.transform.SetSiblingIndex(rtindex + 1);
                    rtindex++;
                }
            }
        }
    }

    /// <summary>
    /// Shows only variants whose sub-route still belongs to the route, placing them after the route
    /// row in the same way as SortSubRoutes.
    /// </summary>
    public void ShowSubRoutesForRoute(ZeppelinRouteWithSubroutes route)
    {
        int rtindex = Routes.Find(r => r.CurRoute == route).transform.GetSiblingIndex();
        foreach (var rv in RouteVariants)
        {
            if (rv.CurRoute == route && route.SubRoutes.Contains(rv.CurSubRoute))
            {
                rv.transform.SetSiblingIndex(rtindex + 1);
                rtindex++;
                rv.gameObject.SetActive(true);
            }
        }
        RecalcContentSize();
    }

    /// <summary>
    /// Hidden variants are moved to the end so they do not sit between route rows.
    /// </summary>
    public void HideSubRoutesForRoute(ZeppelinRouteWithSubroutes route)
    {
        foreach (var rv in RouteVariants)
        {
            if (rv.CurRoute == route)
            {
                rv.gameObject.SetActive(false);
                rv.transform.SetAsLastSibling();
            }
        }
        RecalcContentSize();
    }

    /// <summary>
    /// Shows or hides one tile per airship type and sets its count.
    /// </summary>
    private void RedrawEmptyZeppelins()
    {
        foreach(var id in ActiveComponent.Model.ZeppelinIds)
        {
            BuildingData research = ActiveComponent.Model.CurrentData.Researches.Find(j => j.Id == id);
            // Every id needs a matching research entry. A tile is hidden only when the type is
            // unresearched, none are crafted, and no airship of that type exists.
            bool musernfr = ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(id) && ActiveComponent.Model.CurrentData.CraftedBuildings[id] > 0;
            if (!research.IsResearched() && !musernfr && ActiveComponent.Model.CurrentData.Zeppelins.Find(j => j.Data.Id == id) == null)
            {
                EmptyZeppelins[id].gameObject.SetActive(false);
            }
            else
            {
                EmptyZeppelins[id].gameObject.SetActive(true);
                // The count is airships of this type with RouteId -1 and not SpawnedInTerritory,
                // plus the crafted count, e.g. 2 free and 3 crafted give 5.
                int count = 0;
                foreach(var zep in ActiveComponent.Model.CurrentData.Zeppelins)
                {
                    if (zep.Data.Id == id && !zep.SpawnedInTerritory && zep.RouteId == -1)
                        count++;
                }
                if (ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(id))
                    count += ActiveComponent.Model.CurrentData.CraftedBuildings[id];
                EmptyZeppelins[id].SetData(id, count);
            }
        }
    }

    protected override void Redraw()
    {
        RedrawEmptyZeppelins();
        // Grows the route pool to the number of routes; existing rows are reused.
        for (int i = Routes.Count; i < ActiveComponent.Model.CurrentData.ZeppelinRoutes.Count; i++)
        {
            var zrv = UnityUtils.CloneUIElement(RoutePrototype.gameObject).GetComponent<RouteView>();
            zrv.Init();
            Routes.Add(zrv);
        }
        for (int i = 0; i < ActiveComponent.Model.CurrentData.ZeppelinRoutes.Count; i++)
        {
            Routes[i].gameObject.SetActive(true);
            Routes[i].SetData(ActiveComponent.Model.CurrentData.ZeppelinRoutes[i], i);
        }
        for (int i = ActiveComponent.Model.CurrentData.ZeppelinRoutes.Count; i < Routes.Count; i++)
        {
            Routes[i].gameObject.SetActive(false);
            Routes[i].SetData(null, i);
        }

        // The total number of sub-routes across all routes sets the size of the variant pool.
        int count = 0;
        foreach (var zr in ActiveComponent.Model.CurrentData.ZeppelinRoutes)
        {
            count += zr.SubRoutes.Count;
        }
        for (int i = RouteVariants.Count; i < count; i++)
        {
            var zrv = UnityUtils.CloneUIElement(VersionPrototype.gameObject).GetComponent<RouteVariant>();
            RouteVariants.Add(zrv);
            zrv.Init();
        }
        int index = 0;
        foreach (ZeppelinRouteWithSubroutes route in ActiveComponent.Model.CurrentData.ZeppelinRoutes)
        {
            foreach(var sr in route.SubRoutes)
            {
                var rv = Routes.Find(r => r.CurRoute == route);
                RouteVariants[index].SetData(route, sr, rv);
                if (rv != null)
                {
                    // A variant is visible only if its route row has SecondaryRoutesVisible set.
                    RouteVariants[index].gameObject.SetActive(rv.SecondaryRoutesVisible);
                }
                index++;
            }
        }
        for (int i = count; i < RouteVariants.Count; i++)
        {
            RouteVariants[i].SetData(null, null);
            RouteVariants[i].gameObject.SetActive(false);
        }
        // Sorting runs before sizing, and both run after all rows are bound.
        SortSubRoutes();
        RecalcContentSize();
    }

    /// <summary>
    /// Height equals the route count times the route prototype's height plus the active variants
    /// times the variant prototype's height, e.g. 3 routes of 50 and 2 active variants of 30 give
    /// 210. The heights come from the world rects of the hidden prototypes.
    /// </summary>
    private void RecalcContentSize()
    {
        float height = 0;
        var rPrototype = Helper.GetWorldRect(RoutePrototype.GetComponent<RectTransform>());
        var vPrototype = Helper.GetWorldRect(VersionPrototype.GetComponent<RectTransform>());
        height += ActiveComponent.Model.CurrentData.ZeppelinRoutes.Count * rPrototype.height;
        foreach (var rv in RouteVariants)
        {
            if (rv.gameObject.activeSelf)
            {
                height += vPrototype.height;
            }
        }
        Content.sizeDelta = new Vector2(Content.sizeDelta.x, height);
    }
}
