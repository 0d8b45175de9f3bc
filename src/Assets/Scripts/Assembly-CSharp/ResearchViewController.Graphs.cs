/*
 * Builds the stats panel of graph buttons and draws factory statistics as moving-average line
 * graphs that share one vertical scale. RedrawStats creates one button group per cat or item stat
 * name and packs the remaining stats into groups of twelve. It then sizes the panel and recolours
 * the legend through RedrawLegend. RedrawGraphs either computes window means and the shared range
 * on the calling thread and places the segments directly, or starts RedrawGraphsOverTime. That
 * coroutine runs RecalcMinMaxGraph and then RedrawGraphForAsync on worker threads, and each worker
 * sets its threadsFinished flag. Update then copies the buffered positions, rotations and widths
 * onto the segments through UpdateGrpahsFromThreads.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using NumSharp;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Threading;
using System.Linq;	
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

public partial class ResearchViewController : ActiveComponent
{
    /// <summary>
    /// Without force, nothing happens while the Stats panel is inactive; with force the method runs
    /// and hides Stats again at the end. Buttons are built once per FactoryStats key, because
    /// CreatedKeys records each key, so repeated calls only redo visibility and layout.
    /// </summary>
    public void RedrawStats(bool force = false)
    {
        if (!force)
        {
            if(!Stats.gameObject.activeSelf)
            return;

            Stats.gameObject.SetActive(true);
        }
        // The three type buckets are made on first use, and the literal keys "OTHER", "CATS" and
        // "ITEMS" index them everywhere below.
        if (StatsGroupsByType == null)
        {
            StatsGroupsByType = new Dictionary<string, List<RectTransform>>();
            StatsGroupsByType.Add("OTHER", new List<RectTransform>());
            StatsGroupsByType.Add("CATS", new List<RectTransform>());
            StatsGroupsByType.Add("ITEMS", new List<RectTransform>());
            
            StatsGroupsGridsByType = new Dictionary<string, Dictionary<GameObject, Transform>>();
            StatsGroupsGridsByType.Add("OTHER", new Dictionary<GameObject, Transform>());
            StatsGroupsGridsByType.Add("CATS", new Dictionary<GameObject, Transform>());
            StatsGroupsGridsByType.Add("ITEMS", new Dictionary<GameObject, Transform>());
        }
        
        // The prototype is switched on so that clones are made from an active object; it is
        // switched off again after the layout.
        graphGroupPrototype.gameObject.SetActive(true);
        
        foreach (var stat in Model.CurrentData.FactoryStats)
        {
            // The group name comes from the key: "A_B_C" gives "A_B", while both "A_B" and "A"
            // give "A".
            string[] statNameParths = stat.Key.Split('_');
            // если есть профиль то надо убрать третью часть от ключа
            string statName = statNameParths[0];
            if (statNameParths.Length == 3)
            {
                statName += "_" + statNameParths[1];
            }

            if (!CreatedKeys.Contains(stat.Key))
            {
                
                if (Logic.IsCat(statName) || Logic.IsItem(statName))
                {
                    // The first key seen for a name creates the group. That group's own
                    // GraphBtnPrototype becomes the button for this key and is kept in StatsObj as
                    // the template for later keys of the same name.
                    if (!StatsGroups.ContainsKey(statName))
                    {
                        GameObject statsCatGroup = UnityUtils.CloneUIElement(graphGroupPrototype.gameObject);
                        GameObject StatsGrid = statsCatGroup.transform.Find("StatsGrid").Find("GraphBtnPrototype").gameObject;
                        StatsObj.Add(statName, StatsGrid);
                        StatsGroups.Add(statName, statsCatGroup);
                        
                        
                        
                        if (Logic.IsCat(statName))
                        {
                            // New cat groups go right after CatsBtn, shifted by the number of cat
                            // groups already placed, so they keep creation order. For example,
                            // with CatsBtn at index 4 and two groups already there, the new group
                            // lands at index 7.
                            statsCatGroup.transform.SetSiblingIndex(CatsBtn.transform.GetSiblingIndex() + 1 + StatsGroupsByType["CATS"].Count);
                            RectTransform rotTrans = statsCatGroup.GetComponent<RectTransform>();
                            StatsGroupsByType["CATS"].Add(rotTrans);
                            StatsGroupsGridsByType["CATS"].Add(rotTrans.gameObject,statsCatGroup.transform.Find("StatsGrid"));
                        }
                        else
                        {
                            RectTransform rotTrans = statsCatGroup.GetComponent<RectTransform>();
                            // Item groups are ordered the same way, counting from the
                            // ItemsCategory header.
                            statsCatGroup.transform.SetSiblingIndex(ItemsCategory.transform.GetSiblingIndex() + 1 + StatsGroupsByType["ITEMS"].Count);
                            StatsGroupsByType["ITEMS"].Add(rotTrans);
                            StatsGroupsGridsByType["ITEMS"].Add(rotTrans.gameObject,statsCatGroup.transform.Find("StatsGrid"));
                        }

                        // The group's Select toggle is kept in StatGroupsToggles and mapped in
                        // GraphsInToggle to the stat keys whose buttons sit in this group. The
                        // listener passes the toggle itself to StatToggleValueChanged.
                        var groupToggle = statsCatGroup.transform.Find("Select").GetComponent<Toggle>();
                        StatGroupsToggles.Add(groupToggle);

                        groupToggle.onValueChanged.AddListener((a) => {
                            StatToggleValueChanged(groupToggle);
                        });
                        GraphsInToggle.Add(groupToggle, new List<string>());
                        GraphsInToggle[groupToggle].Add(stat.Key);
                        CreatedKeys.Add(stat.Key);
                        
                        InitStat(stat.Key, StatsGrid);
                        statsCatGroup.gameObject.name = statName;
                    }
                    else if (!CreatedKeys.Contains(stat.Key))
                    {
                        // A later key with an existing group name clones that group's template
                        // button and is added to the list under the same toggle.
                        GameObject StatsGrid = UnityUtils.CloneUIElement(StatsObj[statName]);
                        
                        GraphsInToggle[StatsGroups[statName].transform.Find("Select").GetComponent<Toggle>()].Add(stat.Key);
                        InitStat(stat.Key, StatsGrid);
                        CreatedKeys.Add(stat.Key);
                    }
                }
                // это блок создания категорий
                else
                {
                    // otherStatsLines counts the keys placed so far, and integer division by 12
                    // picks the group. The first twelve keys go to "OTHER_0", and the thirteenth
                    // (counter value 12) opens "OTHER_1". Both branches below increment the
                    // counter, so every such key advances it by one.
                    int categorySize = 12; // 12 на 12 - совпадает с дизаином
                    string name = "OTHER_" + (otherStatsLines / categorySize);
                    if (!StatsGroups.ContainsKey(name))
                    {
                        GameObject statsCatGroup = UnityUtils.CloneUIElement(graphGroupPrototype.gameObject);
                        GameObject StatsGrid = statsCatGroup.transform.Find("StatsGrid").Find("GraphBtnPrototype").gameObject;
                        StatsObj.Add(name, StatsGrid);
                        StatsGroups.Add(name, statsCatGroup);
                        statsCatGroup.transform.SetSiblingIndex(GeneralBtn.transform.GetSiblingIndex() + 1 + StatsGroupsByType["OTHER"].Count);
                        
                        RectTransform rotTrans = statsCatGroup.GetComponent<RectTransform>();
                        StatsGroupsByType["OTHER"].Add(rotTrans);
                        
                        StatsGroupsGridsByType["OTHER"].Add(rotTrans.gameObject, statsCatGroup.transform.Find("StatsGrid"));

                        // These groups hide their Select toggle and are never added to
                        // StatGroupsToggles or GraphsInToggle.
                        statsCatGroup.transform.Find("Select").GetComponent<Toggle>().gameObject.SetActive(false);
                        CreatedKeys.Add(stat.Key);
                        InitStat(stat.Key, StatsGrid);
                        otherStatsLines++;
                    }
                    else if (!CreatedKeys.Contains(stat.Key))
                    {
                        otherStatsLines++;
                        GameObject StatsGrid = UnityUtils.CloneUIElement(StatsObj[name]);
                        
                        InitStat(stat.Key, StatsGrid);
                        CreatedKeys.Add(stat.Key);
                    }

                    graphGroupPrototype.gameObject.SetActive(false);
                }

                
            }


        }

        // Rows counts visible rows in units of the prototype's height, and a half-height group
        // counts as 0.5.
        float Rows = 0;

        float Height = defaultHeightForStats;
        var prototypeSizeDelta = graphGroupPrototype.sizeDelta;

        foreach (var row in StatsGroupsByType["OTHER"])
        {
            row.gameObject.SetActive(showOthersStats);
            if (showOthersStats)
            {
                Rows += 1;
            }

            // childCount here includes the template button. A grid with six or fewer children gets
            // half the prototype height: with a prototype 200 high, the row becomes 100 high and
            // adds only 0.5 to Rows.
            if (StatsGroupsGridsByType["OTHER"][row.gameObject].childCount <= 6)
            {
                row.sizeDelta = new Vector2(prototypeSizeDelta.x, prototypeSizeDelta.y/2);
                if (showOthersStats)
                {
                    Rows -= 0.5f;
                }
            }
            else
            {
                row.sizeDelta = new Vector2(prototypeSizeDelta.x, prototypeSizeDelta.y);
            }
        }

        foreach (var catRow in StatsGroupsByType["CATS"])
        {
            catRow.gameObject.SetActive(showCatsStats);
            if (showCatsStats)
            {
                Rows += 1;
            }

            if (StatsGroupsGridsByType["CATS"][catRow.gameObject].childCount <= 6)
            {
                catRow.sizeDelta = new Vector2(prototypeSizeDelta.x, prototypeSizeDelta.y/2);
                if (showCatsStats)
                {
                    Rows -= 0.5f;
                }
            }
            else
            {
                catRow.sizeDelta = new Vector2(prototypeSizeDelta.x, prototypeSizeDelta.y);
            }
        }
        
        foreach (var itemRow in StatsGroupsByType["ITEMS"])
        {
            // An item group is shown only if its object name appears in some item category whose
            // Id is in ActiveItemsStatsCetegories. The first matching category is enough.
            bool shouldSetActive = false;
            foreach (var itemCategory in StaticData.ItemCategories)
            {
                if(itemCategory.Items.Contains(itemRow.name) && ActiveItemsStatsCetegories.Contains(itemCategory.Id))
                {
                    shouldSetActive = true;
                    break;
                }
            }

            itemRow.gameObject.SetActive(showItemsStats & shouldSetActive);
            if (showItemsStats)
            {
                
                Rows += 1;
            }

            if (StatsGroupsGridsByType["ITEMS"][itemRow.gameObject].childCount <= 6)
            {
                itemRow.sizeDelta = new Vector2(prototypeSizeDelta.x, prototypeSizeDelta.y/2);
                if (showItemsStats)
                {
                    Rows -= 0.5f;
                }
            }
            else
            {
                itemRow.sizeDelta = new Vector2(prototypeSizeDelta.x, prototypeSizeDelta.y);
            }
        }

        // The ITEMS header's height and one layout spacing are added only while item stats are
        // shown.
        if(showItemsStats)
            Height += ItemsCategory.rect.height + ((HorizontalOrVerticalLayoutGroup) graphPanelGroup).spacing;
        
        
        // Each row takes the prototype height plus spacing. For example, a base of 100, a row
        // height of 50, spacing of 10 and Rows of 2.5 give 100 + 60 × 2.5 = 250.
        Height += (graphGroupPrototype.rect.height + ((HorizontalOrVerticalLayoutGroup) graphPanelGroup).spacing) * Rows;

        graphPanelRect.sizeDelta = new Vector2(graphPanelRect.rect.width, Height);

        ItemsCategory.gameObject.SetActive(showItemsStats);
        dirtyStatsPosition = true;
        graphGroupPrototype.gameObject.SetActive(false);
        
        RedrawLegend();
        
        if(force)
            Stats.gameObject.SetActive(false);
    }

    /// <summary>
    /// Index i ties together activeGraphs[i], activeColors[i], Graphs[i] and Legends[i]. The legend
    /// pool only grows, and entries beyond the active count are hidden rather than destroyed.
    /// </summary>
    private void RedrawLegend()
    {
        for (int i = 0; i < activeGraphs.Count; i++)
        {
            // A button is matched when its GameObject name equals the stat key. Keys with no
            // matching button get no colour.
            GameObject go = ChooseGraphButtons.Find((gb) => gb.name == activeGraphs[i]);
            if (go != null)
            {
                go.gameObject.transform.Find("GraphColor").gameObject.SetActive(true);
                go.gameObject.transform.Find("GraphColor").gameObject.GetComponent<Image>().color = activeColors[i];
                // This relies on Graphs having a segment list at index i, and RedrawGraph creates
                // one for each active graph.
                foreach (var graph in Graphs[i])
                {
                    graph.GetComponent<Image>().color = activeColors[i];
                }
            }
        }
        
        
        legendProrotype.gameObject.SetActive(true);
        // With three active graphs and one legend, dif is 2 and two clones are made. A zero or
        // negative dif makes none.
        int dif = (activeGraphs.Count - Legends.Count);
        for (int i = 0; i < dif; i++)
        {
            GameObject go = UnityUtils.CloneUIElement(legendProrotype.gameObject);
            Legends.Add(go);
        }
        
        legendProrotype.gameObject.SetActive(false);
        
        
        for (int i = 0; i < activeGraphs.Count; i++)
        {
            Legends[i].gameObject.SetActive(true);
            
            Legends[i].gameObject.transform.Find("Image").gameObject.GetComponent<Image>().color = activeColors[i];
            // The legend label is looked up under the stat key followed by "_STAT_LEGEND".
            Legends[i].gameObject.transform.Find("Text").gameObject.GetComponent<TMP_Text>().text = Localization.TextResources.GetString(activeGraphs[i] + "_STAT_LEGEND", true);
        }

        for (int i = activeGraphs.Count; i < Legends.Count; i++)
        {
            Legends[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Computes a moving average of width window over FactoryStats[key] into meanInWindow[key]. The
    /// first entry averages the first window samples, then each later sample adds one entry, giving
    /// Count − window + 1 entries. With window 3 and values [1, 2, 3, 4], the means are [2, 3]. The
    /// key's min and max are folded into the shared maxSum and minSum, and threadsFinished[id] is
    /// set at the end.
    /// </summary>
    void RecalcMinMaxGraph(string key, int id = 0)
    {
        var graph = Model.CurrentData.FactoryStats[key];
            int localWindow = window;

            // For quality stats, a sample that is NaN or whose absolute value is below 0.01 counts
            // as missing, and the average covers only the present samples. With window 3 and
            // values [0, 4, 6], the sum is 10 over 2 samples, so the mean is 5.
            bool isQuality = key == "QUALITY_CRAFTED" ||
                             key == "QUALITY_SOLD" ||
                             key.Contains("_QUALITY") ||
                             key.Contains("_SOLDQUALITY");

            float CurrentSum = 0;
            
            if (!isQuality)
            {
                // The first window samples are read here, so the series needs at least window
                // entries.
                for (int i = 0; i < window; i++)
                {
                    CurrentSum += graph[i];
                }
            }
            else
            {
                localWindow = 0;
                for (int i = 0; i < window; i++)
                {
                    if(float.IsNaN(graph[i]) || Mathf.Abs(graph[i]) < 0.01f)
                        continue;
                    
                    CurrentSum += graph[i];
                    localWindow++;
                }
            }

            // The list and the min entry for each key are created once and then cleared and reused
            // on every run.
            if(!meanInWindow.ContainsKey(key))
            {
                meanInWindow.TryAdd(key, new List<double>());
                minValuesInGraph.TryAdd(key, 0);
            }
            meanInWindow[key].Clear();
            minValuesInGraph[key] = 0;

            // Starting both bounds at 0 keeps zero inside the range. Means running from 5 to 8
            // still leave min at 0.
            float max = 0;
            float min = 0;

            if (localWindow > 0)
            {
                meanInWindow[key].Add(CurrentSum / localWindow);
                max = (float)CurrentSum / localWindow;
                min = (float)CurrentSum / localWindow;
            }
            else
            {
                meanInWindow[key].Add(0);
            }

            for (int i = window; i < graph.Count; i++)
            {
                if (!isQuality)
                {
                    CurrentSum -= graph[i - window];
                    CurrentSum += graph[i];
                }
                else
                {
                    // NaN fails both tests, so NaN samples never enter or leave the sum, which
                    // matches the initial pass. A sample leaves the count when its absolute value
                    // exceeds 0.01; a sample enters only when it is above 0.01.
                    if (Mathf.Abs(graph[i - window]) > 0.01f)
                    {
                        CurrentSum -= graph[i - window];
                        localWindow--;
                    }

                    if (graph[i] > 0.01f)
                    {
                        localWindow++;
                        CurrentSum += graph[i];
                    }
                }

                // A window with no present samples records a mean of 0, which also pulls max and
                // min toward 0.
                if (localWindow > 0)
                {
                    float currentSumChecked = CurrentSum;
                    meanInWindow[key].Add(currentSumChecked / localWindow);
                    max = Mathf.Max(max, currentSumChecked / localWindow);
                    min = Mathf.Min(min, currentSumChecked / localWindow);
                }
                else
                {
                    meanInWindow[key].Add(0);
                    max = Mathf.Max(max, 0);
                    min = Mathf.Min(min, 0);
                }

            }

            // With normalization, each mean becomes (v − newMin) / (max − newMin), where newMin is
            // min capped at 0. For min 0 and max 8, a mean of 4 becomes 0.5. When both max and
            // newMin are within 0.001 of zero, every entry is set to 0. The reported range is then
            // exactly 0 to 1.
            if (normalization)
            {
                var newMin = Mathf.Min(0, min);
                for (int i = 0; i < meanInWindow[key].Count; i++)
                {
                    if (Mathf.Abs(max) > 0.001f || Mathf.Abs(newMin) > 0.001f)
                    {
                        meanInWindow[key][i] = (meanInWindow[key][i] - newMin) / (max - newMin);
                    }
                    else
                    {
                        meanInWindow[key][i] = 0;
                    }
                }

                max = 1f;
                min = 0;
            }
            else
            {
                // Without normalization, both bounds are widened by 10% so the line does not touch
                // the edges; a negative min becomes more negative.
                max *= 1.1f;
                min *= 1.1f;
            }

            // These bounds accumulate over every graph processed since the caller reset them to
            // the int.MinValue and int.MaxValue sentinels.
            maxSum = Mathf.Max(max, maxSum);
            minSum = Mathf.Min(min, minSum);
       
        // The synchronous caller leaves id at 0.
        if(threadsFinished.Count > id)
            threadsFinished[id] = true;
    }
    
    void RecalcMinMaxGraphs()
    {
        foreach (var key in activeGraphs)
        {
            RecalcMinMaxGraph(key);
        }
    }

    /// <summary>
    /// Places one segment between each pair of neighbouring means in world space. The segment sits
    /// at the midpoint, is rotated by the angle of the pair and is sized to their distance. The ind
    /// parameter is not read.
    /// </summary>
    void RedrawGraph(string key,int ind = 0)
    {
        bool world = false;
        // Corners are computed once for the false entry and then reused from WorldGrpahRects. The
        // code treats entries 0, 1 and 2 as bottom-left, top-left and top-right.
        if(!WorldGrpahRects.ContainsKey(world))
            WorldGrpahRects.Add(world, Helper.GetWorldCorners(GraphsRects[world]));
        corners = WorldGrpahRects[world];
        double widthGraph = corners[2].x - corners[1].x;
        // This is the horizontal step per mean. A width of 600 with 120 means gives 5 units per
        // step.
        widthGraph /= meanInWindow[key].Count;
        
        double heightGraph = corners[1].y - corners[0].y;
        // This is the vertical scale per value unit. A height of 300 with a range of −10 to 50
        // gives 5 units per value.
        heightGraph /= (maxSum - minSum);

        // One root object and segment list is created for each missing active graph until the
        // counts match. Each list gets as many segments as the current key has means. Max and
        // MaxBack are moved to the end so they draw above the lines.
        while (Graphs.Count < activeGraphs.Count)
        {
            Graphs.Add(new List<RectTransform>());
            GraphsGo.Add(new List<GameObject>());
            var go = new GameObject(key);
            go.transform.SetParent(GraphsRects[world].transform);
            MaxBack.transform.SetAsLastSibling();
            Max.transform.SetAsLastSibling();
            GraphRoots.Add(go.transform);
            
            for (int i = 0; i < meanInWindow[key].Count; i++)
            {
                GameObject graphElementGo = Instantiate(Logic.GetPrefab("UI/GraphLine"));
                graphElementGo.transform.SetParent(go.transform);
                graphElementGo.transform.localScale = Vector3.one;
                Graphs.LastItem().Add(graphElementGo.GetComponent<RectTransform>());
                GraphsGo.LastItem().Add(graphElementGo);
            }
        }

        // The zero line sits |minSum| × scale above the bottom edge, so with minSum −10 and 5
        // units per value it is 50 units up. A zero range gives NaN or infinity here, and the line
        // then falls back to the bottom edge.
        var zerozero = corners[0].y + heightGraph * Mathf.Abs(minSum);
        if (double.IsNaN(zerozero))
            zerozero = corners[0].y;
        if (double.IsInfinity(zerozero))
            zerozero = corners[0].y;
        ZeroLines[world].transform.position = new Vector3(ZeroLines[world].transform.position.x, (float) zerozero, 0);

        // Multiplies localScale.x of this transform and each ancestor up to, but not including,
        // the child of the root. The result converts a world-space length into sizeDelta units,
        // and it stays 1 when this object is a direct child of the root.
        float globalScale = 1;
        Transform point = this.transform;
        while (point.parent != point.root)
        {
            globalScale *= point.localScale.x;
            point = point.parent;
        }

        int graphNumber = activeGraphs.FindIndex((i) => i == key);
        Vector3 a = Vector3.zero;
        Vector3 b = Vector3.zero;
        Vector2 gridSize = Vector2.zero;

        var vals = meanInWindow[key];
        var grph = Graphs[graphNumber];
        float wg = (float) widthGraph;
        
        // Segment i joins vals[i] to vals[i + 1], with i running up to Count − 3. Points are
        // measured from the bottom-left corner, with y equal to (value − minSum) × scale.
        for (int i = 0; i < vals.Count - 2; i++)
        {
            var line = grph[i];
            a = new Vector3(wg * i, (float) (heightGraph * (vals[i] - minSum)), 0);
            if (float.IsNaN(a.x))
            {
                a.x = 0;
            }

            if (float.IsNaN(a.y))
            {
                a.y = 0;
            }

            b = new Vector3(wg * i + wg, (float) (heightGraph * (vals[i + 1] - minSum)), 0);
            if (float.IsNaN(b.x))
            {
                b.x = 0;
            }

            if (float.IsNaN(b.y))
            {
                b.y = 0;
            }

            // The midpoint becomes the segment's position. An infinite y is replaced by the full
            // graph height, which puts the segment at the top edge.
            Vector3 dif = (a + b) * 0.5f;
            if (float.IsInfinity(dif.y))
                dif.y = corners[1].y - corners[0].y;
            line.transform.position = dif + corners[0];
            Quaternion newRot = Quaternion.Euler(0, 0, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
            Quaternion rot = line.transform.rotation;
            // The rotation is written only when the z or y quaternion component changes by more
            // than 0.05, which avoids tiny writes.
            if (Math.Abs(newRot.z - rot.z) > 0.05f || Math.Abs(newRot.y - rot.y) > 0.05f)
            {
                line.transform.rotation = newRot;
            }
            
            
            gridSize = line.sizeDelta;
            float targetSizeDelta = (a - b).magnitude / globalScale;
            // The width is written only when it changes by more than 0.5 units.
            if (Mathf.Abs(targetSizeDelta - gridSize.x) > 0.5f)
            {
                gridSize.x = targetSizeDelta;
                line.sizeDelta = gridSize;
            }
        }
        
        if(threadsFinished.Count > graphNumber)
            threadsFinished[graphNumber] = true;
    }

    /// <summary>
    /// A running flag stops overlapping runs. Phase one computes means and the shared range on
    /// threads; phase two computes segment placement on threads into buffers that Update later
    /// applies.
    /// </summary>
    IEnumerator RedrawGraphsOverTime()
    {
        if (redrawGraphsOvertimeRunning)
        {
            yield break;
        }
        redrawGraphsOvertimeRunning = true;
        // Both bounds are reset to sentinels, so any graph that reports a value replaces them.
        maxSum = int.MinValue;
        minSum = int.MaxValue;

        // Thread slots and flags are allocated once, MaxGraphStatsShow of each. The loops below
        // index them by graph position, so the active count must not exceed that setting.
        if (graphThreads.Count == 0)
        {
            for (int i = 0; i < StaticData.Settings.MaxGraphStatsShow; i++)
            {
                graphThreads.Add(null);
                threadsFinished.Add(false);
            }
        }
        
        int iter = 0;
        foreach (var key in activeGraphs)
        {
            // The flag is cleared before the thread starts, and any previous thread in the same
            // slot is joined first so that one slot never has two running workers.
            threadsFinished[iter] = false;
            if (graphThreads[iter] != null)
            {
                if(graphThreads[iter].IsAlive)
                    graphThreads[iter].Join();
            }
            // iter keeps changing after Start, so the lambda captures these per-iteration copies
            // instead.
            int bufId = iter;
            string bufKey = key;
            
                graphThreads[iter] = new Thread(() =>
                {
                    RecalcMinMaxGraph(bufKey, bufId);
                });
                graphThreads[iter].Start();
            
            iter++;
        }

        // Unused slots are marked finished so the wait loop below can end.
        for (int i = activeGraphs.Count; i < StaticData.Settings.MaxGraphStatsShow; i++)
        {
           threadsFinished[i] = true;
        }

        yield return new WaitForEndOfFrame();

        bool allThreadsFinished = false;
        // Polls once per frame until every flag is true.
        while (!allThreadsFinished)
        {
            allThreadsFinished = true;
            for (int i = 0; i < threadsFinished.Count; i++)
            {
                allThreadsFinished = allThreadsFinished && threadsFinished[i];
            }
            yield return new WaitForEndOfFrame();
        }
        // A max still at the sentinel means no graph reported a value, and 1 is used instead.
        if (maxSum == int.MinValue)
        {
            maxSum = 1;
        }
        // Caps minSum at −10% of max to leave a margin below zero; a max of 50 forces minSum to −5
        // or lower.
        minSum = Mathf.Min(maxSum * -0.1f, minSum);
        
        // The label undoes the 10% padding, so a padded max of 55 is shown as 50.
        float maxSumText = maxSum;
        if (!normalization)
        {
            maxSumText /= 1.1f;
        }

        // Data that is flat at zero gets a default range of −0.1 to 1.
        if (Mathf.Abs(maxSum) < 0.001f && Mathf.Abs(minSum) < 0.001f)
        {
            minSum = -0.1f;
            maxSum = 1f;
            maxSumText = 1f;
        }
        
        iter = 0;
       
        bool world = false;
        // This reuses the corners cached by RedrawGraph. This path is taken only after segment
        // lists exist, which RedrawGraph creates.
        corners = WorldGrpahRects[world];
        double heightGraph = corners[1].y - corners[0].y;
        heightGraph /= (maxSum - minSum);

        var zerozero = corners[0].y + heightGraph * Mathf.Abs(minSum);
        if (double.IsNaN(zerozero))
            zerozero = corners[0].y;
        if (double.IsInfinity(zerozero))
            zerozero = corners[0].y;
        ZeroLines[world].transform.position = new Vector3(ZeroLines[world].transform.position.x, (float) zerozero, 0);

        // The field is set here, not a local, because the worker threads read it.
        globalScale = 1;
        Transform point = this.transform;
        while (point.parent != point.root)
        {
            globalScale *= point.localScale.x;
            point = point.parent;
        }

        // The per-key buffers are created before each worker starts, so workers only write into
        // dictionaries that already exist.
        positionsFromThreads.Clear();   
        rotationsFromThreads.Clear();   
        sizeDeltasFromThreads.Clear();
        
        foreach (var key in activeGraphs)
        {
            threadsFinished[iter] = false;
            if (graphThreads[iter] != null)
            {
                if(graphThreads[iter].IsAlive)
                    graphThreads[iter].Join();
            }
            int bufId = iter;
            string bufKey = key;
            
            positionsFromThreads.Add(bufKey, new Dictionary<int, Vector3>());
            rotationsFromThreads.Add(bufKey, new Dictionary<int, Quaternion>());
            sizeDeltasFromThreads.Add(bufKey, new Dictionary<int, float>());
            
             
            graphThreads[iter] = new Thread(() =>
            {
                RedrawGraphForAsync(bufKey, bufId);
            });
            
            graphThreads[iter].Start();
            
            iter++;
        }

        // While any flag is false, UpdateGrpahsFromThreads returns early, so buffers are applied
        // only after this phase is complete.
        allThreadsFinished = false;
        while (!allThreadsFinished)
        {
            allThreadsFinished = true;
            for (int i = 0; i < threadsFinished.Count; i++)
            {
                allThreadsFinished = allThreadsFinished && threadsFinished[i];
            }
            yield return new WaitForEndOfFrame();
        }

        // Rounds to two decimals, so 12.3456 becomes 1234.56, then 1235, then 12.35.
        maxSumText = Mathf.Round(maxSumText * 100) / 100;
        Max.text = Localization.TextResources.GetString("MAX_GRAPH_VALUE", true) + " " + maxSumText.ToString();

        AbsZeroLine.transform.SetAsLastSibling();

        
        // Waits one more frame before allowing a new run.
        yield return null;
        redrawGraphsOvertimeRunning = false;
    }

    private void Update()
    {
        // Applies results buffered by the worker threads on the main thread every frame.
        UpdateGrpahsFromThreads();
    }

    /// <summary>
    /// Does nothing while any flag is false or nothing is buffered. Otherwise it applies positions,
    /// rotations and widths in three passes over the buffered keys. Clearing the buffers at the end
    /// makes each batch apply only once.
    /// </summary>
    void UpdateGrpahsFromThreads()
    {
       if (threadsFinished.Contains(false))
           return;
       List<string> updated = positionsFromThreads.Keys.ToList();
       if(updated.Count == 0) 
           return;
       foreach (var key in updated)
        {
            // A buffered key that is no longer active, or that has no segment list yet, is
            // skipped.
            int graphNumber = activeGraphs.FindIndex((i) => i == key);
            if (graphNumber != -1)
            {
                if (GraphsGo.Count > graphNumber)
                {
                    List<Pair<int, Vector3>> updatedPositions = new List<Pair<int, Vector3>>();
                    // Entries are taken from grpahIds in order, up to the smaller of its length
                    // and the buffer's size. Each value is used both as the buffer key and as the
                    // segment index.
                    for (int i = 0; i < Mathf.Min(grpahIds.Count, positionsFromThreads[key].Count); i++)
                    {
                        updatedPositions.Add(new Pair<int, Vector3>(grpahIds[i], positionsFromThreads[key][grpahIds[i]]));
                    }

                    foreach (var pos in updatedPositions)
                    {
                        // A position is written only when it moves by more than 0.1 units, which
                        // is a squared distance of 0.01.
                        if ((GraphsGo[graphNumber][pos.First].transform.position - pos.Second).sqrMagnitude > 0.01f)
                        {
                            GraphsGo[graphNumber][pos.First].transform.position = pos.Second;
                        }
                    }
                }
            }

        }
        
        foreach (var key in updated)
        {
            int graphNumber = activeGraphs.FindIndex((i) => i == key);
            if (graphNumber != -1)
            {
                if (GraphsGo.Count > graphNumber)
                {
                    List<Pair<int, Quaternion>> updatedRotations = new List<Pair<int, Quaternion>>();
                    for (int i = 0; i < Mathf.Min(grpahIds.Count, rotationsFromThreads[key].Count); i++)
                    {
                        updatedRotations.Add(new Pair<int, Quaternion>(grpahIds[i], rotationsFromThreads[key][grpahIds[i]]));
                    }
                    foreach (var rot in updatedRotations)
                    {
                        Quaternion angles = GraphsGo[graphNumber][rot.First].transform.rotation;
                        // Uses the same rotation threshold of 0.05 on the z and y components as
                        // RedrawGraph.
                        if (Math.Abs(rot.Second.z - angles.z) > 0.05f ||Math.Abs(rot.Second.y - angles.y) > 0.05f)
                        {
                            GraphsGo[graphNumber][rot.First].transform.rotation = rot.Second;
                        }
                    }
                }
            }

        }
        
        foreach (var key in updated)
        {
            int graphNumber = activeGraphs.FindIndex((i) => i == key);
            if (graphNumber != -1)
            {
                if (GraphsGo.Count > graphNumber)
                {
                    List<Pair<int, float>> newSizeDeltas = new List<Pair<int, float>>();
                    for (int i = 0; i < Mathf.Min(grpahIds.Count, sizeDeltasFromThreads[key].Count); i++)
                    {
                        newSizeDeltas.Add(new Pair<int, float>(grpahIds[i], sizeDeltasFromThreads[key][grpahIds[i]]));
                    }

                    foreach (var sizeDelta in newSizeDeltas)
                    {
                        Vector2 graphSizeDelta = Graphs[graphNumber][sizeDelta.First].sizeDelta;
                        // The width threshold here is 0.25 units, while the synchronous path uses
                        // 0.5.
                        if (Mathf.Abs(sizeDelta.Second - graphSizeDelta.x) > 0.25f)
                        {
                            Graphs[graphNumber][sizeDelta.First].sizeDelta = new Vector2(sizeDelta.Second, graphSizeDelta.y); 
                        }
                    }
                }
            }
        }
        
        positionsFromThreads.Clear();   
        rotationsFromThreads.Clear();   
        sizeDeltasFromThreads.Clear();
    }
    
    
    /// <summary>
    /// Uses the same geometry as RedrawGraph but only computes values, storing each segment's
    /// position, width and rotation in the buffers under its index. Returns early when the key has
    /// no means, and stops writing when the key's buffer is gone. The finished flag is still set in
    /// that case.
    /// </summary>
    void RedrawGraphForAsync(string key,int ind = 0)
    {
        if (!meanInWindow.ContainsKey(key))
        {
            return;
        }
        bool world = false;
        // Reads the cached corners and the globalScale field set by the coroutine before these
        // threads start.
        corners = WorldGrpahRects[world];
        double widthGraph = corners[2].x - corners[1].x;
        if (!meanInWindow.ContainsKey(key))
        {
            return;
        }
        widthGraph /= meanInWindow[key].Count;
        
        double heightGraph = corners[1].y - corners[0].y;
        heightGraph /= (maxSum - minSum);

        // The flag index comes from the key's position in activeGraphs, which matches the slot the
        // coroutine assigned in the same order.
        int graphNumber = activeGraphs.FindIndex((i) => i == key);
        Vector3 a = Vector3.zero;
        Vector3 b = Vector3.zero;
        Vector2 gridSize = Vector2.zero;

        if (!meanInWindow.ContainsKey(key))
        {
            return;
        }
        var vals = meanInWindow[key];
        float wg = (float) widthGraph;
        
        for (int i = 0; i < vals.Count - 2; i++)
        {
            a = new Vector3(wg * i, (float) (heightGraph * (vals[i] - minSum)), 0);
            if (float.IsNaN(a.x))
            {
                a.x = 0;
            }

            if (float.IsNaN(a.y))
            {
                a.y = 0;
            }

            b = new Vector3(wg * i + wg, (float) (heightGraph * (vals[i + 1] - minSum)), 0);
            if (float.IsNaN(b.x))
            {
                b.x = 0;
            }

            if (float.IsNaN(b.y))
            {
                b.y = 0;
            }

            Vector3 dif = (a + b) * 0.5f;
            if (float.IsInfinity(dif.y))
                dif.y = corners[1].y - corners[0].y;
            
            if (!positionsFromThreads.ContainsKey(key)) 
                break;

            positionsFromThreads[key][i] = dif + corners[0];
            
            if (!sizeDeltasFromThreads.ContainsKey(key)) 
                break;
            
            // The width is the world distance divided by globalScale, as in the synchronous path.
            sizeDeltasFromThreads[key][i] = (a - b).magnitude / globalScale;
            
            Quaternion newRot = Quaternion.Euler(0, 0, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg);
            
            if (!rotationsFromThreads.ContainsKey(key)) 
                break;
            rotationsFromThreads[key][i] = newRot;
        }
        
        if(threadsFinished.Count > graphNumber)
            threadsFinished[graphNumber] = true;

    }
    
    
    /// <summary>
    /// The threaded coroutine runs only when requested, when this object is active, when
    /// MultiThreading is on and when every active graph already has segments. Otherwise everything
    /// runs here, and that path also builds any missing segments, so the first draw of a new graph
    /// is synchronous.
    /// </summary>
    private void RedrawGraphs(bool redrawOverTimeIfPossible = true)
    {
        if (redrawOverTimeIfPossible && gameObject.activeSelf)
        {
            if (Model.GlobalData.MultiThreading && Graphs.Count >= activeGraphs.Count)
            {
                StartCoroutine(RedrawGraphsOverTime());
                return;
            }
        }
        
        // Resets the bounds to sentinels before RecalcMinMaxGraphs folds in every active graph.
        maxSum = int.MinValue;
        minSum = int.MaxValue;
        RecalcMinMaxGraphs();

        if (maxSum == int.MinValue)
        {
            maxSum = 1;
        }

        // Leaves a bottom margin of 10% of max, as the coroutine does.
        minSum = Mathf.Min(maxSum * -0.1f, minSum);


        float maxSumText = maxSum;
        if (!normalization)
        {
            maxSumText /= 1.1f;
        }

        if (Mathf.Abs(maxSum) < 0.001f && Mathf.Abs(minSum) < 0.001f)
        {
            minSum = -0.1f;
            maxSum = 1f;
            maxSumText = 1f;
        }

        // Segments are placed only after the shared range is final, because each uses maxSum and
        // minSum.
        foreach (var key in activeGraphs)
        {
            RedrawGraph(key);
        }

        maxSumText = Mathf.Round(maxSumText * 100) / 100;
        // The label shows the unpadded max rounded to two decimals.
        Max.text = Localization.TextResources.GetString("MAX_GRAPH_VALUE", true) + " " + maxSumText.ToString();

        AbsZeroLine.transform.SetAsLastSibling();
    }
}
