/*
 * Extends the shop view for a side shop that takes an item in at its single input and sends a cat
 * out at its single output. When the model grabs an item, LockStartTickStats spawns a view for it,
 * and Update slides that view one unit up or down from the input and fades it out over
 * SimulationTimeScale seconds. For the output, NextRecalc decides whether the outgoing cat is
 * animated and RecalStartEndPos computes its path. LockStartTickStats then restarts the OutItem
 * sprite whenever the model can send, and TryMoveVisual moves it and fades it in. Hiding the view
 * destroys the item views; showing it again recomputes the output path.
 */
using System.Collections.Generic;
using UnityEngine;

// КОНТРОЛЛЕР ПРЕДСТАВЛЕНИЯ МАГАЗИНА

public class SIDE_SHOP_ViewController : SHOP_ViewController
{
    /// <summary>
    /// This sprite shows the outgoing cat; TryMoveVisual raises its alpha from 0 along the path.
    /// </summary>
    [SceneBind("OutItem")]
    public SpriteRenderer OutItem;

    SideShop sideShop;
    /// <summary>
    /// Velocity of the incoming item view; the outgoing cat uses elementVelociy instead.
    /// </summary>
    private Vector3 elementVelocity = Vector3.zero;
    /// <summary>
    /// Both output lists are cleared in NextRecalc and receive at most one point from
    /// RecalStartEndPos, so they hold zero or one entry.
    /// </summary>
    protected List<Vector3> _itemEndPosOut = new List<Vector3>();
    public List<Vector3> _itemStartPosOut = new List<Vector3>();

    private Vector3 elementVelociy = Vector3.zero;

    /// <summary>
    /// Seconds since the current incoming item view was created; LockStartTickStats resets it for
    /// each new item.
    /// </summary>
    float timer;

    SpriteRenderer item;


    private Vector3 _itemEndPos, _itemStartPos;
    private float _distance;
    /// <summary>
    /// While this is false, Update snaps the item to the input and makes it opaque, then sets it.
    /// </summary>
    public bool fixedStartPos;

    bool showOutItemMove;
    /// <summary>
    /// Copied from the model in LockStartTickStats. TryMoveVisual clears it when the cat reaches
    /// the end of its path.
    /// </summary>
    public bool CanSend;
    private float startTime;
    /// <summary>
    /// The 64-unit scale is computed from the first cat sprite only; later cats reuse it.
    /// </summary>
    bool catScale;
    /// <summary>
    /// When set, the next TryMoveVisual call resets position and alpha instead of moving.
    /// </summary>
    bool moveOutItemToStartPos;


    protected override void OnInit()
    {
        if (ActiveComponent.Controller.isInited && ActiveComponent.Controller.GameSceneActive)
        {
            // Side shops take their dialog from GetSideDialog rather than GetDialog.
            _dialog = ActiveComponent.Controller.GetSideDialog();
            _dialog.Enable();
        }
    }

    /// <summary>
    /// Обновляет направление движения объекта на входе в соответствии с поворотом здания
    /// </summary>
    private void UpdateMoveDirection()
    {
        if (sideShop == null) return;

        // The end is one unit above the input at angle 0 and one unit below at any other angle;
        // input (3,5) gives (3,6) or (3,4).
        _itemEndPos = Logic.GetWorldPosition(sideShop.inputs[0]);

        if (Building.Angle == 0) _itemEndPos.y += 1;
        else _itemEndPos.y -= 1;

        _itemStartPos = Logic.GetWorldPosition(sideShop.inputs[0]);

        _distance = Vector3.Distance(_itemStartPos, _itemEndPos);
        Vector3 _diff = _itemEndPos - _itemStartPos;

        // This velocity crosses that unit in SimulationTimeScale * WorkTime seconds. Update later
        // recomputes it without WorkTime.
        elementVelocity = _diff / (ActiveComponent.Model.SimulationTimeScale * Building.Data.WorkTime);

    }


