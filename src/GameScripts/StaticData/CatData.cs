/*
 * Describes one cat customer. Init parses its item demand into DesiredItems, then InitCatType
 * rolls a weighted cat type and that type's features. CalcCatStats then adds feature and type
 * bonuses to Money and the friend values. MergeCat adds another cat's demand either to the normal
 * fields or to separate upsale fields. ToJson writes a compact save that skips default-valued
 * fields and caches it in prevSave, and each method that changes saved state clears PrevSaveValid
 * so the next save is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using static Logic;
using static GlobalSettings;
using static ActiveComponent;
using System.IO;
using Newtonsoft.Json;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class CatData : ItemData
{
    public bool DontAddToNormalShopIncome;
    public bool Hidden;
    public bool Legendary;
    public bool SideShopTooMuchCost;
    public bool SideShopTooMuchAdv;
    public bool Upsale;
    public bool NotUpsale;
    public int Tier;
    public bool MassBuyer;

    public string items;
    public CatType BaseCat;
    public string UnlockObjective;
    public int Freq;
    public float AddFriend;
    public float DeleteFriend;
    public bool Holiday;
    public bool NotHoliday;
    public string NotPossibleUpsale = string.Empty;
    public string NotInterestedInSideShop = string.Empty;
    public string ItemsCategory = "FOOD";

    /// <summary>
    /// Weighted cat-type string of "id,weight;" pairs read by InitCatType; ToJson leaves it out
    /// while it equals this default.
    /// </summary>
    public string baseCat = "CAT,1;";
    public List<string> PossibleCatTypes = new List<string>();
    public int Money = 3;
    public List<string> PossibleFeatures = new List<string>();
    public Dictionary<string, int> DesiredItems = new Dictionary<string, int>();
    public string KnowledgeCategory = string.Empty;
    public List<string> VisitedServiceBuildings = new List<string>();
    public List<Vector3Int> VisitedSerivceCoords = new List<Vector3Int>();

    /// <summary>
    /// Stays null until MergeCat runs in upsale mode, and ToJson writes the upsale fields only when
    /// it is non-null.
    /// </summary>
    public Dictionary<string, int> UpsaleDesiredItems;
    public float UpsaleAddFriend;
    public float UpsaleDeleteFriend;

    public int VisualSeed;
    public int UpsaleMoney;

    public int LoyaltyLevel;
    public bool RedrawVisual;

    public override bool IsCatData()
    {
        return true;
    }

    /// <summary>
    /// The key is built from the base type, the ids of the three rolled features and the loyalty
    /// level, so BaseCat and all three features must be set before calling.
    /// </summary>
    public string GetSpriteKey()
    {
        return $"{BaseCat.BaseCatType}_{BaseCat.MainFeature.Id}_{BaseCat.HeadFeature.Id}_{BaseCat.ExtraFeature.Id}_{LoyaltyLevel}";
    }

    public override string ToJson(JsonSerializer serializer)
    {
        // Returns the cached string until a mutating method clears PrevSaveValid; fields assigned
        // directly from outside do not show up until then.
        if(PrevSaveValid) return prevSave;
        var self = this;
        var sw = new StringWriter();
        var writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("CatData, Assembly-CSharp");
        // Optional fields are written only when they differ from their defaults (baseCat "CAT,1;",
        // MaxCost 5, MinCost 1, Money 3, zero friend values, false flags, non-positive loyalty and
        // tier, category "FOOD"), so a missing field in the output means the default.
        if (self.baseCat != "CAT,1;")
        {
            writer.WritePropertyName("baseCat");
            writer.WriteValue(self.baseCat);
        }
        if (self.MaxCost != 5)
        {
            writer.WritePropertyName("MaxCost");
            writer.WriteValue(self.MaxCost);
        }
        if (self.MinCost != 1)
        {
            writer.WritePropertyName("MinCost");
            writer.WriteValue(self.MinCost);
        }
        writer.WritePropertyName("Id");
        writer.WriteValue(self.Id);
        if (self.Money != 3)
        {
            writer.WritePropertyName("Money");
            writer.WriteValue(self.Money);
        }
        if (self.AddFriend != 0)
        {
            writer.WritePropertyName("AddFriend");
            writer.WriteValue(self.AddFriend);
        }
        if (self.DeleteFriend != 0)
        {
            writer.WritePropertyName("DeleteFriend");
            writer.WriteValue(self.DeleteFriend);
        }
        if (self.Legendary)
        {
            writer.WritePropertyName("Legendary");
            writer.WriteValue(true);
        }

        if (self.MassBuyer)
        {
            writer.WritePropertyName("MassBuyer");
            writer.WriteValue(true);
        }
        if (self.LoyaltyLevel>0)
        {
            writer.WritePropertyName("LoyaltyLevel");
            writer.WriteValue(self.LoyaltyLevel);
        }

        if (self.Tier>0)
        {
            writer.WritePropertyName("Tier");
            writer.WriteValue(self.Tier);
        }
        if (self.ItemsCategory != "FOOD")
        {
            writer.WritePropertyName("ItemsCategory");
            writer.WriteValue(self.ItemsCategory);
        }
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, self.Coord);
        writer.WritePropertyName("BaseCat");
        serializer.Serialize(writer, self.BaseCat);

        writer.WritePropertyName("DesiredItems");
        serializer.Serialize(writer, self.DesiredItems);
        if (self.VisitedServiceBuildings.Count > 0)
        {
            writer.WritePropertyName("VisitedServiceBuildings");
            serializer.Serialize(writer, self.VisitedServiceBuildings);
        }
        if (self.VisitedSerivceCoords.Count > 0)
        {
            writer.WritePropertyName("VisitedSerivceCoords");
            serializer.Serialize(writer, self.VisitedSerivceCoords);
        }
        // The four upsale values are written together whenever the dictionary exists, even when
        // money or friend values are zero.
        if(UpsaleDesiredItems!=null)
        {
            writer.WritePropertyName("UpsaleDesiredItems");
            serializer.Serialize(writer, self.UpsaleDesiredItems);
            writer.WritePropertyName("UpsaleMoney");
            writer.WriteValue(self.UpsaleMoney);
            writer.WritePropertyName("UpsaleAddFriend");
            writer.WriteValue(self.UpsaleAddFriend);
            writer.WritePropertyName("UpsaleDeleteFriend");
            writer.WriteValue(self.UpsaleDeleteFriend);
        }
        writer.WriteEndObject();
        
        PrevSaveValid = true;
        prevSave = sw.ToString();
        return prevSave;
    }

    /// <summary>
    /// Does nothing for null. In normal mode counts are summed per key, so {A:2} merged with {A:1,
    /// B:3} gives {A:3, B:3}. Money and friend values add up, ItemsCategory becomes empty once the
    /// two differ, and MassBuyer stays only if both cats have it. In upsale mode the other cat's
    /// DesiredItems, Money and friend values go into the Upsale fields instead, and category and
    /// MassBuyer are left alone.
    /// </summary>
    public void MergeCat(CatData cat, bool upsale = false)
    {
        if (cat == null) return;
        if (!upsale)
        {
            foreach (var desItem in cat.DesiredItems)
            {
                if (DesiredItems.ContainsKey(desItem.Key)) DesiredItems[desItem.Key] += desItem.Value;
                else DesiredItems.Add(desItem.Key, desItem.Value);
            }

            if (cat.ItemsCategory != ItemsCategory) ItemsCategory = string.Empty;
            if (!cat.MassBuyer) MassBuyer = false;
            Money += cat.Money;
            AddFriend += cat.AddFriend;
            DeleteFriend += cat.DeleteFriend;

        }
        else
        {
            // Creating this dictionary also makes ToJson start writing the upsale block.
            if(UpsaleDesiredItems==null) UpsaleDesiredItems = new Dictionary<string, int>();
            {
                foreach (var desItem in cat.DesiredItems)
                {
                    if (UpsaleDesiredItems.ContainsKey(desItem.Key)) UpsaleDesiredItems[desItem.Key] += desItem.Value;
                    else UpsaleDesiredItems.Add(desItem.Key, desItem.Value);
                }

                UpsaleMoney += cat.Money;
                UpsaleAddFriend += cat.AddFriend;
                UpsaleDeleteFriend += cat.DeleteFriend;
            }
        }

        PrevSaveValid = false;
    }
    /// <summary>
    /// Builds a fresh DesiredItems, then rolls the cat type. Parts without a comma, such as the
    /// empty tail after a final ';', are skipped. A repeated key makes Dictionary.Add throw, and a
    /// non-numeric count makes int.Parse throw.
    /// </summary>
    public void Init()
    {
        var str = items;
        var words = str.Split(';');
        DesiredItems = new Dictionary<string, int>();
        foreach (var s in words)
        {

            var words2 = s.Split(',');
            if (words2.Length > 1) DesiredItems.Add(words2[0], int.Parse(words2[1]));
        }

        InitCatType();
        PrevSaveValid = false;
    }

    /// <summary>
    /// Picks a cat type by weight: running sums mark each type's upper bound, and a random value
    /// modulo the total picks the first bound above it. With "A,1;B,3;" the bounds are [1,4] and
    /// the total is 4, so 0 picks A and 1 to 3 pick B. A zero total makes the modulo throw.
    /// </summary>
    public void InitCatType()
    {
        var str = baseCat;
        var words = str.Split(';');
        var names = new List<string>();
        var values = new List<int>();
        var sum = 0;
        foreach (var s in words)
        {

            var words2 = s.Split(',');
            if (words2.Length > 1)
            {
                var c = int.Parse(words2[1]);
                names.Add(words2[0]);
                PossibleCatTypes.Add(words2[0]);
                sum += c;
                values.Add(sum);
            }
        }
        var randomCatTypeValue = ActiveComponent.Model.GlobalRandom.Next() % sum;
        var catTypeId = 0;
        foreach (var value in values)
        {
            if (randomCatTypeValue < value) break;
            catTypeId++;
        }

        // The chosen id is looked up in static data and passed through Logic.Clone, and the
        // features are rolled on the result.
        BaseCat = Logic.Clone<CatType>(ActiveComponent.StaticData.CatTypes.Find(i => i.Id == names[catTypeId]));

        BaseCat.InitCatFeatures();
        PossibleFeatures = new List<string>();
        // A feature counts as possible when its id followed by a comma appears in the type's head,
        // main or extra string; the else-if chain adds it at most once.
        foreach (var feat in ActiveComponent.StaticData.Features)
        {
            var s = feat.Id + ",";
            if (BaseCat.head.Contains(s))
            {
                PossibleFeatures.Add(feat.Id);
            }
            else if (BaseCat.main.Contains(s))
            {
                PossibleFeatures.Add(feat.Id);
            }
            else if (BaseCat.extra.Contains(s))
            {
                PossibleFeatures.Add(feat.Id);
            }
        }
        PrevSaveValid = false;

    }

    /// <summary>
    /// Adds the money and upsale-check bonuses of each rolled feature that is set, then the base
    /// type's friend values; a second call adds them again. Money is clamped to at least 1, so 3
    /// with bonuses -2 and -3 gives -2 and ends as 1.
    /// </summary>
    public void CalcCatStats()
    {
        if (BaseCat.HeadFeature != null)
        {
            Money += BaseCat.HeadFeature.AddMoney;
            BaseCat.UpsaleCheckChance += BaseCat.HeadFeature.AddUpsaleChance;
        }

        if (BaseCat.MainFeature != null)
        {
            Money += BaseCat.MainFeature.AddMoney;
            BaseCat.UpsaleCheckChance += BaseCat.MainFeature.AddUpsaleChance;
        }

        if (BaseCat.ExtraFeature != null)
        {
            Money += BaseCat.ExtraFeature.AddMoney;
            BaseCat.UpsaleCheckChance += BaseCat.ExtraFeature.AddUpsaleChance;
        }

        if (Money <= 0) Money = 1;

        AddFriend += BaseCat.AddFriend;
        DeleteFriend += BaseCat.DeleteFriend;
        PrevSaveValid = false;
    }
    public void Clear()
    {
        BaseCat = null;
        PrevSaveValid = false;
    }
    /// <summary>
    /// Rerolls only the cat type and its features; DesiredItems, Money and the friend values keep
    /// their current values.
    /// </summary>
    public void ReInit()
    {
        Clear();
        InitCatType();
    }
}
