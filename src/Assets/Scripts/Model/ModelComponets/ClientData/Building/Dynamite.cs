/*
 * A timed charge: each EndTick raises Time by one, capped at Data.WorkTime, and the tick that
 * reaches the cap detonates it. Detonation clears items and breakable buildings on the input cells
 * and removes the charge. Except for BIO_DYNAMITE, it then terraforms the blast cells and the
 * charge's own cell, reworks cells in a 9x9 window through UpdateNearby, refreshes biomes in a 5x5
 * window and gives new ocean cells hybrid visuals. GetDestroyTiles reads the map with nearly the
 * same filter as the removal step and changes nothing. ToJson's cached output lasts only until the
 * next EndTick clears PrevSaveValid.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

public class Dynamite : Building
{
	public bool VisualyExploded = false;

	public override bool IsDynamite()
	{
		return true;
	}

	/// <summary>
	/// Returns the cached string while PrevSaveValid holds; EndTick clears that flag every tick
	/// because Time, which is always written, changes then. Blueprint, Locked and LockedInEditor
	/// are written only when true.
	/// </summary>
	public override string ToJson(JsonSerializer serializer)
	{
		if (PrevSaveValid)
		{
			return prevSave;
		}
		Dynamite dynamite = this;
		StringWriter stringWriter = new StringWriter();
		JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
		jsonTextWriter.WriteStartObject();
		jsonTextWriter.WritePropertyName("$type");
		jsonTextWriter.WriteValue("Dynamite, Assembly-CSharp");
		jsonTextWriter.WritePropertyName("BData");
		serializer.Serialize(jsonTextWriter, dynamite.BData);
		jsonTextWriter.WritePropertyName("Coordinate");
		serializer.Serialize(jsonTextWriter, dynamite.Coordinate);
		if (dynamite.Blueprint)
		{
			jsonTextWriter.WritePropertyName("Blueprint");
			jsonTextWriter.WriteValue(value: true);
		}
		if (dynamite.Locked)
		{
			jsonTextWriter.WritePropertyName("Locked");
			jsonTextWriter.WriteValue(value: true);
		}
		if (dynamite.LockedInEditor)
		{
			jsonTextWriter.WritePropertyName("LockedInEditor");
			jsonTextWriter.WriteValue(value: true);
		}
		jsonTextWriter.WritePropertyName("tiles");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int tile in dynamite.tiles)
		{
			serializer.Serialize(jsonTextWriter, tile);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WritePropertyName("inputs");
		jsonTextWriter.WriteStartArray();
		foreach (Vector3Int input in dynamite.inputs)
		{
			serializer.Serialize(jsonTextWriter, input);
		}
		jsonTextWriter.WriteEndArray();
		jsonTextWriter.WritePropertyName("Time");
		jsonTextWriter.WriteValue(dynamite.Time);
		jsonTextWriter.WriteEndObject();
		prevSave = stringWriter.ToString();
		PrevSaveValid = true;
		return prevSave;
	}
	
	/// <summary>
	/// Re-terraforms cell (i, j) on layer z when any of its eight neighbours inside the map has a
	/// biome containing OCEAN but not LAVA, sets the cell's height to 0 and returns true; otherwise
	/// it leaves the cell alone and returns false.
	/// </summary>
	private bool UpdateNearby(int i, int j, int z)
	{
		List<Vector3Int> list = new List<Vector3Int>();
		list.Add(new Vector3Int(0, -1, 0));
		list.Add(new Vector3Int(0, 1, 0));
		list.Add(new Vector3Int(1, 0, 0));
		list.Add(new Vector3Int(-1, 0, 0));
		list.Add(new Vector3Int(1, -1, 0));
		list.Add(new Vector3Int(-1, -1, 0));
		list.Add(new Vector3Int(-1, 1, 0));
		list.Add(new Vector3Int(1, 1, 0));
		bool flag = false;
		string[,] bioms = ActiveComponent.Model.CurrentData.Bioms[z];
		foreach (Vector3Int item in list)
		{
			if (i + item.x >= 0 && i + item.x < ActiveComponent.Model.CurrentData.MapWidth && j + item.y >= 0 && j + item.y < ActiveComponent.Model.CurrentData.MapHeight && bioms[i + item.x, j + item.y].Contains("OCEAN") && !bioms[i + item.x, j + item.y].Contains("LAVA"))
			{
				flag = true;
				break;
			}
		}
		if (flag)
		{
			float num = 0f;
			float num2 = 0f;
			string key = "UNDERGROUND";
			// On layer 0 the terrain follows neighbours with height at least 0: num counts biomes
			// containing RICH, num2 those containing GROUND, which includes RICH_GROUND. For
			// example, 2 rich of 3 ground gives 0.67 > 0.5 and RICH_GROUND, 2 of 4 gives exactly
			// 0.5 and GROUND, and no ground neighbours gives GROUND; other layers get UNDERGROUND.
			if (z == 0)
			{
				foreach (Vector3Int item2 in list)
				{
					if (i + item2.x >= 0 && i + item2.x < ActiveComponent.Model.CurrentData.MapWidth && j + item2.y >= 0 && j + item2.y < ActiveComponent.Model.CurrentData.MapHeight)
					{
						int num3 = ActiveComponent.Model.CurrentData.HeightMap[z][i + item2.x, j + item2.y];
						if (num3 >= 0)
						{
							if (ActiveComponent.Model.CurrentData.Bioms[z][i + item2.x, j + item2.y].Contains("RICH"))
							{
								num++;
							}
							if (ActiveComponent.Model.CurrentData.Bioms[z][i + item2.x, j + item2.y].Contains("GROUND"))
							{
								num2++;
							}
						}
					}
				}
				key = ((num2 > 0f && num / num2 > 0.5f) ? "RICH_GROUND" : "GROUND");
			}
			ActiveComponent.Model.CurrentData.HeightMap[z][i, j] = 0;
			TerraformingData terra = ActiveComponent.StaticData.Terraformings.Find((TerraformingData f) => f.Id == key);
            ActiveComponent.Controller.MapController.Terraform(new Vector3Int(i, j, z), 0, terra, false, true, true, true, true, true, true);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Lists the cells a detonation would touch. Inputs that are off the map, have a non-zero
	/// Territories value or hold a cat item are skipped. A plain item adds its input once. An empty
	/// cell or a protected building adds the input again, so duplicates can occur. A destroyable
	/// building adds all of its tiles.
	/// </summary>
	public List<Vector3Int> GetDestroyTiles()
	{
		List<Vector3Int> list = new List<Vector3Int>();
		if (inputs == null)
		{
			return list;
		}
		foreach (Vector3Int input in inputs)
		{
			if (!Logic.IsOnMap(input) || ActiveComponent.Model.CurrentData.Territories[input.x, input.y] != 0)
			{
				continue;
			}
			ItemData itemData = Map.MapLayers[input.z].Items[input.x, input.y];
			if (itemData != null)
			{
				if (itemData.IsCatData())
				{
					continue;
				}
				list.Add(input);
			}
			if (!Logic.IsOnMap(input) || ActiveComponent.Model.CurrentData.Territories[input.x, input.y] != 0)
			{
				continue;
			}
			Building building = Map.MapLayers[input.z].Buildings[input.x, input.y];
			if (building == null || building.Data.CantBeDismantled || building.Data.Id.Contains("DYNAMITE") || building.IsShop() || building.IsML() || building.IsDataStorage || building.IsLab || building.IsAdvCatGate || building.IsStock() || building.IsTradePort || building.Data.Id == "TRADE_SPOT" || building.Data.Id == "MONUMENT")
			{
				list.Add(input);
				continue;
			}
			// BIO_DYNAMITE reaches only plants that are not transporters or manipulators, and no
			// charge reaches a transporter or manipulator carrying a cat item; such cells add
			// nothing more.
			if ((Data.Id == "BIO_DYNAMITE" && (!building.IsPlant || building.IsTransporter || building.IsManipulator)) || (building as Transporter)?.Item?.IsCatData() == true || (building as Manipulator)?.Item?.IsCatData() == true)
			{
				continue;
			}
			foreach (Vector3Int tile in building.tiles)
			{
				list.Add(tile);
			}
		}
		return list;
	}

	public override void EndTick()
	{
		PrevSaveValid = false;
		// With WorkTime 3 the third EndTick detonates; the clamp keeps later calls at 3.
		Time = Mathf.Clamp(Time + 1, 0, Data.WorkTime);
		if (Time != Data.WorkTime)
		{
			return;
		}
		if (inputs != null)
		{
			foreach (Vector3Int input in inputs)
			{
				if (!Logic.IsOnMap(input) || ActiveComponent.Model.CurrentData.Territories[input.x, input.y] != 0)
				{
					continue;
				}
				// Items go before buildings; cat items always stay, and BIO_DYNAMITE also leaves
				// items lying on transporters or manipulators.
				ItemData itemData = Map.MapLayers[input.z].Items[input.x, input.y];
				if (itemData != null)
				{
					if (itemData.IsCatData())
					{
						continue;
					}
					if (Data.Id == "BIO_DYNAMITE")
					{
						Building building = Map.MapLayers[input.z].Buildings[input.x, input.y];
						if (building != null && (building.IsTransporter || building.IsManipulator))
						{
							continue;
						}
					}
					Logic.RemoveFreeItemFromMap(itemData, true, false);
				}
				if (!Logic.IsOnMap(input))
				{
					continue;
				}
				Building building2 = Map.MapLayers[input.z].Buildings[input.x, input.y];
				// This test is the negation of GetDestroyTiles' protection list plus its
				// BIO_DYNAMITE and cat-cargo rules, so the two must change together; each building
				// destroyed here is counted once.
				if (building2 != null && !building2.Data.CantBeDismantled && !building2.Data.Id.Contains("DYNAMITE") && !building2.IsShop() && !building2.IsML() && !building2.IsDataStorage && !building2.IsLab && !building2.IsAdvCatGate && !building2.IsStock() && !building2.IsTradePort && building2.Data.Id != "TRADE_SPOT" && building2.Data.Id != "MONUMENT" && (!(Data.Id == "BIO_DYNAMITE") || (building2.IsPlant && !building2.IsTransporter && !building2.IsManipulator)) && (building2 as Transporter)?.Item?.IsCatData() != true && (building2 as Manipulator)?.Item?.IsCatData() != true)
				{
					if (building2.IsTuringTree())
					{
						ActiveComponent.Controller.MapController.InterractedWithTuringTree();
					}
					ActiveComponent.Controller.MapController.TryToDestroyBuilding(building2, true, false, true, true, true);
					Logic.IncRemoveOrDestroyBuilding(1);
				}
			}
		}
		ActiveComponent.Controller.MapController.TryToDestroyBuilding(this, true, false, false, false, true);
		if (Data.Id != "BIO_DYNAMITE")
		{
			// With inputs the blast becomes OCEAN at height -1, without them GROUND at height 1;
			// on layer 1 both become LAVA_OCEAN at -1.
			TerraformingData t = ActiveComponent.StaticData.Terraformings.Find((TerraformingData j) => j.Id == ((inputs != null) ? "OCEAN" : "GROUND"));
			int newh = -1;
			if (inputs == null)
			{
				newh = 1;
			}
			if (Coordinate.z == 1)
			{
				t = ActiveComponent.StaticData.Terraformings.Find((TerraformingData j) => j.Id == "LAVA_OCEAN");
				newh = -1;
			}
			List<Vector3Int> list = new List<Vector3Int>();
			if (inputs != null)
			{
				Vector3Int[] list2 = inputs;
				foreach (Vector3Int wpos in list2)
				{
					// Cells under the player, off the map or with a non-zero Territories value are
					// not terraformed.
					if (wpos != ActiveComponent.Model.CurrentData.PlayerCell && Logic.IsOnMap(wpos) && ActiveComponent.Model.CurrentData.Territories[wpos.x, wpos.y] == 0)
					{
						// For DYNAMITE on layer 1 only existing ocean cells count: WOOD_OCEAN
						// becomes UNDERGROUND_OCEAN, other oceans LAVA_OCEAN.
						if (Coordinate.z == 1 && Data.Id == "DYNAMITE")
						{
							if (!ActiveComponent.Model.CurrentData.Bioms[wpos.z][wpos.x, wpos.y].Contains("OCEAN"))
							{
								continue;
							}
							if (ActiveComponent.Model.CurrentData.Bioms[wpos.z][wpos.x, wpos.y] == "WOOD_OCEAN")
							{
								t = ActiveComponent.StaticData.Terraformings.Find((TerraformingData j) => j.Id == "UNDERGROUND_OCEAN");
							}
							else
							{
								t = ActiveComponent.StaticData.Terraformings.Find((TerraformingData j) => j.Id == "LAVA_OCEAN");
							}
						}
						Building building3 = Map.MapLayers[wpos.z].Buildings[wpos.x, wpos.y];
						ItemData itemData2 = Map.MapLayers[wpos.z].Items[wpos.x, wpos.y];
						// Only cells left empty by the clearing that are not ocean, or are
						// WOOD_OCEAN, change; with the layer-1 rule above only WOOD_OCEAN passes
						// there. Each changed cell is kept for the hybrid pass.
						if (building3 == null && itemData2 == null && (!ActiveComponent.Model.CurrentData.Bioms[wpos.z][wpos.x, wpos.y].Contains("OCEAN") || ActiveComponent.Model.CurrentData.Bioms[wpos.z][wpos.x, wpos.y].Contains("WOOD_OCEAN")))
						{
							ActiveComponent.Controller.MapController.Terraform(wpos, 0, t, false, true, false, false, false, true, true);
							ActiveComponent.Model.CurrentData.HeightMap[wpos.z][wpos.x, wpos.y] = newh;
							list.Add(wpos);
						}
					}
				}
			}
			// The charge's own cell changes unless the player stands there, with no building or
			// item check; for layer-1 DYNAMITE it must already be ocean.
			if (ActiveComponent.Model.CurrentData.PlayerCell != Coordinate)
			{
				Vector3Int coordinate = Coordinate;
				bool flag = true;
				if (Coordinate.z == 1 && Data.Id == "DYNAMITE")
				{
					if (ActiveComponent.Model.CurrentData.Bioms[coordinate.z][coordinate.x, coordinate.y].Contains("OCEAN"))
					{
						if (ActiveComponent.Model.CurrentData.Bioms[coordinate.z][coordinate.x, coordinate.y] == "WOOD_OCEAN")
						{
							t = ActiveComponent.StaticData.Terraformings.Find((TerraformingData j) => j.Id == "UNDERGROUND_OCEAN");
						}
						else
						{
							t = ActiveComponent.StaticData.Terraformings.Find((TerraformingData j) => j.Id == "LAVA_OCEAN");
						}
					}
					else
					{
						flag = false;
					}
				}
				if (flag)
				{
					ActiveComponent.Controller.MapController.Terraform(Coordinate, 0, t, false, true, false, false, false, true, true);
					ActiveComponent.Model.CurrentData.HeightMap[Coordinate.z][Coordinate.x, Coordinate.y] = newh;
					list.Add(Coordinate);
				}
			}
			// IMPASSABLE and LAVA_OCEAN cells within four steps on the same layer go to
			// UpdateNearby, e.g. a LAVA_OCEAN cell beside fresh OCEAN on layer 0 becomes GROUND at
			// height 0.
			for (int i = -4; i <= 4; i++)
			{
				for (int j = -4; j <= 4; j++)
				{
					Vector3Int wpos = Coordinate + new Vector3Int(i, j, 0);
					if (Logic.IsOnMap(wpos))
					{
						if (ActiveComponent.Model.CurrentData.Bioms[wpos.z][wpos.x, wpos.y] == "IMPASSABLE")
						{
							UpdateNearby(wpos.x, wpos.y, wpos.z);
						}
						else if (ActiveComponent.Model.CurrentData.Bioms[wpos.z][wpos.x, wpos.y] == "LAVA_OCEAN")
						{
							UpdateNearby(wpos.x, wpos.y, wpos.z);
						}
					}
				}
			}
			List<Vector3Int> list3 = new List<Vector3Int>();
			for (int k = -2; k <= 2; k++)
			{
				for (int l = -2; l <= 2; l++)
				{
					Vector3Int wpos = Coordinate + new Vector3Int(k, l, 0);
					if (Logic.IsOnMap(wpos))
					{
						list3.Add(wpos);
					}
				}
			}
			Map.MapLayers[Coordinate.z].UpdateTilesBiom(list3);
			// Only cells terraformed above, not those changed by UpdateNearby, get a hybrid keyed
			// by biome plus _PIXEL_COLOR, e.g. OCEAN_PIXEL_COLOR, when they ended as ocean.
			foreach (Vector3Int item in list)
			{
				if (ActiveComponent.Model.CurrentData.Bioms[item.z][item.x, item.y].Contains("OCEAN"))
				{
					Logic.CreateHybridForPoint(item, ActiveComponent.Model.CurrentData.Bioms[item.z][item.x, item.y] + "_PIXEL_COLOR");
					Map.MapLayers[item.z].Hybrids[item.x, item.y].gameObject.SetActive(value: true);
				}
			}
		}
	}
}
