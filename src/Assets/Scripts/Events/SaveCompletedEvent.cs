/// <summary>
/// Fading notice with the autosave icon and a save-completed text key.
/// </summary>
public class SaveCompletedEvent : Event
{
	public SaveCompletedEvent()
	{
		this.Fade = true;
		this.SpriteKey = "UI/AUTOSAVE_ICON";
		this.TextKey = "SAVE_COMPLETED";
	}
}
