/*
 * Drives the on-map view of a single building, or of the placement brush when no Building is
 * attached. Init loads the sprite from BuildingData, and AssociateWithBuilding binds a Building
 * model and picks the height-based sorting layer. Both then rely on SetScale to fit the sprite to
 * the tile footprint and rotation. Refresh and SetMarkers build the connector sprites and the
 * input/output marker sprites. SwitchMarkers colours those markers by checking the map tiles they
 * point at. Each frame, Tick forwards events that the Building model has flagged to virtual hooks.
 * Subclasses override these hooks.
 */
using Newtonsoft.Json;
using NumSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

/// <summary>
/// Shared view base: many members are empty virtual hooks, and the fields below are cached state
/// shared between Init, SetScale, Refresh and the marker methods.
/// </summary>
public class BuildingViewController : ActiveComponent
{
    /// <summary>
    /// Filled by SceneBindContainer.BindObjects on the first Init; _sprite and animatedSprite are
    /// both looked up under the same "Sprite" child.
    /// </summary>
    [SceneBind("Sprite")] public SpriteRenderer _sprite;
    /// <summary>
    /// Template marker: it becomes the first entry of _markers, and every other marker is cloned
    /// from it.
    /// </summary>
    [SceneBind("MarkersRoot/Marker")] protected SpriteRenderer _marker;
    /// <summary>
    /// Parent of all marker clones and help icons; AssociateWithBuilding destroys it for buildings
    /// with no inputs and no outputs.
    /// </summary>
    [SceneBind("MarkersRoot")] protected Transform _markersRoot;
    [SceneBind("Sprite")] protected AnimatedSprite animatedSprite;

    public SpriteRenderer Sprite { get { return _sprite; } }
	/// <summary>
	/// Pool of marker renderers, grown by SetMarkers. Input markers take the leading slots and
	/// output markers the slots after them.
	/// </summary>
	protected List<SpriteRenderer> _markers;
    /// <summary>
    /// Parallel to inputMarkers: inputMarkers[i] shows the tile at inputMarkerCoordinates[i], and
    /// SwitchMarkers reads both by the same index.
    /// </summary>
    protected List<Vector3Int> inputMarkerCoordinates = new List<Vector3Int>();
    protected List<SpriteRenderer> inputMarkers = new List<SpriteRenderer>();
    /// <summary>
    /// Parallel to outputMarkers, filled the same way by SetMarkers.
    /// </summary>
    protected List<Vector3Int> outputMarkerCoordinates = new List<Vector3Int>();
    protected List<SpriteRenderer> outputMarkers = new List<SpriteRenderer>();

    /// <summary>
    /// False until AssociateWithBuilding has set a non-null Building, so brush views never count as
    /// transporters.
    /// </summary>
    public bool IsTransporter
    {
        get
        {
            return InitedWithBuilding && Building.IsTransporter;
        }
    }

    public bool IsManipulator
    {
        get
        {
            return InitedWithBuilding && Building.IsManipulator;
        }
    }

    /// <summary>
    /// Toggles every SpriteRenderer and TMP_Text under this object, including connectors and
    /// markers parented here. The flag stored at the end makes Tick skip all work while the view is
    /// hidden.
    /// </summary>
    public virtual void SetVisualState(bool state)
    {
        var renderers = GetComponentsInChildren<SpriteRenderer>();
        foreach (var rend in renderers)
        {
            rend.enabled = state;
        }

        var texts = GetComponentsInChildren<TMP_Text>();
        foreach (var text in texts)
        {
            text.enabled = state;
        }

        NotHiddenForOptimization = state;
    }

    /// <summary>
    /// Empty in this class; a hook for subclasses.
    /// </summary>
    public virtual void LockStartTickStats()
    {

    }

    #region Data
    /// <summary>
    /// Definition the sprite and sizes come from. TryUpdateBuildingWidth writes resolved visual
    /// sizes back into this same object.
    /// </summary>
    protected BuildingData _data;
    public Building Building;
    protected ResourceBuilding _resourceBuilding;
        
    /// <summary>
    /// lastWidth, lastHeight, lastPixWidth, lastScaledSpriteName and lastScale record the inputs of
    /// the last SetScale run, so a repeat call with the same values returns early.
    /// </summary>
    protected int lastWidth = -1;
    protected int lastHeight = -1;
    protected int lastPixWidth = -1;
    protected int lastPixHeight = -1;
    protected string lastScaledSpriteName = string.Empty;
    protected Vector3 lastScale = Vector3.zero;
    /// <summary>
    /// Connector sprites from Refresh, keyed by tile coordinate, at most one per tile of the
    /// building.
    /// </summary>
    Dictionary<Vector3Int, SpriteRenderer> connections = new Dictionary<Vector3Int, SpriteRenderer>();
    /// <summary>
    /// Optional overlay icons created lazily by SetMarkers: the rotate hint, the click hint and the
    /// lock badge.
    /// </summary>
    protected SpriteRenderer RHelp, InteractableHelp, LockIndicator;
    protected GameObject ClickHelp;
    /// <summary>
    /// When true, Init leaves the sprite unscaled.
    /// </summary>
    public bool Dummy = false;
    protected bool hovered = false;
    /// <summary>
    /// Gates Tick. SetVisualState and Clear set it; Tick does nothing while it is false.
    /// </summary>
    public bool NotHiddenForOptimization = false;
    #endregion Data

    /// <summary>
    /// Resets the view so it can be given new data. It drops the data and building links and clears
    /// lastWidth, lastHeight and the sprite name so the next SetScale does not hit the cache. It
    /// also destroys the connector objects and overlay icons, and turns the Tick gate back on.
    /// </summary>
    public virtual void Clear()
	{
        _data = null;
        InitedWithBuilding = false;
        Building = null;
        lastHeight = -1;
        lastWidth = -1;
        BuildingCompleted = false;
        lastScaledSpriteName = string.Empty;
        NotHiddenForOptimization = true;
        // Connector objects are destroyed with their GameObjects before the dictionary is emptied,
        // so nothing stays behind under the building objects.
        if (connections != null)
        {
            foreach (var c in connections)
            {
                DestroyImmediate(c.Value.gameObject);
            }
            connections.Clear();
        }
        // Init marks the sprite static; this undoes that for the next user of the view.
        if (_sprite != null)
        {
            _sprite.gameObject.isStatic = false;
        }
        _resourceBuilding = null;
        if (RHelp != null)
        {
            DestroyImmediate(RHelp);
        }
        if (InteractableHelp != null)
        {
            DestroyImmediate(InteractableHelp);
        }
        if (LockIndicator != null)
        {
            DestroyImmediate(LockIndicator);
        }
        // Frames are cleared only when a sprite renderer exists, matching the condition under
        // which Init sets them.
        if (_sprite != null && animatedSprite != null)
        {
            animatedSprite.Clear();
        }
    }

