/*
 * Renders one row of numeric cells for a single data record, laid out to match the columns of the
 * model it is shown against. SetData grows a pool of cloned text cells and fills them in order:
 * the observed base categories, a loyalty cell for upsale models, the three counter features, then
 * item counts for non-upsale models. Nonzero values get the highlight colour and zeros are white.
 * When the cell count changes, the layout group is switched on and the row width is reset, and the
 * next Update switches the group off again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DataFeature : ActiveComponent
{

    [SceneBind("CounterText", true)]
    public TMP_Text item;
    [SceneBind("CounterText", true)]
    public RectTransform textTransform;

    public RectTransform thisTr;

    Color c = Color.white;

    string[] features = new string[] { "HEAD_FEATURE", "MAIN_FEATURE", "EXTRA_FEATURE" };
    List<TMP_Text> texts = new List<TMP_Text>();

    HorizontalLayoutGroup group;
    Image thisImage;
    int prevTotalCou = -1;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        c = Logic.GetUIColorAsNormalizaedFloat("HIGHLIGHT");
        thisTr = gameObject.GetComponent<RectTransform>();
        group = GetComponent<HorizontalLayoutGroup>();
        thisImage = GetComponent<Image>();
    }

    bool disableGroup = false;
    public void SetData(MLData mlData, MLModel model, int totalCou, int listId)
    {
        // Runs on every call, so the binding and component lookups are repeated each time the row
        // is reused.
        OnInit();
        // The layout group only needs to arrange cells when the count changes; Update turns it
        // back off one frame later.
        if (prevTotalCou != totalCou)
        {
            group.enabled = true;
        }
        // Rows alternate background by list position: an even listId gets the dark colour and an
        // odd one the light colour.
        thisImage.color = listId % 2 == 0 ? Logic.GetUIColorAsNormalizaedFloat("DEFAULT_DARK_BACKGROUND") : Logic.GetUIColorAsNormalizaedFloat("LIGHT_DARK_BACKGROUND");

        // The pool only grows; surplus cells are hidden further down rather than destroyed.
        for (int i = texts.Count; i < totalCou; i++)
        {
            TMP_Text go = UnityUtils.CloneUIElement(item.gameObject).GetComponent<TMP_Text>();
            texts.Add(go);
        }

        // Running cell index. Cells are filled in the same order as the heat map header: base
        // categories, counters, then items.
        int cou = 0;
        foreach (BaseCatData bc in StaticData.BaseCatTypes)
        {
            if (model.ObservedNonZeroKeys.Contains(bc.Id))
            {
                TMP_Text tmP_Text = texts[cou];
                // Only a raw value of exactly "1" counts as set; a missing key or any other string
                // shows "0".
                if (mlData.RawData.ContainsKey(bc.Id) && mlData.RawData[bc.Id].Second == "1")
                {
                    tmP_Text.text = "1";
                    tmP_Text.color = c;
                }
                else
                {
                    tmP_Text.text = "0";
                    tmP_Text.color = Color.white;
                }
                cou++;
            }
        }

        TMP_Text tmP_Text2;
        if (model.IsUpsaleMl)
        {
            tmP_Text2 = texts[cou];
            // Values at or below 0.01 show as "0". Larger ones are rounded to one decimal, e.g.
            // 2.37 becomes Round(23.7)/10 = 2.4.
            if (mlData.DataFeatures.ContainsKey("LOYALTY") && mlData.DataFeatures["LOYALTY"] > 0.01)
            {
                tmP_Text2.text = (Mathf.Round(mlData.DataFeatures["LOYALTY"] * 10) / 10).ToString();
                tmP_Text2.color = c;
            }
            else
            {
                tmP_Text2.text = "0";
                tmP_Text2.color = Color.white;
            }
            cou++;
        }

        if (!model.IsUpsaleMl)
        {
            foreach (string s in features)
            {
                TMP_Text tmP_Text = texts[cou];
                if (mlData.DataFeatures.ContainsKey(s) && mlData.DataFeatures[s] > 0.01)
                {
                    tmP_Text.text = (Mathf.Round(mlData.DataFeatures[s] * 10) / 10).ToString();
                    tmP_Text.color = c;
                }
                else
                {
                    tmP_Text.text = "0";
                    tmP_Text.color = Color.white;
                }
                cou++;
            }
        }
        else
        {
            foreach (string s in features)
            {
                TMP_Text tmP_Text = texts[cou];
                if (mlData.DataFeatures.ContainsKey(s))
                {
                    // For upsale models, the counter value comes from the model, computed from the
                    // raw string of the same key.
                    var val = (model as LogRegUpsale).CounterForKeyInBatchForVisual(s, mlData.RawData[s].Second);
                    tmP_Text.text = (Mathf.Round(val * 10) / 10).ToString();
                    tmP_Text.color = c;
                }
                else
                {
                    tmP_Text.text = "0";
                    tmP_Text.color = Color.white;
                }
                cou++;
            }

        }

        if (!model.IsUpsaleMl)
        {
            //Non upsale don't follow observedKeys order, so
            string featr = "";
            foreach (ItemData id in StaticData.Items)
            {

                if (model.ObservedNonZeroKeys.Contains(id.Id))
                {
                    TMP_Text tmP_Text = texts[cou];
                    string val = string.Empty;
                    // An item's count is stored in raw data under its id with a "_COUNT" suffix.
                    featr = id.Id + "_COUNT";
                    if (mlData.RawData.ContainsKey(featr))
                    {
                        val = mlData.RawData[featr].Second;
                        if (val != "0")
                        {
                            tmP_Text.text = val;
                            tmP_Text.color = c;
                        }
                        else
                        {
                            tmP_Text.text = val;
                            tmP_Text.color = Color.white;
                        }
                    }
                    else
                    {
                        tmP_Text.text = "0";
                        tmP_Text.color = Color.white;
                    }
                    cou++;
                }
            }
        }

        // The prototype stays hidden. Only the first totalCou pooled cells are shown, and the rest
        // are hidden.
        item.gameObject.SetActive(false);
        for (int i = 0; i < totalCou; i++)
        {
            texts[i].gameObject.SetActive(true);
        }
        for (int i = totalCou; i < texts.Count; i++)
        {
            texts[i].gameObject.SetActive(false);
        }

        
        // The row width is the width of one cell times the cell count, e.g. 100 × 5 = 500. It is
        // recomputed only when the count changes.
        if (prevTotalCou != totalCou)
        {
            disableGroup = true;
            thisTr.sizeDelta = new Vector2(textTransform.sizeDelta.x * totalCou, thisTr.sizeDelta.y);
        }
        prevTotalCou = totalCou;

    }

    /// <summary>
    /// Turns the layout group off one frame after it was enabled, once it has arranged the cells,
    /// so it does not keep laying them out afterwards.
    /// </summary>
    private void Update()
    {
        if(disableGroup == true)
        {
            disableGroup = false;
            group.enabled = false;
        }
    }
}
