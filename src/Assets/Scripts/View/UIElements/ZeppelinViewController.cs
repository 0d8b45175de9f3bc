/*
 * Draws a zeppelin as a stack of sprites (body, a high-altitude sprite, a shadow, two tinted
 * colour layers and a warning icon) and moves it along one leg at a time. Until SetData binds a
 * Zeppelin, the view is a fake visual that runs a route set by SetCurRoute and reverses at each
 * end. After SetData, LockStartTickStats copies the model's leg and status at the start of every
 * tick, and Update interpolates between ticks. Update advances curTimer, places the root at from +
 * dir * curTimer / moveTime, scales the root up for cruising and ends by calling
 * UpdateVisualFromHeight. UpdateVisualFromHeight chooses between Main and High and syncs the
 * colour layers' alpha and animation frame. highScale is shared state: Update and
 * LockStartTickStats write it, and IsHigh, IsPointInZeppelin and the shadow offset read it.
 */
using UnityEngine;

public class ZeppelinViewController : BuildingViewController
{
    [SceneBind("Shadow")] SpriteRenderer Shadow;
    [SceneBind("Main/Warning")] SpriteRenderer Warning;
    /// <summary>
    /// Endpoints of the current leg, with dir kept equal to to - from so that position can be
    /// interpolated linearly.
    /// </summary>
    Vector3 from = Vector3.zero;
    Vector3 to = Vector3.zero;
    Vector3 dir = Vector3.zero;
    /// <summary>
    /// Duration of the current leg in the same units as curTimer; fake trips derive it from
    /// distance and speed, and real ones copy it from the model.
    /// </summary>
    float moveTime = 1;
    float speed = 1;
    /// <summary>
    /// When true, reaching the end of the leg stops the trip instead of continuing;
    /// LockStartTickStats always resets it to false.
    /// </summary>
    bool oneWayTrip = true;

    private bool initedTrip = false;

    private float curTimer = 0;

    bool disableAfterTrip = false;

    /// <summary>
    /// Stays true until SetData runs; only fake visuals reverse direction at the end of a leg.
    /// </summary>
    bool fakeVisual = true;

    [SceneBind("Main")] public SpriteRenderer Main;

    [SceneBind("Main")] AnimatedSprite Animated;

    [SceneBind("Main/High")] SpriteRenderer High;

    [SceneBind("Main/ColorLayer")] AnimatedSprite ColorLayer;

    [SceneBind("Main/SecondaryColorLayer")] AnimatedSprite SecondaryColorLayer;

    [SceneBind("Main/ColorLayer")] SpriteRenderer ColorLayerSprite;

    [SceneBind("Main/SecondaryColorLayer")] SpriteRenderer SecondaryColorLayerSprite;

    public Zeppelin Zeppelin;

    /// <summary>
    /// 1 on the ground and 2 at cruise height; it sizes the hit box in IsPointInZeppelin, offsets
    /// the shadow and, above 1.5, marks the zeppelin as high.
    /// </summary>
    float highScale = 1;

    /// <summary>
    /// The bob phase, amplitude and speed are randomised per instance in SetData, so each zeppelin
    /// bobs with its own rhythm.
    /// </summary>
    float animationTimer = 0;

    float animationSpeed = 0;

    float animationSize = 0;

    /// <summary>
    /// Set when the model's CurrentMoveTime equals its Time; Update then stops advancing the
    /// position.
    /// </summary>
    bool endPath = false;

    bool movingDown = false;

