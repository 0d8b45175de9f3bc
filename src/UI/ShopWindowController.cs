/*
 * Drives the window for the selected shop building. OnACEnabled reads Model.SelectedBuilding,
 * subscribes Redraw, RedrawShopStats and RedrawMLModels to the simulation tick, and passes the
 * shop to SetData. SetData chooses which controls fit the shop's kind and stores it in ShopB
 * before the first Redraw. Redraw rebuilds the income text, the connected model badge, the strip
 * of extra items, the slot buttons and the two rolling income graphs, while OpenPriceTable,
 * RedrawShopStats and RedrawMLModels fill the price grid, the stats panel and the model list from
 * the same shop. Cloned UI is tracked in lists and destroyed before each rebuild, listeners added
 * on enable or in SetData are removed in OnACDisabled, and Update runs every frame to scroll the
 * extra-items strip and keep the price table headers aligned with the grid.
 */
using Localization;
using Newtonsoft.Json;
using NumSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Bound fields stay null until OnInit runs SceneBindContainer.BindObjects against this transform,
/// so every method that touches them depends on OnInit having run first.
/// </summary>
public class ShopWindowController : ActiveComponent
{
    /// <summary>
    /// Holds one clone of moreItemsPrototype per entry of ShopB.MoreShopItems, followed by one per
    /// entry of ShopB.MoreShopMassItems. Each clone's name is the item id, which the right-click
    /// delete handlers read back. Redraw destroys and refills the list whenever the combined count
    /// changes.
    /// </summary>
    public List<GameObject> MoreItemsList = new List<GameObject>();
    [SceneBind("ShopStats")]
    private RectTransform shopStats;
    [SceneBind("ShopStats/Panel/CatsStats/Clear")]
    private Button ClearStatsBtn;
    [SceneBind("ShopStats/Panel/SalesDataTable/Data/DataPrototype")]
    private RectTransform shopStatsDataPrototype;
    [SceneBind("ShopStats/Panel/CatsStats/CatsBtnsContainer/CatBtn")]
    private RectTransform catStatBtnPrototype;
    [SceneBind("ShopStats/Panel/CatsStats/CatsContentContainer/Cat/CatBigImg")]
    private Image catStatImg;
    [SceneBind("ShopStats/Panel/CatsStats/CatsContentContainer/Cat/CatName")]
    private TMPro.TMP_Text catStatText;
    [SceneBind("ShopStats/Panel/CatsStats/CatsContentContainer/ItemsGroup/Viewport/Content/Item")]
    private RectTransform requestedItemPrototype;
    [SceneBind("ShopStats/Panel/CatsStats/CatsContentContainer/ItemsGroup/Viewport/Content")]
    private RectTransform ItemsGroupContent;
    /// <summary>
    /// Binds the same path as ItemsGroupContent. RedrawShopStats resizes the RectTransform, and
    /// this layout group supplies the spacing used in that width.
    /// </summary>
    [SceneBind("ShopStats/Panel/CatsStats/CatsContentContainer/ItemsGroup/Viewport/Content")]
    private HorizontalLayoutGroup ItemsGroup;
    [SceneBind("ShopStats/Exit")]
    private Button shopStatsExit;
    [SceneBind("Main/SmartStoreControl/PriceHalfBtn")]
    private Button priceHalfBtn;
    [SceneBind("Main/PriceBtn")]
    private Button priceBtn;
    [SceneBind("Main/SmartStoreControl/OpenStatsBtn")]
    private Button openStatsBtn;
    [SceneBind("Main/GreyPriceBtn")]
    private Image greyPriceBtn;
    [SceneBind("Main/GreyPriceCategoryShopBtn")]
    private Image GreyPriceCategoryShopBtn;
    [SceneBind("Main/SideShopPrice")]
    private RectTransform SideShopPrice;
    [SceneBind("Main/SideShopPrice/Price")]
    private Button SideShopPriceBtn;
    [SceneBind("Main/SideShopPrice/Price/Price")]
    private TMPro.TMP_Text SideShopPriceText;
    [SceneBind("PriceTable/Exit")]
    private Button priceTableExit;
    [SceneBind("PriceTable")]
    private Transform priceTable;
    [SceneBind("PriceTable/PriceView/Viewport/MLBlocker")]
    private Transform MLBlocker;
    [SceneBind("PriceTable/PriceView/Viewport/Content")]
    private GridLayoutGroup grid;
    /// <summary>
    /// Same object as grid. The layout group arranges the cells, and OpenPriceTable resizes this
    /// RectTransform so it fits all of them.
    /// </summary>
    [SceneBind("PriceTable/PriceView/Viewport/Content")]
    private RectTransform gridrect;

    [SceneBind("PriceTable/PriceView/Viewport/Content/Item")]
    private Transform gridPrototype;
    [SceneBind("PriceTable/PriceView/Scrollbar Horizontal")]
    private Scrollbar priceViewHScrollBar;

    [SceneBind("PriceTable/PriceView/Scrollbar Vertical")]
    private Scrollbar priceViewVScrollBar;

    [SceneBind("PriceTable/HorizontalHeader/Content")]
    private RectTransform priceTableHorizontalHeader;

    [SceneBind("PriceTable/HorizontalHeader/Content")]
    private HorizontalLayoutGroup priceTableHorizontalHeaderGroup;

    [SceneBind("PriceTable/HorizontalHeader/Content/Item")]
    private RectTransform priceTableHorizontalHeaderPrototype;

    [SceneBind("PriceTable/VerticalHeader/Content")]
    private RectTransform priceTableVerticalHeader;

    [SceneBind("PriceTable/VerticalHeader/Content")]
    private VerticalLayoutGroup priceTableVerticalHeaderGroup;

    [SceneBind("PriceTable/VerticalHeader/Content/Item")]
    private RectTransform priceTableVerticalHeaderPrototype;

    [SceneBind("Main/Info")]
    private Transform info;
    [SceneBind("Main/SmartStoreControl/CategoryDropdown")]
    private TMPro.TMP_Dropdown CategoryDropdown;
    [SceneBind("Main/CatStoreInfo")]
    private Transform catStoreInfo;
    [SceneBind("Main/FixPriceStoreInfo")]
    private Transform fixPriceStoreInfo;
    [SceneBind("Main/FixPriceCoin")]
    private Transform fixPriceCoin;
    [SceneBind("Main/FixPriceCoin/BannerFixPrice")]
    private Transform BannerFixPrice;
    [SceneBind("Main/FixPriceCoin/BannerFixPriceStartGame")]
    private Transform BannerFixPriceStartGame;


    [SceneBind("Main/ML")]
    private Transform ml;
    [SceneBind("Main/ML/Exit")]
    private Button mlExit;
    [SceneBind("Main/ML/NoMLModels/Pricing")]
    private RectTransform NoMLModelsPricing;
    [SceneBind("Main/ML/NoMLModels/Upsale")]
    private RectTransform NoMLModelsUpsale;
    [SceneBind("Main/ML/Panel/Viewport/Content")]
    private RectTransform mlContent;
    [SceneBind("Main/ML/Panel/Viewport/Content/Item", true)]
    private ShopML mlPrototype;

    [SceneBind("Main/Panel", true)]
    private RectTransform ItemsPanel;
    [SceneBind("Main/Panel", true)]
    private HorizontalLayoutGroup ItemsPanelGroup;
    [SceneBind("Main/Panel/Item", true)]
    private ShopItem _buttonPrototype;
    [SceneBind("Main/Panel/Item", true)]
    private RectTransform buttonPrototypeRect;

    [SceneBind("Main/Exit")]
    protected Button exitBtn;
    [SceneBind("Main/OpenModels")]
    protected Button openModels;
    [SceneBind("Main/OpenModels/Image")]
    protected Image modelImage;
    [SceneBind("Main/OpenModels/Image")]
    protected TooltipHelper modelTooltip;
    [SceneBind("Main/OpenModels/Id")]
    protected TMPro.TMP_Text openedModelId;

    [SceneBind("Main/IncomeGraph")]
    protected RectTransform incomeGraph;
    [SceneBind("Main/IncomeGraph/ZeroLine")]
    protected RectTransform zeroLine;

