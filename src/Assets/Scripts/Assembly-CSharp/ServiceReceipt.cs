/*
 * Extends Receipt with two flags and writes itself to JSON by hand, caching the text in prevSave
 * behind PrevSaveValid. Once the cache is filled, later calls return the stored string without
 * looking at the fields again, until something clears the flag. Output is always written. The
 * other properties appear only when they differ from their defaults: Id "COLLECT_WOOD_TREE", Time
 * 20, empty strings, empty quality maps and false flags.
 */
using System.IO;
using static GlobalSettings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

[Newtonsoft.Json.JsonConverter(typeof(JsonManualConverter))]
public class ServiceReceipt : Receipt
{
	public bool PyramidRequestRequired;

	public bool AddingToRequests;

	/// <summary>
	/// The stored string is reused while PrevSaveValid holds.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		if (this.PrevSaveValid)
		{
			return this.prevSave;
		}
		ServiceReceipt serviceReceipt = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		((JsonWriter)jsonTextWriter).WriteStartObject();
		((JsonWriter)jsonTextWriter).WritePropertyName("$type");
		((JsonWriter)jsonTextWriter).WriteValue("ServiceReceipt, Assembly-CSharp");
		((JsonWriter)jsonTextWriter).WritePropertyName("Output");
		// Output is written even when it is empty, unlike OutputQuality below, which is skipped
		// when it has no entries.
		serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)serviceReceipt.Output);
		if (serviceReceipt.OutputQuality.Count > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("OutputQuality");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)serviceReceipt.OutputQuality);
		}
		if (serviceReceipt.PerfectBiom.Length > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("PerfectBiom");
			((JsonWriter)jsonTextWriter).WriteValue(serviceReceipt.PerfectBiom);
		}
		if (serviceReceipt.NotPerfectBiom.Length > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("NotPerfectBiom");
			((JsonWriter)jsonTextWriter).WriteValue(serviceReceipt.NotPerfectBiom);
		}
		// Id is omitted when it equals "COLLECT_WOOD_TREE", so an absent Id stands for that value.
		if (serviceReceipt.Id != "COLLECT_WOOD_TREE")
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Id");
			((JsonWriter)jsonTextWriter).WriteValue(serviceReceipt.Id);
		}
		// Time is omitted at 20: a Time of 30 is written, while 20 leaves the property out.
		if (serviceReceipt.Time != 20)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Time");
			((JsonWriter)jsonTextWriter).WriteValue(serviceReceipt.Time);
		}
		if (serviceReceipt.Paused)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Paused");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		if (serviceReceipt.AddingToRequests)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("AddingToRequests");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		if (serviceReceipt.PyramidRequestRequired)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("PyramidRequestRequired");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		if (!string.IsNullOrEmpty(serviceReceipt.CollectedKey))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CollectedKey");
			((JsonWriter)jsonTextWriter).WriteValue(serviceReceipt.CollectedKey);
		}
		if (!string.IsNullOrEmpty(serviceReceipt.FakeCraftSource))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("FakeCraftSource");
			((JsonWriter)jsonTextWriter).WriteValue(serviceReceipt.FakeCraftSource);
		}
		((JsonWriter)jsonTextWriter).WriteEndObject();
		// The text is cached so later calls can skip rebuilding it.
		this.prevSave = stringWriter.ToString();
		this.PrevSaveValid = true;
		return this.prevSave;
	}
}
