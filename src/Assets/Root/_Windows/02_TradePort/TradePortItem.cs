/*
 * Shows one item type and quality held in a trade-port pocket as a slot button, and moves items
 * between that pocket and the player's pocket. SetData binds the slot to a pocket, subscribes
 * Redraw to that pocket's update event, and fills in the tooltip and icon. Redraw refreshes the
 * count label, and in an active tier it trims the pocket to the slot's cap by handing the excess
 * back to the player. The pointer handlers go through the shared DragNDropController: hovering
 * registers the pocket as a drop receiver, and clicking either feeds a dragged stack into the port
 * or pulls the slot's items back to the player.
 */
using System;
using Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

class TradePortItem : ItemButton
{
    /// <summary>
    /// Used only by Redraw, for types that are neither items nor handled elsewhere: when true the
    /// slot shows the player's money against the cap.
    /// </summary>
    public bool _input;
    /// <summary>
    /// Upper bound shown as "count / max" and enforced on the pocket's contents in Redraw; 0 unless
    /// SetData passes a value.
    /// </summary>
    private int _maxCount = 0;
    /// <summary>
    /// When false, drag start, hover and clicks do nothing and Redraw greys the icon.
    /// </summary>
    private bool _activeTier = false;

    public override void OnBeginDrag(PointerEventData eventData)
    {
        if (!Logic.IsItem(_itemType)) return;
        if (!_activeTier) return;
        base.OnBeginDrag(eventData);
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        if (!Logic.IsItem(_itemType)) return;
        // The dragged flag is cleared before TryRegister, whichever button ended the drag.
        ActiveComponent.Model.UIDragged = false;
        if (eventData.button == PointerEventData.InputButton.Left) TryRegister(MouseState.Left);
        else if (eventData.button == PointerEventData.InputButton.Right) TryRegister(MouseState.Right);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        if (_itemType == null) return;
        if (!_activeTier) return;
        if (!Logic.IsItem(_itemType)) return;

        if (_pocket != null)
        {
            // Registers the pocket only when the slot is empty or already holds the dragged type;
            // the controller's answer decides the highlight colour.
            if ((_count == 0) || (_itemType == ActiveComponent.Controller.DragNDropController.GetItemType()))
            {
                bool allowed = ActiveComponent.Controller.DragNDropController.RegisterReceiver(_pocket);
                HighlightSlot(allowed);
            }
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        if (_itemType == null) return;
        if (!Logic.IsItem(_itemType)) return;
        if (_pocket != null)
            ActiveComponent.Controller.DragNDropController.RemoveReceiver(_pocket);
        // The highlight is cleared even when the pocket is null, so a slot never stays lit after
        // the pointer leaves.
        HighlightSlot(false);
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        if (!Logic.IsItem(_itemType)) return;
        if (!_activeTier) return;

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            // The shortcut applies only when a stack of the same type but higher quality than this
            // slot is being dragged out of the player's own pocket.
            if ((ActiveComponent.Controller.DragNDropController.SourceInited)
                && (_itemType == ActiveComponent.Controller.DragNDropController.itemType)
                && (itemQuality < ActiveComponent.Controller.DragNDropController.ItemQuality)
                && (ActiveComponent.Controller.DragNDropController.Source == ActiveComponent.Model.CurrentData.PlayerPocket))
            {
                bool panelIsActive = false;
                BasePocket targetPocket = _pocket;

                // The panel counts as active only when the open trade-port view's current port
                // owns this slot's pocket.
                if (ActiveComponent.Controller.TradePortView.gameObject.activeSelf)
                {
                    if (ActiveComponent.Controller.TradePortView.CurPort.PocketRef == _pocket)
                    {
                        panelIsActive = true;
                        targetPocket = _pocket;
                    }
                }

                if (panelIsActive)
                {
                    bool upgrade = false;
                    int targetCount = 0;

                    if (panelIsActive)
                    {
                        TradePort port = ActiveComponent.Controller.TradePortView.CurPort;
                        // A port whose ItemDowngrade is false refuses the stack with the fail
                        // sound, and nothing moves.
                        if (!port.ItemDowngrade)
                        {
                            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0, false);
                            return;
                        }

                        upgrade = false;

                        if (!port.CanReceiveManually(_itemType, itemQuality, 1))
                        {
                            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0, false);
                            return;
                        }
                        targetPocket = port.InPocket;
                        targetCount = Mathf.Min(ActiveComponent.Controller.DragNDropController.ItemCount, port.GetReceivableCount(_itemType, itemQuality));
                        upgrade = true;
                    }

                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) targetCount = Mathf.Max(1, targetCount / 2);

                    if (upgrade)
                    {
                        targetPocket.AddItems(_itemType, itemQuality, targetCount);
                    }

                    ActiveComponent.Controller.DragNDropController.Source.RemoveItems(_itemType, ActiveComponent.Controller.DragNDropController.ItemQuality, targetCount);
                    ActiveComponent.Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0, false);
                    ActiveComponent.Controller.TradePortView.ForceRedraw();
                    // Clearing the drag state ends the operation so that a later click cannot move
                    // the same stack again.
                    ActiveComponent.Controller.DragNDropController.Clear();

