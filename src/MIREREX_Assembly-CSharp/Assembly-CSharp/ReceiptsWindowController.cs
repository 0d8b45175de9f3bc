/*
 * Runs the crafting window, which lists one button per recipe the player can currently craft and
 * crafts from the player's pocket when a button is clicked. The list can be narrowed by a category
 * tab. OnInit binds the scene objects and wires the tabs, each of which stores its category in
 * Model.CurrentData.ReceiptsCategoryFilter, shows its own highlight and calls Redraw. Enabling the
 * window attaches it to the player pocket so pocket changes trigger Redraw, then replays the
 * stored tab; disabling detaches it. Redraw reuses a growing pool of cloned ReceiptButtons, orders
 * them by configured subcategories and resizes the scroll content to fit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ReceiptsWindowController : ActiveComponent
{
	[SceneBind("Panel/AllItems/Panel/Viewport/Content/ItemPrototype")]
	private ReceiptButton _buttonPrototype;
	[SceneBind("Panel/AllItems/Panel/Viewport/Content")]
	private GridLayoutGroup allItemsGroup;
	[SceneBind("Panel/AllItems/Panel/Viewport/Content")]
	private RectTransform allItemsContent;
	[SceneBind("Panel/AllItems")]
	private RectTransform allItems;
	[SceneBind("Exit")]
	protected Button exitBtn;
	[SceneBind("Panel/OpenReceipsLogisticsTab")]
	private Button OpenReceipsLogisticsTab;
	[SceneBind("Panel/OpenReceipsProductionTab")]
	private Button OpenReceipsProductionTab;
	[SceneBind("Panel/OpenReceipsScienceTab")]
	private Button OpenReceipsScienceTab;
	[SceneBind("Panel/OpenReceipsTerraformingTab")]
	private Button OpenReceipsTerraformingTab;
	[SceneBind("Panel/OpenReceipsAllTab")]
	private Button OpenReceipsAllTab;
	
	[SceneBind("Panel/AllItemsOpened")]
	private RectTransform AllItemsOpened;
	[SceneBind("Panel/OpenTerraformingTabActive")]
	private RectTransform OpenTerraformingTabActive;
	[SceneBind("Panel/OpenScienceTabActive")]
	private RectTransform OpenScienceTabActive;
	[SceneBind("Panel/OpenProductionTabActive")]
	private RectTransform OpenProductionTabActive;
	[SceneBind("Panel/OpenLogisticTabActive")]
	private RectTransform OpenLogisticTabActive;
	
	[SceneBind("Panel/CraftQueue")]
	private QueueViewController CraftQueue;

	/// <summary>
	/// Pocket the window reads ingredients from. SetData sets it on enable and OnACDisabled clears
	/// it, so null means the window is not subscribed to any pocket.
	/// </summary>
	private BasePocket _pocket;
	/// <summary>
	/// Becomes true after the first opening. Until then, and while the BUILD_CLOTH objective is not
	/// done, opening the window resets the filter to the All tab.
	/// </summary>
	private bool allitemsOpenedIntutorial;

	private Dictionary<string, Transform> categoriesRoots = new Dictionary<string, Transform>();
	/// <summary>
	/// Pool of cloned buttons reused across redraws; it only grows, and entries past the current
	/// count are hidden.
	/// </summary>
	public List<ReceiptButton> Buttons = new List<ReceiptButton>();
	private List<string> SpawnedExtraReciepts = new List<string>();

	/// <summary>
	/// A category tab is shown when at least one non-hidden research with that category is
	/// complete, meaning its progress has reached its cost. In the editor every tab is shown, and
	/// the All tab is never hidden here.
	/// </summary>
	void RedrawAllCategoriesAvialability()
	{
		bool CollectorsResearched = false;
		bool LogisticsResearched = false;
		bool ScienceResearched = false;
		bool TerraformingResearched = false;

		foreach (BuildingData I in Model.CurrentData.Researches)
		{
			if (I.CurResearchProgress >= I.ResearchCost)
			{
				if (!I.Hidden)
				{
					if ( I.Categories.Contains("PRODUCTION") ) { 	CollectorsResearched = true;	}
					if ( I.Categories.Contains("LOGISTICS") ) { 	LogisticsResearched = true;	}
					if ( I.Categories.Contains("SCIENCE") ) { 	ScienceResearched = true;	}	
					if ( I.Categories.Contains("TERRAFORMING") ) { 	TerraformingResearched = true;	}
				}
			}
		}

		OpenReceipsProductionTab.transform.gameObject.SetActive(Model.IsEditor || CollectorsResearched);
		OpenReceipsLogisticsTab.transform.gameObject.SetActive(Model.IsEditor || LogisticsResearched);
		OpenReceipsScienceTab.transform.gameObject.SetActive(Model.IsEditor || ScienceResearched);
		OpenReceipsTerraformingTab.transform.gameObject.SetActive(Model.IsEditor || TerraformingResearched);
	}
	
	/// <summary>
	/// Turns off every active-tab highlight so each tab handler can then switch on exactly its own.
	/// </summary>
	void HideAllTabs()
	{
		OpenProductionTabActive.transform.gameObject.SetActive(false);
		OpenLogisticTabActive.transform.gameObject.SetActive(false);
		OpenScienceTabActive.transform.gameObject.SetActive(false);
		OpenTerraformingTabActive.transform.gameObject.SetActive(false);
		AllItemsOpened.transform.gameObject.SetActive(false);
	}
	
	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, transform);
		CraftQueue.Init();
		exitBtn.onClick.AddListener(() =>
		{
			Sound.Play("WINDOW_CLOSE_SOUND");
			Disable();
		});
		
		// Newly researched items can change which recipes are listed, so the list is rebuilt;
		// Redraw ignores this while the window is closed.
		Model.OnResearchedItemsUpdated.AddListener((str) =>
		{
			Redraw();
		});
		
		// Starts with the All highlight showing, which matches an empty filter.
		HideAllTabs();
		AllItemsOpened.transform.gameObject.SetActive(true);
		
		// Each tab handler writes the filter into the saved game data before calling Redraw,
		// because Redraw reads the filter from there. The stored value also lets OnACEnabled
		// reopen the same tab.
		OpenReceipsLogisticsTab.onClick.AddListener(() =>
		{
			Sound.Play("WINDOW_OPEN_SOUND");
			Model.CurrentData.ReceiptsCategoryFilter = "LOGISTICS";
			
			HideAllTabs();
			Redraw();
			
			OpenLogisticTabActive.transform.gameObject.SetActive(true);
		});
		OpenReceipsProductionTab.onClick.AddListener(() =>
		{
			Sound.Play("WINDOW_OPEN_SOUND");
			Model.CurrentData.ReceiptsCategoryFilter = "PRODUCTION";
			
			HideAllTabs();
			Redraw();
			OpenProductionTabActive.transform.gameObject.SetActive(true);
		});
		OpenReceipsScienceTab.onClick.AddListener(() =>
		{
			Sound.Play("WINDOW_OPEN_SOUND");
			Model.CurrentData.ReceiptsCategoryFilter = "SCIENCE";
			
			HideAllTabs();
			Redraw();
			OpenScienceTabActive.transform.gameObject.SetActive(true);
		});
		OpenReceipsTerraformingTab.onClick.AddListener(() =>
		{
			Sound.Play("WINDOW_OPEN_SOUND");
			Model.CurrentData.ReceiptsCategoryFilter = "TERRAFORMING";
			
			HideAllTabs();
			Redraw();
			OpenTerraformingTabActive.transform.gameObject.SetActive(true);
			
		});
		OpenReceipsAllTab.onClick.AddListener(() =>
		{
			Sound.Play("WINDOW_OPEN_SOUND");
			// An empty filter turns off category filtering in Redraw.
			Model.CurrentData.ReceiptsCategoryFilter = "";
			
			HideAllTabs();
			Redraw();
			AllItemsOpened.transform.gameObject.SetActive(true);
		});
	}

	/// <summary>
	/// Clears any dragged item and the build brush before crafting. The pocket goes through an `as
	/// PlayerPocket` cast, which yields null for any other pocket type.
	/// </summary>
	void OnReceiptClick(ReceiptButton button)
	{
		Sound.Play("DEFAULT_SOUND");
		Controller.DragNDropController.Clear();
		Logic.SetBuildBrush("");
		Logic.CraftBuildingFromPlayerPocket(button.Receipt, _pocket as PlayerPocket, Vector3Int.left, button.ResultBuilding);
	}

	/// <summary>
	/// Subscribes to pocket changes. OnACDisabled removes this listener, and SetData runs only
	/// while _pocket is null, so each enable adds at most one listener.
	/// </summary>
	void SetData(BasePocket pocket)
	{
		_pocket = pocket;
		_pocket.OnPocketUpdated.AddListener(OnPockedUpdated);
		Redraw();
	}

	public void OnPockedUpdated()
	{
		Redraw();
	}

	protected override void OnACEnabled()
	{
		Model.WindowOpened = true;
		Model.OnWindowOpened.Invoke("CRAFTING");
		
		// On the first enable after a disable, the window attaches to the player pocket, which
		// also redraws; otherwise it just redraws.
		if (_pocket == null)
		{
			var pocket = Model.CurrentData.PlayerPocket;
			SetData(pocket);
		}
		else Redraw();
		
		if (!allitemsOpenedIntutorial && !Model.CurrentData.DoneObjectives.Contains("BUILD_CLOTH")) Model.CurrentData.ReceiptsCategoryFilter = "";
		
		// Replays the stored tab by invoking its click handler, which plays the sound, sets the
		// highlight and redraws with that filter; any unknown value falls back to All.
		switch (Model.CurrentData.ReceiptsCategoryFilter)
		{
			case "LOGISTICS":
				OpenReceipsLogisticsTab.onClick.Invoke();
				break;
			case "PRODUCTION":
				OpenReceipsProductionTab.onClick.Invoke();
				break;
			case "SCIENCE":
				OpenReceipsScienceTab.onClick.Invoke();
				break;
			case "TERRAFORMING":
				OpenReceipsTerraformingTab.onClick.Invoke();
				break;
			default:
				OpenReceipsAllTab.onClick.Invoke();
				break;
		}        

		allitemsOpenedIntutorial = true;
		gameObject.SetActive(true);
		CraftQueue.ForceRedraw();
		
		// possibleRecieptsCounter counts craftable recipes before the category filter is applied.
		// The window object is therefore deactivated only when nothing at all can be crafted, not
		// when the current tab is empty.
		if (possibleRecieptsCounter == 0) gameObject.SetActive(false);
		// The prototype stays hidden so only pool clones appear in the grid.
		_buttonPrototype.gameObject.SetActive(false);
	}

	protected override void OnACDisabled()
	{
		if (_pocket != null)
		{
			_pocket.OnPocketUpdated.RemoveListener(OnPockedUpdated);
			_pocket = null;
		}

		foreach (var receiptButton in Buttons)
		{
			receiptButton.Hovered = false;
		}
				
		// The shared flag stays true while the pocket window is still open.
		Model.WindowOpened = Controller.PocketWindow.acEnabled;
		gameObject.SetActive(false);
	}

	public void ForceRedraw()
	{
		Redraw();
	}

	void AddOneMoreButton()
	{
		// Clones the hidden prototype, wires its clicks to OnReceiptClick and initialises it. The
		// new button joins the end of the pool, which is the next index Redraw fills.
		var newButton = UnityUtils.CloneUIElement(_buttonPrototype.gameObject).GetComponent<ReceiptButton>();
		newButton.OnClick.AddListener(OnReceiptClick);
		newButton.Init();
		Buttons.Add(newButton);
		_buttonPrototype.gameObject.SetActive(false);
	}

	int lastRecieptsCounter = 0;
	int possibleRecieptsCounter = 0;

	protected override void Redraw()
	{
		// A closed window skips the rebuild; OnACEnabled redraws when the window opens.
		if (!acEnabled) return;

		RedrawAllCategoriesAvialability();
		
		// lastRecieptsCounter is the next pool slot to fill and ends as the number of visible
		// buttons. possibleRecieptsCounter counts craftable recipes regardless of the category
		// tab.
		lastRecieptsCounter = 0;
		possibleRecieptsCounter = 0;
		
		List<ReceiptButton> spawnedButtons = new List<ReceiptButton>();
		
		// Walks building ids in the global sorting order, so pool slots are filled in that order.
		foreach (string bo in Logic.GetBuildingsSortingOrder())
		{
			var buildingToDraw = Model.CurrentData.Researches.Find(i => i.Id == bo);
			
			// A research is listed only if it exists, is not hidden, and is not a one-time craft
			// already made. Its unlock objective must be done or absent, and in scenario games it
			// must be among the allowed researches.
			if (buildingToDraw != null)
				if (!buildingToDraw.Hidden)
					if (!buildingToDraw.OneCraft || !Model.CurrentData.OneCrafted.Contains(buildingToDraw.Id))
						if (String.IsNullOrEmpty(buildingToDraw.UnlockObjective) || Model.CurrentData.DoneObjectives.Contains(buildingToDraw.UnlockObjective))
							if (Model.CurrentData.GameType != "SCENARIO" || Model.CurrentData.AllowedResearchesInScenario.Contains(buildingToDraw.Id) )
							{
								var isCraftable = buildingToDraw.IsCraftable();
								// Tutorials and scenarios further restrict crafting to their list
								// of allowed crafts.
								if (Model.IsTutorial || Model.IsScenario) isCraftable = isCraftable && Model.CurrentData.AllowedCraftsInScenario.Contains(buildingToDraw.Id);
								if (isCraftable)
								{
									possibleRecieptsCounter++;
									if (String.IsNullOrEmpty(Model.CurrentData.ReceiptsCategoryFilter) || buildingToDraw.Categories.Contains(Model.CurrentData.ReceiptsCategoryFilter) ) 
									{
										// Stamps the recipe with its building id before it is
										// handed to the button.
										buildingToDraw.Receipt.Id = buildingToDraw.Id;
										while (lastRecieptsCounter >= Buttons.Count) AddOneMoreButton();
										// The third argument is true only when nothing is being
										// dragged and Logic.IsCraftable accepts the recipe against
										// the current pocket.
										Buttons[lastRecieptsCounter].SetData(buildingToDraw.Id, buildingToDraw.Receipt, Controller.DragNDropController.IsEmpty() && Logic.IsCraftable(buildingToDraw.Receipt, _pocket, true, buildingToDraw.Id));
										Buttons[lastRecieptsCounter].gameObject.SetActive(true); 
										// The object name carries the building id, which the
										// sorting pass below uses to look up each button's
										// categories.
										Buttons[lastRecieptsCounter].gameObject.name = buildingToDraw.Id;
										
										spawnedButtons.Add(Buttons[lastRecieptsCounter]);
										lastRecieptsCounter++;

										//Lets spawn extra button for extra unique recipe
										foreach (string extra in Model.CurrentData.UnlockedExtraManualRecepies)
										{
											// Each unlocked extra recipe whose ParentId matches
											// this building gets its own button right after the
											// parent's. It is named with the parent's id so that
											// sorting keeps the two together.
											var unikalReciept = ActiveComponent.StaticData.CraftReceipts.Find(r => r.Id == extra);
											if (!String.IsNullOrEmpty(unikalReciept.ParentId) && String.Equals(unikalReciept.ParentId, buildingToDraw.Id))
											{
												while (lastRecieptsCounter >= Buttons.Count) AddOneMoreButton();
												Buttons[lastRecieptsCounter].gameObject.name = buildingToDraw.Id;
												Buttons[lastRecieptsCounter].SetData(buildingToDraw.Id, unikalReciept, Controller.DragNDropController.IsEmpty() && Logic.IsCraftable(unikalReciept, _pocket, true, buildingToDraw.Id));
												Buttons[lastRecieptsCounter].gameObject.SetActive(true);
												
												spawnedButtons.Add(Buttons[lastRecieptsCounter]);
												lastRecieptsCounter++;
											}
										}
									}
								}
							}
		}

		// Hides pool slots left over from earlier, longer lists.
		for (int i = lastRecieptsCounter; i < Buttons.Count; i++) Buttons[i].gameObject.SetActive(false);
		
		
		// Reorders buttons by repeated SetAsLastSibling. For each subcategory in settings order,
		// its buttons are moved to the end, so later groups land after earlier ones and buttons in
		// no listed subcategory stay in front. Within a group the spawn order is kept.
		var secondariesOrder = ActiveComponent.StaticData.Settings.BuildingsSortSubcategories.Split(';');
		foreach (string secondaryCat in secondariesOrder)
		{
			if (secondaryCat != "CRAFT")
			{
				foreach (ReceiptButton button in spawnedButtons)
				{
					var btnObj = Logic.GetCraftableObject(button.gameObject.name);
					if (btnObj.SecondaryCategory == secondaryCat) button.transform.SetAsLastSibling();
				}
			}
			else
			{
				// The CRAFT subcategory is split further by craft sorting category in settings
				// order. Its buttons with no craft sorting category go last within it.
				var craftSortingOrder = ActiveComponent.StaticData.Settings.SortingOutputCraftCategories.Split(';');
				foreach (string craftCat in craftSortingOrder)
				{
					foreach (ReceiptButton button in spawnedButtons)
					{
						
						var btnObj = Logic.GetCraftableObject(button.gameObject.name);
						if (btnObj.SecondaryCategory == secondaryCat && btnObj.CraftSortingCategory == craftCat) button.transform.SetAsLastSibling();
					}
				}
				
				foreach (ReceiptButton button in spawnedButtons)
				{
					var btnObj = Logic.GetCraftableObject(button.gameObject.name);
					if (btnObj.SecondaryCategory == secondaryCat && String.IsNullOrEmpty(btnObj.CraftSortingCategory) ) button.transform.SetAsLastSibling();
				}
			}
		}
		
		
		// Rounds up to whole rows of four; for example, 9 buttons give 2 + 1 = 3 rows. The content
		// height then becomes 3 × (cell height + vertical spacing), so the scroll view fits every
		// row.
		var rows = lastRecieptsCounter / (4) + ((lastRecieptsCounter % 4) > 0 ? 1 : 0);
		allItemsContent.sizeDelta = new Vector2(allItemsContent.sizeDelta.x, rows * (allItemsGroup.cellSize.y + allItemsGroup.spacing.y));
	}
}
