/*
 * Base window that binds scene objects on init and wires a direct child named "CancelButton" to
 * close the window, drop selection on every control catcher and stop input recording. Opening
 * plays a sound, runs the overridable Reset hook, sets the shared WindowOpened flag and shows the
 * object; closing clears the flag and hides it.
 */
using UnityEngine;
using UnityEngine.UI;

public class WindowController : ActiveComponent
{
    private Button CancelButton;

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);
        // Only direct children are scanned; if several match, the last one wins.
        foreach(Transform child in transform)
        {
            if(child.gameObject.name == "CancelButton")
            {
                CancelButton = child.GetComponent<Button>();
            }
        }
        if (CancelButton != null)
        {
            CancelButton.onClick.AddListener(() =>
            {
                ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND");
                Disable();
                foreach (var item in ActiveComponent.Model.ControlCatchers)
                {
                    item.DropSelection();
                }
                ActiveComponent.Model.RecordingInput = false;
            });
        }
    }

    protected virtual void Reset() { }

    protected override void OnACEnabled()
    {
        ActiveComponent.Sound.Play("WINDOW_OPEN_SOUND");
        // Reset runs before activation, so subclasses rebuild contents while still hidden.
        Reset();
        ActiveComponent.Model.WindowOpened = true;
        gameObject.SetActive(true);
    }

    protected override void OnACDisabled()
    {
        ActiveComponent.Sound.Play("WINDOW_CLOSE_SOUND");
        ActiveComponent.Model.WindowOpened = false;
        gameObject.SetActive(false);
    }
}
