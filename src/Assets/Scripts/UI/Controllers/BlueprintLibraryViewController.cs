/*
 * Runs the blueprint library window: it lists blueprint schemes from either the current-data or
 * the global-data library in collapsible favorites, normal and premade sections, and shows a
 * detail panel for one selected scheme. SetDetailsScheme keeps the library object in
 * BaseDetailScheme and puts a clone in DetailScheme. Rotate, flip and layer deletion change only
 * the clone and set AnyChanges, until Apply writes the clone back by Id or Cancel re-clones it.
 * Name, description and favorite edits go straight into both copies. Export puts a scheme on the
 * clipboard as plain JSON or as base64 of gzip, and Import accepts either form. OnInit binds the
 * scene fields and wires every button, and RedrawGlobalLocalState rebuilds the pooled rows and
 * sizes the scroll content.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using GZipStream = System.IO.Compression.GZipStream;

/// <summary>
/// Window controller for the blueprint library. Every SceneBind field below is filled by
/// SceneBindContainer.BindObjects in OnInit, so none of them can be used before OnInit has run.
/// </summary>
public class BlueprintLibraryViewController : WindowController
{
    #region SCENE REFERENCES
#pragma warning disable 0649

    [SceneBind("Panel/Exit")] Button Exit;

    /// <summary>
    /// Confirmation popup for deleting a blueprint; DeleteAccept and DeleteCancel both hide it
    /// again.
    /// </summary>
    [SceneBind("Panel/DeleteBlueprint")] public Image DeleteBlueprint;
    [SceneBind("Panel/DeleteBlueprint/BlueprintImg")] public Image DeleteBlueprintBlueprintImg;
    [SceneBind("Panel/DeleteBlueprint/DeleteBlueprintBtn")] Button DeleteBlueprintBtn;
    [SceneBind("Panel/DeleteBlueprint/CancelBtn")] Button DeleteBlueprintCancelBtn;

    [SceneBind("Panel/ToGlobal")] Button ToGlobal;
    [SceneBind("Panel/ToLocal")] Button ToLocal;
    [SceneBind("Panel/Global")] RectTransform Global;
    [SceneBind("Panel/Import/ImportField")] TMP_InputField ImportField;
    [SceneBind("Panel/Import/ImportField/")] Button BlueprintEnter;
    [SceneBind("Panel/Local")] RectTransform Local;

    /// <summary>
    /// Template row that Redraw clones into the Blueprints pool. OnInit measures its height for the
    /// content size and then hides it.
    /// </summary>
    [SceneBind("Panel/Items/Viewport/Content/BlueprintSchemePrototype", true)] BlueprintInLibraryView BlueprintSchemePrototype;
    [SceneBind("Panel/Items/Viewport/Content/FavoritesHead")] RectTransform FavoritesHead;
    [SceneBind("Panel/Items/Viewport/Content/NotFavoritesHead")] RectTransform NotFavoritesHead;
    [SceneBind("Panel/Items/Viewport/Content/PremadeHead")] RectTransform PremadeHead;

    [SceneBind("Panel/Items/Viewport/Content/FavoritesHead")] Button FavoritesHeadBtn;
    [SceneBind("Panel/Items/Viewport/Content/NotFavoritesHead")] Button NotFavoritesHeadBtn;
    [SceneBind("Panel/Items/Viewport/Content/NoPremadeBlueprints")] RectTransform NoPremadeBlueprints;
    [SceneBind("Panel/Items/Viewport/Content/NoBlueprints")] RectTransform NoBlueprints;
    [SceneBind("Panel/Items/Viewport/Content/NoFavBlueprints")] RectTransform NoFavBlueprints;
    [SceneBind("Panel/Items/Viewport/Content/PremadeHead/HideShowImg")] RectTransform PremadeHeadArrow;
    [SceneBind("Panel/Items/Viewport/Content/FavoritesHead/HideShowImg")] RectTransform FavoritesHeadBtnArrow;
    [SceneBind("Panel/Items/Viewport/Content/NotFavoritesHead/HideShowImg")] RectTransform NotFavoritesHeadBtnArrow;
    [SceneBind("Panel/Items/Viewport/Content/PremadeHead")] Button PremadeHeadBtn;

    [SceneBind("Panel/Items/Viewport/Content")] RectTransform Content;

    [SceneBind("DetailPanel")] public RectTransform DetailPanel;
    [SceneBind("SaveWarning")] public RectTransform SaveWarning;
    [SceneBind("SaveWarning/Panel/Exit")] public Button SaveWarningExit;
    [SceneBind("SaveWarning/Panel/SaveBtn")] public Button SaveWarningSaveBtn;
    [SceneBind("SaveWarning/Panel/IgnoreBtn")] public Button SaveWarningIgnoreBtn;
    [SceneBind("DetailPanel/Map")] public BlueprintSchemeToImage Map;
    [SceneBind("DetailPanel/UpDown")] public Button UpDown;
    [SceneBind("DetailPanel/MapBack")] public Image MapBack;
    [SceneBind("DetailPanel/DeleteUnderground")] public Button DeleteUnderground;
    [SceneBind("DetailPanel/Export")] public Button ExportBtn;
    [SceneBind("DetailPanel/ExportJson")] public Button ExportJsonBtn;
    [SceneBind("DetailPanel/Duplicate")] public Button DuplicateBtn;
    [SceneBind("DetailPanel/DeleteSurface")] public Button DeleteSurface;
    [SceneBind("DetailPanel/RotateRight")] public Button RotateRight;
    [SceneBind("DetailPanel/FlipLayers")] public Button FlipLayers;
    [SceneBind("DetailPanel/RotateLeft")] public Button RotateLeft;
    [SceneBind("DetailPanel/CancelButton")] public Button CancelButton;
    /// <summary>
    /// Apply button, visible only while AnyChanges is true. It copies DetailScheme into every
    /// library entry with the same Id.
    /// </summary>
    [SceneBind("DetailPanel/ApllyBtn")] public Button ApllyBtn;
    [SceneBind("DetailPanel/CancelBtn")] Button CancelSaveBtn;
    [SceneBind("DetailPanel/NameField")] TMP_InputField NameField;
    [SceneBind("DetailPanel/AddToFavorites")] Toggle AddToFavorites;
    [SceneBind("DetailPanel/DescriptionField")] TMP_InputField DescriptionField;
    [SceneBind("DetailPanel/NameBack/Name")] TMP_Text Name;
    [SceneBind("DetailPanel/DescriptionBack/Description")] TMP_Text Description;
    [SceneBind("DetailPanel/Buildings/Viewport/Content")] RectTransform BuildingsContent;
    [SceneBind("DetailPanel/Buildings/Viewport/Content/BuildingPrototype")] RectTransform BuildingPrototype;
    [SceneBind("DetailPanel/Buildings/Viewport/Content/Unresearched")] RectTransform Unresearched;
    [SceneBind("DetailPanel/Buildings/Viewport/Content/Researched")] RectTransform Researched;

#pragma warning restore 0649
    #endregion


    /// <summary>
    /// True selects Model.CurrentData.BlueprintLibrary and false selects
    /// Model.GlobalData.BlueprintLibrary. Import, Duplicate, DeleteAccept and Redraw all read this
    /// flag to decide which list they touch.
    /// </summary>
    private bool LocalState = true;
    /// <summary>
    /// Content size captured in OnInit. Its width is reused on every redraw, and its height is the
    /// minimum the list content may shrink to.
    /// </summary>
    private Vector2 defaultSizeDelta = Vector2.zero;
    private Vector2 prefabSizeDelta = Vector2.zero;

    /// <summary>
    /// Number of rows Redraw filled on its last run. Favorites are counted twice, once in their own
    /// section and once under normal or premade. RedrawGlobalLocalState reads it afterwards to size
    /// the content.
    /// </summary>
    private int blueprintsCou = 0;
    /// <summary>
    /// Pool of row views. It only grows, and rows past blueprintsCou are hidden instead of
    /// destroyed.
    /// </summary>
    public List<BlueprintInLibraryView> Blueprints = new List<BlueprintInLibraryView>();
    /// <summary>
    /// Pool of building rows in the detail panel, reused in the same grow-only way by
    /// UpdateDetails.
    /// </summary>
    private List<GameObject> DetailBuildings = new List<GameObject>();

    /// <summary>
    /// Working clone that rotate, flip and layer deletion modify. It replaces library entries only
    /// through Apply or through Save in the save warning.
    /// </summary>
    public BlueprintScheme DetailScheme;
    /// <summary>
    /// The library object the detail panel was opened on. CancelSaveBtn re-clones from it, and
    /// Export serializes it.
    /// </summary>
    public BlueprintScheme BaseDetailScheme;
    /// <summary>
    /// Not assigned in this class. DeleteAccept removes whatever it holds from the active library.
    /// </summary>
    public BlueprintScheme DeleteScheme;
    /// <summary>
    /// Set only by the structural edits (layer delete, rotate, flip). While it is true, Exit and
    /// Cancel show SaveWarning instead of closing.
    /// </summary>
    public bool AnyChanges = false;

    private bool ShowFavorites = true;
    private bool ShowNormal = true;
    private bool ShowPremade = true;

    /// <summary>
    /// Layer shown in the detail map: 0 is the surface and 1 is underground. UpDown toggles it with
    /// 1 - ShowDepth.
    /// </summary>
    public int ShowDepth = 0;

    #region SIMPLE OPERATIONS
    /// <summary>
    /// Removes DeleteScheme from the active library. If the detail panel shows a scheme with the
    /// same Id, the panel is closed as well. It then rebuilds the list.
    /// </summary>
    private void DeleteAccept()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        List<BlueprintScheme> lib = ActiveComponent.Model.CurrentData.BlueprintLibrary;
        if (!LocalState)
            lib = ActiveComponent.Model.GlobalData.BlueprintLibrary;

        lib.Remove(DeleteScheme);

        // Compares by Id rather than by reference, so the panel also closes when it holds a clone
        // of the deleted entry.
        if (ActiveComponent.Controller.BlueprintLibrary.BaseDetailScheme != null && ActiveComponent.Controller.BlueprintLibrary.BaseDetailScheme.Id == DeleteScheme.Id)
            ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.SetActive(false);

        DeleteBlueprint.gameObject.SetActive(false);
        ForceRedraw();
    }
    private void DeleteCancel()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        DeleteBlueprint.gameObject.SetActive(false);
    }

    /// <summary>
    /// Each of the three section headers flips its own visibility flag and rebuilds the list; the
    /// header arrow is mirrored in RedrawGlobalLocalState.
    /// </summary>
    void ShowFavChanged()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        ShowFavorites = !ShowFavorites;
        ForceRedraw();
    }
    void ShowNormalChanged()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        ShowNormal = !ShowNormal;
        ForceRedraw();
    }
    void ShowPremadeChanged()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        ShowPremade = !ShowPremade;
        ForceRedraw();
    }

    /// <summary>
    /// Pushes DetailScheme into every detail widget. Premade schemes (non-empty PreMadeId) get
    /// read-only name and description and no editing buttons. It also rebuilds the per-building
    /// list grouped by building Id.
    /// </summary>
    public void UpdateDetails()
    {
        NameField.text = DetailScheme.Name;
        Name.text = DetailScheme.Name;
        DescriptionField.text = DetailScheme.Description;
        Description.text = DetailScheme.Description;

        NameField.gameObject.SetActive(string.IsNullOrEmpty(DetailScheme.PreMadeId));
        DescriptionField.gameObject.SetActive(string.IsNullOrEmpty(DetailScheme.PreMadeId));

        // The third argument tells the map whether the scheme is editable, using the same premade
        // test as the widgets above.
        Map.SetScheme(DetailScheme, ShowDepth, string.IsNullOrEmpty(DetailScheme.PreMadeId));

        UpDown.gameObject.SetActive(DetailScheme.BothLayers);
        // Layer deletion is offered only when both layers are used, so a scheme always keeps at
        // least one layer.
        DeleteUnderground.gameObject.SetActive(DetailScheme.BothLayers && string.IsNullOrEmpty(DetailScheme.PreMadeId));
        DeleteSurface.gameObject.SetActive(DetailScheme.BothLayers && string.IsNullOrEmpty(DetailScheme.PreMadeId));
        FlipLayers.gameObject.SetActive(DetailScheme.Invertable && string.IsNullOrEmpty(DetailScheme.PreMadeId));
        RotateLeft.gameObject.SetActive(string.IsNullOrEmpty(DetailScheme.PreMadeId));
        RotateRight.gameObject.SetActive(string.IsNullOrEmpty(DetailScheme.PreMadeId));
        ApllyBtn.gameObject.SetActive(AnyChanges);
        CancelSaveBtn.gameObject.SetActive(AnyChanges);

        // Background choice: a two-layer scheme follows ShowDepth, an empty one gets the surface,
        // and a one-layer scheme follows its first building's z. For example, a scheme whose first
        // building has z == 1 gets the underground sprite.
        if (DetailScheme.BothLayers)
        {
            MapBack.sprite = ShowDepth == 0 ? Logic.GetSprite("Map/GROUND_0_8_2") : Logic.GetSprite("Map/UNDERGROUND_0_8_1");
        }
        else if (DetailScheme.Buildings.Count == 0)
        {
            MapBack.sprite = Logic.GetSprite("Map/GROUND_0_8_2");
        }
        else if (DetailScheme.Buildings[0].Coordinate.z == 1)
        {
            MapBack.sprite = Logic.GetSprite("Map/UNDERGROUND_0_8_1");
        }
        else
        {
            MapBack.sprite = Logic.GetSprite("Map/GROUND_0_8_2");
        }

        // Counts buildings per data Id. For example, two buildings with Id A and one with Id B
        // give {A: 2, B: 1}, so two rows are shown, labelled "x2" and "x1".
        Dictionary<string, int> data = new Dictionary<string, int>();
        foreach (var i in DetailScheme.Buildings)
        {
            data.TryAdd(i.Data.Id, 0);
            int curCount = data[i.Data.Id] + 1;
            data[i.Data.Id] = curCount;
        }

        // The prototype is switched on only while this method runs and off again at the end, so it
        // never shows as a row itself.
        BuildingPrototype.gameObject.SetActive(true);
        // Grows the pool to one row per distinct building Id; existing rows are reused.
        for (int i = DetailBuildings.Count; i < data.Count; i++)
        {
            var go = UnityUtils.CloneUIElement(BuildingPrototype.gameObject);
            DetailBuildings.Add(go);
        }

        // The blueprint dictionary decides per Id whether the building is researched. That choice
        // drives the wiki link, the lock icon, the name colour and which header the row goes
        // under.
        var keys = data.Keys.ToList();
        var blueprints = Logic.GetBlueprints();
        int lockedCount = 0;
        for (int i = 0; i < keys.Count; i++)
        {
            DetailBuildings[i].gameObject.SetActive(true);
            var building = DetailBuildings[i];
            var Icon = building.transform.Find("Icon");
            Icon.GetComponent<Image>().sprite = Logic.GetBuildingIcon(keys[i], false);
            Icon.GetComponent<TooltipHelper>().Key = keys[i] + "_NAME";
            var wikiHelper = Icon.GetComponent<WikiHelper>();
            // Only researched buildings get a wiki link; the icon's first child is shown exactly
            // when the link is off.
            wikiHelper.enabled = blueprints.ContainsKey(keys[i]); ;
            if (wikiHelper.enabled)
            {
                wikiHelper.Key = keys[i];
            }
            Icon.transform.GetChild(0).gameObject.SetActive(!wikiHelper.enabled);

            var Name = building.transform.Find("Name").GetComponent<TMP_Text>();
            if (blueprints.ContainsKey(keys[i]))
            {
                Name.text = Localization.TextResources.GetString(keys[i] + "_NAME");
                // Placing the row right after its header means the rows of each group end up in
                // reverse key order, each new row pushing the earlier ones down.
                building.transform.SetSiblingIndex(Researched.transform.GetSiblingIndex() + 1);
            }
            else
            {
                lockedCount++;
                Name.text = Logic.ColorTransform("LOCKED_BLUEPRINT", Localization.TextResources.GetString(keys[i] + "_NAME"));
                building.transform.SetSiblingIndex(Unresearched.transform.GetSiblingIndex() + 1);
            }
            Name.text += " - x" + data[keys[i]];
        }
        // Height is the row count times the height of the first pooled row, plus each visible
        // header. For example, 3 rows of 50 with both headers of 30 gives 210.
        var res = new Vector2(BuildingsContent.sizeDelta.x, keys.Count == 0 ? 0 : keys.Count * DetailBuildings[0].GetComponent<RectTransform>().rect.height);

        Unresearched.gameObject.SetActive(lockedCount != 0);
        if (lockedCount != 0)
        {
            res.y += Unresearched.rect.height;
        }
        Researched.gameObject.SetActive(lockedCount != keys.Count);
        if (lockedCount != keys.Count)
        {
            res.y += Researched.rect.height;
        }
        BuildingsContent.sizeDelta = res;

        // Hides pooled rows left over from a scheme with more distinct buildings.
        for (int i = data.Count; i < DetailBuildings.Count; i++)
        {
            DetailBuildings[i].gameObject.SetActive(false);
        }

        BuildingPrototype.gameObject.SetActive(false);
    }

    /// <summary>
    /// Opens the detail panel on a scheme. It clears AnyChanges, stores the library object as the
    /// base and edits a fresh clone. The open sound plays only when the panel was hidden.
    /// </summary>
    public void SetDetailsScheme(BlueprintScheme scheme)
    {
        if (!DetailPanel.gameObject.activeSelf)
            ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);

        AnyChanges = false;
        // Listeners are removed before isOn is set, because setting Toggle.isOn raises
        // onValueChanged. Without this, opening a scheme would run FavoritesChanged and mark it as
        // changed.
        AddToFavorites.onValueChanged.RemoveAllListeners();

        AddToFavorites.isOn = scheme.Favorite;
        AddToFavorites.onValueChanged.AddListener(FavoritesChanged);
        BaseDetailScheme = scheme;
        DetailScheme = Logic.Clone(scheme);

        DetailPanel.gameObject.SetActive(true);
        UpdateDetails();
    }


    /// <summary>
    /// Per frame, while the detail panel is open, it maps the key groups onto the visible buttons
    /// through onClick.Invoke, so keys obey the same premade and layer rules as the buttons.
    /// </summary>
    private void Update()
    {
        if (!isInited)
            return;

        if (DetailPanel.gameObject.activeSelf)
        {
            if (Helper.CheckGroupPressedDown("KEYS_ROTATE_RIGHT") && RotateRight.gameObject.activeSelf)
            {
                // Holding the rotate-left group while the rotate-right group is pressed rotates
                // left instead.
                if (Helper.CheckGroupPressed("KEYS_ROTATE_LEFT"))
                {
                    RotateLeft.onClick.Invoke();
                }
                else
                {
                    RotateRight.onClick.Invoke();
                }
            }

            if (Helper.CheckGroupPressedDown("KEYS_LAYER") && UpDown.gameObject.activeSelf)
            {
                UpDown.onClick.Invoke();
            }

            if (Helper.CheckGroupPressedDown("KEYS_INVERT_BLUEPRINT") && FlipLayers.gameObject.activeSelf)
            {
                FlipLayers.onClick.Invoke();
            }
        }

        // Sets Model.InputFieldSelected to 2 every frame one of the three text fields has focus.
        if (NameField.isFocused)
            ActiveComponent.Model.InputFieldSelected = 2;

        if (DescriptionField.isFocused)
            ActiveComponent.Model.InputFieldSelected = 2;

        if (ImportField.isFocused)
            ActiveComponent.Model.InputFieldSelected = 2;

    }

    /// <summary>
    /// Repeats the same focus check after all Update calls of the frame have run.
    /// </summary>
    void LateUpdate()
    {
        if (!isInited)
            return;

        if (NameField.isFocused)
            ActiveComponent.Model.InputFieldSelected = 2;

        if (DescriptionField.isFocused)
            ActiveComponent.Model.InputFieldSelected = 2;

        if (ImportField.isFocused)
            ActiveComponent.Model.InputFieldSelected = 2;
    }

    /// <summary>
    /// Description edits go straight into both the working clone and the library object and clear
    /// PrevSaveValid on both. They do not set AnyChanges, so no Apply is needed for them.
    /// </summary>
    void DescriptionChanged(string value)
    {
        this.Description.text = value;
        DetailScheme.Description = value;
        DetailScheme.PrevSaveValid = false;

        BaseDetailScheme.Description = value;
        BaseDetailScheme.PrevSaveValid = false;
    }
    /// <summary>
    /// Favorite changes are written to both copies at once and rebuild the list, so the scheme
    /// moves into or out of the favorites section right away.
    /// </summary>
    void FavoritesChanged(bool value)
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        DetailScheme.Favorite = value;

        BaseDetailScheme.Favorite = value;
        BaseDetailScheme.PrevSaveValid = false;

        ForceRedraw();
    }
    /// <summary>
    /// Renames both copies directly, like DescriptionChanged, and mirrors the new name into every
    /// list row showing the library object.
    /// </summary>
    void NameChanged(string value)
    {
        // An unchanged name, such as the one UpdateDetails writes back into the field, returns
        // here without touching the rows.
        if (BaseDetailScheme.Name == value)
            return;
        this.Name.text = value;
        DetailScheme.Name = value;
        DetailScheme.PrevSaveValid = false;

        BaseDetailScheme.Name = value;
        BaseDetailScheme.PrevSaveValid = false;

        foreach (var i in Blueprints)
        {
            if (i.CurScheme == BaseDetailScheme)
            {
                i.NameField.text = value;
                ActiveComponent.Model.InputFieldSelected = 2;
            }
        }
    }


    /// <summary>
    /// Encodes the string with the save encoding and gzip-compresses it into a byte array.
    /// </summary>
    public byte[] Zip(string str)
    {
        using (var inMemoryCopy = new System.IO.MemoryStream(ClientDataController.GetSaveEncoding().GetBytes(str)))
        using (var gzipMemoryCopy = new System.IO.MemoryStream())
        {
            // The inner using closes the gzip stream before ToArray, which flushes the remaining
            // compressed bytes and the gzip trailer. MemoryStream.ToArray still works after the
            // stream is closed.
            using (var gzs = new GZipStream(gzipMemoryCopy, System.IO.Compression.CompressionMode.Compress))
            {
                CopyTo(inMemoryCopy, gzs);
            }
            return gzipMemoryCopy.ToArray();
        }
    }
    /// <summary>
    /// Serializes the stored library object, not the working clone, so unapplied rotations or layer
    /// deletions are not exported. The output is the base64 of the gzipped JSON, placed on the
    /// system clipboard.
    /// </summary>
    private void Export()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        string res = Logic.SerializeObject(BaseDetailScheme);

        GUIUtility.systemCopyBuffer = System.Convert.ToBase64String(Zip(res));
    }

    /// <summary>
    /// Same source as Export, but copies the JSON text uncompressed.
    /// </summary>
    private void ExportJson()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        string res = Logic.SerializeObject(BaseDetailScheme);

        GUIUtility.systemCopyBuffer = res;
    }

    /// <summary>
    /// Adds a copy of the shown scheme to the active library with a localized suffix on its name.
    /// It takes the next Id from the global counter and then increments the counter, so each copy
    /// gets a fresh Id.
    /// </summary>
    private void Duplicate()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);

        var lib = ActiveComponent.Model.CurrentData.BlueprintLibrary;
        if (!LocalState) lib = ActiveComponent.Model.GlobalData.BlueprintLibrary;

        var newBlp = Logic.Clone(BaseDetailScheme);
        newBlp.Name += " " + Localization.TextResources.GetString("ROUTE_COPY");
        newBlp.Id = ActiveComponent.Model.GlobalData.BlueprintSchemeId.ToString();
        ActiveComponent.Model.GlobalData.BlueprintSchemeId++;
        // The copy is never a favorite and never premade, so duplicating a premade scheme yields
        // an editable normal entry.
        newBlp.Favorite = false;
        newBlp.PreMadeId = string.Empty;
        lib.Add(newBlp);
        ForceRedraw();
    }
    #endregion

    /// <summary>
    /// Binds the scene references and then wires every button, field and toggle. The prototype row
    /// is measured before it is hidden, because prefabSizeDelta sets the height of every list row.
    /// </summary>
    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        Exit.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            // With unsaved structural edits, Exit opens the save warning instead of closing the
            // window.
            if (AnyChanges)
            {
                ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
                SaveWarning.gameObject.SetActive(true);
            }
            else
            {
                ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
                Disable();
                ActiveComponent.Model.OnBuildingWindowClosed.Invoke();
            }
        });
        ToLocal.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            SwitchState();
        });
        ToGlobal.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            SwitchState();
        });
        SaveWarningExit.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            SaveWarning.gameObject.SetActive(false);
        });
        Map.Init();
        DeleteBlueprint.gameObject.SetActive(false);
        DeleteBlueprintCancelBtn.onClick.AddListener(DeleteCancel);
        DeleteBlueprintBtn.onClick.AddListener(DeleteAccept);
        PremadeHeadBtn.onClick.AddListener(ShowPremadeChanged);
        FavoritesHeadBtn.onClick.AddListener(ShowFavChanged);
        NotFavoritesHeadBtn.onClick.AddListener(ShowNormalChanged);
        ExportBtn.onClick.AddListener(Export);
        ExportJsonBtn.onClick.AddListener(ExportJson);
        DuplicateBtn.onClick.AddListener(Duplicate);
        NameField.onValueChanged.AddListener(NameChanged);
        DescriptionField.onValueChanged.AddListener(DescriptionChanged);
        BlueprintEnter.onClick.AddListener(Import);
        defaultSizeDelta = Content.sizeDelta;
        var tempRectTransform = BlueprintSchemePrototype.transform.GetComponent<RectTransform>();
        prefabSizeDelta = new Vector2(tempRectTransform.rect.width, tempRectTransform.rect.height);
        BlueprintSchemePrototype.gameObject.SetActive(false);
        // Closes only the detail panel, and clears the selection mark on every row. Unsaved edits
        // again go through the save warning.
        CancelButton.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            if (AnyChanges)
            {
                ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
                SaveWarning.gameObject.SetActive(true);
            }
            else
            {
                ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
                DetailPanel.gameObject.SetActive(false);
                foreach (var i in Blueprints)
                {
                    i.Selected.gameObject.SetActive(false);
                }
            }
        });
        // Removes the underground layer from the clone. ShowDepth goes back to 0 because only the
        // surface is left to show.
        DeleteUnderground.onClick.AddListener(() =>
        {
            AnyChanges = true;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            ShowDepth = 0;
            DetailScheme.DeleteLayer(1);
            UpdateDetails();
        });
        // Removes the surface layer. ShowDepth is reset to 0 here too; UpdateDetails then picks
        // the background from the remaining buildings' z.
        DeleteSurface.onClick.AddListener(() =>
        {
            AnyChanges = true;
            ShowDepth = 0;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DetailScheme.DeleteLayer(0);
            UpdateDetails();
        });
        RotateLeft.onClick.AddListener(() =>
        {
            AnyChanges = true;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DetailScheme.Rotate(false);
            UpdateDetails();
        });
        RotateRight.onClick.AddListener(() =>
        {
            AnyChanges = true;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DetailScheme.Rotate(true);
            UpdateDetails();
        });
        FlipLayers.onClick.AddListener(() =>
        {
            AnyChanges = true;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DetailScheme.Invert();
            UpdateDetails();
        });
        // Flips between 0 and 1, so pressing it twice returns to the same layer.
        UpDown.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            ShowDepth = 1 - ShowDepth;
            UpdateDetails();
        });
        // Writes the working clone over every entry with the same Id in both libraries. It then
        // reopens the panel on that clone through SetDetailsScheme, which makes it the new base
        // and edits a fresh clone, so later edits do not touch the stored object.
        ApllyBtn.onClick.AddListener(() =>
        {
            AnyChanges = false;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            int ind = ActiveComponent.Model.CurrentData.BlueprintLibrary.FindIndex(i => i.Id == DetailScheme.Id);
            if (ind != -1)
                ActiveComponent.Model.CurrentData.BlueprintLibrary[ind] = DetailScheme;

            ind = ActiveComponent.Model.GlobalData.BlueprintLibrary.FindIndex(i => i.Id == DetailScheme.Id);
            if (ind != -1)
                ActiveComponent.Model.GlobalData.BlueprintLibrary[ind] = DetailScheme;

            ForceRedraw();
            SetDetailsScheme(DetailScheme);
            ActiveComponent.Controller.ToolsView.RedrawFavorites();
            ActiveComponent.Controller.Tooltip.DisableTooltip();
        });
        // Drops the structural edits by cloning the base again. Name, description and favorite
        // changes were already written to the base and stay.
        CancelSaveBtn.onClick.AddListener(() =>
        {
            AnyChanges = false;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            DetailScheme = Logic.Clone(BaseDetailScheme);
            UpdateDetails();
            ActiveComponent.Controller.Tooltip.DisableTooltip();
        });
        // Discards the edits and closes the detail panel, leaving the library untouched; the
        // window itself stays open.
        SaveWarningIgnoreBtn.onClick.AddListener(() =>
        {
            AnyChanges = false;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            DetailPanel.gameObject.SetActive(false);
            foreach (var i in Blueprints)
            {
                i.Selected.gameObject.SetActive(false);
            }
            ActiveComponent.Controller.Tooltip.DisableTooltip();
            SaveWarning.gameObject.SetActive(false);
        });
        // Saves like Apply, then closes the warning and the detail panel and clears all row
        // selections.
        SaveWarningSaveBtn.onClick.AddListener(() =>
        {
            AnyChanges = false;
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            ActiveComponent.Controller.Tooltip.DisableTooltip();
            int ind = ActiveComponent.Model.CurrentData.BlueprintLibrary.FindIndex(i => i.Id == DetailScheme.Id);
            if (ind != -1)
                ActiveComponent.Model.CurrentData.BlueprintLibrary[ind] = DetailScheme;

            ind = ActiveComponent.Model.GlobalData.BlueprintLibrary.FindIndex(i => i.Id == DetailScheme.Id);
            if (ind != -1)
                ActiveComponent.Model.GlobalData.BlueprintLibrary[ind] = DetailScheme;

            ForceRedraw();
            SaveWarning.gameObject.SetActive(false);
            DetailPanel.gameObject.SetActive(false);
            foreach (var i in Blueprints)
            {
                i.Selected.gameObject.SetActive(false);
            }
            ActiveComponent.Controller.ToolsView.RedrawFavorites();
        });
    }

    /// <summary>
    /// Copies src to dest in chunks of 4096 * 128 = 524288 bytes until Read returns 0.
    /// </summary>
    public void CopyTo(System.IO.Stream src, System.IO.Stream dest)
    {
        var bytes = new byte[4096 * 128];

        int cnt;

        while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
        {
            dest.Write(bytes, 0, cnt);
        }
    }

    /// <summary>
    /// Reverses Zip: it gunzips the bytes and decodes the result as UTF-8.
    /// </summary>
    public string Unzip(byte[] bytes)
    {
        using (var msi = new System.IO.MemoryStream(bytes))
        using (var mso = new System.IO.MemoryStream())
        {
            using (var gs = new GZipStream(msi, System.IO.Compression.CompressionMode.Decompress))
            {
                CopyTo(gs, mso);
            }
            return System.Text.Encoding.UTF8.GetString(mso.ToArray());
        }
    }
    /// <summary>
    /// Parses the import field first as base64 of gzipped JSON. If any step throws, it tries the
    /// text as plain JSON. If both fail, elem stays null and the fail sound plays.
    /// </summary>
    private void Import()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        string text = ImportField.text;
        BlueprintScheme elem = null;
        try
        {
            elem = Logic.DeserializeObject<BlueprintScheme>(Unzip(System.Convert.FromBase64String(text)));
        }
        catch
        {
            try
            {
                elem = Logic.DeserializeObject<BlueprintScheme>(text);
            }
            catch { }
        }
        if (elem != null)
        {

            // Imported schemes are reset to normal, non-favorite, in-library entries. Each gets a
            // fresh Id from the global counter so it cannot clash with an existing Id.
            elem.PreMadeId = string.Empty;
            elem.InLibrary = true;
            elem.Id = ActiveComponent.Model.GlobalData.BlueprintSchemeId.ToString();
            elem.Favorite = false;
            elem.PrevSaveValid = false;
            ActiveComponent.Model.GlobalData.BlueprintSchemeId++;
            // Goes into whichever library tab is currently shown.
            if (LocalState)
            {
                ActiveComponent.Model.CurrentData.BlueprintLibrary.Add(elem);
            }
            else
            {
                ActiveComponent.Model.GlobalData.BlueprintLibrary.Add(elem);
            }
            Logic.UnlockAchievement("BLUEPRINT_EXPORT_ACH", false);
            RedrawGlobalLocalState();
        }

        else
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
        }

        // Cleared on success and on failure alike.
        ImportField.text = string.Empty;
    }

    /// <summary>
    /// Public entry point for rebuilding the list, used after deletion, duplication, favorite
    /// changes and saves.
    /// </summary>
    public void ForceRedraw()
    {
        RedrawGlobalLocalState();
    }
    /// <summary>
    /// Fills the pooled rows. Favorites come first, then every visible normal or premade scheme,
    /// including the favorites again. For example, 3 normal schemes (1 of them favorite) and 1
    /// premade, all sections shown, give 3 + 1 + 1 = 5 rows.
    /// </summary>
    protected override void Redraw()
    {
        List<BlueprintScheme> lib = ActiveComponent.Model.CurrentData.BlueprintLibrary;
        if (!LocalState)
            lib = ActiveComponent.Model.GlobalData.BlueprintLibrary;

        blueprintsCou = 0;
        if (ShowNormal)
            foreach (var i in lib)
            {
                // Counting skips null entries and must match the filling loop below, which indexes
                // Blueprints up to blueprintsCou.
                if (i != null && string.IsNullOrEmpty(i.PreMadeId))
                {
                    blueprintsCou++;
                }
            }

        if (ShowPremade)
            foreach (var i in lib)
            {
                if (i != null && !string.IsNullOrEmpty(i.PreMadeId))
                {
                    blueprintsCou++;
                }
            }


        List<BlueprintScheme> FavoriteBlueprints = new List<BlueprintScheme>();
        int favoriteCount = 0;
        if (ShowFavorites)
            foreach (var i in lib)
            {
                if (i != null && i.Favorite)
                {
                    favoriteCount++;
                    FavoriteBlueprints.Add(i);
                }
            }

        blueprintsCou += favoriteCount;
        // Clones new rows only when the pool is short, and calls Init on each once at creation.
        if (blueprintsCou > Blueprints.Count)
        {
            BlueprintSchemePrototype.gameObject.SetActive(true);
            for (int i = Blueprints.Count; i < blueprintsCou; i++)
            {
                var toAdd = UnityUtils.CloneUIElement(BlueprintSchemePrototype.gameObject).GetComponent<BlueprintInLibraryView>();
                toAdd.Init();
                Blueprints.Add(toAdd);
            }
            BlueprintSchemePrototype.gameObject.SetActive(false);
        }
        for (int i = 0; i < blueprintsCou; i++)
        {
            Blueprints[i].gameObject.SetActive(true);
        }
        // Runs backwards and inserts each row right after the favorites header. Each insert pushes
        // the earlier ones down, so the rows appear in library order.
        if (ShowFavorites)
            for (int i = favoriteCount - 1; i >= 0; i--)
            {
                Blueprints[i].SetData(FavoriteBlueprints[i], LocalState, true);
                Blueprints[i].transform.SetSiblingIndex(FavoritesHead.transform.GetSiblingIndex() + 1);
            }

        // Rows after the favorites start at favoriteCount. Each row goes under the normal or
        // premade header by PreMadeId; the reverse loop again keeps library order on screen.
        int index = favoriteCount;
        for (int i = lib.Count - 1; i >= 0; i--)
        {
            var curBlueprint = lib[i];
            if (!ShowNormal && string.IsNullOrEmpty(curBlueprint.PreMadeId)) continue;
            if (!ShowPremade && !string.IsNullOrEmpty(curBlueprint.PreMadeId)) continue;
            Blueprints[index].SetData(lib[i], LocalState, false);
            if (string.IsNullOrEmpty(curBlueprint.PreMadeId))
            {
                Blueprints[index].transform.SetSiblingIndex(NotFavoritesHead.transform.GetSiblingIndex() + 1);
            }
            else
            {
                Blueprints[index].transform.SetSiblingIndex(PremadeHead.transform.GetSiblingIndex() + 1);
            }
            index++;
        }

        // Hides rows left over from an earlier, longer list.
        for (int i = blueprintsCou; i < Blueprints.Count; i++)
        {
            Blueprints[i].gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Switches to the current-data library regardless of the current tab.
    /// </summary>
    public void ForceToLocal()
    {
        LocalState = true;
        RedrawGlobalLocalState();
    }
    public void SwitchState()
    {
        LocalState = !LocalState;
        RedrawGlobalLocalState();
    }
    /// <summary>
    /// Shows the tab button for the other library, mirrors the header arrows of collapsed sections
    /// with scale -1, rebuilds the rows and then sizes the content. Redraw must run first, because
    /// the height below reads blueprintsCou.
    /// </summary>
    void RedrawGlobalLocalState()
    {
        ToLocal.gameObject.SetActive(!LocalState);
        ToGlobal.gameObject.SetActive(LocalState);
        Local.gameObject.SetActive(LocalState);
        Global.gameObject.SetActive(!LocalState);
        NotFavoritesHeadBtnArrow.transform.localScale = Vector3.one * (ShowNormal ? 1 : -1);
        FavoritesHeadBtnArrow.transform.localScale = Vector3.one * (ShowFavorites ? 1 : -1);
        PremadeHeadArrow.transform.localScale = Vector3.one * (ShowPremade ? 1 : -1);
        Redraw();
        Vector2 tempSizeDelta = Vector2.zero;
        tempSizeDelta.x = defaultSizeDelta.x;
        // Height starts with the three headers. Each shown section with no entries adds its
        // placeholder, and each row adds the prototype height. For example, headers of 40 each,
        // one placeholder of 30 and 5 rows of 100 give 120 + 30 + 500 = 650, raised to
        // defaultSizeDelta.y if that is larger.
        tempSizeDelta.y = FavoritesHead.rect.height + NotFavoritesHead.rect.height + PremadeHead.rect.height;
        var lib = ActiveComponent.Model.CurrentData.BlueprintLibrary;
        if (!LocalState)
            lib = ActiveComponent.Model.GlobalData.BlueprintLibrary;

        if (ShowNormal)
        {
            bool nor = false;
            foreach (var i in lib)
            {
                if (string.IsNullOrEmpty(i.PreMadeId))
                {
                    nor = true;
                    break;
                }
            }
            if (!nor)
            {
                tempSizeDelta.y += NoBlueprints.rect.height;
            }
            NoBlueprints.gameObject.SetActive(!nor);
        }
        else
        {
            NoBlueprints.gameObject.SetActive(false);
        }

        if (ShowPremade)
        {
            bool premade = false;
            foreach (var i in lib)
            {
                if (!string.IsNullOrEmpty(i.PreMadeId))
                {
                    premade = true;
                    break;
                }
            }
            if (!premade)
            {
                tempSizeDelta.y += NoPremadeBlueprints.rect.height;
            }
            NoPremadeBlueprints.gameObject.SetActive(!premade);
        }
        else
        {
            NoPremadeBlueprints.gameObject.SetActive(false);
        }

        if (ShowFavorites)
        {
            bool fav = false;
            foreach (var i in lib)
            {
                if (i.Favorite)
                {
                    fav = true;
                    break;
                }
            }

            if (!fav)
            {
                tempSizeDelta.y += NoFavBlueprints.rect.height;
            }
            NoFavBlueprints.gameObject.SetActive(!fav);
        }
        else
        {
            NoFavBlueprints.gameObject.SetActive(false);
        }



        tempSizeDelta.y += blueprintsCou * prefabSizeDelta.y;
        tempSizeDelta.y = Mathf.Max(tempSizeDelta.y, defaultSizeDelta.y);
        Content.sizeDelta = tempSizeDelta;
    }

    /// <summary>
    /// Opening the window hides the save warning and the detail panel, so it always starts with no
    /// scheme selected. It flags the window as open and highlights both library buttons in the
    /// tools view.
    /// </summary>
    protected override void OnACEnabled()
    {
        this.SaveWarning.gameObject.SetActive(false);
        ActiveComponent.Model.WindowOpened = true;
        ActiveComponent.Model.OnWindowOpened.Invoke("BLUEPRINT_LIBRARY");
        RedrawGlobalLocalState();

        base.gameObject.SetActive(true);
        DetailPanel.gameObject.SetActive(false);

        ActiveComponent.Controller.ToolsView.BlueprintLibraryBtn.image.color = Logic.GetUIColor("TOOLS_CATEGORY_SELECT_COLOR").AsNormalizedFloat();
        ActiveComponent.Controller.ToolsView.UndergroundBlueprintLibraryBtn.image.color = Logic.GetUIColor("TOOLS_CATEGORY_SELECT_COLOR").AsNormalizedFloat();
    }

    /// <summary>
    /// Resets both tool button colours when the controller references are available, then clears
    /// the window-open flag and hides the window.
    /// </summary>
    protected override void OnACDisabled()
    {
        if (ActiveComponent.Controller != null && ActiveComponent.Controller.ToolsView != null && ActiveComponent.Controller.ToolsView.BlueprintLibraryBtn != null)
        {
            ActiveComponent.Controller.ToolsView.BlueprintLibraryBtn.image.color = Color.white;
            ActiveComponent.Controller.ToolsView.UndergroundBlueprintLibraryBtn.image.color = Color.white;
        }
        ActiveComponent.Model.WindowOpened = false;
        base.gameObject.SetActive(false);
    }

}
