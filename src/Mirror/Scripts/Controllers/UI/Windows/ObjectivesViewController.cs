/*
 * Drives the in-game HUD: the minimap with its biome, building and territory layers, the mode and
 * window buttons around it, the territory purchase preview shown on hover, and the current
 * campaign objective. Once a save is ready, OnGameScreenReady sizes the chunk grid, restores
 * cached chunk textures or paints them from map data, and creates one UI cell per chunk and depth.
 * After that, building and biome edits paint straight into chunk textures and queue the chunk as
 * dirty, and Update uploads a few queued chunks each frame. GetFullMap and FullMapRecalc composite
 * borders, buildings and biomes into one cached texture per depth, and edits drop that cache.
 * Objective changes pass through OnObjectiveDone into a coroutine that runs one at a time, shows
 * start and end messages, and then calls Redraw to refresh the controls.
 */
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Image = UnityEngine.UI.Image;

/// <summary>
/// Every field marked SceneBind is filled from the child path in its attribute when OnInit calls
/// SceneBindContainer.BindObjects; until then those fields are unassigned and any handler touching
/// them would fail.
/// </summary>
public class ObjectivesViewController : ActiveComponent
{
	/// <summary>
	/// researchProgress and opacityProgress sit on the same object: Redraw sets the fill amount of
	/// the image and switches the pulsing component on only when the current research is complete.
	/// </summary>
	[SceneBind("MiniMapContainer/Buttons/Right/OpenMonumentButtonBack/Progress")] Image researchProgress;
	[SceneBind("MiniMapContainer/Buttons/Right/OpenMonumentButtonBack/Progress")] OpacitySin opacityProgress;
	[SceneBind("MiniMapContainer/Buttons/Right/OpenMonumentButtonBack/New")] private RectTransform New;
	[SceneBind("MiniMapContainer/Buttons/Right/OpenMonumentButtonBack/New/Quantity")] private TMP_Text Quantity;

