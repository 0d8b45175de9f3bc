/// <summary>
/// Stackable notice with the underground icon, saying underground is unavailable in the tutorial.
/// </summary>
public class UndergroundNotAvialableInTutorial : Event
{
	public UndergroundNotAvialableInTutorial()
	{
		this.Fade = true;
		this.SpriteKey = "UI/Underground";
		this.TextKey = "UNDERGROUND_NOT_AVAILABLE_IN_TUTORIAL";
		this.Stackable = true;
	}
}
