/*
 * Drives the main menu once the shared Model and its GlobalData exist. Start waits for that data,
 * and OnInit then binds scene objects, wires every button and chooses the background image. OnInit
 * also reads the last save's file name to build the Continue label, sets up audio and screen
 * settings, and shows the keyboard-layout prompt once. Most menu buttons toggle one side window
 * and first call CloseAllWindows, so normally only one of those windows is open. LateUpdate
 * re-runs the process scan every two seconds and turns Escape into closing the topmost panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Localization;
using TMPro;
using Unity.Utils;
using UnityEngine;
using UnityEngine.UI;

public class MenuViewController : ActiveComponent
{
	[SceneBind("Tooltip", true)]
	public TooltipViewController Tooltip;

	[SceneBind("BackImg")]
	public Image BackImg;

	[SceneBind("DifficultyWindow")]
	public Image DifficultyWindow;

	[SceneBind("DifficultyWindow/NormalStart")]
	public Button NormalStart;

	[SceneBind("DifficultyWindow/FastStart")]
	public Button FastStart;

	[SceneBind("Report")]
	public Button Report;

	[SceneBind("MenuBtnsContainer/ContinueBtn")]
	public Button ContinueBtn;

	[SceneBind("MenuBtnsContainer/ContinueBtn/FactoryName")]
	public RectTransform FactoryName;

	[SceneBind("MenuBtnsContainer/ContinueBtn/FactoryName/FactoryText")]
	public TMP_Text FactoryText;

	[SceneBind("MenuBtnsContainer/NewCampaignBtn")]
	private Button NewCampaignBtn;

	[SceneBind("MenuBtnsContainer/TutorialBtn")]
	private Button TutorialBtn;

	[SceneBind("MenuBtnsContainer/FreePlayBtn")]
	private Button FreePlayBtn;

	[SceneBind("MenuBtnsContainer/LoadGameBtn")]
	public Button LoadGameBtn;

	[SceneBind("MenuBtnsContainer/SettingsBtn")]
	private Button SettingsBtn;

	[SceneBind("MenuBtnsContainer/SettingsBtn/Twitch")]
	private RectTransform SettingsTwitchBtn;

	[SceneBind("MenuBtnsContainer/CommunityBtn")]
	private Button CommunityBtn;

	[SceneBind("MenuBtnsContainer/AchievementsBtn")]
	private Button AchievementsBtn;

	[SceneBind("MenuBtnsContainer/EducationBtn")]
	private Button EducationBtn;

	[SceneBind("MenuBtnsContainer/ScenariosAndEditorBtn")]
	private Button ScenariosAndEditorBtn;

	[SceneBind("MenuBtnsContainer/RateGame")]
	private Button RateGame;

	[SceneBind("MenuBtnsContainer/CreditsBtn")]
	private Button CreditsBtn;

	[SceneBind("MenuBtnsContainer/ExitGameBtn")]
	private Button ExitGameBtn;

	[SceneBind("WindowsContainer/LoadGameWindow")]
	private WindowController LoadWindow;

	[SceneBind("WindowsContainer/CommunityWindow")]
	private WindowController CommunityWindow;

	[SceneBind("WindowsContainer/SettingsWindow")]
	private WindowController SettingsWindow;

	[SceneBind("WindowsContainer/AchievementsWindow")]
	private WindowController AchievementsWindow;

	[SceneBind("WindowsContainer/EducationWindow")]
	private WindowController EducationWindow;

	[SceneBind("WindowsContainer/ScenariosAndEditor")]
	private WindowController ScenariosAndEditor;

	[SceneBind("WindowsContainer/ReportWindow")]
	private ReportWindow ReportWindow;

	[SceneBind("WindowsContainer/MapGeneration")]
	private WindowController MapGeneration;

	[SceneBind("WindowsContainer/LessonsWindow")]
	private WindowController LessonsWindow;

	[SceneBind("WindowsContainer/TutorialsWindow")]
	private WindowController TutorialsWindow;

	[SceneBind("WindowsContainer/LessonsWindow/Lessons/OutroBtn")]
	private Button LessonLastComicsOutroBtn;

	[SceneBind("CreditsWindow")]
	private WindowController CreditsWindow;

	[SceneBind("LoadingBlocker")]
	public RectTransform Loading;

	[SceneBind("FadeObj")]
	public Fade FadeImage;

	[SceneBind("GameVersionAlert")]
	public RectTransform GameVersionAlert;

	[SceneBind("GameVersionAlert/Panel/ContinueButton")]
	private Button GameVersionAlertContinueButton;

	[SceneBind("GameVersionAlert/Panel/ExitBtn")]
	private Button GameVersionAlertExitBtn;

	[SceneBind("ChooseAzerty")]
	private RectTransform ChooseAzerty;

	[SceneBind("ChooseAzerty/Panel/QwertyBtn")]
	private Button QwertyBtn;

	[SceneBind("ChooseAzerty/Panel/AzertyBtn")]
	private Button AzertyBtn;

	[SceneBind("ChooseAzerty/Panel/ExitBtn")]
	private Button AzertyExitBtn;

	/// <summary>
	/// Time of the last periodic CheckBroadcast in LateUpdate. Starting at -1 means the first rerun
	/// happens once Time.time passes 1, because the test is Time.time - time &gt; 2.
	/// </summary>
	private float time = -1f;

	/// <summary>
	/// Keeps Model.WindowOpened in step with whether this menu's GameObject is active.
	/// </summary>
	protected override void OnACEnabled()
	{
		Model.WindowOpened = true;
		gameObject.SetActive(value: true);
	}

	protected override void OnACDisabled()
	{
		Model.WindowOpened = false;
		gameObject.SetActive(value: false);
	}

	public void Start()
	{
		StartCoroutine(WaitAndStart());
	}

	/// <summary>
	/// Polls once per frame until both Model and Model.GlobalData are non-null, then calls Init.
	/// This keeps setup that reads GlobalData from running before that data exists.
	/// </summary>
	public IEnumerator WaitAndStart()
	{
		while (Model == null || Model.GlobalData == null)
		{
			yield return new WaitForEndOfFrame();
		}
		Init();
	}

	protected override void OnInit()
	{
		// Fills every SceneBind-attributed field from children of this transform. Each later line
		// dereferences those fields, so this call must come first.
		SceneBindContainer.BindObjects(this, base.transform);
		Tooltip.Init();
		FactoryName.gameObject.SetActive(value: false);
		DifficultyWindow.gameObject.SetActive(value: false);
		FastStart.onClick.AddListener(delegate
		{
			StartCampaign(fast: true);
		});
		NormalStart.onClick.AddListener(delegate
		{
			StartCampaign();
		});
		// The two difficulty buttons share StartCampaign and differ only in the fast flag.
		ContinueBtn.onClick.AddListener(ContinueClick);
		LoadGameBtn.onClick.AddListener(LoadClick);
		SettingsBtn.onClick.AddListener(SettingsClick);
		ExitGameBtn.onClick.AddListener(ExitClick);
		GameVersionAlertContinueButton.onClick.AddListener(CloseVersionAlert);
		GameVersionAlertExitBtn.onClick.AddListener(CloseVersionAlert);
		// Each window is initialised and then disabled at once, so the menu opens with no side
		// window visible.
		SettingsWindow.Init();
		SettingsWindow.Disable();
		LoadWindow.Init();
		LoadWindow.Disable();
		NewCampaignBtn.onClick.AddListener(NewCampainClick);
		TutorialBtn.onClick.AddListener(TutorialClick);
		FreePlayBtn.onClick.AddListener(FreePlayClick);
		CommunityBtn.onClick.AddListener(CommunityClick);
		AchievementsBtn.onClick.AddListener(AchievementsClick);
		EducationBtn.onClick.AddListener(EducationClick);
		ScenariosAndEditorBtn.onClick.AddListener(ScenariosAndEditorClick);
		CreditsBtn.onClick.AddListener(CreditsClick);
		// Rating opens nothing here. It plays a click, sends two analytics events carrying the
		// achievement count, then sets GameRated and persists GlobalData.
		RateGame.onClick.AddListener(delegate
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("place", "MAIN_MENU");
			dictionary.Add("achievementsCou", Model.GlobalData.GainedAchievements.Count);
			Program.Amp.Event("rateGameOpened", dictionary);
			Program.Amp.Event("steamReviewOpened", dictionary);
			Model.GlobalData.GameRated = true;
			ClientDataController.SaveGlobalData();
		});
		// The rate button is wired but hidden at init. Nothing in this class shows it again.
		RateGame.gameObject.SetActive(value: false);
		CommunityWindow.Init();
		CommunityWindow.Disable();
		AchievementsWindow.Init();
		AchievementsWindow.Disable();
		TutorialsWindow.Init();
		TutorialsWindow.Disable();
		EducationWindow.Init();
		EducationWindow.Disable();
		CreditsWindow.Init();
		CreditsWindow.Disable();
		MapGeneration.Init();
		MapGeneration.Disable();
		ScenariosAndEditor.Init();
		ScenariosAndEditor.Disable();
		ReportWindow.Init();
		ReportWindow.gameObject.SetActive(value: false);
		GameVersionAlert.gameObject.SetActive(value: false);
		// Background choice. On the first launch the flag is cleared and saved, and the stored
		// theme is used. Later launches may unlock an active event's theme, pick a random one, or
		// fall back to the stored theme.
		if (!Model.GlobalData.FirstLaunch)
		{
			if (Program.EventActive)
			{
				// An event theme is applied only the first time, and only if a sprite exists for
				// its id. After that the event id is in UnlockedPromoCodes and this branch is
				// skipped.
				if (!Model.GlobalData.UnlockedPromoCodes.Contains(Program.CurrentEvent.Id))
				{
					Sprite sprite = Logic.GetSprite("MenuThemes/" + Program.CurrentEvent.Id);
					if (sprite != null)
					{
						Model.GlobalData.UnlockedPromoCodes.Add(Program.CurrentEvent.Id);
						Model.GlobalData.ActivePromoTheme = Program.CurrentEvent.Id;
						BackImg.sprite = sprite;
					}
					else if (Model.GlobalData.RandomizeTheme)
					{
						string randomThemePath = Logic.GetRandomThemePath();
						BackImg.sprite = Logic.GetSprite(randomThemePath);
						// Strips the path prefixes and the "_OWNER" suffix so only the bare theme
						// id is stored. For example, "UI/Organizations/Acme_OWNER" becomes "Acme"
						// and "MenuThemes/Winter" becomes "Winter".
						randomThemePath = randomThemePath.Replace("MenuThemes/", "").Replace("UI/Organizations/", "").Replace("_OWNER", "");
						Model.GlobalData.ActivePromoTheme = randomThemePath;
					}
					else
					{
						BackImg.sprite = Logic.GetSprite("MenuThemes/" + Model.GlobalData.ActivePromoTheme);
						if (BackImg.sprite == null)
						{
							Sprite ownerSprite = Logic.GetSprite("UI/Organizations/" + Model.GlobalData.ActivePromoTheme + "_OWNER");
							BackImg.sprite = ownerSprite;
						}
					}
				}
				else if (Model.GlobalData.RandomizeTheme)
				{
					string randomThemePath = Logic.GetRandomThemePath();
					BackImg.sprite = Logic.GetSprite(randomThemePath);
					randomThemePath = randomThemePath.Replace("MenuThemes/", "").Replace("UI/Organizations/", "").Replace("_OWNER", "");
					Model.GlobalData.ActivePromoTheme = randomThemePath;
				}
			}
			else if (Model.GlobalData.RandomizeTheme)
			{
				string randomThemePath = Logic.GetRandomThemePath();
				BackImg.sprite = Logic.GetSprite(randomThemePath);
				randomThemePath = randomThemePath.Replace("MenuThemes/", "").Replace("UI/Organizations/", "").Replace("_OWNER", "");
				Model.GlobalData.ActivePromoTheme = randomThemePath;
			}
			// With randomisation off, this reloads the sprite from ActivePromoTheme. If the event
			// branch above just set ActivePromoTheme to the event id, this yields the same sprite.
			if (!Model.GlobalData.RandomizeTheme)
			{
				BackImg.sprite = Logic.GetSprite("MenuThemes/" + Model.GlobalData.ActivePromoTheme);
				// A theme id with no menu-theme sprite is retried as an organisation owner sprite.
				// If that is also missing, the sprite ends up null.
				if (BackImg.sprite == null)
				{
					Sprite ownerSprite = Logic.GetSprite("UI/Organizations/" + Model.GlobalData.ActivePromoTheme + "_OWNER");
					BackImg.sprite = ownerSprite;
				}
			}
		}
		else
		{
			Model.GlobalData.FirstLaunch = false;
			ClientDataController.SaveGlobalData();
			BackImg.sprite = Logic.GetSprite("MenuThemes/" + Model.GlobalData.ActivePromoTheme);
			if (BackImg.sprite == null)
			{
				Sprite ownerSprite = Logic.GetSprite("UI/Organizations/" + Model.GlobalData.ActivePromoTheme + "_OWNER");
				BackImg.sprite = ownerSprite;
			}
		}
		string[] allSavesNames = ClientDataController.GetAllSavesNames();
		bool lastSaveFound = false;
		string lastSaveName = string.Empty;
		// Compares only the last '/'-separated segment of each save path with LastSaveFileName.
		// For example, "Saves/slot/run_1" is compared as "run_1". The loop stops at the first
		// match.
		foreach (string savePath in allSavesNames)
		{
			string[] pathParts = savePath.Split('/');
			if (pathParts[pathParts.Length - 1] == Model.GlobalData.LastSaveFileName)
			{
				lastSaveFound = true;
				lastSaveName = Model.GlobalData.LastSaveFileName;
				break;
			}
		}
		// Continue is enabled, and its sprite turns green, only when the recorded last save still
		// exists among the saves.
		ContinueBtn.interactable = lastSaveFound;
		ContinueBtn.image.sprite = (lastSaveFound ? Logic.GetSprite("UI/ButtonGreen") : Logic.GetSprite("UI/ButtonGrey"));
		if (ContinueBtn.interactable)
		{
			// The label text is filled in below while its container stays inactive here.
			// ContinueClick hides it again if it still exists.
			FactoryName.gameObject.SetActive(value: false);
			string factoryLabel = string.Empty;
			try
			{
				// The save name is split on '_'. Index 3 holds the mode, index 4 holds the
				// free-play factory title as comma-separated byte values, and index 5 or 6 holds
				// the save name as byte values.
				string[] nameParts = lastSaveName.Split('_');
				if (nameParts[3] == "CAMPAIGN" || nameParts[3] == "FREEPLAY")
				{
					factoryLabel = nameParts[3].GetString();
					if (nameParts[3] == "FREEPLAY")
					{
						string[] factoryByteTexts = nameParts[4].Split(',');
						byte[] factoryBytes = new byte[factoryByteTexts.Length];
						for (int j = 0; j < factoryByteTexts.Length; j++)
						{
							factoryBytes[j] = byte.Parse(factoryByteTexts[j]);
						}
						string factoryTitle = ClientDataController.GetSaveEncoding().GetString(factoryBytes);
						// The factory title is appended only when it has visible content. A title
						// that is a single '\0' character is also skipped.
						if (!string.IsNullOrEmpty(factoryTitle) && !string.IsNullOrWhiteSpace(factoryTitle) && (factoryTitle.Length > 1 || factoryTitle[0] != '\0'))
						{
							factoryLabel = factoryLabel + " - " + factoryTitle;
						}
						// The save-name bytes sit at index 6, or at index 5 when the split gives
						// exactly six parts. For "a_b_c_FREEPLAY_70,71_x_83,49" there are seven
						// parts, so index 6 ("83,49") is decoded.
						int saveNameIndex = 6;
						if (nameParts.Length == 6)
						{
							saveNameIndex = 5;
						}
						nameParts = nameParts[saveNameIndex].Split(',');
						byte[] saveNameBytes = new byte[nameParts.Length];
						for (int k = 0; k < nameParts.Length; k++)
						{
							saveNameBytes[k] = byte.Parse(nameParts[k]);
						}
						factoryLabel = factoryLabel + "\n" + "MENU_LOADGAME_SAVENAME".GetString();
						factoryLabel = factoryLabel + " - \"" + ClientDataController.GetSaveEncoding().GetString(saveNameBytes) + "\"";
						FactoryText.text = factoryLabel;
					}
					else
					{
						int saveNameIndex = 6;
						if (nameParts.Length == 6)
						{
							saveNameIndex = 5;
						}
						// Campaign saves carry no stored factory title, so the localised default
						// factory name is used instead.
						factoryLabel = factoryLabel + " - " + "DEFAULT_FACTORY_NAME".GetString();
						nameParts = nameParts[saveNameIndex].Split(',');
						byte[] saveNameBytes = new byte[nameParts.Length];
						for (int l = 0; l < nameParts.Length; l++)
						{
							saveNameBytes[l] = byte.Parse(nameParts[l]);
						}
						factoryLabel = factoryLabel + "\n" + "MENU_LOADGAME_SAVENAME".GetString() + " - \"" + ClientDataController.GetSaveEncoding().GetString(saveNameBytes) + "\"";
						FactoryText.text = factoryLabel;
					}
				}
				else
				{
					// For any other mode, and for any parse failure caught below, the label object
					// is destroyed. Examples of failure are too few parts or a value that is not a
					// byte. Unity then reports FactoryName as null, which ContinueClick checks.
					UnityEngine.Object.DestroyImmediate(FactoryName.gameObject);
				}
			}
			catch
			{
				UnityEngine.Object.DestroyImmediate(FactoryName.gameObject);
			}
		}
		Sound.AddAmbient("AMBIENT_1");
		Sound.AddAmbient("AMBIENT_2");
		Sound.AddAmbient("AMBIENT_3");
		Sound.AddAmbient("AMBIENT_4");
		Sound.AddAmbient("AMBIENT_5");
		Sound.AddAmbient("AMBIENT_6");
		Sound.ActiveMusic("MENU");
		Screen.fullScreen = Model.GlobalData.FullScreen;
		Dictionary<string, int> resolutionIndices = new Dictionary<string, int>();
		List<string> resolutionNames = new List<string>();
		// Walks the resolution list backwards and keeps one entry per "WxH" text. Sizes that
		// repeat, for example at different refresh rates, keep the highest index.
		for (int i = Screen.resolutions.Length - 1; i >= 0; i--)
		{
			Resolution resolution = Screen.resolutions[i];
			string resolutionText = $"{resolution.width}x{resolution.height}";
			if (!resolutionNames.Contains(resolutionText))
			{
				resolutionIndices.Add(resolutionText, i);
				resolutionNames.Add(resolutionText);
			}
		}
		TextResources.ClearTexts();
		TextResources.UpdateTexts();
		Loading.gameObject.SetActive(value: false);
		FadeImage.gameObject.SetActive(value: false);
		// Clearing CurrentData leaves no game data loaded while the menu is up.
		Model.CurrentData = null;
		// Load Game is enabled, and shown green, only when at least one save exists.
		LoadGameBtn.interactable = ClientDataController.GetGameSavesCount() > 0;
		LoadGameBtn.image.sprite = (LoadGameBtn.interactable ? Logic.GetSprite("UI/ButtonGreen") : Logic.GetSprite("UI/ButtonGrey"));
		// Re-applies every stored achievement with force: true.
		foreach (string gainedAchievement in Model.GlobalData.GainedAchievements)
		{
			Logic.UnlockAchievement(gainedAchievement, force: true);
		}
		StartCoroutine(Logic.StartPopulateObjectsPool());
		GameObject.Find("VersionSignatureText").GetComponent<TMP_Text>().text = $"{Program.GetVersionString()} {Program.GetSignature()}";
		// The report button closes all side windows first. PrepareForReportIE then opens the
		// report window at the end of the frame.
		Report.onClick.AddListener(delegate
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			CloseAllWindows();
			StartCoroutine(PrepareForReportIE());
		});
		ReportWindow.gameObject.SetActive(value: false);
		Application.targetFrameRate = Model.GlobalData.TargerFrameRate;
		SettingsTwitchBtn.gameObject.SetActive(value: false);
		Logic.RerollLoadingScreen();
		CheckBroadcast();
		Sound.WaitBetweenTracks = false;
		// The layout prompt appears only if AzertyCheck was set before this init. Clearing the
		// flag at the end of OnInit stops it reappearing on a later init.
		ChooseAzerty.gameObject.SetActive(Model.AzertyCheck);
		// Both layout buttons clear and rebuild the key bindings. Only the Azerty choice also
		// remaps the keys and saves GlobalData. The Qwerty choice does not save.
		QwertyBtn.onClick.AddListener(delegate
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			Model.GlobalData.InputController.Keys.Clear();
			Model.GlobalData.InputController.Init();
			ChooseAzerty.gameObject.SetActive(value: false);
			Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
		});
		AzertyExitBtn.onClick.AddListener(delegate
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			ChooseAzerty.gameObject.SetActive(value: false);
			Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
		});
		AzertyBtn.onClick.AddListener(delegate
		{
			Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
			ChooseAzerty.gameObject.SetActive(value: false);
			Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI);
			Model.GlobalData.InputController.Keys.Clear();
			Model.GlobalData.InputController.Init();
			Model.GlobalData.InputController.QwertyToAzerty();
			ClientDataController.SaveGlobalData();
		});
		Model.AzertyCheck = false;
	}

	/// <summary>
	/// Shows the settings window's extra child button when any of three named processes is running,
	/// or when the last session was flagged as launched with that feature. It only ever turns the
	/// button on, never off.
	/// </summary>
	private void CheckBroadcast()
	{
		if (Model == null || Model.GlobalData == null)
		{
			return;
		}
		bool broadcasting = false;
		if (Process.GetProcessesByName("obs64").Length != 0)
		{
			broadcasting = true;
		}
		if (Process.GetProcessesByName("XSplit.Core").Length != 0)
		{
			broadcasting = true;
		}
		if (Process.GetProcessesByName("xsplit.xbcbp").Length != 0)
		{
			broadcasting = true;
		}
		if (broadcasting || Model.GlobalData.LastSessionLaunchedWithTwitch)
		{
			SettingsTwitchBtn.gameObject.SetActive(value: true);
		}
	}

	private IEnumerator PrepareForReportIE()
	{
		// Defers the report window's preparation to the end of the current frame, after the click
		// handler has closed the other windows.
		yield return new WaitForEndOfFrame();
		ReportWindow.PrepareForReport();
		ReportWindow.Enable();
		ReportWindow.gameObject.SetActive(value: true);
		ReportWindow.InitFromMainMenu();
	}

	private void CloseVersionAlert()
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		GameVersionAlert.gameObject.SetActive(value: false);
	}

	/// <summary>
	/// Clears selection on every registered ControlCatcher and stops input recording before hiding
	/// the side windows. The credits and report windows are not touched here.
	/// </summary>
	private void CloseAllWindows()
	{
		foreach (ControlCatcher controlCatcher in Model.ControlCatchers)
		{
			controlCatcher.DropSelection();
		}
		Model.RecordingInput = false;
		ScenariosAndEditor.Disable();
		CommunityWindow.Disable();
		EducationWindow.Disable();
		AchievementsWindow.Disable();
		MapGeneration.Disable();
		ScenariosAndEditor.gameObject.SetActive(value: false);
		LoadWindow.Disable();
		SettingsWindow.Disable();
		TutorialsWindow.Disable();
	}

	public void VersionAlertAnalytics()
	{
		Program.Amp.Event("versionAlert");
	}

	public void FadeIn()
	{
		// Activates and resets the fade overlay before starting the reversed fade coroutine on
		// this component.
		FadeImage.gameObject.SetActive(value: true);
		FadeImage.Init();
		StartCoroutine(FadeImage.PlayFade(1f, reverse: true));
	}

	/// <summary>
	/// Runs the last recorded save in campaign mode. The null check matters because OnInit may have
	/// destroyed the label object.
	/// </summary>
	private void ContinueClick()
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		Sound.PlaySounds();
		if (FactoryName != null)
		{
			FactoryName.gameObject.SetActive(value: false);
		}
		FadeIn();
		Controller.Run(Model.GlobalData.LastSaveFileName, "", "CAMPAIGN");
	}

	private void NewCampainClick()
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		DifficultyWindow.gameObject.SetActive(value: true);
	}

	/// <summary>
	/// Logs the start with the fast flag, increments SessionCounter and stores the flag in Model
	/// before running a new save. It requires a map preset whose Id equals DefaultMapKey, because
	/// Find returns null when none matches.
	/// </summary>
	private void StartCampaign(bool fast = false)
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		dictionary.Add("pro", fast);
		Program.Amp.Event("campaignStart", dictionary);
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		Model.GlobalData.SessionCounter++;
		Model.FastFeaturesStart = fast;
		FadeIn();
		Controller.Run("NEW_SAVE", StaticData.MapPresets.Find((MapPreset p) => p.Id == StaticData.Settings.DefaultMapKey).MapKey, "CAMPAIGN");
	}

	/// <summary>
	/// Toggle pattern shared by the window buttons: if the window is closed, close all side windows
	/// and open it; if it is open, close it.
	/// </summary>
	private void TutorialClick()
	{
		if (!TutorialsWindow.acEnabled)
		{
			CloseAllWindows();
			TutorialsWindow.Enable();
		}
		else
		{
			TutorialsWindow.Disable();
		}
	}

	private void FreePlayClick()
	{
		if (!MapGeneration.acEnabled)
		{
			CloseAllWindows();
			MapGeneration.Enable();
		}
		else
		{
			MapGeneration.Disable();
		}
	}

	private void LoadClick()
	{
		if (!LoadWindow.acEnabled)
		{
			CloseAllWindows();
			LoadWindow.Enable();
		}
		else
		{
			LoadWindow.Disable();
		}
	}

	private void SettingsClick()
	{
		if (!SettingsWindow.acEnabled)
		{
			CloseAllWindows();
			SettingsWindow.Enable();
		}
		else
		{
			SettingsWindow.Disable();
		}
	}

	private void CommunityClick()
	{
		if (!CommunityWindow.acEnabled)
		{
			CloseAllWindows();
			CommunityWindow.Enable();
		}
		else
		{
			CommunityWindow.Disable();
		}
	}

	private void AchievementsClick()
	{
		if (!AchievementsWindow.acEnabled)
		{
			CloseAllWindows();
			AchievementsWindow.Enable();
		}
		else
		{
			AchievementsWindow.Disable();
		}
	}

	/// <summary>
	/// Opening credits switches the music to the credits track. LateUpdate restores the menu music
	/// when Escape is pressed while credits are open.
	/// </summary>
	private void CreditsClick()
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		if (!CreditsWindow.acEnabled)
		{
			CloseAllWindows();
			Sound.ActiveMusic("CREDITS");
			CreditsWindow.Enable();
		}
		else
		{
			CreditsWindow.Disable();
		}
	}

	private void EducationClick()
	{
		if (!EducationWindow.acEnabled)
		{
			CloseAllWindows();
			EducationWindow.Enable();
		}
		else
		{
			EducationWindow.Disable();
		}
	}

	private void ScenariosAndEditorClick()
	{
		if (!ScenariosAndEditor.acEnabled)
		{
			CloseAllWindows();
			ScenariosAndEditor.Enable();
		}
		else
		{
			ScenariosAndEditor.Disable();
		}
	}

	/// <summary>
	/// Stops this component's coroutines and tries to log out through the settings window. Any
	/// exception from that attempt, including a failed cast, is swallowed so that Application.Quit
	/// always runs.
	/// </summary>
	private void ExitClick()
	{
		Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
		StopAllCoroutines();
		try
		{
			(SettingsWindow as SettingsWindow).Twitch.Logout(false);
		}
		catch
		{
		}
		Application.Quit();
	}

	private void LateUpdate()
	{
		// Does nothing while the Model is missing or the scene is being destroyed.
		if (Model == null || Model.DestroyingScene)
		{
			return;
		}
		if (Time.time - time > 2f)
		{
			CheckBroadcast();
			time = Time.time;
		}
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			// Escape is ignored when key recording is active, or when another handler already used
			// Escape this tick. In that case the per-tick flag is reset so the next press counts.
			if (Model.RecordingInput || Model.EscCatcherDisabledThisTick)
			{
				Model.EscCatcherDisabledThisTick = false;
				return;
			}
			if (CreditsWindow.acEnabled)
			{
				Sound.ActiveMusic("MENU");
			}
			// Escape closes one layer at a time. The version alert goes first, then the map-start
			// panel inside the free-play window, and otherwise every side window.
			if (GameVersionAlert.gameObject.activeSelf)
			{
				GameVersionAlert.gameObject.SetActive(value: false);
			}
			else if ((MapGeneration as MapGenerationWindow).MapStart.gameObject.activeSelf)
			{
				(MapGeneration as MapGenerationWindow).MapStart.gameObject.SetActive(value: false);
			}
			else
			{
				CloseAllWindows();
			}
		}
	}
}
