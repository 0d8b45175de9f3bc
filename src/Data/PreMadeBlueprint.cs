/*
 * Keyed blueprint reference; AddToLibrary defaults to true and Key to null.
 */
using Newtonsoft.Json;

public class PreMadeBlueprint : BaseKeyData
{
    public string Key;
    public bool AddToLibrary = true;
}
