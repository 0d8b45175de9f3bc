/*
 * Shows one subroute (a variant) of a zeppelin route, with colour swatches, one settings card per
 * dock stop, a counter per zeppelin type, a name field, and buttons to reorder, duplicate or
 * delete it. OnInit builds the swatches, the zeppelin entries and the first card once. SetData
 * then fills them for a given route and subroute, and grows the card pool as needed. Edits change
 * CurRoute and CurSubRoute in place, and then call RoutesController.ForceRedraw or hand over to
 * the controller's delete confirmation.
 */
using NumSharp.Utilities;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RouteVariant : ActiveComponent
{
  [SceneBind("SecondaryColors/ColorPrototype", true)]
  public RectTransform ColorPrototype;

  [SceneBind("Buttons/Delete", true)]
  public Button Delete;

  [SceneBind("Buttons/Duplicate", true)]
  public Button Duplicate;

  [SceneBind("DocksSettings/Viewport/Content/DockSettingsPrototype", true)]
  public DockSettingsInSubRoute DockSettingsPrototype;

  [SceneBind("DocksSettings/Viewport/Content", true)]
  public RectTransform Content;

  [SceneBind("DocksSettings/Viewport/Content", true)]
  public HorizontalLayoutGroup ContentGroup;

  [SceneBind("Airships/AirshipPrototype", true)]
  public ZeppelinViewInSubRoute ZeppelinPrototype;

  public Dictionary<string, ZeppelinViewInSubRoute> ZeppelinsOnSubroute = new Dictionary<string, ZeppelinViewInSubRoute>();

  [SceneBind("VersionNameField", true)]
  public TMP_InputField VersionNameField;

  [SceneBind("Down", true)]
  public Button Down;

  [SceneBind("Up", true)]
  public Button Up;

  [SceneBind("Default", true)]
  public RectTransform Default;

  /// <summary>
  /// Swatch objects; index i matches colour scheme i from the settings string.
  /// </summary>
  private List<GameObject> Colors = new List<GameObject>();

  private List<DockSettingsInSubRoute> DockSettings = new List<DockSettingsInSubRoute>();
  public ZeppelinRouteWithSubroutes CurRoute;
  public ZeppelinRoute CurSubRoute;
  /// <summary>
  /// Position of CurSubRoute in CurRoute.SubRoutes; index 0 is the fixed base variant.
  /// </summary>
  int subRouteIdInList = -1;

  protected override void OnInit()
  {
    SceneBindContainer.BindObjects(this, transform);

    // The prototype itself is the first swatch, and clones are added for the others. Example:
    // three hex values give the prototype plus two clones, for schemes 0 to 2.
    Colors.Add(ColorPrototype.gameObject);
    string[] hexColors = StaticData.Settings.SecondaryZeppelinColors.Split(';');
    for (int i = 1; i < hexColors.Length; i++)
    {
      GameObject newColor = UnityUtils.CloneUIElement(ColorPrototype.gameObject);
      Colors.Add(newColor);
    }

    for (int i = 0; i < hexColors.Length; i++)
    {
      Transform colorContainer = Colors[i].transform.Find("Color");
      colorContainer.GetComponent<Image>().color = Logic.GetUIColorAsNormalizaedFloat(hexColors[i]);
      // Copied because every iteration of a for loop shares the same i. Without the copy, each
      // button would apply the final value of i.
      int curId = i;
      colorContainer.transform.GetComponent<Button>().onClick.AddListener(() =>
      {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        CurSubRoute.SetSecondaryColorScheme(curId);
        foreach (var item in Colors)
        {
          item.transform.Find("Selected").gameObject.SetActive(false);
        }

        // The highlight comes from the value stored on the subroute, not from the clicked index.
        Colors[CurSubRoute.SecondaryColorScheme].transform.Find("Selected").gameObject.SetActive(true);
      });
    }

    VersionNameField.onValueChanged.AddListener(VersionNameChanged);

    DockSettingsPrototype.Init();
    // The prototype serves as the first dock card, and SetData adds clones for any further stops.
    DockSettings.Add(DockSettingsPrototype);

    ZeppelinPrototype.gameObject.SetActive(false);
    // One entry per zeppelin id, keyed by id. Dictionary.Add throws if an id appears twice.
    foreach (var zep in Model.ZeppelinIds)
    {
      var zepUIobj = UnityUtils.CloneUIElement(ZeppelinPrototype.gameObject).GetComponent<ZeppelinViewInSubRoute>();
      ZeppelinsOnSubroute.Add(zep, zepUIobj);
      zepUIobj.Init();
      zepUIobj.gameObject.SetActive(true);
      zepUIobj.SetData(zep, 0, null, null);
    }

    Up.onClick.AddListener(UpSubroute);
    Down.onClick.AddListener(DownSubroute);
    Delete.onClick.AddListener(DeleteSubRoute);
    Duplicate.onClick.AddListener(DuplicateSubRoute);
  }

  void DuplicateSubRoute()
  {
    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
    var newSubrouteFromOld = Logic.Clone(CurSubRoute);

    //Clear stats without zep on route
    foreach (var zepRoute in newSubrouteFromOld.ZeppelinsOnRoute)
    {
      zepRoute.Value.Clear();
    }

    // Example: with SubRoutesId 3, the copy gets id 3 and name "v3", and the counter moves to 4.
    // The copy is inserted right after the current variant.
    newSubrouteFromOld.SubRouteId = CurRoute.SubRoutesId;
    newSubrouteFromOld.SubRouteName = $"v{CurRoute.SubRoutesId}";
    CurRoute.SubRoutesId++;
    CurRoute.SubRoutes.Insert(subRouteIdInList + 1, newSubrouteFromOld);
    Controller.ResearchView.RoutesController.ForceRedraw();
  }

  void LateUpdate()
  {
    if (VersionNameField.isFocused)
    {
      Model.InputFieldSelected = 2;
    }

  }

  /// <summary>
  /// This only opens the confirmation dialog and hands it the route, subroute and this view. The
  /// removal itself happens in RoutesController.
  /// </summary>
  void DeleteSubRoute()
  {
    Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);

    Controller.ResearchView.RoutesController.DeleteConfirmation.gameObject.SetActive(true);
    Controller.ResearchView.RoutesController.DeleteRoute = CurRoute;
    Controller.ResearchView.RoutesController.DeleteSubRoute = CurSubRoute;
    Controller.ResearchView.RoutesController.DeleteSubRouteView = this;
    Controller.Tooltip.Disable();
  }

  public void UpSubroute()
  {
    // Swaps with the previous entry. Up is shown only for index 2 or more, so the base variant at
    // index 0 never moves.
    CurRoute.SubRoutes[subRouteIdInList] = CurRoute.SubRoutes[subRouteIdInList - 1];
    CurRoute.SubRoutes[subRouteIdInList - 1] = CurSubRoute;
    Controller.ResearchView.RoutesController.ForceRedraw();
  }

  public void DownSubroute()
  {
    // Down is shown only from index 1 up to Count-2, so index+1 is always in range.
    CurRoute.SubRoutes[subRouteIdInList] = CurRoute.SubRoutes[subRouteIdInList + 1];
    CurRoute.SubRoutes[subRouteIdInList + 1] = CurSubRoute;
    Controller.ResearchView.RoutesController.ForceRedraw();
  }

  public void SetData(ZeppelinRouteWithSubroutes route, ZeppelinRoute subRoute, RouteView view = null)
  {
    CurSubRoute = subRoute;
    CurRoute = route;

    if (route == null)
    {
      return;
    }

    // The base variant (index 0) cannot be deleted, moved up or moved down.
    subRouteIdInList = route.SubRoutes.FindIndex((i) => i == subRoute);
    Delete.gameObject.SetActive(subRouteIdInList != 0);
    if (subRouteIdInList == 0)
    {
      Up.gameObject.SetActive(false);
      Down.gameObject.SetActive(false);
    }
    else
    {
      Up.gameObject.SetActive(subRouteIdInList > 1);
      Down.gameObject.SetActive(subRouteIdInList < route.SubRoutes.Count - 1);
    }

    // The default marker follows the subroute's own id, not its position in the list.
    Default.gameObject.SetActive(subRoute.SubRouteId == 0);
    bool crystall0 = false;
    bool crystall1 = false;

    // Hides zeppelin types that are not researched, not crafted and not owned. For the others it
    // also records whether any variant carries zeppelins of a type allowed at depth "0" or "1".
    foreach (var zep in Model.ZeppelinIds)
    {
      BuildingData craftable = Model.CurrentData.Researches.Find(j => j.Id == zep);
      bool gotZepFromCrafting = Model.CurrentData.CraftedBuildings.ContainsKey(zep) && Model.CurrentData.CraftedBuildings[zep] > 0;
      //Zeppelin is not available due no reseach and no crafting
      if (!craftable.IsResearched() && !gotZepFromCrafting && Model.CurrentData.Zeppelins.Find(i => i.Data.Id == zep) == null)
      {
        ZeppelinsOnSubroute[zep].gameObject.SetActive(false);
        continue;
      }

      if (subRoute != null)
      {
        BuildingData originalBuildingData = Logic.GetCraftableObject(craftable.Id);
        foreach (ZeppelinRoute route2 in route.SubRoutes)
        {
          if (route2.ZeppelinsOnRoute.ContainsKey(zep))
          {
            if (originalBuildingData.AllowedDepth.Contains("0") && route2.ZeppelinsOnRoute[zep].Count > 0)
            {
              crystall0 = true;
            }

            if (originalBuildingData.AllowedDepth.Contains("1") && route2.ZeppelinsOnRoute[zep].Count > 0)
            {
              crystall1 = true;
            }
          }

        }
      }

      ZeppelinsOnSubroute[zep].gameObject.SetActive(true);
      if (subRoute.ZeppelinsOnRoute.ContainsKey(zep))
      {
        ZeppelinsOnSubroute[zep].SetData(zep, subRoute.ZeppelinsOnRoute[zep].Count, subRoute, this);
      }
      else
      {
        ZeppelinsOnSubroute[zep].SetData(zep, 0, subRoute, this);
      }

    }

    // Once a depth is in use, types lacking that depth are hidden and the matching add-dock button
    // of the route view is hidden. Example: a zeppelin allowed only at "0" on any variant hides
    // every type without "0", along with AddUDock's parent.
    if (subRoute != null)
    {
      foreach (string zep in Model.ZeppelinIds)
      {
        BuildingData originalBuilding = Logic.GetCraftableObject(zep);
        if (crystall0 && !originalBuilding.AllowedDepth.Contains("0"))
        {
          ZeppelinsOnSubroute[zep].gameObject.SetActive(false);
          if (view != null) view.AddUDock.transform.parent.gameObject.SetActive(false);
        }

        if (crystall1 && !originalBuilding.AllowedDepth.Contains("1"))
        {
          ZeppelinsOnSubroute[zep].gameObject.SetActive(false);
          if (view != null) view.AddDockBtn.transform.parent.gameObject.SetActive(false);
        }

      }
    }
    // The card pool only grows. The loop below re-parents cards in order so that sibling order
    // matches path order.
    for (int i = DockSettings.Count; i < subRoute.Path.Count; i++)
    {
      var newDockSettings = UnityUtils.CloneUIElement(DockSettingsPrototype.gameObject).GetComponent<DockSettingsInSubRoute>();
      DockSettings.Add(newDockSettings);
      newDockSettings.Init();
    }

    for (int i = 0; i < subRoute.Path.Count; i++)
    {
      DockSettings[i].transform.SetAsLastSibling();
      DockSettings[i].gameObject.SetActive(true);
      DockSettings[i].SetData(subRoute.Path[i], route, subRoute, i);
    }

    // Cards beyond the first subroute's path length are hidden.
    for (int i = route.SubRoutes[0].Path.Count; i < DockSettings.Count; i++)
    {
      DockSettings[i].gameObject.SetActive(false);
    }

    foreach (var item in Colors)
    {
      item.transform.Find("Selected").gameObject.SetActive(false);
    }

    Colors[subRoute.SecondaryColorScheme].transform.Find("Selected").gameObject.SetActive(true);
    VersionNameField.text = subRoute.SubRouteName;
    // Width is the larger of four cards and one card per stop, each card counting its spacing.
    // Example: card 100, spacing 10 and 6 stops give max(440, 660) = 660. The add-dock area is
    // added when the route still needs more docks.
    Vector2 newDelta = new Vector2(0f, Helper.GetWorldRect(Content.transform.parent.GetComponent<RectTransform>()).height);
    float width_1 = 4f * (Helper.GetWorldRect(DockSettingsPrototype.GetComponent<RectTransform>()).width + ContentGroup.spacing);
    float width_2 = route.SubRoutes[0].Path.Count * (Helper.GetWorldRect(DockSettingsPrototype.GetComponent<RectTransform>()).width + ContentGroup.spacing);
    if (route.GetMinDocksOnRoute() > route.SubRoutes[0].Path.Count)
    {
      var addDockOffset = Helper.GetWorldRect(Controller.ResearchView.RoutesController.Routes[0].AddDockRoot).width;
      width_2 += addDockOffset;
      width_1 += addDockOffset;
    }

    newDelta.x = Mathf.Max(width_2, width_1);

    Content.sizeDelta = newDelta;
  }

  /// <summary>
  /// Called on every keystroke, so the subroute name always matches the field.
  /// </summary>
  void VersionNameChanged(string value)
  {
    CurSubRoute.SubRouteName = value;
  }
}
