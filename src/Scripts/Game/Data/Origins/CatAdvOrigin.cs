/*
 * Runs an advertising building that each work cycle picks a candidate cat, spends MoneyPerCat on
 * it only if it matches CatRequests, and passes summoned cats on through its output. StartTick
 * drives everything. It first pushes any cat held in SPocket to outputs[0]. At Time zero it picks
 * a candidate and pre-rolls whether the offer is rich enough and whether the cat will lose
 * interest, and at the end of the cycle it charges money and records the outcome. Each outcome
 * goes into CatAdvDatas and into per-type rolling statistics that later cycles read to decide
 * IgnoreIfNotInterested.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;


[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
class CatAdvOrigin : CatOrigin
{
    public int MoneyPerCat ;
    private float SumBannerValue ;
  /// <summary>
  /// Holds cat ids or base cat types when IsCatTargetAdv is true, and desired item ids otherwise;
  /// in item mode IsCorrectCat checks only element 0, while candidate picking draws from the whole
  /// list.
  /// </summary>
  public List<string> CatRequests = new ();
  /// <summary>
  /// Outcome log, trimmed by one oldest entry when a completed cycle leaves it above 50.
  /// </summary>
  public List<CatAdvData> CatAdvDatas = new ();
  public Banner CurrentBanner ;
  public int Epoch;
  public bool Paused;

    /// <summary>
    /// Rolled when a candidate is picked and read when the cycle completes; both flags are saved so
    /// a reloaded cycle keeps the same result.
    /// </summary>
    public bool EnoughMoneyRandom;
    public bool IgnoreIfNotInterested;
    /// <summary>
    /// Keyed by BaseCatType; each list is a rolling window of 1/0 samples, at most MaxStatsLen
    /// long, of whether a completed candidate was correct. IsSummonedStats gets a sample only for
    /// correct cats, so its mean is a success rate among correct cats.
    /// </summary>
    public Dictionary<string,List<float>> IsInterestedStats = new Dictionary<string,List<float>>();
  public Dictionary<string,List<float>> IsSummonedStats = new Dictionary<string,List<float>>();
  public int MaxStatsLen = 100;
  /// <summary>
  /// Minimum number of interest samples needed before the statistics can make a candidate be
  /// ignored.
  /// </summary>
  public int UseStatsLen = 25;

  /// <summary>
  /// Chooses the matching mode: true compares cats by id or base type, false by the items the cat
  /// desires.
  /// </summary>
  public bool IsCatTargetAdv => Data.Id=="CAT_ORIGIN_2";

  public override bool IsAdvCatGate=> true;

  /// <summary>
  /// Flags and non-zero numbers are written only when set, and SPocket only when non-empty, so a
  /// reader must treat an absent property as its default; $type must keep naming this class and
  /// assembly.
  /// </summary>
  public override string ToJson(JsonSerializer serializer)
  {
    CatAdvOrigin item = this;
    StringWriter stringWriter = new StringWriter();
    JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);

    jsonTextWriter.WriteStartObject();
    jsonTextWriter.WritePropertyName("$type");
    jsonTextWriter.WriteValue("CatAdvOrigin, Assembly-CSharp");
    if (item.Blueprint)
    {
      jsonTextWriter.WritePropertyName("Blueprint");
      jsonTextWriter.WriteValue(true);
    }
    jsonTextWriter.WritePropertyName("BData");
    serializer.Serialize(jsonTextWriter, item.BData);
    jsonTextWriter.WritePropertyName("Coordinate");
    serializer.Serialize(jsonTextWriter, item.Coordinate);
    if (item.Angle != 0)
    {
      jsonTextWriter.WritePropertyName("Angle");
      jsonTextWriter.WriteValue(item.Angle);
    }
    jsonTextWriter.WritePropertyName("Epoch");
    jsonTextWriter.WriteValue(item.Epoch);
    if (item.Paused)
    {
      jsonTextWriter.WritePropertyName("Paused");
      jsonTextWriter.WriteValue(true);
    }
    if (item.BonusWorkTime != 0)
    {
      jsonTextWriter.WritePropertyName("BonusWorkTime");
      jsonTextWriter.WriteValue(item.BonusWorkTime);
    }
    jsonTextWriter.WritePropertyName("MoneyPerCat");
    jsonTextWriter.WriteValue(item.MoneyPerCat);
    jsonTextWriter.WritePropertyName("CatRequests");
    serializer.Serialize(jsonTextWriter, item.CatRequests);
    if (item.Locked)
    {
      jsonTextWriter.WritePropertyName("Locked");
      jsonTextWriter.WriteValue(true);
    }
    if (item.LockedInEditor)
    {
      jsonTextWriter.WritePropertyName("LockedInEditor");
      jsonTextWriter.WriteValue(true);
    }
    jsonTextWriter.WritePropertyName("tiles");
    jsonTextWriter.WriteStartArray();
    {
      Vector3Int[] tiles = item.tiles;
      foreach (Vector3Int item2 in tiles)
        serializer.Serialize(jsonTextWriter, item2);
    }
    jsonTextWriter.WriteEndArray();
    jsonTextWriter.WritePropertyName("outputs");
    jsonTextWriter.WriteStartArray();
    {
      Vector3Int[] tiles = item.outputs;
      foreach (Vector3Int item3 in tiles)
        serializer.Serialize(jsonTextWriter, item3);
    }
    jsonTextWriter.WriteEndArray();
    jsonTextWriter.WritePropertyName("Time");
    jsonTextWriter.WriteValue(item.Time);
    jsonTextWriter.WritePropertyName("CatAdvDatas");
    serializer.Serialize(jsonTextWriter, item.CatAdvDatas);
    if (!SPocket.Empty)
    {
      jsonTextWriter.WritePropertyName("SPocket");
       serializer.Serialize(jsonTextWriter, item.SPocket);
    }
    jsonTextWriter.WritePropertyName("IsInterestedStats");
       serializer.Serialize(jsonTextWriter, item.IsInterestedStats);
    jsonTextWriter.WritePropertyName("IsSummonedStats");
       serializer.Serialize(jsonTextWriter, item.IsSummonedStats);
    jsonTextWriter.WritePropertyName("CurrentItemInCraft");
      serializer.Serialize(jsonTextWriter, item.CurrentItemInCraft);
      
    jsonTextWriter.WritePropertyName("EnoughMoneyRandom");
    jsonTextWriter.WriteValue(item.EnoughMoneyRandom);
    jsonTextWriter.WritePropertyName("IgnoreIfNotInterested");
    jsonTextWriter.WriteValue(item.IgnoreIfNotInterested);
    jsonTextWriter.WriteEndObject();
    return stringWriter.ToString();
  }

  /// <summary>
  /// BonusWorkTime is summed from scratch over researched upgrades whose parent is this building's
  /// data, then a saved Time past the new cycle length is reset; e.g. WorkTime 10 plus one upgrade
  /// of 3 gives 13, so a saved Time of 14 restarts at 0.
  /// </summary>
  public override void Init(BuildingData data)
  {
    base.Init(data);
    BonusWorkTime = 0;
    foreach (BuildingUpgrade upgrade in ActiveComponent.Model.CurrentData.Upgrades)
    {
      if (upgrade.IsResearched() && upgrade.ParentId == Data.Id)
        BonusWorkTime += upgrade.ExtraCraftTime;
    }
    if (Time > Data.WorkTime + BonusWorkTime)
      Time = 0;
  }

  /// <summary>
  /// b must be a CatAdvOrigin, or the casts yield null and the member access throws; the request
  /// list is assigned by reference, so both buildings then hold the same list object. Clearing
  /// PrevSaveValid marks any cached save text stale.
  /// </summary>
  public override void PasteConfig(Building b)
  {
    CatAdvOrigin i = b as CatAdvOrigin;
    
    CatRequests = i.CatRequests;
       Paused = i.Paused;
    MoneyPerCat = (b as CatAdvOrigin).MoneyPerCat;
    PrevSaveValid = false;
  }

  /// <summary>
  /// Starts each observed key at 0.1, then adds ValuesCats from the first background, frame, main
  /// and extra part; values for keys not already present are dropped, and each part id must exist
  /// in BannerParts.
  /// </summary>
  private Dictionary<string, float> RecalcBannerValue(Banner b)
  {
    
    Dictionary<string, float> dictionary = new ();
    foreach (var item in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier)
    {
      dictionary.Add(item.Key, 0.1f);

    }
    List<string> banners = new List<string>();
    banners.Add(b.BackGrounds[0]);
    banners.Add(b.Frames[0]);
    banners.Add(b.Mains[0]);
    banners.Add(b.Extras[0]);
    
    foreach (string i in banners)
    {
      foreach (var item in ActiveComponent.StaticData.BannerParts.Find(j=>j.Id==i).ValuesCats)
      {
        if (dictionary.ContainsKey(item.Key))
        {
          dictionary[item.Key] += item.Value;
        }
      }
    }
    return dictionary;
  }

  /// <summary>
  /// Sums the recalculated values only over keys listed in CatRequests.
  /// </summary>
  private float GetBannerValue(Banner b)
  {
    Dictionary<string,float> dict = RecalcBannerValue(b);
    float sum=0;
    foreach (var item in dict)
    {
      if (CatRequests.Contains(item.Key))
      {
        sum += item.Value;
      }
    }
    return sum;
  }

 /// <summary>
 /// In item mode CatRequests must be non-empty; StartTick returns early on an empty list before it
 /// can reach this.
 /// </summary>
 public bool IsCorrectCat(CatData cat)
  {
    if (IsCatTargetAdv)
    {
      if (CatRequests.Contains(cat.BaseCat.Id) || CatRequests.Contains(cat.BaseCat.BaseCatType))
        return true;
    } else
    {
      if (cat.DesiredItems.ContainsKey(CatRequests[0]))
        return true;
    } 
    
    return false;
  }

  
   public override bool IsCrafting() => CatRequests.Count > 0 && MoneyPerCat > 0;

  
  /// <summary>
  /// Appends an interest sample and drops the oldest beyond MaxStatsLen, so the 101st sample evicts
  /// the first; a wrong cat returns before any summon sample is added.
  /// </summary>
  private void UpdateCat(string id, bool correctCat,bool summoned)
  {
    if (!IsInterestedStats.ContainsKey(id))
    {
      IsInterestedStats.Add(id,new List<float>());
    }
    if (!IsSummonedStats.ContainsKey(id))
    {
      IsSummonedStats.Add(id,new List<float>());
    }
    IsInterestedStats[id].Add(correctCat?1:0);
    if (IsInterestedStats[id].Count>MaxStatsLen)
    {
      IsInterestedStats[id].RemoveAt(0);
    }
    if (!correctCat)
    {
      return;
    }
    IsSummonedStats[id].Add(summoned?1:0);
    if (IsSummonedStats[id].Count>MaxStatsLen)
    {
      IsSummonedStats[id].RemoveAt(0);
    }
  }
  
  public override void StartTick()
  {
   
    if (Paused)
      return;
    if (MoneyPerCat == 0)
      return;
    if (CatRequests.Count == 0)
      return;
    // Cleared on every active tick and set again only when a cat actually leaves through
    // outputs[0].
    CanSend = false;
    // A summoned cat waits in SPocket until outputs[0] can accept it; its Id is overwritten with
    // CAT before sending.
    if (!SPocket.Empty && outputs != null)
    {
      ItemData item = SPocket.Item;
      if (item == null)
        return;
      if (CanSendItem(outputs[0],item))
      {
        SendCat = item as CatData;
        SendCat.Id = "CAT";
        SendItem(outputs[0],item);
        CanSend = true;
        Logic.AddFactoryStat("CATS_LOYALTY",(item as CatData).LoyaltyLevel);
      }
    }
    if (IsReadyForCraft())
    {
      
      // A negative hype means it has not yet been computed for this tick.
      if (Logic.CurrentTickHype<0)
      {
        Logic.CalcHype();
      }

      string i;
      Time = UnityEngine.Mathf.Max(Time, 0);
      // A candidate is chosen only at the start of a cycle and only if money covers MoneyPerCat;
      // otherwise Time still advances.
      if (Time == 0)
      {
        if (MoneyPerCat<=ActiveComponent.Model.CurrentData.Money)
        {
          
         
        i = string.Empty;
        float RND = Logic.Random(0, SumBannerValue);
        CurrentItemInCraft = null;
          // Picks a random requested id and gets that cat with probability min(0.9, 0.7 + hype),
          // e.g. hype 0.1 gives 0.8 and hype 0.3 caps at 0.9; otherwise it gets a random cat.
          if (IsCatTargetAdv)
          {
            string targetCatId = CatRequests.GetRandomItem();
            CatData _crafted=null;
            float rnd = Logic.Random(0f, 1f);
            if (IsCatTargetAdv && rnd < Mathf.Min(0.9f, 0.7f + Logic.CurrentTickHype) || !IsCatTargetAdv&& rnd < Mathf.Min(0.9f, 0.5f + Logic.CurrentTickHype))
            {
              _crafted = Logic.GetCat(true,targetCatId);
            }
            else
            {
              _crafted = Logic.GetCat(true,"");
      
            }
            CurrentItemInCraft = _crafted;
          }
          else
          {
            // Item mode uses min(0.9, 0.5 + hype), so hype 0.1 gives 0.6, and asks GetCat for a
            // cat tied to the chosen request.
            string targetItemId = CatRequests.GetRandomItem();
            CatData _crafted=null;
            float rnd = Logic.Random(0f, 1f);
            if (IsCatTargetAdv && rnd < Mathf.Min(0.9f, 0.7f + Logic.CurrentTickHype) || !IsCatTargetAdv&& rnd < Mathf.Min(0.9f, 0.5f + Logic.CurrentTickHype))
            {
              _crafted = Logic.GetCat(true,"", targetItemId);
            }
            else
            {
              _crafted = Logic.GetCat(true,"");
      
            }
            CurrentItemInCraft = _crafted;
          }
          
         
          if (CurrentItemInCraft!=null)
          {
            EnoughMoneyRandom = true;
            {
              // Compares the offer with the cat's AdvMoneyRequirement; below 1 the summon fails
              // with chance 1 - prop, e.g. 50 money, hype 0 and requirement 100 give 0.5, a coin
              // flip.
              float prop = (MoneyPerCat*(1+Logic.CurrentTickHype))/CurrentItemInCraft.BaseCat.AdvMoneyRequirement;
              if (prop < 1f && Logic.Random(0, 1f) > prop)
              {
                EnoughMoneyRandom = false;
              }
            }
            IgnoreIfNotInterested =  false;
            // History counts only after UseStatsLen samples: prob is the interest rate times the
            // summon rate, or 0 with no summon samples, and under 0.5 the cat is ignored with
            // chance 0.7. Example: 20 of 25 interested (0.8) times a summon rate of 0.5 gives 0.4,
            // below the limit.
            if (IsInterestedStats.ContainsKey(CurrentItemInCraft.BaseCat.BaseCatType))
            {
              if (IsInterestedStats[CurrentItemInCraft.BaseCat.BaseCatType].Count>=UseStatsLen)
              {
                float prob;
                NumSharp.NDArray arr = NumSharp.np.array(IsInterestedStats[CurrentItemInCraft.BaseCat.BaseCatType]);
                prob = NumSharp.np.mean(arr).ToArray<float>()[0];
                if (IsSummonedStats[CurrentItemInCraft.BaseCat.BaseCatType].Count!=0)
                {
                  arr = NumSharp.np.array(IsSummonedStats[CurrentItemInCraft.BaseCat.BaseCatType]);
                  prob *=NumSharp.np.mean(arr).ToArray<float>()[0];
                } else
                {
                  prob = 0;
                }
                if (prob < 0.5f &&Logic.Random(0, 1f) > 0.3f)
                {
                  IgnoreIfNotInterested = true;
                }    
              }
             
            }
          }
        }
       
      }
      // Time is incremented even when no candidate was picked this cycle.
      Time++;
      Time = UnityEngine.Mathf.Max(Time, 0);
      
      // In item mode an ignored candidate ends the cycle at its midpoint, e.g. tick 5 of 10, and
      // is logged with its final flag set without charging money or adding statistics.
      if (!IsCatTargetAdv &&Time==(Data.WorkTime + BonusWorkTime)/2 && CurrentItemInCraft!=null && IgnoreIfNotInterested)
      {
       
        Time = 0;
        CatAdvDatas.Add(new CatAdvData(CurrentItemInCraft.BaseCat.BaseCatType,MoneyPerCat,false,false,true));
        CurrentItemInCraft = null;
        PrevSaveValid = false;
        return;
      }
      if (Time >= Data.WorkTime + BonusWorkTime)
      {
      
        // If money falls short at completion, Time stays at or above the cycle length and this
        // check repeats every tick until money suffices.
        if (MoneyPerCat<=ActiveComponent.Model.CurrentData.Money)
        {

          Time = 0;
          if (CurrentItemInCraft!=null)
          {
            // A wrong cat costs nothing; it is logged with all three flags false and counted as
            // not interested.
            if (!IsCorrectCat(CurrentItemInCraft))
            {
              
              CatAdvDatas.Add(new CatAdvData(CurrentItemInCraft.BaseCat.BaseCatType,MoneyPerCat,false,false,false));
              UpdateCat(CurrentItemInCraft.BaseCat.BaseCatType,false,false);
              return;
            }
            
            else
            {
              Time = 0;
              // Money is charged for every correct cat, whether or not it is summoned, and
              // AdvMoneyBurned grows by the same amount.
              ActiveComponent.Model.CurrentData.Money -= MoneyPerCat;
              ActiveComponent.Model.CurrentData.AdvMoneyBurned += MoneyPerCat;
              if (!EnoughMoneyRandom)
              {
                CatAdvDatas.Add(new CatAdvData(CurrentItemInCraft.BaseCat.BaseCatType,MoneyPerCat,false,true,false));
                UpdateCat(CurrentItemInCraft.BaseCat.BaseCatType,true,false);
                return;
              } else
              {
                // On success the summon is logged and sampled, the cat's AddFriend is halved, and
                // the cat goes into SPocket for a later tick to send out; clearing the candidate
                // makes the next cycle pick anew.
                CatAdvDatas.Add(new CatAdvData(CurrentItemInCraft.BaseCat.BaseCatType,MoneyPerCat,true,true,false));
                UpdateCat(CurrentItemInCraft.BaseCat.BaseCatType,true,true);
                (CurrentItemInCraft as CatData).AddFriend /= 2;
                SPocket.Add(CurrentItemInCraft);
                ActiveComponent.Model.CurrentData.TotalAdvCatsSummoned++;
                AddItem(CurrentItemInCraft, Vector3Int.zero);
                OnItemCrafted(CurrentItemInCraft.Id, 0);
                CurrentItemInCraft = null;
              }
             
            }
          }
          
         

          // Keeps the log near 50 entries by removing one oldest entry per pass.
          if (CatAdvDatas.Count>50)
          {
            CatAdvDatas.RemoveAt(0);
          }
        }
      }
     
     
      
    }
  }

    /// <summary>
    /// All per-tick work happens in StartTick; this override and Tick do nothing.
    /// </summary>
    public override void EndTick()
    {
    }
  
   public override void Tick()
  {
    
  }
}