    /// <summary>
    /// Scene fields are bound only on the first call, guarded by isInited, so re-initialising a
    /// reused view only swaps data and sprite. The sprite name depends on the kind of data:
    /// terraforming uses "&lt;Id&gt;_BRUSH", resources use the plain Id with the extra flag, and
    /// all others use "&lt;Id&gt;_0". Example: Id "FARM" tries "FARM_0" first and falls back to
    /// "FARM" when that lookup returns null.
    /// </summary>
    public virtual void Init(BuildingData data, bool dummy = false)
	{
		if (!isInited)
		{
			base.Init();
            SceneBindContainer.BindObjects(this, transform);
		}
        Dummy = dummy;
        _data = data;

        if (_sprite != null)
        {
            if (data.IsTerraforming())
            {
                _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_BRUSH");
            }
            else if (data.IsResource())
            {
                _sprite.sprite = Logic.GetBuildingSprite(_data.Id, true);
            }
            else
            {
                _sprite.sprite = Logic.GetBuildingSprite(_data.Id + "_0");
            }
            if (_sprite.sprite == null)
            {
                _sprite.sprite = Logic.GetBuildingSprite(_data.Id);
            }
            // Starts on the "Buildings0" layer; AssociateWithBuilding moves placed buildings to
            // the layer of their height.
            _sprite.gameObject.isStatic = true;
            _sprite.sortingOrder = 5;
            _sprite.sortingLayerName = "Buildings0";

            // An AnimatedSprite is added only when the rotation-0 set has more than one frame. A
            // bound or earlier-added component is reused and gets new frames.
            var buildingSprites = Logic.GetBuildingsSpriteWithRotation(_data.Id, 0, false);
            if (animatedSprite == null && buildingSprites.Length > 1)
            {
                animatedSprite = _sprite.gameObject.AddComponent<AnimatedSprite>();
            }
            if (animatedSprite != null)
            {
                // Must run before SetSprites, because a negative VisualWidth or VisualHeight in
                // the data is resolved here to the footprint size.
                TryUpdateBuildingWidth();
                animatedSprite.SetSprites(Logic.GetBuildingsSpriteWithRotation(_data.Id, 0, false), _data.VisualWidth, _data.VisualHeight);
            }
            // Dummy views keep whatever scale and position they already have.
            if (!dummy)
            {
                SetScale();
            }
        }
	}

    public bool InitedWithBuilding = false;
    public bool BuildingCompleted = false;
    public BlueprintScheme Scheme;
    protected bool zeroTierSprite;

    /// <summary>
    /// Binds the model to this view. Placed buildings outside a blueprint scheme get the sorting
    /// layer "Buildings" plus the height-map value at their coordinate, clamped at zero. Example:
    /// height 2 gives "Buildings2", and -1 gives "Buildings0". Refresh then rebuilds markers and
    /// connectors, and SetScale refits the sprite for the building's angle.
    /// </summary>
    public virtual void AssociateWithBuilding(Building b)
    {
        Building = b;
        InitedWithBuilding = Building != null;

        _resourceBuilding = b as ResourceBuilding;
        if (_sprite != null)
        {
            if (b != null && !b.InsideBlueprintScheme)
            {
                _sprite.sortingLayerName = "Buildings" + Mathf.Max(0, Model.CurrentData.HeightMap[b.Coordinate.z][b.Coordinate.x, b.Coordinate.y]).ToString();
            }
        }
        Refresh();
        SetScale();

        if (b != null)
        {
            // The marker root is destroyed only when the building has neither inputs nor outputs;
            // a null array counts the same as an empty one.
            if (b.inputs == null || b.inputs.Length == 0)
            {
                if (_markersRoot != null)
                {
                    if (b.outputs == null || b.outputs.Length == 0)
                    {
                        DestroyImmediate(_markersRoot.gameObject);
                    }
                }
            }

            // Blueprints get Highlight(false) so the sprite takes the blueprint tint right away
            // instead of plain white.
            if (b.Blueprint)
            {
                Highlight(false, b.Coordinate);
            }
        }
    }

    /// <summary>
    /// A negative visual size means "same as the footprint". Example: VisualWidth -1 with Width 3
    /// becomes 3. The write goes into the shared _data.
    /// </summary>
    protected void TryUpdateBuildingWidth()
    {
        if (_data.VisualWidth < 0)
        {
            _data.VisualWidth = _data.Width;
        }
        if (_data.VisualHeight < 0)
        {
            _data.VisualHeight = _data.Height;
        }
    }

    /// <summary>
    /// Returns early when there is no sprite, no texture sprite or no data. Unless force is set, it
    /// also returns when nothing changed since the last run. That means the current scale is within
    /// 0.01 squared magnitude of lastScale, the visual size and sprite name match, and the pixel
    /// width matches.
    /// </summary>
    protected virtual void SetScale(bool force = false)
    {
        if (_sprite == null)
        {
            return;
        }
        if (_sprite.sprite == null)
        {
            return;
        }
        if (_data == null)
        {
            return;
        }
        TryUpdateBuildingWidth();

        if (!force)
        {
            if ((lastScale - _sprite.transform.localScale).sqrMagnitude < 0.01
            )
            {
                if (lastWidth == _data.VisualWidth &&
            lastHeight == _data.VisualHeight &&
            lastScaledSpriteName == _sprite.sprite.name)
                {
                    if ((int)_sprite.sprite.rect.width == lastPixWidth)
                    {
                        return;
                    }
                }
            }
        }

        // Records the new size inputs before computing; lastScale and the sprite name are stored
        // at the end.
        lastWidth = _data.VisualWidth;
        lastHeight = _data.VisualHeight;
        lastPixWidth = (int)_sprite.sprite.rect.width;
        float sprW = lastPixWidth;
        float sprH = (int)_sprite.sprite.rect.height;
		// Scale maps pixels to visual tiles. Example: a 128-pixel-wide sprite with VisualWidth 2
		// gets x scale 64 / 128 * 2 = 1.
		float size = 64f;

        // The angle comes from the bound building. A brush without a building uses the map
        // controller's current rotation, and the value stays 0 if the controller is not
        // initialised.
        int AngleState = 0;
        if (Building != null)
        {
            AngleState = Building.Angle;
        } else if (Controller.isInited)
        {
            AngleState = Controller.MapController.AngleState;
        }

        // When the picture is larger than the footprint, it is shifted by half the difference. The
        // sign flips for angles 0 and 1. Example: VisualWidth 3 and Width 2 give offsetX 0.5,
        // which becomes -0.5 at angle 0.
        float offsetX = _data.VisualWidth - _data.Width;
        float offsetY = _data.VisualHeight - _data.Height;
        offsetX /= 2;
        offsetY /= 2;
        if (AngleState < 2)
        {
            offsetX *= -1;
            offsetY *= -1;
        }
        Vector3 localPos = Vector3.zero;
        // Even angles map width to x. Odd angles are turned by 90 degrees, so the visual width and
        // height swap both in the scale and in the offset.
        if (AngleState % 2 == 0)
        {
            _sprite.transform.localScale = new Vector3(
            size / sprW * _data.VisualWidth,
            size / sprH * _data.VisualHeight,
            1);
            localPos = new Vector3(offsetX, offsetY);
        }
        else
        {
            _sprite.transform.localScale = new Vector3(
            size / sprW * _data.VisualHeight,
            size / sprH * _data.VisualWidth,
            1);
            localPos = new Vector3(offsetY, offsetX);
        }

        // A child sprite only gets the local offset. When the sprite sits on this object itself,
        // the whole object is moved to the midpoint of the first and last tile's world positions
        // plus the offset. A brush without a building uses the controller's Tiles, or
        // BuildCoordinate when that array is empty.
        if (_sprite.transform != transform)
        {
            _sprite.transform.localPosition = localPos;
        }
        else
        {
            if (Building != null)
            {
                var vFirst = Logic.GetWorldPosition(Building.tiles[0]);
                var vLast = Logic.GetWorldPosition(Building.tiles[Building.tiles.Length - 1]);
                transform.position = ((vLast + vFirst) / 2) + localPos;
            }
            else
            {
                if (Controller.MapController.Tiles.Length > 0)
                {
                    var vFirst = Logic.GetWorldPosition(Controller.MapController.Tiles[0]);
                    var vLast = Logic.GetWorldPosition(Controller.MapController.Tiles[Controller.MapController.Tiles.Length - 1]);
                    transform.position = ((vLast + vFirst) / 2) + localPos;
                }
                else
                {
                    transform.position = (Vector3)Controller.MapController.BuildCoordinate;
                }
            }
        }
        // Storing the applied scale lets the next unforced call detect that nothing changed.
        lastScale = _sprite.transform.localScale;
        lastScaledSpriteName = _sprite.sprite.name;
    }

