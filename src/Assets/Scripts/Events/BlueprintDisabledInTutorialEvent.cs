/// <summary>
/// Stackable blueprint-mode notice with FadeTimer 5; it returns true for IsMonumentDestIntutorial,
/// which the base Event leaves false.
/// </summary>
public class BlueprintDisabledInTutorialEvent : Event
{
	public override bool IsMonumentDestIntutorial
	{
		get
		{
			return true;
		}
	}

	public BlueprintDisabledInTutorialEvent()
	{
		this.FadeTimer = 15;
		this.Fade = true;
		this.Stackable = true;
		this.SpriteKey = "UI/BLUEPRINT_MODE";
		this.TextKey = "BLUEPRINT_MODE_ISNT_AVAILABLE_IN_TUTORIAL";
	}
}
