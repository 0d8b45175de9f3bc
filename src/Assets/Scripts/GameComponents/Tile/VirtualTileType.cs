/*
 * Declares an enum with no members inside the UnityEngine.Tilemaps namespace.
 */
namespace UnityEngine.Tilemaps
{
    public enum VirtualTileType
    {
    }
}
