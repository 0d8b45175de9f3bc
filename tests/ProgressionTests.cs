/*
 * Drives a campaign end to end through a Play object, to check research, researchers, progression,
 * trade, zeppelins, territories, objectives, quests, events and the wiki. Play.Do takes
 * newline-separated commands: keys, clicks, cell presses and frame or second steps. It returns
 * whatever the print commands output, and the tests check that text against the campaign data read
 * through D. Campaign must run first; AfterTutorial builds on it by marking the early objectives
 * done. The Build, FreePlace, Deliver and ReadMessages helpers play the part of the player's
 * brush, conveyors and message reading, so each test can reach its situation quickly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// Research, researchers, progression, trade, zeppelins, territories, objectives, quests, events and the wiki.
public class ProgressionTests
{
    /// <summary>
    /// The leading quote is needed because the path contains a space; each use closes it after the
    /// research id, as in Tree + "SPLITTER/Base\"".
    /// </summary>
    const string Tree = "\"UI/Research/Panel/ResearchTree/Scroll View/Viewport/Content/";
    const string Details = "UI/Research/Panel/ObjectDetails/";
    const string Tavern = "UI/Research/Tavern/Researchers/ResearcherPrototype(Clone)";

    /// <summary>
    /// The property is read again on every access, so the helpers always see the data of the
    /// campaign the latest Play started.
    /// </summary>
    static Data D => ActiveComponent.Model.CurrentData;

    // A new campaign, its first objective's message read.
    static Play Campaign()
    {
        var play = new Play();
        // The Escape closes the message of the first objective, and two frames pass after it.
        play.Do(Play.NewCampaign + "key Escape\nframes 2");
        return play;
    }

    // A campaign at the end of its tutorial: the objectives before BUILD_CLOTH met, then the cloth maker built.
    static Play AfterTutorial()
    {
        Play play = Campaign();
        // Objectives are walked in their static order, so only those listed before BUILD_CLOTH are
        // marked done.
        foreach (ObjectiveData objective in ActiveComponent.StaticData.Objectives)
        {
            if (objective.Id == "BUILD_CLOTH") break;
            D.DoneObjectives.TryAdd(objective.Id);
        }
        // The current objective is recomputed from the done set, which leaves BUILD_CLOTH current;
        // building the cloth maker then meets it and ends the tutorial.
        Logic.TrySetCurrentObjective();
        Build(play, "CLOTH_MAKER", 6);
        Assert.True(D.TutorialDone);
        return play;
    }

    // Places a building as the player's brush would, on the first free buildable place around the player.
    static Building Build(Play play, string id, int skip = 0)
    {
        return Build(play, id, D.PlayerCell, skip);
    }

    static Building Build(Play play, string id, Vector3Int near, int skip = 0)
    {
        BuildingData data = Logic.GetCraftableObject(id);
        // The place comes from FreePlace for the building's own width and height, around the given
        // centre.
        Building built = ActiveComponent.Controller.MapController.Build(FreePlace(data.Width, data.Height, skip, near), 0, data, true);
        // Placing a building can meet an objective, so any messages that open are closed here.
        ReadMessages(play);
        return built;
    }

    /// <summary>
    /// Searches square rings around the centre, from radius 2 out to 39. For every candidate it
    /// checks the footprint plus a two-cell margin on each side. It returns the free place that
    /// comes after skip other free ones, and throws when none is left.
    /// </summary>
    static Vector3Int FreePlace(int width, int height, int skip, Vector3Int? near = null)
    {
        Vector3Int c = near ?? D.PlayerCell;
        for (int r = 2; r < 40; r++)
            for (int x = c.x - r; x <= c.x + r; x++)
                for (int y = c.y - r; y <= c.y + r; y++)
                {
                    // Keeps only cells on the ring's border (Chebyshev distance exactly r),
                    // because the inner cells were checked at smaller radii.
                    if (Mathf.Max(Mathf.Abs(x - c.x), Mathf.Abs(y - c.y)) != r) continue;
                    bool free = true;
                    // For a 1x1 building, i and j run from -2 to 2, so 25 cells are checked; the
                    // loops stop at the first blocked cell.
                    for (int i = -2; i <= width + 1 && free; i++)
                        for (int j = -2; j <= height + 1 && free; j++)
                        {
                            string biom = D.Bioms[0][x + i, y + j];
                            // A cell counts as free when it is in territory 0, has no building on
                            // layer 0, is neither ocean nor impassable biome, and is not the
                            // player's own cell.
                            free = D.Territories[x + i, y + j] == 0 && Map.MapLayers[0].Buildings[x + i, y + j] == null &&
                                   !biom.Contains("OCEAN") && !biom.Contains("IMPASSABLE") && new Vector3Int(x + i, y + j, 0) != D.PlayerCell;
                        }
                    // skip is decremented after the comparison. With skip 3, the first three free
                    // places only count down, and the fourth is returned.
                    if (free && skip-- <= 0) return new Vector3Int(x, y, 0);
                }
        throw new System.InvalidOperationException("no free place");
    }

    // Reads the objective messages that come up, as the player closes each with Escape.
    static void ReadMessages(Play play)
    {
        // At most six messages are closed. Each round waits 40 frames and stops as soon as no
        // message box is open.
        for (int i = 0; i < 6; i++)
        {
            play.Do("frames 40");
            if (!ActiveComponent.Model.IsMessageBoxOpened) return;
            play.Do("key Escape");
        }
    }

    static void WaitFor(Play play, System.Func<bool> done, int seconds = 120)
    {
        // The condition is checked before each 5-second step. The default of 120 gives at most 24
        // steps. When time runs out it returns quietly and leaves the failure to the test's
        // asserts.
        for (int i = 0; i < seconds / 5 && !done(); i++) play.Do("seconds 5");
    }

    static BuildingData Research(string id) => D.Researches.Find(r => r.Id == id);

    // The i-th researcher card of the tavern.
    static Transform Card(int i) => GameObject.Find("UI/Research/Tavern/Researchers").GetComponentsInChildren<ResearcherView>(true)
        .Where(v => v.name.EndsWith("(Clone)")).ElementAt(i).transform;

    [Fact]
    public void ResearchChosenInTheTreeIsPaidByArticlesAndUnlocksItsBuilding()
    {
        Play play = AfterTutorial();
        Build(play, "MONUMENT");
        Build(play, "KATZ_RESEARCH_LAB", 3);
        // The progress made before the research starts, so the points still to buy can be worked
        // out from the cost.
        float before = Research("SPLITTER").CurResearchProgress;

        // T opens the research view, SPLITTER is selected and started, the article panel is
        // printed, and T closes the view again.
        string articles = play.Do("key T\nclick " + Tree + "SPLITTER/Base\"\nclick " + Details + "BaseResearch/Research\nprint UI/Research/Panel/Articles\nkey T");
        WaitFor(play, () => Research("SPLITTER").IsResearched());
        string events = play.Do("print EventsView");

        Assert.Contains("CurrentResText: Dr. Katz and the researchers work on: Splitter", articles);
        Assert.True(Research("SPLITTER").IsResearched());
        // Dr. Katz writes articles of 1 point for 4 coins each
        Assert.Equal((Research("SPLITTER").ResearchCost - before) * 4, 100 - D.Money);
        // Every coin that left the player went into research articles.
        Assert.Equal((int)(100 - D.Money), D.ResearchMoneyBurned);
        Assert.Contains("SPLITTER", D.UnlockedWikiBuildings);
        // Finishing SPLITTER advances the campaign's objective.
        Assert.Equal("TRAIN_PRICE_MODEL", D.CurrentObjective.Id);
        Assert.Contains("ResearchFinishedEvent/Icon: (SPLITTER_ICON)", events);
        Assert.Contains("ResearchFinishedEvent/Text: Research finished!", events);
    }

    [Fact]
    public void ResearchNeedsTheMonumentOnTheMap()
    {
        Play play = Campaign();

        // Without a monument, T does not open the research view; it posts this event instead.
        string events = play.Do("key T\nprint EventsView/NoMonumentOnMap");

        Assert.False(ActiveComponent.Controller.ResearchView.gameObject.activeSelf);
        Assert.Contains("NoMonumentOnMap/Text: Build the monument to unlock research.", events);
    }

    [Fact]
    public void QueuedResearchComesAfterItsRequirementsAndArticlesStopWhenPausedOrOutOfMoney()
    {
        Play play = AfterTutorial();
        Build(play, "MONUMENT");
        Build(play, "KATZ_RESEARCH_LAB", 3);
        float dock = Research("DOCK").CurResearchProgress;

        // Adding TWO_ITEM_DOCK to the queue, then pausing, so the 30 seconds that follow must
        // write no articles.
        play.Do("key T\nclick " + Tree + "TWO_ITEM_DOCK/Base\"\nclick " + Details + "BaseResearch/AddToQueue\n" +
                "click UI/Research/Panel/Articles/ResearchPauseBtn\nkey T\nseconds 30");
        int moneyWhilePaused = D.Money;
        // Eight coins pay for exactly two articles at 4 coins each.
        D.Money = 8;
        play.Do("key T\nclick UI/Research/Panel/Articles/ResearchPauseBtn\nkey T\nseconds 60");

        // Queueing TWO_ITEM_DOCK put its requirement DOCK in front of it, and DOCK is worked on
        // first.
        Assert.Equal(new[] { "DOCK", "TWO_ITEM_DOCK" }, D.ResearchQueue);
        Assert.Equal("DOCK", D.CurrentResearchId);
        Assert.Equal(100, moneyWhilePaused);
        // two articles of 4 coins, then no money for a third
        Assert.Equal(0, D.Money);
        // Two articles of one point each went to DOCK.
        Assert.Equal(dock + 2, Research("DOCK").CurResearchProgress);
    }

    [Fact]
    public void LabGetsAResearcherHiredFromItsWindowWhoWritesTheArticles()
    {
        Play play = AfterTutorial();
        Build(play, "MONUMENT");
        // A plain lab starts without a researcher, unlike Dr. Katz's lab.
        var lab = (ResearchLab)Build(play, "RESEARCH_LAB", 3);
        Vector3Int at = lab.Coordinate;
        // Enough money that only the items can stop the hire.
        D.Money = 1000;
        // Clicking the lab's cell opens its window. The warning is printed, then the hire button
        // is followed, which leads on to the tavern.
        string empty = play.Do("cell " + at.x + " " + at.y + "\npress 0\nrelease 0\nprint UI/ResearchLab/Panel/ValuePanel/WarningText\n" +
                               "click UI/ResearchLab/Panel/ScientistArea/ChooseResearcher\nclick UI/ResearchLab/Researchers/Panel/Viewport/NoResearcher/HireResearcherBtn");
        Researcher hired = D.TavernResearchers[0];
        // The hire's items go into the pocket, so the hire cannot fail for lack of them.
        foreach (var item in hired.ResourcesHire) D.PlayerPocket.AddItems(item.Key, 0, item.Value);
        // a research of the field the researcher knows best
        string field = new[] { "LOGISTICS", "PRODUCTION", "TERRAFORMING" }.OrderByDescending(f => hired.CategoryStats[f]).First();
        string research = field == "LOGISTICS" ? "SPLITTER" : field == "PRODUCTION" ? "METAL_MAKER" : "HEDGE";
        // Hires the first card, reopens the lab, renames its researcher, and starts the chosen
        // research from the monument tree reached from the lab.
        play.Do("click UI/Research/ToResearch\nclick UI/Research/ToTavern\nclick " + Tavern + "[0]/HireBtn\nkey Escape\ncell " + at.x + " " + at.y + "\npress 0\nrelease 0\n" +
                "type UI/ResearchLab/Panel/ScientistArea/ResearcherDossier/NameNoKatz/CatName Whiskers\n" +
                "click UI/ResearchLab/Panel/ValuePanel/CraftPanel/OpenMonumentBtn\nclick " + Tree + research + "/Base\"\nclick " + Details + "BaseResearch/Research\nkey T");
        // The skill is read after the hire and before any article is written.
        float skill = hired.CategoryStats[field];
        WaitFor(play, () => Research(research).IsResearched(), 180);

        Assert.Contains("WarningText: Hire a researcher", empty);
        Assert.Same(hired, lab.Researcher);
        Assert.Equal("Whiskers", hired.Name);
        // The money went only to the hire and to the articles.
        Assert.Equal(1000 - hired.MoneyHire - D.ResearchMoneyBurned, D.Money);
        Assert.True(D.ResearchMoneyBurned > 0);
        Assert.True(Research(research).IsResearched());
        // writing about the field made the researcher better at it
        Assert.True(hired.CategoryStats[field] > skill);
    }

    [Fact]
    public void TavernHiresIntoFreeBedsAndTheDormitoryBuysBedsAndDismisses()
    {
        Play play = AfterTutorial();
        Build(play, "MONUMENT");
        // Switches to research and back to the tavern; it is used after each change of money
        // before the cards are read.
        const string reopen = "click UI/Research/ToResearch\nclick UI/Research/ToTavern\n";
        play.Do("key T\nclick UI/Research/ToTavern");
        Researcher first = D.TavernResearchers[0];
        foreach (var item in first.ResourcesHire) D.PlayerPocket.AddItems(item.Key, 0, item.Value);
        // One coin short of the hire.
        D.Money = first.MoneyHire - 1;
        string tavern = play.Do(reopen + "print " + Tavern + "[0]");
        // The hire button is hidden when the money does not reach the hire cost.
        bool hireOfferedWithoutMoney = Card(0).Find("HireBtn").gameObject.activeSelf;
        D.Money = 1000;
        // After the first hire the dormitory is full, so the second card shows DormitoryFull
        // instead of a hire button.
        play.Do(reopen + "click " + Tavern + "[0]/HireBtn\n" + reopen);
        bool secondOfferedInFullDormitory = Card(1).Find("HireBtn").gameObject.activeSelf;
        bool fullShown = Card(1).Find("DormitoryFull").gameObject.activeSelf;
        const string beds = "\"UI/Research/Hostel/HostelBeds/Scroll View/Viewport/Content/BedPrototype(Clone)";
        // Buys the bed in slot 2, then dismisses the researcher in slot 1 and confirms the
        // dismissal.
        play.Do("click UI/Research/ToHostel\nclick " + beds + "[2]/BuyBed/BuyBedBtn\"\n" +
                "click " + beds + "[1]/DismissBtn\"\nclick UI/Research/Hostel/DismissRemoveContainer/Panel/ConfirmBtn");

        Assert.Equal(3, D.TavernResearchers.Count);
        Assert.Contains("HireCost/Money/Cou: " + first.MoneyHire, tavern);
        Assert.False(hireOfferedWithoutMoney);
        Assert.False(secondOfferedInFullDormitory);
        Assert.True(fullShown);
        // The bought bed raises the dormitory to tier 3.
        Assert.Equal(3, D.DormintoryTier);
        // the hire, then a bed for 2 x 100
        Assert.Equal(1000 - first.MoneyHire - 200, D.Money);
        // The dismissal removed the hired researcher, and only DRKATZ remains.
        Assert.Equal(new[] { "DRKATZ" }, D.Researchers.Select(r => r.Id));
    }

    [Fact]
    public void CatResearchersSendTheirCVOnceCatsAreHappy()
    {
        Play play = AfterTutorial();
        Build(play, "MONUMENT");
        D.AcceptCatResearchers = true;
        // Applies the HAPPY_CATS milestone directly, so that cat researchers may send a CV.
        Logic.ApplyGlobalProgression(D.GlobalProgress.Find(g => g.Id == "HAPPY_CATS"));
        // A one-second timer makes the first CV arrive within the two seconds that follow.
        D.TimeBeforeResearcherSuggestion = 1;
        play.Do("seconds 2");
        int suggested = D.SuggestedResearchersQueue.Count;
        Researcher cv = D.SuggestedResearchersQueue[0];

        string window = play.Do("click EventsView/SuggestResearcher\nprint UI/ResearcherSuggestion/Panel/CatPrototype/ResearcherDossier\n" +
                                "click UI/ResearcherSuggestion/Panel/CatPrototype/Dismiss");

        Assert.Equal(1, suggested);
        Assert.Contains("NameNoKatz/CatName: [" + cv.GetActualName() + "]", window);
        Assert.Empty(D.SuggestedResearchersQueue);
        Assert.False(ActiveComponent.Controller.ResearcherSuggestion.gameObject.activeSelf);
        // the next one comes in 90 minutes +-20%
        Assert.InRange(D.TimeBeforeResearcherSuggestion, 72 * 60 - 60, 108 * 60);
    }

    [Fact]
    public void MonumentMilestoneReachedByResearchesGivesItsBonusesAndTheStatsShowTheArticles()
    {
        Play play = AfterTutorial();
        Build(play, "MONUMENT");
        Build(play, "KATZ_RESEARCH_LAB", 3);
        GlobalProgressionPoint awakened = D.GlobalProgress.Find(g => g.Id == "MONUMENT_AWAKENED");
        // The milestone's progress is printed before any research, expecting 0 of 10.
        string before = play.Do("key T\nclick " + Tree + "MONUMENT_AWAKENED/Base\"\nprint " + Details + "ResearchProgress\nkey T");
        awakened.CurValue = 9; // nine researches done before

        // Finishing SPLITTER takes the milestone's value from 9 to 10, which reaches it.
        play.Do("key T\nclick " + Tree + "SPLITTER/Base\"\nclick " + Details + "BaseResearch/Research\nkey T");
        WaitFor(play, () => Research("SPLITTER").IsResearched());
        string events = play.Do("print EventsView");
        ReadMessages(play);
        // the awake monument shows a building's upgrades in the tree: a researched one tells what it gave (the wood
        // maker's speed upgrade takes one off its craft time)
        BuildingUpgrade speed = D.Upgrades.Find(u => u.Id == "WOOD_MAKER_SPEED_UPGRADE");
        // Progress equal to the cost marks the upgrade as researched without spending articles.
        speed.CurResearchProgress = speed.ResearchCost;
        string upgrades = play.Do("key T\nclick " + Tree + "WOOD_MAKER/Base\"\nprint " + Details + "UpgradesContainer\nkey T");
        // Selects the next milestone and prints its details, then opens the stats tab and shows
        // the articles-written graph.
        string next = play.Do("key T\nclick " + Tree + "CAPITALISM_INVENTED/Base\"\nprint " + Details + "\nclick UI/Research/ToStats\n" +
                              "click \"UI/Research/Stats/GraphPanel/Viewport/CategoriesSelect/ItemType(Clone)/StatsGrid/ARTICLES_CRAFTED\"\nprint UI/Research/Stats/AbsGraph");

        Assert.Contains("ResearchProgress/Fill Area/Progress: 0 / 10", before);
        Assert.Equal(new[] { "FACTORY_FOUNDED", "MONUMENT_AWAKENED", "FIRST_SPLITTER" }, D.UnlockedGlobalProgressionPoints);
        // The bonuses given by the reached milestones.
        Assert.Equal(0.1f, ActiveComponent.Model.GlobalCurrentStats.HypeMult, 3);
        Assert.Equal(0.1f, ActiveComponent.Model.GlobalCurrentStats.BaseAddArticleValue, 3);
        Assert.Equal("CAPITALISM_INVENTED", ActiveComponent.Model.CurrentProgressionPoint.Id);
        Assert.Contains("GPFinished/Icon: (MONUMENT_AWAKENED_ICON)", events);
        Assert.Contains("GPFinished/Text: Milestone reached!", events);
        Assert.Contains("ObjectText: Milestone of the monument: Capitalism invented", next);
        Assert.Contains("Progress: 0 / 50", next);
        Assert.Contains("Legend/LegendPrototype(Clone)/Text: Articles written", next);
        Assert.Contains("ResearchComplited: Done: 1\n", upgrades);
    }
    // Clicks a cell of a territory, as the player does on the map, and buys it in the window that opens.
    static string BuyTerritory(Play play, Vector3Int cell)
    {
        // The cell press opens the buyout window; the cost is printed before the buy button is
        // clicked.
        return play.Do("cell " + cell.x + " " + cell.y + "\npress 0\nrelease 0\nprint UI/TerritoryBuyout/Panel/BuyCost\nclick UI/TerritoryBuyout/Panel/BuyBtn");
    }

    [Fact]
    public void BoughtPortTradesTheItemsItReceivesByItsActiveReceipts()
    {
        Play play = AfterTutorial();
        Build(play, "MONUMENT");
        // The trade port nearest the player, by squared distance.
        var port = (TradePort)D.BuildingsDict["TRADE_PORT"].OrderBy(p => (p.Coordinate - D.PlayerCell).sqrMagnitude).First();
        Vector3Int at = port.Coordinate;
        // the map gives each port an organisation at random; this one trades for the first, the Fishers' guild
        D.TradingPlaces[at.x + "_" + at.y] = Logic.Clone(ActiveComponent.StaticData.TradingOrganizations[0]);
        // The port's transactions are set from the organisation just stored for its coordinate
        // key.
        port.SetTransactions(Logic.Clone(D.TradingPlaces[at.x + "_" + at.y]));
        D.Money = 100000;
        // The resources the port's territory asks for, so that only money could block the
        // purchase.
        foreach (var item in D.TerriotoryTemplates[D.Territories[at.x, at.y]].Resources) D.PlayerPocket.AddItems(item.Key, 0, 1000);
        play.Do("key T\nkey T");
        // The trading tab is hidden until a port is owned.
        bool tradingBefore = GameObject.Find("UI/Research/ToTrading").activeSelf;
        BuyTerritory(play, at);
        // Opens the first organisation in the trading tab and prints its description, then opens
        // its first milestone and prints that.
        string organization = play.Do("key T\nclick UI/Research/ToTrading\nclick UI/Research/Trading/AllOrganizations/OrganizationsContainer/OrganizationPrototype(Clone)[0]/LogoBack/Logo\n" +
                                      "print UI/Research/Trading/OrganizationUpgradeDetail/OrgDescription\n" +
                                      "click UI/Research/Trading/AllOrganizations/OrganizationsContainer/OrganizationPrototype(Clone)[0]/OrganizationMilestones/MilestonePrototype\n" +
                                      "print UI/Research/Trading/OrganizationUpgradeDetail/DetailDescription\nkey T");
        // Opens the port's window, prints the organisation and trade timer, and hovers the first
        // milestone to print its tooltip header.
        string window = play.Do("cell " + at.x + " " + at.y + "\npress 0\nrelease 0\nprint UI/TradePortWindow/Panel/Organization/OrganizationName\n" +
                                "print UI/TradePortWindow/Panel/Organization/TradeTimer\nhover UI/TradePortWindow/Panel/Organization/OrganizationProgress/MilestonePrototype\nprint UI/Tooltip/Header");
        // keep the first receipt of the tier (items in, items out) and pause the others
        var receipts = port.Transactions.ReceiptsByTier[0];
        // Clicking a receipt's Enabled toggle pauses it; receipt 0 stays active.
        for (int i = 1; i < receipts.Count; i++)
            play.Do("click UI/TradePortWindow/Panel/Trade/Receipts/ReceiptPrototype(Clone)[" + i + "]/Enabled");
        TradingReceipt trade = receipts[0];
        int money = D.Money;
        // Delivers exactly the input amount of the first receipt.
        Deliver(port, trade.Input.First, trade.Input.Second);
        // Waits one trade cycle of tier 0, plus 4 seconds.
        play.Do("seconds " + (port.Transactions.TradeTimersByTier[0] + 4));

        Assert.False(tradingBefore);
        Assert.Contains("OrgName: " + Localization.TextResources.GetString(ActiveComponent.StaticData.TradingOrganizations[0].Id + "_NAME"), organization);
        Assert.Contains("Milestone/Descriprion: " + Localization.TextResources.GetString(ActiveComponent.StaticData.TradingOrganizations[0].Id + "_0_DESCR"), organization);
        Assert.DoesNotContain("_0_DESCR", organization);
        Assert.Contains("OrganizationName: " + Localization.TextResources.GetString(port.Transactions.Id + "_NAME"), window);
        Assert.Matches("TradeTimer: Next trade in \\d+m \\d+s\n", window);
        Assert.Contains("Header: Tier 1\n", window);
        // The delivered input was used up by the trade.
        Assert.Equal(0, port.InPocket.Count(trade.Input.First, 0));
        // what the port made: in its pocket, and put out on the ground where its exit is bare
        int Made(string item) => port.OutTradePocket.Count(item, 0) + port.outputs.Count(o => Map.MapLayers[o.z].Items[o.x, o.y]?.Id == item);
        Assert.Equal(trade.Output.Second, Made(trade.Output.First));
        Assert.Equal(1, D.TradeDealsDone);
        Assert.Equal(port.Transactions.ValueGainedByTier[0], D.TradingOrganizationsValue[port.Transactions.Id]);
        // the paused receipts bought nothing with the money
        Assert.Equal(money, D.Money);

        // the receipt that buys with coins trades in the same cycle as the first (each receipt has its own output item)
        int coins = receipts.FindIndex(r => r.Input.First == "COIN" && Logic.IsItem(r.Output.First));
        TradingReceipt buy = receipts[coins];
        int had = Made(buy.Output.First);
        // Clicking its toggle again turns the paused receipt back on.
        play.Do("click UI/TradePortWindow/Panel/Trade/Receipts/ReceiptPrototype(Clone)[" + coins + "]/Enabled");
        // The first receipt gets its input again, so both receipts trade in the next cycle.
        Deliver(port, trade.Input.First, trade.Input.Second);
        play.Do("seconds " + (port.Transactions.TradeTimersByTier[0] + 4));
        // The coin receipt took its coin cost from the player's money.
        Assert.Equal(money - buy.Input.Second, D.Money);
        Assert.Equal(had + buy.Output.Second, Made(buy.Output.First));
    }

    [Fact]
    public void TerritoryIsBoughtForItsPriceOnlyWithEnoughMoney()
    {
        Play play = Campaign();
        // The nearest cell of another territory that has no building on it.
        Vector3Int cell = NearestLockedCell();
        int id = D.Territories[cell.x, cell.y];
        TerritoryBuyTemplate template = D.TerriotoryTemplates[id];
        // The price is the territory's value times the template's money coefficient, rounded; for
        // example, 100 x 1.5 gives 150.
        int price = Mathf.RoundToInt(D.TerriotoryValues[id] * template.MoneyCoef);
        // Items are given in plenty, so only money decides the purchase.
        foreach (var item in template.Resources) D.PlayerPocket.AddItems(item.Key, 0, 1000);
        ReadMessages(play); // the items may meet the first objectives

        // Hovering prints the tooltip first; the cell press then opens the buyout window, which is
        // printed while the money is short.
        string poor = play.Do("cell " + cell.x + " " + cell.y + "\nprint UI/Tooltip\npress 0\nrelease 0\nprint UI/TerritoryBuyout/Panel");
        bool buyOfferedToThePoor = GameObject.Find("UI/TerritoryBuyout/Panel/BuyBtn").activeSelf;
        // Ten coins above the price, so exactly 10 remain after the buy.
        D.Money = price + 10;
        play.Do("click UI/TerritoryBuyout/Panel/Exit");
        BuyTerritory(play, cell);

        // The names are separated by ';' and picked by the name id modulo their count; with 3
        // names and id 7, index 1 is used.
        string[] names = Localization.TextResources.GetString(template.TerritoryNameKey).Split(';');
        Assert.Contains("UI/Tooltip/Header: " + names[template.TerritoryNameId % names.Length], poor);
        Assert.Contains("BuyCost/Money/Cou: x" + price, poor);
        Assert.False(buyOfferedToThePoor);
        Assert.Equal(10, D.Money);
        Assert.True(template.Obtained);
        // The bought cell joins territory 0.
        Assert.Equal(0, D.Territories[cell.x, cell.y]);
        Assert.Contains("TERRITORY_EXPANSION", ActiveComponent.Model.GlobalData.GainedAchievements);
    }

    // The cell of another territory nearest the player with nothing on it (hovering a tree shows the tree first).
    static Vector3Int NearestLockedCell()
    {
        Vector3Int c = D.PlayerCell, best = c;
        int bestDistance = int.MaxValue;
        // Scans the whole map. The comparison is strict, so the first cell in x-then-y order wins
        // a tie; if no cell matches, the player's own cell is returned.
        for (int x = 0; x < D.MapWidth; x++)
            for (int y = 0; y < D.MapHeight; y++)
                if (D.Territories[x, y] != 0 && Map.MapLayers[0].Buildings[x, y] == null && (x - c.x) * (x - c.x) + (y - c.y) * (y - c.y) < bestDistance)
                {
                    bestDistance = (x - c.x) * (x - c.x) + (y - c.y) * (y - c.y);
                    best = new Vector3Int(x, y, 0);
                }
        return best;
    }
    // Hands items to a building as a conveyor standing at its first input does.
    static void Deliver(Building building, string item, int count)
    {
        Vector3Int from = building.inputs[0];
        // The building's tile nearest its first input cell, where a conveyor there would hand
        // items over.
        Vector3Int to = building.tiles.OrderBy(tile => (tile - from).sqrMagnitude).First();
        for (int i = 0; i < count; i++)
        {
            var data = new ItemData(item, 0);
            // Each item is offered on its own; an item the building refuses is dropped, so count
            // is only the most that can arrive.
            if (building.CanReceive(data, from, to)) building.AddItem(data, to);
        }
    }

    [Fact]
    public void ZeppelinPlacedAndGivenTwoDocksCarriesTheGoodsBetweenThem()
    {
        Play play = AfterTutorial();
        // The docks are searched for eight cells left and right of the player, so they stand on
        // opposite sides.
        var from = (Dock)Build(play, "DOCK", D.PlayerCell + new Vector3Int(-8, 0, 0));
        var to = (Dock)Build(play, "DOCK", D.PlayerCell + new Vector3Int(8, 0, 0));
        // One crafted airship in stock; rebuilding the tool buttons makes its button appear.
        D.CraftedBuildings["SINGLE_ITEM_AIRSHIP"] = 1;
        ActiveComponent.Controller.ToolsView.RebuildButtons();
        // skip 5 gives the sixth free 1x1 place.
        Vector3Int at = FreePlace(1, 1, 5);
        const string map = "\"UI/AirshipWindow/Panel/GroupBackAirship/Map/";

        // Selects the airship tool, places it at the chosen cell, and leaves the tool with Escape.
        play.Do("click Tools/Panel/Panel/SINGLE_ITEM_AIRSHIP/Button\ncell " + at.x + " " + at.y + "\npress 0\nrelease 0\nkey Escape");
        Zeppelin zeppelin = D.Zeppelins.Last();
        Vector3Int placed = zeppelin.Coordinate;
        // Opens the airship's window and clicks both docks on its map, using their coordinates as
        // "(x, y, z)" names, to build the route.
        string window = play.Do("cell " + at.x + " " + at.y + "\npress 0\nrelease 0\nclick " + map + from.Coordinate + "\"\nclick " + map + to.Coordinate + "\"\n" +
                                "print UI/AirshipWindow/Panel/GroupBackLogic\nkey Escape");
        Deliver(from, "WOOD", 6);
        // Waits until PathId is 0, every zeppelin pocket is empty, and the source dock holds
        // nothing.
        WaitFor(play, () => zeppelin.PathId == 0 && zeppelin.ZPockets.All(p => p.TotalCount == 0) && from.InPocket.TotalCount == 0, 180);
        ItemData dropped = Map.MapLayers[0].Items[to.outputs[0].x, to.outputs[0].y];

        Assert.Equal(at, placed);
        Assert.Equal(new[] { from.Coordinate, to.Coordinate }, zeppelin.Route.Path.Select(p => p.Coord));
        Assert.Contains("RoutesDropdown: 1 of Not on a route|Route: 1", window);
        Assert.Equal(0, from.InPocket.TotalCount);
        // six logs arrived: in the dock, and the one it already put out at its exit
        Assert.Equal(6, to.OutDockPocket.TotalCount + (dropped != null && dropped.Id == "WOOD" ? 1 : 0));
        // Placing the airship used up the one crafted.
        Assert.DoesNotContain("SINGLE_ITEM_AIRSHIP", D.CraftedBuildings.Keys);
    }

    [Fact]
    public void ObjectivesAdvanceAsThePlayerMeetsThemAndUnlockTheGrid()
    {
        Play play = Campaign();
        string first = D.CurrentObjective.Id;

        // the player cuts the three nearest trees (two logs each)
        foreach (Building tree in D.BuildingsDict["TREE"].Where(b => D.Territories[b.Coordinate.x, b.Coordinate.y] == 0)
                     .OrderBy(b => (b.Coordinate - D.PlayerCell).sqrMagnitude).Take(3).ToList())
            play.Do("cell " + tree.Coordinate.x + " " + tree.Coordinate.y + "\npress 1\nframes 120\nrelease 1");
        string afterWood = D.CurrentObjective.Id;
        ReadMessages(play);
        // E opens the receipts, TRANSPORTER is crafted during 5 seconds, and E closes them.
        play.Do("key E\nclick UI/Receipts/Panel/AllItems/Panel/Viewport/Content/TRANSPORTER\nseconds 5\nkey E");
        string afterCraft = D.CurrentObjective.Id;
        ReadMessages(play);
        // Z is pressed before the cotton maker exists and leaves the grid off; the same key after
        // the cotton maker turns it on.
        play.Do("key Z");
        bool gridBeforeCotton = D.GridEnabled;
        Vector3Int at = FreePlace(1, 1, 0);
        play.Do("click Tools/Panel/Panel/TRANSPORTER/Button\ncell " + at.x + " " + at.y + "\npress 0\nrelease 0\nkey Escape");
        ReadMessages(play);
        Build(play, "COTTON_MAKER", 3);
        play.Do("key Z");

        Assert.Equal("COLLECT_WOOD", first);
        Assert.Equal("CRAFT_TRANSPORTER", afterWood);
        Assert.Equal("BUILD_TRANSPORTER", afterCraft);
        Assert.Equal("TRANSPORTER", Map.MapLayers[0].Buildings[at.x, at.y].Data.Id);
        Assert.False(gridBeforeCotton);
        Assert.True(D.GridEnabled);
        // Empty ids are left out of the done list.
        Assert.Equal(new[] { "COLLECT_WOOD", "CRAFT_TRANSPORTER", "BUILD_TRANSPORTER", "BUILD_COTTON" }, D.DoneObjectives.Where(o => o.Length > 0));
        Assert.Equal("BUILD_YARN", D.CurrentObjective.Id);
        Assert.False(D.TutorialDone);
    }

    [Fact]
    public void TutorialEndsWithTheClothMakerAndGivesAYarnQuestWhoseRewardIsCollected()
    {
        Play play = AfterTutorial();
        // The end of the tutorial gives exactly one quest.
        Quest quest = D.Quests.Single();
        var maker = (CraftBuilding)Build(play, "YARN_BALL_MAKER", D.PlayerCell + new Vector3Int(6, 0, 0));
        // a stock at its exit takes the yarn away
        ActiveComponent.Controller.MapController.Build(maker.outputs[0] + new Vector3Int(1, 1, 0), 0, Logic.GetCraftableObject("STOCK"), true);
        // Each poll delivers four cottons and then checks the quest, for up to 30 polls.
        WaitFor(play, () => { Deliver(maker, "COTTON", 4); return quest.IsCompleted(); }, 150);
        // The rewards are copied before collecting, since the quest then leaves D.Quests.
        var rewards = quest.Rewards.ToDictionary(r => r.Key, r => r.Value);
        string panel = play.Do("click QuestsAndOrganics/QuestsSmallBtn\nprint QuestsAndOrganics/QuestsBtn");
        // Counts of each reward item before collecting, at any quality.
        var before = rewards.Keys.ToDictionary(k => k, k => D.PlayerPocket.CountAtLeastQuality(k));
        play.Do("click QuestsAndOrganics/QuestsBtn/Quests/ProduceItemQuest/GetQuestRewardBtn");

        Assert.True(D.TutorialDone);
        Assert.True(ActiveComponent.Controller.QuestsView.gameObject.activeSelf);
        Assert.IsType<ProduceItemQuest>(quest);
        Assert.Equal("YARN_BALL", quest.Key);
        Assert.Contains("QuestsCompleteActual: 1 / 1", panel);
        // the quest's title is picked from its texts by the quest itself, the same on every start
        Assert.Contains("ProduceItemQuest/Title: Production order\n", panel);
        Assert.Empty(D.Quests);
        Assert.Equal(1, D.CompletedQuests);
        // CAT_KNOWLEDGE is left out; the remaining rewards land in the pocket.
        foreach (var reward in rewards.Where(r => r.Key != "CAT_KNOWLEDGE"))
            Assert.Equal(before[reward.Key] + reward.Value, D.PlayerPocket.CountAtLeastQuality(reward.Key));
        // a sell quest, as a shop's sale starts one, rewards knowledge, copper, metal or gold by chance
        var sellRewards = Enumerable.Range(0, 100).SelectMany(_ => new SellQuest("YARN_BALL", 10, 1f).Rewards.Keys).ToList();
        Assert.Contains("COPPER", sellRewards);
    }

    [Fact]
    public void EventsStackFadeAndJumpToTheirWindow()
    {
        Play play = Campaign();
        // T is pressed twice without a monument, yet the feed shows NoMonumentOnMap only once.
        string stacked = play.Do("key T\nkey T\nprint EventsView");
        // Six seconds let the event fade from the feed and from D.Events.
        play.Do("seconds 6");
        bool fadedFromTheFeed = GameObject.Find("EventsView").GetComponentsInChildren<EventButton>().All(e => e.name != "NoMonumentOnMap");
        Build(play, "MONUMENT");
        // the feed shows the latest events; the oldest one waits hidden
        Transform shown = GameObject.Find("EventsView").transform.Cast<Transform>().Where(e => e.name == "UnlockFinishedEvent").ElementAt(1);
        // The tooltip key without its "_NAME" suffix is the upgrade's id.
        string upgrade = shown.Find("Icon").GetComponent<TooltipHelper>().Key.Replace("_NAME", "");
        // Clicking the event opens the research view with the upgrade's parent selected.
        play.Do("click EventsView/UnlockFinishedEvent[1]/Icon");

        Assert.Single(stacked.Split('\n').Where(l => l.Contains("NoMonumentOnMap/Text: Build the monument to unlock research.")));
        Assert.True(fadedFromTheFeed);
        Assert.DoesNotContain(D.Events, e => e is NoMonumentOnMap);
        Assert.True(ActiveComponent.Controller.ResearchView.gameObject.activeSelf);
        Assert.Equal(D.Upgrades.Find(u => u.Id == upgrade).ParentId, ActiveComponent.Model.SelectedResearch.Id);
    }

    [Fact]
    public void WikiOpensWithItsKeyAndOnTheTopicOfAWindow()
    {
        Play play = Campaign();
        // H opens the wiki on its items page; the same key closes it again.
        string items = play.Do("key H\nprint UI/Information/Panel/Items");
        bool openedByKey = ActiveComponent.Controller.WikiViewController.acEnabled;
        play.Do("key H");
        bool closedByKey = !ActiveComponent.Controller.WikiViewController.acEnabled;
        var lab = Build(play, "KATZ_RESEARCH_LAB", 3);

        // The header button of the lab window opens the wiki's page for that building and closes
        // the lab window.
        string page = play.Do("cell " + lab.Coordinate.x + " " + lab.Coordinate.y + "\npress 0\nrelease 0\nclick UI/ResearchLab/Panel/Header/ToLab\nprint UI/Information/Panel/Buildings");
        // Adding a crafted CAT_ORIGIN and an empty list of observed cats makes the cats tab show
        // that cat.
        Logic.AddCraftedBuilding("CAT_ORIGIN", 1);
        D.ObservedCatsAndRequestsByTier["CAT"] = new System.Collections.Generic.List<Pair<int, string>>();
        // Opens the production page, the items tab and the cats tab in turn, printing the items
        // and the cat text.
        string pages = play.Do("click UI/Information/Panel/Buildings/WikiPanelBuildings/Production\nclick UI/Information/Panel/OpenWikiItemsTab\n" +
                               "print UI/Information/Panel/Items\nclick UI/Information/Panel/OpenWikiCatsTab\nprint UI/Information/Panel/Cats/Cat/CatText");

        Assert.True(openedByKey);
        Assert.True(closedByKey);
        Assert.Contains("ItemPrototype(Clone)/Icon: (WOOD_0)", items);
        Assert.Contains("Header/HeaderText: Dr. Katz's lab", page);
        Assert.Contains("InGame/CraftCost/CraftPrototype(Clone)/Icon: (WOOD_0)", page);
        Assert.False(ActiveComponent.Controller.ResearchLabWindow.gameObject.activeSelf);
        // The production locker is on and the logistics locker is off.
        Assert.True(GameObject.Find("UI/Information/Panel/Buildings/WikiPanelBuildings/ProductionLocker").activeSelf);
        Assert.False(GameObject.Find("UI/Information/Panel/Buildings/WikiPanelBuildings/LogisticsLocker").activeSelf);
        Assert.Contains("InGameText: Spun from two cottons; two make a cloth.", pages);
        Assert.Contains("InRealText: Kittens chase yarn to practise hunting.", pages);
        Assert.Contains("CatText: The first customer", pages);
    }
}
