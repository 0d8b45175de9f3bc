/*
 * Grows random patches of a biome or a resource over layered string grids, and turns an
 * underscore-separated key into resource settings. SpawnResource and SpawnBiom use the same
 * scheme: shuffle the candidate points, derive a cell quota from coverage, then grow a patch
 * outward from each seed while random draws stay within expandChance. SpawnResource writes into
 * resourcesMap and can skip river-locked or occupied cells, while SpawnBiom overwrites map at one
 * depth. GenerateResources reads slider values and a seed from the key and passes them to another
 * GenerateResources overload.
 */
using System.Collections.Generic;
using System.Numerics;
using NumSharp;
using UnityEngine;
using Newtonsoft.Json;
using NumSharp.Utilities;
using System;
using TMPro;
using System.IO.Compression;
using Vector3Int = UnityEngine.Vector3Int;
using JetBrains.Annotations;

public partial class Logic : ActiveComponent
{
    /// <summary>
    /// Places spawnResource into resourcesMap until the quota is used up, with each seed growing
    /// its own patch through nearby offsets into cells whose biome is in legalBioms.
    /// </summary>
    static void SpawnResource(List<Vector3Int> spawnPoints, float coverage, float expandChance, string spawnResource, List<string> legalBioms, System.Random rand, bool ignoreResources = false, bool ignoreRivers = true)
    {
        // The quota counts cells across all patches together, not per patch: for example, 50
        // points at coverage 0.3 gives floor(15.0) = 15 cells.
        int needSpawnCount = Mathf.FloorToInt(spawnPoints.Count * coverage);
        spawnPoints.Shuffle(rand);
        // Bounds come from layer 0, so every layer is expected to have the same width and height.
        int width = map[0].GetLength(0);
        int height = map[0].GetLength(1);

        List<Vector3Int> nextSpawns = new List<Vector3Int>();
        // The loop stops once the quota is met or the seeds run out, so fewer cells can be filled
        // than the quota asks for.
        for(int i = 0; needSpawnCount > 0 && i < spawnPoints.Count; ++i) {
            Vector3Int spawnAt = spawnPoints[i];
            if(!ignoreRivers && lockedByRivers[spawnAt.z][spawnAt.x, spawnAt.y]) {
                continue;
            }
            // Seeds that already hold a resource are skipped unless ignoreResources is set.
            if(!ignoreResources && resourcesMap[spawnAt.z][spawnAt.x, spawnAt.y].Length > 0) {
                continue;
            }
            nextSpawns.Clear();
            nextSpawns.Add(spawnAt);
            while(nextSpawns.Count > 0) {
                // About 80% of picks take the oldest frontier cell, which grows the patch roughly
                // in rings, and the rest pick a random frontier cell.
                if(rand.NextDouble() < 0.8f) {
                    spawnAt = nextSpawns[0];
                } else {
                    spawnAt = nextSpawns[rand.Next() % nextSpawns.Count];
                }
                if(!ignoreRivers && lockedByRivers[spawnAt.z][spawnAt.x, spawnAt.y]) {
                    nextSpawns.RemoveAt(0);
                    continue;
                }
                resourcesMap[spawnAt.z][spawnAt.x, spawnAt.y] = spawnResource;
                needSpawnCount--;
                // NextDouble is in [0, 1), so an expandChance of 1 never ends a patch early, while
                // 0.5 ends it after each placed cell about half the time.
                if(needSpawnCount == 0 || rand.NextDouble() > expandChance) {
                    break;
                }
                nextSpawns.RemoveAt(0);
                for(int n = 0; n < nearby.Length; ++n) {
                    // Only x and y are bounds-checked, and z is indexed directly.
                    var at = spawnAt + nearby[n];
                    if(at.x < 0 || at.x >= width || at.y < 0 || at.y >= height) {
                        continue;
                    }
                    if(!ignoreResources && resourcesMap[at.z][at.x, at.y].Length > 0) {
                        continue;
                    }
                    // Only neighbours are checked against legalBioms, so a seed cell is filled
                    // whatever its biome.
                    if(legalBioms.Contains(map[at.z][at.x, at.y]) == false) {
                        continue;
                    }
                    // This keeps a cell from being queued twice while it waits in the frontier.
                    if(nextSpawns.Contains(at)) {
                        continue;
                    }
                    nextSpawns.Add(at);
                }
            }
        }
    }

