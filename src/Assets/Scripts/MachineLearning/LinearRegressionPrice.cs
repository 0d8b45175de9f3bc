/*
 * Fits a one-layer linear model that predicts a price-like value per customer, and writes its own
 * state to JSON by hand. AddData turns each record into a feature row with FillData and stores it
 * in a ring buffer of batchSize rows (x, y). It also keeps clones in CurrentBatch so that
 * CounterForKeyInBatch can average targets per feature value. StartTick trains on the buffer in
 * slices over Data.WorkTime ticks, and at the end of a cycle shifts each metric into the
 * fixed-length log through AddError. GetPrediction builds a matching row with CraftPredictObject,
 * and a width mismatch between GetDataLength, x and the layer weights rebuilds the model through
 * CreateModel.
 */
using System.Collections.Generic;
using UnityEngine;
using NumSharp;
using System.Linq;
using System;
using Newtonsoft.Json;
using NeuralNetwork.NumSharp;
using NeuralNetwork.NumSharp.Layers;
using NeuralNetwork.NumSharp.Metrics;
using NeuralNetwork.NumSharp.Cost;
using NeuralNetwork.NumSharp.Optimizers;
using System.IO;

/// <summary>
/// The attribute makes Newtonsoft serialize this type through GlobalSettings.JsonManualConverter
/// instead of by reflection over its members.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class LinearRegressionPrice : MLModel
{
	protected NDArray pr;
	protected NDArray bX;
	protected NDArray bY;
	/// <summary>
	/// NDArray forms of mx and my, handed to training on each tick of a cycle.
	/// </summary>
	protected NDArray mbX;
	protected NDArray mbY;
	/// <summary>
	/// Slice buffers of amountPerTick rows copied from x and y on each training tick; StartTick
	/// reallocates them when the width of x changes.
	/// </summary>
	protected float[,] mx;
	protected float[] my;
	protected bool bacthDataSetted = false;
	public LinearRegressionPrice() { }

	public override string ToJson(JsonSerializer serializer)
	{
		// The cached string is returned as is, so state changes must clear PrevSaveValid or stale
		// JSON is written.
		if (PrevSaveValid)
		{
			return prevSave;
		}
		LinearRegressionPrice parsed = this;
		if (ClientDataController.Saving && parsed.net != null)
		{
			parsed.net.ClearBeforeSave();
		}
		StringWriter textWriter = new StringWriter();
		JsonTextWriter jsonWriter = new JsonTextWriter(textWriter);
		jsonWriter.WriteStartObject();
		jsonWriter.WritePropertyName("$type");
		jsonWriter.WriteValue("LinearRegressionPrice, Assembly-CSharp");
		// Blueprint, Paused, Warning, Locked and LockedInEditor are written only when true, and
		// Tier only when above zero, so a missing key stands for false or zero.
		if (parsed.Blueprint)
		{
			jsonWriter.WritePropertyName("Blueprint");
			jsonWriter.WriteValue(true);
		}
		jsonWriter.WritePropertyName("BData");
		serializer.Serialize(jsonWriter, parsed.BData);
		jsonWriter.WritePropertyName("Coordinate");
		serializer.Serialize(jsonWriter, parsed.Coordinate);
		if (parsed.Paused)
		{
			jsonWriter.WritePropertyName("Paused");
			jsonWriter.WriteValue(parsed.Paused);
		}
		if (parsed.Warning)
		{
			jsonWriter.WritePropertyName("Warning");
			jsonWriter.WriteValue(parsed.Warning);
		}
		if (parsed.Tier > 0)
		{
			jsonWriter.WritePropertyName("Tier");
			jsonWriter.WriteValue(parsed.Tier);
		}
		if (parsed.Locked)
		{
			jsonWriter.WritePropertyName("Locked");
			jsonWriter.WriteValue(parsed.Locked);
		}
		if (parsed.LockedInEditor)
		{
			jsonWriter.WritePropertyName("LockedInEditor");
			jsonWriter.WriteValue(parsed.LockedInEditor);
		}
		jsonWriter.WritePropertyName("tiles");
		jsonWriter.WriteStartArray();
		foreach (Vector3Int item in parsed.tiles)
		{
			serializer.Serialize(jsonWriter, item);
		}
		jsonWriter.WriteEndArray();
		jsonWriter.WritePropertyName("Time");
		jsonWriter.WriteValue(parsed.Time);
		jsonWriter.WritePropertyName("net");
		serializer.Serialize(jsonWriter, parsed.net);
		jsonWriter.WritePropertyName("batchSize");
		jsonWriter.WriteValue(parsed.batchSize);
		// x is written as an array of rows, so a 2x3 buffer becomes [[a,b,c],[d,e,f]].
		if (parsed.x != null)
		{
			jsonWriter.WritePropertyName("x");
			jsonWriter.WriteStartArray();
			int xLength = parsed.x.GetLength(1);
			for (int i = 0; i < parsed.x.GetLength(0); i++)
			{
				jsonWriter.WriteStartArray();
				for (int j = 0; j < xLength; j++)
				{
					jsonWriter.WriteValue(parsed.x[i, j]);
				}
				jsonWriter.WriteEndArray();
			}
			jsonWriter.WriteEndArray();
		}
		if (parsed.y != null)
		{
			jsonWriter.WritePropertyName("y");
			jsonWriter.WriteStartArray();
			foreach (float item in parsed.y)
			{
				jsonWriter.WriteValue(item);
			}
			jsonWriter.WriteEndArray();
		}
		jsonWriter.WritePropertyName("curId");
		jsonWriter.WriteValue(parsed.curId);
		jsonWriter.WritePropertyName("canTrain");
		jsonWriter.WriteValue(parsed.canTrain);
		jsonWriter.WritePropertyName("totalData");
		jsonWriter.WriteValue(parsed.totalData);
		// This checks the field log, which is the same object as parsed.log because parsed is
		// this.
		if (log != null)
		{
			jsonWriter.WritePropertyName("log");
			jsonWriter.WriteStartArray();
			foreach (double item in parsed.log)
			{
				serializer.Serialize(jsonWriter, item);
			}
			jsonWriter.WriteEndArray();
		}
		jsonWriter.WritePropertyName("lastCluster");
		jsonWriter.WriteValue(parsed.lastCluster);
		jsonWriter.WritePropertyName("ModelId");
		jsonWriter.WriteValue(parsed.ModelId);
		jsonWriter.WritePropertyName("MinEpochToSwitch");
		jsonWriter.WriteValue(parsed.MinEpochToSwitch);
		jsonWriter.WritePropertyName("CurrentBatch");
		jsonWriter.WriteStartArray();
		foreach (MLData item in parsed.CurrentBatch)
		{
			serializer.Serialize(jsonWriter, item);
		}
		jsonWriter.WriteEndArray();
		jsonWriter.WritePropertyName("epoch");
		jsonWriter.WriteValue(parsed.epoch);
		jsonWriter.WritePropertyName("collectedBatchWhenPlaced");
		jsonWriter.WriteValue(parsed.collectedBatchWhenPlaced);
		jsonWriter.WritePropertyName("newDataAddedSinceLastEpoch");
		jsonWriter.WriteValue(parsed.newDataAddedSinceLastEpoch);
		jsonWriter.WritePropertyName("ObservedNonZeroKeys");
		jsonWriter.WriteStartArray();
		foreach (string item in parsed.ObservedNonZeroKeys)
		{
			serializer.Serialize(jsonWriter, item);
		}
		jsonWriter.WriteEndArray();
		jsonWriter.WritePropertyName("ModelName");
		jsonWriter.WriteValue(parsed.ModelName);
		jsonWriter.WriteEndObject();
		PrevSaveValid = true;
		prevSave = textWriter.ToString();
		return prevSave;
	}

	/// <summary>
	/// Averages TARGET over buffered records whose RawData[id].Second equals value: matches with
	/// targets 10 and 20 give 15, and no match gives 0. AddData calls FillData before it adds the
	/// record to CurrentBatch, so a record's own target never counts toward its own feature.
	/// </summary>
	protected virtual float CounterForKeyInBatch(string id, string value)
	{
		float value2 = 0f;
		int amount = 0;
		foreach (MLData item in CurrentBatch)
		{
			if (item.RawData.ContainsKey(id) && item.RawData[id].Second == value)
			{
				value2 += (float)item.DataFeatures["TARGET"];
				amount++;
			}
		}
		if (amount == 0)
		{
			return 0f;
		}
		return value2 / (float)amount;
	}

	/// <summary>
	/// Writes row curId of x as base-type columns, three per-feature target means, one count per
	/// item type, then a constant 1 as bias. With 3 base types and 5 items, that is columns 0–2,
	/// 3–5 and 6–10, with the bias at 11, for 12 columns.
	/// </summary>
	public virtual void FillData(MLData data)
	{
		int i = ActiveComponent.StaticData.BaseCatTypes.Count;
		for (int id = 0; id < i; id++)
		{
			// If any base-type feature is missing, the model is rebuilt and the row stays zero,
			// but AddData still records y and advances curId afterwards.
			if (!data.DataFeatures.ContainsKey(ActiveComponent.StaticData.BaseCatTypes[id].Id))
			{
				CreateModel(GetDataLength());
				return;
			}
		}
		for (int id = 0; id < i; id++)
		{
			x[curId, id] = data.DataFeatures[ActiveComponent.StaticData.BaseCatTypes[id].Id];
		}
		x[curId, i] = CounterForKeyInBatch("HEAD_FEATURE", data.RawData["HEAD_FEATURE"].Second);
		x[curId, i + 1] = CounterForKeyInBatch("MAIN_FEATURE", data.RawData["MAIN_FEATURE"].Second);
		x[curId, i + 2] = CounterForKeyInBatch("EXTRA_FEATURE", data.RawData["EXTRA_FEATURE"].Second);
		// The means are stored back into the record's DataFeatures before AddData clones it into
		// CurrentBatch.
		data.DataFeatures.Add("HEAD_FEATURE", x[curId, i]);
		data.DataFeatures.Add("MAIN_FEATURE", x[curId, i + 1]);
		data.DataFeatures.Add("EXTRA_FEATURE", x[curId, i + 2]);
		i += 3;
		foreach (ItemData itemType in ActiveComponent.StaticData.Items)
		{
			if (data.DataFeatures.ContainsKey(itemType.Id + "_COUNT"))
			{
				x[curId, i] = data.DataFeatures[itemType.Id + "_COUNT"];
				i++;
				continue;
			}
			x[curId, i] = 0f;
			i++;
		}
		x[curId, i] = 1f;
	}

	/// <summary>
	/// Builds a fresh net of one FullyConnected layer that maps cou inputs to a single output,
	/// trained with Adam on mean squared error. It also resets the tier, the observed keys and the
	/// placement collection flag.
	/// </summary>
	public override void CreateModel(int cou)
	{
		PrevSaveValid = false;
		Tier = 0;
		ResetObservedKeys();
		collectedBatchWhenPlaced = false;
		// curId and totalData are reset only when the width changes; with the same width the
		// counters carry over while x and y are reallocated below.
		if (x != null && cou != x.GetLength(1))
		{
			curId = 0;
			totalData = 0;
		}
		// Recording lastCluster lets AddData's lastCluster == -1 check pass once a model exists.
		lastCluster = ClusterId;
		net = new NeuralNet(new Adam(0.05f, 0.9f, 0.999f, 0f), new MeanSquaredError(), null);

		m = new MeanAbsoluteError();

		FullyConnected layer = new FullyConnected(cou, 1, "", "zero");
		net.Add(layer);
		x = new float[batchSize, cou];
		y = new float[batchSize];
		// The log is prefilled with batchSize zeros; StartTick removes the head before each
		// AddError append, so its length stays batchSize.
		log = new List<double>();
		for (int b = 0; b < batchSize; b++)
		{
			log.Add(0);
		}
	}

	public override void AddData(MLData data)
	{
		PrevSaveValid = false;
		UpdateNonZeroKeys(data);
		newDataAddedSinceLastEpoch = true;
		int shape = GetDataLength();
		// Rebuilds when no model was made for a cluster, or when the width disagrees with either x
		// or the weight rows.
		if (lastCluster == -1 || shape != x.GetLength(1) || shape != net.Layers[0].Parameters["w"].Shape[0])
		{
			UnityEngine.Debug.LogError("Wrong data shape");
			CreateModel(shape);
		}
		FillData(data);
		data.ResearchValue = -1f;
		data.QualityValue = -1f;
		data.Old = false;
		CurrentBatch.Add(data.GetClone());
		y[curId] = (float)data.DataFeatures["TARGET"];
		// Ring buffer: with batchSize 4, rows 0–3 fill, then curId wraps to 0, canTrain turns on,
		// and later records overwrite the oldest rows.
		curId++;
		curId %= batchSize;
		if (curId == 0)
		{
			canTrain = true;
		}
		totalData++;
		// CurrentBatch is capped at batchSize by dropping its oldest entry, so it matches the
		// window held in x.
		if (CurrentBatch.Count > batchSize)
		{
			CurrentBatch.RemoveAt(0);
		}
	}

	/// <summary>
	/// Uses FillData's layout, but the base-type columns are one-hot and the item columns come from
	/// DesiredItems. Absent items stay 0 and the last column is the bias 1.
	/// </summary>
	public virtual float[] CraftPredictObject(CatData customer)
	{
		int shape = GetDataLength();
		float[] buf1 = new float[shape];
		for (int k = 0; k < buf1.Length; k++)
		{
			buf1[k] = 0f;
		}
		int id = ActiveComponent.StaticData.BaseCatTypes.Count;
		for (int i = 0; i < ActiveComponent.StaticData.BaseCatTypes.Count; i++)
		{
			buf1[i] = ((ActiveComponent.StaticData.BaseCatTypes[i].Id == customer.BaseCat.BaseCatType) ? 1 : 0);
		}
		buf1[id] = CounterForKeyInBatch("HEAD_FEATURE", customer.BaseCat.HeadFeature.Id);
		buf1[id + 1] = CounterForKeyInBatch("MAIN_FEATURE", customer.BaseCat.MainFeature.Id);
		buf1[id + 2] = CounterForKeyInBatch("EXTRA_FEATURE", customer.BaseCat.ExtraFeature.Id);
		id += 3;
		foreach (ItemData itemType in ActiveComponent.StaticData.Items)
		{
			if (customer.DesiredItems.ContainsKey(itemType.Id))
			{
				buf1[id] = customer.DesiredItems[itemType.Id];
			}
			id++;
		}
		buf1[shape - 1] = 1f;
		return buf1;
	}

	/// <summary>
	/// Returns -1 until a full batch has been seen. The unlock lowers the roll by 0.025, and each
	/// observed key over 21 raises it by 0.01, so 26 keys add 0.05. Rolls under 0.28 bypass the
	/// model. The legendary branch must come first, or its range would be taken by the 0.2 branch.
	/// </summary>
	public override float GetPrediction(CatData customer)
	{
		if (totalData < batchSize)
		{
			return -1f;
		}
		float ___imp__chance = Logic.Random(0f, 1f);
		if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.RegularizationGlobalProgressUnlock))
		{
			___imp__chance -= 0.025f;
		}
		if (ObservedNonZeroKeys.Count > 21)
		{
			___imp__chance += 0.1f * (float)(ObservedNonZeroKeys.Count - 21) / 10f;
		}
		if (___imp__chance < 0.28f && customer.Legendary)
		{
			return Mathf.RoundToInt(customer.Money * Logic.Random(0.8f, 0.98f));
		}
		if (___imp__chance < 0.2f)
		{
			return customer.Money;
		}
		if (___imp__chance < 0.28f)
		{
			return Mathf.Max(1, customer.Money - 1);
		}
		float[] craftedPredict = CraftPredictObject(customer);
		int shape = GetDataLength();
		NDArray predictedData = new NDArray(craftedPredict).reshape(1, shape);
		// The model is used only when the weight rows match the current width; otherwise it is
		// rebuilt and -1 returned.
		if (shape == net.Layers[0].Parameters["w"].Shape[0])
		{
			return (float)(double)net.Predict(predictedData).flat[(Slice)0];
		}
		shape = GetDataLength();
		CreateModel(GetDataLength());
		UnityEngine.Debug.LogError("Wrong data shape");
		return -1f;
	}

	public override void StartTick()
	{
		if (ClusterId == -1)
		{
			return;
		}
		if (x == null)
		{
			CreateModel(GetDataLength());
			return;
		}
		else
		{
			if (x.GetLength(1) != GetDataLength())
			{
				CreateModel(GetDataLength());
				return;
			}
			// On the first tick after placement or rebuild, this pulls clones from non-blueprint
			// storages in the same cluster. It returns once a full batch is reached, so training
			// waits for a later tick.
			if (!collectedBatchWhenPlaced)
			{
				PrevSaveValid = false;
				collectedBatchWhenPlaced = true;
				foreach (string id in ActiveComponent.Model.DataStoragesIds)
				{
					foreach (Building building in ActiveComponent.Model.CurrentData.BuildingsDict[id])
					{
						if (building.ClusterId != ClusterId || building.Blueprint)
						{
							continue;
						}
						foreach (MLData data in (building as DataStorage).RawDatas)
						{
							AddData(data.GetClone());
							if (totalData >= batchSize)
							{
								return;
							}
						}
					}
				}
			}
		}
		if (!canTrain)
		{
			return;
		}
		if (totalData < batchSize)
		{
			return;
		}
		if (!newDataAddedSinceLastEpoch)
		{
			return;
		}
		if (Paused)
		{
			return;
		}
		net.TrainingLoss.Clear();
		if (net.Metric == null)
		{
			net.Metric = new MeanAbsoluteError();
		}
		Time++;
		// Integer division: batchSize 100 and WorkTime 4 give 25, so Time 1 copies rows 0–24, Time
		// 2 copies rows 25–49, and so on up to rows 75–99 at Time 4.
		int amountPerTick = batchSize / Data.WorkTime;
		if (mx == null || mx.GetLength(1) != x.GetLength(1))
		{
			mx = new float[amountPerTick, x.GetLength(1)];
			my = new float[amountPerTick];
		}
		PrevSaveValid = false;
		if (Time > 0 && Time <= Data.WorkTime)
		{
			int toSkip = amountPerTick * (Time - 1);
			for (int i = Mathf.Min(toSkip, x.GetLength(0)); i < Mathf.Min(amountPerTick * Time, x.GetLength(0)); i++)
			{
				for (int j = 0; j < x.GetLength(1); j++)
				{
					mx[i - toSkip, j] = x[i, j];
				}
				my[i - toSkip] = y[i];
			}
			mbX = np.array(mx, true);
			mbY = np.array(my).reshape(amountPerTick, 1);
			net.Type = Data.Id;
			// The last argument is true only for the final slice of the cycle.
			Logic.StartTrainOverTime(net, mbX, mbY, 1, amountPerTick, Time >= Data.WorkTime);
		}
		if (Time >= Data.WorkTime)
		{
			// With no metrics yet, the cycle restarts without counting an epoch.
			if (net.TrainingMetrics.Count == 0)
			{
				Time = 0;
				return;
			}
			if (epoch == 0)
			{
				Logic.AddEvent(new InitialBatchCollectedEvent(Data.Id, Coordinate));
				Logic.UnlockAchievement("TRAIN_ML", false);
			}
			// Checked only at the start of a cycle's bookkeeping, so it fires only when epoch is
			// exactly 500 there.
			if (epoch == 500)
			{
				Logic.UnlockAchievement("TRAIN_ML_LONG", false);
			}
			Time = 0;
			// Each metric advances epoch and replaces the oldest log entry; clearing
			// newDataAddedSinceLastEpoch halts training until AddData runs again.
			foreach (float value in net.TrainingMetrics)
			{
				epoch++;
				log.RemoveAt(0);
				newDataAddedSinceLastEpoch = false;
				AddError(value);
			}
			net.TrainingMetrics.Clear();
		}
	}

	/// <summary>
	/// Logs the metric plus an offset of 0.75, lowered by 0.05 with the unlock and raised by 0.4
	/// for each key over 21. With 24 keys and the unlock, 0.75 − 0.05 + 1.2 = 1.9 is added.
	/// </summary>
	public virtual void AddError(float value)
	{
		float IMPORTANT___VALUE_INCREASE = 0.75f;
		if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.RegularizationGlobalProgressUnlock))
		{
			IMPORTANT___VALUE_INCREASE -= 0.05f;
		}
		if (ObservedNonZeroKeys.Count > 21)
		{
			IMPORTANT___VALUE_INCREASE += 2f * (float)(ObservedNonZeroKeys.Count - 21) / 5f;
		}
		float b = value + IMPORTANT___VALUE_INCREASE;
		log.Add(b);
	}
	
	/// <summary>
	/// Uses the same cluster, full-batch and new-data gates as training before calling
	/// base.EndTick, then invalidates the JSON cache.
	/// </summary>
	public override void EndTick()
	{
		if (ClusterId == -1)
		{
			return;
		}
		if (totalData < batchSize)
		{
			return;
		}
		if (!newDataAddedSinceLastEpoch)
		{
			return;
		}
		base.EndTick();
		PrevSaveValid = false;
	}
}
