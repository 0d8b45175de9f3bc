/*
 * Attribute data that can be put on a field at most once and is inherited. The constructors set
 * only Path and CreateIfNotExist (from their permanent flag), leaving Type and ForceToGlobalSearch
 * to named arguments.
 */
using System;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class SceneBindAttribute : Attribute
{
    public Type Type;
    public string Path;
    public bool ForceToGlobalSearch;
    public bool CreateIfNotExist;

    public SceneBindAttribute()
    {
    }

    public SceneBindAttribute(string path)
    {
        Path = path;
    }

    public SceneBindAttribute(bool permanent)
    {
        CreateIfNotExist = permanent;
    }

    public SceneBindAttribute(string path, bool permanent)
    {
        Path = path;
        CreateIfNotExist = permanent;
    }
}
