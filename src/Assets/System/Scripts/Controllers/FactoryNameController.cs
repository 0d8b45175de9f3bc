/*
 * Shows a naming window whose Accept button stores the input text as Model.CurrentData.FactoryName
 * and closes the window. Enabling and disabling keep Model.WindowOpened in step.
 */
using TMPro;
using UnityEngine.UI;

public class FactoryNameController : ActiveComponent
{
    [SceneBind("Panel/ShopNameField")] private TMP_InputField ShopNameField;
    [SceneBind("Panel/Accept")] private Button Accept;

    protected override void OnInit()
    {
        base.OnInit();
        SceneBindContainer.BindObjects(this, transform);
    }

    protected override void OnACEnabled()
    {
        Controller.Tooltip.Disable();
        Model.WindowOpened = true;
        Model.OnWindowOpened.Invoke("RATING_WINDOW");
        gameObject.SetActive(true);
        Accept.onClick.AddListener((() =>
        {
            Sound.Play("DEFAULT_SOUND", SoundGroup.UI);
            Model.CurrentData.FactoryName = ShopNameField.text;
            Disable();
        }));
    }

    protected override void OnACDisabled()
    {
        Model.WindowOpened = false;
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!gameObject.activeSelf) return;
        if (Model == null) return;
        // Rewritten every frame while the window is active, so the value holds for as long as the
        // name field is on screen.
        Model.InputFieldSelected = 2;
    }
}
