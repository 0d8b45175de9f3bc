/*
 * Predicts a customer's price with a single linear layer fed polynomial features. Each sample row
 * in x holds a one-hot base cat type, three feature counters and one value per item, then the
 * squares of all of these and a trailing 1 as bias; the target goes in y. CreateModel sizes x, y
 * and log from batchSize and the upgrades, FillData writes a row at curId, and AddError appends an
 * adjusted error to log. GetPrediction either runs the net on the same layout from
 * CraftPredictObject or returns a randomized shortcut. GetDataLength, FillData and
 * CraftPredictObject must agree on that layout.
 */
using System.Linq;
using UnityEngine;
using System;
using System.Collections.Generic;
using NeuralNetwork.NumSharp;

using NeuralNetwork.NumSharp.Activations;

using NeuralNetwork.NumSharp.Cost;
using NeuralNetwork.NumSharp.Layers;
using NeuralNetwork.NumSharp.Metrics;
using NeuralNetwork.NumSharp.Optimizers;
using NumSharp;
using Random = UnityEngine.Random;


[Serializable]
[Newtonsoft.Json.JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class PolynomialRegressionPrice:LinearRegressionPrice
{
    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        // Cached JSON is returned unchanged, so any change to the model must clear PrevSaveValid
        // first, as CreateModel does.
        if(PrevSaveValid)
            return prevSave;
        PolynomialRegressionPrice h = this;
        // During a client save, ClearBeforeSave is called on the net before the net is serialized
        // below.
        if(ClientDataController.Saving && h.net!=null)
        {
            h.net.ClearBeforeSave();
            
        }
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        Newtonsoft.Json.JsonTextWriter jsonWriter = new Newtonsoft.Json.JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type");
        jsonWriter.WriteValue("PolynomialRegressionPrice, Assembly-CSharp");
        if (h.Blueprint)
        {
            jsonWriter.WritePropertyName("Blueprint");
            jsonWriter.WriteValue(true);
        }
        jsonWriter.WritePropertyName("BData");
        serializer.Serialize(jsonWriter, h.BData);
        jsonWriter.WritePropertyName("Coordinate");
        serializer.Serialize(jsonWriter, h.Coordinate);
        jsonWriter.WritePropertyName("Angle");
        jsonWriter.WriteValue(h.Angle);

        if (h.Paused)
        {
            jsonWriter.WritePropertyName("Paused");
            jsonWriter.WriteValue(h.Paused);
        }
        if (h.Warning)
        {
            jsonWriter.WritePropertyName("Warning");
            jsonWriter.WriteValue(h.Warning);
        }
        if (h.Tier > 0)
        {
            jsonWriter.WritePropertyName("Tier");
            jsonWriter.WriteValue(h.Tier);
        }
        if (h.Locked)
        {
            jsonWriter.WritePropertyName("Locked");
            jsonWriter.WriteValue(h.Locked);
        }
        if (h.LockedInEditor)
        {
            jsonWriter.WritePropertyName("LockedInEditor");
            jsonWriter.WriteValue(h.LockedInEditor);
        }
        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach(var tilesValue in h.tiles)
        {
            serializer.Serialize(jsonWriter, tilesValue);
        }
        jsonWriter.WriteEndArray();
        if(h.inputs != null)
        {
            jsonWriter.WritePropertyName("inputs");
            jsonWriter.WriteStartArray();
            foreach(var inputsValue in h.inputs)
            {
                serializer.Serialize(jsonWriter, inputsValue);
            }
            jsonWriter.WriteEndArray();
        }
        if(h.outputs != null)
        {
            jsonWriter.WritePropertyName("outputs");
            jsonWriter.WriteStartArray();
            foreach(var outputsValue in h.outputs)
            {
                serializer.Serialize(jsonWriter, outputsValue);
            }
            jsonWriter.WriteEndArray();
        }
        jsonWriter.WritePropertyName("Time");
        jsonWriter.WriteValue(h.Time);
        jsonWriter.WritePropertyName("net");
        serializer.Serialize(jsonWriter, h.net);

        jsonWriter.WritePropertyName("batchSize");
        jsonWriter.WriteValue(h.batchSize);
        // x is written as an array of rows, one per sample slot, each row holding x.GetLength(1)
        // feature values.
        if(x != null)
        {
            jsonWriter.WritePropertyName("x");
            jsonWriter.WriteStartArray();
            int xLengthZero1 = x.GetLength(1);
            for(int _hji_2 = 0, _hji_3 = x.GetLength(0); _hji_2 < _hji_3; _hji_2 += 1)
            {
            jsonWriter.WriteStartArray();
            for(int _hji_0 = 0, _hji_1 = xLengthZero1; _hji_0 < _hji_1; _hji_0 += 1)
            {
            jsonWriter.WriteValue(x[_hji_2,_hji_0]);
            }
            jsonWriter.WriteEndArray();
            }
            jsonWriter.WriteEndArray();
        }
        if(y != null)
        {
            jsonWriter.WritePropertyName("y");
            jsonWriter.WriteStartArray();
            foreach(var yValue in h.y)
            {
                jsonWriter.WriteValue(yValue);
            }
            jsonWriter.WriteEndArray();
        }
        jsonWriter.WritePropertyName("curId");
        jsonWriter.WriteValue(h.curId);
        jsonWriter.WritePropertyName("totalData");
        jsonWriter.WriteValue(h.totalData);
        if(log != null)
        {
            jsonWriter.WritePropertyName("log");
            jsonWriter.WriteStartArray();
            foreach(var logValue in h.log)
            {
                serializer.Serialize(jsonWriter, logValue);
            }
            jsonWriter.WriteEndArray();
        }
        jsonWriter.WritePropertyName("lastCluster");
        jsonWriter.WriteValue(h.lastCluster);
        jsonWriter.WritePropertyName("ModelId");
        jsonWriter.WriteValue(h.ModelId);
        jsonWriter.WritePropertyName("ModelName");
        jsonWriter.WriteValue(h.ModelName);
        jsonWriter.WritePropertyName("CurrentBatch");
        jsonWriter.WriteStartArray();
        // CurrentBatch and ObservedNonZeroKeys are iterated without null checks and must be
        // non-null.
        foreach(var currentBatchValue in h.CurrentBatch)
        {
            serializer.Serialize(jsonWriter, currentBatchValue);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WritePropertyName("ObservedNonZeroKeys");
        jsonWriter.WriteStartArray();
        foreach(var observedNonZeroKeysValue in h.ObservedNonZeroKeys)
        {
            serializer.Serialize(jsonWriter, observedNonZeroKeysValue);
        }
        jsonWriter.WriteEndArray();

        jsonWriter.WritePropertyName("epoch");
        jsonWriter.WriteValue(h.epoch);
        jsonWriter.WritePropertyName("canTrain");
        jsonWriter.WriteValue(h.canTrain);
        jsonWriter.WritePropertyName("collectedBatchWhenPlaced");
        jsonWriter.WriteValue(h.collectedBatchWhenPlaced);
        jsonWriter.WritePropertyName("newDataAddedSinceLastEpoch");
        jsonWriter.WriteValue(h.newDataAddedSinceLastEpoch);
        jsonWriter.WritePropertyName("ExtraPocketSize");
        jsonWriter.WriteValue(h.ExtraPocketSize);
        jsonWriter.WritePropertyName("MinEpochToSwitch");
        jsonWriter.WriteValue(h.MinEpochToSwitch);
        jsonWriter.WriteEndObject();
        PrevSaveValid = true;
        prevSave = stringWriter.ToString();
        return prevSave;
    }

    public override void AddSize(int size)
    {
        ExtraPocketSize += size;
        // Computed before batchSize grows, so at most the old row count is kept. Example:
        // batchSize 200, 150 samples, size 50 gives curId 150 and 250-row arrays with rows 0 to
        // 149 copied and the rest zero.
        curId = Mathf.Min(totalData, batchSize);

        batchSize += size;
        // x must already exist, as CreateModel creates it; its column count is kept.
        var xNewValues = new float[batchSize,x.GetLength(1)];
        
        var yNewValues = new float[batchSize];
        for (int i = 0; i < curId; i++)
        {
            for (int j = 0; j < x.GetLength(1); j++)
            {
                xNewValues[i, j] = x[i, j];
            }

            yNewValues[i] = y[i];
        }
        x = xNewValues;
        y = yNewValues;
        // While canTrain is false, GetPrediction returns -1.
        canTrain = false;
    }

    public PolynomialRegressionPrice()
    {
        // Same base row count that CreateModel uses before adding upgrade sizes.
        batchSize = 200;
    }
    
    public override int GetDataLength()
    {
        // One column per item plus one per base cat type plus three feature counters, doubled for
        // the squares, plus 1 for bias. Example: 4 items and 5 base types give 12, then 12 + 12 +
        // 1 = 25.
        int size = 0;
        foreach (var cat in ActiveComponent.StaticData.Items)
        {
            size += 1;
        }

        size += ActiveComponent.StaticData.BaseCatTypes.Count + 3;
        return size + size + 1;
    }

    public override void CreateModel(int cou)
    {
        PrevSaveValid = false;
        Tier = 1;
        ExtraPocketSize = 0;
        foreach(var buildingUpgrade in ActiveComponent.Model.CurrentData.Upgrades)
        {
            // Only researched upgrades whose ParentId equals their own Id add their positive
            // ExtraSize to the row count.
            if(buildingUpgrade.IsResearched() && buildingUpgrade.ParentId == buildingUpgrade.Id )
            {                
                if(buildingUpgrade.ExtraSize >0)
                {
                    ExtraPocketSize+=buildingUpgrade.ExtraSize;
                }
            }
        }
        batchSize = 200 + ExtraPocketSize;
        ResetObservedKeys();
        collectedBatchWhenPlaced = false;
        // Sample counters are reset only when the column count changes, but x and y are
        // reallocated below in every case, so earlier row values are not kept.
        if (x != null && cou != x.GetLength(1))
        {
            curId = 0;
            totalData = 0;
        }

        lastCluster = ClusterId;
        // The net trains with Adam at a learning rate of 0.02 and uses mean squared error as its
        // loss.
        net = new NeuralNet(new Adam(0.02f), new MeanSquaredError(), null);
        m = new MeanAbsoluteError();
        
        // One fully connected layer from cou inputs to one output makes the prediction a weighted
        // sum of the features; the squared columns make it polynomial in the inputs. GetPrediction
        // compares this layer's weight rows with GetDataLength to detect a stale model.
        var layer0 = new FullyConnected(cou, 1, "", "zero");
        var parameters0 = new NDArrayHelper((layer0.Parameters["w"])).data;
        var np0 = np.array(parameters0);
        var np1 = (double) np.max(np.abs(np0));
        net.Add(layer0);
        x = new float[batchSize, cou];
        y = new float[batchSize];
        
        log = new List<double>();
        // log starts with batchSize zeros before any error is added.
        for (int i = 0; i < batchSize; i++)
        {
            log.Add(0);
        }
    }

    public override void FillData(MLData data)
    {
        int cur = ActiveComponent.StaticData.BaseCatTypes.Count;
        
        for (int i = 0; i < ActiveComponent.StaticData.BaseCatTypes.Count; i++)
        {
            // If any base cat type is missing from DataFeatures, the model is rebuilt for the
            // current data length and no row is written.
            if (!data.DataFeatures.ContainsKey(ActiveComponent.StaticData.BaseCatTypes[i].Id))
            {
                CreateModel(GetDataLength());
                return;
            }
        }
        
        for (int i = 0; i < ActiveComponent.StaticData.BaseCatTypes.Count; i++)
        {
            x[curId, i] = data.DataFeatures[ActiveComponent.StaticData.BaseCatTypes[i].Id];
        }



        // Columns cur to cur+2 hold CounterForKeyInBatch values for the head, main and extra
        // feature ids in RawData. They are also added to DataFeatures with Dictionary.Add, which
        // throws if those keys already exist, so each MLData can be filled only once.
        x[curId, cur] = CounterForKeyInBatch("HEAD_FEATURE", data.RawData["HEAD_FEATURE"].Second);
        x[curId, cur + 1] = CounterForKeyInBatch("MAIN_FEATURE", data.RawData["MAIN_FEATURE"].Second);
        x[curId, cur + 2] = CounterForKeyInBatch("EXTRA_FEATURE", data.RawData["EXTRA_FEATURE"].Second);
        data.DataFeatures.Add("HEAD_FEATURE", x[curId, cur]);
        data.DataFeatures.Add("MAIN_FEATURE", x[curId, cur + 1]);
        data.DataFeatures.Add("EXTRA_FEATURE", x[curId, cur + 2]);

        cur+=3;

        // One column per item in StaticData.Items order, taken from the "<id>_COUNT" feature or 0;
        // CraftPredictObject follows the same order.
        foreach (var item in ActiveComponent.StaticData.Items)
        {
            if (data.DataFeatures.ContainsKey(item.Id + "_COUNT"))
            {
                x[curId, cur] = data.DataFeatures[item.Id + "_COUNT"];
                cur++;
                continue;
            }

            x[curId, cur] = 0;

            cur++;
        }

        var j = cur;
        // Squares of all columns so far are placed right after them. With 12 base columns, columns
        // 12 to 23 get the squares and column 24 the bias.
        for (int i = 0; i < cur; i++)
        {
            x[curId, j] = x[curId, i] * x[curId, i];
            j++;
        }

        // The last column is a constant 1 that acts as the bias term.
        x[curId, x.GetLength(1) - 1] = 1;
        
    }

    public override void AddError(float value)
    {
        // Example: an error of 1.0 with no unlock, 31 observed keys and epoch past the threshold
        // gives (1.0 + 0.55 + 1.3) * 0.8 = 2.28.
        var ratio = 0.55f;
        
        // The regularization unlock lowers the added offset to 0.49.
        if(ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.RegularizationGlobalProgressUnlock))
            ratio -= 0.06f;
        
        value += ratio;
        if (ObservedNonZeroKeys.Count > 21)
        {
            // Each observed non-zero key above 21 adds 0.13.
            value += 1.3f*(ObservedNonZeroKeys.Count - 21f)/10f;
        }

        if (epoch > MinEpochToSwitch / 3 )
        {
            value *= 0.8f;
        }

        log.Add(value);
    }

    public override float GetPrediction(CatData customer)
    {
        

        // -1 means no prediction, returned before training is allowed or before a full batch of
        // samples has been collected.
        if (!canTrain)
        {
            return -1;
        }
        
        if (totalData < batchSize)
            return -1;

        

        // Drawn by Logic.Random(0, 1), then lowered by 0.03 with the regularization unlock and
        // raised by 0.005 for each observed key above 50, so 70 keys add 0.1.
        var randomFactor = Logic.Random(0f, 1f);
        if(ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.RegularizationGlobalProgressUnlock))
            randomFactor -= 0.03f;
        
        if (ObservedNonZeroKeys.Count > 50)
        {
            randomFactor += 0.1f*(ObservedNonZeroKeys.Count - 50f)/20f;
        }
        // The checks run in this order. A legendary customer under 0.36 gets 80 to 98 percent of
        // their money, rounded. Past half of MinEpochToSwitch, a draw under 0.3 gets the full
        // money. Any other draw under 0.36 gets one less than the money, but at least 1. The net
        // runs only above that.
        if (randomFactor < 0.36f && customer.Legendary)
        {
            return (int) Mathf.RoundToInt(customer.Money * Logic.Random(0.8f, 0.98f));
        }

        
        if (epoch > MinEpochToSwitch / 2 && randomFactor < 0.3f)
        {
            
            return customer.Money;
        }

        if (randomFactor < 0.36f)
        {
            return Mathf.Max(1, customer.Money - 1);
        }
        
        var input = CraftPredictObject(customer);
        var dataLength = GetDataLength();
        var np1 = new NDArray(input).reshape(1, dataLength);
        // When the first layer's weight rows differ from the current data length, the model's
        // input width no longer matches the feature layout, so the model is rebuilt and -1 is
        // returned.
        if (dataLength != net.Layers[0].Parameters["w"].Shape[0])
        {
            var data = GetDataLength();
            CreateModel(GetDataLength());
            Debug.LogError("Wrong data shape");
            return -1;
        }
        // The input is one row of shape 1 by dataLength, and the first output value is taken as
        // the predicted price.
        var np2 = net.Predict(np1);
        return (float) (double) np2.flat[0];
    }


    public override float[] CraftPredictObject(CatData customer)
    {
        var size = GetDataLength();
        var input = new float[size];
        for (int i = 0; i < input.Length; i++)
        {
            input[i] = 0;
        }

        var cur = ActiveComponent.StaticData.BaseCatTypes.Count;
        for (int i = 0; i < ActiveComponent.StaticData.BaseCatTypes.Count; i++)
        {
            // Same layout as FillData, except that the base type is one-hot encoded from the
            // customer's BaseCat and item columns come from DesiredItems, staying 0 for items the
            // customer does not desire.
            input[i] = ActiveComponent.StaticData.BaseCatTypes[i].Id == customer.BaseCat.BaseCatType ? 1 : 0;
        }


        input[cur] = CounterForKeyInBatch("HEAD_FEATURE", customer.BaseCat.HeadFeature.Id);
        input[cur + 1] = CounterForKeyInBatch("MAIN_FEATURE", customer.BaseCat.MainFeature.Id);
        input[cur + 2] = CounterForKeyInBatch("EXTRA_FEATURE", customer.BaseCat.ExtraFeature.Id);
        cur += 3;

        foreach (var item in ActiveComponent.StaticData.Items)
        {
            if (customer.DesiredItems.ContainsKey(item.Id))
                input[cur] = customer.DesiredItems[item.Id];
            cur++;
        }

        var j = cur;
        for (int i = 0; i < cur; i++)
        {
            input[j] = input[i] * input[i];
            j++;
        }

        // Bias column, matching the constant 1 that FillData writes.
        input[size - 1] = 1;

        return input;
    }
}
