/*
 * Drives the visuals of a cat-producing building: pause markers chosen by orientation parity, a
 * looping animation that runs only while the building can produce, and an outgoing cat sprite that
 * slides toward the output tile while fading in. AssociateWithBuilding and ForceRedraw set up the
 * sprites and call NextRecalc, which decides whether the slide is shown and, through
 * RecalStartEndPos, fixes its path and velocity. At each tick start LockStartTickStats copies
 * CanSend from the model, picks the cat sprite and stamps startTime. Update and LateUpdate then
 * drive TryMoveVisual until the slide time runs out.
 */
using UnityEngine;
using System.Collections.Generic;

public class ADV_GENERATOR_ViewController : BuildingViewController
{
    private Vector3 defaultScale = Vector3.one;

    [SceneBindAttribute("OutItem")]
    public SpriteRenderer OutItem;

    /// <summary>
    /// Null whenever the associated building is not a CatAdvOrigin; most methods test it before
    /// touching the model.
    /// </summary>
    private CatAdvOrigin _co;
    /// <summary>
    /// Paused_0 serves even angles and Paused_1 odd angles, so at most one pause marker shows at a
    /// time.
    /// </summary>
    [SceneBindAttribute("Paused_0")]
    protected SpriteRenderer Paused_0;
    [SceneBindAttribute("Paused_1")]
    protected SpriteRenderer Paused_1;

    /// <summary>
    /// Both lists hold at most one entry, index 0, filled by RecalStartEndPos; an empty start list
    /// tells LockStartTickStats there is no slide to show.
    /// </summary>
    protected List<Vector3> _itemEndPosOut = new List<Vector3>();
    public  List<Vector3> _itemStartPosOut = new List<Vector3>();

    private bool showOutItemMove = false;
    /// <summary>
    /// Set from the model in LockStartTickStats and cleared by TryMoveVisual once the slide time is
    /// used up; while false the item does not move.
    /// </summary>
    public bool CanSend = false;

    private float startTime = 0.0f;
    /// <summary>
    /// Set after the first cat sprite is scaled, so the scale computed from that sprite stays for
    /// later ones.
    /// </summary>
    private bool catScale = false;
    private bool moveOutItemToStartPos = false;

