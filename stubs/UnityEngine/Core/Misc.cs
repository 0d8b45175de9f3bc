// Stand-in for the Unity engine (headless): logging, application, screen, cursor, camera, attributes,
// immediate-mode drawing (which draws nothing), tiles, scenes and the small networking helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Most members here keep their state in memory rather than reaching the system: logs go to
    /// standard error, Quit and OpenURL only record the request, and scene loads wait in a queue
    /// that ProcessLoads works through.
    /// </summary>
    public static class Debug
    {
        /// <summary>
        /// Always false, where Unity gives true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild { get { return false; } }

        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }

    public static class Application
    {
        static string dataFolder;

        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying { get { return true; } }
        public static string dataPath { get { return AppContext.BaseDirectory; } }

        /// <summary>A folder under HOME, as Unity's player keeps it on Linux.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (dataFolder == null)
                {
                    string home = Environment.GetEnvironmentVariable("HOME") ?? Path.GetTempPath();
                    dataFolder = Path.Combine(home, ".config", "unity3d", "CatFactory");
                    Directory.CreateDirectory(dataFolder);
                }
                return dataFolder;
            }
        }

        internal static void ForgetDataFolder() { dataFolder = null; }

        public static void Quit() { Headless.QuitRequested = true; }

        public static void OpenURL(string url) { Headless.OpenedUrls.Add(url); }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;

        /// <summary>
        /// Two fixed modes, not the monitor's list as in Unity.
        /// </summary>
        public static Resolution[] resolutions
        {
            get
            {
                return new[] { new Resolution { width = 1280, height = 720, refreshRate = 60 }, new Resolution { width = 1920, height = 1080, refreshRate = 60 } };
            }
        }

        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }

        /// <summary>
        /// Applies at once, where Unity switches when the frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
            fullScreen = fullscreen;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth { get { return Screen.width; } }
        public int systemHeight { get { return Screen.height; } }
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    public static class Cursor
    {
        public static Texture2D texture { get; private set; }

        /// <summary>
        /// Hotspot and mode are ignored.
        /// </summary>
        public static void SetCursor(Texture2D tex, Vector2 hotspot, CursorMode cursorMode) { texture = tex; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
    }

    /// <summary>The legacy web request. There is no network here: the answer is the text the host or a test put
    /// in Headless.WebAnswers for that URL (done at once); any other URL fails with an error and nothing is sent.</summary>
    public sealed class WWW : CustomYieldInstruction
    {
        public string text { get; private set; } = "";
        public string error { get; private set; }
        public bool isDone { get { return true; } }

        public WWW(string url, byte[] postData, System.Collections.Hashtable headers)
        {
            if (Headless.WebAnswers.TryGetValue(url, out string answer)) text = answer;
            else error = "Cannot resolve destination host";
        }

        public override bool keepWaiting { get { return false; } }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// An in-memory string, not the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// A new blank texture, not the rendered frame.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() { return new Texture2D(Screen.width, Screen.height); }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            // Not projected onto the rectangle's plane as in Unity, and never false.
            worldPoint = cam == null ? new Vector3(screenPoint.x, screenPoint.y, rect.position.z) : cam.ScreenToWorldPoint(screenPoint);
            return true;
        }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; } = true;
        public Color backgroundColor { get; set; }
        public float aspect { get { return (float)Screen.width / Screen.height; } }

        /// <summary>
        /// Unity gives null when no enabled camera is tagged MainCamera; here any enabled camera is
        /// taken then.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera[] all = FindObjectsOfType<Camera>();
                return all.FirstOrDefault(c => c.CompareTag("MainCamera") && c.enabled) ?? all.FirstOrDefault(c => c.enabled);
            }
        }

        float UnitsPerPixel { get { return 2f * orthographicSize / Screen.height; } }

        /// <summary>
        /// Always orthographic along z, ignoring rotation and the orthographic flag.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x - Screen.width / 2f) * UnitsPerPixel, c.y + (p.y - Screen.height / 2f) * UnitsPerPixel, c.z + p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            Vector3 c = transform.position;
            return new Vector3((w.x - c.x) / UnitsPerPixel + Screen.width / 2f, (w.y - c.y) / UnitsPerPixel + Screen.height / 2f, w.z - c.z);
        }
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public abstract class PropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public static class GUI
    {
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static bool Button(string text) { return false; }
    }

    public static class GL
    {
        public const int QUADS = 7;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}

namespace UnityEngine.Tilemaps
{
    public struct TileData
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public interface ITilemap
    {
        void RefreshTile(Vector3Int position);
        T GetTile<T>(Vector3Int position) where T : TileBase;
    }

    public abstract class TileBase : ScriptableObject
    {
        public virtual void RefreshTile(Vector3Int position, ITilemap tilemap) { tilemap.RefreshTile(position); }
        public virtual void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get { return name != null && name == SceneManager.activeName; } }

        public GameObject[] GetRootGameObjects() { return GameObject.Roots().Where(g => !g.persistent).ToArray(); }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }
    }

    public static class SceneManager
    {
        internal static string activeName = "";
        static readonly List<KeyValuePair<string, AsyncOperation>> loads = new List<KeyValuePair<string, AsyncOperation>>();

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return new Scene { name = activeName }; }

        public static void LoadScene(string sceneName) { LoadSceneAsync(sceneName); }

        /// <summary>
        /// Any name is accepted, while Unity reports an error for a scene missing from the build.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            loads.Add(new KeyValuePair<string, AsyncOperation>(sceneName, op));
            return op;
        }

        internal static void ProcessLoads()
        {
            foreach (var load in loads.ToArray())
            {
                AsyncOperation op = load.Value;
                if (op.progress < 0.9f)
                {
                    op.progress = 0.9f;
                    continue;
                }
                if (!op.allowSceneActivation) continue;
                loads.Remove(load);
                foreach (GameObject go in GameObject.Roots().Where(g => !g.persistent).ToArray()) Object.DestroyImmediate(go);
                activeName = load.Key;
                Time.LevelLoaded();
                sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
                op.Complete();
            }
        }

        internal static void ResetScenes()
        {
            loads.Clear();
            activeName = "";
        }
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequest
    {
        public static string EscapeURL(string s) { return Uri.EscapeDataString(s); }
    }
}
