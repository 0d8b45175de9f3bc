/*
 * A splitter view that draws two markers beside the splitter's outputs: the checked exit shows the
 * marker for the splitter's item category, and the other shows a CS_ marker keyed by rotation. For
 * a placed splitter, Redraw positions the markers relative to the splitter from its outputs and
 * curCheckExit. For the brush preview it uses the brush's outputs and rotation and any
 * pipette-copied splitter, and draws on the Brush layer. Init fills the points list so that
 * indexes 0 and 1 are Point0 and Point1. Colour, highlight and visibility changes are applied to
 * both markers as well.
 */
using System.Collections.Generic;
using UnityEngine;

using System;
using TMPro;
using UnityEngine.UI;

public class ITEM_ML_SPLITTER_ViewController : SPLITTER_ViewController
{
    /// <summary>
    /// List index equals exit index; it is filled in Init.
    /// </summary>
    private List<SpriteRenderer> points = new List<SpriteRenderer>();

    [SceneBind("Point0")]
    protected SpriteRenderer point0;
    [SceneBind("Point1")]
    protected SpriteRenderer point1;

    ItemMlSplitter splitter;
    public override void Clear()
    {
        base.Clear();
        splitter = null;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        foreach (SpriteRenderer sprite in points)
        {
            sprite.color = _sprite.color;
        }
    }

    public override void SetColor(Color c)
    {
        if (this._sprite == null)
        {
            return;
        }
        base.SetColor(c);
        foreach (SpriteRenderer sprite in points)
        {
            sprite.color = _sprite.color;
        }
    }

    public override void ForceRedraw()
    {
        base.ForceRedraw();
        // The tooltip is refreshed only when this building is the hovered one.
        if (Building != null && ActiveComponent.Controller.MapController.HoverBuilding != null && ActiveComponent.Controller.MapController.HoverBuilding.First == Building)
        {
            ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(Building.GetTooltipName());
        }
    }

    public override void OnItemGone(ItemData item)
    {
        // Lock stats are dropped only while the view is hidden.
        if(NotHiddenForOptimization == false)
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
        // Binds the scene objects, sets Dummy and _data, then fills points, so the Redraw below
        // can reach both markers.
        SceneBindContainer.BindObjects(this, transform);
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

        // Null when the building is not an ItemMlSplitter; Redraw then takes the preview path.
        splitter = building as ItemMlSplitter;

        Refresh();

        if (building != null) {
            gameObject.isStatic = true;
            _sprite.gameObject.isStatic = true;
        }
    }

    public override void SetVisualState(bool state)
    {
        // Shows or hides every child sprite and TMP text, the markers included.
        foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>())
        {
            sr.enabled = state;
        }
        foreach (TMP_Text t in GetComponentsInChildren<TMP_Text>())
        {
            t.enabled = state;
        }

        NotHiddenForOptimization = state;
        // The splitter model gets the same visibility flag.
        if(splitter!=null)
           splitter.NotHiddenForOptimization = state;

