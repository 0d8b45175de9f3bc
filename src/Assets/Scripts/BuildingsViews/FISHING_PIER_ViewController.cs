/*
 * Draws a fishing pier building plus one of four robot animations chosen by the craft building's
 * angle, and tints those robots together with the base highlight. Init fills parallel lists of
 * robots and their sprite renderers. Redraw, also run by AssociateWithBuilding, shows the robot
 * for the current angle, plays or stops it, and sets the building sprite. With no building
 * attached, it uses the map controller's current data and angle state instead.
 */
using System.Collections.Generic;
using UnityEngine;

public class FISHING_PIER_ViewController : CraftBuildingViewController
{
    [SceneBind("Robot0")] public AnimatedSprite robot0;
    [SceneBind("Robot1")] public AnimatedSprite robot1;
    [SceneBind("Robot2")] public AnimatedSprite robot2;
    [SceneBind("Robot3")] public AnimatedSprite robot3;
    
    /// <summary>
    /// Indexed by Angle, so angles 0 to 3 select Robot0 to Robot3; robotsSprites follows the same
    /// order.
    /// </summary>
    private List<AnimatedSprite> robots = new List<AnimatedSprite>();
    private List<SpriteRenderer> robotsSprites = new List<SpriteRenderer>();

    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init(data, dummy);
        robots.Clear();

        robots.Add(robot0);
        robots.Add(robot1);
        robots.Add(robot2);
        robots.Add(robot3);

        foreach (var r in robots)
        {
            robotsSprites.Add(r.transform.transform.GetComponent<SpriteRenderer>());
        }
    }

    public override void SwitchMarkers(bool visible)
    {
        base.SwitchMarkers(visible);
        // After the base placement, the efficiency marker is moved onto the building sprite's
        // position.
        if (Efficiency != null)
            Efficiency.transform.position = _sprite.transform.position;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        
        var color = visible ? Controller.ViewSettings.HighlightColor : Color.white;
        
        // For blueprints the tint is the average of the chosen color and the blueprint color. When
        // not highlighted this gives the pure blueprint color; when highlighted it gives the point
        // halfway between the highlight and blueprint colors.
        if (Building != null && Building.Blueprint)
        {
            color = visible ? Controller.ViewSettings.HighlightColor : Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
            color /= 2;
            color += Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") / 2;
            // Alpha is 0.33 inside a blueprint scheme or when the object sits directly under the
            // first map layer's buildings root, and fully opaque otherwise.
            if (Building.InsideBlueprintScheme)
                color.a = 0.33f;
            else
                color.a = gameObject.transform.parent == Map.MapLayers[0].BuildingsRoot ? 0.33f : 1f;
        }

        foreach (var r in robotsSprites)
        {
            r.color = color;
        }
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        Redraw();
    }

    protected override void Redraw()
    {
        if (_craftBuilding != null)
        {
            // All four robots are switched off first, so only the one matching the current angle
            // stays active.
            foreach (var r in robots)
                r.gameObject.SetActive(false);
            robots[_craftBuilding.Angle].gameObject.SetActive(true);

            // The robot also animates on the tick in which a craft just finished, not only while
            // crafting.
            if (_craftBuilding.CraftInProgress || _craftBuilding.FinishedWorkingThisTick)
            {
                robots[_craftBuilding.Angle].PlayLoop();
                robotsSprites[_craftBuilding.Angle].enabled = true;
            }
            else
            {
                robots[_craftBuilding.Angle].Stop();
            }
        }
        else
        {
            foreach (var r in robots)
                r.gameObject.SetActive(false);
        }
        
        if (Building != null)
        {
            _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Building.Data.Id, Building.Angle, Building);
            _sprite.sortingOrder = 5;
            _sprite.sortingLayerName = "Buildings1";
            SetScale(false);
        }
        else
        {
            // Without a building, the sprite comes from the map controller's current data and
            // angle state, and only when that data exists.
            if (Controller.MapController != null && Controller.MapController.CurrentData != null)
            {
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(Controller.MapController.CurrentData.Id,
                    Controller.MapController.AngleState);
                SetScale(false);
            }
        }
    }
}
