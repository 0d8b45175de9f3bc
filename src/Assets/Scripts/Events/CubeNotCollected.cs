/// <summary>
/// Stackable warning notice whose text says no research is valid for the knowledge.
/// </summary>
public class CubeNotCollected : Event
{
	public CubeNotCollected()
	{
		this.Fade = true;
		this.SpriteKey = "Cubes/WARNING";
		this.TextKey = "NO_VALID_RESEARCHES_FOR_KNOWLEGE";
		this.Stackable = true;
	}
}
