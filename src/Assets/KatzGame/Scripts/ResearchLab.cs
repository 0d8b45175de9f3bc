/*
 * Runs a research lab that turns an assigned researcher's work into research points, one article
 * at a time. Each tick, StartTick first relinks the researcher from its saved id. It then finishes
 * or advances the current article and, when the lab is idle, calls TryGrabNewData. That call
 * charges money, computes the article's value and reserves it in ReservedResearch. EndTick then
 * moves Time toward Data.WorkTime. ToJson caches its output in prevSave, so code that changes
 * saved fields resets PrevSaveValid to force a rewrite.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class ResearchLab : CraftBuilding
{
    /// <summary>
    /// Money charged for the current article: the researcher's MoneyPerArticle, halved when the
    /// researcher is proficient in one of the research categories, and reset to the full rate after
    /// completion.
    /// </summary>
    public int CurrentMoneyPerArticle;

    /// <summary>
    /// Only ResearcherId is saved; StartTick restores this reference from it after loading.
    /// </summary>
    public Researcher Researcher;
    /// <summary>
    /// The article in progress: its ResearchValue is added to ReservedResearch when it starts and
    /// subtracted on completion or in ClearResearch.
    /// </summary>
    public MLData dataForArticle;
    /// <summary>
    /// Empty means no researcher assigned; a non-empty id with a null Researcher makes StartTick
    /// look the researcher up.
    /// </summary>
    public string ResearcherId = string.Empty;

    /// <summary>
    /// Returns the cached prevSave while PrevSaveValid holds; otherwise writes each field by hand,
    /// caches the string and marks it valid, so a changed saved field must clear PrevSaveValid or
    /// the old JSON is saved again.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;
        StringWriter stringWriter = new StringWriter();
        JsonTextWriter jsonTextWriter1 = new JsonTextWriter((TextWriter)stringWriter);
        jsonTextWriter1.WriteStartObject();
        jsonTextWriter1.WritePropertyName("$type");
        // The "$type" entry names the concrete type and assembly so a type-aware reader can
        // rebuild a ResearchLab rather than a base building.
        jsonTextWriter1.WriteValue("ResearchLab, Assembly-CSharp");
        // Blueprint, Locked and LockedInEditor are written only when true; a reader treats a
        // missing flag as false.
        if (Blueprint)
        {
            jsonTextWriter1.WritePropertyName("Blueprint");
            jsonTextWriter1.WriteValue(true);
        }
        jsonTextWriter1.WritePropertyName("BData");
        serializer.Serialize((JsonWriter)jsonTextWriter1, (object)BData);
        jsonTextWriter1.WritePropertyName("dataForArticle");
        serializer.Serialize((JsonWriter)jsonTextWriter1, (object)dataForArticle);
        jsonTextWriter1.WritePropertyName("Coordinate");
        serializer.Serialize((JsonWriter)jsonTextWriter1, (object)Coordinate);
        jsonTextWriter1.WritePropertyName("Angle");
        jsonTextWriter1.WriteValue(Angle);
        if (Locked)
        {
            jsonTextWriter1.WritePropertyName("Locked");
            jsonTextWriter1.WriteValue(Locked);
        }
        if (LockedInEditor)
        {
            jsonTextWriter1.WritePropertyName("LockedInEditor");
            jsonTextWriter1.WriteValue(LockedInEditor);
        }
        jsonTextWriter1.WritePropertyName("tiles");
        jsonTextWriter1.WriteStartArray();
        foreach (Vector3Int tile in tiles)
            serializer.Serialize((JsonWriter)jsonTextWriter1, (object)tile);
        jsonTextWriter1.WriteEndArray();
        jsonTextWriter1.WritePropertyName("Time");
        jsonTextWriter1.WriteValue(Time);
        jsonTextWriter1.WritePropertyName("ResearcherId");
        // The researcher is stored by id only, never as an object.
        jsonTextWriter1.WriteValue(ResearcherId);
        jsonTextWriter1.WritePropertyName("CurrentMoneyPerArticle");
        jsonTextWriter1.WriteValue(CurrentMoneyPerArticle);
        jsonTextWriter1.WritePropertyName("FinishedWorkingThisTick");
        jsonTextWriter1.WriteValue(FinishedWorkingThisTick);
        jsonTextWriter1.WriteEndObject();
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public override bool IsLab => true;

    public override bool IsOpticCable()
    {
        return false;
    }

    /// <summary>
    /// Pasting another building's configuration has no effect on a lab.
    /// </summary>
    public override void PasteConfig(Building b)
    {
    }

    /// <summary>
    /// A KATZ_RESEARCH_LAB, or a lab without a researcher, shows its localized name with a coloured
    /// blueprint prefix when Blueprint is set; any other lab shows "name: researcher name".
    /// </summary>
    public override string GetTooltipName()
    {
        if (Data.Id == "KATZ_RESEARCH_LAB" || Researcher == null)
            return (Blueprint ? Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT", true) + " - ") : "") + Localization.TextResources.GetString(Data.Id + "_NAME", true);
        return Localization.TextResources.GetString(Data.Id + "_NAME", true) + ": " + Researcher.GetActualName();
    }

    /// <summary>
    /// r must not be null because r.Id is read; the lab takes the researcher's work time and money
    /// rate but leaves any article in progress untouched.
    /// </summary>
    public void SetResearcher(Researcher r)
    {
        PrevSaveValid = false;
        Researcher = r;
        ResearcherId = r.Id;
        Data.WorkTime = r.WorkTime;
        CurrentMoneyPerArticle = r.MoneyPerArticle;
    }

    /// <summary>
    /// ClearResearch runs before the researcher is detached, so the reservation is undone while
    /// dataForArticle still exists.
    /// </summary>
    public override void Clear()
    {
        PrevSaveValid = false;
        ClearResearch();
        Researcher = null;
        ResearcherId = string.Empty;
    }

    /// <summary>
    /// Undoes a running article: its reserved value is released, and the visual bar loses the share
    /// earned so far. For example, value 6, WorkTime 10 and Time 4 remove 2.4.
    /// </summary>
    public void ClearResearch()
    {
        PrevSaveValid = false;
        if (CraftInProgress)
        {
            ActiveComponent.Model.CurrentData.ReservedResearch -= dataForArticle.ResearchValue;
            ActiveComponent.Model.CurrentResearchVisualValue -= (float)(dataForArticle.ResearchValue * (double)Time / Data.WorkTime);
        }
        dataForArticle = null;
        Time = 0;
        CraftInProgress = false;
        FinishedWorkingThisTick = false;
    }

    public bool HasResearcher()
    {
        return Researcher != null;
    }

    /// <summary>
    /// When BData already exists, Data.WorkTime is read before any forced re-clone and written back
    /// after it, so a data refresh keeps the researcher-derived work time.
    /// </summary>
    public override void Init(BuildingData data)
    {
        if (BData != null)
        {
            int workTime = Data.WorkTime;
            if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
                BData = Logic.Clone(data);
            Data.WorkTime = workTime;
        }
        else if (BData == null || ActiveComponent.Controller.ForceUpdateDataInBuildings)
            BData = Logic.Clone(data);
        // Only KATZ_RESEARCH_LAB assigns itself the first researcher in the list, which must
        // therefore be non-empty; other labs wait for SetResearcher or a saved id.
        if (Data.Id != "KATZ_RESEARCH_LAB")
            return;
        Researcher = ActiveComponent.Model.CurrentData.Researchers[0];
        ResearcherId = Researcher.Id;
        Data.WorkTime = Researcher.WorkTime;
    }

    /// <summary>
    /// Starts an article only when StartTick finds the lab idle, so resetting Time and
    /// dataForArticle on the early exits needs no reservation release.
    /// </summary>
    private void TryGrabNewData()
    {

        string findId = ActiveComponent.Model.CurrentData.CurrentResearchId;
        // An empty id means no research is selected.
        if (findId.Length == 0)
            return;
        BuildingData buildingData = (BuildingData)null;
        BuildingUpgrade upgrade = ActiveComponent.Model.CurrentData.Upgrades.Find(i => i.Id == findId);

        float curProgress = 0.0f;
        float cost = 0.0f;
        List<string> categories = new List<string>();
        string itemCategories = string.Empty;
        int resComplexity = 0;
        if (upgrade != null)
        {
            if (upgrade.IsResearched())
            {
                Time = 0;
                dataForArticle = null;
                return;
            }
            // Research that consumes an item per article can only be worked at a RESEARCH_HUB.
            if (upgrade.ItemPerArticle != null && Data.Id != "RESEARCH_HUB")
            {
                Time = 0;
                dataForArticle = null;
                return;
            }
            // An upgrade uses its parent research's categories plus "UPGRADE", but its own
            // progress and cost.
            findId = upgrade.ParentId;
            foreach (BuildingData research in ActiveComponent.Model.CurrentData.Researches)
            {
                if (research.Id == findId)
                {
                    buildingData = research;
                    curProgress = upgrade.CurResearchProgress;
                    cost = upgrade.ResearchCost;
                    foreach (string category in buildingData.Categories)
                        categories.Add(category);
                    categories.Add("UPGRADE");

                    break;
                }
            }
        }
        else
        {
            foreach (BuildingData research in ActiveComponent.Model.CurrentData.Researches)
            {
                if (research.CurResearchProgress != (double)research.ResearchCost && research.Id == findId)
                {
                    if (research.CurResearchProgress == (double)research.ResearchCost)
                        return;
                    buildingData = research;
                    if (buildingData.IsResearched())
                    {
                        Time = 0;
                        dataForArticle = null;
                        return;
                    }
                    if (buildingData.ItemPerArticle != null && Data.Id != "RESEARCH_HUB")
                    {
                        Time = 0;
                        dataForArticle = null;
                        return;
                    }
                    curProgress = buildingData.CurResearchProgress;
                    cost = buildingData.ResearchCost;
                    categories = buildingData.Categories;
                    break;
                }
            }
        }
        if (buildingData == null)
            return;
        itemCategories = buildingData.ItemCategories;
        resComplexity = buildingData.ResearchComplexity;
        // Unless AddBadResearchers is set, every category's rounded stat must reach
        // ResearchComplexity; a stat of 4.6 rounds to 5 and passes complexity 5.
        if (!ActiveComponent.Model.CurrentData.AddBadResearchers)
        {
            foreach (string key in categories)
            {
                if (Mathf.RoundToInt(Researcher.CategoryStats[key]) < (double)resComplexity)
                    return;
            }
        }
        // Starts only while the current progress plus the research already reserved by running
        // articles is at most the cost.
        if (curProgress + (double)ActiveComponent.Model.CurrentData.ReservedResearch <= cost)
        {
            PrevSaveValid = false;
            Time = 0;
            bool flag = false;
            float num1 = 0.0f;
            int moneyPerArticle = Researcher.MoneyPerArticle;
            // Sums the rounded stats, halving those below complexity; the flag marks proficiency
            // in any category.
            foreach (string category in categories)
            {
                float num2 = Mathf.RoundToInt(Researcher.CategoryStats[category]);
                if (num2 < resComplexity)
                    num2 *= 0.5f;
                num1 += num2;
                if (Researcher.CategoryProficiencies.Contains(category))
                    flag = true;
            }
            // Proficiency halves both the money charged (integer division, so 15 becomes 7) and
            // the work time set below.
            if (flag)
                moneyPerArticle /= 2;
            // If the money is short, nothing is charged and no article starts.
            if (ActiveComponent.Model.CurrentData.Money < (double)moneyPerArticle)
                return;
            ActiveComponent.Model.CurrentData.Money -= moneyPerArticle;
            ActiveComponent.Model.CurrentData.ResearchMoneyBurned += moneyPerArticle;
            CurrentMoneyPerArticle = moneyPerArticle;
            dataForArticle = new MLData();
            CraftInProgress = true;
            // Value is the stat sum × QualityMult × (1 + BaseAddArticleValue), divided by the
            // category count and by 10, and doubled at a hub. For example, stats 8 and 4 with
            // complexity 6 give 8 + 2 = 10; with bonus 0.2 that is 12, then 6 over two categories,
            // then 0.6, or 1.2 at a hub.
            dataForArticle.ResearchValue = num1 * Researcher.QualityMult * (1f + ActiveComponent.Model.GlobalCurrentStats.BaseAddArticleValue);
            dataForArticle.ResearchValue /= (float)categories.Count;
            Data.WorkTime = flag ? Researcher.WorkTime / 2 : Researcher.WorkTime;
            dataForArticle.ResearchValue /= 10f;
            if (Data.Id == "RESEARCH_HUB")
                dataForArticle.ResearchValue *= 2f;
            // A perk bonus applies when the research's item categories match a perk's preferred
            // categories. The lab then looks in same-cluster data storages for unused raw data
            // with a matching item feature and scales the value by the best storage's quality.
            if (Researcher.Perks.Count > 0 && !string.IsNullOrEmpty(itemCategories))
            {
                // Item category ids are separated by semicolons.
                string[] strArray = itemCategories.Split(';');
                List<string> stringList = new List<string>();
                foreach (ResearcherPerk researcherPerk in Researcher.ResearcherPerks)
                {
                    if (researcherPerk.PrefItemCategories.Length > 0)
                    {
                        foreach (string str in strArray)
                        {
                            if (researcherPerk.PrefItemCategories.Contains(str))
                                stringList.Add(str);
                        }
                    }
                }
                if (stringList.Count > 0)
                {
                    // Starting at -1 lets the first match win, and later storages replace it only
                    // with a strictly higher quality.
                    float num3 = -1f;
                    DataStorage dataStorage1 = null;
                    MLData mlData = null;
                    foreach (string id1 in ActiveComponent.Model.DataStoragesIds)
                    {
                        foreach (Building building in ActiveComponent.Model.CurrentData.BuildingsDict[id1])
                        {
                            if (building.ClusterId == ClusterId)
                            {
                                DataStorage dataStorage2 = building as DataStorage;
                                if (dataStorage2.RawDatas.Count > 0)
                                {
                                    bool flag1 = false;
                                    foreach (MLData rawData in dataStorage2.RawDatas)
                                    {
                                        if (!rawData.Old)
                                        {
                                            foreach (string tag in stringList)
                                            {
                                                // Each category lists its item ids separated by
                                                // semicolons, matched against the raw data's
                                                // features.
                                                string[] strArray1 = ActiveComponent.StaticData.ItemCategories.Find(c => c.Id == tag).Items.Split(';');
                                                foreach (string id2 in strArray1)
                                                {
                                                    if (rawData.Features.Contains(id2))
                                                    {
                                                        flag1 = true;
                                                        break;
                                                    }
                                                }
                                                if (flag1)
                                                    break;
                                            }
                                            if (flag1)
                                            {
                                                float num4 = dataStorage2.CalcDataQuality();
                                                if ((double)num4 > num3)
                                                {
                                                    num3 = num4;
                                                    dataStorage1 = dataStorage2;
                                                    mlData = rawData;
                                                }
                                                // Only the first matching raw data per storage is
                                                // considered, since quality is computed per storage.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (mlData != null)
                    {
                        // Marking the data Old stops it boosting another article.
                        mlData.Old = true;
                        dataForArticle.QualityValue = dataStorage1.CalcDataQuality();
                        dataForArticle.ResearchValue *= dataForArticle.QualityValue;
                    }
                }
            }
            // This reservation makes later labs' start checks count this article.
            ActiveComponent.Model.CurrentData.ReservedResearch += dataForArticle.ResearchValue;
        }
    }

    public override void StartTick()
    {
        // After a load, Researcher is null while the id is set; with no match it stays null and
        // HasResearcher blocks work.
        if (ResearcherId.Length > 0 && Researcher == null)
        {
            foreach (Researcher researcher in ActiveComponent.Model.CurrentData.Researchers)
            {
                if (researcher.Id == ResearcherId)
                {
                    Researcher = researcher;
                    PrevSaveValid = false;
                    break;
                }
            }
        }
        FinishedWorkingThisTick = false;
        if (CraftInProgress)
        {
            // Deselected research drops the running article.
            if (ActiveComponent.Model.CurrentData.CurrentResearchId == string.Empty)
            {
                dataForArticle = null;
                CraftInProgress = false;
                PrevSaveValid = false;
                return;
            }
            List<string> categories = new List<string>();
            BuildingData buildingData = null;
            BuildingUpgrade upgrade = null;
            foreach (BuildingData research in ActiveComponent.Model.CurrentData.Researches)
            {
                if (research.Id == ActiveComponent.Model.CurrentData.CurrentResearchId)
                {
                    // Finished research drops the running article.
                    if (research.CurResearchProgress >= (double)research.ResearchCost)
                    {
                        dataForArticle = null;
                        CraftInProgress = false;
                        PrevSaveValid = false;
                        return;
                    }
                    buildingData = research;
                    break;
                }
            }
            if (buildingData != null)
            {
                categories = buildingData.Categories;
                if (buildingData.IsResearched())
                {
                    CraftInProgress = false;
                    dataForArticle = null;
                    Time = 0;
                    PrevSaveValid = false;
                    return;
                }
            }
            else
            {
                // An id that is not a research is looked up as an upgrade; if none matches, the
                // article is kept and nothing changes.
                upgrade = ActiveComponent.Model.CurrentData.Upgrades.Find(i => i.Id == ActiveComponent.Model.CurrentData.CurrentResearchId);
                if (upgrade == null)
                {
                    PrevSaveValid = false;
                    return;
                }
                if (upgrade.CurResearchProgress >= upgrade.ResearchCost)
                {
                    CraftInProgress = false;
                    dataForArticle = null;
                    Time = 0;
                    PrevSaveValid = false;
                    return;
                }
                // Any "UPGRADE" in the parent's categories is skipped so it appears exactly once.
                BuildingData parentResearch = Logic.GetResearch(upgrade.ParentId);
                foreach (string category in parentResearch.Categories)
                {
                    if (category != "UPGRADE")
                        categories.Add(category);
                }
                categories.Add("UPGRADE");
            }
            // EndTick clamps Time to WorkTime, so this fires on the tick after Time reaches it.
            // The item per article is taken only now, and a missing item discards the article
            // without points.
            if (Time >= (double)Data.WorkTime)
            {
                if (buildingData != null)
                {
                    if (buildingData.ItemPerArticle != null)
                    {
                        if (ActiveComponent.Model.CurrentData.PlayerPocket.Count(buildingData.ItemPerArticle.First, buildingData.ItemPerArticle.Second) == 0)
                        {
                            CraftInProgress = false;
                            dataForArticle = null;
                            Time = 0;
                            PrevSaveValid = false;
                            return;
                        }
                        ActiveComponent.Model.CurrentData.PlayerPocket.Remove(buildingData.ItemPerArticle.First, buildingData.ItemPerArticle.Second, true);
                    }
                }
                else if (upgrade != null && upgrade.ItemPerArticle != null)
                {
                    if (ActiveComponent.Model.CurrentData.PlayerPocket.Count(upgrade.ItemPerArticle.First, upgrade.ItemPerArticle.Second) == 0)
                    {
                        CraftInProgress = false;
                        dataForArticle = null;
                        Time = 0;
                        PrevSaveValid = false;
                        return;
                    }
                    ActiveComponent.Model.CurrentData.PlayerPocket.Remove(upgrade.ItemPerArticle.First, upgrade.ItemPerArticle.Second, true);
                }
                // Releases the reservation, adds the points and gives the researcher experience in
                // the article's categories. Work time and money revert to the researcher's full
                // values, since proficiency halving applied only to this article.
                ActiveComponent.Model.CurrentData.ReservedResearch -= dataForArticle.ResearchValue;
                Logic.AddPointToCurResearch(dataForArticle.ResearchValue);
                float researchValue = dataForArticle.ResearchValue;
                Researcher.AddExperience(researchValue, categories);
                CraftInProgress = false;
                FinishedWorkingThisTick = true;
                dataForArticle = null;
                Data.WorkTime = Researcher.WorkTime;
                CurrentMoneyPerArticle = Researcher.MoneyPerArticle;
                Time = 0;
                PrevSaveValid = false;
            }
            else
                ActiveComponent.Model.CurrentResearchVisualValue += (float)(dataForArticle.ResearchValue / Data.WorkTime);
        }
        // Finishing clears CraftInProgress, so a new article can start in the same tick if
        // research is not paused, a researcher is assigned and a monument is on the map.
        if (ActiveComponent.Model.CurrentData.ResearchPaused || CraftInProgress || (!HasResearcher() || !Logic.HasMonumentOnMap()))
            return;
        TryGrabNewData();
    }

    /// <summary>
    /// Adds one tick of work after StartTick. It is skipped on the tick an article finished, so a
    /// freshly grabbed article starts at 0. It is also skipped with no researcher or no article,
    /// and for cluster -1 with no current research. The clamp keeps Time at most WorkTime.
    /// </summary>
    public override void EndTick()
    {
        if (FinishedWorkingThisTick || !HasResearcher() || !CraftInProgress || ClusterId == -1 && ActiveComponent.Model.CurrentData.CurrentResearchId.Length <= 0)
            return;
        Time = Mathf.Clamp(Time + 1, 0, Data.WorkTime);
        PrevSaveValid = false;
    }
}
