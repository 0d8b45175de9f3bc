/*
 * Lists the save files for loading and lets the player delete one save or all of them. OnInit
 * binds the scene objects, wires the confirmation dialogs and caches the prototype row's size.
 * Reset rebuilds the list by cloning the hidden prototype once per save, hooking each clone's
 * hover to a minimap preview and its Remove button to the confirm dialog. Each delete path calls
 * Reset afterwards so the list matches the stored saves, and it clears the menu's last-save record
 * when that file is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.UI;


public class LoadWindowController : WindowController
{
    [SceneBind("Background/Scroll View/Viewport/Content")] private RectTransform content;
    [SceneBind("Background/Scroll View/Viewport/Content/SavePrototype")] private SaveObjectView savePrototype;
    [SceneBind("RemoveSave")] private RectTransform RemoveSave;
    
    [SceneBind("RemoveSave/Panel/ConfirmBtn")]   private Button ConfirmBtn;
    [SceneBind("RemoveSave/Panel/CancelBtn")]    private Button CancelBtn;

    [SceneBind("MinimapBack/Minimap")] private Image Minimap; 

    [SceneBind("DeleteAll")] private Button DeleteAll;
    [SceneBind("DeleteAllWindow")] private RectTransform DeleteAllWindow;
    [SceneBind("DeleteAllWindow/Panel/Panel/Delete")] private Button DeleteAllDelete;
    [SceneBind("DeleteAllWindow/Panel/Panel/CancelBtn")] private Button DeleteAllCancelBtn;
    [SceneBind("DeleteAllWindow/Panel/Panel/ConfirmInput")] private TMP_InputField DeleteAllConfirmInput;
    [SceneBind("DeleteAllWindow/Panel/Panel/Text")] private TMP_Text DeleteAllText;

    private float defaultYSize;

    private MenuViewController menu;

    protected override void OnInit()
    {
        base.OnInit();

        SceneBindContainer.BindObjects(this, transform);
        savePrototype.gameObject.SetActive(false);
        defaultYSize = content.sizeDelta.y;
        // The prototype's size is the per-row height that Reset uses to size the scroll content.
        saveSize = savePrototype.GetComponent<RectTransform>().sizeDelta;
        RemoveSave.gameObject.SetActive(false);

        CancelBtn.onClick.AddListener(() => {
            ActiveComponent.Sound.Play("CANCEL_SOUND", SoundGroup.UI, false, 0f, false);

            RemoveSave.gameObject.SetActive(false);
        });
        
        // Takes the first MenuViewController found, and indexing throws if the scene has none. Its
        // Load and Continue buttons are greyed out later when saves disappear.
        menu = GameObject.FindObjectsOfType<MenuViewController>()[0];

        // Deletes the save picked by a row's Remove button and rebuilds the list. It clears the
        // last-save record only if the deleted file was that save.
        ConfirmBtn.onClick.AddListener(() => {
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false);
            ClientDataController.DeleteSave(curSaveDeleteName);
            Reset();
            
            if (ActiveComponent.Model.GlobalData.LastSaveFileName == curSaveDeleteName) {
                ForgetLastSave();
            }            
            RemoveSave.gameObject.SetActive(false);
        });

        Minimap.transform.parent.gameObject.SetActive(false);

        DeleteAll.onClick.AddListener(() => {
            ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND", SoundGroup.UI, false, 0f, false);

            DeleteAllWindow.gameObject.SetActive(true);
            DeleteAllConfirmInput.text = string.Empty;
        });
        DeleteAllWindow.gameObject.SetActive(false);

        DeleteAllCancelBtn.onClick.AddListener(() => {
            DeleteAllWindow.gameObject.SetActive(false);
            ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND", SoundGroup.UI, false, 0f, false);
        });

        DeleteAllDelete.onClick.AddListener(() => {
            DeleteAllSaves();
            ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false);
        });

        // The prompt shows the same word that Update compares the typed input against.
        DeleteAllText.text = Localization.TextResources.GetString("ENTER_DELETE_TEXT", true).Replace("#VALUE", "DELETE");
    }

    void Update() {
        if (DeleteAllConfirmInput == null) {
            return;
        }
        // The Delete button appears only while the input matches DELETE ignoring case, so 'delete'
        // or 'Delete' show it and 'DELET' hides it again.
        DeleteAllDelete.gameObject.SetActive(DeleteAllConfirmInput.text.ToUpper() == "DELETE");
    }

    void DeleteAllSaves() {
        // Iterates the current rows, so only saves listed at the last Reset are deleted. Reset
        // then rebuilds from storage, and ForgetLastSave runs whether or not a last save existed.
        foreach (var save in saves) {
            ClientDataController.DeleteSave(save.saveName);
            
        }
        Reset();
        ForgetLastSave();
    }

    // The last save is gone: Continue has nothing to load.
    void ForgetLastSave() {
        ActiveComponent.Model.GlobalData.LastSaveFileName = string.Empty;

        menu.ContinueBtn.interactable = false;
        menu.ContinueBtn.image.sprite = Logic.GetSprite("UI/ButtonGrey");
    }

    protected override void Reset() {
        // The prototype is switched on so its clones start active, and it is switched off again at
        // the end.
        savePrototype.gameObject.SetActive(true);

        foreach (var save in saves) {
            // DestroyImmediate removes the old rows at once instead of at the end of the frame,
            // before the new ones are cloned.
            DestroyImmediate(save.gameObject);
        }
        saves.Clear();

        int count = 0;

        var saveNames = new List<string>(ClientDataController.GetAllSavesNames());
        // Names are shown in the reverse of the order GetAllSavesNames returns them.
        saveNames.Reverse();
        foreach (var save in saveNames) {
            var splits = save.Split('/');
            // Only the last path segment names a save; the GLOBAL_DATA entry is skipped and not
            // counted.
            if (splits[splits.Length - 1] == "GLOBAL_DATA") continue;

            SaveObjectView btn = UnityUtils.CloneUIElement(savePrototype.gameObject).GetComponent<SaveObjectView>();
            var hover = btn.gameObject.GetComponent<HoverHelper>();
            // Each iteration gets its own key and btn, so every hover and Remove handler acts on
            // its own save.
            var key = splits[splits.Length - 1];
            hover.Enter.AddListener(() => TryOpenMiniMap(hover.gameObject, key));
            hover.Exit.AddListener(() => Minimap.transform.parent.gameObject.SetActive(false));
            
            btn.Init();
            btn.SetData(splits[splits.Length - 1], false);
            btn.Remove.onClick.AddListener(() => {
                ActiveComponent.Sound.Play("DEFAULT_SOUND", SoundGroup.UI, false, 0f, false);
                this.curSaveDeleteName = btn.saveName;
                RemoveSave.gameObject.SetActive(true);
                Minimap.transform.parent.gameObject.SetActive(false);
            });
            saves.Add(btn);
            count++;
        }

        // With no saves left, the Load button is greyed out and the window closes.
        if (count == 0) {
            menu.LoadGameBtn.interactable = false;
            menu.LoadGameBtn.image.sprite = Logic.GetSprite("UI/ButtonGrey");
            Disable();
        }
        // Content is tall enough for all rows but never shorter than its initial height. With rows
        // of 100 and a default of 400, three saves give 400 and six give 600.
        content.sizeDelta = new Vector2(saveSize.x, Mathf.Max(defaultYSize, count * saveSize.y));

        savePrototype.gameObject.SetActive(false);
    }

    private void TryOpenMiniMap(GameObject go, string key = "") {
        Minimap.transform.parent.gameObject.SetActive(true);
        // Keeps the preview's own x and moves it to the hovered row's y.
        Minimap.transform.parent.gameObject.transform.position = new Vector3(Minimap.gameObject.transform.position.x, go.transform.position.y, 0);
        // The image file is named by the stable hash of the save name; if no sprite loads, the
        // preview is hidden again.
        Minimap.sprite = Logic.LoadMiniMapSprite(key.GetStableHashCode().ToString() + ".png", false, false);
        if (Minimap.sprite == null) {
            Minimap.transform.parent.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Row size copied from the prototype in OnInit.
    /// </summary>
    Vector2 saveSize = Vector2.zero;
    /// <summary>
    /// Rows built by the last Reset, destroyed and refilled on each rebuild.
    /// </summary>
    List<SaveObjectView> saves = new List<SaveObjectView>();
    /// <summary>
    /// Set by a row's Remove button and read by the ConfirmBtn handler.
    /// </summary>
    string curSaveDeleteName = string.Empty;
}
