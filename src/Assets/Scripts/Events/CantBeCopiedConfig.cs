/// <summary>
/// Fading warning-icon notice, FadeTimer 5, for a configuration that cannot be copied.
/// </summary>
public class CantBeCopiedConfig : Event
{
	public CantBeCopiedConfig()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.SpriteKey = "Cubes/WARNING";
		this.TextKey = "CANT_BE COPIED";
	}
}
