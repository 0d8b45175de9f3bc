/*
 * Shows one tutorial entry: SetData fills the title, body and icon from the tutorial id and wires
 * the entry's button to fade the menu, log a "tutorialOpened" event and start that tutorial.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialView : ActiveComponent
{
	[SceneBind("Icon")] Image Icon;
	[SceneBind("Title")] TMP_Text Title;
	[SceneBind("Body")] TMP_Text Body;

	protected override void OnInit()
	{
		base.OnInit();
		SceneBindContainer.BindObjects(this, transform);
	}

	public void SetData(string tutorial)
	{
		Title.text = Localization.TextResources.GetString(tutorial + "_NAME");
		Body.text = Localization.TextResources.GetString(tutorial + "_BODY");
		Icon.sprite = Logic.LoadMiniMapSprite(tutorial + ".png", false, true);

		// Each SetData call adds one more click listener.
		gameObject.GetComponent<Button>().onClick.AddListener(() =>
		{
			Sound.Play(SoundList.DEFAULT_SOUND.ToString(), SoundGroup.UI);
			FindObjectsOfType<MenuViewController>()[0].FadeIn();
			Dictionary<string, object> eventData = new Dictionary<string, object>();
			eventData.Add("id", tutorial);
			Program.Amp.Event("tutorialOpened", eventData, null);
			Controller.Run(tutorial, "", "TUTORIAL", 0, 0);
		});
	}
}
