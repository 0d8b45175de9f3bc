using System;
using System.Collections.Generic;
using System.Text;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
#if !NETFX_CORE
#pragma warning disable 1591
#endif
public partial class ResearchViewController : ActiveComponent
{
    public void OnSelected (GlobalProgressionPoint gp)
    {
        if (!string.IsNullOrEmpty (gp.Comics)) {
            Controller.OpenComics (gp.Comics);
            return;
        }
        Survey.gameObject.SetActive (gp.Id == "MONUMENT_T3_UPGRADED" && gp.IsFinished ());
        researchInProgress.gameObject.SetActive (false);
        previewTooltip.Key = gp.Id + "_NAME";
        Milestones.gameObject.SetActive (true);
        _previewDescription.gameObject.SetActive (false);
        _previewDescriptionML.gameObject.SetActive (false);
        BaseResearch.gameObject.SetActive (false);
        Model.SelectedResearch = null;
        SelectedGp = gp;
        var finished = SelectedGp.IsFinished ();
        ToWikiInfo.gameObject.SetActive (finished);
        toWikiPreview.Key = SelectedGp.Id;
        toWikiPreview.enabled = finished;
        toWikiBtn.enabled = finished;
        Sound.Play ("DEFAULT_SOUND", SoundGroup.UI);
        ResearchHead.gameObject.SetActive (false);
        researchBtn.gameObject.SetActive (false);
        researchCompleted.gameObject.SetActive (false);
        CubeRequiredText.gameObject.SetActive (false);
        UpgradesContainer.gameObject.SetActive (false);
        MLCapacity.gameObject.SetActive (false);
        ResearchComplexity.gameObject.SetActive (false);
        researchInProgress.gameObject.SetActive (false);
        AddedToQueue.gameObject.SetActive (false);
        if (gp.Major) {
            objectText.text = TextResources.GetString ("GLOBAL_PROGRESS_UPGRADE_INFO") + " " + TextResources.GetString (gp.Id + "_NAME");
        } else {
            objectText.text = TextResources.GetString ("MINOR_GLOBAL_PROGRESS_UPGRADE_INFO") + " " + TextResources.GetString (gp.Id + "_NAME");
        }
        MilestonesUnlockDescriprion.text = TextResources.GetString (gp.Id + "_DESCR");
        DrKatzWorkingText.gameObject.SetActive (false);
        HelpDrKatzText.gameObject.SetActive (false);
        MilestoneProgress.gameObject.SetActive (false);
        MilestonesUnlockDescriprion.gameObject.SetActive (true);
        if (gp.CanProgress () && !gp.IsFinished ()) {
            MilestoneProgress.gameObject.SetActive (true);
            DrKatzWorkingText.gameObject.SetActive (true);
            ReceivedKnowledgeText.gameObject.SetActive (false);
            HelpDrKatzText.gameObject.SetActive (true);
            MilestonesUnlockDescriprion.gameObject.SetActive (false);
            MilestoneProgressPointPrototype.gameObject.SetActive (true);
            foreach (GameObject go in GPPointsProgress) {
                Destroy (go);
            }
            var index = 0;
            GPPointsProgress.Clear ();
            if (gp.Major) {
                if (!string.IsNullOrEmpty (gp.UnlockWithResearch)) {
                    var go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("RESEARCH") + ": " + TextResources.GetString (gp.UnlockWithResearch + "_NAME");
                    GPPointsProgress.Add (go);
                    index++;
                }

                if (gp.ValuePerSatisfaction > 0) {
                    var go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("VALUE_PER_CAT_SATISFIED") + ": " + Logic.ColorTransform ("MILESTONE_POINT", gp.ValuePerSatisfaction.ToString ());
                    GPPointsProgress.Add (go);
                    index++;
                }
                if (gp.ValuePerAddCat > 0) {
                    var go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("VALUE_PER_CAT_ADDED") + ": " + Logic.ColorTransform ("MILESTONE_POINT", gp.ValuePerAddCat.ToString ());
                    GPPointsProgress.Add (go);
                    index++;
                }
                if (gp.ValuePerUpgradeCat > 0) {
                    var go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("VALUE_PER_CAT_UPGRADED") + ": " + Logic.ColorTransform ("MILESTONE_POINT", gp.ValuePerUpgradeCat.ToString ());
                    GPPointsProgress.Add (go);
                    index++;
                }
                if (gp.ValuePerHighLoyaltySuccess > 0) {
                    var go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("VALUE_PER_HIGH_LOYALTY_SUCCESS") + ": " + Logic.ColorTransform ("MILESTONE_POINT", gp.ValuePerHighLoyaltySuccess.ToString ());
                    GPPointsProgress.Add (go);
                    index++;
                }
                if (gp.ValuePerResearchCompleted > 0) {
                    var go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("VALUE_PER_RESEARCH_COMPLETED") + ": " + Logic.ColorTransform ("MILESTONE_POINT", gp.ValuePerResearchCompleted.ToString ());
                    GPPointsProgress.Add (go);
                    index++;
                }
            } else {
                if (!String.IsNullOrEmpty (gp.UnlockWithResearch)) {
                    var go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("RESEARCH") + ": " + TextResources.GetString (gp.UnlockWithResearch + "_NAME");
                    GPPointsProgress.Add (go);
                    index++;
                    go = UnityUtils.CloneUIElement (MilestoneProgressPointPrototype.gameObject);
                    go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("REACH_MILESTONE_VALUE") + ": " + Logic.ColorTransform ("MILESTONE_POINT", Mathf.CeilToInt (gp.GetReachMilestoneValue ()).ToString ());
                    GPPointsProgress.Add (go);
                    index++;
                }
            }

            var rect = MilestoneProgress.sizeDelta;
            rect.y = MilestoneProgressPointPrototype.rect.height * index;
            MilestoneProgress.sizeDelta = rect;
            MilestoneProgressPointPrototype.gameObject.SetActive (false);
        }
        QueueLayer.gameObject.SetActive (false);
        if (gp.Major && !string.IsNullOrEmpty (gp.Requirement)) {
            _previewCatProgressSlider.gameObject.SetActive (false);
            _preview.sprite = Logic.GetGlobalProgressionIcon (gp.Id);
            _previewProgressSliderFill.sprite = Logic.GetSprite ("UI/UpgradeBar");
            _previewProgressSliderHandle.sprite = Logic.GetSprite ("UI/UpgradeHandle");
            _previewProgressSlider.value = gp.GetValue (true);
            _previewProgressSlider.gameObject.SetActive (true);
            MinorGPObj.gameObject.SetActive (false);
            _preview.transform.parent.gameObject.SetActive (true);
            leftGPObject.gameObject.SetActive (!string.IsNullOrEmpty (gp.Requirement));
            if (leftGPObject.gameObject.activeSelf) {
                leftGPIcon.sprite = Logic.GetGlobalProgressionIcon (gp.Requirement);
                leftGPTooltip.Key = gp.Requirement + "_NAME";
            }
            if (_previewProgressSlider.value == 1.0f) {
                _previewProgress.text = TextResources.GetString ("UNLOCKED");
            } else {
                _previewProgress.text = gp.GetValueText ();
            }
        } else {
            _previewProgressSlider.gameObject.SetActive (false);
            MinorGPObj.gameObject.SetActive (true);
            MinorBackgroundIcon.sprite = Logic.GetGlobalProgressionIcon (gp.Id);
            MinorBackgroundToWiki.Key = gp.Id;
            MinorBackgroundToWiki.gameObject.SetActive (gp.IsFinished ());
            MinorBackgroundTooltip.Key = gp.Id + "_NAME";
            _preview.transform.parent.gameObject.SetActive (false);
            leftGPObject.gameObject.SetActive (false);
        }

        KnowledgePrototype.gameObject.SetActive (true);
        foreach (GameObject go in GPKnowledges) {
            Destroy (go);
        }
        GPKnowledges.Clear ();
        var c = 0;
        if (!string.IsNullOrEmpty (gp.SpecialTextUnlock)) {
            c += 1;
            var go = UnityUtils.CloneUIElement (KnowledgePrototype.gameObject);
            go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString (gp.SpecialTextUnlock);
            GPKnowledges.Add (go);
        }
        if (gp.HypeMult > 0) {
            c += 1;
            var go = UnityUtils.CloneUIElement (KnowledgePrototype.gameObject);
            go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("HYPE_MULTIPLIER") + ": " + Logic.ColorTransform ("MILESTONE_POINT", (gp.HypeMult * 100).ToString () + "%");
            GPKnowledges.Add (go);
        }
        if (gp.ArticleQuality > 0) {
            c += 1;
            var go = UnityUtils.CloneUIElement (KnowledgePrototype.gameObject);
            go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("BASE_ARTICLE_QUALITY") + ": " + Logic.ColorTransform ("MILESTONE_POINT", (gp.ArticleQuality * 100).ToString () + "%");
            GPKnowledges.Add (go);
        }
        if (gp.MaxMLCapacity > 0) {
            c += 1;
            var go = UnityUtils.CloneUIElement (KnowledgePrototype.gameObject);
            go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("MAX_ML_CAPACITY") + ": " + Logic.ColorTransform ("ML_CAPACITY_COLOR", gp.MaxMLCapacity.ToString ());
            GPKnowledges.Add (go);
        }
        if (gp.ResearchersValue > 0) {
            c += 1;
            var go = UnityUtils.CloneUIElement (KnowledgePrototype.gameObject);
            go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("BASE_RESEARCHERS_VALUE") + ": " + Logic.ColorTransform ("MILESTONE_POINT", (gp.ResearchersValue * 100).ToString () + "%");
            GPKnowledges.Add (go);
        }
        if (gp.ResearchersExpMult > 0) {
            c += 1;
            var go = UnityUtils.CloneUIElement (KnowledgePrototype.gameObject);
            go.transform.Find ("Text").GetComponent<TMP_Text> ().text = TextResources.GetString ("RESEARCHERS_EXP_GAINED_MULT") + ": " + Logic.ColorTransform ("MILESTONE_POINT", (gp.ResearchersExpMult * 100).ToString () + "%");
            GPKnowledges.Add (go);
        }
        CatsKnowledges.gameObject.SetActive (c > 0);
        var rect2 = CatsKnowledges.sizeDelta;
        rect2.y = KnowledgePrototype.rect.height * c;
        CatsKnowledges.sizeDelta = rect2;
        ReceivedKnowledgeText.gameObject.SetActive (c > 0 && !DrKatzWorkingText.gameObject.activeSelf);
        KnowledgePrototype.gameObject.SetActive (false);

        ResearchBtns.ForEach (b => b.ForceRedraw ());
        GlobalProgressPointButtons.ForEach (b => b.ForceRedraw ());
    }

