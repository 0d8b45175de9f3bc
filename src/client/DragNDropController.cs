/*
 * The held stack is the state in Source, itemType, ItemQuality and ItemCount; IsEmpty is true when
 * any of them is unset or the count is zero. Pointer code picks items up with RegisterDragObject,
 * reports the pocket under the cursor with RegisterReceiver and RemoveReceiver, and drops with
 * RegisterReceiverAction. The TryMoveTo methods handle drops on map buildings by first choosing a
 * target pocket. Every drop ends in MoveHeld, which sizes the move with GetMovableCount. Update
 * clamps the held count to what the source still holds and ends the drag when nothing is left, and
 * RedrawDragged keeps the cursor icon in step.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Carries items picked from one pocket (the source) to another (the receiver) on the cursor.
// The items stay in the source pocket while they are carried; a drop removes them from the
// source and adds them to the receiver through the pockets' own methods, as far as the
// receiver accepts them. Left button: pick all / drop all; right button: pick half / drop one.
public class DragNDropController : ActiveComponent
{
    /// <summary>
    /// Bound from the named child paths by SceneBindContainer.BindObjects in OnInit; either may
    /// stay null, and each use checks for that.
    /// </summary>
    [SceneBind("DraggedItem")]
    protected Image draggedIcon;

    [SceneBind("DraggedItem/Count")]
    protected TextMeshProUGUI draggedCount;

    public BasePocket Source { get; private set; }
    public BasePocket Receiver { get; private set; }
    public string itemType { get; private set; } = string.Empty;
    public int ItemQuality { get; private set; }
    public int ItemCount { get; private set; }

    /// <summary>
    /// Building that owns Receiver, if any: blueprints are refused through it, and its
    /// PrevSaveValid is cleared after a move.
    /// </summary>
    private Building receiverBuilding;

    public bool SourceInited
    {
        get { return Source != null; }
    }

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);

        if (draggedIcon != null)
        {
            // The icon follows the cursor, so it must not catch pointer raycasts meant for the
            // slots beneath it.
            draggedIcon.raycastTarget = false;
        }
        if (draggedCount != null)
        {
            draggedCount.raycastTarget = false;
        }
        // Starts with nothing held and the icon hidden.
        Clear();
    }

    public string GetItemType()
    {
        return SourceInited ? itemType : string.Empty;
    }

    public bool IsEmpty()
    {
        return !SourceInited || string.IsNullOrEmpty(itemType) || ItemCount <= 0;
    }

    public void Clear()
    {
        Source = null;
        Receiver = null;
        receiverBuilding = null;
        itemType = string.Empty;
        ItemQuality = 0;
        ItemCount = 0;
        RedrawDragged();
    }

    // Picks items up from a slot. Returns false when something is already carried
    // (the caller then drops it with RegisterReceiverAction) or when there is nothing to pick.
    public bool RegisterDragObject(GameObject dragObject, string type, int quality, int count, BasePocket pocket, MouseState ms)
    {
        if (SourceInited)
        {
            return false;
        }
        if (pocket == null || string.IsNullOrEmpty(type) || count <= 0)
        {
            return false;
        }

        // The caller's count is capped by what the pocket really holds; the right button takes
        // half, rounded down but at least one, so 7 gives 3 and 1 gives 1.
        int take = Mathf.Min(count, CountIn(pocket, type, quality));
        if (take <= 0)
        {
            return false;
        }
        if (ms == MouseState.Right)
        {
            take = Mathf.Max(1, take / 2);
        }

        Source = pocket;
        Receiver = null;
        receiverBuilding = null;
        itemType = type;
        ItemQuality = quality;
        ItemCount = take;

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        RedrawDragged();
        return true;
    }

    // Remembers the pocket under the cursor; tells whether it would take the carried items.
    public bool RegisterReceiver(BasePocket pocket, Building building = null)
    {
        // Stored before the checks, so even the source pocket or a pocket that refuses becomes
        // Receiver; RegisterReceiverAction then lets the items go when they are dropped on the
        // source.
        Receiver = pocket;
        receiverBuilding = building;

        if (IsEmpty() || pocket == null || pocket == Source)
        {
            return false;
        }
        if (building != null && building.Blueprint)
        {
            return false;
        }
        // Probes with a single item at the held quality.
        return GetMovableCount(pocket, 1, ItemQuality) > 0;
    }

    public void RemoveReceiver(BasePocket pocket)
    {
        // Only the registered pocket clears it, so an exit from an earlier slot that arrives after
        // the next slot has registered keeps the newer one.
        if (Receiver == pocket)
        {
            Receiver = null;
            receiverBuilding = null;
        }
    }

    // Drops the carried items into the registered receiver: all that fit (left) or one (right).
    // Dropping them back on their own pocket just lets them go.
    public bool RegisterReceiverAction(MouseState ms)
    {
        if (IsEmpty() || Receiver == null)
        {
            return false;
        }

        if (Receiver == Source)
        {
            Clear();
            return true;
        }

        // The left button moves the whole held count and the right button moves one item, both at
        // the held quality.
        return MoveHeld(Receiver, receiverBuilding, ms == MouseState.Left ? ItemCount : 1, ItemQuality);
    }

    // The carried item was dropped on a shop on the map: put it on sale if needed, then move it in.
    public bool TryMoveToShop(Shop shop, MouseState ms, bool redrawWindow = false)
    {
        if (IsEmpty() || shop == null)
        {
            return false;
        }

        bool moved;
        // Dropping back onto the shop's own pocket just lets go.
        if (Source == shop.PocketRef)
        {
            Clear();
            moved = true;
        }
        else if (shop.ShopItems == null || (shop.IsCategoryShop && !shop.ShopItems.Contains(itemType)))
        {
            Fail();
            moved = false;
        }
        else
        {
            // Category shops were refused above unless the item is listed; other shops list a new
            // item in their first empty slot, and refuse it when none is free or SetItemForSale
            // fails.
            bool onSale = shop.ShopItems.Contains(itemType);
            if (!onSale)
            {
                int index = shop.ShopItems.FindIndex(i => string.IsNullOrEmpty(i));
                onSale = index >= 0 && shop.SetItemForSale(itemType, index);
                if (onSale)
                {
                    shop.PocketRef.PocketUpdated = true;
                }
            }

            if (onSale)
            {
                // Goes through the usual receiver path, so the shop pocket's limits and the
                // blueprint check apply as for any slot.
                RegisterReceiver(shop.PocketRef, shop);
                moved = RegisterReceiverAction(ms);
            }
            else
            {
                Fail();
                moved = false;
            }
        }

        // The shop window is redrawn when asked or when it is open.
        if (redrawWindow || (Controller.ShopWindow != null && Controller.ShopWindow.gameObject.activeSelf))
        {
            Controller.ShopWindow.ForceRedraw();
        }
        return moved;
    }

    // The carried item was dropped on a dock: it goes to the input slot (taking a free slot for a
    // new item), or else to the output slots.
    public bool TryMoveToDock(Dock dock, MouseState ms)
    {
        if (IsEmpty() || dock == null)
        {
            return false;
        }
        // Cat docks take no dragged items.
        if (dock.IsCatDock)
        {
            Fail();
            return false;
        }

        BasePocket target = null;
        // A new item claims the first free input slot, and the input pocket is used if it accepts
        // the item; otherwise the output slots go through the same steps.
        if (!dock.ItemSlotsInput.Contains(itemType))
        {
            int free = dock.ItemSlotsInput.FindIndex(i => string.IsNullOrEmpty(i));
            if (free >= 0)
            {
                dock.SetDataToSlot(itemType, ItemQuality, true, free);
                dock.PocketRef.PocketUpdated = true;
            }
        }
        if (dock.InPocket.CanReceive(itemType, ItemQuality))
        {
            target = dock.InPocket;
        }

        if (target == null)
        {
            if (!dock.ItemSlotsOutput.Contains(itemType))
            {
                int free = dock.ItemSlotsOutput.FindIndex(i => string.IsNullOrEmpty(i));
                if (free >= 0)
                {
                    dock.SetDataToSlot(itemType, ItemQuality, false, free);
                    dock.OutDockPocket.PocketUpdated = true;
                }
            }
            if (dock.OutDockPocket.CanReceive(itemType, ItemQuality))
            {
                target = dock.OutDockPocket;
            }
        }

        bool moved = false;
        if (target == null)
        {
            Fail();
        }
        else
        {
            RegisterReceiver(target, dock);
            moved = RegisterReceiverAction(ms);
        }

        if (Controller.DockWindow != null && Controller.DockWindow.gameObject.activeSelf)
        {
            Controller.DockWindow.ForceRedraw();
        }
        return moved;
    }

    // The carried item was dropped on a trade port: into its input, its trade output, or (when the
    // port downgrades items) into the input slot of a lower quality.
    public bool TryMoveToTradePort(TradePort port, MouseState ms)
    {
        if (IsEmpty() || port == null)
        {
            return false;
        }

        BasePocket target = null;
        int quality = ItemQuality;
        if (port.InPocket.CanReceive(itemType, ItemQuality))
        {
            target = port.InPocket;
        }
        else if (port.OutTradePocket.CanReceive(itemType, ItemQuality))
        {
            target = port.OutTradePocket;
        }
        else if (port.ItemDowngrade && port.CanReceiveManually(itemType, ItemQuality))
        {
            // Downgrade case: picks the highest quality, from the held one down to 0, whose item
            // key has a limit in InPocket. Held quality 2 with a limit only for quality 0 lands at
            // quality 0, while the source still loses quality-2 items.
            for (int q = ItemQuality; q >= 0; q--)
            {
                if (port.InPocket.SpecifiedLimits.ContainsKey(Logic.ItemKeyFromQuality(itemType, q)))
                {
                    target = port.InPocket;
                    quality = q;
                    break;
                }
            }
        }

        bool moved = false;
        if (target == null)
        {
            Fail();
        }
        else
        {
            // Set directly rather than through RegisterReceiver, which probes at the held quality
            // rather than the downgraded one.
            Receiver = target;
            receiverBuilding = port;
            moved = MoveHeld(target, port, ms == MouseState.Left ? ItemCount : 1, quality);
        }

        if (Controller.TradePortView != null && Controller.TradePortView.gameObject.activeSelf)
        {
            Controller.TradePortView.ForceRedraw();
        }
        return moved;
    }

    // How many of the carried items (at most want) target takes, the items arriving with quality addQuality.
    private int GetMovableCount(BasePocket target, int want, int addQuality)
    {
        // A multi-type pocket with no entry for the type takes none.
        var multi = target as MultiTypePocket;
        if (multi != null && !multi.ItemsDict.ContainsKey(itemType))
        {
            return 0;
        }

        int count = Mathf.Min(want, Mathf.Min(ItemCount, CountIn(Source, itemType, ItemQuality)));
        count = Mathf.Min(count, target.GetReceivableCount(itemType, addQuality));
        // The receivable count is an upper bound; the loop steps down until CanReceive accepts the
        // whole batch, so a bound of 10 with room for 6 ends at 6.
        while (count > 0 && !target.CanReceive(itemType, addQuality, count, true))
        {
            count--;
        }
        return count;
    }

    private bool MoveHeld(BasePocket target, Building building, int want, int addQuality)
    {
        // Blueprint buildings take no items.
        if (building != null && building.Blueprint)
        {
            Fail();
            return false;
        }

        int count = GetMovableCount(target, want, addQuality);
        // Removal comes first; if the source refuses, nothing is added to the target.
        if (count <= 0 || !Source.RemoveItems(itemType, ItemQuality, count, true))
        {
            Fail();
            return false;
        }

        var craftPocket = target as CraftBuildingPocket;
        if (craftPocket != null)
        {
            // Craft pockets take items one at a time through AddItemWithDownGrade instead of in
            // one batch add.
            for (int i = 0; i < count; i++)
            {
                craftPocket.AddItemWithDownGrade(new ItemData(itemType, addQuality));
            }
        }
        else
        {
            target.AddItems(itemType, addQuality, count, true);
        }

        // Both pockets are flagged as updated, and PrevSaveValid is cleared on the target and its
        // building.
        Source.PocketUpdated = true;
        target.PocketUpdated = true;
        target.PrevSaveValid = false;
        if (building != null)
        {
            building.PrevSaveValid = false;
        }

        Sound.Play("ITEM_SOUND", SoundGroup.UI);
        // During the tutorial, each move also checks the current objective.
        if (Model.CurrentData != null && !Model.CurrentData.TutorialDone)
        {
            Logic.TryDoneObjective(Model.CurrentData.CurrentObjective);
        }

        ItemCount -= count;
        // What is left stays held, so carrying 5 and moving 3 leaves 2 on the cursor; the drag
        // ends when none remain held or the source has run out.
        if (ItemCount <= 0 || CountIn(Source, itemType, ItemQuality) <= 0)
        {
            Clear();
        }
        else
        {
            RedrawDragged();
        }
        return true;
    }

    private void Fail()
    {
        Sound.Play("FAIL_SOUND", SoundGroup.UI);
    }

    private static int CountIn(BasePocket pocket, string type, int quality)
    {
        if (pocket == null || string.IsNullOrEmpty(type))
        {
            return 0;
        }
        var multi = pocket as MultiTypePocket;
        // For a multi-type pocket the quality indexes ItemsDict[type], so an unknown type or an
        // out-of-range quality counts as 0 before Count is asked.
        if (multi != null && (!multi.ItemsDict.ContainsKey(type) || quality < 0 || quality >= multi.ItemsDict[type].Count))
        {
            return 0;
        }
        return pocket.Count(type, quality);
    }

    private void RedrawDragged()
    {
        if (draggedIcon == null)
        {
            return;
        }

        bool carrying = !IsEmpty();
        draggedIcon.gameObject.SetActive(carrying);
        if (!carrying)
        {
            return;
        }

        draggedIcon.sprite = Logic.GetItemSprite(itemType, ItemQuality);
        // Placed at the mouse right away; Update keeps it there every frame.
        draggedIcon.transform.position = Input.mousePosition;
        if (draggedCount != null)
        {
            draggedCount.text = ItemCount.ToString();
        }
    }

    private void Update()
    {
        if (!SourceInited)
        {
            return;
        }

        // The carried items stay in the source, so anything else taking them from it shrinks the
        // held count here, and the drag ends when the source has none left.
        int available = CountIn(Source, itemType, ItemQuality);
        if (available <= 0)
        {
            Clear();
            return;
        }
        if (ItemCount > available)
        {
            ItemCount = available;
            RedrawDragged();
        }

        if (draggedIcon != null)
        {
            draggedIcon.transform.position = Input.mousePosition;
        }
    }
}
