/// <summary>
/// Fading notice with the autosave icon and an autosave-completed text key.
/// </summary>
public class AutoSaveCompletedEvent : Event
{
	public AutoSaveCompletedEvent()
	{
		this.Fade = true;
		this.SpriteKey = "UI/AUTOSAVE_ICON";
		this.TextKey = "AUTOSAVE_COMPLETED";
	}
}
