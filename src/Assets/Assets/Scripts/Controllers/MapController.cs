/*
 * Runs the per-tick update phases of the map's buildings and their views as Unity coroutines:
 * TransportersTick ticks transporters and records them in the shared transportes list,
 * NotTransportersTick ticks the other buildings, EndTick finishes the tick, and ViewsTick and
 * ViewsEndTick update the views. When TickWithoutDelay is false, each phase spreads its work over
 * frames. It counts units of work against the step budget and yields waitFrame once the budget is
 * reached. It also skips buildings whose coordinate is in InterractedInLastTicks[0] while
 * TotalInterractedTilesInTime is positive. With MultiThreading on, EndTick hands contiguous slices
 * of building lists to worker threads kept in splitTickThreads and polls splitTickThreadsFinished
 * each frame until every slot reports done. EndTick and LockTransporterStats both rely on the
 * transportes list filled by TransportersTick earlier in the same tick.
 */
using System;
using System.Linq;
using NumSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine.Networking;
using UnityEngine.Tilemaps;

public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Prepares, but does not start, the worker for slot i; the caller starts every thread in
    /// splitTickThreads afterwards. The flag is cleared first so the polling loop in EndTick cannot
    /// read a stale true. A thread still running from an earlier tick is joined, so two workers
    /// never share one slot. The lambda captures this call's own i, from and to, so each thread
    /// keeps its own range.
    /// </summary>
    private void StartNonTrEndTicksPartBuildingsWithThreadsCreation(int i, int from, int to)
    {
        splitTickThreadsFinished[i] = false;
        if (splitTickThreads[i] != null && splitTickThreads[i].IsAlive)
        {
            splitTickThreads[i].Join();
        }
        splitTickThreads[i] = new Thread(() => { StartNonTrEndTicksPartBuildings(i, from, to); });
        
    }

    /// <summary>
    /// Treats the building lists of all ids in NotTransportersEndTicksMultithrIds as one flat
    /// sequence and calls EndTick on the half-open range [from, to) of it; i is the flat position
    /// and countInd the number of entries handled so far. Example with list sizes 3, 4, 5 and range
    /// [5, 9): the first list is skipped and i becomes 3. The second gives ind1 = 2 and ind2 =
    /// min(4, 2 + 4 - 0) = 4, so entries 2 and 3. The third gives ind1 = 0 and ind2 = min(5, 0 + 4
    /// - 2) = 2, so entries 0 and 1, four in total.
    /// </summary>
    private void StartNonTrEndTicksPartBuildings(int ind, int from, int to)
    {
        Building building;
        List<Building> buildings = null;
        int curCount = 0, i = 0, countInd = 0;
        foreach (var id in Model.NotTransportersEndTicksMultithrIds)
        {
            if (i >= to)
                break;
            buildings = Model.CurrentData.BuildingsDict[id];
            curCount = buildings.Count;
            if (curCount == 0)
                continue;
            // The whole list lies before the slice start, so the flat position moves past it
            // without visiting anything; a list ending exactly at from is entered but yields ind1
            // == curCount and handles nothing.
            if (i + curCount < from)
            {
                i += curCount;
                continue;
            }
            // ind1 is where the slice starts inside this list (0 once the slice has begun); ind2
            // is capped both by the list end and by the entries still owed to the slice, to - from
            // - countInd.
            int ind1 = Mathf.Max(0, from - i);
            int ind2 = Mathf.Min(curCount, ind1 + to - from - countInd);
            i += ind1;
            for (var j = ind1; j < ind2; j++)
            {
                // Re-checks the live count before indexing, so a list that has become shorter than
                // ind2 ends this list's pass instead of throwing.
                if (buildings.Count <= j)
                    break;
                building = buildings[j];
                if (building == null || building.Blueprint)
                    continue;
                building.EndTick();
            }
            i += (ind2 - ind1);
            countInd += (ind2 - ind1);
        }
        // Set only after all work, so EndTick's polling loop counts this slot as done once every
        // building in its range has been handled.
        splitTickThreadsFinished[ind] = true;
    }
    /// <summary>
    /// Same slot preparation as the EndTick variant, but the worker runs ReceivedOnThisTickClear
    /// over a slice of RecievedOnThisTickClearIds.
    /// </summary>
    private void StartReceivedOnThisTickClearPartBuildingsWithThreadsCreation(int i, int from, int to)
    {
        splitTickThreadsFinished[i] = false;
        if (splitTickThreads[i] != null && splitTickThreads[i].IsAlive)
        {
            splitTickThreads[i].Join();
        }
        splitTickThreads[i] = new Thread(() => { StartReceivedOnThisTickClearPartBuildings(i, from, to); });

    }

    /// <summary>
    /// Same flat-range slicing as StartNonTrEndTicksPartBuildings, applied to the lists of
    /// RecievedOnThisTickClearIds and calling ReceivedOnThisTickClear on non-null, non-blueprint
    /// buildings.
    /// </summary>
    private void StartReceivedOnThisTickClearPartBuildings(int ind, int from, int to)
    {
        Building building;
        List<Building> buildings = null;
        int curCount = 0, i = 0, countInd = 0;
        foreach (var id in Model.RecievedOnThisTickClearIds)
        {
            if (i >= to)
                break;
            buildings = Model.CurrentData.BuildingsDict[id];
            curCount = buildings.Count;
            if (curCount == 0)
                continue;
            if (i + curCount < from)
            {
                i += curCount;
                continue;
            }
            int ind1 = Mathf.Max(0, from - i);
            int ind2 = Mathf.Min(curCount, ind1 + to - from - countInd);
            i += ind1;
            for (var j = ind1; j < ind2; j++)
            {
                if (j >= buildings.Count)
                    break;
                building = buildings[j];
                if (building == null || building.Blueprint)
                    continue;
                building.ReceivedOnThisTickClear();
            }
            i += (ind2 - ind1);
            countInd += (ind2 - ind1);
        }
        splitTickThreadsFinished[ind] = true;
    }
    /// <summary>
    /// Same slot preparation pattern, with a worker that runs DropTickStats over a slice of
    /// DropStartTickIds.
    /// </summary>
    private void StartDropTickPartBuildingsWithThreadsCreation(int i, int from, int to)
    {
        splitTickThreadsFinished[i] = false;
        if (splitTickThreads[i] != null && splitTickThreads[i].IsAlive)
        {
            splitTickThreads[i].Join();
        }
        splitTickThreads[i] = new Thread(() => { StartDropTickPartBuildings(i, from, to); });

    }

    /// <summary>
    /// Same flat-range slicing over the lists of DropStartTickIds, calling DropTickStats on each
    /// non-null, non-blueprint building in [from, to).
    /// </summary>
    private void StartDropTickPartBuildings(int ind, int from, int to)
    {
        Building building;
        List<Building> buildings = null;
        int curCount = 0, i = 0, countInd = 0;
        foreach (var id in Model.DropStartTickIds)
        {
            if (i >= to)
                break;
            buildings = Model.CurrentData.BuildingsDict[id];
            curCount = buildings.Count;
            if (curCount == 0)
                continue;
            if (i + curCount < from)
            {
                i += curCount;
                continue;
            }
            int ind1 = Mathf.Max(0, from - i);
            int ind2 = Mathf.Min(curCount, ind1 + to - from - countInd);
            i += ind1;
            for (int j = ind1; j < ind2; j++)
            {
                if (buildings.Count <= j)
                    break;
                building = buildings[j];
                if (building == null || building.Blueprint)
                    continue;
                building.DropTickStats();
            }
            i += (ind2 - ind1);
            countInd += (ind2 - ind1);
        }
        splitTickThreadsFinished[ind] = true;
    }
    /// <summary>
    /// Locks start-of-tick stats on, and ticks, the views of the transporters recorded in
    /// transportes during this tick.
    /// </summary>
    private void LockTransporterStats()
    {
        BuildingViewController buildingViewController = null;
        int c = transportes.Count;
        Transporter temp_transporter;
        Vector3Int tempCoord = Vector3Int.zero;
        int temp_int1 = 0, temp_int2 = 0, temp_int3 = 0;
        for (var i = 0; i < c; i++)
        {
            temp_transporter = transportes[i];
            if (temp_transporter.Blueprint)
                continue;
            // Hidden transporters are skipped, except tunnels, which still go on to the view
            // lookups below.
            if (!temp_transporter.NotHiddenForOptimization && !temp_transporter.IsTunnel())
                continue;
            tempCoord = temp_transporter.Coordinate;
            temp_int1 = tempCoord.z;
            temp_int2 = tempCoord.x;
            temp_int3 = tempCoord.y;
            // Coordinate z selects the map layer and x, y index the view grid on that layer; the
            // view is locked and ticked only when it exists, holds a building and is itself not
            // hidden.
            buildingViewController = Map.MapLayers[temp_int1].BuildingsObjects[temp_int2, temp_int3];
            if (buildingViewController != null && buildingViewController.Building != null && buildingViewController.NotHiddenForOptimization)
            {
                buildingViewController.LockStartTickStats();
                buildingViewController.Tick();
            }
            if (temp_transporter.IsTunnel())
            {
                // Flips between layers 0 and 1 (0 becomes 1, 1 becomes 0) to reach the tunnel's
                // view on the opposite layer at the same x, y.
                temp_int1 = 1 - temp_int1;
                buildingViewController = Map.MapLayers[temp_int1].BuildingsObjects[temp_int2, temp_int3];
                if (buildingViewController != null && buildingViewController.Building != null && buildingViewController.NotHiddenForOptimization)
                {
                    buildingViewController.LockStartTickStats();
                    buildingViewController.Tick();
                }
            }
        }
    }
    /// <summary>
    /// Sets the tick state to Tick, ticks every transporter id with TRANSPORTER first, and then
    /// snapshots view stats for this tick.
    /// </summary>
    IEnumerator TransportersTick(int step)
    {
        Model.CurTickState = TickState.Tick;
        Model.CurTickStateIsStartTick = false;
        int curStep = 0;
        bool interract;
        // transportes is rebuilt on every call; LockTransporterStats and EndTick read this list
        // later in the tick.
        transportes.Clear();
        
        if (TickWithoutDelay)
        {
            // Without delay, the whole pass runs in one frame. The inner loop walks the entire
            // accumulated list, so transporters of earlier ids are visited again; the ticked check
            // passes over those already marked ticked.
            foreach (var id in Model.TransportersBaseClassesIds)
            {
                foreach (Building tr in Model.CurrentData.BuildingsDict[id])
                {
                    transportes.Add(tr as Transporter);
                }
                foreach (Transporter tr in transportes)
                {
                    if (tr.ticked)
                        continue;
                    tr.Tick();
                }
            }
            
        }

        if (!TickWithoutDelay)
        {
            interract = true;
            // The plain TRANSPORTER list is handled first; the loop below skips that id so it is
            // not processed twice.
            List<Building> buildings = Model.CurrentData.BuildingsDict["TRANSPORTER"];
            for (var buildingInd = 0; buildingInd < buildings.Count; buildingInd++)
            {
                trBuffer = buildings[buildingInd];
                // Transporters already ticked cost no budget but are still recorded, so stats
                // locking and EndTick reach them, unless their tile is in the interacted set.
                if (trBuffer.ticked)
                {
                    interract = true;
                    if (Model.TotalInterractedTilesInTime > 0)
                    {
                        interract = !Model.InterractedInLastTicks[0].Contains(trBuffer.Coordinate);
                    }
                    if (interract)
                    {
                        transportes.Add(trBuffer as Transporter);
                    }
                }
                else
                { 
                    interract = true;
                    if (Model.TotalInterractedTilesInTime > 0)
                    {
                        interract = !Model.InterractedInLastTicks[0].Contains(trBuffer.Coordinate);
                    }
                    // Budget is one unit per unticked transporter, even one skipped for
                    // interaction, plus the recursion depth its Tick reached minus one. Example
                    // with step 50: a Tick reaching depth 4 adds 1 + 3 = 4 units. Once curStep
                    // reaches 50, the coroutine waits a frame and counts from zero again.
                    curStep++;
                    if (interract)
                    {
                        transportes.Add(trBuffer as Transporter);
                        Model.CurTransporterRecursionDepth = 0;
                        trBuffer.Tick();
                        curStep += (Model.CurTransporterRecursionDepth - 1);
                    }
                    if (curStep >= step)
                    {
                        yield return waitFrame;
                        curStep = 0;
                    }
                }

            }
            foreach (var id in Model.TransportersBaseClassesIds)
            {
                if (id == "TRANSPORTER")
                    continue;
                buildings = Model.CurrentData.BuildingsDict[id];
                for (var buildingInd = 0; buildingInd < buildings.Count; buildingInd++)
                {
                    trBuffer = buildings[buildingInd];
                    if (trBuffer.ticked)
                    {
                        interract = true;
                        if (Model.TotalInterractedTilesInTime > 0)
                        {
                            interract = !Model.InterractedInLastTicks[0].Contains(trBuffer.Coordinate);
                        }
                        if (interract)
                        {
                            transportes.Add(trBuffer as Transporter);
                        }
                    }
                    else
                    {
                        interract = true;
                        if (Model.TotalInterractedTilesInTime > 0)
                        {
                            interract = !Model.InterractedInLastTicks[0].Contains(trBuffer.Coordinate);
                        }
                        curStep++;
                        if (interract)
                        {
                            transportes.Add(trBuffer as Transporter);
                            Model.CurTransporterRecursionDepth = 0;
                            trBuffer.Tick();
                            curStep += (Model.CurTransporterRecursionDepth - 1);
                        }
                        if (curStep >= step)
                        {
                            yield return waitFrame;
                            curStep = 0;
                        }
                    }

                }
            }
            
        }
        // Marks the start of visualisation after every transporter has ticked; all the locking
        // below runs in this same frame without yielding.
        Model.TickVisualisationStartTime = Time.time;

        CheckNewPlacedItems();
        // Depends on transportes being filled above, since it visits only the transporters
        // recorded during this call.
        LockTransporterStats();
        // Snapshots start-of-tick stats on the views of the remaining building categories:
        // crafting, manipulators, trade ports, cat gates, side shops and docks.
        foreach (var id in Model.CraftingBuildingIds)
        {
            foreach (BuildingViewController viewController in Model.BuildingsViews[id])
            {
                viewController.LockStartTickStats();
            }
        }
        foreach (var id in Model.ManipulatorIds)
        {
            foreach (BuildingViewController viewController in Model.BuildingsViews[id])
            {
                viewController.LockStartTickStats();
            }
        }
        foreach (var id in Model.TradePortIds)
        {
            foreach (BuildingViewController viewController in Model.BuildingsViews[id])
            {
                viewController.LockStartTickStats();
            }
        }
        foreach (var id in Model.CatGatesIds)
        {
            foreach (BuildingViewController viewController in Model.BuildingsViews[id])
            {
                viewController.LockStartTickStats();
            }
        }
        foreach (var id in Model.SideShopIds)
        {
            foreach (BuildingViewController viewController in Model.BuildingsViews[id])
            {
                viewController.LockStartTickStats();
            }
        }
        foreach (var id in Model.DockIds)
        {
            foreach (BuildingViewController viewController in Model.BuildingsViews[id])
            {
                viewController.LockStartTickStats();
            }
        }
        // Clears the per-state flag on every recorded transporter; transporters left out of
        // transportes keep their current value.
        foreach (Transporter tr in transportes)
        {
            tr.ItemGainedOnThisStateFromBuilding = false;
        }
    }
    /// <summary>
    /// Ticks all buildings of NotTransportersTickIds and records them in notTransporters, either in
    /// one frame or spread over frames by the step budget.
    /// </summary>
    IEnumerator NotTransportersTick(int step)
    {
        // Rebuilds the delay field from delayTime on each call.
        delay = new WaitForSeconds(delayTime);
        int curStep = 0;
        
        if (TickWithoutDelay)
        {
            notTransporters.Clear();
            foreach (var id in Model.NotTransportersTickIds)
            {
                foreach (Building bld in Model.CurrentData.BuildingsDict[id])
                {
                    notTransporters.Add((Building)bld);
                }
            }
            foreach (Building bld in notTransporters)
            {
                bld.Tick();
                
            }
            
        }
        else
        {
            bool interract;
            notTransporters.Clear();
            List<Building> buildings = null;
            foreach (var id in Model.NotTransportersTickIds)
            {
                buildings = Model.CurrentData.BuildingsDict[id];
                for (var buildingInd = 0; buildingInd < buildings.Count; buildingInd++)
                {
                    trBuffer = buildings[buildingInd];
                    
                    // Every building is recorded in notTransporters, even one skipped because its
                    // tile was interacted with.
                    notTransporters.Add((Building)trBuffer);
                    interract = true;
                    if (Model.TotalInterractedTilesInTime > 0)
                    {
                        interract = !Model.InterractedInLastTicks[0].Contains(trBuffer.Coordinate);
                    }
                    if (interract)
                    {
                        trBuffer.Tick();
                        // Only buildings that are actually ticked count toward the budget; because
                        // the test is an equality, a step of zero or less never yields.
                        curStep++;
                        if (curStep == step)
                        {
                            yield return waitFrame;
                            curStep = 0;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets the tick state to EndTick, clears received state, end-ticks transporters and other
    /// buildings, then updates reserved research and the displayed research progress.
    /// </summary>
    IEnumerator EndTick(int step)
    {
        Model.CurTickState = TickState.EndTick;
        Model.CurTickStateIsStartTick = false;
        // Zeppelins are end-ticked first, before any building.
        foreach (Zeppelin zep in Model.CurrentData.Zeppelins)
        {
            zep.EndTick();
        }
        if (!Model.GlobalData.MultiThreading)
        {
            foreach (var id in Model.RecievedOnThisTickClearIds)
            {
                foreach (Building bld in Model.CurrentData.BuildingsDict[id])
                {
                    bld.ReceivedOnThisTickClear();
                }
            }
        }
        else
        {
            bool allThreadsFinished;
            int allRecieverClearCount = 0, curInd = 0, curCount;
            foreach (var id in Model.RecievedOnThisTickClearIds)
            {
                allRecieverClearCount += Model.CurrentData.BuildingsDict[id].Count;
            }

            curInd = 0;
            // Chunk size is the integer quotient by SplitStartTicks, and the last slot takes the
            // remainder; the slot count comes from splitTickThreadsFinished.Count. Example with 10
            // buildings, SplitStartTicks 3 and three slots: the ranges are [0, 3), [3, 6) and [6,
            // 10).
            curCount = (allRecieverClearCount / SplitStartTicks);
            for (var i = 0; i < splitTickThreadsFinished.Count - 1; i++)
            {
                StartReceivedOnThisTickClearPartBuildingsWithThreadsCreation(i, curInd, curInd + curCount);
                curInd += curCount;
            }
            StartReceivedOnThisTickClearPartBuildingsWithThreadsCreation(splitTickThreadsFinished.Count - 1, curInd, allRecieverClearCount);
            // Threads are started only here, after every slot has received a fresh thread.
            foreach (var th in splitTickThreads)
                th.Start();
            allThreadsFinished = false;
            // Polls the finished flags once per frame. The yield sits inside the loop, so at least
            // one frame passes even if every worker is already done.
            while (!allThreadsFinished)
            {
                allThreadsFinished = true;
                for (var j = 0; j < splitTickThreads.Count; j++)
                {
                    allThreadsFinished = allThreadsFinished && splitTickThreadsFinished[j];
                }
                yield return waitFrame;
            }
        }
        // Without delay, every non-blueprint transporter and end-ticking building is end-ticked
        // straight from the building lists, not from transportes.
        if (TickWithoutDelay)
        {
            Building temp;
            List<Building> tempList;
            foreach (var id in Model.TransportersBaseClassesIds)
            {
                tempList = Model.CurrentData.BuildingsDict[id];
                for (var ind = 0; ind < tempList.Count; ind++)
                {
                    temp = tempList[ind];
                    if (!temp.Blueprint)
                    {
                        temp.EndTick();
                    }
                }
            }
            foreach (var id in Model.NotTransportersEndTicksIds)
            {
                tempList = Model.CurrentData.BuildingsDict[id];
                for (var ind = 0; ind < tempList.Count; ind++)
                {
                    temp = tempList[ind];
                    if (!temp.Blueprint)
                    {
                        temp.EndTick();
                    }
                }
            }
        }
        else
        {
            int curStep = 0, i;
            // Uses transportes from TransportersTick, so transporters left out there for
            // interaction are not end-ticked here, and endTicked passes over those already
            // handled. The full recursion depth counts toward the budget here, whereas
            // TransportersTick subtracts one.
            for (i = 0; i < transportes.Count; i++)
            {
                trBuffer = transportes[i];
                if (trBuffer != null && !trBuffer.endTicked && !trBuffer.Blueprint)
                {
                    Model.CurTransporterRecursionDepth = 0;
                    trBuffer.EndTick();
                    curStep += Model.CurTransporterRecursionDepth;
                    if (curStep >= step)
                    {
                        yield return waitFrame;
                        curStep = 0;
                    }
                }
            }
            List<Building> buildings;
            if (!Model.GlobalData.MultiThreading)
            {
                Building bld;
                buildings = null;
                foreach (var id in Model.NotTransportersEndTicksIds)
                {
                    buildings = Model.CurrentData.BuildingsDict[id];
                    for (int bldInd = 0; bldInd < buildings.Count; bldInd++)
                    {
                        bld = buildings[bldInd];
                        if (bld == null || bld.Blueprint)
                            continue;
                        bld.EndTick();
                        curStep++;
                        if (curStep == step)
                        {
                            yield return waitFrame;
                            curStep = 0;
                        }
                    }
                }
            }
            else
            {
                int allEndTicksCount = 0, curInd = 0, curCount;
                foreach (var id in Model.NotTransportersEndTicksMultithrIds)
                {
                    allEndTicksCount += Model.CurrentData.BuildingsDict[id].Count;
                }
                bool allThreadsFinished;
                curInd = 0;
                // Same slicing as for the receive-clear pass: integer quotient per slot, and the
                // remainder goes to the last slot.
                curCount = (allEndTicksCount / SplitStartTicks);
                for (var j = 0; j < splitTickThreadsFinished.Count - 1; j++)
                {
                    StartNonTrEndTicksPartBuildingsWithThreadsCreation(j, curInd, curInd + curCount);
                    curInd += curCount;
                }
                StartNonTrEndTicksPartBuildingsWithThreadsCreation(splitTickThreadsFinished.Count - 1, curInd, allEndTicksCount);
                foreach (var th in splitTickThreads)
                    th.Start();
                Building bld = null;
                buildings = null;
                // With step set to 0, curStep == step never holds after the increment, so the
                // buildings kept on this thread are all end-ticked in this frame while the workers
                // run.
                step = 0;
                foreach (var id in Model.NotTransportersEndTicksNonMultithrIds)
                {
                    buildings = Model.CurrentData.BuildingsDict[id];
                    for (var bldInd = 0; bldInd < buildings.Count; bldInd++)
                    {
                        bld = buildings[bldInd];
                        if (bld == null || bld.Blueprint)
                            continue;
                        bld.EndTick();
                        curStep++;
                        if (curStep == step)
                        {
                            yield return waitFrame;
                            curStep = 0;
                        }
                    }
                }
                // Waits frame by frame until every worker slot has set its finished flag.
                allThreadsFinished = false;
                while (!allThreadsFinished)
                {
                    allThreadsFinished = true;
                    for (var j = 0; j < splitTickThreads.Count; j++)
                    {
                        allThreadsFinished = allThreadsFinished && splitTickThreadsFinished[j];
                    }
                    yield return waitFrame;
                }
            }
            
        }
        int activeResearchCount = 0;
        // The break leaves only the inner loop, so activeResearchCount counts ids that have at
        // least one lab crafting, not labs; it is only compared with zero.
        foreach (var id in Model.ReseachLabsIds)
        {
            foreach (Building bld in Model.CurrentData.BuildingsDict[id])
            {
                if ((bld as ResearchLab).CraftInProgress)
                {
                    activeResearchCount++;
                    break; 
                }
            }
        }
        if (activeResearchCount == 0)
        {
            Model.CurrentData.ReservedResearch = 0;
        }
        // When reserved research is at or below 0.01 and a current research id is set, reserved
        // research is zeroed. The shown progress is then taken from the matching research, or
        // otherwise from the upgrade with that id.
        if (Model.CurrentData.ReservedResearch <= 0.01f && Model.CurrentData.CurrentResearchId.Length > 0)
        {
            Model.CurrentData.ReservedResearch = 0;
            float tempProgress = 0;
            var researchField = Model.CurrentData.Researches.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
            if (researchField != null)
                tempProgress = researchField.CurResearchProgress;
            else
                tempProgress = Model.CurrentData.Upgrades.Find(i => i.Id == Model.CurrentData.CurrentResearchId).CurResearchProgress;
            Model.CurrentResearchVisualValue = tempProgress;
        }
        // Yields null once more before ending, so the coroutine finishes on the next frame.
        yield return null;
    }


    /// <summary>
    /// Ticks building views only while the scene is not being destroyed and the game scene is
    /// active.
    /// </summary>
    IEnumerator ViewsTick(int step)
    {
        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            BuildingViewController controller;
            bool interract;
            if (TickWithoutDelay)
            {
                foreach (var id in Model.ViewsTicksIds)
                {
                    foreach (BuildingViewController bld in Model.BuildingsViews[id])
                    {
                        controller = bld;
                        if (controller == null)
                            continue;
                        controller.Tick();
                    }
                }
            }
            else
            {
                int curStep = 0;
                controller = null;
                List<BuildingViewController> buildings = null;
                foreach (var id in Model.ViewsTicksIds)
                {
                    buildings = Model.BuildingsViews[id];
                    for (var viewInd = 0; viewInd < buildings.Count; viewInd++)
                    {
                        controller = buildings[viewInd];        
                        // The delayed path ticks only visible views bound to a non-blueprint
                        // building; only ticked views count toward the step budget, which uses the
                        // same equality test as the other phases.
                        if (controller != null &&
                            controller.NotHiddenForOptimization &&
                            controller.Building != null &&
                            !controller.Building.Blueprint)
                        {
                            interract = true;
                            if (Model.TotalInterractedTilesInTime > 0)
                            {
                                interract = false;
                                if (controller.Building != null)
                                {
                                    interract = !Model.InterractedInLastTicks[0].Contains(controller.Building.Coordinate);
                                }
                            }
                            if (interract)
                            {
                                controller.Tick();
                                curStep++;
                                if (curStep == step)
                                {
                                    yield return waitFrame;
                                    curStep = 0;
                                }
                            }
                        }
                    }
                }
            }
        }

        yield return null;
    }

    /// <summary>
    /// End-ticks building views under the same scene conditions and budget rules as ViewsTick.
    /// </summary>
    IEnumerator ViewsEndTick(int step)
    {
        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            BuildingViewController controller;
            bool interract;
            if (TickWithoutDelay)
            {
                // The fast path end-ticks every view in the lists with no null, visibility or
                // blueprint checks.
                foreach (var id in Model.ViewsEndTicksIds)
                {
                    foreach (BuildingViewController bld in Model.BuildingsViews[id])
                    {
                        controller = bld;
                        controller.EndTick();
                    }
                }
            }
            else
            {
                int curStep = 0;
                controller = null;
                List<BuildingViewController> buildings = null;
                foreach (var id in Model.ViewsEndTicksIds)
                {
                    buildings = Model.BuildingsViews[id];
                    for (var viewInd = 0; viewInd < buildings.Count; viewInd++)
                    {
                        controller = buildings[viewInd];
                        // Requires InitedWithBuilding, rather than a null check on Building,
                        // before Building.Blueprint is read.
                        if (controller.NotHiddenForOptimization && controller.InitedWithBuilding && !controller.Building.Blueprint)
                        {
                            interract = true;
                            if (Model.TotalInterractedTilesInTime > 0)
                            {
                                interract = false;
                                if (controller.Building != null)
                                {
                                    interract = !Model.InterractedInLastTicks[0].Contains(controller.Building.Coordinate);
                                }
                            }
                            if (interract)
                            {
                                controller.EndTick();
                                curStep++;
                                if (curStep == step)
                                {
                                    yield return waitFrame;
                                    curStep = 0;
                                }
                            }
                        }
                    }
                }
            }
        }

        yield return null;
    }

    /// <summary>
    /// Raises OnDayNightChanged only on a transition. The event receives the new state (!night)
    /// before the cached flag is flipped to match Logic.IsNight().
    /// </summary>
    private void NightUpdate()
    {
        if (night != Logic.IsNight())
        {
            Model.OnDayNightChanged.Invoke(!night);
            night = !night;
        }
    }
}