    private void OnSelected (BuildingData data)
    {
        if (data.Hidden) {
            return;
        }
        Survey.gameObject.SetActive (false);
        Sound.Play ("SELECT_SOUND", SoundGroup.UI);
        if (data.UnlockObjective != null && data.UnlockObjective.Length > 0 && StaticData.Objectives.FindIndex (o => o.Id == data.UnlockObjective) == -1) {
            return;
        }
        Milestones.gameObject.SetActive (false);
        ReceivedKnowledgeText.gameObject.SetActive (false);
        CatsKnowledges.gameObject.SetActive (false);
        HelpDrKatzText.gameObject.SetActive (false);
        MilestoneProgress.gameObject.SetActive (false);

        _previewDescription.gameObject.SetActive (data.AddMaxMLCapacity == 0);
        _previewDescriptionML.gameObject.SetActive (!_previewDescription.gameObject.activeSelf);
        _preview.transform.parent.gameObject.SetActive (true);
        _previewProgressSlider.gameObject.SetActive (true);
        leftGPObject.gameObject.SetActive (false);
        MinorGPObj.gameObject.SetActive (false);

        if (Model.IsEditor) {
            if (Model.CurrentData.AllowedResearchesInScenario.Contains (data.Id)) {
                Model.CurrentData.AllowedResearchesInScenario.Remove (data.Id);
            } else {
                Model.CurrentData.AllowedResearchesInScenario.Add (data.Id);
            }
            ReInit (false);
            return;
        }
        var lastId = string.Empty;
        if (Model.SelectedResearch != null) {
            lastId = Model.SelectedResearch.Id;
        }
        Model.SelectedResearch = data;
        SelectedGp = null;
        UpdateSelectedUpgrade ();
        ResearchBtns.Find (i => i.gameObject.name == data.Id).ForceRedraw ();
        var lastBtn = ResearchBtns.Find (i => i.gameObject.name == lastId);
        if (lastBtn != null) {
            lastBtn.ForceRedraw ();
        }
        _previewProgressSliderFill.sprite = Logic.GetSprite ("UI/ResearchBar");
        _previewProgressSliderHandle.sprite = Logic.GetSprite ("UI/ProgressHandle");
        _previewProgressSlider.value = Model.SelectedResearch.ResearchCost == 0 ? 1.0f : Model.SelectedResearch.CurResearchProgress / Model.SelectedResearch.ResearchCost;
        ReInit (true);
    }

