/*
 * Draws a data storage building: two vertical bars for its fill, a cluster tint, and an animation
 * that runs while raw data is held. Tick redraws each time; SetColor and Highlight hide the extra
 * decorations for blueprint brushes and blueprint buildings.
 */
using UnityEngine;
using UnityEngine.UI;

public class DATA_STORAGE_ViewController : BuildingViewController
{
    [SceneBind("GoodBar")]
    protected RectTransform goodBar;
    [SceneBind("OldBar")]
    protected RectTransform oldBar;
    [SceneBind("Cluster")]
    protected SpriteRenderer cluster;
    [SceneBind("ClusterTop")]
    protected SpriteRenderer ClusterTop;
    [SceneBind("Decal")]
    protected SpriteRenderer Decal;

    /// <summary>
    /// -1 marks that the bar's original scale, height and position have not been measured yet;
    /// Redraw measures them on its first call.
    /// </summary>
    private float defaultLocalScaleY = -1f;
    private float positionY, globalHeight;
    public override void SetColor(Color c)
    {
        if (_sprite == null)
            return;
        base.SetColor(c);
        // In blueprint brush mode every decoration is hidden and tinting stops. Otherwise the
        // cluster turns grey and the top and decal take the given colour.
        oldBar.gameObject.SetActive(!ActiveComponent.Controller.MapController.BlueprintBrush);
        goodBar.gameObject.SetActive(!ActiveComponent.Controller.MapController.BlueprintBrush);

        if (ActiveComponent.Controller.MapController.BlueprintBrush)
        {
            oldBar.gameObject.SetActive(false);
            goodBar.gameObject.SetActive(false);
            ClusterTop.gameObject.SetActive(false);
            cluster.gameObject.SetActive(false);
            oldBar.gameObject.SetActive(false);
            Decal.gameObject.SetActive(false);
            return;
        }

        cluster.color = Color.gray;
        
        ClusterTop.color = c;
        Decal.color = c;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);
        // The cluster top always follows the main sprite's highlight colour. Blueprint buildings
        // then hide all decorations, and other buildings show them.
        ClusterTop.color = _sprite.color;
        if (Building != null && Building.Blueprint)
        {
            oldBar.gameObject.SetActive(false);
            goodBar.gameObject.SetActive(false);
            ClusterTop.gameObject.SetActive(false);
            cluster.gameObject.SetActive(false);
            oldBar.gameObject.SetActive(false);
            Decal.gameObject.SetActive(false);
        }
        else
        {
            oldBar.gameObject.SetActive(true);
            goodBar.gameObject.SetActive(true);
            ClusterTop.gameObject.SetActive(true);
            cluster.gameObject.SetActive(true);
            Decal.gameObject.SetActive(true);
        }
    }

    public override void Tick()
    {
        Redraw();
    }

    /// <summary>
    /// Returns without drawing unless the building is a DataStorage.
    /// </summary>
    protected override void Redraw()
    {
        DataStorage tBuilding = this.Building as DataStorage;
        if (tBuilding == null)
            return;
        // The measurement happens once, so later scale changes do not alter the reference height.
        if (this.defaultLocalScaleY < 0f)
        {
            this.defaultLocalScaleY = this.goodBar.GetComponent<RectTransform>().localScale.y;
            var corners =  Helper.GetWorldCorners(this.goodBar.GetComponent<RectTransform>());
            globalHeight = corners[1].y - corners[0].y;
            this.positionY = this.goodBar.transform.localPosition.y;
        }

        // Each bar is scaled by its count over PocketSize and moved down by half the unused
        // height, which keeps its bottom fixed. For example, 4 of 10 gives 0.4 of the default
        // scale and a shift of 0.3 of the height.
        var goodValue = tBuilding.GetActualDataCount();
        // When full, the old bar spans the whole height; otherwise its length comes from curId.
        // With no raw data, both bars collapse to zero.
        if (tBuilding.IsFull())
        {
            this.oldBar.localScale = new Vector3(this.oldBar.localScale.x, this.defaultLocalScaleY, 1f);
            this.goodBar.localScale = new Vector3(this.oldBar.localScale.x,
                this.defaultLocalScaleY * (goodValue / (float) tBuilding.Data.PocketSize), 1f);
            this.oldBar.transform.localPosition =
                new Vector3(this.oldBar.transform.localPosition.x, this.positionY, 1f);
            this.goodBar.transform.localPosition =
                new Vector3(this.oldBar.transform.localPosition.x,
                    this.positionY - (0.5f *   globalHeight * (1f - (goodValue / (float) tBuilding.Data.PocketSize))), 1f);
        }
        else if (tBuilding.RawDatas.Count > 0)
        {
            this.oldBar.localScale = new Vector3(this.oldBar.localScale.x,
                this.defaultLocalScaleY * (tBuilding.curId / (float) tBuilding.Data.PocketSize), 1f);
            this.goodBar.localScale = new Vector3(this.oldBar.localScale.x,
                this.defaultLocalScaleY * (goodValue / (float) tBuilding.Data.PocketSize), 1f);
            this.oldBar.transform.localPosition =
                new Vector3(this.oldBar.transform.localPosition.x,
                    this.positionY - (0.5f * globalHeight * (1f - (tBuilding.curId / (float) tBuilding.Data.PocketSize))), 1f);
            this.goodBar.transform.localPosition =
                new Vector3(this.oldBar.transform.localPosition.x,
                    this.positionY - (0.5f * globalHeight * (1f - (goodValue / (float) tBuilding.Data.PocketSize))), 1f);
        }
        else
        {
            this.oldBar.localScale = new Vector3(this.oldBar.localScale.x, 0f, 1f);
            this.goodBar.localScale = new Vector3(this.oldBar.localScale.x, 0f, 1f);
            this.oldBar.transform.localPosition = new Vector3(this.oldBar.transform.localPosition.x,
                this.positionY, 1f);
            this.goodBar.transform.localPosition = new Vector3(this.oldBar.transform.localPosition.x,
                this.positionY, 1f);
        }

        cluster.color = Logic.GetClusterColor(tBuilding.ClusterId);
        
        // The storage animation loops while any raw data is held and stops when RawDatas is empty.
        if (tBuilding.RawDatas.Count > 0)
            this.animatedSprite.PlayLoop();
        else
            this.animatedSprite.Stop();
    }
}
