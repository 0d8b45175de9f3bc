/*
 * Keeps the on-screen event list in step with Model.CurrentData.Events. Each Redraw, run at init
 * and whenever Model.OnEventsUpdated fires, destroys the previous buttons and clones a fresh
 * EventButton per event from a normal or big prototype. It also shows a suggested-researcher
 * button with a count of extra queued researchers, and a pair of buttons that collapse or expand
 * the list through the hidden flag. At most five event buttons stay visible; earlier ones are
 * hidden and an overflow element is shown.
 */
using System;
using System.Collections.Generic;
using Unity.Components.Events;
using UnityEngine;
using UnityEngine.UI;

public class EventsViewController : ActiveComponent
{
    public List<EventButton> Events = new List<EventButton>();
    [SceneBind("NormalEventElement", true)] private EventButton buttonPrototype;
    [SceneBind("BigEventElement", true)] private EventButton bigButtonPrototype;
    [SceneBind("SuggestResearcher", true)] private Button SuggestResearcher;
    [SceneBind("SuggestResearcher/MoreInQueue/Cou", true)] private TMPro.TMP_Text MoreInQueue;
    [SceneBind("SuggestResearcher/Icon", true)] private Image SuggestResearcherIcon;
    [SceneBind("EventsSmallBtn", true)] private Button EventsSmallBtn;
    [SceneBind("EventsBtn", true)] private Button EventsBtn;
    [SceneBind("MoreEventElements", true)] private RectTransform MoreEventElements;

    /// <summary>
    /// When true, only EventsSmallBtn shows and no event buttons are built.
    /// </summary>
    private bool hidden = false;

    private void ChangeHiddenState()
    {
        hidden = !hidden;
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        
        // Both toggles stay off while there are no events.
        EventsBtn.gameObject.SetActive(!hidden && Model.CurrentData.Events.Count > 0);
        EventsSmallBtn.gameObject.SetActive(hidden && Model.CurrentData.Events.Count > 0);
        Redraw();
    }

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        Model.OnEventsUpdated.AddListener(Redraw);
        buttonPrototype.gameObject.SetActive(false);
        bigButtonPrototype.gameObject.SetActive(false);
        EventsBtn.onClick.AddListener(ChangeHiddenState);
        EventsSmallBtn.onClick.AddListener(ChangeHiddenState);
        EventsSmallBtn.gameObject.SetActive(false);
        EventsBtn.gameObject.SetActive(false);
        
        SuggestResearcher.gameObject.SetActive(false);
        SuggestResearcher.onClick.AddListener(OpenResearcher);

        MoreEventElements.gameObject.SetActive(false);
        Redraw();
    }

    private void OpenResearcher()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Controller.CloseWindows();
        Controller.OpenResearcherSuggestion();
    }

    public void ForceRedraw()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        // Nothing is drawn until data exists, the scene is not being torn down, and the intro is
        // done.
        if (Model.CurrentData == null) return;
        if (Model.DestroyingScene) return;
        if (!Model.CurrentData.IntroDone) return;
        // Old buttons are removed first so each Redraw starts from an empty list.
        foreach (var ev in Events)
            if (ev != null)
                DestroyImmediate(ev.gameObject);
        if (MoreEventElements == null) return;

        MoreEventElements.gameObject.SetActive(false);
        Events.Clear();
        
        SuggestResearcher.gameObject.SetActive(Model.CurrentData.SuggestedResearchersQueue.Count > 0);        
        SuggestResearcher.transform.SetAsLastSibling();
        if (SuggestResearcher.gameObject.activeSelf)
        {
            // Shows how many researchers are queued beyond the first; for example, a queue of 3
            // reads "+2". The badge itself appears only when more than one is queued.
            MoreInQueue.text = "+" + (Model.CurrentData.SuggestedResearchersQueue.Count - 1);
            MoreInQueue.transform.parent.gameObject.SetActive(Model.CurrentData.SuggestedResearchersQueue.Count > 1);
            SuggestResearcherIcon.sprite = Logic.GenerateResearcherSprite(Model.CurrentData.SuggestedResearchersQueue[0]);
        }
        
        if (Model.CurrentData.Events.Count == 0)
        {
            EventsBtn.gameObject.SetActive(false);
            EventsSmallBtn.gameObject.SetActive(false);
            return;
        }

        if (hidden)
        {
            EventsBtn.gameObject.SetActive(!hidden && Model.CurrentData.Events.Count > 0);
            EventsSmallBtn.gameObject.SetActive(hidden && Model.CurrentData.Events.Count > 0);
            return;
        }
        else
        {
            EventsBtn.gameObject.SetActive(!hidden);
            EventsSmallBtn.gameObject.SetActive(hidden);
        }
        // The prototypes are switched on only while cloning so the copies start active, and are
        // switched off again at the end.
        buttonPrototype.gameObject.SetActive(true);
        bigButtonPrototype.gameObject.SetActive(true);

        var elementsCou = 0;
        foreach (var ev in Model.CurrentData.Events)
        {
            if (ev == null) continue;

            var proto = buttonPrototype.gameObject;
            if (ev.Big)
                proto = bigButtonPrototype.gameObject;
            var eventButton = UnityUtils.CloneUIElement(proto).GetComponent<EventButton>();
            Events.Add(eventButton);
            eventButton.gameObject.name = ev.GetType().ToString();
            eventButton.Init();
            // The running index becomes the button id, which EventButton uses to remove its event
            // from Model.CurrentData.Events.
            var buf = elementsCou;
            // Rate-game events get a left-click action that opens the rating window. Building one
            // also reports the place, the achievement count and twice the current tick through
            // Program.Amp.
            if (ev.GetType() == typeof(RateGameEvent))
            {
                var leftEvent = new WeakEvent();
                leftEvent.AddListener(Controller.OpenRating);
                eventButton.SetData(ev, buf, leftEvent);
                var dict = new Dictionary<string, object>();
                Model.RateGameOpened = "EVENT";
                dict.Add("place", "EVENT");
                dict.Add("achievementsCou", Model.GlobalData.GainedAchievements.Count);
                dict.Add("timeInGame", Model.CurrentData.Tick * 2);
                Program.Amp.Event("rateGameOpened", dict, null);
            }
            else
            {
                eventButton.SetData(ev, buf);
            }

            elementsCou++;
        }

        // With 7 events, elementsHiddenCou is 2, so Events[0] and Events[1] are deactivated and
        // the last five stay visible.
        var elementsHiddenCou = Model.CurrentData.Events.Count - 5;
        MoreEventElements.gameObject.SetActive(Model.CurrentData.Events.Count > 5);
        if (elementsHiddenCou > 0)
            for (var i = 0; i < elementsHiddenCou; i++)
                Events[i].gameObject.SetActive(false);
        // Reordered so the toggles, and after them the researcher button, sit after all cloned
        // buttons.
        EventsBtn.transform.SetAsLastSibling();
        EventsSmallBtn.transform.SetAsLastSibling();
        SuggestResearcher.transform.SetAsLastSibling();
        buttonPrototype.gameObject.SetActive(false);
        bigButtonPrototype.gameObject.SetActive(false);
    }
}
