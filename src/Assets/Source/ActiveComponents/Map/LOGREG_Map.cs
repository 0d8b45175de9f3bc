/*
 * Draws a heat map of the first network layer's "w" weights, one column per model input: the
 * observed base cat types, then loyalty, the three counter features and a bias column. The column
 * layout, headers and sizes are rebuilt only when totalCou differs from prevTotalCou, while
 * colours are recomputed on every call. heatMapIds ties each visible column, in order, to its
 * index in the weight vector. The header, tooltip and cell lists share that column order.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using NumSharp;

public class LOGREG_Map : LR_PRICE_Map
{
    public override void RedrawMap(int totalCou)
    {
        double[] log_data = null;

        if (prevTotalCou != totalCou)
        {
            heatMapIds.Clear();
            // Pools only grow. New header and cell clones are made from the current count up to
            // totalCou + 1, where the extra one is the bias column. Surplus clones from a larger
            // earlier layout are only hidden below.
            for (int i = TitleImages.Count; i < (totalCou + 1); i++)
            {
                var header = UnityUtils.CloneUIElement(heatHeaderPrototype.gameObject);
                TitleObjects.Add(header);
                TitleImages.Add(header.GetComponentInChildren<Image>());
                TitleTooltips.Add(header.GetComponentInChildren<TooltipHelper>());
                var heatMapItem = UnityUtils.CloneUIElement(heatPrototype.gameObject).GetComponent<Image>();
                heatMap.Add(heatMapItem);
            }

            foreach (var t in TitleObjects)
            {
                t.gameObject.SetActive(false);
            }
            
            foreach (var t in heatMap)
            {
                t.gameObject.SetActive(false);
            }
            
            for (int k = 0; k < (totalCou + 1); k++)
            {
                heatMap[k].gameObject.SetActive(true);
                TitleObjects[k].gameObject.SetActive(true);
            }

            int i0 = 0;
            int j = 0;
            // i0 advances for every base cat type, observed or not, so it stays the weight index.
            // j counts only the columns actually shown.
            foreach (var t in ActiveComponent.StaticData.BaseCatTypes)
            {
                if (!curModel.ObservedNonZeroKeys.Contains(t.Id))
                {
                    i0++;
                    continue;
                }

                TitleImages[j].sprite = Logic.GetItemSprite($"{t.Id}_DEFAULT");
                TitleTooltips[j].Key = $"{t.Id}_NAME";
                j++;
                heatMapIds.Add(i0);
                i0++;
            }

            TitleImages[j].sprite = Logic.GetItemSprite("LOYALTY");
            TitleTooltips[j].Key = "LOYALTY";
            heatMapIds.Add(i0);
            j++;
            i0++;

            foreach (var counterFeature in counterFeatures)
            {
                TitleImages[j].sprite = Logic.GetItemSprite(counterFeature);
                TitleTooltips[j].Key = counterFeature;
                heatMapIds.Add(i0);
                i0++;
                j++;
            }

            // The bias column fills the last shown slot, and its weight index is taken from j, the
            // number of columns filled before it.
            heatMapIds.Add(j);
            TitleImages[j].sprite = Logic.GetItemSprite("BIAS");
            TitleTooltips[j].Key = "BIAS";

            heatHeaderPrototype.gameObject.SetActive(false);
            heatHeaderRect.sizeDelta = new Vector2((heatHeaderGroup.spacing + heatHeaderPrototype.sizeDelta.x) * (totalCou + 1), heatHeaderRect.sizeDelta.y);
            heatMapRect.sizeDelta = new Vector2((heatMapGroup.spacing + heatHeaderPrototype.sizeDelta.x) * (totalCou + 1), heatHeaderRect.sizeDelta.y);
            // If the header is narrower than the viewport, the content fills the viewport.
            // Otherwise the content takes the header width so it can scroll.
            if (viewport.rect.width > heatHeaderRect.sizeDelta.x)
            {
                content.sizeDelta = new Vector2(viewport.rect.width, viewport.rect.height);
            }
            else
            {
                content.sizeDelta = new Vector2(heatHeaderRect.sizeDelta.x, content.sizeDelta.y);
            }
            prevTotalCou = totalCou;
        }
     
        if (curModel.log == null)
        {
            for (int u = 0; u < heatMap.Count; u++)
            {
                heatMap[u].color = Logic.GetUIColor("HEAT_COLD").AsNormalizedFloat();
            }
        }
        else
        {
            var log_data_ = new NDArrayHelper(curModel.net.Layers[0].Parameters["w"]);
            log_data = log_data_.data;

            var maxvalue = (double)np.max(log_data);
            var minvalue = (double)np.min(log_data);
            // The range is max minus min plus 1e-3, so equal weights don't divide by zero.
            maxvalue = maxvalue - minvalue;
            maxvalue = maxvalue + 1e-3;
            int arrayPos = 0;
            foreach (var mapi in heatMapIds)
            {
                var val = Mathf.Abs((float)log_data[mapi]) / maxvalue;
                heatMap[arrayPos].color = Logic.GetUIColor("HEAT_COLD").AsNormalizedFloat() * (float)(1.0f - val) +
                                          Logic.GetUIColor("HEAT_HOT").AsNormalizedFloat() * (float)val;
                arrayPos++;
            }
        }
    }
}
