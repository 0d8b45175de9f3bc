/*
 * Draws a cat splitter and two marker sprites at its output exits: the exit at curCheckExit shows
 * a marker for the splitter's cat type, the other a direction marker chosen by angle. With a
 * CatSplitter model the markers are placed relative to the building. Without one, while a brush is
 * active, they follow the map controller's Outputs and angle as a placement preview, taking the
 * cat type from the pipette copy when set. Init must run first, since it binds the scene objects
 * and fills the points list that Redraw, SetColor and Highlight index.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class CAT_SPLITTER_ViewController : SPLITTER_ViewController
{
    /// <summary>
    /// Holds point0 then point1, so a list index equals an exit index such as curCheckExit.
    /// </summary>
    private List<SpriteRenderer> points = new List<SpriteRenderer>();

    [SceneBindAttribute("Point0")]
    protected SpriteRenderer point0;

    [SceneBindAttribute("Point1")]
    protected SpriteRenderer point1;

    /// <summary>
    /// Null for preview views and after Clear; Redraw uses it to choose between the placed and
    /// preview layout.
    /// </summary>
    private CatSplitter splitter;

    public override void Clear()
    {
        base.Clear();
        this.splitter = null;
    }

    /// <summary>
    /// Only a hidden view reacts, by dropping its lock stats; a visible one does nothing here.
    /// </summary>
    public override void OnItemGone(ItemData item)
    {
        if (!this.NotHiddenForOptimization)
        {
            base.DropLockStats();
            return;
        }
    }

    public override void Refresh()
    {
        // Redraw follows the base refresh so markers match the current curCheckExit and angle.
        base.Refresh();
        this.Redraw();
    }

    public override void SetColor(Color c)
    {
        if (this._sprite == null)
        {
            return;
        }
        base.SetColor(c);
        // SetColor and Highlight both copy the sprite's colour to the markers after the base
        // applies it, so tinting covers the whole building.
        foreach (SpriteRenderer point in this.points)
        {
            point.color = this._sprite.color;
        }
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        foreach (SpriteRenderer point1 in this.points)
        {
            point1.color = this._sprite.color;
        }
    }

    /// <summary>
    /// base.Init runs with its default arguments; the dummy flag and data are then stored here.
    /// </summary>
    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init();

        SceneBindContainer.BindObjects(this, base.transform);

        Dummy = dummy;
        _data = data;
        this.points.Clear();
        this.points.Add(this.point0);
        this.points.Add(this.point1);
        this.Redraw();
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        this.splitter = building as CatSplitter;
        this.Refresh();

        // Placed buildings are marked static; preview views are not.
        if (building != null)
        {
            this.gameObject.isStatic = true;
            this._sprite.gameObject.isStatic = true;
        }
    }

    public override void SetVisualState(bool state)
    {
        // Hiding toggles every child SpriteRenderer and TMP_Text, markers included, and passes the
        // flag on to the splitter model.
        foreach (SpriteRenderer componentsInChild in base.GetComponentsInChildren<SpriteRenderer>())
        {
            componentsInChild.enabled = state;
        }
        foreach (TMP_Text text in base.GetComponentsInChildren<TMP_Text>())
        {
            text.enabled = state;
        }
        this.NotHiddenForOptimization = state;
        if (this.splitter != null)
        {
            this.splitter.NotHiddenForOptimization = state;
        }
        if (!state && this.tr != null)
        {
            base.DropLockStats();
        }
    }

    public override void ForceRedraw()
    {
        base.ForceRedraw();
        if (this.Building != null)
        {
            // The tooltip is redrawn only when this building is the map controller's hovered
            // building, so its shown name stays current.
            if (ActiveComponent.Controller.MapController.HoverBuilding != null && ActiveComponent.Controller.MapController.HoverBuilding.First == this.Building)
            {
                ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(this.Building.GetTooltipName());
            }
        }
    }

    protected override void Redraw()
    {
        if (this.sprite != null)
        {
            if (this.splitter != null)
            {
                this.sprite.sprite = Logic.GetBuildingSpriteWithRotation(this.splitter.Data.Id, this.splitter.Angle, null);
                base.SetScale(false);
            }
            else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null)
            {
                this.sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState, null);
                base.SetScale(false);
            }
            if (this.splitter != null)
            {
                // Exit position relative to the building, shifted one unit along the axis given by
                // Angle, e.g. Angle 1 adds 1 to y; the same shift repeats for the other exit.
                Vector3Int outputExitRelative = this.splitter.outputs[this.splitter.curCheckExit] - this.splitter.Coordinate;
                switch (this.splitter.Angle)
                {
                    case 0:
                        outputExitRelative.x -= 1;
                        break;
                    case 1:
                        outputExitRelative.y += 1;
                        break;
                    case 2:
                        outputExitRelative.x += 1;
                        break;
                    case 3:
                        outputExitRelative.y -= 1;
                        break;
                }
                this.points[this.splitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(outputExitRelative);
                // With curCheckExit 1, points[1] gets the cat-type marker and points[0] the
                // direction marker, e.g. CS_2 at Angle 2.
                this.points[this.splitter.curCheckExit].sprite = Resources.Load<Sprite>("Markers/" + this.splitter.CatType + "_MARKER");

                outputExitRelative = this.splitter.outputs[1 - this.splitter.curCheckExit] - this.splitter.Coordinate;
                switch (this.splitter.Angle)
                {
                    case 0:
                        outputExitRelative.x -= 1;
                        break;
                    case 1:
                        outputExitRelative.y += 1;
                        break;
                    case 2:
                        outputExitRelative.x += 1;
                        break;
                    case 3:
                        outputExitRelative.y -= 1;
                        break;
                }
                this.points[1 - this.splitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(outputExitRelative);
                this.points[1 - this.splitter.curCheckExit].sprite = Resources.Load<Sprite>("Markers/CS_" + this.splitter.Angle.ToString());

                // Placed markers share the building's sorting layer at order 9 so they draw within
                // it.
                this.points[0].sortingLayerName = _sprite.sortingLayerName;
                this.points[1].sortingLayerName = _sprite.sortingLayerName;

                this.points[0].sortingOrder = 9;
                this.points[1].sortingOrder = 9;
                // Both markers get half a unit of extra offset, in y for even angles and in x for
                // odd ones.
                if (this.splitter.Angle % 2 == 0)
                {
                    this.points[0].transform.localPosition += new Vector3(0f, 0.5f, 0f);
                    this.points[1].transform.localPosition += new Vector3(0f, 0.5f, 0f);
                }
                else
                {
                    this.points[0].transform.localPosition += new Vector3(0.5f, 0f, 0f);
                    this.points[1].transform.localPosition += new Vector3(0.5f, 0f, 0f);
                }
            }
            else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.Brush != null && ActiveComponent.Controller.MapController.Tiles != null && ActiveComponent.Controller.MapController.Outputs != null && ActiveComponent.Controller.MapController.Outputs.Length == this.points.Count)
            {
                // Reached only with a brush, tiles and exactly two Outputs, one per marker;
                // positions here are set in world space, not local.
                for (int i = 0; i < this.points.Count; i++)
                {
                    Vector3Int outputExitRelative = ActiveComponent.Controller.MapController.Outputs[i];
                    switch (ActiveComponent.Controller.MapController.AngleState)
                    {
                        case 0:
                            outputExitRelative.x -= 1;
                            break;
                        case 1:
                            outputExitRelative.y += 1;
                            break;
                        case 2:
                            outputExitRelative.x += 1;
                            break;
                        case 3:
                            outputExitRelative.y -= 1;
                            break;
                    }
                    this.points[i].transform.position = Logic.GetWorldPosition(outputExitRelative);
                }

                // A pipette copy decides which marker shows the cat type and which type it is:
                // curCheckExit 1 puts it on points[1]; with no copy, points[0] gets the generic
                // cat marker.
                Building building = ActiveComponent.Controller.MapController.PipetteCopyConfig;
                bool secondCatType = false;
                string catTypePipette = string.Empty;

                if (building != null)
                {
                    CatSplitter cm = building as CatSplitter;
                    secondCatType = cm.curCheckExit == 1;
                    catTypePipette = cm.CatType;
                }

                int indexCat = secondCatType ? 1 : 0;

                if(catTypePipette.Length > 0)
                {
                    this.points[indexCat].sprite = Resources.Load<Sprite>("Markers/" + catTypePipette + "_MARKER");
                }
                else
                {
                    this.points[indexCat].sprite = Resources.Load<Sprite>("Markers/CAT_MARKER");
                }
                this.points[1-indexCat].sprite = Resources.Load<Sprite>("Markers/CS_" + ActiveComponent.Controller.MapController.AngleState.ToString());
                // Preview markers move to the Brush layer at order 14, above the order 9 used for
                // placed markers.
                this.points[0].sortingLayerName = "Brush";
                this.points[1].sortingLayerName = "Brush";

                this.points[0].sortingOrder = 14;
                this.points[1].sortingOrder = 14;
            }
        }
        // Runs on every Redraw, even when there is no sprite.
        base.UpdateNextTransportersStatus();
    }
}
