/*
 * A manipulator view that adds a marker showing which object type the manipulator grabs, and keeps
 * the marker's colour matched to the main sprite on highlight and colour change. The marker shows
 * FOOD_MARKER on clear and association until Redraw loads it from the manipulator's ObjectGrabType
 * or, for a preview, from the pipette-copied config.
 */
using UnityEngine;
using UnityEngine.UI;

public class ITEM_CATEGORY_MANIPULATOR_ViewController : MANIPULATOR_ViewController
{
    [SceneBind("CatType")]
    private SpriteRenderer CatType;

    public override void Clear()
    {
        base.Clear();
        CatType.sprite = Resources.Load<Sprite>("Markers/FOOD_MARKER");
        ClearItem();
    }
    public override void SetColor(Color c)
    {
        // Leaves the colour unchanged when there is no main sprite.
        if (this._sprite == null)
        {
            return;
        }
        base.SetColor(c);
        CatType.color = _sprite.color;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        CatType.color = _sprite.color;
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        CatType.sprite = Resources.Load<Sprite>("Markers/FOOD_MARKER");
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
            // The path is "Markers/" + type + "_MARKER".
            CatType.sprite = Resources.Load<Sprite>("Markers/" + manipulator.ObjectGrabType + "_MARKER");
        }
        else
        {
            // With no manipulator, the preview uses the grab type of the pipette-copied config, if
            // there is one.
            Building pip = ActiveComponent.Controller.MapController.PipetteCopyConfig;
            string curGrabType = string.Empty;
            if (pip != null) curGrabType = (pip as SmartManipulator).ObjectGrabType;
            if (curGrabType.Length > 0)
                CatType.sprite = Resources.Load<Sprite>("Markers/" + curGrabType + "_MARKER");
            else CatType.sprite = Resources.Load<Sprite>("Markers/FOOD_MARKER");
        }

        if (Building != null)
        {
            ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(Building.GetTooltipName());
        }
    }

    public override void VisualUpdate(BuildingData data, int angle, bool force = false)
    {
        // VisualWidth 3 draws as MANIPULATOR; any other width draws as LONG_MANIPULATOR.
        if (data.VisualWidth == 3)
        {
            base.VisualUpdate(Logic.GetCraftableObject("MANIPULATOR"), angle, force);
        }
        else
        {
            base.VisualUpdate(Logic.GetCraftableObject("LONG_MANIPULATOR"), angle, force);
        }
    }
}