    private void CloseAllGraphs (bool redraw = true)
    {
        var list = new List<string> ();
        foreach (var key in activeGraphs) {
            list.Add (key);
        }
        foreach (var key in list) {
            ChangeGraphState (key, redraw && key == list.LastItem ());
        }
        if (redraw) {
            UpdateGraphRoots ();
        }
    }

    private void UpdateGraphRoots ()
    {
        for (int i = Mathf.Min (GraphRoots.Count, activeGraphs.Count); i < GraphRoots.Count; i++) {
            GraphRoots[i].gameObject.SetActive (false);
        }
        for (int i = 0; i < Mathf.Min (GraphRoots.Count, activeGraphs.Count); i++) {
            GraphRoots[i].gameObject.SetActive (true);
        }
    }

    private void ChangeGraphState (string key, bool redraw = true)
    {
        if (Model == null) {
            return;
        }
        if (Model.DestroyingScene) {
            return;
        }
        if (activeGraphs == null) {
            return;
        }
        if (!activeGraphs.Contains (key)) {
            if (activeGraphs.Count == StaticData.Settings.MaxGraphStatsShow) {
                var newKey = activeGraphs[replaceGraphId];
                activeGraphs.Remove (newKey);
                activeColors.RemoveAt (replaceGraphId);
                var oldGO = ChooseGraphButtons.Find (i => i.name == newKey);
                if (oldGO != null) {
                    oldGO.transform.Find ("Active").gameObject.GetComponent<Image> ().gameObject.SetActive (false);
                    oldGO.transform.Find ("GraphColor").gameObject.GetComponent<Image> ().gameObject.SetActive (false);
                }
                replaceGraphId = (replaceGraphId + 1) % StaticData.Settings.MaxGraphStatsShow;
            }
            activeGraphs.Add (key);
            for (var i = 0; i < StaticData.Settings.MaxGraphStatsShow; ++i) {
                if (!activeColors.Contains (graphColors[i])) {
                    activeColors.Add (graphColors[i]);
                }
            }

            var go = ChooseGraphButtons.Find (i => i.name == key);
            if (go != null) {
                go.transform.Find ("Active").gameObject.GetComponent<Image> ().gameObject.SetActive (true);
                var image = go.transform.Find ("GraphColor").gameObject.GetComponent<Image> ();
                image.gameObject.SetActive (true);
            }
        } else {
            replaceGraphId = 0;
            var index = activeGraphs.FindIndex (i => i == key);
            activeGraphs.Remove (key);
            activeColors.RemoveAt (index);
            var go = ChooseGraphButtons.Find (i => i.name == key);
            if (go != null) {
                go.transform.Find ("Active").gameObject.GetComponent<Image> ().gameObject.SetActive (false);
                go.transform.Find ("GraphColor").gameObject.GetComponent<Image> ().gameObject.SetActive (false);
            }
        }
        if (redraw) {
            RedrawGraphs (false);
            RedrawLegend ();
        }
    }

