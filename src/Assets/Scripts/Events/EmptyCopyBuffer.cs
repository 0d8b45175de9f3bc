/// <summary>
/// Fading warning notice, FadeTimer 5, for an empty copy buffer.
/// </summary>
public class EmptyCopyBuffer : Event
{
	public EmptyCopyBuffer()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.SpriteKey = "Cubes/WARNING";
		this.TextKey = "EMPTY_COPY_CONFIG";
	}
}