                    return;
                }
            }
            // Any click that does not meet the shortcut falls back to the normal drag-and-drop
            // registration.
            TryRegister(MouseState.Left);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            // The right-click acts only on the frame the mouse button is released.
            if (Input.GetMouseButtonUp(1))
            {
                if (ActiveComponent.Controller.DragNDropController.Source == null)
                {
                    var pocketA = _pocket;
                    if (pocketA == null) return;
                    PlayerPocket playerPocket = ActiveComponent.Model.CurrentData.PlayerPocket;
                    string itemType = _itemType;
                    int count = 0;
                    // Without Shift the whole stack goes back to the player; with Shift half is
                    // returned, rounded down, so 7 held returns 3.
                    if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) == false)
                        count = pocketA.Count(_itemType, itemQuality);
                    else count = Mathf.Max(1, pocketA.Count(_itemType, itemQuality) / 2);
                    if (count > 0)
                    {
                        if (pocketA == null) return;
                        pocketA.RemoveItems(itemType, itemQuality, count);
                        playerPocket.AddItems(itemType, itemQuality, count);
                    }                    
                }
                else
                {
                    TryRegister(MouseState.Right);
                    // Both views are redrawn because the registration may have changed the
                    // contents of both pockets.
                    ActiveComponent.Controller.TradePortView.ForceRedraw();
                    ActiveComponent.Controller.PocketWindow.ForceRedraw();
                }
            }
        }
    }
    /// <summary>
    /// Rebinds the slot; Redraw at the end applies the new cap and tier straight away.
    /// </summary>
    public void SetData(string itemType, int itemQuality, BasePocket pocket, int maxCount = 0, bool input = true, bool activeTier = false)
    {
        // Skipped while the scene is being torn down, so no listeners are added to pockets that
        // are going away.
        if (ActiveComponent.Model.DestroyingScene) return;

        // Unsubscribes from the previous pocket first, so only the current pocket's updates
        // trigger Redraw.
        if (_pocket != null) _pocket.OnPocketUpdated.RemoveListener(Redraw);
        pocket.OnPocketUpdated.AddListener(Redraw);

        _pocket = pocket;
        _itemType = itemType;
        _input = input;
        _maxCount = maxCount;
        _activeTier = activeTier;
        this.itemQuality = itemQuality;

        TooltipHelper tooltip = Icon.transform.parent.GetComponent<TooltipHelper>();
        tooltip.Key = string.Empty;
        tooltip.Text = string.Empty;

        if (!Logic.IsCat(itemType))
        {
            tooltip.Text = TextResources.GetString($"{itemType}_NAME");
            // Quality is shown as plus signs, so quality 3 reads "Name +++" and quality 0 adds
            // nothing.
            if (itemQuality >= 1)
            {
                tooltip.Text += " ";
                for (int i = 1; i <= itemQuality; i++) tooltip.Text += "+";
            }
        }
        else
        {
            // Cats show their name plus a loyalty value that is always written as 1.
            tooltip.Text = TextResources.GetString($"{itemType}_NAME") + " - " + TextResources.GetString("LOYALTY") + ": " + 1.ToString();
        }               

        Icon.sprite = Logic.GetTradingResultSprite(itemType, itemQuality);

        Redraw();
    }
    public void ForceRedraw()
    {
        Redraw();
    }
    protected override void Redraw()
    {
        // Inactive slots skip redrawing, so their label keeps its old values until a later redraw.
        if (!gameObject.activeInHierarchy) return;
        if (_activeTier)
        {
            // SCIENCE shows only its icon, with an empty count.
            if (_itemType == "SCIENCE")
            {
                CountText.text = string.Empty;
                CountText.enabled = true;
                Icon.color = Color.white;
                return;
            }

            // Items, and anything that is neither a building nor COIN, are counted from the bound
            // pocket.
            if (Logic.IsItem(_itemType) || (Logic.IsBuilding(_itemType) == false && _itemType != "COIN"))
            {
                int count = _pocket.Count(_itemType, itemQuality);
                // With 12 in the pocket and a cap of 10, 2 go back to the player's pocket and the
                // label reads "10 / 10".
                if (count > _maxCount)
                {
                    ActiveComponent.Model.CurrentData.PlayerPocket.AddItems(_itemType, itemQuality, count - _maxCount);
                    _pocket.RemoveItems(_itemType, itemQuality, count - _maxCount);
                    count = _maxCount;
                }
                CountText.text = count.ToString() + " / " + _maxCount.ToString();
                _count = count;
                CountText.enabled = (_count != 0);
                Icon.color = (_count > 0) ? Color.white : Color.gray;
            }
            else if (_input)
            {
                // Money is not taken from the player here; it is only displayed and capped, so 50
                // money with a cap of 20 shows "20 / 20".
                int count = Mathf.Min(ActiveComponent.Model.CurrentData.Money, _maxCount);
                CountText.text = count.ToString() + " / " + _maxCount.ToString();
                _count = count;
                CountText.enabled = (_count != 0);
                Icon.color = (_count > 0) ? Color.white : Color.gray;
            }
            else
            {
                CountText.text = string.Empty;
                CountText.enabled = true;
                Icon.color = Color.white;
            }
        }
        else
        {
            // Outside an active tier the slot is greyed and shows no count.
            Icon.color = Color.gray;
            CountText.enabled = false;
        }
    }
}
