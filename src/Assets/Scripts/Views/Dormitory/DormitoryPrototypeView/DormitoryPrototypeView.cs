/*
 * Shows one bed slot in the dormitory grid in one of three states: a bed with a researcher, an
 * empty bed that offers hiring, or an unbought bed with its price. SetData picks the state from
 * whether a researcher is passed and from addDormPlace. The researcher with Id "DRKATZ" gets no
 * dismiss, send or remove controls, shows the no-remove marker instead, and always shows the icon
 * of the "KATZ_RESEARCH_LAB" building.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DormitoryPrototypeView : ResearcherView
{
    [SceneBind("BuyBed")]
    public RectTransform BuyBed;
    [SceneBind("BuyBed/Money/Count")]
    public TMP_Text BuyBedCost;
    [SceneBind("BuyBed/BuyBedBtn")]
    public Button BuyBedBtn;
    [SceneBind("DismissBtn")]
    public Button DismissBtn;
    [SceneBind("SendToWork")]
    public Button SendToWork;
    [SceneBind("NoSendToWork")]
    public RectTransform NoSendToWork;
    [SceneBind("RemoveFromLabBtn")]
    public Button RemoveFromLabBtn;
    [SceneBind("Laboratory/Icon")]
    public Image LabIcon;

    [SceneBind("HireLaborant")]
    public RectTransform HireLaborant;
    [SceneBind("HireLaborant/HireLaborantBtn")]
    public Button HireLaborantBtn;
    [SceneBind("KatzNoRemove")]
    public RectTransform KatzNoRemove;

    protected override void OnInit()
    {
        base.OnInit();
    }

    /// <summary>
    /// addDormPlace is read only when researcher is null: true shows the buy panel with its price,
    /// and false shows the hire panel. hired is passed on to the base view.
    /// </summary>
    public void SetData(Researcher researcher, bool hired = false, bool addDormPlace = true)
    {
        if (researcher != null)
        {
            HireLaborant.gameObject.SetActive(false);
            base.SetData(researcher, hired);
            BuyBed.gameObject.SetActive(false);
            // DormitoryViewController sets these buttons again after SetData, using lab
            // assignment, so these values only hold until then.
            DismissBtn.gameObject.SetActive(researcher.Id != "DRKATZ");
            SendToWork.gameObject.SetActive(researcher.Id != "DRKATZ");
            NoSendToWork.gameObject.SetActive(researcher.Id != "DRKATZ");
            RemoveFromLabBtn.gameObject.SetActive(researcher.Id != "DRKATZ");
            KatzNoRemove.gameObject.SetActive(researcher.Id == "DRKATZ");
            if (researcher.Id == "DRKATZ")
            {
                LabIcon.sprite = Logic.GetBuildingIcon("KATZ_RESEARCH_LAB");
            }
        }
        else
        {
            if (addDormPlace)
            {
                BuyBed.gameObject.SetActive(true);
                HireLaborant.gameObject.SetActive(false);
                // The price is the current tier times the per-place cost, so tier 3 with a cost of
                // 100 shows "300". This is the same product the controller checks and charges.
                BuyBedCost.text = (ActiveComponent.Model.CurrentData.DormintoryTier * ActiveComponent.StaticData.Settings.DormitoryPlaceCost).ToString();
            }
            else
            {
                BuyBed.gameObject.SetActive(false);
                HireLaborant.gameObject.SetActive(true);
            }
        }
    }
}
