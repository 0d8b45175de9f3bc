/// <summary>
/// Story-chapter notice for comics id, with replacement key id_NAME and a long FadeTimer of 600.
/// </summary>
public class ShowComics : Event
{
	public ShowComics(string id)
	{
		this.IconTooltip = true;
		this.Fade = true;
		this.Key = id;
		this.TextKey = "NEW_STORY_CHAPTER";
		this.ReplaceKeys.Add(id + "_NAME");
		this.ComicsKey = id;
		this.FadeTimer = 600;
		this.SpriteKey = "COMICS_ICON";
		this.IndicatorColorKey = "GP_FINISHED_EVENT";
	}
}
