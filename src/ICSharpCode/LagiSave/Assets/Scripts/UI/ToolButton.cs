/*
 * A toolbar slot that shows one building type or blueprint scheme with its count, hotkey numbers
 * and the items its recipes produce. Clicking or dragging it makes that building or scheme the
 * current build brush, and a dismantle key pressed while hovering it refunds part of one built
 * unit. OnInit binds the child objects and hides the optional parts. One of four SetData overloads
 * then fills the slot, and three of them call Redraw, which rebuilds the sprite, labels and recipe
 * icons from Model.CurrentData. Update runs each frame to handle the dismantle key and to show the
 * selection marker when the map controller's current building or scheme matches this slot.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;

public class ToolButton : ActiveComponent, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
{
    /// <summary>
    /// Fields marked SceneBind are assigned when OnInit calls SceneBindContainer.BindObjects with
    /// this transform, so OnInit must run before anything here touches them.
    /// </summary>
    [SceneBind("Count")]
    TMP_Text countText;

    [SceneBind("EditorInput")]
    TMP_InputField editorInput;

    [SceneBind("HotKey")]
    TMP_Text hotKey;

    [SceneBind("Button")]
    public Button Button;

    [SceneBind("HotKeyBack")]
    RectTransform HotKeyBack;

    [SceneBind("Selected")]
    public RectTransform Selected;

    [SceneBind("Back")]
    Image Back;

    [SceneBind("Button/Crafts/CraftBack")]
    Image CraftBack;

    [SceneBind("Button/Crafts/Plus")]
    Image ServicePlus;

    [SceneBind("Button/Crafts")]
    GridLayoutGroup Crafts;

    [SceneBind("MLCapacity")]
    RectTransform MLCapacity;

    [SceneBind("MLCapacity/Count")]
    TMP_Text MLCapacityCount;

    [SceneBind("DefaultPosition")]
    RectTransform DefaultPosition;

    [SceneBind("FullPosition")]
    RectTransform FullPosition;

    [SceneBind("NewImage")]
    RectTransform NewImage;




    Vector2 defaultSizeDelta = Vector2.zero;
    RectTransform selfRect;
    Image selfImage;
    /// <summary>
    /// Clones of CraftBack made by Redraw; each Redraw destroys and clears them before building new
    /// ones.
    /// </summary>
    List<GameObject> CraftsList = new List<GameObject>();

    /// <summary>
    /// An empty string marks a slot with no building (set by SetData(int)); the drag and
    /// pointer-enter handlers return early for it. The value also becomes the object's name, which
    /// is the key into CraftedBuildings for the editor field.
    /// </summary>
    public string BuildingType;
    /// <summary>
    /// Shown in countText only when above zero.
    /// </summary>
    public int Count = 0;
    public bool Hovered = false;

    /// <summary>
    /// Designed width of a craft grid cell, captured in OnInit before UpdateIconsSize can shrink
    /// cellSize; it is the upper limit for the cell size afterwards.
    /// </summary>
    float gridDefaultSize = 0f;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        // If BuildingType names a blueprint scheme, the building brush is cleared and the scheme
        // is built as the brush. Otherwise the type becomes the brush, with a BLUEPRINT_ prefix in
        // blueprint mode, so type X becomes BLUEPRINT_X.
        Button.onClick.AddListener(() =>
        {
            Sound.Play("SELECT_SOUND", SoundGroup.UI);
            Controller.MapController.PipetteCopyConfig = null;

            var blueprint = Logic.GetBlueprint(BuildingType);
            if (blueprint != null)
            {
                Logic.SetBuildBrush(string.Empty);

                Controller.MapController.CurBlueprintScheme = blueprint;
                Controller.MapController.BuildBlueprintBrush();
            }
            else
            {
                Logic.SetBuildBrush(Model.BlueprintMode ? $"BLUEPRINT_{BuildingType}" : BuildingType);
                Redraw();
            }
        });

        selfRect = gameObject.GetComponent<RectTransform>();
        defaultSizeDelta = selfRect.sizeDelta;
        selfImage = gameObject.GetComponent<Image>();

        // The optional children start hidden; SetData and Redraw turn them on as needed.
        Selected.gameObject.SetActive(false);

        NewImage.gameObject.SetActive(false);
        CraftBack.gameObject.SetActive(false);
        Crafts.gameObject.SetActive(false);

        MLCapacity.gameObject.SetActive(false);



        gridDefaultSize = Crafts.cellSize.x;
    }

    /// <summary>
    /// Picks the same brush as a click, but without the blueprint-scheme branch. Model.UIDragged
    /// stays true until OnEndDrag resets it.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (BuildingType.Length == 0) return;

        if (!Button.interactable) return;

        Model.UIDragged = true;
        Sound.Play("SELECT_SOUND", SoundGroup.UI);
        Controller.MapController.PipetteCopyConfig = null;

        Logic.SetBuildBrush(Model.BlueprintMode ? $"BLUEPRINT_{BuildingType}" : BuildingType);
        Redraw();
    }

    /// <summary>
    /// Left empty on purpose: Unity's event system sends begin and end drag events only to objects
    /// that also handle drag.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {

    }

    public void OnEndDrag(PointerEventData eventData)
    {
        Model.UIDragged = false;
    }

    /// <summary>
    /// The tooltip text comes from one of three sources: a blueprint scheme's name, the item
    /// tooltip outside blueprint mode, or a "BLUEPRINT - " prefix in BLUEPRINT_UI_COLOR followed by
    /// the localized {type}_NAME string.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (BuildingType.Length == 0) return;

        if (Count == 0 && BuildingType.Length == 0) return;

        // Update reads this flag and allows dismantling only while it is set.
        Hovered = true;

        if (Controller.Tooltip != null)
        {
            var blueprint = Logic.GetBlueprint(BuildingType);
            if (blueprint != null)
            {
                Controller.Tooltip.RedrawDefaultTooltipWithText(blueprint.Name);
            }
            else if (!Model.BlueprintMode)
            {
                Controller.Tooltip.RedrawItem(BuildingType);
            }
            else
            {
                var txt = Logic.ColorTransform("BLUEPRINT_UI_COLOR", Localization.TextResources.GetString("BLUEPRINT") + " - ") + Localization.TextResources.GetString($"{BuildingType}_NAME");
                Controller.Tooltip.RedrawDefaultTooltipWithText(txt);
            }

            Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect);
        }

        // Hovering marks the type as seen. Recording it in NewBuildingsInPanel stops
        // SetData(string, int) from showing the NEW badge for it again.
        NewImage.gameObject.SetActive(false);

        Model.CurrentData.NewBuildingsInPanel.Add(BuildingType);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hovered = false;

        Controller.Tooltip.Switch(transform.position, false, false, false);
    }

    /// <summary>
    /// Resets the colors to white, then in blueprint mode tints the button with BLUEPRINT_UI_COLOR
    /// when it has no sprite or when its sprite name lacks BLUEPRINT. The null check comes first so
    /// that the name is never read from a missing sprite.
    /// </summary>
    void ShowEnabled(bool interactable = true)
    {
        Back.color = Color.white;
        Button.interactable = interactable;
        Button.image.color = Color.white;


        if (Model.BlueprintMode && Button.image.sprite == null)
        {
            Button.image.color = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_UI_COLOR");
        }
        else if (Model.BlueprintMode && !Button.image.sprite.name.Contains("BLUEPRINT"))
        {
            Button.image.color = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_UI_COLOR");
        }
    }


    public void DisableBtn()
    {
        Back.color = Color.gray;
        selfImage.color = Color.gray;
        Button.interactable = false;
        Button.image.color = Color.gray;

    }

    /// <summary>
    /// Fills a slot that has no hotkey backing. The listener is removed first because assigning
    /// editorInput.text fires onValueChanged, which would otherwise write back into
    /// CraftedBuildings during the refresh; it is added again at the end.
    /// </summary>
    public void SetData(string buildingType, int count)
    {
        editorInput.onValueChanged.RemoveAllListeners();
        HotKeyBack.gameObject.SetActive(false);

        ShowEnabled();

        this.BuildingType = buildingType;
        this.Count = count;

        hotKey.text = string.Empty;

        Redraw();

        // The NEW badge shows outside the editor only for types that have never been hovered.
        NewImage.gameObject.SetActive(!Model.IsEditor && !Model.CurrentData.NewBuildingsInPanel.Contains(buildingType));

        if (Model.IsEditor)
        {
            if (Model.CurrentData.CraftedBuildings.ContainsKey(gameObject.name)) editorInput.text = Model.CurrentData.CraftedBuildings[gameObject.name].ToString();

            NewImage.gameObject.SetActive(false);
        }

        editorInput.onValueChanged.AddListener(FieldChanged);
    }

    /// <summary>
    /// Fills an empty slot that shows only its hotkey number. Redraw is not called, so the EMPTY
    /// icon, the position and the icon size are set directly here. The object name EMPTY is then
    /// the CraftedBuildings key for the editor field.
    /// </summary>
    public void SetData(int id)
    {
        editorInput.onValueChanged.RemoveAllListeners();

        HotKeyBack.gameObject.SetActive(true);
        ShowEnabled(false);
        Button.interactable = false;

        BuildingType = string.Empty;
        Count = 0;

        hotKey.text = id.ToString();
        countText.text = string.Empty;

        Button.image.sprite = Logic.GetBuildingIcon("EMPTY");

        Button.transform.position = Model.BlueprintMode ? FullPosition.transform.position : DefaultPosition.transform.position;
        
        UpdateIconsSize();

        Crafts.gameObject.SetActive(false);
        NewImage.gameObject.SetActive(false);
        gameObject.name = "EMPTY";

        editorInput.gameObject.SetActive(Model.IsEditor);

        if (Model.IsEditor && Model.CurrentData.CraftedBuildings.ContainsKey(gameObject.name)) editorInput.text = Model.CurrentData.CraftedBuildings[gameObject.name].ToString();

        editorInput.onValueChanged.AddListener(FieldChanged);
    }

    /// <summary>
    /// Leaves the listeners and Count as they are. Redraw runs with the scheme id, then the
    /// scheme's icon replaces the sprite Redraw chose. The button is placed at FullPosition in any
    /// mode.
    /// </summary>
    public void SetData(BlueprintScheme scheme, bool enabled, int hotKeyId)
    {
        BuildingType = scheme.Id;
        gameObject.name = scheme.Id;

        editorInput.gameObject.SetActive(false);
        HotKeyBack.gameObject.SetActive(true);

        Button.interactable = enabled;

        Redraw();

        Button.image.sprite = scheme.GetSchemeIcon();

        Button.transform.position = FullPosition.transform.position;

        UpdateIconsSize();

        // Replaces the favorites-based hotkey text that Redraw wrote.
        hotKey.text = hotKeyId.ToString();
    }

    /// <summary>
    /// A count of zero makes the button non-interactable and, after Redraw, swaps in the hidden
    /// icon. For example, type X with count 0 shows the icon X_HIDDEN.
    /// </summary>
    public void SetData(string buildingType, int count, int hotKeyId)
    {
        gameObject.name = buildingType;

        editorInput.onValueChanged.RemoveAllListeners();

        HotKeyBack.gameObject.SetActive(true);
        ShowEnabled(count > 0);
        Button.interactable = count > 0;

        this.BuildingType = buildingType;
        this.Count = count;

        Redraw();

        // Replaces the favorites-based hotkey text that Redraw wrote.
        hotKey.text = hotKeyId.ToString();

        if (count == 0)
        {
            Button.image.sprite = Logic.GetBuildingIcon($"{BuildingType}_HIDDEN");
            Button.transform.position = Model.BlueprintMode ? FullPosition.transform.position : DefaultPosition.transform.position;

            UpdateIconsSize();
        }

        if (Model.IsEditor && Model.CurrentData.CraftedBuildings.ContainsKey(gameObject.name)) editorInput.text = Model.CurrentData.CraftedBuildings[gameObject.name].ToString();

        editorInput.onValueChanged.AddListener(FieldChanged);
    }

    /// <summary>
    /// Editor-only handler. Text that does not parse as an int is ignored. Valid numbers are stored
    /// under the object's name, which is the building type or EMPTY.
    /// </summary>
    void FieldChanged(string newStr)
    {
        if (int.TryParse(newStr, out int newCount))
        {
            if (!Model.CurrentData.CraftedBuildings.ContainsKey(gameObject.name))
            {
                Model.CurrentData.CraftedBuildings.Add(gameObject.name, 0);
            }

            Model.CurrentData.CraftedBuildings[gameObject.name] = newCount;
        }
    }

    public void Deselect()
    {
        Selected.gameObject.SetActive(false);
    }

    /// <summary>
    /// Makes the button a square 13 units narrower than the slot and caps the craft cells at half
    /// the slot width minus 3. For example, an 80-wide slot gives a 67×67 button and cells of
    /// min(gridDefaultSize, 37).
    /// </summary>
    public void UpdateIconsSize()
    {
        var x = GetComponent<RectTransform>().sizeDelta.x - 13f;
        Button.GetComponent<RectTransform>().sizeDelta = new Vector2(x, x);

        var gridSize = Mathf.Min(gridDefaultSize, selfRect.sizeDelta.x / 2f - 3f);
        Crafts.cellSize = new Vector3(gridSize, gridSize);
    }

    /// <summary>
    /// Rebuilds the whole slot from BuildingType, Count and Model. Blueprint mode moves the button
    /// to FullPosition and hides the count and the editor field.
    /// </summary>
    protected override void Redraw()
    {
        gameObject.name = BuildingType;

        countText.text = string.Empty;

        if (Count > 0)
        {
            countText.text = Count.ToString();
        }

        Button.image.sprite = Logic.GetBuildingIcon(BuildingType, Model.BlueprintMode);

        Button.transform.position = Model.BlueprintMode ? FullPosition.transform.position : DefaultPosition.transform.position;

        UpdateIconsSize();

        string hotKeyId = string.Empty;


        // Lists every favorites index that holds this type, separated by commas; favorites at
        // indices 1 and 4 give "1,4". HotKeyBack is switched on at the first match and never
        // switched off here.
        for (var i = 0; i < Model.CurrentData.FavoritesBuildings.Count; i++)
        {
            if (Model.CurrentData.FavoritesBuildings[i] == BuildingType)
            {
                if (hotKeyId.Length == 0)
                {
                    HotKeyBack.gameObject.SetActive(true);
                    hotKeyId = i.ToString();
                }
                else
                {
                    hotKeyId = $"{hotKeyId},{i}";
                }
            }
        }

        hotKey.text = hotKeyId;

        // In the editor, the crafted count appears in the input field, or "0" when none is
        // recorded, and the count label is blanked.
        if (Model.IsEditor)
        {
            countText.text = "";

            if (Model.CurrentData.CraftedBuildings.ContainsKey(gameObject.name)) editorInput.text = Model.CurrentData.CraftedBuildings[gameObject.name].ToString();
            else editorInput.text = "0";
        }

        var active = Model.IsEditor && !Model.BlueprintMode;
        // The active state is changed only when it differs from the current one.
        if (active != editorInput.gameObject.activeSelf)
        {
            editorInput.gameObject.SetActive(active);
        }

        active = !Model.BlueprintMode;
        if(active != countText.gameObject.activeSelf)
        {
            countText.gameObject.SetActive(active);
        }


        // Destroys the previous craft icons at once so that icons of a former type never remain
        // next to the new ones.
        foreach (var go in CraftsList)
        {
            DestroyImmediate(go);
        }
        CraftsList.Clear();

        // When no craftable object exists for the type, the ML capacity badge, the service plus
        // and the craft grid keep whatever state they already had.
        var data = Logic.GetCraftableObject(BuildingType);
        if (data != null)
        {
            var haveMLCapacity = data.MLCapacity > 0;
            if (haveMLCapacity)
            {
                MLCapacity.gameObject.SetActive(true);
                MLCapacityCount.text = data.MLCapacity.ToString();
            }
            else
            {
                MLCapacity.gameObject.SetActive(false);
            }

            ServicePlus.gameObject.SetActive(data.Type == "SERVICE");
            if (data.Type == "SERVICE")
            {
                CraftBack.sprite = Logic.GetSprite("UI/SERVICE_ITEM_BACK");
            }
            else
            {
                CraftBack.sprite = Logic.GetSprite("UI/ITEM_BACK");
            }

            // For each work logic, the recipes are its own plus the ExtraRecipe of every
            // researched upgrade whose ParentId is this type. Extra recipes are looked up first in
            // CraftReceipts and then in CollectReceipts.
            if (!string.IsNullOrEmpty(data.workLogic))
            {
                var outputKeys = new List<string>();
                foreach(var workLogic in data.WorkLogics)
                {
                    var recipes = Logic.GetRecieptsByID(workLogic);
                    foreach(var upgrade in Model.CurrentData.Upgrades)
                    {
                        if(upgrade.ParentId == BuildingType && upgrade.IsResearched() && !string.IsNullOrEmpty(upgrade.ExtraRecipe))
                        {
                            var recipe = ActiveComponent.StaticData.CraftReceipts.Find(r => r.Id == upgrade.ExtraRecipe);
                            if(recipe == null)
                            {
                                recipe = ActiveComponent.StaticData.CollectReceipts.Find(r => r.Id == upgrade.ExtraRecipe);
                            }
                            if(recipe != null)
                            {
                                recipes.Add(recipe);
                            }
                        }
                    }

                    // The grid's visibility is set separately for each work logic as it is
                    // processed.
                    if (recipes.Count > 0)
                    {
                        Crafts.gameObject.SetActive(true);
                        CraftBack.gameObject.SetActive(true);

                        foreach (var r in recipes)
                        {
                            if (r != null)
                            {
                                var keys = new List<string>(r.Output.Keys);

                                // Shows one icon for each distinct first output key across all
                                // work logics; any further output keys of a recipe get no icon.
                                // The icon is the item sprite, or the building icon when no item
                                // sprite exists.
                                if (keys.Count > 0 && !outputKeys.Contains(keys[0]))
                                {
                                    // CraftBack serves as the template. It is active only while
                                    // clones are made and is hidden again once the loop ends.
                                    var craftObject = UnityUtils.CloneUIElement(CraftBack.gameObject);
                                    var craftImage = craftObject.transform.Find("Craft").GetComponent<Image>();

                                    CraftsList.Add(craftObject);
                                    craftImage.sprite = Logic.GetItemSprite(keys[0]);

                                    if (craftImage.sprite == null)
                                    {
                                        craftImage.sprite = Logic.GetBuildingIcon(keys[0]);
                                    }

                                    outputKeys.Add(keys[0]);
                                }
                            }
                        }

                        CraftBack.gameObject.SetActive(false);
                    }
                    else
                    {
                        Crafts.gameObject.SetActive(false);
                    }
                }
            }

            if(data.Type == "SERVICE")
            {
                // GridLayoutGroup orders cells by sibling index, so this places the plus after all
                // craft icons.
                ServicePlus.transform.SetAsLastSibling();
            }
        }
    }



    /// <summary>
    /// Dismantles one built unit. It plays a fail sound when the type cannot be dismantled or none
    /// are recorded as built. Otherwise it logs the event, decrements the count and refunds each
    /// cost entry.
    /// </summary>
    void RemoveOneItem()
    {
        var data = Logic.GetCraftableObject(BuildingType);

        if (data.CantBeDismantled || !Model.CurrentData.CraftedBuildings.ContainsKey(BuildingType) || Model.CurrentData.CraftedBuildings[BuildingType] <= 0)
        {
            Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return;
        }

        var ampEvent = new Dictionary<string, object>();
        ampEvent.Add("id", data.Id);

        ActiveComponent.Program.Amp.Event("dismantled", ampEvent);

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);

        Model.CurrentData.CraftedBuildings[BuildingType] = Model.CurrentData.CraftedBuildings[BuildingType] - 1;

        var delay = 0f;
        foreach(var resourceCost in data.ResourcesCost)
        {
            // The refund is half the cost, rounded by Mathf.RoundToInt and at least 1. A cost of 7
            // gives 4, 5 gives 2 (the half rounds to even), and 1 gives 1.
            var resourceValue = Mathf.Max(1, Mathf.RoundToInt(resourceCost.Value * 0.5f));

            if (Logic.IsItem(resourceCost.Key))
            {
                if (!Model.CurrentData.TutorialDone)
                {
                    Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                }
                //Add Cost to pocket
                Model.CurrentData.PlayerPocket.AddItems(resourceCost.Key, 0, resourceValue);
                // The flying icon is reparented three levels up, starts at the slot's position
                // raised by half of its own height, and gets a target three times that height. It
                // uses the vertical span between the first two corners that GetWorldCorners
                // returns.
                var create = Logic.PlayCustomItemFXImage(Logic.GetItemSprite(resourceCost.Key), transform.position, resourceValue, delay);
                if (create != null)
                {
                    var fx = create.GetComponent<Coin>();
                    fx.DynamicScale = false;
                    create.transform.SetParent(transform.parent.parent.parent);
                    fx.InitialPos = transform.position;
                    var height = Helper.GetWorldCorners(fx.GetComponent<RectTransform>());
                    fx.InitialPos.y += (height[1].y - height[0].y) / 2f;
                    create.transform.position = fx.InitialPos;
                    fx.Target = new Vector3(0f, 3f * (height[1].y - height[0].y), 0f);
                }
            }
            else
            {
                //CraftItem
                if (!Model.CurrentData.CraftedBuildings.ContainsKey(resourceCost.Key))
                {
                    // Costs that are not items are buildings, so the refund goes back into the
                    // crafted counts, adding an entry at zero when none exists.
                    Model.CurrentData.CraftedBuildings.Add(resourceCost.Key, 0);
                }

                Model.CurrentData.CraftedBuildings[resourceCost.Key] += resourceValue;

                var create = Logic.PlayCustomItemFXImage(Logic.GetBuildingIcon(resourceCost.Key), transform.position, resourceValue, delay);
                if (create != null)
                {
                    var fx = create.GetComponent<Coin>();
                    fx.DynamicScale = false;
                    create.transform.SetParent(transform.parent.parent.parent);
                    fx.InitialPos = transform.position;
                    var height = Helper.GetWorldCorners(fx.GetComponent<RectTransform>());
                    fx.InitialPos.y += (height[1].y - height[0].y) / 2f;
                    create.transform.position = fx.InitialPos;
                    fx.Target = new Vector3(0f, 3f * (height[1].y - height[0].y), 0f);
                }
            }

            if (!Model.CurrentData.TutorialDone)
            {
                Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
            }

            // Each cost entry's effect starts 1.5 seconds after the one before it.
            delay += 1.5f;
        }

        // Flags the pocket and redraws the tools view so that the changed counts appear.
        Model.CurrentData.PlayerPocket.PocketUpdated = true;
        Controller.ToolsView.ForceRedraw();
    }

    void Update()
    {
        // In blueprint mode nothing below runs, including the selection marker update.
        if (Model.BlueprintMode) return;

        if(Hovered && Model.IsEditor && editorInput.isFocused)
        {
            // While the editor field of a hovered slot is focused, InputFieldSelected is set to 2;
            // a nonzero value blocks dismantling.
            Model.InputFieldSelected = 2;
        }

        bool removeDown = false;
        // A dismantle key pressed this frame is counted through IncRemoveOrDestroyBuilding whether
        // or not this slot is hovered. Only the first matching key is handled.
        foreach(var key in Model.GlobalData.InputController.GetControls("KEYS_DISMANTLE"))
        {
            if (Input.GetKeyDown(key))
            {
                Logic.IncRemoveOrDestroyBuilding(1);
                removeDown = true;
                break;
            }
        }

        // Removal needs the slot to be hovered, play mode rather than the editor, and no selected
        // input field.
        if (Hovered && !Model.IsEditor && Model.InputFieldSelected == 0 && removeDown)
        {
            RemoveOneItem();
        }

        // The map controller's current building data takes priority over its current blueprint
        // scheme; the marker shows when the chosen one's id equals BuildingType.
        var selected = false;
        if(Controller.MapController.CurrentData != null)
        {
            selected = Controller.MapController.CurrentData.Id == BuildingType;
        }
        else if(Controller.MapController.CurBlueprintScheme != null)
        {
            selected = Controller.MapController.CurBlueprintScheme.Id == BuildingType;
        }
        if(selected != Selected.gameObject.activeSelf)
        {
            Selected.gameObject.SetActive(selected);
        }
    }
}
