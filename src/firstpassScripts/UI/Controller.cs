/*
 * Reads hotkeys each frame for the game scene and turns them into UI and map actions, and also
 * closes windows and opens the airship window. Update stops early until the controller is
 * initialised, the scene is active and the model is not tearing down. It then checks the bound key
 * groups in a fixed order: pause, hiding the UI, Escape, layers, crafting, library, bug report,
 * character, grid, map modes and research or wiki, ending with the Escape close chain and the
 * progress bar. Many branches return at once, so a key handled early keeps later keys from acting
 * in that frame. CloseWindows resets the shared window flags on Model that the other branches
 * read.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;

public partial class Controller : ActiveComponent
{
    /// <summary>
    /// Runs once per frame. The order of the blocks decides priority, because an early return
    /// leaves every later hotkey and the progress-bar update unprocessed for that frame.
    /// </summary>
    void Update () 
	{
        if(!isInited)
        {
            return;
        }
        if(!GameSceneActive)
        {
            return;
        }

        if(Model == null || Model.DestroyingScene)
        {
            return;
        }

        bool pausedIsPressed = false;
        // A pause key pressed while the comic view is shown is still consumed by the break but
        // does not count as a press.
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_PAUSE"))
        {
            if (Input.GetKeyDown(c))
            {
                if (!ComicsView.gameObject.activeSelf)
                {
                    pausedIsPressed = true;
                }
                break;
            }
        }
        // Pause only toggles when no input field has focus, no menu, report or comic is showing,
        // and the tutorial is done. A press during the tutorial raises a notice event and changes
        // nothing.
        if(Model.InputFieldSelected == 0 && pausedIsPressed && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf && !ComicsView.gameObject.activeSelf && Model.CurrentData.TutorialDone)
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
            Model.Paused = !Model.Paused;            
        }
        else if(pausedIsPressed && !Model.CurrentData.TutorialDone)
        {
            Logic.AddEvent(new PauseNotAvialable());            
        }

        bool hideUI = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_HIDE_INTERFACE"))
        {
            if (Input.GetKeyDown(c))
            {
                if (!ComicsView.gameObject.activeSelf)
                {
                    hideUI = true;
                }
                break;
            }
        }
        // Toggles the shared HideUI flag and shows or hides each HUD panel to match. Quests also
        // need a finished tutorial and scenario settings need editor mode, so revealing the UI
        // does not expose them early.
        if (hideUI)
        {
            HideUI = !HideUI;
            ToolsView.gameObject.SetActive(!HideUI);
            MapAndControls.gameObject.SetActive(!HideUI);
            EventsView.gameObject.SetActive(!HideUI);
            QuestsView.gameObject.SetActive(!HideUI && Model.CurrentData.TutorialDone);
            QueueView.gameObject.SetActive(!HideUI);
            ScenarioSettings.gameObject.SetActive(!HideUI && Model.IsEditor);
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // While a key is being recorded, or when the one-tick flag is set, Escape ends the
            // whole Update. The flag is cleared here, so it absorbs exactly one Escape press.
            if(Model.RecordingInput || (Model.EscCatcherDisabledThisTick))
            {
                Model.EscCatcherDisabledThisTick = false;
                return;
            }
            if(ComicsView.gameObject.activeSelf)
            {
                return;
            }
            if (ComicsView.acEnabled)
            {
                return;
            }
            // esc is a field and is not a local, so later blocks in this method read it to decide
            // whether to close something.
            esc = true;
        }

        if(esc)
        {            
            // An open message box takes first claim on Escape. It is destroyed, and WindowOpened
            // is rebuilt from the two windows that can sit under a message box.
            if (CurrentMessage != null)
            {
                Model.IsMessageBoxOpened = false;
                GameObject.DestroyImmediate(CurrentMessage);
                Model.WindowOpened = DataStorageWindow.gameObject.activeSelf || ResearchLabWindow.gameObject.activeSelf;
                return;
            }

            // An active drag-and-drop is cancelled before any other window handling.
            if(DragNDropController.Source != null)
            {
                DragNDropController.Clear();
                return;
            }           
        }

        if (Debug.isDebugBuild && Input.GetKeyDown(KeyCode.F12))
        {            
            // Cuts the data path at its last '/' to get the folder that contains the data folder,
            // then puts screenshots under a Screenshots subfolder there. This only runs in debug
            // builds.
            var path = Application.dataPath;
            int ind = path.LastIndexOf('/');
            Unity.Tools.ScreenShotsTool.Shot(path.Substring(0, ind + 1) + "/Screenshots/");
        }

        // When the comic view is showing, nothing after this point runs. That includes the Escape
        // close chain and the progress-bar update.
        if (ComicsView.gameObject.activeSelf)
        {
            return;
        }

        bool layerPressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_LAYER"))
        {
            if (Input.GetKeyDown(c))
            {
                layerPressed = true;
                break;
            }
        }
        // A window that blocks hotkeys cancels the layer key. The grid, map-mode, transporter and
        // blueprint-mode keys are cancelled the same way below.
        if(Helper.HotkeyWindowBlockOpened())
        {
            layerPressed = false;
        }
        if (layerPressed && Model.InputFieldSelected == 0)
        {            
            if (InGameMenu.gameObject.activeSelf || Report.gameObject.activeSelf)
            {
                return;
            }
            if (ComicsView.gameObject.activeSelf)
            {
                return;
            }
            
            // In the editor, a map whose width equals Logic.RuinSize does not allow layer changes.
            if(Model.IsEditor && Model.CurrentData.MapWidth == Logic.RuinSize)
            {
                return;
            }
            
            if (ActiveComponent.Controller.BlueprintLibrary.gameObject.activeSelf && ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
            {
                return;
            }
            
            // In tutorial mode the layer key works once any tunnel is placed or crafted, or an
            // UNDERGROUND_AIRSHIP exists or is crafted. It then returns in every case, so the
            // research checks below never apply in tutorial mode.
            if (Model.IsTutorial)
            {
                int airshipIndex = Model.CurrentData.Zeppelins.FindIndex(i => i.Data.Id == "UNDERGROUND_AIRSHIP");
                if (
                    Model.CurrentData.BuildingsDict["TUNNEL"].Count > 0
                    || (Model.CurrentData.CraftedBuildings.ContainsKey("TUNNEL") && Model.CurrentData.CraftedBuildings["TUNNEL"] > 0)
                    || airshipIndex >= 0
                    || (Model.CurrentData.CraftedBuildings.ContainsKey("UNDERGROUND_AIRSHIP") && Model.CurrentData.CraftedBuildings["UNDERGROUND_AIRSHIP"] > 0)
                   )
                {
                    Logic.AddDepth(1);
                    MapController.UpdateBrushDepth();
                    ActiveComponent.Controller.MapAndControls.UpdateMapLayerEnabled();
                }
                return;
            }

            // With the tutorial unfinished and tutorial mode off, a notice event is raised and the
            // layer is not changed.
            if (!Model.CurrentData.TutorialDone)
            {
                Logic.AddEvent(new UndergroundNotAvialableInTutorial());
                return;
            }

            var handsResearch = Model.CurrentData.Researches.Find(i => i.Id == "TUNNEL");
            // The notice and the depth change are independent checks, so both can happen. For
            // example, with CurDepth 1 and TUNNEL research at 3 of 10, the notice fires and
            // AddDepth(1) still runs, because the player is already below the surface.
            if (!Model.CurrentData.FastFeaturesStart && handsResearch.CurResearchProgress < handsResearch.ResearchCost)
            {
                Logic.AddEvent(new UndergroundNotAvialable());
            }

            if (Model.CurrentData.CurDepth > 0 || handsResearch.CurResearchProgress >= handsResearch.ResearchCost || Model.CurrentData.FastFeaturesStart)
            {
                // After AddDepth the brush depth and the map-layer button state are refreshed so
                // they match the new layer.
                Logic.AddDepth(1);
                MapController.UpdateBrushDepth();
                ActiveComponent.Controller.MapAndControls.UpdateMapLayerEnabled();
            }
        }

        bool craftingPressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_CRAFTING"))
        {
            // A crafting key held together with either Ctrl key is ignored, so Ctrl combinations
            // bound to the same key don't open the receipts window.
            if (Input.GetKeyDown(c) && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            {
                craftingPressed = (Model.InputFieldSelected == 0);
                break;
            }
        }
        if (craftingPressed && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf && Model.InputFieldSelected == 0)
        {
            // Crafting needs editor mode or at least one completed objective. Other windows are
            // closed only when neither receipts nor pocket is open, so that SwitchReceipts can
            // toggle those two without closing them first.
            if (Model.IsEditor || Model.CurrentData.DoneObjectives.Count > 0)
            {
                if (!ReceiptsWindow.gameObject.activeSelf && !PocketWindow.gameObject.activeSelf)
                {
                    CloseWindows();
                }
                SwitchReceipts();
            }
        }

        // The blueprint library opens only after the tutorial and outside tutorial mode. With the
        // tutorial unfinished the key raises a notice instead. In tutorial mode with the tutorial
        // already marked done, the key does nothing.
        if(Model.InputFieldSelected == 0 && Helper.CheckGroupPressedDown("KEYS_BLUEPRINT_LIBRARY") && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf)
        {
            if(Model.CurrentData.TutorialDone && !Model.IsTutorial)
            {
                SwitchBlueprintLibrary();
            }
            else if(!Model.CurrentData.TutorialDone)
            {
                Logic.AddEvent(new BlueprintDisabledInTutorialEvent());
            }
        }

        // The bug-report key is not gated by input focus or other windows. It closes or opens the
        // report and always ends the frame's processing.
        if (Helper.CheckGroupPressedDown("KEYS_BUG"))
        {
            Debug.LogError("*");
            if (Report.gameObject.activeSelf)
            {
                Report.Disable();
            }
            else
            {
                CloseWindows();
                OpenReport();
            }
            return;
        }

        bool characterPressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_CHARACTER"))
        {
            if (Input.GetKeyDown(c))
            {
                characterPressed = true;
                break;
            }
        }

        if (characterPressed && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf && Model.InputFieldSelected == 0)
        {
            // The character key closes windows when character creation is already shown, so it
            // works as a toggle. Otherwise it opens the character screen, but only after the
            // tutorial.
            if (CharacterCreation.gameObject.activeSelf)
            {
                CloseWindows();
            }
            else if(Model.CurrentData.TutorialDone)
            {                
                CloseWindows();
                OpenCharacter();
            }
        }

        if (Helper.CheckGroupPressedDown("KEYS_INVERT_BLUEPRINT"))
        {
            // While the blueprint detail panel is open, the invert key ends Update for this frame,
            // which skips all later hotkeys and the progress bar.
            if(ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
            {
                return;
            }
            // Inverting needs both a blueprint brush and an invertable scheme. The brush is
            // rebuilt after Invert so the preview shows the flipped layout.
            if(MapController.BlueprintSchemeBrush != null && MapController.CurBlueprintScheme.Invertable)
            {
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
                MapController.CurBlueprintScheme.Invert();
                MapController.BuildBlueprintBrush();
                return;
            }
        }

        bool tackPressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_INVENTORY"))
        {
            if (Input.GetKeyDown(c))
            {
                tackPressed = true;
                break;
            }
        }
        if (tackPressed && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf && Model.InputFieldSelected == 0)
        {
            // The inventory key follows the same rule as crafting: editor mode or at least one
            // completed objective.
            if (Model.IsEditor || Model.CurrentData.DoneObjectives.Count > 0)
            {
                SwitchInventory();
            }
        }


        bool gridPressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_GRID"))
        {
            if (Input.GetKeyDown(c))
            {
                gridPressed = true;
                break;
            }
        }
        if(Helper.HotkeyWindowBlockOpened())
        {
            gridPressed = false;
        }
        if (gridPressed && Model.InputFieldSelected == 0)
        {   
            // Grid display unlocks once the BUILD_COTTON objective is done. Setting
            // MapController.Dirty makes the map redraw with the new grid setting.
            if(Model.CurrentData.DoneObjectives.Contains("BUILD_COTTON"))
            {
                Sound.Play("GRID_SOUND", SoundGroup.UI, false, 0, false, "");
                Model.CurrentData.GridEnabled = !Model.CurrentData.GridEnabled;
                MapAndControls.UpdateGridEnabledVisual();
                MapController.Dirty = true;
            }
        }

        if (Helper.CheckGroupPressedDown("KEYS_NEXT_GRID"))
        {
            // Steps forward through Helper.Grids and wraps around. With 3 grids and the current
            // one at index 2, the result is (2+1)%3 = 0. A GridType missing from the list gives
            // -1, which steps to index 0.
            var ind = Helper.Grids.FindIndex(i => i == Model.CurrentData.GridType);
            ind = ind + 1;
            ind = ind % Helper.Grids.Count;
            Model.CurrentData.GridType = Helper.Grids[ind];
            Sound.Play("GRID_SOUND", SoundGroup.UI, false, 0, false, "");
            return;
        }
        else if (Helper.CheckGroupPressedDown("KEYS_PREV_GRID"))
        {
            var ind = Helper.Grids.FindIndex(i => i == Model.CurrentData.GridType);
            // The count is added before the modulo so that stepping back from index 0 gives
            // (0-1+3)%3 = 2 and never a negative index. A missing GridType gives (-1-1+3)%3 = 1.
            ind = ind - 1 + Helper.Grids.Count;
            ind = ind % Helper.Grids.Count;
            Model.CurrentData.GridType = Helper.Grids[ind];
            Sound.Play("GRID_SOUND", SoundGroup.UI, false, 0, false, "");
            return;
        }
        if (Helper.CheckGroupPressedDown("KEYS_AIRSHIP") && Model.InputFieldSelected == 0)
        {
            ActiveComponent.Controller.MapAndControls.ChangeAirshipState();
        }
        

        bool mapModePressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_MAP_MODE"))
        {
            if (Input.GetKeyDown(c))
            {
                mapModePressed = true;
                break;
            }
        }
        if (Helper.HotkeyWindowBlockOpened())
        {
            mapModePressed = false;
        }
        if (mapModePressed && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf && Model.InputFieldSelected == 0)
        {
            var handsResearch = Model.CurrentData.Researches.Find(i => i.Id == "TUNNEL");
            // In tutorial mode the map-mode key works once a tunnel is placed. Outside it,
            // completed TUNNEL research is required. Both paths flip ShowHybrid and call
            // Logic.AddDepth(0), which passes a zero change.
            if (Model.IsTutorial && (Model.CurrentData.BuildingsDict["TUNNEL"].Count > 0))
            {
                Model.ShowHybrid = !Model.ShowHybrid;
                MapAndControls.UpdateMapStyleEnabled();
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
                Logic.AddDepth(0);
                return;
            }
            else if (handsResearch.CurResearchProgress >= handsResearch.ResearchCost)
            {
                Model.ShowHybrid = !Model.ShowHybrid;
                Logic.AddDepth(0);
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
                MapAndControls.UpdateMapStyleEnabled();
            }
        }

        bool transporterModePressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_TRANSPORTER_MODE"))
        {
            if (Input.GetKeyDown(c))
            {
                transporterModePressed = true;
                break;
            }
        }
        if (Helper.HotkeyWindowBlockOpened())
        {
            transporterModePressed = false;
        }
        // Transporter draw mode needs the BUILD_TRANSPORTER objective and no focused input field.
        if (transporterModePressed && Model.CurrentData.DoneObjectives.Contains("BUILD_TRANSPORTER") && Model.InputFieldSelected == 0)
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
            Model.DrawTransporterMode = !Model.DrawTransporterMode;
            MapAndControls.UpdateTransportersDrawEnabled();
        }

        bool blueprintModePressed = Helper.CheckGroupPressedDown("KEYS_BLUEPRINT_MODE");
        // Before the tutorial is done and outside tutorial mode, the blueprint-mode key raises a
        // notice and ends the frame. Otherwise it toggles BlueprintMode, clears the cached
        // unlocked blueprints so they are worked out again, and rebuilds the tool buttons.
        if(blueprintModePressed && !Model.CurrentData.TutorialDone &&!Model.IsTutorial && Model.InputFieldSelected == 0)
        {
            Logic.AddEvent(new BlueprintDisabledInTutorialEvent());
            return;
        }
        else
        {
            if (Helper.HotkeyWindowBlockOpened())
            {
                blueprintModePressed = false;
            }
            if (blueprintModePressed && Model.CurrentData.TutorialDone && !Model.IsTutorial && Model.InputFieldSelected == 0)
            {                
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
                Model.BlueprintMode = !Model.BlueprintMode;
                Logic.CachedUnlockedBlueprints = null;                
                MapAndControls.UpdateBlueprintModeEnabled();

                ToolsView.RebuildButtons();
                return;
            }
        }
    

        bool monumentPressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_MONUMENT"))
        {
            if (Input.GetKeyDown(c))
            {
                monumentPressed = true;
                break;
            }
        }
        bool wikiPressed = false;
        foreach (var c in Model.GlobalData.InputController.GetControls("KEYS_WIKI"))
        {
            if (Input.GetKeyDown(c))
            {
                wikiPressed = true;
                break;
            }
        }
        // Research, wiki and Escape form one else-if chain. A research-key press handled in the
        // same frame as Escape takes priority, so the Escape handling below does not run.
        if (monumentPressed && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf && Model.InputFieldSelected == 0)
        {
            if (ResearchView.acEnabled)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                ResearchView.Disable();
                Tooltip.Disable();                
                return;
            }
            else
            {
                OpenResearch();
            }
        }
        else if(wikiPressed && !InGameMenu.gameObject.activeSelf && !Report.gameObject.activeSelf && Model.InputFieldSelected == 0)
        {
            // The wiki can't be opened or closed during tutorial mode.
            if(Model.IsTutorial)
            {
                return;
            }
            if(WikiViewController.acEnabled)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                WikiViewController.Disable();
                return;
            }
            else
            {
                OpenHelp();
            }
        }        
        else if (esc)
        {            
            // Escape closes only the innermost thing that is open, in this order: the building
            // brush, the blueprint brush, drag-and-drop, menu submenus, then confirmation
            // overlays. After those come map-size modes, the blueprint detail panel, open windows
            // and map size. The in-game menu toggle is the last fallback.
            if (MapController.Brush != null)
            {
                MapController.ClearBrush();
                return;
            }
            if (MapController.BlueprintSchemeBrush != null)
            {
                MapController.ClearBlueprintSchemeBrush();
                return;
            }
            if (DragNDropController.Source != null)
            {
                DragNDropController.Clear();
                return;
            }
            if (InGameMenu.SubMenuEnabled())
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                InGameMenu.DisableSubMenus();
                return;
            }
            else if (ActiveComponent.Controller.PocketWindow.DeleteItems.gameObject.activeSelf)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                ActiveComponent.Controller.PocketWindow.DeleteItems.gameObject.SetActive(false);
                return;
            }
            else if (ActiveComponent.Controller.ResearchView.UseCube.gameObject.activeSelf)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                ActiveComponent.Controller.ResearchView.UseCubeExit.onClick.Invoke();
                return;
            }
            else if (ActiveComponent.Controller.ResearchView.RoutesController.DeleteConfirmation.gameObject.activeSelf)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                ActiveComponent.Controller.ResearchView.RoutesController.ClearDeleteConfirmation();
                return;
            }
            else if (ActiveComponent.Controller.ResearchView.DormitoryView.DismissRemoveContainer.gameObject.activeSelf)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                ActiveComponent.Controller.ResearchView.DormitoryView.DismissRemoveContainer.gameObject.SetActive(false);
                return;
            }
            else if (ActiveComponent.Controller.ResearchView.TradingView.BuyMilestoneBack.gameObject.activeInHierarchy)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                ActiveComponent.Controller.ResearchView.TradingView.BuyMilestoneBack.gameObject.SetActive(false);
                return;
            }
            else if(ActiveComponent.Controller.ZeppelinWindow.SizeId != 0)
            {
                ActiveComponent.Controller.ZeppelinWindow.SetDefaultMapSize();
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
                return;
            }
            else if (ActiveComponent.Controller.BlueprintLibrary.gameObject.activeSelf && ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf && ActiveComponent.Controller.BlueprintLibrary.SaveWarning.gameObject.activeSelf)
            {
                ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.SetActive(false);
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                return;
            }
            else if (ActiveComponent.Controller.BlueprintLibrary.gameObject.activeSelf && ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.activeSelf)
            {
                // With unsaved edits, the first Escape only brings up the save warning. Without
                // edits it closes the panel and clears every blueprint selection mark.
                if (ActiveComponent.Controller.BlueprintLibrary.AnyChanges)
                {
                    ActiveComponent.Controller.BlueprintLibrary.SaveWarning.gameObject.SetActive(true);
                    Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI, false, 0, false, "");
                }
                else
                {
                    ActiveComponent.Controller.BlueprintLibrary.DetailPanel.gameObject.SetActive(false);
                    foreach (var i in ActiveComponent.Controller.BlueprintLibrary.Blueprints)
                    {
                        i.Selected.gameObject.SetActive(false);
                    }
                    Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                }
                return;
            }
            else if (Model.WindowOpened)
            {
                Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0, false, "");
                CloseWindows();
                return;
            }
            else if (MapAndControls.SizeId != 0)
            {
                MapAndControls.SetDefaultMapSize();
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
                return;
            }
            else
            {
                // With nothing else open, Escape toggles the in-game menu and hides any tooltip
                // before showing the menu.
                if(InGameMenu.acEnabled)
                {
                    InGameMenu.Disable();   
                }
                else
                {
                    _tooltip.Disable();
                    InGameMenu.Enable();
                }
            }
        }

        // The progress bar stays visible while there is progress or any of the three countdowns is
        // above zero. Setting DelayShowProgress to 2 and then decrementing it in the same frame
        // keeps the bar visible for one frame after Progress drops to 0.
        _playerProgress.gameObject.SetActive(Model.Progress != 0 || Model.PrevUpdateWasFishing > 0 || Model.PrevUpdateWasHarvesting > 0 || Model.DelayShowProgress > 0);
        if(Model.Progress > 0)
        {
            Model.DelayShowProgress = 2;
            ProgressText.text = Localization.TextResources.GetString(Model.ProgressKey, true);
        }
        _playerProgress.value = Model.Progress;
        // These counters drop by one every frame with no floor. Visibility only checks for values
        // above zero, so values below zero count as off.
        Model.PrevUpdateWasFishing--;
        Model.PrevUpdateWasHarvesting--;
        Model.DelayShowProgress--;
    }

    /// <summary>
    /// Disables every game window and panel and resets the model's window state. If
    /// AdvertisementWindow is null, nothing is closed and no model flags change.
    /// </summary>
    public void CloseWindows()
    {
        if(AdvertisementWindow == null)
        {
            return;
        }
        
        ActiveComponent.Model.CurrentOpenBuildingPocket = null;

        AdvertisementWindow.Disable();
        BlueprintLibrary.Disable();
        CollectAll.Disable();
        _tooltip.Disable();
        Report.Disable();
        CatDockWindow.Disable();
        InGameMenu.Disable();
        WikiViewController.Disable();
        ShopWindow.Disable();        
        ResearchLabWindow.Disable();
        PricePredictionWindow.Disable();
        DataStorageWindow.Disable();
        CraftWindow.Disable();
        ReceiptsWindow.Disable();
        PocketWindow.Disable();
        ResearchView.Disable();
        ResearcherSuggestion.Disable();
        CharacterCreation.Disable();
        TerritoryBuyout.Disable();
        TradePortView.Disable();
        DockWindow.Disable();
        ZeppelinWindow.Disable();
        // The message box is destroyed outright, not disabled, so CurrentMessage becomes null for
        // later checks. IsMessageBoxOpened is cleared again below even when no message exists.
        if (CurrentMessage != null)
        {
            Model.IsMessageBoxOpened = false;
            GameObject.DestroyImmediate(CurrentMessage);
        }
        Model.IsMessageBoxOpened = false;
        Model.WindowOpened = false;
        Model.CurrentOpenBuildingPocket = null;
        // TryDisableInfos runs last, after WindowOpened and the open building pocket have already
        // been cleared.
        TryDisableInfos();
    }

    public void OpenRating()
    {
    }

    /// <summary>
    /// Opens the airship window alongside the player's pocket. Selection is ignored while a comic
    /// is visible or when the territory cell at the airship's coordinate is non-zero.
    /// </summary>
    public void ZeppelinSelected(Zeppelin zepplin)
    {
        if(ComicsView!=null && ComicsView.gameObject.activeInHierarchy)
        {
            return;
        }
        if (ActiveComponent.Model.CurrentData.Territories[zepplin.Coordinate.x, zepplin.Coordinate.y] != 0)
        {
            return;
        }

        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0, false, "");
        _tooltip.Disable();        
        // CloseWindows disables the airship and pocket windows too, so it must run before they are
        // set up and enabled here, or they would be closed straight away.
        CloseWindows();
        ZeppelinWindow.SetData(zepplin);
        ZeppelinWindow.Enable();
        PocketWindow.SetData(Model.CurrentData.PlayerPocket);
        PocketWindow.Enable();
        // The pocket opens in its plain view, with the deposit section closed.
        PocketWindow.CloseDeposit();
    }
}
