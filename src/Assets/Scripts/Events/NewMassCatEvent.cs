/*
 * Wiki-linked notice for a new mass cat type; catType "X" gives sprite "Items/X_MASS_DEFAULT".
 */
using UnityEngine;

public class NewMassCatEvent : Event
{
	public NewMassCatEvent(string catType, Vector3Int c)
	{
		this.Key = catType;
		this.IconTooltip = true;
		this.ToWiki = true;
		this.SpriteKey = "Items/" + catType + "_MASS_DEFAULT";
		this.TextKey = "NEW_MASS_CAT_TYPE";
		this.Coordinate = c;
	}
}
