/*
 * Sorts items between two exits. A cat whose base type equals CatType goes to
 * outputs[curCheckExit]; every other item, cats of other types and non-cats alike, goes to
 * outputs[1 - curCheckExit]. CanReceive locks the splitter onto one sending tile through
 * WillReceive, and Tick recomputes the exit and SendId for the held item. Players change the setup
 * through InterractWithPoint, which either cycles CatType or swaps the exits. ToJson caches its
 * result in prevSave until a change clears PrevSaveValid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Tilemaps;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
internal class CatSplitter : Splitter
{
	public override string GetTooltipName()
	{
		// Shown as "<building name>: <cat type name>", both localized, with a colored blueprint
		// prefix for blueprints.
		string value = Localization.TextResources.GetString(this.Data.Id + "_NAME", true) + ": " + Localization.TextResources.GetString(this.CatType + "_NAME", true);
		if (!this.Blueprint)
		{
			return value;
		}
		return Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT", true) + " - ") + value;
	}

	/// <summary>
	/// Copies the exit choice and cat type from b, which is expected to be a CatSplitter, and marks
	/// the cached save stale.
	/// </summary>
	public override void PasteConfig(Building b)
	{
		CatSplitter catSplitter = b as CatSplitter;
		this.curCheckExit = catSplitter.curCheckExit;
		this.CatType = catSplitter.CatType;
		this.PrevSaveValid = false;
	}

	public override string ToJson(JsonSerializer serializer)
	{
		// Returns the cached string until something clears PrevSaveValid.
		if (this.PrevSaveValid)
		{
			return this.prevSave;
		}
		CatSplitter catSplitter = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		jsonTextWriter.WriteStartObject();
		jsonTextWriter.WritePropertyName("$type");
		jsonTextWriter.WriteValue("CatSplitter, Assembly-CSharp");
		if (catSplitter.Blueprint)
		{
			jsonTextWriter.WritePropertyName("Blueprint");
			jsonTextWriter.WriteValue(true);
		}
		else if (!catSplitter.TPocket.Empty)
		{
			// The held item is saved only for a built splitter; a blueprint writes just its flag.
			jsonTextWriter.WritePropertyName("TPocket");
			serializer.Serialize(jsonTextWriter, catSplitter.TPocket);
		}
		jsonTextWriter.WritePropertyName("BData");
		serializer.Serialize(jsonTextWriter, catSplitter.BData);
		jsonTextWriter.WritePropertyName("Coordinate");
		serializer.Serialize(jsonTextWriter, catSplitter.Coordinate);
		if (catSplitter.Angle > 0)
		{
			jsonTextWriter.WritePropertyName("Angle");
			jsonTextWriter.WriteValue(catSplitter.Angle);
		}
		if (catSplitter.Locked)
		{
			jsonTextWriter.WritePropertyName("Locked");
			jsonTextWriter.WriteValue(true);
		}
		if (catSplitter.LockedInEditor)
		{
			jsonTextWriter.WritePropertyName("LockedInEditor");
			jsonTextWriter.WriteValue(true);
		}
		jsonTextWriter.WritePropertyName("tiles");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int value in catSplitter.tiles)
		{
			serializer.Serialize(jsonTextWriter, value);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WritePropertyName("outputs");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int value2 in catSplitter.outputs)
		{
			serializer.Serialize(jsonTextWriter, value2);
		}
		jsonTextWriter.WriteEndArray();
		// curCheckExit and CatType are left out when they equal their field defaults, 0 and "CAT".
		if (catSplitter.curCheckExit != 0)
		{
			jsonTextWriter.WritePropertyName("curCheckExit");
			jsonTextWriter.WriteValue(catSplitter.curCheckExit);
		}
		if (catSplitter.CatType != "CAT")
		{
			jsonTextWriter.WritePropertyName("CatType");
			jsonTextWriter.WriteValue(catSplitter.CatType);
		}
		jsonTextWriter.WriteEndObject();
		this.prevSave = stringWriter.ToString();
		this.PrevSaveValid = true;
		return this.prevSave;
	}

	public override bool IsSimpleSplitter
	{
		get
		{
			return false;
		}
	}

	public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
	{
		if (this.StopedBecouseOfPriority)
		{
			return false;
		}
		// Once a sender is reserved, items from any other tile are refused.
		if (!this.WillReceiveEmpty && this.WillReceive != from)
		{
			return false;
		}
		// An empty splitter accepts the item and reserves the sender.
		if (this.TPocket.Empty)
		{
			this.WillReceive = from;
			this.WillReceiveEmpty = false;
			return true;
		}
		// While it holds an item, nothing more is accepted during the StartTick phase.
		if (ActiveComponent.Model.CurTickState == TickState.StartTick)
		{
			return false;
		}
		this.Item = this.TPocket.Item;
		if (this.Item != null)
		{
			Vector3Int[] array = this.outputs;
			for (int i = 0; i < array.Length; i++)
			{
				// Items coming back from one of the splitter's own exits are refused.
				if (from == array[i])
				{
					this.CanSend = false;
					return false;
				}
			}
			this.CanSend = false;
			// Example with curCheckExit 1 and CatType "CAT": a matching cat uses outputs[1], and
			// anything else uses outputs[1 - 1] = outputs[0].
			int num = this.curCheckExit;
			if (!this.Item.IsCatData())
			{
				num = 1 - this.curCheckExit;
			}
			else if ((this.Item as CatData).BaseCat.BaseCatType != this.CatType)
			{
				num = 1 - this.curCheckExit;
			}
			this.CanSend |= this.CanSendItem(this.outputs[num], this.Item);
			// More is accepted only when the held item can move on to its exit; the sender is then
			// reserved, unless it is one of the exits.
			if (this.CanSend)
			{
				this.SendId = num;
				this.WillReceive = from;
				this.WillReceiveEmpty = false;
				array = this.outputs;
				for (int i = 0; i < array.Length; i++)
				{
					if (this.WillReceive == array[i])
					{
						this.CanSend = false;
						return false;
					}
				}
			}
		}
		else
		{
			Debug.LogError("WTF");
		}
		return this.CanSend;
	}

	public void InterractWithPoint(Vector3Int point, bool inverseLogic = false)
	{
		this.PrevSaveValid = false;
		// Each exit is shifted one tile in a direction set by Angle and compared with point; e.g.
		// with Angle 0, an exit at (5, 3) is matched by a click at (4, 3).
		for (int i = 0; i < this.outputs.Length; i++)
		{
			Vector3Int vector3Int = this.outputs[i];
			switch (this.Angle)
			{
			case 0:
				vector3Int.x--;
				break;
			case 1:
				vector3Int.y++;
				break;
			case 2:
				vector3Int.x++;
				break;
			case 3:
				vector3Int.y--;
				break;
			}
			if (point == vector3Int)
			{
				// Clicking the selected exit cycles the cat type; clicking the other exit makes
				// that one the selected exit.
				if (i == this.curCheckExit)
				{
					this.NextCatType(inverseLogic);
				}
				else
				{
					this.ChangeValidOutput();
				}
			}
		}
	}

	private void ChangeValidOutput()
	{
		// Blocked whenever LockedInEditor is set, even in the editor, unlike NextCatType.
		if (this.LockedInEditor)
		{
			return;
		}
		this.curCheckExit = 1 - this.curCheckExit;
	}

	private void NextCatType(bool inverseLogic = false)
	{
		if (this.LockedInEditor && !ActiveComponent.Model.IsEditor)
		{
			return;
		}
		List<string> observedCatTypes = Logic.GetObservedCatTypes();
		// With no observed types, CatType is left unchanged.
		if (observedCatTypes.Count == 0)
		{
			return;
		}
		this.PrevSaveValid = false;
		// Steps through the observed types with wraparound. E.g. with 3 types and CatType at index
		// 2, forward gives (2 + 1) % 3 = 0 and backward gives (2 + 2) % 3 = 1. A CatType missing
		// from the list gives index -1, so forward lands on index 0.
		int num = observedCatTypes.FindIndex((string i) => i == this.CatType);
		num += (inverseLogic ? (-1 + observedCatTypes.Count) : 1);
		num %= observedCatTypes.Count;
		this.CatType = observedCatTypes[num];
	}

	public override bool SendItem(Vector3Int o, ItemData item)
	{
		this.PrevSaveValid = false;
		// A transporter at the target that hasn't run EndTick this tick is end-ticked first, so
		// the item reaches it after its EndTick.
		Building building = Map.MapLayers[o.z].Buildings[o.x, o.y];
		if (building != null && building.IsTransporter && !building.endTicked)
		{
			building.EndTick();
		}
		return base.SendItem(o, item);
	}

	/// <summary>
	/// Recomputes the exit and CanSend for the held item with the same rule as CanReceive, and
	/// records the exit in SendId when the item can move on.
	/// </summary>
	public override void Tick()
	{
		this.CanSend = false;
		this.Item = this.TPocket.Item;
		if (this.Item == null)
		{
			return;
		}
		this.CanSend = false;
		int num = this.curCheckExit;
		if (!this.Item.IsCatData())
		{
			num = 1 - this.curCheckExit;
		}
		else if ((this.Item as CatData).BaseCat.BaseCatType != this.CatType)
		{
			num = 1 - this.curCheckExit;
		}
		this.CanSend |= this.CanSendItem(this.outputs[num], this.Item);
		if (this.CanSend)
		{
			this.SendId = num;
		}
	}

	public CatSplitter()
	{
	}

	/// <summary>
	/// Default type; ToJson omits the field while it holds this value.
	/// </summary>
	public string CatType = "CAT";

	/// <summary>
	/// Index, 0 or 1, of the exit that receives matching cats.
	/// </summary>
	public int curCheckExit;
}
