/*
 * Builds the story window's grid, with one tile per entry in StaticData.Comics cloned from a
 * prototype, and rebuilds it on every enable. A hidden comic shows the stage placeholder. A
 * watched or available comic shows its first slide and opens on click; any other comic is locked
 * with a later-in-campaign label. The Quantity badge shows how many comics are available.
 */
using UnityEngine;

public class StoryViewController : ActiveComponent
{
	[SceneBind("Stories/Viewport/Content/ComicsPrototype")] protected RectTransform ComicsPrototype;
	[SceneBind("Stories/Viewport/Content")] protected RectTransform ContentRect;
	[SceneBind("Stories/Viewport/Content")] protected UnityEngine.UI.GridLayoutGroup ContentGroup;
	
	[SceneBind("New/Quantity")] public TMPro.TMP_Text Quantity;
	
	/// <summary>
	/// Tiles from the last Redraw, kept so the next Redraw can destroy them before cloning again.
	/// </summary>
	private System.Collections.Generic.List<GameObject> Comicses = new System.Collections.Generic.List<GameObject>();

	protected override void OnACEnabled()
	{
		Model.OnWindowOpened.Invoke("STORY");
		gameObject.SetActive(true);
		Redraw();
	}

	protected override void OnInit()
	{
		SceneBindContainer.BindObjects(this, this.transform);
	}
	
	protected override void OnACDisabled()
	{
		gameObject.SetActive(false);
	}

	private void OpenComics(string id)
	{
		Controller.OpenComics(id);
		
		// The badge is refreshed after opening so it follows the current available list.
		Quantity.transform.parent.gameObject.SetActive(Model.CurrentData.ComicsesAvialable.Count > 0);
		Quantity.text = Model.CurrentData.ComicsesAvialable.Count.ToString();
	}
	
	protected override void Redraw()
	{
		Quantity.transform.parent.gameObject.SetActive(Model.CurrentData.ComicsesAvialable.Count > 0);
		Quantity.text = Model.CurrentData.ComicsesAvialable.Count.ToString();
		
		// The prototype is active while it is cloned and hidden afterwards, so it never shows as a
		// tile itself.
		ComicsPrototype.gameObject.SetActive(true);
		foreach (var go in Comicses)
			Object.DestroyImmediate(go.gameObject);
		Comicses.Clear();
		
		foreach (var comics in StaticData.Comics)
		{
			GameObject go = UnityUtils.CloneUIElement(ComicsPrototype.gameObject);

			var slide = go.transform.Find("Slide").GetComponent<UnityEngine.UI.Image>();
			TMPro.TMP_Text name = slide.transform.parent.Find("Name").GetComponent<TMPro.TMP_Text>();

			if (!comics.Hidden)
			{
				if (Model.CurrentData.WatchedComicses.Contains(comics.Id) || Model.CurrentData.ComicsesAvialable.Contains(comics.Id))
				{
					slide.sprite = Logic.GetSprite("Comics/" + comics.Id + "/" + 0);

					// Copied into a local so each tile's listener captures its own comic id.
					string id = comics.Id;
					slide.transform.parent.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(()=>
					{
						Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
						OpenComics(id);
						// Clicking also hides this tile's New marker straight away.
						go.transform.Find("New").gameObject.SetActive(false);
					});
					name.text = Localization.TextResources.GetString(comics.Id + "_NAME");
				}
				else
				{
					slide.sprite = Logic.GetSprite("Comics/HIDDEN_COMICS");
					slide.transform.parent.GetComponent<UnityEngine.UI.Button>().interactable = false;
					name.text = Localization.TextResources.GetString("COMICS_LATER_IN_CAMPAIGN");
				}
			}
			else
			{
				slide.sprite = Logic.GetSprite("Comics/HIDDEN_COMICS");
				slide.transform.parent.GetComponent<UnityEngine.UI.Button>().interactable = false;
				name.text = Localization.TextResources.GetString("AVAILABLE_STAGE_NAME");
			}
			
			// New is shown only for comics that are available but not yet watched.
			go.transform.Find("New").gameObject.SetActive(Model.CurrentData.ComicsesAvialable.Contains(comics.Id) && !Model.CurrentData.WatchedComicses.Contains(comics.Id));
			Comicses.Add(slide.transform.parent.gameObject);
		}
		
		// Rows = ceiling of count / 4, so 10 comics give 3 rows. The content height is rows ×
		// (tile height + vertical spacing).
		int rows = StaticData.Comics.Count / 4;
		if (StaticData.Comics.Count % 4 > 0)
			++rows;

		ContentRect.sizeDelta =
			new Vector2(ContentRect.sizeDelta.x, rows * (ComicsPrototype.sizeDelta.y + ContentGroup.spacing.y));
		ComicsPrototype.gameObject.SetActive(false);
	}
}
