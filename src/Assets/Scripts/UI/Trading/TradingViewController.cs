/*
 * Drives the trading window: a list of organization logos, the trade ports tied to the selected
 * organization, and a tier panel showing the organization's accumulated value against per-tier
 * thresholds along with that tier's receipts. Clicking a logo calls RedrawOrganization and then
 * RedrawRecieptsInTier, which records curOrg and curTier. Redraw, the buyout panel and both buy
 * buttons all read that pair. A purchase adds the tier's missing value to the organization's
 * total, paid with money or with items from the pocket. Redraw runs on every simulation tick but
 * does nothing while the window is hidden or no organization has been chosen.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class TradingViewController : ActiveComponent
{
    public List<OrganizationView> Organizations = new List<OrganizationView>();
    public List<TradePortView> TradePortViews = new List<TradePortView>();

    [SceneBind("AllOrganizations/OrganizationsContainer")] protected RectTransform OrganizationsContainer;
    [SceneBind("AllOrganizations/OrganizationsContainer/OrganizationPrototype")] protected RectTransform OrganizationPrototype;

    [SceneBind("CurrentOrganization/Ports/Viewport/Content/PortPrototype")] protected RectTransform PortPrototype;
    [SceneBind("CurrentOrganization/Ports/Viewport/Content")] protected RectTransform PortsContent;
    [SceneBind("CurrentOrganization/MarkPortTerritories")] protected Button MarkPortTerritories;
    [SceneBind("OrganizationUpgradeDetail/OrgDescription")] public RectTransform OrgDescription;
    [SceneBind("OrganizationUpgradeDetail/OrgDescription/Descriprion")] public TMPro.TMP_Text OrgDescriptionText;
    [SceneBind("OrganizationUpgradeDetail/OrgDescription/OrgOwner")] public Image OrgOwner;
    [SceneBind("OrganizationUpgradeDetail/OrgDescription/OwnerName")] public TMPro.TMP_Text OwnerName;
    [SceneBind("OrganizationUpgradeDetail/OrgDescription/OrgName")] public TMPro.TMP_Text OrgName;

    [SceneBind("OrganizationUpgradeDetail/DetailDescription/Milestone/PreviewText")] public RectTransform PreviewText;
    [SceneBind("OrganizationUpgradeDetail/DetailDescription/Milestone/ReceivedText")] public RectTransform ReceivedText;
    [SceneBind("OrganizationUpgradeDetail/DetailDescription/Milestone/Receipts/ReceiptPrototype")] public RectTransform ReceiptPrototype;
    [SceneBind("OrganizationUpgradeDetail/DetailDescription/Milestone/Descriprion")] public TMPro.TMP_Text Descriprion;
    [SceneBind("OrganizationUpgradeDetail/DetailHeader/ProgressControl/BuyMilestone")] public Button BuyMilestone;

    [SceneBind("BuyMilestoneBack")] public RectTransform BuyMilestoneBack;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/Exit")] public Button BuyMilestoneExit;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/Description/MilestoneImg")] public Image BuyMilestoneImg;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/Description/OwnerName")] public TMPro.TMP_Text BuyMilestoneOwnerName;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/Description/OrgName")] public TMPro.TMP_Text BuyMilestoneOrgName;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/Description/MilestoneText")] public TMPro.TMP_Text BuyMilestoneMilestoneText;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack")] public RectTransform BuyPreviewBack;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack/BuyText")] public TMPro.TMP_Text BuyText;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack/Countdown")] public TMPro.TMP_Text Countdown;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack/DetailPlace")] public RectTransform DetailPlace;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack/BuyForMoneyBack/Cost/CounterText")] public TMPro.TMP_Text BuyoutMoneyCost;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack/BuyForItemsBack/Costs/CostPrototype")] public RectTransform CostPrototype;    
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack/BuyForMoneyBack/Buy")] public Button BuyoutTierWithMoney;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/BuyPreviewBack/BuyForItemsBack/Buy")] public Button BuyoutTierWithItems;
    [SceneBind("BuyMilestoneBack/BuyMilestonePanel/Description/Receipts")] public RectTransform BuyMilestoneMilestoneReceipts;

    [SceneBind("OrganizationUpgradeDetail/DetailHeader")] public RectTransform DetailHeader;
    [SceneBind("OrganizationUpgradeDetail/DetailHeader/NextTier/Icon")] public Image NextTierIcon;
    [SceneBind("OrganizationUpgradeDetail/DetailHeader/PrevTier/Icon")] public Image PrevTierIcon;
    [SceneBind("OrganizationUpgradeDetail/DetailHeader/FirstTier/Icon")] public Image FirstTierIcon;
    [SceneBind("OrganizationUpgradeDetail/DetailHeader/MilestoneText")] public TMPro.TMP_Text MilestoneText;
    [SceneBind("OrganizationUpgradeDetail/DetailHeader/ProgressControl/ProgressHolder/UnlockProgress")] public Slider UnlockProgress;
    [SceneBind("OrganizationUpgradeDetail/DetailHeader/ProgressControl/ProgressHolder/UnlockProgress/Fill Area/Progress")] public TMPro.TMP_Text UnlockProgressText;


    [SceneBind("OrganizationUpgradeDetail")] public RectTransform OrganizationUpgradeDetail;
    /// <summary>
    /// The one highlight object currently shown, whether a logo's or a milestone's. Before another
    /// is shown, this one is switched off, so only one is ever visible.
    /// </summary>
    public GameObject Selected;

    /// <summary>
    /// These point into the header copy made for the buyout panel. UpdateOpenedBuyoutValues mirrors
    /// the live slider into them, so they are only valid after OpenBuyoutCurrentMilestone has run.
    /// </summary>
    Slider CopiedSlider;
    TMPro.TMP_Text CopiedSliderText;

    /// <summary>
    /// Everything cloned into the buyout panel. It is destroyed and cleared each time the panel is
    /// reopened, so clones do not pile up.
    /// </summary>
    List<GameObject> copies = new List<GameObject>();
    /// <summary>
    /// Maps a buyout item id to its cost-row counter text. Because it is filled with Add, duplicate
    /// item ids in a tier's buyout list would throw.
    /// </summary>
    Dictionary<string, TMPro.TMP_Text> BuyoutItemCounters = new Dictionary<string, TMPro.TMP_Text>();
    /// <summary>
    /// A pool of receipt rows. The prototype itself is entry 0, and the pool only grows; rows
    /// beyond the current recipe count are hidden rather than destroyed.
    /// </summary>
    List<GameObject> Reciepts = new List<GameObject>();

    /// <summary>
    /// Set only by RedrawRecieptsInTier. curTier is a 0-based index into ValuesByTier and
    /// ReceiptsByTier; the buyout tables are indexed with curTier - 1, so buyouts need curTier of 1
    /// or more.
    /// </summary>
    TransactionsInPort curOrg;
    int curTier;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        // The organization row is sized to the container's world width and the prototype's own
        // height, so every clone inherits a full-width row.
        var rect = Helper.GetWorldRectWithLossyScale(OrganizationsContainer);
        rect.height = Helper.GetWorldRectWithLossyScale(OrganizationPrototype).height;
        OrganizationPrototype.sizeDelta = rect.size;

        foreach (var item in ActiveComponent.StaticData.TradingOrganizations)
        {                      
            var sd = UnityUtils.CloneUIElement(OrganizationPrototype.gameObject).AddComponent<OrganizationView>();
            // The id is copied into a per-iteration local so each logo's click handler redraws its
            // own organization.
            var org = item.Id;

            sd.Init();
            var view = sd.transform.Find("LogoBack");
            sd.LogoBtn.onClick.AddListener(() =>
            {
                ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                RedrawOrganization(org);
                // RedrawOrganization hides OrgDescription, so it has to be shown again after that
                // call, not before.
                OrgDescription.gameObject.SetActive(true);
                OrganizationUpgradeDetail.gameObject.SetActive(true);
                if (Selected != null)
                {
                    Selected.SetActive(false);
                }

                Selected = view.transform.Find("Selected").gameObject;
                Selected.SetActive(true);
            });
            
            sd.SetData(item);
            Organizations.Add(sd);            
        }

        // The prototype becomes the first pooled receipt row and is reused for recipe 0, not kept
        // only as a template.
        Reciepts.Add(ReceiptPrototype.gameObject);

        OrganizationPrototype.gameObject.SetActive(false);
        PortPrototype.gameObject.SetActive(false);
        ReceiptPrototype.gameObject.SetActive(false);
        OrganizationUpgradeDetail.gameObject.SetActive(false);

        BuyMilestone.onClick.AddListener(OpenBuyoutCurrentMilestone);
        BuyMilestoneExit.onClick.AddListener(() =>
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            BuyMilestoneBack.gameObject.SetActive(false);
        });
        MarkPortTerritories.gameObject.SetActive(false);

        // Redraw is subscribed for the component's lifetime; its own active-state check keeps it
        // from doing work while the window is closed.
        ActiveComponent.Model.OnSimulationTick.AddListener(Redraw);
    }

    public void OpenBuyoutCurrentMilestone()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);

        // Listeners are replaced on every open. Stacking them would run a purchase once per
        // earlier opening.
        BuyoutTierWithMoney.onClick.RemoveAllListeners();
        BuyoutTierWithMoney.onClick.AddListener(() => 
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            // This is the fraction of the tier still missing. With maxValue 200 and value 50,
            // progress is 0.75.
            var progress = (UnlockProgress.maxValue - UnlockProgress.value) / UnlockProgress.maxValue;
            #region Amplitude
            var ampTrading = new Dictionary<string, object>();
            ampTrading.Add("organization", curOrg.Id);
            ampTrading.Add("tier", curTier);
            ampTrading.Add("ticks", ActiveComponent.Model.CurrentData.Tick);
            ampTrading.Add("value", progress * UnlockProgress.maxValue);

            ActiveComponent.Program.Amp.Event("traingTierBought", ampTrading);
            #endregion
            // The money price scales the tier's full buyout price by the missing fraction. A full
            // price of 1000 at progress 0.75 costs 750.
            int cost = Mathf.RoundToInt(curOrg.BuyoutValueByTier[curTier - 1] * progress);
            ActiveComponent.Model.CurrentData.FullMoney -= cost;
            BuyMilestoneBack.gameObject.SetActive(false);
            // Adding the missing amount (150 in the example) lifts the organization's value to
            // exactly this tier's threshold, which completes the tier.
            ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curOrg.Id] += UnlockProgress.maxValue - UnlockProgress.value;
            RedrawRecieptsInTier(curOrg.Id, curTier);
            Redraw();
        });

        BuyoutTierWithItems.onClick.RemoveAllListeners();
        BuyoutTierWithItems.onClick.AddListener(() => 
        {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            var progress = (UnlockProgress.maxValue - UnlockProgress.value) / UnlockProgress.maxValue;
            // The cost text and money-button visibility are refreshed here as in
            // UpdateOpenedBuyoutValues, but no money is taken on this path.
            int cost = Mathf.RoundToInt(curOrg.BuyoutValueByTier[curTier - 1] * progress);
            BuyoutMoneyCost.text = cost.ToString();
            BuyoutTierWithMoney.gameObject.SetActive(cost <= ActiveComponent.Model.CurrentData.FullMoney);
            foreach (var item in curOrg.BuyoutItemsValuePer100ByTier[curTier - 1])
            {
                // The value per 100 is multiplied by the missing amount and divided by 100. For
                // example, 10 per 100 with 150 missing takes 15 items.
                var count = Mathf.RoundToInt(item.Second * progress * UnlockProgress.maxValue / 100);
                ActiveComponent.Model.CurrentData.PlayerPocket.RemoveLowestItems(item.First, 0, count, true);
            }
            ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curOrg.Id] += UnlockProgress.maxValue - UnlockProgress.value;
            BuyMilestoneBack.gameObject.SetActive(false);
            RedrawRecieptsInTier(curOrg.Id, curTier);
            Redraw();
        });

        // Clones from any earlier opening are destroyed before new ones are built.
        foreach (var item in copies)
        {
            GameObject.DestroyImmediate(item);
        }
        copies.Clear();

        BuyMilestoneBack.gameObject.SetActive(true);

        // The panel's description copies whatever the detail header currently shows, so
        // RedrawRecieptsInTier must already have run for curOrg and curTier.
        BuyMilestoneImg.sprite = OrgOwner.sprite;
        BuyMilestoneMilestoneText.text = Descriprion.text;
        BuyMilestoneOwnerName.text = OwnerName.text;
        BuyMilestoneOrgName.text = OrgName.text;

        // The key uses curTier + 1 because tiers are stored 0-based and shown 1-based.
        BuyText.text = Localization.TextResources.GetString(curOrg.Id + "_TIER_" + (curTier + 1) + "_BUYOUT");

        foreach (var item in Reciepts)
        {
            var it = UnityUtils.CloneUIElement(item.gameObject);
            it.transform.SetParent(BuyMilestoneMilestoneReceipts);
            copies.Add(it);
        }

        // The whole detail header is cloned so the panel shows the same progress bar. The clone's
        // own BuyMilestone button is hidden so the panel cannot be reopened from inside itself.
        var progressBuyout = UnityUtils.CloneUIElement(DetailHeader.gameObject);

        CopiedSlider = progressBuyout.transform.Find("ProgressControl").transform.Find("ProgressHolder").transform.Find("UnlockProgress").GetComponent<Slider>();
        progressBuyout.transform.Find("ProgressControl").transform.Find("BuyMilestone").gameObject.SetActive(false);
        CopiedSliderText = CopiedSlider.transform.Find("Fill Area").Find("Progress").GetComponent<TMPro.TMP_Text>();

        progressBuyout.transform.SetParent(DetailPlace);
        progressBuyout.transform.localPosition = Vector3.zero;

        copies.Add(progressBuyout);

        BuyoutItemCounters.Clear();

        // The prototype is switched on only while it is being cloned, so the cost rows come out
        // active while the template itself stays hidden.
        CostPrototype.gameObject.SetActive(true);
        foreach (var item in curOrg.BuyoutItemsValuePer100ByTier[curTier-1])
        {
            var costGO = UnityUtils.CloneUIElement(CostPrototype.gameObject);
            copies.Add(costGO);

            costGO.transform.Find("Img").GetComponent<Image>().sprite = Logic.GetItemSprite(item.First, 0);
            BuyoutItemCounters.Add(item.First, costGO.transform.Find("CounterText").GetComponent<TMPro.TMP_Text>());
            costGO.GetComponent<TooltipHelper>().Key = item.First + "_NAME";

            copies.Add(costGO);
        }
        CostPrototype.gameObject.SetActive(false);
        UpdateOpenedBuyoutValues();
    }

    void UpdateOpenedBuyoutValues()
    {
        // Nothing is computed while the panel is closed. Redraw calls this on every tick.
        if (!BuyMilestoneBack.gameObject.activeSelf)
        {
            return;
        }

        // A full tier leaves nothing to buy, so the whole purchase area is hidden.
        if (UnlockProgress.value >= UnlockProgress.maxValue)
        {
            BuyPreviewBack.gameObject.SetActive(false);
        }
        else
        {
            BuyPreviewBack.gameObject.SetActive(true);
        }

        var progress = (UnlockProgress.maxValue - UnlockProgress.value) / UnlockProgress.maxValue;
        int cost = Mathf.RoundToInt(curOrg.BuyoutValueByTier[curTier - 1] * progress);
        BuyoutMoneyCost.text = cost.ToString();
        BuyoutTierWithMoney.gameObject.SetActive(cost <= ActiveComponent.Model.CurrentData.FullMoney);
        bool cantAfford = false;
        foreach (var item in curOrg.BuyoutItemsValuePer100ByTier[curTier - 1])
        {
            var count = Mathf.RoundToInt(item.Second * progress * UnlockProgress.maxValue / 100);
            // A requirement that rounds to zero hides its cost row. Nothing in this method shows
            // the row again.
            if (count == 0)
            {
                BuyoutItemCounters[item.First].transform.parent.gameObject.SetActive(false);
            }
            BuyoutItemCounters[item.First].text = count.ToString();
            // Only pocket items of quality 0 or higher are counted. If any single item falls
            // short, the item purchase is not offered.
            if (ActiveComponent.Model.CurrentData.PlayerPocket.CountAtLeastQuality(item.First, 0) < count)
            {
                cantAfford = true;
            }
        }

        // int.MaxValue marks that no port qualified. A port counts only if it has been opened and
        // its active tier has at least one unpaused receipt; the shortest scaled wait among those
        // ports wins.
        int timer = int.MaxValue;
        foreach (Building building in ActiveComponent.Model.CurrentData.BuildingsDict["TRADE_PORT"])
        {
            var port = building as TradePort;
            if (!port.TradePortWasNeverOpened)
            {
                bool havePos = false;
                foreach (var tdata in port.Transactions.ReceiptsByTier[port.Transactions.ActiveTier])
                {
                    if (!tdata.Paused)
                    {
                        havePos = true;
                        break;
                    }
                }

                if (havePos)
                {
                    timer = Mathf.Min(Mathf.FloorToInt(port.TicksBeforeNextTrade * ActiveComponent.Model.SimulationTimeScale), timer);
                }
            }
        }

        if (timer == int.MaxValue)
        {
            Countdown.text = Localization.TextResources.GetString("NO_ACTIVE_PORTS");
        }
        else
        {
            // The timer is split into minutes and seconds. For example, 135 is shown as 2 minutes
            // 15 seconds.
            Countdown.text = Localization.TextResources.GetString("NEXT_TRADE_TIMER_ALL_PORTS") + " - " +
                (timer / 60).ToString() + Localization.TextResources.GetString("MINUTE_TIMER") + " " +
            (timer % 60).ToString() + Localization.TextResources.GetString("SECONDS_TIMER");
        }

        BuyoutTierWithItems.gameObject.SetActive(!cantAfford);

        // The panel's copied progress bar is kept in step with the live one on each update.
        CopiedSlider.value = UnlockProgress.value;
        CopiedSliderText.text = UnlockProgressText.text;
    }

    /// <summary>
    /// Fills the port list for one organization and decides whether the mark-territories button is
    /// offered. Only ports whose territory is open and not yet a favorite count toward showing it.
    /// </summary>
    public void RedrawOrganization(string id)
    {
        OrgDescriptionText.text = Localization.TextResources.GetString(id + "_DESCR");
        OrgOwner.sprite = Logic.GetSprite("UI/Organizations/" + id + "_OWNER");
        OwnerName.text = Localization.TextResources.GetString(id + "_OWNER_NAME");
        OrgName.text = Localization.TextResources.GetString(id + "_NAME");
        OrgDescription.gameObject.SetActive(false);

        // Trading places are counted first so the view pool can be grown and shown before it is
        // filled.
        int count = 0;

        foreach (var item in ActiveComponent.Model.CurrentData.TradingPlaces)
        {
            if (id == item.Value.Id)
            {
                count++;
            }
        }

        // Port views are pooled and only ever added, so switching organizations reuses earlier
        // views.
        for (int i = TradePortViews.Count; i < count; i++)
        {
            var port = UnityUtils.CloneUIElement(PortPrototype.gameObject).AddComponent<TradePortView>();
            port.Init();            
            TradePortViews.Add(port);
        }

        bool showMark = false;

        for (int i = 0; i < count; i++)
        {
            TradePortViews[i].gameObject.SetActive(true);
        }

        int index = 0;
        // Matching places are assigned to views in the dictionary's enumeration order. The mark
        // handler below walks the same order to find each place's view again.
        foreach (var item in ActiveComponent.Model.CurrentData.TradingPlaces)
        {
            if (id == item.Value.Id)
            {
                TradePortViews[index].SetData(item.Key);

                // A place without a built port falls back to its spot, so the territory can still
                // be found from its coordinates.
                Building building = TradePortViews[index].CurPort; ;

                if (building == null)
                {
                    building = TradePortViews[index].CurSpot;
                }

                var territory = ActiveComponent.Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y];
                var t = ActiveComponent.Model.CurrentData.TerriotoryTemplates[territory];

                if (t != null)
                {
                    showMark |= TradePortViews[index].OpenTerritory.gameObject.activeSelf && !t.MarkedAsFavorite;
                }
                index++;
            }
        }

        MarkPortTerritories.gameObject.SetActive(showMark); 
        if (showMark)
        {
            // The listener is rebuilt on every redraw and captures bufId, so a click always acts
            // on the organization that was drawn last.
            MarkPortTerritories.onClick.RemoveAllListeners();
            var bufId = id;
            MarkPortTerritories.onClick.AddListener(() => 
            {
                ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                int index1 = 0;
                foreach (var item in ActiveComponent.Model.CurrentData.TradingPlaces)
                {
                    if (bufId == item.Value.Id)
                    {

                        Building building = TradePortViews[index1].CurPort;
                        if (building == null)
                        {
                            building = TradePortViews[index1].CurSpot;
                        }

                        // Unlike the drawing loop above, this handler skips places with neither a
                        // port nor a spot, but still advances index1 so later places keep their
                        // views.
                        if (building == null)
                        {
                            index1++;
                            continue;
                        }

                        var territory = ActiveComponent.Model.CurrentData.Territories[building.Coordinate.x, building.Coordinate.y];
                        var t = ActiveComponent.Model.CurrentData.TerriotoryTemplates[territory];

                        if (t != null)
                        {
                            t.MarkedAsFavorite = true;
                            ActiveComponent.Controller.MapAndControls.SwitchTerritoryFavoriteState(territory, true);
                        }
                        index1++;
                    }
                }

                MarkPortTerritories.gameObject.SetActive(false);
            });
        }

        // Views left over from an organization with more ports are hidden.
        for (int i = index; i < TradePortViews.Count; i++)
        {
            TradePortViews[i].gameObject.SetActive(false);
        }

        // The scroll content height is one prototype height per port. For example, 3 ports at 80
        // units each give 240.
        PortsContent.sizeDelta = new Vector2(PortsContent.sizeDelta.x, PortPrototype.sizeDelta.y * count);
    }

    /// <summary>
    /// Shows one tier of an organization and records it as curOrg and curTier. The organization's
    /// total value is cumulative, so progress within a tier is the total minus the sum of all
    /// earlier tiers' values.
    /// </summary>
    public void RedrawRecieptsInTier(string organization, int tier)
    {
        Descriprion.text = Localization.TextResources.GetString(organization + "_" + tier + "_DESCR");
        OrganizationUpgradeDetail.gameObject.SetActive(true);
        MilestoneText.text = Localization.TextResources.GetString(organization + "_NAME") + ": " + Localization.TextResources.GetString("TIER") + " " + (tier + 1);
        // The previous icon uses sprite index tier - 1, and both the next and first icons use
        // index tier.
        PrevTierIcon.sprite = Logic.GetSprite("UI/Organizations/" + organization + "_" + (tier - 1));
        NextTierIcon.sprite = Logic.GetSprite("UI/Organizations/" + organization + "_" + tier);
        FirstTierIcon.sprite = NextTierIcon.sprite;

        FirstTierIcon.GetComponent<TooltipHelper>().Text = Localization.TextResources.GetString("TIER_SHORT") + ": " + (1 + tier);
        NextTierIcon.GetComponent<TooltipHelper>().Text = Localization.TextResources.GetString("TIER_SHORT") + ": " + (1 + tier);
        PrevTierIcon.GetComponent<TooltipHelper>().Text = Localization.TextResources.GetString("TIER_SHORT") + ": " + tier;

        var item = ActiveComponent.StaticData.TradingOrganizations.Find(i => i.Id == organization);

        curOrg = item;
        curTier = tier;

        float value = 0;
        // For ValuesByTier [100, 200, 300] and tier 1, the earlier tiers sum to 100.
        for (int i = 0; i < tier; i++)
        {
            value += item.ValuesByTier[i];
        }
        UnlockProgress.maxValue = item.ValuesByTier[tier];
        // With a total of 180, the slider reads 80 of 200. The slider keeps a negative difference
        // within its range, and the text clamps it to 0 separately.
        UnlockProgress.value = ActiveComponent.Model.CurrentData.TradingOrganizationsValue[organization] - value;
        var v = Mathf.Max(0, ActiveComponent.Model.CurrentData.TradingOrganizationsValue[organization] - value);
        var maxV = item.ValuesByTier[tier];
        UnlockProgressText.text = v + " / " + maxV;
        // A total of 350 gives 250 against 200, so "TIER_UNLOCKED" replaces the numbers.
        if (v >= maxV)
        {
            UnlockProgressText.text = Localization.TextResources.GetString("TIER_UNLOCKED");
        }
        // Tier 0 has no progress bar and shows a single first-tier icon instead of the previous
        // and next pair.
        UnlockProgress.gameObject.SetActive(tier != 0);

        NextTierIcon.transform.parent.gameObject.SetActive(tier != 0);
        PrevTierIcon.transform.parent.gameObject.SetActive(tier != 0);
        FirstTierIcon.transform.parent.gameObject.SetActive(tier == 0);

        float sum = 0;
        // This sum runs through the current tier inclusive, giving the threshold at which this
        // tier counts as received.
        for (int i = 0; i <= tier; i++)
        {
            sum += item.ValuesByTier[i];
        }

        int index = 0;
        
        PreviewText.gameObject.SetActive(ActiveComponent.Model.CurrentData.TradingOrganizationsValue[item.Id] < sum);
        ReceivedText.gameObject.SetActive(ActiveComponent.Model.CurrentData.TradingOrganizationsValue[item.Id] >= sum);

        BuyMilestone.gameObject.SetActive(ActiveComponent.Model.CurrentData.TradingOrganizationsValue[item.Id] < sum);

        
        sum = 0;
        index = 0;
        // The loop finds the tier currently in progress: the first tier whose cumulative sum
        // exceeds the total. With [100, 200, 300] and a total of 180 that is tier 1; once every
        // tier is reached, index equals the tier count.
        for (; index < item.ValuesByTier.Count; index++)
        {
            sum += item.ValuesByTier[index];
            if (sum > ActiveComponent.Model.CurrentData.TradingOrganizationsValue[item.Id])
            {
                break;
            }
        }
        // A purchase is offered only for the tier in progress, never for a later tier viewed
        // early.
        if (tier != index)
        {
            BuyMilestone.gameObject.SetActive(false);
        }

        var recipes = item.ReceiptsByTier[tier];
        for (int i = Reciepts.Count; i < recipes.Count; i++)
        {
            var new_it = UnityUtils.CloneUIElement(ReceiptPrototype.gameObject);
            Reciepts.Add(new_it);
        }

        for (int i = 0; i < recipes.Count; i++)
        {
            Reciepts[i].gameObject.SetActive(true);
            Reciepts[i].transform.Find("Input").Find("Img").GetComponent<Image>().sprite = Logic.GetItemSprite(recipes[i].Input.First, 0);
            Reciepts[i].transform.Find("Input").GetComponent<TooltipHelper>().Key = recipes[i].Input.First + "_NAME";
            var output = Reciepts[i].transform.Find("Output").Find("Img").GetComponent<Image>();
            // Output icons are tried in order: the item's "_DEFAULT" sprite, then a building icon,
            // then a quality-specific item sprite.
            output.sprite = Logic.GetItemSprite(recipes[i].Output.First + "_DEFAULT", 0);
            var tooltip = output.transform.parent.GetComponent<TooltipHelper>();
            tooltip.Key = recipes[i].Output.First + "_NAME";
            tooltip.Text = string.Empty;
            if (output.sprite == null)
            {
                output.sprite = Logic.GetBuildingIcon(recipes[i].Output.First);
            }
            // In the last fallback, the tooltip swaps its key for literal text and adds one "+"
            // per quality level; quality 2 gives "Name ++".
            if (output.sprite == null)
            {
                tooltip.Key = string.Empty;
                tooltip.Text = Localization.TextResources.GetString(recipes[i].Output.First + "_NAME");
                if (recipes[i].OutputQuality.Second >= 1)
                {
                    tooltip.Text += " ";
                    for (int j = 1; j <= recipes[i].OutputQuality.Second; j++)
                    {
                        tooltip.Text += "+";
                    }
                }
                output.sprite = Logic.GetItemSprite(recipes[i].Output.First, recipes[i].OutputQuality.Second);
            }
            Reciepts[i].transform.Find("Ratio").GetComponent<TMPro.TMP_Text>().text = recipes[i].Input.Second + " : " + recipes[i].Output.Second;
        }
        for (int i = recipes.Count; i < Reciepts.Count; i++)
        {
            Reciepts[i].gameObject.SetActive(false);
        }
    }

    protected override void OnACEnabled()
    {        
        ActiveComponent.Controller.Tooltip.Disable();
        this.gameObject.SetActive(true);
        ActiveComponent.Model.OnWindowOpened.Invoke("TRADING");
        // The buyout panel is closed before Redraw, so UpdateOpenedBuyoutValues returns early on
        // reopen.
        BuyMilestoneBack.gameObject.SetActive(false);
        if (curOrg != null)
        {
            RedrawOrganization(curOrg.Id);
            RedrawRecieptsInTier(curOrg.Id, curTier);
        }
        Redraw();
        foreach (var item in Organizations)
        {
            item.RedrawAfterReopening();
        }


    }

    /// <summary>
    /// Does the same refresh as reopening, but leaves tooltip, window state and the buyout panel
    /// alone.
    /// </summary>
    public void ForceRedraw()
    {
        if (curOrg != null)
        {
            RedrawOrganization(curOrg.Id);
            RedrawRecieptsInTier(curOrg.Id, curTier);
        }
        Redraw();
        foreach (var item in Organizations)
        {
            item.RedrawAfterReopening();
        }
    }

    protected override void OnACDisabled()
    {        
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only progress values are refreshed here. maxValue is not touched, so it relies on the last
    /// RedrawRecieptsInTier having set it for curTier.
    /// </summary>
    protected override void Redraw()
    {
        if (!this.gameObject.activeSelf)
        {
            return;
        }

        if (curOrg == null)
        {
            return;
        }

        float value = 0;
        for (int i = 0; i < curTier; i++)
        {
            value += curOrg.ValuesByTier[i];
        }
        UnlockProgress.value = ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curOrg.Id] - value;
        var v = Mathf.Max(0, ActiveComponent.Model.CurrentData.TradingOrganizationsValue[curOrg.Id] - value);
        var maxV = curOrg.ValuesByTier[curTier];
        UnlockProgressText.text = v + " / " + maxV;
        if (v >= maxV)
        {
            UnlockProgressText.text = Localization.TextResources.GetString("TIER_UNLOCKED");
        }

        UpdateOpenedBuyoutValues();

        foreach (var item in Organizations)
        {          
            item.RedrawAfterReopening();
        }
    }

    /// <summary>
    /// Highlights milestone id of the organization whose id matches org, stopping at the first
    /// match. If none matches, the previous highlight stays switched off and is still held in
    /// Selected.
    /// </summary>
    public void SetSelected(string org, int id)
    {
        if (Selected != null)
        {
            Selected.SetActive(false);
        }
        foreach (var eachOrg in Organizations)
        {
            if (eachOrg.CurOrg.Id == org)
            {
                Selected = eachOrg.Milestones[id].transform.Find("Selected").gameObject;
                Selected.gameObject.SetActive(true);
                break;
            }
        }
    }
}
