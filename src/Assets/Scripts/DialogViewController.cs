/*
 * Shows a timed speech-bubble dialog above a shop in three phases: the customer with the requested
 * items, then a price or out-of-stock answer, then the customer's emotion. Play checks the map
 * layer, activates the object and starts the PlayDialog coroutine. PlayDialog fills pooled request
 * entries, waits between the phases and hides everything at the end. While a dialog plays, Update
 * keeps the view pinned to the position given to SetWorldPosition. HideOnWrongMapLayer is
 * subscribed to depth changes and hides the view whenever the shop's depth differs from the
 * current one. AssociateWithBuilding has to run before Play, because Play reads building.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DialogViewController : ActiveComponent
{
    [SceneBind("CProduct")] private Transform requestsRoot;
    [SceneBind("CProduct/Requests/Request")] private Transform requestPrototype;

    [SceneBind("SPrice")] private Image _sPrice;
    [SceneBind("SPrice/Coin")] private Image icon;
    [SceneBind("SPrice/OutText")] private TMP_Text outText;
    [SceneBind("SPrice/Answers")] private Transform answerLayout;
    [SceneBind("SPrice/Answers/Answer")] private Transform answerPrototype;

    [SceneBind("CEmotion")] private Image СEmotion;
    [SceneBind("CEmotion/NotAvialable")] private Transform notAvialableEmotion;
    [SceneBind("CEmotion/NotAvialable/MinusFriend")] private Transform MinusFriendNotAvialable;
    [SceneBind("CEmotion/Negative")] private Transform negativeEmotion;
    [SceneBind("CEmotion/Negative/MinusFriend")] private Transform MinusFriendNegative;
    [SceneBind("CEmotion/Negative/Money")] private TMP_Text catMoney;
    [SceneBind("CEmotion/Positive")] private Transform positiveEmotion;
    [SceneBind("CEmotion/Positive/PlusFriend")] private Transform PlusFriend;

    [SceneBind("Customer")] private Image customerMain;
    [SceneBind("Customer/Customer")] private Image customerIcon;

    /// <summary>
    /// Pool of cloned request entries. It only grows; entries beyond the current desired-item count
    /// are hidden, not destroyed.
    /// </summary>
    List<TradeItemPlustCost> requests = new List<TradeItemPlustCost>();
    List<TradeItemPlustCost> answers = new List<TradeItemPlustCost>();

    private Shop building = null;

    public void AssociateWithBuilding(Shop shop)
    {
        building = shop;
        ShopAssociated = true;
    }

    RectTransform _rect;
    Vector3 _worldPosition;
    bool _isPlaying = false;

    public bool ShopAssociated = false;

    private void HideOnWrongMapLayer()
    {
        if (building == null)
            return;

        if (Model.CurrentData == null)
            return;

        // When the depths match, only the root object is reactivated; the child panels stay as
        // they were.
        if (building.Coordinate.z != Model.CurrentData.CurDepth)
        {
            gameObject.SetActive(false);
            requestsRoot.gameObject.SetActive(false);
            _sPrice.gameObject.SetActive(false);
            СEmotion.gameObject.SetActive(false);
            customerMain.gameObject.SetActive(false);
            // Deactivating the object stops its running coroutine, so the flag is reset here.
            // Otherwise the next PlayDialog would still find it set and exit at once.
            _isPlaying = false;
            return;
        }

        gameObject.SetActive(true);
    }

    protected override void OnInit()
    {
        foreach (var child in transform.GetComponentsInChildren<Transform>())
        {
            // Removes leftover cloned children, such as entries from earlier CloneUIElement calls,
            // so no stale entries remain next to the prototypes.
            if (child != null && child.gameObject != this.gameObject && child.gameObject.name.Contains("(Clone)"))
            {
                DestroyImmediate(child.gameObject);
            }
        }
        
        SceneBindContainer.BindObjects(this, transform);

        _rect = GetComponent<RectTransform>();

        // The prototypes get the component before any cloning, so each clone carries its own
        // TradeItemPlustCost.
        requestPrototype.gameObject.AddComponent<TradeItemPlustCost>();
        answerPrototype.gameObject.AddComponent<TradeItemPlustCost>();

        // Removing the listener first keeps a repeated OnInit from subscribing twice.
        Model.OnDepthChanged.RemoveListener(HideOnWrongMapLayer);
        Model.OnDepthChanged.AddListener(HideOnWrongMapLayer);

        // All panels start hidden until a dialog plays.
        requestsRoot.gameObject.SetActive(false);
        _sPrice.gameObject.SetActive(false);
        СEmotion.gameObject.SetActive(false);
        customerMain.gameObject.SetActive(false);

    }

    private void OnDestroy()
    {
        Model.OnDepthChanged.RemoveListener(HideOnWrongMapLayer);
    }

    public void SetWorldPosition(Vector3 pos)
    {
        _worldPosition = pos;
    }

    void Update()
    {
        if (_isPlaying)
        {
            // Scale is inverse to camera zoom: orthographic size 5 gives scale 1, and size 10
            // gives 0.5.
            _rect.position = RectTransformUtility.WorldToScreenPoint(Camera.main, _worldPosition);
            transform.localScale = Vector3.one * 5f / Camera.main.orthographicSize;
        }
    }

    public void Play(Shop shop, CatData cat, bool priceIsGood, bool itemAvailable, bool sold, int sumPrice, bool friendCalled, bool dessuadedFriend, bool knowledgeGained)
    {
        // Shops on another depth show nothing.
        if (building.Coordinate.z != Model.CurrentData.CurDepth)
        {
            return;
        }

        OnACEnabled();

        // The object can still be inactive through a parent, and StartCoroutine needs an active
        // object.
        if(gameObject.activeInHierarchy)
            StartCoroutine(PlayDialog(shop, cat, priceIsGood, itemAvailable, sold, sumPrice, friendCalled, dessuadedFriend));
    }

    // да, у нас показ длится зависит от его данных
    IEnumerator PlayDialog(Shop shop, CatData cat, bool priceIsGood, bool itemAvailable, bool sold, int sumPrice, bool friendCalled, bool dessuadedFriend)
    {
        // A dialog already in progress wins; the new call is dropped, not queued.
        if (_isPlaying)
            yield break;

        notAvialableEmotion.gameObject.SetActive(false);
        positiveEmotion.gameObject.SetActive(false);
        negativeEmotion.gameObject.SetActive(false);

        // Example: WorkTime 6 and time scale 1 give DELAY 2. Three waits of 1.87 plus a final 0.39
        // add up to 6, so a full dialog lasts WorkTime times the time scale.
        var DELAY = ((building.Data.WorkTime / 3f) * Model.SimulationTimeScale);
        var smallDelay = 0.13f;

        _isPlaying = true;

        //opening
        Update();
        // Before each phase, the code checks whether the shop's pocket is the drag source. If it
        // is, the remaining phases are skipped and the dialog closes at once.
        if (Controller.DragNDropController.Source != building.PocketRef)
        {
            // requests
            requestPrototype.gameObject.SetActive(true);

            // Clones only as many entries as the pool lacks: with 2 pooled and 3 desired, one is
            // cloned.
            for (int i = requests.Count; i < shop.CurrentDesiredItems.Count; i++)
            {
                var entry = UnityUtils.CloneUIElement(requestPrototype.gameObject).GetComponent<TradeItemPlustCost>();
                entry.Init();
                requests.Add(entry);
            }

            int p = 0;
            foreach (var item in shop.CurrentDesiredItems)
            {
                // Relies on the loop above having made requests at least as long as
                // CurrentDesiredItems.
                requests[p].SetData(item.Key, "x" + item.Value);
                requests[p].gameObject.SetActive(true);
                p++;
            }

            for (int i = shop.CurrentDesiredItems.Count; i < requests.Count; i++)
            {
                requests[i].gameObject.SetActive(false);
            }

            // The prototype is shown only while cloning so the copies start active. It is hidden
            // again so it never appears itself.
            requestPrototype.gameObject.SetActive(false);
            customerMain.gameObject.SetActive(true);
            customerIcon.sprite = Logic.GenerateCatSprite(cat, false);

            requestsRoot.gameObject.SetActive(true);

            yield return new WaitForSeconds(DELAY - smallDelay);

            // answers
            if (Controller.DragNDropController.Source != building.PocketRef)
            {
                // The coin icon and the answer row show only when the item is in stock.
                icon.enabled = itemAvailable;

                if (!itemAvailable)
                {
                    outText.text = Localization.TextResources.GetString("OUT_OF_STOCK", true);
                }
                else
                {
                    outText.text = sumPrice.ToString();
                }

                answerLayout.gameObject.SetActive(itemAvailable);

                _sPrice.gameObject.SetActive(true);

                answerPrototype.gameObject.SetActive(false);


                yield return new WaitForSeconds(DELAY - smallDelay);

                // emotion
                if (Controller.DragNDropController.Source != building.PocketRef)
                {
                    СEmotion.gameObject.SetActive(true);

                    // Exactly one emotion panel is shown: unavailable, sold (positive), or refused
                    // (negative, with the cat's money).
                    if (!itemAvailable)
                    {
                        notAvialableEmotion.gameObject.SetActive(true);

                        MinusFriendNotAvialable.gameObject.SetActive(dessuadedFriend);
                    }
                    else if (sold)
                    {
                        positiveEmotion.gameObject.SetActive(true);

                        PlusFriend.gameObject.SetActive(friendCalled);
                    }
                    else
                    {
                        MinusFriendNegative.gameObject.SetActive(dessuadedFriend);

                        negativeEmotion.gameObject.SetActive(true);

                        catMoney.text = cat.Money.ToString();
                    }
                    yield return new WaitForSeconds(DELAY - smallDelay);

                    yield return new WaitForSeconds(smallDelay * 3);
                }
            }
        }

        // closing
        requestsRoot.gameObject.SetActive(false);
        _sPrice.gameObject.SetActive(false);
        СEmotion.gameObject.SetActive(false);
        customerMain.gameObject.SetActive(false);
        // Clearing the flag lets the next Play start a new dialog.
        _isPlaying = false;
    }

    protected override void OnACEnabled()
    {
        // Toggling is skipped while the scene is being torn down.
        if (Model.DestroyingScene)
            return;

        gameObject.SetActive(true);
    }

    protected override void OnACDisabled()
    {
        if (Model.DestroyingScene)
            return;

        gameObject.SetActive(false);
    }
}
