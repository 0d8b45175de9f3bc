/*
 * Models one resource tile, such as a tree, that grows through tiers and seeds copies onto free
 * neighbouring cells, and saves its own state. Init rolls the timers, and EndTick does the
 * per-tick work: it caches what the resource can do, may queue a spawn at the final tier, then
 * calls TryGrow to raise the tier or queue a replacement object. The spawn branch and TryGrow
 * share curGrowProgress, curIntProgress and fertilityAdd within one tick. Cut, ChangeTier and the
 * terrain or position hooks clear cached flags so the next EndTick recomputes them. ToJson caches
 * its text in prevSave until some mutation clears PrevSaveValid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Tilemaps;
using Newtonsoft.Json;

/// <summary>
/// Serialized by hand through ToJson, which writes only non-default fields.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class ResourceBuilding : Building
{

    public string CollectedKey = string.Empty;
    /// <summary>
    /// A value of -1 means the building has not been initialised; Init then sets it to 1, and
    /// ToJson leaves it out while it is negative.
    /// </summary>
    public float curGrowProgress = -1;
    /// <summary>
    /// Both timers are rolled once in Init from RData scaled by a random 0.8 to 1.2, so a
    /// ChangeTime of 100 becomes 80 to 120 ticks.
    /// </summary>
    public int curChangeTime = -1; // число тиков для роста тайла
    public int curSpawnTime = -1; // число тиков для размножения тайла
    /// <summary>
    /// ChangeTier keeps this between 0 and RData.MaxTier.
    /// </summary>
    public int Tier;

    /// <summary>
    /// Makes EndTick run a second growth step each tick; cleared whenever a change step fires or
    /// the tier changes.
    /// </summary>
    public bool Fertilized;

    public override BuildingData Data
    {
        get { return RData; }
    }

    public ResourceData RData;

    public bool DirtyRedraw = true;

    /// <summary>
    /// Fertility of the building's own cell, -1 until GetCurFertilityAdd first reads it from the
    /// map.
    /// </summary>
    float curFetility = -1;
    float curFertilityAdd;
    bool fertilityChanged = true;

    /// <summary>
    /// Tells EndTick whether the neighbour list is current; cleared on construction, Init, terrain
    /// change and position change.
    /// </summary>
    bool pointsPrecalculated;

    public ResourceBuilding()
    {
        pointsPrecalculated = false;
    }

    public override void DropTickStats()
    {
        Destroyed = false;
    }

    public override bool TerraformSensitive()
    {
        return true;
    }

    public override void RecalcTerraformChange()
    {
        pointsPrecalculated = false;
    }

    public override bool IsOpticCable()
    {
        return false;
    }

    public override bool CanBeHarvestedManually()
    {
        // Manual harvest is allowed only at the final tier and only when harvest resources are
        // defined.
        if (RData.MaxTier > Tier)
            return false;
        return RData.HarvestResources != null;
    }

    public override string GetTooltipName()
    {
        if (Blueprint)
            return Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT") + " - ") + Localization.TextResources.GetString(Data.Id + "_NAME");
        else if (!string.IsNullOrEmpty(RData.ChangeToObject))
        {
            // For a resource that turns into another object, progress is measured against one
            // change period, e.g. 45 of 90 ticks shows 50%.
            var progress = 100f * curGrowProgress / curChangeTime;
            var result = Localization.TextResources.GetString(Data.Id + "_NAME") + ": " + Mathf.FloorToInt(progress).ToString() + "%";
            if (Fertilized)
                result += Logic.ColorTransform("WARNING_TEXT", " (+)");
            return result;
        }
        else if (!cantGrow && Tier != RData.MaxTier && RData.MaxTier > 0)
        {
            // curGrowProgress keeps adding up across tiers, so only the fractional part of the
            // ratio is shown: 250 over 100 gives 2.5, displayed as 50%.
            var progress = curGrowProgress / curChangeTime;
            progress = progress - Mathf.FloorToInt(progress);
            progress *= 100;
            var result = Localization.TextResources.GetString(Data.Id + "_NAME") + ": " + Mathf.FloorToInt(progress).ToString() + "%";
            if (Fertilized)
                result += Logic.ColorTransform("WARNING_TEXT", " (+)");
            return result;
        }
        return Localization.TextResources.GetString(Data.Id + "_NAME");
    }

    public override void BuildingInPositionChanged(Vector3 pos)
    {
        pointsPrecalculated = false;
    }

    public void Fertilize()
    {
        Fertilized = true;
    }

    public override string ToJson(JsonSerializer serializer)
    {
        // Returns the cached text until a mutation clears PrevSaveValid.
        if (PrevSaveValid)
            return prevSave;
        var json = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("ResourceBuilding, Assembly-CSharp");
            // A blueprint stores only its flag and no growth state; for the other fields, sentinel
            // and default values are left out.
            if (json.Blueprint)
            {
                writer.WritePropertyName("Blueprint");
                writer.WriteValue(true);
            }
            else
            {
                if (json.CollectedKey.Length > 0)
                {
                    writer.WritePropertyName("CollectedKey");
                    writer.WriteValue(json.CollectedKey);
                }
                if (curGrowProgress >= 0)
                {
                    writer.WritePropertyName("curGrowProgress");
                    writer.WriteValue(json.curGrowProgress);
                }
                if (json.curChangeTime > 0)
                {
                    writer.WritePropertyName("curChangeTime");
                    writer.WriteValue(json.curChangeTime);
                }
                if (json.Tier > 0)
                {
                    writer.WritePropertyName("Tier");
                    writer.WriteValue(json.Tier);
                }
                if (json.curSpawnTime > 0)
                {
                    writer.WritePropertyName("curSpawnTime");
                    writer.WriteValue(json.curSpawnTime);
                }
                if (json.Fertilized)
                {
                    writer.WritePropertyName("Fertilized");
                    writer.WriteValue(true);
                }
            }
            writer.WritePropertyName("RData");
            // Inserted unescaped, so GetPlacedJson must return a complete JSON value.
            writer.WriteRawValue(json.RData.GetPlacedJson(serializer));
            writer.WritePropertyName("Coordinate");
            serializer.Serialize(writer, json.Coordinate);
            if (json.Locked)
            {
                writer.WritePropertyName("Locked");
                writer.WriteValue(true);
            }
            if (json.LockedInEditor)
            {
                writer.WritePropertyName("LockedInEditor");
                writer.WriteValue(true);
            }
            writer.WritePropertyName("tiles");
            writer.WriteStartArray();
            foreach (Vector3Int v3 in json.tiles)
                serializer.Serialize(writer, v3);
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        PrevSaveValid = true;
        prevSave = sw.ToString();
        return prevSave;
    }

    public override bool IsResource
    {
        get { return true; }
    }

    public override bool IsPlant
    {
        get
        {
            // Plant status depends only on the id containing "TREE".
            return Data.Id.Contains("TREE");
        }
    }

    public override bool IsNeighsImportant()
    {
        return false;
    }

    public override bool HasPocket()
    {
        return false;
    }

    public override void Init(BuildingData data)
    {
        // Keeps existing RData, for example from a load, unless it is missing or the controller
        // asks for a forced refresh.
        if (RData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
            RData = Logic.Clone<ResourceData>(data);

        // Only a fresh building with negative progress gets new timers; saved progress keeps its
        // loaded timers.
        if (curGrowProgress < 0)
        {
            curGrowProgress = 1;
            curChangeTime = Mathf.RoundToInt(RData.ChangeTime * Logic.Random(0.8f, 1.2f)); // Ticks!
            curSpawnTime = Mathf.RoundToInt(RData.SpawnCheckTime * Logic.Random(0.8f, 1.2f));
        }
        pointsPrecalculated = false;
    }


    public override void StartTick()
    {}

    public void Cut(string key)
    {
        // Resources with no tiers ignore cutting.
        if (RData.MaxTier == 0) return;
        // Clearing these makes the next EndTick recompute its flags and drop the slow spawn mode.
        slowCalculations = false;
        timesChecked = false;
        DirtyRedraw = true;
        CollectedKey = key;
        PrevSaveValid = false;
	}

    public void ChangeTier(int value)
    {
        // A downgrade restarts the growth cycle from 1.
        if (value < 0)
        {
            curGrowProgress = 1;
            curIntProgress = 1;
        }
        Fertilized = false;
        Tier += value;
        timesChecked = false;
        DirtyRedraw = true;
        // Clamped after adding, so at MaxTier 3 a +1 still leaves Tier at 3, and -1 at tier 0
        // stays 0.
        Tier = Mathf.Max(0, Mathf.Min(Tier, RData.MaxTier));
        CollectedKey = string.Empty;
        PrevSaveValid = false;
        slowCalculations = false;
        // Only a single upward step is pushed to the save buffer in multithreaded mode.
        if(ActiveComponent.Model.GlobalData.MultiThreading && value == 1)
			Logic.TryAddToJsonSaveBuffer(this);


    }

    /// <summary>
    /// Computes the per-tick progress increment as tolerance + (1 - tolerance) * fertility. It
    /// halves this when preferred biomes are listed and the cell is not one of them, and never
    /// returns less than 1. Example: tolerance 0.5 and fertility 0.4 give 0.7, so 1 is returned.
    /// The result is cached until fertilityChanged is set again.
    /// </summary>
    float GetCurFertilityAdd()
    {
        if (!fertilityChanged)
            return curFertilityAdd;
        // The map is read only once; after that, curFetility changes only through
        // AddFertilityToTile.
        if (!biomChecked)
        {
            biomChecked = true;
            biomOk = RData.PreferableBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[Coordinate.z][Coordinate.x, Coordinate.y]);
            curFetility = ActiveComponent.Model.CurrentData.Fertility[Coordinate.z][Coordinate.x, Coordinate.y];
        }
        var result = RData.FertilityTolerance + (1 - RData.FertilityTolerance) * curFetility;
        if (RData.PreferableBioms.Count > 0 && !biomOk)
            result *= 0.5f;
        fertilityChanged = false;
        return curFertilityAdd = Mathf.Max(result, 1f);
    }

    public override void NextRecalc()
    {

    }

    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        return false;
    }

    bool addedNotChangingObjToSave;

    /// <summary>
    /// Raises the own cell's fertility by 0.01 * (1 - tolerance), capped at 1, e.g. +0.005 at
    /// tolerance 0.5, and writes it back to the map so the next increment is recomputed.
    /// </summary>
    void AddFertilityToTile()
    {
        if (curFetility >= 1)
            return;
        PrevSaveValid = false;
        fertilityChanged = true;
        curFetility = Mathf.Min(1f, curFetility + 0.01f * (1 - RData.FertilityTolerance));
        ActiveComponent.Model.CurrentData.Fertility[Coordinate.z][Coordinate.x, Coordinate.y] = curFetility;
    }

    /// <summary>
    /// Candidate cells for seeding, rebuilt by RecalcNeighPoints.
    /// </summary>
    List<Vector3Int> points = new List<Vector3Int>();

    List<float> pointsFerility = new List<float>();
    float maxFertility = Int32.MinValue;
    int maxId = -1;

    /// <summary>
    /// Scans offsets -1..1 along x and then along y, which gives the four orthogonal neighbours
    /// plus the own cell twice. It keeps cells that are empty or hold a blueprint and whose biome
    /// is not illegal.
    /// </summary>
    void RecalcNeighPoints()
    {
        points.Clear();
        var x = Coordinate.x;
        var y = Coordinate.y;
        var z = Coordinate.z;
        for (var X = -1; X <= 1; X++)
            if (Logic.IsOnMap(x + X, y, -1))
            {
                var nextBuilding = Map.MapLayers[z].Buildings[x + X, y];
                if (nextBuilding == null || nextBuilding.Blueprint)
                    if (!RData.IllegalBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[z][x + X, y]))
                        points.Add(new Vector3Int(x + X, y, z));
            }

        for (var Y = -1; Y <= 1; Y++)
            if (Logic.IsOnMap(x, y + Y, -1))
            {
                var nextBuilding = Map.MapLayers[z].Buildings[x, y + Y];
                if (nextBuilding == null || nextBuilding.Blueprint)
                    if (!RData.IllegalBioms.Contains(ActiveComponent.Model.CurrentData.Bioms[z][x, y + Y]))
                        points.Add(new Vector3Int(x, y + Y, z));
            }
        pointsPrecalculated = true;
        // Slow mode applies once only spawning is left: final tier and no change object. Checks
        // then happen every slowSteps ticks, and the first one is shifted by a random
        // 0..slowSteps.
        slowCalculations = Tier == RData.MaxTier && string.IsNullOrEmpty(RData.ChangeToObject);
        if (slowCalculations)
        {
            slowShift = Logic.Random(0, slowSteps);
            nextSlowCheck = ActiveComponent.Model.CurrentData.Tick + slowShift + slowSteps;
        }
    }

    int slowSteps = 10;

    /// <summary>
    /// True when the resource neither spawns nor changes, so EndTick skips it entirely.
    /// </summary>
    public bool CanNothing()
    {
        return RData.SpawnCheckTime == 0 && RData.ChangeTime == 0;
    }

    public bool CanSpawn()
    {
        return RData.SpawnCheckTime > 0;
    }

    public bool CantGrow()
    {
        // Growth stops at a positive final tier, or when ChangeTime is not positive.
        return (Tier == RData.MaxTier && RData.MaxTier > 0) || !(RData.ChangeTime > 0);
    }

    public bool CanGrowInGeneral()
    {
        if (RData.MaxTier == 0) return false;
        if (RData.ChangeTime <= 0) return false;
        return true;
    }

    

    /// <summary>
    /// Results of CanNothing, CanSpawn and CantGrow, cached in EndTick until timesChecked is
    /// cleared.
    /// </summary>
    bool canNothing = false;
    bool canSpawn = false;
    bool cantGrow = false;
    bool timesChecked = false;
    bool dataChecked = false;
    /// <summary>
    /// The wrap point for progress, computed lazily on the first spawn or change step.
    /// </summary>
    int maxTime = -1;

    bool slowCalculations;
    int nextSlowCheck = -1, slowShift = -1;

    bool biomChecked;
    bool biomOk;

    float fertilityAdd = -1;

    int curIntProgress;

    /// <summary>
    /// True when the territory value at the coordinate is 0; otherwise EndTick does its work only
    /// every 10th tick.
    /// </summary>
    bool obtainedTerritory;
    bool obtainedTerriotyChecked;

    public override void RecheckObtainedTerritory()
    {
        obtainedTerriotyChecked = false;
        obtainedTerritory = false;
    }

    public override void InitAfterLoad()
    {
        obtainedTerriotyChecked = true;
        obtainedTerritory = ActiveComponent.Model.CurrentData.Territories[Coordinate.x, Coordinate.y] == 0;
    }

    public override void EndTick()
    {
        // A static resource is queued once for the save buffer and then does nothing each tick.
        if (canNothing)
        {
            if (!addedNotChangingObjToSave)
            {
                if(ActiveComponent.Model.GlobalData.MultiThreading)
					Logic.TryAddToJsonSaveBuffer(this);
                addedNotChangingObjToSave = true;
            }
            return;
        }

        if (!dataChecked && Data == null)
            return;

        if (!obtainedTerriotyChecked)
        {
            obtainedTerriotyChecked = true;
            obtainedTerritory = ActiveComponent.Model.CurrentData.Territories[Coordinate.x, Coordinate.y] == 0;
        }
        // Outside territory 0, all work runs only on ticks divisible by 10.
        if (!obtainedTerritory && ActiveComponent.Model.CurrentData.Tick % 10 != 0)
            return;

        dataChecked = true;

        if (!timesChecked)
        {
            canNothing = CanNothing();
            canSpawn = CanSpawn();
            cantGrow = CantGrow();
            timesChecked = true;
        }

        // Reset each tick; a value of -1 tells TryGrow that it must still add this tick's
        // increment itself.
        fertilityAdd = -1;

        if (canSpawn) // спавним только если достигли заключительной стадии
            if (Tier == RData.MaxTier)
            {
                // Stops when tiles occupied on the whole map, or on opened territory, pass the
                // threshold; this return also skips growth for that tick.
                if ((float)ActiveComponent.Model.OccupiedTiles / (ActiveComponent.Model.CurrentData.MapWidth * ActiveComponent.Model.CurrentData.MapHeight) >
                    ActiveComponent.StaticData.Settings.TreeStopGrowThreshold)
                    return;
                if ((float)ActiveComponent.Model.OccupiedAvailableTiles / ActiveComponent.Model.OpenedTerritoryTilesCount >
                    ActiveComponent.StaticData.Settings.TreeStopGrowThreshold)
                    return;
                if (!pointsPrecalculated)
                    RecalcNeighPoints();

                // No free neighbour and a fully fertile cell leave nothing to do.
                if (points.Count == 0 && curFetility >= 1)
                    return;

                // In slow mode, waits until nextSlowCheck is reached.
                if (slowCalculations && ActiveComponent.Model.CurrentData.Tick - nextSlowCheck < 0)
                    return;

                PrevSaveValid = false;

                if (!fertilityChanged)
                    fertilityAdd = curFertilityAdd;
                else
                    fertilityAdd = GetCurFertilityAdd();

                // Slow mode adds ten ticks' worth at once, e.g. an increment of 1 adds 10.
                if (!slowCalculations)
                    curGrowProgress += fertilityAdd;
                else
                {
                    nextSlowCheck = ActiveComponent.Model.CurrentData.Tick + slowSteps;
                    curGrowProgress += fertilityAdd * slowSteps;
                }

                curIntProgress = (int)curGrowProgress;
                bool nextSpawnProgress = false;
                // Normally a spawn happens when integer progress is a multiple of curSpawnTime.
                // Slow mode jumps past exact multiples, so it accepts a remainder within slowSteps
                // of the next multiple: curSpawnTime 50 and remainder 42 give 8, which is at most
                // 10.
                if (!slowCalculations)
                    nextSpawnProgress = (curIntProgress % curSpawnTime == 0);
                else
                    nextSpawnProgress = (Mathf.Abs(curIntProgress % curSpawnTime - curSpawnTime) <= slowSteps);
                if (nextSpawnProgress)
                {
                    // maxTime is the larger of the spawn time and the product of spawn time and
                    // change time, e.g. 50 and 100 give 5000. Progress is pulled back by maxTime
                    // only when it lands exactly on a multiple.
                    if (maxTime < 0)
                        maxTime = Mathf.Max(curSpawnTime, curSpawnTime * curChangeTime);

                    curIntProgress %= maxTime; // думаю время может быть любым, даже если не задано это прям точно
                    if (curIntProgress == 0)
                        curGrowProgress -= maxTime; // не баг

                    // Растения растут и спавнятся чаще на более плодородной земле

                    if (points.Count > 0)
                    {
                        // Picks the most fertile candidate, and the first one wins a tie. With no
                        // candidates, the cell enriches its own fertility instead.
                        maxFertility = Int32.MinValue;
                        maxId = -1;
                        int i = 0;
                        foreach (var p in points)
                        {
                            var fert = ActiveComponent.Model.CurrentData.Fertility[p.z][p.x, p.y];
                            if (fert > maxFertility)
                            {
                                maxFertility = fert;
                                maxId = i;
                            }
                            i++;
                        }
                        // The chance scales with fertility: SpawnChance 0.2, tolerance 0.5 and
                        // fertility 0.6 give 0.2 * 0.8 = 0.16.
                        var curSpawnChance = RData.SpawnChance * (RData.FertilityTolerance + maxFertility * (1 - RData.FertilityTolerance));
                        if (Logic.Random(0f, 1f) < curSpawnChance)
                        {
                            Vector3Int spawnPos = Vector3Int.zero;
                            spawnPos = points[maxId];
                            // Never seeds within distance 2 of the player cell. The spawn is
                            // queued in Logic.SpawnResourceBuilding rather than placed here.
                            if ((ActiveComponent.Model.CurrentData.PlayerCell - spawnPos).magnitude > 2)
                                Logic.SpawnResourceBuilding.Add(new Pair<Vector3Int, BuildingData>(spawnPos, Logic.GetCraftableObject(RData.SpawnObject)));
                        }
                    }
                    else AddFertilityToTile();
                }

            }
        if (cantGrow)
            return;

        // A fully fertile final-tier plant with no change object stops ticking its growth.
        if (curFetility >= 1 && string.IsNullOrEmpty(RData.ChangeToObject) && Tier == RData.MaxTier)
            return;

        TryGrow();
        // Resetting fertilityAdd makes the second TryGrow add another increment, so a fertilized
        // resource grows twice as fast.
        if (Fertilized)
        {
            fertilityAdd = -1;
            TryGrow();
        }
    }

    /// <summary>
    /// If the spawn branch already added this tick's increment, only the threshold check runs,
    /// using the curIntProgress it left.
    /// </summary>
    void TryGrow()
    {
        if (fertilityAdd < 0)
        {
            PrevSaveValid = false;
            if (!fertilityChanged)
                fertilityAdd = curFertilityAdd;
            else
                fertilityAdd = GetCurFertilityAdd();

            curGrowProgress += fertilityAdd;
            curIntProgress = Mathf.FloorToInt(curGrowProgress);
        }

        // Fires on each multiple of curChangeTime, e.g. progress 180 with a time of 90.
        if (curIntProgress % curChangeTime == 0)
        {
            if (maxTime < 0)
                maxTime = Mathf.Max(curChangeTime, curSpawnTime * curChangeTime);

            curIntProgress %= maxTime;   // думаю время может быть любым, даже если не задано это прям точно
            if (curIntProgress == 0)
                curGrowProgress -= maxTime;    // не баг

            Fertilized = false;
            // A replacement object is queued in Logic.ChangeResourceBuilding; otherwise the tier
            // goes up by one.
            if (!string.IsNullOrEmpty(RData.ChangeToObject))
                Logic.ChangeResourceBuilding.Add(this);
            else
                ChangeTier(1);
        }
    }
}
