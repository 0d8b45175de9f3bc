/*
 * Builds a two-layer tile world as grids of string tile names, with the surface at list index 0
 * and the underground at index 1, plus matching fertility, height (-1 water, 0 flat, 1 hill or
 * mountain) and climate-prefix grids. GenerateBioms runs fixed stages in order: land and hills
 * from noise, islands, arctic and desert belts, mountain passes, rivers and lakes, coastal
 * clean-up, then underground water, lava rivers and lava lakes. Later stages read the tags earlier
 * ones wrote, often by substring tests such as Contains("GROUND"), so renaming a tag or reordering
 * stages changes which cells they touch. Results live in class-level fields and the same lists are
 * returned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System;
using Random = System.Random;
using Exception = System.Exception;
using Console = System.Console;
using System.Runtime.CompilerServices;
using NumSharp;
using Vector2 = UnityEngine.Vector2;
using static UnityEngine.Mathf;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using Newtonsoft.Json;
using UnityEngine.Tilemaps;
using System.Linq;

public partial class Logic : ActiveComponent
{
    /// <summary>
    /// Returns (map, fertility, heightMap, prefixConvert), each a two-element list indexed by
    /// layer. Most stages draw from their own System.Random, seeded with seed plus the stable hash
    /// of a label string such as "RIVER", so one stage's draws do not shift another's. The rp
    /// generator is the exception and is shared by several late passes. The code assumes width and
    /// height are well above the 14-cell ocean border on each side. Island sampling takes Next()
    /// modulo (width - 16) and (height - 16), and campaign mode writes a 127 by 63 block.
    /// </summary>
    public static QuadPair<List<string[,]>, List<float[,]>, List<int[,]>, List<string[,]>> GenerateBioms(int width,
        int height, int seed = -1, float waterLevel = 0.5f, int relief = 2, float richSoilLevel = 0.5f,
        float reliefSparse = 1, float richSparse = 10, int richRelief = 2, float reliefCentralization = 0,
        bool campaign = false,
        float riversLevel = 0.8f, int riversSparse = 5, float riversMultiplier = 0.33f,
        float lakeCoverage = 0.5f, float lakeExpand = 0.27f,
        float hillsLevel = 0.5f, int hillsRelief = 2, float hillsSparse = 10, float hillsCentralization = 0,
        float hillsMix = 0.23f,
        bool generateRivers = true, bool generateHills = true, bool generateLakes = true,
        float temperatureBalance = 0.5f, float tempreatureSpread = 0.15f, int tempRelief = 10, float tempReliefSparse = 10f)
    {
        // The four stage flags and RegenerateMap start true, and the comparisons below only ever
        // set them to true. As the code stands, every stage guarded by these flags therefore runs
        // on each call. The comparisons record which settings differ from the previous call's
        // last* values.
        bool reliefFlag = true;
        bool newResourcesFlag = true;
        RegenerateMap = true;
        bool waterFlag = true;
        bool richFlag = true;
        if (width != lastWidth)
        {
            reliefFlag = true;
            RegenerateMap = true;
            waterFlag = true;
            richFlag = true;
        }

        if (height != lastHeight)
        {
            reliefFlag = true;
            RegenerateMap = true;
            waterFlag = true;
            richFlag = true;
        }

        // Float settings, here and in the checks below, use a 0.01 tolerance, so a change from
        // 0.500 to 0.505 counts as unchanged. Integer settings compare exactly.
        if (relief != lastRelief || reliefSparse != lastReliefSparse || Mathf.Abs(lastReliefCentralization - reliefCentralization) > 0.01f)
        {
            reliefFlag = true;
            waterFlag = true;
            richFlag = true;
            newResourcesFlag = true;
        }

        if (richRelief != lastRichReleif || richSparse != lastRichSparse)
        {
            richFlag = true;
            newResourcesFlag = true;
        }

        if (Mathf.Abs(lastWaterLevel - waterLevel) > 0.01f)
        {
            waterFlag = true;
        }

        if (Mathf.Abs(lastRichLevel - richSoilLevel) > 0.01f)
        {
            richFlag = true;
            newResourcesFlag = true;
        }

        if (lastRiverSparse != riversSparse)
        {
            newResourcesFlag = true;
            richFlag = true;
        }

        if (Mathf.Abs(lastRiverCoverage - riversLevel) > 0.01f)
        {
            newResourcesFlag = true;
            richFlag = true;
        }

        if (Mathf.Abs(lastRiverMult - riversMultiplier) > 0.01f)
        {
            newResourcesFlag = true;
            richFlag = true;
        }

        // The seed feeds every System.Random created below, so a new seed raises every flag.
        if (lastSeed != seed)
        {
            reliefFlag = true;
            RegenerateMap = true;
            waterFlag = true;
            richFlag = true;
            newResourcesFlag = true;
        }

        // Hill settings are compared exactly, with no tolerance, even though several of them are
        // floats.
        if (lastHillsLevel != hillsLevel || lastHillsRelief != hillsRelief || lastHillsSparse != hillsSparse || lastHillsCentralization != hillsCentralization || lastHillsMix != hillsMix)
        {
            reliefFlag = true;
            RegenerateMap = true;
            waterFlag = true;
            richFlag = true;
            newResourcesFlag = true;
        }

        // lastSeed is stored here, before generation starts. The other last* values are stored
        // only at the end of the method.
        lastSeed = seed;
        if (RegenerateMap)
        {
            // Layer 1 is filled entirely with "UNDERGROUND". Later passes overwrite it with
            // climate variants, water and lava only under surface cells that qualify.
            map = new List<string[,]>(); //[0] is overworld, [1] is underground
            map.Add(new string[width, height]);
            map.Add(new string[width, height]);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    map[1][x, y] = "UNDERGROUND";
                }
            }

            // Both fertility layers start at zero. Only the surface layer, fertility[0], is
            // written later; layer 1 stays zero.
            fertility = new List<float[,]>();

            fertility.Add(new float[width, height]);
            fertility.Add(new float[width, height]);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    fertility[0][x, y] = 0;
                    fertility[1][x, y] = 0;
                }
            }
        }

        // The eight neighbour offsets, with the four orthogonal ones first and then the four
        // diagonal ones. The order matters because the river random branch keeps the last
        // qualifying offset, while the downhill search keeps the first strictly lowest one.
        // Reordering this list changes river paths for the same seed.
        List<Vector3Int> magicSphereSkipArray = new List<Vector3Int>();
        magicSphereSkipArray.Add(new Vector3Int(0, -1, 0));
        magicSphereSkipArray.Add(new Vector3Int(0, 1, 0));
        magicSphereSkipArray.Add(new Vector3Int(1, 0, 0));
        magicSphereSkipArray.Add(new Vector3Int(-1, 0, 0));

        magicSphereSkipArray.Add(new Vector3Int(0, -1, 0) + new Vector3Int(1, 0, 0));
        magicSphereSkipArray.Add(new Vector3Int(0, -1, 0) + new Vector3Int(-1, 0, 0));
        magicSphereSkipArray.Add(new Vector3Int(0, 1, 0) + new Vector3Int(-1, 0, 0));
        magicSphereSkipArray.Add(new Vector3Int(0, 1, 0) + new Vector3Int(1, 0, 0));

        if (reliefFlag)
        {
            // heightNoise is kept in a field because the land test, the river start and downhill
            // choices, and the deep-water test further down all read it. Both heightMap layers
            // start as all zeros, meaning flat.
            heightNoise = GenerateNoise(width, height, relief, "HEIGHT", reliefSparse, reliefCentralization);
            heightMap = new List<int[,]>(); // -1 is water, 0 is normal, 1 is mountain
            heightMap.Add(new int[width, height]);
            heightMap.Add(new int[width, height]);

            if (generateHills)
            {
                // A second noise grid used only to blend into the hill test. Without
                // generateHills, heightMap[0] keeps its zero default everywhere except where water
                // is marked.
                float[,] hillsNoise = GenerateNoise(width, height, hillsRelief, "HEIGHT", hillsSparse, hillsCentralization);
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        heightMap[0][x, y] = 0;
                        float centralization = 0.7f;
                        // A cell becomes a hill (1) when the relief noise alone is below this
                        // threshold, or when a blend of relief and hills noise is. Example with
                        // waterLevel 0.5, hillsLevel 0.5 and reliefCentralization 0: the threshold
                        // is 0.25. Relief 0.3 with hillsNoise 0.05 and hillsMix 0.23 blends to
                        // 0.3*0.77 + 0.23*0.05 = 0.2425, which is below 0.25, so the cell is a
                        // hill.
                        float hillsLevelDecisionScalingFactor = hillsLevel * waterLevel / (centralization + (1 - centralization) * (1 - reliefCentralization));
                        if (heightNoise[x, y] < hillsLevelDecisionScalingFactor)
                        {
                            heightMap[0][x, y] = 1;
                        }
                        else
                        {
                            float mix = hillsMix;
                            if (heightNoise[x, y] * (1f-mix) + mix * hillsNoise[x, y] < hillsLevelDecisionScalingFactor)
                            {
                                heightMap[0][x, y] = 1;
                            }
                        }
                    }
                }
            }
        }
        if (waterFlag | richFlag)
        {
            // Land is wherever heightNoise is below this threshold, so lower noise means land. The
            // divisor 0.7 + 0.3*(1 - reliefCentralization) moves the threshold. With waterLevel
            // 0.5, reliefCentralization 0 gives 0.5/1.0 = 0.5, and reliefCentralization 1 gives
            // 0.5/0.7, about 0.714, which turns more cells to land.
            float centralization = 0.7f; //from (0 to 1), 0.5 means middle
            float waterLevelDecisionScalingFactor = waterLevel / (centralization + (1 - centralization) * (1 - reliefCentralization));

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (heightNoise[x, y] < waterLevelDecisionScalingFactor)
                    {
                        map[0][x, y] = "GROUND";
                    }
                    else
                    {
                        // Ocean overrides any hill mark, so at this point heightMap[0] is -1 on
                        // every ocean cell, whatever the hills pass set.
                        map[0][x, y] = "OCEAN";
                        heightMap[0][x, y] = -1;
                    }

                }
            }
            // Campaign mode forces a centred 127 by 63 rectangle to flat ground. Example with
            // width 256 and height 128: cX = (256-127)/2 = 64 and cY = (128-63)/2 = 32, so x
            // 64..190 and y 32..94 become ground. Integer division rounds an odd leftover down.
            if (campaign)
            {
                int campaignWidth = 127;
                int campaignHeight = 63;
                int cX = width;
                cX -= campaignWidth;
                cX /= 2;

                int cY = height;
                cY -= campaignHeight;
                cY /= 2;

                for (int x = cX; x < cX + campaignWidth; x++)
                {
                    for (int y = cY; y < cY + campaignHeight; y++)
                    {
                        map[0][x, y] = "GROUND";
                        heightMap[0][x, y] = 0;

                    }
                }
            }
        }

        // Islands get up to (width / 64) * 3 centres, for example 12 for width 256. Each centre
        // comes from sampling a 16 by 16 square that holds no tile whose name contains "GROUND".
        // Sampling stops after 800 attempts, so on land-heavy maps fewer islands may be placed.
        int islandSize = 16;
        int islandSize2 = islandSize * islandSize;
        // This generator drives both the placement of the squares and the growth of every island,
        // so the island shapes depend on how many placement attempts came first.
        System.Random islandsRng = new System.Random(seed + "ISLANDS".GetStableHashCode());
        int islandsCount = (width / 64) * 3;
        List<Vector3Int> islands = new List<Vector3Int>();
        int islandsCounter = 0;
        int islandsCounter2 = 0;
        while (islandsCounter < islandsCount)
        {
            islandsCounter2++;

            if (islandsCounter2 > 800) break;

            // Next() is non-negative, so the square's lower-left corner falls in [0, width - 16)
            // and [0, height - 16) and the whole square fits inside the grid. The stored centre is
            // the corner plus 8 on each axis.
            Vector3Int islandCandidate = new Vector3Int(islandsRng.Next() % (width - islandSize), islandsRng.Next() % (height - islandSize), 0);
            bool allEmpty = true;
            for (int dx = islandCandidate.x; dx < islandCandidate.x + islandSize; dx++)
            {
                for (int dy = islandCandidate.y; dy < islandCandidate.y + islandSize; dy++)
                {
                    if (map[0][dx, dy].Contains("GROUND"))
                    {
                        allEmpty = false;
                        break;
                    }
                }
                if (!allEmpty) break;
            }
            if (allEmpty)
            {
                islands.Add(islandCandidate + new Vector3Int(islandSize / 2, islandSize / 2, 0));
                islandsCounter++;
            }

        }

        List<Vector3Int> islandNecessaryLand = new List<Vector3Int>();
        int ixx = 0;
        int currentIslandEmptyGround = islandSize * islandSize / 2;
        while (ixx < islands.Count)
        {
            Vector3Int islandCenter = islands[ixx];
            ixx++;

            islandNecessaryLand.Clear();
            islandNecessaryLand.Add(islandCenter);
            // Each island grows from its centre to a random target of round((0.5 + 0.5r) * 16 * 16
            // / 2) cells, which means 64 to 128 land cells.
            currentIslandEmptyGround = Mathf.RoundToInt((((float)islandsRng.NextDouble()) * 0.5f + 0.5f) * islandSize * islandSize / 2.0f);
            // Growth works on a frontier list. 80% of the time the head of the list is painted,
            // otherwise a random member is. Painting sets GROUND at height 0 and counts down the
            // target. The loop ends at zero or when the frontier empties. RemoveAt(0) drops the
            // head whichever cell was painted, and the painted cell's in-bounds 8-neighbours that
            // are not already on the list are appended.
            while (islandNecessaryLand.Count > 0)
            {
                if (islandsRng.NextDouble() < 0.8f)
                {
                    islandCenter = islandNecessaryLand[0];
                }
                else
                {
                    islandCenter = islandNecessaryLand[islandsRng.Next() % islandNecessaryLand.Count];
                }
                map[0][islandCenter.x, islandCenter.y] = "GROUND";
                heightMap[0][islandCenter.x, islandCenter.y] = 0;
                currentIslandEmptyGround--;
                if (currentIslandEmptyGround == 0) break;

                islandNecessaryLand.RemoveAt(0);
                foreach (Vector3Int sq in magicSphereSkipArray)
                {
                    Vector3Int islandVector = islandCenter + sq;
                    if (islandVector.x < 0 || islandVector.x >= width || islandVector.y < 0 || islandVector.y >= height) continue;
                    if (!islandNecessaryLand.Contains(islandVector))
                    {
                        islandNecessaryLand.Add(islandVector);
                    }
                }
            }
        }

        // prefixConvert holds a climate label per cell, where null means temperate. Later passes
        // test it with string.IsNullOrEmpty to choose between plain and "ARCTIC_"- or
        // "DESERT_"-prefixed tile names. Only layer 0 is written, and the underground passes read
        // this surface prefix.
        prefixConvert = new List<string[,]>();
        prefixConvert.Add(new string[width, height]);
        prefixConvert.Add(new string[width, height]);

        // Climate bands: arctic lies toward high y and desert toward low y, and temperatureNoise
        // bends each edge. With height 128, spread 0.15 and balance 0.5: arcticThreshold = 128 -
        // 19.2 = 108.8, arcticDecay = 128 - min(54, 38.4) = 89.6, desertThreshold = 19.2 and
        // desertDecay = 38.4. Raising temperatureBalance raises both thresholds, which shrinks the
        // arctic band and widens the desert band.
        var temperatureNoise = GenerateNoise(width, height, tempRelief, "HEIGHT", tempReliefSparse, 0f);
        float arcticThreshold = height - height * tempreatureSpread * (1.5f - temperatureBalance);
        float arcticDecay = height - Mathf.Min(height / 2 - 10, height * 2.0f * tempreatureSpread * (1.5f - temperatureBalance));

        float desertThreshold = height * tempreatureSpread * (0.5f + temperatureBalance);
        float desertDecay = Mathf.Min(height / 2 - 10, height * 2.0f * tempreatureSpread * (0.5f + temperatureBalance));

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                // A cell is arctic when the linear term plus the noise-weighted term is positive.
                // With the numbers above and noise 0.5, y 120 gives 0.103 + 0.5*0.339 = 0.272,
                // which is arctic. y 100 gives -0.081 + 0.5*0.116 = -0.023, which is not. Ocean
                // names are not changed here; the "ARCTIC_" ocean prefix is applied after the
                // desert pass.
                float arcticHeat = ((y - arcticThreshold) / arcticThreshold) + ((temperatureNoise[x, y]) * (y - arcticDecay) / arcticDecay);
                if (arcticHeat > 0)
                {
                    prefixConvert[0][x, y] = "ARCTIC";
                    // Any name containing "GROUND", island ground included, is replaced whole by
                    // "ARCTIC_GROUND". The underground below becomes "ARCTIC_UNDERGROUND" whether
                    // the surface is land or water.
                    if (map[0][x, y].Contains("GROUND")) map[0][x, y] = "ARCTIC_GROUND";
                    map[1][x, y] = "ARCTIC_UNDERGROUND";
                }
            }
        }

        if (generateHills)
        {
            if (reliefFlag)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Only exact "GROUND" cells at height 0 with a hill cell among their 8
                        // neighbours become IMPASSABLE. Mountains therefore form a rim around hill
                        // regions, while hill cells keep their ground name and arctic ground is
                        // skipped.
                        if (heightMap[0][x, y] == 0 && map[0][x, y] == "GROUND")
                        {
                            bool okay = false;
                            foreach (Vector3Int sq in magicSphereSkipArray)
                            {
                                if (x + sq.x < 0 || x + sq.x >= width || y + sq.y < 0 || y + sq.y >= height) continue;
                                if (heightMap[0][x + sq.x, y + sq.y] == 1)
                                {
                                    okay = true;
                                    break;
                                }

                            }
                            if (okay)
                            {
                                map[0][x, y] = "IMPASSABLE";

                            }
                        }
                    }
                }

                // Each 8-connected IMPASSABLE region is collected by breadth-first search.
                // mountainsVisiting marks cells already queued so that none is queued twice.
                // mountainsVisited stops a region from being collected again when the scan reaches
                // its other cells.
                List<Vector3Int> mountainDistrict = new List<Vector3Int>();

                bool[,] mountainsVisited = new bool[width, height];
                bool[,] mountainsVisiting = new bool[width, height];
                // mp only sets the run and gap lengths of the passes cut through each range.
                var mp = new System.Random("IMPASSABLE".GetStableHashCode() + seed);
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        if (!mountainsVisited[x, y] && map[0][x, y] == "IMPASSABLE")
                        {
                            mountainDistrict.Clear();
                            List<Vector3Int> queue = new List<Vector3Int>();
                            queue.Add(new Vector3Int(x, y, 0));
                            while (queue.Count > 0)
                            {
                                Vector3Int q = queue[0];
                                mountainsVisited[q.x, q.y] = true;
                                mountainDistrict.Add(q);
                                queue.RemoveAt(0);
                                foreach (Vector3Int sq in magicSphereSkipArray)
                                {
                                    Vector3Int v = q + sq;
                                    if (v.x < 0 || v.x >= width || v.y < 0 || v.y >= height) continue;
                                    if (!mountainsVisited[v.x, v.y] && !mountainsVisiting[v.x, v.y])
                                    {
                                        if (map[0][v.x, v.y] == "IMPASSABLE")
                                        {
                                            queue.Add(new Vector3Int(v.x, v.y, 0));
                                            mountainsVisiting[v.x, v.y] = true;
                                        }
                                    }
                                }
                            }

                            // Walking the district in search order, a run of resourceRequest cells
                            // is turned back into ground, and the next resourceDelay cells stay
                            // IMPASSABLE. This cuts passes through the range. The first run is 12
                            // cells with a gap of 40. After that, runs are max(3, round(12*(0.3 +
                            // 0.7r))), which gives 4 to 12, and gaps are round(100*(0.5 + r)),
                            // about 50 to 150. For a 100-cell district, cells 0..11 open and
                            // 12..51 stay; then, for example, 52..59 open and the next gap passes
                            // the end.
                            int totalRock = 0;
                            int resourceRequest = 12;
                            int resourceDelay = 40;
                            while (totalRock < mountainDistrict.Count)
                            {
                                for (int i = totalRock; i < Mathf.Min(totalRock + resourceRequest, mountainDistrict.Count); i++)
                                {
                                    // A reopened cell becomes rich ground when at least two of its
                                    // in-bounds 8-neighbours have "RICH" in their name.
                                    int rich = 0;
                                    foreach (Vector3Int sq in magicSphereSkipArray)
                                    {
                                        Vector3Int v = mountainDistrict[i] + sq;
                                        if (v.x < 0 || v.x >= width || v.y < 0 || v.y >= height) continue;
                                        if (map[0][v.x, v.y].Contains("RICH"))
                                        {
                                            rich++;
                                        }
                                    }
                                    // The climate prefix is read at (x, y), the cell where the
                                    // scan found this district. All cells reopened in one district
                                    // therefore share that cell's prefix.
                                    if (string.IsNullOrEmpty(prefixConvert[0][x, y]))
                                    {
                                        map[0][mountainDistrict[i].x, mountainDistrict[i].y] = rich >= 2 ? "RICH_GROUND" : "GROUND";
                                    }
                                    else
                                    {
                                        map[0][mountainDistrict[i].x, mountainDistrict[i].y] = prefixConvert[0][x, y] + ((rich >= 2) ? "_RICH_GROUND" : "_GROUND");
                                    }
                                }
                                totalRock += (resourceRequest + resourceDelay);
                                resourceRequest = Mathf.Max(3, Mathf.RoundToInt(12.0f * (.3f + .7f * (float)mp.NextDouble())));
                                resourceDelay = Mathf.RoundToInt(100.0f * (.5f + (float)mp.NextDouble()));
                            }

                        }
                    }
                }

                // The remaining IMPASSABLE cells, meaning the rim minus the reopened passes, get
                // height 1.
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        if (map[0][x, y] == "IMPASSABLE")
                            heightMap[0][x, y] = 1;
                    }
                }
            }
        }

        // A 14-cell band along every edge is forced to ocean at height -1, overriding land,
        // islands and mountains. River starts and lake ground seeds are only taken inside this
        // band.
        int basicHorizonLimitation = 14;
        if (waterFlag | richFlag)
        {
            for (int x = 0; x < basicHorizonLimitation; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    map[0][x, y] = "OCEAN";
                    heightMap[0][x, y] = -1;
                }
            }

            for (int x = width - basicHorizonLimitation; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    map[0][x, y] = "OCEAN";
                    heightMap[0][x, y] = -1;
                }
            }

            // These two loops index [y, x] with y running over width, so they cover the bottom and
            // top bands across the full width.
            for (int y = 0; y < width; y++)
            {
                for (int x = 0; x < basicHorizonLimitation; x++)
                {
                    map[0][y, x] = "OCEAN";
                    heightMap[0][y, x] = -1;
                }
            }

            for (int y = 0; y < width; y++)
            {
                for (int x = height - basicHorizonLimitation; x < height; x++)
                {
                    map[0][y, x] = "OCEAN";
                    heightMap[0][y, x] = -1;
                }
            }
        }
        // The rich noise grids are stored in fields. Ground and water use differently labelled
        // noise calls.
        if (richFlag)
        {
            richGroundNoise = GenerateNoise(width, height, richRelief, "RICH_SOIL", richSparse, 0.5f);
            richOceanNoise = GenerateNoise(width, height, richRelief, "RICH_OCEAN", richSparse, 0.5f);
        }
        if (waterFlag | richFlag)
        {
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Fertility copies the rich noise: ground noise for "ARCTIC_GROUND" and exact
                    // "GROUND", ocean noise for other names containing "GROUND" or "OCEAN". Only
                    // the temperate branch adds the "RICH_" prefix, and only when the noise
                    // exceeds richSoilLevel; for example, 0.62 > 0.5 gives "RICH_GROUND" or
                    // "RICH_OCEAN". Arctic cells keep their names.
                    if (map[0][x, y].Contains("ARCTIC"))
                    {
                        if (map[0][x, y] == "ARCTIC_GROUND")
                        {
                            fertility[0][x, y] = richGroundNoise[x, y];
                        }
                        else
                        {
                            fertility[0][x, y] = richOceanNoise[x, y];
                        }
                    }
                    else if (map[0][x, y].Contains("GROUND") || map[0][x, y].Contains("OCEAN"))
                    {
                        if (map[0][x, y] == "GROUND")
                        {
                            fertility[0][x, y] = richGroundNoise[x, y];
                            if (richGroundNoise[x, y] > richSoilLevel)
                            {
                                map[0][x, y] = "RICH_" + map[0][x, y];
                            }
                        }
                        else
                        {
                            fertility[0][x, y] = richOceanNoise[x, y];
                            if (richOceanNoise[x, y] > richSoilLevel)
                            {
                                map[0][x, y] = "RICH_" + map[0][x, y];
                            }
                        }
                    }
                }
            }
        }

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                // A cell is desert when the desert heat is positive, which happens near y 0. With
                // desertThreshold 19.2, desertDecay 38.4 and noise 0.5, y 10 gives 0.479 +
                // 0.5*0.740 = 0.849, which is desert. y 30 gives -0.5625 + 0.5*0.219 = -0.453,
                // which is not.
                float desertHeat = (desertThreshold - y) / desertThreshold;
                desertHeat += ((temperatureNoise[x, y]) * (desertDecay - y) / desertDecay);
                // Passable cells get "DESERT_" in front of their whole name, so "RICH_GROUND"
                // becomes "DESERT_RICH_GROUND". IMPASSABLE cells keep their name but still get the
                // DESERT record, which later mountain-to-ground conversions read. A desert record
                // overwrites an earlier ARCTIC one.
                if (!map[0][x, y].Contains("IMPASSABLE"))
                {
                    if (desertHeat > 0)
                    {
                        prefixConvert[0][x, y] = "DESERT";
                        map[0][x, y] = "DESERT_" + map[0][x, y];
                        map[1][x, y] = "DESERT_UNDERGROUND";
                    }
                }
                else
                {
                    if (desertHeat > 0)
                    {
                        prefixConvert[0][x, y] = "DESERT";
                    }
                }
            }
        }
        // The same arctic formula as before, now used only to prefix names containing "OCEAN" with
        // "ARCTIC_"; for example, "RICH_OCEAN" becomes "ARCTIC_RICH_OCEAN".
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                float arcticHeat = ((y - arcticThreshold) / arcticThreshold) + ((temperatureNoise[x, y]) * (y - arcticDecay) / arcticDecay);
                if (arcticHeat > 0 && map[0][x, y].Contains("OCEAN"))
                {
                    map[0][x, y] = "ARCTIC_" + map[0][x, y];
                }
            }
        }
        // Fresh lock grids are made on each call. A river whose start cell is locked is skipped.
        lockedByRivers = new List<bool[,]>();
        lockedByRivers.Add(new bool[width, height]);
        lockedByRivers.Add(new bool[width, height]);

        if (generateRivers && reliefFlag | waterFlag | richFlag | newResourcesFlag)
        {
            // riversRng shuffles the main start cells and drives every walk's random choices.
            // riversExtraRng only shuffles the extra start cells.
            System.Random riversRng = new System.Random("RIVER".GetStableHashCode() + seed);
            System.Random riversExtraRng = new System.Random("RIVER_EXTRA".GetStableHashCode() + seed);
            List<Vector3Int> possibleEmptyGroundGoodRiverOrigin = new List<Vector3Int>();
            for (int x = basicHorizonLimitation; x < width - basicHorizonLimitation; x++)
            {
                for (int y = basicHorizonLimitation; y < height - basicHorizonLimitation; y++)
                {
                    lockedByRivers[0][x, y] = false;
                    lockedByRivers[1][x, y] = false;
                    float centralization = 0.7f;

                    // Start candidates are interior cells whose noise is below riversLevel times
                    // the water threshold; for example, 0.8 times 0.5 gives 0.4. After shuffling,
                    // the first round(riversMultiplier * count) are kept, for example 330 of 1000
                    // at 0.33.
                    if (heightNoise[x, y] < riversLevel * waterLevel / (centralization + (1 - centralization) * (1 - reliefCentralization)))
                    {
                        possibleEmptyGroundGoodRiverOrigin.Add(new Vector3Int(x, y, 0));
                    }
                }
            }
            possibleEmptyGroundGoodRiverOrigin.Shuffle(riversRng);

            List<Vector3Int> trueRivers = new List<Vector3Int>();
            List<Vector3Int> otherRivers = new List<Vector3Int>();
            for (int x = 0; x < Mathf.RoundToInt(riversMultiplier * possibleEmptyGroundGoodRiverOrigin.Count); x++)
            {
                trueRivers.Add(possibleEmptyGroundGoodRiverOrigin[x]);
            }

            // Extra starts come from flat interior cells below the water threshold, shuffled
            // separately. Their count is 2% of the kept starts, for example round(330 * 0.02) = 7,
            // capped by how many such cells exist.
            for (int x = basicHorizonLimitation; x < width - basicHorizonLimitation; x++)
            {
                for (int y = basicHorizonLimitation; y < height - basicHorizonLimitation; y++)
                {
                    if (heightMap[0][x, y] == 0)
                    {
                        float centralization = 0.7f;
                        if (heightNoise[x, y] < waterLevel / (centralization + (1 - centralization) * (1 - reliefCentralization)))
                        {
                            otherRivers.Add(new Vector3Int(x, y, 0));
                        }
                    }
                }
            }
            otherRivers.Shuffle(riversExtraRng);
            int extraRiversCount = Mathf.RoundToInt(trueRivers.Count * 0.02f);
            for (int x = 0; x < Mathf.Min(extraRiversCount, otherRivers.Count); x++)
            {
                trueRivers.Add(otherRivers[x]);
            }


            // Each walk paints cells "RIVER" until it stands on a tile whose name contains "OCEAN"
            // or passes 1000 steps. Each finished river is renamed "PLACEHOLDER_OCEAN", which
            // contains "OCEAN", so a later river ends where it reaches an earlier one.
            for (int ii = 0; ii < trueRivers.Count; ii++)
            {
                Vector3Int currentRiverStartPosition = trueRivers[ii];
                if (lockedByRivers[currentRiverStartPosition.z][currentRiverStartPosition.x, currentRiverStartPosition.y]) continue;
                Vector3Int currentPosition = currentRiverStartPosition;
                List<Vector3Int> currentRiver = new List<Vector3Int>();
                Vector3Int lastPosition = Vector3Int.zero;
                int waterFailsafe = 0;
                while (!map[0][currentPosition.x, currentPosition.y].Contains("OCEAN"))
                {
                    if (waterFailsafe > 1000) break;
                    waterFailsafe++;
                    currentRiver.Add(currentPosition);
                    map[0][currentPosition.x, currentPosition.y] = "RIVER";
                    lockedByRivers[currentPosition.z][currentPosition.x, currentPosition.y] = true;
                    float minValue = int.MaxValue;
                    Vector3Int bestVector = Vector3Int.zero;
                    // Each step is chosen in priority order. First comes a rare 1.5% random
                    // branch, then a 20% chance to repeat the previous offset, then the
                    // lowest-noise neighbour. Vector3Int.zero marks "no choice yet".
                    if (riversRng.NextDouble() < 0.015f)
                    {
                        foreach (Vector3Int sq in magicSphereSkipArray)
                        {
                            Vector3Int sq2 = currentPosition + sq;
                            if (map[0][sq2.x, sq2.y] != "RIVER")
                            {

                                // The angle test keeps a step only if it points within 90 degrees
                                // of the direction from the river's start to the target, so rivers
                                // keep heading away from their source. The test is waived while
                                // the river has at most one cell. Example: with start (20,20) and
                                // current (22,20), step (-1,0) targets (21,20); start-to-target is
                                // (1,0), the angle is 180, and the step is rejected.
                                if (Vector3.Angle(sq, sq2 - currentRiverStartPosition) < 90 || currentRiver.Count <= 1)
                                {
                                    bestVector = sq2;
                                }
                            }
                        }
                    }

                    if (bestVector == Vector3Int.zero)
                    {
                        // lastPosition holds the previous step's offset, which is zero before the
                        // first step. On the first step the inertia target is therefore the
                        // current cell, which is already "RIVER", so it is not taken.
                        Vector3Int inertiaSQ2 = currentPosition + lastPosition;
                        if (map[0][inertiaSQ2.x, inertiaSQ2.y] != "RIVER")
                        {
                            if (riversRng.NextDouble() < 0.2f)
                            {
                                bestVector = inertiaSQ2;
                            }
                        }
                    }
                    if (bestVector == Vector3Int.zero)
                    {
                        // The downhill choice is the first non-river neighbour with strictly the
                        // lowest heightNoise that also passes the angle test. minValue starts at
                        // int.MaxValue, so any such neighbour can win. If none qualifies, the walk
                        // stops where it is.
                        foreach (Vector3Int sq in magicSphereSkipArray)
                        {
                            Vector3Int sq2 = currentPosition + sq;
                            if (map[0][sq2.x, sq2.y] != "RIVER" && heightNoise[sq2.x, sq2.y] < minValue)
                            {

                                if (Vector3.Angle(sq, sq2 - currentRiverStartPosition) < 90 || currentRiver.Count <= 1)
                                {
                                    minValue = heightNoise[sq2.x, sq2.y];
                                    bestVector = sq2;
                                }
                            }
                        }
                    }

                    if (bestVector == Vector3Int.zero) break;

                    lastPosition = bestVector - currentPosition;
                    // Extra cells keep the channel connected and wide. A diagonal step such as
                    // (1,1) from (30,40) also paints (31,40), so the channel stays 4-connected. A
                    // horizontal step also paints the cell above the current one, and a vertical
                    // step paints the cell to its right, giving a two-cell-wide channel.
                    if (Mathf.Abs(lastPosition.x) + Mathf.Abs(lastPosition.y) == 2)
                    {
                        Vector3Int r2 = currentPosition;
                        r2.x += lastPosition.x;
                        map[0][r2.x, r2.y] = "RIVER";
                        lockedByRivers[r2.z][r2.x, r2.y] = true;
                        currentRiver.Add(r2);
                    }
                    else if (Mathf.Abs(lastPosition.x) == 1)
                    {
                        Vector3Int r2 = currentPosition;
                        r2.y += 1;
                        map[0][r2.x, r2.y] = "RIVER";
                        lockedByRivers[r2.z][r2.x, r2.y] = true;
                        currentRiver.Add(r2);
                    }
                    else if (Mathf.Abs(lastPosition.y) == 1)
                    {
                        Vector3Int r2 = currentPosition;
                        r2.x += 1;
                        map[0][r2.x, r2.y] = "RIVER";
                        lockedByRivers[r2.z][r2.x, r2.y] = true;
                        currentRiver.Add(r2);
                    }
                    currentPosition = bestVector;
                }
                // The finished river turns into "PLACEHOLDER_OCEAN", which the lake, fertility and
                // water-naming passes below read as river water.
                foreach (Vector3Int r in currentRiver)
                {
                    map[0][r.x, r.y] = "PLACEHOLDER_OCEAN";
                }

                // Locks a square of side 2 * riversSparse around the start; for example, x 45..54
                // for start x 50 and riversSparse 5. Nearby start cells are then skipped. Only
                // start cells are tested against the lock, so a walk may still cross locked cells.
                for (int x = Mathf.Max(0, currentRiverStartPosition.x - riversSparse); x < Mathf.Min(width, currentRiverStartPosition.x + riversSparse); x++)
                {
                    for (int y = Mathf.Max(0, currentRiverStartPosition.y - riversSparse); y < Mathf.Min(width, currentRiverStartPosition.y + riversSparse); y++)
                    {
                        lockedByRivers[0][x, y] = true;
                    }
                }
            }
        }

        if (generateLakes && reliefFlag | waterFlag | richFlag | newResourcesFlag)
        {
            System.Random lakeRng = new System.Random("LAKES".GetStableHashCode() + seed);

            List<Vector3Int> possibleLakePositions = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[0][x, y] == "PLACEHOLDER_OCEAN")
                    {
                        possibleLakePositions.Add(new Vector3Int(x, y, 0));
                    }
                }
            }
            List<Vector3Int> possibleEmptyGroundGoodLakeSpawn = new List<Vector3Int>();
            for (int x = basicHorizonLimitation; x < width - basicHorizonLimitation; x++)
            {
                for (int y = basicHorizonLimitation; y < height - basicHorizonLimitation; y++)
                {
                    if (map[0][x, y].Contains("GROUND"))
                    {
                        possibleEmptyGroundGoodLakeSpawn.Add(new Vector3Int(x, y, 0));
                    }
                }
            }
            possibleEmptyGroundGoodLakeSpawn.Shuffle(lakeRng);
            // Lake seeds are all river cells plus a share of interior ground cells:
            // min(groundCount, max(riverCells / 10, round(groundCount * 0.01))). For example, 300
            // river cells and 5000 ground cells give max(30, 50) = 50 extra seeds. The combined
            // list is shuffled before it is handed on.
            int lakesCount1 = Mathf.Min(possibleEmptyGroundGoodLakeSpawn.Count, Mathf.Max(possibleLakePositions.Count / 10, Mathf.RoundToInt(possibleEmptyGroundGoodLakeSpawn.Count * 0.01f)));
            for (int x = 0; x < lakesCount1; x++)
            {
                possibleLakePositions.Add(possibleEmptyGroundGoodLakeSpawn[x]);
            }

            possibleLakePositions.Shuffle(lakeRng);

            List<string> supportedBlocks = new List<string>();
            supportedBlocks.Add("GROUND");
            supportedBlocks.Add("ARCTIC_GROUND");
            supportedBlocks.Add("RICH_GROUND");
            supportedBlocks.Add("PLACEHOLDER_OCEAN");
            supportedBlocks.Add("DESERT_GROUND");
            supportedBlocks.Add("DESERT_RICH_GROUND");
            // SpawnBiom receives the seeds, lakeCoverage, 0.7 + lakeExpand * 0.3 (0.781 at the
            // default 0.27), the "LAKE" tag, the names listed above, lakeRng and layer 0.
            SpawnBiom(possibleLakePositions, lakeCoverage, 0.7f + lakeExpand * 0.3f, "LAKE", supportedBlocks, lakeRng, 0);
        }

        // Ground near water gains fertility. The window ii, jj runs from -2 to 1, a 4 by 4 block
        // offset toward lower x and y. A plain or desert ground cell with a river or lake cell in
        // that window gets +0.4, capped at 1. It becomes rich if the result exceeds richSoilLevel;
        // for example, 0.3 rises to 0.7 > 0.5. The loop bounds keep the window inside the grid.
        if (reliefFlag | waterFlag | newResourcesFlag)
        {
            int radius = 2;
            for (int x = radius + 1; x < width - radius - 1; x++)
            {
                for (int y = radius + 1; y < height - radius - 1; y++)
                {
                    if (map[0][x, y] == "GROUND")
                    {
                        bool ok = false;
                        for (int ii = -radius; ii < radius; ii++)
                        {
                            for (int jj = -radius; jj < radius; jj++)
                            {
                                Vector2Int sq = new Vector2Int(x + ii, y + jj);

                                if (map[0][sq.x, sq.y] == "PLACEHOLDER_OCEAN" || map[0][sq.x, sq.y] == "LAKE")
                                {
                                    ok = true;
                                    break;
                                }
                            }
                            if (ok) break;
                        }
                        if (ok)
                        {
                            fertility[0][x, y] = Mathf.Min(fertility[0][x, y] + 0.4f, 1f);

                            if (fertility[0][x, y] > richSoilLevel)
                            {
                                map[0][x, y] = "RICH_" + map[0][x, y];
                                if (fertility[0][x, y] == 0) Debug.LogError("*");
                            }
                        }
                    }
                    else if (map[0][x, y] == "DESERT_GROUND")
                    {
                        bool ok = false;
                        for (int ii = -radius; ii < radius; ii++)
                        {
                            for (int jj = -radius; jj < radius; jj++)
                            {
                                Vector2Int sq = new Vector2Int(x + ii, y + jj);
                                if (map[0][sq.x, sq.y] == "PLACEHOLDER_OCEAN" || map[0][sq.x, sq.y] == "LAKE")
                                {
                                    ok = true;
                                    break;
                                }
                            }
                            if (ok) break;
                        }
                        if (ok)
                        {
                            fertility[0][x, y] = Mathf.Min(fertility[0][x, y] + 0.4f, 1f);
                            if (fertility[0][x, y] > richSoilLevel)
                            {
                                map[0][x, y] = "DESERT_RICH_GROUND";
                            }
                        }
                    }
                }
            }
        }
        // rp is one generator shared by this pass and the three later random passes. Adding,
        // removing or reordering draws in any of them changes the later results for the same seed.
        var rp = new System.Random("WOOD_OCEAN".GetStableHashCode() + seed);
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                if (map[0][x, y].Contains("OCEAN") || map[0][x, y] == "LAKE")
                {
                    // k2 decides whether the underground below a water cell becomes water. River
                    // and lake cells qualify only when they have no climate prefix. Other water
                    // qualifies when it is temperate, or when it is prefixed and its heightNoise
                    // exceeds 1.3 times the water threshold, for example above 0.65 for a
                    // threshold of 0.5.
                    bool k2 = false;
                    if (map[0][x, y] == "PLACEHOLDER_OCEAN" || map[0][x, y] == "LAKE")
                    {
                        if (string.IsNullOrEmpty(prefixConvert[0][x, y]))
                        {
                            k2 = true;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(prefixConvert[0][x, y]))
                        {
                            float centralization = 0.7f;
                            if (heightNoise[x, y] > 1.3f * (waterLevel / (centralization + (1 - centralization) * (1 - reliefCentralization))))
                            {
                                k2 = true;
                            }
                        }
                        else
                        {
                            k2 = true;
                        }
                    }

                    if (k2)
                    {
                        heightMap[1][x, y] = -1;

                        // On 2% of qualifying river cells, the 3 by 3 block around the cell is
                        // checked. If it holds at most 5 water cells, the centre included, every
                        // water cell in the block gets "WOOD_OCEAN" underground. Otherwise only
                        // this cell gets "UNDERGROUND_OCEAN".
                        if (map[0][x, y] == "PLACEHOLDER_OCEAN" && rp.NextDouble() < 0.02f)
                        {
                            int oceansAround = 0;
                            for (int ii = -1; ii <= 1; ii++)
                            {
                                for (int jj = -1; jj <= 1; jj++)
                                {
                                    int xx = x + ii;
                                    int yy = y + jj;
                                    if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                    if (map[0][xx, yy].Contains("OCEAN") || map[0][xx, yy] == "LAKE")
                                    {
                                        oceansAround++;
                                    }
                                }
                            }
                            if (oceansAround <= 5)
                            {
                                for (int ii = -1; ii <= 1; ii++)
                                {
                                    for (int jj = -1; jj <= 1; jj++)
                                    {
                                        int xx = x + ii;
                                        int yy = y + jj;
                                        if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                        if (map[0][xx, yy].Contains("OCEAN") || map[0][xx, yy] == "LAKE")
                                        {
                                            map[1][xx, yy] = "WOOD_OCEAN";
                                            heightMap[1][xx, yy] = -1;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                map[1][x, y] = "UNDERGROUND_OCEAN";
                            }
                        }
                        else
                        {
                            map[1][x, y] = "UNDERGROUND_OCEAN";
                        }
                    }
                }
            }
        }

        // First, 1.2% of river cells whose 3 by 3 block holds at most 5 water cells turn those
        // water cells into surface "WOOD_OCEAN" at height -1, and the centre cell is finished. The
        // remaining river and lake cells are renamed by climate, which ends the "PLACEHOLDER_" and
        // "LAKE" tags on the surface.
        if ((generateRivers || generateLakes) && reliefFlag | waterFlag | richFlag | newResourcesFlag)
        {
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[0][x, y] == "PLACEHOLDER_OCEAN" && rp.NextDouble() < 0.012f)
                    {
                        int oceansAround = 0;
                        for (int ii = -1; ii <= 1; ii++)
                        {
                            for (int jj = -1; jj <= 1; jj++)
                            {
                                int xx = x + ii;
                                int yy = y + jj;
                                if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                if (map[0][xx, yy].Contains("OCEAN") || map[0][xx, yy] == "LAKE")
                                {
                                    oceansAround++;
                                }
                            }
                        }
                        if (oceansAround <= 5)
                        {
                            for (int ii = -1; ii <= 1; ii++)
                            {
                                for (int jj = -1; jj <= 1; jj++)
                                {
                                    int xx = x + ii;
                                    int yy = y + jj;
                                    if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                    if (map[0][xx, yy].Contains("OCEAN") || map[0][xx, yy] == "LAKE")
                                    {
                                        map[0][xx, yy] = "WOOD_OCEAN";
                                        heightMap[0][xx, yy] = -1;
                                    }
                                }
                            }
                            continue;
                        }
                    }
                    if (map[0][x, y] == "PLACEHOLDER_OCEAN" || map[0][x, y] == "LAKE")
                    {
                        heightMap[0][x, y] = -1;

                        // The variable named arcticHeat holds the desert formula, and arcticHeat2
                        // holds the arctic one. Arctic is checked first, so a cell inside both
                        // bands gets "ARCTIC_OCEAN"; a cell in neither gets plain "OCEAN".
                        float arcticHeat = -1;
                        float arcticHeat2 = ((y - arcticThreshold) / arcticThreshold) + ((temperatureNoise[x, y]) * (y - arcticDecay) / arcticDecay);

                        arcticHeat = (desertThreshold - y) / desertThreshold;
                        arcticHeat += ((temperatureNoise[x, y]) * (desertDecay - y) / desertDecay);
                        if (arcticHeat2 > 0)
                        {
                            map[0][x, y] = "ARCTIC_OCEAN";
                        }
                        else if (arcticHeat > 0)
                        {
                            map[0][x, y] = "DESERT_OCEAN";
                        }
                        else
                        {
                            map[0][x, y] = "OCEAN";
                        }
                    }
                }
            }
        }


        // Rich water close to land loses its richness. Any name containing "RICH_OCEAN" with a
        // "GROUND" cell at a distance under 3 becomes plain or prefixed ocean at height -1. For
        // example, ground at offset (2,2) is at distance 2.83 and counts, while ground at (3,0),
        // at exactly 3, does not.
        if (reliefFlag | waterFlag | newResourcesFlag)
        {
            int radius = 4;
            for (int x = radius + 1; x < width - radius - 1; x++)
            {
                for (int y = radius + 1; y < height - radius - 1; y++)
                {
                    if (map[0][x, y].Contains("RICH_OCEAN"))
                    {
                        bool ok = false;
                        for (int ii = -radius; ii < radius; ii++)
                        {
                            for (int jj = -radius; jj < radius; jj++)
                            {
                                Vector2Int sq = new Vector2Int(x + ii, y + jj);
                                if ((sq - new Vector2Int(x, y)).magnitude < 3)
                                {
                                    if (map[0][sq.x, sq.y].Contains("GROUND"))
                                    {
                                        ok = true;
                                        break;
                                    }
                                }
                            }
                            if (ok) break;
                        }
                        if (ok)
                        {
                            if (string.IsNullOrEmpty(prefixConvert[0][x, y]))
                            {
                                map[0][x, y] = "OCEAN";
                            }
                            else
                            {
                                map[0][x, y] = prefixConvert[0][x, y] + "_OCEAN";
                            }
                            heightMap[0][x, y] = -1;
                        }
                    }
                }
            }
        }
        // The hill clean-up uses only the four orthogonal neighbours. Ground cells whose in-bounds
        // neighbours are all IMPASSABLE are collected first and only then made IMPASSABLE, so one
        // fill cannot trigger another within the same pass.
        if (generateHills)
        {
            List<Vector3Int> magicSphereSkipArray2 = new List<Vector3Int>();
            magicSphereSkipArray2.Add(new Vector3Int(0, -1, 0));
            magicSphereSkipArray2.Add(new Vector3Int(0, 1, 0));
            magicSphereSkipArray2.Add(new Vector3Int(1, 0, 0));
            magicSphereSkipArray2.Add(new Vector3Int(-1, 0, 0));
            List<Vector3Int> guards = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[0][x, y].Contains("GROUND"))
                    {
                        bool ok = true;
                        foreach (Vector3Int sq in magicSphereSkipArray2)
                        {
                            if (x + sq.x < 0 || x + sq.x >= width || y + sq.y < 0 || y + sq.y >= height) continue;
                            if (map[0][x + sq.x, y + sq.y] != "IMPASSABLE")
                            {
                                ok = false;
                                break;
                            }

                        }
                        if (ok)
                        {
                            guards.Add(new Vector3Int(x, y, 0));
                        }
                    }
                }
            }
            foreach (Vector3Int g in guards)
            {
                map[g.z][g.x, g.y] = "IMPASSABLE";
                heightMap[g.z][g.x, g.y] = 1;
            }

            // IMPASSABLE cells with no orthogonal IMPASSABLE neighbour are collected and turned
            // back into ground, using the cell's climate prefix.
            List<Vector3Int> addMountains = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[0][x, y].Contains("IMPASSABLE"))
                    {
                        bool ok = true;
                        foreach (Vector3Int sq in magicSphereSkipArray2)
                        {
                            if (x + sq.x < 0 || x + sq.x >= width || y + sq.y < 0 || y + sq.y >= height) continue;
                            if (map[0][x + sq.x, y + sq.y] == "IMPASSABLE")
                            {
                                ok = false;
                                break;
                            }

                        }
                        if (ok)
                        {
                            addMountains.Add(new Vector3Int(x, y, 0));
                        }
                    }
                }
            }
            foreach (Vector3Int g in addMountains)
            {
                if (string.IsNullOrEmpty(prefixConvert[0][g.x, g.y]))
                {
                    map[g.z][g.x, g.y] = "GROUND";
                    // g.z is 0 here, so 1 - g.z addresses the underground, which is reset to plain
                    // or prefixed "UNDERGROUND" at height 0.
                    map[1 - g.z][g.x, g.y] = "UNDERGROUND";
                    heightMap[1 - g.z][g.x, g.y] = 0;
                }
                else
                {
                    map[g.z][g.x, g.y] = prefixConvert[0][g.x, g.y] + "_GROUND";
                    map[1 - g.z][g.x, g.y] = prefixConvert[0][g.x, g.y] + "_UNDERGROUND";
                    heightMap[1 - g.z][g.x, g.y] = 0;
                }
            }

            // Mountain cells with a water neighbour, meaning any of the 8 neighbours has a name
            // containing "OCEAN", become ground with an underground name to match.
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (heightMap[0][x, y] == 1 && map[0][x, y] == "IMPASSABLE")
                    {
                        bool has = false;
                        foreach (Vector3Int sq in magicSphereSkipArray)
                        {
                            if (x + sq.x < 0 || x + sq.x >= width || y + sq.y < 0 || y + sq.y >= height) continue;
                            if (map[0][x + sq.x, y + sq.y].Contains("OCEAN"))
                            {
                                has = true;
                                break;
                            }
                        }
                        if (has)
                        {
                            // Over neighbours at height 0 or above, richBlocksAround counts names
                            // with "RICH" and blocksAround counts names with "GROUND"; rb2 and rb3
                            // sum their fertility. The cell is rich when the ratio exceeds 0.5,
                            // for example 3 rich of 4 ground neighbours. Its fertility is then the
                            // mean over the rich neighbours; a ratio above 0.5 needs
                            // richBlocksAround of at least 1. Otherwise it is the mean over the
                            // ground neighbours, or 0 when there are none.
                            float richBlocksAround = 0;
                            float blocksAround = 0;
                            float rb2 = 0;
                            float rb3 = 0;
                            foreach (Vector3Int sq in magicSphereSkipArray)
                            {
                                if (x + sq.x < 0 || x + sq.x >= width || y + sq.y < 0 || y + sq.y >= height) continue;
                                if (heightMap[0][x + sq.x, y + sq.y] >= 0)
                                {
                                    if (map[0][x + sq.x, y + sq.y].Contains("RICH"))
                                    {
                                        richBlocksAround++;
                                        rb2 += fertility[0][x + sq.x, y + sq.y];
                                    }
                                    if (map[0][x + sq.x, y + sq.y].Contains("GROUND"))
                                    {
                                        blocksAround++;
                                        rb3 += fertility[0][x + sq.x, y + sq.y];
                                    }
                                }
                            }
                            if (!string.IsNullOrEmpty(prefixConvert[0][x, y]))
                            {
                                map[0][x, y] = prefixConvert[0][x, y] + "_" + ((blocksAround > 0 && richBlocksAround / blocksAround > 0.5f) ? "RICH_GROUND" : "GROUND");
                                map[1][x, y] = prefixConvert[0][x, y] + "_UNDERGROUND";
                            }
                            else
                            {
                                map[0][x, y] = ((blocksAround > 0 && richBlocksAround / blocksAround > 0.5f) ? "RICH_GROUND" : "GROUND");
                                map[1][x, y] = "UNDERGROUND";
                            }

                            if (map[0][x, y].Contains("RICH"))
                            {
                                fertility[0][x, y] = rb2 / richBlocksAround;
                            }
                            else
                            {
                                fertility[0][x, y] = blocksAround > 0 ? rb3 / blocksAround : 0;
                            }
                        }
                    }
                }
            }

        }


        // The underground below mountains becomes lava. On 1.2% of IMPASSABLE cells with at most 5
        // IMPASSABLE cells in their 3 by 3 block, every IMPASSABLE cell of the block gets
        // "WOOD_OCEAN_LAVA" underground. All other mountain cells get "LAVA_OCEAN". All of them
        // are at underground height -1. The counter named oceansAround counts mountain cells here.
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                if (map[0][x, y].Contains("IMPASSABLE"))
                {
                    if (rp.NextDouble() < 0.012f)
                    {
                        int oceansAround = 0;
                        for (int ii = -1; ii <= 1; ii++)
                        {
                            for (int jj = -1; jj <= 1; jj++)
                            {
                                int xx = x + ii;
                                int yy = y + jj;
                                if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                if (map[0][xx, yy].Contains("IMPASSABLE"))
                                {
                                    oceansAround++;
                                }
                            }
                        }
                        if (oceansAround <= 5)
                        {
                            for (int ii = -1; ii <= 1; ii++)
                            {
                                for (int jj = -1; jj <= 1; jj++)
                                {
                                    int xx = x + ii;
                                    int yy = y + jj;
                                    if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                    if (map[0][xx, yy].Contains("IMPASSABLE"))
                                    {
                                        map[1][xx, yy] = "WOOD_OCEAN_LAVA";
                                        heightMap[1][xx, yy] = -1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            map[1][x, y] = "LAVA_OCEAN";
                            heightMap[1][x, y] = -1;
                        }
                    }
                    else
                    {
                        map[1][x, y] = "LAVA_OCEAN";
                        heightMap[1][x, y] = -1;
                    }
                }
            }
        }

        if (generateHills)
        {
            //rivers
            bool[,] lockedByLava = new bool[width, height];
            // lavaRiversRng drives only the walk's random branch, while lavaRiversExtraRng
            // shuffles the start cells.
            System.Random lavaRiversRng = new System.Random("LAVA".GetStableHashCode() + seed);
            System.Random lavaRiversExtraRng = new System.Random("LAVA_EXTRA".GetStableHashCode() + seed);
            List<Vector3Int> possibleEmptyGroundGoodLavaRiverOrigin = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // heightMap[1] is still 0 wherever no earlier pass marked the underground as
                    // water or lava, so starts are desert cells with solid underground.
                    if (heightMap[1][x, y] == 0 && prefixConvert[0][x, y] == "DESERT")
                    {
                        possibleEmptyGroundGoodLavaRiverOrigin.Add(new Vector3Int(x, y, 0));
                    }
                }
            }
            possibleEmptyGroundGoodLavaRiverOrigin.Shuffle(lavaRiversExtraRng);

            List<Vector3Int> trueRivers = new List<Vector3Int>();
            // About round(count * 0.02 * hillsLevel) starts are kept, for example 10 from 1000
            // candidates at hillsLevel 0.5.
            for (int x = 0; x < Mathf.RoundToInt(possibleEmptyGroundGoodLavaRiverOrigin.Count * 0.02f * hillsLevel); x++)
            {
                trueRivers.Add(possibleEmptyGroundGoodLavaRiverOrigin[x]);
            }

            for (int ii = 0; ii < trueRivers.Count; ii++)
            {
                Vector3Int currentRiverStartPosition = trueRivers[ii];
                if (lockedByLava[currentRiverStartPosition.x, currentRiverStartPosition.y]) continue;

                Vector3Int currentPosition = currentRiverStartPosition;
                List<Vector3Int> currentRiver = new List<Vector3Int>();
                Vector3Int lastPosition = Vector3Int.zero;
                int waterFailsafe = 0;
                // The walk mirrors the surface river walk, but on map[1] and with bounds checks.
                // It ends on any underground name containing "OCEAN" and descends along the
                // surface heightNoise.
                while (!map[1][currentPosition.x, currentPosition.y].Contains("OCEAN"))
                {
                    if (waterFailsafe > 1000) break;
                    waterFailsafe++;
                    currentRiver.Add(currentPosition);
                    map[1][currentPosition.x, currentPosition.y] = "LAVA_RIVER";
                    lockedByLava[currentPosition.x, currentPosition.y] = true;
                    float minValue = int.MaxValue;
                    Vector3Int bestVector = Vector3Int.zero;
                    if (lavaRiversRng.NextDouble() < 0.015f)
                    {
                        foreach (Vector3Int sq in magicSphereSkipArray)
                        {
                            Vector3Int sq2 = currentPosition + sq;
                            if (sq2.x < 0 || sq2.x >= width || sq2.y < 0 || sq2.y >= height) continue;
                            if (map[1][sq2.x, sq2.y] != "LAVA_RIVER")
                            {

                                if (Vector3.Angle(sq, sq2 - currentRiverStartPosition) < 90 || currentRiver.Count <= 1)
                                {
                                    bestVector = sq2;
                                }
                            }
                        }
                    }

                    // Unlike the surface walk, no inertia step is ever chosen. When the inertia
                    // target falls outside the grid, the iteration ends without moving, and it
                    // still counts toward the 1000-step limit.
                    if (bestVector == Vector3Int.zero)
                    {
                        Vector3Int inertiaSQ2 = currentPosition + lastPosition;
                        if (inertiaSQ2.x < 0 || inertiaSQ2.x >= width || inertiaSQ2.y < 0 || inertiaSQ2.y >= height) continue;
                    }
                    if (bestVector == Vector3Int.zero)
                    {
                        foreach (Vector3Int sq in magicSphereSkipArray)
                        {
                            Vector3Int sq2 = currentPosition + sq;
                            if (sq2.x < 0 || sq2.x >= width || sq2.y < 0 || sq2.y >= height) continue;
                            if (map[1][sq2.x, sq2.y] != "LAVA_RIVER" && heightNoise[sq2.x, sq2.y] < minValue)
                            {

                                if (Vector3.Angle(sq, sq2 - currentRiverStartPosition) < 90 || currentRiver.Count <= 1)
                                {
                                    minValue = heightNoise[sq2.x, sq2.y];
                                    bestVector = sq2;
                                }
                            }
                        }
                    }

                    if (bestVector == Vector3Int.zero) break;

                    lastPosition = bestVector - currentPosition;
                    // As on the surface, extra cells widen and connect the channel. An
                    // out-of-bounds extra cell ends the iteration before currentPosition moves.
                    if (Mathf.Abs(lastPosition.x) + Mathf.Abs(lastPosition.y) == 2)
                    {
                        Vector3Int r2 = currentPosition;
                        r2.x += lastPosition.x;
                        if (r2.x < 0 || r2.x >= width || r2.y < 0 || r2.y >= height) continue;

                        map[1][r2.x, r2.y] = "LAVA_RIVER";
                        lockedByLava[r2.x, r2.y] = true;
                        currentRiver.Add(r2);
                    }
                    else if (Mathf.Abs(lastPosition.x) == 1)
                    {
                        Vector3Int r2 = currentPosition;
                        r2.y += 1;
                        if (r2.x < 0 || r2.x >= width || r2.y < 0 || r2.y >= height) continue;
                        map[1][r2.x, r2.y] = "LAVA_RIVER";
                        lockedByLava[r2.x, r2.y] = true;
                        currentRiver.Add(r2);
                    }
                    else if (Mathf.Abs(lastPosition.y) == 1)
                    {
                        Vector3Int r2 = currentPosition;
                        r2.x += 1;
                        if (r2.x < 0 || r2.x >= width || r2.y < 0 || r2.y >= height) continue;
                        map[1][r2.x, r2.y] = "LAVA_RIVER";
                        lockedByLava[r2.x, r2.y] = true;
                        currentRiver.Add(r2);
                    }
                    currentPosition = bestVector;
                }
                foreach (Vector3Int r in currentRiver)
                {
                    // Finished lava rivers become "PLACEHOLDER_LAVA_OCEAN", which the lava lake
                    // pass below collects as seeds.
                    map[1][r.x, r.y] = "PLACEHOLDER_LAVA_OCEAN";
                }

                //skip area
                for (int x = Mathf.Max(0, currentRiverStartPosition.x - riversSparse); x < Mathf.Min(width, currentRiverStartPosition.x + riversSparse); x++)
                {
                    for (int y = Mathf.Max(0, currentRiverStartPosition.y - riversSparse); y < Mathf.Min(height, currentRiverStartPosition.y + riversSparse); y++)
                    {
                        lockedByLava[x, y] = true;
                    }
                }
            }
        }

        if (generateHills)
        {
            System.Random rnd = new System.Random("LAVA_LAKES".GetStableHashCode() + seed);

            // Lava lake seeds are all lava river cells plus a share of underground cells whose
            // names contain "GROUND"; "UNDERGROUND" itself contains that text. The count uses the
            // same min and max formula as the surface lakes.
            List<Vector3Int> possibleLakePositions = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[1][x, y] == "PLACEHOLDER_LAVA_OCEAN")
                    {
                        possibleLakePositions.Add(new Vector3Int(x, y, 1));
                    }
                }
            }
            List<Vector3Int> possibleEmptyGroundGoodLavaLakeSpawn = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[1][x, y].Contains("GROUND"))
                    {
                        possibleEmptyGroundGoodLavaLakeSpawn.Add(new Vector3Int(x, y, 1));
                    }
                }
            }
            possibleEmptyGroundGoodLavaLakeSpawn.Shuffle(rnd);
            int lakesCount1 = Mathf.Min(possibleEmptyGroundGoodLavaLakeSpawn.Count, Mathf.Max(possibleLakePositions.Count / 10, Mathf.RoundToInt(possibleEmptyGroundGoodLavaLakeSpawn.Count * 0.01f)));
            for (int x = 0; x < lakesCount1; x++)
            {
                possibleLakePositions.Add(possibleEmptyGroundGoodLavaLakeSpawn[x]);
            }

            possibleLakePositions.Shuffle(rnd);


            List<string> supportedBlocks = new List<string>();
            supportedBlocks.Add("DESERT_UNDERGROUND");
            supportedBlocks.Add("PLACEHOLDER_LAVA_OCEAN");


            // SpawnBiom gets coverage hillsLevel * 0.8 (0.4 at 0.5), 0.97, "LAVA_LAKE", rnd and
            // layer 1. It may act on "DESERT_UNDERGROUND" and lava river cells.
            SpawnBiom(possibleLakePositions, hillsLevel * 0.8f, 0.97f, "LAVA_LAKE", supportedBlocks, rnd, 1);
        }

        if (generateHills)
        {
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Lava river and lava lake cells become "LAVA_OCEAN" at height -1. On a 30%
                    // draw from rp, the block-count branch below decides instead and may produce
                    // "WOOD_OCEAN_LAVA".
                    if (map[1][x, y] == "PLACEHOLDER_LAVA_OCEAN" || map[1][x, y] == "LAVA_LAKE")
                    {
                        if (rp.NextDouble() < 0.3f)
                        {
                            int oceansAround = 0;
                            for (int ii = -1; ii <= 1; ii++)
                            {
                                for (int jj = -1; jj <= 1; jj++)
                                {
                                    int xx = x + ii;
                                    int yy = y + jj;
                                    if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                    if (map[1][x, y] == "PLACEHOLDER_LAVA_OCEAN" || map[1][x, y] == "LAVA_LAKE")
                                    {
                                        oceansAround++;
                                    }
                                }
                            }
                            if (oceansAround <= 5)
                            {
                                for (int ii = -1; ii <= 1; ii++)
                                {
                                    for (int jj = -1; jj <= 1; jj++)
                                    {
                                        int xx = x + ii;
                                        int yy = y + jj;
                                        if (xx < 0 || yy < 0 || xx >= width || yy >= height) continue;
                                        if (map[1][x, y] == "PLACEHOLDER_LAVA_OCEAN" || map[1][x, y] == "LAVA_LAKE")
                                        {
                                            map[1][xx, yy] = "WOOD_OCEAN_LAVA";
                                            heightMap[1][xx, yy] = -1;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                heightMap[1][x, y] = -1;
                                map[1][x, y] = "LAVA_OCEAN";
                            }
                        }
                        else
                        {
                            heightMap[1][x, y] = -1;
                            map[1][x, y] = "LAVA_OCEAN";
                        }
                    }
                }
            }


            // Isolated lava, meaning a cell whose name contains "LAVA_OCEAN" with no orthogonal
            // neighbour named exactly "LAVA_OCEAN", is collected and then turned into underground
            // rock at height 0. It takes the surface climate prefix.
            List<Vector3Int> magicSphereSkipArray2 = new List<Vector3Int>();
            magicSphereSkipArray2.Add(new Vector3Int(0, -1, 0));
            magicSphereSkipArray2.Add(new Vector3Int(0, 1, 0));
            magicSphereSkipArray2.Add(new Vector3Int(1, 0, 0));
            magicSphereSkipArray2.Add(new Vector3Int(-1, 0, 0));
            List<Vector3Int> guards = new List<Vector3Int>();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[1][x, y].Contains("LAVA_OCEAN"))
                    {
                        bool ok = true;
                        foreach (Vector3Int sq in magicSphereSkipArray2)
                        {
                            if (x + sq.x < 0 || x + sq.x >= width || y + sq.y < 0 || y + sq.y >= height) continue;
                            if (map[1][x + sq.x, y + sq.y] == "LAVA_OCEAN")
                            {
                                ok = false;
                                break;
                            }

                        }
                        if (ok)
                        {
                            guards.Add(new Vector3Int(x, y, 1));
                        }
                    }
                }
            }
            foreach (Vector3Int g in guards)
            {
                if (string.IsNullOrEmpty(prefixConvert[0][g.x, g.y]))
                {
                    map[g.z][g.x, g.y] = "UNDERGROUND";
                    heightMap[g.z][g.x, g.y] = 0;
                }
                else
                {
                    map[g.z][g.x, g.y] = prefixConvert[0][g.x, g.y] + "_UNDERGROUND";
                    heightMap[g.z][g.x, g.y] = 0;
                }
            }

            // Lava cells that touch underground water, meaning an 8-neighbour containing
            // "UNDERGROUND_OCEAN", become plain or prefixed underground at height 0. After this
            // loop, no "LAVA_OCEAN" cell has such a neighbour. All other lava cells are set to
            // height -1.
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (map[1][x, y] == "LAVA_OCEAN")
                    {
                        heightMap[1][x, y] = -1;

                        bool has = false;
                        foreach (Vector3Int sq in magicSphereSkipArray)
                        {
                            if (x + sq.x < 0 || x + sq.x >= width || y + sq.y < 0 || y + sq.y >= height) continue;
                            if (map[1][x + sq.x, y + sq.y].Contains("UNDERGROUND_OCEAN"))
                            {
                                has = true;
                                break;
                            }
                        }
                        if (has)
                        {
                            heightMap[1][x, y] = 0;
                            if (!string.IsNullOrEmpty(prefixConvert[0][x, y]))
                            {
                                map[1][x, y] = prefixConvert[0][x, y] + "_UNDERGROUND";
                            }
                            else
                            {
                                map[1][x, y] = "UNDERGROUND";
                            }
                        }
                    }
                }
            }
        }

        // In a final pass, every underground name containing "OCEAN" gets height -1, whatever
        // earlier passes set; this covers the water, wood and lava variants.
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                if (map[1][x, y].Contains("OCEAN"))
                {
                    heightMap[1][x, y] = -1;
                }
            }
        }

        // Settings are stored for the next call's change checks. The returned lists are the same
        // objects held in the class fields, so a caller that edits the returned grids also edits
        // those fields.
        lastRelief = relief;
        lastWaterLevel = waterLevel;
        lastWidth = width;
        lastHeight = height;
        lastRichLevel = richSoilLevel;
        lastReliefSparse = reliefSparse;
        lastRichReleif = richRelief;
        lastRichSparse = richSparse;
        lastRiverCoverage = riversLevel;
        lastRiverMult = riversMultiplier;
        lastRiverSparse = riversSparse;
        lastHillsLevel = hillsLevel;
        lastHillsRelief = hillsRelief;
        lastHillsSparse = hillsSparse;
        lastHillsCentralization = hillsCentralization;
        lastHillsMix = hillsMix;
        return new QuadPair<List<string[,]>, List<float[,]>, List<int[,]>, List<string[,]>>(map, fertility, heightMap, prefixConvert);
    }

}
