/*
 * Picks, layers and places the sprite for a resource building on the map, and keeps a fertilized
 * marker and a tier-dependent sprite in step with the building's state. Init only caches the
 * sprite renderer and an optional "Fertilized" child. AssociateWithBuilding sets the sorting
 * layer, loads a sprite through a chain of fallbacks, then runs Refresh, Redraw and SetScale. Tick
 * redraws only when the building raises DirtyRedraw and the view is visible. Redraw swaps the
 * sprite when a tier-0 collected key appears or clears. SetScale shrinks and nudges one-tile
 * buildings that sit at a ground edge beside ocean or impassable cells.
 */
using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

public class ResourceBuildingViewController : BuildingViewController
{
    /// <summary>
    /// Set only when a child named "Fertilized" exists; while it is null, Redraw skips all marker
    /// work.
    /// </summary>
    private SpriteRenderer fertilizedMarker;
    /// <summary>
    /// Fetched together with the marker and used only to find a world corner when placing it.
    /// </summary>
    private RectTransform selfRect;
    /// <summary>
    /// Requires a SpriteRenderer on this object or on a child named "Sprite"; if neither exists,
    /// Find returns null and the GetComponent call throws. No sprite is loaded here;
    /// AssociateWithBuilding does that.
    /// </summary>
    public override void Init(BuildingData data, bool dummy = false)
    {
        _sprite = gameObject.GetComponent<SpriteRenderer>();
        if (_sprite == null)
            _sprite = gameObject.transform.Find("Sprite").GetComponent<SpriteRenderer>();

        if (gameObject.transform.Find("Fertilized") != null)
        {
            fertilizedMarker = gameObject.transform.Find("Fertilized").GetComponent<SpriteRenderer>();
            selfRect = gameObject.GetComponent<RectTransform>();
        }
        Dummy = dummy;
        _data = data;
    }

    /// <summary>
    /// NotHiddenForOptimization also gates Tick, and Redraw returns early while the renderer is
    /// disabled, so a hidden view does no redraw work.
    /// </summary>
    public override void SetVisualState(bool state)
    {
        _sprite.enabled = state;
        NotHiddenForOptimization = state;
    }