    public virtual void EndTick()
    {
    }

    /// <summary>
    /// Per-frame update, skipped entirely while the view is hidden. The pocket flag is reset before
    /// its event fires, so listeners run once per update of the flag. ItemGone, ItemsReceived and
    /// Destroyed are only read here, not cleared, and are passed to the virtual hooks before
    /// Redraw.
    /// </summary>
    public virtual void Tick()
    {
        if (!NotHiddenForOptimization)
        {
            return;
        }

        if (Building != null)
        {
            if (Building.PocketRef.PocketUpdated)
            {
                Building.PocketRef.PocketUpdated = false;
                Building.PocketRef.OnPocketUpdated.Invoke();
            }

            if (Building.ItemGone != null)
            {
                OnItemGone(Building.ItemGone);
            }

            if (Building.ItemsReceived.Count > 0)
            {
                OnItemsReceived(Building.ItemsReceived);
            }

            if (Building.Destroyed)
            {
                OnBuildingDestroy();
            }

            Redraw();
        }
    }

    public virtual void OnItemGone(ItemData item)
    {

    }

    public virtual void OnItemCrafted(string itemType)
    {

    }

    public virtual void OnCraftStarted(string itemType)
    {

    }

    public virtual void OnBuildingDestroy()
    {

    }

    /// <summary>
    /// Always refreshes markers first. Connector sprites are rebuilt only for non-blueprint,
    /// non-optic-cable buildings whose neighbours matter. For each tile it builds a sprite name:
    /// "TRANSPORTER_&lt;start&gt;_&lt;m0&gt;_&lt;m1&gt;_&lt;m2&gt;_&lt;m3&gt;" or
    /// "OPTIC_CABLE_&lt;m0&gt;_&lt;m1&gt;_&lt;m2&gt;_&lt;m3&gt;". Here start is the outgoing
    /// direction index and each m is 1 where that side connects.
    /// </summary>
    public virtual void Refresh()
    {        
        if (Building != null)
        {
            SetMarkers(Building);
            if (Building.Blueprint)
            {
                return;
            }

            if (!Building.IsNeighsImportant())
            {
                return;
            }
            if (Building.IsOpticCable())
            {
                return;
            }

            // All existing connectors are destroyed first, so every Refresh rebuilds them from the
            // current neighbours.
            foreach (var c in connections)
            {
                DestroyImmediate(c.Value.gameObject);
            }
            connections.Clear();

            List<Vector3Int> coords;
            coords = new List<Vector3Int>();
            //Clockwise initial order
            coords = new List<Vector3Int>();
            // Direction indices used in names and masks: 0 is +x, 1 is -y, 2 is -x, 3 is +y.
            // Opposite sides differ by 2.
            coords.Add(new Vector3Int(1, 0, 0));
            coords.Add(new Vector3Int(0, -1, 0));
            coords.Add(new Vector3Int(-1, 0, 0));
            coords.Add(new Vector3Int(0, 1, 0));
            foreach (var pos in Building.tiles)
            {
                int neighboursCount = 0;
                string sprName = "TRANSPORTER";
                Vector3Int buildCoord = pos;
                int startAngle = -1;
                int angleCounter = -1;
                int[] connectMask = new int[4];
                // Output pass. It finds the first direction whose neighbouring coordinate appears
                // in Building.outputs and stops there. Only a neighbour on the map on the same
                // layer (pos.z) with TransporterConnect sets startAngle and counts as a neighbour.
                if (Building.Data.TransporterConnect)
                {
                    //Outputs here
                    if (Building.outputs != null)
                    {
                        Vector3Int localCoord = Vector3Int.zero;
                        Building localBuilding = null;
                        int d = pos.z;
                        foreach (var dir in coords)
                        {
                            localCoord = pos + dir;
                            angleCounter++;
                            bool finish = false;
                            foreach (var outputCoord in Building.outputs)
                            {
                                if (outputCoord == localCoord)
                                {
                                    if (Logic.IsOnMap(localCoord))
                                    {
                                        localBuilding = Map.MapLayers[d].Buildings[localCoord.x, localCoord.y];
                                        if (localBuilding != null)
                                        {
                                            if (localBuilding.Data.TransporterConnect)
                                            {
                                                startAngle = angleCounter;
                                                neighboursCount++;
                                            }
                                        }
                                    }
                                    finish = true;
                                    break;
                                }
                            }
                            if (finish)
                            {
                                break;
                            }
                        }
                    }
                    //Inputs here
                    angleCounter = -1;
                    // Input pass. A side gets mask 1 when the neighbouring building lists this
                    // tile among its outputs. Tiles of the same building, empty tiles and off-map
                    // tiles get 0.
                    if (Building.Data.TransporterConnect)
                    {
                        Vector3Int localCoord = Vector3Int.zero;
                        Building localBuilding = null;
                        int d = pos.z;
                        foreach (var dir in coords)
                        {
                            localCoord = pos + dir;
                            angleCounter++;

                            if (Logic.IsOnMap(localCoord))
                            {
                                localBuilding = Map.MapLayers[d].Buildings[localCoord.x, localCoord.y];
                                if (localBuilding == Building)
                                {
                                    connectMask[angleCounter] = 0;
                                    continue;
                                }

                                if (localBuilding != null)
                                {
                                    if (localBuilding.outputs != null)
                                    {
                                        bool finish = false;
                                        foreach (var outputCoord in localBuilding.outputs)
                                        {
                                            if (outputCoord == pos)
                                            {
                                                finish = true;
                                                break;
                                            }
                                        }
                                        if (finish)
                                        {
                                            //Output to Inputs transition detected
                                            connectMask[angleCounter] = 1;
                                            neighboursCount++;
                                            // With no output link, the start points away from the
                                            // first feeding side. Example: input from index 2 (-x)
                                            // gives start (2 + 2) % 4 = 0 (+x).
                                            if (startAngle == -1)
                                            {
                                                startAngle = (angleCounter + 2) % 4;
                                            }
                                        }
                                        else
                                        {
                                            //No outputs to Inputs transition detected
                                            connectMask[angleCounter] = 0;
                                        }
                                    }
                                    else
                                    {
                                        //If no outputs
                                        connectMask[angleCounter] = 0;
                                    }
                                }
                                else
                                {
                                    //No Building
                                    connectMask[angleCounter] = 0;
                                }
                            }
                            else
                            {
                                connectMask[angleCounter] = 0;
                            }
                        }
                    }

                    // Sets the start side in the mask too. Example: output to +x and input from -x
                    // give start 0 and mask 1,0,1,0, so the name is "TRANSPORTER_0_1_0_1_0". With
                    // no link at all the start stays -1, but neighboursCount is then 0, so no
                    // sprite is made.
                    if (startAngle > -1)
                    {
                        connectMask[startAngle] = 1;
                    }

                    sprName += "_" + startAngle;
                }
                // Cluster fallback, used only when the transporter passes found no neighbour. It
                // assigns all four mask entries, so earlier values are overwritten. Example:
                // cluster neighbours at +x and +y give "OPTIC_CABLE_1_0_0_1".
                if (neighboursCount == 0 && Building.Data.Cluster)
                {
                    sprName = "OPTIC_CABLE";
                    angleCounter = -1;
                    Vector3Int localCoord = Vector3Int.zero;
                    Building localBuilding = null;
                    int d = pos.z;
                    foreach (var dir in coords)
                    {
                        localCoord = pos + dir;
                        angleCounter++;
                        if (Logic.IsOnMap(localCoord))
                        {
                            localBuilding = Map.MapLayers[d].Buildings[localCoord.x, localCoord.y];
                            if (localBuilding == Building)
                            {
                                connectMask[angleCounter] = 0;
                                continue;
                            }

                            if (localBuilding != null)
                            {
                                if (localBuilding.Data.Cluster)
                                {
                                    //Optic cable exists
                                    connectMask[angleCounter] = 1;
                                    neighboursCount++;
                                }
                                else
                                {
                                    //No optic cable
                                    connectMask[angleCounter] = 0;
                                }
                            }
                            else
                            {
                                //No Building
                                connectMask[angleCounter] = 0;
                            }
                        }
                        else
                        {
                            connectMask[angleCounter] = 0;
                        }
                    }
                }

                foreach (var val in connectMask)
                {
                    sprName += "_" + val;
                }

                // A connector is created once per tile. It is parented to the building object on
                // that tile, shares the main sprite's sorting layer, and starts hidden when the
                // tile is not on the current depth.
                if (neighboursCount > 0)
                {
                    if (!connections.ContainsKey(buildCoord))
                    {
                        var go = new GameObject(buildCoord.ToString());
                        go.transform.SetParent(Map.MapLayers[buildCoord.z].BuildingsObjects[buildCoord.x, buildCoord.y].gameObject.transform);
                        var s = go.AddComponent<SpriteRenderer>();
                        go.isStatic = true;
                        s.sortingLayerName = _sprite.sortingLayerName;
                        connections.Add(buildCoord, s);
                        if (buildCoord.z != Model.CurrentData.CurDepth)
                        {
                            s.enabled = false;
                        }
                    }
                    // The sprite is swapped on every Refresh. A scale of 64 / pixel size makes any
                    // connector texture span one tile at the tile's world position.
                    connections[buildCoord].sprite = Logic.GetBuildingSprite(sprName);
                    var sprW = (int)connections[buildCoord].sprite.rect.width;
                    var sprH = (int)connections[buildCoord].sprite.rect.height;
                    var size = 64f;
                    connections[buildCoord].transform.localScale = new Vector3(
                    size / sprW,
                    size / sprH,
                    1);
                    connections[buildCoord].transform.position = Logic.GetWorldPosition(buildCoord);
                }
                else
                {
                    if (connections.ContainsKey(buildCoord))
                    {
                        DestroyImmediate(connections[buildCoord]);
                        connections.Remove(buildCoord);
                    }
                }
            }
            // Refits the main sprite after the neighbour changes, then calls the subclass hook.
            SetScale();
            NextRecalc();
        }
    }

