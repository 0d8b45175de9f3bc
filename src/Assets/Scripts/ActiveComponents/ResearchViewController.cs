/*
 * Builds and drives the research tree screen. InitResearchTree clones a prototype button for each
 * non-hidden research and each global-progress point, places them on a grid scaled to the content
 * rect, and draws line and slider connections to their requirements. The connection dictionaries,
 * keyed "id_requirement", are shared with UpdateConnections, which in tutorial or scenario games
 * shows only the lines reachable from allowed researches. OnACEnabled subscribes to model events
 * and runs the build, and OnACDisabled removes those listeners. SetCurrentResearch rebuilds the
 * research queue so that prerequisites come before their target, or an upgrade comes after its
 * parent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;

public partial class ResearchViewController : ActiveComponent
{
	/// <summary>
	/// Builds the whole tree once. The flag is set before any work is done, so later calls return
	/// at once until the flag is cleared again.
	/// </summary>
	public void InitResearchTree()
	{
		if (needToReInitTree)
			return;
		this.AddResearch.isOn = Model.CurrentData.AddBadResearchers;
		// The prototype is switched on so its clones start active. It is switched off again once
		// every clone exists.
		ButtonPrototypeResearch.gameObject.SetActive(true);
		needToReInitTree = true;
		float researchXMax = 0;
		float researchYMax = 0;
		float researchYMin = 0;
		int columns;
		// Old lines and buttons are removed with DestroyImmediate, so they are gone at once rather
		// than at the end of the frame, before the new set is built.
		foreach (var c in _connections)
		{
			if (c.Value != null)
			{
				GameObject.DestroyImmediate(c.Value.gameObject);
			}
		}
		_connections.Clear();
		foreach (var cube in ResearchBtns)
			GameObject.DestroyImmediate(cube.gameObject);
		ResearchBtns.Clear();
		foreach (var r in Model.CurrentData.Researches)
		{
			if (!r.Hidden)
			{
				var go = UnityUtils.CloneUIElement(this.ButtonPrototypeResearch.gameObject);
				var btn = go.GetComponent<ResearchButton>();
				btn.Init(r);
				// In tutorial or scenario games a button is still made for every non-hidden
				// research. Only the allowed ones widen the grid bounds, so the layout fits that
				// subset.
				if (Model.IsTutorial || Model.IsScenario)
				{
					if (Model.CurrentData.AllowedResearchesInScenario.Contains(r.Id))
					{
						researchXMax = Mathf.Max(researchXMax, r.ResearchX);
						researchYMax = Mathf.Max(researchYMax, r.ResearchY);
						researchYMin = Mathf.Min(researchYMin, r.ResearchY);
					}
				}
				else
				{
					researchXMax = Mathf.Max(researchXMax, r.ResearchX);
					researchYMax = Mathf.Max(researchYMax, r.ResearchY);
					researchYMin = Mathf.Min(researchYMin, r.ResearchY);
				}
				ResearchBtns.Add(btn);
				btn.OnSelected.AddListener((x) => OnSelected(x));
				btn.OnPointerEntered.AddListener(() =>
				{
					LinesUpdate();
				});
				// Leaving a button clears the highlight on every button, not just the one left.
				btn.OnPointerExited.AddListener(() =>
				{
					LinesUpdate();
					foreach (var rBtn in ResearchBtns)
						rBtn.HighlightCube(false, false);
				});
			}
		}
		
		foreach (var cube in GlobalProgressPointButtons)
			GameObject.DestroyImmediate(cube.gameObject);
		GlobalProgressPointButtons.Clear();
		foreach (var r in Model.CurrentData.GlobalProgress)
		{
			var go = UnityUtils.CloneUIElement(this.ButtonPrototypeResearch.gameObject);
			var btn = go.AddComponent<GlobalProgressPointButton>();
			// The clone carries the prototype's ResearchButton, which is removed so only the
			// GlobalProgressPointButton stays. Destroy takes effect at the end of the frame.
			UnityEngine.GameObject.Destroy(btn.gameObject.transform.GetComponent<ResearchButton>());
			GlobalProgressPointButtons.Add(btn);
			btn.Init(r);
			btn.gameObject.name = r.Id;
			btn.OnGPSelected.AddListener((x) => OnSelected(x));
		}
		
		// Extra rows below the lowest research hold the global-progress row, which is placed at
		// researchYMax - researchYMin. Example: research Y from 0 to 4 gives a max of 5.5, 6.5
		// rows in all, and a row step of -height/6.5.
		researchYMax += 1.5f;
		columns = 8;

		// World width of one button. Quarters of it are used as offsets below.
		float square_fill = Helper.GetWorldRect(this.ButtonPrototypeResearch.gameObject.GetComponent<RectTransform>()).size.x;
		// The content is reset to its default size before measuring, so the column width comes
		// from the default width and not from a previous build.
		this.content.sizeDelta = this.defaultSize;
		
		Rect viewportWorldSize = Helper.GetWorldRect(this.content);
		float pie = viewportWorldSize.size.x / columns;
		Vector2 size = this.defaultSize;
		// Local content width grows with the furthest column. Example: a default width of 1600
		// over 8 columns gives 200 per column, and a max X of 11 gives a width of 2400.
		float bigSquareSize = size.x / columns;
		size.x = bigSquareSize * (researchXMax + 1);
		researchXMax = Mathf.Min(researchXMax, columns);
		this.content.sizeDelta = size;
		this.content.transform.localPosition = new Vector3(0, this.content.transform.localPosition.y);
		
		//Lines
		float pieY = - viewportWorldSize.size.y / (researchYMax - researchYMin + 1);

		// Index i follows the same non-hidden order as the first loop, so each research gets back
		// its own button. Positions are added to the clone's inherited position, and pieY is
		// negative, so higher Y goes down. Example: X 2, pie 100 and square_fill 80 move the
		// button 220 to the right.
		int i = 0;
		foreach (var r in Model.CurrentData.Researches)
		{
			if (!r.Hidden)
			{
				ResearchBtns[i].Init(r);
				ResearchBtns[i].name = r.Id;
				ResearchBtns[i].transform.position += new Vector3(pie * (r.ResearchX) + square_fill / 4, pieY * (r.ResearchY - researchYMin));
				++i;
			}
		}
		
		i = 0;
		foreach (var r in Model.CurrentData.GlobalProgress)
		{
			// Every point sits on the bottom row. Minor points are drawn at half size and moved a
			// quarter button right and down.
			float biasX = pie * r.PositionX + square_fill / 4;
            float biasY = pieY * (researchYMax - researchYMin);
            if (!r.Major)
            {
                biasX += square_fill / 4;
                biasY -= square_fill / 4;
                GlobalProgressPointButtons[i].transform.localScale = Vector3.one * 0.5f;
            }
			GlobalProgressPointButtons[i].transform.position += new Vector3(biasX, biasY);
			++i;
		}

		i = 0;
		var oneSize = Helper.GetWorldRect(this.ButtonPrototypeResearch.gameObject.GetComponent<RectTransform>());
		foreach (var r in Model.CurrentData.Researches)
		{
			if (!r.Hidden)
			{
				foreach (var s in r.Requirements)
				{
					// Empty requirement ids are skipped. So are requirements without a button,
					// such as hidden researches, because lookup uses the object name set above.
					if (s.Length > 0)
					{
						Vector3 fromPos = ResearchBtns[i].transform.position;
						
						var toBtn = ResearchBtns.Find((ResearchButton b) => { return b.gameObject.name == s; });
						if (toBtn == null)
						{
							continue;
						}
						
						Vector3 toPos = toBtn.transform.position;
						
						fromPos.z = 0;
						toPos.z = 0;
						GameObject connection = GameObject.Instantiate(Logic.GetPrefab("UI/StatLine"));
						connection.transform.SetParent(this.ConnectionsContainer.transform);
						connection.transform.localScale = Vector3.one;
						// The line is centred between the two buttons, offset by half a button
						// width right and half its height down. Its length is the world distance
						// divided by the root scale, to turn it into local sizeDelta units, and it
						// is rotated by atan2 of the gap.
						connection.transform.position = (fromPos + toPos + new Vector3(oneSize.width, -oneSize.height)) * 0.5f;
		
						var connectionRect = connection.GetComponent<RectTransform>();
						Vector2 connectionSize = connectionRect.sizeDelta;
						connectionSize.x = (fromPos - toPos).magnitude / base.gameObject.transform.root.localScale.x;
						connectionRect.sizeDelta = connectionSize;
		
						connection.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(toPos.y - fromPos.y, toPos.x - fromPos.x) * Mathf.Rad2Deg);
						
						// The same Image is stored under both key orders, so either end can find
						// it. Dictionary.Add throws on a repeated key, so the reverse key is
						// skipped when a research lists itself.
						_connections.Add(r.Id + "_" + s, connection.GetComponent<Image>());
						if (s != r.Id)
						{
							_connections.Add(s + "_" + r.Id, connection.GetComponent<Image>());
						}
					}
				}
				++i;
			}
		}
		
		// Slider bars, their texts and their handles are rebuilt from scratch along with the
		// lines.
		foreach (var c in globalProgresses)
		{
			if (c.Value != null)
			{
				GameObject.DestroyImmediate(c.Value.gameObject);
			}
		}
		globalProgresses.Clear();
		foreach (var c in globalProgressesTexts)
		{
			if (c.Value != null)
			{
				GameObject.DestroyImmediate(c.Value.gameObject);
			}
		}
		globalProgressesTexts.Clear();
		foreach (var c in globalProgressesHandles)
		{
			if (c.Value != null)
			{
				GameObject.DestroyImmediate(c.Value.gameObject);
			}
		}
		globalProgressesHandles.Clear();

		i = 0;
		foreach (var r in Model.CurrentData.GlobalProgress)
		{
			Vector3 fromPos = GlobalProgressPointButtons[i].transform.position;
			++i;

			// Only major points that name a requirement get a bar. The bar is shortened by one
			// button width so it spans the gap between the buttons. All three dictionaries are
			// keyed by the requirement id, so two bars with the same requirement would collide on
			// Add.
			if (r.Major && !string.IsNullOrEmpty(r.Requirement))
			{
                var s = r.Requirement;
				var toBtn = GlobalProgressPointButtons.Find((GlobalProgressPointButton b) => { return b.gameObject.name == s; });
				if (toBtn == null)
				{
					continue;
				}
				
				Vector3 toPos = toBtn.transform.position;
				
				fromPos.z = 0;
				toPos.z = 0;
				GameObject connection = GameObject.Instantiate(Logic.GetPrefab("UI/GlobalProgressBar"));
				connection.transform.SetParent(this.ConnectionsContainer.transform);
				connection.transform.localScale = Vector3.one;
				connection.transform.position = 0.5f * (fromPos + toPos + new Vector3(oneSize.width, -oneSize.height));
		
				var connectionRect = connection.GetComponent<RectTransform>();
				Vector2 connectionSize = connectionRect.sizeDelta;
				connectionSize.x = ((fromPos - toPos).magnitude - square_fill) / base.gameObject.transform.root.localScale.x;
				connectionRect.sizeDelta = connectionSize;
				connection.GetComponentInChildren<HoverGlobalProgressionBatHelper>().Init(r, connection);

                globalProgresses.Add(r.Requirement, connection.GetComponent<Slider>());
                globalProgressesTexts.Add(r.Requirement, connection.GetComponentInChildren<TMP_Text>());
                globalProgressesHandles.Add(r.Requirement, connection.transform.Find("SlideArea").transform.Find("Handle").gameObject);
			}
		}

		ButtonPrototypeResearch.gameObject.SetActive(false);
		
        // Each build adds another listener that calls ReInit when factory stats change.
        Model.OnFactoryStatsChanged.AddListener(() =>
		{
            ReInit(false);
		});
		ReInit(false);
		
		// Scenario and tutorial games hide any line not reachable from an allowed research.
		if (Model.IsTutorial || Model.IsScenario)
		{
			UpdateConnections();
		}
	}

	/// <summary>
	/// Hides every research line, marks as visible each edge reachable from an allowed research,
	/// then applies the result. Only the "id_requirement" keys are set, but the reverse keys share
	/// the same Image, so every line is covered.
	/// </summary>
	private void UpdateConnections()
	{
		connectionVisible.Clear();
		foreach (var r in Model.CurrentData.Researches)
		{
			if (!r.Hidden)
			{
				foreach (var s in r.Requirements)
				{
					if (s.Length > 0)
					{
						connectionVisible.Add(r.Id + "_" + s, false);
					}
				}
			}
		}
		
		foreach (var r in Model.CurrentData.Researches)
		{
			if (!r.Hidden && Model.CurrentData.AllowedResearchesInScenario.Contains(r.Id))
			{
				UpdateConnectionFrom(r);
			}
		}
		
		foreach (var a in connectionVisible)
		{
			if (_connections.ContainsKey(a.Key))
			{
				_connections[a.Key].gameObject.SetActive(a.Value);
			}
		}
	}
	
	/// <summary>
	/// Walks requirements depth-first, marking each edge visible. An edge already marked true is
	/// not walked again, which stops repeat visits. An id with no entry in connectionVisible, such
	/// as one from a hidden research, ends the walk there.
	/// </summary>
	private void UpdateConnectionFrom(BuildingData b)
	{
		foreach (var s in b.Requirements)
		{
			if (s.Length > 0)
			{
				string c = b.Id + "_" + s;
				bool visible;
				if (connectionVisible.TryGetValue(c, out visible) && !visible)
				{
					connectionVisible[c] = true;
					
					BuildingData b2 = Logic.GetAllResearches().Find(i => i.Id == s);
					if (b2 != null)
						UpdateConnectionFrom(b2);
				}
			}
		}
	}

	private void UpdateStoryCounter()
	{
		// The new-story marker shows only when comics are waiting and the story view is closed.
		ToStoryNew.gameObject.SetActive(Model.CurrentData.ComicsesAvialable.Count > 0 && !StoryView.gameObject.activeSelf);
		NewComicsesQuantity.text = Model.CurrentData.ComicsesAvialable.Count.ToString();
	}

	/// <summary>
	/// When nothing is selected, the selection is restored from the saved current research id
	/// (except in the editor).
	/// </summary>
	protected override void OnACEnabled()
	{
		GC.Collect();
		base.OnACEnabled();
		if (Model.SelectedResearch == null && SelectedGp == null && !Model.IsEditor && !string.IsNullOrEmpty(Model.CurrentData.CurrentResearchId))
		{
			Model.SelectedResearch = Model.CurrentData.Researches.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
			UpdateSelectedUpgrade();
		}

		UpdateStoryCounter();

		StatsLock.gameObject.SetActive(true);
		if (Model.IsEditor)
		{
			StatsLock.Key = "LOCKED_IN_EDITOR";
		}
		HostelLock.gameObject.SetActive(!Model.IsEditor);
		TavernLock.gameObject.SetActive(!Model.IsEditor);
		
		Model.WindowOpened = true;
		Model.OnWindowOpened.Invoke("RESEARCH_TREE");
		base.gameObject.SetActive(true);
		RedrawStats(false);
		RedrawResearchPauseBtn();
		// These listeners are removed in OnACDisabled. The tree is built before the first Redraw
		// so the buttons exist.
		Model.PointToReseaechAdded.AddListener(ResearchOrPointsChanged);
		Model.OnSimulationTick.AddListener(Redraw);
		InitResearchTree();
		Redraw();
		ResearchOrPointsChanged();
		if (DormitoryView.gameObject.activeSelf)
		{
			DormitoryView.ForceRedraw();
		}
		if (Model.IsEditor)
		{
			OpenResearch();
		}
		if (Model.CurrentData.GameType != "CAMPAIGN")
			ToStoryBtn.gameObject.SetActive(false);
		
		// Clears stale hover and selection state on every button when the tree is visible again.
		if (ResearchTree.gameObject.activeSelf)
		{
			ResearchBtns.ForEach(b => b.SelectedBool = false);
			ResearchBtns.ForEach(b => b.Hovered.gameObject.SetActive(false));
			ResearchBtns.ForEach(b => b.ForceRedraw());
			GlobalProgressPointButtons.ForEach(b => b.ForceRedraw());
			LinesUpdate();
			foreach (var rBtn in ResearchBtns)
				rBtn.HighlightCube(false, true);
		}

		if (SelectedGp == null)
		{
			this.Milestones.gameObject.SetActive(false);
		}
		
		if (TradingView.gameObject.activeSelf)
		{
			TradingView.ForceRedraw();
		}
		if (RoutesController.gameObject.activeSelf)
		{
			RoutesController.ForceRedraw();
		}
	}
	
	/// <summary>
	/// Removes the tick and research-point listeners added when the view was enabled.
	/// </summary>
	protected override void OnACDisabled()
	{
		Model.OnSimulationTick.RemoveListener(Redraw);
		Model.PointToReseaechAdded.RemoveListener(ResearchOrPointsChanged);
        base.OnACDisabled();
		
		Model.WindowOpened = false;
		
		RoutesController.ClearDragZeppelin();

		if (DormitoryView.gameObject.activeSelf)
		{
			DormitoryView.DismissRemoveContainer.gameObject.SetActive(false);
		}

		base.gameObject.SetActive(false);
    }
	
	private void AddAllToQueue()
    {
    }

    /// <summary>
    /// Marks research as started this tick, can empty the queue, clears the research on every lab
    /// building, and zeroes the reserved and displayed progress.
    /// </summary>
    private void StopResearch(bool deleteQueue = true)
    {
		Model.ResearchStartedThisTick = true;
        if (deleteQueue)
        {
			Model.CurrentData.ResearchQueue.Clear();
        }

        foreach (var id in Model.ReseachLabsIds)
        {
            foreach (var b in Model.CurrentData.BuildingsDict[id])
            {
                (b as ResearchLab).ClearResearch();
            }
        }
        
        Model.CurrentData.ReservedResearch = 0;
        
        Model.CurrentResearchVisualValue = 0;
    }

    /// <summary>
    /// C# prefers an overload with no omitted optional parameters, so a call with one argument
    /// lands here. It always discards the old queue.
    /// </summary>
    private void SetCurrentResearch(string id)
	{
		SetCurrentResearch(id, true);
	}

    private void SetCurrentResearch(string id, bool deleteCurrentQueue = true)
    {
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		// The old queue is copied before StopResearch clears it, so its buttons can be redrawn at
		// the end.
		var oldQueue = new List<string>();
        if (deleteCurrentQueue)
        {
	        foreach (var newQueueItem in Model.CurrentData.ResearchQueue)
	        {
		        oldQueue.Add(newQueueItem);
	        }
            StopResearch();
            Model.ResearchStartedThisTick = true;
        }
        var upgrade = StaticData.BuildingsUpgrades.Find(i => i != null && i.Id == id);
        // For an upgrade, the parent research is queued first by recursion, and then the upgrade
        // id is added after it. The inner call sees an already empty queue, so only this call
        // redraws the old items.
        if (upgrade != null)
        {
            SetCurrentResearch(upgrade.ParentId, deleteCurrentQueue);
            Model.CurrentData.ResearchQueue.Add(id);
            Model.CurrentData.CurrentResearchId = Model.CurrentData.ResearchQueue[0];
            
            var r = Model.CurrentData.Researches.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
            if (r == null)
            {
                var upg = Model.CurrentData.Upgrades.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
                Model.CurrentResearchVisualValue = upg.CurResearchProgress;
            }
            else
            {
                Model.CurrentResearchVisualValue = r.CurResearchProgress;
            }
            
            var button = ResearchBtns.Find(i => i != null && i.gameObject.name == upgrade.ParentId);
			button.ForceRedraw();
			foreach (var queueItem in Model.CurrentData.ResearchQueue)
			{
				button = ResearchBtns.Find(i => i != null && i.gameObject.name == queueItem);
				if (button != null)
				{
					button.ForceRedraw();
				}
				else
				{
					var queueUpgrade = StaticData.BuildingsUpgrades.Find(i => i.Id == queueItem);
					button = ResearchBtns.Find(i => i != null && i.gameObject.name == queueUpgrade.ParentId);
					button.ForceRedraw();
				}
			}
			foreach (var oldItem in oldQueue)
			{
				button = ResearchBtns.Find(i => i != null && i.gameObject.name == oldItem);
				if (button != null)
				{
					button.ForceRedraw();
				}
				else
				{
					var queueUpgrade = StaticData.BuildingsUpgrades.Find(i => i != null && i.Id == oldItem);
					button = ResearchBtns.Find(i => i.gameObject.name == queueUpgrade.ParentId);
					button.ForceRedraw();
				}
			}
			return;
        }
        // Breadth-first walk over requirements, with the list used as a queue. Each visit moves
        // the id to the end of revOrder, so a prerequisite reached by several paths lands after
        // everything that needs it. Example: C needs B and A, and B needs A; the visits go C, B,
        // A, A, giving [C,B,A], which is reversed to A,B,C.
        var stack = new List<string>();
        stack.Add(id);
        var revOrder = new List<string>();
        while (stack.Count > 0)
        {
            var cur = stack[0];
            stack.RemoveAt(0);

            var e = Model.CurrentData.Researches.Find(i =>
            {
                return (i != null && i.Id == cur);
            });
            if (e == null)
            {
                continue;
            }

            // Outside scenarios, an already researched or hidden entry ends the walk there. In
            // scenarios, researched entries are not queued, but their requirements are still
            // walked.
            if (Model.CurrentData.GameType != "SCENARIO" && !e.IsResearched() && !e.Hidden)
            {
                if (revOrder.Contains(cur))
                {
                    revOrder.Remove(cur);
				}
                revOrder.Add(cur);
                foreach (var i in e.Requirements)
                {
                    stack.Add(i);
                }
            } else if (Model.CurrentData.GameType == "SCENARIO" && !e.Hidden)
            {
                if (revOrder.Contains(cur))
                {
                    revOrder.Remove(cur);
				}

				if (!e.IsResearched())
					revOrder.Add(cur);
                foreach (var i in e.Requirements)
                {
                    stack.Add(i);
                }
            }
        }
        revOrder.Reverse();
        // Ids already queued are kept where they are. A research whose unlock objective is not
        // found in StaticData.Objectives is left out.
        foreach (var i in revOrder)
        {
            if (!Model.CurrentData.ResearchQueue.Contains(i))
            {
                var findResearch = Model.CurrentData.Researches.Find(j => j.Id == i);
                if (!string.IsNullOrEmpty(findResearch.UnlockObjective))
                {
                    var obj = StaticData.Objectives.Find(o => o.Id == findResearch.UnlockObjective);
                    if (obj == null) continue;
                }
                
                Model.CurrentData.ResearchQueue.Add(i);
            }
        }
        
        // When the head of the queue changes, the current id and displayed progress follow it.
        // Research is unpaused and the target is selected.
        if (Model.CurrentData.ResearchQueue.Count > 0)
        {
            if (Model.CurrentData.CurrentResearchId != Model.CurrentData.ResearchQueue[0])
            {
                Model.CurrentData.CurrentResearchId = Model.CurrentData.ResearchQueue[0];
            
                var r = Model.CurrentData.Researches.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
                if (r == null)
                {
                    var upg = Model.CurrentData.Upgrades.Find(i => i.Id == Model.CurrentData.CurrentResearchId);
                    Model.CurrentResearchVisualValue = upg.CurResearchProgress;
                }
                else
                {
                    Model.CurrentResearchVisualValue = r.CurResearchProgress;
                }
            }
            
            Model.CurrentData.ResearchPaused = false;
            RedrawResearchPauseBtn();
            OnSelected(Model.CurrentData.Researches.Find(b => b.Id == id));
            ResearchOrPointsChanged();
            var res = Model.CurrentData.Researches.Find(b => b.Id == Model.CurrentData.ResearchQueue[0]);
			if (res == null)
			{
				Model.CurrentResearchVisualValue = Model.CurrentData.Upgrades.Find(b => b.Id == Model.CurrentData.ResearchQueue[0]).CurResearchProgress;
			}
			else
			{
				Model.CurrentResearchVisualValue = res.CurResearchProgress;
			}
        }
        else
        {
            // Nothing left to research, for example when the target is already done, so all labs
            // are cleared.
            StopResearch();
        }
        
		// Buttons for new and old queue items are redrawn. An upgrade id has no button of its own,
		// so its parent's button is redrawn instead.
		foreach (var queueItem in Model.CurrentData.ResearchQueue)
		{
			var queueBtn = ResearchBtns.Find(i => i.gameObject.name == queueItem);
			if (queueBtn != null)
			{
				queueBtn.ForceRedraw();
			}
			else
			{
				var queueUpgrade = StaticData.BuildingsUpgrades.Find(i => i.Id == queueItem);
				queueBtn = ResearchBtns.Find(i => i.gameObject.name == queueUpgrade.ParentId);
				queueBtn.ForceRedraw();
			}
		}
		foreach (var oldItem in oldQueue)
		{
			var oldBtn = ResearchBtns.Find(i => i.gameObject.name == oldItem);
			if (oldBtn != null)
			{
				oldBtn.ForceRedraw();
			}
			else
			{
				var oldQueueUpgrade = StaticData.BuildingsUpgrades.Find(i => i.Id == oldItem);
				oldBtn = ResearchBtns.Find(i => i.gameObject.name == oldQueueUpgrade.ParentId);
				oldBtn.ForceRedraw();
			}
		}
	}
}
