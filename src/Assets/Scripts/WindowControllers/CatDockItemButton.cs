/*
 * Shows one cat slot of a dock window. SetData switches between the empty-slot image and the
 * generated cat sprite, and stores the dock, direction flag and slot index the button stands for.
 * The pointer handlers show a tooltip and play a click sound.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class CatDockItemButton : ItemButton
{
    [SceneBind("EmptySlot")]
    private Image EmptySlot;

    [SceneBind("Image")]
    private Image Image;

    private bool input;
    private CatDock curDock;
    private int curId;

    public override void OnPointerEnter(PointerEventData eventData)
    {
        // SetData resets the item type to empty, so after it runs the tooltip shows the empty-slot
        // text unless the type is set again elsewhere.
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
    }

    public void TryMoveToDock(MouseState ms = MouseState.Left)
    {
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        // Left clicks do nothing; only the right button plays the UI sound.
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            return;
        }

        if (eventData.button == PointerEventData.InputButton.Right)
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        }
    }

    public void SetData(CatData cat, bool isActive, BasePocket pocket, CatDock dock, bool input, int id)
    {
        curDock = dock;
        this.input = input;
        curId = id;

        EmptySlot.gameObject.SetActive(!isActive);
        Image.gameObject.SetActive(isActive);
        Image.sprite = Logic.GenerateCatSprite(cat, true);
        _itemType = string.Empty;
    }
}
