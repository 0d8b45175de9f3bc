/*
 * Turns a research-style button into a display for one global progression point. Init removes the
 * inherited research visuals, stores the point and draws it. Redraw picks icons and fill amounts
 * from the point's unlock, finish and requirement state. The pointer handlers show a tooltip that
 * either explains why the point is blocked or lists its bonuses, and they highlight a linked
 * research button while hovered. A left click that passes the same checks raises OnGPSelected, and
 * Init must run before any pointer event because it sets curGp and selfRect.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class GlobalProgressPointButton : ResearchButton
{
    /// <summary>
    /// Raised by CheckClick with the current point once every click gate has passed.
    /// </summary>
    public Unity.Components.Events.WeakEvent<GlobalProgressionPoint> OnGPSelected = new Unity.Components.Events.WeakEvent<GlobalProgressionPoint>();
    GlobalProgressionPoint curGp;
    public void Init(GlobalProgressionPoint gp)
    {
        SceneBindContainer.BindObjects(this, this.transform);
        // Routes the base element's pointer events to this class's overrides.
        Base.PointerEnter.AddListener(OnPointerEnter);
        Base.PointerExit.AddListener(OnPointerExit);
        Base.PointerClick.AddListener(OnPointerClick);

        // Ready and NewImage are null-checked, but Crafts and Comics below are destroyed without a
        // check, so those two must be assigned.
        if (Ready != null)
            DestroyImmediate(Ready.gameObject);

        if (NewImage != null)
            DestroyImmediate(NewImage.gameObject);

        // Clearing first keeps repeated Init calls from adding the slots twice; the three slots
        // are initialised and then all hidden, so a global point shows no upgrade slots.
        UpgradesPositions.Clear();
        UpgradesPositions.Add(up0);
        UpgradesPositions.Add(up1);
        UpgradesPositions.Add(up2);
        up0.Init();
        up1.Init();
        up2.Init();

        foreach (var up in UpgradesPositions)
            if (up != null)
                up.gameObject.SetActive(false);

        // Crafts is hidden and then destroyed, while CraftBack is only hidden and stays in the
        // hierarchy.
        Crafts.gameObject.SetActive(false);
        CraftBack.gameObject.SetActive(false);

        DestroyImmediate(Crafts.gameObject);
        DestroyImmediate(this.Comics.gameObject);

        // OnPointerEnter uses selfRect to position and anchor the tooltip.
        selfRect = this.gameObject.GetComponent<RectTransform>();


        Hovered.gameObject.SetActive(false);
        // Must be assigned before Redraw, which reads curGp throughout.
        curGp = gp;
        Redraw();
    }
    
    /// <summary>
    /// Final click gate: a null or empty UnlockObjective passes, while a non-empty one passes only
    /// if static data has an objective with that id.
    /// </summary>
    private void CheckClick()
    {       
        if(curGp.UnlockObjective!= null && curGp.UnlockObjective.Length>0)
        {
            if (ActiveComponent.StaticData.Objectives.FindIndex(o => o.Id == curGp.UnlockObjective)==-1)
            {
                return;
            }            
        }

        OnGPSelected.Invoke(curGp);        
		
    }

    public override void OnPointerClick(PointerEventData pointerEventData)
    {
        // Only left clicks count; the early returns mirror the blocked branches in OnPointerEnter,
        // so a blocked point's tooltip explains why the click does nothing.
        if (pointerEventData.button == PointerEventData.InputButton.Left)
        {
            if (curGp.Hidden)
            {
                return;
            }
            
            if (!curGp.IsUnlocked())
            {
                return;
            }

            if (!curGp.CanProgress() && !curGp.IsFinished())
            {
                return;
            }

            // Major points skip this check; a minor point with a requirement stays unclickable
            // until the required point is finished.
            if (!curGp.Major && !string.IsNullOrEmpty(curGp.Requirement) && !ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == curGp.Requirement).IsFinished())
            {
                return;
            }

            CheckClick();

        }
    }
     
    public override void OnPointerEnter(PointerEventData eventData)
    {
  
        Vector3 pos = this.transform.position;
        Vector3[] v = Helper.GetWorldCorners(selfRect);

        // Moves the anchor right by half the width and down by half the height, and minor points
        // move down a further half height; for a 100×60 rect, a major point shifts by (+50, −30)
        // and a minor one by (+50, −60).
        pos.x += (v[2].x - v[1].x) / 2f;
        pos.y -= (v[1].y - v[0].y) / 2f;
        if (!curGp.Major)
            pos.y -= (v[1].y - v[0].y) / 2f;

        // WIN_GAME skips every blocking check and always reaches the bonus tooltip.
        if (curGp.Id != "WIN_GAME")
        {
            if (curGp.Hidden)
            {
                ActiveComponent.Controller.Tooltip.Redraw("AVAILABLE_STAGE_NAME");
                ActiveComponent.Controller.Tooltip.Switch(pos, Vector3Int.up, selfRect);
                return;
            }

            if (!curGp.IsUnlocked())
            {
                // A locked point whose unlock objective exists in static data gets
                // COMPLETE_TUTORIAL; otherwise it gets the same text as a hidden point.
                if (ActiveComponent.StaticData.Objectives.Find(i =>  i.Id == curGp.UnlockObjective) != null)
                {
                    ActiveComponent.Controller.Tooltip.Redraw("COMPLETE_TUTORIAL");
                    ActiveComponent.Controller.Tooltip.Switch(pos, Vector3Int.up, selfRect);
                    return;
                }

                ActiveComponent.Controller.Tooltip.Redraw("AVAILABLE_STAGE_NAME");
                ActiveComponent.Controller.Tooltip.Switch(pos, Vector3Int.up, selfRect);
                return;
            }

            if (!curGp.CanProgress() && !curGp.IsFinished())
            {
                ActiveComponent.Controller.Tooltip.Redraw("UNLOCK_PREV_GLOBAL_POINT");
                ActiveComponent.Controller.Tooltip.Switch(pos, Vector3Int.up, selfRect);
                return;
            }



            if (!curGp.Major && !string.IsNullOrEmpty(curGp.Requirement) && !ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == curGp.Requirement).IsFinished())
            {
                ActiveComponent.Controller.Tooltip.Redraw("UNLOCK_PREV_GLOBAL_POINT");
                ActiveComponent.Controller.Tooltip.Switch(pos, Vector3Int.up, selfRect);
                return;
            }
        }

        // The hover highlight is only reached when the point is available or is WIN_GAME, because
        // every blocked branch returns earlier.
        Hovered.gameObject.SetActive(true);

        ActiveComponent.Controller.Tooltip.RedrawBonuses(curGp);
        ActiveComponent.Controller.Tooltip.Switch(pos, Vector3Int.up, selfRect);
        // The linked research button is force-selected only while the point is unfinished, but
        // OnPointerExit releases it regardless of finish state.
        if (!string.IsNullOrEmpty(curGp.UnlockWithResearch) && !curGp.IsFinished()  )
        {  
            ActiveComponent.Controller.ResearchView.ResearchBtns.Find(i => i.Data.Id == curGp.UnlockWithResearch).SetForceSelectState(true);
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        Hovered.gameObject.SetActive(false);
        Vector3 pos = this.transform.position;
        ActiveComponent.Controller.Tooltip.Switch(pos, false, false, false);
        if (!string.IsNullOrEmpty(curGp.UnlockWithResearch))
        {
            ActiveComponent.Controller.ResearchView.ResearchBtns.Find(i => i.Data.Id == curGp.UnlockWithResearch).SetForceSelectState(false);
        }
    }

    protected override void Redraw()
    {        
        // No branch below turns iconFullCat back on, so the later SetActive(false) calls only
        // repeat this.
        iconFullCat.gameObject.SetActive(false);

        // A comics-linked point hides the whole button once that comic is watched or outside the
        // CAMPAIGN game type, returning before any icon is set.
        if (!string.IsNullOrEmpty(curGp.Comics))
        {
            if (ActiveComponent.Model.CurrentData.WatchedComicses.Contains(curGp.Comics) || ActiveComponent.Model.CurrentData.GameType != "CAMPAIGN")
            {
                this.gameObject.SetActive(false);
                return;
            }
        }

        // WIN_GAME always shows its own icon at full fill.
        if (curGp.Id == "WIN_GAME")
        {
            icon.sprite = Logic.GetGlobalProgressionIcon(curGp.Id);
            iconFull.sprite = icon.sprite; iconFull.fillAmount = 1f;   
        }
        else
        {            
            if (curGp.IsUnlocked())
            {
                icon.sprite = Logic.GetGlobalProgressionIcon(curGp.Id + "_HIDDEN");
                iconFull.sprite = Logic.GetGlobalProgressionIcon(curGp.Id);
                // Looked up even when Requirement is empty, but only used inside branches that
                // have checked Requirement is non-empty.
                var reqGP = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == curGp.Requirement);
                // A major point with a requirement is full only when both it and the required
                // point are finished; otherwise fill is zero with either the hidden icon or a
                // question mark, and comics points show a full question mark instead.
                if (curGp.Major)
                {
                    if (!string.IsNullOrEmpty(curGp.Requirement))
                    {
                        iconFullCat.gameObject.SetActive(false);
                        if (curGp.IsFinished() && reqGP.IsFinished())
                        {                          
                            iconFull.fillAmount = 1f;
                        }
                        else
                        {
                            iconFull.fillAmount = 0f;
                            icon.sprite = reqGP.IsFinished() ? Logic.GetGlobalProgressionIcon(curGp.Id + "_HIDDEN") : Logic.GetSprite("Buildings/QuestionMark");                             
                            if (curGp.IsComics())
                            {
                                iconFull.fillAmount = 1f;
                                iconFull.sprite = Logic.GetSprite("Buildings/QuestionMark");
                            }
                        }
                        
                    }
                    else
                    {
                        iconFull.fillAmount = 1f;
                        iconFullCat.gameObject.SetActive(false);
                    }                   
                    
                }
                else
                {
                    // A minor point without a requirement gets its sprites set above, but its fill
                    // amount is left at whatever it already was.
                    if (!string.IsNullOrEmpty(curGp.Requirement))
                    {                      
                        if (curGp.IsFinished() && reqGP.IsFinished())
                        {
                            iconFullCat.gameObject.SetActive(false);

                            if (curGp.IsComics())
                            {
                                iconFull.fillAmount = 1f;
                                iconFull.sprite = Logic.GetGlobalProgressionIcon("COMICS");
                            }
                            else
                            {
                                iconFull.fillAmount = 1f;
                            }
                        }
                        else
                        {                     
                            if (reqGP.IsFinished())
                            {
                                iconFullCat.gameObject.SetActive(false);

                                if (curGp.IsComics())
                                {
                                    iconFull.fillAmount = 1f;
                                    iconFull.sprite = Logic.GetGlobalProgressionIcon("COMICS");
                                }
                                else
                                {
                                    // Partial fill, taken from the point's own progress value.
                                    iconFull.fillAmount = curGp.GetGlobalProgressionBarIconValue();                                  
                                }
                            }
                            else
                            {
                                // Same look as a locked point: no background sprite and a fully
                                // filled question mark.
                                icon.sprite = null;
                                iconFull.sprite = Logic.GetSprite("Buildings/QuestionMark");
                                iconFull.fillAmount = 1f;
                                iconFullCat.gameObject.SetActive(false);
                            }                          
                        }                       
                    }
                }

                


            }
            else
            {
                icon.sprite = null;
                iconFull.sprite = Logic.GetSprite("Buildings/QuestionMark");
                iconFull.fillAmount = 1f;
                iconFullCat.gameObject.SetActive(false);
            }
        }
      


        // Hides the background image in the branches that cleared its sprite.
        icon.enabled = icon.sprite != null;

        // The selection marker follows the point that ResearchView currently holds as SelectedGp.
        selected.gameObject.SetActive(ActiveComponent.Controller.ResearchView.SelectedGp == curGp);

        if (InProgress != null)        
            InProgress.gameObject.SetActive(false);
              


        // Global points show no number, so the inherited text is cleared.
        num.text = string.Empty;

       
    }
    
}
