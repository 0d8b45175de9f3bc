/*
 * Adjusts the loaded game state in Model.CurrentData in one pass, as a coroutine. The passes are
 * gated in turn: one by DataVersion (or forced), which fills in missing building capacities and
 * resets resources; one that runs on every call, placing airship data on the two docks and
 * trimming the quest list; and one by DataRev, which remaps modes, routing, depth and dock points.
 * After those it counts buildings and settles the back-LR fields. It then runs the
 * background-process catch-up through ProcessLogic's coroutines and finally stamps DataVersion and
 * fills a cache entry per building key. Order matters: MaxDepth is computed before the dock loop
 * reads it, and the BackLR fields are settled before ApplyLRs runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NumSharp;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public partial class Controller : ActiveComponent
{
    /// <summary>
    /// The method yields on nested StartCoroutine calls, so it has to be run as a coroutine. With
    /// forced set, the DataVersion-gated block runs again even when the version is already 1 or
    /// higher.
    /// </summary>
    private IEnumerator PossibleDataUpdate(bool forced = false)
    {
        // A CurrentCapacity of 0 counts as unset and gets that building type's default, while
        // nonzero values are kept. For example, a splitter at 0 becomes 2 and one at 3 stays 3.
        // Every key below is read from BuildingsDict by indexer.
        if (Model.CurrentData.DataVersion < 1 || forced)
        {
            foreach (Building building in Model.CurrentData.BuildingsDict["SPLITTER"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 2;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["CAT_SPLITTER"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 2;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["SHOP"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 5;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["RESEARCH_LAB"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 8;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["TUNNEL"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 120;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["FERTILIZER"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 40;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["WOOD_MAKER"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 30;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["METAL_MAKER"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 30;
                }
            }
            
            foreach (Building building in Model.CurrentData.BuildingsDict["SHARP_MAKER"])
            {
                if (building.CurrentCapacity == 0)
                {
                    building.CurrentCapacity = 30;
                }
            }

            // CostsPayed makes this reset happen once. It zeroes seven resources and sets
            // QUICK_DIGGER to 2, and because the flag is then set, a forced rerun skips it.
            if (!Model.CurrentData.CostsPayed)
            {
                Model.CurrentData.CurrentResources["WOOD"] = 0;
                Model.CurrentData.CurrentResources["GOLD"] = 0;
                Model.CurrentData.CurrentResources["IRON"] = 0;
                Model.CurrentData.CurrentResources["YARN_BALL"] = 0;
                Model.CurrentData.CurrentResources["ROPE"] = 0;
                Model.CurrentData.CurrentResources["COTTON"] = 0;
                Model.CurrentData.CurrentResources["CLOTH_PLATE"] = 0;
                Model.CurrentData.CurrentResources["QUICK_DIGGER"] = 2;

                Model.CurrentData.CostsPayed = true;
            }

            // Unlike the CostsPayed step, this zeroes the same seven resources whenever the block
            // runs on a graveyard map, and it leaves QUICK_DIGGER alone.
            if (Model.IsGraveyard)
            {
                Model.CurrentData.CurrentResources["WOOD"] = 0;
                Model.CurrentData.CurrentResources["GOLD"] = 0;
                Model.CurrentData.CurrentResources["IRON"] = 0;
                Model.CurrentData.CurrentResources["YARN_BALL"] = 0;
                Model.CurrentData.CurrentResources["ROPE"] = 0;
                Model.CurrentData.CurrentResources["COTTON"] = 0;
                Model.CurrentData.CurrentResources["CLOTH_PLATE"] = 0;
            }

            // Each research that is present zeroes its matching resource. For example, a save that
            // has the WOOD_MAKER research ends with WOOD at 0 even when neither reset above
            // applied.
            if (Model.CurrentData.Researches.Exists(i => i.Id == "WOOD_MAKER"))
            {
                Model.CurrentData.CurrentResources["WOOD"] = 0;
            }
            
            if (Model.CurrentData.Researches.Exists(i => i.Id == "METAL_MAKER"))
            {
                Model.CurrentData.CurrentResources["IRON"] = 0;
            }
            
            if (Model.CurrentData.Researches.Exists(i => i.Id == "SHARP_MAKER"))
            {
                Model.CurrentData.CurrentResources["GOLD"] = 0;
            }
            
            if (Model.CurrentData.Researches.Exists(i => i.Id == "ROPE_MAKER"))
            {
                Model.CurrentData.CurrentResources["ROPE"] = 0;
            }
            
            if (Model.CurrentData.Researches.Exists(i => i.Id == "COTTON_MAKER"))
            {
                Model.CurrentData.CurrentResources["COTTON"] = 0;
            }
            
            if (Model.CurrentData.Researches.Exists(i => i.Id == "YARN_BALL_MAKER"))
            {
                Model.CurrentData.CurrentResources["YARN_BALL"] = 0;
            }
            
            if (Model.CurrentData.Researches.Exists(i => i.Id == "CLOTH_MAKER"))
            {
                Model.CurrentData.CurrentResources["CLOTH_PLATE"] = 0;
            }

            Model.CurrentData.DataVersion = 1;
        }

        // This runs on every call, whatever the version. Once any UNDERGROUND_AIRSHIP craftable
        // exists, the code reads DOCK entries 0 and 1, so two docks must be present.
        if (Model.CurrentData.CurrentResearchId == "UNDERGROUND_AIRSHIP")
        {
            List<ZeppelinData> ZepDatas = Logic.GetCraftableObjects().FindAll(j => j.Id == "UNDERGROUND_AIRSHIP").Cast<ZeppelinData>().ToList();

            if (ZepDatas.Count > 0)
            {
                string Dock0Name = Model.CurrentData.BuildingsDict["DOCK"][0].Localize();
                string Dock1Name = Model.CurrentData.BuildingsDict["DOCK"][1].Localize();

                // An ordinal compare above 0 means dock 0's localized name sorts after dock 1's.
                // For example, "B" against "A" gives true, so dock 0 gets the last airship entry
                // and dock 1 the first. With only one entry, both docks get the same one.
                bool IsDock0More = 0 < string.Compare(Dock0Name, Dock1Name, StringComparison.Ordinal);

                ZeppelinData ZepDataFrom = IsDock0More ? ZepDatas.LastOrDefault() : ZepDatas.FirstOrDefault();
                ZeppelinData ZepDataTo = IsDock0More ? ZepDatas.FirstOrDefault() : ZepDatas.LastOrDefault();
                MapController.PlaceZeppelin(Model.CurrentData.BuildingsDict["DOCK"][0].Coordinate, ZepDataFrom, false);
                MapController.PlaceZeppelin(Model.CurrentData.BuildingsDict["DOCK"][1].Coordinate, ZepDataTo, false);
            }
        }

        // The quest list is rebuilt as the first quest followed by 7DAYSPACE with its
        // ActivationTime zeroed, and every other quest is dropped. If 7DAYSPACE is itself the
        // first quest, the new list holds it twice.
        if (Model.CurrentData.Quests.Exists(i => i.Id == "7DAYSPACE"))
        {
            Quest q = Model.CurrentData.Quests.First(j => j.Id == "7DAYSPACE");
            q.ActivationTime = 0;
            Model.CurrentData.Quests = new List<Quest> {Model.CurrentData.Quests.First()};
            Model.CurrentData.Quests.Add(q);
            // Only the first building under each of the three SPACERKET keys is marked finished.
            if (Model.CurrentData.TutorialDone)
            {
                Model.CurrentData.BuildingsDict["SPACERKET"].First().IsFinished = true;
                Model.CurrentData.BuildingsDict["SPACERKET_DOCK"].First().IsFinished = true;
                Model.CurrentData.BuildingsDict["SPACERKET_TERMINAL"].First().IsFinished = true;
                Model.CurrentData.ProcessFinished = true;
            }
        }

        // Stamping DataRev at the end of this block makes it run once per increase of
        // Logic.DataRevision.
        if (Model.CurrentData.DataRev < Logic.DataRevision)
        {
            // In advanced mode, currency mode 0 becomes 2 and 1 becomes 3. Any other value is left
            // as it is.
            if (Model.CurrentData.AdvancedMode)
            {
                if (Model.CurrentData.CurrencyMode == 0)
                {
                    Model.CurrentData.CurrencyMode = 2;
                }
                else if (Model.CurrentData.CurrencyMode == 1)
                {
                    Model.CurrentData.CurrencyMode = 3;
                }
            }

            foreach (KeyValuePair<string,List<Building>> buildingList in Model.CurrentData.BuildingsDict)
            {
                foreach (Building building in buildingList.Value)
                {
                    // Every building of every type for which HaveOscilator returns true is
                    // switched to routing mode 2.
                    if (HaveOscilator(building))
                    {
                        building.RoutingMode = 2;
                    }
                }
            }

            // An advanced save with a discount below 1 leaves advanced mode. Its hoverboards are
            // then topped up by overwriting the current count, not by adding to it. For example,
            // current 2, waiting 3 and public 1 give a total of 6, which is under 9, so current
            // becomes 10 and the total becomes 14.
            if (Model.CurrentData.AdvancedMode && Model.CurrentData.OriginalDiscount < 1f)
            {
                Model.CurrentData.AdvancedMode = false;
                Model.CurrentData.OriginalMode = false;
                Model.CurrentData.StabilityMode = 1;

                if (Model.CurrentData.CurrentResources["HOVERBOARD"] + Model.CurrentData.WaitingResources["HOVERBOARD"] + Model.CurrentData.PublicResources["HOVERBOARD"] < 9)
                {
                    Model.CurrentData.CurrentResources["HOVERBOARD"] = 10;
                }
                if (Model.CurrentData.CurrentResources["JETPACK"] + Model.CurrentData.WaitingResources["JETPACK"] + Model.CurrentData.PublicResources["JETPACK"] < 1)
                {
                    Model.CurrentData.CurrentResources["JETPACK"] = 1;
                }
            }
            else
            {
                // Every other save only has OriginalMode cleared and keeps its advanced flag.
                Model.CurrentData.OriginalMode = false;
            }

            // These run after the top-up above, so they take precedence. A difficulty-4 save that
            // was just given 10 hoverboards ends with 5.
            if (Model.CurrentData.CampaignDifficulty == 4)
            {
                Model.CurrentData.CurrentResources["HOVERBOARD"] = 5;
            }
            
            if (Model.CurrentData.CampaignDifficulty == 5)
            {
                Model.CurrentData.CurrentResources["JETPACK"] = 5;
            }
            
            // MaxDepth becomes the larger of its stored value and the highest z with a nonzero
            // height anywhere on the grid, so it is never lowered. Heights is indexed [z, x, y].
            // For example, nonzero heights only at z 0 and 3 leave MaxDepth at least 3. The dock
            // loop below reads this value.
            for (int x = 0; x < Logic.GridSizeX; x++)
            {
                for (int y = 0; y < Logic.GridSizeY; y++)
                {
                    for (int z = 0; z < StaticData.Settings.Depth; z++)
                    {
                        if (Model.CurrentData.Heights[z, x, y] != 0)
                        {
                            Model.CurrentData.MaxDepth = math.max(Model.CurrentData.MaxDepth, z);
                        }
                    }
                }
            }
            
            // Every DOCK entry is cast to Dock. Multilayer docks get points appended to
            // DockPointsExt, and all other docks get DockPoints replaced by the 3×3 block around
            // their coordinate.
            foreach (Building building in Model.CurrentData.BuildingsDict["DOCK"])
            {
                Dock dock = (Dock)building;
                if (Logic.IsMultilayerDock(dock))
                {
                    // For each of the nine offsets and each z from 1 to Depth inclusive, the
                    // height is sampled at the dock's own x and y, and the point is added at the
                    // offset. Points are appended to whatever DockPointsExt already holds.
                    for (int x = -1; x < 2; x++)
                    {
                        for (int y = -1; y < 2; y++)
                        {
                            for (int z = 1; z <= StaticData.Settings.Depth; z++)
                            {
                                if (Logic.GetAbsoluteHeight(new Vector3Int(dock.Coordinate.x, dock.Coordinate.y, z)) < dock.Coordinate.z + 2 && z > 1)
                                {
                                    dock.DockPointsExt.Add(new Vector3Int(dock.Coordinate.x + x, dock.Coordinate.y + y, z));
                                }

                                if (z < Model.CurrentData.MaxDepth)
                                {
                                    // This adds a point on the MaxDepth layer where the height
                                    // crosses the dock level plus two between z and z+1. For
                                    // example, with the dock at z 4 the threshold is 6, so heights
                                    // of 8 at z 2 and 5 at z 3 add a point at (x+dx, y+dy,
                                    // MaxDepth).
                                    if (Logic.GetAbsoluteHeight(new Vector3Int(dock.Coordinate.x, dock.Coordinate.y, z)) > dock.Coordinate.z + 2 && Logic.GetAbsoluteHeight(new Vector3Int(dock.Coordinate.x, dock.Coordinate.y, z + 1)) <= dock.Coordinate.z + 2)
                                    {
                                        dock.DockPointsExt.Add(new Vector3Int(dock.Coordinate.x + x, dock.Coordinate.y + y, Model.CurrentData.MaxDepth));
                                    }
                                }
                                else if (z == 1)
                                {
                                    dock.DockPointsExt.Add(new Vector3Int(dock.Coordinate.x + x, dock.Coordinate.y + y, 1));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The nine points are the dock cell, its four edge neighbours and its four
                    // diagonal neighbours, all on the dock's own z.
                    dock.DockPoints = new List<Vector3Int> {dock.Coordinate, dock.Coordinate + new Vector3Int(-1, 0, 0),
                        dock.Coordinate + new Vector3Int(1, 0, 0), dock.Coordinate + new Vector3Int(0, -1, 0),
                        dock.Coordinate + new Vector3Int(0, 1, 0), dock.Coordinate + new Vector3Int(-1, -1, 0),
                        dock.Coordinate + new Vector3Int(1, 1, 0), dock.Coordinate + new Vector3Int(-1, 1, 0),
                        dock.Coordinate + new Vector3Int(1, -1, 0)};
                }

                // Each dock point that has a transport point is checked with that transport
                // point's own coordinate, rotation and layer. If the zone is forbidden, its type
                // is set to 1100.
                foreach (Vector3Int dockPoint in dock.DockPoints)
                {
                    if (Model.CurrentData.TransportPoints.ContainsKey(dockPoint))
                    {
                        if (funcs.IsZoneForbidden(Model.CurrentData.TransportPoints[dockPoint].Coordinate, Model.CurrentData.TransportPoints[dockPoint].Rotation, Model.CurrentData.TransportPoints[dockPoint].CurrentLayer))
                        {
                            Model.CurrentData.TransportPoints[dockPoint].CurrentType = 1100;
                        }
                    }
                }
                
                // Every extended point is checked against every dock point. The test uses the dock
                // point's coordinate and rotation but the extended point's layer, and when it
                // fails, the extended point is the one set to 1100.
                foreach (Vector3Int dockPoint0 in dock.DockPointsExt)
                {
                    foreach (Vector3Int dockPoint in dock.DockPoints)
                    {
                        if (Model.CurrentData.TransportPoints.ContainsKey(dockPoint) && Model.CurrentData.TransportPoints.ContainsKey(dockPoint0))
                        {
                            if (funcs.IsZoneForbidden(Model.CurrentData.TransportPoints[dockPoint].Coordinate, Model.CurrentData.TransportPoints[dockPoint].Rotation, Model.CurrentData.TransportPoints[dockPoint0].CurrentLayer))
                            {
                                Model.CurrentData.TransportPoints[dockPoint0].CurrentType = 1100;
                            }
                        }
                    }
                }
            }

            Model.CurrentData.DataRev = Logic.DataRevision;
        }

        // On every call, only the first research with level 0 is passed to ForceCountBuilding, and
        // the loop then stops. The upgrade loop below does the same for upgrades.
        foreach (BuildingData building in Model.CurrentData.Researches)
        {
            if (building.CurrentLevel == 0)
            {
                funcs.ForceCountBuilding(building.Id, false);
                break;
            }
        }
        foreach (BuildingUpgrade upgrade in Model.CurrentData.Upgrades)
        {
            if (upgrade.CurrentLevel == 0)
            {
                funcs.ForceCountBuilding(upgrade.Id, false);
                break;
            }
        }

        // This step is not gated by DataVersion or DataRev, so it divides on each call that meets
        // these conditions. The result is raised to at least 1. For example, 3 walls divided by a
        // TunnelWall of 4 gives less than 1, which becomes 1.
        if (Model.CurrentData.AdvancedMode)
        {
            if (Model.CurrentData.StabilityMode == 2)
            {
                Model.CurrentData.MaxBackWalls = (Model.CurrentData.MaxBackWalls / Model.CurrentData.TunnelWall);
                if (Model.CurrentData.MaxBackWalls < 1)
                {
                    Model.CurrentData.MaxBackWalls = 1;
                }
            }
        }

        // BackSucceed turns false only when processes are waiting and BackEndsCount is below the
        // count of plain waiting processes. Grouped processes are not part of that comparison.
        bool BackSucceed = true;

        if (Model.CurrentData.WaitingProcesses.Count + Model.CurrentData.WaitingGroupedProcesses.Count > 0)
        {
            // With no back ends, each waiting process and each grouped sub-process gets its normal
            // and fast end times set equal to its start times. The ToList calls iterate over
            // copies of the collections.
            if (Model.CurrentData.BackEndsCount == 0)
            {
                Model.CurrentData.WaitingProcesses.ToList().ForEach(j => j.EndTime = j.StartTime);
                Model.CurrentData.WaitingProcesses.ToList().ForEach(j => j.EndTimeFast = j.StartTimeFast);
                Model.CurrentData.WaitingGroupedProcesses.ToList().ForEach(j => j.Processes.ToList().ForEach(m => m.EndTime = m.StartTime));
                Model.CurrentData.WaitingGroupedProcesses.ToList().ForEach(j => j.Processes.ToList().ForEach(m => m.EndTimeFast = m.StartTimeFast));
            }

            if (Model.CurrentData.BackEndsCount < Model.CurrentData.WaitingProcesses.Count)
            {
                BackSucceed = false;
            }
        }

        // A BackLRTime still in the future with a positive RetroTime keeps the back LR unless
        // there are no back ends, no cloud charge, or BackLR is already "-1". In those cases
        // BackLR becomes "-1", and BackLRTime becomes now when charged or the default otherwise.
        // In every other case the charge is zeroed and BackLR becomes the empty string, which the
        // next block still looks up.
        if (Model.CurrentData.BackLRTime - Logic.CurrentTimestamp > 0 && Model.CurrentData.RetroTime > 0)
        {
            if (Model.CurrentData.BackEndsCount == 0 || Model.CurrentData.CloudCharged <= 0 || Model.CurrentData.BackLR == "-1")
            {
                if (Model.CurrentData.CloudCharged > 0)
                {
                    Model.CurrentData.BackLRTime = Logic.CurrentTimestamp;
                }
                else
                {
                    Model.CurrentData.BackLRTime = default;
                }
                Model.CurrentData.BackLR = "-1";
            }
        }
        else
        {
            Model.CurrentData.CloudCharged = 0;
            Model.CurrentData.BackLR = "";
        }

        // If no LR has the BackLR id, NeedBackLr and BackLR keep their current values.
        if (Model.CurrentData.BackLR != null && Model.CurrentData.BackLR != "-1")
        {
            LR backLr = Model.CurrentData.LRs.Find(i => i.Id == Model.CurrentData.BackLR);
            if (backLr != null)
            {
                // A non-mining LR is kept only while it is the current benefit. A mining LR also
                // needs BackLRTime to be earlier than CurrentQuestSetTime, with both read as
                // Windows file times through DateTime.FromFileTime. In all other cases NeedBackLr
                // is cleared and BackLR becomes "-1".
                if (!backLr.IsMiningBenefit)
                {
                    if (Model.CurrentData.BackLR == Model.CurrentData.CurrentLRBenefit)
                    {
                        Model.CurrentData.NeedBackLr = true;
                    }
                    else
                    {
                        Model.CurrentData.NeedBackLr = false;
                        Model.CurrentData.BackLR = "-1";
                    }
                }
                else if (Model.CurrentData.BackLR == Model.CurrentData.CurrentLRBenefit && DateTime.Compare(DateTime.FromFileTime(Model.CurrentData.BackLRTime), DateTime.FromFileTime(Model.CurrentData.CurrentQuestSetTime)) < 0)
                {
                    Model.CurrentData.NeedBackLr = true;
                }
                else
                {
                    Model.CurrentData.NeedBackLr = false;
                    Model.CurrentData.BackLR = "-1";
                }
            }
        }

        // Advanced mode overrides the results of the two blocks above and always clears the back
        // LR.
        if (Model.CurrentData.AdvancedMode)
        {
            Model.CurrentData.NeedBackLr = false;
            Model.CurrentData.BackLRTime = default;
            Model.CurrentData.BackLR = "-1";
        }

        // ApplyLRs runs first. The background catch-up then runs only if processes are still
        // waiting and the first one is due by its fast end time, or its EndTime falls within
        // RetroTime of now. For example, with EndTime 1000, now 900 and RetroTime 200, the gap is
        // 100, which is within 200, so the catch-up runs.
        if (BackSucceed)
        {
            if (Model.CurrentData.WaitingProcesses.Count + Model.CurrentData.WaitingGroupedProcesses.Count > 0)
            {
                yield return StartCoroutine(ProcessLogic.ApplyLRs());
                if (Model.CurrentData.WaitingProcesses.Count + Model.CurrentData.WaitingGroupedProcesses.Count > 0)
                {
                    if (Model.CurrentData.WaitingProcesses.Count > 0 && (Logic.CurrentTimestamp >= Model.CurrentData.WaitingProcesses.FirstOrDefault().EndTimeFast || Model.CurrentData.WaitingProcesses.FirstOrDefault().EndTime - Logic.CurrentTimestamp <= Model.CurrentData.RetroTime))
                    {
                        yield return StartCoroutine(ProcessLogic.ApplyBackgroundProcesses());
                        // Each pass drains async processes that report IsProcessed, finishing each
                        // one and updating buildings, then recalculates the chain deltas. If
                        // cancellation was requested, it simulates waiting processes one at a time
                        // until both queues are empty.
                        while (ProcessLogic.RunningProcesses.Any(i => i.IsAsync))
                        {
                            while (ProcessLogic.RunningProcesses.FirstOrDefault(i => i.IsAsync) != null && ProcessLogic.RunningProcesses.FirstOrDefault(i => i.IsAsync).IsProcessed())
                            {
                                ProcessLogic.AsyncProcessingDone(ProcessLogic.RunningProcesses.First(i => i.IsAsync));
                                yield return StartCoroutine(funcs.PassCoroutine(ProcessLogic.DOUpdateBuildingsAfterProcessingStarted));
                            }
                            
                            ProcessLogic.ShortFrame = 0;
                            yield return StartCoroutine(funcs.PassCoroutine(ProcessLogic.DORecalculateChainDeltas));

                            if (ProcessLogic.AsyncRunning.IsCancellationRequested)
                            {
                                while (Model.CurrentData.WaitingProcesses.Count + Model.CurrentData.WaitingGroupedProcesses.Count > 0)
                                {
                                    Logic.SimulateRealityByProcesses(Model.CurrentData.WaitingProcesses.FirstOrDefault());
                                }
                            }

                            // Yielding one frame between passes lets async processes progress
                            // before they are polled again.
                            yield return null;
                        }
                    }
                }
            }
        }

        // These run whether or not the catch-up ran or BackSucceed held.
        Model.CurrentData.FirstSaveDone = true;

        CameraController.Instance.ChangeCameraWatchState();
        Model.SaveUpdated = true;

        // Stamping the current version here means the DataVersion-gated block above is skipped on
        // the next call unless forced.
        Model.CurrentData.DataVersion = Logic.DataVersion;

        foreach (KeyValuePair<string,List<Building>> keyValuePair in Model.CurrentData.BuildingsDict)
        {
            var str = EStaticCache.ResFullName;
            // DOCK, TUNNEL, SPACERKET and GREENHOUSE get their own cache name. Every other key
            // falls back to ResFullName, and GetOrAddCache is then called with that name and the
            // key.
            switch (keyValuePair.Key)
            {
                case "DOCK":
                    str = EStaticCache.Dock;
                    break;
                case "TUNNEL":
                    str = EStaticCache.Tunnel;
                    break;
                case "SPACERKET":
                    str = EStaticCache.Spacerket;
                    break;
                case "GREENHOUSE":
                    str = EStaticCache.Greenhouse;
                    break;
                default:
                    str = EStaticCache.ResFullName;
                    break;
            }

            funcs.GetOrAddCache(str, keyValuePair.Key);
        }
    }
}
