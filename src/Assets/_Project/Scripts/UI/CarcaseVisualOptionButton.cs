/*
 * Shows one character visual as a pickable option: always its icon, and, unless the player already
 * owns it, its cost and how it unlocks. SetData stores the option and draws it. Update redraws it
 * every frame while the object is active, so changes in ownership or progress appear without
 * another SetData call.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterVisualOptionButton : ActiveComponent {
	[SceneBind("Cost/Cost")] public TMPro.TMP_Text Cost;
	[SceneBind("Cost")] public Image CostBack;
	[SceneBind("Icon")] public Image Icon;

	[SceneBind("UnlockProgress")] public Slider UnlockProgress;
	[SceneBind("LegendaryUnlock")] public RectTransform LegendaryUnlock;
	[SceneBind("UnlockProgress/Fill Area/ProgressText")] public TMPro.TMP_Text ProgressText;

	private CharacterVisualOption curVisual;

	protected override void OnInit() {
		SceneBindContainer.BindObjects(this, transform);
	}

	public void SetData(CharacterVisualOption visual) {
		curVisual = visual;
		Redraw();
	}

	protected override void Redraw() {
		// An owned visual shows only its icon. The cost, progress bar and legendary badge are
		// hidden, and the rest of the method is skipped.
		if (Model.CurrentData.ObtainedCharacterVisual.Contains(curVisual.Id)) {
			CostBack.gameObject.SetActive(false);

			UnlockProgress.gameObject.SetActive(false);
			LegendaryUnlock.gameObject.SetActive(false);

			Icon.sprite = Logic.GetCharacterSkinIcon(curVisual.Id);

			return;
		}

		// The progress bar appears when the option has either an unlock trigger or a cats
		// requirement. Its text reads as the two progress values joined by " / ".
		UnlockProgress.gameObject.SetActive(!string.IsNullOrEmpty(curVisual.ProduceUnlockTrigger)
				|| !string.IsNullOrEmpty(curVisual.SatisfyCats));

		if (UnlockProgress.gameObject.activeSelf) {
			var progress = curVisual.GetUnlockProgress();
			UnlockProgress.value = progress.First / progress.Second;
			ProgressText.text = progress.First.ToString() + " / " + progress.Second.ToString(); 
		} else {
			LegendaryUnlock.gameObject.SetActive(true);
		}

		// Whatever the branch above did, the legendary badge's final visibility depends only on
		// whether UnlockedWithLegendaryCat is set.
		if (string.IsNullOrEmpty(curVisual.UnlockedWithLegendaryCat)) {
			LegendaryUnlock.gameObject.SetActive(false);
		} else {
			LegendaryUnlock.gameObject.SetActive(true);
		}
		
		// The cost badge shows only for a positive cost, but the text is written either way.
		CostBack.gameObject.SetActive(curVisual.Cost > 0);
		Cost.text = curVisual.Cost.ToString();
		Icon.sprite = Logic.GetCharacterSkinIcon(curVisual.Id);
	}

	void Update () {
		if (!gameObject.activeInHierarchy)
			return;
		
		Redraw();
	}
}
