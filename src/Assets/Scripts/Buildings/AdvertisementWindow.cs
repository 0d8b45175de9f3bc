/*
 * Drives the settings window for an advertising building: on enable it takes
 * `Model.SelectedBuilding` as a `CatAdvOrigin` and rebuilds everything from that object.
 * `RemakeButtons` builds the toggle buttons that edit `CatRequests`, and `Redraw` refills the
 * statistics table, progress bar, history rows and warning text. `Redraw` runs on each
 * `Model.OnSimulationTick`, and `RemakeButtons` runs when the observed cats change. `Update` calls
 * `RedrawCat` every frame, so a cat sprite glides between ticks from a start point to the banner
 * and then to either `Kotovod` or the exit. The money input field and the slider both write
 * `MoneyPerCat` and mirror each other, and the banner sprite depends on that amount and on the
 * current animation phase.
 */
using Localization;
using NumSharp;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AdvertisementWindow : ActiveComponent
{
    /// <summary>
    /// Template cloned once per selectable button. It is switched on only while cloning, and its
    /// width sets the scrollable content width.
    /// </summary>
    [SceneBind("Panel/CatSelected/Cats/Viewport/Content/CatPrototype")] public RectTransform CatPrototype;
    [SceneBind("Panel/EmptyTable")] public RectTransform EmptyTable;
    [SceneBind("Panel/CatSelected/Cats/Viewport")] public RectTransform Viewport;
    [SceneBind("Panel/CatSelected/Cats/Viewport/Content")] public RectTransform Content;
    /// <summary>
    /// Same scene path as `Content`, bound a second time to reach its layout group.
    /// </summary>
    [SceneBind("Panel/CatSelected/Cats/Viewport/Content")] public HorizontalLayoutGroup ContentGroup;
    [SceneBind("Panel/CatSelected/CatsAudience")] public RectTransform CatsAudience;
    [SceneBind("Panel/CatSelected/ItemsAdvertised")] public RectTransform ItemsAdvertised;
    [SceneBind("Panel/Header/TitleText")] public TMP_Text TitleText;
    [SceneBind("Panel/Header/Wiki")] public WikiHelper Wiki;

    [SceneBind("Panel/Max")] public Button Max;
    [SceneBind("Panel/Value")] public TMP_Text Value;
    [SceneBind("Panel/CurrentCats")] public TMP_Text CurrentCats;

    [SceneBind("Panel/Background")] public TMP_Text Background;
    [SceneBind("Panel/Frame")] public TMP_Text Frame;
    [SceneBind("Panel/Mains")] public TMP_Text Mains;
    [SceneBind("Panel/Extra")] public TMP_Text Extra;

    [SceneBind("Panel/MinusBackground")] public Button MinusBackground;
    [SceneBind("Panel/MinusFrame")] public Button MinusFrame;
    [SceneBind("Panel/MinusMain")] public Button MinusMain;
    [SceneBind("Panel/MinusExtra")] public Button MinusExtra;

    [SceneBind("Panel/PlusBackground")] public Button PlusBackground;
    [SceneBind("Panel/PlusFrame")] public Button PlusFrame;
    [SceneBind("Panel/PlusMain")] public Button PlusMain;
    [SceneBind("Panel/PlusExtra")] public Button PlusExtra;
    [SceneBind("Panel/Regenrate")] public Toggle Regenrate;

    [SceneBind("Panel/AdvertisementCost/SliderMoney")] public Slider SliderMoney;
    [SceneBind("Panel/PlusMoney")] public Button PlusMoney;
    [SceneBind("Panel/MinusMoney")] public Button MinusMoney;
    [SceneBind("Exit")] public Button Exit;

    [SceneBind("Panel/AdvertisementCost/MoneyField")] public TMP_InputField MoneyPerCat;
    [SceneBind("Panel/AdvertisementProcess/WarningText")] public TMP_Text WarningText;
    [SceneBind("Panel/AdvertisementProcess/AdvertisementPauseBtn")] public Button PauseBtn;
    [SceneBind("Panel/AdvertisementProcess/AdvertisementPauseBtn/Continue")] public Image PauseBtnContinue;
    [SceneBind("Panel/AdvertisementProcess/AdvertisementPauseBtn/Pause")] public Image PauseBtnPause;
    [SceneBind("Panel/AdvertisementProcess/Paused")] public RectTransform Paused;
    [SceneBind("Panel/AdvertisementProcess/AdvertisementProgress/Progress")] public Slider Progress;
    [SceneBind("Panel/AdvertisementProcess/AdvertisementProgress/Progress/Fill Area/CounterText")] public TMP_Text CounterText;
    [SceneBind("Panel/AdvertisementProcess/AdvertisementProgress/CatGate/Image")] public Image CatImg;


    /// <summary>
    /// `StartCatPosition`, `Banner`, `Kotovod` and `CatExit` are the waypoints for both the cat
    /// animation and the drawn connector lines.
    /// </summary>
    [SceneBind("Panel/AdvertisementBanner/StartCatPosition")] public Image StartCatPosition;
    [SceneBind("Panel/AdvertisementBanner/Cat")] public Image Cat;
    [SceneBind("Panel/AdvertisementBanner/Cat/NotInterested")] public Image NotInterested;
    [SceneBind("Panel/AdvertisementBanner/Cat/Happy")] public Image Happy;
    [SceneBind("Panel/AdvertisementBanner/Cat/NotFancyAdv")] public Image NotFancyAdv;
    [SceneBind("Panel/AdvertisementBanner/Banner")] public Image Banner;
    [SceneBind("Panel/AdvertisementBanner/Kotovod")] public Image Kotovod;
    [SceneBind("Panel/AdvertisementBanner/Exit")] public Image CatExit;
    [SceneBind("Panel/AdvertisementBanner")] public RectTransform AdvertisementBanner;

    [SceneBind("Panel/SalesDataTable/Data")] public RectTransform DataContainer;
    [SceneBind("Panel/SalesDataTable/Clear")] public Button Clear;
    [SceneBind("Panel/SalesDataTable/Data/DataPrototype")] public RectTransform DataPrototype;


    [SceneBind("Panel/Table/CatStatPrototype")] public RectTransform CatStatPrototype;

    /// <summary>
    /// The two placeholders supply the banner's position and size, chosen by `IsCatTargetAdv` in
    /// `OnACEnabled`.
    /// </summary>
    [SceneBind("Panel/PlaceAdvGate")] public RectTransform PlaceholderAdvGate;
    [SceneBind("Panel/PlaceTargetAdvGate")] public RectTransform PlaceholderTargetAdvGate;
    /// <summary>
    /// Assigned with `as` on enable, so it is null when the selected building is not a
    /// `CatAdvOrigin`. Most methods return early in that case.
    /// </summary>
    private CatAdvOrigin currentOrigin;

    /// <summary>
    /// Rows of the per-cat statistics table. They are destroyed and recreated on every `Redraw`.
    /// </summary>
    private List<GameObject> CatStats = new List<GameObject>();

    private List<Button> cats = new List<Button>();
    private List<Button> items = new List<Button>();

    /// <summary>
    /// Parses typed text and clamps it to 0..10; for example "15" becomes 10 and "-3" becomes 0.
    /// Unparsable text leaves `MoneyPerCat` untouched, but the banner sprite is still refreshed.
    /// </summary>
    void MoneyPerCatChanged(string newString)
    {
        int num = -1;
        if (Int32.TryParse(newString, out num))
        {
            num = Mathf.Min(10, num);
            if (num < 0)
            {
                num = 0;
            }
            currentOrigin.MoneyPerCat = num;

            // Setting the slider raises `MoneySldierChanged`. This check and the text comparison
            // in that handler stop the two controls from rewriting each other once they agree.
            if (num != this.SliderMoney.value)
            {
                this.SliderMoney.value = num;
            }
            this.MoneyPerCat.text = num.ToString();

        }
        UpateRobotSprite();
    }

    /// <summary>
    /// Rounds the slider to a whole amount and writes it only when the field shows something else.
    /// That keeps a value just typed into the field from being echoed back.
    /// </summary>
    void MoneySldierChanged(float value)
    {
        string s = Mathf.RoundToInt(value).ToString();
        if (this.MoneyPerCat.text != s)
        {
            currentOrigin.MoneyPerCat = Mathf.RoundToInt(value);
            this.MoneyPerCat.text = s;
        }
        UpateRobotSprite();

    }


    /// <summary>
    /// Flips the building's pause flag and swaps the continue and pause icons and the paused
    /// overlay to match it.
    /// </summary>
    void PauseClick()
    {
        Sound.Play("DEFAULT_SOUND");

        currentOrigin.Paused = !currentOrigin.Paused;
        this.PauseBtnContinue.enabled = currentOrigin.Paused;
        this.PauseBtnPause.enabled = !currentOrigin.Paused;
        this.Paused.gameObject.SetActive(currentOrigin.Paused);

    }

    protected override void OnInit()
    {
        // Fields must be bound before any listener below touches them.
        SceneBindContainer.BindObjects(this, this.transform);

        this.PauseBtn.onClick.AddListener(PauseClick);

        this.Exit.onClick.AddListener(delegate ()
        {
            Sound.Play("DEFAULT_SOUND");
            Disable();

        });

        this.MoneyPerCat.onValueChanged.AddListener(MoneyPerCatChanged);
        this.SliderMoney.onValueChanged.AddListener(MoneySldierChanged);

        // Starts the slider at zero; `Redraw` later replaces this with the building's stored
        // amount.
        this.SliderMoney.value = 0;

        // Hides the history row template so it never shows as a data row; `Redraw` clones it.
        DataPrototype.gameObject.SetActive(false);

        Model.OnObservedCatsChanged.AddListener(RemakeButtons);
        Model.OnSimulationTick.AddListener(Redraw);

        RedrawLines();

        // Clearing empties all three statistic collections together and redraws at once, so the
        // table and history show empty.
        Clear.onClick.AddListener(() => {
            Sound.Play("DEFAULT_SOUND");
            if (currentOrigin != null)
            {
                currentOrigin.IsSummonedStats.Clear();
                currentOrigin.IsInterestedStats.Clear();
                currentOrigin.CatAdvDatas.Clear();
                Redraw();
            }
        });
    }

    /// <summary>
    /// Lines are positioned from world positions at draw time, so they are destroyed and redrawn
    /// after the banner moves in `OnACEnabled`.
    /// </summary>
    private void RedrawLines()
    {
        foreach (var item in lines)
        {
            GameObject.DestroyImmediate(item.gameObject);
        }

        lines.Clear();
        DrawLine(StartCatPosition.gameObject, Banner.gameObject);
        DrawLine(Banner.gameObject, CatExit.gameObject);
        DrawLine(Banner.gameObject, Kotovod.gameObject);

    }
    /// <summary>
    /// Stretches a line prefab between two objects. It is centred at their midpoint, sized to their
    /// distance and rotated to their angle. Example: a=(0,0), b=(3,4) with root scale 1 gives
    /// length 5, centre (1.5,2) and about 53.13°.
    /// </summary>
    private void DrawLine(GameObject obj1, GameObject obj2)
    {
        var a = obj1.transform.position;
        var b = obj2.transform.position;
        a.z = 0;
        b.z = 0;

        var obj = GameObject.Instantiate(Logic.GetPrefab("UI/StatLine"));
        obj.GetComponent<Image>().color = Logic.GetUIColor("ADV_GATE_PATH").AsNormalizedFloat();
        // Parented beside `obj1`, and placed first in the sibling list so the line renders behind
        // the waypoint images.
        obj.transform.SetParent(obj1.transform.parent);
        obj.transform.SetAsFirstSibling();
        obj.transform.localScale = Vector3.one;
        obj.transform.position = (a + b) * 0.5f;
        var rt = obj.GetComponent<RectTransform>();
        var sizeDelta_ = rt.sizeDelta;
        // World distance is divided by the root's x scale to turn it into local size units.
        sizeDelta_.x = (a - b).magnitude / this.gameObject.transform.root.localScale.x;
        rt.sizeDelta = sizeDelta_;
        obj.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2((b.y - a.y), (b.x - a.x)) * Mathf.Rad2Deg);
        lines.Add(obj);
    }

    protected override void OnACEnabled()
    {

        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("ADVERTISEMENT");

        // Activation must come before `RemakeButtons` and `Redraw`, because both return early
        // while the object is inactive.
        this.gameObject.SetActive(true);
        currentOrigin = Model.SelectedBuilding as CatAdvOrigin;

        RemakeButtons();
        Redraw();
        MoneyPerCat.text = currentOrigin.MoneyPerCat.ToString();
        // Resetting to -1 lets the first animation frame take any time, without the clamp against
        // the previous frame's time.
        prevProgressValue = -1;
        prevTime = -1;

        PlaceholderAdvGate.gameObject.SetActive(!currentOrigin.IsCatTargetAdv);
        PlaceholderTargetAdvGate.gameObject.SetActive(currentOrigin.IsCatTargetAdv);
        if (currentOrigin.IsCatTargetAdv)
        {
            AdvertisementBanner.transform.position = PlaceholderTargetAdvGate.transform.position;
            AdvertisementBanner.sizeDelta = PlaceholderTargetAdvGate.sizeDelta;
        }
        else
        {
            AdvertisementBanner.transform.position = PlaceholderAdvGate.transform.position;
            AdvertisementBanner.sizeDelta = PlaceholderAdvGate.sizeDelta;

        }

        RedrawLines();
    }

    protected override void OnACDisabled()
    {
        Model.WindowOpened = false;
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the selection buttons. Target mode makes one per key of
    /// `ObservedCatsAndRequestsByTier`; otherwise it makes one per distinct unlocked entry that
    /// `Logic.IsItem` accepts.
    /// </summary>
    private void RemakeButtons()
    {
        if (currentOrigin == null)
        {
            return;
        }
        // The observed-cats event can fire while the window is hidden; rebuilding is skipped then
        // and done on the next enable.
        if (!this.gameObject.activeSelf)
        {
            return;
        }
        // Clones copy the template's active state, so it is switched on here and hidden again
        // after cloning.
        CatPrototype.gameObject.SetActive(true);

        foreach (var item in cats)
        {
            GameObject.DestroyImmediate(item.gameObject);

        }
        cats.Clear();
        this.CatImg.sprite = Logic.GetBuildingIcon(currentOrigin.Data.Id);



        int count = 0;
        if (currentOrigin.IsCatTargetAdv)
        {
            // Keys are copied into a list, which also gives the count used for the content width.
            var keys = new List<string>(Model.CurrentData.ObservedCatsAndRequestsByTier.Keys);
            count = keys.Count;
            foreach (var item in keys)
            {
                var but = UnityUtils.CloneUIElement(this.CatPrototype.gameObject).GetComponent<Button>();
                cats.Add(but);
                string catKey = item;
                but.onClick.AddListener(delegate ()
                {
                    this.AddOrDeleteRequest(catKey);
                });
                but.GetComponent<TooltipHelper>().Key = item + "_NAME";
                // The `Active` child marks entries already in `CatRequests`.
                but.gameObject.transform.Find("Active").gameObject.SetActive(currentOrigin.CatRequests.Contains(item));
                but.gameObject.transform.Find("CatImg").GetComponent<Image>().sprite = Logic.GetItemSprite(item + "_DEFAULT");

            }
        }
        else
        {
            // This local list shadows the `items` field; it removes duplicates from
            // `UnlockedItems` so each item gets one button.
            var items = new List<string>();
            foreach (var item in Model.CurrentData.UnlockedItems)
            {
                if (!items.Contains(item) && Logic.IsItem(item))
                {
                    items.Add(item);
                    count++;
                }
            }

            foreach (var item in items)
            {
                var but = UnityUtils.CloneUIElement(this.CatPrototype.gameObject).GetComponent<Button>();
                cats.Add(but);

                string catKey = item;
                but.onClick.AddListener(delegate ()
                {
                    this.AddOrDeleteRequest(catKey);
                });
                but.GetComponent<TooltipHelper>().Key = item + "_NAME";
                but.gameObject.transform.Find("Active").gameObject.SetActive(currentOrigin.CatRequests.Contains(item));

                but.gameObject.transform.Find("CatImg").GetComponent<Image>().sprite = Logic.GetItemSprite(item);
            }

        }



        // Content is at least as wide as the viewport. Example: 6 buttons of width 80 give 480
        // against a 400 viewport, so it scrolls; 3 buttons keep it at 400.
        this.Content.sizeDelta = new Vector2(Mathf.Max(Viewport.rect.width, count * CatPrototype.sizeDelta.x), this.Content.sizeDelta.y);

        CatPrototype.gameObject.SetActive(false);
    }

    /// <summary>
    /// Chooses the banner robot's state from the craft timer and then repositions the cat. It is
    /// called every frame from `Update` and after each `Redraw`.
    /// </summary>
    private void RedrawCat()
    {
        if (currentOrigin == null)
        {
            return;
        }
        if (currentOrigin.CurrentItemInCraft == null)
        {
            this.Cat.gameObject.SetActive(false);

            return;
        }
        this.Cat.gameObject.SetActive(true);

        Cat.sprite = Logic.GenerateCatSprite(currentOrigin.CurrentItemInCraft, true);

        // Integer division sets the phase bounds. With duration 12 they are 3 and 9; with 10 they
        // are 2 and 6, not 7.5. Outside the bounds the robot is `LOOKING`; inside, it is
        // `IGNORING` or `BANNER`.
        int duration = currentOrigin.Data.WorkTime + currentOrigin.BonusWorkTime;
        if (currentOrigin.Time < duration / 4)
        {
            currentRobotState = "LOOKING";


        }
        else if (currentOrigin.Time > duration / 4 * 3)
        {
            currentRobotState = "LOOKING";
        }
        else
        {
            if (currentOrigin.IgnoreIfNotInterested)
            {
                currentRobotState = "IGNORING";
            }
            else
            {
                currentRobotState = "BANNER";
            }
        }

        UpdateCatPosition();
        UpateRobotSprite();

    }

    /// <summary>
    /// Interpolates the cat along its path from a normalized 0..1 cycle time.
    /// </summary>
    private void UpdateCatPosition()
    {
        if (currentOrigin == null)
        {
            return;
        }
        if (currentOrigin.CurrentItemInCraft == null)
        {
            this.Cat.gameObject.SetActive(false);

            return;
        }
        this.Cat.gameObject.SetActive(true);

        float duration = currentOrigin.Data.WorkTime + currentOrigin.BonusWorkTime;

        // Adds the fraction of the current tick already elapsed, capped at one tick, to the last
        // ticked progress. Example: duration 12, progress 0.25, time scale 1 and 0.5s since the
        // tick start give 0.25 + 0.5/12 ≈ 0.29.
        float time = Progress.value + Mathf.Min(Time.time - Model.TickVisualisationStartTime, Model.SimulationTimeScale) / Model.SimulationTimeScale / duration;
        // While progress has not fallen, time may not go backwards, so the cat never jumps back
        // between frames. A fall in progress marks a new cycle and allows the reset.
        if (Progress.value >= prevProgressValue)
        {
            time = Mathf.Max(time, prevTime);
        }
        prevProgressValue = Progress.value;
        prevTime = time;

        var catPosition = Vector3.zero;

        // First half of the cycle: straight-line movement from the start point to the banner, at
        // full distance when time reaches 0.5.
        if (time <= 0.5f)
        {
            Happy.gameObject.SetActive(false);
            NotInterested.gameObject.SetActive(false);
            NotFancyAdv.gameObject.SetActive(false);

            catPosition = Banner.transform.position - StartCatPosition.transform.position;
            catPosition *= time / 0.5f;
            this.Cat.transform.position = StartCatPosition.transform.position + catPosition;
        }
        else
        {
            // Second half: a matching cat with `EnoughMoneyRandom` walks to `Kotovod` looking
            // happy. A matching cat without it, or a non-matching cat, walks to the exit with its
            // own icon.
            if (currentOrigin.IsCorrectCat(currentOrigin.CurrentItemInCraft))
            {
                if (currentOrigin.EnoughMoneyRandom)
                {
                    Happy.gameObject.SetActive(true);
                    NotInterested.gameObject.SetActive(false);
                    NotFancyAdv.gameObject.SetActive(false);
                    catPosition = Kotovod.transform.position - Banner.transform.position;
                }
                else
                {
                    Happy.gameObject.SetActive(false);
                    NotInterested.gameObject.SetActive(false);
                    NotFancyAdv.gameObject.SetActive(true);
                    catPosition = CatExit.transform.position - Banner.transform.position;
                }
            }
            else
            {
                Happy.gameObject.SetActive(false);
                NotInterested.gameObject.SetActive(true);
                NotFancyAdv.gameObject.SetActive(false);
                catPosition = CatExit.transform.position - Banner.transform.position;
            }
            catPosition *= (time - .5f) / .5f;
            this.Cat.transform.position = Banner.transform.position + catPosition;
        }




    }

    /// <summary>
    /// Rebuilds the statistics table and refreshes the header, pause state, progress, money slider,
    /// history rows and warning from `currentOrigin`.
    /// </summary>
    protected override void Redraw()
    {
        if (currentOrigin == null)
        {
            return;
        }
        if (!this.gameObject.activeSelf)
        {
            return;
        }
        CatStatPrototype.gameObject.SetActive(true);

        foreach (var item in CatStats)
        {
            GameObject.DestroyImmediate(item.gameObject);
        }
        CatStats.Clear();

        // The empty-table notice keys off `IsInterestedStats` alone, since the rows below are made
        // only from its keys.
        EmptyTable.gameObject.SetActive(currentOrigin.IsInterestedStats.Count == 0);


        foreach (KeyValuePair<string, List<float>> item in currentOrigin.IsInterestedStats)
        {
            var but = UnityUtils.CloneUIElement(this.CatStatPrototype.gameObject).gameObject;
            CatStats.Add(but);

            var iconT = but.transform.Find("Icon");

            iconT.GetComponent<Image>().sprite = Logic.GetItemSprite(item.Key + "_DEFAULT");

            iconT.GetComponent<TooltipHelper>().Key = item.Key + "_NAME";



            // Each list holds per-visit samples, and the mean gives the rate. Example: interested
            // [1,0,1,1] gives 75%, summoned [1,0] gives 50%, and efficiency 0.75×0.5 shows as 38%.
            var arr = np.array<float>(item.Value);
            arr = np.mean(arr);
            float chance = arr.ToArray<float>()[0];
            float efficiency = chance;

            but.transform.Find("PercentageInterested").GetComponent<TMP_Text>().text = Mathf.RoundToInt(chance * 100).ToString() + "%";

            // `IsSummonedStats` is indexed with every key from `IsInterestedStats`, so it needs an
            // entry for each.
            if (currentOrigin.IsSummonedStats[item.Key].Count > 0)
            {
                arr = np.array<float>(currentOrigin.IsSummonedStats[item.Key]);
                arr = np.mean(arr);
                chance = arr.ToArray<float>()[0];
                efficiency *= chance;
            }
            else
            {
                chance = 0;
                efficiency = 0;
            }
            // With no summoned samples, chance is 0 and the count is 0, so the cell shows "-"
            // rather than "0%".
            if (chance > 0 || currentOrigin.IsSummonedStats[item.Key].Count > 0)
            {
                but.transform.Find("PercentageSummoned").GetComponent<TMP_Text>().text = Mathf.RoundToInt(chance * 100).ToString() + "%";
            }
            else
            {
                but.transform.Find("PercentageSummoned").GetComponent<TMP_Text>().text = "-";
            }

            TMP_Text efficiencyTextView = but.transform.Find("PercentageEfficiency").GetComponent<TMP_Text>();
            if (efficiency > 0)
            {
                efficiencyTextView.text = Mathf.RoundToInt(efficiency * 100).ToString() + "%";
            }
            else
            {
                efficiencyTextView.text = "-";
            }

            // Efficiency is judged only after more samples than `UseStatsLen`: green above 0.5,
            // red otherwise, and the no-data colour before that.
            if (item.Value.Count > currentOrigin.UseStatsLen)
            {
                if (efficiency > 0.5f)
                {
                    efficiencyTextView.color = Logic.GetUIColorAsNormalizaedFloat("BANNER_GOOD");
                }
                else
                {
                    efficiencyTextView.color = Logic.GetUIColorAsNormalizaedFloat("BANNER_BAD");
                }
            }
            else
            {
                efficiencyTextView.color = Logic.GetUIColorAsNormalizaedFloat("BANNER_NO_DATA");

            }
        }

        CatStatPrototype.gameObject.SetActive(false);

        TitleText.text = TextResources.GetString(currentOrigin.Data.Id + "_NAME");
        Wiki.Key = currentOrigin.Data.Id;
        CatsAudience.gameObject.SetActive(currentOrigin.IsCatTargetAdv);
        ItemsAdvertised.gameObject.SetActive(!currentOrigin.IsCatTargetAdv);

        this.PauseBtnContinue.enabled = currentOrigin.Paused;
        this.PauseBtnPause.enabled = !currentOrigin.Paused;
        this.Paused.gameObject.SetActive(currentOrigin.Paused);

        // Both operands are cast to float so the fraction is not truncated to 0 by integer
        // division.
        Progress.value = (float)currentOrigin.Time / (float)(currentOrigin.Data.WorkTime + currentOrigin.BonusWorkTime);

        RedrawCat();
        // Pushes the stored amount to the slider; the slider handler then updates the text field
        // if it differs.
        SliderMoney.value = currentOrigin.MoneyPerCat;

        {
            // Number of rows that fit the container, less one. Example: height 300 and row height
            // 40 give ceil(7.5)-1 = 7. The pool only grows, up to the smaller of that and the data
            // count.
            int count = Mathf.CeilToInt(this.DataContainer.rect.height / this.DataPrototype.sizeDelta.y) - 1;
            for (int index = this.catAdvDataObjects.Count; index < Mathf.Min(currentOrigin.CatAdvDatas.Count, count); ++index)
            {
                var data = UnityUtils.CloneUIElement(this.DataPrototype.gameObject).gameObject;
                this.catAdvDataObjects.Add(data);
            }
        }

        // Pooled rows beyond the current data count are hidden rather than destroyed, for example
        // after `Clear`.
        for (int index = currentOrigin.CatAdvDatas.Count; index < catAdvDataObjects.Count; ++index)
        {
            catAdvDataObjects[index].gameObject.SetActive(false);
        }

        for (int index = 0; index < Mathf.Min(catAdvDataObjects.Count, currentOrigin.CatAdvDatas.Count); ++index)
        {
            catAdvDataObjects[index].gameObject.SetActive(true);
            // Rows are filled newest first: row 0 shows the last entry of `CatAdvDatas`, and
            // backgrounds alternate by row index.
            var dataI = currentOrigin.CatAdvDatas[currentOrigin.CatAdvDatas.Count - index - 1];
            var item = catAdvDataObjects[index].transform;
            item.GetComponent<Image>().color = (index % 2 == 0) ? Logic.GetUIColorAsNormalizaedFloat("DEFAULT_DARK_BACKGROUND") : Logic.GetUIColorAsNormalizaedFloat("LIGHT_DARK_BACKGROUND");

            var icon = item.Find("CatIcon");

            icon.GetComponent<Image>().sprite = Logic.GetItemSprite(dataI.CatType + "_DEFAULT");

            icon.GetComponent<TooltipHelper>().Key = dataI.CatType + "_NAME";


            // A price is shown only for entries of a requested type that count towards statistics.
            item.Find("Price").GetComponent<TMP_Text>().text = (dataI.CorrectType && !dataI.IgnoredByStats) ? (dataI.Money.ToString()) : "-";
            // Spawn text precedence: ignored by stats, then wrong type (not interested), then
            // agreed or refused by `Result`.
            item.Find("Spawn").GetComponent<TMP_Text>().text = !dataI.IgnoredByStats ? (dataI.CorrectType ? (dataI.Result ? Logic.ColorTransform("BANNER_GOOD", TextResources.GetString("CAT_ADV_ORIGIN_SPAWN_AGREED")) : Logic.ColorTransform("BANNER_BAD", TextResources.GetString("CAT_ADV_ORIGIN_SPAWN_REFUSED"))) : Logic.ColorTransform("BANNER_NO_DATA", TextResources.GetString("CAT_ADV_ORIGIN_SPAWN_NOT_INTERESTED"))) : Logic.ColorTransform("BANNER_NO_DATA", TextResources.GetString("CAT_ADV_ORIGIN_IGNORED_BY_STATS"));

        }

        // Warnings are checked in order and only the first match is shown: no requests, zero money
        // per cat, then too little money in the bank.
        if (currentOrigin.CatRequests.Count == 0)
        {
            this.WarningText.text = currentOrigin.IsCatTargetAdv ? TextResources.GetString("NO_CATS_ADV_CAT_ORIGIN") : TextResources.GetString("NO_ITEMS_ADV_ITEM_ORIGIN");
        }
        else if (currentOrigin.MoneyPerCat == 0)
        {
            this.WarningText.text = TextResources.GetString("NO_MONEY_SET_ADV_CAT_ORIGIN");
        }
        else if (Model.CurrentData.Money < currentOrigin.MoneyPerCat)
        {
            this.WarningText.text = TextResources.GetString("NO_MONEY_ADV_CAT_ORIGIN");
        }
        else
        {
            this.WarningText.text = string.Empty;
        }
        UpateRobotSprite();
    }

    /// <summary>
    /// Set by `RedrawCat` and kept between calls, so money changes reuse the last animation phase.
    /// </summary>
    string currentRobotState = "LOOKING";
    /// <summary>
    /// Builds the banner sprite path from a money tier and the robot state. Amounts 0–3 are `POOR`,
    /// 4–7 are `NORMAL` and 8 or more are `RICH`; for example 5 with `BANNER` loads
    /// "UI/Banner/ROBOT_NORMAL_BANNER".
    /// </summary>
    void UpateRobotSprite()
    {
        string rState = "ROBOT_";
        if (currentOrigin.MoneyPerCat <= 3)
        {
            rState += "POOR_";
        }
        else if (currentOrigin.MoneyPerCat > 7)
        {
            rState += "RICH_";
        }
        else
        {
            rState += "NORMAL_";

        }

        rState += currentRobotState;

        Banner.sprite = Logic.GetSprite("UI/Banner/" + rState);

    }

    /// <summary>
    /// In target mode a click toggles the cat in `CatRequests`. In item mode the list is cleared
    /// first, so the clicked item becomes the only request and stays selected when clicked again.
    /// </summary>
    void AddOrDeleteRequest(string cat)
    {
        if (currentOrigin == null)
        {
            return;
        }

        if (!currentOrigin.IsCatTargetAdv)
        {
            currentOrigin.CatRequests.Clear();
        }

        if (currentOrigin.CatRequests.Contains(cat))
        {
            currentOrigin.CatRequests.Remove(cat);

        }
        else
        {
            currentOrigin.CatRequests.Add(cat);
        }
        // After the request set changes, the epoch is zeroed and the buttons and table are rebuilt
        // so the `Active` markers match.
        currentOrigin.Epoch = 0;
        RemakeButtons();
        Redraw();

    }

    /// <summary>
    /// Per-frame refresh so the cat moves smoothly between simulation ticks rather than only when
    /// `Redraw` runs.
    /// </summary>
    void Update()
    {
        if (this.gameObject.activeSelf)
        {
            RedrawCat();
        }
    }

    /// <summary>
    /// Connector line objects owned by `RedrawLines`, which destroys them before drawing new ones.
    /// </summary>
    List<GameObject> lines = new List<GameObject>();

    /// <summary>
    /// Pool of history rows, reused across redraws and hidden when unused.
    /// </summary>
    List<GameObject> catAdvDataObjects = new List<GameObject>();



    /// <summary>
    /// Previous frame's progress and cycle time for the no-backwards clamp in `UpdateCatPosition`;
    /// -1 means no previous frame.
    /// </summary>
    float prevProgressValue = -1;
    float prevTime = -1;
}
