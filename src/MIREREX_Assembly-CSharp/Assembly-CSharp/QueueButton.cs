/*
 * Shows one entry of the crafting queue: an icon, a fill bar that tracks elapsed craft time, and a
 * tooltip on hover. SetData stores the building type and queue id, then redraws the icons and
 * works out the full craft duration. Update advances the fill while Started is set. Hovering asks
 * QueueReference to highlight entries for the same id, and a right click cancels that id through
 * the queue view.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class QueueButton : ActiveComponent, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [SceneBind]
    Image img;
    [SceneBind("Progress")]
    public Image Progress;
    [SceneBind("Highlight")]
    public Image Highlight;
    public string BuildingType;
    public float StartTimer;
    float fullTime;
    int id;
    public QueueViewController QueueReference;
    public bool Started;

    protected override void OnInit()
    {
        SceneBindContainer.BindObjects(this, transform);
        Highlight.enabled = false;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            Controller.QueueView.CancelCrafts(id, true);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Controller.Tooltip.RedrawItem(BuildingType);
        Controller.Tooltip.Switch(transform.position, Vector3Int.up, gameObject.GetComponent<RectTransform>(), true, false, true);
        QueueReference.HighlightCraftForOneBuilding(id);
    }

    public void SetHighlightState(bool state)
    {
        Highlight.enabled = state;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Controller.Tooltip.Switch(transform.position, false);
        QueueReference.DisableHighlightForCrafts();
    }

    public void SetData(string buildingType, bool start, int id)
    {
        // BuildingType must be set before Redraw, which reads it to pick the icons and the craft
        // time.
        this.BuildingType = buildingType;
        Redraw();
        this.id = id;
        // The fill bar measures elapsed time from this moment.
        StartTimer = Time.time;
        Started = start;
    }

    protected override void Redraw()
    { 
        // Prefers the _HIDDEN icon variant; when none exists, the normal icon is reused and tinted
        // gray.
        img.sprite = Logic.GetBuildingIcon(BuildingType + "_HIDDEN");
        Progress.sprite = Logic.GetBuildingIcon(BuildingType);
        if (img.sprite == null)
        {
            img.sprite = Progress.sprite;
            img.color = Color.gray;
        }
        var obj = Logic.GetCraftableObject(BuildingType);
        // With no craftable object, fullTime keeps whatever value it had before.
        if (obj == null) return;
        var baseCraftTime = obj.CraftTime;
        // The researched upgrade halves the craft time with a floor of 1, so 10 becomes 5 and 1
        // stays 1.
        if (Logic.IsMultitoolUpgradeResearched())
        {
            baseCraftTime /= 2;
            baseCraftTime = Mathf.Max(baseCraftTime, 1);
        }
        fullTime = baseCraftTime * Model.SimulationTimeScale;
    }

    void Update()
    {
        // Fill is elapsed time divided by full time; Image.fillAmount clamps it to 0–1, so the bar
        // stays full once the time has passed.
        if (Started) Progress.fillAmount = (Time.time - StartTimer) / fullTime;
    }
}
