/// <summary>
/// Stackable notice with the cat origin icon and FadeTimer 5; it returns true for
/// IsMonumentDestIntutorial, unlike the base Event.
/// </summary>
public class CatGateCantBeRemovedInTutorialEvent : Event
{
	public override bool IsMonumentDestIntutorial
	{
		get
		{
			return true;
		}
	}

	public CatGateCantBeRemovedInTutorialEvent()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.Stackable = true;
		this.SpriteKey = "Buildings/Icons/CAT_ORIGIN_ICON";
		this.TextKey = "CAT_GATE_CANT_BE_REMOVED_IN_TUTORIAL";
	}
}
