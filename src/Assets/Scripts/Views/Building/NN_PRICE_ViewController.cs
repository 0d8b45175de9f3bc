/*
 * Drives the overlay sprites of a building view tied to a LinearRegressionPrice model. The
 * cluster, top, back, paused and warning renderers are fields marked for scene binding under those
 * names. SetColor and Highlight keep the top and back layers in the building's tint and hide the
 * cluster, top, back and warning overlays for blueprints. Update polls the model every frame to
 * show the paused and warning states, colour the cluster marker and start or stop the looping
 * animation, but it only reaches the model once AssociateWithBuilding has stored it.
 */
using UnityEngine;

public class NN_PRICE_ViewController : CraftBuildingViewController
{

    MLModel model;
    [SceneBindAttribute("Cluster")]
    protected SpriteRenderer cluster;
    [SceneBindAttribute("Paused")]
    protected SpriteRenderer Paused;
    [SceneBindAttribute("Warning")]
    protected SpriteRenderer Warning;

    [SceneBindAttribute("ClusterTop")]
    protected SpriteRenderer ClusterTop;
    [SceneBindAttribute("Back")]
    protected SpriteRenderer Back;


    public override void SetColor(Color c)
    {
        

        if (_sprite == null) return;
        base.SetColor(c);

        if (ActiveComponent.Controller.MapController.BlueprintBrush)
        {
            ClusterTop.gameObject.SetActive(false);
            Back.gameObject.SetActive(false);
            Warning.gameObject.SetActive(false);
            cluster.gameObject.SetActive(false);
        }
        else
        {
            // This grey lasts only while no model is attached, because Update overwrites the
            // cluster colour every frame once one is.
            cluster.color = Color.gray;
            ClusterTop.color = c;
        }
      
        // Back mirrors ClusterTop in both branches; in brush mode it copies whatever colour
        // ClusterTop already had.
        Back.color = ClusterTop.color;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        ClusterTop.color = _sprite.color;
        Back.color = _sprite.color;
        if (this.Building != null && this.Building.Blueprint)
        {
            ClusterTop.gameObject.SetActive(false);
            Back.gameObject.SetActive(false);
            Warning.gameObject.SetActive(false);
            cluster.gameObject.SetActive(false);
        }
        else
        {
            // Only three overlays are reactivated; the warning's GameObject is left as it is, and
            // its visibility is otherwise driven through the enabled flag set in Update.
            ClusterTop.gameObject.SetActive(true);
            Back.gameObject.SetActive(true);
            cluster.gameObject.SetActive(true);
        }
    }

    public override void AssociateWithBuilding(Building building)
    {
        // Stays null for buildings that are not LinearRegressionPrice, which makes Update just
        // hide the paused and warning markers.
        model = building as LinearRegressionPrice;
        Building = building;
        Refresh();
    }

    private void Update()
    {
        if (model != null)
        {
            Paused.enabled = model.Paused;
            Warning.enabled = model.Warning | model.epoch < model.MinEpochToSwitch;
            if (model.Warning)
                    Warning.color = Logic.GetUIColorAsNormalizaedFloat("BETTER_MODEL");
            // Checked after the better-model case, so when both conditions hold the no-convergence
            // colour is the one shown.
            if (model.epoch < model.MinEpochToSwitch)
                    Warning.color = Logic.GetUIColorAsNormalizaedFloat("NO_CONVERGENCE");
            
            cluster.color = Logic.GetClusterColor(model.ClusterId);

            // With no data or an unassigned cluster (-1) the animation stops; otherwise PlayLoop
            // is called again on every frame.
            if (model.totalData == 0 || model.ClusterId == -1)
            {
                animatedSprite.Stop();
                return;
            }
            animatedSprite.PlayLoop();
        }
        else
        {
            Paused.enabled = false;
            Warning.enabled = false;
        }
    }
}
