/*
 * Shows a loading-screen hint, background sprite and progress label once the model and text
 * resources are ready. Update and LateUpdate both initialise lazily and keep calling SetHint while
 * the hint text is empty. OnInit also subscribes SetHint to the model's hint-updated event, so a
 * new hint id redraws the hint. With DestroyAfterSet, the component removes itself after the first
 * successful fill.
 */
using Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System;

public class LoadingController : ActiveComponent
{
    [SceneBind("HintText")]
    public TMP_Text HintText;
    [SceneBind("FadeImage")]
    public Image FadeImage;
    [SceneBind("Progress")]
    public TMP_Text Progress;

    public string Key;

    public bool DestroyAfterSet;

    private void SetHint()
    {
        if (isInited == false)
            return;
        if (TextResources.IsReady == false)
            return;
        if (TextResources.IsKeyExists(Key) == false)
            return;
        if (Progress.text.Length == 0)
        {
            Progress.text = TextResources.GetString("CHANGING_SCENES");
        }
        string[] hints = TextResources.GetString(Key).Split(';');
        // The key's text holds several hints separated by ';', and HintId picks one modulo their
        // count: "A;B;C" with HintId 4 gives index 1, which is "B".
        HintText.text = hints[Model.HintId % hints.Length];
        FadeImage.sprite = Logic.GetSprite(Model.LoadingScreenImagePath);
        if (DestroyAfterSet)
            Destroy(this);
    }

    private void LateUpdate()
    {
        if (Model == null)
            return;
        if (isInited == false)
        {
            Init();
        }

        if (Model == null)
            return;
        if (HintText.text.Length == 0 && TextResources.IsReady)
        {
            SetHint();
        }
    }

    void Update()
    {
        if (Model == null)
            return;
        if (isInited == false)
        {
            Init();
        }

        if (Model == null)
            return;
        if (HintText.text.Length == 0 && TextResources.IsReady)
        {
            SetHint();
        }
    }

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        Model.OnHintUpdated.AddListener(SetHint);
    }

}