    public override void AssociateWithBuilding(Building b)
    {
        Building = b;
        InitedWithBuilding = Building != null;
        if (b != null)
        {
            _data = b.Data;
            // The sorting layer is set only outside a blueprint scheme: a biome string containing
            // "WOOD_OCEAN" gives "Buildings0", any other gives "Buildings" plus the cell height,
            // e.g. height 2 gives "Buildings2".
            if (!b.InsideBlueprintScheme)
            {
                if (ActiveComponent.Model.CurrentData.Bioms[b.Coordinate.z][b.Coordinate.x, b.Coordinate.y].Contains("WOOD_OCEAN"))
                    _sprite.sortingLayerName = "Buildings0";
                else
                    _sprite.sortingLayerName = "Buildings" +
                        ActiveComponent.Model.CurrentData.HeightMap[b.Coordinate.z][b.Coordinate.x, b.Coordinate.y];
            }
            // Null when the building is not a ResourceBuilding, in which case Tick and Redraw skip
            // the tier and marker logic.
            _resourceBuilding = b as ResourceBuilding;

            if (_sprite != null)
            {
                // While an event is active, an event-specific id "<Id>_<eventId>" is tried first,
                // with the plain id as fallback.
                if (Program.EventActive)
                {
                    // For ids containing "VEIN" the third argument is x*857 + y*379, e.g. cell
                    // (2,3) gives 1714 + 1137 = 2851; every other id passes -1.
                    _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_" + Program.CurrentEvent.Id, (b.Data as ResourceData).RandomizableSprite,
                        b.Data.Id.Contains("VEIN") ? b.Coordinate.x * 857 + b.Coordinate.y * 379 : -1, b);
                    if (_sprite.sprite == null)
                    {
                        _sprite.sprite = Logic.GetBuildingSprite(_data.Id, (b.Data as ResourceData).RandomizableSprite,
                            b.Data.Id.Contains("VEIN") ? b.Coordinate.x * 857 + b.Coordinate.y * 379 : -1, b);
                    }
                }
                else
                {
                    _sprite.sprite = Logic.GetBuildingSprite(_data.Id, (b.Data as ResourceData).RandomizableSprite,
                        b.Data.Id.Contains("VEIN") ? b.Coordinate.x * 857 + b.Coordinate.y * 379 : -1, b);
                }

                // Further fallbacks: the plain id without randomization, then the id with "_0"
                // appended; the sprite stays null if all of them fail.
                if (_sprite.sprite == null)
                {
                    _sprite.sprite = Logic.GetBuildingSprite(_data.Id, false, -1, b);
                }
                if (_sprite.sprite == null)
                {
                    _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_0", false, -1, b);
                }
                _sprite.gameObject.isStatic = true;
            }
        }
        else if (_data != null)
        {
            _sprite.sprite = Logic.GetBuildingSprite(_data.Id, false, -1, null);
            if (_sprite.sprite == null)
                _sprite.sprite = Logic.GetBuildingSprite(_data.Id, false, -1, null);
            if (_sprite.sprite == null)
                _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_0", false, -1, null);
        }
        // SetScale runs last, after the sprite is chosen and Redraw has had a chance to swap it.
        Refresh();
        Redraw();
        SetScale();
        // The marker root is destroyed only when the building has neither inputs nor outputs, with
        // null and empty arrays treated alike.
        if (b != null)
        {
            if (b.inputs == null || b.inputs.Length == 0)
            {
                if (_markersRoot != null)
                {
                    if (b.outputs == null || b.outputs.Length == 0)
                    {
                        DestroyImmediate(_markersRoot.gameObject);
                    }
                }
            }
        }
    }

    public override void ForceRedraw()
    {
        if (Building != null)
        {
            SetMarkers(Building);
        }
        Redraw();
        SetScale();
    }

    /// <summary>
    /// Applies the base scaling and, for edge tiles, shrinks the sprite to 75% and shifts it.
    /// </summary>
    protected override void SetScale(bool force = false)
    {
        // When the sprite sits on a child, its local offset is reset first, so the shift added
        // further down starts from zero on each call.
        if (_sprite.transform != transform && _sprite.transform.localPosition != Vector3.zero)
            _sprite.transform.localPosition = Vector3.zero;
        if (Building != null && !Building.InsideBlueprintScheme)
        {
            // Only single-tile buildings outside the editor, excluding "OLD_TRANSPORTER", get the
            // edge adjustment.
            if (!ActiveComponent.Model.IsEditor && Building.Data.Width * Building.Data.Height == 1 && Building.Data.Id != "OLD_TRANSPORTER")
            {
                bool left = false, right = false, oceanOrImp = false;
                Vector3Int center = Building.Coordinate;
                // First test: a ground cell with ocean directly below. A side counts when the cell
                // beside it and the cell diagonally below it on that side are both ocean;
                // oceanOrImp records that this test matched.
                if (ActiveComponent.Model.CurrentData.Bioms[center.z][center.x, center.y].Contains("GROUND"))
                {
                    Vector3Int pos = center + Vector3Int.down;
                    if (Logic.IsOnMap(pos))
                    {
                        if (ActiveComponent.Model.CurrentData.Bioms[pos.z][pos.x, pos.y].Contains("OCEAN"))
                        {
                            Vector3Int diag1 = center + Vector3Int.left;
                            Vector3Int diag2 = center + Vector3Int.right;
                            Vector3Int diag1_1 = center + Vector3Int.left + Vector3Int.down;
                            Vector3Int diag2_1 = center + Vector3Int.right + Vector3Int.down;

                            if (Logic.IsOnMap(diag1) && ActiveComponent.Model.CurrentData.Bioms[diag1.z][diag1.x, diag1.y].Contains("OCEAN") &&
                                Logic.IsOnMap(diag1_1) && ActiveComponent.Model.CurrentData.Bioms[diag1_1.z][diag1_1.x, diag1_1.y].Contains("OCEAN"))
                            {
                                left = true;
                                oceanOrImp = true;
                            }
                            if (Logic.IsOnMap(diag2) && ActiveComponent.Model.CurrentData.Bioms[diag2.z][diag2.x, diag2.y].Contains("OCEAN") &&
                                Logic.IsOnMap(diag2_1) && ActiveComponent.Model.CurrentData.Bioms[diag2_1.z][diag2_1.x, diag2_1.y].Contains("OCEAN"))
                            {
                                right = true;
                                oceanOrImp = true;
                            }
                        }
                    }
                }
                // Second test, run only if the first found no side: a ground cell at height 0 with
                // impassable terrain directly above, checked on each side the same way but upward.
                // oceanOrImp stays false here.
                if (!left && !right && ActiveComponent.Model.CurrentData.Bioms[center.z][center.x, center.y].Contains("GROUND")
                    && ActiveComponent.Model.CurrentData.HeightMap[center.z][center.x, center.y] == 0)
                {
                    Vector3Int pos = center + Vector3Int.up;
                    if (Logic.IsOnMap(pos))
                    {
                        if (ActiveComponent.Model.CurrentData.Bioms[pos.z][pos.x, pos.y].Contains("IMPASSABLE"))
                        {
                            Vector3Int diag1 = center + Vector3Int.left;
                            Vector3Int diag2 = center + Vector3Int.right;
                            Vector3Int diag1_1 = center + Vector3Int.left + Vector3Int.up;
                            Vector3Int diag2_1 = center + Vector3Int.right + Vector3Int.up;

                            if (Logic.IsOnMap(diag1) && ActiveComponent.Model.CurrentData.Bioms[diag1.z][diag1.x, diag1.y].Contains("IMPASSABLE") &&
                                Logic.IsOnMap(diag1_1) && ActiveComponent.Model.CurrentData.Bioms[diag1_1.z][diag1_1.x, diag1_1.y].Contains("IMPASSABLE"))
                            {
                                left = true;
                            }
                            if (Logic.IsOnMap(diag2) && ActiveComponent.Model.CurrentData.Bioms[diag2.z][diag2.x, diag2.y].Contains("IMPASSABLE") &&
                                Logic.IsOnMap(diag2_1) && ActiveComponent.Model.CurrentData.Bioms[diag2_1.z][diag2_1.x, diag2_1.y].Contains("IMPASSABLE"))
                            {
                                right = true;
                            }
                        }
                    }
                }
                if (!left && !right)
                {
                    base.SetScale(force);
                }
                else
                {
                    // Forced base scaling, then 75%. With one side matched, the sprite moves 0.15
                    // away from that side and 0.15 up for ocean or down for impassable, e.g. ocean
                    // on the left only gives (+0.15, +0.15); with both sides it moves only
                    // vertically, by 0.2.
                    base.SetScale(true);
                    if (left || right)
                        _sprite.transform.localScale *= 0.75f;
                    if (left && !right)
                        _sprite.transform.position += Vector3.right * 0.15f + (oceanOrImp ? Vector3.up : Vector3.down) * 0.15f;
                    else if (!left && right)
                        _sprite.transform.position += Vector3.left * 0.15f + (oceanOrImp ? Vector3.up : Vector3.down) * 0.15f;
                    else if (left && right)
                        _sprite.transform.position += (oceanOrImp ? Vector3.up : Vector3.down) * 0.2f;
                }
            }
            else
            {
                base.SetScale(force);
            }
        }
        else
        {
            base.SetScale(force);
        }
    }

    public override void Tick()
    {
        if (!NotHiddenForOptimization)
            return;

        // The flag is cleared before Redraw, even if Redraw then returns early because the
        // renderer is disabled.
        if (_resourceBuilding != null && _resourceBuilding.DirtyRedraw)
        {
            _resourceBuilding.DirtyRedraw = false;
            Redraw();
        }
    }

    protected override void Redraw()
    {
        if (_sprite != null && !_sprite.enabled)
            return;
        if (_resourceBuilding != null)
        {
            if (fertilizedMarker != null)
            {
                fertilizedMarker.gameObject.SetActive(_resourceBuilding.Fertilized);
                if (_resourceBuilding.Fertilized)
                {
                    // Places the marker at this object's position plus the offset from the first
                    // returned world corner to that position, divided by the x scale, e.g.
                    // position (5,5), corner (4,4), scale 2 gives (5.5,5.5). The marker's scale is
                    // also divided by this object's x scale.
                    Vector3 dif = transform.position - Helper.GetWorldCorners(selfRect)[0];
                    dif /= transform.localScale.x;
                    fertilizedMarker.transform.position = transform.position + dif;
                    fertilizedMarker.transform.localScale = Vector3.one / transform.localScale.x * 0.3f;
                }
            }
            // Below max tier, tier 0 with a non-empty CollectedKey switches once to the
            // "<Id>_<key>" sprite; zeroTierSprite stops the sprite from reloading on every call.
            // Any other case below max tier, and every case at max tier, reverts to the plain
            // sprite only if that swap had been made.
            if (_resourceBuilding.Tier < _resourceBuilding.RData.MaxTier)
            {
                if (_resourceBuilding.Tier == 0 && _resourceBuilding.CollectedKey != null && _resourceBuilding.CollectedKey.Length > 0)
                {
                    if (!zeroTierSprite)
                    {
                        _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_" + _resourceBuilding.CollectedKey, 
                            _data.SpriteCanBeRandomized(), -1, _resourceBuilding);
                        zeroTierSprite = true;
                        SetScale();
                        return;
                    }
                }
                else if (zeroTierSprite)
                {
                    zeroTierSprite = false;
                    _sprite.sprite = Logic.GetBuildingSprite(_data.Id, _data.SpriteCanBeRandomized(), -1, _resourceBuilding);
                    SetScale();
                    return;
                }
            }
            else
            {
                if (zeroTierSprite)
                {
                    zeroTierSprite = false;
                    _sprite.sprite = Logic.GetBuildingSprite(_data.Id, _data.SpriteCanBeRandomized(), -1, _resourceBuilding);
                    SetScale();
                    return;
                }
            }
        }
        else
        {
            if (fertilizedMarker != null)
            {
                fertilizedMarker.gameObject.SetActive(false);
            }
        }
    }
}
