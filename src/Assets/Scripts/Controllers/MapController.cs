/*
 * Runs one simulation tick as a coroutine, followed by the bookkeeping that belongs to each tick.
 * Tick splits the work into staged sub-coroutines: start, transporters, views, end and view end.
 * Each stage gets a batch step sized from the building count and the tick's time budget, and a
 * stage is skipped once the scene is being destroyed or is inactive. After the stages it fades
 * events, runs holidays, analytics, territory checks, researcher suggestions and autosaves, waits
 * out the rest of the tick, keeps a reduced loop going while paused, and finally checks
 * achievements. State lives on the shared Model and Logic objects, and these helpers change
 * CurrentData in place.
 */
using Soldadex.Operator;
using NumSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;
using UnityEngine.UI;
using static UnityEngine.UI.GridLayoutGroup;
using Debug = UnityEngine.Debug;

public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Records StartTickTime on Model, and every later time-budget check in this coroutine
    /// subtracts it from the real-time clock.
    /// </summary>
    public IEnumerator Tick()
    {
        Model.StartTickTime = Time.realtimeSinceStartup;

        // Totals the buildings across every category list, and the batch sizes below scale with
        // this count.
        int bCount = 0;
        foreach (var b in Model.CurrentData.BuildingsDict)
        {
            bCount += b.Value.Count;
        }
        delayTime = 1 / 30f;
        // Sets the batch size for the first stages. For example, 600 buildings at a time scale of
        // 0.25 give ceil(1.3 * 600 / 30 / 0.25) = 104 items per batch, and the transporter stage
        // below gets 8 times that, 832.
        int step = Mathf.CeilToInt(1.3f * bCount * delayTime / Model.SimulationTimeScale);

        float timer = Time.realtimeSinceStartup;
        StartTickStats();
        StartCraftQueueTick();
        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            yield return StartCoroutine(StartTick(step));
        }
        // stTime covers only the start stage, while trTime below is measured from the same timer,
        // so it includes both the start and transporter stages.
        stTime = Time.realtimeSinceStartup - timer;

        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            yield return StartCoroutine(TransportersTick(step * 8));
        }
        trTime = Time.realtimeSinceStartup - timer;

        timer = Time.realtimeSinceStartup;
        // When more than 0.1 s of the tick remains, the batch is resized to fit the leftover time.
        // For example, 600 buildings with 0.2 s left give 4 * ceil(600 / 30 / 0.2) = 400, and the
        // view stages get 800. With less time left, the earlier step is kept.
        if (Model.SimulationTimeScale - (Time.realtimeSinceStartup - Model.StartTickTime) > 0.1f)
        {
            var remainingTime = Mathf.Max(0.1f, Model.SimulationTimeScale - (Time.realtimeSinceStartup - Model.StartTickTime));
            step = 4 * Mathf.CeilToInt(bCount * delayTime / remainingTime);
        }
        timer = Time.realtimeSinceStartup;


        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            yield return StartCoroutine(ViewsTick(2 * step));
        }
        viewsTime = Time.realtimeSinceStartup - timer;

        timer = Time.realtimeSinceStartup;
        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            yield return StartCoroutine(EndTick(step));
        }
        endTick = Time.realtimeSinceStartup - timer;

        timer = Time.realtimeSinceStartup;
        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            yield return StartCoroutine(ViewsEndTick(2 * step));
        }
        viewsEndTick = Time.realtimeSinceStartup - timer;

        // Post-stage bookkeeping runs only while the scene is alive, and the blocks after this one
        // do not share this guard.
        if (!Model.DestroyingScene && Controller.GameSceneActive)
        {
            Model.OnSimulationTick.Invoke();

            HelpWithTwitch();
            NightUpdate();
            EndCraftQueueTick();
            EndTickQuests();
            LifeTick();



            UpdateUpgradesUnlockStatus();
            UpdateVisualUnlockStatus();
            UpdateOrgValueStatus();

            // FullMoney is appended as a MONEY factory stat before StatsTick runs for this tick.
            Logic.AddFactoryStat("MONEY", Model.CurrentData.FullMoney);
            Logic.StatsTick();
        }
        FadeEvents();
        // These reminder events follow game time rather than ticks, and each firing schedules the
        // next one between 1710 and 1890 seconds of Time.time later.
        if (Model.CurrentData.RecieveHydrateEvents)
        {
            if (Time.time > Model.HydratedTimer)
            {
                Model.HydratedTimer = Time.time + 1800f * Logic.Random(0.95f, 1.05f);
                Logic.AddEvent(new StayHydratedEvent());
            }
        }
        if (Model.CurrentData.RecieveStretchEvents)
        {
            if (Time.time > Model.StretchTimer)
            {
                Model.StretchTimer = Time.time + 1800f * Logic.Random(0.95f, 1.05f);
                Logic.AddEvent(new StretchEvent());
            }
        }
        // HolidaysTime counts down by one per tick and is reset to the configured length when a
        // holiday starts below.
        Model.CurrentData.HolidaysTime--;
        // A holiday fires on ticks 1000, 3400, 5800 and so on, where Tick + 1400 is divisible by
        // 2400. It also fires at once when the holiday flag is set, and the flag is cleared only
        // inside the inner branch.
        if ((Model.CurrentData.Tick + 1400) % 2400 == 0 || Model.TwitchHolidayActive)
        {
            // A holiday needs the tutorial finished and at least one CAT_ORIGIN building;
            // otherwise the flag stays set and this check repeats on every tick.
            if (Model.CurrentData.TutorialDone && Model.CurrentData.BuildingsDict["CAT_ORIGIN"].Count > 0)
            {
                int catCount = 30;
                // A negative CurrentTickHype marks the cached hype as stale, since it is set to -1
                // later in this method, so the hype is recomputed before use.
                if (Logic.CurrentTickHype < 0)
                    Logic.CalcHype();
                // The base of 30 grows only with positive hype. For example, a hype of 0.5 gives
                // round(30 * 1.5) = 45 cats, so 22 ids of the chosen cat plus up to 45 CAT_GRANDMA
                // ids are queued.
                catCount = Mathf.RoundToInt(catCount * (1f + Mathf.Max(0f, Logic.CurrentTickHype)));
                List<string> catIds = new List<string>();
                var cat = Logic.GetCat();
                if (cat != null)
                {
                    for (int i = 0; i < catCount / 2; i++)
                    {
                        catIds.Add(cat.BaseCat.Id);
                    }
                }
                Model.CurrentData.HolidaysTime = StaticData.Settings.HolidaysLength;
                Logic.AddEvent(new HolidaysEvent());
                // A CAT_GRANDMA id is added only while GetCat returns a cat, so none are added
                // when no cat is available.
                for (int i = 0; i < catCount; i++)
                {
                    if (Logic.GetCat() != null)
                        catIds.Add("CAT_GRANDMA");
                }
                // Shuffling interleaves the two kinds of ids before they are appended to the
                // organic queue.
                catIds.Shuffle();
                foreach (var catId in catIds)
                {
                    Model.CurrentData.OrganicQueue.Add(catId);
                }
                Model.TwitchHolidayActive = false;
            }
        }

        // Sends analytics every 300 ticks and every 1800 ticks, and the 1800-tick report also
        // triggers the save uploads.
        if (Model.CurrentData.Tick % 300 == 0)
            SendFactoryStat();
        if (Model.CurrentData.Tick % (30 * 60) == 0)
            SendHalfHourFactoryStat();

        // Both branches reach CheckAvialableTerritories every 600 ticks, and when territory events
        // are off the method returns at once.
        if (Model.CurrentData.RecieveTerritoryEvents)
        {
            if (Model.CurrentData.Tick % (40 * 60) == 0)
                CheckAvialableTerritories();
            else if (Model.CurrentData.Tick % (10 * 60) == 0)
                CheckAvialableTerritories();
        }
        else if (Model.CurrentData.Tick % (10 * 60) == 0)
            CheckAvialableTerritories();

        if (!Model.IsTutorial && !Model.IsEditor)
        {
            // Researcher suggestions require the setting to be on and the HAPPY_CATS progression
            // point, and they are never made in the tutorial or the editor.
            if (Model.CurrentData.AcceptCatResearchers && Model.CurrentData.UnlockedGlobalProgressionPoints.Contains("HAPPY_CATS"))
            {
                Model.CurrentData.TimeBeforeResearcherSuggestion--;
                if (Model.CurrentData.TimeBeforeResearcherSuggestion <= 0)
                {
                    // The next suggestion is 4320 to 6480 ticks away and is stretched when the
                    // queue is not empty; for example, with 2 queued the delay is multiplied by
                    // 1.3 + 0.4 = 1.7.
                    Model.CurrentData.TimeBeforeResearcherSuggestion = Mathf.RoundToInt(90 * 60 * Logic.Random(0.8f, 1.2f));
                    if (Model.CurrentData.SuggestedResearchersQueue.Count > 0)
                    {
                        var countInQueue = Model.CurrentData.SuggestedResearchersQueue.Count;
                        Model.CurrentData.TimeBeforeResearcherSuggestion = Mathf.RoundToInt(Model.CurrentData.TimeBeforeResearcherSuggestion * (1.3f + 0.2f * countInQueue));
                    }
                    Model.CurrentData.SuggestedResearchersQueue.Add(Logic.GenerateRandomResearcher(true));
                    Controller.EventsView.ForceRedraw();
                }
            }
        }

        // Autosave starts after AutoSaveDelay real seconds, or at once after a failed async save.
        // It does not start while a save is running or during the tutorial.
        if (!Model.IsTutorial && !ClientDataController.Saving)
        {
            if (Time.realtimeSinceStartup - Model.AutoSaveTimer > Model.GlobalData.AutoSaveDelay || Model.AsynAutoSaveFailed)
            {
                Model.AutoSaveTimer = Time.realtimeSinceStartup;
                // The blocking path is used when multithreading is off or the last async save
                // failed, and it clears the failure flag when it finishes.
                if (!Model.GlobalData.MultiThreading || Model.AsynAutoSaveFailed)
                {
                    Controller.Saving.gameObject.SetActive(true);
                    Controller.Tooltip.gameObject.SetActive(false);
                    // Yields briefly before the synchronous save call so the saving overlay, just
                    // enabled, gets a chance to appear first.
                    yield return new WaitForSeconds(0.01f);
                    ClientDataController.Save(
                        Model.CurrentData,
                        Controller.MapAndControls,
                        Model.CurrentData.SessionId.ToString(),
                        isCheats: false,
                        isBackup: false,
                        reserveName: "",
                        isRestore: false
                        );
                    // The overlay stays up for at least 0.75 s after the timer was set, and then
                    // until ClientDataController reports that saving has ended.
                    while (Time.realtimeSinceStartup - Model.AutoSaveTimer < 0.75f)
                        yield return waitFrame;
                    while (ClientDataController.Saving)
                        yield return waitFrame;
                    Logic.AddEvent(new AutoSaveCompletedEvent());
                    Model.AsynAutoSaveFailed = false;
                    Controller.Saving.gameObject.SetActive(false);
                }
                else
                {
                    ClientDataController.Save(
                        Model.CurrentData,
                        Controller.MapAndControls,
                        Model.CurrentData.SessionId.ToString(),
                        isCheats: false,
                        isBackup: false,
                        reserveName: "",
                        isRestore: false,
                        asyn: true
                    );
                }
                // The timer is reset again after saving, so the next delay counts from the end of
                // a blocking save rather than its start.
                Model.AutoSaveTimer = Time.realtimeSinceStartup;
            }
        }

        // Unless TickWithoutDelay is set, frames are yielded until less than one frame at the
        // target frame rate remains of SimulationTimeScale, so a tick lasts about that long in
        // real time.
        if(!TickWithoutDelay)
        while (Model.SimulationTimeScale - (Time.realtimeSinceStartup - Model.StartTickTime) > (1f / Application.targetFrameRate))
        {
            yield return waitFrame;
        }

        // Marks the hype as stale and then recomputes it, so the next tick starts from a fresh
        // value.
        Logic.CurrentTickHype = -1f;
        Logic.CalcHype();
        // While paused, only the craft queue, quests and event fading keep running, once every
        // SimulationTimeScale seconds, and each pass ends the craft queue tick before starting the
        // next one.
        while (Model.Paused && Controller.GameSceneActive)
        {
            yield return new WaitForSeconds(Model.SimulationTimeScale);
            EndCraftQueueTick();
            EndTickQuests();
            FadeEvents();
            StartCraftQueueTick();
        }
        // Nothing after this point runs once the scene is being torn down.
        if (Model.DestroyingScene)
        {
            yield break;
        }

        // Offers the rename window once Tick passes the configured threshold in free play with an
        // empty name and no open window, and it is offered again on later ticks while the name
        // stays empty.
        if (Model.CurrentData.Tick > StaticData.Settings.TicksBeforeFactoryName
            && Model.CurrentData.FactoryName.Length == 0
            && Model.CurrentData.GameType == "FREEPLAY"
            && !Model.WindowOpened)
        {
            Controller.RenameFactory.Enable();
        }

        CheckAchevements();
    }

    /// <summary>
    /// Tops up the suggested-researcher queue to the length of the global subscribe-researchers
    /// list, and adds nothing if the queue is already that long. For example, 2 queued and 5 listed
    /// adds 3 researchers and redraws the events view once.
    /// </summary>
    void HelpWithTwitch()
    {
        var hasNew = false;
        for (int i = Model.CurrentData.SuggestedResearchersQueue.Count; i < Model.GlobalData.TwitchData.SubscribeResearchers.Count; i++)
        {
            Model.CurrentData.SuggestedResearchersQueue.Add(Logic.GenerateRandomResearcher(true));
            hasNew = true;
        }
        if (hasNew)
            Controller.EventsView.ForceRedraw();
    }

    /// <summary>
    /// For each trading organization, compares the tier from last tick's snapshot with the current
    /// tier and raises an event when they differ, then stores the current value as the new
    /// snapshot.
    /// </summary>
    void UpdateOrgValueStatus()
    {
        foreach (var tio in StaticData.TradingOrganizations)
        {
            // Organizations with a value below 1 are skipped, and their snapshot is not refreshed.
            var logValue = Model.CurrentData.TradingOrganizationsValue[tio.Id];
            if (logValue < 1f)
                continue;
            int logTier = 0;
            float val = 0f;
            // The tier is the first index where the running sum of ValuesByTier exceeds the value,
            // or Count if the sum never does. For example, tiers [10, 20, 30] give tier 1 for an
            // old value of 25 and tier 2 for a new value of 35, so the event carries the
            // snapshot's tier, 1.
            for (logTier = 0; logTier < tio.ValuesByTier.Count; logTier++)
            {
                val += tio.ValuesByTier[logTier];
                if (val > Model.CurrentTickOrgValues[tio.Id])
                    break;
            }
            int curTier = 0;
            val = 0f;
            for (curTier = 0; curTier < tio.ValuesByTier.Count; curTier++)
            {
                val += tio.ValuesByTier[curTier];
                if (val > logValue)
                    break;
            }

            if (logTier != curTier)
            {
                Logic.AddEvent(new TradingTierUnlockedEvent(tio.Id, logTier));
            }
            Model.CurrentTickOrgValues[tio.Id] = Model.CurrentData.TradingOrganizationsValue[tio.Id];
        }
    }

    /// <summary>
    /// Raises one UnlockFinishedEvent per upgrade on the first tick it is unlocked and its parent
    /// research is researched. WasUnlockedBefore keeps the event from firing again, and the
    /// research view is rebuilt for each such upgrade.
    /// </summary>
    void UpdateUpgradesUnlockStatus()
    {
        if (Model.IsEditor || Model.IsEditor)
            return;
        foreach (var u in Model.CurrentData.Upgrades)
        {
            if (u != null)
            {
                if (u.WasUnlockedBefore)
                    continue;
                if (u.IsUnlocked() && Model.CurrentData.Researches.Find(r => r.Id == u.ParentId).IsResearched())
                {
                    u.WasUnlockedBefore = true;
                    Controller.ResearchView.ReInit(false);

                    Logic.AddEvent(new UnlockFinishedEvent(u));
                }
            }
        }
    }

    /// <summary>
    /// Grants every non-default character visual whose unlock condition now holds. Adding the id to
    /// ObtainedCharacterVisual before raising the event ensures each visual is announced once.
    /// </summary>
    void UpdateVisualUnlockStatus()
    {
        if (Model.IsEditor || Model.IsEditor)
            return;
        foreach (var v in StaticData.CharacterVisualOptions)
        {
            if (v.Id.Contains("DEFAULT"))
                continue;
            if (Model.CurrentData.ObtainedCharacterVisual.Contains(v.Id))
                continue;
            if (!v.IsUnlocked())
                continue;

            Model.CurrentData.ObtainedCharacterVisual.Add(v.Id);

            Logic.AddEvent(new VisualObtainedEvent(v.Id));
        }
    }

    /// <summary>
    /// Sends two analytics events, first the general factory numbers and then the research numbers,
    /// reusing one dictionary that is cleared in between.
    /// </summary>
    void SendFactoryStat()
    {
        var stats = new Dictionary<string, object>();
        stats.Add("ticks", Model.CurrentData.Tick);
        stats.Add("queueLength", Model.CurrentData.OrganicQueue.Count);
        stats.Add("money", Model.CurrentData.FullMoney);
        // Income and hype are the NumSharp mean of the stored series, or 0 when no series exists
        // yet.
        if (Model.CurrentData.FactoryStats.ContainsKey("INCOME"))
        {
            var incomeArr = (NDArray)Model.CurrentData.FactoryStats["INCOME"].ToArray();
            stats.Add("income", (double)np.mean(incomeArr));
        }
        else
        {
            stats.Add("income", 0);
        }
        if (Model.CurrentData.FactoryStats.ContainsKey("HYPE"))
        {
            var hypeArr = (NDArray)Model.CurrentData.FactoryStats["HYPE"].ToArray();
            stats.Add("hype", (double)np.mean(hypeArr));
        }
        else
        {
            stats.Add("hype", 0);
        }
        Program.Amp.Event("factoryTickStats", stats);

        [Preserve]
        [AmpEvent("factoryTickStats")]
        static void SendFactoryStat(Dictionary<string, object> stats, AmplitudeAPI amp)
        {
        }

        stats.Clear();
        stats.Add("researchersCount", Model.CurrentData.Researchers.Count);
        stats.Add("researchesCount", Model.CurrentData.ResearchesCompleted);
        stats.Add("maxComplexityCompleted", Model.CurrentData.MaxComplexityCompleted);
        stats.Add("gameType", Model.CurrentData.GameType);
        Program.Amp.Event("factoryResearchTickStats", stats);
        [Preserve]
        [AmpEvent("factoryResearchTickStats")]
        static void SendFactoryResearchStat(Dictionary<string, object> stats, AmplitudeAPI amp)
        {
        }
    }

    /// <summary>
    /// Serializes the whole current save, encodes it in the native save format and sends it as
    /// feedback through the scene's OperatorTools. The name is passed as two arguments, and Tick
    /// times SimulationTimeScale is rounded and passed as a string. The flag set at the end records
    /// that the upload was sent.
    /// </summary>
    void Send10HourSave()
    {
        var serialized = ClientDataController.GetNativeSaveData(Logic.SerializeObject(Model.CurrentData), ClientDataController.GetSaveEncoding());

        var name = "10_HOUR";
        var client = UnityEngine.Object.FindObjectOfType<OperatorTools>();
        client.SendFeedback(null, serialized, name, name, Mathf.RoundToInt(Model.CurrentData.Tick * Model.SimulationTimeScale).ToString(), Program.GetShortVersion(), SystemInfo.operatingSystem);
        Model.CurrentData.LongHourSaveSend = true;
    }

    /// <summary>
    /// Uploads the same way under its own name, and SendHalfHourFactoryStat checks Hour20SaveSend
    /// so this upload goes out once.
    /// </summary>
    void Send20HourSave()
    {
        var serialized = ClientDataController.GetNativeSaveData(Logic.SerializeObject(Model.CurrentData), ClientDataController.GetSaveEncoding());

        var name = "20_HOUR";
        var client = UnityEngine.Object.FindObjectOfType<OperatorTools>();
        client.SendFeedback(null, serialized, name, name, Mathf.RoundToInt(Model.CurrentData.Tick * Model.SimulationTimeScale).ToString(), Program.GetShortVersion(), SystemInfo.operatingSystem);
        Model.CurrentData.Hour20SaveSend = true;
    }

    /// <summary>
    /// Uploads the same way under its own name, and Hour50SaveSend keeps SendHalfHourFactoryStat
    /// from sending it again.
    /// </summary>
    void Send50HourSave()
    {
        var serialized = ClientDataController.GetNativeSaveData(Logic.SerializeObject(Model.CurrentData), ClientDataController.GetSaveEncoding());

        var name = "50_HOUR";
        var client = UnityEngine.Object.FindObjectOfType<OperatorTools>();
        client.SendFeedback(null, serialized, name, name, Mathf.RoundToInt(Model.CurrentData.Tick * Model.SimulationTimeScale).ToString(), Program.GetShortVersion(), SystemInfo.operatingSystem);
        Model.CurrentData.Hour50SaveSend = true;
    }

    /// <summary>
    /// Looks for a territory not yet obtained that the player can buy now, raises a single event
    /// for the first one found and stops. By default only favorites are considered. curTid tracks
    /// the template's index, so every skip path increments it before continuing.
    /// </summary>
    void CheckAvialableTerritories(bool onlyFavs = true)
    {
        if (Model.CurrentData.Territories == null)
            return;
        if (!Model.CurrentData.RecieveTerritoryEvents)
            return;
        List<Vector2Int> directions = new List<Vector2Int>();
        directions.Add(Vector2Int.left);
        directions.Add(Vector2Int.right);
        directions.Add(Vector2Int.down);
        directions.Add(Vector2Int.up);

        var curTid = 0;
        foreach (var t in Model.CurrentData.TerriotoryTemplates)
        {
            if (t == null)
            {
                curTid++;
                continue;
            }
            if (t.Obtained)
            {
                curTid++;
                continue;
            }
            if (onlyFavs && !t.MarkedAsFavorite)
            {
                curTid++;
                continue;
            }
            bool availible = false;
            // Scans only inner cells, from 1 to MapWidth - 2 on both axes, so every neighbour
            // index stays inside the grid; a territory is reachable when any of its cells touches
            // a cell with id 0.
            for (int i = 1; i < Model.CurrentData.MapWidth - 1; i++)
            {
                for (int j = 1; j < Model.CurrentData.MapWidth - 1; j++)
                {
                    if (Model.CurrentData.Territories[i, j] == curTid)
                    {
                        foreach (var d in directions)
                        {
                            var newPos = d;
                            newPos.x += i;
                            newPos.y += j;
                            if (Model.CurrentData.Territories[newPos.x, newPos.y] == 0)
                            {
                                availible = true;
                                // This break leaves only the direction loop, and the check after
                                // the inner loop is what ends the row scan.
                                break;
                            }
                        }
                    }
                }
                if (availible)
                    break;
            }
            if (!availible)
            {
                curTid++;
                continue;
            }


            // The generator is seeded with the map key's hash plus the territory index, so a
            // territory's cost jitter is the same on every check.
            var random = new System.Random(Model.CurrentData.MapKey.GetStableHashCode() + curTid);

            // Money must cover the territory value times its MoneyCoef, rounded.
            if (Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[curTid] * t.MoneyCoef) > Model.CurrentData.FullMoney)
            {
                curTid++;
                continue;
            }

            var enoughMaterials = true;
            foreach (var kv in t.Resources)
            {
                // Each resource cost is value * share / 100, jittered to between 80% and 120%. For
                // example, a value of 1000 and a share of 50 give 500, then 400 to 600 depending
                // on the seeded draw. Draws follow the order of t.Resources.
                var cost = Mathf.RoundToInt(Model.CurrentData.TerriotoryValues[curTid] * kv.Value / 100f);
                cost = Mathf.RoundToInt(cost * 0.8f + cost * (float)random.NextDouble() * 0.4f);
                if (Model.CurrentData.PlayerPocket.CountAtLeastQuality(kv.Key) < cost)
                {
                    enoughMaterials = false;
                    break;
                }
            }
            if (enoughMaterials)
            {
                if (t.MarkedAsFavorite)
                    Logic.AddEvent(new FavTerritoryCanBeBoughtEvent(curTid));
                else
                    Logic.AddEvent(new TerritoryCanBeBoughtEvent(curTid));
                break;
            }
            else
            {
                curTid++;
            }
        }
    }

    void SendHalfHourFactoryStat()
    {
        // Uploads the saves once Tick passes 144000 and 360000, and the flags set by the senders
        // keep each upload from repeating.
        if (!Model.CurrentData.Hour20SaveSend && Model.CurrentData.Tick > 20 * 4 * 30 * 60)
        {
            Send20HourSave();
        }
        if (!Model.CurrentData.Hour50SaveSend && Model.CurrentData.Tick > 50 * 4 * 30 * 60)
        {
            Send50HourSave();
        }
        var stats = new Dictionary<string, object>();
        // halfHour is the integer count of 1800-tick periods elapsed so far.
        stats.Add("halfHour", Model.CurrentData.Tick / (30 * 60));
        stats.Add("money", Model.CurrentData.FullMoney);
        if (Model.CurrentData.FactoryStats.ContainsKey("INCOME"))
        {
            var incomeArr = (NDArray)Model.CurrentData.FactoryStats["INCOME"].ToArray();
            stats.Add("income", (double)np.mean(incomeArr));
        }
        else
        {
            stats.Add("income", 0);
        }
        if (Model.CurrentData.FactoryStats.ContainsKey("HYPE"))
        {
            var hypeArr = (NDArray)Model.CurrentData.FactoryStats["HYPE"].ToArray();
            stats.Add("hype", (double)np.mean(hypeArr));
        }
        else
        {
            stats.Add("hype", 0);
        }
        if (Model.CurrentData.GameType == "CAMPAIGN")
            stats.Add("proCampaign", Model.CurrentData.FastFeaturesStart);
        stats.Add("researchersCount", Model.CurrentData.Researchers.Count);
        stats.Add("researchesCount", Model.CurrentData.ResearchesCompleted);
        stats.Add("maxComplexityCompleted", Model.CurrentData.MaxComplexityCompleted);
        stats.Add("gameType", Model.CurrentData.GameType);
        if (Model.CurrentData.FactoryStats.ContainsKey("QUALITY_SOLD"))
        {
            // Averages QUALITY_SOLD by hand; an empty series gives 0/0 = NaN, which is replaced
            // with 0.
            float qual = 0f;
            foreach (var q in Model.CurrentData.FactoryStats["QUALITY_SOLD"])
            {
                qual += q;
            }
            qual /= Model.CurrentData.FactoryStats["QUALITY_SOLD"].Count;

            if (float.IsNaN(qual))
                qual = 0f;
            stats.Add("quality_sold", qual);
        }
        else
        {
            stats.Add("quality_sold", 0);
        }
        if (Model.CurrentData.FactoryStats.ContainsKey("QUALITY_CRAFTED"))
        {
            var qualArr = (NDArray)Model.CurrentData.FactoryStats["QUALITY_CRAFTED"].ToArray();
            float val = (float)np.mean(qualArr);
            if (float.IsNaN(val))
                val = 0f;
            stats.Add("quality_crafted", val);
        }
        else
        {
            stats.Add("quality_crafted", 0);
        }

        Program.Amp.Event("halfHourfactoryStats", stats);
        [Preserve]
        [AmpEvent("halfHourfactoryStats")]
        static void SendHalfHourFactoryStat(Dictionary<string, object> stats, AmplitudeAPI amp)
        {
        }
    }

    /// <summary>
    /// Requests unlocks for achievements whose counters reached their thresholds on every call,
    /// including unlocks already granted. The larger thresholds sit inside the smaller ones, so
    /// 1000 friends unlocks both friend achievements.
    /// </summary>
    void CheckAchevements()
    {
        if (Model.CurrentData.FriendsAdded >= 100)
        {
            Logic.UnlockAchievement("100_FRIENDS");
            if (Model.CurrentData.FriendsAdded >= 1000)
            {
                Logic.UnlockAchievement("1000_FRIENDS");
            }
        }
        if (Model.CurrentData.FriendsLost >= 1000)
        {
            Logic.UnlockAchievement("1000_LOST_FRIENDS");
        }
        if (Model.CurrentData.AdvMoneyBurned >= 10000)
        {
            Logic.UnlockAchievement("ADV_MONEY_BURNED");
        }
        if (Model.CurrentData.CatsTransformed >= 10)
        {
            Logic.UnlockAchievement("CAT_UP_10");
            if (Model.CurrentData.CatsTransformed >= 1000)
            {
                Logic.UnlockAchievement("CAT_UP_1000");
            }
        }
        if (Model.CurrentData.CatsClicked >= 100)
        {
            Logic.UnlockAchievement("VOID");
        }
        if (Model.CurrentData.ResearchesCompleted >= 10)
        {
            Logic.UnlockAchievement("10_RESEARCHES");
        }
        if (Model.CurrentData.ResearchMoneyBurned >= 10000)
        {
            Logic.UnlockAchievement("RESEARCH_MONEY_BURNED");
        }
    }

    /// <summary>
    /// Counts down the Second field of each recent quest entry and drops entries that reach exactly
    /// 0; i-- after RemoveAt keeps the shifted next entry from being skipped.
    /// </summary>
    void EndTickQuests()
    {
        foreach (var lq in Model.CurrentData.LastQuests)
        {
            lq.Second--;
        }
        for (int i = 0; i < Model.CurrentData.LastQuests.Count; i++)
        {
            if (Model.CurrentData.LastQuests[i].Second == 0)
            {
                Model.CurrentData.LastQuests.RemoveAt(i);
                i--;
            }
        }

        // Unless every visible quest is completed, quests are reordered by descending progress,
        // and QuestsUpdated is set either way.
        var allQuestCompleted = true;
        foreach (var q in Model.CurrentData.Quests)
        {
            if (q.IsVisible())
            {
                allQuestCompleted = allQuestCompleted && q.IsCompleted();
            }
        }
        if (!allQuestCompleted)
        {
            Model.CurrentData.Quests = Model.CurrentData.Quests.OrderByDescending(i => i.GetProgress()).ToList();
        }
        Model.QuestsUpdated = true;
    }

    /// <summary>
    /// Fading events lose one FadeTimer step per call and are removed at 0 or below, and
    /// OnEventsUpdated fires only when the count changed.
    /// </summary>
    void FadeEvents()
    {
        var prevLenght = Model.CurrentData.Events.Count;
        for (int i = 0; i < Model.CurrentData.Events.Count; i++)
        {
            if (Model.CurrentData.Events[i].Fade)
            {
                Model.CurrentData.Events[i].FadeTimer--;
                if (Model.CurrentData.Events[i].FadeTimer <= 0)
                {
                    Model.CurrentData.Events.RemoveAt(i);
                    i--;
                }
            }
        }
        if (prevLenght != Model.CurrentData.Events.Count)
            Model.OnEventsUpdated.Invoke();
    }

    /// <summary>
    /// Resets the per-tick logs with zeroed entries for every item id, plus an extra crafted entry
    /// for CAT. Dictionary.Add throws on a duplicate key, so the logs must be cleared first and no
    /// item may use the id CAT.
    /// </summary>
    void InitOptimization()
    {
        Model.CurrentTickCraftedLog.Clear();
        Model.CurrentTickSoldLog.Clear();
        Model.CurrentTickUsedInCraftedLog.Clear();
        Model.CurrentTickImportedLog.Clear();
        Model.CurrentTickExportedLog.Clear();
        foreach (var i in StaticData.Items)
        {
            Model.CurrentTickSoldLog.Add(i.Id, new List<int>() { 0, 0, 0 });
            Model.CurrentTickCraftedLog.Add(i.Id, new List<int>() { 0, 0, 0 });
            Model.CurrentTickUsedInCraftedLog.Add(i.Id, 0);
            Model.CurrentTickImportedLog.Add(i.Id, 0);
            Model.CurrentTickExportedLog.Add(i.Id, 0);
        }
        Model.CurrentTickCraftedLog.Add("CAT", new List<int>() { 0, 0, 0 });

        // With multithreading on, one null thread slot and one false finished flag are added for
        // each split of the start stage.
        if (Model.GlobalData.MultiThreading)
        {
            for (int i = 0; i < SplitStartTicks; i++)
            {
                splitTickThreads.Add(null);
                splitTickThreadsFinished.Add(false);
            }
        }
        foreach (var r in Model.ShuffleRequiredAtStartIds)
            Model.CurrentData.BuildingsDict[r].Shuffle();

        // Clearing the cache forces GetBlueprints to rebuild the list of unlocked blueprints.
        Logic.CachedUnlockedBlueprints = null;
        Logic.GetBlueprints();
    }

    /// <summary>
    /// Measures the longest transporter path from curTr, marking each visited transporter and
    /// storing its depth in CheckRecursionDepth. Single-output runs are followed through next
    /// without recursion, each on-map transporter output at a branch is explored recursively, and
    /// the deepest branch is added. Marking ends loops. For example, two single-output transporters
    /// leading to a branch whose longest arm is 3 return 2 + 3 = 5.
    /// </summary>
    int GetMaxRecursionDepthFromTransporter(Transporter curTr)
    {
        if (curTr == null)
            return 0;
        // A transporter already marked on entry counts as 1, while one reached during the
        // single-output run below adds nothing.
        if (curTr.marked)
            return 1;

        int depth = 0;
        while (curTr.outputs.Length == 1)
        {
            if (curTr.marked)
            {
                return depth;
            }
            else
            {
                curTr.marked = true;
                curTr.CheckRecursionDepth = depth;
                var nextB = curTr.next;
                if (nextB == null)
                    return depth;
                if (!nextB.IsTransporter)
                    return depth;
                curTr = (Transporter)curTr.next;
                depth++;
            }
        }
        if (curTr.marked)
            return depth;
        int maxBranch = 0;
        curTr.marked = true;
        curTr.CheckRecursionDepth = depth;
        foreach (var o in curTr.outputs)
        {
            // Outputs that are off the map, empty, or not transporters contribute no depth.
            if (Logic.IsOnMap(o))
            {
                var nextB = Map.MapLayers[o.z].Buildings[o.x, o.y];
                if (nextB != null && nextB.IsTransporter)
                {
                    maxBranch = Mathf.Max(maxBranch, GetMaxRecursionDepthFromTransporter(nextB as Transporter));
                    curTr.CheckRecursionDepth = depth + maxBranch;
                }
            }
        }
        curTr.CheckRecursionDepth = depth + maxBranch;
        return depth + maxBranch;
    }
}
