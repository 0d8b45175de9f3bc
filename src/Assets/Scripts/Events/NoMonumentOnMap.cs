/*
 * Stackable monument notice; its text depends on whether the current data lists DIG_SPHINX as
 * done.
 */
using System;

public class NoMonumentOnMap : Event
{
	public NoMonumentOnMap()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.Stackable = true;
		bool flag = ActiveComponent.Model.CurrentData.DoneObjectives.Contains("DIG_SPHINX");
		// Both branches share the icon; only the text key differs.
		if (flag)
		{
			this.TextKey = "NO_MONUMENT_ON_MAP";
			this.SpriteKey = "Buildings/Icons/MONUMENT_ICON";
		}
		else
		{
			this.TextKey = "DIG_SPHINX_TO_UNLOCK_RESEARCH";
			this.SpriteKey = "Buildings/Icons/MONUMENT_ICON";
		}
	}
}
