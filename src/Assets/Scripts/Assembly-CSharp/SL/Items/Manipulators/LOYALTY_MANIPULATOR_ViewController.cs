/*
 * Shows which loyalty level a manipulator uses by swapping the CatType marker sprite, and keeps
 * its tint in step with the main sprite. Clear and association reset the marker to level 1. Each
 * Redraw then picks the level from the bound manipulator or, with none bound, from the
 * pipette-copied building, and refreshes the tooltip text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LOYALTY_MANIPULATOR_ViewController : MANIPULATOR_ViewController
{
	[SceneBind("CatType")]
	public SpriteRenderer CatType;

	public override void Clear()
	{
		base.Clear();
		CatType.sprite = Logic.GetSprite("Markers/LOYALTY_1_MARKER");
		ClearItem();
	}

	public override void AssociateWithBuilding(Building building)
	{
		base.AssociateWithBuilding(building);
		CatType.sprite = Logic.GetSprite("Markers/LOYALTY_1_MARKER");
	}

	public override void SetColor(Color c)
	{
		if (!(_sprite == null))
		{
			base.SetColor(c);
			CatType.color = _sprite.color;
		}
	}

	public override void Highlight(bool visible, Vector3Int point)
	{
		base.Highlight(visible, point);
		CatType.color = _sprite.color;
	}

	protected override void Redraw()
	{
		base.Redraw();
		ObjectTypeRedraw();
	}

	public void ObjectTypeRedraw()
	{
		if (manipulator != null)
		{
			// The marker path is built from the level; for example, Loyalty 3 gives
			// Markers/LOYALTY_3_MARKER.
			CatType.sprite = Logic.GetSprite("Markers/LOYALTY_" + manipulator.Loyalty + "_MARKER");
		}
		else
		{
			Building pipetteCopyConfig = ActiveComponent.Controller.MapController.PipetteCopyConfig;
			int loyalty = 0;
			if (pipetteCopyConfig != null)
			{
				// With no copied config the level stays 0 and the level-1 marker is used. The cast
				// expects the copied building to be a LoyaltyManipulator.
				loyalty = (pipetteCopyConfig as LoyaltyManipulator).Loyalty;
			}
			if (loyalty > 0)
			{
				CatType.sprite = Resources.Load<Sprite>("Markers/LOYALTY_" + loyalty + "_MARKER");
			}
			else
			{
				CatType.sprite = Resources.Load<Sprite>("Markers/LOYALTY_1_MARKER");
			}
		}
		if (Building != null)
		{
			ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(Building.GetTooltipName());
		}
	}
}
