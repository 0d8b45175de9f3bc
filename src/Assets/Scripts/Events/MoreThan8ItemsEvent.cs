/*
 * Notice at a map coordinate using the many-items icon and the more-than-8 text.
 */
using UnityEngine;

public class MoreThan8ItemsEvent : Event
{
	public MoreThan8ItemsEvent(Vector3Int c)
	{
		this.SpriteKey = "Items/MANY_ITEMS";
		this.TextKey = "MORE_THAN_8_ITEMS";
		this.Coordinate = c;
	}
}