	[SceneBind("ObjectiveBack/Objective")] TMP_Text _objective;
	[SceneBind("ObjectiveBack/ObjectiveIcon")] Image objectiveIcon;
	[SceneBind("ObjectiveBack/ObjectiveIcon/ObjectiveCou")] TMP_Text ObjectiveCou;
	[SceneBind("ObjectiveBack/ObjectiveIcon")] TooltipHelper objectiveTooltip;
	[SceneBind("ObjectiveBack/FullObjectiveIcon")] Image FullObjectiveIcon;
	[SceneBind("InfoButton")] Button _infoButton;
	[SceneBind("ObjectiveBack")] RectTransform objBack;
	[SceneBind("ObjectiveBack/Objective")] Button _objectiveButton;
	[SceneBind("MiniMapContainer/Report/Report")] public Button Report;
	[SceneBind("MiniMapContainer/CollectAll/CollectAll")] public Button CollectAll;
	[SceneBind("MiniMapContainer/RemoveAllMarks/RemoveAllMarks")] public Button RemoveAllMarks;
	[SceneBind("MiniMapContainer/Twitch")] public RectTransform Twitch;
	[SceneBind("MiniMapContainer/Buttons/Left/OpenWiki/OpenWiki")] public Button OpenWiki;
	[SceneBind("MiniMapContainer/Buttons/Left/OpenCharacter/OpenCharacter")] public Button OpenCharacter;
	[SceneBind("MiniMapContainer/Buttons/Mid/AirshipShowHide/AirshipShowHide")] public Button AirshipShowHide;
	[SceneBind("MiniMapContainer/Buttons/Mid/AirshipShowHide/AirshipShowHide/Enabled")] public Image AirshipEnabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/AirshipShowHide/AirshipShowHide/Disabled")] public Image AirshipDisabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/AirshipShowHide/AirshipShowHide/FullHidden")] public Image AirshipFullHidden;
	[SceneBind("MiniMapContainer/Buttons/Right/OpenInventoryButtonBack/OpenInventoryButton")] public Button OpenInventoryButton;
	[SceneBind("MiniMapContainer/Buttons/Right/ChangeLayer/ChangeLayerButton")] public Button ChangeLayerButton;
	[SceneBind("MiniMapContainer/Buttons/Right/ChangeLayer/ChangeLayerButton/Enabled")] public RectTransform ChangeLayerButtonEnabled;
	[SceneBind("MiniMapContainer/Buttons/Right/ChangeLayer/ChangeLayerButton/Disabled")] public RectTransform ChangeLayerButtonDisabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/ChangeMapStyle/ChangeMapStyle")] public Button ChangeMapStyle;
	[SceneBind("MiniMapContainer/Buttons/Mid/ChangeMapStyle/ChangeMapStyle/Enabled")] public Image ChangeMapStyleEnabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/ChangeMapStyle/ChangeMapStyle/Disabled")] public Image ChangeMapStyleDisabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/ChangeGrid/ChangeGrid")] public Button ChangeGrid;
	[SceneBind("MiniMapContainer/Buttons/Mid/ChangeGrid/ChangeGrid/Enabled")] public Image ChangeGridEnabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/ChangeGrid/ChangeGrid/Disabled")] public Image ChangeGridDisabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/TransportersMode/TransportersMode")] public Button ChangeTransportersMode;
	[SceneBind("MiniMapContainer/Buttons/Mid/TransportersMode/TransportersMode/Enabled")] public Image TransportersModeEnabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/TransportersMode/TransportersMode/Disabled")] public Image TransportersModeDisabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/BlueprintMode/BlueprintMode")] public Button ChangeBlueprintMode;
	[SceneBind("MiniMapContainer/Buttons/Mid/BlueprintMode/BlueprintMode/Enabled")] public Image BlueprintModeEnabled;
	[SceneBind("MiniMapContainer/Buttons/Mid/BlueprintMode/BlueprintMode/Disabled")] public Image BlueprintModeDisabled;
	[SceneBind("MiniMapContainer/Buttons/Right/OpenMonumentButtonBack/OpenMonumentButton")] public Button OpenMonumentButton;
	[SceneBind("MiniMapContainer/Buttons/Right/OpenMonumentButtonBack/PauseImg")] public Image PauseImg;
	[SceneBind("MiniMapContainer/MiniMapBtn")] public PointerHelper MiniMapBack;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack")] public RectTransform BuyTerritoryBack;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack/BuyCost")] public RectTransform BuyCost;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack/BuildingContainer")] public RectTransform BuildingContainer;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack/BuildingContainer/HoverBuilding")] public TMP_Text HoverBuilding;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack/BuildingContainer/BuildingImg")] public Image BuildingImg;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack/BuyCost/Money/Cou")] public TMP_Text MoneyCou;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack/BuyCost/Name")] public TMP_Text TerritoryName;
	[SceneBind("MiniMapContainer/MiniMapBack/BuyBack/BuyCost/ItemPrototype")] public RectTransform ItemPrototype;
	[SceneBind("MiniMapContainer/MiniMapBack")] public RectTransform MiniMapBackImg;

	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBioms")] public GridLayoutGroup MiniMapBiomsSurface;
	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBioms/Cell")] public Image MiniMapBiomsCellSurface;
	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBuildings")] public GridLayoutGroup MiniMapBuildingsSurface;
	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBuildings/Cell")] public Image MiniMapBuildingsCellSurface;

	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBiomsUnderground")] public GridLayoutGroup MiniMapBiomsUnderground;
	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBiomsUnderground/Cell")] public Image MiniMapBiomsCellUnderground;
	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBuildingsUnderground")] public GridLayoutGroup MiniMapBuildingsUnderground;
	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapBuildingsUnderground/Cell")] public Image MiniMapBuildingsCellUnderground;

	[SceneBind("MiniMapContainer/MiniMapBack/MiniMapTerritories")] public Image MiniMapTerritories;
	[SceneBind("MiniMapContainer/MiniMapBack/PlayerPoint")] public Image PlayerPoint;
	[SceneBind("MiniMapContainer/MiniMapBack")] public Image MapObject;
	[SceneBind("MiniMapContainer/MiniMapBack/FavoriteMarkPrototype")] public RectTransform FavoriteMarkPrototype;
	[SceneBind("MiniMapContainer/MiniMapBack/ZeppelinMarkerPrototype")] public Image ZeppelinMarkerPrototype;
	[SceneBind("MiniMapContainer")] public RectTransform MiniMapContainer;
	[SceneBind("MiniMapContainer/Image")] public RectTransform MiniMapContainerImageBack;

	/// <summary>
	/// Per-territory lists indexed by territory template id. Each starts with a null placeholder
	/// for slot 0, and obtained territories get a null entry, so callers check for null before
	/// touching an entry.
	/// </summary>
	List<GameObject> FavoriteMarks = new List<GameObject>();
	List<Image> TerritoryHovers = new List<Image>();
	List<GameObject> TerritoryLockers = new List<GameObject>();
	/// <summary>
	/// Textures behind TerritoryHovers and TerritoryLockers, kept so SaveTerritorySpritesAsTemp can
	/// write them to the temp cache under the same id.
	/// </summary>
	List<Texture2D> TerritoryHoversTextures = new List<Texture2D>();
	List<Texture2D> TerritoryLockersTextures = new List<Texture2D>();

	/// <summary>
	/// Defaults only: OnGameScreenReady recomputes all three. mapScale is texture pixels per map
	/// tile, tilesPerTexture is map tiles along one chunk side, and pixelsPerTexture is their
	/// product, the side length of one chunk texture.
	/// </summary>
	int mapScale = 4;
	int pixelsPerTexture = 16 * 4;
	int tilesPerTexture = 64;

	[SceneBind("Paused")] public RectTransform Pause;
	[SceneBind("Paused/PausedTextSmall")] public TMP_Text PausedTextSmall;
	[SceneBind("BlueprintEnabled")] public RectTransform BlueprintEnabled;
	[SceneBind("BlueprintEnabled/BlueprintTextSmall")] public TMP_Text BlueprintTextSmall;

	[SceneBind("MoneyAverage")] public RectTransform MoneyAverage;

	[SceneBind("TutorialBtn")] public Button TutorialBtn;
	[SceneBind("TutorialSmallBtn")] public Button TutorialSmallBtn;
	[SceneBind("TutorialBtn/TutorialBack/TutorialDescr")] public TMP_Text TutorialDescr;
	/// <summary>
	/// Chooses between the full tutorial panel and its small button; Update applies it every frame
	/// while in tutorial mode.
	/// </summary>
	bool showFullTutorial = true;

	[SceneBind("MoneyAverage/Progress/Fill Area/Money")] public TMP_Text Money;
	[SceneBind("MoneyAverage/Progress")] public Slider Progress;
	[SceneBind("MoneyAverage/MoneyAverageWinText")] public TMP_Text MoneyAverageWinText;
	[SceneBind("MoneyAverage/MoneyAverageText")] public TMP_Text MoneyAverageText;

	/// <summary>
	/// Set while DrawObjectivesTransitionAndRecheck runs, so a second call waits instead of showing
	/// its messages on top of the first.
	/// </summary>
	bool _isInProgress;
	/// <summary>
	/// The objective whose start message was last shown; Redraw hides the info button once this
	/// matches the current objective.
	/// </summary>
	ObjectiveData _readObjective;

	/// <summary>
	/// The three lookup tables are indexed by SizeId: container size multipliers and the scales of
	/// the player marker and airship markers. SizeId 2, for example, gives a container five times
	/// defaultSize, a player marker at 1.0 and airship markers at 0.15.
	/// </summary>
	int[] sizes = new int[] { 1, 3, 5 };
	float[] markerSizes = new float[] { 0.4f, 0.7f, 1.0f };
	float[] zeppelinMarkerSizes = new float[] { 0.05f, 0.1f, 0.15f };

	/// <summary>
	/// Chunks whose pixels changed but are not uploaded yet, stored as (first array index, second
	/// array index, depth), the same order BuildingTextureFromPixel uses. Update drains at most
	/// five per frame from each list; ForceTexturesUpdate and the full-map builders drain them
	/// completely.
	/// </summary>
	List<Vector3Int> dirtyBuildingTiles = new List<Vector3Int>();
	List<Vector3Int> dirtyBiomTiles = new List<Vector3Int>();

	/// <summary>
	/// Cloned resource rows for the purchase preview; the pool only grows, and rows past the
	/// hovered territory's resource count are hidden.
	/// </summary>
	List<GameObject> resourcesBuy = new List<GameObject>();

	TextureFormat territotyTextureFormat = TextureFormat.RGBA4444;
	TextureFormat biomTextureFormat = TextureFormat.RGBA4444;
	TextureFormat buildingsTextureFormat = TextureFormat.RGBA4444;

	/// <summary>
	/// The hover image for the territory open in the buyout window; Update pulses its alpha from
	/// the time stored in hoverOpenedRedraw.
	/// </summary>
	public Image HoverOpenedInBuyout;
	float hoverOpenedRedraw;

	/// <summary>
	/// Hover and locker textures use one pixel per map tile.
	/// </summary>
	int hoverMapScale = 1;
	/// <summary>
	/// Container width read when the save becomes ready; every size step multiplies this base and
	/// does not build on the current size.
	/// </summary>
	float defaultSize;
	public int SizeId = 0;

	/// <summary>
	/// One marker image per airship; AddZeppelinToMap and RemoveZeppelinFromMap keep this in step
	/// with the model.
	/// </summary>
	Dictionary<Zeppelin, Image> ZeppelinsOnMap = new Dictionary<Zeppelin, Image>();

	// ============================ spawn textures ============================ //

	public List<Texture2D[,]> BiomsTextures;
	/// <summary>
	/// The lists below hold two entries, index 0 for the surface and index 1 for the underground
	/// layer; each grid holds one element per chunk.
	/// </summary>
	public List<bool[,]> BiomTextureChanged;
	List<Image[,]> biomsSprites;
	/// <summary>
	/// Chunk grid dimensions, used as the row and column counts when the full map is composited.
	/// </summary>
	Vector2Int BuildingTexSize;
	public List<Texture2D[,]> BuildingsTextures;
	public List<bool[,]> BuildingsTextureChanged;
	List<Image[,]> buildingsSprites;

	// ============================ territories ============================ //
	public Texture2D TerritoriesTexture;

	/// <summary>
	/// Raw byte size of TerritoriesTexture, used to accept a cached territory file only when its
	/// length matches; -1 until the texture exists.
	/// </summary>
	int TerritoriesByteDataLength = -1;
	/// <summary>
	/// Per-tile border flags from the last territory redraw; after the first redraw only tiles
	/// flagged here are recomputed.
	/// </summary>
	bool[,] borderBetweenterriotiresTiles;

	/// <summary>
	/// Composited full map per depth, two slots. Building and biome edits set the whole list to
	/// null, so the next request rebuilds it.
	/// </summary>
	public List<Texture2D> lastFullMap;
	int currentMapCheck;
	bool EDUTaskCompleted;
	float timeCompleted;
	/// <summary>
	/// True while at least one unobtained territory is marked as favourite; Redraw uses it to show
	/// the RemoveAllMarks button.
	/// </summary>
	bool hasMarkedTerritory;

	#region Mimimap territories

	/// <summary>
	/// Turns a minimap click into a map tile, then either opens that territory or cycles the
	/// minimap size. The pointer is measured from the bottom-left world corner of the buildings
	/// surface and divided by the larger surface side, so 0..1 spans the map; both axes then scale
	/// by MapWidth. Example: surface 200 units wide, pointer 50 units right of the corner, MapWidth
	/// 256 gives x = 0.25 * 256 = 64.
	/// </summary>
	void MiniMapClicked(PointerEventData pointerEventData)
	{
		Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);

		Vector3 mousePosition = Vector3.zero;
		RectTransformUtility.ScreenPointToWorldPointInRectangle(transform.root.transform as RectTransform, Input.mousePosition, null, out mousePosition);

		Vector3[] corners = MiniMapBuildingsSurface.GetComponent<RectTransform>().GetWorldCorners();
		Vector2 SurfaceSize = new Vector2(corners[2].x - corners[1].x, corners[1].y - corners[0].y);
		mousePosition -= corners[0];
		mousePosition /= System.Math.Max(SurfaceSize.x, SurfaceSize.y);

		float sX = mousePosition.x * Model.CurrentData.MapWidth;
		float sY = mousePosition.y * Model.CurrentData.MapWidth;
		Vector2Int coord = new Vector2Int(Mathf.RoundToInt(sX), Mathf.RoundToInt(sY));

		if (!Logic.IsOnMap(coord.x, coord.y))
			return;

		// A right click, or a left click on a tile with territory id 0, cycles the minimap size
		// instead of opening anything.
		if (pointerEventData.button == PointerEventData.InputButton.Right || Model.CurrentData.Territories[coord.x, coord.y] == 0)
		{
			ChangeMapSize();
			return;
		}

		OpenTerritory(Model.CurrentData.Territories[coord.x, coord.y]);
	}

	public void OpenTerritory(int id)
	{
		Controller.OpenTerritory(id);
	}

	/// <summary>
	/// Restores the resting hover and locker state after the pointer leaves the minimap: obtained
	/// territories show neither, and others show the coloured hover when marked as favourite or
	/// open in the buyout window, otherwise the dark locker.
	/// </summary>
	public void RedrawTerritoriesHover()
	{
		// id follows the template index and goes up on every branch, including null templates, so
		// it stays aligned with TerritoryHovers and TerritoryLockers.
		int id = 0;
		HoverOpenedInBuyout = null;
		if (Model == null)
			return;
		if (Model.CurrentData == null)
			return;
		foreach (TerritoryBuyTemplate temp in Model.CurrentData.TerriotoryTemplates)
		{
			if (temp == null)
			{
				id++;
				continue;
			}
			if (temp.Obtained)
			{
				if (TerritoryHovers[id] != null)
					TerritoryHovers[id].gameObject.SetActive(false);

				if (TerritoryLockers[id] != null)
					TerritoryLockers[id].gameObject.SetActive(false);

				id++;
				continue;
			}

			if (TerritoryHovers[id] != null)
			{
				// The territory open in the buyout window is recorded with the current time so
				// Update can pulse its alpha; any other hover is set back to full opacity, which
				// clears a pulse left from earlier.
				TerritoryHovers[id].gameObject.SetActive(temp.MarkedAsFavorite || id == Controller.TerritoryBuyout.CurTerritoryBuyoutId);

				if (id == Controller.TerritoryBuyout.CurTerritoryBuyoutId)
				{
					HoverOpenedInBuyout = TerritoryHovers[id];
					hoverOpenedRedraw = Time.time;
					Color hC = HoverOpenedInBuyout.color;
					hC.a = 1.0f;
					HoverOpenedInBuyout.color = hC;
				}
				else
				{
					Color hC = TerritoryHovers[id].color;
					hC.a = 1.0f;
					TerritoryHovers[id].color = hC;
				}
			}

			if (TerritoryLockers[id] != null)
				TerritoryLockers[id].gameObject.SetActive(!temp.MarkedAsFavorite && !(id == Controller.TerritoryBuyout.CurTerritoryBuyoutId));

			id++;
		}
	}

	#endregion

	#region Init section
	/// <summary>
	/// Wires every button, pointer and model event to its handler. Model changes that can satisfy
	/// an objective (resources, research, free items, building, destroying, first crafts) all lead
	/// to CheckObjectives.
	/// </summary>
	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, transform);
		_objectiveButton.onClick.AddListener(OnObjectiveClicked);
		_infoButton.onClick.AddListener(OnObjectiveClicked);
		MiniMapBack.PointerClick.AddListener(MiniMapClicked);
		MiniMapBack.PointerExit.AddListener(a => RedrawTerritoriesHover());
		Model.OnObjectiveDone.AddListener(OnObjectiveDone);
		Model.OnResourcesChanged.AddListener(CheckObjectives);
		Model.OnResearchedItemsUpdated.AddListener(a => CheckObjectives());
		Model.OnFreeItemCollected.AddListener(r => CheckObjectives());
		Model.OnBuilt.AddListener(r => CheckObjectives());
		Model.OnDestroyed.AddListener(r => CheckObjectives());
		Model.OnFirstTimeCrafted.AddListener(r => CheckObjectives());

		// defaultSize is read here, before any resize, so the size multipliers have a fixed base;
		// the heavy minimap setup then runs as a coroutine over several frames.
		Model.OnSaveReady.AddListener(() =>
		{
			defaultSize = MiniMapContainer.sizeDelta.x;
			StartCoroutine(OnGameScreenReady());
		});

		OpenInventoryButton.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Controller.SwitchInventory();
		});
		OpenMonumentButton.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Controller.OpenResearch();
		});
		ChangeLayerButton.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			// Steps the displayed map layer, then updates the brush depth and the layer button so
			// both follow the new depth.
			Logic.AddDepth(1);
			Controller.MapController.UpdateBrushDepth();
			UpdateMapLayerEnabled();
		});
		ChangeMapStyle.onClick.AddListener(() =>
		{
			Model.ShowHybrid = !Model.ShowHybrid;
			UpdateMapStyleEnabled();
			Logic.AddDepth(0);
		});
		ChangeGrid.onClick.AddListener(() =>
		{
			// The grid toggle only works after the BUILD_COTTON objective is done; the map
			// controller is marked dirty and its brush refreshed so the grid shows up straight
			// away.
			if (Model.CurrentData.DoneObjectives.Contains("BUILD_COTTON"))
			{
				Sound.Play("GRID_SOUND", SoundGroup.UI);
				Model.CurrentData.GridEnabled = !Model.CurrentData.GridEnabled;
				ChangeGridEnabled.gameObject.SetActive(Model.CurrentData.GridEnabled);
				ChangeGridDisabled.gameObject.SetActive(!Model.CurrentData.GridEnabled);
				Controller.MapController.Dirty = true;
				Controller.MapController.BrushUpdate();
			}
		});
		ChangeTransportersMode.onClick.AddListener(() =>
		{
			// Transporter draw mode can only be toggled after the BUILD_TRANSPORTER objective is
			// done.
			if (Model.CurrentData.DoneObjectives.Contains("BUILD_TRANSPORTER"))
			{
				Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				Model.DrawTransporterMode = !Model.DrawTransporterMode;
				UpdateTransportersDrawEnabled();
			}
		});
		ChangeBlueprintMode.onClick.AddListener(() =>
		{
			if (Model.CurrentData.TutorialDone)
			{
				Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				Controller.SwitchBlueprintLibrary();
			}
		});
		OpenWiki.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Controller.OpenHelp();
		});
		OpenCharacter.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Controller.OpenCharacter();
		});
		Model.OnSimulationTick.AddListener(Redraw);
		Report.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Controller.OpenReport();
		});

		// Hides the prototypes and tutorial buttons that later code clones or shows on demand.
		ZeppelinMarkerPrototype.gameObject.SetActive(false);
		TutorialSmallBtn.gameObject.SetActive(false);
		TutorialBtn.gameObject.SetActive(false);

		// After a comic closes, replays the current objective's start message; StartCoroutine
		// needs an active object, hence the activeSelf check.
		Model.OnComicsDone.AddListener(a =>
		{
			if (Model.CurrentData == null)
				return;
			if (gameObject.activeSelf)
			{
				StartCoroutine(DrawObjectivesTransitionAndRecheck(null, Model.CurrentData.CurrentObjective));
			}
		});

		MoneyAverage.gameObject.SetActive(false);

		TutorialBtn.onClick.AddListener(() =>
		{
			showFullTutorial = false;
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			TutorialBtn.gameObject.SetActive(false);
			TutorialSmallBtn.gameObject.SetActive(true);
		});

		TutorialSmallBtn.onClick.AddListener(() =>
		{
			showFullTutorial = true;
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			TutorialBtn.gameObject.SetActive(true);
			TutorialSmallBtn.gameObject.SetActive(false);
		});

		AirshipShowHide.onClick.AddListener(ChangeAirshipState);
		CollectAll.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Controller.CloseWindows();
			Controller.CollectAll.Enable();
		});

		// Clears the favourite flag on every non-null template and resets the visuals. The locker
		// is only touched inside the hover null check, which relies on hovers and lockers being
		// null for the same ids. The favourite markers are rebuilt afterwards, which hides them
		// all.
		RemoveAllMarks.onClick.AddListener(() =>
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			int id = 0;
			foreach (TerritoryBuyTemplate temp in Model.CurrentData.TerriotoryTemplates)
			{
				if (temp == null)
				{
					id++;
					continue;
				}

				temp.MarkedAsFavorite = false;
				if (TerritoryHovers[id] != null)
				{
					TerritoryHovers[id].gameObject.SetActive(false);
					TerritoryLockers[id].gameObject.SetActive(true);
				}

				id++;
			}
			hasMarkedTerritory = false;
			RemoveAllMarks.gameObject.SetActive(false);
			RemakeFavoritesTerritories();
		});
	}

	/// <summary>
	/// Cycles the airship display state 0, 1, 2, back to 0 by taking (state + 1) modulo 3; the
	/// three airship icons show which state is active.
	/// </summary>
	public void ChangeAirshipState()
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		Model.CurrentData.ShowZeppelinsState = (Model.CurrentData.ShowZeppelinsState + 1) % 3;
		UpdateZeppelinEnabled();
	}

	/// <summary>
	/// Recomputes grid cell sizes for the current container size, then moves the player, airship
	/// and favourite markers. Cell size is the surface size, divided by the canvas scale factor to
	/// convert world units to layout units, over the larger chunk grid dimension. Example: 600
	/// units wide at scale 1.0 with a 16 by 16 chunk grid gives 37.5-unit cells.
	/// </summary>
	private void SetMapSize()
	{
		Rect buildingsCorners = MiniMapBuildingsSurface.GetComponent<RectTransform>().GetWorldRect();
		Vector2 SurfaceSize = new Vector2(buildingsCorners.width, buildingsCorners.height);
		SurfaceSize /= transform.root.GetComponent<Canvas>().scaleFactor;

		MiniMapBuildingsSurface.cellSize = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));
		MiniMapBuildingsCellSurface.GetComponent<RectTransform>().sizeDelta = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));
		MiniMapBiomsSurface.cellSize = SurfaceSize / Mathf.Max(BiomsTextures[0].GetLength(0), BiomsTextures[0].GetLength(1));
		MiniMapBiomsCellSurface.GetComponent<RectTransform>().sizeDelta = SurfaceSize / Mathf.Max(BiomsTextures[0].GetLength(0), BiomsTextures[0].GetLength(1));

		MiniMapBuildingsUnderground.cellSize = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));
		MiniMapBuildingsCellUnderground.GetComponent<RectTransform>().sizeDelta = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));
		MiniMapBiomsUnderground.cellSize = SurfaceSize / Mathf.Max(BiomsTextures[0].GetLength(0), BiomsTextures[0].GetLength(1));
		MiniMapBiomsCellUnderground.GetComponent<RectTransform>().sizeDelta = SurfaceSize / Mathf.Max(BiomsTextures[0].GetLength(0), BiomsTextures[0].GetLength(1));

		SetPlayerPoint();

		foreach(Zeppelin z in Model.CurrentData.Zeppelins)
		{
			SetZeppelinPoint(z);
		}

		RemakeFavoritesTerritories();
	}

	/// <summary>
	/// Goes back to the smallest minimap. Container size is updated before SetMapSize and
	/// UpdateCorners because both read the container's new world corners.
	/// </summary>
	public void SetDefaultMapSize()
	{
		SizeId = 0;
		MiniMapContainer.sizeDelta = new Vector2(defaultSize * sizes[SizeId], defaultSize * sizes[SizeId]);
		SetMapSize();
		UpdateCorners();
		PlayerPoint.transform.localScale = Vector3.one * markerSizes[SizeId];
		foreach (var pair in ZeppelinsOnMap)
			pair.Value.transform.localScale = Vector3.one * zeppelinMarkerSizes[SizeId];
	}

	/// <summary>
	/// Sets an absolute size step, wrapped modulo the table length, so 4 becomes 1.
	/// </summary>
	public void SetMapSize(int size)
	{
		SizeId = size;
		SizeId %= sizes.Length;
		MiniMapContainer.sizeDelta = new Vector2(defaultSize * sizes[SizeId], defaultSize * sizes[SizeId]);
		SetMapSize();
		UpdateCorners();
		PlayerPoint.transform.localScale = Vector3.one * markerSizes[SizeId];
		foreach (var pair in ZeppelinsOnMap)
			pair.Value.transform.localScale = Vector3.one * zeppelinMarkerSizes[SizeId];
	}

	/// <summary>
	/// Steps the size relative to the current one: from SizeId 2 with add 1, (2 + 1) % 3 = 0
	/// returns to the smallest size. A negative add leaves a negative index, so callers pass
	/// positive steps.
	/// </summary>
	private void ChangeMapSize(int add = 1)
	{
		SizeId += add;
		SizeId %= sizes.Length;
		MiniMapContainer.sizeDelta = new Vector2(defaultSize * sizes[SizeId], defaultSize * sizes[SizeId]);
		SetMapSize();
		UpdateCorners();
		PlayerPoint.transform.localScale = Vector3.one * markerSizes[SizeId];
		foreach (var pair in ZeppelinsOnMap)
			pair.Value.transform.localScale = Vector3.one * zeppelinMarkerSizes[SizeId];
	}

	/// <summary>
	/// The forced flag shows the objective's messages even when it has AutoMessage off.
	/// </summary>
	private void OnObjectiveClicked()
	{
		StartCoroutine(DrawObjectivesTransitionAndRecheck(null, Model.CurrentData.CurrentObjective, true));
	}

	/// <summary>
	/// Builds the full-map texture for one depth in a single call and caches it in lastFullMap. All
	/// dirty chunks are uploaded first so their sprites are current. Layers are stacked by
	/// priority: territory border pixels first, then building pixels, then biome pixels, each
	/// written only where nothing opaque is set yet. step samples every step-th pixel, so step 2
	/// halves each side.
	/// </summary>
	public Texture2D GetFullMap(int step = 1, int depth = 0)
	{
		if (lastFullMap == null)
			lastFullMap = new List<Texture2D>(new Texture2D[2]);
		if (lastFullMap[depth] != null)
			return lastFullMap[depth];
		if (dirtyBuildingTiles.Count > 0)
			for (int i = 0; i < dirtyBuildingTiles.Count; i++)
			{
				// Each loop takes element 0, removes it and rewinds i, so the loop drains the
				// whole list in order.
				Vector3Int coord = dirtyBuildingTiles[0];
				BuildingsTextureChanged[coord.z][coord.x, coord.y] = true;
				BuildingsTextures[coord.z][coord.x, coord.y].Apply();
				Sprite newBuildingSprite = Sprite.Create(BuildingsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
				buildingsSprites[coord.z][coord.x, coord.y].sprite = newBuildingSprite;
				dirtyBuildingTiles.RemoveAt(0);
				i--;
			}
		if (dirtyBiomTiles.Count > 0)
			for (int i = 0; i < dirtyBiomTiles.Count; i++)
			{
				Vector3Int coord = dirtyBiomTiles[0];
				BiomTextureChanged[coord.z][coord.x, coord.y] = true;
				BiomsTextures[coord.z][coord.x, coord.y].Apply();
				Sprite newBiomSprite = Sprite.Create(BiomsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
				biomsSprites[coord.z][coord.x, coord.y].sprite = newBiomSprite;
				dirtyBiomTiles.RemoveAt(0);
				i--;
			}

		// Output size is chunk count times chunk pixels over step; for example 16 chunks of 64
		// pixels at step 1 gives 1024 pixels per side.
		lastFullMap[depth] = new Texture2D(pixelsPerTexture * BuildingTexSize.x / step, pixelsPerTexture * BuildingTexSize.y / step, biomTextureFormat, false, false);
		lastFullMap[depth].anisoLevel = 0;
		lastFullMap[depth].filterMode = FilterMode.Point;
		lastFullMap[depth].wrapMode = TextureWrapMode.Clamp;
		Color par = Color.white;
		par.a = 0.0f;
		// Starts fully transparent so the alpha checks below can tell which pixels are still free.
		Color[] times = new Color[pixelsPerTexture * BuildingTexSize.x / step * pixelsPerTexture * BuildingTexSize.y / step];
		for (int i = 0; i < times.Length; i++)
			times[i] = par;

		int id = 0;
		for (int i = 0; i < Model.CurrentData.MapWidth * mapScale; i += step)
			for (int j = 0; j < Model.CurrentData.MapHeight * mapScale; j += step)
			{
				Color got = TerritoriesTexture.GetPixel(j, i);
				if (got.a > 0.01)
					times[id] = got;
				++id;
			}

		for (int x = 0; x < BuildingTexSize.x; ++x)
			for (int y = 0; y < BuildingTexSize.y; ++y)
			{
				Texture2D texture = BuildingsTextures[depth][y, x];
				for (int i = 0; i < texture.width; i += step)
					for (int j = 0; j < texture.height; j += step)
					{
						// Row-major index of the output pixel: global row (y chunk * chunk pixels
						// + j) / step times the row width, plus the global column. Example with
						// step 1, 64-pixel chunks, 16 chunks across: x 1, y 2, i 3, j 4 gives 132
						// * 1024 + 67 = 135235.
						id = (y * pixelsPerTexture + j) / step * (int)BuildingTexSize.x * pixelsPerTexture / step + (x * pixelsPerTexture + i) / step;
						if (times[id].a <= 0.01f)
						{
							Color got = texture.GetPixel(i, j);
							if (got.a > 0.01)
							{
								Color gotTimed = got;
								// Pixels whose tile lies in a territory (id not 0) are darkened to
								// 75% brightness; black has alpha 1, so an opaque pixel stays
								// opaque. For example (0.8, 0.4, 0.2) becomes (0.6, 0.3, 0.15).
								if (Model.CurrentData.Territories[(x * pixelsPerTexture + i) / mapScale, (y * pixelsPerTexture + j) / mapScale] != 0)
									gotTimed = gotTimed * 0.75f + Color.black * 0.25f;
								times[id] = gotTimed;
							}
						}
					}
			}

		for (int x = 0; x < BuildingTexSize.x; ++x)
			for (int y = 0; y < BuildingTexSize.y; ++y)
			{
				Texture2D texture = BiomsTextures[depth][y, x];
				for (int i = 0; i < texture.width; i += step)
					for (int j = 0; j < texture.height; j += step)
					{
						id = (y * pixelsPerTexture + j) / step * (int)BuildingTexSize.x * pixelsPerTexture / step + (x * pixelsPerTexture + i) / step;
						// Unlike buildings, biome pixels are written whatever their alpha, so
						// every pixel still free after this pass takes its biome colour.
						if (times[id].a <= 0.01f)
						{
							Color got = texture.GetPixel(i, j);
							if (Model.CurrentData.Territories[(x * pixelsPerTexture + i) / mapScale, (y * pixelsPerTexture + j) / mapScale] != 0)
								got = got * 0.75f + Color.black * 0.25f;
							times[id] = got;
						}
					}
			}

		lastFullMap[depth].SetPixels(0, 0, lastFullMap[depth].width, lastFullMap[depth].height, times);
		lastFullMap[depth].Apply();
		return lastFullMap[depth];
	}



	/// <summary>
	/// Coroutine version of the full-map build that spreads the work over frames. It writes with
	/// SetPixel straight into a new texture and tracks filled pixels in usedTiles in place of an
	/// alpha check. The result is stored in lastFullMap only at the end, so an early exit leaves
	/// the cache untouched. On finishing it also resets Model.FastAutoSaveAsync.
	/// </summary>
	public System.Collections.IEnumerator FullMapRecalc(int step = 1, int depth = 0)
	{
		if (lastFullMap == null)
			lastFullMap = new List<Texture2D>(new Texture2D[2]);
		if (lastFullMap[depth] != null)
			yield break;

		if (dirtyBuildingTiles.Count > 0)
		{
			for (int i = 0; i < dirtyBuildingTiles.Count; i++)
			{
				Vector3Int coord = dirtyBuildingTiles[0];
				BuildingsTextureChanged[coord.z][coord.x, coord.y] = true;
				BuildingsTextures[coord.z][coord.x, coord.y].Apply();
				Sprite newBuildingSprite = Sprite.Create(BuildingsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
				buildingsSprites[coord.z][coord.x, coord.y].sprite = newBuildingSprite;
				dirtyBuildingTiles.RemoveAt(0);
				i--;
			}
			// Uploading dirty building chunks is followed by a single frame wait; the biome loop
			// below waits after every chunk.
			yield return new WaitForEndOfFrame();
		}

		if (dirtyBiomTiles.Count > 0)
		{
			for (int i = 0; i < dirtyBiomTiles.Count; i++)
			{
				Vector3Int coord = dirtyBiomTiles[0];
				BiomTextureChanged[coord.z][coord.x, coord.y] = true;
				BiomsTextures[coord.z][coord.x, coord.y].Apply();
				Sprite newBiomSprite = Sprite.Create(BiomsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
				biomsSprites[coord.z][coord.x, coord.y].sprite = newBiomSprite;
				dirtyBiomTiles.RemoveAt(0);
				i--;
				yield return new WaitForEndOfFrame();
			}
		}



		Texture2D map = new Texture2D(pixelsPerTexture * BuildingTexSize.x / step, pixelsPerTexture * BuildingTexSize.y / step, biomTextureFormat, false, false);
		map.anisoLevel = 0;
		map.filterMode = FilterMode.Point;
		map.wrapMode = TextureWrapMode.Clamp;
		yield return new WaitForEndOfFrame();
		bool[] usedTiles = new bool[pixelsPerTexture * BuildingTexSize.x / step * pixelsPerTexture * BuildingTexSize.y / step];
		// Yields about every thousandth of the pixel count. Example: a 1024 by 1024 map has
		// 1048576 pixels, so waitUpdate is 1048 and the coroutine yields after every 1049 counted
		// pixels. While FastAutoSaveAsync is set these waits are skipped and the passes run
		// without pausing.
		int waitUpdate = (int)usedTiles.Length / 1000;
		int curWaitStep = 0;

		int id = 0;
		for (int i = 0; i < Model.CurrentData.MapWidth * mapScale; i += step)
		{
			for (int j = 0; j < Model.CurrentData.MapHeight * mapScale; j += step)
			{
				// Same row-major layout as in GetFullMap, used only to mark the pixel as taken by
				// a territory border.
				id = j / step * (int)BuildingTexSize.x * pixelsPerTexture / step + i / step;
				Color got = TerritoriesTexture.GetPixel(i, j);
				if (got.a > 0.01)
				{
					usedTiles[id] = true;
					map.SetPixel(i / step, j / step, got);
					curWaitStep++;
					if (curWaitStep > waitUpdate && !Model.FastAutoSaveAsync)
					{
						curWaitStep = 0;
						yield return new WaitForEndOfFrame();
					}
				}
				id++;
			}
		}

		yield return new WaitForEndOfFrame();
		map.Apply();
		yield return new WaitForEndOfFrame();
		curWaitStep = 0;

		for (int x = 0; x < BuildingTexSize.x; ++x)
		{
			for (int y = 0; y < BuildingTexSize.y; ++y)
			{
				Texture2D texture = BuildingsTextures[depth][y, x];
				for (int i = 0; i < texture.width; i += step)
					for (int j = 0; j < texture.height; j += step)
					{
						id = (y * pixelsPerTexture + j) / step * (int)BuildingTexSize.x * pixelsPerTexture / step + (x * pixelsPerTexture + i) / step;
						// Only pixels not taken by a border or an earlier layer are considered;
						// the yield counter counts every such pixel, written or not.
						if (!usedTiles[id])
						{
							Color got = texture.GetPixel(i, j);
							if (got.a > 0.01)
							{
								Color gotTimed = got;
								if (Model.CurrentData.Territories[(x * pixelsPerTexture + i) / mapScale, (y * pixelsPerTexture + j) / mapScale] != 0)
									gotTimed = gotTimed * 0.75f + Color.black * 0.25f;
								map.SetPixel((x * pixelsPerTexture + i) / step, (y * pixelsPerTexture + j) / step, gotTimed);
								usedTiles[id] = true;
							}

							curWaitStep++;
							if (curWaitStep > waitUpdate && !Model.FastAutoSaveAsync)
							{
								curWaitStep = 0;
								yield return new WaitForEndOfFrame();
							}
						}
					}
			}
		}
		yield return new WaitForEndOfFrame();
		map.Apply();
		yield return new WaitForEndOfFrame();
		curWaitStep = 0;

		for (int x = 0; x < BuildingTexSize.x; ++x)
		{
			for (int y = 0; y < BuildingTexSize.y; ++y)
			{
				Texture2D texture = BiomsTextures[depth][y, x];
				for (int i = 0; i < texture.width; i += step)
					for (int j = 0; j < texture.height; j += step)
					{
						id = (y * pixelsPerTexture + j) / step * (int)BuildingTexSize.x * pixelsPerTexture / step + (x * pixelsPerTexture + i) / step;
						if (!usedTiles[id])
						{
							Color got = texture.GetPixel(i, j);
							// Here transparent biome pixels are skipped, so they stay unset,
							// unlike GetFullMap, which copies them.
							if (got.a > 0.01)
							{
								Color gotTimed = got;
								if (Model.CurrentData.Territories[(x * pixelsPerTexture + i) / mapScale, (y * pixelsPerTexture + j) / mapScale] != 0)
									gotTimed = gotTimed * 0.75f + Color.black * 0.25f;
								map.SetPixel((x * pixelsPerTexture + i) / step, (y * pixelsPerTexture + j) / step, gotTimed);
								usedTiles[id] = true;
							}

							curWaitStep++;
							if (curWaitStep > waitUpdate && !Model.FastAutoSaveAsync)
							{
								curWaitStep = 0;
								yield return new WaitForEndOfFrame();
							}
						}
					}
			}
		}
		yield return new WaitForEndOfFrame();
		map.Apply();
		yield return new WaitForEndOfFrame();

		// Checked again because edits during the waits can set the list to null.
		if (lastFullMap == null)
			lastFullMap = new List<Texture2D>(new Texture2D[2]);
		lastFullMap[depth] = map;

		Model.FastAutoSaveAsync = false;

		yield return null;
	}

	/// <summary>
	/// Finds the chunk texture holding a map tile: the first array index comes from y and the
	/// second from x, both divided by the tiles per chunk. Example with 16 tiles per chunk: tile
	/// (37, 5) is in [0, 2].
	/// </summary>
	private Texture2D BuildingTextureFromPixel(int x, int y, int z)
	{
		return BuildingsTextures[z][y / tilesPerTexture, x / tilesPerTexture];
	}

	private Texture2D BiomTextureFromPixel(int x, int y, int z)
	{
		return BiomsTextures[z][y / tilesPerTexture, x / tilesPerTexture];
	}

	/// <summary>
	/// Paints one map tile as a mapScale by mapScale block in its building chunk and queues that
	/// chunk for upload. The offset inside the chunk is tile * mapScale modulo the chunk size: tile
	/// (37, 5) with mapScale 4 and 64-pixel chunks starts at (20, 20) in chunk [0, 2]. It does not
	/// clear lastFullMap.
	/// </summary>
	public void ColorPoint(int i, int j, int z, Color c)
	{
		Color[] col = new Color[mapScale * mapScale];
		for (int k = 0; k < col.Length; k++)
			col[k] = c;

		Vector3Int idForDirty = new Vector3Int(j / tilesPerTexture, i / tilesPerTexture, z);
		if (!dirtyBuildingTiles.Contains(idForDirty))
		{
			dirtyBuildingTiles.Add(idForDirty);
		}
		BuildingTextureFromPixel(i, j, z).SetPixels(i * mapScale % pixelsPerTexture, j * mapScale % pixelsPerTexture, mapScale, mapScale, col);
	}

	/// <summary>
	/// Paints a building's tiles into the building chunks and queues those chunks. Before
	/// OnGameScreenReady creates the textures the call does nothing. Each tile's colour comes from
	/// a "_PIXEL_COLOR" UI colour for the building id when one exists, otherwise from
	/// Logic.GetBuildingMapColor; alpha is forced to 1.
	/// </summary>
	public void AddBuildingToMiniMap(Building b)
	{
		if (BuildingsTextures == null)
			return;
		Color[] col = new Color[mapScale * mapScale];

		// Trade buildings and the archive are drawn as a square of side Width centred on the
		// coordinate, always on depth 0. The conditions leave blank the second and second-to-last
		// row and column except where they meet the outer edge. For Width 5 this draws the 16
		// outline cells and the centre cell, leaving the 8 cells between empty.
		if (b.Data.Id.Contains("TRADE") || b.Data.Id == "CAT_ARCHIVE")
		{
			int w = b.Data.Width;
			Vector3Int coord = b.Coordinate;
			coord.x -= w / 2;
			coord.y -= w / 2;
			for (int x = coord.x; x < coord.x + w; x++)
				for (int y = coord.y; y < coord.y + w; y++)
					if ((x != coord.x + 1 || (y == coord.y || y == coord.y + w - 1)) &&
						(x != coord.x + w - 2 || (y == coord.y || y == coord.y + w - 1)))
						if (((y != coord.y + 1 || (x == coord.x || x == coord.x + w - 1)) &&
							(y != coord.y + w - 2 || (x == coord.x || x == coord.x + w - 1))))
							{
								Color col1 = Logic.GetUIColorAsNormalizaedFloat(b.Data.Id + "_PIXEL_COLOR");
								if (b.Blueprint)
									col1 = col1 * 0.5f + Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f;
								col1.a = 1.0f;
								Vector3Int idForDirty = new Vector3Int(y / tilesPerTexture, x / tilesPerTexture, 0);
								if (!dirtyBuildingTiles.Contains(idForDirty))
								{
									dirtyBuildingTiles.Add(idForDirty);
								}
								for (int i = 0; i < col.Length; i++)
									col[i] = col1;
								BuildingTextureFromPixel(x, y, 0).SetPixels(x * mapScale % pixelsPerTexture, y * mapScale % pixelsPerTexture, mapScale, mapScale, col);
							}
			lastFullMap = null;
			return;
		}
		foreach (Vector3Int coord in b.tiles)
		{
			UIColor colConst = Logic.GetUIColor(Map.MapLayers[coord.z].Buildings[coord.x, coord.y].Data.Id + "_PIXEL_COLOR");
			Color col1 = Color.white;
			if (colConst != null)
			{
				col1 = colConst.AsNormalizedFloat();
			}
			else
			{
				col1 = Logic.GetBuildingMapColor(Map.MapLayers[coord.z].Buildings[coord.x, coord.y]);
				// On this path the blueprint tint applies only to the computed map colour; a
				// building with its own pixel colour constant is drawn without the tint.
				if (b.Blueprint)
					col1 = col1 * 0.5f + Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f;
			}
			col1.a = 1.0f;
			for (int i = 0; i < col.Length; i++)
				col[i] = col1;
			Vector3Int idForDirty = new Vector3Int(coord.y / tilesPerTexture, coord.x / tilesPerTexture, coord.z);
			if (!dirtyBuildingTiles.Contains(idForDirty))
			{
				dirtyBuildingTiles.Add(idForDirty);
			}
			BuildingTextureFromPixel(coord.x, coord.y, coord.z).SetPixels(coord.x * mapScale % pixelsPerTexture, coord.y * mapScale % pixelsPerTexture, mapScale, mapScale, col);
		}
		// Docks also get black dots at the corners of their footprint. A tile replaces the running
		// minimum or maximum whole when either of its coordinates passes it, so each corner pair
		// comes from a single tile.
		if (b.Data.Type == "DOCK")
		{
			Vector3Int minC = Vector3Int.one * int.MaxValue;
			Vector3Int maxC = Vector3Int.one * int.MinValue;
			foreach (Vector3Int coord in b.tiles)
			{
				if (coord.x < minC.x || coord.y < minC.y)
					minC = coord;
				if (coord.x > maxC.x || coord.y > maxC.y)
					maxC = coord;
			}
			int x1 = minC.x;
			int y1 = minC.y;
			int x2 = maxC.x;
			int y2 = maxC.y;
			Color col1 = Logic.GetUIColorAsNormalizaedFloat("BLACK_DOCK_COLOR");
			if (b.Blueprint)
				col1 = col1 * 0.5f + Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f;
			ColorPoint(x1, y1, b.Coordinate.z, col1);
			ColorPoint(x1, y2, b.Coordinate.z, col1);
			ColorPoint(x2, y1, b.Coordinate.z, col1);
			ColorPoint(x2, y2, b.Coordinate.z, col1);
		}
		// Drops both cached full maps so the next request rebuilds them with this building.
		lastFullMap = null;
		dirtyBuildingsMap = true;
	}

	/// <summary>
	/// Paints one tile of a biome layer in its biome colour and queues the chunk. The full-map
	/// cache is cleared only when the chunk was not queued yet.
	/// </summary>
	public void ChangeBiomOnMiniMap(Vector3Int p, string biom)
	{
		if (BiomsTextures == null)
			return;
		Color col1 = Logic.GetUIColorAsNormalizaedFloat(biom + "_PIXEL_COLOR");
		col1.a = 1.0f;
		Color[] col = new Color[mapScale * mapScale];
		for (int i = 0; i < col.Length; i++)
			col[i] = col1;

		Vector3Int idForDirty = new Vector3Int(p.y / tilesPerTexture, p.x / tilesPerTexture, p.z);
		if (!dirtyBiomTiles.Contains(idForDirty))
		{
			dirtyBiomTiles.Add(idForDirty);
			lastFullMap = null;
		}

		BiomTextureFromPixel(p.x, p.y, p.z).SetPixels(p.x * mapScale % pixelsPerTexture, p.y * mapScale % pixelsPerTexture, mapScale, mapScale, col);
	}

	/// <summary>
	/// Uploads every queued chunk at once and gives each cell a new sprite, with no per-frame
	/// limit.
	/// </summary>
	public void ForceTexturesUpdate()
	{
		for (int i = 0; i < dirtyBuildingTiles.Count; i++)
		{
			Vector3Int coord = dirtyBuildingTiles[0];
			BuildingsTextureChanged[coord.z][coord.x, coord.y] = true;
			BuildingsTextures[coord.z][coord.x, coord.y].Apply();
			Sprite newBuildingSprite = Sprite.Create(BuildingsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
			buildingsSprites[coord.z][coord.x, coord.y].sprite = newBuildingSprite;
			dirtyBuildingTiles.RemoveAt(0);
			i--;
		}
		for (int i = 0; i < dirtyBiomTiles.Count; i++)
		{
			Vector3Int coord = dirtyBiomTiles[0];
			BiomTextureChanged[coord.z][coord.x, coord.y] = true;
			BiomsTextures[coord.z][coord.x, coord.y].Apply();
			Sprite newBiomSprite = Sprite.Create(BiomsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
			biomsSprites[coord.z][coord.x, coord.y].sprite = newBiomSprite;
			dirtyBiomTiles.RemoveAt(0);
			i--;
		}
	}

	public void UpdateZeppelinsAndPlayerPoints()
	{
		SetPlayerPoint();
		foreach (var el in Model.CurrentData.Zeppelins)
			SetZeppelinPoint(el);
	}

	/// <summary>
	/// Per-frame HUD work: move markers, pulse the buyout hover, show pause and blueprint banners,
	/// handle the map-size hotkey, upload up to five dirty chunks from each list, and update the
	/// hover preview. The model checks at the top stop it before a save is loaded or while the
	/// scene is being torn down.
	/// </summary>
	void Update()
	{
		if (Model == null)
			return;
		if (Model.DestroyingScene)
			return;
		if (Model.CurrentData == null)
			return;

		UpdateZeppelinsAndPlayerPoints();

		if (HoverOpenedInBuyout != null)
		{
			Color c = HoverOpenedInBuyout.color;
			// Alpha swings between 0 and 1 with a period of about 1.05 seconds (2π / 6), measured
			// from the moment the hover was picked.
			c.a = 0.5f + 0.5f * Mathf.Sin(6 * (Time.time - hoverOpenedRedraw));
			HoverOpenedInBuyout.color = c;
		}
		if (Model.IsTutorial)
		{
			TutorialBtn.gameObject.SetActive(showFullTutorial);
			TutorialSmallBtn.gameObject.SetActive(!showFullTutorial);

			TutorialDescr.text = TextResources.GetString(Model.CurrentScenarioName + "_DESCR");
		}

		// The pause banner takes priority: while it shows, the blueprint banner is hidden.
		Pause.gameObject.SetActive(Model.Paused && Model.GlobalData.ShowPauseUI);
		Controller.BigPauseOverlay.gameObject.SetActive(Model.Paused);
		if (Pause.gameObject.activeSelf)
		{
			PausedTextSmall.text = TextResources.GetString("PRESS_SPACE", false);
			BlueprintEnabled.gameObject.SetActive(false);
		}
		else
		{
			BlueprintEnabled.gameObject.SetActive(Model.BlueprintMode && Model.GlobalData.ShowBlueprintUI);
			if (BlueprintEnabled.gameObject.activeSelf)
				BlueprintTextSmall.text = TextResources.GetString("PRESS_BLUEPRINT", false);
		}

		bool sizeControlHotkeyAction = false;
		// The size hotkey is ignored while the airship window, the report or the in-game menu is
		// open, or while an input field has focus.
		if (!Controller.ZeppelinWindow.gameObject.activeSelf)
			foreach (KeyCode code in Model.GlobalData.InputController.GetControls("KEYS_MAP_SIZE"))
				if (Input.GetKeyDown(code))
					sizeControlHotkeyAction = true;
		if (Model.InputFieldSelected == 0 && sizeControlHotkeyAction && !Controller.Report.gameObject.activeSelf && !Controller.InGameMenu.gameObject.activeSelf)
		{
			Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
			ChangeMapSize();
		}

		if (dirtyBuildingTiles.Count > 0)
		{
			int count = 0;
			// Upload is capped at five chunks per list each frame so a large edit spreads over
			// several frames; the rest wait in the queue.
			for (int i = 0; i < dirtyBuildingTiles.Count; i++)
			{
				Vector3Int coord = dirtyBuildingTiles[0];
				BuildingsTextureChanged[coord.z][coord.x, coord.y] = true;
				BuildingsTextures[coord.z][coord.x, coord.y].Apply();
				Sprite newBuildingSprite = Sprite.Create(BuildingsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
				buildingsSprites[coord.z][coord.x, coord.y].sprite = newBuildingSprite;
				dirtyBuildingTiles.RemoveAt(0);
				i--;
				count++;
				if (count >= 5)
					break;
			}
		}
		if (dirtyBiomTiles.Count > 0)
		{
			int count = 0;
			for (int i = 0; i < dirtyBiomTiles.Count; i++)
			{
				Vector3Int coord = dirtyBiomTiles[0];
				BiomTextureChanged[coord.z][coord.x, coord.y] = true;
				BiomsTextures[coord.z][coord.x, coord.y].Apply();
				Sprite newBiomSprite = Sprite.Create(BiomsTextures[coord.z][coord.x, coord.y], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), pixelsPerTexture);
				biomsSprites[coord.z][coord.x, coord.y].sprite = newBiomSprite;
				dirtyBiomTiles.RemoveAt(0);
				i--;
				count++;
				if (count >= 5)
					break;
			}
		}

		// The pointer is turned into a tile the same way as in MiniMapClicked, and the tile's
		// territory id drives hover visibility and the purchase panel. Leaving the map area
		// returns early and leaves the panel in its last state.
		if (MiniMapBack.Hovered)
		{
			Vector3 vec = Vector3.zero;

			RectTransformUtility.ScreenPointToWorldPointInRectangle(transform.root.transform as RectTransform, Input.mousePosition, null, out vec);

			Vector3[] corners = MiniMapBuildingsSurface.GetComponent<RectTransform>().GetWorldCorners();
			Vector2 SurfaceSize = new Vector2(corners[2].x - corners[1].x, corners[1].y - corners[0].y);
			vec -= corners[0];
			vec /= System.Math.Max(SurfaceSize.x, SurfaceSize.y);
			float sX = vec.x * Model.CurrentData.MapWidth;
			float sY = vec.y * Model.CurrentData.MapWidth;
			Vector2Int coord = new Vector2Int(Mathf.RoundToInt(sX), Mathf.RoundToInt(sY));

			if (!Logic.IsOnMap(coord.x, coord.y))
				return;

			int terrId = Model.CurrentData.Territories[coord.x, coord.y];
			int id = 0;
			foreach (TerritoryBuyTemplate temp in Model.CurrentData.TerriotoryTemplates)
			{
				if (temp == null)
				{
					++id;
					BuyTerritoryBack.gameObject.SetActive(false);
					continue;
				}

				if (TerritoryHovers[id] == null)
				{
					++id;
					BuyTerritoryBack.gameObject.SetActive(false);
					continue;
				}
				if (temp.Obtained)
				{
					if (TerritoryHovers[id] != null)
						TerritoryHovers[id].gameObject.SetActive(false);

					if (TerritoryLockers[id] != null)
						TerritoryLockers[id].gameObject.SetActive(false);

					id++;
					BuyTerritoryBack.gameObject.SetActive(false);
					continue;
				}

				if (TerritoryHovers[id] != null)
					TerritoryHovers[id].gameObject.SetActive(temp.MarkedAsFavorite || id == Controller.TerritoryBuyout.CurTerritoryBuyoutId || id == terrId);
				
				if (TerritoryLockers[id] != null)
					TerritoryLockers[id].gameObject.SetActive(!temp.MarkedAsFavorite && id != Controller.TerritoryBuyout.CurTerritoryBuyoutId && !(id == terrId));
				
				// The panel is shown for any unobtained territory once the minimap is enlarged;
				// the hovered territory then fills in the price, name and resources.
				BuyTerritoryBack.gameObject.SetActive(SizeId != 0);
				if (SizeId > 0 && id == terrId)
				{
					BuildingContainer.gameObject.SetActive(false);
					BuyTerritoryBack.gameObject.SetActive(true);
					BuyCost.gameObject.SetActive(true);

					TerritoryBuyTemplate curBuy = Model.CurrentData.TerriotoryTemplates[id];
					MoneyCou.transform.parent.gameObject.SetActive(curBuy.MoneyCoef > 0);
					// Money price is the territory value times the money factor, rounded: value
					// 1200 with factor 0.5 gives x600, white when below FullMoney and in the
					// warning colour otherwise.
					int count = Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[id] * curBuy.MoneyCoef);
					MoneyCou.text = "x" + count;
					MoneyCou.color = count < Model.CurrentData.FullMoney ? Color.white : Logic.GetUIColorAsNormalizaedFloat("NO_HIRE_BUY_RESOURCES");
					string[] names = TextResources.GetString(curBuy.TerritoryNameKey).Split(';');
					if (names.Length == 0)
						TerritoryName.text = TextResources.GetString("SELLERS_OFFER");
					else
						TerritoryName.text = names[curBuy.TerritoryNameId % names.Length];

					// Seeded with the map key hash plus territory id, so the jitter below gives
					// the same numbers each frame and each session for the same territory.
					System.Random diff = new System.Random(Model.CurrentData.MapKey.GetStableHashCode() + id);
					ItemPrototype.gameObject.SetActive(false);
					for (int i = resourcesBuy.Count; i < curBuy.Resources.Count; i++)
					{
						GameObject cur = UnityUtils.CloneUIElement(ItemPrototype.gameObject);
						resourcesBuy.Add(cur);
					}
					int id1 = 0;
					foreach (var res in curBuy.Resources)
					{
						// Shown amount is the value times the resource percentage, then jittered
						// to 80%-120%. Example: value 1000 and 5 gives 50; a random value of 0.5
						// gives 40 + 10 = 50, and 0.9 gives 40 + 18 = 58.
						int visualCount = Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[id] * res.Value / 100f);
						visualCount = Mathf.RoundToInt(visualCount * 0.8f + visualCount * (float)(diff.NextDouble()) * 0.4f);
						var item = resourcesBuy[id1];
						resourcesBuy[id1].gameObject.SetActive(true);
						item.GetComponent<TooltipHelper>().Key = res.Key + "_NAME";
						item.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(res.Key);
						TMP_Text cou = item.transform.Find("Cou").GetComponent<TMP_Text>();
						cou.text = "x" + visualCount;
						cou.color = visualCount <= Model.CurrentData.PlayerPocket.CountAtLeastQuality(res.Key) ? Color.white : Logic.GetUIColorAsNormalizaedFloat("NO_HIRE_BUY_RESOURCES");

						id1++;
					}
					for (int i = curBuy.Resources.Count; i < resourcesBuy.Count; i++)
						resourcesBuy[i].gameObject.SetActive(false);
				}
				id++;
			}

			// Outside any territory the enlarged map shows the building under the pointer on the
			// current layer, or hides the panel when the tile is empty.
			if (terrId == 0)
			{
				if (SizeId > 0)
				{
					BuildingContainer.gameObject.SetActive(true);
					BuyTerritoryBack.gameObject.SetActive(true);
					BuyCost.gameObject.SetActive(false);

					Building building = Map.CurLayer.Buildings[coord.x, coord.y];
					if (building == null)
					{
						BuyTerritoryBack.gameObject.SetActive(false);
						return;
					}
					HoverBuilding.text = building.GetTooltipName();
					BuildingImg.sprite = Logic.GetBuildingIcon(building.Data.Id);
					BuildingImg.gameObject.SetActive(BuildingImg.sprite != null);
				}
				else
					BuyTerritoryBack.gameObject.SetActive(false);
				return;
			}
		}
		else
			BuyTerritoryBack.gameObject.SetActive(false);
	}

	/// <summary>
	/// Clears a building's tiles to transparent in their building chunks and queues those chunks;
	/// the full-map cache is dropped only when a chunk is newly queued.
	/// </summary>
	public void RemoveBuildingFromMiniMap(Building b)
	{
		if (BuildingsTextures == null)
			return;
		Color par = Color.white;
		par.a = 0.0f;
		Color[] col = new Color[mapScale * mapScale];
		for (int i = 0; i < col.Length; i++)
			col[i] = par;
		foreach (Vector3Int coord in b.tiles)
		{
			BuildingTextureFromPixel(coord.x, coord.y, coord.z).SetPixels(coord.x * mapScale % pixelsPerTexture, coord.y * mapScale % pixelsPerTexture, mapScale, mapScale, col);
			Vector3Int idForDirty = new Vector3Int(coord.y / tilesPerTexture, coord.x / tilesPerTexture, coord.z);
			if (!dirtyBuildingTiles.Contains(idForDirty))
			{
				dirtyBuildingTiles.Add(idForDirty);
				lastFullMap = null;
			}
		}
		dirtyBuildingsMap = true;
	}

	/// <summary>
	/// Same clearing as RemoveBuildingFromMiniMap, for an explicit tile list.
	/// </summary>
	public void RemoveBuildingTilesFromMiniMap(List<Vector3Int> tiles)
	{
		if (BuildingsTextures == null)
			return;
		Color par = Color.white;
		par.a = 0.0f;
		Color[] col = new Color[mapScale * mapScale];
		for (int i = 0; i < col.Length; i++)
			col[i] = par;
		foreach (Vector3Int coord in tiles)
		{
			BuildingTextureFromPixel(coord.x, coord.y, coord.z).SetPixels(coord.x * mapScale % pixelsPerTexture, coord.y * mapScale % pixelsPerTexture, mapScale, mapScale, col);
			Vector3Int idForDirty = new Vector3Int(coord.y / tilesPerTexture, coord.x / tilesPerTexture, coord.z);
			if (!dirtyBuildingTiles.Contains(idForDirty))
			{
				dirtyBuildingTiles.Add(idForDirty);
				lastFullMap = null;
			}
		}
		dirtyBuildingsMap = true;
	}

	/// <summary>
	/// Writes the territory's display name onto its favourite marker; the name label is shown only
	/// when the minimap is enlarged.
	/// </summary>
	private void SetNameForTerritory(int id)
	{
		string name = string.Empty;
		string[] names = TextResources.GetString(Model.CurrentData.TerriotoryTemplates[id].TerritoryNameKey).Split(';');
		if (names.Length == 0)
			name = TextResources.GetString("SELLERS_OFFER");
		else
			name = names[Model.CurrentData.TerriotoryTemplates[id].TerritoryNameId % names.Length];

		FavoriteMarks[id].transform.Find("NameBack").transform.Find("Name").GetComponent<TMP_Text>().text = name;
		FavoriteMarks[id].transform.Find("NameBack").gameObject.SetActive(SizeId > 0);
	}

	/// <summary>
	/// Shows or hides one favourite marker together with the hover and locker. When marking, the
	/// flag is set at once; when unmarking, every template is scanned to see whether any other
	/// favourite is left.
	/// </summary>
	public void SwitchTerritoryFavoriteState(int id, bool state)
	{
		FavoriteMarks[id].gameObject.SetActive(state);
		if (state)
		{
			hasMarkedTerritory = true;
			SetNameForTerritory(id);
		}
		else
		{
			hasMarkedTerritory = false;
			foreach (TerritoryBuyTemplate temp in Model.CurrentData.TerriotoryTemplates)
			{
				if (temp == null)
					continue;
				if (temp.MarkedAsFavorite)
				{
					hasMarkedTerritory = true;
					break;
				}
			}
		}
		TerritoryHovers[id].gameObject.SetActive(state || id == Controller.TerritoryBuyout.CurTerritoryBuyoutId);
		TerritoryLockers[id].gameObject.SetActive(!state && !(id == Controller.TerritoryBuyout.CurTerritoryBuyoutId));
	}

	/// <summary>
	/// Destroys and recreates every favourite marker at its territory centre. The list starts with
	/// a null and null templates add nothing, so FavoriteMarks[id] matches template id only while
	/// the first template is the only null one.
	/// </summary>
	private void RemakeFavoritesTerritories()
	{
		foreach (var io in FavoriteMarks)
			if (io != null)
				Destroy(io.gameObject);
		FavoriteMarks.Clear();
		FavoriteMarks.Add(null);
		FavoriteMarkPrototype.gameObject.SetActive(true);
		int id = 0;
		Vector3[] corners = MiniMapContainer.GetComponent<RectTransform>().GetWorldCorners();
		Vector2 SurfaceSize = new Vector2(corners[2].x - corners[1].x, corners[1].y - corners[0].y);
		foreach (TerritoryBuyTemplate temp in Model.CurrentData.TerriotoryTemplates)
		{
			if (temp == null)
			{
				id++;
				continue;
			}
			if (temp.Obtained)
			{
				id++;
				FavoriteMarks.Add(null);
				continue;
			}
			GameObject sp = UnityUtils.CloneUIElement(FavoriteMarkPrototype.gameObject);
			FavoriteMarks.Add(sp);

			float x = temp.TerritoryCenterPosition.x;
			float y = temp.TerritoryCenterPosition.y;
			Vector3 coords = new Vector3(x, y, 0);
			// Centres are divided by the larger map side, so 0..1 covers the square surface;
			// centre (128, 64) on a 256 by 256 map gives (0.5, 0.25). NaN parts are zeroed
			// afterwards.
			coords /= Mathf.Max(Model.CurrentData.MapWidth, Model.CurrentData.MapHeight);

			if (float.IsNaN(coords.x))
				coords.x = 0;
			if (float.IsNaN(coords.y))
				coords.y = 0;
			if (float.IsNaN(coords.z))
				coords.z = 0;

			sp.transform.position = corners[0] + coords * SurfaceSize.x;
			sp.gameObject.SetActive(temp.MarkedAsFavorite);
			if (temp.MarkedAsFavorite)
				hasMarkedTerritory = true;
			sp.transform.localScale = Vector3.one * markerSizes[SizeId];
			if (temp.MarkedAsFavorite)
				SetNameForTerritory(id);

			id++;
		}
		FavoriteMarkPrototype.gameObject.SetActive(false);
		// Keeps the player marker drawn on top of the new markers.
		PlayerPoint.transform.SetAsLastSibling();
	}

	/// <summary>
	/// Creates one hover overlay per unobtained territory, restoring its texture from the temp
	/// cache when the byte length matches a fresh texture, otherwise painting the territory's tiles
	/// in its colour at alpha 0.35. Yields a frame whenever the template index is a multiple of 50.
	/// </summary>
	private System.Collections.IEnumerator InitTerritoryHovers()
	{
		lastFullMap = null;
		Color empty = Color.white;
		empty.a = 0.0f;
		TerritoryHovers.Add(null);
		TerritoryHoversTextures.Add(null);
		int id = 0;
		// Raw byte size of a texture with the same size and format, used to reject cached files of
		// another size or format.
		int checkTextureSize = new Texture2D(Model.CurrentData.MapWidth * hoverMapScale, Model.CurrentData.MapHeight * hoverMapScale, territotyTextureFormat, false, false).GetRawTextureData().Length;
		foreach (TerritoryBuyTemplate temp in Model.CurrentData.TerriotoryTemplates)
		{
			if (temp == null)
			{
				id++;
				continue;
			}
			if (temp.Obtained)
			{
				id++;
				TerritoryHovers.Add(null);
				TerritoryHoversTextures.Add(null);
				continue;
			}
			if (id % 50 == 0)
				yield return new WaitForEndOfFrame();

			Image _im = UnityUtils.CloneUIElement(MiniMapTerritories.gameObject).GetComponent<Image>();
			TerritoryHovers.Add(_im);

			Texture2D texture = new Texture2D(Model.CurrentData.MapWidth * hoverMapScale, Model.CurrentData.MapHeight * hoverMapScale, territotyTextureFormat, false, false);
			texture.anisoLevel = 0;
			texture.filterMode = FilterMode.Point;
			texture.wrapMode = TextureWrapMode.Clamp;
			TerritoryHoversTextures.Add(texture);
			bool isLoaded = false;
			string uid = "THOVER_" + id;
			if (ClientDataController.DoesTempFileExist(uid))
			{
				byte[] arr = ClientDataController.LoadTempFile(uid);
				if (arr != null)
					if (arr.Length > 0)
						if (arr.Length == checkTextureSize)
						{
							texture.LoadRawTextureData(arr);
							isLoaded = true;
						}
			}
			if (!isLoaded)
			{
				Color c = Logic.GetTerritoryColor(id);
				c.a = 0.35f;

				Color[] all = new Color[hoverMapScale * hoverMapScale * Model.CurrentData.MapWidth * Model.CurrentData.MapHeight];
				Color[] check = new Color[hoverMapScale * hoverMapScale];
				for (int i = 0; i < check.Length; i++)
					check[i] = c;

				for (int i = 0; i < all.Length; i++)
					all[i] = empty;

				texture.SetPixels(0, 0, hoverMapScale * Model.CurrentData.MapWidth, hoverMapScale * Model.CurrentData.MapHeight, all);

				for (int i = 0; i < Model.CurrentData.MapWidth; i++)
					for (int j = 0; j < Model.CurrentData.MapHeight; j++)
						if (Model.CurrentData.Territories[i, j] == id)
							texture.SetPixels(i * hoverMapScale, j * hoverMapScale, hoverMapScale, hoverMapScale, check);

				texture.Apply();
			}
			else
				texture.Apply();
			_im.sprite = Sprite.Create(texture, new Rect(0, 0, Model.CurrentData.MapWidth * hoverMapScale, Model.CurrentData.MapHeight * hoverMapScale), new Vector2(0.5f, 0.5f), 1);
			_im.gameObject.SetActive(temp.MarkedAsFavorite);

			id++;
		}
	}

	/// <summary>
	/// Writes hover and locker textures to the temp cache only where no file exists yet. It reads
	/// TerritoryLockersTextures with the hover index, which relies on both lists having null
	/// entries at the same positions.
	/// </summary>
	public void SaveTerritorySpritesAsTemp()
	{
		int id = 0;
		foreach (Texture2D texture in TerritoryHoversTextures)
		{
			if (texture == null)
			{
				id++;
				continue;
			}
			if (!ClientDataController.DoesTempFileExist("THOVER_" + id))
				ClientDataController.SaveTextureAsTempFile(TerritoryHoversTextures[id], "THOVER_" + id);
			if (!ClientDataController.DoesTempFileExist("TLOCKER_" + id))
				ClientDataController.SaveTextureAsTempFile(TerritoryLockersTextures[id], "TLOCKER_" + id);
			id++;
		}
	}

	/// <summary>
	/// Builds the locker overlays the same way as the hovers, with a 25% black tint over each
	/// unobtained territory; a locker starts visible unless the territory is a favourite.
	/// </summary>
	private System.Collections.IEnumerator InitTerritoryLockers()
	{
		Color empty = Color.white;
		empty.a = 0.0f;
		TerritoryLockers.Add(null);
		TerritoryLockersTextures.Add(null);
		int id = 0;
		int checkTextureSize = new Texture2D(Model.CurrentData.MapWidth * hoverMapScale, Model.CurrentData.MapHeight * hoverMapScale, territotyTextureFormat, false, false).GetRawTextureData().Length;
		foreach (TerritoryBuyTemplate temp in Model.CurrentData.TerriotoryTemplates)
		{
			if (temp == null)
			{
				id++;
				continue;
			}
			if (temp.Obtained)
			{
				id++;
				TerritoryLockers.Add(null);
				TerritoryLockersTextures.Add(null);
				continue;
			}
			if (id % 50 == 0)
				yield return new WaitForEndOfFrame();

			Image _im = UnityUtils.CloneUIElement(MiniMapTerritories.gameObject).GetComponent<Image>();
			TerritoryLockers.Add(_im.gameObject);

			Texture2D texture = new Texture2D(Model.CurrentData.MapWidth * hoverMapScale, Model.CurrentData.MapHeight * hoverMapScale, territotyTextureFormat, false, false);
			texture.anisoLevel = 0;
			texture.filterMode = FilterMode.Point;
			texture.wrapMode = TextureWrapMode.Clamp;
			TerritoryLockersTextures.Add(texture);
			bool isLoaded = false;
			string uid = "TLOCKER_" + id;
			if (ClientDataController.DoesTempFileExist(uid))
			{
				byte[] arr = ClientDataController.LoadTempFile(uid);
				if (arr != null)
					if (arr.Length > 0)
						if (arr.Length == checkTextureSize)
						{
							texture.LoadRawTextureData(arr);
							isLoaded = true;
						}
			}
			if (!isLoaded)
			{
				Color c = Color.black;
				c.a = 0.25f;

				Color[] all = new Color[hoverMapScale * hoverMapScale * Model.CurrentData.MapWidth * Model.CurrentData.MapHeight];
				Color[] check = new Color[hoverMapScale * hoverMapScale];
				for (int i = 0; i < check.Length; i++)
					check[i] = c;

				for (int i = 0; i < all.Length; i++)
					all[i] = empty;

				texture.SetPixels(0, 0, hoverMapScale * Model.CurrentData.MapWidth, hoverMapScale * Model.CurrentData.MapHeight, all);

				for (int i = 0; i < Model.CurrentData.MapWidth; i++)
					for (int j = 0; j < Model.CurrentData.MapHeight; j++)
						if (Model.CurrentData.Territories[i, j] == id)
							texture.SetPixels(i * hoverMapScale, j * hoverMapScale, hoverMapScale, hoverMapScale, check);

				texture.Apply();
			}
			else
				texture.Apply();
			_im.sprite = Sprite.Create(texture, new Rect(0, 0, Model.CurrentData.MapWidth * hoverMapScale, Model.CurrentData.MapHeight * hoverMapScale), new Vector2(0.5f, 0.5f), 1);

			id++;
			_im.gameObject.SetActive(!temp.MarkedAsFavorite);
		}
	}

	/// <summary>
	/// Adds a marker once per airship; repeat calls do nothing. The marker shows only when the
	/// airship is on the displayed depth.
	/// </summary>
	public void AddZeppelinToMap(Zeppelin z)
	{
		if (ZeppelinsOnMap.ContainsKey(z))
			return;

		Image zep = UnityUtils.CloneUIElement(ZeppelinMarkerPrototype.gameObject).GetComponent<Image>();
		zep.gameObject.SetActive(z.Coordinate.z == Model.CurrentData.CurDepth);
		zep.sprite = Logic.GetSprite("Zeppelins/UI/" + z.Data.Id + "_MARKER");
		ZeppelinsOnMap.Add(z, zep);
		UpdateZeppelinColor(z);
		SetZeppelinPoint(z);
	}

	public void RemoveZeppelinFromMap(Zeppelin z)
	{
		if (!ZeppelinsOnMap.ContainsKey(z))
			return;
		DestroyImmediate(ZeppelinsOnMap[z].gameObject);
		ZeppelinsOnMap.Remove(z);
	}

	public void UpdateZeppelinColor(Zeppelin z)
	{
		if (!ZeppelinsOnMap.ContainsKey(z))
			return;
		string[] cols = StaticData.Settings.ZeppelinColors.Split(';');
		// ZeppelinColors is a ';' separated list of UI colour keys indexed by the airship's colour
		// scheme.
		ZeppelinsOnMap[z].color = Logic.GetUIColorAsNormalizaedFloat(cols[z.ColorScheme]);
	}

	/// <summary>
	/// One-time minimap setup after a save loads. It counts as a pending after-save process for its
	/// whole run. It also chooses texture density: maps under 100 tiles wide use 16 pixels per
	/// tile, others 4, with at most 16 tiles per chunk side. Example: a 256-wide map gives 16 tiles
	/// and 64 pixels per chunk and a 16 by 16 grid; an 80-wide map gives 256-pixel chunks.
	/// </summary>
	System.Collections.IEnumerator OnGameScreenReady()
	{
		OpenCharacter.transform.parent.gameObject.SetActive(!Model.IsTutorial && !Model.IsEditor && Model.CurrentData.TutorialDone);

		UpdateZeppelinEnabled();
		Model.WaitingProcessesAfterSave++;
		mapScale = 4;
		if (Model.CurrentData.MapWidth < 100)
			mapScale = 16;

		tilesPerTexture = Mathf.Min(16, Model.CurrentData.MapWidth);
		pixelsPerTexture = tilesPerTexture * mapScale;

		// Advances through objectives already satisfied by the loaded state until one is still
		// open.
		Logic.TrySetCurrentObjective();
		while (Logic.TryDoneObjective(Model.CurrentData.CurrentObjective))
			Logic.TrySetCurrentObjective();
		Redraw();

		BiomsTextures = new List<Texture2D[,]>();
		BiomsTextures.Add(new Texture2D[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		BiomsTextures.Add(new Texture2D[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		BiomTextureChanged = new List<bool[,]>();
		BiomTextureChanged.Add(new bool[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		BiomTextureChanged.Add(new bool[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		biomsSprites = new List<Image[,]>();
		biomsSprites.Add(new Image[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		biomsSprites.Add(new Image[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		BuildingsTextureChanged = new List<bool[,]>();
		BuildingsTextureChanged.Add(new bool[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		BuildingsTextureChanged.Add(new bool[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);

		Controller.LoadingProgress.text = TextResources.GetString("PAINTING_TERRITORIES");
		yield return new WaitForEndOfFrame();

		// Territory work comes before the building and biome textures are created; the hover and
		// locker coroutines finish before borders are drawn.
		RemakeFavoritesTerritories();

		yield return StartCoroutine(InitTerritoryHovers());

		yield return StartCoroutine(InitTerritoryLockers());

		RedrawTerritories();

		Color empty = Color.white;
		empty.a = 0.0f;
		BuildingsTextures = new List<Texture2D[,]>();
		BuildingsTextures.Add(new Texture2D[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		BuildingsTextures.Add(new Texture2D[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		BuildingTexSize = new Vector2Int(Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture);

		buildingsSprites = new List<Image[,]>();
		buildingsSprites.Add(new Image[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);
		buildingsSprites.Add(new Image[Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture]);

		for (int i = 0; i < BuildingsTextures[0].GetLength(0); i++)
			for (int j = 0; j < BuildingsTextures[0].GetLength(1); j++)
			{
				BuildingsTextures[0][i, j] = new Texture2D(pixelsPerTexture, pixelsPerTexture, buildingsTextureFormat, false, false);
				BiomsTextures[0][i, j] = new Texture2D(pixelsPerTexture, pixelsPerTexture, biomTextureFormat, false, false);

				BuildingsTextures[1][i, j] = new Texture2D(pixelsPerTexture, pixelsPerTexture, buildingsTextureFormat, false, false);
				BiomsTextures[1][i, j] = new Texture2D(pixelsPerTexture, pixelsPerTexture, biomTextureFormat, false, false);

				BuildingsTextures[0][i, j].anisoLevel = 0;
				BuildingsTextures[0][i, j].filterMode = FilterMode.Point;
				BuildingsTextures[0][i, j].wrapMode = TextureWrapMode.Clamp;
				BiomsTextures[0][i, j].anisoLevel = 0;
				BiomsTextures[0][i, j].filterMode = FilterMode.Point;
				BiomsTextures[0][i, j].wrapMode = TextureWrapMode.Clamp;
				BuildingsTextures[1][i, j].anisoLevel = 0;
				BuildingsTextures[1][i, j].filterMode = FilterMode.Point;
				BuildingsTextures[1][i, j].wrapMode = TextureWrapMode.Clamp;
				BiomsTextures[1][i, j].anisoLevel = 0;
				BiomsTextures[1][i, j].filterMode = FilterMode.Point;
				BiomsTextures[1][i, j].wrapMode = TextureWrapMode.Clamp;
			}
		// Raw size of one chunk texture, used to accept a cached chunk file only when its length
		// matches.
		int textureChunkSize = BuildingsTextures[0][0, 0].GetRawTextureData().Length;

		Controller.LoadingProgress.text = TextResources.GetString("PAINTING_MAP");
		yield return new WaitForEndOfFrame();
		// Flags chunks restored from cache so the per-tile loop below does not repaint them.
		bool[,,] loadedChunk = new bool[2, Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture];

		for (int i = 0; i < Model.CurrentData.MapWidth; i++)
			for (int j = 0; j < Model.CurrentData.MapHeight; j++)
			{
				string chunkPostfix = "_" + (i / tilesPerTexture) + "_" + (j / tilesPerTexture);
				for (int depth = 0; depth < 2; depth++)
				{
					if (!loadedChunk[depth, i / tilesPerTexture, j / tilesPerTexture])
					{
						bool chunkLoaded = false;
						
						string biomUid = "BIOM_" + depth + chunkPostfix;
						if (ClientDataController.DoesTempFileExist(biomUid))
						{
							byte[] arr = ClientDataController.LoadTempFile(biomUid);
							if (arr != null)
								if (arr.Length > 0)
									if (arr.Length == textureChunkSize)
									{
										try
										{
											BiomsTextures[depth][i / tilesPerTexture, j / tilesPerTexture].LoadRawTextureData(arr);
											chunkLoaded = true;
											loadedChunk[depth, i / tilesPerTexture, j / tilesPerTexture] = true;
										}
										catch { }
									}
						}

						if (!chunkLoaded)
						{
							// Chunks without a usable cache are painted tile by tile in each
							// tile's biome colour.
							BiomTextureFromPixel(i, j, depth);
							Color col = Logic.GetUIColor(Model.CurrentData.Bioms[depth][i, j] + "_PIXEL_COLOR").AsNormalizedFloat();
							Color[] cols = new Color[mapScale * mapScale];
							for (int k = 0; k < cols.Length; k++)
								cols[k] = col;
							BiomTextureFromPixel(i, j, depth).SetPixels(i * mapScale % pixelsPerTexture, j * mapScale % pixelsPerTexture, mapScale, mapScale, cols);
						}
					}
				}
			}
		loadedChunk = new bool[2, Model.CurrentData.MapWidth / tilesPerTexture, Model.CurrentData.MapHeight / tilesPerTexture];
		Controller.LoadingProgress.text = TextResources.GetString("PAINTING_BUILDINGS");
		yield return new WaitForEndOfFrame();
		Color[] col1 = new Color[pixelsPerTexture * pixelsPerTexture];
		for (int i = 0; i < col1.Length; i++)
			col1[i] = empty;
		int curLoaded = 0;
		for (int i = 0; i < Model.CurrentData.MapWidth; i++)
		{
			int x = i / tilesPerTexture;
			for (int j = 0; j < Model.CurrentData.MapHeight; j++)
			{
				int y = j / tilesPerTexture;
				string chunkPostfix = "_" + x + "_" + y;
				for (int depth = 0; depth < 2; depth++)
				{
					if (!loadedChunk[depth, x, y])
					{
						bool chunkLoaded = false;
						string uid = "BUILDING_" + depth + chunkPostfix;
						if (ClientDataController.DoesTempFileExist(uid))
						{
							byte[] arr = ClientDataController.LoadTempFile(uid);
							if (arr != null)
								if (arr.Length > 0)
									if (arr.Length == textureChunkSize)
									{
										try
										{
											BuildingsTextures[depth][x, y].LoadRawTextureData(arr);
											chunkLoaded = true;
											curLoaded++;
											loadedChunk[depth, x, y] = true;
										}
										catch (System.Exception e)
										{
											Debug.LogError(e.Message);
										}
									}
						}

						if (!chunkLoaded)
							BuildingTextureFromPixel(i, j, depth).SetPixels(0, 0, pixelsPerTexture, pixelsPerTexture, col1);
					}
				}
			}
		}
		// Expected count is two depths times the chunk grid, 512 for a 16 by 16 grid; when any
		// chunk missed the cache, every building is painted again on top of the cleared chunks.
		if (curLoaded != 2 * Model.CurrentData.MapWidth / tilesPerTexture * Model.CurrentData.MapHeight / tilesPerTexture)
		{
			foreach (var pair in Model.CurrentData.BuildingsDict)
				foreach (Building curB in pair.Value)
					AddBuildingToMiniMap(curB);
		}

		Rect corners = MiniMapBuildingsSurface.GetComponent<RectTransform>().GetWorldRect();
		Vector2 SurfaceSize = new Vector2(corners.width, corners.height);

		MiniMapBuildingsSurface.cellSize = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));
		MiniMapBuildingsCellSurface.GetComponent<RectTransform>().sizeDelta = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));
		MiniMapBiomsSurface.cellSize = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));
		MiniMapBiomsCellSurface.GetComponent<RectTransform>().sizeDelta = SurfaceSize / Mathf.Max(BuildingsTextures[0].GetLength(0), BuildingsTextures[0].GetLength(1));

		// One cloned cell per chunk and depth; each texture is uploaded before its sprite is made,
		// so restored and painted pixels both appear.
		for (int i = 0; i < BuildingsTextures[0].GetLength(0); i++)
			for (int j = 0; j < BuildingsTextures[0].GetLength(1); j++)
			{
				Image cur = UnityUtils.CloneUIElement(MiniMapBuildingsCellSurface.gameObject).GetComponent<Image>();
				BuildingsTextures[0][i, j].Apply();
				Sprite newBuildingSprite = Sprite.Create(BuildingsTextures[0][i, j], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), (int)pixelsPerTexture);
				buildingsSprites[0][i, j] = cur;
				cur.sprite = newBuildingSprite;

				cur = UnityUtils.CloneUIElement(MiniMapBiomsCellSurface.gameObject).GetComponent<Image>();
				BiomsTextures[0][i, j].Apply();
				newBuildingSprite = Sprite.Create(BiomsTextures[0][i, j], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), (int)pixelsPerTexture);
				biomsSprites[0][i, j] = cur;
				cur.sprite = newBuildingSprite;

				cur = UnityUtils.CloneUIElement(MiniMapBuildingsCellUnderground.gameObject).GetComponent<Image>();
				BuildingsTextures[1][i, j].Apply();
				newBuildingSprite = Sprite.Create(BuildingsTextures[1][i, j], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), (int)pixelsPerTexture);
				buildingsSprites[1][i, j] = cur;
				cur.sprite = newBuildingSprite;

				cur = UnityUtils.CloneUIElement(MiniMapBiomsCellUnderground.gameObject).GetComponent<Image>();
				BiomsTextures[1][i, j].Apply();
				newBuildingSprite = Sprite.Create(BiomsTextures[1][i, j], new Rect(0, 0, pixelsPerTexture, pixelsPerTexture), new Vector2(0.5f, 0.5f), (int)pixelsPerTexture);
				biomsSprites[1][i, j] = cur;
				cur.sprite = newBuildingSprite;
			}

		foreach (var o in Model.CurrentData.Zeppelins)
		{
			AddZeppelinToMap(o);
		}
		// The prototype cells are hidden once all clones exist.
		MiniMapBuildingsCellSurface.gameObject.SetActive(false);
		MiniMapBiomsCellSurface.gameObject.SetActive(false);
		
		MiniMapBuildingsCellUnderground.gameObject.SetActive(false);
		MiniMapBiomsCellUnderground.gameObject.SetActive(false);

		UpdateCorners();
		SetPlayerPoint();

		// Cleared because everything painted so far has been uploaded above.
		dirtyBuildingsMap = false;

		SetMapSize();

		ShowMiniMapLevel(Model.CurrentData.CurDepth);

		Model.WaitingProcessesAfterSave--;

		UpdateZeppelinsAndPlayerPoints();
	}

	bool dirtyBuildingsMap = true;

	/// <summary>
	/// Shows the surface or underground layer pair; any depth other than 0 or 1 hides both.
	/// </summary>
	public void ShowMiniMapLevel(int depth)
	{
		MiniMapBiomsSurface.gameObject.SetActive(depth == 0);
		MiniMapBuildingsSurface.gameObject.SetActive(depth == 0);

		MiniMapBiomsUnderground.gameObject.SetActive(depth == 1);
		MiniMapBuildingsUnderground.gameObject.SetActive(depth == 1);
	}

	public bool TerritoriesInited = false;

	/// <summary>
	/// Draws territory borders into one texture at map scale and uses it as the territories sprite.
	/// The first call creates the texture and may load it from the temp cache unless remake is set.
	/// A tile counts as a border when its left or lower neighbour has another territory id; after
	/// the first call only tiles flagged as borders last time are rechecked.
	/// </summary>
	public void RedrawTerritories(bool remake = false)
	{
		lastFullMap = null;
		if (!TerritoriesInited)
		{
			TerritoriesTexture = new Texture2D(Model.CurrentData.MapWidth * mapScale, Model.CurrentData.MapHeight * mapScale, territotyTextureFormat, false, false);
			TerritoriesTexture.anisoLevel = 0;
			TerritoriesTexture.filterMode = FilterMode.Point;
			TerritoriesTexture.wrapMode = TextureWrapMode.Clamp;
			TerritoriesByteDataLength = TerritoriesTexture.GetRawTextureData().Length;
			borderBetweenterriotiresTiles = new bool[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight];
		}

		if (!remake)
		{
			string uid = "TERRITORIES";
			if (ClientDataController.DoesTempFileExist(uid))
			{
				byte[] arr = ClientDataController.LoadTempFile(uid);
				if (arr != null)
					if (arr.Length > 0)
						if (TerritoriesByteDataLength == arr.Length)
						{
							TerritoriesTexture.LoadRawTextureData(arr);
						}
			}
		}
		Color empty = Color.white;
		empty.a = 0.0f;
		for (int i = 0; i < Model.CurrentData.MapWidth; i++)
			for (int j = 0; j < Model.CurrentData.MapHeight; j++)
			{
				int terID = Model.CurrentData.Territories[i, j];
				if (!TerritoriesInited || borderBetweenterriotiresTiles[i, j])
				{
					bool isBorder = false;
					// di and dj run over -1 and 0 only, and (-1, -1) is skipped, so a tile is
					// compared with itself, its left neighbour and its lower neighbour.
					for (int di = -1; di < 1; di++)
					{
						int cI = i + di;
						if (cI < 0)
							continue;
						if (cI >= Model.CurrentData.MapWidth)
							continue;
						for (int dj = -1; dj < 1; dj++)
						{
							int cJ = j + dj;
							if (cJ < 0)
								continue;
							if (cJ >= Model.CurrentData.MapHeight)
								continue;
							if (di < 0 && dj < 0)
								continue;

							if (terID != Model.CurrentData.Territories[cI, cJ])
							{
								isBorder = true;
								break;
							}
						}
						if (isBorder)
							break;
					}
					borderBetweenterriotiresTiles[i, j] = isBorder;
					if (isBorder)
					{
						Color col = Logic.GetUIColorAsNormalizaedFloat("TERRITORY_BORDER_PIXEL_COLOR");
						Color[] cols = new Color[mapScale * mapScale];
						for (int k = 0; k < cols.Length; k++)
							cols[k] = col;
						TerritoriesTexture.SetPixels(i * mapScale, j * mapScale, mapScale, mapScale, cols);
					}
					else
					{
						Color[] cols = new Color[mapScale * mapScale];
						for (int k = 0; k < cols.Length; k++)
							cols[k] = empty;
						TerritoriesTexture.SetPixels(i * mapScale, j * mapScale, mapScale, mapScale, cols);
					}
				}
			}

		TerritoriesTexture.Apply();
		Sprite newSP = Sprite.Create(TerritoriesTexture, new Rect(0, 0, Model.CurrentData.MapWidth * mapScale, Model.CurrentData.MapHeight * mapScale), new Vector2(0.5f, 0.5f), 1);
		MiniMapTerritories.sprite = newSP;
		TerritoriesInited = true;
		// Territories are drawn above the map layers, with the player marker above them.
		MiniMapTerritories.transform.SetAsLastSibling();
		PlayerPoint.transform.SetAsLastSibling();
	}

	/// <summary>
	/// World-space bottom-left corner and width of the container, cached per SizeId for marker
	/// placement.
	/// </summary>
	Dictionary<int, Pair<Vector3, float>> corner = new Dictionary<int, Pair<Vector3, float>>();

	/// <summary>
	/// Records the container's current corner and width under the current SizeId; it must run after
	/// a resize, or markers use the old geometry.
	/// </summary>
	public void UpdateCorners()
	{
		Vector3[] corners = MiniMapContainer.GetComponent<RectTransform>().GetWorldCorners();
		Vector2 SurfaceSize = new Vector2(corners[2].x - corners[1].x, corners[1].y - corners[0].y);
		if (!corner.ContainsKey(SizeId))
			corner.Add(SizeId, null);
		corner[SizeId] = new Pair<Vector3, float>(corners[0], SurfaceSize.x);
	}

	/// <summary>
	/// Places the player marker by dividing the player position by the larger map side and scaling
	/// by the cached width: position (64, 128) on a 256 map with width 300 lands 75 right and 150
	/// up from the corner.
	/// </summary>
	public void SetPlayerPoint()
	{
		if (!corner.ContainsKey(SizeId))
			UpdateCorners();

		float x = Model.CurrentData.PlayerPos.x;
		float y = Model.CurrentData.PlayerPos.y;
		Vector3 coords = new Vector3(x, y, 0);
		coords /= Mathf.Max(Model.CurrentData.MapWidth, Model.CurrentData.MapHeight);
		PlayerPoint.transform.position = corner[SizeId].First + coords * corner[SizeId].Second;
	}

	/// <summary>
	/// Places an airship marker along its current leg by interpolating between CurFrom and CurTo
	/// with GetCurTime, or at its coordinate when no path is set yet. Hidden markers are skipped,
	/// and NaN parts are zeroed.
	/// </summary>
	private void SetZeppelinPoint(Zeppelin z)
	{
		if (!ZeppelinsOnMap.ContainsKey(z))
			return;

		if (!corner.ContainsKey(SizeId))
			UpdateCorners();

		if (!ZeppelinsOnMap[z].gameObject.activeSelf)
			return;

		Vector3 coords = (Vector3)z.CurFrom + (Vector3)(z.CurTo - z.CurFrom) * z.GetCurTime();
		if (float.IsNaN(coords.x))
			coords.x = 0;
		if (float.IsNaN(coords.y))
			coords.y = 0;
		if (float.IsNaN(coords.z))
			coords.z = 0;

		if (!z.PathInited)
		{
			coords = z.Coordinate;
		}

		coords.z = 0;
		coords /= Mathf.Max(Model.CurrentData.MapWidth, Model.CurrentData.MapHeight);
		ZeppelinsOnMap[z].transform.position = corner[SizeId].First + coords * corner[SizeId].Second;
	}

	#endregion

	#region Objective likestuff

	/// <summary>
	/// Checks only the current objective; completion comes back through Model.OnObjectiveDone.
	/// </summary>
	public void CheckObjectives()
	{
		Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
	}

	/// <summary>
	/// Moves the model to the next open objective before any early exit, so the objective state
	/// advances even while the scene is being torn down or this view is inactive.
	/// </summary>
	void OnObjectiveDone(ObjectiveData objective)
	{
		ObjectiveData newObjective = null;

		Logic.TrySetCurrentObjective();
		while (Logic.TryDoneObjective(Model.CurrentData.CurrentObjective))
			Logic.TrySetCurrentObjective();
		newObjective = Model.CurrentData.CurrentObjective;

		if (Model.DestroyingScene)
			return;
		if (!gameObject.activeSelf)
			return;

		StartCoroutine(DrawObjectivesTransitionAndRecheck(objective, newObjective));
	}

	/// <summary>
	/// Shows the old objective's end message and the new one's start message, each only when the
	/// objective has AutoMessage or forced is set and the text is not empty. It waits for each
	/// message box to close, then checks objectives again. Concurrent calls poll every half second
	/// until the running one clears _isInProgress.
	/// </summary>
	System.Collections.IEnumerator DrawObjectivesTransitionAndRecheck(ObjectiveData oldObjective, ObjectiveData newObjective, bool forced = false)
	{
		while (_isInProgress)
		{
			yield return new WaitForSeconds(0.5f);
		}
		_isInProgress = true;
		if ((oldObjective != null) && (oldObjective.AutoMessage | forced) && !string.IsNullOrEmpty(oldObjective.MessageEnd))
		{
			Model.OnMessage.Invoke(oldObjective.MessageEnd);
			while (Model.IsMessageBoxOpened)
			{
				yield return new WaitForFixedUpdate();
			}
		}
		Redraw();
		if ((newObjective != null) && (newObjective.AutoMessage | forced) && !string.IsNullOrEmpty(newObjective.MessageStart))
		{
			// Recorded before Redraw so the info button hides for an objective whose message has
			// been shown.
			_readObjective = newObjective;
			Redraw();

			Model.OnMessage.Invoke(newObjective.MessageStart);
			while (Model.IsMessageBoxOpened)
			{
				yield return new WaitForFixedUpdate();
			}
		}
		// Checks again after the messages, since the new objective may already be satisfied.
		CheckObjectives();
		_isInProgress = false;
	}

	#endregion

	/// <summary>
	/// In tutorial mode both grid icons are hidden.
	/// </summary>
	public void UpdateGridEnabledVisual()
	{
		ChangeGridEnabled.gameObject.SetActive(Model.CurrentData.GridEnabled && !Model.IsTutorial);
		ChangeGridDisabled.gameObject.SetActive(!Model.CurrentData.GridEnabled && !Model.IsTutorial);
	}

	public void UpdateTransportersDrawEnabled()
	{
		TransportersModeEnabled.gameObject.SetActive(Model.DrawTransporterMode);
		TransportersModeDisabled.gameObject.SetActive(!Model.DrawTransporterMode);
	}

	/// <summary>
	/// The disabled blueprint icon is hidden in every case; the enabled one follows tutorial
	/// completion.
	/// </summary>
	public void UpdateBlueprintModeEnabled()
	{
		BlueprintModeEnabled.gameObject.SetActive(Model.CurrentData.TutorialDone);
		BlueprintModeDisabled.gameObject.SetActive(false);
	}

	public void UpdateMapStyleEnabled()
	{
		ChangeMapStyleEnabled.gameObject.SetActive(Model.ShowHybrid);
		ChangeMapStyleDisabled.gameObject.SetActive(!Model.ShowHybrid);
	}

	/// <summary>
	/// Also hides airship markers that are not on the displayed depth.
	/// </summary>
	public void UpdateMapLayerEnabled()
	{
		ChangeLayerButtonEnabled.gameObject.SetActive(Model.CurrentData.CurDepth == 0);
		ChangeLayerButtonDisabled.gameObject.SetActive(Model.CurrentData.CurDepth != 0);
		foreach (var v in ZeppelinsOnMap)
			v.Value.gameObject.SetActive(Model.CurrentData.CurDepth == v.Key.Coordinate.z);
	}

	public void UpdateZeppelinEnabled()
	{
		AirshipEnabled.gameObject.SetActive(Model.CurrentData.ShowZeppelinsState == 0);
		AirshipDisabled.gameObject.SetActive(Model.CurrentData.ShowZeppelinsState == 1);
		AirshipFullHidden.gameObject.SetActive(Model.CurrentData.ShowZeppelinsState == 2);
	}

	/// <summary>
	/// Recomputes the visibility and content of every HUD control from model state; it runs on each
	/// simulation tick and after objective changes.
	/// </summary>
	protected override void Redraw()
	{
		RemoveAllMarks.gameObject.SetActive(hasMarkedTerritory && Model.CurrentData.TutorialDone);
		AirshipShowHide.transform.parent.gameObject.SetActive(Model.CurrentData.ZeppelinInterfaceAvialable);
		Twitch.gameObject.SetActive(Model.GlobalData.LastSessionLaunchedWithTwitch);
		New.gameObject.SetActive(Model.CurrentData.GameType == "CAMPAIGN" && Model.CurrentData.ComicsesAvialable.Count > 0);
		Quantity.text = Model.CurrentData.ComicsesAvialable.Count.ToString();

		UpdateGridEnabledVisual();
		UpdateTransportersDrawEnabled();
		UpdateBlueprintModeEnabled();
		UpdateMapStyleEnabled();
		UpdateMapLayerEnabled();
		UpdateZeppelinEnabled();
		ChangeBlueprintMode.gameObject.SetActive(!Model.IsTutorial && Model.CurrentData.TutorialDone);
		PauseImg.gameObject.SetActive(!Model.IsTutorial && Model.CurrentData.ResearchPaused);

		CollectAll.gameObject.SetActive(Model.CurrentData.TutorialDone);

		objBack.gameObject.SetActive(false);
		OpenInventoryButton.transform.parent.gameObject.SetActive(!Model.IsTutorial && (Model.CurrentData.GameType != "CAMPAIGN" || Model.CurrentData.DoneObjectives.Count > 0));
		bool hasMonumuetForSure = Logic.HasMonumentOnMap();
		OpenWiki.transform.parent.gameObject.SetActive(!Model.IsTutorial && OpenInventoryButton.transform.parent.gameObject.activeSelf);
		OpenCharacter.transform.parent.gameObject.SetActive(!Model.IsTutorial && !Model.IsEditor && Model.CurrentData.TutorialDone);
		OpenMonumentButton.transform.parent.gameObject.SetActive(!Model.IsTutorial && (hasMonumuetForSure || Model.IsEditor));

		// Layer and map-style buttons need the TUNNEL research finished. The later checks override
		// in order: in tutorial a TUNNEL building is enough, the editor on a ruin-sized map turns
		// them off, and fast-feature starts require only tutorial completion.
		bool monumentWorking = false;
		BuildingData monument = Model.CurrentData.Researches.Find(r => r.Id == "TUNNEL");
		if (monument != null)
			if (monument.CurResearchProgress >= monument.ResearchCost)
				monumentWorking = true;
		if (Model.IsTutorial)
			monumentWorking = Model.CurrentData.BuildingsDict["TUNNEL"].Count > 0;
		if (Model.IsEditor && Model.CurrentData.MapWidth == Logic.RuinSize)
			monumentWorking = false;
		if (Model.CurrentData.FastFeaturesStart)
			monumentWorking = Model.CurrentData.TutorialDone;
		ChangeLayerButton.transform.parent.gameObject.SetActive(monumentWorking);
		ChangeMapStyle.transform.parent.gameObject.SetActive(monumentWorking);
		ChangeGrid.transform.parent.gameObject.SetActive(Model.CurrentData.DoneObjectives.Contains("BUILD_COTTON"));
		ChangeTransportersMode.transform.parent.gameObject.SetActive(Model.CurrentData.DoneObjectives.Contains("BUILD_TRANSPORTER"));
		_infoButton.gameObject.SetActive(false);

		if (Model.CurrentData.CurrentResearchId.Length > 0)
		{
			BuildingData research = Model.CurrentData.Researches.Find(r => r.Id == Model.CurrentData.CurrentResearchId);
			float CurrentResearchProgress = 0;
			float CurrentResearchCost = 0;

			if (research == null)
			{
				BuildingUpgrade research2 = Model.CurrentData.Upgrades.Find(r => r.Id == Model.CurrentData.CurrentResearchId);
				CurrentResearchProgress = research2.CurResearchProgress;
				CurrentResearchCost = research2.ResearchCost;
			}
			else
			{
				CurrentResearchProgress = research.CurResearchProgress;
				CurrentResearchCost = research.ResearchCost;
			}

			// Fill follows the visual research value, not the stored progress: 30 of 120 gives
			// 0.25. The pulsing starts only when stored progress exactly equals the cost.
			researchProgress.fillAmount = Model.CurrentResearchVisualValue / CurrentResearchCost;
			opacityProgress.enabled = CurrentResearchProgress == CurrentResearchCost;
			if (!opacityProgress.enabled)
				researchProgress.color = Color.white;
		}
		else
		{
			researchProgress.fillAmount = 0.0f;
		}

		if (Model.CurrentData.CurrentObjective != null && Model.CurrentData.GameType == "CAMPAIGN")
		{
			if (Model.CurrentData.CurrentObjective.Text != null && Model.CurrentData.CurrentObjective.Text.Length > 0)
			{
				if (Model.CurrentData.FastFeaturesStart)
				{
					_objective.text = TextResources.GetString(Model.CurrentData.CurrentObjective.FastStartText);
					objectiveIcon.sprite = Logic.GetSprite(Model.CurrentData.CurrentObjective.FastIconPath);
				}
				else
				{
					_objective.text = TextResources.GetString(Model.CurrentData.CurrentObjective.Text);
					objectiveIcon.sprite = Logic.GetSprite(Model.CurrentData.CurrentObjective.IconPath);
				}
				objectiveTooltip.enabled = Model.CurrentData.CurrentObjective.TooltipKey.Length > 0;
				objectiveTooltip.Key = Model.CurrentData.CurrentObjective.TooltipKey;

				// The counter shows only when more than one backpack item is required; the text is
				// pocket count over required count.
				ObjectiveCou.gameObject.SetActive(Model.CurrentData.CurrentObjective.BackpackItemCount > 1);
				ObjectiveCou.text = Model.CurrentData.PlayerPocket.CountAtLeastQuality(Model.CurrentData.CurrentObjective.BackpackItem) + "/" + Model.CurrentData.CurrentObjective.BackpackItemCount;

				FullObjectiveIcon.gameObject.SetActive(false);
				// Research objectives show the hidden icon of the first comma-separated building
				// underneath its real icon, whose fill LateUpdate drives.
				if (Model.CurrentData.CurrentObjective.ResearchId.Length > 0)
				{
					string building = Model.CurrentData.CurrentObjective.ResearchId.Split(',')[0];
					FullObjectiveIcon.gameObject.SetActive(true);
					objectiveIcon.sprite = Logic.GetBuildingIcon(building + "_HIDDEN");
					FullObjectiveIcon.sprite = Logic.GetBuildingIcon(building);
				}

				objBack.gameObject.SetActive(_objective.text.Length > 0);
				if (!Model.CurrentData.CurrentObjective.AutoMessage)
				{
					// Objectives without automatic messages get an info button until their start
					// message has been shown.
					_infoButton.gameObject.SetActive((_readObjective == null) || (_readObjective.Id != Model.CurrentData.CurrentObjective.Id));
				}
			}
			else
			{
				_objective.text = "";
				objBack.gameObject.SetActive(false);
				_infoButton.gameObject.SetActive(false);
			}
		}
		else
		{
			_objective.text = string.Empty;
			objBack.gameObject.SetActive(false);
		}

		// Editor and tutorial overrides run last so they win over the visibility set above.
		if (Model.IsEditor)
		{
			OpenInventoryButton.gameObject.SetActive(false);
			OpenWiki.gameObject.SetActive(false);
			OpenMonumentButton.gameObject.SetActive(true);
		}
		if (Model.IsTutorial)
		{
			OpenInventoryButton.gameObject.SetActive(false);
			OpenWiki.gameObject.SetActive(false);
			OpenMonumentButton.gameObject.SetActive(false);
			_objective.gameObject.SetActive(false);
			objBack.gameObject.SetActive(false);
			_infoButton.gameObject.SetActive(false);

		}
	}

	/// <summary>
	/// Each frame while the objective panel is visible: hides it once the tutorial is done,
	/// otherwise updates the item count and fills the objective icon with the research progress of
	/// its first building, full when another research is running.
	/// </summary>
	private void LateUpdate()
	{
		if (Model.CurrentData == null || objBack == null || !objBack.gameObject.activeInHierarchy)
			return;
		if (Model.CurrentData.TutorialDone)
		{
			objBack.gameObject.SetActive(false);
			return;
		}
		if (Model.CurrentData.CurrentObjective != null && Model.CurrentData.GameType == "CAMPAIGN" && Model.CurrentData.CurrentObjective.Text != null && Model.CurrentData.CurrentObjective.Text.Length > 0 && Model.CurrentData.CurrentObjective.ResearchId.Length > 0)
		{
			string building = Model.CurrentData.CurrentObjective.ResearchId.Split(',')[0];
			if (Model.CurrentData.CurrentObjective.BackpackItem.Length > 0)
			{
				ObjectiveCou.text = Model.CurrentData.PlayerPocket.CountAtLeastQuality(Model.CurrentData.CurrentObjective.BackpackItem) + "/" + Model.CurrentData.CurrentObjective.BackpackItemCount;
			}
			if (Model.CurrentData.CurrentResearchId == building)
			{
				BuildingData researchLocal = Model.CurrentData.Researches.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
				FullObjectiveIcon.fillAmount = Model.CurrentResearchVisualValue / researchLocal.ResearchCost;
			}
			else
			{
				FullObjectiveIcon.fillAmount = 1.0f;
			}
		}
	}
}
