/*
 * Keeps named groups of key bindings, each group name mapping to an array of KeyCodes, and lets
 * callers read, rebind, fill in defaults and remap them. A new instance starts with an empty Keys
 * dictionary, so Init must run before ChangeKeyCode, which indexes Keys directly, can find any
 * group. Init only adds groups that are absent, so running it over bindings that are already
 * stored never overwrites them. TryToUpdate builds a fresh defaulted instance and appends default
 * codes past each stored group's length. QwertyToAzerty rewrites codes in place through the QToA
 * table, and ChangeKeyCode raises TextResources.TextsUpdated after a successful rebind.
 */
using System.Collections.Generic;
using System.Linq;
using Localization;
using UnityEngine;

public class InputController
{
    public bool RunToggle;
    /// <summary>
    /// Maps a group name to its bound codes. A group may hold several alternatives, and the same
    /// code may appear in more than one group, for example LeftShift in both MOVE_SPEED and
    /// KEYS_ROTATE_LEFT.
    /// </summary>
    public Dictionary<string, KeyCode[]> Keys;

    /// <summary>
    /// Swap table read by QwertyToAzerty and filled in the constructor with Q↔A and W↔Z. Codes that
    /// are not in it are left unchanged.
    /// </summary>
    private Dictionary<KeyCode, KeyCode> QToA;

    /// <summary>
    /// Returns an empty array for an unknown group instead of throwing. For a known group it
    /// returns the stored array itself, so writing into the result changes the binding.
    /// </summary>
    public KeyCode[] GetControls(string key)
    {
        if (!Keys.ContainsKey(key))
        {
            return new KeyCode[0];
        }
        return Keys[key];
    }

    /// <summary>
    /// Replaces the first occurrence of from in the group's array, in place. The group must exist,
    /// because Keys[group] throws KeyNotFoundException otherwise. If from is not in the array,
    /// nothing changes and no event fires.
    /// </summary>
    public void ChangeKeyCode(string group, KeyCode from, KeyCode to)
    {
        int index = 0;
        bool success = false;
        foreach (KeyCode key in Keys[group])
        {
            if (key == from)
            {
                success = true;
                Keys[group][index] = to;
                // Stopping at the first match means that in a group holding a code twice, for
                // example [I, I], only the first slot is rebound.
                break;
            }
            index++;
        }
        if (success)
        {
            // Raised only when a slot was actually replaced.
            TextResources.TextsUpdated.Invoke();
        }
    }

    /// <summary>
    /// Merges the defaults into the current bindings without overwriting any of them. A group that
    /// exists only in the defaults is added. A stored group that is shorter than its default
    /// receives the default codes from its own length onward. Example: stored KEYS_INVENTORY is
    /// [Tab], length 1, and the default is [E, I], so index 1 is appended and the result is [Tab,
    /// I]. Groups found only in the stored set are kept. The appended codes come straight from
    /// Init, before any QwertyToAzerty mapping.
    /// </summary>
    public void TryToUpdate()
    {
        InputController newInputController = new InputController();
        newInputController.Init();
        foreach (KeyValuePair<string, KeyCode[]> keyValuePair in newInputController.Keys)
        {
            if (!Keys.ContainsKey(keyValuePair.Key))
            {
                // This empty placeholder makes the length check below append every default code
                // for the new group.
                Keys.Add(keyValuePair.Key, new KeyCode[0]);
            }
            if (Keys[keyValuePair.Key].Length < keyValuePair.Value.Length)
            {
                List<KeyCode> list = new List<KeyCode>(Keys[keyValuePair.Key]);
                // Starts at the stored length, so only the positions the stored array lacks are
                // taken. Existing codes at lower indices are never compared or replaced.
                for (int i = Keys[keyValuePair.Key].Length; i < keyValuePair.Value.Length; i++)
                {
                    list.Add(keyValuePair.Value[i]);
                }
                Keys[keyValuePair.Key] = list.ToArray();
            }
        }
    }

