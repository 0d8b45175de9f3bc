/*
 * Produces cats into a single-item pocket and pushes them out through the first output. Each
 * StartTick first tries to send the held cat. Then, while the pocket is empty, it advances Time
 * and crafts a new cat once Time reaches the building's WorkTime, or on every tick before the
 * tutorial is done. Each craft either rolls a legendary cat or makes a normal cat whose upgrade
 * flag alternates. Between timed crafts it drains the model's OrganicQueue, placing at most one
 * queued cat per tick, and EndTick also advances Time up to WorkTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Tilemaps;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
internal class CatOrigin : Building
{
	/// <summary>
	/// Writes the object by hand. Blueprint, Locked, LockedInEditor and NextCatCanBeUpgraded appear
	/// only when true, Angle only when nonzero and SPocket only when it holds an item. BData,
	/// Coordinate, tiles, outputs and Time are always written.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		CatOrigin catOrigin = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		jsonTextWriter.WriteStartObject();
		jsonTextWriter.WritePropertyName("$type");
		jsonTextWriter.WriteValue("CatOrigin, Assembly-CSharp");
		if (catOrigin.Blueprint)
		{
			jsonTextWriter.WritePropertyName("Blueprint");
			jsonTextWriter.WriteValue(true);
		}
		jsonTextWriter.WritePropertyName("BData");
		serializer.Serialize(jsonTextWriter, catOrigin.BData);
		jsonTextWriter.WritePropertyName("Coordinate");
		serializer.Serialize(jsonTextWriter, catOrigin.Coordinate);
		if (catOrigin.Angle != 0)
		{
			jsonTextWriter.WritePropertyName("Angle");
			jsonTextWriter.WriteValue(catOrigin.Angle);
		}
		if (catOrigin.Locked)
		{
			jsonTextWriter.WritePropertyName("Locked");
			jsonTextWriter.WriteValue(catOrigin.Locked);
		}
		if (catOrigin.LockedInEditor)
		{
			jsonTextWriter.WritePropertyName("LockedInEditor");
			jsonTextWriter.WriteValue(catOrigin.LockedInEditor);
		}
		if (catOrigin.NextCatCanBeUpgraded)
		{
			jsonTextWriter.WritePropertyName("NextCatCanBeUpgraded");
			jsonTextWriter.WriteValue(true);
		}
		jsonTextWriter.WritePropertyName("tiles");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int value in catOrigin.tiles)
		{
			serializer.Serialize(jsonTextWriter, value);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WritePropertyName("outputs");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int value2 in catOrigin.outputs)
		{
			serializer.Serialize(jsonTextWriter, value2);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WritePropertyName("Time");
		jsonTextWriter.WriteValue(catOrigin.Time);
		if (!catOrigin.SPocket.Empty)
		{
			jsonTextWriter.WritePropertyName("SPocket");
			serializer.Serialize(jsonTextWriter, catOrigin.SPocket);
		}
		jsonTextWriter.WriteEndObject();
		return stringWriter.ToString();
	}

	/// <summary>
	/// Refuses everything while this is a blueprint, and any item that isn't cat data, and only
	/// then applies the base rules.
	/// </summary>
	public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
	{
		return !this.Blueprint && itemData.IsCatData() && base.CanReceive(itemData, from, to, count);
	}

	public override bool IsMirrorable
	{
		get
		{
			// Every variant except the one with this Data.Id can be mirrored.
			return this.Data.Id != "CAT_ORIGIN_ITEM";
		}
	}

	public override BasePocket PocketRef
	{
		get
		{
			return this.SPocket;
		}
	}

	public override bool IsCatOrigin()
	{
		return true;
	}

	/// <summary>
	/// An empty pocket is the only condition for crafting, so a crafted cat that hasn't been sent
	/// yet blocks the next craft.
	/// </summary>
	public bool IsReadyForCraft()
	{
		return this.SPocket.Empty;
	}

	public virtual bool IsCrafting()
	{
		return true;
	}

	public CatOrigin()
	{
		// One below int.MaxValue, so the first Time++ in StartTick reaches int.MaxValue without
		// wrapping and already satisfies Time >= WorkTime; the first cat appears on the first
		// eligible tick.
		this.Time = 2147483646;
	}

	public bool IsClosed()
	{
		return false;
	}

	/// <summary>
	/// Marks the cached save as stale and flags the pocket as changed so its new contents are
	/// picked up.
	/// </summary>
	protected override void OnItemCrafted(string itemType, int quality)
	{
		this.PrevSaveValid = false;
		this.ItemCrafted = itemType;
		this.SPocket.PocketUpdated = true;
	}

	public override void StartTick()
	{
		// No sending or crafting happens while the editor is open.
		if (ActiveComponent.Model.IsEditor)
		{
			return;
		}
		// Reset every tick, so CanSend only reports a send made in this tick.
		this.CanSend = false;
		if (!this.SPocket.Empty && this.outputs != null)
		{
			ItemData item = this.SPocket.Item;
			// Only outputs[0] is used; if it can't take the cat, the pocket stays full and the
			// crafting block below does nothing.
			if (this.CanSendItem(this.outputs[0], item))
			{
				this.SendCat = item as CatData;
				this.SendCat.Id = "CAT";
				this.SendItem(this.outputs[0], item);
				this.CanSend = true;
			}
		}
		if (this.IsReadyForCraft())
		{
			this.Time++;
			// Before the tutorial is done, a cat is crafted on every tick the pocket is empty;
			// afterwards only when Time has reached WorkTime, whether it was advanced here or by
			// EndTick.
			if (!ActiveComponent.Model.CurrentData.TutorialDone || this.Time >= this.Data.WorkTime)
			{
				this.Time = 0;
				// The legendary chance is doubled during holidays; e.g. a setting of 0.05 becomes
				// 0.1, and num2 from NextDouble in [0, 1) must fall below it.
				float num = (float)ActiveComponent.StaticData.Settings.LegendaryCatsChance;
				if (ActiveComponent.Model.CurrentData.HolidaysTime > 0)
				{
					num *= 2f;
				}
				float num2 = (float)ActiveComponent.Model.GlobalRandom.NextDouble();
				// While this counter is positive, the chance is set to 2, which is above any
				// NextDouble result, so the roll always passes; each craft uses one unit.
				if (ActiveComponent.Model.GenerateTwitchLegendary > 0)
				{
					num = 2f;
					ActiveComponent.Model.GenerateTwitchLegendary--;
				}
				// A legendary cat needs all of these: not in the tutorial, not in the editor,
				// tutorial done and a passing roll. Otherwise a normal cat is made, using the
				// alternating upgrade flag.
				if (!ActiveComponent.Model.IsTutorial && !ActiveComponent.Model.IsEditor & ActiveComponent.Model.CurrentData.TutorialDone && num2 < num)
				{
					this.CurrentItemInCraft = Logic.GetRandomLegendaryCat(false);
					Logic.AddFactoryStat("LEGENDARY_CATS", 1f);
				}
				else
				{
					this.CurrentItemInCraft = Logic.GetCat(true, "", "", this.NextCatCanBeUpgraded, 2, 1, false, false, false, 0);
				}
				if (this.CurrentItemInCraft != null)
				{
					// Flipped after each successful craft, so if true was passed now, the next
					// GetCat gets false; ToJson saves the value so it survives a reload.
					this.NextCatCanBeUpgraded = !this.NextCatCanBeUpgraded;
					if (!this.CurrentItemInCraft.Legendary)
					{
						CatData catData = this.CurrentItemInCraft;
						// This applies when the base type has a pending extra-loyalty count and a
						// hype roll passes. A second roll against AddPurchaseChance times the tick
						// hype, then a per-tier chance, may merge a random base cat into this one.
						// The count is spent whenever the hype roll passes, even if no cat is
						// merged.
						if (ActiveComponent.Model.CurrentData.AddingExtraLoyalty[this.CurrentItemInCraft.BaseCat.BaseCatType] > 0 && Logic.Random(0f, 1f) < Logic.GetCurHype())
						{
							if (Logic.Random(0f, 1f) < this.CurrentItemInCraft.BaseCat.AddPurchaseChance * Logic.CurrentTickHype)
							{
								CatData randomBaseCat = Logic.GetRandomBaseCat(false, catData.MassBuyer, catData.BaseCat.BaseCatType, "", false, false, false);
								if (randomBaseCat != null && Logic.Random(0f, 1f) < ActiveComponent.Model.CurrentData.ChanceToAddTierForCat[catData.BaseCat.BaseCatType][randomBaseCat.Tier])
								{
									catData.MergeCat(randomBaseCat, false);
								}
							}
							Dictionary<string, int> addingExtraLoyalty = ActiveComponent.Model.CurrentData.AddingExtraLoyalty;
							string baseCatType = this.CurrentItemInCraft.BaseCat.BaseCatType;
							addingExtraLoyalty[baseCatType]--;
						}
					}
					// The cat goes into the pocket and is registered with the building before
					// OnItemCrafted marks the state changed.
					this.SPocket.Add(this.CurrentItemInCraft, true, false, false, false);
					this.AddItem(this.CurrentItemInCraft, Vector3Int.zero);
					this.OnItemCrafted(this.CurrentItemInCraft.Id, 0);
					// Each crafted cat adds 0.1 to the newest RecentHype entry.
					List<float> recentHype = ActiveComponent.Model.CurrentData.RecentHype;
					int num3 = ActiveComponent.Model.CurrentData.RecentHype.Count - 1;
					recentHype[num3] += 0.1f;
					// On a hype roll, the first key of the cat's upsale wishes is recorded once
					// per base type, and the list is created on first use.
					if (this.CurrentItemInCraft.UpsaleDesiredItems != null && this.CurrentItemInCraft.UpsaleDesiredItems.Count > 0 && Logic.Random(0f, 1f) < Logic.GetCurHype())
					{
						if (!ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests.ContainsKey(this.CurrentItemInCraft.BaseCat.BaseCatType))
						{
							ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests.Add(this.CurrentItemInCraft.BaseCat.BaseCatType, new List<string>());
						}
						string item2 = new List<string>(this.CurrentItemInCraft.UpsaleDesiredItems.Keys)[0];
						if (!ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[this.CurrentItemInCraft.BaseCat.BaseCatType].Contains(item2))
						{
							ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[this.CurrentItemInCraft.BaseCat.BaseCatType].Add(item2);
						}
					}
					Logic.AddFactoryStat("CATS_LOYALTY", this.CurrentItemInCraft.LoyaltyLevel);
				}
				return;
			}
			// It isn't yet time for a timed craft, so queued cats are taken instead. Entries for
			// which GetCat returns null are dropped and the loop moves on. The first entry that
			// yields a cat is removed, placed and ends the tick.
			if (ActiveComponent.Model.CurrentData.OrganicQueue.Count > 0)
			{
				while (ActiveComponent.Model.CurrentData.OrganicQueue.Count > 0)
				{
					this.CurrentItemInCraft = Logic.GetCat(true, ActiveComponent.Model.CurrentData.OrganicQueue[0], "", false, 3, 1, false, false, true, 0);
					if (this.CurrentItemInCraft == null)
					{
						ActiveComponent.Model.CurrentData.OrganicQueue.RemoveAt(0);
					}
					else
					{
						if (ActiveComponent.Model.CurrentData.OrganicQueue.Count > 0)
						{
							ActiveComponent.Model.CurrentData.OrganicQueue.RemoveAt(0);
						}
						this.SPocket.Add(this.CurrentItemInCraft, true, false, false, false);
						this.AddItem(this.CurrentItemInCraft, Vector3Int.zero);
						this.OnItemCrafted(this.CurrentItemInCraft.Id, 0);
						// In this branch, extra loyalty raises LoyaltyLevel by one directly
						// instead of merging cats, using the same count and hype roll.
						if (ActiveComponent.Model.CurrentData.AddingExtraLoyalty[this.CurrentItemInCraft.BaseCat.BaseCatType] > 0 && Logic.Random(0f, 1f) < Logic.GetCurHype())
						{
							this.CurrentItemInCraft.LoyaltyLevel++;
							Dictionary<string, int> addingExtraLoyalty2 = ActiveComponent.Model.CurrentData.AddingExtraLoyalty;
							string baseCatType2 = this.CurrentItemInCraft.BaseCat.BaseCatType;
							addingExtraLoyalty2[baseCatType2]--;
						}
						Logic.AddFactoryStat("CATS_LOYALTY", this.CurrentItemInCraft.LoyaltyLevel);
						// Cleared so the queued cat isn't kept as the current craft.
						this.CurrentItemInCraft = null;
						List<float> recentHype2 = ActiveComponent.Model.CurrentData.RecentHype;
						int num3 = ActiveComponent.Model.CurrentData.RecentHype.Count - 1;
						recentHype2[num3] += 0.1f;
						return;
					}
				}
			}
		}
	}

	public override void EndTick()
	{
		// The clamp keeps Time within 0..WorkTime, so the >= check in StartTick is met as soon as
		// Time has climbed to WorkTime.
		this.Time = Mathf.Clamp(this.Time + 1, 0, this.Data.WorkTime);
	}

	public override void Tick()
	{
	}

	public bool CanSend;

	public CatData SendCat;

	public bool NextCatCanBeUpgraded;

	public CatData CurrentItemInCraft;

	public SingleItemPocket SPocket = new SingleItemPocket();
}