    /// <summary>
    /// Works like SpawnResource but paints spawnBiom into map[depth], without river or resource
    /// checks. Neighbours are tested against the layer being painted, so painted cells can be
    /// reached again only if spawnBiom is in legalBioms.
    /// </summary>
    static void SpawnBiom(List<Vector3Int> spawnPoints, float coverage, float expandChance, string spawnBiom, List<string> legalBioms, System.Random rand, int depth = 0)
    {
        int needSpawnCount = Mathf.FloorToInt(spawnPoints.Count * coverage);
        spawnPoints.Shuffle(rand);
        int width = map[0].GetLength(0);
        int height = map[0].GetLength(1);

        List<Vector3Int> nextSpawns = new List<Vector3Int>();
        for(int i = 0; needSpawnCount > 0 && i < spawnPoints.Count; ++i) {
            Vector3Int spawnAt = spawnPoints[i];
            nextSpawns.Clear();
            nextSpawns.Add(spawnAt);
            while(nextSpawns.Count > 0) {
                if(rand.NextDouble() < 0.8f) {
                    spawnAt = nextSpawns[0];
                } else {
                    spawnAt = nextSpawns[rand.Next() % nextSpawns.Count];
                }
                map[depth][spawnAt.x, spawnAt.y] = spawnBiom;
                needSpawnCount--;
                if(needSpawnCount == 0 || rand.NextDouble() > expandChance) {
                    break;
                }
                nextSpawns.RemoveAt(0);
                for(int n = 0; n < nearby.Length; ++n) {
                    var at = spawnAt + nearby[n];
                    if(at.x < 0 || at.x >= width || at.y < 0 || at.y >= height) {
                        continue;
                    }
                    if(legalBioms.Contains(map[depth][at.x,at.y]) == false) {
                        continue;
                    }
                    if(nextSpawns.Contains(at)) {
                        continue;
                    }
                    nextSpawns.Add(at);
                }
            }
        }
    }

    /// <summary>
    /// Field 0 is the seed, and fields 10–20 and 38–41 are slider values. A key with fewer than 42
    /// fields makes the indexing throw.
    /// </summary>
    public static List<string[,]> GenerateResources(List<string[,]> map, string key, [CanBeNull] int[,] territories = null, bool campaign = false, List<int> territoryTiers = null)
    {
        var splits = key.Split('_');
        var randomMapSeed = splits[0];
        // Coverage scales the slider's share of MaxSliderValue by the maximum, so a full slider
        // gives MaxCottonCoverage.
        var cottonCoverage = (int.Parse(splits[10]) / StaticData.Settings.MaxSliderValue) * StaticData.Settings.MaxCottonCoverage;
        // Expand maps the slider onto [MinCottonExpand, 1]: a slider of 0 gives the minimum and a
        // full slider gives 1.
        var cottonExpand = (int.Parse(splits[11]) / StaticData.Settings.MaxSliderValue) * (1.0f - StaticData.Settings.MinCottonExpand) + StaticData.Settings.MinCottonExpand;
        var appleCoverage = int.Parse(splits[12]) / StaticData.Settings.MaxSliderValue * StaticData.Settings.MaxAppleCoverage;
        var appleExpand = int.Parse(splits[13]) / StaticData.Settings.MaxSliderValue * (1.0f - StaticData.Settings.MinAppleExpand) + StaticData.Settings.MinAppleExpand;
        var forestResourcesCoverage = int.Parse(splits[14]) / StaticData.Settings.MaxSliderValue * StaticData.Settings.MaxForestCoverage;
        var forestResourcesExpand = int.Parse(splits[15]) / StaticData.Settings.MaxSliderValue * (1.0f - StaticData.Settings.MinForestExpand) + StaticData.Settings.MinForestExpand;
        var metalCoverage = int.Parse(splits[16]) / StaticData.Settings.MaxSliderValue * StaticData.Settings.MaxMetalCoverage;
        var metalExpand = int.Parse(splits[17]) / StaticData.Settings.MaxSliderValue * (1.0f - StaticData.Settings.MinMetalExpand) + StaticData.Settings.MinMetalExpand;
        var grassCoverage = int.Parse(splits[18]) / StaticData.Settings.MaxSliderValue * StaticData.Settings.MaxGrassCoverage;
        var grassExpand = int.Parse(splits[19]) / StaticData.Settings.MaxSliderValue * (1.0f - StaticData.Settings.MinGrassExpand) + StaticData.Settings.MinGrassExpand;
        // This value is passed through raw, without scaling.
        var grassToDirt = int.Parse(splits[20]);
        var icebergCoverage = int.Parse(splits[38]) / StaticData.Settings.MaxSliderValue * StaticData.Settings.MaxIcebergCoverage;
        var icebergExpand = int.Parse(splits[39]) / StaticData.Settings.MaxSliderValue * (1.0f - StaticData.Settings.MinIcebergExpand) + StaticData.Settings.MinIcebergExpand;
        var desertResourcesCoverage = int.Parse(splits[40]) / StaticData.Settings.MaxSliderValue * StaticData.Settings.MaxDesertResourcesCoverage;
        var desertResourcesExpand = int.Parse(splits[41]) / StaticData.Settings.MaxSliderValue * (1.0f - StaticData.Settings.MinDesertResourcesExpand) + StaticData.Settings.MinDesertResourcesExpand;
        // The seed text goes through GetStableHashCode to get an integer seed for the overload.
        return GenerateResources(map, cottonCoverage, cottonExpand, randomMapSeed.GetStableHashCode(), appleCoverage, appleExpand, forestResourcesCoverage,  forestResourcesExpand, metalCoverage, metalExpand, grassCoverage, grassExpand, icebergCoverage, icebergExpand, desertResourcesCoverage, desertResourcesExpand, desertResourcesCoverage, grassToDirt, campaign, territories, territoryTiers);

    }
}
