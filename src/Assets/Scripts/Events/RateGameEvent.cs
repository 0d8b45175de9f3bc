/*
 * Big stackable rate-game notice with title, text and FadeTimer 400.
 */
using UnityEngine;

public class RateGameEvent : Event
{
	public RateGameEvent()
	{
		this.FadeTimer = 400;
		this.SpriteKey = "UI/RATE_GAME_ICON";
		this.TitleKey = "RATE_GAME_EVENT_TITLE";
		this.TextKey = "RATE_GAME_EVENT_TEXT";
		this.Big = true;
		this.Stackable = true;
	}

	/// <summary>
	/// Merging a repeat restarts the timer at 400 instead of counting it.
	/// </summary>
	public override void MergeEvent(Event ev)
	{
		this.FadeTimer = 400;
	}
}
