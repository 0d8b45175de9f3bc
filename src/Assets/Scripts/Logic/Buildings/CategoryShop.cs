/*
 * Runs a shop whose stock list is the fixed set of items in one category rather than items the
 * player picks slot by slot. The category's semicolon-separated item list fills ShopItems, gives
 * each item a pocket limit, and removes those items from the two extra item lists. Init must run
 * first: it totals the upgrade pocket bonus and then sets up an empty shop, so the limits include
 * upgrades. Changing the category, whether directly or through PasteConfig, rebuilds the item list
 * and its limits.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// CategoryShop can buy items from one category
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
class CategoryShop : Shop
{
    /// <summary>
    /// Category Id looked up in the static item categories; the default is "FOOD".
    /// </summary>
    public string ItemCategory = "FOOD";

    public override bool IsSmartShop => true;

    public override bool IsCategoryShop => true;

    public override string ToJson(JsonSerializer serializer)
    {
        var obj = this;
        StringWriter stringWriter = new StringWriter();
        JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type"); jsonWriter.WriteValue("CategoryShop, Assembly-CSharp");
        if (obj.Blueprint) { jsonWriter.WritePropertyName("Blueprint"); jsonWriter.WriteValue(true); }
        // The category is omitted when it equals the field's default "FOOD".
        if (obj.ItemCategory != "FOOD") { jsonWriter.WritePropertyName("ItemCategory"); jsonWriter.WriteValue(obj.ItemCategory); }
        jsonWriter.WritePropertyName("tradeInProgress"); jsonWriter.WriteValue(obj.tradeInProgress);
        jsonWriter.WritePropertyName("ProductAvailable"); jsonWriter.WriteValue(obj.ProductAvailable);
        jsonWriter.WritePropertyName("SumNormalMoney"); jsonWriter.WriteValue(obj.SumNormalMoney);
        jsonWriter.WritePropertyName("SumMLMoney"); jsonWriter.WriteValue(obj.SumMLMoney);
        jsonWriter.WritePropertyName("SumMoney"); jsonWriter.WriteValue(obj.SumMoney);
        jsonWriter.WritePropertyName("BData"); serializer.Serialize(jsonWriter, obj.BData);
        jsonWriter.WritePropertyName("Customer"); serializer.Serialize(jsonWriter, obj.Customer);
        jsonWriter.WritePropertyName("Prices"); serializer.Serialize(jsonWriter, obj.Prices);
        jsonWriter.WritePropertyName("Coordinate"); serializer.Serialize(jsonWriter, obj.Coordinate);
        if (obj.Locked) { jsonWriter.WritePropertyName("Locked"); jsonWriter.WriteValue(true); }
        if (obj.LockedInEditor) { jsonWriter.WritePropertyName("LockedInEditor"); jsonWriter.WriteValue(true); }
        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach (var t in obj.tiles)
        {
            serializer.Serialize(jsonWriter, t);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WritePropertyName("Time"); jsonWriter.WriteValue(obj.Time);
        jsonWriter.WritePropertyName("ShopPocket"); serializer.Serialize(jsonWriter, obj.ShopPocket);
        jsonWriter.WritePropertyName("PredictedMoney"); jsonWriter.WriteValue(obj.PredictedMoney);
        jsonWriter.WritePropertyName("altPrice"); jsonWriter.WriteValue(obj.altPrice);
        jsonWriter.WritePropertyName("PriceIsGood"); jsonWriter.WriteValue(obj.PriceIsGood);
        jsonWriter.WritePropertyName("Sold"); jsonWriter.WriteValue(obj.Sold);
        jsonWriter.WritePropertyName("Requests"); serializer.Serialize(jsonWriter, obj.Requests);
        jsonWriter.WritePropertyName("ShopPrices"); serializer.Serialize(jsonWriter, obj.ShopPrices);
        jsonWriter.WritePropertyName("MLPrices"); serializer.Serialize(jsonWriter, obj.MLPrices);
        jsonWriter.WritePropertyName("ShopItems"); serializer.Serialize(jsonWriter, obj.ShopItems);
        jsonWriter.WritePropertyName("MoreShopItems"); serializer.Serialize(jsonWriter, obj.MoreShopItems);
        jsonWriter.WritePropertyName("MoreShopMassItems"); serializer.Serialize(jsonWriter, obj.MoreShopMassItems);
        jsonWriter.WritePropertyName("RequestedItemsStat"); serializer.Serialize(jsonWriter, obj.RequestedItemsStat);
        jsonWriter.WritePropertyName("SoldItemsPriceStat"); serializer.Serialize(jsonWriter, obj.SoldItemsPriceStat);
        jsonWriter.WritePropertyName("SoldItemsCouStat"); serializer.Serialize(jsonWriter, obj.SoldItemsCouStat);
        jsonWriter.WritePropertyName("maxTicksStats"); jsonWriter.WriteValue(obj.maxTicksStats);
        jsonWriter.WritePropertyName("realIncome"); serializer.Serialize(jsonWriter, obj.realIncome);
        jsonWriter.WritePropertyName("tickHandIncome"); serializer.Serialize(jsonWriter, obj.tickHandIncome);
        jsonWriter.WritePropertyName("tickMLIncome"); serializer.Serialize(jsonWriter, obj.tickMLIncome);
        jsonWriter.WritePropertyName("NormalPricingMode"); jsonWriter.WriteValue(obj.NormalPricingMode);
        jsonWriter.WritePropertyName("ConnectedML"); jsonWriter.WriteValue(obj.ConnectedML);
        jsonWriter.WritePropertyName("ConnectedMLBaseId"); jsonWriter.WriteValue(obj.ConnectedMLBaseId);
        jsonWriter.WritePropertyName("ItemHeaders"); serializer.Serialize(jsonWriter, obj.ItemHeaders);
        jsonWriter.WritePropertyName("CatHeaders"); serializer.Serialize(jsonWriter, obj.CatHeaders);
        jsonWriter.WritePropertyName("TradeDatas"); serializer.Serialize(jsonWriter, obj.TradeDatas);
        jsonWriter.WritePropertyName("ExtraPocketSize"); jsonWriter.WriteValue(obj.ExtraPocketSize);
        // ShopName is written only together with ShopRenamed, so an unrenamed shop saves neither.
        if (obj.ShopRenamed) { jsonWriter.WritePropertyName("ShopRenamed"); jsonWriter.WriteValue(obj.ShopRenamed);
        jsonWriter.WritePropertyName("ShopName"); jsonWriter.WriteValue(obj.ShopName); }
        jsonWriter.WriteEndObject();
        return stringWriter.ToString();
    }

    /// <summary>
    /// Looks up the category by Id and splits its Items string on ';'. For example, "A;B;C" gives 3
    /// items. The limits for the old item list are removed first, so every new item gets a fresh
    /// limit of Data.PocketSize + ExtraPocketSize, which is 15 for a size of 10 and an upgrade
    /// bonus of 5.
    /// </summary>
    private void UpdateCategoryItemsCount()
    {
        var items = ActiveComponent.StaticData.ItemCategories.Find(i => i.Id == ItemCategory).Items.Split(';');
        int totalItems = items.Length;
        foreach (var item in ShopItems)
        {
            ShopPocket.RemoveSpecifiedLimit(item);
        }
        ShopItems.Clear();
        for (int i = 0; i < totalItems; i++)
        {
            ShopItems.Add(items[i]);
            if (!ShopPocket.SpecifiedLimits.ContainsKey(items[i]))
            {
                PrevSaveValid = false;
                ShopPocket.SetSpecifiedLimit(items[i], Data.PocketSize + ExtraPocketSize);
            }
        }

        // Category items are removed from the extra item lists so that no item appears both there
        // and in ShopItems.
        if (MoreShopItems != null)
        {
            foreach (var item in ShopItems)
            {
                if (MoreShopItems.Contains(item))
                {
                    MoreShopItems.Remove(item);
                }
            }
        }

        if (MoreShopMassItems != null)
        {
            foreach (var item in ShopItems)
            {
                if (MoreShopMassItems.Contains(item))
                {
                    MoreShopMassItems.Remove(item);
                }
            }
        }

        PrevSaveValid = false;
    }

    /// <summary>
    /// Refuses every manual slot change, because the stock list comes only from the category.
    /// </summary>
    public override bool SetItemForSale(string itemType, int slot, bool forcedByPlayer=false)
    {
        return false;
    }

    public override void PasteConfig(Building b)
    {
        var shop = b as CategoryShop;

        // Category first, so changing it will reset prices (minimal values):
        if (ItemCategory != shop.ItemCategory)
        {
            ChangeCategory(shop.ItemCategory);
        }

        // Runs after the category change, so the base copy applies its settings on top of the
        // rebuilt item list.
        base.PasteConfig(b);
        PrevSaveValid = false;
    }

    public void ChangeCategory(string category)
    {
        // Choosing the current category again changes nothing, so the existing limits are kept.
        if (ItemCategory == category) return;

        ItemCategory = category;
        UpdateCategoryItemsCount();
    }

    public override void Init(BuildingData data)
    {
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            BData = data.Clone();
        }

        // Recalculated on each Init by adding the positive ExtraSize of every researched upgrade
        // that belongs to this building type. For example, upgrades with sizes 2 and 3 give 5.
        // This runs before UpdateCategoryItemsCount so that the new limits include the bonus.
        ExtraPocketSize = 0;
        foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (upgrade.IsResearched() && upgrade.ParentId == Data.Id)
            {
                if (upgrade.ExtraSize > 0)
                {
                    ExtraPocketSize += upgrade.ExtraSize;
                }
            }
        }

        // A null ShopPrices marks a shop with no saved pricing, and only then are the collections
        // created and the category items loaded.
        if (ShopPrices == null)
        {
            Requests = new Dictionary<string, int>();
            ShopPrices = new Dictionary<string, int>();
            ShopItems = new List<string>();
            MoreShopItems = new List<string>();
            MoreShopMassItems = new List<string>();

            UpdateCategoryItemsCount();
        }

        if (MLPrices == null)
        {
            // ML prices start as a copy of the shop prices when none are saved.
            MLPrices = ShopPrices.Clone();
        }

        // Each income history list is padded with maxTicksStats zeros when it is empty.
        if (tickHandIncome.Count == 0)
        {
            for (int i = 0; i < maxTicksStats; i++)
            {
                tickHandIncome.Add(0f);
            }
        }

        if (tickMLIncome.Count == 0)
        {
            for (int i = 0; i < maxTicksStats; i++)
            {
                tickMLIncome.Add(0f);
            }
        }

        if (realIncome.Count == 0)
        {
            for (int i = 0; i < maxTicksStats; i++)
            {
                realIncome.Add(0f);
            }
        }

        // Props
        if (MoreShopItems == null)
        {
            MoreShopItems = new List<string>();
        }
        if (MoreShopMassItems == null)
        {
            MoreShopMassItems = new List<string>();
        }
        if (TradeDatas == null)
        {
            TradeDatas = new List<MLData>();
        }
    }
}
