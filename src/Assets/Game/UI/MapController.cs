/*
 * Handles building placement on the map. CalculateLocations turns a building's size, its local
 * input and output cells and an angle state into world cells. It writes the results into the
 * shared Tiles, Inputs, Outputs and x1/y1/x2/y2 fields, which IsCorrectPosition,
 * UpdateTilesHelpers and RefreshNeigh read afterwards, so it has to run first for the current
 * brush and cell. IsEmptyPlace and IsOnlyTransportersOrFree check those cells for placing and for
 * replacing transporters. SetStartUpdateData moves the cursor and build cells each update, with
 * drag-line snapping and snapping onto hovered buildings, and CheckHarvest does drag harvesting.
 */
#define LOGS

using System;
using System.Collections.Generic;
using NumSharp;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public partial class MapController : ActiveComponent
{
	/// <summary>
	/// Reuses the normal placement path: the building is placed again at its own anchor coordinate,
	/// only with the new angle state.
	/// </summary>
	private void RotatePlacedBuilding(Pair<Building, BuildingViewController> building, int AngleState)
	{
		PlaceBuildingInNewPlace(building, building.First.Coordinate, AngleState);
	}

	/// <summary>
	/// Cases 1 to 3 of angleState rotate the local cells, and any other value leaves them
	/// unrotated. The returned Triple holds the same arrays that are stored in Tiles, Inputs and
	/// Outputs, so a call overwrites the previous brush's footprint for every reader of those
	/// fields.
	/// </summary>
	public Triple<Vector3Int[], Vector3Int[], Vector3Int[]> CalculateLocations(Vector3Int coordinate, int angleState,
		MapObject data, bool dropForTesting = false, Building buildingOnMap = null)
	{
		data.PrevSaveValid = false;
		Tiles = null;
		Inputs = null;
		Outputs = null;
		if (data.Inputs != null)
		{
			// Each entry of data.Inputs is read as a local [x, y] offset from the footprint's
			// lower-left corner; z stays 0 here and the layer is filled in further down.
			Inputs = new Vector3Int[data.Inputs.GetLength(0)];
			for (int i = 0; i < data.Inputs.GetLength(0); i++)
			{
				Inputs[i] = new Vector3Int(data.Inputs[i][0], data.Inputs[i][1], 0);
			}
		}

		if (data.Outputs != null)
		{
			Outputs = new Vector3Int[data.Outputs.GetLength(0)];
			for (int i = 0; i < data.Outputs.GetLength(0); i++)
			{
				Outputs[i] = new Vector3Int(data.Outputs[i][0], data.Outputs[i][1], 0);
			}
		}

		int W = data.Width;
		int H = data.Height;
		// Odd angle states swap the footprint's width and height. For example, a 3x2 building at
		// angle 1 covers W=2, H=3.
		if ((angleState) % 2 == 1)
		{
			W = data.Height;
			H = data.Width;
		}
		// Integer halves anchor the footprint on the cursor cell. For W=3 at x=10: xCenter=1,
		// x1=9, x2=12 (exclusive). For W=2: x1=9, x2=11, so even sizes extend one more cell toward
		// negative coordinates.
		int xCenter = W / 2;
		int yCenter = H / 2;
		x1 = coordinate.x - xCenter;
		y1 = coordinate.y - yCenter;
		x2 = coordinate.x + W - xCenter;
		y2 = coordinate.y + H - yCenter;
		// This is the world position of local (0,0). Its z is zeroed so that adding it to the
		// input and output cells below does not add the layer a second time.
		Vector3Int coordinateUnified = coordinate - new Vector3Int(xCenter, yCenter, 0);
		coordinateUnified.z = 0;
		switch (angleState)
		{
			// Maps local (x, y) to (y, H-1-x), with H already swapped. For a 3x2 building, input
			// (0,1) becomes (1,2), which stays inside the rotated 2x3 box.
			case 1:
				if (Inputs != null)
				{
					for (int i = 0; i < Inputs.Length; i++)
					{
						int X = -Inputs[i].x;
						Inputs[i].x = Inputs[i].y;
						Inputs[i].y = H + X - 1;;
					}
				}
				if (Outputs != null)
				{
					for (int i = 0; i < Outputs.Length; i++)
					{
						int X = -Outputs[i].x;
						Outputs[i].x = Outputs[i].y;
						Outputs[i].y = H + X - 1;
					}
				}

				break;
			// Half turn: (x, y) becomes (W-1-x, H-1-y). For a 3x2 building, (0,1) becomes (2,0).
			case 2:
				if (Inputs != null)
				{
					for (int i = 0; i < Inputs.Length; i++)
					{
						Inputs[i].x = W - Inputs[i].x - 1;
						Inputs[i].y = H - 1 - Inputs[i].y;
					}
				}
				if (Outputs != null)
				{
					for (int i = 0; i < Outputs.Length; i++)
					{
						Outputs[i].x = W - Outputs[i].x - 1;
						Outputs[i].y = H - 1 - Outputs[i].y;
					}
				}

				break;
			// Applies the angle-1 mapping and then the half turn, which gives (W-1-y, x) overall.
			// For a 3x2 building (W=2, H=3), (0,1) goes to (1,2) and then to (0,0).
			case 3:
				if (Inputs != null)
				{
					for (int i = 0; i < Inputs.Length; i++)
					{
						int X = -Inputs[i].x;
						Inputs[i].x = Inputs[i].y;
						Inputs[i].y = H + X - 1;
					}
				}
				if (Outputs != null)
				{
					for (int i = 0; i < Outputs.Length; i++)
					{
						int X = -Outputs[i].x;
						Outputs[i].x = Outputs[i].y;
						Outputs[i].y = H + X - 1;
					}
				}
				if (Inputs != null)
				{
					for (int i = 0; i < Inputs.Length; i++)
					{
						Inputs[i].x = W - Inputs[i].x - 1;
						Inputs[i].y = H - 1 - Inputs[i].y;
					}
				}
				if (Outputs != null)
				{
					for (int i = 0; i < Outputs.Length; i++)
					{
						Outputs[i].x = W - Outputs[i].x - 1;
						Outputs[i].y = H - 1 - Outputs[i].y;
					}
				}
				break;
		}

		// For ids containing TUNNEL, the outputs go to the next layer, wrapping at the map depth:
		// with Depth 2, a tunnel on layer 1 outputs to layer 0. The inputs keep the z they were
		// built with.
		if (data.Id.Contains("TUNNEL") && Outputs != null)
		{
			for (int i = 0; i < Outputs.Length; i++)
				Outputs[i].z = (coordinate.z + 1) % StaticData.Settings.Depth;
		}
		else
		{
			if (Inputs != null)
			{
				for (int i = 0; i < Inputs.Length; i++)
					Inputs[i].z = coordinate.z % StaticData.Settings.Depth;
			}

			if (Outputs != null)
			{
				for (int i = 0; i < Outputs.Length; i++)
					Outputs[i].z = coordinate.z % StaticData.Settings.Depth;
			}
		}
		if (Inputs != null)
		{
			for (int i = 0; i < Inputs.Length; i++)
			{
				// The anchor's z is 0, so this only shifts x and y. The modulo keeps z within the
				// layer range.
				Inputs[i] += coordinateUnified;
				Inputs[i].z %= StaticData.Settings.Depth;
			}
		}
		if (Outputs != null)
		{
			for (int i = 0; i < Outputs.Length; i++)
			{
				Outputs[i] += coordinateUnified;
				Outputs[i].z %= StaticData.Settings.Depth;
			}

			// A reverse splitter whose curCheckExit is 1 swaps its first two outputs across the
			// footprint: along y for even angles and along x for odd ones. For the brush, the flag
			// comes from PipetteCopyConfig, and only when the data being placed is the current
			// brush data. For a placed building, it comes from that building. Two output entries
			// are expected.
			if (data.Id == "REVERSE_SPLITTER")
			{
				var splitter = buildingOnMap as ReverseSplitter;
				bool check = false;
				if (PipetteCopyConfig != null)
					check = (PipetteCopyConfig as ReverseSplitter).curCheckExit == 1;
				if ((check && data == CurrentData) ||
					(buildingOnMap != null && splitter.curCheckExit == 1)
					)
				{
					if (angleState % 2 == 0)
					{
						int tmp = Outputs[0].y;
						Outputs[0].y = Outputs[1].y;
						Outputs[1].y = tmp;
					}
					else
					{
						int tmp = Outputs[0].x;
						Outputs[0].x = Outputs[1].x;
						Outputs[1].x = tmp;
					}
				}
			}
		}

		// The size uses the unrotated width and height, and the product is the same after the
		// swap. The cells are filled x-major, then y, then layer, so index = ((i-x1)*H +
		// (j-y1))*Depth + layer offset. UpdateTilesHelpers pairs helper sprites with this order.
		Tiles = new Vector3Int[data.Width * data.Height * data.Depth];
		int id = 0;
		for (int i = x1; i < x1 + W; i++)
		{
			for (int j = y1; j < y1 + H; j++)
			{
				for (int l = coordinate.z; l < coordinate.z + data.Depth; l++)
				{
					// Layers past the last one wrap to the first, so a 2-deep building on the top
					// layer also takes layer 0.
					Tiles[id] = new Vector3Int(i, j, (l + StaticData.Settings.Depth) % StaticData.Settings.Depth);
					id++;
				}
			}
		}


		return new Triple<Vector3Int[], Vector3Int[], Vector3Int[]>(Tiles, Inputs, Outputs);
	}

	/// <summary>
	/// Stops at the first cell that fails and shows a context help message for it. The cell must be
	/// on the map, in unlocked territory, on an allowed biome and free of non-blueprint buildings
	/// other than ignoreBuilding. The player check applies only outside the editor and blueprint
	/// mode. While moving a building, the moved building is ignored by default so it does not
	/// collide with itself.
	/// </summary>
	private bool IsEmptyPlace(Vector3Int[] cells, BuildingData building, Building ignoreBuilding = null, bool disableContextHelp = true)
	{
		if (MovePipette && (ignoreBuilding == null))
			ignoreBuilding = moveBuilding;
		// Clears the previous message first, so a stale warning does not stay visible when this
		// check passes.
		if (disableContextHelp)
			Controller.HelpContextMessage.gameObject.SetActive(false);
		for (int i = 0; i < cells.Length; i++)
		{
			var cell = cells[i];
			if (!Logic.IsOnMap(cell.x, cell.y, cell.z))
			{
				Controller.ShowContextHelp("COORDINATE_OUT_OF_MAP", false);
				return false;
			}
			if (Model.CurrentData.Territories[cell.x, cell.y] != 0)
			{
				Controller.ShowContextHelp("NOT_UNLOCKED_TERRITORY", false);
				return false;
			}

			// In the editor, terraforming buildings skip the biome restriction. In the game, the
			// biome check always applies, and terraforming is also refused where it would change
			// nothing.
			if (Model.IsEditor)
			{
				if (!building.IsTerraforming() && 
					building.IllegalBioms.Contains(Model.CurrentData.Bioms[cell.z][cell.x, cell.y]))
				{
					Controller.ShowContextBiomHelpForBuilding(building, cell.z != Model.CurrentData.CurDepth);
					return false;
				}
			}
			else
			{
				if (building.IllegalBioms.Contains(Model.CurrentData.Bioms[cell.z][cell.x, cell.y]))
				{
					Controller.ShowContextBiomHelpForBuilding(building, cell.z != Model.CurrentData.CurDepth);
					return false;
				}
				
				if (building.IsTerraforming())
				{
					//Biom is full fertility
					if ((Model.CurrentData.Bioms[cell.z][cell.x, cell.y] == building.Id &&
					     Model.CurrentData.Fertility[cell.z][cell.x, cell.y] == 1f))
					{
						Controller.ShowContextHelp("BIOM_ALREADY_MAX_EFFICIENCY", false);
						return false;
					}

					// When a cell has a DESERT or ARCTIC conversion prefix, the terraformer's
					// matching variant is the target biome. Placement is refused when the cell is
					// already that variant at fertility 1.
					if ((Model.CurrentData.BiomConvertPrefix[cell.z][cell.x, cell.y] != null) && 
					    (Model.CurrentData.BiomConvertPrefix[cell.z][cell.x, cell.y].Length > 0))
					{
						var fert = building as TerraformingData;

						if (Model.CurrentData.BiomConvertPrefix[cell.z][cell.x, cell.y] == "DESERT")
						{
							if (Model.CurrentData.Bioms[cell.z][cell.x, cell.y] == fert.Desert &&
							    Model.CurrentData.Fertility[cell.z][cell.x, cell.y] == 1f)
							{
								Controller.ShowContextHelp("BIOM_ALREADY_MAX_EFFICIENCY", false);
								return false;
							}
						} else
						if (Model.CurrentData.BiomConvertPrefix[cell.z][cell.x, cell.y] == "ARCTIC")
						{
							if (Model.CurrentData.Bioms[cell.z][cell.x, cell.y] == fert.Arctic &&
							    Model.CurrentData.Fertility[cell.z][cell.x, cell.y] == 1f)
							{
								Controller.ShowContextHelp("BIOM_ALREADY_MAX_EFFICIENCY", false);
								return false;
							}
						}
					}
				}
			}

			var freeCell = Map.MapLayers[cell.z].Buildings[cell.x, cell.y];
			// When placing blueprints, a real building blocks the cell. The exception is scheme
			// placement, where an identical building with the same angle already anchored at
			// BuildCoordinate is skipped with continue, and the rest of the checks for that cell
			// are skipped too.
			if (BlueprintBrush)
			{
				if ((freeCell != null) && (!freeCell.Blueprint))
				{
					if (CurBlueprintScheme == null)
					{
						if ((!Model.CurrentData.TutorialDone) || (BlueprintSchemeBrush != null))
							Controller.ShowContextHelp("COLLISION_WITH_BUILDING", cell.z != Model.CurrentData.CurDepth);
						return false;
					}
					else
					{
						if ((freeCell.Data.Id == building.Id) && (freeCell.Angle == AngleState) && (BuildCoordinate == freeCell.Coordinate))
							continue;
						if ((!Model.CurrentData.TutorialDone) || (BlueprintSchemeBrush != null))
							Controller.ShowContextHelp("COLLISION_WITH_BUILDING", cell.z != Model.CurrentData.CurDepth);
						return false;
					}
				}

				if (CurBlueprintScheme == null)
				{
					// Without a scheme, a transporter blueprint with the same angle is never
					// placed again. Other existing blueprints are replaced only on the frame the
					// left button goes down, not while dragging over them.
					if ((freeCell != null) && (freeCell.Blueprint) && (building.Id == "TRANSPORTER") && (freeCell.Data.Id == building.Id) && (freeCell.Angle == AngleState))
					{
						return false;
					}
					if ((freeCell != null) && (freeCell.Blueprint) && (building.Id != "TRANSPORTER") && (!Input.GetMouseButtonDown(0)))
					{
						return false;
					}
				}
				
			}

			// A collision always fails. The message, and the extra player check for non-walkable
			// buildings, only appear before the tutorial is done or while placing a blueprint
			// scheme.
			if ((freeCell != null) && (freeCell != ignoreBuilding) && (!freeCell.Blueprint))
			{
				if ((!Model.CurrentData.TutorialDone) || (BlueprintSchemeBrush != null))
				{
					Controller.ShowContextHelp("COLLISION_WITH_BUILDING", cell.z != Model.CurrentData.CurDepth);
					if (!building.Walkable)
					{
						foreach (var c in cells)
						{
							if (c == Model.CurrentData.PlayerCell)
							{
								Controller.ShowContextHelp("COLLISION_WITH_PLAYER", false);
								return false;
							}
						}
					}
				}
				return false;
			}

			// A blueprint that needs a base building (PlaceOnTop) can only be covered by the same
			// building id. During scheme placement, an identical blueprint at the build anchor is
			// skipped instead.
			if ((freeCell != null) && (freeCell.Blueprint))
			{
				if (CurBlueprintScheme == null)
				{
					if ((!string.IsNullOrEmpty(freeCell.Data.PlaceOnTop)) && (building != null) && (freeCell.Data.Id != building.Id))
						return false;
				}
				else 
				{
					if ((freeCell.Data.Id == building.Id) && (freeCell.Angle == AngleState) && (BuildCoordinate == freeCell.Coordinate))
						continue;
					if ((!string.IsNullOrEmpty(freeCell.Data.PlaceOnTop)) && (building != null) && (freeCell.Data.Id != building.Id))
						return false;
				}
				
			}

			if ((cell == Model.CurrentData.PlayerCell) && (!Model.IsEditor) && (!BlueprintBrush) && (!building.Walkable))
			{
				if (!Model.CurrentData.TutorialDone)
					Controller.ShowContextHelp("COLLISION_WITH_PLAYER", false);
				return false;
			}

		}
		
		if (disableContextHelp)
			Controller.HelpContextMessage.gameObject.SetActive(false);
		return true;
	}

	/// <summary>
	/// Same map, territory and biome checks as IsEmptyPlace, but with no messages. Occupied cells
	/// pass only if they hold unlocked transporters or blueprints. Each distinct transporter hit is
	/// collected once for the check after the loop.
	/// </summary>
	private bool IsOnlyTransportersOrFree(Vector3Int[] cells, BuildingData building, bool ignoreReplaceSame = false)
	{
		List<Building> transportersInCollision = new List<Building>();
		for (int i = 0; i < cells.Length; i++)
		{
			var cell = cells[i];
			if (!Logic.IsOnMap(cell.x, cell.y, cell.z))
			{
				return false;
			}

			if (Model.CurrentData.Territories[cell.x, cell.y] != 0)
			{
				return false;
			}

			if (building.IllegalBioms.Contains(Model.CurrentData.Bioms[cell.z][cell.x, cell.y]))
			{
				return false;
			}

			var freeCell = Map.MapLayers[cell.z].Buildings[cell.x, cell.y];
			// Cells of the building being moved count as free.
			if (MovePipette && (freeCell==moveBuilding))
				continue;
			
			if (Map.MapLayers[cell.z].Buildings[cell.x, cell.y] == null)
			{
				if ((!BlueprintBrush) &&
				    (cell == Model.CurrentData.PlayerCell) && (!Model.IsEditor) && (!building.Walkable))
					return false;
				continue;
			}
			if (freeCell.Locked || freeCell.LockedInEditor)
				return false;
			if (BlueprintBrush && (!freeCell.Blueprint))
			{
				return false;
			}

			if (freeCell.Blueprint)
			{
				// While the left button is held after the first frame, a non-transporter brush
				// cannot replace blueprints. This matches the click-only rule in IsEmptyPlace.
				// Note that these checks use CurrentData, not the building argument.
				if ((!string.IsNullOrEmpty(freeCell.Data.PlaceOnTop)) && (CurrentData != null) &&
				    (freeCell.Data.Id != CurrentData.Id))
					return false;
				if ((BlueprintBrush) && (CurrentData.Id != "TRANSPORTER") && (!Input.GetMouseButtonDown(0))
				    && (Input.GetMouseButton(0)))
				{
					return false;
				}
				continue;
			}
			
			if (freeCell.Data.Id != "TRANSPORTER")
				return false;

			if (!ignoreReplaceSame)
			{
				if (!transportersInCollision.Contains(Map.MapLayers[cell.z].Buildings[cell.x, cell.y]))
				{
					transportersInCollision.Add(Map.MapLayers[cell.z].Buildings[cell.x, cell.y]); 
				}
			}
		}

		// When exactly one transporter is hit, a different angle always allows replacing it. If it
		// has the same angle and the same id as the building placed, the result is false when it
		// is locked. Otherwise the result is true only if some cell lies outside that transporter,
		// because placing the same transporter on exactly the same cells would change nothing.
		if ((!ignoreReplaceSame) && (transportersInCollision.Count == 1))
		{
			if (transportersInCollision[0].Angle != AngleState)
				return true;
			var coordinate = transportersInCollision[0].Coordinate;
			var transporter = Map.MapLayers[coordinate.z].Buildings[coordinate.x, coordinate.y];
			if (transporter.Data.Id == building.Id)
			{
				if (transporter.Locked || transporter.LockedInEditor)
					return false;
				foreach (var cell in cells)
				{
					if (Map.MapLayers[cell.z].Buildings[cell.x, cell.y] != transporter)
						return true;
				}

				return false;
			}
		}

		return true;
	}
	
	/// <summary>
	/// Tints the child at index 1 of each area helper. Helpers tagged Grid are left as they are.
	/// </summary>
	private void SetAreaColor(Color c)
	{
		foreach (var helper in areaHelpers)
		{
			if (helper.tag == "Grid")
				continue;
			helper.transform.GetChild(1).GetComponent<SpriteRenderer>().color = c;
		}
	}

	/// <summary>
	/// Colors one helper sprite per footprint cell, by index into Tiles, up to the number of
	/// helpers. Single-cell footprints show no helpers. Cells that are off the map or on another
	/// layer are always marked as not free.
	/// </summary>
	private void UpdateTilesHelpers()
	{
		if (CurrentData == null)
			return;
		if (Tiles.Length <= 1)
			return;
		bool visual = string.IsNullOrEmpty(CurrentData.PlaceOnTop);
		
		for (int i = 0; i < Mathf.Min(Tiles.Length, areaTileHelpers.Count); i++)
		{
			var cell = Tiles[i];
			if ((cell.z == Model.CurrentData.CurDepth) && Logic.IsOnMap(cell))
			{
				if (MovePipette && (Map.CurLayer.Buildings[cell.x, cell.y]==moveBuilding))
				{
					areaTileHelpers[i].gameObject.SetActive(false);
					continue;
				}

				// An illegal biome or locked territory marks the cell as not free, whatever is
				// built on it.
				if (CurrentData.IllegalBioms.Contains(Model.CurrentData.Bioms[cell.z][cell.x, cell.y]) ||
					(Model.CurrentData.Territories[cell.x, cell.y] != 0))
				{
					areaTileHelpers[i].gameObject.SetActive(true);
					areaTileHelpers[i].sprite = Logic.GetMarker("TILE");
					areaTileHelpers[i].color = Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat();
					continue;
				}
				if (areaTileHelpers.Count > i)
				{
					int topOrBaseCell = 0;
					bool hasBlock = false;
					bool hasNotTransporter = false;
					// Checks every layer the building would use, wrapping at the map depth. With
					// depth 2, CurDepth 1 and building depth 2, it checks layers 1 and 0. The
					// helper is hidden only when all of them are empty or hold blueprints.
					for (int zz = Model.CurrentData.CurDepth; zz < Model.CurrentData.CurDepth + CurrentData.Depth; zz++)
					{
						var mz = zz % StaticData.Settings.Depth;
						var freeCell = Map.MapLayers[mz].Buildings[cell.x, cell.y];
						if ((freeCell == null) || (freeCell.Blueprint))
						{
							topOrBaseCell++;
							continue;
						}
						if ((freeCell.Locked) || (freeCell.LockedInEditor))
							hasBlock = true;
						if (freeCell.Data.Id != "TRANSPORTER")
							hasNotTransporter = true;
					}
					if (topOrBaseCell >= CurrentData.Depth)
						areaTileHelpers[i].gameObject.SetActive(false);
					else
					{
						areaTileHelpers[i].gameObject.SetActive(true);
						if (hasBlock)
							areaTileHelpers[i].sprite = Logic.GetMarker("LOCKED_TILE");
						else areaTileHelpers[i].sprite = Logic.GetMarker("TILE");

						// A cell that holds only transporters gets the warning color, since it can
						// be replaced. Buildings with PlaceOnTop always show the cell as not free.
						if (visual)
						{
							areaTileHelpers[i].color = 
								!hasNotTransporter ?
									Logic.GetUIColor("WARNING_AREA_TILE").AsNormalizedFloat() : Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat();
						}
						else
						{
							areaTileHelpers[i].color = Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat();
						}
					}
				}
			}
			else
			{
				areaTileHelpers[i].sprite = Logic.GetMarker("TILE");
				areaTileHelpers[i].gameObject.SetActive(true);
				areaTileHelpers[i].color = Logic.GetUIColor("NOT_FREE_AREA").AsNormalizedFloat();
			}
		}
	}

	/// <summary>
	/// Sets IgnoreBrush before RefreshNeigh runs over the old Tiles at LastCellCoordinate.
	/// DrawBrushConnections clears the flag again after the cursor moves.
	/// </summary>
	public void DropBrushConnections()
	{
		if (Brush == null)
			return;
		IgnoreBrush = true;
		if ((Tiles!=null) && (CurrentData != null))
			RefreshNeigh(Tiles, CurrentData.Width, CurrentData.Height, LastCellCoordinate, null);
	}
	
	private void DrawBrushConnections()
	{
		if (Brush == null)
			return;
		IgnoreBrush = false;
		// Recomputes Tiles for the new build cell before the refresh, because RefreshNeigh reads
		// the shared Tiles field.
		CalculateLocations(BuildCoordinate, AngleState, CurrentData, true);
		RefreshNeigh(Tiles, CurrentData.Width, CurrentData.Height, LastCellCoordinate, null);
	}

	private bool IsCorrectPosition()
	{
		bool correct = false;
		// In normal play, a building with MLCapacity is refused if it would exceed the maximum.
		// For example, current 8 + building 3 > max 10.
		if ((!Model.IsTutorial) && (!Model.IsEditor) && (!BlueprintBrush) && (!MovePipette) && (CurrentData.MLCapacity > 0) && 
			(Model.CurrentData.MaxMLCapacity > 0) && (Model.CurrentData.CurMLCapacity + CurrentData.MLCapacity > Model.CurrentData.MaxMLCapacity))
		{
			Controller.ShowContextHelp("OVER_MAX_ML_CAPACITY", false);
			return false;
		}
		if ((CurrentData.PlaceOnTop == null) || (CurrentData.PlaceOnTop.Length == 0))
		{
			correct = IsEmptyPlace(Tiles, CurrentData);
		}
		else
		{
			// A building with PlaceOnTop needs a base building under the cursor. Its id must occur
			// in the PlaceOnTop string (a substring check), and its anchor coordinate must equal
			// the cursor cell. The other accepted case is an identical blueprint anchored at that
			// cell.
			var coordinate = LastCellCoordinate;
			Controller.HelpContextMessage.gameObject.SetActive(false);
			foreach (var tile in Tiles)
			{
				if (!Logic.IsOnMap(tile))
				{
					Controller.ShowContextHelp("COORDINATE_OUT_OF_MAP", false);
					return false;
				}
			}
			correct = Logic.IsOnMap(coordinate) &&
					  (Map.MapLayers[Model.CurrentData.CurDepth].Buildings[coordinate.x, coordinate.y] != null) &&
					  CurrentData.PlaceOnTop.Contains(Map.MapLayers[Model.CurrentData.CurDepth]
						  .Buildings[coordinate.x, coordinate.y].Data.Id) &&
					  (Map.MapLayers[Model.CurrentData.CurDepth].Buildings[coordinate.x, coordinate.y].Coordinate ==
					   coordinate);
			if (!correct && (Logic.IsOnMap(coordinate)))
			{
				var testLocation = Map.MapLayers[Model.CurrentData.CurDepth].Buildings[coordinate.x, coordinate.y];
				correct = ((testLocation != null) && (testLocation.Blueprint) && (CurrentData.Id == testLocation.Data.Id) &&
				           (testLocation.Coordinate == coordinate));
			}
			
			if (!correct)
			{
				if ((!Model.CurrentData.TutorialDone) || (Model.IsEditor) || (Model.IsTutorial))
				{
					Controller.ShowContextHelp("RESOURCE_REQUIRED_FOR_PLACING",
						coordinate.z != Model.CurrentData.CurDepth);
				}
			}

			// The player's cell blocks this kind of placement outside the editor, even when the
			// base building is valid.
			foreach (var tile in Tiles)
			{
				if ((tile == Model.CurrentData.PlayerCell) && (!Model.IsEditor))
				{
					if (!Model.CurrentData.TutorialDone)
						Controller.ShowContextHelp("COLLISION_WITH_PLAYER", false);
					correct = false;
					break;
				}
			}
		}

		if (correct)
		{
			Controller.HelpContextMessage.gameObject.SetActive(false);
		}
		return correct;
	}

	/// <summary>
	/// Runs each update. It moves Coordinate to the cell under the mouse and derives
	/// BuildCoordinate from it. When the cell changes, the brush connections are cleared first and
	/// drawn again at the end.
	/// </summary>
	private void SetStartUpdateData()
	{
		Vector3 cursorPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
		prevBuildTransporterCoordinate = BuildCoordinate;
		var cell = Logic.WorldToCell(cursorPosition);
		bool needRedraw = false;
		if ((cell != Coordinate))
		{
			if (Brush!=null)
			{
				needRedraw = true;
				DropBrushConnections();
			}

			if (BlueprintSchemeBrush != null)
			{
				needRedraw = true;
			}
		}
		
		if (cell != Coordinate)
		{
			if (cell.z == Coordinate.z) 
			{
				// While dragging to build, BuildCoordinate locks to a line once the cursor has
				// moved DraggingAndBuildingCheck times in a row by the same step. With a threshold
				// of 3 and three moves by (1,0), the third move pins y to startSnap.y. The counter
				// then stops changing, so the lock holds until dragging ends or the layer changes.
				// Moving a building sets the counter to -1000, so it never locks.
				if (!DraggingAndBuilding)
				{
					directionBuildInited = false;
					directionCounter = 1;
					BuildCoordinate = cell;
				} else
				{
					if (!directionBuildInited)
					{
						directionBuildInited = true;
						buildDirection = cell - Coordinate;
						directionCounter = 1;
					}
					else if (directionCounter < Model.GlobalData.DraggingAndBuildingCheck)
					{
						Vector3Int diff = cell - Coordinate;
						if (diff!=buildDirection)
						{
							buildDirection = diff;
							directionCounter = 1;
						}
						else
							directionCounter++;
					}
					if (MovePipette)
						directionCounter = -1000;
					
					if (directionCounter < Model.GlobalData.DraggingAndBuildingCheck)
					{
						BuildCoordinate = cell;
						startSnap = cell;
					}
					else
					{
						if (buildDirection.x != 0)
						{
							BuildCoordinate = cell;
							BuildCoordinate.y = startSnap.y;
						}
						else
						{
							BuildCoordinate = cell;
							BuildCoordinate.x = startSnap.x;
						}
					}

				}
			}
			else
			{
				// A layer change restarts direction tracking.
				directionCounter = 0;
				directionBuildInited = false;
				BuildCoordinate = cell;
			}
				
		}

		if (!DraggingAndBuilding)
		{
			BuildCoordinate = cell;
			directionCounter = 0;
		}
		Coordinate = cell;
		if (BlueprintSchemeBrush != null)
		{
			BuildCoordinate = cell;
			UpdateBlueprintSchemePlacing();
			UpdateDirtyBlueprintBrush();
		}
		if (!Logic.IsOnMap(cell))
		{
			Controller.Tooltip.DisableTooltip();
		}
		if (needRedraw)
		{
			DrawBrushConnections();
		}
		// Zeppelins are only hovered when no brush is active.
		HoverZeppelin = null;
		if (CurrentData == null)
			HoverZeppelin = Logic.GetZeppelin(Coordinate);
		if (HoverZeppelin == null)
		{
			var lastHoverBuilding = HoverBuilding;
			HoverBuilding = Logic.GetBuilding(Coordinate);
			freeItem = Logic.GetFreeItem(Coordinate);
			if ((HoverBuilding == null) || (HoverBuilding.First == null))
				forceApplyCursorTicks = -1;
			if ((CurrentData != null) && (HoverBuilding != null) && (HoverBuilding.First != null))
			{
				var building = HoverBuilding.First;
				// On the first update over a different building, the brush snaps to it. This
				// happens for a same-type blueprint when not in blueprint mode (the brush also
				// takes its angle), or for a valid PlaceOnTop base. Coordinate jumps to the
				// building's anchor, and the OS cursor is warped there when the returned screen x
				// is not negative. forceApplyCursorTicks keeps applying that position for a few
				// ticks. The early return skips the rest of the update.
				if (building.Blueprint && !BlueprintBrush && building.Data.Id == CurrentData.Id)
				{
					if (lastHoverBuilding == null || lastHoverBuilding.First != HoverBuilding.First)
					{
						AngleState = building.Angle;
						var isSameCoordinate = Coordinate == building.Coordinate;
						Coordinate = building.Coordinate;
						if (!isSameCoordinate)
						{
							var monitorPoint = MonitorUtils.WorldToMonitorPoint(Coordinate, Controller.Camera.CameraComponent);
							if (monitorPoint.x >= 0)
							{
								SetCursorPos(Mathf.RoundToInt(monitorPoint.x), Mathf.RoundToInt(monitorPoint.y));
								moveCursorPosition =
									new Vector2Int(Mathf.RoundToInt(monitorPoint.x), Mathf.RoundToInt(monitorPoint.y));
								forceApplyCursorTicks = maxForceApplyCursorTicks;
							}
							
						}

						CalculateLocations(HoverBuilding.First.Coordinate, AngleState, HoverBuilding.First.Data,
							false, HoverBuilding.First);
						Dirty = true;
						RotateBrushToAngle(AngleState);
						UpdateDirtyBrush(BuildCoordinate);
						return;
					}
				} else
				if ((!string.IsNullOrEmpty(CurrentData.PlaceOnTop)) && CurrentData.PlaceOnTop.Contains(building.Data.Id))
				{
					if (lastHoverBuilding == null || lastHoverBuilding.First != HoverBuilding.First)
					{
						var isSameCoordinate = Coordinate == building.Coordinate;
						Coordinate = building.Coordinate;
						if (!isSameCoordinate)
						{
							var monitorPoint = MonitorUtils.WorldToMonitorPoint(Coordinate, Controller.Camera.CameraComponent);
							if (monitorPoint.x >= 0)
							{
								SetCursorPos(Mathf.RoundToInt(monitorPoint.x), Mathf.RoundToInt(monitorPoint.y));
								moveCursorPosition =
									new Vector2Int(Mathf.RoundToInt(monitorPoint.x), Mathf.RoundToInt(monitorPoint.y));
								forceApplyCursorTicks = maxForceApplyCursorTicks;
							}

						}

						CalculateLocations(HoverBuilding.First.Coordinate, AngleState, HoverBuilding.First.Data,
							false, HoverBuilding.First);
						Dirty = true;
						UpdateDirtyBrush(BuildCoordinate);
						return;
					}
				}
			}
		}
		else
		{
			HoverBuilding = null;
			freeItem = null;
		}
	}

	/// <summary>
	/// Harvests by dragging. It runs only while the left button is held after the first frame, with
	/// Ctrl up, no input field selected, no building or scheme brush, and no process sequence
	/// running. It returns true whenever a resource under the cursor was attempted, even if
	/// harvesting failed.
	/// </summary>
	private bool CheckHarvest()
	{
		if (Model.UIDragged)
			return false;
		if (Controller.DragNDropController.SourceInited)
			return false;
		if (SelectingArea)
			return false;
		if ((Input.GetMouseButton(0)) && (!Input.GetMouseButtonDown(0)) && (!Input.GetKey(KeyCode.LeftControl)) &&
		    (!Input.GetKey(KeyCode.RightControl)) && (Model.InputFieldSelected == 0) && (Brush == null) && (BlueprintSchemeBrush == null) && (!processSeq) && (HoverBuilding != null))
		{
			if (HoverBuilding.First == null)
				return false;
			if (HoverBuilding.First.IsResource == false)
				return false;
			if (!Logic.IsOnMap(Coordinate))
				return false;
			if (Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0)
				return false;
			_currentDestroyingOrHarvestBuilding = HoverBuilding.First;
			if (TryToHarvestBuilding(_currentDestroyingOrHarvestBuilding))
			{
				wasHarvestInThisDrag = true;
				Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0f, true, "");
				processSeq = false;
				ResetProgressProcess();
				Dirty = true;

				HoverBuilding.Second.ForceRedraw();
				// With the multitool upgrade researched and the grid enabled, a successful
				// non-vein harvest also harvests resources of the same id in the grid pattern
				// around it on the current layer. Model.Progress is set to 2 before each extra
				// harvest.
				if ((!HoverBuilding.First.Data.Id.Contains("_VEIN")) && (Logic.IsMultitoolUpgradeResearched()) && 
					(Model.CurrentData.GridEnabled))
				{
					var zone = Helper.GridTiles[Model.CurrentData.GridType];
					foreach (var tile in zone)
					{
						Vector3Int coordinate = HoverBuilding.First.Coordinate + tile;
						if (Logic.IsOnMap(coordinate))
						{
							if (Model.CurrentData.Territories[coordinate.x, coordinate.y] != 0)
								continue;
							var building = Map.CurLayer.Buildings[coordinate.x, coordinate.y];
							if (building == null)
								continue;
							if (building.Data.Id != HoverBuilding.First.Data.Id)
								continue;
							Model.Progress = 2f;
							TryToHarvestBuilding(building);
							if (Map.CurLayer.BuildingsObjects[coordinate.x, coordinate.y] != null)
								Map.CurLayer.BuildingsObjects[coordinate.x, coordinate.y].ForceRedraw();
						}
					}
				}
			}

			return true;
		}

		return false;

	}
}
