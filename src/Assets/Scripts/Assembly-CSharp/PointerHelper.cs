/*
 * Each pointer callback updates Hovered and then raises the matching UnityEvent. A click raises
 * two events: one with the event data alone, and one that pairs the event data with this
 * GameObject.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

// Forwards the pointer events of this UI element to listeners.
public class PointerHelper : ActiveComponent, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public bool Hovered;

    public UnityEvent<PointerEventData> PointerEnter = new UnityEvent<PointerEventData>();
    public UnityEvent<PointerEventData> PointerExit = new UnityEvent<PointerEventData>();
    public UnityEvent<PointerEventData> PointerClick = new UnityEvent<PointerEventData>();
    public UnityEvent<Pair<PointerEventData, GameObject>> PointerClickWithGameObject = new UnityEvent<Pair<PointerEventData, GameObject>>();

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        // Enter and click are ignored while the component is inactive or disabled, but exit is
        // not, so Hovered can still return to false.
        if (!isActiveAndEnabled)
        {
            return;
        }

        Hovered = true;
        PointerEnter.Invoke(eventData);
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        Hovered = false;
        PointerExit.Invoke(eventData);
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        PointerClick.Invoke(eventData);
        PointerClickWithGameObject.Invoke(new Pair<PointerEventData, GameObject>(eventData, gameObject));
    }

    /// <summary>
    /// Hovered is cleared on disable so the flag does not stay true while the object is switched
    /// off.
    /// </summary>
    private void OnDisable()
    {
        Hovered = false;
    }
}
