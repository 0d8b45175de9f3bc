/// <summary>
/// Stackable notice for a scheme copied with both layers; it returns true for
/// IsMonumentDestIntutorial.
/// </summary>
public class TwoLayerBlueprintSchemeCopiedEvent : Event
{
	public override bool IsMonumentDestIntutorial
	{
		get
		{
			return true;
		}
	}

	public TwoLayerBlueprintSchemeCopiedEvent()
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.Stackable = true;
		this.SpriteKey = "UI/BLUEPRINT_MODE";
		this.TextKey = "BOTH_LAYERS_BLUEPRINT_SCHEME_COPIED";
	}
}
