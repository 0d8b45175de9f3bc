/*
 * Draws a shop building on the map and reacts to what its Shop model reports during each
 * simulation tick. Tick reads the per-tick flags on the model (pocket updated, items received or
 * gone, destroyed, trade done or started), passes them to handlers, then calls DropTickStats.
 * AssociateWithBuilding binds the Shop, gets a dialog, loads an open sprite and an interior
 * sprite, and subscribes Redraw to pocket and day/night events. Redraw shows the interior sprite
 * and the robot while a trade runs or shortly after the last customer, and the open sprite
 * otherwise. Trade results spawn coin, knowledge and occasional review bubble effects.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class SHOP_ViewController : BuildingViewController
{
    /// <summary>
    /// The dialog is fetched lazily; every path that creates it first requires the controller to be
    /// inited and the game scene to be active, so it can stay null until then.
    /// </summary>
    protected DialogViewController _dialog;

    [SceneBind("Cluster")]
    protected SpriteRenderer cluster;
    [SceneBind("ClusterTop")]
    protected SpriteRenderer ClusterTop;
    [SceneBind("Robot")]
    protected SpriteRenderer robot;


    /// <summary>
    /// Seconds the interior sprite stays after the last customer. AssociateWithBuilding replaces
    /// the default of 2 with WorkTime * SimulationTimeScale * 2; for example, WorkTime 1.5 and
    /// scale 0.5 give 1.5 seconds.
    /// </summary>
    private float OPEN_SPRITE_REDRAW_DELAY = 2f;

    /// <summary>
    /// Redraw swaps between these two sprites: the open sprite for the idle look and the
    /// "_INTERIOR" variant while customers are served.
    /// </summary>
    private Sprite _openSprite, _customerSprite;

    protected Shop shop;

    /// <summary>
    /// Holds the realtimeSinceStartup value of the last trade start or finish, which Redraw
    /// compares against OPEN_SPRITE_REDRAW_DELAY.
    /// </summary>
    private float _lastCustomerTime;

    public override void SetColor(Color c)
    {
        if (_sprite == null)
            return;

        base.SetColor(c);

        // While the blueprint brush is active, the cluster overlays are hidden instead of tinted.
        // Otherwise the base cluster turns gray and the top takes the given color.
        if (ActiveComponent.Controller.MapController.BlueprintBrush)
        {
            cluster.gameObject.SetActive(false);
            ClusterTop.gameObject.SetActive(false);
            return;
        }

        cluster.color = Color.gray;
        ClusterTop.color = c;
    }

    public override void Highlight(bool visible, Vector3Int point)
    {
        base.Highlight(visible, point);

        // Copies the main sprite's color, as left by the base highlight, onto the cluster top.
        // Blueprint buildings hide both overlays; other buildings reshow only the base.
        ClusterTop.color = _sprite.color;

        if(Building != null && Building.Blueprint)
        {
            ClusterTop.gameObject.SetActive(false);
            cluster.gameObject.SetActive(false);
        }
        else
            cluster.gameObject.SetActive(true);
    }

    protected override void OnInit()
    {
        if (ActiveComponent.Controller.isInited && ActiveComponent.Controller.GameSceneActive)
        {
            // This dialog is fetched with GetDialog(false). AssociateWithBuilding asks for one by
            // IsSideShop only if this step left it null.
            _dialog = ActiveComponent.Controller.GetDialog(false);
            _dialog.Enable();
        }
    }

    public override void Clear()
    {
        base.Clear();
    }

    // Тикающий логический метод.
    public override void Tick()
    {
        // Each check below reads state that the model raised during this tick. DropTickStats at
        // the end clears that state, so each event is handled once.
        if (Building != null)
        {
            // Обновляем склад
            if (Building.PocketRef.PocketUpdated)
            {
                // The flag is reset before the event fires, so this update invokes its listeners a
                // single time.
                Building.PocketRef.PocketUpdated = false;
                Building.PocketRef.OnPocketUpdated.Invoke();
            }

            if (Building.ItemsReceived != null)
            {
                OnItemsReceived(Building.ItemsReceived);
            }

            if (Building.ItemGone != null)
            {
                OnItemGone(Building.ItemGone);
            }

            if (Building.Destroyed)
            {
                OnBuildingDestroy();
            }

            Shop _tmpShop = Building as Shop;

            // TradeDone is checked before TradeStarted. If both are set in one tick, the finish
            // effects play first and then the dialog plays the new trade.
            if (_tmpShop.TradeDone)
            {
                OnTradeDone(_tmpShop.Customer.DesiredItems, _tmpShop.PriceIsGood, _tmpShop.ProductAvailable, _tmpShop.Sold, _tmpShop.SumMoney, _tmpShop.KnowledgeGained);
            }

            if(_tmpShop.TradeStarted)
            {
                OnTradeStarted(_tmpShop, _tmpShop.Customer, _tmpShop.PriceIsGood, _tmpShop.ProductAvailable, _tmpShop.Sold, _tmpShop.SumMoney, _tmpShop.FriendCalled, _tmpShop.FriendDissuaded, _tmpShop.KnowledgeGained);
            }

            Building.DropTickStats();
        }
    }

    // Связка контроллера вида здания с контроллером модели здания.
    public override void AssociateWithBuilding(Building building)
    {
        base.AssociateWithBuilding(building);

        shop = Building as Shop;
        // A building that is not a Shop stops here after the base association. Its sprites,
        // listeners and dialog binding are left unset.
        if (shop == null)
            return;

        if (_dialog == null && ActiveComponent.Controller.isInited && ActiveComponent.Controller.GameSceneActive)
        {
            _dialog = ActiveComponent.Controller.GetDialog(shop.IsSideShop);
            _dialog.Enable();

        }

        OPEN_SPRITE_REDRAW_DELAY = shop.Data.WorkTime * ActiveComponent.Model.SimulationTimeScale * 2;

        shop.PocketRef.OnPocketUpdated.AddListener(Redraw);

        // Buildings inside a blueprint scheme skip dialog placement. Otherwise the dialog is
        // placed on the view object registered at the building's map cell and then bound to the
        // shop.
        if(!building.InsideBlueprintScheme)
        {
            BuildingViewController _bvc;
            _bvc = Map.MapLayers[building.Coordinate.z].BuildingsObjects[building.Coordinate.x, building.Coordinate.y];

            if (_dialog != null)
            {
                if (_bvc != null)
                    _dialog.SetWorldPosition(_bvc.transform.position);

                _dialog.AssociateWithBuilding(shop);
            }


        }

        // For example, a building with id X loads "Buildings/X" and "Buildings/X_INTERIOR". If it
        // is rotatable at angle 2, it loads "Buildings/X_2" and "Buildings/X_INTERIOR_2".
        if (!Building.Data.Rotatable)
        {
            _openSprite = Logic.GetSprite("Buildings/" + Building.Data.Id);
            _customerSprite = Logic.GetSprite("Buildings/" + Building.Data.Id + "_INTERIOR");
        }
        else
        {
            _openSprite = Logic.GetSprite("Buildings/" + Building.Data.Id + "_" + Building.Angle);
            _customerSprite = Logic.GetSprite("Buildings/" + Building.Data.Id + "_INTERIOR_" + Building.Angle);
        }

        // The day/night flag is ignored; any change simply triggers a redraw.
        ActiveComponent.Model.OnDayNightChanged.AddListener(delegate (bool b) { Redraw(); });

        Redraw();
    }

    public override void OnItemsReceived(List<ItemData> items)
    {
        base.OnItemsReceived(items);
        Redraw();
    }

    public void OnTradeStarted(Shop shop, CatData cat, bool priceIsGood, bool itemAvailable, bool sold, int sumPrice, bool friendCalled, bool dessuadedFriend, bool knowledgeGained)
    {
        // The customer time is stamped before Redraw so that this redraw already picks the
        // interior sprite. The dialog plays the trade only while the view is not hidden for
        // optimization.
        _lastCustomerTime = Time.realtimeSinceStartup;
        Redraw();
        if (_dialog == null && ActiveComponent.Controller.isInited && ActiveComponent.Controller.GameSceneActive)
        {
            _dialog = ActiveComponent.Controller.GetDialog(shop.IsSideShop);
            _dialog.Enable();
        }

        if (!_dialog.ShopAssociated)
            _dialog.AssociateWithBuilding(shop);

        if (NotHiddenForOptimization)
            _dialog.Play(shop, cat, priceIsGood, itemAvailable, sold, sumPrice, friendCalled, dessuadedFriend, knowledgeGained);
    }

    public override void OnBuildingDestroy()
    {
        if (_dialog != null)
        {
            // Only the dialog's game object is deactivated; the _dialog reference is kept.
            _dialog.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Spawns a CoinFX prefab showing sprite sp, and does nothing while hidden for optimization.
    /// The count label appears only when cou is above 1; 25 coins show "x25". Scale is 64 divided
    /// by the sprite's pixel size, so a 32x16 sprite gets scale (2, 4).
    /// </summary>
    private void PlayCustomItemFX(Sprite sp, Vector3 pos, int cou = 1, float delay = 0f)
    {
        if (!NotHiddenForOptimization)
            return;

        GameObject _pc = Instantiate(Logic.GetPrefab("FX/CoinFX"), pos, Quaternion.identity);

        SpriteRenderer _sr = _pc.GetComponent<SpriteRenderer>();
        _sr.sprite = sp;

        _pc.GetComponent<Coin>().SetDelayCounter(delay);
        _pc.GetComponent<Coin>().LifeTime = 2f;

        TMPro.TMP_Text _text = _pc.GetComponentInChildren<TMPro.TMP_Text>();
        _text.gameObject.SetActive(cou > 1);
        _text.text = "x" + cou;

        float width = (int)_sr.sprite.rect.width;
        float height = (int)_sr.sprite.rect.height;
        float max = 64;
        _pc.transform.localScale = new Vector3(max / width, max / height, 1);
    }

    private void PlayBubbleFx()
    {
        // Spawns a review bubble at the shop with a 5 second lifetime and fixed scale.
        GameObject bubbleGO = Instantiate(Logic.GetPrefab("FX/CatBubbleShopFX"), this.gameObject.transform.position, Quaternion.identity);
        Coin bubbleCoin = bubbleGO.GetComponent<Coin>();
        bubbleCoin.SetDelayCounter(0);
        bubbleCoin.LifeTime = 5f;
        bubbleCoin.DynamicScale = false;
        TMPro.TMP_Text textGO = bubbleGO.GetComponentInChildren<TMPro.TMP_Text>();
        string key = string.Empty;
        // The key comes from the shop's last trade. Unsold with product available gives
        // REVIEW_N_TOO_MUCH, unsold without product gives REVIEW_N_NOT_AVL, and sold gives
        // REVIEW_P. When FriendDissuaded is false, the suffixed variant of each is used.
        if(!shop.Sold)
        {
            if (shop.ProductAvailable)
            {
                if (shop.FriendDissuaded)
                    key = "REVIEW_N_TOO_MUCH";
                else
                    key = "REVIEW_N_TOO_MUCH_MINUS_FR";
            }
            else
            {
                if (shop.FriendDissuaded)
                    key = "REVIEW_N_NOT_AVL";
                else
                    key = "REVIEW_N_NOT_AVL_MINUS_FR";
            }
        }
        else
        {
            if (shop.FriendDissuaded)
                key = "REVIEW_P";
            else
                key = "REVIEW_P_PLUS_FR";
        }
        // The localized text holds ';'-separated variants, and one is chosen at random; "A;B;C"
        // yields A, B or C.
        textGO.text = Localization.TextResources.GetString(key).Split(';').GetRandomItem().ToString();
    }

    public void OnTradeDone(Dictionary<string, int> desiredItems, bool priceIsGood, bool itemAvailable, bool sold, int sumMoney, bool KnowledgeGained)
    {
        if(sold)
        {
            // Coin and knowledge effects appear only for sales on the depth currently shown. The
            // coin count is sumMoney, and the knowledge icon starts 1.5 seconds later.
            if(shop.Coordinate.z == ActiveComponent.Model.CurrentData.CurDepth)
            {
                PlayCustomItemFX(Logic.GetItemSprite("COIN"), this.gameObject.transform.position, sumMoney);

                if (KnowledgeGained)
                {
                    PlayCustomItemFX(Logic.GetItemSprite("CAT_KNOWLEDGE"), this.gameObject.transform.position, 1, 1.5f);
                }
            }
        }

        // Only non-side shops show a bubble. It appears on roughly one trade in ten, and only
        // while the camera zoom is below the CatZoomLock setting.
        if (!shop.IsSideShop && Logic.Random(0f, 1f) < 0.1f && ActiveComponent.Controller.Camera.GetZoom() < ActiveComponent.StaticData.Settings.CatZoomLock)
        {
            PlayBubbleFx();
        }

        _lastCustomerTime = Time.realtimeSinceStartup;
        // The delayed Redraw lands just after the interior window ends (delay plus one fixed
        // step), so the open sprite returns even if nothing else redraws. The immediate Redraw
        // shows the interior now.
        Invoke("Redraw", OPEN_SPRITE_REDRAW_DELAY + Time.fixedDeltaTime);
        Redraw();
    }

    public override void OnItemGone(ItemData item)
    {
        base.OnItemGone(item);
        Redraw();
    }

    public override void ForceRedrawAfterRelocation()
    {
        // With a bound building, sprites come from its data and angle. Without one, they come from
        // the map controller's current data and AngleState. Only that rotatable branch assigns the
        // main sprite directly before ForceRedraw.
        if (Building != null)
        {
            if (!Building.Data.Rotatable)
            {
                _openSprite = Logic.GetSprite("Buildings/" + Building.Data.Id);
                _customerSprite = Logic.GetSprite("Buildings/" + Building.Data.Id + "_INTERIOR");
            }
            else
            {
                _openSprite = Logic.GetSprite("Buildings/" + Building.Data.Id + "_" + Building.Angle);
                _customerSprite = Logic.GetSprite("Buildings/" + Building.Data.Id + "_INTERIOR_" + Building.Angle);
            }
        }
        else
        {
            if (!ActiveComponent.Controller.MapController.CurrentData.Rotatable)
            {
                _openSprite = Logic.GetSprite("Buildings/" + ActiveComponent.Controller.MapController.CurrentData.Id);
                _customerSprite = Logic.GetSprite("Buildings/" + ActiveComponent.Controller.MapController.CurrentData.Id + "_INTERIOR");
            }
            else
            {
                _openSprite = Logic.GetSprite("Buildings/" + ActiveComponent.Controller.MapController.CurrentData.Id + "_" + ActiveComponent.Controller.MapController.AngleState);
                _customerSprite = Logic.GetSprite("Buildings/" + ActiveComponent.Controller.MapController.CurrentData.Id + "_INTERIOR_" + ActiveComponent.Controller.MapController.AngleState);
                _sprite.sprite = _openSprite;
            }
        }

        ForceRedraw();
    }

    // Внутренний метод перерисовки спрайтов здания.
    protected override void Redraw()
    {
        // Nothing is drawn while acEnabled is false. Without a main sprite or a bound shop, only
        // the robot is hidden.
        if (!acEnabled) return;

        if (_sprite == null)
        {
            if (robot != null)
                robot.gameObject.SetActive(false);
            return;
        }

        if(shop == null)
        {
            if (robot != null)
                robot.gameObject.SetActive(false);
            return;
        }

        // The dialog is re-placed on every redraw onto the view object at the shop's cell, and is
        // created there if still missing.
        if (!shop.InsideBlueprintScheme)
        {
            BuildingViewController _bvc;
            _bvc = Map.MapLayers[shop.Coordinate.z].BuildingsObjects[shop.Coordinate.x, shop.Coordinate.y];

            if (_bvc != null)
            {
                if (_dialog == null && ActiveComponent.Controller.isInited && ActiveComponent.Controller.GameSceneActive)
                {
                    _dialog = ActiveComponent.Controller.GetDialog(shop.IsSideShop);
                    _dialog.Enable();

                }

                if (_dialog != null)
                    _dialog.SetWorldPosition(_bvc.transform.position);
            }
        }

        cluster.color = Logic.GetClusterColor(shop.ClusterId);

        // The cluster overlays take the main sprite's sorting layer so they draw in the same layer
        // as the building.
        cluster.sortingLayerName = _sprite.sortingLayerName;
        ClusterTop.sortingLayerName = _sprite.sortingLayerName;

        // Example: with a delay of 1.5 and the last customer at 10.0, time 11.0 gives 1.0 < 1.5
        // and shows the interior. At time 11.6 the open sprite shows, unless a trade is still in
        // progress.
        if (shop.TradeInProgress || Time.realtimeSinceStartup - _lastCustomerTime < OPEN_SPRITE_REDRAW_DELAY)
        {
            _sprite.sprite = _customerSprite;

            SetScale(false);
            
            if (robot != null)
            {
                // The robot shows only when this view is parented under the current layer's
                // BuildingsRoot.
                robot.gameObject.SetActive(transform.parent == Map.CurLayer.BuildingsRoot);
                robot.enabled = transform.parent == Map.CurLayer.BuildingsRoot;
            }
        }
        else
        {
            _sprite.sprite = _openSprite;
            SetScale(false);

            if(robot != null)
                robot.gameObject.SetActive(false);
        }

        if (robot != null)
        {
            robot.sortingLayerName = _sprite.sortingLayerName;
        }
    }

}