    /// <summary>
    /// Fills in the default bindings group by group, but only where a group is missing. A group
    /// that is already stored keeps its codes, even if its array is empty. Keys must be non-null,
    /// which the constructor guarantees. Several defaults share a code: C for KEYS_CRAFTING and
    /// KEYS_COPY, V for KEYS_PASTE and KEYS_PIPETTE_MOVE, S for MOVE_DOWN and KEYS_SAVE, and
    /// LeftShift/RightShift for MOVE_SPEED and KEYS_ROTATE_LEFT.
    /// </summary>
    public void Init()
    {
        if (!Keys.ContainsKey("MOVE_UP"))
        {
            Keys.Add("MOVE_UP", new KeyCode[]
            {
                KeyCode.W,
                KeyCode.UpArrow
            });
        }
        if (!Keys.ContainsKey("MOVE_DOWN"))
        {
            Keys.Add("MOVE_DOWN", new KeyCode[]
            {
                KeyCode.S,
                KeyCode.DownArrow
            });
        }
        if (!Keys.ContainsKey("MOVE_LEFT"))
        {
            Keys.Add("MOVE_LEFT", new KeyCode[]
            {
                KeyCode.A,
                KeyCode.LeftArrow
            });
        }
        if (!Keys.ContainsKey("MOVE_RIGHT"))
        {
            Keys.Add("MOVE_RIGHT", new KeyCode[]
            {
                KeyCode.D,
                KeyCode.RightArrow
            });
        }
        if (!Keys.ContainsKey("MOVE_SPEED"))
        {
            Keys.Add("MOVE_SPEED", new KeyCode[]
            {
                KeyCode.LeftShift,
                KeyCode.RightShift
            });
        }
        if (!Keys.ContainsKey("KEYS_INVENTORY"))
        {
            Keys.Add("KEYS_INVENTORY", new KeyCode[]
            {
                KeyCode.E,
                KeyCode.I
            });
        }
        if (!Keys.ContainsKey("KEYS_AIRSHIP"))
        {
            Keys.Add("KEYS_AIRSHIP", new KeyCode[]
            {
                KeyCode.X
            });
        }
        if (!Keys.ContainsKey("KEYS_CRAFTING"))
        {
            Keys.Add("KEYS_CRAFTING", new KeyCode[]
            {
                KeyCode.C
            });
        }
        if (!Keys.ContainsKey("KEYS_COPY"))
        {
            Keys.Add("KEYS_COPY", new KeyCode[]
            {
                KeyCode.C
            });
        }
        if (!Keys.ContainsKey("KEYS_SELECT_AREA"))
        {
            Keys.Add("KEYS_SELECT_AREA", new KeyCode[]
            {
                KeyCode.Y
            });
        }
        if (!Keys.ContainsKey("KEYS_PASTE"))
        {
            Keys.Add("KEYS_PASTE", new KeyCode[]
            {
                KeyCode.V
            });
        }
        if (!Keys.ContainsKey("KEYS_MONUMENT"))
        {
            Keys.Add("KEYS_MONUMENT", new KeyCode[]
            {
                KeyCode.T
            });
        }
        if (!Keys.ContainsKey("KEYS_WIKI"))
        {
            Keys.Add("KEYS_WIKI", new KeyCode[]
            {
                KeyCode.H
            });
        }
        if (!Keys.ContainsKey("KEYS_LAYER"))
        {
            Keys.Add("KEYS_LAYER", new KeyCode[]
            {
                KeyCode.Tab,
                KeyCode.CapsLock
            });
        }
        if (!Keys.ContainsKey("KEYS_MAP_MODE"))
        {
            Keys.Add("KEYS_MAP_MODE", new KeyCode[]
            {
                KeyCode.LeftAlt,
                KeyCode.RightAlt
            });
        }
        if (!Keys.ContainsKey("KEYS_CHARACTER"))
        {
            Keys.Add("KEYS_CHARACTER", new KeyCode[]
            {
                KeyCode.P
            });
        }
        if (!Keys.ContainsKey("KEYS_GRID"))
        {
            Keys.Add("KEYS_GRID", new KeyCode[]
            {
                KeyCode.Z
            });
        }
        if (!Keys.ContainsKey("KEYS_PAUSE"))
        {
            Keys.Add("KEYS_PAUSE", new KeyCode[]
            {
                KeyCode.Space
            });
        }
        if (!Keys.ContainsKey("KEYS_MAP_SIZE"))
        {
            Keys.Add("KEYS_MAP_SIZE", new KeyCode[]
            {
                KeyCode.M
            });
        }
        if (!Keys.ContainsKey("KEYS_HIDE_INTERFACE"))
        {
            Keys.Add("KEYS_HIDE_INTERFACE", new KeyCode[]
            {
                KeyCode.F9
            });
        }
        if (!Keys.ContainsKey("KEYS_ROTATE_RIGHT"))
        {
            Keys.Add("KEYS_ROTATE_RIGHT", new KeyCode[]
            {
                KeyCode.R
            });
        }
        if (!Keys.ContainsKey("KEYS_ROTATE_180"))
        {
            Keys.Add("KEYS_ROTATE_180", new KeyCode[]
            {
                KeyCode.F
            });
        }
        if (!Keys.ContainsKey("KEYS_ROTATE_LEFT"))
        {
            Keys.Add("KEYS_ROTATE_LEFT", new KeyCode[]
            {
                KeyCode.LeftShift,
                KeyCode.RightShift
            });
        }
        if (!Keys.ContainsKey("KEYS_DISMANTLE"))
        {
            Keys.Add("KEYS_DISMANTLE", new KeyCode[]
            {
                KeyCode.Delete,
                KeyCode.Backspace
            });
        }
        if (!Keys.ContainsKey("KEYS_REMOVE"))
        {
            Keys.Add("KEYS_REMOVE", new KeyCode[]
            {
                KeyCode.G
            });
        }
        if (!Keys.ContainsKey("KEYS_CATEGORY_LOGISTIC"))
        {
            Keys.Add("KEYS_CATEGORY_LOGISTIC", new KeyCode[]
            {
                KeyCode.F1
            });
        }
        if (!Keys.ContainsKey("KEYS_CATEGORY_PRODUCTION"))
        {
            Keys.Add("KEYS_CATEGORY_PRODUCTION", new KeyCode[]
            {
                KeyCode.F2
            });
        }
        if (!Keys.ContainsKey("KEYS_CATEGORY_SCIENCE"))
        {
            Keys.Add("KEYS_CATEGORY_SCIENCE", new KeyCode[]
            {
                KeyCode.F3
            });
        }
        if (!Keys.ContainsKey("KEYS_CATEGORY_TERRAFORMING"))
        {
            Keys.Add("KEYS_CATEGORY_TERRAFORMING", new KeyCode[]
            {
                KeyCode.F4
            });
        }
        if (!Keys.ContainsKey("KEYS_CATEGORY_FAVORITES"))
        {
            Keys.Add("KEYS_CATEGORY_FAVORITES", new KeyCode[]
            {
                KeyCode.F5
            });
        }
        if (!Keys.ContainsKey("KEYS_CATEGORY_ALL"))
        {
            Keys.Add("KEYS_CATEGORY_ALL", new KeyCode[]
            {
                KeyCode.F6
            });
        }
        if (!Keys.ContainsKey("KEYS_BLUEPRINT_LIBRARY"))
        {
            Keys.Add("KEYS_BLUEPRINT_LIBRARY", new KeyCode[]
            {
                KeyCode.B
            });
        }
        if (!Keys.ContainsKey("KEYS_PIPETTE"))
        {
            Keys.Add("KEYS_PIPETTE", new KeyCode[]
            {
                KeyCode.Q
            });
        }
        if (!Keys.ContainsKey("KEYS_PIPETTE_MOVE"))
        {
            Keys.Add("KEYS_PIPETTE_MOVE", new KeyCode[]
            {
                KeyCode.V
            });
        }
        if (!Keys.ContainsKey("KEYS_LOCK"))
        {
            Keys.Add("KEYS_LOCK", new KeyCode[]
            {
                KeyCode.L
            });
        }
        if (!Keys.ContainsKey("KEYS_TRANSPORTER_MODE"))
        {
            Keys.Add("KEYS_TRANSPORTER_MODE", new KeyCode[]
            {
                KeyCode.N
            });
        }
        if (!Keys.ContainsKey("KEYS_BLUEPRINT_MODE"))
        {
            Keys.Add("KEYS_BLUEPRINT_MODE", new KeyCode[]
            {
                KeyCode.F7
            });
        }
        if (!Keys.ContainsKey("KEYS_ZOOM_CLOSE"))
        {
            Keys.Add("KEYS_ZOOM_CLOSE", new KeyCode[]
            {
                KeyCode.PageDown
            });
        }
        if (!Keys.ContainsKey("KEYS_ZOOM_FAR"))
        {
            Keys.Add("KEYS_ZOOM_FAR", new KeyCode[]
            {
                KeyCode.PageUp
            });
        }
        if (!Keys.ContainsKey("KEYS_NEXT_GRID"))
        {
            Keys.Add("KEYS_NEXT_GRID", new KeyCode[]
            {
                KeyCode.KeypadPlus
            });
        }
        if (!Keys.ContainsKey("KEYS_PREV_GRID"))
        {
            Keys.Add("KEYS_PREV_GRID", new KeyCode[]
            {
                KeyCode.KeypadMinus
            });
        }
        if (!Keys.ContainsKey("KEYS_SAVE"))
        {
            Keys.Add("KEYS_SAVE", new KeyCode[]
            {
                KeyCode.S
            });
        }
        if (!Keys.ContainsKey("KEYS_INVERT_BLUEPRINT"))
        {
            Keys.Add("KEYS_INVERT_BLUEPRINT", new KeyCode[]
            {
                KeyCode.K
            });
        }
        if (!Keys.ContainsKey("KEYS_BUG"))
        {
            Keys.Add("KEYS_BUG", new KeyCode[]
            {
                KeyCode.F10
            });
        }
    }

