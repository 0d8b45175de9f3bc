/*
 * Shows and edits one dock stop of a zeppelin route: a dropdown of candidate docks, arrow buttons
 * that cycle the dock, buttons that move or remove the stop, and icons for the dock's input and
 * output item slots. SetData is the entry point and must run before any button is used, because
 * every handler reads curDock, curRoute and curId, which it stores. Each edit changes the route
 * object in place. RoutesController.ForceRedraw is then asked to redraw, or SetData runs again so
 * the dropdown and slot icons match the new dock. LateUpdate refreshes the slot icons every frame
 * from the dock's current slot contents.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class RouteDockView : ActiveComponent
{
  [SceneBind("DockHeader/DocksDropdown")]
  public TMP_Dropdown DocksDropdown;

  [SceneBind("DockHeader/LeftArrow")]
  public Button PrevDock;

  [SceneBind("DockHeader/RightArrow")]
  public Button NextDock;

  [SceneBind("DockManage/Left")]
  public Button MoveLeft;

  [SceneBind("DockManage/Right")]
  public Button MoveRight;

  [SceneBind("DockManage/Delete")]
  public Button Delete;

  /// <summary>
  /// Input slot icons cloned from StorageItemPrototype; LateUpdate expects one entry per input slot
  /// of curDock.
  /// </summary>
  public List<Image> Inputs = new List<Image>();

  [SceneBind("StorageItems/ItemPrototype")]
  public RectTransform StorageItemPrototype;

  /// <summary>
  /// Output slot icons, kept in the same way as Inputs.
  /// </summary>
  public List<Image> Outputs = new List<Image>();
  private Dock curDock;
  /// <summary>
  /// Position of this stop in the route's path, which is passed to every route edit.
  /// </summary>
  private int curId;
  private List<Dock> Docks = new List<Dock>();
  /// <summary>
  /// Kept parallel to Docks: index k of both lists, and option k of the dropdown, describe the same
  /// dock.
  /// </summary>
  private List<string> DockNames = new List<string>();
  private ZeppelinRouteWithSubroutes curRoute;

  /// <summary>
  /// Rebuilds the dropdown from every non-blueprint dock at curDock's depth, so curDock must be set
  /// before this runs.
  /// </summary>
  private void RecalcDocks()
  {
    // Listeners are removed first so that clearing the options does not trigger
    // DockDropdownChanged.
    DocksDropdown.onValueChanged.RemoveAllListeners();
    DocksDropdown.ClearOptions();
    DockNames = new List<string>();
    Docks.Clear();
    foreach (string DockId in Model.DockIds)
    {
      foreach (var building in Model.CurrentData.BuildingsDict[DockId])
      {
        //Don't count buildings on earth
        if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0 && building.Coordinate.z == curDock.Coordinate.z && !building.Blueprint)
        {
          var newDock = building as Dock;
          DockNames.Add(newDock.DockName);
          Docks.Add(newDock);
        }
      }
    }

    // Sorts names by string.Compare and swaps Docks in step with them, so that Docks[value]
    // matches the chosen option. Example: ["b","a","c"] gives, at i=0 and j=1, b>a, so both lists
    // swap to ["a","b","c"].
    for (int i = 0; i < DockNames.Count; i++)
    {
      for (int j = i; j < DockNames.Count; j++)
      {
        if (string.Compare(DockNames[i], DockNames[j]) > 0)
        {
          string newName = DockNames[j];
          DockNames[j] = DockNames[i];
          DockNames[i] = newName;
          var newDock = Docks[j];
          Docks[j] = Docks[i];
          Docks[i] = newDock;
        }
      }
    }

    DocksDropdown.AddOptions(DockNames);
    DocksDropdown.onValueChanged.AddListener(DockDropdownChanged);
  }

  protected override void OnInit()
  {
    SceneBindContainer.BindObjects(this, transform);
    PrevDock.onClick.AddListener(() =>
    {
      Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
      SetNextDock(-1);
    });
    NextDock.onClick.AddListener(() =>
    {
      Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
      SetNextDock();
    });
    MoveLeft.onClick.AddListener(() =>
    {
      Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
      SwapWithNeigh(-1);
    });
    MoveRight.onClick.AddListener(() =>
    {
      Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
      SwapWithNeigh();
    });
    Delete.onClick.AddListener(() =>
    {
      Sound.Play("CANCEL_SOUND", SoundGroup.UI);
      DeleteCurDock();
    });
    StorageItemPrototype.gameObject.SetActive(false);
  }

  /// <summary>
  /// The dropdown index addresses the sorted Docks list built by RecalcDocks.
  /// </summary>
  private void DockDropdownChanged(int value)
  {
    Sound.Play("DROPDOWN_SOUND", SoundGroup.UI);
    var availableDocks = GetAllAvialableDocks(curDock.Coordinate.z);
    var selectedDock = Docks[value];
    curRoute.ChangeDockInPath(curId, selectedDock.Coordinate);
    SetData(selectedDock, curRoute, curId);
  }

  private void DeleteCurDock()
  {
    curRoute.RemoveDockInPath(curId);
    Controller.ResearchView.RoutesController.ForceRedraw();
    Controller.Tooltip.Disable();
  }

  private void SwapWithNeigh(int neighShift = 1)
  {
    // Example: for the first stop (curId 0), Left gives -1 and returns. For the last stop of a
    // 3-stop path (curId 2), Right gives 3 and also returns. The first subroute's path length is
    // the stop count.
    int newNeigh = curId + neighShift;
    if (newNeigh < 0)
    {
      return;
    }

    if (newNeigh >= curRoute.SubRoutes[0].Path.Count)
    {
      return;
    }

    curRoute.SwapWithNeigh(curId, newNeigh);
    Controller.ResearchView.RoutesController.ForceRedraw();
  }

  /// <summary>
  /// Uses the same filter as RecalcDocks but returns coordinates in enumeration order, without
  /// sorting.
  /// </summary>
  private List<Vector3Int> GetAllAvialableDocks(int depth = 0)
  {
    List<Vector3Int> docksOnDepth = new List<Vector3Int>();
    foreach (string DockId in Model.DockIds)
    {
      foreach (var building in Model.CurrentData.BuildingsDict[DockId])
      {
        //Don't count buildings on earth
        if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0 && building.Coordinate.z == depth && !building.Blueprint)
        {
          docksOnDepth.Add(building.Coordinate);
        }
      }
    }

    return docksOnDepth;
  }

  /// <summary>
  /// Cycles through docks in GetAllAvialableDocks order, not the dropdown's sorted order. Nothing
  /// happens if fewer than two docks exist at this depth.
  /// </summary>
  private void SetNextDock(int shift = 1)
  {
    var nextDock = GetAllAvialableDocks(curDock.Coordinate.z);
    if (nextDock.Count < 2)
    {
      return;
    }

    int curDockId = nextDock.FindIndex(i => i == curDock.Coordinate);
    curDockId += shift;
    //Adding some at first, because moud in netegative never gives positive
    //(-1 % curDockId.Count) = -1;
    curDockId += nextDock.Count;
    curDockId %= nextDock.Count;

    curRoute.ChangeDockInPath(curId, nextDock[curDockId]);
    SetData(Logic.GetBuildingClamp(nextDock[curDockId]) as Dock, curRoute, curId);
  }

  public void SetData(Dock dock, ZeppelinRouteWithSubroutes route, int id)
  {
    curDock = dock;
    // curDock is assigned first because RecalcDocks filters by its depth.
    RecalcDocks();

    // The listener is detached while the index is set from code, so DockDropdownChanged does not
    // run and rewrite the route.
    DocksDropdown.onValueChanged.RemoveAllListeners();
    DocksDropdown.value = Docks.FindIndex(i => i == dock);
    DocksDropdown.onValueChanged.AddListener(DockDropdownChanged);

    curId = id;
    curRoute = route;

    // Example: in a 3-stop path, stop 0 hides Left and stop 2 hides Right.
    MoveLeft.gameObject.SetActive(id > 0);
    MoveRight.gameObject.SetActive(id < route.SubRoutes[0].Path.Count - 1);

    NextDock.gameObject.SetActive(Logic.IsMoreThaOneDockAvialable());
    PrevDock.gameObject.SetActive(NextDock.gameObject.activeSelf);

    RedrawDockStorage();
    // Called directly so the new icons and tooltips are filled in at once rather than on the next
    // frame.
    LateUpdate();
  }

  /// <summary>
  /// Throws away the previous icons and clones a fresh one per slot. If loading or unloading is
  /// disabled, that side gets no icons, so LateUpdate skips it.
  /// </summary>
  private void RedrawDockStorage()
  {
    foreach (var item in Inputs)
    {
      if (item != null)
      {
        DestroyImmediate(item.gameObject);
      }
    }

    foreach (var item in Outputs)
    {
      if (item != null)
      {
        DestroyImmediate(item.gameObject);
      }
    }

    Inputs.Clear();
    Outputs.Clear();
    // The prototype is active only while cloning and is switched off again at the end, so it is
    // never shown itself.
    StorageItemPrototype.gameObject.SetActive(true);
    if (!curDock.LoadDisabled)
    {
      int i = 0;
      foreach (var slot in curDock.ItemSlotsInput)
      {
        var item = UnityUtils.CloneUIElement(StorageItemPrototype.gameObject).GetComponent<Image>();
        Inputs.Add(item);
        // Each new input becomes the first sibling, so later slots land to the left of earlier
        // ones. Inputs sit before the prototype, outputs after it.
        item.transform.SetAsFirstSibling();
        Transform iconT = item.transform.Find("Icon");
        TooltipHelper helper = item.gameObject.GetComponent<TooltipHelper>();
        helper.Clear();

        // An empty slot shows the "Choose_item" sprite with the empty-slot tooltip key.
        if (string.IsNullOrEmpty(slot))
        {
            iconT.GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item", 0);
            helper.Key = "EMPTY_ITEM_SLOT";
        }
        else
        {
          // A filled slot with no matching quality entry keeps the cloned icon and a cleared
          // tooltip.
          if (i < curDock.QualitySlotsInput.Count)
          {
            helper.Text = Logic.GetItemTooltipName(slot, curDock.QualitySlotsInput[i]);
            iconT.GetComponent<Image>().sprite = Logic.GetItemSprite(slot, curDock.QualitySlotsInput[i]);
          }
        }

        i++;
      }
    }

    if (!curDock.UnloadDisabled)
    {
      int i = 0;
      foreach (var slot in curDock.ItemSlotsOutput)
      {
        var item = UnityUtils.CloneUIElement(StorageItemPrototype.gameObject).GetComponent<Image>();
        Outputs.Add(item);
        item.transform.SetAsLastSibling();
        TooltipHelper helper = item.gameObject.GetComponent<TooltipHelper>();
        helper.Clear();
        if (string.IsNullOrEmpty(slot))
        {
            item.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item", 0);
            helper.Key = "EMPTY_ITEM_SLOT";
        }
        else
        {
          if (i < curDock.QualitySlotsOutput.Count)
          {
            helper.Text = Logic.GetItemTooltipName(slot, curDock.QualitySlotsOutput[i]);
            item.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(slot, curDock.QualitySlotsOutput[i]);
          }
        }

        i++;
      }
    }

    StorageItemPrototype.gameObject.SetActive(false);
  }

  /// <summary>
  /// Runs each frame after SetData has set curRoute, and rewrites tooltips and icons from the
  /// dock's current slots. Indexing Inputs[i] and Outputs[i] requires the slot lists to be no
  /// longer than when RedrawDockStorage built the icons.
  /// </summary>
  private void LateUpdate()
  {
    if (curRoute == null)
    {
      return;
    }

    if (Inputs.Count > 0)
    {
      for (int i = 0; i < curDock.ItemSlotsInput.Count; i++)
      {
        TooltipHelper helper = Inputs[i].gameObject.GetComponent<TooltipHelper>();
        helper.Clear();

        if (string.IsNullOrEmpty(curDock.ItemSlotsInput[i]))
        {
            helper.Key = "EMPTY_ITEM_SLOT";
            Inputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item", 0);
        }
        else
        {
          helper.Text = Logic.GetItemTooltipName(curDock.ItemSlotsInput[i], curDock.QualitySlotsInput[i]);
          Inputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(curDock.ItemSlotsInput[i], curDock.QualitySlotsInput[i]);
        }
      }
    }

    if (Outputs.Count > 0)
    {
      for (int i = 0; i < curDock.ItemSlotsOutput.Count; i++)
      {
        TooltipHelper helper = Outputs[i].gameObject.GetComponent<TooltipHelper>();
        helper.Clear();

        if (string.IsNullOrEmpty(curDock.ItemSlotsOutput[i]))
        {
            helper.Key = "EMPTY_ITEM_SLOT";
            Outputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item", 0);
        }
        else
        {
          helper.Text = Logic.GetItemTooltipName(curDock.ItemSlotsOutput[i], curDock.QualitySlotsOutput[i]);
          {
            Outputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(curDock.ItemSlotsOutput[i], curDock.QualitySlotsOutput[i]);
          }
        }
      }
    }
  }
}
