/*
 * Runs the in-game pause menu. It covers audio and video settings, the cursor look, promo-code
 * entry, manual save or save as ruin, exit with a scene reload, key-binding reset, and a panel of
 * gameplay toggles that write straight into Model.GlobalData or Model.CurrentData. OnInit binds
 * every SceneBind field from this transform's hierarchy, wires the buttons whose handlers never
 * change, and builds the cursor swatches and grid labels once. OnACEnabled runs on each opening
 * and resyncs the toggles, sliders, title and resolution list from the model; toggle listeners are
 * detached while values are pushed, so syncing does not play sounds or write back. Update keeps
 * the save buttons and the auto-save indicator in step with ClientDataController.Saving every
 * frame, and exitSaveRequired is handed to Controller.ReloadScene on exit.
 */
using System.Collections.Generic;
using System.Linq;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = System.Random;

public class InGameMenuViewController : ActiveComponent
{
    /// <summary>
    /// Maps a "WIDTHxHEIGHT" label to its width and height. It is rebuilt together with resolutions
    /// on every opening, and every label in resolutions needs a key here or SetResolution throws
    /// KeyNotFoundException.
    /// </summary>
    private Dictionary<string, Pair<int, int>> UnityResolutions = new();
    /// <summary>
    /// Dropdown labels in display order. The dropdown index is used as an index into this list, so
    /// the list is sorted before AddOptions and left alone until the next rebuild.
    /// </summary>
    private List<string> resolutions = new List<string>();
    /// <summary>
    /// Cloned cursor swatch buttons, one per entry in StaticData.Settings.CursorColors. Each
    /// button's name is the cursor type it selects, and SetCursorColor compares that name with
    /// Model.GlobalData.CursorType.
    /// </summary>
    private List<Button> CursorColors = new List<Button>();

    /// <summary>
    /// SceneBind paths are relative to this component's transform and are resolved by
    /// SceneBindContainer.BindObjects at the start of OnInit; every bound field below is null until
    /// then.
    /// </summary>
    [SceneBind ("Settings/Cat/Cat")]
    private Image Cat;

    [SceneBind ("ControlWindow")]
    private RectTransform ControlWindow;

    [SceneBind ("ControlWindow/ControlsPanel/Reset/ResetBtn")]
    private Button ResetBtn;

    [SceneBind ("ControlWindow/ControlsPanel/Reset/ResetBtnAzerty")]
    private Button ResetBtnAzerty;

    [SceneBind ("ControlWindow/Panel/CancelButton")]
    private Button CloseControl;


    [SceneBind ("Settings/Video/Resolution")]
    private TMP_Dropdown Resolution;

    [SceneBind ("Settings/Video/Fullscreen")]
    private Toggle Fullscreen;


    [SceneBind ("Settings/SoundAndMusic/MasterVolumeSlider")]
    private Slider MasterVolumeSlider;

    [SceneBind ("Settings/SoundAndMusic/SoundVolumeSlider")]
    private Slider SoundVolumeSlider;

    [SceneBind ("Settings/SoundAndMusic/MusicVolumeSlider")]
    private Slider MusicVolumeSlider;


    [SceneBind ("Settings/Social/InputField")]
    private TMP_InputField PromoField;

    [SceneBind ("Settings/Social/PromoEnter")]
    private Button PromoEnter;


    [SceneBind ("Settings/Social/ShareLink")]
    private Button ShareLink;
    [SceneBind ("Settings/Social/DiscordBtn")]
    private Button DiscordBtn;

    [SceneBind ("Settings/Buttons/ExitButton")]
    private Button ExitButton;

    [SceneBind ("Settings/Buttons/SaveAndExit")]
    private Button SaveAndExit;

    [SceneBind ("Settings/Buttons/ViewControls")]
    private Button ViewControls;
    [SceneBind("Settings/Buttons/ViewGameplayOptions")]
    private Button ViewGameplayOptions;

    [SceneBind ("Settings/Buttons/SaveButton")]
    private Button SaveButton;
    [SceneBind("Settings/Buttons/AutoSaving")]
    private RectTransform AutoSaving;
    
    [SceneBind ("Settings/Buttons/SaveAsRuin")]
    private Button SaveAsRuin;

    [SceneBind ("Settings/Buttons/CloseButton")]
    private Button CloseButton;


    [SceneBind ("Settings/SaveGameContainer")]
    public RectTransform SaveGameContainer;

    [SceneBind ("Settings/SaveGameContainer/EnterName/Panel/Exit")]
    public Button SaveGameContainerExit;

    [SceneBind ("Settings/SaveGameContainer/EnterName/Panel/SaveNameInput")]
    private TMP_InputField SaveNameInput;

    [SceneBind ("Settings/SaveGameContainer/EnterName/Panel/SaveBtn")]
    private Button SaveBtn;

    [SceneBind ("Settings/SaveGameContainer/EnterName/Panel/CancelBtn")]
    private Button CancelBtn;


    [SceneBind ("Settings/MapKey/KeyField")]
    private TMP_InputField KeyField;

    [SceneBind ("Settings/MapKey/KeyField/KeyEnter")]
    private Button KeyEnter;

    [SceneBind ("Settings/Buttons/RateGame")]
    private Button RateGame;

    [SceneBind ("GameRating")]
    private GameRatingView GameRating;

    [SceneBind ("Settings/Header/TitleText")]
    private TMP_Text TitleText;
    
    [SceneBind ("Settings/Exit")]
    private Button Exit;

