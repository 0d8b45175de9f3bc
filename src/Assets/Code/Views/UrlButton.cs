/*
 * Opens a link on a left click: the address is the text resource under UrlKey, and nothing happens
 * when the key is empty or unknown or its text holds the "NO_TEXT$" marker.
 */
using Localization;
using UnityEngine;
using UnityEngine.EventSystems;

// A click on this element opens the link whose text resource is UrlKey (wiki article, video, lesson).
public class UrlButton : ActiveComponent, IPointerClickHandler
{
    public string UrlKey = string.Empty;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        // A null eventData passes this check, so code can call the handler without a pointer
        // event.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        Open();
    }

    public void Open()
    {
        if (string.IsNullOrEmpty(UrlKey) || !TextResources.IsKeyExists(UrlKey))
        {
            return;
        }

        string url = TextResources.GetString(UrlKey);
        if (url.Contains("NO_TEXT$"))
        {
            return;
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Logic.OpenUrl(UrlKey);
        Application.OpenURL(url);
    }
}
