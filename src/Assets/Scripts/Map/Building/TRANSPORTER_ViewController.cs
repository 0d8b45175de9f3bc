/*
 * Draws a conveyor tile and animates the single item it carries from one tile position to the
 * next. At each tick boundary, EndTick takes a snapshot of the items that left and arrived.
 * LockStartTickStats then replays those events, finds or creates the item's sprite and sets up the
 * move. Every frame, Update → TryMoveVisual slides the sprite along a precomputed start/end pair,
 * fades it out when it enters a non-conveyor building, bobs it while it waits, and may spawn cat
 * speech bubbles. Redraw picks the belt sprite from the output direction and whether each of the
 * four neighbours feeds in or is fed. DropLockStats is the shared reset that gives the item sprite
 * back and clears the per-tick state whenever any check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Text;
using Random = UnityEngine.Random;
using Localization;
using Newtonsoft.Json.Linq;

public class TRANSPORTER_ViewController : BuildingViewController
{
    /// <summary>
    /// World-space end point for each entry of _transporter.outputs, indexed by sendId; rebuilt by
    /// ResetInputsAndOutputs.
    /// </summary>
    protected List<Vector3> _itemEndPos = new List<Vector3>();
    /// <summary>
    /// World-space start point per output, parallel to _itemEndPos; also the rest position used
    /// while the item bobs.
    /// </summary>
    protected List<Vector3> _itemStartPos = new List<Vector3>();
    /// <summary>
    /// Start-to-end distance per output, filled in the same loop as the two position lists.
    /// </summary>
    protected List<float> _distance = new List<float>();
    /// <summary>
    /// Per-second displacement of the item sprite during a send, found once per send when dirZero
    /// is true; z is kept at zero.
    /// </summary>
    public Vector3 elementVelocity = Vector3.zero;
    /// <summary>
    /// Latch that makes TryMoveVisual recompute dir and elementVelocity on the next send; every
    /// reset path sets it back to true.
    /// </summary>
    protected bool dirZero = true;
    protected Vector3 dir = Vector3.zero;
    /// <summary>
    /// Per-view offset in the range 0 to 99 added to the tick counter, so neighbouring conveyors
    /// reach their 100-tick bubble slot on different ticks; -1 means not yet drawn.
    /// </summary>
    private int randomCatBubbleShift = -1;
    /// <summary>
    /// Bob amplitude vector for a waiting item; its sign flips on a checkerboard of tiles in
    /// AssociateWithBuilding.
    /// </summary>
    private Vector3 vert = Vector3.zero;
    /// <summary>
    /// Bob frequency factor; the sine argument is elapsed time × this × π, so 0.8 gives a 2.5
    /// second cycle.
    /// </summary>
    private float fluctuationSpeed = 1f;
    private float lastTimerCatTalkBigZoom = -1f;

    /// <summary>
    /// Typed view of Building, cached with a flag so per-frame code can skip the cast and the null
    /// test.
    /// </summary>
    private Transporter _transporter;
    private bool hasTransporter;

    /// <summary>
    /// One flag per output, true when a non-TRANSPORTER building sits on that output tile, meaning
    /// the item fades into it instead of sliding on; null until UpdateNextTransportersStatus runs.
    /// </summary>
    public List<bool> fadeItem;

    /// <summary>
    /// Keeps Update from running on a view that has no building yet; AssociateWithBuilding turns
    /// the component back on.
    /// </summary>
    private void Awake()
    {
        enabled = false;
    }

    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init(data, dummy);
        if (_sprite == null)
        {
            _sprite = GetComponent<SpriteRenderer>();
        }
    }

    protected override void OnInit()
    {
    }

    /// <summary>
    /// Set once the item sprite has been placed and tinted for the current send, so TryMoveVisual
    /// does its setup only once.
    /// </summary>
    public bool fixedStartPos;
    /// <summary>
    /// Copied from the transporter each tick; while true the item came from a building this tick,
    /// and the per-frame movement leaves the sprite alone.
    /// </summary>
    protected bool itemGainedOnThisStateFromBuilding;
    /// <summary>
    /// The item this conveyor holds during the current tick, read from GetItem in UpdateLockData.
    /// </summary>
    protected ItemData itemBuffer;
    /// <summary>
    /// Whether the item moves to the next tile this tick; when false it waits and bobs in place.
    /// </summary>
    protected bool canSend;
    protected bool hasItemInPlace;
    protected SpriteRenderer spr;
    /// <summary>
    /// Transform of the item sprite being animated; DropLockStats clears it after giving the object
    /// back.
    /// </summary>
    public Transform tr;
    /// <summary>
    /// Index into the per-output lists and fadeItem for the current send.
    /// </summary>
    protected int sendId;
    /// <summary>
    /// Snapshot of Building.ItemGone taken in EndTick and replayed in LockStartTickStats.
    /// </summary>
    protected ItemData itemGone;
    protected bool forceRemoved;
    /// <summary>
    /// Single-element list reused across ticks for the transporter's received item, or null when
    /// nothing arrived.
    /// </summary>
    protected List<ItemData> itemsRecieved;

    /// <summary>
    /// Shows or hides the view for visibility culling and keeps the transporter's flag in step. On
    /// becoming visible again, stale per-tick state is cleared first and then rebuilt from the live
    /// transporter.
    /// </summary>
    public override void SetVisualState(bool state)
    {
        _sprite.enabled = state;
        if (_sprite.sprite == null && state)
        {
            Redraw();
        }
        // The check runs before NotHiddenForOptimization is overwritten, so it only fires on a
        // hidden-to-visible switch.
        if (!NotHiddenForOptimization && state)
        {
            DropLockStats();
        }
        NotHiddenForOptimization = state;
        if (hasTransporter)
        {
            _transporter.NotHiddenForOptimization = state;
        }
        if (!state)
        {
            DropLockStats();
            SwitchMarkers(false);
        }
        else
        {
            // Unfinished buildings carry no items, so there is nothing to lock.
            if (BuildingCompleted)
                LockStartTickStats();
        }
    }


    /// <summary>
    /// The markers root is switched off in both cases, while its help renderers follow the
    /// requested visibility; the lock indicator is moved into place before it is shown.
    /// </summary>
    public override void SwitchMarkers(bool visible)
    {
        if (_markersRoot != null)
        {
            _markersRoot.gameObject.SetActive(false);
            if (InteractableHelp != null)
                InteractableHelp.enabled = visible;
            if (RHelp != null)
                RHelp.enabled = visible;
        }
        if (LockIndicator != null)
        {
            PlaceLockIndicator();
            LockIndicator.enabled = visible;
            LockIndicator.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Binds the view to a building and does all setup that depends on it: sprite, input/output
    /// geometry, markers, neighbour redraw, sorting layer and bob parameters. Enabling the
    /// component here starts the per-frame Update.
    /// </summary>
    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        _transporter = Building as Transporter;
        hasTransporter = _transporter != null;
        Redraw();

        ResetInputsAndOutputs();
        SetMarkers(Building);
        RefreshNeighbors();
        enabled = true;

        if (building != null)
        {
            gameObject.isStatic = true;
            _sprite.gameObject.isStatic = true;
        }
        // Sorting layer names come from the tile height, clamped at zero; for example, height 2
        // gives "Buildings2" and height -1 gives "Buildings0". Blueprint buildings keep their
        // layer.
        if (_transporter != null && !building.InsideBlueprintScheme)
        {
            _sprite.sortingLayerName = "Buildings" + Mathf.Max(0, ActiveComponent.Model.CurrentData.HeightMap[_transporter.Coordinate.z][_transporter.Coordinate.x, _transporter.Coordinate.y]);
        }
        randomCatBubbleShift = Logic.Random(0, 100);

        // Each view's bob amplitude is the model's base offset scaled by a random factor between
        // 0.8 and 1.2, so adjacent items do not move in lockstep.
        vert = new Vector3(0f, ActiveComponent.Model.StationaryFlucOffset * Random.Range(0.8f, 1.2f), 0f);
        if (_transporter != null)
        {
            // Checkerboard parity: for tile (3,4) the sum 7 is odd, so the amplitude is negated
            // and the item bobs in opposite phase to its neighbours at (3,3) and (4,4).
            if ((_transporter.Coordinate.x + _transporter.Coordinate.y) % 2 == 1)
            {
                vert = vert * -1f;
            }
            fluctuationSpeed = 0.8f * Random.Range(0.8f, 1.2f);
        }
    }

    /// <summary>
    /// Returns the view to its state before AssociateWithBuilding.
    /// </summary>
    public override void Clear()
    {
        dir = Vector3.zero;
        dirZero = true;
        // DropLockStats reads _transporter to find the item layer, so it has to run before the
        // reference is nulled below.
        DropLockStats();
        base.Clear();
        Building = null;
        _transporter = null;
        hasTransporter = false;
        tr = null;
        itemBuffer = null;
        canSend = false;
        hasItemInPlace = false;
        spr = null;
        sendId = 0;
        itemsRecieved = null;
        itemGone = null;
        itemGainedOnThisStateFromBuilding = false;
        _distance.Clear();
        _itemStartPos.Clear();
        _itemEndPos.Clear();
        NotHiddenForOptimization = false;
    }

    /// <summary>
    /// Asks each tile of the 3×3 block around this conveyor, itself included, to refresh so that
    /// neighbouring belt sprites redraw their connections. Then the own item paths are rebuilt.
    /// </summary>
    protected virtual void RefreshNeighbors()
    {
        if (_transporter != null)
        {
            Vector3Int offset = Vector3Int.zero;
            for (int y = -1; y <= 1; y++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    Logic.TryRefresh(new Vector3Int(x, y, 0) + _transporter.Coordinate);
                }
            }
        }
        ResetInputsAndOutputs();
    }

    /// <summary>
    /// A removed conveyor changes which connections its neighbours show, so they are refreshed.
    /// </summary>
    public override void OnBuildingDestroy()
    {
        RefreshNeighbors();
    }

    /// <summary>
    /// Drops item views for a batch that arrived while the conveyor cannot show it: removed by a
    /// manipulator, hidden for optimization, or outputting onto a tile whose state is off. In any
    /// other case the views are left for LockStartTickStats to animate.
    /// </summary>
    public override void OnItemsReceived(List<ItemData> items)
    {
        if (items == null)
        {
            return;
        }
        if (items.Count == 0)
        {
            return;
        }
        // Tiles touched during the last two interaction ticks are skipped completely, so their
        // views are not torn down while the interaction is still being handled.
        if (ActiveComponent.Model.TotalInterractedTilesInTime > 0)
        {
            if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(_transporter.Coordinate))
            {
                return;
            }
            if (ActiveComponent.Model.InterractedInLastTicks[1].Contains(_transporter.Coordinate))
            {
                return;
            }
        }
        if (_transporter.RemovedWithManipulator)
        {
            foreach (var item in items)
            {
                TryToDeleteItemView(item);
            }
            DropLockStats();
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
        if (_transporter.outputOnMap)
        {
            if (!Map.MapLayers[_transporter.outputs[0].z].GetTileState(_transporter.outputs[0]))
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

    /// <summary>
    /// Cleans up the view of an item that left this conveyor. Items that go into a non-conveyor
    /// building or a tunnel have no conveyor view to take them over, so their sprite is removed
    /// here. Items that go to another plain conveyor keep their sprite.
    /// </summary>
    public override void OnItemGone(ItemData item)
    {
        // For the fading case the result depends only on the next building; this early return
        // skips the general per-output cleanup below.
        if (fadeItem[0])
        {
            if (_transporter.next != null)
            {
                if (!_transporter.next.IsTransporter || _transporter.next.IsTunnel())
                {
                    TryToDeleteItemView(item);
                    DropLockStats();
                }
            }
            return;
        }
        if (!NotHiddenForOptimization)
        {
            TryToDeleteItemView(item);
            DropLockStats();
            return;
        }
        if (_transporter.outputOnMap)
        {
            if (!Map.MapLayers[_transporter.outputs[0].z].GetTileState(_transporter.outputs[0]))
            {
                TryToDeleteItemView(item);
                DropLockStats();
                return;
            }
        }
        // The body uses only _transporter.next, so each output repeats the same check; the
        // ContainsKey guards make a second pass find nothing left to remove.
        foreach (Vector3Int outputPositions in _transporter.outputs)
        {
            Building next = _transporter.next;
            if (next != null)
            {
                if (!next.IsTransporter || next.IsTunnel())
                {
                    TryToDeleteItemView(item);
                    DropLockStats();
                    // The sprite may be registered on the conveyor's layer or on the item's own
                    // layer, so both dictionaries are cleared and any live object is given back to
                    // the pool.
                    if (Map.MapLayers[_transporter.Coordinate.z].ItemObjects.ContainsKey(item))
                    {
                        if (Map.MapLayers[_transporter.Coordinate.z].ItemObjects[item] != null)
                            Logic.ReturnItemToPool(Map.MapLayers[_transporter.Coordinate.z].ItemObjects[item].gameObject);
                        Map.MapLayers[_transporter.Coordinate.z].ItemObjects.Remove(item);
                    }
                    // A negative depth has no layer to index, so the second lookup needs z ≥ 0.
                    if (item.Coord.z >= 0)
                    {
                        if (Map.MapLayers[item.Coord.z].ItemObjects.ContainsKey(item))
                        {
                            if (Map.MapLayers[item.Coord.z].ItemObjects[item] != null)
                                Logic.ReturnItemToPool(Map.MapLayers[item.Coord.z].ItemObjects[item].gameObject);
                            Map.MapLayers[item.Coord.z].ItemObjects.Remove(item);
                        }
                    }
                }
            }
        }
    }

    public override void Tick()
    {

    }

    /// <summary>
    /// Records this tick's outcome for the next LockStartTickStats call. The item that left and the
    /// item that arrived are stored in fields here instead of being acted on at once.
    /// </summary>
    public override void EndTick() //в эндтике конвеера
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
        // Read before any early return below, so a departure is still replayed even when the
        // output tile is off.
        itemGone = Building.ItemGone;
        if (_transporter.ItemRecieved != null)
        {
            // The list is created once and then only its single slot is overwritten, to avoid
            // allocating a list every tick.
            if (itemsRecieved == null)
            {
                itemsRecieved = new List<ItemData>();
                itemsRecieved.Add(_transporter.ItemRecieved);
            }
            else
            {
                itemsRecieved[0] = _transporter.ItemRecieved;
            }
        }
        else
        {
            itemsRecieved = null;
        }
        // An output onto a switched-off map tile cannot show movement, so the animation state is
        // dropped right away.
        if (_transporter.outputOnMap && !Map.MapLayers[_transporter.outputs[0].z].GetTileState(_transporter.outputs[0]))
        {
            DropLockStats();
            return;
        }
    }

    /// <summary>
    /// Shared guard: a hidden view or a conveyor removed by a manipulator has nothing to animate,
    /// so the state is cleared and the caller should return.
    /// </summary>
    private bool ReturnIfSmthWrong()
    {
        if (!NotHiddenForOptimization)
        {
            DropLockStats();
            return true;
        }
        if (_transporter.RemovedWithManipulator)
        {
            DropLockStats();
            return true;
        }
        return false;
    }

    private bool itemBufferIsntNull;
    private Dictionary<ItemData, SpriteRenderer> ItemObjectsLevel;
    /// <summary>
    /// Refreshes the tick's item and whether a sprite for it already exists in the layer's item
    /// dictionary. The dictionary reference is cached for the rest of LockStartTickStats.
    /// </summary>
    private void UpdateLockData()
    {
        itemBuffer = _transporter.GetItem();
        itemBufferIsntNull = itemBuffer != null;
        hasItemInPlace = false;
        ItemObjectsLevel = Map.MapLayers[_transporter.Coordinate.z].ItemObjects;
        if (itemBufferIsntNull)
        {
            hasItemInPlace = ItemObjectsLevel.ContainsKey(itemBuffer);
        }
    }

    /// <summary>
    /// If an existing item sprite would be moving onto a switched-off output tile, that sprite is
    /// pooled and unregistered right away, and the caller is told to stop.
    /// </summary>
    private bool ReturnIfHiddenOrOutOfMap()
    {
        if (hasItemInPlace && _transporter.outputOnMap && !Map.MapLayers[_transporter.outputs[0].z].GetTileState(_transporter.outputs[0]))
        {
            var cachedspr = ItemObjectsLevel[itemBuffer];
            if (cachedspr != null)
                Logic.ReturnItemToPool(cachedspr.gameObject);
            ItemObjectsLevel.Remove(itemBuffer);
            DropLockStats();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs at the start of a visual tick to set up this tick's animation. It replays the events
    /// captured in EndTick, runs the abort checks, makes sure the item has a sprite, and snaps the
    /// sprite forward if the tick began a moment ago. TryMoveVisual then animates from the state
    /// left here.
    /// </summary>
    public override void LockStartTickStats()
    {
        if (!hasTransporter)
        {
            return;
        }

        // The next building has to be current before OnItemGone reads _transporter.next.
        _transporter.UpdateNext();
        if (itemGone != null)
        {
            OnItemGone(itemGone);
        }
        if (itemsRecieved != null)
        {
            OnItemsReceived(itemsRecieved);
        }

        if (ReturnIfSmthWrong())
            return;

        // A send that faded into a building last tick leaves a sprite that must not be reused, so
        // it is reset before the new item is looked up.
        if (fadeItem[sendId] && canSend && !itemGainedOnThisStateFromBuilding)
        {
            DropLockStats();
        }

        UpdateLockData();
        if (ReturnIfHiddenOrOutOfMap())
            return;

        // An item handed over by a building this tick is left where it is. The exception is a
        // hand-over from a manipulator, which still goes through the normal placement below.
        itemGainedOnThisStateFromBuilding = _transporter.ItemGainedOnThisStateFromBuilding;
        if (itemGainedOnThisStateFromBuilding && !_transporter.ItemGainedFromManipulator)
            return;

        canSend = _transporter.CanSend;
        if (itemBufferIsntNull)
        {
            bool fromBuilding = false;
            // No sprite registered yet means the item just appeared on this conveyor, so a view is
            // created and later placed at the start point instead of being carried over.
            if (!hasItemInPlace)
            {
                hasItemInPlace = true;
                Logic.CreateItemView(itemBuffer);
                fromBuilding = true;
            }
            // The lookup below depends on the dictionary entry, not on the value returned by
            // CreateItemView; with no entry there is nothing to animate.
            if (!ItemObjectsLevel.ContainsKey(itemBuffer))
            {
                DropLockStats();
                return;
            }
            spr = ItemObjectsLevel[itemBuffer];

            // A stored entry whose Unity object was destroyed compares equal to null, so the entry
            // is replaced with a newly created view.
            if (spr == null)
            {
                ItemObjectsLevel.Remove(itemBuffer);
                spr = Logic.CreateItemView(itemBuffer);
                fromBuilding = true;
            }

            if (spr != null)
            {
                // Items on other depth layers stay hidden but are still tracked.
                spr.enabled = itemBuffer.Coord.z == ActiveComponent.Model.CurrentData.CurDepth;
                tr = spr.transform;
                spr.color = Color.white;
                if (fromBuilding)
                {
                    tr.position = _itemStartPos[sendId];
                    wasFluctuatting = false;
                }
                // If the visual tick started more than 5 ms ago, the sprite jumps part of the way
                // toward the end. With time scale 0.5 and 0.1 s elapsed, the factor is max(0.5,
                // 0.2) = 0.5, so it covers half the remaining offset.
                if (canSend && Time.time - ActiveComponent.Model.TickVisualisationStartTime >= 0.005f)
                {
                    fixedStartPos = true;
                    Vector3 offset = _itemEndPos[sendId] - tr.position;
                    float scale = Mathf.Max(ActiveComponent.Model.SimulationTimeScale, (Time.time - ActiveComponent.Model.TickVisualisationStartTime) / ActiveComponent.Model.SimulationTimeScale);
                    tr.position += offset * scale;
                }
            }
            else
            {
                DropLockStats();
            }
        }
        else
        {
            itemGainedOnThisStateFromBuilding = false;
            DropLockStats();
        }

        // Draws the bubble offset lazily for views whose offset was never set.
        if (randomCatBubbleShift < 0)
        {
            randomCatBubbleShift = Logic.Random(0, 100);
        }
    }

    /// <summary>
    /// Ends the current send. All per-tick flags are cleared and the item sprite is released:
    /// destroyed outright when it was fading into a building, otherwise returned to the pool. In
    /// both cases it is removed from the layer's item dictionary. It is safe to call repeatedly,
    /// since every step is guarded by null checks.
    /// </summary>
    public virtual void DropLockStats()
    {
        fixedStartPos = false;
        itemGone = null;
        hasItemInPlace = false;
        itemsRecieved = null;
        itemGainedOnThisStateFromBuilding = false;
        canSend = false;
        hasItemInPlace = false;
        spr = null;
        dirZero = true;
        // An empty fadeItem list means no outputs were set up, so the sprite is neither destroyed
        // nor pooled here.
        if (fadeItem != null)
        {
            if (fadeItem.Count == 0)
            {
                return;
            }
            if (fadeItem[0] && _transporter != null && _transporter.next != null)
            {
                if (!_transporter.next.IsTransporter || _transporter.next.IsTunnel())
                {
                    if (tr != null)
                    {
                        if (tr.gameObject != null)
                        {
                            // Fading sprites are destroyed instead of pooled; itemBuffer is then
                            // nulled, which makes the pooling block below skip this item.
                            DestroyImmediate(tr.gameObject);
                        }
                        tr = null;
                        if (itemBuffer != null)
                        {
                            if (Map.MapLayers[_transporter.Coordinate.z].ItemObjects.ContainsKey(itemBuffer))
                            {
                                Map.MapLayers[_transporter.Coordinate.z].ItemObjects.Remove(itemBuffer);
                            }
                        }
                        itemBuffer = null;
                    }
                }
            }
        }

        // The dictionary entry is removed even when no transform is held, so a stale entry cannot
        // point at a pooled object.
        if (itemBuffer != null)
        {
            if (tr != null)
            {
                if (tr.gameObject != null)
                {
                    Logic.ReturnItemToPool(tr.gameObject);
                }
            }
            Map.MapLayers[_transporter.Coordinate.z].ItemObjects.Remove(itemBuffer);
        }
        itemBuffer = null;
        tr = null;
    }

    /// <summary>
    /// Attaches at most one speech bubble to a cat item; the child-count check stops a second
    /// bubble while one is still alive. Pending one-shot reactions win in a fixed order (not
    /// interested, no upsale, too much advertising, too expensive). Each reaction clears its own
    /// flag so it shows once and lives 1.3 s. Otherwise random chatter may appear on the conveyor's
    /// 100-tick slot.
    /// </summary>
    private void TrySpawnBubble()
    {
        if (tr.childCount == 0 && itemBuffer.IsCatData())
        {
            CatData cat = itemBuffer as CatData;
            // A cat marked for a new visual gets its sprite regenerated once, and the flag is
            // cleared.
            if (cat.RedrawVisual)
            {
                cat.RedrawVisual = false;
                tr.GetComponent<SpriteRenderer>().sprite = Logic.GenerateCatSprite(cat, false);
            }

            // Every call reserves two sorting orders, base for the bubble frame and base+1 for its
            // content, so later bubbles draw above earlier ones.
            ActiveComponent.Model.NextBubbleBaseSortingLayer += 2;

            if (!string.IsNullOrEmpty(cat.NotInterestedInSideShop))
            {
                GameObject cattalk = Logic.InstantiatePrefab("FX/CatBubbleEmotion");
                cattalk.transform.SetParent(tr);
                cattalk.transform.localPosition = Vector3.zero;
                Transform ti = cattalk.transform.Find("NotInterested");
                ti.gameObject.SetActive(true);
                Component component = ti.transform.Find("Wtf");
                Sprite sprite = Logic.GetItemSprite(cat.NotInterestedInSideShop);
                SpriteRenderer spriteR = component.GetComponent<SpriteRenderer>();
                spriteR.sprite = sprite;
                // Scales the icon to a 64-pixel width: a 128-pixel-wide texture gets half its
                // scale, a 32-pixel one double.
                component.transform.localScale *= (64f / sprite.texture.width);
                Destroy(cattalk, 1.3f);
                cat.NotInterestedInSideShop = string.Empty;

                cattalk.transform.Find("Bubble").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer;
                spriteR.sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;
                ti.Find("Text").GetComponent<MeshRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;

                return;
            }

            if (!string.IsNullOrEmpty(cat.NotPossibleUpsale))
            {
                GameObject cattalk = Logic.InstantiatePrefab("FX/CatBubbleEmotion");
                cattalk.transform.SetParent(tr);
                cattalk.transform.localPosition = Vector3.zero;
                Transform ti = cattalk.transform.Find("Facepalm");
                ti.gameObject.SetActive(true);
                Component component = ti.transform.Find("Item");
                Sprite sprite = Logic.GetItemSprite(cat.NotPossibleUpsale);
                component.GetComponent<SpriteRenderer>().sprite = sprite;
                component.transform.localScale *= (64f / sprite.texture.width);
                Destroy(cattalk, 1.3f);
                cat.NotPossibleUpsale = string.Empty;

                cattalk.transform.Find("Bubble").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer;
                component.GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;
                ti.Find("Emotion").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;

                return;
            }

            if (cat.SideShopTooMuchAdv)
            {
                GameObject cattalk = Logic.InstantiatePrefab("FX/CatBubbleEmotion");
                cattalk.transform.SetParent(tr);
                cattalk.transform.localPosition = Vector3.zero;
                cattalk.transform.Find("Adv").gameObject.SetActive(true);
                Destroy(cattalk, 1.3f);
                cat.SideShopTooMuchAdv = false;

                cattalk.transform.Find("Bubble").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer;
                cattalk.transform.Find("Adv").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;
                cattalk.transform.Find("Adv").Find("Image").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;

                return;
            }

            if (cat.SideShopTooMuchCost)
            {
                GameObject cattalk = Logic.InstantiatePrefab("FX/CatBubbleEmotion");
                cattalk.transform.SetParent(tr);
                cattalk.transform.localPosition = Vector3.zero;
                cattalk.transform.Find("Money").gameObject.SetActive(true);
                Destroy(cattalk, 1.3f);
                cat.SideShopTooMuchCost = false;

                cattalk.transform.Find("Bubble").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer;
                cattalk.transform.Find("Money").Find("Money").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;
                cattalk.transform.Find("Money").Find("Emotion").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;

                return;
            }

            // Past the configured zoom threshold, chatter is much rarer and uses icon bubbles
            // instead of text.
            bool SuperZoom = ActiveComponent.Controller.Camera.GetZoom() > ActiveComponent.StaticData.Settings.CatZoomLock;

            lastTimerCatTalkBigZoom = Time.timeSinceLevelLoad;

            // Chatter is only tried on the tick where (tick + randomCatBubbleShift) is a multiple
            // of 100. With shift 37, that is ticks 63, 163, 263 and so on.
            int spawnTimerCat = 100;
            if (randomCatBubbleShift < 0)
            {
                randomCatBubbleShift = Logic.Random(0, spawnTimerCat);
            }
            if ((ActiveComponent.Model.CurrentData.Tick + randomCatBubbleShift) % spawnTimerCat == 0)
            {
                // A pending chat message always passes; otherwise there is a 10% chance at normal
                // zoom, or 0.2% past the zoom threshold while the player has been standing for
                // less than a second.
                if (ActiveComponent.Model.TwitchTalkQueue.Count > 0 || (!SuperZoom && Logic.Random(0f, 1f) < 0.1f || (SuperZoom && Logic.Random(0f, 1f) < 0.002f && ActiveComponent.Controller.Player.StandingTimer < 1f)))
                {
                    CatType catType = ActiveComponent.StaticData.CatTypes.Find(i => i.Id == cat.BaseCat.Id);
                    string phrase = string.Empty;
                    bool eventcat = false;
                    // During an active event, 30% of chatter uses the event's phrase set.
                    if (Program.EventActive && Logic.Random(0f, 1f) < 0.3f)
                    {
                        eventcat = true;
                    }

                    bool TwitchCat = false;
                    // Past the zoom threshold, queued chat is always used; otherwise it is a coin
                    // flip.
                    if (SuperZoom && ActiveComponent.Model.TwitchTalkQueue.Count > 0)
                    {
                        TwitchCat = true;
                    }
                    else if (ActiveComponent.Model.TwitchTalkQueue.Count > 0 && Logic.Random(0f, 1f) < 0.5f)
                    {
                        TwitchCat = true;
                    }

                    if (TwitchCat)
                    {
                        // Destroyed bubbles compare equal to null, so they are pruned (stepping i
                        // back after each removal) before the live count is checked against the
                        // cap.
                        for (int i = 0; i < ActiveComponent.Model.TwitchChatBubbles.Count; i++)
                        {
                            if (ActiveComponent.Model.TwitchChatBubbles[i] == null)
                            {
                                ActiveComponent.Model.TwitchChatBubbles.RemoveAt(i);
                                i--;
                            }
                        }
                        // At the cap the cat falls back to ordinary phrases, and the queued chat
                        // message stays queued.
                        if (ActiveComponent.Model.TwitchChatBubbles.Count >= ActiveComponent.Model.GlobalData.TwitchData.MaxCatTalkPhrases)
                        {
                            TwitchCat = false;
                        }
                    }

                    List<string> phraseList = null;
                    if (!TwitchCat)
                    {
                        if (eventcat)
                        {
                            phraseList = new List<string>(TextResources.GetString(Program.CurrentEvent.Id + "_CAT_TALK").Split(';'));
                        }
                        else
                        {
                            // The cat type's Talk field lists text keys separated by ';'. One key
                            // is chosen at random, and its localized text is split on ';' into
                            // candidate phrases.
                            phraseList = new List<string>(TextResources.GetString(catType.Talk.Split(';').GetRandomItem().ToString()).Split(';'));
                        }
                    }
                    else
                    {
                        // Chat messages are used first in, first out: TwitchTalkList holds the
                        // order and TwitchTalkQueue holds the text by key; both lose the head
                        // together.
                        phraseList = new List<string>();
                        phraseList.Add(ActiveComponent.Model.TwitchTalkQueue[ActiveComponent.Model.TwitchTalkList[0]]);
                        ActiveComponent.Model.TwitchTalkQueue.Remove(ActiveComponent.Model.TwitchTalkList[0]);
                        ActiveComponent.Model.TwitchTalkList.RemoveAt(0);
                    }

                    // No candidates, or an empty chosen phrase, means no bubble this time.
                    if (phraseList.Count == 0)
                    {
                        return;
                    }

                    phrase = phraseList.GetRandomItem().ToString();
                    if (phrase.Length == 0)
                    {
                        return;
                    }

                    GameObject catTransporter = null;

                    // Zoomed-out chatter shows a random icon for 5 s instead of text; chat
                    // messages always use the text bubble.
                    if (SuperZoom & !TwitchCat)
                    {
                        catTransporter = Logic.InstantiatePrefab("FX/CatBubbleBigZoomFX");
                        catTransporter.transform.SetParent(tr);
                        catTransporter.transform.localPosition = Vector3.zero;
                        catTransporter.transform.Find("Bubble").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer;
                        catTransporter.transform.Find("Icon").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;
                        catTransporter.transform.Find("Icon").GetComponent<SpriteRenderer>().sprite = Logic.GetTandomBigZoomCatIcon();
                        Destroy(catTransporter, 5f);
                    }
                    else
                    {
                        catTransporter = Logic.InstantiatePrefab("FX/CatBubbleFX");
                        catTransporter.transform.SetParent(tr);
                        catTransporter.transform.localPosition = Vector3.zero;
                        TMPro.TMP_Text tMP_Text = catTransporter.GetComponentInChildren<TMPro.TMP_Text>();
                        float multiplicator = 1f;
                        tMP_Text.text = phrase;
                        // Long phrases stay up longer: each character past 20 adds 15%, so a
                        // 30-character phrase gets 1 + 0.15 × 10 = 2.5, or 12.5 s.
                        int maxsymb = 20;
                        if (phrase.Length > maxsymb)
                        {
                            multiplicator += 0.15f * (phrase.Length - maxsymb);
                        }

                        catTransporter.transform.Find("Bubble").GetComponent<SpriteRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer;
                        tMP_Text.transform.GetComponent<MeshRenderer>().sortingOrder = ActiveComponent.Model.NextBubbleBaseSortingLayer + 1;

                        Destroy(catTransporter, 5f * multiplicator);
                    }

                    // Chat bubbles are tracked so the cap above can count the live ones.
                    if (TwitchCat)
                    {
                        ActiveComponent.Model.TwitchChatBubbles.Add(catTransporter);
                    }
                }
            }
        }
    }

    private bool wasFluctuatting = false;
    private float startFluctuatingTimer;

    /// <summary>
    /// Per-frame animation of the held item. It runs a chain of checks that call DropLockStats on
    /// any inconsistency, then slides the item when it can send, or bobs it in place when it
    /// cannot.
    /// </summary>
    private void TryMoveVisual()
    {
        // Empty path lists mean ResetInputsAndOutputs has not run for a transporter, so there is
        // no path to follow.
        if (_itemEndPos.Count == 0)
        {
            return;
        }
        // A sprite that was deactivated, for example after being pooled elsewhere, or one whose
        // item is gone, is no longer this conveyor's to move.
        if (tr != null)
        {
            if(!tr.gameObject.activeSelf || itemBuffer == null)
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
        if (_transporter != null && _transporter.RemovedWithManipulator)
        {
            DropLockStats();
            return;
        }
        // Items handed over from a building this tick are left where LockStartTickStats put them.
        if (itemGainedOnThisStateFromBuilding && spr != null)
        {
            return;
        }
        if (hasItemInPlace && !itemGainedOnThisStateFromBuilding && itemBuffer != null && tr != null && spr != null && tr.gameObject.activeSelf)
        {
            if (_transporter.outputOnMap)
            {
                if (!Map.MapLayers[_transporter.Coordinate.z].GetTileState(_transporter.outputs[0]))
                {
                    DropLockStats();
                    return;
                }
            }
            // One-time setup on the first animated frame of a send.
            if (!fixedStartPos)
            {
                spr.enabled = itemBuffer.Coord.z == ActiveComponent.Model.CurrentData.CurDepth;
                spr.color = Color.white;
                fixedStartPos = true;
            }
            if (canSend)
            {
                wasFluctuatting = false;
                // Interpolates while more than 5 ms of the tick remain, then snaps to the end
                // point so the sprite lands exactly.
                if (ActiveComponent.Model.SimulationTimeScale - (Time.time - ActiveComponent.Model.TickVisualisationStartTime) >= 0.005f)
                {
                    // Velocity is the full start-to-end offset divided by the tick length. With
                    // offset (1, 0.5) and time scale 0.5 it is (2, 1), so after 0.25 s the item
                    // sits at start + (0.5, 0.25).
                    if (dirZero)
                    {
                        dirZero = false;
                        dir = _itemEndPos[sendId] - _itemStartPos[sendId];
                        elementVelocity = dir / ActiveComponent.Model.SimulationTimeScale;
                        // A zero time scale would give infinite or NaN components, which would
                        // corrupt the transform position, so the item stays still instead.
                        if (float.IsNaN(elementVelocity.x) || float.IsNaN(elementVelocity.y) ||
                            float.IsInfinity(elementVelocity.x) || float.IsInfinity(elementVelocity.y))
                        {
                            elementVelocity = Vector3.zero;
                        }

                        // Zeroing z keeps the start point's depth for the whole move.
                        elementVelocity.z = 0;
                    }

                    if (!spr.enabled)
                    {
                        spr.enabled = true;
                    }
                    tr.position = _itemStartPos[sendId] + elementVelocity * (Time.time - ActiveComponent.Model.TickVisualisationStartTime);
                }
                else
                {
                    tr.position = _itemEndPos[sendId];
                }
                // Restores the fade flags if something reset them, before they are indexed below.
                if (fadeItem == null)
                {
                    UpdateNextTransportersStatus();
                }
                if (fadeItem[sendId])
                {
                    Color a = spr.color;
                    // Alpha follows 1 − elapsed/tickLength, so with a 0.5 s tick it is 0.5 at 0.25
                    // s. It is only ever lowered; a value that is not lower than the current alpha
                    // sets it straight to 0.
                    float newa = 1f - (Time.time - ActiveComponent.Model.TickVisualisationStartTime) / (ActiveComponent.Model.SimulationTimeScale);
                    if (newa < a.a)
                    {
                        a.a = newa;
                    }
                    else
                    {
                        a.a = 0f;
                    }

                    spr.color = a;
                }
                else
                {
                    // A partly transparent sprite on a non-fading send is left over from an
                    // earlier fade, so it is released instead of shown.
                    if (spr.color.a != 1f)
                    {
                        DropLockStats();
                        return;
                    }
                    TrySpawnBubble();
                }
            }
            else
            {
                // The bob phase restarts from zero each time an item begins to wait, so it starts
                // from the rest position.
                if (!wasFluctuatting)
                {
                    startFluctuatingTimer = Time.time;
                    wasFluctuatting = true;
                }
                // Vertical bob around the start point, sin(elapsed × speed × π) × vert; with speed
                // 0.8, elapsed 0.625 s gives sin(π/2) = 1, the top of the swing.
                tr.position = _itemStartPos[sendId] + vert * Mathf.Sin((Time.time - startFluctuatingTimer) * fluctuationSpeed * Mathf.PI);
                TrySpawnBubble();
            }
        }
    }

    private void Update()
    {
        TryMoveVisual();
    }

    /// <summary>
    /// Views without data are skipped. Splitter variants also run the base refresh, and every
    /// refresh rebuilds the belt sprite.
    /// </summary>
    public override void Refresh()
    {
        if (_data == null)
        {
            return;
        }
        if (_data.Id.Contains("SPLITTER"))
        {
            base.Refresh();
        }
        Redraw();
    }
    /// <summary>
    /// After the conveyor moves, its start and end points change, so the cached velocity must be
    /// recomputed.
    /// </summary>
    public override void ForceRedrawAfterRelocation()
    {
        dirZero = true;
        ForceRedraw();
    }
    public override void ForceRedraw()
    {
        base.ForceRedraw();
        ResetInputsAndOutputs();
    }

    /// <summary>
    /// Rebuilds the per-output start and end points and clears the cached motion. Each output gets
    /// one entry in _itemStartPos, _itemEndPos and _distance. fadeItem is nulled first and then
    /// refilled, but only when a transporter is attached.
    /// </summary>
    protected virtual void ResetInputsAndOutputs()
    {
        int type = 0;
        dir = Vector3.zero;
        dirZero = true;
        elementVelocity = Vector3.zero;
        _itemEndPos = new List<Vector3>();
        _itemStartPos = new List<Vector3>();
        _distance = new List<float>();
        fadeItem = null;
        if (_transporter == null)
        {
            return;
        }
        
        UpdateNextTransportersStatus();

        // For each output the item starts at the conveyor's own centre, or, on a multi-tile
        // conveyor, one tile back from the output against its angle. It then travels one world
        // unit toward the output tile's centre.
        foreach (var outp in _transporter.outputs)
        {
            Vector3 endPoint = Logic.GetWorldPosition(outp);
            Vector3Int startPos = outp;
            // The angle codes line up with the sprite directions: 0 outputs toward +x, so the
            // start steps to x−1; 1 outputs toward −y, so it steps to y+1; and so on.
            if (_transporter.tiles.Length > 1)
            {
                switch (_transporter.Angle)
                {
                    default:
                        break;
                    case 0:
                        startPos.x--;
                        break;
                    case 1:
                        startPos.y++;
                        break;
                    case 2:
                        startPos.x++;
                        break;
                    case 3:
                        startPos.y--;
                        break;
                }
            }
            else
            {
                startPos = _transporter.Coordinate;
            }

            Vector3 startPoint = Logic.GetWorldPosition(startPos);
            // The end point is the start plus a unit vector toward the output. With start (0,0)
            // and output at (2,0), the end is (1,0), not the output's centre.
            Vector3 midPoint = startPoint + (endPoint - startPoint).normalized;

            // Even angles get the model's vertical item offset at the start point, to match the
            // belt art for that orientation.
            if (_transporter.Angle % 2 == 0)
            {
                startPoint.y += ActiveComponent.Model.VerticalItemOffset;
            }

            // The building on the first output decides the end-point offset for every entry: a
            // non-conveyor or an even-angle conveyor gets the same vertical lift.
            Vector3Int outpoint = _transporter.outputs[0];
            if (Logic.IsOnMap(outpoint))
            {
                Building bld = Map.MapLayers[outpoint.z].Buildings[outpoint.x, outpoint.y];
                if (bld != null)
                {
                    if (!bld.IsTransporter || bld.Angle % 2 == 0)
                    {
                        midPoint.y += ActiveComponent.Model.VerticalItemOffset;
                    }
                }
            }

            _itemEndPos.Add(midPoint);
            _itemStartPos.Add(startPoint);
            _distance.Add(Vector3.Distance(startPoint, midPoint));
            type++;
        }
    }

    /// <summary>
    /// Builds the sprite-name suffix for a conveyor at buildingCoord whose output tile is
    /// checkCoord. The first character gives the output direction: 0 is +x, 1 is −y, 2 is −x, 3 is
    /// +y. Then "_0", "_1" or "_2" is appended for each neighbour in the order +x, −y, −x, +y,
    /// where _1 marks one link (feeds in, or is the output) and _2 marks both. Example: output to
    /// +x into a plain conveyor, with a conveyor at −x feeding in, gives "0_1_0_1_0".
    /// </summary>
    private string RedrawInCoordinate(Vector3Int buildingCoord, Vector3Int checkCoord)
    {
        List<Vector3Int> neighboursCoord = new List<Vector3Int>();
        neighboursCoord.Add(new Vector3Int(1, 0, 0));
        neighboursCoord.Add(new Vector3Int(0, -1, 0));
        neighboursCoord.Add(new Vector3Int(-1, 0, 0));
        neighboursCoord.Add(new Vector3Int(0, 1, 0));

        string spriteName = "";
        if (checkCoord.x > buildingCoord.x)
        {
            spriteName = "0";
        }
        else if (checkCoord.x < buildingCoord.x)
        {
            spriteName = "2";
        }
        else if (checkCoord.y > buildingCoord.y)
        {
            spriteName = "3";
        }
        else
        {
            spriteName = "1";
        }

        foreach (var item in neighboursCoord)
        {
            Vector3Int t = buildingCoord + item;
            if (t.x >= 0 && t.x < Map.MapLayers[buildingCoord.z].Width && t.y >= 0 && t.y < Map.MapLayers[buildingCoord.z].Height)
            {
                // Neighbouring plain conveyors: _2 when it feeds this tile and is also the output
                // target, _1 when only one of the two holds.
                if (Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y] != null && Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y].Data.Id == "TRANSPORTER")
                {
                    Transporter t2 = Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y] as Transporter;
                    if (t2.outputs[0] == buildingCoord && checkCoord == t)
                    {
                        spriteName += "_2";
                    }
                    else if (t2.outputs[0] == buildingCoord || checkCoord == t)
                    {
                        spriteName += "_1";
                    }
                    else
                    {
                        spriteName += "_0";
                    }
                }
                else
                {
                    // Non-conveyor neighbours: an input link is the output tile holding a building
                    // that accepts conveyors, and an output link is a neighbour whose outputs
                    // include this tile.
                    bool hasOutputsHere = false;
                    bool hasInputHere = false;

                    // Unless the brush is ignored, the building being placed (not a tunnel) counts
                    // too, so belts show their links to the preview before it is built.
                    if (!ActiveComponent.Controller.MapController.IgnoreBrush)
                    {
                        hasInputHere = checkCoord == t && Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y] != null && Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y].Data.TransporterConnect;
                        if (ActiveComponent.Controller.MapController.CurrentData != null && ActiveComponent.Controller.MapController.Outputs != null)
                        {
                            if (!ActiveComponent.Controller.MapController.CurrentData.Id.Contains("TUNNEL"))
                            {
                                foreach (Vector3Int tile in ActiveComponent.Controller.MapController.Tiles)
                                {
                                    if (hasInputHere && hasOutputsHere)
                                    {
                                        break;
                                    }
                                    if (!hasInputHere)
                                    {
                                        hasInputHere = t == checkCoord && checkCoord == tile && ActiveComponent.Controller.MapController.CurrentData.TransporterConnect;
                                    }
                                    if (tile == t && !hasOutputsHere)
                                    {
                                        foreach (var outply in ActiveComponent.Controller.MapController.Outputs)
                                        {
                                            if (outply == buildingCoord)
                                            {
                                                hasOutputsHere = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        hasInputHere = checkCoord == t && Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y] != null && Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y].Data.TransporterConnect;
                    }
                    // Manipulators are left out of the output check even when one of their outputs
                    // points at this tile.
                    Building checkBuilding = Map.MapLayers[buildingCoord.z].Buildings[t.x, t.y];
                    if (checkBuilding != null && checkBuilding.outputs != null && checkBuilding.outputs.Length > 0 && !checkBuilding.Data.Id.Contains("MANIPULATOR"))
                    {
                        foreach (Vector3Int outply in checkBuilding.outputs)
                        {
                            if (outply == buildingCoord)
                            {
                                hasOutputsHere = true;
                                break;
                            }
                        }
                    }

                    if (hasInputHere && hasOutputsHere)
                    {
                        spriteName += "_2";
                    }
                    else if (hasInputHere || hasOutputsHere)
                    {
                        spriteName += "_1";
                    }
                    else
                    {
                        spriteName += "_0";
                    }
                }
            }
            else
            {
                spriteName += "_0";
            }
        }
        return spriteName;
    }

    /// <summary>
    /// Same naming scheme as RedrawInCoordinate, but neighbours come from the blueprint scheme's
    /// coordinate table and the placement preview is not consulted.
    /// </summary>
    private string RedrawInCoordinateFromScheme(Vector3Int buildingCoord, Vector3Int checkCoord)
    {
        List<Vector3Int> neighboursCoord = new List<Vector3Int>();
        neighboursCoord.Add(new Vector3Int(1, 0, 0));
        neighboursCoord.Add(new Vector3Int(0, -1, 0));
        neighboursCoord.Add(new Vector3Int(-1, 0, 0));
        neighboursCoord.Add(new Vector3Int(0, 1, 0));

        string spriteName = "";
        if (checkCoord.x > buildingCoord.x)
        {
            spriteName = "0";
        }
        else if (checkCoord.x < buildingCoord.x)
        {
            spriteName = "2";
        }
        else if (checkCoord.y > buildingCoord.y)
        {
            spriteName = "3";
        }
        else
        {
            spriteName = "1";
        }

        foreach (var item in neighboursCoord)
        {
            Vector3Int t = buildingCoord + item;
            // Coordinates outside the scheme count as having no link.
            if (!Scheme.BuildingsByCoord.ContainsKey(t))
            {
                spriteName += "_0";
                continue;
            }

            Building buildingInScheme = Scheme.BuildingsByCoord[t];
            if (buildingInScheme != null && buildingInScheme.Data.Id == "TRANSPORTER")
            {
                Transporter t2 = buildingInScheme as Transporter;
                if (t2.outputs[0] == buildingCoord && checkCoord == t)
                {
                    spriteName += "_2";
                }
                else if (t2.outputs[0] == buildingCoord || checkCoord == t)
                {
                    spriteName += "_1";
                }
                else
                {
                    spriteName += "_0";
                }
            }
            else
            {
                Building checkBuilding = buildingInScheme;
                bool hasOutputsHere = false;
                bool hasInputHere = false;
                hasInputHere = checkCoord == t && checkBuilding != null && checkBuilding.Data.TransporterConnect;
                if (checkBuilding != null && checkBuilding.outputs != null && checkBuilding.outputs.Length > 0 && !checkBuilding.Data.Id.Contains("MANIPULATOR"))
                {
                    foreach (Vector3Int outply in checkBuilding.outputs)
                    {
                        if (outply == buildingCoord)
                        {
                            hasOutputsHere = true;
                            break;
                        }
                    }
                }

                if (hasInputHere && hasOutputsHere)
                {
                    spriteName += "_2";
                }
                else if (hasInputHere || hasOutputsHere)
                {
                    spriteName += "_1";
                }
                else
                {
                    spriteName += "_0";
                }
            }
        }
        return spriteName;
    }

    /// <summary>
    /// Rebuilds the item paths and picks the belt sprite. A placed conveyor uses its own coordinate
    /// and first output, checked against the map or, inside a blueprint, the scheme. A preview with
    /// no transporter uses the build cursor, the current depth and the rotation state to find its
    /// output tile.
    /// </summary>
    protected override void Redraw()
    {
        string spriteName = "";
        dir = Vector3.zero;
        dirZero = true;
        if (_transporter != null)
        {
            ResetInputsAndOutputs();
        }
        Vector3Int buildingCoord = Vector3Int.zero;
        if (_transporter != null)
        {
            if (!_transporter.InsideBlueprintScheme)
            {
                spriteName = RedrawInCoordinate(_transporter.Coordinate, _transporter.outputs[0]);
            }
            else
            {
                spriteName = RedrawInCoordinateFromScheme(_transporter.Coordinate, _transporter.outputs[0]);
            }
        }
        else
        {
            buildingCoord = ActiveComponent.Controller.MapController.BuildCoordinate;
            buildingCoord.z = ActiveComponent.Model.CurrentData.CurDepth;
            Vector3Int checkCoord = buildingCoord;
            // Rotation states use the same direction order as the name's first character: 0 is
            // right, 1 is down, 2 is left, 3 is up.
            switch (ActiveComponent.Controller.MapController.AngleState)
            {
                case 0:
                    checkCoord += Vector3Int.right;
                    break;
                case 1:
                    checkCoord += Vector3Int.down;
                    break;
                case 2:
                    checkCoord += Vector3Int.left;
                    break;
                case 3:
                    checkCoord += Vector3Int.up;
                    break;
            }
            spriteName = RedrawInCoordinate(buildingCoord, checkCoord);
        }

        // The final sprite key is "TRANSPORTER_" followed by the direction/neighbour code built
        // above.
        _sprite.sprite = Logic.GetBuildingSprite("TRANSPORTER_" + spriteName);
        UpdateNextTransportersStatus();
        SetScale();
    }

    /// <summary>
    /// Rebuilds fadeItem with one flag per output: true only when a building whose id is not
    /// "TRANSPORTER" stands on that output tile. An empty tile or an off-map output gives false, so
    /// the item slides instead of fading.
    /// </summary>
    public virtual void UpdateNextTransportersStatus()
    {
        if (_transporter != null)
        {
            fadeItem = new List<bool>();
            foreach (Vector3Int outply in _transporter.outputs)
            {
                if (Logic.IsOnMap(outply))
                {
                    Building building = Map.MapLayers[outply.z].Buildings[outply.x, outply.y];
                    if (building == null)
                    {
                        fadeItem.Add(false);
                    }
                    else
                    {
                        fadeItem.Add(building.Data.Id != "TRANSPORTER");
                    }
                }
                else
                {
                    fadeItem.Add(false);
                }
            }
        }
    }
}
