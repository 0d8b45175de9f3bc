/*
 * Shows a data storage building's raw data entries and its data quality in a window. Opening the
 * window binds the selected building (null if it is not a DataStorage) and subscribes Redraw to
 * simulation ticks; closing the window unsubscribes. Redraw does nothing unless the window is
 * enabled, and it rebuilds the row list from scratch each time. The Clear button empties the
 * stored entries, sets PrevSaveValid to false and redraws.
 */
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DataStorageWindow : ActiveComponent
{
    [SceneBind("Panel/RawDataTable")]
    public Transform dataFeaturesWindow;

    [SceneBind("Exit")]
    protected Button exitBtn;
    [SceneBind("Panel/DataQuality")]
    protected TMP_Text dataQuality;
    [SceneBind("Panel/RawData")]
    protected TMP_Text rawData;

    [SceneBind("Panel/RawDataTable/Data/DataItem", true)]
    public RawData dataPrototype;
    [SceneBind("Panel/RawDataTable/Data")]
    public RectTransform data;
    [SceneBind("Panel/RawDataTable/Clear")]
    public Button Clear;

    List<Image> graphLoss = new List<Image>();
    List<RawData> rawDatas = new List<RawData>();

    List<Image> heatMap;

    DataStorage ds;

    public override void Init()
    {
        base.Init();

        SceneBindContainer.BindObjects(this, transform);
        this.exitBtn.onClick.AddListener(Disable);

        // The prototype stays hidden, and only its clones are made visible.
        dataPrototype.gameObject.SetActive(false);

        Clear.onClick.AddListener(() => {
            Sound.Play(SoundList.DEFAULT_SOUND, SoundGroup.UI);
            ds.RawDatas.Clear();
            ds.PrevSaveValid = false;
            Redraw();
            });
    }

    public void SetData(DataStorage ds)
    {
        this.ds = ds;
        Redraw();
    }

    void RedrawRawDatasWindow()
    {
        if (ds != null)
        {
            foreach (var item in rawDatas)
            {
                DestroyImmediate(item.gameObject);
            }
            rawDatas = new List<RawData>();
            // The number of rows that fit is floor(table height / row height); for example, 300 /
            // 40 = 7.5 gives 7. The loop then adds the newest entries first, from the last index
            // down to Count - count, never below 0.
            float count = Helper.GetWorldRect(data).height / Helper.GetWorldRect(dataPrototype.gameObject.GetComponent<RectTransform>()).height;
            count = Mathf.FloorToInt(count);
            int ind = ds.RawDatas.Count - 1;
            for (int b = ind; b >= Mathf.Max(0, ds.RawDatas.Count - count); b--)
            {
                RawData rd = UnityUtils.CloneUIElement(dataPrototype.gameObject).GetComponent<RawData>();
                rd.Init();
                rd.SetData(ds.RawDatas[b]);
                rd.gameObject.SetActive(true);
                rawDatas.Add(rd);
                // Stripes follow each entry's stored index, so an entry keeps its colour as newer
                // entries push it down.
                rd.Background.color = b % 2 == 0 ? Logic.GetUIColorAsNormalizaedFloat("DEFAULT_DARK_BACKGROUND") : Logic.GetUIColorAsNormalizaedFloat("LIGHT_DARK_BACKGROUND");
            }

            // Quality below 1.1 is shown as OK, below 1.25 as FINE, and anything higher as GOOD.
            float light_quality = ds.CalcDataQuality();
            string key = "OK_DATA";
            if (light_quality < 1.1f)
            {
                key = "OK_DATA";
            }
            else if (light_quality < 1.25f)
            {
                key = "FINE_DATA";
            }
            else
            {
                key = "GOOD_DATA";
            }

            this.dataQuality.text = TextResources.GetString("DATA_QUALITY") + " "
                + Logic.ColorTransform(key, light_quality.ToString()) ;
            rawData.text = TextResources.GetString("RAW_DATA_IN_DATA_STORAGE") + ": "
                + ds.RawDatas.Count + "/" + ds.Data.PocketSize;
        }
        else
        {
            // With no storage bound, the window shows 0/0 and a quality of 0.
            rawData.text = TextResources.GetString("RAW_DATA_IN_DATA_STORAGE") + ": " + "0/" + 0;
            this.dataQuality.text = TextResources.GetString("DATA_QUALITY") + " "
                     + Logic.ColorTransform("OK_DATA", 0.ToString());
        }
    }

    protected override void Redraw()
    {
        if (!acEnabled)
        {
            return;
        }
        if (!isEnabled)
        {
            return;
        }
        RedrawRawDatasWindow();
    }

    protected override void OnACEnabled()
    {
        Controller.Tooltip.Disable();
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("DATA_STORAGE");
        gameObject.SetActive(true);
        Model.OnSimulationTick.AddListener(Redraw);
        // The "as" cast gives null for any other building type, which leads to the empty display.
        this.SetData(Model.SelectedBuilding as DataStorage);
    }

    protected override void OnACDisabled()
    {
        Sound.Play(SoundList.DEFAULT_SOUND, SoundGroup.UI);
        Model.WindowOpened = false;
        Model.OnSimulationTick.RemoveListener(Redraw);
        gameObject.SetActive(false);
    }
}
