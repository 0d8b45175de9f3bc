/*
 * A tile asset that draws its Sprite untinted and untransformed in every cell, whatever the cell's
 * position or neighbours.
 */
using UnityEngine;

namespace UnityEngine.Tilemaps
{
    [CreateAssetMenu(fileName = "New Virtual Tile", menuName = "Tiles/Virtual Tile")]
    [System.Serializable]
    public class VirtualTile : TileBase
    {
        public VirtualTileType Type;
        public Sprite Sprite;

        public override void GetTileData(Vector3Int location, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = Sprite;
            tileData.color = Color.white;
            tileData.transform = Matrix4x4.identity;
        }
    }

}
