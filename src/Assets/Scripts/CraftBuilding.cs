/*
 * Runs a crafting building that holds a list of recipes and its own pocket. Each tick it may push
 * one finished item toward its first output tile, then either finishes the running recipe or picks
 * a new craftable, unpaused one. Init builds the recipe list from the static recipe tables and
 * researched upgrades, and sums upgrade bonuses into work time, output quantity and pocket size.
 * RecalcLowerItemQuality builds the quality lists that AddItem and CanReceive use to decide
 * whether an incoming item is kept exact or downgraded. ToJson caches its text in prevSave until
 * PrevSaveValid is cleared, which is why state changes throughout clear that flag.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using NumSharp;
using UnityEngine;
using Localization;

/// <summary>
/// The Newtonsoft attribute makes the serializer use the named custom converter for this type
/// instead of its default reflection-based handling.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class CraftBuilding : Building
{
    /// <summary>
    /// Exposes the crafting pocket as the building's pocket, so the drag-and-drop source
    /// comparisons in the receive checks below compare against CPocket.
    /// </summary>
    public override BasePocket PocketRef
    {
        get
        {
            return CPocket;
        }
    }
    public override bool IsOpticCable()
    {
        return false;
    }
    public virtual Receipt GetCurrentReciept()
    {
        return CurrentReceipt;
    }
    public override bool IsCraftingBuilding()
    {
        return true;
    }
    /// <summary>
    /// Recipe list for this building, which PasteConfig, AddReciept and Init all replace. Entries
    /// come from Logic.Clone of the static craft or collect recipes, or are reused from this list.
    /// </summary>
    public List<Receipt> Receipts = null;
    public CraftBuildingPocket CPocket = new CraftBuildingPocket();
    /// <summary>
    /// Recipe being crafted, or the last one started. Its Time plus BonusWorkTime gives WorkTime.
    /// Pausing it through SetRecieptPause sets it to null.
    /// </summary>
    public Receipt CurrentReceipt = null;
    bool CurrentReceiptItemCraft = true;
    /// <summary>
    /// Set when StartTick starts a recipe. Cleared in the StartTick where Time has reached
    /// Data.WorkTime, when a recipe is paused, or when the only recipe has no inputs available.
    /// </summary>
    public bool CraftInProgress = false;
    /// <summary>
    /// Reset at the start of each StartTick that gets past the territory check, and set when a
    /// craft completes in that tick.
    /// </summary>
    public bool FinishedWorkingThisTick = false;
    /// <summary>
    /// Sum of ExtraQuantity over researched upgrades of this building type, recomputed in Init and
    /// passed to Logic.Craft.
    /// </summary>
    public int BonusQuantity = 0;

    /// <summary>
    /// Mirrors Data.WorkTime, which is the recipe Time plus BonusWorkTime. For example, a recipe
    /// Time of 5 with a bonus of 2 gives 7 ticks.
    /// </summary>
    public int WorkTime = 1;
    /// <summary>
    /// StartTick clears these send fields each tick and fills them with the id and quality of the
    /// item it sent.
    /// </summary>
    public bool CanSend = false;
    public string SendItemKey = string.Empty;
    public int SendItemQuality = 0;
    /// <summary>
    /// Item-quality keys from the lowest quality any unpaused recipe needs for an input item up to
    /// quality 2. An incoming key in this range is added with downgrade.
    /// </summary>
    public List<string> CanReceivedWithDowngrade = new List<string>();
    /// <summary>
    /// Exact item-quality keys used by unpaused recipes, covering both inputs and outputs. With
    /// ItemDowngrade off, only these keys are accepted.
    /// </summary>
    public List<string> HasItemWithQuality = new List<string>();
    /// <summary>
    /// When false, incoming items must match a needed key exactly. RecalcLowerItemQuality forces it
    /// false when no unpaused recipe has item inputs.
    /// </summary>
    public bool ItemDowngrade = true;
    /// <summary>
    /// Scratch key shared between the receive checks. The single-item CanReceiveWithoutDowngrade
    /// counts against checkKey, not against its own arguments, so callers must set it first.
    /// </summary>
    private string checkKey = string.Empty;
    private ItemData bufIt;
    private Dictionary<string, Pair<int, int>> itemsBuf;
    /// <summary>
    /// Set when the inner output loop sends an item, so the outer recipe loop can stop too.
    /// </summary>
    protected bool tf;

    public CraftBuilding()
    {
    }
    /// <summary>
    /// Copies the downgrade setting and, unless the source is a blueprint, rebuilds the recipe list
    /// in the source's order. Recipes this building already has are kept, and their pause state is
    /// synced through SetRecieptPause so the pocket and quality lists follow. Recipes only the
    /// source has are added via Logic.Clone, and recipes the source lacks are dropped.
    /// </summary>
    public override void PasteConfig(Building b)
    {
        if (b == null)
        {
            return;
        }
        CraftBuilding cb = b as CraftBuilding;
        if (cb == null)
        {
            return;
        }
        ItemDowngrade = cb.ItemDowngrade;
        if (!cb.Blueprint)
        {
            List<Receipt> rr = new List<Receipt>();
            foreach (Receipt i in cb.Receipts)
            {
                if (i != null)
                {
                    Receipt r = Receipts.Find(j => j.Id == i.Id);
                    if (r != null)
                    {
                        if (r.Paused != i.Paused)
                        {
                            SetRecieptPause(r, i.Paused);
                        }
                        rr.Add(r);
                    }
                    else
                    {
                        rr.Add(Logic.Clone<Receipt>(i));
                    }
                }
            }
            Receipts = rr;
        }
        PrevSaveValid = false;
    }
    /// <summary>
    /// Marks both the recipe and the building for re-save, then applies the pause. Unpausing only
    /// recomputes the quality lists.
    /// </summary>
    public void SetRecieptPause(Receipt r, bool value)
    {
        r.PrevSaveValid = false;
        PrevSaveValid = false;
        r.Paused = value;
        if (r.Paused)
        {
            // Pausing the running recipe aborts it: the current recipe is cleared, the craft flag
            // is dropped and the progress in Time is lost.
            if (CurrentReceipt != null)
            {
                if (CurrentReceipt.Id == r.Id)
                {
                    CurrentReceipt = null;
                    CraftInProgress = false;
                    Time = 0;
                }
            }
            // Each item the paused recipe produces or consumes goes through
            // CPocket.MoveAllToPocket at the recipe's quality. Every item key in Output and Input
            // needs a matching OutputQuality or InputQuality entry, otherwise the dictionary
            // indexer throws.
            foreach (KeyValuePair<string, int> kvp in r.Output)
            {
                if (Logic.IsItem(kvp.Key))
                {
                    CPocket.MoveAllToPocket(kvp.Key, r.OutputQuality[kvp.Key]);
                }
            }
            foreach (KeyValuePair<string, int> kvp in r.Input)
            {
                if (Logic.IsItem(kvp.Key))
                {
                    CPocket.MoveAllToPocket(kvp.Key, r.InputQuality[kvp.Key]);
                }
            }
        }
        // Rebuilds the quality lists so the paused recipe stops counting toward which items are
        // accepted.
        RecalcLowerItemQuality();
    }
    public override void AddItem(ItemData item, Vector3Int to)
    {
        PrevSaveValid = false;
        // Suppose unpaused recipes need an item at quality 1: keys for qualities 1 and 2 are in
        // the downgrade list. A quality-2 arrival is inside that range and is added with
        // downgrade. A key outside the range that a recipe uses exactly, such as an output, is
        // stored as is. Anything else is added with downgrade.
        if (ItemDowngrade && !CanReceivedWithDowngrade.Contains(Logic.ItemKeyFromQuality(item.Id, item.Quality)))
        {
            if (HasItemWithQuality.Contains(Logic.ItemKeyFromQuality(item.Id, item.Quality)))
            {
                CPocket.AddItem(item.Id, item.Quality);
            }
            else
            {
                CPocket.AddItemWithDownGrade(item);
            }
        }
        else
        {
            CPocket.AddItemWithDownGrade(item);
        }
        // Reports the single received item as a one-element list. OnItemReceived stores it and
        // flags the pocket as updated.
        items = new List<ItemData>();
        items.Add(item);

        this.OnItemReceived(items);
    }
    protected override void OnItemReceived(List<ItemData> items)
    {
        PrevSaveValid = false;
        ItemsReceived = items;
        CPocket.PocketUpdated = true;
    }
    /// <summary>
    /// Raises every specified limit except the "CAT" entry by size and records the size in
    /// ExtraPocketSize. For example, limits {A:10, CAT:5} with size 2 become {A:12, CAT:5}. Init
    /// later resets ExtraPocketSize from the upgrades.
    /// </summary>
    public override void AddSize(int size)
    {
        // Keys are collected first so the limits are not modified while they are being enumerated.
        List<string> l = new List<string>();
        foreach (var i in CPocket.SpecifiedLimits)
        {
            if (i.Key != "CAT")
            {
                l.Add(i.Key);
            }
        }
        foreach (string i in l)
        {
            CPocket.SpecifiedLimits[i] += size;
        }
        ExtraPocketSize += size;
    }
    /// <summary>
    /// Returns an empty name while the scene is being destroyed or before Data is set. A blueprint
    /// gets a colored blueprint prefix added to the name.
    /// </summary>
    public override string GetTooltipName()
    {
        if (ActiveComponent.Model.DestroyingScene)
        {
            return string.Empty;
        }
        if (Data == null)
        {
            return string.Empty;
        }
        string txt = "";
        if (!string.IsNullOrEmpty(Data.PlaceOnTop))
        {
            if (Data.PlaceOnTop.Split(';').Length == 0)
            {
                return TextResources.GetString(Data.Id + "_NAME");
            }
            else
            {
                // With recipes present, the name shows the building, the first recipe's first
                // output and one "+" per quality level. For example, quality 2 gives "Building:
                // Item ++", while quality 0 adds neither the space nor any plus signs.
                if (Receipts != null && Receipts.Count > 0)
                {
                    string key = new List<string>(Receipts[0].Output.Keys)[0];
                    string output = TextResources.GetString(Data.Id + "_NAME") + ": " + TextResources.GetString(key + "_NAME");
                    int quality = 0;
                    if (Receipts[0].OutputQuality.ContainsKey(key))
                    {
                        quality = Receipts[0].OutputQuality[key];
                    }
                    if (quality >= 1)
                    {
                        output += " ";
                    }
                    for (int i = 1; i <= quality; i++)
                    {
                        output += "+";
                    }
                    txt = output;
                }
                else
                {
                    txt = TextResources.GetString(Data.Id + "_NAME");
                }
            }
        }
        else
        {
            txt = TextResources.GetString(Data.Id + "_NAME");
        }
        if (!Blueprint)
            return txt;
        return
            Logic.ColorTransform("BLUEPRINT_COLOR", TextResources.GetString("BLUEPRINT") + " - ")
            + txt;
    }
    /// <summary>
    /// Builds the JSON by hand and returns the cached text while PrevSaveValid holds. Most
    /// properties are written only when they differ from their defaults, so a reader must treat a
    /// missing property as its default.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
        {
            return prevSave;
        }
        var cb = this;
        var sw = new System.IO.StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            // This literal names the class and assembly for type lookup on load, so renaming or
            // moving the class means changing it.
            writer.WriteValue("CraftBuilding, Assembly-CSharp");
            if (cb.Blueprint)
            {
                writer.WritePropertyName("Blueprint");
                writer.WriteValue(true);
            }

            writer.WritePropertyName("CurrentReceipt");
            serializer.Serialize(writer, cb.CurrentReceipt);

            writer.WritePropertyName("BData");
            // GetPlacedJson already returns JSON text, so it is inserted raw rather than
            // serialized again as a string.
            writer.WriteRawValue(cb.BData.GetPlacedJson(serializer));
            writer.WritePropertyName("Coordinate");
            serializer.Serialize(writer, cb.Coordinate);
            if (cb.ExtraPocketSize != 0)
            {
                writer.WritePropertyName("ExtraPocketSize");
                writer.WriteValue(cb.ExtraPocketSize);
            }
            if (cb.Angle > 0)
            {
                writer.WritePropertyName("Angle");
                writer.WriteValue(cb.Angle);
            }

            if (cb.Locked)
            {
                writer.WritePropertyName("Locked");
                writer.WriteValue(true);
            }
            if (cb.LockedInEditor)
            {
                writer.WritePropertyName("LockedInEditor");
                writer.WriteValue(true);
            }
            if (cb.BuildingState > 0)
            {
                writer.WritePropertyName("BuildingState");
                writer.WriteValue(cb.BuildingState);
            }
            writer.WritePropertyName("tiles");
            writer.WriteStartArray();
            foreach (Vector3Int i in cb.tiles)
            {
                serializer.Serialize(writer, i);
            }
            writer.WriteEndArray();
            if (cb.inputs != null)
            {
                writer.WritePropertyName("inputs");
                writer.WriteStartArray();
                foreach (Vector3Int i in cb.inputs)
                {
                    serializer.Serialize(writer, i);
                }
                writer.WriteEndArray();
            }
            if (cb.CanReceivedWithDowngrade.Count > 0)
            {
                writer.WritePropertyName("CanReceivedWithDowngrade");
                serializer.Serialize(writer, cb.CanReceivedWithDowngrade);
            }
            if (cb.HasItemWithQuality.Count > 0)
            {
                writer.WritePropertyName("HasItemWithQuality");
                serializer.Serialize(writer, cb.HasItemWithQuality);
            }
            if (!cb.ItemDowngrade)
            {
                writer.WritePropertyName("ItemDowngrade");
                writer.WriteValue(false);
            }
            if (cb.outputs != null)
            {
                writer.WritePropertyName("outputs");
                writer.WriteStartArray();
                foreach (Vector3Int i in cb.outputs)
                {
                    serializer.Serialize(writer, i);
                }
                writer.WriteEndArray();
            }
            if (cb.Time > 0)
            {
                writer.WritePropertyName("Time");
                writer.WriteValue(cb.Time);
            }
            if (cb.BonusWorkTime != 0)
            {
                writer.WritePropertyName("BonusWorkTime");
                writer.WriteValue(cb.BonusWorkTime);
            }
            if (cb.BonusQuantity > 0)
            {
                writer.WritePropertyName("BonusQuantity");
                writer.WriteValue(cb.BonusQuantity);
            }
            writer.WritePropertyName("CPocket");
            serializer.Serialize(writer, cb.CPocket);
            if (cb.Receipts != null && cb.Receipts.Count > 0)
            {
                writer.WritePropertyName("Receipts");
                serializer.Serialize(writer, cb.Receipts);
            }
            if (cb.CraftInProgress)
            {
                writer.WritePropertyName("CraftInProgress");
                writer.WriteValue(true);
            }
            // WorkTime is the one setting written unconditionally, after the pocket and recipes.
            writer.WritePropertyName("WorkTime");
            writer.WriteValue(cb.WorkTime);
            writer.WriteEndObject();
        }
        // Caches the result. Any later state change must clear PrevSaveValid, or this stale text
        // is returned.
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    /// <summary>
    /// Checks whether all of a recipe's outputs fit in the pocket without downgrade. It refuses
    /// while this pocket is the drag source or when the building appears in the newest
    /// interacted-tiles slot. Each item is checked at its quality, which defaults to 0, with sender
    /// tracking off. A passing item adds its count to receivedOnThisTick, so the check itself
    /// reserves room.
    /// </summary>
    public bool CanReceiveWithoutDowngrade(Dictionary<string, int> items, Dictionary<string, int> quality, Vector3Int from)
    {
        if (ActiveComponent.Controller.DragNDropController.SourceInited)
        {
            if (ActiveComponent.Controller.DragNDropController.Source == PocketRef)
            {
                return false;
            }
        }
        if (ActiveComponent.Model.TotalInterractedTilesInTime > 0)
        {
            if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(Coordinate))
            {
                return false;
            }
        }
        foreach (KeyValuePair<string, int> kvp in items)
        {
            int q = 0;
            if (quality.ContainsKey(kvp.Key))
            {
                q = quality[kvp.Key];
            }
            // Sets the shared key that the single-item check counts against.
            checkKey = Logic.ItemKeyFromQuality(kvp.Key, q);
            if (!CanReceiveWithoutDowngrade(kvp.Key, from, Vector3Int.zero, q, kvp.Value, false))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Blueprints accept nothing. With downgrade off, or for a key needed exactly but outside the
    /// downgrade range, the check runs at the exact quality. Otherwise the base check runs at the
    /// highest needed quality not above the incoming one. For example, a quality-2 arrival when
    /// only quality 1 is needed is checked as quality 1.
    /// </summary>
    public override bool CanReceive(string itemId, Vector3Int from, Vector3Int to, int quality = 0, int count = 1)
    {
        if (Blueprint)
        {
            return false;
        }
        checkKey = Logic.ItemKeyFromQuality(itemId, quality);
        if (!ItemDowngrade && !HasItemWithQuality.Contains(checkKey))
        {
            return false;
        }
        if (!ItemDowngrade)
        {
            return CanReceiveWithoutDowngrade(itemId, from, to, quality, count);
        }
        if (!CanReceivedWithDowngrade.Contains(checkKey) && HasItemWithQuality.Contains(checkKey))
        {
            return CanReceiveWithoutDowngrade(itemId, from, to, quality, count);
        }
        int q = quality;
        // Walks down from the incoming quality, so the first hit is the highest needed quality at
        // or below it. If nothing matches, q keeps the incoming quality.
        for (int i = quality; i >= 0; i--)
        {
            checkKey = Logic.ItemKeyFromQuality(itemId, i);
            if (HasItemWithQuality.Contains(checkKey))
            {
                q = i;
                break;
            }
        }
        return base.CanReceive(itemId, from, to, q, count);
    }
    /// <summary>
    /// Single-item acceptance that counts what this tick has already accepted. An empty id is
    /// accepted with WillReceive set to Vector3Int.down. When sender tracking is on, a sender
    /// already accepted this tick gets true again without being counted twice.
    /// </summary>
    public virtual bool CanReceiveWithoutDowngrade(string itemId, Vector3Int from, Vector3Int to, int quality = 0, int count = 1, bool addToRecieveFrom = true)
    {
        this.itemId = itemId;
        if (itemId == string.Empty)
        {
            WillReceive = Vector3Int.down;
            return true;
        }
        if (ActiveComponent.Controller.DragNDropController.SourceInited)
        {
            if (ActiveComponent.Controller.DragNDropController.Source == PocketRef)
            {
                return false;
            }
        }
        if (addToRecieveFrom)
        {
            if (receivedFrom.Contains(from))
            {
                return true;
            }
        }
        itemQuality = quality;
        crCanReceiveWithoutDowngrade = false;

        // Outside EndTick, the pocket is asked about the requested count plus what was already
        // accepted under checkKey this tick. For example, 3 already accepted plus 2 requested
        // means asking for room for 5. In EndTick only the requested count is checked.
        if (ActiveComponent.Model.CurTickState != TickState.EndTick)
        {
            int count_in_ReceivedOnThisTickCount = 0;
            receivedOnThisTick.TryAdd(checkKey, 0);
            if (receivedOnThisTick.ContainsKey(checkKey))
            {
                count_in_ReceivedOnThisTickCount = receivedOnThisTick[checkKey];
            }

            count_in_ReceivedOnThisTickCount += count;
            crCanReceiveWithoutDowngrade = CPocket.CanReceiveWithoutDowngrade(itemId, quality, count_in_ReceivedOnThisTickCount);
        }
        else
        {
            crCanReceiveWithoutDowngrade = CPocket.CanReceiveWithoutDowngrade(itemId, quality, count);
        }

        // On success the count is reserved in receivedOnThisTick under checkKey, and the sender is
        // recorded when tracking is on.
        if (crCanReceiveWithoutDowngrade)
        {
            if (addToRecieveFrom)
            {
                receivedFrom.Add(from);
            }
            if (!receivedOnThisTick.ContainsKey(checkKey))
            {
                receivedOnThisTick.TryAdd(checkKey, count);
            }
            else
            {
                receivedOnThisTick[checkKey] += count;
            }
        }
        return crCanReceiveWithoutDowngrade;
    }
    private bool crCanReceiveWithoutDowngrade = false;
    /// <summary>
    /// Cache set by the first IsCraftable call on a non-null recipe, which records whether that
    /// recipe had no inputs.
    /// </summary>
    private bool inputsChecked = false;
    private bool noInputs = false;
    /// <summary>
    /// Looks the id up in the craft recipes, then the collect recipes. A found recipe is cloned and
    /// placed first, followed by the existing non-null recipes. An unknown id only drops null
    /// entries. Pocket requirements are then recomputed for the base plus extra size.
    /// </summary>
    public virtual void AddReciept(string id)
    {
        PrevSaveValid = false;
        List<Receipt> rr = new List<Receipt>();
        Receipt receipt = ActiveComponent.StaticData.CraftReceipts.Find(r => r.Id == id);
        if (receipt == null)
        {
            receipt = ActiveComponent.StaticData.CollectReceipts.Find(r => r.Id == id);
        }
        if (receipt != null)
        {
            rr.Add(Logic.Clone<Receipt>(receipt));
        }

        foreach (Receipt i in Receipts)
        {
            if (i != null)
            {
                rr.Add(i);
            }
        }
        Receipts = rr;
        CPocket.UpdateRecieptRequirements(Receipts, Data.PocketSize + ExtraPocketSize);
    }
    /// <summary>
    /// Stores the given list itself as Receipts.
    /// </summary>
    public CraftBuilding(List<Receipt> receipts)
    {
        PrevSaveValid = false;
        this.Receipts = receipts;
    }
    /// <summary>
    /// In multithreaded mode the counts are zeroed but the keys stay, so the key set seeded by
    /// FillReceiveTick is not structurally changed. Otherwise the dictionary is cleared outright.
    /// </summary>
    public override void ReceivedOnThisTickClear()
    {
        if (ActiveComponent.Model.GlobalData.MultiThreading)
        {
            // ToList snapshots the keys because values are assigned while looping.
            foreach (string key in receivedOnThisTick.Keys.ToList())
            {
                receivedOnThisTick[key] = 0;
            }
        }
        else
        {
            receivedOnThisTick.Clear();
        }
    }
    /// <summary>
    /// Rebuilds the recipes only when no building data exists yet or an update is forced. The
    /// upgrade bonuses and the work time are recomputed on every call.
    /// </summary>
    public override void Init(BuildingData data)
    {
        bool recieptsAdded = false;
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            BData = Logic.Clone<BuildingData>(data);
            // Each recipe id of the work logic for the current BuildingState is added if it is
            // missing, looked up in the craft recipes and then the collect recipes.
            foreach (string i in BData.WorkLogics[BuildingState])
            {
                Receipt rt = Receipts.Find(j => i == j.Id);

                if (rt == null)
                {
                    rt = ActiveComponent.StaticData.CraftReceipts.Find(j => j.Id == i);
                    if (rt == null)
                    {
                        rt = ActiveComponent.StaticData.CollectReceipts.Find(j => j.Id == i);
                    }
                    Receipts.Add(Logic.Clone<Receipt>(rt));
                }
            }
            // Replaces every recipe with a fresh Logic.Clone of its static definition, carrying
            // over only the Paused flag.
            for (int i = 0; i < Receipts.Count; i++)
            {
                Receipt f = ActiveComponent.StaticData.CraftReceipts.Find(j => j.Id == Receipts[i].Id);
                if (f == null)
                {
                    f = ActiveComponent.StaticData.CollectReceipts.Find(j => j.Id == Receipts[i].Id);
                }
                f = Logic.Clone<Receipt>(f);
                f.Paused = Receipts[i].Paused;
                Receipts[i] = f;
            }

            recieptsAdded = true;
            if (ActiveComponent.Model != null && ActiveComponent.Model.CurrentData != null && ActiveComponent.StaticData != null && Receipts != null)
            {
                List<Receipt> rr = new List<Receipt>();
                // Researched upgrades for this building type can add an ExtraRecipe. New ones go
                // into rr, ahead of the existing recipes. Existing ones are replaced from the
                // craft table with their pause kept, and CurrentReceipt is repointed if it was
                // that recipe.
                foreach (var u in ActiveComponent.Model.CurrentData.Upgrades)
                {
                    if (u.IsResearched())
                    {
                        if (u.ParentId == Data.Id)
                        {
                            if (!string.IsNullOrEmpty(u.ExtraRecipe))
                            {
                                int index = Receipts.FindIndex(r => r.Id == u.ExtraRecipe);
                                if (index < 0)
                                {
                                    rr.Add(Logic.Clone<Receipt>(ActiveComponent.StaticData.CraftReceipts.Find(r => r.Id == u.ExtraRecipe)));
                                }
                                else
                                {
                                    Receipt cr = Logic.Clone<Receipt>(ActiveComponent.StaticData.CraftReceipts.Find(r => r.Id == u.ExtraRecipe));
                                    cr.Paused = Receipts[index].Paused;
                                    Receipts[index] = cr;
                                    if (CurrentReceipt != null && CurrentReceipt.Id == Receipts[index].Id)
                                    {
                                        CurrentReceipt = Receipts[index];
                                        PrevSaveValid = false;
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (Receipt i in Receipts)
                {
                    rr.Add(i);
                }
                Receipts = rr;
                // Null entries are removed, and i-- revisits the slot the next element shifted
                // into. Recipes found in the craft table are replaced by a fresh clone.
                for (int i = 0; i < Receipts.Count; i++)
                {
                    if (Receipts[i] != null)
                    {

                        Receipt rr1 = ActiveComponent.StaticData.CraftReceipts.Find(r => r.Id == Receipts[i].Id);
                        if (rr1 != null)
                        {
                            Receipts[i] = Logic.Clone<Receipt>(rr1);
                        }
                    }
                    else
                    {
                        Receipts.RemoveAt(i);
                        i--;
                    }
                }
                PrevSaveValid = false;
            }

            // Repoints the current recipe to the instance in the rebuilt list by Id. It becomes
            // null if that recipe is gone.
            if (CurrentReceipt != null)
            {
                CurrentReceipt = Receipts.Find(i => i.Id == CurrentReceipt.Id);
            }

            CPocket.UpdateRecieptRequirements(Receipts, Data.PocketSize + ExtraPocketSize);
            RecalcLowerItemQuality();
        }

        // Seeds receivedOnThisTick keys for the first output item and for each input item, from
        // the recipe's quality up to 2. For example, an input at quality 1 seeds the keys for
        // qualities 1 and 2.
        foreach (Receipt r in Receipts)
        {
            string fkey = new List<string>(r.Output.Keys)[0];
            if (Logic.IsItem(fkey))
            {
                for (int i = r.OutputQuality[fkey]; i < 3; i++)
                {
                    receivedOnThisTick.TryAdd(Logic.ItemKeyFromQuality(fkey, i), 0);
                }
            }
            foreach (KeyValuePair<string, int> kvp in r.Input)
            {
                if (Logic.IsItem(kvp.Key))
                {
                    for (int i = r.InputQuality[kvp.Key]; i < 3; i++)
                    {
                        receivedOnThisTick.TryAdd(Logic.ItemKeyFromQuality(kvp.Key, i), 0);
                    }
                }
            }
        }
        // Falls back to the first recipe, so Receipts must not be empty here.
        if (CurrentReceipt == null)
        {
            CurrentReceipt = Receipts[0];
            PrevSaveValid = false;
        }
        // The bonuses are reset and summed from scratch each time, so repeated Init calls do not
        // stack them. For pocket size, only positive ExtraSize values count.
        BonusWorkTime = 0;
        foreach (BuildingUpgrade u in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (u.IsResearched())
            {
                if (u.ParentId == Data.Id)
                {
                    BonusWorkTime += u.ExtraCraftTime;
                }
            }
        }
        BonusQuantity = 0;
        foreach (BuildingUpgrade u in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (u.IsResearched())
            {
                if (u.ParentId == Data.Id)
                {
                    BonusQuantity += u.ExtraQuantity;
                }
            }
        }
        ExtraPocketSize = 0;
        foreach (BuildingUpgrade u in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (u.IsResearched())
            {
                if (u.ParentId == Data.Id)
                {
                    if (u.ExtraSize > 0)
                    {
                        ExtraPocketSize += u.ExtraSize;
                    }
                }
            }
        }
        // Pocket requirements are recomputed again because ExtraPocketSize may have changed above,
        // but only when the recipes were rebuilt in this call.
        if (recieptsAdded)
        {
            CPocket.UpdateRecieptRequirements(Receipts, Data.PocketSize + ExtraPocketSize);
        }
        if (CurrentReceipt != null)
        {
            // For example, a recipe Time of 6 with BonusWorkTime of 2 gives a WorkTime of 8 for
            // both Data and this building.
            Data.WorkTime = CurrentReceipt.Time + BonusWorkTime;
            Data.PrevSaveValid = false;
            this.WorkTime = Data.WorkTime;
        }
    }
    /// <summary>
    /// Rebuilds both quality lists from the unpaused recipes; paused ones are ignored. For example,
    /// inputs at qualities 1 and 2 give exact keys for 1 and 2 and a downgrade range of 1 to 2.
    /// Output keys are added to the exact list only, after the range is built.
    /// </summary>
    public void RecalcLowerItemQuality()
    {
        PrevSaveValid = false;
        CanReceivedWithDowngrade.Clear();
        HasItemWithQuality.Clear();
        HasItemWithQuality = new List<string>();
        List<string> usedItems = new List<string>();
        foreach (Receipt r in Receipts)
        {
            if (!r.Paused)
            {
                foreach (KeyValuePair<string, int> input in r.Input)
                {
                    if (Logic.IsItem(input.Key))
                    {
                        string key = Logic.ItemKeyFromQuality(input.Key, r.InputQuality[input.Key]);
                        if (!HasItemWithQuality.Contains(key))
                        {
                            HasItemWithQuality.Add(key);
                            usedItems.TryAdd(input.Key);
                        }
                    }
                }
            }
        }
        foreach (string item in usedItems)
        {
            int minQuality = 0;
            // Qualities 0 through 2 are scanned, and the lowest one needed becomes the bottom of
            // the accepted range.
            for (int i = 0; i < 3; i++)
            {
                string key = Logic.ItemKeyFromQuality(item, i);
                if (HasItemWithQuality.Contains(key))
                {
                    minQuality = i;
                    break;
                }
            }
            for (int i = minQuality; i < 3; i++)
            {
                CanReceivedWithDowngrade.Add(Logic.ItemKeyFromQuality(item, i));
            }
        }
        // Turns downgrading off when no input item exists. Nothing in this method turns it back
        // on.
        if (CanReceivedWithDowngrade.Count == 0)
        {
            ItemDowngrade = false;
        }
        foreach (Receipt r in Receipts)
        {
            if (!r.Paused)
            {
                foreach (KeyValuePair<string, int> p in r.Output)
                {
                    if (Logic.IsItem(p.Key))
                    {
                        string key = Logic.ItemKeyFromQuality(p.Key, r.OutputQuality[p.Key]);
                        if (!HasItemWithQuality.Contains(key))
                        {
                            HasItemWithQuality.Add(key);
                        }
                    }
                }
            }
        }
        CPocket.UpdateRecieptRequirements(Receipts, Data.PocketSize + ExtraPocketSize);
    }
    /// <summary>
    /// A null recipe is never craftable. The no-input cache describes the first recipe ever
    /// checked. Later recipes without inputs return true only when that cache is set; other recipes
    /// go to Logic.IsCraftable against the pocket.
    /// </summary>
    protected virtual bool IsCraftable(Receipt receipt)
    {
        if (receipt == null)
        {
            return false;
        }
        if (noInputs && (receipt.Input == null || receipt.Input.Count == 0))
        {
            return true;
        }
        if (!inputsChecked)
        {
            inputsChecked = true;
            if (receipt.Input == null || receipt.Input.Count == 0)
            {
                noInputs = true;
                return true;
            }
        }
        return Logic.IsCraftable(receipt, CPocket);
    }
    /// <summary>
    /// Increments the first produce-item quest whose key equals the first item's id by the number
    /// of items, then stops. items must be non-empty whenever any quest exists.
    /// </summary>
    protected void TryAddItemsToQuest(List<ItemData> items)
    {
        PrevSaveValid = false;
        if (ActiveComponent.Model.CurrentData.Quests.Count > 0)
        {
            foreach (Quest q in ActiveComponent.Model.CurrentData.Quests)
            {
                if (q.IsProduceItem())
                {
                    if (q.Key == items[0].Id)
                    {
                        q.Inc(items.Count);
                        ActiveComponent.Model.QuestsUpdated = true;
                        return;
                    }
                }
            }
        }
    }
    /// <summary>
    /// A null item cannot be sent. The building also cannot send while it appears in either of the
    /// two newest interacted-tiles slots, one more slot than the receive check looks at.
    /// </summary>
    public override bool CanSendItem(Vector3Int o, ItemData itemData)
    {
        if (itemData == null)
        {
            return false;
        }
        if (ActiveComponent.Model.TotalInterractedTilesInTime > 0)
        {
            if (ActiveComponent.Model.InterractedInLastTicks[0].Contains(Coordinate))
            {
                return false;
            }
            if (ActiveComponent.Model.InterractedInLastTicks[1].Contains(Coordinate))
            {
                return false;
            }
        }
        return base.CanSendItem(o, itemData);
    }
    /// <summary>
    /// Seeds the per-tick receive keys after the base restore, since loaded recipes may differ from
    /// those seen by Init.
    /// </summary>
    public override void InitAfterLoad()
    {
        base.InitAfterLoad();
        this.FillReceiveTick();
    }
    protected bool filledReceiveTick = false;
    /// <summary>
    /// Same key seeding as at the end of Init, but it skips null recipes and does nothing when
    /// there is no list.
    /// </summary>
    public void FillReceiveTick()
    {
        if (Receipts == null)
        {
            return;
        }
        foreach (Receipt r in Receipts)
        {
            if (r != null)
            {
                string fkey = new List<string>(r.Output.Keys)[0];
                if (Logic.IsItem(fkey))
                {
                    for (int i = r.OutputQuality[fkey]; i < 3; i++)
                    {
                        receivedOnThisTick.TryAdd(Logic.ItemKeyFromQuality(fkey, i), 0);
                    }
                }
                foreach (KeyValuePair<string, int> kvp in r.Input)
                {
                    if (Logic.IsItem(kvp.Key))
                    {
                        for (int i = r.InputQuality[kvp.Key]; i < 3; i++)
                        {
                            receivedOnThisTick.TryAdd(Logic.ItemKeyFromQuality(kvp.Key, i), 0);
                        }
                    }
                }
            }
        }
        filledReceiveTick = true;
    }
    /// <summary>
    /// Runs in this order: territory gate, reset the finished flag, check for recipes, seed keys
    /// once, early exit, send at most one item, then either finish the running craft or start one.
    /// A nonzero territory value at this coordinate skips the whole tick.
    /// </summary>
    public override void StartTick()
    {
        if (ActiveComponent.Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0)
        {
            return;
        }
        FinishedWorkingThisTick = false;
        if (Receipts == null || Receipts.Count == 0)
        {
            return;
        }
        if (!filledReceiveTick)
        {
            FillReceiveTick();
            filledReceiveTick = true;
        }
        CanSend = false;
        // The only recipe needs inputs and the pocket is empty, so nothing can be crafted. The
        // flag drops but Time is kept.
        if (CPocket.IsEmpty() && Receipts[0].Input.Count > 0 && Receipts.Count == 1)
        {
            CraftInProgress = false;
            PrevSaveValid = false;
            return;
        }
        tf = false;
        // Each recipe's outputs are tried at the recipe's quality, and the first item the first
        // output tile can take is sent. At most one item leaves per tick.
        foreach (Receipt r in Receipts)
        {
            if (r != null)
            {
                foreach (string i in r.Output.Keys)
                {
                    int q = 0;
                    if (r.OutputQuality.ContainsKey(i))
                    {
                        q = r.OutputQuality[i];
                    }
                    if (CPocket.Count(i, q) > 0 && outputs != null)
                    {
                        bufIt = CPocket.PeekItem(i, q);
                        if (CanSendItem(outputs[0], bufIt))
                        {
                            CanSend = true;
                            SendItemKey = bufIt.Id;
                            SendItemQuality = bufIt.Quality;
                            SendItem(outputs[0], bufIt);
                            tf = true;
                            PrevSaveValid = false;
                            break;
                        }
                    }
                }
                if (tf)
                {
                    break;
                }
            }
        }
        if (CraftInProgress)
        {
            // Time and the flag are reset before craftability is checked. If the inputs are gone
            // by now, the finished cycle produces nothing.
            if (Time >= Data.WorkTime)
            {
                PrevSaveValid = false;
                Time = 0;
                CraftInProgress = false;
                if (IsCraftable(CurrentReceipt))
                {
                    if (Logic.IsItem(new List<string>(CurrentReceipt.Output.Keys)[0]))
                    {
                        // Item recipes craft only if all outputs fit. Each result pair is used as
                        // a count in First and a quality in Second. The finished flag is set even
                        // when the fit check failed and nothing was crafted.
                        if (CanReceiveWithoutDowngrade(CurrentReceipt.Output, CurrentReceipt.OutputQuality, Coordinate))
                        {
                            itemsBuf = Logic.Craft(CurrentReceipt, CPocket, BonusQuantity);
                            foreach (var kvp in CurrentReceipt.Input)
                            {
                                Logic.RegisterUsedInCraftingItem(kvp.Key, kvp.Value);
                            }
                            foreach (var kvp in itemsBuf)
                            {
                                CPocket.AddItems(kvp.Key, kvp.Value.Second, kvp.Value.First);
                                Logic.RegisterCraftedItem(kvp.Key, kvp.Value.Second, kvp.Value.First);
                                ActiveComponent.Model.CurrentData.TotalItemsCraftedWithQuality[kvp.Key][kvp.Value.Second] += kvp.Value.First;
                            }
                        }
                        FinishedWorkingThisTick = true;
                    }
                    else
                    {
                        FinishedWorkingThisTick = false;
                        foreach (string name in CurrentReceipt.Output.Keys)
                        {
                            if (!ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(name))
                            {
                                ActiveComponent.Model.CurrentData.CraftedBuildings.Add(name, 0);
                            }
                            ActiveComponent.Model.CurrentData.CraftedBuildings[name] += CurrentReceipt.Output[name];
                            if (Logic.GetCraftableObject(name) != null)
                            {
                                ActiveComponent.Model.CurrentData.TotalBuildingsCrafted[name] += CurrentReceipt.Output[name];
                            }
                            FinishedWorkingThisTick = true;
                        }
                        if (FinishedWorkingThisTick)
                        {
                            foreach (KeyValuePair<string, int> kvp in CurrentReceipt.Input)
                            {
                                CPocket.RemoveItems(kvp.Key, CurrentReceipt.InputQuality[kvp.Key], kvp.Value);
                            }
                            ActiveComponent.Model.UpdateCraftingBuildings = true;
                        }
                    }
                }
            }
        }
        else
        {
            // Scans unpaused recipes in list order. If an item recipe's outputs do not fit, the
            // whole scan stops and later recipes are not tried. The fit check also reserves counts
            // for this tick.
            PrevSaveValid = false;
            foreach (Receipt i in Receipts)
            {
                if (!i.Paused)
                {
                    string key = new List<string>(i.Output.Keys)[0];
                    if (Logic.IsItem(key))
                    {
                        if (!CanReceiveWithoutDowngrade(i.Output, i.OutputQuality, Coordinate))
                        {
                            return;
                        }
                        if (IsCraftable(i))
                        {
                            CurrentReceipt = i;
                            Data.PrevSaveValid = false;
                            Data.WorkTime = CurrentReceipt.Time + BonusWorkTime;
                            this.WorkTime = Data.WorkTime;
                            CraftInProgress = true;
                            foreach (string o in i.Output.Keys)
                            {
                                OnCraftStarted(o);
                            }
                            break;
                        }
                    }
                    else
                    {
                        if (Logic.IsBuilding(key))
                        {
                            if (ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(key))
                            {
                                // Building recipes stop the scan once their crafted count reaches
                                // MaxCraft plus ExtraPocketSize. For example, a MaxCraft of 3 with
                                // 1 extra stops at 4.
                                if (ActiveComponent.Model.CurrentData.CraftedBuildings[key] >= i.MaxCraft + ExtraPocketSize)
                                {
                                    break;
                                }
                            }
                        }
                        if (IsCraftable(i))
                        {
                            CurrentReceipt = i;
                            Data.WorkTime = i.Time + BonusWorkTime;
                            this.WorkTime = Data.WorkTime;
                            CraftInProgress = true;
                            foreach (string o in i.Output.Keys)
                            {
                                OnCraftStarted(o);
                            }
                            break;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Work time of zero or less means no progress is made. Otherwise Time advances one step per
    /// EndTick, clamped to Data.WorkTime. With a WorkTime of 3, the craft finishes in the StartTick
    /// after the third EndTick.
    /// </summary>
    public override void EndTick()
    {
        if (Data.WorkTime <= 0)
        {
            return;
        }
        if (CraftInProgress)
        {
            PrevSaveValid = false;
            Time = Mathf.Clamp(Time + 1, 0, Data.WorkTime);
        }
    }
}
