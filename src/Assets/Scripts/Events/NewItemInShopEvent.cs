/*
 * Stackable notice, at a coordinate, for one new item type in the shop.
 */
using UnityEngine;

public class NewItemInShopEvent : Event
{
	public NewItemInShopEvent(string itemType, Vector3Int c)
	{
		this.SpriteKey = "Items/" + itemType;
		this.TextKey = "NEW_ITEM_IN_SHOP_TYPE";
		this.Coordinate = c;
		this.Stackable = true;
	}

	/// <summary>
	/// Each repeat raises Counter and switches to a generic item icon and plural text.
	/// </summary>
	public override void MergeEvent(Event ev)
	{
		this.Counter++;
		this.SpriteKey = "Items/GENERIC_ITEM";
		this.TextKey = "NEW_ITEMS_IN_SHOP_TYPE";
	}
}