    [SceneBind("Settings/GameplayOptions")]
    public RectTransform GameplayOptions;
    
    [SceneBind("Settings/GameplayOptions/Exit")]
    private Button GameplayOptionsExit;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/PauseToggle")]
    private Toggle PauseToggle;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/CursorSettings/CursorColors/ColorPrototype")]
    private RectTransform ColorPrototype;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/CursorSettings/CursorSizeSlider")]
    private Slider CursorSizeSlider;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/BlueprintToggle")]
    private Toggle BlueprintToggle;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/CloseWindowsBuildingClickToggle")]
    private Toggle CloseWindowsBuildingClickToggle;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/DontCloseQuests")]
    private Toggle DontCloseQuests;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/HideResearchedUpgrades")]
    private Toggle HideResearchedUpgrades;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Events/EventsContainer/ReceiveBuyEvent")]
    private Toggle ReceiveBuyEvent;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Events/EventsContainer/RecieveCV")]
    private Toggle RecieveCV;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Events/EventsContainer/RecievePeriodMLEvents")]
    private Toggle RecievePeriodMLEvents;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Events/EventsContainer/RecieveStretchEvents")]
    private Toggle RecieveStretchEvents;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Events/EventsContainer/RecieveHydrateEvents")]
    private Toggle RecieveHydrateEvents;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Events/EventsContainer/RecieveDataStorageEvents")]
    private Toggle RecieveDataStorageEvents;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/Grid/GridDropdown")]
    private TMP_Dropdown GridDropdown;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/ItemsFallOfTransporters")]
    private Toggle ItemsFallOfTransporters;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/BuildingAttach")]
    private Toggle BuildingAttach;
        
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/PlantAttach")]
    private Toggle PlantAttach;
        
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/TerraformingAttach")]
    private Toggle TerraformingAttach;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/TransporterDrawModeAttach")]
    private Toggle TransporterDrawModeAttach;
        
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/TransporterAltModeAttach")]
    private Toggle TransporterAltModeAttach;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/CollectOnlyResult")]
    private Toggle CollectOnlyResult;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/MaxZoom/MaxZoomSlider")]
    private Slider MaxZoom;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/LineAttach/LineAttachSlider")]
    private Slider LineAttach;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/CloudDensity/CloudDensitySlider")]
    private Slider CloudDensitySlider;
    
    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Other/OtherContainer/CloudDensity/Value")]
    private TMP_InputField CloudDensityValue;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/MaxZoom/Value")]
    private TMP_InputField MaxZoomValue;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/LineAttach/Value")]
    private TMP_InputField LineAttachValue;

    [SceneBind("Settings/GameplayOptions/Panel/Viewport/Content/Gameplay/GameplayContainer/RunToggle")]
    private Toggle RunToggle;

    /// <summary>
    /// Passed as the first argument to Controller.ReloadScene by both exit buttons. ManualSave and
    /// SaveRuin set it false, while OnACEnabled and OnACDisabled set it back to true, so it stays
    /// false only for the rest of the opening in which a save was made.
    /// </summary>
    public bool exitSaveRequired = true;

    /// <summary>
    /// Chooses which save SaveBtn performs. SaveButton sets it false and SaveAsRuin sets it true,
    /// each just before showing the shared name dialog.
    /// </summary>
    private bool saveAsRuin = false;

    /// <summary>
    /// True while any of the three sub-panels is shown: controls, save-name dialog or gameplay
    /// options. It checks activeSelf, so it reads each panel's own flag regardless of its parents.
    /// </summary>
    public bool SubMenuEnabled()
    {
        return ControlWindow.gameObject.activeSelf || SaveGameContainer.gameObject.activeSelf || GameplayOptions.gameObject.activeSelf;
    }

