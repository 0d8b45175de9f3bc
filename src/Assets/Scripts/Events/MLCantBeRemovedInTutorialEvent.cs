/// <summary>
/// Stackable tutorial notice with building id's icon; it returns true for IsMonumentDestIntutorial.
/// </summary>
public class MLCantBeRemovedInTutorialEvent : Event
{
	public override bool IsMonumentDestIntutorial
	{
		get
		{
			return true;
		}
	}

	public MLCantBeRemovedInTutorialEvent()
	{
	}

	public MLCantBeRemovedInTutorialEvent(string id)
	{
		this.FadeTimer = 5;
		this.Fade = true;
		this.Stackable = true;
		this.SpriteKey = "Buildings/Icons/" + id + "_ICON";
		this.TextKey = "ML_CANT_BE_REMOVED_IN_TUTORIAL";
	}

	/// <summary>
	/// A merge only adopts the incoming event's icon; no count is kept.
	/// </summary>
	public override void MergeEvent(Event ev)
	{
		this.SpriteKey = ev.SpriteKey;
	}
}
