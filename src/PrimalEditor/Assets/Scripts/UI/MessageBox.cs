/*
 * Shows a localized message window built from one message key: the key is recorded, its body and
 * header text are looked up, the tooltip is hidden, and the box is enabled. Init binds the text
 * and button fields, so it must run before OnMessage. On enable it closes other windows and sets
 * the open flags; on disable it recomputes them and destroys its game object, so each instance
 * shows only once.
 */
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageBox : ActiveComponent
{
    [SceneBind("Header")] private TMP_Text headerText;

    [SceneBind("Text")] private TMP_Text text;

    [SceneBind("CloseButton")] private Button _closeButton;

    public override void Init()
    {
        base.Init();
        SceneBindContainer.BindObjects(this, this.transform);

        _closeButton.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Disable();
        });
    }


    public void OnMessage(string message)
    {
        Model.CurrentData.ShowedMessages.Add(message);

        if (Model.CurrentData.FastFeaturesStart)
        {
            // With key K, the text of K_BODY_ADVANCED is used only when fast features are on and
            // that key exists; otherwise K_BODY is used.
            if (TextResources.IsKeyExists(message + "_BODY_ADVANCED"))
            {
                text.text = TextResources.GetString(message + "_BODY_ADVANCED");
            }
            else
            {
                text.text = TextResources.GetString(message + "_BODY");
            }
        }
        else
        {
            text.text = TextResources.GetString(message + "_BODY");
        }

        headerText.text = TextResources.GetString(message + "_HEADER");
        Controller.Tooltip.Switch(Vector3.zero, false, false);

        Enable();
    }


    protected override void OnACEnabled()
    {
        Controller.CloseWindows();
        Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
        Model.WindowOpened = true;
        Model.IsMessageBoxOpened = true;
        this.gameObject.SetActive(true);
    }


    protected override void OnACDisabled()
    {
        // The flag stays true if the research lab or data storage window is still active.
        Model.WindowOpened = Controller.ResearchLabWindow.gameObject.activeSelf || Controller.DataStorageWindow.gameObject.activeSelf;
        Model.IsMessageBoxOpened = false;
        Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
        GameObject.DestroyImmediate(this.gameObject);
    }
}