        if (state == false)
        {
            // On hiding, lock stats are dropped only when tr is set.
            if(tr != null) DropLockStats();
        }
    }

    protected override void Redraw()
    {
        // Nothing is drawn when sprite is unset, but the transporter status update at the end
        // still runs.
        if (sprite != null)
        {
            if (splitter != null)
            {
                sprite.sprite = Logic.GetBuildingSpriteWithRotation(splitter.Data.Id, splitter.Angle);
                SetScale();
            }
            else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null)
            {
                sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState);
                SetScale();
            }

            if (splitter != null)
            {

                // The output cell's offset from the splitter, stepped one cell back against the
                // facing; at angle 0 an output at +(1,0) becomes (0,0).
                Vector3Int coord = splitter.outputs[splitter.curCheckExit] - splitter.Coordinate;

                switch (splitter.Angle)
                {
                    case 0:
                        coord.x -= 1;
                        break;
                    case 1:
                        coord.y += 1;
                        break;
                    case 2:
                        coord.x += 1;
                        break;
                    case 3:
                        coord.y -= 1;
                        break;
                }

                // The marker with the same index as the checked exit goes there; 1 - curCheckExit
                // below selects the other marker and exit.
                points[splitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(coord);

                points[splitter.curCheckExit].sprite = Logic.GetSprite("Markers/" + splitter.ItemCategory + "_MARKER");

                coord = splitter.outputs[1 - splitter.curCheckExit] - splitter.Coordinate;

                switch (splitter.Angle)
                {
                    case 0:
                        coord.x -= 1;
                        break;
                    case 1:
                        coord.y += 1;
                        break;
                    case 2:
                        coord.x += 1;
                        break;
                    case 3:
                        coord.y -= 1;
                        break;
                }

                points[1 - splitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(coord);

                // The other exit shows the rotation marker, for example CS_2 at angle 2.
                points[1 - splitter.curCheckExit].sprite = Logic.GetSprite("Markers/CS_" + splitter.Angle);


                // Both markers share the main sprite's sorting layer, at order 9.
                points[0].sortingLayerName = _sprite.sortingLayerName;
                points[1].sortingLayerName = _sprite.sortingLayerName;

                points[0].sortingOrder = 9;
                points[1].sortingOrder = 9;

                // Even angles shift both markers up half a cell, and odd angles shift them right
                // half a cell.
                if (splitter.Angle % 2 == 0)
                {
                    points[0].transform.localPosition += new Vector3(0, 0.5f);
                    points[1].transform.localPosition += new Vector3(0, 0.5f);
                }
                else
                {
                    points[0].transform.localPosition += new Vector3(0.5f, 0);
                    points[1].transform.localPosition += new Vector3(0.5f, 0);
                }
            }
            else if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.Brush!=null && ActiveComponent.Controller.MapController.Tiles != null && ActiveComponent.Controller.MapController.Outputs != null  && ActiveComponent.Controller.MapController.Outputs.Length == points.Count)
            {
                // The preview runs only when the brush has exactly as many outputs as there are
                // markers; positions are set in world space.
                for (int i = 0; i < points.Count; i++)
                {
                    Vector3Int coord = ActiveComponent.Controller.MapController.Outputs[i];

                    switch (ActiveComponent.Controller.MapController.AngleState)
                    {
                        case 0:
                            coord.x -= 1;
                            break;
                        case 1:
                            coord.y += 1;
                            break;
                        case 2:
                            coord.x += 1;
                            break;
                        case 3:
                            coord.y -= 1;
                            break;
                    }

                    points[i].transform.position = Logic.GetWorldPosition(coord);
                }
                Building pip = ActiveComponent.Controller.MapController.PipetteCopyConfig;
                bool flag = false;
                string curCat = string.Empty;
                if (pip != null)
                {
                    // Mirrors the copied splitter's checked exit and category; the marker at
                    // hideIndex gets the category marker.
                    ItemMlSplitter copySpliter = pip as ItemMlSplitter;
                    flag = copySpliter.curCheckExit == 1;
                    curCat = copySpliter.ItemCategory;
                }

                int hideIndex = flag ? 1 : 0;
                if (curCat.Length > 0)
                {
                    points[hideIndex].sprite = Logic.GetSprite("Markers/" + curCat + "_MARKER");
                }
                else
                {
                    // With no copied category, the food marker is shown.
                    points[hideIndex].sprite = Logic.GetSprite("Markers/FOOD_MARKER");
                }
                points[1 - hideIndex].sprite = Logic.GetSprite("Markers/CS_" + ActiveComponent.Controller.MapController.AngleState);

                // Preview markers go on the Brush layer at order 14.
                points[0].sortingLayerName = "Brush";
                points[1].sortingLayerName = "Brush";
                points[0].sortingOrder = 14;
                points[1].sortingOrder = 14;
            }
        }

        // Runs on every Redraw, including when nothing was drawn.
        UpdateNextTransportersStatus();
    }
}
