/*
 * Draws an item splitter and three marker sprites: the chosen item on the checked exit, the item
 * category one tile further along that exit, and a direction marker on the other exit. Init binds
 * scene objects and fills the points list in Point0, Point1, Point2 order, which Redraw indexes
 * directly. Redraw runs from Init, Refresh and ForceRedraw. It places markers from the placed
 * splitter's outputs or, while this object is the build brush, from the map controller's outputs
 * and pipette-copied settings. The marker tint follows the main sprite through SetColor and
 * Highlight.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ITEM_SPLITTER_ViewController : SPLITTER_ViewController
{
	[SceneBind("Point0")]
	protected SpriteRenderer point0;

	[SceneBind("Point1")]
	protected SpriteRenderer point1;

	[SceneBind("Point2")]
	protected SpriteRenderer point2;

	private ItemSplitter itemSplitter;

	/// <summary>
	/// Filled by Init; Redraw does nothing until it holds three entries, and index 2 is the
	/// category marker.
	/// </summary>
	private List<SpriteRenderer> points = new List<SpriteRenderer>();

	public override void Clear()
	{
		base.Clear();
		itemSplitter = null;
	}

	public override void Highlight(bool visible, Vector3Int point)
	{
		base.Highlight(visible, point);
		foreach (SpriteRenderer marker in points)
		{
			marker.color = _sprite.color;
		}
	}

	public override void SetColor(Color c)
	{
		if (!(_sprite == null))
		{
			base.SetColor(c);
			foreach (SpriteRenderer point in points)
			{
				point.color = _sprite.color;
			}
		}
	}

	/// <summary>
	/// Lock stats are dropped here only while the view is hidden for optimisation.
	/// </summary>
	public override void OnItemGone(ItemData item)
	{
		if (!NotHiddenForOptimization)
		{
			DropLockStats();
		}
	}

	public override void Refresh()
	{
		base.Refresh();
		Redraw();
	}

	/// <summary>
	/// Binding must come before filling the list, because the list copies the renderer references
	/// held in the bound fields.
	/// </summary>
	public override void Init(BuildingData data, bool dummy = false)
	{
		base.Init();
		SceneBindContainer.BindObjects(this, base.transform);
		Dummy = dummy;
		_data = data;
		points.Clear();
		points.Add(point0);
		points.Add(point1);
		points.Add(point2);
		Redraw();
	}

	/// <summary>
	/// Once a real building is attached, the root and sprite objects are marked static.
	/// </summary>
	public override void AssociateWithBuilding(Building building)
	{
		base.AssociateWithBuilding(building);
		itemSplitter = building as ItemSplitter;
		Refresh();
		if (building != null)
		{
			base.gameObject.isStatic = true;
			_sprite.gameObject.isStatic = true;
		}
	}

	/// <summary>
	/// Toggles every child sprite and text renderer, mirrors the flag onto the splitter model, and
	/// drops lock stats when hiding.
	/// </summary>
	public override void SetVisualState(bool state)
	{
		SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();
		for (int i = 0; i < renderers.Length; i++)
		{
			renderers[i].enabled = state;
		}
		TMP_Text[] texts = GetComponentsInChildren<TMP_Text>();
		for (int j = 0; j < texts.Length; j++)
		{
			texts[j].enabled = state;
		}
		NotHiddenForOptimization = state;
		if (splitter != null)
		{
			splitter.NotHiddenForOptimization = state;
		}
		if (!state && tr != null)
		{
			DropLockStats();
		}
	}

	public override void ForceRedraw()
	{
		base.ForceRedraw();
		Redraw();
		if (Building != null && ActiveComponent.Controller.MapController.HoverBuilding != null && ActiveComponent.Controller.MapController.HoverBuilding.First == Building)
		{
			ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(Building.GetTooltipName());
		}
	}

	protected override void Redraw()
	{
		if (ActiveComponent.Model == null)
		{
			return;
		}
		Data currentData = ActiveComponent.Model.CurrentData;
		if (currentData == null)
		{
			return;
		}
		bool destroyingScene = ActiveComponent.Model.DestroyingScene;
		// Also returns if Redraw runs before Init has filled all three markers.
		if (destroyingScene || points.Count < 3)
		{
			return;
		}
		if (sprite != null)
		{
			if (itemSplitter != null)
			{
				sprite.sprite = Logic.GetBuildingSpriteWithRotation(itemSplitter.Data.Id, itemSplitter.Angle);
				SetScale(force: false);
			}
			else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null)
			{
				sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState);
				SetScale(force: false);
			}
			if (itemSplitter != null)
			{
				Vector3Int offset = Vector3Int.zero;
				// Marker placement is skipped when the checked exit has no output or is above 1,
				// since the other exit is addressed as 1 - curCheckExit.
				if (itemSplitter.outputs.Length <= itemSplitter.curCheckExit)
				{
					return;
				}
				if (1 - itemSplitter.curCheckExit < 0)
				{
					return;
				}
				// The output is taken relative to the splitter's coordinate, then shifted one tile
				// by angle (0: -x, 1: +y, 2: +x, 3: -y). The offset repeats that step, so the
				// category marker lands one more tile along. For example, angle 0 with output
				// (3,1) at coordinate (2,1) gives relative (1,0), then (0,0), and the category
				// marker at (-1,0).
				Vector3Int position = itemSplitter.outputs[itemSplitter.curCheckExit] - itemSplitter.Coordinate;
				switch (itemSplitter.Angle)
				{
				case 0:
					position.x--;
					offset.x--;
					break;
				case 1:
					position.y++;
					offset.y++;
					break;
				case 2:
					position.x++;
					offset.x++;
					break;
				case 3:
					position.y--;
					offset.y--;
					break;
				}
				// Local positions here get half a unit added on each axis, whereas the brush
				// branch sets world positions without it.
				points[itemSplitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(position) + Vector3.one / 2f;
				points[2].transform.localPosition = Logic.GetWorldPosition(position + offset) + Vector3.one / 2f;
				// The other exit gets the same per-angle shift but no extra offset.
				position = itemSplitter.outputs[1 - itemSplitter.curCheckExit] - itemSplitter.Coordinate;
				switch (itemSplitter.Angle)
				{
				case 0:
					position.x--;
					break;
				case 1:
					position.y++;
					break;
				case 2:
					position.x++;
					break;
				case 3:
					position.y--;
					break;
				}
				points[1 - itemSplitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(position) + Vector3.one / 2f;
				points[1 - itemSplitter.curCheckExit].sprite = Logic.GetMarker("CS_" + itemSplitter.Angle);
				points[0].sortingLayerName = _sprite.sortingLayerName;
				points[1].sortingLayerName = _sprite.sortingLayerName;
				// Placed splitters draw markers on the building's own sorting layer at order 9;
				// the brush path uses the Brush layer at order 14.
				points[0].sortingOrder = 9;
				points[1].sortingOrder = 9;
				points[2].sortingLayerName = _sprite.sortingLayerName;
				points[2].sortingOrder = 9;
				// Marker sprites are resolved by name: the final item on the checked exit and the
				// category on the extra tile.
				points[itemSplitter.curCheckExit].sprite = Logic.GetMarker(itemSplitter.FinalItem + "_MARKER");
				points[1 - itemSplitter.curCheckExit].sprite = Logic.GetMarker("CS_" + itemSplitter.Angle);
				points[2].sprite = Logic.GetSprite("Markers/" + itemSplitter.ItemCategory + "_MARKER");
			}
			else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.Brush != null && base.gameObject == ActiveComponent.Controller.MapController.Brush.gameObject && ActiveComponent.Controller.MapController.Tiles != null && ActiveComponent.Controller.MapController.Outputs != null && ActiveComponent.Controller.MapController.Outputs.Length != 0)
			{
				// This brush path is taken only when this object is the map's brush. The exit,
				// category and item come from the pipette-copied splitter when there is one;
				// otherwise exit 0 is used with the default materials and metal markers.
				Building pipetteCopyConfig = ActiveComponent.Controller.MapController.PipetteCopyConfig;
				bool secondExit = false;
				string itemCategory = string.Empty;
				string finalItem = string.Empty;
				if (pipetteCopyConfig != null)
				{
					ItemSplitter copiedSplitter = pipetteCopyConfig as ItemSplitter;
					// The cast expects the copied building to be an ItemSplitter.
					secondExit = copiedSplitter.curCheckExit == 1;
					itemCategory = copiedSplitter.ItemCategory;
					finalItem = copiedSplitter.FinalItem;
				}
				int exitIndex = (secondExit ? 1 : 0);
				Vector3Int offset = Vector3Int.zero;
				if (ActiveComponent.Controller.MapController.Outputs.Length <= exitIndex)
				{
					return;
				}
				if (1 - exitIndex < 0)
				{
					return;
				}
				// Brush outputs are used as given rather than relative to a coordinate, and
				// markers are placed by world position.
				Vector3Int position = ActiveComponent.Controller.MapController.Outputs[exitIndex];
				switch (ActiveComponent.Controller.MapController.AngleState)
				{
				case 0:
					position.x--;
					offset.x--;
					break;
				case 1:
					position.y++;
					offset.y++;
					break;
				case 2:
					position.x++;
					offset.x++;
					break;
				case 3:
					position.y--;
					offset.y--;
					break;
				}
				points[exitIndex].transform.position = Logic.GetWorldPosition(position);
				points[2].transform.position = Logic.GetWorldPosition(position + offset);
				// With a single brush output the direction marker keeps its previous position and
				// sprite.
				if (ActiveComponent.Controller.MapController.Outputs.Length <= 1 - exitIndex)
				{
					return;
				}
				position = ActiveComponent.Controller.MapController.Outputs[1 - exitIndex];
				switch (ActiveComponent.Controller.MapController.AngleState)
				{
				case 0:
					position.x--;
					break;
				case 1:
					position.y++;
					break;
				case 2:
					position.x++;
					break;
				case 3:
					position.y--;
					break;
				}
				points[1 - exitIndex].transform.position = Logic.GetWorldPosition(position);
				// The category is filled only when a splitter was copied, so this check chooses
				// between copied and default markers.
				if (itemCategory.Length > 0)
				{
					points[2].sprite = Logic.GetMarker(itemCategory + "_MARKER");
					points[exitIndex].sprite = Logic.GetMarker(finalItem + "_MARKER");
				}
				else
				{
					points[2].sprite = Logic.GetMarker("MATERIALS_MARKER");
					points[exitIndex].sprite = Logic.GetMarker("METAL_MARKER");
				}
				points[1 - exitIndex].sprite = Logic.GetMarker("CS_" + ActiveComponent.Controller.MapController.AngleState);
				points[0].sortingLayerName = "Brush";
				points[1].sortingLayerName = "Brush";
				points[2].sortingLayerName = "Brush";
				points[0].sortingOrder = 14;
				points[1].sortingOrder = 14;
				points[2].sortingOrder = 14;
			}
		}
		// Runs after every completed pass, but each early return above skips it.
		UpdateNextTransportersStatus();
	}
}
