/*
 * Shows one recipe as a clickable icon in a recipe list and turns clicks into craft requests or,
 * in the editor, into toggles of whether the recipe is allowed in the scenario. SetData stores the
 * recipe and its first output id, then Redraw picks the icon and builds a row of small icons for
 * what the resulting building can produce, cloned from a hidden template. Hover state drives the
 * shared tooltip: OnPointerEnter marks this button as the only hovered one, and model and pocket
 * update events re-render the tooltip only while it stays hovered. Crafting itself happens in
 * whoever listens to OnClick; this class only decides how many times to fire it.
 */
using Localization;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.Components.Events;
using TMPro;

public class ReceiptButton : ActiveComponent, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// Each SceneBind path is relative to this button's transform and is filled by
    /// SceneBindContainer.BindObjects in OnInit, so these fields stay null until OnInit has run.
    /// </summary>
    [SceneBind("SelectedInEditor")] Image SelectedInEditor;
    [SceneBind("Button")] Image _button;
    [SceneBind("Crafts/CraftBack/Craft")] Image Craft;
    [SceneBind("Crafts/CraftBack")] Image CraftBack;
    [SceneBind("Crafts/Plus")] Image Plus;
    [SceneBind("Crafts")] RectTransform Crafts;
    [SceneBind("MLCapacity")] RectTransform MLCapacity;
    [SceneBind("MLCapacity/Count")] TMP_Text MLCapacityCount;
    [SceneBind("NewImage")] Image NewImage;
    /// <summary>
    /// Set in SetData and forced to true in the editor, so every recipe can be toggled there.
    /// </summary>
    bool active;

    public string ResultBuilding = string.Empty;
    public Receipt Receipt;
    public string Id;

    public WeakEvent<ReceiptButton> OnClick = new WeakEvent<ReceiptButton>();

    Button selfBtn;
    RectTransform selfRect;

    public bool Hovered;

    /// <summary>
    /// Holds the template clones made by the last Redraw, so the next Redraw can destroy them
    /// before building a new row.
    /// </summary>
    List<GameObject> CraftsList = new List<GameObject>();

    public void OnPointerClick(PointerEventData pointerEventData)
    {
        if (!active)
        {
            return;
        }
        // A click while the drag-and-drop controller holds a source is ignored, so a drop over the
        // button does not also start a craft.
        if (Controller.DragNDropController.Source != null)
        {
            return;
        }

        TryRedrawtooltip();

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
        // In the editor a click only flips the recipe's membership in the scenario's allowed list
        // and shows the selection mark to match; nothing is crafted.
        if (Model.IsEditor)
        {
            if (Model.CurrentData.AllowedCraftsInScenario.Contains(Id))
            {
                Model.CurrentData.AllowedCraftsInScenario.Remove(Id);
            }
            else
            {
                Model.CurrentData.AllowedCraftsInScenario.Add(Id);
            }
            SelectedInEditor.gameObject.SetActive(Model.CurrentData.AllowedCraftsInScenario.Contains(Id));
        }
        else
        {
            if (pointerEventData.button == PointerEventData.InputButton.Left)
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    // Shift plus left click fires OnClick up to 100 times and stops at the first
                    // time the pocket can no longer pay for the recipe.
                    for (int i = 0; i < 100; i++)
                    {
                        if (Logic.IsCraftable(Receipt, Model.CurrentData.PlayerPocket))
                        {
                            OnClick.Invoke(this);
                        }
                        else
                        {
                            // The early exit sends the same update events and pocket flag as a
                            // normal finish, so views refresh however many crafts went through.
                            Model.OnCraftedBuildingsUpdated.Invoke();
                            Model.OnCraftQueueUpdated.Invoke(true);
                            Model.CurrentData.PlayerPocket.PocketUpdated = true;
                            return;
                        }
                    }
                }
                else
                {
                    // A plain left click fires once with no craftability check here.
                    OnClick.Invoke(this);
                }

                Model.OnCraftedBuildingsUpdated.Invoke();
                Model.OnCraftQueueUpdated.Invoke(true);
                Model.CurrentData.PlayerPocket.PocketUpdated = true;
                return;
            }
            else if (pointerEventData.button == PointerEventData.InputButton.Right)
            {
                // Right click repeats up to 5 times, or 500 with Shift held, each time only while
                // the recipe is still craftable.
                int attempts = 5;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    attempts = 500;
                }
                for (int i = 0; i < attempts; i++)
                {
                    if (Logic.IsCraftable(Receipt, Model.CurrentData.PlayerPocket))
                    {
                        OnClick.Invoke(this);
                    }
                    else
                    {
                        Model.OnCraftedBuildingsUpdated.Invoke();
                        Model.OnCraftQueueUpdated.Invoke(true);
                        Model.CurrentData.PlayerPocket.PocketUpdated = true;
                        return;
                    }
                }
            }

            // Reached when all right-click attempts succeed, and also for any other mouse button,
            // which fires nothing but still refreshes.
            Model.OnCraftedBuildingsUpdated.Invoke();
            Model.OnCraftQueueUpdated.Invoke(true);
            Model.CurrentData.PlayerPocket.PocketUpdated = true;
        }
    }

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        selfRect = transform.GetComponent<RectTransform>();

        // Both listeners stay on for the button's lifetime; TryRedrawtooltip filters out the
        // buttons that are not hovered.
        Model.OnCraftedBuildingsUpdated.AddListener(TryRedrawtooltip);
        Model.CurrentData.PlayerPocket.OnPocketUpdated.AddListener(TryRedrawtooltip);
    }

    private void TryRedrawtooltip()
    {
        if (!Hovered)
        {
            return;
        }
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        if (Receipt != null)
        {
            Controller.Tooltip.Redraw(Receipt, Id, active);
            Controller.Tooltip.Switch(transform.position, Vector3Int.left, selfRect);
        }
    }

    /// <summary>
    /// Id and ResultBuilding come from the receipt's first output key, so the receipt needs at
    /// least one output entry, while the id argument is used only for the new-building mark.
    /// </summary>
    public void SetData(string id, Receipt receipt, bool active)
    {
        selfBtn = gameObject.GetComponent<Button>();

        Receipt = receipt;
        ResultBuilding = new List<string>(receipt.Output.Keys)[0];
        Id = ResultBuilding;
        // this.active may be true in the editor while the active argument passed to Redraw is
        // false, so the icon can look hidden yet stay clickable.
        this.active = active || Model.IsEditor;

        Redraw(ResultBuilding, active);
        NewImage.gameObject.SetActive(!Model.IsEditor && Model.CurrentData.NewBuildingsInReciepts.Contains(id));
    }

    private void Redraw(string id, bool active)
    {
        if (active)
        {
            // The hidden variant is the building icon looked up under the id with "_HIDDEN"
            // appended.
            _button.sprite = Logic.GetBuildingIcon(id);
        }
        else
        {
            _button.sprite = Logic.GetBuildingIcon(id + "_HIDDEN");
        }

        if (SelectedInEditor != null)
        {
            if (!Model.IsEditor)
            {
                SelectedInEditor.gameObject.SetActive(false);
            }
            else
            {
                SelectedInEditor.gameObject.SetActive(Model.CurrentData.AllowedCraftsInScenario.Contains(id));
            }
        }

        if (selfBtn != null)
        {
            selfBtn.interactable = this.active;
        }

        // Crafts

        foreach (var go in CraftsList)
        {
            // The clones are destroyed at once rather than at the end of the frame, so the rebuilt
            // row does not briefly hold both sets.
            UnityEngine.Object.DestroyImmediate(go);
        }
        CraftsList.Clear();

        // The template and row are switched on before cloning so the clones start active; the
        // template itself is hidden again at the end.
        Crafts.gameObject.SetActive(true);
        CraftBack.gameObject.SetActive(true);
        var obj = Logic.GetCraftableObject(id);
        if (obj != null)
        {
            MLCapacity.gameObject.SetActive(obj.MLCapacity > 0);
            MLCapacityCount.text = obj.MLCapacity.ToString();

            Plus.gameObject.SetActive(obj.Type == "SERVICE");

            if (obj.Type == "SERVICE")
            {
                CraftBack.sprite = Logic.GetSprite("UI/SERVICE_ITEM_BACK");
            }
            else
            {
                CraftBack.sprite = Logic.GetSprite("UI/ITEM_BACK");
            }

            // Only buildings with work logic get a production row; for each of their work logics,
            // researched upgrades of this building that name an ExtraRecipe add it, looked up
            // first among craft receipts and then among collect receipts.
            if (!string.IsNullOrEmpty(obj.workLogic))
            {
                List<string> used = new List<string>();

                foreach (var workLogic in obj.WorkLogics)
                {
                    var recieptsByID = Logic.GetRecieptsByID(workLogic);

                    foreach (var upgrade in Model.CurrentData.Upgrades)
                    {
                        if (upgrade.ParentId == id && upgrade.IsResearched() && !string.IsNullOrEmpty(upgrade.ExtraRecipe))
                        {
                            var extra = StaticData.CraftReceipts.Find(r => r.Id == upgrade.ExtraRecipe);
                            if (extra == null) extra = StaticData.CollectReceipts.Find(r => r.Id == upgrade.ExtraRecipe);

                            if (extra != null)
                            {
                                recieptsByID.Add(extra);
                            }
                        }
                    }

                    if (recieptsByID.Count > 0)
                    {
                        foreach (var reciept in recieptsByID)
                        {
                            if (reciept != null)
                            {
                                List<string> keys = new List<string>(reciept.Output.Keys);
                                if (keys.Count > 0)
                                {
                                    // Icons are de-duplicated by first output key across all work
                                    // logics; for example, two receipts both producing X give one
                                    // X icon.
                                    if (!used.Contains(keys[0]))
                                    {
                                        GameObject newElement = UnityUtils.CloneUIElement(CraftBack.gameObject);
                                        var craftImage = newElement.transform.Find("Craft").GetComponent<Image>();

                                        CraftsList.Add(newElement);

                                        craftImage.sprite = Logic.GetItemSprite(keys[0]);
                                        // Falls back to the building icon when the output has no
                                        // item sprite.
                                        if (craftImage.sprite == null)
                                        {
                                            craftImage.sprite = Logic.GetBuildingIcon(keys[0]);
                                        }

                                        used.Add(keys[0]);
                                    }
                                }
                                
                            }
                        }

                    }
                    else
                    {
                        // A work logic with no receipts hides the whole row, even if an earlier
                        // work logic added icons.
                        Crafts.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                Crafts.gameObject.SetActive(false);
            }
            if (obj.Type == "SERVICE")
            {
                // Moving Plus to the end places it after the cloned icons in the row.
                Plus.transform.SetAsLastSibling();
            }
        }
        else
        {
            Crafts.gameObject.SetActive(false);
        }
        // Only the template is hidden; the clones in CraftsList stay visible.
        CraftBack.gameObject.SetActive(false);
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        // Clearing the flag on every button in the receipts window leaves only this one answering
        // tooltip refreshes.
        foreach (var b in Controller.ReceiptsWindow.Buttons)
        {
            b.Hovered = false;
        }
        Hovered = true;

        // While the cursor carries something, the tooltip shows the not-empty-cursor message above
        // the button instead of the recipe.
        if (!Controller.DragNDropController.IsEmpty())
        {
            Controller.Tooltip.Redraw("NOT_EMPTY_CURSOR");
            Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect);
            return;
        }

        if (Controller.MapController.Brush != null)
        {
            Controller.Tooltip.DisableTooltip();
            return;
        }

        if (Receipt != null)
        {
            // Hovering counts as seeing the new building, so it is taken off the model's new list
            // and the mark is hidden.
            if (NewImage.gameObject.activeSelf)
            {
                Model.CurrentData.NewBuildingsInReciepts.Remove(Id);
            }
            NewImage.gameObject.SetActive(false);
            Controller.Tooltip.Redraw(Receipt, Id, active);
            Controller.Tooltip.Switch(transform.position, Vector3Int.left, selfRect);
        }

    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hovered = false;
        Controller.Tooltip.Switch(transform.position, false);
    }
}
