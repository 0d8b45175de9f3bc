/*
 * Stackable notice at a coordinate, with the building's icon, saying a model with less error
 * exists.
 */
using UnityEngine;

public class ModelWithLessErrorExistsEvent : Event
{
	public ModelWithLessErrorExistsEvent(string building, Vector3Int c)
	{
		this.SpriteKey = "Buildings/Icons/" + building + "_ICON";
		this.TextKey = "MODEL_WTH_LESS_ERROR_EXISTS";
		this.Coordinate = c;
		this.Stackable = true;
	}
}
