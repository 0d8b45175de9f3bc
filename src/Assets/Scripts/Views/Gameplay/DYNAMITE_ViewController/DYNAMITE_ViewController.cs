/*
 * Draws dynamite buildings. It sorts the sprite by terrain height and places explosion markers on
 * the input tiles. Update watches the building's work timer and, on its last tick, spawns
 * explosion effects for the depth being viewed. The effects stay in explosions until the building
 * is marked destroyed or Clear runs. The exploded flag makes Explode run once per association, and
 * Clear resets it.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class DYNAMITE_ViewController : BuildingViewController
{
    /// <summary>
    /// Effect instances are made with DestroyOnEnd false, so they persist after playing. Update
    /// removes them once the building is destroyed, and Clear removes them too.
    /// </summary>
    List<AnimatedSprite> explosions = new List<AnimatedSprite>();
    bool exploded = false;

    public override void AssociateWithBuilding(Building b)
    {
        base.AssociateWithBuilding(b);
        if (_sprite != null)
        {
            if (b != null && !b.InsideBlueprintScheme)
            {
                // Negative heights are clamped to 0, so a height of -1 uses layer "Buildings0" and
                // a height of 2 uses "Buildings2". Buildings inside a blueprint scheme keep their
                // layer.
                _sprite.sortingLayerName = "Buildings" + Mathf.Max(0, ActiveComponent.Model.CurrentData.HeightMap[b.Coordinate.z][b.Coordinate.x, b.Coordinate.y]).ToString();
            }
        }
    }

    public override void SetMarkers(Vector3Int[] inputs, Vector3Int[] outputs)
    {
        if (_marker == null)
        {
            return;
        }
        // On the first call the template marker itself becomes pool entry 0, so the first input
        // reuses it instead of a clone.
        if (_markers == null)
        {
            _markers = new List<SpriteRenderer>();
            _markers.Add(_marker);
        }
        // Both arrays count toward the pool size, and a null array counts as 0. Clones are added
        // until the pool is large enough.
        int totalNeedMarkers = (inputs == null ? 0 : inputs.Length) + (outputs == null ? 0 : outputs.Length);
        while (_markers.Count < totalNeedMarkers)
        {
            var m = Instantiate(_marker.gameObject, Vector3.zero, Quaternion.identity, _markersRoot).GetComponent<SpriteRenderer>();
            _markers.Add(m);
        }
        int index = 0;

        if (inputs != null)
        {
            // The input lists are rebuilt only when inputs is not null. A null inputs keeps the
            // previous input markers.
            inputMarkerCoordinates.Clear();
            inputMarkers.Clear();
            foreach (Vector3Int p in inputs)
            {
                SpriteRenderer m = _markers[index];
                inputMarkers.Add(m);
                inputMarkerCoordinates.Add(p);
                m.transform.position = p;
                m.sprite = Logic.GetSprite("Markers/Explosion");
                m.color = Logic.GetUIColor("INPUT_MARKER").AsNormalizedFloat();
                ++index;
            }
        }
    }

    public override void SwitchMarkers(bool visible)
    {
        curVisible = visible;
        // The four marker colors are loaded from the UI color table while goodMarker still equals
        // Color.green.
        if (goodMarker == Color.green)
        {
            goodMarker = Logic.GetUIColorAsNormalizaedFloat("GOOD_MARKER_COLOR");
            wrongMarker = Logic.GetUIColorAsNormalizaedFloat("WRONG_MARKER_COLOR");
            badMarker = Logic.GetUIColorAsNormalizaedFloat("BAD_MARKER_COLOR");
            goodOutMarker = Logic.GetUIColorAsNormalizaedFloat("OUTPUT_MARKER");
        }
        if (LockIndicator != null)
        {
            LockIndicator.gameObject.SetActive(visible);
            PlaceLockIndicator();
            LockIndicator.enabled = visible;
        }

        if (_markersRoot != null)
        {
            foreach (SpriteRenderer renderer in _markers)
            {
                renderer.enabled = visible;
            }

            // When the markers are shown, input markers are reset to white, overriding the
            // INPUT_MARKER color set in SetMarkers.
            if (visible)
            {
                foreach (SpriteRenderer renderer in inputMarkers)
                {
                    renderer.color = Color.white;
                }
            }
            _markersRoot.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The animation loops while a building is attached and stops when none is.
    /// </summary>
    protected override void Redraw()
    {
        if (animatedSprite != null)
        {
            if (this.Building != null)
            {
                animatedSprite.PlayLoop();
            }
            else
            {
                animatedSprite.Stop();
            }
        }
    }

    /// <summary>
    /// Destroys any effects first and resets exploded after base.Clear, so the view can show a
    /// fresh explosion when it is associated again.
    /// </summary>
    public override void Clear()
    {
        foreach (var item in explosions)
        {
            DestroyImmediate(item.gameObject);
        }
        explosions.Clear();
        base.Clear();
        exploded = false;
    }

    /// <summary>
    /// DYNAMITE and BIO_DYNAMITE get a large central effect raised half a tile, plus a smaller
    /// effect on each destroy tile. Any other Id gets one small effect on its own tile. Sprites
    /// come from "FX/&lt;Id&gt;_EXPLOSION". At the end it marks the Dynamite model as visually
    /// exploded.
    /// </summary>
    void Explode()
    {

        if (this.Building.Data.Id == "DYNAMITE" || this.Building.Data.Id == "BIO_DYNAMITE")
        {
            Vector3 position = this.Building.Coordinate;
            // z is the building's depth layer, so it is set to 0 to place the effect on the flat
            // scene plane.
            position.z = 0;
            position.y += 0.5f;

            var fx = Instantiate(Logic.GetPrefab("FX/DestroyFX"), position, Quaternion.identity).GetComponent<AnimatedSprite>();
            fx.DestroyOnEnd = false;
            var sprites = Logic.GetSprites("FX/" + this.Building.Data.Id + "_EXPLOSION");
            fx.SetSprites(sprites, 11, 11);
            fx.SetFullCycleTime(0.5f);
            explosions.Add(fx);

            List<Vector3Int> coords = (this.Building as Dynamite).GetDestroyTiles();
            sprites = Logic.GetSprites("FX/" + this.Building.Data.Id + "_EXPLOSION");
            foreach (Vector3Int c in coords)
            {
                bool isInput = false;
                // Destroy tiles that are also building inputs get no small effect.
                foreach (Vector3Int inC in this.Building.inputs)
                {
                    if (c == inC)
                    {
                        isInput = true;
                        break;
                    }
                }
                if (!isInput)
                {
                    position = c;
                    position.z = 0;
                    fx = Instantiate(Logic.GetPrefab("FX/DestroyFX"), position, Quaternion.identity).GetComponent<AnimatedSprite>();
                    fx.SetSprites(sprites, 5, 5);
                    fx.DestroyOnEnd = false;
                    explosions.Add(fx);
                }
            }

        }
        else
        {

            Vector3 position = this.Building.Coordinate;
            position.z = 0;
            var fx = Instantiate(Logic.GetPrefab("FX/DestroyFX"), position, Quaternion.identity).GetComponent<AnimatedSprite>();
            var sprites = Logic.GetSprites("FX/" + this.Building.Data.Id + "_EXPLOSION");
            fx.SetSprites(sprites, 5, 5);
            fx.DestroyOnEnd = false;
            explosions.Add(fx);
        }
        _sprite.sortingOrder += 2;
        exploded = true;
        (this.Building as Dynamite).VisualyExploded = true;
    }

    void Update()
    {
        if (this.Building == null)
        {
            return;
        }
        // After exploding, Update only waits for the building to be destroyed so it can remove the
        // effects. It returns every frame until then.
        if (exploded)
        {
            if (this.Building.Destroyed)
            {
                foreach (var item in explosions)
                {
                    DestroyImmediate(item.gameObject);
                }
                explosions.Clear();
            }
            return;
        }

        // This fires on the tick just before the work time runs out: a WorkTime of 5 triggers when
        // Time is 4.
        if (this.Building.Time == this.Building.Data.WorkTime - 1)
        {
            // Within that tick, waits until SimulationTimeScale minus 0.3 seconds of real time
            // have passed since the tick started. For example, a scale of 1.0 waits 0.7 s, so the
            // blast comes near the end of the tick.
            if (Time.realtimeSinceStartup - ActiveComponent.Model.StartTickTime < ActiveComponent.Model.SimulationTimeScale - 0.3f) // fix inaccuracy
            {
                return;
            }
            // This only explodes when the viewed depth matches the building's z; otherwise it
            // retries on the next frame. If the depth never matches during that tick, no explosion
            // is shown.
            if (ActiveComponent.Model.CurrentData.CurDepth != this.Building.Coordinate.z)
            {
                return;
            }
            Explode();
        }
    }
}
