/*
 * A process-wide table of localized strings. UpdateTexts copies ActiveComponent.StaticData.Texts
 * into it, sets IsReady and raises TextsUpdated; ClearTexts empties the table and clears IsReady.
 * Lookups return the key itself when no text exists.
 */
using System.Collections.Generic;
using Unity.Components.Events;

namespace Localization
{
    public static class TextResources
    {
        static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        public static WeakEvent TextsUpdated = new WeakEvent();

        public static bool IsReady { get; private set; }

        public static string GetString(string key)
        {
            string text;
            if (key == null)
                return string.Empty;
            if (texts.TryGetValue(key, out text))
                return text;
            // A missing key returns the key, so an absent translation shows as its raw key; a null
            // key gives an empty string.
            return key;
        }

        public static string GetString(string key, bool oneLine)
        {
            string text = GetString(key);
            // Drops carriage returns and turns newlines into spaces: "a\r\nb" becomes "a b".
            return oneLine && text != null ? text.Replace("\r", "").Replace('\n', ' ') : text;
        }

        public static bool IsKeyExists(string key)
        {
            return key != null && texts.ContainsKey(key);
        }

        public static void ClearTexts()
        {
            texts.Clear();
            IsReady = false;
        }

        public static void UpdateTexts()
        {
            // Merges without clearing, so keys from an earlier language stay unless ClearTexts
            // runs first.
            foreach (KeyValuePair<string, string> text in ActiveComponent.StaticData.Texts)
                texts[text.Key] = text.Value;
            IsReady = true;
            // Raised after IsReady is set, so listeners already see the table as ready.
            TextsUpdated.Invoke();
        }
    }
}
