/*
 * Shows one ML model row: its id and name, and either the training error and epoch or the progress
 * of collecting the first batch. It also shows Apply or Selected, depending on whether the shop in
 * Model.SelectedBuilding has this model as its ConnectedML. That selected building must be a Shop.
 */
using Localization;
using UnityEngine;

public class ShopML : ActiveComponent
{
	[SceneBind("Epoch")]
	private TMPro.TMP_Text epoch;
	[SceneBind("Error")]
	private TMPro.TMP_Text error;
	[SceneBind("Name")]
	private TMPro.TMP_Text modelName;
	[SceneBind("Apply")] public UnityEngine.UI.Button Apply;
	[SceneBind("Selected")] public UnityEngine.UI.Image Selected;
	[SceneBind("BackImg/MlModelImg")] public UnityEngine.UI.Image MlModelImg;
	[SceneBind("BackImg/MlModelImg")] public TooltipHelper MlModelTooltip;
	
	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, this.transform);
	}

	public void SetData(MLModel price)
	{
		Init();
		modelName.text = TextResources.GetString("ID") + ": " + TextResources.GetString("ML_MODEL_ID_"+price.Data.Id) + " " + price.ModelName;

		// Training figures appear only after one full batch is collected and epoch is above 1.
		if (price.totalData >= price.batchSize && price.epoch > 1)
		{
			float nowErr = 0.0f;
			int batch = 1;
			// Averages the last batch entries of the log; with batch 1 that is the latest entry,
			// rounded to two places (0.12345 shows 0.12).
			for (int i = price.log.Count - batch; i < price.log.Count; i++)
				nowErr += (float)price.log[i];
			nowErr /= batch;
			error.text = TextResources.GetString("ERROR") + " " + (Mathf.Round(nowErr*100)/100).ToString();
			epoch.text = TextResources.GetString("EPOCH") + " " + price.epoch.ToString();
		}
		else
		{
			error.text = "";
			epoch.text = TextResources.GetString("COLLECTING_FIRST_BATCH") + " " + price.totalData.ToString() +" / " +price.batchSize.ToString(); 
		}

		MlModelImg.sprite = Logic.GetBuildingIcon(price.Data.Id, false);
		MlModelTooltip.Key = price.Data.Id + "_NAME";

		bool isSelectedML = ((Model.SelectedBuilding as Shop).ConnectedML == price.ModelId);
		Apply.gameObject.SetActive(!isSelectedML);
		Selected.gameObject.SetActive(isSelectedML);

	}
}
