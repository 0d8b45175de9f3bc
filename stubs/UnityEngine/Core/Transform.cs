// Stand-in for the Unity engine (headless): the Transform tree and RectTransform. Every object carries a
// RectTransform here, so UI and world objects share one kind of transform; positions are stored, not drawn.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        public Transform parent
        {
            get { return parentValue; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScaleValue = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) Headless.HierarchyActiveChanged(gameObject, nowActive);
        }

        static float Div(float a, float b) { return b == 0f ? a : a / b; }

        internal void CopyPose(Transform other)
        {
            localPositionValue = other.localPositionValue;
            localRotationValue = other.localRotationValue;
            localScaleValue = other.localScaleValue;
            if (this is RectTransform rt && other is RectTransform ort) rt.CopyRect(ort);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentValue != null) t = t.parentValue;
                return t;
            }
        }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index)
        {
            // A blank stand-in holds the children its prefab or scene object had: asked by index, they are made blank.
            while (gameObject.standIn && index >= children.Count && index < 64) GameObject.CreateStandIn("Child" + children.Count, this);
            return children[index];
        }

        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = t.children.FirstOrDefault(c => c.name == part && !c.gameObject.destroyed);
                if (next == null)
                {
                    // A dropdown builds its "Dropdown List" only while it is open, so that child is never a blank scene object;
                    // nor is a part that its prefab lacks.
                    if (!t.gameObject.standIn || (part == "Dropdown List" && t.gameObject.TryGetComponent(out TMPro.TMP_Dropdown _)) || t.gameObject.Lacks(part)) return null;
                    next = GameObject.CreateStandIn(part, t).transform;
                }
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                if (t == other) return true;
            }
            return false;
        }

        public void DetachChildren()
        {
            foreach (Transform c in children.ToArray()) c.SetParent(null, true);
        }

        public int GetSiblingIndex() { return parentValue != null ? parentValue.children.IndexOf(this) : 0; }

        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            List<Transform> list = parentValue.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRotationValue.eulerAngles; }
            set { localRotationValue = Quaternion.Euler(value); }
        }

        public Quaternion rotation
        {
            get { return parentValue != null ? parentValue.rotation * localRotationValue : localRotationValue; }
            set { localRotationValue = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScaleValue;
                for (Transform t = parentValue; t != null; t = t.parentValue) s = Vector3.Scale(s, t.localScaleValue);
                return s;
            }
        }

        public Vector3 position
        {
            get { return parentValue != null ? parentValue.TransformPoint(localPositionValue) : localPositionValue; }
            set { localPositionValue = parentValue != null ? parentValue.InverseTransformPoint(value) : value; }
        }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        /// <summary>
        /// Unity's Translate(Vector3) moves the object along its own axes in world space, while
        /// this stub adds the vector straight to localPosition and ignores this object's rotation
        /// and its parents' rotation and scale.
        /// </summary>
        public void Translate(Vector3 translation) { localPositionValue += translation; }

        public void Rotate(Vector3 eulers) { localRotationValue = localRotationValue * Quaternion.Euler(eulers); }

        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        internal void CopyRect(RectTransform o)
        {
            anchorMin = o.anchorMin;
            anchorMax = o.anchorMax;
            pivot = o.pivot;
            sizeDelta = o.sizeDelta;
        }

        /// <summary>
        /// Here anchoredPosition is just the x and y of localPosition. In Unity it is measured from
        /// the anchor reference point in the parent's rect, so the two agree only when that point
        /// lies at the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get { return localPosition; }
            set { localPosition = value; }
        }

        /// <summary>
        /// The size comes from sizeDelta alone. Unity adds the parent's size times (anchorMax -
        /// anchorMin), so stretched anchors give a larger rect there. Example: pivot (0.5, 0.5) and
        /// sizeDelta (100, 100) give x -50, y -50, width 100, height 100.
        /// </summary>
        public Rect rect
        {
            get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        /// <summary>
        /// Unity sets sizeDelta to size minus the parent's size times the anchor spread on that
        /// axis. This stub writes size straight into sizeDelta.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size;
            else s.y = size;
            sizeDelta = s;
        }

        /// <summary>
        /// Unity recomputes the rect here, but this body is empty. Nothing in this stub is derived
        /// from parents or anchors, so there is nothing to refresh.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
