/*
 * Static game rules for generating customer cats, counting cat archives for research, and posting
 * events and quests. They also apply global progression bonuses and advance the research queue.
 * Most methods read and write the shared save in Model.CurrentData. Several results are computed
 * once and cached in static fields: allResearches, PossibleUpsales, AutoBlueprintUse and the menu
 * used by Tooltip. GetCat reads CurrentTickHype, treats a negative value as not yet computed, and
 * then calls CalcHype to fill it. GetRequiredArchives and the two counting methods beside it all
 * build on the combined list from GetAllResearches.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO.Compression;
using System.IO;
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class Logic : ActiveComponent
{
	/// <summary>
	/// Averages RecentHype and floors the result at zero. For example, 2, -1 and 5 give 2, while -3
	/// and -1 average to -2 and are stored as 0.
	/// </summary>
	public static void CalcHype()
	{
		float res = 0;

		for(int i=0;i<Model.CurrentData.RecentHype.Count;i++)
			res+=Model.CurrentData.RecentHype[i];
		
		res/=Model.CurrentData.RecentHype.Count;
		
		res=Mathf.Max(0,res);

		CurrentTickHype = res;
    }

    /// <summary>
    /// Builds one customer cat in stages: pick a base cat, optionally move it along the upgrade or
    /// downgrade chain, add loyalty, merge in hybrid and upsale cats, recompute stats, then raise
    /// money and friend values. Returns null when no base cat matches.
    /// </summary>
    public static CatData GetCat(bool rollHybridCats=false, string requredCatType="", string requestBaseItemType ="", bool canBeUpgraded=false, int maxMerges = 3, int maxUpsales = 1, bool forceIgnoreHoldiay = false, bool ignoreObjectiveUnlock = false, bool canBeDowngraded=false, int extraLoyalty = 0)
    {
		// Asking for a specific cat type always bypasses the holiday filter.
		bool ignoreHoliday = forceIgnoreHoldiay || !string.IsNullOrEmpty(requredCatType);
		
        CatData RandomCat = GetRandomBaseCat(true, false, requredCatType, requestBaseItemType, ignoreHoliday, false, ignoreObjectiveUnlock);

		if (RandomCat == null)
		{
			return null;
		}
		
		bool upgraded = false;

		// Mass buyers and cats seen before the tutorial is done never change type.
		if ((canBeUpgraded || canBeDowngraded) && Model.CurrentData.TutorialDone && RandomCat.MassBuyer==false)
		{
			var res = DowngradeOrUpgradeCat(RandomCat.BaseCat.BaseCatType, RandomCat, canBeUpgraded, canBeDowngraded);
			upgraded = res.First;
			// Each result's Second is the next type in the chain. The walk stops when Third is set
			// or once counter passes 3, so the first call is followed by at most five more.
			int counter = 0;
			while(res.First)
			{
				res = DowngradeOrUpgradeCat(res.Second, null, true);
				if(res.Third || counter>3)
					break;
				counter++;
			}
			
			// The caller's requredCatType is overwritten here; from now on it restricts the merges
			// and upsales below to this cat's id.
			requredCatType = RandomCat.BaseCat.Id;
			// Counts a transformation only when the chain produced a non-empty target type. The
			// last bucket of CatsConverted for the original base type is the one incremented.
			if (upgraded && res.Second.Length>0)
			{
				if (Model.CurrentProgressionPoint != null)
					Model.CurrentProgressionPoint.AddValue(Model.CurrentProgressionPoint.ValuePerUpgradeCat);
				
				Model.CurrentData.CatsTransformed++;
				
				Model.CurrentData.CatsConverted[RandomCat.BaseCat.BaseCatType][Model.CurrentData.CatsConverted[RandomCat.BaseCat.BaseCatType].Count-1]++;
				
				var upgradedCat = GetRandomBaseCat(false, RandomCat.MassBuyer, res.Second, "", ignoreHoliday, false, ignoreObjectiveUnlock);
				// If no cat of the target type is found, the original cat is kept but upgraded
				// stays true, so it still gets the loyalty bonus and the friend changes.
				if (upgradedCat != null)
				{
					RandomCat = upgradedCat;
					requredCatType = upgradedCat.BaseCat.Id;
				}
			}
		}
		else
		{
			requredCatType = RandomCat.BaseCat.Id;
		}
		
		if (CurrentTickHype<0)
		{
			CalcHype();
		}

		// An upgraded cat gains one loyalty before extraLoyalty is added, and that loyalty then
		// increases the number of merge rolls.
		if (upgraded == true)
			RandomCat.LoyaltyLevel+=1;

		RandomCat.LoyaltyLevel+=extraLoyalty;

		// Hype scales every purchase roll. With hype 0.5 and AddPurchaseChance 0.2, each roll
		// succeeds when Random is below 0.3.
		float prop = 1+Mathf.Max(0,CurrentTickHype);
		if (rollHybridCats && Model.CurrentData.TutorialDone)
		{
			// During holidays the caller's limits are replaced with 5 merges and 3 upsales, and
			// loyalty is added on top. For example, loyalty 2 gives 7 merge rolls.
			if (Model.CurrentData.HolidaysTime>0)
			{
				maxMerges = 5;
				maxUpsales = 3;
			}

			maxMerges+=RandomCat.LoyaltyLevel;
			
			// A mass buyer always gets one extra merge that is not rolled for.
			if (RandomCat.MassBuyer)
			{
				var hybridCat = GetRandomBaseCat(false, RandomCat.MassBuyer, requredCatType, "", ignoreHoliday, false, ignoreObjectiveUnlock);
				if (hybridCat!=null)
					RandomCat.MergeCat(hybridCat);
			}
			
			for (int i = 0; i<maxMerges; i++)
			{
				// A merge needs two rolls to pass: the hype-scaled purchase chance, then the tier
				// chance looked up by the base cat type and the hybrid's tier.
				if (Random(0,1)<RandomCat.BaseCat.AddPurchaseChance*prop)
				{
					var hybridCat = GetRandomBaseCat(false, RandomCat.MassBuyer, requredCatType, "", ignoreHoliday, false, ignoreObjectiveUnlock);

					if (hybridCat!=null && Random(0,1)<Model.CurrentData.ChanceToAddTierForCat[RandomCat.BaseCat.BaseCatType][hybridCat.Tier])
					{
						RandomCat.MergeCat(hybridCat);
					}
				}
			}
		}

		// MaxUpsalesChecks only switches upsales on; the number of rolls comes from maxUpsales.
		if (RandomCat.BaseCat.MaxUpsalesChecks>0)
		{
			for (int i=0;i<maxUpsales;i++)
			{
				if (Random(0,1)<RandomCat.BaseCat.AddPurchaseChance*prop)
				{
					var upsaleCat = GetRandomBaseCat(true, false, requredCatType, "", ignoreHoliday, true, ignoreObjectiveUnlock);
					
					if (upsaleCat!=null)
						RandomCat.MergeCat(upsaleCat, true);
				}
			}
		}

		RandomCat.CalcCatStats();

		// These changes come after CalcCatStats so that they apply to the freshly computed values.
		if (upgraded)
		{
			RandomCat.AddFriend*=2;
			RandomCat.DeleteFriend/=2;
		}

		// Money is raised to at least the minimum cost of everything the cat wants. For example, 2
		// items costing 10 and 1 costing 25 give 45, so a cat holding 30 ends up with 45.
		int itemsTotalMinCost = 0;
		
		foreach (KeyValuePair<string, int> itemType in RandomCat.DesiredItems)
		{
			int ll = StaticData.Items.Find(j=>j.Id==itemType.Key).MinCost;
			itemsTotalMinCost+=ll*itemType.Value;
		}

		RandomCat.Money = Mathf.Max(RandomCat.Money, itemsTotalMinCost);
		
		RandomCat.AddFriend *= 1 + Model.GlobalCurrentStats.HypeMult;
		RandomCat.UpsaleAddFriend *= 1 + Model.GlobalCurrentStats.HypeMult;
		RandomCat.PrevSaveValid = false;
		RandomCat.Id = "CAT";
		return RandomCat;
	}
	
	/// <summary>
	/// Returns the cached decision for this building id, computing it once. Transporters,
	/// manipulators, resource buildings and the named cable, hedge and fence ids get true; every
	/// other building, terraforming included, gets false.
	/// </summary>
	public static bool IsAutomaticBlueprintUse(BuildingData data)
	{
		if (AutoBlueprintUse.ContainsKey(data.Id))
		{
			return AutoBlueprintUse[data.Id];
		}

		var building = GetBuildingFromBuildingData(data);
		
		if (building.IsTransporter) {
			AutoBlueprintUse.Add(data.Id, true);
		} else if (data.Id == "OPTIC_CABLE") {
			AutoBlueprintUse.Add(data.Id, true);
		} else if (data.Id == "TUNNEL_CABLE") {
			AutoBlueprintUse.Add(data.Id, true);
		} else if (building.IsManipulator) {
			AutoBlueprintUse.Add(data.Id, true);
		} else if (data.Id == "HEDGE") {
			AutoBlueprintUse.Add(data.Id, true);
		} else if (data.Id == "WATER_FENCE") {
			AutoBlueprintUse.Add(data.Id, true);
		} else if (building.IsResource) {
			AutoBlueprintUse.Add(data.Id, true);
		} else if (data.IsTerraforming()) {
			AutoBlueprintUse.Add(data.Id, false);
		} else {
			AutoBlueprintUse.Add(data.Id, false);
		}

		return AutoBlueprintUse[data.Id];
	}


	public static void GenerateTavernResearchers()
	{
		Model.CurrentData.TavernResearchers.Clear();
		Model.CurrentData.TavernResearhcersHired.Clear();
		
		// Reseeds UnityEngine.Random from seconds since startup, which also affects every later
		// Unity random call.
		UnityEngine.Random.InitState(Mathf.RoundToInt(Time.realtimeSinceStartup));
		// Fills three researchers with matching not-hired flags, so the two lists stay the same
		// length and line up by index.
		for (int i =0;i<3;i++)
		{
			Model.CurrentData.TavernResearchers.Add(GenerateRandomResearcher());
			Model.CurrentData.TavernResearhcersHired.Add(false);
		}
	}

	/// <summary>
	/// Counts every non-hidden research that needs an archive, then adds 10.
	/// </summary>
	public static int GetRequiredArchivesCount()
	{
		int total = 0;

		var fti = GetAllResearches();

		foreach (var fi in fti)
		{
			if (!fi.Hidden && !string.IsNullOrEmpty(fi.CubeRequired))
			{
				total += 1;
			}
		}

		return total+10;
	}

	/// <summary>
	/// Gives each archive type a base of 2 plus one for each non-hidden, non-"ML" research that
	/// needs it. Each CubeRequired value must be listed in CatArchiveTypes, or the indexer throws;
	/// a type listed twice makes Add throw.
	/// </summary>
	public static Dictionary<string, int> GetRequiredArchivesDict()
	{
		Dictionary<string, int> result = new Dictionary<string, int>();

		var archives = StaticData.Settings.CatArchiveTypes.Split(';');
		foreach (var arch in archives)
		{
			result.Add(arch, 2);
		}

		var fti = GetAllResearches();

		foreach (var fi in fti)
		{
			if (!fi.Hidden && fi.UnlockObjective!="ML" && !string.IsNullOrEmpty(fi.CubeRequired))
			{
				result[fi.CubeRequired]+=1;
			}
		}

		return result;
	}
	
	/// <summary>
	/// Works out the same counts without the "ML" exclusion, then hands out archive types in
	/// round-robin passes. Each pass takes one of every type whose count is not yet zero.
	/// </summary>
	public static List<string> GetRequiredArchives()
	{
		Dictionary<string, int> result = new Dictionary<string, int>();

		int total = GetRequiredArchivesCount();

		List<string> res = new List<string>();
		
		var archives = StaticData.Settings.CatArchiveTypes.Split(';');
		foreach (var arch in archives)
		{
			result.Add(arch, 2);
		}

		var fti = GetAllResearches();

		foreach (var fi in fti)
		{
			if (!fi.Hidden && !string.IsNullOrEmpty(fi.CubeRequired))
			{
				result[fi.CubeRequired]+=1;
			}
		}

		// Total is checked only between passes, so the list can run past it. For example, with six
		// types at 2 each and total 10, two passes yield 12 entries. The loop ends only if the
		// counts add up to at least total.
		while(total>0)
		{
			foreach (var key in result.Keys.ToList())
			{
				if (result[key]==0)
					continue;
				
				result[key]-=1;
				res.Add(key);
				total-=1;
			}
		}
		
		return res;
	}

	/// <summary>
	/// Builds the list once, in a fixed order: buildings, service buildings, resource sources,
	/// terraformings, zeppelins, unlocks. Every later call returns that same cached list instance.
	/// </summary>
	public static List<BuildingData> GetAllResearches()
	{
		if (allResearches != null)
			return allResearches;
		
		allResearches = new List<BuildingData>();
		
		foreach (var bd in StaticData.Buildings)
			allResearches.Add(bd);
		
		foreach (var bd in StaticData.ServiceBuildings)
			allResearches.Add(bd);

		foreach (var rd in StaticData.ResourcesSources)
			allResearches.Add(rd);

		foreach (var td in StaticData.Terraformings)
			allResearches.Add(td);

		foreach (var zd in StaticData.Zeppelins)
			allResearches.Add(zd);

		foreach (var ud in StaticData.Unlocks)
			allResearches.Add(ud);

		return allResearches;
	}

	public static TooltipViewController Tooltip
	{
		get
		{
			if (Model == null)
				return null;

			// In a loaded game the tooltip comes from Controller. Otherwise it comes from the main
			// menu object, which is looked up once and kept in menu.
			if (Model.GameLoaded)
			{
				if (Controller == null)
					return null;

				return Controller.Tooltip;
			}

			if (menu == null)
				menu = GameObject.Find("MainMenu").GetComponent<MenuViewController>();

			if (menu == null)
				return null;

			return menu.Tooltip;
		}
	}

	public static List<string> GetAllResearchTags()
	{
		List<string> result = new List<string>();

		foreach (var cat in StaticData.Categories)
		{
			result.Add(cat.Id);
		}
		
		return result;
	}

	/// <summary>
	/// Ignored when no save is loaded or during the tutorial.
	/// </summary>
	public static void AddEvent(Event ev)
	{
        if (Model.CurrentData==null)
        {
            return;
        }

        if (Model.IsTutorial)
        {
			return;
        }

        if (!wasEvent)
		{
			wasEvent = true;
		}
		
        // A stackable event merges into the first existing event with the same runtime type and
        // Coordinate. In that case no sound plays and no new entry is added.
        if (ev.Stackable)
		{
            foreach (Event e in Model.CurrentData.Events)
            {
				if (e.Stackable && e.GetType()==ev.GetType() && e.Coordinate==ev.Coordinate)
				{
					e.MergeEvent(ev);
					Model.EventUpdated = true;

					return;
				}
            }
		}
		
		Sound.Play("EVENT_SOUND", SoundGroup.UI);
		
		if (Model.CurrentData != null)
			Model.CurrentData.Events.Add(ev);
		
		Model.EventUpdated = true;
	}

	/// <summary>
	/// Searches craft recipes before collect recipes, so a craft recipe wins when both share an id;
	/// returns null if neither has it.
	/// </summary>
	public static Receipt GetReceipt(string id)
	{
		Receipt r = StaticData.CraftReceipts.Find(i=>i.Id==id);
		if (r!=null)
			return r;
		r = StaticData.CollectReceipts.Find(i=>i.Id==id);
		if (r!=null)
			return r;

		return null;
	}

    public static bool CanBeUpsale(string item)
    {
		// Built once from the desired items of every cat marked Upsale, then reused for every
		// later lookup.
		if (PossibleUpsales == null)
		{
			PossibleUpsales = new List<string>();
			foreach (var cat in StaticData.Cats)
			{
				if (!cat.Upsale)
				{
					continue;
				}
				
				foreach (KeyValuePair<string, int> itemType in cat.DesiredItems)
				{
					PossibleUpsales.TryAdd(itemType.Key);
				}
			}
		}

		return PossibleUpsales.Contains(item);
	}
    public static bool IsHoverboardResearched()
    {
		if (HoverboardResearch == null)
		{
			return false;
		}

		// Counts as researched once progress reaches the cost; while the research entry is null it
		// returns false.
		return HoverboardResearch.CurResearchProgress >= HoverboardResearch.ResearchCost;
	}
    public static bool IsMultitoolUpgradeResearched()
    {
		if (MultitoolUpgrade == null)
		{
			return false;
		}

		return MultitoolUpgrade.CurResearchProgress >= MultitoolUpgrade.ResearchCost;
	}
    public static bool IsJetPackResearched()
    {
		if (JetPackResearch == null)
		{
			return false;
		}

		return JetPackResearch.CurResearchProgress >= JetPackResearch.ResearchCost;
	}
	
	/// <summary>
	/// Drops the quest while the global delay runs (unless ignoreTimer is set), in the tutorial or
	/// in the editor. When the list is full it only sets the oldest quest's VisibleThreshold to 0
	/// and does not add the new one.
	/// </summary>
	public static void AddQuest(Quest q, bool ignoreTimer = false)
	{
		if (!ignoreTimer && Model.GlobalQuestDelay>0)
			return;

		if (Model.IsTutorial || Model.IsEditor)
			return;
		
		if (Model.CurrentData.Quests.Count>=StaticData.Settings.MaxQuests)
		{
			Model.CurrentData.Quests[0].VisibleThreshold = 0;
			Model.QuestsUpdated = true;
			return;
		}
		
		Model.GlobalQuestDelay = 40;
		
		// Scales the quest by play time: t is Tick/7200, kept between 1 and 20. At Tick 36000, t
		// is 5, so a reward of 10 becomes 38 (37.5 rounded to even), Max grows fivefold and the
		// delay becomes 200.
		float t = Math.Min(20, Math.Max(1, Model.CurrentData.Tick/7200f));
		
		// The keys are copied first because assigning dictionary values while enumerating its keys
		// can throw.
		var tempList = new List<string>(q.Rewards.Keys);

		foreach (var key in tempList)
		{
			// The reward factor is never below 1, so rewards only start to grow once t is above
			// about 1.33.
			q.Rewards[key] = Mathf.RoundToInt(Mathf.Max(1, t*0.75f) * q.Rewards[key]);
		}
		q.Max = Mathf.RoundToInt(t*q.Max);

		if (q.VisibleThreshold>0)
			q.VisibleThreshold = Mathf.RoundToInt(t*q.VisibleThreshold);
		
		Model.GlobalQuestDelay = Mathf.RoundToInt(t*Model.GlobalQuestDelay);

		Model.CurrentData.LastQuests.Add(new Pair<string, int>(q.Key, StaticData.Settings.SameQuestDelay));
		Model.CurrentData.Quests.Add(q);
	}
	
	public static void TryStartProduceItemQuest(string id, int value, int visibleTr = -1)
	{
		if (!CanStartProduceItemQuest(id))
			return;
		
		AddQuest(new ProduceItemQuest(id, value, 1, visibleTr));

		// Set even when AddQuest returned without adding anything.
		Model.QuestsUpdated = true;
	}
	
	/// <summary>
	/// Removes the finished id and makes the new head of the queue the current research. Its id is
	/// looked up first in Researches and then in Upgrades, and its progress is copied into the
	/// visual value.
	/// </summary>
	private static void UpdateResearchQueueAfterFullResesarch(string researchedId)
	{
        if (Model.CurrentData.ResearchQueue==null)
        {
            Model.CurrentData.ResearchQueue = new List<string>();
        }
		
		if (Model.CurrentData.ResearchQueue.Count > 0)
		{
			Model.CurrentData.ResearchQueue.Remove(researchedId);
		}
		
		if (Model.CurrentData.ResearchQueue.Count > 0)
		{
			Model.CurrentData.CurrentResearchId = Model.CurrentData.ResearchQueue[0];
			var researchBuilding = Model.CurrentData.Researches.Find(j => j.Id == Model.CurrentData.CurrentResearchId);

			if (researchBuilding != null)
			{
				Model.CurrentResearchVisualValue = researchBuilding.CurResearchProgress;

				// A start comic that was neither watched nor queued is made available late and
				// reported to analytics.
				if (!string.IsNullOrEmpty(researchBuilding.StartResearchComics) && !Model.CurrentData.WatchedComicses.Contains(researchBuilding.StartResearchComics) && !Model.CurrentData.ComicsesAvialable.Contains(researchBuilding.StartResearchComics))
				{
					Model.CurrentData.ComicsesAvialable.Add(researchBuilding.StartResearchComics);
					Program.Amp.Event("researchComicsMissed");
				}
			}
			else
			{
				var researchUpgrade = Model.CurrentData.Upgrades.Find(j => j.Id == Model.CurrentData.CurrentResearchId);
				Model.CurrentResearchVisualValue = researchUpgrade.CurResearchProgress;
			}
		}
	}
	
	public static void ApplyGlobalProgression(GlobalProgressionPoint gp)
	{
		// Applying the same point twice does nothing, because its id is recorded below.
		if (Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(gp.Id))
			return;
		
		if (!string.IsNullOrEmpty(gp.Comics) && !Model.CurrentData.WatchedComicses.Contains(gp.Comics) && !Model.CurrentData.ComicsesAvialable.Contains(gp.Comics))
		{
			Model.CurrentData.ComicsesAvialable.Add(gp.Comics);
		}
		
		var ach = StaticData.Achievements.Find(i=>i.Id==gp.Id);
		if (ach!=null)
		{
			UnlockAchievement(gp.Id, false);
		}
		
		// In campaign mode every visible point posts an event. In other modes only points without
		// a comic do, since there the comic takes the event's place.
		if (string.IsNullOrEmpty(gp.Comics) || Model.CurrentData.GameType=="CAMPAIGN")
		{
			if (!gp.Hidden)
			{
				AddEvent(new GPFinished(gp.Id));
                if (!string.IsNullOrEmpty(gp.Comics))
                {
					Model.CurrentData.EventWasShowenAboutComicses.TryAdd(gp.Comics);

				}
			}
        }

        if (!string.IsNullOrEmpty(gp.MonumentVisualUpgrade))
		{
			Model.OnMonumentChanged.Invoke(gp);
		}
		
		if (!Model.CurrentData.UnlockedGlobalProgressionPoints.Contains(gp.Id))
		{
			Model.CurrentData.UnlockedGlobalProgressionPoints.Add(gp.Id);
			Dictionary<string, object> props = new Dictionary<string, object>();
			props.Add("id", gp.Id);
			props.Add("gameType", Model.CurrentData.GameType);
			props.Add("tick", Model.CurrentData.Tick);
			Program.Amp.Event("globalProgressionUnlocked", props);
		}
		
		// Only positive bonuses are added to the global stats.
		if (gp.HypeMult > 0)
		{
			Model.GlobalCurrentStats.HypeMult += gp.HypeMult;
		}
		
		if (gp.ArticleQuality > 0)
		{
			Model.GlobalCurrentStats.BaseAddArticleValue += gp.ArticleQuality;
		}
		
		if (gp.ResearchersExpMult > 0)
		{
			Model.GlobalCurrentStats.GlobalExpMult += gp.ResearchersExpMult;
		}
		
		if (gp.ResearchersValue > 0)
		{
			Model.GlobalCurrentStats.BaseResearchersValue += gp.ResearchersValue;
		}
	}

	/// <summary>
	/// Collects unfinished, unlocked researches and upgrades that can still take cat knowledge.
	/// Upgrades count only if their parent research is finished and unlocked. With category
	/// "UPGRADE" every eligible upgrade is kept, but a research is kept only if its own categories
	/// include "UPGRADE".
	/// </summary>
	public static List<string> GetResearchesForCatKnowledge(string category="")
	{
		List<string> res = new List<string>();
		
		foreach (var fi in Model.CurrentData.Researches)
		{
			if (!fi.Hidden && !fi.IsResearched()&& fi.IsCatKnowledgeCanBeAdded() && fi.IsUnlocked())
			{
				if (!string.IsNullOrEmpty(category) && !fi.Categories.Contains(category))
					continue;
				
				res.Add(fi.Id);
			}
		}
		
		foreach (var fi in Model.CurrentData.Upgrades)
		{
			if (!fi.IsResearched() && fi.IsUnlocked() && fi.IsCatKnowledgeCanBeAdded())
			{
				var parent = Model.CurrentData.Researches.Find(i=>i.Id==fi.ParentId);
				if (parent.IsResearched() && parent.IsUnlocked())
				{
					if (!string.IsNullOrEmpty(category) && category!="UPGRADE" && !parent.Categories.Contains(category))
						continue;
					
					res.Add(fi.Id);
				}
			}
		}
		
		
		return res;
	}
	
	/// <summary>
	/// Copies in 512 KiB chunks until Read returns 0, which marks the end of the source.
	/// </summary>
	public static void CopyTo(Stream src, Stream dest) {
		byte[] bytes = new byte[4096*128];
		
		int cnt;
		
		while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0) {
			dest.Write(bytes, 0, cnt);
		}
	}
	
	/// <summary>
	/// Decompresses gzip bytes completely and decodes the output as UTF-8 text.
	/// </summary>
	public static string Unzip(byte[] bytes) {
		using (var msi = new MemoryStream(bytes))
		using (var mso = new MemoryStream()) {
			using (var gs = new GZipStream(msi, CompressionMode.Decompress)) {
				CopyTo(gs, mso);
			}
			
			return System.Text.Encoding.UTF8.GetString(mso.ToArray());
		}
	}
	
	/// <summary>
	/// Recomputes layer availability for blueprints in both the save's library and the global
	/// library. The library view is redrawn only while it is visible.
	/// </summary>
	public static void RecheckBlueprintLayers()
	{
		foreach (var bp in Model.CurrentData.BlueprintLibrary)
		{
			bp.RecalcLayersAvialability();
		}
		
		foreach (var bp in Model.GlobalData.BlueprintLibrary)
		{
			bp.RecalcLayersAvialability();
		}
		
		if (Controller.BlueprintLibrary.gameObject.activeSelf)
		{
			Controller.BlueprintLibrary.ForceRedraw();
		}
	}

	/// <summary>
	/// Sends the points to whichever research CurrentResearchId names.
	/// </summary>
	public static void AddPointToCurResearch(float value)
	{
		AddPointToResearch(value, Model.CurrentData.CurrentResearchId);
	}
}
