/*
 * Animates the two items crossing a cross router during each simulation tick, one per output slot,
 * and draws its output markers. Each slot's state is held in parallel two-element arrays indexed
 * by output, and slot i shows the item held in router pocket 1-i. EndTick copies the items that
 * left and arrived during the tick. LockStartTickStats applies them at the next tick start, then
 * fetches or creates each item's sprite and places it at the slot's start position. Update moves
 * each sprite toward the end position and fades it in over SimulationTimeScale. DropLockStatsOut
 * resets one slot; it runs when the view is hidden, an output tile is blocked or an item leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class CROSSROUTER_ViewController : TRANSPORTER_ViewController
{
    [SceneBind("Sprite")]
    protected SpriteRenderer sprite;
    /// <summary>
    /// Set by AssociateWithBuilding as Building cast to CrossRouter, so it is null when there is no
    /// building or the building is another type; cleared by Clear.
    /// </summary>
    private CrossRouter router;
    public bool lastVisible = false;
    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init();
        SceneBindContainer.BindObjects(this, this.transform);
        Dummy = dummy;
        _data = data;
        Redraw();
    }

    public override void Refresh()
    {
        base.Refresh();
    }

    /// <summary>
    /// All the arrays below are indexed by output slot 0 or 1 and must stay the same length,
    /// because every loop in this class runs over both slots together.
    /// </summary>
    private bool[] fixedStartsPos = new bool[2] { false, false };
    private ItemData[] itemsGone = new ItemData[2] { null, null };
    private bool[] hasItemsInPlace = new bool[2] { false, false };
    private bool[] itemsGainedOnThisStateFromBuilding = new bool[2] { false, false };

    private bool[] canSendPos = new bool[2] { false, false };
    private SpriteRenderer[] sprites = new SpriteRenderer[2] { null, null  };
    private bool[] dirZeros = new bool[2] { false, false };
    private ItemData[] itemBuffers = new ItemData[2] { null, null };
    private Transform[] transforms = new Transform[2] { null, null };

    /// <summary>
    /// Resets every per-slot flag for slot i and releases the item sprite shown there. After it
    /// runs, Update skips the slot until LockStartTickStats fills it again.
    /// </summary>
    private void DropLockStatsOut(int i)
    {
        fixedStartsPos[i] = false;
        itemsGone[i] = null;
        hasItemsInPlace[i] = false;
        itemsGainedOnThisStateFromBuilding[i] = false;
        canSendPos[i] = false;
        sprites[i] = null;
        dirZeros[i] = false;
        // A fading item headed into a non-transporter building or a tunnel has its object
        // destroyed at once. Setting transforms[i] to null afterwards keeps the pool return below
        // from touching the destroyed object.
        if (fadeItem is not null && fadeItem[i] && Building != null)
        {
            var output = Building.outputs[i];
            
            if (Building.outputOnMap)
            {
                var tBuilding = Map.MapLayers[output.z].Buildings[output.x, output.y];
                if (tBuilding != null && (!tBuilding.IsTransporter || tBuilding.IsTunnel()))
                {
                    if (transforms[i] != null)
                    {
                        if(transforms[i].gameObject != null)
                            GameObject.DestroyImmediate(transforms[i].gameObject);
                        transforms[i] = null;
                    }
                }
            }
        }
        // The sprite goes back to the pool and the item is removed from the layer's ItemObjects,
        // so a later CreateItemView builds a fresh sprite for the item.
        if (itemBuffers[i] != null)
        {
            if (transforms[i] != null && transforms[i].gameObject != null)
                Logic.ReturnItemToPool(transforms[i].gameObject);
            Map.MapLayers[Building.Coordinate.z].ItemObjects.Remove(itemBuffers[i]); 
        }
        itemBuffers[i] = null;
        transforms[i] = null;
    }

    /// <summary>
    /// Filled in EndTick from router.ItemsGone and read at the next LockStartTickStats; the list's
    /// position i is used as the output slot index.
    /// </summary>
    public List<ItemData> ItemsGone = new List<ItemData>();
    
    /// <summary>
    /// Position i in items is read as output slot i, which is also how fadeItem is indexed. Null
    /// entries mean nothing left through that slot.
    /// </summary>
    public void OnItemsGone(List<ItemData> items)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if(items[i] == null)
                continue;
            // A fading slot is always cleared. A non-fading slot is cleared only while the view is
            // hidden, so a visible item keeps its sprite for the next animation.
            if (fadeItem[i])
            {
                TryToDeleteItemView(items[i]);
                DropLockStatsOut(i);
            }
            else
            {
                if (!NotHiddenForOptimization)
                {
                    TryToDeleteItemView(items[i]);
                    DropLockStatsOut(i);
                }
            }
        }
    }

    /// <summary>
    /// Runs at the start of a tick. It first applies what EndTick recorded, then sets up both slots
    /// so that Update can animate them.
    /// </summary>
    public override void LockStartTickStats()
    {

        OnItemsGone(ItemsGone);
        if (itemsRecieved != null)
            OnItemsReceived(itemsRecieved);
        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return;
        }
        if (router == null)
            return;
        // fadeItem is filled by UpdateNextTransportersStatus and is indexed per slot in this
        // method and in Update, so it must exist before the loop below.
        if(fadeItem is null)
            UpdateNextTransportersStatus();
        for (int i = 0; i < 2; i++)
        {
            // The indices cross: slot 0 shows the item in router pocket 1 and slot 1 the item in
            // pocket 0.
            itemBuffers[i] = router.GetItem(1-i);
            hasItemsInPlace[i] = false;
            if (itemBuffers[i] != null)
                hasItemsInPlace[i] = Map.MapLayers[router.Coordinate.z].ItemObjects.ContainsKey(itemBuffers[i]);
            // If any of the router's output tiles is blocked, not only output i, the existing
            // sprite for slot i is pooled and the slot reset. The break stops once that is done.
            if (hasItemsInPlace[i])
            {
                foreach (var output in router.outputs)
                {
                    if (router.outputOnMap && !Map.MapLayers[output.z].GetTileState(output))
                    {
                        SpriteRenderer renderer = null;
                        if (Map.MapLayers[router.Coordinate.z].ItemObjects.ContainsKey(itemBuffers[i]))
                        {
                            renderer = Map.MapLayers[router.Coordinate.z].ItemObjects[itemBuffers[i]];
                            if (renderer != null)
                                Logic.ReturnItemToPool(renderer.gameObject);
                            Map.MapLayers[router.Coordinate.z].ItemObjects.Remove(itemBuffers[i]);
                            DropLockStatsOut(i);
                            break;
                        }
                    }
                    
                }
                
            }
            canSendPos[i] = router.CanSendFromOutput[i];
            // Copies the router's flag into the single inherited field, not into
            // itemsGainedOnThisStateFromBuilding[i], which Update checks.
            itemGainedOnThisStateFromBuilding = router.ItemGainedOnThisStateFromBuilding;
            if (itemBuffers[i] != null)
            {
                var itemColor = Color.white;
                itemColor.a = 0;
                hasItemsInPlace[i] =
                    Map.MapLayers[router.Coordinate.z].ItemObjects.ContainsKey(itemBuffers[i]);
                // If the item has no sprite yet, one is created through Logic.CreateItemView,
                // which is expected to add it to the layer's ItemObjects.
                if (!hasItemsInPlace[i])
                {
                    hasItemsInPlace[i] = true;
                    Logic.CreateItemView(itemBuffers[i]);
                }
                // If creation did not register a sprite, both slots are reset and setup ends for
                // this tick.
                if (!Map.MapLayers[router.Coordinate.z].ItemObjects.ContainsKey(itemBuffers[i]))
                {                    
                    DropLockStats();
                    return;
                }
                sprites[i] =
                    Map.MapLayers[router.Coordinate.z].ItemObjects[itemBuffers[i]];
                // A dictionary entry whose sprite is null is dropped and rebuilt once. If it is
                // still null, the slot is skipped, and that also skips the pocket check at the end
                // of the loop.
                if (sprites[i] == null)
                {
                    Map.MapLayers[router.Coordinate.z].ItemObjects.Remove(itemBuffers[i]);
                    Logic.CreateItemView(itemBuffers[i]);
                    sprites[i] =
                        Map.MapLayers[router.Coordinate.z].ItemObjects[itemBuffers[i]];
                }

                if (sprites[i] == null)
                    continue;
                // The sprite is visible only when the item is on the depth layer being shown. It
                // starts fully transparent; Update raises its alpha.
                sprites[i].enabled = itemBuffers[i].Coord.z == ActiveComponent.Model.CurrentData.CurDepth;
                transforms[i] = sprites[i].transform;
                sprites[i].color = itemColor;

                transforms[i].position = _itemStartPos[i];
                // Once at least 0.005 seconds of the tick animation have passed, the sprite is
                // moved forward from the start at once instead of waiting for Update to catch up.
                if (canSendPos[i] && Time.time - ActiveComponent.Model.TickVisualisationStartTime >= 0.005f)
                {
                    fixedStartsPos[i] = true;
                    var distance = _itemEndPos[i] - transforms[i].position;
                    // The fraction of the path is the larger of SimulationTimeScale and elapsed
                    // divided by SimulationTimeScale. For example, with a scale of 0.5 and 0.2 s
                    // elapsed, max(0.5, 0.4) = 0.5, so the item sits halfway along.
                    float time1 = Mathf.Max(ActiveComponent.Model.SimulationTimeScale, (Time.time - ActiveComponent.Model.TickVisualisationStartTime) / ActiveComponent.Model.SimulationTimeScale);
                    transforms[i].position =
                        transforms[i].position + distance * time1;
                }
            }
            else
            {
                DropLockStatsOut(i);
            }

            // Also resets the slot when the crossed pocket is empty and WillReceiveToPoint for
            // this slot equals Vector3Int.down.
            if (router.Pockets[1 - i].PeekItem() == null && router.WillReceiveToPoint[i] == Vector3Int.down)
                DropLockStatsOut(i);
        }

    }

    /// <summary>
    /// Clears both slots and the pending received items. It is called whenever the view is hidden,
    /// cleared, or cannot find a sprite.
    /// </summary>
    public override void DropLockStats()
    {
        
        itemsRecieved = null;
        DropLockStatsOut(0);
        DropLockStatsOut(1);
    }

    public override void Clear()
    {
        this.DropLockStats();
        router = null;
    }

    /// <summary>
    /// Runs at the end of a tick. It records what changed in the model so that the next
    /// LockStartTickStats can apply it to the sprites.
    /// </summary>
    public override void EndTick()
    {
        if (Building == null)
            return;
        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return;
        }

        // Holds whatever list object the router returns; OnItemsGone reads it at the next tick
        // start.
        ItemsGone = router.ItemsGone;
        
        itemsRecieved = null;
        // The received items are copied into a new list, so later changes to
        // Building.ItemsReceived do not affect the pending set. The field stays null when nothing
        // arrived.
        if(Building.ItemsReceived.Count > 0)
        {
            itemsRecieved = new List<ItemData>();
            foreach (var item in Building.ItemsReceived)
            {
                itemsRecieved.Add(item);
            }
        }
        int index = 0;
        // router.outputs is walked in the same order as the slots, so index counts 0 and then 1; a
        // blocked output tile clears its slot.
        foreach (var output in router.outputs)
        {
            if (router.outputOnMap && !Map.MapLayers[output.z].GetTileState(output))
            {
                DropLockStatsOut(index);
            }

            index++;
        }
    }
    
    /// <summary>
    /// Does nothing for single items; departures are handled in batches through ItemsGone in
    /// LockStartTickStats.
    /// </summary>
    public override void OnItemGone(ItemData item)
    {
        
    }

    /// <summary>
    /// After the base association, caches the typed router and marks the view objects static when a
    /// building is attached. Markers stay hidden for buildings inside a blueprint scheme.
    /// </summary>
    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        router = this.Building as CrossRouter;
        Refresh();
        if (building is not null)
        {
            
            gameObject.isStatic = true;
            _sprite.gameObject.isStatic = true;
            if (building.InsideBlueprintScheme)
                _markersRoot.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Shows or hides the marker objects and colours one arrow per output by where it points and
    /// what lies there. Colours are read from the UI colour table the first time, while goodMarker
    /// still holds Color.green.
    /// </summary>
    public override void SwitchMarkers(bool visible)
    {
        if (_markersRoot != null)
        {
            if(_markers is null)
                return;
            if (goodMarker == Color.green)
            {
                goodMarker = Logic.GetUIColorAsNormalizaedFloat("GOOD_MARKER_COLOR");
                wrongMarker = Logic.GetUIColorAsNormalizaedFloat("WRONG_MARKER_COLOR");
                badMarker = Logic.GetUIColorAsNormalizaedFloat("BAD_MARKER_COLOR");
                goodOutMarker = Logic.GetUIColorAsNormalizaedFloat("OUTPUT_MARKER");
            }
            _markersRoot.gameObject.SetActive(visible);
            foreach (var marker in _markers)
            {
                marker.enabled = visible;
            }

            if (InteractableHelp != null)
                InteractableHelp.enabled = visible;
            if (RHelp != null)
                RHelp.enabled = visible;
            
            // The output count comes from the placed router, otherwise from the brush's building
            // data when this view is the brush preview, otherwise it defaults to 2.
            int outputsCount = 0;
            
            
            if (router != null)
            {
                outputsCount = router.outputs.Length;
            }
            else if (ActiveComponent.Controller.MapController != null &&
                     ActiveComponent.Controller.MapController.CurrentData != null &&
                     ActiveComponent.Controller.MapController.CurrentData.Outputs != null &&
                     ActiveComponent.Controller.MapController.Brush != null &&
                     ActiveComponent.Controller.MapController.Brush.gameObject == gameObject)
            {
                outputsCount = ActiveComponent.Controller.MapController.CurrentData.Outputs.Length;
            }
            else
            {
                outputsCount = 2;
            }

            for (int index = 0; index < outputsCount; index++)
            {
                var angleState = 0;
                var direction = Vector3.zero;
                
                // A placed router points each arrow along its item path, from start position to
                // end position.
                if (router != null)
                {
                    direction = _itemEndPos[index] - _itemStartPos[index];
                }
                else if (ActiveComponent.Controller.MapController != null &&
                         ActiveComponent.Controller.MapController.CurrentData != null &&
                         ActiveComponent.Controller.MapController.CurrentData.Outputs != null &&
                         ActiveComponent.Controller.MapController.Brush != null &&
                         ActiveComponent.Controller.MapController.Brush.gameObject == gameObject)
                {
                    var tbuilding = ActiveComponent.Controller.MapController.CurrentData;
                    bool enought = (tbuilding.Width * tbuilding.Height > 1);
                    // A footprint larger than one tile points every arrow along AngleState: 0
                    // right, 1 down, 2 left, 3 up.
                    if (enought)
                    {
                        switch (ActiveComponent.Controller.MapController.AngleState)
                        {
                            case 0:
                                direction = Vector3.right;
                                break;
                            case 1:
                                direction = Vector3.down;
                                break;
                            case 2:
                                direction = Vector3.left;
                                break;
                            case 3:
                                direction = Vector3.up;
                                break;
                        }
                    }
                    else
                    {
                        // A single tile rotates the stored output offset by AngleState. For
                        // example, offset (1,0) on a 1x1 footprint gives (0,-1) at state 1, (-1,0)
                        // at state 2 and (0,1) at state 3, because state 3 negates the state 1
                        // result.
                        var outputDirection = new Vector2Int(ActiveComponent.Controller.MapController.CurrentData.Outputs[index][0],
                            ActiveComponent.Controller.MapController.CurrentData.Outputs[index][1]);
                        int temp;
                    
                    
                        switch (ActiveComponent.Controller.MapController.AngleState)
                        {
                           
                            case 1:
                                temp = outputDirection.x;
                                outputDirection.x = outputDirection.y;
                                outputDirection.y = tbuilding.Height - temp - 1;
                                break;
                            case 2:
                                outputDirection.x = tbuilding.Width - outputDirection.x - 1;
                                outputDirection.y = tbuilding.Height - 1 - outputDirection.y;
                                break;
                            case 3:
                                temp = outputDirection.x;
                                outputDirection.x = outputDirection.y;
                                outputDirection.y = tbuilding.Height - temp - 1;
                                outputDirection *= -1;
                                break;
                            case 0:
                                break;
                        }

                        direction = new Vector3(outputDirection.x, outputDirection.y, 0);
                        
                    }
                }

                // The direction is turned into a quarter-turn count, checking x before y with a
                // 0.01 dead zone. For example, (0,-1) gives 1 and a -90 degree rotation; a zero
                // vector keeps state 0.
                if (direction.x < -0.01f)
                    angleState = 2;
                else if (direction.x > 0.01f)
                    angleState = 0;
                else if (direction.y > 0.01f)
                    angleState = 3;
                else if (direction.y < -0.01f)
                    angleState = 1;                

                outputMarkers[index].transform.eulerAngles = new Vector3(0, 0, angleState * -90);
                
                // The marker's tile is checked on the depth layer currently shown, whatever depth
                // the router sits on.
                var coordinate = outputMarkerCoordinates[index];
                coordinate.z = ActiveComponent.Model.CurrentData.CurDepth;
                if (!Logic.IsOnMap(coordinate))
                {
                    outputMarkers[index].color = wrongMarker;
                }
                else
                {
                    var tBuilding = Map.CurLayer.Buildings[coordinate.x, coordinate.y];
                    if (tBuilding == null)
                    {
                        // An empty tile is marked wrong when its biome value followed by ';'
                        // appears in the impassable biome setting.
                        var bi = ActiveComponent.Model.CurrentData.Bioms[coordinate.z][coordinate.x, coordinate.y];
                        if(ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(bi+";")){
                            outputMarkers[index].color = wrongMarker;
                        }
                        else
                            outputMarkers[index].color = goodOutMarker;
                    }
                    else
                    {
                        // Occupied tiles are good only for buildings that have a PocketRef and are
                        // none of the listed kinds.
                        if (tBuilding.IsManipulator || tBuilding.IsDataStorage || tBuilding.IsML() || tBuilding.IsLab ||
                            tBuilding.IsResource || tBuilding.PocketRef == null)
                        {
                            outputMarkers[index].color = wrongMarker;
                        }
                        else
                        {
                            outputMarkers[index].color = goodOutMarker;
                        }
                    }
                }
            }
        }

        // The lock indicator follows visible even when there is no marker root.
        if (LockIndicator != null)
        {
            LockIndicator.enabled = visible;
            LockIndicator.gameObject.SetActive(visible);
        }
    }
    
    public override void ForceRedrawAfterRelocation()
    {
        ForceRedraw();

        SwitchMarkers(true);
    }

    /// <summary>
    /// Hides the sprites of items that just arrived, so that Update can fade them in.
    /// </summary>
    public override void OnItemsReceived(List<ItemData> items)
    {
        
        // A router tile touched in either of the last two recorded interaction sets is left
        // untouched this tick.
        if (ActiveComponent.Model.TotalInterractedTilesInTime > 0)
        {
            if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(router.Coordinate))
                return;
            if (ActiveComponent.Model.InterractedInLastTicks[1].Contains(router.Coordinate))
                return;
        }
        
        if (!NotHiddenForOptimization)
        {
            foreach (var item in items)
            {
                TryToDeleteItemView(item);
            }
            DropLockStats();
            return;
        }
        // When any output tile is blocked, every received item's sprite is deleted and that
        // output's slot reset, once for each blocked output.
        if (router.outputOnMap)
        {
            int ind = 0;
            foreach (var output in router.outputs)
            {
                if (!Map.MapLayers[output.z].GetTileState(output))
                {
                    foreach (var item in items)
                    {
                        TryToDeleteItemView(item);
                    }
                    DropLockStatsOut(ind);
                }

                ind++;
            }
            // Sprites still registered are made fully transparent, not removed.
            var Dict = Map.MapLayers[router.Coordinate.z].ItemObjects;
            var color = Color.white;
            color.a = 0;
            foreach (var item in items)
            {
                if(Dict.ContainsKey(item))
                    Dict[item].color = color;
            }
        }
    }

    /// <summary>
    /// Picks the sprite for the placed building's id and angle, or, with no building, for the
    /// brush's current data and AngleState as a placement preview. The sprite is only changed when
    /// both sprite fields are bound.
    /// </summary>
    protected override void Redraw()
    {
        if(sprite != null && _sprite != null)
        if (Building != null)
        {
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Building.Data.Id, Building.Angle, Building);
            SetScale(false);
        }
        else if (ActiveComponent.Controller.isInited && ActiveComponent.Controller.MapController != null && ActiveComponent.Controller.MapController.CurrentData != null)
        {
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id
                ,ActiveComponent.Controller.MapController.AngleState);
            SetScale(false);
        }
        // Runs even when no sprite was changed, so fadeItem is refreshed on every redraw.
        UpdateNextTransportersStatus();
    }

    /// <summary>
    /// Moves and fades each slot's item sprite every frame, using the time since
    /// TickVisualisationStartTime measured against SimulationTimeScale.
    /// </summary>
    private void Update()
    {
        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return;
        }

        for (int index = 0; index < 2; index++)
        {
            // A sprite that was deactivated elsewhere, or a slot whose item is gone, is reset
            // before any movement.
            if (transforms[index] != null)
            {
                if (!transforms[index].gameObject.activeSelf || itemBuffers[index] == null)
                {
                    DropLockStatsOut(index);
                    continue;
                }
            }

            // A slot animates only when it has an item, a sprite and permission to send, and the
            // item was not gained from a building this state. Otherwise it is kept transparent
            // below.
            if (itemBuffers[index] != null && canSendPos[index] && hasItemsInPlace[index] && transforms[index] != null &&
                sprites[index] != null && !itemsGainedOnThisStateFromBuilding[index])
            {
                if (fadeItem[index])
                {
                    DropLockStatsOut(index);
                    continue;
                }
                // A blocked output tile clears the slot during the animation too, not only at tick
                // boundaries.
                if (router.outputOnMap)
                {
                    bool t = Map.MapLayers[router.outputs[index].z].GetTileState(router.outputs[index]);
                    if (!t)
                    {
                        DropLockStatsOut(index);
                        continue;
                    }
                }
                // The first animated frame snaps the sprite to the start position and sets its
                // depth visibility.
                if (!fixedStartsPos[index])
                {
                    transforms[index].position = _itemStartPos[index];
                    sprites[index].enabled = itemBuffers[index].Coord.z == ActiveComponent.Model.CurrentData.CurDepth;
                    fixedStartsPos[index] = true;
                }

                // While more than 0.005 s of the tick window remain, the position moves linearly.
                // After that, it snaps to the end position.
                if (ActiveComponent.Model.SimulationTimeScale -
                    (Time.time - ActiveComponent.Model.TickVisualisationStartTime) >= 0.005f)
                {
                    if (!dirZeros[index])
                    {
                        dirZeros[index] = true;
                        dir = _itemEndPos[index] - _itemStartPos[index];
                        // The velocity is the path divided by SimulationTimeScale. A zero scale
                        // would give NaN or infinity, so those components are set to 0 and the
                        // item stays at its start. dirZeros[index] stops it being recomputed for
                        // this slot.
                        elementVelocity = dir / ActiveComponent.Model.SimulationTimeScale;
                        if (float.IsNaN(elementVelocity.x) || float.IsInfinity(elementVelocity.x))
                        {
                            elementVelocity.x = 0.0f;
                        }

                        if (float.IsNaN(elementVelocity.y) || float.IsInfinity(elementVelocity.y))
                        {
                            elementVelocity.y = 0.0f;
                        }

                        elementVelocity.z = 0.0f;
                    }

                    // For example, with a scale of 1 s and 0.25 s elapsed, the sprite sits a
                    // quarter of the way from start to end.
                    var dif = elementVelocity * (Time.time - ActiveComponent.Model.TickVisualisationStartTime);
                    transforms[index].position = _itemStartPos[index] + dif;
                    

                }
                else
                    transforms[index].position = _itemEndPos[index];
                if (fadeItem is null)
                    UpdateNextTransportersStatus();
                if (fadeItem[index])
                {
                    var itemColor = sprites[index].color;

                    var alpha = 1f -
                                ((Time.time - ActiveComponent.Model.TickVisualisationStartTime) /
                                 ActiveComponent.Model.SimulationTimeScale);
                    if (alpha < itemColor.a)
                        itemColor.a = alpha;
                    else
                        itemColor.a = 0;
                    sprites[index].color = itemColor;
                }
                else
                {
                    // Alpha rises from 0 to 1 over the tick in step with the movement: 0.25 s into
                    // a 1 s tick gives alpha 0.25.
                    var itemColor = sprites[index].color;

                    itemColor.a = (Time.time - ActiveComponent.Model.TickVisualisationStartTime) /
                                  ActiveComponent.Model.SimulationTimeScale;
                    
                    sprites[index].color = itemColor;
                }
            }
            else
            {
                // Items that may not move yet keep a sprite but stay invisible.
                if (itemBuffers[index] != null && hasItemsInPlace[index] && transforms[index] != null && sprites[index] != null)
                {
                    var itemColor = sprites[index].color;

                    itemColor.a = 0;
                    sprites[index].color = itemColor;
                }
            }
        }
    }

    /// <summary>
    /// Turns every child sprite and text on or off and copies the flag to the router. Every method
    /// above checks that flag and releases sprites while the view is hidden.
    /// </summary>
    public override void SetVisualState(bool state)
    {
        foreach (var rend in GetComponentsInChildren<SpriteRenderer>())
        {
            rend.enabled = state;
        }

        foreach (TMPro.TMP_Text txt in GetComponentsInChildren<TMPro.TMP_Text>())
        {
            txt.enabled = state;
        }

        NotHiddenForOptimization = state;
        if (router != null)
        {
            router.NotHiddenForOptimization = state;
        }

        if (!state)
        {
            DropLockStats();
        }
    }
    /// <summary>
    /// Records the last highlight state in lastVisible before the base highlight runs.
    /// </summary>
    public override void Highlight(bool visible, Vector3Int point)
    {
        lastVisible = visible;
        base.Highlight(visible, point);
    }
}