    public virtual void NextRecalc()
    {

    }

    /// <summary>
    /// Relocation changes position but not size, so SetScale must be forced past its cache.
    /// </summary>
    public virtual void ForceRedrawAfterRelocation()
    {
        ForceRedraw();
        SetScale(true);
    }

    /// <summary>
    /// Redraws, resets the markers and rebuilds connectors. SetMarkers resets marker colours to
    /// defaults, so markers that were visible are shown and recoloured again.
    /// </summary>
    public virtual void ForceRedraw()
    {
        Redraw();
        if (Building != null)
        {
            SetMarkers(Building);
        }
        Refresh();
        if (curVisible)
        {
            SwitchMarkers(true);
        }
    }

    protected override void Redraw()
    {
    }

    /// <summary>
    /// Depth comes from the item's coordinate. A negative z means the item is not placed on a
    /// layer, so the depth of the first output is used instead, and the method returns when the
    /// building has no outputs. A null entry in the layer's dictionary is just removed; a non-null
    /// one goes back to the item pool first.
    /// </summary>
    public void TryToDeleteItemView(ItemData it)
    {
        int depth = it.Coord.z;
        if (it.Coord.z < 0)
        {
            if (Building.outputs == null)
            {
                //To support blink buildings
                return;
            }
            depth = Building.outputs[0].z;
        }
        var depthDict = Map.MapLayers[depth].ItemObjects;
        if (depthDict.ContainsKey(it))
        {
            if (depthDict[it] != null)
            {
                Logic.ReturnItemToPool(depthDict[it].gameObject);
            }
            depthDict.Remove(it);
        }
    }

