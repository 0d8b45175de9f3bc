/*
 * Turns pointer events on a UI rect into CLICK and HOVER states and maps the mouse position into
 * coordinates relative to that rect. Init, run from Start, registers the states and caches the
 * rect's world corners. Update advances the states every frame, and TileAccepted is true while a
 * press has just started.
 */
using UnityEngine;
using UnityEngine.EventSystems;



public class MapInputPC : MapInput, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    private Vector3[] worldCorners;


    public void OnPointerUp(PointerEventData eventData)
    {
        SetState("CLICK", false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        SetState("CLICK", true);
    }



    public void OnPointerEnter(PointerEventData pointerEventData)
    {
        SetState("HOVER", true);
    }

    public void OnPointerExit(PointerEventData pointerEventData)
    {
        SetState("HOVER", false);
    }


    public override bool TileAccepted()
    {
        return IsStateStart("CLICK");
    }


    private void Start()
    {
        Init();
    }


    public override void Init()
    {
        base.Init();


        AddState("CLICK");
        AddState("HOVER");

        // The corners are cached once, so moving or resizing the rect after Init does not change
        // the mapping.
        worldCorners = Helper.GetWorldCorners(transform.GetComponent<RectTransform>());
    }



    public Pair<float, float> GetCurMouseCoords()
    {
        Vector3 coords = Vector3.zero;
        coords.Set(Input.mousePosition.x, Input.mousePosition.y, 0);
        coords = Camera.main.ScreenToWorldPoint(coords);

        // tx runs from worldCorners[1].x across to worldCorners[2].x, and ty runs downward from
        // worldCorners[1].y to worldCorners[0].y, each clamped to 0..1. A point a quarter across
        // and halfway down gives (0.25, 0.5).
        float tx = Mathf.Min(1, Mathf.Max(0, (coords.x - worldCorners[1].x) / (worldCorners[2].x - worldCorners[1].x)));
        float ty = Mathf.Min(1, Mathf.Max(0, (worldCorners[1].y - coords.y) / (worldCorners[1].y - worldCorners[0].y)));

        return new Pair<float, float>(tx, ty);
    }


    private void Update()
    {
        UpdateInput();
    }
}
