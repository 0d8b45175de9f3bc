/*
 * Edits the building selected in the model as a cat dock: its name, three toggles that disable
 * outputs, unloading and loading, and two grids of slot buttons that mirror the dock's incoming
 * and outgoing cat pockets. OnInit binds the scene objects and hooks the controls and the
 * simulation tick. Enabling the window reads Model.SelectedBuilding, rebuilds the slot buttons in
 * SetData and redraws. Every edit writes straight to the dock and clears its PrevSaveValid flag.
 * Redraw refreshes the toggles and slots on each simulation tick while the window is visible.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CatDockWindow : ActiveComponent
{
    /// <summary>
    /// SetData builds exactly Size buttons for each pocket, and Redraw indexes them by slot number,
    /// so the lists must be rebuilt whenever the dock changes.
    /// </summary>
    private List<CatDockItemButton> PocketItems = new List<CatDockItemButton>();
    private List<CatDockItemButton> OutPocketItems = new List<CatDockItemButton>();

    [SceneBind("Panel/CancelButton")]
    public Button CancelButton;

    [SceneBind("Panel/Header/TitleText")]
    public TMP_Text TitleText;

    [SceneBind("Panel/Header/Wiki-transition")]
    public WikiHelper Wiki;

    [SceneBind("Panel/GroupBackUnload/Blocker", true)]
    public RectTransform BlockerUnload;

    [SceneBind("Panel/GroupBackLoad/Blocker", true)]
    public RectTransform BlockerLoad;

    [SceneBind("Panel/GroupBackUnload/Items/ItemProrotype", true)]
    public CatDockItemButton ItemPrototype;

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

    [SceneBind("Panel/DockNameBack/DockNameField/WarningImg")]
    public RectTransform WarningImg;

    public CatDock CurDock;

    protected override void OnInit()
    {
        // Binding must run first, because the listeners below use the bound fields.
        SceneBindContainer.BindObjects(this, transform);

        CancelButton.onClick.AddListener
        (() =>
        {
            Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            Disable();
        }
        );

        // This fires on every simulation tick, even while the window is closed, which is why
        // Redraw returns early when inactive.
        Model.OnSimulationTick.AddListener(Redraw);

        DockNameField.onValueChanged.AddListener(NameChanged);
        DisableOutputs.onValueChanged.AddListener(OutputsChanged);
        DisableLoad.onValueChanged.AddListener(LoadChanged);
        DisableUnload.onValueChanged.AddListener(UnloadChanged);
    }

    private void OutputsChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        CurDock.OutputsDisabled = value;
        CurDock.PrevSaveValid = false;
    }

    private void UnloadChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        CurDock.UnloadDisabled = value;
        CurDock.PrevSaveValid = false;
        // While unloading is disabled, the blocker covers the unload slots and the outgoing pocket
        // is emptied.
        BlockerUnload.gameObject.SetActive(CurDock.UnloadDisabled);
        if (value)
        {
            CurDock.OutCatPocket.Clear();
        }

        Redraw();
    }

    private void LoadChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        CurDock.LoadDisabled = value;
        CurDock.PrevSaveValid = false;
        BlockerLoad.gameObject.SetActive(CurDock.LoadDisabled);
        if (value)
        {
            // Disabling loading empties the pocket behind PocketRef before the slots are redrawn.
            CurDock.PocketRef.Clear();
        }

        Redraw();
    }

    private void NameChanged(string value)
    {
        CurDock.DockName = value;
        CurDock.PrevSaveValid = false;

        CheckWarningName();
    }

    void Update()
    {
        if (gameObject.activeSelf)
        {
            if (Model == null)
            {
                return;
            }
            
            // While the name field has focus, InputFieldSelected is set to 2 every frame, which
            // keeps CameraController from zooming.
            if (DockNameField.isFocused)
            {
                Model.InputFieldSelected = 2;
                return;
            }
        }
    }

    protected override void OnACEnabled()
    {
        Controller.Tooltip.Disable();
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("DOCK");

        // The cast gives null when the selection is not a CatDock; SetData then only removes the
        // old slot buttons.
        SetData(Model.SelectedBuilding as CatDock);

        gameObject.SetActive(true);
        Redraw();
    }

    /// <summary>
    /// Shows the warning when any other building listed under the model's dock ids has the same
    /// name. The current dock is skipped by reference, not by name.
    /// </summary>
    private void CheckWarningName()
    {
        WarningImg.gameObject.SetActive(false);
        foreach (string id in Model.DockIds)
        {
            foreach (var item in Model.CurrentData.BuildingsDict[id])
            {
                if ((item as Dock).DockName == CurDock.DockName && item != CurDock)
                {
                    WarningImg.gameObject.SetActive(true);
                    return;
                }
            }
        }
    }

    protected void SetData(CatDock building)
    {
        CurDock = building;

        if (CurDock != null)
        {
            DockNameField.text = CurDock.DockName;
        }

        foreach (CatDockItemButton item in PocketItems)
        {
            // DestroyImmediate removes the old buttons at once rather than at the end of the
            // frame, before any new clones are made.
            Object.DestroyImmediate(item.gameObject);
        }
        foreach (CatDockItemButton item in OutPocketItems)
        {
            Object.DestroyImmediate(item.gameObject);
        }
        PocketItems.Clear();
        OutPocketItems.Clear();

        if (CurDock == null)
        {
            return;
        }

        // The prototype is active only while cloning, so each clone starts active while the
        // prototype itself never shows as a slot.
        this.ItemPrototype.gameObject.SetActive(true);

        for (int i = 0; i < CurDock.InCatPocket.Size; i++)
        {
            CatDockItemButton elementContainer = UnityUtils.CloneUIElement(this.ItemPrototype.gameObject).GetComponent<CatDockItemButton>();
            PocketItems.Add(elementContainer);
            elementContainer.transform.SetParent(GroupBackLoad);
            elementContainer.Init();
        }

        for (int i = 0; i < CurDock.OutCatPocket.Size; i++)
        {
            CatDockItemButton elementContainer = UnityUtils.CloneUIElement(this.ItemPrototype.gameObject).GetComponent<CatDockItemButton>();
            OutPocketItems.Add(elementContainer);
            elementContainer.Init();
        }

        this.ItemPrototype.gameObject.SetActive(false);
        Redraw();

        CheckWarningName();

        // The title is the localized text for the dock's data id with a _NAME suffix.
        TitleText.text = Localization.TextResources.GetString(CurDock.Data.Id + "_NAME", true);
        Wiki.Key = CurDock.Data.Id;
    }

    protected override void OnACDisabled()
    {
        gameObject.SetActive(false);
        // WindowOpened stays true only while the pocket window is still enabled.
        Model.WindowOpened = Controller.PocketWindow.acEnabled;
    }

    public void ForceRedraw()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // Setting isOn fires onValueChanged only when the state differs, so these lines can
        // re-enter the handlers above with the dock's own value.
        DisableOutputs.isOn = CurDock.OutputsDisabled;
        DisableLoad.isOn = CurDock.LoadDisabled;
        DisableUnload.isOn = CurDock.UnloadDisabled;

        // Slots below TotalCount show entries of Cats; the rest up to Size are shown empty. With
        // Size 4 and TotalCount 2, slots 0 and 1 show Cats[0] and Cats[1], and slots 2 and 3 are
        // empty. A null entry below TotalCount also shows as empty.
        for (int i = 0; i < CurDock.InCatPocket.TotalCount; i++)
        {
            int idRef = i;
            PocketItems[i].SetData(CurDock.InCatPocket.Cats[i],
                                   CurDock.InCatPocket.Cats[i] != null,
                                   CurDock.InCatPocket,
                                   CurDock,
                                   true,
                                   idRef);
        }

        for (int i = CurDock.InCatPocket.TotalCount; i < CurDock.InCatPocket.Size; i++)
        {
            int idRef = i;
            PocketItems[i].SetData(null, false, CurDock.InCatPocket, CurDock, true, idRef);
        }


        // The outgoing pocket uses the same layout, with the input flag false.
        for (int i = 0; i < CurDock.OutCatPocket.TotalCount; i++)
        {
            int idRef = i;
            OutPocketItems[i].SetData(CurDock.OutCatPocket.Cats[i],
                                   CurDock.OutCatPocket.Cats[i] != null,
                                   CurDock.OutCatPocket,
                                   CurDock,
                                   false,
                                   idRef);
        }

        for (int i = CurDock.OutCatPocket.TotalCount; i < CurDock.OutCatPocket.Size; i++)
        {
            int idRef = i;
            OutPocketItems[i].SetData(null, false, CurDock.OutCatPocket, CurDock, false, idRef);
        }
    }
}
