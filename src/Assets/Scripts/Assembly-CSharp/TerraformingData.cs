/*
 * Extends BuildingData as a terraforming entry that reports IsTerraforming as true and writes a
 * small JSON object by hand. Unlike the cached writers, ToJson builds a new string on every call.
 * It writes only the type name, Id, the cost pair, research and knowledge progress, and
 * CubeRequired. None of the fields declared in this class are written.
 */
using System.IO;
using static GlobalSettings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

[Newtonsoft.Json.JsonConverter(typeof(JsonManualConverter))]
public class TerraformingData : BuildingData
{
	public bool DefaultBiom;

	public string Arctic = string.Empty;

	public string Desert = string.Empty;

	public string Underground = string.Empty;

	public float FertilityValue;

	public string ConvertPrefix = string.Empty;

	public bool Extraction;

	public string TerrainAfterDestraction;

	public override bool IsTerraforming()
	{
		return true;
	}

	/// <summary>
	/// No cache is read or set here, so every call rebuilds the text from the current field values.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		TerraformingData terraformingData = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		((JsonWriter)jsonTextWriter).WriteStartObject();
		((JsonWriter)jsonTextWriter).WritePropertyName("$type");
		((JsonWriter)jsonTextWriter).WriteValue("TerraformingData, Assembly-CSharp");
		((JsonWriter)jsonTextWriter).WritePropertyName("Id");
		((JsonWriter)jsonTextWriter).WriteValue(terraformingData.Id);
		// Cost and cost quality are written together, and only when the cost has at least one
		// entry.
		if (ResourcesCost.Count > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCost");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)terraformingData.ResourcesCost);
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCostQuality");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)terraformingData.ResourcesCostQuality);
		}
		// Progress values are written only when they are above zero, so a missing value means
		// zero.
		if (terraformingData.CurResearchProgress > 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CurResearchProgress");
			((JsonWriter)jsonTextWriter).WriteValue(terraformingData.CurResearchProgress);
		}
		if (terraformingData.CurCatKnowlegeProgress > 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CurCatKnowlegeProgress");
			((JsonWriter)jsonTextWriter).WriteValue(terraformingData.CurCatKnowlegeProgress);
		}
		if (!string.IsNullOrEmpty(terraformingData.CubeRequired))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CubeRequired");
			((JsonWriter)jsonTextWriter).WriteValue(terraformingData.CubeRequired);
		}
		((JsonWriter)jsonTextWriter).WriteEndObject();
		// The string is returned directly and never stored in prevSave.
		return stringWriter.ToString();
	}
}
