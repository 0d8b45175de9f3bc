/*
 * A dock slot button that is bound to one input or output slot of a Dock. It shows a tooltip on
 * hover and moves items between the drag-and-drop controller and the dock. DockWindow calls
 * SetData on every redraw, which refreshes curDock, input and curId, so the hover and click
 * handlers act on the slot bound most recently. When hovering or dropping, the button rejects a
 * dragged type that differs from its own but already sits in another slot on the same side. A
 * right click with nothing being dragged pulls items out of the matching dock pocket.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DockItemButton : ItemButton
{
    /// <summary>
    /// Shown only when the bound item type is empty; toggled in SetData.
    /// </summary>
    [SceneBind("EmptySlot")] private Image EmptySlot;
    /// <summary>
    /// curDock stays null until the first SetData, and the hover and drop paths return early while
    /// it is null.
    /// </summary>
    private Dock curDock;
    private int curId;

    /// <summary>
    /// True for load-side (input) slots and false for unload-side (output) slots; it chooses the
    /// slot list, the pocket and the capacity.
    /// </summary>
    private bool input;

    public override void OnPointerEnter(PointerEventData eventData)
    {
        // An empty type shows the generic empty-slot tooltip instead of an item tooltip.
        if (_itemType != string.Empty)
        {
            Controller.Tooltip.RedrawItem(_itemType, itemQuality);
            Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect, true, false, true);
        }
        else
        {
            Controller.Tooltip.Redraw("EMPTY_ITEM_SLOT");
            Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect, true, false, true);
        }

        if (curDock == null)
        {
            return;
        }

        // Duplicate guard: if input slots are ["A","B"] and "A" is dragged over slot "B", "A" is
        // found in the list and the method returns, so no receiver is registered and nothing is
        // highlighted.
        var type = Controller.DragNDropController.GetItemType();
        if (_itemType != type)
        {
            if (input)
            {
                foreach (var item in curDock.ItemSlotsInput)
                {
                    if (item == type)
                    {
                        return;
                    }
                }
            }
            else
            {
                foreach (var item in curDock.ItemSlotsOutput)
                {
                    if (item == type)
                    {
                        return;
                    }
                }
            }
        }

        // The slot is highlighted only when the controller accepts it as the receiver.
        bool t = Controller.DragNDropController.RegisterReceiver(_pocket);
        HighlightSlot(t);
    }

    /// <summary>
    /// If RegisterDragObject accepts this slot as the drag source, nothing else happens here. If it
    /// refuses, the click is handled as a drop: the dragged type is written into slot curId (after
    /// the same duplicate guard), the receiver action runs, and the window is redrawn.
    /// </summary>
    public void TryMoveToDock(MouseState ms = MouseState.Left)
    {
        if (curDock == null)
        {
            return;
        }

        if (!Controller.DragNDropController.RegisterDragObject(gameObject, _itemType, itemQuality, _count, _pocket, ms))
        {
            // With nothing being dragged, no slot data is written, but the receiver action and the
            // redraw still run.
            if (!Controller.DragNDropController.IsEmpty())
            {
                var type = Controller.DragNDropController.GetItemType();
                if (_itemType != type)
                {
                    if (input)
                    {
                        foreach (var item in curDock.ItemSlotsInput)
                        {
                            if (item == type)
                            {
                                return;
                            }
                        }
                    }
                    else
                    {
                        foreach (var item in curDock.ItemSlotsOutput)
                        {
                            if (item == type)
                            {
                                return;
                            }
                        }
                    }
                }

                curDock.SetDataToSlot(Controller.DragNDropController.GetItemType(),
                    Controller.DragNDropController.ItemQuality, input, curId);
            }

            // The highlight is cleared only when the receiver action reports success.
            if (Controller.DragNDropController.RegisterReceiverAction(ms))
            {
                HighlightSlot(false);
            }

            Controller.DockWindow.ForceRedraw();
        }
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        Sound.Play("DEFAULT_SOUND");

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            TryMoveToDock();
            // With Ctrl held, the button re-reads the pocket count for its type and quality and
            // rebinds at once, without waiting for the window redraw.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                var count = _pocket.Count(_itemType, itemQuality);
                SetData(_itemType, itemQuality, count, count > 0, _pocket, curDock, input, curId);
            }
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            // With no drag source, a right click takes items out (the Left branch below);
            // otherwise it drops using MouseState.Right.
            var ms = Controller.DragNDropController.Source == null ? MouseState.Left : MouseState.Right;
            if (ms == MouseState.Left)
            {
                // A slot with zero items loses its type assignment entirely.
                if (_count == 0)
                {
                    curDock.SetDataToSlot(string.Empty, 0, input, curId);
                    return;
                }

                BasePocket poc = null;
                if (input)
                {
                    poc = curDock.PocketRef;
                }
                else
                {
                    poc = curDock.OutDockPocket;
                }

                // Shift moves half of this type and quality, otherwise all of it; the button is
                // then rebound with what remains in _pocket.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    poc.MoveHalfToPocket(_itemType, itemQuality);
                }
                else
                {
                    poc.MoveAllToPocket(_itemType, itemQuality);
                }

                int left = _pocket.Count(_itemType, itemQuality);
                SetData(_itemType, itemQuality, left, left > 0, _pocket, curDock, input, curId);
            }
            else
            {
                TryMoveToDock(ms);
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    var count = _pocket.Count(_itemType, itemQuality);
                    SetData(_itemType, itemQuality, count, count > 0, _pocket, curDock, input, curId);
                }
            }
        }
    }

    /// <summary>
    /// Stores the binding and derives the slot capacity. For example, PocketSize 10 and
    /// ExtraPocketSize 2 give 12 for an input slot and 24 for an output slot; the base SetData
    /// receives this value.
    /// </summary>
    public void SetData(string itemType, int itemQuality, int count, bool isActive, BasePocket pocket, Dock dock,
        bool input, int id)
    {
        curDock = dock;
        this.input = input;
        curId = id;

        EmptySlot.gameObject.SetActive(itemType.Length <= 0);

        int size = dock.Data.PocketSize + dock.ExtraPocketSize;
        if (!input)
        {
            size *= 2;
        }

        SetData(itemType, count, isActive, pocket, size, itemQuality);
    }
}
