/*
 * Draws one shop slot and handles hover, drag-and-drop and clicks for it. SetData fills the slot
 * from a ShopPocket and stores the owning Shop and the slot's index. Until SetData has run,
 * hovering only shows a tooltip, because no shop is set yet. Pointer events pass moves to
 * Controller.DragNDropController, which picks up from this slot or drops into it. Right-clicks
 * call the shop and its pocket directly. Shop and slot index are only filled in by SetData, so the
 * click paths rely on it having run first.
 */
using Localization;
using UnityEngine;
using UnityEngine.EventSystems;

public class ShopItem : ItemButton
{
	[SceneBind("ItemShopInfo/Price")] private UnityEngine.UI.Image _price;
	[SceneBind("ItemShopInfo/Price/Text")] private TMPro.TMP_Text _priceText;
	[SceneBind("Selected")] private UnityEngine.UI.Image selected;
	[SceneBind("Background")] private UnityEngine.UI.Image background;
	
	/// <summary>
	/// Index of this slot in shop.ShopItems, passed to SetItemForSale; stays -1 until SetData.
	/// </summary>
	private int curId = -1;
	private Shop shop;
	
	public override void OnPointerEnter(PointerEventData eventData)
	{
		// tooltipText is filled by SetData only for mixed-quality stock, so it takes precedence
		// over the single-quality item tooltip.
		if (_itemType != string.Empty)
		{
			if (tooltipText.Length > 0)
			{
				Controller.Tooltip.RedrawDefaultTooltipWithText(tooltipText);
			}
			else
				Controller.Tooltip.RedrawItem(_itemType, itemQuality);
			Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect, true, false, true);
		}
		else
		{
			Controller.Tooltip.Redraw("EMPTY_ITEM_SLOT");
			Controller.Tooltip.Switch(transform.position, Vector3Int.up, selfRect, true, false, true);
		}

		if (shop == null)
			return;

		var heldItemType = Controller.DragNDropController.GetItemType();
		// If the held item is a different type that another slot already lists, the slot is not
		// offered as a drop target. This keeps each item type in one slot.
		if(_itemType != heldItemType)
		{
			foreach (var i in shop.ShopItems)
				if (i == heldItemType) // somewhere inside shop
					return;	
		}
		
