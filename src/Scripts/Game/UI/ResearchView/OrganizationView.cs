/*
 * Draws an organization's tier track: one milestone button per tier spread across a container,
 * with a progress slider between each neighbouring pair. SetData clones any missing buttons and
 * sliders, places them by each tier's visual spacing and wires clicks to the trading view. It must
 * run before Redraw, which reads CurOrg. Redraw runs on every simulation tick and fills the
 * sliders from the organization's traded value, while RedrawAfterReopening switches milestone
 * icons between revealed and hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class OrganizationView : ActiveComponent
{
    [SceneBind("LogoBack/Logo")]
    protected Image Logo;

    [SceneBind("LogoBack/Logo")]
    public Button LogoBtn;

    [SceneBind("LogoBack/Logo")]
    public TooltipHelper LogoHelper;

    [SceneBind("OrganizationMilestones/MilestonePrototype")]
    public Button MilestonePrototype;

    [SceneBind("OrganizationMilestones/MilestonePrototype")]
    public RectTransform MilestonePrototypeRect;

    [SceneBind("OrganizationMilestones/TradingProgressBarProrotype")]
    public Slider TradingProgressBarProrotype;

    [SceneBind("OrganizationMilestones")]
    public RectTransform OrganizationMilestones;

    /// <summary>
    /// Slider handle objects keyed by the slider's index in Sliders, so Redraw can hide a handle
    /// when its bar is empty or full.
    /// </summary>
    private Dictionary<int, GameObject> sliderHandles = new Dictionary<int, GameObject>();

    public List<Button> Milestones = new List<Button>();
    private List<Slider> Sliders = new List<Slider>();

    public TransactionsInPort CurOrg;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        // The prototypes act as tier 0's milestone and the first slider, so SetData only clones
        // entries beyond them.
        Milestones.Add(MilestonePrototype);
        Sliders.Add(TradingProgressBarProrotype);
        sliderHandles.Add(0, TradingProgressBarProrotype.transform.Find("SlideArea").transform.Find("Handle").gameObject);

        Model.OnSimulationTick.AddListener(Redraw);
    }

    void RedrawTier(int tier)
    {
        Controller.ResearchView.TradingView.RedrawOrganization(CurOrg.Id);
        Controller.ResearchView.TradingView.RedrawRecieptsInTier(CurOrg.Id, tier);
    }

    public void SetData(TransactionsInPort org)
    {

        LogoHelper.Key = org.Id + "_NAME";

        CurOrg = org;

        Logo.sprite = Logic.GetSprite("UI/Organizations/" + org.Id);

        // Only missing buttons are cloned, so the list grows to the largest tier count seen and is
        // reused on later calls.
        for (int i = Milestones.Count; i < org.ValuesByTier.Count; i++)
        {
            Button milestone = UnityUtils.CloneUIElement(MilestonePrototype.gameObject).GetComponent<Button>();

            Milestones.Add(milestone);
        }

        float maxValue = org.GetSumValue();


        float curWidth = 0;
        Rect worldRect = OrganizationMilestones.GetWorldRect();
        Rect worldRectPrototype = MilestonePrototypeRect.GetWorldRect();

        // The span the milestone centres can cover is the container width minus one milestone,
        // which keeps the first and last centres half a milestone inside the edges.
        float halfSize = worldRect.width - worldRectPrototype.width;
        Vector2 pos = worldRect.position + new Vector2(worldRectPrototype.width / 2, 0);

        float maxValueSlider = org.GetSumVisualValue();

        for (int i = 0; i < org.ValuesByTier.Count; i++)
        {
            // A running sum of visual spacing places each milestone at its share of the total. For
            // example, a span of 460 with spacings 0, 1, 1 gives offsets 0, 230 and 460.
            curWidth += org.VisualSpacingByTier[i];

            // Copied so each click handler keeps its own tier instead of the loop variable.
            int curTier = i;
            Milestones[i].transform.position = pos + new Vector2(halfSize * curWidth / maxValueSlider, 0);
            Milestones[i].transform.localPosition = new Vector3(Milestones[i].transform.localPosition.x, 0, 0);

            Button curBtn = Milestones[i];

            Milestones[i].onClick.AddListener(() =>
            {
                ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                if (Controller.ResearchView.TradingView.Selected != null)
                {
                    Controller.ResearchView.TradingView.Selected.SetActive(false);
                }

                // Only one milestone shows its Selected marker at a time, because the previous
                // marker is hidden first.
                Controller.ResearchView.TradingView.Selected = curBtn.transform.Find("Selected").gameObject;
                Controller.ResearchView.TradingView.Selected.SetActive(true);

                RedrawTier(curTier);
            });

            Milestones[i].GetComponent<TooltipHelper>().Key = "TIER_" + i;
        }

        for (int i = Sliders.Count; i < org.ValuesByTier.Count - 1; i++)
        {
            Slider slider = UnityUtils.CloneUIElement(TradingProgressBarProrotype.gameObject).GetComponent<Slider>();

            sliderHandles.Add(i, slider.transform.Find("SlideArea").transform.Find("Handle").gameObject);

            Sliders.Add(slider);

            // Making the slider the first sibling draws it behind the milestone buttons.
            slider.transform.SetAsFirstSibling();
        }

        for (int i = 0; i < org.ValuesByTier.Count - 1; i++)
        {
            Vector3 sliderPos = Milestones[i].transform.position + Milestones[i + 1].transform.position;
            sliderPos /= 2;

            Sliders[i].transform.position = sliderPos;

            Vector2 size = Sliders[i].GetComponent<RectTransform>().sizeDelta;
            // The width is the gap for the next tier's spacing minus one milestone's world width,
            // divided by the world scale to give a local sizeDelta.
            size.x = (halfSize * org.VisualSpacingByTier[i + 1] / maxValueSlider) - Milestones[i].GetComponent<RectTransform>().GetWorldRect().width;
            size.x /= transform.lossyScale.x;

            Sliders[i].GetComponent<RectTransform>().sizeDelta = size;

            Sliders[i].maxValue = org.ValuesByTier[i + 1];
        }

        RedrawAfterReopening();
    }

    public void RedrawAfterReopening()
    {
        if (Model == null)
        {
            return;
        }

        if (Model.CurrentData == null)
        {
            return;
        }

        int tierProgress = CurOrg.GetTierInProgress();

        for (int i = 0; i < CurOrg.ValuesByTier.Count; i++)
        {
            // Tiers below the one in progress show their revealed icon, and the rest use the
            // _HIDDEN sprite.
            if (i < tierProgress)
            {
                Milestones[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("UI/Organizations/" + CurOrg.Id + "_" + i);
            }
            else
            {
                Milestones[i].transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("UI/Organizations/" + CurOrg.Id + "_" + i + "_HIDDEN");
            }
        }
    }

    protected override void Redraw()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        float curValue = 0;
        // curValue adds up tier values through i, so slider i shows the value earned past those
        // tiers, clamped by the Slider to its range. For example, with values 0, 100, 200 and a
        // total of 150, bar 0 gets 150 and is clamped full at 100, while bar 1 shows 50 of 200.
        for (int i = 0; i < CurOrg.ValuesByTier.Count - 1; i++)
        {
            curValue += CurOrg.ValuesByTier[i];

            Sliders[i].value = Model.CurrentData.TradingOrganizationsValue[CurOrg.Id] - curValue;

            // The handle stays hidden while the bar has not been reached or is full, so it only
            // shows mid-fill.
            if (Model.CurrentData.TradingOrganizationsValue[CurOrg.Id] < curValue)
            {
                sliderHandles[i].gameObject.SetActive(false);
            }
            else
            {
                sliderHandles[i].gameObject.SetActive(Sliders[i].value != Sliders[i].maxValue);
            }
        }
    }
}
