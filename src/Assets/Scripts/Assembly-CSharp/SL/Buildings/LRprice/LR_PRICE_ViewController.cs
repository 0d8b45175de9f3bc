/*
 * Draws a regression building with its overlay sprites. SetColor and Highlight tint the overlays
 * or hide them when drawing a blueprint. Update polls the model every frame to show the pause and
 * warning markers, colour the cluster sprite from ClusterId, and start or stop the building
 * animation.
 */
using UnityEngine;
using UnityEngine.UI;

public class LR_PRICE_ViewController : CraftBuildingViewController
{
	private LinearRegressionPrice lr;

	[SceneBind("Cluster")]
	protected SpriteRenderer cluster;

	[SceneBind("Paused")]
	protected SpriteRenderer Paused;

	[SceneBind("Warning")]
	protected SpriteRenderer Warning;

	[SceneBind("ClusterTop")]
	protected SpriteRenderer ClusterTop;

	[SceneBind("Back")]
	protected SpriteRenderer Back;

	public override void SetColor(Color c)
	{
		if (!(_sprite == null))
		{
			base.SetColor(c);
			// In blueprint-brush mode the overlays are hidden; otherwise the cluster sprite is
			// greyed and the top takes the given colour. Back copies ClusterTop's colour in both
			// cases, so in brush mode it keeps whatever colour the top last held.
			if (ActiveComponent.Controller.MapController.BlueprintBrush)
			{
				ClusterTop.gameObject.SetActive(false);
				Back.gameObject.SetActive(false);
				Warning.gameObject.SetActive(false);
				cluster.gameObject.SetActive(false);
			}
			else
			{
				cluster.color = Color.gray;
				ClusterTop.color = c;
			}
			Back.color = ClusterTop.color;
		}
	}

	public override void Highlight(bool visible, Vector3Int point)
	{
		base.Highlight(visible, point);
		ClusterTop.color = _sprite.color;
		Back.color = _sprite.color;
		if (Building != null && Building.Blueprint)
		{
			ClusterTop.gameObject.SetActive(false);
			Back.gameObject.SetActive(false);
			Warning.gameObject.SetActive(false);
			cluster.gameObject.SetActive(false);
		}
		else
		{
			ClusterTop.gameObject.SetActive(true);
			Back.gameObject.SetActive(true);
			cluster.gameObject.SetActive(true);
		}
	}

	public override void AssociateWithBuilding(Building building)
	{
		// Sets Building directly without calling the base association, then refreshes.
		lr = building as LinearRegressionPrice;
		Building = building;
		Refresh();
	}

	private void Update()
	{
		if (lr != null)
		{
			Paused.enabled = lr.Paused;
			// The marker shows for either condition; when both hold, the no-convergence colour is
			// assigned last and wins.
			Warning.enabled = lr.Warning || lr.epoch < lr.MinEpochToSwitch;
			if (lr.Warning)
			{
				Warning.color = Logic.GetUIColorAsNormalizaedFloat("BETTER_MODEL");
			}
			if (lr.epoch < lr.MinEpochToSwitch)
			{
				Warning.color = Logic.GetUIColorAsNormalizaedFloat("NO_CONVERGENCE");
			}
			cluster.color = Logic.GetClusterColor(lr.ClusterId);
			// The animation loops only while the model has data and a cluster, so either totalData
			// 0 or ClusterId -1 stops it.
			if (lr.totalData == 0 || lr.ClusterId == -1)
			{
				base.animatedSprite.Stop();
			}
			else
			{
				base.animatedSprite.PlayLoop();
			}
		}
		else
		{
			Paused.enabled = false;
			Warning.enabled = false;
		}
	}
}
