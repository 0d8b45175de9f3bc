/*
 * Holds the template for a territory that can be bought and writes it to JSON by hand.
 * InitAsRandom turns its terrain flags into trait words and seeds a random generator from the map
 * key plus TerritoryId. It then replaces TerritoryNameKey with one name picked from its semicolon
 * list, and TerritoryInfo with the entries that match the traits; ChooseByTraits does that
 * filtering. For a given map key and id, the generator yields the same picks on every call.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class TerritoryBuyTemplate
{
	public bool Hidden;
	public string TiersAvialable = string.Empty;
	public int Freq = 1;

	public string TerritoryNameKey = string.Empty;
	public int TerritoryNameId = -1;
	public string TerritoryInfo = string.Empty;
	public string BaseCatType = string.Empty;
	public string MainFeature = string.Empty;
	public string HeadFeature = string.Empty;
	public string ExtraFeature = string.Empty;

	public Dictionary<string, int> Resources = new Dictionary<string, int>();
	public float MoneyCoef = 1f;
	public int ExtraDormitorySlot;
	public int AddMaxMLCapacity;

	public int TerritoryId;
	public Vector2 TerritoryCenterPosition;
	public bool MarkedAsFavorite;
	public bool Obtained;

	/// <summary>
	/// Must run while TerritoryNameKey and TerritoryInfo still hold their full semicolon lists.
	/// Both are overwritten, so a second call only chooses from the already reduced values.
	/// </summary>
	public void InitAsRandom(bool secondTier, bool water, bool desert, bool arctic, bool cotton, bool metal, bool trees)
	{
		List<string> traits = new List<string>();
		if (secondTier)
			traits.Add("TIER_2");
		if (water)
			traits.Add("WATER");
		if (desert)
			traits.Add("DESERT");
		if (arctic)
			traits.Add("ARCTIC");
		if (cotton)
			traits.Add("COTTON");
		if (metal)
			traits.Add("METAL");
		if (trees)
			traits.Add("FOREST");

		string mapKey = string.Empty;
		// With no model, no data or no map key, the empty key is used, so only TerritoryId varies
		// the seed.
		if (ActiveComponent.Model != null && ActiveComponent.Model.CurrentData != null && ActiveComponent.Model.CurrentData.MapKey != null)
			mapKey = ActiveComponent.Model.CurrentData.MapKey;
		System.Random rand = new System.Random(mapKey.GetStableHashCode() + TerritoryId);

		List<string> names = ChooseByTraits(TerritoryNameKey, traits);
		if (names.Count > 0)
			TerritoryNameKey = names[rand.Next() % names.Count];
		// The order of the draws fixes which values come out, so reordering these calls changes
		// every territory's name and id. The id is drawn even when no names exist and lies in 0 to
		// 9999.
		TerritoryNameId = rand.Next(0, 10000);

		List<string> infos = ChooseByTraits(TerritoryInfo, traits);
		// Every matching info key is kept and joined back with semicolons; no single random entry
		// is chosen.
		if (infos.Count > 0)
			TerritoryInfo = string.Join(";", infos);
	}

	/// <summary>
	/// Returns the non-empty keys that contain any trait as a substring, or every non-empty key
	/// when none match. For example, "A_WATER;B;C_FOREST" with [WATER] gives [A_WATER]. An empty
	/// keys string gives an empty list.
	/// </summary>
	static List<string> ChooseByTraits(string keys, List<string> traits)
	{
		List<string> all = new List<string>();
		List<string> matching = new List<string>();
		foreach (string key in keys.Split(';'))
		{
			if (key.Length == 0)
				continue;
			all.Add(key);
			foreach (string trait in traits)
			{
				if (key.Contains(trait))
				{
					matching.Add(key);
					break;
				}
			}
		}
		return matching.Count > 0 ? matching : all;
	}

	/// <summary>
	/// Nothing is cached here. Hidden, MarkedAsFavorite and Obtained are written only when true,
	/// and ExtraDormitorySlot and AddMaxMLCapacity only when nonzero. Every string is written even
	/// when empty.
	/// </summary>
	public string ToJson(JsonSerializer serializer)
	{
		TerritoryBuyTemplate template = this;
		StringWriter stringWriter = new StringWriter();
		using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
		{
			writer.WriteStartObject();
			writer.WritePropertyName("$type");
			writer.WriteValue("TerritoryBuyTemplate, Assembly-CSharp");
			if (template.Hidden)
			{
				writer.WritePropertyName("Hidden");
				writer.WriteValue(true);
			}
			writer.WritePropertyName("TiersAvialable");
			writer.WriteValue(template.TiersAvialable);
			writer.WritePropertyName("Freq");
			writer.WriteValue(template.Freq);
			writer.WritePropertyName("TerritoryNameKey");
			writer.WriteValue(template.TerritoryNameKey);
			writer.WritePropertyName("TerritoryNameId");
			writer.WriteValue(template.TerritoryNameId);
			writer.WritePropertyName("TerritoryInfo");
			writer.WriteValue(template.TerritoryInfo);
			writer.WritePropertyName("BaseCatType");
			writer.WriteValue(template.BaseCatType);
			writer.WritePropertyName("MainFeature");
			writer.WriteValue(template.MainFeature);
			writer.WritePropertyName("HeadFeature");
			writer.WriteValue(template.HeadFeature);
			writer.WritePropertyName("ExtraFeature");
			writer.WriteValue(template.ExtraFeature);
			writer.WritePropertyName("Resources");
			serializer.Serialize(writer, template.Resources);
			writer.WritePropertyName("MoneyCoef");
			writer.WriteValue(template.MoneyCoef);
			if (template.ExtraDormitorySlot != 0)
			{
				writer.WritePropertyName("ExtraDormitorySlot");
				writer.WriteValue(template.ExtraDormitorySlot);
			}
			if (template.AddMaxMLCapacity != 0)
			{
				writer.WritePropertyName("AddMaxMLCapacity");
				writer.WriteValue(template.AddMaxMLCapacity);
			}
			writer.WritePropertyName("TerritoryId");
			writer.WriteValue(template.TerritoryId);
			writer.WritePropertyName("TerritoryCenterPosition");
			serializer.Serialize(writer, template.TerritoryCenterPosition);
			if (template.MarkedAsFavorite)
			{
				writer.WritePropertyName("MarkedAsFavorite");
				writer.WriteValue(true);
			}
			if (template.Obtained)
			{
				writer.WritePropertyName("Obtained");
				writer.WriteValue(true);
			}
			writer.WriteEndObject();
		}
		return stringWriter.ToString();
	}
}