    private Vector3 elementVelociy = Vector3.zero;
    public override void SetVisualState(bool state)
    {
        base.SetVisualState(state);

        if(this._co != null)
        {
            this.Paused_0.enabled = ((this._co.Paused) && (_co.Angle % 2 == 0));
            this.Paused_1.enabled = ((this._co.Paused) && (_co.Angle % 2 == 1));
        }

        // Showing the view again recomputes the slide path, which may have changed while hidden.
        if(state)
        {
            NextRecalc();
            return;
        }
    }
    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);


        _co = this.Building as CatAdvOrigin;

        // Not a CatAdvOrigin: stop any animation and skip the sprite setup.
        if (_co == null)
        {
            if (this.animatedSprite != null)
            {
                this.animatedSprite.enabled = false;
            }
            return;
        }

        this._sprite.transform.localScale = defaultScale;

        Sprite[] sprite2Anim = Logic.GetBuildingsSpriteWithRotation(building.Data.Id, building.Angle, building.Blueprint);
        // An AnimatedSprite is only added when there are at least two frames; a single frame is
        // drawn as a static sprite below.
        if (this.animatedSprite == null && sprite2Anim != null && sprite2Anim.Length > 1)
        {
            animatedSprite  =  _sprite.gameObject.AddComponent<AnimatedSprite>();
        }
        if (this.animatedSprite != null)
        {
            animatedSprite.SetSprites(sprite2Anim, building.Data.Width, building.Data.Height, building.Angle, false, false);
            this.animatedSprite.enabled = true;
        }
        else
        {
            this._sprite.sprite = sprite2Anim[0];
        }

        Redraw();
        SetScale(true);
        NextRecalc();
    }

    public override void OnCraftStarted(string itemType)
    {
        base.OnCraftStarted(itemType);
    }

    public override void ForceRedraw()
    {
        // NextRecalc runs first, refreshing the slide lists before the sprites are rebuilt.
        NextRecalc();
        base.ForceRedraw();
        if (this.Building != null)
        {

            if (this.animatedSprite != null)
            {
                // Frames are fetched again for the current angle and blueprint state, so a
                // rotation or blueprint change shows up here.
                Sprite[] sprite2Anim = Logic.GetBuildingsSpriteWithRotation(this.Building.Data.Id, this.Building.Angle, this.Building.Blueprint);
                animatedSprite.SetSprites(sprite2Anim, this.Building.Data.Width, this.Building.Data.Height, this.Building.Angle, false, false);
                animatedSprite.SetFullCycleTime(1.3333f);
            }
            else
            {
                Sprite[] sprite2Anim = Logic.GetBuildingsSpriteWithRotation(this.Building.Data.Id, this.Building.Angle, this.Building.Blueprint);
                this._sprite.sprite = sprite2Anim[0];
            }
            SetScale(false);
        }
    }

    public override void Tick()
    {
        if (!this.NotHiddenForOptimization)
        {
            return;
        }
        if (this.Building != null)
        {
            Redraw();
        }
    }

    protected override void Redraw()
    {
        if (_co != null)
        {
            this.Paused_0.enabled = ((this._co.Paused) && (_co.Angle % 2 == 0));
            this.Paused_1.enabled = ((this._co.Paused) && (_co.Angle % 2 == 1));

            if (this.animatedSprite != null)
            {
                // The animation loops only outside the editor, when not paused, while crafting,
                // and when MoneyPerCat is positive and no more than current money; e.g.
                // MoneyPerCat 50 with 40 money stops it.
                if (!ActiveComponent.Model.IsEditor && !_co.Paused && _co.IsCrafting() && (_co.MoneyPerCat <= ActiveComponent.Model.CurrentData.Money) && _co.MoneyPerCat > 0)
                {
                    this.animatedSprite.enabled = true;
                    this.animatedSprite.PlayLoop();
                }
                else
                {
                    this.animatedSprite.Stop();
                }
            }
        }
        else
        {
            this.Paused_0.enabled = false;
            this.Paused_1.enabled = false;
        }

        // No model: the view is a placement preview, so it draws the map controller's selected
        // building at the controller's AngleState.
        if (_co == null)
        {
            if (this._sprite != null && ActiveComponent.Controller.MapController.CurrentData != null)
            {
                this._sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState, null);
                SetScale(false);
            }
        }
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        if (this.Building != null)
        {
            if (this.Building.InsideBlueprintScheme)
            {
                this._markersRoot.gameObject.SetActive(false);
            }
            this.Paused_0.gameObject.SetActive(false);
            this.Paused_1.gameObject.SetActive(false);
        }
    }

    public override void NextRecalc()
    {
        // The slide is disabled and both lists emptied up front, so every early return below
        // leaves no slide to show.
        this.showOutItemMove = false;
        this._itemEndPosOut.Clear();
        this._itemStartPosOut.Clear();

        if (this.OutItem == null)
        {
            return;
        }
        if (this._co == null)
        {
            return;
        }
        if (this._co.outputs == null)
        {
            return;
        }
        if (this._co.outputs.Length != 1)
        {
            return;
        }
        if (!Logic.IsOnMap(this._co.outputs[0]))
        {
            return;
        }
        
        Vector3Int buildingPos = this._co.outputs[0];
        Building building = Map.MapLayers[buildingPos.z].Buildings[buildingPos.x, buildingPos.y];
        if (building == null)
        {
            this.showOutItemMove = false;
            return;
        }
        // Splitters, tunnels, shops, other cat origins, crafting buildings, docks, trade ports,
        // manipulators and buildings for which IsML is true get no slide; any other occupant of
        // the output tile does.
        if (building.IsSplitter || building.IsTunnel() ||  building.IsShop() || building.IsCatOrigin() || building.IsCraftingBuilding()  || building.IsDock || building.IsTradePort || building.IsManipulator || building.IsML())
        {
            this.showOutItemMove = false;
            return;
        }

        this.showOutItemMove = true;
        RecalStartEndPos();
    }


    private void RecalStartEndPos()
    {
        // Start point: the output tile's world position moved one unit along the axis set by
        // Angle, e.g. Angle 2 moves it one unit in +x.
        Vector3 worldPosition = Logic.GetWorldPosition(_co.outputs[0]);
        switch (_co.Angle)
        {
            case 0:
                worldPosition.x -= 1f;
                break;
            case 1:
                worldPosition.y += 1f;
                break;
            case 2:
                worldPosition.x += 1f;
                break;
            case 3:
                worldPosition.y -= 1f;
                break;
        }

        // The end point is the output coordinate converted directly to a Vector3, not passed
        // through GetWorldPosition.
        Vector3 worldPosition1 = _co.outputs[0];

        // Even angles lift the start by VerticalItemOffset; the end is lifted only when
        // EndMovementIsHigher holds for the building on the output tile.
        if (_co.Angle % 2 == 0)
        {
            worldPosition.y += ActiveComponent.Model.VerticalItemOffset;
        }

        Vector3Int output = _co.outputs[0];
        if (Logic.IsOnMap(output))
        {
            Building building = Map.MapLayers[output.z].Buildings[output.x, output.y];
            if (building != null)
            {
                if (Logic.EndMovementIsHigher(building))
                {
                    worldPosition1.y += ActiveComponent.Model.VerticalItemOffset;
                }
            }
        }

        _itemEndPosOut.Add(worldPosition1);
        _itemStartPosOut.Add(worldPosition);

        // Example: start (4,5), end (5,5) and SimulationTimeScale 0.5 give velocity (2,0) per
        // second; z is zeroed so the item keeps its start depth.
        this.elementVelociy = (worldPosition1 - worldPosition) / ActiveComponent.Model.SimulationTimeScale;
        this.elementVelociy.z = 0f;
        this.OutItem.gameObject.SetActive(true);
        Color color = Color.white;
        color.a = 0f;
        this.OutItem.color = color;
        this.OutItem.transform.position = worldPosition;
    }

    public override void LockStartTickStats()
    {

        if (!NotHiddenForOptimization)
        {
            return;
        }
        if (this._co == null)
        {
            return;
        }
        if (this.OutItem == null)
        {
            return;
        }
        // Nothing to do when NextRecalc found no slide path.
        if (this._itemStartPosOut.Count == 0)
        {
            return;
        }

        this.CanSend = this._co.CanSend;

        OutItem.gameObject.transform.position = this._itemStartPosOut[0];
        this.moveOutItemToStartPos = true;

        this.OutItem.enabled = CanSend;
        if (CanSend)
        {

            var c = Color.white;
            c.a = 0f;
            this.OutItem.color = c;
            OutItem.sprite = Logic.GenerateCatSprite(_co.SendCat, false);

            // Scale fits the sprite into 64 pixels per axis, e.g. a 128x64 sprite gets scale (0.5,
            // 1, 1).
            if (!this.catScale)
            {
                this.catScale = true;
                float x = (int)OutItem.sprite.rect.width;
                float y = (int)OutItem.sprite.rect.height;
                float maxsize = 64;
                this.OutItem.transform.localScale = new Vector3(maxsize / x, maxsize / y, 1);
            }

            this.OutItem.gameObject.SetActive(CanSend);
            this.OutItem.enabled = true;

            startTime = Time.time;
        }
    }

    /// <summary>
    /// Update and LateUpdate both call TryMoveVisual; position and alpha depend only on Time.time,
    /// which is fixed within a frame, so the second call gives the same result.
    /// </summary>
    void LateUpdate()
    {
        if (!this.showOutItemMove)
        {
            return;
        }
        TryMoveVisual();
    }

    private void Update()
    {
        if (!this.showOutItemMove)
        {
            return;
        }
        TryMoveVisual();
    }

    private void TryMoveVisual()
    {
        if(this.CanSend == false)
        { 
            return;
        }
        
        // The first frame after LockStartTickStats only snaps the item to the start, transparent,
        // and returns without moving it.
        if (this.moveOutItemToStartPos)
        {
            this.moveOutItemToStartPos = false;
            OutItem.transform.position = this._itemStartPosOut[0];
            var c = Color.white;
            c.a = 0f;
            this.OutItem.color = c;
            return;
        }

        // Moves while at least 0.005 s of SimulationTimeScale remain; with scale 0.5 and 0.25 s
        // elapsed the item sits halfway, while at 0.496 s elapsed it stops and CanSend is cleared.
        if ( ActiveComponent.Model.SimulationTimeScale - (Time.time - startTime) >= 0.005f)
        {
            this.OutItem.transform.position = this._itemStartPosOut[0] + (this.elementVelociy * (Time.time - startTime));
        }
        else
        {
            this.CanSend = false;
            return;
        }

        Color color = Color.white;
            // Alpha grows linearly from 0 to nearly 1 over the slide, e.g. 0.25 / 0.5 gives 0.5.
            float a = ((Time.time - startTime) / ActiveComponent.Model.SimulationTimeScale );
            color.a = a;
            this.OutItem.color = color;

    }

}
