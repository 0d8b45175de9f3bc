/*
 * Draws a heat map of the current model's first-layer weights "w" as one column per observed input
 * feature plus a bias column. When the column count changes, RedrawMap rebuilds the header icons
 * and tooltips and resizes two rows of cells from pooled clones. It records in heatMapIds which
 * weight index each column shows. Every call then colours each cell between cold and hot by the
 * absolute weight divided by the weight range. The lower row reads weights offset by half the
 * array, and the last weight is drawn as the bias.
 */
using NumSharp;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PR_PRICE_Map : ModelHeatMap
{

    [SceneBind("HeatMap/Viewport/Content/ExtraHeatMap/HeatBlock")]
    protected Image extraHeatPrototype;

    [SceneBind("HeatMap/Viewport/Content/ExtraHeatMap")]
    protected RectTransform extraHeatMapRect;
    [SceneBind("HeatMap/Viewport/Content/ExtraHeatMap")]
    protected HorizontalLayoutGroup extraHeatMapGroup;

    [SceneBind("HeatMap/Viewport/Content/HeatMapHeader/Item")]
    protected RectTransform heatHeaderPrototype;

    [SceneBind("HeatMap/Viewport/Content/HeatMap/HeatBlock")]
    protected Image heatPrototype;

    [SceneBind("HeatMap/Viewport/Content/Bias")]
    protected Image bias;


    [SceneBind("HeatMap/Viewport/Content/HeatMapHeader")]
    protected RectTransform heatHeaderRect;
    [SceneBind("HeatMap/Viewport/Content/HeatMapHeader")]
    protected HorizontalLayoutGroup heatHeaderGroup;

    [SceneBind("HeatMap/Viewport/Content/HeatMap")]
    protected RectTransform heatMapRect;
    [SceneBind("HeatMap/Viewport/Content/HeatMap")]
    protected HorizontalLayoutGroup heatMapGroup;

    [SceneBind("HeatMap/Viewport/Content")]
    protected RectTransform content;

    [SceneBind("HeatMap/Viewport")]
    protected RectTransform viewport;

    List<Image> heatMap = new List<Image>();
    List<Image> extraHeatMap = new List<Image>();
    List<GameObject> TitleObjects = new List<GameObject>();
    List<Image> TitleImages = new List<Image>();
    List<TooltipHelper> TitleTooltips = new List<TooltipHelper>();
    string[] counterFeatures = new string[] { "HEAD_FEATURE", "MAIN_FEATURE", "EXTRA_FEATURE" };

    /// <summary>
    /// Maps a displayed column to a weight index. curId counts every candidate feature, including
    /// unobserved ones, so skipped features leave gaps. For example, with base categories A, B, C
    /// of which only A and C are observed, the ids are 0 and 2, and the counters get 3, 4, 5.
    /// </summary>
    List<int> heatMapIds = new List<int>();

    public override void Init()
    {
        base.Init();
        SceneBindContainer.BindObjects(this, transform);
        heatPrototype.gameObject.SetActive(false);
    }

    int prevTotalCou = -1;

    /// <summary>
    /// totalCou counts feature columns only; one more slot is used for the bias column.
    /// </summary>
    public override void RedrawMap(int totalCou)
    {
        double[] temp = null;

        if (prevTotalCou != totalCou)
        {
            heatMapIds.Clear();

            //Polymorphous sizes
            for (int i = TitleImages.Count; i < totalCou + 1; i++)
            {
                GameObject go = UnityUtils.CloneUIElement(heatHeaderPrototype.gameObject);
                TitleObjects.Add(go);
                TitleImages.Add(go.GetComponentInChildren<Image>());
                TitleTooltips.Add(go.GetComponentInChildren<TooltipHelper>());
                heatMap.Add(UnityUtils.CloneUIElement(heatPrototype.gameObject).GetComponent<Image>());
                extraHeatMap.Add(UnityUtils.CloneUIElement(extraHeatPrototype.gameObject).GetComponent<Image>());
            }

            //Disable all
            foreach (GameObject go in TitleObjects)
            {
                go.gameObject.SetActive(false);
            }
            foreach (Image go in heatMap)
            {
                go.gameObject.SetActive(false);
            }
            foreach (Image bg in extraHeatMap)
            {
                bg.gameObject.SetActive(false);
            }


            //Precalculate some rects
            RectTransform heatMapRectTransform = heatMap[0].GetComponent<RectTransform>();
            Vector2 rectSize = new Vector2(heatMapRectTransform.rect.width, heatMapRectTransform.rect.height);

            //Enable required amount and other
            for (int i = 0; i < totalCou + 1; i++)
            {
                heatMap[i].gameObject.SetActive(true);
                heatMap[i].GetComponent<RectTransform>().sizeDelta = rectSize;
                TitleObjects[i].gameObject.SetActive(true);
                extraHeatMap[i].gameObject.SetActive(true);
                extraHeatMap[i].GetComponent<RectTransform>().sizeDelta = rectSize;
            }


            int curId = 0;
            int inserted = 0;
            foreach (BaseCatData data in StaticData.BaseCatTypes)
            {
                if (curModel.ObservedNonZeroKeys.Contains(data.Id))
                {
                    // inserted advances only for shown columns, while curId advances for every
                    // candidate.
                    TitleImages[inserted].sprite = Logic.GetItemSprite($"{data.Id}_DEFAULT");
                    
                    TitleTooltips[inserted].Key = $"{data.Id}_NAME";
                    inserted++;

                    heatMapIds.Add(curId);
                }
                curId++;
            }

            foreach (string counterFeature in counterFeatures)
            {

                TitleImages[inserted].sprite = Logic.GetItemSprite(counterFeature);

                TitleTooltips[inserted].Key = counterFeature;
                heatMapIds.Add(curId);
                inserted++;
                curId++;
            }

            foreach (ItemData data in StaticData.Items)
            {
                if (curModel.ObservedNonZeroKeys.Contains(data.Id))
                {
                    TitleImages[inserted].sprite = Logic.GetItemSprite(data.Id);
                    TitleTooltips[inserted].Key = $"{data.Id}_NAME";
                    heatMapIds.Add(curId);
                    inserted++;
                }
                curId++;
            }

            TitleImages[inserted].sprite = Logic.GetItemSprite("BIAS");
            TitleTooltips[inserted].Key = "BIAS";

            heatHeaderPrototype.gameObject.SetActive(false);
            // Each width is (spacing + header item width) × columns, e.g. (4 + 40) × 10 = 440.
            heatHeaderRect.sizeDelta = new Vector2((heatHeaderGroup.spacing + heatHeaderPrototype.sizeDelta.x) * (totalCou + 1), heatHeaderRect.sizeDelta.y);
            heatMapRect.sizeDelta = new Vector2((heatMapGroup.spacing + heatHeaderPrototype.sizeDelta.x) * (totalCou + 1), heatHeaderRect.sizeDelta.y);
            extraHeatMapRect.sizeDelta = new Vector2((extraHeatMapGroup.spacing + heatHeaderPrototype.sizeDelta.x) * (totalCou + 1), heatHeaderRect.sizeDelta.y);

            // The bias cell is stretched to cover the vertical gap plus one row height, so it
            // spans both rows.
            float distance = heatMapGroup.transform.position.y - extraHeatMapGroup.transform.position.y;

            float backgroundHeight = distance;
            backgroundHeight += heatMapGroup.GetComponent<RectTransform>().rect.height;

            //Special background
            RectTransform rect = heatMap[heatMapIds.Count].GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(rect.rect.width, backgroundHeight);

            heatPrototype.gameObject.SetActive(false);
            extraHeatPrototype.gameObject.SetActive(false);

            //Sizing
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
        // With no log, every cell is painted cold and the weights are not read.
        if (curModel.log == null)
        {
            for (int i = 0; i < heatMap.Count; i++)
            {
                heatMap[i].color = Logic.GetUIColor("HEAT_COLD").AsNormalizedFloat();
            }
            return;
        }

        temp = new NDArrayHelper(curModel.net.Layers[0].Parameters["w"]).data;

        // max becomes the weight range plus 0.001, so a range of zero does not divide by zero.
        // With weights from -0.5 to 1.5, the range is 2.001, and a weight of 1.5 gives alpha ≈
        // 0.75.
        double max = (double)np.max((NDArray)temp);
        double min = (double)np.min((NumSharp.NDArray)temp);
        max -= min;
        max += 0.001f;

        double alpha;
        int pos;
        
        for (pos = 0; pos < heatMapIds.Count; pos++)
        {
            alpha = Mathf.Abs((float)temp[heatMapIds[pos]]) / max;
            heatMap[pos].color = Color.LerpUnclamped(Logic.GetUIColor("HEAT_COLD").AsNormalizedFloat(), Logic.GetUIColor("HEAT_HOT").AsNormalizedFloat(), (float)alpha);
        }
        for (pos = 0; pos < heatMapIds.Count; pos++)
        {
            // The lower row reads the weight (Length − 1) / 2 positions further on. With 21
            // weights the offset is 10, so the column for id 3 reads index 13.
            alpha = Mathf.Abs((float)temp[heatMapIds[pos] + (temp.Length - 1) / 2]) / max;
            extraHeatMap[pos].color = Color.LerpUnclamped(Logic.GetUIColor("HEAT_COLD").AsNormalizedFloat(), Logic.GetUIColor("HEAT_HOT").AsNormalizedFloat(), (float)alpha);
        }
        //Bias
        alpha = Mathf.Abs((float)temp[temp.Length - 1]) / max;
        // The last weight is the bias and is drawn only in the stretched upper-row bias cell.
        heatMap[heatMapIds.Count].color = Color.LerpUnclamped(Logic.GetUIColor("HEAT_COLD").AsNormalizedFloat(), Logic.GetUIColor("HEAT_HOT").AsNormalizedFloat(), (float)alpha);

        // The lower-row bias image is hidden because the stretched upper cell already covers its
        // place.
        extraHeatMap[heatMapIds.Count].enabled = false;
    }
}
