/// <summary>
/// Same territory-purchase notice as its base but with favourite-territory icon and text; it sets
/// every field itself, since only the empty base constructor runs.
/// </summary>
public class FavTerritoryCanBeBoughtEvent : TerritoryCanBeBoughtEvent
{
	public FavTerritoryCanBeBoughtEvent()
	{
	}

	public FavTerritoryCanBeBoughtEvent(int id)
	{
		this.Fade = true;
		this.SpriteKey = "UI/FAV_TERRITORY_ICON";
		this.TextKey = "FAV_TERRITORY_CAN_BE_BOUGHT";
		this.Key = "OPEN_TERRITORY";
		this.IconTooltip = true;
		this.ToTerritory = true;
		this.TerritoryId = id;
		this.IndicatorColorKey = "TERRITORY_CAN_BE_BOUGHT_COLOR";
		this.FadeTimer = 600;
	}
}
