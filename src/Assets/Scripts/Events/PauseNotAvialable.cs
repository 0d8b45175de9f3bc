/// <summary>
/// Stackable fading notice with the pause icon, saying pause is unavailable in the tutorial.
/// </summary>
public class PauseNotAvialable : Event
{
	public PauseNotAvialable()
	{
		this.Fade = true;
		this.SpriteKey = "UI/Pause";
		this.TextKey = "PAUSE_NOT_AVAILABLE_IN_TUTORIAL";
		this.Stackable = true;
	}
}
