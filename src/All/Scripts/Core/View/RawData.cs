/*
 * Fills one row that describes an MLData record: the cat sprite, whether the data is current, the
 * target value, the upsale and friend markers, and one icon plus a count for each item that has a
 * _COUNT entry. Values are read as strings from the Second field of RawData entries. RESULT and
 * TARGET are read unconditionally, and the three feature keys are read when a base cat type
 * matches.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class RawData : ActiveComponent
{
    [SceneBind("Result")]
    public TMP_Text result;

    [SceneBind("Count")]
    public TMP_Text count;

    [SceneBind("Money/SumMoney")]
    public TMP_Text sumMoney;

    [SceneBind("Money/Upsale")]
    public RectTransform Upsale;

    [SceneBind("Money/Max")]
    public RectTransform sumMoneyMax;

    [SceneBind("CatIcon")]
    public Image catIcon;

    [SceneBind("Icons/Icon")]
    public Image icon;
    
    [SceneBind("RawDataIcon")]
    public Image rawDataIcon;

    [SceneBind("RawDataIcon")]
    public TooltipHelper rawDataTooltip;

    [SceneBind("DataFeature")]
    public Image Background;
    
    [SceneBind("Friend")]
    public RectTransform Friend;
    
    [SceneBind("Friend/Icon/Plus")]
    public RectTransform PlusFriend;
   
    [SceneBind("Friend/Icon/Minus")]
    public RectTransform MinusFriend;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
    }
    
    public void SetData(MLData mlData)
    {
        // Scene objects are bound on every call, before any field is used.
        OnInit();
        
        foreach (var baseCat in StaticData.BaseCatTypes)
        {
            // The first base cat type whose entry equals "1" picks the sprite; LOYALTY defaults to
            // "0" when absent.
            if (mlData.RawData.ContainsKey(baseCat.Id) && mlData.RawData[baseCat.Id].Second == "1")
            {
                catIcon.sprite = Logic.GenerateCatSprite(baseCat.Id, mlData.RawData["MAIN_FEATURE"].Second,
                    mlData.RawData["HEAD_FEATURE"].Second, mlData.RawData["EXTRA_FEATURE"].Second,
                    mlData.RawData.ContainsKey("LOYALTY") ? mlData.RawData["LOYALTY"].Second : "0");
                catIcon.GetComponent<TooltipHelper>().Key = baseCat.Id + "_NAME";
                break;
            }
        }

        rawDataIcon.color = !mlData.Old ? Logic.GetUIColor("SURVEY_RESULT").AsNormalizedFloat() : Color.gray;
        rawDataTooltip.Key = !mlData.Old ? "RELEVANT_DATA" : "NOT_RELEVANT_DATA";

        // A RESULT of "0" shows the max marker and colours the target with WRONG_MARKER_COLOR.
        sumMoneyMax.gameObject.SetActive(mlData.RawData["RESULT"].Second == "0");
        sumMoney.text = sumMoneyMax.gameObject.activeSelf
            ? Logic.ColorTransform("WRONG_MARKER_COLOR", mlData.RawData["TARGET"].Second)
            : mlData.RawData["TARGET"].Second;
        Upsale.gameObject.SetActive(mlData.UpsaleTransaction);
        // The friend marker appears for any nonzero count; plus or minus follows its sign.
        Friend.gameObject.SetActive(mlData.FirendsAdded != 0);
        PlusFriend.gameObject.SetActive(mlData.FirendsAdded > 0);
        MinusFriend.gameObject.SetActive(mlData.FirendsAdded < 0);

        // The first matching item reuses icon and each later one gets a clone. Counts are joined
        // with two spaces, so items counted 2 and 5 show "2  5" with two icons.
        var fitIcon = 0;
        count.text = "";

        foreach (var item in StaticData.Items)
        {
            if (mlData.RawData.ContainsKey($"{item.Id}_COUNT"))
            {
                if (fitIcon == 0)
                {
                    icon.sprite = Logic.GetItemSprite(item.Id, 0);
                    icon.GetComponent<TooltipHelper>().Key = item.Id + "_NAME";
                }
                else
                {
                    var icon1 = UnityUtils.CloneUIElement(icon.gameObject).GetComponent<Image>();
                    icon1.sprite = Logic.GetItemSprite(item.Id, 0);
                    icon1.GetComponent<TooltipHelper>().Key = item.Id + "_NAME";
                }

                fitIcon++;
                if (count.text.Length > 0) count.text += "  ";
                count.text += mlData.RawData[$"{item.Id}_COUNT"].Second;
            }
        }
    }
}
