using Localization;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Tilemaps;

public class JupyterCore : Building
{
    public List<string> Keys;
    public Dictionary<string, int> RawDatasParams = new Dictionary<string, int>();
    public List<MLData> RawDatas = new List<MLData>();
    public List<MLData> DataFeatures = new List<MLData>();

    public JupyterCore()
    {
    }

    public override void Init(BuildingData data)
    {
        BuildingData target = Logic.Clone<BuildingData>(data);
        this.BData = target;
        Keys = new List<string>();
        foreach (ItemData item in ActiveComponent.StaticData.Items)
        {
            Keys.Add(item.Id + "_COUNT");
            Keys.Add(item.Id + "_PRICE");
        }
        Keys.Add("RESULT");
    }
}
