/*
 * A keyed record holding string-to-float values, empty unless loaded.
 */
using System.Collections.Generic;

public class BannerPart : BaseKeyData
{
    public Dictionary<string, float> ValuesCats = new Dictionary<string, float>();
}
