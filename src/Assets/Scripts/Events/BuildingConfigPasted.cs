/// <summary>
/// Config-pasted notice; copyName "X" gives icon "Buildings/Icons/X_ICON", while the empty
/// constructor keeps Event defaults.
/// </summary>
public class BuildingConfigPasted : Event
{
	public BuildingConfigPasted()
	{
	}

	public BuildingConfigPasted(string copyName)
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.SpriteKey = "Buildings/Icons/" + copyName + "_ICON";
		this.TextKey = "BUILDING_CONFIG_PASTED";
	}
}
