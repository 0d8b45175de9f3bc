using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GRASS_COLLECTOR_ViewController : CraftBuildingViewController {
    [SceneBind("Arms/ARM_0")]
    public AnimatedSprite arm0;
    [SceneBind("Arms/ARM_1")]
    public AnimatedSprite arm1;
    [SceneBind("Arms/ARM_2")]
    public AnimatedSprite arm2;
    [SceneBind("Arms/ARM_3")]
    public AnimatedSprite arm3;
    
    [SceneBind("HiddenArms/ARM_0")]
    public SpriteRenderer harm0;
    [SceneBind("HiddenArms/ARM_1")]
    public SpriteRenderer harm1;
    [SceneBind("HiddenArms/ARM_2")]
    public SpriteRenderer harm2;
    [SceneBind("HiddenArms/ARM_3")]
    public SpriteRenderer harm3;

    /// <summary>
    /// Indexed by rotation angle, so entry n belongs to angle n; the Add order in Init must match
    /// the ARM_n paths.
    /// </summary>
    private List<AnimatedSprite> arms = new List<AnimatedSprite>();
    private List<SpriteRenderer> hiddenArms = new List<SpriteRenderer>();
    /// <summary>
    /// SpriteRenderers taken from the animated arms, in the same angle order.
    /// </summary>
    private List<SpriteRenderer> armsSprites = new List<SpriteRenderer>();
    
    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init(data, dummy);
        arms.Clear();
        arms.Add(arm0);
        arms.Add(arm1);
        arms.Add(arm2);
        arms.Add(arm3);
        
        hiddenArms.Clear();
        hiddenArms.Add(harm0);
        hiddenArms.Add(harm1);
        hiddenArms.Add(harm2);
        hiddenArms.Add(harm3);
        
        foreach (var h in arms)
        {
            armsSprites.Add(h.transform.GetComponent<SpriteRenderer>());
        }
        
        foreach (var arm in arms)
        {
            arm.gameObject.SetActive(false);
        }
        
        foreach (var harm in hiddenArms)
        {
            harm.gameObject.SetActive(false);
        }
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        Redraw();
    }

    /// <summary>
    /// After a move, reloads the rotated body sprite and, if crafting, rewinds the arm and body
    /// animations to frame one before reapplying the last highlight state.
    /// </summary>
    public override void ForceRedrawAfterRelocation()
    {
        ForceRedraw();
        if (Building != null)
        {
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Building.Data.Id, Building.Angle);
            _sprite.sortingOrder = 5;
            SetScale(false);
        }

        if (_craftBuilding != null)
        {
            if (_craftBuilding.CraftInProgress || _craftBuilding.FinishedWorkingThisTick)
            {
                arms[_craftBuilding.Angle].SetFirstFrame();
                this.animatedSprite.SetFirstFrame();
            }
        }
        
        Highlight(currentHighited, Vector3Int.zero);
    }

    protected override void Redraw()
    {
        if(_craftBuilding != null)
        {
            foreach (var arm in arms)
            {
                arm.gameObject.SetActive(false);
            }
            foreach (var harm in hiddenArms)
            {
                harm.gameObject.SetActive(false);
            }

            // Exactly one of the pair for the current angle ends up active. The animated arm shows
            // when the cursor is far, nothing is highlighted and the building is outside a
            // blueprint scheme; otherwise the hidden arm shows.
            arms[_craftBuilding.Angle].gameObject.SetActive(!close && !currentHighited && !_craftBuilding.InsideBlueprintScheme );
            hiddenArms[_craftBuilding.Angle].gameObject.SetActive(close || currentHighited || _craftBuilding.InsideBlueprintScheme );

            // FinishedWorkingThisTick keeps the arm moving during the tick in which crafting ends.
            if (_craftBuilding.CraftInProgress || _craftBuilding.FinishedWorkingThisTick)
            {
                arms[_craftBuilding.Angle].PlayLoop();
                this.animatedSprite.PlayLoop();
                armsSprites[_craftBuilding.Angle].enabled = true;
            }
            else
            {
                arms[_craftBuilding.Angle].Stop();
                this.animatedSprite.Stop();
            }
        }
        else
        {
            foreach (var arm in arms)
            {
                arm.gameObject.SetActive(false);
            }
            foreach (var harm in hiddenArms)
            {
                harm.gameObject.SetActive(false);
            }
            // Without a building this is a placement preview, so the arm follows the brush
            // rotation; the bounds check skips any angle beyond the four arms.
            if (Controller.MapController != null && Controller.MapController.AngleState < arms.Count)
            {
                arms[Controller.MapController.AngleState].gameObject.SetActive(true);
            }
        }

        if (Building != null)
        {
            // The body sprite is only loaded while empty, so later redraws keep the current one;
            // ForceRedrawAfterRelocation reloads it explicitly.
            if (_sprite.sprite == null)
            {
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Building.Data.Id, Building.Angle);
                _sprite.sortingOrder = 5;
                SetScale(false);
                return;
            }
        }
        else if(Controller.MapController != null && Controller.MapController.CurrentData != null)
        {
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Controller.MapController.CurrentData.Id, Controller.MapController.AngleState);
            SetScale(false);
        }
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        if (_craftBuilding == null)
        {
            return;
        }
        base.Highlight(visible, point);
        // Starts from the highlight colour or plain white, and blueprints override that below.
        Color c = visible ? Controller.ViewSettings.HighlightColor : Color.white;
        if (Building != null)
        {
            if (Building.Blueprint)
            {
                c = visible ? Controller.ViewSettings.HighlightColor : Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
                // Blueprints blend half the base colour with half the blueprint colour. When not
                // highlighted, both halves are the blueprint colour, so the result is that colour
                // unchanged. Color division also halves alpha, which the next lines overwrite.
                c /= 2;
                c += Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") / 2;
                if (Building.InsideBlueprintScheme)
                {
                    c.a = 0.33f;
                }
                else
                {
                    // Blueprints placed directly under the first map layer's building root are
                    // drawn at one third opacity; all others are fully opaque.
                    c.a = this.gameObject.transform.parent == Map.MapLayers[0].BuildingsRoot ? 0.33f : 1.0f;
                }
            }
        }
        else if (Controller.MapController.BlueprintBrush)
        {
            c = visible ? Controller.ViewSettings.HighlightColor : Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
            c /= 2;
            c += Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") / 2;
        }

        if (visible)
        {
            // While highlighted, the animated arm becomes fully transparent and the hidden arm
            // below is switched on to stand in for it.
            c.a = 0.0f;
        }
        
        currentHighited = visible;
        arms[_craftBuilding.Angle].Img.color = c;
        hiddenArms[_craftBuilding.Angle].gameObject.SetActive(true);
    }

    private bool currentHighited;
    private bool close;
    
    /// <summary>
    /// Runs each frame, but does nothing until a model with current game data exists.
    /// </summary>
    private void Update()
    {
        if (Model == null)
        {
            return;
        }

        if (Model.CurrentData == null)
        {
            return;
        }
        
        // For a preview instance, always shows the hidden arm for the brush angle instead of the
        // animated one.
        if (_craftBuilding == null)
        {
            arms[Controller.MapController.AngleState].Img.gameObject.SetActive(false);
            hiddenArms[Controller.MapController.AngleState].gameObject.SetActive(true);
            return;
        }
        
        // Highlight already manages arm visibility, so the distance check is skipped and close is
        // reset for Redraw.
        if (currentHighited)
        {
            close = false;
            return;
        }

        // Measures the distance from the building to the build cursor. At 5 units close becomes
        // true, hiding the animated arm and showing the hidden one; at 6 or more the animated arm
        // returns.
        close = Vector3.Distance(_craftBuilding.Coordinate.ToVector3(),
                   Controller.MapController.BuildCoordinate.ToVector3()) < 6;
        arms[_craftBuilding.Angle].Img.gameObject.SetActive(!close);
        hiddenArms[_craftBuilding.Angle].gameObject.SetActive(close);
    }
}
