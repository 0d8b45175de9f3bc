/*
 * Represents a map building that may hold one knowledge cube of a skill category, which TakeCube
 * turns into research progress once. TakeCube needs a monument on the map. It gathers candidate
 * research or upgrade ids for the category, spreads 25 randomly chosen point grants over them,
 * counts the cube in CubesCollected and marks it removed. ToJson caches its text in prevSave until
 * PrevSaveValid is cleared, which TakeCube does after changing state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[JsonConverter(typeof (GlobalSettings.JsonManualConverter))]
public class CatArchive : Building
{
  public override bool IsCatArchive => true;

  /// <summary>
  /// Empty means no cube: the tooltip shows the empty-archive text and TakeCube does nothing.
  /// </summary>
  public string CubeCategory = string.Empty;
  public bool CubeRemoved;

  public override string ToJson(JsonSerializer serializer)
  {
    // Returns the cached text until something clears PrevSaveValid, so any state change must clear
    // it or the old text is saved.
    if (PrevSaveValid)
      return prevSave;
    CatArchive item = this;
    StringWriter stringWriter = new StringWriter();
    JsonTextWriter jsonTextWriter = new JsonTextWriter(stringWriter);
    jsonTextWriter.WriteStartObject();
    jsonTextWriter.WritePropertyName("$type");
    jsonTextWriter.WriteValue("CatArchive, Assembly-CSharp");
    jsonTextWriter.WritePropertyName("BData");
    serializer.Serialize(jsonTextWriter, item.BData);
    jsonTextWriter.WritePropertyName("Coordinate");
    serializer.Serialize(jsonTextWriter, item.Coordinate);
    if (item.LockedInEditor)
    {
      jsonTextWriter.WritePropertyName("LockedInEditor");
      jsonTextWriter.WriteValue(true);
    }
    jsonTextWriter.WritePropertyName("tiles");
    jsonTextWriter.WriteStartArray();
    foreach (Vector3Int tile in item.tiles)
      serializer.Serialize(jsonTextWriter, tile);
    jsonTextWriter.WriteEndArray();
    if (CubeRemoved)
    {
      jsonTextWriter.WritePropertyName("CubeRemoved");
      jsonTextWriter.WriteValue(true);
    }
    if (!string.IsNullOrEmpty(CubeCategory))
    {
      jsonTextWriter.WritePropertyName("CubeCategory");
      jsonTextWriter.WriteValue(CubeCategory);
    }
    jsonTextWriter.WriteEndObject();
    prevSave = stringWriter.ToString();
    PrevSaveValid = true;
    return prevSave;
  }

  /// <summary>
  /// Returns the localized building name, a colon, and either the SKILL_CATEGORY_ text for
  /// CubeCategory or the empty-archive text.
  /// </summary>
  public override string GetTooltipName()
  {
    string empty1;
    string empty2;
    if (string.IsNullOrEmpty(CubeCategory))
    {
     
      empty2 = Localization.TextResources.GetString(Data.Id+"_NAME");
      empty1 =  Localization.TextResources.GetString("EMPTY_ARCHIVE");
    }
    else
    {
      string empty3 = Localization.TextResources.GetString(Data.Id + "_NAME");
      empty1 = Localization.TextResources.GetString("SKILL_CATEGORY_" + CubeCategory);
      empty2 = empty3;
    }
    return empty2 + ": " + empty1;
  }

  public void TakeCube()
  {
    
    // Collection happens at most once, because CubeRemoved blocks every later call.
    if (CubeRemoved)
      return;
    if (string.IsNullOrEmpty(CubeCategory))
      return;
    // Without a monument the cube stays in place, and only a failure event and sound are produced.
    if (!Logic.HasMonumentOnMap())
    {
      Logic.AddEvent(new CubeNotCollected());
      ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
    }
    else
    {
      List<string> researchesForCatKnowledge;
      bool flag;
      BuildingData researchById;
      string key;
      int num;
      
      researchesForCatKnowledge = Logic.GetResearchesForCatKnowledge(CubeCategory);
      // When no cat-knowledge researches exist, the fallback takes visible, non-ML, unresearched
      // researches in the category. Only if there are none does it take unresearched visible
      // upgrades whose parent research is visible, non-ML and in the category; the UPGRADE
      // category accepts any such parent.
      if (researchesForCatKnowledge.Count == 0)
      {
        
        flag = false;
        foreach (BuildingData research in ActiveComponent.Model.CurrentData.Researches)
        {
          if (!research.Hidden && !(research.UnlockObjective == "ML") && research.Categories.Contains(CubeCategory) && !research.IsResearched())
          {
            flag = true;
            researchesForCatKnowledge.Add(research.Id);
          }
        }
        if (!flag)
        {
         
          foreach (BuildingUpgrade upgrade in ActiveComponent.Model.CurrentData.Upgrades)
          {
            if (!upgrade.Hidden)
            {
              researchById = ActiveComponent.Model.CurrentData.Researches.Find(r => r.Id == upgrade.ParentId);
              if (!researchById.Hidden && !(researchById.UnlockObjective == "ML") && (researchById.Categories.Contains(CubeCategory) || CubeCategory == "UPGRADE") && !upgrade.IsResearched())
              {
                flag = true;
                researchesForCatKnowledge.Add(upgrade.Id);
              }
            }
          }
        }
      }
      // With nothing left to research, the cube is still counted and removed, just without points;
      // CubesCollected must already hold a key for the category or the indexer throws.
      if (researchesForCatKnowledge.Count == 0)
      {
        Logic.AddEvent(new CubeCollected(CubeCategory));
        Dictionary<string, int> cubesCollected = ActiveComponent.Model.CurrentData.CubesCollected;
        key = CubeCategory;
        num = cubesCollected[key] + 1;
        cubesCollected[key] = num;
        CubeRemoved = true;
        PrevSaveValid = false;
        ActiveComponent.Controller.MapController.PlayCubeCollectedFX((Vector3) Coordinate);
        return;
      }
      
      // Draws 25 times with replacement, so one research can receive several grants. Each grant is
      // 1 point, plus cost/100 when ResearchCost exceeds 100: cost 300 gives 4, cost 100 gives 1.
      for (int i = 0; i < 25; i++)
      {
                    
        string researchId = researchesForCatKnowledge.GetRandomItem();
        BuildingData research = Logic.GetResearch(researchId);
        float num2 = 1f;
        if (research != null && research.ResearchCost > 100)
        {
          num2 += research.ResearchCost/100f;
        }
        
        
        
        Logic.AddPointToResearch(num2, researchId);
        Logic.AddFactoryStat("RANDOM_SCIENCE",num2);
        
      }
      
      
      Dictionary<string, int> cubesCollected1 = ActiveComponent.Model.CurrentData.CubesCollected;
      key = CubeCategory;
      num = cubesCollected1[key] + 1;
      cubesCollected1[key] = num;
      Logic.AddEvent(new CubeCollected(CubeCategory));
      CubeRemoved = true;
      PrevSaveValid = false;
      ActiveComponent.Controller.MapController.PlayCubeCollectedFX((Vector3) Coordinate);
    }
  }
}
