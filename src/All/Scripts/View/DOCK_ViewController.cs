/*
 * Draws a dock on the map, switches to its _EMPTY sprite variant when it empties, and animates
 * items leaving through its outputs. NextRecalc decides for each output whether to show a moving
 * item, skipping outputs that are off the map, empty cells and several building kinds. When any
 * output qualifies, RecalStartEndPos caches start and end positions. At tick start,
 * LockStartTickStats copies the dock's CanSend flags, sprites and start positions and records
 * startTime. TryMoveVisual, run from Update and LateUpdate, then moves each sending item by
 * elementVelociy and fades it in over one SimulationTimeScale. Tick forwards pocket update flags
 * to OnPocketUpdated listeners.
 */
using System.Collections.Generic;
using UnityEngine;

public class DOCK_ViewController : BuildingViewController
{
	/// <summary>
	/// One renderer per output; the first is the scene prefab itself and the rest are instances of
	/// it.
	/// </summary>
	private List<SpriteRenderer> OutItems = new List<SpriteRenderer>();
	private List<bool> showOutItemMove = new List<bool>();

	// cached
	protected List<Vector3> _itemEndPos = new List<Vector3>();

	[SceneBind("OutItem")]
	public SpriteRenderer OutItemPrefab;

	/// <summary>
	/// LockStartTickStats treats an empty list as positions not yet computed.
	/// </summary>
	public List<Vector3> _itemStartPos = new List<Vector3>();
	/// <summary>
	/// The last seen emptiness; it picks the _EMPTY variant, and Update changes the sprite only
	/// when emptiness flips.
	/// </summary>
	private bool wasEmpty;

	/// <summary>
	/// A single velocity shared by all outputs; RecalStartEndPos overwrites it per output, so the
	/// last output's value is the one used.
	/// </summary>
	private Vector3 elementVelociy = Vector3.zero;

	private Dock curDock;

	/// <summary>
	/// Set once NextRecalc finds any qualifying output; it gates LockStartTickStats and
	/// TryMoveVisual.
	/// </summary>
	public bool atLeastOneRecalc = false;

	/// <summary>
	/// A per-tick copy of the dock's CanSend; TryMoveVisual clears an entry when its animation time
	/// runs out.
	/// </summary>
	public List<bool> CanSend = new List<bool>();
	/// <summary>
	/// Holds "type_quality" per output, so the sprite is rescaled only when that changes.
	/// </summary>
	private List<string> lastItemSprite = new List<string>();

	public override void AssociateWithBuilding(Building b)
	{
		base.AssociateWithBuilding(b);
		curDock = b as Dock;

		if (curDock != null)
		{
			wasEmpty = curDock.IsEmpty();
			_sprite.sprite = Logic.GetBuildingSpriteWithRotation(curDock.Data.Id + (wasEmpty ? "_EMPTY" : string.Empty), curDock.Angle);
			if (curDock.InsideBlueprintScheme)
			{
				_markersRoot.gameObject.SetActive(false);
			}
		}

		NextRecalc();
	}

	public override void SwitchMarkers(bool visible)
	{
		base.SwitchMarkers(visible);

		// Output markers are painted badMarker when outputs or unloading is disabled.
		if (curDock != null && (curDock.OutputsDisabled || curDock.UnloadDisabled))
		{
			foreach (var marker in outputMarkers)
			{
				marker.color = badMarker;
			}
		}
	}

	public override void ForceRedrawAfterRelocation()
	{
		base.ForceRedrawAfterRelocation();
		NextRecalc();
	}

	protected override void Redraw()
	{
		if (Controller.isInited && _sprite != null)
		{
			if (this.Building != null)
			{
				string env = this.Building.Data.Id + (wasEmpty ? "_EMPTY" : string.Empty);
				
				_sprite.sprite = Logic.GetBuildingSpriteWithRotation(env, this.Building.Angle);
				_sprite.sortingOrder = 5;
				SetScale(false);
			} 
			else if (Controller.isInited && Controller.MapController.CurrentData != null)
			{
				// With no building bound, the sprite id and angle come from MapController's
				// CurrentData and AngleState.
				string env = Controller.MapController.CurrentData.Id + (wasEmpty ? "_EMPTY" : string.Empty);
				_sprite.sprite = Logic.GetBuildingSpriteWithRotation(env, Controller.MapController.AngleState);
				SetScale(false);
			}
		}
	}

	public override void SetVisualState(bool state)
	{
		base.SetVisualState(state);
		
		if (state)
		{
			NextRecalc();	
		}
	}

