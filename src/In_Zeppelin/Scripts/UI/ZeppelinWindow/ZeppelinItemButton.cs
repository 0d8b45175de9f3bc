/*
 * Item slot button for one of a zeppelin's pockets, chosen by curId in CurZeppelin.ZPockets.
 * Hovering shows the item or the empty-slot tooltip and, once a zeppelin is bound, offers the
 * pocket as a drag-and-drop receiver. A left click, or a right click while something is dragged,
 * goes through TryMoveToZeppelin. A right click with nothing dragged empties the slot or returns
 * items to the player pocket. SetData must run first to bind the zeppelin and the slot index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class ZeppelinItemButton : ItemButton
{
    [SceneBind("EmptySlot")] private Image EmptySlot;
    private bool input;

    public Zeppelin CurZeppelin;

    private int curId;


    public override void OnPointerEnter(PointerEventData eventData)
    {
        if (_itemType != string.Empty)
        {
            Controller.Tooltip.RedrawItem(_itemType, itemQuality);
            Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect);
        }
        else
        {
            Controller.Tooltip.Redraw("EMPTY_ITEM_SLOT");
            Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect);
        }

        if (CurZeppelin == null)
        {
            return;
        }

        // The slot is highlighted only if the drag controller accepts this pocket as a receiver.
        bool isReceiver = Controller.DragNDropController.RegisterReceiver(_pocket);
        HighlightSlot(isReceiver);
    }



    public void TryMoveToZeppelin(MouseState ms = MouseState.Left)
    {
        if (CurZeppelin == null)
        {
            return;
        }

        // If RegisterDragObject returns false, the slot acts as a drop target. A dragged item of
        // another type first sets the slot to that type and quality. After a successful receive,
        // an emptied pocket resets the slot to empty with quality 0. Both branches force the dock
        // window to redraw.
        if (!Controller.DragNDropController.RegisterDragObject(gameObject, _itemType, itemQuality, _count, _pocket, ms))
        {
            if (!Controller.DragNDropController.IsEmpty())
            {
                string dragedItemType = Controller.DragNDropController.GetItemType();
                if (_itemType != dragedItemType)
                {
                    CurZeppelin.SetDataToSlot(Controller.DragNDropController.GetItemType(), curId, Controller.DragNDropController.ItemQuality);
                }
            }


            if (Controller.DragNDropController.RegisterReceiverAction(ms))
            {
                if (CurZeppelin.ZPockets[curId].IsEmpty())
                {
                    CurZeppelin.SetDataToSlot(string.Empty, curId, 0);
                }
                HighlightSlot(false);
            }


            Controller.DockWindow.ForceRedraw();
        }
        else
        {
            Controller.DockWindow.ForceRedraw();
        }
    }


    public override void OnPointerClick(PointerEventData eventData)
    {
        Sound.Play(SoundList.DEFAULT_SOUND);


        if (eventData.button == PointerEventData.InputButton.Left)
        {
            TryMoveToZeppelin();


            // With Ctrl held, the button is refreshed from the pocket's current count after the
            // move.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                int count = _pocket.Count(_itemType, itemQuality);
                SetData(_itemType, itemQuality, count, count > 0, _pocket, CurZeppelin, curId);
            }
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            if (Controller.DragNDropController.Source == null)
            {
                // An empty slot with nothing to return just clears its assigned type.
                if (_count == 0)
                {
                    CurZeppelin.SetDataToSlot(string.Empty, curId, 0);
                }
                else
                {
                    List<ItemData> itemData = new List<ItemData>();
                    BasePocket pocket = CurZeppelin.ZPockets[curId];

                    if (!Input.GetKey(KeyCode.LeftShift))
                    {
                        for (int i = 0; i < itemData.Count; i++)
                        {
                            if (itemData[i].Id == _itemType)
                            {
                                ItemData data = itemData[i];
                                pocket.Remove(data, true);
                                Model.CurrentData.PlayerPocket.Add(data, true);
                                i--;
                            }
                        }
                        // Without Left Shift, the slot's type is cleared to empty with quality 0.
                        CurZeppelin.SetDataToSlot(string.Empty, curId, 0);
                    }
                    else
                    {
                        // With Left Shift, half the matching items move to the player pocket, and
                        // at least one does. Seven items move 3; one item moves 1, because 1 / 2
                        // is 0 and is raised to 1.
                        int count = Mathf.Max(1, pocket.Count(_itemType, itemQuality) / 2);
                        Model.CurrentData.PlayerPocket.AddItems(_itemType, itemQuality, count, true);
                        pocket.RemoveItems(_itemType, itemQuality, count, true);
                    }
                }

                // Refreshes the button from the pocket's count after either branch.
                int counted = _pocket.Count(_itemType, itemQuality);
                SetData(_itemType, itemQuality, counted, counted > 0, _pocket, CurZeppelin, curId);
            }
            else
            {
                TryMoveToZeppelin(MouseState.Right);


                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    int count = _pocket.Count(_itemType, itemQuality);
                    SetData(_itemType, itemQuality, count, count > 0, _pocket, CurZeppelin, curId);
                }
            }
        }
    }



    /// <summary>
    /// Stores the zeppelin and slot index before calling the base SetData. The capacity passed is
    /// the base pocket size plus ExtraPocketSize. The EmptySlot overlay shows only for a
    /// zero-length type, so itemType must not be null.
    /// </summary>
    public void SetData(string itemType, int quality, int count, bool isActive, BasePocket pocket, Zeppelin zeppelin, int id)
    {
        CurZeppelin = zeppelin;
        curId = id;


        EmptySlot.gameObject.SetActive(itemType.Length <= 0);
        base.SetData(itemType, count, isActive, pocket, CurZeppelin.Data.PocketSize + CurZeppelin.ExtraPocketSize, quality, false);
    }
}
