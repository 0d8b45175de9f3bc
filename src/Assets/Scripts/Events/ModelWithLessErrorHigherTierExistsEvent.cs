/*
 * Stackable notice at a coordinate, with the building's icon, saying a higher-tier model with less
 * error exists.
 */
using UnityEngine;

public class ModelWithLessErrorHigherTierExistsEvent : Event
{
	public ModelWithLessErrorHigherTierExistsEvent(string building, Vector3Int c)
	{
		this.SpriteKey = "Buildings/Icons/" + building + "_ICON";
		this.TextKey = "MODEL_WTH_LESS_ERROR_HIGHER_TIER_EXISTS";
		this.Coordinate = c;
		this.Stackable = true;
	}
}
