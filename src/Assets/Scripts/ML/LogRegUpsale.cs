/*
 * Learns a linear model that predicts a customer's upsale check chance from one feature row per
 * sample. Each row holds one column per base cat type, the loyalty level, three batch-averaged
 * upsale chances for the head, main and extra feature values, and a constant 1 column. AddData
 * fills a ring buffer x/y through FillData and keeps the latest batchSize samples in CurrentBatch,
 * which CounterForKeyInBatch averages over for both training rows and prediction inputs. StartTick
 * backfills from data storages on first placement, then trains in Data.WorkTime slices and turns
 * each training metric into a log entry through AddError. ToJson caches its text until a
 * state-changing call clears PrevSaveValid.
 */
using NeuralNetwork.NumSharp;
using NeuralNetwork.NumSharp.Cost;
using NeuralNetwork.NumSharp.Layers;
using NeuralNetwork.NumSharp.Metrics;
using NeuralNetwork.NumSharp.Optimizers;
using Newtonsoft.Json;
using NumSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class LogRegUpsale : LinearRegressionPrice {
    public override bool IsUpsaleMl => true;
    /// <summary>
    /// Restores the four non-base-type keys; UpdateNonZeroKeys then only adds base cat ids, so the
    /// count starts at 4 and AddError adds its penalty only once it passes 15.
    /// </summary>
    public override void ResetObservedKeys() {
        ObservedNonZeroKeys.Clear();
        ObservedNonZeroKeys.Add("LOYALTY");
        ObservedNonZeroKeys.Add("HEAD_FEATURE");
        ObservedNonZeroKeys.Add("MAIN_FEATURE");
        ObservedNonZeroKeys.Add("EXTRA_FEATURE");
    }

    /// <summary>
    /// Width is base cat types + loyalty + three feature encodings + bias; with 6 types that is 11
    /// columns, loyalty at index 6, encodings at 7–9 and the 1 at 10. CreateModel, FillData,
    /// CraftPredictObject and the shape checks all rely on this layout.
    /// </summary>
    public override int GetDataLength() {
        return 0 + ActiveComponent.StaticData.BaseCatTypes.Count + 4 + 1;
    }

    /// <summary>
    /// Records each base cat id present in data.Features the first time it appears, then empties
    /// Features, so the key count only grows until ResetObservedKeys runs.
    /// </summary>
    public override void UpdateNonZeroKeys(MLData data) {
        foreach(BaseCatData it in ActiveComponent.StaticData.BaseCatTypes) {
            if (ObservedNonZeroKeys.Contains(it.Id) == false && data.Features.Contains(it.Id)) {
                ObservedNonZeroKeys.Add(it.Id);
            }
        }
        data.Features.Clear();
    }
    /// <summary>
    /// Returns the cached text while PrevSaveValid holds; AddData, CreateModel and StartTick clear
    /// the flag, so the text is rebuilt on the next call after a change.
    /// </summary>
    public override string ToJson(JsonSerializer serializer) {
        if (PrevSaveValid) {
            return prevSave;
        }
        LogRegUpsale ex = this;
        // ClearBeforeSave runs only while ClientDataController.Saving is set and a network exists.
        if (ClientDataController.Saving && net != null) {
            ex.net.ClearBeforeSave();
        }
        StringWriter sw = new StringWriter();
        JsonTextWriter writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("LogRegUpsale, Assembly-CSharp");
        // False flags and a zero Tier are left out entirely, so a reader must treat missing
        // properties as false or 0.
        if (ex.Blueprint) {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue((Boolean)(ex.Blueprint));
        }
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, ex.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, ex.Coordinate);
        if (ex.Paused) {
            writer.WritePropertyName("Paused");
            writer.WriteValue((Boolean)(ex.Paused));
        }
        if (ex.Warning) {
            writer.WritePropertyName("Warning");
            writer.WriteValue((Boolean)(ex.Warning));
        }
        if (ex.Tier > 0) {
            writer.WritePropertyName("Tier");
            writer.WriteValue((Int32)(ex.Tier));
        }
        if (ex.Locked) {
            writer.WritePropertyName("Locked");
            writer.WriteValue((Boolean)(ex.Locked));
        }
        if (ex.LockedInEditor) {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue((Boolean)(ex.LockedInEditor));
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
        // x is written row by row as nested arrays, batchSize rows of GetDataLength values each.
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
        writer.WritePropertyName("canTrain");
        writer.WriteValue((Boolean)(ex.canTrain));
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
        writer.WritePropertyName("MinEpochToSwitch");
        writer.WriteValue((Int32)(ex.MinEpochToSwitch));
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
        writer.WritePropertyName("ObservedNonZeroKeys");
        writer.WriteStartArray();
        foreach (String rfs in ex.ObservedNonZeroKeys) {
            serializer.Serialize(writer, rfs);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("ModelName");
        writer.WriteValue((String)(ex.ModelName));
        writer.WriteEndObject();
        PrevSaveValid = true;
        prevSave = sw.ToString();
        return prevSave;
    }

    /// <summary>
    /// Rebuilds the network for cou input columns and reallocates x, y and log; curId and totalData
    /// reset only when the width changes, so a rebuild at the same width keeps its counts while the
    /// buffers start zeroed. CurrentBatch is kept, so the batch averages survive.
    /// </summary>
    public override void CreateModel(Int32 cou) {
        PrevSaveValid = false;
        Tier = 0;
        ResetObservedKeys();
        collectedBatchWhenPlaced = false;
        if (x != null && cou != x.GetLength(1)) {
            curId = 0;
            totalData = 0;
        }
        // AddData treats a lastCluster of -1 as a model that was never built.
        lastCluster = ClusterId;
        // Adam with learning rate 0.025 and mean squared error on a single zero-initialized fully
        // connected layer with no activation, which is a plain linear regression; the constant 1
        // column acts as the intercept.
        net = new NeuralNet(new Adam(0.025f, 0.9f, 0.999f, 0), new MeanSquaredError());
        m = new MeanAbsoluteError();
        var din = cou;
        var dout = 1;
        var actf = "";
        var init = "zero";
        var layer = new FullyConnected(din, dout,actf,init);
        var arr = np.array(new NDArrayHelper(layer.Parameters["w"]).data);
        var max = (double)np.max(abs(arr));
        net.Add(layer);
        x = new float[batchSize,cou];
        y = new float[batchSize];
        // log starts as batchSize zeros; StartTick removes one entry for each error it adds, so
        // the length stays batchSize.
        log = new List<double>();
        for (var i = 0; i < batchSize; i++) {
            log.Add(0);
        }
    }
    /// <summary>
    /// Clears the save cache, folds the sample's base cat ids into ObservedNonZeroKeys, and
    /// rebuilds the model if it was never built or the feature width changed before writing the row
    /// at curId.
    /// </summary>
    public override void AddData(MLData data) {
        PrevSaveValid = false;
        UpdateNonZeroKeys(data);
        newDataAddedSinceLastEpoch = true;
        int dataLength = GetDataLength();
        if (-1 == lastCluster || dataLength != x.GetLength(1)) {
            CreateModel(dataLength);
        }
        FillData(data);
        data.ResearchValue = -1;
        data.QualityValue = -1;
        data.Old = false;
        // The clone is stored after FillData, so a sample's own target is not yet in CurrentBatch
        // when its encodings are computed.
        CurrentBatch.Add(data.GetClone());
        y[curId] = data.UpsaleCheckChance;
        // curId wraps at batchSize: with batchSize 100 the 100th sample writes row 99, curId
        // returns to 0 and canTrain turns on; later samples overwrite the oldest rows.
        curId++;
        curId %= batchSize;
        if (curId == 0) {
            canTrain = true;
        }
        totalData++;
        if (CurrentBatch.Count > batchSize) {
            CurrentBatch.RemoveAt(0);
        }
    }

    /// <summary>
    /// Writes one training row at curId; if the sample lacks a value for any base cat type, the
    /// model is rebuilt at the current width and no row is written.
    /// </summary>
    public override void FillData(MLData data) {
        int n = ActiveComponent.StaticData.BaseCatTypes.Count;
        for (Int32 s0 = 0; s0 < n; s0++) {
            if (data.DataFeatures.ContainsKey(ActiveComponent.StaticData.BaseCatTypes[s0].Id) == false) {
                CreateModel(GetDataLength());
                return;
            }
        }
        
        for (Int32 s0 = 0; s0 < n; s0++) {
            x[curId, s0] = data.DataFeatures[ActiveComponent.StaticData.BaseCatTypes[s0].Id];
        }
        // int.Parse throws on loyalty text that is not an integer.
        x[curId, n] = int.Parse(data.RawData["LOYALTY"].Second);
        // The computed loyalty and encodings are also stored in DataFeatures under the same keys.
        data.DataFeatures.Add("LOYALTY", x[curId, n]);
        // Each encoding is the mean UpsaleCheckChance among CurrentBatch samples sharing this raw
        // value.
        x[curId, n + 1] = CounterForKeyInBatch("HEAD_FEATURE", data.RawData["HEAD_FEATURE"].Second);
        x[curId, n + 2] = CounterForKeyInBatch("MAIN_FEATURE", data.RawData["MAIN_FEATURE"].Second);
        x[curId, n + 3] = CounterForKeyInBatch("EXTRA_FEATURE", data.RawData["EXTRA_FEATURE"].Second);
        data.DataFeatures.Add("HEAD_FEATURE", x[curId, n + 1]);
        data.DataFeatures.Add("MAIN_FEATURE", x[curId, n + 2]);
        data.DataFeatures.Add("EXTRA_FEATURE", x[curId, n + 3]);
        n = n + 4;
        // The 1 goes in index n + 4, the last column.
        x[curId, n] = 1;
    }

    /// <summary>
    /// Builds a prediction row in FillData's layout, but the base cat type columns are one-hot:
    /// with types A, B, C and a B customer, columns 0–2 hold 0, 1, 0.
    /// </summary>
    public override float[] CraftPredictObject(CatData customer) {
        var dataLength = GetDataLength();
        Single[] input = new Single[dataLength];
        for (Int32 s0 = 0; s0 < input.Length; s0++) {
            input[s0] = 0;
        }
        int n = ActiveComponent.StaticData.BaseCatTypes.Count;
        for (Int32 s0 = 0; s0 < ActiveComponent.StaticData.BaseCatTypes.Count; s0++) {
            input[s0] = (ActiveComponent.StaticData.BaseCatTypes[s0].Id == customer.BaseCat.BaseCatType) ? 1 : 0;
        }
        input[n] = customer.LoyaltyLevel;
        input[n + 1] = CounterForKeyInBatch("HEAD_FEATURE", customer.BaseCat.HeadFeature.Id);
        input[n + 2] = CounterForKeyInBatch("MAIN_FEATURE", customer.BaseCat.MainFeature.Id);
        input[n + 3] = CounterForKeyInBatch("EXTRA_FEATURE", customer.BaseCat.ExtraFeature.Id);
        n = n + 4;

        input[dataLength - 1] = 1;

        return input;
    }

    /// <summary>
    /// Averages UpsaleCheckChance over CurrentBatch entries whose raw value for id matches; three
    /// matches with 0.2, 0.4 and 0.6 give 0.4. An unseen value or an empty batch gives 0.
    /// </summary>
    protected override float CounterForKeyInBatch(string id, string value) {
        float whole = 0;
        int num = 0;
        foreach (var item in CurrentBatch) {
            if (item.RawData.ContainsKey(id) && item.RawData[id].Second == value) {
                whole += item.UpsaleCheckChance;
                num++;
            }
        }
        if (num == 0) {
            return 0;
        }
        return whole / num;
    }
    /// <summary>
    /// Calls the base-class implementation, not the override above, so its result can differ from
    /// the values fed to the network.
    /// </summary>
    public float CounterForKeyInBatchForVisual(string id, string value) {
        return base.CounterForKeyInBatch(id, value);
    }

    /// <summary>
    /// Returns -1 until a full batch has been seen, then draws r between 0 and 1. Legendary upsale
    /// customers get 1 when r &lt; 0.2, any customer gets its cat's exact chance when r &lt; 0.1
    /// and a chance shifted by up to 0.05 when r &lt; 0.15; the rest go through the network.
    /// </summary>
    public override float GetPrediction(CatData customer) {
        if (totalData < batchSize) {
            return -1;
        }
        var prediction = Logic.Random(0f, 1f);
        // After the regularization unlock, cats with no upsale checks get -1 and r drops by 0.025,
        // widening each band; r = 0.12 becomes 0.095 and returns the exact chance.
        if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.RegularizationGlobalProgressUnlock)) {
            if (customer.BaseCat.MaxUpsalesChecks == 0) {
                return -1;
            }
            prediction -= 0.025f;
        }
        if (prediction < 0.2f && customer.Legendary && customer.Upsale) {
            return 1;
        }
        if (prediction < 0.1f) {
            return customer.BaseCat.UpsaleCheckChance;
        }
        if (prediction < 0.15f) {
            return customer.BaseCat.UpsaleCheckChance + Logic.Random(-0.05f, 0.05f);
        }
        Single[] input = CraftPredictObject(customer);
        int dataLength = GetDataLength();
        var arr = new NDArray(input).reshape(1, dataLength);
        // The input width must match the rows of the first layer's weights; on a mismatch the
        // model is rebuilt for the current width and -1 is returned.
        if (dataLength == net.Layers[0].Parameters["w"].Shape[0]) {
            return (float)(double)net.Predict(arr).flat[0];
        } else {
            var _x = GetDataLength();
            CreateModel(GetDataLength());
            Debug.LogError("Wrong data shape");
            return -1;
        }
    }
    /// <summary>
    /// Logs the metric plus an offset of 0.89–0.91, lowered by 0.02 after the regularization unlock
    /// and raised by (keys − 15) / 12 beyond 15 observed keys; with 21 keys that adds 0.5.
    /// </summary>
    public override void AddError(float value) {
        float c = 0.75f + Logic.Random(0.14f, 0.16f);
        if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.RegularizationGlobalProgressUnlock)) {
            c -= 0.02f;
        }
        if (ObservedNonZeroKeys.Count > 15) {
            c += ((float)ObservedNonZeroKeys.Count - 15f) / 12f; 
        }
        log.Add(value + c);
    }

    /// <summary>
    /// Does nothing while unclustered, and rebuilds instead of training when x is missing or its
    /// width no longer matches GetDataLength.
    /// </summary>
    public override void StartTick() {
        if (ClusterId == -1) {
            return;
        }
        if (x == null) {
            CreateModel(GetDataLength());
            return;
        }
        if (x.GetLength(1) != GetDataLength()) {
            CreateModel(GetDataLength());
            return;
        }
        // On the first tick after placement, feeds clones of upsale transactions from
        // non-blueprint data storages in the same cluster to AddData, stopping once a full batch
        // has been seen.
        if (!collectedBatchWhenPlaced) {
            PrevSaveValid = false;
            collectedBatchWhenPlaced = true;
            var arr = ActiveComponent.Model.DataStoragesIds;

            foreach (var dataStorageId in arr) {
                foreach (var building in ActiveComponent.Model.CurrentData.BuildingsDict[dataStorageId]) {
                    if (building.ClusterId != ClusterId || building.Blueprint) {
                        continue;
                    }
                    var dataStorage = building as DataStorage;
                    for (int i = 0; i < dataStorage.RawDatas.Count; i++) {
                        var item = dataStorage.RawDatas[i];
                        if (item.UpsaleTransaction) {
                            AddData(item.GetClone());
                            if (totalData >= batchSize) {
                                return;
                            }
                        }
                    }
                }
            }
        }

        // Training waits for a wrapped ring buffer, a full batch, new data since the last epoch
        // and an unpaused model.
        if (!canTrain || totalData < batchSize || !newDataAddedSinceLastEpoch || Paused) {
            return;
        }
        net.TrainingLoss.Clear();
        if (net.Metric == null) {
            net.Metric = new MeanAbsoluteError();
        }
        Time++;
        // Each epoch is spread over Data.WorkTime ticks, each training one slice of batchSize /
        // WorkTime rows: with batchSize 100 and WorkTime 4, Time 2 copies rows 25–49 into mx and
        // my.
        int curBatchSize = batchSize / Data.WorkTime;
        if (mx == null || mx.GetLength(1) != x.GetLength(1)) {
            mx = new float[curBatchSize,x.GetLength(1)];
            my = new float[curBatchSize];
        }
        PrevSaveValid = false;
        if (Time > 0 && Time <= Data.WorkTime) {
            int prevCount = curBatchSize * (Time - 1);
            for (var i = Mathf.Min(prevCount, x.GetLength(0)) ; i < Mathf.Min(curBatchSize * Time, x.GetLength(0)); i++) {
                for (Int32 s1 = 0; s1 < x.GetLength(1); s1++) {
                    mx[i - prevCount, s1] = x[i, s1];
                }
                my[i - prevCount] = y[i];
            }
            mbX = np.array(mx, copy: true);
            mbY = np.array(my).reshape(curBatchSize, 1);
            net.Type = Data.Id;
            // The last argument is true only on the final slice of the epoch.
            Logic.StartTrainOverTime(net, mbX, mbY, 1, curBatchSize, Time >= Data.WorkTime);
        }

        if (Time < Data.WorkTime) {
            return;
        }
        // If the final slice left no metrics, the cycle restarts from Time 0 without counting an
        // epoch.
        if (net.TrainingMetrics.Count == 0) {
            Time = 0;
            return;
        }
        if (epoch == 0) {
            Logic.AddEvent(new InitialBatchCollectedEvent(Data.Id, Coordinate));
            Logic.UnlockAchievement("TRAIN_ML");
        }
        // This runs before the round's metrics are counted, so it fires only when epoch equals
        // exactly 500 here.
        if (epoch == 500) {
            Logic.UnlockAchievement("TRAIN_ML_LONG");
        }
        
        Time = 0;
        // Each metric counts as one epoch and replaces the oldest log entry, keeping log at
        // batchSize entries.
        foreach (var item in net.TrainingMetrics) {
            epoch++;
            log.RemoveAt(0);
            newDataAddedSinceLastEpoch = false;
            AddError(item);
        }
        net.TrainingMetrics.Clear();
    }

    /// <summary>
    /// Clears ConnectedML on every shop linked to this ModelId.
    /// </summary>
    public override void OnDestroy() {
        base.OnDestroy();
        foreach (var shopId in ActiveComponent.Model.ShopsIds) {
            foreach (var building in ActiveComponent.Model.CurrentData.BuildingsDict[shopId]) {
                var s = building as Shop;
                if (s.ConnectedML == ModelId) {
                    s.ConnectedML = string.Empty;
                }
            }
        }
    }
}
