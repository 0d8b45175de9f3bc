/// <summary>
/// Wrong-config notice; copyName "X" gives icon "Buildings/Icons/X_ICON", with FadeTimer 5.
/// </summary>
public class WrongCopyConfig : Event
{
	public WrongCopyConfig()
	{
	}

	public WrongCopyConfig(string copyName)
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.SpriteKey = "Buildings/Icons/" + copyName + "_ICON";
		this.TextKey = "WRONG_CONFIG_SAVED";
	}
}
