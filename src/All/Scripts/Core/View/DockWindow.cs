/*
 * A window for setting up one Dock: its name, the load, unload and outputs switches, the item
 * downgrade toggles, and one DockItemButton per input and output slot. OnACEnabled binds the
 * selected building through SetData, which rebuilds the slot buttons from ItemPrototype. Redraw
 * then pushes each slot's type, quality and pocket count into the buttons by index. Redraw runs on
 * every simulation tick, from Update when a dock pocket reports PocketUpdated, after the load and
 * unload toggles change, and through ForceRedraw from the slot buttons. It relies on PocketItems
 * and OutPocketItems matching the dock's slot lists in length, which SetData establishes.
 */
using System;
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DockWindow : ActiveComponent
{
    [SceneBind("Panel/CancelButton")] public Button CancelButton;

    [SceneBind("Panel/Header/TitleText")] public TMP_Text TitleText;
    
    [SceneBind("Panel/Header/Wiki-transition")]
    public WikiHelper Wiki;

    /// <summary>
    /// These blocker overlays are shown while unloading or loading is disabled.
    /// </summary>
    [SceneBind("Panel/GroupBackUnload/Blocker", true)]
    public RectTransform BlockerUnload;

    [SceneBind("Panel/GroupBackLoad/Blocker", true)]
    public RectTransform BlockerLoad;

    /// <summary>
    /// The template cloned once per slot; it is active only while SetData clones it.
    /// </summary>
    [SceneBind("Panel/GroupBackUnload/Items/ItemProrotype", true)]
    public DockItemButton ItemPrototype;

    [SceneBind("Panel/GroupBackUnload/DisableOutputs", true)]
    public Toggle DisableOutputs;

    [SceneBind("Panel/GroupBackUnload/DisableUnload", true)]
    public Toggle DisableUnload;

    [SceneBind("Panel/GroupBackLoad/DisableLoad", true)]
    public Toggle DisableLoad;

    [SceneBind("Panel/GroupBackLoad/Items")]
    public RectTransform GroupBackLoad;

    [SceneBind("Panel/DockNameBack/DockNameField")]
    public TMP_InputField DockNameField;

    /// <summary>
    /// The downgrade toggles get their listeners in OnACEnabled, not in OnInit.
    /// </summary>
    [SceneBind("Panel/GroupBackLoad/ItemInDowngrade")]
    public Toggle ItemInDowngrade;

    [SceneBind("Panel/GroupBackUnload/ItemOutDowngrade")]
    public Toggle ItemOutDowngrade;

    [SceneBind("Panel/DockNameBack/DockNameField/WarningImg")]
    public RectTransform WarningImg;

    /// <summary>
    /// The dock on display; most handlers dereference it, so a dock must have been bound first.
    /// </summary>
    public Dock CurDock;
    /// <summary>
    /// Indexed in step with CurDock.ItemSlotsInput, just as OutPocketItems is with ItemSlotsOutput.
    /// </summary>
    private List<DockItemButton> PocketItems = new List<DockItemButton>();
    private List<DockItemButton> OutPocketItems = new List<DockItemButton>();

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        CancelButton.onClick.AddListener(() =>
        {
            Sound.Play("WINDOW_CLOSE_SOUND");
            Disable();
        });
        // Redraw is subscribed for the window's lifetime; it returns early while the window is
        // inactive.
        Model.OnSimulationTick.AddListener(Redraw);

        DockNameField.onValueChanged.AddListener(NameChanged);

        DisableOutputs.onValueChanged.AddListener(OutputsChanged);
        DisableLoad.onValueChanged.AddListener(LoadChanged);
        DisableUnload.onValueChanged.AddListener(UnloadChanged);
    }

    private void ItemDowngradeChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND");
        CurDock.InItemDowngrade = value;
    }

    private void OutItemDowngradeChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND");
        CurDock.OutItemDowngrade = value;
    }

    /// <summary>
    /// Every settings handler here clears PrevSaveValid except the two downgrade handlers.
    /// </summary>
    private void OutputsChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND");
        CurDock.OutputsDisabled = value;
        CurDock.PrevSaveValid = false;
    }

    private void UnloadChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND");
        CurDock.UnloadDisabled = value;
        CurDock.PrevSaveValid = false;

        BlockerUnload.gameObject.SetActive(CurDock.UnloadDisabled);
        // Turning unloading off empties the output pocket and blanks every output slot type;
        // turning it back on restores nothing.
        if (value)
        {
            CurDock.OutDockPocket.Clear();
            for (int i = 0; i < CurDock.ItemSlotsOutput.Count; i++)
            {
                CurDock.ItemSlotsOutput[i] = string.Empty;
            }
        }

        Redraw();
    }

    private void LoadChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND");
        CurDock.LoadDisabled = value;
        CurDock.PrevSaveValid = false;

        BlockerLoad.gameObject.SetActive(CurDock.LoadDisabled);
        // Same as unload: disabling load empties PocketRef and blanks every input slot type.
        if (value)
        {
            CurDock.PocketRef.Clear();
            for (int i = 0; i < CurDock.ItemSlotsInput.Count; i++)
            {
                CurDock.ItemSlotsInput[i] = string.Empty;
            }
        }

        Redraw();
    }

    private void NameChanged(string value)
    {
        CurDock.DockName = value;
        CurDock.PrevSaveValid = false;
        CheckWarningName();
    }

    /// <summary>
    /// While active, reports the focused name field through InputFieldSelected = 2. It redraws
    /// whenever a pocket flag is set; the flags are reset in DOCK_ViewController.Tick, so several
    /// frames may redraw before that.
    /// </summary>
    private void Update()
    {
        if (gameObject.activeSelf)
        {
            if (Model == null)
            {
                return;
            }

            if (DockNameField.isFocused)
            {
                Model.InputFieldSelected = 2;
            }

            if (CurDock.InPocket.PocketUpdated || CurDock.OutDockPocket.PocketUpdated)
            {
                Redraw();
            }
        }
    }

    protected override void OnACEnabled()
    {
        GC.Collect();
        Controller.Tooltip.Disable();
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("DOCK");

        // SetData runs while the window may still be inactive, so its own Redraw can return early;
        // the explicit Redraw after activation is what fills the slots.
        SetData(Model.SelectedBuilding as Dock);
        gameObject.SetActive(true);
        Redraw();

        // Listeners are removed before isOn is assigned, so loading the dock's value does not run
        // the handlers (sound and write-back); they are added again afterwards.
        ItemInDowngrade.onValueChanged.RemoveAllListeners();
        ItemInDowngrade.isOn = CurDock.InItemDowngrade;
        ItemInDowngrade.onValueChanged.AddListener(ItemDowngradeChanged);

        ItemOutDowngrade.onValueChanged.RemoveAllListeners();
        ItemOutDowngrade.isOn = CurDock.OutItemDowngrade;
        ItemOutDowngrade.onValueChanged.AddListener(OutItemDowngradeChanged);
    }

    /// <summary>
    /// Hides the warning, then shows it for the first building under any dock id that is a
    /// different Dock with the same name. For example, two docks both named "A" show it. Each entry
    /// is cast to Dock.
    /// </summary>
    private void CheckWarningName()
    {
        WarningImg.gameObject.SetActive(false);
        // проходим все доки
        foreach (string id in Model.DockIds)
        {
            // для всех доков с этим id проходим список зданий
            foreach (var b in Model.CurrentData.BuildingsDict[id]) // перебор доков
            {
                var dLocal = b as Dock;
                // Док с таким именем уже существует
                if (dLocal.DockName == CurDock.DockName && b != CurDock)
                {
                    WarningImg.gameObject.SetActive(true);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Destroys the previous buttons before checking for null, so binding null leaves an empty
    /// window. Otherwise it clones one button per slot; only input buttons are reparented under
    /// GroupBackLoad.
    /// </summary>
    protected void SetData(Dock building)
    {
        CurDock = building;
        DockNameField.text = CurDock.DockName;

        foreach (var item in PocketItems)
        {
            DestroyImmediate(item.gameObject);
        }

        foreach (var item in OutPocketItems)
        {
            DestroyImmediate(item.gameObject);
        }

        PocketItems.Clear();
        OutPocketItems.Clear();
        
        if (CurDock == null)
        {
            return;
        }

        ItemPrototype.gameObject.SetActive(true);

        foreach (var item in CurDock.ItemSlotsInput)
        {
            var itemInPockets = UnityUtils.CloneUIElement(ItemPrototype.gameObject)
                .GetComponent<DockItemButton>();
            PocketItems.Add(itemInPockets);
            itemInPockets.transform.SetParent(GroupBackLoad);
            itemInPockets.Init();
        }

        foreach (var item in CurDock.ItemSlotsOutput)
        {
            var outItemSlot = UnityUtils.CloneUIElement(ItemPrototype.gameObject)
                .GetComponent<DockItemButton>();
            OutPocketItems.Add(outItemSlot);
            outItemSlot.Init();
        }

        ItemPrototype.gameObject.SetActive(false);

        Redraw();
        CheckWarningName();

        // The title comes from the localized "<Id>_NAME" string, and the wiki key is the dock data
        // id.
        TitleText.text = TextResources.GetString($"{CurDock.Data.Id}_NAME");
        Wiki.Key = CurDock.Data.Id;
    }

    protected override void OnACDisabled()
    {
        gameObject.SetActive(false);
        // WindowOpened stays true if the pocket window is still open.
        Model.WindowOpened = Controller.PocketWindow.acEnabled;
    }

    public void ForceRedraw()
    {
        Redraw();
    }

    /// <summary>
    /// Syncs the three toggles, then counts each slot's type and quality in the dock pocket; for
    /// example, slot "X" at quality 1 with 3 in InPocket gets count 3 and is active.
    /// </summary>
    protected override void Redraw()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        DisableOutputs.isOn = CurDock.OutputsDisabled;
        DisableLoad.isOn = CurDock.LoadDisabled;
        DisableUnload.isOn = CurDock.UnloadDisabled;

        int i = 0;
        foreach (var item in CurDock.ItemSlotsInput)
        {
            int count = CurDock.InPocket.Count(item, CurDock.QualitySlotsInput[i]);
            // j is a per-iteration copy of the index passed as the button's slot id.
            var j = i;
            PocketItems[i].SetData(item, CurDock.QualitySlotsInput[i], count, count > 0,
                CurDock.PocketRef, CurDock, true, j);
            i++;
        }

        i = 0;
        foreach (var item in CurDock.ItemSlotsOutput)
        {
            int count = CurDock.OutDockPocket.Count(item, CurDock.QualitySlotsOutput[i]);
            var j = i;
            OutPocketItems[i].SetData(item, CurDock.QualitySlotsOutput[i], count, count > 0,
                CurDock.OutDockPocket, CurDock, false, j);
            i++;
        }
    }
}
