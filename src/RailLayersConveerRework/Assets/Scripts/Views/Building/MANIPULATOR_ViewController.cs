/*
 * Animates a building that carries one item from its first input cell to its first output cell.
 * LockStartTickStats creates the carried item view when the Manipulator model picks up an item and
 * plays the building animation once. Update then slides that view toward the output at a velocity
 * derived from the work time, freezes it while the model waits, and plays the animation backward
 * once when the model stops moving forward. AssociateWithBuilding must run first, because it
 * caches the endpoints, enables Update and sets sorting and timing. VisualUpdate and SetScale
 * choose, orient and size the sprite frames for the four angles.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MANIPULATOR_ViewController : BuildingViewController
{
    protected Manipulator manipulator;
    /// <summary>
    /// World positions of outputs[0] and inputs[0], refreshed in AssociateWithBuilding and
    /// ForceRedraw.
    /// </summary>
    Vector3 _itemEndPos;
    Vector3 _itemStartPos;
    float _distance;
    private float curProgress;

    /// <summary>
    /// View of the item currently carried; null when nothing is being carried.
    /// </summary>
    SpriteRenderer item;
    BuildingViewController grabView;
    /// <summary>
    /// Set once the carried item has been placed on the input cell in Update; nothing shown here
    /// sets it back to false.
    /// </summary>
    public bool fixedStartPos = false;

    /// <summary>
    /// Seconds since the current item was picked up; reset in LockStartTickStats and compared with
    /// the cycle duration in Update.
    /// </summary>
    float timer = 0;
    private ItemData animationplayedForItem;
    /// <summary>
    /// Makes the backward animation start only once per return; cleared when the item view is
    /// cleared or a new item is picked up.
    /// </summary>
    private bool wasBackward;

    private void Awake()
    {
        // Keeps Update from running until AssociateWithBuilding finds a Manipulator and enables
        // the component.
        this.enabled = false;
    }

    public override void Clear()
    {
        base.Clear();
        ClearItem();
    }

    public override void SetVisualState(bool state)
    {   
        foreach (var render in GetComponentsInChildren<SpriteRenderer>())
        {
            render.enabled = state;
        }
        NotHiddenForOptimization = state; 

        // When hidden, the manipulator's item is removed from the layer's ItemObjects map. Its
        // GameObject is destroyed if it still exists, or only the null entry is dropped, and the
        // carried view is destroyed as well.
        if (!NotHiddenForOptimization)
        {
             if (manipulator.Item != null)
            {
                if (Map.MapLayers[manipulator.Coordinate.z].ItemObjects.ContainsKey(manipulator.Item))
                    if (Map.MapLayers[manipulator.Coordinate.z].ItemObjects[manipulator.Item] == null)
                    {
                        Map.MapLayers[manipulator.Coordinate.z].ItemObjects.Remove(manipulator.Item);
                    }
                    else
                    {
                        DestroyImmediate(Map.MapLayers[manipulator.Coordinate.z].ItemObjects[manipulator.Item].gameObject);
                        Map.MapLayers[manipulator.Coordinate.z].ItemObjects.Remove(manipulator.Item);
                    }

            }

            if (item != null)
            {
                DestroyImmediate(item.gameObject);
            }
            item = null;
        }
    }

    public void ClearItem()
    {
        if (item != null && item.gameObject != null)
        {
            DestroyImmediate(item.gameObject); 
            item = null;
        }
        // Reset even when there is no item view, so the next return can replay the backward
        // animation.
        wasBackward = false;
    }

    public override void Init(BuildingData data, bool dummy = false)
    {
        base.Init();
        // Base Init is called without the data and dummy arguments; both are stored here after
        // scene binding instead.
        SceneBindContainer.BindObjects(this, transform);
        Dummy = dummy;
        _data = data;
    }
    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        manipulator = this.Building as Manipulator;
        // Non-manipulator buildings leave the component disabled and skip all the setup below.
        if (manipulator == null) return;
        _itemEndPos = Logic.GetWorldPosition(manipulator.outputs[0]);
        _itemStartPos = Logic.GetWorldPosition(manipulator.inputs[0]);

        _distance = Vector3.Distance(_itemStartPos, _itemEndPos);

        this.enabled = true;
        if (_sprite != null && building != null && !building.InsideBlueprintScheme)
        {
            // The layer name is OverBuildings plus the terrain height, clamped to 0. Sorting order
            // -y draws a building at y=1 (order -1) above one at y=3 (order -3).
            _sprite.sortingLayerName = "OverBuildings" + Mathf.Max(0, ActiveComponent.Model.CurrentData.HeightMap[building.Coordinate.z][building.Coordinate.x, building.Coordinate.y]).ToString();
            SetSortingOrder(-building.Coordinate.y);
        }

        RecalVelocityAndFps();

        // Blueprints redraw their frames with force, so scaling is reapplied even if nothing else
        // changed.
        if(building.Blueprint)
            VisualUpdate(_data, manipulator.Angle, true);

    }


     
    /// <summary>
    /// Divides the input-to-output offset by the cycle duration, SimulationTimeScale times
    /// (WorkTime + BonusWorkTime). For example, an offset of (2,0,0) with scale 0.5, work time 3
    /// and bonus 1 gives a duration of 2 and a velocity of (1,0,0) per second. The animation's full
    /// cycle is set to the same duration, so it lasts as long as the item's travel.
    /// </summary>
    public void RecalVelocityAndFps()
    {
        Vector3 vec = _itemEndPos - _itemStartPos;
        this.elementVelocity = vec / (ActiveComponent.Model.SimulationTimeScale * (manipulator.Data.WorkTime + manipulator.BonusWorkTime));
        Redraw();
        VisualUpdate(_data, manipulator.Angle, false);

        animatedSprite.SetFullCycleTime(ActiveComponent.Model.SimulationTimeScale * (manipulator.Data.WorkTime + manipulator.BonusWorkTime));
        ForceRedraw();
    }


    public virtual void VisualUpdate(BuildingData data, int angle, bool force = false)
    {
        TryUpdateBuildingWidth();
        // Even angles use the rotation-0 frames and odd angles the rotation-1 frames with width
        // and height swapped; angles 2 and 3 play those frames in reverse order.
        if (angle % 2 == 0)
        {
            if (angle == 0)
                animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(data.Id, angle), data.VisualWidth, data.VisualHeight);
            else
            {
                var arr = Logic.GetBuildingsSpriteWithRotation(data.Id, 0);
                // Reverses a copy, leaving the array returned by GetBuildingsSpriteWithRotation in
                // its original order.
                var awesomeList = new Sprite[arr.Length];
                Array.Copy(arr, awesomeList, arr.Length);
                Array.Reverse(awesomeList);
                animatedSprite.SetSprites(awesomeList, data.VisualWidth, data.VisualHeight);
            }
            _sprite.transform.localPosition = new Vector3(0, 0.5f, 0);
        }
        else
        {
            if (angle == 1)
                animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(data.Id, angle), data.VisualHeight, data.VisualWidth);
            else
            {
                var arr = Logic.GetBuildingsSpriteWithRotation(data.Id, 1);
                var awesomeList = new Sprite[arr.Length];
                Array.Copy(arr, awesomeList, arr.Length);
                Array.Reverse(awesomeList);
                animatedSprite.SetSprites(awesomeList, data.VisualHeight, data.VisualWidth);
            }

            _sprite.transform.localPosition = new Vector3(-0.5f, 0, 0);
        }

        // SetScale overwrites the local position set above whenever it gets past its early exits.
        SetScale(force);
    }


    protected override void SetScale(bool force = false)
    {
        if (_sprite == null) return;
        if (_sprite.sprite == null) return;
        if (_data == null) return;
        TryUpdateBuildingWidth();
        if (!force)//скейлинг применяем тогда, когда предыдущий спрайт и текущий отличаются
        {
            if ((lastScale - _sprite.transform.localScale).magnitude < 0.01
                && lastWidth == _data.VisualWidth
                && lastHeight == _data.VisualHeight
                && lastScaledSpriteName == _sprite.sprite.name)
                return;
        }

        lastWidth = _data.VisualWidth;
        lastHeight = _data.VisualHeight;

        // Scale maps the sprite's pixel rect to 64 pixels per cell: a 128x64 sprite with visual
        // size 2x1 at an even angle gets a scale of (1,1,1).
        float width = (int)_sprite.sprite.rect.width;
        float height = (int)_sprite.sprite.rect.height;

        float spriteSize = 64;

        // Placed buildings use their own angle; a preview without a building uses the brush's
        // AngleState.
        int angle = 0;
        if (Building != null)
        {
            angle = Building.Angle;
        }
        else
        {
            angle = ActiveComponent.Controller.MapController.AngleState;
        }


        // Half the extra visual height shifts the sprite: VisualHeight 2 and Height 1 give an
        // offset of 0.5 on y at even angles and -0.5 on x at odd ones.
        float offset = _data.VisualHeight - _data.Height;
        offset /= 2;

        if (angle % 2 == 0)
        {
            _sprite.transform.localScale = new Vector3(spriteSize / width * _data.VisualWidth, spriteSize / height * _data.VisualHeight, 1);
            _sprite.transform.localPosition = new Vector3(0, offset, 0);
        }
        else
        {
            offset *= (-1);
            _sprite.transform.localScale = new Vector3(spriteSize / width * _data.VisualHeight, spriteSize / height * _data.VisualWidth, 1);
            _sprite.transform.localPosition = new Vector3(offset, 0, 0);
        }

        // Remembered so the next unforced call can skip the work when nothing differs.
        lastScale = _sprite.transform.localScale;
        lastScaledSpriteName = _sprite.sprite.name;
    }


    public override void ForceRedraw()
    {
        base.ForceRedraw();

        // Without a manipulator only the base redraw runs; otherwise the endpoints are recomputed,
        // the frames are reapplied with force and the cycle time is reset.
        if (manipulator == null) return;
        _itemEndPos = Logic.GetWorldPosition(manipulator.outputs[0]);
        _itemStartPos = Logic.GetWorldPosition(manipulator.inputs[0]);
        VisualUpdate(_data, manipulator.Angle, true);

        animatedSprite.SetFullCycleTime(ActiveComponent.Model.SimulationTimeScale * (manipulator.Data.WorkTime + manipulator.BonusWorkTime));


        if (this.Building.IsCatManipulator)
        {
            ActiveComponent.Controller.Tooltip.RedrawDefaultTooltipWithText(this.Building.GetTooltipName());
        }
    }

    public override void Tick()
    {
    }

    public override void OnItemsReceived(List<ItemData> items)
    {

    }

    protected virtual void SetItemScale()
    {
        if (item == null) return;
        if (item.sprite == null) return;
        if (_data == null) return;

        float width = (int)item.sprite.rect.width;
        float height = (int)item.sprite.rect.height;

        float spriteSize = 64;

        _sprite.transform.localScale = new Vector3(spriteSize / width, spriteSize / height, 1);
    }

    public override void OnItemGone(ItemData item)
    {
        // Losing the item clears both the base view state and the carried item view.
        Clear();
    }
    public override void Refresh()
    {
        Redraw();
    }

    protected override void Redraw()
    {
        // Only the brush preview is redrawn here: with no manipulator, and when this GameObject is
        // the brush, it takes the map controller's current data and angle.
        if (manipulator == null)
        {
            if (ActiveComponent.Controller.MapController.CurrentData != null)
            {
                if (ActiveComponent.Controller.MapController.Brush != null)
                {
                    if (this.gameObject == ActiveComponent.Controller.MapController.Brush.gameObject)
                    {
                        this._data = ActiveComponent.Controller.MapController.CurrentData;
                        VisualUpdate(_data, ActiveComponent.Controller.MapController.AngleState);
                    }
                }
            }
        }
    }

    public override void LockStartTickStats()
    {
        if (!NotHiddenForOptimization)
            return;//фикс на сохранение предприятий, стоящих на паузе, до выхода в меню
        if (ActiveComponent.Model.DestroyingScene)
        {//фикс на падающие элементы в гостях, так как контроллер последним очищает состояние
            return;
        }
        if (manipulator.Item != null)
        {
            // Runs once per pick-up, when the model holds an item but no view has been created for
            // it yet.
            if (item == null)
            {
                timer = 0;
                wasBackward = false;

                grabView = Map.MapLayers[manipulator.inputs[0].z].BuildingsObjects[manipulator.inputs[0].x, manipulator.inputs[0].y];
                if (grabView != null)
                {
                    // A transporter view at the input cell gets DropLockStats called before the
                    // item view is built.
                    if (grabView.IsTransporter)
                    {
                        (grabView as TRANSPORTER_ViewController).DropLockStats();
                    }
                }
                // Any view already registered for this item on the manipulator's layer is
                // destroyed before a new view is made.
                if (Map.MapLayers[manipulator.Coordinate.z].ItemObjects.ContainsKey(manipulator.Item))
                {
                    DestroyImmediate(Map.MapLayers[manipulator.Coordinate.z].ItemObjects[manipulator.Item]);
                }
                // The item is moved onto the manipulator's layer before its view is created.
                manipulator.Item.Coordinate.z = manipulator.Coordinate.z;
                item = Logic.GetItemViewWithoutPosition(manipulator.Item);

                if (item != null)
                {
                    item.transform.position = (Vector3)manipulator.inputs[0];
                }

                animatedSprite.enabled = true;
                // The building animation plays once for each pick-up.
                animatedSprite.PlayOnce(true);
            }
        }
        else
        {
            // The model no longer holds an item, so a leftover view is removed.
            if (item != null)
            {
                ClearItem();
            }
        }
    }

    /// <summary>
    /// World units per second that the item moves; recomputed in RecalVelocityAndFps and on every
    /// forward frame in Update.
    /// </summary>
    Vector3 elementVelocity = Vector3.zero;
    private void Update()
    {
        if (manipulator == null)
        {
            return;
        }

        if (!NotHiddenForOptimization)
        {
            // Hidden views drop their item view on every frame.
            ClearItem();
            return;
        }

        if (item != null)
        {
            //Если под входным складом нет тайла
            if (!Map.MapLayers[manipulator.outputs[0].z].GetTileState(manipulator.outputs[0]))
            {
                ClearItem();
                return;
            }

            if (!Map.MapLayers[manipulator.inputs[0].z].GetTileState(manipulator.inputs[0]))
            {
                ClearItem();
                return;
            }

            // While the model waits, the animation stops and the item stays where it is.
            if (manipulator.Waiting)
            {
                animatedSprite.Stop();
                return;
            }


            var itemTrans = item.gameObject.transform;
            timer += Time.deltaTime;
            if (!fixedStartPos)
            {
                // The item is snapped to the input cell only on the first frame where
                // fixedStartPos is still false.
                itemTrans.position = manipulator.inputs[0];
                fixedStartPos = true;
            }

            if (manipulator.Forward)
            {
                animatedSprite.enabled = true;
                // The item moves only until timer reaches the cycle duration; after that it stays
                // where it ended. Because velocity is recomputed each frame, changes to time scale
                // or bonus take effect during the move.
                if (timer < ActiveComponent.Model.SimulationTimeScale * (manipulator.Data.WorkTime + manipulator.BonusWorkTime))
                {
                    Vector3 vec = _itemEndPos - _itemStartPos;
                    this.elementVelocity = vec / (ActiveComponent.Model.SimulationTimeScale * (manipulator.Data.WorkTime + manipulator.BonusWorkTime));

                    // A zero cycle duration makes each component NaN (zero offset) or infinite;
                    // either way velocity becomes zero and the item does not move.
                    if (float.IsNaN(elementVelocity.x) || float.IsNaN(elementVelocity.y) || float.IsNaN(elementVelocity.z) || float.IsInfinity(elementVelocity.x) || float.IsInfinity(elementVelocity.y) || float.IsInfinity(elementVelocity.z))
                    {
                        elementVelocity = Vector3.zero;
                    }

                    itemTrans.position += elementVelocity * Time.deltaTime;
                    return;
                }
            }
            else
            {
                // The backward animation starts once per return; wasBackward blocks replays on
                // later frames.
                if (!wasBackward)
                {
                    wasBackward = true;
                    animatedSprite.enabled = true;
                    animatedSprite.PlayOnceBackward(true, false);
                }
            }
        }
        else if (!manipulator.Waiting && !manipulator.Forward && !wasBackward)
        {
            // With no item, a manipulator that is neither waiting nor moving forward also plays
            // the backward animation once.
            wasBackward = true;
            animatedSprite.enabled = true;
            animatedSprite.PlayOnceBackward(true, false);
        }
    }
}
