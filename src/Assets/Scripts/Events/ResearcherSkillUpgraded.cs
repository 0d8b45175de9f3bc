/// <summary>
/// Fading notice for a researcher's skill gain in a category.
/// </summary>
public class ResearcherSkillUpgraded : Event
{
	public ResearcherSkillUpgraded()
	{
	}

	public ResearcherSkillUpgraded(Researcher r, string category, int value)
	{
		this.Fade = true;
		// The sprite key joins the base cat type and three features with '#' separators.
		this.SpriteKey = r.BaseCatType + "#" + r.MainFeature + "#" + r.HeadFeature + "#" + r.ExtraFeature;
		this.TextKey = "RESEARCHER_SKILL_UPGRADED";
		this.ReplaceKeys.Add("SKILL_CATEGORY_" + category);
		// The second replacement value is the given value as text.
		this.ReplaceKeys.Add(value.ToString());
		this.IndicatorColorKey = "SKILL_UPGRADED_EVENT";
	}
}