	private void Update()
	{
		if (!NotHiddenForOptimization)
		{
			return;
		}

		// Обновить если док опустел/заполнился
		if (curDock == null)
		{
			return;
		}

		bool empty = curDock.IsEmpty();
		if (empty != wasEmpty)
		{
			_sprite.sprite = Logic.GetBuildingSpriteWithRotation(curDock.Data.Id + (empty ? "_EMPTY" : string.Empty), curDock.Angle);
		}
		wasEmpty = empty;

		TryMoveVisual();
	}

	//Обновить информацию о пути
	public override void NextRecalc()
	{
		// The lists are cleared first so that their indices match outputs after the rebuild; the
		// early returns leave them empty.
		showOutItemMove.Clear();
		_itemEndPos.Clear();
		_itemStartPos.Clear();
		CanSend.Clear();
		lastItemSprite.Clear();

		if(OutItemPrefab == null)
		{
			return;
		}

		if(curDock == null)
		{
			return;
		}

		if(curDock.outputs == null) // не просчитаны выходы дока, выходить из функции
		{
			return;
		}
		
		// Renderers are created once, sized to the output count at the first successful call.
		if (OutItems.Count == 0)
		{
			OutItems.Add(OutItemPrefab);
			for (int i = OutItems.Count; i < curDock.outputs.Length; i++)
			{
				SpriteRenderer sr = Instantiate(OutItemPrefab);
				sr.transform.SetParent(OutItemPrefab.transform.parent);
				OutItems.Add(sr.GetComponent<SpriteRenderer>());
			}
		}

		bool singleCheck = false;
		for (int i = 0; i < curDock.outputs.Length; i++)
		{
			CanSend.Add(false);
			lastItemSprite.Add(string.Empty);

			if (!Logic.IsOnMap(curDock.outputs[i]))
			{
				showOutItemMove.Add(false);
				continue;
			}
			
			var tmp = curDock.outputs[i];
			var toBuilding = Map.MapLayers[tmp.z].Buildings[tmp.x, tmp.y];
			if (toBuilding == null)
			{
				showOutItemMove.Add(false);
				continue;
			}

			// Outputs that feed any of these building kinds get no moving item.
			if (toBuilding.IsSplitter || toBuilding.IsTunnel() || toBuilding.IsShop() || toBuilding.IsCatOrigin() || toBuilding.IsCraftingBuilding() || toBuilding.IsDock || toBuilding.IsTradePort || toBuilding.IsManipulator || toBuilding.IsML())
			{
				showOutItemMove.Add(false);
				continue;
			}

			showOutItemMove.Add(true);
			singleCheck = true;
		}

		if (singleCheck)
		{
			RecalStartEndPos();
			atLeastOneRecalc = true;
		}
	}

	private void RecalStartEndPos()
	{
		// Each output cell is shifted one step by angle (0: x-1, 1: y+1, 2: x+1, 3: y-1); for
		// example, angle 0 with output (5,3,0) uses (4,3,0). The start is its world position, and
		// the end is one unit from there toward the raw output coordinates.
		for (int i = 0; i < curDock.outputs.Length; i++)
		{
			var outputPosition = curDock.outputs[i];

			// выход
			switch (curDock.Angle)
			{
				case 0:
					outputPosition.x -= 1;
					break;

				case 1:
					outputPosition.y += 1;
					break;

				case 2:
					outputPosition.x += 1;
					break;

				case 3:
					outputPosition.y += -1;
					break;
			}

			var Pos = Logic.GetWorldPosition(outputPosition);

			Vector3 endPosition = Pos + (curDock.outputs[i] - Pos).normalized;
			// For angles 0 and 2, the start is raised by VerticalItemOffset.
			if (Building.Angle % 2 == 0) //horizontal
			{
				Pos.y += Model.VerticalItemOffset;
			}

			// Only the target of outputs[0] is tested. The end point is raised unless that target
			// is a transporter with an odd angle.
			Vector3Int testPosition = Building.outputs[0];
			if (Logic.IsOnMap(testPosition))
			{
				Building testToBulding = Map.MapLayers[testPosition.z].Buildings[testPosition.x, testPosition.y];
				
				if (testToBulding != null)
				{
					if (!testToBulding.IsTransporter || (testToBulding.Angle % 2 == 0))
					{
						endPosition.y += Model.VerticalItemOffset;
					}
				}
			}

			_itemEndPos.Add(endPosition);
			_itemStartPos.Add(Pos);

			// The velocity covers start to end in one SimulationTimeScale, flattened to z = 0.
			elementVelociy = (endPosition - Pos) / Model.SimulationTimeScale;
			elementVelociy.z = 0;

			// отображение продуктов на выходах
			OutItems[i].gameObject.SetActive(true);
			Color startColor = Color.white;
			// Alpha 0 keeps the item invisible until it is animated.
			startColor.a = 0;
			OutItems[i].color = startColor;

			OutItems[i].transform.position = Pos;
		}
	}

