/*
 * Draws the trade-port building: its sprite, per-receipt output markers, the zeppelin, and the
 * items it hands to neighbouring tiles. AssociateWithBuilding binds the view to a TradePort and
 * runs NextRecalc, which builds one item sprite per output and works out where it starts and ends.
 * Each simulation step, LockStartTickStats resets the items that can be sent to their start
 * points. TryMoveVisual then slides them to their end points over SimulationTimeScale seconds
 * while fading them in. The per-output lists (CanSend, _itemStartPos, _itemEndPos, OutItems,
 * lastItemSprite) are parallel and indexed by output number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TRADE_PORT_ViewController : BuildingViewController
{
    [SceneBind("OutItem")] public SpriteRenderer OutItemPrefab;
    /// <summary>
    /// Marker renderers under OutIndicators/&lt;angle&gt;/&lt;output&gt;, one per building output,
    /// filled in AssociateWithBuilding.
    /// </summary>
    List<SpriteRenderer> outItemMarkers = new List<SpriteRenderer>();
    [SceneBind("OutIndicators")] protected RectTransform OutIndicators;
    /// <summary>
    /// Child renderers named "0" to "3", one per rotation; only used to read the dock position and
    /// are kept hidden.
    /// </summary>
    List<SpriteRenderer> outOfBorderDocs = new List<SpriteRenderer>();
    /// <summary>
    /// World position of the dock child for the current angle, used as the zeppelin's route point.
    /// </summary>
    Vector3 outDockPosition = Vector3.zero;

    [SceneBind("Zeppelin", true)] private ZeppelinViewController Zeppelin;

    private TradePort port;
    private float startTime;
    /// <summary>
    /// Output item renderers. Index 0 is OutItemPrefab itself and the rest are clones made in
    /// NextRecalc.
    /// </summary>
    private List<SpriteRenderer> OutItems = new List<SpriteRenderer>();
    private List<bool> showOutItemMove = new List<bool>();
    protected List<Vector3> _itemEndPos = new List<Vector3>();
    public List<Vector3> _itemStartPos = new List<Vector3>();
    /// <summary>
    /// A single velocity shared by all items, set from the last output computed in
    /// RecalStartEndPos.
    /// </summary>
    private Vector3 elementVelociy = Vector3.zero;
    public List<bool> CanSend = new List<bool>();
    /// <summary>
    /// Item key last used to scale each output's sprite, so the scale is only recomputed when the
    /// key changes.
    /// </summary>
    private List<string> lastItemSprite = new List<string>();
    public bool atLeastOneRecalc = false;
    /// <summary>
    /// Set by LockStartTickStats; makes the next TryMoveVisual pass snap items to their start
    /// before they move.
    /// </summary>
    private bool moveOutItemToStartPos = false;

    public override void AssociateWithBuilding(Building b)
    {
        base.AssociateWithBuilding(b);
        port = b as TradePort;

        // Children are looked up by the names "0" to "3"; a missing child would make GetComponent
        // throw here.
        outOfBorderDocs.Clear();
        for (int i = 0; i < 4; i++)
        {
            outOfBorderDocs.Add(gameObject.transform.Find(i.ToString()).GetComponent<SpriteRenderer>());
        }
        if (b != null)
        {
            for (int i = 0; i < 4; i++)
            {
                // Only the indicator group that matches the building's rotation stays visible.
                OutIndicators.Find(i.ToString()).gameObject.SetActive(i == b.Angle);
                outOfBorderDocs.Add(gameObject.transform.Find(i.ToString()).GetComponent<SpriteRenderer>());
            }
            for (int i = 0; i < 4; i++)
            {
                outOfBorderDocs[i].gameObject.SetActive(false);
            }

            for (int i = 0; i < b.outputs.Length; i++)
            {
                outItemMarkers.Add(OutIndicators.Find(b.Angle.ToString()).Find(i.ToString()).GetComponent<SpriteRenderer>());
            }

            _sprite.sortingLayerName = "Buildings1";
        }
        foreach (var docs in outOfBorderDocs)
        {
            docs.gameObject.SetActive(false);
        }

        // The zeppelin stays hidden until BuildigPlacedOnMap initialises it.
        Zeppelin.gameObject.SetActive(false);
        NextRecalc();
    }


    

    protected override void Redraw()
    {
        if (acEnabled == false)
        {
            return;
        }

        if (Building != null && animatedSprite != null)
        {
            animatedSprite.enabled = true;
            animatedSprite.PlayLoop();
        }

        // Static sprite work runs when there is no animated sprite, or when the view is a
        // placement preview with no building yet.
        if ((animatedSprite == null) || (ActiveComponent.Controller.isInited &&
                                         ActiveComponent.Controller.MapController.CurrentData != null &&
                                         Building == null))
        {
            if (_sprite != null)
            {
                foreach (var docs in outOfBorderDocs)
                {
                    docs.gameObject.SetActive(false);
                }


                if (Building != null)
                {
                    OutIndicators.gameObject.SetActive(true);

                    // The sprite key combines building id and transaction id, for example
                    // "<id>_<transactionId>_DISABLED" for a port never opened. If that sprite is
                    // missing, it falls back to the plain building id with the same suffix.
                    var id = Building.Data.Id + "_" + (Building as TradePort).Transactions.Id;
                    if ((Building as TradePort).TradePortWasNeverOpened)
                    {
                        id += "_DISABLED";
                    }

                    _sprite.sprite = Logic.GetBuildingSpriteWithRotation(id, Building.Angle);
                    if (_sprite.sprite == null)
                    {
                        id = Building.Data.Id;
                        if ((Building as TradePort).TradePortWasNeverOpened)
                        {
                            id += "_DISABLED";
                        } 
                        
                        _sprite.sprite = Logic.GetBuildingSpriteWithRotation(id, Building.Angle);
                    }

                    _sprite.sortingOrder = 5;
                    SetScale(false);

                    // Transactions receipts
                    for (int i = 0; i < port.Transactions.ReceiptsByTier[port.Transactions.ActiveTier].Count; i++)
                    {
                        outItemMarkers[i].gameObject.SetActive(!port.Transactions.ReceiptsByTier[port.Transactions.ActiveTier][i].Paused);
                        var markerKey = "PortMarkers/" +
                                        port.Transactions.ReceiptsByTier[port.Transactions.ActiveTier][i].Output.First + "_MARKER";
                        outItemMarkers[i].sprite = Logic.GetMarker(markerKey);
                    }

                    // Markers beyond the active tier's receipt count are hidden so stale icons
                    // from another tier do not show.
                    for (int i = port.Transactions.ReceiptsByTier[port.Transactions.ActiveTier].Count;
                         i < port.outputs.Length;
                         i++)
                    {
                        outItemMarkers[i].gameObject.SetActive(false);
                    }

                    // The dock child is switched on only long enough to copy the sprite and read
                    // its world position, then hidden again.
                    outOfBorderDocs[Building.Angle].gameObject.SetActive(true);
                    outOfBorderDocs[Building.Angle].sprite = _sprite.sprite;
                    outDockPosition = outOfBorderDocs[Building.Angle].transform.position;
                    outOfBorderDocs[Building.Angle].gameObject.SetActive(false);



                    return;
                }

                // No building: preview mode, sprite taken from the map controller's current data
                // and rotation.
                OutIndicators.gameObject.SetActive(false);

                var key = ActiveComponent.Controller.MapController.CurrentData.Id;
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(key, ActiveComponent.Controller.MapController.AngleState);
                SetScale(false);
            }
        }
    }

    public override void BuildigPlacedOnMap()
    {
        outDockPosition = outOfBorderDocs[Building.Angle].transform.position;
                
        Zeppelin.Init();
        // The route direction points from the building centre out to the dock.
        Zeppelin.SetCurRoute(outDockPosition, outDockPosition - this.transform.position);
    }



    

    public override void SwitchMarkers(bool visible)
    {
        base.SwitchMarkers(visible);
        // Uses the non-short-circuit &, so both operands are evaluated; outputs disabled on the
        // port are tinted with badMarker.
        if (Building != null & visible)
        {
            for (var i = 0; i < outputMarkers.Count; i++)
            {
                if ((Building as TradePort).EnabledOutputs[i] == false)
                {
                    outputMarkers[i].color = badMarker;
                }
            }
        }

        if (Building != null)
        {
            // Markers are hidden for buildings inside a blueprint scheme, and output markers are
            // disabled for blueprints.
            if (Building.InsideBlueprintScheme == true)
            {
                _markersRoot.gameObject.SetActive(false);
            }

            if (Building.Blueprint == true)
            {
                foreach (var outputMarker in outputMarkers)
                {
                    outputMarker.enabled = false;
                }
            }
        }
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        // Reapplies the same blueprint rules as SwitchMarkers after the base highlight has run.
        base.Highlight(visible, point);
        if (Building != null)
        {
            if (Building.InsideBlueprintScheme == true)
            {
                _markersRoot.gameObject.SetActive(false);
            }

            if (Building.Blueprint == true)
            {
                foreach (var outputMarker in outputMarkers)
                {
                    outputMarker.enabled = false;
                }
            }
        }
    }

    public override void Tick()
    {
        if (!NotHiddenForOptimization)
        {
            return;
        }

        if (port != null)
        {
            // The flag is cleared before the event fires, so a handler that marks the pocket
            // updated again fires on the next tick rather than being lost.
            if (port.InPocket.PocketUpdated)
            {
                port.InPocket.PocketUpdated = false;
                port.InPocket.OnPocketUpdated.Invoke();
            }

            if (port.OutTradePocket.PocketUpdated)
            {
                port.OutTradePocket.PocketUpdated = false;
                port.OutTradePocket.OnPocketUpdated.Invoke();
            }
        }
    }


    public override void LockStartTickStats()
    {
        // Nothing to animate until NextRecalc has computed positions at least once.
        if (atLeastOneRecalc == false)
            return;

        if (!NotHiddenForOptimization)
        {
            return;
        }

        if (port == null)
            return;


        if (port.TradePortWasNeverOpened)
        {
            Zeppelin.gameObject.SetActive(false);
            return;
        }

        if (OutItemPrefab == null)
        {
            return;
        }

        // An empty start list means no output had a valid receiving building in the last
        // NextRecalc.
        if (_itemStartPos.Count == 0)
        {
            return;
        }

        if (port.CanSend.Count == 0)
        {
            return;
        }

        for (int i = 0; i < port.outputs.Length; i++)
        {
            CanSend[i] = port.CanSend[i];
            OutItems[i].gameObject.transform.position = _itemStartPos[i];

            // Makes the next TryMoveVisual pass hold items at their start, fully transparent, for
            // one call.
            moveOutItemToStartPos = true;

            OutItems[i].enabled = CanSend[i];


            if (CanSend[i])
            {
                var c = Color.white;
                c.a = 0;
                OutItems[i].color = c;
                if (port.SendCat[i] == null)
                {
                    OutItems[i].sprite = Logic.GetItemSprite(port.SendItemKey[i], 0);
                    if (lastItemSprite[i] != port.SendItemKey[i])
                    {
                        // The sprite is scaled to a 64-unit rect, for example a 128x32 sprite gets
                        // scale (0.5, 2, 1).
                        var sizeX = (int)OutItems[i].sprite.rect.width;
                        var sizeY = (int)OutItems[i].sprite.rect.height;
                        var fixedSize = 64.0f;
                        OutItems[i].transform.localScale = new Vector3(fixedSize / sizeX, fixedSize / sizeY, 1);
                        lastItemSprite[i] = port.SendItemKey[i];
                    }
                }
                else
                {
                    // Cat sprites are regenerated and rescaled on every send. The cache is cleared
                    // so the next plain item recomputes its scale.
                    OutItems[i].sprite = Logic.GenerateCatSprite(port.SendCat[i]);
                    var sizeX = (int)OutItems[i].sprite.rect.width;
                    var sizeY = (int)OutItems[i].sprite.rect.height;
                    var fixedSize = 64.0f;
                    OutItems[i].transform.localScale = new Vector3(fixedSize / sizeX, fixedSize / sizeY, 1);
                    lastItemSprite[i] = String.Empty;
                }


                OutItems[i].gameObject.SetActive(CanSend[i]);
                OutItems[i].enabled = true;
                // One start time is shared by all outputs, so every item moves in step.
                startTime = Time.time;
            }
        }
    }

    private void Update()
    {
        if (NotHiddenForOptimization == true)
        {
            TryMoveVisual();    
        }

        if (Building == null)
        {
            Zeppelin.gameObject.SetActive(false);
            // Preview mode: output markers show only when the cursor cell is on the map and holds
            // a TRADE_SPOT whose origin is exactly that cell.
            if (Logic.IsOnMap(ActiveComponent.Controller.MapController.Coordinate) &&
                Map.MapLayers[0].Buildings[ActiveComponent.Controller.MapController.Coordinate.x,
                    ActiveComponent.Controller.MapController.Coordinate.y] != null &&
                Map.MapLayers[0].Buildings[ActiveComponent.Controller.MapController.Coordinate.x,
                    ActiveComponent.Controller.MapController.Coordinate.y].Data.Id == "TRADE_SPOT" &&
                Map.MapLayers[0].Buildings[ActiveComponent.Controller.MapController.Coordinate.x,
                    ActiveComponent.Controller.MapController.Coordinate.y].Coordinate ==
                ActiveComponent.Controller.MapController.Coordinate)
            {
                foreach (var markers in outputMarkers)
                {
                    markers.gameObject.SetActive(true);
                }
            }
            else
            {
                foreach (var markers in outputMarkers)
                {
                    markers.gameObject.SetActive(false);
                }
            }

            foreach (var docs in outOfBorderDocs)
            {
                docs.gameObject.SetActive(false);
            }
        }
    }

    private void LateUpdate()
    {
        if (!NotHiddenForOptimization)
        {
            return;
        }
 
        // TryMoveVisual also runs from Update, so a visible port moves its items twice per frame;
        // both calls use the same Time.time.
        TryMoveVisual();
    }

    void TryMoveVisual()
    {
        if (atLeastOneRecalc == false)
            return;

        bool moveOnce = false;

        if (port == null) return;
        for (int i = 0; i < port.outputs.Length; i++)
        {
            if (CanSend[i])
            {
                // The snap pass marks moveOnce, and moveOutItemToStartPos is cleared only after
                // the whole loop, so every sendable item snaps in the same pass.
                if (moveOutItemToStartPos)
                {
                    moveOnce = true;
                    OutItems[i].transform.position = _itemStartPos[i];
                    var c = Color.white;
                    c.a = 0;
                    OutItems[i].color = c;
                    continue;
                }


                // The item moves while more than 0.005 s of the SimulationTimeScale window
                // remains. After that it snaps to the end and stops being sendable until the next
                // LockStartTickStats.
                if (ActiveComponent.Model.SimulationTimeScale - (Time.time - startTime) >= 0.005f)
                {
                    OutItems[i].transform.position = _itemStartPos[i] + elementVelociy * (Time.time - startTime);
                }
                else
                {
                    OutItems[i].transform.position = _itemEndPos[i];
                    CanSend[i] = false;
                    continue;
                }

                // Alpha rises with elapsed time. For example, with SimulationTimeScale 1 and 0.5 s
                // elapsed, the item is halfway along and half opaque.
                var factor = (Time.time - startTime) / ActiveComponent.Model.SimulationTimeScale;

                var c1 = Color.white;
                c1.a = factor;
                OutItems[i].color = c1;
            }
        }

        if (moveOnce)
        {
            moveOutItemToStartPos = false;
        }
    }

    public override void SetVisualState(bool state)
    {
        base.SetVisualState(state);
        if (state)
        {
            // Becoming visible recomputes positions, since neighbouring tiles may have changed
            // while the view was hidden.
            NextRecalc();
        }
    }


    public override void NextRecalc()
    {
        // All per-output lists are rebuilt from scratch. On an early return they stay empty, which
        // makes LockStartTickStats return at its count checks.
        showOutItemMove.Clear();
        _itemEndPos.Clear();
        _itemStartPos.Clear();
        CanSend.Clear();
        lastItemSprite.Clear();

        if (OutItemPrefab == null)
        {
            return;
        }

        if (port == null)
            return;

        if (port.outputs == null)
        {
            return;
        }

        // Clones are created once, sized to the output count at that time, and parented beside the
        // prefab.
        if (OutItems.Count == 0) // if not inited
        {
            OutItems.Add(OutItemPrefab);
            for (int i = OutItems.Count; i < port.outputs.Length; i++)
            {
                var go = SpriteRenderer.Instantiate(OutItemPrefab);
                go.transform.SetParent(OutItemPrefab.transform.parent);

                OutItems.Add(go.GetComponent<SpriteRenderer>());
            }
        }

        var recollectAllIcons = false;
        for (int i = 0; i < port.outputs.Length; i++)
        {
            CanSend.Add(false);
            lastItemSprite.Add(String.Empty);

            if (!Logic.IsOnMap(port.outputs[i]))
            {
                showOutItemMove.Add(false);
                continue;
            }

            var pos = port.outputs[i];
            var nextBuilding = Map.MapLayers[pos.z].Buildings[pos.x, pos.y];
            if (nextBuilding == null)
            {
                showOutItemMove.Add(false);
                continue;
            }

            // Items are only drawn toward plain receivers. Splitters, tunnels, shops, cat origins,
            // crafting buildings, docks, other trade ports, manipulators and ML buildings get no
            // moving item.
            if (nextBuilding.IsSplitter || nextBuilding.IsTunnel() ||
                nextBuilding.IsShop() || nextBuilding.IsCatOrigin() ||
                nextBuilding.IsCraftingBuilding() || nextBuilding.IsDock ||
                nextBuilding.IsTradePort || nextBuilding.IsManipulator ||
                nextBuilding.IsML())
            {
                showOutItemMove.Add(false);
                continue;
            }

            showOutItemMove.Add(true);
            recollectAllIcons = true;
        }

        // Now we know, what we can draw
        if (recollectAllIcons)
        {
            RecalStartEndPos();
            atLeastOneRecalc = true;
        }
    }

    void RecalStartEndPos()
    {
        for (int i = 0; i < port.outputs.Length; i++)
        {
            // Steps one cell back from the output toward the port by rotation: angle 0 is x-1, 1
            // is y+1, 2 is x+1, 3 is y-1.
            var dir = port.outputs[i];
            switch (port.Angle)
            {
                case 0:
                    dir.x -= 1;
                    break;
                case 1:
                    dir.y += 1;
                    break;
                case 2:
                    dir.x += 1;
                    break;
                case 3:
                    dir.y -= 1;
                    break;
            }


            var normed = Logic.GetWorldPosition(dir);
            // The end point lies one unit from the start, in the direction of the output's grid
            // coordinate taken as a Vector3.
            var newPos = normed + ((Vector3)port.outputs[i] - normed).normalized;

            // For even rotations the start is raised by VerticalItemOffset. The end point was
            // already computed, so it is not affected by this raise.
            if (Building.Angle % 2 == 0)
            {
                normed.y += ActiveComponent.Model.VerticalItemOffset;
            }

            // The receiver check always uses the first output, whichever output is being
            // processed.
            var vec = this.Building.outputs[0];


            if (Logic.IsOnMap(vec))
            {
                var nextBuilding = Map.MapLayers[vec.z].Buildings[vec.x, vec.y];
                if (nextBuilding != null)
                {
                    // The end point is raised unless the receiver is a transporter at an odd
                    // rotation.
                    if (!(nextBuilding.IsTransporter == true && nextBuilding.Angle % 2 != 0))
                    {
                        newPos.y += ActiveComponent.Model.VerticalItemOffset;
                    }
                }
            }


            _itemEndPos.Add(newPos);
            _itemStartPos.Add(normed);

            // For example, start (0,0), end (1,0.2) and SimulationTimeScale 0.5 give a velocity of
            // (2,0.4). Depth is zeroed so items keep their z.
            elementVelociy = (newPos - normed) / ActiveComponent.Model.SimulationTimeScale;
            elementVelociy.z = 0.0f;

            // Items are activated but fully transparent at their start until LockStartTickStats
            // chooses which ones to show.
            OutItems[i].gameObject.SetActive(true);
            var c = Color.white;
            c.a = 0;
            OutItems[i].color = c;
            OutItems[i].transform.position = normed;
        }
    }
}
