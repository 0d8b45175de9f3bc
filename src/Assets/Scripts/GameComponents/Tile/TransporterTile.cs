/*
 * A tile asset that draws the first sprite of m_Sprites without rotation in every cell, and
 * refreshes neighbouring cells holding the same asset when one changes.
 */
using UnityEngine;

namespace UnityEngine.Tilemaps
{

    [CreateAssetMenu(fileName = "New Transporter Tile", menuName = "Tiles/Transporter Tile")]
    [System.Serializable]
    public class TransporterTile : TileBase
    {
        public Sprite[] m_Sprites;
        public Sprite m_Preview;

        /// <summary>
        /// Walks the 3×3 block around location, centre included. For example, a change at (4,2,0)
        /// refreshes the cells from x 3 to 5 and y 1 to 3 on layer 0 that hold this asset.
        /// </summary>
        public override void RefreshTile(Vector3Int location, ITilemap tilemap)
        {
            for (int yd = -1; yd <= 1; yd++)
            {
                for (int xd = -1; xd <= 1; xd++)
                {
                    Vector3Int position = new Vector3Int(location.x + xd, location.y + yd, location.z);
                    if (HasTransporterTile(tilemap, position))
                        tilemap.RefreshTile(position);
                }
            }
        }

        public override void GetTileData(Vector3Int location, ITilemap tilemap, ref TileData tileData)
        {
            // Requires m_Sprites to have at least one entry, or the index throws.
            tileData.sprite = m_Sprites[0];
            tileData.transform = Matrix4x4.identity;
        }

        private bool HasTransporterTile(ITilemap tilemap, Vector3Int position)
        {
            // Compares against this asset instance, so cells painted with another TransporterTile
            // asset don't count.
            return tilemap.GetTile<TransporterTile>(position) == this;
        }

        private int GetIndex(byte mask)
        {
            switch (mask)
            {
                case 0: return 0;
                case 3:
                case 6:
                case 9:
                case 12: return 1;
                case 1:
                case 2:
                case 4:
                case 5:
                case 8:
                case 10: return 2;
                case 7:
                case 11:
                case 13:
                case 14: return 1;
                case 15: return 1;
            }

            return -1;
        }

        private Quaternion GetRotation(byte mask)
        {
            switch (mask)
            {
                case 2:
                case 7:
                case 8:
                case 9:
                case 10: return Quaternion.identity;
                case 3:
                case 14: return Quaternion.Euler(0f, 0f, -90f);
                case 6:
                case 13: return Quaternion.Euler(0f, 0f, -180f);
            }
            return Quaternion.identity;
        }
    }
}
