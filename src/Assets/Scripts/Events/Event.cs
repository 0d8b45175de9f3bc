/*
 * Base notification record whose public fields hold icon, title, text, fade, stacking and link
 * settings; each subclass fills them in its constructor.
 */
using System.Collections.Generic;
using UnityEngine;

public class Event
{
	public bool Big;

	/// <summary>
	/// Raised by the MergeEvent overrides that count repeated events.
	/// </summary>
	public int Counter;

	public string ExtraKey = string.Empty;

	public string ExtraColorKey = "RESEARCHED_UPGRADE_COLOR";

	public bool Fade = true;

	public int FadeTimer = 60;

	public bool Stackable;

	public string Key;

	public string SpriteKey;

	public string TextKey;

	public string TitleKey;

	public string ComicsKey = string.Empty;

	public bool IconTooltip;

	public bool ToWiki;

	public bool ToResearch;

	public bool ToCharacter;

	public bool ToTerritory;

	public bool ToTradingOrg;

	/// <summary>
	/// Minus one on every axis marks an event with no map position.
	/// </summary>
	public Vector3Int Coordinate = -Vector3Int.one;

	public List<string> ReplaceKeys = new List<string>();

	public string IndicatorColorKey = string.Empty;

	public virtual bool IsMonumentDestIntutorial
	{
		get
		{
			return false;
		}
	}

	/// <summary>
	/// By default a merge ignores the incoming event; subclasses override it to update this one.
	/// </summary>
	public virtual void MergeEvent(Event ev)
	{
	}
}
