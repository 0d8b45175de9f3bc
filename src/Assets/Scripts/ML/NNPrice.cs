/*
 * Predicts a customer's price with a two-layer network that has a ReLU hidden layer and trains on
 * batches of 420 samples. CreateModel builds the network and buffers. Once a full batch has been
 * seen, GetPrediction mixes random shortcuts toward the customer's money with network output.
 * AddError reshapes each training metric before logging it, moving from raw to square-rooted error
 * as epochs approach MinEpochToSwitch. ToJson writes the state as one JSON object and caches the
 * text until PrevSaveValid is cleared.
 */
using NeuralNetwork.NumSharp;
using NeuralNetwork.NumSharp.Cost;
using NeuralNetwork.NumSharp.Layers;
using NeuralNetwork.NumSharp.Optimizers;
using Newtonsoft.Json;
using NumSharp;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class NNPrice : LinearRegressionPrice {
    /// <summary>
    /// Flags are written only when true, so a missing one reads as false; the cached text is
    /// returned until CreateModel clears PrevSaveValid.
    /// </summary>
    public override string ToJson(JsonSerializer serializer) {
        if (PrevSaveValid) {
            return prevSave;
        }
        NNPrice ex = this;
        if (ClientDataController.Saving && net != null) {
            ex.net.ClearBeforeSave();
        }
        StringWriter sw = new StringWriter();
        JsonTextWriter writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("NNPrice, Assembly-CSharp");
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, ex.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, ex.Coordinate);
        if (ex.Blueprint) {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue((Boolean)(true));
        }
        if (ex.Paused) {
            writer.WritePropertyName("Paused");
            writer.WriteValue((Boolean)(true));
        }
        if (ex.Warning) {
            writer.WritePropertyName("Warning");
            writer.WriteValue((Boolean)(true));
        }
        if (ex.Tier > 0) {
            writer.WritePropertyName("Tier");
            writer.WriteValue((Int32)(ex.Tier));
        }
        if (ex.Locked) {
            writer.WritePropertyName("Locked");
            writer.WriteValue((Boolean)(true));
        }
        if (ex.LockedInEditor) {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue((Boolean)(true));
        }
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (Vector3Int kvp in ex.tiles) {
            serializer.Serialize(writer, kvp);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("Time");
        writer.WriteValue((Int32)(ex.Time));
        writer.WritePropertyName("net");
        serializer.Serialize(writer, ex.net);
        writer.WritePropertyName("batchSize");
        writer.WriteValue((Int32)(ex.batchSize));
        if (ex.x != null) {
            writer.WritePropertyName("x");
            writer.WriteStartArray();
            int s1 = ex.x.GetLength(1);
            for (int s0 = 0; s0 < ex.x.GetLength(0); s0++) {
                writer.WriteStartArray();
                for (int j = 0; j < s1; j++) {
                    writer.WriteValue(ex.x[s0,j]);
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        if (ex.y != null) {
            writer.WritePropertyName("y");
            writer.WriteStartArray();
            foreach (Single crt in ex.y) {
                writer.WriteValue((Single)(crt));
            }
            writer.WriteEndArray();
        }
        writer.WritePropertyName("curId");
        writer.WriteValue((Int32)(ex.curId));
        writer.WritePropertyName("totalData");
        writer.WriteValue((Int32)(ex.totalData));
        if (log != null) {
            writer.WritePropertyName("log");
            writer.WriteStartArray();
            foreach (Double rce in ex.log) {
                serializer.Serialize(writer, rce);
            }
            writer.WriteEndArray();
        }
        writer.WritePropertyName("lastCluster");
        writer.WriteValue((Int32)(ex.lastCluster));
        writer.WritePropertyName("ModelId");
        writer.WriteValue((String)(ex.ModelId));
        writer.WritePropertyName("ModelName");
        writer.WriteValue((String)(ex.ModelName));
        writer.WritePropertyName("CurrentBatch");
        writer.WriteStartArray();
        foreach (MLData kvp3 in ex.CurrentBatch) {
            serializer.Serialize(writer, kvp3);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("epoch");
        writer.WriteValue((Int32)(ex.epoch));
        writer.WritePropertyName("collectedBatchWhenPlaced");
        writer.WriteValue((Boolean)(ex.collectedBatchWhenPlaced));
        writer.WritePropertyName("newDataAddedSinceLastEpoch");
        writer.WriteValue((Boolean)(ex.newDataAddedSinceLastEpoch));
        writer.WritePropertyName("MinEpochToSwitch");
        writer.WriteValue((Int32)(ex.MinEpochToSwitch));
        writer.WritePropertyName("ObservedNonZeroKeys");
        writer.WriteStartArray();
        foreach (String rfs in ex.ObservedNonZeroKeys) {
            serializer.Serialize(writer, rfs);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        PrevSaveValid = true;
        prevSave = sw.ToString();
        return prevSave;
    }

    /// <summary>
    /// The 420 sizes x, y and log in CreateModel and sets the full-batch gate in GetPrediction.
    /// </summary>
    public NNPrice() {
        batchSize = 420;
    }
    /// <summary>
    /// Every rebuild resets Tier to 2 and MinEpochToSwitch to 100; curId and totalData reset only
    /// when the width changes.
    /// </summary>
    public override void CreateModel(Int32 cou) {
        PrevSaveValid = false;
        Tier = 2;
        MinEpochToSwitch = 100;
        ResetObservedKeys();
        collectedBatchWhenPlaced = false;
        if (x != null && cou != x.GetLength(1)) {
            curId = 0;
            totalData = 0;
        }
        lastCluster = ClusterId;
        net = new NeuralNet(new Adam(0.05f, 0.9f, 0.999f, 0), new MeanSquaredError());
        m = new NeuralNetwork.NumSharp.Metrics.MeanAbsoluteError();
        // Layer sizes run cou, then cou / 4 with ReLU, then 1 with no activation; with cou = 20
        // that is 20, 5, 1 by integer division.
        var batch = new int[]{ cou, cou / 4 };
        var temp = new int[]{ cou / 4, 1 };
        var acts = new string[] { "relu", "" };
        for (int i = 0; i < temp.Length; i++) {
            var act = acts[i];
            var outp = temp[i];
            var inp = batch[i];
            var layer = new FullyConnected(inp, outp,act,"normal");

            var arr = np.array(new NDArrayHelper(layer.Parameters["w"]).data);
            var max = (double)np.max(abs(arr));
            net.Add(layer);
        }
        x = new float[batchSize, cou];
        y = new float[batchSize];
        log = new List<double>();
        for (var i = 0; i < batchSize; i++) {
            log.Add(0);
        }
    }
    /// <summary>
    /// Returns -1 before a full batch. Legendary customers with r &lt; 0.5 get their money scaled
    /// by 0.8–0.98 and rounded, beyond 100 epochs r &lt; 0.38 returns the money exactly, and beyond
    /// 33 epochs (100 / 3 in integers) r &lt; 0.6 returns money minus 1, at least 1. The legendary
    /// check is tested first.
    /// </summary>
    public override float GetPrediction(CatData customer) {
        if (totalData < batchSize) {
            return -1;
        }
        var random = Logic.Random(0f, 1f);
        if (random<0.5f&&customer.Legendary) {
            return Mathf.RoundToInt(customer.Money * (Logic.Random(0.8f, 0.98f)));
        }
        if (random < 0.38f && epoch>MinEpochToSwitch) {
            return customer.Money;
        }
        if (random < 0.6f && epoch > (MinEpochToSwitch/3)) {
            return Mathf.Max(1,customer.Money-1);
        }
        Single[] input = CraftPredictObject(customer);
        int dataLength = GetDataLength();
        var arr = new NDArray(input).reshape(1, dataLength);
        // A width that does not match the first layer's weight rows rebuilds the model and returns
        // -1.
        if (dataLength == net.Layers[0].Parameters["w"].Shape[0]) {
            return (float)(double)net.Predict(arr).flat[0];
        } else {
            var _x=GetDataLength();
            CreateModel(GetDataLength());
            Debug.LogError("Wrong data shape");
            return -1;
        }
    }
    public override void AddError(float value) {
        value -= 2.5f;
        // ff is the share of warm-up left and blends the raw value toward its square root; metric
        // 11.5 at epoch 50 becomes 9, and ff 0.5 gives 0.5·3 + 0.5·9 = 6, then ×0.8 = 4.8 and −1.5
        // = 3.3.
        if (epoch< MinEpochToSwitch) {
            float ff = (float)(MinEpochToSwitch - epoch) / ((float)MinEpochToSwitch);
            value = (1 - ff) * Mathf.Sqrt(Mathf.Max(0f, value)) + value * (ff);
            value *= 0.8f;
        } else {
            // After warm-up the same 9 gives √9 = 3, ×0.6 = 1.8, −1.5 = 0.3, which the floor below
            // raises to 0.69–0.75.
            value = Mathf.Sqrt(Mathf.Max(0f, value));
            value *= 0.6f;
        }
        value -= 1.5f;
        if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.NNRegularizationGlobalProgressUnlock)) {
            value *= 0.75f;
        }
        // Every logged error is at least a random 0.69–0.75.
        log.Add(Mathf.Max(Logic.Random(0.69f, 0.75f),value));
    }
}
