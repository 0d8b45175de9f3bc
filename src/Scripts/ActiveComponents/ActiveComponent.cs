/*
 * Base for the game's components: static fields share the Model, Controller, StaticData, Sound and
 * Program, and each instance keeps its own init and enable flags. Init sets both flags before
 * calling OnInit. Disable acts only when the component is inited and enabled, so OnACDisabled runs
 * once per enable, while Enable calls OnACEnabled every time.
 */
using UnityEngine;

public class ActiveComponent : MonoBehaviour
{
    public static Model Model;
    public static Controller Controller;
    public static StaticData StaticData;
    public static Sound Sound;
    public static Program Program;

    public bool isInited;
    public bool acEnabled;

    /// <summary>
    /// Reflects Unity's own enabled and hierarchy state, separate from acEnabled.
    /// </summary>
    public bool isEnabled
    {
        get { return enabled && gameObject.activeInHierarchy; }
    }

    public virtual void Init()
    {
        isInited = true;
        acEnabled = true;
        OnInit();
    }

    protected virtual void OnInit()
    {
    }

    public void Enable()
    {
        acEnabled = true;
        OnACEnabled();
    }

    public virtual void Disable()
    {
        if (isInited && acEnabled)
        {
            acEnabled = false;
            OnACDisabled();
        }
    }

    protected virtual void OnACEnabled()
    {
    }

    protected virtual void OnACDisabled()
    {
    }

    protected virtual void Redraw()
    {
    }
}
