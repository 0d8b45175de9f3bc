/*
 * Drives the research window: OnInit wires every button, toggle and model event, clones one cube
 * icon per cat archive category, collects graph colours and seeds the sub-views. Navigation
 * methods such as ToStats, OpenResearch and OpenTrading switch which panel is visible by disabling
 * the others. RecalcReports sums FactoryStats histories into problem-report buttons, and a click
 * on one closes all graphs and opens only the graphs for that report. The three stats header
 * toggles, selectedReport and normalization are fields kept across calls, so they survive the
 * reports being rebuilt.
 */
using Newtonsoft.Json;
using NumSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class ResearchViewController : ActiveComponent
{
    /// <summary>
    /// Before the tutorial is done, all four pause controls are hidden. Afterwards, the Continue
    /// and Pause buttons are shown one at a time depending on ResearchPaused, and the Paused label
    /// follows the same flag.
    /// </summary>
    private void RedrawResearchPauseBtn ()
    {
        if ( !Model.CurrentData.TutorialDone )
        {
            ResearchPauseBtn.transform.gameObject.SetActive( false );
            ResearchPauseBtnContinue.gameObject.SetActive( false );
            ResearchPauseBtnPause.gameObject.SetActive( false );
            Paused.gameObject.SetActive( false );
            // Returning early also skips the Redraw call below, so no redraw happens from here
            // during the tutorial.
            return;
        }

        ResearchPauseBtn.transform.gameObject.SetActive( true );
        ResearchPauseBtnContinue.gameObject.SetActive( Model.CurrentData.ResearchPaused );
        ResearchPauseBtnPause.gameObject.SetActive( !Model.CurrentData.ResearchPaused );
        Paused.gameObject.SetActive( Model.CurrentData.ResearchPaused );

        Redraw();
    }

    /// <summary>
    /// Flips the items stats section open or closed, mirrors its arrow, then rebuilds the stats
    /// layout through RedrawStats.
    /// </summary>
    private void ItemStatsSwitch ()
    {
        Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
        showItemsStats = !showItemsStats;
        // A y scale of -1 turns the arrow image upside down instead of swapping sprites. The
        // button needs a child named ArrowImg.
        ItemsBtn.transform.Find( "ArrowImg" ).transform.localScale = new Vector3( 1, showItemsStats ? -1 : 1, 1 );
        RedrawStats();
    }

    /// <summary>
    /// Works the same way as ItemStatsSwitch, but for the general stats section and its arrow.
    /// </summary>
    private void GeneralStatsSwtich ()
    {
        Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
        showOthersStats = !showOthersStats;
        GeneralBtn.transform.Find( "ArrowImg" ).transform.localScale = new Vector3( 1, showOthersStats ? -1 : 1, 1 );
        RedrawStats();
    }

    /// <summary>
    /// Works the same way as ItemStatsSwitch, but for the cats stats section and its arrow.
    /// </summary>
    private void CatsStatsSwtich ()
    {
        Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
        showCatsStats = !showCatsStats;
        CatsBtn.transform.Find( "ArrowImg" ).transform.localScale = new Vector3( 1, showCatsStats ? -1 : 1, 1 );
        RedrawStats();
    }

    /// <summary>
    /// Marks as favorite every territory holding a cat archive whose cube is still present and
    /// whose category equals CurrentCubeCategory. Each marked territory is also reported to the map
    /// controller. Afterwards the Mark button is swapped for NoMarkTerritories.
    /// </summary>
    private void MarkTerritoriesWithCurrentCubeCategory ()
    {
        Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );

        foreach ( string id in Model.CatArchives )
        {
            List<Building> buildings = Model.CurrentData.BuildingsDict[id];
            foreach ( Building building in buildings )
            {
                // A territory id of 0 means the cell belongs to no territory. Nonzero ids index
                // TerriotoryTemplates.
                if ( Model.CurrentData.Territories[ building.Coordinate.x, building.Coordinate.y ] != 0 )
                {
                    // Buildings listed under CatArchives ids are expected to be CatArchive
                    // instances; the as cast gives null for any other type.
                    CatArchive cat_archive = building as CatArchive;
                    if ( cat_archive.CubeRemoved == false )
                    {
                        if ( CurrentCubeCategory == cat_archive.CubeCategory )
                        {
                            // Several archives in one territory just set the same flag to true
                            // again.
                            Model.CurrentData.TerriotoryTemplates[ Model.CurrentData.Territories[ building.Coordinate.x, building.Coordinate.y ] ].MarkedAsFavorite = true;
                            Controller.MapAndControls.SwitchTerritoryFavoriteState( Model.CurrentData.Territories[ building.Coordinate.x, building.Coordinate.y ], true );
                        }
                    }
                }
            }
        }

        // The buttons swap even when no territory matched.
        NoMarkTerritories.gameObject.SetActive( true );
        MarkTerritories.gameObject.SetActive( false );
    }

    /// <summary>
    /// Binding runs before any bound field is touched. The order of later steps also matters: the
    /// cube prototype must exist until every clone has been made.
    /// </summary>
    protected override void OnInit ()
    {
        base.OnInit();

        SceneBindContainer.BindObjects( this, transform );

        Survey.gameObject.SetActive( false );
        _previewDescriptionML.gameObject.SetActive( false );

        exitBtn.onClick.AddListener
        (
            () =>
            {
                 Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
                 Disable();
            }
        );

        // Use cube UI
        UseCubeExit.onClick.AddListener
        (
            () =>
            {
                Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
                Sound.Play( "WINDOW_CLOSE_SOUND", SoundGroup.UI );
                UseCube.gameObject.SetActive( false );
            }
        );

        UseCube.gameObject.SetActive( false );
        MarkTerritories.onClick.AddListener( MarkTerritoriesWithCurrentCubeCategory );

        // The development-only objects are removed at once, so they never appear at runtime.
        DestroyImmediate( DevResearch.gameObject );
        DestroyImmediate( DevCube.gameObject );

        // Cubes init
        var Cat_Secret_Archives_Categories = StaticData.Settings.CatArchiveTypes.Split( ";" );
        // One cube is created per entry in the semicolon-separated setting. For example, "A;B"
        // yields two clones keyed "A" and "B", each with a tooltip and an icon loaded from
        // UI/<type>.
        foreach ( var type in Cat_Secret_Archives_Categories )
        {
            // Duplicate Prototype
            GameObject _current_CubeObj = UnityUtils.CloneUIElement( CubePrototype.gameObject );

            // Add a cube to all cubes list
            Cubes.Add( type, _current_CubeObj.gameObject );

            // Add some cube data
            _current_CubeObj.transform.GetComponent<TooltipHelper>().Text = $"{Localization.TextResources.GetString( "CAT_SECRET" )}: {Localization.TextResources.GetString( "SKILL_CATEGORY_" + type )}";
            _current_CubeObj.transform.Find( "Icon" ).GetComponent<Image>().sprite = Logic.GetSprite( $"UI/{type}" );
        }
        // The prototype is destroyed only after the loop, because every clone is copied from it.
        DestroyImmediate( CubePrototype.gameObject );

        ClearGraphs.onClick.AddListener
        (
            () =>
            {
                Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
                CloseAllGraphs( true );
                foreach ( var item in StatGroupsToggles )
                {
                    item.isOn = false;
                }
            }
        );

        // Collapsed stats height is the three header buttons plus three spacings. For example,
        // buttons 40 high with spacing 10 give 150.
        defaultHeightForStats = GeneralBtn.GetComponent<RectTransform>().rect.height + ItemsBtn.GetComponent<RectTransform>().rect.height + CatsBtn.GetComponent<RectTransform>().rect.height + graphPanelGroup.spacing * 3;

        // NEW STATS CATEGORIES
        foreach ( var cat in StaticData.ItemCategories ) ActiveItemsStatsCetegories.Add( cat.Id );

        // Each listener ignores the toggle value and passes its fixed category id.
        CategoryLuxury.onValueChanged.AddListener( a => ItemsStatsCategoryChanged( "LUXURY" ) );
        CategoryFood.onValueChanged.AddListener( a => ItemsStatsCategoryChanged( "FOOD" ) );
        CategoryEssential.onValueChanged.AddListener( a => ItemsStatsCategoryChanged( "ESSENTIAL" ) );
        CategoryMaterials.onValueChanged.AddListener( a => ItemsStatsCategoryChanged( "MATERIALS" ) );
        CategoryTech.onValueChanged.AddListener( a => ItemsStatsCategoryChanged( "TECH" ) );

        GeneralBtn.onClick.AddListener( GeneralStatsSwtich );
        ItemsBtn.onClick.AddListener( ItemStatsSwitch );
        CatsBtn.onClick.AddListener( CatsStatsSwtich );

        ResearchPauseBtn.onClick.AddListener( ResearchPauseChanged );

        AddResearch.onValueChanged.AddListener( AddBadResearchersChanged );

        researchBtn.onClick.AddListener( AddResearchClick );
        AddToQueue.onClick.AddListener( AddResearchClick );

        UpgradeResearchBtn.onClick.AddListener( AddResearchUpgradeClick );
        UpgradeAddToQueue.onClick.AddListener( AddResearchUpgradeClick );


        // A screen resolution change sets needToReInitTree to false.
        Model.OnScreenResoutionChanged.AddListener( () => needToReInitTree = false );
        Model.OnDestroyed.AddListener( MaybeCloseWindow );

        // The false key of both dictionaries holds the absolute graph and its zero line.
        GraphsRects.Add( false, AbsGraph );
        ZeroLines.Add( false, AbsZeroLine );

        // Colours are read as GRAPH_COLOR_0, GRAPH_COLOR_1 and so on, until a lookup returns null.
        // A missing index stops the loop, so later colours are never read, and a missing
        // GRAPH_COLOR_0 leaves the list empty.
        int index = 0;
        UIColor color = Logic.GetUIColor( "GRAPH_COLOR_" + index.ToString() );
        while ( color != null )
        {
            graphColors.Add( color.AsNormalizedFloat() );
            index++;
            color = Logic.GetUIColor( "GRAPH_COLOR_" + index.ToString() );
        }

        Norm.isOn = false;
        Norm.onValueChanged.AddListener( NormChanged );
        ToResearchBtn.onClick.AddListener( OpenResearch );
        ToTavernBtn.onClick.AddListener( OpenTavern );
        ToHostelBtn.onClick.AddListener( OpenDormintory );
        ToStoryBtn.onClick.AddListener( OpenStory );
        ToStatsBtn.onClick.AddListener( ToStats );
        ToRoutesBtn.onClick.AddListener( OpenZeppelinRoutes );
        ToTradingBtn.onClick.AddListener( OpenTrading );

        ToTradingBtn.gameObject.SetActive( false );
        Stats.gameObject.SetActive( false );

        AddToResearchQueue.onClick.AddListener( () => { SetCurrentResearch( Model.SelectedResearch.Id ); } );
        UpgradeAddAndSetToResearchQueue.onClick.AddListener( () => { SetCurrentResearch( SelectedUpgrade.Id ); } );

        AddToResearchQueueSetResearch.onClick.AddListener( AddResearchClick );
        UpgradeSetResearch.onClick.AddListener( AddResearchUpgradeClick );

        // grpahIds gets one id per tick beyond this window. For example, 300 FactoryStatsTicks
        // gives ids 0 to 179. Ticks of 120 or fewer give no ids.
        window = 120;

        for ( int i = 0; i < StaticData.Settings.FactoryStatsTicks - window; i++ )
        {
            grpahIds.Add( i );
        }

        // The content size at init is kept as defaultSize.
        defaultSize = new Vector2( content.sizeDelta.x, content.sizeDelta.y );

        ProblemsBtn.onClick.AddListener( ReportsClick );
        problemsReportPrototype.gameObject.SetActive( false );

        // Each sub-view is initialised and then disabled, so only the research tree is visible
        // after OnInit.
        TavernView.Init();
        TavernView.Disable();

        DormitoryView.Init();
        DormitoryView.Disable();

        StoryView.Init();
        StoryView.Disable();

        TradingView.Init();
        TradingView.Disable();

        RoutesController.Init();
        RoutesController.Disable();

        Stats.gameObject.SetActive( false );
        TavernView.gameObject.SetActive( false );
        DormitoryView.gameObject.SetActive( false );

        // When researched items update, the pause button state is redrawn before ReInit runs.
        Model.OnResearchedItemsUpdated.AddListener( (a) => { RedrawResearchPauseBtn(); ReInit(); } );

        MinorGPObj.gameObject.SetActive( false );
        leftGPObject.gameObject.SetActive( false );
        Comics.gameObject.SetActive( false );
        ResearchTree.gameObject.SetActive( true );
    }

    /// <summary>
    /// Clicking when the list is open hides it. Clicking when it is closed recomputes the reports,
    /// and RecalcReports itself shows the container only if at least one report exists.
    /// </summary>
    private void ReportsClick ()
    {
        Sound.Play( "DROPDOWN_SOUND", SoundGroup.UI );
        if ( ProblemsReportContainer.gameObject.activeSelf )
        {
            ProblemsReportContainer.gameObject.SetActive( false );
            return;
        }
        else
        {
            RecalcReports();
        }
    }

    /// <summary>
    /// Previous report buttons are destroyed, and the prototype is activated so clones start
    /// active. Cat reports compare total VISITED against HAPPY, and item reports compare REQUESTED
    /// against SOLD. The prototype is hidden again at the end.
    /// </summary>
    private void RecalcReports ()
    {
        foreach ( var item in reports )
        {
            DestroyImmediate( item );
        }
        reports.Clear();

        problemsReportPrototype.gameObject.SetActive( true );
        float happy;
        float visited;

        // Cat Report
        foreach ( KeyValuePair<string, List<Pair<int, string>>> pair in Model.CurrentData.ObservedCatsAndRequestsByTier )
        {
            if ( Model.CurrentData.FactoryStats.ContainsKey( pair.Key + "_VISITED" ) )
            {
                var array = Model.CurrentData.FactoryStats[ pair.Key + "_VISITED" ].ToArray();
                // np.sum over the whole stored history yields a single value, which is read out as
                // a float.
                visited = np.sum( array ).ToArray<float>()[ 0 ];
                happy = 0;
                if ( Model.CurrentData.FactoryStats.ContainsKey( pair.Key + "_HAPPY" ) )
                {
                    array = Model.CurrentData.FactoryStats[ pair.Key + "_HAPPY" ].ToArray();
                    happy = np.sum( array ).ToArray<float>()[ 0 ];
                }

                // A report is made when the good count is below 70 percent of the total. For
                // example, visited 100 and happy 60 gives 70 > 60, so a report is made; happy 70
                // gives none. With no HAPPY stat, happy stays 0, so any positive visited count is
                // reported.
                if ( visited * 0.7f > happy )
                {
                    var id = pair.Key;
                    var btn = UnityUtils.CloneUIElement( problemsReportPrototype.gameObject ).GetComponent<Button>();
                    btn.gameObject.name = id;
                    btn.gameObject.transform.Find( "Icon" ).GetComponent<Image>().sprite = Logic.GetItemSprite( $"{id}_DEFAULT" );
                    btn.gameObject.transform.Find( "Text" ).GetComponent<TMP_Text>().text = Localization.TextResources.GetString( "BAD_CAT_SATISFACTION" );
                    // selectedReport persists across rebuilds, so the previously chosen report
                    // stays highlighted.
                    btn.transform.Find( "SelectBack" ).gameObject.SetActive( selectedReport == id );

                    btn.onClick.AddListener
                    (
                        () =>
                        {
                            Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
                            selectedReport = btn.gameObject.name;
                            // Setting isOn fires onValueChanged if the toggle was on, so
                            // NormChanged runs and clears normalization.
                            Norm.isOn = false;

                            // All graphs are closed first, so afterwards only this report's graphs
                            // are open. VISITED is always opened, and HAPPY only if it exists.
                            CloseAllGraphs( false );
                            if ( Model.CurrentData.FactoryStats.ContainsKey( id + "_HAPPY" ) ) ChangeGraphState( id + "_HAPPY", false );
                            ChangeGraphState( id + "_VISITED", true );

                            // Mark
                            foreach ( GameObject item in reports )
                            {
                                item.transform.Find( "SelectBack" ).gameObject.SetActive( false );
                            }
                            btn.transform.Find( "SelectBack" ).gameObject.SetActive( true );
                            UpdateGraphRoots();
                        }
                    );

                    reports.Add( btn.gameObject );
                }
            }
        }

        // Items Sell Report
        foreach ( string id in Model.CurrentData.UnlockedItems )
        {
            if ( Model.CurrentData.FactoryStats.ContainsKey( id + "_REQUESTED" ) )
            {
                var array = Model.CurrentData.FactoryStats[ id + "_REQUESTED" ].ToArray();
                visited = np.sum( array ).ToArray<float>()[ 0 ];
                happy = 0;
                if ( Model.CurrentData.FactoryStats.ContainsKey( id + "_SOLD" ) )
                {
                    array = Model.CurrentData.FactoryStats[ id + "_SOLD" ].ToArray();
                    happy = np.sum( array ).ToArray<float>()[ 0 ];
                }

                if ( visited * 0.7f > happy )
                {
                    // The lambda reads this local copy of the current id.
                    var _id = id;
                    var btn = UnityUtils.CloneUIElement( problemsReportPrototype.gameObject ).GetComponent<Button>();
                    btn.gameObject.name = _id;
                    btn.gameObject.transform.Find( "Icon" ).GetComponent<Image>().sprite = Logic.GetItemSprite( _id );
                    btn.gameObject.transform.Find( "Text" ).GetComponent<TMP_Text>().text = Localization.TextResources.GetString( "BAD_ITEM_SELLING" );
                    btn.transform.Find( "SelectBack" ).gameObject.SetActive( selectedReport == _id );

                    btn.onClick.AddListener
                    (
                        () =>
                        {
                            Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
                            // Unlike the cat report click, this handler leaves the Norm toggle as
                            // it is.
                            CloseAllGraphs( false );
                            selectedReport = btn.gameObject.name;

                            // SOLD and CRAFTED open only if recorded, while REQUESTED always
                            // opens. The last argument is passed as true only for REQUESTED.
                            if ( Model.CurrentData.FactoryStats.ContainsKey( _id + "_SOLD" ) ) ChangeGraphState( _id + "_SOLD", false );
                            if ( Model.CurrentData.FactoryStats.ContainsKey( _id + "_CRAFTED" ) ) ChangeGraphState( _id + "_CRAFTED", false );
                            ChangeGraphState( _id + "_REQUESTED", true );

                            // Mark
                            foreach ( GameObject item in reports )
                            {
                                item.transform.Find( "SelectBack" ).gameObject.SetActive( false );
                            }
                            btn.transform.Find( "SelectBack" ).gameObject.SetActive( true );
                            UpdateGraphRoots();
                        }
                    );

                    reports.Add( btn.gameObject );
                }
            }
        }

        RedrawStats();
        // The list height is the prototype height times the report count. For example, 3 reports
        // of height 50 give 150.
        reportContent.sizeDelta = new Vector2( problemsReportPrototype.sizeDelta.x, problemsReportPrototype.sizeDelta.y * reports.Count );
        ProblemsReportText.text = Localization.TextResources.GetString( "REPORTS" ) + " " + reports.Count;
        problemsReportPrototype.gameObject.SetActive( false );
        // An empty report list keeps the container hidden.
        ProblemsReportContainer.gameObject.SetActive( reports.Count != 0 );
    }

    /// <summary>
    /// Hides every other view, shows stats, seeds the default graphs if none are open, and rebuilds
    /// reports. It then hides the research tree and calls ReInit(false).
    /// </summary>
    private void ToStats ()
    {
        Sound.Play( "WINDOW_OPEN_SOUND", SoundGroup.UI );

        StoryView.Disable();
        TradingView.Disable();
        DormitoryView.Disable();
        TavernView.Disable();
        RoutesController.Disable();
        Stats.gameObject.SetActive( true );

        InitStartingGraphs();
        RecalcReports();

        ResearchTree.gameObject.SetActive( false );
        ReInit( false );
        Controller.TryDisableInfos();
    }

    /// <summary>
    /// Seeds graphs only when none are active, so graphs the player chose stay open on later
    /// visits. Each key is opened only if FactoryStats already records it.
    /// </summary>
    public void InitStartingGraphs ()
    {
        if ( activeGraphs.Count == 0 )
        {
            //FactoryStats
            if ( Model.CurrentData.FactoryStats.ContainsKey( "SATISFIED" ) ) ChangeGraphState( "SATISFIED", true );
            if ( Model.CurrentData.FactoryStats.ContainsKey( "DISSATISFIED" ) ) ChangeGraphState( "DISSATISFIED", true );
            if ( Model.CurrentData.FactoryStats.ContainsKey( "ITEMS_NOT_USED_IN_CRAFTING" ) ) ChangeGraphState( "ITEMS_NOT_USED_IN_CRAFTING", true );
            if ( Model.CurrentData.FactoryStats.ContainsKey( "ITEMS_SOLD" ) ) ChangeGraphState( "ITEMS_SOLD", true );
        }
    }

    /// <summary>
    /// Disables every sub-view and shows only the research tree.
    /// </summary>
    public void OpenResearch ()
    {
        Sound.Play( "WINDOW_OPEN_SOUND", SoundGroup.UI );
        StoryView.Disable();
        TradingView.Disable();
        DormitoryView.Disable();
        TavernView.Disable();
        RoutesController.Disable();
        Stats.gameObject.SetActive( false );
        ResearchTree.gameObject.SetActive( true );
        Controller.TryDisableInfos();
    }

    /// <summary>
    /// Mirrors OpenResearch, but enables TradingView and hides the research tree.
    /// </summary>
    public void OpenTrading ()
    {
        Sound.Play( "WINDOW_OPEN_SOUND", SoundGroup.UI );
        StoryView.Disable();
        TradingView.Enable();
        DormitoryView.Disable();
        TavernView.Disable();
        RoutesController.Disable();
        Stats.gameObject.SetActive( false );
        ResearchTree.gameObject.SetActive( false );
        Controller.TryDisableInfos();
    }

    /// <summary>
    /// The normalization flag is always stored. Graphs are redrawn here only while the model is
    /// paused.
    /// </summary>
    private void NormChanged ( bool value )
    {
        Sound.Play( "DEFAULT_SOUND", SoundGroup.UI );
        normalization = value;
        if ( Model.Paused ) RedrawGraphs();
    }

    /// <summary>
    /// Hooked to Model.OnDestroyed in OnInit. Calls OnACDisabled when the building passed in has
    /// the data id MONUMENT.
    /// </summary>
    private void MaybeCloseWindow ( Building data )
    {
        if ( data.Data.Id == "MONUMENT" ) OnACDisabled();
    }
}
