/*
 * Tracks named boolean inputs as a pair: index 0 holds the state as of the last update, and index
 * 1 the current one. Within one update the first SetState for a key overwrites the current value,
 * and later calls OR into it, so any true wins. UpdateInput copies current into previous only for
 * keys not set since the last call, then clears the change set. A change therefore leaves
 * IsStateStart or IsStateEnd true until the following UpdateInput.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using System.Collections.Generic;


public class ObjectInput : ActiveComponent
{
    private Dictionary<string, bool[]> states = new Dictionary<string, bool[]>();
    private HashSet<string> changed = new HashSet<string>();


    protected void AddState(string keyName)
    {
        // Both slots start false; adding an existing key throws.
        states.Add(keyName, new bool[] { false, false });
    }

    protected void SetState(string keyName, bool state)
    {
        if (!changed.Contains(keyName))
        {
            states[keyName][1] = state;
            changed.Add(keyName);
        }
        else
        {
            states[keyName][1] |= state;
        }
    }


    protected bool IsStateStart(string keyName)
    {
        return !states[keyName][0] && states[keyName][1];
    }

    protected bool IsStateActive(string keyName)
    {
        return states[keyName][0] && states[keyName][1];
    }

    protected bool IsStateEnd(string keyName)
    {
        return states[keyName][0] && !states[keyName][1];
    }


    protected void UpdateInput()
    {
        foreach (string keyName in states.Keys)
        {
            if (!changed.Contains(keyName))
            {
                states[keyName][0] = states[keyName][1];
            }
        }

        changed.Clear();
    }


    public override void Init()
    {
        base.Init();
    }
}
