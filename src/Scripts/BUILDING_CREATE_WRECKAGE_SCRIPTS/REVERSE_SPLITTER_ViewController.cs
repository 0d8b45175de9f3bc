/*
 * Draws a reverse splitter and its two output markers, both for a placed building and for the
 * placement brush. The body sprite switches to an _I variant when the check exit is flipped. That
 * flip is read from the building, or in brush mode from a pipette-copied config.
 * ResetInputsAndOutputs turns the two output tiles into short item paths. SwitchMarkers rotates
 * each output marker using those paths, or the brush rotation in brush mode. It then colours the
 * marker by whether the tile in front can take items.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;

using TMPro;

using System.Linq;
using System;

using Newtonsoft.Json;
public class REVERSE_SPLITTER_ViewController : SPLITTER_ViewController
{
    /// <summary>
    /// Set in AssociateWithBuilding after the base call. It stays null for the brush or any other
    /// building type, which sends Redraw, SwitchMarkers and ResetInputsAndOutputs down their brush
    /// branches.
    /// </summary>
    ReverseSplitter reverseSplitter;

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        reverseSplitter = building as ReverseSplitter;
    }
    protected override void Redraw()
    {
        if (sprite != null)
        {
            if (_sprite != null)
            {
                if (reverseSplitter != null)
                {
                    // curCheckExit 0 uses the plain sprite; any other value uses the _I variant.
                    if (reverseSplitter.curCheckExit == 0)
                    {
                        _sprite.sprite = Logic.GetBuildingSpriteWithRotation(reverseSplitter.Data.Id, reverseSplitter.Angle, reverseSplitter);
                    }
                    else
                    {
                        _sprite.sprite = Logic.GetBuildingSpriteWithRotation(reverseSplitter.Data.Id + "_I", reverseSplitter.Angle, reverseSplitter);
                    }
                    
                    SetScale(false);
                }
                else
                {
                    // Brush branch: redraws only after the controller is initialised, and only
                    // when this view is the map controller's current brush object.
                    if (ActiveComponent.Controller.isInited)
                    {
                        if (ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null && ActiveComponent.Controller.MapController.Brush != null && ActiveComponent.Controller.MapController.Brush.gameObject == gameObject)
                        {
                            // A pipette-copied config with curCheckExit 1 selects the _I variant.
                            var building = ActiveComponent.Controller.MapController.PipetteCopyConfig;

                            bool flipped = false;

                            if (building != null)
                            {
                                flipped = (building as ReverseSplitter).curCheckExit == 1;
                            }

                            if (!flipped)
                            {
                                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState);
                            }
                            else
                            {
                                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id + "_I", ActiveComponent.Controller.MapController.AngleState);
                            }
                            SetScale(false);
                        }
                    }
                }
            }

        }

        UpdateNextTransportersStatus();
        UpdateMarkersFlip();
    }

    public override void SwitchMarkers(bool visible)
    {
        if (_markersRoot != null)
        {
            // Returns early when either marker collection is missing or empty, which also skips
            // the LockIndicator update at the end.
            if (_markers == null)
                return;

            if (outputMarkers.Count == 0)
                return;

            // Color.green serves as the 'not loaded' value here. The first call that gets this far
            // replaces all four marker colours from UI settings.
            if (goodMarker == Color.green)
            {
                goodMarker = Logic.GetUIColorAsNormalizaedFloat("GOOD_MARKER_COLOR");
                wrongMarker = Logic.GetUIColorAsNormalizaedFloat("WRONG_MARKER_COLOR");
                badMarker = Logic.GetUIColorAsNormalizaedFloat("BAD_MARKER_COLOR");
                goodOutMarker = Logic.GetUIColorAsNormalizaedFloat("OUTPUT_MARKER");
            }

            _markersRoot.gameObject.SetActive(visible);

            foreach (var r in _markers)
            {
                r.enabled = visible;
            }
            if (InteractableHelp != null)
            {
                InteractableHelp.enabled = visible;
            }

            if (RHelp != null)
            {
                RHelp.enabled = visible;
            }

            // Exactly two outputs are handled; outputMarkers, outputMarkerCoordinates and the item
            // path lists are indexed by 0 and 1.
            int count = 2;

            for (int i = 0; i < count; i++)
            {
                int angle = 0;
                Vector3 outDirection = new Vector3();
                int curCheck = 0;

                if (reverseSplitter != null)
                {
                    // With no item paths built yet the method returns, leaving the LockIndicator
                    // untouched.
                    if (_itemEndPos.Count == 0)
                        return;

                    curCheck = reverseSplitter.curCheckExit;

                    // Placed building: the direction is this output's item path from start to end.
                    // Given how ResetInputsAndOutputs builds the paths, output 0 points along the
                    // rotation and output 1 points the opposite way.
                    outDirection = _itemEndPos[i] - _itemStartPos[i];
                }
                else if(ActiveComponent.Controller.MapController != null)
                {
                    // Brush: rotation 0 means right, 1 down, 2 left and 3 up.
                    switch (ActiveComponent.Controller.MapController.AngleState)
                    {
                        case 0:
                            outDirection = Vector3.right;
                            break;
                        case 1:
                            outDirection = Vector3.down;
                            break;
                        case 2:
                            outDirection = Vector3.left;
                            break;
                        case 3:
                            outDirection = Vector3.up;
                            break;
                    }

                    var building = ActiveComponent.Controller.MapController.PipetteCopyConfig;

                    bool flipped = false;

                    if (building != null)
                    {
                        flipped = (building as ReverseSplitter).curCheckExit == 1;
                    }

                    curCheck = flipped ? 1 : 0;

                    // Traced: curCheck 0 keeps output 0 and reverses output 1. curCheck 1 reverses
                    // output 0 twice and output 1 once. In both cases output 0 follows the
                    // rotation and output 1 opposes it.
                    if (count == 2)
                    {
                        if (i != curCheck)
                        {
                            outDirection *= -1;
                        }

                        if (curCheck == 1)
                        {
                            outDirection *= -1;
                        }
                    }
                }

                // Maps the direction back to a rotation index with a 0.01 dead zone. x is checked
                // before y, and a zero vector leaves 0. Example: (-1,0,0) gives 2, rotating the
                // marker by -180 degrees.
                if (outDirection.x < -0.01f)
                {
                    angle = 2;
                }
                else if (outDirection.x > 0.01f)
                {
                    angle = 0;
                }
                else if (outDirection.y > 0.01f)
                {
                    angle = 3;
                }
                else if (outDirection.y < -0.01f)
                {
                    angle = 1;
                }

                outputMarkers[i].transform.eulerAngles = new Vector3(0, 0, -90 * angle);
                var coord = outputMarkerCoordinates[i];
                // Checks the marker's tile on the current depth layer.
                coord.z = ActiveComponent.Model.CurrentData.CurDepth;

                if (!Logic.IsOnMap(coord))
                {
                    outputMarkers[i].color = wrongMarker;
                }
                else
                {
                    var b = Map.CurLayer.Buildings[coord.x, coord.y];

                    if (b == null)
                    {
                        // Empty tile: the marker is wrong if the tile's biome appears in the
                        // semicolon-separated impassable list, otherwise it gets the output
                        // colour.
                        var biom = ActiveComponent.Model.CurrentData.Bioms[coord.z][coord.x, coord.y];

                        if (ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(biom + ";"))
                        {
                            outputMarkers[i].color = wrongMarker;
                        }
                        else
                        {
                            outputMarkers[i].color = goodOutMarker;
                        }
                    }
                    else
                    {
                        // Occupied tile: the flagged building kinds, and any building without a
                        // PocketRef, count as wrong.
                        if (b.IsManipulator || b.IsDataStorage || b.IsML() || b.IsLab || b.IsResource || b.PocketRef == null)
                        {
                            outputMarkers[i].color = wrongMarker;
                        }
                        else
                        {
                            outputMarkers[i].color = goodOutMarker;
                        }
                    }
                }
            }
        }

        // Reached only when the loop completes or _markersRoot is null.
        if (LockIndicator != null)
        {
            LockIndicator.enabled = visible;
            LockIndicator.gameObject.SetActive(visible);
        }
    }

    public override void ForceRedraw()
    {
        base.ForceRedraw();

        // Rebuilds the item paths after the base redraw so markers and items follow the current
        // outputs.
        ResetInputsAndOutputs();
    }

    public void UpdateMarkersFlip()
    {
    }

    protected override void ResetInputsAndOutputs()
    {
        int points = 0;

        dir = Vector3.zero;
        dirZero = true;
        elementVelocity = Vector3.zero;

        // Fresh lists are made on each call. If the output checks below return, the lists stay
        // empty.
        _itemEndPos = new List<Vector3>();
        _itemStartPos = new List<Vector3>();
        _distance = new List<float>();

        fadeItem = null;

        int angle = 0;
        Vector3Int[] outs = null;
        if (reverseSplitter != null)
        {
            var curChecker = reverseSplitter.curCheckExit;

            angle = reverseSplitter.Angle;
            outs = reverseSplitter.outputs;
        }
        else
        {
            var building = ActiveComponent.Controller.MapController.PipetteCopyConfig;

            bool flipped = false;

            if (building != null)
            {
                flipped = (building as ReverseSplitter).curCheckExit == 1;
            }
            angle = ActiveComponent.Controller.MapController.AngleState;
            outs = ActiveComponent.Controller.MapController.Outputs;
        }

        // No outputs, or fewer than two, leave the path lists empty, so SwitchMarkers returns
        // early for a placed building.
        if (outs == null)
        {
            return;
        }

        if (outs.Length < 2)
        {
            return;
        }

        // Neighbour transporter status is updated only once the outputs are known to exist.
        UpdateNextTransportersStatus();

        foreach (var coord in outs)
        {
            Vector3 p0 = Logic.GetWorldPosition(coord);

            Vector3Int refVector = coord;

            Vector3Int translationVector = Vector3Int.zero;
            // The reference tile sits one step behind output 0, against the rotation, and output
            // 1's step is reversed. With angle 0, output (5,3,0) gets reference (4,3,0).
            switch (angle)
            {
                case 0:
                    translationVector = Vector3Int.left;
                    break;
                case 1:
                    translationVector = Vector3Int.up;
                    break;
                case 2:
                    translationVector = Vector3Int.right;
                    break;
                case 3:
                    translationVector = Vector3Int.down;
                    break;
            }

            // Coordinates are compared by value, so any output equal to outs[1] gets the reversed
            // step, whatever its index.
            if (coord == outs[1])
            {
                translationVector *= -1;
            }

            refVector += translationVector;
            Vector3 p1 = Logic.GetWorldPosition(refVector);

            // The end point lies one unit from the start toward the output tile, so each distance
            // is 1 when the two positions differ. An angle outside 0–3 gives a zero translation
            // and a distance of 0.
            Vector3 p2 = p1 + (p0 - p1).normalized;

            _itemEndPos.Add(p2);
            _itemStartPos.Add(p1);
            _distance.Add(Vector3.Distance(p1, p2));

            points++;
        }

        UpdateMarkersFlip();
    }
}
