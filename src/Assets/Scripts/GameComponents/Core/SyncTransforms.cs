/*
 * Copies local position, rotation and scale from a source hierarchy onto this object's children,
 * pairing transforms by name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Components.Scene
{
    public class SyncTransforms : MonoBehaviour
    {
        [HideInInspector]
        public Transform Destionation;
        public Transform Source;
        public void Sync()
        {
            Destionation = this.transform;

            // Keyed by name, and the first transform with a name wins. Source itself goes in
            // first, so a source child sharing Source's name is ignored.
            Dictionary<string, Transform> sourceDict = new Dictionary<string, Transform>();

            if (!sourceDict.ContainsKey(Source.name))
                sourceDict.Add(Source.name, Source);
            foreach (var t in Source.GetChildren())
            {
                if (!sourceDict.ContainsKey(t.name))
                    sourceDict.Add(t.name, t);
            }

            // Only this object's children are updated, not the object itself, and children with no
            // namesake keep their values.
            foreach (var t in Destionation.GetChildren())
            {
                Sync(t, sourceDict);
            }
        }

        public void Sync(Transform dest, Dictionary<string, Transform> source)
        {
            if (dest != null)
            {
                if (source != null)
                {
                    if (source.TryGetValue(dest.name, out Transform s))
                    {
                        // Unity's vector and quaternion equality is approximate, so differences
                        // below its tolerance are not copied.
                        if (dest.localPosition != s.localPosition)
                            dest.localPosition = s.localPosition;
                        if (dest.localRotation != s.localRotation)
                            dest.localRotation = s.localRotation;
                        if (dest.localScale != s.localScale)
                            dest.localScale = s.localScale;
                    }
                }
            }
        }
    }
}
