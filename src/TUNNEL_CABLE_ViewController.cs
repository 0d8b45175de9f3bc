/*
 * Shows a tunnel cable building's sprite, choosing variant 0 when the object sits under the first
 * map layer's buildings root and 1 otherwise. The component stays disabled until
 * AssociateWithBuilding enables it, redraws, and sets markers.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class TUNNEL_CABLE_ViewController : BuildingViewController
{
    private void Awake()
    {
        enabled = false;
    }

    protected override void OnInit()
    {
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        enabled = true;
        Redraw();
        SetMarkers(Building);
    }

    public override void OnBuildingDestroy()
    {
    }

    public override void Refresh()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        var index = 0;
        // Any other parent, such as another layer's root, gives the sprite name "TUNNEL_CABLE_1".
        if (gameObject.transform.parent != Map.MapLayers[0].BuildingsRoot)
        {
            index = 1;
        }
        var buildingSprite = Logic.GetBuildingSprite("TUNNEL_CABLE_" + index, false);
        _sprite.sprite = buildingSprite;
    }
}
