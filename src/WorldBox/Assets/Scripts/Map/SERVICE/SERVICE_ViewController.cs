/*
 * Draws a service building and the items that pass through it. If a "_CLOSED" sprite exists, an
 * AnimatedSprite loops the working frames while the building is crafting or has just finished;
 * otherwise a static sprite and a WorkFX object are used. Each tick, LockStartTickStats creates
 * the incoming customer's item at the input and arms an outgoing cat sprite. Update and LateUpdate
 * then move and fade both items over one SimulationTimeScale period. NextRecalc, called from
 * AssociateWithBuilding and ForceRedraw, decides whether the outgoing move is shown, and
 * RecalStartEndPos computes its start, end and velocity.
 */
using System.Collections.Generic;
using UnityEngine;

public class SERVICE_ViewController : BuildingViewController
{
    /// <summary>
    /// Scale restored on the sprite whenever a service building is associated.
    /// </summary>
    private Vector3 defaultScale = Vector3.one;
    /// <summary>
    /// Per-second velocity of the incoming item. UpdateMoveDirection sets it using WorkTime, but
    /// Update recomputes it every frame from SimulationTimeScale alone.
    /// </summary>
    private Vector3 elementVelocity = Vector3.zero;
    /// <summary>
    /// Together with _itemStartPosOut, holds at most one entry: NextRecalc clears both and
    /// RecalStartEndPos adds one to each. An empty start list makes LockStartTickStats skip the
    /// outgoing item.
    /// </summary>
    protected List<Vector3> _itemEndPosOut = new List<Vector3>();
    public List<Vector3> _itemStartPosOut = new List<Vector3>();
    /// <summary>
    /// Per-second velocity of the outgoing item, with z forced to zero in RecalStartEndPos.
    /// </summary>
    private Vector3 elementVelociy = Vector3.zero;

    [SceneBind("OutItem")] public SpriteRenderer OutItem;
    
    private ServiceBuilding sBuilding;

    /// <summary>
    /// Created only for buildings that have no closed sprite.
    /// </summary>
    protected SpriteRenderer workFx;
    /// <summary>
    /// Seconds since the incoming item was created; LockStartTickStats resets it to zero.
    /// </summary>
    private float timer;
    private SpriteRenderer item;
    private Vector3 _itemEndPos;
    private Vector3 _itemStartPos;
    private float _distance;
    public bool fixedStartPos = false;
    /// <summary>
    /// Set by NextRecalc; when false, TryMoveVisual is never called.
    /// </summary>
    private bool showOutItemMove;

    /// <summary>
    /// Copied from the building each tick, and cleared by TryMoveVisual once the move period ends.
    /// </summary>
    public bool CanSend = false;
    private Sprite[] WorkingSprites;
    private Sprite ClosedSprite;
    
    private bool useAimation = false;

    /// <summary>
    /// Time.time when the current outgoing move started.
    /// </summary>
    private float startTime;

    /// <summary>
    /// Ensures the outgoing sprite's scale is computed only on the first send.
    /// </summary>
    private bool catScale = false;

    /// <summary>
    /// Makes the next TryMoveVisual call put the outgoing item back at its start, transparent,
    /// instead of advancing it.
    /// </summary>
    private bool moveOutItemToStartPos;

    public override void SwitchMarkers(bool visible)
    {
        base.SwitchMarkers(visible);
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);