    [SceneBind("Main/Zero")]
    protected Transform zeroText;
    [SceneBind("Main/Header/AutoSorting")]
    protected Toggle AutoSorting;
    [SceneBind("Main/Max/Text")]
    protected TMPro.TMP_Text maxText;

    [SceneBind("Main/GlobalMoney")]
    protected TMPro.TMP_Text globalMoney;
    [SceneBind("Main/Banner")]
    protected Transform banner;
    [SceneBind("Main/NormalGraph")]
    protected Transform normalGraph;
    [SceneBind("Main/MLGraph")]
    protected Transform mlGraph;
    [SceneBind("Main/ModsToogle")]
    protected Transform ModsToogle;
    [SceneBind("Main/ModsToogle/BackRight")]
    protected Transform ModsBlock;

    [SceneBind("Main/ModsToogle/NormalMode")]
    protected Toggle normalModeToogle;
    [SceneBind("Main/ModsToogle/DataGather")]
    protected Toggle dataGatherToogle;

    [SceneBind("Main/ModsToogle/NormalPricing")]
    protected Toggle normalPricingToogle;
    [SceneBind("Main/ModsToogle/MLPricePrediction")]
    protected Toggle mlPricingToogle;

    [SceneBind("Main/Header/ShopNameField")]
    protected TMPro.TMP_InputField ShopNameField;

    [SceneBind("Main/Header/Wiki")]
    protected WikiHelper wiki;

    [SceneBind("PriceTable/SetPriceLegend/RequestedLowPrice")]
    protected RectTransform RequestedLowPrice;


    [SceneBind("Main")]
    protected RectTransform Main;

    [SceneBind("Main/MoreItems")]
    protected Transform MoreItemsRoot;
    [SceneBind("Main/MoreItems/NoMoreItemsText")]
    protected Transform NoMoreItemsText;
    [SceneBind("Main/MoreItems/MoreItemsHolder")]
    protected RectTransform MoreItemsHolder;
    [SceneBind("Main/MoreItems/MoreItemsHolder/MoreItems")]
    protected RectTransform MoreItems;
    [SceneBind("Main/MoreItems/MoreItemsHolder/MoreItems")]
    protected HorizontalLayoutGroup MoreItemsGroup;
    [SceneBind("Main/MoreItems/MoreItemsHolder/MoreItems/ItemPrototype")]
    protected RectTransform moreItemsPrototype;

    /// <summary>
    /// The shop shown in the window, set in SetData. Most redraw paths return early while it is
    /// null.
    /// </summary>
    public Shop ShopB;


    /// <summary>
    /// Slot buttons. Redraw grows this list but never shrinks it. Entry 0 is the scene prototype
    /// itself, and entries past ShopB.ShopItems.Count are hidden rather than destroyed.
    /// </summary>
    private List<ShopItem> _buttons = new List<ShopItem>();
    /// <summary>
    /// Line segments of the hand-pricing income graph. They are created once on the first draw, one
    /// image per rolling-sum point, and repositioned on every later draw.
    /// </summary>
    private List<Image> graphNormal = new List<Image>();
    /// <summary>
    /// Yellow segments of the model-pricing income graph, built and reused the same way as
    /// graphNormal.
    /// </summary>
    private List<Image> graphML = new List<Image>();
    /// <summary>
    /// Model cards cloned by RedrawMLModels, destroyed at the start of each rebuild.
    /// </summary>
    private List<ShopML> mlModels = new List<ShopML>();
    /// <summary>
    /// Headers and cells cloned by OpenPriceTable, destroyed at the start of each rebuild.
    /// </summary>
    private List<GameObject> tempObjects = new List<GameObject>();
    private int currentOpenedSlot = -1;


    /// <summary>
    /// Dropdown labels and their matching category ids are filled together in OnInit, in
    /// StaticData.ItemCategories order. A dropdown index therefore picks the id at the same index.
    /// </summary>
    private List<string> categoryItemOptions;
    private List<string> categoryOptionkeys;

    /// <summary>
    /// Holds both the trade rows and the requested-item cards of the stats panel. RedrawShopStats
    /// destroys all of them before building new ones.
    /// </summary>
    public List<GameObject> tradesObjects = new List<GameObject>();
    /// <summary>
    /// One button per StaticData.BaseCatTypes entry. Each GameObject is named after its type id,
    /// and that name is the key compared against CatHeaders, RequestedItemsStat and checkStatCat.
    /// </summary>
    public List<Button> catButtons = new List<Button>();
    /// <summary>
    /// The key selected in the stats panel. Empty means none, in which case RedrawShopStats falls
    /// back to the first key of RequestedItemsStat.
    /// </summary>
    private string checkStatCat = string.Empty;
    private string currentType = string.Empty;
    /// <summary>
    /// Direction of the extra-items strip scroll in Update. True moves the strip toward smaller x.
    /// </summary>
    private bool forward = true;


    /// <summary>
    /// Width of one slot button when exactly StaticData.Settings.ShopItemsCount slots fill
    /// ItemsPanel. It is computed once in OnInit from the panel width at that moment.
    /// </summary>
    private float defaultButtonWidth;
    /// <summary>
    /// Accumulated scroll offset of the extra-items strip, reset to 0 each time the window opens.
    /// </summary>
    private float moreItemsWidthShift;
    /// <summary>
    /// Combined count of MoreShopItems and MoreShopMassItems at the last strip rebuild. OnACEnabled
    /// sets it to -1 so the first Redraw always rebuilds.
    /// </summary>
    private int prevShopitesCount;

