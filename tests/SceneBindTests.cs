/*
 * Checks that SceneBindContainer.BindObjects fills each SceneBind field of a component with the
 * object found at that path under the given transform: the text component for the title path and
 * the Button for the close path.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SceneBindTests
{
    class Window : MonoBehaviour
    {
        [SceneBind("Panel/Title")] public TMP_Text Title;
        [SceneBind("Panel/Close", true)] public Button Close;
    }

    [Fact]
    public void BindsFieldsToTheScenePathsUnderTheBase()
    {
        UnityEngine.Headless.Reset();
        Window window = GameObject.Find("Window").AddComponent<Window>();

        SceneBindContainer.BindObjects(window, window.transform);

        Assert.Same(window.transform.Find("Panel/Title").gameObject, window.Title.gameObject);
        Assert.Same(window.transform.Find("Panel/Close").GetComponent<Button>(), window.Close);
    }
}
