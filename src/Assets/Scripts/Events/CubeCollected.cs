/// <summary>
/// Big notice for a collected cube; category "X" picks sprite "Cubes/X" and adds "SKILL_CATEGORY_X"
/// as a replacement key.
/// </summary>
public class CubeCollected : Event
{
	public CubeCollected()
	{
	}

	public CubeCollected(string category)
	{
		this.Fade = true;
		this.SpriteKey = "Cubes/" + category;
		this.TextKey = "CAT_KNOWLEGE_GAINED";
		this.ReplaceKeys.Add("SKILL_CATEGORY_" + category);
		this.IndicatorColorKey = "GP_FINISHED_EVENT";
		this.TitleKey = "CUBE_COLLECTED";
		this.Big = true;
	}
}