    /// <summary>
    /// Rebuilds the stats panel. It is called on every simulation tick but only does work while the
    /// panel is visible and the shop is a smart shop. It hides Main (Redraw returns early while
    /// this panel is open), destroys the previous rows and cards, lists the trade data, shows the
    /// category buttons the shop has data for, and fills the cards for the selected key.
    /// </summary>
    public void RedrawShopStats()
    {

        if (!shopStats.gameObject.activeSelf)
            return;
        if (ShopB == null) return;
        if (!ShopB.IsSmartShop)
            return;

        Main.gameObject.SetActive(false);

        foreach (GameObject obj in tradesObjects)
            DestroyImmediate(obj);

        tradesObjects.Clear();

        // The prototype is enabled only while cloning, so the clones start active. It is disabled
        // again after the loop.
        shopStatsDataPrototype.gameObject.SetActive(true);

        foreach (MLData i in ShopB.TradeDatas)
        {
            var cont = UnityUtils.CloneUIElement(shopStatsDataPrototype.gameObject);
            // Each new row is moved to the top of its parent, so the last entry of TradeDatas ends
            // up first on screen.
            cont.transform.SetAsFirstSibling();
            var nscont = cont.AddComponent<ShopTradeData>();
            nscont.Init();
            nscont.SetData(i);

            tradesObjects.Add(cont);
        }

        shopStatsDataPrototype.gameObject.SetActive(false);

        foreach (var b in catButtons)
        {
            // A button shows only when its key is a CatHeaders entry and also has requested-item
            // data.
            b.gameObject.SetActive(ShopB.CatHeaders.Contains(b.gameObject.name)
                && ShopB.RequestedItemsStat.ContainsKey(b.gameObject.name));
        }

        //  catsetter recheck
        bool catActive = ShopB.CatHeaders.Contains(checkStatCat);
        // If the selection is not a current header, this falls back to the first key of
        // RequestedItemsStat in the dictionary's enumeration order. With no data at all, the
        // selection stays inactive.
        if (!catActive && ShopB.RequestedItemsStat.Count > 0)
        {
            List<string> keys = new List<string>(ShopB.RequestedItemsStat.Keys);
            checkStatCat = keys[0];
            catActive = true;
        }

        // Nothing to show: the name is cleared and the image and card prototype are hidden,
        // leaving only the trade rows built above.
        if (!catActive || !ShopB.RequestedItemsStat.ContainsKey(checkStatCat))
        {

            catStatText.text = "";
            catStatImg.gameObject.SetActive(false);
            requestedItemPrototype.gameObject.SetActive(false);
            return;
        }

        catStatImg.gameObject.SetActive(true);
        // Category art uses the key with the _DEFAULT suffix, the same sprite id the category
        // buttons use.
        catStatImg.sprite = Logic.GetItemSprite(checkStatCat + "_DEFAULT");
        catStatText.text = TextResources.GetString(checkStatCat + "_NAME");

        foreach (var b in catButtons)
        {
            // Only the selected button shows its CatActive marker.
            b.transform.Find("CatActive").gameObject.SetActive(b.gameObject.name == checkStatCat);

        }

        requestedItemPrototype.gameObject.SetActive(true);
        // Builds one card per requested item of the selected key. Each card also gets that item's
        // sold-price pairs and sold-count pairs, or an empty list when either level of the lookup
        // is missing.
        foreach (var it in ShopB.RequestedItemsStat[checkStatCat])
        {

            GameObject cont = UnityUtils.CloneUIElement(requestedItemPrototype.gameObject);

            var statCont = cont.AddComponent<RequestedItemStat>();
            statCont.Init();

            List<Pair<int, int>> sold;
            List<Pair<int, int>> couInt;

            if (ShopB.SoldItemsPriceStat.ContainsKey(checkStatCat))
            {
                if (ShopB.SoldItemsPriceStat[checkStatCat].ContainsKey(it.Key))
                {
                    sold = ShopB.SoldItemsPriceStat[checkStatCat][it.Key];
                }
                else
                {
                    sold = new List<Pair<int, int>>();
                }
            }
            else
            {
                sold = new List<Pair<int, int>>();
            }

            if (ShopB.SoldItemsCouStat.ContainsKey(checkStatCat))
            {
                if (ShopB.SoldItemsCouStat[checkStatCat].ContainsKey(it.Key))
                {
                    couInt = ShopB.SoldItemsCouStat[checkStatCat][it.Key];
                }
                else
                {
                    couInt = new List<Pair<int, int>>();
                }
            }
            else
            {
                couInt = new List<Pair<int, int>>();
            }

            statCont.SetData(ShopB, it.Key, it.Value, sold, couInt);


            tradesObjects.Add(cont);
        }

        // Content width fits every card. For example, spacing 10, card width 120 and 5 items give
        // 5 × 130 = 650.
        ItemsGroupContent.sizeDelta = new Vector2((ItemsGroup.spacing + requestedItemPrototype.sizeDelta.x) * ShopB.RequestedItemsStat[checkStatCat].Count, ItemsGroupContent.sizeDelta.y);
        requestedItemPrototype.gameObject.SetActive(false);


    }


    /// <summary>
    /// Builds the price table from scratch: a column header per non-empty slot in ShopB.ShopItems,
    /// a row header per CatHeaders entry, and one GridPriceButton cell per pair. It then sizes the
    /// grid and both header strips to match. It is called both to open the table and, through
    /// RedrawPriceTable, to refresh it.
    /// </summary>
    public void OpenPriceTable()
    {
        // The column count skips empty or null slots. With slots [A, "", B, C] it is 3.
        int columsCount = 0;

        foreach (var item in ShopB.ShopItems)
        {
            if (string.IsNullOrEmpty(item)) continue;
            columsCount++;
        }

        priceTable.gameObject.SetActive(true);
        foreach (GameObject obj in tempObjects)
            DestroyImmediate(obj);

        tempObjects = new List<GameObject>();

        // The three prototypes are enabled only for cloning and disabled again at the end.
        priceTableHorizontalHeaderPrototype.gameObject.SetActive(true);
        priceTableVerticalHeaderPrototype.gameObject.SetActive(true);
        gridPrototype.gameObject.SetActive(true);

        // Header order follows the slot order, skipping empty slots, so it lines up with the cell
        // order below.
        foreach (string it in ShopB.ShopItems)
        {
            if (it.Length > 0)
            {
                GameObject comp = UnityUtils.CloneUIElement(priceTableHorizontalHeaderPrototype.gameObject);
                comp.GetComponentInChildren<Image>().sprite = Logic.GetItemSprite(it);
                comp.GetComponent<TooltipHelper>().Key = it + "_NAME";
                comp.GetComponent<WikiHelper>().Key = it;


                tempObjects.Add(comp.gameObject);
            }


        }
        // Row headers use the _DEFAULT sprite of each key, like the stats panel does.
        foreach (string it in ShopB.CatHeaders)
        {

            GameObject comp = UnityUtils.CloneUIElement(priceTableVerticalHeaderPrototype.gameObject);

            comp.GetComponentInChildren<Image>().sprite = Logic.GetItemSprite(it + "_DEFAULT");
            comp.GetComponent<TooltipHelper>().Key = it + "_NAME";
            comp.GetComponent<WikiHelper>().Key = it;

            tempObjects.Add(comp.gameObject);
        }

        var cou = 0;
        foreach (string it in ShopB.ShopItems)
        {
            if (it.Length > 0)
            {
                cou++;
            }
        }

        // The constraint count is the number of item columns. Cells are added one category at a
        // time, so with a column constraint each category fills one line of the grid.
        grid.constraintCount = cou;

        // With 3 CatHeaders and 4 non-empty slots this adds 12 cells, each bound to its category
        // and item through SetData.
        foreach (string cat in ShopB.CatHeaders)
        {
            foreach (string item in ShopB.ShopItems)
            {
                if (item.Length > 0)
                {



                    GameObject obj = UnityUtils.CloneUIElement(gridPrototype.gameObject);
                    var button = obj.AddComponent<GridPriceButton>();
                    button.Init();
                    button.SetData(ShopB, cat, item);

                    tempObjects.Add(obj.gameObject);
                }
            }

        }
        // Sizes allow one cell or header plus spacing per column or row. For example, 4 columns
        // with cell width 80 and spacing 4 give a grid 336 wide.
        gridrect.sizeDelta = new Vector2(columsCount * (grid.cellSize.x + grid.spacing.x), ShopB.CatHeaders.Count * (grid.cellSize.y + grid.spacing.y));
        priceTableHorizontalHeader.sizeDelta = new Vector2(columsCount * (priceTableHorizontalHeaderPrototype.sizeDelta.x + priceTableHorizontalHeaderGroup.spacing), priceTableHorizontalHeader.sizeDelta.y);
        priceTableVerticalHeader.sizeDelta = new Vector2(priceTableVerticalHeader.sizeDelta.x, ShopB.CatHeaders.Count * (priceTableVerticalHeaderPrototype.sizeDelta.y + priceTableVerticalHeaderGroup.spacing));

        priceTableHorizontalHeaderPrototype.gameObject.SetActive(false);
        priceTableVerticalHeaderPrototype.gameObject.SetActive(false);
        gridPrototype.gameObject.SetActive(false);

    }

    /// <summary>
    /// Runs the close path only once per opening. acEnabled is cleared before OnACDisabled, so a
    /// second call does nothing.
    /// </summary>
    public override void Disable()
    {
        if (isInited && acEnabled)
        {
            acEnabled = false;

            OnACDisabled();
        }
    }

