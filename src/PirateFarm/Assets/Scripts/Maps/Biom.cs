/// <summary>
/// Data record of a biome kind, derived from BaseKeyData, carrying a TerritoryAttachmentWeight; the
/// constants name the biome keys. Where Logic.LOCATION_NAMES defines the same name, the string
/// value is equal. This set adds RICH_OCEAN, UNDERGROUND_OCEAN, LAVA_OCEAN, WOOD_OCEAN,
/// WOOD_OCEAN_LAVA, DESERT_RICH_OCEAN and IMPASSABLE, which LOCATION_NAMES lacks.
/// </summary>
public class Biom : BaseKeyData
{
    public const string GROUND = "GROUND";
    public const string RICH_GROUND = "RICH_GROUND";
    public const string UNDERGROUND = "UNDERGROUND";
    public const string OCEAN = "OCEAN";
    public const string RICH_OCEAN = "RICH_OCEAN";
    public const string UNDERGROUND_OCEAN = "UNDERGROUND_OCEAN";
    public const string LAVA_OCEAN = "LAVA_OCEAN";
    public const string WOOD_OCEAN = "WOOD_OCEAN";
    public const string WOOD_OCEAN_LAVA = "WOOD_OCEAN_LAVA";
    public const string IMPASSABLE = "IMPASSABLE";
    public const string ARCTIC_GROUND = "ARCTIC_GROUND";
    public const string ARCTIC_UNDERGROUND = "ARCTIC_UNDERGROUND";
    public const string ARCTIC_OCEAN = "ARCTIC_OCEAN";
    public const string ARCTIC_RICH_OCEAN = "ARCTIC_RICH_OCEAN";
    public const string DESERT_GROUND = "DESERT_GROUND";
    public const string DESERT_RICH_GROUND = "DESERT_RICH_GROUND";
    public const string DESERT_UNDERGROUND = "DESERT_UNDERGROUND";
    public const string DESERT_OCEAN = "DESERT_OCEAN";
    public const string DESERT_RICH_OCEAN = "DESERT_RICH_OCEAN";

    public int TerritoryAttachmentWeight;
}
