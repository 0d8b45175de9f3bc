/*
 * Handles the map's pointer and hotkey tools: selection markers over picked buildings, turning a
 * dragged screen rectangle into a tile range, Shift+click placement over blueprints, Shift+key
 * copy and paste of building or zeppelin settings, the pipette tools that load the hovered
 * building into the build brush, and the fishing cursor effect. Most handlers first bail out while
 * Brush, BlueprintSchemeBrush, an area selection or a focused input field is active, then read
 * HoverBuilding (First is the model, Second its view) or HoverZeppelin. Copy stores a reference in
 * CopyConfigue or CopyZeppelinConfigue, and paste reads it later. Pipette handlers choose a brush
 * id through Logic.SetBuildBrush and then call BrushUpdate(true), so AngleState and Dirty are set
 * before that call.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Tilemaps;

public partial class MapController : ActiveComponent
{
    /// <summary>
    /// Pairs b with its blueprint in CurSelectedBuildings, then adds SelectPrefab markers sized to
    /// the building's sprites and records them in SelectHelpAreas[b]. A null bluerintB adds
    /// nothing. The pairing is stored before any view lookup, so a building whose view is missing
    /// stays selected without markers.
    /// </summary>
    private void SelectBuildingToBluprint(Building b, Building bluerintB, int z)
    {
        if (bluerintB == null) return;

        CurSelectedBuildings.Add(b, bluerintB);

        BuildingViewController v = null;

        // Ordinary buildings find their view at their own coordinate. Stocks cover several tiles,
        // so their view is found through tiles[0] below.
        if (!b.IsStock())
        {
            v = Map.MapLayers[z].BuildingsObjects[b.Coordinate.x, b.Coordinate.y];
            if (v == null)
                return;
        }

        // For a non-stock building this entry exists only once its view was found. A stock gets
        // the entry first, so it can end up with an empty list.
        SelectHelpAreas.Add(b, new List<SpriteRenderer>());

        if (b.IsStock())
        {
            Vector3Int c = (b as Stock).tiles[0];
            v = Map.MapLayers[z].BuildingsObjects[c.x, c.y];
            if (v == null)
                return;

            STOCK_ViewController vv = v as STOCK_ViewController;
            if (vv == null)
                return;

            vv.CheckSprites();

            List<SpriteRenderer> images = new List<SpriteRenderer>();

            if (vv.sprites != null)
                foreach (var kv in vv.sprites)
                    images.TryAdd(kv.Value);

            // Each collected stock sprite gets its own marker, placed at that sprite's world
            // position.
            foreach (var i in images)
            {
                var spriteRenderer = i;
                Transform marker = Logic.InstantiatePrefab("Markers/SelectPrefab").transform;
                marker.transform.SetParent(v.transform);
                marker.transform.position = i.transform.position;

                SpriteRenderer targetSR = spriteRenderer.GetComponent<SpriteRenderer>();
                SpriteRenderer markerSR = marker.transform.GetComponent<SpriteRenderer>();
                SelectHelpAreas[b].Add(markerSR);
                if (targetSR.sprite != null)
                {
                    // Marker scale is the ratio of pixel rects times the sprite's local scale,
                    // divided by the view's x scale because the marker is still parented to v.
                    // Example: a 64x32 target over a 32x32 marker gives wscale 2 and hscale 1.
                    // Detaching afterwards keeps that world size.
                    float wscale = targetSR.sprite.rect.width / markerSR.sprite.rect.width;
                    float hscale = targetSR.sprite.rect.height / markerSR.sprite.rect.height;
                    marker.transform.localScale = new Vector3(spriteRenderer.transform.localScale.x * wscale, spriteRenderer.transform.localScale.y * hscale, 1) / v.transform.localScale.x;
                    marker.transform.SetParent(null);
                }
            }
        }
        else
        {
            // The sprite child is searched as a direct child named "Sprite", then as any
            // RectTransform descendant with that name, and finally falls back to the view itself.
            Transform spriteT = v.gameObject.transform.Find("Sprite");
            if (spriteT == null)
            {
                RectTransform[] tt = v.GetComponentsInChildren<RectTransform>();
                foreach (var t in tt)
                    if (t.gameObject.name == "Sprite")
                    {
                        spriteT = t.transform;
                        break;
                    }
            }
            if (spriteT == null)
                spriteT = v.gameObject.transform;

            RectTransform sprite = spriteT.GetComponent<RectTransform>();
            Transform marker = Logic.InstantiatePrefab("Markers/SelectPrefab").transform;
            marker.transform.SetParent(v.transform);
            marker.transform.localPosition = UnityEngine.Vector3.zero;
            SpriteRenderer targetSR = sprite.GetComponent<SpriteRenderer>();
            SpriteRenderer markerSR = marker.transform.GetComponent<SpriteRenderer>();
            SelectHelpAreas[b].Add(markerSR);
            // With no target sprite, the marker stays parented to v at local zero with the
            // prefab's scale.
            if (targetSR.sprite == null)
                return;
            // Manipulators keep the prefab's own marker scale and are only detached.
            if (!b.IsManipulator)
            {
                float wscale = targetSR.sprite.rect.width / markerSR.sprite.rect.width;
                float hscale = targetSR.sprite.rect.height / markerSR.sprite.rect.height;
                marker.transform.localScale = new Vector3(sprite.transform.localScale.x * wscale, sprite.transform.localScale.y * hscale, 1) / v.transform.localScale.x;
            }
            marker.transform.SetParent(null);
        }
    }

    /// <summary>
    /// Converts the screen selection rectangle into start and end tiles on the current depth
    /// </summary>
    /// <param name="selectingRect"></param>
    private Pair<Vector3Int, Vector3Int> StartEndPosFromSelectArea(Rect selectingRect)
    {
        // To support all 4 ways of dragging.
        Vector3 start = ActiveComponent.Controller.Camera.CameraComponent.ScreenToWorldPoint(new UnityEngine.Vector2(
            Mathf.Min(selectingRect.xMin, selectingRect.xMax), UnityEngine.Screen.height - Mathf.Max(selectingRect.yMin, selectingRect.yMax)));
        // The rect's y is measured from the top of the screen, so it is flipped with
        // Screen.height. Min/max pairs give the bottom-left corner as start and the top-right as
        // end, whichever way the drag went.
        Vector3 end = ActiveComponent.Controller.Camera.CameraComponent.ScreenToWorldPoint(new UnityEngine.Vector2(
            Mathf.Max(selectingRect.xMin, selectingRect.xMax), UnityEngine.Screen.height - Mathf.Min(selectingRect.yMin, selectingRect.yMax)));

        float width = end.x - start.x;
        float height = end.y - start.y;

        // Tiny areas return null, so callers must handle it. Example: a drag of 0.2 by 0.4 world
        // units gives 0.08 and yields no range, which keeps plain clicks from acting as
        // selections.
        if (width * height < .1f)
            return null;

        // Corners round to the nearest tile. Start is clamped only at 0 and end only at
        // MapWidth-1/MapHeight-1. Example: start.x -1.3 becomes 0, and end.x 40.6 on a 32-wide map
        // becomes 31. Both tiles use the current depth.
        var startTile = new Vector3Int(Mathf.Max(0, Mathf.RoundToInt(start.x)), Mathf.Max(0, Mathf.RoundToInt(start.y)), ActiveComponent.Model.CurrentData.CurDepth);
        var endTile = new Vector3Int(Mathf.Min(ActiveComponent.Model.CurrentData.MapWidth - 1, Mathf.RoundToInt(end.x)), Mathf.Min(Mathf.RoundToInt(end.y), ActiveComponent.Model.CurrentData.MapHeight - 1), ActiveComponent.Model.CurrentData.CurDepth);
        
        return new Pair<Vector3Int, Vector3Int>(startTile, endTile);
    }

    /// <summary>
    /// Turns the blueprint at c into a real building only when a blueprint with the given id sits
    /// there. It builds at the building's own Coordinate and angle, which can differ from c, then
    /// takes one from the crafted stock for that id.
    /// </summary>
    private void BuildOverBlueprint(Vector3Int c, string id)
	{
        var build = Map.MapLayers[c.z].Buildings[c.x, c.y];

        if (build == null)
            return;

        if (build.Data.Id != id)
            return;
		
        if (!build.Blueprint)
            return;

        Build(build.Coordinate, build.Angle, build.Data, true);
        Logic.RemoveCraftedBuilding(build.Data.Id);

        Logic.UnlockAchievement("BLUEPRINT_EASY_ACH", false);
	}

    /// <summary>
    /// Spawns the InQueueFX effect on the view at c, parents it to that view so it moves and is
    /// destroyed with it, and registers it in InQueueIndicators under c.
    /// </summary>
    private void SpawnProcessForBuidling(Vector3Int c)
	{
        var build = Map.MapLayers[c.z].BuildingsObjects[c.x, c.y];

        if (build == null)
            return;

        var newFX = ((GameObject)Object.Instantiate(Resources.Load("FX/InQueueFX"), build.gameObject.transform.position, Quaternion.identity));
        var sr = newFX.GetComponent<SpriteRenderer>();

        sr.transform.SetParent(build.transform);

        InQueueIndicators.Add(c, sr.gameObject);
    }

    /// <summary>
    /// Runs while Shift and the left button are held with no brush, scheme brush, area selection or
    /// selected buildings. A hovered real building may receive a place-on-top building. A hovered
    /// blueprint with no crafted stock is crafted from the player's pocket and queued. A blueprint
    /// with stock is built in place.
    /// </summary>
    bool CheckPlaceOverBlueprint()
	{
        if (Brush != null) // Brush is on
			return false;

        if (BlueprintSchemeBrush != null)
            return false;

        if (SelectingArea)
            return false;

        if (CurSelectedBuildings.Count > 0)
			return false;

        // GetMouseButton (held, not just pressed) lets a drag fill several blueprints in a row.
        // Some fail branches below play their sound only on GetMouseButtonDown, so it sounds once
        // per click.
        if (!(Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)) || !Input.GetMouseButton(0))
            return false;

        if (HoverBuilding == null)
            return false;

        if (HoverBuilding.First == null)
            return false;

        if (!HoverBuilding.First.Blueprint)
        {
            var recs = ActiveComponent.StaticData.Buildings;

            // PlaceOnTop is a string, so this is a substring match on the hovered id. The first
            // matching record decides the outcome: if none of it is crafted, the fail sound plays
            // and later records are not tried.
            foreach (var rec in recs)
            {
                if (string.IsNullOrEmpty(rec.PlaceOnTop))
                    continue;

                if (!rec.PlaceOnTop.Contains(HoverBuilding.First.Data.Id)) 
                    continue;

                if (!ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(rec.Id))
                {
                    ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
                    return false;
                }

                if (ActiveComponent.Model.CurrentData.CraftedBuildings[rec.Id] <= 0)
                {
                    ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
                    return false;
                }

                // Place-on-top buildings are always built at angle 0 on the hovered building's
                // coordinate.
                Build(HoverBuilding.First.Coordinate, 0, rec, true);

                // When WasForcedBlueprint is set, the crafted count is left unchanged.
                if (!WasForcedBlueprint)
                    Logic.RemoveCraftedBuilding(rec.Id);

                ActiveComponent.Controller.ToolsView.RebuildButtons();

                return true;
            }
            return false;
        }

        // A blueprint counts as "in queue" when its id has no crafted entry or a count of 0 or
        // less, so it must be crafted before it can be placed.
        bool buildingInQueue = false;

        if (!ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(HoverBuilding.First.Data.Id))
            buildingInQueue = true;
        else if (ActiveComponent.Model.CurrentData.CraftedBuildings[HoverBuilding.First.Data.Id] <= 0)
            buildingInQueue = true;

        if (buildingInQueue) // Next to be built
        {
            // A coordinate already in ReservedForPlacing is already being crafted. It reports
            // handled, but only a fresh click plays the fail sound.
            if (ActiveComponent.Model.CurrentData.ReservedForPlacing.Contains(HoverBuilding.First.Coordinate))
            {
                if (Input.GetMouseButtonDown(0))
                {
                    ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
                }

                return true;
            }

            // The best candidate receipt is tried first. Failing that, each unlocked extra manual
            // recipe whose ParentId equals the candidate's Id is tried in order, and the first
            // craftable one is used.
            var bestCandidate = Logic.GetCraftableObject(HoverBuilding.First.Data.Id);

            if (Logic.IsCraftable(bestCandidate.Receipt, ActiveComponent.Model.CurrentData.PlayerPocket))
            {
                Logic.CraftBuildingFromPlayerPocket(bestCandidate.Receipt, ActiveComponent.Model.CurrentData.PlayerPocket, HoverBuilding.First.Coordinate, HoverBuilding.First.Data.Id);
                SpawnProcessForBuidling(HoverBuilding.First.Coordinate);
                ActiveComponent.Controller.QueueView.ForceRedraw();
                ActiveComponent.Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0f, true);
                return true;
            }

            foreach (var extra in ActiveComponent.Model.CurrentData.UnlockedExtraManualRecepies)
            {
                var receipt = ActiveComponent.StaticData.CraftReceipts.Find(r => r.Id == extra);
                if (string.IsNullOrEmpty(receipt.ParentId))
                    continue;
                if (receipt.ParentId != bestCandidate.Id)
                    continue;
                if (!Logic.IsCraftable(receipt, ActiveComponent.Model.CurrentData.PlayerPocket))
                    continue;
                Logic.CraftBuildingFromPlayerPocket(receipt, ActiveComponent.Model.CurrentData.PlayerPocket, HoverBuilding.First.Coordinate, HoverBuilding.First.Data.Id);
                SpawnProcessForBuidling(HoverBuilding.First.Coordinate);
                ActiveComponent.Controller.QueueView.ForceRedraw();
                ActiveComponent.Sound.Play("ITEM_SOUND", SoundGroup.UI, false, 0f, true);
                // This path reports false to the caller even though crafting was started.
                return false;
            }
            
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);

            return false;
        }

        // Blocks the build when it would exceed the ML capacity limit, except in tutorial or
        // editor mode, or when either capacity is 0. Example: MLCapacity 3 with CurMLCapacity 8
        // and MaxMLCapacity 10 gives 11 > 10, so it is refused.
        if (!ActiveComponent.Model.IsTutorial && !ActiveComponent.Model.IsEditor && HoverBuilding.First.Data.MLCapacity > 0 && ActiveComponent.Model.CurrentData.MaxMLCapacity > 0 &&
            HoverBuilding.First.Data.MLCapacity + ActiveComponent.Model.CurrentData.CurMLCapacity > ActiveComponent.Model.CurrentData.MaxMLCapacity)
        {
            if (Input.GetMouseButtonDown(0))
            {
                ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            }
            return false;
        }

        // Built with the blueprint's stored angle. The crafted count drops unless
        // WasForcedBlueprint is set, and the tool buttons are rebuilt to show the new count.
        Build(HoverBuilding.First.Coordinate, HoverBuilding.First.Angle, HoverBuilding.First.Data, true);
        if (!WasForcedBlueprint)
            Logic.RemoveCraftedBuilding(HoverBuilding.First.Data.Id);

        Logic.UnlockAchievement("BLUEPRINT_EASY_ACH", false);

        ActiveComponent.Controller.ToolsView.RebuildButtons();

        return true;
    }

    /// <summary>
    /// Shift plus the KEYS_COPY group stores the hovered zeppelin or building as the copy source. A
    /// hovered zeppelin wins over a building. Filling one buffer clears the other, so only one
    /// source exists at a time.
    /// </summary>
    private bool CopyBuildingConfigue()
    {
        // Returns silently while InputFieldSelected is nonzero or an area selection is in
        // progress. Blocked cases further down play the fail sound.
        if (ActiveComponent.Model.InputFieldSelected != 0)
            return false;

        if (SelectingArea) return false;

        if (!(Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)) || !Helper.CheckGroupPressedDown("KEYS_COPY"))
            return false;

        if (Brush != null) // Brush is on
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (BlueprintSchemeBrush != null) // Brush is on
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (ActiveComponent.Controller.DragNDropController.SourceInited)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverBuilding == null && HoverZeppelin == null)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverZeppelin != null)
        {
            if (HoverZeppelin.First == null)
                return false;

            // Only a reference is kept, so the settings are read from the zeppelin when pasting,
            // not at copy time.
            CopyZeppelinConfigue = HoverZeppelin.First;
            CopyConfigue = null;

            Logic.AddEvent(new BuildingConfigCopied(CopyZeppelinConfigue.Data.Id));

            return true;
        }

        if (HoverBuilding.First == null)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }
            
        if (HoverBuilding.First.Blueprint)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        var b = HoverBuilding.First;
        // Only crafting buildings, shops, splitters, manipulators, docks, AdvCatGate and trade
        // ports are copyable. Simple splitters, simple manipulators, service buildings and labs
        // are then excluded even if they passed this check.
        if (!b.IsCraftingBuilding() && !b.IsShop() && !b.IsSplitter && !b.IsManipulator && !b.IsDock && !b.IsAdvCatGate && !b.IsTradePort)
        {
            Logic.AddEvent(new CantBeCopiedConfig());
            return false;
        }

        if (b.IsSimpleSplitter)
        {
            Logic.AddEvent(new CantBeCopiedConfig());
            return false;
        }

        if (b.IsSimpleManipulator)
        {
            Logic.AddEvent(new CantBeCopiedConfig());
            return false;
        }

        if (b.IsServiceBuilding)
        {
            Logic.AddEvent(new CantBeCopiedConfig());
            return false;
        }

        if (b.IsLab)
        {
            Logic.AddEvent(new CantBeCopiedConfig());
            return false;
        }

        // As with zeppelins, this holds the building itself, and its current settings are applied
        // when pasting.
        CopyConfigue = HoverBuilding.First;
        CopyZeppelinConfigue = null;

        Logic.AddEvent(new BuildingConfigCopied(CopyConfigue.Data.Id));

        return true;
    }

    /// <summary>
    /// Shift plus the KEYS_PASTE group applies the copy buffer to the hovered zeppelin or building
    /// of the same Data.Id. It uses the same guards as copying, plus an event when the buffer is
    /// empty.
    /// </summary>
    private bool PasteBuildingConfig()
    {
        if (ActiveComponent.Model.InputFieldSelected != 0)
			return false;

        if (SelectingArea) return false;

        if (!(Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)) || !Helper.CheckGroupPressedDown("KEYS_PASTE"))
            return false;

        if (Brush != null) // Brush is on
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (BlueprintSchemeBrush != null) // Brush is on
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (ActiveComponent.Controller.DragNDropController.SourceInited)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (CopyConfigue == null && CopyZeppelinConfigue == null)
		{
            Logic.AddEvent(new EmptyCopyBuffer());
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        // The zeppelin buffer is checked first. A hovered zeppelin of the same Id receives the
        // settings, then its window, routes view and color are redrawn. This path reports false
        // even after a paste.
        if (CopyZeppelinConfigue != null)
		{
            if (HoverZeppelin == null || HoverZeppelin.First == null)
            {
                ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
                return false;
            }

            if (HoverZeppelin.First.Data.Id != CopyZeppelinConfigue.Data.Id)
            {
                Logic.AddEvent(new WrongCopyConfig(CopyZeppelinConfigue.Data.Id));
                ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
                return false;
            }

            HoverZeppelin.First.PasteConfig(CopyZeppelinConfigue);

            Logic.AddEvent(new BuildingConfigPasted(CopyZeppelinConfigue.Data.Id));

            ActiveComponent.Controller.ZeppelinWindow.ForceRedraw();
            ActiveComponent.Controller.ResearchView.RoutesController.ForceRedraw();

            HoverZeppelin.Second.RedrawColor();

            return false;
        }

        if (HoverBuilding == null)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverBuilding.First == null)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverBuilding.First.Blueprint)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        // Pasting onto the source building itself does nothing and plays no sound.
        if (HoverBuilding.First == CopyConfigue)
            return false;

        if (HoverBuilding.First.Data.Id != CopyConfigue.Data.Id)
        {
            Logic.AddEvent(new WrongCopyConfig(CopyConfigue.Data.Id));
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        // Trade ports must also share the same Transactions.Id, on top of the building Id match
        // above.
        if (HoverBuilding.First.IsTradePort)
		{
            TradePort copyTo = HoverBuilding.First as TradePort;
            TradePort copyFrom = CopyConfigue as TradePort;
            if (copyTo.Transactions.Id != copyFrom.Transactions.Id)
			{
                Logic.AddEvent(new WrongCopyConfig(CopyConfigue.Data.Id));
                ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
                return false;
            }
		}

        // After pasting, the craft and shop windows and the hovered view are redrawn so the new
        // settings show.
        HoverBuilding.First.PasteConfig(CopyConfigue);

        Logic.AddEvent(new BuildingConfigPasted(CopyConfigue.Data.Id));

        ActiveComponent.Controller.CraftWindow.ForceRedraw();
        ActiveComponent.Controller.ShopWindow.ForceRedraw();
        HoverBuilding.Second.ForceRedrawAfterRelocation();
        return true;
    }

    /// <summary>
    /// The KEYS_PIPETTE_MOVE group without Shift picks up the hovered building for relocation. It
    /// is refused while another move is active and for place-on-top buildings, stocks, resources
    /// and tunnels. It always returns false, even after starting a move.
    /// </summary>
    private bool MovePipetteTool()
    {
        if (ActiveComponent.Model.InputFieldSelected != 0)
        {
            return false;
        }

        if (ActiveComponent.Controller.ResearchView.gameObject.activeSelf)
            return false;

        if (!Helper.CheckGroupPressedDown("KEYS_PIPETTE_MOVE"))
            return false;

        if (Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift))
            return false;

        if (HoverBuilding == null)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverBuilding.First == null)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (moveBuilding != null)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (!string.IsNullOrEmpty(HoverBuilding.First.Data.PlaceOnTop))
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverBuilding.First.IsStock())
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverBuilding.First.IsResource)
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        if (HoverBuilding.First.IsTunnel())
        {
            ActiveComponent.Sound.Play("FAIL_SOUND", SoundGroup.UI);
            return false;
        }

        // The move state is recorded before the brush is built. PipetteCopyConfig is cleared first
        // and set only after BrushUpdate, so that call runs without a copy source.
        MovePipette = true;
        HoverBuilding.Second.SetReadyToMove(true);
        moveBuilding = HoverBuilding.First;
        moveView = HoverBuilding.Second;
        PipetteCopyConfig = null;

        Logic.TryAddToLatest(HoverBuilding.First.Data.Id);

        Dirty = true;
        HoverBuilding.Second.SwitchMarkers(false);

            // Blueprints get the "BLUEPRINT_" prefix so the brush places a blueprint again, and
            // AngleState copies the building's angle.
            Logic.SetBuildBrush(((HoverBuilding.First.Blueprint ? "BLUEPRINT_" : "") + HoverBuilding.First.Data.Id));
        AngleState = HoverBuilding.First.Angle;
        BrushUpdate(true);
        PipetteCopyConfig = HoverBuilding.First;

        if (Brush != null)
        {
            Brush.ForceRedraw();
        }

        ActiveComponent.Controller.Tooltip.Disable();

        return false;
    }

    /// <summary>
    /// Tries to define the building under cursor
    /// </summary>
    private bool PipetteTool()
	{
        // Acts only when no input field has focus, the research view is closed and the
        // KEYS_PIPETTE group was pressed. It returns false only when these conditions do not hold.
        // Once triggered it always returns true, with the brush either set or cleared.
        if (ActiveComponent.Model.InputFieldSelected == 0)
        if (!ActiveComponent.Controller.ResearchView.gameObject.activeSelf)
        if (Helper.CheckGroupPressedDown("KEYS_PIPETTE"))
        {
            // Any pending move and copy source are dropped before a new brush is chosen.
            ClearMoveBrush();
            MovePipette = false;
            PipetteCopyConfig = null;
            // Check if some building or terraforming is under the cursor
            if (HoverBuilding != null)
            {
                if (HoverBuilding.First != null)
                {
                    // Check if building is in the storage
                    var crafted = ActiveComponent.Model.CurrentData.CraftedBuildings;
                    var hoverId = HoverBuilding.First.Data.Id;

                    // In the editor every building counts as in stock. Otherwise the crafted count
                    // must be above 0.
                    bool inCrafted = ActiveComponent.Model.IsEditor || (
                        (crafted.ContainsKey(hoverId) && crafted[hoverId] > 0));

                    bool blueprintAvailable = false;

                    if (!inCrafted)
                    {
                        if (Logic.GetBlueprints().ContainsKey(HoverBuilding.First.Data.Id))
                        {
                            blueprintAvailable = true;
                        }
                        else
                        {
                            blueprintAvailable = false;
                        }
                    }

                    // The brush is taken when the building is in stock, is itself a blueprint, or
                    // has an available blueprint. Otherwise the brush is cleared.
                    if ((inCrafted || HoverBuilding.First.Blueprint) || blueprintAvailable)
                    {
                        Logic.TryAddToLatest(hoverId);
                        HoverBuilding.Second.SwitchMarkers(false);

                        bool shift = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
                        bool placeOverBlueprint = shift && Logic.GetBlueprints().ContainsKey(HoverBuilding.First.Data.Id);

                        // Example: for id "X" with 2 crafted, not a blueprint and no Shift, the
                        // brush is "X". With 0 crafted but a blueprint available, it is
                        // "BLUEPRINT_X". Shift forces the prefix whenever a blueprint exists.
                        Logic.SetBuildBrush(((!inCrafted || HoverBuilding.First.Blueprint) || placeOverBlueprint ? "BLUEPRINT_" : "") + hoverId);
                        AngleState = HoverBuilding.First.Angle;
                        // BrushUpdate runs once before PipetteCopyConfig is assigned and again
                        // after it, so the final brush is built with the copy source in place.
                        Dirty = true;
                        BrushUpdate(true);
                        PipetteCopyConfig = HoverBuilding.First;
                        Dirty = true;
                        BrushUpdate(true);
                        if (Brush != null)
                        {
                            Brush.ForceRedraw();
                            Brush.SwitchMarkers(true);
                        }

                        ActiveComponent.Controller.Tooltip.Disable();

                        return true;
                    }
                    else
                    {
                        Logic.SetBuildBrush(string.Empty);
                        return true;
                    }
                }
                else
                {
                    // With no building under the cursor, the biome at Coordinate is checked. Only
                    // terraformings with DestructionTime above 0 can be picked.
                    string biomId = ActiveComponent.Model.CurrentData.Bioms[Coordinate.z][Coordinate.x, Coordinate.y];
                    var terr = ActiveComponent.StaticData.Terraformings.Find(t => t.Id == biomId);
                    if (terr != null)
                        if (terr.DestructionTime > 0)
                        {
                            // For terraformings only the presence of a crafted entry is checked,
                            // not whether its count is positive.
                            if (ActiveComponent.Model.CurrentData.CraftedBuildings.ContainsKey(terr.Id) || ActiveComponent.Model.IsEditor)
                            {
                                Logic.TryAddToLatest(terr.Id);
                                Logic.SetBuildBrush(terr.Id);
                                Dirty = true;
                                BrushUpdate(true);
                                if (Brush != null)
                                {
                                    Brush.ForceRedraw();
                                }

                                ActiveComponent.Controller.Tooltip.Disable();
                                return true;
                            }
                        }
                }

                Logic.SetBuildBrush(string.Empty);
                return true;
            }

            Logic.SetBuildBrush(string.Empty);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Spawns one FishingFX at the mouse's world position, using Camera.main, under the current
    /// depth's BuildingsRoot. Model.Fishing is set only when no brush exists yet.
    /// </summary>
    void TryCreafteFishingBrush()
	{
        if (FishingBrush != null)
            return;

        ActiveComponent.Model.Fishing = true;

        Vector3 world = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        FishingBrush = GameObject.Instantiate(Logic.GetPrefab("FX/FishingFX"), world, Quaternion.identity) as GameObject;

        FishingBrush.transform.SetParent(Map.MapLayers[ActiveComponent.Model.CurrentData.CurDepth].BuildingsRoot);
	}

    void TryDeleteFishingBrush()
	{
        // Fishing is switched off even if no effect exists. FishingBrush is not reset, but Unity's
        // == treats a destroyed object as null, so the create method can spawn a new one.
        ActiveComponent.Model.Fishing = false;
        if (FishingBrush != null)
		{
            Object.DestroyImmediate(FishingBrush);
        }
	}
}
