/*
 * Pulls a cat customer off its single input tile, decides whether that cat will buy this shop's
 * upsale items, then keeps it as the current customer while the base shop logic trades, and
 * afterwards tries to pass it to its single output. StartTick does the work in two phases. When
 * the shop is idle, it peeks the input (a transporter pocket or a free map item) and runs the
 * stock, price, check-budget, chance and optional ML-model gates. If the cat passes, it is removed
 * from the map into GrabbedItem. On a later StartTick that cat becomes CurrentCustomer,
 * base.StartTick runs, and the cat is sent to outputs[0] when it can be. NextGrabBuldingUpdate
 * should run before StartTick so that grabBuilding reflects the input tile and the cached grab and
 * output lookups are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.IO;
using Newtonsoft.Json;
using TMPro;
using System.Linq.Expressions;

/// <summary>
/// Items whose Id is "CAT" are refused through the normal receive path (see CanReceive), so cats
/// reach this shop only by being grabbed in StartTick.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class SideShop : Shop
{
	/// <summary>
	/// Declared without override and always false, unlike the two overrides below.
	/// </summary>
	public bool IsCatTargetAdv {
        get { return false; }
	}

    public override bool IsAdvCatGate {
        get { return false; }
    }

    public override bool IsSideShop {
        get { return true; }
    }

    /// <summary>
    /// Cleared at the start of every StartTick and set only on the tick a customer is actually
    /// sent; SendCat holds that cat.
    /// </summary>
    public bool CanSend;

    public CatData SendCat;

    /// <summary>
    /// Builds the save object by hand with a "$type" tag, rebuilding the string on every call.
    /// Blueprint, Locked, LockedInEditor and ShopRenamed are written only when true, Angle only
    /// when nonzero and MoneyCostForAllItems only when not 1, so a reader must treat missing keys
    /// as those defaults. GrabbedItem, CurrentCustomer, CanSend and SendCat are not written.
    /// </summary>
    public override string ToJson(JsonSerializer serializer) {
		var _this = this;
        var stringWriter = new StringWriter();
        var writer = new JsonTextWriter(stringWriter);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("SideShop, Assembly-CSharp");

        if (_this.Blueprint) {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue(true);
        }

        writer.WritePropertyName("tradeInProgress");
        writer.WriteValue(_this.tradeInProgress);

        writer.WritePropertyName("ProductAvailable");
        writer.WriteValue(_this.ProductAvailable);

        writer.WritePropertyName("SumNormalMoney");
        writer.WriteValue(_this.SumNormalMoney);

        writer.WritePropertyName("SumMLMoney");
        writer.WriteValue(_this.SumMLMoney);

        writer.WritePropertyName("SumMoney");
        writer.WriteValue(_this.SumMoney);

        writer.WritePropertyName("BData");
        serializer.Serialize(writer, _this.BData);

        writer.WritePropertyName("Customer");
        serializer.Serialize(writer, _this.Customer);

        writer.WritePropertyName("Prices");
        serializer.Serialize(writer, _this.Prices);

        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, _this.Coordinate);

        if (_this.Angle != 0) {
            writer.WritePropertyName("Angle");
            writer.WriteValue(_this.Angle);
        }

        if (_this.Locked) {
            writer.WritePropertyName("Locked");
            writer.WriteValue(true);
        }

        if (_this.LockedInEditor) {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue(true);
        }

        // tiles, outputs and inputs are written as JSON arrays one element at a time through the
        // serializer.
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (var tile in _this.tiles) {
            serializer.Serialize(writer, tile);
        }

        writer.WriteEndArray();

        writer.WritePropertyName("Time");
        writer.WriteValue(_this.Time);

        writer.WritePropertyName("ShopPocket");
        serializer.Serialize(writer, _this.ShopPocket);

        writer.WritePropertyName("PredictedMoney");
        writer.WriteValue(_this.PredictedMoney);

        writer.WritePropertyName("altPrice");
        writer.WriteValue(_this.altPrice);

        writer.WritePropertyName("PriceIsGood");
        writer.WriteValue(_this.PriceIsGood);

        writer.WritePropertyName("Sold");
        writer.WriteValue(_this.Sold);

        writer.WritePropertyName("Requests");
        serializer.Serialize(writer, _this.Requests);

        writer.WritePropertyName("ShopPrices");
        serializer.Serialize(writer, _this.ShopPrices);

        writer.WritePropertyName("MLPrices");
        serializer.Serialize(writer, _this.MLPrices);

        writer.WritePropertyName("ShopItems");
        serializer.Serialize(writer, _this.ShopItems);

        writer.WritePropertyName("RequestedItemsStat");
        serializer.Serialize(writer, _this.RequestedItemsStat);

        writer.WritePropertyName("SoldItemsPriceStat");
        serializer.Serialize(writer, _this.SoldItemsPriceStat);

        writer.WritePropertyName("SoldItemsCouStat");
        serializer.Serialize(writer, _this.SoldItemsCouStat);

        writer.WritePropertyName("ExtraPocketSize");
        writer.WriteValue(_this.ExtraPocketSize);

        writer.WritePropertyName("maxTicksStats");
        writer.WriteValue(_this.maxTicksStats);

        writer.WritePropertyName("realIncome");
        serializer.Serialize(writer, _this.realIncome);

        writer.WritePropertyName("tickHandIncome");
        serializer.Serialize(writer, _this.tickHandIncome);

        writer.WritePropertyName("tickMLIncome");
        serializer.Serialize(writer, _this.tickMLIncome);

        writer.WritePropertyName("NormalPricingMode");
        writer.WriteValue(_this.NormalPricingMode);

        writer.WritePropertyName("ConnectedML");
        writer.WriteValue(_this.ConnectedML);

        writer.WritePropertyName("ConnectedMLBaseId");
        writer.WriteValue(_this.ConnectedMLBaseId);

        writer.WritePropertyName("ItemHeaders");
        serializer.Serialize(writer, _this.ItemHeaders);

        writer.WritePropertyName("CatHeaders");
        serializer.Serialize(writer, _this.CatHeaders);

        writer.WritePropertyName("TradeDatas");
        serializer.Serialize(writer, _this.TradeDatas);

        writer.WritePropertyName("outputs");
        writer.WriteStartArray();
        foreach (var output in _this.outputs) {
            serializer.Serialize(writer, output);
        }

        writer.WriteEndArray();

        writer.WritePropertyName("inputs");
        writer.WriteStartArray();
        foreach (var input in _this.inputs) {
            serializer.Serialize(writer, input);
        }

        writer.WriteEndArray();

        // ShopName is written only together with the ShopRenamed flag, so an unrenamed shop stores
        // no name.
        if (_this.ShopRenamed) {
            writer.WritePropertyName("ShopRenamed");
            writer.WriteValue(true);
            writer.WritePropertyName("ShopName");
            writer.WriteValue(_this.ShopName);
        }

        if (_this.MoneyCostForAllItems != 1) {
            writer.WritePropertyName("MoneyCostForAllItems");
            writer.WriteValue(_this.MoneyCostForAllItems);
        }

        writer.WriteEndObject();
        return stringWriter.ToString();
    }
    /// <summary>
    /// Caches the building at outputs[0] in next and nextNull until NextGrabBuldingUpdate clears
    /// nextUpdated; StartTick relies on nextNull before touching next. Requires outputs to have at
    /// least one entry.
    /// </summary>
    private void TryUpdateNext() {
        if (!this.nextUpdated) {
            Vector3Int vector3Int = this.outputs[0];
            this.next = Map.MapLayers[vector3Int.z].Buildings[vector3Int.x, vector3Int.y];
            this.nextNull = (this.next == null);
            this.nextUpdated = true;
        }
    }
    /// <summary>
    /// Copies grabBuilding into nextGrab and treats a building with no PocketRef as no source.
    /// grabIsTransporter is reassigned only when a source exists, so it can keep an older value
    /// while grabNull is true; TryGrabItem tests grabNull first.
    /// </summary>
    public void NextGrabUpdate() {
        this.nextGrab = this.grabBuilding;
        this.grabNull = (this.nextGrab == null || this.nextGrab.PocketRef == null);
        this.nextGrabTransporter = null;
        if (!this.grabNull) {
            this.nextGrabTransporter = (this.nextGrab as Transporter);
            this.grabIsTransporter = (this.nextGrabTransporter != null);
        }
        this.nextGrabUpdated = true;
    }
    /// <summary>
    /// The transporter check uses the cached input building rather than i, which matches because
    /// StartTick passes inputs[0]. A cat on that transporter is returned with distance 0 (|0|+|0|).
    /// This happens before the grabbed-this-tick check, so that check applies only to free map
    /// items. A non-cat on the transporter falls through to the map cell at i.
    /// </summary>
    public Pair<ItemData, int> TryGrabItem(Vector3Int i) {
        ItemData itemData = null;
        if (!Logic.IsOnMap(i))
            return null;
        if (!this.nextGrabUpdated) {
            this.NextGrabUpdate();
        }
        this.TryUpdateNext();
        if (!this.grabNull && this.grabIsTransporter) {
            itemData = this.nextGrab.PocketRef.PeekItem();
            if (itemData != null && itemData.IsCatData()) {
                Vector3Int zero = Vector3Int.zero;
                return new Pair<ItemData, int>(itemData, Mathf.Abs(zero.x) + Mathf.Abs(zero.y));
            }
        }
        if (ActiveComponent.Model.ManipulatorGrabbedFromPointThisTick.Contains(i)) {
            return null;
        }
        itemData = Map.MapLayers[i.z].Items[i.x, i.y];
        if (itemData != null)
            return new Pair<ItemData, int>(itemData, 0);
        return null;
    }

    /// <summary>
    /// Set during an idle StartTick once the cat has passed every gate; the next StartTick promotes
    /// it to CurrentCustomer and then clears it.
    /// </summary>
    public ItemData GrabbedItem;
    public ItemData CurrentCustomer;
    public SideShop() {
    }
    
    /// <summary>
    /// Reads the building at inputs[0] and clears both cache flags, so the next TryGrabItem call
    /// rebuilds the grab source and the output building. Requires inputs to have at least one
    /// entry.
    /// </summary>
    public void NextGrabBuldingUpdate() {
        this.grabBuilding = Map.MapLayers[this.inputs[0].z].Buildings[this.inputs[0].x, this.inputs[0].y];
        this.grabBuildingNotEmpty = (this.grabBuilding != null);
        this.nextGrabUpdated = false;
        this.nextUpdated = false;
    }

    private Building grabBuilding;
    private bool grabBuildingNotEmpty;
    private Transporter nextGrabTransporter;
    private bool grabIsTransporter;
    
    /// <summary>
    /// True only while a customer is held, no trade is running and the customer still has desired
    /// items.
    /// </summary>
    public override bool WantUseTransporterPriority() {
        return CurrentCustomer != null && !tradeInProgress && (CurrentCustomer as CatData).DesiredItems.Count > 0;
    }

    public override void StartTick() {
        CanSend = false;
        // The idle branch needs all four conditions. Stats get an empty tick each time this branch
        // is entered, even if nothing is grabbed.
        if (GrabbedItem == null && CurrentCustomer == null && Time == 0 && !tradeInProgress) {
            AddEmptyStatTick();
            StatsCalcs();
            Pair<ItemData, int> gItem = TryGrabItem(inputs[0]);
            if (gItem != null && gItem.First != null) {
                ItemData gi = gItem.First;
                // Non-cat items and cats without upsale wishes are left on the input untouched.
                if (!gi.IsCatData()) return;
                CatData data = gi as CatData;
                if (data.UpsaleDesiredItems == null) return;
                foreach (string shopItem in ShopItems) {
                    // Each nonempty shop item that cannot be upsold has a 10% chance to be
                    // recorded on the cat as NotPossibleUpsale. The break keeps it to one item per
                    // tick, and this note does not stop the checks below.
                    if (!string.IsNullOrEmpty(shopItem) && !Logic.CanBeUpsale(shopItem) && Logic.Random(0f, 1f) < 0.1f) {
                        data.NotPossibleUpsale = shopItem;
                        break;
                    }
                }
                // Every wished item must be listed in ShopItems and present in ShopPocket in at
                // least the wished count; the first miss ends the tick. An unlisted item also has
                // a 10% chance to be recorded as NotInterestedInSideShop and added once to the
                // observed requests for the cat's base type.
                foreach (var desiredItem in data.UpsaleDesiredItems) {
                    if (!ShopItems.Contains(desiredItem.Key)) {
                        if (Logic.Random(0f, 1f) < 0.1f) {
                            data.NotInterestedInSideShop = desiredItem.Key;
                            if (!ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests.ContainsKey(data.BaseCat.BaseCatType)) {
                                ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests.Add(data.BaseCat.BaseCatType, new List<string>());
                            }
                            if (!ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[data.BaseCat.BaseCatType].Contains(desiredItem.Key)) {
                                ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests[data.BaseCat.BaseCatType].Add(desiredItem.Key);
                            }
                        }
                        return;
                    }
                    if (ShopPocket.Count(desiredItem.Key) < desiredItem.Value) return;
                }

                // Total price of the wish list: for wishes {A:2, B:1} with table prices 5 and 8,
                // cost is 2*5+1*8=18. An UpsaleMoney of 17 then sets SideShopTooMuchCost and the
                // cat stays put.
                int cost = 0;
                foreach (var desiredItem in data.UpsaleDesiredItems) {
                    cost += desiredItem.Value * GetTablePrice(data.BaseCat.BaseCatType, desiredItem.Key);
                }

                if (data.UpsaleMoney < cost) {
                    data.SideShopTooMuchCost = true;
                    return;
                }

                // MaxUpsalesChecks is a per-base-cat budget. At 0 it flags SideShopTooMuchAdv.
                // Otherwise it is spent, and if that spends the last check the cat's wishes are
                // wiped instead of grabbing: a budget of 1 drops to 0 and clears
                // UpsaleDesiredItems, while a budget of 2 drops to 1 and continues. Save caches
                // are invalidated because cat state changed.
                if (data.BaseCat.MaxUpsalesChecks == 0) {
                    data.SideShopTooMuchAdv = true;
                    return;
                }
                data.BaseCat.MaxUpsalesChecks--;
                data.BaseCat.PrevSaveValid = false;
                data.PrevSaveValid = false;

                if (data.BaseCat.MaxUpsalesChecks == 0) {
                    data.UpsaleDesiredItems = null;
                    return;
                }

                // A roll at or below UpsaleCheckChance grabs the cat directly. Above it, only a
                // connected ML model can still let it through; with no model the cat is left.
                if (Logic.Random(0f, 1f) > data.BaseCat.UpsaleCheckChance) {
                    if (!String.IsNullOrEmpty(ConnectedML)) {
                        MLModel conncetedModel =
                                (ActiveComponent.Model.CurrentData.BuildingsDict[ConnectedMLBaseId].Find(b => (b as MLModel).ModelId == ConnectedML) as MLModel);
                        // Before training starts, or when the prediction is too low, nothing is
                        // grabbed. An upsale NN collecting balancing data still receives a failure
                        // sample.
                        if (!conncetedModel.TrainingStarted()) {
                            if(conncetedModel.IsUpsaleNN && (conncetedModel as NNUpsale).CollectDataForBalancing > 0)
                                AddDataToMlsAfterFail(data);
                            return;
                        }
                        // The prediction is boosted by a quarter of the hype: prediction 0.4 with
                        // hype 1 gives 0.4*1.25 = 0.5, which passes. A second roll above
                        // UpsaleCheckChance*hype then costs one loyalty level, records a failure
                        // sample and leaves the cat. Otherwise the cat is grabbed with
                        // DontAddToNormalShopIncome set.
                        if (conncetedModel.GetPrediction(data) * (1f + Logic.GetCurHype() / 4f) >= 0.5) {
                            if (Logic.Random(0f, 1f) > data.BaseCat.UpsaleCheckChance * Logic.GetCurHype()) {
                                data.LoyaltyLevel--;
                                Logic.AddFactoryStat("CATS_LOYALTY", -1f);
                                data.RedrawVisual = true;
                                data.PrevSaveValid = false;

                                AddDataToMlsAfterFail(data);
                                return;
                            }
                            else {
                                data.DontAddToNormalShopIncome = true;
                            }
                        }
                        else {
                            if(conncetedModel.IsUpsaleNN && (conncetedModel as NNUpsale).CollectDataForBalancing > 0)
                                AddDataToMlsAfterFail(data);
                            return;
                        }
                    }
                    else {
                        return;
                    }
                }
                // If the input transporter still shows this cat, it is removed through the
                // transporter; otherwise it is removed as a free map item. The input point is then
                // marked as grabbed for the rest of this tick, so TryGrabItem skips free items
                // there.
                GrabbedItem = gi;
                if (nextGrabTransporter != null && nextGrabTransporter.PocketRef.PeekItem() == GrabbedItem) {
                    nextGrabTransporter.Item = null;
                    nextGrabTransporter.RemovedWithManipulator = true;
                    nextGrabTransporter.RemoveItem(GrabbedItem);
                }

                else {
                    Logic.RemoveFreeItemFromMap(GrabbedItem);
                }

                ActiveComponent.Model.ManipulatorGrabbedFromPointThisTick.Add(inputs[0]);
            }
        }
        else {
            // The grabbed cat becomes the customer and is given to ShopPocket before
            // base.StartTick, so the base trade logic sees it on this tick.
            if (GrabbedItem != null && Time == 0 && !tradeInProgress) {
                CurrentCustomer = GrabbedItem;
                ShopPocket.Customer = GrabbedItem as CatData;
                ShopPocket.PrevSaveValid = false;
            }

            base.StartTick();

            // Cleared after base.StartTick whether or not it was promoted above.
            GrabbedItem = null;
            // если есть заказчик,что-то найдено и не торгуем отправляем.

            if (CurrentCustomer != null && !tradeInProgress) {
                // A customer with no desired items left is released here without a SendItem call.
                if ((CurrentCustomer as CatData).DesiredItems.Count == 0) {
                    CurrentCustomer = null;
                    return;
                }

                // The output's priority stop is cleared each tick and set again only if sending
                // fails into a transporter. Splitter.CanReceive refuses every item while that flag
                // is set.
                if (!nextNull) {
                    next.StopedBecouseOfPriority = false;
                }
                // On success the pocket and shop forget the customer, so the next StartTick can
                // take the idle branch again.
                if (CanSendItem(outputs[0], CurrentCustomer)) {
                    CanSend = true;
                    SendCat = CurrentCustomer as CatData;

                    SendItem(outputs[0], CurrentCustomer);
                    ShopPocket.Customer = null;
                    CurrentCustomer = null;
                    
                }
                else {
                    if(!nextNull && next.IsTransporter)
                        next.StopedBecouseOfPriority = true;
                }
            }
        }
    }

    /// <summary>
    /// Builds a "RECEIPT" sample labelled as a failure. Base cat types are encoded one-hot (1 for
    /// this cat's type, 0 for the rest), and the three feature ids and loyalty are stored as
    /// STRING. TARGET, REAL_TARGET and RESULT are set to 0. Legendary cats produce no sample.
    /// </summary>
    public void AddDataToMlsAfterFail(CatData cat) {
        if (cat.Legendary) return;

        MLData data = new MLData("RECEIPT");

        foreach (var baseCatData in ActiveComponent.StaticData.BaseCatTypes) {
            if (baseCatData.Id == cat.BaseCat.BaseCatType)
                data.RawData.Add(baseCatData.Id, new Pair<string, string>("INT", "1"));
            else
                data.RawData.Add(baseCatData.Id, new Pair<string, string>("INT", "0"));
        }

        data.RawData.Add("HEAD_FEATURE", new Pair<string, string>("STRING", cat.BaseCat.HeadFeature.Id));
        data.RawData.Add("MAIN_FEATURE", new Pair<string, string>("STRING", cat.BaseCat.MainFeature.Id));
        data.RawData.Add("EXTRA_FEATURE", new Pair<string, string>("STRING", cat.BaseCat.ExtraFeature.Id));

        data.RawData.Add("LOYALTY", new Pair<string, string>("STRING", cat.LoyaltyLevel.ToString()));
        data.RawData["TARGET"] = new Pair<string, string>("INT", "0");
        data.RawData["REAL_TARGET"] = new Pair<string, string>("INT", "0");
        data.RawData["RESULT"] = new Pair<string, string>("INT", "0");
        data.UpsaleCheckChance = cat.BaseCat.UpsaleCheckChance;

        // Only INT entries become numeric DataFeatures, so the feature ids and loyalty stay in
        // RawData only.
        foreach (var dataRawDatum in data.RawData) {
            if (dataRawDatum.Value.First == "INT") {
                data.DataFeatures[dataRawDatum.Key] = Single.Parse(dataRawDatum.Value.Second);
            }
        }

        // Each unpaused upsale model in this shop's cluster receives its own clone of the sample.
        foreach (string mlId in ActiveComponent.Model.UpsaleMlIds) {
            foreach (var building in ActiveComponent.Model.CurrentData.BuildingsDict[mlId]) {
                if (building.ClusterId == ClusterId) {
                    var nn = building as MLModel;
                    if (!nn.Paused)
                        nn.AddData(data.GetClone());
                }
            }
        }

    }

    /// <summary>
    /// Refuses items with Id "CAT" and sets WillReceive to Vector3Int.down; all other items follow
    /// the base rule.
    /// </summary>
    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1) {
        if (itemData.Id == "CAT") {
            WillReceive = Vector3Int.down;
            return false;
        }

        return base.CanReceive(itemData, from, to, count);
    }

    /// <summary>
    /// EndTick and Tick are empty, so all per-tick work happens in StartTick.
    /// </summary>
    public override void EndTick() {
    }

    public override void Tick() {

    }

}
