/*
 * Static helpers look up components and GameObjects in the loaded scene by tag, name, type or
 * slash-separated path, and can add a missing component. The FindOrCreate overloads search either
 * the whole scene or below a given transform. When nothing is found, they add the component to a
 * base object, by default a holder GameObject created on first use. GetObject splits a path into a
 * root found by name and a remainder resolved below that root. Most lookups return null when
 * nothing matches.
 */
using System;
using UnityEngine;

namespace Unity.Components.Scene
{
    public class Scene
    {
        const char PATH_SEPARATOR = '/';

        /// <summary>
        /// Backing field for the lazily created holder. Unity's overloaded null test also treats a
        /// destroyed holder as missing, so a new one is made on the next access.
        /// </summary>
        static GameObject _defaultComponentsBase;
        public static GameObject DefaultComponentsBase
        {
            get
            {
                if (_defaultComponentsBase == null)
                {
                    _defaultComponentsBase = new GameObject("__" + "DefaultComponentsBase" + "__");
                }
                return _defaultComponentsBase;
            }
            // Setting null makes the next read create a fresh holder.
            set { _defaultComponentsBase = value; }
        }

        /// <summary>
        /// Finds one GameObject with the tag and returns its T component. Returns null when no
        /// object has the tag or that object lacks T.
        /// </summary>
        public static T GetComponentByTag<T>(string tag) where T : MonoBehaviour
        {
            GameObject obj = GameObject.FindGameObjectWithTag(tag);
            if (obj)
            {
                return obj.GetComponent<T>();
            }
            else
            {
                return null;
            }
        }

        public static T GetComponentByName<T>(string name) where T : MonoBehaviour
        {
            GameObject obj = GameObject.Find(name);
            if (obj)
            {
                return obj.GetComponent<T>();
            }
            else
            {
                return null;
            }
        }

        public static GameObject FindByName(string name)
        {
            return GameObject.Find(name);
        }

        /// <summary>
        /// FindObjectOfType searches only active loaded objects and returns one match or null.
        /// </summary>
        public static T Find<T>() where T : Component
        {
            return UnityEngine.Object.FindObjectOfType<T>();
        }

        public static UnityEngine.Object Find(Type type)
        {
            return UnityEngine.Object.FindObjectOfType(type);
        }

        public static UnityEngine.Object Get(GameObject searchBase, Type type)
        {
            return searchBase.transform.GetComponentInChildren(type);
        }

        /// <summary>
        /// A null or destroyed searchBase falls back to a scene-wide search; otherwise
        /// GetComponentInChildren also checks searchBase itself.
        /// </summary>
        public static UnityEngine.Object Find(Type type, Transform searchBase)
        {
            if (!searchBase)
            {
                return Find(type);

            }
            else
            {
                return searchBase.GetComponentInChildren(type);
            }
        }

        public static T[] FindAll<T>() where T : Component
        {
            return UnityEngine.Object.FindObjectsOfType<T>();
        }

        public static T FindOrCreate<T>() where T : Component
        {
            return FindOrCreate<T>(DefaultComponentsBase);
        }

        public static UnityEngine.Object FindOrCreate(Type type)
        {
            return FindOrCreate(type, DefaultComponentsBase);
        }

        /// <summary>
        /// The central non-generic overload searches below searchBase, or the whole scene when
        /// searchBase is null. It adds a new component to baseObject only if the search fails, so
        /// with a null baseObject the result can be null.
        /// </summary>
        public static UnityEngine.Object FindOrCreate(Type type, GameObject baseObject, Transform searchBase)
        {
            UnityEngine.Object obj;

            if (searchBase == null)
            {
                obj = UnityEngine.Object.FindObjectOfType(type);
            }
            else
            {
                obj = searchBase.GetComponentInChildren(type);
            }

            if (obj == null && baseObject != null)
            {
                obj = baseObject.AddComponent(type);
            }

            return obj;
        }