    public void RemoveRedrawListener()
    {
        
    }

    public virtual void OnItemsReceived(List<ItemData> item)
    {

    }

    public virtual void SetSortingOrder(int order)
    {
        if (_sprite == null)
        { return; }

        _sprite.sortingOrder = order;
    }

    /// <summary>
    /// While the blueprint brush is active and the sprite name lacks "BLUEPRINT", only white,
    /// yellow and red are handled. White becomes the blueprint colour. Yellow and red become a
    /// half-and-half mix with it, e.g. 0.5 × blueprint + 0.5 × yellow. Alpha is 0.33 on depth 0 and
    /// 1 elsewhere. Any other colour leaves the sprite unchanged in that mode.
    /// </summary>
    public virtual void SetColor(Color c)
    {
        if (_sprite == null)
        { return; }

        if (Controller.MapController.BlueprintBrush && !_sprite.name.Contains("BLUEPRINT"))
        {
            if (c == Color.white)
            {
                var col = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
                col.a = Model.CurrentData.CurDepth == 0 ? 0.33f : 1f;
                _sprite.color = col;
            }
            else if (c == Color.yellow)
            {
                var col = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f + Color.yellow * 0.5f;
                col.a = Model.CurrentData.CurDepth == 0 ? 0.33f : 1f;
                _sprite.color = col;
            }
            else if (c == Color.red)
            {
                var col = Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") * 0.5f + Color.red * 0.5f;
                col.a = Model.CurrentData.CurDepth == 0 ? 0.33f : 1f;
                _sprite.color = col;
            }
        }
        else
        {
            _sprite.color = c;
        }
    }

    /// <summary>
    /// All four start with fixed defaults. SwitchMarkers replaces them with UI colours the first
    /// time it sees goodMarker still equal to green.
    /// </summary>
    protected Color goodOutMarker = Color.green;
    protected Color goodMarker = Color.green;
    protected Color wrongMarker = Color.gray;
    protected Color badMarker = Color.red;
    protected bool curVisible = false;

    /// <summary>
    /// Sum of the crafting input marker values from the latest SwitchMarkers(true). It is reset to
    /// 0 on every call, including hide calls.
    /// </summary>
    public float LastInputValue = 0;

