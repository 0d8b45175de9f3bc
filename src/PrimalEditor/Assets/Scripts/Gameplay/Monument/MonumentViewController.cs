/*
 * Keeps a monument's building view in step with its building, redrawing after association and
 * after each item or craft event. Every override runs the base handler first, then calls Redraw,
 * so the base state is updated before drawing.
 */
using System.Collections.Generic;
using UnityEngine;

public class MonumentViewController : CraftBuildingViewController
{
    private Monument _monumemt;


    protected override void OnInit()
    {

    }


    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);

        _monumemt = Building as Monument;

        // Set from Building after the base call, so a failed Monument cast leaves _monumemt null
        // without affecting this flag.
        InitedWithBuilding = Building != null;
        Redraw();
    }

    public override void OnItemsReceived(List<ItemData> items)
    {
        base.OnItemsReceived(items);
        Redraw();
    }

    public override void OnCraftStarted(string itemType)
    {
        base.OnCraftStarted(itemType);
        Redraw();
    }

    public override void OnItemCrafted(string itemType)
    {
        base.OnItemCrafted(itemType);
        Redraw();
    }

    public override void OnItemGone(ItemData item)
    {
        base.OnItemGone(item);
        Redraw();
    }
}
