/// <summary>
/// Stackable blueprint-mode notice with FadeTimer 5 and a scheme-copied text key.
/// </summary>
public class BlueprintSchemeCopiedEvent : Event
{
	public BlueprintSchemeCopiedEvent()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.Stackable = true;
		this.SpriteKey = "UI/BLUEPRINT_MODE";
		this.TextKey = "BLUEPRINT_SCHEME_COPIED";
	}
}
