/*
 * Drives the on-map look of a building that is a CatOrigin: it picks a static or animated sprite
 * for the building's rotation, plays the animation only while the building crafts, and slides a
 * cat sprite, fading in, from the building toward its single output cell. AssociateWithBuilding
 * sets up the sprites and calls NextRecalc, which decides whether the slide is shown and, through
 * RecalStartEndPos, fills the start and end lists and the velocity. LockStartTickStats arms each
 * move by resetting the sprite, copying CanSend and recording startTime. Update and LateUpdate
 * then call TryMoveVisual, which moves and fades the sprite until SimulationTimeScale seconds have
 * passed. For any other building, Redraw only refreshes the brush preview sprite.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class GENERATOR_ViewController : BuildingViewController
{
    [SceneBind("OutItem")]
    public SpriteRenderer OutItem;

    /// <summary>
    /// Applied to the sprite on association, so any earlier scale is reset before SetScale runs.
    /// </summary>
    private Vector3 defaultScale = Vector3.one;
    /// <summary>
    /// Each list holds at most one position: RecalStartEndPos fills it and NextRecalc clears it. An
    /// empty start list tells LockStartTickStats that no move is set up.
    /// </summary>
    protected List<Vector3> _itemEndPosOut = new List<Vector3>();
    public List<Vector3> _itemStartPosOut = new List<Vector3>();

    /// <summary>
    /// Set only when the associated building is a CatOrigin; while it is null, animation control
    /// and the output slide are both off.
    /// </summary>
    private CatOrigin _co;
    protected SpriteRenderer workFx;

    /// <summary>
    /// Gates Update and LateUpdate; it becomes true only after NextRecalc finds a single, plain
    /// target cell.
    /// </summary>
    private bool showOutItemMove;
    /// <summary>
    /// Copied from the building in LockStartTickStats and cleared by TryMoveVisual once the move
    /// ends, so it also marks a move in progress.
    /// </summary>
    public bool CanSend;
    /// <summary>
    /// Time.time when the current move began; the time elapsed since then drives both position and
    /// alpha.
    /// </summary>
    private float startTime;
    /// <summary>
    /// World units per second, chosen so the sprite covers the start-to-end distance in exactly
    /// SimulationTimeScale seconds.
    /// </summary>
    private Vector3 elementVelociy = Vector3.zero;
    /// <summary>
    /// Makes the 64-unit sizing happen once, from the first cat sprite only.
    /// </summary>
    private bool catScale;
    /// <summary>
    /// Set by LockStartTickStats so the next frame snaps the sprite back to the start, still
    /// transparent, before it begins moving.
    /// </summary>
    private bool moveOutItemToStartPos = false;

    public override void AssociateWithBuilding(Building building)
    {
        
        base.AssociateWithBuilding(building);
        _co = Building as CatOrigin;
        // A building that is not a CatOrigin gets no animation and skips the sprite setup, Redraw,
        // scaling and the output recalculation.
        if (_co == null)
        {
            if (animatedSprite != null)
                animatedSprite.enabled = false;
            return;
        }

        _sprite.transform.localScale = defaultScale;

        int angle = Building.Angle;
        // CAT_EXIT folds its rotation to 0 or 1, so angle 3 uses sprite set 1 (3 % 2 = 1).
        if (Building.Data.Id == "CAT_EXIT")
            angle %= 2;


        // An AnimatedSprite is added only when the rotated sprite set has more than one frame.
        if (animatedSprite == null)
        {
            Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(building.Data.Id, angle, building.Blueprint);
            if (null != sprites && sprites.Length > 1)
            {
                animatedSprite = _sprite.gameObject.AddComponent<AnimatedSprite>();
            }
        }
        // Placed at the view's position and parented to it so it follows the view; blueprints
        // never get one.
        if(animatedSprite == null && !Building.Blueprint)
        {
            //workFx add if no any fx
            workFx = (Instantiate(Resources.Load ("FX/WorkFX") , this.gameObject.transform.position, Quaternion.identity) as GameObject).GetComponent<SpriteRenderer>();
            workFx.transform.SetParent(transform);
        }
        else
        {
            Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(building.Data.Id, angle, building.Blueprint);
            if (sprites.Length > 1)
            {
                animatedSprite.SetSprites(sprites, building.Data.Width, building.Data.Height, angle, false);
                animatedSprite.enabled = !building.Blueprint;
            }
            else
            {
                // With a single frame, any existing animator still gets the frame set but stays
                // off, and the first frame is shown as a static sprite.
                if (animatedSprite != null)
                {
                    animatedSprite.SetSprites(sprites, building.Data.Width, building.Data.Height, angle, false);
                    animatedSprite.enabled = false;
                }

                _sprite.sprite = sprites[0];
            }

            // Blueprints never animate, even when they have several frames.
            if (animatedSprite != null && building.Blueprint)
            {
                animatedSprite.enabled = false;
            }
        }

        // Redraw sets the animation state, SetScale sizes the sprite, and NextRecalc prepares the
        // output slide for the new building.
        Redraw();
        SetScale();
        NextRecalc();
    }

    public override void OnCraftStarted(string itemType)
    {
        base.OnCraftStarted(itemType);
    }

    public override void Tick()
    {
        // Hidden views skip redrawing entirely.
        if (NotHiddenForOptimization == false)
        {
            return;
        }
        if (Building != null)
        {
            Redraw();
        }
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        // A building inside a blueprint scheme hides its markers after the base highlight has run.
        if (Building != null && Building.InsideBlueprintScheme)
            _markersRoot.gameObject.SetActive(false);
    }

    public override void ForceRedraw()
    {
        // The output path is rebuilt before the sprites are reloaded.
        NextRecalc();
        base.ForceRedraw();
        if (Building != null)
        {
            int angle = Building.Angle;
            if (Building.Data.Id == "CAT_EXIT")
                angle %= 2;

            // Live buildings with an animator reload their frames and play at 12 fps; otherwise
            // the first frame is shown statically.
            if (animatedSprite != null && !Building.Blueprint)
            {
                Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(Building.Data.Id, angle, Building.Blueprint);
                animatedSprite.SetSprites(sprites, Building.Data.Width, Building.Data.Height, angle, false);
                animatedSprite.SetFps(12);
            }
            else
            {
                Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(Building.Data.Id, angle, Building.Blueprint);
                _sprite.sprite = sprites[0];
                if (animatedSprite != null)
                {
                    animatedSprite.SetSprites(sprites, Building.Data.Width, Building.Data.Height, angle, false);
                }
            }
            SetScale();
        }
    }

    protected override void Redraw()
    {
        if (_co != null)
        {
            if (_co.Blueprint == false)
            {
                if (animatedSprite != null)
                {
                    // The animation loops only once at least one objective is done, outside the
                    // editor, and while the building crafts; every other case stops it.
                    if (ActiveComponent.Model.CurrentData.DoneObjectives.Count > 0 && !ActiveComponent.Model.IsEditor)
                    {
                        if (_co.IsCrafting())
                        {
                            animatedSprite.enabled = true;
                            animatedSprite.PlayLoop();
                        }
                        else
                        {
                            animatedSprite.Stop();
                        }
                    }
                    else
                    {
                        animatedSprite.Stop();
                    }
                }
            }
        }

        // Every CatOrigin view stops here; the rest serves only the brush preview.
        if (_co != null)
            return;

        if (animatedSprite == null || !animatedSprite.enabled)
            if (_sprite != null && ActiveComponent.Controller.MapController.CurrentData != null)
            {
                // Only the view that is the map's brush follows the brush's rotation and selected
                // building type.
                if (gameObject == ActiveComponent.Controller.MapController.Brush.gameObject)
                {
                    int angle = ActiveComponent.Controller.MapController.AngleState;
                    if (ActiveComponent.Controller.MapController.CurrentData.Id == "CAT_EXIT")
                        angle %= 2;
                    _sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, angle);
                    SetScale();
                }
            }
    }

    public override void SetVisualState(bool state)
    {
        base.SetVisualState(state);
        if (state)
        {
            // Rebuilds the output slide whenever the view is shown again.
            NextRecalc();
        }
    }

    public override void NextRecalc()
    {
        // Reset first, so every early return below leaves the slide disabled and both lists empty.
        showOutItemMove = false;
        _itemEndPosOut.Clear();
        _itemStartPosOut.Clear();

        if (OutItem == null)
            return;

        if (_co == null)
            return;

        if (_co.outputs == null)
            return;

        // Only a building with exactly one output gets the slide.
        if (_co.outputs.Length != 1)
            return;

        if (!Logic.IsOnMap(_co.outputs[0]))
            return;

        // check for special cases
        Vector3Int target = _co.outputs[0];
        Building nextBuilding = Map.MapLayers[target.z].Buildings[target.x, target.y];
        if (nextBuilding == null)
        {
            showOutItemMove = false;
            return;
        }

        // For any of these target kinds the slide is not shown.
        if (nextBuilding.IsSplitter || nextBuilding.IsTunnel() || nextBuilding.IsShop() || nextBuilding.IsCatOrigin()
            || nextBuilding.IsCraftingBuilding() || nextBuilding.IsDock || nextBuilding.IsTradePort || nextBuilding.IsManipulator
            || nextBuilding.IsML())
        {
            showOutItemMove = false;
            return;
        }

        showOutItemMove = true;

        RecalStartEndPos();
    }

    private void RecalStartEndPos()
    {
        // The start is one cell back from the output, against the facing: angle 0 shifts x by -1,
        // angle 1 y by +1, angle 2 x by +1, angle 3 y by -1.
        Vector3 startPosition = Logic.GetWorldPosition(_co.outputs[0]);
        switch (_co.Angle)
        {
            case 0:
                startPosition.x -= 1;
                break;
            case 1:
                startPosition.y += 1;
                break;
            case 2:
                startPosition.x += 1;
                break;
            case 3:
                startPosition.y -= 1;
                break;
        }

        Vector3 endPosition = _co.outputs[0];

        // Even angles lift the start by VerticalItemOffset; the end gets the same lift unless the
        // next building is a transporter at an odd angle.
        if (_co.Angle % 2 == 0)
            startPosition.y += ActiveComponent.Model.VerticalItemOffset;

        Vector3Int next = _co.outputs[0];
        if (Logic.IsOnMap(next))
        {
            Building nextBuilding = Map.MapLayers[next.z].Buildings[next.x, next.y];
            if (nextBuilding != null && (!nextBuilding.IsTransporter || nextBuilding.Angle % 2 == 0))
                endPosition.y += ActiveComponent.Model.VerticalItemOffset;
        }

        _itemEndPosOut.Add(endPosition);
        _itemStartPosOut.Add(startPosition);

        // For example, start (0,0), end (2,0) and time scale 0.5 give a velocity of (4,0); z is
        // zeroed so depth never changes.
        elementVelociy = (endPosition - startPosition) / ActiveComponent.Model.SimulationTimeScale;
        elementVelociy.z = 0;

        // Shown fully transparent at the start until a move begins.
        OutItem.gameObject.SetActive(true); //Give cat to move 
        Color color = Color.white;
        color.a = 0;
        OutItem.color = color;
        OutItem.transform.position = startPosition;
    }

    public override void LockStartTickStats()
    {
        if(NotHiddenForOptimization == false)
        {
            return;
        }
        if (_co == null)
            return;

        if (OutItem == null)
            return;

        if (_itemStartPosOut.Count == 0)
            return;

        CanSend = _co.CanSend;

        OutItem.gameObject.transform.position = (_itemStartPosOut[0]);
        moveOutItemToStartPos = true;

        // The renderer stays hidden while there is nothing to send.
        OutItem.enabled = CanSend;

        if (CanSend)
        {
            Color color = Color.white;
            color.a = 0;
            OutItem.color = color;

            OutItem.sprite = Logic.GenerateCatSprite(_co.SendCat, false);
            if (!catScale)
            {
                catScale = true;
                // Scale is 64 over the pixel size, so a sprite 128 pixels wide gets an x scale of
                // 0.5.
                float width = (int)OutItem.sprite.rect.width;
                float height = (int)OutItem.sprite.rect.height;
                float requiredSize = 64f;
                OutItem.transform.localScale = new Vector3((requiredSize / width), (requiredSize / height), 1);
            }

            OutItem.gameObject.SetActive(CanSend); //Give cat to move 
            OutItem.enabled = true;
            // Elapsed time for the move is measured from here.
            startTime = Time.time;
        }
    }

    void LateUpdate()
    {
        // Update and LateUpdate both position the sprite; with the same Time.time in a frame, both
        // calls give the same result.
        if (!showOutItemMove)
            return;
        else TryMoveVisual();
    }

    void Update()
    {
        if (!showOutItemMove)
            return;
        else TryMoveVisual();
    }

    private void TryMoveVisual()
    {
        if (CanSend == true)
        {
            // The first frame after arming only snaps the sprite back and keeps it transparent.
            if (moveOutItemToStartPos)
            {
                moveOutItemToStartPos = false;
                OutItem.transform.position = _itemStartPosOut[0];
                Color colInit = Color.white;
                colInit.a = 0;
                OutItem.color = colInit;
            }
            else
            {
                // logic to move
                if (ActiveComponent.Model.SimulationTimeScale - (Time.time - startTime) >= 0.005f)
                {
                    // The sprite moves while at least 0.005 s of SimulationTimeScale remain; with
                    // a scale of 1 and 0.4 s elapsed, it sits at start + 0.4 × velocity.
                    OutItem.transform.position = _itemStartPosOut[0] + elementVelociy * (Time.time - startTime);
                }
                else
                {
                    // Once time is up, later frames do nothing until LockStartTickStats arms the
                    // next move; the sprite stays where it was last placed.
                    CanSend = false;
                    return;
                }

                // logic to spawn
                Color color = Color.white;
                // Alpha rises linearly with elapsed time, so halfway through the move the alpha is
                // 0.5.
                float t = (Time.time - startTime) / ActiveComponent.Model.SimulationTimeScale;
                color.a = t;

                OutItem.color = color;
            }
        }
    }
}
