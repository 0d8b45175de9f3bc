/*
 * Stackable notice for one cat type in the shop, with FadeTimer 200.
 */
using UnityEngine;

public class NewCatInShopEvent : Event
{
	public NewCatInShopEvent(string catType, Vector3Int c)
	{
		this.SpriteKey = "Items/" + catType;
		this.TextKey = "NEW_CAT_IN_SHOP_TYPE";
		this.Coordinate = c;
		this.Stackable = true;
		this.FadeTimer = 200;
	}

	/// <summary>
	/// Each repeat raises Counter and switches to a generic cat icon and plural text.
	/// </summary>
	public override void MergeEvent(Event ev)
	{
		this.Counter++;
		this.SpriteKey = "Items/GENERIC_CAT";
		this.TextKey = "NEW_CATS_IN_SHOP_TYPE";
	}
}
