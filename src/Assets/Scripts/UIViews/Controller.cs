/*
 * Sets up and runs the game scene's UI and moves the player between the menu and the game scene.
 * The SceneBind fields are filled by SceneBindContainer.BindObjects inside InitAfterSceneSwitch,
 * which then initializes the bound windows, hides most of them and subscribes redraw, sound and
 * window handlers to the Model's events. Dialogs come from two pools: an inactive pooled copy is
 * reused, and otherwise a template is cloned. Run starts the move into a map, and RunInternal
 * warms up slow first-use code, loads the save and starts either the intro comic or the ambient
 * music. SlowlyLoadToMainMenu fades out, waits on and retries saves, then either quits or loads
 * the menu scenes and calls Clear on the Model events that InitAfterSceneSwitch subscribed to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NumSharp;
using Newtonsoft.Json;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
using Unity.Utils;

public partial class Controller : ActiveComponent
{
	/// <summary>
	/// These SceneBind paths are resolved by the SceneBindContainer.BindObjects call at the start
	/// of InitAfterSceneSwitch, and most of the bound windows then get Init followed by Disable
	/// there.
	/// </summary>
	[SceneBind]
	public ViewSettings ViewSettings;

	[SceneBind("UI", true)]
	public GraphicRaycaster UIRaycaster;

	[SceneBind("UI/Research", true)]
	public ResearchViewController ResearchView;

	[SceneBind("UI/TradePortWindow", true)]
	public TradePortViewController TradePortView;

	[SceneBind("UI/ResearcherSuggestion", true)]
	public ResearcherSuggestionViewController ResearcherSuggestion;
	
	/// <summary>
	/// Template for the centre dialog pool: InitAfterSceneSwitch hides it, and GetDialog clones it
	/// when no pooled dialog is free.
	/// </summary>
	[SceneBind("Dialogs/Dialog", true)]
	DialogViewController dialog;

	[SceneBind("Dialogs/SideDialog", true)]
	DialogViewController sideDialog;

	/// <summary>
	/// Returns null while GameSceneActive is false. With sideDialog true the call goes to
	/// GetSideDialog. Otherwise the first pooled dialog whose own GameObject is inactive is
	/// returned as it is, still inactive and without Init or Enable called here. If every pooled
	/// dialog is active, a fresh clone is activated, added to the pool, and then given Init and
	/// Enable.
	/// </summary>
	public DialogViewController GetDialog(bool sideDialog = false)
	{
		if (!Controller.GameSceneActive)
			return null;

		if (sideDialog)
			return GetSideDialog();

		DialogViewController res = null;

		// A dialog counts as free by activeSelf, not activeInHierarchy, so a dialog that is
		// switched on but sits under a hidden parent is still treated as taken.
		foreach (var dialog in this.dialogs)
		{
			if (!dialog.gameObject.activeSelf)
				return dialog;
		}
		
		res = UnityUtils.CloneUIElement(this.dialog.gameObject).GetComponent<DialogViewController>();
		res.gameObject.SetActive(true);
		dialogs.Add(res);
		// Init runs once per clone, when it is created, because a reused dialog returns before
		// reaching this block.
		res.Init();
		res.Enable();
		return res;
	}
	
	public DialogViewController GetSideDialog()
	{
		if (!Controller.GameSceneActive)
			return null;

		// Pool entries whose objects were destroyed compare equal to null under Unity's overloaded
		// ==, so they are dropped before the search. i-- keeps the index on the element that
		// shifts into the freed slot. Example: with [A, null, B], removing index 1 gives [A, B], i
		// drops to 0, and the next pass checks index 1, which is now B.
		for (var i = 0; i < this.sideDialogs.Count; i++)
		{
			if (this.sideDialogs[i] == null)
			{
				this.sideDialogs.RemoveAt(i);
				i--;
			}
		}

		DialogViewController res = null;

		foreach (var dialog in this.sideDialogs)
		{
			if (!dialog.gameObject.activeSelf)
				return dialog;
		}
		
		res = UnityUtils.CloneUIElement(this.sideDialog.gameObject).GetComponent<DialogViewController>();
		res.gameObject.SetActive(true);
		sideDialogs.Add(res);
		res.Init();
		res.Enable();
		return res;
	}

	[SceneBind("UI/Pocket", true)]
	public PocketWindowController PocketWindow;

	[SceneBind("UI/Receipts", true)]
	public ReceiptsWindowController ReceiptsWindow;

	[SceneBind("UI/Craft", true)]
	public CraftWindowController CraftWindow;

	[SceneBind("UI/BlueprintLibrary", true)]
	public BlueprintLibraryViewController BlueprintLibrary;
	
	[SceneBind("UI/ResearchLab", true)]
	public ResearchLabWindow ResearchLabWindow;
	
	[SceneBind("UI/PricePrediction", true)]
	public PricePredictionWindow PricePredictionWindow;

	[SceneBind("UI/DataStorageWindow", true)]
	public DataStorageWindow DataStorageWindow;
	
	[SceneBind("UI/Shop", true)]
	public ShopWindowController ShopWindow;

	[SceneBind("UI/AdvertisementWindow", true)]
	public AdvertisementWindow AdvertisementWindow; 
	[SceneBind("UI/DockWindow", true)]
	public DockWindow DockWindow;

	[SceneBind("UI/CatDockWindow", true)]
	public CatDockWindow CatDockWindow;
	[SceneBind("UI/AirshipWindow", true)]
	public ZeppelinWindow ZeppelinWindow;

	[SceneBind("UI/RenameFactory", true)]
	public FactoryNameController RenameFactory;
	
	[SceneBind("UI/Information", true)]
	public WikiViewController WikiViewController;
	
	[SceneBind("UI/ReportWindow", true)]
	public ReportWindow Report;
	
	/// <summary>
	/// Bound from the same UI root as UIRaycaster and exposed read-only through
	/// DragNDropController.
	/// </summary>
	[SceneBind("UI", true)]
	DragNDropController _dragndropController;
    public DragNDropController DragNDropController
    {
	    get
	    {
		    return _dragndropController;
	    }
    }

    [SceneBind("Tools", true)]
	public ToolsViewController ToolsView;
	
	[SceneBind("CraftQueue", true)]
	public QueueViewController QueueView;
	
	[SceneBind("EventsView", true)]
	public EventsViewController EventsView;

	[SceneBind("ScenarioSettings", true)]
	public EditorScenarioViewController ScenarioSettings;
	
	[SceneBind("QuestsAndOrganics", true)]
	public QuestsViewController QuestsView;

	[SceneBind("UI/Comics", true)]
	public ComicsViewController ComicsView;

	[SceneBind("Objectives", true)]
	public ObjectivesViewController MapAndControls;

	[SceneBind("CharacterCreation", true)]
	public CharacterEditViewController CharacterCreation;

	[SceneBind("UI/CollectAll")]
	public CollectAllWindow CollectAll;
	
	[SceneBind("UI/BigPauseOverlay")]
	public RectTransform BigPauseOverlay;
	
	[SceneBind("HelpButton")]
	Button _helpButton;

	[SceneBind(true)]
	public MapController MapController;
	
	[SceneBind("PlayButton")]
	Button _playButton;
	
	[SceneBind("UI/Tooltip", true)]
	public TooltipViewController _tooltip;
	
	public TooltipViewController Tooltip
	{
		get
		{
			return _tooltip;
		}
	}
	
	[SceneBind("UI/Settings", true)]
	public InGameMenuViewController InGameMenu;
	
	[SceneBind("UI/TerritoryBuyout", true)]
	public TerritoryBuyoutViewController TerritoryBuyout;

	[SceneBind("UI/GameRating", true)]
	GameRatingView gameRatingView;

	[SceneBind("Loading")]
	Transform _loading;

	[SceneBind("Player")]
	public IsometricPlayerMovementController Player;

	[SceneBind("Player/Main Camera")] 
	public CameraController Camera;
	
	[SceneBind("UI/Progress")]
	Slider _playerProgress;

	[SceneBind("UI/HelpContextMessage")]
	public RectTransform HelpContextMessage;

	[SceneBind("UI/HelpContextMessage/HelpForceMountMessage")]
	public RectTransform HelpForceMountMessage;
	
	[SceneBind("UI/HelpContextMessage/Text")]
	public TMP_Text HelpContextMessageText;
	
	[SceneBind("UI/Progress/ProgressText")]
	TMP_Text ProgressText;

	[SceneBind("UI/Saving", true)]
	public RectTransform Saving;


	[SceneBind("UI/Saving/Big/Image/SmallText", true)]
	public TMP_Text AutoSavingText;


	[SceneBind("NightImg")]
	public Image nightImg;

	/// <summary>
	/// The SceneBind value is later overwritten in InitAfterSceneSwitch with the first Fade found
	/// in the scene.
	/// </summary>
	[SceneBind(true)]
	Fade _fade;

	[SceneBind("FadeImage/Goodbye")]
	RectTransform Goodbye;

	[SceneBind("FadeImage/LoadingText")]
	TMP_Text LoadingHeaderText;

	[SceneBind("FadeImage/HintText")]
	TMP_Text HintText;	

	/// <summary>
	/// Filled in InitAfterSceneSwitch from the Fade's Progress child. RunInternal and
	/// SlowlyLoadToMainMenu write loading status lines to it.
	/// </summary>
	public TMP_Text LoadingProgress;


	public TMP_Text LoadingText;

	/// <summary>
	/// Calls DisableBody only on Info objects that are switched on themselves (activeSelf) but
	/// hidden by an inactive ancestor (activeInHierarchy false). Visible Info objects and ones
	/// switched off directly are left alone.
	/// </summary>
	public void TryDisableInfos()
	{
		foreach (var info in infos)
		{
			if (!info.gameObject.activeInHierarchy && info.gameObject.activeSelf)
			{
				info.DisableBody();
			}
		}
	}

	bool _isFadeInProgres = false;
	public bool IsFadeInProgress
	{
		get { return _isFadeInProgres; }
	}
	
	/// <summary>
	/// Passed to PlayFadeIn when fading out to the main menu or on closing the game.
	/// </summary>
	const float FADE_LENGTH = 1f;

	public GameObject CurrentMessage;

	/// <summary>
	/// Shows the help banner with the localized text for key. The force-mount hint shows only while
	/// MapController has a blueprint scheme selected. With addAnotherLayerHelp, the localized
	/// ANOTHER_LAYER text is appended in parentheses, giving "message (layer note)".
	/// </summary>
	public void ShowContextHelp(string key, bool addAnotherLayerHelp = false)
	{
		Controller.HelpContextMessage.gameObject.SetActive(true);
		HelpForceMountMessage.gameObject.SetActive(Controller.MapController.CurBlueprintScheme != null);
		Controller.HelpContextMessageText.text = Localization.TextResources.GetString(key);
		if (addAnotherLayerHelp)
			Controller.HelpContextMessageText.text += " (" + Localization.TextResources.GetString("ANOTHER_LAYER") + ")";
	}
	
	/// <summary>
	/// Explains why a building can't be placed. In the editor or for terraforming it falls back to
	/// ShowContextHelp with WRONG_BIOM. Otherwise the building's biome help key is used, or
	/// ANY_GROUND when it is empty. Its localized text replaces #VALUE0 in the
	/// BUILDING_SHOLD_BE_PLACED_IN_BIOM template, which goes on a second line coloured by
	/// GOOD_HELP. With addAnotherLayerHelp that biome line is dropped and only WRONG_BIOM with the
	/// ANOTHER_LAYER note is shown.
	/// </summary>
	public void ShowContextBiomHelpForBuilding(BuildingData data, bool addAnotherLayerHelp = false)
	{
		if (Model.IsEditor || data.IsTerraforming())
		{
			ShowContextHelp("WRONG_BIOM", addAnotherLayerHelp);
			return;
		}

		var help = data.BiomBuildHelp;
		
		if (string.IsNullOrEmpty(help))
			help = "ANY_GROUND";
		
		Controller.HelpContextMessage.gameObject.SetActive(true);
		HelpForceMountMessage.gameObject.SetActive(Controller.MapController.CurBlueprintScheme != null);
		var snip = Localization.TextResources.GetString(help);
		
		if (addAnotherLayerHelp)
			Controller.HelpContextMessageText.text = Localization.TextResources.GetString("WRONG_BIOM") + " (" + Localization.TextResources.GetString("ANOTHER_LAYER") + ")";
		else
			Controller.HelpContextMessageText.text = Localization.TextResources.GetString("WRONG_BIOM") + "\n" + Logic.ColorTransform("GOOD_HELP", Localization.TextResources.GetString("BUILDING_SHOLD_BE_PLACED_IN_BIOM").Replace("#VALUE0", snip));
	}
	
	/// <summary>
	/// Runs once the game scene is loaded, since both the binding and the lookups search the active
	/// scene. The order matters: fields are bound first, then Info components are collected, then
	/// windows are initialized and mostly hidden. Model listeners are added and the first Redraw
	/// happens only after that, so no handler meets a window that hasn't been initialized.
	/// </summary>
	protected void InitAfterSceneSwitch()
	{
		SceneBindContainer.BindObjects(this);

		Model.InputFieldSelected = 0;
		
		var rootObjs = new List<GameObject>();
		SceneManager.GetActiveScene().GetRootGameObjects(rootObjs);

		for (var i = 0; i < rootObjs.Count; i++)
		{
			// Passing true also returns components on inactive objects, so Info components under
			// hidden windows are collected and TryDisableInfos can reach them.
			var list = rootObjs[i].GetComponentsInChildren<Info>(true);

			for (var j = 0; j < list.Length; j++)
			{
				infos.Add(list[j]);
			}
		}

		Debug.Log("uicontroller init");
		// Takes the first Fade the scene holds. If the scene has none, indexing the empty array
		// throws IndexOutOfRangeException and the rest of the setup does not run.
		_fade = FindObjectsOfType<Fade>()[0];
		_fade.Init();

		LoadingProgress = _fade.transform.Find("Progress").GetComponent<TMP_Text>();
		LoadingText = _fade.transform.Find("LoadingText").GetComponent<TMP_Text>();

		Player.Init();
		Player.Disable();

		CharacterCreation.Init();
		CharacterCreation.Disable();

		HelpContextMessage.gameObject.SetActive(false);

		CollectAll.Init();
		CollectAll.Disable();

		// Init runs before InitAfterLoad on the map controller.
		MapController.Init();
		MapController.InitAfterLoad();
		
		dialog.gameObject.SetActive(false);
		sideDialog.gameObject.SetActive(false);

		gameRatingView.Init();
		gameRatingView.Disable();
		
		
		InGameMenu.Init();
		InGameMenu.Disable();

		TerritoryBuyout.Init();
		TerritoryBuyout.Disable();
		
		ResearchView.Init();
		ResearchView.Disable();

		TradePortView.Init();
		TradePortView.Disable();
		
		ResearcherSuggestion.Init();
		ResearcherSuggestion.Disable();
		
		RenameFactory.Init();
		RenameFactory.Disable();

		ShopWindow.Init();
		ShopWindow.Disable();

		AdvertisementWindow.Init();
		AdvertisementWindow.Disable();
		
		DockWindow.Init();
		DockWindow.Disable();
		
		CatDockWindow.Init();
		CatDockWindow.Disable();

		ZeppelinWindow.Init();
		ZeppelinWindow.Disable();
		
		WikiViewController.Init();
		WikiViewController.Disable();

		Report.Init();
		Report.Disable();
		
		ResearchLabWindow.Init();
		ResearchLabWindow.Disable();
		
		PricePredictionWindow.Init();
		PricePredictionWindow.Disable();

		DataStorageWindow.Init();
		DataStorageWindow.Disable();
		
		CraftWindow.Init();
		CraftWindow.Disable();

		BlueprintLibrary.Init();
		BlueprintLibrary.Disable();

		ReceiptsWindow.Init();
		ReceiptsWindow.Disable();

		PocketWindow.Init();
		PocketWindow.Disable();

		_tooltip.Init();
		_tooltip.Disable();

		// These views are initialized but, unlike the windows above, not disabled here, so they
		// keep whatever active state the scene gives them.
		ToolsView.Init();

		QueueView.Init();

		EventsView.Init();

		ScenarioSettings.Init();

		QuestsView.Init();
		
		MapAndControls.Init();

		_dragndropController.Init();
		
		ComicsView.Init();
		ComicsView.Disable();
		
		Saving.gameObject.SetActive(false);

		
		// Resource changes, pause switches and simulation ticks all lead to a full Redraw.
		Model.OnResourcesChanged.AddListener(() =>
		{
			Redraw();
		});
		
		Model.OnPauseSwitched.AddListener(() =>
		{
			Redraw();
		});

		Model.OnSimulationTick.AddListener(Redraw);

		Model.OnComicsDone.AddListener(OnComicsDone);
		Model.OnObjectiveDone.AddListener(OnObjectiveDone);

		Model.OnBuilt.AddListener(OnBuildingBuilt);
		Model.OnFirstTimeCrafted.AddListener(OnItemCrafted);
		Model.OnResearchedItemsUpdated.AddListener(OnItemResearched);
		Model.OnWindowOpened.AddListener(OnWindowOpened);

		BigPauseOverlay.gameObject.SetActive(false);
		
		Model.OnBuildingSelected.AddListener(OnBuildingSelected);
		Model.OnBuildingWindowClosed.AddListener(CloseWindows);
		Model.OnMessage.AddListener(OpenMessage);

		// UI sounds are added as extra listeners on events that already have handlers above, so
		// one event both runs its handler and plays its sound.
		Model.OnComicsDone.AddListener((_) =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		});

		Model.OnWindowOpened.AddListener((_) =>
		{
			Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
		});

		Model.OnBuildingWindowClosed.AddListener(() =>
		{
			Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
		});
		nightImg.gameObject.SetActive(false);
		
		Model.OnDayNightChanged.AddListener(SetNightVisual);

		// One Redraw now shows the current state before any Model event has fired.
		Redraw();
		
		// The Loading object is optional: when the scene has one it is destroyed after setup.
		if (_loading != null)
		{
			Destroy(_loading.gameObject);
		}

		// Detaching the camera from the Player makes it a root object, so it no longer inherits
		// the Player's transform.
		Camera.transform.SetParent(null);
	}

	/// <summary>
	/// Unity calls this on quit. When a game is loaded, its data is saved under its session id. If
	/// Save throws, it is tried once more, and a second failure is swallowed so quitting goes on.
	/// CloseSaveThread is called whenever Model is set, with or without current data.
	/// </summary>
	void OnApplicationQuit()
	{
		if (Model == null)
			return;

		if (Model.CurrentData != null)
		{
			try {
				ClientDataController.Save(Model.CurrentData, MapAndControls, Model.CurrentData.SessionId.ToString(), false, true, "", false);
			}
			catch {
				try
				{
					ClientDataController.Save(Model.CurrentData, MapAndControls, Model.CurrentData.SessionId.ToString(), false, true, "", false);
				}
				catch {
				}
			}
		}

		ClientDataController.CloseSaveThread();
	}

	public void OpenTerritory(int id)
	{
		// Other windows are closed first so the buyout window opens alone.
		CloseWindows();
		TerritoryBuyout.Enable();
		TerritoryBuyout.SetTerritory(id);
	}

	/// <summary>
	/// Removes only the first event whose exact runtime type is RateGameEvent (a subclass would not
	/// match the GetType comparison), invokes OnEventsUpdated once and stops. A null Model,
	/// CurrentData or Events, or an empty list, makes the call a no-op.
	/// </summary>
	public void DeleteRateEvent()
	{
		if (Model == null)
			return;
		if (Model.CurrentData == null)
			return;
		if (Model.CurrentData.Events == null)
			return;
		if (Model.CurrentData.Events.Count == 0)
			return;
		for (int i = 0; i < Model.CurrentData.Events.Count; i++)
		{
			if (Model.CurrentData.Events[i].GetType() == typeof(RateGameEvent))
			{
				Model.CurrentData.Events.RemoveAt(i);
				Model.OnEventsUpdated.Invoke();
				break;
			}
		}
	}

	/// <summary>
	/// Marks a window as open, then waits for the end of the frame before preparing and showing the
	/// report.
	/// </summary>
	IEnumerator PrepareForReportIE()
	{
		Model.WindowOpened = true;
		yield return new WaitForEndOfFrame();
		Report.PrepareForReport();
		Report.Enable();
		Report.gameObject.SetActive(true);
	}

	public void OpenReport()

	{
		StartCoroutine(PrepareForReportIE());
	}
	
	/// <summary>
	/// Shows a message window only in a CAMPAIGN game outside the editor and the tutorial, and only
	/// if the key is not already in ShowedMessages. The window from Logic.GetWindow is kept in
	/// CurrentMessage.
	/// </summary>
	void OpenMessage(string message)
	{
		if (Model.CurrentData.ShowedMessages.Contains(message))
			return;
		if (Model.IsEditor)
			return;
		if (Model.IsTutorial)
			return;
		if (Model.CurrentData.GameType != "CAMPAIGN")
			return;
		CloseWindows();

		Model.WindowOpened = true;
		Model.IsMessageBoxOpened = true;
		CurrentMessage = Logic.GetWindow(message);
	}

	public void SetNightVisual(bool value)
	{
		nightImg.gameObject.SetActive(value);
	}
	
	public bool IsFaded()
	{
		// Returns false until a Fade has been assigned.
		return _fade != null && _fade.IsFaded();
	}

	public void Run(string saveName = "NEW_SAVE", string mapKey = "", string gameType = "CAMPAIGN", int x = 0, int y = 0)
	{
		// Stored as true only when the Twitch chat client reports a connection and both the chat
		// and pub/sub flags are set.
		Model.GlobalData.LastSessionLaunchedWithTwitch = TwitchChatConnect.Client.TwitchChatClient.instance.IsConnected() && Model.ChatConnected && Model.PubSubConnected;
		StartCoroutine(TransitionToMap(saveName, mapKey, gameType, x, y));
	}

	/// <summary>
	/// Runs each NumSharp operation once (dot, multiply, divide, subtract, transpose, add, scalar
	/// multiply, mean) on 100x100 arrays of zeros, so their first-call setup happens during
	/// loading. The results are never read, so the NaN values from dividing zeros by zeros have no
	/// effect.
	/// </summary>
	void IniNumsharp()
	{
		NDArray a = new double[100, 100];
		NDArray b = new double[100, 100];

		var d = np.dot(a, b);
		a = new NDArray(new double[100, 100]);
		b = new NDArray(new double[100, 100]);

		var e = np.multiply(a, b);
		a = new NDArray(new double[100, 100]);
		b = new NDArray(new double[100, 100]);

		var g = np.divide(a, b);
		a = new NDArray(new double[100, 100]);
		b = new NDArray(new double[100, 100]);

		var h = np.subtract(a, b);
		a = new NDArray(new double[100, 100]);

		var f = np.transpose(a);

		a = new NDArray(new double[100, 100]);
		b = new NDArray(new double[100, 100]);
		var c = np.add(a, b);

		var res = 0.5f * new NDArray(new double[100, 100]);

		a = new NDArray(new double[100, 100]);

		var q = np.mean(a);
	}

	/// <summary>
	/// Cycles loadingDotNum through 1, 2, 3. Example: 3 becomes 4, and 4 % 4 is 0, which is raised
	/// to 1, so the value never stays at 0. Nothing is redrawn in this method.
	/// </summary>
	public void IncAndRedrawLoadingDots()
	{
		loadingDotNum++;
		loadingDotNum = loadingDotNum % 4;

		if (loadingDotNum == 0)
			loadingDotNum = 1;
	}
	
	/// <summary>
	/// RunInternal calls this after a frame yield, so the ALLOCATING_MEMORY_FOR_ML status text is
	/// on screen while the warm-up runs.
	/// </summary>
	void MustHaveInitialization()
	{
		// Некоторые вещи в языке, которые используются в процессе игры, очень медленно инициализируются при первом вызове. Нужно сделать это при запуске - иначе лаги будут в процессе игры. 
		IniNumsharp();
		
		// Иногда генерируется курсор или вообще строение с непредсказуемым спрайтом - нужно избегать этого, подгрузив их заранее 
		foreach (var rs in StaticData.ResourcesSources)
		{
			if (rs.RandomizableSprite)
				Logic.GetBuildingSprite(rs.Id);
		}

		// Грузим все вариации всех биомов
		foreach (var biom in StaticData.Bioms)
		{
			// For each biome this makes 15 GetGroundSprite calls: indices 0, 1 and 2 for each of
			// the values 1, 2, 4, 8 and 16.
			foreach (var num in new int[] {1, 2, 4, 8, 16})
			{
				for (var i = 0; i < 3; i++)
				{
					Logic.GetGroundSprite(biom.Id, i, num);
				}
			}
		}
	}

	/// <summary>
	/// Map loading pipeline. It drops the previous session's data, warms up slow code, then waits
	/// for the LoadSave coroutine to finish before setting GameLoaded and invoking TextsUpdated, so
	/// texts refresh against the loaded data. A campaign whose intro isn't done opens the START
	/// comic with COMICS music. Any other game type, or a campaign past its intro, calls
	/// OnComicsDone(true) directly and starts AMBIENT_1.
	/// </summary>
	IEnumerator RunInternal(string saveName, string mapKey, string gameType = "CAMPAIGN", int x = 0, int y = 0)
	{
		DropSessionData();
		Logic.TryRerollLoadingHint();
		LoadingProgress.text = Localization.TextResources.GetString("ALLOCATING_MEMORY_FOR_ML"); 
		yield return new WaitForEndOfFrame();
		MustHaveInitialization();

		var bef = Time.realtimeSinceStartup;
		
		Model.SaveUpdated = false;
		Logic.TryRerollLoadingHint();

		yield return StartCoroutine(LoadSave(saveName, mapKey, gameType, x, y));
		
		Logic.TryRerollLoadingHint();
		Model.GameLoaded = true;
		Localization.TextResources.TextsUpdated.Invoke();

		MapAndControls.UpdateCorners();
		MapAndControls.SetPlayerPoint();
		MapAndControls.UpdateZeppelinsAndPlayerPoints();
		
		if (Model.CurrentData.IntroDone || Model.CurrentData.GameType != "CAMPAIGN")
		{
			OnComicsDone(true);
			Sound.ActiveMusic("AMBIENT_1");
		}
		else
		{
			Sound.ActiveMusic("COMICS");
			OpenComics("START");
		}

		Camera.TryUpdateMapVisualSize();

		yield return null;
	}

	public void OpenComics(string id)
	{
		Controller.Tooltip.Disable();
		ComicsView.Enable();
		ComicsView.SetData(StaticData.Comics.Find(i => i.Id == id));
	}

	/// <summary>
	/// Kept in a field, so each load replaces the previous handle.
	/// </summary>
	AsyncOperation AO;
	/// <summary>
	/// Loads with activation held back until progress reaches 0.9, which is as far as Unity reports
	/// progress while activation is disallowed. It then allows activation and waits for isDone,
	/// checking once per frame. If LoadSceneAsync returns null, the coroutine ends at once.
	/// UnloadUnusedAssets is started first but not awaited.
	/// </summary>
	IEnumerator AsyncLoadScene(string scene)
	{
		Resources.UnloadUnusedAssets();
		AO = SceneManager.LoadSceneAsync(scene);
		if (AO == null)
			yield break;
		AO.allowSceneActivation = false;
		yield return new WaitForEndOfFrame();
		while (AO.progress < 0.9f)
		{
			yield return new WaitForEndOfFrame();
		}

		AO.allowSceneActivation = true;
		while (!AO.isDone)
		{
			yield return new WaitForEndOfFrame();
		}
	}

	IEnumerator SlowlyLoadToGameScene()
	{
		// The MENU_TO_GAME scene is fully loaded and activated before GAME starts loading.
		yield return StartCoroutine(AsyncLoadScene("MENU_TO_GAME"));

		yield return StartCoroutine(AsyncLoadScene("GAME"));
	}

	/// <summary>
	/// GetDialog and GetSideDialog return null while this is false. SlowlyLoadToMainMenu clears it
	/// before anything else.
	/// </summary>
	public bool GameSceneActive;
	private bool esc;
	
	/// <summary>
	/// Empties the dialog pool and the collected Info list and calls Clear on each listed Model
	/// event, so handlers tied to the old scene's objects are not called after the switch. The next
	/// InitAfterSceneSwitch subscribes its own handlers again.
	/// </summary>
	private void ClearScene()
	{
		dialogs.Clear();
		infos.Clear();
		
		Model.OnEventsUpdated.Clear();
		Model.GameRated.Clear();
		Model.OnFactoryStatsChanged.Clear();
		Model.OnResourcesChanged.Clear();
		Model.OnResearchedItemsUpdated.Clear();
		Model.OnCraftedBuildingsUpdated.Clear();
		Model.OnCraftQueueUpdated.Clear();
		Model.OnEventsUpdated.Clear();
		Model.OnBuilt.Clear();
		Model.OnDestroyed.Clear();
		Model.OnFirstTimeCrafted.Clear();
		Model.OnFreeItemCollected.Clear();
		Model.OnBuildBrushUpdated.Clear();
		Model.OnPauseSwitched.Clear();
		Model.SummonPaid.Clear();
		Model.OnMessage.Clear();
		Model.OnObjectiveDone.Clear();
		Model.OnGameScreenReady.Clear();
		Model.OnSaveReady.Clear();
		Model.OnComicsDone.Clear();
		Model.OnBuildingSelected.Clear();
		Model.OnBuildingWindowClosed.Clear();
		Model.OnBuildingRequested.Clear();
		Model.OnWindowOpened.Clear();
		Model.OnDayNightChanged.Clear();
		Model.OnSimulationTick.Clear();
		Model.PointToReseaechAdded.Clear();
		Model.OnLRModelTrained.Clear();
		Model.OnDepthChanged.Clear();
		Model.OnScreenResoutionChanged.Clear();
	}
	
	/// <summary>
	/// Exit sequence. It marks the scene inactive and paused, fades in, waits for a running async
	/// save, writes pending minimaps, and, if exitSaveRequired is true, saves up to three times
	/// with one real-time second between failed attempts. The third result is not checked. After
	/// saving settles it either quits the application or loads GAME_TO_MENU and then MAIN_MENU,
	/// calls ClearScene and stops this component's coroutines.
	/// </summary>
	public IEnumerator SlowlyLoadToMainMenu(bool exitSaveRequired = true, bool closeGame = false)
	{
		GameSceneActive = false;
        Model.DestroyingScene = true;
        Model.Paused = true; 
        LoadingHeaderText.text = closeGame ? Localization.TextResources.GetString("CLOSING_GAME") : Localization.TextResources.GetString("LOADING_TEXT");

        DestroyImmediate(Logic.PrePopulateRoot);
        Logic.TryRerollLoadingHint();
        if (closeGame)
        	HintText.text = Localization.TextResources.GetString("GOODBYE_TEXT");

        // The status line tells the player whether an async save or pending minimaps are still
        // being handled. Otherwise it shows the global data saving message.
        if (!ClientDataController.Saving && ClientDataController.WaitingMinimaps.Count == 0)
	        LoadingProgress.text = Logic.ColorTransform("LOADING_PROGRESS_COLOR", Localization.TextResources.GetString("SAVING_GLOBAL_DATA"));
        else
	        LoadingProgress.text = Logic.ColorTransform("LOADING_PROGRESS_COLOR", Localization.TextResources.GetString("WAITING_ASYNC_AUTOSAVE"));
        

        yield return StartCoroutine(PlayFadeIn(FADE_LENGTH));

        yield return new WaitForEndOfFrame();
        
        Model.FastAutoSaveAsync = true;
        // Polls once per frame until ClientDataController.Saving reports false.
        while (ClientDataController.Saving)
        {
	        yield return new WaitForEndOfFrame();
        }
        
        Logic.TryRerollLoadingHint();

        // When closing, the goodbye text is written again after each hint reroll.
        if (closeGame)
	        HintText.text = Localization.TextResources.GetString("GOODBYE_TEXT");

        ClientDataController.SaveWaitingMinimaps();
        
        yield return new WaitForEndOfFrame();

        if (exitSaveRequired)
        {
	        LoadingProgress.text = Logic.ColorTransform("LOADING_PROGRESS_COLOR", Localization.TextResources.GetString("SAVE_GAME"));

	        yield return new WaitForEndOfFrame();
	        if (!ClientDataController.Save(Model.CurrentData, Controller.MapAndControls, Model.CurrentData.SessionId.ToString(), false, true, "", false))
	        {
		        Debug.LogError("Fail save 1");
		        yield return new WaitForSecondsRealtime(1f);
		        if (!ClientDataController.Save(Model.CurrentData, Controller.MapAndControls, Model.CurrentData.SessionId.ToString(), false, true, "", false))
		        {
			        Debug.LogError("Fail save 2");
			        yield return new WaitForSecondsRealtime(1f);
			        ClientDataController.Save(Model.CurrentData, Controller.MapAndControls, Model.CurrentData.SessionId.ToString(), false, true, "", false);
		        }
	        }
        }

        var bef = Time.realtimeSinceStartup;
        while (ClientDataController.Saving)
        {
	        yield return new WaitForEndOfFrame();
        }

        if (closeGame)
        {
	        Application.Quit();
        }
        else
        {
	        Logic.TryRerollLoadingHint();

	        LoadingProgress.text = Logic.ColorTransform("LOADING_PROGRESS_COLOR", Localization.TextResources.GetString("LOADING_MAIN_MENU"));
	        yield return StartCoroutine(AsyncLoadScene("GAME_TO_MENU"));
	        // DestroyingScene is cleared between the two loads: after GAME_TO_MENU is active and
	        // before MAIN_MENU loads.
	        Model.DestroyingScene = false;
	        yield return StartCoroutine(AsyncLoadScene("MAIN_MENU"));
	        ClearScene();

	        // Stops every coroutine on this component, including this one and any still running
	        // from the game scene.
	        StopAllCoroutines();
        }
	}

    public bool UIRayCastedThisTick = false;
    public bool HideUI = false;

    Building SelectedBuilding;
    public bool ForceUpdateDataInBuildings = false;
	public bool prevVersionDifferent = false;
	bool NewCampaignCreated = false;
}
