/*
 * Keeps the map key as an array of parts that the seed, width, height and key fields all edit: a
 * handler changes keyParts, then redraws the other fields, and updatingFields keeps those redraws
 * from re-entering the handlers. Presets fill the dropdown and load their key through SetKey. A
 * pasted key replaces the parts once TryParseKey accepts it. Start checks the key again and shows
 * the MapStart confirmation, and Confirm starts the game with the key and half the map's width and
 * height.
 */
using System.Collections.Generic;
using Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Free play: the player picks a map preset, may change its seed and size or paste a whole map key,
// confirms in the MapStart panel, and a FREEPLAY game starts on the map that key generates.
// A map key is 45 values joined by '_': seed text, width, height, then the generator's slider values
// and switches (read by Logic.GenerateBioms, GenerateResources and GenerateTerritories).
public class MapGenerationWindow : WindowController
{
    /// <summary>
    /// Keys with fewer parts are refused; longer keys pass this check and keep all their parts.
    /// </summary>
    private const int KeyPartsCount = 45;
    // The ruins generator spreads its points width / 40 cells apart and needs two cells at least.
    private const int MinMapSize = 80;
    private const int MaxMapSize = 1024;
    // The minimap draws in chunks of 16 cells; the editor keeps its sizes at multiples of 16 too.
    private const int MapSizeStep = 16;

    [SceneBind("Panel/PresetDropdown")]
    private TMP_Dropdown presetDropdown;

    [SceneBind("Panel/SeedField")]
    private TMP_InputField seedField;

    [SceneBind("Panel/RandomSeedBtn")]
    private Button randomSeedBtn;

    [SceneBind("Panel/WidthField")]
    private TMP_InputField widthField;

    [SceneBind("Panel/HeightField")]
    private TMP_InputField heightField;

    [SceneBind("Panel/KeyField")]
    private TMP_InputField keyField;

    [SceneBind("Panel/Warning")]
    private TextMeshProUGUI warningText;

    [SceneBind("Panel/StartBtn")]
    private Button startBtn;

    [SceneBind("MapStart")]
    public RectTransform MapStart;

    [SceneBind("MapStart/Panel/KeyText")]
    private TextMeshProUGUI mapStartKeyText;

    [SceneBind("MapStart/Panel/ConfirmBtn")]
    private Button confirmBtn;

    [SceneBind("MapStart/Panel/CancelBtn")]
    private Button cancelBtn;

    /// <summary>
    /// Copied from StaticData.MapPresets in OnInit, so a dropdown index is also an index into this
    /// list.
    /// </summary>
    private readonly List<MapPreset> presets = new List<MapPreset>();
    /// <summary>
    /// Null until a key has been accepted; the seed, size and random-seed handlers return or do
    /// nothing while it is null.
    /// </summary>
    private string[] keyParts;
    /// <summary>
    /// Set while the code writes field text itself, so the onValueChanged handlers ignore those
    /// writes instead of parsing them again.
    /// </summary>
    private bool updatingFields;

    protected override void OnInit()
    {
        base.OnInit();

        presets.Clear();
        if (StaticData.MapPresets != null)
        {
            presets.AddRange(StaticData.MapPresets);
        }

        var names = new List<string>();
        foreach (MapPreset preset in presets)
        {
            // A preset without a localized name shows its Id.
            names.Add(TextResources.IsKeyExists(preset.Id + "_NAME") ? TextResources.GetString(preset.Id + "_NAME") : preset.Id);
        }
        presetDropdown.ClearOptions();
        presetDropdown.AddOptions(names);

        presetDropdown.onValueChanged.AddListener(PresetChanged);
        seedField.onValueChanged.AddListener(SeedChanged);
        widthField.onValueChanged.AddListener(WidthChanged);
        heightField.onValueChanged.AddListener(HeightChanged);
        keyField.onValueChanged.AddListener(KeyChanged);
        randomSeedBtn.onClick.AddListener(RandomSeedClick);
        startBtn.onClick.AddListener(StartClick);
        confirmBtn.onClick.AddListener(ConfirmClick);
        cancelBtn.onClick.AddListener(() =>
        {
            Sound.Play("CANCEL_SOUND", SoundGroup.UI);
            MapStart.gameObject.SetActive(false);
        });

        // The dropdown is set without notify, so PresetChanged doesn't run here, and the field
        // writes in SetKey reach handlers that updatingFields mutes.
        SelectDefaultPreset();
        MapStart.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns at once while MapStart is unset; otherwise it hides the confirmation, clears the
    /// warning, and keeps the last key unless none was ever accepted.
    /// </summary>
    protected override void Reset()
    {
        if (MapStart == null)
        {
            return;
        }

        MapStart.gameObject.SetActive(false);
        warningText.text = string.Empty;
        if (keyParts == null)
        {
            SelectDefaultPreset();
        }
    }

    private void SelectDefaultPreset()
    {
        // With no match the first preset is used; with no presets nothing is selected and keyParts
        // stays null.
        int index = presets.FindIndex(p => p.Id == StaticData.Settings.DefaultMapKey);
        if (index < 0)
        {
            index = 0;
        }
        if (index < presets.Count)
        {
            presetDropdown.SetValueWithoutNotify(index);
            SetKey(presets[index].MapKey);
        }
    }

    private void PresetChanged(int index)
    {
        Sound.Play("DROPDOWN_SOUND", SoundGroup.UI);
        if (index >= 0 && index < presets.Count)
        {
            SetKey(presets[index].MapKey);
        }
    }

    private void SetKey(string key)
    {
        string[] parts;
        // A bad key only shows the warning; keyParts and the fields keep their previous values.
        if (!TryParseKey(key, out parts))
        {
            warningText.text = TextResources.GetString("WRONG_MAP_KEY");
            return;
        }

        keyParts = parts;
        warningText.text = string.Empty;
        RedrawFields(true);
    }

    private void RedrawFields(bool withKeyField)
    {
        updatingFields = true;
        seedField.text = keyParts[0];
        widthField.text = keyParts[1];
        heightField.text = keyParts[2];
        // KeyChanged passes false so the text the player is typing in the key field isn't
        // rewritten.
        if (withKeyField)
        {
            keyField.text = GetKey();
        }
        updatingFields = false;
    }

    private string GetKey()
    {
        return keyParts == null ? string.Empty : string.Join("_", keyParts);
    }

    private void SeedChanged(string value)
    {
        if (updatingFields || keyParts == null)
        {
            return;
        }

        // Underscores are removed because they separate the key's parts; e.g. "ab_c " becomes
        // "abc". A blank result keeps the previous seed, and only the key field is redrawn, so the
        // seed field shows what was typed.
        string seed = value.Replace("_", string.Empty).Trim();
        if (seed.Length == 0)
        {
            return;
        }
        keyParts[0] = seed;
        RedrawKeyField();
    }

    private void RandomSeedClick()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        if (keyParts == null)
        {
            return;
        }
        keyParts[0] = Logic.RandomString(10);
        RedrawFields(true);
    }

