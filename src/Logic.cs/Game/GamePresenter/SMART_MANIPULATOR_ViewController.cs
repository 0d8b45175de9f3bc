/*
 * Manipulator view that adds a CatType marker showing what object type the manipulator grabs. The
 * marker draws one sorting order above the main sprite and takes its tint. Each redraw reloads it
 * from "Markers/<type>_MARKER", and Clear and association reset it to the CAT_MARKER default.
 */
using UnityEngine;

public class SMART_MANIPULATOR_ViewController : MANIPULATOR_ViewController
{
    [SceneBind("CatType")] SpriteRenderer CatType;

    public override void Clear()
    {
        base.Clear();

        CatType.sprite = Resources.Load<Sprite>("Markers/CAT_MARKER");
        ClearItem();
    }

    public override void SetSortingOrder(int order)
    {
        if (_sprite == null)
            return;

        _sprite.sortingOrder = order;
        CatType.sortingOrder = order + 1;
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);

        CatType.sprite = Resources.Load<Sprite>("Markers/CAT_MARKER");
    }

    protected override void Redraw()
    {
        base.Redraw();

        ObjectTypeRedraw();
    }

    public override void SetColor(Color c)
    {
        if (_sprite == null)
            return;

        base.SetColor(c);
        CatType.color = _sprite.color;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        CatType.color = _sprite.color;
    }

    public void ObjectTypeRedraw()
    {
        // Without a bound manipulator, the type comes from the pipette's copied building, read as
        // a SmartManipulator.
        if (manipulator != null)
        {
            CatType.sprite = Resources.Load<Sprite>("Markers/" + manipulator.ObjectGrabType + "_MARKER");
        }
        else
        {
            // PIPETTE
            Building _building = ActiveComponent.Controller.MapController.PipetteCopyConfig;
            string _sortType = string.Empty;

            if (_building != null)
                _sortType = (_building as SmartManipulator).ObjectGrabType;

            // An empty or missing type falls back to CAT_MARKER. The tooltip is refreshed
            // afterwards when a building is bound.
            if (_sortType.Length > 0)
                CatType.sprite = Resources.Load<Sprite>("Markers/" + _sortType + "_MARKER");
            else
                CatType.sprite = Resources.Load<Sprite>("Markers/CAT_MARKER");
        }

        if (Building != null)
            ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(Building.GetTooltipName());
    }
}
