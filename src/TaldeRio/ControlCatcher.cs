/*
 * A UI button that lets the player rebind one key slot, chosen by a key group name and an index
 * into that group's KeyCode array in the input controller. It sets itself up lazily inside OnGUI
 * once Model and its GlobalData exist. Clicking it starts recording on both this component and the
 * shared Model flag. The next key event is checked against a forbidden list and the group's
 * current keys before being applied, displayed and saved. While not recording, it redraws whenever
 * the stored binding changes elsewhere.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

public class ControlCatcher : ActiveComponent
{
    public bool RecordingInput = false;
    public string KeyGroup = string.Empty;
    public int GroupId = 0;
    private KeyCode curKey;
    private bool inited;
    private Button selfBtn;
    private TMP_Text text;
    private Image image;
    /// <summary>
    /// Pressing any key in this list cancels recording instead of binding it.
    /// </summary>
    private KeyCode[] forbiddenKeyCodes = {
        KeyCode.Escape,
        KeyCode.Return,
        KeyCode.Pause,
        KeyCode.LeftWindows,
        KeyCode.RightWindows,
        KeyCode.Print,
        KeyCode.Numlock,
        KeyCode.Home,
        KeyCode.Mouse0,
        KeyCode.Mouse1,
        KeyCode.Mouse2,
        KeyCode.Mouse3,
        KeyCode.Mouse4,
        KeyCode.Mouse5,
        KeyCode.Mouse6,
        KeyCode.Numlock,
        KeyCode.Keypad0,
        KeyCode.Keypad1,
        KeyCode.Keypad2,
        KeyCode.Keypad3,
        KeyCode.Keypad4,
        KeyCode.Keypad5,
        KeyCode.Keypad6,
        KeyCode.Keypad7,
        KeyCode.Keypad8,
        KeyCode.Keypad9,
        KeyCode.KeypadDivide,
        KeyCode.KeypadEnter,
        KeyCode.KeypadEquals,
        KeyCode.KeypadMinus,
        KeyCode.KeypadMultiply,
        KeyCode.KeypadMinus,
        KeyCode.KeypadPlus
    };

    /// <summary>
    /// Ends recording from outside; it resets only this component's flag and background colour, not
    /// Model.RecordingInput.
    /// </summary>
    public void DropSelection()
    {
        if (!RecordingInput)
        {
            return;
        }

        RecordingInput = false;
        selfBtn.image.color = Logic.GetUIColorAsNormalizaedFloat("DEFAULT_CONTROL_BACKGROUND");
    }


    private void OnGUI()
    {
        if (Model == null)
        {
            return;
        }

        if (Model.GlobalData == null)
        {
            return;
        }

        // One-time setup. inited is set before the KeyGroup check, so a group missing from the
        // controller skips the label setup without repeating the registration and listener hookup
        // on later calls.
        if (!inited)
        {
            Model.ControlCatchers.Add(this);
            inited = true;
            selfBtn = gameObject.GetComponent<Button>();
            selfBtn.onClick.AddListener(delegate ()
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                // The shared Model flag stops a second catcher from starting while another one is
                // already recording.
                if (Model.RecordingInput)
                {
                    return;
                }
                Model.RecordingInput = true;
                RecordingInput = true;
                selfBtn.image.color = Logic.GetUIColorAsNormalizaedFloat("SELECTED_CONTROL_BACKGROUND");
            });

            text = transform.GetComponentInChildren<TMP_Text>();
            if (!Model.GlobalData.InputController.Keys.ContainsKey(KeyGroup))
                return;

            // GroupId indexes the group's KeyCode array, so it must be within that array's length.
            curKey = Model.GlobalData.InputController.Keys[KeyGroup][GroupId];
            text.text = curKey.ToString();
            image = transform.Find("Icon").GetComponent<Image>();
            // The icon path uses the raw enum name, for example KeyCode.Space gives
            // "UI/Controls/Space". If no sprite is found, the text label is shown instead, and its
            // text is then replaced with the display string from GetKeyCodeText.
            image.sprite = Logic.GetSprite($"UI/Controls/{text.text}");
            image.gameObject.SetActive(image.sprite != null);
            text.gameObject.SetActive(!image.gameObject.activeSelf);
            text.text = Logic.GetKeyCodeText(curKey);
        }

        if (!RecordingInput)
        {
            // Picks up changes made to this slot's binding outside this component, then redraws
            // the icon or label the same way as the setup.
            if (Model.GlobalData.InputController.Keys.ContainsKey(KeyGroup) && Model.GlobalData.InputController.Keys[KeyGroup][GroupId] != curKey)
            {
                curKey = Model.GlobalData.InputController.Keys[KeyGroup][GroupId];
                text.text = curKey.ToString();
                image = transform.Find("Icon").GetComponent<Image>();
                image.sprite = Logic.GetSprite($"UI/Controls/{text.text}");
                image.gameObject.SetActive(image.sprite != null);
                text.gameObject.SetActive(!image.gameObject.activeSelf);
                text.text = Logic.GetKeyCodeText(curKey);
            }

            return;
        }

        // OnGUI can run several times per frame. Checking Event.current for a key event with a
        // real keyCode makes only the keyboard event itself get handled.
        if (Input.anyKeyDown)
        {
            var evt = UnityEngine.Event.current;
            if (evt != null && evt.isKey && evt.keyCode != KeyCode.None)
            {
                selfBtn.image.color = Logic.GetUIColorAsNormalizaedFloat("DEFAULT_CONTROL_BACKGROUND");
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                
                for (int i = 0; i < forbiddenKeyCodes.Length; i++)
                {
                    if (evt.keyCode == forbiddenKeyCodes[i])
                    {
                        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                        RecordingInput = false;
                        Model.RecordingInput = false;

                        // Escape also sets EscCatcherDisabledThisTick, so the same press that
                        // cancelled recording is flagged to the escape catcher for this tick.
                        if (evt.keyCode == KeyCode.Escape)
                        {
                            Model.EscCatcherDisabledThisTick = true;
                            return;
                        }

                        Model.EscCatcherDisabledThisTick = false;
                        return;
                    }
                }

                // A key already bound anywhere in this group, including the current one, ends
                // recording with no change.
                for (int i = 0; i < Model.GlobalData.InputController.Keys[KeyGroup].Length; i++)
                {
                    var code = Model.GlobalData.InputController.Keys[KeyGroup][i];
                    if (code == evt.keyCode)
                    {
                        Model.EscCatcherDisabledThisTick = false;
                        RecordingInput = false;
                        Model.RecordingInput = false;
                        return;
                    }
                }

                // Replaces the old key with the new one in the group, refreshes the icon and
                // label, raises TextsUpdated and persists the global data before recording ends.
                Model.GlobalData.InputController.ChangeKeyCode(KeyGroup, curKey, evt.keyCode);
                curKey = evt.keyCode;
                text.text = curKey.ToString();
                image.sprite = Logic.GetSprite($"UI/Controls/{text.text}");
                image.gameObject.SetActive(image.sprite != null);
                text.gameObject.SetActive(!image.gameObject.activeSelf);
                text.text = Logic.GetKeyCodeText(curKey);
                Localization.TextResources.TextsUpdated.Invoke();
                ClientDataController.SaveGlobalData();
                Model.EscCatcherDisabledThisTick = false;
                RecordingInput = false;
                Model.RecordingInput = false;
            }
        }
    }
}
