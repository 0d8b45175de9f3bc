/*
 * Turns a hex colour string such as "#RRGGBB" or "#RRGGBBAA" into a Unity Color, falling back to
 * white on any malformed value.
 */
using System.Globalization;
using UnityEngine;

public class UIColor : BaseKeyData
{
    public string hex = "#ffffff";

    public Color AsNormalizedFloat()
    {
        string digits = hex == null ? string.Empty : hex.Trim().TrimStart('#');
        if (digits.Length != 6 && digits.Length != 8)
        {
            return Color.white;
        }
        float r = Channel(digits, 0);
        float g = Channel(digits, 2);
        float b = Channel(digits, 4);
        // For example, "#FF8000" gives r = 1, g = 128/255 ≈ 0.502, b = 0 and alpha 1, since six
        // digits carry no alpha pair.
        float a = digits.Length == 8 ? Channel(digits, 6) : 1f;
        if (r < 0f || g < 0f || b < 0f || a < 0f)
        {
            return Color.white;
        }
        return new Color(r, g, b, a);
    }

    static float Channel(string digits, int start)
    {
        int value;
        if (!int.TryParse(digits.Substring(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
        {
            return -1f;
        }
        return value / 255f;
    }
}
