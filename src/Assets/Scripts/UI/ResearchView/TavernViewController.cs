/*
 * Redraw keeps one card per researcher: it clones the prototype when more are needed, hides spare
 * cards, and pads the hired list to match. lastRerollTick lives in this component, not in the save
 * data, and is reset on init, whenever a set is generated, and on every reroll. RedrawCounters
 * runs on each simulation tick while the tab is visible, refreshing money, places and the reroll
 * price.
 */
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The tavern tab of the research window: the researchers who can be hired now
// (Data.TavernResearchers), one ResearcherView card each; the card's own hire button hires.
// The player can call a new set of researchers: free once TicksBeforeFreeReroll ticks have passed
// since the last set came, for RerollCost money before that.
public class TavernViewController : ActiveComponent
{
    [SceneBind("Researchers/ResearcherPrototype")]
    protected ResearcherView researcherPrototype;

    [SceneBind("RerollBtn")]
    protected Button rerollBtn;

    [SceneBind("RerollBtn/Cost")]
    protected TextMeshProUGUI rerollCostText;

    [SceneBind("MoneyBack/Money/GlobalMoney")]
    protected TextMeshProUGUI GlobalMoneyText;

    [SceneBind("Places")]
    protected TextMeshProUGUI placesText;

    private readonly List<ResearcherView> cards = new List<ResearcherView>();
    private int lastRerollTick;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        researcherPrototype.gameObject.SetActive(false);
        rerollBtn.onClick.AddListener(Reroll);
        // Starting the count at the current tick means rerolls cost money until
        // TicksBeforeFreeReroll ticks have passed after the tab is set up.
        lastRerollTick = Model.CurrentData != null ? Model.CurrentData.Tick : 0;

        // The listener stays registered while the tab is hidden, so it checks activeInHierarchy
        // itself.
        Model.OnSimulationTick.AddListener(() =>
        {
            if (gameObject.activeInHierarchy)
            {
                RedrawCounters();
            }
        });
    }

    protected override void OnACEnabled()
    {
        Controller.Tooltip.Disable();
        Model.OnWindowOpened.Invoke("TAVERN");
        gameObject.SetActive(true);
        Redraw();
    }

    protected override void OnACDisabled()
    {
        gameObject.SetActive(false);
    }

    public void ForceRedraw()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        if (Model.CurrentData == null)
        {
            return;
        }

        List<Researcher> researchers = Model.CurrentData.TavernResearchers;
        List<bool> hired = Model.CurrentData.TavernResearhcersHired;
        // An empty list means no set exists yet, so one is generated on first view and the
        // free-reroll timer starts from that moment.
        if (researchers.Count == 0)
        {
            Logic.GenerateTavernResearchers();
            lastRerollTick = Model.CurrentData.Tick;
        }
        // Pads the hired flags with false so hired[i] exists for every researcher; for example, 5
        // researchers and 3 flags add two. Extra flags are never removed.
        while (hired.Count < researchers.Count)
        {
            hired.Add(false);
        }

        researcherPrototype.gameObject.SetActive(true);
        // Cards are only ever added, never destroyed; the loop below hides those beyond the
        // current researcher count.
        for (int i = cards.Count; i < researchers.Count; i++)
        {
            ResearcherView card = UnityUtils.CloneUIElement(researcherPrototype.gameObject).GetComponent<ResearcherView>();
            card.Init();
            cards.Add(card);
        }
        researcherPrototype.gameObject.SetActive(false);

        for (int i = 0; i < cards.Count; i++)
        {
            bool used = i < researchers.Count;
            cards[i].gameObject.SetActive(used);
            if (used)
            {
                cards[i].SetData(researchers[i], hired[i]);
            }
        }

        RedrawCounters();
    }

    private bool IsRerollFree()
    {
        // Free once the ticks since the last set reach the setting. For example, with a setting of
        // 600 and the last set at tick 1000, it is free from tick 1600 onward.
        return Model.CurrentData.Tick - lastRerollTick >= StaticData.Settings.TicksBeforeFreeReroll;
    }

    private void RedrawCounters()
    {
        if (Model.CurrentData == null)
        {
            return;
        }

        GlobalMoneyText.text = Model.CurrentData.Money.ToString() + " / " + Model.CurrentData.StaticMoney.ToString();
        placesText.text = Model.CurrentData.Researchers.Count + " / " + Model.CurrentData.DormintoryTier;

        bool free = IsRerollFree();
        rerollCostText.text = free ? TextResources.GetString("FREE") : StaticData.Settings.RerollCost.ToString();
        // The button state and Reroll both check FullMoney, while the label shows Money and
        // StaticMoney separately.
        rerollBtn.interactable = free || Model.CurrentData.FullMoney >= StaticData.Settings.RerollCost;
    }

    private void Reroll()
    {
        // The price is checked again on click because money can change after the button was last
        // refreshed. Failing plays the fail sound and changes nothing else.
        if (!IsRerollFree())
        {
            if (Model.CurrentData.FullMoney < StaticData.Settings.RerollCost)
            {
                Sound.Play("FAIL_SOUND", SoundGroup.UI);
                return;
            }
            Model.CurrentData.FullMoney = Model.CurrentData.FullMoney - StaticData.Settings.RerollCost;
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Logic.GenerateTavernResearchers();
        lastRerollTick = Model.CurrentData.Tick;
        Redraw();
    }
}
