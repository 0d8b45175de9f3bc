/*
 * Runs the scenario menu. It lists saved scenarios as SaveObjectView rows and lets the player pick
 * one to play or edit, or pick the new-scenario row and set a map width and biome before opening
 * the editor on a new map. OnInit wires the buttons and reads the biome list and row sizes once;
 * Reset rebuilds the rows and clears the selection. The choice is kept in loadKey, which is empty
 * when nothing or the new-scenario row is selected, and the Start, Edit and Start-new buttons are
 * shown or hidden to match it.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ScenariosAndEditor : WindowController 
{
    [SceneBind(@"Panel/MapSizeSetting/MapPreview/MapPreviewBack/Map")]
    private Image Map = null;

    [SceneBind(@"Panel/MapSizeSetting/MapSizeSmall")]
    private Button MapSizeSmall = null;

    [SceneBind(@"Panel/MapSizeSetting/MapSizeLarge")]
    private Button MapSizeLarge = null;

    [SceneBind(@"Panel/MapSizeSetting/MapSizeMedium")]
    private Button MapSizeMedium = null;

    [SceneBind(@"Panel/MapSizeSetting/MapSizeExtraLarge")]
    private Button MapSizeExtraLarge = null;

    [SceneBind(@"Panel/MapSizeSetting/MapWidthSlider")]
    private Slider MapWidthSlider = null;

    [SceneBind(@"Panel/MapSizeSetting/WidthField")]
    private TMP_InputField WidthField = null;

    [SceneBind(@"Panel/MapSizeSetting/BiomDropdown")]
    private TMP_Dropdown BiomDropdown = null;

    [SceneBind(@"Panel/MapSizeSetting/NoMapAvailable")]
    private RectTransform NoMapAvailable = null;

    [SceneBind(@"Panel/StartScenarioBtn")]
    private Button StartGameBtn = null;

    [SceneBind(@"Panel/StartNewBtn")]
    private Button StartNewBtn = null;

    [SceneBind(@"Panel/EditScenarioBtn")]
    private Button EditScenarioBtn = null;

    [SceneBind(@"Panel/Scroll View/Viewport/Content/SavePrototype")]
    private SaveObjectView savePrototype = null;

    [SceneBind(@"Panel/Scroll View/Viewport/Content")]
    private RectTransform content = null;

    [SceneBind(@"Panel/Scroll View/Viewport/Content/NewScenario")]
    private Button NewScenario = null;

    [SceneBind(@"Panel/Scroll View/Viewport/Content/NewScenario/Selected")]
    private RectTransform NewScenarioSelected = null;

    [SceneBind(@"RemoveSave")]
    private RectTransform RemoveSave = null;

    [SceneBind(@"RemoveSave/Panel/ConfirmBtn")]
    private Button ConfirmBtn = null;

    [SceneBind(@"RemoveSave/Panel/CancelBtn")]
    private Button CancelBtn = null;

    /// <summary>
    /// Size of one row, read from the prototype in OnInit and used by Reset to size the scroll
    /// content.
    /// </summary>
    private Vector2 saveSize = Vector2.zero;

    private List<SaveObjectView> saves = new List<SaveObjectView>();
    private List<string> biomsTexts = new List<string>();
    /// <summary>
    /// Biome ids in the same order as the dropdown options, so a dropdown index maps straight back
    /// to its id.
    /// </summary>
    private List<string> biomKeys = new List<string>();
    /// <summary>
    /// Content height from the scene layout; Reset never makes the list shorter than this.
    /// </summary>
    private float defaultYSize;
    /// <summary>
    /// Name of the scenario the delete dialog is open for. A row's Remove button sets it and
    /// ConfirmBtn uses it.
    /// </summary>
    private string curSaveDeleteName = string.Empty;
    private string loadKey = string.Empty;

    /// <summary>
    /// Selecting the new-scenario row clears any scenario choice and shows only the Start-new
    /// button.
    /// </summary>
    private void MarkNewGame()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        StartNewBtn.gameObject.SetActive(true);
        StartGameBtn.gameObject.SetActive(false);
        EditScenarioBtn.gameObject.SetActive(false);
        NewScenarioSelected.gameObject.SetActive(true);
        loadKey = string.Empty;
        foreach (var save in saves)
        {
            save.SetSelected(false);
        }
        this.NoMapAvailable.gameObject.SetActive(false);
    }

    private void MarkSave(SaveObjectView save)
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        foreach (var oth in saves)
        {
            oth.SetSelected(false);
        }
        save.SetSelected(true);

        StartNewBtn.gameObject.SetActive(false);
        StartGameBtn.gameObject.SetActive(true);
        EditScenarioBtn.gameObject.SetActive(true);

        NewScenarioSelected.gameObject.SetActive(false);
        // Kept so that StartScenario and EditScenarioClick know which scenario to run.
        loadKey = save.saveName;

        this.NoMapAvailable.gameObject.SetActive(true);

    }

    private void OnBiomDropdownChanged(int index)
    {
        ActiveComponent.Sound.Play("DROPDOWN_SOUND", SoundGroup.UI);
        // The index comes from the dropdown, whose options were built from biomKeys in the same
        // order.
        var key = this.biomKeys[index];
        Model.BiomEditor = key;
        // Clearing the sprite shows a flat swatch in the biome's UI color instead of a minimap.
        this.Map.sprite = null;
        this.Map.color = Logic.GetUIColor((Model.BiomEditor + "_PIXEL_COLOR")).AsNormalizedFloat();
    }

    private void ReInitBiomDropdown()
    {
        this.BiomDropdown.ClearOptions();
        this.biomsTexts.Clear();
        foreach(var key in this.biomKeys)
        {
            this.biomsTexts.Add(Localization.TextResources.GetString(key + "_NAME"));
        }
        this.BiomDropdown.AddOptions(this.biomsTexts);
        // Selects the current biome; if Model.BiomEditor is not in the list, FindIndex gives -1.
        this.BiomDropdown.value = this.biomKeys.FindIndex(i => i == Model.BiomEditor);
        this.BiomDropdown.onValueChanged.AddListener(OnBiomDropdownChanged);
    }

    protected override void OnInit()
    {
        base.OnInit();
        this.NewScenario.onClick.AddListener(MarkNewGame);
        SceneBindContainer.BindObjects(this, this.transform);
        // Starts the width at the slider's minimum so the field and slider agree from the start.
        SetSize(Mathf.RoundToInt(MapWidthSlider.minValue), Mathf.RoundToInt(MapWidthSlider.minValue));
        // Each preset button sets a width, then UpdateSize snaps it to the step rule.
        this.MapSizeSmall.onClick.AddListener(() => {
            this.SetSize(256, 256);
            UpdateSize();
        });
        this.MapSizeMedium.onClick.AddListener(() => {
            this.SetSize(320, 320);
            UpdateSize();
        });
        this.MapSizeLarge.onClick.AddListener(() => {
            this.SetSize(448, 448);
            UpdateSize();
        });
        this.MapSizeExtraLarge.onClick.AddListener(() => {
            this.SetSize(512, 512);
            UpdateSize();
        });
        // Width is snapped only when the slider is released, not on each drag step.
        AddForceRedrawToObj(this.MapWidthSlider.gameObject);
        this.biomKeys.Clear();
        foreach(var b in ActiveComponent.StaticData.Terraformings)
        {
            // Only terraformings flagged both as a default biome and for the editor are offered.
            if (b.DefaultBiom && b.Editor)
                this.biomKeys.Add(b.Id);
        }
        RemoveSave.gameObject.SetActive(false);
        CancelBtn.onClick.AddListener(()=> {
            ActiveComponent.Sound.Play("CANCEL_SOUND", SoundGroup.UI);
            this.RemoveSave.gameObject.SetActive(false);
        });
        ConfirmBtn.onClick.AddListener(()=> {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            // Reset after deleting rebuilds the list without the removed scenario and clears the
            // selection.
            ClientDataController.DeleteScenario(this.curSaveDeleteName);
            this.Reset();
            this.RemoveSave.gameObject.SetActive(false);
        });
        this.MapWidthSlider.onValueChanged.AddListener(WidthSliderValueChanged);
        this.WidthField.onValueChanged.AddListener(WidthFieldChanged);
        this.StartNewBtn.onClick.AddListener(StartGameClick);
        this.EditScenarioBtn.onClick.AddListener(EditScenarioClick);
        this.StartGameBtn.onClick.AddListener(StartScenario);
        this.savePrototype.gameObject.SetActive(false);
        // Read after binding and before any Reset, while content still has its scene height.
        defaultYSize = content.sizeDelta.y;
        saveSize = savePrototype.GetComponent<RectTransform>().sizeDelta;
    }

    private void StartScenario()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Dictionary<string, object> param = new Dictionary<string, object>();
        // The analytics event carries the count of achievements gained so far.
        param.Add("achievementsGained", Model.GlobalData.GainedAchievements.Count);
        Program.Amp.Event("scenarioStarted", param, null);
        GameObject.FindObjectOfType<MenuViewController>().FadeIn();
        Controller.Run(loadKey, string.Empty, "SCENARIO");
    }

    protected override void Reset()
    {
        // The prototype is made active while cloning and hidden again after the loop.
        savePrototype.gameObject.SetActive(true);
        foreach (var save in this.saves)
        {
            // DestroyImmediate removes old rows at once, before new clones are added to the same
            // content.
            DestroyImmediate(save.gameObject);
        }
        this.saves.Clear();
        int i = 0;
        var list = new List<string>(ClientDataController.GetAllScenariosNames());
        // Names are shown in the reverse of the order GetAllScenariosNames returns.
        list.Reverse();
        foreach (var obj in list)
        {
            var split = obj.Split('/');
            var savePrototypeClone = UnityUtils.CloneUIElement(savePrototype.gameObject);
            var btn = savePrototypeClone.GetComponent<SaveObjectView>();
            var hover = btn.gameObject.GetComponent<HoverHelper>();
            // The key is the last '/'-separated part of the stored path. It serves both as the
            // row's name and for its minimap file name.
            string key = split[split.Length - 1];
            hover.Enter.AddListener(()=> {
                // Minimap files are named by the key's stable hash plus ".png". When none loads,
                // the preview is left as it is.
                var res = Logic.LoadMiniMapSprite(key.GetStableHashCode()+".png", true);
                if(res!=null)
                {
                    Map.sprite = res;
                    Map.color = Color.white;
                }
            });
            // Leaving a row restores the selected scenario's minimap, or the biome color when no
            // scenario is selected.
            hover.Exit.AddListener(() => {
                if (loadKey == string.Empty)
                {
                    Map.sprite = null;
                    Map.color = Logic.GetUIColor((Model.BiomEditor + "_PIXEL_COLOR")).AsNormalizedFloat();
                }
                else
                {
                    var res = Logic.LoadMiniMapSprite(loadKey.GetStableHashCode() + ".png", true);
                    if (res != null)
                    {
                        Map.sprite = res;
                        Map.color = Color.white;
                    }
                }
            });
            btn.GetComponent<Button>().onClick.AddListener(() => {
                this.MarkSave(btn);
            });
            btn.Init();
            // Passing true stops SaveObjectView from adding its own load-on-click, so a click here
            // only selects the row.
            btn.SetData(split[split.Length - 1], true);
            // Opens the confirm dialog; nothing is deleted until ConfirmBtn is pressed.
            btn.Remove.onClick.AddListener(() => {
                ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
                this.curSaveDeleteName = btn.saveName;
                this.RemoveSave.gameObject.SetActive(true);
            });
            this.saves.Add(btn);
            ++i;
        }
        // Height is one row per scenario plus one more, but never below the scene height. For
        // example, three scenarios with 100-unit rows and a 250 default give max(250, 400) = 400.
        content.sizeDelta = new Vector2(saveSize.x, Mathf.Max(defaultYSize, (i + 1) * saveSize.y));
        savePrototype.gameObject.SetActive(false);


        // After a rebuild nothing is selected, so all three action buttons stay hidden until a row
        // is clicked.
        this.NewScenarioSelected.gameObject.SetActive(false);
        loadKey = string.Empty;
        foreach (var k in this.saves)
        {
            k.SetSelected(false);
        }
        this.StartGameBtn.gameObject.SetActive(false);
        this.EditScenarioBtn.gameObject.SetActive(false);
        this.StartNewBtn.gameObject.SetActive(false);
        this.ReInitBiomDropdown();
    }

    private void AddForceRedrawToObj(GameObject go)
    {
        EventTrigger trigger = go.AddComponent<EventTrigger>();
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerUp;
        entry.callback.AddListener((BaseEventData data)=> {
            UpdateSize();
        });
        trigger.triggers.Add(entry);
    }

    /// <summary>
    /// Snaps the slider to an allowed width. Below 16 it becomes 10; otherwise it rounds up to the
    /// next multiple of 16, so 300 becomes 304 and 256 stays 256. Setting the slider fires
    /// WidthSliderValueChanged, which copies the value into the text field.
    /// </summary>
    private void UpdateSize()
    {
        var size = Mathf.RoundToInt(this.MapWidthSlider.value);
        if(size<16)
        {
            size = 10;
            this.MapWidthSlider.value = size;
        }
        else
        {
            int bestDelta = 16;
            for(;bestDelta<size;bestDelta+=16)
            {

            }
            this.MapWidthSlider.value = bestDelta;
            size = bestDelta;
        }
    }

    /// <summary>
    /// Writes the slider and the text field only when they differ from w. The change events that
    /// each write raises then stop after one round instead of calling each other back and forth.
    /// </summary>
    private void SetSize(int w, int h)
    {
        if(this.MapWidthSlider.value != w)
        {
            this.MapWidthSlider.value = w;
        }

        if (this.WidthField.text != w.ToString())
        {
            this.WidthField.text = w.ToString();
        }
    }

    private void WidthSliderValueChanged(float value)
    {
        this.SetSize(Mathf.RoundToInt(value), Mathf.RoundToInt(this.MapWidthSlider.value));
    }

    /// <summary>
    /// Text that does not parse as an integer, such as an empty field, resets the width to the
    /// slider's minimum.
    /// </summary>
    private void WidthFieldChanged(string newStr)
    {
        int newSize;
        if(int.TryParse(newStr, out newSize))
        {
            this.SetSize(Mathf.RoundToInt(newSize), Mathf.RoundToInt(this.MapWidthSlider.value));
        }
        else
        {
            this.SetSize(Mathf.RoundToInt(this.MapWidthSlider.minValue), Mathf.RoundToInt(this.MapWidthSlider.value));
        }
    }

    private void EditScenarioClick()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        GameObject.FindObjectOfType<MenuViewController>().FadeIn();
        Controller.Run(loadKey, string.Empty, "EDITOR");
    }

    private void StartGameClick()
    {
        ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        Logic.UnlockAchievement("START_NEW_WORLD");
        UpdateSize();
        GameObject.FindObjectOfType<MenuViewController>().FadeIn();
        // UpdateSize above has already snapped the width. It is passed as text, with half of it,
        // rounded, as each of the two integer arguments; for example, 320 gives "320", 160 and
        // 160.
        Controller.Run("NEW_SAVE", MapWidthSlider.value.ToString(), "EDITOR", Mathf.RoundToInt(MapWidthSlider.value / 2), Mathf.RoundToInt(MapWidthSlider.value / 2));
    }
}
