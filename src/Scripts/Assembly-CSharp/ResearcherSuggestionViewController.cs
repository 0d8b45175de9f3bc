/*
 * Runs the popup that offers the first researcher in the model's suggestion queue, with a close
 * button, a dismiss button and a toggle for accepting further researchers. OnInit binds controls
 * and wires their handlers once; OnACEnabled opens the window, picks the resume text and registers
 * a single pocket listener; Redraw fills the researcher view from the queue head. Dismiss drops
 * the queue head and either closes the window or reopens it for the next entry, so the queue must
 * be non-empty whenever the window is shown.
 */
using Localization;
using System;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using UnityEngine;

public class ResearcherSuggestionViewController : ActiveComponent
{
    [SceneBind("Panel/Exit")] protected Button exitBtn;
    [SceneBind("Panel/CatPrototype/Dismiss")] protected Button Dismiss;
    [SceneBind("Panel/CatPrototype/ReceiveCV")] protected Toggle ReceiveCV;
    [SceneBind("Panel/CatPrototype/ResumeText")] protected TMP_Text ResumeText;
    [SceneBind("Panel/CatPrototype")] protected ResearcherView researcherView;
    [SceneBind("Panel/CatPrototype/MonumentNotDetected")] protected RectTransform MonumentNotDetected;

    /// <summary>
    /// Makes sure the pocket listener is added only once, however often the window is reopened.
    /// </summary>
    private bool eventAdded = false;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        exitBtn.onClick.AddListener(()=> {
            Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
            Disable();
        });

        Dismiss.onClick.AddListener(()=> {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Model.CurrentData.SuggestedResearchersQueue.RemoveAt(0);
            Controller.EventsView.ForceRedraw();

            if (Model.CurrentData.SuggestedResearchersQueue.Count == 0)
            {
                Disable();
            }
            else
            {
                // Rerunning OnACEnabled picks new resume text and redraws for the new queue head.
                OnACEnabled();
            }
        });

        ReceiveCV.onValueChanged.AddListener(AcceptCVChanged);

        researcherView.Init();
    }

    private void AcceptCVChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.CurrentData.AcceptCatResearchers = value;
    }

    protected override void OnACEnabled()
    {
        Controller.Tooltip.Disable();

        Model.WindowOpened = true;
        gameObject.SetActive(true);

        if (!eventAdded)
        {
            Model.CurrentData.PlayerPocket.OnPocketUpdated.AddListener(Redraw);
            eventAdded = true;
        }

        // RESUME_ADD_INFO_TEXT

        string[] answers = TextResources.GetString("RESUME_ADD_INFO_TEXT").Split(';');

        // The five trait hashes are summed, made non-negative and reduced modulo the answer count;
        // for example, a sum of 17 with 5 answers picks answer 2.
        int hash = Math.Abs(Model.CurrentData.SuggestedResearchersQueue[0].Name.GetHashCode() + Model.CurrentData.SuggestedResearchersQueue[0].BaseCatType.GetHashCode() + Model.CurrentData.SuggestedResearchersQueue[0].MainFeature.GetHashCode() + Model.CurrentData.SuggestedResearchersQueue[0].HeadFeature.GetHashCode() + Model.CurrentData.SuggestedResearchersQueue[0].ExtraFeature.GetHashCode()) % answers.Length;
        if (hash >= 0 && hash < answers.Length)
        {
            ResumeText.text = answers[hash];
        }
        else
        {
            ResumeText.text = string.Empty;
            Debug.LogError("WTF");
        }

        // A suggestion's own text, when set, replaces the hashed pick.
        if (!string.IsNullOrEmpty(Model.CurrentData.SuggestedResearchersQueue[0].SuggestionText))
        {
            ResumeText.text = Model.CurrentData.SuggestedResearchersQueue[0].SuggestionText;
        }

        Redraw();
    }

    protected override void OnACDisabled()
    {
        Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
        Model.WindowOpened = false;
        gameObject.SetActive(false);
    }

    public void ForceRedraw()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        // The pocket listener can fire during scene teardown or while the window is hidden, so
        // Redraw returns early unless the model, its data and an active window are all present.
        if (Model == null)
        {
            return;
        }
        if (Model.DestroyingScene)
        {
            return;
        }
        if (Model.CurrentData == null)
        {
            return;
        }
        if (this == null)
        {
            return;
        }
        if (gameObject == null)
        {
            return;
        }
        if (!gameObject.activeSelf)
        {
            return;
        }

        MonumentNotDetected.gameObject.SetActive(!Logic.HasMonumentOnMap());

        researcherView.SetData(Model.CurrentData.SuggestedResearchersQueue[0], false);

        ReceiveCV.isOn = Model.CurrentData.AcceptCatResearchers;
    }
}
