/*
 * Notice at a map coordinate using the many-items icon and the more-than-5 text.
 */
using UnityEngine;

public class MoreThan5ItemsEvent : Event
{
	public MoreThan5ItemsEvent(Vector3Int c)
	{
		this.SpriteKey = "Items/MANY_ITEMS";
		this.TextKey = "MORE_THAN_5_ITEMS";
		this.Coordinate = c;
	}
}
