/*
 * Map input base holding a tile pair; TileAccepted is false unless overridden.
 */
using UnityEngine;
using UnityEngine.EventSystems;


public class MapInput : ObjectInput
{
    public Pair<int, int> tile = new Pair<int, int>();
    public virtual bool TileAccepted() { return false; }
}
