/*
 * Draws a splitter building and animates the item it hands to one of its outputs. EndTick copies
 * the building's item-gone and items-received state into fields. LockStartTickStats replays that
 * copy through OnItemGone and OnItemsReceived, picks the output index from splitter.SendId and
 * places the item's sprite at that output's start position. Update then moves and fades the sprite
 * every frame across the tick. SwitchMarkers rotates and colours one marker per output, from the
 * placed splitter or, when there is none, from the map controller's current brush and angle. When
 * the view is hidden for optimization or an on-map output tile's state is false, the methods call
 * DropLockStats and stop.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class SPLITTER_ViewController : TRANSPORTER_ViewController
{
    /// <summary>
    /// Redraw writes only to _sprite, but it skips the sprite update unless this bound field is
    /// also non-null.
    /// </summary>
    [SceneBind("Sprite")]
    protected SpriteRenderer sprite;

    /// <summary>
    /// Set by AssociateWithBuilding as Building cast to Splitter, so it is null when there is no
    /// building or it is not a Splitter, and Clear resets it. SwitchMarkers treats null as the
    /// brush-preview case.
    /// </summary>
    public Splitter splitter;

    /// <summary>
    /// Holds the visible flag from the most recent Highlight call.
    /// </summary>
    public bool lastVisible = false;

    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init();
        // Binding has to happen before Redraw, because Redraw tests the sprite field that this
        // call fills.
        SceneBindContainer.BindObjects(this, transform);
        Dummy = dummy;
        _data = data;
        Redraw();
    }

    public override void Refresh()
    {
        base.Refresh();
    }

    public override void Clear()
    {
        base.Clear();
        splitter = null;    
    }

    /// <summary>
    /// Takes a snapshot at the end of a tick, so LockStartTickStats can replay it when the next
    /// tick's visuals start.
    /// </summary>
    public override void EndTick()
    {
        if (Building == null)
        {
            return;
        }

        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return;
        }

        itemGone = Building.ItemGone;
        // Reset to null first, because LockStartTickStats replays received items only when this
        // list is non-null. A tick with nothing received must not replay the previous tick's list.
        itemsRecieved = null;

        if (Building.ItemsReceived.Count > 0)
        {
            // Uses a fresh list holding the same items, so later changes to Building.ItemsReceived
            // do not alter what gets replayed.
            itemsRecieved = new List<ItemData>();

            foreach (var item in Building.ItemsReceived)
            {
                itemsRecieved.Add(item);
            }
        }

        // If any output that is on the map has a false tile state, the stats are dropped. The
        // snapshot taken above is kept.
        foreach (var o in splitter.outputs)
        {
            if (Logic.IsOnMap(o) && !Map.MapLayers[o.z].GetTileState(o))
            {
                DropLockStats();
                return;
            }
        }
    }

    public override void OnItemGone(ItemData item)
    {
        // fadeItem is indexed by the current output index, so it must already be filled for sendId
        // before this runs.
        if (fadeItem[sendId])
        {
            TryToDeleteItemView(item);
            DropLockStats();
            return;
        }

        if (!NotHiddenForOptimization)
        {
            TryToDeleteItemView(item);
            DropLockStats();
            return;
        }
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        // The cast result is stored before Refresh, so anything Refresh reaches already sees the
        // splitter.
        splitter = Building as Splitter;

        Refresh();

        if (building != null)
        {
            gameObject.isStatic = true;
            _sprite.gameObject.isStatic = true;

            if (building.InsideBlueprintScheme)
            {
                // Splitters inside a blueprint scheme never show markers, and SwitchMarkers
                // enforces the same rule later.
                _markersRoot.gameObject.SetActive(false);
            }
        }
    }

    public override void SwitchMarkers(bool visible)
    {
        if (splitter != null && splitter.InsideBlueprintScheme)
        {
            visible = false;
        }

        if (_markersRoot != null)
        {
            // These early returns leave the method before the LockIndicator toggle at its end, so
            // the indicator keeps its previous state.
            if (_markers == null)
                return;

            if (outputMarkers.Count == 0)
                return;

            // goodMarker still equal to Color.green is taken to mean the colours are not loaded
            // yet. All four are then read from the UI colour settings in one go.
            if (goodMarker == Color.green)
            {
                goodMarker = Logic.GetUIColorAsNormalizaedFloat("GOOD_MARKER_COLOR");
                wrongMarker = Logic.GetUIColorAsNormalizaedFloat("WRONG_MARKER_COLOR");
                badMarker = Logic.GetUIColorAsNormalizaedFloat("BAD_MARKER_COLOR");
                goodOutMarker = Logic.GetUIColorAsNormalizaedFloat("OUTPUT_MARKER");
            }

            _markersRoot.gameObject.SetActive(visible);

            foreach (var st in _markers)
            {
                st.enabled = visible;
            }

            if (InteractableHelp != null) InteractableHelp.enabled = visible;

            if (RHelp != null) RHelp.enabled = visible;

            // Output count comes from the placed splitter, else from the brush data's Outputs,
            // else defaults to 2. A placed splitter with no end positions yet stops here.
            int outputs = 0;

            if(splitter != null)
            {
                outputs = splitter.outputs.Length;
                if(_itemEndPos.Count == 0)
                {
                    return;

                }
            }
            else if(ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null && ActiveComponent.Controller.MapController.CurrentData.Outputs != null) {
                outputs = ActiveComponent.Controller.MapController.CurrentData.Outputs.Length;

            }
            else
            {
                outputs = 2;
            }


            for (int i = 0; i < outputs; ++i)
            {
            int angle = 0;

            Vector3 end = Vector3.zero;

            if (splitter != null)
            {
                // With a placed splitter, the marker direction is the vector from that output's
                // item start position to its end position.
                end = _itemEndPos[i] - _itemStartPos[i];

            }
            else if(ActiveComponent.Controller.MapController != null)
            {
                BuildingData brush = ActiveComponent.Controller.MapController.CurrentData;
                if (brush == null)
                {
                    return;
                }


                if (ActiveComponent.Controller.MapController.Brush.gameObject != gameObject)
                {
                    return;
                }


                if (ActiveComponent.Controller.MapController.CurrentData.Outputs == null)
                {
                    return;
                }

                // A brush covering more than one tile points every marker the same way, chosen
                // only by AngleState: 0 right, 1 down, 2 left, 3 up.
                if (brush.Width * brush.Height > 1)
                {
                    switch (ActiveComponent.Controller.MapController.AngleState)
                    {
                        case 0:
                            end = Vector3.right;
                            break;
                        case 1:
                            end = Vector3.down;
                            break;
                        case 2:
                            end = Vector3.left;
                            break;
                        case 3:
                            end = Vector3.up;
                            break;
                    }
                }
                else
                {
                    // A single-tile brush rotates each output offset by AngleState. For offset
                    // (1,0) and Width = Height = 1: state 1 gives (0,-1), state 2 gives (-1,0),
                    // and state 3 gives (0,-1) negated to (0,1).
                    Vector2Int o = new Vector2Int(ActiveComponent.Controller.MapController.CurrentData.Outputs[i][0], ActiveComponent.Controller.MapController.CurrentData.Outputs[i][1]);

                    int c;

                    switch (ActiveComponent.Controller.MapController.AngleState)
                    {
                        case 1:
                            c = o.x;
                            o.x = o.y;
                            o.y = brush.Height - c - 1;
                            break;
                        case 2:
                            o.x = brush.Width - o.x - 1;
                            o.y = brush.Height - 1 - o.y;
                            break;
                        case 3:
                            c = o.x;
                            o.x = o.y;
                            o.y = brush.Height - c - 1;
                            o *= -1;
                            break;
                    }

                    end = new Vector3(o.x, o.y, 0);
                }
            }

                // The x component is tested before y, and components within 0.01 of zero are
                // ignored. A zero vector keeps angle 0. The marker is turned by -90 degrees per
                // step, so angle 1, from end (0,-1), gives -90.
                if (end.x < -0.01f)
                {
                    angle = 2;
                }
                else if (end.x > 0.01f)
                {
                    angle = 0;
                }
                else if (end.y > 0.01f)
                {
                    angle = 3;
                }
                else if (end.y < -0.01f)
                {
                    angle = 1;
                }

                outputMarkers[i].transform.eulerAngles = new Vector3(0, 0, -90 * angle);
                var coordinate = outputMarkerCoordinates[i];
                // The marker's coordinate is checked on the currently viewed depth, not on the
                // splitter's own layer.
                coordinate.z = ActiveComponent.Model.CurrentData.CurDepth;

                if (!Logic.IsOnMap(coordinate))
                {
                    outputMarkers[i].color = wrongMarker;
                }
                else
                {
                    var b = Map.CurLayer.Buildings[coordinate.x,coordinate.y];

                    if (b == null)
                    {
                        // An empty tile is wrong only when its biome is impassable. ';' is
                        // appended to the biome name before the Contains test against the settings
                        // value.
                        string biome = ActiveComponent.Model.CurrentData.Bioms[coordinate.z][coordinate.x, coordinate.y];

                        if (ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(biome + ";"))
                        {
                            outputMarkers[i].color = wrongMarker;

                        }
                        else
                        {
                            outputMarkers[i].color = goodOutMarker;

                        }
                        // An empty tile is fully handled here, so the building-type checks below
                        // are skipped.
                        continue;
                    }

                    // Stocks always accept. Manipulators, data storage, ML, labs, resources and
                    // anything without a pocket are marked wrong, and all other buildings are
                    // marked good.
                    if (b.IsStock())
                    {
                        outputMarkers[i].color = goodOutMarker;
                    }
                    else if (b.IsManipulator || b.IsDataStorage || b.IsML() || b.IsLab || b.IsResource || !b.HasPocket())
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

        if (LockIndicator != null)
        {
            LockIndicator.enabled = visible;
            LockIndicator.gameObject.SetActive(visible);
        }
    }

    public override void ForceRedrawAfterRelocation()
    {
        // Redraws first, so the sprite matches the new position before the markers are shown
        // again.
        ForceRedraw();
        SwitchMarkers(true);
    }

    public override void OnItemsReceived(List<ItemData> items)
    {
        // If this splitter's coordinate is in either of the first two recent-interaction sets, the
        // received items keep their views and no stats are dropped.
        if (ActiveComponent.Model.TotalInterractedTilesInTime > 0)
        {
            if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(splitter.Coordinate))
            {
                return;
            }
            if (ActiveComponent.Model.InterractedInLastTicks[1].Contains(splitter.Coordinate))
            {
                return;
            }

        }

        if (!NotHiddenForOptimization)
        {
            foreach(var item in items)
            {
                TryToDeleteItemView(item);
            }

            DropLockStats();
            return;
        }

        // Uses the same blocked-output rule as EndTick, but also deletes the view of every
        // received item.
        foreach(var o in splitter.outputs)
        {
            if (Logic.IsOnMap(o) && !Map.MapLayers[o.z].GetTileState(o))
            {
                foreach (var item in items)
                {
                    TryToDeleteItemView(item);
                }

                DropLockStats();
                return;
            }
        }
    }

    protected override void Redraw()
    {
        if (sprite != null && _sprite != null)
        {
            if (Building != null)
            {
                // A placed splitter uses its own angle. Without a building, the brush preview uses
                // the map controller's AngleState and passes no building.
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Building.Data.Id, Building.Angle, Building);
                SetScale(false);
            }
            else if (ActiveComponent.Controller.isInited && ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null)
            {
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState, null);
                SetScale(false);
            }
        }

        // Runs whether or not the sprite was updated.
        UpdateNextTransportersStatus();
    }

    public override void LockStartTickStats()
    {
        // The snapshot from EndTick is replayed before anything else, so its item views are
        // deleted before this tick's item is positioned.
        if (itemGone != null)
        {
            OnItemGone(itemGone);
        }

        if (itemsRecieved != null)
        {
            OnItemsReceived(itemsRecieved);
        }

        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return;
        }

        if (splitter == null)
        {
            return;
        }

        // A new output index sets dirZero, which makes Update recompute the direction and velocity
        // for that output.
        if (sendId != splitter.SendId)
        {
            dirZero = true;
        }

        sendId = splitter.SendId;

        if(fadeItem == null)
        {
            UpdateNextTransportersStatus();
        }

        // hasItemInPlace records whether the buffered item already has a sprite entry in its
        // layer's ItemObjects.
        itemBuffer = splitter.GetItem();
        hasItemInPlace = false;

        if (itemBuffer != null)
        {
            hasItemInPlace = Map.MapLayers[splitter.Coordinate.z].ItemObjects.ContainsKey(itemBuffer);
        }

        if (hasItemInPlace)
        {
            // If the item has a sprite and any on-map output tile is blocked, the sprite goes back
            // to the pool and its key is removed before the stats are dropped.
            foreach (var o in splitter.outputs)
            {
                if (Logic.IsOnMap(o) && !Map.MapLayers[o.z].GetTileState(o))
                {
                    SpriteRenderer spr = null;

                    if (Map.MapLayers[splitter.Coordinate.z].ItemObjects.ContainsKey(itemBuffer))
                    {
                        spr = Map.MapLayers[splitter.Coordinate.z].ItemObjects[itemBuffer];
                        if (spr != null)
                        {
                            Logic.ReturnItemToPool(spr.gameObject, false);
                        }

                        Map.MapLayers[splitter.Coordinate.z].ItemObjects.Remove(itemBuffer);

                        DropLockStats();
                        return;
                    }
                }
            }
        }

        // Copied here so Update can read them each frame without asking the splitter again.
        canSend = splitter.CanSend;
        itemGainedOnThisStateFromBuilding = splitter.ItemGainedOnThisStateFromBuilding;

        if (itemBuffer != null)
        {
            // The sprite starts fully transparent at the start position. Update raises its alpha
            // as the tick goes on.
            Color col = Color.white;
            col.a = 0;

            hasItemInPlace = Map.MapLayers[splitter.Coordinate.z].ItemObjects.ContainsKey(itemBuffer);

            if (!hasItemInPlace)
            {
                // An item with no view is moved onto the splitter's layer and gets a fresh view.
                // PrevSaveValid is cleared first.
                splitter.Item.Coordinate.z = splitter.Coordinate.z;
                splitter.Item.PrevSaveValid = false;
                hasItemInPlace = true;
                Logic.CreateItemView(itemBuffer);
            }

            if (!Map.MapLayers[splitter.Coordinate.z].ItemObjects.ContainsKey(itemBuffer))
            {
                DropLockStats();
                return;
            }

            spr = Map.MapLayers[splitter.Coordinate.z].ItemObjects[itemBuffer];


            // A key mapped to a destroyed or null sprite is removed and the view is created again.
            // The new sprite is then read from the layer of splitter.Item.Coord.z.
            if (spr == null)
            {
                Map.MapLayers[splitter.Coordinate.z].ItemObjects.Remove(itemBuffer);
                Logic.CreateItemView(itemBuffer);
                spr = Map.MapLayers[splitter.Item.Coord.z].ItemObjects[itemBuffer];
            }

            if (spr == null)
            {
                return;
            }

            // The item is drawn only while its layer is the one currently viewed.
            spr.enabled = itemBuffer.Coord.z == ActiveComponent.Model.CurrentData.CurDepth;
            tr = spr.transform;
            spr.color = col;
            tr.position = _itemStartPos[sendId];

            if (canSend)
            {
                // If the tick started at least 0.005 s ago, the sprite jumps ahead by f times the
                // path. For a time scale of 0.5 and 0.1 s elapsed, f = max(0.5, 0.2) = 0.5, which
                // is halfway. fixedStartPos stops Update from resetting it to the start.
                if (Time.time - ActiveComponent.Model.TickVisualisationStartTime >= 0.005f)
                {
                    fixedStartPos = true;

                    Vector3 v = _itemEndPos[sendId] - tr.position;
                    float f = Mathf.Max(ActiveComponent.Model.SimulationTimeScale, (Time.time - ActiveComponent.Model.TickVisualisationStartTime) / ActiveComponent.Model.SimulationTimeScale);

                    tr.position = tr.position + v * f;

                }
            }
        }
        else
        {
            DropLockStats();
        }

        // An empty pocket with WillReceive equal to Vector3Int.down also drops the stats for this
        // tick.
        if(splitter.PocketRef.PeekItem() == null && splitter.WillReceive == Vector3Int.down)
        {
            DropLockStats();
            return;
        }
    }

    private void Update()
    {
        if (tr != null)
        {
            // A tracked sprite whose object was deactivated, or a cleared item buffer, ends the
            // animation.
            if (!tr.gameObject.activeSelf || itemBuffer == null)
            {
                DropLockStats();
                return;
            }
        }

        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return;
        }

        // Animation runs only for an item that can be sent, has a sprite in place and was not
        // gained from a building in this state.
        if (itemBuffer != null && canSend && hasItemInPlace && tr != null && spr != null && !itemGainedOnThisStateFromBuilding)
        {
            if (fadeItem[sendId])
            {
                DropLockStats();
                return;
            }
            else
            {
                if (Logic.IsOnMap(splitter.outputs[sendId]) && !Map.MapLayers[splitter.outputs[sendId].z].GetTileState(splitter.outputs[sendId]))
                {
                    DropLockStats();
                    return;
                }
            }

            // The start position is set once per tick, unless LockStartTickStats already advanced
            // the sprite.
            if (!fixedStartPos)
            {
                tr.position = _itemStartPos[sendId];
                spr.enabled = itemBuffer.Coord.z == ActiveComponent.Model.CurrentData.CurDepth;

                fixedStartPos = true;
            }

            // The sprite moves while at least 0.005 s of the tick remains, and is snapped to the
            // end position after that.
            if (ActiveComponent.Model.SimulationTimeScale - (Time.time - ActiveComponent.Model.TickVisualisationStartTime) >= 0.005f)
            {
                if (dirZero)
                {
                    dirZero = false;
                    // Velocity is the path divided by the time scale. For a start of (0,0), an end
                    // of (1,0) and a scale of 0.5, it is (2,0), so after 0.25 s the sprite is at
                    // (0.5,0). A scale of zero gives NaN or infinity, which is replaced by zero.
                    dir = _itemEndPos[sendId] - _itemStartPos[sendId];
                    elementVelocity = dir / ActiveComponent.Model.SimulationTimeScale;

                    if (float.IsNaN(elementVelocity.x) || float.IsNaN(elementVelocity.y) || float.IsNaN(elementVelocity.z)
                        || float.IsInfinity(elementVelocity.x) || float.IsInfinity(elementVelocity.y) || float.IsInfinity(elementVelocity.z))
                    {
                        elementVelocity = Vector3.zero;
                    }
                }

                tr.position = _itemStartPos[sendId] + elementVelocity * (Time.time - ActiveComponent.Model.TickVisualisationStartTime);
            }
            else
            {
                tr.position = _itemEndPos[sendId];
            }

            if (fadeItem == null)
            {
                UpdateNextTransportersStatus();
            }

            if (fadeItem[sendId])
            {
                Color col = spr.color;
                float val = 1 - (Time.time - ActiveComponent.Model.TickVisualisationStartTime) / ActiveComponent.Model.SimulationTimeScale;

                if (val < col.a)
                {
                    col.a = val;
                }
                else
                {
                    col.a = 0;
                }

                spr.color = col;
            }
            else
            {
                // Alpha rises linearly with the elapsed share of the tick. With a scale of 0.5 and
                // 0.25 s elapsed, alpha is 0.5.
                Color col = spr.color ;
                col.a = (Time.time - ActiveComponent.Model.TickVisualisationStartTime) / ActiveComponent.Model.SimulationTimeScale;
                spr.color = col;
            }
        }
        else if (itemBuffer != null && hasItemInPlace && tr != null && spr != null)
        {
            // An item that is in place but not animating is kept invisible.
            Color col = spr.color;
            col.a = 0;
            spr.color = col;
        }
    }

    public override void SetVisualState(bool state)
    {
        // Every child SpriteRenderer and TMP_Text is switched, so hiding also removes markers and
        // labels.
        var components = GetComponentsInChildren<SpriteRenderer>();

        foreach (var com in components)
        {
            if (com == null)
                continue;
            com.enabled = state;
        }

        var textComponents = GetComponentsInChildren<TMP_Text>();

        foreach (var com in textComponents)
        {
            if (com == null)
                continue;
            com.enabled = state;
        }

        NotHiddenForOptimization = state;

        // The splitter model gets the same hidden flag as this view.
        if (splitter != null)
        { 
            splitter.NotHiddenForOptimization = state;
        }

        if (!state)
        {
            DropLockStats();
        }
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        lastVisible = visible;
        base.Highlight(visible, point);
    }
}
