/*
 * A point on the global progression track that fills either by adding value toward MajorValue or
 * by finishing the research named in UnlockWithResearch. Points chain through Requirement, which
 * holds the Id of an earlier point. A non-major point sits between that start point and the major
 * point sharing its Requirement, placed by PositionX. All checks read shared state from
 * ActiveComponent.Model.CurrentData: GlobalProgress, Researches and DoneObjectives. AddValue is
 * the write path: once a point is full, it applies this point and any ready dependents through
 * Logic.ApplyGlobalProgression, then moves the current point on.
 */
using UnityEngine;

public class GlobalProgressionPoint : BaseKeyData
{
    public bool Major;
    public string ProgressAttachedToResearch;
    public string Requirement;
    public string UnlockObjective;
    public string UnlockWithResearch;
    public string ResearchRef;
    public float PositionX;
    public float CurValue;
    public float MajorValue;
    public float ValuePerSatisfaction;
    public float ValuePerAddCat;
    public float ValuePerUpgradeCat;
    public float ValuePerResearchCompleted;
    public float ValuePerHighLoyaltySuccess;
    public string Comics;
    public float HypeMult;
    public float ArticleQuality;
    public int MaxMLCapacity;
    public float ResearchersValue;
    public float ResearchersExpMult;
    public string MonumentVisualUpgrade;
    public bool Hidden;
    public string SpecialTextUnlock;
    public string Type;
    public int SortingOrder;

    public bool IsUnlocked()
    {
        // A point is unlocked when it has no objective, or when its objective is in
        // DoneObjectives.
        if (string.IsNullOrEmpty(UnlockObjective)) return true;
        if (ActiveComponent.Model.CurrentData.DoneObjectives.Contains(UnlockObjective)) return true;

        return false;
    }

    public bool IsComics()
    {
        if (string.IsNullOrEmpty(Comics)) return false;

        return true;
    }

    /// <summary>
    /// A research-linked point counts as one requirement line; any other point counts one line for
    /// each positive per-action value.
    /// </summary>
    public int GetTooltipReqCount()
    {
        if (!string.IsNullOrEmpty(UnlockWithResearch)) return 1;

        int res = 0;
        if (ValuePerAddCat > 0) res++;
        if (ValuePerSatisfaction > 0) res++;
        if (ValuePerUpgradeCat > 0) res++;
        if (ValuePerResearchCompleted > 0) res++;
        if (ValuePerHighLoyaltySuccess > 0) res++;

        return res;
    }

    /// <summary>
    /// Counts the reward lines to show: one for each positive bonus value, plus one for
    /// SpecialTextUnlock when it is set.
    /// </summary>
    public int GetTooltipResCount()
    {
        int res = 0;
        if (HypeMult > 0) res++;
        if (ArticleQuality > 0) res++;
        if (MaxMLCapacity > 0) res++;
        if (ResearchersValue > 0) res++;
        if (ResearchersExpMult > 0) res++;
        if (!string.IsNullOrEmpty(SpecialTextUnlock)) res++;

        return res;
    }

    /// <summary>
    /// Returns a fill fraction. Research-linked points give 0 while their Requirement point is
    /// unfinished, 1 once researched, and otherwise progress / cost (30 of 120 gives 0.25). Value
    /// points give CurValue / MajorValue, or 1 when MajorValue is 0. Ids in Requirement and
    /// UnlockWithResearch must exist in their lists, because the Find results are used without a
    /// null check.
    /// </summary>
    public float GetValue(bool useCurVisual = true)
    {
        if (!IsUnlocked()) return 0f;

        if (!string.IsNullOrEmpty(UnlockWithResearch))
        {
            if (!string.IsNullOrEmpty(Requirement))
            {
                var req = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == Requirement);
                if (!req.IsUnlocked() || !req.IsFinished())
                    return 0f;
            }
            var r = ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == UnlockWithResearch);
            if (r.IsResearched())
                return 1f;

