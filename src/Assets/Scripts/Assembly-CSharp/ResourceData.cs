/*
 * Extends BuildingData with resource settings: it reports itself as a resource, unpacks two
 * semicolon-separated strings into a biome list and harvest dictionaries, and writes itself to
 * JSON by hand. Init has to run before either writer, or the writers see a null HarvestResources
 * and an empty PreferableBioms. GetPlacedJson and ToJson share one cache, prevSave guarded by
 * PrevSaveValid. Whichever runs first fills it, and from then on both return that same text until
 * something clears the flag. Most fields are left out when they hold their default (zero, empty,
 * 1, or "RESOURCE_SOURCE" for Type), so a missing property stands for that default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static GlobalSettings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Newtonsoft hands serialization of this type to the named converter instead of reflecting over
/// the fields.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(JsonManualConverter))]
public class ResourceData : BuildingData
{
	public bool RandomizableSprite;

	public int ChangeTime;

	public string ChangeToObject;

	public int SpawnCheckTime;

	public float SpawnChance;

	public string SpawnObject;

	public int MaxTier;

	public float FertilityTolerance;

	/// <summary>
	/// Raw semicolon-separated biome list. Init copies its non-empty entries into PreferableBioms.
	/// </summary>
	public string preferableBiomes = string.Empty;

	/// <summary>
	/// Raw harvest list of entries separated by semicolons. Each entry is either "id,count" or
	/// "id,quality,count", and Init parses it into the two dictionaries below.
	/// </summary>
	public string harvestResources = string.Empty;

	/// <summary>
	/// Count per harvested id. It stays null unless Init finds a non-empty harvestResources, and a
	/// null value makes both writers skip the harvest block.
	/// </summary>
	public Dictionary<string, int> HarvestResources;

	/// <summary>
	/// Quality per harvested id. Init always fills it together with HarvestResources, using the
	/// same keys.
	/// </summary>
	public Dictionary<string, int> HarvestResourcesQuality;

	public List<string> PreferableBioms = new List<string>();

	public override bool IsResource()
	{
		return true;
	}

	public override bool SpriteCanBeRandomized()
	{
		return RandomizableSprite;
	}

	/// <summary>
	/// The base setup runs first, then the biome list is rebuilt from scratch, so calling Init
	/// again does not pile up entries.
	/// </summary>
	public override void Init()
	{
		base.Init();
		// Empty pieces are dropped, so "A;;B;" gives the list [A, B].
		string[] array = preferableBiomes.Split(';');
		PreferableBioms = new List<string>();
		string[] array2 = array;
		foreach (string item in array2)
		{
			if (item.Length > 0)
			{
				PreferableBioms.Add(item);
			}
		}
		// With no harvest string the method returns here and leaves the dictionaries as they were,
		// which is null on a first call.
		if (harvestResources.Length <= 0)
		{
			return;
		}
		// Fresh dictionaries are made on every call, so re-running Init does not collide with old
		// keys. The same id appearing twice in one string still makes Add throw.
		HarvestResources = new Dictionary<string, int>();
		HarvestResourcesQuality = new Dictionary<string, int>();
		array2 = harvestResources.Split(';');
		foreach (string text in array2)
		{
			if (text.Length <= 0)
			{
				continue;
			}
			string[] array3 = text.Split(',');
			// Three parts are read as id, quality, count: "WOOD,2,5" gives count 5 and quality 2.
			// Any other length takes the else branch and reads part 1 as the count with quality 0:
			// "WOOD,5" gives count 5 and quality 0. An entry with no comma throws on array3[1],
			// and a non-numeric number throws FormatException from int.Parse.
			if (array3.Length == 3)
			{
				HarvestResources.Add(array3[0], int.Parse(array3[2]));
				HarvestResourcesQuality.Add(array3[0], int.Parse(array3[1]));
			}
			else
			{
				HarvestResources.Add(array3[0], int.Parse(array3[1]));
				HarvestResourcesQuality.Add(array3[0], 0);
			}
		}
	}

	/// <summary>
	/// Writes the shorter form, with no research progress, research cost, messages, walk or
	/// interact flags, or cube requirement. Because the cache is shared, a ToJson result that was
	/// cached first is returned here in its place.
	/// </summary>
	public override string GetPlacedJson(JsonSerializer serializer)
	{
		if (this.PrevSaveValid)
		{
			return this.prevSave;
		}
		ResourceData resourceData = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		((JsonWriter)jsonTextWriter).WriteStartObject();
		((JsonWriter)jsonTextWriter).WritePropertyName("$type");
		((JsonWriter)jsonTextWriter).WriteValue("ResourceData, Assembly-CSharp");
		// Cost and cost quality are written as a pair, and only when there is at least one cost
		// entry.
		if (ResourcesCost.Count > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCost");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)resourceData.ResourcesCost);
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCostQuality");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)resourceData.ResourcesCostQuality);
		}
		if (resourceData.Hidden)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Hidden");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		if (resourceData.ChangeTime > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ChangeTime");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.ChangeTime);
		}
		if (resourceData.SpawnCheckTime > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("SpawnCheckTime");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.SpawnCheckTime);
		}
		// Both harvest dictionaries are written when the count map exists, which relies on Init
		// creating them together.
		if (resourceData.HarvestResources != null)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("HarvestResources");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, resourceData.HarvestResources);
			((JsonWriter)jsonTextWriter).WritePropertyName("HarvestResourcesQuality");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, resourceData.HarvestResourcesQuality);
		}
		if (!string.IsNullOrEmpty(resourceData.ChangeToObject))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ChangeToObject");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.ChangeToObject);
		}
		// SpawnChance is only meaningful with a target, so it is written only when SpawnObject is
		// set.
		if (!string.IsNullOrEmpty(resourceData.SpawnObject))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("SpawnObject");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.SpawnObject);
			((JsonWriter)jsonTextWriter).WritePropertyName("SpawnChance");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.SpawnChance);
		}
		if (resourceData.MaxTier > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("MaxTier");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.MaxTier);
		}
		if (resourceData.FertilityTolerance > 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("FertilityTolerance");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.FertilityTolerance);
		}
		if (resourceData.PreferableBioms != null && resourceData.PreferableBioms.Count > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("PreferableBioms");
			((JsonWriter)jsonTextWriter).WriteStartArray();
			foreach (string preferableBiom in resourceData.PreferableBioms)
			{
				((JsonWriter)jsonTextWriter).WriteValue(preferableBiom);
			}
			((JsonWriter)jsonTextWriter).WriteEndArray();
		}
		// Type is omitted when it equals "RESOURCE_SOURCE", so an absent Type means that value.
		if (resourceData.Type != "RESOURCE_SOURCE")
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Type");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Type);
		}
		if (resourceData.DestructionTime != 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("DestructionTime");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.DestructionTime);
		}
		if (resourceData.RandomizableSprite)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("RandomizableSprite");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		((JsonWriter)jsonTextWriter).WritePropertyName("IllegalBioms");
		((JsonWriter)jsonTextWriter).WriteStartArray();
		// IllegalBioms is always written, even as an empty array.
		foreach (string illegalBiom in resourceData.IllegalBioms)
		{
			((JsonWriter)jsonTextWriter).WriteValue(illegalBiom);
		}
		((JsonWriter)jsonTextWriter).WriteEndArray();
		if (resourceData.Width != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Width");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Width);
		}
		if (resourceData.Height != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Height");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Height);
		}
		// VisualWidth is written only when it is positive and differs from Width. With Width 2, a
		// VisualWidth of 3 is written, while 2 or 0 is not. VisualHeight follows the same rule
		// against Height.
		if (resourceData.VisualWidth > 0 && resourceData.VisualWidth != resourceData.Width)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("VisualWidth");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.VisualWidth);
		}
		if (resourceData.VisualHeight > 0 && resourceData.VisualHeight != resourceData.Height)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("VisualHeight");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.VisualHeight);
		}
		if (resourceData.Depth != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Depth");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Depth);
		}
		((JsonWriter)jsonTextWriter).WritePropertyName("Id");
		((JsonWriter)jsonTextWriter).WriteValue(resourceData.Id);
		((JsonWriter)jsonTextWriter).WriteEndObject();
		// The text is stored and flagged valid, so later calls to either writer return it without
		// rebuilding.
		this.prevSave = stringWriter.ToString();
		this.PrevSaveValid = true;
		return this.prevSave;
	}

	/// <summary>
	/// Writes the fuller form. Compared with GetPlacedJson it adds research and knowledge progress,
	/// ResearchCost, ItemPerArticle, MsgDestroy, FirstBuild, PlaceOnTop, Walkable, Interactable and
	/// CubeRequired, and it puts Hidden before the cost block.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		// This is the same cache GetPlacedJson fills, so a placed-form string cached earlier is
		// returned here unchanged.
		if (this.PrevSaveValid)
		{
			return this.prevSave;
		}
		ResourceData resourceData = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		((JsonWriter)jsonTextWriter).WriteStartObject();
		((JsonWriter)jsonTextWriter).WritePropertyName("$type");
		((JsonWriter)jsonTextWriter).WriteValue("ResourceData, Assembly-CSharp");
		if (resourceData.Hidden)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Hidden");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		if (ResourcesCost.Count > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCost");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)resourceData.ResourcesCost);
			((JsonWriter)jsonTextWriter).WritePropertyName("ResourcesCostQuality");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, (object)resourceData.ResourcesCostQuality);
		}
		if (resourceData.CurResearchProgress > 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CurResearchProgress");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.CurResearchProgress);
		}
		if (resourceData.CurCatKnowlegeProgress > 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CurCatKnowlegeProgress");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.CurCatKnowlegeProgress);
		}
		if (resourceData.ChangeTime > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ChangeTime");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.ChangeTime);
		}
		if (resourceData.ResearchCost > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ResearchCost");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.ResearchCost);
		}
		if (resourceData.ItemPerArticle != null)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ItemPerArticle");
			((JsonWriter)jsonTextWriter).WriteValue((object)resourceData.ItemPerArticle);
		}
		if (resourceData.SpawnCheckTime > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("SpawnCheckTime");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.SpawnCheckTime);
		}
		if (resourceData.HarvestResources != null)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("HarvestResources");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, resourceData.HarvestResources);
			((JsonWriter)jsonTextWriter).WritePropertyName("HarvestResourcesQuality");
			serializer.Serialize((JsonWriter)(object)jsonTextWriter, resourceData.HarvestResourcesQuality);
		}
		if (!string.IsNullOrEmpty(resourceData.ChangeToObject))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("ChangeToObject");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.ChangeToObject);
		}
		if (!string.IsNullOrEmpty(resourceData.SpawnObject))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("SpawnObject");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.SpawnObject);
			((JsonWriter)jsonTextWriter).WritePropertyName("SpawnChance");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.SpawnChance);
		}
		if (resourceData.MaxTier > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("MaxTier");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.MaxTier);
		}
		if (resourceData.FertilityTolerance > 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("FertilityTolerance");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.FertilityTolerance);
		}
		if (resourceData.PreferableBioms != null && resourceData.PreferableBioms.Count > 0)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("PreferableBioms");
			((JsonWriter)jsonTextWriter).WriteStartArray();
			foreach (string preferableBiom in resourceData.PreferableBioms)
			{
				((JsonWriter)jsonTextWriter).WriteValue(preferableBiom);
			}
			((JsonWriter)jsonTextWriter).WriteEndArray();
		}
		if (resourceData.Type != "RESOURCE_SOURCE")
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Type");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Type);
		}
		if (resourceData.DestructionTime != 0f)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("DestructionTime");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.DestructionTime);
		}
		if (!string.IsNullOrEmpty(resourceData.MsgDestroy))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("MsgDestroy");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.MsgDestroy);
		}
		if (!string.IsNullOrEmpty(resourceData.FirstBuild))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("FirstBuild");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.FirstBuild);
		}
		if (!string.IsNullOrEmpty(resourceData.PlaceOnTop))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("PlaceOnTop");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.PlaceOnTop);
		}
		// Walkable is written only when it is false, so a missing property means walkable.
		if (!resourceData.Walkable)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Walkable");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Walkable);
		}
		if (resourceData.Interactable)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Interactable");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		if (resourceData.RandomizableSprite)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("RandomizableSprite");
			((JsonWriter)jsonTextWriter).WriteValue(true);
		}
		((JsonWriter)jsonTextWriter).WritePropertyName("IllegalBioms");
		((JsonWriter)jsonTextWriter).WriteStartArray();
		foreach (string illegalBiom in resourceData.IllegalBioms)
		{
			((JsonWriter)jsonTextWriter).WriteValue(illegalBiom);
		}
		((JsonWriter)jsonTextWriter).WriteEndArray();
		if (resourceData.Width != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Width");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Width);
		}
		if (resourceData.Height != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Height");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Height);
		}
		if (resourceData.VisualWidth > 0 && resourceData.VisualWidth != resourceData.Width)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("VisualWidth");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.VisualWidth);
		}
		if (resourceData.VisualHeight > 0 && resourceData.VisualHeight != resourceData.Height)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("VisualHeight");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.VisualHeight);
		}
		if (resourceData.Depth != 1)
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("Depth");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.Depth);
		}
		((JsonWriter)jsonTextWriter).WritePropertyName("Id");
		((JsonWriter)jsonTextWriter).WriteValue(resourceData.Id);
		// CubeRequired is the one property written after Id.
		if (!string.IsNullOrEmpty(resourceData.CubeRequired))
		{
			((JsonWriter)jsonTextWriter).WritePropertyName("CubeRequired");
			((JsonWriter)jsonTextWriter).WriteValue(resourceData.CubeRequired);
		}
		((JsonWriter)jsonTextWriter).WriteEndObject();
		this.prevSave = stringWriter.ToString();
		this.PrevSaveValid = true;
		return this.prevSave;
	}
}
