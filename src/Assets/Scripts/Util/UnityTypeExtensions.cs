/*
 * Extension helpers on lists, strings and Vector3Int. They cover shuffling and picking list items,
 * a string hash that does not change between processes, and thin forwards to text, sprite and
 * color lookups. They also cover integer grid transforms: swapping x and y, mirroring within a
 * scheme of a given size, and quarter-turn rotation about a pivot.
 */
using System;
using System.Collections.Generic;
using Localization;
using UnityEngine;

public static class UnityTypeExtensions
{
    public static void Shuffle<T>(this IList<T> list)
    {
        // Seeds a fresh generator from Unity's random state, so the resulting order follows
        // UnityEngine.Random seeding.
        Shuffle(list, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
    }

    public static void Shuffle<T>(this IList<T> list, System.Random rng)
    {
        // Fisher–Yates from the end: each slot i swaps with a random index in 0..i, so with the
        // same seeded generator the same order comes out.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            T tmp = list[i];
            list[i] = list[j];
            list[j] = tmp;
        }
    }

    public static T GetRandomItem<T>(this IList<T> list)
    {
        // Range's int overload excludes the max, giving an index in 0..Count-1; an empty list
        // throws.
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    public static T LastItem<T>(this IList<T> list)
    {
        return list[list.Count - 1];
    }

    public static bool TryAdd<T>(this List<T> list, T item)
    {
        if (list.Contains(item))
            return false;
        list.Add(item);
        return true;
    }

    public static T Clone<T>(this T obj)
    {
        return Logic.Clone<T>(obj);
    }

    // A hash that is the same in every run, so that a map key always makes the same world (string.GetHashCode changes per process).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint hash = 2166136261;
            // A null string throws here. unchecked lets the multiply wrap instead of raising an
            // overflow.
            foreach (char c in s)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public static bool IsEmpty(this string s)
    {
        return string.IsNullOrEmpty(s);
    }

    public static string GetString(this string key)
    {
        return TextResources.GetString(key);
    }

    public static Sprite GetSprite(this string path)
    {
        return Logic.GetSprite(path);
    }

    public static Color GetUIColorAsNormalizaedFloat(this string keyName)
    {
        return Logic.GetUIColorAsNormalizaedFloat(keyName);
    }

    public static Vector3Int Transponse(this Vector3Int v)
    {
        return new Vector3Int(v.y, v.x, v.z);
    }

    // A blueprint scheme keeps its tiles around its middle: from -size / 2 (+1 when size is even) to size / 2.
    public static Vector3Int MirrorX(this Vector3Int v, int size)
    {
        // Size 4 spans -1..2, so x maps to 1 - x: -1 becomes 2 and 2 becomes -1. Size 3 spans
        // -1..1, and x maps to -x.
        return new Vector3Int((size % 2 == 0 ? 1 : 0) - v.x, v.y, v.z);
    }

    public static Vector3Int MirrorY(this Vector3Int v, int size)
    {
        return new Vector3Int(v.x, (size % 2 == 0 ? 1 : 0) - v.y, v.z);
    }

    public static bool IsEqual(this Vector3Int a, Vector3Int b)
    {
        return a.x == b.x && a.y == b.y && a.z == b.z;
    }

    public static bool IsNotEqual(this Vector3Int a, Vector3Int b)
    {
        return !a.IsEqual(b);
    }

    public static Vector3 ToVector3(this Vector3Int v)
    {
        return new Vector3(v.x, v.y, v.z);
    }

    public static Vector3Int RotateAroundPivot(this Vector3Int v, Vector3Int pivot, int angle)
    {
        Vector3Int d = v - pivot;
        // Normalizes the angle to 0..3 quarter turns, so -1 acts as 3. Each turn maps (x, y) to
        // (-y, x) around the pivot; for example, (2, 0) around the origin with angle 1 gives (0,
        // 2).
        for (int i = 0; i < ((angle % 4) + 4) % 4; i++)
            d = new Vector3Int(-d.y, d.x, d.z);
        return pivot + d;
    }
}
