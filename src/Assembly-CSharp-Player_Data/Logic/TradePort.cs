/*
 * Runs a trade port building. Goods delivered by neighbours collect in InPocket, and each time the
 * trade timer runs out, every unpaused receipt of the active tier turns item or money inputs into
 * imported items, cats, crafted buildings, coins or research points. Imported items and cats wait
 * in OutTradePocket, and StartTick pushes at most one of them per receipt on each tick.
 * ReInitStatsFromTier derives the pocket limits and the timer from the active tier's receipts.
 * RecalcOutItems builds the per-receipt lists that StartTick and CanReceive read, so both must run
 * again when the tier or a receipt's rate or pause state changes. Receipt position i in the active
 * tier is paired with outputs[i] and EnabledOutputs[i].
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using UnityEngine;
using System.IO;

/// <summary>
/// Serialization goes through GlobalSettings.JsonManualConverter instead of Newtonsoft's default
/// reflection.
/// </summary>
[JsonConverter(typeof( GlobalSettings.JsonManualConverter ))]
public class TradePort : Building
{
    /// <summary>
    /// When true, incoming items are stored through AddItemWithDownGrade, and the CanReceive checks
    /// look for the highest quality at or below the offered one that has a specified limit. ToJson
    /// writes this field only when it is false.
    /// </summary>
    public bool ItemDowngrade = true;
    /// <summary>
    /// CanSend, SendCat and SendItemKey record per output what StartTick pushed on the last tick.
    /// StartTick sizes them to outputs.Length on its first run and resets CanSend and SendCat for
    /// each receipt on every tick.
    /// </summary>
    public List <bool> CanSend = new List < bool >();
    public List <CatData> SendCat = new List < CatData >();
    public List <string> SendItemKey = new List < string >();

    /// <summary>
    /// Holds the deliveries that receipts consume; PocketRef returns this pocket.
    /// </summary>
    public MultiTypePocket InPocket = new MultiTypePocket (  );
    /// <summary>
    /// Holds imported items and cats until StartTick pushes them through the outputs.
    /// </summary>
    public TradePortPocket OutTradePocket = new TradePortPocket (  );
    /// <summary>
    /// Maps each item input id of the active tier to its receipt's paused flag. RecalcOutItems
    /// rebuilds it, and the ItemData overload of CanReceive refuses ids mapped to true.
    /// </summary>
    private Dictionary <string , bool> ItemInputPaused = new Dictionary < string , bool >();
    /// <summary>
    /// Both lists run parallel to the active tier's receipts. CheckOutItemsBool[i] says whether
    /// receipt i has output to push, and OutItems[i] holds that output's id and quality, or null.
    /// </summary>
    private List <bool> CheckOutItemsBool = new List < bool >();
    private List <Pair <string , int>> OutItems = new List < Pair < string , int > >();

    /// <summary>
    /// Counts down once per tick while any receipt is unpaused. A trade cycle runs when it reaches
    /// 0 or less, and the count is then reset to the tier timer plus BonusWorkTime.
    /// </summary>
    public int TicksBeforeNextTrade;
    /// <summary>
    /// ReInitStatsFromTier sets these flags for receipts whose output passes through
    /// OutTradePocket.
    /// </summary>
    public bool[] EnabledOutputs;
    public TransactionsInPort Transactions;
    /// <summary>
    /// While this is true, StartTick does nothing. ToJson writes it only when it is true.
    /// </summary>
    public bool TradePortWasNeverOpened;

    public override bool IsTradePort => true;

    public override string GetTooltipName ()
    {
        // Builds the "x_y" key for the trading place, so a port at (4,7) looks up "4_7". Init uses
        // the same key format.
        string c = Coordinate.x + "_" + Coordinate.y;
        string f = Localization.TextResources.GetString ( Data.Id + "_NAME" ) + ": " +
                   Localization.TextResources.GetString ( ActiveComponent.Model.CurrentData.TradingPlaces[c].Id + "_NAME_SHORT" );

        if ( Blueprint )
            return Logic.ColorTransform ( "BLUEPRINT_COLOR" , Localization.TextResources.GetString ( "BLUEPRINT" ) + " - " ) + f;

        return f;
    }

    public override void Init ( BuildingData data )
    {
        // Transactions are rebuilt only on the first init or when the controller forces a refresh.
        // Otherwise the existing receipts and tier are kept, and only BonusWorkTime is recomputed.
        if ( BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings )
        {
            BData = Logic.Clone(data);
            int activeTier = 0;
            TransactionsInPort oldTransactions = null;
            if ( Transactions != null )
            {
                activeTier = Transactions.ActiveTier;
                oldTransactions = Transactions;
            }
            // The new transactions are a clone of the trading place at this coordinate, so changes
            // to per-cycle rates never touch the model's shared data. Transactions still holds the
            // old object at this point, so SetTransactions already carries CurPerCycle over by
            // position.
            SetTransactions(Logic.Clone(ActiveComponent.Model.CurrentData.TradingPlaces[Coordinate.x + "_" + Coordinate.y]), activeTier);
            Transactions.ActiveTier = activeTier;
            if ( oldTransactions != null )
            {
                int tier = 0;
                // Copies CurPerCycle and Paused from the old receipts by position. The counter
                // tier counts dictionary entries in enumeration order and serves as the key into
                // the new ReceiptsByTier, and i is the index within each list. Old receipts with
                // no matching new position are dropped.
                foreach ( var list in oldTransactions.ReceiptsByTier )
                {
                    int i = 0;
                    foreach ( var receipt in list.Value )
                    {
                        if ( Transactions.ReceiptsByTier.ContainsKey(tier) && i < Transactions.ReceiptsByTier[tier].Count )
                        {
                            Transactions.ReceiptsByTier[tier][i].CurPerCycle = receipt.CurPerCycle;
                            Transactions.ReceiptsByTier[tier][i].Paused = receipt.Paused;
                        }
                        i++;
                    }

                    tier++;
                }
            }
        }
        // Sums ExtraCraftTime over researched upgrades whose parent is this building. For example,
        // two such upgrades with 5 and 10 add 15 ticks to every cycle.
        BonusWorkTime = 0;
        foreach ( var buildingUpgrade in ActiveComponent.Model.CurrentData.Upgrades )
            if ( buildingUpgrade.IsResearched() && buildingUpgrade.ParentId == Data.Id )
                BonusWorkTime += buildingUpgrade.ExtraCraftTime;
    }

    public override BasePocket PocketRef
    {
        get
        {
            return InPocket;
        }
    }

    public override void PasteConfig(Building b)
    {
        TradePort port = b as TradePort;
        // Expects b to be a TradePort. A port of a different trading organization id leaves this
        // port unchanged.
        if ( port.Transactions.Id != Transactions.Id )
            return;
        // Transactions is replaced by the clone before SetTransactions runs, so its carry-over
        // step copies each receipt's CurPerCycle from itself. The pasted rates, pause flags and
        // active tier therefore survive unchanged.
        Transactions = Logic.Clone(port.Transactions);
        SetTransactions(Transactions, Transactions.ActiveTier);
    }

    public void SetTransactions(TransactionsInPort tr, int activeTier = 0)
    {
        // On the first assignment every receipt starts at its DefaultPerCycle.
        if ( Transactions == null )
        {
            foreach ( var pair in tr.ReceiptsByTier )
                foreach ( var receipt in pair.Value )
                    receipt.CurPerCycle = receipt.DefaultPerCycle;
        }
        else
        {
            // Otherwise rates carry over from the current receipts by position, and positions the
            // old transactions lack fall back to the default. For example, if old tier 0 had two
            // receipts at 3 and 5 and new tier 0 has three, they get 3, 5 and the third receipt's
            // default.
            int tier = 0;
            foreach ( var pair in tr.ReceiptsByTier )
            {
                int i = 0;
                foreach ( var receipt in pair.Value )
                {
                    if ( Transactions.ReceiptsByTier.ContainsKey(tier) && i < Transactions.ReceiptsByTier[tier].Count )
                        receipt.CurPerCycle = Transactions.ReceiptsByTier[tier][i].CurPerCycle;
                    else
                        receipt.CurPerCycle = receipt.DefaultPerCycle;
                    i++;
                }

                tier++;
            }
        }
        Transactions = tr;
        Transactions.ActiveTier = activeTier;
        // Limits, the timer and the per-receipt lists must follow the new receipts, so they are
        // rebuilt last.
        ReInitStatsFromTier(activeTier);
    }

    public void SetTier(int tier)
    {
        Transactions.ActiveTier = tier;
        // Invalidates the save cache and calls MoveAllToPocket on both pockets before the old
        // tier's limits are replaced.
        Transactions.PrevSaveValid = false;
        PocketRef.MoveAllToPocket();
        OutTradePocket.MoveAllToPocket();
        ReInitStatsFromTier(tier);
    }

    /// <summary>
    /// Repeats the calculation from Init. StartTick calls it at each cycle reset, so upgrades
    /// researched mid-game affect the next cycle.
    /// </summary>
    private void UpdateBonusWorkTime()
    {
        BonusWorkTime = 0;
        foreach ( var buildingUpgrade in ActiveComponent.Model.CurrentData.Upgrades )
            if ( buildingUpgrade.IsResearched() && buildingUpgrade.ParentId == Data.Id )
                BonusWorkTime += buildingUpgrade.ExtraCraftTime;
    }

    public override bool HasPocket () {
        return true;
    }

    public override void Clear ()
    {
        PocketRef.Clear();
        OutTradePocket.Clear();
    }

    public override void AddItem ( ItemData item, Vector3Int to )
    {
        // The cached JSON includes pocket contents, so any change to the pockets invalidates it.
        PrevSaveValid = false;
        // With downgrade on, InPocket.AddItemWithDownGrade decides how the item is stored;
        // otherwise the item is added as it is.
        if ( ItemDowngrade )
        {
            InPocket.AddItemWithDownGrade(item);
        }
        else
        {
            InPocket.Add(item, true);
        }

        // Wraps the single item in a list for OnItemReceived.
        items = new List<ItemData>();
        items.Add(item);
        OnItemReceived(items);
    }

    public void ReInitStatsFromTier(int tier)
    {
        
        // Wipes the settings, limits and cat limits of both pockets first, so receipts from a
        // previous tier leave no stale entries.
        InPocket.DropPocketSettings();
        OutTradePocket.DropPocketSettings();
        UpdateBonusWorkTime();
        // The timer starts full: a tier timer of 120 plus a bonus of 15 gives 135 ticks.
        TicksBeforeNextTrade = Transactions.TradeTimersByTier[tier] + BonusWorkTime;
        InPocket.SpecifiedLimits.Clear();
        OutTradePocket.SpecifiedLimits.Clear();
        OutTradePocket.CatsLimit.Clear();
        OutTradePocket.Cats.Clear();
        // There is one slot per output, indexed by receipt position, so the tier must not list
        // more receipts than the building has outputs.
        EnabledOutputs = new bool[outputs.Length];
        int o = 0;
        foreach ( var receipt in Transactions.ReceiptsByTier[tier] )
        {
            // An item input caps the input pocket at one cycle's worth. For example, CurPerCycle 3
            // with 5 items per trade allows 15.
            if ( Logic.IsItem(receipt.Input.First) )
                InPocket.SetSpecifiedLimit(receipt.Input.First, receipt.InputQuality.Second, receipt.CurPerCycle * receipt.Input.Second);
            // An item output caps the output pocket the same way, and a cat output uses the
            // separate cats limit. Building, COIN and CAT_KNOWLEDGE outputs are not stored in the
            // pocket, so their output slot stays disabled.
            if ( Logic.IsItem(receipt.Output.First) )
            {
                OutTradePocket.SetSpecifiedLimit(receipt.Output.First, receipt.CurPerCycle * receipt.Output.Second, receipt.OutputQuality.Second);
                EnabledOutputs[o] = true;
            }
            else if ( !Logic.IsBuilding(receipt.Output.First) && receipt.Output.First != "COIN" && receipt.Output.First != "CAT_KNOWLEDGE" )
            {
                OutTradePocket.SetCatsLimit(receipt.Output.First, receipt.CurPerCycle * receipt.Output.Second);
                EnabledOutputs[o] = true;
            }

            o++;
        }
        RecalcOutItems();
        PrevSaveValid = false;
    }

    public void RecalcOutItems()
    {
        CheckOutItemsBool.Clear();
        OutItems.Clear();
        ItemInputPaused.Clear();

        // Each receipt adds one entry to both lists, which keeps index i aligned with receipt i
        // and outputs[i]. ItemInputPaused is filled with Add, so an item id may be the input of
        // only one receipt in the tier; a repeat makes Add throw.
        foreach ( var buildingBuyOrFreeReceipt in Transactions.ReceiptsByTier[Transactions.ActiveTier] )
        {
            // A paused receipt refuses its input and pushes nothing.
            if ( buildingBuyOrFreeReceipt.Paused )
            {
                if(Logic.IsItem(buildingBuyOrFreeReceipt.Input.First))
                    ItemInputPaused.Add(buildingBuyOrFreeReceipt.Input.First, true);
                CheckOutItemsBool.Add(false);
                OutItems.Add(null);
            }
            else
            {
                if(Logic.IsItem(buildingBuyOrFreeReceipt.Input.First))
                    ItemInputPaused.Add(buildingBuyOrFreeReceipt.Input.First, false);
                // Only item and cat outputs pass through OutTradePocket and need pushing;
                // StartTick applies buildings, COIN and CAT_KNOWLEDGE directly.
                if ( Logic.IsItem(buildingBuyOrFreeReceipt.Output.First) ||
                     !Logic.IsBuilding(buildingBuyOrFreeReceipt.Output.First) &&
                     buildingBuyOrFreeReceipt.Output.First != "COIN" && buildingBuyOrFreeReceipt.Output.First != "CAT_KNOWLEDGE" )
                {
                    CheckOutItemsBool.Add(true);
                    OutItems.Add(new Pair<string, int>(buildingBuyOrFreeReceipt.Output.First, buildingBuyOrFreeReceipt.OutputQuality.Second));
                }
                else
                {
                    CheckOutItemsBool.Add(false);
                    OutItems.Add(null);
                }
            }
        }
    }

    public override string ToJson ( JsonSerializer serializer )
    {
        // Returns the cached string as long as no state change has cleared PrevSaveValid.
        if ( PrevSaveValid )
            return prevSave;

        TradePort tradePort = this;
        StringWriter stringWriter = new StringWriter ();
        using ( JsonTextWriter jsonTextWriter1 = new JsonTextWriter ( stringWriter ) )
        {
            jsonTextWriter1.WriteStartObject ();
            jsonTextWriter1.WritePropertyName ( "$type" );
            // The type name is a fixed string and does not depend on the runtime type.
            jsonTextWriter1.WriteValue ( "TradePort, Assembly-CSharp" );
            // Blueprint, ItemDowngrade, Locked, LockedInEditor, Angle, TradePortWasNeverOpened and
            // BonusWorkTime are written only when they differ from false, true or 0. A reader must
            // therefore assume those defaults when a property is absent.
            if ( tradePort.Blueprint )
            {
                jsonTextWriter1.WritePropertyName ( "Blueprint" );
                jsonTextWriter1.WriteValue ( true );
            }

            jsonTextWriter1.WritePropertyName ( "BData" );
            serializer.Serialize ( (JsonWriter) jsonTextWriter1 , tradePort.BData );
            jsonTextWriter1.WritePropertyName ( "Coordinate" );
            serializer.Serialize ( (JsonWriter) jsonTextWriter1 , tradePort.Coordinate );
            jsonTextWriter1.WritePropertyName ( "Transactions" );
            serializer.Serialize ( (JsonWriter) jsonTextWriter1 , tradePort.Transactions );
            jsonTextWriter1.WritePropertyName ( "InPocket" );
            serializer.Serialize ( (JsonWriter) jsonTextWriter1 , tradePort.InPocket );
            jsonTextWriter1.WritePropertyName ( "OutTradePocket" );
            serializer.Serialize ( (JsonWriter) jsonTextWriter1 , tradePort.OutTradePocket );
            if ( !tradePort.ItemDowngrade )
            {
                jsonTextWriter1.WritePropertyName ( "ItemDowngrade" );
                jsonTextWriter1.WriteValue ( false );
            }
            if ( tradePort.Locked )
            {
                jsonTextWriter1.WritePropertyName ( "Locked" );
                jsonTextWriter1.WriteValue ( true );
            }
            if ( tradePort.LockedInEditor )
            {
                jsonTextWriter1.WritePropertyName ( "LockedInEditor" );
                jsonTextWriter1.WriteValue ( true );
            }
            if ( tradePort.Angle > 0 )
            {
                jsonTextWriter1.WritePropertyName ( "Angle" );
                jsonTextWriter1.WriteValue ( tradePort.Angle );
            }
            if ( tradePort.TradePortWasNeverOpened )
            {
                jsonTextWriter1.WritePropertyName ( "TradePortWasNeverOpened" );
                jsonTextWriter1.WriteValue ( true );
            }
            jsonTextWriter1.WritePropertyName ( "outputs" );
            jsonTextWriter1.WriteStartArray ();
            foreach ( Vector3Int output in tradePort.outputs )
                serializer.Serialize ( (JsonWriter) jsonTextWriter1 , output );
            jsonTextWriter1.WriteEndArray ();
            jsonTextWriter1.WritePropertyName ( "TicksBeforeNextTrade" );
            // Saving the countdown lets a loaded game resume partway through a cycle.
            jsonTextWriter1.WriteValue ( tradePort.TicksBeforeNextTrade );
            if ( tradePort.BonusWorkTime != 0 )
            {
                jsonTextWriter1.WritePropertyName ( "BonusWorkTime" );
                jsonTextWriter1.WriteValue ( tradePort.BonusWorkTime );
            }
            jsonTextWriter1.WritePropertyName ( "tiles" );
            jsonTextWriter1.WriteStartArray ();
            foreach ( Vector3Int tile in tradePort.tiles )
                serializer.Serialize ( (JsonWriter) jsonTextWriter1 , tile );
            jsonTextWriter1.WriteEndArray ();
            // EnabledOutputs must already exist here; ReInitStatsFromTier creates it.
            jsonTextWriter1.WritePropertyName ( "EnabledOutputs" );
            jsonTextWriter1.WriteStartArray ();
            foreach ( bool enabledOutput in tradePort.EnabledOutputs )
                serializer.Serialize ( (JsonWriter) jsonTextWriter1 , enabledOutput );
            jsonTextWriter1.WriteEndArray ();
            jsonTextWriter1.WriteEndObject ();
        }

        prevSave = stringWriter.ToString ();
        PrevSaveValid = true;
        return prevSave;
    }

    public override bool SendItem ( Vector3Int o, ItemData item )
    {
        PrevSaveValid = false;
        bool result = false;

        // With a single output, the neighbouring building is looked up once and cached in next and
        // nextNull. With several outputs, o differs between calls, so the lookup is repeated each
        // time.
        if ( outputs.Length == 1 )
        {
            if ( !nextUpdated )
            {
                next = Map.MapLayers[o.z].Buildings[o.x , o.y];
                nextNull = next == null;
                nextUpdated = true;
            }
        }
        else
        {
            next = Map.MapLayers[o.z].Buildings[o.x , o.y];
            nextNull = next == null;
        }
        // A neighbouring building that accepts the item receives it, and the item leaves the
        // output pocket.
        if ( !nextNull && next.CanReceive ( item , Coordinate , o ) )
        {
            OutTradePocket.Remove ( item, true );
            OnItemGone(item);
            next.AddItem ( item , o );
            result = true;
        }

        // If there is no building and no loose item on tile o, the item is dropped onto the map.
        // It leaves the output pocket, the item cells under this port's tiles and coordinate are
        // cleared, the item is registered in the model's Items list for its id, and it is placed
        // at o with its Coord updated.
        if ( !result && nextNull && Map.MapLayers[o.z].Items[o.x , o.y] == null )
        {
            OutTradePocket.Remove ( item, true );
            foreach ( var vector3Int in tiles )
                Map.MapLayers[vector3Int.z].Items[vector3Int.x , vector3Int.y] = null;
            Map.MapLayers[o.z].Items[Coordinate.x , Coordinate.y] = null;
            OnItemGone(item);

            if ( !ActiveComponent.Model.CurrentData.Items.ContainsKey ( item.Id ) )
                ActiveComponent.Model.CurrentData.Items.Add ( item.Id , new List < ItemData >() );
            ActiveComponent.Model.CurrentData.Items[ item.Id ].Add ( item );

            Map.MapLayers[o.z].Items[o.x , o.y] = item;
            item.Coord = o;
            result = true;
        }

        // False means neither path applied, so the item stays in OutTradePocket.
        return result;
    }

    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        // Cats are never accepted as input, and an item whose receipt is paused is refused before
        // the pocket is asked.
        if ( itemData.IsCatData() )
            return false;
        if(ItemInputPaused.ContainsKey(itemData.Id) && ItemInputPaused[itemData.Id])
            return false;
        return CanReceive(itemData.Id, from, to, itemData.Quality, count);
    }

    /// <summary>
    /// Runs the same check as the coordinate overload of CanReceive, but does not record the sender
    /// in receivedFrom.
    /// </summary>
    public bool CanReceiveManually(string itemId, int quality = 0, int count = 1)
    {
        this.itemId = itemId;
        // An empty id is accepted, and WillReceive is set to Vector3Int.down.
        if(string.Empty == itemId)
        {
            WillReceive = Vector3Int.down;
            return true;
        }

        // Refuses while the player is dragging from this port's own input pocket.
        if ( ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == PocketRef )
            return false;

        itemQuality = quality;
        // Searches from the offered quality down to 0 for the first quality that has a specified
        // limit. For example, quality 2 offered with a limit only for quality 1 gives itemQuality
        // 1. If no limit exists, the offered quality is kept.
        if(ItemDowngrade)
            for ( int j = itemQuality; j >= 0; --j )
            {
                if ( InPocket.SpecifiedLimits.ContainsKey(itemId + "_" + j) )
                {
                    itemQuality = j;
                    break;
                }
            }
        
        string itemKey = itemId + "_" + itemQuality;
        // receivedOnThisTick tallies the accepted amounts per id and quality. Outside EndTick the
        // pocket is asked about the running total plus count, so several senders within one tick
        // are checked together. At EndTick only count itself is checked.
        if(!receivedOnThisTick.ContainsKey(itemKey))
            receivedOnThisTick.TryAdd(itemKey, 0);
        bool key = false;
        if ( ActiveComponent.Model.CurTickState != TickState.EndTick )
        {
            key = PocketRef.CanReceive ( itemId , itemQuality , receivedOnThisTick[ itemKey ] + count , false , false , false );
        }
        else
        {
            key = PocketRef.CanReceive ( itemId , itemQuality , count , false , false , false );
        }

        if(key)
            receivedOnThisTick[itemKey]+=count;
        return key;
    }

    /// <summary>
    /// Resolves the quality with the same downgrade search, then asks the pocket how many of that
    /// id and quality it can still take.
    /// </summary>
    public int GetReceivableCount(string itemId, int quality = 0, int count = 1)
    {
        itemQuality = quality;
        if(ItemDowngrade)
            for ( int j = itemQuality; j >= 0; --j )
            {
                if ( InPocket.SpecifiedLimits.ContainsKey(itemId + "_" + j) )
                {
                    itemQuality = j;
                    break;
                }
            }
        return PocketRef.GetReceivableCount(itemId, itemQuality);
    }


    public override bool CanReceive(string itemId, Vector3Int from, Vector3Int to, int quality = 0, int count = 1)
    {
        this.itemId = itemId;
        if(string.Empty == itemId)
        {
            WillReceive = Vector3Int.down;
            return true;
        }

        if ( ActiveComponent.Controller.DragNDropController.SourceInited && ActiveComponent.Controller.DragNDropController.Source == PocketRef )
            return false;

        // A sender already in receivedFrom is accepted again with no new pocket check and no
        // addition to the tally.
        if ( receivedFrom.Contains(from) )
            return true;

        itemQuality = quality;
        if(ItemDowngrade)
            for ( int j = itemQuality; j >= 0; --j )
            {
                if ( InPocket.SpecifiedLimits.ContainsKey(itemId + "_" + j) )
                {
                    itemQuality = j;
                    break;
                }
            }
        
        string itemKey = itemId + "_" + itemQuality;
        if(!receivedOnThisTick.ContainsKey(itemKey))
            receivedOnThisTick.TryAdd(itemKey, 0);
        bool key = false;
        if ( ActiveComponent.Model.CurTickState != TickState.EndTick )
        {
            key = PocketRef.CanReceive ( itemId , itemQuality , receivedOnThisTick[ itemKey ] + count , false , false , false );
        }
        else
        {
            key = PocketRef.CanReceive ( itemId , itemQuality , count , false , false , false );
        }

        if(key)
        {
            // The sender and the amount are recorded only when the pocket accepts.
            receivedFrom.Add(from);
            receivedOnThisTick[itemKey]+=count;
        }
        return key;
    }

    /// <summary>
    /// Each unpaused receipt contributes its share of a full cycle. The shares are averaged,
    /// divided by the elapsed share of the trade timer, and capped at 1.
    /// </summary>
    public float GetCurrentEfficiency()
    {
        float eff = 0f;
        int count = 0;
        foreach ( var receipt in Transactions.ReceiptsByTier[Transactions.ActiveTier] )
        {
            if ( !receipt.Paused )
            {
                count++;
                if ( Logic.IsItem ( receipt.Output.First ) )
                {
                    // For an item output the share is the trades that fit in the free output
                    // space, capped by the inputs or money on hand, divided by the trades the
                    // limit allows. For example, limit 10, 4 stored and 2 per trade gives 3; with
                    // 5 inputs at 1 per trade it stays 3; 3 divided by 10/2 gives 0.6.
                    float tempEff = (OutTradePocket.SpecifiedLimits[receipt.Output.First + "_" + receipt.OutputQuality.Second] - OutTradePocket.Count(receipt.Output.First, receipt.OutputQuality.Second)) / receipt.Output.Second;
                    if ( Logic.IsItem ( receipt.Input.First ) )
                        tempEff = Mathf.Min(tempEff, (InPocket.Count(receipt.Input.First, receipt.InputQuality.Second) / receipt.Input.Second));
                    else
                        tempEff = Mathf.Min(tempEff, (ActiveComponent.Model.CurrentData.Money / receipt.Input.Second));

                    eff += tempEff / (OutTradePocket.SpecifiedLimits[receipt.Output.First + "_" + receipt.OutputQuality.Second] /
                                      (float) receipt.Output.Second);
                }else if ( receipt.Output.First == "CAT_KNOWLEDGE" )
                {
                    // COIN and CAT_KNOWLEDGE receipts are rated only by how full their input is
                    // compared with its limit.
                    float tempEff = InPocket.Count(receipt.Input.First, receipt.InputQuality.Second) / receipt.Input.Second;

                    eff += tempEff / (InPocket.SpecifiedLimits[receipt.Input.First + "_" + receipt.InputQuality.Second] / (float) receipt.Input.Second);
                }
                else if ( receipt.Output.First == "COIN" )
                {
                    float tempEff = InPocket.Count(receipt.Input.First, receipt.InputQuality.Second) / receipt.Input.Second;
                    eff += tempEff / (InPocket.SpecifiedLimits[receipt.Input.First + "_" + receipt.InputQuality.Second] / (float) receipt.Input.Second);
                }
                else
                {
                    float tempEff;
                    if ( Logic.IsItem ( receipt.Input.First ) )
                        tempEff = (InPocket.Count(receipt.Input.First, receipt.InputQuality.Second) / receipt.Input.Second);
                    else
                        tempEff = Mathf.Min(receipt.CurPerCycle, ActiveComponent.Model.CurrentData.Money / receipt.Input.Second);
                    // A building output is rated against CurPerCycle. A cat output is also capped
                    // by free space in the cats limit and rated against the input limit.
                    if ( Logic.IsBuilding ( receipt.Output.First ) )
                    {
                        eff += (tempEff) / receipt.CurPerCycle;
                    }
                    else {
                        tempEff = Mathf.Min(tempEff, (OutTradePocket.CatsLimit[receipt.Output.First] - OutTradePocket.Count(receipt.Output.First, receipt.OutputQuality.Second)) / receipt.Output.Second);
                        eff += (tempEff) / (InPocket.SpecifiedLimits[receipt.Input.First + "_" + receipt.InputQuality.Second] / (float) receipt.Input.Second);
                    }
                }
            }
        }

        // With no unpaused receipts the result is 0.
        if ( count == 0 )
            return 0f;

        eff /= count;

        // Elapsed share: a timer of 100 with 40 ticks left gives 60/100 = 0.6, so an average of
        // 0.6 becomes 1. At the start of a cycle the share is 0, which gives Infinity (mapped to
        // 1) or, for 0/0, NaN (mapped to 0).
        float effTimer = ((float)Transactions.TradeTimersByTier[Transactions.ActiveTier] + BonusWorkTime - TicksBeforeNextTrade) /
                         ((float)Transactions.TradeTimersByTier[Transactions.ActiveTier] + BonusWorkTime);
        eff /= effTimer;
        eff = Mathf.Min(1f, eff);

        if ( float.IsInfinity ( eff ) )
            eff = 1f;
        if ( float.IsNaN ( eff ) )
            eff = 0f;
        return eff;
    }

    public override void StartTick ()
    {
        // Nothing happens for a port that was never opened or that stands on a territory cell
        // other than 0.
        if ( TradePortWasNeverOpened )
            return;
        if ( ActiveComponent.Model.CurrentData.Territories[ Coordinate.x , Coordinate.y ] != 0 )
            return;
        PrevSaveValid = false;
        // The whole tick is skipped, including the timer, while either pocket is the drag source.
        if ( ActiveComponent.Controller.DragNDropController.SourceInited && (ActiveComponent.Controller.DragNDropController.Source == PocketRef || ActiveComponent.Controller.DragNDropController.Source == OutTradePocket))
            return;
        // Sizes the per-output records on the first tick, one entry per output.
        if ( CanSend.Count == 0 ) {
            for ( int i = 0; i < outputs.Length; i++ ) {
                CanSend.Add(false);
                SendItemKey.Add(string.Empty);
                SendCat.Add(null);
            }
        }
        int ii = 0;
        // Rebuilds the per-receipt lists when they are empty. ToJson does not save them.
        if ( CheckOutItemsBool.Count == 0 )
        {
            RecalcOutItems();
        }
        // Receipt ii pushes at most one item per tick, through outputs[ii]. CanSendItem decides
        // whether the push is possible, and SendItem performs it.
        foreach ( var checkOut in CheckOutItemsBool )
        {
            CanSend[ii] = false;
            SendCat[ii] = null;
            if(checkOut)
            {
                
                var peeaItem = OutTradePocket.PeekItem(OutItems[ii].First, OutItems[ii].Second);
                if ( peeaItem != null && CanSendItem ( outputs[ii] , peeaItem ) )
                {
                    CanSend[ii] = true;
                    SendItem ( outputs[ii] , peeaItem );
                    // Records the item's id, or for a cat the cat object itself. A non-legendary
                    // cat's Id is changed to CAT after it has been sent.
                    if ( !peeaItem.IsCatData () )
                        SendItemKey[ii] = peeaItem.Id;
                    else
                    {
                        SendCat[ii] = peeaItem as CatData;
                        if ( !SendCat[ii].Legendary )
                            SendCat[ii].Id = "CAT";
                    }
                }
            }

            ii++;
        }

        bool doIt = false;
        // The timer runs only while at least one receipt is unpaused.
        foreach ( var receipt in Transactions.ReceiptsByTier[ Transactions.ActiveTier ] )
        {
            if ( !receipt.Paused )
            {
                doIt = true;
                break;
            }
        }
        if ( !doIt )
            return;

        TicksBeforeNextTrade--;
        // When the cycle ends, the timer resets with the bonus refreshed, and each unpaused
        // receipt trades once.
        if ( TicksBeforeNextTrade <= 0 )
        {
            UpdateBonusWorkTime ();
            TicksBeforeNextTrade = Transactions.TradeTimersByTier[Transactions.ActiveTier] + BonusWorkTime;
            int l = 0;
            float temp = 0f;
            // l becomes the index of the first tier at which the running sum of ValuesByTier
            // exceeds the organization's value, or Count if it never does. For example, with
            // [100,200,400] and value 250, the sum passes 250 at 300, so l is 1; with value 1000,
            // l is 3.
            for ( l = 0 ; l < Transactions.ValuesByTier.Count ; l++ ) {
                temp += Transactions.ValuesByTier[l];
                if ( temp > ActiveComponent.Model.CurrentData.TradingOrganizationsValue[Transactions.Id] )
                    break;
            }
            // Counts the input items consumed in this cycle, which the achievement check at the
            // end compares against 10000.
            int beforeItemsOut = 0;
            foreach ( var receipt in Transactions.ReceiptsByTier[Transactions.ActiveTier] )
            {
                if(!receipt.Paused)
                {
                    int toCreate = 0;
                    if ( Logic.IsItem ( receipt.Output.First ) )
                    {
                        // Trades are limited by free output space. For example, limit 20, 8 stored
                        // and 4 per trade gives (20-8)/4 = 3. The analytics event reports this
                        // figure before the input or money cap is applied.
                        toCreate = (OutTradePocket.SpecifiedLimits[receipt.Output.First + "_" + receipt.OutputQuality.Second] - OutTradePocket.Count(receipt.Output.First, receipt.OutputQuality.Second)) / receipt.Output.Second;
                        if ( toCreate > 0 )
                        {
                            Dictionary <string, object> opts = new Dictionary < string , object >();
                            opts.Add("id", receipt.Id);
                            opts.Add("cou", toCreate);
                            ActiveComponent.Program.Amp.Event("tradeDone", opts );
                        }
                        if ( Logic.IsItem ( receipt.Input.First ) )
                        {
                            // Caps the trades by the whole trades' worth of input on hand, then
                            // removes exactly that many inputs.
                            toCreate = Mathf.Min(toCreate, InPocket.Count(receipt.Input.First, receipt.InputQuality.Second) / receipt.Input.Second);
                            InPocket.RemoveItems(receipt.Input.First, receipt.InputQuality.Second, toCreate * receipt.Input.Second);
                            beforeItemsOut += toCreate * receipt.Input.Second;
                            Logic.AddFactoryStat(receipt.Input.First + "_EXPORT", receipt.Input.Second * toCreate);
                        }
                        else
                        {
                            // Money input: 50 money at a price of 20 per trade allows 2 trades,
                            // and 40 is deducted.
                            toCreate = Mathf.Min(toCreate, ActiveComponent.Model.CurrentData.Money / receipt.Input.Second);
                            ActiveComponent.Model.CurrentData.Money -= toCreate * receipt.Input.Second;
                            Logic.AddFactoryStat("MONEY_SPENT_IMPORT", toCreate * receipt.Input.Second);
                        }
                        OutTradePocket.AddItems(receipt.Output.First, receipt.OutputQuality.Second, toCreate * receipt.Output.Second);
                        Logic.AddFactoryStat(receipt.Output.First + "_IMPORT", toCreate * receipt.Output.Second);
                    }
                    else if ( receipt.Output.First == "CAT_KNOWLEDGE" )
                    {
                        // Collects the research targets: researches that are visible, unlocked and
                        // not yet done, plus unlocked, unfinished upgrades whose parent research
                        // is done and unlocked.
                        List < string > allResearcesIds = new List<string>();
                        List <string> allResearcesIdsKnowledge = new List<string>();
                        foreach ( var building in ActiveComponent.Model.CurrentData.Researches )
                            if ( !building.Hidden && !building.IsResearched () && building.IsUnlocked () )
                            {
                                if ( building.IsCatKnowledgeCanBeAdded () )
                                    allResearcesIdsKnowledge.Add ( building.Id );
                                allResearcesIds.Add ( building.Id );
                            }
                        foreach ( var upgrade in ActiveComponent.Model.CurrentData.Upgrades )
                        {
                            var b = ActiveComponent.Model.CurrentData.Researches.Find(i => i.Id == upgrade.ParentId);
                            if ( b.IsResearched () && b.IsUnlocked () && !upgrade.IsResearched () && upgrade.IsUnlocked () )
                            {
                                if(upgrade.IsCatKnowledgeCanBeAdded())
                                    allResearcesIdsKnowledge.Add ( upgrade.Id );

                                allResearcesIds.Add ( upgrade.Id );
                            }
                        }
                        // With nothing left to research, the receipt is skipped entirely: its
                        // inputs stay, and no organization value or deal is counted.
                        if(allResearcesIds.Count == 0)
                            continue;
                        bool onlyKnowledge = false;
                        // Targets that accept cat knowledge are preferred whenever any exist, and
                        // onlyKnowledge is passed on with them.
                        if ( allResearcesIdsKnowledge.Count > 0 )
                        {
                            allResearcesIds = allResearcesIdsKnowledge;
                            onlyKnowledge = true;
                        }

                        // Every whole trade's worth in the input pocket is spent, with no output
                        // limit.
                        toCreate = InPocket.Count(receipt.Input.First, receipt.InputQuality.Second) / receipt.Input.Second;
                        if ( toCreate > 0 )
                        {
                            beforeItemsOut += toCreate * receipt.Input.Second;
                            Dictionary <string, object> opts = new Dictionary < string , object >();
                            opts.Add("id", receipt.Id);
                            opts.Add("cou", toCreate);
                            ActiveComponent.Program.Amp.Event("tradeDone", opts );
                        }
                        InPocket.RemoveItems ( receipt.Input.First , receipt.InputQuality.Second , toCreate * receipt.Input.Second );
                        Logic.AddFactoryStat(receipt.Input.First + "_EXPORT", receipt.Input.Second * toCreate);

                        // Each output unit adds 1 + BaseAddArticleValue points to a randomly
                        // chosen target, so several points can land on the same target.
                        for ( int k = 0 ; k < toCreate * receipt.Output.Second ; k++ )
                        {
                            Logic.AddPointToResearch ( 1f + ActiveComponent.Model.GlobalCurrentStats.BaseAddArticleValue , allResearcesIds.GetRandomItem () , onlyKnowledge );
                        }
                        Logic.AddFactoryStat("RANDOM_SCIENCE", (1f + ActiveComponent.Model.GlobalCurrentStats.BaseAddArticleValue) * toCreate * receipt.Output.Second);
                    }
                    else if ( receipt.Output.First == "COIN" )
                    {
                        // COIN spends every whole trade's worth of input; the input pocket's limit
                        // is the only cap.
                        toCreate = InPocket.Count ( receipt.Input.First , receipt.InputQuality.Second ) / receipt.Input.Second;
                        if ( toCreate > 0 )
                        {
                            beforeItemsOut += toCreate * receipt.Input.Second;
                            Dictionary <string, object> opts = new Dictionary < string , object >();
                            opts.Add("id", receipt.Id);
                            opts.Add("cou", toCreate);
                            ActiveComponent.Program.Amp.Event("tradeDone", opts );
                        }
                        InPocket.RemoveItems ( receipt.Input.First , receipt.InputQuality.Second , toCreate * receipt.Input.Second );
                        Logic.AddFactoryStat(receipt.Input.First + "_EXPORT", receipt.Input.Second * toCreate);
                        // Coins are added to FullMoney, while money inputs in the other branches
                        // are taken from Money.
                        ActiveComponent.Model.CurrentData.FullMoney += receipt.Output.Second * toCreate;
                        Logic.AddFactoryStat("INCOME",  receipt.Output.Second * toCreate);
                        Logic.AddFactoryStat("TRADING_INCOME",  receipt.Output.Second * toCreate);
                    }
                    else
                    {
                        if ( Logic.IsItem ( receipt.Input.First ) )
                        {
                            // Item input for a building or cat output: trades come from the inputs
                            // on hand, and for cats they are also capped by the free space in the
                            // cats limit before the inputs are removed.
                            toCreate = InPocket.Count(receipt.Input.First, receipt.InputQuality.Second) / receipt.Input.Second;
                            if ( !Logic.IsBuilding ( receipt.Output.First ) )
                                toCreate = Mathf.Min(toCreate, (OutTradePocket.CatsLimit[receipt.Output.First] - OutTradePocket.Count(receipt.Output.First, receipt.OutputQuality.Second)) / receipt.Output.Second);
                            beforeItemsOut += toCreate * receipt.Input.Second;
                            InPocket.RemoveItems(receipt.Input.First, receipt.InputQuality.Second, toCreate * receipt.Input.Second);
                            Logic.AddFactoryStat(receipt.Input.First + "_EXPORT", receipt.Input.Second * toCreate);
                        }
                        else
                        {
                            // Money input for a building or cat output is capped by CurPerCycle
                            // and by affordability, then by cat space for cat outputs.
                            toCreate = Mathf.Min(receipt.CurPerCycle, ActiveComponent.Model.CurrentData.Money / receipt.Input.Second);
                            if ( !Logic.IsBuilding ( receipt.Output.First ) )
                                toCreate = Mathf.Min(toCreate, (OutTradePocket.CatsLimit[receipt.Output.First] - OutTradePocket.Count(receipt.Output.First, receipt.OutputQuality.Second)) / receipt.Output.Second);
                            ActiveComponent.Model.CurrentData.Money -= toCreate * receipt.Input.Second;
                            Logic.AddFactoryStat("MONEY_SPENT_IMPORT", toCreate * receipt.Input.Second );
                        }
                        if ( toCreate > 0 )
                        {
                            Dictionary <string, object> opts = new Dictionary < string , object >();
                            opts.Add("id", receipt.Id);
                            opts.Add("cou", toCreate);
                            ActiveComponent.Program.Amp.Event("tradeDone", opts );
                        }
                        // Buildings are not stored; the count of crafted buildings grows, and the
                        // model is flagged to update its crafting buildings.
                        if ( Logic.IsBuilding ( receipt.Output.First ) )
                        {
                            if(!ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(receipt.Output.First))
                                ActiveComponent.Model.CurrentData.CraftedBuildings.Add(receipt.Output.First, 0);
                            ActiveComponent.Model.CurrentData.CraftedBuildings[receipt.Output.First]+=toCreate * receipt.Output.Second;
                            ActiveComponent.Model.UpdateCraftingBuildings = true;
                        }
                        else
                        {
                            // Applies the cat-space cap again. The inputs and money are already
                            // spent at this point, so only the number of cats created is affected.
                            toCreate = Mathf.Min(toCreate, (OutTradePocket.CatsLimit[receipt.Output.First] - OutTradePocket.Count(receipt.Output.First, receipt.OutputQuality.Second)) / receipt.Output.Second);
                            if ( receipt.Output.First == "LEGENDARY_CAT" )
                            {
                                for ( int tc = 0; tc < toCreate * receipt.Output.Second; tc++ )
                                {
                                    // Legendary cats come from GetRandomLegendaryCat and are all
                                    // given the id LEGENDARY_CAT.
                                    CatData p = Logic.GetRandomLegendaryCat(true);
                                    p.Id = "LEGENDARY_CAT";
                                    OutTradePocket.Add ( p );
                                }
                                Logic.AddFactoryStat("LEGENDARY_CATS", receipt.Output.Second * toCreate);
                            }
                            else
                            {
                                for ( int tc = 0; tc < toCreate * receipt.Output.Second; tc++ ) {
                                    // GetCat may return null, and that cat is skipped, while
                                    // CATS_LOYALTY still counts the full amount.
                                    CatData cat = Logic.GetCat(true, receipt.Output.First);
                                    if ( cat != null ) {
                                        cat.Id = receipt.Output.First;
                                        cat.LoyaltyLevel = 1;
                                        OutTradePocket.Add(cat, true);
                                    }
                                }

                                Logic.AddFactoryStat("CATS_LOYALTY", receipt.Output.Second * toCreate);
                            }
                        }
                    }
                    // Organization value grows only when the active tier is within two of l. With
                    // l = 1 any tier qualifies. With l = 3, tier 1 qualifies because 1 + 2 >= 3,
                    // but tier 0 does not.
                    if(Transactions.ActiveTier + 2 >= l)
                        ActiveComponent.Model.CurrentData.TradingOrganizationsValue[Transactions.Id] += toCreate * Transactions.ValueGainedByTier[Transactions.ActiveTier];
                    // Counts trades, not output units.
                    ActiveComponent.Model.CurrentData.TradeDealsDone += toCreate;
                }
            }

            if ( beforeItemsOut >= 10000 )
                Logic.UnlockAchievement("MASS_SHIPMENT_ACH");

            // Marks both pockets as updated once the cycle's transfers are done.
            PocketRef.PocketUpdated = true;
            OutTradePocket.PocketUpdated = true;
        }
    }
}
