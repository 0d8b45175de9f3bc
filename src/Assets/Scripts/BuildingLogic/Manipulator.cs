/*
 * Moves one item at a time from the tile at inputs[0] to the tile at outputs[0]. StartTick drives
 * the cycle. While empty and waiting, it asks TryGrabItem for a candidate from the source building
 * or a free map item. It checks the destination with CanSendItem, then removes the item from the
 * source and holds it in SPocket. After WorkTime plus BonusWorkTime ticks the item is sent, and an
 * empty return leg of the same length follows. Neighbour lookups are cached in grab and next
 * fields and refreshed by NextGrabBuldingUpdate, NextGrabUpdate and TryUpdateNext whenever
 * terrain, positions or outputs change.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Object = UnityEngine.Object;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Manipulator : Building
{
    public ItemData Item;
    /// <summary>
    /// Result of the most recent destination check made in StartTick.
    /// </summary>
    public bool CanSandItemState = false;
    /// <summary>
    /// Minimum cat loyalty, used only when IsLoyaltyManipulator is true.
    /// </summary>
    public int Loyalty = 1;
    public SingleItemPocket SPocket = new SingleItemPocket();
    /// <summary>
    /// Compared in StartTick with a cat's ItemsCategory or BaseCatType, depending on the
    /// manipulator kind.
    /// </summary>
    public string ObjectGrabType = string.Empty;
    /// <summary>
    /// True while carrying toward the output or ready to grab; false during the empty return leg,
    /// while Time counts up to the work time.
    /// </summary>
    public bool Forward = true;
    /// <summary>
    /// A new grab is allowed only while this is true; it is cleared once an item is picked up or
    /// sent.
    /// </summary>
    public bool Waiting = true;
    public override BasePocket PocketRef => SPocket;
    public override bool IsManipulator { get { return true; } }
    public override bool IsCatManipulator { get { return false; } }
    public override bool IsItemCategoryManipulator { get { return false; } }
    public override bool IsOpticCable() { return false; }
    public override bool IsSimpleManipulator => true;
    /// <summary>
    /// Building on the input tile, cached by NextGrabBuldingUpdate; null when the input tile is off
    /// the map or empty.
    /// </summary>
    private Building grabBuilding;
    private bool grabBuildingNotEmpty;
    private Pair<ItemData, int> grabResult;
    /// <summary>
    /// Pairs of (output item id, quality) taken from every receipt of a craft-building source;
    /// TryGrabItem tries them in this order.
    /// </summary>
    List<Pair<string, int>> PossibleItemsGrabFromCb = new List<Pair<string, int>>();
    private CraftBuilding nextGrabCb;
    private bool grabIsCb;
    private bool grabIsStock;
    private bool grabIsRouter;
    private bool grabIsShop;
    private bool grabIsDock;
    private bool nextIsDock;
    private Stock grabStock;
    private Shop grabShop;
    private Dock grabDock;
    private bool nextIsShop;
    private bool nextIsRouter;
    private bool nextIsCatOrigin;
    private Shop nextShop;
    /// <summary>
    /// Stock slot id of the item last peeked from a stock, later passed to RemoveItemWithId when
    /// the grab is committed; -1 when there is none.
    /// </summary>
    private int lastGrabbedId = -1;
    /// <summary>
    /// Reused by every TryGrabItem call, so a returned pair stays valid only until the next call.
    /// </summary>
    private Pair<ItemData, int> grabResultBuf = new Pair<ItemData, int>();
    private ItemData itemBuf;
    private Vector3Int dist = Vector3Int.zero;
    /// <summary>
    /// Stays true for non-cat manipulators; for cat manipulators it holds whether the last grabbed
    /// cat matched the filter.
    /// </summary>
    private bool tf = true;

    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }
        Manipulator s = this;
        var stringWriter = new StringWriter();
        using var jsonWriter = new JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type");
        jsonWriter.WriteValue("Manipulator, Assembly-CSharp");
        if (s.Blueprint)
        {
            jsonWriter.WritePropertyName("Blueprint");
            jsonWriter.WriteValue(true);
        }
        jsonWriter.WritePropertyName("BData");
        // BData goes in through GetManipulatorData as raw JSON instead of through the serializer.
        jsonWriter.WriteRawValue(s.BData.GetManipulatorData(serializer));
        jsonWriter.WritePropertyName("Coordinate");
        serializer.Serialize(jsonWriter, s.Coordinate);
        if (s.Angle > 0)
        {
            jsonWriter.WritePropertyName("Angle");
            jsonWriter.WriteValue(s.Angle);
        }
        // As in other records, default values such as zero bonus, Forward and Waiting true, zero
        // Time and an empty pocket are omitted.
        if (s.BonusWorkTime != 0)
        {
            jsonWriter.WritePropertyName("BonusWorkTime");
            jsonWriter.WriteValue(s.BonusWorkTime);
        }
        if (!s.Forward)
        {
            jsonWriter.WritePropertyName("Forward");
            jsonWriter.WriteValue(false);
        }
        if (!Waiting)
        {
            jsonWriter.WritePropertyName("Waiting");
            jsonWriter.WriteValue(false);
        }
        if (s.Locked)
        {
            jsonWriter.WritePropertyName("Locked");
            jsonWriter.WriteValue(true);
        }
        if (s.LockedInEditor)
        {
            jsonWriter.WritePropertyName("LockedInEditor");
            jsonWriter.WriteValue(true);
        }
        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach (Vector3Int vect in s.tiles)
        {
            serializer.Serialize(jsonWriter, vect);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WritePropertyName("inputs");
        jsonWriter.WriteStartArray();
        foreach (Vector3Int vect in s.inputs)
        {
            serializer.Serialize(jsonWriter, vect);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WritePropertyName("outputs");
        jsonWriter.WriteStartArray();
        foreach (Vector3Int vect in s.outputs)
        {
            serializer.Serialize(jsonWriter, vect);
        }
        jsonWriter.WriteEndArray();
        if (s.Time > 0)
        {
            jsonWriter.WritePropertyName("Time");
            jsonWriter.WriteValue(s.Time);
        }
        if (!s.SPocket.Empty)
        {
            jsonWriter.WritePropertyName("SPocket");
            serializer.Serialize(jsonWriter, s.SPocket);
        }
        jsonWriter.WriteEndObject();
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public Manipulator()
    {
        // Without a loaded model and its current data, Item is left unset; Init and StartTick read
        // it from SPocket later.
        if (ActiveComponent.Model == null)
        {
            return;
        }
        if (ActiveComponent.Model.CurrentData == null)
        {
            return;
        }
        Item = SPocket.Item;
        if (Item != null)
        {
            Item.Coord = Coordinate;
        }
    }

    public override void Init(BuildingData data)
    {
        // Existing BData is kept unless it is missing or the controller forces a refresh, so
        // loaded buildings keep their saved data.
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            BData = Logic.Clone(data);
        }
        Item = SPocket.Item;
        if (Item != null)
        {
            Item.Coord = Coordinate;
        }
        // Rebuilt from zero as the sum of ExtraCraftTime over researched upgrades whose ParentId
        // matches this building; for example, upgrades of 2 and 3 add 5 ticks to each leg.
        BonusWorkTime = 0;
        foreach (var upgrade in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (upgrade.IsResearched() && upgrade.ParentId == Data.Id)
            {
                BonusWorkTime += upgrade.ExtraCraftTime;
            }
        }
    }

    protected override void OnItemReceived(List<ItemData> items)
    {
        base.OnItemReceived(items);
        PrevSaveValid = false;
        foreach (var i in items)
        {
            // Held items take this building's coordinate.
            i.Coord = Coordinate;
        }
    }

    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        // Only items with an empty Id are accepted, so real items enter only through the
        // manipulator's own grab.
        if (itemData.Id == string.Empty)
        {
            return true;
        }
        return false;
    }

    public override void ReceivedOnThisTickClear()
    {
        receivedOnThisTick.Clear();
    }

    protected override void OnItemGone(ItemData item)
    {
        PrevSaveValid = false;
        base.OnItemGone(item);
        // Clears the held reference once the item leaves, which lets StartTick grab again.
        if (Item == item)
        {
            Item = null;
        }
    }

    public override bool CanSendItem(Vector3Int o, ItemData itemData)
    {
        // Set while the next building is being asked, so a call back into this manipulator during
        // that check returns false.
        if (curMarked)
        {
            return false;
        }
        // With a single output, the on-map result is cached in outputOnMap; with several outputs
        // it is checked on every call.
        if (outputs.Length == 1)
        {
            if (!outputOnMap)
            {
                outputOnMap = Logic.IsOnMap(o);
                if (!outputOnMap)
                {
                    return false;
                }
            }
        }
        else
        {
            if (!Logic.IsOnMap(o))
            {
                return false;
            }
        }
        // Tiles touched in the last two recorded ticks are refused, and the cached terrain and
        // output checks are cleared so they run again.
        if (ActiveComponent.Model.TotalInterractedTilesInTime > 0)
        {
            if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(o))
            {
                terraformConflictCheckedAndPassed = false;
                outputConflictCheckedAndPassed = false;
                return false;
            }
            if (ActiveComponent.Model.InterractedInLastTicks[1].Contains(o))
            {
                terraformConflictCheckedAndPassed = false;
                outputConflictCheckedAndPassed = false;
                return false;
            }
        }
        // Wraps z into 0 to Depth-1; for example, with Depth 3 a z of -1 becomes 2.
        o.z = (o.z + ActiveComponent.StaticData.Settings.Depth) % ActiveComponent.StaticData.Settings.Depth;
        next = Map.MapLayers[o.z].Buildings[o.x, o.y];
        cr = false;
        // When a building occupies the target, routers and service buildings are refused;
        // otherwise that building's CanReceive decides, with this manipulator's coordinate given
        // as the source.
        if (next != null)
        {
            if (next.IsRouter)
            {
                return false;
            }
            if (next.IsServiceBuilding)
            {
                return false;
            }
            if (next.marked)
            {
                // Marked buildings whose Id starts with '!' are refused.
                if (next.Data.Id[0] == '!')
                {
                    return false;
                }
                curMarked = true;
                cr = next.CanReceive(itemData, Coordinate, o);
                curMarked = false;
                return cr;
            }
            marked = true;
            curMarked = true;
            cr = next.CanReceive(itemData, Coordinate, o);
            curMarked = false;
            return cr;
        }
        curMarked = false;
        // An empty target tile must not have an impassable biome, which is checked once and cached
        // until reset, and must hold no free item.
        if (!terraformConflictCheckedAndPassed)
        {
            // The biome value is looked up in ImpassableBioms with ';' appended.
            terraformConflictCheckedAndPassed = !ActiveComponent.StaticData.Settings.ImpassableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[o.z][o.x, o.y] + ";");
        }
        if (!terraformConflictCheckedAndPassed)
        {
            return false;
        }
        return Map.MapLayers[o.z].Items[o.x, o.y] == null;
    }
    public override void InitAfterLoad()
    {
        base.InitAfterLoad();
        // The cached neighbour lookups are not written by ToJson, so they are rebuilt after
        // loading.
        RecalcTerraformChange();
        TryUpdateNext();
    }

    public void NextGrabBuldingUpdate()
    {
        // When the input tile is off the map, the cached source is cleared.
        if (!Logic.IsOnMap(inputs[0].x, inputs[0].y, -1))
        {
            grabBuilding = null;
            grabBuildingNotEmpty = false;
            nextGrabUpdated = false;
            nextUpdated = false;
            return;
        }
        grabBuilding = Map.MapLayers[inputs[0].z].Buildings[inputs[0].x, inputs[0].y];
        grabBuildingNotEmpty = grabBuilding != null;
        // Both flags are reset so that the grab details and the destination are recomputed before
        // they are next used.
        nextGrabUpdated = false;
        nextUpdated = false;
    }

    public void NextGrabUpdate()
    {
        nextGrab = grabBuilding;
        // A building without a pocket counts as no source at all.
        grabNull = nextGrab == null || nextGrab.PocketRef == null;
        if (!grabNull)
        {
            nextGrabCb = nextGrab as CraftBuilding;
            grabIsCb = nextGrabCb != null;
            if (grabIsCb)
            {
                // The list is rebuilt on each refresh, so it follows the craft building's current
                // receipts.
                PossibleItemsGrabFromCb.Clear();
                var s = nextGrabCb as CraftBuilding;
                if (s.Receipts != null)
                {
                    foreach (var r in s.Receipts)
                    {
                        foreach (var o in r.Output)
                        {
                            PossibleItemsGrabFromCb.Add(new Pair<string, int>(o.Key, r.OutputQuality[o.Key]));
                        }
                    }
                }
            }
            grabIsStock = nextGrab.IsStock();
            grabIsShop = nextGrab.IsShop();
            grabIsDock = nextGrab.IsDock;
            grabIsRouter = nextGrab.IsRouter;
            // Only one of stock, shop or dock gets its typed reference set; the grabIs flags
            // decide which reference TryGrabItem uses.
            if (grabIsStock)
            {
                grabStock = nextGrab as Stock;
            }
            else if (grabIsShop)
            {
                grabShop = nextGrab as Shop;
            }
            else if (grabIsDock)
            {
                grabDock = nextGrab as Dock;
            }
        }
        nextGrabUpdated = true;
    }

    public override void BuildingInPositionChanged(Vector3 pos)
    {
        // The order matters: the building lookup comes first, then the flags derived from it, then
        // NextRecalc.
        NextGrabBuldingUpdate();
        NextGrabUpdate();
        NextRecalc();
    }

    public override bool TerraformSensitive()
    {
        return true;
    }

    public override void RecalcTerraformChange()
    {
        NextGrabBuldingUpdate();
        NextGrabUpdate();
        NextRecalc();
    }

    public override void DropOutputsParse()
    {
        // Every cached check is cleared so the next send re-evaluates the output from scratch.
        outputOnMap = false;
        terraformConflictCheckedAndPassed = false;
        outputConflictCheckedAndPassed = false;
        nextGrabUpdated = false;
        nextUpdated = false;
        RecalcTerraformChange();
        TryUpdateNext();
    }

    void TryUpdateNext()
    {
        // Runs only when nextUpdated is false. The flags it sets block grabbing in StartTick and
        // steer shop-to-shop grabs in TryGrabItem.
        if (!nextUpdated)
        {
            nextIsShop = false;
            nextIsRouter = false;
            nextIsCatOrigin = false;
            nextShop = null;
            Vector3Int o = outputs[0];
            if (!Logic.IsOnMap(o.x, o.y, -1))
            {
                next = null;
                nextNull = true;
                nextUpdated = true;
                nextShop = null;
                nextIsShop = false;
                nextIsRouter = false;
                return;
            }
            next = Map.MapLayers[o.z].Buildings[o.x, o.y];
            nextNull = (next == null);
            nextUpdated = true;
            if (!nextNull)
            {
                nextShop = next as Shop;
                nextIsShop = nextShop != null;
                nextIsRouter = next.IsRouter;
                // Cat-origin buildings count only when they are not inventory teleports.
                nextIsCatOrigin = next.IsCatOrigin() && !next.IsInventoryTeleport;
            }
        }
    }

    /// <summary>
    /// Returns the item that would be grabbed from tile i, together with its Manhattan distance
    /// from i, without removing it; StartTick removes the item only after the destination accepts.
    /// Returns null when there is nothing to grab.
    /// </summary>
    public Pair<ItemData, int> TryGrabItem(Vector3Int i)
    {
        PrevSaveValid = false;
        if (!Logic.IsOnMap(i))
        {
            return null;
        }
        if (!nextGrabUpdated)
        {
            NextGrabUpdate();
        }
        TryUpdateNext();
        if (!grabNull)
        {
            itemBuf = null;
            // Routers, cat origins and tunnels end the search at once, without checking for free
            // items on the tile.
            if (grabIsRouter)
            {
                return null;
            }
            if (grabBuilding.IsCatOrigin())
            {
                return null;
            }
            if (grabBuilding.IsTunnel())
            {
                return null;
            }
            // For a craft building, receipt outputs are peeked in list order and the first one
            // present is taken.
            if (grabIsCb)
            {
                if (IsCatManipulator)
                {
                    return null;
                }
                foreach (var p in PossibleItemsGrabFromCb)
                {
                    if (nextGrab == null)
                    {
                        NextGrabBuldingUpdate();
                        NextGrabUpdate();
                        if (nextGrab == null)
                        {
                            return null;
                        }
                    }
                    itemBuf = nextGrab.PocketRef.PeekItem(p.First, p.Second);
                    if (itemBuf != null)
                    {
                        break;
                    }
                }
            }
            else if (grabIsStock)
            {
                if (IsCatManipulator)
                {
                    return null;
                }
                // When the output is a dock, the stock search follows the dock's input slots first
                // and then its output slots, before falling back to the closest item of any kind.
                if (next != null && next.IsDock)
                {
                    var dib = next as Dock;
                    int qId = -1;
                    foreach (var s in dib.ItemSlotsInput)
                    {
                        qId++;
                        if (s.Length == 0)
                        {
                            continue;
                        }
                        if (dib.InPocket.CanReceive(s, dib.QualitySlotsInput[qId]))
                        {
                            // For an empty dock input pocket, quality indices are tried from 2
                            // down to 0, and the first one found is written into the dock's first
                            // input quality slot and pocket key.
                            if (dib.InPocket.IsEmpty())
                            {
                                for (int qkId = 2; qkId >= 0; qkId--)
                                {
                                    var tmpFound = grabStock.PeekClosestItem(i, s, qkId);
                                    if (tmpFound != null)
                                    {
                                        dib.QualitySlotsInput[0] = qkId;
                                        dib.InPocket.Quaility = qkId;
                                        dib.InPocket.ItemKey = Logic.ItemKeyFromQuality(dib.InPocket.Item, qkId);

                                        lastGrabbedId = tmpFound.Second;
                                        itemBuf = tmpFound.First;
                                        dib.InPocket.PocketUpdated = true;
                                        break;
                                    }
                                }
                            }
                            if (itemBuf == null)
                            {
                                if (dib.InItemDowngrade)
                                {
                                    // With downgrade allowed, the search goes from the slot's
                                    // quality index up to 2; for example, a slot at 1 tries 1 and
                                    // then 2.
                                    for (int qkId = dib.QualitySlotsInput[qId]; qkId < 3; qkId++)
                                    {
                                        var tmpFound = grabStock.PeekClosestItem(i, s, qkId);
                                        if (tmpFound != null)
                                        {
                                            lastGrabbedId = tmpFound.Second;
                                            itemBuf = tmpFound.First;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    var tmpFound = grabStock.PeekClosestItem(i, s, dib.QualitySlotsInput[qId]);
                                    if (tmpFound != null)
                                    {
                                        lastGrabbedId = tmpFound.Second;
                                        itemBuf = tmpFound.First;
                                    }
                                }
                            }
                        }
                    }
                    if (itemBuf == null)
                    {
                        qId = -1;
                        foreach (var s in dib.ItemSlotsOutput)
                        {
                            qId++;
                            if (s.Length == 0)
                            {
                                continue;
                            }
                            if (dib.OutDockPocket.CanReceive(s, dib.QualitySlotsOutput[qId]))
                            {
                                if (dib.OutItemDowngrade)
                                {
                                    for (int qkId = dib.QualitySlotsOutput[qId]; qkId < 3; qkId++)
                                    {
                                        var tmpFound = grabStock.PeekClosestItem(i, s, qkId);
                                        if (tmpFound != null)
                                        {
                                            lastGrabbedId = tmpFound.Second;
                                            itemBuf = tmpFound.First;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    var tmpFound = grabStock.PeekClosestItem(i, s, dib.QualitySlotsOutput[qId]);
                                    if (tmpFound != null)
                                    {
                                        lastGrabbedId = tmpFound.Second;
                                        itemBuf = tmpFound.First;
                                    }
                                }
                            }
                        }
                    }
                }
                if (itemBuf == null)
                {
                    // Fallback is the stock item closest to i; lastGrabbedId is reset to -1 when
                    // none is found.
                    var found = grabStock.PeekClosestItem(i);
                    if (found != null)
                    {
                        lastGrabbedId = found.Second;
                        itemBuf = found.First;
                    }
                    else
                    {
                        lastGrabbedId = -1;
                        itemBuf = null;
                    }
                }
            }
            else if (grabIsShop)
            {
                if (!IsCatManipulator)
                {
                    // From shop to shop, an item is offered only if the source still has it and
                    // the destination holds fewer than GetTotalPocketSize of it; otherwise any
                    // stocked item qualifies. One candidate is then picked at random.
                    var shopItems = new List<string>();
                    if (nextIsShop)
                    {
                        foreach (var s in nextShop.ShopItems)
                        {
                            if (string.IsNullOrEmpty(s))
                            {
                                continue;
                            }
                            if (nextShop.ShopPocket.Count(s) >= nextShop.GetTotalPocketSize())
                            {
                                continue;
                            }
                            if (grabShop.ShopPocket.Count(s) > 0)
                            {
                                shopItems.Add(s);
                            }
                        }
                    }
                    else
                    {
                        foreach (var s in grabShop.ShopItems)
                        {
                            if (string.IsNullOrEmpty(s))
                            {
                                continue;
                            }
                            if (grabShop.ShopPocket.Count(s) > 0)
                            {
                                shopItems.Add(s);
                            }
                        }
                    }
                    if (shopItems.Count > 0)
                    {
                        itemBuf = grabShop.ShopPocket.PeekItem(shopItems.GetRandomItem());
                    }
                }
            }
            else if (grabIsDock)
            {
                if (!IsCatManipulator)
                {
                    itemBuf = grabDock.OutDockPocket.PeekItem();
                }
            }
            else
            {
                // Each input point yields at most one grab per tick across all manipulators,
                // tracked in ManipulatorGrabbedFromPointThisTick.
                if (ActiveComponent.Model.ManipulatorGrabbedFromPointThisTick.Contains(i))
                {
                    return null;
                }
                itemBuf = nextGrab.PocketRef.PeekItem();
            }
            if (itemBuf != null)
            {
                // Distance is nonzero only for stocks; for example, i at (4,4) and an item at
                // (1,6) give 3+2 = 5.
                dist = Vector3Int.zero;
                if (grabIsStock)
                {
                    dist = i - itemBuf.Coord;
                }
                grabResultBuf.First = itemBuf;
                grabResultBuf.Second = Mathf.Abs(dist.x) + Mathf.Abs(dist.y);
                return grabResultBuf;
            }
        }
        // Reached when there is no usable source or the building offered nothing; a free item
        // lying on the tile is then taken at distance 0.
        if (ActiveComponent.Model.ManipulatorGrabbedFromPointThisTick.Contains(i))
        {
            return null;
        }
        itemBuf = Map.MapLayers[i.z].Items[i.x, i.y];
        if (itemBuf != null)
        {
            grabResultBuf.Second = 0;
            grabResultBuf.First = itemBuf;
            return grabResultBuf;
        }
        return null;
    }

    public override void StartTick()
    {
        // Restores the held reference from the pocket, for example after loading.
        if (!SPocket.Empty && Item == null)
        {
            Item = SPocket.Item;
        }
        if (Item == null && Forward)
        {
            Forward = true;
            Waiting = true;
            Time = 0;
        }
        // Grabbing happens only when empty, with Time at zero and Waiting set, and never while the
        // output leads into a router or a non-teleport cat origin.
        if (Item == null && Time == 0 && Waiting)
        {
            if (nextIsRouter || nextIsCatOrigin)
            {
                return;
            }
            Time = 0;
            grabResult = TryGrabItem(inputs[0]);
            if (grabResult != null && grabResult.First != null)
            {
                // Cat manipulators take only cats, filtered by category, by minimum loyalty or by
                // base cat type.
                if (!IsCatManipulator || grabResult.First.IsCatData())
                {
                    if (IsCatManipulator)
                    {
                        var curCat = grabResult.First as CatData;
                        if (IsItemCategoryManipulator)
                        {
                            tf = curCat.ItemsCategory == ObjectGrabType;
                        }
                        else if (IsLoyaltyManipulator)
                        {
                            tf = curCat.LoyaltyLevel >= Loyalty;
                        }
                        else
                        {
                            tf = curCat.BaseCat.BaseCatType == ObjectGrabType;
                        }
                    }
                    if (tf)
                    {
                        // The destination is checked before anything leaves the source, so a
                        // blocked output leaves the source untouched.
                        CanSandItemState = CanSendItem(outputs[0], grabResult.First);
                        if (CanSandItemState)
                        {
                            Item = grabResult.First;
                            // Stocks are not recorded per point, so several manipulators may pull
                            // from the same stock point in one tick.
                            if (!grabIsStock)
                            {
                                ActiveComponent.Model.ManipulatorGrabbedFromPointThisTick.Add(inputs[0]);
                            }
                            // Removal depends on the source: a transporter is emptied, a stock
                            // removes by the slot id found earlier, a dock removes from its out
                            // pocket, and other buildings use RemoveItem. A free map item is
                            // removed from the map instead.
                            if (grabBuildingNotEmpty)
                            {
                                grabBuilding.RemovedWithManipulator = true;
                                if (grabBuilding.IsTransporter)
                                {
                                    var gr = grabBuilding as Transporter;
                                    gr.Item = null;
                                    gr.TPocket.DeleteAllItems();
                                }
                                else if (grabIsStock)
                                {
                                    grabStock.AddPointToGrabbed(Item.Coord);
                                    grabStock.RemoveItemWithId(Item, lastGrabbedId);
                                }
                                else if (grabIsDock)
                                {
                                    grabDock.OutDockPocket.Remove(Item);
                                }
                                else
                                {
                                    grabBuilding.RemoveItem(Item);
                                }
                            }
                            else
                            {
                                Logic.RemoveFreeItemFromMap(Item, true, false);
                            }
                            Forward = true;
                            Waiting = false;
                            AddItem(Item, Vector3Int.zero);
                        }
                    }
                }
            }
        }
        if (Item != null && Forward)
        {
            TryUpdateNext();
            Time++;
            // Carrying leg: Time rises by one each tick. The send happens once Time exceeds
            // WorkTime plus BonusWorkTime and the output accepts; for example, with a total of 3
            // it happens when Time reaches 4, and later if the output is blocked.
            if (Time > Data.WorkTime + BonusWorkTime && CanSendItem(outputs[0], Item))
            {
                Waiting = true;
                CanSandItemState = CanSendItem(outputs[0], Item);
                if (CanSandItemState)
                {
                    Waiting = false;
                    // Clearing Forward starts the empty return leg with Time back at 0.
                    Forward = false;
                    SendItem(outputs[0], Item);
                    if (!nextNull && next.IsTransporter)
                    {
                        next.ItemGainedFromManipulator = true;
                    }
                    Time = 0;
                    Item = null;
                }
            }
        }
        else
        {
            // Return leg: once Time reaches the total work time the manipulator is ready again;
            // for example, with 3 it can grab on the tick after Time reaches 3.
            if (Item == null && !Forward)
            {
                Time++;
            }
            if (Item == null && !Forward && Time >= Data.WorkTime + BonusWorkTime)
            {
                Forward = true;
                Waiting = true;
                Time = 0;
            }
        }
    }

    /// <summary>
    /// Tick and EndTick do nothing, so the whole grab and send cycle runs in StartTick.
    /// </summary>
    public override void Tick()
    {

    }

    public override void EndTick()
    {

    }
}
