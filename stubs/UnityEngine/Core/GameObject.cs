// Stand-in for the Unity engine (headless): GameObject, its components, activation and the scene lookups.
// A scene object that the game looks up by a name or path that no one made is created blank ("stand-in"),
// and GetComponent/GetComponentInChildren on such an object add the concrete component asked for:
// that stands in for the scene and prefab files, which are not part of the scripts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// GameObject keeps every non-asset instance in a static live list and owns its components in
    /// order, with its transform first. It answers activation and component lookups by walking the
    /// transform tree up or down. Activation changes, additions and destruction call into Headless
    /// so that MonoBehaviours get their messages. Cloning first copies the object tree, recording
    /// old-to-new pairs in a map, and then copies fields, so that references inside the tree point
    /// at the copies.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        internal bool standIn;
        internal bool isAsset;
        internal HashSet<string> lackedParts;
        bool activeSelfValue = true;
        readonly Transform transformValue;

        /// <summary>
        /// Any string is taken as a tag here, unlike Unity, which throws for a tag that is not
        /// defined in its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool asset)
        {
            isAsset = asset;
            this.name = name;
            // Each object gets a RectTransform here, where Unity gives a plain Transform to
            // objects that are not UI.
            transformValue = new RectTransform();
            transformValue.AttachTo(this);
            components.Add(transformValue);
            if (!asset) live.Add(this);
        }

        internal static GameObject CreateStandIn(string name, Transform parent)
        {
            var go = new GameObject(name, parent != null && parent.gameObject.isAsset);
            go.standIn = true;
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public Transform transform { get { return transformValue; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return activeSelfValue; } }

        public bool activeInHierarchy
        {
            get
            {
                if (isAsset || destroyed) return false;
                for (Transform t = transformValue; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfValue) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            bool now = activeInHierarchy;
            if (was != now) Headless.HierarchyActiveChanged(this, now);
        }

        public bool CompareTag(string other) { return tag == other; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == null) return null;
            if (type == typeof(Transform) || type == typeof(RectTransform)) return transformValue;
            var c = (Component)Activator.CreateInstance(type);
            c.AttachTo(this);
            components.Add(c);
            if (!isAsset) Headless.ComponentAdded(c);
            return c;
        }

        static readonly Dictionary<Type, Type> concreteStandIns = new Dictionary<Type, Type>
        {
            { typeof(TMPro.TMP_Text), typeof(TMPro.TextMeshProUGUI) },
            { typeof(UI.Graphic), typeof(UI.Image) }
        };

        bool CanStandIn(ref Type type)
        {
            if (concreteStandIns.TryGetValue(type, out Type concrete)) type = concrete;
            return typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface && !type.ContainsGenericParameters && !Lacks(":" + type.Name);
        }

        /// <summary>Whether the placeholder prefab this blank object is part of lacks the part at that path from here
        /// (a child "A/B" or a component ":Type"), as Prefabs.json tells for the parts the code treats as optional.</summary>
        internal bool Lacks(string path)
        {
            for (GameObject g = this; g != null; g = g.transform.parent != null ? g.transform.parent.gameObject : null)
            {
                if (g.lackedParts != null) return g.lackedParts.Contains(path);
                path = g.name + (path[0] == ':' ? "" : "/") + path;
            }
            return false;
        }

        Component FindOwn(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            Component c = FindOwn(type);
            if (c == null && standIn && CanStandIn(ref type)) c = AddStandInComponent(type);
            return c;
        }

        /// <summary>A component the prefab or scene object held; its sprite renderer shows a blank sprite, as one drawn there would.</summary>
        Component AddStandInComponent(Type type)
        {
            Component c = AddComponent(type);
            if (c is SpriteRenderer renderer) renderer.sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            return c;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = (T)(object)FindOwn(typeof(T));
            return component != null;
        }

        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T), false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component c = SearchDown(type, includeInactive);
            if (c == null && standIn)
            {
                c = SearchDown(type, true);
                if (c == null && CanStandIn(ref type)) c = AddStandInComponent(type);
            }
            return c;
        }

        Component SearchDown(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy && !isAsset) return null;
            Component own = FindOwn(type);
            if (own != null) return own;
            foreach (Transform child in transformValue.children)
            {
                if (!includeInactive && !child.gameObject.activeSelf) continue;
                Component c = child.gameObject.SearchDown(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectDown(found, includeInactive, true);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectDown(result, includeInactive, true);
        }

        void CollectDown<T>(List<T> found, bool includeInactive, bool top)
        {
            if (!includeInactive && (top ? !activeInHierarchy : !activeSelf)) return;
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T t) found.Add(t);
            }
            foreach (Transform child in transformValue.children) child.gameObject.CollectDown(found, includeInactive, false);
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        public Component GetComponentInParent(Type type)
        {
            // Inactive objects on the way up are searched too, unlike Unity's
            // GetComponentInParent, which by default finds only components on active objects.
            for (Transform t = transformValue; t != null; t = t.parent)
            {
                Component c = t.gameObject.FindOwn(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (Transform t = transformValue; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        internal static IEnumerable<GameObject> Roots()
        {
            return live.Where(g => !g.destroyed && g.transform.parent == null);
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.Trim('/').Split('/');
            // Unlike Unity's Find, which returns only active objects, this returns an inactive
            // root with the name when no active root has it.
            GameObject root = Roots().FirstOrDefault(g => g.name == parts[0] && g.activeInHierarchy)
                              ?? Roots().FirstOrDefault(g => g.name == parts[0]);
            if (parts.Length == 1 && root == null)
            {
                root = live.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy)
                       ?? live.FirstOrDefault(g => !g.destroyed && g.name == name);
            }
            if (root == null) root = CreateStandIn(parts[0], null);
            if (parts.Length == 1) return root;
            Transform found = root.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
            return found != null ? found.gameObject : null;
        }

        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }

        /// <summary>
        /// A tag that is not defined simply matches nothing here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            return live.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.tag == tag);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return live.Where(g => !g.destroyed && g.activeInHierarchy && g.tag == tag).ToArray();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map, Transform parent, bool worldPositionStays)
        {
            GameObject copy = CopyObjects(map, parent == null || !parent.gameObject.isAsset ? false : true);
            foreach (var pair in map)
            {
                if (pair.Value is Component c && !(c is Transform)) Headless.CopyFields((Component)pair.Key, c, map);
            }
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            else copy.transform.CopyPose(transform);
            copy.name = name + "(Clone)";
            if (copy.activeInHierarchy) Headless.HierarchyActiveChanged(copy, true);
            return copy;
        }

        GameObject CopyObjects(Dictionary<Object, Object> map, bool asAsset)
        {
            var copy = new GameObject(name, asAsset);
            copy.standIn = standIn;
            copy.lackedParts = lackedParts;
            copy.tag = tag;
            copy.layer = layer;
            copy.activeSelfValue = activeSelfValue;
            map[this] = copy;
            map[transformValue] = copy.transformValue;
            copy.transformValue.CopyPose(transformValue);
            foreach (Component c in components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType());
                nc.AttachTo(copy);
                copy.components.Add(nc);
                map[c] = nc;
                if (!asAsset) Headless.ComponentAdded(nc, false);
            }
            foreach (Transform child in transformValue.children)
            {
                if (child.gameObject.destroyed) continue;
                GameObject cc = child.gameObject.CopyObjects(map, asAsset);
                cc.transform.SetParent(copy.transformValue, false);
                cc.transform.CopyPose(child);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Headless.HierarchyActiveChanged(this, false);
            Transform parent = transformValue.parent;
            DestroySubtree();
            if (parent != null) parent.children.Remove(transformValue);
        }

        void DestroySubtree()
        {
            destroyed = true;
            foreach (Transform child in transformValue.children.ToArray()) child.gameObject.DestroySubtree();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            live.Remove(this);
        }
    }
}
