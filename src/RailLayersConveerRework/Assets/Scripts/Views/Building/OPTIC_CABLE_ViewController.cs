/*
 * Draws a cable building whose sprite shows which of its four side neighbours it connects to.
 * Redraw builds a suffix of four _0/_1 flags and loads the sprite named by the data Id plus that
 * suffix, falling back to the plain Id. The neighbours come from the blueprint scheme, from the
 * map layer, or from the brush position for a preview with no building. Placing or destroying a
 * cable asks the surrounding cables to refresh, so their flags can follow the change.
 */
using System.Collections.Generic;
using UnityEngine;

public class OPTIC_CABLE_ViewController : BuildingViewController
{
    private void Awake()
    {
        // Update stays off until AssociateWithBuilding enables the component.
        this.enabled = false;
    }

    /// <summary>
    /// Overrides OnInit with no behaviour.
    /// </summary>
    protected override void OnInit()
    {
    }

    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init(data, dummy);
        // The sprite is taken from this GameObject's own SpriteRenderer after the base Init.
        _sprite = GetComponent<SpriteRenderer>();
    }
    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        // Neighbours are refreshed on association, so adjacent cables redraw with this building
        // present.
        RefreshNeighbors();
        SetMarkers(this.Building);
        this.enabled = true;
        if (building != null && !building.InsideBlueprintScheme)
        {
            // The sorting layer is Buildings plus the terrain height at the cell, clamped to at
            // least 0; blueprints are then drawn through Highlight(false).
            _sprite.sortingLayerName = "Buildings" + Mathf.Max(0, ActiveComponent.Model.CurrentData.HeightMap[building.Coordinate.z][building.Coordinate.x, building.Coordinate.y]).ToString();
            if (building.Blueprint)
            {
                Highlight(false, building.Coordinate);
            }
        }
    }

    private void RefreshNeighbors()
    {
        if (Building != null)
        {
            // Visits the 3x3 block on the same layer, with diagonals and this cell included, and
            // refreshes each cell that HasOpticCable accepts.
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    Vector3Int nCoordinate = new Vector3Int(j, i, 0) + Building.Coordinate;
                    if (HasOpticCable(nCoordinate))
                    {
                        Logic.TryRefresh(nCoordinate);
                    }
                }
            }
        }
    }

    #region Models

    public override void Tick()
    {

    }

    #endregion

    #region Lifetime

    public override void OnBuildingDestroy()
    {
        // On removal the surrounding cables are refreshed so they can recompute their connection
        // flags.
        RefreshNeighbors();
    }

    public override void Refresh()
    {
        Redraw();
    }

    #endregion

    #region Visual

    protected override void Redraw()
    {
        // The order of these offsets fixes the order of the flags: +x, -y, -x, +y.
        List<Vector3Int> neighbourPositions = new List<Vector3Int>();
        neighbourPositions.Add(new Vector3Int(1, 0, 0));
        neighbourPositions.Add(new Vector3Int(0, -1, 0));
        neighbourPositions.Add(new Vector3Int(-1, 0, 0));
        neighbourPositions.Add(new Vector3Int(0, 1, 0));
        string suffix = "";

        Vector3Int point = Vector3Int.zero;
        if (Building != null)
        {
            if (Building.InsideBlueprintScheme)
            {
                point = Building.Coordinate;
                foreach (var cellPos in neighbourPositions)
                {
                    Vector3Int neighbourCoord = point + cellPos;
                    // Inside a blueprint scheme, neighbours are looked up by coordinate, and a
                    // missing key counts as no connection.
                    if (!Scheme.BuildingsByCoord.ContainsKey(neighbourCoord))
                    {
                        suffix += "_0";
                    }
                    else
                    {
                        Building b = Scheme.BuildingsByCoord[neighbourCoord];
                        // A neighbour connects when its Type is OPTIC_CABLE or its data is marked
                        // as a cluster; for example, cables to the right and above only give
                        // _1_0_0_1.
                        if (b != null && b.Data.Type == "OPTIC_CABLE")
                        {
                            suffix += "_1";
                        }
                        else if (b != null && b.Data.Cluster == true)
                        {
                            suffix += "_1";
                        }
                        else
                        {
                            suffix += "_0";
                        }
                    }
                }
            }
            else
            {
                point = Building.Coordinate;
                foreach (var cellPos in neighbourPositions)
                {
                    Vector3Int neighbourCoord = point + cellPos;
                    // Cells outside the layer's width and height count as _0 instead of being
                    // indexed.
                    if ((neighbourCoord.x) < 0 ||
                        (neighbourCoord.x) >= Map.MapLayers[point.z].Width ||
                        (neighbourCoord.y) < 0 ||
                        (neighbourCoord.y) >= Map.MapLayers[point.z].Height)
                    {
                        suffix += "_0";
                    }
                    else
                    {
                        if (Map.MapLayers[point.z].Buildings[neighbourCoord.x, neighbourCoord.y] != null && Map.MapLayers[point.z].Buildings[neighbourCoord.x, neighbourCoord.y].Data.Type == "OPTIC_CABLE")
                        {
                            suffix += "_1";
                        }
                        else if (Map.MapLayers[point.z].Buildings[neighbourCoord.x, neighbourCoord.y] != null && Map.MapLayers[point.z].Buildings[neighbourCoord.x, neighbourCoord.y].Data.Cluster == true)
                        {
                            suffix += "_1";
                        }
                        else
                        {
                            suffix += "_0";
                        }
                    }
                }
            }
        }
        else
        {
            // With no building, the view is a brush preview, so neighbours are read around
            // BuildCoordinate on the current layer.
            point = ActiveComponent.Controller.MapController.BuildCoordinate;
            foreach (var cellPos in neighbourPositions)
            {
                Vector3Int neighbourCoord = point + cellPos;
                if ((neighbourCoord.x) < 0 ||
                    (neighbourCoord.x) >= Map.CurLayer.Width ||
                    (neighbourCoord.y) < 0 ||
                    (neighbourCoord.y) >= Map.CurLayer.Height)
                {
                    suffix += "_0";
                }
                else
                {

                    if (Map.CurLayer.Buildings[neighbourCoord.x, neighbourCoord.y] != null && Map.CurLayer.Buildings[neighbourCoord.x, neighbourCoord.y].Data.Type == "OPTIC_CABLE")
                    {
                        suffix += "_1";
                    }
                    else if (Map.CurLayer.Buildings[neighbourCoord.x, neighbourCoord.y] != null && Map.CurLayer.Buildings[neighbourCoord.x, neighbourCoord.y].Data.Cluster == true)
                    {
                        suffix += "_1";
                    }
                    else
                    {
                        suffix += "_0";
                    }

                }
            }
        }

     
        Sprite buildingSprite = null;


        if (Building != null)
        {
            // When GetBuildingSprite returns null for the suffixed name, the plain Id sprite is
            // used instead.
            buildingSprite = Logic.GetBuildingSprite(Building.Data.Id + suffix);
            if (buildingSprite == null)
            {
                buildingSprite = Logic.GetBuildingSprite(Building.Data.Id);
            }
        }
        else
        {
            buildingSprite = Logic.GetBuildingSprite(ActiveComponent.Controller.MapController.CurrentData.Id + suffix);
            if (buildingSprite == null)
            {
                buildingSprite = Logic.GetBuildingSprite(ActiveComponent.Controller.MapController.CurrentData.Id);
            }
        }
        _sprite.sprite = buildingSprite;
    }

    private bool IsHorizontal(int angle)
    {
        // True for multiples of 180 such as 0 and 180, false for 90 or 270.
        return angle % 180 == 0;
    }

    private bool IsVertical(int angle)
    {
        return !IsHorizontal(angle);
    }

    private bool HasOpticCable(Vector3Int coordinate)
    {
        // Matches on the Id of the First building found at the coordinate; an empty cell or a null
        // First gives false.
        var building = Logic.GetBuilding(coordinate);
        return building != null && building.First != null && building.First.Data.Id == "OPTIC_CABLE";
    }

    #endregion
}