    /// <summary>
    /// Binds every SceneBind field before any other method dereferences them; the warning stays
    /// hidden until a tick turns it on.
    /// </summary>
    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);
        Warning.gameObject.SetActive(false);
    }

    /// <summary>
    /// With no Zeppelin, the first entry of the semicolon-separated ZeppelinColors is used.
    /// Otherwise the highlight colour is the average of the view's HighlightColor and the scheme
    /// colour (each halved, then summed). High always gets the plain colour.
    /// </summary>
    public override void Highlight(bool visible, Vector3Int point)
    {
        Color nonhighlightColor;
        Color highlightColor;
        if (Zeppelin == null)
        {
            Main.enabled = true;
            ColorLayerSprite.enabled = true;
            SecondaryColorLayer.enabled = true;
            Color c = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.ZeppelinColors.Split(';')[0]);
            Main.color = c;
            High.color = c;
            return;
        }
        nonhighlightColor = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.ZeppelinColors.Split(';')[Zeppelin.ColorScheme]); ;
        highlightColor = ActiveComponent.Controller.ViewSettings.HighlightColor / 2 + Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.ZeppelinColors.Split(';')[(Zeppelin.ColorScheme)]) / 2;
        Main.color = visible ? highlightColor : nonhighlightColor;
        High.color = nonhighlightColor;
    }

    /// <summary>
    /// Resets the timer and computes moveTime from the current speed, so speed must already hold
    /// the right value. With the default speed of 1, a leg 20 units long lasts 20.
    /// </summary>
    public void SetCurRoute(Vector3 from, Vector3 to, bool oneWayTrip = true, bool disableAfterTrip = false)
    {
        this.from = from;
        this.to = to;
        dir = to - from;
        transform.position = from;
        curTimer = 0;
        initedTrip = true;
        moveTime = dir.magnitude / speed;
        this.oneWayTrip = oneWayTrip;
        this.disableAfterTrip = disableAfterTrip;
        CheckFlip();
    }

    /// <summary>
    /// Every layer is flipped when the leg heads toward larger x, so all the layers face the same
    /// way.
    /// </summary>
    void CheckFlip()
    {
        Main.flipX = from.x < to.x;
        High.flipX = Main.flipX;
        Shadow.flipX = Main.flipX;
        ColorLayerSprite.flipX = Main.flipX;
        SecondaryColorLayerSprite.flipX = Main.flipX;
    }

    /// <summary>
    /// Builds a placement preview from the map controller's current data, using the empty sprite
    /// set, colour scheme 0 and secondary scheme 5, with High hidden; it does nothing when there is
    /// no current data.
    /// </summary>
    public override void AssociateWithBuilding(Building b)
    {
        if (ActiveComponent.Controller.MapController.CurrentData != null)
        {
            Animated.SetSprites(Logic.GetZeppelinSprites(ActiveComponent.Controller.MapController.CurrentData.Id + "_EMPTY"), ActiveComponent.Controller.MapController.CurrentData.Width, ActiveComponent.Controller.MapController.CurrentData.Height);
            ColorLayer.SetSprites(Logic.GetZeppelinSprites(ActiveComponent.Controller.MapController.CurrentData.Id + "_COLOR"), ActiveComponent.Controller.MapController.CurrentData.Width, ActiveComponent.Controller.MapController.CurrentData.Height);
            SecondaryColorLayer.SetSprites(Logic.GetZeppelinSprites(ActiveComponent.Controller.MapController.CurrentData.Id + "_SECONDARY_COLOR"), ActiveComponent.Controller.MapController.CurrentData.Width, ActiveComponent.Controller.MapController.CurrentData.Height);
            Shadow.sprite = Logic.GetZeppelinSprite(ActiveComponent.Controller.MapController.CurrentData.Id + "_SHADOW");
            ColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.ZeppelinColors.Split(';')[0]);
            SecondaryColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.SecondaryZeppelinColors.Split(';')[5]);
            High.color = ColorLayerSprite.color;
            High.enabled = false;
            SetScale(ActiveComponent.Controller.MapController.CurrentData.Width, ActiveComponent.Controller.MapController.CurrentData.Height);
        }
    }

    /// <summary>
    /// Binds a model Zeppelin and switches the view out of fake mode.
    /// </summary>
    public void SetData(Zeppelin zeppelin)
    {
        Zeppelin = zeppelin;
        fakeVisual = false;
        // Adds Id * 10 to each layer's order; for example, Id 3 adds 30, which keeps one
        // zeppelin's layers together and above those of lower ids.
        Shadow.sortingOrder += zeppelin.Id * 10;
        Main.sortingOrder += zeppelin.Id * 10;
        ColorLayerSprite.sortingOrder += zeppelin.Id * 10;
        SecondaryColorLayerSprite.sortingOrder += zeppelin.Id * 10;
        Warning.sortingOrder += zeppelin.Id * 10;
        High.sortingOrder += zeppelin.Id * 10;
        animationTimer = Logic.Random(-1f, 1f);
        animationSize = Logic.Random(0.15f, 0.23f);
        animationSpeed = Logic.Random(0.9f, 1.1f);
        High.sprite = Logic.GetZeppelinSprite(zeppelin.Data.Id + "_HIGH");
        Shadow.sprite = Logic.GetZeppelinSprite(zeppelin.Data.Id + "_SHADOW");
        speed = zeppelin.Data.Speed;
        // Recorded so that LockStartTickStats can swap sprite sets only when emptiness changes.
        wasEmpty = zeppelin.IsEmpty();
        // The body sprite key gets an "_EMPTY" suffix when the zeppelin carries nothing.
        Animated.SetSprites(Logic.GetZeppelinSprites(zeppelin.Data.Id + (zeppelin.IsEmpty() ? "_EMPTY" : string.Empty)), zeppelin.Data.Width, zeppelin.Data.Height);
        ColorLayer.SetSprites(Logic.GetZeppelinSprites(zeppelin.Data.Id + "_COLOR"), zeppelin.Data.Width, zeppelin.Data.Height);
        SecondaryColorLayer.SetSprites(Logic.GetZeppelinSprites(zeppelin.Data.Id + "_SECONDARY_COLOR"), zeppelin.Data.Width, zeppelin.Data.Height);
        ColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.ZeppelinColors.Split(';')[zeppelin.ColorScheme]);
        SecondaryColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.SecondaryZeppelinColors.Split(';')[zeppelin.SecondaryColorScheme]);
        High.color = ColorLayerSprite.color;
        Animated.PlayLoop();
        ColorLayer.PlayLoop();
        SecondaryColorLayer.PlayLoop();
        // Runs after SetSprites because SetScale measures Main.sprite.
        SetScale(zeppelin.Data.Width, zeppelin.Data.Height);
        transform.position = Logic.GetWorldPosition(zeppelin.Coordinate);
    }

    /// <summary>
    /// Unbinds the model and drops back to ground scale; fakeVisual is not reset here.
    /// </summary>
    public override void Clear()
    {
        Zeppelin = null;
        initedTrip = false;
        highScale = 1;
    }

    /// <summary>
    /// Needs a bound Zeppelin; it reapplies both scheme colours and tells MapAndControls about the
    /// change.
    /// </summary>
    public void RedrawColor()
    {
        ColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.ZeppelinColors.Split(';')[Zeppelin.ColorScheme]);
        SecondaryColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.SecondaryZeppelinColors.Split(';')[Zeppelin.SecondaryColorScheme]);
        High.color = ColorLayerSprite.color;
        ActiveComponent.Controller.MapAndControls.UpdateZeppelinColor(Zeppelin);
    }

    /// <summary>
    /// Scales Main so that its sprite covers witdh by height cells of 64 pixels; for example, a
    /// 128-pixel-wide sprite with witdh 3 gets an x scale of 64 / 128 * 3 = 1.5. It returns without
    /// change when Main or its sprite is missing.
    /// </summary>
    protected void SetScale(int witdh, int height)
    {
        if (Main == null)
            return;
        if (Main.sprite == null)
            return;
        lastPixWidth = (int)Main.sprite.rect.width;
        var zeppelinWidth = (int)Main.sprite.rect.width;
        var zeppelinHeight = (int)Main.sprite.rect.height;
        var cellPixSize = 64;
        Main.transform.localScale = new Vector3((float)cellPixSize / zeppelinWidth * witdh,
                                              (float)cellPixSize / zeppelinHeight * height,
                                              1);
        // Warning sits under Main, so dividing by Main's x scale cancels it and keeps the icon's
        // width at 0.5 relative to Main's parent.
        Warning.transform.localScale = 1.0f / Main.transform.localScale.x * Vector3.one * 0.5f;
    }

    /// <summary>
    /// Inclusive axis-aligned box centred on the root position, with half-size Width * highScale /
    /// 2; at cruise, a zeppelin 4 units wide accepts x within ±4.
    /// </summary>
    public bool IsPointInZeppelin(Vector3 coordinate)
    {
        if (Zeppelin == null)
            return false;
        if (Zeppelin.Data == null)
            return false;
        if (coordinate.x < transform.position.x - Zeppelin.Data.Width * highScale / 2)
            return false;
        if (coordinate.x > transform.position.x + Zeppelin.Data.Width * highScale / 2)
            return false;
        if (coordinate.y < transform.position.y - Zeppelin.Data.Height * highScale / 2)
            return false;
        if (coordinate.y > transform.position.y + Zeppelin.Data.Height * highScale / 2)
            return false;
        return true;
    }

    bool hiddenForOptimization = false;

    /// <summary>
    /// Needs a bound Zeppelin; it hides the object when the current layer's tile at the zeppelin's
    /// coordinate reports false, and it snaps to the interpolated point.
    /// </summary>
    public void CheckVisualOnDepthChange()
    {
        hiddenForOptimization = !Map.CurLayer.GetTileState(Zeppelin.Coordinate);
        gameObject.SetActive(!hiddenForOptimization);
        if (initedTrip)
            transform.position = from + dir * curTimer / moveTime;
        UpdateVisualFromHeight();
    }

    bool wasEmpty = false;

    /// <summary>
    /// Fake visuals are skipped. Hidden zeppelins return before any state is copied.
    /// </summary>
    public override void LockStartTickStats()
    {
        if (fakeVisual)
            return;
        hiddenForOptimization = !Map.CurLayer.GetTileState(Zeppelin.Coordinate);
        gameObject.SetActive(!hiddenForOptimization);
        if (hiddenForOptimization)
            return;
        // The model's progress fraction becomes elapsed time; for example, 0.25 of a move time of
        // 8 gives curTimer 2.
        curTimer = Zeppelin.GetCurTime() * Zeppelin.CurrentMoveTime;
        moveTime = Zeppelin.CurrentMoveTime;
        endPath = Zeppelin.CurrentMoveTime == Zeppelin.Time;
        initedTrip = Zeppelin.PathInited;
        oneWayTrip = false;
        disableAfterTrip = false;
        from = Zeppelin.CurFrom;
        to = Zeppelin.CurTo;
        dir = to - from;
        CheckFlip();
        // Any one of the five flags shows the icon; ForceHideWarnings overrides all of them.
        Warning.gameObject.SetActive(Zeppelin.NoInterractionsInLastTrip || Zeppelin.WaitingThisTick || Zeppelin.UnloadingThisTick || Zeppelin.LoadingThisTick || Zeppelin.PausedBecouseNoWalidPath);
        if (Zeppelin.ForceHideWarnings)
            Warning.gameObject.SetActive(false);
        // The else-if chain sets priority: waiting, then unloading, loading, paused for want of a
        // path, and finally no interactions.
        if (Zeppelin.WaitingThisTick)
        {
            Warning.sprite = Logic.GetSprite("Zeppelins/UI/WAITING");
            Warning.color = Color.white;
        }
        else
        if (Zeppelin.UnloadingThisTick)
        {
            Warning.sprite = Logic.GetSprite("Zeppelins/UI/UNLOADING");
            Warning.color = Color.white;
        }
        else
        if (Zeppelin.LoadingThisTick)
        {
            Warning.sprite = Logic.GetSprite("Zeppelins/UI/LOADING");
            Warning.color = Color.white;
        }
        else
            if (Zeppelin.PausedBecouseNoWalidPath)
        {
            Warning.sprite = Logic.GetSprite("Zeppelins/UI/WARNING");
            // A route of at most one node gets the WARNING_TEXT colour; longer routes get
            // RED_WARNING.
            Warning.color = Zeppelin.Route.Path.Count <= 1 ? Logic.GetUIColorAsNormalizaedFloat("WARNING_TEXT") : Logic.GetUIColorAsNormalizaedFloat("RED_WARNING");
        }
        else
                if (Zeppelin.NoInterractionsInLastTrip)
        {
            Warning.sprite = Logic.GetSprite("Zeppelins/UI/WARNING");
            Warning.color = Logic.GetUIColorAsNormalizaedFloat("WARNING_TEXT");
        }
        highScale = 1f;

        // State mode 1 draws the warning at half alpha.
        if (ActiveComponent.Model.CurrentData.ShowZeppelinsState == 1)
        {
            Color c = Warning.color;
            c.a = 0.5f;
            Warning.color = c;
        }

        // Sprite sets change only when emptiness flips; SetScale then re-measures the new body
        // sprite.
        if (wasEmpty != Zeppelin.IsEmpty())
        {
            Animated.SetSprites(Logic.GetZeppelinSprites(Zeppelin.Data.Id + (Zeppelin.IsEmpty() ? "_EMPTY" : string.Empty)), Zeppelin.Data.Width, Zeppelin.Data.Height);
            ColorLayer.SetSprites(Logic.GetZeppelinSprites(Zeppelin.Data.Id + "_COLOR"), Zeppelin.Data.Width, Zeppelin.Data.Height);
            SecondaryColorLayer.SetSprites(Logic.GetZeppelinSprites(Zeppelin.Data.Id + "_SECONDARY_COLOR"), Zeppelin.Data.Width, Zeppelin.Data.Height);
            ColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.ZeppelinColors.Split(';')[Zeppelin.ColorScheme]);
            SecondaryColorLayerSprite.color = Logic.GetUIColorAsNormalizaedFloat(ActiveComponent.StaticData.Settings.SecondaryZeppelinColors.Split(';')[Zeppelin.SecondaryColorScheme]);
            High.color = ColorLayerSprite.color;
            SetScale(Zeppelin.Data.Width, Zeppelin.Data.Height);
        }
        wasEmpty = Zeppelin.IsEmpty();
    }

    bool nearbyBrush = false;

    void Update()
    {
        if (ActiveComponent.Model.DestroyingScene)
            return;

        if (!isInited)
            return;

        if (hiddenForOptimization)
            return;

        // Once the tick's visualisation has run for SimulationTimeScale seconds and the game is
        // paused, only the visuals are refreshed; when not paused, execution falls through.
        if (Time.time - ActiveComponent.Model.TickVisualisationStartTime >= ActiveComponent.Model.SimulationTimeScale)
            if (ActiveComponent.Model.Paused)
            {
                UpdateVisualFromHeight();
                return;
            }
        // The bob moves Main only, so the root position used for hit tests, the shadow and
        // interpolation stays on the path.
        if (!fakeVisual || initedTrip)
        {
            animationTimer += Time.deltaTime * animationSpeed;

            Main.transform.position = transform.position + Vector3.up * Mathf.Sin(animationTimer) * animationSize;

        }
        nearbyBrush = false;
        if (Zeppelin != null)
        {
            // With no path, the root snaps to the model's coordinate.
            if (!Zeppelin.PathInited)
                transform.position = Zeppelin.Coordinate;
            // Within 5 units of the map controller's coordinate, the body swaps to the High
            // sprite.
            if (ActiveComponent.Controller.MapController.CurrentData != null)
                if ((ActiveComponent.Controller.MapController.Coordinate - transform.position).magnitude < 5)
                {
                    nearbyBrush = true;
                    High.enabled = true;
                    High.color = Main.color;
                    Main.enabled = false;
                }
                else
                {
                    Main.enabled = true;
                }
            else
            {
                Main.enabled = true;
            }
            ColorLayerSprite.enabled = Main.enabled;
            SecondaryColorLayerSprite.enabled = Main.enabled;
        }
        // Outside a trip, the scale shrinks by 0.999 each frame and snaps to 1 once below 1.01, so
        // the rate depends on frame rate.
        if (!initedTrip)
        {
            if (transform.localScale.x < 1.01f)
            {
                transform.localScale = Vector3.one;
                UpdateVisualFromHeight();
                return;
            }
            transform.localScale *= 0.999f;
            UpdateVisualFromHeight();
            return; // Non inised trip is for visualisation only, if it is colled so - we dont need to update position
        }
        if (endPath)
        {
            UpdateVisualFromHeight();
            return;
        }
        if (Zeppelin != null)
            if (Zeppelin.WaitingThisTick)
            {
                UpdateVisualFromHeight();
                return;
            }
        curTimer += Time.deltaTime / ActiveComponent.Model.SimulationTimeScale;
        // One-way trips stop here and may deactivate. Fake round trips restart reversed, since
        // SetCurRoute zeroes curTimer. Real trips keep following the same formula until the next
        // LockStartTickStats.
        if (curTimer > moveTime)
        {
            if (oneWayTrip)
            {
                initedTrip = false;
                if (disableAfterTrip)
                    gameObject.SetActive(false);
                return;
            }
            if (fakeVisual)
                SetCurRoute(to, from);
        }
        // Time spent climbing or descending; speed 2 gives 5. Legs shorter than two of these stay
        // at scale 1.
        float heightTime = 10.0f / speed;

        highScale = 1f;

        if (dir.magnitude / speed < heightTime * 2)
        {
            transform.localScale = Vector3.one;
        }
        else if (curTimer < heightTime)
        {
            // The argument reaches 5 / π ≈ 1.59 radians at the end of the climb, where the sine is
            // about 1, so the scale eases from 1 to about 2; descent mirrors this using the
            // remaining time.
            float p = Mathf.Sin(curTimer / heightTime / Mathf.PI * 5);
            transform.localScale = Vector3.one * (1 + p);
            highScale = 1 + p;
        }
        else if (curTimer > moveTime - heightTime)
        {
            float p = Mathf.Sin((moveTime - curTimer) / heightTime / Mathf.PI * 5);
            transform.localScale = Vector3.one * (1 + p);
            highScale = 1 + p;
        }
        else
        {
            transform.localScale = Vector3.one * 2;
            highScale = 2;
        }
        UpdateVisualFromHeight();

        // Position is set after the scale and visuals, from the timer advanced above.
        transform.position = from + dir * curTimer / moveTime;
    }

    public bool IsHigh()
    {
        return highScale > 1.5f;
    }

    /// <summary>
    /// Recomputes the enabled state and alpha of all layers from highScale, proximity to the map
    /// controller's coordinate and ShowZeppelinsState.
    /// </summary>
    public void UpdateVisualFromHeight()
    {
        High.enabled = IsHigh() && ActiveComponent.Controller.Camera.GetZoom() > 6;
        if (highScale > 1.5f)
        {
            Color c = Main.color;
            // Main fades out as the zeppelin climbs past 1.5: alpha 1 at 1.5, 0.5 at 1.75 and 0 at
            // 2.
            c.a = (2 - highScale) / 0.5f;
            Main.color = c;
        }
        if (nearbyBrush)
        {
            High.color = Main.color;
            High.enabled = true;
        }
        Main.enabled = !nearbyBrush;
        if (Zeppelin != null)
        {
            // The shadow drops 4 units per unit of highScale above 1, so it sits 4 below the root
            // at cruise.
            Shadow.transform.position = transform.position + 4 * Vector3.down * (highScale - 1);
        }
        else
            Shadow.transform.localPosition = Vector3.zero;

        Color ntHighCol = High.color;
        ntHighCol.a = 1;
        // Mode 1 shows only High, at alpha 0.75; mode 0 away from the map controller's coordinate
        // shows an opaque Main without High. Other values keep the choice made above.
        if (ActiveComponent.Model.CurrentData.ShowZeppelinsState == 1)
        {
            Main.enabled = false;
            High.enabled = true;
            ntHighCol.a = 0.75f;
        }
        else if (ActiveComponent.Model.CurrentData.ShowZeppelinsState == 0 && !nearbyBrush)
        {
            Color c = Main.color;
            c.a = 1;
            Main.color = c;
            High.enabled = false;
        }

        High.color = ntHighCol;

        // The colour layers follow Main's enabled state and alpha, and their frames follow
        // Animated, so the tint stays aligned with the body.
        ColorLayerSprite.enabled = Main.enabled;
        SecondaryColorLayerSprite.enabled = Main.enabled;
        Color cCol = ColorLayerSprite.color;
        cCol.a = Main.color.a;
        ColorLayerSprite.color = cCol;

        cCol = SecondaryColorLayerSprite.color;
        cCol.a = Main.color.a;
        SecondaryColorLayerSprite.color = cCol;

        ColorLayer.FrameIndex = Animated.FrameIndex;
        SecondaryColorLayer.FrameIndex = Animated.FrameIndex;

        // Unbound views always show Main and hide High, whatever was chosen above.
        if (Zeppelin == null)
        {
            Main.enabled = true;
            High.enabled = false;
            ColorLayerSprite.enabled = Main.enabled;
            SecondaryColorLayerSprite.enabled = Main.enabled;
        }
    }
}
