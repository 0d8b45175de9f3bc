/*
 * OnInit binds the controls and wires the send and exit buttons. Before opening, either
 * PrepareForReport captures the screenshot and the encoded save, or InitFromMainMenu marks that no
 * save is sent. Send locks the form through the sending flag until OperatorTools reports back
 * through OnFeedbackSent. On success the window closes; on failure the form unlocks for another
 * try.
 */
using Localization;
using Soldadex.Operator;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The bug-report window: the player writes a message and sends it, with a screenshot taken
// before the window opened and, in a game, the current save, through OperatorTools.
public class ReportWindow : ActiveComponent
{
    [SceneBind("Panel/MessageField")]
    protected TMP_InputField messageField;

    [SceneBind("Panel/SendBtn")]
    protected Button sendBtn;

    [SceneBind("Panel/ExitBtn")]
    protected Button exitBtn;

    [SceneBind("Panel/Status")]
    protected TextMeshProUGUI statusText;

    [SceneBind("Panel/Categories/Bug")]
    protected Toggle bugToggle;

    [SceneBind("Panel/Categories/Suggestion")]
    protected Toggle suggestionToggle;

    [SceneBind("Panel/Categories/Feedback")]
    protected Toggle feedbackToggle;

    [SceneBind("Panel/Categories/Request")]
    protected Toggle requestToggle;

    private Texture2D screenshot;
    private byte[] save;
    private bool fromMainMenu;
    private bool sending;
    private OperatorTools operatorTools;

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);

        sendBtn.onClick.AddListener(Send);
        exitBtn.onClick.AddListener(() =>
        {
            Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            Disable();
        });

        // Bug is preselected so a report has a category even if the player touches nothing.
        bugToggle.isOn = true;
        ResetForm();
    }

    // Called just before the window opens, so the screenshot shows what the player was looking at.
    public void PrepareForReport()
    {
        // Init runs here if needed because this can be called before the window was ever enabled,
        // and ResetForm below uses the bound fields.
        if (!isInited)
        {
            Init();
        }

        fromMainMenu = false;
        screenshot = ScreenCapture.CaptureScreenshotAsTexture();
        save = null;
        if (Model.CurrentData != null)
        {
            // The save is serialized and encoded when the report is prepared, not when it is sent,
            // so it matches the moment of the screenshot.
            save = ClientDataController.GetNativeSaveData(Logic.SerializeObject(Model.CurrentData), ClientDataController.GetSaveEncoding());
        }
        ResetForm();
    }

    // The report is written from the main menu: there is no game to attach.
    public void InitFromMainMenu()
    {
        // Only the save is dropped; any screenshot and form state from before are left as they
        // are.
        fromMainMenu = true;
        save = null;
    }

    protected override void OnACEnabled()
    {
        base.OnACEnabled();
        gameObject.SetActive(true);
        messageField.ActivateInputField();
    }

    protected override void OnACDisabled()
    {
        base.OnACDisabled();
        messageField.DeactivateInputField();
        gameObject.SetActive(false);
        if (Model.CurrentData != null)
        {
            Model.WindowOpened = false;
        }
    }

    private void ResetForm()
    {
        sending = false;
        messageField.text = string.Empty;
        statusText.text = string.Empty;
        sendBtn.interactable = true;
    }

    private void Send()
    {
        // Clicks are ignored while a send is pending, so one message is not sent twice.
        if (sending)
        {
            return;
        }

        string text = messageField.text.Trim();
        // Text made only of whitespace counts as empty. The field is refocused so the player can
        // type right away.
        if (text.Length == 0)
        {
            Sound.Play("FAIL_SOUND", SoundGroup.UI);
            statusText.text = TextResources.GetString("REPORT_EMPTY_MESSAGE");
            messageField.ActivateInputField();
            return;
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        sending = true;
        sendBtn.interactable = false;
        statusText.text = TextResources.GetString("REPORT_SENDING");

        // In a game the time is the simulation tick scaled by SimulationTimeScale and rounded; for
        // example, tick 250 at scale 0.2 gives "50". From the menu it is the seconds since
        // startup.
        string time = Model.CurrentData != null && !fromMainMenu
            ? Mathf.RoundToInt(Model.CurrentData.Tick * Model.SimulationTimeScale).ToString()
            : Time.realtimeSinceStartup.ToString();

        // The save is passed as null from the main menu even if one was captured earlier.
        GetOperatorTools().SendFeedback(screenshot, fromMainMenu ? null : save, text, GetKeyword(), time, Program.GetShortVersion(), SystemInfo.operatingSystem);
    }

    private string GetKeyword()
    {
        // Every checked category is added in a fixed order and joined with spaces; for example,
        // Bug and Request give "Request Bug". With none checked, "Bug" is used.
        string keyword = string.Empty;
        if (suggestionToggle.isOn) keyword += "Suggestion ";
        if (feedbackToggle.isOn) keyword += "Feedback ";
        if (requestToggle.isOn) keyword += "Request ";
        if (bugToggle.isOn) keyword += "Bug ";
        keyword = keyword.Trim();
        return keyword.Length > 0 ? keyword : "Bug";
    }

    private OperatorTools GetOperatorTools()
    {
        // The first OperatorTools found in the scene is reused, or one is added to this object.
        // The listener is attached only on this first lookup, so it is never added twice.
        if (operatorTools == null)
        {
            operatorTools = FindObjectOfType<OperatorTools>();
            if (operatorTools == null)
            {
                operatorTools = gameObject.AddComponent<OperatorTools>();
            }
            operatorTools.OnFeedbackSent.AddListener(OnFeedbackSent);
        }
        return operatorTools;
    }

    private void OnFeedbackSent(bool success)
    {
        // Results that arrive when this window has no send pending are ignored.
        if (!sending)
        {
            return;
        }

        sending = false;
        sendBtn.interactable = true;
        if (success)
        {
            statusText.text = TextResources.GetString("REPORT_SENT");
            messageField.text = string.Empty;
            Disable();
        }
        else
        {
            Sound.Play("FAIL_SOUND", SoundGroup.UI);
            // On failure the message is kept and the button is enabled again, so the player can
            // retry.
            statusText.text = TextResources.GetString("REPORT_SEND_FAILED");
        }
    }
}
