/*
 * Shows the training state and latest data batch of a selected LinearRegressionPrice building,
 * split into a training tab and a data-features tab. OnACEnabled binds the building through
 * SetData and subscribes Redraw to the simulation tick; each Redraw refreshes only the tab that is
 * currently active. The training tab shows warnings, counters, a progress bar and a moving-average
 * loss graph drawn from stretched image segments. The data-features tab builds header icons and
 * one row per recent batch entry from pooled clones that grow on demand and are reused.
 * prevTotalCou and totalCou record changes in the column count, and a change triggers relayout;
 * Update keeps the header aligned with the scrolled rows every frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Localization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NumSharp;

/// <summary>
/// Init must run before SetData or Redraw, because it attaches every button listener and hides the
/// row prototypes that later clones are copied from.
/// </summary>
public class PricePredictionWindow : ActiveComponent {
    [SceneBind("Panel/Header/TitleText")]
    public TMP_Text titleText;

    /// <summary>
    /// The Pause and Unpause children show which action a click performs, and Paused marks the
    /// paused state; the Init listener and SetData always set all three together from lp.Paused.
    /// </summary>
    [SceneBind("Panel/Training/Pause")]
    public Button PauseBtn;
    [SceneBind("Panel/Training/Paused")]
    public RectTransform Paused;
    [SceneBind("Panel/Training/Pause/Pause")]
    public RectTransform Pause;
    [SceneBind("Panel/Training/Pause/Unpause")]
    public RectTransform Unpause;

    // Windows
    [SceneBind("Panel/DataFeatures")]
    public Transform dataFeaturesWindow;
    [SceneBind("Panel/Training")]
    public Transform training;

    // warnings
    [SceneBind("Panel/Training/ConvergenceWarning")]
    public Transform ConvergenceWarning;
    [SceneBind("Panel/Training/HasBetterModel")]
    public Transform HasBetterModel;
    [SceneBind("Panel/Training/NotRelevantWarning")]
    public Transform NotRelevantWarning;
    [SceneBind("Panel/Training/NotRelevantWarning/DarkBack/DisableWarningBtn")]
    public Button DisableWarningBtn;

    // train window
    [SceneBind("Panel/Training/Graph")]
    public RectTransform graph;


    // Tab buttons
    [SceneBind("Panel/OpenTraining")]
    public Button openTraining;
    [SceneBind("Panel/OpenDataFeatures")]
    public Button openDataFetures;
    [SceneBind("Panel/Training/DataStat/TotalData")]
    public TMP_Text totalData;
    [SceneBind("Panel/Training/DataStat/Epoch")]
    public TMP_Text epoch;
    [SceneBind("Panel/Training/DataStat/MLCapacity/CapacityText")]
    public TMP_Text CapacityText;
    [SceneBind("Panel/Training/DataStat/MLCapacity")]
    public RectTransform MLCapacity;
    [SceneBind("Panel/Training/DataDownStat/CurrentError")]
    public TMP_Text error;

    [SceneBind("Exit")]
    protected Button exitBtn;

    // visual ML model heat map
    [SceneBind("Panel/Training/ModelStats")]
    protected Transform ModelStats;

    [SceneBind("Panel/Training/Progress")]
    protected Slider progress;
    [SceneBind("Panel/Training/Progress/Fill Area/CounterText")]
    protected TMP_Text progressText;

    // graph
    [SceneBind("Panel/Training/Graph/Max")]
    protected TMP_Text maxText;
    [SceneBind("Panel/Training/Graph/ZeroLine")]
    protected RectTransform zeroLine;
    [SceneBind("Panel/Training/Graph/Zero")]
    protected TMP_Text zeroText;
    [SceneBind("Panel/Training/Graph/GraphTitleBack/GraphTitle")]
    protected TMP_Text graphTitle;
    /// <summary>
    /// Pool of segment images for the loss graph, one per pair of neighbouring averaged points. The
    /// pool only grows; segments beyond the current point count are hidden, not destroyed.
    /// </summary>
    private List<Image> graphLoss = new List<Image>();

    [SceneBind("Panel/Training/ModelId")]
    protected TMP_Text modelId;
    [SceneBind("Panel/Training/ModelIdField")]
    protected TMP_InputField ModelIdField;

    [SceneBind("Panel/Training/CollectngBatch")]
    protected Transform collectngBatch;
    [SceneBind("Panel/Training/CollectngBatch/CollectngBatchText")]
    protected Transform CollectngBatchText;
    [SceneBind("Panel/Training/CollectngBatch/CollectngBoutiqueBatchText")]
    protected Transform CollectngBoutiqueBatchText;

    // data features
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/InfoDataFeatures")]
    public RectTransform InfoDataFeatures;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/InfoDataFeaturesLogReg")]
    public RectTransform InfoDataFeaturesLogReg;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/MoneyImage/Icon")]
    public Image targetIcon;
    /// <summary>
    /// Same scene path as targetIcon, bound as a different component on that object.
    /// </summary>
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/MoneyImage/Icon")]
    public TooltipHelper targetTooltip;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/DataMoney/MoneyItem")]
    public RectTransform moneyPrototype;
    /// <summary>
    /// Moving averages refilled by RedrawLossGraph; RedrawTrainingWindow reads its last element for
    /// the current-error text, so the graph must be redrawn first.
    /// </summary>
    private List<double> sumInWindow = new List<double>();
    /// <summary>
    /// Row pools; dataFeatures and the money lists are grown to the same length and addressed by
    /// the same row index.
    /// </summary>
    private List<DataFeature> dataFeatures = new List<DataFeature>();
    private List<GameObject> moneyFeatures = new List<GameObject>();
    private List<Image> moneyImages = new List<Image>();
    private List<TMP_Text> moneyTexts = new List<TMP_Text>();
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/GroupBack/NoData")]
    public RectTransform NoData;

    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features/Viewport", true)]
    public RectTransform dataFeturesViewport;
    /// <summary>
    /// The same row object is bound twice, as a DataFeature and as a RectTransform, and its height
    /// is used to estimate how many rows fit.
    /// </summary>
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features/Viewport/Content/DataItem", true)]
    public DataFeature dataPrototype;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features/Viewport/Content/DataItem", true)]
    public RectTransform dataPrototypeRect;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features/Viewport/Content", true)]
    public RectTransform dataContent;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features/Viewport/Content", true)]
    public VerticalLayoutGroup dataContentGroup;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features/Scrollbar Horizontal")]
    public Scrollbar dataScroll;
    /// <summary>
    /// Same Content object as dataContentGroup; its spacing is used when the content height is
    /// computed.
    /// </summary>
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features/Viewport/Content", true)]
    public VerticalLayoutGroup dataContentLayout;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/Features")]
    public ScrollRect FeaturesScrollView;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/HeaderHolder/Header/Item", true)]
    protected Transform titleItemImagePrototype;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/HeaderHolder/Header", true)]
    protected RectTransform Header;
    [SceneBind("Panel/DataFeatures/DataFeaturesTable/HeaderHolder/NoData", true)]
    protected RectTransform HeaderNoData;
    [SceneBind("Panel/DataFeatures/Clear", true)]
    protected Button ClearStats;
    /// <summary>
    /// Header column pools; the images, tooltips and objects at one index belong to the same cloned
    /// column.
    /// </summary>
    private List<GameObject> TitleObjects = new List<GameObject>();
    private List<Image> TitleImages = new List<Image>();
    private List<TooltipHelper> TitleTooltips = new List<TooltipHelper>();
    /// <summary>
    /// Fixed columns placed after the observed base-category columns (and the loyalty column in
    /// upsale mode) in the header.
    /// </summary>
    private string[] CounterFeatureKeys = {"HEAD_FEATURE", "MAIN_FEATURE", "EXTRA_FEATURE" };
    /// <summary>
    /// -1 never equals a real count, so the first data-features redraw after enabling always lays
    /// out rows and header again.
    /// </summary>
    private int prevTotalCou = -1;
    private int totalCou = -1;
    [SceneBind("Panel/Header/Wiki", true)]
    protected WikiHelper wiki;
    LinearRegressionPrice lp;
    ModelHeatMap heatMap;
    private GameObject heatObj;

    /// <summary>
    /// Copies edited text into the model's name and clears PrevSaveValid; nothing happens when no
    /// building is bound.
    /// </summary>
    private void ModelNameChanged(string value)
    {
        if (lp != null)
        {
            lp.ModelName = value;
            lp.PrevSaveValid = false;
        }
    }
    /// <summary>
    /// Clears lp.Warning and redraws at once, so the not-relevant warning disappears without
    /// waiting for the next tick.
    /// </summary>
    private void DisableWarning()
    {
        if (lp != null)
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            lp.Warning = false;
            Redraw();
        }
    }

    public override void Init()
    {
        base.Init();
        SceneBindContainer.BindObjects(this, transform);

        exitBtn.onClick.AddListener(Disable);

        // tab buttons
        openTraining.onClick.AddListener( () => {
            Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
            dataFeaturesWindow.gameObject.SetActive(false);
            training.gameObject.SetActive(true);
            Controller.TryDisableInfos();
        });
        openDataFetures.onClick.AddListener( () => {
            Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
            dataFeaturesWindow.gameObject.SetActive(true);
            training.gameObject.SetActive(false);
            Controller.TryDisableInfos();
        });
        training.gameObject.SetActive(true);

        // Prototypes are hidden so that they never appear as rows themselves; visible rows are
        // clones made from them.
        dataPrototype.gameObject.SetActive(false);
        moneyPrototype.gameObject.SetActive(false);

        ModelIdField.onValueChanged.AddListener(ModelNameChanged);
        DisableWarningBtn.onClick.AddListener(DisableWarning);

        ClearStats.onClick.AddListener(() => {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            if (lp != null)
            {
                lp.DeleteShowDataFeatures();
            }
        });

        // Toggling pause also clears lp.Warning, so after a pause or resume the not-relevant
        // warning stays hidden until the building sets it again.
        PauseBtn.onClick.AddListener(() => {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            if (lp != null)
            {
                lp.Paused = !lp.Paused;
                lp.Warning = false;
                Unpause.gameObject.SetActive(lp.Paused);
                Pause.gameObject.SetActive(!lp.Paused);
                Paused.gameObject.SetActive(lp.Paused);
            }
        });
    }
    bool disableVerticalGroup = false;
    
    /// <summary>
    /// Binds a building and rebuilds everything tied to it, then redraws. CheckBetterModels runs
    /// only here, so the better-model banner reflects the state at the moment of binding and is not
    /// refreshed on ticks.
    /// </summary>
    public void SetData(LinearRegressionPrice lp)
    {
        this.lp = lp;
        CheckBetterModels();

        // The previous building's heat map object is destroyed so that maps do not pile up under
        // ModelStats when a different building is opened.
        if (heatObj != null)
            GameObject.DestroyImmediate(heatObj);
        
        MLCapacity.gameObject.SetActive(Model.CurrentData.TutorialDone);
        CapacityText.text =  Localization.TextResources.GetString("ML_CAPACITY") + ": " + lp.Data.MLCapacity;
        
        Unpause.gameObject.SetActive(lp.Paused);
        Pause.gameObject.SetActive(!lp.Paused);
        Paused.gameObject.SetActive(lp.Paused);

        InfoDataFeaturesLogReg.gameObject.SetActive(lp.IsUpsaleMl);
        InfoDataFeatures.gameObject.SetActive(!lp.IsUpsaleMl);

        // The heat map component type is looked up by name, as the data id plus "_Map". It is
        // added to the object returned for id plus "_STATS", and the cast requires that type to
        // derive from ModelHeatMap.
        System.Type mapTp = System.Type.GetType(lp.Data.Id + "_Map");
        heatObj = Logic.GetWindow(lp.Data.Id + "_STATS");
        heatMap = null;

        if (heatObj != null)
        {
            heatMap = (ModelHeatMap)heatObj.AddComponent(mapTp);
            if (heatMap != null)
            {
                heatMap.Init();
                heatMap.SetData(lp);
            }

            // Reparented under ModelStats with scale and position reset, so the map sits at the
            // slot's origin at the window's scale.
            heatObj.transform.SetParent(ModelStats);
            heatObj.transform.localScale = Vector3.one;
            heatObj.transform.localPosition = Vector3.zero;
        }

        wiki.Key = lp.Data.Id;

        titleText.text = Localization.TextResources.GetString(lp.Data.Id + "_NAME");
        Redraw();
    }
    /// <summary>
    /// Turns lp.log into a moving average over 20 entries and draws it as connected segments inside
    /// graph. With log.Count ≤ 20 there is one point; otherwise there are log.Count − 19 points,
    /// for example 25 entries give 6.
    /// </summary>
    void RedrawLossGraph()
    {
        graphTitle.text = Localization.TextResources.GetString(lp.Data.Id + "_GRAPH_TITLE");
        if (lp.log == null)
            return;

        sumInWindow.Clear();
        int windowSize = 20;
        int cou = 0;

        double sum = 0;

        // Seeds the first window. The divisor cou counts only entries above 0.01, while sum adds
        // every entry. Example: entries 0, 2, 4 give sum 6 and cou 2, so the mean is 3.
        for (int i = 0; i < Mathf.Min(windowSize, lp.log.Count); i++)
        {
            if (lp.log[i] > 0.01)
                cou++;
            sum += lp.log[i];
        }
        // If every entry is at most 0.01 and the sum is 0, the result is 0/0, which is NaN, and it
        // is replaced by 0.
        double mean = Mathf.Abs((float)sum) / cou;
        if (float.IsNaN((float)mean))
            mean = 0f;
        sumInWindow.Add(mean);

        // The lower bound is fixed at -0.1 to leave a band below the zero line. The upper bound
        // tracks the largest average and then gets 1 added as headroom.
        double min = - 0.1f;
        double max = mean;
        
        // Slides the window one entry at a time, removing entry i−20 and adding entry i, and
        // updates cou in the same way. The literal 20 must stay equal to windowSize.
        for (int i = windowSize; i < lp.log.Count; i++)
        {
            if (lp.log[i-20] > 0.01)
                cou--;
            sum -= lp.log[i-20];
            sum += lp.log[i];
            if (lp.log[i] > 0.01)
                cou++;

            mean = Mathf.Abs((float)sum) / cou;

            if (float.IsNaN((float)mean))
                mean = 0f;

            sumInWindow.Add(mean);
            // Takes the larger of the running max and the new mean.
            max = (double)np.max((NDArray)new double[] {max, mean});
        }
        max += 1f;

        // corners[0] serves as the bottom-left origin. Width per point is the world width divided
        // by the point count, and height per unit is the world height divided by (max − min).
        // Example: max 5 becomes 6, so the range is 6.1.
        Vector3[] corners = Helper.GetWorldCorners(graph);
        double width = corners[2].x - corners[1].x;
        width /= sumInWindow.Count;

        double height = corners[1].y - corners[0].y;
        height /= max - min;
        
        // Grows the segment pool with TreeConnection prefab instances until there is at least one
        // image per point.
        if (graphLoss.Count < sumInWindow.Count)
        {
            for (int i = graphLoss.Count; i < sumInWindow.Count; i++)
            {
                var t = GameObject.Instantiate<GameObject>(Logic.GetPrefab("UI/TreeConnection"));
                t.transform.SetParent(graph.transform);
                t.transform.localScale = Vector3.one;
                graphLoss.Add(t.GetComponent<Image>());
            }
        }

        if (float.IsNaN((float)height))
            height = 0f;

        // The zero line and its label sit |min| units above the bottom, that is height × 0.1 above
        // corners[0].y.
        zeroLine.transform.position = new Vector3(zeroLine.transform.position.x, corners[0].y + (float)height * Mathf.Abs((float)min), 0);
        zeroText.transform.position = new Vector3(zeroText.transform.position.x, corners[0].y + (float)height * Mathf.Abs((float)min), 0);

        // The axis label shows max, headroom included, rounded to two decimals.
        if (float.IsNaN((float)max))
            maxText.text = "???";
        else
            maxText.text = (Mathf.Round(((float)max)*100f)/100f).ToString();

        // Every pooled segment is shown first; the loop at the end hides the ones that are not
        // used.
        for (int i = 0; i < graphLoss.Count; i++)
        {
            graphLoss[i].gameObject.SetActive(true);
        }
        float scaleForTransform = 1f;
        {
            Transform t = graphLoss[0].transform.parent;
            while (t.parent != t.root)
            {
                scaleForTransform *= t.localScale.x;
                t = t.parent;
            }
        }
        // Segment i joins point i to point i+1. It is placed at their midpoint, sized to their
        // distance and rotated by atan2. Example: width 10, height 5, values 2 and 3 give
        // a=(0,10.5) and b=(10,15.5), so the length is about 11.18 and the angle about 26.6°.
        for (int i = 0; i < sumInWindow.Count-1; i++)
        {
            Image im = graphLoss[i];

            Vector3 a = new Vector3((float)width*i, (float)height*((float)sumInWindow[i] - (float)min), 0);
	        Vector3 b = new Vector3((float)width*i+ (float)width, (float)height*((float)sumInWindow[i + 1] - (float)min), 0);
	        Vector3 d = (a + b) * 0.5f;

	        float angle = Mathf.Atan2(b.y - a.y, b.x - a.x);
            // a and b are world offsets while sizeDelta is in local units, so the length is
            // divided by the root's x scale.
            float length = (a - b).magnitude / gameObject.transform.root.localScale.x;
            // A NaN midpoint collapses the segment to zero length at the graph origin instead of
            // placing it with invalid values.
            if (float.IsNaN(d.x) || float.IsNaN(d.y) || float.IsNaN(d.z))
            {
                d = new Vector3( 0, 0, 0);
                angle = 0;
                length = 0;
            }

            im.transform.position = d + corners[0];
            RectTransform rt = im.GetComponent<RectTransform>();
            Vector2 t = rt.sizeDelta;
            t.x = length;
            rt.sizeDelta = t;
            im.transform.rotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg);
        }

        // n points need n−1 segments, so hiding starts at index n−1; with a single point, every
        // segment is hidden.
        for (int i = sumInWindow.Count-1; i < graphLoss.Count; i++)
        {
            graphLoss[i].gameObject.SetActive(false);
        }
    }
    void RedrawTrainingWindow()
    {
        // disable warning if epoch is good
        if (lp != null)
        {
            // The two warnings are mutually exclusive. The convergence warning applies below
            // MinEpochToSwitch, and the not-relevant warning applies at or above it when
            // lp.Warning is set.
            ConvergenceWarning.gameObject.SetActive(lp.epoch < lp.MinEpochToSwitch);
            NotRelevantWarning.gameObject.SetActive((lp.epoch >= lp.MinEpochToSwitch && lp.Warning));

            modelId.text = Localization.TextResources.GetString("ML_MODEL_ID_" + lp.Data.Id);

            ModelIdField.text = lp.ModelName;

            totalData.text = Localization.TextResources.GetString("TOTAL_DATA") + " " + lp.totalData;
            epoch.text = Localization.TextResources.GetString("EPOCH") + " " + lp.epoch;

            // Must run before the error text, which reads the last value of sumInWindow refilled
            // here.
            RedrawLossGraph();
            // The error is shown only when a log exists, a full batch has been collected and the
            // epoch is past 1; the value is the latest moving average rounded to two decimals.
            if (lp.log != null)
                if (lp.totalData >= lp.batchSize && lp.epoch > 1)
                    error.text = Localization.TextResources.GetString("CURRENT_ERROR") + " " + (Mathf.Round(100f*(float)sumInWindow[sumInWindow.Count-1])/100f).ToString();
                else
                    error.text = Localization.TextResources.GetString("CURRENT_ERROR_NOT_TRAINED");
            else
                error.text = Localization.TextResources.GetString("CURRENT_ERROR_NOT_TRAINED");

            // The collecting panel is visible only before the first full batch; IsUpsaleMl picks
            // which of its two texts is shown.
            collectngBatch.gameObject.SetActive(lp.totalData < lp.batchSize);
            CollectngBatchText.gameObject.SetActive(!lp.IsUpsaleMl);
            CollectngBoutiqueBatchText.gameObject.SetActive(lp.IsUpsaleMl);

            // During collection the bar is the batch fill fraction, for example 30 of 100 gives
            // 0.3, while the counter text uses lp.curId. After that the bar is lp.Time divided by
            // Data.WorkTime.
            if (lp.totalData < lp.batchSize)
            {
                progress.value = (float)lp.totalData / lp.batchSize;
                progressText.text = Localization.TextResources.GetString("COLLECTING_FIRST_BATCH") + " " + lp.curId.ToString() + " / " + lp.batchSize.ToString();
            }
            else
            {
                progress.value = (float)lp.Time / lp.Data.WorkTime;
                progressText.text = Localization.TextResources.GetString("TRAINING");
            }

            // The heat map is hidden and not redrawn until at least one observed non-zero key
            // exists.
            if (heatMap != null) {
                heatMap.gameObject.SetActive(lp.ObservedNonZeroKeys.Count > 0);
                if (lp.ObservedNonZeroKeys.Count > 0)
                    heatMap.RedrawMap((lp.ObservedNonZeroKeys.Count));
            }
        }
    }

    /// <summary>
    /// Draws the header of feature icons above the rows and sets the target-column icon from
    /// IsUpsaleMl.
    /// </summary>
    void RedrawDatafeaturesTitle()
    {
        if (lp == null)
            return;
        // With an empty batch only the no-data header is shown, but the target icon is still set
        // so that it matches the mode.
        if (lp.CurrentBatch.Count == 0)
        {
            HeaderNoData.gameObject.SetActive(true);
            Header.gameObject.SetActive(false);
            if (lp.IsUpsaleMl)
            {
                targetIcon.sprite = Logic.GetItemSprite("LOGREG_CLASS", 0);
                targetTooltip.Key = "LOGREG_CLASS_NAME";
            }
            else
            {
                targetIcon.sprite = Logic.GetItemSprite("COIN", 0);
                targetTooltip.Key = "COIN_NAME";
            }
            return;
        }

        {
            Header.gameObject.SetActive(true);
            HeaderNoData.gameObject.SetActive(false);
            // The columns are rebuilt when the pool size disagrees with totalCou or when the count
            // changed since the last redraw. The pool is grown to totalCou, all columns are
            // hidden, and the first totalCou are shown again.
            if (TitleTooltips.Count != totalCou || prevTotalCou != totalCou)
            {
                titleItemImagePrototype.gameObject.SetActive(true);
                for (int i = TitleImages.Count; i < totalCou; i++)
                {
                    var t = UnityUtils.CloneUIElement(titleItemImagePrototype.gameObject);
                    TitleImages.Add(t.GetComponentInChildren<Image>());
                    TitleTooltips.Add(t.GetComponentInChildren<TooltipHelper>());
                    TitleObjects.Add(t);
                }
                titleItemImagePrototype.gameObject.SetActive(false);
                foreach (var t in TitleObjects)
                {
                    t.gameObject.SetActive(false);
                }
                for (int i = 0; i < totalCou; i++)
                    TitleObjects[i].gameObject.SetActive(true);
                titleItemImagePrototype.gameObject.SetActive(false);
                // The header width is set equal to the row content width so that columns line up
                // with row cells.
                Header.sizeDelta = new Vector2(dataContent.sizeDelta.x, Header.sizeDelta.y);
            }
            if (lp.IsUpsaleMl)
            {
                targetIcon.sprite = Logic.GetItemSprite("LOGREG_CLASS", 0);
                targetTooltip.Key = "LOGREG_CLASS_NAME";
            }
            else
            {
                targetIcon.sprite = Logic.GetItemSprite("COIN", 0);
                targetTooltip.Key = "COIN_NAME";
            }

            // Icons are filled only when the column count changes, in this order: observed base
            // categories, loyalty (upsale only), the three fixed features, then observed items
            // (non-upsale only). One index ind runs across all groups.
            if (prevTotalCou != totalCou)
            {
                int ind = 0;
                foreach (BaseCatData baseType in StaticData.BaseCatTypes)
                {
                    if (!lp.ObservedNonZeroKeys.Contains(baseType.Id))
                        continue;
                    TitleImages[ind].sprite = Logic.GetItemSprite(baseType.Id + "_DEFAULT", 0);
                    TitleTooltips[ind].Key = baseType.Id + "_NAME";
                    ind++;
                }
                if (lp.IsUpsaleMl)
                {
                    TitleImages[ind].sprite = Logic.GetItemSprite("LOYALTY", 0);
                    TitleTooltips[ind].Key = "LOYALTY";
                    ind++;
                }
                foreach (string counterFeature in CounterFeatureKeys)
                {
                    TitleImages[ind].sprite = Logic.GetItemSprite(counterFeature, 0);
                    TitleTooltips[ind].Key = counterFeature;
                    ind++;
                }
                if (!lp.IsUpsaleMl)
                {
                    foreach (ItemData itemType in StaticData.Items)
                    {
                        if (lp.ObservedNonZeroKeys.Contains(itemType.Id))
                        {
                            TitleImages[ind].sprite = Logic.GetItemSprite(itemType.Id, 0);
                            TitleTooltips[ind].Key = itemType.Id + "_NAME";
                            ind++;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shows the newest batch entries, at most as many as fit in the viewport, each with a target
    /// cell colored by its result.
    /// </summary>
    void RedrawDataFeaturesList()
    {
        if (lp != null)
        {
            // Row capacity is the viewport height divided by the row height, rounded up, minus
            // one. Example: 400/50 gives 7, and 420/50 = 8.4 rounds up to 9, giving 8.
            int maxVisableItems = Mathf.CeilToInt(dataFeturesViewport.rect.height / dataPrototypeRect.sizeDelta.y) - 1;

            // The pools grow only up to min(batch size, capacity); existing rows are reused on
            // later ticks.
            for (int i = dataFeatures.Count; i < Mathf.Min(lp.CurrentBatch.Count, maxVisableItems); i++)
            {
                DataFeature t = UnityUtils.CloneUIElement(dataPrototype.gameObject).GetComponent<DataFeature>();
                t.Init();
                dataFeatures.Add(t);
            }

            for (int i = moneyFeatures.Count; i < Mathf.Min(lp.CurrentBatch.Count, maxVisableItems); i++)
            {
                var t = UnityUtils.CloneUIElement(moneyPrototype.gameObject);
                moneyFeatures.Add(t);
                moneyImages.Add(t.GetComponentInChildren<Image>());
                moneyTexts.Add(t.GetComponentInChildren<TMP_Text>());
            }
            moneyPrototype.gameObject.SetActive(false);

            // When the column count changed, every row is hidden first; the fill loop below shows
            // again only the rows it writes.
            if (prevTotalCou != totalCou)
            {
                foreach (var t in moneyFeatures)
                {
                    t.gameObject.SetActive(false);
                }
                foreach (var t in dataFeatures)
                {
                    t.gameObject.SetActive(false);
                }
            }

            int dataFeatureInd = 0;
            // Walks the batch from its last entry backwards, so row 0 holds the newest entry and
            // at most maxVisableItems rows are filled.
            for (int i = lp.CurrentBatch.Count-1; i >= Mathf.Max(0, lp.CurrentBatch.Count-maxVisableItems); i--)
            {
                DataFeature t = dataFeatures[dataFeatureInd];
                t.SetData(lp.CurrentBatch[i], lp, totalCou, dataFeatureInd);
                t.gameObject.SetActive(true);

                moneyFeatures[dataFeatureInd].gameObject.SetActive(true);
                // Even and odd rows alternate between two background colors.
                moneyImages[dataFeatureInd].color = dataFeatureInd % 2 == 0? Logic.GetUIColorAsNormalizaedFloat("DEFAULT_DARK_BACKGROUND") : Logic.GetUIColorAsNormalizaedFloat("LIGHT_DARK_BACKGROUND");
                // Both modes display the TARGET value. The non-upsale mode picks the marker color
                // from the RESULT entry, the upsale mode from TARGET itself, with "0" getting
                // WRONG_MARKER_COLOR.
                if (!lp.IsUpsaleMl)
                    moneyTexts[dataFeatureInd].text = lp.CurrentBatch[i].RawData["RESULT"].Second == "0"? 
                        Logic.ColorTransform("WRONG_MARKER_COLOR", lp.CurrentBatch[i].RawData["TARGET"].Second) : 
                        Logic.ColorTransform("HIGHLIGHT", lp.CurrentBatch[i].RawData["TARGET"].Second);
                else
                    moneyTexts[dataFeatureInd].text = lp.CurrentBatch[i].RawData["TARGET"].Second == "0"? 
                        Logic.ColorTransform("WRONG_MARKER_COLOR", lp.CurrentBatch[i].RawData["TARGET"].Second) :
                        Logic.ColorTransform("HIGHLIGHT", lp.CurrentBatch[i].RawData["TARGET"].Second);
                dataFeatureInd++;
            }
            // Content height is (row height + spacing) × filled rows, recomputed only when the
            // column count changes.
            if (prevTotalCou != totalCou)
            {
                if (dataFeatureInd > 0)
                    dataContent.sizeDelta = new Vector2(dataFeatures[0].thisTr.sizeDelta.x, (dataFeatures[0].thisTr.sizeDelta.y+dataContentLayout.spacing) * dataFeatureInd);
            }
        }
    }

    /// <summary>
    /// prevTotalCou is updated only after both list and title have run, because both compare it
    /// with totalCou; updating it earlier would skip their relayout.
    /// </summary>
    void RedrawDataFeaturesWindow()
    {
        totalCou = 0;
        if (lp != null)
        {
            totalCou = lp.ObservedNonZeroKeys.Count;
            NoData.gameObject.SetActive(lp.CurrentBatch.Count == 0 || totalCou == 0);
        }
        else
        {
            NoData.gameObject.SetActive(true);
        }

        RedrawDataFeaturesList();
        RedrawDatafeaturesTitle();
        prevTotalCou = totalCou;
    }
    /// <summary>
    /// Runs on each simulation tick while subscribed. It does nothing when the window is not
    /// enabled, and the pause button appears only after the first epoch.
    /// </summary>
    protected override void Redraw()
    {
        if (!isEnabled)
            return;
        if (lp != null)
            PauseBtn.gameObject.SetActive(lp.epoch > 0);
        if (training.gameObject.activeSelf)
            RedrawTrainingWindow();
        if (dataFeaturesWindow.gameObject.activeSelf)
            RedrawDataFeaturesWindow();
    }

    /// <summary>
    /// SetData receives the selected building cast with as, so any other building type arrives as
    /// null. Tabs are reset to training after binding, and prevTotalCou is reset afterwards so that
    /// the data tab lays out again on its next redraw.
    /// </summary>
    protected override void OnACEnabled() {
        System.GC.Collect();
        Controller.Tooltip.Disable();
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("PRICE_PREDICTION");
        
        gameObject.SetActive(true);

        SetData(Model.SelectedBuilding as LinearRegressionPrice);

        dataFeaturesWindow.gameObject.SetActive(false);
        training.gameObject.SetActive(true);

        // Paired with RemoveListener in OnACDisabled, so each open and close subscribes Redraw
        // once.
        Model.OnSimulationTick.AddListener(Redraw);
        prevTotalCou = -1;
    }

    /// <summary>
    /// Shows the better-model banner when another trained model in the same cluster has a lower
    /// scaled error and a higher Tier than this one.
    /// </summary>
    void CheckBetterModels()
    {
        if (lp == null)
            return;
        HasBetterModel.gameObject.SetActive(false);
        if (lp.TrainingStarted() && lp.epoch > 1 && lp.log != null && lp.log.Count > 0)
        {
            bool hasBetter = false;
            double thisModelError = 0;
            // This model's error is the sum of its last ten log entries scaled by (1 − margin).
            // Example: a sum of 20 with margin 0.1 gives 18.
            for (int i = Mathf.Max(0, lp.log.Count-10); i < lp.log.Count; i++)
            {
                thisModelError += lp.log[i];
            }
            thisModelError *= 1f - StaticData.Settings.SimilarModelHaveLessErrorMarginEvent;

            MLModel betterModel = null;
            MLModel marketModel = null;
            foreach (string model in Model.MLIds)
            {
                foreach (var building in Model.CurrentData.BuildingsDict[model])
                {
                    if (lp.ClusterId == building.ClusterId)
                    {
                        betterModel = building as MLModel;

                        // Candidates must differ by ModelId, have started training, be past
                        // MinEpochToSwitch, carry no warning and have a positive last log entry.
                        if (betterModel.ModelId != lp.ModelId && betterModel.TrainingStarted() && betterModel.epoch > betterModel.MinEpochToSwitch && !betterModel.Warning && betterModel.log.LastItem() > 0)
                        {
                            // The candidate's error starts at its last entry and then adds its
                            // last ten entries, so the last entry counts twice. Example: last 1
                            // and a ten-entry sum of 12 give 13, scaled to 11.7.
                            double logError = betterModel.log.LastItem();
                            for (int i = Mathf.Max(0, betterModel.log.Count-10); i < betterModel.log.Count; i++)
                            {
                                logError += betterModel.log[i];
                            }
                            logError *= 1f - StaticData.Settings.SimilarModelHaveLessErrorMarginEvent;
                            // On a strictly lower error the threshold drops to that value, so
                            // later candidates must beat it and the lowest-error candidate is
                            // kept; in the example, 18 > 11.7, so that model wins.
                            if (thisModelError > logError)
                            {
                                thisModelError = logError;
                                hasBetter = true;
                                marketModel = betterModel;
                            }
                        }
                    }
                }
            }
            if (hasBetter)
            {
                // A better model with a Tier at or below this one's keeps the banner hidden.
                if (marketModel.Tier <= lp.Tier)
                {
                    HasBetterModel.gameObject.SetActive(false);
                    return;
                }
                HasBetterModel.gameObject.SetActive(true);
            }
        }
    }

    protected override void OnACDisabled() {
        Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
        Model.WindowOpened = false;
        gameObject.SetActive(false);

        Model.OnSimulationTick.RemoveListener(Redraw);
    }

    /// <summary>
    /// Runs every frame. It flags the input field as selected while the name is being edited, and
    /// it recenters the rows and the header.
    /// </summary>
    private void Update()
    {
        if (gameObject.activeSelf)
        {
            if (Model == null)
                return;
            if (ModelIdField.isFocused)
                Model.InputFieldSelected = 2;
            if (Header.gameObject.activeInHierarchy)
            {
                // Rows narrower than the viewport are centered under the scroll view with a
                // top-center pivot and scrolling turned off. Wider rows use a top-left pivot with
                // scrolling on.
                if (dataContent.rect.width < dataFeturesViewport.rect.width)
                {
                    dataScroll.gameObject.SetActive(false);
                    FeaturesScrollView.enabled = false;

                    dataContent.transform.position = new Vector3(FeaturesScrollView.transform.position.x, dataContent.transform.position.y, 0f);
                    dataContent.pivot = new Vector2(0.5f, 1f);
                    Header.pivot = new Vector2(0.5f, 1f);

                }
                else
                {
                    dataScroll.gameObject.SetActive(true);
                    Header.pivot = new Vector2(0f, 1f);
                    dataContent.pivot = new Vector2(0f, 1f);
                    FeaturesScrollView.enabled = true;
                }
                // The header's x follows the content's x each frame, so header icons stay above
                // their columns while scrolling.
                float x = dataContent.transform.position.x;
                Header.transform.position = new Vector3(x, Header.transform.position.y, 0f);
            }
        }
    }
}