        /// <summary>
        /// childName goes to Transform.Find, so it may be a slash path relative to parent, such as
        /// "Panel/Button".
        /// </summary>
        public static T FindInChildren<T>(Transform parent, string childName) where T : Component
        {
            if (parent != null)
            {
                Transform t = parent.Find(childName);
                if (t != null)
                {
                    return t.GetComponent<T>();
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the component to the shared holder when nothing is found below searchBase.
        /// </summary>
        public static UnityEngine.Object FindOrCreate(Type type, Transform searchBase)
        {
            return FindOrCreate(type, DefaultComponentsBase, searchBase);
        }

        public static UnityEngine.Object FindOrCreate(Type type, GameObject baseObject)
        {
            return FindOrCreate(type, baseObject, null);
        }

        /// <summary>
        /// Searches the whole scene, not baseObject. baseObject receives a new component only when
        /// no T exists anywhere.
        /// </summary>
        public static T FindOrCreate<T>(GameObject baseObject) where T : Component
        {
            T obj = UnityEngine.Object.FindObjectOfType<T>();

            if (obj == null)
            {
                if (baseObject != null)
                {
                    obj = baseObject.AddComponent<T>();
                }
            }
            return obj;
        }

        /// <summary>
        /// Returns a component by searching for it in the baseObject
        /// If it was not found, the component is added to the baseObject
        /// </summary>
        public static UnityEngine.Object GetOrCreate(GameObject baseObject, Type type)
        {
            UnityEngine.Object obj = baseObject.GetComponent(type);

            if (obj == null)
            {
                if (baseObject != null) obj = baseObject.AddComponent(type);
            }
            return obj;
        }

        public static T Get<T>(GameObject baseObject) where T : Component
        {
            return baseObject.GetComponent<T>();
        }

        public static T Create<T>(GameObject baseObject) where T : Component
        {
            return baseObject.AddComponent<T>();
        }

        /// <summary>
        /// Looks only on baseObject itself, not its children or the scene.
        /// </summary>
        public static T GetOrCreate<T>(GameObject baseObject) where T : Component
        {
            T obj = baseObject.GetComponent<T>();

            if (obj == null)
            {
                if (baseObject != null) obj = baseObject.AddComponent<T>();
            }
            return obj;
        }

        /// <summary>
        /// For example, "UI/Panel/Button" splits into UI, Panel and Button. GameObject.Find("UI")
        /// gives the root, and Join from index 1 with count 2 rebuilds "Panel/Button" for GetChild.
        /// A single segment such as "UI" returns the root's own T.
        /// </summary>
        public static T GetObject<T>(string path) where T : Component
        {
            if (string.IsNullOrEmpty(path)) return null;

            string[] split = path.Split(PATH_SEPARATOR);
            // GameObject.Find sees only active objects, so an inactive root yields null.
            GameObject root = GameObject.Find(split[0]);
            if (root != null)
            {
                if (split.Length > 1)
                    return GetChild<T>(root.transform, string.Join(PATH_SEPARATOR.ToString(), split, 1, split.Length - 1));
                else
                    return root.GetComponent<T>();
            }
            return null;
        }

        /// <summary>
        /// Returns null if parent is null, the path matches nothing, or the found object lacks T.
        /// </summary>
        public static T GetChild<T>(Transform parent, string path) where T : Component
        {
            if (parent == null) return null;

            Transform t = parent.Find(path);

            return t == null ? null : t.GetComponent<T>();
        }

        /// <summary>
        /// Non-generic twin of GetObject&lt;T&gt;, which splits the path the same way.
        /// </summary>
        public static UnityEngine.Object GetObject(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;

            string[] split = path.Split(PATH_SEPARATOR);
            GameObject root = GameObject.Find(split[0]);
            if (root != null)
            {
                if (split.Length > 1)
                    return GetChild(root.transform, string.Join(PATH_SEPARATOR.ToString(), split, 1, split.Length - 1), type);
                else
                    return root.GetComponent(type);
            }
            return null;
        }

        public static UnityEngine.Object GetChild(Transform parent, string path, Type type)
        {
            if (parent == null) return null;

            Transform t = parent.Find(path);

            return t == null ? null : t.GetComponent(type);
        }
    }
}
