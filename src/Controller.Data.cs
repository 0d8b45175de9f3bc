/*
 * Builds a fresh freeplay game state from a map key and places its starting objects. InitFreeplay
 * fills Model.CurrentData with a fixed starting inventory. It then generates biomes, heights,
 * territories, resources, ruins and trade ports from the key, and turns each generated resource
 * cell into a building in BuildingsDict. Last, it spawns ruins, assigns cat archive categories,
 * and scatters docks and airships. The placement helpers share one pattern: a seeded, shuffled
 * candidate list, a footprint test against bounds, biomes, territory and occupancy, a
 * per-territory cap, and a bounded retry counter. Order matters because later steps read
 * territories, tiers and BuildingsDict entries written by earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

public partial class Controller : ActiveComponent
{
    void InitFreeplay(string mapKey = "")
    {

        // Replaces any previous game state; every step below writes into this new object.
        Model.CurrentData = new Data();
        UpdateBuildinsDict();

        Model.CurrentData.TutorialDone = true;
        Model.CurrentData.MapKey = mapKey;
        Model.CurrentData.Money = StaticData.Settings.MoneyDefault;
        Model.CurrentData.CurrentObjective = null;
        Model.CurrentData.Researches = new List<BuildingData>();
        Model.CurrentData.CurrentResearchId = string.Empty;
        Model.CurrentData.CraftedBuildings = new Dictionary<string, int>();
        Model.CurrentData.LatestBuiltOrDestroyedBuildings = new List<string>();

        Model.CurrentData.ZeppelinInterfaceAvialable = true;
        Model.CurrentData.UnlockedItems.Add("METAL");
        Model.CurrentData.UnlockedItems.Add("COPPER");
        Model.CurrentData.UnlockedItems.Add("YARN_BALL");
        Model.CurrentData.UnlockedItems.Add("COTTON");
        Model.CurrentData.UnlockedItems.Add("FISH");
        Model.CurrentData.UnlockedItems.Add("CLOTH");
        Model.CurrentData.UnlockedItems.Add("WOOD");



        // Starting inventory: each id maps to how many of that building the player holds.
        // Dictionary.Add throws on a repeated id, so each id may appear only once in this list.
        Model.CurrentData.CraftedBuildings.Add("MONUMENT", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("MONUMENT");

        Model.CurrentData.CraftedBuildings.Add("TRANSPORTER", 30);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("TRANSPORTER");

        Model.CurrentData.CraftedBuildings.Add("YARN_BALL_MAKER", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("YARN_BALL_MAKER");

        Model.CurrentData.CraftedBuildings.Add("CLOTH_MAKER", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("CLOTH_MAKER");

        Model.CurrentData.CraftedBuildings.Add("CAT_SPLITTER", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("CAT_SPLITTER");

        Model.CurrentData.CraftedBuildings.Add("COTTON_MAKER", 2);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("COTTON_MAKER");



        Model.CurrentData.CraftedBuildings.Add("SPLITTER", 2);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("SPLITTER");

        Model.CurrentData.CraftedBuildings.Add("MANIPULATOR", 2);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("MANIPULATOR");

        Model.CurrentData.CraftedBuildings.Add("STOCK", 4);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("STOCK");

        Model.CurrentData.CraftedBuildings.Add("LONG_MANIPULATOR", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("LONG_MANIPULATOR");

        Model.CurrentData.CraftedBuildings.Add("OPTIC_CABLE", 20);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("OPTIC_CABLE");

        Model.CurrentData.CraftedBuildings.Add("KATZ_RESEARCH_LAB", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("KATZ_RESEARCH_LAB");

        Model.CurrentData.CraftedBuildings.Add("DATA_STORAGE", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("DATA_STORAGE");


        Model.CurrentData.CraftedBuildings.Add("CAT_ORIGIN", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("CAT_ORIGIN");

        Model.CurrentData.CraftedBuildings.Add("WOOD_OCEAN", 10);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("WOOD_OCEAN");

        Model.CurrentData.CraftedBuildings.Add("FERTILIZER", 50);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("FERTILIZER");

        Model.CurrentData.CraftedBuildings.Add("DOCK", 2);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("DOCK");
        Model.CurrentData.CraftedBuildings.Add("SINGLE_ITEM_AIRSHIP", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("SINGLE_ITEM_AIRSHIP");
        Model.CurrentData.CraftedBuildings.Add("PRICE_FIX_SHOP", 1);
        Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("PRICE_FIX_SHOP");



        // Every count above is positive, so each starting building is flagged as new in the panel;
        // an entry with count 0 would be skipped.
        foreach (KeyValuePair<string, int> kvp in Model.CurrentData.CraftedBuildings)
        {
            if (kvp.Value > 0)
            {
                Model.CurrentData.NewBuildingsInPanel.Add(kvp.Key);
            }
        }

        // Generation is driven by mapKey; the tuple carries biome layers (First), fertility
        // (Second), the height map (Third) and the biome prefix (Fourth).
        var info = Logic.GenerateBioms(mapKey, false, true);

        Model.CurrentData.BiomConvertPrefix = info.Fourth;
        Model.CurrentData.Bioms = info.First;
        Model.CurrentData.HeightMap = info.Third;
        Model.CurrentData.DefaultHeightMap = Logic.Clone(Model.CurrentData.HeightMap);
        
        Model.CurrentData.Fertility = info.Second;
        // Layer arrays are indexed [x, y], so dimension 0 is the width and dimension 1 the height.
        Model.CurrentData.MapHeight = Model.CurrentData.Bioms[0].GetLength(1);
        Model.CurrentData.MapWidth = Model.CurrentData.Bioms[0].GetLength(0);


        Model.CurrentData.GameType = "FREEPLAY";

        // Marks objectives done in StaticData order, up to and including BUILD_CLOTH; if that id
        // is absent, every objective is marked.
        foreach (ObjectiveData od in StaticData.Objectives)
        {
            Model.CurrentData.DoneObjectives.Add(od.Id);
            if (od.Id == "BUILD_CLOTH") break;
        }
        Model.CurrentData.IntroDone = true;

        Logic.InitStockIdHelper(Model.CurrentData);





        // Stays all zeros when zones is off, so the whole map counts as territory 0. The dock and
        // airship helpers below are called with startingTerritoryAllowed false, so they then
        // reject every candidate.
        int[,] territories = new int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight];

        // The 45th underscore-separated field of the key switches territories on; a key with fewer
        // fields throws IndexOutOfRangeException.
        bool zones = mapKey.Split('_')[44] == "1";

        Pair<int[,], List<Vector2>> savedTerritories = null;
        List<Vector2> extraCoordinates = new List<Vector2>();


        if (zones)
        {
            savedTerritories = Logic.GenerateTerritories(Model.CurrentData.Bioms, Model.CurrentData.BiomConvertPrefix, mapKey);
            territories = savedTerritories.First;
            extraCoordinates = savedTerritories.Second;
        }



        // Territory values are computed twice. This first pass has no resources yet and only
        // supplies the tiers (Third) that GenerateResources needs. The second pass includes genRes
        // and gives the stored values, templates and tiers.
        var terIformation = Logic.CalculateTerriotiresValue(Model.CurrentData.Bioms, Model.CurrentData.BiomConvertPrefix, null, territories, mapKey);

        var genRes = Logic.GenerateResources(Model.CurrentData.Bioms, mapKey, territories, false, terIformation.Third);
        terIformation = Logic.CalculateTerriotiresValue(Model.CurrentData.Bioms, Model.CurrentData.BiomConvertPrefix, genRes, territories, mapKey);

        Model.CurrentData.Territories = territories;
        Model.CurrentData.TerriotoryValues = terIformation.First;
        Model.CurrentData.TerriotoryTemplates = terIformation.Second;
        Model.CurrentData.TerriotoryTiers = terIformation.Third;


        if (zones)
        {
            // savedTerritories is set only when zones is on, hence the repeated check. Null
            // templates are skipped, and each center is looked up by territory id.
            foreach (TerritoryBuyTemplate tbt in Model.CurrentData.TerriotoryTemplates)
            {
                if (tbt != null)
                {
                    tbt.TerritoryCenterPosition = savedTerritories.Second[tbt.TerritoryId];
                }
            }
        }

        var ruins = Logic.GenerateRuins(Model.CurrentData.Bioms, genRes, territories, terIformation.Third, -1, false, extraCoordinates);

        // Passed by ref, so trade port generation may change the biome layers and the resource
        // grid that the loop below reads.
        Model.CurrentData.TradingPlaces = Logic.GenerateTradePorts(ref Model.CurrentData.Bioms, ref genRes, territories, terIformation.Third, ruins.First, -1);

        // Turns every non-empty cell of the two resource layers (z 0 and 1) into a building. Ids
        // are looked up among resource sources first, then regular buildings; unknown ids are
        // skipped.
        for (int x = 0; x < Model.CurrentData.MapWidth; x++)
        {
            for (int y = 0; y < Model.CurrentData.MapHeight; y++)
            {
                for (int z = 0; z <= 1; z++)
                {
                    if (genRes[z][x, y].Length > 0)
                    {
                        BuildingData rd = StaticData.ResourcesSources.Find(id => id.Id == genRes[z][x, y]);
                        if (rd == null)
                            rd = StaticData.Buildings.Find(id => id.Id == genRes[z][x, y]);

                        if (rd != null)
                        {
                            Vector3Int pos = new Vector3Int(x, y, z);
                            // Generated cells are shifted before placement: iron, copper and milk
                            // veins by (1,1); gold and gem veins, trade spots, ports and archives
                            // by (2,2). For example, a trade port generated at (10, 40) is placed
                            // at (12, 42).
                            if (genRes[z][x, y].Contains("IRON_VEIN") || genRes[z][x, y].Contains("COPPER_VEIN") || genRes[z][x, y].Contains("MILK_VEIN"))
                            {
                                pos.x += 1;
                                pos.y += 1;
                            }
                            else if (genRes[z][x, y].Contains("GROUND_GOLD_VEIN") || genRes[z][x, y].Contains("WATER_GOLD_VEIN") || genRes[z][x, y].Contains("WATER_GEM_VEIN") || genRes[z][x, y] == "TRADE_SPOT" || genRes[z][x, y] == "TRADE_PORT" || genRes[z][x, y] == "CAT_ARCHIVE" || genRes[z][x, y] == "WATER_CAT_ARCHIVE")
                            {
                                pos.x += 2;
                                pos.y += 2;

                            }

                            int rot = 0;
                            // Rotation for ports and spots comes from the shifted position. x =
                            // MapWidth - 3 gives 2; otherwise y = 2 gives 3, y = MapHeight - 3
                            // gives 1, and anything else keeps 0. On a 100-wide map, a port
                            // generated at x 95 sits at x 97 and gets rotation 2.
                            if (genRes[z][x,y] == "TRADE_PORT" || genRes[z][x, y] == "TRADE_SPOT" )
                            {
                                if (pos.x == Model.CurrentData.MapWidth - 3)
                                {
                                    rot = 2;
                                }
                                else if (pos.y == 2)
                                {
                                    rot = 3;
                                }
                                else if (pos.y == Model.CurrentData.MapHeight - 3)
                                {
                                    rot = 1;
                                }

                            }
                            var locations = MapController.CalculateLocations(pos, rot, rd, false);

                            Building bul = MapController.BuilingFromBuildingDataAndInfo(rd, locations.First, locations.Second, locations.Third, rot, pos, 0, false);
                            // The transaction lookup uses the shifted position as an "x_y" key, so
                            // the key written by GenerateTradePorts has to match pos after the
                            // (2,2) shift.
                            if (genRes[z][x, y] == "TRADE_PORT")
                            {
                                (bul as TradePort).TradePortWasNeverOpened = true;
                                (bul as TradePort).SetTransactions(Logic.Clone(Model.CurrentData.TradingPlaces[pos.x + "_" + pos.y]), 0);
                            }

                            var resBul = bul as ResourceBuilding;
                            if (resBul != null)
                            {
                                // Resource buildings start at their data's maximum tier, with a
                                // random timer between 0 and 50 plus the change and spawn-check
                                // times.
                                resBul.Tier = (rd as ResourceData).MaxTier;
                                resBul.Time = Logic.Random(0, 50 + resBul.RData.ChangeTime + resBul.RData.SpawnCheckTime);
                            }

                            Model.CurrentData.BuildingsDict[bul.Data.Id].Add(bul);
                        }
                    }
                }
            }
        }

        // Ruins, archives, docks and airships come after the resource buildings. InitCatArchives
        // counts archives in BuildingsDict, and dock placement treats any non-empty genRes cell as
        // occupied.
        SpawnRuinsFromRuinPoints(mapKey, ruins.First, ref genRes, ruins.Second, false);
        InitCatArchives(mapKey);

        // Up to 10 docks, upper layer only, seeded near the territory points, at most 2 per
        // territory; then up to 10 airships, also at most 2 per territory.
        PlaceRandomBuildingsOnMap(Logic.GetCraftableObject("DOCK"), 10, mapKey, ref genRes, false, extraCoordinates, 2, true);
        PlaceRandomZeppelinsOnMap(Logic.GetCraftableObject("SINGLE_ITEM_AIRSHIP") as ZeppelinData, 10, mapKey, false, 2);


        Model.CurrentData.LabWasOpened = true;
        Model.CurrentData.IntroDone = true;
    }


    /// <summary>
    /// Places up to cou zeppelins at shuffled ground cells of layer 0, each fully inside one
    /// territory, with at most maxPerTerritory per territory. The loop stops when cou placements
    /// are done or after 2000 rejected candidates; successful placements do not count toward that
    /// limit.
    /// </summary>
    void PlaceRandomZeppelinsOnMap(ZeppelinData z, int cou, string mapKey, bool startingTerritoryAllowed = false, int maxPerTerritory = 2)
    {


        // Seeded from both the map key and the zeppelin id, so the candidate order depends on
        // both.
        System.Random rnd = new System.Random(mapKey.GetStableHashCode() + z.Id.GetStableHashCode());

        var possibleLocations = new List<Vector3Int>();

        for (int x = 0; x < Model.CurrentData.MapWidth; x++)
        {
            for (int y = 0; y < Model.CurrentData.MapHeight; y++)
            {
                if (Model.CurrentData.Bioms[0][x,y].Contains("GROUND"))
                {
                    possibleLocations.Add(new Vector3Int(x, y, 0));
                }
            }
        }

        possibleLocations.Shuffle(rnd);

        int infinite = 0;

        while (infinite < 2000)
        {
            if (cou <= 0) break;

            int wall = 5;

            Vector3Int loc = Vector3Int.zero;

            // Candidates are consumed from the front of the shuffled list. Once it is empty,
            // random positions offset by wall cells from the low edges are tried instead.
            if (possibleLocations.Count > 0)
            {
                loc = possibleLocations[0];
                possibleLocations.RemoveAt(0);
            }
            else
            {
                loc = new Vector3Int(wall + rnd.Next() % (Model.CurrentData.MapWidth - wall * 2), wall + rnd.Next() % (Model.CurrentData.MapWidth - wall * 2), 0);
            }



            // The footprint spans [xmin, xmax) by [ymin, ymax) around loc. For Width 3, wld2 is 1
            // and x runs loc.x-1..loc.x+1; for Width 4, wld2 is 2 and x runs loc.x-2..loc.x+1.
            int wld2 = z.Width / 2;
            int hgt2 = z.Height / 2;

            int xmin = loc.x - wld2;
            int ymin = loc.y - hgt2;

            int xmax = loc.x + z.Width - wld2;
            int ymax = loc.y + z.Height - hgt2;

            Vector3Int ower = loc - new Vector3Int(wld2, hgt2, 0);


            if (!Logic.IsOnMap(ower))
            {
                infinite++;
                continue;
            }

            if (!Logic.IsOnMap(xmin, ymin))
            {
                infinite++;
                continue;
            }

            if (!Logic.IsOnMap(xmin, ymax))
            {
                infinite++;
                continue;
            }
            
            ower.z = 0;

            bool illegal = false;

            // The territory of the footprint's low corner is the one that every footprint cell
            // must share.
            int territoryId = Model.CurrentData.Territories[xmin, ymin];

            // Territory 0 is rejected unless startingTerritoryAllowed is set.
            if (!startingTerritoryAllowed && territoryId == 0)
            {
                infinite++;
                continue;
            }

            for (int x = xmin; x < xmax; x++)
            {
                for (int y = ymin; y < ymax; y++)
                {
                    if (!Logic.IsOnMap(x, y))
                    {
                        illegal = true;
                        break;
                    }

                    if (territoryId != Model.CurrentData.Territories[x,y])
                    {
                        illegal = true;
                        break;
                    }
                }
                if (illegal) break;
            }
            if (illegal)
            {
                infinite++;
                continue;
            }

            int allreadyncou = 0;

            // Counts zeppelins already listed in this territory by their Coordinate. Reaching
            // maxPerTerritory rejects the candidate, so with the default 2 a third is not placed
            // there.
            foreach (Zeppelin zp in Model.CurrentData.Zeppelins)
            {
                if (Model.CurrentData.Territories[zp.Coordinate.x, zp.Coordinate.y] == territoryId)
                {
                    allreadyncou++;
                    if (allreadyncou >= maxPerTerritory)
                    {
                        illegal = true;
                        break;
                    }
                }
            }


            if (illegal)
            {
                infinite++;
                continue;
            }

            // Placed at loc, the footprint's center, not at its low corner.
            ActiveComponent.Controller.MapController.PlaceZeppelin(loc, z, !startingTerritoryAllowed);              
            cou--;

        }
    }

    /// <summary>
    /// Places up to cou copies of building b and writes its id into each footprint cell of the
    /// resources layer, so the grid passed by ref records occupied cells for later calls. Unlike
    /// the zeppelin helper, every attempt, successful or not, counts toward the 5000 limit.
    /// </summary>
    void PlaceRandomBuildingsOnMap(BuildingData b, int cou, string mapKey, ref List<string[,]> resources, bool startingTerritoryAllowed = false, List<Vector2> extraPoints = null, int maxPerTerritory = 2, bool onlyUpperGround = false)
    {


        System.Random rnd = new System.Random(mapKey.GetStableHashCode() + b.Id.GetStableHashCode());
        int infinite = 0;


        var possibleLocations = new List<Vector3Int>();
        int findRange = 20;

        // Each extra point yields four layer-0 candidates: the point shifted by -findRange/2, and
        // three more offset again by rnd.Next() % 40 - 20, i.e. -20..19. For a point (50, 60), the
        // first is (40, 50, 0) and the others fall in x 20..59 and y 30..69.
        if (extraPoints != null)
        {
            
            extraPoints.Shuffle(rnd);
            foreach (Vector2 v2 in extraPoints)
            {
                Vector3Int n = new Vector3Int(Mathf.RoundToInt(v2.x) - findRange / 2, Mathf.RoundToInt(v2.y) - findRange / 2, 0);
                possibleLocations.Add(n);
                n = new Vector3Int(rnd.Next() %(findRange*2) - findRange + Mathf.RoundToInt(v2.x) - findRange / 2, rnd.Next() % (findRange * 2) - findRange + Mathf.RoundToInt(v2.y) - findRange / 2, 0);
                possibleLocations.Add(n);
                n = new Vector3Int(rnd.Next() % (findRange * 2) - findRange + Mathf.RoundToInt(v2.x) - findRange / 2, rnd.Next() % (findRange * 2) - findRange + Mathf.RoundToInt(v2.y) - findRange / 2, 0);
                possibleLocations.Add(n);
                n = new Vector3Int(rnd.Next() % (findRange * 2) - findRange + Mathf.RoundToInt(v2.x) - findRange / 2, rnd.Next() % (findRange * 2) - findRange + Mathf.RoundToInt(v2.y) - findRange / 2, 0);
                possibleLocations.Add(n);


            }
        }

        // Grid candidates are every cell whose depth is listed in AllowedDepth and whose biome on
        // that layer is not illegal; onlyUpperGround drops layer 1.
        for (int x = 0; x < Model.CurrentData.MapWidth; x++)
        {
            for (int y = 0; y < Model.CurrentData.MapHeight; y++)
            {
                for (int i = 0; i <= 1; i++)
                {
                    if (onlyUpperGround)
                    {
                        if (i == 1) continue;
                    }


                    if (b.AllowedDepth.Contains(i.ToString()) && !b.IllegalBioms.Contains(Model.CurrentData.Bioms[i][x,y]))
                    {
                        possibleLocations.Add(new Vector3Int(x, y, i));
                    }
                }
            }
        }

        // Shuffling the combined list mixes the extra-point candidates with the grid ones, so
        // extra points get no priority beyond adding entries.
        possibleLocations.Shuffle(rnd);

        while (infinite < 5000)
        {
            if (cou <= 0) break;

            int wall = 5;

            Vector3Int loc = Vector3Int.zero;

            if (possibleLocations.Count > 0)
            {
                 loc = possibleLocations[0];
                possibleLocations.RemoveAt(0);
            }
            else if (b.AllowedDepth.Contains("0"))
            {
                loc = new Vector3Int(wall + rnd.Next() % (Model.CurrentData.MapWidth - wall * 2), wall + rnd.Next() % (Model.CurrentData.MapWidth - wall * 2), 0);
            }
            else
            {
                loc = new Vector3Int(wall + rnd.Next() % (Model.CurrentData.MapWidth - wall * 2), wall + rnd.Next() % (Model.CurrentData.MapWidth - wall * 2), 1);
            }

            int wld2 = b.Width / 2;
            int hgt2 = b.Height / 2;

            int xmin = loc.x - wld2;
            int ymin = loc.y - hgt2;

            int xmax = loc.x + b.Width - wld2;
            int ymax = loc.y + b.Height - hgt2;

            Vector3Int ower = loc - new Vector3Int(wld2, hgt2, 0);
            if (!Logic.IsOnMap(ower))
            {
                infinite++;
                continue;
            }

            // Checks the corner opposite ower, loc plus half the size.
            if (!Logic.IsOnMap( loc + new Vector3Int(wld2, hgt2, 0)))
            {
                infinite++;
                continue;
            }

            bool illegal = false;

            // Without territories, everything is territory 0, which is rejected unless
            // startingTerritoryAllowed is set.
            int territoryId = 0;
            if (Model.CurrentData.Territories != null)
            {
                territoryId = Model.CurrentData.Territories[xmin, ymin];
            }

            if (!startingTerritoryAllowed && territoryId == 0)
            {
                infinite++;
                continue;
            }

            for (int x = xmin; x < xmax; x++)
            {
                for (int y = ymin; y < ymax; y++)
                {
                    if (!Logic.IsOnMap(x, y))
                    {
                        illegal = true;
                        break;
                    }

                    // A cell counts as occupied if the resource grid holds any id on the
                    // candidate's layer, including cells marked by earlier placements in this
                    // loop.
                    if (resources[loc.z][x,y].Length > 0)
                    {
                        illegal = true;
                        break;
                    }

                    // ower.z equals loc.z, so biomes are tested on the same layer as occupancy.
                    if (b.IllegalBioms.Contains(Model.CurrentData.Bioms[ower.z][x,y]))
                    {
                        illegal = true;
                        break;
                    }

                    if (Model.CurrentData.Territories != null && territoryId != Model.CurrentData.Territories[x,y])
                    {
                        illegal = true;
                        break;
                    }
                }
                if (illegal) break;
            }
            if (illegal)
            {
                infinite++;
                continue;
            }

            int allreadyncou = 0;

            // The cap counts existing buildings with the same id by their Coordinate and is not
            // applied to territory 0.
            foreach (Building bld in Model.CurrentData.BuildingsDict[b.Id])
            {
                if (Model.CurrentData.Territories != null && Model.CurrentData.Territories[bld.Coordinate.x, bld.Coordinate.y] == territoryId)
                {
                    allreadyncou++;
                    if (territoryId != 0 && allreadyncou >= maxPerTerritory)
                    {
                        illegal = true;
                        break;
                    }
                }
            }


            if (illegal)
            {
                infinite++;
                continue;
            }

            // Marking the footprint stops later candidates in this call, and later callers sharing
            // resources, from overlapping this building.
            for (int x = xmin; x < xmax; x++)
            {
                for (int y = ymin; y < ymax; y++)
                {
                    resources[loc.z][x,y] =  b.Id;
                }
            }

            

            int rotation = 0;

            // Each placed building is made from a fresh GetCraftableObject result at rotation 0,
            // not from b itself.
            BuildingData clone = Logic.GetCraftableObject(b.Id);
            var locations = MapController.CalculateLocations(loc, rotation, clone, false);
            Building bul = MapController.BuilingFromBuildingDataAndInfo(clone, locations.First, locations.Second, locations.Third, rotation, loc, 0, false);
            Model.CurrentData.BuildingsDict[bul.Data.Id].Add(bul);

            cou--;
            infinite++;
        }
    }

    /// <summary>
    /// Resets the cube counters. Each cat archive in a tier 0, 1 or 2 territory gets the next
    /// category from Logic.GetRequiredArchives, walking the tiers in ascending order; archives in
    /// other tiers get no category.
    /// </summary>
    void InitCatArchives(string mapKey)
    {
        Model.CurrentData.GeneratedCubes.Clear();
        // One counter per ';'-separated type; a repeated type would make Add throw.
        foreach (string cubeType in StaticData.Settings.CatArchiveTypes.Split(';'))
        {
            Model.CurrentData.GeneratedCubes.Add(cubeType, 0);
        }

        int howMuch = 0;
        foreach(string catId in Model.CatArchives)
        {
            if (Model.CurrentData.BuildingsDict.ContainsKey(catId))
            {
                howMuch += Model.CurrentData.BuildingsDict[catId].Count;
            }
        }


        // With no archives on the map, the counters stay at zero and no categories are requested.
        if (howMuch == 0) return;
        List<string> comb = Logic.GetRequiredArchives();

        

        int catType = 0;

        // Example: two archives in tier 0 territories and one in tier 2 receive comb[0], comb[1]
        // and comb[2] in that order, and each chosen type's counter rises by one. comb needs at
        // least as many entries as such archives, or the index runs past its end.
        for (int i = 0; i <= 2; i++)
        {
            foreach (string catId in Model.CatArchives)
            {
                if (Model.CurrentData.BuildingsDict.ContainsKey(catId))
                {
                    foreach (Building b in Model.CurrentData.BuildingsDict[catId])
                    {
                        if (Model.CurrentData.TerriotoryTiers[Model.CurrentData.Territories[b.Coordinate.x, b.Coordinate.y]] == i)
                        {
                            ((b as CatArchive)).CubeCategory = comb[catType];
                            Model.CurrentData.GeneratedCubes[comb[catType]]++;
                            catType++;
                        }
                    }
                }
            }
        }

    }
}