    // Привязка модели Shop и представления SIDE_SHOP_ViewController.
    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);

        // sideShop is non-null only when the bound shop is a SideShop, and only then are the paths
        // computed.
        sideShop = shop as SideShop;

        if (sideShop != null)
        {
            UpdateMoveDirection();
            NextRecalc();
        }

    }

    /// <summary>
    /// Задаёт состояние подсветки в текущей точке
    /// </summary>
    /// <param name="visible">Состояние подсветки</param>
    /// <param name="point">Точка указателя</param>
    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);

        if (Building != null && Building.InsideBlueprintScheme)
        {
            _markersRoot.gameObject.SetActive(false);
        }
    }

    public override void SetVisualState(bool state)
    {
        // Every child SpriteRenderer is toggled together. When hiding, the layer's entry for the
        // grabbed item is removed, destroying its object if still alive, and this view's item is
        // destroyed.
        SpriteRenderer[] srs = GetComponentsInChildren<SpriteRenderer>();
        foreach (SpriteRenderer spr in srs)
        {
            spr.enabled = state;
        }

        NotHiddenForOptimization = state;
        if (!NotHiddenForOptimization)
        {
            if (sideShop.GrabbedItem != null && Map.MapLayers[sideShop.Coordinate.z].ItemObjects.ContainsKey(sideShop.GrabbedItem))
            {
                if (Map.MapLayers[sideShop.Coordinate.z].ItemObjects[sideShop.GrabbedItem] == null)
                {
                    Map.MapLayers[sideShop.Coordinate.z].ItemObjects.Remove(sideShop.GrabbedItem);
                }
                else
                {
                    DestroyImmediate(Map.MapLayers[sideShop.Coordinate.z].ItemObjects[sideShop.GrabbedItem].gameObject);
                    Map.MapLayers[sideShop.Coordinate.z].ItemObjects.Remove(sideShop.GrabbedItem);
                }
            }

            if (item != null)
                DestroyImmediate(item.gameObject);

            item = null;
        }

        if (state)
        {
            NextRecalc();
        }

    }

    // Метод пересчёта
    public void NextRecalc()
    {
        // The animation flag and path lists are reset before the checks, so any early return
        // leaves no outgoing animation. An animation needs OutItem and exactly one output that
        // lies on the map.
        showOutItemMove = false;

        _itemEndPosOut.Clear();
        _itemStartPosOut.Clear();

        if (OutItem == null) return;
        if (sideShop == null) return;
        if (sideShop.outputs == null) return;
        if (sideShop.outputs.Length != 1) return;
        if (!Logic.IsOnMap(sideShop.outputs[0])) return;


        if (sideShop.next == null)
        {
            // An empty cell after the output still gets an animated cat.
            showOutItemMove = true;
            RecalStartEndPos();
            return;
        }

        // Next buildings of these kinds get no outgoing animation; any other kind of neighbor
        // does.
        if (sideShop.next.IsSplitter || sideShop.next.IsTunnel() || sideShop.next.IsShop() || sideShop.next.IsCatOrigin() || sideShop.next.IsCraftingBuilding() || sideShop.next.IsDock || sideShop.next.IsTradePort || sideShop.next.IsManipulator || sideShop.next.IsML())
        {
            showOutItemMove = false;

            return;
        }

        showOutItemMove = true;

        RecalStartEndPos();
    }

    // Рассчитывает положения начальных и конечных точек движений
    private void RecalStartEndPos()
    {
        // Определение точек перемещения
        Vector3 _startPos = Logic.GetWorldPosition(sideShop.outputs[0]);

        // The start is one unit above the output at angle 0 and below it otherwise, plus
        // VerticalItemOffset for even angles. Angle 1 with output y 4 gives y 3 and no offset.
        if (Building.Angle == 0) _startPos.y += 1;
        else _startPos.y -= 1;

        // The end point is the output cell coordinate itself, converted to Vector3.
        Vector3 _endPos = sideShop.outputs[0];

        if (Building.Angle % 2 == 0) _startPos.y += ActiveComponent.Model.VerticalItemOffset;

        Vector3Int nextInput = Building.outputs[0];
        if (Logic.IsOnMap(nextInput))
        {

            Building _checkNextInputTransporter = Map.MapLayers[nextInput.z].Buildings[nextInput.x, nextInput.y];

            if (_checkNextInputTransporter != null)
            {
                // The end is raised by VerticalItemOffset unless the next building is a
                // transporter at an odd angle.
                if (!_checkNextInputTransporter.IsTransporter || _checkNextInputTransporter.Angle % 2 == 0)
                    _endPos.y += ActiveComponent.Model.VerticalItemOffset;
            }
        }


        _itemEndPosOut.Add(_endPos);
        _itemStartPosOut.Add(_startPos);

        // This velocity crosses from start to end in SimulationTimeScale seconds; z is zeroed so
        // motion stays in the plane.
        elementVelociy = (_endPos - _startPos) / ActiveComponent.Model.SimulationTimeScale;
        elementVelociy.z = 0f;
        OutItem.gameObject.SetActive(true);
        Color c = Color.white;
        c.a = 0;
        OutItem.color = c;

        OutItem.transform.position = _startPos;
    }

    public override void LockStartTickStats()
    {
        // ОБНОВЛЕНИЕ ПЕРЕМЕЩАЮЩЕГОСЯ ПРЕДМЕТА
        if (sideShop.GrabbedItem != null)
        {
            // A new view is made only when none exists; an existing view keeps animating.
            if (item == null)
            {
                // Сброс таймера для нового перемещающегося предмета
                timer = 0;

                // Если входное здание - транспортёр, сбрасываем его состояние захвата
                BuildingViewController _next = Map.MapLayers[sideShop.inputs[0].z].BuildingsObjects[sideShop.inputs[0].x, sideShop.inputs[0].y];
                if (_next != null && _next.IsTransporter)
                    (_next as TRANSPORTER_ViewController).DropLockStats();

                // The layer's own view of the grabbed item is destroyed so that only this
                // controller's view shows it.
                if (Map.MapLayers[sideShop.Coordinate.z].ItemObjects.ContainsKey(sideShop.GrabbedItem))
                    DestroyImmediate(Map.MapLayers[sideShop.Coordinate.z].ItemObjects[sideShop.GrabbedItem]);

                // Генерируем визуальное представление новой вещи
                item = Logic.GetItemViewWithoutPosition(sideShop.GrabbedItem);

                // Задаём позицию визуального представления вещи
                if (item != null)
                {
                    item.transform.position = (Vector3)sideShop.inputs[0];
                }
            }
        }
        else
        {
            if (item != null)
            {
                ClearItem();
            }
        }

        if (!NotHiddenForOptimization)
            return;

        if (sideShop == null) return;

        // ОБНОВЛЕНИЕ ВЫХОДНОГО ПРЕДМЕТА
        if (OutItem == null)
        {
            return;
        }

        // With no computed path, NextRecalc declined the animation, so OutItem is not touched.
        if (_itemStartPosOut.Count == 0)
        {
            return;
        }

        CanSend = sideShop.CanSend;
        OutItem.gameObject.transform.position = _itemStartPosOut[0];

        moveOutItemToStartPos = true;
        OutItem.enabled = CanSend;

        if (CanSend)
        {
            Color c = Color.white;
            c.a = 0;
            OutItem.color = c;

            OutItem.sprite = Logic.GenerateCatSprite(sideShop.SendCat, false);

            if (!catScale)
            {
                catScale = true;
                float width = (int)OutItem.sprite.rect.width;
                float height = (int)OutItem.sprite.rect.height;
                var max = 64f;
                OutItem.transform.localScale = new Vector3(max / width, max / height, 1);
            }

            OutItem.gameObject.SetActive(CanSend);
            OutItem.enabled = true;
            startTime = Time.time;
        }
    }

    public void ClearItem()
    {
        if (item != null)
            if (item.gameObject != null)
            {
                DestroyImmediate(item.gameObject);
                item = null;
            }
    }

    /// <summary>
    /// Переключает состояние видимости пунктирных маркеров.
    /// </summary>
    /// <param name="visible">Состояние</param>
    public override void SwitchMarkers(bool visible)
    {
        base.SwitchMarkers(visible);

        // Angle 0 maps to 1 (-90 degrees) and any other angle maps to 3 (-270 degrees), so the
        // output marker points one of two ways.
        int Angle = 0;
        if (Building == null)
            Angle = ActiveComponent.Controller.MapController.AngleState;
        else
            Angle = Building.Angle;

        if (Angle == 0)
            Angle = 1;
        else
            Angle = 3;

        outputMarkers[0].transform.eulerAngles = new Vector3(0, 0, -90 * Angle);

    }

    public override void ForceRedraw()
    {
        base.ForceRedraw();

        UpdateMoveDirection();
    }

    private void Update()
    {
        if (sideShop == null) return;

        if (!NotHiddenForOptimization)
        {
            ClearItem();
            return;
        }

        if (item != null)
        {
            // The item view is removed when either the output tile or the input tile reports a
            // false state.
            if (!Map.MapLayers[sideShop.outputs[0].z].GetTileState(sideShop.outputs[0]))
            {
                ClearItem();
                return;
            }

            if (!Map.MapLayers[sideShop.inputs[0].z].GetTileState(sideShop.inputs[0]))
            {
                ClearItem();
                return;
            }

            Transform _itemTr = item.gameObject.transform;

            timer += Time.deltaTime;


            if (!fixedStartPos)
            {
                _itemTr.position = sideShop.inputs[0];
                fixedStartPos = true;
                Color c = item.color;
                c.a = 1;
                item.color = c;
            }

            // For the first SimulationTimeScale seconds the item moves and fades. With scale 0.5
            // and timer 0.2, alpha is 0.6. After that it stays put with its last alpha.
            if (timer < ActiveComponent.Model.SimulationTimeScale)
            {

                Vector3 _diff = _itemEndPos - _itemStartPos;

                elementVelocity = _diff / (ActiveComponent.Model.SimulationTimeScale * 1);

                // A SimulationTimeScale of zero makes the float division give NaN or infinity,
                // which would corrupt the position, so velocity falls back to zero.
                if (float.IsNaN(elementVelocity.x) || float.IsNaN(elementVelocity.y) || float.IsNaN(elementVelocity.z)
                     || float.IsInfinity(elementVelocity.x) || float.IsInfinity(elementVelocity.y) || float.IsInfinity(elementVelocity.z))
                {
                    elementVelocity = Vector3.zero;
                }

                _itemTr.position += elementVelocity * Time.deltaTime;

                Color c = item.color;
                c.a = 1f - timer / ActiveComponent.Model.SimulationTimeScale;
                item.color = c;
            }
        }



        if (!showOutItemMove)
            return;

        TryMoveVisual();
    }

    private void LateUpdate()
    {
        // TryMoveVisual runs from both Update and LateUpdate. Each call derives position from
        // Time.time - startTime instead of adding a step, so a second call in the same frame lands
        // on the same point.
        if (!showOutItemMove)
            return;

        TryMoveVisual();
    }

    private void TryMoveVisual()
    {
        if (CanSend)
        {
            if (moveOutItemToStartPos)
            {
                moveOutItemToStartPos = false;
                OutItem.transform.position = _itemStartPosOut[0];
                Color c = Color.white;
                c.a = 0;
                OutItem.color = c;
            }
            else
            {
                // The move ends once less than 0.005 seconds remain, which clears CanSend. With
                // scale 1 and 0.25 seconds elapsed, the cat is a quarter of the way along with
                // alpha 0.25.
                if (ActiveComponent.Model.SimulationTimeScale - (Time.time - startTime) >= 0.005f)
                {
                    OutItem.transform.position = _itemStartPosOut[0] + elementVelociy * (Time.time - startTime);
                }
                else
                {
                    CanSend = false;
                    return;
                }

                Color c = Color.white;

                float _timer = Time.time - startTime;
                float _alpha = _timer / ActiveComponent.Model.SimulationTimeScale;

                c.a = _alpha;

                OutItem.color = c;
            }
        }
    }
}
