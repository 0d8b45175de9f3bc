/*
 * Fills a two-layer grid of resource ids that matches a two-layer biome map, with layer 0 as the
 * surface and layer 1 as the underground. GenerateResources allocates the static resourcesMap and
 * then runs a fixed sequence of local stages. Each stage picks candidate cells from biome names,
 * noise and what earlier stages already wrote, then passes them to SpawnResource or to a vein
 * placer. All stages share resourcesMap, the startPoints and legalBioms scratch lists, the
 * territory data and the archive quota, so the call order at the end decides which resource wins a
 * cell. Each stage seeds its own System.Random from the seed plus a hashed stage key, so one seed
 * reproduces the same layout.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class Logic : ActiveComponent
{
    /// <summary>
    /// Each coverage and expand-chance pair goes to SpawnResource for one resource family,
    /// sometimes scaled inside a stage. goldCount scales gold and gem vein counts per 65536 cells.
    /// territories holds a territory id per cell and territoryTiers a tier per id. Whenever any id
    /// is non-zero, the vein placers index territoryTiers by that id, so that case needs
    /// territoryTiers to be set.
    /// </summary>
    public static List<string[,]> GenerateResources(List<string[,]> map, float cottonCoverage = 0.5f, float cottonExpandChance = 0.8f, int seed = -1,
        float appleCoverage = 0.5f, float appleExpandChance = 0.8f, float forestCoverage = 0.2f, float forestExpandChance = 0.8f,
        float metalCoverage = 0.1f, float metalExpandChance = 0.1f, float grassCoverage = 0.5f, float grassExpandChance = 0.8f,
        float icebergCoverage = 0.25f, float icebergExpandChance = 0.95f, float concreteAndDeadTreesCoverage = 0.12f,
        float concreteAndDeadTreesExpandChance = 0.95f, float cactusesCoverage = 0.12f, int goldCount = 2, bool campaign = false, int[,] territories = null, List<int> territoryTiers = null)
    {
        // Width comes from the first dimension of layer 0 and height from the second dimension of
        // layer 1, so both layers are expected to have the same size.
        int width = map[0].GetLength(0);
        int height = map[1].GetLength(1);
        // resourcesMap is the class-level field and is replaced on each call; the local stages
        // write into it, and this same list is returned.
        resourcesMap = new List<string[,]>();
        resourcesMap.Add(new string[width, height]);
        resourcesMap.Add(new string[width, height]);
        // Every cell starts as an empty string rather than null, because the stages test cells
        // with Length, Contains and string equality, and those calls would throw on null.
        for (int z = 0; z <= 1; z++)
        {
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    resourcesMap[z][x, y] = string.Empty;
                }
            }
        }
       
        // Gold, gem and milk-vein candidate scans stay this many cells away from every edge.
        int borderSize = 6;

        // These scratch lists are reused by every stage, and each stage clears or refills them
        // before use. GeneratePlants is the one exception: it adds to legalBioms while the list is
        // still empty, because it runs first.
        List<Vector3Int> startPoints = new List<Vector3Int>();
        List<string> legalBioms = new List<string>();
        
        // One tree noise field serves both GeneratePlants and GenerateForests; plant passes need a
        // value above 0.03 and forests a value above 0.33.
        float[,] treeNoise = GenerateNoise(width, height, 3, "TREE");

        bool haveNonZeroTerritory = false;

        // Territory rules apply only when at least one cell has a non-zero id, so a grid of all
        // zeros behaves like no territories in most placers. The scan stops at the first non-zero
        // cell by breaking both loops.
        if (territories != null)
        {
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (territories[x, y] != 0)
                    {
                        haveNonZeroTerritory = true;
                        break;
                    }
                }
                if (haveNonZeroTerritory) break;
            }
        }

        // This is the remaining archive quota, decremented for each archive placed;
        // CurrentArchivePoints records the anchors so later archives keep their distance.
        int archivesCount = GetRequiredArchivesCount();
        List<Vector3Int> CurrentArchivePoints = new List<Vector3Int>();

        // Runs four blocks in order: surface iron, underground iron, surface copper, underground
        // copper. Each block seeds metal-source patches with SpawnResource and then tries to
        // anchor a target number of veins inside those patches. If some veins remain unplaced, it
        // retries over every legal-biome cell with ignoreResources set.
        void GenerateIronAndCopper()
        {
            startPoints.Clear();

            // metalNoise serves both surface iron and surface copper. Iron takes values above 0.5
            // or below 0.1 and copper takes the band between 0.4 and 0.5, so the two surface seed
            // sets never share a cell.
            float[,] metalNoise = GenerateNoise(width, height, 3, "METAL");

            System.Random ironGenerator = new System.Random(seed + "IRON".GetStableHashCode());

            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.GROUND);
            legalBioms.Add(LOCATION_NAMES.ARCTIC_GROUND);
            legalBioms.Add(LOCATION_NAMES.DESERT_GROUND);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (metalNoise[x, y] > 0.5 || metalNoise[x, y] < 0.1)
                    {
                        if (legalBioms.Contains(map[LEVELS.SURFACE][x, y]))
                        {
                            startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                        }
                    }
                }
            }

            // Surface iron patches use the unscaled metal coverage and expand chance.
            SpawnResource(startPoints, metalCoverage, metalExpandChance, BUILDING_TYPES.METAL_SOURCE, legalBioms, ironGenerator, false, true);

            // The vein record supplies the Id written on the anchor and the Width and Height of
            // the footprint.
            ResourceData ironVein = StaticData.ResourcesSources.Find(ev => ev.Id == "IRON_VEIN");
            // The count scales with area at two veins per 8192 cells, rounded up; on a 256 by 256
            // map, 65536 / 8192 * 2 gives 16 iron veins.
            int ironVeinsCount = Mathf.CeilToInt(width * height / 8192f * 2);

            // Shuffling with the stage generator spreads veins over the candidates instead of
            // favouring low x, and the same seed gives the same order.
            startPoints.Shuffle(ironGenerator);

            // The first pass anchors veins only on cells that already hold METAL_SOURCE and
            // returns how many of the requested veins it could not place.
            int remainingIronVeins = GenerateIronVeinsFromStartPoints(startPoints, ironVeinsCount, ironVein, false, "");
            
            // The fallback rebuilds candidates from every surface cell of a legal biome, with no
            // noise filter, and places the shortfall with ignoreResources true so any cell without
            // a vein can be an anchor.
            if (remainingIronVeins > 0)
            {
                startPoints.Clear();
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        if (legalBioms.Contains(map[LEVELS.SURFACE][x, y]))
                        {
                            startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                        }
                    }
                }

                startPoints.Shuffle(ironGenerator);
                GenerateIronVeinsFromStartPoints(startPoints, remainingIronVeins, ironVein, true, "");
            }
            startPoints.Clear();

            // Underground iron uses its own noise field and generator. Reassigning ironVein to the
            // IRON_VEIN_Q entry makes that entry's size set the scan inset below.
            float[,] ironQ1Noise = GenerateNoise(width, height, 3, "IRONS_U_SPAWN_Q1");
          

            ironGenerator = new System.Random(seed + "IRON_Q1".GetStableHashCode());

            legalBioms.Clear();

            ironVein = StaticData.ResourcesSources.Find(ex => ex.Id == "IRON_VEIN_Q");
           

            legalBioms.Add(LOCATION_NAMES.UNDERGROUND);
            legalBioms.Add(LOCATION_NAMES.ARCTIC_UNDERGROUND);
            legalBioms.Add(LOCATION_NAMES.DESERT_UNDERGROUND);

            // The scan starts and ends one vein width and height inside the map edges, so a
            // footprint anchored here stays inside the grid.
            for (int x = ironVein.Width; x < width - ironVein.Width; x++)
            {
                for (int y = ironVein.Height; y < height - ironVein.Height; y++)
                {
                    if (ironQ1Noise[x, y] > 0.45 || ironQ1Noise[x, y] < 0.13)
                    {
                        // With territories present, cells whose territory has tier 0 are left out.
                        // The haveNonZeroTerritory test comes first, so territories is never
                        // indexed when it may be null.
                        if (!haveNonZeroTerritory || territoryTiers == null || territoryTiers[territories[x, y]] != 0)
                        {
                            if (legalBioms.Contains(map[LEVELS.UNDERGROUND][x, y]))
                            {
                                startPoints.Add(new Vector3Int(x, y, LEVELS.UNDERGROUND));
                            }
                        }
                       
                    }
                }
            }
            // Underground patches use half the coverage and move the expand chance three quarters
            // of the way toward 1; the default 0.1 becomes 0.1 + 0.9 * 0.75 = 0.775.
            SpawnResource(startPoints, metalCoverage * 0.5f, metalExpandChance + (1 - metalExpandChance) * 0.75f, BUILDING_TYPES.METAL_SOURCE, legalBioms, ironGenerator, false, true);

            // The target is half the surface count, halved after rounding up with integer
            // division: 16 becomes 8 on a 256 by 256 map, and a count of 3 would become 1.
            ironVeinsCount = Mathf.CeilToInt(width * height / 8192f * 2) / 2;

            ironGenerator = new System.Random(seed + "IRON_VEINS_Q1".GetStableHashCode());

            startPoints.Shuffle(ironGenerator);

            // The string "0,1,2" limits anchors to territories whose tier, written as text, occurs
            // in it, so tiers 0, 1 and 2 pass; with no non-zero territory the filter is not
            // consulted.
            remainingIronVeins = GenerateIronVeinsFromStartPoints(startPoints, ironVeinsCount, ironVein, false, "0,1,2");
            if (remainingIronVeins > 0)
            {
            // The fallback keeps the vein-size inset but drops the noise and tier-0 filters; the
            // placer still applies the "0,1,2" tier filter.
            startPoints.Clear();
            for (int x = ironVein.Width; x < width - ironVein.Width; x++)
            {
                for (int y = ironVein.Height; y < height - ironVein.Height; y++)
                {
                    if (legalBioms.Contains(map[LEVELS.UNDERGROUND][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, LEVELS.UNDERGROUND));
                    }
                }
            }

            startPoints.Shuffle(ironGenerator);
                GenerateIronVeinsFromStartPoints(startPoints, remainingIronVeins, ironVein, true, "0,1,2");
            }

            // Copper repeats the iron pattern with the COPPER_VEIN entry and a COPPER_SPAWNS
            // generator; the ironGenerator variable and the vein counters are reused for copper.
            ResourceData copperVein = StaticData.ResourcesSources.Find(gb => gb.Id == "COPPER_VEIN");
            startPoints.Clear();

            ironGenerator = new System.Random(seed + "COPPER_SPAWNS".GetStableHashCode());

            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.GROUND);
            legalBioms.Add(LOCATION_NAMES.ARCTIC_GROUND);
            legalBioms.Add(LOCATION_NAMES.DESERT_GROUND);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Copper seeds come from the 0.4 to 0.5 band of the surface metal noise, which
                    // sits between the two iron bands.
                    if (metalNoise[x, y] > 0.4 && metalNoise[x, y] < 0.5 && legalBioms.Contains(map[LEVELS.SURFACE][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                    }
                }
            }
            SpawnResource(startPoints, metalCoverage, metalExpandChance, BUILDING_TYPES.COPPER_SOURCE, legalBioms, ironGenerator, false, true);

            ironVeinsCount = Mathf.CeilToInt(width * height / 8192f * 2);

            startPoints.Shuffle(ironGenerator);

            // The target matches iron, 16 veins on a 256 by 256 map, and first-pass anchors must
            // be COPPER_SOURCE cells.
            remainingIronVeins = GenerateCopperVeinsFromStartPoints(startPoints, ironVeinsCount, copperVein, false, "");

            if (remainingIronVeins > 0)
            {
                startPoints.Clear();
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        if (legalBioms.Contains(map[LEVELS.SURFACE][x, y]))
                        {
                            startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                        }
                    }
                }

                startPoints.Shuffle(ironGenerator);

                GenerateCopperVeinsFromStartPoints(startPoints, remainingIronVeins, copperVein, true, "");
            }
            startPoints.Clear();

            // Underground copper gets a fresh noise field and generator, and its scan is inset by
            // the size of the COPPER_VEIN_Q entry.
            metalNoise = GenerateNoise(width, height, 3, "COPPER_Q1");
            ironGenerator = new System.Random(seed + "COPPER_Q1".GetStableHashCode());

            legalBioms.Clear();

            legalBioms.Add(LOCATION_NAMES.UNDERGROUND);
            legalBioms.Add(LOCATION_NAMES.ARCTIC_UNDERGROUND);
            legalBioms.Add(LOCATION_NAMES.DESERT_UNDERGROUND);

            copperVein = StaticData.ResourcesSources.Find(go => go.Id == "COPPER_VEIN_Q");

            for (int x = copperVein.Width; x < width - copperVein.Width; x++)
            {
                for (int y = copperVein.Height; y < height - copperVein.Height; y++)
                {
                    // Only the outer tails seed here: values above 0.75 or below 0.1, a narrower
                    // upper band than underground iron uses.
                    if (metalNoise[x, y] > 0.75 || metalNoise[x, y] < 0.1)
                    {
                        if (!haveNonZeroTerritory || territoryTiers == null || territoryTiers[territories[x, y]] != 0)
                        {
                            if (legalBioms.Contains(map[LEVELS.UNDERGROUND][x, y]))
                            {
                                startPoints.Add(new Vector3Int(x, y, LEVELS.UNDERGROUND));
                            }
                        }
                    }
                }
            }
            // Underground copper uses 0.7 of the coverage and moves the expand chance halfway to
            // 1; the default 0.1 becomes 0.55.
            SpawnResource(startPoints, metalCoverage * 0.7f, metalExpandChance + (1 - metalExpandChance) * 0.5f, BUILDING_TYPES.COPPER_SOURCE, legalBioms, ironGenerator, false, true);

            ironVeinsCount = Mathf.CeilToInt(width * height / 8192f * 2) / 2;

            startPoints.Shuffle(ironGenerator);

            remainingIronVeins = GenerateCopperVeinsFromStartPoints(startPoints, ironVeinsCount, copperVein, false, "0,1,2");

            if (remainingIronVeins > 0)
            {
                startPoints.Clear();
                for (int x = copperVein.Width; x < width - copperVein.Width; x++)
                {
                    for (int y = copperVein.Height; y < height - copperVein.Height; y++)
                    {
                        if (legalBioms.Contains(map[LEVELS.UNDERGROUND][x, y]))
                        {
                            startPoints.Add(new Vector3Int(x, y, LEVELS.UNDERGROUND));
                        }
                    }
                }

                startPoints.Shuffle(ironGenerator);

                GenerateCopperVeinsFromStartPoints(startPoints, remainingIronVeins, copperVein, true, "0,1,2");
            }
        }
       
        // Places up to count iron veins by walking sps in order and returns how many are still
        // missing, so 0 means all were placed. A candidate anchor must hold METAL_SOURCE when
        // ignoreResources is false, or must not contain VEIN when it is true. The whole Width by
        // Height footprint from the anchor must be in range, ground, not ocean, free of veins and
        // inside the anchor's territory. Footprint cells get FAKE_IRON_VEIN and the anchor gets
        // the vein id, so later Contains("VEIN") checks treat the block as taken.
        int GenerateIronVeinsFromStartPoints(List<Vector3Int> sps, int count, BuildingData vein, bool ignoreResources, string territoryTiersAllowed)
        {
            // A zero or negative count is returned unchanged without touching the map.
            if (count <= 0) return count;

            foreach (Vector3Int startPoint in sps)
            {
                bool skip = false;

                // A non-empty anchor is refused in the fallback if it already holds a vein, and in
                // the first pass unless it is exactly METAL_SOURCE.
                if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Length > 0)
                {
                    if (ignoreResources)
                    {
                        if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Contains("VEIN"))
                            continue;
                    }
                    else
                    {
                        if (resourcesMap[startPoint.z][startPoint.x, startPoint.y] != "METAL_SOURCE")
                            continue;
                    }

                }
                else
                {
                    // An empty cell can be an anchor only in the fallback pass; the first pass
                    // needs an existing source under the anchor.
                    if (!ignoreResources)
                        continue;
                }

                // territoryId stays 0 when no non-zero territory exists, and the per-cell
                // territory test below is then skipped.
                int territoryId = 0;
                if (haveNonZeroTerritory)
                {
                    territoryId = territories[startPoint.x, startPoint.y];
                    if (territoryTiersAllowed.Length > 0)
                    {
                        // A tier passes when its decimal text occurs in the allowed string, and an
                        // empty string lets every tier through.
                        if (!territoryTiersAllowed.Contains(territoryTiers[territoryId].ToString())) continue;
                    }
                }

                // Here y walks the first array index, starting at the anchor's x, and x walks the
                // second index, starting at its y. The footprint therefore spans vein.Width along
                // the first index and vein.Height along the second.
                for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                {
                    for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                    {
                        // The range checks come first, so the array reads after them never pass
                        // the upper edge. For example, a 3-wide vein anchored at width - 2 fails y
                        // >= width on its third column and the anchor is skipped.
                        if (y >= width || x >= height || !map[startPoint.z][y, x].Contains(LOCATION_PARTS.GROUND) || map[startPoint.z][y, x].Contains("OCEAN") || resourcesMap[startPoint.z][y, x].Contains("VEIN"))
                        {
                            skip = true;
                            break;
                        }
                        if (haveNonZeroTerritory)
                        {
                            if (territories[y, x] != territoryId)
                            {
                                skip = true;
                                break;
                            }
                        }
                    }
                    if (skip) break;
                }

                // Only a footprint that passed every check is written, so a rejected anchor leaves
                // the map unchanged.
                if (!skip)
                {
                    count--;
                    for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                    {
                        for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                        {
                            resourcesMap[startPoint.z][y, x] = "FAKE_IRON_VEIN";
                        }
                    }

                    // The anchor is written after the fill so that it alone carries the real vein
                    // id, and the loop stops as soon as the quota reaches 0.
                    resourcesMap[startPoint.z][startPoint.x, startPoint.y] = vein.Id;
                    if (count == 0)
                        break;
                }
            }

            return count;
        }

        // Places milk veins the same way the iron placer does. First-pass anchors must be
        // MILK_ICEBERG, and every footprint cell must be ocean on the surface layer and free of
        // veins. It walks the shared startPoints list, which is also the list every caller passes
        // as sps, and writes MILK_VEIN on the anchor with FAKE_MILK_VEIN around it. The callers
        // keep footprints inside the grid by insetting their scans by borderSize or by the vein
        // size.
        int GenerateMilkVeinsFromStartPoints(List<Vector3Int> sps, int count, BuildingData vein, bool ignoreResources)
        {
            if (count <= 0) return count;

            foreach (Vector3Int startPoint in startPoints)
            {
                bool skip = false;

                if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Length > 0)
                {
                    if (ignoreResources)
                    {
                        if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Contains("VEIN"))
                            continue;
                    }
                    else
                    {
                        if (resourcesMap[startPoint.z][startPoint.x, startPoint.y] != "MILK_ICEBERG")
                            continue;
                    }

                }
                else
                {
                    if (!ignoreResources)
                        continue;
                }

                int territoryId = 0;
                if (haveNonZeroTerritory)
                {
                    // No tier filter applies here; the only territory rule is that the whole
                    // footprint stays inside the anchor's territory.
                    territoryId = territories[startPoint.x, startPoint.y];
                }

                for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                {
                    for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                    {
                        if (!map[LEVELS.SURFACE][y, x].Contains("OCEAN") || resourcesMap[startPoint.z][y, x].Contains("VEIN"))
                        {
                            skip = true;
                            break;
                        }
                        if (haveNonZeroTerritory)
                        {
                            if (territories[y, x] != territoryId)
                            {
                                skip = true;
                                break;
                            }
                        }
                    }
                    if (skip) break;
                }

                if (!skip)
                {
                    count--;
                    for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                    {
                        for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                        {
                            resourcesMap[startPoint.z][y, x] = "FAKE_MILK_VEIN";
                        }
                    }

                    resourcesMap[startPoint.z][startPoint.x, startPoint.y] = "MILK_VEIN";
                    if (count == 0)
                        break;
                }
            }

            return count;
        }

        // Places cat archives on surface ground after all veins exist, drawing from the shared
        // archivesCount quota. Without territories, one shuffled candidate list covers the map
        // inset by 10 cells. With territories, tiers 0, 1 and 2 are visited in that order, and
        // each territory index of the current tier gets its own shuffled list. Indexes divisible
        // by 7, including territory 0, get no list. All lists share one generator, so each
        // territory's shuffle depends on the ones before it.
        void GenerateCatArchives()
        {
            System.Random generatorForArchive = new System.Random(seed + "ARCHIVES".GetStableHashCode());

            if (!haveNonZeroTerritory)
            {
                List<Vector3Int> archivePoints = new List<Vector3Int>();
                for (int x = 10; x < width - 10; x++)
                {
                    for (int y = 10; y < height - 10; y++)
                    {
                        if (!resourcesMap[LEVELS.SURFACE][x, y].Contains("VEIN"))
                        {
                            if (map[LEVELS.SURFACE][x, y].Contains(LOCATION_PARTS.GROUND))
                            {
                                archivePoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                            }
                        }
                    }
                }

                archivePoints.Shuffle(generatorForArchive);

                BuildingData catArchive = StaticData.Buildings.Find(st => st.Id == "CAT_ARCHIVE");

                SpawnArchivesInStartingPoints(archivePoints, catArchive);
            }
            else
            {
                BuildingData catArchive = StaticData.Buildings.Find(st => st.Id == "CAT_ARCHIVE");
                for (int branch = 0; branch <= 2; branch++)
                {
                    int territoryIndex = -1;

                    // The quota is checked both here and per territory, because returning from
                    // SpawnArchivesInStartingPoints only exits that local function.
                    if (archivesCount == 0) break;
                  

                    // territoryIndex counts positions in territoryTiers, so it is the territory id
                    // compared against territories below.
                    foreach (int territoryTier in territoryTiers)
                    {
                        if (archivesCount == 0) break;
                        territoryIndex++;
                        if (territoryTier == branch)
                        {
                            // Territory indexes 0, 7, 14 and every other multiple of 7 receive no
                            // archive candidates.
                            if (territoryIndex % 7 != 0)
                            {
                                List<Vector3Int> archivePoints = new List<Vector3Int>();
                                for (int x = 10; x < width - 10; x++)
                                {
                                    for (int y = 10; y < height - 10; y++)
                                    {
                                        if (territories[x, y] == territoryIndex)
                                        {
                                            // Candidates must not be vein cells or impassable
                                            // terrain; the ground test follows.
                                            if (!resourcesMap[LEVELS.SURFACE][x, y].Contains("VEIN") && !map[LEVELS.SURFACE][x, y].Contains("IMPASSABLE"))
                                            {
                                                if (map[LEVELS.SURFACE][x, y].Contains(LOCATION_PARTS.GROUND))
                                                {
                                                    archivePoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                                                }
                                            }
                                        }
                                    }
                                }

                                archivePoints.Shuffle(generatorForArchive);

                                SpawnArchivesInStartingPoints(archivePoints, catArchive);
                            }
                            
                        }
                    }
                }
            }

            // Walks the shuffled points and claims the first ones that pass, updating
            // archivesCount and CurrentArchivePoints. A point is rejected if an earlier archive
            // lies in the same territory, when territories are in use, or closer than
            // minDistanceToOther. As a result each territory holds at most one archive. For
            // example, anchors at (10,10) and (16,18) are exactly 10 apart and both allowed, while
            // (10,10) and (16,17) are about 9.2 apart and the second is rejected.
            void SpawnArchivesInStartingPoints(List<Vector3Int> archiveSpawnPoints, BuildingData catArchive)
            {
                float minDistanceToOther = 10;

                foreach (Vector3Int point in archiveSpawnPoints)
                {
                    bool hasAnotherArchiveNear = false;

                    foreach (Vector3Int anotherPoint in CurrentArchivePoints)
                    {
                        if (haveNonZeroTerritory)
                        {
                            if (territories[point.x, point.y] == territories[anotherPoint.x, anotherPoint.y])
                            {
                                hasAnotherArchiveNear = true;
                                break;
                            }

                        }
                        if ((anotherPoint - point).magnitude < minDistanceToOther)
                        {
                            hasAnotherArchiveNear = true;
                            break;
                        }
                    }

                    if (hasAnotherArchiveNear) continue;

                    bool skip = false;

                    // An anchor already tagged as part of a vein is refused before the footprint
                    // walk.
                    if (resourcesMap[point.z][point.x, point.y].Length > 0)
                    {
                        if (resourcesMap[point.z][point.x, point.y].Contains("VEIN"))
                            continue;
                    }

                    int territoryId = 0;
                    if (haveNonZeroTerritory)
                    {
                        territoryId = territories[point.x, point.y];
                    }

                    // As in the vein placers, y walks the first index over Width and x the second
                    // over Height. The footprint must be ground, free of veins and inside one
                    // territory, and the scan's 10-cell inset is the only margin kept from the
                    // edges.
                    for (int y = point.x; y < point.x + catArchive.Width; y++)
                    {
                        for (int x = point.y; x < point.y + catArchive.Height; x++)
                        {
                            if (!map[LEVELS.SURFACE][y, x].Contains(LOCATION_PARTS.GROUND) || resourcesMap[point.z][y, x].Contains("VEIN"))
                            {
                                skip = true;
                                break;
                            }
                            if (haveNonZeroTerritory)
                            {
                                if (territories[y, x] != territoryId)
                                {
                                    skip = true;
                                    break;
                                }
                            }
                        }
                        if (skip) break;
                    }

                    if (!skip)
                    {
                        archivesCount--;
                        for (int y = point.x; y < point.x + catArchive.Width; y++)
                        {
                            for (int x = point.y; x < point.y + catArchive.Height; x++)
                            {
                                // Footprint cells become FAKE_ plus the archive id. Those tags
                                // contain no VEIN, so only the distance and territory rules keep
                                // archives apart.
                                resourcesMap[point.z][y, x] = "FAKE_" + catArchive.Id;
                            }
                        }
                        CurrentArchivePoints.Add(new Vector3Int(point.x, point.y, point.z));
                        resourcesMap[point.z][point.x, point.y] = catArchive.Id;
                        // Reaching zero ends this call, and the calling loops then see
                        // archivesCount == 0 and stop.
                        if (archivesCount == 0)
                            return;
                    }
                }
            }
        }

        // Adds veins to territory 0. It collects surface ground cells of territory 0, inset by 10
        // cells, that are neither vein nor impassable, and shuffles them. It then places 3 iron
        // veins and 1 copper vein with ignoreResources set, so other non-vein resources may be
        // covered. It returns at once when territories is null, but still runs when every id is 0,
        // in which case the whole inset map counts as territory 0.
        void AddMandatoryResourceToStartingTerritory()
        {
            if (territories == null) return;

            // This stage has its own keyed generator, so its shuffle does not share draws with the
            // metal stage.
            System.Random extraVeinsRandom = new System.Random(seed + "EXTRA_VEINS".GetStableHashCode());

            List<Vector3Int> extraVeins = new List<Vector3Int>();
            List<Vector3Int> extraSurfaceVeins = new List<Vector3Int>();

            for (int x = 10; x < width - 10; x++)
            {
                for (int y = 10; y < height - 10; y++)
                {
                    if (territories[x, y] == 0)
                    {
                        if (!resourcesMap[LEVELS.SURFACE][x, y].Contains("VEIN") && !map[LEVELS.SURFACE][x, y].Contains("IMPASSABLE"))
                        {
                            if (map[LEVELS.SURFACE][x, y].Contains(LOCATION_PARTS.GROUND))
                            {
                                extraVeins.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                            }
                            else
                            {
                                 extraSurfaceVeins.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                            }
                        }
                    }
                }
            }

            extraVeins.Shuffle(extraVeinsRandom);
            extraSurfaceVeins.Shuffle(extraVeinsRandom);

            ResourceData ironVein = StaticData.ResourcesSources.Find(bsb => bsb.Id == "IRON_VEIN");
            ResourceData copperVein = StaticData.ResourcesSources.Find(bsc => bsc.Id == "COPPER_VEIN");

            // Iron and copper walk the same shuffled list. Iron goes first, and copper then skips
            // every cell the iron footprints tagged as vein; any shortfall returned here is not
            // retried.
            GenerateIronVeinsFromStartPoints(extraVeins, 3, ironVein, true, "");
            GenerateCopperVeinsFromStartPoints(extraVeins, 1, copperVein, true, "");
        }

        // Copper counterpart of the iron placer, with the same anchor, tier and footprint rules.
        // First-pass anchors need COPPER_SOURCE, footprint cells become FAKE_COPPER_VEIN and the
        // anchor gets the vein id. It returns the number of veins still unplaced.
        int GenerateCopperVeinsFromStartPoints(List<Vector3Int> sps, int count, BuildingData vein, bool ignoreResources, string territoryTiersAllowed)
        {
            if (count <= 0) return count;

            foreach (Vector3Int startPoint in sps)
            {
                bool skip = false;

                if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Length > 0)
                {
                    if (ignoreResources)
                    {
                        if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Contains("VEIN"))
                            continue;
                    }
                    else
                    {
                        if (resourcesMap[startPoint.z][startPoint.x, startPoint.y] != "COPPER_SOURCE")
                            continue;
                    }

                }
                else
                {
                    if (!ignoreResources)
                        continue;
                }

                int territoryId = 0;
                if (haveNonZeroTerritory)
                {
                    territoryId = territories[startPoint.x, startPoint.y];
                    if (territoryTiersAllowed.Length > 0)
                    {
                        if (!territoryTiersAllowed.Contains(territoryTiers[territoryId].ToString())) continue;
                    }
                }

                for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                {
                    for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                    {
                        if (y >= width || x >= height || !map[startPoint.z][y, x].Contains(LOCATION_PARTS.GROUND) || resourcesMap[startPoint.z][y, x].Contains("VEIN") || map[startPoint.z][y, x].Contains("OCEAN"))
                        {
                            skip = true;
                            break;
                        }
                        if (haveNonZeroTerritory)
                        {
                            if (territories[y, x] != territoryId)
                            {
                                skip = true;
                                break;
                            }
                        }
                    }
                    if (skip) break;
                }

                if (!skip)
                {
                    count--;
                    for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                    {
                        for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                        {
                            resourcesMap[startPoint.z][y, x] = "FAKE_COPPER_VEIN";
                        }
                    }

                    resourcesMap[startPoint.z][startPoint.x, startPoint.y] = vein.Id;
                    if (count == 0)
                        break;
                }
            }

            return count;
        }

        // Places gold veins in water while walking the shared startPoints list that every caller
        // passes. The anchor must be empty. The footprint is clipped at the map edge with
        // Mathf.Min, so an anchor near the edge gets a smaller block instead of failing. Each
        // footprint cell must be OCEAN on layer 0 and free of veins. Footprint cells become
        // FAKE_WATER_GOLD_VEIN and the anchor gets the vein id.
        int CreateWaterGoldVeinsFromStartPoints(List<Vector3Int> sps, int count, BuildingData vein, bool ignoreResources, string territoryTiersAllowed)
        {
            if (count <= 0) return count;

            foreach (Vector3Int startPoint in startPoints)
            {
                bool skip = false;

                if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Length > 0) continue;

                int territoryId = 0;
                if (haveNonZeroTerritory)
                {
                    territoryId = territories[startPoint.x, startPoint.y];
                    if (territoryTiersAllowed.Length > 0)
                    {
                        if (!territoryTiersAllowed.Contains(territoryTiers[territoryId].ToString())) continue;
                    }
                }

                // For example, with width 100 and a vein 4 wide anchored at 98, the block covers
                // only first-index columns 98 and 99.
                for (int y = startPoint.x; y < Mathf.Min(width, startPoint.x + vein.Width); y++)
                {
                    for (int x = startPoint.y; x < Mathf.Min(height, startPoint.y + vein.Height); x++)
                    {
                        if (!map[0][y, x].Contains("OCEAN") || resourcesMap[startPoint.z][y, x].Contains("VEIN"))
                        {
                            skip = true;
                            break;
                        }
                        if (haveNonZeroTerritory)
                        {
                            if (territories[y, x] != territoryId)
                            {
                                skip = true;
                                break;
                            }
                        }
                    }
                    if (skip) break;
                }

                if (!skip)
                {
                    count--;
                    for (int y = startPoint.x; y < Mathf.Min(width, startPoint.x + vein.Width); y++)
                    {
                        for (int x = startPoint.y; x < Mathf.Min(height, startPoint.y + vein.Height); x++)
                        {
                            resourcesMap[startPoint.z][y, x] = "FAKE_WATER_GOLD_VEIN";
                        }
                    }

                    resourcesMap[startPoint.z][startPoint.x, startPoint.y] = vein.Id;
                    if (count == 0)
                        break;
                }
            }

            return count;
        }

        // Gem counterpart of the water gold placer. It needs an empty anchor and an edge-clipped
        // footprint that is OCEAN on layer 0 and free of veins. It fills the footprint with
        // FAKE_WATER_GEM_VEIN and writes the vein id on the anchor.
        int CreateGemVeinsFromStartPoints(List<Vector3Int> sps, int count, BuildingData vein, bool ignoreResources, string territoryTiersAllowed)
        {
            if (count <= 0) return count;

            foreach (Vector3Int startPoint in startPoints)
            {
                bool skip = false;

                if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Length > 0) continue;


                int territoryId = 0;
                if (haveNonZeroTerritory)
                {
                    territoryId = territories[startPoint.x, startPoint.y];
                    if (territoryTiersAllowed.Length > 0)
                    {
                        if (!territoryTiersAllowed.Contains(territoryTiers[territoryId].ToString())) continue;
                    }
                }
                for (int y = startPoint.x; y < Mathf.Min(width, startPoint.x + vein.Width); y++)
                {
                    for (int x = startPoint.y; x < Mathf.Min(height, startPoint.y + vein.Height); x++)
                    {
                        if (!map[0][y, x].Contains("OCEAN") || resourcesMap[startPoint.z][y, x].Contains("VEIN"))
                        {
                            skip = true;
                            break;
                        }
                        if (haveNonZeroTerritory)
                        {
                            if (territories[y, x] != territoryId)
                            {
                                skip = true;
                                break;
                            }
                        }
                    }
                    if (skip) break;
                }

                if (!skip)
                {
                    count--;
                    for (int y = startPoint.x; y < Mathf.Min(width, startPoint.x + vein.Width); y++)
                    {
                        for (int x = startPoint.y; x < Mathf.Min(height, startPoint.y + vein.Height); x++)
                        {
                            resourcesMap[startPoint.z][y, x] = "FAKE_WATER_GEM_VEIN";
                        }
                    }

                    resourcesMap[startPoint.z][startPoint.x, startPoint.y] = vein.Id;
                    if (count == 0)
                        break;
                }
            }

            return count;
        }

        // Places ground gold veins. A non-empty anchor is skipped unless ignoreResources is set
        // and the cell holds no VEIN, so the first pass needs an empty anchor and the fallback may
        // cover other resources. Footprint cells must be ground, not ocean and free of veins. No
        // range test is made here, so bounds come from the callers' borderSize inset.
        int CreateGroundGoldVeinsFromStartPoints(List<Vector3Int> sps, int count, BuildingData vein, bool ignoreResources, string territoryTiersAllowed)
        {
            if (count <= 0) return count;

            foreach (Vector3Int startPoint in sps)
            {
                bool skip = false;

                if (resourcesMap[startPoint.z][startPoint.x, startPoint.y].Length > 0 && !(ignoreResources && !resourcesMap[startPoint.z][startPoint.x, startPoint.y].Contains("VEIN")))
                    continue;

                int territoryId = 0;
                if (haveNonZeroTerritory)
                {
                    territoryId = territories[startPoint.x, startPoint.y];
                    if (territoryTiersAllowed.Length > 0)
                    {
                        if (!territoryTiersAllowed.Contains(territoryTiers[territoryId].ToString())) continue;
                    }
                }

                for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                {
                    for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                    {
                        if (!map[startPoint.z][y, x].Contains(LOCATION_PARTS.GROUND) || map[startPoint.z][y, x].Contains("OCEAN") || resourcesMap[startPoint.z][y, x].Contains("VEIN"))
                        {
                            skip = true;
                            break;
                        }
                        // This territory test runs whenever territories is non-null; when all ids
                        // are 0, territoryId is 0 and every cell passes.
                        if (territories != null)
                        {
                            if (territories[y, x] != territoryId)
                            {
                                skip = true;
                                break;
                            }
                        }
                    }
                    if (skip) break;
                }

                if (!skip)
                {
                    count--;
                    for (int y = startPoint.x; y < startPoint.x + vein.Width; y++)
                    {
                        for (int x = startPoint.y; x < startPoint.y + vein.Height; x++)
                        {
                            resourcesMap[startPoint.z][y, x] = "FAKE_GROUND_GOLD_VEIN";
                        }
                    }

                    resourcesMap[startPoint.z][startPoint.x, startPoint.y] = vein.Id;
                    if (count == 0)
                        break;
                }
            }

            return count;
        }

        // Places four gold groups in turn: surface ground gold, underground Q1 gold in tier-2
        // territories, surface water gold and underground Q2 water gold. Each group gets a first
        // pass and a fallback. Counts scale goldCount per 65536 cells; for 256 by 256 and the
        // default 2 they are 2, 1, 4 and 1.
        void GenerateGold()
        {
            System.Random random = new System.Random(seed + "GOLD_VEINS".GetStableHashCode());
            // Rounding happens after scaling: goldCount 2 gives 2 * 1 = 2 veins on 256 by 256 and
            // 2 * 4 = 8 on 512 by 512.
            int groundGoldVeinsCount = Mathf.RoundToInt(goldCount * (width * height / 65536f));
            ResourceData groundGoldVein = StaticData.ResourcesSources.Find(bub => bub.Id == "GROUND_GOLD_VEIN");

            startPoints.Clear();

            for (int x = borderSize; x < width - borderSize; x++)
            {
                for (int y = borderSize; y < height - borderSize; y++)
                {
                    if (map[0][x, y].Contains(LOCATION_PARTS.GROUND))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            startPoints.Shuffle(random);

            // The ground gold fallback reuses the same shuffled list, so only the anchor rule
            // changes between the two passes.
            int remainingGroundGoldVeins = CreateGroundGoldVeinsFromStartPoints(startPoints, groundGoldVeinsCount, groundGoldVein, false, "");

            if (remainingGroundGoldVeins > 0)
            {
                CreateGroundGoldVeinsFromStartPoints(startPoints, remainingGroundGoldVeins, groundGoldVein, true, "");
            }

            // The Q1 target uses half of goldCount before scaling, which is 2 / 2 * 1 = 1 on 256
            // by 256.
            groundGoldVeinsCount = Mathf.RoundToInt((goldCount / 2f) * (width * height / 65536f));
            groundGoldVein = StaticData.ResourcesSources.Find(buc => buc.Id == "GROUND_GOLD_VEIN_Q1");
            startPoints.Clear();

            for (int x = borderSize; x < width - borderSize; x++)
            {
                for (int y = borderSize; y < height - borderSize; y++)
                {
                    // Underground candidates are every non-ocean cell of layer 1 inside the
                    // border; the placer still requires ground across the whole footprint.
                    if (!map[1][x, y].Contains("OCEAN"))
                    {
                        startPoints.Add(new Vector3Int(x, y, 1));
                    }
                }
            }

            startPoints.Shuffle(random);

            // The string "2" admits only territories of tier 2.
            remainingGroundGoldVeins = CreateGroundGoldVeinsFromStartPoints(startPoints, groundGoldVeinsCount, groundGoldVein, false, "2");

            if (remainingGroundGoldVeins > 0)
            {
                CreateGroundGoldVeinsFromStartPoints(startPoints, remainingGroundGoldVeins, groundGoldVein, true, "2");
            }

            // Water gold is double the ground count: 2 * 2 * 1 = 4 on 256 by 256.
            int waterVeinsCount = Mathf.RoundToInt(2 * goldCount * (width * height / 65536f));
            ResourceData waterVein = StaticData.ResourcesSources.Find(bud => bud.Id == "WATER_GOLD_VEIN");

            startPoints.Clear();

            for (int x = borderSize; x < width - borderSize; x++)
            {
                for (int y = borderSize; y < height - borderSize; y++)
                {
                    if (map[0][x, y].Contains("OCEAN"))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            startPoints.Shuffle(random);

            remainingGroundGoldVeins = CreateWaterGoldVeinsFromStartPoints(startPoints, waterVeinsCount, waterVein, false, "");

            if (remainingGroundGoldVeins > 0)
            {
                remainingGroundGoldVeins = CreateWaterGoldVeinsFromStartPoints(startPoints, waterVeinsCount, waterVein, true, "");
            }

            // Underground water gold shuffles with its own keyed generator instead of continuing
            // the shared gold one.
            System.Random random1 = new System.Random(seed + "UW_GOLD_VEINS".GetStableHashCode());

            // Two thirds of the water rate: (2 * 2 / 3) * 1 = 1.33 on 256 by 256, which rounds to
            // 1.
            waterVeinsCount = Mathf.RoundToInt((2f * goldCount / 3f) * (width * height / 65536f));
            waterVein = StaticData.ResourcesSources.Find(bue => bue.Id == "WATER_GOLD_VEIN_Q2");

            startPoints.Clear();

            for (int x = borderSize; x < width - borderSize; x++)
            {
                for (int y = borderSize; y < height - borderSize; y++)
                {
                    // Lava cells are left out even when their biome name also contains OCEAN.
                    if (map[1][x, y].Contains("OCEAN") && !map[1][x, y].Contains(LOCATION_PARTS.LAVA))
                    {
                        startPoints.Add(new Vector3Int(x, y, 1));
                    }
                }
            }

            startPoints.Shuffle(random1);

            remainingGroundGoldVeins = CreateWaterGoldVeinsFromStartPoints(startPoints, waterVeinsCount, waterVein, false, "2");

            if (remainingGroundGoldVeins > 0)
            {
                remainingGroundGoldVeins = CreateWaterGoldVeinsFromStartPoints(startPoints, waterVeinsCount, waterVein, true, "2");
            }

        }

        // Places water gem veins on surface ocean, then Q1 gem veins on underground ocean outside
        // lava. Each step has a first pass and a fallback, and both share one generator. For 256
        // by 256 and goldCount 2 the targets are 4 and 2.
        void GenerateGems()
        {
            System.Random random = new System.Random(seed + "GEMS".GetStableHashCode());

            int gemVeinsCount = Mathf.RoundToInt(2 * goldCount * (width * height / 65536f));
            ResourceData gemVein = StaticData.ResourcesSources.Find(bum => bum.Id == "WATER_GEM_VEIN");

            startPoints.Clear();

            for (int x = borderSize; x < width - borderSize; x++)
            {
                for (int y = borderSize; y < height - borderSize; y++)
                {
                    if (map[LEVELS.SURFACE][x, y].Contains("OCEAN"))
                    {
                        startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                    }
                }
            }

            startPoints.Shuffle(random);

            int remainingGroundGoldVeins = CreateGemVeinsFromStartPoints(startPoints, gemVeinsCount, gemVein, false, "");

            if (remainingGroundGoldVeins > 0)
            {
                remainingGroundGoldVeins = CreateGemVeinsFromStartPoints(startPoints, gemVeinsCount, gemVein, true, "");
            }

            // Half the surface gem count: (2 * 2) * 1 / 2 = 2 on a 256 by 256 map.
            gemVeinsCount = Mathf.RoundToInt((2 * goldCount) * (width * height / 65536f) / 2);
            gemVein = StaticData.ResourcesSources.Find(bun => bun.Id == "WATER_GEM_VEIN_Q1");

            startPoints.Clear();

            for (int x = borderSize; x < width - borderSize; x++)
            {
                for (int y = borderSize; y < height - borderSize; y++)
                {
                    if (map[1][x, y].Contains("OCEAN") && !map[1][x, y].Contains(LOCATION_PARTS.LAVA))
                    {
                        startPoints.Add(new Vector3Int(x, y, 1));
                    }
                }
            }

            startPoints.Shuffle(random);

            // No tier filter is passed here, unlike the underground gold.
            remainingGroundGoldVeins = CreateGemVeinsFromStartPoints(startPoints, gemVeinsCount, gemVein, false, "");

            if (remainingGroundGoldVeins > 0)
            {
                remainingGroundGoldVeins = CreateGemVeinsFromStartPoints(startPoints, gemVeinsCount, gemVein, true, "");
            }
        }

        // Runs first and wipes the surface layer to empty while scanning. Cotton and then apple
        // patches go on RICH_GROUND cells with tree noise above 0.03, sharing one start list and
        // one generator. Apples also go, at double coverage, on every DESERT_RICH_GROUND cell.
        // Grass goes on DESERT_OCEAN and, at a fifth of the coverage, on OCEAN, both only where
        // tree noise is above 0.03.
        void GeneratePlants()
        {
            startPoints.Clear();
            System.Random random = new System.Random(seed + "COTTONS".GetStableHashCode());
            // legalBioms is still empty because this stage runs first, so after this add it holds
            // only RICH_GROUND.
            legalBioms.Add(LOCATION_NAMES.RICH_GROUND);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (treeNoise[x, y] > 0.03 && legalBioms.Contains(map[0][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                    // Clearing here resets any surface entries, so a reused map starts plant
                    // placement from blank cells.
                    resourcesMap[0][x, y] = string.Empty;
                }
            }

            SpawnResource(startPoints, cottonCoverage, cottonExpandChance, BUILDING_TYPES.COTTON_TREE, legalBioms, random, false, true);
            // Apples get half the apple coverage and share cotton's start list and generator, so
            // their draws follow cotton's.
            SpawnResource(startPoints, appleCoverage * 0.5f, appleExpandChance, BUILDING_TYPES.APPLE_TREE, legalBioms, random, false, true);

            // This generator is seeded from the raw seed with no stage key.
            random = new System.Random(seed);
            startPoints.Clear();
            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.DESERT_RICH_GROUND);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Desert rich ground takes every matching cell, with no noise threshold.
                    if (legalBioms.Contains(map[0][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            SpawnResource(startPoints, appleCoverage * 2, appleExpandChance, BUILDING_TYPES.APPLE_TREE, legalBioms, random, false, true);

            startPoints.Clear();
            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.DESERT_OCEAN);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (treeNoise[x, y] > 0.03 && legalBioms.Contains(map[0][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            // Both grass passes reseed with the same GRASS key, so each starts from the same
            // random sequence.
            random = new System.Random(seed + "GRASS".GetStableHashCode());
            SpawnResource(startPoints, grassCoverage, grassExpandChance, BUILDING_TYPES.GRASS_TREE, legalBioms, random, false, false);

            startPoints.Clear();
            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.OCEAN);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (treeNoise[x, y] > 0.03 && legalBioms.Contains(map[0][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            random = new System.Random(seed + "GRASS".GetStableHashCode());
            SpawnResource(startPoints, grassCoverage * 0.2f, grassExpandChance, BUILDING_TYPES.GRASS_TREE, legalBioms, random, false, false);
        }

        // Concrete, withered trees and cactuses run in that order under the same rule:
        // DESERT_GROUND cells still empty after the earlier stages. Concrete takes 0.8 of the
        // shared concrete-and-dead-trees coverage, and withered trees take the remaining 0.2.
        void GenerateConcrete()
        {
            startPoints.Clear();
            System.Random random = new System.Random(seed + "CONCRETE".GetStableHashCode());
            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.DESERT_GROUND);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // A cell is skipped if any earlier stage wrote to it, so concrete seeds never
                    // sit on plants, metals, veins or icebergs.
                    if (string.IsNullOrEmpty(resourcesMap[0][x, y]) && legalBioms.Contains(map[0][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            SpawnResource(startPoints, concreteAndDeadTreesCoverage * 0.8f, concreteAndDeadTreesExpandChance, BUILDING_TYPES.CONCRETE_SOURCE, legalBioms, random, false, true);
        }

        // Rescans after concrete, so withered trees seed only in desert ground that concrete left
        // empty.
        void GenerateWitheredTrees()
        {
            startPoints.Clear();
            System.Random random = new System.Random(seed + "DEAD_TREES".GetStableHashCode());
            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.DESERT_GROUND);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (string.IsNullOrEmpty(resourcesMap[0][x, y]) && legalBioms.Contains(map[0][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            SpawnResource(startPoints, concreteAndDeadTreesCoverage * 0.2f, concreteAndDeadTreesExpandChance, BUILDING_TYPES.DEAD_TREE, legalBioms, random, false, true);
        }

        // Cactuses use their own coverage and generator and seed in desert ground left empty by
        // both concrete and withered trees.
        void GenerateCactuses()
        {
            startPoints.Clear();
            System.Random random = new System.Random(seed + "CACTUSES".GetStableHashCode());
            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.DESERT_GROUND);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (string.IsNullOrEmpty(resourcesMap[0][x, y]) && legalBioms.Contains(map[0][x, y]))
                    {
                        startPoints.Add(new Vector3Int(x, y, 0));
                    }
                }
            }

            // An expand chance of 0 is passed for cactuses, where the other resources pass their
            // expand parameter.
            SpawnResource(startPoints, cactusesCoverage, 0, BUILDING_TYPES.CACTUS_TREE, legalBioms, random, false, true);
        }

        // Runs three steps. First it places MILK_ICEBERG patches on empty arctic ocean at 0.7 of
        // the coverage. Then it anchors milk veins on those patches. Finally it places plain
        // ICEBERG patches on arctic ocean cells still empty, at 0.5 of the coverage. One generator
        // serves all three steps, so a change in one shifts the draws of the next.
        void GenerateIcebergs()
        {
            startPoints.Clear();

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Candidates need an empty cell whose biome name contains both OCEAN and
                    // ARCTIC.
                    if (string.IsNullOrEmpty(resourcesMap[0][x, y]))
                    {
                        if (map[0][x, y].Contains("OCEAN"))
                        {
                            if (map[0][x, y].Contains("ARCTIC"))
                            {
                                startPoints.Add(new Vector3Int(x, y, 0));
                            }
                        }
                    }
                }
            }

            System.Random icebergGenerator = new System.Random(seed + "ICEBERG".GetStableHashCode());

            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.ARCTIC_OCEAN);
            legalBioms.Add(LOCATION_NAMES.ARCTIC_RICH_OCEAN);

            SpawnResource(startPoints, icebergCoverage * 0.7f, icebergExpandChance, BUILDING_TYPES.MILK_ICEBERG, legalBioms, icebergGenerator, false, true);

            ResourceData milkVein = StaticData.ResourcesSources.Find(bvq => bvq.Id == "MILK_VEIN");

            startPoints.Clear();

            for (int x = borderSize; x < width - borderSize; x++)
            {
                for (int y = borderSize; y < height - borderSize; y++)
                {
                    // Milk vein anchors come from the milk icebergs just placed, inset by
                    // borderSize.
                    if (resourcesMap[LEVELS.SURFACE][x, y] == "MILK_ICEBERG")
                    {
                        startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                    }
                }
            }

            // Same area rule as iron: 16 milk veins on a 256 by 256 map.
            int milkVeinsCount = Mathf.CeilToInt(width * height / 8192f * 2);
            startPoints.Shuffle(icebergGenerator);

            int remainingMilkVeins = GenerateMilkVeinsFromStartPoints(startPoints, milkVeinsCount, milkVein, false);

            if (remainingMilkVeins > 0)
            {
                startPoints.Clear();
                for (int x = milkVein.Width; x < width - milkVein.Width; x++)
                {
                    for (int y = milkVein.Height; y < height - milkVein.Height; y++)
                    {
                        // Fallback candidates are every ARCTIC_OCEAN or ARCTIC_RICH_OCEAN surface
                        // cell inset by the vein size, filtered by the placer's ignoreResources
                        // rule.
                        if (legalBioms.Contains(map[LEVELS.SURFACE][x, y]))
                        {
                            startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                        }
                    }
                }

                startPoints.Shuffle(icebergGenerator);

                GenerateMilkVeinsFromStartPoints(startPoints, remainingMilkVeins, milkVein, true);
            }

            startPoints.Clear();

            // The rescan after the veins makes plain icebergs seed only in cells that are still
            // empty.
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (string.IsNullOrEmpty(resourcesMap[0][x, y]))
                    {
                        if (map[0][x, y].Contains("OCEAN"))
                        {
                            if (map[0][x, y].Contains("ARCTIC"))
                            {
                                startPoints.Add(new Vector3Int(x, y, 0));
                            }
                        }
                    }
                }
            }

            SpawnResource(startPoints, icebergCoverage * 0.5f, icebergExpandChance, BUILDING_TYPES.ICEBERG, legalBioms, icebergGenerator, false, true);
        }

        // Places TREE patches on empty plain GROUND where tree noise is above 0.33. It then places
        // FIR_TREE patches on every empty ARCTIC_GROUND cell, with no noise filter. Both share the
        // TREES generator, and the seeds need empty cells, so they skip metal patches placed
        // earlier.
        void GenerateForests()
        {
            startPoints.Clear();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // The biome is compared by exact equality, not Contains, so desert or arctic
                    // ground variants never seed forest here.
                    if (treeNoise[x, y] > 0.33 && resourcesMap[LEVELS.SURFACE][x, y].Length == 0 && map[LEVELS.SURFACE][x, y] == LOCATION_NAMES.GROUND)
                    {
                        startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                    }
                }
            }

            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.GROUND);

            System.Random forestGenerator = new System.Random(seed + "TREES".GetStableHashCode());

            SpawnResource(startPoints, forestCoverage, forestExpandChance, BUILDING_TYPES.TREE, legalBioms, forestGenerator, false, true);
            startPoints.Clear();

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (resourcesMap[LEVELS.SURFACE][x, y].Length == 0 && map[LEVELS.SURFACE][x, y] == LOCATION_NAMES.ARCTIC_GROUND)
                    {
                        startPoints.Add(new Vector3Int(x, y, LEVELS.SURFACE));
                    }
                }
            }
            legalBioms.Clear();
            legalBioms.Add(LOCATION_NAMES.ARCTIC_GROUND);

            SpawnResource(startPoints, forestCoverage, forestExpandChance, BUILDING_TYPES.FIR_TREE, legalBioms, forestGenerator, false, true);
        }

        // Plants run first and reset the surface. Metals and forests follow. Gold, gems and
        // icebergs then avoid existing veins, and the desert fillers take the cells that stay
        // empty. The territory-0 extras and the archives come last, so they see every vein.
        GeneratePlants();
        GenerateIronAndCopper();
        GenerateForests();
        GenerateGold();
        GenerateGems();
        GenerateIcebergs();
        GenerateConcrete();
        GenerateWitheredTrees();
        GenerateCactuses();
        AddMandatoryResourceToStartingTerritory();
        GenerateCatArchives();

        // Campaign maps clear a central 127 by 63 block on both layers. For a 256 by 128 map,
        // xOffset = 129 / 2 = 64 and yOffset = 65 / 2 = 32. That empties x 64 to 190 and y 32 to
        // 94, including any veins, archives or fake tags there.
        if (campaign)
        {
            int w = 127, h = 63;

            int xOffset = width - w;
            xOffset /= 2;

            int yOffset = height - h;
            yOffset /= 2;

            for (int x = xOffset; x < xOffset + w; x++)
            {
                for (int y = yOffset; y < yOffset + h; y++)
                {
                    resourcesMap[LEVELS.SURFACE][x, y] = string.Empty;
                    resourcesMap[LEVELS.UNDERGROUND][x, y] = string.Empty;
                }
            }
        }

        // The list returned is the same object now held in the static resourcesMap field.
        return resourcesMap;
    }
}
