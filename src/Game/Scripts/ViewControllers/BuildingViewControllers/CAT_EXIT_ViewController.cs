/*
 * Drives the visuals of a cat exit building, using only two orientations since every sprite lookup
 * uses Angle % 2. An associated building either gets an AnimatedSprite that loops whenever it is
 * not a blueprint, or, when it has a single frame and is not a blueprint, a static sprite plus a
 * WorkFX child object. Without a CatExit model the view draws the controller's selected building
 * as a placement preview.
 */
using System;
using UnityEngine;

public class CAT_EXIT_ViewController : BuildingViewController
{
    private Vector3 defaultScale = Vector3.one;
    /// <summary>
    /// Null when the associated building is not a CatExit; Redraw then takes the preview path.
    /// </summary>
    private CatExit _co;
    protected SpriteRenderer workFx;

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        
        _co = this.Building as CatExit;

        if (_co == null)
        {
            if (this.animatedSprite != null)
            {
                this.animatedSprite.enabled = false;
            }
            return;
        }
        this._sprite.transform.localScale = defaultScale;

        // An AnimatedSprite is added only when the sprite set has two or more frames.
        if (this.animatedSprite == null)
        {
            Sprite[] sprite2Anim = Logic.GetBuildingsSpriteWithRotation(building.Data.Id, building.Angle % 2, building.Blueprint);
            if (sprite2Anim != null && sprite2Anim.Length > 1)
            {
                animatedSprite = _sprite.gameObject.AddComponent<AnimatedSprite>();
            }
        }

        // Non-blueprint buildings without animation get a WorkFX instance placed at this object's
        // position and parented to it.
        if (this.animatedSprite == null && !this.Building.Blueprint)
        {
            GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("FX/WorkFX"), base.gameObject.transform.position, Quaternion.identity);
            this.workFx = gameObject.GetComponent<SpriteRenderer>();
            this.workFx.transform.SetParent(base.transform);
        }
        else
        {
            

            // Reached for blueprints or animated buildings; a frame count above one here means the
            // component was created above or already existed, so animatedSprite is set.
            Sprite[] sprite2Anim = Logic.GetBuildingsSpriteWithRotation(building.Data.Id, building.Angle % 2, building.Blueprint);
            if (sprite2Anim.Length > 1)
            {
                this.animatedSprite.SetSprites(sprite2Anim, this.Building.Data.Width, this.Building.Data.Height, this.Building.Angle % 2, false, false);
                this.animatedSprite.enabled = true;
            }
            else
            {
                this._sprite.sprite = sprite2Anim[0];
            }
        }
        Redraw();
        SetScale(false);
    }

    public override void OnCraftStarted(string itemType)
    {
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

    public override void ForceRedraw()
    {
        NextRecalc();
        base.ForceRedraw();
        if (this.Building != null)
        {
            // Blueprints always fall back to the first frame as a static sprite, even when an
            // AnimatedSprite exists.
            if (this.animatedSprite != null && !this.Building.Blueprint)
            {
                Sprite[] sprite2Anim = Logic.GetBuildingsSpriteWithRotation(this.Building.Data.Id, this.Building.Angle %2, this.Building.Blueprint);
                animatedSprite.SetSprites(sprite2Anim, this.Building.Data.Width, this.Building.Data.Height, this.Building.Angle % 2, false, false);
                animatedSprite.SetFullCycleTime(1.25f);
                this.animatedSprite.PlayLoop();
            }
            else
            {
                Sprite[] sprite2Anim = Logic.GetBuildingsSpriteWithRotation(this.Building.Data.Id, this.Building.Angle % 2, this.Building.Blueprint);
                this._sprite.sprite = sprite2Anim[0];
            }
            SetScale(false);
        }
    }

    protected override void Redraw()
    {
        if (_co != null)
        {
            // The loop is restarted on every Tick while the view is visible and the building is
            // not a blueprint.
            if (this.animatedSprite != null  && !this.Building.Blueprint)
            {
                this.animatedSprite.enabled = true;
                this.animatedSprite.PlayLoop();
            }
        }
        else if (this._sprite != null && ActiveComponent.Controller.MapController.CurrentData != null)
        {
            this._sprite.sprite = Logic.GetBuildingSpriteWithRotation(ActiveComponent.Controller.MapController.CurrentData.Id, ActiveComponent.Controller.MapController.AngleState % 2, null);
            SetScale(false);
        }
    }

    public override void SetVisualState(bool state)
    {
        base.SetVisualState(state);
    }
}
