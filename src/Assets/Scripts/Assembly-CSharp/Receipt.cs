/*
 * Describes a crafting recipe (item counts and qualities going in and out, a time, and flags) and
 * writes itself to JSON by hand in ToJson. The written text is cached in prevSave. The cache is
 * reused only while PrevSaveValid is set and Paused still has the value it had when the text was
 * written. Any change to another field must therefore clear PrevSaveValid, or the old text keeps
 * being returned.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Receipt : BaseKeyData
{
	public Dictionary<string, int> Input = new Dictionary<string, int>();
	public Dictionary<string, int> InputQuality = new Dictionary<string, int>();
	public Dictionary<string, int> Output = new Dictionary<string, int>();
	public Dictionary<string, int> OutputQuality = new Dictionary<string, int>();
	public int Time = 20;
	public int MaxCraft;
	public bool Paused;
	public string PerfectBiom = string.Empty;
	public string NotPerfectBiom = string.Empty;
	public string FakeCraftSource = string.Empty;
	public string CollectedKey = string.Empty;
	public string ParentId = string.Empty;
	public bool ReceiptTimeRecalculated;
	public int LastRecieptTime;
	public bool PrevSaveValid;
	protected string prevSave = string.Empty;
	bool prevSavePaused;

	public Receipt()
	{
		Id = "COLLECT_WOOD_TREE";
	}

	/// <summary>
	/// Builds a recipe that yields one item of its own id at quality 0. The two cost dictionaries
	/// are stored by reference, not copied, so later changes to them show up in this recipe.
	/// </summary>
	public Receipt(Dictionary<string, int> costCount, Dictionary<string, int> costCountQualities, string id)
	{
		Id = id;
		Input = costCount;
		InputQuality = costCountQualities;
		Output = new Dictionary<string, int>();
		Output.Add(id, 1);
		OutputQuality = new Dictionary<string, int>();
		OutputQuality.Add(id, 0);
	}

	public virtual string ToJson(JsonSerializer serializer)
	{
		// Flipping Paused alone is enough to force a rebuild, because Paused is written only when
		// it is true.
		if (PrevSaveValid && prevSavePaused == Paused)
		{
			return prevSave;
		}
		Receipt receipt = this;
		StringWriter stringWriter = new StringWriter();
		using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
		{
			writer.WriteStartObject();
			writer.WritePropertyName("$type");
			writer.WriteValue("Receipt, Assembly-CSharp");
			writer.WritePropertyName("Id");
			writer.WriteValue(receipt.Id);
			writer.WritePropertyName("Input");
			serializer.Serialize(writer, receipt.Input);
			// Empty quality maps, a zero MaxCraft, a false Paused and empty strings are left out,
			// so a missing property stands for that default. Input, Output and Time are always
			// written, even when empty or zero.
			if (receipt.InputQuality.Count > 0)
			{
				writer.WritePropertyName("InputQuality");
				serializer.Serialize(writer, receipt.InputQuality);
			}
			writer.WritePropertyName("Output");
			serializer.Serialize(writer, receipt.Output);
			if (receipt.OutputQuality.Count > 0)
			{
				writer.WritePropertyName("OutputQuality");
				serializer.Serialize(writer, receipt.OutputQuality);
			}
			writer.WritePropertyName("Time");
			writer.WriteValue(receipt.Time);
			if (receipt.MaxCraft != 0)
			{
				writer.WritePropertyName("MaxCraft");
				writer.WriteValue(receipt.MaxCraft);
			}
			if (receipt.Paused)
			{
				writer.WritePropertyName("Paused");
				writer.WriteValue(true);
			}
			if (!string.IsNullOrEmpty(receipt.PerfectBiom))
			{
				writer.WritePropertyName("PerfectBiom");
				writer.WriteValue(receipt.PerfectBiom);
			}
			if (!string.IsNullOrEmpty(receipt.NotPerfectBiom))
			{
				writer.WritePropertyName("NotPerfectBiom");
				writer.WriteValue(receipt.NotPerfectBiom);
			}
			if (!string.IsNullOrEmpty(receipt.FakeCraftSource))
			{
				writer.WritePropertyName("FakeCraftSource");
				writer.WriteValue(receipt.FakeCraftSource);
			}
			if (!string.IsNullOrEmpty(receipt.CollectedKey))
			{
				writer.WritePropertyName("CollectedKey");
				writer.WriteValue(receipt.CollectedKey);
			}
			if (!string.IsNullOrEmpty(receipt.ParentId))
			{
				writer.WritePropertyName("ParentId");
				writer.WriteValue(receipt.ParentId);
			}
			writer.WriteEndObject();
		}
		// The cached text and the Paused value it was built with are stored together, so the check
		// at the top can compare them.
		prevSave = stringWriter.ToString();
		prevSavePaused = Paused;
		PrevSaveValid = true;
		return prevSave;
	}
}
