/*
 * Drives one UI cell for a building upgrade: its icon, lock colours, research fill bars and a
 * tooltip key chosen from game progress. SetData picks the tooltip key and colours, stores the
 * upgrade, refreshes the bars and wires the button click that selects the parent research and
 * rebuilds the research view. UpdateResearchProgress runs on every simulation tick, registered in
 * OnInit, and after SetData, but does nothing until a non-hidden upgrade is stored. While the
 * locked image is hovered under the awaken tooltip, the matching global progress point button is
 * highlighted; LateUpdate and hover exit clear it, using wasHoveredAwaken to track this.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using UnityEngine.EventSystems;


public class BuildingUpgradeView : PointerHelper
{
    [SceneBind("Hovered")]  private Transform           HoveredView;
    [SceneBind("Selected")] private Transform           Selected;
    [SceneBind("Locked")]   public Image                Locked;
    [SceneBind("Locked")]   private Button              OpenUpgradeBtn;
    [SceneBind("Unlocked")] public Image                Unlocked;
    [SceneBind("CatUnlocked")] public Image                CatUnlocked;
    [SceneBind("Locked")]   private TooltipHelper       TooltipHelp;

    [SceneBind("Locked")]   private HoverHelper         LockedHover;
    [SceneBind("Num")] private RectTransform           Num;
    private bool wasHoveredAwaken;
    private BuildingUpgrade currentUp;

    /// <summary>
    /// Binding by scene name must come first because every later line dereferences the bound
    /// fields; the hover and selection frames start hidden.
    /// </summary>
    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);

        HoveredView.gameObject.SetActive(false);
        Selected.gameObject.SetActive(false);

        ActiveComponent.Model.OnSimulationTick.AddListener(UpdateResearchProgress);
        LockedHover.Enter.AddListener(CheckAwaken);
        LockedHover.Exit.AddListener(UnCheckAwaken);
    }


    /// <summary>
    /// Acts only while the tooltip asks to awaken the monument, and sets wasHoveredAwaken so
    /// LateUpdate knows a highlight must later be undone.
    /// </summary>
    private void CheckAwaken()
    {
        if (TooltipHelp.Key != "AWAKEN_THE_MONUMENT") return;
        foreach (var b in ActiveComponent.Controller.ResearchView.GlobalProgressPointButtons)
        {
            if (b.gameObject.name == "MONUMENT_AWAKENED")
            {
                wasHoveredAwaken = true;
                b.Selected.gameObject.SetActive(true);
            }
        }
    }

    private void UnCheckAwaken()
    {
        // Keeps the highlight when the research view has that same point selected, so leaving the
        // hover does not clear a real selection.
        if (ActiveComponent.Controller.ResearchView.SelectedGp != null &&
            ActiveComponent.Controller.ResearchView.SelectedGp.Id == "MONUMENT_AWAKENED") return;
        if (TooltipHelp.Key != "AWAKEN_THE_MONUMENT") return;
        foreach (var b in ActiveComponent.Controller.ResearchView.GlobalProgressPointButtons)
        {
            if (b.gameObject.name == "MONUMENT_AWAKENED")
            {
                b.Selected.gameObject.SetActive(false);
                wasHoveredAwaken = false;
            }
        }
    }
    /// <summary>
    /// Runs each frame: while hovered it re-applies the highlight, and after hover ends it clears
    /// it once, because the flag is reset before UnCheckAwaken is called.
    /// </summary>
    private void LateUpdate()
    {
        if (LockedHover == null) return;
        if (LockedHover.Hovered)
        {
            CheckAwaken();
            return;
        }
        
        if (TooltipHelp.Key != "AWAKEN_THE_MONUMENT") return;
        if (wasHoveredAwaken)
        {
            wasHoveredAwaken = false;
            UnCheckAwaken();
        }
        
    }
    /// <summary>
    /// The two early returns below skip storing currentUp and rewiring the button, so the cell
    /// keeps its previous upgrade and click handler in those states.
    /// </summary>
    public void SetData(BuildingUpgrade up)
    {
        if (up.Hidden)
        {
            TooltipHelp.Key = "AVAILABLE_STAGE_NAME";
            CatUnlocked.gameObject.SetActive(false);
        }
        else
        {
            if (!ActiveComponent.Model.CurrentData.DoneObjectives.Contains("BUILD_CLOTH"))
            {
                CatUnlocked.gameObject.SetActive(false);
                TooltipHelp.Key = "COMPLETE_TUTORIAL";
                return;
            }

            if (!ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains("MONUMENT_AWAKENED"))
            {
                CatUnlocked.gameObject.SetActive(false);
                TooltipHelp.Key = "AWAKEN_THE_MONUMENT";
                return;
            }
            CatUnlocked.gameObject.SetActive(true);
            TooltipHelp.Key = up.Id + "_NAME";
            Locked.sprite = Logic.GetUpgradeIcon(up.UpgradeType);
            // When the upgrade is not unlocked, the icon shows the locked colour under an
            // unlocked-colour fill; once unlocked, it shows the unlocked colour under a
            // researched-colour fill.
            Locked.color = up.IsUnlocked() ? Logic.GetUIColorAsNormalizaedFloat("UNLOCKED_UPGRADE_COLOR") : Logic.GetUIColorAsNormalizaedFloat("LOCKED_UPGRADE_COLOR");
            Unlocked.sprite = Locked.sprite;
            Unlocked.color = up.IsUnlocked() ? Logic.GetUIColorAsNormalizaedFloat("RESEARCHED_UPGRADE_COLOR") : Logic.GetUIColorAsNormalizaedFloat("UNLOCKED_UPGRADE_COLOR");
            CatUnlocked.sprite = Unlocked.sprite;
             

        }

        this.currentUp = up;
        UpdateResearchProgress();
        OpenUpgradeBtn.onClick.RemoveAllListeners();
        // Clearing listeners first leaves exactly one handler per SetData call; the lambda
        // captures up and selects the research whose Id equals up.ParentId, or null when List.Find
        // finds none.
        OpenUpgradeBtn.onClick.AddListener(() => {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, "");
            ActiveComponent.Model.SelectedResearch = ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == up.ParentId);
            if (!up.Hidden) ActiveComponent.Controller.ResearchView.SetSelectedUpgrade(up);
            ActiveComponent.Controller.ResearchView.HideMilestoneUI();
            ActiveComponent.Controller.ResearchView.ReInit(false);
            ActiveComponent.Controller.ResearchView.LateUpdate();
        });
    }

    /// <summary>
    /// Ticks reach every cell, so this bails out for a missing, hidden, disabled or inactive fill
    /// image.
    /// </summary>
    public void UpdateResearchProgress()
    {
        if (currentUp == null) return;
        if (currentUp.Hidden) return;
        if (Unlocked == null) return;
        if (!Unlocked.enabled) return;
        if (!Unlocked.gameObject.activeInHierarchy) return;
        var pair = currentUp.GetResearchProgress();

        CatUnlocked.fillAmount = currentUp.CurCatKnowlegeProgress / currentUp.ResearchCost;
        // A locked upgrade shows unlock progress with an empty cat bar; an unlocked one whose
        // progress has reached its target (First 5, Second 5) also empties the cat bar.
        if (!currentUp.IsUnlocked())
        {
            pair = currentUp.GetUnlockProgress();
            CatUnlocked.fillAmount = 0;
        }
        else if(pair.First >= pair.Second) CatUnlocked.fillAmount = 0;
        Unlocked.fillAmount = pair.First / pair.Second;
        // The locked image is shown only while Num is inactive.
        Locked.gameObject.SetActive(!Num.gameObject.activeSelf);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        // HoveredView is null-checked here, unlike the other bound fields.
        if (HoveredView != null)
            HoveredView.gameObject.SetActive(true);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);

        if (HoveredView != null)
            HoveredView.gameObject.SetActive(false);
    }
    public override void OnPointerClick(PointerEventData pointerEventData) { base.OnPointerClick(pointerEventData); }
}
