/*
 * Drives a three-tab window that switches between a data features table, a tutorial panel and a
 * raw data table. Init binds the scene children, hides the item and rule prototypes, and wires
 * each tab button so that its own panel is turned on and the other two are turned off. The exit
 * button calls Disable. The window's GameObject is shown in OnACEnabled and hidden in
 * OnACDisabled, which also clears Model.WindowOpened.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class ClusterViewController: ActiveComponent {
	[SceneBind("RawDataTab/Text")] public TMPro.TMP_Text rawDatasText;
	[SceneBind("DataQuality")] public TMPro.TMP_Text dataQuality;

	[SceneBind("DataTab")] public Button dataTab;
	[SceneBind("TutorialTab")] public Button tutTab;
	[SceneBind("RawDataTab")] public Button rawTab;
	[SceneBind("DataTab/Text")] public TMPro.TMP_Text dataFeaturesText;

	[SceneBind("DataFeaturesTable/Header")] public RectTransform headerContainer;
	[SceneBind("DataFeaturesTable/Header/ColumnName")] public RectTransform columnPrototype;

	[SceneBind("DataFeaturesTable/Data/Rules")] public RectTransform rulesContainer;
	[SceneBind("DataFeaturesTable/Data/Rules/ColumnName")] public RectTransform rulePrototype;

	[SceneBind("DataFeaturesTable")] public RectTransform dataWindow;
	[SceneBind("Tutorial")] public RectTransform tutorialWindow;
	[SceneBind("RawDataTable")] public RectTransform rawDataWindow;

	[SceneBind("DataFeaturesTable/Data")] public RectTransform data;
	[SceneBind("RawDataTable/Data")] public RectTransform rawData;

	[SceneBind("DataFeaturesTable/Data/Datas/DataItem", true)] public DataFeature dataPrototype;
	[SceneBind("RawDataTable/Data/DataItem", true)] public RawData rawDataPrototype;
	[SceneBind("Exit")] public Button exit;

	List<DataFeature> dataFeatures = new List<DataFeature>();
	List<RawData> rawDatas = new List<RawData>();

	List<TMPro.TMP_Text> headers = new List<TMPro.TMP_Text>();
	List<TMPro.TMP_Text> rules = new List<TMPro.TMP_Text>();

	public override void Init() {
		base.Init();
		SceneBindContainer.BindObjects(this, transform);

		// The prototype items are hidden so they do not appear among the table's visible rows.
		dataPrototype.gameObject.SetActive(false);
		rawDataPrototype.gameObject.SetActive(false);
		rulePrototype.gameObject.SetActive(false);

		// The three tab handlers each set all three panels, so the result does not depend on which
		// panel was showing before the click.
		dataTab.onClick.AddListener(() => {
			dataWindow.gameObject.SetActive(true);
			tutorialWindow.gameObject.SetActive(false);
			rawDataWindow.gameObject.SetActive(false);
		});

		tutTab.onClick.AddListener(() => {
			dataWindow.gameObject.SetActive(false);
			tutorialWindow.gameObject.SetActive(true);
			rawDataWindow.gameObject.SetActive(false);
		});

		rawTab.onClick.AddListener(() => {
			dataWindow.gameObject.SetActive(false);
			tutorialWindow.gameObject.SetActive(false);
			rawDataWindow.gameObject.SetActive(true);
		});

		// Only the data and tutorial panels are switched off here. The raw data panel keeps
		// whatever state it has in the scene, so until a tab is clicked it is the only panel that
		// can be showing.
		dataWindow.gameObject.SetActive(false);
		tutorialWindow.gameObject.SetActive(false);

		exit.onClick.AddListener(() => {
			Disable();
		});
	}

	protected override void OnACEnabled() {
		base.OnACEnabled();
		gameObject.SetActive(true);
	}

	/// <summary>
	/// Sets Model.WindowOpened to false without checking for other open windows, then hides the
	/// object.
	/// </summary>
	protected override void OnACDisabled() {
		base.OnACDisabled();
		Model.WindowOpened = false;
		 
		gameObject.SetActive(false);
	}
}
