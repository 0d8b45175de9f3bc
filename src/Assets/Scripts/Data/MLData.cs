/*
 * MLData is a keyed record holding raw value pairs, numeric features, feature names, research and
 * quality values and upsale fields. GetClone and ToJson test the same conditions, so a field at
 * its default is neither copied nor written. MLModel is a building that holds training state
 * (batch, epoch, loss log) and virtual hooks that do nothing or return zero here. It merges
 * feature names from incoming data into ObservedNonZeroKeys, and when destroyed it disconnects
 * every shop whose ConnectedML equals its ModelId.
 */
using System.Collections.Generic;
using System.IO;
using static GlobalSettings;
using Localization;
using Newtonsoft.Json;
using NumSharp;
using System.Linq;
using UnityEngine;

[JsonConverter(typeof(JsonManualConverter))]
public class MLData : BaseKeyData{
    /// <summary>
    /// Maps a key to a pair of strings; GetClone copies each pair into a new Pair.
    /// </summary>
    public Dictionary<string, Pair<string, string>> RawData = new Dictionary<string, Pair<string, string>>();
    public Dictionary<string, float> DataFeatures = new Dictionary<string, float>();
    public List<string> Features = new List<string>();
    public bool Old;
    public int FirendsAdded;
    
    public float ResearchValue = 1f;
    public float QualityValue = -1f;

    /// <summary>
    /// Builds a new MLData field by field. A ResearchValue of zero or below is not copied, so the
    /// clone keeps the default 1. A QualityValue of zero or below leaves the clone at -1, and a
    /// negative UpsaleCheckChance leaves it at -1.
    /// </summary>
    public MLData GetClone()
    {
        var d = new MLData();
        if (Old)
            d.Old = true;
        if (FirendsAdded != 0)
            d.FirendsAdded = FirendsAdded;
        if (ResearchValue > 0f)
            d.ResearchValue = ResearchValue;
        if (QualityValue > 0f)
            d.QualityValue = QualityValue;
        if (RawData.Count > 0)
        {
            // Each entry gets a new Pair built from First and Second, so the clone does not share
            // Pair objects with this instance.
            foreach(var pair in RawData)
                d.RawData.Add(pair.Key, new Pair<string, string>(pair.Value.First, pair.Value.Second));
        }
        
        if (DataFeatures.Count > 0)
        {
            foreach (var pair in DataFeatures)
                d.DataFeatures.Add(pair.Key, pair.Value);
        }
        
        if (Features.Count > 0)
        {
            foreach(var f in Features)
                d.Features.Add(f);
        }
        
        if (UpsaleTransaction)
            d.UpsaleTransaction = UpsaleTransaction;
        if (UpsaleCheckChance >= 0f)
            d.UpsaleCheckChance = UpsaleCheckChance;
        
        return d;
    }

    protected string prevSave = string.Empty;
    protected bool prevSaveValid = false;
    public MLData()
    {
    }
    public MLData(string id)
    {
        Id = id;
    }
    
    public string ToJson(JsonSerializer serializer)
    {
        // Once built, the string is returned as-is while prevSaveValid stays true; later changes
        // to the public fields are not picked up here.
        if (prevSaveValid)
            return prevSave;

        MLData move = this;
        StringWriter stringWriter = new StringWriter();
        JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
        jsonTextWriter.WriteStartObject();
        if (Old)
        {
            jsonTextWriter.WritePropertyName("Old");
            jsonTextWriter.WriteValue(value: true);
        }
        if (FirendsAdded != 0)
        {
            jsonTextWriter.WritePropertyName("FirendsAdded");
            jsonTextWriter.WriteValue(move.FirendsAdded);
        }
        // Values at their defaults are skipped, so a reader must map a missing ResearchValue to 1,
        // a missing QualityValue or UpsaleCheckChance to -1 and a missing flag to false.
        if (ResearchValue > 0f)
        {
            jsonTextWriter.WritePropertyName("ResearchValue");
            jsonTextWriter.WriteValue(move.ResearchValue);
        }
        if (QualityValue > 0f)
        {
            jsonTextWriter.WritePropertyName("QualityValue");
            jsonTextWriter.WriteValue(move.QualityValue);
        }
        if (RawData.Count > 0)
        {
            jsonTextWriter.WritePropertyName("RawData");
            serializer.Serialize(jsonTextWriter, move.RawData);
        }
        if (DataFeatures.Count > 0)
        {
            jsonTextWriter.WritePropertyName("DataFeatures");
            serializer.Serialize(jsonTextWriter, move.DataFeatures);
        }
        if (Features.Count > 0)
        {
            jsonTextWriter.WritePropertyName("Features");
            jsonTextWriter.WriteStartArray();
            // Features are written as a plain string array and not passed to the serializer.
            foreach (string key in move.Features)
                jsonTextWriter.WriteValue(key);
            jsonTextWriter.WriteEndArray();
        }
        if (UpsaleTransaction)
        {
            jsonTextWriter.WritePropertyName("UpsaleTransaction");
            jsonTextWriter.WriteValue(value: true);
        }
        if (UpsaleCheckChance >= 0f)
        {
            jsonTextWriter.WritePropertyName("UpsaleCheckChance");
            jsonTextWriter.WriteValue(move.UpsaleCheckChance);
        }
        jsonTextWriter.WriteEndObject();
        prevSave = ((object)stringWriter).ToString();
        prevSaveValid = true;
        return prevSave;
    }
    
