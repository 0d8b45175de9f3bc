/// <summary>
/// Config-copied notice; copyName "X" gives icon "Buildings/Icons/X_ICON", while the empty
/// constructor keeps Event defaults.
/// </summary>
public class BuildingConfigCopied : Event
{
	public BuildingConfigCopied()
	{
	}

	public BuildingConfigCopied(string copyName)
	{
		this.FadeTimer = 10;
		this.Fade = true;
		this.SpriteKey = "Buildings/Icons/" + copyName + "_ICON";
		this.TextKey = "BUILDING_CONFIG_COPIED";
	}
}
