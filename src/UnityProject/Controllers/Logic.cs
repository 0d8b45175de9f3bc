/*
 * Procedural map generation over per-layer grids of biome and resource id strings. It grows
 * numbered territories from seed points using a weighted priority flood, then picks trade port
 * sites along the map edges and turns nearby rich ocean into plain ocean around low-tier ports. It
 * also places square ruins on layer 0 and layer 1 under spacing, terrain and territory rules. The
 * territory grid and tier list feed port and ruin placement, and known ruin points can keep ports
 * away from them. One helper starts neural-network training as a coroutine.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using NumSharp;
using NeuralNetwork.NumSharp;
using System.Linq;

public partial class Logic : ActiveComponent
{
    public static Pair<int[,], List<Vector2>> GenerateTerritories(List<string[,]> map, List<string[,]> prefixConvert, string mapKey)
    {
        // The map key is an underscore-separated list, and only the fields at indices 42 and 43
        // are read here.
        string[] keys = mapKey.Split('_');

        // Field 42 divided by the settings' maximum slider value, plus 0.5, scales how many
        // territories appear. Field 43 becomes the cost divisor that lets the central territory
        // spread faster.
        return GenerateTerritories(map, prefixConvert, 0.5f + int.Parse(keys[42]) / StaticData.Settings.MaxSliderValue, int.Parse(keys[43]));
    }
    /// <summary>
    /// create territories
    /// </summary>
    public static Pair<int[,], List<Vector2>> GenerateTerritories(List<string[,]> map, List<string[,]> prefixConvert, float territoriesNumScaling = 1f, int startingAreaCostReduction = 4)
    {
        // Returns the territory id of every cell plus the mean cell position of each id. The
        // generator's seed is a fixed string hash, so jitter and tie-breaking repeat identically
        // for a given map, whatever the map key.
        System.Random rnd = new System.Random("TERRITORY".GetStableHashCode());

        List<Vector2Int> points = new List<Vector2Int>();
        int width = map[0].GetLength(0);
        int height = map[0].GetLength(1);

        // Every cell starts at -1. The flood below overwrites each cell it reaches with a
        // territory id of 0 or more.
        int[,] territories = new int[width, height];

        bool[,] used = new bool[width, height];
        for (int f = 0; f < width; ++f)
        {
            for (int j = 0; j < height; ++j)
            {
                territories[f, j] = -1;
            }
        }
        // Bucket priority queue: the key is accumulated spread cost and the value holds the cells
        // waiting at that cost with their owner id. Any cost reached during the flood must stay
        // below width*width*16, or the dictionary indexer throws.
        Dictionary<int, List<Pair<Vector2Int, int>>> points2 = new Dictionary<int, List<Pair<Vector2Int, int>>>();

        for (int i = 0; i < width * width * 16; ++i)
        {
            points2.Add(i, new List<Pair<Vector2Int, int>>());
        }
        // Counts cells still queued in the buckets. The main loop ends only when it falls to zero.
        int height1 = 1;
        // The map centre is always seeded as territory 0. Grid seeds get ids 1, 2, 3… in the order
        // they are created.
        points.Add(new Vector2Int(width / 2, height / 2));
        points2[0].Add(new Pair<Vector2Int, int>(new Vector2Int(width / 2, height / 2), 0));
        territories[width / 2, height / 2] = 0;
        used[width / 2, height / 2] = true;
        int colours = 0;

        // Seed spacing in cells. For example, width 192 with scaling 1 gives 192/12 = 16; scaling
        // 2 halves it to 8, roughly quadrupling the seed count.
        int space = Mathf.RoundToInt(width / 12 / territoriesNumScaling);

        int startI = space / 2;
        for (int i = startI; i < width; i += space)
        {
            int startJ = space / 2;
            for (int j = startJ; j < height; j += space)
            {
                // No seeds go inside the central rectangle spanning x from width/8 to 7*width/8
                // and y from height/4 to 3*height/4. That area is left for territory 0 to fill
                // from the centre.
                if (i >= width / 8 && i <= width / 8 * 7 && j > height / 4 && j <= height / 4 * 3) continue;
                Vector2Int point = new Vector2Int(i, j);
                // Jitters the grid point by a value in [-space/4, space/2 - space/4 - 1]. With
                // space 16 that is -4..3, and the next lines clamp the result into the map.
                point.x += rnd.Next() % (space / 2) - space / 4;
                point.y += rnd.Next() % (space / 2) - space / 4;
                point.x = Math.Max(0, Mathf.Min(point.x, width - 1));
                point.y = Math.Max(0, Mathf.Min(point.y, height - 1));
                points.Add(point);
                colours += 1;

                points2[0].Add(new Pair<Vector2Int, int>(point, colours));
                territories[point.x, point.y] = colours;
                used[point.x, point.y] = true;
                height1++;
            }
        }

        // Maps each biome id to its spread cost. Every id in map[0] must be present here, or the
        // lookup in the loop throws.
        Dictionary<string, int> weights = new Dictionary<string, int>();
        foreach (Biom biom in StaticData.Bioms)
        {
            weights.Add(biom.Id, biom.TerritoryAttachmentWeight);
        }
        List<Vector2Int> Steps = new List<Vector2Int>();

        Steps.Add(Vector2Int.down);
        Steps.Add(Vector2Int.up);
        Steps.Add(Vector2Int.left);
        Steps.Add(Vector2Int.right);

        int curX = 0;
        int curY = 0;
        int index1 = 0;

        Pair<Vector2Int, int> pair = null;
        int biomWeight = 0;

        Vector2Int direction = Vector2Int.zero;
        int index1_0 = 0;
        // Dijkstra-style expansion. It always takes from the lowest remaining cost bucket, so
        // cheaper terrain is claimed first and territory borders settle where the spread costs
        // meet.
        while (height1 > 0)
        {
            // An empty bucket is dropped and the cursor moves up. Cells are only ever added at the
            // current cost or higher, so a dropped bucket is never needed again.
            if (points2[index1].Count == 0)
            {
                points2.Remove(index1);
                index1 += 1;
                continue;
            }

            // Picking a random entry instead of the first keeps cells with equal cost from
            // expanding in list order, which roughly evens out border shapes.
            index1_0 = rnd.Next() % points2[index1].Count;
            pair = points2[index1][index1_0];
            points2[index1].RemoveAt(index1_0);


            territories[pair.First.x, pair.First.y] = pair.Second;
            used[pair.First.x, pair.First.y] = true;

            // The spread cost comes from the biome of the cell being expanded, not from the
            // neighbour it moves into.
            biomWeight = weights[map[0][pair.First.x, pair.First.y]];
            height1--;
            foreach (var step in Steps)
            {
                direction = pair.First + new Vector2Int(step.x, step.y);
                curX = direction.x;
                curY = direction.y;

                if (curX < 0 || curX >= width || curY < 0 || curY >= height || used[curX, curY])
                {
                    continue;
                }
                // A cell is marked used as soon as it is queued. The first territory to reach it
                // owns it, and it is never queued twice.
                used[curX, curY] = true;
                // Territory 0 pays weight / startingAreaCostReduction, at least 1. With weight 12
                // and reduction 4 it advances 3 buckets while others advance 12; weight 2 gives
                // max(1, 0) = 1.
                if (pair.Second != 0)
                {
                    points2[index1 + biomWeight].Add(new Pair<Vector2Int, int>(direction, pair.Second));
                }
                else
                {
                    points2[index1 + Mathf.Max(1, biomWeight / startingAreaCostReduction)].Add(new Pair<Vector2Int, int>(direction, pair.Second));
                }
                height1++;
            }
        }
        // Builds the per-id centroid: sum the cell coordinates and count the cells for each id,
        // then divide. Both lists have points.Count + 1 slots, indexed by territory id.
        List<Vector2> cordinates = new List<Vector2>();
        List<int> cou = new List<int>();
        for (int i = 0; i <= points.Count; i++)
        {
            cordinates.Add(Vector2.zero);
            cou.Add(0);
        }

        for (int i = 0; i < width; i++)
        {
            for (int j = 0; j < height; j++)
            {
                // Indexes directly by the cell's id, so every cell must have been reached by the
                // flood and hold an id of 0 or more.
                cou[territories[i, j]]++;
                cordinates[territories[i, j]] += new Vector2(i, j);
            }
        }

        for (int i = 0; i <= points.Count; i++)
        {
            // Turns the coordinate sum into the mean cell position, i.e. the territory's centre of
            // mass.
            cordinates[i] /= cou[i];
        }

        return new Pair<int[,], List<Vector2>>(territories, cordinates);
    }
    /// <summary>
    /// For each tier-1 port, turns up to 250 connected "RICH_OCEAN" cells around the port into
    /// "OCEAN" on layer 0, using the neighbour offsets in nearby.
    /// </summary>
    public static void UpdateBiomesAroundClosePorts(ref List<string[,]> Biomes, Dictionary<string, TransactionsInPort> tradingPlaces,
        int[,] territories, List<int> territoryTiers, List<string[,]> resources, int seed)
    {
        int width = Biomes[0].GetLength(0);
        int height = Biomes[0].GetLength(1);

        // Seeded from the caller's seed plus a fixed hash, so the same seed repeats the same
        // shapes.
        System.Random rnd = new System.Random(seed + "SHALLOW_WATER_AROUND".GetStableHashCode());

        foreach (var tradePort in tradingPlaces)
        {
            // Port keys have the form "x_y" and hold the port's centre cell, which
            // GenerateTradePorts writes as its origin + 2.
            string[] ids = tradePort.Key.Split('_');
            int curX = int.Parse(ids[0]);
            int curY = int.Parse(ids[1]);

            int indexT = territories[curX, curY];
            // Ports in territory 0, or in any territory whose tier is not 1, are left unchanged.
            if (indexT == 0 || territoryTiers[indexT] != 1)
            {
                continue;
            }

            List<Vector3Int> gen_order = new List<Vector3Int>();

            int count = 0;
            // Budget of cells written per port. The loop breaks once it reaches zero, even if
            // queued cells remain.
            int maxCou = 250;

            Vector3Int position = new Vector3Int(curX, curY, 0);
            count += 1;
            gen_order.Clear();
            gen_order.Add(position);
            while (gen_order.Count > 0)
            {
                // In 80% of iterations it processes the oldest queued cell, giving breadth-first
                // growth. Otherwise it picks a random queued cell, which roughens the outline.
                if (rnd.NextDouble() < 0.8f)
                {
                    position = gen_order[0];
                }
                else
                {
                    position = gen_order[rnd.Next() % gen_order.Count];
                }

                // The chosen cell is written even if it is the starting port cell, which need not
                // itself be rich ocean.
                map[0][position.x, position.y] = "OCEAN";
                maxCou--;
                if (maxCou <= 0)
                {
                    break;
                }
                // Always removes the head of the queue, even when a random entry was chosen above.
                gen_order.RemoveAt(0);
                foreach (var step in nearby)
                {
                    Vector3Int newP = position + step;
                    if (newP.x < 0 || newP.x >= width || newP.y < 0 || newP.y >= height) continue;
                    // Only in-bounds, not-yet-queued "RICH_OCEAN" cells are followed. Cells
                    // already turned to "OCEAN" stop matching, so the spread cannot revisit them.
                    if (map[0][newP.x, newP.y] != "RICH_OCEAN" || gen_order.Contains(newP)) continue;
                    gen_order.Add(newP);
                }
            }
        }
    }
    /// <summary>
    /// Finds edge-touching 5x5 sites, keeps a spaced subset, marks them in the resource grid and
    /// returns them keyed by centre cell with a trading organization each. It then reshapes the
    /// water around tier-1 ports.
    /// </summary>
    public static Dictionary<string, TransactionsInPort> GenerateTradePorts(
        ref List<string[,]> map, ref List<string[,]> resources,
        int[,] territories = null,
        List<int> territoriesTiers = null, List<Vector3Int> ruinPoints = null,
        int seed = -1, bool campaign = false)
    {
        int portSize = 5;
        List<Vector3Int> possiblePortPoints = new List<Vector3Int>();

        // Width comes from layer 0's first dimension and height from layer 1's first dimension.
        // The edge loops below also swap width and height, so they index correctly only on square
        // maps.
        int width = map[0].GetLength(0);
        int height = map[1].GetLength(0);

        // A site must lie in a 7x7 block (portSize + 2) of one territory, which keeps ports off
        // territory borders.
        int stepFromPrevTerritory = portSize + 2;
        // Adds point to the candidates only if its 5x5 footprint has no resource and it is clear
        // of borders and surface ruins.
        void CheckPoint(Vector3Int point, List<string[,]> resources, bool canSpawnDefaultTier)
        {
            // With real territory data, territory 0 and tier-0 territories never get ports.
            if (!canSpawnDefaultTier && territories[point.x, point.y] == 0) return;
            if (!canSpawnDefaultTier && territoriesTiers[territories[point.x, point.y]] == 0) return;


            int curTerritory = territories[point.x, point.y];
            // Any non-empty resource in the 5x5 footprint on the point's layer rejects the site.
            for (int k = 0; k < portSize; k++)
            {
                for (int l = 0; l < portSize; l++)
                {
                    if (!(string.IsNullOrEmpty(resources[point.z][k + point.x, (l + point.y)]))) return;
                }
            }
            // The 7x7 check is clipped at the map's far edges. Cells past them are simply skipped.
            for (int k = 0; k < stepFromPrevTerritory; k++)
            {
                for (int l = 0; l < stepFromPrevTerritory; l++)
                {
                    if (k + point.x < width && l + point.y < height && territories[k + point.x, l + point.y] != curTerritory) return;
                }
            }
            // Only layer-0 ruins block a port, and only when closer than RuinSize on both axes.
            if (ruinPoints != null)
            {
                foreach (var ruinPoint in ruinPoints)
                {
                    if (ruinPoint.z == 0)
                    {
                        if (Math.Abs(ruinPoint.x - point.x) < RuinSize && Math.Abs(ruinPoint.y - point.y) < RuinSize)
                        {
                            return;
                        }
                    }
                }

            }
            possiblePortPoints.Add(point);
        }

        // Without territories, without tiers, or with at most one tier, every cell counts as
        // territory 0 of tier 0, and the territory and tier rules are relaxed.
        bool canSpawnDefaultTier = false;
        if (territories == null || territoriesTiers == null || territoriesTiers.Count <= 1)
        {
            canSpawnDefaultTier = true;
            if (territories == null) territories = new int[width, height];
            if (territoriesTiers == null) territoriesTiers = new List<int> { 0 };
        }
        // Walks the left and right edges. A candidate is tried only where the territory matches
        // the one 7 cells back along the edge, a cheap pre-filter before CheckPoint.
        for (int i = stepFromPrevTerritory; i < height - stepFromPrevTerritory; i++)
        {
            if (territories[0, i] == territories[0, i - stepFromPrevTerritory])
            {
                CheckPoint(new Vector3Int(0, i, 0), resources, canSpawnDefaultTier);
            }
            // The right-edge footprint starts at x = height - 5, so its 5 columns end at the last
            // column.
            if (territories[height - 1 - portSize, i] == territories[height - 1 - portSize, i - stepFromPrevTerritory])
            {
                CheckPoint(new Vector3Int(height - portSize, i, 0), resources, canSpawnDefaultTier);
            }
        }
        // Same scan along the bottom (y = 0) and top (y = width - 5) edges.
        for (int i = stepFromPrevTerritory; i < width - stepFromPrevTerritory; i++)
        {
            if (territories[i, 0] == territories[i - stepFromPrevTerritory, 0])
            {
                CheckPoint(new Vector3Int(i, 0, 0), resources, canSpawnDefaultTier);
            }
            if (territories[i, width - 1 - portSize] == territories[i - stepFromPrevTerritory, width - 1 - portSize])
            {
                CheckPoint(new Vector3Int(i, width - portSize, 0), resources, canSpawnDefaultTier);
            }
        }
        // Fixed seed, so candidate order and organization shuffles do not depend on the seed
        // parameter.
        System.Random rand = new  System.Random("TRADE_PORTS".GetStableHashCode());
        possiblePortPoints.Shuffle(rand);
        List<Vector3Int> savedPoints = new List<Vector3Int>();
        // Greedy selection in shuffled order. A candidate is dropped if a kept port shares its
        // territory (when territories are used), or lies within 10 cells on both axes.
        int minimalDistance = 10;
        foreach (var point in possiblePortPoints)
        {
            bool isBad = false;
            foreach (var savedPoint in savedPoints)
            {
                if (!canSpawnDefaultTier && territories[savedPoint.x, savedPoint.y] == territories[point.x, point.y])
                {
                    isBad = true;
                    break;
                }
            }
            foreach (var savedPoint in savedPoints)
            {
                if (Math.Abs(savedPoint.x - point.x) < minimalDistance &&
                Math.Abs(savedPoint.y - point.y) < minimalDistance)
                {
                    isBad = true;
                    break;
                }
            }
            if (!isBad)
            {
                savedPoints.Add(point);
            }
        }

        Dictionary<string, TransactionsInPort> ports = new Dictionary<string, TransactionsInPort>();

        // Fills one organization per kept port by repeatedly taking a prefix of the organization
        // list and shuffling it. With 5 organizations and 12 ports, it adds shuffled batches of 5,
        // 5 and 2.
        List<TransactionsInPort> terTradeType = new List<TransactionsInPort>();
        while (terTradeType.Count < savedPoints.Count)
        {
            List<TransactionsInPort> options = new List<TransactionsInPort>();
            foreach (var v in StaticData.TradingOrganizations)
            {
                options.Add(v);
                if (terTradeType.Count + options.Count >= savedPoints.Count) break;
            }
            options.Shuffle(rand);

            foreach (var v in options)
            {
                terTradeType.Add(v);
            }
        }
        // Index into the organization list. It advances only for ports actually placed, so skipped
        // points do not use up organizations.
        int usedPortsCou = 0;

        for (int i = 0; i < savedPoints.Count; i++)
        {
            Vector3Int point = savedPoints[i];
            // Combined with the inner checks, with territory data only points with index <=
            // count/2 in a non-zero tier are placed. For example, 12 kept points allow indices
            // 0..6. Without territory data, only indices <= count/3 are placed.
            if (territoriesTiers[territories[point.x, point.y]] <= 1 || (i <= savedPoints.Count / 2))
            {
                if (canSpawnDefaultTier)
                {
                    if (i > savedPoints.Count / 3)
                    {
                        continue;
                    }
                }
                else
                {
                    if (territoriesTiers[territories[point.x, point.y]] == 0 || i > savedPoints.Count / 2) continue;
                }
                // The key is the centre of the 5x5 footprint, which UpdateBiomesAroundClosePorts
                // reads back.
                ports.Add((point.x + 2).ToString() + "_" + (point.y + 2).ToString(), terTradeType[usedPortsCou]);
                usedPortsCou++;
                string fakeTrade = "FAKE_TRADE_SPOT";
                string trade = "TRADE_SPOT";
                // Tier-1 territories and the first sixth of the kept points become ports. Others
                // become trade spots.
                if (territoriesTiers[territories[point.x, point.y]] == 1 || i <= savedPoints.Count / 6)
                {
                    fakeTrade = "FAKE_TRADE_PORT";
                    trade = "TRADE_PORT";
                }
                // Fills the footprint with the fake marker, then the origin cell gets the real
                // one, so each site holds exactly one real marker.
                for (int k = 0; k < portSize; k++)
                {
                    for (int l = 0; l < portSize; l++)
                    {
                        resources[point.z][point.x + k, point.y + l] = fakeTrade;
                    }
                }
                resources[point.z][point.x, point.y] = trade;
            }

        }
        // Runs after the resources are written, on the finished port dictionary.
        UpdateBiomesAroundClosePorts(ref map, ports, territories, territoriesTiers, resources, seed);

        return ports;
    }
    /// <summary>
    /// Returns ruin origins (x, y, layer) and a parallel list of territory tiers. It first fills
    /// layer 0, then makes a smaller second pass on layer 1.
    /// </summary>
    public static Pair<List<Vector3Int>, List<int>> GenerateRuins(
        List<string[,]> map, List<string[,]> resources,
        int[,] terriotries = null,
        List<int> territoriesTiers = null, int seed = -1, bool campaign = false, List<Vector2> extraPoints = null)
    {
        // Seeded from the caller's seed plus a fixed hash, so ruin layouts repeat for a given
        // seed.
        System.Random rnd = new System.Random(seed + "RUIN".GetStableHashCode());
        int width = map[0].GetLength(0);
        int height = map[1].GetLength(0);
        // The target is width/5 ruins, or the number of extra points when that is larger. For
        // example, width 200 with 30 extra points gives max(40, 30) = 40.
        int ruinsCou = width / 5;
        if (extraPoints != null)
        {
            ruinsCou = extraPoints.Count;
            // Shuffles the caller's own list in place.
            extraPoints.Shuffle(rnd);
        }
        ruinsCou = Mathf.Max(width / 5, ruinsCou);

        List<Vector3Int> ruinPoints = new List<Vector3Int>();
        int curRuinsCou = 0;
        List<int> ruinTiers = new List<int>();

        // Set before any ruin is placed. It decides whether same-territory spacing uses the wide
        // or the narrower distance.
        bool haveNonZeroTerritory = false;
        // Tries each point in order, adding a ruin when the footprint fits. It stops at the
        // current quota; onlyGround chooses ground or non-ground footprints.
        void GenerateRuinsFromLsit(List<Vector3Int> points, bool onlyGround)
        {
            foreach (Vector3Int point in points)
            {
                // Reads the shared counter, so a quota filled by an earlier list or pass ends
                // later calls at once.
                if (curRuinsCou >= ruinsCou)
                {
                    return;
                }
                Vector3Int newPoint = point;

                // The footprint must start at x and y above 0 and end inside the map.
                if (!(newPoint.x + RuinSize < width && newPoint.x + RuinSize > RuinSize && newPoint.x > 0 &&
                    newPoint.y + RuinSize < height &&
                    newPoint.y + RuinSize > RuinSize && newPoint.y > 0))
                {
                    continue;
                }

                int territory = 0;
                bool hitLine = false;
                if (terriotries != null)
                {
                    territory = terriotries[newPoint.x, newPoint.y];
                }

                // Ruins in different territories on the same layer must be at least 4*RuinSize
                // apart on some axis. Same-territory ruins use ds, which shrinks to
                // round(2.75*RuinSize) when every territory is 0.
                int doubleRuinSize = RuinSize * 4;
                int ds = RuinSize * 4;
                if (!haveNonZeroTerritory)
                {
                    ds = Mathf.RoundToInt(RuinSize * 2.75f);
                }

                foreach (Vector3Int curRuin in ruinPoints)
                {
                    if (terriotries != null)
                    {
                        // A ruin in another territory on another layer never blocks. In the same
                        // territory, or with no territory grid, the ds check below applies.
                        if (terriotries[curRuin.x, curRuin.y] != territory)
                        {
                            if (curRuin.z == newPoint.z)
                            {
                                if (Math.Abs(curRuin.x - newPoint.x) < doubleRuinSize && Math.Abs(curRuin.y - newPoint.y) < doubleRuinSize)
                                {
                                    hitLine = true;
                                    break;
                                }
                            }
                            continue;
                        }
                    }

                    if (curRuin.z == newPoint.z)
                    {
                        if (Math.Abs(curRuin.x - newPoint.x) < ds && Math.Abs(curRuin.y - newPoint.y) < ds)
                        {
                            hitLine = true;
                            break;
                        }
                    }
                }
                if (hitLine)
                {
                    continue;
                }

                bool canBeSpawned = true;

                // Campaign maps keep a 127x63 block clear of ruins. Its offsets are computed from
                // width for both axes, so it is centred only on square maps.
                if (campaign)
                {
                    int spawnAreaXSize = 127;
                    int spawnAreaYSize = 63;
                    int minX = width - spawnAreaXSize;
                    minX /= 2;

                    int minY = width - spawnAreaYSize;
                    minY /= 2;
                    if (newPoint.x + RuinSize >= minX && newPoint.x <= minX + spawnAreaXSize &&
                        newPoint.y + RuinSize >= minY && newPoint.y <= minY + spawnAreaYSize)
                    {
                        continue;
                    }
                }

                // Scans the RuinSize x RuinSize footprint. An inner break only leaves the row
                // loop, so the check after it ends the outer loop.
                for (int i = newPoint.x; i < newPoint.x + RuinSize; i++)
                {
                    for (int j = newPoint.y; j < newPoint.y + RuinSize; j++)
                    {
                        if (!(string.IsNullOrEmpty(resources[newPoint.z][i, j])))
                        {
                            canBeSpawned = false;
                            break;
                        }
                        // On layer 0, a ground ruin needs every cell to contain "GROUND", and a
                        // non-ground ruin needs none to. On other layers the test is whether cells
                        // contain "OCEAN".
                        if (newPoint.z == 0)
                        {
                            if (onlyGround && !map[newPoint.z][i, j].Contains("GROUND"))
                            {
                                canBeSpawned = false;
                                break;
                            }
                            if (!onlyGround && map[newPoint.z][i, j].Contains("GROUND"))
                            {
                                canBeSpawned = false;
                                break;
                            }
                        }
                        else
                        {
                            if (onlyGround && map[newPoint.z][i, j].Contains("OCEAN"))
                            {
                                canBeSpawned = false;
                                break;
                            }
                            if (!onlyGround && !map[newPoint.z][i, j].Contains("OCEAN"))
                            {
                                canBeSpawned = false;
                                break;
                            }
                        }
                        // The whole footprint must lie in the origin cell's territory, so no ruin
                        // straddles a border.
                        if (terriotries != null)
                        {
                            if (terriotries[i, j] != territory)
                            {
                                canBeSpawned = false;
                                break;
                            }
                        }
                    }
                    if (!canBeSpawned) break;
                }
                if (canBeSpawned)
                {
                    ruinPoints.Add(newPoint);
                    curRuinsCou++;
                    // When tiers are supplied, the territory grid must be too, because the tier is
                    // looked up by the origin cell's territory.
                    if (territoriesTiers != null)
                    {
                        ruinTiers.Add(territoriesTiers[terriotries[newPoint.x, newPoint.y]]);
                    }
                    else
                    {
                        ruinTiers.Add(0);
                    }
                }
            }
        }

        // Detects whether any cell belongs to a territory other than 0, meaning real territories
        // exist.
        for (int i = 0; i < width && terriotries != null; i++)
        {
            for (int j = 0; j < height; j++)
            {
                if (terriotries[i, j] != 0)
                {
                    haveNonZeroTerritory = true;
                    break;
                }
            }
            if (haveNonZeroTerritory) break;
        }
        List<Vector3Int> territoryEnterRuins = new List<Vector3Int>();
        // For each extra point, e.g. a territory centre, it tries a ruin centred on it and three
        // jittered by up to ±RuinSize. All ground candidates are tried before non-ground ones.
        if (haveNonZeroTerritory && extraPoints != null)
        {
            foreach (Vector2 enterRuin in extraPoints)
            {
                Vector3Int genPoint = new Vector3Int(Mathf.RoundToInt(enterRuin.x) - RuinSize / 2,
                Mathf.RoundToInt(enterRuin.y) - RuinSize / 2, 0);
                territoryEnterRuins.Add(genPoint);

                genPoint = new Vector3Int(rnd.Next() % (RuinSize * 2) - RuinSize + Mathf.RoundToInt(enterRuin.x) - RuinSize / 2,
                rnd.Next() % (RuinSize * 2) - RuinSize + Mathf.RoundToInt(enterRuin.y) - RuinSize / 2, 0);
                territoryEnterRuins.Add(genPoint);

                genPoint = new Vector3Int(rnd.Next() % (RuinSize * 2) - RuinSize + Mathf.RoundToInt(enterRuin.x) - RuinSize / 2,
                rnd.Next() % (RuinSize * 2) - RuinSize + Mathf.RoundToInt(enterRuin.y) - RuinSize / 2, 0);
                territoryEnterRuins.Add(genPoint);

                genPoint = new Vector3Int(rnd.Next() % (RuinSize * 2) - RuinSize + Mathf.RoundToInt(enterRuin.x) - RuinSize / 2,
                rnd.Next() % (RuinSize * 2) - RuinSize + Mathf.RoundToInt(enterRuin.y) - RuinSize / 2, 0);
                territoryEnterRuins.Add(genPoint);
            }
            territoryEnterRuins.Shuffle(rnd);
            GenerateRuinsFromLsit(territoryEnterRuins, true);
            GenerateRuinsFromLsit(territoryEnterRuins, false);
        }

        List<Vector3Int> tryGeneratePoints = new List<Vector3Int>();
        if (haveNonZeroTerritory)
        {
            // Denser fallback grid, with spacing width/40 (5 cells at width 200), using the same
            // central exclusion as the territory seeds. Each grid point plus three jittered copies
            // becomes a candidate.
            int space = Mathf.RoundToInt(width / 40);

            int startI = space / 2;
            for (int i = startI; i < width; i += space)
            {
                int startJ = space / 2;
                for (int j = startJ; j < height; j += space)
                {
                    if (i >= width / 8 && i <= width / 8 * 7 && j > height / 4 && j <= height / 4 * 3) continue;
                    Vector3Int point = new Vector3Int(i, j, 0);
                    point.x += rnd.Next() % (space / 2) - space / 4;
                    point.y += rnd.Next() % (space / 2) - space / 4;
                    point.x = Math.Max(0, Mathf.Min(point.x, width - 1));
                    point.y = Math.Max(0, Mathf.Min(point.y, height - 1));

                    tryGeneratePoints.Add(point);

                    Vector3Int newPoint = point + new Vector3Int(rnd.Next() % (RuinSize * 2) - RuinSize, rnd.Next() % (RuinSize * 2) - RuinSize, 0);
                    tryGeneratePoints.Add(newPoint);
                    newPoint = point + new Vector3Int(rnd.Next() % (RuinSize * 2) - RuinSize, rnd.Next() % (RuinSize * 2) - RuinSize, 0);
                    tryGeneratePoints.Add(newPoint);
                    newPoint = point + new Vector3Int(rnd.Next() % (RuinSize * 2) - RuinSize, rnd.Next() % (RuinSize * 2) - RuinSize, 0);
                    tryGeneratePoints.Add(newPoint);
                }
            }
            tryGeneratePoints.Shuffle(rnd);
            GenerateRuinsFromLsit(tryGeneratePoints, true);
            GenerateRuinsFromLsit(tryGeneratePoints, false);
        }


        List<Vector3Int> extraGenPoints = new List<Vector3Int>();

        // If the quota is still unmet, it tries 2000 uniformly random origins. Both coordinates
        // use width, again matching square maps.
        if (curRuinsCou < ruinsCou)
        {
            for (int i = 0; i < 2000; i++)
            {
                Vector3Int point = new Vector3Int(rnd.Next() % (width - RuinSize), rnd.Next() % (width - RuinSize), 0);
                extraGenPoints.Add(point);
            }
            GenerateRuinsFromLsit(extraGenPoints, true);
            GenerateRuinsFromLsit(extraGenPoints, false);

        }
        // The layer-1 pass uses half the quota and resets the counter. For example, 40 becomes 20.
        ruinsCou = ruinsCou / 2;
        curRuinsCou = 0;
        // The entry and random lists are moved to layer 1, while tryGeneratePoints keeps its
        // layer-0 points.
        for (int i = 0; i < territoryEnterRuins.Count; i++)
        {
            territoryEnterRuins[i] = new Vector3Int(territoryEnterRuins[i].x, territoryEnterRuins[i].y, 1);
        }
        territoryEnterRuins.Shuffle(rnd);
        tryGeneratePoints.Shuffle(rnd);
        extraGenPoints.Shuffle(rnd);
        for (int i = 0; i < extraGenPoints.Count; i++)
        {
            Vector3Int v = extraGenPoints[i];
            v.z = 1;
            extraGenPoints[i] = v;
        }

        // Ground ruins fill the halved quota first; the counter is then reset, so non-ground ruins
        // get a quota of their own.
        GenerateRuinsFromLsit(territoryEnterRuins, true);
        GenerateRuinsFromLsit(tryGeneratePoints, true);
        GenerateRuinsFromLsit(extraGenPoints, true);
        curRuinsCou = 0;
        GenerateRuinsFromLsit(territoryEnterRuins, false);
        GenerateRuinsFromLsit(tryGeneratePoints, false);
        GenerateRuinsFromLsit(extraGenPoints, false);
        // Index i of the tier list belongs to ruin i. Both are appended together.
        return new Pair<List<Vector3Int>, List<int>>(ruinPoints, ruinTiers);
    }

    /// <summary>
    /// Passes the enumerator from net.Train to Program.StartCoroutine, so training runs as a
    /// coroutine instead of finishing inside this call.
    /// </summary>
    public static void StartTrainOverTime(NeuralNet net, NDArray x, NDArray y, int numIterations, int batchSize, bool calcMetrics = false)
    {
        Program.StartCoroutine(net.Train(x, y, numIterations, batchSize, calcMetrics));
    }
}
