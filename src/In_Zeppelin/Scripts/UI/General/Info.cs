/*
 * Toggles a child panel named Body. Start finds it, hides it, and hooks the owner's button and the
 * panel's own button to the same handler. Each click plays the default sound, closes any open
 * tooltip and flips the panel's visibility, so either button opens or closes it.
 */
using UnityEngine;
using UnityEngine.UI;

using UnityEngine.EventSystems;
using TMPro;
using Localization;

public class Info : ActiveComponent
{
    public Transform body;

    public void DisableBody()
    {
        // Guards calls made before Start has found the panel, when body may still be unassigned.
        if (body != null)
        {
            body.gameObject.SetActive(false);
        }
    }


    void Start()
    {
        // Transform.Find searches direct children by name, so the panel must be an immediate child
        // called Body.
        body = this.transform.gameObject.transform.Find("Body");
        body.gameObject.SetActive(false);


        this.gameObject.GetComponent<Button>().onClick.AddListener(() =>
        {
            Sound.Play(SoundList.DEFAULT_SOUND);
            if (ActiveComponent.Controller.Tooltip != null)
            {
                ActiveComponent.Controller.Tooltip.DisableTooltip();
            }
            body.gameObject.SetActive(!body.gameObject.activeSelf);
        });


        this.body.gameObject.GetComponent<Button>().onClick.AddListener(() =>
        {
            Sound.Play(SoundList.DEFAULT_SOUND);
            if (ActiveComponent.Controller.Tooltip != null)
            {
                ActiveComponent.Controller.Tooltip.DisableTooltip();
            }
            body.gameObject.SetActive(!body.gameObject.activeSelf);
        });
    }
}
