/*
 * Builds the research monument view by stacking overlay sprites on top of a base sprite. Each
 * overlay belongs to a completed global progression point that carries a monument visual upgrade.
 * Init adds an overlay for each point whose own state and requirement are unlocked and finished,
 * orders them in Redraw, and subscribes to the model's monument-changed event. Clear, also run
 * from OnDestroy, unsubscribes. Adding an upgrade destroys overlays of earlier completed points of
 * the same type, so each type keeps the one furthest along in list order.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using TMPro;
using System;

public class RESEARCH_ViewController : BuildingViewController
{
    /// <summary>
    /// Reference to _sprite taken in Init. It stays null if Init returns early, which turns
    /// SetColor and overlay creation into no-ops.
    /// </summary>
    SpriteRenderer baseSprite;
    /// <summary>
    /// Overlay renderers created by AddSpriteToMonument; each one is a clone of the base sprite's
    /// GameObject.
    /// </summary>
    public List<SpriteRenderer> MonumentSprites = new List<SpriteRenderer>();
    public override void SetColor(Color c)
    {
        if (baseSprite == null)
        {
            return;
        }

        // Tints the base and all overlays with the same colour without calling the base SetColor.
        baseSprite.color = c;
        foreach (var s in MonumentSprites)
        {
            s.color = c;
        }
    }

    public override void Init(BuildingData data, bool dummy = false)
    {
        // The dummy argument is not passed on; the base Init always gets false.
        base.Init(data, false);

        if (ActiveComponent.Model == null)
        {
            return;
        }

        if (ActiveComponent.Model.CurrentData == null)
        {
            return;
        }

        baseSprite = _sprite;
        MonumentSprites.Clear();

        foreach (var p in ActiveComponent.Model.CurrentData.GlobalProgress)
        {
            // A point qualifies when it is unlocked, finished and has an upgrade sprite name, and
            // any named requirement is also unlocked and finished.
            if (p.IsUnlocked() && p.IsFinished() && !string.IsNullOrEmpty(p.MonumentVisualUpgrade))
            {
                if (!string.IsNullOrEmpty(p.Requirement))
                {
                    var req = ActiveComponent.Model.CurrentData.GlobalProgress.Find((gp) => { return gp.Id == p.Requirement; });
                    if (req.IsUnlocked() && req.IsFinished())
                    {
                        AddSpriteToMonument(p.MonumentVisualUpgrade, p.Type);
                    }
                }
                else
                {
                    AddSpriteToMonument(p.MonumentVisualUpgrade, p.Type);
                }
            }
        }

        // Redraw runs once after all overlays exist, since these AddSpriteToMonument calls leave
        // redraw false.
        Redraw();

        // The event handler rescans every point, so it does not matter which point raised the
        // change.
        ActiveComponent.Model.OnMonumentChanged.AddListener(AddSpriteToMonument);
    }

    public override void Clear()
    {
        base.Clear();
        // Clears the list of overlay references. The listener is removed only when the model and
        // its event exist.
        MonumentSprites.Clear();
        if (ActiveComponent.Model != null)
        {
            if (ActiveComponent.Model.OnMonumentChanged != null)
            {
                ActiveComponent.Model.OnMonumentChanged.RemoveListener(AddSpriteToMonument);
            }
        }
    }

    void OnDestroy()
    {
        Clear();
    }

    /// <summary>
    /// Does nothing each tick; monument updates arrive through OnMonumentChanged instead.
    /// </summary>
    public override void Tick()
    {
    }

    /// <summary>
    /// The gp argument is not read. Every qualifying point is re-added, and the overload below
    /// filters out overlays already shown.
    /// </summary>
    private void AddSpriteToMonument(GlobalProgressionPoint gp)
    {
        foreach (var p in ActiveComponent.Model.CurrentData.GlobalProgress)
        {
            if (p.IsUnlocked() && p.IsFinished() && !string.IsNullOrEmpty(p.MonumentVisualUpgrade))
            {
                if (!string.IsNullOrEmpty(p.Requirement))
                {
                    var req = ActiveComponent.Model.CurrentData.GlobalProgress.Find((b) => { return b.Id == p.Requirement; });
                    if (req.IsUnlocked() && req.IsFinished())
                    {
                        AddSpriteToMonument(p.MonumentVisualUpgrade, p.Type);
                    }
                }
                else
                {
                    AddSpriteToMonument(p.MonumentVisualUpgrade, p.Type);
                }
            }
        }

        Redraw();
    }

    private void AddSpriteToMonument(string sprite, string type, bool redraw = false)
    {
        if (baseSprite == null)
        {
            return;
        }

        var upgradeSprite = Logic.GetBuildingSprite("MonumentUpgrade/" + sprite);
        if (upgradeSprite == null)
        {
            return;
        }

        // Skips the upgrade when an existing overlay already holds this exact sprite object.
        if (MonumentSprites.Exists((s) => { return s != null && s.sprite == upgradeSprite; }))
        {
            return;
        }

        // Walks points of the same type in list order up to this upgrade's own point, destroying
        // overlays of earlier completed ones. Example: type points A then B, both done. Adding A
        // stops at A at once. Adding B removes A's overlay, matched by sprite name, then stops at
        // B. Points after this one are never checked.
        foreach (var p in ActiveComponent.Model.CurrentData.GlobalProgress)
        {
            if (p.Type == type)
            {
                if (p.MonumentVisualUpgrade == sprite)
                {
                    break;
                }

                bool destroy = false;

                if (p.IsUnlocked() && p.IsFinished() && !string.IsNullOrEmpty(p.MonumentVisualUpgrade))
                {
                    if (!string.IsNullOrEmpty(p.Requirement))
                    {
                        var req = ActiveComponent.Model.CurrentData.GlobalProgress.Find((gp) => { return gp.Id == p.Requirement; });
                        if (req.IsUnlocked() && req.IsFinished())
                        {
                            destroy = true;
                        }
                    }
                    else
                    {
                        destroy = true;
                    }
                }

                if (destroy)
                {
                    // Removal matches by sprite name against the upgrade string, unlike the object
                    // comparison in the duplicate check above.
                    var sp = MonumentSprites.FindIndex((s) => { return s.sprite != null && s.sprite.name == p.MonumentVisualUpgrade; });
                    if (sp >= 0)
                    {
                        DestroyImmediate(MonumentSprites[sp].gameObject);
                        MonumentSprites.RemoveAt(sp);
                    }
                }
            }
        }


        // The overlay is a full copy of the base sprite's GameObject, parented beside _sprite at
        // its origin and drawn on the Buildings1 layer. Its order is set later by Redraw.
        SpriteRenderer spriteRenderer = Instantiate(baseSprite.gameObject).GetComponent<SpriteRenderer>();
        spriteRenderer.transform.SetParent(_sprite.transform.parent);
        spriteRenderer.sprite = Logic.GetBuildingSprite("MonumentUpgrade/" + sprite);
        spriteRenderer.transform.localPosition = Vector3.zero;
        spriteRenderer.sortingLayerName = "Buildings1";
        MonumentSprites.Add(spriteRenderer);

        if (redraw)
            Redraw();
    }

    protected override void Redraw()
    {
        // For each qualifying point, places its overlay above the base sprite by the point's
        // SortingOrder. Example: base order 10 and SortingOrder 2 give order 13 and sibling index
        // 3. Requirements are not checked here, and only overlays that already exist are
        // reordered.
        foreach (var p in ActiveComponent.Model.CurrentData.GlobalProgress)
        {
            if (p.IsUnlocked() && p.IsFinished() && !string.IsNullOrEmpty(p.MonumentVisualUpgrade))
            {
                string extraFindString = p.MonumentVisualUpgrade;
                // While an event is active, an overlay whose name carries the event id suffix also
                // matches.
                if (Program.EventActive)
                    extraFindString += "_" + Program.CurrentEvent.Id;

                var sp = MonumentSprites.Find((s) => { return s.sprite != null && (s.sprite.name == p.MonumentVisualUpgrade || s.sprite.name == extraFindString); });
                if (sp != null)
                {
                    sp.sortingOrder = _sprite.sortingOrder + p.SortingOrder + 1;
                    sp.transform.SetSiblingIndex(p.SortingOrder + 1);
                }
            }
        }
    }
}
