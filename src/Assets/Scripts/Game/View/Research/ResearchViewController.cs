/*
 * Refreshes a research screen from the model's current data. It shows only the collected cubes
 * that some pending research still needs, and it toggles navigation buttons and lock overlays by
 * editor, tutorial, scenario and territory state. Redraw calls RedrawCubes first, then sets button
 * and lock visibility, then refreshes whichever sub-views are currently active. SetData stores the
 * building and redraws once. When the building has a pocket reference, SetData also hooks Redraw
 * to that pocket's update event so later changes repaint the panel.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class ResearchViewController : ActiveComponent
{
    /// <summary>
    /// A cube stays visible only if its count is above zero and at least one research needs that
    /// cube, is not hidden, has an objective other than "ML", is not in CubesUsedInResearches and
    /// is not researched. For example, with 3 cubes but every research needing them already done,
    /// the cube is hidden.
    /// </summary>
    public void RedrawCubes()
    {
        var data = Model.CurrentData;
        foreach (var i in data.CubesCollected)
        {
            var cube = Cubes[i.Key];
            var active = i.Value > 0;
            cube.gameObject.SetActive(active);
            if (i.Value > 0) cube.transform.Find("Cou").GetComponent<TMPro.TMP_Text>().text = i.Value.ToString();

            if (active)
            {
                bool needDisable = false;
                foreach (var a in data.Researches)
                {
                    if (!a.Hidden && a.UnlockObjective != "ML" && !string.IsNullOrEmpty(a.CubeRequired) && a.CubeRequired == i.Key
                        && !data.CubesUsedInResearches.Contains(a.Id) && !a.IsResearched())
                    {
                        needDisable = true;
                    }
                }

                if (!needDisable)
                    cube.gameObject.SetActive(false);
            }
        }
    }

    protected override void Redraw()
    {
        RedrawCubes();

        ToRoutesBtn.gameObject.SetActive(!Model.IsEditor);
        TradingLock.gameObject.SetActive(!Model.IsEditor);

        ToRoutesBtn.enabled = Model.CurrentData.ZeppelinInterfaceAvialable;
        Lock.gameObject.SetActive(!Model.CurrentData.ZeppelinInterfaceAvialable);
        ToRoutesTooltip.enabled = !ToRoutesBtn.enabled;
        ToStatsBtn.gameObject.SetActive(Model.CurrentData.TutorialDone && !Model.IsEditor);
        var lab = Model.CurrentData.Researches.Find(i => i.Id == "RESEARCH_LAB");
        bool active = true;
        // Outside tutorials and scenarios, active stays true. Inside them, the lab-gated buttons
        // appear only if the scenario allows RESEARCH_LAB.
        if ((Model.IsTutorial || Model.IsScenario)) active = Model.CurrentData.AllowedResearchesInScenario.Contains("RESEARCH_LAB");

        // The lab research must exist in Researches, because Find returns null otherwise and
        // IsResearched would throw.
        var tavernActive = (lab.IsResearched() || (Model.CurrentData.TutorialDone && Model.CurrentData.FastFeaturesStart));
        ToTavernBtn.gameObject.SetActive(tavernActive && active);
        AddResearch.gameObject.SetActive(lab.IsResearched() && active);
        ToHostelBtn.gameObject.SetActive(tavernActive && active);

        // Trading needs any trade port, or failing that any trade spot, standing on a tile whose
        // territory value is 0. The second loop runs only when no port qualifies.
        bool flag = false;
        foreach (Building tradePort in Model.CurrentData.BuildingsDict["TRADE_PORT"])
        {
            if (Model.CurrentData.Territories[tradePort.Coordinate.x, tradePort.Coordinate.y] == 0)
            {
                flag = true;
                break;
            }
        }
        if (!flag)
        {
            foreach (Building tradeSpot in Model.CurrentData.BuildingsDict["TRADE_SPOT"])
            {
                if (Model.CurrentData.Territories[tradeSpot.Coordinate.x, tradeSpot.Coordinate.y] == 0)
                {
                    flag = true;
                    break;
                }
            }
        }

        ToTradingBtn.gameObject.SetActive(flag && Model.CurrentData.TutorialDone);
        if (!flag) TradingLock.Key = "BUY_TERRITORY_WITH_PORT";
        // This runs after the port check, so an unfinished tutorial's key replaces the
        // missing-port key.
        if (!Model.CurrentData.TutorialDone) TradingLock.Key = "COMPLETE_TUTORIAL";

        // Only sub-views that are already shown are refreshed.
        if (Stats.gameObject.activeSelf) RedrawGraphs(true);
        if (ResearchTree.gameObject.activeSelf) ReInit(false);

        if (DormitoryView.gameObject.activeSelf) DormitoryView.BuyPlaceRedraw();

        if (Model.IsEditor)
        {
            objectDetails.gameObject.SetActive(!Model.IsEditor);
            _articles.gameObject.SetActive(!Model.IsEditor);
        }

        StatsLock.gameObject.SetActive(true);
        if (Model.IsEditor) StatsLock.Key = "LOCKED_IN_EDITOR";
        HostelLock.gameObject.SetActive(!Model.IsEditor);
        TavernLock.gameObject.SetActive(!Model.IsEditor);
    }

    protected void SetData(Monument building)
    {
        this._building = building;
        Redraw();

        // Redraw has already run, so passing null still refreshes the panel but skips the title,
        // the wiki key and the listener setup.
        if (_building == null) return;

        if (title != null)
        {
            title.text = Localization.TextResources.GetString(building.Data.Id + "_NAME", true);
        }
        if (wiki != null)
        {
            wiki.Key = building.Data.Id;
        }

        if (_building.PocketRef != null)
            _building.PocketRef.OnPocketUpdated.AddListener(Redraw);
    }
}
