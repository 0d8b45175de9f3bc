/*
 * Chooses a hedge's sprite from which of its four side neighbours share its building id, and keeps
 * the neighbours' sprites in step when a hedge is placed or removed. Redraw builds a suffix of
 * four "_0"/"_1" flags, reading them from the blueprint scheme, from the map layer, or, for the
 * brush preview, from the current layer at the build coordinate. If no sprite exists for that
 * suffix, it falls back to the plain id sprite. AssociateWithBuilding and OnBuildingDestroy ask
 * Logic to refresh every matching hedge in the surrounding 3×3 block. The component stays disabled
 * from Awake until it is associated.
 */
using System.Collections.Generic;
using UnityEngine;

public class HEDGE_ViewController : BuildingViewController
{
    void Awake()
    {
        enabled = false;
    }

    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init(data, dummy);
        // Falls back to this object's own SpriteRenderer when none is set.
        if (_sprite == null)
        {
            _sprite = GetComponent<SpriteRenderer>();
        }
    }

    /// <summary>
    /// Does not call the base, so no OnInit work runs for hedges.
    /// </summary>
    protected override void OnInit()
    {

    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        RefreshNeighbors();
        SetMarkers(Building);
        enabled = true;
    }

    private void RefreshNeighbors()
    {
        if (Building != null)
        {
            // Covers the 3×3 block, including the hedge's own cell and the diagonals: a hedge at
            // (5,5) checks x and y from 4 to 6.
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    Vector3Int coord = new Vector3Int(j, i, 0) + Building.Coordinate;
                    if (HasHedge(coord))
                    {
                        Logic.TryRefresh(coord);
                    }
                }
            }
        }
    }

    public override void Tick()
    {

    }

    public override void OnBuildingDestroy()
    {
        RefreshNeighbors();
    }

    public override void Refresh()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        string type = string.Empty;
        // With no building, this is the brush preview, which uses the selected building type.
        if (Building == null)
        {
            type = ActiveComponent.Controller.MapController.CurrentData.Id;
        }
        else
        {
            type = Building.Data.Id;
        }

        // This order fixes the suffix as right, down, left, up; neighbours only to the right and
        // above give "_1_0_0_1".
        List<Vector3Int> coords = new List<Vector3Int>();
        coords.Add(new Vector3Int(1, 0, 0));
        coords.Add(new Vector3Int(0, -1, 0));
        coords.Add(new Vector3Int(-1, 0, 0));
        coords.Add(new Vector3Int(0, 1, 0));

        string suffix = "";

        Vector3Int coordinate = Vector3Int.zero;
        if (Building != null)
        {
            if (Building.InsideBlueprintScheme)
            {
                coordinate = Building.Coordinate;
                for (int i = 0; i < coords.Count; i++)
                {
                    Vector3Int c = coordinate + coords[i];
                    // In a scheme, neighbours come from the scheme's coordinate dictionary;
                    // missing or differing entries count as "_0".
                    if (Scheme.BuildingsByCoord.ContainsKey(c))
                    {
                        Building b = Scheme.BuildingsByCoord[c];
                        if (b != null && b.Data.Id == type)
                        {
                            suffix += "_1";
                        }
                        else
                        {
                            suffix += "_0";
                        }
                    }
                    else
                    {
                        suffix += "_0";
                    }
                }
            }
            else
            {
                coordinate = Building.Coordinate;
                for (int i = 0; i < coords.Count; i++)
                {
                    Vector3Int c = coordinate + coords[i];
                    // Off-map cells count as "_0", so hedges at the map edge are drawn as open on
                    // that side.
                    if (c.x >= 0 && c.x < Map.MapLayers[coordinate.z].Width && c.y >= 0 && c.y < Map.MapLayers[coordinate.z].Height)
                    {
                        if (Map.MapLayers[coordinate.z].Buildings[c.x, c.y] != null && Map.MapLayers[coordinate.z].Buildings[c.x, c.y].Data.Id == type)
                        {
                            suffix += "_1";
                        }
                        else
                        {
                            suffix += "_0";
                        }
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
            // The preview reads neighbours from the current layer around the brush's build
            // coordinate.
            coordinate = ActiveComponent.Controller.MapController.BuildCoordinate;
            for (int i = 0; i < coords.Count; i++)
            {
                Vector3Int c = coordinate + coords[i];
                if (c.x >= 0 && c.x < Map.CurLayer.Width && c.y >= 0 && c.y < Map.CurLayer.Height)
                {
                    if (Map.CurLayer.Buildings[c.x, c.y] != null && Map.CurLayer.Buildings[c.x, c.y].Data.Id == type)
                    {
                        suffix += "_1";
                    }
                    else
                    {
                        suffix += "_0";
                    }
                }
                else
                {
                    suffix += "_0";
                }
            }
        }

        Sprite sprite = Logic.GetBuildingSprite(type + suffix);
        // No sprite exists for this suffix, so the plain type sprite is used instead.
        if (sprite == null)
        {
            sprite = Logic.GetBuildingSprite(type);
        }
        _sprite.sprite = sprite;
    }

    private bool IsHorizontal(int angle)
    {
        // True for multiples of 180, such as 0 and 180; IsVertical is the negation.
        return angle % 180 == 0;
    }

    private bool IsVertical(int angle)
    {
        return !IsHorizontal(angle);
    }

    private bool HasHedge(Vector3Int coordinate)
    {
        Pair<Building, BuildingViewController> val = Logic.GetBuilding(coordinate);
        // Matches only the same building id as this hedge.
        return val != null && val.First != null && val.First.Data.Id == Building.Data.Id;
    }
}
