/*
 * Holds string identifiers for sounds, which callers pass to Sound.Play, plus a read-only list of
 * the ids grouped as UI sounds.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;


public class SoundList
{
    /// <summary>
    /// Each value equals its constant's name, so the string played is the same as the identifier
    /// written in code.
    /// </summary>
    public const string DEFAULT_SOUND  = "DEFAULT_SOUND";
    public const string EVENT_SOUND    = "EVENT_SOUND";
    public const string ITEM_SOUND     = "ITEM_SOUND";

    /// <summary>
    /// The ambient, comics, credits and menu ids are not in AllUISounds.
    /// </summary>
    public const string AMBIENT_1      = "AMBIENT_1";
    public const string AMBIENT_2      = "AMBIENT_2";
    public const string AMBIENT_3      = "AMBIENT_3";
    public const string AMBIENT_4      = "AMBIENT_4";
    public const string AMBIENT_5      = "AMBIENT_5";
    public const string AMBIENT_6      = "AMBIENT_6";
    public const string AMBIENT_7      = "AMBIENT_7";

    public const string COMICS         = "COMICS";
    public const string CREDITS        = "CREDITS";
    public const string MENU           = "MENU";


    public const string WINDOW_OPEN_SOUND = "WINDOW_OPEN_SOUND";
    public const string WINDOW_CLOSE_SOUND = "WINDOW_CLOSE_SOUND";
    public const string HIRE_SOUND        = "HIRE_SOUND";
    public const string CANCEL_SOUND      = "CANCEL_SOUND";
    public const string DROPDOWN_SOUND    = "DROPDOWN_SOUND";
    public const string FAIL_SOUND        = "FAIL_SOUND";
    public const string SELECT_SOUND      = "SELECT_SOUND";
    public const string GRID_SOUND        = "GRID_SOUND";
    public const string STEP_SOUND        = "STEP_SOUND";


    /// <summary>
    /// AllUISounds holds eleven ids. It leaves out the AMBIENT entries, COMICS, CREDITS, MENU and
    /// STEP_SOUND, so code that iterates it never sees those. AsReadOnly wraps the list so callers
    /// cannot add or remove entries.
    /// </summary>
    public static readonly ReadOnlyCollection<string> AllUISounds = new List<string>
    {
        DEFAULT_SOUND,
        EVENT_SOUND,
        ITEM_SOUND,
        WINDOW_OPEN_SOUND,
        WINDOW_CLOSE_SOUND,
        HIRE_SOUND,
        CANCEL_SOUND,
        DROPDOWN_SOUND,
        FAIL_SOUND,
        SELECT_SOUND,
        GRID_SOUND
    }.AsReadOnly();
}
