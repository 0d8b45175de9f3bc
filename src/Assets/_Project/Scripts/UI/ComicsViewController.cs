/*
 * Plays a comic as a series of slides. Each slide is shown either as one full-screen image or as
 * one of up to six panels that fill a page in turn. OnInit binds the scene, collects the panel
 * images, and caches every text overlay named "<comic id>_<slide>" found under the root, the
 * panels or the big slide. SetData picks the comic and its first slide, records analytics and
 * watched state, then draws. The Next buttons and any non-mouse key call NextSlide to advance. Ok
 * reports the comic as finished and refreshes the map before disabling the window.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

public class ComicsViewController : ActiveComponent {
	[SceneBind("Slides")] private Transform Slides;
	[SceneBind("Next")] private Button Next;
	[SceneBind("BigSlide")] private Image BigSlide;
	[SceneBind("NextLayer")] private Button NextLayer;
	[SceneBind("Ok")] private Button Ok;

	List<Image> slides = new List<Image>();
	List<string> curBigSlides = new List<string>();
	Dictionary<string, GameObject> TextSlides = new Dictionary<string, GameObject>();
	private int currentIndex;
	private bool isIntro;
	private Comics curComics;

	protected override void OnInit() {
		SceneBindContainer.BindObjects(this, transform);

		// Each child of Slides becomes one panel in child order, so panel i is the i-th child.
		slides.Clear();
		foreach (Transform tr in Slides)
			slides.Add(tr.GetComponent<Image>());

		Next.onClick.AddListener(() =>
			{
				Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
				NextSlide();
			}
		);

		NextLayer.onClick.AddListener(() => {
			Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI);
			NextSlide();
		});

		Ok.onClick.AddListener(() => {
			Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
			Sound.ActiveMusic("AMBIENT_1");
			
			Model.OnComicsDone.Invoke(isIntro);
			if (curComics.Id == "RESEARCH") {
				foreach (var btn in Controller.ResearchView.ResearchBtns) {
					btn.ForceRedraw();
				}
			}
			Controller.MapAndControls.UpdateCorners();
			Controller.MapAndControls.UpdateZeppelinsAndPlayerPoints();
			Controller.MapAndControls.SetDefaultMapSize();
			Disable();
		});

		//Кеширование текстовых слайдов
		foreach (var comics in StaticData.Comics) {
			for (int i = 0; i < comics.Slides; i++) {
				Transform tr = gameObject.transform.Find(comics.Id + "_" + i.ToString());
				if (tr != null)
					TextSlides.Add(comics.Id + "_" + i.ToString(), tr.gameObject);

				foreach (var obj in slides) {
					tr = obj.gameObject.transform.Find(comics.Id + "_" + i.ToString());
					if (tr != null)
						TextSlides.Add(comics.Id + "_" + i.ToString(), tr.gameObject);
				}

				tr = BigSlide.gameObject.transform.Find(comics.Id + "_" + i.ToString());
				if (tr != null)
					TextSlides.Add(comics.Id + "_" + i.ToString(), tr.gameObject);
			}
		}

		// These two comics are searched for slides 0 to 9 by fixed names, rather than by a slide
		// count from StaticData.
		foreach (var comics in new string[] { "EDU_START", "EDU_FINISH" }) {
			for (int i = 0; i < 10; i++) {
				Transform tr = gameObject.transform.Find(comics + "_" + i.ToString());
				if (tr != null)
					TextSlides.Add(comics + "_" + i.ToString(), tr.gameObject);

				foreach (var obj in slides) {
					tr = obj.gameObject.transform.Find(comics + "_" + i.ToString());
					if (tr != null)
						TextSlides.Add(comics + "_" + i.ToString(), tr.gameObject);
				}

				tr = BigSlide.gameObject.transform.Find(comics + "_" + i.ToString());
				if (tr != null)
					TextSlides.Add(comics + "_" + i.ToString(), tr.gameObject);
			}
		}
	}

	protected override void OnACEnabled() {
		gameObject.SetActive(true);
		Sound.WaitBetweenTracks = false;
		Model.WindowOpened = true;
	}

	protected override void OnACDisabled() {
		// The window-open flag stays set if the research view is still showing beneath the comic.
		Model.WindowOpened = Controller.ResearchView.gameObject.activeSelf;
		Sound.WaitBetweenTracks = true;
		gameObject.SetActive(false);
	}

	public void SetData(Comics comics) {
		Sound.ActiveMusic("COMICS");

		currentIndex = comics.StartSlide;
		curComics = comics;
		// isIntro is true only for the START comic while the intro is not yet recorded as done. Ok
		// later passes it to OnComicsDone.
		isIntro = comics.Id == "START" && !Model.CurrentData.IntroDone;

			curBigSlides.Clear();
			// BigSlides holds slide indices separated by ';'. For example, "0;5" makes slides 0
			// and 5 full-screen, and every other slide is drawn as a panel.
			foreach (var slide in curComics.BigSlides.Split(';')) {
				curBigSlides.Add(slide);
			}

		Redraw();
		Next.gameObject.SetActive(true);

		Program.Amp.Event("comicsOpened", new Dictionary<string, object>() { { "id", comics.Id } });
		if (Model.CurrentData != null) {
			if (!Model.CurrentData.WatchedComicses.Contains(comics.Id)) {
				Model.CurrentData.WatchedComicses.Add(comics.Id);

				Program.Amp.Event("comicsOpenedFirstTime", new Dictionary<string, object>() { { "id", comics.Id },
					{ "tick", Model.CurrentData.Tick } });
			}

			if (Model.CurrentData.ComicsesAvialable.Contains(comics.Id))
				Model.CurrentData.ComicsesAvialable.Remove(comics.Id);
		}
	}

	/// <summary>
	/// With Slides = 4 and currentIndex 2, the index becomes 3, that slide is drawn, and Next is
	/// hidden because 3 is the last slide. A further key press only hides Next again, without
	/// redrawing.
	/// </summary>
	void NextSlide() {
		currentIndex++;

		if (currentIndex >= curComics.Slides) {
			Next.gameObject.SetActive(false);
			return;
		}

		Redraw();

		if (currentIndex >= curComics.Slides - 1) {
			Next.gameObject.SetActive(false);
		}
	}

	protected override void Redraw() {
		foreach (var tr in TextSlides) {
			tr.Value.SetActive(false);
		}

		if (curBigSlides.Contains(currentIndex.ToString())) {
			BigSlide.enabled = true;
			BigSlide.sprite = Logic.GetSprite(("Comics/" + curComics.Id + "/" + currentIndex.ToString()));

			for (int i = 0; i < slides.Count; i++)
				slides[i].enabled = false;

			if (TextSlides.ContainsKey(curComics.Id + "_" + currentIndex.ToString()))
				TextSlides[curComics.Id + "_" + currentIndex.ToString()].gameObject.SetActive(true);
		} else {
			BigSlide.enabled = false;

			// With six panels and currentIndex 8, the page starts at slide 6 and 8 % 6 = 2. Panels
			// 0 to 2 therefore show slides 6, 7 and 8, and the loop below hides panels 3 to 5.
			// Earlier panels of the page stay visible as the page fills.
			for (int i = 0; i <= Mathf.Min(slides.Count, currentIndex % 6); i++) {
				int index = (currentIndex / slides.Count) * slides.Count + i;
				slides[i].enabled = true;
				slides[i].sprite = Logic.GetSprite(("Comics/" + curComics.Id + "/" + index.ToString()));

				if (TextSlides.ContainsKey(curComics.Id + "_" + index.ToString()))
					TextSlides[curComics.Id + "_" + index.ToString()].gameObject.SetActive(true);
			}

			for (int i = (currentIndex % 6) + 1; i < slides.Count; i++) {
				int index = (currentIndex / slides.Count) * slides.Count + i;
				slides[i].enabled = false;

				if (TextSlides.ContainsKey(curComics.Id + "_" + index.ToString()))
					TextSlides[curComics.Id + "_" + index.ToString()].gameObject.SetActive(false);
			}

			// Slides listed in HideList are blanked after drawing, along with their text overlay,
			// even if they were already reached on this page.
			for (int i = 0; i < 6; i++) {
				int index = (currentIndex / slides.Count) * slides.Count + i;
				if (curComics.HideList.Contains(index.ToString())) {
					slides[i].enabled = false;

					if (TextSlides.ContainsKey(curComics.Id + "_" + index.ToString()))
						TextSlides[curComics.Id + "_" + index.ToString()].gameObject.SetActive(false);
				}
			}
		}
	}

	void Update() {
		if (acEnabled) {
			// Unity counts mouse buttons in anyKeyDown, so left and right clicks are excluded here
			// and advance the comic only through the Next buttons.
			if (Input.anyKeyDown && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) {
				Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
				NextSlide();
			}
		}
	}
}