    /// <summary>
    /// Rebuilds the model list while the ML panel is visible; it also runs on every simulation tick
    /// while the window is enabled. Cards are offered for every non-blueprint building that shares
    /// the shop's ClusterId and falls under the pricing model ids, or under the upsale ids for a
    /// side shop.
    /// </summary>
    public void RedrawMLModels()
    {
        if (ShopB == null) return;
        // The panel test comes before the destroy loop, so closing the panel keeps the last cards
        // until the next visible rebuild.
        if (!ml.gameObject.activeInHierarchy) return;
        foreach (var m in mlModels)
        {
            DestroyImmediate(m.gameObject);
        }
        mlModels = new List<ShopML>();

        // A ClusterId of -1 leaves the list empty once the old cards are removed.
        if (ShopB.ClusterId == -1) return;
        var ids = Model.PriceMLIds;
        if (ShopB.IsSideShop) ids = Model.UpsaleMlIds;
        foreach (string it in ids)
        {
            // Model.CurrentData.BuildingsDict is indexed directly, so every id in the chosen list
            // has to be a key in it.
            foreach (var buil in Model.CurrentData.BuildingsDict[it])
            {
                if (buil.ClusterId == ShopB.ClusterId && !buil.Blueprint)
                {
                    var cont = UnityUtils.CloneUIElement(mlPrototype.gameObject).GetComponent<ShopML>();
                    cont.Init();

                    cont.gameObject.SetActive(true);
                    mlModels.Add(cont);
                    // Applying a model stores its ModelId and base building id on the shop, resets
                    // WaitBeforeModelRecheckSpam, switches to model pricing through
                    // SetPricingMode(false), and redraws. The final RedrawMLModels destroys and
                    // rebuilds the card whose button was pressed.
                    cont.Apply.onClick.AddListener(() =>
                    {
                        Sound.Play("DEFAULT_SOUND");
                        ShopB.ConnectedML = (buil as MLModel).ModelId;
                        ShopB.ConnectedMLBaseId = buil.Data.Id;
                        ShopB.WaitBeforeModelRecheckSpam = 0;
                        SetPricingMode(false);
                        Redraw();
                        RedrawMLModels();
                    });
                    cont.SetData(buil as MLModel);
                }
            }
        }

        // Content height is one prototype height per card. For example, 3 cards of height 90 give
        // 270.
        mlContent.sizeDelta = new Vector2(mlPrototype.GetComponent<RectTransform>().sizeDelta.x, mlModels.Count * mlPrototype.GetComponent<RectTransform>().sizeDelta.y);


    }




    /// <summary>
    /// Only category shops react. The index is mapped through categoryOptionkeys, which shares the
    /// dropdown's option order.
    /// </summary>
    private void CategoryDropdownChanged(int index)
    {
        if ((ShopB as CategoryShop) == null) return;
        Sound.Play("DROPDOWN_SOUND");
        var shop = ShopB as CategoryShop;
        shop.ChangeCategory(categoryOptionkeys[index]);
        Redraw();
    }

    private void PriceViewSldierHChanged(float value)
    {

    }

    private void PriceViewSldierVChanged(float value)
    {


    }

    /// <summary>
    /// Called every frame from Update. The header contents copy the grid's x and y so they scroll
    /// with the cells, while each header keeps its own other coordinate.
    /// </summary>
    private void UpdateHeadersPositions()
    {
        priceTableHorizontalHeaderGroup.transform.position = new Vector3(grid.transform.position.x, priceTableHorizontalHeader.transform.position.y, 0);
        priceTableVerticalHeaderGroup.transform.position = new Vector3(priceTableVerticalHeader.transform.position.x, grid.transform.position.y, 0);


    }

    /// <summary>
    /// The sound plays even when no shop is set. The selection is cleared before the shop's stats,
    /// so RedrawShopStats picks the first available key again.
    /// </summary>
    private void ClearStats()
    {
        Sound.Play("DEFAULT_SOUND");

        if (ShopB == null) return;

        checkStatCat = string.Empty;

        ShopB.ClearStats();

        RedrawShopStats();

    }

    /// <summary>
    /// When OnACEnabled sets isOn from code to the stored value, any resulting callback returns
    /// here without sound or sorting. Sorting runs only when the option is switched on; switching
    /// it off leaves the current order.
    /// </summary>
    private void AutoSortingToggleChanged(bool value)
    {
        if (value == Model.CurrentData.SortDataInShops) return;
        Sound.Play("DEFAULT_SOUND");
        Model.CurrentData.SortDataInShops = value;
        if (Model.CurrentData.SortDataInShops)
        {
            (Model.SelectedBuilding as Shop).SortShopItems();
        }
    }

    /// <summary>
    /// Binds the scene fields, builds the category dropdown and the stats category buttons, and
    /// attaches every button handler. Binding must come first because each later step reads bound
    /// fields.
    /// </summary>
    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        ClearStatsBtn.onClick.AddListener(() => ClearStats());
        AutoSorting.onValueChanged.AddListener((value) => AutoSortingToggleChanged(value));
        CategoryDropdown.ClearOptions();
        categoryItemOptions = new List<string>();
        categoryOptionkeys = new List<string>();
        foreach (ItemCategory cat in StaticData.ItemCategories)
        {
            categoryItemOptions.Add(TextResources.GetString($"ITEM_CATEGORY_{cat.Id}"));
            categoryOptionkeys.Add(cat.Id);
        }
        CategoryDropdown.AddOptions(categoryItemOptions);
        CategoryDropdown.onValueChanged.AddListener(new UnityAction<int>((index) => { CategoryDropdownChanged(index); }));

        // For example, a panel 1000 wide with spacing 10 and ShopItemsCount 5 gives (1000 - 50) /
        // 5 = 190.
        defaultButtonWidth = (ItemsPanel.rect.width - (ItemsPanelGroup.spacing * StaticData.Settings.ShopItemsCount)) / StaticData.Settings.ShopItemsCount;

        exitBtn.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND");