    private void InitStat (string id, GameObject go)
    {
        var arr = id.Split ('_');
        var mainId = arr[0];
        if (arr.Length == 3) {
            mainId += "_" + arr[1];
        }
        Button button = go.GetComponent<Button> ();
        if (button == null) {
            return;
        }
        button.onClick.RemoveAllListeners ();
        button.onClick.AddListener (delegate {
            Sound.Play ("DEFAULT_SOUND", SoundGroup.UI);
            changingAnotherToggle = true;
            ChangeGraphState (id);
            foreach (var t2 in StatGroupsToggles) {
                t2.isOn = false;
            }
            changingAnotherToggle = false;
            UpdateGraphRoots ();
        });
        button.gameObject.name = id;
        var icon = button.gameObject.transform.Find ("Icon");
        if (icon == null) {
            return;
        }
        if (Logic.IsCat (mainId)) {
            icon.gameObject.GetComponent<Image> ().sprite = Logic.GetItemSprite (mainId + "_DEFAULT");
        } else if (Logic.IsItem (mainId)) {
            icon.gameObject.GetComponent<Image> ().sprite = Logic.GetItemSprite (mainId);
        } else {
            icon.gameObject.GetComponent<Image> ().sprite = Logic.GenerateStatSprite (id);
        }
        button.gameObject.transform.Find ("Active").gameObject.GetComponent<Image> ().gameObject.SetActive (activeGraphs.Contains (id));
        button.gameObject.GetComponent<TooltipHelper> ().Key = id + "_STAT";
        ChooseGraphButtons.Add (button.gameObject);
        var lastArr = arr[arr.Length - 1];
        var category = icon.gameObject.transform.Find ("CategoryIcon");
        if (category == null) {
            return;
        }
        var fstat = StaticData.FactoryStats.Find (i => i.Id == id);
        if (lastArr != id && (fstat == null || !fstat.NoCategory)) {
            if (Logic.GetSprite ("StatIcons/" + lastArr) != null) {
                category.gameObject.SetActive (true);
                category.GetComponent<Image> ().sprite = Logic.GetSprite ("StatIcons/" + lastArr);
            } else {
                category.gameObject.SetActive (false);
            }
        } else {
            Destroy (category.gameObject);
        }
    }

    private void StatToggleValueChanged (Toggle t)
    {
        if (changingAnotherToggle) {
            return;
        }
        Sound.Play ("DEFAULT_SOUND", SoundGroup.UI);
        if (t.isOn) {
            CloseAllGraphs (false);
            changingAnotherToggle = true;
            foreach (var t2 in StatGroupsToggles) {
                if (t2 != t) {
                    t2.isOn = false;
                }
            }
            changingAnotherToggle = false;
            var index = Mathf.Min (GraphsInToggle[t].Count - 1, StaticData.Settings.MaxGraphStatsShow - 1);
            foreach (var graph in GraphsInToggle[t]) {
                ChangeGraphState (graph, graph == GraphsInToggle[t][index]);
            }
            UpdateGraphRoots ();
        } else {
            changingAnotherToggle = true;
            CloseAllGraphs ();
            foreach (var t2 in StatGroupsToggles) {
                t2.isOn = false;
            }
            changingAnotherToggle = false;
        }
    }
}