        if (Building != null)
        {
            // Markers stay hidden for buildings inside a blueprint scheme, even if the base call
            // showed them.
            if (Building.InsideBlueprintScheme)
            {
                _markersRoot.gameObject.SetActive(false);
            }
        }
    }

    public override void Init(BuildingData data, bool dummy = false)
    {
        // Base init and scene binding run once; later calls only replace the dummy flag and data.
        if (!isInited)
        {
            base.Init();
            SceneBindContainer.BindObjects(this, transform);
        }

        Dummy = dummy;
        _data = data;

        if (_sprite != null)
        {
            RecheckSprites(0);
        }
    }

    private void RecheckSprites(int angle)
    {
        _sprite.gameObject.isStatic = true;
        _sprite.sortingOrder = 5;
        _sprite.sortingLayerName = "Buildings0";

        // When a closed sprite exists, the building uses the animated mode; the working frames
        // come from the plain id.
        ClosedSprite = Logic.GetBuildingSpriteWithRotation(_data.Id + "_CLOSED", angle);

        if (ClosedSprite != null)
        {
            useAimation = true;

            // The AnimatedSprite component is added only once and reused on later rechecks.
            if (animatedSprite == null) animatedSprite = _sprite.gameObject.AddComponent<AnimatedSprite>();

            TryUpdateBuildingWidth();

            WorkingSprites = Logic.GetBuildingsSpriteWithRotation(_data.Id, angle);
            animatedSprite.SetSprites(WorkingSprites, _data.VisualWidth, _data.VisualHeight);

            if (sBuilding != null)
            {
                if (sBuilding.CraftInProgress || sBuilding.FinishedWorkingThisTick)
                {
                    _sprite.sprite = WorkingSprites[0];
                }
                else
                {
                    _sprite.sprite = ClosedSprite;
                }
            }
            else
            {
                _sprite.sprite = ClosedSprite;
            }
        }
        else
        {
            // Without a closed sprite, the plain sprite serves as the idle image. It is assigned
            // only while idle, so a working building keeps its current sprite.
            ClosedSprite = Logic.GetBuildingSpriteWithRotation(_data.Id, angle);

            if (sBuilding != null)
            {
                if (!sBuilding.CraftInProgress && !sBuilding.FinishedWorkingThisTick)
                {
                    _sprite.sprite = ClosedSprite;
                }
            }

            // The work effect is instantiated once, at the building's position, and parented to
            // this view so it moves with it.
            if (workFx == null)
            {
                workFx = Instantiate(Resources.Load<GameObject>("FX/WorkFX"), gameObject.transform.position, Quaternion.identity).GetComponent<SpriteRenderer>();
                workFx.transform.SetParent(transform);
            }
        }

        SetScale(false);
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);

        sBuilding = Building as ServiceBuilding;

        // A non-service building gets no animation, and none of the item setup below runs.
        if (sBuilding == null)
        {
            if (animatedSprite != null) animatedSprite.enabled = false;
            return;
        }

        _sprite.transform.localScale = defaultScale;
        RecheckSprites(building.Angle);
        Redraw();
        SetScale(false);

        NextRecalc();
    }

    /// <summary>
    /// Skipped while the view is hidden for optimization.
    /// </summary>
    public override void Tick()
    {
        if (!NotHiddenForOptimization)
        {
            return;
        }

        if (Building != null)
        {
            Redraw();
        }
    }

    public override void ForceRedraw()
    {
        // NextRecalc runs first so the outgoing move reflects the current neighbour before sprites
        // are rebuilt.
        NextRecalc();

        base.ForceRedraw();

        if (sBuilding != null)
        {
            RecheckSprites(Building.Angle);

            // Blueprints and views without animation show the closed sprite; others get rotated
            // working frames at 12 fps.
            if (animatedSprite != null && Building.Blueprint == false)
            {
                animatedSprite.SetSprites(WorkingSprites, Building.Data.Width, Building.Data.Height, Building.Angle);
                animatedSprite.SetFps(12);
            }
            else
            {
                _sprite.sprite = ClosedSprite;
            }

            SetScale(false);
        }

        UpdateMoveDirection();
    }

    private void UpdateMoveDirection()
    {
        if (sBuilding == null)
        {
            return;
        }

        // Needs at least one input; only the first is used.
        if (sBuilding.inputs == null)
        {
            return;
        }

        if (sBuilding.inputs.Length == 0)
        {
            return;
        }

        _itemEndPos = Logic.GetWorldPosition(sBuilding.inputs[0]);

        // Angles 0 to 3 shift the end by one unit. For example, an input at world (5,3) with angle
        // 1 gives an end of (5,4) and a distance of 1.
        if (Building.Angle == 0)
        {
            _itemEndPos.x -= 1;
        }

        if (Building.Angle == 1)
        {
            _itemEndPos.y += 1;
        }

        if (Building.Angle == 2)
        {
            _itemEndPos.x += 1;
        }

        if (Building.Angle == 3)
        {
            _itemEndPos.y -= 1;
        }

        _itemStartPos = Logic.GetWorldPosition(sBuilding.inputs[0]);
        _distance = Vector3.Distance(_itemStartPos, _itemEndPos);

        Vector3 vector = _itemEndPos - _itemStartPos;
        // Velocity is the offset divided by SimulationTimeScale times WorkTime. For example, an
        // offset of (0,1,0) with a scale of 0.5 and a WorkTime of 2 gives (0,1,0) per second.
        elementVelocity = vector / (ActiveComponent.Model.SimulationTimeScale * Building.Data.WorkTime);
    }

    protected override void Redraw()
    {
        if (ActiveComponent.Model.DestroyingScene)
        {
            return;
        }

        if (sBuilding != null)
        {
            if (animatedSprite != null)
            {
                // In the editor the building always shows as idle.
                if (ActiveComponent.Model.IsEditor == false)
                {
                    // While crafting, or on the tick it finished, the loop plays and the idle
                    // branch below is skipped.
                    if (sBuilding.CraftInProgress || sBuilding.FinishedWorkingThisTick)
                    {
                        animatedSprite.enabled = true;
                        animatedSprite.PlayLoop();
                        SetScale(false);
                        return;
                    }
                }

                animatedSprite.Stop();
                animatedSprite.enabled = false;
                _sprite.sprite = ClosedSprite;
                SetScale(false);
            }
            else
            {
                if (workFx != null)
                {
                    workFx.gameObject.SetActive(sBuilding.CraftInProgress || sBuilding.FinishedWorkingThisTick);

                    // The effect renders only when this view is parented to the buildings root of
                    // the current depth.
                    workFx.enabled = (gameObject.transform.parent == ActiveComponent.Controller.MapController.BuildingsRoots[ActiveComponent.Model.CurrentData.CurDepth]);
                    
                }
            }
        }

        // Fallback when no animation is running: if this view is the map brush, it shows the
        // selected data's sprite at the brush angle.
        if (animatedSprite == null || sBuilding == null || animatedSprite.enabled == false)
        {
            if(ActiveComponent.Controller.MapController == null)
            {
                return;
            }

            if (_sprite != null)
            {
                if (ActiveComponent.Controller.MapController.Brush == null)
                {
                    return;
                }

                if (ActiveComponent.Controller.MapController.CurrentData != null && this.gameObject == ActiveComponent.Controller.MapController.Brush.gameObject)
                {
                    _sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState);
                    SetScale(false);
                }

                if(animatedSprite != null)
                {
                    animatedSprite.enabled = false;
                }
            }
        }
    }

    private void Update()
    {
        if (sBuilding == null)
        {
            return;
        }

        // A hidden view drops its incoming item.
        if (NotHiddenForOptimization == false)
        {
            ClearItem();
            return;
        }

        if (item != null)
        {
            // The incoming item is removed as soon as the output or input tile state reads false.
            if (!Map.MapLayers[sBuilding.outputs[0].z].GetTileState(sBuilding.outputs[0]))
            {
                ClearItem();
                return;
            }

            if (!Map.MapLayers[sBuilding.inputs[0].z].GetTileState(sBuilding.inputs[0]))
            {
                ClearItem();
                return;
            }

            Transform transform = item.gameObject.transform;
            timer += Time.deltaTime;
            // On the first frame after placement, the item is moved to the input coordinate and
            // made fully opaque.
            if (!fixedStartPos)
            {
                transform.position = sBuilding.inputs[0];
                fixedStartPos = true;
                Color color = item.color;
                color.a = 1f;
                item.color = color;
            }
            // The item moves and fades only during the first SimulationTimeScale seconds, then
            // stays where it stopped.
            if (timer < ActiveComponent.Model.SimulationTimeScale)
            {
                Vector3 vector = _itemEndPos - _itemStartPos;
                elementVelocity = vector / (ActiveComponent.Model.SimulationTimeScale * 1f);

                // A SimulationTimeScale of zero yields infinite or NaN components, so the item is
                // held still.
                if (float.IsNaN(elementVelocity.x) || float.IsNaN(elementVelocity.y) || float.IsNaN(elementVelocity.z) ||
                     float.IsInfinity(elementVelocity.x) || float.IsInfinity(elementVelocity.y) || float.IsInfinity(elementVelocity.z))
                {
                    elementVelocity = Vector3.zero;
                }

                transform.position += elementVelocity * Time.deltaTime;
                Color color2 = item.color;
                // Alpha falls linearly. For example, with a scale of 1 and a timer of 0.25, alpha
                // is 0.75.
                color2.a = 1f - timer / ActiveComponent.Model.SimulationTimeScale;
                item.color = color2;
            }
        }

        if (!showOutItemMove)
        {
            return;
        }

        TryMoveVisual();
    }

    /// <summary>
    /// Also called from Update. The position depends on Time.time, so a second call in the same
    /// frame lands on the same spot. After a reset, LateUpdate advances the item in the frame
    /// Update snapped it back.
    /// </summary>
    private void LateUpdate()
    {
        if (!showOutItemMove)
        {
            return;
        }

        TryMoveVisual();
    }

    private void TryMoveVisual()
    {
        if (CanSend)
        {
            if (moveOutItemToStartPos)
            {
                moveOutItemToStartPos = false;
                OutItem.transform.position = _itemStartPosOut[0];
                Color cc = Color.white;
                cc.a = 0;
                OutItem.color = cc;
                return;
            }

            // The move ends when less than 0.005 s of the period remains.
            if (ActiveComponent.Model.SimulationTimeScale - (Time.time - startTime) < 0.005f)
            {
                CanSend = false;
                return;
            }

            // For example, a start of (4,2), an end of (5,2) and a scale of 0.5 give a velocity of
            // (2,0). At 0.25 s elapsed, the item is at (4.5,2) with alpha 0.5.
            OutItem.transform.position = _itemStartPosOut[0] + elementVelociy * (Time.time - startTime);
            Color c = Color.white;
            float alpha = (Time.time - startTime) / ActiveComponent.Model.SimulationTimeScale;
            c.a = alpha;
            OutItem.color = c;
        }
    }

    public override void NextRecalc()
    {
        // State is cleared first, so every early return below leaves no outgoing move.
        showOutItemMove = false;
        _itemEndPosOut.Clear();
        _itemStartPosOut.Clear();

        if (OutItem == null)
        {
            return;
        }

        if (sBuilding == null)
        {
            return;
        }

        if (sBuilding.outputs == null)
        {
            return;
        }

        // Only a single-output building shows the move.
        if (sBuilding.outputs.Length != 1)
        {
            return;
        }

        if (!Logic.IsOnMap(sBuilding.outputs[0]))
        {
            return;
        }

        // With no next building the move is still shown.
        if (sBuilding.next == null)
        {
            showOutItemMove = true;
            RecalStartEndPos();
            return;
        }

        // Next buildings of these kinds suppress the outgoing move.
        if (sBuilding.next.IsSplitter
         || sBuilding.next.IsTunnel()
         || sBuilding.next.IsShop()
         || sBuilding.next.IsCatOrigin()
         || sBuilding.next.IsCraftingBuilding()
         || sBuilding.next.IsDock
         || sBuilding.next.IsTradePort
         || sBuilding.next.IsManipulator
         || sBuilding.next.IsML())
        {
            showOutItemMove = false;
            return;
        }

        showOutItemMove = true;
        RecalStartEndPos();
    }

    private void RecalStartEndPos()
    {
        // The start is the output's world position shifted one unit by angle, the same rule
        // UpdateMoveDirection uses.
        Vector3 vector = Logic.GetWorldPosition(sBuilding.outputs[0]);

        if (Building.Angle == 0)
        {
            vector.x -= 1;
        }

        if (Building.Angle == 1)
        {
            vector.y += 1;
        }

        if (Building.Angle == 2)
        {
            vector.x += 1;
        }

        if (Building.Angle == 3)
        {
            vector.y -= 1;
        }

        // The end is the raw output coordinate converted from Vector3Int, not passed through
        // GetWorldPosition.
        Vector3 itemEndPos = sBuilding.outputs[0];
        // At angles 0 and 2, the start is raised by VerticalItemOffset.
        if (Building.Angle % 2 == 0)
        {
            vector.y += ActiveComponent.Model.VerticalItemOffset;
        }

        Vector3Int pos = Building.outputs[0];

        if (Logic.IsOnMap(pos))
        {
            Building nextB = Map.MapLayers[pos.z].Buildings[pos.x, pos.y];

            if (nextB != null)
            {
                // The end is raised too, unless the building on the output is a transporter at an
                // odd angle.
                if (nextB.IsTransporter && nextB.Angle % 2 != 0)
                {
                    // Don't do anything
                }
                else
                {
                    itemEndPos.y += ActiveComponent.Model.VerticalItemOffset;
                }
            }
        }

        _itemEndPosOut.Add(itemEndPos);
        _itemStartPosOut.Add(vector);

        elementVelociy = (itemEndPos - vector) / ActiveComponent.Model.SimulationTimeScale;
        elementVelociy.z = 0;

        // The item is shown fully transparent at its start until a send begins.
        OutItem.gameObject.SetActive(true);
        Color cc = Color.white;
        cc.a = 0;
        OutItem.color = cc;
        OutItem.transform.position = vector;
    }

    public override void LockStartTickStats()
    {
        if (sBuilding == null)
        {
            return;
        }

        // An item is created only when a customer is present and no incoming item exists yet.
        if (sBuilding.CurrentCustomer != null)
        {
            if (item == null)
            {
                timer = 0;

                // A transporter on the input tile has its lock stats dropped before the item view
                // is taken over.
                BuildingViewController bvc = Map.MapLayers[sBuilding.inputs[0].z].BuildingsObjects[sBuilding.inputs[0].x, sBuilding.inputs[0].y];
                if (bvc != null && bvc.IsTransporter)
                {
                    (bvc as TRANSPORTER_ViewController).DropLockStats();
                }

                // The map's own object for this customer is destroyed so the item is not drawn
                // twice.
                if (Map.MapLayers[sBuilding.Coordinate.z].ItemObjects.ContainsKey(sBuilding.CurrentCustomer))
                {
                    DestroyImmediate(Map.MapLayers[sBuilding.Coordinate.z].ItemObjects[sBuilding.CurrentCustomer]);
                }

                item = Logic.GetItemViewWithoutPosition(sBuilding.CurrentCustomer);

                if (item != null)
                {
                    item.transform.position = sBuilding.inputs[0];
                }
            }
        }
        else
        {
            // With no customer, any leftover incoming item is removed.
            if (item != null)
            {
                ClearItem();
            }
        }

        if (NotHiddenForOptimization == false)
        {
            return;
        }

        if (sBuilding == null)
        {
            return;
        }

        if (OutItem == null)
        {
            return;
        }

        if (_itemStartPosOut.Count == 0)
        {
            return;
        }

        CanSend = sBuilding.CanSend;

        // The reset flag makes the first TryMoveVisual call hide the item at its start before it
        // moves.
        OutItem.gameObject.transform.position = _itemStartPosOut[0];
        moveOutItemToStartPos = true;
        OutItem.enabled = CanSend;

        if (CanSend)
        {
            Color c = Color.white;
            c.a = 0;
            OutItem.color = c;
            OutItem.sprite = Logic.GenerateCatSprite(sBuilding.SendCat);

            if (!catScale)
            {
                catScale = true;
                // Scales the sprite to 64 units per side. For example, a 128 by 64 sprite gets a
                // scale of (0.5, 1).
                float width = (int)OutItem.sprite.rect.width;
                float height = (int)OutItem.sprite.rect.height;
                float size = 64f;
                OutItem.transform.localScale = new Vector3(size / width, size / height, 1f);
            }


            OutItem.gameObject.SetActive(CanSend);
            OutItem.enabled = true;
            startTime = Time.time;
        }
    }

    public void ClearItem()
    {
        if (item != null)
        {
            // The reference is cleared only when an object was actually destroyed.
            if (item.gameObject != null)
            {
                DestroyImmediate(item.gameObject);
                item = null;
            }
        }
    }
}
