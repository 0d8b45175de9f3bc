/*
 * Stackable notice, at a coordinate, about one item type not bought at all.
 */
using UnityEngine;

public class ItemNotBoughtAtAllEvent : Event
{
	public ItemNotBoughtAtAllEvent(string itemType, Vector3Int c)
	{
		this.SpriteKey = "Items/" + itemType;
		this.TextKey = "ITEM_NOT_BOUGHT_AT_ALL";
		this.Coordinate = c;
		this.Stackable = true;
	}

	/// <summary>
	/// Each merge counts a repeat and switches to a generic icon and plural wording.
	/// </summary>
	public override void MergeEvent(Event ev)
	{
		this.Counter++;
		this.SpriteKey = "Items/GENERIC_ITEM";
		this.TextKey = "ITEMS_NOT_BOUGHT_AT_ALL";
	}
}
