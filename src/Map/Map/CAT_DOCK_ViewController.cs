/*
 * Draws a dock building and, for each output, animates an item sprite that slides from the cell
 * behind the output one unit toward it while fading in over one simulation step. NextRecalc runs
 * on association, relocation and when the view becomes visible. It records which outputs lead to
 * ordinary buildings and, if any do, computes start and end positions for every output. At each
 * tick start, LockStartTickStats copies the dock's send flags and item sprites and stamps the
 * start time. TryMoveVisual, called from Update and LateUpdate, then interpolates between the
 * stored positions.
 */
using System.Collections.Generic;
using UnityEngine;

public class CAT_DOCK_ViewController : BuildingViewController
{
    [SceneBind("OutItem")]
    public SpriteRenderer OutItemPrefab;

    /// <summary>
    /// One renderer per output, in the same order as curDock.outputs; the scene-bound prefab itself
    /// is the first.
    /// </summary>
    private List<SpriteRenderer> OutItems = new List<SpriteRenderer>();
    private List<bool> showOutItemMove = new List<bool>();
    protected List<Vector3> _itemEndPos = new List<Vector3>();
    public List<Vector3> _itemStartPos = new List<Vector3>();
    /// <summary>
    /// Velocity in units per second. RecalStartEndPos overwrites it for each output, so the last
    /// output's value is the one kept and used for all.
    /// </summary>
    private Vector3 elementVelociy = Vector3.zero;
    /// <summary>
    /// This tick's copy of the dock's send flags, one per output. TryMoveVisual clears an entry
    /// once that item's movement ends.
    /// </summary>
    public List<bool> CanSend = new List<bool>();

    private bool wasEmpty;

    /// <summary>
    /// Per-output Key_Quality string of the sprite last scaled, so the scale is recomputed only
    /// when the item changes.
    /// </summary>
    private List<string> lastItemSprite = new List<string>();
    private Dock curDock;
    /// <summary>
    /// Set once positions have been computed; until then LockStartTickStats and TryMoveVisual do
    /// nothing.
    /// </summary>
    public bool atLeastOneRecalc;

    /// <summary>
    /// Shared by all outputs: LockStartTickStats sets it, and the first output that can send clears
    /// it in TryMoveVisual.
    /// </summary>
    private bool moveOutItemToStartPos;
    float startTime;

    public override void AssociateWithBuilding(Building b)
    {
        base.AssociateWithBuilding(b);
        curDock = b as Dock;

        if (curDock != null)
        {
            wasEmpty = curDock.IsEmpty();
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(curDock.Data.Id + (wasEmpty ? "_EMPTY" : string.Empty), curDock.Angle);
        }
        NextRecalc();
    }

    public override void SwitchMarkers(bool visible)
    {
        base.SwitchMarkers(visible);

        if (curDock != null)
        {
            // When outputs or unloading are disabled, all output markers take the bad colour.
            if (curDock.OutputsDisabled || curDock.UnloadDisabled)
            {
                foreach (SpriteRenderer item in outputMarkers)
                {
                    item.color = badMarker;
                }
            }
        }
    }

    public override void ForceRedrawAfterRelocation()
    {
        base.ForceRedrawAfterRelocation();
        NextRecalc();
    }

    protected override void Redraw()
    {
        if (Controller.isInited && _sprite != null)
        {
            if (Building != null)
            {
                string spriteId = Building.Data.Id + (wasEmpty ? "_EMPTY" : string.Empty);
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(spriteId, Building.Angle);
                _sprite.sortingOrder = 5;
                SetScale();
            }
            else
            {
                // Without a building, the sprite id and angle come from the map controller.
                if (Controller.isInited && Controller.MapController.CurrentData != null)
                {
                    string spriteId = Controller.MapController.CurrentData.Id + (wasEmpty ? "_EMPTY" : string.Empty);
                    _sprite.sprite = Logic.GetBuildingSpriteWithRotation(spriteId, Controller.MapController.AngleState);
                    SetScale();
                }
            }
        }
    }

    public override void SetVisualState(bool state)
    {
        base.SetVisualState(state);

        if (state)
        {
            NextRecalc();
        }
    }

    void Update()
    {   
        if (!NotHiddenForOptimization)
        {
            return;
        }

        if (curDock == null)
        {
            return;
        }

        bool newEmpty = curDock.IsEmpty();
        // The sprite is fetched again only when the emptiness flips.
        if (newEmpty != wasEmpty)
        {
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(curDock.Data.Id + (newEmpty ? "_EMPTY" : string.Empty), curDock.Angle);
        }

        wasEmpty = newEmpty;

        TryMoveVisual();
    }