            Disable();
        });

        mlExit.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND");
            ml.gameObject.SetActive(false);
        });

        // Opening models hides the price table, and the model list toggles on each click, so the
        // two are not shown together.
        openModels.onClick.AddListener(() =>
        {

            Sound.Play("DEFAULT_SOUND");
            priceTable.gameObject.SetActive(false);

            ml.gameObject.SetActive(!ml.gameObject.activeSelf);
            RedrawMLModels();
        });

        // Closing stats restores Main, which RedrawShopStats hid.
        shopStatsExit.onClick.AddListener(() =>
        {

            Sound.Play("DEFAULT_SOUND");
            shopStats.gameObject.SetActive(false);
            Main.gameObject.SetActive(true);
        });

        // The category button prototype is active only while the buttons are cloned.
        catStatBtnPrototype.gameObject.SetActive(true);
        foreach (var type in StaticData.BaseCatTypes)
        {

            GameObject cont = UnityUtils.CloneUIElement(catStatBtnPrototype.gameObject);
            cont.name = type.Id;
            var button = cont.GetComponent<Button>();
            // The button art uses the type id with the _DEFAULT suffix, matching the sprite
            // RedrawShopStats shows for the selection.
            button.gameObject.transform.Find("CatImg").GetComponent<Image>().sprite = Logic.GetItemSprite(type.Id + "_DEFAULT");

            catButtons.Add(button);

            // The id is copied to a local so each button's listener keeps its own key.
            string catType = type.Id;
            button.onClick.AddListener(() =>
            {

                // The image and name are set again after RedrawShopStats, because that call
                // returns early when the stats panel is hidden or the shop is not a smart shop.
                checkStatCat = catType;
                RedrawShopStats();

                catStatImg.sprite = Logic.GetItemSprite(checkStatCat + "_DEFAULT");
                catStatText.text = TextResources.GetString(checkStatCat + "_NAME");
            });


        }
        catStatBtnPrototype.gameObject.SetActive(false);

        priceBtn.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND");
            OpenPriceTable();
        });
        // Opens the stats panel together with the price table and closes the model list.
        // RedrawShopStats then hides Main.
        openStatsBtn.onClick.AddListener(() =>
        {

            Sound.Play("DEFAULT_SOUND");
            ml.gameObject.SetActive(false);
            priceTable.gameObject.SetActive(true);
            shopStats.gameObject.SetActive(true);
            RedrawShopStats();

            OpenPriceTable();
        });

        priceHalfBtn.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND");
            OpenPriceTable();
        });

        // The model list and its card prototype start hidden.
        ml.gameObject.SetActive(false);
        mlPrototype.gameObject.SetActive(false);
        priceTableExit.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND");
            priceTable.gameObject.SetActive(false);
        });

        // The side-shop price button raises an int through ClickEvent, and that amount is applied
        // to every item.
        SideShopPriceBtn.gameObject.AddComponent<SideShopPriceButton>().ClickEvent.AddListener((value) => AddPriceForAllItems(value));
    }

    /// <summary>
    /// Passes the amount to the shop and shows the shop's new MoneyCostForAllItems. Without a shop,
    /// only the sound plays.
    /// </summary>
    private void AddPriceForAllItems(int value)
    {
        Sound.Play("DEFAULT_SOUND");
        if (ShopB != null)
        {
            ShopB.AddPriceForeAllItems(value);
            SideShopPriceText.text = ShopB.MoneyCostForAllItems.ToString();
        }
    }

    private void RedrawML()
    {
        if (ml.gameObject.activeSelf)
        {
        }
    }

    private void SetGatherMode(bool value)
    {
        SetShopMode(!value);
    }

    private void SetNormalMode(bool value)
    {
        SetShopMode(value);
    }

    private void SetShopMode(bool value)
    {
    }

    /// <summary>
    /// True selects normal pricing; false selects model pricing. Toggle listeners are removed while
    /// isOn is set, so this code-driven change does not call back into SetNormalPricingMode or
    /// SetMLPricingMode, which would play a sound and redraw again.
    /// </summary>
    private void SetPricingMode(bool value)
    {
        ShopB.NormalPricingMode = value;
        normalPricingToogle.onValueChanged.RemoveAllListeners();
        mlPricingToogle.onValueChanged.RemoveAllListeners();

        normalPricingToogle.isOn = ShopB.NormalPricingMode;
        mlPricingToogle.isOn = !ShopB.NormalPricingMode;

        normalPricingToogle.onValueChanged.AddListener(new UnityAction<bool>((value) => SetNormalPricingMode(value)));
        mlPricingToogle.onValueChanged.AddListener(new UnityAction<bool>((value) => SetMLPricingMode(value)));

        // Shows the matching graph. In model pricing, MLBlocker also covers the price grid.
        normalGraph.gameObject.SetActive(value);
        mlGraph.gameObject.SetActive(!value);

        MLBlocker.gameObject.SetActive(!value);
    }

    /// <summary>
    /// Handler of the normal pricing toggle. Its on state maps straight to normal pricing.
    /// </summary>
    private void SetNormalPricingMode(bool value)
    {
        Sound.Play("DEFAULT_SOUND");
        SetPricingMode(value);
        Redraw();
        RedrawPriceTable();
    }

    /// <summary>
    /// Handler of the model pricing toggle. On means model pricing, so the value is inverted before
    /// calling SetPricingMode.
    /// </summary>
    private void SetMLPricingMode(bool value)
    {
        Sound.Play("DEFAULT_SOUND");
        SetPricingMode(!value);
        Redraw();
        RedrawPriceTable();
    }

    /// <summary>
    /// Writes to Model.SelectedBuilding rather than ShopB. The listener is attached in SetData only
    /// after the field text is filled.
    /// </summary>
    private void NameFieldChanged(string value)
    {
        if (Model.SelectedBuilding == null) return;
        (Model.SelectedBuilding as Shop).SetShopName(value);
    }

    /// <summary>
    /// Prepares the window for one shop: chooses which controls show for its kind, stores it in
    /// ShopB, fills the name field, sets the pricing toggles and subscribes refresh handlers. It
    /// then runs Redraw, which overrides some of these visibility choices, such as priceBtn and the
    /// grey price buttons.
    /// </summary>
    private void SetData(Shop shop)
    {
        checkStatCat = string.Empty;

        SideShopPriceText.text = shop.MoneyCostForAllItems.ToString();


        // Side shops show the bulk price control and smart shops the requested-low-price legend.
        // Shops of neither kind get the banner and the normal graph; the others get the mode
        // toggles and the model graph.
        SideShopPrice.gameObject.SetActive(shop.IsSideShop);
        RequestedLowPrice.gameObject.SetActive(shop.IsSmartShop);
        banner.gameObject.SetActive(!shop.IsSmartShop && !shop.IsSideShop);
        ModsToogle.gameObject.SetActive(shop.IsSmartShop || shop.IsSideShop);

        normalGraph.gameObject.SetActive(!shop.IsSmartShop && !shop.IsSideShop);
        mlGraph.gameObject.SetActive(shop.IsSmartShop || shop.IsSideShop);

        priceHalfBtn.gameObject.SetActive(shop.IsSmartShop);
        openStatsBtn.gameObject.SetActive(shop.IsSmartShop);
        greyPriceBtn.gameObject.SetActive(!shop.IsCategoryShop);
        GreyPriceCategoryShopBtn.gameObject.SetActive(shop.IsCategoryShop);
        priceBtn.gameObject.SetActive(!shop.IsSmartShop);
        NoMLModelsPricing.gameObject.SetActive(!shop.IsSideShop);
        NoMLModelsUpsale.gameObject.SetActive(shop.IsSideShop);
        info.gameObject.SetActive(false);
        catStoreInfo.gameObject.SetActive(false);
        fixPriceStoreInfo.gameObject.SetActive(false);
        // The fixPriceCoin object only shows for the PRICE_FIX_SHOP id. Its two banners are
        // exclusive, chosen by TutorialDone, and both stay hidden for side shops.
        fixPriceCoin.gameObject.SetActive(shop.Data.Id == "PRICE_FIX_SHOP");
        BannerFixPrice.gameObject.SetActive(Model.CurrentData.TutorialDone && !shop.IsSideShop);
        BannerFixPriceStartGame.gameObject.SetActive(!BannerFixPrice.gameObject.activeSelf && !shop.IsSideShop);


        // ShopB has to be set before SetPricingMode below, which writes NormalPricingMode on it.
        ShopB = shop;
        // The listener is removed while the text is set from code, so loading a name does not call
        // SetShopName.
        ShopNameField.onValueChanged.RemoveAllListeners();
        ShopNameField.text = shop.GetShopName();
        ShopNameField.onValueChanged.AddListener(new UnityAction<string>((value) => NameFieldChanged(value)));
        wiki.Key = shop.Data.Id;
        if (shop.IsSmartShop || shop.IsSideShop)
        {
            SetPricingMode(shop.NormalPricingMode);
            openModels.gameObject.SetActive(true);
            // The mode toggles and their block only show once a model is connected; Redraw
            // re-evaluates this on each call.
            ModsBlock.gameObject.SetActive(!string.IsNullOrEmpty(shop.ConnectedML));
            mlPricingToogle.gameObject.SetActive(!string.IsNullOrEmpty(shop.ConnectedML));
            normalPricingToogle.gameObject.SetActive(!string.IsNullOrEmpty(shop.ConnectedML));
        }
        else
        {
            MLBlocker.gameObject.SetActive(false);
            openModels.gameObject.SetActive(false);
            mlPricingToogle.gameObject.SetActive(false);
            normalPricingToogle.gameObject.SetActive(false);
        }
        // These subscriptions are undone in OnACDisabled.
        shop.PocketRef.OnPocketUpdated.AddListener(Redraw);

        Model.OnSimulationTick.AddListener(RedrawPriceTableOnTick);
        shop.OnPriceGridUpdated.AddListener(RedrawPriceTable);
        CategoryDropdown.gameObject.SetActive(shop is CategoryShop);
        if (CategoryDropdown.gameObject.activeSelf)
        {
            // The dropdown index is the position of the shop's category in
            // StaticData.ItemCategories, matching the option order built in OnInit.
            CategoryDropdown.value = StaticData.ItemCategories.FindIndex(i => i.Id == (shop as CategoryShop).ItemCategory);
        }
        Redraw();
    }

    /// <summary>
    /// Rebuilds the table only while it is visible in the hierarchy, so price grid updates and
    /// ticks do no work when it is closed.
    /// </summary>
    public void RedrawPriceTable()
    {
        if (priceTable.gameObject.activeInHierarchy)
        {
            OpenPriceTable();
        }
    }

    /// <summary>
    /// Tick-driven refresh runs only while the shop is not in normal pricing mode.
    /// </summary>
    private void RedrawPriceTableOnTick()
    {
        if (ShopB != null && !ShopB.NormalPricingMode)
            RedrawPriceTable();
    }

    private void Update()
    {

        if (!gameObject.activeSelf) return;
        if (Model == null) return;
        if (MoreItemsHolder == null) return;
        // When the strip is wider than its holder, it slides at 30 units per second back and forth
        // between the two overflow ends. Otherwise it is placed at a fixed offset.
        if (MoreItemsHolder.rect.width < MoreItems.rect.width)
        {
            if (forward)
            {
                moreItemsWidthShift -= Time.deltaTime * 30f;
            }
            else
            {
                moreItemsWidthShift += Time.deltaTime * 30f;
            }

            // Example: a strip 500 wide in a holder 300 wide gives maxShift 200, so currentPos
            // runs between about -100 and 100 and the direction flips at each end.
            float maxShift = MoreItems.rect.width - MoreItemsHolder.rect.width;
            float currentPos = moreItemsWidthShift - maxShift / 2;

            if (currentPos > maxShift / 2)
            {
                forward = true;
            }
            if (currentPos < -maxShift / 2)
            {
                forward = false;
            }

            MoreItems.transform.localPosition = new Vector3(currentPos, 0, 0);
        }
        else
        {
            // With a strip 100 wide in a holder 300 wide, the x position is -(300 - 100) / 2 =
            // -100.
            MoreItems.transform.localPosition = new Vector3(-(MoreItemsHolder.rect.width - MoreItems.rect.width) / 2, 0, 0);
        }

        UpdateHeadersPositions();

        if (ShopNameField != null && ShopNameField.isFocused)
        {
            Model.InputFieldSelected = 2;
        }


    }

    /// <summary>
    /// Opens the window for Model.SelectedBuilding, which is cast to Shop and used directly. Tick
    /// subscriptions added here are paired with removals in OnACDisabled. ForceUpdateConnectedML
    /// runs before SetData so that SetData and Redraw read the current model connection.
    /// </summary>
    protected override void OnACEnabled()
    {
        GC.Collect();
        moreItemsWidthShift = 0;
        // -1 never equals a real item count, so the first Redraw rebuilds the extra-items strip.
        prevShopitesCount = -1;
        priceTable.gameObject.SetActive(false);
        Main.gameObject.SetActive(true);
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("SHOP");
        Model.OnSimulationTick.AddListener(RedrawMLModels);
        Model.OnSimulationTick.AddListener(RedrawShopStats);
        Model.OnSimulationTick.AddListener(Redraw);
        Shop shop = Model.SelectedBuilding as Shop;
        // Auto sorting is hidden for CATEGORY_SHOP. isOn is set to the stored value, which
        // AutoSortingToggleChanged ignores.
        AutoSorting.gameObject.SetActive(shop.Data.Id != "CATEGORY_SHOP");
        AutoSorting.isOn = Model.CurrentData.SortDataInShops;
        shop.ForceUpdateConnectedML();
        SetData(shop);
        // All slot buttons start deselected.
        foreach (var item in _buttons)
        {
            item.SelectState(false);
        }
        if (Model.CurrentData.SortDataInShops) (Model.SelectedBuilding as Shop).SortShopItems();

        gameObject.SetActive(true);
    }

    /// <summary>
    /// Reverses OnACEnabled and SetData: clears the window flags, hides the window and its panels,
    /// drops the tick and shop subscriptions, and finally asks Controller to close windows. Main is
    /// re-enabled so the next opening does not start with it hidden by the stats panel.
    /// </summary>
    protected override void OnACDisabled()
    {
        Model.WindowOpened = false;
        Model.CurrentOpenBuildingPocket = null;
        gameObject.SetActive(false);
        Main.gameObject.SetActive(true);
        ml.gameObject.SetActive(false);
        Model.OnSimulationTick.RemoveListener(RedrawMLModels);
        Model.OnSimulationTick.RemoveListener(RedrawShopStats);
        Model.OnSimulationTick.RemoveListener(Redraw);
        shopStats.gameObject.SetActive(false);

        // Shop-side listeners are removed only when a shop was set.
        if (ShopB != null)
        {
            ShopB.PocketRef.OnPocketUpdated.RemoveListener(Redraw);
            ShopB.OnPriceGridUpdated.RemoveListener(RedrawPriceTable);
        }
        Model.OnSimulationTick.RemoveListener(RedrawPriceTable);
        Model.OnSimulationTick.RemoveListener(RedrawPriceTableOnTick);
        Controller.CloseWindows();
    }

    /// <summary>
    /// Plots 10-tick rolling sums of ShopB.tickHandIncome as connected line segments over
    /// incomeGraph. At least 10 entries are needed for the first sum. With 12 entries 1..12 the
    /// sums are 55, 65 and 75.
    /// </summary>
    private void RedrawNormalMoneyGraph()
    {
        List<float> incomes = new List<float>();
        int period = 10;
        float curr = 0f;
        for (int i = 0; i < period; ++i)
            curr += ShopB.tickHandIncome[i];
        incomes.Add(curr);
        // The low end is fixed at -1, so 0 sits one value unit above the bottom. The high end is
        // the largest sum, plus 1. In model pricing it also includes the model income sums, so
        // both lines share a scale.
        float gMin = -1f, gMax = curr;
        for (int i = period; i < ShopB.tickHandIncome.Count; ++i)
        {
            curr -= ShopB.tickHandIncome[i - period];
            curr += ShopB.tickHandIncome[i];
            float x = curr;
            incomes.Add(x);
            gMax = Mathf.Max(gMax, x);
        }

        if (!ShopB.NormalPricingMode)
        {
            curr = 0f;
            for (int i = 0; i < period; ++i)
                curr += ShopB.tickMLIncome[i];
            for (int i = period; i < ShopB.tickMLIncome.Count; ++i)
            {
                curr -= ShopB.tickMLIncome[i - period];
                curr += ShopB.tickMLIncome[i];
                float x = curr;
                gMax = Mathf.Max(gMax, x);
            }
        }
        gMax += 1;

        // Corners are read as bottom-left [0], top-left [1] and top-right [2]. Width is split
        // evenly per point, and height per unit of value. For sums up to 75, gMax becomes 76 and
        // the range 77.
        Vector3[] worldCorners = Helper.GetWorldCorners(incomeGraph);
        float width = worldCorners[2].x - worldCorners[1].x;
        width /= incomes.Count;
        float height = worldCorners[1].y - worldCorners[0].y;
        height /= gMax - gMin;

        // Segments are created only on the first draw, one per point, and reused afterwards.
        if (graphNormal.Count == 0)
        {
            for (int i = 0; i < incomes.Count; i++)
            {
                var obj = UnityEngine.Object.Instantiate(Logic.GetPrefab("UI/TreeConnection"));
                obj.transform.SetParent(incomeGraph.transform);
                obj.transform.localScale = Vector3.one;
                graphNormal.Add(obj.GetComponent<Image>());
            }
        }

        // The zero line and its label go to value 0, which is height units above the bottom corner
        // because gMin is -1.
        zeroLine.transform.position = new Vector3(zeroLine.transform.position.x, worldCorners[0].y + height, 0);
        zeroText.transform.position = new Vector3(zeroText.transform.position.x, worldCorners[0].y + height, 0);
        maxText.text = gMax.ToString();

        float zoom = 1f;
        for (var pr1 = graphNormal[0].transform.parent; pr1.parent != pr1.root; pr1 = pr1.parent)
            zoom *= pr1.localScale.x;

        // Each segment joins point i to point i + 1. It is placed at the midpoint, stretched to
        // the distance divided by the root scale to get local size, and rotated by the slope. From
        // (0, 10) to (30, 50) this gives length 50 and an angle of about 53.13 degrees.
        for (int i = 0; i < incomes.Count - 1; i++)
        {
            var tcRaw = graphNormal[i];

            Vector3 start = new Vector3(width * i, height * (incomes[i] - gMin), 0);
            Vector3 end = new Vector3(width * i + width, height * (incomes[i + 1] - gMin), 0);

            Vector3 center = (start + end) * 0.5f;

            tcRaw.transform.position = center + worldCorners[0];
            RectTransform rt = tcRaw.GetComponent<RectTransform>();
            Vector2 sda = rt.sizeDelta;
            sda.x = (start - end).magnitude / gameObject.transform.root.localScale.x;
            rt.sizeDelta = sda;
            tcRaw.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(end.y - start.y, end.x - start.x) * Mathf.Rad2Deg);
        }
    }

    /// <summary>
    /// Computes the same rolling sums for ShopB.tickMLIncome and draws them as yellow segments; the
    /// hand income sums only widen gMax. Redraw calls this after the normal graph, so its zero
    /// line, zero label and max text are the values left on screen.
    /// </summary>
    private void RedrawMLMoneyGraph()
    {
        List<float> incomes = new List<float>();
        int period = 10;
        float curr = 0f;
        for (int i = 0; i < period; ++i)
            curr += ShopB.tickMLIncome[i];
        incomes.Add(curr);
        float gMin = -1f, gMax = curr;
        for (int i = period; i < ShopB.tickMLIncome.Count; ++i)
        {
            curr -= ShopB.tickMLIncome[i - period];
            curr += ShopB.tickMLIncome[i];
            float x = curr;
            incomes.Add(x);
            gMax = Mathf.Max(gMax, x);
        }

        curr = 0f;
        for (int i = 0; i < period; ++i)
            curr += ShopB.tickHandIncome[i];
        for (int i = period; i < ShopB.tickHandIncome.Count; ++i)
        {
            curr -= ShopB.tickHandIncome[i - period];
            curr += ShopB.tickHandIncome[i];
            float x = curr;
            gMax = Mathf.Max(gMax, x);
        }
        gMax += 1;

        Vector3[] worldCorners = Helper.GetWorldCorners(incomeGraph);
        float width = worldCorners[2].x - worldCorners[1].x;
        width /= incomes.Count;
        float height = worldCorners[1].y - worldCorners[0].y;
        height /= gMax - gMin;

        if (graphML.Count == 0)
        {
            for (int i = 0; i < incomes.Count; i++)
            {
                // The model segments use the same prefab as the normal graph, told apart only by
                // their yellow color.
                var obj = UnityEngine.Object.Instantiate(Logic.GetPrefab("UI/TreeConnection"));
                obj.transform.SetParent(incomeGraph.transform);
                obj.transform.localScale = Vector3.one;
                var img = obj.GetComponent<Image>();
                img.color = Color.yellow;
                graphML.Add(img);
            }
        }

        zeroLine.transform.position = new Vector3(zeroLine.transform.position.x, worldCorners[0].y + height, 0);
        zeroText.transform.position = new Vector3(zeroText.transform.position.x, worldCorners[0].y + height, 0);
        maxText.text = gMax.ToString();
        // In normal pricing, the model segments are hidden and nothing more is placed.
        if (ShopB.NormalPricingMode)
        {
            for (int i = 0; i < incomes.Count - 1; i++)
            {
                graphML[i].gameObject.SetActive(false);
            }
            return;
        }
        // This loop reads graphNormal[0], so RedrawNormalMoneyGraph must have built its segments
        // first.
        float zoom = 1f;
        for (var pr1 = graphNormal[0].transform.parent; pr1.parent != pr1.root; pr1 = pr1.parent)
            zoom *= pr1.localScale.x;

        for (int i = 0; i < incomes.Count - 1; i++)
        {
            var tcRaw = graphML[i];

            // Segments are re-enabled here because normal pricing hides them.
            graphML[i].gameObject.SetActive(true);

            Vector3 start = new Vector3(width * i, height * (incomes[i] - gMin), 0);
            Vector3 end = new Vector3(width * i + width, height * (incomes[i + 1] - gMin), 0);

            Vector3 center = (start + end) * 0.5f;

            tcRaw.transform.position = center + worldCorners[0];
            RectTransform rt = tcRaw.GetComponent<RectTransform>();
            Vector2 sda = rt.sizeDelta;
            sda.x = (start - end).magnitude / gameObject.transform.root.localScale.x;
            rt.sizeDelta = sda;
            tcRaw.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(end.y - start.y, end.x - start.x) * Mathf.Rad2Deg);
        }
    }

    /// <summary>
    /// Handles right clicks only. It removes the clicked strip entry's item from MoreShopItems by
    /// its GameObject name; if the id appears twice, only the first occurrence goes. The count
    /// changes, so Redraw rebuilds the strip.
    /// </summary>
    private void MoreItemsDeleteClicked(Pair<PointerEventData, GameObject> pair)
    {
        if (pair.First.button != PointerEventData.InputButton.Right) return;
        Sound.Play("DEFAULT_SOUND");
        int index = MoreItemsList.FindIndex(i => i.gameObject == pair.Second);
        if (index < 0) return;
        if (ShopB.MoreShopItems.Contains(MoreItemsList[index].name))
        {
            ShopB.MoreShopItems.Remove(MoreItemsList[index].name);
        }
        Redraw();
    }

    /// <summary>
    /// Same as MoreItemsDeleteClicked, but for entries of MoreShopMassItems.
    /// </summary>
    private void MoreMassItemsDeleteClicked(Pair<PointerEventData, GameObject> pair)
    {
        if (pair.First.button != PointerEventData.InputButton.Right) return;
        Sound.Play("DEFAULT_SOUND");
        int index = MoreItemsList.FindIndex(i => i.gameObject == pair.Second);
        if (index < 0) return;
        if (ShopB.MoreShopMassItems.Contains(MoreItemsList[index].name))
        {
            ShopB.MoreShopMassItems.Remove(MoreItemsList[index].name);
        }
        Redraw();
    }

    /// <summary>
    /// Public redraw that skips the work while the window object is inactive.
    /// </summary>
    public void ForceRedraw()
    {
        if (!gameObject.activeSelf) return;
        Redraw();
    }

    /// <summary>
    /// Main refresh, run on each tick, on pocket updates and after user actions. It does nothing
    /// while the window is disabled, while the stats panel is open, or when there is no shop or
    /// slot list.
    /// </summary>
    protected override void Redraw()
    {
        if (!acEnabled) return;
        if (shopStats.gameObject.activeSelf) return;
        if (ShopB == null) return;
        if (ShopB.ShopItems == null) return;

        // The shown income is the mean of ShopB.realIncome times 2, rounded to two decimals. A
        // mean of 1.234 is shown as ~2.47 followed by a slash and the SEC text.
        var array = np.array(ShopB.realIncome);
        array = np.mean(array);
        float meanPrice = array.ToArray<float>()[0];
        double p = Math.Round(meanPrice * 2, 2);
        globalMoney.text = "~" + p.ToString() + "/" + Localization.TextResources.GetString("SEC");

        // The mode toggles follow the model connection on every redraw, not only in SetData.
        if (ShopB.IsSmartShop || ShopB.IsSideShop)
        {
            mlPricingToogle.gameObject.SetActive(!string.IsNullOrEmpty(ShopB.ConnectedML));
            normalPricingToogle.gameObject.SetActive(!string.IsNullOrEmpty(ShopB.ConnectedML));
            ModsBlock.gameObject.SetActive(!string.IsNullOrEmpty(ShopB.ConnectedML));
        }

        // The connected model is looked up by ModelId among the buildings under ConnectedMLBaseId.
        // If none matches, the window falls back to the normal graph and the hidden-model icon, as
        // it does when no model is connected.
        if (!string.IsNullOrEmpty(ShopB.ConnectedML))
        {
            MLModel mdl = null;
            foreach (var buil in Model.CurrentData.BuildingsDict[ShopB.ConnectedMLBaseId])
            {
                var m = buil as MLModel;
                if (m.ModelId == ShopB.ConnectedML)
                {
                    mdl = m;
                    break;
                }
            }
            if (mdl != null)
            {
                openedModelId.text = TextResources.GetString("ML_MODEL_ID") + " " + mdl.ModelName;

                modelImage.sprite = Logic.GetBuildingIcon(mdl.Data.Id);
                modelTooltip.Key = mdl.Data.Id + "_NAME";
            }
            else
            {
                mlGraph.gameObject.SetActive(false);
                normalGraph.gameObject.SetActive(true);
                openedModelId.text = "";

                modelImage.sprite = Logic.GetBuildingIcon("LR_PRICE_HIDDEN");
                modelTooltip.Key = "NO_MODEL_USED";
            }
        }
        else
        {
            mlGraph.gameObject.SetActive(false);
            normalGraph.gameObject.SetActive(true);

            openedModelId.text = "";

            modelImage.sprite = Logic.GetBuildingIcon("LR_PRICE_HIDDEN");
            modelTooltip.Key = "NO_MODEL_USED";
        }


        // Missing lists are created so the counts below can be read.
        if (ShopB.MoreShopItems == null)
        {
            ShopB.MoreShopItems = new List<string>();
        }
        if (ShopB.MoreShopMassItems == null)
        {
            ShopB.MoreShopMassItems = new List<string>();
        }

        // The strip is rebuilt only when the combined count differs from the one at the last
        // rebuild.
        if (prevShopitesCount != (ShopB.MoreShopItems.Count + ShopB.MoreShopMassItems.Count))
        {
            prevShopitesCount = (ShopB.MoreShopItems.Count + ShopB.MoreShopMassItems.Count);
            foreach (GameObject it in MoreItemsList)
            {

                DestroyImmediate(it);
            }

            MoreItemsList.Clear();

            moreItemsPrototype.gameObject.SetActive(true);
            List<List<string>> allItemsToShow = new List<List<string>>();
            allItemsToShow.Add(ShopB.MoreShopItems);
            allItemsToShow.Add(ShopB.MoreShopMassItems);
            foreach (List<string> sl in allItemsToShow)
            {
                if (sl == null) continue;
                int it = 0;
                foreach (string i in sl)
                {
                    GameObject Item = UnityUtils.CloneUIElement(moreItemsPrototype.gameObject);
                    MoreItemsList.Add(Item);
                    PointerHelper pointer = Item.GetComponent<PointerHelper>();
                    // Each clone gets exactly one delete handler, chosen by which list it came
                    // from.
                    pointer.PointerClickWithGameObject.RemoveAllListeners();
                    // Lists are told apart by reference: entries from MoreShopMassItems get the
                    // BUSINESS_PURCHASES tooltip prefix and the MassBackground marker.
                    if (sl == allItemsToShow[1])
                    {
                        pointer.PointerClickWithGameObject.AddListener(MoreMassItemsDeleteClicked);
                        Item.GetComponent<TooltipHelper>().Text = TextResources.GetString("BUSINESS_PURCHASES") + ": " + TextResources.GetString(i + "_NAME");
                    }
                    else
                    {
                        pointer.PointerClickWithGameObject.AddListener(MoreItemsDeleteClicked);
                        Item.GetComponent<TooltipHelper>().Key = i + "_NAME";
                    }
                    // The name is the item id that the delete handlers read back.
                    Item.name = i;
                    Item.transform.Find("MassBackground").gameObject.SetActive(sl == allItemsToShow[1]);
                    Item.transform.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite = Logic.GetItemSprite(i);

                    // it changes on every iteration, so the index, id and list are copied for the
                    // click listener.
                    int buf = it;
                    string bufIt = i;
                    List<string> bufSl = sl;
                    Item.GetComponent<Button>().onClick.AddListener(() =>
                    {

                        // A left click moves the entry into the first empty slot. The entry is
                        // removed from its list at the captured index when that index is still in
                        // range, SetItemForSale puts it in the slot, and Redraw rebuilds the now
                        // shorter strip. With no empty slot, the click does nothing.
                        if (ShopB.ShopItems.Contains(String.Empty))
                        {
                            if (buf < bufSl.Count)
                            {
                                bufSl.RemoveAt(buf);
                            }
                            var emptyIndex = ShopB.ShopItems.FindIndex(slot => slot == string.Empty);
                            ShopB.SetItemForSale(bufIt, emptyIndex, true);
                            Redraw();
                        }
                    });

                    it++;
                }

            }

            int cou = 0;
            if (allItemsToShow[0] != null) cou += allItemsToShow[0].Count;
            if (allItemsToShow[1] != null) cou += allItemsToShow[1].Count;
            // Strip width is one prototype width plus spacing per entry. For example, 3 entries 64
            // wide with spacing 8 give 216.
            MoreItems.sizeDelta = new Vector2(cou * (moreItemsPrototype.sizeDelta.x + MoreItemsGroup.spacing), MoreItems.sizeDelta.y);
            NoMoreItemsText.gameObject.SetActive(cou == 0);
            moreItemsPrototype.gameObject.SetActive(false);
        }

        // The extra-items strip is hidden for side shops.
        MoreItemsRoot.gameObject.SetActive(!ShopB.IsSideShop);
        // Slot buttons are only added, from the current count up to the slot count. The first one
        // reuses the prototype in the scene.
        for (int it = _buttons.Count; it < ShopB.ShopItems.Count; it++)
        {
            ShopItem cont;
            if (it == 0)
            {
                cont = _buttonPrototype;
            }
            else
            {
                cont = UnityUtils.CloneUIElement(_buttonPrototype.gameObject).GetComponent<ShopItem>();
            }

            cont.Init();

            _buttons.Add(cont);
        }

        // Panel width grows with the slot count. Past StaticData.Settings.ShopItemsCount it is
        // scaled down by ShopItemsCount divided by the slot count (5 of 8 slots give 0.625), so
        // the panel keeps the width of the default count.
        ItemsPanel.sizeDelta = new Vector2(ShopB.ShopItems.Count * (defaultButtonWidth + ItemsPanelGroup.spacing), ItemsPanel.rect.height);

        if (ShopB.ShopItems.Count > StaticData.Settings.ShopItemsCount)
        {
            float ratio = (StaticData.Settings.ShopItemsCount * (defaultButtonWidth + ItemsPanelGroup.spacing)) / (ShopB.ShopItems.Count * (defaultButtonWidth + ItemsPanelGroup.spacing));
            ItemsPanel.localScale = new Vector3(ratio, ratio, 1);
        }
        else
        {
            ItemsPanel.localScale = Vector3.one;
        }



        for (int i = 0; i < ShopB.ShopItems.Count; i++)
        {
            _buttons[i].gameObject.SetActive(true);
            // Each button gets the slot's item, its count in ShopPocket, whether that count is
            // non-zero, and the slot index.
            int currentItemCount = ShopB.ShopPocket.Count(ShopB.ShopItems[i]);
            _buttons[i].SetData(ShopB.ShopItems[i], currentItemCount, currentItemCount != 0, ShopB.PocketRef, ShopB, i);
        }

        // Buttons beyond the slot count are hidden and kept for later growth.
        for (int i = ShopB.ShopItems.Count; i < _buttons.Count; i++)
        {
            _buttons[i].gameObject.SetActive(false);
        }


        // These lines override the visibility chosen in SetData: priceBtn shows only for the SHOP
        // id, and the stats and half-price buttons only for smart shops.
        priceBtn.gameObject.SetActive(ShopB.Data.Id == "SHOP");
        priceHalfBtn.gameObject.SetActive(ShopB.IsSmartShop);
        openStatsBtn.gameObject.SetActive(ShopB.IsSmartShop);
        greyPriceBtn.gameObject.SetActive(ShopB.Data.Id == "SHOP" || (ShopB.IsSmartShop && !ShopB.IsCategoryShop));
        GreyPriceCategoryShopBtn.gameObject.SetActive(ShopB.IsCategoryShop);

        int itemsToSaleCount = 0;
        foreach (var item in ShopB.ShopItems)
        {
            if (item.Length == 0) continue;
            itemsToSaleCount++;
        }

        // The grey price buttons stand in until the shop has category headers, item headers and at
        // least one filled slot; after that both are hidden.
        if (ShopB.CatHeaders.Count > 0 && ShopB.ItemHeaders.Count > 0 && itemsToSaleCount > 0)
        {
            greyPriceBtn.gameObject.SetActive(false);
            GreyPriceCategoryShopBtn.gameObject.SetActive(false);
        }

        // The normal graph is drawn first because the model graph reads graphNormal, and the model
        // graph's labels are the ones that stay on screen.
        RedrawNormalMoneyGraph();
        RedrawMLMoneyGraph();
    }
}
