using UnityEngine;
using UnityEngine.EventSystems;

// A click on this element opens the wiki on the page of Key (a building, item, cat or upgrade id).
public class WikiHelper : ActiveComponent, IPointerClickHandler
{
    public string Key = string.Empty;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        OpenPage();
    }

    public void OpenPage()
    {
        if (string.IsNullOrEmpty(Key))
        {
            return;
        }

        if (Controller == null || Controller.WikiViewController == null || Model.CurrentData == null)
        {
            return;
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Controller.OpenHelp();
        Controller.WikiViewController.RedrawPage(Key);
        Controller.OnWikiPageOpened(Key);
    }
}
