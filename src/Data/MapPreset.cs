/*
 * Keyed preset naming a map through MapKey, which defaults to empty.
 */
using Newtonsoft.Json;

public class MapPreset : BaseKeyData
{
    public string MapKey = string.Empty;
}
