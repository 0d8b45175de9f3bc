/*
 * Small Unity helpers. One clones a UI object under the same parent. Another builds a Vector3Int
 * from the first two ints of an array, with z set to 0; an array shorter than two throws. The last
 * copies a transform's direct children into a new list.
 */
using System.Collections.Generic;
using UnityEngine;

public static class UnityUtils
{
    public static GameObject CloneUIElement(this GameObject prototype)
    {
        return Object.Instantiate(prototype, prototype.transform.parent);
    }

    public static Vector3Int Vector3IntFrom2DIntArray(int[] coordinates)
    {
        return new Vector3Int(coordinates[0], coordinates[1], 0);
    }

    public static List<Transform> GetChildren(this Transform transform)
    {
        List<Transform> children = new List<Transform>();
        foreach (Transform child in transform)
            children.Add(child);
        return children;
    }
}
