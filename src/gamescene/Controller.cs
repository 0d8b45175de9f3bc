/*
 * Drives the switch into a game map, reports gameplay events through Program.Amp.Event, and opens
 * or toggles the in-game windows. TransitionToMap raises Model.LoadingGame, then yields on each
 * step in turn: a short delay, the scene load, Init, InitAfterSceneSwitch, RunInternal and a fade.
 * The flag is lowered only after all of those finish. Most window openers call CloseWindows before
 * enabling their own view, and several do nothing in editor mode. LateUpdate runs once per frame
 * to lower the input-field counter, drop the emulated escape flag and cache whether the pointer is
 * over UI.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Input = UnityEngine.Input;
using Unity.Utils;

public partial class Controller : ActiveComponent
{
    /// <summary>
    /// Each nested coroutine is yielded, so every step starts only after the previous one ends.
    /// Init and InitAfterSceneSwitch therefore run only once SlowlyLoadToGameScene has completed.
    /// The x and y values go unchanged to RunInternal.
    /// </summary>
    IEnumerator TransitionToMap(string saveName, string mapKey, string gameType = "CAMPAIGN", int x = 0, int y = 0)
    {
        Model.LoadingGame = true;
        var values = new Dictionary<string, object>
        {
            { "lang", Model.GlobalData.ActiveLanguage},
            { "version", Program.GetShortVersion()}
        };

        Program.Amp.Event("language", values);

        // WaitForSecondsRealtime ignores Time.timeScale, so this delay still passes while the game
        // is paused.
        yield return new WaitForSecondsRealtime(1f);
        
        yield return StartCoroutine(SlowlyLoadToGameScene());
        
        Init();
        
        InitAfterSceneSwitch();

        loadingDotNum = 3;
        LoadingText.text = Localization.TextResources.GetString("LOADING");
        LoadingProgress.text = Localization.TextResources.GetString("STARTING_LOADING");

        // Yielding here lets a frame draw the new loading labels before RunInternal starts.
        yield return new WaitForEndOfFrame();
        
        yield return StartCoroutine(RunInternal(saveName, mapKey, gameType, x, y));
        
        // The scene is marked active and unpaused only once RunInternal has finished.
        GameSceneActive = true;

        Model.Paused = false;
        
        Player.SetCameraToPlayer();
        
        LoadingProgress.text = Logic.ColorTransform("LOADING_PROGRESS_COLOR", Localization.TextResources.GetString("FINISHING_LOADING"));
        
        yield return new WaitForEndOfFrame();
        
        yield return StartCoroutine(PlayFadeOut(1f));

        Model.LoadingGame = false;
    }

    /// <summary>
    /// Sets _isFadeInProgres before the fade starts and never clears it. The flag stays true from
    /// the start of a fade-out until a PlayFadeIn completes.
    /// </summary>
    public IEnumerator PlayFadeOut(float length)
    {
        _isFadeInProgres = true;
        
        // Passes false to PlayFade, where PlayFadeIn passes true.
        yield return StartCoroutine(_fade.PlayFade(length, false));
    }
    
    public IEnumerator PlayFadeIn(float length)
    {
        yield return StartCoroutine(_fade.PlayFade(length, true));
        // The flag is cleared only after the fade-in coroutine has finished.
        _isFadeInProgres = false;
    }
    
    /// <summary>
    /// Looks the id up among current researches first and falls back to an upgrade. If neither
    /// matches, the event is sent without catKnowledgePercentage.
    /// </summary>
    void OnItemResearched(string itemId)
    {
        var values = new Dictionary<string, object>
        {
            { "id", itemId},
            { "gameType", Model.CurrentData.GameType},
            {"tick", Model.CurrentData.Tick},
            {"researchQueue", Model.CurrentData.ResearchQueue.Count}
        };
        
        BuildingData research = Model.CurrentData.Researches.Find((i) => i.Id == itemId);
        
        if (research != null)
        {
            // The value is progress divided by research cost.
            values.Add("catKnowledgePercentage", (research.CurCatKnowlegeProgress / research.ResearchCost));
        }
        else
        {
            BuildingUpgrade upgrade = Logic.GetUpgrade(itemId);
            
            if (upgrade != null)
            {
                values.Add("catKnowledgePercentage", (upgrade.CurCatKnowlegeProgress / upgrade.ResearchCost));
            }
        }

        Program.Amp.Event("researched", values);
    }

    void OnItemCrafted(string itemId)
    {
        var values = new Dictionary<string, object>
        {
            { "id", itemId},
            { "gameType", Model.CurrentData.GameType}
        };

        Program.Amp.Event("crafted", values);
    }
    
    /// <summary>
    /// Among the event builders here, only this one checks CurrentData for null. When no game is
    /// loaded, the event is sent without gameType.
    /// </summary>
    void OnWindowOpened(string id)
    {
        var values = new Dictionary<string, object>
        {
            { "id", id},
        };
        
        if (Model.CurrentData != null)
        {
            values.Add("gameType", Model.CurrentData.GameType);
        }

        Program.Amp.Event("window_opened", values);
    }

    void OnBuildingBuilt(BuildingData data)
    {
        var values = new Dictionary<string, object>
        {
            { "id", data.Id},
            { "gameType", Model.CurrentData.GameType}
        };

        Program.Amp.Event("built", values);
    }
    
    void OnObjectiveDone(ObjectiveData data)
    {
        var values = new Dictionary<string, object>
        {
            { "id", data.Id},
            { "gameType", Model.CurrentData.GameType},
            { "version", Program.GetShortVersion()}
        };

        Program.Amp.Event("objective_done", values);
    }
    
    public void OnWikiPageOpened(string id)
    {
        var values = new Dictionary<string, object>
        {
            { "id", id},
            { "gameType", Model.CurrentData.GameType}
        };
            
        Program.Amp.Event("wiki_page_opened", values);
    }
    
    public void TimeSinceLastEvent(float time)
    {
        var values = new Dictionary<string, object>
        {
            { "time", time},
            { "gameType", Model.CurrentData.GameType}
        };
        
        Program.Amp.Event("time_since_event", values);
    }
    
    public void TimeLongStationary(float time)
    {
        var values = new Dictionary<string, object>
        {
            { "time", time},
            { "gameType", Model.CurrentData.GameType}
        };
        
        Program.Amp.Event("long_stationary", values);
    }
    
    public void PlayerMovedEvent()
    {
        var values = new Dictionary<string, object>
        {
            { "time", Model.CurrentData.Time},
            { "gameType", Model.CurrentData.GameType}
        };
        
        Program.Amp.Event("player_moved", values);
    }
    
    /// <summary>
    /// Only intro comics cause any effect; any other comic is ignored.
    /// </summary>
    void OnComicsDone(bool isIntro)
    {
        if (isIntro)
        {
            // With no current game data, the method returns before IntroDone is set, so the player
            // is not enabled and the ready event is not raised.
            if (Model.CurrentData == null)
            {
                return;
            }
            
            Model.CurrentData.IntroDone = true;
            Player.Enable();
            Model.OnGameScreenReady.Invoke();
            Sound.ActiveMusic("AMBIENT_1");
            Program.Amp.Event("intro_comics_done");
        }
    }
    
    /// <summary>
    /// Starts the coroutine and returns at once; the load to the main menu finishes in later
    /// frames.
    /// </summary>
    public void ReloadScene(bool exitSaveRequired = true, bool closeGame = false)
    {
        StartCoroutine(SlowlyLoadToMainMenu(exitSaveRequired, closeGame));
    }

    protected override void Redraw()
    {
        if (Model.DestroyingScene)
        {
            return;
        }
    }
    
    public void OpenHelp()
    {
        if (Model.IsEditor)
        {
            return;
        }

        // Brushes and drag-and-drop are cleared first, so no placement tool stays armed while the
        // wiki is open.
        MapController.ClearBlueprintSchemeBrush();
        MapController.ClearBrush();
        
        _dragndropController.Clear();
        
        CloseWindows();
        
        WikiViewController.Enable();
    }
    
    public void OpenCharacter()
    {
        if (Model.IsEditor)
        {
            return;
        }
        
        CloseWindows();
        
        CharacterCreation.Enable();
    }

    public void SwitchBlueprintLibrary()
    {
        // Closing resets both library button tints to white. Opening does not change them here.
        if (BlueprintLibrary.acEnabled)
        {
            Sound.Play("WINDOW_CLOSE_SOUND");
            BlueprintLibrary.Disable();
            ToolsView.BlueprintLibraryBtn.image.color = Color.white;
            ToolsView.UndergroundBlueprintLibraryBtn.image.color = Color.white;
        }
        else
        {
            Sound.Play("DEFAULT_SOUND");
            Sound.Play("WINDOW_OPEN_SOUND");
            CloseWindows();
            BlueprintLibrary.Enable();
        }
    }

    public void SwitchReceipts()
    {
        if (ReceiptsWindow.acEnabled)
        {
            Sound.Play("WINDOW_CLOSE_SOUND");
            ReceiptsWindow.Disable();
        }
        else
        {
            // Opening closes only the craft window rather than every window, and plays no sound.
            CraftWindow.Disable();
            ReceiptsWindow.Enable();
        }
    }

    public void SwitchInventory()
    {
        if (Model.IsEditor)
        {
            return;
        }

        // The selection is cleared whether the inventory is being opened or closed.
        Model.SelectedBuilding = null;
        
        if (PocketWindow.acEnabled)
        {
            Sound.Play("WINDOW_CLOSE_SOUND");
            CloseWindows();
        }
        else
        {
            CloseWindows();
            // The pocket is filled with the player's data before it is enabled. Its deposit part
            // is then closed, and the receipts window opens beside it.
            PocketWindow.SetData(Model.CurrentData.PlayerPocket);
            PocketWindow.Enable();
            PocketWindow.CloseDeposit();
            ReceiptsWindow.Enable();
        }
    }

    public bool IsUIRaycasted()
    {            
        if (UIRaycaster == null)
        {
            return false;
        }
      
        // Reuses the _ped and _results instances on every call. The list is cleared first because
        // Raycast appends hits to it, and a non-empty result means some UI element is under the
        // mouse.
        _ped.position = Input.mousePosition;
      
        _results.Clear();
        
        UIRaycaster.Raycast(_ped, _results);

        return _results.Count > 0;
    }

    public void OpenResearch()
    {
        _tooltip.Disable();
        
        // Research opens only in the editor or when the map has a monument. Otherwise a
        // NoMonumentOnMap event is queued and the open windows are left as they are.
        if (Model.IsEditor || Logic.HasMonumentOnMap())
        {
            Logic.SetBuildBrush(string.Empty);
            _dragndropController.Clear();
            CloseWindows();

            ResearchView.Enable();
        }
        else
        {
            Logic.AddEvent(new NoMonumentOnMap());
            Sound.Play("FAIL_SOUND");
        }  
    }

    public void OpenRoutes()
    {
        OpenResearch();
        
        // Unlike OpenTavern and OpenTrading, this calls the routes view even when OpenResearch
        // refused to open.
        ResearchView.OpenZeppelinRoutes();
    }
    
    public void OpenTavern()
    {
        if (Model.IsEditor)
        {
            return;
        }

        // OpenResearch also calls CloseWindows when it succeeds. When it fails, windows are still
        // closed by this call.
        CloseWindows();
        
        OpenResearch();

        // An inactive ResearchView here means the monument check in OpenResearch failed.
        if (ResearchView.gameObject.activeSelf)
        {
            ResearchView.OpenTavern();
        }
    }
    
    public void OpenTrading()
    {
        if (Model.IsEditor)
        {
            return;
        }

        CloseWindows();
        
        OpenResearch();

        if (ResearchView.gameObject.activeSelf)
        {
            ResearchView.OpenTrading();
        }
    }

    public void OpenResearcherSuggestion()
    {
        CloseWindows();
        ResearcherSuggestion.Enable();
        EventsView.ForceRedraw();
    }

    public void EscapeEmulated()
    {
        // No emulated escape is set while comics are shown or enabled, or while input is being
        // recorded.
        if (ComicsView.gameObject.activeSelf)
        {
            return;
        }

        if (ComicsView.acEnabled)
        {
            return;
        }

        if (Model.RecordingInput)
        {
            return;
        }

        // Stays true only until this frame's LateUpdate clears it, so only code running earlier in
        // the frame sees it.
        esc = true;
    }

    void LateUpdate()
    {
        if (Model != null)
        {
            // Lowers the counter by one each frame and clamps it at zero, so 2 becomes 1, then 0,
            // then stays 0.
            Model.InputFieldSelected--;
            Model.InputFieldSelected = Mathf.Max(0, Model.InputFieldSelected);
        }
        
        esc = false;

        if (Controller != null)
        {
            // Caches the raycast once per frame so other code can read UIRayCastedThisTick instead
            // of casting again.
            UIRayCastedThisTick = Controller.IsUIRaycasted();
        }
        
    }
}
