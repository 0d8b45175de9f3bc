/*
 * A smart manipulator whose filter ObjectGrabType holds an item-category id. Init defaults it to
 * FOOD, Interract cycles it forwards or backwards through StaticData.ItemCategories, PasteConfig
 * copies it from another instance, and the tooltip shows the localized category. Each change
 * clears PrevSaveValid, so ToJson rebuilds its cached save with the new category.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.IO;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class ItemCategoryManipulator : SmartManipulator
{
	public override bool IsItemCategoryManipulator => true;

	public override string GetTooltipName()
	{
		// Both parts are localization keys: for category FOOD the second key is
		// ITEM_CATEGORY_FOOD; blueprints get a coloured prefix.
		string text = Localization.TextResources.GetString(Data.Id + "_NAME", true) + ": " + Localization.TextResources.GetString("ITEM_CATEGORY_" + base.ObjectGrabType, true);
		if (!Blueprint)
		{
			return text;
		}
		return Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT", true) + " - ") + text;
	}

	public override void Init(BuildingData data)
	{
		// The FOOD default is set before base.Init runs; a non-empty value already present is
		// kept.
		if (string.IsNullOrEmpty(base.ObjectGrabType))
		{
			base.ObjectGrabType = "FOOD";
		}
		base.Init(data);
	}

	public override string ToJson(JsonSerializer serializer)
	{
		if (base.PrevSaveValid)
		{
			return base.prevSave;
		}
		ItemCategoryManipulator itemCategoryManipulator = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		jsonTextWriter.WriteStartObject();
		jsonTextWriter.WritePropertyName("$type");
		jsonTextWriter.WriteValue("ItemCategoryManipulator, Assembly-CSharp");
		if (itemCategoryManipulator.Blueprint)
		{
			jsonTextWriter.WritePropertyName("Blueprint");
			jsonTextWriter.WriteValue(value: true);
		}
		jsonTextWriter.WritePropertyName("BData");
		serializer.Serialize(jsonTextWriter, itemCategoryManipulator.BData);
		jsonTextWriter.WritePropertyName("Coordinate");
		serializer.Serialize(jsonTextWriter, itemCategoryManipulator.Coordinate);
		if (itemCategoryManipulator.Angle != 0)
		{
			jsonTextWriter.WritePropertyName("Angle");
			jsonTextWriter.WriteValue(itemCategoryManipulator.Angle);
		}
		if (itemCategoryManipulator.Locked)
		{
			jsonTextWriter.WritePropertyName("Locked");
			jsonTextWriter.WriteValue(value: true);
		}
		if (itemCategoryManipulator.LockedInEditor)
		{
			jsonTextWriter.WritePropertyName("LockedInEditor");
			jsonTextWriter.WriteValue(value: true);
		}
		jsonTextWriter.WritePropertyName("tiles");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int tile in itemCategoryManipulator.tiles)
		{
			serializer.Serialize(jsonTextWriter, tile);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WritePropertyName("inputs");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int input in itemCategoryManipulator.inputs)
		{
			serializer.Serialize(jsonTextWriter, input);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WritePropertyName("outputs");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int output in itemCategoryManipulator.outputs)
		{
			serializer.Serialize(jsonTextWriter, output);
		}
		jsonTextWriter.WriteEndArray();
		// Time is written only when above 0, BonusWorkTime and Angle only when non-zero, Forward
		// and Waiting only when false and SPocket only when non-empty; ObjectGrabType is always
		// written.
		if (itemCategoryManipulator.Time > 0)
		{
			jsonTextWriter.WritePropertyName("Time");
			jsonTextWriter.WriteValue(itemCategoryManipulator.Time);
		}
		if (itemCategoryManipulator.BonusWorkTime != 0)
		{
			jsonTextWriter.WritePropertyName("BonusWorkTime");
			jsonTextWriter.WriteValue(itemCategoryManipulator.BonusWorkTime);
		}
		if (!itemCategoryManipulator.Forward)
		{
			jsonTextWriter.WritePropertyName("Forward");
			jsonTextWriter.WriteValue(value: false);
		}
		jsonTextWriter.WritePropertyName("ObjectGrabType");
		jsonTextWriter.WriteValue(itemCategoryManipulator.ObjectGrabType);
		if (!itemCategoryManipulator.Waiting)
		{
			jsonTextWriter.WritePropertyName("Waiting");
			jsonTextWriter.WriteValue(value: false);
		}
		if (!SPocket.Empty)
		{
			jsonTextWriter.WritePropertyName("SPocket");
			serializer.Serialize(jsonTextWriter, itemCategoryManipulator.SPocket);
		}
		jsonTextWriter.WriteEndObject();
		base.prevSave = stringWriter.ToString();
		base.PrevSaveValid = true;
		return base.prevSave;
	}

	public override void PasteConfig(Building b)
	{
		// Only the category is copied; b must be an ItemCategoryManipulator, since otherwise obj
		// is null and the next line throws.
		ItemCategoryManipulator obj = b as ItemCategoryManipulator;
		base.ObjectGrabType = obj.ObjectGrabType;
		base.PrevSaveValid = false;
	}

	private void NextCategory(bool inverseLogic = false)
	{
		// Going backwards adds Count - 1, which equals -1 modulo Count and keeps num non-negative:
		// with 5 categories, index 0 backwards gives 4. An unknown id gives -1, so forwards lands
		// on 0 and backwards on 3; an empty list divides by zero.
		int num = ActiveComponent.StaticData.ItemCategories.FindIndex((ItemCategory i) => i.Id == base.ObjectGrabType);
		num += (inverseLogic ? (ActiveComponent.StaticData.ItemCategories.Count - 1) : 1);
		num %= ActiveComponent.StaticData.ItemCategories.Count;
		base.ObjectGrabType = ActiveComponent.StaticData.ItemCategories[num].Id;
	}

	public override void Interract(bool inverseLogic = false)
	{
		// Editor-locked instances change only in the editor; PrevSaveValid is cleared here because
		// NextCategory does not clear it.
		if (!LockedInEditor || ActiveComponent.Model.IsEditor)
		{
			NextCategory(inverseLogic);
			base.PrevSaveValid = false;
		}
	}
}
