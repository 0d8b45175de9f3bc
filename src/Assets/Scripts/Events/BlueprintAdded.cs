/// <summary>
/// Stackable fading notice, FadeTimer 5, for a blueprint added to the library.
/// </summary>
public class BlueprintAdded : Event
{
	public BlueprintAdded()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.Stackable = true;
		this.SpriteKey = "UI/BLUEPRINT_MODE";
		this.TextKey = "BLUEPRINT_ADDED_TO_LOCAL_LIBRARY";
	}
}