    /// <summary>
    /// Shows or hides the markers and lock badge, then recolours each marker by what lies on its
    /// target tile. curVisible is forced false inside a blueprint scheme, so ForceRedraw will not
    /// re-show those markers. The visible argument itself still drives enabling here.
    /// </summary>
    public virtual void SwitchMarkers(bool visible)
    {
        LastInputValue = 0;
        curVisible = visible;
        if (Building != null)
        {
            if (Building.InsideBlueprintScheme)
            {
                curVisible = false;
            }
        }

        if (goodMarker == Color.green)
        { 
            goodMarker = Logic.GetUIColorAsNormalizaedFloat("GOOD_MARKER_COLOR");
            wrongMarker = Logic.GetUIColorAsNormalizaedFloat("WRONG_MARKER_COLOR");
            badMarker = Logic.GetUIColorAsNormalizaedFloat("BAD_MARKER_COLOR");
            goodOutMarker = Logic.GetUIColorAsNormalizaedFloat("OUTPUT_MARKER");
	    }

        // The lock badge follows the visible argument and is re-placed on every call, since tiles
        // may have moved.
        if (LockIndicator != null)
        {
            LockIndicator.gameObject.SetActive(visible);
            PlaceLockIndicator();
            LockIndicator.enabled = visible;
        }

        if (_markers == null)
        {
            return;
        }

        if (_markersRoot != null)
        {
            foreach (var m in _markers)
            {
                m.enabled = visible;
            }

            // The building kind comes from the bound Building. Without one, it comes from the
            // brush's data Id, but only when this object is the brush itself; other unbound views
            // return before any colouring.
            if (visible)
            {
                bool isCraft = false;
                bool isInServ = false;
                bool isManipulator = false;
                bool isSideShop = false;
                string curBuildingId = string.Empty;
                if (Building != null)
                {
                    isSideShop = Building.IsSideShop;
                    isCraft = Building.IsCraftingBuilding() && !Building.IsServiceBuilding;
                    isInServ = Building.IsServiceBuilding;
                    curBuildingId = Building.Data.Id;
                }
                else
                {
                    if (Controller.MapController.Brush == null)
                    {
                        return;
                    }
                    if (gameObject != Controller.MapController.Brush.gameObject)
                    {
                        return;
                    }
                    var id = Controller.MapController.CurrentData.Id;
                    // Classification by Id text. "SMELTER" is crafting; "SMELTER_ADV" is a
                    // service; "SIDE_SHOP" is a side shop. Ids containing MANIPULATOR or DOCK are
                    // neither crafting nor service.
                    isCraft = !id.Contains("MANIPULATOR") && id != "SIDE_SHOP" && !id.Contains("DOCK") && !id.Contains("_ADV");
                    isInServ = !id.Contains("MANIPULATOR") && id != "SIDE_SHOP" && !id.Contains("DOCK") && id.Contains("_ADV");
                    isSideShop = id == "SIDE_SHOP";
                    curBuildingId = id;
                }

                //Inputs
                if (isCraft)
                {
                    //Input markers only for crafting buildings. Input cat manipulator markers are hidden at all
                    List<string> inputBioms = null;
                    // Checks each crafting input in turn. Brush coordinates take the current depth
                    // as z. Off-map markers are hidden. Claimed territory (non-zero) and biomes
                    // outside a non-empty InputBioms list make brush markers grey and hide placed
                    // ones.
                    for (int i = 0; i < inputMarkerCoordinates.Count; i++)
                    {
                        var pos = inputMarkerCoordinates[i];
                        if (Building == null)
                        {
                            pos.z = Model.CurrentData.CurDepth;
                        }
                        if (!Logic.IsOnMap(pos))
                        {
                            inputMarkers[i].enabled = false;
                            continue;
                        }
                        inputMarkers[i].enabled = true;

                        if (Building != null)
                        {
                            inputBioms = Building.InputBioms;
                        } else
                        {
                            inputBioms = Controller.MapController.InputBioms;
                        }
                        if (Model.CurrentData.Territories[pos.x, pos.y] != 0)
                        {
                            if (Building == null)
                            {
                                inputMarkers[i].color = wrongMarker;
                            } else
                            {
                                inputMarkers[i].enabled = false;
                            }
                            
                            continue;
                        }
     
                            
 
                        if (inputBioms.Count > 0 && !inputBioms.Contains(Model.CurrentData.Bioms[pos.z][pos.x, pos.y]))
                        {
                            if (Building == null)
                            {
                                inputMarkers[i].color = wrongMarker;
                            }
                            else
                            {
                                inputMarkers[i].enabled = false;
                            }
                            continue;
                        }


                        // The value blends from bad to good colour. Example: 0.25 gives 0.25 ×
                        // good + 0.75 × bad, and it adds 0.25 to LastInputValue. A value at or
                        // below -0.5 counts as invalid: grey for the brush, hidden for a placed
                        // building.
                        float value = 0;
                        if (Building != null)
                        {
                            var buildingAsCraft = Building as CraftBuilding;
                            value = Logic.GetInputMarkerValue(pos, buildingAsCraft.Receipts);
                        } else
                        {
                            value = Logic.GetInputMarkerValue(pos, Controller.MapController.CurReceipts);
                        }
                        if (value > -0.5f)
                        {
                            LastInputValue += value;
                            inputMarkers[i].color = goodMarker * value + badMarker * (1f - value);
                        }
                        else
                        {
                            if (Building == null)
                            {
                                inputMarkers[i].color = wrongMarker;
                            }
                            else
                            {
                                inputMarkers[i].enabled = false;
                            }
                        }
                    }
                }
                //Inputs
                else if (isInServ)
                {
                    // Services check only the first input, on the current layer. An empty tile is
                    // good unless its biome, followed by ";", appears in ImpassableBioms. A
                    // transporter is good, and any other building is wrong. An off-map tile shows
                    // grey on the brush and is hidden on a placed building.
                    var pos = inputMarkerCoordinates[0];
                    pos.z = Model.CurrentData.CurDepth;
                    if (!Logic.IsOnMap(pos))
                    {
                        if (Building == null)
                        {
                            inputMarkers[0].enabled = true;
                            inputMarkers[0].color = wrongMarker;
                        } else
                        {
                            inputMarkers[0].enabled = false;
                        }
                    }
                    else
                    {
                        var loc = Map.CurLayer.Buildings[pos.x, pos.y];
                        if (loc == null)
                        {
                            var biom = Model.CurrentData.Bioms[pos.z][pos.x, pos.y];
                            if (StaticData.Settings.ImpassableBioms.Contains(biom + ";"))
                            {
                                inputMarkers[0].color = wrongMarker;
                            }
                            else
                            {
                                inputMarkers[0].color = goodMarker;
                            }
                        }
                        else if (!loc.IsTransporter)
                        {
                            inputMarkers[0].color = wrongMarker;
                        }
                        else
                        {
                            inputMarkers[0].color = goodMarker;
                        }
                    }
                }
                else
                {
                    //Manipulators
                    bool isCatManipulator = false;
                    if (Building != null)
                    {
                        isManipulator = Building.IsManipulator;
                        isCatManipulator = Building.IsCatManipulator;
                    }
                    else
                    {
                        if (Controller.MapController.Brush == null)
                        {
                            return;
                        }
                        if (gameObject != Controller.MapController.Brush.gameObject)
                        {
                            return;
                        }
                        isManipulator = Controller.MapController.CurrentData.Id.Contains("MANIPULATOR");
                        isCatManipulator = Controller.MapController.CurrentData.Type == "SMART_MANIPULATOR";
                    }
                    if (isManipulator)
                    {
                        var pos = inputMarkerCoordinates[0];
                        pos.z = Model.CurrentData.CurDepth;
                        if (!Logic.IsOnMap(pos))
                        {
                            if (Building == null)
                            {
                                inputMarkers[0].enabled = true;
                                inputMarkers[0].color = wrongMarker;
                            }
                            else
                            {
                                inputMarkers[0].enabled = false;
                            }
                        }
                        else
                        {
                            var loc = Map.CurLayer.Buildings[pos.x, pos.y];
                            if (loc == null)
                            {
                                var biom = Model.CurrentData.Bioms[pos.z][pos.x, pos.y];
                                if (StaticData.Settings.ImpassableBioms.Contains(biom + ";"))
                                {
                                    inputMarkers[0].color = wrongMarker;
                                }
                                else
                                {
                                    inputMarkers[0].color = goodMarker;
                                }
                            }
                            else if (loc.IsCatOrigin() || loc.IsManipulator || loc.IsServiceBuilding || loc.IsDataStorage || loc.IsML()|| loc.IsLab || loc.IsResource || loc.PocketRef == null || (isCatManipulator && (loc.IsCraftingBuilding() || (isCatManipulator && (loc.IsDock || (isCatManipulator && loc.IsStock()))))))
                            {
                                inputMarkers[0].color = wrongMarker;
                            }
                            else
                            {
                                inputMarkers[0].color = goodMarker;
                            }
                        }
                    }
                    else if (isSideShop)
                    {
                        //Side shops
                        var pos = inputMarkerCoordinates[0];
                        pos.z = Model.CurrentData.CurDepth;
                        if (!Logic.IsOnMap(pos))
                        {
                            if (Building == null)
                            {
                                inputMarkers[0].enabled = true;
                                inputMarkers[0].color = wrongMarker;
                            } else
                            {
                                inputMarkers[0].enabled = false;
                            }
                        }
                        else
                        {
                            var loc = Map.CurLayer.Buildings[pos.x, pos.y];
                            if (loc == null)
                            {
                                var biom = Model.CurrentData.Bioms[pos.z][pos.x, pos.y];
                                if (StaticData.Settings.ImpassableBioms.Contains(biom + ";"))
                                {
                                    inputMarkers[0].color = wrongMarker;
                                }
                                else
                                {
                                    inputMarkers[0].color = goodMarker;
                                }
                            }
                            else if (loc.IsTransporter)
                            {
                                inputMarkers[0].color = goodMarker;
                            }
                            else
                            {
                                inputMarkers[0].color = wrongMarker;
                            }
                        }
                    }
                }

                // Output arrows turn 90 degrees clockwise per rotation step. Example: angle 1
                // gives -90 degrees around z.
                var angle = Building != null ? Building.Angle : Controller.MapController.AngleState;
                foreach (var m in outputMarkers)
                {
                    m.transform.eulerAngles = new Vector3(0, 0, -90 * (angle));
                }

                //Outputs
                if (isInServ)
                {
                    // Service output: an empty passable tile, a shop or a transporter is good;
                    // anything else is wrong.
                    var pos = outputMarkerCoordinates[0];
                    pos.z = Model.CurrentData.CurDepth;
                    if (!Logic.IsOnMap(pos))
                    {
                        if (Building == null)
                        {
                            outputMarkers[0].enabled = true;
                            outputMarkers[0].color = wrongMarker;
                        }
                        else
                        {
                            outputMarkers[0].enabled = false;
                        }
                    }
                    else
                    {
                        var loc = Map.CurLayer.Buildings[pos.x, pos.y];
                        if (loc == null)
                        {
                            var biom = Model.CurrentData.Bioms[pos.z][pos.x, pos.y];
                            if (StaticData.Settings.ImpassableBioms.Contains(biom + ";"))
                            {
                                outputMarkers[0].color = wrongMarker;
                            }
                            else
                            {
                                outputMarkers[0].color = goodOutMarker;
                            }
                        }
                        else if (!loc.IsShop() && !loc.IsTransporter)
                        {
                            outputMarkers[0].color = wrongMarker;
                        }
                        else
                        {
                            outputMarkers[0].color = goodOutMarker;
                        }
                    }
                }
                else if (isManipulator)
                {
                    // Manipulator output: an empty passable tile or a building outside the
                    // rejected kinds is good. Tunnels are rejected here, and they are not rejected
                    // for the input.
                    var pos = outputMarkerCoordinates[0];
                    if (!Logic.IsOnMap(pos))
                    {
                        outputMarkers[0].enabled = false;
                    }
                    else
                    {

                        pos.z = Model.CurrentData.CurDepth;
                        var loc = Map.CurLayer.Buildings[pos.x, pos.y];
                        if (loc == null)
                        {
                            var biom = Model.CurrentData.Bioms[pos.z][pos.x, pos.y];
                            if (StaticData.Settings.ImpassableBioms.Contains(biom + ";"))
                            {
                                outputMarkers[0].color = wrongMarker;
                            }
                            else
                            {
                                outputMarkers[0].color = goodOutMarker;
                            }
                        }
                        else if (loc.IsCatOrigin() ||
                            loc.IsTunnel() ||
                            loc.IsManipulator || loc.IsDataStorage || loc.IsML() || loc.IsLab || loc.IsResource || loc.PocketRef == null)
                        {
                            outputMarkers[0].color = wrongMarker;
                        }
                        else
                        {
                            outputMarkers[0].color = goodOutMarker;
                        }
                    }
                }
                else
                {
                    // All other buildings: each output is checked. An off-map output turns grey
                    // but stays visible.
                    for (int i = 0; i < outputMarkers.Count; i++)
                    {
                        var pos = outputMarkerCoordinates[i];
                        pos.z = Model.CurrentData.CurDepth;
                        if (!Logic.IsOnMap(pos))
                        {
                            outputMarkers[i].color = wrongMarker;
                            continue;
                        }
                        var loc = Map.CurLayer.Buildings[pos.x, pos.y];
                        if (loc == null)
                        {
                            var biom = Model.CurrentData.Bioms[pos.z][pos.x, pos.y];
                            if (StaticData.Settings.ImpassableBioms.Contains(biom + ";"))
                            {
                                outputMarkers[i].color = wrongMarker;
                            }
                            else
                            {
                                outputMarkers[i].color = goodOutMarker;
                            }
                        }
                        else if (loc.IsManipulator || loc.IsDataStorage || loc.IsML() || loc.IsLab || loc.IsResource || loc.PocketRef == null)
                        {
                            outputMarkers[i].color = wrongMarker;
                        }
                        else if (isSideShop)
                        {
                            if (loc.IsShop() || loc.IsTransporter)
                            {
                                outputMarkers[i].color = goodOutMarker;
                            }
                            else
                            {
                                outputMarkers[i].color = wrongMarker;
                            }
                        }
                        else
                        {
                            //Crafting
                            if (loc.IsShop() || loc.IsStock() || loc.IsTransporter || loc.Data.Id == curBuildingId || loc.IsDock)
                            {
                                outputMarkers[i].color = goodOutMarker;
                            }
                            else if (isCraft)
                            {


                                string outputInTownProduct = string.Empty;
                                var loca = loc as CraftBuilding;
                                if (loc.IsServiceBuilding)//Any output buildings are welcome except advanced services
                                {
                                    loca = null;
                                }
                                else
                                if (Building != null)
                                {
                                    // A placed building uses the first output key of its first
                                    // receipt; the brush uses the controller's OutProduct.
                                    outputInTownProduct = new List<string>((Building as CraftBuilding).Receipts[0].Output.Keys)[0];
                                }
                                else
                                {
                                    outputInTownProduct = Controller.MapController.OutProduct;
                                }
                                bool contains = false;
                                if (loca != null)
                                {
                                    foreach (var product in loca.CPocket.SpecifiedLimits)
                                    {
                                        if (product.Key.Contains(outputInTownProduct))
                                        {
                                            contains = true;
                                            break;
                                        }
                                    }
                                }

                                if (contains)
                                {
                                    outputMarkers[i].color = goodOutMarker;
                                }
                                else
                                {
                                    outputMarkers[i].color = wrongMarker;
                                }
                            }
                            else
                            {
                                // Non-crafting, non-side-shop kinds, such as docks, accept any
                                // remaining building.
                                outputMarkers[i].color = goodOutMarker;
                            }
                            
                        }
                    }
                }
            }
            // The marker root's activity always follows the visible argument, even when colouring
            // was skipped.
            _markersRoot.gameObject.SetActive(visible);
            PlaceRHelp();
            PlaceIntHelp();
            if (InteractableHelp != null)
            {
                InteractableHelp.enabled = visible;
            }
            if (RHelp != null)
            {
                RHelp.enabled = visible;
                // The rotate hint is kept active only while the first key bound to
                // KEYS_ROTATE_RIGHT is R, since its sprite shows that letter.
                RHelp.gameObject.SetActive(Model.GlobalData.InputController.Keys["KEYS_ROTATE_RIGHT"][0] == KeyCode.R);
            }
        }
    }

