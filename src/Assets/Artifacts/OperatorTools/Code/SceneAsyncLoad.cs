/*
 * Loads NextScene asynchronously: waits five frames, unloads unused assets, then holds activation
 * until loading reaches 0.9.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneAsyncLoad : MonoBehaviour
{
    public string NextScene = string.Empty;
    AsyncOperation AO;

    IEnumerator Start()
    {
        for (int i = 0; i < 5; ++i)
            yield return new WaitForEndOfFrame();

        Resources.UnloadUnusedAssets();
        AO = SceneManager.LoadSceneAsync(NextScene);
        AO.allowSceneActivation = false;

        // Unity stops progress at 0.9 while activation is held, so the loop waits for exactly that
        // value.
        while (AO.progress < 0.9f)
            yield return new WaitForEndOfFrame();
        AO.allowSceneActivation = true;
        while (!AO.isDone)
            yield return new WaitForEndOfFrame();
    }
}
