/*
 * Builds and repairs the game state in Model.CurrentData when a session is created or loaded.
 * LoadOrCreateTutorial either runs one of the Init routines and then FillExtraDataAfterInit, or
 * reads a save and rebuilds BuildingsDict with UpdateBuildinsDict. FillExtraDataAfterInit sets
 * starting favorites, researchers, wiki unlocks, research points and the organic queue, and calls
 * RecalcSourcePoints when a territory grid exists. RecalcSourcePoints splits each depth layer into
 * uniform square blocks. SpawnRuinsFromRuinPoints and CheckSpawnBuilding place buildings using a
 * per-depth grid of building ids, where an empty string marks a free tile.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Localization;

public partial class Controller : ActiveComponent
{
    #region Spawns

    /// <summary>
    /// Stamps one random ruin onto the map at each ruin point. The point's x and y are the offset
    /// and its z picks the depth layer. The tier is read from ruinTiers at the same index, so
    /// ruinTiers needs at least as many entries as ruinPoints. resources holds one grid of building
    /// ids per depth; accepted buildings are written into it, so later ruins in the same call
    /// cannot overlap them.
    /// </summary>
    private void SpawnRuinsFromRuinPoints(string mapKey, List<Vector3Int> ruinPoints, ref List<string[,]> resources, List<int> ruinTiers, bool campaign = false)
    {
        int ruinIndex = 0;
        foreach (Vector3Int ruinPoint in ruinPoints)
        {
            Pair<Data, string> pair = ClientDataController.LoadRandomRuin(mapKey + ruinPoint.ToString(), Model.CurrentData.Bioms[ruinPoint.z][ruinPoint.x, ruinPoint.y], campaign, ruinTiers[ruinIndex]);
            // The index advances before the null checks, so a skipped ruin still uses up its tier
            // and later points keep their matching tiers.
            ruinIndex++;
            if (pair == null)
            {
                continue;
            }

            Data first = pair.First;
            string second = pair.Second;
            if (first == null)
            {
                continue;
            }

            // Only a ruin whose name has TERRAIN as its first underscore-separated token rewrites
            // biomes. For example, "TERRAIN_A" gives "TERRAIN". Other ruins only add buildings.
            if (second.Split('_')[0] == "TERRAIN")
            {
                // The ruin's MapWidth by MapHeight footprint is copied from ruinPoint onward with
                // no clamping, so ruinPoint plus the footprint must lie inside the map arrays. The
                // ruin's layer 0 biomes are read whatever ruinPoint.z is.
                for (int i = 0; i < first.MapWidth; i++)
                {
                    for (int j = 0; j < first.MapHeight; j++)
                    {
                        Vector2Int coords = new Vector2Int(ruinPoint.x + i, ruinPoint.y + j);
                        string resultBiom = "GROUND";
                        int height = 0;

                        string resultRiverBiom = first.Bioms[0][i, j];
                        // WOOD_OCEAN is tested first because it also contains "OCEAN". It is
                        // always written at height -1, whatever the map tile holds.
                        if (resultRiverBiom == "WOOD_OCEAN")
                        {
                            resultBiom = "WOOD_OCEAN";
                            height = -1;
                        }
                        else if (resultRiverBiom.Contains("OCEAN"))
                        {
                            // Any other ocean-like ruin tile becomes water only where the map tile
                            // is land. Water that is already there keeps its own biome.
                            resultBiom = "OCEAN";
                            height = -1;
                            if (Model.CurrentData.Bioms[ruinPoint.z][coords.x, coords.y].Contains("OCEAN")) continue;
                        }
                        else
                        {
                            // A land ruin tile turns map water into GROUND and leaves existing
                            // land untouched. The ruin therefore only changes tiles whose
                            // water/land state differs from it.
                            if (!Model.CurrentData.Bioms[ruinPoint.z][coords.x, coords.y].Contains("OCEAN")) continue;
                        }

                        // RICH is kept as a prefix on the base result, so "RICH_OCEAN" gives
                        // RICH_OCEAN and a rich land tile gives RICH_GROUND.
                        if (resultRiverBiom.Contains("RICH"))
                        {
                            resultBiom = "RICH_" + resultBiom;
                        }

                        // Find returns null when no id matches, and biom is dereferenced next.
                        // Every result id built above must therefore exist in
                        // StaticData.Terraformings. On depth 1 the id is swapped for the
                        // terraforming's Underground variant when one is set.
                        TerraformingData biom = StaticData.Terraformings.Find((TerraformingData t) =>
                        {
                            return t.Id == resultBiom;
                        });
                        if (ruinPoint.z == 1 && !string.IsNullOrEmpty(biom.Underground))
                        {
                            resultBiom = biom.Underground;
                        }

                        // The climate prefix is always read from layer 0, so a surface ARCTIC or
                        // DESERT tile also converts the underground tile below it. biom is looked
                        // up again because resultBiom may now be the underground id.
                        string arcticDesert = Model.CurrentData.BiomConvertPrefix[0][coords.x, coords.y];
                        if (!string.IsNullOrEmpty(arcticDesert))
                        {
                            biom = StaticData.Terraformings.Find((TerraformingData t) =>
                            {
                                return t.Id == resultBiom;
                            });
                            if (arcticDesert == "ARCTIC")
                            {
                                TerraformingData terraformingData = StaticData.Terraformings.Find((TerraformingData t) =>
                                {
                                    return t.Id == biom.Arctic;
                                });
                                // If the arctic or desert variant id has no terraforming entry,
                                // the unconverted biome is kept.
                                if (terraformingData != null)
                                {
                                    resultBiom = terraformingData.Id;
                                }
                            }
                            else if (arcticDesert == "DESERT")
                            {
                                TerraformingData terraformingData2 = StaticData.Terraformings.Find((TerraformingData t) =>
                                {
                                    return t.Id == biom.Desert;
                                });
                                if (terraformingData2 != null)
                                {
                                    resultBiom = terraformingData2.Id;
                                }
                            }
                        }

                        // The current and default height maps get the same value: -1 for water and
                        // 0 for land.
                        Model.CurrentData.Bioms[ruinPoint.z][coords.x, coords.y] = resultBiom;
                        Model.CurrentData.HeightMap[ruinPoint.z][coords.x, coords.y] = height;
                        Model.CurrentData.DefaultHeightMap[ruinPoint.z][coords.x, coords.y] = height;
                    }
                }
            }

            foreach (KeyValuePair<string, List<Building>> item in first.BuildingsDict)
            {
                foreach (Building item2 in item.Value)
                {
                    // Cached data is cleared and Init is rerun with the current definition for the
                    // dictionary key. The placed building therefore uses today's static data, not
                    // the data saved inside the ruin.
                    item2.BData = null;
                    // AllowedDepth is matched as text against the depth digit. A value containing
                    // "0" and "1" allows both layers; a value of "0" rejects a ruin at z = 1.
                    string allowedDepth = Logic.GetCraftableObject(item.Key).AllowedDepth;
                    if (item2.IsResource)
                    {
                        (item2 as ResourceBuilding).RData = null;
                    }

                    item2.Init(Logic.GetCraftableObject(item.Key));
                    bool flag = true;

                    if (!allowedDepth.Contains(ruinPoint.z.ToString()))
                    {
                        flag = false;
                    }

                    if (flag)
                    {
                        // Tiles are still relative to the ruin here and are offset only for this
                        // check. A building is dropped if any tile lands on a biome its data marks
                        // illegal, or on a tile already taken in resources. The biome test sees
                        // the terrain this ruin has just written.
                        foreach (Vector3Int tile in item2.tiles)
                        {
                            Vector3Int vector3Int = tile + ruinPoint;
                            if (item2.Data.IllegalBioms.Contains(Model.CurrentData.Bioms[vector3Int.z][vector3Int.x, vector3Int.y]))
                            {
                                flag = false;
                                break;
                            }

                            if (!string.IsNullOrEmpty(resources[vector3Int.z][vector3Int.x, vector3Int.y]))
                            {
                                flag = false;
                                break;
                            }
                        }
                    }

                    // A rejected building is skipped before any coordinates are shifted, so it
                    // keeps ruin-relative positions and is never added to the map.
                    if (!flag) continue;

                    if (item2.IsStock())
                    {
                        Stock stock = item2 as Stock;
                        for (int k = 0; k < stock.Points.Count; k++)
                        {
                            // Adding the Vector3Int ruinPoint also adds its z. A relative point
                            // (1,2,0) at ruin point (10,20,1) becomes (11,22,1) on the underground
                            // layer.
                            stock.Points[k] += ruinPoint;
                        }

                        for (int l = 0; l < stock.StartPoints.Count; l++)
                        {
                            stock.StartPoints[l] += ruinPoint;
                        }
                    }

                    for (int m = 0; m < item2.tiles.Length; m++)
                    {
                        item2.tiles[m] += ruinPoint;
                    }

                    if (item2.outputs != null)
                    {
                        for (int n = 0; n < item2.outputs.Length; n++)
                        {
                            item2.outputs[n] += ruinPoint;
                        }
                    }

                    if (item2.inputs != null)
                    {
                        for (int p = 0; p < item2.inputs.Length; p++)
                        {
                            item2.inputs[p] += ruinPoint;
                        }
                    }

                    item2.Coordinate += ruinPoint;
                    // Resource buildings coming from a ruin are set to their data's MaxTier.
                    if (item2.IsResource)
                    {
                        (item2 as ResourceBuilding).Tier = (item2.Data as ResourceData).MaxTier;
                    }

                    // Only buildings whose anchor coordinate lies in a nonzero territory add to
                    // that territory's value. The first matching kind gives the weight: stock 10,
                    // crafting 20, shop 20, lab 30, data storage 10, transporter 2, anything else
                    // 0. For example, one lab and two transporters in territory 3 add 34.
                    if (Model.CurrentData.Territories[item2.Coordinate.x, item2.Coordinate.y] != 0)
                    {
                        int value = 0;
                        if (item2.IsStock())
                        {
                            value += 10;
                        }
                        else if (item2.IsCraftingBuilding())
                        {
                            value += 20;
                        }
                        else if (item2.IsShop())
                        {
                            value += 20;
                        }
                        else if (item2.IsLab)
                        {
                            value += 30;
                        }
                        else if (item2.IsDataStorage)
                        {
                            value += 10;
                        }
                        else if (item2.IsTransporter)
                        {
                            value += 2;
                        }

                        int territory = Model.CurrentData.Territories[item2.Coordinate.x, item2.Coordinate.y];
                        Model.CurrentData.TerriotoryValues[territory] += value;
                    }

                    // BuildingsDict must already hold a list for this id, as UpdateBuildinsDict
                    // provides. Otherwise the indexer throws.
                    Model.CurrentData.BuildingsDict[item2.Data.Id].Add(item2);
                    Vector3Int[] tiles = item2.tiles;
                    foreach (Vector3Int vector3Int2 in tiles)
                    {
                        // The building's shifted tiles are marked with its id, so later buildings
                        // and later ruins in this call treat them as taken.
                        resources[vector3Int2.z][vector3Int2.x, vector3Int2.y] = item2.Data.Id;
                    }
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Fills defaults that a freshly initialized game needs. In LoadOrCreateTutorial it runs only
    /// on the create path.
    /// </summary>
    private void FillExtraDataAfterInit(string mapKey = "")
    {
        // Favorites is rebuilt as ten empty slots. Slots 1 to 6 then get logistics buildings, and
        // slots 0 and 7 to 9 stay empty.
        Model.CurrentData.FavoritesBuildings = new List<string>();

        for (int num = 0; num < 10; num++)
        {
            Model.CurrentData.FavoritesBuildings.Add(string.Empty);
        }

        Model.CurrentData.FavoritesBuildings[1] = "TRANSPORTER";
        Model.CurrentData.FavoritesBuildings[2] = "SPLITTER";
        Model.CurrentData.FavoritesBuildings[3] = "MANIPULATOR";
        Model.CurrentData.FavoritesBuildings[4] = "TUNNEL";
        Model.CurrentData.FavoritesBuildings[5] = "LONG_MANIPULATOR";
        Model.CurrentData.FavoritesBuildings[6] = "WOOD_OCEAN";

        foreach (BuildingData allResearch in Logic.GetAllResearches())
        {
            // Every research id is added to NewBuildingsInReciepts once; existing entries are not
            // duplicated.
            if (!Model.CurrentData.NewBuildingsInReciepts.Contains(allResearch.Id))
            {
                Model.CurrentData.NewBuildingsInReciepts.Add(allResearch.Id);
            }
        }

        foreach (CharacterLayer characterLayer in StaticData.CharacterLayers)
        {
            // Only missing character layers get a value, the first option of that layer, so
            // choices already made are kept. Each layer needs at least one option.
            if (!Model.CurrentData.CurrentCharacter.ContainsKey(characterLayer.Id))
            {
                Model.CurrentData.CurrentCharacter.Add(characterLayer.Id, characterLayer.Options[0]);
            }
        }

        // A starter researcher is created only when the save has none. It is cloned from the first
        // static researcher and given fixed stats. Each of the four perks is added both as an id
        // and as a cloned perk object, and every research tag gets a category stat of 10.
        if (Model.CurrentData.Researchers.Count == 0)
        {
            Researcher researcher = Logic.Clone(StaticData.Researchers[0]);
            researcher.WorkTime = 10;
            researcher.ExpMult = 5f;
            researcher.Perks.Add("GENIUS_PERK");
            researcher.Perks.Add("MATERIALS_PERK");
            researcher.Perks.Add("ESSENTIAL_PERK");
            researcher.Perks.Add("LUXURY_PERK");
            researcher.ResearcherPerks.Add(Logic.Clone(StaticData.ResearchersPerks.Find((ResearcherPerk i) =>
            {
                return i.Id == "GENIUS_PERK";
            })));
            researcher.ResearcherPerks.Add(Logic.Clone(StaticData.ResearchersPerks.Find((ResearcherPerk i) =>
            {
                return i.Id == "MATERIALS_PERK";
            })));
            researcher.ResearcherPerks.Add(Logic.Clone(StaticData.ResearchersPerks.Find((ResearcherPerk i) =>
            {
                return i.Id == "ESSENTIAL_PERK";
            })));
            researcher.ResearcherPerks.Add(Logic.Clone(StaticData.ResearchersPerks.Find((ResearcherPerk i) =>
            {
                return i.Id == "LUXURY_PERK";
            })));
            researcher.MoneyPerArticle = 4;
            foreach (string allResearchTag in Logic.GetAllResearchTags())
            {
                researcher.CategoryStats.Add(allResearchTag, 10f);
            }

            Model.CurrentData.Researchers.Add(researcher);
            Model.CurrentData.HiredUniqueCats.Add(researcher.Id);
        }

        // RecalcSourcePoints reads Territories for every tile, so it runs only when the territory
        // grid exists.
        if (Model.CurrentData.Territories != null)
        {
            RecalcSourcePoints();
        }

        // Three fixed wiki entries are added directly. The loops that follow add placed, crafted,
        // resource and terraforming ids only when they are absent.
        Model.CurrentData.UnlockedWikiBuildings.Add("MONUMENT");
        Model.CurrentData.UnlockedWikiBuildings.Add("KATZ_RESEARCH_LAB");
        Model.CurrentData.UnlockedWikiBuildings.Add("CAT_ARCHIVE");

        foreach (Building building in Model.CurrentData.Buildings)
        {
            // Placed buildings unlock their wiki page unless they are Hidden or their
            // UnlockObjective is "ML".
            if (!building.Data.Hidden && !Model.CurrentData.UnlockedWikiBuildings.Contains(building.Data.Id) &&
                building.Data.UnlockObjective != "ML")
            {
                Model.CurrentData.UnlockedWikiBuildings.Add(building.Data.Id);
            }
        }

        foreach (KeyValuePair<string, int> craftedBuilding in Model.CurrentData.CraftedBuildings)
        {
            if (!Model.CurrentData.UnlockedWikiBuildings.Contains(craftedBuilding.Key))
            {
                Model.CurrentData.UnlockedWikiBuildings.Add(craftedBuilding.Key);
            }
        }

        foreach (ResourceData resourcesSource in StaticData.ResourcesSources)
        {
            if (!resourcesSource.Hidden && !Model.CurrentData.UnlockedWikiBuildings.Contains(resourcesSource.Id))
            {
                Model.CurrentData.UnlockedWikiBuildings.Add(resourcesSource.Id);
            }
        }

        foreach (TerraformingData terraforming in StaticData.Terraformings)
        {
            if (!terraforming.Hidden && !Model.CurrentData.UnlockedWikiBuildings.Contains(terraforming.Id))
            {
                Model.CurrentData.UnlockedWikiBuildings.Add(terraforming.Id);
            }
        }

        // Researches already in the save are left alone. Missing ones are cloned from the static
        // entry, the listed fields are assigned from that entry directly, and progress starts at
        // 0.
        foreach (BuildingData researche in Logic.GetAllResearches())
        {
            if (Model.CurrentData.Researches.Find((BuildingData r) => r.Id == researche.Id) != null)
            {
                continue;
            }

            BuildingData item = Logic.Clone(researche);
            item.Requirements = researche.Requirements;
            item.ResearchCost = researche.ResearchCost;
            item.ResourcesCost = researche.ResourcesCost;
            item.UnlockObjective = researche.UnlockObjective;
            item.Receipt = researche.Receipt;
            item.ResearchX = researche.ResearchX;
            item.Categories = researche.Categories;
            item.ItemCategories = researche.ItemCategories;
            item.ResearchComplexity = researche.ResearchComplexity;
            item.Hidden = researche.Hidden;
            item.ResearchY = researche.ResearchY;
            item.CurResearchProgress = 0f;
            Model.CurrentData.Researches.Add(item);
        }

        // Fixed starting research points are granted. Each Find must hit, because its result is
        // used at once, so all these ids must be in Researches after the loop above.
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "SPLITTER"; })
            .AddResearchPoints(4f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "CAT_SPLITTER"; })
            .AddResearchPoints(5f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "SHOP"; }).AddResearchPoints(5f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "RESEARCH_LAB"; })
            .AddResearchPoints(10f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "TUNNEL"; }).AddResearchPoints(4f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "FERTILIZER"; })
            .AddResearchPoints(2f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "WOOD_MAKER"; })
            .AddResearchPoints(5f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "METAL_MAKER"; })
            .AddResearchPoints(5f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "SHARP_MAKER"; })
            .AddResearchPoints(10f, true);
        Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "ROPE_MAKER"; })
            .AddResearchPoints(10f, true);
        // Cotton, yarn ball and cloth makers get their starting point in every game type except
        // CAMPAIGN.
        if (Model.CurrentData.GameType != "CAMPAIGN")
        {
            Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "COTTON_MAKER"; })
                .AddResearchPoints(1f, true);
            Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "YARN_BALL_MAKER"; })
                .AddResearchPoints(1f, true);
            Model.CurrentData.Researches.Find((BuildingData i) => { return i.Id == "CLOTH_MAKER"; })
                .AddResearchPoints(1f, true);
        }

        foreach (FactoryStat factoryStat in StaticData.FactoryStats)
        {
            // Every factory stat is registered with a starting value of 0.
            Logic.AddFactoryStat(factoryStat.Id, 0f);
        }

        // Outside the editor, tutorials and scenarios, the organic queue starts with
        // StartQueueLength BASE_CAT entries. In the other cases it is emptied.
        if (!Model.IsEditor && Model.CurrentData.GameType != "TUTORIAL" && Model.CurrentData.GameType != "SCENARIO")
        {
            for (int num = 0; num < StaticData.Settings.StartQueueLength; num++)
            {
                Model.CurrentData.OrganicQueue.Add("BASE_CAT");
            }
        }
        else
        {
            Model.CurrentData.OrganicQueue.Clear();
        }

    }

    /// <summary>
    /// Splits each depth layer into square blocks of 8, 4, 2 or 1 tiles where every tile shares one
    /// territory and one biome. Each tile stores its block as (anchorX, anchorY, size). The
    /// terraform counter and recalculation flag are reset first. -Vector3Int.one, that is
    /// (-1,-1,-1), marks a tile not yet in a block.
    /// </summary>
    public void RecalcSourcePoints()
    {
        Model.CurrentData.RecalcStartPointsAfterTerritoryChange = false;
        Model.CurrentData.TilesTerraformedForOptimization = 0;
        Model.CurrentData.SourcePoints = new List<Vector3Int[,]>();
        for (int i = 0; i < StaticData.Settings.Depth; i++)
        {
            Model.CurrentData.SourcePoints.Add(new Vector3Int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
            // Loop bounds come from the layer 0 biome array while allocation uses MapWidth and
            // MapHeight, so the two must match.
            for (int j = 0; j < Model.CurrentData.Bioms[0].GetLength(0); j++)
            {
                for (int k = 0; k < Model.CurrentData.Bioms[0].GetLength(1); k++)
                {
                    Model.CurrentData.SourcePoints[i][j, k] = -Vector3Int.one;
                }
            }
        }

        // Sizes are tried largest first, and the first one that fits claims the block. Tiles are
        // scanned x-major. In a uniform 10-by-10 area, tile (0,0) takes an 8 block. Tile (0,8)
        // fails 8 and 4 off the map edge, then takes (0,8,2).
        int[] array = new int[4] { 8, 4, 2, 1 };
        for (int l = 0; l < StaticData.Settings.Depth; l++)
        {
            for (int m = 0; m < Model.CurrentData.Bioms[0].GetLength(0); m++)
            {
                for (int n = 0; n < Model.CurrentData.Bioms[0].GetLength(1); n++)
                {
                    // Tiles already covered by an earlier block are skipped.
                    if (Model.CurrentData.SourcePoints[l][m, n] != -Vector3Int.one)
                    {
                        continue;
                    }

                    string text = Model.CurrentData.Bioms[l][m, n];
                    int num = Model.CurrentData.Territories[m, n];
                    int[] array2 = array;
                    foreach (int num2 in array2)
                    {
                        bool flag = true;
                        for (int num3 = 0; num3 < num2; num3++)
                        {
                            for (int num4 = 0; num4 < num2; num4++)
                            {
                                // A size fails if any cell is off the map, in another territory,
                                // of another biome, or already claimed. Size 1 only checks the
                                // tile itself, so every in-map tile gets a block.
                                if (!Logic.IsOnMap(m + num3, n + num4, l))
                                {
                                    flag = false;
                                    break;
                                }

                                if (Model.CurrentData.Territories[m + num3, n + num4] != num ||
                                    Model.CurrentData.Bioms[l][m + num3, n + num4] != text ||
                                    Model.CurrentData.SourcePoints[l][m + num3, n + num4] != -Vector3Int.one)
                                {
                                    flag = false;
                                    break;
                                }
                            }

                            if (!flag)
                            {
                                break;
                            }
                        }

                        if (!flag)
                        {
                            continue;
                        }

                        for (int num5 = 0; num5 < num2; num5++)
                        {
                            for (int num6 = 0; num6 < num2; num6++)
                            {
                                Model.CurrentData.SourcePoints[l][m + num5, n + num6] =
                                    new Vector3Int(m, n, num2);
                            }
                        }

                        // Stops trying smaller sizes once a block has been written.
                        break;
                    }
                }
            }
        }

        for (int num7 = 0; num7 < StaticData.Settings.Depth; num7++)
        {
            for (int num8 = 0; num8 < Model.CurrentData.Bioms[0].GetLength(0); num8++)
            {
                for (int num9 = 0; num9 < Model.CurrentData.Bioms[0].GetLength(1); num9++)
                {
                    // Any tile still unassigned is logged as "x y depth".
                    if (Model.CurrentData.SourcePoints[num7][num8, num9] == -Vector3Int.one)
                    {
                        Debug.LogError(num8 + " " + num9 + " " + num7);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds an empty list for every building, service building, zeppelin and resource source id
    /// that BuildingsDict lacks. Existing lists are kept. Other code indexes BuildingsDict[id]
    /// directly, and this prevents a missing key there.
    /// </summary>
    private void UpdateBuildinsDict()
    {
        foreach (BuildingData building in StaticData.Buildings)
        {
            if (!Model.CurrentData.BuildingsDict.ContainsKey(building.Id))
            {
                Model.CurrentData.BuildingsDict.Add(building.Id, new List<Building>());
            }
        }

        foreach (BuildingData serviceBuilding in StaticData.ServiceBuildings)
        {
            if (!Model.CurrentData.BuildingsDict.ContainsKey(serviceBuilding.Id))
            {
                Model.CurrentData.BuildingsDict.Add(serviceBuilding.Id, new List<Building>());
            }
        }

        foreach (ZeppelinData zeppelin in StaticData.Zeppelins)
        {
            if (!Model.CurrentData.BuildingsDict.ContainsKey(zeppelin.Id))
            {
                Model.CurrentData.BuildingsDict.Add(zeppelin.Id, new List<Building>());
            }
        }

        foreach (ResourceData resourcesSource in StaticData.ResourcesSources)
        {
            if (!Model.CurrentData.BuildingsDict.ContainsKey(resourcesSource.Id))
            {
                Model.CurrentData.BuildingsDict.Add(resourcesSource.Id, new List<Building>());
            }
        }
    }

    /// <summary>
    /// Clears the selected research and the zeppelin and building view collections held on Model.
    /// </summary>
    private void DropSessionData()
    {
        Model.SelectedResearch = null;
        Model.ZeppelinViews = null;
        Model.BuildingsViews = null;
    }

    /// <summary>
    /// A coroutine that creates a new game or loads a save. TUTORIAL and SCENARIO are always
    /// created fresh, and other types are created when no save file exists. x and y set the
    /// starting cell only for FREEPLAY and new EDITOR maps.
    /// </summary>
    private IEnumerator LoadOrCreateTutorial(string saveName, string mapKey, string gameType = "CAMPAIGN", int x = 0,
        int y = 0)
    {
        Model.CurrentScenarioName = saveName;
        Logic.TryRerollLoadingHint();

        // IsTutorial is set at the start, while IsEditor and IsScenario are set only at the end of
        // the coroutine.
        Model.IsTutorial = gameType == "TUTORIAL";

        if (gameType == "TUTORIAL" || gameType == "SCENARIO" || !ClientDataController.DoesSaveFileExist(saveName))
        {
            LoadingProgress.text = TextResources.GetString("CREATING_GAME");
            // Yielding to the end of the frame lets the loading text render before the blocking
            // setup work.
            yield return new WaitForEndOfFrame();

            if (gameType == "CAMPAIGN")
            {
                InitCampaign(mapKey);
            }
            else if (gameType == "FREEPLAY")
            {
                InitFreeplay(mapKey);
                Model.CurrentData.PlayerCell = new Vector3Int(x, y, 0);
                Model.CurrentData.PlayerPos = new Vector2(x, y);
            }
            else if (gameType == "EDITOR")
            {
                // An existing scenario file is loaded instead of being generated. Loaded data then
                // gets its BuildingsDict topped up.
                if (!ClientDataController.DoesScenarioFileExist(saveName))
                {
                    InitEditor(mapKey);
                    Model.CurrentData.PlayerCell = new Vector3Int(x, y, 0);
                    Model.CurrentData.PlayerPos = new Vector2(x, y);
                }
                else
                {
                    Model.CurrentData = ClientDataController.LoadScenario<Data>(saveName);
                    UpdateBuildinsDict();
                }
            }
            else if (gameType == "SCENARIO")
            {
                InitScenario(saveName);
            }
            else if (gameType == "TUTORIAL")
            {
                InitTutorial(saveName);
            }

            // Runs after every create branch, including a loaded editor scenario. The editor then
            // overwrites all ten favorite slots with terrain and resource brushes and opens the
            // FAVORITES category.
            FillExtraDataAfterInit();
            if (gameType == "EDITOR")
            {
                Model.CurrentData.FavoritesBuildings[1] = "GROUND";
                Model.CurrentData.FavoritesBuildings[2] = "RICH_GROUND";
                Model.CurrentData.FavoritesBuildings[3] = "OCEAN";
                Model.CurrentData.FavoritesBuildings[4] = "RICH_OCEAN";
                Model.CurrentData.FavoritesBuildings[5] = "COTTON_TREE";
                Model.CurrentData.FavoritesBuildings[6] = "METAL_SOURCE";
                Model.CurrentData.FavoritesBuildings[7] = "IRON_VEIN";
                Model.CurrentData.FavoritesBuildings[8] = "APPLE_TREE";
                Model.CurrentData.FavoritesBuildings[9] = "FIR_TREE";
                Model.CurrentData.FavoritesBuildings[0] = "TREE";
                Model.CurrentData.BuildingsCategory = "FAVORITES";
            }

            // The global counter is incremented and saved before being copied into the game, so
            // each created game gets the next session number.
            Model.GlobalData.SessionCounter++;
            ClientDataController.SaveGlobalData();
            Model.CurrentData.CurrentSession = Model.GlobalData.SessionCounter;
        }
        else
        {
            LoadingProgress.text = TextResources.GetString("LOADING_SAVE");
            yield return new WaitForEndOfFrame();
            // Save load time is measured with realtime seconds and written to the error log.
            float time = Time.realtimeSinceStartup;
            Model.CurrentData = ClientDataController.Load<Data>(saveName);
            Logic.InitStockIdHelper(Model.CurrentData);
            UnityEngine.Debug.LogError($"Serrialization " + (Time.realtimeSinceStartup - time).ToString());
            UpdateBuildinsDict();
            // A loaded save replaces the scenario name set at the start with the one it stored.
            Model.CurrentScenarioName = Model.CurrentData.ScenarioSaveName;
        }

        Logic.TryRerollLoadingHint();
        ClientDataController.CheckTempData(saveName);
        Model.IsEditor = gameType == "EDITOR";
        Model.IsScenario = gameType == "SCENARIO";
        yield return null;
    }

    /// <summary>
    /// Brings saved researches and global progression in line with the static definitions after a
    /// save load. Saved progress is kept while every other listed field comes from the current
    /// static data.
    /// </summary>
    private void UpdateResearchesOntreeAfterSaveLoad()
    {
        foreach (BuildingData researche in Logic.GetAllResearches())
        {
            bool flag = false;
            // The index is taken before any add. A newly added research therefore has num below 0
            // and skips the refresh block.
            int num = Model.CurrentData.Researches.FindIndex((BuildingData it) => { return it.Id == researche.Id; });
            // A static research whose Type contains "!" is not added when missing.
            if (!researche.Type.Contains("!") && num < 0)
            {
                BuildingData item = Logic.Clone<BuildingData>(researche);
                item.ResearchCost = researche.ResearchCost;
                item.Requirements = researche.Requirements;
                item.ResourcesCost = researche.ResourcesCost;
                item.UnlockObjective = researche.UnlockObjective;
                item.Receipt = researche.Receipt;
                item.Hidden = researche.Hidden;
                item.ResearchX = researche.ResearchX;
                item.ResearchY = researche.ResearchY;
                item.Categories = researche.Categories;
                item.UnlockObjective = researche.UnlockObjective;
                item.ResearchComplexity = researche.ResearchComplexity;
                item.ItemCategories = researche.ItemCategories;
                item.CurResearchProgress = 0f;
                Model.CurrentData.Researches.Add(item);
            }

            if (num >= 0)
            {
                float curResearchProgress = Model.CurrentData.Researches[num].CurResearchProgress;
                float curCatKnowlegeProgress = Model.CurrentData.Researches[num].CurCatKnowlegeProgress;
                BuildingData buildingData = Logic.Clone(researche);
                buildingData.ResearchCost = researche.ResearchCost;
                // A research whose saved progress is strictly above the current cost makes its
                // start comic available, unless that comic was already watched or queued.
                if (!string.IsNullOrEmpty(buildingData.StartResearchComics) && curResearchProgress > buildingData.ResearchCost && !Model.CurrentData.WatchedComicses.Contains(buildingData.StartResearchComics) && !Model.CurrentData.ComicsesAvialable.Contains(buildingData.StartResearchComics))
                {
                    Model.CurrentData.ComicsesAvialable.Add(buildingData.StartResearchComics);
                }

                // Completion is judged against the saved entry's old cost. A saved cost of 0
                // counts as not complete.
                if (Model.CurrentData.Researches[num].ResearchCost > 0)
                {
                    flag = curResearchProgress >= Model.CurrentData.Researches[num].ResearchCost;
                }

                buildingData.Requirements = researche.Requirements;
                buildingData.ResourcesCost = researche.ResourcesCost;
                buildingData.UnlockObjective = researche.UnlockObjective;
                buildingData.Receipt = researche.Receipt;
                buildingData.Hidden = researche.Hidden;
                buildingData.ResearchX = researche.ResearchX;
                buildingData.ResearchY = researche.ResearchY;
                buildingData.ItemCategories = researche.ItemCategories;
                buildingData.ResearchComplexity = researche.ResearchComplexity;
                buildingData.Categories = researche.Categories;
                buildingData.CurCatKnowlegeProgress = curCatKnowlegeProgress;
                Model.CurrentData.Researches[num] = buildingData;
                Model.CurrentData.Researches[num].CurResearchProgress = curResearchProgress;
                if (flag)
                {
                    buildingData.CurResearchProgress =
                        Mathf.Max(buildingData.CurResearchProgress, buildingData.ResearchCost);
                }
            }
        }

        foreach (GlobalProgressionPoint globalProgressionPoint in StaticData.GlobalProgression)
        {
            // Missing progression points are cloned in. Existing ones are replaced by a fresh
            // clone that keeps only the saved CurValue.
            int num2 = Model.CurrentData.GlobalProgress.FindIndex((GlobalProgressionPoint p) =>
            {
                return p.Id == globalProgressionPoint.Id;
            });
            if (num2 < 0)
            {
                Model.CurrentData.GlobalProgress.Add(Logic.Clone<GlobalProgressionPoint>(globalProgressionPoint));
                continue;
            }

            GlobalProgressionPoint globalProgressionPoint2 = Model.CurrentData.GlobalProgress[num2];
            Model.CurrentData.GlobalProgress[num2] = Logic.Clone<GlobalProgressionPoint>(globalProgressionPoint);
            Model.CurrentData.GlobalProgress[num2].CurValue = globalProgressionPoint2.CurValue;
        }

        // Removes saved progression points whose id no longer exists statically. After RemoveAt
        // the index is stepped back, so the element that moved into that slot is checked next.
        int num3 = 0;
        while (num3 < Model.CurrentData.GlobalProgress.Count)
        {
            if (StaticData.GlobalProgression.FindIndex((GlobalProgressionPoint p) =>
                {
                    return p.Id == Model.CurrentData.GlobalProgress[num3].Id;
                }) < 0)
            {
                Model.CurrentData.GlobalProgress.RemoveAt(num3);
                num3--;
            }

            num3++;
        }
    }

    /// <summary>
    /// Places cou buildings of type id when none exist yet, or always when force is set. An
    /// occupancy grid for two depth layers is built from every existing building and passed on.
    /// Forced calls pass 10000 instead of 5 to PlaceRandomBuildingsOnMap.
    /// </summary>
    private void CheckSpawnBuilding(string id, int cou, bool force = false, bool startingTerritoryAllowed = true)
    {
        if (!Model.CurrentData.BuildingsDict.ContainsKey(id) || Model.CurrentData.BuildingsDict[id].Count == 0 || force)
        {
            List<string[,]> resources = new List<string[,]>
            {
                new string[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight],
                new string[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]
            };
            for (int i = 0; i < Model.CurrentData.MapWidth; i++)
            {
                for (int j = 0; j < Model.CurrentData.MapHeight; j++)
                {
                    resources[0][i, j] = string.Empty;
                    resources[1][i, j] = string.Empty;
                }
            }

            foreach (KeyValuePair<string, List<Building>> item in Model.CurrentData.BuildingsDict)
            {
                foreach (Building item2 in item.Value)
                {
                    Vector3Int[] tiles = item2.tiles;
                    foreach (Vector3Int vector3Int in tiles)
                    {
                        // Tiles are marked on the layer of the building's Coordinate.z, not the
                        // tile's own z.
                        resources[item2.Coordinate.z][vector3Int.x, vector3Int.y] = item.Key;
                        if (item2.Data.Depth > 1)
                        {
                            // A building with Depth above 1 also occupies the other layer, since 1
                            // - z maps 0 to 1 and 1 to 0.
                            resources[1 - item2.Coordinate.z][vector3Int.x, vector3Int.y] = item.Key;
                        }
                    }
                }
            }

            PlaceRandomBuildingsOnMap(Logic.GetCraftableObject(id), cou, Model.CurrentData.MapKey, ref resources,
                startingTerritoryAllowed, null, force ? 10000 : 5, false);
        }
    }
}
