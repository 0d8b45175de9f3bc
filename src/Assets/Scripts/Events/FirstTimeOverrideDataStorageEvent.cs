/*
 * Data storage notice at a map coordinate; it keeps Event's default FadeTimer of 60 and is not
 * stackable.
 */
using UnityEngine;

public class FirstTimeOverrideDataStorageEvent : Event
{
	public FirstTimeOverrideDataStorageEvent(Vector3Int c)
	{
		this.SpriteKey = "Buildings/Icons/DATA_STORAGE_ICON";
		this.TextKey = "DATA_STORAGE_STARTS_OVERRIDE";
		this.Coordinate = c;
	}
}
