/*
 * Handles clicks and hover for one global progression point button. Init must run first: it stores
 * the point and registers TryOpenPoint, which opens the point in the research view only if it is
 * visible, unlocked, and either can progress or is finished. On hover it picks a tooltip text from
 * the point's state, or shows the point's requirements and highlights the research that unlocks
 * it. The hovered flag then makes Update move the tooltip with the mouse until the pointer leaves.
 */
using UnityEngine;
using UnityEngine.UI;

public class HoverGlobalProgressionBatHelper : HoverHelper
{
    private GlobalProgressionPoint curGp;
    private GameObject curGpObj;
    private Button selfBtn;

    private void TryOpenPoint()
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

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Controller.ResearchView.OnSelected(curGp);
    }

    /// <summary>
    /// Each call adds another click listener, so calling it twice opens the point twice per click.
    /// </summary>
    public void Init(GlobalProgressionPoint gp, GameObject gpObj)
    {
        curGp = gp;
        curGpObj = gpObj;
        
        selfBtn = base.gameObject.GetComponent<Button>();
        selfBtn.onClick.AddListener(TryOpenPoint);
    }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (base.gameObject.activeInHierarchy)
        {
            // Finished points get no tooltip, and hovered is not set, so Update does not show one
            // either.
            if (curGp.IsFinished())
            {
                return;
            }
            
            var rt = GetComponent<RectTransform>();
            var pos = transform.position;
            // The tooltip is anchored at the button's height but at the mouse's x position.
            pos.x = Input.mousePosition.x;
            
            hovered = true;

            if (curGp.Hidden)
            {
                Controller.Tooltip.Redraw("AVAILABLE_STAGE_NAME");
                Controller.Tooltip.Switch(pos, Vector3Int.up, rt, true, true, true);
                return;
            }

            if (!curGp.IsUnlocked())
            {
                // A locked point whose unlock objective exists in the static objective list asks
                // the player to finish the tutorial; any other locked point gets the same text as
                // a hidden one.
                if (StaticData.Objectives.Find(i => i.Id == curGp.UnlockObjective) != null)
                {
                    Controller.Tooltip.Redraw("COMPLETE_TUTORIAL");
                    Controller.Tooltip.Switch(pos, Vector3Int.up, rt, true, true, true);
                    return;                        
                }
                
                Controller.Tooltip.Redraw("AVAILABLE_STAGE_NAME");
                Controller.Tooltip.Switch(pos, Vector3Int.up, rt, true, true, true);
                return;
            }

            if (!curGp.CanProgress())
            {
                Controller.Tooltip.Redraw("UNLOCK_PREV_GLOBAL_POINT");
                Controller.Tooltip.Switch(pos, Vector3Int.up, rt, true, true, true);
                return;
            }
            
            Controller.Tooltip.Switch(pos, Vector3Int.up, rt, true, true, true);
            Controller.Tooltip.RedrawRequirements(curGp);

            // Force-selects the research button whose Id matches UnlockWithResearch; OnPointerExit
            // clears it again.
            if (!string.IsNullOrEmpty(curGp.UnlockWithResearch) && !curGp.IsFinished())
            {
                Controller.ResearchView.ResearchBtns.Find(i => i.Data.Id == curGp.UnlockWithResearch).SetForceSelectState(true);
            }
        }
    }

    public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (base.gameObject.activeInHierarchy)
        {
            hovered = false;
            Controller.Tooltip.Disable();

            if (!string.IsNullOrEmpty(curGp.UnlockWithResearch))
            {
                Controller.ResearchView.ResearchBtns.Find(i => i.Data.Id == curGp.UnlockWithResearch).SetForceSelectState(false);
            }
        }
    }
    
    private bool hovered;
    
    /// <summary>
    /// While hovered, repositions the tooltip every frame so it tracks the mouse horizontally.
    /// </summary>
    private void Update()
    {
        if (hovered)
        {
            var rt = GetComponent<RectTransform>();
            rt.GetWorldCorners();
            var pos = transform.position;
            pos.x = Input.mousePosition.x;
            Controller.Tooltip.Switch(pos, Vector3Int.up, rt, true, true, true);
        }
    }
}
