/*
 * Pointer enter marks the element hovered. If a side flag is set, the text is non-empty and a
 * tooltip controller is found, it redraws the tooltip with the text and places it at this element
 * with the combined side shift. Pointer exit, or disabling while hovered, clears hovered and hides
 * the tooltip.
 */
using Localization;
using UnityEngine;
using UnityEngine.EventSystems;

// Shows the shared tooltip window while the pointer is over this UI element.
// Text (already localized) wins over Key (a localization key).
public class TooltipHelper : ActiveComponent, IPointerEnterHandler, IPointerExitHandler
{
    public string Key = string.Empty;
    public string Text = string.Empty;

    // Side of the element on which the tooltip opens.
    public bool Top = true;
    public bool Bot;
    public bool Left;
    public bool Right;

    /// <summary>
    /// Set on every enter into an active element, before any tooltip check, so exit and OnDisable
    /// still hide the tooltip even when none was shown.
    /// </summary>
    public bool hovered;

    private RectTransform rect;

    protected RectTransform selfRect
    {
        get
        {
            if (rect == null)
            {
                rect = GetComponent<RectTransform>();
            }
            return rect;
        }
    }

    protected Vector3Int currentShift
    {
        get
        {
            // Sums the unit vectors of the set flags. Top and Right give (1, 1), while Top and Bot
            // cancel to (0, 0) yet still pass the flag check on enter.
            Vector3Int shift = Vector3Int.zero;
            if (Top) shift += Vector3Int.up;
            if (Bot) shift += Vector3Int.down;
            if (Left) shift += Vector3Int.left;
            if (Right) shift += Vector3Int.right;
            return shift;
        }
    }

    public void Clear()
    {
        Key = string.Empty;
        Text = string.Empty;
    }

    public string GetTooltipText()
    {
        if (!string.IsNullOrEmpty(Text))
        {
            return Text;
        }
        if (!string.IsNullOrEmpty(Key))
        {
            return TextResources.GetString(Key);
        }
        return string.Empty;
    }

    protected TooltipViewController GetTooltip()
    {
        TooltipViewController tooltip = Controller != null ? Controller.Tooltip : null;
        if (tooltip == null)
        {
            // Falls back to a scene search when the controller has no tooltip. The search gives
            // null if none exists, and each later enter and exit repeats it.
            tooltip = FindObjectOfType<TooltipViewController>();
        }
        return tooltip;
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        hovered = true;

        if (!Top && !Bot && !Left && !Right)
        {
            return;
        }

        string text = GetTooltipText();
        if (text.Length == 0)
        {
            return;
        }

        TooltipViewController tooltip = GetTooltip();
        if (tooltip == null)
        {
            return;
        }

        tooltip.RedrawDefaultTooltipWithText(text);
        tooltip.Switch(transform.position, currentShift, selfRect);
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;

        // Hides the shared tooltip whether or not this element opened it.
        TooltipViewController tooltip = GetTooltip();
        if (tooltip != null)
        {
            tooltip.Disable();
        }
    }

    private void OnDisable()
    {
        // A disabled element gets no exit event, so this hides the tooltip itself. eventData is
        // null here, which overrides must accept.
        if (hovered)
        {
            OnPointerExit(null);
        }
    }
}
