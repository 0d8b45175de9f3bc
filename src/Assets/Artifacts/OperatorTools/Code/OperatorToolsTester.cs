/*
 * Drives a test scene for OperatorTools. Start finds the UI widgets by scene object name, fills
 * SaveFile with 1024 random bytes, captures a screenshot after the first frame, and wires the
 * buttons and the OperatorTools events. Each button disables itself when clicked, and the matching
 * event (OnFeedbackSent or OnConfigReceived) turns it back on. Once the config is marked healthy,
 * its sprite, title and URL are shown, and FixedUpdate keeps the timer text updated from it.
 */
using Soldadex.Operator;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

public class OperatorToolsTester : MonoBehaviour
{
    public TMP_Text TimerText;
    public TMP_Text UrlText;
    public TMP_Text TitleText;
    public Button SendButton;
    public Button DownloadButton;
    public TMP_InputField FeedbackInputField;
    public Toggle ToggleSuggestion;
    public Toggle ToggleFeedback;
    public Toggle ToggleRequest;
    public Toggle ToggleBug;
    public Image TestImage;
    public byte[] SaveFile;
    public Texture2D Screenshot;
    public OperatorTools OperatorTools;


    // Start is called before the first frame update
    void Start()
    {
        // GameObject.Find returns null for a missing or inactive object, so a renamed widget makes
        // the chained GetComponent call throw.
        TimerText = GameObject.Find("TimerText").GetComponent<TMP_Text>();
        UrlText = GameObject.Find("UrlText").GetComponent<TMP_Text>();
        TitleText = GameObject.Find("TitleText").GetComponent<TMP_Text>();
        SendButton = GameObject.Find("SendButton").GetComponent<Button>();
        DownloadButton = GameObject.Find("DownloadButton").GetComponent<Button>();
        FeedbackInputField = GameObject.Find("FeedbackInputField").GetComponent<TMP_InputField>();
        ToggleSuggestion = GameObject.Find("ToggleSuggestion").GetComponent<Toggle>();
        ToggleFeedback = GameObject.Find("ToggleFeedback").GetComponent<Toggle>();
        ToggleRequest = GameObject.Find("ToggleRequest").GetComponent<Toggle>();
        ToggleBug = GameObject.Find("ToggleBug").GetComponent<Toggle>();
        TestImage = GameObject.Find("TestImage").GetComponent<Image>();
        // An OperatorTools instance must already exist in the scene, or the AddListener calls at
        // the end of Start throw.
        OperatorTools = FindObjectOfType<OperatorTools>();

        // Random bytes stand in as the save-file attachment sent with feedback.
        SaveFile = new byte[1024];
        new Random().NextBytes(SaveFile);

        // Screenshot stays null until this coroutine finishes, so a send during the first frame
        // passes null.
        StartCoroutine(RecordScreenshot());
        SendButton.onClick.AddListener(OnSendButtonClicked);
        DownloadButton.onClick.AddListener(OnDownloadButtonClicked);

        OperatorTools.OnConfigReceived.AddListener(OnCongigReceived);
        OperatorTools.OnFeedbackSent.AddListener(OnFeedbackSent);
    }

    private void OnFeedbackSent(bool success)
    {
        SendButton.interactable = true;
        Debug.Log($"OperatorToolsTester OnFeedbackSent success={success}");
    }
    private void OnCongigReceived(bool success)
    {
        DownloadButton.interactable = true;
        Debug.Log($"OperatorToolsTester OnCongigReady success={success} config is null={OperatorTools.Config== null} config is marked as healthy={OperatorTools.IsConfigHealthy}");
        // Only a healthy config is displayed; otherwise the previous sprite and texts stay as they
        // were.
        if (OperatorTools.IsConfigHealthy)
        {
            TestImage.sprite = OperatorTools.Config.Sprite;
            TitleText.text = OperatorTools.Config.Title;
            UrlText.text = OperatorTools.Config.URL;
        }
    }

    private IEnumerator RecordScreenshot()
    {
        // The capture must wait until the frame has finished rendering, which is why it runs after
        // WaitForEndOfFrame.
        yield return new WaitForEndOfFrame();
        Screenshot = ScreenCapture.CaptureScreenshotAsTexture();
    }

    private void OnDownloadButtonClicked()
    {
        DownloadButton.interactable = false;
        OperatorTools.TryDonwloadConfig();
    }

    private void OnSendButtonClicked()
    {
        SendButton.interactable = false;

        // Each ticked toggle appends its word plus a space, e.g. Feedback and Bug give "Feedback
        // Bug "; with none ticked the string stays empty.
        var KeyWord = string.Empty;
        if (ToggleSuggestion.isOn) KeyWord += "Suggestion ";
        if (ToggleFeedback.isOn) KeyWord += "Feedback ";
        if (ToggleRequest.isOn) KeyWord += "Request ";
        if (ToggleBug.isOn) KeyWord += "Bug ";

        var Text = FeedbackInputField.text;
        // Seconds since startup, formatted with the current culture.
        var Time = UnityEngine.Time.realtimeSinceStartup.ToString();
        Debug.Log("OperatorToolsTester send button clicked, now sending");
        OperatorTools.SendFeedback(Screenshot, SaveFile, Text, KeyWord, Time, "Test 0.0.0", "Test PC Specs");
    }

    private void FixedUpdate()
    {
        if (OperatorTools.IsConfigHealthy)
        {
            TimerText.text = OperatorTools.Config.GetRemainingTimeString();
        }
    }
}
