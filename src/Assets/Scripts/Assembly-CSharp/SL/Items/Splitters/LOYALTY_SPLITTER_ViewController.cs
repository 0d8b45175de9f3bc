/*
 * Draws a loyalty splitter with two markers: the loyalty-level marker on the checked exit and a
 * direction marker on the other exit. Init binds scene objects and fills points in Point0, Point1
 * order, and association stores the LoyaltySplitter and refreshes. Redraw positions the markers
 * from the placed splitter or, for the build brush, from the map controller's outputs and
 * pipette-copied settings. The marker tint follows the main sprite through SetColor and Highlight.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LOYALTY_SPLITTER_ViewController : SPLITTER_ViewController
{
	[SceneBind("Point0")]
	protected SpriteRenderer point0;

	[SceneBind("Point1")]
	protected SpriteRenderer point1;

	private LoyaltySplitter lSplitter;

	/// <summary>
	/// Indices match exit numbers, so curCheckExit and 1 - curCheckExit address the two markers
	/// directly.
	/// </summary>
	private List<SpriteRenderer> points = new List<SpriteRenderer>();

	public override void Clear()
	{
		base.Clear();
		lSplitter = null;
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

	public override void Init(BuildingData data, bool dummy = false)
	{
		base.Init();
		SceneBindContainer.BindObjects(this, base.transform);
		Dummy = dummy;
		_data = data;
		points.Clear();
		points.Add(point0);
		points.Add(point1);
		Redraw();
	}

	public override void AssociateWithBuilding(Building building)
	{
		base.AssociateWithBuilding(building);
		lSplitter = building as LoyaltySplitter;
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

	/// <summary>
	/// The tooltip is rewritten only while the pointer hovers this very building.
	/// </summary>
	public override void ForceRedraw()
	{
		base.ForceRedraw();
		if (Building != null && ActiveComponent.Controller.MapController.HoverBuilding != null && ActiveComponent.Controller.MapController.HoverBuilding.First == Building)
		{
			ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(Building.GetTooltipName());
		}
	}

	protected override void Redraw()
	{
		if (sprite != null)
		{
			if (lSplitter != null)
			{
				sprite.sprite = Logic.GetBuildingSpriteWithRotation(lSplitter.Data.Id, lSplitter.Angle);
				SetScale(force: false);
			}
			else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null)
			{
				sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState);
				SetScale(force: false);
			}
			if (lSplitter != null)
			{
				// The output is taken relative to the splitter coordinate and shifted one tile by
				// angle (0: -x, 1: +y, 2: +x, 3: -y). For example, angle 1 with relative output
				// (0,1) gives (0,2).
				Vector3Int position = lSplitter.outputs[lSplitter.curCheckExit] - splitter.Coordinate;
				switch (lSplitter.Angle)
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
				points[lSplitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(position);
				// The marker name is built from the level; for example, Loyalty 2 loads
				// Markers/LOYALTY_2_MARKER.
				points[lSplitter.curCheckExit].sprite = Resources.Load<Sprite>("Markers/LOYALTY_" + lSplitter.Loyalty + "_MARKER");
				position = lSplitter.outputs[1 - lSplitter.curCheckExit] - splitter.Coordinate;
				switch (lSplitter.Angle)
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
				points[1 - lSplitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(position);
				points[1 - lSplitter.curCheckExit].sprite = Resources.Load<Sprite>("Markers/CS_" + lSplitter.Angle);
				points[0].sortingLayerName = _sprite.sortingLayerName;
				points[1].sortingLayerName = _sprite.sortingLayerName;
				points[0].sortingOrder = 9;
				points[1].sortingOrder = 9;
				// After placement both markers are nudged half a unit, along y for even angles (0,
				// 2) and along x for odd ones.
				if (splitter.Angle % 2 == 0)
				{
					points[0].transform.localPosition += new Vector3(0f, 0.5f, 0f);
					points[1].transform.localPosition += new Vector3(0f, 0.5f, 0f);
				}
				else
				{
					points[0].transform.localPosition += new Vector3(0.5f, 0f, 0f);
					points[1].transform.localPosition += new Vector3(0.5f, 0f, 0f);
				}
			}
			else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.Brush != null && ActiveComponent.Controller.MapController.Tiles != null && ActiveComponent.Controller.MapController.Outputs != null && ActiveComponent.Controller.MapController.Outputs.Length == points.Count)
			{
				// Runs only when the brush has exactly as many outputs as markers, which is two.
				// Each marker takes the output with the same index, shifted one tile by angle, in
				// world space.
				for (int i = 0; i < points.Count; i++)
				{
					Vector3Int outputPosition = ActiveComponent.Controller.MapController.Outputs[i];
					switch (ActiveComponent.Controller.MapController.AngleState)
					{
					case 0:
						outputPosition.x--;
						break;
					case 1:
						outputPosition.y++;
						break;
					case 2:
						outputPosition.x++;
						break;
					case 3:
						outputPosition.y--;
						break;
					}
					points[i].transform.position = Logic.GetWorldPosition(outputPosition);
				}
				// The pipette-copied splitter decides which exit shows the loyalty marker and at
				// what level; with none copied, exit 0 shows level 1.
				Building pipetteCopyConfig = ActiveComponent.Controller.MapController.PipetteCopyConfig;
				bool secondExit = false;
				string loyalty = string.Empty;
				if (pipetteCopyConfig != null)
				{
					LoyaltySplitter loyaltySplitter = pipetteCopyConfig as LoyaltySplitter;
					secondExit = loyaltySplitter.curCheckExit == 1;
					// The level is stored as text only when a splitter was copied, and the length
					// check below relies on that to pick the default marker.
					loyalty = loyaltySplitter.Loyalty.ToString();
				}
				int exitIndex = (secondExit ? 1 : 0);
				if (loyalty.Length > 0)
				{
					points[exitIndex].sprite = Resources.Load<Sprite>("Markers/LOYALTY_" + loyalty + "_MARKER");
				}
				else
				{
					points[exitIndex].sprite = Resources.Load<Sprite>("Markers/LOYALTY_1_MARKER");
				}
				points[1 - exitIndex].sprite = Resources.Load<Sprite>("Markers/CS_" + ActiveComponent.Controller.MapController.AngleState);
				points[0].sortingLayerName = "Brush";
				points[1].sortingLayerName = "Brush";
				// Brush markers use the Brush layer at order 14, above the order 9 used for placed
				// splitters.
				points[0].sortingOrder = 14;
				points[1].sortingOrder = 14;
			}
		}
		// Runs after both paths and also when no sprite is set.
		UpdateNextTransportersStatus();
	}
}