    /// <summary>
    /// Rewrites every bound code through QToA in place. For example, MOVE_UP [W, UpArrow] becomes
    /// [Z, UpArrow] and KEYS_PIPETTE [Q] becomes [A]. Because the table swaps pairs, a second call
    /// restores the original codes. The arrays are changed in place, so arrays already returned by
    /// GetControls also show the new codes.
    /// </summary>
    public void QwertyToAzerty()
    {
        foreach (string key in Keys.Keys.ToList<string>())
        {
            for (int i = 0; i < Keys[key].Length; i++)
            {
                if (QToA.ContainsKey(Keys[key][i]))
                {
                    Keys[key][i] = QToA[Keys[key][i]];
                } 
            }
        }
    }

    /// <summary>
    /// Sets RunToggle to true and leaves Keys empty. Init is what puts the default groups in.
    /// </summary>
    public InputController()
    {
        RunToggle = true;
        Keys = new Dictionary<string, KeyCode[]>();
        // Each code maps to its partner and the partner maps back, so applying the table twice
        // gives the starting code.
        Dictionary<KeyCode, KeyCode> qToA = new Dictionary<KeyCode, KeyCode>();
        qToA.Add(KeyCode.Q, KeyCode.A);
        qToA.Add(KeyCode.W, KeyCode.Z);
        qToA.Add(KeyCode.A, KeyCode.Q);
        qToA.Add(KeyCode.Z, KeyCode.W);
        QToA = qToA;
    }
}
