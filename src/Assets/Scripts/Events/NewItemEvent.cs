/*
 * Wiki-linked notice for a new item type at a coordinate, fading after a long FadeTimer of 600.
 */
using UnityEngine;

public class NewItemEvent : Event
{
	public NewItemEvent(string itemType, Vector3Int c)
	{
		this.Key = itemType;
		this.IconTooltip = true;
		this.ToWiki = true;
		this.SpriteKey = "Items/" + itemType;
		this.TextKey = "NEW_ITEM_TYPE";
		this.Coordinate = c;
		this.Fade = true;
		this.FadeTimer = 600;
	}
}
