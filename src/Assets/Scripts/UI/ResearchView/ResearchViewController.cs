/*
 * Drives the research window: it holds the scene objects for the research tree, the selected
 * item's details panel, the stats graphs and the buttons that switch to sibling views, each found
 * by the path in its SceneBind attribute. Selection state is shared across methods:
 * Model.SelectedResearch picks the research, SelectedUpgrade narrows it to one of that research's
 * upgrades, and SelectedGp is the fallback for the developer shortcut when no upgrade is chosen.
 * The Open methods swap which child view is visible by hiding Stats and the tree panel, disabling
 * every other view and enabling one. OpenDormintory and OpenZeppelinRoutes first open the research
 * window if it is inactive. The click handlers write straight into Model.CurrentData and then
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class ResearchViewController : ActiveComponent
{
    [SceneBind("Panel/ResearchTree/Scroll View/Viewport/Content", true)]
    private RectTransform content;
    /// <summary>
    /// The Item prototype sits under the Content path bound above, so the research buttons built
    /// from it share the tree's content transform.
    /// </summary>
    [SceneBind("Panel/ResearchTree/Scroll View/Viewport/Content/Item", true)]
    public ResearchButton ButtonPrototypeResearch;

    private Vector2 defaultSize;

    [SceneBind("Panel/Articles")] protected Transform _articles;
    [SceneBind("Panel/Articles/Paused")] protected Transform Paused;
    [SceneBind("Panel/Articles/ResearchPauseBtn")] protected Button ResearchPauseBtn;
    [SceneBind("Panel/Articles/ResearchPauseBtn/Continue")] protected RectTransform ResearchPauseBtnContinue;
    [SceneBind("Panel/Articles/ResearchPauseBtn/Pause")] protected RectTransform ResearchPauseBtnPause;

    [SceneBind("Panel/Articles/WarningText")] protected TMP_Text warningText;

    [SceneBind("Panel/ResearchTree/Scroll View/Viewport/Content/ConnectionsContainer")] public RectTransform ConnectionsContainer;
    [SceneBind("Panel/ResearchTree/Scroll View/Viewport/Content/SecondaryConnectionsContainer")] public RectTransform SecondaryConnectionsContainer;

    [SceneBind("Panel/ObjectDetails/LeftBackground")]
    private RectTransform leftGPObject;
    [SceneBind("Panel/ObjectDetails/LeftBackground/Icon")]
    private Image leftGPIcon;
    /// <summary>
    /// leftGPIcon and leftGPTooltip bind the same path, so one scene object supplies both its Image
    /// and its TooltipHelper.
    /// </summary>
    [SceneBind("Panel/ObjectDetails/LeftBackground/Icon")]
    private TooltipHelper leftGPTooltip;

    [SceneBind("Panel/ObjectDetails/PreviewBackground/Icon")]
    private Image _preview;
    /// <summary>
    /// Four fields (_preview, previewTooltip, toWikiPreview, toWikiBtn) bind the same preview Icon
    /// path, each taking a different component from that one object.
    /// </summary>
    [SceneBind("Panel/ObjectDetails/PreviewBackground/Icon")]
    private TooltipHelper previewTooltip;
    [SceneBind("Panel/ObjectDetails/PreviewBackground/Icon")]
    private WikiHelper toWikiPreview;
    [SceneBind("Panel/ObjectDetails/PreviewBackground/Icon")]
    private Button toWikiBtn;


    /// <summary>
    /// ToWikiInfo is a child of the preview icon, so it is hidden along with the icon's parent.
    /// </summary>
    [SceneBind("Panel/ObjectDetails/PreviewBackground/Icon/ToWiki")]
    private Transform ToWikiInfo;

    [SceneBind("Panel/ObjectDetails")]
    private Transform objectDetails;
    [SceneBind("Panel/ObjectDetails/Survey")]
    private Button Survey;
    [SceneBind("Panel/ObjectDetails/MinorBackground")] 
    private RectTransform MinorGPObj;
    [SceneBind("Panel/ObjectDetails/MinorBackground/Icon")] 
    private Image MinorBackgroundIcon;
    /// <summary>
    /// Unlike the preview, the minor icon's WikiHelper is taken from its ToWiki child, while its
    /// Image and TooltipHelper come from the Icon itself.
    /// </summary>
    [SceneBind("Panel/ObjectDetails/MinorBackground/Icon/ToWiki")] 
    private WikiHelper MinorBackgroundToWiki;
    [SceneBind("Panel/ObjectDetails/MinorBackground/Icon")] 
    private TooltipHelper MinorBackgroundTooltip;

    [SceneBind("Panel/ObjectDetails/Comics")] 
    private Button Comics;

    [SceneBind("Panel/ObjectDetails/DevResearch")]
    private Button DevResearch;

    [SceneBind("Panel/ObjectDetails/ResearchHead")]
    private Transform ResearchHead;
    [SceneBind("Panel/ObjectDetails/ResearchHead/Upgrade")]
    private Transform UpgradeHead;
    [SceneBind("Panel/ObjectDetails/ResearchHead/Upgrade/UpgradesCategory/CategoryPrototype")]
    private Image UpgradeCategoryPrototype;


    [SceneBind("Panel/ObjectDetails/ResearchHead/Upgrade/UpgradesCategory/Complexity")]
    private TMP_Text UpgradeComplexity;

    [SceneBind("Panel/ObjectDetails/ResearchHead/Research")]
    private Transform ResearchNonUpgradeHead;


    [SceneBind("Panel/ObjectDetails/UpgradesContainer")]
    private Transform UpgradesContainer;

    private bool needToReInitTree = false;
    private bool dirtyView;

    [SceneBind("Panel/ObjectDetails/MLCapacity")]
    private Transform MLCapacity;
    [SceneBind("Panel/ObjectDetails/MLCapacity/CapacityText")]
    private TMP_Text CapacityText;

    [SceneBind("Panel/ObjectDetails/UpgradesContainer/UpgradePrototype")]
    private RectTransform UpgradePrototype;

    [SceneBind("Panel/ObjectDetails/ResearchComplexity")]
    private RectTransform ResearchComplexity;

    [SceneBind("Panel/ObjectDetails/ResearchComplexity/Fields/FieldPrototype")]
    private RectTransform FieldPrototype;

    [SceneBind("Panel/Articles/AddResearch")]
    private Toggle AddResearch;

    [SceneBind("Panel/ObjectDetails/ResearchComplexity/ComplexityValue")]
    private TMP_Text ComplexityValue;

    [SceneBind("Panel/ObjectDetails/Description")]
    private TMP_Text _previewDescription;

    [SceneBind("Panel/ObjectDetails/Description_ML")]
    private TMP_Text _previewDescriptionML;

    [SceneBind("Panel/ObjectDetails/Milestones")]
    private RectTransform Milestones;

    [SceneBind("Panel/ObjectDetails/Milestones/UnlockDescriprion")]
    private TMP_Text MilestonesUnlockDescriprion;

    [SceneBind("Panel/ObjectDetails/Milestones/ReceivedKnowledgeText")]
    private TMP_Text ReceivedKnowledgeText;

    [SceneBind("Panel/ObjectDetails/Milestones/DrKatzWorkingText")]
    private TMP_Text DrKatzWorkingText;

    [SceneBind("Panel/ObjectDetails/Milestones/CatsKnowledges")]
    private RectTransform CatsKnowledges;

    [SceneBind("Panel/ObjectDetails/Milestones/CatsKnowledges/KnowledgePrototype")]
    private RectTransform KnowledgePrototype;

    [SceneBind("Panel/ObjectDetails/Milestones/HelpDrKatzText")]
    private RectTransform HelpDrKatzText;

    [SceneBind("Panel/ObjectDetails/Milestones/ResearchProgress")]
    private RectTransform MilestoneProgress;

    [SceneBind("Panel/ObjectDetails/Milestones/ResearchProgress/PointPrototype")]
    private RectTransform MilestoneProgressPointPrototype;


    [SceneBind("Panel/ObjectDetails/Name")]
    private TMP_Text _previewName;
    [SceneBind("Panel/ObjectDetails/ObjectText")]
    private TMP_Text objectText;
    [SceneBind("Panel/ObjectDetails/CraftCost/CraftPrototype")]
    private RectTransform craftPrototype;

    [SceneBind("Panel/Articles/CurrentResText")]
    protected TMP_Text currentResText;


    [SceneBind("Panel/Articles/ResearchProgress/Fill Area/Progress")]
    protected TMP_Text _researchProgress;

    [SceneBind("Panel/Articles/ArticleProgress/Fill Area/Progress")]
    protected TMP_Text _articleProgress;

    [SceneBind("Panel/Articles/ResearchProgress")]
    protected Slider _researchProgressSlider;
    [SceneBind("Panel/Articles/CatResearchProgress")]
    protected Slider _catResearchProgressSlider;
    [SceneBind("Panel/Articles/CatResearchProgress/Fill Area/Progress")]
    protected TMP_Text _catResearchProgress;

    [SceneBind("Panel/ObjectDetails/ResearchProgress/Fill Area/Progress")]
    protected TMP_Text _previewProgress;
    [SceneBind("Panel/ObjectDetails/ResearchProgress")]
    protected Slider _previewProgressSlider;
    [SceneBind("Panel/ObjectDetails/CatResearchProgress")]
    protected Slider _previewCatProgressSlider;
    [SceneBind("Panel/ObjectDetails/CatResearchProgress/Fill Area/Progress")]
    protected TMP_Text _previewCatProgress;
    [SceneBind("Panel/ObjectDetails/ResearchProgress/Fill Area/Fill")]
    protected Image _previewProgressSliderFill;
    [SceneBind("Panel/ObjectDetails/ResearchProgress/Handle Slide Area/Handle")]
    protected Image _previewProgressSliderHandle;
    [SceneBind("Panel/ObjectDetails/BaseResearch")]
    protected RectTransform BaseResearch;
    [SceneBind("Panel/ObjectDetails/Upgrade")]
    protected RectTransform Upgrade;
    [SceneBind("Panel/ObjectDetails/Upgrade/Research")]
    protected Button UpgradeResearchBtn;
    [SceneBind("Panel/ObjectDetails/Upgrade/QueueLayer")]
    protected RectTransform UpgradeQueueLayer;
    [SceneBind("Panel/ObjectDetails/Upgrade/AddToQueue")]
    protected Button UpgradeAddToQueue;
    [SceneBind("Panel/ObjectDetails/Upgrade/QueueLayer/AddToResearch")]
    protected Button UpgradeAddAndSetToResearchQueue;
    [SceneBind("Panel/ObjectDetails/Upgrade/QueueLayer/SetResearch")]
    protected Button UpgradeSetResearch;
    [SceneBind("Panel/ObjectDetails/BaseResearch/Research")]
    protected Button researchBtn;
    [SceneBind("Panel/ObjectDetails/ResearchCompletText")]
    protected TMP_Text researchCompleted;
    [SceneBind("Panel/ObjectDetails/CubeRequiredText")]
    protected TMP_Text CubeRequiredText;
    [SceneBind("Panel/ObjectDetails/ResearchInProgress")]
    protected Image researchInProgress;
    [SceneBind("Panel/ObjectDetails/BaseResearch/AddToQueue")]
    protected Button AddToQueue;
    [SceneBind("Panel/ObjectDetails/AddedToQueue")]
    protected RectTransform AddedToQueue;
    [SceneBind("Panel/ObjectDetails/BaseResearch/QueueLayer")]
    protected RectTransform QueueLayer;
    [SceneBind("Panel/ObjectDetails/BaseResearch/QueueLayer/AddToResearch")]
    protected Button AddToResearchQueue;
    [SceneBind("Panel/ObjectDetails/BaseResearch/QueueLayer/SetResearch")]
    protected Button AddToResearchQueueSetResearch;
    [SceneBind("Panel/ObjectDetails/BaseResearch/QueueLayer/SetResearch/Text")]
    protected TMP_Text AddToResearchQueueSetResearchText;
    [SceneBind("Panel/Articles/Name")]
    protected TMP_Text _name;
    [SceneBind("Panel/Articles/Icon")]
    protected Image icon;
    [SceneBind("Panel/Articles/Icon/Back")]
    protected Image BackType;
    [SceneBind("Panel/Articles/Icon/Back/Type")]
    protected Image Type;
    [SceneBind("Panel/Articles/Icon")]
    protected TooltipHelper iconTooltip;
    [SceneBind("Panel/Articles/Lab/LabImg")]
    protected Image labIcon;
    [SceneBind("Panel/Articles/Lab/Cou")]
    protected TMP_Text labCou;

    [SceneBind("Stats/Clear")]
    protected Button ClearGraphs;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect")]
    protected VerticalLayoutGroup graphPanelGroup;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect")]
    protected RectTransform graphPanelRect;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemType")]
    protected RectTransform graphGroupPrototype;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/GeneralBtn")]
    protected Button GeneralBtn;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemsBtn")]
    protected Button ItemsBtn;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemsCategory")]
    protected RectTransform ItemsCategory;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemsCategory/CategoryFood")]
    protected Toggle CategoryFood;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemsCategory/CategoryMaterials")]
    protected Toggle CategoryMaterials;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemsCategory/CategoryEssential")]
    protected Toggle CategoryEssential;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemsCategory/CategoryLuxury")]
    protected Toggle CategoryLuxury;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/ItemsCategory/CategoryTech")]
    protected Toggle CategoryTech;
    [SceneBind("Stats/GraphPanel/Viewport/CategoriesSelect/CatsBtn")]
    protected Button CatsBtn;
    [SceneBind("Stats/ProblemsBtn")]
    protected Button ProblemsBtn;
    [SceneBind("Stats/ProblemsBtn/ProblemsReportText")]
    protected TMP_Text ProblemsReportText;
    [SceneBind("Stats/ProblemsReportContainer")]
    protected RectTransform ProblemsReportContainer;
    [SceneBind("Stats/ProblemsReportContainer/Viewport/Content")]
    protected RectTransform reportContent;
    [SceneBind("Stats/ProblemsReportContainer/Viewport/Content/ProblemsReportPrototype")]
    protected RectTransform problemsReportPrototype;

    private Dictionary<string, List<RectTransform>> StatsGroupsByType;
    private Dictionary<string, Dictionary<GameObject, Transform>> StatsGroupsGridsByType;
    [SceneBind("Stats/PercGrid")]
    protected RectTransform PercGrid;
    [SceneBind("Stats/AbsGraph")]
    protected RectTransform AbsGraph;
    [SceneBind("Stats/AbsGraph/ZeroLine")]
    protected RectTransform AbsZeroLine;
    [SceneBind("Stats/AbsGraph/MaxBack")]
    protected Image MaxBack;
    [SceneBind("Stats/AbsGraph/Max")]
    protected TMP_Text Max;
    [SceneBind("Stats")]
    protected RectTransform Stats;
    [SceneBind("Panel")]
    protected RectTransform ResearchTree;
    [SceneBind("Panel/ResearchTree/Cubes")]
    protected RectTransform CubesRoot;
    [SceneBind("Panel/UseCube")]
    public RectTransform UseCube;
    [SceneBind("Panel/UseCube/UseCubePanel/BackTextLayers/Accept")]
    public Button UseCubeAccept;
    [SceneBind("Panel/UseCube/UseCubePanel/BackTextLayers/NoAccept")]
    public TooltipHelper NoCubeText;
    [SceneBind("Panel/UseCube/UseCubePanel/BackTextLayers/NoTerritoriesText")]
    public TMP_Text NoTerritoriesText;
    [SceneBind("Panel/UseCube/UseCubePanel/DevCube")]
    public Button DevCube;
    [SceneBind("Panel/UseCube/UseCubePanel/BackTextLayers/MarkTerritories")]
    public Button MarkTerritories;
    [SceneBind("Panel/UseCube/UseCubePanel/BackTextLayers/NoMarkTerritories")]
    public RectTransform NoMarkTerritories;
    [SceneBind("Panel/UseCube/UseCubePanel/CubeImage")]
    public Image CubeImage;
    [SceneBind("Panel/UseCube/UseCubePanel/Exit")]
    public Button UseCubeExit;
    [SceneBind("Panel/ResearchTree/Cubes/CubePrototype")]
    protected RectTransform CubePrototype;
    [SceneBind("Stats/Norm")]
    protected Toggle Norm;
    [SceneBind("ToResearch")]
    protected Button ToResearchBtn;
    [SceneBind("ToTavern")]
    protected Button ToTavernBtn;
    [SceneBind("ToHostel")]
    protected Button ToHostelBtn;
    [SceneBind("ToStory")]
    protected Button ToStoryBtn;
    [SceneBind("ToTrading")]
    protected Button ToTradingBtn;
    [SceneBind("TradingLock")]
    protected TooltipHelper TradingLock;
    [SceneBind("ToStory/New")]
    protected RectTransform ToStoryNew;
    [SceneBind("ToStory/New/Quantity")]
    protected TMP_Text NewComicsesQuantity;
    [SceneBind("StatsLock")]
    protected TooltipHelper StatsLock;
    [SceneBind("HostelLock")]
    protected RectTransform HostelLock;
    [SceneBind("TavernLock")]
    protected RectTransform TavernLock;
    [SceneBind("ToStats")]
    protected Button ToStatsBtn;
    [SceneBind("ToRoutes")]
    protected Button ToRoutesBtn;
    [SceneBind("ToRoutes")]
    protected TooltipHelper ToRoutesTooltip;
    [SceneBind("ToRoutes/Lock")]
    protected RectTransform Lock;

    [SceneBind("Stats/AbsGraph/Legend/LegendPrototype")]
    protected RectTransform legendProrotype;

    [SceneBind("Panel/Header/Title")]
    protected TMP_Text title;
    [SceneBind("Panel/Header/Wiki")]
    protected WikiHelper wiki;

    [SceneBind("Tavern", true)]
    public TavernViewController TavernView;

    [SceneBind("Hostel", true)] public DormitoryViewController DormitoryView;

    [SceneBind("Story", true)]
    public StoryViewController StoryView;

    [SceneBind("Trading", true)]
    public TradingViewController TradingView;
    [SceneBind("RoutesController", true)] 
    public RoutesController RoutesController;
    [SceneBind("Exit")]
    protected Button exitBtn;
    /// <summary>
    /// SetSelectedUpgrade stores an upgrade here only when it is unlocked and not yet researched;
    /// UpdateSelectedUpgrade may store the first eligible child upgrade of the selected research.
    /// Null means no upgrade is chosen, and DevResearchClick then falls through to SelectedGp.
    /// </summary>
    private BuildingUpgrade SelectedUpgrade;
    /// <summary>
    /// DevResearchClick reads this only when SelectedUpgrade is null.
    /// </summary>
    public GlobalProgressionPoint SelectedGp;
    /// <summary>
    /// ResearchPauseChanged sets this after each pause toggle; no code in this file clears it.
    /// </summary>
    public bool PauseDisabledThisTick = false;
    /// <summary>
    /// Selects an upgrade and refreshes the panel. A locked or already researched upgrade is
    /// rejected: the selection is recalculated from the current research instead and the cat
    /// progress sliders are hidden.
    /// </summary>
    public void SetSelectedUpgrade(BuildingUpgrade up)
    {
        Survey.gameObject.SetActive(false);
        // For example, clicking a researched upgrade does not select it. UpdateSelectedUpgrade
        // then picks the first still-open child upgrade, or none.
        if (!up.IsUnlocked() || up.IsResearched())
        {
            UpdateSelectedUpgrade();
            // LateUpdate is called here by hand, so its drawing runs within this call.
            LateUpdate();
            // Because these sliders are hidden after LateUpdate, they end up hidden whatever
            // LateUpdate set.
            _catResearchProgressSlider.gameObject.SetActive(false);
            _previewCatProgressSlider.gameObject.SetActive(false);
            return;
        }
        // The selection is stored before HideMilestoneUI and LateUpdate run, so both work with the
        // new upgrade.
        SelectedUpgrade = up;
        Sound.Play("SELECT_SOUND", SoundGroup.UI);
        HideMilestoneUI();
        LateUpdate();
    }
    /// <summary>
    /// Switches the details panel from the milestone layout to the plain preview. It shows the
    /// description, preview icon and both progress sliders, and hides the milestones, the ML
    /// description, the survey button and the left and minor icons. Both selection paths call this
    /// when an upgrade becomes selected.
    /// </summary>
    public void HideMilestoneUI()
    {
        Survey.gameObject.SetActive(false);
        Milestones.gameObject.SetActive(false);
        _previewDescription.gameObject.SetActive(true);
        _previewDescriptionML.gameObject.SetActive(false);
        _preview.transform.parent.gameObject.SetActive(true);
        _previewProgressSlider.gameObject.SetActive(true);
        _previewCatProgressSlider.gameObject.SetActive(true);
        leftGPObject.gameObject.SetActive(false);
        MinorGPObj.gameObject.SetActive(false);
    }
    /// <summary>
    /// Picks the upgrade to show for the selected research. That is the first entry in
    /// Model.CurrentData.Upgrades whose ParentId matches the research and that is visible, unlocked
    /// and not researched, and only once the research itself is researched.
    /// </summary>
    public void UpdateSelectedUpgrade()
    {
        // Clearing first means each early return leaves no upgrade selected.
        SelectedUpgrade = null;
        if (Model.SelectedResearch == null)
            return;
        if (!Model.SelectedResearch.IsResearched())
            return;
        
        foreach (var u in Model.CurrentData.Upgrades)
        {
            // Example: if the children are A (researched), B (hidden), C and D (both open), the
            // loop skips A and B and stops at C.
            if (!u.Hidden && u.ParentId == Model.SelectedResearch.Id && !u.IsResearched() && u.IsUnlocked())
            {
                SelectedUpgrade = u;
                HideMilestoneUI();
                // The break keeps the first match, so list order decides which upgrade is shown.
                break;
            }
        }
    }
    /// <summary>
    /// Toggles one item category in the active stats set. A category already present is removed,
    /// and an absent one is added. Either way the graphs are redrawn, so two clicks on the same
    /// toggle restore the original set.
    /// </summary>
    void ItemsStatsCategoryChanged(string category)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        if (ActiveItemsStatsCetegories.Contains(category))
        {
            ActiveItemsStatsCetegories.Remove(category);
            RedrawStats();
        }
        else
        {
            ActiveItemsStatsCetegories.Add(category);
            RedrawStats();
        }
    }
    private int replaceGraphId;
    bool showCatsStats = false;
    bool showItemsStats = false;
    private int otherStatsLines = 0;
    private float defaultHeightForStats = 0;
    private bool changingAnotherToggle;
    private bool dirtyStatsPosition;
    private float maxSum;
    private Vector3[] corners;
    private bool redrawGraphsOvertimeRunning;
    private float globalScale;
    protected Monument _building;
    private float barChange;
    /// <summary>
    /// Shows the tavern by hiding Stats and the research tree panel, disabling every other view and
    /// enabling TavernView. Unlike OpenDormintory, it does not first make sure the research window
    /// is active.
    /// </summary>
    public void OpenTavern()
    {
        Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
        Stats.gameObject.SetActive(false);

        UpdateStoryCounter();

        ResearchTree.gameObject.SetActive(false);
        DormitoryView.Disable();
        StoryView.Disable();
        TradingView.Disable();
        TavernView.Enable();
        RoutesController.Disable();

        // Info popups are dismissed only after the views have been swapped.
        Controller.TryDisableInfos();
    }
    /// <summary>
    /// Same swap as OpenTavern, with StoryView as the one enabled view. The story counter is
    /// refreshed before the swap.
    /// </summary>
    public void OpenStory()
    {
        Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
        UpdateStoryCounter();
        Stats.gameObject.SetActive(false);
        ResearchTree.gameObject.SetActive(false);

        TavernView.Disable();
        DormitoryView.Disable();
        StoryView.Enable();
        Controller.TryDisableInfos();

        TradingView.Disable();
        RoutesController.Disable();
    }
    /// <summary>
    /// If the research window is inactive, all windows are closed and the research window opened
    /// before the dormitory is switched on. OpenTavern and OpenStory skip this step.
    /// </summary>
    public void OpenDormintory()
    {
        if (!Controller.ResearchView.gameObject.activeSelf)
        {
            Controller.CloseWindows();
            Controller.OpenResearch();
        }

        UpdateStoryCounter();
        Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
        Stats.gameObject.SetActive(false);

        ResearchTree.gameObject.SetActive(false);
        TavernView.Disable();
        DormitoryView.Enable();
        RoutesController.Disable();
        StoryView.Disable();
        TradingView.Disable();

        Controller.TryDisableInfos();
    }

    /// <summary>
    /// Does nothing, not even the sound, while ZeppelinInterfaceAvialable is false. Otherwise it
    /// follows the dormitory pattern: it ensures the research window is open, hides the other views
    /// and enables the routes controller.
    /// </summary>
    public void OpenZeppelinRoutes()
    {
        if (!Model.CurrentData.ZeppelinInterfaceAvialable)
            return;
        if (!Controller.ResearchView.gameObject.activeSelf)
        {
            Controller.CloseWindows();
            Controller.OpenResearch();
        }

        UpdateStoryCounter();
        Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
        Stats.gameObject.SetActive(false);
        
        ResearchTree.gameObject.SetActive(false);
        TavernView.Disable();
        DormitoryView.Disable();
        StoryView.Disable();
        TradingView.Disable();
        RoutesController.Enable();
        Controller.TryDisableInfos();
    }
    /// <summary>
    /// The toggle's value is written directly into the save data, with no redraw.
    /// </summary>
    void AddBadResearchersChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.CurrentData.AddBadResearchers = value;
    }
    /// <summary>
    /// A developer shortcut that completes something at once. The checks run in order: first the
    /// selected research, if it is the one currently being researched; otherwise the selected
    /// upgrade, if it is current; otherwise SelectedGp, when no upgrade is selected. A selected but
    /// non-current research or upgrade does nothing.
    /// </summary>
    void DevResearchClick()
    {
        if (Model.SelectedResearch != null)
        {
            // The research branch is skipped when the current research id belongs to a building
            // upgrade in the static data, so an upgrade in progress is handled by the upgrade
            // branch below.
            if (ActiveComponent.StaticData.BuildingsUpgrades.Find(u => u.Id == Model.CurrentData.CurrentResearchId) == null)
                if (Model.SelectedResearch.Id == Model.CurrentData.CurrentResearchId)
                {
                    var indexOfSelected = Model.CurrentData.Researches.FindIndex(r => r.Id == Model.SelectedResearch.Id);
                    // Filling progress up to ResearchCost stands in for finishing the research.
                    Model.CurrentData.Researches[indexOfSelected].CurResearchProgress = Model.CurrentData.Researches[indexOfSelected].ResearchCost;


                    // A missing entry is created with 10 and then gets 10 more, so it ends at 20.
                    // An existing entry of 5 becomes 15.
                    if (!Model.CurrentData.CraftedBuildings.ContainsKey(Model.SelectedResearch.Id))
                        Model.CurrentData.CraftedBuildings.Add(Model.SelectedResearch.Id, 10);
                    Model.CurrentData.CraftedBuildings[Model.SelectedResearch.Id] += 10;
                    Model.OnCraftedBuildingsUpdated.Invoke();

                    // Only researches without the UPGRADE category are added to the wiki's
                    // unlocked buildings.
                    if (!Model.SelectedResearch.Categories.Contains("UPGRADE"))
                        Model.CurrentData.UnlockedWikiBuildings.Add(Model.SelectedResearch.Id);
                    StopResearch(true);
                    Redraw();
                    // The ML capacity bonus is applied after Redraw, so the redraw above still
                    // shows the old maximum.
                    Model.CurrentData.MaxMLCapacity += Model.SelectedResearch.AddMaxMLCapacity;
                    // Each research button is forced to redraw so that newly unlocked neighbours
                    // update too.
                    for(int i = 0; i < ResearchBtns.Count; i++)
                    {
                        ResearchBtns[i].ForceRedraw();
                    }
                    // The cached blueprint list is dropped, so the next read has to rebuild it
                    // with the new research included.
                    Logic.CachedUnlockedBlueprints = null;
                    return;
                }
        }
        // With no upgrade selected, the shortcut finishes the selected global progression point
        // instead. Its CurValue is raised to MajorValue before ApplyGlobalProgression runs, so
        // that call sees the finished value.
        if (SelectedUpgrade == null)
        {
            if (SelectedGp == null)
                return;
            SelectedGp.CurValue = SelectedGp.MajorValue;
            Logic.ApplyGlobalProgression(SelectedGp);
            Logic.CachedUnlockedBlueprints = null;
            return;
        }
        // An upgrade is completed only when it is the current research; selecting a queued upgrade
        // and clicking has no effect.
        if(SelectedUpgrade.Id == Model.CurrentData.CurrentResearchId)
        {
            var indexOfSelected = Model.CurrentData.Upgrades.FindIndex(r => r.Id == SelectedUpgrade.Id);
            Model.CurrentData.Upgrades[indexOfSelected].CurResearchProgress = Model.CurrentData.Upgrades[indexOfSelected].ResearchCost;
            Model.CurrentData.UnlockedUpgrades.TryAdd(SelectedUpgrade.Id);
            StopResearch(true);
            Redraw();
            Logic.CachedUnlockedBlueprints = null;
        }
    }

    /// <summary>
    /// Makes the selected research the current one; a null selection is ignored.
    /// </summary>
    void AddResearchClick()
    {
        if (Model.SelectedResearch != null)
            SetCurrentResearch(Model.SelectedResearch.Id);
    }
    /// <summary>
    /// Same as AddResearchClick, but for the selected upgrade's id.
    /// </summary>
    void AddResearchUpgradeClick()
    {
        if (SelectedUpgrade != null)
            SetCurrentResearch(SelectedUpgrade.Id);
    }
    /// <summary>
    /// Flips the pause flag rather than reading a control's value, so each click toggles it.
    /// PauseDisabledThisTick records that the state changed during this tick, and the button is
    /// redrawn to show the new state.
    /// </summary>
    void ResearchPauseChanged()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Model.CurrentData.ResearchPaused = !Model.CurrentData.ResearchPaused;
        PauseDisabledThisTick = true;
        RedrawResearchPauseBtn();
    }

    private bool normalization = false;


}
