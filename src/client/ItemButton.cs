/*
 * An inventory slot UI component that shows one item stack (icon, count and optional maximum)
 * belonging to a pocket, and turns pointer events into item moves. Hovering registers the slot's
 * pocket as a drop receiver with the drag-and-drop controller and shows the item tooltip. Begin
 * drag, end drag and left clicks go through TryRegister, which either starts a drag from this slot
 * or completes a pending move into the registered receiver. A right click while nothing is dragged
 * moves items straight from this slot's pocket into the counterpart pocket of whichever window is
 * open, and Shift halves the amount. OnInit binds the child references and SetData fills the slot
 * state that every handler reads.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.Components.Events;


/// <summary>
/// The handlers read _itemType, _count, itemQuality and _pocket, so they act on whatever the last
/// SetData call stored.
/// </summary>
public class ItemButton : ActiveComponent, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
{
    /// <summary>
    /// Fields marked SceneBind are filled from child objects by SceneBindContainer.BindObjects in
    /// OnInit.
    /// </summary>
    [SceneBind("CounterText")]
    public TMP_Text CountText;

    [SceneBind("Image")]
    public Image Icon;

    /// <summary>
    /// While this helper reports Hovered, the slot's own tooltip and receiver refresh is held back;
    /// Update resumes it once the pointer leaves the helper.
    /// </summary>
    [SceneBind("Enough")]
    public HoverHelper Enough;

    /// <summary>
    /// Tinted gray by HighlightSlot while this slot is a valid drop receiver.
    /// </summary>
    [SceneBind]
    public Image _slot;

    /// <summary>
    /// Only affects the icon tint in SetData.
    /// </summary>
    protected bool _active;
    /// <summary>
    /// A count of 0 lets the slot accept any dragged item type as a receiver.
    /// </summary>
    public int _count;

    /// <summary>
    /// An empty string marks an empty slot. TryRegister reads its Length, so it is expected to be
    /// non-null once SetData has run.
    /// </summary>
    public string _itemType;

    public int itemQuality;
    /// <summary>
    /// Null for slots with no pocket; such slots never register as receivers, and right-click moves
    /// return at once.
    /// </summary>
    protected BasePocket _pocket;

    public Receipt Receipt;
    /// <summary>
    /// Set in OnInit and passed to the tooltip for placement.
    /// </summary>
    protected RectTransform selfRect;

    /// <summary>
    /// Item type captured at drag start; OnEndDrag skips completion if the slot's content changed
    /// during the drag.
    /// </summary>
    private string itemStartDragged;
    /// <summary>
    /// Set on pointer enter and cleared on exit; polled by Update.
    /// </summary>
    public bool Hovered;

    public WeakEvent<GameObject> OnSelected = new WeakEvent<GameObject>();

    /// <summary>
    /// Raises the global drag flag and registers this slot as drag source for the left or right
    /// button; other buttons register nothing.
    /// </summary>
    public virtual void OnBeginDrag(PointerEventData eventData)
    {
        Model.UIDragged = true;
        itemStartDragged = _itemType;
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            TryRegister(MouseState.Left);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            TryRegister(MouseState.Right);
        }
    }

    /// <summary>
    /// Empty, but implementing IDragHandler is what lets Unity deliver the begin and end drag
    /// events to this object.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        
    }

    /// <summary>
    /// Clears the drag flag, then either cancels, hands off to the shop, or calls TryRegister with
    /// the release button, which completes the move into the receiver registered by the hovered
    /// slot.
    /// </summary>
    public virtual void OnEndDrag(PointerEventData eventData)
    {
        Model.UIDragged = false;
        if(itemStartDragged != _itemType) { return; }
        // Blockers are checked only while the pocket window's delete-items area is visible.
        if(Controller.PocketWindow.gameObject.activeSelf && Controller.PocketWindow.DeleteItems.gameObject.activeSelf)
        {
            // The pair's Second is passed as the event system for the pointer data, and First
            // performs the UI raycast at the mouse position.
            var rayCaster = Controller.Camera.GetRayCaster();
            var pointerData = new PointerEventData(rayCaster.Second)
            {
                position = Input.mousePosition
            };
            var results = new List<RaycastResult>();
            rayCaster.First.Raycast(pointerData, results);

            foreach (var result in results)
            {
                // Any hit tagged ItemBlocker cancels the drop entirely.
                if (result.gameObject.tag == "ItemBlocker")
                {
                    return;
                }
            }
        }

        // With the shop open and the open building's pocket as receiver, the drop goes to shop B
        // with left-button semantics, whichever button was used.
        if(Controller.ShopWindow.gameObject.activeInHierarchy && Controller.DragNDropController.Receiver == Model.CurrentOpenBuildingPocket)
        {
            Controller.DragNDropController.TryMoveToShop(Controller.ShopWindow.ShopB, MouseState.Left, true);
            return;
        }

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            TryRegister(MouseState.Left);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            TryRegister(MouseState.Right);
        }
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        Hovered = true;
        // While the Enough helper is hovered, the redraw is deferred to Update.
        if(Enough != null && Enough.Hovered) { return; }
        RedrawOnEnter();
    }

    /// <summary>
    /// Shows the tooltip for a non-empty slot, then registers this pocket as receiver and
    /// highlights according to the controller's answer.
    /// </summary>
    private void RedrawOnEnter()
    {
        if (_itemType != string.Empty)
        {
            Controller.Tooltip.RedrawItem(_itemType, itemQuality);
            Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect, true, false, true);
        }
        if (_pocket != null)
        {
            // For example, dragging wood registers over an empty slot or a wood slot, but not over
            // a stone slot.
            if (_count == 0 || _itemType == Controller.DragNDropController.GetItemType())
            {
                var res = Controller.DragNDropController.RegisterReceiver(_pocket);
                HighlightSlot(res);
            }
        }
    }

    /// <summary>
    /// Re-runs RedrawOnEnter every frame while the slot is hovered and its Enough helper exists but
    /// is not hovered, so the tooltip and receiver state stay current.
    /// </summary>
    void Update()
    {
        if(Hovered && Enough != null && !Enough.Hovered)
        {
            RedrawOnEnter();
        }
    }
    /// <summary>
    /// Reverses OnPointerEnter: hides the tooltip, unregisters the receiver and clears the
    /// highlight.
    /// </summary>
    public virtual void OnPointerExit(PointerEventData eventData)
    {
        Controller.Tooltip.Switch(transform.position, false, false, false);
        if (_pocket != null)
        {
            Controller.DragNDropController.RemoveReceiver(_pocket);
        }
        HighlightSlot(false);
        Hovered = false;
    }

    protected void TryRegister(MouseState ms = MouseState.Left)
    {
        // Non-empty types that Logic.IsItem rejects are ignored, while empty slots pass through so
        // they can act as drop targets.
        if(_itemType.Length != 0 && !Logic.IsItem(_itemType)) { return; }
        var res = Controller.DragNDropController.RegisterDragObject(gameObject, _itemType, itemQuality, _count, _pocket, ms);
        // When the controller does not take this slot as a new drag source, the press is treated
        // as a drop onto the registered receiver, and a successful drop clears the highlight.
        if (res == false)
        {
            if (Controller.DragNDropController.RegisterReceiverAction(ms))
            {
                HighlightSlot(false);
            }
        }
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        // An empty slot with a drag in progress receives the dragged items on left click: it
        // registers its own pocket and triggers the drop.
        if (string.IsNullOrEmpty(_itemType))
        {
            if (Controller.DragNDropController.SourceInited && eventData.button == PointerEventData.InputButton.Left)
            {
                Controller.DragNDropController.RegisterReceiver(_pocket);
                if (Controller.DragNDropController.RegisterReceiverAction(MouseState.Left))
                {
                    HighlightSlot(false);
                }
            }
            return;
        }

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            // This special exchange applies only to a drag from the player pocket of the same item
            // type at a higher quality than this slot holds.
            if (Controller.DragNDropController.SourceInited 
                && _itemType == Controller.DragNDropController.itemType 
                && itemQuality < Controller.DragNDropController.ItemQuality
                && Controller.DragNDropController.Source == Model.CurrentData.PlayerPocket)
            {
                bool craftExchange = false, downGradeBan = false, portExchange = false, portDowngrade = false;

                var targetPocket = _pocket;
                // The exchange is limited to a slot belonging to the open craft building's pocket
                // or to the open trade port's pocket.
                if (Controller.CraftWindow.gameObject.activeSelf && Controller.CraftWindow.CraftBuilding.PocketRef == _pocket)
                {
                    craftExchange = true;
                    targetPocket = _pocket;
                }
                else if (Controller.TradePortView.gameObject.activeSelf && Controller.TradePortView.CurPort.PocketRef == _pocket)
                {
                    portExchange = true;
                    targetPocket = _pocket;
                }
                
                if (craftExchange || portExchange)
                {
                    var dragQuality = Controller.DragNDropController.ItemQuality;
                    var count = 0;
                    if(craftExchange)
                    {
                        // Buildings that do not allow downgrading reject the exchange with a fail
                        // sound.
                        if(!Controller.CraftWindow.CraftBuilding.ItemDowngrade)
                        {
                            Sound.Play("FAIL_SOUND", SoundGroup.UI);
                            return;
                        }
                        // Count is capped by the dragged amount and what the pocket accepts at
                        // this slot's quality; dragging 10 with room for 4 gives 4.
                        count = Mathf.Min(Controller.DragNDropController.ItemCount, (targetPocket as CraftBuildingPocket).GetReceivableCountWithoutDowngrade(_itemType, itemQuality));
                        downGradeBan = true;
                    }
                    else if (portExchange)
                    {
                        var port = Controller.TradePortView.CurPort;
                        if(!port.ItemDowngrade)
                        {
                            Sound.Play("FAIL_SOUND", SoundGroup.UI);
                            return;
                        }
                        portDowngrade = false;
                        if(!port.CanReceiveManually(_itemType, itemQuality))
                        {
                            Sound.Play("FAIL_SOUND", SoundGroup.UI);
                            return;
                        }
                        targetPocket = port.InPocket;
                        count = Mathf.Min(Controller.DragNDropController.ItemCount, port.GetReceivableCount(_itemType, itemQuality));
                        portDowngrade = true;
                    }

                    if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        // Shift halves with a floor of 1: 5 becomes 2, and 1 stays 1.
                        count = Mathf.Max(1, count / 2);
                    }

                    if(downGradeBan)
                    {
                        var CBPocket = targetPocket as CraftBuildingPocket;
                        // Each unit is added separately at this slot's lower quality.
                        for(int k = 0;k < count; k++)
                        {
                            CBPocket.AddItemWithDownGrade(new ItemData(_itemType, itemQuality));
                        }
                    }
                    else if(portDowngrade)
                    {
                        var port = Controller.TradePortView.CurPort;
                        // Port exchanges add the whole count at this slot's quality to the port's
                        // input pocket.
                        targetPocket.AddItems(_itemType, itemQuality, count);
                    }

                    // Removal uses the dragged, higher quality, so the player gives up better
                    // items and the target gains this slot's quality.
                    Controller.DragNDropController.Source.RemoveItems(_itemType, Controller.DragNDropController.ItemQuality, count, true);

                    Sound.Play("ITEM_SOUND", SoundGroup.UI);
                    Controller.CraftWindow.ForceRedraw();
                    // Clearing the controller ends the drag so no further drop follows.
                    Controller.DragNDropController.Clear();

                    if(!Model.CurrentData.TutorialDone)
                    {
                        Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                    }
                    return;
                }
            }

            TryRegister(MouseState.Left);
        }
        else if (eventData.button == PointerEventData.InputButton.Right && Input.GetMouseButtonUp(1))
        {
            // No drag source means a direct transfer; otherwise the right click feeds into the
            // drag system.
            if (Controller.DragNDropController.Source == null)
            {
                var source = _pocket;
                if (source == null) { return; }


                // Destination defaults to the player pocket, so right-clicking a slot of another
                // pocket moves items to the player.
                BasePocket play = Model.CurrentData.PlayerPocket;
                var resType = _itemType;
                var shopMove = false;
                var dockMove = false;
                var craftMove = false;
                var dowgradeMove = false;
                var tradeMove = false;
                var tradeDowngradeMove = false;

                // For a player slot, the destination is the open window's pocket, checked in the
                // order shop, dock, craft, trade port, else the open building.
                if (_pocket == Model.CurrentData.PlayerPocket)
                {
                    if (Controller.ShopWindow.gameObject.activeSelf)
                    {
                        play = Controller.ShopWindow.ShopB.PocketRef;
                        shopMove = true;
                    }
                    else if (Controller.DockWindow.gameObject.activeSelf)
                    {
                        play = Controller.DockWindow.CurDock.PocketRef;
                        dockMove = true;
                    }
                    else if (Controller.CraftWindow.gameObject.activeSelf)
                    {
                        craftMove = true;
                        play = Controller.CraftWindow.CraftBuilding.PocketRef;
                    }
                    else if (Controller.TradePortView.gameObject.activeSelf)
                    {
                        tradeMove = true;
                        play = Controller.TradePortView.CurPort.PocketRef;
                    }
                    else
                    {
                        play = Model.CurrentOpenBuildingPocket;
                    }
                }

                if (play == null) { return; }

                // Number of units to move; the branches below either set it or leave it for the
                // generic calculation.
                var potencial = 0;

                if (shopMove)
                {
                    var shop = Controller.ShopWindow.ShopB;
                    // A non-category shop that does not list the item puts it in the first empty
                    // sale slot, and aborts if none is free.
                    if (!shop.IsCategoryShop && !shop.ShopItems.Contains(_itemType))
                    {
                        int index = -1;
                        for (int i = 0; i < shop.ShopItems.Count; i++)
                        {
                            if (shop.ShopItems[i].Length == 0)
                            {
                                index = i;
                                break;
                            }
                        }
                        if (index == -1)
                        {
                            return;
                        }
                        else
                        {
                            shop.SetItemForSale(_itemType, index);
                            shop.PocketRef.PocketUpdated = true;
                        }
                    }
                }
                else if (dockMove)
                {
                    var dock = Controller.DockWindow.CurDock;

                    bool receive = false;
                    // Dock input is used when the type already has an input slot the input pocket
                    // can receive into, or when an empty input slot can be assigned to it.
                    if (!dock.ItemSlotsInput.Contains(_itemType))
                    {
                        if (dock.ItemSlotsInput.Contains(string.Empty))
                        {
                            dock.SetDataToSlot(_itemType, itemQuality, true, dock.ItemSlotsInput.FindIndex(i => i.Length == 0));
                            dock.PocketRef.PocketUpdated = true;
                            receive = true;
                        }
                    }
                    else
                    {
                        if (dock.InPocket.CanReceive(_itemType, itemQuality))
                        {
                            receive = true;
                        }
                    }

                    if (!receive)
                    {
                        // Otherwise the item is offered to the output side, and the destination
                        // switches to the output pocket only if an output slot matching both type
                        // and quality exists and can receive.
                        if (!dock.ItemSlotsOutput.Contains(_itemType) && dock.ItemSlotsOutput.Contains(string.Empty))
                        {
                            dock.SetDataToSlot(_itemType, itemQuality, false, dock.ItemSlotsOutput.FindIndex(i => i.Length == 0));
                            dock.OutDockPocket.PocketUpdated = true;
                        }

                        var curIndex = -1;
                        for (int j = 0; j < dock.ItemSlotsOutput.Count; j++)
                        {
                            if (dock.ItemSlotsOutput[j] == _itemType && dock.QualitySlotsOutput[j] == itemQuality)
                            {
                                curIndex = j;
                                break;
                            }
                        }

                        if (curIndex != -1)
                        {
                            if (dock.OutDockPocket.CanReceive(_itemType, itemQuality))
                            {
                                play = dock.OutDockPocket;
                            }
                        }
                    }
                }
                else if (craftMove)
                {
                    var cb = Controller.CraftWindow.CraftBuilding;
                    if (!cb.ItemDowngrade)
                    {
                        // Keys take the form type_quality, for example iron_2; without downgrade
                        // support, only an exact quality match is accepted.
                        if (cb.HasItemWithQuality.Contains(_itemType + "_" + itemQuality))
                        {
                            potencial = (play as CraftBuildingPocket).GetReceivableCountWithoutDowngrade(_itemType, itemQuality);
                        }
                        else
                        {
                            Sound.Play("FAIL_SOUND", SoundGroup.UI);
                            return;
                        }
                    }
                    else
                    {
                        // With downgrade support, a downgrade-capable match takes precedence and
                        // uses the downgrade add path.
                        if (cb.CanReceivedWithDowngrade.Contains(_itemType + "_" + itemQuality))
                        {
                            dowgradeMove = true;
                            potencial = (play as CraftBuildingPocket).GetReceivableCount(_itemType, itemQuality);
                        }
                        else if (cb.HasItemWithQuality.Contains(_itemType + "_" + itemQuality))
                        {
                            potencial = (play as CraftBuildingPocket).GetReceivableCountWithoutDowngrade(_itemType, itemQuality);
                        }
                        else
                        {
                            Sound.Play("FAIL_SOUND", SoundGroup.UI);
                            return;
                        }
                    }
                }
                else if(tradeMove)
                {
                    var port = Controller.TradePortView.CurPort;
                    // The input pocket is tried first, then the output pocket, and the downgrade
                    // route only when the port allows it and accepts the item manually.
                    if(port.InPocket.CanReceive(_itemType, itemQuality))
                    {
                        play = port.InPocket;
                        potencial = play.GetReceivableCount(_itemType, itemQuality);
                    }
                    else if(port.OutTradePocket.CanReceive(_itemType, itemQuality))
                    {
                        play = port.OutTradePocket;
                        potencial = play.GetReceivableCount(_itemType, itemQuality);
                    }
                    else
                    {
                        if(!port.ItemDowngrade) { return; }

                        if(port.ItemDowngrade && !port.CanReceiveManually(_itemType, itemQuality)) { return; }

                        play = port.InPocket;
                        potencial = port.GetReceivableCount(_itemType, itemQuality);
                        tradeDowngradeMove = true;
                    }
                }

                if (!craftMove && !tradeMove)
                {
                    // For the shop, dock and building destinations, Shift moves half of the source
                    // stack, capped by capacity: room 20 with 7 held gives min(20, 3) = 3.
                    if (!(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                    {
                        potencial = play.GetReceivableCount(_itemType, itemQuality);
                    }
                    else
                    {
                        potencial = Mathf.Min(play.GetReceivableCount(_itemType, itemQuality), Mathf.Max(1, source.Count(_itemType, itemQuality) / 2));
                    }
                }
                else
                {
                    // Craft and trade amounts were already computed above, so Shift halves them
                    // here with a floor of 1.
                    if(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    {
                        potencial = Mathf.Max(1, potencial / 2);
                    }
                }

                if (potencial > 0)
                {
                    if (source == null)
                        return;

                    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    // Clamped to what the source holds: a request for 10 with 6 held moves 6, and
                    // removal happens before adding.
                    potencial = Mathf.Min(potencial, source.Count(resType, itemQuality));
                    source.RemoveItems(resType, itemQuality, potencial, false);


                    if (dowgradeMove)
                    {
                        var CBPocket = play as CraftBuildingPocket;
                        for(int k = 0;k < potencial; k++)
                        {
                            CBPocket.AddItemWithDownGrade(new ItemData(resType, itemQuality));
                        }
                    }
                    else if(tradeDowngradeMove)
                    {
                        var targetQuality = 0;
                        var port = Controller.TradePortView.CurPort;
                        // Scans down from the item's quality for the first quality the port's
                        // input pocket has a limit for; for example, quality 3 with a limit only
                        // at quality 1 lands at 1, and if none is found it lands at 0.
                        for (int q = itemQuality; q >= 0; q--)
                        {
                            if (port.InPocket.SpecifiedLimits.ContainsKey(_itemType + "_" + q))
                            {
                                targetQuality = q;
                                break;
                            }
                        }
                        play.AddItems(_itemType, targetQuality, potencial);
                    }
                    else
                    {
                        // The plain path adds one ItemData per unit at the original quality.
                        for (int j = 0; j < potencial; j++)
                        {
                            play.Add(new ItemData(resType, itemQuality));
                        }
                    }
                    
                    // Only the first open window in this order is redrawn, then the pocket window
                    // and both pocket flags are updated.
                    if (Controller.ShopWindow.gameObject.activeSelf)
                    {
                        Controller.ShopWindow.ForceRedraw();
                    }
                    else if (Controller.DockWindow.gameObject.activeSelf)
                    {
                        Controller.DockWindow.ForceRedraw();
                    }
                    else if (Controller.CraftWindow.gameObject.activeSelf)
                    {
                        Controller.CraftWindow.ForceRedraw();
                    }
                    else if (Controller.TradePortView.gameObject.activeSelf)
                    {
                        Controller.TradePortView.ForceRedraw();
                    }
                    else
                    {
                        play = Model.CurrentOpenBuildingPocket;
                    }

                    Controller.PocketWindow.ForceRedraw();
                    source.PocketUpdated = true;
                    play.PocketUpdated = true;

                    if (!Model.CurrentData.TutorialDone)
                    {
                        Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                    }
                }
            }
            else
            {
                TryRegister(MouseState.Right);
            }

        }
    }

    /// <summary>
    /// Binding must run before SetData or HighlightSlot touch the bound fields.
    /// </summary>
    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        selfRect = gameObject.GetComponent<RectTransform>();
    }

    protected void HighlightSlot(bool highlighted)
    {
        if (_slot != null)
        {
            // Null-safe, so slots without a bound frame simply skip highlighting.
            _slot.color = highlighted ? Color.gray : Color.white;
        }
    }

    /// <summary>
    /// Stores the slot state and refreshes the visuals; calls are ignored while the scene is being
    /// destroyed.
    /// </summary>
    public void SetData(string itemType, int count, bool isActive, BasePocket pocket, int maxCount = 0, int itemQuality = 0, bool enoughVisible = false)
    {
        if (Model.DestroyingScene)
        {
            return;
        }
        _pocket = pocket;
        _active = isActive;
        _count = count;
        _itemType = itemType;
        this.itemQuality = itemQuality;

        if (Enough != null)
        {
            Enough.gameObject.SetActive(enoughVisible);
        }

        if (CountText != null)
        {
            // A count of 0 hides the text; a maximum between 1 and int.MaxValue - 1 adds a suffix,
            // so 3 with a maximum of 10 reads 3/10.
            CountText.enabled = _count != 0;
            CountText.text = _count.ToString();
            if (maxCount > 0 && maxCount < int.MaxValue) 
                CountText.text += "/" + maxCount;

            // Icon updates also sit inside the CountText check, so a slot without bound count text
            // keeps its previous sprite.
            Icon.sprite = Logic.GetItemSprite(_itemType, itemQuality);

            if (Icon.sprite == null)
            {
                // Types with no item sprite fall back to a building icon.
                Icon.sprite = Logic.GetBuildingIcon(_itemType);
            }

            Icon.enabled = _itemType != string.Empty;
            // The icon stays white if the slot is active or holds items, and goes gray only when
            // it is both inactive and empty.
            Icon.color = _active || _count > 0
                ? Color.white
                : Color.gray;
        }
    }
}
