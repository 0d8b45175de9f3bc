/*
 * Tracks research and upgrade progress, builds and caches cat sprites, decides whether produce
 * quests may start, and converts between grid cells and world or canvas positions.
 * AddPointToResearch finds the research or upgrade with the given id and adds points to it. On the
 * call where progress reaches the cost, it applies unlocks, progression, comics, quests, events
 * and UI refreshes. Cat sprites are built by layering feature textures over a base item sprite and
 * are kept in cachedCats under a composite key. Stat icons are kept in cachedStats. Cells map to
 * world units one to one, with depth carried in z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Image = UnityEngine.UI.Image;
using LayerMask = UnityEngine.LayerMask;
using Object = UnityEngine.Object;
using Random = System.Random;
using Vector3Int = UnityEngine.Vector3Int;

public partial class Logic : ActiveComponent
{
  /// <summary>
  /// Researches are searched before Upgrades, and the first entry with a matching id handles the
  /// call and returns. An id present in both lists therefore only ever advances the research.
  /// Points sent to an entry that is already complete are ignored, so the completion block runs
  /// once per entry. catKnowlege is passed on to AddResearchPoints and also skips the
  /// ARTICLES_CRAFTED stat.
  /// </summary>
  public static void AddPointToResearch(float value, string researchId, bool catKnowlege = false)
  {
    // A missing model, missing save data or empty id turns the call into a no-op.
    if (Model == null)
      return;
    if (Model.CurrentData == null)
      return;
    if (string.IsNullOrEmpty(researchId))
      return;
    foreach (BuildingData data in Model.CurrentData.Researches)
    {
      if (data == null)
        continue;
      if (data.Id == researchId)
      {
        if (data.CurResearchProgress >= data.ResearchCost)
          return;
        // Stats are recorded before the points are applied, and they count on every call, not only
        // on the completing one.
        if (!catKnowlege)
          AddFactoryStat("ARTICLES_CRAFTED", 1);
        AddFactoryStat("RESEARCH", value);
        if (data.Type == "ZEPPELIN")
          Model.CurrentData.ZeppelinInterfaceAvialable = true;
        data.PrevSaveValid = false;
        data.AddResearchPoints(value, catKnowlege);
        // This block runs only on the call whose points bring progress to ResearchCost or above.
        if (data.CurResearchProgress >= data.ResearchCost)
        {
          CachedUnlockedBlueprints = null;
          if (Model.CurrentProgressionPoint != null)
            Model.CurrentProgressionPoint.AddValue(Model.CurrentProgressionPoint.ValuePerResearchCompleted);
          if (data.AddMaxMLCapacity > 0)
            Model.CurrentData.MaxMLCapacity += data.AddMaxMLCapacity;
          if(!string.IsNullOrEmpty(data.AddLocalBlueprint))
          {
            // AddLocalBlueprint is a comma-separated list of premade ids. For "A,B", library
            // copies of A and B are added. Unknown ids are skipped, and so are ids whose PreMadeId
            // is already in the library.
            var blueprints = data.AddLocalBlueprint.Split(',');

            foreach (var b in blueprints)
            {
              var preMade = StaticData.PreMadeBlueprints.Find(pm => pm.Id == b);
              if (preMade != null)
              {
                if (Model.CurrentData.BlueprintLibrary.Find(j => j.PreMadeId == b) == null)
                {
                  BlueprintScheme scheme = null;
                  try
                  {
                    // Key is Base64 text that goes through Unzip and then deserialization. Any
                    // exception leaves scheme null, and that blueprint is skipped without notice.
                    scheme = DeserializeObject<BlueprintScheme>(Unzip(Convert.FromBase64String(preMade.Key)));
                  }
                  catch { }

                  if (scheme != null)
                  {
                    // The copy takes the premade id as both Id and PreMadeId, and PreMadeId is the
                    // field the duplicate check above matches on.
                    scheme.InLibrary = true;
                    scheme.PreMadeId = b;
                    scheme.Id = b;
                    scheme.Favorite = false;
                    scheme.PrevSaveValid = false;
                    Model.CurrentData.BlueprintLibrary.Add(scheme);
                  }
                }
              }
            }
          }
          // A finished, unlocked point that is gated on this research, or on no research, is
          // applied only when its Requirement point is also unlocked and finished. A point with no
          // Requirement keeps have false and is not applied here.
          foreach (GlobalProgressionPoint gp in Model.CurrentData.GlobalProgress)
          {
            if (gp.IsFinished() && gp.IsUnlocked())
            {
              if (gp.UnlockWithResearch == data.Id || string.IsNullOrEmpty(gp.UnlockWithResearch))
              {
                var have = false;
                if (!string.IsNullOrEmpty(gp.Requirement))
                {
                  var requirement = Model.CurrentData.GlobalProgress.Find(g => g.Id == gp.Requirement);
                  have = requirement.IsUnlocked() && requirement.IsFinished();
                }

                if (have)
                {
                  ApplyGlobalProgression(gp);
                  // After a point is applied, the first Major point that can progress becomes
                  // current. If none can, the current point stays as it is.
                  foreach (GlobalProgressionPoint nextProg in Model.CurrentData.GlobalProgress)
                  {
                    if (nextProg.Major && nextProg.CanProgress())
                    {
                      Model.CurrentProgressionPoint = nextProg;
                      break;
                    }
                  }
                }
              }
            }
          }
          if (!string.IsNullOrEmpty(data.StartResearchComics) && !Model.CurrentData.WatchedComicses.Contains(data.StartResearchComics) && !Model.CurrentData.ComicsesAvialable.Contains(data.StartResearchComics))
            Model.CurrentData.ComicsesAvialable.Add(data.StartResearchComics);

          if (!string.IsNullOrEmpty(data.AddToBothDepth))
          {
            // AddToBothDepth holds semicolon-separated ids, and each one is added separately. The
            // upgrade path below adds its value whole, without splitting.
            foreach (var id in data.AddToBothDepth.Split(';'))
            {
              Model.CurrentData.BothDepthAvialable.TryAdd(id);
            }
          }

          Model.OnResearchedItemsUpdated.Invoke(data.Id);
          // Researches in the UPGRADE category are kept out of the wiki building list.
          if(!data.Categories.Contains("UPGRADE"))
            Model.CurrentData.UnlockedWikiBuildings.Add(data.Id);
          Model.CurrentData.ResearchesCompleted++;
          Model.CurrentData.ReservedResearch = 0f;
          if(data.Id == "UNDERGROUND_AIRSHIP")
          {
            Model.OnCraftQueueUpdated.Invoke(false);
            UnlockAchievement("UNDERGROUND_ZEPPELINS_ACH", false);
          }
          if (data.Id == "SHOP_T2")
            AddQuest(new BuyTerritoriesQuest(2, 1, false), true);
          AddEvent(new ResearchFinishedEvent(data.Id));
          // Progress is pinned to exactly the cost, so any overshoot is discarded. For example,
          // 105 against a cost of 100 is stored as 100.
          data.CurResearchProgress = data.ResearchCost;
          Model.CurrentData.MaxComplexityCompleted = Mathf.Max(data.ResearchComplexity, Model.CurrentData.MaxComplexityCompleted);

          // In campaign games, every completion rescans all researches. A ShowComics event is
          // queued for each unlocked research whose comic has been neither watched nor announced.
          // Recording the comic in EventWasShowenAboutComicses stops it from being announced a
          // second time.
          if(Model.CurrentData.GameType == "CAMPAIGN")
          {
            foreach (BuildingData research in Model.CurrentData.Researches)
            {
              if (!string.IsNullOrEmpty(research.StartResearchComics) && !Model.CurrentData.WatchedComicses.Contains(research.StartResearchComics) && !Model.CurrentData.EventWasShowenAboutComicses.Contains(research.StartResearchComics) && research.IsUnlocked())
              {
                Model.CurrentData.ComicsesAvialable.TryAdd(research.StartResearchComics);
                Model.CurrentData.EventWasShowenAboutComicses.TryAdd(research.StartResearchComics);
                Model.CurrentData.Events.Add(new ShowComics(research.StartResearchComics));
                Model.OnEventsUpdated.Invoke();
              }
            }
          }
          
          // For each recipe in the building's work logics, every output is unlocked if it is an
          // item. A produce quest is then tried with a target of 30 times the output amount, so an
          // output of 2 gives a target of 60.
          var build = StaticData.Buildings.Find(r => r.Id == data.Id);
          if (build != null)
          {
            if (build.ProduceCouAfterResearch > 0)
              TryStartProduceQuestAfterResearch(build);
            if (build.WorkLogics.Count > 0)
            {
              foreach (var wl in build.WorkLogics)
              {
                foreach (var wlId in wl)
                {
                  var r = GetReceipt(wlId);
                  if (r != null)
                  {
                    foreach (var k in r.Output)
                    {
                      if (!Model.CurrentData.UnlockedItems.Contains(k.Key) && IsItem(k.Key))
                        Model.CurrentData.UnlockedItems.Add(k.Key);
                      TryStartProduceItemQuest(k.Key, k.Value * 30, -1);
                    }
                  }
                }
              }
            }
          }
          if (Model.CurrentData.Quests == null)
            Model.CurrentData.Quests = new List <Quest>();
          // The research queue is updated before research quests are counted.
          UpdateResearchQueueAfterFullResesarch(researchId);
          foreach (Quest quest in Model.CurrentData.Quests)
          {
            // Each research quest is incremented once per completed research.
            if (quest != null && quest.IsResearch())
            {
              quest.Inc();
              Model.QuestsUpdated = true;
            }
          }

          if (data.Id == "RESEARCH_LAB")
          {
            AddQuest(new ResearchQuest(5), true);
            AddQuest(new HireQuest(5), true);
            Model.QuestsUpdated = true;
          }

          // The research view is rebuilt only while it is shown.
          if(Controller.ResearchView.gameObject.activeSelf)
          {
            Controller.ResearchView.ReInit(false);
            foreach(var rBtn in Controller.ResearchView.ResearchBtns)
              rBtn.ForceRedraw();
          }
          RecheckBlueprintLayers();
        }
        // Fired on every call that adds points, whether or not the research completes.
        Model.PointToReseaechAdded.Invoke();
        return;
      }
    }
    // This path is reached only when no research has the id. It uses the same completion rule as
    // the research path.
    foreach (BuildingUpgrade upgrade in Model.CurrentData.Upgrades)
    {
      if (upgrade.Id == researchId)
      {
        if (upgrade.CurResearchProgress >= upgrade.ResearchCost)
          return;
        if(!catKnowlege)
          AddFactoryStat("ARTICLES_CRAFTED", 1);
        AddFactoryStat("RESEARCH", value);
        upgrade.AddResearchPoints(value, catKnowlege);
        if (upgrade.CurResearchProgress >= upgrade.ResearchCost)
        {
          CachedUnlockedBlueprints = null;
          if (Model.CurrentProgressionPoint != null)
            Model.CurrentProgressionPoint.AddValue(Model.CurrentProgressionPoint.ValuePerResearchCompleted);
          UpdateResearchQueueAfterFullResesarch(researchId);
          Model.OnResearchedItemsUpdated.Invoke(upgrade.Id);
          Model.CurrentData.UnlockedUpgrades.Add(upgrade.Id);
          upgrade.CurResearchProgress = upgrade.ResearchCost;
          // The recipe is unlocked, and the first key of its Output goes into the wiki list.
          if (!string.IsNullOrEmpty(upgrade.ExtraManualRecipe))
          {
            Model.CurrentData.UnlockedExtraManualRecepies.Add(upgrade.ExtraManualRecipe);
            var output = StaticData.CraftReceipts.Find(r => r.Id == upgrade.ExtraManualRecipe).Output.Keys.ToList();
            if (!Model.CurrentData.UnlockedWikiBuildings.Contains(output[0]))
              Model.CurrentData.UnlockedWikiBuildings.Add(output[0]);
          }
          AddEvent(new ResearchUpgradeFinishedEvent(upgrade));
          // The bonus is added to every building already placed under ParentId. Trade ports also
          // push their next trade back by the same amount, and manipulator views recalculate their
          // motion.
          if (upgrade.ExtraCraftTime != 0)
          {
            foreach (Building building in Model.CurrentData.BuildingsDict[upgrade.ParentId])
              building.BonusWorkTime += upgrade.ExtraCraftTime;
            if (upgrade.ParentId == "TRADE_PORT")
            {
              foreach (TradePort port in Model.CurrentData.BuildingsDict[upgrade.ParentId])
                port.TicksBeforeNextTrade += upgrade.ExtraCraftTime;
            }
            else if(upgrade.ParentId.Contains("MANIPULATOR"))
            {
              foreach(MANIPULATOR_ViewController manipulator in Model.BuildingsViews[upgrade.ParentId])
                manipulator.RecalVelocityAndFps();
            }
          }
          // Only CraftBuilding instances receive extra quantity; other building types are skipped.
          if (upgrade.ExtraQuantity != 0)
          {
            foreach (Building building in Model.CurrentData.BuildingsDict[upgrade.ParentId])
            {
              CraftBuilding craftBuilding = building as CraftBuilding;
              if (craftBuilding != null)
                craftBuilding.BonusQuantity += upgrade.ExtraQuantity;
            }
          }
          if (upgrade.ExtraSize > 0)
          {
            foreach (Building building in Model.CurrentData.BuildingsDict[upgrade.ParentId])
            {
              if (building != null)
              {
                building.AddSize(upgrade.ExtraSize);
              }
            }
          }
          if (!string.IsNullOrEmpty(upgrade.ExtraRecipe))
          {
            foreach (Building building in Model.CurrentData.BuildingsDict[upgrade.ParentId])
            {
              if (building != null)
              {
                CraftBuilding craftBuilding = building as CraftBuilding;
                if (craftBuilding != null)
                  craftBuilding.AddReciept(upgrade.ExtraRecipe);
              }
            }
          }
          if (upgrade.ExtraSpace > 0)
          {
            foreach (Building building in Model.CurrentData.BuildingsDict[upgrade.ParentId])
            {
              Shop shop = building as Shop;
              if (shop != null)
                shop.AddSpace(upgrade.ExtraSpace);
            }
          }
          if (!string.IsNullOrEmpty(upgrade.AddToBothDepth))
            Model.CurrentData.BothDepthAvialable.TryAdd(upgrade.AddToBothDepth);

          if (Controller.CraftWindow.gameObject.activeSelf)
            Controller.CraftWindow.ForceRedraw();

          if (Controller.ResearchView.gameObject.activeSelf)
            Controller.ResearchView.ReInit(false);
          RecheckBlueprintLayers();
        }
        Model.PointToReseaechAdded.Invoke();
        return;
      }
    }
  }

  /// <summary>
  /// The icon is loaded from StatIcons once and then reused. A failed load is not cached, so a
  /// missing icon is looked up again on every call and returns null each time.
  /// </summary>
  public static UnityEngine.Sprite GenerateStatSprite(string key)
  {
    if (cachedStats.ContainsKey(key))
      return cachedStats[key];
    Sprite s = GetSprite("StatIcons/" + key);
    if (s != null)
    {
      cachedStats.Add(key, s);
      return s;
    }
    return null;
  }

  /// <summary>
  /// Returns true as soon as any input of any non-null receipt is a Biom or CollectBiom id.
  /// </summary>
  public static bool AtLeastOneRecieptHasBiom(List <Receipt> receipts)
  {
    foreach (Receipt r in receipts)
    {
      if (r != null)
      {
        foreach (KeyValuePair <string, int> pair in r.Input)
        {
          if (StaticData.Bioms.Find(it => it.Id == pair.Key) != null)
            return true;
          if (StaticData.CollectBioms.Find(it => it.Id == pair.Key) != null)
            return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Rates a cell for the given receipts by looking only at inputs that are not items, and the
  /// first input that matches the cell decides the result. Biome inputs return the cell's
  /// fertility. Collect biomes return weight times fertility. Resource sources return a fertility
  /// scaled by tolerance. An occupied cell that the input cannot use returns -1.
  /// </summary>
  public static float GetInputMarkerValue(Vector3Int coordinate, List <Receipt> receipts)
  {
    var value = 0f;
    if (receipts == null)
      return value;
    int wrongInputs = 0;
    foreach (Receipt r in receipts)
    {
      if (r != null)
      {
        foreach (KeyValuePair <string, int> pair in r.Input)
        {
          if (StaticData.Items.Find(it => it.Id == pair.Key) == null)
          {
            if (StaticData.Bioms.Find(it => it.Id == pair.Key) != null)
            {
              // A biome input needs an empty cell, and it returns the raw fertility at depth z.
              if (Map.CurLayer.Buildings[coordinate.x, coordinate.y] != null)
                return -1f;
              value = Model.CurrentData.Fertility[coordinate.z][coordinate.x, coordinate.y];
              return value;
            }
            CollectBiom b = StaticData.CollectBioms.Find(it => it.Id == pair.Key);
            if (b != null)
            {
              // If the cell's biome has no weight entry, the loop falls through to the next input.
              foreach (KeyValuePair <string, float> subPair in b.Weights)
              {
                if (Model.CurrentData.Bioms[coordinate.z][coordinate.x, coordinate.y] == subPair.Key)
                {
                  if (Map.CurLayer.Buildings[coordinate.x, coordinate.y] != null)
                    return -1f;
                  return subPair.Value * Model.CurrentData.Fertility[coordinate.z][coordinate.x, coordinate.y];
                }
              }
            }
            else
            {
              if (Map.CurLayer.Buildings[coordinate.x, coordinate.y] != null)
              {
                ResourceData res;
                if (Map.CurLayer.Buildings[coordinate.x, coordinate.y].Data.Id == pair.Key)
                {
                  res = StaticData.ResourcesSources.Find(it => it.Id == pair.Key);
                  if (res != null)
                  {
                    // Example: tolerance 0.4 and fertility 0.5 give 0.4 + 0.6 × 0.5 = 0.7. This
                    // becomes 0.35 when PreferableBioms is non-empty and lacks the cell's biome. A
                    // tolerance of 1 ignores fertility entirely.
                    value = res.FertilityTolerance + (1f - res.FertilityTolerance) * Model.CurrentData.Fertility[coordinate.z][coordinate.x, coordinate.y];
                    if (res.PreferableBioms.Count > 0 && !res.PreferableBioms.Contains(Model.CurrentData.Bioms[coordinate.z][coordinate.x, coordinate.y]))
                      value *= 0.5f;
                  }
                  return value;
                }
                res = StaticData.ResourcesSources.Find(it => it.Id == Map.CurLayer.Buildings[coordinate.x, coordinate.y].Data.Id);
                // A source that changes into the wanted input returns 0 instead of counting as a
                // mismatch.
                if (res != null && res.ChangeToObject == pair.Key)
                  return 0f;
                ++wrongInputs;
              }
            }
          }
        }
      }
    }
    // wrongInputs counts mismatched inputs, but it is compared with the number of receipts. Two
    // receipts with one mismatch each give -1, while a single mismatch among them gives 0. A
    // non-null empty list also returns -1.
    return wrongInputs == receipts.Count ? -1 : 0;
  }

  /// <summary>
  /// Legendary cats use their item sprite unchanged. During an event, a cat with seed 0 gets a seed
  /// stored on it, so its event decorations come out the same on later calls.
  /// </summary>
  public static UnityEngine.Sprite GenerateCatSprite(CatData cat, bool ignoreEvent = false)
  {
    if (cat == null)
      return null;
    if (cat.Legendary)
      return GetItemSprite(cat.BaseCat.Id, 0);
    if (Program.EventActive && cat.VisualSeed == 0)
      cat.VisualSeed = Random(0, 1000);
    return GenerateCatSprite(cat.BaseCat.BaseCatType, cat.BaseCat.MainFeature.Id, cat.BaseCat.HeadFeature.Id, cat.BaseCat.ExtraFeature.Id, cat.LoyaltyLevel.ToString(), cat.PossibleFeatures, ignoreEvent, cat.VisualSeed);
  }

  /// <summary>
  /// Only looks up the cache, so a key that has not been generated yet returns null.
  /// </summary>
  public static UnityEngine.Sprite GenerateCatSprite(string fullSpriteKey)
  {
    if (cachedCats.ContainsKey(fullSpriteKey))
      return cachedCats[fullSpriteKey];
    return null;
  }
  /// <summary>
  /// During an active event, each feature slot set to NONE has a 0.7 chance of taking an entry from
  /// the event's semicolon list, drawn from a generator seeded with catVisualSeed. A draw happens
  /// only for slots that are NONE, so which slots are set changes the later picks. An empty list
  /// entry turns back into NONE.
  /// </summary>
  public static UnityEngine.Sprite GenerateCatSprite(string baseCatType, string mainFeatureId, string headFeatureId, string extraFeatureId, string loyaltyLevel = "0", List <string> possibleFeatures = null, bool ignoreEvent = false, int catVisualSeed = 0)
  {
    if (!ignoreEvent && Program.EventActive)
    {
      Random rand = new Random(catVisualSeed);

      if (mainFeatureId == "NONE" && rand.NextDouble() < 0.7f)
      {
        var possible = Program.CurrentEvent.CatMainFeatures.Split(';').ToList();
        mainFeatureId = possible[rand.Next() % possible.Count];
        if (string.IsNullOrEmpty(mainFeatureId))
          mainFeatureId = "NONE";
      }

      if (headFeatureId == "NONE" && rand.NextDouble() < 0.7f)
      {
        var possible = Program.CurrentEvent.CatHeadFeatures.Split(';').ToList();
        headFeatureId = possible[rand.Next() % possible.Count];
        if (string.IsNullOrEmpty(headFeatureId))
          headFeatureId = "NONE";
      }

      if (extraFeatureId == "NONE" && rand.NextDouble() < 0.7f)
      {
        var possible = Program.CurrentEvent.CatExtraFeatures.Split(';').ToList();
        extraFeatureId = possible[rand.Next() % possible.Count];
        if (string.IsNullOrEmpty(extraFeatureId))
          extraFeatureId = "NONE";
      }
    }

    // The key is built after event substitution and uses the unclamped loyalty. For example,
    // "T_A_NONE_NONE_2" names base T, main feature A and loyalty 2.
    var fullSpriteKey = baseCatType + "_" + mainFeatureId + "_" + headFeatureId + "_" + extraFeatureId + "_" + loyaltyLevel;
    if (cachedCats.ContainsKey(fullSpriteKey))
      return cachedCats[fullSpriteKey];
    Sprite s = GetItemSprite(baseCatType, 0);
    // A missing base sprite is cached as null, so it is not looked up again.
    if (s == null)
    {
      cachedCats.Add(fullSpriteKey, null);
      return null;
    }
    Dictionary <string, Color[,]> features = new Dictionary <string, Color[,]>();
    Texture2D ntex = new Texture2D(s.texture.width, s.texture.height, TextureFormat.RGBA4444, false);
    Color[,] colors = new Color[ntex.width, ntex.height];
    int width = ntex.width;
    int height = ntex.height;
    Color c = Color.white;
    c.a = 0f;
    // The base pixels are copied into colors[x, y]. Pixels with alpha 0.03 or below become
    // transparent white.
    Color[] t_colors = s.texture.GetPixels(0, 0, width, height);
    int m_i = 0;
    for (int i = 0; i < height; ++i)
    {
      for (int j = 0; j < width; ++j)
      {
        Color color = t_colors[m_i];
        if (color.a > 0.03f)
          colors[j, i] = color;
        else
          colors[j, i] = c;
        ++m_i;
      }
    }
    // Layers are drawn in this order: main, head, extra, loyalty. Each later layer is blended over
    // the ones before it.
    Color[,] featureColors = null;
    List <string> directions = new List <string>();
    if (mainFeatureId != "NONE")
    {
      featureColors = GetCatFeatureTexture(mainFeatureId);
      features.Add(mainFeatureId, featureColors);
      directions.Add(mainFeatureId);
    }
    if (headFeatureId != "NONE")
    {
      featureColors = GetCatFeatureTexture(headFeatureId);
      features.Add(headFeatureId, featureColors);
      directions.Add(headFeatureId);
    }
    if (extraFeatureId != "NONE")
    {
      featureColors = GetCatFeatureTexture(extraFeatureId);
      // An extra feature equal to main or head gets "+" suffixes, so "X" becomes "X+". This gives
      // it its own dictionary key, and its texture is blended a second time.
      while (directions.Contains(extraFeatureId))
        extraFeatureId += "+";
      features.Add(extraFeatureId, featureColors);
      directions.Add(extraFeatureId);
    }
    if (loyaltyLevel != "0")
    {
      // Loyalty above 5 uses the LOYALTY_5 overlay, and int.Parse throws on text that is not
      // numeric.
      if (int.Parse(loyaltyLevel) > 5)
        loyaltyLevel = "5";
      string lId = "LOYALTY_" + loyaltyLevel;
      featureColors = GetCatFeatureTexture(lId);
      features.Add(lId, featureColors);
      directions.Add(lId);
    }
    if (features.Count > 0)
    {
      float alpha = 0;
      foreach (string direction in directions)
      {
        if (features.ContainsKey(direction) && features[direction] != null)
        {
          Color[,] fc = features[direction];
          for (int i = 0; i < width; ++i)
          {
            for (int j = 0; j < height; ++j)
            {
              Color color = fc[i, j];
              alpha = color.a;
              // Colour is blended by the feature's alpha and the larger alpha is kept. A base of
              // (1,0,0,1) under a feature of (0,0,1,0.5) gives (0.5,0,0.5,1).
              if (alpha > 0.03f)
              {
                var col = colors[i, j];
                color.r = col.r * (1f - alpha) + color.r * alpha;
                color.g = col.g * (1f - alpha) + color.g * alpha;
                color.b = col.b * (1f - alpha) + color.b * alpha;
                color.a = Mathf.Max(alpha, col.a);
                colors[i, j] = color;
              }
            }
          }
        }
      }
    }
    // The grid is flattened back into the same row order SetPixels reads, and near-transparent
    // pixels are cleared again.
    Color[] arg = new Color[width * height];
    m_i = 0;
    for (int i = 0; i < height; ++i)
    {
      for (int j = 0; j < width; ++j)
      {
        if (colors[j, i].a > 0.03)
          arg[m_i] = colors[j, i];
        else
          arg[m_i] = c;
        ++m_i;
      }
    }
    ntex.anisoLevel = 0;
    ntex.SetPixels(0, 0, width, height, arg);
    ntex.Apply();
    // The sprite is pivoted at its centre, at 64 pixels per unit.
    s = Sprite.Create(ntex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 64f);
    cachedCats.Add(fullSpriteKey, s);
    return s;
  }

  /// <summary>
  /// ProduceCou lists candidate quantities separated by semicolons, such as "10;20;50", and one is
  /// picked at random. A zero start chance stops the quest, but the chance is not rolled here.
  /// </summary>
  public static void TryStartProduceRandomQuest(BuildingData data)
  {
    if (!CanStartProduceQuest(data))
      return;
    if (data.ProduceQuestStartChance == 0f)
      return;
    if (data.ProduceCou.Length == 0)
      return;
    string[] variants = data.ProduceCou.Split(';');
    int quantity = int.Parse(variants[Random(0, variants.Length)]);
    AddQuest(new ProduceQuest(data.Id, quantity, data.RewardScalePerProduce), false);
    Model.QuestsUpdated = true;
  }

  /// <summary>
  /// Returns false when CanStartQuest refuses or a produce quest for this building is already open.
  /// It also returns false when crafted count reaches MaxCountLockForQuest, or when placed count
  /// exceeds it; placed count equal to the limit still passes.
  /// </summary>
  public static bool CanStartProduceQuest(BuildingData data)
  {
    if (!CanStartQuest(data.Id))
      return false;
    foreach (Quest q in Model.CurrentData.Quests)
    {
      if (q.IsProduce() && q.Key == data.Id)
        return false;
    }
    if (data.MaxCountLockForQuest > 0)
    {
      var cou = 0;
      if (Model.CurrentData.CraftedBuildings.ContainsKey(data.Id))
        cou += Model.CurrentData.CraftedBuildings[data.Id];
      if (cou >= data.MaxCountLockForQuest)
        return false;
      if (Model.CurrentData.BuildingsDict[data.Id].Count > data.MaxCountLockForQuest)
        return false;
    }
    return true;
  }

  /// <summary>
  /// Works in x and y only. ua and ub are the fractions along each segment, and both must lie in
  /// [0,1]. Parallel or collinear segments make denom 0 and return false. The result's z stays 0.
  /// </summary>
  public static bool LineSegmentsIntersection(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, out Vector3 intersection)
  {
    intersection = Vector3.zero;
    float denom = (p2.x - p1.x) * (p4.y - p3.y) - (p2.y - p1.y) * (p4.x - p3.x);
    if (denom == 0f)
      return false;
    float ua = ((p3.x - p1.x) * (p4.y - p3.y) - (p3.y - p1.y) * (p4.x - p3.x)) / denom;
    float ub = ((p3.x - p1.x) * (p2.y - p1.y) - (p3.y - p1.y) * (p2.x - p1.x)) / denom;
    if (ua < 0f || ua > 1f || ub < 0f || ub > 1f)
      return false;
    intersection.x = p1.x + ua * (p2.x - p1.x);
    intersection.y = p1.y + ua * (p2.y - p1.y);
    return true;
  }

  /// <summary>
  /// Corners are read once and then reused. The checks treat corner 0 as the minimum, corner 2 as
  /// the maximum x and corner 1 as the maximum y. A point outside is moved to where the line from
  /// the raycaster's position to it crosses an edge. If no edge crosses, the point is returned
  /// unchanged.
  /// </summary>
  public static Vector3 ClipUIPositionToCanvas(Vector3 position)
  {
    if (canvasCorners == null)
      canvasCorners = Helper.GetWorldCorners(Controller.UIRaycaster.gameObject.GetComponent <RectTransform>());
    if (position.x >= canvasCorners[0].x && position.x <= canvasCorners[2].x && position.y >= canvasCorners[0].y && position.y <= canvasCorners[1].y)
      return position;
    Vector3 intersection = Vector3.zero;
    if (LineSegmentsIntersection(canvasCorners[0], canvasCorners[1], Controller.UIRaycaster.transform.position, position, out intersection))
      return intersection;
    if (LineSegmentsIntersection(canvasCorners[1], canvasCorners[2], Controller.UIRaycaster.transform.position, position, out intersection))
      return intersection;
    if (LineSegmentsIntersection(canvasCorners[2], canvasCorners[3], Controller.UIRaycaster.transform.position, position, out intersection))
      return intersection;
    if (LineSegmentsIntersection(canvasCorners[3], canvasCorners[0], Controller.UIRaycaster.transform.position, position, out intersection))
      return intersection;
    return position;
  }

  public static Vector3 GetWorldPosition(int x, int y)
  {
    return GetWorldPosition(new Vector3Int(x, y, 0));
  }

  /// <summary>
  /// Rounds x and y, and takes z from the current depth rather than from location. Mathf.RoundToInt
  /// rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
  /// </summary>
  public static Vector3Int WorldToCell(Vector3 location)
  {
    return new Vector3Int(Mathf.RoundToInt(location.x), Mathf.RoundToInt(location.y), Model.CurrentData.CurDepth);
  }

  /// <summary>
  /// Unlike WorldToCell, z comes from rounding location.z.
  /// </summary>
  public static Vector3Int WorldToCellCurDepth(Vector3 location)
  {
    return new Vector3Int(Mathf.RoundToInt(location.x), Mathf.RoundToInt(location.y), Mathf.RoundToInt(location.z));
  }

  /// <summary>
  /// Cells map to world units one to one, and depth is dropped.
  /// </summary>
  public static Vector3 GetWorldPosition(Vector3Int location)
  {
    return new Vector3(location.x, location.y, 0);
  }

  public static Vector3Int GetWorldPositionInt(Vector3Int location)
  {
    return new Vector3Int(Mathf.RoundToInt(location.x), Mathf.RoundToInt(location.y), 0);
  }
}