    bool readyToMove = false;
    /// <summary>
    /// Ready-to-move shows a half-transparent grey. Highlight keeps that look while the flag is
    /// set.
    /// </summary>
    public void SetReadyToMove(bool state)
    {
        readyToMove = state;
        if (state)
        {
            var col = Color.gray;
            col.a = 0.5f;
            _sprite.color = col;
        }
        else
        {
            _sprite.color = Color.white;
        }
    }

    /// <summary>
    /// Stores the hover state. For blueprints, the colour is the average of the highlight or
    /// blueprint colour with the blueprint colour, so unhovered is the pure blueprint colour. Alpha
    /// is 0.33 inside a scheme or under the depth-0 buildings root, and 1 elsewhere.
    /// </summary>
    public virtual void Highlight(bool visible, Vector3Int point)
    {
        hovered = visible;
        if (readyToMove)
        {
            var col = Color.gray;
            col.a = 0.5f;
            _sprite.color = col;
        }
        else
        if (Building != null)
        {
            if (Building.Blueprint)
            {
                var col = visible ? Controller.ViewSettings.HighlightColor : Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR");
                col /= 2;
                col += Logic.GetUIColorAsNormalizaedFloat("BLUEPRINT_COLOR") / 2;
                if (Building.InsideBlueprintScheme)
                {
                    col.a = 0.33f;
                }
                else
                {
                    col.a = gameObject.transform.parent == Map.MapLayers[0].BuildingsRoot ? 0.33f : 1f;
                }
                _sprite.color = col;
                return;
            }
        }
        _sprite.color = visible ? Controller.ViewSettings.HighlightColor : Color.white;
    }

