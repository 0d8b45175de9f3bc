/*
 * Shows the overlay state of a building backed by a PolynomialRegressionPrice, using cluster, top,
 * back, paused and warning sprite renderers marked for scene binding. SetColor and Highlight tint
 * the top and back layers from the building's colour and hide the cluster, top, back and warning
 * overlays for blueprints or while the blueprint brush is active. Update reads the model each
 * frame to toggle the paused and warning markers, colour the cluster marker and run or stop the
 * looping animation. Until AssociateWithBuilding stores the model, Update only keeps those two
 * markers hidden.
 */
using UnityEngine;

public class PR_PRICE_ViewController : CraftBuildingViewController
{

    PolynomialRegressionPrice pr;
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
            // Overwritten by Update on every frame whenever a model is attached, so this grey only
            // shows without one.
            cluster.color = Color.gray;
            ClusterTop.color = c;
        }

        // Runs in both branches, so Back always ends with ClusterTop's current colour.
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
            // The warning overlay is not reactivated here; its visibility otherwise comes from the
            // enabled flag set in Update.
            ClusterTop.gameObject.SetActive(true);
            Back.gameObject.SetActive(true);
            cluster.gameObject.SetActive(true);
        }
    }

    public override void AssociateWithBuilding(Building building)
    {
        // Null for any building that is not a PolynomialRegressionPrice; Update then hides the
        // paused and warning markers.
        pr = building as PolynomialRegressionPrice;
        Building = building;
        Refresh();
    }

    private void Update()
    {
        if (pr != null)
        {
            Paused.enabled = pr.Paused;
            Warning.enabled = pr.Warning | pr.epoch < pr.MinEpochToSwitch;
            if (pr.Warning)
                    Warning.color = Logic.GetUIColorAsNormalizaedFloat("BETTER_MODEL");
            // Evaluated after the better-model check, so the no-convergence colour takes
            // precedence when both apply.
            if (pr.epoch < pr.MinEpochToSwitch)
                Warning.color = Logic.GetUIColorAsNormalizaedFloat("NO_CONVERGENCE");

            cluster.color = Logic.GetClusterColor(pr.ClusterId);

            // No data yet or cluster -1 stops the animation; any other state restarts the loop
            // call every frame.
            if (pr.totalData == 0 || pr.ClusterId == -1)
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
