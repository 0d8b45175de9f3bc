/*
 * Fills the fields of an object that carry SceneBindAttribute with Unity objects looked up through
 * Scene, and returns the non-null objects it assigned. For each attribute, a Path selects a
 * Transform, found globally or under bindingBase, whose GameObject supplies the object. Without a
 * Path, the object is found by type under bindingBase. The attribute's Type, when set, replaces
 * the field's declared type. Subclasses of SceneBindContainer have their fields bound when they
 * are constructed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Unity.Components.Scene;

public class SceneBindContainer
{
    public SceneBindContainer()
    {
        // GetType returns the derived type here, so subclass fields are bound before the subclass
        // constructor body runs.
        BindObjects(this);
    }

    public static SceneBindAttribute[] GetAttributes(FieldInfo info) => info.GetCustomAttributes(typeof(SceneBindAttribute), true) as SceneBindAttribute[]; 
    public static List<UnityEngine.Object> BindObjects(object o) => BindObjects(o, null);
    public static List<UnityEngine.Object> BindObjects(object o, Transform bindingBase)
    {
        // A null target gives null, not an empty list.
        if (o == null) return null;
        Type datatype = o.GetType();
        List<UnityEngine.Object> bindedObjects = new List<UnityEngine.Object>();

        // Private fields declared in base classes are not returned by this call.
        foreach (FieldInfo field in datatype.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // A field can carry several attributes; each one assigns the field in turn, so the
            // last one wins.
            foreach (var attr in GetAttributes(field))
            {
                UnityEngine.Object binded_object = null;

                Type bType = attr.Type;
                if (bType == null) bType = field.FieldType;

                if (!String.IsNullOrEmpty(attr.Path))
                {
                    Transform baseTransform;
                    if (bindingBase == null || attr.ForceToGlobalSearch)
                    {
                        baseTransform = Scene.GetObject(attr.Path, typeof(Transform)) as Transform;
                    }
                    else
                    {
                        baseTransform = Scene.GetChild(bindingBase, attr.Path, typeof(Transform)) as Transform;
                    }

                    // If the path is not found, the field keeps its current value and nothing is
                    // added.
                    if (baseTransform == null) continue;

                    GameObject targetObj = baseTransform.gameObject;
                    if (attr.CreateIfNotExist)
                    {
                        binded_object = Scene.GetOrCreate(targetObj, bType);
                    }
                    else
                    {
                        binded_object = Scene.Get(targetObj, bType);
                    }
                }
                else if (attr.CreateIfNotExist)
                {
                    binded_object = Scene.FindOrCreate(bType, bindingBase);
                }
                else 
                {
                    binded_object = Scene.Find(bType, bindingBase);
                }

                // A null result still clears the field, but only non-null values are added to the
                // list.
                field.SetValue(o, binded_object);
                UnityEngine.Object value = field.GetValue(o) as UnityEngine.Object;
                if (value != null) bindedObjects.Add(value);
            }
        }

        return bindedObjects;
    }
}
