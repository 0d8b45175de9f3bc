/*
 * Defines three game data models. The first is a researcher whose looks, name, stats, hire price
 * and perks are rolled at random. The second is a building upgrade that collects research points
 * and unlocks when a progress counter reaches its target. The third is an unlock entry that writes
 * only a few fields to JSON. Researcher.InitAsRandom reads the tavern tier, the Twitch settings
 * and user pools, and the hired and tavern researcher lists from ActiveComponent.Model. It uses
 * these to pick values and to keep its new Id unique. BuildingUpgrade reads its counters from
 * ActiveComponent.Model.CurrentData, and its thresholds come from
 * ActiveComponent.StaticData.Settings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

public class Researcher : BaseKeyData
{
    public bool TwitchCat = false;
    public int Weight;
    public string BaseCatType;
    public string PromoName;
    public bool Unique;
    public string MainFeature;
    public string HeadFeature;
    public string ExtraFeature;

    public string Name;
    public string Origin;
    public string Education;
    public string Positions;
    public int NameId;
    public int OriginId;
    public int EducationId;
    public int PositionsId;
    public string SuggestionText = string.Empty;

    public int Value;

    public float ExpMult = 1.0f;
    public float QualityMult = 1.0f;
    public bool Developer;
    /// <summary>
    /// Skill level per research tag. InitAsRandom seeds every tag at 1.0. AddExperience indexes
    /// this dictionary directly, so each category passed to it must already be a key.
    /// </summary>
    public Dictionary<string, float> CategoryStats = new Dictionary<string, float>();
    /// <summary>
    /// Tags this researcher is proficient in. Each one earns double experience in AddExperience and
    /// costs one and a half times as much budget during generation.
    /// </summary>
    public List<string> CategoryProficiencies = new List<string>();
    public int WorkTime = 10;
    public int MoneyPerArticle = 1;
    public int MoneyHire = 30;
    public Dictionary<string, int> ResourcesHire = new Dictionary<string, int>();
    public List<string> Perks = new List<string>();
    /// <summary>
    /// Filled side by side with Perks in InitAsRandom. Each accepted perk appends its Id to Perks
    /// and the result of Logic.Clone to this list, so the two lists stay index-aligned.
    /// </summary>
    public List<ResearcherPerk> ResearcherPerks = new List<ResearcherPerk>();

    /// <summary>
    /// Rerolls the text variant ids and copies the name, origin, education and position keys from
    /// template r. It also picks one cat type and one of each feature from r's semicolon-separated
    /// lists. Stats, costs and perks are left untouched. Any empty text key falls back to r.Id plus
    /// a suffix key, so a template without text still resolves to a key.
    /// </summary>
    public void UpdateFromCat(Researcher r)
    {
        NameId = Logic.Random(0, 100);
        OriginId = Logic.Random(0, 100);
        EducationId = Logic.Random(0, 100);
        PositionsId = Logic.Random(0, 100);
        // Empty entries between semicolons are dropped so that an empty cat type cannot be picked.
        var cataTypes = r.BaseCatType.Split(';');
        var list = new List<string>();
        foreach (var t in cataTypes)
            if (t.Length > 0)
                list.Add(t);

        BaseCatType = list.GetRandomItem();
        Name = r.Name;
        Origin = r.Origin;
        Education = r.Education;
        Positions = r.Positions;

        if (string.IsNullOrEmpty(Name))
            Name = r.Id + "_NAME";
        if (string.IsNullOrEmpty(Origin))
            Origin = r.Id + "_ORIGIN";
        if (string.IsNullOrEmpty(Education))
            Education = r.Id + "_EDUCATION";
        if (string.IsNullOrEmpty(Positions))
            Positions = r.Id + "_PREV_POS";
        HeadFeature = new List<string>(r.HeadFeature.Split(';')).GetRandomItem();
        MainFeature = new List<string>(r.MainFeature.Split(';')).GetRandomItem();
        ExtraFeature = new List<string>(r.ExtraFeature.Split(';')).GetRandomItem();
        TwitchCat = false;
    }

    /// <summary>
    /// Converts raw research output into skill gain. Example: totalValue 10, ResearchToExpConvert
    /// 0.5, ExpMult 1 and GlobalExpMult 0 give 5. Split over two categories that is 2.5 each, and
    /// dividing by QualityMult 1 leaves 2.5. A proficient category gets 5.
    /// </summary>
    public void AddExperience(float totalValue, List<string> ResCategories)
    {
        totalValue *= ActiveComponent.StaticData.Settings.ResearchToExpConvert * ExpMult * (1.0f + ActiveComponent.Model.GlobalCurrentStats.GlobalExpMult);
        totalValue /= ResCategories.Count;
        totalValue /= QualityMult;
        foreach (var category in ResCategories)
        {
            int prevVal = Mathf.RoundToInt(CategoryStats[category]);
            var value = totalValue;
            if (CategoryProficiencies.Contains(category))
                value *= 2;
            // The Max keeps a stat from dropping if the computed gain is negative.
            CategoryStats[category] = Mathf.Max(CategoryStats[category], CategoryStats[category] + value);
            // A level-up is detected when the rounded stat changes. The event always reports
            // prevVal + 1. For example, a jump from 1.4 to 2.6 rounds from 1 to 3 but reports 2.
            if (prevVal != Mathf.RoundToInt(CategoryStats[category]))
            {
                Logic.AddEvent(new ResearcherSkillUpgraded(this, category, prevVal + 1));
                var argDir = new Dictionary<string, object>();
                argDir.Add("value", prevVal + 1);
                ActiveComponent.Program.Amp.Event("skillUp", argDir, null);
                Logic.UnlockAchievement("UP_CAT_RESEARCHER");
            }
        }
    }

    /// <summary>
    /// A negative NameId marks Name as a literal display name taken from a Twitch user or a
    /// suggestion. Otherwise Name is a text key, resolved to one of its variants by NameId.
    /// </summary>
    public string GetActualName()
    {
        if (NameId < 0)
            return Name;
        return Logic.GetCatText(Name, NameId);
    }

    /// <summary>
    /// Rolls a new random researcher in place, using the current fields as a template. Semicolon
    /// lists become single picks, and each text key falls back to Id plus a suffix. Stats are
    /// seeded only with Add, and Dictionary.Add throws on a key that is already present. So the
    /// call expects an object whose CategoryStats and ResourcesHire are still empty.
    /// </summary>
    public void InitAsRandom(bool suggestion = false)
    {
        // Id here is still the template's Id, because a fresh Id is only generated near the end of
        // this method.
        if (string.IsNullOrEmpty(Name))
            Name = Id + "_NAME";
        if (string.IsNullOrEmpty(Origin))
            Origin = Id + "_ORIGIN";
        if (string.IsNullOrEmpty(Education))
            Education = Id + "_EDUCATION";
        if (string.IsNullOrEmpty(Positions))
            Positions = Id + "_PREV_POS";
        // Each semicolon list is filtered of empty entries and reduced to one randomly indexed
        // item. This filtering is why the later fields hold single values afterwards.
        var cataTypes = BaseCatType.Split(';');
        var list = new List<string>();
        foreach (var t in cataTypes)
            if (t.Length > 0)
                list.Add(t);

        BaseCatType = list[Logic.Random(0, list.Count)];

        var Features = MainFeature.Split(';');
        list = new List<string>();
        foreach (var t in Features)
            if (t.Length > 0)
                list.Add(t);

        MainFeature = list[Logic.Random(0, list.Count)];

        Features = HeadFeature.Split(';');
        list = new List<string>();
        foreach (var t in Features)
            if (t.Length > 0)
                list.Add(t);

        HeadFeature = list[Logic.Random(0, list.Count)];

        Features = ExtraFeature.Split(';');
        list = new List<string>();
        foreach (var t in Features)
            if (t.Length > 0)
                list.Add(t);
        ExtraFeature = list[Logic.Random(0, list.Count)];

        // генерируем ресечера
        if (ActiveComponent.Model.GlobalData.TwitchData.ResearchesFromChat && Logic.Random(0.0f, 1.0f) < 0.7f)
        {
            // NameId of -1 marks the name as literal. Every branch whose user pool is empty
            // restores a random NameId, so a text key is used instead.
            NameId = -1;
            // Priority of pools: subscribers, when enabled and a 0–100 roll falls under
            // SubsPrioritization. Otherwise all users, when lurkers are allowed. Otherwise only
            // active users.
            if (ActiveComponent.Model.GlobalData.TwitchData.ResearcherNamesPrioritizeSubscribers && Logic.Random(0, 100) < ActiveComponent.Model.GlobalData.TwitchData.SubsPrioritization)
            {
                if (ActiveComponent.Model.TwitchSubs.Count == 0)
                    NameId = Logic.Random(0, 100);
                else
                {
                    // A random key is drawn from the dictionary, and its value becomes the
                    // displayed name.
                    Name = ActiveComponent.Model.TwitchSubs[new List<string>(ActiveComponent.Model.TwitchSubs.Keys).GetRandomItem()];
                    TwitchCat = true;
                }
            }
            else if (ActiveComponent.Model.GlobalData.TwitchData.ResearchersFromLurkers)
            {
                if (ActiveComponent.Model.TwitchAllUsers.Count == 0)
                    NameId = Logic.Random(0, 100);
                else
                {
                    Name = ActiveComponent.Model.TwitchAllUsers[new List<string>(ActiveComponent.Model.TwitchAllUsers.Keys).GetRandomItem()];
                    TwitchCat = true;
                }
            }
            else if (ActiveComponent.Model.TwitchActiveUsers.Count == 0)
                NameId = Logic.Random(0, 100);
            else
            {
                Name = ActiveComponent.Model.TwitchActiveUsers[new List<string>(ActiveComponent.Model.TwitchActiveUsers.Keys).GetRandomItem()];
                TwitchCat = true;
            }
        }
        else
            NameId = Logic.Random(0, 100);

        // A suggestion call consumes the oldest queued subscriber suggestion and overrides any
        // name chosen above. First becomes the literal name, and Second becomes the suggestion
        // text.
        if (suggestion && ActiveComponent.Model.GlobalData.TwitchData.SubscribeResearchers.Count > 0)
        {
            var tempPair = ActiveComponent.Model.GlobalData.TwitchData.SubscribeResearchers[0];
            ActiveComponent.Model.GlobalData.TwitchData.SubscribeResearchers.RemoveAt(0);
            NameId = -1;
            Name = tempPair.First;
            SuggestionText = tempPair.Second;
        }

        OriginId = Logic.Random(0, 100);
        EducationId = Logic.Random(0, 100);
        PositionsId = Logic.Random(0, 100);

        // The researcher's tier is rolled from 0 up to the tavern tier. It drives the base value,
        // the proficiency count, the cost multiplier and the number of perk rolls.
        int maxCategoryAdditionalTier = Logic.Random(0, ActiveComponent.Model.CurrentData.TavernTier + 1);
        // Example: tier 2 with a roll of 30 gives 80. A 1.0 spread and a BaseResearchersValue of
        // 0.25 then turn it into 100.
        Value = maxCategoryAdditionalTier * 25 + Logic.Random(20, 40);

        // Учитываем прокачку дерева навыков
        Value = Mathf.RoundToInt(Logic.Random(0.9f, 1.1f) * Value * (1f + ActiveComponent.Model.GlobalCurrentStats.BaseResearchersValue));

        // value is the budget spent on stat points below. Value itself stays as the reported
        // total.
        var value = (float)Value;
        var allCategories = Logic.GetAllResearchTags();
        var numOfCategories = Logic.Random(0, maxCategoryAdditionalTier + 1);
        // A 20% chance adds one extra proficiency, capped at the number of existing tags.
        if (Logic.Random(0.0f, 1.0f) < 0.2f)
        {
            ++numOfCategories;
            numOfCategories = Mathf.Min(allCategories.Count, numOfCategories);
        }

        // Shuffling makes the first numOfCategories tags a random set of proficiencies.
        allCategories.Shuffle();
        for (var i = 0; i < numOfCategories; i++)
            CategoryProficiencies.Add(allCategories[i]);


        foreach (var tag in allCategories)
            CategoryStats.Add(tag, 1.0f);

        // A positive roll lengthens WorkTime and shrinks the stat budget by the same 2 * effMult.
        // A negative roll shortens the budget cost the other way. For example, -2 gives a WorkTime
        // of 6 and adds 4 to the budget.
        var effMult = Logic.Random(-2, 2);
        WorkTime = 10;
        WorkTime += 2 * effMult;
        value -= effMult * 2;

        // Tracks the points actually handed out, weighted like the budget. It is later scaled into
        // the hire and per-article prices.
        var halyavaness = 0f;
        // The loop stops once the budget is at or below zero, so the last increment can overshoot
        // the budget.
        while (value > 0f)
        {
            var catIndex = Logic.Random(0, allCategories.Count);
            var incr = 0;

            var rnd = Logic.Random(0.0f, 1.0f);
            // Increment sizes: 10% big (6–15), 50% small (1–5), 30% medium (3–8) and 10% tiny
            // (1–2).
            if (rnd < 0.1)
                incr = Logic.Random(6, 15);
            else if (rnd < 0.6)
                incr = Logic.Random(1, 5);
            else if (rnd < 0.9)
                incr = Logic.Random(3, 8);
            else
                incr = Logic.Random(1, 2);

            // incr is always positive here, so this simply adds it to the chosen tag.
            CategoryStats[allCategories[catIndex]] = Mathf.Max(CategoryStats[allCategories[catIndex]] + incr, CategoryStats[allCategories[catIndex]]);

            // Points in a proficient tag cost one and a half times as much budget and count that
            // much more toward the price.
            if (CategoryProficiencies.Contains(allCategories[catIndex]))
            {
                value -= incr * 0.5f;
                halyavaness += incr * 0.5f;
            }

            value -= incr;
            halyavaness += incr;
        }

        // Example: 100 weighted points become 10 to 15.
        halyavaness *= Logic.Random(0.1f, 0.15f);

        // Example: with halyavaness 12 and tier 2, the multiplier is 1.2. MoneyHire is then 30 ×
        // 12 × 1.2 = 432, times a 0.6–1.4 spread. MoneyPerArticle is 1 × 12 × 1.24 ≈ 15, times the
        // spread and never below 1.
        var moneyIncrMult = (1f + 0.1f * maxCategoryAdditionalTier);
        MoneyHire = Mathf.RoundToInt(MoneyHire * halyavaness * moneyIncrMult * Logic.Random(0.6f, 1.4f));
        MoneyPerArticle = Mathf.RoundToInt(MoneyPerArticle * halyavaness * (moneyIncrMult * 0.2f + 1) * Logic.Random(0.6f, 1.4f));
        MoneyPerArticle = Mathf.Max(1, MoneyPerArticle);

        // Resources are added only for researchers with proficiencies. FISH costs at least 2. More
        // than two proficiencies add CAT_FOOD (70%) or JUICE (30%) at lower rates. More than three
        // add one CAT_HOUSE.
        if (numOfCategories > 0)
        {
            var rateHire = 2;
            ResourcesHire.Add("FISH", Mathf.Max(rateHire, Mathf.RoundToInt(rateHire * halyavaness * moneyIncrMult * Logic.Random(0.6f, 1.4f))));

            if (numOfCategories > 2)
            {
                if (Logic.Random(0.0f, 1.0f) < 0.7f)
                    ResourcesHire.Add("CAT_FOOD", Mathf.Max(rateHire, Mathf.RoundToInt(rateHire * 0.7f * halyavaness * moneyIncrMult * Logic.Random(0.6f, 1.4f))));
                else
                    ResourcesHire.Add("JUICE", Mathf.Max(rateHire, Mathf.RoundToInt(rateHire * 0.4f * halyavaness * moneyIncrMult * Logic.Random(0.6f, 1.4f))));
            }

            if (numOfCategories > 3)
                ResourcesHire.Add("CAT_HOUSE", 1);
        }

        // Перки
        var addMoney = 0;
        var addTime = 0;

        // The loop runs maxCategoryAdditionalTier + TavernTier times. Each pass has a 0.2 + 0.05 ×
        // tier chance to try a perk. Example: tier 1 and TavernTier 2 give three passes at 25%.
        var extraPerks = ActiveComponent.Model.CurrentData.TavernTier + 1;
        for (var i = 1; i < maxCategoryAdditionalTier + extraPerks; i++)
        {
            if (Logic.Random(0.0f, 1.0f) < (0.2f + 0.05f * maxCategoryAdditionalTier))
            {
                // Weighted roulette over all static perks. With weights 1 and 3, a draw of 2.5
                // walks past index 0 (cumulative 1) and stops at index 1 (cumulative 4).
                var allPerksWeight = 0.0f;
                foreach (var p in ActiveComponent.StaticData.ResearchersPerks)
                    allPerksWeight += p.Weight;
                var rndPerk = Logic.Random(0.0f, allPerksWeight);
                var offset = 0.0f;
                var index = 0;
                while (ActiveComponent.StaticData.ResearchersPerks[index].Weight + offset < rndPerk)
                {
                    offset += ActiveComponent.StaticData.ResearchersPerks[index].Weight;
                    index++;
                }
                var perk = ActiveComponent.StaticData.ResearchersPerks[index];
                // A perk already owned is skipped, and that roll is spent.
                if (!Perks.Contains(perk.Id))
                {
                    // A perk with only one property that moves ExpMult in the opposite direction
                    // to the current ExpMult is rejected. The continue skips to the next roll.
                    if (Mathf.Abs(ExpMult - 1.0f) > 0.01f && Mathf.Abs(perk.ExpMult - 1.0f) > 0.01f)
                    {
                        var sign1 = Math.Sign(ExpMult - 1.0f);
                        var sign2 = Math.Sign(perk.ExpMult - 1.0f);
                        if (sign1 != sign2 && perk.GetPropertiesCount() == 1)
                            continue;
                    }

                    // The same sign rule applies to AddMoney and then to AddTime, checked against
                    // the totals accepted so far. Perks with more than one property bypass both
                    // checks.
                    if (addMoney == 0 || perk.AddMoney == 0 ||
                        Mathf.Sign(addMoney) == Mathf.Sign(perk.AddMoney) ||
                        perk.GetPropertiesCount() != 1)
                    {
                        if (addTime == 0 || perk.AddTime == 0 ||
                            Mathf.Sign(addTime) == Mathf.Sign(perk.AddTime) ||
                            perk.GetPropertiesCount() != 1)
                        {
                            addMoney += perk.AddMoney;
                            addTime += perk.AddTime;
                            Perks.Add(perk.Id);
                            ResearcherPerks.Add(Logic.Clone(perk));
                            ExpMult *= perk.ExpMult;
                            QualityMult *= perk.QualityMult;
                        }
                    }
                }
            }
        }

        // Perk money and time are applied only after all rolls. MoneyPerArticle can end at 0 here,
        // and WorkTime never goes below 2.
        MoneyPerArticle += addMoney;
        MoneyPerArticle = Mathf.Max(MoneyPerArticle, 0);
        WorkTime += addTime;
        WorkTime = Math.Max(2, WorkTime);

        // The Id encodes a random 10-character prefix followed by value, hire cost, per-article
        // money and work time.
        Id = Logic.RandomString(10) + "_" + Value.ToString() + "_" + MoneyHire.ToString() + "_" + MoneyPerArticle.ToString() + "_" + WorkTime.ToString();

        var idValid = false;
        // A new prefix is drawn until the Id matches no hired researcher and no tavern researcher.
        while (!idValid)
        {
            idValid = true;
            foreach (var researcher in ActiveComponent.Model.CurrentData.Researchers)
                if (researcher.Id == Id)
                {
                    idValid = false;
                    break;
                }
            foreach (var researcher in ActiveComponent.Model.CurrentData.TavernResearchers)
                if (researcher.Id == Id)
                {
                    idValid = false;
                    break;
                }
            if (!idValid)
                Id = Logic.RandomString(10) + "_" + Value.ToString() + "_" + MoneyHire.ToString() + "_" + MoneyPerArticle.ToString() + "_" + WorkTime.ToString();
        }
    }
}

/// <summary>
/// A research node that accumulates points toward ResearchCost. It unlocks once a gameplay counter
/// named by one of its trigger fields reaches its target, and it writes its own JSON.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class BuildingUpgrade : BaseKeyData
{
    public string ParentId = string.Empty;
    public int Position;
    public float EffectMult = 1.0f;
    public int ExtraCraftTime;
    public int ExtraQuantity;
    public int ExtraSpace;
    /// <summary>
    /// Raw "itemId,count" text. Init parses it into ItemPerArticle, and only the parsed pair is
    /// serialized.
    /// </summary>
    public string itemPerArticle = string.Empty;
    public string ExtraRecipe = string.Empty;
    public string ExtraManualRecipe = string.Empty;
    public float CurCatKnowlegeProgress = 0;
    public float CurResearchProgress = 0;
    public int ResearchCost = 0;
    /// <summary>
    /// Format "buildingId,count", checked against TotalBuildingsCrafted.
    /// </summary>
    public string CraftUnlockTrigger;
    /// <summary>
    /// Format "itemId,count" or "itemId,minQuality,count". The second form counts only quality
    /// indexes from minQuality up to 2.
    /// </summary>
    public string ProduceUnlockTrigger;
    public int SellUnlockTrigger = 0;
    public int SummonAdvUnlockTrigger = 0;
    public int TradeDealsTrigger = 0;
    public int TilesTravaledByZeppelinsTrigger = 0;
    public string AddToBothDepth;
    public int TerraformTilesUnlock = 0;
    public string UpgradeType;
    public int ExtraSize = 0;
    public bool Hidden = false;
    public bool WasUnlockedBefore = false;

    public Pair<string, int> ItemPerArticle;

    /// <summary>
    /// Must run before ItemPerArticle is read. "WOOD,3" gives ("WOOD",3), and "WOOD" gives
    /// ("WOOD",0). An empty string leaves ItemPerArticle null, and a non-numeric count makes
    /// int.Parse throw.
    /// </summary>
    public void Init()
    {
        if (itemPerArticle.Length > 0)
        {
            var tempSt = itemPerArticle.Split(',');
            if (tempSt.Length > 1)
                ItemPerArticle = new Pair<string, int>(tempSt[0], int.Parse(tempSt[1]));
            else
                ItemPerArticle = new Pair<string, int>(tempSt[0], 0);
        }
    }

    /// <summary>
    /// Writes the $type tag first and then Id. The pair and the two progress values are written
    /// only when set, so zero progress is omitted and reads back as the field default. All other
    /// listed fields are always written.
    /// </summary>
    public string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        var upg = this;
        var stringWriter = new StringWriter();
        using (var writer = new Newtonsoft.Json.JsonTextWriter(stringWriter))
        {
            writer.WriteStartObject();

            writer.WritePropertyName("$type");
            writer.WriteValue("BuildingUpgrade, Assembly-CSharp");

            writer.WritePropertyName("Id");
            writer.WriteValue(upg.Id);

            if (upg.ItemPerArticle != null)
            {
                writer.WritePropertyName("ItemPerArticle");
                serializer.Serialize(writer, upg.ItemPerArticle);
            }

            if (upg.CurResearchProgress > 0)
            {
                writer.WritePropertyName("CurResearchProgress");
                writer.WriteValue(upg.CurResearchProgress);
            }

            if (upg.CurCatKnowlegeProgress > 0.0f)
            {
                writer.WritePropertyName("CurCatKnowlegeProgress");
                writer.WriteValue(upg.CurCatKnowlegeProgress);
            }

            writer.WritePropertyName("ParentId");
            writer.WriteValue(upg.ParentId);

            writer.WritePropertyName("Position");
            writer.WriteValue(upg.Position);

            writer.WritePropertyName("ExtraCraftTime");
            writer.WriteValue(upg.ExtraCraftTime);

            writer.WritePropertyName("ExtraQuantity");
            writer.WriteValue(upg.ExtraQuantity);

            writer.WritePropertyName("EffectMult");
            writer.WriteValue(upg.EffectMult);

            writer.WritePropertyName("ExtraSpace");
            writer.WriteValue(upg.ExtraSpace);

            writer.WritePropertyName("ExtraRecipe");
            writer.WriteValue(upg.ExtraRecipe);

            writer.WritePropertyName("ExtraManualRecipe");
            writer.WriteValue(upg.ExtraManualRecipe);

            writer.WritePropertyName("ResearchCost");
            writer.WriteValue(upg.ResearchCost);

            writer.WritePropertyName("CraftUnlockTrigger");
            writer.WriteValue(upg.CraftUnlockTrigger);

            writer.WritePropertyName("ProduceUnlockTrigger");
            writer.WriteValue(upg.ProduceUnlockTrigger);

            writer.WritePropertyName("SellUnlockTrigger");
            writer.WriteValue(upg.SellUnlockTrigger);

            writer.WritePropertyName("SummonAdvUnlockTrigger");
            writer.WriteValue(upg.SummonAdvUnlockTrigger);

            writer.WritePropertyName("TradeDealsTrigger");
            writer.WriteValue(upg.TradeDealsTrigger);

            writer.WritePropertyName("TilesTravaledByZeppelinsTrigger");
            writer.WriteValue(upg.TilesTravaledByZeppelinsTrigger);

            writer.WritePropertyName("AddToBothDepth");
            writer.WriteValue(upg.AddToBothDepth);

            writer.WritePropertyName("TerraformTilesUnlock");
            writer.WriteValue(upg.TerraformTilesUnlock);

            writer.WritePropertyName("UpgradeType");
            writer.WriteValue(upg.UpgradeType);

            writer.WritePropertyName("ExtraSize");
            writer.WriteValue(upg.ExtraSize);

            writer.WritePropertyName("Hidden");
            writer.WriteValue(upg.Hidden);

            writer.WritePropertyName("WasUnlockedBefore");
            writer.WriteValue(upg.WasUnlockedBefore);

            writer.WriteEndObject();
        }

        // Read after the using block, so the disposed JsonTextWriter has flushed all output into
        // the StringWriter.
        return stringWriter.ToString();
    }


    /// <summary>
    /// True only when cat-knowledge progress is above both the minimum and the cap, where the cap
    /// is ResearchCost × MaxCatKnowledgeCoef. This is the same condition AddResearchPoints uses to
    /// clamp.
    /// </summary>
    public bool CanAddCatKnowledge()
    {
        if (CurCatKnowlegeProgress > ActiveComponent.StaticData.Settings.MinCatKnowlegeAllowed &&
            CurCatKnowlegeProgress > ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef)
            return true;
        return false;
    }
    /// <summary>
    /// True while progress is below the minimum or below the cap. Example: with min 10, coef 0.5
    /// and cost 100, the cap is 50, so 30 gives true and 60 gives false.
    /// </summary>
    public bool IsCatKnowledgeCanBeAdded()
    {
        if (CurCatKnowlegeProgress < ActiveComponent.StaticData.Settings.MinCatKnowlegeAllowed)
            return true;
        return CurCatKnowlegeProgress < ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef * ResearchCost;
    }

    /// <summary>
    /// Cat-knowledge points are counted separately and clamped at the cap, and any excess is taken
    /// out of value. Example: cost 100, coef 0.5, progress 45 and +10 gives 55, which is clamped to
    /// 50. Only 5 then reaches CurResearchProgress. The visual value moves only when this upgrade
    /// is the current research.
    /// </summary>
    public void AddResearchPoints(float value, bool catKnowledge = false)
    {
        if (catKnowledge)
        {
            CurCatKnowlegeProgress += value;
            if ((CurCatKnowlegeProgress > ActiveComponent.StaticData.Settings.MinCatKnowlegeAllowed) &&
            (CurCatKnowlegeProgress > ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef))
            {
                var toRemove = CurCatKnowlegeProgress - ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef;
                CurCatKnowlegeProgress = ResearchCost * ActiveComponent.StaticData.Settings.MaxCatKnowledgeCoef;
                value -= toRemove;
            }
            
            if (Id == ActiveComponent.Model.CurrentData.CurrentResearchId)
                ActiveComponent.Model.CurrentResearchVisualValue += value;
        }
        CurResearchProgress += value;
    }

    /// <summary>
    /// Returns (current, target) for the first non-empty trigger, checked in the order written. It
    /// returns (0,0) when no trigger is set. Example: "SWORD,1,5" sums quality indexes 1 and 2
    /// against a target of 5.
    /// </summary>
    public Pair<float, float> GetUnlockProgress()
    {
        var result = new Pair<float, float>();

        if (!string.IsNullOrEmpty(CraftUnlockTrigger))
        {
            var parts = CraftUnlockTrigger.Split(',');
            result.Second = float.Parse(parts[1]);
            // A building never crafted counts as 0 rather than failing the lookup.
            if (!ActiveComponent.Model.CurrentData.TotalBuildingsCrafted.ContainsKey(parts[0]))
            {
                result.First = 0;
                return result;
            }
            result.First = ActiveComponent.Model.CurrentData.TotalBuildingsCrafted[parts[0]];
            return result;
        }
        else if (!string.IsNullOrEmpty(ProduceUnlockTrigger))
        {
            var parts = ProduceUnlockTrigger.Split(',');
            if (parts.Length == 2)
            {
                result.Second = float.Parse(parts[1]);
                var sum = 0;
                for (var i = 0; i < 3; i++)
                    sum += ActiveComponent.Model.CurrentData.TotalItemsCraftedWithQuality[parts[0]][i];
                result.First = sum;
            }
            else
            {
                var sum = 0;
                var first = int.Parse(parts[1]);
                for (var i = first; i < 3; i++)
                    sum += ActiveComponent.Model.CurrentData.TotalItemsCraftedWithQuality[parts[0]][i];

                result.Second = float.Parse(parts[2]);
                result.First = sum;
            }

            return result;
        }
        else if (SellUnlockTrigger > 0)
        {
            result.Second = SellUnlockTrigger;
            result.First = ActiveComponent.Model.CurrentData.TotalSoldItems;
            return result;
        }
        else if (SummonAdvUnlockTrigger > 0)
        {
            result.Second = SummonAdvUnlockTrigger;
            result.First = ActiveComponent.Model.CurrentData.TotalAdvCatsSummoned;
            return result;
        }
        else if (TradeDealsTrigger > 0)
        {
            result.Second = TradeDealsTrigger;
            result.First = ActiveComponent.Model.CurrentData.TradeDealsDone;
            return result;
        }
        else if (TilesTravaledByZeppelinsTrigger > 0)
        {
            result.Second = TilesTravaledByZeppelinsTrigger;
            result.First = ActiveComponent.Model.CurrentData.TilesTrvaledByZeppelins;
            return result;
        }
        else if (TerraformTilesUnlock > 0)
        {
            result.Second = TerraformTilesUnlock;
            result.First = ActiveComponent.Model.CurrentData.TilesTerraformed;
            return result;
        }

        result.First = 0;
        result.Second = 0;
        return result;
    }

    /// <summary>
    /// The craft trigger and the two-part produce trigger return the raw id. The quality form
    /// returns the localized name with one '+' per minimum quality, so "SWORD,2,5" gives the name
    /// followed by " ++". Other triggers give an empty string.
    /// </summary>
    public string GetUnlockTriggerKey()
    {
        if (!string.IsNullOrEmpty(CraftUnlockTrigger))
            return CraftUnlockTrigger.Split(',')[0];
        else if (!string.IsNullOrEmpty(ProduceUnlockTrigger))
        {
            var parts = ProduceUnlockTrigger.Split(',');
            if (parts.Length == 2)
                return parts[0];
            else
            {
                var str = Localization.TextResources.GetString(parts[0] + "_NAME");
                if (int.Parse(parts[1]) > 0)
                    str += " ";
                for (var i = 1; i <= int.Parse(parts[1]); i++)
                    str += "+";
                return str;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Shows the first effect that applies, in the order written. EffectMult 1.25 shows "25%".
    /// ExtraCraftTime is negated, so -3 shows "3".
    /// </summary>
    public string GetUpgradeValue()
    {
        if (EffectMult != 1.0f)
            return (Mathf.RoundToInt((EffectMult - 1.0f) * 100.0f).ToString()) + "%";
        else if (!string.IsNullOrEmpty(ExtraManualRecipe))
            return Localization.TextResources.GetString(ExtraManualRecipe + "_EFFECT");
        else if (ExtraSize > 0)
            return ExtraSize.ToString();
        else if (ExtraQuantity > 0)
            return ExtraQuantity.ToString();
        else if (ExtraCraftTime != 0)
            return (-ExtraCraftTime).ToString();
        else if (ExtraSpace > 0)
            return ExtraSpace.ToString();
        else if (!string.IsNullOrEmpty(AddToBothDepth))
            return Localization.TextResources.GetString(AddToBothDepth);

        return string.Empty;
    }


    /// <summary>
    /// Hidden upgrades are never unlocked. A target of 0 (no trigger) is unlocked at once. A target
    /// below 1 but not 0, such as 0.5, never unlocks.
    /// </summary>
    public bool IsUnlocked()
    {
        if (Hidden == true)
            return false;
        var progress = GetUnlockProgress();
        if (progress.Second == 0)
            return true;
        else if (progress.Second < 1)
            return false;
        return progress.First >= progress.Second;
    }

    public bool IsResearched()
    {
        return (CurResearchProgress >= ResearchCost);
    }

    /// <summary>
    /// Same (current, target) shape as GetUnlockProgress, so both kinds of progress can be
    /// displayed alike.
    /// </summary>
    public Pair<float, float> GetResearchProgress()
    {
        return
            new Pair<float, float>()
        {
            First = CurResearchProgress,
            Second = ResearchCost
        };
    }
}

/// <summary>
/// A BuildingData variant that reports itself as an unlock. Its JSON carries only the Id, costs,
/// progress and cube requirement.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class UnlockData : BuildingData
{
    public override bool IsUnlock()
    {
        return true;
    }


    /// <summary>
    /// ResourcesCostQuality is written only together with a non-empty ResourcesCost. Zero progress
    /// and an empty CubeRequired are omitted.
    /// </summary>
    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        var bld = this;
        var stringWriter = new StringWriter();
        using (var writer = new Newtonsoft.Json.JsonTextWriter(stringWriter))
        {
            writer.WriteStartObject();

            writer.WritePropertyName("$type");
            writer.WriteValue("UnlockData, Assembly-CSharp");

            writer.WritePropertyName("Id");
            writer.WriteValue(bld.Id);

            if (bld.ResourcesCost.Count > 0)
            {
                writer.WritePropertyName("ResourcesCost");
                serializer.Serialize(writer, bld.ResourcesCost);


                writer.WritePropertyName("ResourcesCostQuality");
                serializer.Serialize(writer, bld.ResourcesCostQuality);
            }

            if (bld.CurResearchProgress > 0)
            {
                writer.WritePropertyName("CurResearchProgress");
                writer.WriteValue(bld.CurResearchProgress);
            }

            if (bld.CurCatKnowlegeProgress > 0.0f)
            {
                writer.WritePropertyName("CurCatKnowlegeProgress");
                writer.WriteValue(bld.CurCatKnowlegeProgress);
            }


            if (!string.IsNullOrEmpty(bld.CubeRequired))
            {
                writer.WritePropertyName("CubeRequired");
                writer.WriteValue(bld.CubeRequired);
            }

            writer.WriteEndObject();
        }

        return stringWriter.ToString();
    }
}
