/// <summary>
/// Territory-purchase notice that links to territory id and lasts FadeTimer 600.
/// </summary>
public class TerritoryCanBeBoughtEvent : Event
{
	public TerritoryCanBeBoughtEvent()
	{
	}

	public TerritoryCanBeBoughtEvent(int id)
	{
		this.Fade = true;
		this.SpriteKey = "UI/TERRITORY_ICON";
		this.TextKey = "TERRITORY_CAN_BE_BOUGHT";
		this.Key = "OPEN_TERRITORY";
		this.IconTooltip = true;
		this.ToTerritory = true;
		this.TerritoryId = id;
		this.IndicatorColorKey = "TERRITORY_CAN_BE_BOUGHT_COLOR";
		this.FadeTimer = 600;
	}

	/// <summary>
	/// Set only by the id constructors here and in the favourite-territory subclass.
	/// </summary>
	public int TerritoryId;
}
