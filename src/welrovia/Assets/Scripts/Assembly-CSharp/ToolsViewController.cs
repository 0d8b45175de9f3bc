/*
 * Drives the building toolbar. It keeps a pool of tool buttons cloned from a hidden prototype,
 * fills them with the buildings or blueprints the player may place, and lays them out in rows of
 * panels. UpdateCurCrafteBuildings picks the id-to-count source and orders it by static data.
 * Redraw then filters that order by category, depth and the favorites or latest flags, sorts the
 * active buttons and places them into panels sized by RecalcPanelsCount. Category clicks, hotkeys,
 * and save, depth and objective events all lead into ApplyFilter, RebuildButtons or FullRebuild,
 * which share categotyFilter, favorites and latest as the view state. Redraw's sort and layout run
 * only when the active button count changes, so callers that change the view at the same count
 * reset lastActiveBtnCount first.
 */
using System;
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Scene references are bound in OnInit, and all view state lives in the fields at the end of the
/// class.
/// </summary>
public class ToolsViewController : ActiveComponent
{
	/// <summary>
	/// Re-reads the saved category and rebuilds without touching the not-checked counters. "ALL"
	/// and "FAVORITES" both map to an empty filter, and FAVORITES also sets the favorites flag. Any
	/// other category string becomes the filter as it is, and latest is always cleared.
	/// </summary>
	private void FullRebuild()
	{
		categotyFilter = ActiveComponent.Model.CurrentData.BuildingsCategory;
		favorites = (ActiveComponent.Model.CurrentData.BuildingsCategory == "FAVORITES");
		latest = false;
		if (categotyFilter == "ALL" || categotyFilter == "FAVORITES")
		{
			categotyFilter = string.Empty;
		}
		RebuildButtons();
	}

	protected override void OnInit()
	{
		// Fills every SceneBind field from the child paths below this transform, and everything
		// after this line depends on those references.
		SceneBindContainer.BindObjects(this, base.transform);
		// The prototype only serves as a clone source and stays hidden except while RebuildButtons
		// tops up the pool.
		buttonPrototype.gameObject.SetActive(false);
		selfRect = base.GetComponent<RectTransform>();
		// Quantities maps each category key to its badge label, and QuantitiesCou holds the totals
		// RedrawQuantities writes into those labels. Both dictionaries use the same four keys.
		Quantities.Add("LOGISTICS", QuantityLogistics);
		Quantities.Add("PRODUCTION", QuantityProduction);
		Quantities.Add("SCIENCE", QuantityScience);
		Quantities.Add("TERRAFORMING", QuantityTerraforming);
		QuantitiesCou.Add("LOGISTICS", 0);
		QuantitiesCou.Add("PRODUCTION", 0);
		QuantitiesCou.Add("SCIENCE", 0);
		QuantitiesCou.Add("TERRAFORMING", 0);
		// Both library buttons toggle the same blueprint mode. The cached blueprint list is
		// cleared so the next query rebuilds it for the new mode before FullRebuild refills the
		// toolbar.
		BlueprintLibraryBtn.onClick.AddListener(delegate
		{
			ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			ActiveComponent.Model.BlueprintMode = !ActiveComponent.Model.BlueprintMode;
			Logic.CachedUnlockedBlueprints = null;
			ActiveComponent.Controller.MapAndControls.UpdateBlueprintModeEnabled();
			FullRebuild();
		});
		UndergroundBlueprintLibraryBtn.onClick.AddListener(delegate
		{
			ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			ActiveComponent.Model.BlueprintMode = !ActiveComponent.Model.BlueprintMode;
			Logic.CachedUnlockedBlueprints = null;
			ActiveComponent.Controller.MapAndControls.UpdateBlueprintModeEnabled();
			FullRebuild();
		});
		// A change in crafted counts only refreshes the buttons, and the chosen category stays as
		// it was.
		ActiveComponent.Model.OnCraftedBuildingsUpdated.AddListener(delegate
		{
			RebuildButtons();
		});
		ActiveComponent.Model.OnDepthChanged.AddListener(delegate
		{
			FullRebuild();
		});
		// FullRebuild is registered on OnSaveReady here, and a second listener is added further
		// down, so both run on that event.
		ActiveComponent.Model.OnSaveReady.AddListener(FullRebuild);
		// Width and height of one unscaled button in world units. Every later button and panel
		// size is derived from these values divided by lossyScale.x.
		defaultButtonWidth = Helper.GetWorldRect(buttonPrototype.GetComponent<RectTransform>()).width;
		defaultButtonHeight = Helper.GetWorldRect(buttonPrototype.GetComponent<RectTransform>()).height;
		// Category buttons react only at depth 0. The chosen key is stored in CurrentData so
		// FullRebuild and the save listener can restore it later.
		LogisticBtn.onClick.AddListener(delegate
		{
			if (ActiveComponent.Model.CurrentData.CurDepth == 0)
			{
				ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
				favorites = false;
				latest = false;
				ApplyFilter("LOGISTICS");
				ActiveComponent.Model.CurrentData.BuildingsCategory = "LOGISTICS";
				SendCategoryAnalytics("LOGISTICS");
				ApplySelection(LogisticBtn);
			}
		});
		ProductionBtn.onClick.AddListener(delegate
		{
			if (ActiveComponent.Model.CurrentData.CurDepth == 0)
			{
				ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
				favorites = false;
				latest = false;
				ApplyFilter("PRODUCTION");
				ActiveComponent.Model.CurrentData.BuildingsCategory = "PRODUCTION";
				SendCategoryAnalytics("PRODUCTION");
				ApplySelection(ProductionBtn);
			}
		});
		ScienceBtn.onClick.AddListener(delegate
		{
			if (ActiveComponent.Model.CurrentData.CurDepth == 0)
			{
				ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
				favorites = false;
				latest = false;
				ApplyFilter("SCIENCE");
				ActiveComponent.Model.CurrentData.BuildingsCategory = "SCIENCE";
				SendCategoryAnalytics("SCIENCE");
				ApplySelection(ScienceBtn);
			}
		});
		TerraformingBtn.onClick.AddListener(delegate
		{
			if (ActiveComponent.Model.CurrentData.CurDepth == 0)
			{
				ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
				favorites = false;
				latest = false;
				ApplyFilter("TERRAFORMING");
				ActiveComponent.Model.CurrentData.BuildingsCategory = "TERRAFORMING";
				SendCategoryAnalytics("TERRAFORMING");
				ApplySelection(TerraformingBtn);
			}
		});
		// ApplyFilter with an empty string leaves favorites and latest as they are, so the flags
		// are set first. RebuildButtons runs afterward so counts and layout are refreshed with
		// those flags.
		FavoritesBtn.onClick.AddListener(delegate
		{
			if (ActiveComponent.Model.CurrentData.CurDepth == 0)
			{
				ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
				latest = false;
				favorites = true;
				ApplyFilter(string.Empty);
				RebuildButtons();
				ActiveComponent.Model.CurrentData.BuildingsCategory = "FAVORITES";
				SendCategoryAnalytics("FAVORITES");
				ApplySelection(FavoritesBtn);
			}
		});
		AllBtn.onClick.AddListener(delegate
		{
			if (ActiveComponent.Model.CurrentData.CurDepth == 0)
			{
				ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
				latest = false;
				favorites = false;
				ApplyFilter(string.Empty);
				RebuildButtons();
				ActiveComponent.Model.CurrentData.BuildingsCategory = "ALL";
				SendCategoryAnalytics("ALL");
				ApplySelection(AllBtn);
			}
		});
		// After a load, the blueprint cache is dropped, crafted data is re-read and the saved
		// category is replayed. A null category stops after the plain rebuild, and values outside
		// the listed cases get no filter or selection change here.
		ActiveComponent.Model.OnSaveReady.AddListener(delegate
		{
			Logic.CachedUnlockedBlueprints = null;
			UpdateCurCrafteBuildings();
			RebuildButtons();
			string buildingsCategory;
			if ((buildingsCategory = ActiveComponent.Model.CurrentData.BuildingsCategory) == null)
			{
				return;
			}
			switch (buildingsCategory)
			{
			case "ALL":
				ApplyFilter(string.Empty);
				latest = false;
				favorites = false;
				RebuildButtons();
				ApplySelection(AllBtn);
				break;
			case "FAVORITES":
				latest = false;
				favorites = true;
				ApplyFilter(string.Empty);
				RebuildButtons();
				ApplySelection(FavoritesBtn);
				break;
			case "SCIENCE":
				ApplyFilter("SCIENCE");
				RebuildButtons();
				ApplySelection(ScienceBtn);
				break;
			case "TERRAFORMING":
				ApplyFilter("TERRAFORMING");
				RebuildButtons();
				ApplySelection(TerraformingBtn);
				break;
			case "PRODUCTION":
				ApplyFilter("PRODUCTION");
				RebuildButtons();
				ApplySelection(ProductionBtn);
				break;
			case "LOGISTICS":
				ApplyFilter("LOGISTICS");
				RebuildButtons();
				ApplySelection(LogisticBtn);
				break;
			}
		});
		// Category buttons start hidden, and RebuildButtons decides later whether they are shown.
		SetCategoriesBtnsActive(false);
		ActiveComponent.Model.OnObjectiveDone.AddListener(delegate(ObjectiveData objective)
		{
			RebuildButtons();
		});
		// The scene's own row panel becomes Panels[0], the row that favorites use.
		// RecalcPanelsCount appends its clones after it.
		Panels.Add(panel);
	}