    /// <summary>
    /// Puts the rotate hint at the largest x and largest y over all tiles, plus half a unit.
    /// Example: tiles (3,4) and (4,5) give (4.5, 5.5). Starting from -int.MaxValue lets any tile
    /// win.
    /// </summary>
    protected void PlaceRHelp()
    {
        if (RHelp == null)
        {
            return;
        }
        if (Building == null)
        {
            return;
        }


        var res = Vector3.one * -int.MaxValue;
        res.z = 0;

        foreach (var tile in Building.tiles)
        {
            if (tile.x > res.x)
            {
                res.x = tile.x;
            }
            if (tile.y > res.y)
            {
                res.y = tile.y;
            }
        }

        res.x += 0.5f;
        res.y += 0.5f;

        RHelp.transform.position = res;
    }

    /// <summary>
    /// Puts the click hint at the smallest x and largest y, offset by (-0.5, +0.5). The example
    /// tiles give (2.5, 5.5).
    /// </summary>
    protected void PlaceIntHelp()
    {
        if (InteractableHelp == null)
        {
            return;
        }
        if (Building == null)
        {
            return;
        }


        var res = new Vector3(int.MaxValue, -int.MaxValue, 0);

        foreach (var tile in Building.tiles)
        {
            if (tile.x < res.x)
            {
                res.x = tile.x;
            }
            if (tile.y > res.y)
            {
                res.y = tile.y;
            }
        }

        res.x -= 0.5f;
        res.y += 0.5f;

        InteractableHelp.transform.position = res;
    }

    /// <summary>
    /// Puts the lock badge at the largest x and smallest y, offset by (+0.5, -0.5). The example
    /// tiles give (4.5, 3.5).
    /// </summary>
    protected virtual void PlaceLockIndicator()
    {
        if (LockIndicator == null)
        {
            return;
        }
        if (Building == null)
        {
            return;
        }


        var res = new Vector3(-int.MaxValue, int.MaxValue, 0);

        foreach (var tile in Building.tiles)
        {
            if (tile.x > res.x)
            {
                res.x = tile.x;
            }
            if (tile.y < res.y)
            {
                res.y = tile.y;
            }
        }

        res.x += 0.5f;
        res.y -= 0.5f;

        LockIndicator.transform.position = res;
    }

    /// <summary>
    /// Creates the lock badge once, in red for an editor lock and white otherwise. It stays hidden
    /// until SwitchMarkers enables it, and it is destroyed again when the building is unlocked. The
    /// lock badge is handled before the _marker check, so it works on views without marker
    /// templates.
    /// </summary>
    public virtual void SetMarkers(Building building) {
        if (building == null)
        {
            return;
        }

        if (building.Locked || building.LockedInEditor)
        {
            if (LockIndicator == null)
            {
                var go = new GameObject("LOCKED_HELP");
                go.isStatic = true;
                go.transform.SetParent(transform);
                var s = go.AddComponent<SpriteRenderer>();
                s.color = building.LockedInEditor ? Color.red : Color.white;
                LockIndicator = s;
                s.sprite = Logic.GetSprite("Markers/Locked");
                s.sortingLayerName = "Overlay";
                s.sortingOrder =21;
                s.enabled = false;
            }
        } else
        {
            if (LockIndicator != null)
            {
                DestroyImmediate(LockIndicator.gameObject);
            }
        }
        PlaceLockIndicator();

        if (_marker == null)
        {
            return;
        }

        // The rotate and click hints are created once each, for rotatable and interactable data,
        // under the marker root. After that they are only re-placed.
        if (RHelp == null && building.Data.Rotatable)
        {
            GameObject go = new GameObject("R_HELP");
            go.transform.SetParent(_markersRoot.transform);
            go.isStatic = true;
            SpriteRenderer s = go.AddComponent<SpriteRenderer>();
            RHelp = s;
            s.sprite = Logic.GetSprite("Markers/R");
            s.sortingLayerName = "Overlay";
            s.sortingOrder = 21;

        }

        if (InteractableHelp == null && building.Data.Interactable)
        {
            GameObject go = new GameObject("INT_HELP");
            go.isStatic = true;
            go.transform.SetParent(_markersRoot.transform);
            SpriteRenderer s = go.AddComponent<SpriteRenderer>();
            InteractableHelp = s;
            s.sprite = Logic.GetSprite("Markers/LMB");
            s.sortingLayerName = "Overlay";
            s.sortingOrder = 21;
        }

        PlaceRHelp();
        PlaceIntHelp();
        

        var inputs = Building.inputs;
        var outputs = Building.outputs;
        SetMarkers(inputs, outputs);
    }

    public virtual void BuildigPlacedOnMap()
    {

    }

    /// <summary>
    /// Grows the pool to inputs plus outputs and never shrinks it. Inputs fill the first slots and
    /// outputs the following ones. Example: 2 inputs and 1 output use _markers[0] and [1] for
    /// inputs and [2] for the output. A null array leaves that side's lists as they were.
    /// </summary>
    public virtual void SetMarkers(Vector3Int[] inputs, Vector3Int[] outputs)
    {
        if (_marker == null)
        {
            return;
        }

        if (_markers == null)
        {
            _markers = new List<SpriteRenderer>();
            _markers.Add(_marker);
        }
        int count = (inputs == null ? 0 : inputs.Length) + (outputs == null ? 0 : outputs.Length);
        while (_markers.Count < count)
        {
            var loc = Instantiate(_marker.gameObject, Vector3.zero, Quaternion.identity, _markersRoot).GetComponent<SpriteRenderer>();
            _markers.Add(loc);
        }

        int cur = 0;
        if (inputs != null)
        {
            inputMarkerCoordinates.Clear();
            inputMarkers.Clear();
            foreach (var inp in inputs)
            {
                var loc = _markers[cur];
                inputMarkers.Add(loc);
                inputMarkerCoordinates.Add(inp);
                // Marker positions use the tile coordinates directly as world positions. Colours
                // are reset to the default input/output tint until SwitchMarkers recolours them.
                loc.transform.position = inp;
                loc.sprite = Logic.GetSprite("Markers/Input");
                loc.color = Logic.GetUIColor("INPUT_MARKER").AsNormalizedFloat();
                cur++;
            }
        }

        if (outputs != null)
        {
            outputMarkerCoordinates.Clear();
            outputMarkers.Clear();
            foreach (var outp in outputs)
            {
                var loc = _markers[cur];
                outputMarkers.Add(loc);
                outputMarkerCoordinates.Add(outp);
                // Output markers get only their position here. SwitchMarkers sets their rotation
                // from the building angle.
                loc.transform.position = outp;
                loc.sprite = Logic.GetSprite("Markers/Output");
                loc.color = Logic.GetUIColor("OUTPUT_MARKER").AsNormalizedFloat();
                cur++;
            }
        }
    }
}
