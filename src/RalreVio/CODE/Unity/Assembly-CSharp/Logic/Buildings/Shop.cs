/*
 * Runs a shop building that takes one customer cat at a time, holds stock in its ShopPocket and
 * sells the cat's desired items at a price taken either from a per-cat, per-item price table or
 * from a connected MLModel's prediction. A trade is opened in StartTick once CanReceive and
 * AddItem have placed a cat in the pocket; FillDealParamters then settles availability, price,
 * sale outcome and friend effects. After Data.WorkTime ticks the sale is paid out and the trade
 * record goes to data storages, ML models and the shop's own history. CanReceive and
 * SetItemForSale keep the price grid ShopPrices/MLPrices growing as new cat types and items
 * appear, and ToJson caches its output until a mutation clears PrevSaveValid.
 */
using Unity.Components.Events;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System;
using System.IO;
using Localization;
using NumSharp;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;

/// <summary>
/// Serialization goes through the manual converter, which calls ToJson below, so any new persistent
/// field has to be written there as well.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Shop : Building
{
	/// <summary>
	/// Fired whenever a row or column is added to the price grid or the grid is replaced, so
	/// listeners can redraw the price table.
	/// </summary>
	public WeakEvent OnPriceGridUpdated = new WeakEvent();
    /// <summary>
    /// True from the tick a customer is picked up until Data.WorkTime ticks have passed or the
    /// trade is cancelled; while set, CanReceive turns away new cats.
    /// </summary>
    protected bool tradeInProgress = false;
    /// <summary>
    /// The cat being served in the current trade, copied from ShopPocket.Customer when the trade
    /// starts in StartTick.
    /// </summary>
    public CatData Customer = null;
    public string ShopName = string.Empty;
    public bool ProductAvailable = false;
    public bool ShopRenamed = false;
    public ShopPocket ShopPocket = new ShopPocket();
    
    public int SumNormalMoney = 0;
    public int SumMLMoney = 0;
    public int SumMoney = 0;
    public int PredictedMoney = 0;

    public bool PriceIsGood = false;
    public bool Sold = false;
    public bool KnowledgeGained = false;

    public bool FriendCalled = false;
    public bool FriendDissuaded = false;

    /// <summary>
    /// Keys have the form cat type + "_" + item id, and the value is always set to 1 the first time
    /// a cat of that type asks for the item.
    /// </summary>
    public Dictionary<string, int> Requests = null;
    /// <summary>
    /// Per-item unit price used in the current trade, keyed by item id only; refilled by
    /// NormalPrice or by the search behind MLPrice.
    /// </summary>
    public Dictionary<string, int> Prices = new Dictionary<string, int>();
    public bool altPrice = true;

    /// <summary>
    /// Hand-set price grid keyed cat type + "_" + item id; missing cells start at the item's
    /// MinCost when a cat type or item header is added.
    /// </summary>
    public Dictionary<string, int> ShopPrices = null;
    /// <summary>
    /// Price grid written by MLPrice with the prices chosen from the model prediction; only created
    /// for SHOP_T2 in Init, so other shops leave it null and every write checks for that.
    /// </summary>
    public Dictionary<string, int> MLPrices = null;

    /// <summary>
    /// One entry per sale slot, with an empty string for a free slot; its length is the slot count
    /// set in Init and grown by AddSpace.
    /// </summary>
    public List<string> ShopItems = null;
    /// <summary>
    /// Items customers asked for that found no free slot, split by normal buyers here and mass
    /// buyers in MoreShopMassItems; SetItemForSale takes an item out of both once it gets a slot.
    /// </summary>
    public List<string> MoreShopItems = null;
    public List<string> MoreShopMassItems = null;

    /// <summary>
    /// Statistics keyed by cat type, then item id, holding (tick, value) pairs appended in tick
    /// order; EndTick drops pairs older than SaveStatTicks.
    /// </summary>
    public Dictionary<string, Dictionary<string, List<Pair<int, int>>>> RequestedItemsStat = new Dictionary<string, Dictionary<string, List<Pair<int, int>>>>();
    public Dictionary<string, Dictionary<string, List<Pair<int, int>>>> SoldItemsPriceStat = new Dictionary<string, Dictionary<string, List<Pair<int, int>>>>();
    public Dictionary<string, Dictionary<string, List<Pair<int, int>>>> SoldItemsCouStat = new Dictionary<string, Dictionary<string, List<Pair<int, int>>>>();

    /// <summary>
    /// Length cap for the three per-tick income lists below; Init fills them with this many zeros
    /// and StatsCalcs drops the oldest entry before each tick appends.
    /// </summary>
    protected int maxTicksStats = 100;
    /// <summary>
    /// Per-tick income history; entries are appended in StartTick or AddEmptyStatTick, and their
    /// mean drives the "2_PER_TICK" achievement.
    /// </summary>
    public List<float> realIncome = new List<float>();
    public List<float> tickHandIncome = new List<float>();
    public List<float> tickMLIncome = new List<float>();

    /// <summary>
    /// Rolling history of up to 10 trade records kept by AddDataToSelf; only created for smart
    /// shops.
    /// </summary>
    public List<MLData> TradeDatas = null;

	
	/// <summary>
	/// Set once a cat has been accepted in CanReceive this tick, so that later cats are only
	/// accepted from a source already in receivedFrom; DropTickStats recomputes it from whether a
	/// customer sits in the pocket.
	/// </summary>
	private bool customerReserved = false;

	/// <summary>
	/// True to charge table prices, false to charge the ML prediction; CheckLessErrorModel and
	/// ForceUpdateConnectedML set it back to true when the connected model is gone.
	/// </summary>
	public bool NormalPricingMode = true;
	public string ConnectedML = string.Empty;
	public string ConnectedMLBaseId = string.Empty;
	public List<string> ItemHeaders = new List<string>();
	public List<string> CatHeaders = new List<string>();

    public bool TradeStarted;
    public bool TradeDone;

    /// <summary>
    /// Flat unit price a side shop charges for every item, kept between 1 and a cap by
    /// AddPriceForeAllItems and AddMoneyCostForAllItems.
    /// </summary>
    public int MoneyCostForAllItems = 1;

    public override bool IsShop()
    {
        return true;
    }

    /// <summary>
    /// Only the building id SHOP_T2 counts as smart, which is what allows ML pricing, the
    /// TradeDatas history and model rechecks.
    /// </summary>
    public override bool IsSmartShop
    {
        get
        {
            return Data.Id == "SHOP_T2";
        }
    }

    /// <summary>
    /// Receipt of the current trade, rebuilt in FillDealParamters and completed with RESULT when
    /// the trade ends in StartTick.
    /// </summary>
    public MLData data;
    /// <summary>
    /// Scratch state for TryPriceForRequest: bufPrices holds the prices being tried at the current
    /// recursion depth, and sum holds the best total found so far.
    /// </summary>
    private Dictionary<string, int> bufPrices = new Dictionary<string, int>();
    private int sum = 0;

    /// <summary>
    /// Width, in ticks, of the window EndTick keeps in the three item statistics.
    /// </summary>
    public int SaveStatTicks = 300;
    /// <summary>
    /// Ticks left before CheckLessErrorModel may compare models again; EndTick counts it down and a
    /// full check resets it to 30.
    /// </summary>
    public int WaitBeforeModelRecheckSpam = 30;
    private MLModel Model;

    /// <summary>
    /// Items and counts wanted in the current trade: the cat's UpsaleDesiredItems in a side shop,
    /// otherwise its DesiredItems.
    /// </summary>
    public Dictionary<string, int> CurrentDesiredItems;

    public override BasePocket PocketRef
    {
        get
        {
            return ShopPocket;
        }
    }

    /// <summary>
    /// Copies slot layout, table prices and pricing mode from another shop and wipes trade state
    /// and statistics; the caller must pass a Shop, since the cast result is used without a null
    /// check.
    /// </summary>
    public override void PasteConfig(Building b)
    {
        Shop sh = b as Shop;
        this.tradeInProgress = false;
        this.Customer = null;
        this.Time = 0;
        this.MoreShopItems.Clear();
        this.MoreShopMassItems.Clear();
        // forcedByPlayer=true keeps SetItemForSale from raising NewItemEvent, and ShopItems must
        // already have at least as many slots as the source, because SetItemForSale indexes
        // ShopItems[slot].
        for (int i=0; i<sh.ShopItems.Count; i++)
        {
            this.SetItemForSale(sh.ShopItems[i], i, true);
        }
        // The price table is cleared after the slots are set, so any cells SetItemForSale added
        // for this shop's old cat headers are replaced by an exact copy of the source's table.
        this.ShopPrices.Clear();
        foreach (KeyValuePair<string, int> p in sh.ShopPrices)
        {
            this.ShopPrices.Add(p.Key, p.Value);
        }
        this.CatHeaders.Clear();
        this.SoldItemsCouStat.Clear();
        this.SoldItemsPriceStat.Clear();
        this.RequestedItemsStat.Clear();
        this.NormalPricingMode = sh.NormalPricingMode;
        // Only a smart shop keeps MLPrices and a model link, so only it tries to take over the
        // source's connection.
        if (this.IsSmartShop)
        {
            TryPasteMlFromShop(sh);
        }
        this.OnPriceGridUpdated.Invoke();
        PrevSaveValid = false;
    }

    /// <summary>
    /// Takes over the source shop's model connection and ML price grid, but only when that model
    /// still exists among the buildings and lies in this shop's cluster; otherwise the current
    /// connection is left alone.
    /// </summary>
    private void TryPasteMlFromShop(Shop sh)
    {
        MLModel m = null;
        // Every building under ConnectedMLBaseId is treated as an MLModel when matching ModelId.
        if (sh.ConnectedML.Length > 0 && ActiveComponent.Model.CurrentData.BuildingsDict.ContainsKey(sh.ConnectedMLBaseId))
        {
            m = ActiveComponent.Model.CurrentData.BuildingsDict[sh.ConnectedMLBaseId].Find(delegate (Building b)
            {
                return (b as MLModel).ModelId == sh.ConnectedML;
            }) as MLModel;
        }

        if (sh.ConnectedML.Length == 0)
        {
            m = null;
        }

        // Switching to the copied model clears TradeDatas, so the shop's own history does not mix
        // trades priced by another link.
        if (m != null && m.ClusterId == this.ClusterId)
        {
            this.MLPrices.Clear();
            foreach (KeyValuePair<string, int> p in sh.MLPrices)
            {
                this.MLPrices.Add(p.Key, p.Value);
            }
            this.ConnectedML = sh.ConnectedML;
            this.ConnectedMLBaseId = sh.ConnectedMLBaseId;
            this.Model = m;
            this.TradeDatas.Clear();
        }
    }

    /// <summary>
    /// Returns the cached string while PrevSaveValid holds, so every mutator in this class sets
    /// PrevSaveValid to false before changing a saved field; forgetting that writes stale data.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }
        Shop b = this;
        StringWriter stringWriter = new StringWriter();
        JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type");
        jsonWriter.WriteValue("Shop, Assembly-CSharp");
        // A blueprint saves only its flag plus layout and price configuration; runtime trade
        // state, income history and statistics are written only for a placed shop.
        if (b.Blueprint)
        {
            jsonWriter.WritePropertyName("Blueprint");
            jsonWriter.WriteValue(true);
        } else
        {
            jsonWriter.WritePropertyName("tradeInProgress");
            jsonWriter.WriteValue(b.tradeInProgress);
            jsonWriter.WritePropertyName("ProductAvailable");
            jsonWriter.WriteValue(b.ProductAvailable);
            jsonWriter.WritePropertyName("SumNormalMoney");
            jsonWriter.WriteValue(b.SumNormalMoney);
            jsonWriter.WritePropertyName("SumMLMoney");
            jsonWriter.WriteValue(b.SumMLMoney);
            jsonWriter.WritePropertyName("SumMoney");
            jsonWriter.WriteValue(b.SumMoney);
            jsonWriter.WritePropertyName("Customer");
            serializer.Serialize(jsonWriter, b.Customer);
            jsonWriter.WritePropertyName("Time");
            jsonWriter.WriteValue(b.Time);
            jsonWriter.WritePropertyName("ShopPocket");
            serializer.Serialize(jsonWriter, b.ShopPocket);
            jsonWriter.WritePropertyName("PredictedMoney");
            jsonWriter.WriteValue(b.PredictedMoney);

            jsonWriter.WritePropertyName("altPrice");
            jsonWriter.WriteValue(b.altPrice);
            jsonWriter.WritePropertyName("PriceIsGood");
            jsonWriter.WriteValue(b.PriceIsGood);
            jsonWriter.WritePropertyName("Sold");
            jsonWriter.WriteValue(b.Sold);

            jsonWriter.WritePropertyName("RequestedItemsStat");
            serializer.Serialize(jsonWriter, b.RequestedItemsStat);
            jsonWriter.WritePropertyName("SoldItemsPriceStat");
            serializer.Serialize(jsonWriter, b.SoldItemsPriceStat);
            jsonWriter.WritePropertyName("SoldItemsCouStat");
            serializer.Serialize(jsonWriter, b.SoldItemsCouStat);

            jsonWriter.WritePropertyName("ExtraPocketSize");
            jsonWriter.WriteValue(b.ExtraPocketSize);
            
            jsonWriter.WritePropertyName("maxTicksStats");
            jsonWriter.WriteValue(b.maxTicksStats);
            jsonWriter.WritePropertyName("realIncome");
            serializer.Serialize(jsonWriter, b.realIncome);
            jsonWriter.WritePropertyName("tickHandIncome");
            serializer.Serialize(jsonWriter, b.tickHandIncome);
            jsonWriter.WritePropertyName("tickMLIncome");
            serializer.Serialize(jsonWriter, b.tickMLIncome);
        }

        // These fields are written for both blueprints and placed shops, so a pasted blueprint
        // keeps its prices, slots and headers.
        jsonWriter.WritePropertyName("Prices");
        serializer.Serialize(jsonWriter, b.Prices);
        
        jsonWriter.WritePropertyName("BData");
        serializer.Serialize(jsonWriter, b.BData);
        jsonWriter.WritePropertyName("Coordinate");
        serializer.Serialize(jsonWriter, b.Coordinate);

        // Locked and LockedInEditor are written only when true, so a missing property means false.
        if (b.Locked)
        {
            jsonWriter.WritePropertyName("Locked");
            jsonWriter.WriteValue(true);
        }

        if (b.LockedInEditor)
        {
            jsonWriter.WritePropertyName("LockedInEditor");
            jsonWriter.WriteValue(true);
        }

        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach (Vector3Int _tile in b.tiles)
        {
            serializer.Serialize(jsonWriter, _tile);
        }
        jsonWriter.WriteEndArray();

        jsonWriter.WritePropertyName("Requests");
        serializer.Serialize(jsonWriter, b.Requests);

        jsonWriter.WritePropertyName("ShopPrices");
        serializer.Serialize(jsonWriter, b.ShopPrices);
        jsonWriter.WritePropertyName("ShopItems");
        serializer.Serialize(jsonWriter, b.ShopItems);
        jsonWriter.WritePropertyName("NormalPricingMode");
        jsonWriter.WriteValue(b.NormalPricingMode);
        jsonWriter.WritePropertyName("ItemHeaders");
        serializer.Serialize(jsonWriter, b.ItemHeaders);
        jsonWriter.WritePropertyName("CatHeaders");
        serializer.Serialize(jsonWriter, b.CatHeaders);

        // The model link, overflow request lists and ML prices belong to a running shop and are
        // not part of a blueprint.
        if (!b.Blueprint)
        {
            if (TradeDatas != null)
            {
                jsonWriter.WritePropertyName("TradeDatas");
                serializer.Serialize(jsonWriter, b.TradeDatas);
            }
            
            jsonWriter.WritePropertyName("ConnectedML");
            jsonWriter.WriteValue(b.ConnectedML);
            jsonWriter.WritePropertyName("ConnectedMLBaseId");
            jsonWriter.WriteValue(b.ConnectedMLBaseId);
            jsonWriter.WritePropertyName("MoreShopItems");
            serializer.Serialize(jsonWriter, b.MoreShopItems);
            jsonWriter.WritePropertyName("MoreShopMassItems");
            serializer.Serialize(jsonWriter, b.MoreShopMassItems);
            jsonWriter.WritePropertyName("MLPrices");
            serializer.Serialize(jsonWriter, b.MLPrices);
        }

        // The name is saved only after a rename; otherwise GetShopName falls back to the localized
        // default.
        if (ShopRenamed)
        {
            jsonWriter.WritePropertyName("ShopRenamed");
            jsonWriter.WriteValue(ShopRenamed);
            jsonWriter.WritePropertyName("ShopName");
            jsonWriter.WriteValue(ShopName);
        }

        jsonWriter.WriteEndObject();
        // Stores the result so later saves return it without rebuilding until something clears
        // PrevSaveValid.
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Clears request and sold-count history; SoldItemsPriceStat is kept.
    /// </summary>
    public void ClearStats()
    {
        PrevSaveValid = false;
        RequestedItemsStat.Clear();
        SoldItemsCouStat.Clear();
    }

    public void SetShopName(string name)
    {
        PrevSaveValid = false;
        ShopRenamed = true;
        ShopName = name;
    }

    /// <summary>
    /// Returns the custom name after a rename, otherwise the localized text under Data.Id +
    /// "_NAME".
    /// </summary>
    public string GetShopName()
    {
        if (ShopRenamed)
        {
            return ShopName;
        }
        else
        {
            return TextResources.GetString(Data.Id + "_NAME", true);
        }
    }

    public Shop()
	{
	}

	/// <summary>
	/// A blueprint shows a colored blueprint prefix; a renamed shop shows "&lt;default name&gt;:
	/// &lt;custom name&gt;", for example "Shop: Corner".
	/// </summary>
	public override string GetTooltipName()
	{
		if(Blueprint)
		{
			return Logic.ColorTransform("BLUEPRINT_COLOR", TextResources.GetString("BLUEPRINT", true) + " - ") + TextResources.GetString(Data.Id + "_NAME", true);
		} else
        {
            if (ShopRenamed)
            {
                return TextResources.GetString(Data.Id + "_NAME", true) + ": " + GetShopName();
            }
		    return TextResources.GetString(Data.Id + "_NAME", true);
		}
		
	}

    public bool TradeInProgress
	{
		get
		{
			return this.tradeInProgress;
		}
	}

	/// <summary>
	/// Runs both for new shops and for shops loaded from save; the null checks build only what the
	/// save did not supply.
	/// </summary>
	public override void Init(BuildingData data)
	{
		base.Init(data);
		this.ExtraPocketSize = 0;
		// Pocket size grows by ExtraSize from every researched upgrade whose ParentId is this
		// building's id, recomputed from zero on each Init.
		foreach(BuildingUpgrade upgrade in ActiveComponent.Model.CurrentData.Upgrades)
		{
            if (upgrade.IsResearched() && upgrade.ParentId == Data.Id && upgrade.ExtraSize > 0)
            {
                ExtraPocketSize += upgrade.ExtraSize;
            }
		}
		// A null ShopPrices marks a shop that was never saved, so all configuration collections
		// are created fresh.
		if (ShopPrices == null)
		{
			this.Requests = new Dictionary<string, int>();
			this.ShopPrices = new Dictionary<string, int>();
			this.ShopItems = new List<string>();
			// The starting slot count comes from Logic for this building id, and every slot starts
			// empty.
			for (int i = 0; i < Logic.GetCurrentShopItemsCount(this.Data.Id); i++)
			{
				ShopItems.Add(string.Empty);
			}
			this.MoreShopItems = new List<string>();
            this.MoreShopMassItems = new List<string>();
        }
        if (MoreShopItems == null)
        {
            this.MoreShopItems = new List<string>();
        }
        if (MoreShopMassItems == null)
        {
            this.MoreShopMassItems = new List<string>();
        }
        // SHOP_T2 starts its ML grid as a copy of the table prices, so both grids share the same
        // keys from the start.
        if (MLPrices == null && Data.Id == "SHOP_T2")
        {
            MLPrices = Logic.Clone(ShopPrices);
        }

        // Filling the lists with maxTicksStats zeros means the income mean and the charts see a
        // full window from the first tick.
        if (tickHandIncome.Count == 0)
        {
            for (int i = 0; i < maxTicksStats; i++)
            {
                tickHandIncome.Add(0.0f);
            }
        }
        if (tickMLIncome.Count == 0)
        {
            for (int i = 0; i < maxTicksStats; i++)
            {
                tickMLIncome.Add(0.0f);
            }
        }
        if (realIncome.Count == 0)
        {
            for (int i = 0; i < maxTicksStats; i++)
            {
                realIncome.Add(0.0f);
            }
        }

        // Only smart shops keep a trade history; AddDataToSelf returns when TradeDatas is null.
        if (TradeDatas == null && IsSmartShop)
        {
            TradeDatas = new List<MLData>();
        }
    }

	/// <summary>
	/// Appends empty slots at the end of ShopItems; a negative or zero space adds nothing.
	/// </summary>
	public void AddSpace(int space)
	{
		PrevSaveValid = false;
		for(int i = 0; i < space; i++)
		{
			ShopItems.Add(string.Empty);
		}
	}

	/// <summary>
	/// Base pocket size plus the upgrade bonus added up in Init; SetItemForSale and CanReceive use
	/// the same sum as the per-item limit.
	/// </summary>
	public int GetTotalPocketSize()
	{
		return Data.PocketSize + ExtraPocketSize;
	}

	/// <summary>
	/// Removes the item from the pocket and raises the base gone notification.
	/// </summary>
	public override void RemoveItem(ItemData item)
	{
		PrevSaveValid = false;
		ShopPocket.Remove(item, true);
		OnItemGone(item);
		
	}

    /// <summary>
    /// Puts itemType in the given slot, returning stock of the old item to the pocket and growing
    /// the price grid when the item is new to this shop; an empty itemType frees the slot. Returns
    /// false only for a category shop asked to stock an item it does not list.
    /// </summary>
    public virtual bool SetItemForSale(string itemType, int slot, bool forcedByPlayer = false)
    {
        // An item that gets a slot no longer belongs in either overflow request list.
        if (MoreShopItems.Contains(itemType))
        {
            PrevSaveValid = false;
            MoreShopItems.Remove(itemType);
        }
        if (MoreShopMassItems == null)
        {
            MoreShopMassItems = new List<string>();
        }
        if (MoreShopMassItems.Contains(itemType))
        {
            PrevSaveValid = false;
            MoreShopMassItems.Remove(itemType);
        }

        // Assigning the item already in the slot changes nothing, so the method returns before
        // touching stock or limits.
        if (ShopItems[slot] == itemType)
        {
            return true;
        }
        PrevSaveValid = false;

        // Stock of the item leaving the slot is moved back into the pocket before the slot is
        // overwritten.
        if (ShopItems[slot].Length > 0)
        {
            ShopPocket.MoveAllToPocket(ShopItems[slot]);
        }

        // A category shop only accepts items already present in ShopItems, so this can only
        // reshuffle its existing items.
        if (IsCategoryShop && !ShopItems.Contains(itemType))
        {
            return false;
        }

        // A new item gets a per-item pocket limit of the full pocket size; clearing a slot removes
        // the limit of the item that was there.
        if (!string.IsNullOrEmpty(itemType))
        {
            if (!ShopPocket.SpecifiedLimits.ContainsKey(itemType))
            {
                ShopPocket.SetSpecifiedLimit(itemType, Data.PocketSize + ExtraPocketSize);
            }
        }
        else
        {
            ShopPocket.RemoveSpecifiedLimit(ShopItems[slot]);
        }

        ShopItems[slot] = itemType;

        // The first time an item is sold here it becomes an item header, and it is marked unlocked
        // and requested in the global save data.
        if (itemType.Length > 0)
        {
            if (!ItemHeaders.Contains(itemType))
            {
                ItemHeaders.Add(itemType);
                if (!ActiveComponent.Model.CurrentData.UnlockedItems.Contains(itemType))
                {
                    ActiveComponent.Model.CurrentData.UnlockedItems.Add(itemType);
                }
                if (!ActiveComponent.Model.CurrentData.RequestedItems.Contains(itemType))
                {
                    ActiveComponent.Model.CurrentData.RequestedItems.Add(itemType);
                    // NewItemEvent is raised only when the assignment did not come from the
                    // player, for example when FillDealParamters fills a free slot for a
                    // customer's request.
                    if (!forcedByPlayer)
                    {
                        Logic.AddEvent(new NewItemEvent(itemType, Coordinate));
                    }
                }
				
                PrevSaveValid = false;
                // Adds one cell at MinCost for each known cat type; Dictionary.Add throws on a
                // duplicate key, so this relies on no cell for this item existing before its
                // header is added.
                foreach (string currentCat in CatHeaders)
                {
                    ItemData itemData = ActiveComponent.StaticData.Items.Find(delegate (ItemData item)
                    {
                        return item.Id == itemType;
                    });
                    ShopPrices.Add(currentCat + "_" + itemType, itemData.MinCost);
                    if (MLPrices != null)
                    {
                        MLPrices.Add(currentCat + "_" + itemType, itemData.MinCost);
                    }
                }
                OnPriceGridUpdated.Invoke();
            }
        }
        PrevSaveValid = false;
        // With the global sort option on, slots are reordered to the static item order after every
        // change.
        if (ActiveComponent.Model.CurrentData.SortDataInShops)
        {
            SortShopItems();
        }
        return true;
    }
	

	/// <summary>
	/// Decides whether an item or a cat may enter this shop this tick, and records the acceptance.
	/// It has side effects even when it returns false: a cat's type and wants are registered
	/// globally and added to the price grid, and a new item gets a pocket limit and a header.
	/// </summary>
	public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
	{
        if (Blueprint)
        {
            return false;
        }
        // The shop refuses anything while its coordinate is in the first entry of the model's
        // recently interacted tiles.
        if (ActiveComponent.Model.TotalInterractedTilesInTime > 0 && ActiveComponent.Model.InterractedInLastTicks[0].Contains(Coordinate))
        {
            return false;
        }

        if (itemData == null)
		{
			return false;
		}
		// Cats are customers: at most one can be queued, and never during a running trade.
		if (itemData.IsCatData())
		{
			if (tradeInProgress)
			{
				return false;
			}
			if (ShopPocket.Customer != null)
			{
				return false;
			}
			// Once a cat has been accepted this tick, only a source that was already accepted gets
			// a yes, so two neighbours cannot both hand over a customer.
			if (customerReserved)
			{
				return receivedFrom.Contains(from);
			}

            // Side shops do not register cat types or build a price grid; they charge the flat
            // MoneyCostForAllItems.
            if (!IsSideShop)
            {
                CatData cat = itemData as CatData;
                // The first sighting of a cat type anywhere registers it globally, notifies
                // listeners and raises NewCatEvent.
                if (!ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier.ContainsKey(cat.BaseCat.BaseCatType))
                {
                    ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier.Add(cat.BaseCat.BaseCatType, new List<Pair<int, string>>());
                    ActiveComponent.Model.OnObservedCatsChanged.Invoke();
                    Logic.AddEvent(new NewCatEvent(cat.BaseCat.BaseCatType, Coordinate));
                }
                // A new cat type for this shop adds one grid cell per known item header, each
                // starting at that item's MinCost.
                if (!CatHeaders.Contains(cat.BaseCat.BaseCatType))
                {
                    CatHeaders.Add(cat.BaseCat.BaseCatType);
                    foreach (string i in ItemHeaders)
                    {
                        if (!ShopPrices.ContainsKey(cat.BaseCat.BaseCatType + "_" + i))
                        {
                            ItemData itemData2 = ActiveComponent.StaticData.Items.Find(delegate (ItemData item)
                            {
                                return item.Id == i;
                            });
                            ShopPrices.Add(cat.BaseCat.BaseCatType + "_" + i, itemData2.MinCost);
                            if (MLPrices != null)
                            {
                                MLPrices.Add(cat.BaseCat.BaseCatType + "_" + i, itemData2.MinCost);
                            }
                        }
                    }
                    OnPriceGridUpdated.Invoke();
                }
                // Each wanted item is logged in Requests and gets a price cell for this cat type
                // even before it becomes an item header.
                foreach (KeyValuePair<string, int> i in cat.DesiredItems)
                {
                    if (!Requests.ContainsKey(cat.BaseCat.BaseCatType + "_" + i.Key))
                    {
                        Requests.Add(cat.BaseCat.BaseCatType + "_" + i.Key, 1);
                    }

                    if (!ShopPrices.ContainsKey(cat.BaseCat.BaseCatType + "_" + i.Key))
                    {
                        ItemData itemData2 = ActiveComponent.StaticData.Items.Find(delegate (ItemData item)
                        {
                            return item.Id == i.Key;
                        });
                        ShopPrices.Add(cat.BaseCat.BaseCatType + "_" + i.Key, itemData2.MinCost);
                        if (MLPrices != null)
                        {
                            if (!MLPrices.ContainsKey(cat.BaseCat.BaseCatType + "_" + i.Key))
                            {
                                MLPrices.Add(cat.BaseCat.BaseCatType + "_" + i.Key, itemData2.MinCost);
                            }
                        }
                    }
                    // For normal buyers an unseen (tier, item) pair is added to the global
                    // observation list, but only when the item has a tier (tier >= 0) for this cat
                    // type.
                    bool found = false;
                    if (!cat.MassBuyer)
                    {
                        foreach (Pair<int, string> p in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[cat.BaseCat.BaseCatType])
                        {
                            if (p.Second == i.Key)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            int tier = Logic.GetBaseCatData(cat.BaseCat.BaseCatType).GetTier(i.Key);
                            if (tier >= 0)
                            {
                                ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[cat.BaseCat.BaseCatType].Add(new Pair<int, string>(tier, i.Key));
                                ActiveComponent.Model.OnObservedCatsChanged.Invoke();
                            }
                        }
                    }
                    else
                    {
                        // Mass buyers record their wants in ObservedCatsMassRequests, which must
                        // already contain a list for this cat type.
                        found = ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[cat.BaseCat.BaseCatType].Contains(i.Key);
                        if (!found)
                        {
                            foreach (Pair<int, string> p in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[cat.BaseCat.BaseCatType])
                            {
                                if (p.Second == i.Key)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[cat.BaseCat.BaseCatType].Add(i.Key);
                        }
                    }

                }

                // One-time hint events fire for a non-category smart shop serving a single cat
                // type that wants more than five items while the shop has exactly 5, or exactly 8,
                // slots.
                if (!ActiveComponent.Model.CurrentData.MoreThan5SlotsEvent && CatHeaders.Count == 1 && ItemHeaders.Count > 5 && ShopItems.Count == 5 && !this.IsCategoryShop && IsSmartShop)
                {
                    ActiveComponent.Model.CurrentData.MoreThan5SlotsEvent = true;
                    Logic.AddEvent(new MoreThan5ItemsEvent(Coordinate));
                }
                if (!ActiveComponent.Model.CurrentData.MoreThan8SlotsEvent && CatHeaders.Count == 1 && ItemHeaders.Count > 5 && ShopItems.Count == 8 && !this.IsCategoryShop && IsSmartShop)
                {
                    ActiveComponent.Model.CurrentData.MoreThan8SlotsEvent = true;
                    Logic.AddEvent(new MoreThan8ItemsEvent(Coordinate));
                }

                // Wanted items not yet among the headers become headers, with a cell for this cat
                // and for every other known cat type, so the grid stays a full cat-by-item table.
                foreach (KeyValuePair<string, int> i in cat.DesiredItems)
                {
                    if (!ItemHeaders.Contains(i.Key))
                    {
                        if (!ActiveComponent.Model.CurrentData.UnlockedItems.Contains(i.Key))
                        {
                            ActiveComponent.Model.CurrentData.UnlockedItems.Add(i.Key);
                        }
                        if (!ActiveComponent.Model.CurrentData.RequestedItems.Contains(i.Key))
                        {
                            ActiveComponent.Model.CurrentData.RequestedItems.Add(i.Key);
                            Logic.AddEvent(new NewItemEvent(i.Key, Coordinate));
                        }
					
                        ItemHeaders.Add(i.Key);
                        ItemData itemData2 = ActiveComponent.StaticData.Items.Find(delegate (ItemData item)
                        {
                            return item.Id == i.Key;
                        });
                        string key = cat.BaseCat.BaseCatType + "_" + i.Key;
                        if (!ShopPrices.ContainsKey(key))
                        {
                            ShopPrices.Add(key, itemData2.MinCost);
                        }
                        if (MLPrices != null)
                        {
                            if (!MLPrices.ContainsKey(key))
                            {
                                MLPrices.Add(key, itemData2.MinCost);
                            }
                        }
                        foreach (string currentCat in CatHeaders)
                        {
                            if (!ShopPrices.ContainsKey(currentCat + "_" + i.Key))
                            {
                                ShopPrices.Add(currentCat + "_" + i.Key, itemData2.MinCost);
                                if (MLPrices != null)
                                {
                                    MLPrices.Add(currentCat + "_" + i.Key, itemData2.MinCost);
                                }
                            }
                        }
                        OnPriceGridUpdated.Invoke();
                    }
                }
            }
        } else
        {
            // Any item offered to the shop gets a pocket limit equal to the full pocket size, even
            // if the checks below then refuse it.
            if (!ShopPocket.SpecifiedLimits.ContainsKey(itemData.Id))
            {
                PrevSaveValid = false;
                ShopPocket.SetSpecifiedLimit(itemData.Id, Data.PocketSize + ExtraPocketSize);
            }
            if (IsCategoryShop && !ShopItems.Contains(itemData.Id))
            {
                return false;
            }
            // A new item header adds one cell per known cat type; Add would throw if a cell for
            // the pair already existed.
            if (!ItemHeaders.Contains(itemData.Id))
            {
                ItemHeaders.Add(itemData.Id);
                ItemData itemData2 = ActiveComponent.StaticData.Items.Find(delegate (ItemData item)
                {
                    return item.Id == itemData.Id;
                });
                foreach (string currentCat in CatHeaders)
                {
                    ShopPrices.Add(currentCat + "_" + itemData.Id, itemData2.MinCost);
                    if (MLPrices != null)
                    {
                        MLPrices.Add(currentCat + "_" + itemData.Id, itemData2.MinCost);
                    }
                }
                OnPriceGridUpdated.Invoke();
            }
        }
		
		// Items that are not in a slot are always refused, however much space the pocket has.
		if (!itemData.IsCatData())
		{
			if (!ShopItems.Contains(itemData.Id))
			{
				return false;
			}
		}
		if (itemData.Id == string.Empty)
		{
			return true;
		}
		// A source that was already accepted this tick is accepted again without checking space.
		if (receivedFrom.Contains(from))
		{
			if (itemData.IsCatData())
			{
				customerReserved = true;
			}
			return true;
		}

        if (itemData == null)
        {
            return false;
        }

        // receivedOnThisTick adds up every count accepted per item this tick, so several pushes in
        // one tick together cannot exceed the pocket limit.
        if (!receivedOnThisTick.ContainsKey(itemData.Id))
        {
            receivedOnThisTick.TryAdd(itemData.Id, 0);
        }

        bool ret = false;
		if (!itemData.IsCatData())
		{
            // Outside EndTick the new count is checked together with what was already promised
            // this tick; for example, with 2 promised and count 1, the pocket is asked about 3.
            if (ActiveComponent.Model.CurTickState != TickState.EndTick)
            {
                int totalCount = 0;
                if (receivedOnThisTick.ContainsKey(itemData.Id))
                {
                    totalCount = receivedOnThisTick[itemData.Id];
                }
                ret = ShopPocket.CanReceive(itemData.Id, totalCount + count);
            } else
            {
                // During EndTick only the new count is checked against the pocket.
                ret = ShopPocket.CanReceive(itemData.Id, count);
            }
			
		} else
		{
			// A cat fits only when no customer is seated.
			ret = ShopPocket.Customer == null;
		}
		// Acceptance records the source and the promised count; for a cat it also sets the
		// reservation used at the top of the cat branch.
		if (ret)
		{
			receivedFrom.Add(from);
			receivedOnThisTick[itemData.Id] += count;
			if (itemData.IsCatData())
			{
				customerReserved = true;
			}
		}
		return ret;
	}

    /// <summary>
    /// A cat is seated as the pocket's customer and picked up by StartTick on a later tick; an item
    /// is stored only while the pocket holds fewer than its limit. The limit lookup needs a
    /// SpecifiedLimits entry, which CanReceive creates.
    /// </summary>
    public override void AddItem(ItemData item, Vector3Int to)
	{
		PrevSaveValid = false;
		// Cats return early, so the received notification below runs only for items.
		if (item.IsCatData())
		{
			ShopPocket.Customer = item as CatData;
			ShopPocket.PrevSaveValid = false;
			return;
		}
		else
		{
			if (ShopPocket.Count(item.Id) < ShopPocket.SpecifiedLimits[item.Id])
			{
                ShopPocket.Add(item, true, false, false, false);
			}
		}
		// The received notification runs for the item whether or not it fit under the limit.
		items = new List<ItemData>();
		items.Add(item);
		OnItemReceived(items);
	}

	/// <summary>
	/// Resets per-tick state at the start of a tick, including the promised counts and accepted
	/// sources CanReceive uses.
	/// </summary>
	public override void DropTickStats()
	{
		endTicked = false;
		ItemsReceived.Clear();
		ItemGone = null;
		ItemCrafted = string.Empty;
		CraftStarted = string.Empty;
		this.Destroyed = false;
        this.TradeDone = false;
        this.TradeStarted = false;
        this.receivedOnThisTick = new ConcurrentDictionary<string, int>();
		this.receivedFrom.Clear();
		// The reservation carries over only when a customer is already seated, so a seated cat
		// keeps blocking new ones.
		this.customerReserved = ShopPocket.Customer != null;
	}

    /// <summary>
    /// Receiving a cat through this path resets the trade timer and ends any running trade.
    /// </summary>
    protected override void OnItemReceived(List<ItemData> items)
	{
        base.OnItemReceived(items);
		PrevSaveValid = false;
		foreach(ItemData item in items)
		{
			if (item is CatData)
			{
				Time = 0;
				tradeInProgress = false;
			}
		}
	}

    protected void OnTradeStarted()
    {
        TradeStarted = true;
    }

    protected void OnTradeDone()
    {
        TradeDone = true;
    }

    /// <summary>
    /// Changes the side shop's flat price by add and clamps it to 1..3; for example 3 plus 2 stays
    /// 3 and 1 minus 5 becomes 1.
    /// </summary>
    public void AddPriceForeAllItems(int add)
    {
        PrevSaveValid = false;
        MoneyCostForAllItems += add;
        MoneyCostForAllItems = Mathf.Max(1, MoneyCostForAllItems);
        MoneyCostForAllItems = Mathf.Min(3, MoneyCostForAllItems);
    }

    /// <summary>
    /// Unit price for one item and one cat type: PRICE_FIX_SHOP always charges 1, a side shop
    /// charges its flat price, and other shops read cell catType_itemId, falling back to 1 when the
    /// cell is missing.
    /// </summary>
    public int GetTablePrice(string catType, string itemId)
    {
        if (Data.Id == "PRICE_FIX_SHOP")
        {
            return 1;
        }
        if (IsSideShop)
        {
            return MoneyCostForAllItems;
        }
        if (ShopPrices.ContainsKey(catType + "_" + itemId))
        {
            return ShopPrices[catType + "_" + itemId];
        }
        return 1;
    }

    /// <summary>
    /// Same clamp as AddPriceForeAllItems, but the upper bound comes from Settings.MaxSideShopCost;
    /// this method does not clear PrevSaveValid.
    /// </summary>
    void AddMoneyCostForAllItems(int value)
    {
        MoneyCostForAllItems += value;
        MoneyCostForAllItems = Mathf.Max(1, MoneyCostForAllItems);
        MoneyCostForAllItems = Mathf.Min(ActiveComponent.StaticData.Settings.MaxSideShopCost, MoneyCostForAllItems);
    }

    /// <summary>
    /// Table price of the current request: the sum of unit price times count, with each unit price
    /// stored in Prices. For example, 2 of an item priced 3 plus 1 of an item priced 5 gives 11.
    /// Empty item keys are skipped.
    /// </summary>
    int NormalPrice()
    {
        int ret = 0;
        Prices.Clear();
        foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
        {
            if (it.Key.Length > 0)
            {
                int price = GetTablePrice(Customer.BaseCat.BaseCatType, it.Key);
                ret += price * it.Value;
                Prices.Add(it.Key, price);
            }
        }
        return ret;
    }

    /// <summary>
    /// Tries every combination of unit prices from MinCost to MaxCost for each wanted item, keeping
    /// in sum and Prices the highest total that does not exceed maxVal. Work grows as the product
    /// of the items' price ranges.
    /// </summary>
    private void TryPriceForRequest(List<string> keys, int id, int curVal, int maxVal)
    {
        // At the end of a combination a new best is stored only when it beats sum strictly, so
        // among equal totals the first one found is kept.
        if (id >= keys.Count)
        {
            if (curVal > sum && curVal <= maxVal)
            {
                sum = curVal;
                Prices = Logic.Clone(bufPrices);
            }
            return;
        }
        ItemData itemData = ActiveComponent.StaticData.Items.Find(delegate (ItemData i)
        {
            return i.Id == keys[id];
        });
        // For example, one item wanted twice with MinCost 3 and MaxCost 5 and maxVal 9 tries
        // totals 6, 8 and 10 and keeps 8, a unit price of 4.
        for (int mp = itemData.MinCost; mp <= itemData.MaxCost; mp++)
        {
            bufPrices[keys[id]] = mp;
            TryPriceForRequest(keys, id+1, curVal + mp * CurrentDesiredItems[keys[id]], maxVal);
        }
    }

    /// <summary>
    /// Price derived from the connected model: the prediction for this customer, raised to at least
    /// the all-minimum total and split into unit prices by TryPriceForRequest. It falls back to
    /// NormalPrice for side shops, for a missing model and for a model with epoch &lt;= 1.
    /// </summary>
    int MLPrice()
    {
        if (IsSideShop)
        {
            return NormalPrice();
        }
        
        // sum is the shared best-so-far of the search and must start at zero for each request.
        sum = 0;

        // The model reference is resolved lazily from ConnectedMLBaseId and ConnectedML and
        // re-resolved when the stored model's id no longer matches.
        if (ConnectedML.Length > 0 && Model == null && ActiveComponent.Model.CurrentData.BuildingsDict.ContainsKey(ConnectedMLBaseId))
        {
            Model = ActiveComponent.Model.CurrentData.BuildingsDict[ConnectedMLBaseId].Find(delegate (Building b)
            {
                return (b as MLModel).ModelId == ConnectedML;
            }) as MLModel;
        }

        if (ConnectedML.Length == 0)
        {
            Model = null;
        }

        if (Model != null && Model.ModelId != ConnectedML)
        {
            Model = ActiveComponent.Model.CurrentData.BuildingsDict[ConnectedMLBaseId].Find(delegate (Building b)
            {
                return (b as MLModel).ModelId == ConnectedML;
            }) as MLModel;
        }

        int value = 0;
        if (Model == null)
        {
            return NormalPrice();
        }
        // A model at epoch 1 or below is treated as untrained.
        if (Model.epoch <= 1)
        {
            return NormalPrice();
        }

        Prices.Clear();
        // The prediction is rounded to whole money before being used as the search ceiling.
        value = Mathf.RoundToInt(Model.GetPrediction(Customer));
        int minM = 0;
        foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
        {
            ItemData itemData = ActiveComponent.StaticData.Items.Find(delegate (ItemData i)
            {
                return i.Id == it.Key;
            });
            minM += itemData.MinCost * it.Value;
        }
        // Raising the ceiling to the all-minimum total guarantees the search finds at least that
        // combination whenever that total is above zero.
        value = Mathf.Max(value, minM);

        List<string> keys = new List<string>(CurrentDesiredItems.Keys);
        bufPrices.Clear();
        // Prices was cleared above, so it ends up holding only the unit prices of the best
        // combination.
        TryPriceForRequest(keys, 0, 0, value);

        // The chosen unit prices are written into this cat type's row of the ML grid.
        foreach (KeyValuePair<string, int> it in Prices)
        {
            MLPrices[Customer.BaseCat.BaseCatType + "_" + it.Key] = it.Value;
        }
        return sum;
    }

    /// <summary>
    /// Rebuilds ShopItems in the order of the static item list, with free slots at the end and the
    /// slot count unchanged; an item appears once however many slots held it, and ids missing from
    /// the static list are dropped.
    /// </summary>
    public void SortShopItems()
    {
        List<string> newShopItems = new List<string>();
        foreach (ItemData i in ActiveComponent.StaticData.Items)
        {
            if (ShopItems.FindIndex(delegate (string j)
            {
                return j == i.Id;
            }) != -1)
            {
                newShopItems.Add(i.Id);
            }
        }
        // Pads with empty strings back to the old length, so freed positions become free slots.
        for (int i = newShopItems.Count; i < ShopItems.Count; i++)
        {
            newShopItems.Add("");
        }
        ShopItems = newShopItems;
    }

	/// <summary>
	/// Opens a trade for the seated customer: it logs request statistics, files unmet requests,
	/// builds the receipt, decides availability, price and sale, and applies friend, loyalty and
	/// tier effects. Expects Customer and CurrentDesiredItems to be set by StartTick.
	/// </summary>
	private void FillDealParamters()
	{
        PrevSaveValid = false;

        // Each requested item is logged as (current tick, count) under the cat type.
        if (!RequestedItemsStat.ContainsKey(Customer.BaseCat.BaseCatType))
        {
            RequestedItemsStat.Add(Customer.BaseCat.BaseCatType, new Dictionary<string, List<Pair<int, int>>>());
        }
        foreach (KeyValuePair<string, int> i in CurrentDesiredItems)
        {
            if (!RequestedItemsStat[Customer.BaseCat.BaseCatType].ContainsKey(i.Key))
            {
                RequestedItemsStat[Customer.BaseCat.BaseCatType].Add(i.Key, new List<Pair<int, int>>());
            }
            RequestedItemsStat[Customer.BaseCat.BaseCatType][i.Key].Add(new Pair<int, int>(ActiveComponent.Model.CurrentData.Tick, i.Value));
        }
        Logic.AddFactoryStat(Customer.BaseCat.BaseCatType + "_VISITED", 1.0f);
        Logic.AddFactoryStat(Customer.BaseCat.BaseCatType + "_HAPPY", 0.0f);

        foreach (string i in CurrentDesiredItems.Keys)
        {
            if (i.Length > 0)
            {
                bool needUpdate = false;
                // With no free slot, wanted items this shop lacks go to the overflow lists; with a
                // free slot, a regular shop gives the first free slot to the item.
                if (!ShopItems.Contains(""))
                {
                    if (!IsSideShop)
                    {
                        if (!Customer.MassBuyer && !MoreShopItems.Contains(i) && !ShopItems.Contains(i))
                        {
                            MoreShopItems.Add(i);
                            needUpdate = true;
                        }

                        if (Customer.MassBuyer && !MoreShopMassItems.Contains(i) && !ShopItems.Contains(i))
                        {
                            MoreShopMassItems.Add(i);
                            needUpdate = true;
                        }
                    }
                } else
                {
                    // The free slot is looked up once per item, before the item is checked, and
                    // SetItemForSale then fills it and may resort the slots.
                    if (!IsCategoryShop && !IsSideShop)
                    {
                        int newItemSlot = ShopItems.FindIndex(delegate (string j)
                        {
                            return j == "";
                        });
                        if (!ShopItems.Contains(i))
                        {
                            SetItemForSale(i, newItemSlot, false);
                            needUpdate = true;
                        }
                    }
                }

                // An item newly filed or stocked for this customer also updates what has been
                // observed about this cat type globally.
                if (needUpdate)
                {
                    bool found = false;
                    if (!Customer.MassBuyer)
                    {
                        foreach (Pair<int, string> p in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[Customer.BaseCat.BaseCatType])
                        {
                            if (p.Second == i)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            int tier = Logic.GetBaseCatData(Customer.BaseCat.BaseCatType).GetTier(i);
                            if (tier >= 0)
                            {
                                ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[Customer.BaseCat.BaseCatType].Add(new Pair<int, string>(tier, i));
                                ActiveComponent.Model.OnObservedCatsChanged.Invoke();
                            }
                        }
                    } else
                    {
                        // The first mass request seen for a cat type raises NewMassCatEvent once.
                        if (!ActiveComponent.Model.CurrentData.ObservedCatTypesWithMassRequests.Contains(Customer.BaseCat.BaseCatType))
                        {
                            ActiveComponent.Model.CurrentData.ObservedCatTypesWithMassRequests.Add(Customer.BaseCat.BaseCatType);
                            Logic.AddEvent(new NewMassCatEvent(Customer.BaseCat.BaseCatType, Coordinate));
                        }
                        found = ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[Customer.BaseCat.BaseCatType].Contains(i);
                        if (!found)
                        {
                            
                            foreach (Pair<int, string> p in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier[Customer.BaseCat.BaseCatType])
                            {
                                if (p.Second == i)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            ActiveComponent.Model.CurrentData.ObservedCatsMassRequests[Customer.BaseCat.BaseCatType].Add(i);
                        }
                    }
                }
            }
        }

        // Regular shops feed the per-item requested, sold and crafted counters; side shops record
        // the items offered as upsales for the cat type.
        if (!IsSideShop)
        {
            foreach (KeyValuePair<string, int> i in CurrentDesiredItems)
            {
                if (i.Key.Length > 0)
                {
                    Logic.AddFactoryStat(i.Key + "_REQUESTED", i.Value);
                    Logic.AddFactoryStat(i.Key + "_SOLD", 0.0f);
                    Logic.AddFactoryStat(i.Key + "_CRAFTED", 0.0f);
                }
            }
        } else
        {
            if (!ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests.ContainsKey(Customer.BaseCat.BaseCatType))
            {
                ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests.Add(Customer.BaseCat.BaseCatType, new List<string>());
            }
            foreach (KeyValuePair<string, int> i in CurrentDesiredItems)
            {
                if (!ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[Customer.BaseCat.BaseCatType].Contains(i.Key))
                {
                    ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[Customer.BaseCat.BaseCatType].Add(i.Key);
                }
            }
        }
        
        // Sums are reset so that an unavailable product leaves every price at zero.
        ProductAvailable = true;
        SumMoney = 0;
        SumNormalMoney = 0;
        SumMLMoney = 0;

        // The receipt is laid out for the ML models: ordinary cats get a 1/0 column for every base
        // cat type, and a legendary cat gets only its own id set to 1.
        data = new MLData("RECEIPT");
        if (!Customer.Legendary)
        {
            foreach (BaseCatData bc in ActiveComponent.StaticData.BaseCatTypes)
            {
                if (bc.Id == Customer.BaseCat.BaseCatType)
                {
                    data.RawData.Add(bc.Id, new Pair<string, string>("INT", "1"));
                }
                else
                {
                    data.RawData.Add(bc.Id, new Pair<string, string>("INT", "0"));
                }
            }
        } else
        {
            data.RawData.Add(Customer.BaseCat.Id, new Pair<string, string>("INT", "1"));
        }

        // Features and loyalty are stored as STRING, so SurveyData and StartTick do not turn them
        // into numeric DataFeatures.
        data.RawData.Add("HEAD_FEATURE", new Pair<string, string>("STRING", Customer.BaseCat.HeadFeature.Id));
        data.RawData.Add("MAIN_FEATURE", new Pair<string, string>("STRING", Customer.BaseCat.MainFeature.Id));
        data.RawData.Add("EXTRA_FEATURE", new Pair<string, string>("STRING", Customer.BaseCat.ExtraFeature.Id));
        data.RawData.Add("LOYALTY", new Pair<string, string>("STRING", Customer.LoyaltyLevel.ToString()));

        if (!Customer.Legendary)
        {
            Logic.AddFactoryStat(Customer.BaseCat.BaseCatType + "_LOYALTY", Customer.LoyaltyLevel);
        }

        // The product is unavailable if any wanted item is short in the pocket or not in a slot.
        foreach (string i in CurrentDesiredItems.Keys)
        {
            if (i.Length > 0)
            {
                if (ShopPocket.Count(i) < CurrentDesiredItems[i] || !ShopItems.Contains(i))
                {
                    ProductAvailable = false;
                    break;
                }
            }
        }
        // Item counts are added to the receipt and both prices are computed only when the order
        // can be filled.
        if (ProductAvailable)
        {
            foreach (string i in CurrentDesiredItems.Keys)
            {
                if (i.Length > 0)
                {
                    data.RawData.Add(i + "_COUNT", new Pair<string, string>("INT", CurrentDesiredItems[i].ToString()));
                    data.Features.Add(i);
                }
            }

            data.Features.Add(Customer.BaseCat.BaseCatType);

            SumNormalMoney = NormalPrice();
            SumMLMoney = MLPrice();
        }

        // The charged price follows the pricing mode; the other sum is still kept for the income
        // statistics.
        if (NormalPricingMode)
        {
            SumMoney = SumNormalMoney;
        }
        else
        {
            SumMoney = SumMLMoney;
        }

        // A side shop compares against the cat's upsale budget and other shops against its money;
        // for example, money 10 with a price of 11 is not a good price.
        PriceIsGood = (IsSideShop ? Customer.UpsaleMoney : Customer.Money) >= SumMoney;
        PredictedMoney = SumMoney;
        // A sum the customer could not afford is zeroed, so it records as no income for that
        // pricing method.
        if ((IsSideShop ? Customer.UpsaleMoney : Customer.Money) < SumMLMoney)
        {
            SumMLMoney = 0;
        }
        if ((IsSideShop ? Customer.UpsaleMoney : Customer.Money) < SumNormalMoney)
        {
            SumNormalMoney = 0;
        }

        // A sale needs both full stock and an affordable price; the friend and event flags are
        // reset for this trade.
        Sold = ProductAvailable && PriceIsGood;
        FriendDissuaded = false;
        FriendCalled = false;
        KnowledgeGained = false;
        if (Sold)
        {
            if (ActiveComponent.Model.CurrentProgressionPoint != null)
            {
                ActiveComponent.Model.CurrentProgressionPoint.AddValue(ActiveComponent.Model.CurrentProgressionPoint.ValuePerSatisfaction);
            }
            
            if (Customer.BaseCat.BaseCatType == "CAT_GRANDMA")
            {
                ActiveComponent.Model.CurrentData.GrandmasSatisfied++;
                if (ActiveComponent.Model.CurrentData.GrandmasSatisfied == 100)
                {
                    Logic.UnlockAchievement("100_GRANDMAS", false);
                }
            }

            if (!SoldItemsPriceStat.ContainsKey(Customer.BaseCat.BaseCatType))
            {
                SoldItemsPriceStat.Add(Customer.BaseCat.BaseCatType, new Dictionary<string, List<Pair<int, int>>>());
            }
            foreach (KeyValuePair<string, int> i in CurrentDesiredItems)
            {
                if (!SoldItemsPriceStat[Customer.BaseCat.BaseCatType].ContainsKey(i.Key))
                {
                    SoldItemsPriceStat[Customer.BaseCat.BaseCatType].Add(i.Key, new List<Pair<int, int>>());
                }
                if (Prices.ContainsKey(i.Key))
                {
                    SoldItemsPriceStat[Customer.BaseCat.BaseCatType][i.Key].Add(new Pair<int, int>(ActiveComponent.Model.CurrentData.Tick, Prices[i.Key]));
                }
            }

            if (!SoldItemsCouStat.ContainsKey(Customer.BaseCat.BaseCatType))
            {
                SoldItemsCouStat.Add(Customer.BaseCat.BaseCatType, new Dictionary<string, List<Pair<int, int>>>());
            }
            foreach (KeyValuePair<string, int> i in CurrentDesiredItems)
            {
                if (!SoldItemsCouStat[Customer.BaseCat.BaseCatType].ContainsKey(i.Key))
                {
                    SoldItemsCouStat[Customer.BaseCat.BaseCatType].Add(i.Key, new List<Pair<int, int>>());
                }
                SoldItemsCouStat[Customer.BaseCat.BaseCatType][i.Key].Add(new Pair<int, int>(ActiveComponent.Model.CurrentData.Tick, i.Value));

                ActiveComponent.Model.CurrentData.TotalSoldItems++;
                
            }
            
            Logic.AddFactoryStat("TRADES_COMPLETED_GLOBAL", 1.0f);
            if (Customer.LoyaltyLevel >= 3 && ActiveComponent.Model.CurrentProgressionPoint != null)
            {
                ActiveComponent.Model.CurrentProgressionPoint.AddValue(ActiveComponent.Model.CurrentProgressionPoint.ValuePerHighLoyaltySuccess);
            }


            // A side-shop sale takes the upsale items out of the cat's main wants, drops wants
            // that reach zero, moves the upsale friend values into the main ones, clears the
            // upsale offer and raises loyalty by one.
            if (IsSideShop)
            {
                int itemsSold = 0;
                int totalForSale = 0;
                // totalForSale adds one unit price per upsale item, not price times count.
                foreach (KeyValuePair<string, int> i in Customer.UpsaleDesiredItems)
                {
                    itemsSold += i.Value;
                    totalForSale += GetTablePrice("", i.Key);
                    if (Customer.DesiredItems.ContainsKey(i.Key))
                    {
                        Customer.DesiredItems[i.Key] -= i.Value;
                        if (Customer.DesiredItems[i.Key] <= 0)
                        {
                            Customer.DesiredItems.Remove(i.Key);
                        }
                    }
                }
                Customer.PrevSaveValid = false;
                Logic.AddFactoryStat("UPSALE_ITEMS_SOLD", itemsSold);
                Logic.AddFactoryStat("UPSALE_SINCOME", totalForSale);

                Customer.AddFriend += Customer.UpsaleAddFriend;
                Customer.DeleteFriend += Customer.UpsaleDeleteFriend;
                Customer.UpsaleDesiredItems = null;
                Customer.BaseCat.MaxUpsalesChecks = 0;
                Customer.BaseCat.PrevSaveValid = false;
                Customer.PrevSaveValid = false;
                Customer.UpsaleMoney = 0;
                Customer.LoyaltyLevel++;
                Logic.AddFactoryStat("CATS_LOYALTY", 1);
                Logic.AddFactoryStat("UPSALE_TRADES_COMPLETED", 1.0f);
            } else
            {
                int itemsSold = 0;
                foreach (KeyValuePair<string, int> i in Customer.DesiredItems)
                {
                    itemsSold += i.Value;
                }
                Logic.AddFactoryStat("DEFAULT_STORE_ITEMS_SOLD", itemsSold);
                Logic.AddFactoryStat("DEFAULT_STORE_SINCOME", SumMoney);
                Logic.AddFactoryStat("DEFAULT_STORE_TRADES_COMPLETED", 1.0f);
            }

            // Friend and knowledge effects apply only after the tutorial, for ordinary cats, and
            // for side shops only once the cat has no wants left.
            if (ActiveComponent.Model.CurrentData.TutorialDone && !Customer.Legendary && (!IsSideShop || Customer.DesiredItems.Count == 0))
            {
                if (ActiveComponent.Model.CurrentData.TutorialDone)
                {
                    float curScience = 0;
                    if (Customer.Legendary)
                    {
                        List<string> set = Logic.GetResearchesForCatKnowledge(Customer.KnowledgeCategory);
                        if (set.Count > 0)
                        {
                            KnowledgeGained = true;
                            Logic.AddPointToResearch(1, set.GetRandomItem(), true);
                            Logic.AddFactoryStat("RANDOM_SCIENCE", 1.0f);
                            curScience = 1.0f;
                        }
                    } else
                    {
                        if (Customer.LoyaltyLevel == 1)
                        {
                            if (Logic.Random(0f, 1f) < 0.2f)
                            {
                                List<string> set = Logic.GetResearchesForCatKnowledge(Customer.KnowledgeCategory);
                                if (set.Count > 0)
                                {
                                    KnowledgeGained = true;
                                    Logic.AddPointToResearch(1, set.GetRandomItem(), true);
                                    Logic.AddFactoryStat("RANDOM_SCIENCE", 1.0f);
                                    curScience = 1.0f;
                                }
                            }
                        }
                        else if (Customer.LoyaltyLevel >= 2)
                        {
                            if (Logic.Random(0f, 1f) < 0.4f)
                            {
                                List<string> set = Logic.GetResearchesForCatKnowledge(Customer.KnowledgeCategory);
                                if (set.Count > 0)
                                {
                                    KnowledgeGained = true;
                                    Logic.AddPointToResearch(1, set.GetRandomItem(), true);
                                    Logic.AddFactoryStat("RANDOM_SCIENCE", 1.0f);
                                    curScience = 1.0f;
                                }
                            }
                        }
                    }
                    if (curScience > 0)
                    {
                        Logic.AddFactoryStat(Customer.BaseCat.BaseCatType + "_RANDOMSCIENCE", curScience);
                    }
                }
				// iters counts friends actually generated by this sale.
				int iters = 0;
                // Loyalty raises the friend chance by 0.2 per level (level 2 adds 0.4); negative
                // loyalty divides it, so level -2 halves it.
                if (Customer.LoyaltyLevel > 0)
                {
                    Customer.AddFriend += 0.2f * Customer.LoyaltyLevel;
                }

                if (Customer.LoyaltyLevel < 0)
                {
                    Customer.AddFriend /= -Customer.LoyaltyLevel;
                }

                // The two numbers from GetLowestQuality scale the friend chance by First/Second; a
                // ratio above 1 also unlocks SELL_QUALITY.
                Pair<int, int> koef = ShopPocket.GetLowestQuality(Customer.DesiredItems);
                if (koef.First > koef.Second)
                {
                    Logic.UnlockAchievement("SELL_QUALITY", false);
                }
                float koeff = ((float)koef.First) / ((float)koef.Second);
                Customer.AddFriend *= koeff;
                // The excess over a ratio of 1 turns into extra loyalty: each whole unit adds one
                // and the remaining fraction adds one by chance. For example, a ratio of 2.5 adds
                // one for sure and a second with 50 percent chance.
                koeff--;
                while (koeff > 0f)
                {
                    if (koeff > 1f)
                    {
                        koeff--;
                        ActiveComponent.Model.CurrentData.AddingExtraLoyalty[Customer.BaseCat.BaseCatType]++;
                    } else
                    {
                        if (Logic.Random(0f, 1f) < koeff)
                        {
                            ActiveComponent.Model.CurrentData.AddingExtraLoyalty[Customer.BaseCat.BaseCatType]++;
                        }
                        koeff--;
                    }
                }

                // Each whole unit of AddFriend adds a certain friend, and then the leftover
                // fraction is a chance for one more; for example, 1.3 gives one friend plus a 30
                // percent chance of a second.
                while (Customer.AddFriend >= 1)
                {
                    if (ActiveComponent.Model.CurrentProgressionPoint != null)
                    {
                        ActiveComponent.Model.CurrentProgressionPoint.AddValue(ActiveComponent.Model.CurrentProgressionPoint.ValuePerAddCat);
                    }
                    Customer.AddFriend -= 1;
                    // The organic queue stops growing at 130 entries, but FriendsAdded and the
                    // progression value still count every friend.
                    if (ActiveComponent.Model.CurrentData.OrganicQueue.Count < 130)
                    {
                        iters++;
                        ActiveComponent.Model.CurrentData.OrganicQueue.Add(Customer.BaseCat.Id);
                    }
                    ActiveComponent.Model.CurrentData.FriendsAdded++;
                }

				if (Logic.Random(0f, 1f) < Customer.AddFriend)
                {
                    if (ActiveComponent.Model.CurrentData.OrganicQueue.Count < 130)
                    {
                        if (ActiveComponent.Model.CurrentProgressionPoint != null)
                        {
                            ActiveComponent.Model.CurrentProgressionPoint.AddValue(ActiveComponent.Model.CurrentProgressionPoint.ValuePerAddCat);
                        }
                        ActiveComponent.Model.CurrentData.OrganicQueue.Add(Customer.BaseCat.Id);
                    }
                    ActiveComponent.Model.CurrentData.FriendsAdded++;
                    iters++;
                }
                // FriendCalled and the receipt's friend count report only friends that were
                // generated; for a certain friend, iters rises only when the queue had room.
                FriendCalled = iters > 0;
                data.FirendsAdded = iters;
                Logic.AddFactoryStat("FRIENDS_ADDED", iters);
			}

		}
		else if (!IsSideShop)
        {
            {
                // A failed sale in a regular shop may cost a friend: loyalty above zero divides
                // the loss chance, negative loyalty multiplies it, and the absolute value is used
                // as the probability.
                if (ActiveComponent.Model.CurrentData.TutorialDone && !Customer.Legendary)
                {
                    if (Customer.LoyaltyLevel > 0)
                    {
                        Customer.DeleteFriend /= Customer.LoyaltyLevel;
                    }

                    if (Customer.LoyaltyLevel < 0)
                    {
                        Customer.DeleteFriend *= -Customer.LoyaltyLevel;
                    }
                    
                    if (Logic.Random(0.0f, 1.0f) < Mathf.Abs(Customer.DeleteFriend))
                    {
                        Logic.AddFactoryStat("FRIENDS_REMOVED", 1);
                        // A lost friend removes the oldest queue entry when there is one, and the
                        // receipt's friend count goes down by one either way.
                        if (ActiveComponent.Model.CurrentData.OrganicQueue.Count > 0)
                        {
                            ActiveComponent.Model.CurrentData.OrganicQueue.RemoveAt(0);
                            ActiveComponent.Model.CurrentData.FriendsLost++;
                        }
                        data.FirendsAdded--;
                        FriendDissuaded = true;
                    }
                }
            }
		}

        // Tier statistics are kept only for normal buyers in regular shops, and only for items
        // that have a tier for this cat type.
        if (!Customer.MassBuyer && !IsSideShop)
        {
            BaseCatData baseCatData = Logic.GetBaseCatData(Customer.BaseCat.BaseCatType);
            foreach (KeyValuePair<string, int> i in CurrentDesiredItems)
            {
                int tier = baseCatData.GetTier(i.Key);
                if (tier >= 0)
                {
                    // Records 1 or 0 for this tier's satisfaction and counts the visit in the
                    // tier's recent observation list, at the slot one before the last.
                    ActiveComponent.Model.CurrentData.CatSatisfactionByTier[baseCatData.Id][tier].Add(Sold ? 1 : 0);

                    int last = ActiveComponent.Model.CurrentData.RecentCatObservedByTier[baseCatData.Id][tier].Count - 1;
                    ActiveComponent.Model.CurrentData.RecentCatObservedByTier[baseCatData.Id][tier][last - 1]++;
                    if (Sold)
                    {
                        ActiveComponent.Model.CurrentData.RecentSatisfiedCatObservedByTier[baseCatData.Id][tier][last - 1]++;
                        // The newest hype entry takes the friend gain on a sale and the
                        // friend-loss value otherwise.
                        ActiveComponent.Model.CurrentData.RecentHype[ActiveComponent.Model.CurrentData.RecentHype.Count - 1] += Customer.AddFriend;
                    } else
                    {
                        ActiveComponent.Model.CurrentData.RecentHype[ActiveComponent.Model.CurrentData.RecentHype.Count - 1] += Customer.DeleteFriend;
                    }
                    ActiveComponent.Model.CurrentData.CatTierAvialabale[baseCatData.Id][tier] = true;
                }
            }
        }

        // Marks the pocket changed so its view refreshes after the trade opens.
        ShopPocket.PocketUpdated = true;
    }

    /// <summary>
    /// Fills the receipt's training targets and turns every INT raw value into a numeric
    /// DataFeature, returning a one-element list.
    /// </summary>
    private List<MLData> SurveyData(MLData originalData)
    {
        List<MLData> ret = new List<MLData>();
        ret.Add(originalData);

        int customerMoney = IsSideShop ? Customer.UpsaleMoney : Customer.Money;

        // For an order that was in stock but too expensive, the customer's own budget becomes the
        // target; otherwise the charged sum is the target.
        int target = SumMoney;
        if (!Sold && ProductAvailable)
        {
            target = customerMoney;
        }

        // A side shop always uses target 1, while REAL_TARGET holds the actual budget.
        ret[0].RawData["TARGET"] = new Pair<string, string>("INT", IsSideShop ? "1" : target.ToString());

        ret[0].RawData["REAL_TARGET"] = new Pair<string, string>("INT", IsSideShop ? Customer.UpsaleMoney.ToString() : Customer.Money.ToString());

        // RESULT is the target on a sale and 0 otherwise; for example, a sale at 12 yields TARGET
        // 12, RESULT 12.
        ret[0].RawData["RESULT"] = new Pair<string, string>("INT", Sold ? target.ToString() : "0");

        // Single.Parse turns each INT string into a float feature; STRING entries are left out.
        foreach (MLData di in ret)
        {
            foreach (KeyValuePair<string, Pair<string, string>> p in di.RawData)
            {
                if (p.Value.First == "INT")
                {
                    di.DataFeatures[p.Key] = Single.Parse(p.Value.Second);
                }
            }
        }
        return ret;
    }

    /// <summary>
    /// Sends a fresh clone of the receipt to every unpaused, non-blueprint price model in this
    /// shop's cluster, and for side shops also to the upsale models.
    /// </summary>
    private void AddDataToMls()
    {
        foreach (string mid in ActiveComponent.Model.PriceMLIds)
        {
            foreach (Building m in ActiveComponent.Model.CurrentData.BuildingsDict[mid])
            {
                if (m.ClusterId == this.ClusterId && !m.Blueprint)
                {
                    MLModel model = m as MLModel;
                    // Paused models are skipped without receiving data.
                    if (model.Paused)
                    {
                        continue;
                    }
                    List<MLData> d = SurveyData(data.GetClone());
                    foreach (MLData md in d)
                    {
                        model.AddData(md);
                    }
                }
            }
        }
        if (IsSideShop)
        {
            foreach (string mid in ActiveComponent.Model.UpsaleMlIds)
            {
                foreach (Building m in ActiveComponent.Model.CurrentData.BuildingsDict[mid])
                {
                    if (m.ClusterId == this.ClusterId && !m.Blueprint)
                    {
                        MLModel model = m as MLModel;
                        if (model.Paused)
                        {
                            continue;
                        }
                        List<MLData> d = SurveyData(data.GetClone());
                        foreach (MLData md in d)
                        {
                            model.AddData(md);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks one data storage in this cluster for the receipt. A storage with space is preferred;
    /// failing that, a full one not yet overwritten in this round; failing that, the round restarts
    /// at the first full storage after every flag is cleared.
    /// </summary>
    private void AddDataToDataStorage()
    {
        DataStorage selected = null;
        DataStorage selectedwfe = null;
        List<DataStorage> bad = new List<DataStorage>();
        // The break leaves only the inner loop, so a non-full storage of a later storage type
        // replaces an earlier choice.
        foreach (string mid in ActiveComponent.Model.DataStoragesIds)
        {
            foreach (Building s in ActiveComponent.Model.CurrentData.BuildingsDict[mid])
            {
                if (s.ClusterId == this.ClusterId && !s.Blueprint)
                {
                    DataStorage ds = s as DataStorage;
                    if (!ds.IsFull())
                    {
                        selected = ds;
                        break;
                    }
                    else
                    {
                        bad.Add(ds);
                        if (!ds.FilledThisIter)
                        {
                            selectedwfe = ds;
                        }
                    }
                }
            }
        }

        DataStorage realSelected = null;
        if (selected != null)
        {
            realSelected = selected;
        } else
        {
            if (selectedwfe != null)
            {
                realSelected = selectedwfe;
            } else
            {
                // Clearing FilledThisIter on every full storage starts a new round, so writes to
                // full storages rotate through them.
                foreach (DataStorage b in bad)
                {
                    b.FilledThisIter = false;
                }
                if (bad.Count > 0)
                {
                    realSelected = bad[0];
                }
            }
        }
        if (realSelected != null)
        {
            data.UpsaleTransaction = IsSideShop;
            if (IsSideShop)
            {
                data.UpsaleCheckChance = Customer.BaseCat.UpsaleCheckChance;
            }
            List<MLData> d = SurveyData(data.GetClone());

            // WasFilledEver is compared before and after the write so the first overwrite of a
            // storage raises one event.
            bool wasWFE = realSelected.WasFilledEver;

            foreach (MLData md in d)
            {
                realSelected.AddRawData(md);
            }

            if (wasWFE != realSelected.WasFilledEver && ActiveComponent.Model.CurrentData.RecieveDataStorageEvents)
            {
                Logic.AddEvent(new FirstTimeOverrideDataStorageEvent(realSelected.Coordinate));
            }
        }
    }

    /// <summary>
    /// Keeps this shop's last ten trades for regular smart shops; each record notes whether the
    /// order was out of stock and what was earned.
    /// </summary>
    private void AddDataToSelf()
    {
        if (IsSideShop)
        {
            return;
        }

        if (TradeDatas == null)
        {
            return;
        }

        // At ten records the oldest is dropped before the new one is added.
        if (TradeDatas.Count >= 10)
        {
            TradeDatas.RemoveAt(0);
        }

        MLData d = data.GetClone();
        d.RawData["OUT_OF_STOCK"] = new Pair<string, string>("INT", (ProductAvailable ? 0 : 1).ToString());

        // RESULT is the charged sum when the cat could afford it and 0 otherwise.
        d.RawData["RESULT"] = new Pair<string, string>("INT", (SumMoney <= Customer.Money ? SumMoney : 0).ToString());

        // Out-of-stock orders lack item counts in the receipt, so they are added here for every
        // non-empty key.
        foreach (string k in CurrentDesiredItems.Keys)
        {
            if (k.Length > 0 && !d.RawData.ContainsKey(k + "_COUNT"))
            {
                d.RawData.Add(k + "_COUNT", new Pair<string, string>("INT", CurrentDesiredItems[k].ToString()));
            }

        }

        TradeDatas.Add(d);
    }

    /// <summary>
    /// Drops the oldest income entry of any list at its cap, so after this tick appends the list
    /// stays at maxTicksStats.
    /// </summary>
    protected void StatsCalcs()
    {
        if (tickHandIncome.Count >= maxTicksStats) tickHandIncome.RemoveAt(0);
        if (tickMLIncome.Count >= maxTicksStats) tickMLIncome.RemoveAt(0);
        if (realIncome.Count >= maxTicksStats) realIncome.RemoveAt(0);
    }

    /// <summary>
    /// Advances the shop by one tick: it either moves a running trade toward completion and settles
    /// it after Data.WorkTime ticks, or starts a trade with a newly seated customer. Ends by
    /// checking whether another model should be connected.
    /// </summary>
    public override void StartTick()
    {
        StatsCalcs();
        // While the player is dragging from this shop's pocket, the running trade is cancelled and
        // its timer reset.
        if (tradeInProgress && ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == ShopPocket)
        {
            tradeInProgress = false;
            Time = 0;
        }
        if (tradeInProgress)
        {
            this.Time++;
            // The trade settles on the tick Time reaches Data.WorkTime; for example, WorkTime 3
            // settles on the third tick after the start.
            if (this.Time >= Data.WorkTime)
            {
                PrevSaveValid = false;
                this.Time = 0;
                tradeInProgress = false;
                // A drag that began on the settling tick ends the trade with an empty income tick
                // and leaves the customer seated.
                if (ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == ShopPocket)
                {
                    AddEmptyStatTick();
                    return;
                }

                bool sold = false;

                // Stock is checked again here because the pocket may have changed during the
                // trade; an item with no pocket limit counts as missing.
                bool customerGotAllItems = true;
                foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
                {
                    if (ShopPocket.SpecifiedLimits.ContainsKey(it.Key))
                    {
                        if (ShopPocket.Count(it.Key) >= it.Value)
                        {
                            continue;
                        }
                        else
                        {
                            customerGotAllItems = false;
                            break;
                        }
                    } else
                    {
                        customerGotAllItems = false;
                        break;
                    }
                }

                // A failed order may start quests to produce five times each missing count; for
                // example, 2 wanted starts a quest for 10.
                if (!customerGotAllItems && Logic.Random(0f, 1f) < ActiveComponent.StaticData.Settings.ProduceItemQuestChanceFailSell)
                {
                    bool questUpdated = false;
                    foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
                    {
                        if (ShopPocket.SpecifiedLimits.ContainsKey(it.Key))
                        {
                            if (ShopPocket.Count(it.Key) < it.Value)
                            {
                                Logic.TryStartProduceItemQuest(it.Key, it.Value * 5, 0);
                                questUpdated = true;
                            }
                        } else
                        {
                            Logic.TryStartProduceItemQuest(it.Key, it.Value * 5, 0);
                            questUpdated = true;
                        }
                    }
                    if (questUpdated)
                    {
                        ActiveComponent.Model.QuestsUpdated = true;
                    }
                }

                // Payment needs both the decision made at the start of the trade and the stock
                // still being present.
                if (Sold && customerGotAllItems)
                {
                    foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
                    {
                        ShopPocket.RemoveHighestItems(it.Key, it.Value, false);
                    }
                    ShopPocket.PocketUpdated = true;
                    sold = true;

                    Logic.IncTransactionSuccess();
                    ActiveComponent.Model.CurrentData.FullMoney += SumMoney;
                    Logic.AddFactoryStat("INCOME", SumMoney);
                    Logic.AddFactoryStat("CATS", 1);
                    Logic.AddFactoryStat("SATISFIED", 1);
                    Logic.AddFactoryStat(Customer.BaseCat.BaseCatType + "_HAPPY", 1);

                    ActiveComponent.Model.CurrentData.TotalBaseCatSatisfied[Customer.BaseCat.BaseCatType]++;

                    foreach (Quest q in ActiveComponent.Model.CurrentData.Quests)
                    {
                        if (q.IsSatisfy() && q.Key == Customer.BaseCat.BaseCatType)
                        {
                            q.Inc();
                            ActiveComponent.Model.QuestsUpdated = true;
                        }
                    }

                    if (Logic.Random(0f, 1f) < ActiveComponent.StaticData.Settings.SatisfyQuestChanceSuccessSell)
                    {
                        Logic.TryStartSatisfyRandomQuest(Customer.BaseCat.BaseCatType);
                    }

                    int itemsNeeded = 0;
                    foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
                    {
                        Logic.AddFactoryStat(it.Key + "_SOLD", it.Value);
                        // Prices holds a unit price for every wanted item, filled by NormalPrice
                        // or MLPrice, and the indexer here depends on that.
                        Logic.AddFactoryStat(it.Key + "_INCOME", Prices[it.Key] * it.Value);
                        itemsNeeded += it.Value;
                    }

                    bool questUpdated = false;
                    foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
                    {
                        foreach (Quest q in ActiveComponent.Model.CurrentData.Quests)
                        {
                            if (q.IsSell() && q.Key == it.Key)
                            {
                                q.Inc(it.Value);
                                questUpdated = true;
                            }
                        }
                    }

                    if (Logic.Random(0f, 1f) < ActiveComponent.StaticData.Settings.ProduceItemQuestChanceSuccessSell)
                    {
                        foreach (KeyValuePair<string, int> it in CurrentDesiredItems)
                        {
                            Logic.TryStartSellRandomQuest(it.Key);
                        }
                    }

                    if (questUpdated)
                    {
                        ActiveComponent.Model.QuestsUpdated = true;
                    }

                    Logic.AddFactoryStat("ITEMS_SOLD", itemsNeeded);
                    if (ActiveComponent.Model.CurrentData.FullMoney >= 1000)
                    {
                        Logic.UnlockAchievement("1000_MONEY", false);
                    }
                    if (ActiveComponent.Model.CurrentData.FullMoney >= 1000000)
                    {
                        Logic.UnlockAchievement("MILLION_MONEY", false);
                    }

					ActiveComponent.Model.OnResourcesChanged.Invoke();
				}
				else
				{
					// An unsold trade still counts as sold for data recording when the order was
					// in stock and only the price failed, with income set to 0, so the models
					// learn from the refusal.
					Logic.AddFactoryStat("DISSATISFIED", 1);
					if (customerGotAllItems && ProductAvailable)
					{
						sold = true;
						SumMoney = 0;
					}
				}

				// The self history is updated for every settled trade, including failed ones.
				AddDataToSelf();
				
				if (sold)
                {
                    // data is built in FillDealParamters; RESULT is added with Add, so the receipt
                    // must not already have it.
                    if (data != null)
                    {
                        data.RawData.Add("RESULT", new Pair<string, string>("INT", SumMoney.ToString()));
                        foreach (KeyValuePair<string, Pair<string, string>> kv in data.RawData)
                        {
                            if (kv.Value.First == "INT")
                            {
                                data.DataFeatures.Add(kv.Key, Single.Parse(kv.Value.Second));
                            }
                        }

                        // Ordinary cats feed storages and models; a legendary cat instead unlocks
                        // its visuals on first satisfaction and the LEGENDARY achievement.
                        if (!Customer.Legendary)
                        {
                            AddDataToDataStorage();
                            AddDataToMls();
                        } else
                        {
                            if (!ActiveComponent.Model.CurrentData.SatisfiedLegendaryCats.Contains(Customer.BaseCat.Id))
                            {
                                ActiveComponent.Model.CurrentData.SatisfiedLegendaryCats.Add(Customer.BaseCat.Id);
                                foreach (CharacterVisualOption it in ActiveComponent.StaticData.CharacterVisualOptions)
                                {
                                    if (!it.Hidden && it.UnlockedWithLegendaryCat == Customer.BaseCat.Id)
                                    {
                                        if (!ActiveComponent.Model.CurrentData.ObtainedCharacterVisual.Contains(it.Id))
                                        {
                                            ActiveComponent.Model.CurrentData.ObtainedCharacterVisual.Add(it.Id);
                                            Logic.AddEvent(new VisualObtainedEvent(it.Id));
                                        }
                                    }
                                }
                            }
                            Logic.UnlockAchievement("LEGENDARY", false);
                        }

                        // The ML income lists take SumMLMoney whatever the pricing mode, and that
                        // sum is 0 when the cat could not afford the ML price.
                        tickMLIncome.Add(SumMLMoney);
                        realIncome.Add(SumMLMoney);
                    } else
                    {
                        realIncome.Add(SumNormalMoney);
                    }

                    // The achievement unlocks when the mean of the realIncome window is at least 1
                    // per tick.
                    NDArray meanArr = np.array<float>(realIncome);
                    meanArr = np.mean(meanArr);
                    if (meanArr.ToArray<float>()[0] * 2f >= 2f)
                    {
                        Logic.UnlockAchievement("2_PER_TICK", false);
                    }

                    // A cat flagged DontAddToNormalShopIncome records 0 in the hand-price income
                    // list.
                    if (!Customer.DontAddToNormalShopIncome)
                        tickHandIncome.Add(SumNormalMoney);
                    else
                        tickHandIncome.Add(0);
                } else
                {
                    AddEmptyStatTick();
                }

                // The customer leaves and the reservation is lifted, so CanReceive accepts a new
                // cat from the next tick.
                ShopPocket.Customer = null;
                customerReserved = false;

                OnTradeDone();
            } else
            {
                AddEmptyStatTick();
            }
        } else
        {
            AddEmptyStatTick();
            // A new trade does not start while the player is dragging from this pocket.
            if (ActiveComponent.Controller.DragNDropController.Source != ShopPocket)
            {
                if (ShopPocket.Customer != null)
                {
                    Customer = ShopPocket.Customer;
                    // A side shop serves the cat's upsale wants, and a regular shop serves its
                    // main wants.
                    if (IsSideShop)
                    {
                        CurrentDesiredItems = Customer.UpsaleDesiredItems;
                    } else
                    {
                        CurrentDesiredItems = Customer.DesiredItems;
                    }

                    // A cat with nothing to buy is sent away at once without opening a trade.
                    if (CurrentDesiredItems == null)
                    {
                        ShopPocket.Customer = null;
                        customerReserved = false;
                        Time = 0;
                        tradeInProgress = false;
                        return;
                    }

                    if (Customer.Legendary && !ActiveComponent.Model.CurrentData.ObservedLegendaryCats.Contains(Customer.BaseCat.Id))
                    {
                        ActiveComponent.Model.CurrentData.ObservedLegendaryCats.Add(Customer.BaseCat.Id);
                    }

                    // Setting tradeInProgress before FillDealParamters makes the trade count as
                    // running from this tick; Time counts from zero toward WorkTime.
                    tradeInProgress = true;
                    Time = 0;
                    FillDealParamters();
                    OnTradeStarted();
                }
            }
			
        }
        // Runs every tick, but the check itself is limited by WaitBeforeModelRecheckSpam.
        CheckLessErrorModel();
		ShopPocket.PocketUpdated = true;
    }

    /// <summary>
    /// Appends a zero to each income list, except in a regular shop that has never seen a cat type.
    /// </summary>
    protected void AddEmptyStatTick()
    {
        if (!IsSideShop && CatHeaders.Count == 0)
        {
            return;
        }
        tickHandIncome.Add(0);
        tickMLIncome.Add(0);
        realIncome.Add(0);
    }

    void CheckNonSellingItems()
    {

    }

    /// <summary>
    /// Returns the connected model when it still exists in this cluster; otherwise it drops the
    /// link and returns to table prices.
    /// </summary>
    public MLModel ForceUpdateConnectedML()
    {
        if (!string.IsNullOrEmpty(ConnectedMLBaseId))
        {
            foreach (Building m in ActiveComponent.Model.CurrentData.BuildingsDict[ConnectedMLBaseId])
            {
                if (m.ClusterId == ClusterId)
                {
                    if ((m as MLModel).ModelId == ConnectedML)
                    {
                        return m as MLModel;
                    }
                }
            }
        }
        // Falling through means no match was found, so the link is cleared and NormalPricingMode
        // is set back to true.
        ConnectedML = string.Empty;
        ConnectedMLBaseId = string.Empty;
        NormalPricingMode = true;
        return null;
    }

    /// <summary>
    /// For a smart shop in ML mode, compares the connected model with the other trained models in
    /// the cluster and switches to one with a lower recent log score. Events about the switch
    /// depend on the tier of the better model.
    /// </summary>
    private void CheckLessErrorModel()
    {
        if (!IsSmartShop)
        {
            return;
        }

        // In table mode only the link is checked, so a removed model is dropped.
        if (NormalPricingMode)
        {
            if (ConnectedML.Length > 0)
            {
                ForceUpdateConnectedML();
            }
            return;
        }

        // The full comparison runs at most once per 30 ticks after a completed check, counted down
        // in EndTick.
        if (WaitBeforeModelRecheckSpam > 0)
        {
            return;
        }

        if (!NormalPricingMode)
        {
            if (ConnectedML.Length == 0)
            {
                NormalPricingMode = true;
            }
            else
            {
                PrevSaveValid = false;
                if (ConnectedML.Length > 0)
                {
                    MLModel m = ForceUpdateConnectedML();
                    if (m == null)
                    {
                        return;
                    }
                    // The wait is reset only once the connected model was found.
                    WaitBeforeModelRecheckSpam = 30;
                    if (m != null)
                    {
                        // Only a model that has started training, is past epoch 1 and has log
                        // entries is compared.
                        if (m.TrainingStarted() && m.epoch > 1 && m.log != null && m.log.Count > 0)
                        {
                            bool _better = false;
                            string _newModel = string.Empty;
                            double val = 0;
                            // The current model's score is the sum of its last ten log values
                            // (fewer if the log is shorter), scaled by 1 minus the margin from
                            // settings.
                            for (int i = Mathf.Max(0, m.log.Count - 10); i < m.log.Count; i++)
                            {
                                val += m.log[i];
                            }
                            val *= (1.0f - ActiveComponent.StaticData.Settings.SimilarModelHaveLessErrorMarginEvent);

                            MLModel found = null;
                            MLModel foundm = null;
                            // Candidates must be in the same cluster, be placed, match upsale
                            // kind, differ from the current model, be past their MinEpochToSwitch
                            // and not be under a warning.
                            foreach (string models in ActiveComponent.Model.MLIds)
                            {
                                foreach (Building mo in ActiveComponent.Model.CurrentData.BuildingsDict[models])
                                {
                                    if (ClusterId == mo.ClusterId && !mo.Blueprint)
                                    {
                                        found = mo as MLModel;

                                        if (found.IsUpsaleMl == m.IsUpsaleMl && found.ModelId != ConnectedML && found.TrainingStarted()
                                        && found.epoch > found.MinEpochToSwitch && !found.Warning)
                                        {
                                            // A candidate's score is built from its recent log
                                            // values scaled by the same factor; it replaces val
                                            // whenever lower, so the lowest score in the cluster
                                            // wins.
                                            if (found.log != null && found.log.Count > 0 && found.log.LastItem() > 0)
                                            {
                                                double val3 = found.log.LastItem();
                                                for (int i = Mathf.Max(0, found.log.Count - 10); i < found.log.Count; i++)
                                                {
                                                    val3 += found.log[i];
                                                }
                                                val3 *= (1.0f - ActiveComponent.StaticData.Settings.SimilarModelHaveLessErrorMarginEvent);
                                                if (val > val3)
                                                {
                                                    val = val3;
                                                    _better = true;
                                                    foundm = found;
                                                    _newModel = found.ModelId;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The link switches to the best candidate even when periodic ML events
                            // are turned off; only the notification is skipped then.
                            if (_better)
                            {
                                NormalPricingMode = false;
                                ConnectedML = _newModel;
                                ConnectedMLBaseId = foundm.Data.Id;
                                if (!ActiveComponent.Model.CurrentData.RecieveMLPeriodicalevents)
                                {
                                    return;
                                }
                                // A better model of the same or lower tier only produces a notice;
                                // one of higher tier also pauses the old model when it is past its
                                // minimum epoch and marks it with a warning.
                                if (foundm.Tier <= m.Tier)
                                {
                                    Logic.AddEvent(new ModelWithLessErrorExistsEvent(foundm.Data.Id, foundm.Coordinate));
                                } else
                                {
                                    m.Paused = m.epoch > m.MinEpochToSwitch;
                                    m.Warning = true;
                                    if (ActiveComponent.Model.GlobalData.MultiThreading)
                                    {
                                        Logic.TryAddToJsonSaveBuffer(m);
                                    }
                                    Logic.AddEvent(new ModelWithLessErrorHigherTierExistsEvent(foundm.Data.Id, foundm.Coordinate));
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Counts down the model recheck delay and trims the three item statistics to the last
    /// SaveStatTicks ticks.
    /// </summary>
    public override void EndTick()
    {
        WaitBeforeModelRecheckSpam--;
        foreach (KeyValuePair<string, Dictionary<string, List<Pair<int, int>>>> it1 in RequestedItemsStat)
        {
            foreach (KeyValuePair<string, List<Pair<int, int>>> it2 in it1.Value)
            {
                // The increment i--, i++ leaves i at 0, so each pass removes the head until the
                // oldest remaining pair is inside the window. For example, at tick 1000 with
                // SaveStatTicks 300, pairs up to tick 700 are removed and one at 701 stops the
                // loop.
                for (int i = 0; i < it2.Value.Count; i--, i++)
                {
                    if (it2.Value[i].First > ActiveComponent.Model.CurrentData.Tick - SaveStatTicks) break;
                    it2.Value.RemoveAt(i);
                }
            }
        }
        foreach (KeyValuePair<string, Dictionary<string, List<Pair<int, int>>>> it1 in SoldItemsPriceStat)
        {
            foreach (KeyValuePair<string, List<Pair<int, int>>> it2 in it1.Value)
            {
                for (int i = 0; i < it2.Value.Count; i--, i++)
                {
                    if (it2.Value[i].First > ActiveComponent.Model.CurrentData.Tick - SaveStatTicks) break;
                    it2.Value.RemoveAt(i);
                }
            }
        }
        foreach (KeyValuePair<string, Dictionary<string, List<Pair<int, int>>>> it1 in SoldItemsCouStat)
        {
            foreach (KeyValuePair<string, List<Pair<int, int>>> it2 in it1.Value)
            {
                for (int i = 0; i < it2.Value.Count; i--, i++)
                {
                    if (it2.Value[i].First > ActiveComponent.Model.CurrentData.Tick - SaveStatTicks) break;
                    it2.Value.RemoveAt(i);
                }
            }
        }
    }
}
