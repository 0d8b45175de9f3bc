/// <summary>
/// Stackable monument notice with FadeTimer 5; it returns true for IsMonumentDestIntutorial, which
/// the base Event leaves false.
/// </summary>
public class MonumentCantBeRemovedInTutorialEvent : Event
{
	public override bool IsMonumentDestIntutorial
	{
		get
		{
			return true;
		}
	}

	public MonumentCantBeRemovedInTutorialEvent()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.Stackable = true;
		this.SpriteKey = "GlobalProgression/MONUMENT_DISCOVERED_ICON";
		this.TextKey = "MONUMENT_CANT_BE_REMOVED_IN_TUTORIAL";
	}
}