	/// <summary>
	/// Hides the selection marker of every pooled button, whether active or not.
	/// </summary>
	public void DropSelectionOfAllButtons()
	{
		foreach (ToolButton toolButton in buttons)
		{
			toolButton.Selected.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Chooses the id-to-count source for the toolbar. Blueprint mode takes Logic.GetBlueprints,
	/// and the editor lists every object flagged Editor with a count of 1. Otherwise the field
	/// points at the save's CraftedBuildings dictionary itself, so both names refer to one object.
	/// BuildingsOrder is rebuilt afterward on every path.
	/// </summary>
	private void UpdateCurCrafteBuildings()
	{
		if (ActiveComponent.Model.BlueprintMode)
		{
			CurrentCraftedBuildigsDict = Logic.GetBlueprints();
			RebuildBuildingsOrder();
			return;
		}
		if (ActiveComponent.Model.IsEditor)
		{
			// Dictionary.Add throws on a repeated key, so an id flagged Editor in two of these
			// lists would stop this method with an exception.
			CurrentCraftedBuildigsDict.Clear();
			foreach (ResourceData resourceData in ActiveComponent.StaticData.ResourcesSources)
			{
				if (resourceData.Editor)
				{
					CurrentCraftedBuildigsDict.Add(resourceData.Id, 1);
				}
			}
			foreach (ZeppelinData zeppelinData in ActiveComponent.StaticData.Zeppelins)
			{
				if (zeppelinData.Editor)
				{
					CurrentCraftedBuildigsDict.Add(zeppelinData.Id, 1);
				}
			}
			foreach (BuildingData buildingData in ActiveComponent.StaticData.Buildings)
			{
				if (buildingData.Editor)
				{
					CurrentCraftedBuildigsDict.Add(buildingData.Id, 1);
				}
			}
			foreach (BuildingData serviceBuildingData in ActiveComponent.StaticData.ServiceBuildings)
			{
				if (serviceBuildingData.Editor)
				{
					CurrentCraftedBuildigsDict.Add(serviceBuildingData.Id, 1);
				}
			}
			foreach (TerraformingData terraformingData in ActiveComponent.StaticData.Terraformings)
			{
				if (terraformingData.Editor)
				{
					CurrentCraftedBuildigsDict.Add(terraformingData.Id, 1);
				}
			}
		}
		else
		{
			CurrentCraftedBuildigsDict = ActiveComponent.Model.CurrentData.CraftedBuildings;
		}
		RebuildBuildingsOrder();
	}

	/// <summary>
	/// Lists the ids present in the dictionary in static-data order: resource sources, zeppelins,
	/// buildings, service buildings, then terraformings. Redraw walks this order before its sort.
	/// In blueprint mode, buildings of type DYNAMITE are left out even when the dictionary holds
	/// them.
	/// </summary>
	private void RebuildBuildingsOrder()
	{
		BuildingsOrder.Clear();
		foreach (ResourceData resourceData in ActiveComponent.StaticData.ResourcesSources)
		{
			if (CurrentCraftedBuildigsDict.ContainsKey(resourceData.Id))
			{
				BuildingsOrder.Add(resourceData.Id);
			}
		}
		foreach (ZeppelinData zeppelinData in ActiveComponent.StaticData.Zeppelins)
		{
			if (CurrentCraftedBuildigsDict.ContainsKey(zeppelinData.Id))
			{
				BuildingsOrder.Add(zeppelinData.Id);
			}
		}
		foreach (BuildingData buildingData in ActiveComponent.StaticData.Buildings)
		{
			if (!ActiveComponent.Model.BlueprintMode || buildingData.Type != "DYNAMITE")
			{
				if (CurrentCraftedBuildigsDict.ContainsKey(buildingData.Id))
				{
					BuildingsOrder.Add(buildingData.Id);
				}
			}
		}
		foreach (BuildingData serviceBuildingData in ActiveComponent.StaticData.ServiceBuildings)
		{
			if (CurrentCraftedBuildigsDict.ContainsKey(serviceBuildingData.Id))
			{
				BuildingsOrder.Add(serviceBuildingData.Id);
			}
		}
		foreach (TerraformingData terraformingData in ActiveComponent.StaticData.Terraformings)
		{
			if (CurrentCraftedBuildigsDict.ContainsKey(terraformingData.Id))
			{
				BuildingsOrder.Add(terraformingData.Id);
			}
		}
	}

	/// <summary>
	/// Stores the grid flag in the save and marks the map dirty so it redraws with or without the
	/// grid.
	/// </summary>
	private void GridValueChanged(bool value)
	{
		ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
		ActiveComponent.Model.CurrentData.GridEnabled = value;
		ActiveComponent.Controller.MapController.Dirty = true;
	}

	/// <summary>
	/// Picks how many buttons fit in a row, and at what scale, aiming for fewer than three rows. At
	/// full size with three or more rows it tries a 2/3 scale. If that scale still needs three rows
	/// it is used; otherwise the loop searches the narrowest row width between the two sizes that
	/// gives under three rows. Example: a root 900 wide with buttons 90 wide fits 10 per row, so 25
	/// buttons need 3 rows. At 2/3 scale 15 fit and only 2 rows result, so the loop tries 10, 11
	/// and 12 (3 rows each) and stops at 13, giving 2 rows and scale 10/13.
	/// </summary>
	private void RecalcPanelsCount(int count)
	{
		// The prefab is enabled only for the span of this method, around the cloning below, and is
		// disabled again at the end.
		PanelPrefab.gameObject.SetActive(true);
		Rect rootRect = Helper.GetWorldRectWithLossyScale(panelRoot);
		float buttonWidth = defaultButtonWidth / base.transform.lossyScale.x;
		// CeilToInt rounds up, so a partial button counts as a whole one. The width check after
		// the scale choice shrinks the scale when that overshoots.
		maxInLine = Mathf.CeilToInt(rootRect.width / buttonWidth);
		panelScale = Vector3.one;
		int rowsCount = count / maxInLine;
		if (count % maxInLine > 0)
		{
			rowsCount++;
		}
		float smallScale = 16f / 24f;
		if (rowsCount >= 3)
		{
			int smallInLine = Mathf.CeilToInt(rootRect.width / (buttonWidth * smallScale));
			int smallRowsCount = count / smallInLine;
			if (count % smallInLine > 0)
			{
				smallRowsCount++;
			}
			if (smallRowsCount >= 3)
			{
				maxInLine = smallInLine;
				rowsCount = smallRowsCount;
				panelScale = Vector3.one * smallScale;
			}
			else
			{
				for (int inLine = maxInLine; inLine < smallInLine; inLine++)
				{
					int rows = count / inLine;
					if (count % inLine > 0)
					{
						rows++;
					}
					if (rows < 3)
					{
						rowsCount = rows;
						// Vector3.one * maxInLine / inLine is evaluated left to right in float, so
						// the scale is the old maxInLine over the new one, for example 10/13.
						panelScale = Vector3.one * maxInLine / inLine;
						maxInLine = inLine;
						break;
					}
				}
			}
		}
		// Scales down once more so the row fits exactly. For example, a root 870 wide with buttons
		// 90 wide gives 10 per row, and 10 * 90 = 900 > 870, so the scale becomes 870/900.
		if (maxInLine * buttonWidth > rootRect.width)
		{
			panelScale *= rootRect.width / (maxInLine * buttonWidth * panelScale.x);
		}
		// This only adds rows. Panels left from an earlier, larger layout are kept and get zero
		// width when Redraw sizes each panel by its active children.
		for (int i = Panels.Count; i < rowsCount; i++)
		{
			RectTransform newPanel = UnityUtils.CloneUIElement(PanelPrefab.gameObject).GetComponent<RectTransform>();
			Panels.Add(newPanel);
		}
		PanelPrefab.gameObject.SetActive(false);
	}

	/// <summary>
	/// Sets a category icon to black when no crafted entry with a positive count belongs to that
	/// category, and to white otherwise. Category membership is looked up by id in
	/// Logic.GetAllResearches, and ids not found there count for no category. Favorites is lit only
	/// when a non-empty favorite id has a positive count.
	/// </summary>
	private void RedrawAllCategoriesAvialability()
	{
		bool anyCrafted = false;
		foreach (KeyValuePair<string, int> entry in CurrentCraftedBuildigsDict)
		{
			if (entry.Value > 0)
			{
				anyCrafted = true;
				break;
			}
		}
		this.AllBtn.transform.Find("Icon").GetComponent<Image>().color = ((!anyCrafted) ? Color.black : Color.white);
		bool hasProduction = false;
		bool hasLogistics = false;
		bool hasScience = false;
		bool hasTerraforming = false;
		if (anyCrafted)
		{
			List<BuildingData> allResearches = Logic.GetAllResearches();
			foreach (KeyValuePair<string, int> crafted in CurrentCraftedBuildigsDict)
			{
				if (crafted.Value > 0)
				{
					BuildingData research = allResearches.Find((BuildingData c) => c.Id == crafted.Key);
					if (research != null)
					{
						if (research.Categories.Contains("PRODUCTION"))
						{
							hasProduction = true;
						}
						if (research.Categories.Contains("LOGISTICS"))
						{
							hasLogistics = true;
						}
						if (research.Categories.Contains("SCIENCE"))
						{
							hasScience = true;
						}
						if (research.Categories.Contains("TERRAFORMING"))
						{
							hasTerraforming = true;
						}
					}
				}
			}
		}
		this.ProductionBtn.transform.Find("Icon").GetComponent<Image>().color = ((!hasProduction) ? Color.black : Color.white);
		this.LogisticBtn.transform.Find("Icon").GetComponent<Image>().color = ((!hasLogistics) ? Color.black : Color.white);
		this.ScienceBtn.transform.Find("Icon").GetComponent<Image>().color = ((!hasScience) ? Color.black : Color.white);
		this.TerraformingBtn.transform.Find("Icon").GetComponent<Image>().color = ((!hasTerraforming) ? Color.black : Color.white);
		bool hasFavorites = false;
		if (anyCrafted)
		{
			foreach (string buildingId in ActiveComponent.Model.CurrentData.FavoritesBuildings)
			{
				if (buildingId.Length > 0 && CurrentCraftedBuildigsDict.ContainsKey(buildingId) && CurrentCraftedBuildigsDict[buildingId] > 0)
				{
					hasFavorites = true;
					break;
				}
			}
		}
		this.FavoritesBtn.transform.Find("Icon").GetComponent<Image>().color = ((!hasFavorites) ? Color.black : Color.white);
	}

	/// <summary>
	/// Sets the category filter and redraws with a forced layout pass. A non-empty filter also
	/// clears favorites and latest. When the not-checked map has that exact key, every key
	/// containing the filter as a substring is zeroed. The keys are copied first because .NET's
	/// Dictionary rejects writes while its Keys collection is being enumerated.
	/// </summary>
	private void ApplyFilter(string filter)
	{
		// Forces Redraw to redo the sort and layout even if the visible count stays the same.
		lastActiveBtnCount = -1;
		if (filter.Length > 0)
		{
			if (ActiveComponent.Model.CurrentData.NotCheckedBuildings.ContainsKey(filter))
			{
				foreach (string key in new List<string>(ActiveComponent.Model.CurrentData.NotCheckedBuildings.Keys))
				{
					if (key.Contains(filter))
					{
						ActiveComponent.Model.CurrentData.NotCheckedBuildings[key] = 0;
					}
				}
			}
			latest = false;
			favorites = false;
		}
		categotyFilter = filter;
		Redraw();
	}

	/// <summary>
	/// Selection does not change the layout, so this redraws without resetting lastActiveBtnCount.
	/// </summary>
	private void OnSelected(BuildingData data)
	{
		Redraw();
	}

	private void SetCategoriesBtnsActive(bool state)
	{
		ProductionBtn.gameObject.SetActive(state);
		LogisticBtn.gameObject.SetActive(state);
		ScienceBtn.gameObject.SetActive(state);
		TerraformingBtn.gameObject.SetActive(state);
		FavoritesBtn.gameObject.SetActive(state);
		AllBtn.gameObject.SetActive(state);
	}

	/// <summary>
	/// Reports the chosen category to the analytics client under a "filter" property.
	/// </summary>
	private void SendCategoryAnalytics(string key)
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		dictionary.Add("filter", key);
		ActiveComponent.Program.Amp.Event("toolsCategoryFilterChosen", dictionary, null);
	}

	/// <summary>
	/// Per-frame input handling for the toolbar. It returns at once while the panel is unbound,
	/// this object is inactive or no save data is loaded.
	/// </summary>
	private void Update()
	{
		if (panel == null)
		{
			return;
		}
		if (!base.gameObject.activeSelf)
		{
			return;
		}
		if (ActiveComponent.Model == null)
		{
			return;
		}
		if (ActiveComponent.Model.CurrentData == null)
		{
			return;
		}
		// The library buttons' tint is refreshed before the menu, report and input-field checks,
		// so it stays current even while those checks suppress the hotkeys.
		if (ActiveComponent.Model.BlueprintMode)
		{
			BlueprintLibraryBtn.image.color = Logic.GetUIColor("TOOLS_CATEGORY_SELECT_COLOR").AsNormalizedFloat();
			UndergroundBlueprintLibraryBtn.image.color = Logic.GetUIColor("TOOLS_CATEGORY_SELECT_COLOR").AsNormalizedFloat();
		}
		else
		{
			BlueprintLibraryBtn.image.color = Color.white;
			UndergroundBlueprintLibraryBtn.image.color = Color.white;
		}
		if (ActiveComponent.Controller.InGameMenu.gameObject.activeSelf)
		{
			return;
		}
		if (ActiveComponent.Controller.Report.gameObject.activeSelf)
		{
			return;
		}
		if (ActiveComponent.Model.InputFieldSelected != 0)
		{
			return;
		}
		// Shows the copied configuration's icon and a tooltip joining the localized label and the
		// copied object's name. The image is hidden when nothing is copied.
		if (ActiveComponent.Controller.MapController.CopyConfigue != null)
		{
			CopyBuffer.gameObject.SetActive(true);
			CopyBuffer.sprite = Logic.GetBuildingIcon(ActiveComponent.Controller.MapController.CopyConfigue.Data.Id, false);
			CopyBufferTooltip.Text = TextResources.GetString("COPY_BUFFER", true) + " - " + ActiveComponent.Controller.MapController.CopyConfigue.GetTooltipName();
		}
		else
		{
			CopyBuffer.gameObject.SetActive(false);
		}
		BlueprintCoppyBuffer.gameObject.SetActive(ActiveComponent.Controller.MapController.CurBlueprintScheme != null);
		// Escape or a right click drops the current brush. A right click made while a brush was
		// active is flagged on the map controller before the brush is cleared.
		if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
		{
			if (Input.GetMouseButtonDown(1) && ActiveComponent.Controller.MapController.Brush != null)
			{
				ActiveComponent.Controller.MapController.RMBStartedWithBrush = true;
			}
			Logic.SetBuildBrush(string.Empty);
		}
		// Each category hotkey can be bound to several keys, and any one of them pressed this
		// frame counts. A hotkey acts only while its button is visible and the depth is 0,
		// matching the click handlers.
		bool logisticPressed = false;
		foreach (KeyCode keyCode in ActiveComponent.Model.GlobalData.InputController.GetControls("KEYS_CATEGORY_LOGISTIC"))
		{
			if (Input.GetKeyDown(keyCode))
			{
				logisticPressed = true;
				break;
			}
		}
		if (logisticPressed && LogisticBtn.gameObject.activeSelf && ActiveComponent.Model.CurrentData.CurDepth == 0)
		{
			ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			ApplyFilter("LOGISTICS");
			ActiveComponent.Model.CurrentData.BuildingsCategory = "LOGISTICS";
			ApplySelection(LogisticBtn);
			SendCategoryAnalytics("LOGISTICS");
		}
		bool productionPressed = false;
		foreach (KeyCode keyCode in ActiveComponent.Model.GlobalData.InputController.GetControls("KEYS_CATEGORY_PRODUCTION"))
		{
			if (Input.GetKeyDown(keyCode))
			{
				productionPressed = true;
				break;
			}
		}
		if (productionPressed && ProductionBtn.gameObject.activeSelf && ActiveComponent.Model.CurrentData.CurDepth == 0)
		{
			ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			ApplyFilter("PRODUCTION");
			ActiveComponent.Model.CurrentData.BuildingsCategory = "PRODUCTION";
			ApplySelection(ProductionBtn);
			SendCategoryAnalytics("PRODUCTION");
		}
		bool sciencePressed = false;
		foreach (KeyCode keyCode in ActiveComponent.Model.GlobalData.InputController.GetControls("KEYS_CATEGORY_SCIENCE"))
		{
			if (Input.GetKeyDown(keyCode))
			{
				sciencePressed = true;
				break;
			}
		}
		if (sciencePressed && ScienceBtn.gameObject.activeSelf && ActiveComponent.Model.CurrentData.CurDepth == 0)
		{
			ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			ApplyFilter("SCIENCE");
			ActiveComponent.Model.CurrentData.BuildingsCategory = "SCIENCE";
			ApplySelection(ScienceBtn);
			SendCategoryAnalytics("SCIENCE");
		}
		bool terraformingPressed = false;
		foreach (KeyCode keyCode in ActiveComponent.Model.GlobalData.InputController.GetControls("KEYS_CATEGORY_TERRAFORMING"))
		{
			if (Input.GetKeyDown(keyCode))
			{
				terraformingPressed = true;
				break;
			}
		}
		if (terraformingPressed && TerraformingBtn.gameObject.activeSelf && ActiveComponent.Model.CurrentData.CurDepth == 0)
		{
			ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			ApplyFilter("TERRAFORMING");
			ActiveComponent.Model.CurrentData.BuildingsCategory = "TERRAFORMING";
			ApplySelection(TerraformingBtn);
			SendCategoryAnalytics("TERRAFORMING");
		}
		// The favorites and all hotkeys set the flags before ApplyFilter(string.Empty), for the
		// same reason as their click handlers.
		bool favoritesPressed = false;
		foreach (KeyCode keyCode in ActiveComponent.Model.GlobalData.InputController.GetControls("KEYS_CATEGORY_FAVORITES"))
		{
			if (Input.GetKeyDown(keyCode))
			{
				favoritesPressed = true;
				break;
			}
		}
		if (favoritesPressed && FavoritesBtn.gameObject.activeSelf && ActiveComponent.Model.CurrentData.CurDepth == 0)
		{
			ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			latest = false;
			favorites = true;
			ApplyFilter(string.Empty);
			RebuildButtons();
			ActiveComponent.Model.CurrentData.BuildingsCategory = "FAVORITES";
			ApplySelection(FavoritesBtn);
			SendCategoryAnalytics("FAVORITES");
		}
		bool allPressed = false;
		foreach (KeyCode keyCode in ActiveComponent.Model.GlobalData.InputController.GetControls("KEYS_CATEGORY_ALL"))
		{
			if (Input.GetKeyDown(keyCode))
			{
				allPressed = true;
				break;
			}
		}
		if (allPressed && AllBtn.gameObject.activeSelf && ActiveComponent.Model.CurrentData.CurDepth == 0)
		{
			ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
			latest = false;
			favorites = false;
			ApplyFilter(string.Empty);
			RebuildButtons();
			ActiveComponent.Model.CurrentData.BuildingsCategory = "ALL";
			SendCategoryAnalytics("ALL");
			ApplySelection(AllBtn);
		}
		// The raycaster and event system are looked up once, on the first frame that reaches this
		// point.
		if (m_Raycaster == null)
		{
			m_Raycaster = UnityEngine.Object.FindObjectOfType<GraphicRaycaster>();
			m_EventSystem = UnityEngine.Object.FindObjectOfType<EventSystem>();
		}
		// While the blueprint library is open, the digit keys below are skipped if its detail
		// panel is showing or the pointer is over an element tagged ScrollView.
		if (ActiveComponent.Controller.BlueprintLibrary.gameObject.activeSelf)
		{
			if (ActiveComponent.Controller.BlueprintLibrary.gameObject.activeSelf && ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
			{
				return;
			}
			this.m_PointerEventData = new PointerEventData(this.m_EventSystem);
			this.m_PointerEventData.position = Input.mousePosition;
			List<RaycastResult> raycastResults = new List<RaycastResult>();
			this.m_Raycaster.Raycast(this.m_PointerEventData, raycastResults);
			foreach (RaycastResult raycastResult in raycastResults)
			{
				if (raycastResult.gameObject.tag == "ScrollView")
				{
					return;
				}
			}
		}
		// Digit j maps directly to favorite slot j, so FavoritesBuildings needs at least ten
		// entries here. Ctrl plus a digit stores the hovered button's id in that slot, and a plain
		// digit uses the slot.
		for (int j = 0; j < 10; j++)
		{
			if (ActiveComponent.Model.InputFieldSelected == 0 && !ActiveComponent.Controller.TradePortView.gameObject.activeSelf && Input.GetKeyDown(j.ToString()))
			{
				bool favoriteAssigned = false;
				if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
				{
					// The walk stops at the first inactive button, so a hovered button is found
					// only if it comes before that point in the pool.
					foreach (ToolButton toolButton in buttons)
					{
						if (!toolButton.gameObject.activeSelf)
						{
							break;
						}
						if (toolButton.Hovered)
						{
							ActiveComponent.Model.CurrentData.FavoritesBuildings[j] = toolButton.BuildingType;
							favoriteAssigned = true;
							RebuildButtons();
							break;
						}
					}
				}
				if (!favoriteAssigned)
				{
					// A slot whose id resolves to a blueprint is handled as a blueprint first. It
					// can be placed only if it has buildings, every one of their ids is in the
					// unlocked blueprint set, and it is BothLayers, Multilayer, or its first
					// building's z differs from the current depth. RedrawFavorites runs the same
					// test and passes the result to the slot's button.
					BlueprintScheme blueprint = Logic.GetBlueprint(ActiveComponent.Model.CurrentData.FavoritesBuildings[j]);
					if (blueprint != null)
					{
						Dictionary<string, int> blueprints = Logic.GetBlueprints();
						bool canPlace = blueprint.Buildings.Count > 0;
						if (canPlace)
						{
							foreach (Building building in blueprint.Buildings)
							{
								string id = building.Data.Id;
								if (!blueprints.ContainsKey(id))
								{
									canPlace = false;
									break;
								}
							}
						}
						if (canPlace)
						{
							canPlace = (blueprint.BothLayers || blueprint.Multilayer || blueprint.Buildings[0].Coordinate.z != ActiveComponent.Model.CurrentData.CurDepth);
						}
						if (canPlace)
						{
							ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
							ActiveComponent.Controller.MapController.PipetteCopyConfig = null;
							Logic.SetBuildBrush(string.Empty);
							ActiveComponent.Controller.MapController.CurBlueprintScheme = blueprint;
							ActiveComponent.Controller.MapController.BuildBlueprintBrush();
						}
						else
						{
							ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
						}
						// A blueprint slot returns from Update either way, so the remaining digits
						// are not checked this frame.
						return;
					}
					else if (this.CurrentCraftedBuildigsDict.ContainsKey(ActiveComponent.Model.CurrentData.FavoritesBuildings[j]) && this.CurrentCraftedBuildigsDict[ActiveComponent.Model.CurrentData.FavoritesBuildings[j]] > 0)
					{
						// A building slot needs a positive crafted count. AllowedDepth is a string
						// tested by substring, so "0,1" passes at both depth 0 and depth 1. At
						// depth 1 the id must also appear in BothDepthAvialable.
						string buildingId = ActiveComponent.Model.CurrentData.FavoritesBuildings[j];
						if (!Logic.GetCraftableObject(buildingId).AllowedDepth.Contains(ActiveComponent.Model.CurrentData.CurDepth.ToString()))
						{
							ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
							return;
						}
						else if (ActiveComponent.Model.CurrentData.CurDepth == 1 && !ActiveComponent.Model.CurrentData.BothDepthAvialable.Contains(buildingId))
						{
							ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
							return;
						}
						else
						{
							ActiveComponent.Controller.DragNDropController.Clear();
							ActiveComponent.Sound.Play("SELECT_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
							ActiveComponent.Controller.MapController.PipetteCopyConfig = null;
							// In blueprint mode the brush id gets the BLUEPRINT_ prefix, but only
							// if that building is in the unlocked blueprint set; otherwise the
							// brush is cleared.
							if (!ActiveComponent.Model.BlueprintMode || Logic.GetBlueprints().ContainsKey(buildingId))
							{
								Logic.SetBuildBrush((!ActiveComponent.Model.BlueprintMode) ? buildingId : ("BLUEPRINT_" + buildingId));
							}
							else
							{
								Logic.SetBuildBrush(string.Empty);
							}
						}
					}
					else
					{
						// An empty slot, or a building id with no positive crafted count, plays
						// the fail sound.
						ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI, false, 0f, false, string.Empty);
					}
				}
			}
		}
	}

	/// <summary>
	/// Restores the category saved by SwitchToUndergroundPanel. For filtered categories,
	/// ApplyFilter resets favorites and latest. ALL, FAVORITES and LATEST set the flags themselves
	/// and then call RebuildButtons so the redraw uses them. LATEST has no category button, so no
	/// selection tint is applied for it.
	/// </summary>
	public void SwitchToSurfacePanel()
	{
		ActiveComponent.Model.CurrentData.BuildingsCategory = ActiveComponent.Model.SurfaceBuildingsCategory;
		string buildingsCategory;
		if ((buildingsCategory = ActiveComponent.Model.CurrentData.BuildingsCategory) == null)
		{
			return;
		}
		switch (buildingsCategory)
		{
		case "ALL":
			ApplyFilter(string.Empty);
			latest = false;
			favorites = false;
			RebuildButtons();
			ApplySelection(AllBtn);
			break;
		case "FAVORITES":
			latest = false;
			favorites = true;
			ApplyFilter(string.Empty);
			RebuildButtons();
			ApplySelection(FavoritesBtn);
			break;
		case "LATEST":
			latest = true;
			favorites = false;
			ApplyFilter(string.Empty);
			RebuildButtons();
			break;
		case "SCIENCE":
			ApplyFilter("SCIENCE");
			RebuildButtons();
			ApplySelection(ScienceBtn);
			break;
		case "TERRAFORMING":
			ApplyFilter("TERRAFORMING");
			RebuildButtons();
			ApplySelection(TerraformingBtn);
			break;
		case "PRODUCTION":
			ApplyFilter("PRODUCTION");
			RebuildButtons();
			ApplySelection(ProductionBtn);
			break;
		case "LOGISTICS":
			ApplyFilter("LOGISTICS");
			RebuildButtons();
			ApplySelection(LogisticBtn);
			break;
		}
	}

	/// <summary>
	/// The surface category is saved before it is overwritten with ALL, and SwitchToSurfacePanel
	/// reads it back later.
	/// </summary>
	public void SwitchToUndergroundPanel()
	{
		latest = false;
		favorites = false;
		ApplyFilter(string.Empty);
		RebuildButtons();
		ActiveComponent.Model.SurfaceBuildingsCategory = ActiveComponent.Model.CurrentData.BuildingsCategory;
		ActiveComponent.Model.CurrentData.BuildingsCategory = "ALL";
		ApplySelection(AllBtn);
	}

	/// <summary>
	/// Only one category button is tinted at a time: all are reset to white, then the chosen one
	/// gets the UI select color.
	/// </summary>
	private void ApplySelection(Button btn)
	{
		DropSelection();
		btn.image.color = Logic.GetUIColor("TOOLS_CATEGORY_SELECT_COLOR").AsNormalizedFloat();
	}

	private void DropSelection()
	{
		LogisticBtn.image.color = Color.white;
		ProductionBtn.image.color = Color.white;
		ScienceBtn.image.color = Color.white;
		TerraformingBtn.image.color = Color.white;
		FavoritesBtn.image.color = Color.white;
		AllBtn.image.color = Color.white;
	}

	/// <summary>
	/// Full refresh, skipped while the scene is being destroyed or before the prototype is bound.
	/// Category buttons show only at depth 0, outside tutorials, and in campaigns only once
	/// objective BUILD_COTTON is done. The pool is grown to at least the dictionary's count before
	/// Redraw indexes buttons by position.
	/// </summary>
	public void RebuildButtons()
	{
		if (ActiveComponent.Model.DestroyingScene)
		{
			return;
		}
		if (buttonPrototype == null)
		{
			return;
		}
		buttonPrototype.gameObject.SetActive(true);
		this.SetCategoriesBtnsActive(ActiveComponent.Model.CurrentData.CurDepth == 0 && !ActiveComponent.Model.IsTutorial && (ActiveComponent.Model.CurrentData.GameType != "CAMPAIGN" || ActiveComponent.Model.CurrentData.DoneObjectives.Contains("BUILD_COTTON")));
		this.UndergroundLayer.gameObject.SetActive(ActiveComponent.Model.CurrentData.CurDepth == 1);
		Logic.CachedUnlockedBlueprints = null;
		UpdateCurCrafteBuildings();
		CheckButtonsRebuild(CurrentCraftedBuildigsDict.Count);
		buttonPrototype.gameObject.SetActive(false);
		// lastActiveBtnCount is not reset here, so sort and layout rerun only if the visible count
		// changes.
		Redraw();
	}

	/// <summary>
	/// Keeps at least ten buttons, one per favorite slot, and at least as many as required. Missing
	/// buttons are cloned hidden and initialized. With enough buttons, those from index
	/// max(required, 10) on are hidden; for example, 14 buttons with required 3 hide indices 10 to
	/// 13. The pool never shrinks.
	/// </summary>
	private void CheckButtonsRebuild(int required)
	{
		int count = buttons.Count;
		required = Mathf.Max(required, 10);
		if (count < required)
		{
			for (int i = 0; i < required - count; i++)
			{
				ToolButton component = UnityUtils.CloneUIElement(buttonPrototype.gameObject).GetComponent<ToolButton>();
				component.gameObject.SetActive(false);
				component.Init();
				buttons.Add(component);
			}
			return;
		}
		for (int j = required; j < count; j++)
		{
			buttons[j].gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Marks as seen every not-checked key that contains the name of a visible button. The class
	/// treats a button's GameObject name as its building id throughout. Keys are copied first so
	/// values can be set while iterating.
	/// </summary>
	private void UpdateQuantites()
	{
		foreach (ToolButton toolButton in buttons)
		{
			if (toolButton.gameObject.activeSelf)
			{
				List<string> keys = new List<string>(ActiveComponent.Model.CurrentData.NotCheckedBuildings.Keys);
				foreach (string key in keys)
				{
					if (key.Contains(toolButton.gameObject.name))
					{
						ActiveComponent.Model.CurrentData.NotCheckedBuildings[key] = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Totals the not-checked values per category by substring match on the key, so one key counts
	/// toward every category name it contains. Totals above 99 read "99+". A badge is hidden in
	/// blueprint mode or when its total is zero.
	/// </summary>
	private void RedrawQuantities()
	{
		foreach (string category in Quantities.Keys)
		{
			this.QuantitiesCou[category] = 0;
		}
		foreach (string category in Quantities.Keys)
		{
			foreach (KeyValuePair<string, int> entry in ActiveComponent.Model.CurrentData.NotCheckedBuildings)
			{
				if (entry.Key.Contains(category))
				{
					this.QuantitiesCou[category] += entry.Value;
				}
			}
		}
		foreach (string category in Quantities.Keys)
		{
			if (QuantitiesCou[category] > 99)
			{
				Quantities[category].text = "99+";
			}
			else
			{
				Quantities[category].text = QuantitiesCou[category].ToString();
			}
			Quantities[category].transform.parent.gameObject.SetActive(!ActiveComponent.Model.BlueprintMode && QuantitiesCou[category] != 0);
		}
	}

	/// <summary>
	/// Public entry point that forces sort and layout even when the visible count is unchanged.
	/// </summary>
	public void ForceRedraw()
	{
		lastActiveBtnCount = -1;
		Redraw();
	}

	/// <summary>
	/// In favorites view, the first ten buttons show the slots in keyboard order 1 to 9 then 0, via
	/// (i+1)%10, all on Panels[0]. A slot shows a blueprint with its placeability, or a crafted
	/// building. A building not allowed at this depth gets the empty-slot display. A building that
	/// is not crafted shows count 0, and an empty slot shows as empty.
	/// </summary>
	public void RedrawFavorites()
	{
		if (favorites)
		{
			int activeCount = 0;
			for (int i = 0; i < 10; i++)
			{
				int slot = (i + 1) % 10;
				buttons[activeCount].transform.SetParent(Panels[0]);
				buttons[activeCount].transform.SetAsLastSibling();
				if (ActiveComponent.Model.CurrentData.FavoritesBuildings[slot].Length > 0)
				{
					string buildingId = ActiveComponent.Model.CurrentData.FavoritesBuildings[slot];
					BlueprintScheme blueprint = Logic.GetBlueprint(buildingId);
					if (blueprint != null)
					{
						ToolButton button = buttons[activeCount];
						if (!button.gameObject.activeSelf)
						{
							button.gameObject.SetActive(true);
						}
						Dictionary<string, int> blueprints = Logic.GetBlueprints();
						bool canPlace = blueprint.Buildings.Count > 0;
						if (canPlace)
						{
							foreach (Building building in blueprint.Buildings)
							{
								string id = building.Data.Id;
								if (!blueprints.ContainsKey(id))
								{
									canPlace = false;
									break;
								}
							}
						}
						if (canPlace)
						{
							canPlace = (blueprint.BothLayers || blueprint.Multilayer || blueprint.Buildings[0].Coordinate.z != ActiveComponent.Model.CurrentData.CurDepth);
						}
						button.SetData(blueprint, canPlace, slot);
						activeCount++;
					}
					else if (CurrentCraftedBuildigsDict.ContainsKey(buildingId))
					{
						if (Logic.GetCraftableObject(buildingId).AllowedDepth.Contains(ActiveComponent.Model.CurrentData.CurDepth.ToString()))
						{
							ToolButton button = buttons[activeCount];
							if (!button.gameObject.activeSelf)
							{
								button.gameObject.SetActive(true);
							}
							button.SetData(buildingId, CurrentCraftedBuildigsDict[buildingId], slot);
							activeCount++;
						}
						else
						{
							ToolButton button = buttons[activeCount];
							if (!button.gameObject.activeSelf)
							{
								button.gameObject.SetActive(true);
							}
							button.SetData(slot);
							activeCount++;
						}
					}
					else
					{
						ToolButton button = buttons[activeCount];
						if (!button.gameObject.activeSelf)
						{
							button.gameObject.SetActive(true);
						}
						button.SetData(buildingId, 0, slot);
						activeCount++;
					}
				}
				else
				{
					ToolButton button = buttons[activeCount];
					if (!button.gameObject.activeSelf)
					{
						button.gameObject.SetActive(true);
					}
					button.SetData(slot);
					activeCount++;
				}
			}
			// Buttons past the ten favorite slots are hidden in this view.
			for (int j = 10; j < buttons.Count; j++)
			{
				if (buttons[j].gameObject.activeSelf)
				{
					buttons[j].gameObject.SetActive(false);
				}
			}
			// Button size is the default size with the canvas lossy scale removed, multiplied by
			// the scale RecalcPanelsCount last chose.
			Vector2 buttonSize = new Vector2(defaultButtonWidth / base.transform.lossyScale.x, defaultButtonHeight / base.transform.lossyScale.x) * panelScale.x;
			foreach (ToolButton toolButton in buttons)
			{
				if (toolButton.gameObject.activeSelf)
				{
					toolButton.GetComponent<RectTransform>().sizeDelta = buttonSize;
					toolButton.UpdateIconsSize();
				}
			}
			// Each panel is sized to its active children as a single row. Calling
			// SetAsFirstSibling on each panel in turn reverses their sibling order under the root.
			foreach (RectTransform panelRect in Panels)
			{
				int activeChildren = 0;
				foreach (Transform child in panelRect.transform)
				{
					if (child.gameObject.activeSelf)
					{
						activeChildren++;
					}
				}
				Vector2 panelSize = new Vector2(defaultButtonWidth / base.transform.lossyScale.x * activeChildren, defaultButtonHeight / base.transform.lossyScale.x) * panelScale.x;
				panelRect.sizeDelta = panelSize;
				panelRect.SetAsFirstSibling();
			}
			// Resets the horizontal offset of the panel root while keeping its vertical position.
			this.panelRoot.transform.localPosition = new Vector3(0f, this.panelRoot.transform.localPosition.y, 0f);
			// The empty message shows only when no slot was filled and the All button is visible
			// in the hierarchy.
			this.NoObjects.gameObject.SetActive(activeCount == 0 && this.AllBtn.gameObject.activeInHierarchy);
		}
	}

	/// <summary>
	/// Fills buttons for the current view and, when the count has changed, re-sorts and lays them
	/// out. The normal pass walks BuildingsOrder for positive counts and fills buttons in that
	/// order. Favorites view is drawn by RedrawFavorites. Latest view keeps only ids in
	/// LatestBuiltOrDestroyedBuildings that are allowed at this depth. hiddenUnderground records
	/// that something matched but was held back by depth, and it picks the empty-view message.
	/// </summary>
	protected override void Redraw()
	{
		// The surface library button needs the tutorial to be done, and both library buttons are
		// hidden during a tutorial.
		this.BlueprintLibraryBtn.gameObject.SetActive(ActiveComponent.Model.CurrentData.TutorialDone);
		if (ActiveComponent.Model.IsTutorial)
		{
			this.BlueprintLibraryBtn.gameObject.SetActive(false);
			this.UndergroundBlueprintLibraryBtn.gameObject.SetActive(false);
		}
		int activeCount = 0;
		bool hiddenUnderground = false;
		if (!favorites && !latest)
		{
			// The unfiltered view clears every not-checked counter, so opening ALL marks
			// everything as seen.
			if (categotyFilter.Length == 0)
			{
				ActiveComponent.Model.CurrentData.NotCheckedBuildings.Clear();
			}
			foreach (string buildingId in BuildingsOrder)
			{
				if (CurrentCraftedBuildigsDict.ContainsKey(buildingId))
				{
					int amount = CurrentCraftedBuildigsDict[buildingId];
					// Indexing by activeCount relies on RebuildButtons having grown the pool to at
					// least the dictionary's size.
					ToolButton button = buttons[activeCount];
					if (amount > 0)
					{
						BuildingData data = Logic.GetCraftableObject(buildingId);
						if (data != null)
						{
							// At depth 0 and in the editor, every building passes this gate,
							// including ones not allowed at the surface. Underground, only
							// buildings whose AllowedDepth string contains the depth pass.
							if (data.AllowedDepth.Contains(ActiveComponent.Model.CurrentData.CurDepth.ToString()) || ActiveComponent.Model.CurrentData.CurDepth == 0 || ActiveComponent.Model.IsEditor)
							{
								// A two-layer building needs its id in BothDepthAvialable before
								// it is offered underground; otherwise it only sets the hidden
								// flag.
								if (data.AllowedDepth == "0,1" && ActiveComponent.Model.CurrentData.CurDepth == 1 && !ActiveComponent.Model.CurrentData.BothDepthAvialable.Contains(data.Id))
								{
									hiddenUnderground = true;
								}
								else if (categotyFilter.Length == 0 || data.Categories.Contains(categotyFilter))
								{
									if (!button.gameObject.activeSelf)
									{
										button.gameObject.SetActive(true);
									}
									button.SetData(buildingId, amount);
									activeCount++;
								}
								// At the surface, buildings whose AllowedDepth does not include
								// depth 0 are offered but disabled.
								if (ActiveComponent.Model.CurrentData.CurDepth == 0 && !data.AllowedDepth.Contains(ActiveComponent.Model.CurrentData.CurDepth.ToString()))
								{
									button.DisableBtn();
								}
							}
							else if (categotyFilter.Length == 0 || data.Categories.Contains(categotyFilter))
							{
								hiddenUnderground = true;
							}
						}
					}
				}
			}
			// Buttons beyond those filled are hidden, including ones that a previous, larger view
			// used.
			for (int j = activeCount; j < buttons.Count; j++)
			{
				buttons[j].gameObject.SetActive(false);
			}
		}
		// Called in every view, but it does nothing unless favorites is set.
		RedrawFavorites();
		// The latest view fills buttons starting after any already used. An id with count 0 hides
		// the button at the current position without advancing.
		if (latest)
		{
			foreach (string buildingId in BuildingsOrder)
			{
				if (CurrentCraftedBuildigsDict.ContainsKey(buildingId))
				{
					int amount = CurrentCraftedBuildigsDict[buildingId];
					if (amount > 0)
					{
						BuildingData data = Logic.GetCraftableObject(buildingId);
						if (data != null)
						{
							if (data.AllowedDepth.Contains(ActiveComponent.Model.CurrentData.CurDepth.ToString()))
							{
								if (ActiveComponent.Model.CurrentData.LatestBuiltOrDestroyedBuildings.Contains(data.Id))
								{
									ToolButton button = buttons[activeCount];
									if (!button.gameObject.activeSelf)
									{
										button.gameObject.SetActive(true);
									}
									button.SetData(buildingId, amount);
									activeCount++;
								}
							}
							else if (ActiveComponent.Model.CurrentData.LatestBuiltOrDestroyedBuildings.Contains(data.Id))
							{
								hiddenUnderground = true;
							}
						}
					}
					else
					{
						buttons[activeCount].gameObject.SetActive(false);
					}
				}
			}
		}
		// Visible buttons first mark their not-checked keys as seen, and then the badges are
		// recomputed from what remains.
		UpdateQuantites();
		RedrawQuantities();
		// Hides pool buttons beyond max(activeCount, 10), and grows the pool if it is short.
		CheckButtonsRebuild(activeCount);
		// Sort order: buttons whose ids are favorites come first, then each subcategory from
		// BuildingsSortSubcategories in the listed order. The CRAFT subcategory is further ordered
		// by SortingOutputCraftCategories, followed by CRAFT entries with no craft category.
		// Buttons with no building data join at the first pass that reaches them. Last come
		// buttons whose SecondaryCategory is empty.
		if (activeCount != lastActiveBtnCount)
		{
			List<ToolButton> sorted = new List<ToolButton>();
			foreach (ToolButton button in buttons)
			{
				if (button.gameObject.activeSelf && ActiveComponent.Model.CurrentData.FavoritesBuildings.Contains(button.gameObject.name))
				{
					sorted.Add(button);
				}
			}
			// Example: the setting "BASE;CRAFT" gives favorites, then BASE buildings, then CRAFT
			// buildings grouped by craft category, then CRAFT buildings with none, then buildings
			// with no secondary category.
			foreach (string subcategory in ActiveComponent.StaticData.Settings.BuildingsSortSubcategories.Split(new char[]
			{
				';'
			}))
			{
				if (subcategory != "CRAFT")
				{
					foreach (ToolButton button in buttons)
					{
						// Matching with FindIndex by name keeps a button from being added twice
						// across the passes.
						if (button.gameObject.activeSelf && sorted.FindIndex((ToolButton j) => j.gameObject.name == button.gameObject.name) == -1)
						{
							BuildingData data = Logic.GetCraftableObject(button.gameObject.name);
							if (data == null)
							{
								sorted.Add(button);
							}
							else if (data.SecondaryCategory == subcategory)
							{
								sorted.Add(button);
							}
						}
					}
					continue;
				}
				string[] craftCategories = ActiveComponent.StaticData.Settings.SortingOutputCraftCategories.Split(new char[]
				{
					';'
				});
				foreach (string craftCategory in craftCategories)
				{
					foreach (ToolButton button in buttons)
					{
						if (button.gameObject.activeSelf && sorted.FindIndex((ToolButton j) => j.gameObject.name == button.gameObject.name) == -1)
						{
							BuildingData data = Logic.GetCraftableObject(button.gameObject.name);
							if (data == null)
							{
								sorted.Add(button);
							}
							else if (data.SecondaryCategory == subcategory && data.CraftSortingCategory == craftCategory)
							{
								sorted.Add(button);
							}
						}
					}
				}
				foreach (ToolButton button in buttons)
				{
					if (button.gameObject.activeSelf && sorted.FindIndex((ToolButton j) => j.gameObject.name == button.gameObject.name) == -1)
					{
						BuildingData data = Logic.GetCraftableObject(button.gameObject.name);
						if (data == null)
						{
							sorted.Add(button);
						}
						else if (data.SecondaryCategory == subcategory && string.IsNullOrEmpty(data.CraftSortingCategory))
						{
							sorted.Add(button);
						}
					}
				}
			}
			foreach (ToolButton button in buttons)
			{
				if (button.gameObject.activeSelf && sorted.FindIndex((ToolButton j) => j.gameObject.name == button.gameObject.name) == -1)
				{
					BuildingData data = Logic.GetCraftableObject(button.gameObject.name);
					if (data == null)
					{
						sorted.Add(button);
					}
					else if (data.SecondaryCategory.Length == 0)
					{
						sorted.Add(button);
					}
				}
			}
			// Example of the parenting below: 25 buttons at 13 per row put sorted indices 0 to 12
			// in Panels[0] and 13 to 24 in Panels[1].
			RecalcPanelsCount(activeCount);
			for (int i = 0; i < sorted.Count; i++)
			{
				sorted[i].transform.SetParent(Panels[i / maxInLine]);
				sorted[i].transform.SetAsLastSibling();
			}
			foreach (ToolButton button in sorted)
			{
				BuildingData data = Logic.GetCraftableObject(button.gameObject.name);
				if (data != null && ActiveComponent.Model.CurrentData.CurDepth == 0 && !data.AllowedDepth.Contains(ActiveComponent.Model.CurrentData.CurDepth.ToString()) && !ActiveComponent.Model.CurrentData.FavoritesBuildings.Contains(button.gameObject.name))
				{
					button.transform.SetAsLastSibling();
				}
			}
			Vector2 buttonSize = new Vector2(defaultButtonWidth / base.transform.lossyScale.x, defaultButtonHeight / base.transform.lossyScale.x) * panelScale.x;
			foreach (ToolButton button in sorted)
			{
				button.GetComponent<RectTransform>().sizeDelta = buttonSize;
				button.UpdateIconsSize();
			}
			foreach (RectTransform panelRect in Panels)
			{
				int activeChildren = 0;
				foreach (Transform child in panelRect.transform)
				{
					if (child.gameObject.activeSelf)
					{
						activeChildren++;
					}
				}
				Vector2 panelSize = new Vector2(defaultButtonWidth / base.transform.lossyScale.x * activeChildren, defaultButtonHeight / base.transform.lossyScale.x) * panelScale.x;
				panelRect.sizeDelta = panelSize;
				panelRect.SetAsFirstSibling();
			}
			this.panelRoot.transform.localPosition = new Vector3(0f, this.panelRoot.transform.localPosition.y, 0f);
			// Unlike the favorites view, this empty message also requires favorites to be off.
			this.NoObjects.gameObject.SetActive(activeCount == 0 && !favorites && this.AllBtn.gameObject.activeInHierarchy);
		}
		// The message choice checks the save's CraftedBuildings rather than the current
		// dictionary. Blueprint mode uses its own message regardless.
		bool anyCrafted = false;
		foreach (KeyValuePair<string, int> crafted in ActiveComponent.Model.CurrentData.CraftedBuildings)
		{
			if (crafted.Value > 0)
			{
				anyCrafted = true;
				break;
			}
		}
		if (!ActiveComponent.Model.BlueprintMode)
		{
			if (anyCrafted)
			{
				this.NoObjectstext.text = ((!hiddenUnderground) ? TextResources.GetString("NO_OBJECTS_IN_CATEGORY", true) : TextResources.GetString("NO_OBJECTS_UNDERGROUND_BUILDING", true));
			}
			else
			{
				this.NoObjectstext.text = TextResources.GetString("NO_OBJECTS_CRAFTED", true);
			}
		}
		else
		{
			this.NoObjectstext.text = TextResources.GetString("NO_BLUEPRINTS_IN_THIS_CATEGORY", true);
		}
		// Outside favorites view, favorite buttons move to the front of their row. Slots are
		// visited in the order 0, 9, 8 … 1, and each is moved first, so the final order is 1, 2 …
		// 9, 0.
		if (!favorites)
		{
			for (int slot = 10; slot > 0; slot--)
			{
				int index = slot % 10;
				if (ActiveComponent.Model.CurrentData.FavoritesBuildings.Count > index && ActiveComponent.Model.CurrentData.FavoritesBuildings[index].Length > 0)
				{
					string key = ActiveComponent.Model.CurrentData.FavoritesBuildings[index];
					ToolButton favoriteButton = buttons.Find((ToolButton b) => b.name == key && b.gameObject.activeSelf);
					if (favoriteButton != null)
					{
						favoriteButton.transform.SetAsFirstSibling();
					}
				}
			}
		}
		// Remembered so that the next Redraw skips sorting and layout when the count is the same.
		lastActiveBtnCount = activeCount;
	}

	/// <summary>
	/// Clears the selection of every pooled button, hidden ones included.
	/// </summary>
	public void Deselect()
	{
		foreach (ToolButton toolButton in buttons)
		{
			toolButton.Deselect();
		}
	}

	private RectTransform selfRect;

	[SceneBind("Panel")]
	private RectTransform panelRoot;

	[SceneBind("Panel/Panel")]
	private RectTransform panel;

	[SceneBind("Panel/PanelPrefab")]
	private RectTransform PanelPrefab;

	/// <summary>
	/// Template that every ToolButton is cloned from; it sits inside the first row panel.
	/// </summary>
	[SceneBind("Panel/Panel/Button", true)]
	private ToolButton buttonPrototype;

	[SceneBind("CategorySelectContainer/CopyBuffer", true)]
	private Image CopyBuffer;

	[SceneBind("CategorySelectContainer/BlueprintCoppyBuffer", true)]
	private Image BlueprintCoppyBuffer;

	/// <summary>
	/// CopyBuffer, CopyBufferHover and CopyBufferTooltip bind different components on the same
	/// object.
	/// </summary>
	[SceneBind("CategorySelectContainer/CopyBuffer", true)]
	public HoverHelper CopyBufferHover;

	[SceneBind("CategorySelectContainer/CopyBuffer", true)]
	private TooltipHelper CopyBufferTooltip;

	[SceneBind("CategorySelectContainer/UndergroundLayer")]
	private RectTransform UndergroundLayer;

	[SceneBind("CategorySelectContainer/LogisticBtn", true)]
	private Button LogisticBtn;

	[SceneBind("CategorySelectContainer/ProductionBtn", true)]
	private Button ProductionBtn;

	[SceneBind("CategorySelectContainer/ScienceBtn", true)]
	private Button ScienceBtn;

	[SceneBind("CategorySelectContainer/TerraformingBtn", true)]
	private Button TerraformingBtn;

	[SceneBind("CategorySelectContainer/LogisticBtn/Crafted/Quantity", true)]
	private TMP_Text QuantityLogistics;

	[SceneBind("CategorySelectContainer/ProductionBtn/Crafted/Quantity", true)]
	private TMP_Text QuantityProduction;

	[SceneBind("CategorySelectContainer/ScienceBtn/Crafted/Quantity", true)]
	private TMP_Text QuantityScience;

	[SceneBind("CategorySelectContainer/TerraformingBtn/Crafted/Quantity", true)]
	private TMP_Text QuantityTerraforming;

	[SceneBind("CategorySelectContainer/SecondRow/FavoritesBtn", true)]
	private Button FavoritesBtn;

	[SceneBind("CategorySelectContainer/SecondRow/AllBtn", true)]
	private Button AllBtn;

	[SceneBind("CategorySelectContainer/SecondRow/BlueprintLibraryBtn", true)]
	public Button BlueprintLibraryBtn;

	[SceneBind("CategorySelectContainer/UndergroundLayer/BlueprintLibraryBtn", true)]
	public Button UndergroundBlueprintLibraryBtn;

	[SceneBind("CategorySelectContainer")]
	private RectTransform CategoryRect;

	[SceneBind("NoObjects", true)]
	private RectTransform NoObjects;

	[SceneBind("NoObjects/Text", true)]
	private TMP_Text NoObjectstext;

	private float selfWidth;

	/// <summary>
	/// Category key that a building's Categories must contain; an empty string means no category
	/// filter.
	/// </summary>
	private string categotyFilter = string.Empty;

	/// <summary>
	/// Pool of cloned buttons. It only grows, and Redraw fills it from the front.
	/// </summary>
	private List<ToolButton> buttons = new List<ToolButton>();

	private Dictionary<string, TMP_Text> Quantities = new Dictionary<string, TMP_Text>();

	private Dictionary<string, int> QuantitiesCou = new Dictionary<string, int>();

	/// <summary>
	/// Id-to-count map for the current mode. It may be the save's own CraftedBuildings object.
	/// </summary>
	public Dictionary<string, int> CurrentCraftedBuildigsDict = new Dictionary<string, int>();

	/// <summary>
	/// Ids of CurrentCraftedBuildigsDict in static-data order, rebuilt together with it.
	/// </summary>
	private List<string> BuildingsOrder = new List<string>();

	/// <summary>
	/// Row panels; Panels[0] is the scene's own panel and holds the favorites.
	/// </summary>
	public List<RectTransform> Panels = new List<RectTransform>();

	private float defaultButtonWidth;

	private float defaultButtonHeight;

	/// <summary>
	/// Buttons per row; this stays at 20 until RecalcPanelsCount first runs.
	/// </summary>
	private int maxInLine = 20;

	/// <summary>
	/// Uniform scale for buttons and panels chosen by RecalcPanelsCount; it never exceeds 1.
	/// </summary>
	private Vector3 panelScale = Vector3.one;

	/// <summary>
	/// latest and favorites select the alternative views, and the handlers in this class never set
	/// both at once.
	/// </summary>
	private bool latest;

	private bool favorites;

	private GraphicRaycaster m_Raycaster;

	private PointerEventData m_PointerEventData;

	private EventSystem m_EventSystem;

	/// <summary>
	/// Visible count at the last Redraw; -1 forces the next sort and layout.
	/// </summary>
	private int lastActiveBtnCount = -1;
}