    private void WidthChanged(string value)
    {
        SizeChanged(value, 1);
    }

    private void HeightChanged(string value)
    {
        SizeChanged(value, 2);
    }

    private void SizeChanged(string value, int part)
    {
        if (updatingFields || keyParts == null)
        {
            return;
        }

        int size;
        // A refused size, e.g. 100 (not a multiple of 16) or 2048, only shows the warning and
        // leaves keyParts unchanged.
        if (!int.TryParse(value, out size) || !SizeAllowed(size))
        {
            warningText.text = SizeWarning();
            return;
        }
        warningText.text = string.Empty;
        // Maps are square: the generators, ruins and minimap take one size for both sides.
        keyParts[1] = keyParts[2] = size.ToString();
        RedrawFields(true);
    }

    private static bool SizeAllowed(int size)
    {
        return size >= MinMapSize && size <= MaxMapSize && size % MapSizeStep == 0;
    }

    private static string SizeWarning()
    {
        return TextResources.GetString("WRONG_MAP_SIZE") + " (" + MinMapSize + ", " + (MinMapSize + MapSizeStep) + " ... " + MaxMapSize + ")";
    }

    private void RedrawKeyField()
    {
        updatingFields = true;
        keyField.text = GetKey();
        updatingFields = false;
    }

    private void KeyChanged(string value)
    {
        if (updatingFields)
        {
            return;
        }

        string[] parts;
        // A pasted key is trimmed before parsing; on failure the previous parts stay.
        if (!TryParseKey(value.Trim(), out parts))
        {
            warningText.text = TextResources.GetString("WRONG_MAP_KEY");
            return;
        }
        keyParts = parts;
        warningText.text = string.Empty;
        RedrawFields(false);
    }

    private static bool TryParseKey(string key, out string[] parts)
    {
        parts = null;
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        string[] split = key.Split('_');
        if (split.Length < KeyPartsCount || split[0].Length == 0)
        {
            return false;
        }
        // Every part after the seed must parse as an int, so a blank or non-numeric value anywhere
        // refuses the key.
        for (int i = 1; i < split.Length; i++)
        {
            int value;
            if (!int.TryParse(split[i], out value))
            {
                return false;
            }
        }

        int width = int.Parse(split[1]);
        int height = int.Parse(split[2]);
        // Width and height are checked separately, so a pasted key may hold 128 by 256; only
        // editing a size field makes them equal.
        if (!SizeAllowed(width) || !SizeAllowed(height))
        {
            return false;
        }

        parts = split;
        return true;
    }

    /// <summary>
    /// Rejoins and re-parses the parts, so the key shown in MapStart and passed to the game meets
    /// the same checks as a pasted one.
    /// </summary>
    private bool CurrentKeyValid()
    {
        string[] parts;
        return keyParts != null && TryParseKey(GetKey(), out parts);
    }

    private void StartClick()
    {
        if (!CurrentKeyValid())
        {
            Sound.Play("FAIL_SOUND", SoundGroup.UI);
            warningText.text = TextResources.GetString("WRONG_MAP_KEY");
            return;
        }
        // After a refused size the key still holds the previous one: Start waits for a size the window takes.
        if (widthField.text != keyParts[1] || heightField.text != keyParts[2])
        {
            Sound.Play("FAIL_SOUND", SoundGroup.UI);
            warningText.text = SizeWarning();
            return;
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        mapStartKeyText.text = GetKey();
        MapStart.gameObject.SetActive(true);
    }

    private void ConfirmClick()
    {
        if (!CurrentKeyValid())
        {
            Sound.Play("FAIL_SOUND", SoundGroup.UI);
            MapStart.gameObject.SetActive(false);
            return;
        }

        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        MapStart.gameObject.SetActive(false);

        string key = GetKey();
        int width = int.Parse(keyParts[1]);
        int height = int.Parse(keyParts[2]);

        // Without a menu the game still starts, only without the fade.
        MenuViewController menu = FindObjectOfType<MenuViewController>();
        if (menu != null)
        {
            menu.FadeIn();
        }
        // Every accepted size is a multiple of 16, so both halves are exact; e.g. 256 by 256
        // passes 128 and 128.
        Controller.Run("NEW_SAVE", key, "FREEPLAY", width / 2, height / 2);
    }
}