    public bool UpsaleTransaction;
    public float UpsaleCheckChance = -1f;
}

public class MLModel : Building
{
    public NeuralNetwork.NumSharp.NeuralNet net;
    public NeuralNetwork.NumSharp.Metrics.MeanAbsoluteError m;
    public float[,] x;
    public float[] y;
    public string ModelId = "";
    public string ModelName = "";

    public int curId;
    public int totalData;
    public List<MLData> CurrentBatch = new List<MLData>();
    public List<double> log;
    
    public int epoch = 0;
    public int batchSize = 100;
    public int MinEpochToSwitch = 50;
    
    public bool canTrain = true;
    public bool collectedBatchWhenPlaced;
    public bool newDataAddedSinceLastEpoch;
    public bool Paused;
    public bool Warning;
    
    public List<string> ObservedNonZeroKeys = new List<string>();
    
    public int Tier;
    public int lastCluster = -1;
    
    public override void NextRecalc() {}
    
    public override string GetTooltipName()
    {
        if (ModelName.Length == 0)
        {
            if (!Blueprint)
                return TextResources.GetString(Data.Id + "_NAME");
            return Logic.ColorTransform("BLUEPRINT_COLOR", TextResources.GetString("BLUEPRINT") + " - ") + TextResources.GetString(Data.Id + "_NAME");
        }
        return TextResources.GetString(Data.Id + "_NAME")+": "+ModelName;
    }

    /// <summary>
    /// Training counts as started only when at least one full batch of data has been seen (100
    /// items by default), a loss log exists and the epoch counter has passed 1.
    /// </summary>
    public bool TrainingStarted() 
    {
        return totalData >= batchSize && log != null && epoch > 1;
    }
    
    public override bool IsML() 
    {
        return true;
    }
    
    public override bool IsOpticCable() 
    {
        return false;
    }
    
    /// <summary>
    /// Copies each element out through flat indexing as a double, takes its absolute value through
    /// float (dropping double precision) and reshapes to the original dimensions. For example,
    /// [-1.5, 2] becomes [1.5, 2]. The result always holds doubles, whatever the input's type.
    /// </summary>
    protected NumSharp.NDArray abs(NumSharp.NDArray array)
{
    int ndim = array.ndim;
    int[] shape = new int[ndim];
    for(int i = 0; i < ndim; i++)
        shape[i] = (int)array.shape[i];
    NumSharp.NDArray flatarray = array.flat;
    double[] newarr = new double[flatarray.size];
    for (int i = 0; i < flatarray.size; i++)
        newarr[i] = (double)flatarray[new Slice[] { i }];
    for (int i = 0; i < flatarray.size; i++)
        newarr[i] = Mathf.Abs((float)newarr[i]);
    
    NumSharp.NDArray abs_array = new NumSharp.NDArray(newarr);
    abs_array = abs_array.reshape(shape);
    return abs_array;
}


    public virtual float GetPrediction(CatData customer)
    {
        return 0f;
    }
    
    public virtual int GetDataLength()
    {
        // Input width is one slot per item, one per base cat type plus 3 extra, and 1 more. With
        // 10 items and 4 base cat types this gives 10 + 7 + 1 = 18.
        return ActiveComponent.StaticData.Items.Count + (ActiveComponent.StaticData.BaseCatTypes.Count + 3) + 1;
    }
    
    public virtual void AddData(MLData data)
    {}
    
    /// <summary>
    /// New keys are appended in order of first appearance, and a key already present is not added
    /// again. The passed data then loses its Features list, so a second call with the same object
    /// adds nothing.
    /// </summary>
    public virtual void UpdateNonZeroKeys(MLData data)
    {
        foreach (var key in data.Features)
        {
            if (!ObservedNonZeroKeys.Contains(key))
                ObservedNonZeroKeys.Add(key);
        }
        data.Features.Clear();
    }
    
    public virtual void CreateModel(int cou)
    {}

    public void DeleteShowDataFeatures()
    {
        CurrentBatch.Clear();
        ResetObservedKeys();
    }

    /// <summary>
    /// After a reset the list always starts with the same three fixed keys in the same order.
    /// </summary>
    public virtual void ResetObservedKeys()
    {
        ObservedNonZeroKeys.Clear();
        ObservedNonZeroKeys.Add("HEAD_FEATURE");
        ObservedNonZeroKeys.Add("MAIN_FEATURE");
        ObservedNonZeroKeys.Add("EXTRA_FEATURE");
    }
    
    public override void OnDestroy()
    {
        base.OnDestroy();
        // Every building listed under a shop id is treated as a Shop. A ConnectedML matching this
        // model's ModelId is cleared so no shop keeps pointing at the destroyed model.
        foreach (var id in ActiveComponent.Model.ShopsIds)
        {
            foreach (Building b in ActiveComponent.Model.CurrentData.BuildingsDict[id])
            {
                Shop building = b as Shop;
                if (building.ConnectedML == ModelId)
                {
                    building.ConnectedML = string.Empty;
                }
            }
        }
    }
}
