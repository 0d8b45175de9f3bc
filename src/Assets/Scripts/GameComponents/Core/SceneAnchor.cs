/*
 * Reparents objects by name: in FindParent mode this object moves under the anchor, and in
 * FindChild mode the anchor moves under this object. Shift chooses whether the moved transform
 * keeps its world pose, snaps to the new parent's origin, or reuses its old world pose as a local
 * offset. A flag makes Attach and Dettach each act once until the other undoes it. The static
 * helpers attach every unanchored instance and later detach that same list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Components.Scene
{
    public class SceneAnchor : MonoBehaviour
    {
        public enum AnchorType
        {
            FindParent = 0,
            FindChild = 1,
        }

        public enum TransformShift
        {
            AsIsGlobal = 0,
            LocalZero = 1,
            GlobalAsLocalShift = 2,
        }

        public bool AttachOnAwake;
        public bool IsPersistent;

        public TransformShift Shift;
        public Transform Anchor;
        public string AnchorName;
        public AnchorType Type;

        /// <summary>
        /// Set only by Attach and cleared only by Dettach. It is also set when the object was
        /// already parented, so Dettach still unparents it.
        /// </summary>
        [HideInInspector]
        private bool _isAnchored;

        public bool IsAnchored
        {
            get { return _isAnchored; }
        }

        void Awake()
        {
            if (AttachOnAwake)
            {
                Attach();
            }
        }

        /// <summary>
        /// An assigned Anchor is used as is. Otherwise the object is looked up by AnchorName and
        /// cached in Anchor, and the method returns false when no active object has that name.
        /// </summary>
        bool TryToFindAnchor()
        {
            if (Anchor == null)
            {
                GameObject go = Scene.FindByName(AnchorName);
                if (go == null || go.transform == null)
                {
                    return false;
                }
                Anchor = go.transform;
            }
            return true;
        }
        public void Attach()
        {
            // AnchorName must be set even when Anchor is assigned directly, or nothing happens.
            if (!string.IsNullOrEmpty(AnchorName) && !_isAnchored)
            {
                if (TryToFindAnchor())
                {
                    if (Type == AnchorType.FindParent)
                    {
                        if (transform.parent != Anchor)
                        {
                            Vector3 pos = transform.position;
                            Quaternion rot = transform.rotation;

                            RectTransform rt = gameObject.GetComponent<RectTransform>();
                            // SetParent keeps the world pose; the Shift branches below overwrite
                            // it, while AsIsGlobal leaves it as is.
                            transform.SetParent(Anchor, true);
                            if (Shift == TransformShift.LocalZero)
                            {
                                transform.localPosition = Vector3.zero;
                                transform.localRotation = Quaternion.identity;
                            }
                            else if (Shift == TransformShift.GlobalAsLocalShift)
                            {
                                // Old world values become local ones. For example, an object at
                                // world (5,0,0) under an unrotated, unscaled anchor at (10,0,0)
                                // ends at local (5,0,0), which is world (15,0,0).
                                transform.localPosition = pos;
                                transform.localRotation = rot;
                            }
                        }
                    }
                    else if (Type == AnchorType.FindChild)
                    {
                        if (Anchor.parent != transform)
                        {
                            Vector3 pos = Anchor.position;
                            Quaternion rot = Anchor.rotation;
                            Anchor.SetParent(transform, true);
                            if (Shift == TransformShift.LocalZero)
                            {
                                Anchor.localPosition = Vector3.zero;
                                Anchor.localRotation = Quaternion.identity;
                            }
                            else if (Shift == TransformShift.GlobalAsLocalShift)
                            {
                                Anchor.localPosition = pos;
                                Anchor.localRotation = rot;
                            }
                        }
                    }
                    _isAnchored = true;
                }
            }
        }

        /// <summary>
        /// Blocked in play mode for persistent anchors, but still runs in the editor.
        /// </summary>
        public void Dettach()
        {
            if (Application.isPlaying && IsPersistent)
                return;

            if (!string.IsNullOrEmpty(AnchorName) && _isAnchored)
            {
                if (TryToFindAnchor())
                {
                    if (Type == AnchorType.FindParent)
                    {
                        Vector3 lp = transform.localPosition;
                        Quaternion lr = transform.localRotation;
                        // After unparenting, local and world coordinates coincide, so the saved
                        // local pose becomes the world pose. With GlobalAsLocalShift the earlier
                        // example returns to world (5,0,0); with LocalZero it lands at the world
                        // origin. The object goes to the scene root.
                        transform.SetParent(null);
                        if (Shift != TransformShift.AsIsGlobal)
                        {
                            transform.localPosition = lp;
                            transform.localRotation = lr;
                        }
                    }
                    else if (Type == AnchorType.FindChild)
                    {
                        Vector3 lp = Anchor.localPosition;
                        Quaternion lr = Anchor.localRotation;
                        Anchor.SetParent(null);
                        if (Shift != TransformShift.AsIsGlobal)
                        {
                            Anchor.localPosition = lp;
                            Anchor.localRotation = lr;
                        }
                    }
                    _isAnchored = false;
                }
            }
        }

        /// <summary>
        /// Returns only the anchors attached by this call, so DettachAnchors on the list undoes
        /// exactly these moves. Inactive anchors are not found.
        /// </summary>
        public static List<SceneAnchor> AttachAnchors()
        {
            List<SceneAnchor> anchored = new List<SceneAnchor>();
            SceneAnchor[] anchors = Scene.FindAll<SceneAnchor>();
            foreach (var anchor in anchors)
            {
                if (!anchor.IsAnchored)
                {
                    anchor.Attach();
                    if (anchor.IsAnchored)
                    {
                        anchored.Add(anchor);
                    }
                }
            }
            return anchored;
        }

        public static void DettachAnchors(List<SceneAnchor> l)
        {
            foreach (var anchor in l)
            {
                anchor.Dettach();
            }
        }
        public static void DettachAndDeleteAnchors(List<SceneAnchor> l)
        {
            foreach (var anchor in l)
            {
                anchor.Dettach();
                // In FindChild mode, detaching first moves the anchor out before this object is
                // destroyed at the end of the frame.
                Destroy(anchor.gameObject);
            }
        }
    }
}
