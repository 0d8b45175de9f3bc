/*
 * Fills the attached text with one randomly picked entry from the semicolon-separated localized
 * string under Key. It refills whenever the texts update, or when the text is empty and
 * localization is ready, and it can remove itself after the first fill.
 */
using UnityEngine;
using TMPro;
using System;

public class RandomText : MonoBehaviour
{
    public string Key;
    public bool DestroyAfterSet;

    private TMP_Text selfText;

    void Awake()
    {
        Localization.TextResources.TextsUpdated.AddListener(SetHint);
        selfText = transform.GetComponent<TMP_Text>();
    }

    void SetHint()
    {
        string[] hints = Localization.TextResources.GetString(Key).Split(';');
        int R = Logic.Random(0, hints.Length);
        selfText.text = hints[R];
        // Destroy(this) removes only this component, so the chosen hint stays on the text.
        if (DestroyAfterSet) Destroy(this);
    }

    private void Update()
    {
        if (selfText.text.Length == 0 && Localization.TextResources.IsReady) SetHint();
    }
}
