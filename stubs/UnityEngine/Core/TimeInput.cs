// Stand-in for the Unity engine (headless): Time moves a fixed step a frame; Input reads the state the host sets.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Time.Advance and Input.EndFrame are internal steps a host calls each frame, and the host
    /// feeds keys through SetKey, which turns a change of the held set into a one-frame down or up
    /// entry that EndFrame clears.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// No time scale exists here, so the unscaled step is the same as deltaTime.
        /// </summary>
        public static float unscaledDeltaTime { get { return deltaTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }
        public static int frameCount { get; private set; }
        public static float captureDeltaTime { get; set; }

        static float levelLoadTime;

        internal static void Advance()
        {
            float step = captureDeltaTime > 0f ? captureDeltaTime : Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;
            frameCount++;
            deltaTime = step;
            time += step;
            // Even the real-time clock moves by the step, not by wall time as in Unity.
            realtimeSinceStartup += step;
        }

        internal static void LevelLoaded() { levelLoadTime = time; }

        internal static void ResetClock()
        {
            time = 0f;
            deltaTime = 0f;
            realtimeSinceStartup = 0f;
            levelLoadTime = 0f;
            frameCount = 0;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static bool anyKeyDown { get { return down.Count > 0; } }
        public static bool anyKey { get { return held.Count > 0; } }

        internal static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down.Add(key);
            if (!pressed && held.Remove(key)) up.Add(key);
        }

        internal static void SetKeyUp(KeyCode key, bool released)
        {
            if (released) up.Add(key);
            else up.Remove(key);
        }

        internal static IEnumerable<KeyCode> PressedThisFrame() { return down; }

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        internal static void ResetState()
        {
            held.Clear();
            EndFrame();
            mousePosition = Vector3.zero;
        }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        public static bool GetKey(string name) { return GetKey(KeyCodeOf(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(KeyCodeOf(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(KeyCodeOf(name)); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        static KeyCode KeyCodeOf(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
            if (name.Length == 1 && char.IsLetter(name[0])) return KeyCode.A + (char.ToLowerInvariant(name[0]) - 'a');
            // Only these names, single letters and digits are known; other names Unity accepts,
            // such as "f1" or "left alt", throw here.
            switch (name)
            {
                case "space": return KeyCode.Space;
                case "escape": return KeyCode.Escape;
                case "return": return KeyCode.Return;
                case "tab": return KeyCode.Tab;
                case "backspace": return KeyCode.Backspace;
                case "delete": return KeyCode.Delete;
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
            }
            throw new System.ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    public sealed class Event
    {
        public bool isKey { get; private set; }
        public KeyCode keyCode { get; private set; }

        /// <summary>The key event of this frame: the first key pressed down, or null.</summary>
        public static Event current
        {
            get
            {
                foreach (KeyCode key in Input.PressedThisFrame())
                {
                    if (key < KeyCode.Mouse0) return new Event { isKey = true, keyCode = key };
                }
                return null;
            }
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        LeftWindows = 311,
        RightWindows = 312,
        Print = 316,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
