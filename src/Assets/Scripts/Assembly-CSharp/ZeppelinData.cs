/*
 * Extends BuildingData as a zeppelin entry that reports IsZeppelin as true and writes itself to
 * JSON by hand on every call, without caching. Type, Speed, DestructionTime, PocketsCount and
 * PocketSize are always written. MaxPath, Width, Height, cost, research progress and CubeRequired
 * appear only when they differ from zero, 1 or empty. Knowledge progress and the other
 * BuildingData fields are not written at all.
 */
using System;
using System.IO;
using static GlobalSettings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

[Newtonsoft.Json.JsonConverter(typeof(JsonManualConverter))]
public class ZeppelinData : BuildingData
{
	/// <summary>
	/// The field starts at 1 and is always written, so the saved value is explicit even at that
	/// default.
	/// </summary>
	public int PocketsCount = 1;

	/// <summary>
	/// The field starts at 0.2 and is always written by ToJson.
	/// </summary>
	public float Speed = 0.2f;

	/// <summary>
	/// A value of zero or less is left out of the JSON.
	/// </summary>
	public int MaxPath;

	/// <summary>
	/// The output is rebuilt on every call, and Id comes right after "$type".
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		ZeppelinData zeppelinData = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		((JsonWriter)jsonTextWriter).WriteStartObject();
		((JsonWriter)jsonTextWriter).WritePropertyName("$type");
		((JsonWriter)jsonTextWriter).WriteValue("ZeppelinData, Assembly-CSharp");
		((JsonWriter)jsonTextWriter).WritePropertyName("Id");
		((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.Id);
		// MaxPath is written only when it is positive, so a missing MaxPath means zero.
		if (zeppelinData.MaxPath > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("MaxPath");
			((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.MaxPath);
		}
		((JsonWriter)jsonTextWriter).WritePropertyName("Type");
		((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.Type);
		// Width and Height are left out at 1: a width of 2 is written, while 1 is not.
		if (zeppelinData.Width != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Width");
			((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.Width);
		}
		if (zeppelinData.Height != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Height");
			((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.Height);
		}
		((JsonWriter)jsonTextWriter).WritePropertyName("Speed");
		((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.Speed);
		((JsonWriter)jsonTextWriter).WritePropertyName("DestructionTime");
		((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.DestructionTime);
		((JsonWriter)jsonTextWriter).WritePropertyName("PocketsCount");
		((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.PocketsCount);
		((JsonWriter)jsonTextWriter).WritePropertyName("PocketSize");
		((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.PocketSize);
		// The cost pair is written only when the cost has at least one entry. CurResearchProgress
		// is written only above zero, and CubeRequired only when it is non-empty.
		if (ResourcesCost.Count > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCost");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)zeppelinData.ResourcesCost);
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCostQuality");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)zeppelinData.ResourcesCostQuality);
		}
		if (zeppelinData.CurResearchProgress > 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CurResearchProgress");
			((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.CurResearchProgress);
		}
		if (!string.IsNullOrEmpty(zeppelinData.CubeRequired))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CubeRequired");
			((JsonWriter)jsonTextWriter).WriteValue(zeppelinData.CubeRequired);
		}
		((JsonWriter)jsonTextWriter).WriteEndObject();
		// The string is returned without being stored, so the next call builds it again.
		return stringWriter.ToString();
	}

	public override bool IsZeppelin()
	{
		return true;
	}
}