    /// <summary>
    /// Hides all three sub-panels and plays the close sound, even when none of them was open.
    /// </summary>
    public void DisableSubMenus()
    {
        ControlWindow.gameObject.SetActive(false);
        SaveGameContainer.gameObject.SetActive(false);
        GameplayOptions.gameObject.SetActive(false);
        
        Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false);
    }

    /// <summary>
    /// Uppercases the typed text with the invariant culture (e.g. "abc" becomes "ABC") and tries it
    /// as a key against three independent targets: a cat sprite, a menu-theme sprite and a promo
    /// character visual. A key that matches several targets applies all of them, and the Contains
    /// checks add it to UnlockedPromoCodes at most once. A key that matches none changes nothing.
    /// </summary>
    private void EnterPromo()
    {
        var key = PromoField.text.ToUpperInvariant();
        var e = Logic.GetSprite("Cats/" + key);
        // A cat sprite exists for this key, so it is shown at once and recorded as the active
        // promo cat.
        if (e != null)
        {
            Cat.sprite = e;
            Model.GlobalData.ActivePromoCat = key;
            if(!Model.GlobalData.UnlockedPromoCodes.Contains(key))
                Model.GlobalData.UnlockedPromoCodes.Add(key);
        }
        
        e = Logic.GetSprite("MenuThemes/" + key);
        if (e != null)
        {
            Model.GlobalData.ActivePromoTheme = key;
            if(!Model.GlobalData.UnlockedPromoCodes.Contains(key))
                Model.GlobalData.UnlockedPromoCodes.Add(key);
        }

        // Ids are compared with the uppercased key, so only uppercase Ids can match. The option
        // must also have its Promo flag set.
        var opt = StaticData.CharacterVisualOptions.Find(i => i.Id == key);
        if (opt != null && opt.Promo)
        {
            if(!Model.GlobalData.UnlockedPromoCodes.Contains(key))
                Model.GlobalData.UnlockedPromoCodes.Add(key);
            if(!Model.CurrentData.ObtainedCharacterVisual.Contains(key))
                Model.CurrentData.ObtainedCharacterVisual.Add(key);
            // Only this branch calls SaveGlobalData here; the cat and theme branches change
            // Model.GlobalData in memory only.
            ClientDataController.SaveGlobalData();
        }
    }
    
    /// <summary>
    /// Hides every swatch's "Selected" marker. For the swatch named like
    /// Model.GlobalData.CursorType, it shows the marker and applies the cursor: the EMPTY_CURSOR
    /// texture when BigCursor is set, otherwise the texture named after the cursor type, and then
    /// Program.CursorView is reset when present. If no swatch name matches, no marker is shown and
    /// the cursor stays as it was.
    /// </summary>
    private void SetCursorColor()
    {
        foreach (var button in CursorColors)
        {
            // Each swatch is a clone of ColorPrototype and must contain a child named "Selected".
            // Otherwise Find returns null and the next line throws.
            var selected = button.gameObject.transform.Find("Selected");
            selected.gameObject.SetActive(false);
            if (button.gameObject.name == Model.GlobalData.CursorType)
            {
                if (!Model.GlobalData.BigCursor)
                {
                    Cursor.SetCursor(Logic.GetTexture2D("Cursors/"+Model.GlobalData.CursorType), Vector2.zero, CursorMode.Auto);
                }
                else
                {
                    Cursor.SetCursor(Logic.GetTexture2D("Cursors/EMPTY_CURSOR"), Vector2.zero, CursorMode.Auto);
                }

                if (Program.CursorView != null)
                {
                    Program.CursorView.ResetCursor();
                }
                selected.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Stores the slider value as CursorSize and derives BigCursor from it. A value of 1.0 keeps
    /// the texture cursor, while 1.02 is above the 1.01 threshold and switches the hardware cursor
    /// to EMPTY_CURSOR; 1.005 still counts as normal. This handler does not save global data
    /// itself.
    /// </summary>
    private void CursorSizeSliderChanged(float value)
    {
        Model.GlobalData.CursorSize = value;
        Model.GlobalData.BigCursor = value > 1.01f;
        if (!Model.GlobalData.BigCursor)
        {
            Cursor.SetCursor(Logic.GetTexture2D("Cursors/"+Model.GlobalData.CursorType), Vector2.zero, CursorMode.Auto);
        }
        else
        {
            Cursor.SetCursor(Logic.GetTexture2D("Cursors/EMPTY_CURSOR"), Vector2.zero, CursorMode.Auto);
        }

        if (Program.CursorView != null)
        {
            Program.CursorView.ResetCursor();
        }
    }

    /// <summary>
    /// Runs once. It binds the fields, pushes saved settings into the controls, and wires every
    /// handler that does not need re-syncing on each opening.
    /// </summary>
    protected override void OnInit()
    {
        base.OnInit();
        
        // Must come first, because every SceneBind field used below is null before this call.
        SceneBindContainer.BindObjects(this, transform);
        Fullscreen.isOn = Model.GlobalData.FullScreen;
        // The toggle is set before its listener is attached, so loading the saved value does not
        // reach Screen.fullScreen.
        Fullscreen.onValueChanged.AddListener (OnFullscreenToggleChanged);

        // These listeners are attached before the saved values are assigned. Each assignment that
        // differs from the slider's current value therefore runs its handler, which applies the
        // saved volume to the Sound groups during init.
        MasterVolumeSlider.onValueChanged.AddListener (OnMasterVolumeChange);
        MusicVolumeSlider.onValueChanged.AddListener (OnMusicVolumeChange);
        SoundVolumeSlider.onValueChanged.AddListener (OnSoundVolumeChange);

        MasterVolumeSlider.value = Model.GlobalData.MasterVolume;
        SoundVolumeSlider.value = Model.GlobalData.SoundVolume;
        MusicVolumeSlider.value = Model.GlobalData.MusicVolume;

        // Here the order is reversed: the value and its text label are set first and the listener
        // is added after, so loading neither plays a sound nor rewrites the setting.
        LineAttach.value = Model.GlobalData.DraggingAndBuildingCheck;
        LineAttachValue.text = LineAttach.value.ToString();
        LineAttach.onValueChanged.AddListener(LineAttachChanged);
        
        MaxZoom.value = Model.GlobalData.MaxZoom;
        MaxZoomValue.text = MaxZoom.value.ToString();
        MaxZoom.onValueChanged.AddListener(MaxZoomChanged);

        GameplayOptions.gameObject.SetActive(false);

        // Creates one swatch per ';'-separated entry. The entry text serves as both the button
        // name and the icon key, so an entry A uses the sprite Cursors/A_ICON.
        foreach (var cursorColor in StaticData.Settings.CursorColors.Split(";"))
        {
            var cursorObject = UnityUtils.CloneUIElement(ColorPrototype.gameObject).GetComponent<Button>();
            CursorColors.Add(cursorObject);
            cursorObject.name = cursorColor;
            cursorObject.transform.Find("Icon").GetComponent<Image>().sprite = Logic.GetSprite("Cursors/" + cursorColor + "_ICON");
            // cursorObject is declared inside the loop, so each lambda captures its own button and
            // reads that button's name when clicked.
            cursorObject.onClick.AddListener(() =>
            {
                Model.GlobalData.CursorType = cursorObject.name;
                Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
                SetCursorColor();
                // There is no null check here, unlike in SetCursorColor, so Program.CursorView has
                // to be set by the time a swatch is clicked.
                Program.CursorView.ResetCursor();
                ClientDataController.SaveGlobalData();
            });
        }
        // The prototype is hidden only after cloning, so the clones above were made from an active
        // template while only the clones stay visible.
        ColorPrototype.gameObject.SetActive(false);
        SetCursorColor();
        
        // Set before the listener is attached, so loading does not apply a cursor; SetCursorColor
        // above already applied one from the saved BigCursor flag.
        CursorSizeSlider.value = Model.GlobalData.CursorSize;
        CursorSizeSlider.onValueChanged.AddListener (CursorSizeSliderChanged);

        CloseButton.onClick.AddListener (() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Disable();
        });

        ViewControls.onClick.AddListener (() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI, false);
            // Toggles the window rather than only opening it, so a second click closes it; both
            // sounds play either way.
            ControlWindow.gameObject.SetActive(!ControlWindow.gameObject.activeSelf);
        });
        
        ViewGameplayOptions.onClick.AddListener (() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI, false);
            // Re-reads the run toggle from the input controller on each opening of the gameplay
            // panel. The listener is detached first so the assignment neither plays a sound nor
            // writes back.
            RunToggle.onValueChanged.RemoveAllListeners();
            RunToggle.isOn = Model.GlobalData.InputController.RunToggle;
            RunToggle.onValueChanged.AddListener (RunToggleEventChanged);
            GameplayOptions.gameObject.SetActive(true);
            
        });

        GameplayOptionsExit.onClick.AddListener (() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false);
            GameplayOptions.gameObject.SetActive(false);
        });
        

        // Both exit buttons clear GameLoaded and set DestroyingScene before reloading, and
        // OnACEnabled returns early while DestroyingScene is set. The two buttons differ only in
        // the second ReloadScene argument: false here, true for SaveAndExit.
        ExitButton.onClick.AddListener (() =>
        {
            Model.GameLoaded = false;
            Model.DestroyingScene = true;
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Logic.RerollLoadingScreen();
            Controller.ReloadScene(exitSaveRequired, false);
        });

        SaveAndExit.onClick.AddListener (() =>
        {
            Model.GameLoaded = false;
            Model.DestroyingScene = true;
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Logic.RerollLoadingScreen();
            Controller.ReloadScene(exitSaveRequired, true);
        });
        
        Exit.onClick.AddListener (() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false);
            Disable();
        });

        // Both save buttons open the same name dialog prefilled with the last save name; only
        // saveAsRuin tells SaveBtn which save to run.
        SaveButton.onClick.AddListener (() =>
        {
            SaveNameInput.text = Model.GlobalData.LastSaveName;
            SaveGameContainer.gameObject.SetActive(true);
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            saveAsRuin = false;
        });

        SaveAsRuin.onClick.AddListener (() =>
        {
            SaveNameInput.text = Model.GlobalData.LastSaveName;
            SaveGameContainer.gameObject.SetActive(true);
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            saveAsRuin = true;
        });

        CloseControl.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            ControlWindow.gameObject.SetActive(false);
        });

        // ManualSave or SaveRuin reads SaveNameInput.text before the dialog is hidden on the last
        // line.
        SaveBtn.onClick.AddListener (() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            if(saveAsRuin == false)
                ManualSave();
            else
                SaveRuin();
            SaveGameContainer.gameObject.SetActive(false);
        });

        CancelBtn.onClick.AddListener (() =>
        {
            Sound.Play("CANCEL_SOUND", SoundGroup.UI, false);
            SaveGameContainer.gameObject.SetActive(false);
        });

        SaveGameContainerExit.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false);
            SaveGameContainer.gameObject.SetActive(false);
        });



        // The dialog starts hidden, and OnACEnabled hides it again on every opening.
        SaveGameContainer.gameObject.SetActive(false);

        // Init runs before Disable, so the rating view is set up once and then starts hidden.
        GameRating.Init();
        GameRating.Disable();

        ShareLink.onClick.AddListener(Logic.OpenSurvey);
        // Draws the active promo cat right away, before the menu is first enabled.
        Redraw();
        PromoEnter.onClick.AddListener(EnterPromo);

        // Opens the rating view and calls Controller.DeleteRateEvent. It then sends rateGameOpened
        // through Program.Amp with place INGAME_MENU, the number of gained achievements, and
        // timeInGame set to twice Model.CurrentData.Tick (tick 500 gives 1000).
        RateGame.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            GameRating.Enable();
            Controller.DeleteRateEvent();
            Dictionary<string, object> ev = new();
            ev.Add("place", "INGAME_MENU");
            ev.Add("achievementsCou", Model.GlobalData.GainedAchievements.Count);
            ev.Add("timeInGame", Model.CurrentData.Tick * 2);
            Program.Amp.Event("rateGameOpened", ev);
        });
        RateGame.gameObject.SetActive(false);
        // The rate button is hidden whenever the game is rated; OnACEnabled, and Redraw in the
        // editor, hide it as well.
        Model.GameRated.AddListener(() => { RateGame.gameObject.SetActive(false); });
        KeyEnter.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            // Copies the shown map key or scenario name to the system clipboard as plain text.
            GUIUtility.systemCopyBuffer = KeyField.text;
        });
        
        // Clears all key bindings and lets InputController.Init rebuild them. It then resets the
        // EscCatcherDisabledThisTick and RecordingInput flags and saves global data.
        ResetBtn.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Model.GlobalData.InputController.Keys.Clear();
            Model.GlobalData.InputController.Init();
            Model.EscCatcherDisabledThisTick = false;
            Model.RecordingInput = false;
            ClientDataController.SaveGlobalData();
        });
        
        // Performs the same reset as ResetBtn, but applies QwertyToAzerty after Init so it
        // converts the freshly rebuilt bindings.
        ResetBtnAzerty.onClick.AddListener(() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
            Model.GlobalData.InputController.Keys.Clear();
            Model.GlobalData.InputController.Init();
            Model.GlobalData.InputController.QwertyToAzerty();
            Model.EscCatcherDisabledThisTick = false;
            Model.RecordingInput = false;
            ClientDataController.SaveGlobalData();
        });

        // Labels are built in Helper.Grids order, so dropdown index i stands for Helper.Grids[i];
        // GridDropdownChanged and OnACEnabled both rely on that. The dropdown's listener is
        // attached in OnACEnabled, not here.
        GridDropdown.ClearOptions();
        GridTexts.Clear();
        foreach (var grid in Helper.Grids)
        {
            GridTexts.Add(TextResources.GetString($"GRID_{grid}"));
        }
        GridDropdown.AddOptions(GridTexts);
    }

    /// <summary>
    /// Localized grid labels, one per Helper.Grids entry, each looked up as GRID_&lt;grid&gt;.
    /// </summary>
    private List<string> GridTexts = new List<string>();
    /// <summary>
    /// Maps the dropdown index back through Helper.Grids. Choosing the grid that is already current
    /// returns early with no sound.
    /// </summary>
    private void GridDropdownChanged(int value)
    {
        if (Helper.Grids[value] == Model.CurrentData.GridType)
        {
            return;
        }
        Model.CurrentData.GridType = Helper.Grids[value];
        Sound.Play("DROPDOWN_SOUND", SoundGroup.UI, false);
    }

    /// <summary>
    /// Runs every frame while the menu is active, because ClientDataController.Saving can change
    /// while the menu is open.
    /// </summary>
    private void Update()
    {
        if (!gameObject.activeSelf)
        {
            return;
        }
        // Order matters here. AutoSaving is derived from the two buttons just computed, and
        // afterwards SaveButton is hidden whenever SaveAsRuin is shown. Example: in the editor on
        // a ruin-sized map with no save running, SaveButton and SaveAsRuin are both true,
        // AutoSaving is false, and then SaveButton becomes false.
        SaveButton.gameObject.SetActive(!ClientDataController.Saving && !Model.IsTutorial);
        SaveAsRuin.gameObject.SetActive(Model.IsEditor && Model.CurrentData.MapWidth == Logic.RuinSize && !ClientDataController.Saving);
        AutoSaving.gameObject.SetActive(!SaveButton.gameObject.activeSelf && !SaveAsRuin.gameObject.activeSelf && !Model.IsTutorial);

        // Save as ruin replaces the normal save button. AutoSaving was computed with SaveAsRuin
        // already visible, so it stays hidden.
        if (SaveAsRuin.gameObject.activeSelf)
            SaveButton.gameObject.SetActive(false);
       
        // While the save-name field has focus, Model.InputFieldSelected is set to 2 on every
        // frame.
        if (SaveNameInput.isFocused)
            Model.InputFieldSelected = 2;
    }

    /// <summary>
    /// Clears exitSaveRequired and restarts the auto-save timer from realtimeSinceStartup. It then
    /// saves the current data under the session id with the typed name.
    /// </summary>
    private void ManualSave()
    {
        exitSaveRequired = false;
        Model.AutoSaveTimer = Time.realtimeSinceStartup;
        ClientDataController.Save(Model.CurrentData, Controller.MapAndControls, Model.CurrentData.SessionId.ToString(),
            true, false, SaveNameInput.text);
    }

    /// <summary>
    /// Makes the same save call as ManualSave with an extra trailing true argument, and leaves
    /// Model.AutoSaveTimer unchanged.
    /// </summary>
    private void SaveRuin()
    {
        exitSaveRequired = false;
        ClientDataController.Save(Model.CurrentData, Controller.MapAndControls, Model.CurrentData.SessionId.ToString(),
            true, false, SaveNameInput.text, true);
    }

    /// <summary>
    /// Applies the chosen resolution, then notifies the listeners of
    /// Model.OnScreenResoutionChanged.
    /// </summary>
    private void OnResolutionDropdownChanged (int index)
    {
        SetResolution (index);
        Model.OnScreenResoutionChanged.Invoke();
    }

    /// <summary>
    /// Changes Screen.fullScreen directly. This handler does not write Model.GlobalData.FullScreen,
    /// which is the flag SetResolution passes on.
    /// </summary>
    private void OnFullscreenToggleChanged (bool value)
    {
        Screen.fullScreen = value;
    }

    /// <summary>
    /// Turns the dropdown index into a label through resolutions and into a size through
    /// UnityResolutions. It applies that size, stores it as Model.GlobalData.Resolution and saves
    /// global data. An index outside the list throws ArgumentOutOfRangeException.
    /// </summary>
    private void SetResolution (int index)
    {
        var res = UnityResolutions[resolutions[index]];
        Screen.SetResolution (res.First,res.Second, Model.GlobalData.FullScreen);
        Model.GlobalData.Resolution = res;
        ClientDataController.SaveGlobalData();
    }

    /// <summary>
    /// Reads the slider itself rather than the parameter, since Unity has already updated it. Both
    /// groups are rescaled by master: master 0.5 with music 0.8 sets MUSIC to 0.4.
    /// </summary>
    private void OnMasterVolumeChange (float value)
    {
        Model.GlobalData.MasterVolume = MasterVolumeSlider.value;

        Sound.SetVolume(SoundGroup.MUSIC, Model.GlobalData.MusicVolume * Model.GlobalData.MasterVolume);
        Sound.SetVolume(SoundGroup.UI, Model.GlobalData.SoundVolume * Model.GlobalData.MasterVolume);
    }

    /// <summary>
    /// Music volume is always applied multiplied by master, and only the MUSIC group changes.
    /// </summary>
    private void OnMusicVolumeChange (float value)
    {
        Model.GlobalData.MusicVolume = MusicVolumeSlider.value;

        Sound.SetVolume (SoundGroup.MUSIC, Model.GlobalData.MusicVolume * Model.GlobalData.MasterVolume);
    }

    /// <summary>
    /// The UI group gets sound volume times master, e.g. 0.6 × 1.0 gives 0.6.
    /// </summary>
    private void OnSoundVolumeChange (float value)
    {
        Model.GlobalData.SoundVolume = SoundVolumeSlider.value;
        Sound.SetVolume(SoundGroup.UI, Model.GlobalData.SoundVolume * Model.GlobalData.MasterVolume);
    }
    
    /// <summary>
    /// Shows the active promo cat if a sprite exists for its key; otherwise the current sprite
    /// stays. In the editor it also hides the rate button.
    /// </summary>
    protected override void Redraw ()
    {
        var sprite = Logic.GetSprite ("Cats/" + Model.GlobalData.ActivePromoCat);
        if (sprite != null)
        {
            Cat.sprite = sprite;
        }

        if (Model.IsEditor)
        {
            RateGame.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Each toggle handler below plays a click and writes a single flag. Flags in Model.CurrentData
    /// belong to the current game, flags in Model.GlobalData to shared settings, and none of these
    /// handlers saves on its own.
    /// </summary>
    private void ReceiveBuyEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.RecieveTerritoryEvents = value;
    }
    
    private void RecieveCVEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.AcceptCatResearchers = value;
    }
    
    private void RecieveHydrateEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.RecieveHydrateEvents = value;
    }

    private void ShowPauseToggleChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.GlobalData.ShowPauseUI = value;
    }

    private void ContCloseQuestsClickChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        // Forces the quests view to redraw so it picks up the new flag.
        Model.GlobalData.AlwaysOpenQuests = value;
        Controller.QuestsView.ForceRedraw();
    }
    
    private void HideResearchedUpgradesChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.HideCompletedUpgradesOnTree = value;
    }

    private void CloseWindowsBuildingClickChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.GlobalData.CloseWindowsBuildingClick = value;
    }
    
    private void ShowBlueprintToggleChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.GlobalData.ShowBlueprintUI = value;
    }

    private void RecieveStretchEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.RecieveStretchEvents = value;
    }
    
    private void RecieveDataStorageEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.RecieveDataStorageEvents = value;
    }
    
    private void RecievePreiodMLEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.RecieveMLPeriodicalevents = value;
    }

    /// <summary>
    /// This listener is wired in the ViewGameplayOptions click handler rather than in OnACEnabled,
    /// and it writes to the input controller inside global data.
    /// </summary>
    private void RunToggleEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.GlobalData.InputController.RunToggle = value;
    }
    
    private void ItemsFallOfTransportersEventChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.ItemsFallFromTransporters = value;
    }
    
    private void BuildingAttachChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.BuildingAttach = value;
    }
    
    private void PlantAttachChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.PlantAttach = value;
    }
        
    private void TerraformingAttachChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.TerraformingAttach = value;
    }
        
    private void TransporterDrawModeAttachChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.TransporterDrawModeAttach = value;
    }
        
    private void TransporterAltModeAttachChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.TransporterAltModeAttach = value;
    }
    
    private void CollectOnlyResultChanged(bool value)
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.GrabOnlyCraftResult = value;
    }

    /// <summary>
    /// The 0.01 guard skips values that match the stored setting, such as when OnACEnabled pushes
    /// the stored value while this listener stays attached. The setting is stored rounded but the
    /// camera gets the raw value: 12.6 stores 13 and calls UpdateMaxZoom(12.6).
    /// </summary>
    private void MaxZoomChanged(float value)
    {
        if(Mathf.Abs(Model.GlobalData.MaxZoom - value) < 0.01f)
            return;
        MaxZoomValue.text = value.ToString();
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.GlobalData.MaxZoom = Mathf.RoundToInt(value);
        Controller.Camera.UpdateMaxZoom(value);
    }
    
    /// <summary>
    /// Uses the same guard and rounding as MaxZoomChanged, while the label shows the raw value: 7.4
    /// stores 7 and shows "7.4".
    /// </summary>
    private void LineAttachChanged(float value)
    {
        if(Mathf.Abs(Model.GlobalData.DraggingAndBuildingCheck - value) < 0.01f)
            return;
        LineAttachValue.text = value.ToString();
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.GlobalData.DraggingAndBuildingCheck = Mathf.RoundToInt(value);
    }
    
    /// <summary>
    /// The label shows half the slider value, while the model stores the rounded slider value: 7
    /// shows "3.5" and stores 7. OnACEnabled applies the same halving to the label.
    /// </summary>
    private void CloudDensityChanged(float value)
    {
        if(Mathf.Abs(Model.CurrentData.CloudDensity - value) < 0.01f)
            return;
        CloudDensityValue.text = (value / 2).ToString();
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false);
        Model.CurrentData.CloudDensity = Mathf.RoundToInt(value);
    }
    
    /// <summary>
    /// Runs on every opening and is skipped while a scene is being torn down. Each listener is
    /// removed before its control's value is pushed and re-added afterwards, because Unity fires
    /// onValueChanged on programmatic changes. Without that, the handlers would play sounds and
    /// rewrite the model with the values just read from it.
    /// </summary>
    protected override void OnACEnabled()
    {
        if (Model.DestroyingScene)
            return;
        // Forces a full garbage collection each time the menu opens.
        System.GC.Collect();
        GridDropdown.onValueChanged.RemoveAllListeners();
        // Selects the Helper.Grids entry equal to the current GridType, which relies on the labels
        // having been built in that order in OnInit.
        var index = Helper.Grids.FindIndex(i => i == Model.CurrentData.GridType);
        GridDropdown.value = index;
        GridDropdown.onValueChanged.AddListener(GridDropdownChanged);
        
        // The AZERTY reset button is offered only when the active language is "FR".
        ResetBtnAzerty.gameObject.SetActive(Model.GlobalData.ActiveLanguage == "FR");

        // Each new opening requires a save on exit again; only a manual or ruin save during this
        // opening clears the flag.
        exitSaveRequired = true;
        Model.WindowOpened = true;
        gameObject.SetActive(true);

        CloudDensitySlider.onValueChanged.RemoveAllListeners();
        CloudDensitySlider.value = Model.CurrentData.CloudDensity;
        CloudDensityValue.text = (CloudDensitySlider.value / 2).ToString();
        CloudDensitySlider.onValueChanged.AddListener(CloudDensityChanged);
        
        PauseToggle.onValueChanged.RemoveAllListeners();
        BlueprintToggle.onValueChanged.RemoveAllListeners();
        CloseWindowsBuildingClickToggle.onValueChanged.RemoveAllListeners();
        DontCloseQuests.onValueChanged.RemoveAllListeners();
        HideResearchedUpgrades.onValueChanged.RemoveAllListeners();
        ReceiveBuyEvent.onValueChanged.RemoveAllListeners();
        RecieveCV.onValueChanged.RemoveAllListeners();
        BuildingAttach.onValueChanged.RemoveAllListeners();
        PlantAttach.onValueChanged.RemoveAllListeners();
        TerraformingAttach.onValueChanged.RemoveAllListeners();
        TransporterDrawModeAttach.onValueChanged.RemoveAllListeners();
        TransporterAltModeAttach.onValueChanged.RemoveAllListeners();
        CollectOnlyResult.onValueChanged.RemoveAllListeners();
        ItemsFallOfTransporters.onValueChanged.RemoveAllListeners();
        RecieveHydrateEvents.onValueChanged.RemoveAllListeners();
        RecievePeriodMLEvents.onValueChanged.RemoveAllListeners();
        RecieveStretchEvents.onValueChanged.RemoveAllListeners();
        RecieveDataStorageEvents.onValueChanged.RemoveAllListeners();
        
        // MaxZoom keeps its listener attached, and MaxZoomChanged returns early because the stored
        // value matches.
        MaxZoom.value = Model.GlobalData.MaxZoom;
        ReceiveBuyEvent.isOn = Model.CurrentData.RecieveTerritoryEvents;
        RecieveCV.isOn = Model.CurrentData.AcceptCatResearchers;
        ItemsFallOfTransporters.isOn = Model.CurrentData.ItemsFallFromTransporters;
        RecieveDataStorageEvents.isOn = Model.CurrentData.RecieveDataStorageEvents;
        BuildingAttach.isOn = Model.CurrentData.BuildingAttach;
        PlantAttach.isOn = Model.CurrentData.PlantAttach;
        TerraformingAttach.isOn = Model.CurrentData.TerraformingAttach;
        TransporterDrawModeAttach.isOn = Model.CurrentData.TransporterDrawModeAttach;
        TransporterAltModeAttach.isOn = Model.CurrentData.TransporterAltModeAttach;
        CollectOnlyResult.isOn = Model.CurrentData.GrabOnlyCraftResult;
        RecieveHydrateEvents.isOn = Model.CurrentData.RecieveHydrateEvents;
        RecievePeriodMLEvents.isOn = Model.CurrentData.RecieveMLPeriodicalevents;
        RecieveStretchEvents.isOn = Model.CurrentData.RecieveStretchEvents;
        PauseToggle.isOn = Model.GlobalData.ShowPauseUI;
        BlueprintToggle.isOn = Model.GlobalData.ShowBlueprintUI;
        CloseWindowsBuildingClickToggle.isOn = Model.GlobalData.CloseWindowsBuildingClick;
        DontCloseQuests.isOn = Model.GlobalData.AlwaysOpenQuests;
        HideResearchedUpgrades.isOn = Model.CurrentData.HideCompletedUpgradesOnTree;
        
        
        
        ReceiveBuyEvent.onValueChanged.AddListener (ReceiveBuyEventChanged);
        RecieveCV.onValueChanged.AddListener(RecieveCVEventChanged);
        ItemsFallOfTransporters.onValueChanged.AddListener(ItemsFallOfTransportersEventChanged);
        BuildingAttach.onValueChanged.AddListener(BuildingAttachChanged);
        PlantAttach.onValueChanged.AddListener(PlantAttachChanged);
        TerraformingAttach.onValueChanged.AddListener(TerraformingAttachChanged);
        TransporterDrawModeAttach.onValueChanged.AddListener(TransporterDrawModeAttachChanged);
        TransporterAltModeAttach.onValueChanged.AddListener(TransporterAltModeAttachChanged);
        CollectOnlyResult.onValueChanged.AddListener(CollectOnlyResultChanged);
        RecieveHydrateEvents.onValueChanged.AddListener(RecieveHydrateEventChanged);
        RecievePeriodMLEvents.onValueChanged.AddListener(RecievePreiodMLEventChanged);
        RecieveStretchEvents.onValueChanged.AddListener(RecieveStretchEventChanged);
        RecieveDataStorageEvents.onValueChanged.AddListener(RecieveDataStorageEventChanged);
        
        PauseToggle.onValueChanged.AddListener (ShowPauseToggleChanged);
        BlueprintToggle.onValueChanged.AddListener (ShowBlueprintToggleChanged);
        CloseWindowsBuildingClickToggle.onValueChanged.AddListener (CloseWindowsBuildingClickChanged);
        DontCloseQuests.onValueChanged.AddListener(ContCloseQuestsClickChanged);
        HideResearchedUpgrades.onValueChanged.AddListener(HideResearchedUpgradesChanged);

        // Sets the initial visibility without the Saving check; from the next frame, Update adds
        // that check and the ruin override.
        SaveButton.gameObject.SetActive(!Model.IsTutorial);
        SaveAsRuin.gameObject.SetActive(Model.IsEditor && Model.CurrentData.MapWidth == Logic.RuinSize);
        AutoSaving.gameObject.SetActive(!SaveButton.gameObject.activeSelf && !SaveAsRuin.gameObject.activeSelf && !Model.IsTutorial);

        // An empty factory name falls back to a fixed name after the welcome text.
        if (Model.CurrentData.FactoryName.Length == 0)
        {
            TitleText.text = TextResources.GetString("WELCOME_MENU") + " KOTOVOD";
        }
        else
        {
            TitleText.text = TextResources.GetString("WELCOME_MENU") + " " + Model.CurrentData.FactoryName;
        }

        // Scenario games show their scenario name in the key field, all other games their map key.
        if (Model.CurrentData.GameType != "SCENARIO")
        {
            KeyField.text = Model.CurrentData.MapKey;
        }
        else
        {
            KeyField.text = Model.CurrentData.ScenarioName;
        }

        // Editor, tutorial and scenario sessions hide the key field and its copy button.
        if (Model.IsEditor || Model.IsTutorial || Model.IsScenario)
        {
            KeyField.gameObject.SetActive(false);
            KeyEnter.gameObject.SetActive(false);
        }

        // Rebuilds the resolution list on each opening. Both collections are cleared and the
        // listener is detached, so refilling the dropdown does not call SetResolution.
        resolutions.Clear();
        UnityResolutions.Clear();
        Resolution.onValueChanged.RemoveAllListeners();
        // Walks Screen.resolutions from the end and keeps the first entry for each size. Entries
        // that differ only in refresh rate, such as 1920x1080 at 60 and at 144, share one label
        // and are added once.
        for (int i = Screen.resolutions.Length - 1; i >= 0; i--)
        {
            var res = Screen.resolutions[i];
            var text = $"{res.width}x{res.height}";
            if (!resolutions.Contains(text))
            {
                UnityResolutions.Add(text, new Pair<int, int>(res.width, res.height));
                resolutions.Add(text);
            }
        }
        
        // Adds each entry of the extra list on Program that is not listed yet. Entries must have
        // the form "WIDTHxHEIGHT" with integer parts, or int.Parse throws.
        foreach (var steamResolution in Program.CommonSteamResolutions)
        {
            if (!resolutions.Contains(steamResolution))
            {
                var lst = steamResolution.Split('x');
                int first = int.Parse(lst[0]);
                int second = int.Parse(lst[1]);
                resolutions.Add(steamResolution);
                UnityResolutions.Add(steamResolution, new Pair<int, int>(first, second));
            }
        }
        
        // This is a string sort, not a numeric one: "1280x720" comes before "800x600" because '1'
        // sorts before '8'. UnityResolutions is keyed by label, so it needs no reordering.
        resolutions.Sort();
        Resolution.ClearOptions();

        Resolution.AddOptions (resolutions);
        // Selects the label matching the stored resolution, e.g. a stored (1920, 1080) selects
        // "1920x1080". FindIndex gives -1 when the stored size is not in the list.
        Resolution.value = resolutions.FindIndex(i => i ==  Model.GlobalData.Resolution.First.ToString()+"x"+Model.GlobalData.Resolution.Second.ToString());
        Resolution.RefreshShownValue();

        // Attached only after the value is set, so opening the menu does not change the screen
        // resolution.
        Resolution.onValueChanged.AddListener (OnResolutionDropdownChanged);
        RateGame.gameObject.SetActive(false);
        SaveGameContainer.gameObject.SetActive(false);

        Redraw();
    }

    /// <summary>
    /// Resets exitSaveRequired, hides the controls window and clears Model.WindowOpened.
    /// OnACEnabled hides the save dialog again on the next opening, and DisableSubMenus hides all
    /// three panels.
    /// </summary>
    protected override void OnACDisabled()
    {
        exitSaveRequired = true;
        ControlWindow.gameObject.SetActive(false);
        Model.WindowOpened = false;
        gameObject.SetActive(false);
    }
}