		// Registers this pocket as the drop receiver; the highlight shows whether the held item
		// can be accepted.
		bool canIReceive = Controller.DragNDropController.RegisterReceiver(_pocket);
		HighlightSlot(canIReceive);
	}
	
	private string tooltipText = string.Empty;

	/// <summary>
	/// Resolves what is moved before handing it to the drag controller. With no drag in progress it
	/// picks up from this slot, using the lowest quality in stock and the count of just that
	/// quality. When the drag lands on an empty slot, it uses the held item's type and quality. If
	/// that type is already listed, sid becomes the index of the slot that already holds it.
	/// </summary>
	public void TryMoveToshop(MouseState ms = MouseState.Left)
	{
		int q = itemQuality;
		int c = _count;
		string moveItemType = _itemType;
		int sid = curId;
		
		if (!Controller.DragNDropController.SourceInited)
		{
			if (_itemType.Length == 0)
				return;
			var sp = _pocket as ShopPocket;
			q = sp.GetMinQuality(moveItemType);
			c = sp.Count(moveItemType, q);
		}
		else
		{
			if (_itemType.Length == 0)
			{
				moveItemType = Controller.DragNDropController.GetItemType();
				q = Controller.DragNDropController.ItemQuality;
				if (shop.ShopItems.Contains(moveItemType))
					sid = shop.ShopItems.FindIndex(i => i == moveItemType);
			}
		}

		// A false result means this click is a drop rather than a pick-up, so the checks below
		// decide whether the held item may land here.
		if (!Controller.DragNDropController.RegisterDragObject(gameObject, moveItemType, q, c, _pocket, ms))
		{
			if (!Controller.DragNDropController.IsEmpty())
			{
				var t = Controller.DragNDropController.GetItemType();
				// Dropping onto a slot that holds a different item is refused when the held type
				// is listed elsewhere in the shop.
				if (moveItemType != t && _itemType.Length > 0)
				{
					foreach (var i in shop.ShopItems)
						if (i == t) // somewhere inside shop
							return;	
				}
				
				// A normal shop reassigns this slot to the held type and aborts if that fails. A
				// category shop accepts only types it already lists.
				if (!shop.IsCategoryShop)
				{
					if (!shop.SetItemForSale(Controller.DragNDropController.GetItemType(), sid))
						return;
				}
				else
				{
					if (!shop.ShopItems.Contains(t))
						return;
				}
			}
			
			Controller.DragNDropController.RegisterReceiver(_pocket);
			// The highlight is cleared only when the receiver action succeeds.
			if (Controller.DragNDropController.RegisterReceiverAction(ms))
				HighlightSlot(false);
		}
	}
	
	public override void OnPointerClick(PointerEventData eventData)
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		if (eventData.button == PointerEventData.InputButton.Left)
		{
			TryMoveToshop(MouseState.Left);
            // With Ctrl held, the slot is redrawn at once from the pocket's count of this type and
            // quality.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                int itemCount = _pocket.Count(_itemType, itemQuality);
                SetData(_itemType, itemCount, itemCount > 0, _pocket, shop, curId);
            }
			return;
		}

		if (eventData.button == PointerEventData.InputButton.Right)
		{
			if (Controller.DragNDropController.Source == null)
			{
				if (string.IsNullOrEmpty(_itemType))
					return;
				
				// With nothing dragged, a right-click on a listing with no stock takes it off sale
				// and redraws the price table. Otherwise all of the stock, or half with Shift
				// held, goes back to the pocket.
				if (_count == 0)
				{
					shop.SetItemForSale(string.Empty, curId);
					Controller.ShopWindow.RedrawPriceTable();
				}
				else if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
				{
					shop.ShopPocket.MoveAllToPocket(_itemType);
				}
				else
				{
					shop.ShopPocket.MoveHalfToPocket(_itemType);
				}

				Controller.ShopWindow.ForceRedraw();
				return;
			}
			TryMoveToshop(MouseState.Right);
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                int itemCount = _pocket.Count(_itemType, itemQuality);
                SetData(_itemType, itemCount, itemCount > 0, _pocket, shop, curId);
            }
			return;
		}
	}

	protected override void OnInit()
	{
		base.OnInit();
		SceneBindContainer.BindObjects(this, this.transform);
		SelectState(false);
	}

	public void SelectState(bool state)
	{
		selected.enabled = state;
	}

	/// <summary>
	/// Resets tooltip and quality, shows the background only for an empty slot and hides the price
	/// label. The capacity passed to the base class is the shop's pocket size plus its extra size.
	/// </summary>
	public void SetData(string itemType, int count, bool isActive, BasePocket pocket, Shop shop, int id)
	{
		tooltipText = string.Empty;
		itemQuality = 0;
		if (itemType.Length > 0)
			background.gameObject.SetActive(false);
		else
			background.gameObject.SetActive(true);
		SetData(itemType, count, isActive, pocket, shop.Data.PocketSize + shop.ExtraPocketSize);
		_priceText.text = "";
		_price.gameObject.SetActive(false);
		
		curId = id;
		this.shop = shop;
		
		var sp = pocket as ShopPocket;
		if (itemType.Length > 0 & isActive)
		{
			string explanation = string.Empty;
			// IsOnlyOneQuality gives a single quality or -1. A single quality switches the icon to
			// that quality. Mixed stock writes per-quality counts instead, for example
			// Count(type)=3, quality 1 none, quality 2 two, count 5 gives "(3/-/2)/5".
			int q = sp.IsOnlyOneQuality(itemType);
			if (q != -1)
			{
				Icon.sprite = Logic.GetItemSprite(_itemType, q);
				itemQuality = q;
			}
			else
			{
				int cnt = sp.Count(itemType);
				CountText.text = "(";
				if (cnt > 0)
				{
					explanation = cnt.ToString();
					CountText.text += cnt.ToString();
				}
				else
				{
					CountText.text = "-";
					explanation = "-";
				}

				for (int i = 1; i < 3; i++)
				{
					q = i;
					cnt = sp.Count(itemType, q);
					CountText.text += "/";
					explanation += "/";
					if (cnt > 0)
					{
						CountText.text += cnt.ToString();
						explanation += cnt.ToString();
					}
					else
					{
						CountText.text += "-";
						explanation += "-";
					}
						
				}

				CountText.text += ")/" + count.ToString();
				// This text is what OnPointerEnter shows for a mixed slot.
				tooltipText = TextResources.GetString(itemType+"_NAME") + " ("+TextResources.GetString("MIXED_QUALITY")+") " + explanation;
			}
		}
	}
}