            // For the research in progress, the animated visual value is used when useCurVisual is
            // set, so the bar moves smoothly.
            if (useCurVisual && UnlockWithResearch == ActiveComponent.Model.CurrentData.CurrentResearchId)
            {
                return ActiveComponent.Model.CurrentResearchVisualValue / r.ResearchCost;
            }
            else
            {
                return r.CurResearchProgress / r.ResearchCost;
            }
        }

        if (MajorValue == 0)
            return 1f;

        return CurValue / MajorValue;
    }

    public string GetValueText()
    {
        if (!IsUnlocked()) return string.Empty;
        // CanProgress is false when Requirement is empty, so a point with no Requirement never
        // shows progress text.
        if (!CanProgress()) return string.Empty;

        if (!string.IsNullOrEmpty(UnlockWithResearch))
        {
            if (!string.IsNullOrEmpty(Requirement))
            {
                var req = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == Requirement);
                if (!req.IsUnlocked() || !req.IsFinished())
                    return string.Empty;
            }
            var r = ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == UnlockWithResearch);
            if (r.IsResearched())
                return string.Empty;

            if (UnlockWithResearch == ActiveComponent.Model.CurrentData.CurrentResearchId)
            {
                if (ActiveComponent.Model.CurrentResearchVisualValue >= r.ResearchCost)
                    return string.Empty;

                // Rounds to two decimals: a visual value of 3.456 with a cost of 10 gives "3.46 /
                // 10".
                return System.Math.Round(ActiveComponent.Model.CurrentResearchVisualValue, 2) + " / " + r.ResearchCost;
            }
            else
            {
                if (r.CurResearchProgress >= r.ResearchCost)
                    return string.Empty;

                return System.Math.Round(r.CurResearchProgress, 2) + " / " + r.ResearchCost;
            }
        }

        // No text is shown when there is no target or the target has already been reached.
        if (MajorValue == 0)
            return string.Empty;

        if (CurValue >= MajorValue)
            return string.Empty;

        return System.Math.Round(CurValue, 2) + " / " + MajorValue;
    }

    /// <summary>
    /// For a non-major point, finds the value the major point must reach at this position by
    /// interpolating PositionX between the start point and the major point, with 0.25 cut from each
    /// end. For example, start at 0, major at 4.5, this point at 2.25 and MajorValue 100 give 100 *
    /// 2 / 4 = 50. Positions 0.25 and 4.25 map to 0 and 100.
    /// </summary>
    public float GetReachMilestoneValue()
    {
        if (Major)
            return MajorValue;

        var extreme = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Major && gp.Requirement == Requirement);
        var start = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == Requirement);

        return extreme.MajorValue * (PositionX - start.PositionX - 0.25f) / (extreme.PositionX - start.PositionX - 0.5f);
    }

    /// <summary>
    /// Icon fill: a major point gives 0 or 1. A non-major point gives 0.5 for its milestone value
    /// being reached plus 0.5 for its research being done.
    /// </summary>
    public float GetGlobalProgressionBarIconValue()
    {
        if (Major)
        {
            if (!IsFinished())
            {
                return 0;
            }

            return 1;
        }
        else
        {
            var empty = 0f;
            var extreme = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Major && gp.Requirement == Requirement);

            if (extreme.CurValue >= GetReachMilestoneValue())
                empty += 0.5f;

            if (ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == UnlockWithResearch).IsResearched())
                empty += 0.5f;

            return empty;
        }
    }

    public bool IsFinished()
    {
        // Checks the Requirement chain first; each earlier point must itself be unlocked and
        // finished, checked recursively.
        if (!string.IsNullOrEmpty(Requirement))
        {
            var req = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == Requirement);
            if (!req.IsUnlocked() || !req.IsFinished())
                return false;
        }
        if (!string.IsNullOrEmpty(UnlockWithResearch))
        {
            // A research-linked non-major point also needs the major point to have reached this
            // point's milestone value before the research counts.
            if (!Major)
            {
                var extreme = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Major && gp.Requirement == Requirement);

                if (extreme.CurValue < GetReachMilestoneValue())
                    return false;
            }

            var r = ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == UnlockWithResearch);

            return r.IsResearched();
        }
        else if (Major && MajorValue <= CurValue)
        {
            return true;
        }

        // A point with Comics text counts as finished once its requirements are met, unless it is
        // research-linked.
        if (!string.IsNullOrEmpty(Comics))
            return true;


        return false;
    }

    public bool CanProgress()
    {
        // A point without Requirement cannot progress, and neither can one that is locked by its
        // objective, already finished, or whose Requirement point is not finished.
        if (string.IsNullOrEmpty(Requirement)) return false;

        if (!string.IsNullOrEmpty(UnlockObjective) && !ActiveComponent.Model.CurrentData.DoneObjectives.Contains(UnlockObjective)) return false;

        if (IsFinished()) return false;

        if (!string.IsNullOrEmpty(Requirement))
        {
            var req = ActiveComponent.Model.CurrentData.GlobalProgress.Find(gp => gp.Id == Requirement);
            return req.IsUnlocked() && req.IsFinished();
        }

        return true;
    }

    public void AddValue(float value)
    {
        // Research-linked points fill through research, so added value is ignored for them.
        if (!string.IsNullOrEmpty(UnlockWithResearch)) return;

        CurValue += value;
        if (CurValue >= MajorValue)
        {
            // The value is capped at MajorValue, so extra value beyond the target is dropped.
            CurValue = MajorValue;

            Logic.ApplyGlobalProgression(this);

            // Dependents are points whose Requirement is this Id. A research-linked dependent is
            // applied if its research is already done; any other dependent is applied if it
            // reports finished.
            foreach (var i in ActiveComponent.Model.CurrentData.GlobalProgress)
            {
                if (i.Requirement == Id)
                {
                    if (!string.IsNullOrEmpty(i.UnlockWithResearch))
                    {
                        var r = ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == i.UnlockWithResearch);

                        if (r.IsResearched())
                            Logic.ApplyGlobalProgression(i);
                    }
                    else if (i.IsFinished())
                    {
                        Logic.ApplyGlobalProgression(i);
                    }
                }
            }

            // The first major point in GlobalProgress order that can progress becomes the current
            // point; if none can, the current point stays as it was.
            foreach (var gpp in ActiveComponent.Model.CurrentData.GlobalProgress)
            {
                if (gpp.Major && gpp.CanProgress())
                {
                    ActiveComponent.Model.CurrentProgressionPoint = gpp;

                    break;
                }
            }
        }
    }
}
