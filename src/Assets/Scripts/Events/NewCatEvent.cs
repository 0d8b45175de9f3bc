/*
 * Wiki-linked notice for a new cat type at a coordinate; its merge leaves it unchanged.
 */
using UnityEngine;

public class NewCatEvent : Event
{
	public NewCatEvent(string catType, Vector3Int c)
	{
		this.Key = catType;
		this.IconTooltip = true;
		this.ToWiki = true;
		this.SpriteKey = "Items/" + catType + "_DEFAULT";
		this.TextKey = "NEW_CAT_TYPE";
		this.Coordinate = c;
	}

	public override void MergeEvent(Event ev)
	{
	}
}
