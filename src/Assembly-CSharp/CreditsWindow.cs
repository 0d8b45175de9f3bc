/*
 * Shows a scrolling credits panel. After binding its text fields from the scene, it fills each
 * list from the static credits data and sizes the content to fit its children. It then moves the
 * content upward every frame until Escape closes the window, which also switches the music back to
 * the menu track. Reset puts the content back at the position saved during initialisation, so each
 * reopening scrolls from the start.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class CreditsWindow : WindowController {
    [SceneBind("Panel/Viewport/Content")]
    RectTransform Content;
    [SceneBind("Panel/Viewport/Content/DevelopersList")]
    TMP_Text DevelopersList;
    [SceneBind("Panel/Viewport/Content/ModeratorsList")]
    TMP_Text ModeratorsList;
    [SceneBind("Panel/Viewport/Content/StreamersList/0")]
    TMP_Text StreamersList_0;
    [SceneBind("Panel/Viewport/Content/StreamersList/1")]
    TMP_Text StreamersList_1;
    [SceneBind("Panel/Viewport/Content/StreamersList/2")]
    TMP_Text StreamersList_2;
    [SceneBind("Panel/Viewport/Content/ThanksList")]
    TMP_Text ThanksList;
    [SceneBind("Panel/Viewport/Content/AlphaCreditsList/0")]
    TMP_Text AlphaCreditsList_0;
    [SceneBind("Panel/Viewport/Content/AlphaCreditsList/1")]
    TMP_Text AlphaCreditsList_1;
    [SceneBind("Panel/Viewport/Content/AlphaCreditsList/2")]
    TMP_Text AlphaCreditsList_2;
    [SceneBind("Panel/Viewport/Content/EduList")]
    TMP_Text EduList;

    public float ScreenScrollOverSeconds = 4.0f;

    Vector3 scrollSpeed;
    Vector3 startPos;

    protected override void OnInit() {
        base.OnInit();

        SceneBindContainer.BindObjects(this, transform);
        
        // Speed covers one window height over ScreenScrollOverSeconds: an 800-unit tall window
        // with the default 4 seconds moves 200 units per second along y.
        scrollSpeed = new Vector3(0f, gameObject.GetComponent<RectTransform>().rect.height / ScreenScrollOverSeconds, 0f);
        
        float height = 0.0f;

        // Content height is the sum of the heights of its direct children; for example, children
        // of 300, 200 and 500 give 1000, and no padding or spacing is added.
        foreach (var child in Content) {
            var childRect = ((Transform)child).GetComponent<RectTransform>();
            height += childRect.rect.height;
        }

        Content.sizeDelta = new Vector2(Content.sizeDelta.x, height);
        startPos = Content.transform.position;
        // The data stores line breaks as the two characters backslash and n; Replace turns each
        // pair into a real newline so the names appear on separate lines.
        AlphaCreditsList_0.text = ActiveComponent.StaticData.Credits.AlphaCredits_0.Replace(@"\n", "\n");
        AlphaCreditsList_1.text = ActiveComponent.StaticData.Credits.AlphaCredits_1.Replace(@"\n", "\n");
        AlphaCreditsList_2.text = ActiveComponent.StaticData.Credits.AlphaCredits_2.Replace(@"\n", "\n");

        ThanksList.text = ActiveComponent.StaticData.Credits.Thanks.Replace(@"\n", "\n");
        ModeratorsList.text = ActiveComponent.StaticData.Credits.Moderators.Replace(@"\n", "\n");
        StreamersList_0.text = ActiveComponent.StaticData.Credits.Streamers_0.Replace(@"\n", "\n");
        StreamersList_1.text = ActiveComponent.StaticData.Credits.Streamers_1.Replace(@"\n", "\n");
        StreamersList_2.text = ActiveComponent.StaticData.Credits.Streamers_2.Replace(@"\n", "\n");
        DevelopersList.text = ActiveComponent.StaticData.Credits.Developers.Replace(@"\n", "\n");
        EduList.text = ActiveComponent.StaticData.Credits.EduCredits.Replace(@"\n", "\n");
    }

    protected override void Reset() {
        base.Reset();
        Content.transform.position = startPos;
    }

    void Update() {
        // Fields are bound only in OnInit, so frames before it return here.
        if (Content == null) {
            return;
        }
        Content.transform.position += scrollSpeed * Time.deltaTime;

        if (Input.GetKeyDown(KeyCode.Escape)) {

            ActiveComponent.Sound.ActiveMusic("MENU");
            Disable();
        }
    }
}
