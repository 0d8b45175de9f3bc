/// <summary>
/// Stackable notice with the underground icon, telling the player to research the tunnel.
/// </summary>
public class UndergroundNotAvialable : Event
{
	public UndergroundNotAvialable()
	{
		this.Fade = true;
		this.SpriteKey = "UI/Underground";
		this.TextKey = "RESEARCH_TUNNEL_FOR_UNDERGROUND";
		this.Stackable = true;
	}
}
