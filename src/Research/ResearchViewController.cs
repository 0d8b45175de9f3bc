/*
 * Redraws the research screen from the model each time it is called. It returns early if the
 * component or its object is off. If the stats panel is open it redraws only the stats. If no
 * monument building is found it shows a warning and stops. With the research tree open, it works
 * in this order: it picks a default research, refreshes the progression bars, decides which queue
 * buttons to show, shows the current research's progress and a warning, fills the preview for the
 * selected research or progression point, rebuilds the category and upgrade tiles, and then
 * applies final overrides. Later SetActive calls overwrite earlier ones, so moving a block changes
 * which widgets end up visible.
 */
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class ResearchViewController : ActiveComponent
{
	/// <summary>
	/// Reads and writes shared selection state: ActiveComponent.Model.SelectedResearch, SelectedGp
	/// and SelectedUpgrade. Upgrade tile click handlers call this method again after changing
	/// SelectedUpgrade, so a full redraw must be cheap enough to repeat on every click.
	/// </summary>
	public void ReInit(bool selectedFromTree = false)
	{
		// Each guard returns before any widget is touched, so a hidden or disabled view keeps
		// whatever it last showed.
		if (!acEnabled)
		{
			return;
		}
		if (!isEnabled)
		{
			return;
		}
		if (!gameObject.activeSelf)
		{
			return;
		}
		// The stats panel replaces the tree view, so only RedrawStats runs and all tree widgets
		// are left as they were.
		if (Stats.gameObject.activeSelf)
		{
			RedrawStats();
			return;
		}
		// _building is resolved lazily from the monument on the map. Without one, only the warning
		// text changes and nothing else is redrawn.
		if (_building == null)
		{
			if (Logic.HasMonumentOnMap())
			{
				_building = Logic.GetMonument();
			}
			else
			{
				warningText.text = TextResources.GetString("LAB_BUILD_MONUMENT");
				return;
			}
		}
		// Everything from here to the end of the method runs only when the tree panel is visible.
		if (ResearchTree.gameObject.activeSelf)
		{
			// Both queue buttons start hidden. The selection branch below turns on at most one of
			// them.
			AddToQueue.gameObject.SetActive(value: false);
			AddedToQueue.gameObject.SetActive(value: false);
			// With no research and no progression point selected, the first entry of Researches
			// (in list order) that is visible, not yet researched, researchable, and has an empty
			// or completed unlock objective becomes selected. Whichever inner branch runs, that
			// entry is chosen and the loop stops.
			if (ActiveComponent.Model.SelectedResearch == null && SelectedGp == null)
			{
				foreach (BuildingData researche in ActiveComponent.Model.CurrentData.Researches)
				{
					if (!researche.Hidden && !researche.IsResearched() && CanBeResearched(researche) && (string.IsNullOrEmpty(researche.UnlockObjective) || ActiveComponent.Model.CurrentData.DoneObjectives.Contains(researche.UnlockObjective)))
					{
						if (researche.UnlockObjective == null)
						{
							ActiveComponent.Model.SelectedResearch = researche;
							UpdateSelectedUpgrade();
							break;
						}
						if (researche.UnlockObjective.Length > 0 && ActiveComponent.Model.CurrentData.DoneObjectives != null && ActiveComponent.Model.CurrentData.DoneObjectives.Contains(researche.UnlockObjective))
						{
							ActiveComponent.Model.SelectedResearch = researche;
							UpdateSelectedUpgrade();
							break;
						}
						ActiveComponent.Model.SelectedResearch = researche;
						UpdateSelectedUpgrade();
						break;
					}
				}
			}
			// The three dictionaries are keyed by Requirement and must hold an entry for every
			// major point with a non-empty requirement. The drag handle shows only while the point
			// can still progress.
			foreach (GlobalProgressionPoint item in ActiveComponent.Model.CurrentData.GlobalProgress)
			{
				if (item.Major && !string.IsNullOrEmpty(item.Requirement))
				{
					globalProgresses[item.Requirement].value = item.GetValue(false);
					globalProgressesTexts[item.Requirement].text = string.Empty;
					globalProgressesHandles[item.Requirement].gameObject.SetActive(item.CanProgress());
				}
			}
			foreach (GlobalProgressPointButton globalProgressPointButton in GlobalProgressPointButtons)
			{
				globalProgressPointButton.ForceRedraw();
			}
			// Milestones stay open only while a progression point is selected.
			if (SelectedGp == null)
			{
				Milestones.gameObject.SetActive(value: false);
			}
			ResearchComplexity.gameObject.SetActive(value: false);
			researchBtn.gameObject.SetActive(CanBeResearched(ActiveComponent.Model.SelectedResearch) && (ActiveComponent.Model.CurrentData.DoneObjectives.Contains(ActiveComponent.Model.SelectedResearch.UnlockObjective) || string.IsNullOrEmpty(ActiveComponent.Model.SelectedResearch.UnlockObjective)));
			if (ActiveComponent.Model.SelectedResearch != null)
			{
				if (!string.IsNullOrEmpty(ActiveComponent.Model.SelectedResearch.StartResearchComics) && !ActiveComponent.Model.CurrentData.WatchedComicses.Contains(ActiveComponent.Model.SelectedResearch.StartResearchComics) && ActiveComponent.Model.CurrentData.GameType == "CAMPAIGN")
				{
					Comics.gameObject.SetActive(value: false);
				}
				else
				{
					Comics.gameObject.SetActive(value: false);
				}

				// Queue buttons depend on whether the queue already covers the selected research
				// together with its unresearched prerequisites.
				if (ActiveComponent.Model.CurrentData.ResearchQueue.Count > 0)
				{
					// If the queue's last entry is not the selected research, adding to the queue
					// is always offered.
					if (ActiveComponent.Model.CurrentData.ResearchQueue[ActiveComponent.Model.CurrentData.ResearchQueue.Count - 1] != ActiveComponent.Model.SelectedResearch.Id)
					{
						AddToQueue.gameObject.SetActive(value: true);
					}
					else
					{
						// Walks breadth-first from the selected research through Requirements,
						// collecting into list2 the ids that would still need research.
						// Re-reaching an id moves it to the end, so deeper prerequisites end up
						// later. Example: A needs B, B needs C and A also needs C gives [A, B, C].
						// Every requirement id must exist in Researches, because the result of
						// Find is used without a check.
						List<string> list = new List<string>();
						list.Add(ActiveComponent.Model.SelectedResearch.Id);
						List<string> list2 = new List<string>();
						while (list.Count > 0)
						{
							string cur = list[0];
							list.RemoveAt(0);
							BuildingData value = ActiveComponent.Model.CurrentData.Researches.Find((BuildingData i) => i.Id == cur);
							// In scenario mode, a researched or hidden node stops the walk.
							// Otherwise, researched nodes are still expanded but not added, so
							// unresearched prerequisites behind them are still collected.
							if (ActiveComponent.Model.IsScenario)
							{
								if (!value.IsResearched() && !value.Hidden)
								{
									if (list2.Contains(cur))
									{
										list2.Remove(cur);
									}
									list2.Add(cur);
									foreach (string requirement in value.Requirements)
									{
										list.Add(requirement);
									}
								}
							}
							else if (!value.Hidden)
							{
								if (list2.Contains(cur))
								{
									list2.Remove(cur);
								}
								if (!value.IsResearched())
								{
									list2.Add(cur);
								}
								foreach (string requirement2 in value.Requirements)
								{
									list.Add(requirement2);
								}
							}
						}
						// The add button comes back if the chain and the queue differ in either
						// direction. Example: queue [C, B, A] and chain [A, B, C] hold the same
						// ids, so the button stays hidden and AddedToQueue shows instead.
						AddToQueue.gameObject.SetActive(value: false);
						foreach (string item2 in list2)
						{
							if (!ActiveComponent.Model.CurrentData.ResearchQueue.Contains(item2))
							{
								AddToQueue.gameObject.SetActive(value: true);
								break;
							}
						}
						foreach (string item3 in ActiveComponent.Model.CurrentData.ResearchQueue)
						{
							if (!list2.Contains(item3))
							{
								AddToQueue.gameObject.SetActive(value: true);
								break;
							}
						}
					}
				}
				else
				{
					// With an empty queue, queuing is offered exactly when direct research is not.
					AddToQueue.gameObject.SetActive(!researchBtn.gameObject.activeSelf);
				}
				AddedToQueue.gameObject.SetActive(!AddToQueue.gameObject.activeSelf);
				// The queue layer needs a non-empty queue that lacks the selected id. It is hidden
				// again when the queue's head is already researched, whether that id names a
				// research or an upgrade.
				QueueLayer.gameObject.SetActive(ActiveComponent.Model.CurrentData.ResearchQueue.Count > 0 && !ActiveComponent.Model.CurrentData.ResearchQueue.Contains(ActiveComponent.Model.SelectedResearch.Id));
				if (ActiveComponent.Model.CurrentData.ResearchQueue.Count > 0)
				{
					BuildingData research = Logic.GetResearch(ActiveComponent.Model.CurrentData.ResearchQueue[0]);
					BuildingUpgrade upgrade = Logic.GetUpgrade(ActiveComponent.Model.CurrentData.ResearchQueue[0]);
					bool flag = research != null && research.IsResearched();
					bool flag2 = upgrade != null && upgrade.IsResearched();
					if (flag || flag2)
					{
						QueueLayer.gameObject.SetActive(value: false);
					}
				}
				AddToResearchQueueSetResearchText.text = (researchBtn.gameObject.activeSelf ? TextResources.GetString("CREATE_NEW_RESEARCH") : TextResources.GetString("CREATE_NEW_QUEUE"));
				// A research still locked behind an unfinished objective can be neither started
				// nor queued.
				if (!string.IsNullOrEmpty(ActiveComponent.Model.SelectedResearch.UnlockObjective) && !ActiveComponent.Model.CurrentData.DoneObjectives.Contains(ActiveComponent.Model.SelectedResearch.UnlockObjective))
				{
					AddToQueue.gameObject.SetActive(value: false);
					researchBtn.gameObject.SetActive(value: false);
					QueueLayer.gameObject.SetActive(value: false);
				}
			}
			else
			{
				AddToQueue.gameObject.SetActive(value: false);
				AddedToQueue.gameObject.SetActive(value: false);
				QueueLayer.gameObject.SetActive(value: false);
			}
			// The banner and its tooltip use the current research id with the "_NAME" suffix as
			// localization keys, even when no matching research or upgrade exists.
			currentResText.text = TextResources.GetString("CURRENT_RESEARCH_TEXT") + " " + TextResources.GetString(ActiveComponent.Model.CurrentData.CurrentResearchId + "_NAME");
			iconTooltip.Key = ActiveComponent.Model.CurrentData.CurrentResearchId + "_NAME";
			// The current research id may name either a research or an upgrade. If both lists
			// match, the upgrade's progress, cost and cat knowledge values win because they are
			// assigned last.
			BuildingData buildingData = ActiveComponent.Model.CurrentData.Researches.Find((BuildingData b) => b.Id == ActiveComponent.Model.CurrentData.CurrentResearchId);
			BuildingUpgrade buildingUpgrade = ActiveComponent.Model.CurrentData.Upgrades.Find((BuildingUpgrade b) => b.Id == ActiveComponent.Model.CurrentData.CurrentResearchId);
			float num = 0f;
			float num2 = 0f;
			float num3 = 0f;
			if (buildingData != null)
			{
				num = buildingData.CurResearchProgress;
				num2 = buildingData.ResearchCost;
				num3 = buildingData.CurCatKnowlegeProgress;
			}
			if (buildingUpgrade != null)
			{
				num = buildingUpgrade.CurResearchProgress;
				num2 = buildingUpgrade.ResearchCost;
				num3 = buildingUpgrade.CurCatKnowlegeProgress;
			}
			if (buildingData != null || buildingUpgrade != null)
			{
				BackType.gameObject.SetActive(buildingUpgrade != null);
				if (buildingUpgrade != null)
				{
					Type.sprite = Logic.GetUpgradeIcon(buildingUpgrade.UpgradeType);
					Type.color = Logic.GetUIColorAsNormalizaedFloat("RESEARCHED_UPGRADE_COLOR");
					icon.sprite = Logic.GetBuildingIcon(buildingUpgrade.ParentId);
				}
				else
				{
					icon.sprite = Logic.GetBuildingIcon(ActiveComponent.Model.CurrentData.CurrentResearchId);
				}
				// Counts over every building under the research lab ids. num4 counts labs whose
				// territory cell holds 0. num5 counts labs crafting or finishing this tick, on any
				// cell. num6 counts labs on a 0 cell that are not blueprints and have no
				// researcher, and flag3 marks whether one of those is a RESEARCH_HUB. Every such
				// building must be a ResearchLab, because the cast result is used directly.
				int num4 = 0;
				int num5 = 0;
				bool flag3 = false;
				int num6 = 0;
				foreach (string reseachLabsId in ActiveComponent.Model.ReseachLabsIds)
				{
					foreach (Building item4 in ActiveComponent.Model.CurrentData.BuildingsDict[reseachLabsId])
					{
						if (ActiveComponent.Model.CurrentData.Territories[item4.Coordinate.x, item4.Coordinate.y] == 0)
						{
							num4++;
						}
						ResearchLab researchLab = item4 as ResearchLab;
						if (researchLab.CraftInProgress || researchLab.FinishedWorkingThisTick)
						{
							num5++;
						}
						if (researchLab.HasResearcher() || researchLab.Blueprint || ActiveComponent.Model.CurrentData.Territories[item4.Coordinate.x, item4.Coordinate.y] != 0)
						{
							continue;
						}
						num6++;
						if (researchLab.Data.Id == "RESEARCH_HUB")
						{
							flag3 = true;
						}
					}
				}
				// The warning is rebuilt from empty, and later assignments overwrite earlier ones.
				// The effective priority is: pause message, then empty-lab message, then the
				// progress-based message.
				warningText.text = string.Empty;
				{
					bool flag4 = false;
					// Until RESEARCH_LAB is researched, ordinary labs are ignored. No empty-lab
					// warning can appear, and num4 becomes 1 or 0 depending on whether a
					// KATZ_RESEARCH_LAB exists. RESEARCH_LAB must be present in Researches.
					if (!ActiveComponent.Model.CurrentData.Researches.Find((BuildingData i) => i.Id == "RESEARCH_LAB").IsResearched())
					{
						num6 = 0;
						num4 = ((ActiveComponent.Model.CurrentData.BuildingsDict["KATZ_RESEARCH_LAB"].Count > 0) ? 1 : 0);
						flag4 = true;
					}
					// Shows working labs over available labs; for example, 2 of 3 working gives
					// "2/3".
					labCou.text = num5 + "/" + num4;
					if (num < num2)
					{
						// No usable lab. The missing-lab warning is suppressed for one call when
						// PauseDisabledThisTick is set. In the early mode it appears only when no
						// KATZ_RESEARCH_LAB exists.
						if (num4 == 0)
						{
							labIcon.sprite = Logic.GetBuildingIcon("RESEARCH_LAB_HIDDEN");
							if (!PauseDisabledThisTick)
							{
								if (!flag4)
								{
									warningText.text = TextResources.GetString("NO_RESEARCH_NO_LAB");
								}
								else if (ActiveComponent.Model.CurrentData.BuildingsDict["KATZ_RESEARCH_LAB"].Count == 0)
								{
									warningText.text = TextResources.GetString("NO_RESEARCH_NO_DRKATZ");
								}
							}
						}
						else if (num5 == 0)
						{
							labIcon.sprite = Logic.GetBuildingIcon("RESEARCH_LAB_HIDDEN");
							// Finds the cheapest MoneyPerArticle among idle labs that have a
							// researcher. If no lab qualifies, val stays int.MaxValue, so any
							// Money below that shows the no-money text.
							int val = int.MaxValue;
							foreach (string reseachLabsId2 in ActiveComponent.Model.ReseachLabsIds)
							{
								foreach (Building item5 in ActiveComponent.Model.CurrentData.BuildingsDict[reseachLabsId2])
								{
									ResearchLab researchLab2 = item5 as ResearchLab;
									if (!researchLab2.CraftInProgress && researchLab2.Researcher != null)
									{
										val = Mathf.Min(val, researchLab2.Researcher.MoneyPerArticle);
									}
								}
							}
							if (ActiveComponent.Model.CurrentData.Money < val)
							{
								warningText.text = TextResources.GetString("NO_MONEY_IN_ALL_LABS");
							}
							else if (num4 > 0 && !ActiveComponent.Model.ResearchStartedThisTick && !ActiveComponent.Model.CurrentData.AddBadResearchers)
							{
								warningText.text = TextResources.GetString("NO_COMPETENT_RESEARCHERS");
							}
						}
						else
						{
							labIcon.sprite = Logic.GetBuildingIcon("RESEARCH_LAB");
							// Some labs are idle while others work. The no-money text appears only
							// when Money is below 2.
							if (num5 < num4 && ActiveComponent.Model.CurrentData.Money < 2)
							{
								warningText.text = TextResources.GetString("NO_MONEY_IN_ALL_LABS");
							}
						}
					}
					else
					{
						// The current research is finished, or none is set: the player is asked to
						// pick the next one, or to build the monument if it is missing.
						labIcon.sprite = Logic.GetBuildingIcon("RESEARCH_LAB_HIDDEN");
						warningText.text = (Logic.HasMonumentOnMap() ? Logic.ColorTransform("GOOD_INFO", TextResources.GetString("CHOOSE_NEXT_RESEARCH")) : TextResources.GetString("LAB_BUILD_MONUMENT"));
					}
					// Labs on a 0 cell without a researcher override the messages above. The hub
					// gets its own text.
					if (num6 > 0)
					{
						if (!flag3)
						{
							warningText.text = TextResources.GetString("HIRE_RESEARCHER_MONUMENT");
						}
						else
						{
							warningText.text = TextResources.GetString("RESEARCH_HUB_IS_EMPTY");
						}
					}
					// A paused research queue overrides every other warning. A positive
					// ReservedResearch selects the waiting variant.
					if (ActiveComponent.Model.CurrentData.ResearchPaused)
					{
						if (ActiveComponent.Model.CurrentData.ReservedResearch > 0f)
						{
							warningText.text = Logic.ColorTransform("WARNING_TEXT", TextResources.GetString("RESEARCH_WAITING_PAUSE"));
						}
						else
						{
							warningText.text = Logic.ColorTransform("WARNING_TEXT", TextResources.GetString("RESEARCH_PAUSED"));
						}
					}
					_articles.gameObject.SetActive(value: true);
					// A finished or zero-cost current research fills the bar and hides the cat
					// bar. It also writes back to the model, resetting ReservedResearch and
					// CurrentResearchVisualValue to 0.
					if (num >= num2 || num2 == 0f)
					{
						_researchProgressSlider.value = 1f;
						_catResearchProgressSlider.value = 0f;
						_catResearchProgressSlider.gameObject.SetActive(value: false);
						ActiveComponent.Model.CurrentData.ReservedResearch = 0f;
						ActiveComponent.Model.CurrentResearchVisualValue = 0f;
						_researchProgress.text = TextResources.GetString("RESEARCH_COMPLETED");
					}
					else
					{
						// The visual value is clamped to the cost. Example: visual 37.456 with
						// cost 100 gives slider 0.37456 and text "37.46 / 100", since rounding
						// happens on the value times 100.
						ActiveComponent.Model.CurrentResearchVisualValue = Mathf.Min(ActiveComponent.Model.CurrentResearchVisualValue, num2);
						_researchProgressSlider.value = ActiveComponent.Model.CurrentResearchVisualValue / num2;
						_catResearchProgressSlider.value = num3 / num2;
						_catResearchProgressSlider.gameObject.SetActive(num3 != 0f);
						_researchProgress.text = (Mathf.Round(ActiveComponent.Model.CurrentResearchVisualValue * 100f) / 100f).ToString() + " / " + num2.ToString();
						_catResearchProgress.text = _researchProgress.text;
						if (num3 <= 0f)
						{
							_catResearchProgressSlider.gameObject.SetActive(value: false);
						}
					}
				}
			}
			else
			{
				// With no matching current research, the articles panel and the warning are
				// cleared.
				warningText.text = "";
				_articles.gameObject.SetActive(value: false);
			}
			// Both panels start hidden. The selected-research block below may show them again.
			Upgrade.gameObject.SetActive(value: false);
			BaseResearch.gameObject.SetActive(value: false);
			// The progression point preview shows wiki links only once the point is finished. A
			// full slider swaps in the description and the UNLOCKED label.
			if (SelectedGp != null)
			{
				bool finished = SelectedGp.IsFinished();
				ToWikiInfo.gameObject.SetActive(finished);
				toWikiPreview.Key = SelectedGp.Id;
				toWikiPreview.enabled = finished;
				toWikiBtn.enabled = finished;
				_previewCatProgressSlider.gameObject.SetActive(value: false);
				_previewProgress.text = SelectedGp.GetValueText();
				_previewProgressSlider.value = SelectedGp.GetValue(true);
				if (_previewProgressSlider.value == 1f)
				{
					_previewDescription.text = TextResources.GetString(SelectedGp.Id + "_DESCR");
					_previewProgress.text = TextResources.GetString("UNLOCKED");
				}
			}
			// When a research is selected, its texts overwrite any progression point preview set
			// above.
			if (ActiveComponent.Model.SelectedResearch != null)
			{
				MLCapacity.gameObject.SetActive(ActiveComponent.Model.SelectedResearch.AddMaxMLCapacity > 0);
				CapacityText.text = TextResources.GetString("MAX_ML_CAPACITY") + ": " + ActiveComponent.Model.SelectedResearch.AddMaxMLCapacity;
				_previewDescription.text = TextResources.GetString(ActiveComponent.Model.SelectedResearch.Id + "_DESCR");
				_previewDescriptionML.text = TextResources.GetString(ActiveComponent.Model.SelectedResearch.Id + "_DESCR");
				ComplexityValue.text = ActiveComponent.Model.SelectedResearch.ResearchComplexity.ToString();
				objectText.text = TextResources.GetString("RESEARCH_OBJECT_INFO_TEXT") + " " + TextResources.GetString(ActiveComponent.Model.SelectedResearch.Id + "_NAME");
				// Old category icons are destroyed immediately, not at frame end. The prototype is
				// enabled while cloning, so the clones start active, and then it is hidden again.
				foreach (Image category in Categories)
				{
					UnityEngine.Object.DestroyImmediate(category.gameObject);
				}
				Categories.Clear();
				FieldPrototype.gameObject.SetActive(value: true);
				foreach (string category2 in ActiveComponent.Model.SelectedResearch.Categories)
				{
					Image component = UnityUtils.CloneUIElement(FieldPrototype.gameObject).GetComponent<Image>();
					component.GetComponent<TooltipHelper>().Key = category2 + "_TAB_NAME";
					Categories.Add(component);
					component.sprite = Logic.GetSprite("UI/Categories/" + category2);
				}
				FieldPrototype.gameObject.SetActive(value: false);
				_preview.sprite = Logic.GetBuildingIcon(ActiveComponent.Model.SelectedResearch.Id);
				// Wiki links are off by default and re-enabled only for a researched selection.
				toWikiPreview.enabled = false;
				toWikiBtn.enabled = false;
				ToWikiInfo.gameObject.SetActive(value: false);
				if (ActiveComponent.Model.SelectedResearch.IsResearched())
				{
					toWikiPreview.enabled = true;
					toWikiBtn.enabled = true;
					ToWikiInfo.gameObject.SetActive(value: true);
					toWikiPreview.Key = ActiveComponent.Model.SelectedResearch.Id;
				}
				previewTooltip.Key = ActiveComponent.Model.SelectedResearch.Id + "_NAME";
				// Complexity is shown only for an unresearched research with a nonzero cost.
				if (ActiveComponent.Model.SelectedResearch.IsResearched() || ActiveComponent.Model.SelectedResearch.ResearchCost == 0)
				{
					_previewProgressSlider.value = 1f;
					ResearchComplexity.gameObject.SetActive(value: false);
				}
				else
				{
					ResearchComplexity.gameObject.SetActive(value: true);
				}
				if (ActiveComponent.Model.SelectedResearch.IsResearched())
				{
					_previewCatProgressSlider.gameObject.SetActive(value: false);
					_previewProgress.text = TextResources.GetString("RESEARCHED");
					_previewProgressSlider.value = 1f;
				}
				else
				{
					// Shows stored progress over cost. For the current research, the animated
					// visual value replaces both the text and the bar.
					_previewProgress.text = (Mathf.Round(ActiveComponent.Model.SelectedResearch.CurResearchProgress * 100f) / 100f).ToString() + " / " + ActiveComponent.Model.SelectedResearch.ResearchCost;
					if (ActiveComponent.Model.SelectedResearch != null && ActiveComponent.Model.SelectedResearch.Id == ActiveComponent.Model.CurrentData.CurrentResearchId)
					{
						_previewProgress.text = (Mathf.Round(ActiveComponent.Model.CurrentResearchVisualValue * 100f) / 100f).ToString() + " / " + ActiveComponent.Model.SelectedResearch.ResearchCost;
						_previewProgressSlider.value = ActiveComponent.Model.CurrentResearchVisualValue / (float)ActiveComponent.Model.SelectedResearch.ResearchCost;
					}
					_previewCatProgressSlider.value = (float)ActiveComponent.Model.SelectedResearch.CurCatKnowlegeProgress / (float)ActiveComponent.Model.SelectedResearch.ResearchCost;
					_previewCatProgress.text = _previewProgress.text;
					_previewCatProgressSlider.gameObject.SetActive(ActiveComponent.Model.SelectedResearch.CurCatKnowlegeProgress > 0f);
				}
				// Recomputed here after the preview is set. AddedToQueue now reflects plain queue
				// membership, overriding the value set at the inverse-button step above.
				researchBtn.gameObject.SetActive(CanBeResearched(ActiveComponent.Model.SelectedResearch) && (ActiveComponent.Model.CurrentData.DoneObjectives.Contains(ActiveComponent.Model.SelectedResearch.UnlockObjective) || string.IsNullOrEmpty(ActiveComponent.Model.SelectedResearch.UnlockObjective)));
				AddedToQueue.gameObject.SetActive(ActiveComponent.Model.CurrentData.ResearchQueue.Contains(ActiveComponent.Model.SelectedResearch.Id));
				// Old upgrade tiles are destroyed with Destroy, which removes them at the end of
				// the frame. The list is cleared at once, so new clones are tracked separately.
				foreach (GameObject upgrade2 in Upgrades)
				{
					UnityEngine.Object.Destroy(upgrade2);
				}

				Upgrades.Clear();
				{
					int num7 = 0;
					BaseResearch.gameObject.SetActive(!ActiveComponent.Model.SelectedResearch.IsResearched());
					// The upgrade detail panel needs both a researched parent and a selected
					// upgrade.
					bool flag5 = ActiveComponent.Model.SelectedResearch.IsResearched() && SelectedUpgrade != null;
					Upgrade.gameObject.SetActive(flag5);
					UpgradePrototype.gameObject.SetActive(value: true);
					foreach (BuildingUpgrade upgrade in ActiveComponent.Model.CurrentData.Upgrades)
					{
						if (upgrade.ParentId != ActiveComponent.Model.SelectedResearch.Id)
						{
							continue;
						}
						num7++;
						GameObject upgrade3 = UnityUtils.CloneUIElement(UpgradePrototype.gameObject);
						// The click handler captures this upgrade. Clicking selects it only if it
						// is unlocked and not researched, then hides milestones, redraws through
						// ReInit and plays the UI sound.
						BuildingUpgrade UpgradeBuf = upgrade;
						upgrade3.GetComponent<Button>().onClick.AddListener(delegate
						{
							if (UpgradeBuf.IsUnlocked() && !UpgradeBuf.IsResearched())
							{
								SelectedUpgrade = UpgradeBuf;
								HideMilestoneUI();
								ReInit();
								ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
							}
						});
						Upgrades.Add(upgrade3);
						// Tiles are looked up by child name: Icon, Selected, Later,
						// ResearchComplited, UnlockProgress, ResearchProgress and
						// CatResearchProgress. The prototype must contain all of them.
						Transform transform = upgrade3.transform.Find("Icon");
						Image component3 = transform.GetComponent<Image>();
						if (!upgrade.Hidden)
						{
							transform.GetComponent<TooltipHelper>().Key = upgrade.Id + "_NAME";
							component3.sprite = Logic.GetUpgradeIcon(upgrade.UpgradeType);
						}
						else
						{
							upgrade3.transform.Find("ResearchComplited").gameObject.SetActive(value: false);
						}
						upgrade3.transform.Find("Selected").gameObject.SetActive(SelectedUpgrade != null && upgrade.Id == SelectedUpgrade.Id && !upgrade.IsResearched());
						if (!upgrade.Hidden)
						{
							upgrade3.transform.Find("Later").gameObject.SetActive(value: false);
						}
						// Each tile takes exactly one of three states: researched, still locked,
						// or unlocked but not researched.
						if (upgrade.IsResearched())
						{
							component3.color = Logic.GetUIColorAsNormalizaedFloat("RESEARCHED_UPGRADE_COLOR");
							TMP_Text component4 = upgrade3.transform.Find("ResearchComplited").GetComponent<TMP_Text>();
							// The completion text fills #VALUE either with the upgrade value or
							// with the name of the first output of the extra manual recipe. That
							// recipe must exist in CraftReceipts.
							if (string.IsNullOrEmpty(upgrade.ExtraManualRecipe))
							{
								component4.text = TextResources.GetString(upgrade.Id + "_COMPLETED").Replace("#VALUE", upgrade.GetUpgradeValue());
							}
							else
							{
								List<string> list3 = new List<string>(ActiveComponent.StaticData.CraftReceipts.Find((Receipt r) => r.Id == upgrade.ExtraManualRecipe).Output.Keys);
								component4.text = TextResources.GetString(upgrade.Id + "_COMPLETED").Replace("#VALUE", TextResources.GetString(list3[0] + "_NAME"));
							}
						}
						else if (!upgrade.IsUnlocked())
						{
							if (!upgrade.Hidden)
							{
								component3.color = Logic.GetUIColorAsNormalizaedFloat("UNLOCKED_UPGRADE_COLOR");
							}
							// The pair holds current and target unlock progress. The bar is built
							// only for a target of at least 1. Example: 1.234 of 5 shows "1.23/5"
							// with the slider at 0.2468.
							Pair<float, float> unlockProgress = upgrade.GetUnlockProgress();
							if (unlockProgress.Second >= 1f)
							{
								Transform transform2 = upgrade3.transform.Find("UnlockProgress");
								Slider component5 = transform2.GetComponent<Slider>();
								TMP_Text component6 = transform2.transform.Find("Fill Area").transform.Find("Progress").GetComponent<TMP_Text>();
								string text = TextResources.GetString(upgrade.Id + "_UNLOCK_PROGRESS");
								string unlockTriggerKey = upgrade.GetUnlockTriggerKey();
								// The unlock trigger is shown by its localized name if that key
								// exists, otherwise by the raw key.
								if (TextResources.IsKeyExists(unlockTriggerKey + "_NAME"))
								{
									string @string = TextResources.GetString(unlockTriggerKey + "_NAME");
									component6.text = text.Replace("#VALUE", @string);
								}
								else
								{
									component6.text = text.Replace("#VALUE", unlockTriggerKey);
								}
								TMP_Text tMP_Text = component6;
								tMP_Text.text = tMP_Text.text + " " + Math.Round(unlockProgress.First, 2) + "/" + unlockProgress.Second;
								component5.value = unlockProgress.First / unlockProgress.Second;
								transform2.gameObject.SetActive(!upgrade.Hidden);
							}
							else if (upgrade.Hidden)
							{
								upgrade3.transform.Find("UnlockProgress").gameObject.SetActive(value: false);
							}
						}
						else
						{
							if (upgrade.Hidden)
							{
								upgrade3.transform.Find("UnlockProgress").gameObject.SetActive(value: false);
							}
							component3.color = Logic.GetUIColorAsNormalizaedFloat("RESEARCHED_UPGRADE_COLOR");
							Pair<float, float> researchProgress = upgrade.GetResearchProgress();
							Transform transform3 = upgrade3.transform.Find("ResearchProgress");
							Slider component7 = transform3.GetComponent<Slider>();
							TMP_Text component8 = transform3.transform.Find("Fill Area").transform.Find("Progress").GetComponent<TMP_Text>();
							// For the upgrade currently being researched, the animated visual
							// value replaces stored progress, matching the main progress bar.
							if (ActiveComponent.Model.CurrentData.CurrentResearchId != upgrade.Id)
							{
								component7.value = researchProgress.First / researchProgress.Second;
								component8.text = Math.Round(researchProgress.First, 2) + "/" + researchProgress.Second;
							}
							else
							{
								component7.value = ActiveComponent.Model.CurrentResearchVisualValue / researchProgress.Second;
								component8.text = Math.Round(ActiveComponent.Model.CurrentResearchVisualValue, 2) + "/" + researchProgress.Second;
							}
							transform3.gameObject.SetActive(!upgrade.Hidden);
							if (!upgrade.Hidden)
							{
								Transform transform4 = upgrade3.transform.Find("CatResearchProgress");
								// The cat knowledge bar appears only with positive progress. It
								// reuses the research bar's text.
								transform4.gameObject.SetActive(upgrade.CurCatKnowlegeProgress > 0f);
								if (transform4.gameObject.activeSelf)
								{
									Slider component9 = transform4.GetComponent<Slider>();
									transform4.transform.Find("Fill Area").transform.Find("Progress").GetComponent<TMP_Text>().text = component8.text;
									component9.value = upgrade.CurCatKnowlegeProgress / researchProgress.Second;
								}
							}
						}
						// Until the BUILD_CLOTH objective is done, every tile's completion label
						// asks the player to finish the tutorial, and its unlock bar is hidden.
						if (!ActiveComponent.Model.CurrentData.DoneObjectives.Contains("BUILD_CLOTH"))
						{
							upgrade3.transform.Find("ResearchComplited").GetComponent<TMP_Text>().text = Logic.ColorTransform("WARNING_AREA_TILE", TextResources.GetString("COMPLETE_TUTORIAL"));
							upgrade3.transform.Find("UnlockProgress").gameObject.SetActive(value: false);
						}
					}
					UpgradePrototype.gameObject.SetActive(value: false);
					// The upgrade list needs at least one upgrade, a researched parent, and the
					// MONUMENT_AWAKENED progression point.
					UpgradesContainer.gameObject.SetActive(num7 > 0 && ActiveComponent.Model.SelectedResearch.IsResearched() && ActiveComponent.Model.CurrentData.UnlockedGlobalProgressionPoints.Contains("MONUMENT_AWAKENED"));
					UpgradeHead.gameObject.SetActive(UpgradesContainer.gameObject.activeSelf);
					ResearchNonUpgradeHead.gameObject.SetActive(!ActiveComponent.Model.SelectedResearch.IsResearched());
					ResearchHead.gameObject.SetActive(ResearchNonUpgradeHead.gameObject.activeSelf || UpgradesContainer.gameObject.activeSelf);
					if (UpgradeHead.gameObject.activeSelf)
					{
						// Rebuilds the heading's category icons and adds an UPGRADE icon if the
						// research lacks that category. The complexity label is moved last so it
						// follows the icons.
						UpgradeCategoryPrototype.gameObject.SetActive(value: true);
						foreach (Image upgradesCategory in UpgradesCategories)
						{
							UnityEngine.Object.Destroy(upgradesCategory.gameObject);
						}
						UpgradesCategories.Clear();
						foreach (string category3 in ActiveComponent.Model.SelectedResearch.Categories)
						{
							Image component10 = UnityUtils.CloneUIElement(UpgradeCategoryPrototype.gameObject).GetComponent<Image>();
							component10.sprite = Logic.GetSprite("UI/Categories/" + category3);
							component10.transform.GetComponent<TooltipHelper>().Key = category3 + "_TAB_NAME";
							UpgradesCategories.Add(component10);
						}
						if (!ActiveComponent.Model.SelectedResearch.Categories.Contains("UPGRADE"))
						{
							Image component11 = UnityUtils.CloneUIElement(UpgradeCategoryPrototype.gameObject).GetComponent<Image>();
							component11.sprite = Logic.GetSprite("UI/Categories/UPGRADE");
							component11.transform.GetComponent<TooltipHelper>().Key = "UPGRADE_TAB_NAME";
							UpgradesCategories.Add(component11);
						}
						UpgradeComplexity.transform.SetAsLastSibling();
						UpgradeComplexity.text = ActiveComponent.Model.SelectedResearch.ResearchComplexity.ToString();
						UpgradeCategoryPrototype.gameObject.SetActive(value: false);
					}
				}
			}
			// From here on, final overrides are based on the selected research's progress and
			// queue state.
			researchInProgress.gameObject.SetActive(value: false);
			if (ActiveComponent.Model.SelectedResearch != null)
			{
				objectDetails.gameObject.SetActive(value: true);
				// A finished research hides its own buttons. Buttons for the selected upgrade then
				// follow the queue: an empty queue offers direct research only.
				if (ActiveComponent.Model.SelectedResearch.CurResearchProgress >= ActiveComponent.Model.SelectedResearch.ResearchCost)
				{
					QueueLayer.gameObject.SetActive(value: false);
					researchBtn.gameObject.SetActive(value: false);
					researchCompleted.gameObject.SetActive(value: true);
					if (SelectedUpgrade != null)
					{
						if (SelectedUpgrade.IsResearched())
						{
							Upgrade.gameObject.SetActive(value: false);
						}
						else
						{
							Upgrade.gameObject.SetActive(SelectedUpgrade.IsUnlocked() && !SelectedUpgrade.IsResearched());
							researchInProgress.gameObject.SetActive(ActiveComponent.Model.CurrentData.CurrentResearchId == SelectedUpgrade.Id && SelectedUpgrade.CurResearchProgress < SelectedUpgrade.ResearchCost);
							if (ActiveComponent.Model.CurrentData.ResearchQueue.Count == 0)
							{
								UpgradeQueueLayer.gameObject.SetActive(value: false);
								UpgradeAddToQueue.gameObject.SetActive(value: false);
								UpgradeResearchBtn.gameObject.SetActive(value: true);
							}
							else
							{
								BuildingData research2 = Logic.GetResearch(ActiveComponent.Model.CurrentData.ResearchQueue[0]);
								BuildingUpgrade upgrade = Logic.GetUpgrade(ActiveComponent.Model.CurrentData.ResearchQueue[0]);
								bool flag6 = research2 != null && research2.IsResearched();
								bool flag7 = upgrade != null && upgrade.IsResearched();
								// flag8 is true when the selected upgrade is the queue's head. In
								// that case it is shown as queued instead of offering research.
								bool flag8 = ActiveComponent.Model.CurrentData.ResearchQueue[0] == SelectedUpgrade.Id;
								if (flag6 || flag7)
								{
									UpgradeQueueLayer.gameObject.SetActive(value: false);
									UpgradeAddToQueue.gameObject.SetActive(value: false);
									UpgradeResearchBtn.gameObject.SetActive(!flag8);
									AddedToQueue.gameObject.SetActive(flag8);
								}
								else if (ActiveComponent.Model.CurrentData.ResearchQueue.Contains(SelectedUpgrade.Id))
								{
									UpgradeQueueLayer.gameObject.SetActive(value: false);
									UpgradeAddToQueue.gameObject.SetActive(value: false);
									UpgradeResearchBtn.gameObject.SetActive(!flag8);
									AddedToQueue.gameObject.SetActive(flag8);
								}
								else
								{
									// The queue does not include the upgrade, so it can be added
									// and set, or set directly.
									UpgradeQueueLayer.gameObject.SetActive(value: true);
									UpgradeAddAndSetToResearchQueue.gameObject.SetActive(value: true);
									UpgradeSetResearch.gameObject.SetActive(value: true);
								}
							}
						}
					}
				}
				else
				{
					UpgradePrototype.gameObject.SetActive(value: false);
					researchCompleted.gameObject.SetActive(value: false);
					CubeRequiredText.gameObject.SetActive(value: false);
				}
				// The active research shows either completed or in progress, never a start or
				// queue button.
				if (ActiveComponent.Model.SelectedResearch.Id == ActiveComponent.Model.CurrentData.CurrentResearchId)
				{
					researchCompleted.gameObject.SetActive(ActiveComponent.Model.SelectedResearch.CurResearchProgress >= ActiveComponent.Model.SelectedResearch.ResearchCost);
					researchBtn.gameObject.SetActive(value: false);
					researchInProgress.gameObject.SetActive(ActiveComponent.Model.SelectedResearch.CurResearchProgress < ActiveComponent.Model.SelectedResearch.ResearchCost);
					QueueLayer.gameObject.SetActive(value: false);
				}
				// WIN_GAME never offers research, queue or completion widgets.
				if (ActiveComponent.Model.SelectedResearch.Id == "WIN_GAME")
				{
					AddedToQueue.gameObject.SetActive(value: false);
					AddToQueue.gameObject.SetActive(value: false);
					researchBtn.gameObject.SetActive(value: false);
					researchCompleted.gameObject.SetActive(value: false);
					CubeRequiredText.gameObject.SetActive(value: false);
				}
			}
			else
			{
				// With nothing selected, the details panel stays only for a selected progression
				// point.
				objectDetails.gameObject.SetActive(SelectedGp != null);
				researchBtn.gameObject.SetActive(value: false);
				researchCompleted.gameObject.SetActive(value: false);
				CubeRequiredText.gameObject.SetActive(value: false);
				researchInProgress.gameObject.SetActive(value: false);
			}
			// A changed completion count redraws every research button and the connecting lines.
			// Otherwise only the button whose GameObject name equals the current research id is
			// redrawn.
			if (oldResearchesCount != ActiveComponent.Model.CurrentData.ResearchesCompleted)
			{
				oldResearchesCount = ActiveComponent.Model.CurrentData.ResearchesCompleted;
				ResearchBtns.ForEach(delegate(ResearchButton b)
				{
					b.ForceRedraw();
				});
				LinesUpdate();
			}
			else
			{
				ResearchButton researchButton = ResearchBtns.Find((ResearchButton i) => i.gameObject.name == ActiveComponent.Model.CurrentData.CurrentResearchId);
				if (researchButton != null)
				{
					researchButton.ForceRedraw();
				}
			}
			// The editor hides the details and articles panels. The stats lock shows an
			// editor-specific tooltip, and the hostel and tavern locks are hidden there.
			if (ActiveComponent.Model.IsEditor)
			{
				objectDetails.gameObject.SetActive(!ActiveComponent.Model.IsEditor);
				_articles.gameObject.SetActive(!ActiveComponent.Model.IsEditor);
			}
			StatsLock.gameObject.SetActive(value: true);
			if (ActiveComponent.Model.IsEditor)
			{
				StatsLock.Key = "LOCKED_IN_EDITOR";
			}
			HostelLock.gameObject.SetActive(!ActiveComponent.Model.IsEditor);
			TavernLock.gameObject.SetActive(!ActiveComponent.Model.IsEditor);
			if (ActiveComponent.Model.SelectedResearch != null)
			{
				// A cube requirement runs last, so it hides every action widget and the base
				// research panel regardless of what was set above.
				bool active = IsCubeRequiredForResearch(ActiveComponent.Model.SelectedResearch.Id);
				CubeRequiredText.gameObject.SetActive(active);
				if (active)
				{
					AddedToQueue.gameObject.SetActive(value: false);
					AddToQueue.gameObject.SetActive(value: false);
					researchBtn.gameObject.SetActive(value: false);
					researchCompleted.gameObject.SetActive(value: false);
					BaseResearch.gameObject.SetActive(value: false);
				}
			}
			else
			{
				CubeRequiredText.gameObject.SetActive(value: false);
			}
			// The flag is cleared after being read by the missing-lab warning, so the suppression
			// lasts for a single redraw.
			PauseDisabledThisTick = false;
			LateUpdate();
		}
	}
}