	public override void Tick()
	{
		if (!NotHiddenForOptimization)
		{
			return;
		}

		if (curDock != null)
		{
			if (curDock.InPocket.PocketUpdated)
			{
				// The flag is reset before the event fires, so DockWindow.Update stops redrawing
				// once Tick has run.
				curDock.InPocket.PocketUpdated = false;
				curDock.InPocket.OnPocketUpdated.Invoke();
			}

			if (curDock.OutDockPocket.PocketUpdated)
			{
				curDock.OutDockPocket.PocketUpdated = false;
				curDock.OutDockPocket.OnPocketUpdated.Invoke();
			}
		}
	}

	private float startTime;
	private bool moveOutItemToStartPos;

	public override void LockStartTickStats()
	{
		if (!atLeastOneRecalc)
		{
			return;
		}

		if (!NotHiddenForOptimization)
		{
			return;
		}
		
		if(curDock == null)
		{
			return;
		}

		if(OutItemPrefab == null)
		{
			return;
		}

		if(_itemStartPos.Count == 0) // не просчитаны выходы дока, выходить из функции
		{
			return;
		}
		
		if(curDock.CanSend.Count == 0)
		{
			return;
		}

		// startTime is shared by all outputs and anchors the elapsed time used in TryMoveVisual.
		startTime = Time.time; // засекаем время начала перемещения
		
		for (int i = 0; i < curDock.outputs.Length; i++)
		{
			CanSend[i] = curDock.CanSend[i];
			OutItems[i].gameObject.transform.position = _itemStartPos[i];
			moveOutItemToStartPos = true;
			OutItems[i].enabled = CanSend[i];

			if (CanSend[i])
			{
				// картинка
				Color startColor = Color.white;
				startColor.a = 0;
				OutItems[i].color = startColor;
				OutItems[i].sprite = Logic.GetItemSprite(curDock.SendItemKey[i], curDock.SendItemQuality[i]);

				// Rescales so the sprite's pixel rect maps to 64; a 32x32 sprite gets scale (2, 2,
				// 1).
				if (lastItemSprite[i] != curDock.SendItemKey[i] + "_" + curDock.SendItemQuality[i])
				{
					float spriteX = (int)OutItems[i].sprite.rect.width;
					float spritey = (int)OutItems[i].sprite.rect.height;
					float itemSize = 64.0f;
					OutItems[i].transform.localScale = new Vector3(itemSize / spriteX, itemSize / spritey, 1f);
					lastItemSprite[i] = curDock.SendItemKey[i] + "_" + curDock.SendItemQuality[i];
				}
				OutItems[i].gameObject.SetActive(CanSend[i]);
				OutItems[i].enabled = true;
			}
		}
	}

	private void LateUpdate() // Обновление анимации происходит в лэйт-апдейте, всегда, независимо от скорости игры и паузы/непаузы
	{
		TryMoveVisual();
	}

	private void TryMoveVisual()
	{
		if (!atLeastOneRecalc)
		{
			return;
		}

		if (curDock == null)
		{
			return;
		}

		for (int i = 0; i < curDock.outputs.Length; i++)
		{
			if (CanSend[i])
			{
				// moveOutItemToStartPos is one flag for all outputs, so only the first sending
				// output in the loop consumes it on that frame.
				if (moveOutItemToStartPos) // если вдруг есть флаг - то сначала сместим объект на старт позицию и флаг опускаем
				{
					moveOutItemToStartPos = false;
					OutItems[i].transform.position = _itemStartPos[i];
					Color startColor = Color.white;
					startColor.a = 0;
					OutItems[i].color = startColor;
				}
				else
				{
					// With SimulationTimeScale 1 and 0.25 s elapsed, the item sits at start +
					// velocity*0.25 with alpha 0.25. Once less than 0.005 remains, it stops for
					// this tick.
					float timePassed = Time.time - startTime;
					float deadLine = Model.SimulationTimeScale - timePassed;
					if (deadLine < 0.005f)
					{
						CanSend[i] = false;
						continue;
					}
					
					OutItems[i].transform.position = _itemStartPos[i] + (elementVelociy * timePassed);

					Color endColor = Color.white;
					float a = (Time.time - startTime) / Model.SimulationTimeScale;
					endColor.a = a;
					OutItems[i].color = endColor;
				}
			}
		}
	}
}
