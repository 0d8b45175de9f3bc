/*
 * A neural pricing model derived from NNPrice. It builds a two-layer fully connected network
 * trained with Adam on mean squared error, and it keeps a batch buffer sized by batchSize (600).
 * ToJson writes the model's state by hand into a JSON string and caches it in prevSave until
 * PrevSaveValid is cleared, which CreateModel does. GetPrediction returns -1 until totalData
 * reaches batchSize. After that it often returns shortcut prices based on the customer's Money and
 * the epoch, and it rebuilds the model when the feature count no longer matches the first layer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

public class NN4Price : NNPrice
{
	public NN4Price()
	{
		collectedBatchWhenPlaced = false;

		// batchSize sets the number of rows in x, the length of y and the number of zeros that
		// CreateModel puts into log. GetPrediction also uses it as the minimum totalData before it
		// answers.
		batchSize = 600;
	}


    /// <summary>
    /// Returns the cached prevSave while PrevSaveValid is set. Otherwise it writes "$type" first
    /// and the other properties in a fixed order. Flags are written only when true and Tier only
    /// when positive, so a missing property means false or 0.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
		if (PrevSaveValid)
			return prevSave;

		NN4Price storeDate = this;
		if (ClientDataController.Saving && storeDate.net != null)
		{
			storeDate.net.ClearBeforeSave();
		}

		var stringWriter = new System.IO.StringWriter();
		using (var writer = new JsonTextWriter(stringWriter))
		{
			writer.WriteStartObject();

			writer.WritePropertyName("$type");
			writer.WriteValue("NN4Price, Assembly-CSharp");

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
				writer.WriteValue(true);
			}
			if (storeDate.Warning)
			{
				writer.WritePropertyName("Warning");
				writer.WriteValue(true);
			}
			if (storeDate.Tier > 0)
			{
				writer.WritePropertyName("Tier");
				writer.WriteValue(storeDate.Tier);
			}
			if (storeDate.Locked)
			{
				writer.WritePropertyName("Locked");
				writer.WriteValue(true);
			}
			if (storeDate.LockedInEditor)
			{
				writer.WritePropertyName("LockedInEditor");
				writer.WriteValue(true);
			}
			writer.WritePropertyName("tiles");
			writer.WriteStartArray();
			foreach (var tile in storeDate.tiles)
			{
				serializer.Serialize(writer, tile);
			}
			writer.WriteEndArray();
			if (storeDate.inputs != null)
			{
				writer.WritePropertyName("inputs");
				writer.WriteStartArray();
				foreach (var tile in storeDate.inputs)
				{
					serializer.Serialize(writer, tile);
				}
				writer.WriteEndArray();
			}
			if (storeDate.outputs != null)
			{
				writer.WritePropertyName("outputs");
				writer.WriteStartArray();
				foreach (var tile in storeDate.outputs)
				{
					serializer.Serialize(writer, tile);
				}
				writer.WriteEndArray();
			}
			writer.WritePropertyName("Time");
			writer.WriteValue(storeDate.Time);

			writer.WritePropertyName("net");
			serializer.Serialize(writer, storeDate.net);
			writer.WritePropertyName("batchSize");
			writer.WriteValue(storeDate.batchSize);

			// x is written as an array of rows, each holding x.GetLength(1) values: a 600 by 12
			// buffer becomes 600 inner arrays of 12 floats.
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
			writer.WritePropertyName("ModelName");
			writer.WriteValue(storeDate.ModelName);

			writer.WritePropertyName("CurrentBatch");
			writer.WriteStartArray();

			// CurrentBatch and ObservedNonZeroKeys are enumerated without a null check, so both
			// must be non-null before ToJson runs.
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
			writer.WritePropertyName("MinEpochToSwitch");
			writer.WriteValue(storeDate.MinEpochToSwitch);

			writer.WritePropertyName("ObservedNonZeroKeys");
			writer.WriteStartArray();
			foreach (var key in storeDate.ObservedNonZeroKeys)
			{
				serializer.Serialize(writer, key);
			}
			writer.WriteEndArray();

			writer.WriteEndObject();
		}

		// Any code that changes saved state has to reset PrevSaveValid, or this cached string is
		// returned unchanged.
		PrevSaveValid = true;
		prevSave = stringWriter.ToString();
		return prevSave;
	}

	/// <summary>
	/// Rebuilds the network for cou input features and resets Tier, MinEpochToSwitch and the
	/// observed keys. curId and totalData return to 0 only when an existing x has a different
	/// column count. With the same width, the counters are kept while x, y and log are reallocated
	/// below.
	/// </summary>
	public override void CreateModel(int cou)
	{
		PrevSaveValid = false;
		Tier = 3;
		MinEpochToSwitch = 150;
		ResetObservedKeys();
		collectedBatchWhenPlaced = false;
		if(x != null && cou != x.GetLength(1))
        {
			curId = 0;
			totalData = 0;
		}
		lastCluster = ClusterId;

		net = new NeuralNetwork.NumSharp.NeuralNet(new NeuralNetwork.NumSharp.Optimizers.Adam(0.02f, 0.9f, 0.999f, 0f), new NeuralNetwork.NumSharp.Cost.MeanSquaredError());
		m = new NeuralNetwork.NumSharp.Metrics.MeanAbsoluteError();

		// Layer widths are cou → cou/3 with relu → 1 with no activation, using integer division:
		// cou = 12 gives 12→4→1.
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

		x = new float[batchSize, cou];
		y = new float[batchSize];
		log = new List<double>();
		for (var i = 0; i < batchSize; i++)
			log.Add(0);

	}

	public override float GetPrediction(CatData customer)
	{
		if (totalData < batchSize)
			return -1;
		// One draw is tested against the thresholds in order. For example, once epoch exceeds
		// MinEpochToSwitch, a non-legendary customer gets Money when rand < 0.38, Money−1 (at
		// least 1) when 0.38 ≤ rand < 0.72, and the network's output otherwise.
		float rand = (float)ActiveComponent.Model.GlobalRandom.NextDouble();
		if (rand < 0.68f && customer.Legendary)
			return Mathf.RoundToInt(customer.Money * Logic.Random(0.8f, 0.98f));
		if (epoch > MinEpochToSwitch && rand < 0.38f)
			return customer.Money;
		if (epoch > MinEpochToSwitch / 4 && rand < 0.72f)
			return Mathf.Max(1, customer.Money - 1);
		var d = CraftPredictObject(customer);
		var cou = GetDataLength();
		var x = new NumSharp.NDArray(d).reshape(1, cou);
		// The single sample is compared with the input width of the first layer's weight matrix.
		// On a mismatch, the model is rebuilt for the current data length and this call returns
		// -1.
		if(cou == net.Layers[0].Parameters["w"].Shape[0])
			return (float)net.Predict(x).flat[0];
		int cou2 = GetDataLength();
		CreateModel(cou2);
		Debug.LogError("Wrong data shape");
		return -1;
	}

    public override void AddError(float value)
    {
		// Subtracts 5.3 and floors the result at 0. Before MinEpochToSwitch, it blends the raw
		// value with its square root, weighting the square root by the share of epochs done.
		// Example with epoch 75 and Min 150: 21.3 → 16 → 0.5·4 + 0.5·16 = 10 → 8 → 5.
		value = Mathf.Max(0f, value - 5.3f); //random avg derror
		if (epoch < MinEpochToSwitch)
		{
			float normalPart = (MinEpochToSwitch - epoch) / (float)MinEpochToSwitch;

			value = (1 - normalPart) * Mathf.Sqrt(value) + value * normalPart;

			value *= 0.8f;
		}
		else
		{
			value = Mathf.Sqrt(value);

			value *= 0.6f;
		}
		value -= 3f; //to favour perfect price
		if (ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(ActiveComponent.StaticData.Settings.NNRegularizationGlobalProgressUnlock))
			value *= 0.75f;
		// With the unlock, the 5 in the example becomes 3.75. The result never drops below a
		// random floor between 0.28 and 0.54.
		value = Mathf.Max(Logic.Random(0.28f, 0.54f), value);
		log.Add(value);
	}
}
