/*
 * Shows and edits one stop of a zeppelin's route: the dock at that stop, its input and output item
 * slots, and the load and unload flags. SetData binds the view to a dock, a zeppelin and a path
 * index. The arrows, the dropdown, and the move and delete buttons change the route through
 * Zeppelin methods, then ask the zeppelin window to redraw. Docks are offered only when they sit
 * on territory value 0, at one depth, and are not blueprints. LateUpdate keeps the slot icons and
 * the progress text current once a zeppelin is bound.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InZeppelinDockView : ActiveComponent
{
    [SceneBind("ActiveMarker")] public RectTransform ActiveMarker;
    [SceneBind("ActiveMarker/Progress")] public TMP_Text ActiveProgress;


    [SceneBind("Dock/DockHeader/Name")] public TMP_Text Name;
    [SceneBind("Dock/DockHeader/DocksDropdown")] public TMP_Dropdown DocksDropdown;
    [SceneBind("Dock/DockHeader/LeftArrow")] public Button PrevDock;
    [SceneBind("Dock/DockHeader/RightArrow")] public Button NextDock;



    [SceneBind("Dock/DockManage/Left")] public Button MoveLeft;
    [SceneBind("Dock/DockManage/Right")] public Button MoveRight;
    [SceneBind("Dock/DockManage/Delete")] public Button Delete;


    [SceneBind("Dock/StorageItems/ItemPrototype")] public RectTransform StorageItemPrototype;



    [SceneBind("Dock/Unload")] public Toggle Unload;
    [SceneBind("Dock/Load")] public Toggle Load;


    /// <summary>
    /// Clones of StorageItemPrototype, one per dock slot. RedrawDockStorage destroys and rebuilds
    /// them, and LateUpdate indexes them by slot position.
    /// </summary>
    private List<Image> Inputs = new List<Image>();
    private List<Image> Outputs = new List<Image>();
    /// <summary>
    /// Docks and DockNames are parallel lists kept in the same sorted order, so a dropdown index
    /// picks the matching dock.
    /// </summary>
    private List<Dock> Docks = new List<Dock>();
    private List<string> DockNames = new List<string>();

    private Dock curDock;

    /// <summary>
    /// Index of this stop in curZeppelin.Route.Path. It is used for every read and write of the
    /// stop's flags and dock.
    /// </summary>
    private int curId;
    private Zeppelin curZeppelin;


    protected override void OnInit()
    {
        // Fills the SceneBind fields from the hierarchy; the listeners below need those
        // references.
        SceneBindContainer.BindObjects(this, transform);


        PrevDock.onClick.AddListener(() =>
        {
            Sound.Play(SoundList.DEFAULT_SOUND);
            SetNextDock(-1);
        });


        NextDock.onClick.AddListener(() =>
        {
            Sound.Play(SoundList.DEFAULT_SOUND);
            SetNextDock();
        });


        MoveLeft.onClick.AddListener(() =>
        {
            Sound.Play(SoundList.DEFAULT_SOUND);
            SwapWithNeigh(-1);
        });


        MoveRight.onClick.AddListener(() =>
        {
            Sound.Play(SoundList.DEFAULT_SOUND);
            SwapWithNeigh(1);
        });


        Delete.onClick.AddListener(() =>
        {
            Sound.Play(SoundList.CANCEL_SOUND);
            DeleteCurDock();
        });

        // The prototype stays hidden, and only its clones are shown.
        StorageItemPrototype.gameObject.SetActive(false);


        Unload.onValueChanged.AddListener(UnloadValueChanged);
        Load.onValueChanged.AddListener(LoadValueChanged);
    }


    /// <summary>
    /// Rebuilds the dropdown from docks at the bound zeppelin's depth. The listener is detached
    /// while the options are cleared and re-added, then attached again at the end.
    /// </summary>
    private void RecalcDocks()
    {
        DocksDropdown.onValueChanged.RemoveAllListeners();
        DocksDropdown.ClearOptions();



        DockNames = new List<string>();
        Docks.Clear();

        foreach (string docksId in Model.DockIds)
        {
            foreach (Building building in Model.CurrentData.BuildingsDict[docksId])
            {
                // Filters by curZeppelin.Coordinate.z, so curZeppelin must be set before this
                // runs.
                if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0 && building.Coordinate.z == curZeppelin.Coordinate.z && !building.Blueprint)
                {
                    Dock asDock = building as Dock;
                    DockNames.Add(asDock.DockName);
                    Docks.Add(asDock);
                }
            }
        }

        // Nested-loop sort by culture-sensitive string.Compare. Each name swap also swaps the
        // matching dock, so the pairs stay aligned. Example: names B, A give a comparison at i 0,
        // j 1 that is greater than 0, so both lists swap and become A, B.
        for (int i = 0; i < DockNames.Count; i++)
        {
            for (int j = i; j < DockNames.Count; j++)
            {
                if (string.Compare(DockNames[i], DockNames[j]) > 0)
                {
                    string tempName = DockNames[j];
                    DockNames[j] = DockNames[i];
                    DockNames[i] = tempName;


                    Dock tempDock = Docks[j];
                    Docks[j] = Docks[i];
                    Docks[i] = tempDock;
                }
            }
        }


        DocksDropdown.AddOptions(DockNames);
        DocksDropdown.onValueChanged.AddListener(DockDropdownChanged);
    }


    /// <summary>
    /// Setting Unload.isOn from SetData to the stored flag lands here with a matching value. The
    /// early return then skips the sound and the route refit.
    /// </summary>
    private void UnloadValueChanged(bool value)
    {
        if (curZeppelin.Route.Path[curId].UnloadUntilEmpty == value)
        {
            return;
        }


        Sound.Play(SoundList.DEFAULT_SOUND);
        curZeppelin.Route.Path[curId].UnloadUntilEmpty = value;



        // After a flag changes, the route is refit to its sub-route before the routes are redrawn.
        Logic.TryToFitPathToSubRoute(curZeppelin);

        Controller.ZeppelinWindow.RedrawRoutes();
    }

    private void LoadValueChanged(bool value)
    {
        if (curZeppelin.Route.Path[curId].LoadUntilFull == value)
        {
            return;
        }


        Sound.Play(SoundList.DEFAULT_SOUND);
        curZeppelin.Route.Path[curId].LoadUntilFull = value;


        Logic.TryToFitPathToSubRoute(curZeppelin);


        Controller.ZeppelinWindow.RedrawRoutes();
    }

    private void DockDropdownChanged(int value)
    {
        Sound.Play(SoundList.DROPDOWN_SOUND);
        GetAllAvialableDocks(curDock.Coordinate.z);
        // The dropdown index matches the order of Docks set by RecalcDocks.
        Dock currDock = Docks[value];
        curZeppelin.ChangeDockInPath(curId, currDock.Coordinate);


        Controller.ZeppelinWindow.RedrawDocksOnMap();

        // Rebinding through SetData rebuilds the dropdown and selects the new dock in it.
        SetData(currDock, curZeppelin, curId);

        Controller.ZeppelinWindow.RedrawRoutes();
    }



    private void DeleteCurDock()
    {
        // Removes this stop from the route. Redrawing the window's docks rebuilds the stop views
        // from the changed path.
        curZeppelin.RemoveDockInPath(curId);
        Controller.ZeppelinWindow.RedrawDocks();
    }


    private void SwapWithNeigh(int neighShift = 1)
    {
        // Neighbours outside the path are ignored. For example, curId 0 with shift -1 gives -1,
        // and the last stop with +1 gives Path.Count; both return without swapping.
        int newId = curId + neighShift;

        if (newId < 0)
        {
            return;
        }

        if (newId >= curZeppelin.Route.Path.Count)
        {
            return;
        }

        curZeppelin.SwapWithNeigh(curId, newId);

        Controller.ZeppelinWindow.RedrawDocks();
    }

    /// <summary>
    /// Returns the coordinates of docks at the given depth that are on territory value 0 and not
    /// blueprints. The list is unsorted and follows DockIds and then building order.
    /// </summary>
    private List<Vector3Int> GetAllAvialableDocks(int depth = 0)
    {
        List<Vector3Int> ret = new List<Vector3Int>();

        foreach (string docksId in Model.DockIds)
        {
            foreach (Building building in Model.CurrentData.BuildingsDict[docksId])
            {
                if (Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y] == 0 && building.Coordinate.z == depth && !building.Blueprint)
                {
                    ret.Add(building.Coordinate);
                }
            }
        }

        return ret;
    }

    private void SetNextDock(int shift = 1)
    {
        // Cycles through the docks at the current dock's depth. With fewer than two there is
        // nothing to switch to.
        List<Vector3Int> allDocks = GetAllAvialableDocks(curDock.Coordinate.z);

        if (allDocks.Count < 2)
        {
            return;
        }

        int index = allDocks.FindIndex(i => i == curDock.Coordinate);
        index += shift;


        // Adding Count before the modulo keeps the index non-negative. With 3 docks, index 0 and
        // shift -1, the sum is -1 + 3 = 2, and 2 % 3 = 2 wraps to the last dock. If the current
        // dock is not found, FindIndex gives -1, so shift 1 lands on index 0.
        index += allDocks.Count;
        index %= allDocks.Count;

        curZeppelin.ChangeDockInPath(curId, allDocks[index]);
        Controller.ZeppelinWindow.RedrawDocksOnMap();



        // The building is cast to Dock; SetData ignores a null result.
        SetData(Logic.GetBuildingClamp(allDocks[index]) as Dock, curZeppelin, curId);

        Controller.ZeppelinWindow.RedrawRoutes();
    }

    public void SetData(Dock dock, Zeppelin zeppelin, int id)
    {
        if (dock == null)
        {
            return;
        }

        Name.text = dock.DockName;

        // State is stored before RecalcDocks, which reads curZeppelin's depth.
        curDock = dock;
        curId = id;
        curZeppelin = zeppelin;

        ActiveMarker.gameObject.SetActive(id == zeppelin.PathId);


        RecalcDocks();
        // RecalcDocks reattached the listener. It is detached again so that assigning value
        // selects the dock without running DockDropdownChanged.
        DocksDropdown.onValueChanged.RemoveAllListeners();
        DocksDropdown.value = Docks.FindIndex(i => i == dock);
        DocksDropdown.onValueChanged.AddListener(DockDropdownChanged);



        // Each move button shows only when a neighbour exists in that direction. Index 0 has no
        // left neighbour, and the last index has no right one.
        MoveLeft.gameObject.SetActive(id > 0);
        MoveRight.gameObject.SetActive(id < zeppelin.Route.Path.Count - 1);


        NextDock.gameObject.SetActive(Logic.IsMoreThaOneDockAvialable());
        PrevDock.gameObject.SetActive(NextDock.gameObject.activeSelf);


        RedrawDockStorage();
        // Called directly so the icons, the marker and the progress text are correct at once
        // rather than on the next frame.
        LateUpdate();


        // These assignments match the stored flags, so the toggle handlers return early.
        Unload.isOn = curZeppelin.Route.Path[id].UnloadUntilEmpty;
        Load.isOn = curZeppelin.Route.Path[id].LoadUntilFull;

        this.Unload.gameObject.SetActive(!this.curDock.UnloadDisabled);
        this.Load.gameObject.SetActive(!this.curDock.LoadDisabled);

    }


    /// <summary>
    /// Destroys the previous clones and builds one clone per input and output slot. The input set
    /// is skipped when loading is disabled, and the output set when unloading is disabled.
    /// </summary>
    private void RedrawDockStorage()
    {
        foreach (Image image in Inputs)
        {
            DestroyImmediate(image.gameObject);
        }
        foreach (Image image in Outputs)
        {
            DestroyImmediate(image.gameObject);
        }


        Inputs.Clear();
        Outputs.Clear();


        // The prototype is active only while clones are made and is hidden again at the end.
        StorageItemPrototype.gameObject.SetActive(true);

        if (!curDock.LoadDisabled)
        {
            int id = 0;

            foreach (string itemType in curDock.ItemSlotsInput)
            {
                Image currButton = StorageItemPrototype.gameObject.CloneUIElement().GetComponent<Image>();
                Inputs.Add(currButton);


                // Each input clone is moved to the front, so inputs end up in reverse order ahead
                // of the other children. For inputs a, b, the order is b, a. Outputs are appended
                // last in slot order.
                currButton.transform.SetAsFirstSibling();
                Transform icon = currButton.transform.Find("Icon");
                TooltipHelper helper = currButton.gameObject.GetComponent<TooltipHelper>();


                helper.Clear();

                // An empty slot shows the Choose_item sprite and the EMPTY_ITEM_SLOT tooltip key.
                // A filled slot takes its tooltip text and sprite from the item type and the
                // quality at the same index.
                if (string.IsNullOrEmpty(itemType))
                {
                    icon.GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item");
                    helper.Key = "EMPTY_ITEM_SLOT";
                }
                else
                {
                    helper.Text = Logic.GetItemTooltipName(itemType, curDock.QualitySlotsInput[id]);
                    icon.GetComponent<Image>().sprite = Logic.GetItemSprite(itemType, curDock.QualitySlotsInput[id]);
                }


                id++;
            }
        }


        if (!curDock.UnloadDisabled)
        {
            int out_id = 0;

            foreach (string itemType in curDock.ItemSlotsOutput)
            {
                Image currButton = StorageItemPrototype.gameObject.CloneUIElement().GetComponent<Image>();
                Outputs.Add(currButton);


                currButton.transform.SetAsLastSibling();
                Transform icon = currButton.transform.Find("Icon");
                TooltipHelper helper = currButton.gameObject.GetComponent<TooltipHelper>();


                helper.Clear();

                if (string.IsNullOrEmpty(itemType))
                {
                    icon.GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item");
                    helper.Key = "EMPTY_ITEM_SLOT";
                }
                else
                {
                    helper.Text = Logic.GetItemTooltipName(itemType, curDock.QualitySlotsOutput[out_id]);
                    icon.GetComponent<Image>().sprite = Logic.GetItemSprite(itemType, curDock.QualitySlotsOutput[out_id]);
                }


                out_id++;
            }
        }

        StorageItemPrototype.gameObject.SetActive(false);
    }


    /// <summary>
    /// Runs every frame once SetData has bound a zeppelin. Icons are refreshed by slot index, which
    /// relies on Inputs and Outputs holding one clone per slot, as RedrawDockStorage builds them.
    /// </summary>
    private void LateUpdate()
    {
        if (curZeppelin == null)
        {
            return;
        }


        // The lists are empty when loading or unloading is disabled, which skips the refresh for
        // that side.
        if (Inputs.Count > 0)
        {
            for (int i = 0; i < curDock.ItemSlotsInput.Count; i++)
            {
                if (string.IsNullOrEmpty(curDock.ItemSlotsInput[i]))
                {
                    Inputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item");
                }
                else
                {
                    Inputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(curDock.ItemSlotsInput[i], curDock.QualitySlotsInput[i]);
                }
            }
        }


        if (Outputs.Count > 0)
        {
            for (int i = 0; i < curDock.ItemSlotsOutput.Count; i++)
            {
                if (string.IsNullOrEmpty(curDock.ItemSlotsOutput[i]))
                {
                    Outputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite("Choose_item");
                }
                else
                {
                    Outputs[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(curDock.ItemSlotsOutput[i], curDock.QualitySlotsOutput[i]);
                }
            }
        }



        ActiveMarker.gameObject.SetActive(curId == curZeppelin.PathId);


        // The loading or unloading text shows only when the zeppelin is at this dock, this stop is
        // current, and Time has reached CurrentMoveTime. WasDrop picks loading; otherwise the text
        // is unloading.
        if (curZeppelin.Coordinate == curDock.Coordinate && curZeppelin.PathId == curId && curZeppelin.Time == curZeppelin.CurrentMoveTime)
        {
            if (curZeppelin.WasDrop)
            {
                ActiveProgress.text = Localization.TextResources.GetString("ZEPPELIN_LOADING");
            }
            else
            {
                ActiveProgress.text = Localization.TextResources.GetString("ZEPPELIN_UNLOADING");
            }
        }
        else
        {
            // With Time 3 and CurrentMoveTime 10, this shows the localized moving word followed by
            // ": 3 / 10".
            ActiveProgress.text = Localization.TextResources.GetString("ZEPPELIN_MOVING") + ": " + curZeppelin.Time.ToString() + " / " + curZeppelin.CurrentMoveTime.ToString();
        }
    }


}
