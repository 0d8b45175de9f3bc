/*
 * Handles pointer events for one building inside a blueprint scheme. Hovering raises Enter or Exit
 * and toggles HoverObject, and a right click removes the building from the scheme. After removal
 * it recalculates the scheme's layer availability and size, marks the previous save invalid and
 * the library as changed, plays a UI sound, and refreshes the library details and tooltip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Unity.Components.Events;

public class BlueprintDeleteHelper : ActiveComponent, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public bool Hovered;
    public GameObject HoverObject;
    public BlueprintScheme scheme;
    public Building b;
    public WeakEvent Enter              = new WeakEvent();
    public WeakEvent Exit               = new WeakEvent();
    public WeakEvent RightClick         = new WeakEvent();

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        Enter.Invoke();
        Hovered = true;

        if (HoverObject != null)
        {
            HoverObject.gameObject.SetActive(true);
        }
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // Left clicks are ignored; only right clicks act.
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            return;
        }

        if (eventData.button == PointerEventData.InputButton.Right)
        {
            scheme.Buildings.Remove(b);
            
            scheme.RecalcLayersAvialability(Controller.BlueprintLibrary.ShowDepth);
            scheme.UpdateSize();
            // Marks the scheme's previous save as no longer matching its contents.
            scheme.PrevSaveValid        = false;
            Controller.BlueprintLibrary.AnyChanges = true;
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);

            // A scheme that is not multilayer is shown at depth 0 again.
            if (!scheme.Multilayer)
            {
                Controller.BlueprintLibrary.ShowDepth = 0;
            }
            Controller.BlueprintLibrary.UpdateDetails();
            Controller.Tooltip.DisableTooltip();
        }
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }
        Exit.Invoke();
        Hovered = false;
        
        if (HoverObject != null)
        {
            HoverObject.gameObject.SetActive(false);
        }
    }
}