    public override void NextRecalc()
    {
        // Every run starts from empty lists, so the early returns below leave all per-output lists
        // empty.
        showOutItemMove.Clear();
        _itemEndPos.Clear();
        _itemStartPos.Clear();
        CanSend.Clear();
        lastItemSprite.Clear();

        if (OutItemPrefab == null)
        {
            return;
        }

        if (curDock == null)
        {
            return;
        }

        if (curDock.outputs == null)
        {
            return;
        }

        // Renderers are created only on the first run: the prefab becomes item 0, and clones under
        // its parent fill the rest up to the output count.
        if (OutItems.Count == 0)
        {
            OutItems.Add(OutItemPrefab);
            for (int idOut = OutItems.Count; idOut < curDock.outputs.Length; idOut++)
            {
                SpriteRenderer newItem = GameObject.Instantiate(OutItemPrefab);
                newItem.transform.SetParent(OutItemPrefab.transform.parent);
                OutItems.Add(newItem.GetComponent<SpriteRenderer>());
            }
        }

        bool oneValid = false;
        for (int i = 0; i < curDock.outputs.Length; i++)
        {
            // <--------- static params ---------->
            CanSend.Add(false);
            // Every output gets a placeholder here, valid or not, so later code can index these
            // lists by output.
            lastItemSprite.Add(string.Empty);

            // <--------- check out item state ---------->
            if (!Logic.IsOnMap(curDock.outputs[i]))
            {
                showOutItemMove.Add(false);
                continue;
            }

            // <--------- check out building ---------->
            Vector3Int pos = curDock.outputs[i];
            // Buildings are looked up by layer z and cell x, y.
            Building outBuilding = Map.MapLayers[pos.z].Buildings[pos.x, pos.y];

            if (outBuilding == null)
            {
                showOutItemMove.Add(false);
                continue;
            }

            // <--------- check item output params ---------->
            if (outBuilding.IsSplitter
             || outBuilding.IsTunnel()
             || outBuilding.IsShop()
             || outBuilding.IsCatOrigin()
             || outBuilding.IsCraftingBuilding()
             || outBuilding.IsDock
             || outBuilding.IsTradePort
             || outBuilding.IsManipulator
             || outBuilding.IsML())
            {
                // Outputs into splitters, tunnels, shops, crafting buildings, docks and the other
                // listed kinds are marked as showing no moving item.
                showOutItemMove.Add(false);
                continue;
            }

            // <--------- validate out item ---------->
            showOutItemMove.Add(true);
            oneValid = true;
        }

        // If none is valid, the position lists stay empty and atLeastOneRecalc keeps its previous
        // value.
        if (oneValid)
        {
            RecalStartEndPos();
            atLeastOneRecalc = true;
        }
    }

    private void RecalStartEndPos()
    {
        for (int i = 0; i < curDock.outputs.Length; i++)
        {
            SpriteRenderer item = OutItems[i];

            // <--------- calc init pos ---------->
            Vector3Int inputPos = curDock.outputs[i];

            // The start cell is one step back from the output, against the dock's angle. For
            // example, angle 0 with output (5, 3, 0) gives (4, 3, 0).
            switch (curDock.Angle)
            {
                case 0:
                    inputPos.x -= 1;
                    break;
                case 1:
                    inputPos.y += 1;
                    break;
                case 2:
                    inputPos.x += 1;
                    break;
                case 3:
                    inputPos.y -= 1;
                    break;
            }

            // The target on the next line is this start moved one unit toward the output's
            // coordinates.
            Vector3 itemStartPos = Logic.GetWorldPosition(inputPos);

            // <--------- calc target pos ---------->
            Vector3 itemTargetPos = itemStartPos + ((Vector3)curDock.outputs[i] - itemStartPos).normalized;

            // The vertical item offset is added to the start when the dock's angle is even, and to
            // the end when the building at the first output is not a transporter or is an
            // even-angle transporter.
            if (Building.Angle % 2 == 0)
            {
                itemStartPos.y += Model.VerticalItemOffset;
            }

            // Only outputs[0] is checked, for every output index.
            Vector3Int outPos = Building.outputs[0];

            if (Logic.IsOnMap(outPos))
            {
                Building outB = Map.MapLayers[outPos.z].Buildings[outPos.x, outPos.y];

                if (outB != null)
                {
                    if (!outB.IsTransporter || outB.Angle % 2 == 0)
                    {
                        itemTargetPos.y += Model.VerticalItemOffset;
                    }
                }
            }

            _itemEndPos.Add(itemTargetPos);
            _itemStartPos.Add(itemStartPos);
            // Dividing by the step length makes the item cover the whole path in one simulation
            // step.
            elementVelociy = (itemTargetPos - itemStartPos) / Model.SimulationTimeScale;
            elementVelociy.z = 0;
            item.gameObject.SetActive(true);
            // Items wait fully transparent at their start position until LockStartTickStats
            // enables them.
            var c = Color.white;
            c.a = 0;
            item.color = c;
            item.transform.position = itemStartPos;
        }
    }


