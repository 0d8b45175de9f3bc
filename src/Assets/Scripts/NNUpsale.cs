/*
 * An upsale-chance model derived from LogRegUpsale and marked by IsUpsaleNN. It uses the same
 * two-layer network layout as the price model. AddData stores each sample's target in y at a
 * circular index curId, sets canTrain every time curId wraps, keeps at most batchSize clones in
 * CurrentBatch, and counts the balance of the TARGET classes. GetPrediction answers -1 until a
 * full batch has been seen, then mixes random shortcuts with the network output. ToJson caches its
 * JSON until a later AddData or CreateModel clears PrevSaveValid.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NumSharp;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

public class NNUpsale : LogRegUpsale
{
    /// <summary>
    /// Goes up by 1 for each sample whose TARGET is "1" and down by 1 for any other sample, so it
    /// holds the difference between the two counts. It is saved in ToJson.
    /// </summary>
    public int CollectDataForBalancing;
    public override bool IsUpsaleNN { get { return true; } }

    public override void AddError(float value)
	{
		// Takes the square root, then shifts it by a random amount between −0.75 and −0.25.
		// Example: 4 → 2 → 1.5 with a −0.5 shift → 1.2 after the switch epoch → 0.72 with the
		// unlock. The floor is 0.05.
		value = Mathf.Sqrt(value);
		float error2 = value + Logic.Random(-0.75f, -0.25f);

		if (epoch < MinEpochToSwitch)
			error2 *= 1.2f;
		else
			error2 *= 0.8f;

		if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.NNRegularizationGlobalProgressUnlock))
			error2 *= 0.6f;

		log.Add(Mathf.Max(error2, 0.05f));
	}

	public override void AddData(MLData data)
    {
		// The cached save is invalidated first, because this call changes the buffers. When
		// lastCluster is -1 the || skips reading x. Otherwise x must already exist.
		PrevSaveValid = false;
		UpdateNonZeroKeys(data);
		newDataAddedSinceLastEpoch = true;
		int cou = GetDataLength();
		// The model is rebuilt before FillData when no cluster is recorded yet or the feature
		// count changed. This keeps the stored row width equal to the current data length.
		if (-1 == lastCluster || cou != x.GetLength(1))
		{
			CreateModel(cou);
		}

		FillData(data);
		// These values are set on the caller's object before cloning, so both that object and the
		// stored clone carry -1, -1 and Old = false.
		data.ResearchValue = -1;
		data.QualityValue = -1;
		data.Old = false;
		CurrentBatch.Add(Logic.Clone(data));
		y[curId] = data.UpsaleCheckChance;
		if(data.RawData["TARGET"].Second == "1")
        {
			CollectDataForBalancing++;
		}
		else
        {
			CollectDataForBalancing--;
        }
		// curId wraps modulo batchSize: with 600, index 599 moves to 0 and sets canTrain.
		// totalData keeps growing past the batch size.
		curId += 1;
		curId %= batchSize;
		if (curId == 0)
			canTrain = true;
		totalData++;
		// Drops the oldest clone, so CurrentBatch holds the most recent batchSize samples.
		if (CurrentBatch.Count > batchSize)
		{
			CurrentBatch.RemoveAt(0);
		}
	}


	public override float GetPrediction(CatData customer)
	{
		if (totalData < batchSize)
			return -1;
		// With the RegularizationGlobalProgressUnlock, cats with MaxUpsalesChecks 0 get -1, and
		// rand is lowered by 0.025, which makes the shortcuts slightly more likely. Example: 0.29
		// becomes 0.265 and returns UpsaleCheckChance ±0.05.
		float rand = (float)Logic.Random(0, 1f);
		if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.RegularizationGlobalProgressUnlock))
		{
			if (customer.BaseCat.MaxUpsalesChecks == 0)
				return -1;
			rand -= 0.025f;
		}

		// Legendary customers with Upsale get 1 when rand < 0.28. Other customers get the base
		// chance below 0.2, a jittered base chance below 0.28, and the network's output at or
		// above 0.28.
		if (rand < 0.28f && customer.Legendary && customer.Upsale)
			return 1;
		if (rand < 0.2f)
			return customer.BaseCat.UpsaleCheckChance;
		if (rand < 0.28f)
			return customer.BaseCat.UpsaleCheckChance + Logic.Random(-0.05f, 0.05f);

		var d = CraftPredictObject(customer);
		var cou = GetDataLength();
		var x = new NumSharp.NDArray(d).reshape(1, cou);

		// A width mismatch with the first layer's weights rebuilds the model for the current data
		// length and returns -1 instead of a prediction.
		if (cou == net.Layers[0].Parameters["w"].Shape[0])
			return (float)net.Predict(x).flat[0];
		int cou2 = GetDataLength();
		CreateModel(cou2);
		Debug.LogError("Wrong data shape");
		return -1;
	}

	/// <summary>
	/// Returns the cached prevSave while it is valid. Flags are written only when true and Tier
	/// only when positive. This output includes canTrain and CollectDataForBalancing, and ModelName
	/// is written last.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
    {
		if (PrevSaveValid)
			return prevSave;

		NNUpsale storeDate = this;
		if (ClientDataController.Saving && storeDate.net != null)
		{
			storeDate.net.ClearBeforeSave();
		}

		var stringWriter = new System.IO.StringWriter();
		using (var writer = new JsonTextWriter(stringWriter))
		{
			writer.WriteStartObject();

			writer.WritePropertyName("$type");
			writer.WriteValue("NNUpsale, Assembly-CSharp");

			if (storeDate.Blueprint)
			{
				writer.WritePropertyName("Blueprint");
				writer.WriteValue(true);
			}

			writer.WritePropertyName("BData");
			serializer.Serialize(writer, storeDate.BData);

			writer.WritePropertyName("Coordinate");
			serializer.Serialize(writer, storeDate.Coordinate);

			if (storeDate.Paused)
			{
				writer.WritePropertyName("Paused");
				writer.WriteValue(storeDate.Paused);
			}
			if (storeDate.Warning)
			{
				writer.WritePropertyName("Warning");
				writer.WriteValue(storeDate.Warning);
			}
			if (storeDate.Tier > 0)
			{
				writer.WritePropertyName("Tier");
				writer.WriteValue(storeDate.Tier);
			}
			if (storeDate.Locked)
			{
				writer.WritePropertyName("Locked");
				writer.WriteValue(storeDate.Locked);
			}
			if (storeDate.LockedInEditor)
			{
				writer.WritePropertyName("LockedInEditor");
				writer.WriteValue(storeDate.LockedInEditor);
			}

			writer.WritePropertyName("CollectDataForBalancing");
			writer.WriteValue(storeDate.CollectDataForBalancing);

			writer.WritePropertyName("tiles");
			writer.WriteStartArray();
			foreach (var tile in storeDate.tiles)
			{
				serializer.Serialize(writer, tile);
			}
			writer.WriteEndArray();
			writer.WritePropertyName("Time");
			writer.WriteValue(storeDate.Time);
			
			writer.WritePropertyName("net");
			serializer.Serialize(writer, storeDate.net);
			writer.WritePropertyName("batchSize");
			writer.WriteValue(storeDate.batchSize);
			
			// Each row of x becomes an inner array of x.GetLength(1) floats.
			if (x != null)
			{
				writer.WritePropertyName("x");
				writer.WriteStartArray();
				var secondRank = x.GetLength(1);
				for (var i = 0; i < x.GetLength(0); i++)
				{
					writer.WriteStartArray();
					for (int j = 0; j < secondRank; j++)
					{
						writer.WriteValue(x[i, j]);
					}
					writer.WriteEndArray();
				}
				writer.WriteEndArray();
			}
			if (y != null)
			{
				writer.WritePropertyName("y");
				writer.WriteStartArray();
				foreach (var value in storeDate.y)
				{
					writer.WriteValue(value);
				}
				writer.WriteEndArray();
			}
			writer.WritePropertyName("curId");
			writer.WriteValue(storeDate.curId);
			writer.WritePropertyName("canTrain");
			writer.WriteValue(storeDate.canTrain);
			writer.WritePropertyName("totalData");
			writer.WriteValue(storeDate.totalData);

			if (log != null)
			{
				writer.WritePropertyName("log");
				writer.WriteStartArray();
				foreach (var value in storeDate.log)
				{
					serializer.Serialize(writer, value);
				}
				writer.WriteEndArray();
			}
			writer.WritePropertyName("lastCluster");
			writer.WriteValue(storeDate.lastCluster);
			writer.WritePropertyName("ModelId");
			writer.WriteValue(storeDate.ModelId);
			writer.WritePropertyName("MinEpochToSwitch");
			writer.WriteValue(storeDate.MinEpochToSwitch);
			writer.WritePropertyName("CurrentBatch");
			writer.WriteStartArray();
			
			foreach (var batch in storeDate.CurrentBatch)
			{
				serializer.Serialize(writer, batch);
			}
			
			writer.WriteEndArray();
			
			writer.WritePropertyName("epoch");
			writer.WriteValue(storeDate.epoch);
			writer.WritePropertyName("collectedBatchWhenPlaced");
			writer.WriteValue(storeDate.collectedBatchWhenPlaced);
			writer.WritePropertyName("newDataAddedSinceLastEpoch");
			writer.WriteValue(storeDate.newDataAddedSinceLastEpoch);

			// ObservedNonZeroKeys and CurrentBatch are enumerated without null checks, so both
			// must be non-null here.
			writer.WritePropertyName("ObservedNonZeroKeys");
			writer.WriteStartArray();
			foreach (var key in storeDate.ObservedNonZeroKeys)
			{
				serializer.Serialize(writer, key);
			}
			writer.WriteEndArray();

			writer.WritePropertyName("ModelName");
			writer.WriteValue(storeDate.ModelName);

			writer.WriteEndObject();
		}
		
		PrevSaveValid = true;
		prevSave = stringWriter.ToString();
		return prevSave;
    }

    /// <summary>
    /// Rebuilds the network with widths cou → cou/3 (relu) → 1: cou = 9 gives 9→3→1. curId and
    /// totalData reset only when the existing x has a different column count.
    /// </summary>
    public override void CreateModel(int cou)
	{
		PrevSaveValid = false;
		Tier = 3;
		MinEpochToSwitch = 150;
		ResetObservedKeys();
		collectedBatchWhenPlaced = false;
		if (x != null && cou != x.GetLength(1))
		{
			curId = 0;
			totalData = 0;
		}
		lastCluster = ClusterId;

		net = new NeuralNetwork.NumSharp.NeuralNet(new NeuralNetwork.NumSharp.Optimizers.Adam(0.02f, 0.9f, 0.999f, 0f), new NeuralNetwork.NumSharp.Cost.MeanSquaredError());
		m = new NeuralNetwork.NumSharp.Metrics.MeanAbsoluteError();

		int[] neurons = new int[] { cou, cou / 3 };
		int[] neurons2 = new int[] { cou / 3, 1 };
		string[] activations = new string[] { "relu", "" };
		for (var i = 0; i < neurons2.Length; i += 1)
		{
			var fc = new NeuralNetwork.NumSharp.Layers.FullyConnected(neurons[i], neurons2[i], activations[i], "normal");
			var d3 = NumSharp.np.array<double>(new NDArrayHelper(fc.Parameters["w"]).data);
			var max = NumSharp.np.max(NumSharp.np.abs(d3));

			net.Add(fc);
		}

		// Allocates batchSize rows of cou features, one target per row, and batchSize zero entries
		// in log.
		x = new float[batchSize, cou];
		y = new float[batchSize];
		log = new List<double>();
		for (var i = 0; i < batchSize; i++)
			log.Add(0);
	}

	public NNUpsale()
    {
		collectedBatchWhenPlaced = false;
		// A batchSize of 600 sets how many samples AddData stores before curId wraps and canTrain
		// is set.
		batchSize = 600;
	}
}
