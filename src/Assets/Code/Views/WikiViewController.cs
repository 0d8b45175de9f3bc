/*
 * Drives an in-game encyclopedia window with four tabs (buildings, cats, items, upgrades), each a
 * grid of tab buttons beside a detail panel for the selected entry. OnInit binds scene references
 * and wires the buttons. Redraw adds tab buttons from the save data in Model.CurrentData and from
 * the static definitions, never removes them, and re-shows whatever currentPage names through
 * RedrawPage. Each Redraw*Page method hides the other panels, highlights its tab, fills texts from
 * localization keys built as id plus a suffix, and stores the id in currentPage and in its tab's
 * last-page field. Receipt rows and icons are cloned from hidden prototypes and kept in lists so
 * the next draw can destroy them, and RedrawCatItems also runs on each simulation tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class WikiViewController : ActiveComponent {
    /// <summary>
    /// Building tab buttons keyed by id. Entries are added in Redraw and never removed, and the
    /// presence of a key is what RedrawPage and RedrawBuildingPage check before showing that page.
    /// </summary>
    Dictionary<string, GameObject> buildingTabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// Cat tab buttons for both regular and legendary cats; RedrawCatsPage subtracts the legendary
    /// count from this dictionary's size to get the height of the regular grid.
    /// </summary>
    Dictionary<string, GameObject> catTabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// Item tab buttons keyed by item id, filled from UnlockedItems.
    /// </summary>
    Dictionary<string, GameObject> itemTabs = new Dictionary<string, GameObject>();

    /// <summary>
    /// Shared by researched upgrade researches and global progression points, so both kinds appear
    /// in the one Upgrades grid.
    /// </summary>
    Dictionary<string, GameObject> upgradesTabs = new Dictionary<string, GameObject>();

    /// <summary>
    /// Cost entries cloned from craftPrototype on the building page; they are destroyed and rebuilt
    /// on every RedrawBuildingPage.
    /// </summary>
    List<GameObject> craftReciept = new List<GameObject>();
    /// <summary>
    /// Every receipt row made by SpawnCraftReciept or SpawnTradeReciept, on either page;
    /// RedrawBuildingPage destroys them and clears the list.
    /// </summary>
    List<GameObject> crafts = new List<GameObject>();
    /// <summary>
    /// Rows and icons built by RedrawCatItems. A mass-buy category row is added before the item
    /// icons parented under it.
    /// </summary>
    List<GameObject> catItems = new List<GameObject>();

    /// <summary>
    /// Cat icons on the items page for cats that request the shown item.
    /// </summary>
    List<Image> itemCats = new List<Image>();

    /// <summary>
    /// Runs once. It binds the fields, prepares prototypes and category locks, wires every button
    /// and sets the default page for each tab.
    /// </summary>
    protected override void OnInit() {
        base.OnInit();

        // Fills every [SceneBind] field from the hierarchy under this transform. Everything after
        // this line reads those fields, so this call must come first.
        SceneBindContainer.BindObjects(this, transform);

        // The building grid's cell size is captured once here; Redraw uses it to size the scroll
        // content as four columns.
        defaultSizeDelta = WikiBuildingsPanel.cellSize;

        buildingPrototype.gameObject.SetActive(false);
        itemPrototype.gameObject.SetActive(false);
        catPrototype.gameObject.SetActive(false);

        // This early Redraw creates the tab buttons. currentPage is still empty at this point, so
        // its closing RedrawPage call matches no tab and draws nothing.
        Redraw();

        exitBtn.onClick.AddListener(() => {
            Disable();
        });

        // The Logistics lock is left as the scene sets it, which matches the default
        // BuildingsCategory of LOGISTICS.
        ScienceLock.gameObject.SetActive(false);
        TerraformingLock.gameObject.SetActive(false);
        ProductionLock.gameObject.SetActive(false);

        // Maps each category name to its lock object so RedrawBuildingPage can move the highlight
        // by name. Clear comes first because Dictionary.Add throws on a duplicate key.
        CategoriesLocks.Clear();
        CategoriesLocks.Add("LOGISTICS", LogisticsLock.gameObject);
        CategoriesLocks.Add("PRODUCTION", ProductionLock.gameObject);
        CategoriesLocks.Add("SCIENCE", ScienceLock.gameObject);
        CategoriesLocks.Add("TERRAFORMING", TerraformingLock.gameObject);

        // Each category button jumps to a fixed first building, hides every lock, shows its own
        // lock and redraws. Redraw filters tabs by the new category and then draws currentPage; if
        // that id has no tab, RedrawPage does nothing and the detail panel keeps its old content.
        LogisticsBtn.onClick.AddListener(() => {
            lastBuildingPage = "TRANSPORTER";
            currentPage = "TRANSPORTER";
            DisableBuildingsCategoryLockers();

            LogisticsLock.gameObject.SetActive(true);

            BuildingsCategory = "LOGISTICS";
            Redraw();
        });

        ProductionBtn.onClick.AddListener(() => {
            lastBuildingPage = "CAT_ORIGIN";
            currentPage = "CAT_ORIGIN";
            DisableBuildingsCategoryLockers();

            ProductionLock.gameObject.SetActive(true);

            BuildingsCategory = "PRODUCTION";
            Redraw();
        });

        ScienceBtn.onClick.AddListener(() => {
            lastBuildingPage = "MONUMENT";
            currentPage = "MONUMENT";
            DisableBuildingsCategoryLockers();

            ScienceLock.gameObject.SetActive(true);

            BuildingsCategory = "SCIENCE";
            Redraw();
        });

        TerraformingBtn.onClick.AddListener(() => {
            lastBuildingPage = "SMALL_COTTON_TREE";
            currentPage = "SMALL_COTTON_TREE";
            DisableBuildingsCategoryLockers();

            TerraformingLock.gameObject.SetActive(true);

            BuildingsCategory = "TERRAFORMING";
            Redraw();
        });

        // Default page for each tab. Tab buttons reopen the last page shown in their tab, so these
        // ids are what the first click on each tab shows.
        currentPage = "PRICE_FIX_SHOP";
        lastBuildingPage = "PRICE_FIX_SHOP";
        lastCatPage = "CAT";
        lastItemPage = "YARN_BALL";
        lastUpgrade = "DRONE";

        // RedrawBuildingPage draws nothing if this id has no tab. In that case it only sets
        // lastBuildingPage to the first existing tab key, when there is one.
        RedrawBuildingPage("PRICE_FIX_SHOP");

        // Only the Buildings panel stays visible at start.
        Cats.gameObject.SetActive(false);
        Items.gameObject.SetActive(false);
        Upgrades.gameObject.SetActive(false);

        upgradePrototype.gameObject.SetActive(false);

        // Refreshes the cat request pyramid on every simulation tick; RedrawCatItems returns at
        // once while the Cats panel is hidden.
        Model.OnSimulationTick.AddListener(RedrawCatItems);

        // Each tab button restores the page last shown in that tab, not a fixed one.
        OpenWikiBuildingsTab.onClick.AddListener(() => {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            currentPage = lastBuildingPage;
            RedrawBuildingPage(currentPage);
        });

        OpenWikiCatsTab.onClick.AddListener(() => {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            currentPage = lastCatPage;
            RedrawCatsPage(currentPage);
        });

        OpenWikiItemsTab.onClick.AddListener(() => {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            currentPage = lastItemPage;
            RedrawItemsPage(currentPage);
        });

        OpenWikiUpgradesTab.onClick.AddListener(() => {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            currentPage = lastUpgrade;
            RedrawUpgradesPage(currentPage);
        });

        // A sound from this list is picked at random on each click of the talk button.
        var RandomCatSounds = new List<string>();
        RandomCatSounds.Add("CatMeow1");
        RandomCatSounds.Add("CatMeow2");
        RandomCatSounds.Add("CatPurr");

        // Each click picks a random sound and a random line from the localized CAT_TALK_ text for
        // currentPage, whose lines are separated by ';'. Example: the text "Hi;Bye" gives either
        // "Hi" or "Bye".
        LegendaryTalk.onClick.AddListener(() => {
            Sound.Play(RandomCatSounds.GetRandomItem(), SoundGroup.UI);

            LegendaryTalkCat.sprite = Logic.GetItemSprite(currentPage);

            LegendaryTalkText.text = Localization.TextResources.GetString("CAT_TALK_" + currentPage).Split(';').ToList().GetRandomItem();
        });
    }

    /// <summary>
    /// Plays the click sound and hides all four category locks; the calling category button then
    /// shows its own lock again.
    /// </summary>
    void DisableBuildingsCategoryLockers() {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);

        LogisticsLock.gameObject.SetActive(false);
        ScienceLock.gameObject.SetActive(false);
        TerraformingLock.gameObject.SetActive(false);
        ProductionLock.gameObject.SetActive(false);
    }

    /// <summary>
    /// Public entry that rebuilds the tabs and redraws the current page.
    /// </summary>
    public void ForceRedraw() {

        Redraw();
    }

    /// <summary>
    /// Creates a building tab once per id, and a repeated key does nothing. The click handler
    /// reports the opened page to Controller before drawing it.
    /// </summary>
    private void CreateBuildingBtn(string key)
    {
        if (!buildingTabs.ContainsKey(key))
        {
            var newBuild = UnityUtils.CloneUIElement(buildingPrototype.gameObject).GetComponent<Button>();
            newBuild.gameObject.SetActive(true);

            var id = key;
            newBuild.onClick.AddListener(() => {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                Controller.OnWikiPageOpened(id);

                RedrawBuildingPage(id);
            });
            // Tooltip and icon come from the id. The Active marker starts hidden, and only
            // RedrawBuildingPage turns it on for the selected tab.
            newBuild.gameObject.GetComponent<TooltipHelper>().Key = id + "_NAME";
            newBuild.gameObject.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetBuildingIcon(id);
            newBuild.gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);

            buildingTabs.Add(id, newBuild.gameObject);
        }
    }
    /// <summary>
    /// Returns early when there is no save data. Otherwise it adds any missing tabs for buildings,
    /// items, cats and upgrades, filters and orders the building tabs by category, resizes the
    /// building grid and redraws currentPage.
    /// </summary>
    protected override void Redraw() {
        if (Model.CurrentData == null) return;
        base.Redraw();

        // Walks buildings in Logic's sort order so tabs are created in that order. An id needs a
        // research entry in the save and a wiki unlock; in scenarios it must also be an allowed
        // research.
        foreach (var id in Logic.GetBuildingsSortingOrder())
        {
            var b = Model.CurrentData.Researches.Find((i) => i.Id == id);
            if (b != null)
            {
                if (Model.CurrentData.UnlockedWikiBuildings.Contains(b.Id))
                {
                    if (Model.IsScenario)
                    {
                        if (Model.CurrentData.AllowedResearchesInScenario.Contains(b.Id))
                        CreateBuildingBtn(b.Id);
                    }
                    else
                    {
                        CreateBuildingBtn(b.Id);
                    }
                }
            }
        }

        // Shows only tabs whose building lists the current BuildingsCategory among its Categories,
        // and counts the visible ones for the grid height below. Tabs with no craftable data keep
        // their previous visibility.
        int countBuildings = 0;
        foreach (var item in buildingTabs) {
            var bd = Logic.GetCraftableObject(item.Key);
            if (bd != null) {
                item.Value.gameObject.SetActive(bd.Categories.Contains(BuildingsCategory));
                if (item.Value.gameObject.activeSelf) {
                    countBuildings++;
                }
            }
        }

        // Orders visible tabs by moving them to the end, subcategory by subcategory, in the order
        // of the semicolon-separated setting. Tabs whose SecondaryCategory is not listed are never
        // moved, so they stay in front. Example: setting "A;B" with tabs B1, X1, A1 gives X1, A1,
        // B1.
        var sortSubcategories = ActiveComponent.StaticData.Settings.BuildingsSortSubcategories.Split(';');
        foreach (var category in sortSubcategories) {
            if (category != "CRAFT") {
                foreach (var item in buildingTabs) {
                    if (item.Value.activeSelf) {
                        var bd = Logic.GetCraftableObject(item.Key);

                        if (bd != null) {
                            if (bd.SecondaryCategory == category) item.Value.transform.SetAsLastSibling();
                        }
                    }
                }
            } else {
                // Inside the CRAFT subcategory, tabs are grouped again by CraftSortingCategory in
                // the order of a second setting, and tabs with no sorting category go last.
                var craftSortCategories = ActiveComponent.StaticData.Settings.SortingOutputCraftCategories.Split(';');

                foreach (var secondaryCategory in craftSortCategories) {
                    foreach (var item in buildingTabs) {
                        if (item.Value.activeSelf) {
                            var bd = Logic.GetCraftableObject(item.Key);

                            if (bd != null) {
                                if (bd.SecondaryCategory == category && bd.CraftSortingCategory == secondaryCategory) item.Value.transform.SetAsLastSibling();
                            }
                        }
                    }
                }

                foreach (var item in buildingTabs) {
                    if (item.Value.activeSelf) {
                        var bd = Logic.GetCraftableObject(item.Key);

                        if (bd != null) {
                            if (bd.SecondaryCategory == category && string.IsNullOrEmpty(bd.CraftSortingCategory)) item.Value.transform.SetAsLastSibling();
                        }
                    }
                }
            }
        }

        // One item tab for each unlocked id that Logic classes as an item; ids that already have a
        // tab are skipped.
        foreach (var itemId in ActiveComponent.Model.CurrentData.UnlockedItems) {
            if (!itemTabs.ContainsKey(itemId) && Logic.IsItem(itemId)) {


                var item = UnityUtils.CloneUIElement(itemPrototype.gameObject).GetComponent<Button>();
                item.gameObject.SetActive(true);

                var id = itemId;
                item.onClick.AddListener(() => {
                    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    Controller.OnWikiPageOpened(id);



                    RedrawItemsPage(id);
                });
                item.gameObject.GetComponent<TooltipHelper>().Key = id + "_NAME";
                item.gameObject.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(id);
                item.gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
                itemTabs.Add(id, item.gameObject);
            }
        }

        // The Cats and Items tab buttons appear only once there is at least one observed cat or
        // unlocked item. Their panels are set the same way here, and the CloseAllTabs in a later
        // page redraw hides the ones not selected.
        OpenWikiCatsTab.gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier.Count > 0);
        Cats.gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier.Count > 0);

        OpenWikiItemsTab.gameObject.SetActive(ActiveComponent.Model.CurrentData.UnlockedItems.Count > 0);
        Items.gameObject.SetActive(ActiveComponent.Model.CurrentData.UnlockedItems.Count > 0);

        // Regular cat tabs use the cat's _DEFAULT sprite and hide the legendary backing.
        foreach (var cat in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier) {
            if (!catTabs.ContainsKey(cat.Key)) {
                var newCat = UnityUtils.CloneUIElement(catPrototype.gameObject).GetComponent<Button>();
                newCat.gameObject.SetActive(true);
                var id = cat.Key;
                newCat.onClick.AddListener(() => {
                    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    Controller.OnWikiPageOpened(id);

                    RedrawCatsPage(id);
                });
                newCat.gameObject.GetComponent<TooltipHelper>().Key = id + "_NAME";
                newCat.gameObject.transform.Find("BackLegendary").gameObject.SetActive(false);
                newCat.gameObject.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(id + "_DEFAULT");
                newCat.gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
                catTabs.Add(id, newCat.gameObject);
            }
        }

        // Legendary cats are parented under LegendaryPanel instead of the main grid, show
        // BackLegendary and use the plain id as their sprite key. They share catTabs with regular
        // cats, so an id found in both sources gets only its first tab.
        foreach (var cat in ActiveComponent.Model.CurrentData.ObservedLegendaryCats) {
            if (!catTabs.ContainsKey(cat)) {
                var newCat = UnityUtils.CloneUIElement(catPrototype.gameObject).GetComponent<Button>();
                newCat.gameObject.transform.SetParent(LegendaryPanel.transform);
                newCat.gameObject.SetActive(true);
                var id = cat;
                newCat.onClick.AddListener(() => {
                    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                    Controller.OnWikiPageOpened(id);

                    RedrawCatsPage(id);
                });
                newCat.gameObject.GetComponent<TooltipHelper>().Key = id + "_NAME";
                newCat.gameObject.transform.Find("BackLegendary").gameObject.SetActive(true);
                newCat.gameObject.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(id);
                newCat.gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
                catTabs.Add(id, newCat.gameObject);
            }
        }

        // Upgrade tabs come from researches that are not hidden, are tagged UPGRADE, are allowed
        // in the scenario, are researched, and have either no unlock objective or one that exists
        // among the static objectives.
        foreach (var item in ActiveComponent.Model.CurrentData.Researches)
        {
            var cond = !item.Hidden && item.Categories.Contains("UPGRADE");
            if (Model.IsScenario) 
            {
                cond = cond && ActiveComponent.Model.CurrentData.AllowedResearchesInScenario.Contains(item.Id);
            }    
            if (cond && item.IsResearched())
                if (string.IsNullOrEmpty(item.UnlockObjective) || ActiveComponent.StaticData.Objectives.Find((o) => o.Id == item.UnlockObjective) != null) {
                    if (!upgradesTabs.ContainsKey(item.Id)) {
                        var newUpgrade = UnityUtils.CloneUIElement(upgradePrototype.gameObject).GetComponent<Button>();
                        newUpgrade.gameObject.SetActive(true);
                        var id = item.Id;
                        newUpgrade.onClick.AddListener(() => {
                            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                            Controller.OnWikiPageOpened(id);



                            RedrawUpgradesPage(id);
                        });
                        newUpgrade.gameObject.GetComponent<TooltipHelper>().Key = id + "_NAME";
                        newUpgrade.gameObject.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetBuildingIcon(id);
                        newUpgrade.gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
                        upgradesTabs.Add(id, newUpgrade.gameObject);
                    }
                }
        }
        // Global progression points also get upgrade tabs, with their own icon lookup. Points with
        // Hidden set or a Comics entry are skipped. A point tied to a research also needs that
        // research done and its unlock objective defined.
        foreach (var item in ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints) {
            if (!upgradesTabs.ContainsKey(item)) {
                var gp = ActiveComponent.StaticData.GlobalProgression.Find((z) => z.Id == item);
                if (!gp.Hidden) if (string.IsNullOrEmpty(gp.Comics)) {
                        var building = ActiveComponent.Model.CurrentData.Researches.Find((cd) => cd.Id == gp.UnlockWithResearch);
                        if (string.IsNullOrEmpty(gp.UnlockWithResearch) || (building.IsResearched() && ActiveComponent.StaticData.Objectives.Find((o) => o.Id == gp.UnlockObjective) != null))
                        {
                            
                                var newUpgrade = UnityUtils.CloneUIElement(upgradePrototype.gameObject).GetComponent<Button>();
                                newUpgrade.gameObject.SetActive(true);
                                var id = item;
                                newUpgrade.onClick.AddListener(() => {
                                    Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                                    Controller.OnWikiPageOpened(id);



                                    RedrawUpgradesPage(id);
                                });
                                newUpgrade.gameObject.GetComponent<TooltipHelper>().Key = id + "_NAME";
                                newUpgrade.gameObject.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetGlobalProgressionIcon(id);
                                newUpgrade.gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
                                upgradesTabs.Add(id, newUpgrade.gameObject);
                        }
                    }
            }
        }

        // Row count for a four-column grid, rounded up. Example: 10 visible tabs give 10 / 4 = 2
        // with remainder 2, so 3 rows and a content size of (4 * cell width, 3 * cell height).
        // Grid spacing is not included.
        var bRows = countBuildings / 4;
        if (countBuildings % 4 > 0) bRows++;
        buildingWikiContent.sizeDelta = new Vector2(defaultSizeDelta.x * 4, bRows * defaultSizeDelta.y);

        // Redraws the last page shown, in whichever tab owns it.
        RedrawPage(currentPage);

        // Sets the building list scrollbar back to value 1 after the content size has changed.
        buildingWikiScroll.value = 1;
    }

    /// <summary>
    /// Hides all four detail panels. Each page redraw calls this and then shows its own panel.
    /// </summary>
    void CloseAllTabs() {
        Cats.gameObject.SetActive(false);
        Buildings.gameObject.SetActive(false);
        Items.gameObject.SetActive(false);
        Upgrades.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sends id to the tab that owns it, checking buildings, cats, items and then upgrades; the
    /// first match wins. An unknown id, including the empty string, does nothing.
    /// </summary>
    public void RedrawPage(string id) {
        if (ActiveComponent.Model.CurrentData == null) return;
        if (buildingTabs.ContainsKey(id)) {
            RedrawBuildingPage(id);
            return;
        }

        if (catTabs.ContainsKey(id)) {
            RedrawCatsPage(id);
            return;
        }

        if (itemTabs.ContainsKey(id)) {
            RedrawItemsPage(id);
            return;
        }

        if (upgradesTabs.ContainsKey(id)) {
            RedrawUpgradesPage(id);
            return;
        }
    }

    /// <summary>
    /// Clones one receipt row from the given prototype and fills its time, inputs and outputs.
    /// ExtraQuantity is added to each output count and BonusWorkTime to the time. Callers pass
    /// upgrade sums in which BonusWorkTime collects only negative time changes. Example: r.Time 10
    /// with upgrades of -2 and -3 shows 5.
    /// </summary>
    private void SpawnCraftReciept(Receipt r, GameObject recieptPrototype, int ExtraQuantity = 0, int BonusWorkTime = 0 ) {
        var rp = UnityUtils.CloneUIElement(recieptPrototype);
        // Kept in crafts so RedrawBuildingPage can destroy it later.
        crafts.Add(rp);

        var time = rp.transform.Find("Progress").Find("TicksCount").GetComponent<TMP_Text>();
        int textNum = r.Time + BonusWorkTime;
        time.text = textNum.ToString();



        // The row has one Input slot, and one clone is made per extra input, giving exactly
        // r.Input.Count slots so index j below stays in range. With no inputs, the original slot
        // remains for the fake source.
        List<Image> inputs = new List<Image>();

        var input = rp.transform.Find("Input").GetComponent<Image>();
        inputs.Add(input);

        for (int k = 1; k < r.Input.Count; k++) {
            // Each clone moves to the front of its sibling list.
            var tryClone = UnityUtils.CloneUIElement(input.gameObject).GetComponent<Image>();
            inputs.Add(tryClone);
            (tryClone).transform.SetAsFirstSibling();
        }

        



        // j advances once per input whether or not a sprite was found, which keeps slot indexes
        // aligned with the input order.
        int j = 0;
        foreach (var i in r.Input) {
            var sprite = Logic.GetItemSprite(i.Key, r.InputQuality[i.Key]);
            inputs[j].GetComponent<TooltipHelper>().Key = string.Empty;
            inputs[j].GetComponent<TooltipHelper>().Text = Logic.GetItemTooltipName(i.Key, r.InputQuality[i.Key]);
            var id = i.Key;

            var source = ActiveComponent.StaticData.ResourcesSources.Find((rs) => rs.Id == i.Key);
            if (source != null) // если этот ресурс порождает другой (например, утюг - чугун)
            {
                // Looks for a source that changes into this one; if there is one, the wiki link
                // goes to that source instead. Example: if source A has ChangeToObject B and the
                // input is B, the link key becomes A.
                var deriveSource = ActiveComponent.StaticData.ResourcesSources.Find((rs) => rs.ChangeToObject == source.Id); 
                if (deriveSource != null)
                {
                    id = deriveSource.Id;
                }
            }


            // Links to the page already shown are disabled, both the WikiHelper and the Button, so
            // an icon of the current entry cannot reopen it.
            var isEnabled = id != currentPage;
            inputs[j].GetComponent<WikiHelper>().Key = id;
            inputs[j].GetComponent<WikiHelper>().enabled = isEnabled;
            inputs[j].GetComponent<Button>().enabled = isEnabled;
            if (sprite != null) {

                inputs[j].sprite = sprite;
                var text = inputs[j].transform.Find("Text").GetComponent<TMP_Text>();
                int textNum1 = i.Value;
                // The count label is blank for quantities of 1 or less. Example: 3 shows "3" and 1
                // shows nothing.
                text.text =  textNum1 <= 1 ? string.Empty : textNum1.ToString();
                j++;
            } else {

                // With no item sprite, the input is drawn as a building or object. A biome icon
                // keyed id + "_" + PerfectBiom is tried first and also replaces the tooltip text;
                // otherwise the plain building icon is used. Neither path sets the count label.
                if (r.PerfectBiom.Length > 0) {
                    sprite = Logic.GetBuildingIcon(i.Key + "_" + r.PerfectBiom);
                    if (sprite != null) {

                        inputs[j].sprite = sprite;
                        inputs[j].GetComponent<TooltipHelper>().Text = Localization.TextResources.GetString(i.Key + "_" + r.PerfectBiom + "_NAME");
                        j++;
                        continue;
                    }
                }

                sprite = Logic.GetBuildingIcon(i.Key);

                if (sprite != null) {

                    inputs[j].sprite = sprite;
                    j++;
                } else {
                    j++;
                }
            }
        }

        // j stays 0 only when the receipt has no inputs. In that case a FakeCraftSource, if set,
        // fills the single slot as a non-clickable icon, trying the item sprite first and the
        // building icon second.
        if (j == 0)
        {
            if (!string.IsNullOrEmpty(r.FakeCraftSource))
            {
                var sprite = Logic.GetItemSprite(r.FakeCraftSource);
                inputs[j].GetComponent<TooltipHelper>().Key = r.FakeCraftSource + "_NAME";
                inputs[j].GetComponent<WikiHelper>().enabled = false;
                inputs[j].GetComponent<Button>().enabled = false;
                if (sprite != null) {
                    inputs[j].sprite = sprite;
                } else {
                    sprite = Logic.GetBuildingIcon(r.FakeCraftSource);
                    if (sprite != null) {
                        inputs[j].sprite = sprite;
                    }
                }
                
            }

        }


        // Outputs are written into the row's single Output slot.
        List<Image> outputs = new List<Image>();

        var output = rp.transform.Find("Output").GetComponent<Image>();
        outputs.Add(output);

        j = 0;
        foreach (var i in r.Output) {
            var sprite = Logic.GetItemSprite(i.Key, r.OutputQuality[i.Key]);
            // As with inputs, a link to the current page is disabled.
            var isEnabled = i.Key != currentPage;

            outputs[j].GetComponent<TooltipHelper>().Text = Logic.GetItemTooltipName(i.Key, r.OutputQuality[i.Key]);
            outputs[j].GetComponent<WikiHelper>().Key = i.Key;
            outputs[j].GetComponent<WikiHelper>().enabled = isEnabled;
            outputs[j].GetComponent<Button>().enabled = isEnabled;

            if (sprite != null) {
                var text = outputs[j].transform.Find("Text").GetComponent<TMP_Text>();
                // The upgrade bonus is added to the shown count. Example: output 2 with
                // ExtraQuantity 1 shows "3", and output 1 with no bonus shows nothing.
                int textNum1 = i.Value + ExtraQuantity;
                text.text = textNum1 <= 1 ? string.Empty : textNum1.ToString();

                outputs[j].sprite = sprite;
                j++;
            } else {


                // Outputs without an item sprite fall back to the building icon and get no count
                // label.
                sprite = Logic.GetBuildingIcon(i.Key);

                if (sprite != null) {

                    outputs[j].sprite = sprite;
                    j++;
                } else {
                    j++;
                }
            }
        }
    }
    /// <summary>
    /// Builds one trade receipt row with a single input and a single output. The time slot shows
    /// the localized VARYING_AMOUNT text instead of a tick count. Two extra clones of the input
    /// slot show the organization tier image and the guild emblem ahead of the input.
    /// </summary>
    private void SpawnTradeReciept(TradingReceipt r, GameObject recieptPrototype) {
        var rp = UnityUtils.CloneUIElement(recieptPrototype);
        crafts.Add(rp);


        var textObj = rp.transform.Find("Progress").Find("TicksCount").GetComponent<TMP_Text>();


        textObj.text = Localization.TextResources.GetString("VARYING_AMOUNT");
        textObj.GetComponent<TooltipHelper>().enabled = false;



        List<Image> inputs = new List<Image>();

        var orgInput = rp.transform.Find("Input").GetComponent<Image>();
        inputs.Add(orgInput);

        int j = 0;

        {
            var sprite = Logic.GetItemSprite(r.Input.First, r.InputQuality.Second);
            inputs[j].GetComponent<TooltipHelper>().Key = string.Empty;


            // Tier image from the sprite path UI/Organizations/<organization>_<tier>, with tooltip
            // key TIER_<tier>.
            var orgImage = UnityUtils.CloneUIElement(orgInput.gameObject).GetComponent<Image>();
            orgImage.sprite = Logic.GetSprite("UI/Organizations/" + r.Organization + "_" + r.Tier);
            orgImage.GetComponent<TooltipHelper>().Key = "TIER_" + r.Tier;
            orgImage.transform.SetAsFirstSibling();


            // Organization emblem with tooltip "GUILD: <short name>". It is cloned after the tier
            // image and also moved first, so it sits before it.
            var orgName = UnityUtils.CloneUIElement(orgInput.gameObject).GetComponent<Image>();
            orgName.sprite = Logic.GetSprite("UI/Organizations/" + r.Organization);
            orgName.GetComponent<TooltipHelper>().Text = Localization.TextResources.GetString("GUILD") + ": " + Localization.TextResources.GetString(r.Organization + "_NAME_SHORT");
            orgName.transform.SetAsFirstSibling();

            var id = r.Input.First;


            // Disabled when the input is the page now shown.
            var isEnabled = id != currentPage;
            inputs[j].GetComponent<TooltipHelper>().Text = Logic.GetItemTooltipName(r.Input.First, r.InputQuality.Second);
            inputs[j].GetComponent<WikiHelper>().Key = id;
            inputs[j].GetComponent<WikiHelper>().enabled = isEnabled;
            inputs[j].GetComponent<Button>().enabled = isEnabled;
            if (sprite != null) {

                inputs[j].sprite = sprite;
                var text = inputs[j].transform.Find("Text").GetComponent<TMP_Text>();
                text.text = r.Input.Second.ToString();

                // The amount text is always written, but it is visible only for amounts above 1.
                text.gameObject.SetActive(r.Input.Second > 1);
            }
        }




        List<Image> outputs = new List<Image>();

        var output = rp.transform.Find("Output").GetComponent<Image>();
        outputs.Add(output);

        {
            var sprite = Logic.GetItemSprite(r.Output.First, r.OutputQuality.Second);
            var isEnabled = r.Output.First != currentPage;

            outputs[j].GetComponent<TooltipHelper>().Text = Logic.GetItemTooltipName(r.Output.First, r.OutputQuality.Second);
            outputs[j].GetComponent<WikiHelper>().Key = r.Output.First;
            outputs[j].GetComponent<WikiHelper>().enabled = isEnabled;
            outputs[j].GetComponent<Button>().enabled = isEnabled;

            // The output amount text is blank when the amount is exactly 1.
            if (r.Output.Second == 1) {
                outputs[j].transform.Find("Text").GetComponent<TMP_Text>().text = string.Empty;
            } else {
                outputs[j].transform.Find("Text").GetComponent<TMP_Text>().text = r.Output.Second.ToString();
            }
            outputs[j].sprite = sprite;
        }
    }

    /// <summary>
    /// Shows the detail panel for a building or resource: description texts, external link buttons,
    /// construction cost and, for buildings with work logic, every receipt, including those added
    /// by researched upgrades. Without a tab for id, it only resets lastBuildingPage to the first
    /// tab key, when one exists, and returns.
    /// </summary>
    public void RedrawBuildingPage(string id) {
        if (Model == null) return;
        if (Model.CurrentData == null) return;


        if (!buildingTabs.ContainsKey(id)) {
            if (buildingTabs.Count > 0) {
                lastBuildingPage = new List<string>(buildingTabs.Keys)[0];
                id = lastBuildingPage;
            }
            return;
        }

        var building = Logic.GetCraftableObject(id);
        // If the building is outside the current category, this switches to its first category,
        // moves the lock highlight and calls Redraw so the grid shows that category. That first
        // category must be one of the four CategoriesLocks keys or the indexer throws. Redraw
        // draws currentPage, still the previous page here, and this method then continues and
        // draws id.
        if (!building.Categories.Contains(BuildingsCategory)) {
            BuildingsCategory = building.Categories[0];
            foreach (var item in CategoriesLocks) {
                item.Value.SetActive(false);
            }
            CategoriesLocks[BuildingsCategory].gameObject.SetActive(true);
            Redraw();
        }

        CloseAllTabs();
        Buildings.gameObject.SetActive(true);

        // Clears the Active marker on every tab; this tab's marker is set further down.
        foreach (var item in buildingTabs) {
            item.Value.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
        }

        header.text = Localization.TextResources.GetString(id + "_NAME");
        inGame.text = Localization.TextResources.GetString(id + "_IN_GAME_TEXT");

        var b = Logic.GetCraftableObject(id);

        // A resource that changes into another object gets a regrow line, using the ChangeTime of
        // that target object. Example: ChangeTime 5 with SimulationTimeScale 2 fills #VALUE0 with
        // 5 and #VALUE1 with 10.
        if (b.IsResource()) {
            if ((b as ResourceData).ChangeToObject.Length > 0) {
                var rd = Logic.GetCraftableObject((b as ResourceData).ChangeToObject) as ResourceData;
                if (rd.ChangeTime != 0) {
                    inGame.text += Localization.TextResources.GetString("REGROW_CYCLE_TIME").Replace("#VALUE0", rd.ChangeTime.ToString()).Replace("#VALUE1", (rd.ChangeTime * ActiveComponent.Model.SimulationTimeScale).ToString());
                }
            }
        } else {
            // Non-resources get a throughput line chosen by Type: cross routers, transport types
            // (TRANSPORTER, any SPLITTER, TUNNEL) or manipulators.
            if (b.Type == "CROSSROUTER") {
                inGame.text += Localization.TextResources.GetString("THROUGHPUT_CROSS_ROUTER");
            } else if (b.Type == "TRANSPORTER" || b.Type.Contains("SPLITTER") || b.Type == "TUNNEL") {
                inGame.text += Localization.TextResources.GetString("THROUGHPUT_PER_TICK_1");
            } else if (b.Type.Contains("MANIPULATOR")) {

                // Manipulator time adds the ExtraCraftTime of every researched upgrade of this
                // building, positive or negative. Example: WorkTime 4 with upgrades of +2 and -1
                // shows 5.
                int manipulatorCraftTime = b.WorkTime;

                foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades)
                {
                    if (upgrade.IsResearched() && upgrade.ParentId == b.Id)
                    {
                        manipulatorCraftTime += upgrade.ExtraCraftTime;
                    }
                }

                inGame.text += Localization.TextResources.GetString("THROUGHPUT_PER_FEW_TICKS").Replace("#VALUE", manipulatorCraftTime.ToString());
            }

        }
        // Copies the full text into the fallback label that shows when there are neither receipts
        // nor a blueprint example.
        InGameTextNoReceiptes.text = inGame.text;
        // The main text stays visible for the CRAFT, COLLECT and FISHING_PIER types; every other
        // type goes through the blueprint branch below.
        inGame.gameObject.SetActive(b.Type == "CRAFT" || b.Type == "COLLECT" || b.Type == "FISHING_PIER");

        // Destroys the blueprint instance from the previous call, if any, so at most one exists.
        if (curBlueprintHelp != null) DestroyImmediate(curBlueprintHelp);

        if (inGame.gameObject.activeSelf)
        {
            InGameTextNoReceiptes.gameObject.SetActive(false);
        }
        else
        {
            // Loads a per-building example from WikiHelpPrefabs/<id>_BP. If it exists, it is
            // instantiated under BlueprintExample and the main text is shown; otherwise the
            // example area is hidden and the fallback label shows the text.
            var blueprintPrefab = Logic.GetPrefab($"WikiHelpPrefabs/{b.Id}_BP");

            if (blueprintPrefab != null)
            {

                BlueprintExample.gameObject.SetActive(true);
                var instance = UnityEngine.Object.Instantiate(
                    blueprintPrefab,
                    BlueprintExample.transform.position,
                    Quaternion.identity,
                    BlueprintExample.transform
                );

                var drawPositions = instance.GetComponentsInChildren<BlueprintSchemeToImage>();
                // Each scheme drawer inside the new instance is initialised right after
                // instantiation.
                for (int i = 0; i < drawPositions.Length; i++)
                {
                    drawPositions[i].Init();
                }


                curBlueprintHelp = instance;

                InGameTextNoReceiptes.gameObject.SetActive(false);
                inGame.gameObject.SetActive(true);
            }
            else
            {
                BlueprintExample.gameObject.SetActive(false);
                InGameTextNoReceiptes.gameObject.SetActive(true);
            }


        }

        inReal.text = Localization.TextResources.GetString(id + "_IN_REAL_TEXT");


        lastBuildingPage = id;
        currentPage = id;

        // Link keys use WikiUrlLink as their base when it is non-empty, and the id otherwise. Each
        // link button is hidden when its localized text contains NO_TEXT$.
        var compressedWiki = id;

        if (b.WikiUrlLink.Length > 0) {
            compressedWiki = b.WikiUrlLink;
        }

        var woString = Localization.TextResources.GetString(compressedWiki + "_WIKI");
        var viString = Localization.TextResources.GetString(compressedWiki + "_VIDEO");
        var leString = Localization.TextResources.GetString(compressedWiki + "_LEARN");

        Wiki.UrlKey = compressedWiki + "_WIKI";
        Video.UrlKey = compressedWiki + "_VIDEO";
        Learn.UrlKey = compressedWiki + "_LEARN";
        Wiki.gameObject.SetActive(!woString.Contains("NO_TEXT$"));
        Video.gameObject.SetActive(!viString.Contains("NO_TEXT$"));
        Learn.gameObject.SetActive(!leString.Contains("NO_TEXT$"));

        buildingTabs[id].gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(true);

        // The cost prototype stays active while entries are cloned and is hidden again at the end
        // of the method.
        craftPrototype.gameObject.SetActive(true);


        // Destroys the cost entries and receipt rows of the previous page before new ones are
        // built.
        foreach (var item in craftReciept) {
            DestroyImmediate(item.gameObject);
        }
        craftReciept.Clear();

        foreach (var item in crafts) {
            DestroyImmediate(item.gameObject);
        }
        crafts.Clear();

        building = Logic.GetCraftableObject(id);

        // The else further down belongs to this if, because the foreach is its only statement.
        // Buildings with a cost list that cost; the others fall back to manual recipes from
        // researched upgrades.
        if (building.ResourcesCost.Count != 0)
            foreach (var item in building.ResourcesCost) {
                var tip = UnityUtils.CloneUIElement(craftPrototype.gameObject).GetComponent<TooltipHelper>();
                // Ids found in the static item list use item sprites; any other id uses the
                // building icon.
                if (ActiveComponent.StaticData.Items.Find((j) => j.Id == item.Key) != null) {
                    tip.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(item.Key);
                } else {
                    tip.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetBuildingIcon(item.Key);
                }

                tip.transform.Find("Cou").GetComponent<TMP_Text>().text = item.Value.ToString();

                tip.Key = item.Key + "_NAME";
                craftReciept.Add(tip.gameObject);
            } else {
                // Fallback cost: the inputs of each researched upgrade's ExtraManualRecipe whose
                // first output key is this id. Every matching recipe adds its own entries, so two
                // matching recipes list both sets.
                foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades) {
                    if (upgrade.IsResearched() && !string.IsNullOrEmpty(upgrade.ExtraManualRecipe))
                    {
                        var receipt = ActiveComponent.StaticData.CraftReceipts.Find((r) => r.Id == upgrade.ExtraManualRecipe);
                        if (receipt != null)
                        {
                            if (receipt.Output.Keys.ToList()[0] == id)
                            {
                                foreach (var item in receipt.Input)
                                {
                                    var tip = UnityUtils.CloneUIElement(craftPrototype.gameObject).GetComponent<TooltipHelper>();
                                    if (ActiveComponent.StaticData.Items.Find((j) => j.Id == item.Key) != null)
                                    {
                                        tip.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetItemSprite(item.Key, receipt.InputQuality[item.Key]);
                                    }
                                    else
                                    {
                                        tip.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetBuildingIcon(item.Key);
                                    }

                                    tip.transform.Find("Cou").GetComponent<TMP_Text>().text = item.Value.ToString();

                                    tip.Key = item.Key + "_NAME";
                                    craftReciept.Add(tip.gameObject);
                                }
                            }
                        }
                        

                    }
                    
                }
            }

        // The no-cost background shows only when no cost entry was added.
        inGameNoCraft.gameObject.SetActive(craftReciept.Count == 0);


        // Crafts

        Crafts.gameObject.SetActive(building.Type != "SERVICE" && building.WorkLogics != null && building.WorkLogics.Count > 0);
        // Crafts and its background appear together, only for non-SERVICE buildings with at least
        // one work logic.
        CraftsBack.gameObject.SetActive(Crafts.gameObject.activeSelf);

        if (Crafts.gameObject.activeSelf) {

            // The output bonus is the sum of ExtraQuantity over the researched upgrades of this
            // building.
            int totalQuantity = 0;
            foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades)
            {
                if (upgrade.IsResearched() && upgrade.ParentId == building.Id)
                {
                    totalQuantity += upgrade.ExtraQuantity;
                }
            }

            // Only negative ExtraCraftTime values are summed, so shown receipt times can only go
            // down. Example: upgrades of +3 and -2 give -2.
            int totalWorktime = 0;
            foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades)
            {
                if (upgrade.IsResearched() && upgrade.ParentId == building.Id && upgrade.ExtraCraftTime < 0)
                {
                    totalWorktime += upgrade.ExtraCraftTime;
                }
            }

            // The receipt prototype is active while rows are cloned and is hidden again after the
            // loops.
            ReceiptPrototype.gameObject.SetActive(true);
            foreach (var logic in building.WorkLogics) {
                foreach (var receipt in Logic.GetRecieptsByID(logic)) {
                    SpawnCraftReciept(receipt, ReceiptPrototype.gameObject, totalQuantity, totalWorktime);
                }
            }
            // An upgrade's ExtraRecipe id is looked up among craft receipts first and then collect
            // receipts; an id found in neither is skipped.
            foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades) {
                if (upgrade.IsResearched() && !string.IsNullOrEmpty(upgrade.ExtraRecipe) && upgrade.ParentId == building.Id) {
                    var r = ActiveComponent.StaticData.CraftReceipts.Find((r) => r.Id == upgrade.ExtraRecipe);
                    if (r == null) {
                        r = ActiveComponent.StaticData.CollectReceipts.Find((r) => r.Id == upgrade.ExtraRecipe);
                    }
                    if (r != null) SpawnCraftReciept(r, ReceiptPrototype.gameObject, totalQuantity, totalWorktime);
                }
            }

            ReceiptPrototype.gameObject.SetActive(false);
        }

        craftPrototype.gameObject.SetActive(false);

    }

    /// <summary>
    /// Shows an upgrade or progression point: header, two description texts and link buttons keyed
    /// directly by id. Like the other pages, it returns early when id has no tab.
    /// </summary>
    public void RedrawUpgradesPage(string id) {
        if (ActiveComponent.Model.CurrentData == null) return;
        if (!upgradesTabs.ContainsKey(id)) {
            if (upgradesTabs.Count > 0) {
                lastUpgrade = new List<string>(upgradesTabs.Keys)[0];
                id = lastUpgrade;
            }
            return;
        }


        CloseAllTabs();
        Upgrades.gameObject.SetActive(true);

        foreach (var item in upgradesTabs) {
            item.Value.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
        }

        headerUpgrades.text = Localization.TextResources.GetString(id + "_NAME");
        inGameUpgrades.text = Localization.TextResources.GetString(id + "_IN_GAME_TEXT");
        inRealUpgrades.text = Localization.TextResources.GetString(id + "_IN_REAL_TEXT");

        lastUpgrade = id;
        currentPage = id;

        // These link buttons are hidden when their text contains NO_TEXT$; no WikiUrlLink override
        // applies on this page.
        string woString = Localization.TextResources.GetString(id + "_WIKI");
        string viString = Localization.TextResources.GetString(id + "_VIDEO");
        string leString = Localization.TextResources.GetString(id + "_LEARN");

        WikiUpgrades.UrlKey = id + "_WIKI";
        VideoUpgrades.UrlKey = id + "_VIDEO";
        LearnUpgrades.UrlKey = id + "_LEARN";
        WikiUpgrades.gameObject.SetActive(!woString.Contains("NO_TEXT$"));
        VideoUpgrades.gameObject.SetActive(!viString.Contains("NO_TEXT$"));
        LearnUpgrades.gameObject.SetActive(!leString.Contains("NO_TEXT$"));

        upgradesTabs[id].gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(true);
    }

    /// <summary>
    /// Shows an item: its texts, the cats that request it, and every building that can produce it,
    /// plus the trade port, with their receipts. Old cat icons and building blocks are destroyed
    /// first, and the scroll content height is summed from the new blocks.
    /// </summary>
    public void RedrawItemsPage(string id) {
        if (ActiveComponent.Model.CurrentData == null) return;
        if (!itemTabs.ContainsKey(id)) {
            if (itemTabs.Count > 0) {
                lastItemPage = new List<string>(itemTabs.Keys)[0];
                id = lastItemPage;
            }
            return;
        }
        headerItems.text = Localization.TextResources.GetString(id + "_NAME");

        CloseAllTabs();
        Items.gameObject.SetActive(true);

        foreach (var item in itemTabs) {
            item.Value.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
        }

        currentPage = id;
        lastItemPage = currentPage;

        itemTabs[id].gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(true);

        inGameItem.text = Localization.TextResources.GetString(id + "_IN_GAME_TEXT");
        inRealItem.text = Localization.TextResources.GetString(id + "_IN_REAL_TEXT");

        itemCatPrototype.gameObject.SetActive(true);
        foreach (var item in itemCats) {
            DestroyImmediate(item.gameObject);
        }
        itemCats.Clear();

        // Cats already shown, so the mass-request and upsale passes below do not add a second
        // icon.
        var addedCatsList = new List<string>();

        // First pass: cats whose tier requests include id, with the pyramid icon on and the mass
        // and upsale icons set by lookup. Those lookups index the mass and upsale maps by cat id,
        // so both maps need an entry for each such cat.
        foreach (var item in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier) {
            bool isCatFound = false;

            foreach (var request in item.Value) {
                if (request.Second == id) {
                    isCatFound = true;
                }
            }

            if (isCatFound) {
                var newCatIcon = UnityUtils.CloneUIElement(itemCatPrototype.gameObject).GetComponent<Image>();
                newCatIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(item.Key + "_DEFAULT");
                newCatIcon.transform.Find("Icon").gameObject.GetComponent<TooltipHelper>().Key = item.Key + "_NAME";


                newCatIcon.transform.gameObject.AddComponent<WikiHelper>().Key = item.Key;

                addedCatsList.Add(item.Key);


                itemCats.Add(newCatIcon);

                newCatIcon.transform.Find("PyramidIcon").gameObject.SetActive(true);
                newCatIcon.transform.Find("BusinessIcon").gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[item.Key].Contains(id));
                newCatIcon.transform.Find("UpsaleIcon").gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[item.Key].Contains(id));
            }
        }

        // Second pass: cats that want id only as a mass request, with the pyramid icon off.
        foreach (var item in ActiveComponent.Model.CurrentData.ObservedCatsMassRequests) {
            if (item.Value.Contains(id) && !addedCatsList.Contains(item.Key)) {
                var newCatIcon = UnityUtils.CloneUIElement(itemCatPrototype.gameObject).GetComponent<Image>();
                newCatIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(item.Key + "_DEFAULT");
                newCatIcon.transform.Find("Icon").gameObject.GetComponent<TooltipHelper>().Key = item.Key + "_NAME";


                newCatIcon.transform.gameObject.AddComponent<WikiHelper>().Key = item.Key;

                addedCatsList.Add(item.Key);

                itemCats.Add(newCatIcon);

                newCatIcon.transform.Find("PyramidIcon").gameObject.SetActive(false);
                newCatIcon.transform.Find("BusinessIcon").gameObject.SetActive(true);
                newCatIcon.transform.Find("UpsaleIcon").gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[item.Key].Contains(id));
            }
        }

        // Third pass: cats that want id only as an upsale request.
        foreach (var item in ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests) {
            if (item.Value.Contains(id) && !addedCatsList.Contains(item.Key)) {
                var newCatIcon = UnityUtils.CloneUIElement(itemCatPrototype.gameObject).GetComponent<Image>();
                newCatIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(item.Key + "_DEFAULT");
                newCatIcon.transform.Find("Icon").gameObject.GetComponent<TooltipHelper>().Key = item.Key + "_NAME";


                newCatIcon.transform.gameObject.AddComponent<WikiHelper>().Key = item.Key;

                addedCatsList.Add(item.Key);

                itemCats.Add(newCatIcon);

                newCatIcon.transform.Find("PyramidIcon").gameObject.SetActive(false);
                newCatIcon.transform.Find("BusinessIcon").gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[item.Key].Contains(id));
                newCatIcon.transform.Find("UpsaleIcon").gameObject.SetActive(true);
            }
        }

        itemCatPrototype.gameObject.SetActive(false);

        // Receipt rows are children of these blocks, so destroying a block removes its rows with
        // it.
        foreach (var item in BuildingsInItemsPage) {
            DestroyImmediate(item.gameObject);
        }
        BuildingsInItemsPage.Clear();

        // Total height for ItemsBuildingContent, increased once per building block.
        float scrollLengthSX = 0f;

        ItemsBuildingPrototype.gameObject.SetActive(true);

        // проверить какие здания обслуживавют данный предмет
        foreach (var building in ActiveComponent.StaticData.Buildings) {
            // Skips buildings with no work logic, with the "ML" unlock objective, or with Hidden
            // set.
            if (building.WorkLogics == null) continue;

            if (building.UnlockObjective == "ML") continue;
            if (building.Hidden) continue;

            // Stops at the first receipt, in any work logic, whose outputs include id.
            var found = false;
            foreach (var workLogics in building.WorkLogics) {
                foreach (var reciept in Logic.GetRecieptsByID(workLogics)) {
                    if (reciept.Output.ContainsKey(id)) {
                        found = true;
                        break;
                    }
                }
                if (found) break;
            }

            if (found) {
                var buildingInItemPage = UnityUtils.CloneUIElement(ItemsBuildingPrototype.gameObject);
                BuildingsInItemsPage.Add(buildingInItemPage);

                var proto = buildingInItemPage.transform.Find("Receipts").Find("ReceiptPrototype");

                var buildingImg = buildingInItemPage.transform.Find("Building").Find("BuildingIcon").GetComponent<Image>();
                buildingImg.sprite = Logic.GetBuildingIcon(building.Id);
                buildingImg.transform.GetComponent<TooltipHelper>().Key = building.Id + "_NAME";

                // A building not yet unlocked in the wiki shows a lock and a disabled button,
                // though its wiki link key is still set.
                var isResearched = ActiveComponent.Model.CurrentData.UnlockedWikiBuildings.Contains(building.Id);

                buildingInItemPage.transform.Find("Building").Find("LockImg").gameObject.SetActive(!isResearched);
                buildingImg.transform.GetComponent<WikiHelper>().Key = building.Id;
                buildingImg.transform.GetComponent<Button>().enabled = isResearched;

                int countReceipts = 0;
                int totalWorktime = 0;

                // Same upgrade sums as on the building page: all ExtraQuantity values and only the
                // negative ExtraCraftTime values.
                int totalQuantity = 0;
                foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades)
                {
                    if (upgrade.IsResearched() && upgrade.ParentId == building.Id)
                    {
                        totalQuantity += upgrade.ExtraQuantity;
                    }
                }

                foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades)
                {
                    if (upgrade.IsResearched() && upgrade.ParentId == building.Id && upgrade.ExtraCraftTime < 0)
                    {
                        totalWorktime += upgrade.ExtraCraftTime;
                    }
                }
                // Only receipts that produce id are listed, and countReceipts tracks them to size
                // the block.
                foreach (var workLogics in building.WorkLogics) {
                    foreach (var reciept in Logic.GetRecieptsByID(workLogics)) {
                        if (reciept.Output.ContainsKey(id)) {
                            SpawnCraftReciept(reciept, proto.gameObject, totalQuantity, totalWorktime);
                            countReceipts++;
                        }
                    }
                }

                // Here an upgrade's extra recipe is looked up among craft receipts only.
                foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades) {
                    if (upgrade.IsResearched() && !string.IsNullOrEmpty(upgrade.ExtraRecipe) && upgrade.ParentId == building.Id) {
                        var r = ActiveComponent.StaticData.CraftReceipts.Find((r) => r.Id == upgrade.ExtraRecipe);
                        if (r != null) {
                            if (r.Output.ContainsKey(id)) {
                                SpawnCraftReciept(r, proto.gameObject, totalQuantity, totalWorktime);
                                countReceipts++;
                            }
                        }
                    }
                }

                // Blocks are sized for at least two receipts. Example: prototype height 60,
                // spacing 10 and one receipt give (60 + 10) * 2 = 140; three receipts give 210.
                if (countReceipts < 2) countReceipts = Mathf.Max(2, countReceipts);

                var receipts = buildingInItemPage.transform.Find("Receipts");
                float spacing = receipts.GetComponent<VerticalLayoutGroup>().spacing;
                var rbb = buildingInItemPage.GetComponent<RectTransform>();
                var rbs = rbb.sizeDelta;
                var srs = proto.GetComponent<RectTransform>().sizeDelta;
                rbs.y = (srs.y + spacing) * countReceipts;
                rbb.sizeDelta = rbs;

                // The receipts container gets the same height as its block.
                var rbbr = receipts.GetComponent<RectTransform>();
                var rbsr = rbbr.sizeDelta;
                rbsr.y = rbs.y;
                rbbr.sizeDelta = rbsr;

                // Adds the block height plus the outer list spacing between its rows. Example: a
                // block of 210 with 3 receipts and spacing 5 adds 210 + 5 * 2 = 220.
                scrollLengthSX += rbsr.y + ItemsCrafts.spacing * (countReceipts - 1);

                proto.gameObject.SetActive(false);
            }
        }

        // Торговля
        bool tradeAvaliable = false;

        // The trade section appears when any trading receipt outputs id and the tutorial is done.
        foreach (var tr in ActiveComponent.StaticData.TradingReceipts) {
            if (tr.Output.First == id) {
                tradeAvaliable = true;
                break;
            }
        }

        if (!ActiveComponent.Model.CurrentData.TutorialDone)
            tradeAvaliable = false;

        if (tradeAvaliable) {
            var buildingInItemPage = UnityUtils.CloneUIElement(ItemsBuildingPrototype.gameObject);
            BuildingsInItemsPage.Add(buildingInItemPage);

            var proto = buildingInItemPage.transform.Find("Receipts").Find("ReceiptPrototype");

            var buildingImg = buildingInItemPage.transform.Find("Building").Find("BuildingIcon").GetComponent<Image>();
            buildingImg.sprite = Logic.GetBuildingIcon("TRADE_PORT");
            buildingImg.transform.GetComponent<TooltipHelper>().Key = "TRADE_PORT" + "_NAME";

            // The port shows as locked when TRADE_PORT is not unlocked in the wiki, and the lock
            // then gets the BUY_TERRITORY_WITH_PORT tooltip key.
            var isResearched = ActiveComponent.Model.CurrentData.UnlockedWikiBuildings.Contains("TRADE_PORT");

            buildingInItemPage.transform.Find("Building").Find("LockImg").gameObject.SetActive(!isResearched);
            buildingImg.transform.GetComponent<WikiHelper>().Key = "TRADE_PORT";
            if (isResearched == false) {
                buildingInItemPage.transform.Find("Building").Find("LockImg").transform.GetComponent<TooltipHelper>().Key = "BUY_TERRITORY_WITH_PORT";
            }
            buildingImg.transform.GetComponent<Button>().enabled = isResearched;

            // Activated for cloning and hidden again at the end of this block.
            proto.gameObject.SetActive(true);

            int countReceipts = 0;
            foreach (var tradeReceipt in ActiveComponent.StaticData.TradingReceipts) {
                if (tradeReceipt.Output.First != id) continue;

                countReceipts++;
                SpawnTradeReciept(tradeReceipt, proto.gameObject);
            }

            // Sized the same way as the building blocks, with a minimum of two rows.
            if (countReceipts < 2) countReceipts = Mathf.Max(2, countReceipts);

            var receipts = buildingInItemPage.transform.Find("Receipts");
            float spacing = receipts.GetComponent<VerticalLayoutGroup>().spacing;
            var rbb = buildingInItemPage.GetComponent<RectTransform>();
            var rbs = rbb.sizeDelta;
            var srs = proto.GetComponent<RectTransform>().sizeDelta;
            rbs.y = (srs.y + spacing) * countReceipts;
            rbb.sizeDelta = rbs;

            var rbbr = receipts.GetComponent<RectTransform>();
            var rbsr = rbbr.sizeDelta;
            rbsr.y = rbs.y;
            rbbr.sizeDelta = rbsr;

            scrollLengthSX += rbsr.y + ItemsCrafts.spacing * (countReceipts - 1);

            proto.gameObject.SetActive(false);
        }

        // The content height is set to the summed block heights so the list scrolls over all of
        // them.
        var recieptsRect = ItemsBuildingContent.sizeDelta;
        recieptsRect.y = scrollLengthSX;
        ItemsBuildingContent.sizeDelta = recieptsRect;

        ItemsBuildingPrototype.gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the request view for currentPage in the Cats panel. Regular cats, which have base
    /// cat data, get a tier pyramid plus mass-buy and upsell sections. Any other id is looked up as
    /// a legendary cat and shows its desired items with amounts. Called on every simulation tick
    /// and from RedrawCatsPage.
    /// </summary>
    private void RedrawCatItems() {
        if (!Cats.gameObject.activeSelf) return;

        catItemsPrototype.gameObject.SetActive(true);

        var id = currentPage;

        // Destroys last run's objects. Icons parented to a mass-buy row are destroyed along with
        // that row, which comes earlier in the list, and then compare equal to null under Unity's
        // equality, so they are skipped.
        foreach (var item in catItems) {
            if (item == null) continue;
            DestroyImmediate(item.gameObject);

        }
        catItems.Clear();

        var l = Logic.GetBaseCatData(currentPage);

        if (l != null) {
            AllRequests.gameObject.SetActive(true);
            // categories in item
            var tiers = l.GetTiers();
            // Tiers are built from the highest index down, and the sprite index counts from the
            // top. With 3 tiers, i = 2 uses PYRAMID_0, i = 1 uses PYRAMID_1 and i = 0 uses
            // PYRAMID_2.
            for (int i = tiers.Count - 1; i >= 0; i--) {
                var newRow = UnityUtils.CloneUIElement(catItemsPrototype.gameObject);
                newRow.name = i.ToString();
                var piramidLevel = newRow.transform.Find("Items");
                var itemsImg = piramidLevel.GetComponent<Image>();
                itemsImg.sprite = Logic.GetSprite("UI/PYRAMID_" + (tiers.Count - i - 1));

                var prototype = piramidLevel.Find("ItemPrototype");

                var percentage = newRow.transform.Find("Percent").GetComponent<TMP_Text>();
                var numRequests = newRow.transform.Find("Num").GetComponent<TMP_Text>();

                percentage.text = Mathf.RoundToInt(ActiveComponent.Model.CurrentData.ChanceToAddTierForCat[l.Id][i]).ToString();

                // The percent label ends up showing the sum of recent observations for this tier,
                // and the request label shows the sum of recent satisfied observations. Example:
                // counts 2, 0 and 3 show 5.
                int num = 0;
                foreach (var item in ActiveComponent.Model.CurrentData.RecentCatObservedByTier[l.Id][i]) {
                    num += item;
                }

                percentage.text = Mathf.RoundToInt(num).ToString();

                num = 0;
                foreach (var item in ActiveComponent.Model.CurrentData.RecentSatisfiedCatObservedByTier[l.Id][i]) {
                    num += item;
                }

                numRequests.text = Mathf.RoundToInt(num).ToString();

                // A tier lists its entries separated by commas. An entry gets an icon only if it
                // is an observed request of this cat, the POINT entry, or a reference to another
                // observed cat in an available tier.
                var rp = tiers[i].Split(',');

                for (int j = 0; j < rp.Length; j++) {
                    var id2 = rp[j];
                    // An observed request gets an icon with a wiki link, and its UpCatImg marker
                    // is removed.
                    if (ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[id].FindIndex((it) => it.Second == id2) >= 0) {
                        var newItemIcon = UnityUtils.CloneUIElement(prototype.gameObject).GetComponent<Image>();
                        newItemIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(id2);
                        newItemIcon.gameObject.GetComponent<TooltipHelper>().Key = id2 + "_NAME";
                        newItemIcon.transform.gameObject.AddComponent<WikiHelper>().Key = id2;

                        Destroy(newItemIcon.gameObject.transform.Find("UpCatImg").gameObject);
                    } else {
                        // An entry missing from the static item list is not an item. POINT gets an
                        // icon without a link; any other entry is read as a cat reference whose id
                        // is the text before the first dot.
                        if (ActiveComponent.StaticData.Items.FindIndex((it) => it.Id == id2) < 0) {
                            if (id2 == "POINT") {
                                var newItemIcon = UnityUtils.CloneUIElement(prototype.gameObject).GetComponent<Image>();
                                newItemIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(id2);
                                newItemIcon.gameObject.GetComponent<TooltipHelper>().Key = id2 + "_NAME";

                                Destroy(newItemIcon.gameObject.transform.Find("UpCatImg").gameObject);
                            } else {
                                var simpleCatId = id2.Split('.')[0];
                                if (ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier.ContainsKey(simpleCatId)
                                && ActiveComponent.Model.CurrentData.CatTierAvialabale[l.Id][i]) { // если тир выше ещё недоступен - значка его не показываем
                                    var newItemIcon = UnityUtils.CloneUIElement(prototype.gameObject).GetComponent<Image>();
                                    newItemIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(simpleCatId + "_DEFAULT");
                                    // Tier 0 uses DOWN_ plus the full entry as its tooltip key,
                                    // and higher tiers use UP_ plus the cat id. Example: entry
                                    // "A.B" gives DOWN_A.B in tier 0 and UP_A in tier 2.
                                    newItemIcon.gameObject.GetComponent<TooltipHelper>().Key = i == 0 ? "DOWN_" + id2 : "UP_" + simpleCatId;
                                    newItemIcon.transform.gameObject.AddComponent<WikiHelper>().Key = simpleCatId;
                                }
                            }
                        }
                    }
                }

                // A tier without items shows this cat's CatsConverted total instead, with a
                // conversion tooltip and no request count.
                if (!l.HasItemInTier(i)) {
                    num = 0;
                    foreach (var item in ActiveComponent.Model.CurrentData.CatsConverted[l.Id]) {
                        num += item;
                    }

                    percentage.text = Mathf.RoundToInt(num).ToString();

                    percentage.gameObject.GetComponent<TooltipHelper>().Key = "PYRAMID_LEVEL_CONVERSION";

                    numRequests.gameObject.SetActive(false);
                }

                // An unavailable tier hides both numbers and grays out its pyramid image.
                if (!ActiveComponent.Model.CurrentData.CatTierAvialabale[l.Id][i]) {
                    percentage.gameObject.SetActive(false);
                    numRequests.gameObject.SetActive(false);
                    itemsImg.color = Color.gray;
                }

                // Each row clone has its own copy of ItemPrototype, which is removed once the
                // icons have been cloned from it.
                DestroyImmediate(prototype.gameObject);


                catItems.Add(newRow);


            }

            // The mass-buy section shows only if the cat has at least one mass request.
            if (ActiveComponent.Model.CurrentData.ObservedCatsMassRequests.ContainsKey(id)) {


                catMassBuy.gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[id].Count > 0);

                if (ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[id].Count > 0) {
                    // One row per item category, keyed by category id and pointing at that row's
                    // Items grid. An item's category is the first one whose ItemsList contains it.
                    var massBuyCategories = new Dictionary<string, RectTransform>();

                    catMassCategoryPrototype.gameObject.SetActive(true);

                    foreach (var item in ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[id]) {
                        var category = ActiveComponent.StaticData.ItemCategories.Find((c) => c.ItemsList.Contains(item));

                        if (!massBuyCategories.ContainsKey(category.Id)) {
                            var newRow = UnityUtils.CloneUIElement(catMassCategoryPrototype.gameObject);

                            massBuyCategories.Add(category.Id, newRow.transform.Find("Items").GetComponent<RectTransform>());

                            catItems.Add(newRow);

                            newRow.transform.Find("CategoryName").GetComponent<TMP_Text>().text = Localization.TextResources.GetString("ITEM_CATEGORY_" + category.Id);
                        }
                    }

                    catMassItemsPrototype.gameObject.SetActive(true);

                    foreach (var item in ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[id]) {
                        var category = ActiveComponent.StaticData.ItemCategories.Find((c) => c.ItemsList.Contains(item));

                        var newItemIcon = UnityUtils.CloneUIElement(catMassItemsPrototype.gameObject).GetComponent<Image>();
                        newItemIcon.transform.SetParent(massBuyCategories[category.Id]);

                        newItemIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(item);
                        newItemIcon.gameObject.GetComponent<TooltipHelper>().Key = item + "_NAME";
                        newItemIcon.transform.gameObject.AddComponent<WikiHelper>().Key = item;

                        catItems.Add(newItemIcon.gameObject);
                    }

                    // Widens each category row to about half its icon count in columns. Example: 6
                    // children become 5, then 5 / 2 + 5 % 2 = 3 columns and a width of 3 * (cell
                    // width + spacing). A result below 2 switches the grid to a fixed column count
                    // and raises the width to 2 columns.
                    foreach (var item in massBuyCategories) {
                        var rsrsrs = item.Value.transform.parent.GetComponent<RectTransform>().sizeDelta;
                        int correctionForTheStupidity = item.Value.childCount;
                        correctionForTheStupidity -= 1; // без иконки под цену

                        correctionForTheStupidity = correctionForTheStupidity / 2 + correctionForTheStupidity % 2;

                        if (correctionForTheStupidity < 2) item.Value.transform.GetComponent<GridLayoutGroup>().constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                        correctionForTheStupidity = Mathf.Max(correctionForTheStupidity, 2);

                        rsrsrs.x = (catMassCategoryItemsGrid.cellSize.x + catMassCategoryItemsGrid.spacing.x) * correctionForTheStupidity;
                        item.Value.transform.parent.GetComponent<RectTransform>().sizeDelta = rsrsrs;
                    }

                    // Moves each row to the end in the static ItemCategories order, so the rows
                    // follow that order.
                    foreach (var item in ActiveComponent.StaticData.ItemCategories) {
                        if (massBuyCategories.ContainsKey(item.Id)) {
                            massBuyCategories[item.Id].transform.parent.SetAsLastSibling();
                        }
                    }

                    catMassCategoryPrototype.gameObject.SetActive(false);
                    catMassItemsPrototype.gameObject.SetActive(false);
                }
            } else {
                catMassBuy.gameObject.SetActive(false);
            }
        } else {
            // Legendary branch: no pyramid and no mass-buy section; desired items show with an
            // x<amount> label.
            AllRequests.gameObject.SetActive(false);
            catMassBuy.gameObject.SetActive(false);

            var cat = ActiveComponent.StaticData.LegendaryCats.Find((c) => c.Id == currentPage);

            catLegendaryItemsPrototype.gameObject.SetActive(true);

            foreach (var requestItem in cat.DesiredItems) {
                var itemIcon = UnityUtils.CloneUIElement(catLegendaryItemsPrototype.gameObject).GetComponent<Image>();
                itemIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(requestItem.Key);
                itemIcon.transform.Find("Cou").gameObject.GetComponent<TMP_Text>().text = "x" + requestItem.Value.ToString();
                itemIcon.gameObject.GetComponent<TooltipHelper>().Key = requestItem.Key + "_NAME";
                itemIcon.transform.gameObject.AddComponent<WikiHelper>().Key = requestItem.Key;

                catItems.Add(itemIcon.gameObject);
            }

            catLegendaryItemsPrototype.gameObject.SetActive(false);
        }


        // The legendary section is shown exactly when the pyramid is hidden.
        LegendaryRequests.gameObject.SetActive(!AllRequests.gameObject.activeSelf);

        // Upsell icons for the cat, shown only if it has at least one. They go into catItems so
        // the next run destroys them.
        if (ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests.ContainsKey(id)) {
            catUpsellBuy.gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[id].Count > 0);
            catUpsellItemsPrototype.gameObject.SetActive(true);

            if (ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[id].Count > 0) {
                foreach (var item in ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[id]) {
                    var newItemIcon = UnityUtils.CloneUIElement(catUpsellItemsPrototype.gameObject).GetComponent<Image>();
                    newItemIcon.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = Logic.GetItemSprite(item);
                    newItemIcon.gameObject.GetComponent<TooltipHelper>().Key = item + "_NAME";
                    newItemIcon.transform.gameObject.AddComponent<WikiHelper>().Key = item;

                    catItems.Add(newItemIcon.gameObject);
                }
            }
        } else {
            catUpsellBuy.gameObject.SetActive(false);
        }

        // The extras block shows if either mass-buy or upsell is visible.
        extraPurchases.gameObject.SetActive(catUpsellBuy.gameObject.activeSelf || catMassBuy.gameObject.activeSelf);
        catUpsellItemsPrototype.gameObject.SetActive(false);
        catMassItemsPrototype.gameObject.SetActive(false);
        catItemsPrototype.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows a cat page: header and text, tab highlight, grid height, the request view from
    /// RedrawCatItems, and the talk bubble with a random line. The talk button is visible only when
    /// the legendary section is, so RedrawCatItems must run before that last line.
    /// </summary>
    public void RedrawCatsPage(string id) {
        if (ActiveComponent.Model.CurrentData == null) return;
        if (!catTabs.ContainsKey(id)) {
            if (catTabs.Count > 0) {
                lastCatPage = new List<string>(catTabs.Keys)[0];
                id = lastCatPage;
            }
            return;
        }

        headerCats.text = Localization.TextResources.GetString(id + "_NAME");

        CloseAllTabs();
        Cats.gameObject.SetActive(true);


        foreach (var item in catTabs) {
            item.Value.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(false);
        }

        currentPage = id;
        lastCatPage = currentPage;

        catTabs[id].gameObject.transform.Find("Active").gameObject.GetComponent<Image>().gameObject.SetActive(true);

        // Height of the regular cat grid: rows of four over the non-legendary cats, rounded up.
        // Example: 9 tabs with 2 legendary give 7, so 2 rows and a height of 2 * (cell height +
        // spacing).
        int row = (catTabs.Count - ActiveComponent.Model.CurrentData.ObservedLegendaryCats.Count) / 4;
        if ((catTabs.Count - ActiveComponent.Model.CurrentData.ObservedLegendaryCats.Count) % 4 != 0) row++;

        var crs = catWikiContent.sizeDelta;
        crs.y = (catWikiGrid.cellSize.y + catWikiGrid.spacing.y) * row;
        catWikiContent.sizeDelta = crs;

        catText.text = Localization.TextResources.GetString(id + "_IN_GAME_TEXT");

        LegendaryHeader.gameObject.SetActive(ActiveComponent.Model.CurrentData.ObservedLegendaryCats.Count > 0);

        RedrawCatItems();
        
        LegendaryTalkCat.sprite = Logic.GetItemSprite(currentPage);

        LegendaryTalkText.text = Localization.TextResources.GetString("CAT_TALK_" + currentPage).Split(';').ToList().GetRandomItem();

        LegendaryTalk.gameObject.SetActive(LegendaryRequests.gameObject.activeSelf);
    }

    /// <summary>
    /// Opening sets the model's window flag, announces "WIKI", activates the object and rebuilds
    /// the tabs and the current page.
    /// </summary>
    protected override void OnACEnabled() {
        base.OnACEnabled();
        Model.WindowOpened = true;

        Model.OnWindowOpened.Invoke("WIKI");
        gameObject.SetActive(true);
        Redraw();
    }

    /// <summary>
    /// Closing clears the window flag and deactivates the object; the tabs and pages stay built for
    /// the next opening.
    /// </summary>
    protected override void OnACDisabled() {
        base.OnACDisabled();
        Model.WindowOpened = false;
        gameObject.SetActive(false);
    }
    #region Panel references
    /// <summary>
    /// These fields are filled by SceneBindContainer.BindObjects in OnInit from paths relative to
    /// this object.
    /// </summary>
    [SceneBind("Panel/OpenWikiBuildingsTab")]
    protected Button OpenWikiBuildingsTab;

    [SceneBind("Panel/OpenWikiItemsTab")]
    protected Button OpenWikiItemsTab;

    [SceneBind("Panel/OpenWikiCatsTab")]
    protected Button OpenWikiCatsTab;

    [SceneBind("Panel/OpenWikiUpgradesTab")]
    protected Button OpenWikiUpgradesTab;


    [SceneBind("Panel/Buildings")]
    protected RectTransform Buildings;

    [SceneBind("Panel/Cats")]
    protected RectTransform Cats;

    [SceneBind("Panel/Upgrades")]
    protected RectTransform Upgrades;

    [SceneBind("Panel/Cats/Cat/CatText")]
    protected TMP_Text catText;

    [SceneBind("Panel/Cats/Cat/AllRequests")]
    protected RectTransform AllRequests;

    [SceneBind("Panel/Cats/Cat/Legendary")]
    protected RectTransform LegendaryRequests;

    [SceneBind("Panel/Cats/Cat/LegendaryTalk")]
    protected Button LegendaryTalk;
    [SceneBind("Panel/Cats/Cat/LegendaryTalk/Cat")]
    protected Image LegendaryTalkCat;
    [SceneBind("Panel/Cats/Cat/LegendaryTalk/Talk/Text")]
    protected TMP_Text LegendaryTalkText;



    [SceneBind("Panel/Cats/Cat/Legendary/CatItems/ItemPrototype")]
    protected Image catLegendaryItemsPrototype;

    [SceneBind("Panel/Cats/Cat/AllRequests/Pyramid/CatItemsPrototype")]
    protected RectTransform catItemsPrototype;

    [SceneBind("Panel/Cats/Cat/AllRequests/Extra")]
    protected RectTransform extraPurchases;

    [SceneBind("Panel/Cats/Cat/AllRequests/Extra/VerticalGroup/Mass")]
    protected RectTransform catMassBuy;

    [SceneBind("Panel/Cats/Cat/AllRequests/Extra/VerticalGroup/Mass/CatItems/CategoryPrototype")]
    protected RectTransform catMassCategoryPrototype;
    [SceneBind("Panel/Cats/Cat/AllRequests/Extra/VerticalGroup/Mass/CatItems/CategoryPrototype/Items")]
    protected GridLayoutGroup catMassCategoryItemsGrid;

    [SceneBind("Panel/Cats/Cat/AllRequests/Extra/VerticalGroup/Mass/CatItems/CategoryPrototype/Items/ItemPrototype")]
    protected Image catMassItemsPrototype;

    [SceneBind("Panel/Cats/Cat/AllRequests/Extra/VerticalGroup/Upsell")]
    protected RectTransform catUpsellBuy;

    [SceneBind("Panel/Cats/Cat/AllRequests/Extra/VerticalGroup/Upsell/CatItems/ItemPrototype")]
    protected Image catUpsellItemsPrototype;

    [SceneBind("Panel/Items/InGame/ItemsCats/CatPrototype")]
    protected Image itemCatPrototype;

    [SceneBind("Panel/Items")]
    protected RectTransform Items;

    /// <summary>
    /// Same path as buildingWikiContent, bound once as the grid and once as its RectTransform.
    /// </summary>
    [SceneBind("Panel/Buildings/WikiPanelBuildings/Viewport/WikiPanel")]
    protected GridLayoutGroup WikiBuildingsPanel;

    /// <summary>
    /// Grid cell size captured in OnInit; it is zero until then.
    /// </summary>
    Vector2 defaultSizeDelta = Vector2.zero;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/Logistics")]
    protected Button LogisticsBtn;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/Production")]
    protected Button ProductionBtn;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/Science")]
    protected Button ScienceBtn;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/Terraforming")]
    protected Button TerraformingBtn;

    /// <summary>
    /// Category used to filter building tabs; it must be one of the CategoriesLocks keys.
    /// </summary>
    string BuildingsCategory = "LOGISTICS";

    [SceneBind("Panel/Buildings/WikiPanelBuildings/LogisticsLocker")]
    protected RectTransform LogisticsLock;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/ProductionLocker")]
    protected RectTransform ProductionLock;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/ScienceLocker")]
    protected RectTransform ScienceLock;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/TerraformingLocker")]
    protected RectTransform TerraformingLock;

    /// <summary>
    /// Maps category name to lock object; filled in OnInit.
    /// </summary>
    Dictionary<string, GameObject> CategoriesLocks = new Dictionary<string, GameObject>();


    [SceneBind("Panel/Buildings/WikiPanelBuildings/Viewport/WikiPanel/BuildingPrototype")]
    protected Button buildingPrototype;

    [SceneBind("Panel/Cats/WikiPanelCats/Viewport/WikiPanel/CatPrototype")]
    protected Button catPrototype;

    [SceneBind("Panel/Items/WikiPanelItems/Viewport/WikiPanel/ItemPrototype")]
    protected Button itemPrototype;

    [SceneBind("Panel/Upgrades/WikiPanelUpgrades/Viewport/WikiPanel/UpgradePrototype")]
    protected Button upgradePrototype;


    [SceneBind("Panel/Buildings/WikiPanelBuildings/Viewport/WikiPanel")]
    protected RectTransform buildingWikiContent;

    [SceneBind("Panel/Cats/WikiPanelCats/Viewport/WikiPanel")]
    protected RectTransform catWikiContent;

    [SceneBind("Panel/Cats/WikiPanelCats/Viewport/LegendaryHeader")]
    protected RectTransform LegendaryHeader;

    [SceneBind("Panel/Cats/WikiPanelCats/Viewport/LegendaryPanel")]
    protected RectTransform LegendaryPanel;

    /// <summary>
    /// Same object as catWikiContent; it provides the cell size and spacing for that content's
    /// height.
    /// </summary>
    [SceneBind("Panel/Cats/WikiPanelCats/Viewport/WikiPanel")]
    protected GridLayoutGroup catWikiGrid;

    [SceneBind("Panel/Items/WikiPanelItems/Viewport/WikiPanel")]
    protected RectTransform itemWikiContent;

    [SceneBind("Panel/Buildings/WikiPanelBuildings/Scrollbar Vertical")]
    protected Scrollbar buildingWikiScroll;

    [SceneBind("Panel/Cats/WikiPanelCats/Scrollbar Vertical")]
    protected Scrollbar catWikiScroll;

    [SceneBind("Panel/Items/WikiPanelItems/Scrollbar Vertical")]
    protected Scrollbar itemWikiScroll;

    [SceneBind("Panel/Buildings/InGame/InGameText")]
    protected TMP_Text inGame;
    [SceneBind("Panel/Buildings/InGame/InGameTextNoReceiptes")]
    protected TMP_Text InGameTextNoReceiptes;
    

    [SceneBind("Panel/Buildings/InGame/BlueprintExample")]
    protected RectTransform BlueprintExample;

    [SceneBind("Panel/Buildings/InGame/NoCraftBack")]
    protected RectTransform inGameNoCraft;

    [SceneBind("Panel/Buildings/InRealLife/InRealText")]
    protected TMP_Text inReal;

    [SceneBind("Panel/Items/InGame/InGameText")]
    protected TMP_Text inGameItem;
    [SceneBind("Panel/Items/InRealLife/InRealText")]
    protected TMP_Text inRealItem;

    [SceneBind("Exit")]
    protected Button exitBtn;

    [SceneBind("Panel/Buildings/Header/HeaderText")]
    protected TMP_Text header;

    [SceneBind("Panel/Items/Header/HeaderText")]
    protected TMP_Text headerItems;

    [SceneBind("Panel/Upgrades/Header/HeaderText")]
    protected TMP_Text headerUpgrades;

    [SceneBind("Panel/Cats/Header/HeaderText")]
    protected TMP_Text headerCats;


    [SceneBind("Panel/Buildings/Basement/Education/Wiki")]
    protected UrlButton Wiki;

    [SceneBind("Panel/Buildings/Basement/Education/Video")]
    protected UrlButton Video;

    [SceneBind("Panel/Buildings/Basement/Education/Learn")]
    protected UrlButton Learn;

    [SceneBind("Panel/Buildings/InGame/CraftCost/CraftPrototype")]
    RectTransform craftPrototype;

    [SceneBind("Panel/Buildings/InGame/Crafts")]
    RectTransform Crafts;
    [SceneBind("Panel/Buildings/InGame/CraftsBack")]
    RectTransform CraftsBack;

    [SceneBind("Panel/Buildings/InGame/Crafts/ReceiptPrototype")]
    RectTransform ReceiptPrototype;


    [SceneBind("Panel/Items/InGame/Crafts")]
    VerticalLayoutGroup ItemsCrafts;
    [SceneBind("Panel/Items/InGame/Crafts/Viewport/Content/BuildingPrototype")]
    RectTransform ItemsBuildingPrototype;

    [SceneBind("Panel/Items/InGame/Crafts/Viewport/Content")]
    RectTransform ItemsBuildingContent;

    [SceneBind("Panel/Upgrades/Basement/Education/Wiki")]
    protected UrlButton WikiUpgrades;

    [SceneBind("Panel/Upgrades/Basement/Education/Video")]
    protected UrlButton VideoUpgrades;

    [SceneBind("Panel/Upgrades/Basement/Education/Learn")]
    protected UrlButton LearnUpgrades;

    [SceneBind("Panel/Upgrades/InGame/InGameText")]
    protected TMP_Text inGameUpgrades;
    [SceneBind("Panel/Upgrades/InRealLife/InRealText")]
    protected TMP_Text inRealUpgrades;
    #endregion

    /// <summary>
    /// Blueprint example instance on the building page, destroyed on the next building redraw.
    /// </summary>
    private GameObject curBlueprintHelp;
    /// <summary>
    /// Id of the page shown in any tab. The receipt builders compare against it to disable
    /// self-links, RedrawCatItems reads it on every tick, and Redraw reopens it.
    /// </summary>
    string currentPage = "";
    /// <summary>
    /// Last page shown per tab, restored by the tab buttons.
    /// </summary>
    string lastBuildingPage = "";
    string lastItemPage = "";
    string lastCatPage = "";

    string lastUpgrade = "";
    /// <summary>
    /// Building blocks on the items page, destroyed on the next items redraw.
    /// </summary>
    List<GameObject> BuildingsInItemsPage = new List<GameObject>();
}
