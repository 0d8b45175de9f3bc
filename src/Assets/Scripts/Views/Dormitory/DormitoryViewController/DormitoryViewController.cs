/*
 * Runs the dormitory window, which keeps a growing pool of DormitoryPrototypeView slots cloned
 * from a hidden prototype. Redraw fills slot i with researcher i from CurrentData.Researchers.
 * Slots from the researcher count up to DormintoryTier become hire slots, and slot DormintoryTier
 * becomes the buy slot. It then sizes the content to a two-row grid. The lab buttons search the
 * research labs in BuildingsDict under each ReseachLabsIds key. Dismissal goes through a confirm
 * panel: deleteResearcher holds the chosen researcher until Confirm removes it. Simulation ticks
 * refresh the money text and whether the buy button is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class DormitoryViewController : ActiveComponent
{
    [SceneBind("DismissRemoveContainer")]
    public RectTransform DismissRemoveContainer;
    [SceneBind("DismissRemoveContainer/Panel/ConfirmBtn")]
    protected Button ConfirmBtn;
    [SceneBind("DismissRemoveContainer/Panel/CancelBtn")]
    protected Button CancelBtn;
    [SceneBind("HostelBeds/Scroll View/Viewport/Content/BedPrototype")]
    protected RectTransform bedPrototype;
    [SceneBind("HostelBeds/Scroll View/Viewport/Content")]
    protected RectTransform DormitoryContent;
    [SceneBind("HostelBeds/Scroll View/Viewport/Content")]
    protected GridLayoutGroup DormitoryGrid;
    [SceneBind("MoneyBack/Money/GlobalMoney")]
    protected TMP_Text GlobalMoneyText;

    /// <summary>
    /// Set by OpenWarning and read by the Confirm handler. Cancel leaves it as it is, and the next
    /// OpenWarning overwrites it.
    /// </summary>
    Researcher deleteResearcher;
    /// <summary>
    /// The grid cell size captured in OnInit. Redraw uses it as the width of one column and the
    /// height of one row.
    /// </summary>
    Vector2 defaultBedSizeDelta = Vector2.zero;
    /// <summary>
    /// The slot pool; slot i always shows bed i. Redraw only adds clones to it and never removes
    /// any.
    /// </summary>
    public List<DormitoryPrototypeView> Researchers = new List<DormitoryPrototypeView>();
    /// <summary>
    /// The buy slot's button. It stays null until the first Redraw, which is why RedrawBuyPlaceCost
    /// checks it for null.
    /// </summary>
    Button buyPlaceBtn;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        // A tick can arrive before the window has ever been drawn, so this handler must cope with
        // buyPlaceBtn still being null.
        ActiveComponent.Model.OnSimulationTick.AddListener(RedrawBuyPlaceCost);
        ConfirmBtn.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            // Removing the researcher from the list shifts every later researcher down one index.
            // The Redraw below then shows them one slot earlier.
            ActiveComponent.Model.CurrentData.Researchers.Remove(deleteResearcher);
            DismissRemoveContainer.gameObject.SetActive(false);
            Redraw();
        });
        CancelBtn.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("CANCEL_SOUND", SoundGroup.UI);
            DismissRemoveContainer.gameObject.SetActive(false);
        });

        ActiveComponent.Model.OnSimulationTick.AddListener(() =>
        {
            GlobalMoneyText.text = ActiveComponent.Model.CurrentData.Money.ToString() + " / " + ActiveComponent.Model.CurrentData.StaticMoney.ToString();
        });

        defaultBedSizeDelta = DormitoryGrid.cellSize;
        // The prototype stays hidden so it never shows up as a bed of its own. Redraw shows it
        // only while it clones slots.
        bedPrototype.gameObject.SetActive(false);
    }

    protected override void OnACEnabled()
    {
        ActiveComponent.Controller.Tooltip.Disable();
        ActiveComponent.Model.OnWindowOpened.Invoke("DORMITORY");
        DismissRemoveContainer.gameObject.SetActive(false);
        gameObject.SetActive(true);
        Redraw();
    }

    public void ForceRedraw()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        GlobalMoneyText.text = ActiveComponent.Model.CurrentData.Money.ToString() + " / " + ActiveComponent.Model.CurrentData.StaticMoney.ToString();
        bedPrototype.gameObject.SetActive(true);
        // Grows the pool to DormintoryTier + 1 slots. For example, with tier 3 and 2 slots it
        // clones two more, giving slots 0 to 3, where slot 3 is the buy slot.
        for (int i = Researchers.Count; i < ActiveComponent.Model.CurrentData.DormintoryTier + 1; i++)
        {
            DormitoryPrototypeView room = UnityUtils.CloneUIElement(bedPrototype.gameObject).GetComponent<DormitoryPrototypeView>();
            room.Init();
            Researchers.Add(room);
        }
        bedPrototype.gameObject.SetActive(false);

        for (int i = 0; i < ActiveComponent.Model.CurrentData.Researchers.Count; i++)
        {
            DormitoryPrototypeView douse = Researchers[i];
            Researcher r = ActiveComponent.Model.CurrentData.Researchers[i];
            douse.Init();
            douse.SetData(r, false);
            // Slots are reused on every redraw, so old listeners are removed first. Without this,
            // one click would run handlers from earlier redraws. Each lambda captures the r of its
            // own iteration.
            douse.DismissBtn.onClick.RemoveAllListeners();
            douse.DismissBtn.onClick.AddListener(() => { OpenWarning(r); });

            // A researcher counts as assigned when any lab's Researcher reference is this object.
            // The break only leaves the inner loop, but once hasLab is true it stays true.
            bool hasLab = false;
            foreach (string buildingId in ActiveComponent.Model.ReseachLabsIds)
            {
                foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[buildingId])
                {
                    if ((b as ResearchLab).Researcher == r)
                    {
                        hasLab = true;
                        break;
                    }
                }
            }
            // These branches override the visibility that SetData just set, based on whether the
            // researcher is assigned to a lab.
            if (r.Id != "DRKATZ")
            {
                if (hasLab)
                {
                    douse.RemoveFromLabBtn.onClick.RemoveAllListeners();
                    douse.RemoveFromLabBtn.onClick.AddListener(() => { RemoveResearcherFromLab(r); });
                    douse.DismissBtn.gameObject.SetActive(false);
                    douse.SendToWork.gameObject.SetActive(false);
                    douse.NoSendToWork.gameObject.SetActive(false);
                }
                else
                {
                    // A lab is free when it is built (not a blueprint), its Territories cell is 0
                    // and it has no researcher. AddResearcherToLab uses the same test, so
                    // SendToWork is shown only when a click will find a lab.
                    bool hasFreeLab = false;
                    foreach (string buildingId in ActiveComponent.Model.ReseachLabsIds)
                    {
                        foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[buildingId])
                        {
                            if (!b.Blueprint && ActiveComponent.Model.CurrentData.Territories[b.Coordinate.x, b.Coordinate.y] == 0 && !(b as ResearchLab).HasResearcher())
                            {
                                hasFreeLab = true;
                                break;
                            }
                        }
                        if (hasFreeLab)
                        {
                            break;
                        }
                    }
                    douse.RemoveFromLabBtn.gameObject.SetActive(false);
                    douse.DismissBtn.gameObject.SetActive(true);
                    douse.SendToWork.gameObject.SetActive(hasFreeLab);
                    douse.NoSendToWork.gameObject.SetActive(!hasFreeLab);
                    douse.SendToWork.onClick.RemoveAllListeners();
                    douse.SendToWork.onClick.AddListener(() => { AddResearcherToLab(r); });
                }
            }
            else
            {
                // For "DRKATZ", every action button stays hidden whatever its lab state.
                douse.DismissBtn.gameObject.SetActive(false);
                douse.SendToWork.gameObject.SetActive(false);
                douse.NoSendToWork.gameObject.SetActive(false);
            }
            douse.LabIcon.gameObject.SetActive(hasLab);
        }
        // Beds between the researcher count and the tier are empty. They show the hire panel,
        // whose button opens the tavern.
        for (int i = ActiveComponent.Model.CurrentData.Researchers.Count; i < ActiveComponent.Model.CurrentData.DormintoryTier; i++)
        {
            DormitoryPrototypeView douse = Researchers[i];
            douse.SetData(null, false, false);

            douse.HireLaborantBtn.onClick.RemoveAllListeners();
            douse.HireLaborantBtn.onClick.AddListener(ActiveComponent.Controller.ResearchView.OpenTavern);
        }

        // Slot DormintoryTier is always the buy slot. SetData with addDormPlace left at its
        // default true shows the buy panel and the price.
        var buyDouse = Researchers[ActiveComponent.Model.CurrentData.DormintoryTier];
        buyDouse.SetData(null, false);
        buyDouse.BuyBedBtn.onClick.RemoveAllListeners();
        buyDouse.BuyBedBtn.onClick.AddListener(AddDormitoryPlace);
        buyPlaceBtn = buyDouse.BuyBedBtn;
        BuyPlaceRedraw();

        int maximum = Mathf.Max(ActiveComponent.Model.CurrentData.DormintoryTier, ActiveComponent.Model.CurrentData.Researchers.Count);
        // This rounds (maximum + 1) / 2 up, counting the buy slot. With maximum 4 there are 5
        // slots, so 2 + 1 = 3 columns; with maximum 5 there are 6 slots, so 3 + 0 = 3 columns.
        int columns = (maximum + 1) / 2 + (maximum + 1) % 2;
        int rows = 2;

        // The content size is columns times the cell width and two cell heights, so the scroll
        // view covers every slot.
        DormitoryContent.sizeDelta = new Vector2(columns * defaultBedSizeDelta.x, rows * defaultBedSizeDelta.y);
    }

    /// <summary>
    /// Shows the buy button only when FullMoney covers tier times place cost, and sets its
    /// localized label. It must run after Redraw has assigned buyPlaceBtn.
    /// </summary>
    public void BuyPlaceRedraw()
    {
        buyPlaceBtn.gameObject.SetActive(ActiveComponent.Model.CurrentData.FullMoney >= ActiveComponent.Model.CurrentData.DormintoryTier * ActiveComponent.StaticData.Settings.DormitoryPlaceCost);
        buyPlaceBtn.transform.Find("Text").GetComponent<TMP_Text>().text = Localization.TextResources.GetString("EXPAND_TEXT");
    }

    /// <summary>
    /// Plays the click sound, clears the lab whose ResearcherId matches the researcher's Id, then
    /// redraws. The break only ends the scan of the current building list; the outer loop goes on.
    /// </summary>
    void RemoveResearcherFromLab(Researcher r)
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        foreach (string buildingId in ActiveComponent.Model.ReseachLabsIds)
        {
            foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[buildingId])
            {
                ResearchLab lab = b as ResearchLab;
                if (lab.ResearcherId == r.Id)
                {
                    lab.Clear();
                    break;
                }
            }
        }
        Redraw();
    }

    /// <summary>
    /// Assigns the researcher to the first free lab, using the same test as Redraw. The flag stops
    /// both loops after one assignment. The view is redrawn even when no lab was found.
    /// </summary>
    void AddResearcherToLab(Researcher r)
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        bool hasFreeLab = false;
        foreach (string buildingId in ActiveComponent.Model.ReseachLabsIds)
        {
            foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[buildingId])
            {
                if (ActiveComponent.Model.CurrentData.Territories[b.Coordinate.x, b.Coordinate.y] == 0 && !(b as ResearchLab).HasResearcher() && !b.Blueprint)
                {
                    (b as ResearchLab).SetResearcher(r);
                    hasFreeLab = true;
                    break;
                }
            }
            if (hasFreeLab)
            {
                break;
            }
        }
        Redraw();
    }

    /// <summary>
    /// Tick handler that only toggles the buy button's visibility for the current money. It leaves
    /// the label alone.
    /// </summary>
    void RedrawBuyPlaceCost()
    {
        if (buyPlaceBtn != null)
        {
            buyPlaceBtn.gameObject.SetActive(ActiveComponent.Model.CurrentData.FullMoney >= ActiveComponent.Model.CurrentData.DormintoryTier * ActiveComponent.StaticData.Settings.DormitoryPlaceCost);
        }
    }

    /// <summary>
    /// Checks the funds again, because the button's visibility is only refreshed on ticks. For
    /// example, with tier 3 and a cost of 100, it charges 300 from FullMoney and raises the tier to
    /// 4, so the next place costs 400. The achievement unlocks when the tier reaches exactly 10.
    /// </summary>
    void AddDormitoryPlace()
    {
        if (ActiveComponent.Model.CurrentData.FullMoney < ActiveComponent.Model.CurrentData.DormintoryTier * ActiveComponent.StaticData.Settings.DormitoryPlaceCost)
        {
            return;
        }
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        ActiveComponent.Model.CurrentData.FullMoney -= ActiveComponent.Model.CurrentData.DormintoryTier * ActiveComponent.StaticData.Settings.DormitoryPlaceCost;
        ActiveComponent.Model.CurrentData.DormintoryTier += 1;
        if (ActiveComponent.Model.CurrentData.DormintoryTier == 10)
        {
            Logic.UnlockAchievement("UP_DORMITORY_10");
        }
        Redraw();
    }

    /// <summary>
    /// Only opens the confirm panel and remembers the researcher. Nothing is removed until
    /// ConfirmBtn is clicked.
    /// </summary>
    void OpenWarning(Researcher r)
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        DismissRemoveContainer.gameObject.SetActive(true);
        deleteResearcher = r;
    }

    /// <summary>
    /// Hides both the ResearchView's DormitoryView object and this controller's own object.
    /// </summary>
    protected override void OnACDisabled()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        ActiveComponent.Controller.ResearchView.DormitoryView.gameObject.SetActive(false);
        gameObject.SetActive(false);
    }
}
