/*
 * Colours three indicator sprites from the state of the attached JupyterCore: the cluster sprite
 * turns red while ClusterId is -1 and green otherwise. The raw-data and feature sprites turn green
 * once their lists hold any entry, and fall back to the DATA_DEFAULT UI colour while empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class JUPYTER_CORE_ViewController : BuildingViewController
{
	private JupyterCore jupyterCore;

	[SceneBind("ClusterIndicator")]
	private SpriteRenderer clusterIndicator;

	[SceneBind("RawData")]
	private SpriteRenderer rawData;

	[SceneBind("DataFeature")]
	private SpriteRenderer dataFeature;

	protected override void OnInit()
	{
	}

	public override void AssociateWithBuilding(Building building)
	{
		base.AssociateWithBuilding(building);
		// The cast yields null for any other building type, and Redraw then returns without
		// touching the sprites.
		jupyterCore = Building as JupyterCore;
		Redraw();
	}

	/// <summary>
	/// Redraws on every tick, so the indicators follow the core's state without separate change
	/// notifications.
	/// </summary>
	public override void Tick()
	{
		Redraw();
	}

	protected override void Redraw()
	{
		if (jupyterCore == null) return;
		clusterIndicator.color = ((jupyterCore.ClusterId == -1) ? Color.red : Color.green);
		rawData.color = ((jupyterCore.RawDatas.Count > 0) ? Color.green : Logic.GetUIColor("DATA_DEFAULT").AsNormalizedFloat());
		dataFeature.color = ((jupyterCore.DataFeatures.Count > 0) ? Color.green : Logic.GetUIColor("DATA_DEFAULT").AsNormalizedFloat());
	}
}
