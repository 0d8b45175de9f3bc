/*
 * Drives the on-map visuals of a crafting building. It picks the building's sprite or animated
 * frames from its id, state and angle, and toggles the work effect or animation while crafting.
 * When markers are on it shows a coloured efficiency label, and it animates the single output item
 * sliding toward the output cell. Tick reads the event flags the simulation leaves on Building,
 * passes each to its handler, and each handler ends in Redraw. NextRecalc decides whether the
 * slide is shown and fills the start and end positions. LockStartTickStats arms the slide each
 * tick, and TryMoveVisual reads those positions every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class CraftBuildingViewController : BuildingViewController
{
    /// <summary>
    /// Sprite of the item being sent out, moved from _itemStartPos[0] toward the output cell and
    /// faded in by TryMoveVisual.
    /// </summary>
    [SceneBind("OutItem")]
    public SpriteRenderer OutItem;

    /// <summary>
    /// Badge behind the efficiency label, shown only while markers are visible and at least one
    /// receipt involves a biome.
    /// </summary>
    [SceneBind("Efficiency")]
    public SpriteRenderer Efficiency;

    [SceneBind("Efficiency/EffText")]
    public TMP_Text EffText;

    protected CraftBuilding _craftBuilding;
    /// <summary>
    /// Generic work effect created in AssociateWithBuilding for non-blueprint buildings without an
    /// animated sprite; Redraw shows it only while crafting.
    /// </summary>
    protected SpriteRenderer workFx;

    /// <summary>
    /// Set by NextRecalc when exactly one on-map output leads to a building that allows the slide;
    /// gates Update and LateUpdate.
    /// </summary>
    bool showOutItemMove;
    /// <summary>
    /// Copied from the building in LockStartTickStats; TryMoveVisual clears it once the slide has
    /// run for the tick's duration.
    /// </summary>
    public bool CanSend;
    /// <summary>
    /// Time.time when the current slide began, used for both position and alpha.
    /// </summary>
    float startTime;
    /// <summary>
    /// Makes the next TryMoveVisual call snap the item back to its start and hide it instead of
    /// advancing it.
    /// </summary>
    bool moveOutItemToStartPos;

    Vector3 defaultScale = Vector3.one;
    /// <summary>
    /// These lists hold at most one position each, filled by RecalStartEndPos and emptied by
    /// NextRecalc.
    /// </summary>
    protected List<Vector3> _itemEndPos = new List<Vector3>();
    public List<Vector3> _itemStartPos = new List<Vector3>();
    /// <summary>
    /// Displacement per second of Time.time, so that after SimulationTimeScale seconds the item has
    /// travelled from start to end.
    /// </summary>
    Vector3 elementVelociy = Vector3.zero;
    /// <summary>
    /// Key of the sprite last rescaled, so the 64-unit rescale runs only when the item or its
    /// quality changes.
    /// </summary>
    string lastItemSprite = string.Empty;

    /// <summary>
    /// Prepares the view from building data alone, before any Building is associated: it binds
    /// scene children, hides the output item and badge, and loads state-0 frames at angle 0.
    /// </summary>
    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init();
        SceneBindContainer.BindObjects(this, transform);
        Dummy = dummy;
        _data = data;
        if (OutItem != null)
        {
            OutItem.gameObject.SetActive(false);
        }
        Redraw();
        if (animatedSprite != null)
        {
            string spriteKey = data.Id;
            // Multi-state buildings keep sprites per state under a suffixed key; state 0 is used
            // because there is no live Building yet, so the id gets "_0" appended.
            if (data.CanHaveMoreThanOneState()) { spriteKey += "_0"; }
            animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(spriteKey, 0, false), _data.Width, _data.Height, 0, false, false);
            animatedSprite.SetFullCycleTime(1.3333f);
        }
        else
        {
            string spriteKey = data.Id;
            if (data.CanHaveMoreThanOneState()) { spriteKey += "_0"; }
            Logic.GetBuildingsSpriteWithRotation(spriteKey, 0, false);
        }
        if (Efficiency != null)
        {
            Efficiency.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Fills the efficiency label. Receipts and input count come from the associated building, or
    /// from the map controller's current selection when previewing without one.
    /// </summary>
    public override void SwitchMarkers(bool visible)
    {
        base.SwitchMarkers(visible);
        if (Efficiency == null) { return; }

        Efficiency.gameObject.SetActive(visible);
        if (!visible) { return; }

        int inputCount = 0;
        List<Receipt> receipts = null;
        if (Building != null)
        {
            var craftBuilding = Building as CraftBuilding;
            // A building without receipts has nothing to rate, so the badge just shown is hidden
            // again.
            if (craftBuilding.Receipts == null) { Efficiency.gameObject.SetActive(false); return; }
            inputCount = craftBuilding.inputs.Length;
            receipts = craftBuilding.Receipts;
        }
        else
        {
            var mapController = ActiveComponent.Controller.MapController;
            if (mapController.CurrentData == null) { return; }
            if (mapController.CurReceipts == null) { return; }
            if (mapController.Inputs != null)
            {
                inputCount = mapController.Inputs.Length;
            }
            receipts = mapController.CurReceipts;
        }

        // Efficiency only matters when a receipt is tied to a biome; otherwise the badge is
        // hidden.
        if (!Logic.AtLeastOneRecieptHasBiom(receipts))
        {
            Efficiency.gameObject.SetActive(false);
            return;
        }

        // Colour comes from the ratio of LastInputValue to the input count: 0.9 and up is
        // GOOD_DATA, 0.5 FINE_DATA, 0.25 OK_DATA, lower stays HEAT_HOT. The ratio is capped at 1
        // only after the colour is chosen.
        string colorKey = "HEAT_HOT";
        float efficiency = LastInputValue / inputCount;
        if (efficiency >= 0.9f) colorKey = "GOOD_DATA";
        else if (efficiency >= 0.5f) colorKey = "FINE_DATA";
        else if (efficiency >= 0.25f) colorKey = "OK_DATA";
        efficiency = Mathf.Min(1f, efficiency);

        // The tile counts as perfect when scaling every receipt time by the efficiency and
        // rounding gives back that time. For example, 0.999 times 10 rounds to 10 and is perfect,
        // while 0.9 gives 9 and is not.
        bool perfect = true;
        foreach (Receipt receipt in receipts)
        {
            if (Mathf.RoundToInt(receipt.Time * efficiency) != receipt.Time)
            {
                perfect = false;
                break;
            }
        }
        if (perfect)
        {
            EffText.text = Logic.ColorTransform(colorKey, Localization.TextResources.GetString("PERFECT_TILE_EFFICIENCY", true));
            return;
        }

        // Builds two decimals from hundredths of a percent: 0.8765 gives 8765, shown as 87.65%,
        // and 0.805 gives 8050, shown as 80.50%.
        int percent = Mathf.RoundToInt(efficiency * 10000f);
        EffText.text = Logic.ColorTransform(colorKey, (percent / 100).ToString() + "." + (percent % 100).ToString("00") + "%");
    }

    /// <summary>
    /// Detaches from the craft building and rewinds the animation to its first frame so the view
    /// starts idle.
    /// </summary>
    public override void Clear()
    {
        base.Clear();
        _craftBuilding = null;
        if (animatedSprite != null)
        {
            animatedSprite.Stop();
            animatedSprite.SetFirstFrame();
        }
    }

    /// <summary>
    /// Does nothing while hidden for optimization or while no building is associated.
    /// </summary>
    public override void Tick()
    {
        if (!NotHiddenForOptimization) { return; }
        if (Building == null) { return; }

        if (Building.PocketRef.PocketUpdated)
        {
            // The flag is cleared before the event fires, so each pocket update is reported once.
            Building.PocketRef.PocketUpdated = false;
            Building.PocketRef.OnPocketUpdated.Invoke();
        }
        if (Building.ItemGone != null) { OnItemGone(Building.ItemGone); }
        if (Building.ItemsReceived.Count > 0) { OnItemsReceived(Building.ItemsReceived); }
        // An empty string means no craft event this tick.
        if (Building.ItemCrafted != string.Empty) { OnItemCrafted(Building.ItemCrafted); }
        if (Building.CraftStarted != string.Empty) { OnCraftStarted(Building.CraftStarted); }
        if (Building.Destroyed) { OnBuildingDestroy(); }
        Redraw();
    }

    /// <summary>
    /// Binds the view to a live building, or to none, and rebuilds the sorting layer, sprite or
    /// animation, the work effect and the output slide.
    /// </summary>
    public override void AssociateWithBuilding(Building building)
    {
        Building = building;
        InitedWithBuilding = Building != null;
        Refresh();
        // Markers start hidden on every association.
        SwitchMarkers(false);
        if (building == null) { return; }

        _craftBuilding = Building as CraftBuilding;
        _sprite.transform.localScale = defaultScale;
        if (!building.InsideBlueprintScheme)
        {
            // The layer name is "Buildings" plus the height-map value at the building's cell, so
            // buildings at different heights sort in separate layers; it is skipped inside
            // blueprint schemes.
            _sprite.sortingLayerName = "Buildings" + ActiveComponent.Model.CurrentData.HeightMap[building.Coordinate.z][building.Coordinate.x, building.Coordinate.y].ToString();
        }

        if (animatedSprite == null)
        {
            string spriteKey = building.Data.Id;
            if (building.Data.CanHaveMoreThanOneState())
            {
                spriteKey = spriteKey + "_" + building.BuildingState.ToString();
            }
            Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(spriteKey, building.Angle, building.Blueprint);
            // A sprite set with more than one frame means the building is animated, so an
            // AnimatedSprite is added on demand; a single frame stays static.
            if (sprites != null && sprites.Length > 1)
            {
                animatedSprite = _sprite.gameObject.AddComponent<AnimatedSprite>();
                _sprite.sprite = sprites[0];
            }
        }

        // Static non-blueprint buildings get the work effect instead of an animation, parented to
        // this view so it moves with it.
        if (animatedSprite == null && !Building.Blueprint)
        {
            workFx = Instantiate(Resources.Load<GameObject>("FX/WorkFX"), gameObject.transform.position, Quaternion.identity).GetComponent<SpriteRenderer>();
            workFx.transform.SetParent(transform);
        }
        else
        {
            string spriteKey = building.Data.Id;
            if (building.Data.CanHaveMoreThanOneState())
            {
                spriteKey = spriteKey + "_" + building.BuildingState.ToString();
            }
            if (!building.InsideBlueprintScheme)
            {
                _sprite.gameObject.isStatic = true;
                _sprite.sortingOrder = 5;
                _sprite.sortingLayerName = "Buildings" + ActiveComponent.Model.CurrentData.HeightMap[building.Coordinate.z][building.Coordinate.x, building.Coordinate.y].ToString();
            }
            Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(spriteKey, building.Angle, building.Blueprint);
            TryUpdateBuildingWidth();
            if (animatedSprite != null)
            {
                animatedSprite.SetSprites(sprites, building.Data.VisualWidth, building.Data.VisualHeight, 0, false, false);
                animatedSprite.SetFullCycleTime(1.3333f);
            }
            else
            {
                _sprite.sprite = sprites[0];
            }
        }

        NextRecalc();
        Redraw();
        SetScale(true);
        if (Efficiency != null)
        {
            Efficiency.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Destroys the loose item objects the current layer still holds for each received item, then
    /// lets the base handler run.
    /// </summary>
    public override void OnItemsReceived(List<ItemData> items)
    {
        foreach (ItemData item in items)
        {
            if (Map.CurLayer.ItemObjects.ContainsKey(item))
            {
                DestroyImmediate(Map.CurLayer.ItemObjects[item]);
                Map.CurLayer.ItemObjects.Remove(item);
            }
        }
        base.OnItemsReceived(items);
        Redraw();
    }

    public override void OnCraftStarted(string itemType)
    {
        base.OnCraftStarted(itemType);
        Redraw();
    }

    public override void OnItemCrafted(string itemType)
    {
        base.OnItemCrafted(itemType);
        Redraw();
    }

    /// <summary>
    /// Reloads frames for the building's current state and angle and, for animated buildings,
    /// recomputes the slide. Markers are reapplied if they are visible.
    /// </summary>
    public override void ForceRedraw()
    {
        base.ForceRedraw();
        if (Building != null)
        {
            if (animatedSprite != null)
            {
                string spriteKey = Building.Data.Id;
                if (Building.Data.CanHaveMoreThanOneState())
                {
                    spriteKey = spriteKey + "_" + Building.BuildingState.ToString();
                }
                Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(spriteKey, Building.Angle, Building.Blueprint);
                animatedSprite.SetSprites(sprites, Building.Data.Width, Building.Data.Height, 0, false, false);
                animatedSprite.SetFullCycleTime(1.3333f);
                NextRecalc();
            }
            else
            {
                // Static buildings use the plain id without a state suffix here and show the first
                // frame.
                Sprite[] sprites = Logic.GetBuildingsSpriteWithRotation(Building.Data.Id, Building.Angle, Building.Blueprint);
                _sprite.sprite = sprites[0];
            }
        }
        Redraw();
        SetScale(false);
        if (curVisible)
        {
            SwitchMarkers(curVisible);
        }
    }

    /// <summary>
    /// Resets the slide, then enables it only if all of these hold: exactly one output, that cell
    /// is on the map and holds a building, and the building is none of the listed kinds.
    /// </summary>
    public override void NextRecalc()
    {
        showOutItemMove = false;
        _itemEndPos.Clear();
        _itemStartPos.Clear();
        if (OutItem == null) { return; }
        if (_craftBuilding == null) { return; }
        if (_craftBuilding.outputs == null) { return; }
        if (_craftBuilding.outputs.Length != 1) { return; }
        if (!Logic.IsOnMap(_craftBuilding.outputs[0])) { return; }

        Vector3Int output = _craftBuilding.outputs[0];
        Building target = Map.MapLayers[output.z].Buildings[output.x, output.y];
        if (target == null)
        {
            showOutItemMove = false;
            return;
        }
        if (target.IsSplitter || target.IsTunnel() || target.IsShop() || target.IsCatOrigin() || target.IsCraftingBuilding()
            || target.IsDock || target.IsTradePort || target.IsManipulator || target.IsML())
        {
            showOutItemMove = false;
            return;
        }
        showOutItemMove = true;
        RecalStartEndPos();
    }

    /// <summary>
    /// The output neighbour can differ after moving, so the slide is recomputed.
    /// </summary>
    public override void ForceRedrawAfterRelocation()
    {
        base.ForceRedrawAfterRelocation();
        NextRecalc();
    }

    /// <summary>
    /// The slide starts at the output cell's neighbour against the facing and ends one world unit
    /// from there toward the output cell. For example, output (5,3) at angle 0 starts at (4,3).
    /// </summary>
    private void RecalStartEndPos()
    {
        Vector3Int startCell = _craftBuilding.outputs[0];
        switch (_craftBuilding.Angle)
        {
            case 0: startCell.x -= 1; break;
            case 1: startCell.y += 1; break;
            case 2: startCell.x += 1; break;
            case 3: startCell.y -= 1; break;
        }
        Vector3 startPos = Logic.GetWorldPosition(startCell);
        Vector3 endPos = startPos + (Logic.GetWorldPosition(_craftBuilding.outputs[0]) - startPos).normalized;
        // Even angles lift the start by VerticalItemOffset; the end is lifted unless the target is
        // a transporter at an odd angle.
        if (Building.Angle % 2 == 0)
        {
            startPos.y += ActiveComponent.Model.VerticalItemOffset;
        }
        Vector3Int output = Building.outputs[0];
        if (Logic.IsOnMap(output))
        {
            Building target = Map.MapLayers[output.z].Buildings[output.x, output.y];
            if (target != null && (!target.IsTransporter || target.Angle % 2 == 0))
            {
                endPos.y += ActiveComponent.Model.VerticalItemOffset;
            }
        }
        _itemEndPos.Add(endPos);
        _itemStartPos.Add(startPos);
        // Dividing by SimulationTimeScale makes the item cover the whole path in one tick; z is
        // zeroed so its depth does not change while moving.
        elementVelociy = (endPos - startPos) / ActiveComponent.Model.SimulationTimeScale;
        elementVelociy.z = 0f;
        OutItem.gameObject.SetActive(true);
        // The item starts transparent at the start position, and TryMoveVisual fades it in.
        Color color = Color.white;
        color.a = 0f;
        OutItem.color = color;
        OutItem.transform.position = startPos;
    }

    /// <summary>
    /// Toggles every child renderer and text and sets NotHiddenForOptimization, which Tick and
    /// LockStartTickStats check before doing anything; on reshow the slide positions are rebuilt.
    /// </summary>
    public override void SetVisualState(bool state)
    {
        foreach (SpriteRenderer spriteRenderer in GetComponentsInChildren<SpriteRenderer>())
        {
            spriteRenderer.enabled = state;
        }
        foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>())
        {
            text.enabled = state;
        }
        NotHiddenForOptimization = state;
        if (state)
        {
            NextRecalc();
        }
    }

    /// <summary>
    /// Arms the slide for a new tick: copies CanSend and resets the item to its start. If something
    /// is sent, it also loads the item sprite, makes it transparent and records startTime.
    /// </summary>
    public override void LockStartTickStats()
    {
        if (!NotHiddenForOptimization) { return; }
        if (_craftBuilding == null) { return; }
        if (OutItem == null) { return; }
        if (_itemStartPos.Count == 0) { return; }

        CanSend = _craftBuilding.CanSend;
        OutItem.gameObject.transform.position = _itemStartPos[0];
        moveOutItemToStartPos = true;
        OutItem.enabled = CanSend;
        if (CanSend)
        {
            Color color = Color.white;
            color.a = 0f;
            OutItem.color = color;
            OutItem.sprite = Logic.GetItemSprite(_craftBuilding.SendItemKey, _craftBuilding.SendItemQuality);
            string spriteKey = _craftBuilding.SendItemKey + "_" + _craftBuilding.SendItemQuality.ToString();
            if (lastItemSprite != spriteKey)
            {
                // Scales the sprite so its pixel rect spans 64 units on each axis; for example, a
                // 32x16 sprite gets scale (2, 4).
                float width = (int)OutItem.sprite.rect.width;
                float height = (int)OutItem.sprite.rect.height;
                float targetSize = 64f;
                OutItem.transform.localScale = new Vector3(targetSize / width, targetSize / height, 1f);
                lastItemSprite = spriteKey;
            }
            OutItem.gameObject.SetActive(CanSend);
            OutItem.enabled = true;
            startTime = Time.time;
        }
    }

    /// <summary>
    /// Shows the work effect and plays the animation while a craft is in progress or finished this
    /// tick. Clustered buildings animate only once ClusterId is not -1.
    /// </summary>
    protected override void Redraw()
    {
        if (!acEnabled) { return; }

        if (_craftBuilding != null)
        {
            bool working = _craftBuilding.CraftInProgress || _craftBuilding.FinishedWorkingThisTick;
            if (workFx != null)
            {
                workFx.gameObject.SetActive(working);
                // The effect renders only when this view sits under the buildings root of the
                // depth currently shown.
                workFx.enabled = gameObject.transform.parent == ActiveComponent.Controller.MapController.BuildingsRoots[ActiveComponent.Model.CurrentData.CurDepth];
            }
            if (animatedSprite != null)
            {
                if (working && (!_craftBuilding.Data.Cluster || _craftBuilding.ClusterId != -1))
                {
                    animatedSprite.enabled = true;
                    animatedSprite.PlayLoop();
                }
                else
                {
                    animatedSprite.Stop();
                }
            }
        }

        var controller = ActiveComponent.Controller;
        // Static views, and animated views previewing with no Building, take their sprite from the
        // building or from the map controller's selection.
        if (animatedSprite == null || (controller.isInited && controller.MapController.CurrentData != null && Building == null))
        {
            if (_sprite == null) { return; }

            if (Building != null)
            {
                string spriteKey = Building.Data.Id;
                if (Building.Data.CanHaveMoreThanOneState())
                {
                    spriteKey = spriteKey + "_" + Building.BuildingState.ToString();
                }
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(spriteKey, Building.Angle, null);
                _sprite.sortingOrder = 5;
                SetScale(false);
                return;
            }
            // In a preview without a building, the selected data is drawn at state 0 with the
            // controller's AngleState.
            if (controller.isInited && controller.MapController.CurrentData != null)
            {
                string spriteKey = controller.MapController.CurrentData.Id;
                if (controller.MapController.CurrentData.CanHaveMoreThanOneState())
                {
                    spriteKey += "_0";
                }
                _sprite.sprite = Logic.GetBuildingSpriteWithRotation(spriteKey, controller.MapController.AngleState, null);
                SetScale(false);
            }
        }
    }

    private void LateUpdate()
    {
        if (!showOutItemMove) { return; }
        TryMoveVisual();
    }

    /// <summary>
    /// Update runs before LateUpdate, so in the frame after a tick is armed, Update snaps the item
    /// to its start and LateUpdate already advances it.
    /// </summary>
    private void Update()
    {
        if (!showOutItemMove) { return; }
        TryMoveVisual();
    }

    /// <summary>
    /// Moves the item linearly and fades alpha from 0 to 1 over SimulationTimeScale seconds. With a
    /// scale of 0.5 and 0.25 s elapsed, the item is halfway with alpha 0.5.
    /// </summary>
    private void TryMoveVisual()
    {
        if (!CanSend) { return; }

        if (moveOutItemToStartPos)
        {
            moveOutItemToStartPos = false;
            OutItem.transform.position = _itemStartPos[0];
            Color hidden = Color.white;
            hidden.a = 0f;
            OutItem.color = hidden;
            return;
        }

        float elapsed = Time.time - startTime;
        // Within 0.005 s of the tick's end CanSend is cleared, which freezes the item where it is
        // until LockStartTickStats arms it again.
        if (ActiveComponent.Model.SimulationTimeScale - elapsed >= 0.005f)
        {
            OutItem.transform.position = _itemStartPos[0] + elementVelociy * elapsed;
        }
        else
        {
            CanSend = false;
            return;
        }

        Color color = Color.white;
        color.a = (Time.time - startTime) / ActiveComponent.Model.SimulationTimeScale;
        OutItem.color = color;
    }
}
