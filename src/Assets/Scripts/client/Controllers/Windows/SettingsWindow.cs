/*
 * Runs a settings window with three switchable panels (settings, controls and the Twitch login),
 * seeding every control from Model.GlobalData in OnInit and writing user edits back to it through
 * listeners. Some handlers save at once through ClientDataController.SaveGlobalData, while the
 * volume, frame-rate, save-count and mute handlers only change the model. The theme options are
 * rebuilt by ReInitThemes each time the settings panel opens and after a language change. Update
 * keeps the frame-rate and auto-save timer fields in step with the model and puts flag icons into
 * the language list while it is open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingsWindow : WindowController
{
	[SceneBind("OpenSettings")] Button SettingsBtn;
	[SceneBind("Controls")] RectTransform Controls;
	[SceneBind("Controls/ControlsPanel/Reset/ResetBtn")] Button ResetBtn;
	[SceneBind("Controls/ControlsPanel/Reset/ResetBtnAzerty")] Button ResetBtnAzerty;
	[SceneBind("OpenControls")] Button ControlsBtn;
	[SceneBind("OpenTwitch")] Button OpenTwitchBtn;
	[SceneBind("Twitch")] public TwitchLogin Twitch;

	[SceneBind("Settings")] RectTransform Settings;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Video/Resolution")] TMP_Dropdown Resolution;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Saves/AutoSavesField")] TMP_InputField AutoSavesField;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Saves/ExitSavesField")] TMP_InputField ExitSavesField;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Saves/AutoSavesTimerField")] TMP_InputField AutoSavesTimerField;

	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Video/FpsField")] TMP_InputField FpsField;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Language/LanguageDropdown")] TMP_Dropdown LanguageDropdown;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Language/LanguageDropdown/Flag")] Image LanguageFlag;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Language/WarningImg")] Image WarningImg;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Video/Fullscreen")] Toggle Fullscreen;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/SoundAndMusic/MasterVolumeSlider")] Slider MasterVolumeSlider;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/SoundAndMusic/SoundVolumeSlider")] Slider SoundVolumeSlider;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/SoundAndMusic/MusicVolumeSlider")] Slider MusicVolumeSlider;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/SoundAndMusic/MusicMute")] Toggle MusicMute;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Theme/ThemeDropdown")] TMP_Dropdown ThemeDropdown;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Theme/RandomTheme")] Toggle RandomTheme;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/Perfomance/MultiThreading")] Toggle MultiThreading;

	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/AccessebilityOptions/CursorSettings/CursorColors/ColorPrototype")] RectTransform ColorPrototype;
	[SceneBind("Settings/Container/Scroll View/Viewport/GroupBack/AccessebilityOptions/CursorSettings/CursorSizeSlider")] Slider CursorSizeSlider;

	MenuViewController menu;

	/// <summary>
	/// One cloned button per cursor colour; each button's name holds the cursor type key that it
	/// selects and that SetCursorColor compares against CursorType.
	/// </summary>
	List<Button> CursorColors = new List<Button>();

	/// <summary>
	/// Kept parallel to ThemeDropdown's options, so a dropdown index maps directly to a theme key.
	/// </summary>
	List<string> avialableThemesKeys = new List<string>();
	/// <summary>
	/// Maps a "WxH" label to its width and height; resolutions holds the same labels in dropdown
	/// order, so Resolution's index selects the key.
	/// </summary>
	Dictionary<string, Pair<int, int>> UnityResolutions = new Dictionary<string, Pair<int, int>>();
	List<string> resolutions = new List<string>();
	/// <summary>
	/// langs and langKeys follow StaticData.Languages order, so one index gives both the dropdown
	/// label and the language id.
	/// </summary>
	List<string> langs = new List<string>();
	List<string> langKeys = new List<string>();
	int langContentChilds;

	/// <summary>
	/// Only updates the model flag; nothing is saved here.
	/// </summary>
	private void MuteOnUnfocusChanged(bool value)
	{
		Sound.Play(SoundList.DEFAULT_SOUND.ToString(), SoundGroup.UI);

		ActiveComponent.Model.GlobalData.MuteOnUnFocus = value;
	}

	protected override void OnInit()
	{
		base.OnInit();
		// Fills every SceneBind field from its path under this transform; all later steps use
		// those fields, so this must run first.
		SceneBindContainer.BindObjects(this, transform);

		SettingsBtn.onClick.AddListener(OpenSettings);
		ControlsBtn.onClick.AddListener(OpenControls);
		if (OpenTwitchBtn != null) OpenTwitchBtn.onClick.AddListener(OpenTwitch);

		Fullscreen.isOn = Model.GlobalData.FullScreen;

		// Entries that differ only in refresh rate give the same "WxH" label, so only the first
		// one seen is kept.
		for (int i = Screen.resolutions.Length - 1; i >= 0; i--)
		{
			var res = Screen.resolutions[i];
			string str = string.Format("{0}x{1}", res.width, res.height);
			if (!resolutions.Contains(str))
			{
				UnityResolutions.Add(str, new Pair<int, int>(res.width, res.height));
				resolutions.Add(str);
			}
		}

		// Adds listed resolutions the display did not report, parsing "1920x1080" into 1920 and
		// 1080; an entry without an 'x' or with non-numeric parts makes int.Parse throw.
		foreach (string str in Program.CommonSteamResolutions)
		{
			if (!resolutions.Contains(str))
			{
				string[] array = str.Split('x');
				int width = int.Parse(array[0]);
				int height = int.Parse(array[1]);
				resolutions.Add(str);
				UnityResolutions.Add(str, new Pair<int, int>(width, height));
			}
		}
		// This is a text sort, not a pixel sort: "1280x720" < "1920x1080" < "800x600".
		resolutions.Sort();

		// Takes the first MenuViewController found; if there is none, the [0] index throws.
		menu = FindObjectsOfType<MenuViewController>()[0];

		Resolution.ClearOptions();
		Resolution.AddOptions(resolutions);
		Fullscreen.onValueChanged.AddListener(OnFullscreenToggleChanged);
		Resolution.onValueChanged.AddListener(OnResolutionDropdownChanged);
		// FindIndex gives -1 when the saved resolution is not listed. The listener is already
		// attached, so a changed index runs OnResolutionDropdownChanged, which applies and saves
		// the resolution.
		Resolution.value = resolutions.FindIndex(i => i == Model.GlobalData.Resolution.First.ToString() + "x" + Model.GlobalData.Resolution.Second.ToString());
		Resolution.RefreshShownValue();

		foreach (var lang in StaticData.Languages)
		{
			langs.Add(lang.Text);
			langKeys.Add(lang.Id);
		}

		LanguageDropdown.ClearOptions();
		LanguageDropdown.AddOptions(langs);
		// Set before the listener is attached, so startup does not reload the language.
		LanguageDropdown.value = StaticData.Languages.FindIndex(i => i.Id == Model.GlobalData.ActiveLanguage);
		// The warning icon is shown when the language label contains "ML".
		WarningImg.gameObject.SetActive(langs[LanguageDropdown.value].Contains("ML"));
		LanguageFlag.sprite = Logic.GetSprite("Markers/" + langKeys[LanguageDropdown.value]);
		LanguageDropdown.onValueChanged.AddListener(OnLanguageDropdownChanged);

		// The MusicMute toggle is bound to the MuteOnUnFocus flag.
		MusicMute.isOn = Model.GlobalData.MuteOnUnFocus;
		MusicMute.onValueChanged.AddListener(MuteOnUnfocusChanged);

		// Listeners go on before the values are set, so any slider whose value changes pushes the
		// stored volume into Sound.
		MasterVolumeSlider.onValueChanged.AddListener(OnMasterVolumeChange);
		MusicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeChange);
		SoundVolumeSlider.onValueChanged.AddListener(OnSoundVolumeChange);

		MasterVolumeSlider.value = Model.GlobalData.MasterVolume;
		SoundVolumeSlider.value = Model.GlobalData.SoundVolume;
		MusicVolumeSlider.value = Model.GlobalData.MusicVolume;

		// Texts are set before the listeners are added, so seeding does not run the handlers.
		FpsField.text = Model.GlobalData.TargerFrameRate.ToString();
		FpsField.onValueChanged.AddListener(OnFpsFieldChanged);

		AutoSavesField.text = Model.GlobalData.MaxAutoSaves.ToString();
		AutoSavesField.onValueChanged.AddListener(OnAutoSaveCountChanged);
		AutoSavesTimerField.text = Model.GlobalData.AutoSaveDelayInMinutes.ToString();
		AutoSavesTimerField.onValueChanged.AddListener(OnAutoSaveTimerChanged);

		ExitSavesField.text = Model.GlobalData.MaxExitSaves.ToString();
		ExitSavesField.onValueChanged.AddListener(OnExitSaveCountChanged);

		// Clearing Keys and then calling Init rebuilds the default bindings. Recording state is
		// then dropped and the result saved; the AZERTY variant below also remaps the rebuilt
		// keys.
		ResetBtn.onClick.AddListener(() =>
		{
			Sound.Play(SoundList.DEFAULT_SOUND.ToString(), SoundGroup.UI);

			ActiveComponent.Model.GlobalData.InputController.Keys.Clear();
			ActiveComponent.Model.GlobalData.InputController.Init();
			ActiveComponent.Model.EscCatcherDisabledThisTick = false;
			ActiveComponent.Model.RecordingInput = false;
			ClientDataController.SaveGlobalData();
		});

		ResetBtnAzerty.onClick.AddListener(() =>
		{
			Sound.Play(SoundList.DEFAULT_SOUND.ToString(), SoundGroup.UI);

			ActiveComponent.Model.GlobalData.InputController.Keys.Clear();
			ActiveComponent.Model.GlobalData.InputController.Init();
			ActiveComponent.Model.GlobalData.InputController.QwertyToAzerty();
			ActiveComponent.Model.EscCatcherDisabledThisTick = false;
			ActiveComponent.Model.RecordingInput = false;
			ClientDataController.SaveGlobalData();
		});

		// The Twitch and controls panels start hidden; OpenSettings later shows the settings
		// panel.
		Twitch.Init();
		Twitch.gameObject.SetActive(false);
		Controls.gameObject.SetActive(false);

		RandomTheme.onValueChanged.AddListener(RandomizeThemeChanged);
		MultiThreading.onValueChanged.AddListener(MultiThreadingChanged);

		foreach (string color in StaticData.Settings.CursorColors.Split(";"))
		{
			// Each clone's name is set to the colour key; its icon loads from
			// "Cursors/<color>_ICON", and a click stores that name as CursorType.
			Button button = UnityUtils.CloneUIElement(ColorPrototype.gameObject).GetComponent<Button>();
			CursorColors.Add(button);
			button.name = color;
			button.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("Cursors/" + color + "_ICON");
			button.onClick.AddListener(() =>
			{
				Model.GlobalData.CursorType = button.name;
				Sound.Play(SoundList.DEFAULT_SOUND.ToString(), SoundGroup.UI);
				SetCursorColor();
				Program.CursorView.ResetCursor();
				ClientDataController.SaveGlobalData();
			});
		}
		// The prototype is only a template, so it is hidden once the clones exist.
		ColorPrototype.gameObject.SetActive(false);
		SetCursorColor();

		// Set before the listener is added, so seeding does not change the hardware cursor.
		CursorSizeSlider.value = Model.GlobalData.CursorSize;
		CursorSizeSlider.onValueChanged.AddListener(CursorSizeSliderChanged);
	}

	/// <summary>
	/// Values above 1.01 count as a big cursor: 1.0 keeps the coloured hardware texture, and 1.5
	/// sets EMPTY_CURSOR. Both paths reset Program.CursorView when it exists; the size is not saved
	/// here.
	/// </summary>
	private void CursorSizeSliderChanged(float value)
	{
		Model.GlobalData.CursorSize = value;
		Model.GlobalData.BigCursor = value > 1.01f;
		if (Model.GlobalData.BigCursor == false)
		{
			Cursor.SetCursor(Logic.GetTexture2D("Cursors/" + Model.GlobalData.CursorType), Vector2.zero, CursorMode.Auto);
		}
		else Cursor.SetCursor(Logic.GetTexture2D("Cursors/" + "EMPTY_CURSOR"), Vector2.zero, CursorMode.Auto);
		if (Program.CursorView != null) Program.CursorView.ResetCursor();
	}

	/// <summary>
	/// Clears every "Selected" marker, then marks the button whose name equals CursorType and
	/// applies its texture (EMPTY_CURSOR when BigCursor is set). If no name matches, nothing is
	/// marked and the cursor stays unchanged.
	/// </summary>
	private void SetCursorColor()
	{
		foreach (Button button in CursorColors)
		{
			Transform selected = button.gameObject.transform.Find("Selected");
			selected.gameObject.SetActive(false);

			if (button.gameObject.name == Model.GlobalData.CursorType)
			{
				if (Model.GlobalData.BigCursor == false)
				{
					Cursor.SetCursor(Logic.GetTexture2D("Cursors/" + Model.GlobalData.CursorType), Vector2.zero, CursorMode.Auto);
				}
				else Cursor.SetCursor(Logic.GetTexture2D("Cursors/" + "EMPTY_CURSOR"), Vector2.zero, CursorMode.Auto);
				if (Program.CursorView != null) Program.CursorView.ResetCursor();
				selected.gameObject.SetActive(true);
			}
		}
	}

	private void MultiThreadingChanged(bool value)
	{
		Sound.Play(SoundList.DEFAULT_SOUND.ToString(), SoundGroup.UI);
		Model.GlobalData.MultiThreading = value;
		ClientDataController.SaveGlobalData();
	}

	/// <summary>
	/// Stores minutes and seconds together, so 10 gives 600. No range is applied here; Update
	/// writes back a value clamped to 5–60 once the field loses focus, and that text change brings
	/// the value back through this handler.
	/// </summary>
	void OnAutoSaveTimerChanged(string num)
	{
		int result = 0;
		if (!int.TryParse(num, out result)) return;

		if (result == Model.GlobalData.AutoSaveDelayInMinutes) return;
		Model.GlobalData.AutoSaveDelayInMinutes = result;
		Model.GlobalData.AutoSaveDelay = result * 60;
	}

	/// <summary>
	/// The equality check runs before clamping to 1–999 (0 becomes 1, 1500 becomes 999).
	/// PrevExitSavesNames is padded with empty strings up to the new maximum but never shortened.
	/// Writing the clamped text back calls this handler again, and it then returns early because
	/// the value now matches.
	/// </summary>
	void OnExitSaveCountChanged(string num)
	{
		int result = 0;
		if (!int.TryParse(num, out result)) return;

		if (result == Model.GlobalData.MaxExitSaves) return;
		result = Mathf.Max(1, result);
		result = Mathf.Min(999, result);
		Model.GlobalData.MaxExitSaves = result;

		for (int i = Model.GlobalData.PrevExitSavesNames.Count; i < Model.GlobalData.MaxExitSaves; i++)
			Model.GlobalData.PrevExitSavesNames.Add(string.Empty);

		ExitSavesField.text = result.ToString();
	}

	/// <summary>
	/// Same flow as the exit-save count: clamp to 1–999, pad PrevAutoSavesNames with empty entries,
	/// then write the clamped value back.
	/// </summary>
	void OnAutoSaveCountChanged(string num)
	{
		int result = 0;
		if (!int.TryParse(num, out result)) return;

		if (result == Model.GlobalData.MaxAutoSaves) return;
		result = Mathf.Max(1, result);
		result = Mathf.Min(999, result);
		Model.GlobalData.MaxAutoSaves = result;

		for (int i = Model.GlobalData.PrevAutoSavesNames.Count; i < Model.GlobalData.MaxAutoSaves; i++)
			Model.GlobalData.PrevAutoSavesNames.Add(string.Empty);

		AutoSavesField.text = result.ToString();
	}

	/// <summary>
	/// Runs on each keystroke, so a partial "1" is raised to 30 and applied until more digits
	/// arrive; 200 becomes 140. The field text is rewritten from the model by Update once the field
	/// loses focus.
	/// </summary>
	private void OnFpsFieldChanged(string fps)
	{
		int result = 0;
		if (!int.TryParse(fps, out result)) return;

		if (result == Model.GlobalData.TargerFrameRate) return;

		result = Mathf.Max(30, result);
		result = Mathf.Min(140, result);

		Model.GlobalData.TargerFrameRate = result;
		Application.targetFrameRate = result;
	}

	/// <summary>
	/// Each group plays at its own volume times the master volume: music 0.5 with master 0.8 gives
	/// 0.4.
	/// </summary>
	private void OnMasterVolumeChange(float value)
	{
		Model.GlobalData.MasterVolume = value;
		Sound.SetVolume(SoundGroup.MUSIC, Model.GlobalData.MusicVolume * Model.GlobalData.MasterVolume);
		Sound.SetVolume(SoundGroup.UI, Model.GlobalData.SoundVolume * Model.GlobalData.MasterVolume);
	}

	private void OnMusicVolumeChange(float value)
	{
		Model.GlobalData.MusicVolume = value;
		Sound.SetVolume(SoundGroup.MUSIC, Model.GlobalData.MusicVolume * Model.GlobalData.MasterVolume);
	}

	private void OnSoundVolumeChange(float value)
	{
		Model.GlobalData.SoundVolume = value;
		Sound.SetVolume(SoundGroup.UI, Model.GlobalData.SoundVolume * Model.GlobalData.MasterVolume);
	}

	/// <summary>
	/// Only a real change reloads StaticData and the localized texts, saves the choice, and
	/// rebuilds the themes so their names use the new language. Library blueprints then get fresh
	/// localized names and PrevSaveValid is cleared. The warning icon is refreshed even when the
	/// language stays the same.
	/// </summary>
	private void OnLanguageDropdownChanged(int index)
	{
		string langKey = langKeys[index];
		Sound.Play(SoundList.DROPDOWN_SOUND.ToString(), SoundGroup.UI);

		if (langKey != Model.GlobalData.ActiveLanguage)
		{
			LanguageFlag.sprite = Logic.GetSprite("Markers/" + langKeys[index]);
			Model.GlobalData.ActiveLanguage = langKey;
			StaticData.ResetLanguage();
			Localization.TextResources.ClearTexts();
			Localization.TextResources.UpdateTexts();
			ClientDataController.SaveGlobalData();
			ReInitThemes();

			foreach (var blp in Model.GlobalData.BlueprintLibrary)
			{
				blp.PrevSaveValid = false;
				blp.Name = Localization.TextResources.GetString(blp.Id + "_NAME");
				blp.Description = Localization.TextResources.GetString(blp.Id + "_DESCR");
			}
		}

		WarningImg.gameObject.SetActive(langs[index].Contains("ML"));
	}

	private void OnResolutionDropdownChanged(int index)
	{
		SetResolution(index);
		Sound.Play(SoundList.DROPDOWN_SOUND.ToString(), SoundGroup.UI);
		ActiveComponent.Model.OnScreenResoutionChanged.Invoke();
	}

	private void OnFullscreenToggleChanged(bool value)
	{
		Screen.fullScreen = value;
		Model.GlobalData.FullScreen = value;
		ClientDataController.SaveGlobalData();
	}

	/// <summary>
	/// Maps the dropdown index through the sorted labels to its pair and keeps the stored
	/// fullscreen mode.
	/// </summary>
	void SetResolution(int index)
	{
		Pair<int, int> pair = UnityResolutions[resolutions[index]];
		Screen.SetResolution(pair.First, pair.Second, Model.GlobalData.FullScreen);
		Model.GlobalData.Resolution = pair;
		ClientDataController.SaveGlobalData();
	}

	protected override void OnACEnabled()
	{
		base.OnACEnabled();
		// Reset opens the settings panel once the game has been initialized, so re-enabling the
		// window always starts on that panel.
		Reset();
	}

	protected override void OnACDisabled()
	{
		base.OnACDisabled();
		// Stops any key recording left running in the controls panel.
		ActiveComponent.Model.RecordingInput = false;
	}

	protected override void Reset()
	{
		base.Reset();
		if (global::Program.GameInitialized)
			OpenSettings();
	}

	/// <summary>
	/// Listeners are removed before the options and value are rebuilt, so the rebuild does not run
	/// ThemeChanged. Options come from unlocked promo codes, then default themes, then trading
	/// organizations that have an owner sprite, with duplicate keys skipped. FindIndex gives -1
	/// when the active theme is no longer available.
	/// </summary>
	void ReInitThemes()
	{
		if (ActiveComponent.Model == null) return;
		if (ActiveComponent.Model.GlobalData == null) return;
		ThemeDropdown.onValueChanged.RemoveAllListeners();
		ThemeDropdown.ClearOptions();

		avialableThemesKeys.Clear();
		List<string> names = new List<string>();

		foreach (string promocode in ActiveComponent.Model.GlobalData.UnlockedPromoCodes)
		{
			if (Logic.GetSprite("MenuThemes/" + promocode) != null)
			{
				if (avialableThemesKeys.Contains(promocode) == false)
				{
					names.Add(Localization.TextResources.GetString(promocode + "_THEME"));
					avialableThemesKeys.Add(promocode);
				}
			}
		}
		foreach (string theme in StaticData.Settings.DefaultThemes.Split(';'))
		{
			if (Logic.GetSprite("MenuThemes/" + theme) != null)
			{
				if (avialableThemesKeys.Contains(theme) == false)
				{
					names.Add(Localization.TextResources.GetString(theme + "_THEME"));
					avialableThemesKeys.Add(theme);
				}
			}
		}
		foreach (TransactionsInPort port in StaticData.TradingOrganizations)
		{
			if (Logic.GetSprite("UI/Organizations/" + port.Id + "_OWNER") != null)
			{
				if (avialableThemesKeys.Contains(port.Id) == false)
				{
					names.Add(Localization.TextResources.GetString(port.Id + "_NAME_SHORT"));
					avialableThemesKeys.Add(port.Id);
				}
			}
		}

		ThemeDropdown.AddOptions(names);

		ThemeDropdown.value = avialableThemesKeys.FindIndex(i => i == ActiveComponent.Model.GlobalData.ActivePromoTheme);
		ThemeDropdown.onValueChanged.AddListener(ThemeChanged);
	}
	private void ThemeChanged(int value)
	{
		Sound.Play(SoundList.DROPDOWN_SOUND.ToString(), SoundGroup.UI);
		ActiveComponent.Model.GlobalData.ActivePromoTheme = avialableThemesKeys[value];
		Sprite spr = Logic.GetSprite("MenuThemes/" + ActiveComponent.Model.GlobalData.ActivePromoTheme);
		// Organization keys have no MenuThemes sprite, so the organization's owner sprite is used
		// instead.
		if (spr == null) spr = Logic.GetSprite("UI/Organizations/" + ActiveComponent.Model.GlobalData.ActivePromoTheme + "_OWNER");
		menu.BackImg.sprite = spr;
		ClientDataController.SaveGlobalData();
	}

	void OpenSettings()
	{
		Sound.Play(SoundList.WINDOW_OPEN_SOUND.ToString(), SoundGroup.UI);
		Settings.gameObject.SetActive(true);
		Controls.gameObject.SetActive(false);
		Twitch.gameObject.SetActive(false);
		ReInitThemes();
		// These assignments run RandomizeThemeChanged or MultiThreadingChanged only when the
		// toggle's state actually changes.
		RandomTheme.isOn = Model.GlobalData.RandomizeTheme;
		MultiThreading.isOn = Model.GlobalData.MultiThreading;

		// Clears any half-made key capture from the controls panel.
		foreach (var catcher in ActiveComponent.Model.ControlCatchers)
			catcher.DropSelection();
		ActiveComponent.Model.RecordingInput = false;
	}

	private void RandomizeThemeChanged(bool value)
	{
		Sound.Play(SoundList.DEFAULT_SOUND.ToString(), SoundGroup.UI);
		Model.GlobalData.RandomizeTheme = value;
		ClientDataController.SaveGlobalData();
	}

	void Update()
	{
		if (Model == null) return;
		if (Model.GlobalData == null) return;
		if (!isInited) return;

		//fps, need this height crunch because of focus lost handling
		if (FpsField.isFocused) return;
		if (AutoSavesTimerField.isFocused) return;

		// The timer text shown is the stored minutes clamped to 5–60.
		int result = Mathf.Max(5, Model.GlobalData.AutoSaveDelayInMinutes);
		result = Mathf.Min(60, result);
		AutoSavesTimerField.text = result.ToString();
		FpsField.text = Model.GlobalData.TargerFrameRate.ToString();

		if (LanguageDropdown == null) return;
		// "Dropdown List" exists only while the dropdown is open.
		if (LanguageDropdown.transform.Find("Dropdown List") == null) return;

		for (int i = 0; i < langs.Count; i++)
		{
			foreach (Transform element in LanguageDropdown.transform.Find("Dropdown List").GetChild(0).GetChild(0))
			{
				// Dropdown items are named "Item <index>: <label>", so each language index finds
				// its own row and gets its flag sprite.
				if (element.gameObject.name == "Item " + i.ToString() + ": " + langs[i])
				{
					Transform flagTransform = element.Find("Flag");
					Sprite spr = Logic.GetSprite("Markers/" + langKeys[i]);
					if (spr != null)
						flagTransform.GetComponent<Image>().sprite = spr;
				}
			}
		}
	}

	void OpenControls()
	{
		Sound.Play(SoundList.WINDOW_OPEN_SOUND.ToString(), SoundGroup.UI);
		Settings.gameObject.SetActive(false);
		Controls.gameObject.SetActive(true);
		// The AZERTY reset button is shown only when the active language id is "FR".
		ResetBtnAzerty.gameObject.SetActive(Model.GlobalData.ActiveLanguage == "FR");
		Twitch.gameObject.SetActive(false);
	}

	void OpenTwitch()
	{
		Sound.Play(SoundList.WINDOW_OPEN_SOUND.ToString(), SoundGroup.UI);
		Settings.gameObject.SetActive(false);
		Controls.gameObject.SetActive(false);
		Twitch.gameObject.SetActive(true);
	}
}
