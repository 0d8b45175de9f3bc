/*
 * Runs the map's per-frame work and routes its mouse and keyboard input. Update drains queues that
 * other code fills (item visuals to remove, resource buildings to swap or spawn), fires pending
 * model events on the main thread, and hands buildings waiting to be saved to a background thread.
 * During scene teardown, Update only clears those queues and waits for that thread. LateUpdate
 * sets the jetpack or unstuck state, then calls input handlers in a fixed order and stops at the
 * first that returns true, so earlier handlers take priority. The handlers share HoverBuilding,
 * Coordinate, BuildCoordinate, the brushes and the fishing fields.
 */
using UnityEngine;
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Adds to fishingValue while the left button is held over an empty fishing-biome cell on depth
    /// 0 outside any territory, and grants an item when progress passes 0.99. Returns true only if
    /// fishingValue is still above zero after this step, so LateUpdate skips the later handlers
    /// while a catch is underway.
    /// </summary>
    bool CheckFishing()
    {
        if(Model.IsEditor)
            return false;

        if(SelectingArea)
            return false;

        if(Controller.DragNDropController.SourceInited)
            return false;

        if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            return false;

        // The preview brush follows Model.Fishing even when a later check cancels this frame, so
        // the brush can appear one frame before progress starts.
        if(Model.Fishing)
        {
            wasFishingInThisDrag = true;
            TryCreafteFishingBrush();
        }else
        {
            TryDeleteFishingBrush();
        }

        if(FishingBrush != null)
        {
            // Hides the preview over territory cells. If the cell is off the map, IsOnMap
            // short-circuits, so Territories is never indexed out of range.
            if(!Logic.IsOnMap(Coordinate) || Model.CurrentData.Territories[Coordinate.x,Coordinate.y] != 0)
            {
                TryDeleteFishingBrush();
                return false;
            }

            // Snaps the preview to the cell under the mouse, not to Coordinate.
            FishingBrush.transform.position = Logic.WorldToCell(Camera.main.ScreenToWorldPoint(Input.mousePosition));
        }

        if(RMBStartedWithBrush)
        {
            return false;
        }

        if(HoverBuilding != null && HoverBuilding.First != null)
        {
            return false;
        }
        
        // Releasing the left button drops all progress, so a catch must be made in one continuous
        // hold.
        if(!Input.GetMouseButton(0))
        {
            fishingValue = 0;
            Model.Fishing = false;
            TryDeleteFishingBrush();
            return false;
        }

        // A held blueprint or building brush stops fishing but keeps the preview. The
        // progressTimer case below also deletes it.
        if(BlueprintSchemeBrush != null)
        {
            fishingValue = 0;
            Model.Fishing = false;
            return false;
        }

        if(Brush != null)
        {
            fishingValue = 0;
            Model.Fishing = false;
            return false;
        }

        if(progressTimer != 0)
        {
            fishingValue = 0;
            Model.Fishing = false;
            TryDeleteFishingBrush();
            return false;
        }

        if(fishingValue > 0f)
            TryCreafteFishingBrush();

        // Only depth 0 can fish. On other depths the method returns false without touching
        // progress.
        if(Coordinate.z == 0)
        {
            if(Logic.IsOnMap(Coordinate) && StaticData.Settings.FishingBioms.Contains(Model.CurrentData.Bioms[0][Coordinate.x,Coordinate.y]) && Map.CurLayer.Buildings[Coordinate.x,Coordinate.y] == null)
            {
                if(Model.CurrentData.Territories[Coordinate.x,Coordinate.y] != 0)
                    return false;
                
                wasFishingInThisDrag = true;

                // The rate per frame is cell fertility times frame time, scaled by the multitool
                // multiplier once it is researched. With fertility 1 and deltaTime 0.02,
                // fishingValue grows by 0.02 each frame, so progress reaches 1 after
                // BaseFishingTime seconds. With fertility 0.5 it takes twice as long.
                float tmp = Model.CurrentData.Fertility[0][Coordinate.x,Coordinate.y];
                if(Logic.IsMultitoolUpgradeResearched())
                {
                    tmp*= Time.deltaTime * Logic.MultitoolUpgrade.EffectMult;
                }else
                {
                    tmp*= Time.deltaTime;
                }
                

                // Biome names containing OCEAN but not RICH fish at half speed. At fertility 1 and
                // deltaTime 0.02, that is 0.01 per frame.
                if(Model.CurrentData.Bioms[0][Coordinate.x,Coordinate.y].Contains("OCEAN") && !Model.CurrentData.Bioms[0][Coordinate.x,Coordinate.y].Contains("RICH"))
                {
                    tmp = tmp * (float) 0.5f;
                }

                fishingValue += tmp;

                // Progress is the share of BaseFishingTime collected so far, and ProgressKey
                // selects the label shown with it.
                Model.Progress = fishingValue/StaticData.Settings.BaseFishingTime;
                Model.ProgressKey = "FISHING_PROGRESS";
            }else
            {
                fishingValue = 0;
                // Marks that fishing just ended. LateUpdate sets this field to 0 instead when the
                // cursor moves onto a building.
                if(Model.Fishing)
				    Model.PrevUpdateWasFishing = 3;
                Model.Fishing = false;
                TryDeleteFishingBrush();
                Model.Progress = 0f;
            }

            // Finishing resets fishingValue and Progress before the reward, so the next catch
            // starts from zero.
            if(Model.Progress > 0.99)
            {
                fishingValue = 0;
                if(Model.Fishing)
				    Model.PrevUpdateWasFishing = 3;
                Model.Fishing = false;
                Model.Progress = 0f;

                ItemData tmpItemData = new ItemData();
                
                // A roll below 0.1 yields METAL. Any other roll yields FISH.
                if(Logic.Random(0,1f) < 0.1f)
                {
                    tmpItemData.Id = "METAL";
                }else
                {
                    tmpItemData.Id = "FISH";
                }

                // While the tutorial is not done, every catch tries to complete the current
                // objective.
                if(!Model.CurrentData.TutorialDone)
                    Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
                
                Model.CurrentData.PlayerPocket.Add(tmpItemData,true,false,false,false);
                PlayCustomItemFX(tmpItemData,Coordinate);
            }

            return fishingValue > 0;
        }

        return false;
    }

    /// <summary>
    /// Highlights the territory under the cursor, shows its tooltip, and opens the buyout window on
    /// a left click. It returns true only on that click, so hovering alone still lets later
    /// handlers run.
    /// </summary>
    bool CheckHighlightAndClickTerriories()
    {
        if(!Logic.IsOnMap(Coordinate))
            return false;

        // Territory id 0 means the cell belongs to no territory, so any earlier highlight is
        // cleared.
        if(Model.CurrentData.Territories[Coordinate.x,Coordinate.y] == 0)
        {
            Map.CurLayer.DropLastHighlightedterritory();
            return false;
        }

        if(SelectingArea)
            return false;

        Map.CurLayer.HighlightTerritory(Model.CurrentData.Territories[Coordinate.x,Coordinate.y]);
        ShowTerritoryTooltip(Model.CurrentData.Territories[Coordinate.x,Coordinate.y]);
        
        if(Input.GetMouseButtonDown(0))
        {
            // Other windows are closed before the buyout window is enabled and given the territory
            // id.
            Controller.CloseWindows();
            Controller.TerritoryBuyout.Enable();
            Controller.TerritoryBuyout.SetTerritory(Model.CurrentData.Territories[Coordinate.x,Coordinate.y]);          
            return true;
        }

        return false;
    }

    /// <summary>
    /// Main-thread maintenance each frame. It returns early when Model is missing and skips the
    /// gameplay queues when no save data is loaded.
    /// </summary>
    void Update()
    {
        if(Model == null)
            return;

        // During teardown the queues are emptied so no queued visuals or buildings are processed.
        // The running save thread is joined so serialization finishes before the scene goes away.
        if(Model.DestroyingScene)
        {
            Logic.RemoveItemVisuals.Clear();
            Logic.ChangeResourceBuilding.Clear();
            Logic.SpawnResourceBuilding.Clear();

            if(Model.SaveJsonThread != null && Model.SaveJsonThread.IsAlive)
            {
                Model.SaveJsonThread.Join();
                Model.JsonThreadFinished = true; 
            }

            return;
        }

        // EventUpdated and the other flags below let code set a request that is then invoked here,
        // once per frame.
        if(Model.EventUpdated)
        {
            Model.EventUpdated = false;
            Model.OnEventsUpdated.Invoke();
        }
        
        // Re-applies the stored cursor position on each of the next forceApplyCursorTicks frames.
        if(forceApplyCursorTicks > 0)
        {
            forceApplyCursorTicks--;
            SetCursorPos(moveCursorPosition.x,moveCursorPosition.y);
        }

        if(Model.UpdateCraftingBuildings)
        {
            Model.OnCraftedBuildingsUpdated.Invoke();
            Model.UpdateCraftingBuildings = false;
        }

        // The count is captured first. Entries appended while visuals are destroyed stay in the
        // list for the next frame, because only this many are removed below.
        int count = Logic.RemoveItemVisuals.Count;
        
        for (global::System.Int32 i = 0;i < count;i++)
        {
            Logic.DestroyItemSceneView(Logic.RemoveItemVisuals[i]);

            // An item can be listed in any layer's ItemObjects, so every layer is checked.
            foreach(MapLayer layer in Map.MapLayers)
            {
                if(layer.ItemObjects.ContainsKey(Logic.RemoveItemVisuals[i]))
                {
                    layer.ItemObjects.Remove(Logic.RemoveItemVisuals[i]);
                }
            }   
        }
        // Removing from the front count times deletes exactly the processed entries. Anything
        // appended meanwhile survives.
        for(int i = 0;i < count;i++)
        {
            Logic.RemoveItemVisuals.RemoveAt(0);
        }

        // The queue handlers below read Model.CurrentData, so they wait until save data exists.
        if(Model.CurrentData == null)
            return;

        CheckChangeResources();
        CheckSpawnResouces();
        PocketUpdate();
        SavingUpdate();
    }

    /// <summary>
    /// Starts at most one background save at a time. It needs multithreading enabled, the previous
    /// save finished, and at least one queued building.
    /// </summary>
    void SavingUpdate()
    {
        if(Model.GlobalData.MultiThreading && Model.JsonThreadFinished && Model.JsonSavingBuffer.Count > 0)
        {
            // JsonThreadFinished is set as the worker's last step, so the thread can still be
            // alive at this point. Join waits for it to exit.
            if(Model.SaveJsonThread != null && Model.SaveJsonThread.IsAlive)
            {
                Model.SaveJsonThread.Join();
            }

            // The worker gets its own copy of the queue, so the main thread can keep adding to
            // JsonSavingBuffer while serialization runs.
            List<Building> buffer = new List<Building>();

            int count = Model.JsonSavingBuffer.Count;

            for(int i = 0;i < count;i++)
            {
                buffer.Add(Model.JsonSavingBuffer[i]);
            }

            for(int i = 0;i < count;i++)
            {
                Model.JsonSavingBuffer.RemoveAt(0);
            }

            Model.JsonSavingBuffer.Clear();

            // Cleared before the thread starts, so the next frames will not launch a second save
            // until this one sets the flag again.
            Model.JsonThreadFinished = false;

            Model.SaveJsonThread = new Thread(()=>{this.SaveBuildingJsonInThread(buffer);});
            Model.SaveJsonThread.Start();
        }
    }

    /// <summary>
    /// Fires OnPocketUpdated at most once per frame, however many pocket changes set the flag since
    /// the last frame.
    /// </summary>
    void PocketUpdate()
    {
        if(Model.CurrentData.PlayerPocket.PocketUpdated)
        {
            Model.CurrentData.PlayerPocket.OnPocketUpdated.Invoke();
            Model.CurrentData.PlayerPocket.PocketUpdated = false;
        }
    }

    /// <summary>
    /// Replaces each queued resource building that has RData with the object named by
    /// RData.ChangeToObject, at the same coordinate, then raises the new building to its data's
    /// MaxTier.
    /// </summary>
    void CheckChangeResources()
    {
        int count = Logic.ChangeResourceBuilding.Count;

        for(int i = 0;i < count;i++)
        {
            var resouceBuilding = Logic.ChangeResourceBuilding[i];

            // Null entries and entries without RData are skipped but still removed below, because
            // removal uses the captured count.
            if(resouceBuilding == null)
                continue;
                
            var data = Logic.ChangeResourceBuilding[i].RData;

            if(data == null)
                continue;

            TryToDestroyBuilding(Logic.ChangeResourceBuilding[i],true,false,false,false,true);
            
            this.Build( resouceBuilding.Coordinate,
                        0,
                        Logic.GetCraftableObject(data.ChangeToObject),
                        false,
                        false,
                        false);

            // The new building is read back from the map layer at the old coordinate. The cast
            // gives null if something other than a ResourceBuilding stands there, and then the
            // tier is left alone.
            ResourceBuilding tmpBuilding = Map.MapLayers[resouceBuilding.Coordinate.z].Buildings[resouceBuilding.Coordinate.x,resouceBuilding.Coordinate.y] as ResourceBuilding;
            
            if(tmpBuilding != null)
                tmpBuilding.Tier = tmpBuilding.RData.MaxTier;
        }

        for(int i = 0;i < count;i++)
        {
            Logic.ChangeResourceBuilding.RemoveAt(0);
        }
    }

    /// <summary>
    /// Builds each queued (coordinate, data) pair, then removes the processed prefix the same way
    /// as CheckChangeResources.
    /// </summary>
    void CheckSpawnResouces()
    {
        int count = Logic.SpawnResourceBuilding.Count;

        for(int i = 0;i < count;i++)
        {
            Pair<Vector3Int,BuildingData> building = Logic.SpawnResourceBuilding[i];

            if(building == null)
                continue;

            Controller.MapController.Build(building.First,0,building.Second,false,false,false);
        }

        for(int i = 0;i < count;i++)
        {
            Logic.SpawnResourceBuilding.RemoveAt(0);
        }
    }

    /// <summary>
    /// Runs on the worker thread started by SavingUpdate. A failure on one building is caught and
    /// logged, so the remaining buildings are still serialized and JsonThreadFinished is still set
    /// at the end.
    /// </summary>
    void SaveBuildingJsonInThread(List<Building> saveBuffer)
    {
        int count = 0;
        foreach(Building building in saveBuffer)
        {
            if(building != null)
            {
                try
                {
                    Logic.SerializeObject(building);
                    count++;
                }catch(Exception e)
                {
                    Debug.LogError("Async presave failed - it is ok");
                }
            }
        }

        Model.JsonThreadFinished = true;
    }

    /// <summary>
    /// Ctrl plus the save key turns the current selection into a new library blueprint. It does
    /// nothing while a blueprint is held; CheckSaveBlueprintScheme handles that case.
    /// </summary>
    public bool CheckSaveSelected()
    {
        if(CurBlueprintScheme != null)
            return false;

        if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            if(Helper.CheckGroupPressedDown("KEYS_SAVE"))
            {
                int count = CurSelectedBuildings.Count;
                
                // With nothing selected it returns false, so the key press is left to later
                // handlers.
                if(count == 0)
                    return false;

                var buildingsToSave = CurSelectedBuildings.Values.ToList();

                // Stepping i back after RemoveAt makes the element that shifted into slot i get
                // checked too.
                for(int i = 0; i < buildingsToSave.Count; i++)
                {
                    if(buildingsToSave[i].IsDynamite())
                    {
                        buildingsToSave.RemoveAt(i);
                        i--;
                    }
                }

                // If the selection held only dynamite, a fail sound plays. It still returns true,
                // so the press is consumed.
                if(buildingsToSave.Count == 0)
                {
                    Sound.Play("FAIL_SOUND",SoundGroup.UI);
                    return true;
                }
                    
                Logic.SetBuildBrush(String.Empty);
                BlueprintScheme selectionAsScheme = new BlueprintScheme(buildingsToSave,Model.CurrentData.CurDepth);
                // Each saved scheme takes the next global id. With a counter of 7, the Id is "7"
                // and the counter becomes 8. The name uses a separate per-save counter.
                selectionAsScheme.Id = Model.GlobalData.BlueprintSchemeId.ToString();
                selectionAsScheme.Favorite = false;
                selectionAsScheme.PrevSaveValid = false;
                Model.GlobalData.BlueprintSchemeId++;
                selectionAsScheme.InLibrary = true;
                selectionAsScheme.Name = Localization.TextResources.GetString("BLUEPRINT_SCHEME") + " - " + Model.CurrentData.BlueprintSchemesCou.ToString();
                Model.CurrentData.BlueprintSchemesCou++;
                Model.CurrentData.BlueprintLibrary.Add(Logic.Clone<BlueprintScheme>(selectionAsScheme));
                
                // Holding Shift also opens the library on its local view, unless it is already
                // open.
                if(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if(!Controller.BlueprintLibrary.gameObject.activeSelf)
                    {
                        Sound.Play("WINDOW_OPEN_SOUND",SoundGroup.UI);
                        Controller.CloseWindows();
                        Controller.BlueprintLibrary.Enable();
                        Controller.BlueprintLibrary.ForceToLocal();
                    }
                }

                Logic.AddEvent(new BlueprintAdded());

                Controller.BlueprintLibrary.ForceRedraw();

                return true;
            }

        return false;
    }

    /// <summary>
    /// Ctrl plus the save key adds the held blueprint to the library, unless an entry with the same
    /// Id is already there.
    /// </summary>
    public bool CheckSaveBlueprintScheme()
    {
        if(CurBlueprintScheme == null)
            return false;

        if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            if(Helper.CheckGroupPressedDown("KEYS_SAVE"))
            {
                // This is the same object as CurBlueprintScheme, so the new Id, name and InLibrary
                // flag also apply to the blueprint still in hand.
                BlueprintScheme schemeToClone = CurBlueprintScheme;

                schemeToClone.InLibrary = Model.CurrentData.BlueprintLibrary.Find(i=>i.Id == CurBlueprintScheme.Id) != null;
                CurBlueprintScheme.PrevSaveValid = false;

                if(schemeToClone.InLibrary)
                {
                    Sound.Play("CANCEL_SOUND",SoundGroup.UI);
                    Logic.AddEvent(new BlueprintSchemeAlreadyInLibraryEvent());
                    // Returning false on a duplicate lets LateUpdate continue. CheckSaveSelected
                    // then returns at once because a blueprint is held.
                    return false;
                }

                schemeToClone.Id = Model.GlobalData.BlueprintSchemeId.ToString();
                Model.GlobalData.BlueprintSchemeId++;
                schemeToClone.InLibrary = true;

                schemeToClone.Name = Localization.TextResources.GetString("BLUEPRINT_SCHEME") + " - " + Model.CurrentData.BlueprintSchemesCou.ToString();
                Model.CurrentData.BlueprintSchemesCou++;
                Model.CurrentData.BlueprintLibrary.Add(Logic.Clone<BlueprintScheme>(schemeToClone));
                
                if(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    if(!Controller.BlueprintLibrary.gameObject.activeSelf)
                    {
                        Sound.Play("WINDOW_OPEN_SOUND",SoundGroup.UI);
                        Controller.CloseWindows();
                        Controller.BlueprintLibrary.Enable();
                    }
                }

                Controller.BlueprintLibrary.ForceRedraw();

                return true;
            }

        return false;
    }

    /// <summary>
    /// Ctrl plus the copy key turns the selection into the held blueprint and builds its preview
    /// brush. It returns true whenever the key combination fires, even if nothing is copied.
    /// </summary>
    public bool CheckCopyBlueprint()
    {
        int count = CurSelectedBuildings.Count;
        
        if(count == 0)
            return false;

        if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            if(Helper.CheckGroupPressedDown("KEYS_COPY"))
            {
                // With Shift held, buildings whose Data.Depth is greater than 1 are dropped from
                // the copy.
                bool onlyOneLayer = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                var buildingsToCopy = CurSelectedBuildings.Values.ToList();

                if(onlyOneLayer)
                {
                    for(int i = 0;i < buildingsToCopy.Count;i++)
                    {
                        if(onlyOneLayer && buildingsToCopy[i].Data.Depth > 1)
                        {
                            buildingsToCopy.RemoveAt(i);
                            i--;
                        }
                    }
                }

                for(int i = 0; i < buildingsToCopy.Count; i++)
                {
                    if(buildingsToCopy[i].IsDynamite())
                    {
                        buildingsToCopy.RemoveAt(i);
                        i--;
                    }
                }

                if(buildingsToCopy.Count == 0)
                {
                    Sound.Play("FAIL_SOUND",SoundGroup.UI);
                    return true;
                }

                Logic.SetBuildBrush(String.Empty);
                CurBlueprintScheme = new BlueprintScheme(buildingsToCopy,Model.CurrentData.CurDepth);

                // A different event is raised depending on whether the new scheme spans both
                // layers.
                if(CurBlueprintScheme.BothLayers)
                    Logic.AddEvent(new TwoLayerBlueprintSchemeCopiedEvent());
                else
                    Logic.AddEvent(new BlueprintSchemeCopiedEvent());

                DefaultGridBrush.gameObject.SetActive(false);

                BuildBlueprintBrush();
                
                return true;
            }

        return false;
    }

    /// <summary>
    /// Rebuilds the preview object for CurBlueprintScheme. It marks every building as inside the
    /// scheme and refreshes the scheme's lookup before the view reads it.
    /// </summary>
    public void BuildBlueprintBrush()
    {
        if(CurBlueprintScheme == null)
            return;

        foreach(Building building in CurBlueprintScheme.Buildings)
        {
            building.InsideBlueprintScheme = true;
        }

        CurBlueprintScheme.RecalcBuildingsDict();

        // DestroyImmediate removes the old preview at once rather than at the end of the frame, so
        // two previews never exist together.
        if(BlueprintSchemeBrush != null)
            DestroyImmediate(BlueprintSchemeBrush.gameObject);

        BlueprintSchemeBrush = null;
        GameObject prefab = Logic.GetPrefab("BlueprintPrefab");
        BlueprintSchemeBrush = Instantiate(prefab).GetComponent<BlueprintSchemeView>();
        BlueprintSchemeBrush.Init();
        BlueprintSchemeBrush.SetData(CurBlueprintScheme,-1);
        BlueprintSchemeBrush.transform.SetParent(Map.CurLayer.BuildingsRoot);
        // UpdateDirtyBlueprintBrush below moves the preview again to Coordinate, so this
        // BuildCoordinate position only holds until that call.
        BlueprintSchemeBrush.transform.position = Logic.GetWorldPosition(BuildCoordinate);

        UpdateDirtyBlueprintBrush();

        Controller.Tooltip.DisableTooltip();

        // Both copied configurations are cleared when a blueprint is picked up.
        CopyConfigue = null;
        CopyZeppelinConfigue = null;
    }

    /// <summary>
    /// Centers the preview on the cursor cell. An even-sized scheme has no middle cell, so it is
    /// shifted half a cell; a Size of 4 adds (0.5, 0.5), while a Size of 3 adds nothing.
    /// </summary>
    void UpdateDirtyBlueprintBrush()
    {
        BlueprintSchemeBrush.transform.position = Logic.GetWorldPosition(Coordinate);

        if(CurBlueprintScheme.Size % 2 == 0)
        {
            BlueprintSchemeBrush.transform.position += new Vector3(0.5f,0.5f);
        }
    }

    /// <summary>
    /// Dropping the preview also drops the held scheme and the BlueprintBrush flag, and hides the
    /// help message. It does nothing when no preview exists.
    /// </summary>
    public void ClearBlueprintSchemeBrush()
    {
        if(BlueprintSchemeBrush == null)
            return;

        DestroyImmediate(BlueprintSchemeBrush.gameObject);
        BlueprintSchemeBrush = null;
        CurBlueprintScheme = null;
        BlueprintBrush = false;

        Controller.HelpContextMessage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Input dispatcher that runs after every Update. It bails out while the scene is inactive, a
    /// comic or research view is shown, a message box is open, or the game is not loaded, then
    /// tries the handlers in priority order.
    /// </summary>
    void LateUpdate()
    {
        if(Model == null)
            return;

        if(Model.DestroyingScene)
            return;

        if(!Controller.GameSceneActive)
            return;

        if(Controller.ComicsView != null && Controller.ComicsView.gameObject.activeInHierarchy)
            return;

        if(Controller.ResearchView != null && Controller.ResearchView.gameObject.activeInHierarchy)
            return;

        if(!isInited)
            return;

        // With the jetpack researched, it turns on while fast-moving or when the player stands on
        // an impassable biome or a cell that is not walkable visually. Without it, those stuck
        // cases set ForcePlayerUnstuck instead.
        if(Logic.IsJetPackResearched())
        {
            // The biome name is looked up with a trailing ';' appended.
            if((Model.CurrentData.IsPlayerUsingFastMoveMode && Controller.Player.Movement.magnitude > 0.01f )|| StaticData.Settings.ImpassableBioms.Contains(Model.CurrentData.Bioms[Model.CurrentData.PlayerCell.z][Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y]+ ";") || !Logic.IsWalkableVisually(Model.CurrentData.PlayerPos,Model.CurrentData.PlayerCell))
            {
                Model.UsingJetPack = true;
            }else
            {
                Model.UsingJetPack = false;
            }
        }else
        {
            Model.UsingJetPack = false;

            if(StaticData.Settings.ImpassableBioms.Contains(Model.CurrentData.Bioms[Model.CurrentData.PlayerCell.z][Model.CurrentData.PlayerCell.x, Model.CurrentData.PlayerCell.y]+ ";") || !Logic.IsWalkableVisually(Model.CurrentData.PlayerPos,Model.CurrentData.PlayerCell))
            {
                Model.ForcePlayerUnstuck = true;
            }else
            {
                Model.ForcePlayerUnstuck = false;
            }
        }

        // When the UI was hit by the raycast this frame, map input is skipped. The exception is a
        // right click on the copy-buffer button, which clears both copied configurations and marks
        // the right press as consumed.
        if(Controller.UIRayCastedThisTick && !SelectingArea)
        {
            if(Input.GetMouseButtonDown(1) && Controller.ToolsView.CopyBufferHover.Hovered)
            {
                Controller.MapController.CopyConfigue = null;
                Controller.MapController.CopyZeppelinConfigue = null;
                RMBStartedWithBrush = true;
            }

            return;
        }

        if(Model.IsMessageBoxOpened)
            return;

        if(Model.CurrentData == null)
            return;

        if(!Model.GameLoaded)
            return;

        // Saving a held blueprint is checked before saving a selection, and both come before
        // copying, because all three read Ctrl plus a key group.
        if(CheckSaveBlueprintScheme())
            return;

        if(CheckSaveSelected())
            return;

        if(CheckCopyBlueprint())
            return;

        // On a left press, the kind of brush chooses which attach setting from the save data
        // allows drag-building. Transporters use the draw-mode or alternate-mode setting. A brush
        // with PlaceOnTop, or no brush at all, never drags.
        if(Brush != null)
        {
            if(String.IsNullOrEmpty(CurrentData.PlaceOnTop))
            {
                if(Input.GetMouseButtonDown(0))
                {
                    if(CurrentData.Id != "TRANSPORTER")
                    {
                        if(CurrentData.IsTerraforming())
                        {
                            DraggingAndBuilding = Model.CurrentData.TerraformingAttach;
                        }else
                        {
                            if(CurrentData.IsResource())
                            {
                                DraggingAndBuilding = Model.CurrentData.PlantAttach;
                            }else
                            {
                                if(!CurrentData.IsResource())
                                    DraggingAndBuilding = Model.CurrentData.BuildingAttach;
                                else
                                    DraggingAndBuilding = true;
                            }
                        }
                    }else
                    {
                        if(Model.DrawTransporterMode)
                        {
                            DraggingAndBuilding = Model.CurrentData.TransporterDrawModeAttach;
                        }else
                        {
                            DraggingAndBuilding = Model.CurrentData.TransporterAltModeAttach;
                        }
                    }
                }else
                {
                    if(Input.GetMouseButtonUp(0))
                    {
                        DraggingAndBuilding = false;
                    }
                }
            }else
            {
                DraggingAndBuilding = false;
            }
        }else
        {
            DraggingAndBuilding = false;
        }


        // When not dragging, the build anchor follows the cursor and the drag direction counter
        // resets. During a drag the anchor stays where it was set.
        if(!DraggingAndBuilding)
        {
            BuildCoordinate = Coordinate;
            directionCounter = 0;
        }

        // The flag is set by CheckFertilizerUse, so the event for this frame's fertilizer use
        // fires in the next LateUpdate.
        if(onCraftedBuildingUpdatedInvoke)
        {
            onCraftedBuildingUpdatedInvoke = false;
            Model.OnCraftedBuildingsUpdated.Invoke();
        }

        SetStartUpdateData();

        // A right press first cancels a building brush or drag-and-drop source, and marks the
        // press so the rest of the hold is ignored. Only if neither exists does it drop the
        // blueprint preview.
        if(Input.GetMouseButtonDown(1))
        {
            if(Brush != null || Controller.DragNDropController.SourceInited)
            {
                RMBStartedWithBrush = true;
                ClearBrush();
                return;
            }else
            {
                if(BlueprintSchemeBrush != null)
                {
                    ClearBlueprintSchemeBrush();
                    return;
                }
            }
        }

        // The consumed-right-press mark clears only once the right button is fully idle: not
        // pressed, held or released this frame.
        if(!Input.GetMouseButtonDown(1) && !Input.GetMouseButton(1) && !Input.GetMouseButtonUp(1))
        {
            RMBStartedWithBrush = false;
        }

        // The per-drag fishing and harvest marks reset once the left button is fully idle.
        if(!Input.GetMouseButtonDown(0) && !Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0))
        {
            wasFishingInThisDrag = false;
            wasHarvestInThisDrag = false;
        }

        if(RMBStartedWithBrush)
            return;

        if(CheckPlaceOverBlueprint())
            return;

        if(CopyBuildingConfigue())
            return;

        if(PasteBuildingConfig())
            return;

        if(CheckFertilizerUse())
            return;

        if(CheckZeppelinPlacing())
            return;

        if(CheckHighlightAndClickTerriories())
            return;

        if(BrushUpdate(true))
            return;

        // Handlers from here on need the hovered cell's building pair. Without one, the frame
        // ends.
        HoverBuilding = Logic.GetBuilding(Coordinate);

        if(HoverBuilding == null)
            return;

        // Moving onto a building cancels fishing, with no reward and no progress kept.
        if(Model.Fishing && HoverBuilding.First != null)
        {
            Model.PrevUpdateWasFishing = 0;
            Model.Fishing = false;
            Model.Progress = 0;
            fishingValue = 0f;
        }

        freeItem = Logic.GetFreeItem(Coordinate);

        if(CheckFishing())
            return;

        if(CheckLock())
            return;

        if(CheckHarvest())
            return;

        if(CheckRemoveZeppelin())
            return;

        if(CheckDestroy())
            return;

        // Refreshed so the following handlers see the cell as the handlers above left it.
        HoverBuilding = Logic.GetBuilding(Coordinate);
        freeItem = Logic.GetFreeItem(Coordinate);

        if(MovePipetteTool())
            return;

        if(PipetteTool())
            return;

        if(CheckBuildingPlace())
            return;

        if(CheckBlueprintSchemeRotate())
            return;

        if(CheckBlueprintBrushBuildingPlace())
            return;

        HoverBuilding = Logic.GetBuilding(Coordinate);
        freeItem = Logic.GetFreeItem(Coordinate);

        CheckAreaSelect();
    }

    /// <summary>
    /// With a fertilizer brush and the left button held on a valid place, fertilizes resource
    /// buildings. Ctrl flood-fills matching plants; otherwise it uses the grid pattern plus the
    /// hovered building. It returns true for every frame it acts, so holding the button keeps
    /// applying it.
    /// </summary>
    bool CheckFertilizerUse()
    {
        if(Brush == null)
            return false;

        if(BlueprintSchemeBrush != null)
            return false;

        if(CurrentData == null)
        {
            ClearBrush();
            return false;
        }

        if(CurrentData.Type != "FERTILIZER")
            return false;

        if(Input.GetMouseButton(0) && !Model.UIDragged && isCorrectPlace)
        {
            List<ResourceBuilding> buildings = new List<ResourceBuilding>();
 
            bool fillCraftingAmount = false;
            if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                // HoverBuilding here holds the value from its earlier assignment, because
                // LateUpdate refreshes it only after this handler runs.
                if(HoverBuilding.First == null)
                    return false;

                ResourceBuilding tmpBuilding = HoverBuilding.First as ResourceBuilding;

                if(tmpBuilding == null)
                    return false;

                fillCraftingAmount = true;

                // The number of crafted fertilizers caps how many buildings the fill collects.
                int fertizilerCount = Model.CurrentData.CraftedBuildings["FERTILIZER"];

                List<Vector3Int> visited = new List<Vector3Int>();
                visited.Add(HoverBuilding.First.Coordinate);

                // Breadth-first search over the four side neighbours. It walks through every
                // same-type, non-blueprint resource outside territories, but collects only those
                // that can grow and are not fertilized.
                List<Vector3Int> queue = new List<Vector3Int>();
                queue.Add(HoverBuilding.First.Coordinate);

                List<Vector3Int> dirs = new List<Vector3Int>();
                dirs.Add(Vector3Int.up);
                dirs.Add(Vector3Int.down);
                dirs.Add(Vector3Int.left);
                dirs.Add(Vector3Int.right);

                // The starting building is collected without the growth checks. If it cannot grow
                // or is already fertilized, the apply loop below returns false before fertilizing
                // anything.
                buildings.Add(tmpBuilding);


                // Stops when enough buildings are collected or the connected area runs out. With 3
                // fertilizers, at most the start plus two neighbours are taken.
                while(buildings.Count < fertizilerCount)
                {
                    if(queue.Count == 0)
						break;

                    Vector3Int curCoordinate = queue[0];
                    queue.RemoveAt(0);

                    foreach(Vector3Int dir in dirs)
                    {
                        Vector3Int newCoordinate = dir + curCoordinate;

                        if(!Logic.IsOnMap(newCoordinate))
                            continue;

                        if(visited.Contains(newCoordinate))
                            continue;

                        visited.Add(newCoordinate);

                        Building building = Map.MapLayers[newCoordinate.z].Buildings[newCoordinate.x,newCoordinate.y];

                        if(building == null)
                            continue;

                        if(building.Data.Id != tmpBuilding.Data.Id)
                            continue;

                        if(building.Blueprint)
                            continue;

                        if(Model.CurrentData.Territories[newCoordinate.x,newCoordinate.y] != 0)
                            continue;

                        ResourceBuilding rBuilding = building as ResourceBuilding;

                        if(rBuilding == null)
                            continue;

                        queue.Add(newCoordinate);

                        if(!rBuilding.CantGrow() && !rBuilding.Fertilized)
                        {
                            buildings.Add(rBuilding);
                        }
                    }
                }

            }else
            {
                // Fast Use
                buildings.Clear();
                // Without Ctrl, the cells of the active grid pattern around BuildCoordinate on the
                // current depth are gathered, skipping territory cells and blueprints.
                if(Model.CurrentData.GridEnabled)
                {
                    foreach(Vector3Int dir in Helper.GridTiles[Model.CurrentData.GridType])
                    {
                        Vector3Int coord = BuildCoordinate + dir;

                        if(!Logic.IsOnMap(coord))
                            continue;
                        
                        if(Model.CurrentData.Territories[coord.x,coord.y] != 0)
                            continue;

                        Building tmpBldg = Map.MapLayers[Model.CurrentData.CurDepth].Buildings[coord.x,coord.y];

                        if(tmpBldg == null)
                            continue;

                        if(tmpBldg.IsResource && !tmpBldg.Blueprint)
                            buildings.Add(tmpBldg as ResourceBuilding);
                    }
                }

                // The hovered resource is added too, unless the grid already included it.
                if(HoverBuilding != null)
                {
                    if(HoverBuilding.First != null)
                    {
                        ResourceBuilding resource = HoverBuilding.First as ResourceBuilding;
                        if(resource != null && !resource.Blueprint && !buildings.Contains(resource))
                            buildings.Add(resource);
                    }
                }
            }

            foreach(var building in buildings)
            {
                if(building != null)
                {
                    
                    // In the Ctrl fill an ineligible building ends the whole action. In the other
                    // mode it is just skipped.
                    if(building.CantGrow() || building.Fertilized)
                    {
                        if(fillCraftingAmount)
                            return false;
                        continue;
                    }
                    
                    // Each fertilized building is redrawn if it has a view, and uses up one
                    // crafted fertilizer.
                    building.Fertilize();

                    var viewController = Map.MapLayers[building.Coordinate.z].BuildingsObjects[building.Coordinate.x, building.Coordinate.y];
                    if(viewController != null)
                    {
                        viewController.ForceRedraw();
                    }

                    Logic.RemoveCraftedBuilding(CurrentData.Id);
                    onCraftedBuildingUpdatedInvoke = true;
                }
            }

            // The brush is revalidated and marked dirty after use, because the fertilizer stock
            // may have changed.
            ValidateBrush();

            Dirty = true;
            
            return true;
        }

        return false;
    }
}
