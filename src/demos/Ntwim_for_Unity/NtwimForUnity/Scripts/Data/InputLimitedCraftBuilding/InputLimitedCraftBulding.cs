/*
 * Runs a crafting building whose recipes are fed by neighbouring map tiles (resource buildings,
 * plain buildings, biomes, collect biomes) and, when any recipe needs items, by stock held in its
 * pocket. Init rebuilds the recipe list from static data and researched upgrades, then sums the
 * upgrade bonuses. StartTick first pushes at most one finished item to the first output. It then
 * either completes a running craft, consuming one map source and filling the pocket, or starts the
 * first unpaused craftable recipe. EndTick advances Time toward WorkTime. ToJson caches its output
 * in prevSave, so every state change must clear PrevSaveValid.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Json.NET serialization of this type goes through GlobalSettings.JsonManualConverter instead of
/// default reflection-based handling.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
class InputLimitedCraftBulding : CraftBuilding
{
    /// <summary>
    /// True for fishing piers, the concrete maker and collect-type buildings; TerritorySensitive
    /// below applies the same three-way test.
    /// </summary>
    public override bool TerraformSensitive()
    {
        return Data.Type == "FISHING_PIER" || Data.Id == "CONCRETE_MAKER" || Data.Type == "COLLECT"; 
    }
    public override bool TerritorySensitive()
    {
        return Data.Type == "FISHING_PIER" || Data.Id == "CONCRETE_MAKER" || Data.Type == "COLLECT"; 
    }
    /// <summary>
    /// Clearing ReceiptTimeRecalculated on every recipe forces RecalcRecieptTime to call
    /// Logic.GetResultTimeForReceipt again instead of reusing LastRecieptTime. Without this, a
    /// terrain change would leave stale craft times cached. The parameterless call recomputes only
    /// CurrentReceipt; the other recipes refresh lazily when IsCraftable probes them.
    /// </summary>
    public override void RecalcTerraformChange()
    {
        foreach (var reciept in Receipts)
        {
            reciept.ReceiptTimeRecalculated = false;
        }
        RecalcRecieptTime();
        PrevSaveValid = false;
    }

    /// <summary>
    /// Fraction of the current craft done, e.g. Time 3 with WorkTime 12 gives 0.25. While WorkTime
    /// holds the int.MaxValue "cannot craft" value, this is effectively 0.
    /// </summary>
    public override float GetProgress()
    {
        return ((float)Time) / WorkTime;
    }

    /// <summary>
    /// A new recipe may bring new input keys, so InputBioms is rebuilt. Clearing
    /// biomAndItemInputChecked makes the next IsCraftable rescan all recipes for biome and item
    /// inputs.
    /// </summary>
    public override void AddReciept(string id)
    {
        base.AddReciept(id);
        UpdateInputBioms();
        biomAndItemInputChecked = false;
    }

    /// <summary>
    /// The full rebuild runs only on the first Init (BData still null) or when the controller
    /// forces a data refresh; hard records that it ran, so pocket requirements are reset only then.
    /// The bonus sums and the work time are recomputed on every call.
    /// </summary>
    public override void Init(BuildingData data)
    {
        bool hard = false;
        if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
        {
            BData = Logic.Clone<BuildingData>(data);
            // Removes null entries; i is decremented so the element that shifts into slot i is not
            // skipped.
            for (int i = 0; i < Receipts.Count; i++)
            {
                if (Receipts[i] == null)
                {
                    Receipts.RemoveAt(i);
                    i--;
                }
            }
            // Adds every recipe id listed for the current BuildingState that the building lacks,
            // looking first in CraftReceipts and then in CollectReceipts. A clone is stored so
            // per-building fields such as Paused and the cached time never touch the static
            // definition.
            foreach (var recipe in BData.WorkLogics[BuildingState])
            {
                if (recipe == null)
                {
                    continue;
                }
                var r = Receipts.Find(j => j != null && recipe == j.Id);
                if (r == null)
                {
                    r = ActiveComponent.StaticData.CraftReceipts.Find(i => i.Id == recipe);
                    if (r == null)
                    {
                        r = ActiveComponent.StaticData.CollectReceipts.Find(i => i.Id == recipe);
                    }
                    Receipts.Add(Logic.Clone(r));
                }
            }
            // Researched upgrades of this building that grant an ExtraRecipe are merged in. A
            // missing recipe is queued in oldRecieptList ahead of the existing ones. A present one
            // is replaced by a fresh static clone that keeps its Paused flag, and CurrentReceipt
            // is re-pointed if it referred to the replaced object.
            if (ActiveComponent.Model != null && ActiveComponent.Model.CurrentData != null
                && ActiveComponent.StaticData != null 
                && Receipts != null)
            {
                var oldRecieptList = new List<Receipt>();
                foreach (var u in ActiveComponent.Model.CurrentData.Upgrades)
                {
                    if (u.IsResearched() && u.ParentId == Data.Id
                        && !string.IsNullOrEmpty(u.ExtraRecipe))
                    {
                        int recipeNum = Receipts.FindIndex((Receipt r) => { return r.Id == u.ExtraRecipe; });
                        if (recipeNum < 0)
                        {
                            oldRecieptList.Add(Logic.Clone(ActiveComponent.StaticData.CollectReceipts.Find((Receipt r) => { return r.Id == u.ExtraRecipe; })));
                        }
                        else
                        {
                            var newReceipt = Logic.Clone(ActiveComponent.StaticData.CollectReceipts.Find((Receipt r) => { return r.Id == u.ExtraRecipe; }));
                            newReceipt.Paused = Receipts[recipeNum].Paused;
                            Receipts[recipeNum] = newReceipt;
                            if (CurrentReceipt != null && CurrentReceipt.Id == Receipts[recipeNum].Id)
                            {
                                CurrentReceipt = Receipts[recipeNum];
                                PrevSaveValid = false;
                            }
                        }
                    }
                }
                // Existing non-null recipes are appended after any newly granted ones, so upgrade
                // recipes come first in the list. Order matters: StartTick starts the first
                // unpaused craftable recipe, and Init falls back to Receipts[0].
                foreach (var r in Receipts)
                {
                    if (r != null)
                    {
                        oldRecieptList.Add(r);
                    }
                }
                Receipts = oldRecieptList;
            }
            // Each remaining recipe is replaced by a fresh clone from CollectReceipts, keeping
            // only its Paused flag. Any id missing from CollectReceipts is removed, so after this
            // pass only collect recipes survive, even ones first found in CraftReceipts.
            for (int i = 0; i < Receipts.Count; i++)
            {
                var newReceipt = ActiveComponent.StaticData.CollectReceipts.Find(r => r.Id == Receipts[i].Id);
                if (newReceipt == null)
                {
                    Receipts.RemoveAt(i);
                    i--;
                }
                else
                {
                    newReceipt = Logic.Clone<Receipt>(newReceipt);
                    newReceipt.Paused = Receipts[i].Paused;
                    Receipts[i] = newReceipt;
                }
            }
            // Seeds a receive counter for the first output key of each recipe at its output
            // quality. TryAdd leaves counters that already exist untouched.
            foreach (var r in Receipts)
            {
                string key = r.Output.Keys.ToList()[0];
                if (Logic.IsItem(key))
                {
                    receivedOnThisTick.TryAdd(Logic.ItemKeyFromQuality(key, r.OutputQuality[key]), 0);
                }
            }
            hard = true;
            // Re-binds CurrentReceipt to the rebuilt clone with the same Id. It becomes null if
            // that recipe was dropped, which triggers the fallback below.
            if (CurrentReceipt != null)
            {
                CurrentReceipt = Receipts.Find(i => (i.Id == CurrentReceipt.Id));
            }
            RecalcLowerItemQuality();
            UpdateInputBioms();
        }
        // Falls back to the first recipe, so Receipts must hold at least one entry at this point.
        if (CurrentReceipt == null)
        {
            CurrentReceipt = Receipts[0];
        }
        // Each bonus is reset to zero and re-summed over researched upgrades whose ParentId is
        // this building, so repeated Init calls do not accumulate. For example, ExtraCraftTime
        // values of 2 and 3 give a BonusWorkTime of 5.
        BonusWorkTime = 0;
        foreach (var u in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (u.IsResearched() && u.ParentId == Data.Id)
            {
                BonusWorkTime += u.ExtraCraftTime;
            }
        }
        BonusQuantity = 0;
        foreach (var u in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (u.IsResearched() && u.ParentId == Data.Id)
            {
                BonusQuantity += u.ExtraQuantity;
            }
        }
        ExtraPocketSize = 0;
        foreach (var u in ActiveComponent.Model.CurrentData.Upgrades)
        {
            if (u.IsResearched() && u.ParentId == Data.Id)
            {
                ExtraPocketSize += u.ExtraSize;
            }
        }
        // Pocket capacity passed on is the base size plus the upgrade bonus, e.g. a PocketSize of
        // 10 and an ExtraPocketSize of 4 give 14.
        if (hard)
        {
            CPocket.UpdateRecieptRequirements(Receipts, BData.PocketSize + ExtraPocketSize);
        }
        // The recalculated time is mirrored into Data.WorkTime, and Data's own cached save is
        // invalidated so it picks up the new value.
        if (CurrentReceipt != null)
        {
            RecalcRecieptTime(CurrentReceipt);
            Data.WorkTime = WorkTime;
            Data.PrevSaveValid = false;
        }
        // For each recipe, registers counters for every quality from the recipe's level up to 2,
        // for the output item and for each item input. For example, an output quality of 1
        // registers qualities 1 and 2.
        foreach (var r in Receipts)
        {
            string recieptKey = r.Output.Keys.ToList()[0];
            if (Logic.IsItem(recieptKey))
            {
                for (int q = r.OutputQuality[recieptKey]; q < 3; q++)
                {
                    receivedOnThisTick.TryAdd(Logic.ItemKeyFromQuality(recieptKey, q), 0);
                }
            }
            foreach (var i in r.Input)
            {
                if (Logic.IsItem(i.Key))
                {
                    for (int q = r.InputQuality[i.Key]; q < 3; q++)
                    {
                        receivedOnThisTick.TryAdd(Logic.ItemKeyFromQuality(i.Key, q), 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the cached string while PrevSaveValid holds. Otherwise it writes the object by hand
    /// and caches the result. CurrentReceipt, BData, Coordinate, tiles, inputs, outputs, CPocket,
    /// Receipts and WorkTime are always written; the other fields appear only when they differ from
    /// their resting value. Any method that changes written state must clear PrevSaveValid, or this
    /// returns a stale snapshot.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if(PrevSaveValid)
        {
            return prevSave;
        }
        var building = this;

        StringWriter stringWriter = new StringWriter();
        JsonTextWriter writer = new JsonTextWriter(stringWriter);
        writer.WriteStartObject();
        // The "$type" property uses Json.NET's type-name convention, with the class and assembly
        // name, so a loader can tell which building class to recreate.
        writer.WritePropertyName("$type");
        writer.WriteValue("InputLimitedCraftBulding, Assembly-CSharp");
        writer.WritePropertyName("CurrentReceipt");
        serializer.Serialize(writer, building.CurrentReceipt);
        if (building.Blueprint)
        {
            writer.WritePropertyName("Blueprint");
            writer.WriteValue(true);
        }
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, building.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, building.Coordinate);
        if (building.Angle > 0)
        {
            writer.WritePropertyName("Angle");
            writer.WriteValue(building.Angle);
        }
        if (building.Locked)
        {
            writer.WritePropertyName("Locked");
            writer.WriteValue(true);
        }
        if (building.LockedInEditor)
        {
            writer.WritePropertyName("LockedInEditor");
            writer.WriteValue(true);
        }
        if (building.BuildingState > 0)
        {
            writer.WritePropertyName("BuildingState");
            writer.WriteValue(building.BuildingState);
        }
        if (building.CanReceivedWithDowngrade.Count > 0)
        {
            writer.WritePropertyName("CanReceivedWithDowngrade");
            serializer.Serialize(writer, building.CanReceivedWithDowngrade);
        }
        if (building.HasItemWithQuality.Count > 0)
        {
            writer.WritePropertyName("HasItemWithQuality");
            serializer.Serialize(writer, building.HasItemWithQuality);
        }
        // ItemDowngrade is the inverse case: only a false value is written.
        if (!building.ItemDowngrade)
        {
            writer.WritePropertyName("ItemDowngrade");
            writer.WriteValue(false);
        }
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (var v in building.tiles)
        {
            serializer.Serialize(writer, v);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("inputs");
        writer.WriteStartArray();
        foreach (var v in building.inputs)
        {
            serializer.Serialize(writer, v);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("outputs");
        writer.WriteStartArray();
        foreach (var v in building.outputs)
        {
            serializer.Serialize(writer, v);
        }
        writer.WriteEndArray();
        if (building.Time > 0)
        {
            writer.WritePropertyName("Time");
            writer.WriteValue(building.Time);
        }
        writer.WritePropertyName("CPocket");
        serializer.Serialize(writer, building.CPocket);
        writer.WritePropertyName("Receipts");
        serializer.Serialize(writer, building.Receipts);
        if (building.CraftInProgress)
        {
            writer.WritePropertyName("CraftInProgress");
            writer.WriteValue(true);
        }
        writer.WritePropertyName("WorkTime");
        writer.WriteValue(building.WorkTime);
        // BonusWorkTime is written for any nonzero value, negatives included, whereas Angle,
        // BuildingState, Time and ExtraPocketSize are written only when positive.
        if (building.BonusWorkTime != 0)
        {
            writer.WritePropertyName("BonusWorkTime");
            writer.WriteValue(building.BonusWorkTime);
        }
        if (building.ExtraPocketSize > 0)
        {
            writer.WritePropertyName("ExtraPocketSize");
            writer.WriteValue(building.ExtraPocketSize);
        }
        writer.WriteEndObject();
        // The string is cached together with the valid flag, so the next call returns it until
        // some state change clears the flag.
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Scratch values reused across calls: timeBuf by RecalcRecieptTime; buf, bufX, bufY, rb and cb
    /// by IsCraftable's tile scan; itemInPocketFind by StartTick's send step. They carry no meaning
    /// between calls.
    /// </summary>
    private int timeBuf;
    private Building buf;
    private int bufX, bufY;
    private ResourceBuilding rb;
    private CollectBiom cb; 
    /// <summary>
    /// Lazily computed, building-wide flags. hasBiomInReciept is set if any recipe has a biome or
    /// collect-biome input, and hasItemInReceipt if any has an item input. They change how
    /// IsCraftable checks every recipe, not only the one that set them. AddReciept clears the
    /// checked flag.
    /// </summary>
    private bool biomAndItemInputChecked = false;
    private bool hasBiomInReciept = false;
    private bool hasItemInReceipt = false;
    private ItemData itemInPocketFind;
    /// <summary>
    /// Result of Logic.Craft keyed by item id. StartTick uses Second as the quality and First as
    /// the amount.
    /// </summary>
    private Dictionary<string, Pair<int, int>> itemsToCraft;

    /// <summary>
    /// Rebuilds the set of biomes this building's recipes can draw from. Item inputs contribute
    /// nothing. A plain biome id adds itself, and a collect biome adds every biome in its Weights.
    /// Any other key is looked up as a resource source, then as a building, and every loaded biome
    /// outside that entry's IllegalBioms is added.
    /// </summary>
    private void UpdateInputBioms()
    {
        InputBioms.Clear();
        if(Receipts != null)
        {
            foreach(var receipt in Receipts)
            {
                foreach(var input in receipt.Input)
                {
                    var item = ActiveComponent.StaticData.Items.Find(it => it.Id == input.Key);
                    if(item == null)
                    {
                        var biom = ActiveComponent.StaticData.Bioms.Find(it => it.Id == input.Key);
                        if(biom != null)
                        {
                            InputBioms.Add(input.Key);
                        }
                        else
                        {
                            var cbiom = ActiveComponent.StaticData.CollectBioms.Find(it => it.Id == input.Key);
                            if(cbiom!=null)
                            {
                                foreach(var p in cbiom.Weights)
                                {
                                    InputBioms.Add(p.Key);
                                }
                            }
                            else
                            {
                                var resourceSource = ActiveComponent.StaticData.ResourcesSources.Find(it => it.Id == input.Key);
                                List<string> illegalBioms = null;
                                if(resourceSource != null)
                                {
                                    illegalBioms = resourceSource.IllegalBioms;
                                }
                                else
                                {
                                    illegalBioms = ActiveComponent.StaticData.Buildings.Find(it => it.Id == input.Key).IllegalBioms;
                                }
                                // A null or empty IllegalBioms list allows every loaded biome.
                                foreach (var loadedBiom in ActiveComponent.StaticData.Bioms)
                                {
                                    if (illegalBioms != null && illegalBioms.Count > 0 && illegalBioms.Contains<string>(loadedBiom.Id))
                                    {
                                        continue;
                                    }
                                    InputBioms.TryAdd(loadedBiom.Id);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public InputLimitedCraftBulding(){}

    /// <summary>
    /// Clones the given list so later edits to this building's recipes, such as Paused or the
    /// cached time, do not reach the caller's list.
    /// </summary>
    public InputLimitedCraftBulding(List<Receipt> receipts)
    {
        PrevSaveValid = false;
        Receipts = Logic.Clone<List<Receipt>>(receipts);
        UpdateInputBioms();
    }
    /// <summary>
    /// Sets WorkTime for the given recipe, or for CurrentReceipt when none is passed. Every call
    /// overwrites WorkTime, including probes from IsCraftable for recipes that are not current,
    /// which is why StartTick recalculates for the chosen recipe afterwards. With no recipe at all,
    /// WorkTime becomes -1.
    /// </summary>
    public void RecalcRecieptTime(Receipt receipt = null)
    {
        PrevSaveValid = false;
        if (receipt == null)
        {
            receipt = CurrentReceipt;
        }
        if (receipt == null)
        {
            WorkTime = -1;
            return;
        }
        // The base time comes from the input tiles via Logic.GetResultTimeForReceipt and is cached
        // on the recipe until ReceiptTimeRecalculated is cleared, for example by
        // RecalcTerraformChange.
        if (!receipt.ReceiptTimeRecalculated)
        {
            timeBuf = Logic.GetResultTimeForReceipt(inputs, receipt);
            receipt.ReceiptTimeRecalculated = true;
            receipt.LastRecieptTime = timeBuf;
        }
        else
        {
            timeBuf = receipt.LastRecieptTime;
        }
        // int.MaxValue signals that the recipe cannot run. It is copied unchanged rather than
        // having the bonus added, which keeps the sentinel intact for the checks in IsCraftable
        // and StartTick.
        if (timeBuf == int.MaxValue)
        {
            WorkTime = int.MaxValue;
            return;
        }
        // Worked example: a base time of 20 with a BonusWorkTime of -5 gives a WorkTime of 15. A
        // result of 0 or less stops any running craft.
        WorkTime = timeBuf + BonusWorkTime;
        if (WorkTime <= 0)
        {
            CraftInProgress = false;
        }
    }

    /// <summary>
    /// Counts how many of the recipe's inputs are satisfied and returns true only if all of them
    /// are. A recipe with no inputs therefore passes whenever its time is not int.MaxValue. Item
    /// inputs are checked against pocket stock when any recipe uses items; everything else is
    /// matched against the tiles in inputs. If inputs is null, only input-free recipes pass.
    /// </summary>
    protected override bool IsCraftable(Receipt receipt)
    {
        if (receipt == null)
        {
            return false;
        }
        RecalcRecieptTime(receipt);
        if (WorkTime == int.MaxValue)
        {
            return false;
        }
        // The biome and item scan runs once and stays cached until AddReciept clears
        // biomAndItemInputChecked.
        if (!biomAndItemInputChecked)
        {
            biomAndItemInputChecked = true;
            foreach(var r in Receipts)
            {
                if (r != null)
                {
                    foreach (var i in r.Input)
                    {
                        if (Logic.IsBiom(i.Key) || Logic.IsCollectBiom(i.Key))
                        {
                            hasBiomInReciept = true;
                            break;
                        }
                    }
                    if (hasBiomInReciept)
                    {
                        break;
                    }
                }
            }
            foreach (var r in Receipts)
            {
                if (r != null)
                {
                    foreach (var i in r.Input)
                    {
                        if (Logic.IsItem(i.Key))
                        {
                            hasItemInReceipt = true;
                            break;
                        }
                    }
                    if (hasItemInReceipt)
                    {
                        break;
                    }
                }
            }
        }
        // Each input can add at most one to the count, because every increment in the tile scan is
        // followed by a break out of that input's tile loop.
        int passedConditions = 0;
        if (inputs != null)
        {
            buf = null;
            foreach (var input in receipt.Input)
            {
                // If no recipe uses items, item keys are also matched against tiles instead of the
                // pocket.
                if (!hasItemInReceipt || !Logic.IsItem(input.Key))
                {
                    foreach (var localInput in inputs)
                    {
                        if (Logic.IsOnMap(localInput))
                        {
                            bufX = localInput.x;
                            bufY = localInput.y;
                            // Only tiles whose territory value is 0 are considered; all other
                            // tiles are skipped for every input.
                            if (ActiveComponent.Model.CurrentData.Territories[bufX, bufY] == 0)
                            {
                                // In this branch no recipe uses biomes, so an input is met by a
                                // building on the tile whose Data.Id equals the input key.
                                if (!hasBiomInReciept)
                                {
                                    buf = Map.MapLayers[localInput.z].Buildings[bufX, bufY];
                                    if (buf != null && buf.Data.Id == input.Key)
                                    {
                                        // A resource building counts only if it has RData and is
                                        // not a tiered resource at tier 0 or below. For example,
                                        // tier 0 with MaxTier 3 is skipped and the scan moves to
                                        // the next tile, while MaxTier 0 counts at any tier.
                                        if (buf.IsResource)
                                        {
                                            rb = buf as ResourceBuilding;
                                            if (rb.RData != null && !(rb.Tier <= 0 && rb.RData.MaxTier != 0))
                                            {
                                                // With PerfectBiom set, the tile's biome must equal
                                                // it; with NotPerfectBiom set, it must differ. A
                                                // mismatch breaks out of the tile loop, so no later
                                                // tile is tried for this input.
                                                if (receipt.PerfectBiom.Length > 0)
                                                {
                                                    if (receipt.PerfectBiom != ActiveComponent.Model.CurrentData.Bioms[localInput.z][bufX, bufY])
                                                    {
                                                        break;
                                                    }
                                                    passedConditions++;
                                                    break;
                                                }
                                                else if (receipt.NotPerfectBiom.Length > 0)
                                                {
                                                    if (receipt.NotPerfectBiom == ActiveComponent.Model.CurrentData.Bioms[localInput.z][bufX, bufY])
                                                    {
                                                        break;
                                                    }
                                                    passedConditions++;
                                                    break;
                                                }
                                                else
                                                {
                                                    passedConditions++;
                                                    break;
                                                }
                                            }
                                            continue;
                                        }
                                        else
                                        {
                                            // A non-resource building with a matching id satisfies
                                            // the input at once.
                                            passedConditions++;
                                            break;
                                        }
                                    }
                                    continue;
                                }
                                else
                                {
                                    // Biome mode: plain keys are matched against buildings exactly
                                    // as above. A collect biome is met by any tile whose biome is
                                    // one of its Weights keys, and a plain biome needs an exact
                                    // biome match.
                                    if (!Logic.IsBiom(input.Key))
                                    {
                                        if (!Logic.IsCollectBiom(input.Key))
                                        {
                                            buf = Map.MapLayers[localInput.z].Buildings[bufX, bufY];
                                            if (buf != null && buf.Data.Id == input.Key)
                                            {
                                                if (buf.IsResource)
                                                {
                                                    rb = buf as ResourceBuilding;
                                                    if (rb.RData != null && !(rb.Tier <= 0 && rb.RData.MaxTier != 0))
                                                    {
                                                        if (receipt.PerfectBiom.Length > 0)
                                                        {
                                                            if (receipt.PerfectBiom != ActiveComponent.Model.CurrentData.Bioms[localInput.z][bufX, bufY])
                                                            {
                                                                break;
                                                            }
                                                            passedConditions++;
                                                            break;
                                                        }
                                                        else if (receipt.NotPerfectBiom.Length > 0)
                                                        {
                                                            if (receipt.NotPerfectBiom == ActiveComponent.Model.CurrentData.Bioms[localInput.z][bufX, bufY])
                                                            {
                                                                break;
                                                            }
                                                            passedConditions++;
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            passedConditions++;
                                                            break;
                                                        }
                                                    }
                                                    continue;
                                                }
                                                else
                                                {
                                                    passedConditions++;
                                                    break;
                                                }
                                            }
                                            continue;
                                        }
                                        else
                                        {
                                            cb = Logic.GetCollectBiom(input.Key);
                                            if (!cb.Weights.ContainsKey(ActiveComponent.Model.CurrentData.Bioms[localInput.z][bufX, bufY]))
                                            {
                                                continue;
                                            }
                                            passedConditions++;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (ActiveComponent.Model.CurrentData.Bioms[localInput.z][bufX, bufY] == input.Key)
                                        {
                                            passedConditions++;
                                            break;
                                        }
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Pocket path: the pocket count for the key at the recipe's input quality must
                    // reach the required amount. For example, needing 3 with 2 in stock fails this
                    // input.
                    if (CPocket.Count(input.Key, receipt.InputQuality[input.Key]) >= input.Value)
                    {
                        passedConditions++;
                    }
                }
            }
        }
        // Counts must match exactly, e.g. 2 of 2 inputs met returns true, while 1 of 2 returns
        // false.
        if (passedConditions == receipt.Input.Count)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Does nothing while the building's own tile has a nonzero territory value. The receive
    /// counters are filled once, on the first tick that gets past that check.
    /// </summary>
    public override void StartTick()
    {
        if (ActiveComponent.Model.CurrentData.Territories[Coordinate.x, Coordinate.y] != 0)
        {
            return;
        }
        if (!filledReceiveTick)
        {
            FillReceiveTick();
            filledReceiveTick = true;
        }
        FinishedWorkingThisTick = false;
        tf = false;
        CanSend = false;
        // Sends at most one item per tick: the first recipe output, in list order, that has pocket
        // stock and that outputs[0] can accept. tf marks that a send happened so both loops stop.
        if (!CPocket.IsEmpty())
        {
            foreach (var reciept in Receipts)
            {
                if (reciept != null)
                {
                    foreach (var j in reciept.Output.Keys)
                    {
                        // The quality defaults to 0 when the recipe has no quality entry for that
                        // output.
                        int quality = 0;
                        if (reciept.OutputQuality.ContainsKey(j))
                        {
                            quality = reciept.OutputQuality[j];
                        }
                        if (CPocket.Count(j, quality) > 0)
                        {
                            if (outputs != null)
                            {
                                itemInPocketFind = CPocket.PeekItem(j, quality);
                                if (CanSendItem(outputs[0], itemInPocketFind))
                                {
                                    CanSend = true;
                                    SendItemKey = itemInPocketFind.Id;
                                    SendItemQuality = itemInPocketFind.Quality;
                                    SendItem(outputs[0], itemInPocketFind);
                                    tf = true;
                                    PrevSaveValid = false;
                                    break;
                                }
                            }
                        }
                    }
                    if (tf)
                    {
                        break;
                    }
                }
            }
        }
        // A running craft with a WorkTime of 0 or less simply waits. One marked int.MaxValue is
        // cancelled.
        if (CraftInProgress)
        {
            if (WorkTime <= 0)
            {
                return;
            }
            if (WorkTime == int.MaxValue)
            {
                CraftInProgress = false;
                return;
            }
            // On completion, Time and CraftInProgress are reset first, and the recipe is rechecked
            // because its sources may have changed during the craft. If it is no longer craftable,
            // nothing is produced. If the output cannot be received without downgrade, nothing is
            // crafted or consumed, but FinishedWorkingThisTick is still set.
            if (Time >= WorkTime)
            {
                PrevSaveValid = false;
                Time = 0;
                CraftInProgress = false;
                if (IsCraftable(CurrentReceipt))
                {
                    if (CanReceiveWithoutDowngrade(CurrentReceipt.Output, CurrentReceipt.OutputQuality, Coordinate))
                    {
                        itemsToCraft = Logic.Craft(CurrentReceipt, CPocket, BonusQuantity);
                        foreach (var i in CurrentReceipt.Input)
                        {
                            if (Logic.IsItem(i.Key))
                            {
                                Logic.RegisterUsedInCraftingItem(i.Key, i.Value);
                            }
                        }
                        // tf now means a map source was consumed. It starts true for input-free
                        // recipes, so the scan stops at the first occupied tile without touching
                        // it.
                        tf = false;
                        if (CurrentReceipt.Input == null || CurrentReceipt.Input.Count == 0)
                        {
                            tf = true;
                        }
                        // At most one map source is consumed per craft: the first input tile
                        // holding a building whose id matches any input key. A resource above tier
                        // 0 loses one tier and is cut. A non-resource building is destroyed. A
                        // resource at tier 0 is left alone and the scan continues.
                        if (inputs != null)
                        {
                            foreach (var loc in inputs)
                            {
                                if (Logic.IsOnMap(loc.x, loc.y, loc.z))
                                {
                                    if (Map.MapLayers[loc.z].Buildings[loc.x, loc.y] != null)
                                    {
                                        foreach (var input in CurrentReceipt.Input)
                                        {
                                            if (Map.MapLayers[loc.z].Buildings[loc.x, loc.y].Data.Id == input.Key)
                                            {
                                                var r = Map.MapLayers[loc.z].Buildings[loc.x, loc.y] as ResourceBuilding;
                                                if (r != null && r.Tier > 0)
                                                {
                                                    r.ChangeTier(-1);
                                                    r.Cut(CurrentReceipt.CollectedKey);
                                                    tf = true;
                                                    break;
                                                }
                                                else if (r == null)
                                                {
                                                    ActiveComponent.Controller.MapController.TryToDestroyBuilding(Map.MapLayers[loc.z].Buildings[loc.x, loc.y], true, false, false, false, true);
                                                    tf = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (tf)
                                        {
                                            break;
                                        }
                                    }
                                    if (tf)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        // Adds each crafted output to the pocket and to the global statistics. For
                        // example, Pair(First 2, Second 1) adds 2 items at quality 1 to
                        // TotalItemsCraftedWithQuality[key][1].
                        foreach (var outp in itemsToCraft)
                        {
                            CPocket.AddItems(outp.Key, outp.Value.Second, outp.Value.First, true);
                            Logic.RegisterCraftedItem(outp.Key, outp.Value.Second, outp.Value.First);
                            ActiveComponent.Model.CurrentData.TotalItemsCraftedWithQuality[outp.Key][outp.Value.Second] += outp.Value.First;
                        }
                    }
                    FinishedWorkingThisTick = true;
                    return;
                }
            }
        }
        else
        {
            // Idle: tries recipes in list order, skipping paused ones. If an unpaused recipe's
            // output cannot be received without downgrade, the method returns without trying later
            // recipes. The first craftable one becomes current, its time is recalculated and
            // mirrored into Data, and OnCraftStarted fires once per output key. Time is not reset
            // here, since completion already zeroed it.
            PrevSaveValid = false;
            foreach (var reciept in Receipts)
            {
                if (reciept != null)
                {
                    if (!reciept.Paused)
                    {
                        if (!CanReceiveWithoutDowngrade(reciept.Output, reciept.OutputQuality, Coordinate))
                        {
                            return;
                        }
                        if (IsCraftable(reciept))
                        {
                            CurrentReceipt = reciept;
                            RecalcRecieptTime(CurrentReceipt);
                            Data.WorkTime = WorkTime;
                            Data.PrevSaveValid = false;
                            CraftInProgress = true;
                            foreach (var key in reciept.Output.Keys)
                            {
                                OnCraftStarted(key);
                            }
                            return;
                        }
                    }
                }
            }
        }

    }
    /// <summary>
    /// True if any recipe, paused ones included, passes IsCraftable. Each probe overwrites
    /// WorkTime, so afterwards it reflects the last recipe checked.
    /// </summary>
    public bool IsReadyForCraft()
    {
        foreach (var reciept in Receipts)
        {
            if (IsCraftable(reciept))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Advances the craft by one step per tick, clamped to WorkTime; completion happens in the next
    /// StartTick. For example, with WorkTime 3, Time goes 1, 2, 3, and the following StartTick
    /// finishes the craft.
    /// </summary>
    public override void EndTick()
    {
        if (WorkTime <= 0)
        {
            return;
        }
        if (CraftInProgress)
        {
            PrevSaveValid = false;
            Time = Mathf.Clamp(Time+1, 0, WorkTime);
        }
    }

    /// <summary>
    /// True when the recipe has the same Id as CurrentReceipt; CurrentReceipt must be non-null.
    /// </summary>
    bool pq(Receipt i)
    {
        return i.Id == CurrentReceipt.Id;
    }
}
