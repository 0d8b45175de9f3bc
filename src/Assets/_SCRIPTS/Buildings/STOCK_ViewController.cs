/*
 * Draws a stock building as one frame sprite per start point, stretched over the stock's
 * width-by-height footprint, plus a pooled item sprite with a count label for each stored cell.
 * The sprites, Items and ItemsCou dictionaries are keyed by cell coordinate, and dirtyPoints lists
 * the cells that still need drawing. Item notifications, Clear and RemoveItemInCoord add cells and
 * set dirtyRedraw. Tick then runs RedrawItems and CheckVisuals, which draw only the dirty cells
 * the player can see and keep unseen ones dirty for later. InitStockPoints reads stock, so it must
 * run after AssociateWithBuilding; it builds the frames, seeds Items, enables the component and
 * forces a full redraw.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;

public class STOCK_ViewController : BuildingViewController
{
    /// <summary>
    /// Maps every footprint cell to the frame renderer covering it, so several keys share one
    /// renderer and loops over it set the same renderer once per cell.
    /// </summary>
    public Dictionary<Vector3Int, SpriteRenderer> sprites = new Dictionary<Vector3Int, SpriteRenderer>();
    /// <summary>
    /// A key holding null means the cell is known but has no view object right now; CheckVisuals
    /// creates one from the pool when the cell becomes visible.
    /// </summary>
    public Dictionary<Vector3Int, SpriteRenderer> Items = new Dictionary<Vector3Int, SpriteRenderer>();
    /// <summary>
    /// Holds the label found under the item sprite at the same key, and is kept in step with Items
    /// on every add, null-out and clear.
    /// </summary>
    public Dictionary<Vector3Int, TMP_Text> ItemsCou = new Dictionary<Vector3Int, TMP_Text>();

    /// <summary>
    /// Holds one marker per start point, in the same order as stock.StartPoints, which
    /// PlaceLockIndicator indexes by.
    /// </summary>
    List<SpriteRenderer> LockIndicators = new List<SpriteRenderer>();

    [SceneBind("Sprites")] private Transform spriteHolder;
    [SceneBind("Sprites/Sprite")] private SpriteRenderer spritePrototype;

    private Stock stock;

    Vector3Int c = Vector3Int.zero;
    /// <summary>
    /// Starts at values no real check produces, so the first CheckVisuals call never matches the
    /// cached state.
    /// </summary>
    Vector3Int lastCheckedPlayerPoint = -Vector3Int.one;
    float lastCheckTilesDrawPerX = -1;
    bool dirtyRedraw = false;
    /// <summary>
    /// Cells whose view may be stale; CheckVisuals replaces this list with the cells it could not
    /// draw because they were out of view.
    /// </summary>
    List<Vector3Int> dirtyPoints = new List<Vector3Int>();
    SpriteRenderer itSpr;
    TMP_Text text;

    void Awake()
    {
        // Stays disabled until InitStockPoints sets enabled to true.
        enabled = false;
    }

    public override void SetMarkers(Building building)
    {
        if (building == null) return;


        // Unity's null check is also true for destroyed objects, so dead markers are dropped here;
        // i-- stops RemoveAt from skipping the next entry.
        for (var i = 0; i < LockIndicators.Count; i++)
        {
            if (LockIndicators[i] == null)
            {
                LockIndicators.RemoveAt(i);
                i--;
            }
        }

        if (building.Locked || building.LockedInEditor)
        {
            // Markers are only created when none exist, so repeated calls while locked do not
            // duplicate them.
            if (LockIndicators.Count == 0)
            {
                for (int i = 0; i < stock.StartPoints.Count; i++)
                {
                    var helper = new GameObject("LOCKED_HELP");
                    helper.transform.SetParent(transform);
                    var spr = helper.AddComponent<SpriteRenderer>();
                    spr.color = building.LockedInEditor ? Color.red : Color.white;
                    spr.sprite = Logic.GetSprite("Markers/Locked");
                    spr.sortingLayerName = "Buildings0";
                    spr.sortingOrder = 20;
                    // Markers start hidden; SwitchMarkers shows them.
                    spr.enabled = false;
                    LockIndicators.Add(spr);
                }
            }
        }
        else if (LockIndicators.Count > 0)
        {
            foreach (var i in LockIndicators)
            {
                DestroyImmediate(i.gameObject);
            }

            LockIndicators.Clear();
        }
        // Runs after every add or remove, so markers always sit at the current start points.
        PlaceLockIndicator();
    }

    public override void SwitchMarkers(bool visible)
    {
        foreach (var i in LockIndicators)
        {
            i.gameObject.SetActive(visible);
            i.enabled = visible;
        }
        PlaceLockIndicator();
    }
    protected override void PlaceLockIndicator()
    {
        // Each marker sits one cell right of its start point, shifted +0.5 in x and -0.5 in y;
        // start (4,7,0) gives (5.5,6.5,0). LockIndicators needs at least as many entries as
        // StartPoints.
        if (LockIndicators.Count == 0) return;
        Vector3 pos = Vector3.zero;
        for (int i = 0; i < stock.StartPoints.Count; i++)
        {
            pos = stock.StartPoints[i] + new Vector3Int(1, 0, 0);
            pos.x += 0.5f;
            pos.y -= 0.5f;
            LockIndicators[i].transform.position = pos;
        }
    }

    public override void Clear()
    {
        // Resetting sprites to an empty dictionary makes the next CheckSprites rebuild it from the
        // child renderers.
        base.Clear();
        sprites = new Dictionary<Vector3Int, SpriteRenderer>();

        foreach (var i in Items)
        {
            if (i.Value != null)
                Logic.ReturnStockItemToPool(i.Value.gameObject);
        }

        // Marks every stock cell dirty; the forced CheckVisuals below ends by giving dirtyPoints a
        // new list of its own.
        dirtyPoints = stock.Points;
        Items.Clear();
        ItemsCou.Clear();
        dirtyRedraw = true;

        CheckVisuals(true);
    }

    public void RemoveItemInCoord(Vector3Int coord)
    {
        // The cell is marked dirty even when it has no view, so the next redraw re-checks it.
        dirtyRedraw = true;
        dirtyPoints.TryAdd(coord);

        if (!Items.ContainsKey(coord)) return;

        if (Items[coord] != null)
        {
            Logic.ReturnStockItemToPool(Items[coord].gameObject);
        }

        // The key is kept with null rather than removed, so CheckVisuals can create a fresh view
        // for this cell later.
        Items[coord] = null;
        ItemsCou[coord] = null;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        // Every frame is reset to white first, so only the blueprint tint and the highlight below
        // remain.
        foreach (var spr in sprites)
        {
            spr.Value.color = Color.white;
        }

        if (Building != null && Building.Blueprint)
        {
            // Blueprint alpha is 0.33 inside a blueprint scheme or when parented under layer 0's
            // buildings root, and 1 otherwise.
            Color color = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
            if (Building.InsideBlueprintScheme)
                color.a = 0.33f;
            else
                color.a = gameObject.transform.parent == Map.MapLayers[0].BuildingsRoot ? 0.33f : 1;
            foreach (var spr in sprites)
            {
                spr.Value.color = color;
            }
        }

        if (Building != null && Building.InsideBlueprintScheme) return;
        // Points outside the footprint, such as -Vector3Int.one, stop here, so only the reset and
        // tint above apply.
        if (!sprites.ContainsKey(point)) return;

        if (Building != null && Building.Blueprint)
        {
            Color color = visible ? ActiveComponent.Controller.ViewSettings.HighlightColor : Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
            // Averages the chosen color with the blueprint color. When visible is false both
            // halves are the blueprint color, so the result equals it; highlight (1,1,0) with
            // blueprint (0,0,1) gives (0.5,0.5,0.5).
            color /= 2;
            color += Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") / 2;
            if (Building.InsideBlueprintScheme)
                color.a = 0.33f;
            else
                color.a = gameObject.transform.parent == Map.MapLayers[0].BuildingsRoot ? 0.33f : 1;
            if (Building.InsideBlueprintScheme)
            {
                foreach (var spr in sprites)
                {
                    spr.Value.color = color;
                }
            }

            sprites[point].color = color;

        }
        else
            sprites[point].color = visible ? ActiveComponent.Controller.ViewSettings.HighlightColor : Color.white;
    }

    public void CheckSprites()
    {
        // Rebuilds the map only when it is empty, from every SpriteRenderer under this object,
        // keyed by rounded world x and y with z set to 0.
        if (sprites.Count == 0)
        {
            foreach (var spr in gameObject.GetComponentsInChildren<SpriteRenderer>())
            {
                sprites.Add(new Vector3Int(Mathf.RoundToInt(spr.transform.position.x), Mathf.RoundToInt(spr.transform.position.y), 0), spr);
                spr.gameObject.isStatic = true;
            }
            // Passing a point that is never a key applies just the reset and the blueprint tint.
            Highlight(false, -Vector3Int.one);
        }
    }

    public override void SetSortingOrder(int order)
    {
        CheckSprites();

        foreach (var spr in sprites)
        {
            spr.Value.sortingOrder = order;
        }
    }

    public override void SetColor(Color c)
    {
        CheckSprites();

        var color = c;

        // In blueprint mode, white, yellow and red are each mapped to the blueprint color or an
        // even blend with it, unless the first frame's name contains "BLUEPRINT". Alpha is 0.33 at
        // depth 0 and 1 otherwise; any other color passes through unchanged.
        if (ActiveComponent.Controller.MapController.BlueprintBrush ||
            (stock != null && stock.InsideBlueprintScheme))
        {
            List<Vector3Int> keys = new List<Vector3Int>(sprites.Keys);
            if (!sprites[keys[0]].name.Contains("BLUEPRINT"))
            {
                if (c == Color.white)
                {
                    color = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
                    color.a = ActiveComponent.Model.CurrentData.CurDepth == 0 ? 0.33f : 1;
                }
                else if (c == Color.yellow)
                {
                    color = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f + Color.yellow * 0.5f;
                    color.a = ActiveComponent.Model.CurrentData.CurDepth == 0 ? 0.33f : 1;
                }
                else if (c == Color.red)
                {
                    color = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f + Color.red * 0.5f;
                    color.a = ActiveComponent.Model.CurrentData.CurDepth == 0 ? 0.33f : 1;
                }
            }
        }
        foreach (var spr in sprites)
        {
            spr.Value.color = color;
        }
    }

    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);
        // stock is null when the building is not a Stock; later methods read stock without
        // checking.
        stock = Building as Stock;
        // Starting as not hidden lets the first CheckVisuals run past its opening return.
        NotHiddenForOptimization = true;
        gameObject.isStatic = true;

        if (Building != null && Building.Blueprint)
        {
            Highlight(false, -Vector3Int.one);
        }
    }

    public void InitStockPoints()
    {
        // Destroys earlier frame clones but keeps the prototype, which is reused below.
        foreach (var i in sprites)
        {
            if (i.Value != null && i.Value != spritePrototype)
                DestroyImmediate(i.Value.gameObject);
        }

        sprites = new Dictionary<Vector3Int, SpriteRenderer>();

        foreach (var i in Items)
        {
            if (i.Value != null)
                DestroyImmediate(i.Value.gameObject);
        }

        Items = new Dictionary<Vector3Int, SpriteRenderer>();
        ItemsCou = new Dictionary<Vector3Int, TMP_Text>();

        int count = 0;
        foreach (var point in stock.StartPoints)
        {
            // The first start point reuses the prototype itself; each later one gets a clone
            // placed at the prototype's position.
            SpriteRenderer current = spritePrototype;
            if (sprites.Count > 0)
                current = Object.Instantiate(spritePrototype.gameObject, spritePrototype.transform.position, Quaternion.identity).GetComponent<SpriteRenderer>();
            current.sortingLayerName = "Buildings0";
            current.transform.SetParent(spriteHolder.gameObject.transform);

            for (int i = 0; i < stock.Data.Width; i++)
            {
                for (int j = 0; j < stock.Data.Height; j++)
                {
                    // Footprints of different start points must not overlap, since Dictionary.Add
                    // throws on a repeated cell.
                    sprites.Add(new Vector3Int(point.x + i, point.y + j, 0), current);
                }
            }
            current.gameObject.isStatic = true;

            Vector3 startWPos = Logic.GetWorldPosition(point);
            Vector3 endWpos = Logic.GetWorldPosition(point + new Vector3Int(stock.Data.Width - 1, stock.Data.Height - 1, 0));

            // Centers the frame between the first and last footprint cells; for a 2-by-3 stock at
            // (10,4), that is the midpoint of the world positions of (10,4) and (11,6).
            sprites[point].transform.position = 0.5f * (endWpos + startWPos);

            count++;
        }




        // Seeds every stock cell with a null view, so CheckVisuals starts from "known but not
        // drawn".
        foreach (var item in stock.Points)
        {
            Items.Add(item, null);
            ItemsCou.Add(item, null);
        }
        enabled = true;
        dirtyPoints = stock.Points;
        // Order matters: SetVisualState works out whether any start point is visible, then the
        // forced CheckVisuals draws items, then Highlight applies the base tint.
        SetVisualState(true);
        CheckVisuals(true);
        Highlight(false, -Vector3Int.one);
    }

    bool activeTextCheckVisuals;
    int idInCheckVisuals;
    int secondCheckVisuals;

    /// <summary>
    /// True when the last pass found no visible dirty cell; together with an unchanged player cell
    /// and draw range, it lets later calls skip all work.
    /// </summary>
    bool lastCheckNothingVisible;

    public void CheckVisuals(bool force = false)
    {
        if (!NotHiddenForOptimization)
            return;

        // Skips only when the player cell and draw range are unchanged, the last pass saw nothing,
        // nothing new is dirty and the call is not forced.
        if (ActiveComponent.Model.CurrentData.PlayerCell == lastCheckedPlayerPoint && lastCheckTilesDrawPerX == ActiveComponent.Controller.Player.tilesDrawPerX && lastCheckNothingVisible && !dirtyRedraw && !force) return;
        lastCheckedPlayerPoint = ActiveComponent.Model.CurrentData.PlayerCell;
        lastCheckTilesDrawPerX = ActiveComponent.Controller.Player.tilesDrawPerX;
        lastCheckNothingVisible = false;
        dirtyRedraw = false;

        if (!force)
        {
            if (dirtyPoints.Count == 0)
            {

                return;
            }
            var anyVisible = false;
            foreach (var point in dirtyPoints)
            {
                // Cells checked before the first visible one are hidden here; cells after the
                // break are handled by the main loop below.
                if (ActiveComponent.Controller.Player.IsPointCurrentlyVisisble(point))
                {
                    anyVisible = true;
                    break;
                }
                else
                {
                    if (Items.ContainsKey(point))
                    {
                        var itSprTmp = Items[point];
                        if (itSprTmp == null) continue;
                        if (itSprTmp.gameObject.activeSelf) itSprTmp.gameObject.SetActive(false);
                    }
                }
            }

            if (!anyVisible)
            {
                lastCheckNothingVisible = true;
                // dirtyPoints is kept as it is, so these cells are retried once the player moves
                // or new changes arrive.
                return;
            }
        }
        else
        {
            dirtyPoints = stock.Points;
        }

        c = Vector3Int.zero;

        itSpr = null;
        text = null;
        activeTextCheckVisuals = false;
        secondCheckVisuals = 0;
        List<Vector3Int> toRemove = new List<Vector3Int>();
        foreach (var point in dirtyPoints)
        {

            // The id grid is indexed by x and y only; cells whose id is not in PointToId are
            // skipped and drop out of the dirty list.
            string id = Logic.StockIdHelper[point.x, point.y];
            if (stock.PointToId.ContainsKey(id))
            {
                var data = stock.ResourcesList[stock.PointToId[id]];

                if (!Items.ContainsKey(point))
                {
                    Items.Add(point, null);
                    ItemsCou.Add(point, null);
                }
                itSpr = Items[point];
                if (ActiveComponent.Controller.Player.IsPointCurrentlyVisisble(point))
                {

                    if (data != null)
                    {
                        text = ItemsCou[point];

                        if (itSpr == null || itSpr.gameObject == null)
                        {
                            Items[point] = Logic.CreateStockItemSceneView(data.First, data.Second, data.Third);
                            itSpr = Items[point];
                            itSpr.gameObject.isStatic = true;
                            ItemsCou[point] = itSpr.GetComponentInChildren<TMP_Text>();
                            text = ItemsCou[point];
                            itSpr.transform.position = Logic.GetWorldPosition(point);
                            itSpr.transform.SetParent(gameObject.transform);
                            var spr = itSpr;
                            // Scales the sprite so its pixel width spans 64 units of the source
                            // size; a 128-pixel sprite gets scale 0.5. The label then sits at x =
                            // 1.5 - 0.5 = 1.0 with scale 0.0833/0.5, about 0.167, so its world
                            // size stays the same whatever the sprite's resolution.
                            float sizeX = (int)spr.sprite.rect.width;
                            float sizeY = (int)spr.sprite.rect.height;
                            spr.enabled = true;
                            float siz = 64;
                            itSpr.transform.localScale = new Vector3(siz / sizeX, siz / sizeY, 1);
                            if (text != null)
                            {
                                text.transform.localPosition = new Vector3(1.5f - siz / sizeX, 0, 0);
                                text.transform.localScale = Vector3.one * 0.08333335f / (siz / sizeX);
                            }
                        }
                        if (itSpr != null)
                        {
                            if (itSpr.gameObject.transform.parent != transform)
                            {
                                itSpr.gameObject.transform.SetParent(transform);
                            }
                            // Items render only when this building is under the current layer's
                            // buildings root; views on other layers stay active but not drawn.
                            itSpr.enabled = transform.parent == Map.CurLayer.BuildingsRoot;
                            itSpr.color = Color.white;
                            if (text != null)
                            {
                                text.enabled = itSpr.enabled;
                                if (itSpr.enabled)
                                {
                                    secondCheckVisuals = data.Second;
                                    // The label is shown only when data.Second is above 1; a value
                                    // of 3 shows "x3", while 1 hides the label.
                                    activeTextCheckVisuals = secondCheckVisuals > 1;
                                    text.gameObject.SetActive(activeTextCheckVisuals);
                                    if (activeTextCheckVisuals)
                                    {
                                        text.text = "x" + secondCheckVisuals;
                                    }
                                }
                            }
                        }
                        if (!itSpr.gameObject.activeSelf) itSpr.gameObject.SetActive(true);
                    }
                    else
                    {
                        // A known id with no data means the cell emptied, so the view goes back to
                        // the pool and the key is kept with null.
                        if (itSpr != null)
                        {
                            Logic.ReturnStockItemToPool(itSpr.gameObject);
                            Items[point] = null;
                            ItemsCou[point] = null;
                        }
                    }
                }
                else
                {
                    if (itSpr != null && itSpr.gameObject.activeSelf) itSpr.gameObject.SetActive(false);


                    // Despite its name, toRemove collects the cells that stay dirty because they
                    // could not be drawn yet.
                    toRemove.Add(point);
                }
            }
        }
        // If no cell could be drawn, the next call that is not forced can return early until the
        // player moves.
        lastCheckNothingVisible = toRemove.Count == dirtyPoints.Count;
        dirtyRedraw = false;
        dirtyPoints = toRemove;
    }

    public override void SetVisualState(bool state)
    {
        // No frames exist before CheckSprites or InitStockPoints has run, so there is nothing to
        // show or hide.
        if (sprites.Count == 0) return;

        // When showing again after being hidden, every cell is marked dirty so items missed while
        // hidden are redrawn.
        if (state && !NotHiddenForOptimization)
        {
            dirtyPoints = stock.Points;
            dirtyRedraw = true;
            lastCheckNothingVisible = true;
        }
        NotHiddenForOptimization = false;


        foreach (var point in stock.StartPoints)
        {
            var spState = ActiveComponent.Controller.Player.IsPointCurrentlyVisisble(point);
            // NotHiddenForOptimization is recomputed as whether any start point is visible. Each
            // footprint's items and frame follow that start point's visibility, and state true
            // sets the flag again at the end.
            if (spState) NotHiddenForOptimization = true;

            for (int i = 0; i < stock.Data.Width; i++)
            {
                for (int j = 0; j < stock.Data.Height; j++)
                {
                    Vector3Int p = point;
                    p.x += i;
                    p.y += j;
                    if (Items.ContainsKey(p))
                    {
                        var itSprTmp = Items[p];
                        if (itSprTmp == null) continue;
                        if (itSprTmp.gameObject.activeSelf != spState) itSprTmp.gameObject.SetActive(spState);
                    }
                }
            }

            SpriteRenderer spr;
            spr = sprites[point];
            if (spState != spr.gameObject.activeSelf) spr.gameObject.SetActive(spState);
        }
        if (state) NotHiddenForOptimization = true;
    }

    public override void LockStartTickStats()
    {
        CheckDeletedOtAddedItems();
    }
    /// <summary>
    /// Runs only when the stock's counter is positive. It copies the stock's dirty coordinates into
    /// dirtyPoints and clears them there, so each coordinate is taken once; the counter is not
    /// reset here.
    /// </summary>
    void CheckDeletedOtAddedItems()
    {
        if (stock.ItemsAddedOrRemovedCounter > 0)
        {
            dirtyRedraw = true;
            foreach (var i in stock.dirtyCoords)
            {
                dirtyPoints.TryAdd(i);
            }
            stock.dirtyCoords.Clear();
        }
    }

    public override void OnItemsReceived(List<ItemData> items)
    {

        foreach (var i in items)
        {
            // Moves each received item onto this stock's layer and clears PrevSaveValid before
            // marking its cell dirty.
            i.Coordinate.z = stock.Coordinate.z;
            i.PrevSaveValid = false;
            if (!dirtyPoints.Contains(i.Coord))
            {
                dirtyPoints.TryAdd(i.Coord);
                dirtyRedraw = true;
            }
        }
    }
    public void OnItemsGone(List<Vector3Int> items)
    {
        foreach (var i in items)
        {
            // dirtyRedraw is set only when a cell is newly added, so cells already pending cause
            // no extra flag change.
            if (!dirtyPoints.Contains(i))
            {
                dirtyPoints.TryAdd(i);
                dirtyRedraw = true;
            }
        }

    }
    public override void Refresh()
    {
    }

    void RedrawItems()
    {


        // Changes are still collected while the stock is on another depth, but drawing waits until
        // the current depth matches the stock's z.
        if (Building != null)
        {
            CheckDeletedOtAddedItems();
            if (stock.Coordinate.z == ActiveComponent.Model.CurrentData.CurDepth)
                CheckVisuals();
        }
    }


    public override void Tick()
    {
        // Each tick pulls changed cells from the stock and redraws the visible dirty ones.
        RedrawItems();
    }

}
