/*
 * Shows one save or scenario entry in a list. SetData fills the bound text fields from the entry's
 * name, which packs a version, a time, the save kind, a type and an encoded title into
 * underscore-separated fields. LoadSave starts the saved game when the entry is clicked. OnInit
 * must run before SetData, because the text fields are only filled in by
 * SceneBindContainer.BindObjects. A name that cannot be split or parsed is shown as "???" with the
 * type "CORRUPTED".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using UnityEngine.EventSystems;

// SceneBind component
public class SaveObjectView : ActiveComponent
{
    [SceneBind("Version")]
    TMP_Text version = null;

    [SceneBind("Time")]
    TMP_Text time = null;

    [SceneBind("IsManualSave")]
    TMP_Text isManualSave = null;

    [SceneBind("Name")]
    TMP_Text save = null;

    [SceneBind("Type")]
    TMP_Text type = null;

    /// <summary>
    /// Optional highlight; SetSelected does nothing when binding left this null.
    /// </summary>
    [SceneBind("Selected")]
    Image Selected = null;

    [SceneBind("Remove")]
    public Button Remove = null;

    /// <summary>
    /// The full, unparsed entry name. ScenariosAndEditor reads it to pick the scenario to run or
    /// delete, and LoadSave passes it to Controller.Run.
    /// </summary>
    public string saveName = string.Empty;

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, this.transform);
    }

    public void SetSelected(bool state)
    {
        if (Selected != null)
        {
            Selected.gameObject.SetActive(state);
        }
    }

    /// <summary>
    /// With scenarios set to true no load listener is added, so a scenario list can give the click
    /// its own meaning.
    /// </summary>
    public void SetData(string saveName, bool scenarios=false) 
    {
        this.saveName = saveName;
        if (!scenarios)
            this.gameObject.GetComponent<Button>().onClick.AddListener(LoadSave);
        if (saveName == "SOLDADEX_A5_DATA_ALPHA")
        {
            this.version.text = Localization.TextResources.GetString("ALPHA_SAVE");
            this.time.text = "???";
            this.isManualSave.text = Localization.TextResources.GetString("MANUAL_SAVE");
            this.save.text = this.version.text;
            type.text = Localization.TextResources.GetString("CAMPAIGN");
        }
        else
        {
            try {
                
                // Fields by index are 0 version, 1 time with ':' stored as ',', 2 save kind, 3
                // type, then encoded bytes. For example, "v_12,30_1_CAMPAIGN_x_72,105" has six
                // fields and shows the time "12:30", a manual save, and a name decoded from the
                // bytes 72 and 105.
                var split = saveName.Split('_');


                if (split.Length == 6)
                {

                    this.version.text = split[0];
                    this.time.text = split[1].Replace(',', ':');
                    // Any value other than "1" or "0" counts as an exit save.
                    if (split[2] == "1")
                    {
                        this.isManualSave.text = Localization.TextResources.GetString("MANUAL_SAVE");
                    }
                    else if (split[2] == "0")
                    {
                        this.isManualSave.text = Localization.TextResources.GetString("AUTOSAVE");
                    }
                    else
                    {
                        this.isManualSave.text = Localization.TextResources.GetString("EXIT_SAVE");
                    }
                    // Only the two known types are localized; any other type string is shown as
                    // stored.
                    if (split[3] == "CAMPAIGN" || split[3] == "FREEPLAY")
                        type.text = Localization.TextResources.GetString(split[3]);
                    else
                        type.text = split[3];

                    // The title is stored as comma-separated decimal byte values and decoded with
                    // the save encoding. A non-numeric or over-255 item makes byte.Parse throw,
                    // which lands in the catch below. In the six-field layout, field 4 is not
                    // read.
                    var bytesStr = split[5].Split(',');
                    byte[] bytes = new byte[bytesStr.Length];
                    for (int i=0;i<bytesStr.Length;i++)
                    {
                        bytes[i] = byte.Parse(bytesStr[i]);
                    }

                    this.save.text = ClientDataController.GetSaveEncoding().GetString(bytes);
                }
                else if (split.Length >= 7)
                {
                    this.version.text = split[0];
                    this.time.text = split[1].Replace(',',':');
                    if (split[2] == "1")
                    {
                        this.isManualSave.text = Localization.TextResources.GetString("MANUAL_SAVE");
                    }
                    else if (split[2] == "0")
                    {
                        this.isManualSave.text = Localization.TextResources.GetString("AUTOSAVE");
                    }
                    else
                    {
                        this.isManualSave.text = Localization.TextResources.GetString("EXIT_SAVE");
                    }
                    if (split[3] == "CAMPAIGN" || split[3] == "FREEPLAY")
                    {
                        type.text = Localization.TextResources.GetString(split[3]);
                        if (split[3] == "FREEPLAY")
                        {
                            // nickname here
                            var nicknameBytesStr = split[4].Split(',');
                            byte[] nicknameBytes = new byte[nicknameBytesStr.Length];
                            for (int i = 0; i < nicknameBytesStr.Length; i++)
                            {
                                nicknameBytes[i] = byte.Parse(nicknameBytesStr[i]);
                            }
                            // The decoded nickname goes on a second line under the localized type.
                            type.text += "\n"+ClientDataController.GetSaveEncoding().GetString(nicknameBytes);
                        }
                    }
                    else
                        type.text = split[3];
                    var bytesStr = split[6].Split(',');
                    byte[] bytes = new byte[bytesStr.Length];
                    for (int i = 0; i < bytesStr.Length; i++)
                    {
                        bytes[i] = byte.Parse(bytesStr[i]);
                    }

                    this.save.text = ClientDataController.GetSaveEncoding().GetString(bytes);
                }
                else
                {
                    // Fewer than six fields gives the same placeholder display as a parse failure.
                    this.version.text = "???";
                    this.time.text = "???";
                    this.isManualSave.text = "???";
                    this.save.text = "???";
                    this.type.text = "CORRUPTED";
                }
                
            } catch(Exception) {
                this.version.text = "???";
                this.time.text = "???";
                this.isManualSave.text = "???";
                this.save.text = "???";
                this.type.text = "CORRUPTED";
            }
        }
    }

    /// <summary>
    /// This is the click handler added by SetData. It stores the shown title as the last save name,
    /// fades the menu and starts a campaign run with the full entry name.
    /// </summary>
    private void LoadSave()
    {
        Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
        var mainMenu = GameObject.FindObjectsOfType<MenuViewController>()[0];
        
        // "???" means SetData could not read a title, so a generic name is stored instead.
        if (this.save.text != "???")
        {
            Model.GlobalData.LastSaveName = this.save.text;
        }
        else
        {
            Model.GlobalData.LastSaveName = "Save";
        }
        
        mainMenu.FadeIn();
        Controller.Run(this.saveName, string.Empty, "CAMPAIGN");
    }
}
