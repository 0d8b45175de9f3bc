/*
 * Draws a quality splitter's body and its two output markers, both for a placed building and for
 * the placement brush preview. Init puts the two bound marker renderers into a two-item list, and
 * Redraw indexes that list by exit number. AssociateWithBuilding sets qSplitter, and that field
 * decides which branch Redraw takes. With it, markers are placed from the building's outputs and
 * angle. Without it, they come from the map controller's brush state and any pipette-copied
 * config. Colour and highlight changes are copied from the main sprite onto the markers so both
 * stay in step.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;

using TMPro;

using System.Linq;
using System;
using Newtonsoft.Json;

public class QUALITY_SPLITTER_ViewController : SPLITTER_ViewController
{
    [SceneBind("Point0")]
    protected SpriteRenderer point0;

    [SceneBind("Point1")]
    protected SpriteRenderer point1;

    /// <summary>
    /// Holds point0 at index 0 and point1 at index 1, filled in Init. Redraw indexes it by exit
    /// number, so it must have exactly two entries and curCheckExit must be 0 or 1.
    /// </summary>
    List<SpriteRenderer> points = new List<SpriteRenderer>();

    /// <summary>
    /// Set only by AssociateWithBuilding. While it is null, Redraw reads placement state from the
    /// map controller instead of a placed building.
    /// </summary>
    QualitySplitter qSplitter;
    public override void Clear()
    {
        base.Clear();
        // Dropping the reference sends the next Redraw down the brush-preview branch.
        qSplitter = null;
    }

    public override void SetColor(Color c)
    {
        if (_sprite == null)
        {
            return;
        }
        base.SetColor(c);

        // Markers take _sprite's colour after the base call rather than c, so they match whatever
        // colour the base method settled on.
        foreach(var p in points)
        {
            p.color = _sprite.color;
        }
    }
    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        // Same colour sync as SetColor, so highlighted markers tint along with the body.
        foreach (var p in points)
        {
            p.color = _sprite.color;
        }
    }

    public override void OnItemGone(ItemData item)
    {
        // Only a hidden view reacts, by dropping its lock stats. A visible view does nothing here,
        // and the base handler is not called.
        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return;
        }
    }

    public override void Refresh()
    {
        base.Refresh();
        Redraw();
    }

    public override void Init(BuildingData data, bool dummy = false)
    {
        // Calls the parameterless base Init. The data and the dummy flag are stored by hand below.
        base.Init();

        // Binding comes first so point0 and point1 are assigned before they go into the list.
        SceneBindContainer.BindObjects(this, transform);

        Dummy = dummy;

        this._data = data;

        // Clearing first keeps a repeated Init from growing the list past the two entries Redraw
        // relies on.
        points.Clear();
        points.Add(point0);
        points.Add(point1);

        Redraw();
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        // Any building that is not a QualitySplitter leaves qSplitter null.
        qSplitter = building as QualitySplitter;
        Refresh();
        // The object and its sprite are marked static only when bound to an actual building; a
        // null building leaves the flags untouched.
        if (building != null)
        {
            gameObject.isStatic = true;
            _sprite.gameObject.isStatic = true;
        }
    }

    public override void SetVisualState(bool state)
    {
        // Hiding or showing toggles every SpriteRenderer and TMP_Text below this object, markers
        // included, instead of deactivating the GameObject.
        var sRenderers = GetComponentsInChildren<SpriteRenderer>();
                
        foreach (var SR in sRenderers)
        {
            SR.enabled = state;
        }
        var tmProComps = GetComponentsInChildren<TMP_Text>();
        foreach (var tmPro in tmProComps)
        {
            tmPro.enabled = state;
        }

        NotHiddenForOptimization = state;

        if (splitter != null)
        {
            splitter.NotHiddenForOptimization = state;
        }
        // Lock stats are dropped only when hiding, and only when tr is set.
        if (!state && tr != null)
        {
            DropLockStats();
        }
    }

    public override void ForceRedraw()
    {
        base.ForceRedraw();

        if (Building!=null)
        {
            // The tooltip is rebuilt only if the building currently under the cursor is this one.
            if (ActiveComponent.Controller.MapController.HoverBuilding != null)
            {
                if (ActiveComponent.Controller.MapController.HoverBuilding.First == Building)
                {
                    ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(Building.GetTooltipName());
                }
            }
        }
    }

    protected override void Redraw()
    {
        if (sprite != null)
        {
            if (qSplitter != null)
            {
                // Placed building: the body sprite comes from its own id and angle.
                sprite.sprite = Logic.GetBuildingSpriteWithRotation(qSplitter.Data.Id, qSplitter.Angle);
                SetScale(false);
            }
            else
            {
                // Brush preview: the body sprite comes from the brush's building data and current
                // rotation. Nothing changes if either is missing.
                if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null)
                {
                    sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState);
                    SetScale(false);
                }
               
            }

            if (qSplitter != null)
            {
                // Marker position is the exit tile relative to the splitter's coordinate, stepped
                // one tile back along the rotation. Example with angle 0: output (4,2,0) minus
                // coordinate (3,2,0) gives (1,0,0), then x-1 gives (0,0,0). Angles outside 0–3
                // leave it unstepped.
                var coord = qSplitter.outputs[qSplitter.curCheckExit] - splitter.Coordinate;

                switch (qSplitter.Angle)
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

                points[qSplitter.curCheckExit].transform.localPosition = Logic.GetWorldPosition(coord);
                // The exit at curCheckExit gets the quality marker, chosen by the splitter's
                // Quality value.
                points[qSplitter.curCheckExit].sprite = Resources.Load<Sprite>("Markers/QUALITY_" + qSplitter.Quality.ToString() + "_MARKER");

                // 1 - curCheckExit picks the other exit: 0 gives 1 and 1 gives 0.
                coord = qSplitter.outputs[(1 - qSplitter.curCheckExit)] - splitter.Coordinate;

                switch (qSplitter.Angle)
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

                points[(1 - qSplitter.curCheckExit)].transform.localPosition = Logic.GetWorldPosition(coord);
                // The other exit shows a marker keyed by the rotation angle.
                points[(1 - qSplitter.curCheckExit)].sprite = Resources.Load<Sprite>("Markers/CS_" + qSplitter.Angle.ToString());

                points[0].sortingLayerName = _sprite.sortingLayerName;
                points[1].sortingLayerName = _sprite.sortingLayerName;

                // A fixed order of 9 within the body's layer keeps both markers on one level.
                points[0].sortingOrder = 9;
                points[1].sortingOrder = 9;

                // On top of the per-exit positions above, even angles shift both markers half a
                // tile up and odd angles shift them half a tile right.
                if (splitter.Angle % 2 == 0)
                {
                    points[0].transform.localPosition += new Vector3(0, 0.5f, 0);
                    points[1].transform.localPosition += new Vector3(0, 0.5f, 0);
                }
                else
                {
                    points[0].transform.localPosition += new Vector3(0.5f, 0, 0);
                    points[1].transform.localPosition += new Vector3(0.5f, 0, 0);
                }
            }
            else
            {
                // Runs only when the brush state is complete and supplies exactly one output per
                // marker, that is two.
                if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.Brush != null && ActiveComponent.Controller.MapController.Tiles != null && ActiveComponent.Controller.MapController.Outputs != null && ActiveComponent.Controller.MapController.Outputs.Length == points.Count)
                {
                    for (int i = 0; i < points.Count; i++)
                    {
                        var coord = ActiveComponent.Controller.MapController.Outputs[i];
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

                        // Brush markers are placed by world position, not by local position as in
                        // the placed-building branch.
                        points[i].transform.position = Logic.GetWorldPosition(coord);
                    }

                    // A pipette-copied config decides which exit gets the quality marker and which
                    // quality it shows. A curCheckExit of 1 moves the quality marker to index 1.
                    var building = ActiveComponent.Controller.MapController.PipetteCopyConfig;

                    bool flipped = false;
                    string quality = string.Empty;

                    if (building!=null)
                    {
                        var qs = building as QualitySplitter;
                        flipped = qs.curCheckExit == 1;
                        quality = qs.Quality.ToString();
                    }

                    int i1 = flipped ? 1 : 0;

                    // With no copied config the quality string stays empty, and the marker for
                    // quality 1 is used.
                    if (quality.Length > 0)
                    {
                        points[i1].sprite = Resources.Load<Sprite>("Markers/QUALITY_" + quality + "_MARKER");
                    }
                    else
                    {
                        points[i1].sprite = Resources.Load<Sprite>("Markers/QUALITY_1_MARKER");
                    }
                    
                    points[(1 - i1)].sprite = Resources.Load<Sprite>("Markers/CS_" + ActiveComponent.Controller.MapController.AngleState.ToString());

                    // Brush markers draw on the Brush layer at order 14 instead of on the body's
                    // layer.
                    points[0].sortingLayerName = "Brush";
                    points[1].sortingLayerName = "Brush";

                    points[0].sortingOrder = 14;
                    points[1].sortingOrder = 14;
                }
            }

        }

        // Runs on every Redraw, including when sprite is null.
        UpdateNextTransportersStatus();
    }
}
