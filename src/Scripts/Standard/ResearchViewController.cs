/*
 * Draws the research tree's connection lines and keeps the research progress sliders and texts in
 * step with the shared Model. Each connection image sits in _connections under the key
 * "researchId_requirementId". LinesUpdate colours these lines by researched state. LateUpdate runs
 * every frame: it highlights the requirement chain of any selected or hovered research button
 * through DrawRequredResearches, and otherwise returns non-active lines to the locked colour. It
 * then refreshes the main and category sliders for whichever research or upgrade is current.
 * ResearchOrPointsChanged refreshes the preview sliders for the selected research or the selected
 * global progress point.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using static DormitoryPrototypeView;
using System.Threading;
using TMPro;

public partial class ResearchViewController : ActiveComponent
{
    private System.Collections.Generic.List<UnityEngine.GameObject> craftReciept = new List<UnityEngine.GameObject>();
    private System.Collections.Generic.List<UnityEngine.GameObject> ChooseGraphButtons = new List<UnityEngine.GameObject>();
    private System.Collections.Generic.List<UnityEngine.UI.Toggle> StatGroupsToggles = new List<UnityEngine.UI.Toggle>();
    //map of connections (key1_key2)
    private Dictionary<string, UnityEngine.UI.Image> _connections = new Dictionary<string, UnityEngine.UI.Image>();
    //map of Global Progresses (dictionary by their names (key of Global Progress))
    private Dictionary<string, UnityEngine.UI.Slider> globalProgresses = new Dictionary<string, UnityEngine.UI.Slider>();
    private Dictionary<string, TMP_Text> globalProgressesTexts = new Dictionary<string, TMP_Text>();
    private Dictionary<string, GameObject> globalProgressesHandles = new Dictionary<string, GameObject>();
    
    /// <summary>
    /// Buttons are matched to researches by Data.Id in LinesUpdate, but by GameObject name in
    /// LateUpdate and DrawRequredResearches, so each button's object name is expected to equal its
    /// research Id.
    /// </summary>
    public System.Collections.Generic.List<ResearchButton> ResearchBtns = new List<ResearchButton>();
    public System.Collections.Generic.List<GlobalProgressPointButton> GlobalProgressPointButtons = new List<GlobalProgressPointButton>();
    //computer view
    private System.Collections.Generic.List<UnityEngine.Color> graphColors = new System.Collections.Generic.List<UnityEngine.Color>();
    private List<GameObject> Legends = new List<GameObject>();

    //Stats view
    private List<string> ActiveItemsStatsCetegories = new List<string>();

    private List<GameObject> GPKnowledges = new List<GameObject>();
    private List<GameObject> GPPointsProgress = new List<GameObject>();

    //helper veriable for knowledges
    private Dictionary<string, GameObject> Cubes = new Dictionary<string, GameObject>();
    public string CurrentCubeCategory = string.Empty;
    private List<GameObject> reports = new List<GameObject>();
    private string selectedReport = string.Empty;
    private Dictionary<string, bool> connectionVisible = new Dictionary<string, bool>();
    private Dictionary<string, GameObject> StatsObj = new Dictionary<string, GameObject>();
    private Dictionary<string, GameObject> StatsGroups = new Dictionary<string, GameObject>();
    private Dictionary<Toggle, List<string>> GraphsInToggle = new Dictionary<Toggle, List<string>>();
    private List<string> CreatedKeys = new List<string>();
    private bool showOthersStats = true;
    private int window = 60* 2;
    private float minSum = -0.01f;
    private List<string> activeGraphs = new List<string>();
    private List<Color> activeColors = new List<Color>();

    private Dictionary<bool,RectTransform> ZeroLines = new Dictionary<bool, RectTransform>();
    
    private Dictionary<bool, RectTransform> GraphsRects = new Dictionary<bool, RectTransform>();
    private List<List<RectTransform>> Graphs = new List<List<RectTransform>> ();
    private List<List<GameObject>> GraphsGo = new List<List<GameObject>>();
    private List<Transform> GraphRoots = new List<Transform>();
    /// <summary>
    /// Concurrent dictionaries let these be read and written from more than one thread without
    /// extra locking.
    /// </summary>
    private ConcurrentDictionary<string, List<double>> meanInWindow = new ConcurrentDictionary<string, List<double>>();
    private ConcurrentDictionary<string, double> minValuesInGraph = new ConcurrentDictionary<string, double>();
    private Dictionary<bool, Vector3[]> WorldGrpahRects = new Dictionary<bool, Vector3[]>();

    private List<bool> threadsFinished = new List<bool>();
    private List<Thread> graphThreads = new List<Thread>();
    private List<int> grpahIds = new List<int>();
    private Dictionary<string, Dictionary<int, UnityEngine.Vector3>> positionsFromThreads = new Dictionary<string, Dictionary<int, Vector3>>();
    private Dictionary<string, Dictionary<int, UnityEngine.Quaternion>> rotationsFromThreads = new Dictionary<string, Dictionary<int, Quaternion>>();
    private Dictionary<string, Dictionary<int, float>> sizeDeltasFromThreads = new Dictionary<string, Dictionary<int, float>>();

    private List<UnityEngine.UI.Image> Categories = new List<Image>();



    private List<UnityEngine.GameObject> Upgrades = new List<UnityEngine.GameObject>();
    private List<UnityEngine.UI.Image> UpgradesCategories = new List<Image>();

    //helper variable for upgrades
    private int oldResearchesCount = -1;

    /// <summary>
    /// Walks the requirement tree recursively and returns true if this research, or any research it
    /// depends on directly or transitively, is visible, has its unlock objective done, and names a
    /// required cube that is not yet used.
    /// </summary>
    private bool IsCubeRequiredForResearch(string id)
    {
        BuildingData d = Logic.GetResearch(id);
        // A hidden or still-locked research returns false right away, without looking at its
        // requirements.
        if (d.Hidden)
        {
            return false;
        }
        if (!Model.CurrentData.DoneObjectives.Contains(d.UnlockObjective))
        {
            return false;
        }
        if (d.CubeRequired.Length > 0 && !Logic.IsCubeUsed(d.Id))
        {
            return true;
        }
        // Only reached when this research needs no unused cube itself, so the answer comes from
        // its requirements.
        foreach (string key in d.Requirements)
        {
            if (IsCubeRequiredForResearch(key))
            {
                return true;
            }
        }
        return false;
    }
    // Wire connections between researches
    public void LinesUpdate()
    {
        // The explicit enumerators behave like foreach loops over the researches and their
        // requirement ids.
        using (System.Collections.Generic.List<BuildingData>.Enumerator enumerator = Model.CurrentData.Researches.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                BuildingData d = enumerator.Current;
                if (d.Hidden)
                {
                    continue;
                }
                ResearchButton r = ResearchBtns.Find(i => i.Data.Id == d.Id);
                // Lines of selected or hovered buttons are skipped here and left to the
                // highlighting that LateUpdate redraws each frame.
                if (r != null && !r.SelectedBool && !r.ComicsHover.Hovered)
                {
                    using (System.Collections.Generic.List<string>.Enumerator enumerator2 = d.Requirements.GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            string s = enumerator2.Current;
                            // Empty requirement ids are ignored.
                            if (s.Length > 0)
                            {
                                BuildingData d2 = Model.CurrentData.Researches.Find(b => b.Id == s);
                                if (d2 != null)
                                {
                                    // A line counts as active when either end is researched;
                                    // otherwise it is locked, and the button's cube highlight is
                                    // switched off.
                                    if (d.IsResearched() || d2.IsResearched())
                                    {
                                        // _connections must already hold an entry for every
                                        // research/requirement pair, or the indexer throws.
                                        _connections[d.Id + "_" + d2.Id].color = Logic.GetUIColor("LINE_ACTIVE").AsNormalizedFloat();
                                        _connections[d.Id + "_" + d2.Id].transform.SetAsLastSibling();
                                    }
                                    else
                                    {
                                        r.HighlightCube(false, false);
                                        _connections[d.Id + "_" + d2.Id].color = Logic.GetUIColor("LINE_LOCKED").AsNormalizedFloat();
                                    }
                                    UnityEngine.Vector2 size = _connections[d.Id + "_" + d2.Id].GetComponent<RectTransform>().sizeDelta;
                                    // Line thickness is reset to 3 whatever the state.
                                    size.y = 3;
                                    _connections[d.Id + "_" + d2.Id].GetComponent<RectTransform>().sizeDelta = size;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    private void ResearchOrPointsChanged()
    {
        // Does nothing while the view is inactive.
        if (!gameObject.activeSelf)
        {
            return;
        }
        if (Model.SelectedResearch != null)
        {
            // For the research being worked on, the main slider uses the smoothed visual value;
            // for any other selected research, the preview slider uses stored progress. For
            // example, stored progress 30 against a cost of 120 gives 0.25, and a cost of 0 counts
            // as full.
            if (Model.SelectedResearch.Id == Model.CurrentData.CurrentResearchId)
            {
                _researchProgressSlider.value = ((Model.SelectedResearch.ResearchCost == 0) ? 1f : (Model.CurrentResearchVisualValue / (float)Model.SelectedResearch.ResearchCost));
            }
            else
            {
                _previewProgressSlider.value = ((Model.SelectedResearch.ResearchCost == 0) ? 1f : (Model.SelectedResearch.CurResearchProgress / (float)Model.SelectedResearch.ResearchCost));
            }
        }
        else if (SelectedGp != null)
        {
            // For a selected global progress point, the category slider is hidden and the preview
            // shows that point's own value and text.
            _previewCatProgressSlider.gameObject.SetActive(false);
            _previewProgress.text = SelectedGp.GetValueText();
            _previewProgressSlider.value = SelectedGp.GetValue(true);
            // Only an exact value of 1 swaps the text for the localized unlocked label.
            if (_previewProgressSlider.value == 1f)
            {
                _previewProgress.text = Localization.TextResources.GetString("UNLOCKED", true);
            }
        }
    }
    /// <summary>
    /// Returns false for null or when any non-empty requirement id is missing or unresearched; a
    /// research with no requirements returns true.
    /// </summary>
    private bool CanBeResearched(BuildingData d)
    {
        if(d == null) return false;
        foreach (string s in d.Requirements)
        {
            if (s.Length > 0)
            {
                BuildingData d2 = Model.CurrentData.Researches.Find(b => b.Id == s);
                if(d2 == null) return false;
                if (!d2.IsResearched())
                {
                    return false;
                }
            }
           
        }
        return true;
    }
    public void LateUpdate()
    {
        if (!gameObject.activeSelf)
        {
            return;
        }
        // The graph panel is moved back to its local origin once per raised flag.
        if(dirtyStatsPosition)
        {
            graphPanelRect.transform.localPosition = new Vector3(0, 0, 0);
            dirtyStatsPosition = false;
        }

        // While the dormitory view is open, a focused name field on any active researcher entry
        // sets Model.InputFieldSelected to 2.
        if (DormitoryView.gameObject.activeSelf)
        {
            var r = DormitoryView.Researchers;

            foreach (var vi in r)
            {
                if (vi.gameObject.activeSelf && vi.NameNoKatzCatName != null && vi.NameNoKatzCatName.isFocused)
                {
                    Model.InputFieldSelected = 2;
                }
            }
        }

        bool selected = false;
        foreach (ResearchButton b in ResearchBtns)

        {
            // Each selected or hovered button draws its own requirement chain, so several chains
            // can be highlighted in the same frame.
            if (b.SelectedBool || b.ComicsHover.Hovered)
            {
                BuildingData d = Model.CurrentData.Researches.Find(res => res.Id == b.name);
                DrawRequredResearches(d);
                selected = true;
            }
        }
        // With nothing selected or hovered, every line that is not active goes back to locked,
        // which clears the required-colour highlights left from earlier frames.
        if (!selected)
        {
            foreach (KeyValuePair<string, UnityEngine.UI.Image> pair in _connections)
            {
                if (pair.Value.color != Logic.GetUIColor("LINE_ACTIVE").AsNormalizedFloat())
                {
                    pair.Value.color = Logic.GetUIColor("LINE_LOCKED").AsNormalizedFloat();
                }
            }
        }
        // The current id is looked up among both researches and upgrades; the research branch runs
        // only when no upgrade matches, so an upgrade wins if both share the id.
        BuildingData bd = Model.CurrentData.Researches.Find(b => b.Id == Model.CurrentData.CurrentResearchId);
        BuildingUpgrade bu = Model.CurrentData.Upgrades.Find(b => b.Id == Model.CurrentData.CurrentResearchId);

        float current = 0, cost = 0, cat = 0;
        
        if(bd != null && bu == null)
        {
            current = bd.CurResearchProgress;
            cost = (float)bd.ResearchCost;
            cat = bd.CurCatKnowlegeProgress;
            // Progress at or past the cost, or a zero cost, counts as complete: the slider is
            // full, the category slider is hidden, and both reserved and visual progress are reset
            // to 0.
            if (current >= cost || cost == 0)
            {
                _researchProgressSlider.value = 1f;
                _catResearchProgressSlider.value = 0;
                _catResearchProgressSlider.gameObject.SetActive(false);
                Model.CurrentData.ReservedResearch = 0f;
                Model.CurrentResearchVisualValue = 0f;
                _researchProgress.text = Localization.TextResources.GetString("RESEARCH_COMPLETED", true);
            }
            else
            {
                // The visual value is clamped to the cost and shown to two decimals. For example,
                // 12.347 against a cost of 50 gives a slider value of about 0.247 and the text
                // "12.35 / 50".
                Model.CurrentResearchVisualValue = Mathf.Min(Model.CurrentResearchVisualValue, cost);
                _researchProgressSlider.value = (float)(Model.CurrentResearchVisualValue / cost);
                _researchProgress.text = (Mathf.Round(Model.CurrentResearchVisualValue * 100f) / 100) + " / " + cost;
                _catResearchProgress.text = _researchProgress.text;
            }
            // When the selected research is the current one, its preview widgets mirror the main
            // ones.
            if (Model.SelectedResearch != null && bd != null && Model.SelectedResearch.Id == bd.Id)
            {
                _previewProgressSlider.value = _researchProgressSlider.value;
                _previewProgress.text = _researchProgress.text;
                _previewCatProgressSlider.value = _catResearchProgressSlider.value;
                _previewCatProgress.text = _previewProgress.text;
            }
        }
        else if (bu != null)
        {
            current = bu.CurResearchProgress;
            cost = (float)bu.ResearchCost;
            cat = bu.CurCatKnowlegeProgress;
            if (current >= cost || cost == 0)
            {
                _researchProgressSlider.value = 1f;
                _catResearchProgressSlider.value = 0;
                _catResearchProgressSlider.gameObject.SetActive(false);
                Model.CurrentData.ReservedResearch = 0f;
                Model.CurrentResearchVisualValue = 0f;
                _researchProgress.text = Localization.TextResources.GetString("RESEARCH_COMPLETED", true);
            }
            else
            {
                Model.CurrentResearchVisualValue = Mathf.Min(Model.CurrentResearchVisualValue, cost);
                _researchProgressSlider.value = (float)(Model.CurrentResearchVisualValue / cost);
                // Upgrades also fill the category slider with cat/cost, for example 10 of 40 gives
                // 0.25, and show it only when cat is non-zero.
                _catResearchProgressSlider.value = (float)(cat / cost);
                _catResearchProgressSlider.gameObject.SetActive(cat != 0);
                _researchProgress.text = (Mathf.Round(Model.CurrentResearchVisualValue * 100f) / 100) + " / " + cost;
                _catResearchProgress.text = _researchProgress.text;
            }
            // The mirror needs bd, so it happens only if a research with the same id also exists
            // and is selected.
            if (Model.SelectedResearch != null && bd != null && Model.SelectedResearch.Id == bd.Id)
            {
                _previewProgressSlider.value = _researchProgressSlider.value;
                _previewProgress.text = _researchProgress.text;
                _previewCatProgress.text = _previewProgress.text;
                _previewCatProgressSlider.value = _catResearchProgressSlider.value;
            }
        }
    }

    /// <summary>
    /// Recursively colours the lines from a research down to its unresearched requirements with the
    /// required colour.
    /// </summary>
    private void DrawRequredResearches(BuildingData research)
    {
        foreach(string req in research.Requirements)
        {
            if (req.Length > 0)
            {
                BuildingData reqD = Model.CurrentData.Researches.Find(b => b.Id == req);
                if (reqD != null)
                {
                    // A visible, unlocked research that still needs an unused cube gets its cube
                    // highlighted instead, and that requirement's line is skipped, unless its
                    // button is hovered, in which case the line is still coloured.
                    if ((!research.Hidden) && Model.CurrentData.DoneObjectives.Contains(research.UnlockObjective) && !string.IsNullOrEmpty(research.CubeRequired) && !Logic.IsCubeUsed(research.Id))
                    {
                        ResearchButton d = ResearchBtns.Find(c => c.gameObject.name == research.Id);
                        if (!d.ComicsHover.Hovered)
                        {
                            d.HighlightCube(true, false);
                            continue;
                        }

                    }
                    
                    // Recursion stops at the first researched end, so lines touching researched
                    // nodes keep whatever colour they already had.
                    if (!research.IsResearched() && !reqD.IsResearched())
                    {
                        _connections[research.Id + "_" + req].color = Logic.GetUIColor("LINE_REQUIRED").AsNormalizedFloat();
                        DrawRequredResearches(reqD);
                    }
                }
            }
        }
    }
}
