/*
 * Drives a research lab's look, which has three parts. A cluster overlay is tinted by the lab's
 * cluster, a top overlay is tinted with the body, and the animated body switches between working,
 * sleeping and empty sprites. Tick redraws every tick while the view is visible and bound to a
 * building. Redraw picks the animation from the lab's researcher, its craft state and the progress
 * of the current research.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using TMPro;

public class RESEARCH_LAB_ViewController : CraftBuildingViewController
{
	[SceneBind("Cluster")]
    protected SpriteRenderer cluster;

	[SceneBind("ClusterTop")]
    protected SpriteRenderer ClusterTop;
    /// <summary>
    /// Set in AssociateWithBuilding; null when the building is not a ResearchLab.
    /// </summary>
    ResearchLab researchLab;
	public override void SetColor(Color c)
    {
        if (_sprite == null)
        {
            return;
        }
        base.SetColor(c);
		// While the blueprint brush is active, both overlays are hidden and not recoloured.
		if(ActiveComponent.Controller.MapController.BlueprintBrush)
		{
			cluster.gameObject.SetActive(false);
			ClusterTop.gameObject.SetActive(false);
			return;
		}
		// Outside blueprint mode the cluster base is set to gray here; Redraw later recolours it
		// by cluster id.
		cluster.color = Color.gray;
		ClusterTop.color = c;
        
    }
	public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
		ClusterTop.color = _sprite.color;
		// Blueprint buildings hide both overlays and return. In every other case the cluster
		// overlay is reactivated.
		if(this.Building != null)
		{
			if(this.Building.Blueprint)
			{
				ClusterTop.gameObject.SetActive(false);
				cluster.gameObject.SetActive(false);
				return;
			}	
		}
		cluster.gameObject.SetActive(true);		
    }
    public override void AssociateWithBuilding(Building building)
    {
        // Stored before the base call so researchLab is already set during whatever the base
        // method runs.
        this.researchLab = building as ResearchLab;
        base.AssociateWithBuilding(building);
    }
    public override void Tick()
    {
		// Hidden views skip redraws; bound views redraw every tick to follow craft and research
		// state.
		if (!NotHiddenForOptimization)
		{
			return;
		}

		if (this.Building!=null)
		{
            Redraw();
        }        
    }

	public override void ForceRedraw()
	{
		Redraw();
	}

    protected override void Redraw()
	{
		if (_craftBuilding != null)
		{
			if (workFx != null)
			{
				workFx.gameObject.SetActive(_craftBuilding.CraftInProgress || _craftBuilding.FinishedWorkingThisTick);
			}
                
			cluster.color = Logic.GetClusterColor(_craftBuilding.ClusterId);

			cluster.sortingLayerName = _sprite.sortingLayerName;
			ClusterTop.sortingLayerName = _sprite.sortingLayerName; 

            // Expects researchLab to be set whenever _craftBuilding is.
            if (researchLab.HasResearcher())
            {
                if (animatedSprite!=null)
                {
                    // Looks up the current research. If its progress equals its cost, the lab
                    // shows the sleeping loop and returns early, skipping SetScale. Any other
                    // progress breaks out to the craft checks below.
                    foreach(var p in ActiveComponent.Model.CurrentData.Researches)
                    {
                        if (p.Id == ActiveComponent.Model.CurrentData.CurrentResearchId)
                        {
                            if (p.CurResearchProgress != p.ResearchCost)
                            {
                                break;
                            }

                            animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(researchLab.Data.Id+"_SLEEPING", researchLab.Angle, researchLab.Blueprint), researchLab.Data.VisualWidth, researchLab.Data.VisualHeight);
                            if (!researchLab.Blueprint)
                            {
                                animatedSprite.PlayLoop();
                            }
                            return;
                        }
                    }
                    
                    if (_craftBuilding.CraftInProgress || _craftBuilding.FinishedWorkingThisTick)
                    {
                        // While working, the active animation needs either a cluster (id not -1)
                        // or a non-empty current research id. Otherwise the lab shows the sleeping
                        // sprites even though it is crafting.
                        if (_craftBuilding.ClusterId != -1 || ActiveComponent.Model.CurrentData.CurrentResearchId.Length > 0)
                        {
                            animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(researchLab.Data.Id, researchLab.Angle, researchLab.Blueprint), researchLab.Data.VisualWidth, researchLab.Data.VisualHeight);
                            // Blueprints get the sprites but never start the loop.
                            if (!researchLab.Blueprint)
                            {
                                animatedSprite.PlayLoop();
                            }
                        }
                        else
                        {
                            animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(researchLab.Data.Id + "_SLEEPING", researchLab.Angle, researchLab.Blueprint), researchLab.Data.VisualWidth, researchLab.Data.VisualHeight);
                            if (!researchLab.Blueprint)
                            {
                                animatedSprite.PlayLoop();
                            }
                        }
                    }
                    else
                    {
                        // A lab that is neither crafting nor just finished shows the sleeping
                        // loop.
                        animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(researchLab.Data.Id + "_SLEEPING", researchLab.Angle, researchLab.Blueprint), researchLab.Data.VisualWidth, researchLab.Data.VisualHeight);
                        if (!researchLab.Blueprint)
                        {
                            animatedSprite.PlayLoop();
                        }
                    }
                }
            }
			else
			{
                // Without a researcher the animation stops and a static _EMPTY sprite replaces it.
                animatedSprite.Stop();
                _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_EMPTY", false);
            }

			SetScale(false);
		}
		else
		{
            // A view with no craft building shows the _EMPTY sprite for the id in _data.
            animatedSprite.Stop();
            _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_EMPTY", false);
            
            SetScale(false);
		}
	}
}
