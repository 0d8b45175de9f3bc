/*
 * Notice at a map coordinate, showing the icon of building model modelId.
 */
using UnityEngine;

public class InitialBatchCollectedEvent : Event
{
	public InitialBatchCollectedEvent(string modelId, Vector3Int c)
	{
		this.SpriteKey = "Buildings/Icons/" + modelId + "_ICON";
		this.TextKey = "INITIAL_BATCH_COLLECTED";
		this.Coordinate = c;
	}
}
