/*
 * Repairs and migrates a loaded save held in Model.CurrentData so that it matches the current
 * static game data. Some fixes run on every load: filling in missing lists, refreshing blueprint
 * text and the research display value, pruning crafted-building counts and save events, and
 * re-syncing upgrades, researches, cat statistics, building Init calls and zeppelin paths. A much
 * larger block runs only when forced, or when the save's stored version string differs from
 * Program.GetVersionString(). That block rebuilds derived totals, pads per-item tables, normalizes
 * pockets and slots, regenerates missing cube archives and patches map layers. The method is an
 * iterator, so none of it runs until the caller drives it, typically with StartCoroutine; it
 * yields once after the version block and once at the very end.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.IO;

public partial class Controller : ActiveComponent
{
    /// <summary>
    /// forced makes the version-migration block run even when the save's version matches the
    /// program. It is also switched on further down whenever the save has no Territories array, so
    /// such saves always get the full migration, which is where Territories is created.
    /// </summary>
    IEnumerator PossibleDataUpdate(bool forced = false)
    {
        // Both lists may be absent in a save. They are created empty here so that the later
        // Contains and Add calls on them never run against null.
        if (Model.CurrentData.DoneObjectives == null)
        {
            Model.CurrentData.DoneObjectives = new List<string>();
        }

        if (Model.CurrentData.ResearchQueue == null)
        {
            Model.CurrentData.ResearchQueue = new List<string>();
        }

        // Blueprints carrying a PreMadeId take their name and description from localization keys
        // built from that id plus _NAME and _DESCR, so they follow the active language.
        // PrevSaveValid is cleared on each of them; blueprints without a PreMadeId are not
        // touched.
        foreach (BlueprintScheme save in Model.CurrentData.BlueprintLibrary)
        {
            if (!String.IsNullOrEmpty(save.PreMadeId))
            {
                save.PrevSaveValid = false;

                save.Name = Localization.TextResources.GetString($"{save.PreMadeId}_NAME");
                save.Description = Localization.TextResources.GetString($"{save.PreMadeId}_DESCR");
            }
        }

        // The previous version is captured before it is overwritten, because the migration check
        // further down compares against it. Reading Version after this assignment would always
        // match the current version and the migration block would only run when forced.
        string old_version = Model.CurrentData.Version;
        Model.CurrentData.Version = Program.GetVersionString();

        // These two steps run before anything else that depends on them. The STOCK pass inside the
        // migration block indexes Logic.StockIdHelper by tile coordinate, so the helper must be
        // initialized from the current data first.
        UpdateResearchesOntreeAfterSaveLoad();
        Logic.InitStockIdHelper(Model.CurrentData);

        // The research display value starts at 0 and is taken from the entry whose Id equals
        // CurrentResearchId, searching Researches first and Upgrades second. If the id matches
        // neither list, or no research is active, it stays 0.
        Model.CurrentResearchVisualValue = 0;
        if (!String.IsNullOrEmpty(Model.CurrentData.CurrentResearchId))
        {
            var form = Model.CurrentData.Researches.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
            if (form != null)
            {
                Model.CurrentResearchVisualValue = form.CurResearchProgress;
            }
            else
            {
                var upg = Model.CurrentData.Upgrades.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
                if (upg != null)
                {
                    Model.CurrentResearchVisualValue = upg.CurResearchProgress;
                }
            }
        }

        // Entries whose crafted count is zero or negative are gathered into a separate list and
        // removed only afterwards, because removing keys from a Dictionary while it is being
        // enumerated throws InvalidOperationException.
        var to_remove = new List<string>();
        foreach (var item in Model.CurrentData.CraftedBuildings)
        {
            if (item.Value <= 0) to_remove.TryAdd(item.Key);
        }
        foreach (var item in to_remove)
        {
            Model.CurrentData.CraftedBuildings.Remove(item);
        }


        // Both completed-save event types are stripped from the event list. The i-- after RemoveAt
        // keeps the index on the element that shifted into the freed slot, so adjacent matches are
        // not skipped: for events [A, S, S, B], removing at i=1 steps back to 0, the loop moves to
        // 1 again and finds the second S.
        for (int i = 0; i < Model.CurrentData.Events.Count; i++)
        {
            if (Model.CurrentData.Events[i] is AutoSaveCompletedEvent)
            {
                Model.CurrentData.Events.RemoveAt(i);
                i--;
            }
            else if (Model.CurrentData.Events[i] is SaveCompletedEvent)
            {
                Model.CurrentData.Events.RemoveAt(i);
                i--;
            }
        }

        // A player cell that is off the map is moved to the map centre. Integer division is used
        // for both the cell and the position, so a 101 by 80 map puts the player at cell (50, 40)
        // and at position (50, 40).
        if (!Logic.IsOnMap(Model.CurrentData.PlayerCell))
        {
            Model.CurrentData.PlayerCell = new Vector3Int(Model.CurrentData.MapWidth / 2, Model.CurrentData.MapHeight / 2);
            Model.CurrentData.PlayerPos = new Vector2(Model.CurrentData.MapWidth / 2, Model.CurrentData.MapHeight / 2);
        }

        // Source points are rebuilt here only when more than 100 tiles were terraformed or the
        // recalculation flag is set. A save without Territories skips this and instead forces the
        // migration block, which creates the array and then calls RecalcSourcePoints
        // unconditionally.
        if (Model.CurrentData.Territories != null)
        {
            if (Model.CurrentData.TilesTerraformedForOptimization > 100 || Model.CurrentData.RecalcStartPointsAfterTerritoryChange)
                RecalcSourcePoints();
        }
        else
        {
            forced = true;
        }

        // Promo character visuals unlocked in the global data, outside this save, are copied into
        // the save's obtained list. An id counts only if it exists in
        // StaticData.CharacterVisualOptions and that option has Promo set.
        foreach (string pc in Model.GlobalData.UnlockedPromoCodes)
        {
            var visual = StaticData.CharacterVisualOptions.Find(i => i.Id == pc);
            if (visual != null && visual.Promo)
            {
                Model.CurrentData.ObtainedCharacterVisual.Add(pc);
            }
        }



        // Migration block. It runs when forced, or when the version string differs in any way from
        // the current one; the comparison is plain string inequality, not an ordering.
        if (forced || old_version != Program.GetVersionString())
        {
            UpdateResearchesOntreeAfterSaveLoad();

            // Pads ReservedForPlacing until it has at least one entry per CraftQueue item, using
            // Vector3Int.left, which is (-1, 0, 0), as the filler. The list is only grown here and
            // never shortened.
            while (Model.CurrentData.ReservedForPlacing.Count < Model.CurrentData.CraftQueue.Count)
            {
                Model.CurrentData.ReservedForPlacing.Add(Vector3Int.left);
            }

            // Every cell of fertility layer 1 is reset to 1.0. Layer 0 keeps its saved values and
            // is patched further down, where zero cells are filled from their neighbours.
            for (int i = 0; i < Model.CurrentData.MapWidth; i++)
            {
                for (int j = 0; j < Model.CurrentData.MapHeight; j++)
                {
                    Model.CurrentData.Fertility[1][i, j] = 1.0f;
                }
            }

            // Builds the set of buildings usable on both depths. Static entries qualify when
            // AllowedDepth is exactly "0,1" and the building is a transporter, manipulator, optic
            // cable or tunnel, or has one of two named ids. A temporary Building is made from each
            // entry only to ask those type questions, and a fixed list of extra ids is added after
            // the loop.
            foreach (BuildingData sp in StaticData.Buildings)
            {
                if (sp.AllowedDepth == "0,1")
                {
                    Building value = Logic.GetBuildingFromBuildingData(sp, 0, true, false);

                    if (value.IsTransporter || value.IsManipulator || value.IsOpticCable() || value.IsTunnel() || sp.Id == "TUNNEL_CABLE" || sp.Id == "OPTIC_CABLE")
                    {
                        Model.CurrentData.BothDepthAvialable.TryAdd(sp.Id);
                    }
                }
            }
            Model.CurrentData.BothDepthAvialable.TryAdd("WOOD_OCEAN");
            Model.CurrentData.BothDepthAvialable.TryAdd("INV_TELEPORT");
            Model.CurrentData.BothDepthAvialable.TryAdd("METAL_MAKER");
            Model.CurrentData.BothDepthAvialable.TryAdd("GOLD_GROUND_MAKER");
            Model.CurrentData.BothDepthAvialable.TryAdd("GOLD_WATER_MAKER");
            Model.CurrentData.BothDepthAvialable.TryAdd("DYNAMITE");
            Model.CurrentData.BothDepthAvialable.TryAdd("SMALL_DYNAMITE");
            Model.CurrentData.BothDepthAvialable.TryAdd("BIO_DYNAMITE");

            // Docks join the both-depths set only when UNDERGROUND_AIRSHIP research progress has
            // reached its cost.
            var il_fleet = Model.CurrentData.Researches.Find(j => j.Id == "UNDERGROUND_AIRSHIP");
            if (il_fleet.CurResearchProgress >= il_fleet.ResearchCost)
            {
                Model.CurrentData.BothDepthAvialable.TryAdd("DOCK");
                Model.CurrentData.BothDepthAvialable.TryAdd("TWO_ITEM_DOCK");
            }

            // Records researches that consumed a cube. A research qualifies when CubeRequired is
            // set, it is not hidden, its UnlockObjective is not ML, and its progress is strictly
            // greater than its cost.
            foreach (BuildingData cat_d in Model.CurrentData.Researches)
            {
                if (!String.IsNullOrEmpty(cat_d.CubeRequired))
                {
                    if (!cat_d.Hidden && cat_d.UnlockObjective != "ML" && cat_d.CurResearchProgress > cat_d.ResearchCost)
                    {
                        Model.CurrentData.CubesUsedInResearches.Add(cat_d.Id);
                    }
                }
            }

            // Maximum ML capacity is rebuilt from scratch rather than adjusted. It is the sum of
            // AddMaxMLCapacity over researched entries plus MaxMLCapacity over finished global
            // progress points; for example, two researched entries giving 2 and 3 and one finished
            // point giving 5 yield 10.
            int label2_text = 0;
            foreach (BuildingData datum in Model.CurrentData.Researches)
            {
                if (datum.IsResearched())
                {
                    label2_text += datum.AddMaxMLCapacity;
                }
            }

            foreach (GlobalProgressionPoint globalProgress in Model.CurrentData.GlobalProgress)
            {
                if (globalProgress.IsFinished())
                {
                    label2_text += globalProgress.MaxMLCapacity;
                }
            }

            Model.CurrentData.MaxMLCapacity = label2_text;

            // Current ML capacity is recomputed from placed buildings whose type has a nonzero
            // MLCapacity. Only buildings on territory value 0 count, or all of them when
            // Territories is null; each counted building gets its Data.MLCapacity set and its
            // coordinate recorded in MLCapacityCoordinates.
            int cur_capa = 0;
            foreach (string st in Model.MLIds)
            {
                var ml = Logic.GetCraftableObject(st);

                if (ml.MLCapacity != 0)
                {
                    foreach (Building wd in Model.CurrentData.BuildingsDict[st])
                    {
                        if (Model.CurrentData.Territories == null || Model.CurrentData.Territories[wd.Coordinate.x, wd.Coordinate.y] == 0)
                        {
                            Model.CurrentData.MLCapacityCoordinates.TryAdd(wd.Coordinate);
                            wd.Data.MLCapacity = ml.MLCapacity;
                            cur_capa += ml.MLCapacity;
                        }
                    }
                }
            }

            Model.CurrentData.CurMLCapacity = cur_capa;

            // The minimap chunk cache is cleared and ForceUpdateDataInBuildings is raised, both
            // before the remaining migration steps below run.
            ClientDataController.ClearMinimapChunks();

            if (!Model.CurrentData.DoneObjectives.Contains("")) Model.CurrentData.DoneObjectives.Add("");
            ForceUpdateDataInBuildings = true;
            

            // Ensures an item-list entry exists for every static item id, every static cat id and
            // the two generic cat keys, CAT and LEGENDARY_CAT. Existing lists are left untouched,
            // so items already held in the save are kept.
            foreach (ItemData item in StaticData.Items)
            {
                if (!Model.CurrentData.Items.ContainsKey(item.Id))
                {
                    Model.CurrentData.Items.Add(item.Id, new List<ItemData>());
                }
            }

            foreach (CatData cat in StaticData.Cats)
            {
                if (!Model.CurrentData.Items.ContainsKey(cat.Id))
                {
                    Model.CurrentData.Items.Add(cat.Id, new List<ItemData>());
                }
            }

            if (!Model.CurrentData.Items.ContainsKey("CAT"))
            {
                Model.CurrentData.Items.Add("CAT", new List<ItemData>());
            }

            if (!Model.CurrentData.Items.ContainsKey("LEGENDARY_CAT"))
            {
                Model.CurrentData.Items.Add("LEGENDARY_CAT", new List<ItemData>());
            }

            // CatArchiveTypes is a semicolon-separated settings string, and each type in it gets a
            // collected-cube counter starting at 0 when the counter is missing. For example, "A;B"
            // produces keys A and B.
            foreach (string type in StaticData.Settings.CatArchiveTypes.Split(';'))
            {
                if (!Model.CurrentData.CubesCollected.ContainsKey(type))
                {
                    Model.CurrentData.CubesCollected.Add(type, 0);
                }
            }

            // BiomConvertPrefix needs two map-sized layers. Layer 0 is created filled with empty
            // strings when the list is empty, layer 1 is added when only one layer exists, and
            // then layer 1 is overwritten cell by cell with layer 0's values.
            if (Model.CurrentData.BiomConvertPrefix.Count == 0)
            {
                Model.CurrentData.BiomConvertPrefix.Add(new string[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
                for (int i = 0; i < Model.CurrentData.MapWidth; i++)
                {
                    for (int j = 0; j < Model.CurrentData.MapHeight; j++)
                    {
                        Model.CurrentData.BiomConvertPrefix[0][i, j] = string.Empty;
                    }
                }
            }

            if (Model.CurrentData.BiomConvertPrefix.Count == 1)
            {
                Model.CurrentData.BiomConvertPrefix.Add(new string[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
            }

            for (int i = 0; i < Model.CurrentData.MapWidth; i++)
            {
                for (int j = 0; j < Model.CurrentData.MapHeight; j++)
                {
                    Model.CurrentData.BiomConvertPrefix[1][i, j] = Model.CurrentData.BiomConvertPrefix[0][i, j];
                }
            }

            // Cube archive regeneration runs only in a normal game. It is skipped in the editor,
            // in scenarios and in the tutorial.
            if (!Model.IsEditor && !Model.IsScenario && !Model.IsTutorial)
            {
                foreach (string type in StaticData.Settings.CatArchiveTypes.Split(';'))
                {
                    if (!Model.CurrentData.GeneratedCubes.ContainsKey(type))
                    {
                        Model.CurrentData.GeneratedCubes.Add(type, 0);
                    }
                }

                // For each archive type, counts how many cubes the player already accounts for.
                // The count is the collected number, plus every CAT_ARCHIVE building of that
                // category whose cube was not removed, plus every qualifying research that
                // required that type. These counts are then compared with the required number per
                // type from GetRequiredArchivesDict.
                var req_arcs = Logic.GetRequiredArchivesDict();

                var neededD = new Dictionary<string, int>();
                var curD = new Dictionary<string, int>();
                foreach (var item2 in Model.CurrentData.CubesCollected)
                {
                    curD.Add(item2.Key, item2.Value);

                    foreach (Building cat_archive in Model.CurrentData.BuildingsDict["CAT_ARCHIVE"])
                    {
                        var ar = cat_archive as CatArchive;

                        if (!ar.CubeRemoved && ar.CubeCategory == item2.Key)
                        {
                            curD[item2.Key]++;
                        }
                    }
                }

                // A research counts here when it is visible, not unlocked by the ML objective,
                // requires a cube, and its progress has reached its cost. curD is indexed directly
                // by CubeRequired, so that type must already be a key copied from CubesCollected,
                // or the indexer throws KeyNotFoundException.
                foreach (var item3 in Model.CurrentData.Researches)
                {
                    if (!item3.Hidden && !(item3.UnlockObjective == "ML") && !String.IsNullOrEmpty(item3.CubeRequired) && item3.CurResearchProgress >= item3.ResearchCost)
                    {
                        curD[item3.CubeRequired]++;
                    }
                }

                // Where fewer cubes are accounted for than required, the generated counter is
                // lowered to that count. For example, with 3 required, 1 present and 3 recorded as
                // generated, the generated counter drops to 1, so the loop below tries to spawn
                // the 2 missing archives.
                foreach (var item4 in curD)
                {
                    if (item4.Value < req_arcs[item4.Key])
                    {
                        Model.CurrentData.GeneratedCubes[item4.Key] = Mathf.Min(Model.CurrentData.GeneratedCubes[item4.Key], item4.Value); 
                    }
                }

                // Tries to spawn one CAT_ARCHIVE for each missing cube. A spawn is detected by the
                // archive list growing; only then is the newest archive, the last one in the list,
                // given this category and the counter incremented. A failed spawn leaves the
                // counter unchanged.
                foreach (string str in new List<string>(Model.CurrentData.GeneratedCubes.Keys))
                {
                    int cur = Model.CurrentData.GeneratedCubes[str];

                    if (cur < req_arcs[str])
                    {
                        for (int i = cur; i < req_arcs[str]; i++)
                        {
                            int prev = Model.CurrentData.BuildingsDict["CAT_ARCHIVE"].Count;
                            CheckSpawnBuilding("CAT_ARCHIVE", 1, true);
                            if (Model.CurrentData.BuildingsDict["CAT_ARCHIVE"].Count > prev)
                            {
                                (Model.CurrentData.BuildingsDict["CAT_ARCHIVE"].LastItem() as CatArchive).CubeCategory = str;
                                Model.CurrentData.GeneratedCubes[str]++;

                                Debug.LogError($"Cube generated: {str}");
                            }
                        }
                    }
                }

                // A second pass re-reads the counters and repeats the same attempt. Any archive
                // that could not be spawned in the first pass gets another try, while types
                // already at their required count do nothing.
                foreach (string str in new List<string>(Model.CurrentData.GeneratedCubes.Keys))
                {
                    int cur = Model.CurrentData.GeneratedCubes[str];

                    if (cur < req_arcs[str])
                    {
                        for (int i = cur; i < req_arcs[str]; i++)
                        {
                            int prev = Model.CurrentData.BuildingsDict["CAT_ARCHIVE"].Count;
                            CheckSpawnBuilding("CAT_ARCHIVE", 1, true);
                            if (Model.CurrentData.BuildingsDict["CAT_ARCHIVE"].Count > prev)
                            {
                                (Model.CurrentData.BuildingsDict["CAT_ARCHIVE"].LastItem() as CatArchive).CubeCategory = str;
                                Model.CurrentData.GeneratedCubes[str]++;

                                Debug.LogError($"Cube generated: {str}");
                            }
                        }
                    }
                }
            }

            // Each trading place is replaced with a fresh clone of the static organization that
            // has the same Id. Places whose Id no longer exists in StaticData keep their saved
            // object.
            foreach (string trade_key in new List<string>(Model.CurrentData.TradingPlaces.Keys))
            {
                var new_place = StaticData.TradingOrganizations.Find(j => j.Id == Model.CurrentData.TradingPlaces[trade_key].Id);
                if (new_place != null)
                {
                    Model.CurrentData.TradingPlaces[trade_key] = Logic.Clone(new_place);
                }
            }

            // Per-item quality counters are created as three zeros for any static item that lacks
            // them. After that, each TotalItemsCrafted count is added into slot 0; every key of
            // TotalItemsCrafted must exist in this table, or the indexer throws.
            foreach (ItemData item in StaticData.Items)
            {
                if (!Model.CurrentData.TotalItemsCraftedWithQuality.ContainsKey(item.Id))
                {
                    Model.CurrentData.TotalItemsCraftedWithQuality.Add(item.Id, new List<int>() { 0, 0, 0 });
                }
            }

            if (Model.CurrentData.TotalItemsCrafted.Count > 0)
            {
                foreach (var total_item in Model.CurrentData.TotalItemsCrafted)
                {
                    Model.CurrentData.TotalItemsCraftedWithQuality[total_item.Key][0] += total_item.Value;
                }
            }

            // Each base cat type gets an extra-loyalty entry starting at 0 when it is missing.
            foreach (BaseCatData cat in StaticData.BaseCatTypes)
            {
                if (!Model.CurrentData.AddingExtraLoyalty.ContainsKey(cat.Id))
                {
                    Model.CurrentData.AddingExtraLoyalty.Add(cat.Id, 0);
                }
            }

            // Normalizes items held in transporter pockets. A non-empty pocket whose Item is null
            // is cleared, an item with Id CAT that is not cat data is cleared, and real cat data
            // has its Id rewritten to CAT.
            foreach (string tr_bl in Model.TransportersBaseClassesIds)
            {
                foreach (Building tr in Model.CurrentData.BuildingsDict[tr_bl])
                {
                    if (tr != null)
                    {
                        var trans = tr as Transporter;
                        if (trans != null && trans.TPocket != null && !trans.TPocket.Empty)
                        {
                            var item = trans.TPocket.Item;
                            if (item != null)
                            {
                                if (!item.IsCatData() && item.Id == "CAT")
                                {
                                    trans.TPocket.Clear();
                                }

                                if (item.IsCatData()) item.Id = "CAT";
                            }
                            else
                            {
                                trans.TPocket.Clear();
                            }
                        }
                    }
                }
            }

            // Dock slots are reset. Every input and output item slot is set to empty, and each
            // quality list is padded with 0 until it is as long as the matching item-slot list;
            // longer quality lists are left as they are.
            foreach (string dock_id in Model.DockIds)
            {
                foreach (Building dock in Model.CurrentData.BuildingsDict[dock_id])
                {
                    if (dock !=null)
                    {
                        var dock_b = dock as Dock;

                        for (int i = 0; i < dock_b.ItemSlotsOutput.Count; i++)
                        {
                            dock_b.ItemSlotsOutput[i] = string.Empty;
                        }

                        for (int i = dock_b.QualitySlotsInput.Count; i < dock_b.ItemSlotsInput.Count; i++)
                        {
                            dock_b.QualitySlotsInput.Add(0);
                        }

                        for (int i = dock_b.QualitySlotsOutput.Count; i < dock_b.ItemSlotsOutput.Count; i++)
                        {
                            dock_b.QualitySlotsOutput.Add(0);
                        }

                        for (int i = 0; i < dock_b.ItemSlotsInput.Count; i++)
                        {
                            dock_b.ItemSlotsInput[i] = string.Empty;
                        }
                    }
                }
            }

            // Zeppelin pockets typed CAT are emptied, and their pocket type is cleared to an empty
            // string.
            foreach (Zeppelin zepp in Model.CurrentData.Zeppelins)
            {
                if (zepp != null)
                {
                    Zeppelin current = zepp;

                    for (int i = 0; i < current.PocketsType.Count; i++)
                    {
                        if (current.PocketsType[i] == "CAT")
                        {
                            current.PocketsType[i] = string.Empty;
                            current.ZPockets[i].Clear();
                        }
                    }
                }
            }

            // Territory templates whose TerritoryNameId is -1 are re-initialized through
            // InitAsRandom, with all seven flags false.
            foreach (TerritoryBuyTemplate ter in Model.CurrentData.TerriotoryTemplates)
            {
                if (ter != null && ter.TerritoryNameId == -1)
                {
                    ter.InitAsRandom(false, false, false, false, false, false, false);
                }
            }

            // The player pocket gets a three-zero quantity list for each static item id it lacks.
            // This is the same three-entry shape used by TotalItemsCraftedWithQuality.
            foreach (ItemData item in StaticData.Items)
            {
                if (!Model.CurrentData.PlayerPocket.ItemsDict.ContainsKey(item.Id))
                {
                    List<int> list = new List<int>();
                    list.Add(0);
                    list.Add(0);
                    list.Add(0);
                    Model.CurrentData.PlayerPocket.ItemsDict.Add(item.Id, list);
                }
            }

            // Shops drop their current customer. Each non-empty shop item then gets a pocket limit
            // equal to the base pocket size plus the building's extra pocket size, for example 20
            // + 5 gives 25.
            foreach (string shop_id in Model.ShopsIds)
            {
                foreach (Building _s in Model.CurrentData.BuildingsDict[shop_id])
                {
                    (_s as Shop).Customer = null;

                    foreach (string item in (_s as Shop).ShopItems)
                    {
                        if (!String.IsNullOrEmpty(item))
                        {
                            (_s.PocketRef as ShopPocket).SetSpecifiedLimit(item, _s.Data.PocketSize + _s.ExtraPocketSize);
                        }
                    }
                }
            }

            // Every crafting building is re-initialized from its own Data object.
            foreach (string factories in Model.CraftingBuildingIds)
            {
                foreach (Building b in Model.CurrentData.BuildingsDict[factories])
                {
                    var fact = b as CraftBuilding;
                    fact.Init(fact.Data);
                }
            }

            // Stock buildings are rebuilt here. Legacy Resources pairs become ResourcesList
            // triples with a third value of 0, and null entries stay null so positions line up.
            // Points then becomes every tile in each start point's Width by Height footprint, x
            // outer and y inner; a 2 by 2 stock starting at (4,7) gives (4,7), (4,8), (5,7),
            // (5,8).
            foreach (Building _stock in Model.CurrentData.BuildingsDict["STOCK"])
            {
                if (_stock != null)
                {
                    Stock stock = _stock as Stock;

                    if (stock.Resources != null)
                    {
                        stock.ResourcesList.Clear();

                        foreach (Pair<string, int> item in stock.Resources)
                        {
                            if (item == null) stock.ResourcesList.Add(null);
                            else
                            {
                                stock.ResourcesList.Add(new Triple<string, int, int>(item.First, item.Second, 0));
                            }
                        }
                    }

                    List<Vector3Int> points = new List<Vector3Int>();
                    foreach (Vector3Int coor in stock.StartPoints)
                    {
                        for (int i = coor.x; i < coor.x + stock.Data.Width; i++)
                        {
                            for (int j = coor.y; j < coor.y + stock.Data.Height; j++)
                            {
                                points.Add(new Vector3Int(i, j));
                            }
                        }
                    }

                    stock.Points = points;

                    // Surplus resource entries are trimmed from the front until there are no more
                    // entries than tiles. For example, 6 entries over 4 points drops the first 2.
                    while (stock.ResourcesList.Count > stock.Points.Count)
                    {
                        stock.ResourcesList.RemoveAt(0);
                    }

                    // PointToId maps each tile's stock id, looked up in Logic.StockIdHelper, to
                    // that tile's index in Points. Dictionary.Add throws if two tiles share the
                    // same id.
                    stock.PointToId = new Dictionary<string, int>();
                    int h = 0;
                    foreach (Vector3Int t in stock.Points)
                    {
                        stock.PointToId.Add(Logic.StockIdHelper[t.x, t.y], h);
                        h++;
                    }

                    stock.UpdateTiles();
                }
            }

            // Zeppelins are re-initialized from the static entry with the same Id. A zeppelin with
            // a flat Path but an empty Route gets a Route built from that path; UnloadUntilEmpty
            // and LoadUntilFull are read at the same index, so both must be at least as long as
            // Path.
            foreach (Zeppelin s in Model.CurrentData.Zeppelins)
            {
                var static_zepp = StaticData.Zeppelins.Find(j => j.Id == s.Data.Id);
                s.Init(static_zepp);

                if (s.Route.Path.Count == 0 && s.Path.Count != 0)
                {
                    for (int i = 0; i < s.Path.Count; i++)
                    {
                        s.Route.Path.Add(new ZeppelinDockPoint(s.Path[i]));
                        s.Route.Path[i].UnloadUntilEmpty = s.UnloadUntilEmpty[i];
                        s.Route.Path[i].LoadUntilFull = s.LoadUntilFull[i];
                    }
                }
            }

            // Every static trading organization gets a saved value entry starting at 0 when it is
            // missing.
            foreach (TransactionsInPort trade in StaticData.TradingOrganizations)
            {
                if (!Model.CurrentData.TradingOrganizationsValue.ContainsKey(trade.Id))
                {
                    Model.CurrentData.TradingOrganizationsValue.Add(trade.Id, 0);
                }
            }

            // Trading places are refreshed from StaticData once more, in the same way as above,
            // this time guarded by a null check on the dictionary.
            if (Model.CurrentData.TradingPlaces != null)
            {
                List<string> keys = new List<string>(Model.CurrentData.TradingPlaces.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    var place = StaticData.TradingOrganizations.Find(tr => tr.Id == Model.CurrentData.TradingPlaces[keys[i]].Id);
                    if (place != null) Model.CurrentData.TradingPlaces[keys[i]] = Logic.Clone(place);
                }
            }

            // Every visual option whose Id contains DEFAULT is added to the obtained list if it is
            // not already there.
            foreach (CharacterVisualOption cat in StaticData.CharacterVisualOptions)
            {
                if (cat.Id.Contains("DEFAULT") && !Model.CurrentData.ObtainedCharacterVisual.Contains(cat.Id))
                {
                    Model.CurrentData.ObtainedCharacterVisual.Add(cat.Id);
                }
            }

            // Each base cat type gets a satisfied total starting at 0, and empty mass-request and
            // upsale-request observation lists, wherever these are missing.
            foreach (BaseCatData cat in StaticData.BaseCatTypes)
            {
                if (!Model.CurrentData.TotalBaseCatSatisfied.ContainsKey(cat.Id))
                {
                    Model.CurrentData.TotalBaseCatSatisfied.Add(cat.Id, 0);
                }

                if (!Model.CurrentData.ObservedCatsMassRequests.ContainsKey(cat.Id))
                {
                    Model.CurrentData.ObservedCatsMassRequests.Add(cat.Id, new List<string>());
                }

                if (!Model.CurrentData.ObservedCatsUpsaleRequests.ContainsKey(cat.Id))
                {
                    Model.CurrentData.ObservedCatsUpsaleRequests.Add(cat.Id, new List<string>());
                }
            }

            // Each character layer missing from the save gets that layer's first option, so
            // Options must hold at least one entry. After this, a CAT_SKIN value with no matching
            // visual option falls back to DEFAULT_CAT_SKIN.
            foreach (CharacterLayer cat in StaticData.CharacterLayers)
            {
                if(!Model.CurrentData.CurrentCharacter.ContainsKey(cat.Id))
                {
                    Model.CurrentData.CurrentCharacter.Add(cat.Id, cat.Options[0]);
                }
            }

            if (StaticData.CharacterVisualOptions.Find(i => i.Id == Model.CurrentData.CurrentCharacter["CAT_SKIN"]) == null)
            {
                Model.CurrentData.CurrentCharacter["CAT_SKIN"] = "DEFAULT_CAT_SKIN";
            }

            // Counts researched entries that are visible, have a nonzero cost, and either need no
            // objective or need one that still exists in StaticData. If MONUMENT_AWAKENED is not
            // finished, its value is raised to at least ValuePerResearchCompleted times that
            // count; with 12 researches at 2 each, a value of 20 becomes 24 while a value of 30
            // stays.
            int researched_count = 0;
            foreach (BuildingData a in Model.CurrentData.Researches)
            {
                if (!a.Hidden && a.ResearchCost != 0)
                {
                    if (String.IsNullOrEmpty(a.UnlockObjective) || (StaticData.Objectives.Find(obj => obj.Id == a.UnlockObjective) != null))
                    {
                        if (a.IsResearched())
                        {
                            researched_count++;
                        }
                    }
                }
            }
            var mil_point = Model.CurrentData.GlobalProgress.Find(gp => gp.Id == "MONUMENT_AWAKENED");
            if (!mil_point.IsFinished())
            {
                mil_point.CurValue = Mathf.Max(mil_point.CurValue, mil_point.ValuePerResearchCompleted * researched_count);
            }

            // Height map, biome prefix and default height map are created when missing, each as
            // two map-sized layers. DefaultHeightMap is a clone of the current HeightMap, so it is
            // taken only after HeightMap exists.
            if (Model.CurrentData.HeightMap == null || Model.CurrentData.HeightMap.Count == 0)
            {
                Model.CurrentData.HeightMap = new List<int[,]>();
                Model.CurrentData.HeightMap.Add(new int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
                Model.CurrentData.HeightMap.Add(new int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
            }

            if (Model.CurrentData.BiomConvertPrefix == null || Model.CurrentData.BiomConvertPrefix.Count == 0)
            {
                Model.CurrentData.BiomConvertPrefix = new List<string[,]>();
                Model.CurrentData.BiomConvertPrefix.Add(new string[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
                Model.CurrentData.BiomConvertPrefix.Add(new string[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight]);
            }

            if (Model.CurrentData.DefaultHeightMap == null || Model.CurrentData.DefaultHeightMap.Count == 0)
            {
                Model.CurrentData.DefaultHeightMap = Logic.Clone(Model.CurrentData.HeightMap);
            }

            // Territories is created all zeros when absent, and the source points are then
            // recalculated unconditionally inside this block.
            if (Model.CurrentData.Territories == null)
            {
                Model.CurrentData.Territories = new int[Model.CurrentData.MapWidth, Model.CurrentData.MapHeight];
            }

            RecalcSourcePoints();


            // If no cell in biome layer 0 is IMPASSABLE, layer 0 of the height map is rebuilt from
            // the biomes: -1 where the biome name contains OCEAN and 0 everywhere else. The two
            // breaks stop the search at the first IMPASSABLE cell found.
            bool have_impass = false;

            for (int i = 0; i < Model.CurrentData.MapWidth; i++)
            {
                for (int j = 0; j < Model.CurrentData.MapHeight; j++)
                {
                    if (Model.CurrentData.Bioms[0][i, j] == "IMPASSABLE")
                    {
                        have_impass = true;
                        break;
                    }
                }
                if (have_impass) break;
            }
            if (!have_impass)
            {
                for (int i = 0; i < Model.CurrentData.MapWidth; i++)
                {
                    for (int j = 0; j < Model.CurrentData.MapHeight; j++)
                    {
                        if (Model.CurrentData.Bioms[0][i, j].Contains("OCEAN"))
                        {
                            Model.CurrentData.HeightMap[0][i, j] = -1;
                        }
                        else
                        {
                            Model.CurrentData.HeightMap[0][i, j] = 0;
                        }
                    }
                }
            }


            // Fertility layer 0 cells equal to 0 are filled with the average fertility of those of
            // the up to eight neighbours that share their biome. For example, three matching
            // neighbours with 0.6, 0.9 and 0 give 0.5. The layer is updated in place, so a cell
            // filled earlier in the scan feeds later neighbours.
            if (Model.CurrentData.Fertility != null)
            {
                List<Vector3Int> dirs = new List<Vector3Int>();
                dirs.Add(Vector3Int.down);
                dirs.Add(Vector3Int.up);
                dirs.Add(Vector3Int.right);
                dirs.Add(Vector3Int.left);
                dirs.Add(Vector3Int.down + Vector3Int.right);
                dirs.Add(Vector3Int.down + Vector3Int.left);
                dirs.Add(Vector3Int.up + Vector3Int.left);
                dirs.Add(Vector3Int.up + Vector3Int.right);
                for (int i = 0; i < Model.CurrentData.MapWidth; i++)
                {
                    for (int j = 0; j < Model.CurrentData.MapHeight; j++)
                    {
                        if (Model.CurrentData.Fertility[0][i,j] == 0)
                        {
                            float count = 0;
                            float chg = 0;
                            string t = Model.CurrentData.Bioms[0][i, j];
                            foreach (Vector3Int d in dirs)
                            {
                                if (i + d.x >= 0 && i + d.x < Model.CurrentData.MapWidth && j + d.y >= 0 && j + d.y < Model.CurrentData.MapHeight)
                                {
                                    if (Model.CurrentData.Bioms[0][i + d.x, j + d.y] == t)
                                    {
                                        count++;
                                        chg += Model.CurrentData.Fertility[0][i + d.x, j + d.y];
                                    }
                                }
                            }
                            Model.CurrentData.Fertility[0][i, j] = chg / count;
                        }
                    }
                }
            }

            // MONUMENT_T2 is folded into MONUMENT. Its crafted count, or its building list, is
            // removed, MONUMENT's crafted count is set to 1, and the building category switches to
            // SCIENCE.
            if (Model.CurrentData.CraftedBuildings.ContainsKey("MONUMENT_T2") && Model.CurrentData.CraftedBuildings["MONUMENT_T2"] > 0)
            {
                Model.CurrentData.CraftedBuildings.Remove("MONUMENT_T2");
                if (!Model.CurrentData.CraftedBuildings.ContainsKey("MONUMENT"))
                {
                    Model.CurrentData.CraftedBuildings.Add("MONUMENT", 0);
                }
                Model.CurrentData.CraftedBuildings["MONUMENT"] = 1;
                Model.CurrentData.BuildingsCategory = "SCIENCE";
            }

            if (Model.CurrentData.BuildingsDict.ContainsKey("MONUMENT_T2") && Model.CurrentData.BuildingsDict["MONUMENT_T2"].Count > 0)
            {
                Model.CurrentData.BuildingsDict.Remove("MONUMENT_T2");

                if (!Model.CurrentData.CraftedBuildings.ContainsKey("MONUMENT"))
                {
                    Model.CurrentData.CraftedBuildings.Add("MONUMENT", 0);
                }
                Model.CurrentData.CraftedBuildings["MONUMENT"] = 1;
                Model.CurrentData.BuildingsCategory = "SCIENCE";
            }

            // Major global progression points that are unlocked by a research and already finished
            // are added to the unlocked list once.
            foreach (GlobalProgressionPoint globalProgress in Model.CurrentData.GlobalProgress)
            {
                if (!String.IsNullOrEmpty(globalProgress.UnlockWithResearch) && globalProgress.Major && globalProgress.IsFinished())
                {
                    if(!Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(globalProgress.Id))
                    {
                        Model.CurrentData.UnlockedGlobalProgressionPoints.Add(globalProgress.Id);
                    }
                }
            }

            Debug.LogError("Updating Saves...");

            // Recomputes the research display value as at the start, but with ?. and ?? so that an
            // id found in neither list yields 0. ReservedResearch is reset to 0 at the same time.
            if (Model.CurrentData.CurrentResearchId.Length > 0)
            {
                Model.CurrentData.ReservedResearch = 0;
                float value = 0f;
                var fo = Model.CurrentData.Researches.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
                if (fo != null)
                {
                    value = fo.CurResearchProgress;
                }
                else
                {
                    value = Model.CurrentData.Upgrades.Find(i => i.Id == Model.CurrentData.CurrentResearchId)?.CurResearchProgress ?? 0;
                }
                Model.CurrentResearchVisualValue = value;
            }

            // The favourites bar is padded with empty strings up to 10 slots; it is never
            // shortened.
            for (int i = Model.CurrentData.FavoritesBuildings.Count; i < 10; i++)
            {
                Model.CurrentData.FavoritesBuildings.Add(string.Empty);
            }

            // Every research known to GetAllResearches gets a built-count entry starting at 0 when
            // it is missing.
            foreach (BuildingData item in Logic.GetAllResearches())
            {
                if (!Model.CurrentData.TotalBuildingsCrafted.ContainsKey(item.Id))
                {
                    Model.CurrentData.TotalBuildingsCrafted.Add(item.Id, 0);
                }
            }

            // Shows the data-update status text, then waits for the end of the frame so the
            // message can be drawn before the rest of the update continues.
            LoadingProgress.text = Localization.TextResources.GetString("DATA_UPDATE_VERSION");
            yield return new WaitForEndOfFrame();
        }

        // From here on the code runs on every load. Upgrades no longer present in StaticData are
        // collected first and removed afterwards, since the Upgrades list is being enumerated at
        // the time.
        List<BuildingUpgrade> attent_to_remove = new List<BuildingUpgrade>();

        foreach (BuildingUpgrade u in Model.CurrentData.Upgrades)
        {
            if (StaticData.BuildingsUpgrades.FindIndex(b => b.Id == u.Id) < 0)
            {
                attent_to_remove.Add(u);
            }
        }

        foreach (BuildingUpgrade u in attent_to_remove)
        {
            Model.CurrentData.Upgrades.Remove(u);
        }

        // Each static upgrade is re-cloned so its definition is current, keeping only research
        // progress, cat knowledge progress and WasUnlockedBefore from the saved copy. Replaced
        // entries are removed and re-added, so they move to the end of the list.
        foreach (BuildingUpgrade u in StaticData.BuildingsUpgrades)
        {
            var our_u = Model.CurrentData.Upgrades.Find(r => r.Id == u.Id);
            if (our_u == null)
            {
                Model.CurrentData.Upgrades.Add(Logic.Clone(u));
            }
            else
            {
                var new_u = Logic.Clone(u);
                Model.CurrentData.Upgrades.Remove(our_u);

                new_u.CurResearchProgress = our_u.CurResearchProgress;
                new_u.CurCatKnowlegeProgress = our_u.CurCatKnowlegeProgress;
                new_u.WasUnlockedBefore = our_u.WasUnlockedBefore;

                Model.CurrentData.Upgrades.Add(new_u);
            }
        }

        // Researches present in GetAllResearches but absent from the save are added as clones with
        // progress 0. Several definition fields are assigned again from the static entry right
        // after cloning.
        foreach (BuildingData form in Logic.GetAllResearches())
        {
            var our_f = Model.CurrentData.Researches.Find(r => r.Id == form.Id);
            if (our_f == null)
            {
                var new_f = Logic.Clone(form);
                new_f.Requirements = form.Requirements;
                new_f.ResearchCost = form.ResearchCost;
                new_f.ResourcesCost = form.ResourcesCost;
                new_f.UnlockObjective = form.UnlockObjective;
                new_f.Receipt = form.Receipt;
                new_f.ResearchX = form.ResearchX;
                new_f.Categories = form.Categories;
                new_f.ItemCategories = form.ItemCategories;
                new_f.ResearchComplexity = form.ResearchComplexity;
                new_f.Hidden = form.Hidden;
                new_f.ResearchY = form.ResearchY;
                new_f.CurResearchProgress = 0; 
                Model.CurrentData.Researches.Add(new_f);
            }
        }

        // For a cat type not yet in ChanceToAddTierForCat, all per-cat tables are created, and the
        // observed, satisfied and converted series get FactoryStatsTicks zeros each. This assumes
        // the other dictionaries lack the key as well, because Dictionary.Add throws on a
        // duplicate key.
        foreach (BaseCatData cat in StaticData.BaseCatTypes)
        {
            if (!Model.CurrentData.ChanceToAddTierForCat.ContainsKey(cat.Id))
            {
                Model.CurrentData.ChanceToAddTierForCat.Add(cat.Id, new Dictionary<int, float>());
                Model.CurrentData.ChanceToUpgradeCat.Add(cat.Id, 1);
                Model.CurrentData.CatSatisfactionByTier.Add(cat.Id, new Dictionary<int, List<int>>());
                Model.CurrentData.RecentCatObservedByTier.Add(cat.Id, new Dictionary<int, List<int>>());
                for (int i = 0; i < cat.GetTiersCount(); i++)
                {
                    Model.CurrentData.RecentCatObservedByTier[cat.Id].Add(i, new List<int>());

                    for (int j = 0; j < StaticData.Settings.FactoryStatsTicks; j++)
                    {
                        Model.CurrentData.RecentCatObservedByTier[cat.Id][i].Add(0);
                    }
                }


                Model.CurrentData.RecentSatisfiedCatObservedByTier.Add(cat.Id, new Dictionary<int, List<int>>());
                for (int i = 0; i < cat.GetTiersCount(); i++)
                {
                    Model.CurrentData.RecentSatisfiedCatObservedByTier[cat.Id].Add(i, new List<int>());

                    for (int j = 0; j < StaticData.Settings.FactoryStatsTicks; j++)
                    {
                        Model.CurrentData.RecentSatisfiedCatObservedByTier[cat.Id][i].Add(0);
                    }
                }

                Model.CurrentData.CatsConverted.Add(cat.Id, new List<int>());

                for (int j = 0; j < StaticData.Settings.FactoryStatsTicks; j++)
                {
                    Model.CurrentData.CatsConverted[cat.Id].Add(0);
                }

                Model.CurrentData.CatTierAvialabale.Add(cat.Id, new Dictionary<int, bool>());
            }

            // For every cat, the existing series are padded with zeros up to FactoryStatsTicks, so
            // raising that setting lengthens them. Series that are already longer are not
            // shortened.
            for (int i = 0; i < cat.GetTiersCount(); i++)
            {
                for (int j = Model.CurrentData.RecentCatObservedByTier[cat.Id][i].Count; j < StaticData.Settings.FactoryStatsTicks; j++)
                {
                    Model.CurrentData.RecentCatObservedByTier[cat.Id][i].Add(0);
                }
            }

            for (int i = 0; i < cat.GetTiersCount(); i++)
            {
                for (int j = Model.CurrentData.RecentSatisfiedCatObservedByTier[cat.Id][i].Count; j < StaticData.Settings.FactoryStatsTicks; j++)
                {
                    Model.CurrentData.RecentSatisfiedCatObservedByTier[cat.Id][i].Add(0);
                }
            }

            for (int i = Model.CurrentData.CatsConverted[cat.Id].Count; i < StaticData.Settings.FactoryStatsTicks; i++)
            {
                Model.CurrentData.CatsConverted[cat.Id].Add(0);
            }

            // RecentHype is held at exactly 100 entries, padded with 0.2 or trimmed from the
            // front; 103 entries lose the first 3. It runs once per cat type, but after the first
            // pass it changes nothing.
            for (int i = Model.CurrentData.RecentHype.Count; i < 100; i++)
            {
                Model.CurrentData.RecentHype.Add(0.2f);
            }

            while (Model.CurrentData.RecentHype.Count > 100)
            {
                Model.CurrentData.RecentHype.RemoveAt(0);
            }

            // Newly seen tiers get chance 1 and availability false. Where the tier has an item,
            // they also get a satisfaction list holding a single 0.
            for (int i = 0; i < cat.GetTiersCount(); i++)
            {
                if (!Model.CurrentData.ChanceToAddTierForCat[cat.Id].ContainsKey(i))
                {
                    Model.CurrentData.ChanceToAddTierForCat[cat.Id].Add(i, 1);
                    Model.CurrentData.CatTierAvialabale[cat.Id].Add(i, false);

                    if (cat.HasItemInTier(i))
                    {
                        Model.CurrentData.CatSatisfactionByTier[cat.Id].Add(i, new List<int>());
                        Model.CurrentData.CatSatisfactionByTier[cat.Id][i].Add(0);
                    }
                }
            }
        }

        // DormintoryTier never drops below the current number of researchers.
        Model.CurrentData.DormintoryTier = Mathf.Max(Model.CurrentData.DormintoryTier, Model.CurrentData.Researchers.Count);

        // Researches that are not in GetAllResearches are removed from the save. The i-- after
        // RemoveAt keeps adjacent removals from being skipped.
        var all_f = Logic.GetAllResearches();
        for (int i = 0; i < Model.CurrentData.Researches.Count; i++)
        {
            if (all_f.FindIndex(r => r.Id == Model.CurrentData.Researches[i].Id) < 0)
            {
                Model.CurrentData.Researches.RemoveAt(i);
                i--;
            }
        }

        // HaveTuringTree ends up true only if at least one TURING_TREE building is not a
        // blueprint.
        Model.CurrentData.HaveTuringTree = false;

        foreach (Building building1 in Model.CurrentData.BuildingsDict["TURING_TREE"])
        {
            if (!building1.Blueprint)
            {
                Model.CurrentData.HaveTuringTree = true;
                break;
            }
        }

        // In a scenario, every research that is not in the allowed list is marked complete by
        // setting its progress equal to its cost.
        if (Model.IsScenario)
        {
            foreach(var r in Model.CurrentData.Researches)
            {
                if(!Model.CurrentData.AllowedResearchesInScenario.Contains(r.Id))
                {
                    r.CurResearchProgress = r.ResearchCost;
                }
            }
        }

        // The current objective's icon path is refreshed from the static objective that has the
        // same Id.
        if (Model.CurrentData.CurrentObjective != null)
        {
            foreach (ObjectiveData objective in StaticData.Objectives)
            {
                if (objective.Id == Model.CurrentData.CurrentObjective.Id)
                {
                    Model.CurrentData.CurrentObjective.IconPath = objective.IconPath;
                }
            }
        }

        // A save with no researchers gets a default one. All research labs are first cleared of
        // researcher, article data and craft state. A clone of the first static researcher with
        // WorkTime 10, MoneyPerArticle 4 and a stat of 10 in every research tag is then hired, and
        // KATZ_RESEARCH_LAB is recorded as crafted (count 1 if absent) and as recently built.
        if (Model.CurrentData.Researchers.Count == 0)
        {
            foreach (string lab2 in Model.ReseachLabsIds)
            {
                foreach (Building building2 in Model.CurrentData.BuildingsDict[lab2])
                {
                    ResearchLab research = building2 as ResearchLab;
                    research.Researcher = null;
                    research.dataForArticle = null;
                    research.CraftInProgress = false;
                }
            }

            var reseacher = Logic.Clone(StaticData.Researchers[0]);

            reseacher.WorkTime = 10;
            reseacher.MoneyPerArticle = 4;

            foreach (string tag in Logic.GetAllResearchTags())
            {
                reseacher.CategoryStats.Add(tag, 10);
            }

            Model.CurrentData.Researchers.Add(reseacher);
            Model.CurrentData.HiredUniqueCats.Add(reseacher.Id);
            if (!Model.CurrentData.CraftedBuildings.ContainsKey("KATZ_RESEARCH_LAB")) Model.CurrentData.CraftedBuildings.Add("KATZ_RESEARCH_LAB", 1);
            Model.CurrentData.LatestBuiltOrDestroyedBuildings.Add("KATZ_RESEARCH_LAB");
        }

        // Resource source buildings are re-initialized from the matching ResourcesSources entry.
        foreach (string key in Model.ResourcesIds)
        {
            foreach (Building r in Model.CurrentData.BuildingsDict[key])
            {
                ResourceData resourcesSource = StaticData.ResourcesSources.Find(r => r.Id == key);
                r.Init(resourcesSource);
            }
        }

        // Every other building type that resolves through GetCraftableObject is re-initialized
        // from its craftable data; types found in ResourcesSources are skipped so that the pass
        // above is not overwritten.
        foreach (KeyValuePair<string, List<Building>> key in Model.CurrentData.BuildingsDict)
        {
            foreach (Building r in key.Value)
            {
                if (StaticData.ResourcesSources.Find(r => r.Id == key.Key) == null)
                {
                    BuildingData managersource = Logic.GetCraftableObject(key.Key);
                    if(managersource != null)
                    {
                        r.Init(managersource);
                    }
                }
            }
        }

        // Territories always exists at this point, because a save without it forced the migration
        // block that creates it. A zeppelin whose PathId is still -1 after CheckPath and that sits
        // on a cell with nonzero territory is flagged SpawnedInTerritory.
        foreach (Zeppelin zepp in Model.CurrentData.Zeppelins)
        {
            zepp.CheckPath();

            if (zepp.PathId == -1)
            {
                if (Model.CurrentData.Territories[zepp.Coordinate.x, zepp.Coordinate.y] != 0)
                {
                    zepp.SpawnedInTerritory = true;
                }
            }
        }

        // Zeppelins without a RouteId but with a route path try to fit that path to a route. All
        // paths are then checked again so that the result reflects any fitted route.
        foreach (Zeppelin zepp in Model.CurrentData.Zeppelins)
        {
            if (zepp.RouteId == -1 && zepp.Route.Path.Count > 0)
            {
                Logic.TryToFitPathToRoute(zepp);
            }
        }

        foreach (Zeppelin zepp in Model.CurrentData.Zeppelins)
        {
            zepp.CheckPath();
        }

        // The first major progression point that can still progress becomes the current one. If
        // there is none, CurrentProgressionPoint is left unchanged.
        foreach (GlobalProgressionPoint progress in Model.CurrentData.GlobalProgress)
        {
            if (progress.Major && progress.CanProgress())
            {
                Model.CurrentProgressionPoint = progress;
                break;
            }
        }

        // The final yield ends the coroutine one frame step after the last update, once all
        // repairs have been applied.
        yield return null;
    }
}
