using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The full-screen black image that covers the screen while a map or the menu loads.
// PlayFade(length, reverse: true) covers the screen, PlayFade(length, false) uncovers it.
// Its texts "Progress" and "LoadingText" show the loading steps while it covers the screen.
public class Fade : MonoBehaviour
{
    private static readonly string[] texts = { "Progress", "LoadingText" };

    private Image image;
    private float alpha;

    public void Init()
    {
        image = GetComponent<Image>();
        if (image == null)
        {
            image = gameObject.AddComponent<Image>();
        }
        alpha = image.color.a;
        image.raycastTarget = alpha > 0f;

        foreach (string name in texts)
        {
            Transform child = transform.Find(name);
            if (child != null && child.GetComponent<TMP_Text>() == null)
            {
                child.gameObject.AddComponent<TextMeshProUGUI>();
            }
        }
    }

    public bool IsFaded()
    {
        return image != null && gameObject.activeInHierarchy && alpha >= 1f;
    }

    public IEnumerator PlayFade(float length, bool reverse)
    {
        if (image == null)
        {
            Init();
        }

        gameObject.SetActive(true);

        float from = reverse ? 0f : 1f;
        float to = reverse ? 1f : 0f;
        SetAlpha(from);
        image.raycastTarget = true;

        float passed = 0f;
        while (passed < length)
        {
            yield return null;
            passed += Time.unscaledDeltaTime;
            SetAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(passed / length)));
        }

        SetAlpha(to);
        image.raycastTarget = to > 0f;
    }

    private void SetAlpha(float value)
    {
        alpha = value;
        Color c = image.color;
        c.a = value;
        image.color = c;
    }
}