    public override void Tick()
    {
        if (!NotHiddenForOptimization)
        {
            return;
        }

        if (curDock != null)
        {
            // Each flag is cleared before its event fires. Listeners therefore run once per tick
            // however many changes were made, and a change made by a listener is reported on the
            // next tick.
            if (curDock.InPocket.PocketUpdated)
            {
                curDock.InPocket.PocketUpdated = false;
                curDock.InPocket.OnPocketUpdated.Invoke();
            }

            if (curDock.OutDockPocket.PocketUpdated)
            {
                curDock.OutDockPocket.PocketUpdated = false;
                curDock.OutDockPocket.OnPocketUpdated.Invoke();
            }
        }
    }

    /// <summary>
    /// Runs at the start of a tick. It needs computed positions, a visible view and the dock's
    /// CanSend list, which must have an entry for each output.
    /// </summary>
    public override void LockStartTickStats()
    {
        if (!atLeastOneRecalc)
        {
            return;
        }

        if (!NotHiddenForOptimization)
        {
            return;
        }

        if (curDock == null)
        {
            return;
        }

        if (OutItemPrefab == null)
        {
            return;
        }

        if (_itemStartPos.Count == 0)
        {
            return;
        }

        if (curDock.CanSend.Count == 0)
        {
            return;
        }

        startTime = Time.time;

        for (int i = 0; i < curDock.outputs.Length; i++)
        {
            CanSend[i] = curDock.CanSend[i];
            OutItems[i].gameObject.transform.position = _itemStartPos[i];
            moveOutItemToStartPos = true;
            // Outputs that cannot send this tick get their renderer disabled and keep their old
            // sprite.
            OutItems[i].enabled = CanSend[i];

            if (CanSend[i])
            {
                var c = Color.white;
                c.a = 0;
                OutItems[i].color = c;
                OutItems[i].sprite = Logic.GetItemSprite(curDock.SendItemKey[i], curDock.SendItemQuality[i]);

                if (lastItemSprite[i] != $"{curDock.SendItemKey[i]}_{curDock.SendItemQuality[i]}")
                {
                    float w = OutItems[i].sprite.rect.width;
                    float h = OutItems[i].sprite.rect.height;
                    float sprSize = 64f;
                    // Scales the sprite to the size of a 64-pixel sprite: a 128 by 128 sprite gets
                    // scale 0.5.
                    OutItems[i].transform.localScale = new Vector3(sprSize / w, sprSize / h, 1);
                    lastItemSprite[i] = $"{curDock.SendItemKey[i]}_{curDock.SendItemQuality[i]}";
                }

                OutItems[i].gameObject.SetActive(CanSend[i]);
                OutItems[i].enabled = true;
            }
        }
    }

    /// <summary>
    /// Runs after Update's call. With the same Time.time the result is unchanged, except when
    /// Update has just taken the reset branch.
    /// </summary>
    private void LateUpdate()
    {
        TryMoveVisual();
    }

    private void TryMoveVisual()
    {
        if (!atLeastOneRecalc)
        {
            return;
        }

        if (curDock == null)
        {
            return;
        }

        for (int i = 0; i < curDock.outputs.Length; i++)
        {
            if (CanSend[i])
            {
                if (moveOutItemToStartPos)
                {
                    moveOutItemToStartPos = false;
                    OutItems[i].transform.position = _itemStartPos[i];
                    var c = Color.white;
                    c.a = 0;
                    OutItems[i].color = c;
                }
                else
                {
                    // The item moves by elementVelociy times the elapsed time. For a path computed
                    // with SimulationTimeScale 0.5, after 0.2 s it is 40% along and its alpha is
                    // 0.4. Once less than 0.005 remains, the flag is cleared and the item stays
                    // where it was last placed until the next tick.
                    if (Model.SimulationTimeScale - (Time.time - startTime) >= 0.005f)
                    {
                        OutItems[i].transform.position = _itemStartPos[i] + elementVelociy * (Time.time - startTime);
                    }
                    else
                    {
                        CanSend[i] = false;
                        continue;
                    }

                    var c = Color.white;
                    float a = (Time.time - startTime) / Model.SimulationTimeScale;
                    c.a = a;
                    OutItems[i].color = c;
                }
            }
        }
    }
}
