using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

// Tells whether the pointer is over this UI element and raises Enter/Exit when that changes.
public class HoverHelper : ActiveComponent, IPointerEnterHandler, IPointerExitHandler
{
    public bool Hovered;

    public UnityEvent Enter = new UnityEvent();
    public UnityEvent Exit = new UnityEvent();

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        Hovered = true;
        Enter.Invoke();
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        Hovered = false;
        Exit.Invoke();
    }

    private void OnDisable()
    {
        Hovered = false;
    }
}
