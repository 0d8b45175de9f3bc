// Stand-in for the Unity engine (headless): assets and renderers. Resources.Load reads text assets from
// src/Assets/Resources; any other asset (prefab, sprite, texture, material) is a blank placeholder of its type.
// Textures keep real pixels; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static string root;

        /// <summary>The folder that holds the text assets; found by walking up to src/Assets/Resources when not set.</summary>
        public static string Root
        {
            get { return root ?? (root = FindRoot()); }
            set { root = value; }
        }

        static string FindRoot()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "src", "Assets", "Resources");
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "src", "Assets", "Resources");
        }

        internal static void ClearCache()
        {
            cache.Clear();
            listedArt = null;
            prefabLacks = null;
        }

        static Dictionary<string, HashSet<string>> listedArt;

        /// <summary>Art.json (a folder name to the assets it holds): a folder named there holds only those assets,
        /// as the game's own art would; in any other folder every asset is there as a blank placeholder.</summary>
        static bool ListedArtAllows(string path)
        {
            if (listedArt == null) listedArt = Manifest("Art");
            int slash = path.LastIndexOf('/');
            if (slash < 0 || !listedArt.TryGetValue(path.Substring(0, slash), out HashSet<string> names)) return true;
            return names.Contains(path.Substring(slash + 1));
        }

        static Dictionary<string, HashSet<string>> prefabLacks;

        /// <summary>Prefabs.json (a prefab to the parts it lacks of those the code treats as optional): a placeholder
        /// prefab holds every other part the code looks for in it, as the game's own prefab would.</summary>
        static HashSet<string> PrefabLacks(string path)
        {
            if (prefabLacks == null) prefabLacks = Manifest("Prefabs");
            return prefabLacks.TryGetValue(path, out HashSet<string> parts) ? parts : null;
        }

        /// <summary>A JSON manifest under Resources (a name to a list of names); empty when there is none.</summary>
        static Dictionary<string, HashSet<string>> Manifest(string name)
        {
            var sets = new Dictionary<string, HashSet<string>>();
            string manifest = TextFile(name);
            if (manifest != null)
            {
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(manifest));
                foreach (var entry in parsed) sets[entry.Key] = new HashSet<string>(entry.Value);
            }
            return sets;
        }

        static string TextFile(string path)
        {
            string dir = Path.GetDirectoryName(Path.Combine(Root, path));
            string file = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == file && !f.EndsWith(".cs") && !f.EndsWith(".meta"));
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        /// <summary>Art is not part of the scripts: any asset is there as a blank placeholder, but a numbered
        /// variant past the fourth (a path ending in _4, /4 and up) is not, so that the game's loops that load
        /// numbered variants until one is missing come to an end.</summary>
        static bool PlaceholderExists(string path)
        {
            int end = path.Length;
            int start = end;
            while (start > 0 && char.IsDigit(path[start - 1])) start--;
            if (start == end || start == 0 || (path[start - 1] != '_' && path[start - 1] != '/')) return true;
            return int.Parse(path.Substring(start, Math.Min(end - start, 9))) < 4;
        }

        public static Object Load(string path, Type type)
        {
            string key = type.FullName + ":" + path;
            if (cache.TryGetValue(key, out Object cached) && cached) return cached;
            Object asset;
            string file = TextFile(path);
            if (file == null && type != typeof(TextAsset) && (!PlaceholderExists(path) || !ListedArtAllows(path))) return null;
            if (type == typeof(TextAsset) || (type == typeof(Object) && file != null))
            {
                if (file == null) return null;
                asset = new TextAsset(File.ReadAllBytes(file));
            }
            else if (type == typeof(GameObject) || type == typeof(Object))
            {
                asset = new GameObject(Path.GetFileName(path), true) { standIn = true, lackedParts = PrefabLacks(path) };
            }
            else if (typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(Path.GetFileName(path), true) { standIn = true };
                asset = go.GetComponent(type);
            }
            else if (type == typeof(Sprite))
            {
                asset = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            }
            else
            {
                asset = (Object)Activator.CreateInstance(type, true);
            }
            asset.name = Path.GetFileName(path);
            cache[key] = asset;
            return asset;
        }

        /// <summary>
        /// Returns a one-element array holding whatever Load gives, null included; Unity's LoadAll
        /// returns every asset in the folder or file at path, with no null entries.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object { return new[] { Load<T>(path) }; }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Unloads nothing and is done at once; Unity's call frees assets that are no longer
            // referenced, asynchronously.
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this(new byte[0]) { }

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text)) { }

        internal TextAsset(byte[] bytes) { data = bytes; }

        public byte[] bytes { get { return data; } }

        public string text
        {
            get
            {
                var reader = new StreamReader(new MemoryStream(data), System.Text.Encoding.UTF8, true);
                return reader.ReadToEnd();
            }
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        RGBA4444 = 13,
        ARGB32 = 5,
        RGB565 = 7,
        R8 = 63
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public TextureFormat format { get; private set; }

        public Texture2D() : this(4, 4) { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public override int width { get { return base.width; } set { } }
        public override int height { get { return base.height; } set { } }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped here, whatever wrapMode holds; Unity
            // clamps or repeats them according to the wrap mode.
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            int w = base.width;
            for (int j = 0; j < blockHeight; j++) Array.Copy(pixels, (y + j) * w + x, block, j * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            // Any length but width*height throws here, a longer array too; Unity rejects only a
            // shorter one.
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            int w = base.width;
            for (int j = 0; j < blockHeight; j++) Array.Copy(colors, j * blockWidth, pixels, (y + j) * w + x, blockWidth);
        }

        public Color32[] GetPixels32() { return pixels.Select(c => (Color32)c).ToArray(); }

        public void SetPixels32(Color32[] colors) { SetPixels(colors.Select(c => (Color)c).ToArray()); }

        /// <summary>
        /// Does nothing: pixels live only in this array, so reads see changes at once; Unity's
        /// Apply uploads the changes to the GPU.
        /// </summary>
        public void Apply() { }

        public void Apply(bool updateMipmaps) { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public byte[] GetRawTextureData()
        {
            // Always four RGBA bytes per pixel of a single level, whatever format or mipChain say,
            // so a 4x4 texture gives 64 bytes; Unity returns the data in the texture's own format
            // with every mip level.
            var raw = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                raw[i * 4] = c.r;
                raw[i * 4 + 1] = c.g;
                raw[i * 4 + 2] = c.b;
                raw[i * 4 + 3] = c.a;
            }
            return raw;
        }

        public T[] GetRawTextureData<T>() where T : struct
        {
            return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray();
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < pixels.Length * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        internal void Reinitialize(int w, int h)
        {
            base.width = w;
            base.height = h;
            pixels = new Color[w * h];
        }

        public int anisoLevel { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader; Unity returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source) { shader = source.shader; color = source.color; }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }

        public void SetPass(int pass) { }

        public void SetTexture(string name, Texture value)
        {
            // Only _MainTex is kept; Unity's SetTexture stores a texture under any property name.
            if (name == "_MainTex") mainTexture = value;
        }
    }

    public class Mesh : Object
    {
    }

    public class Renderer : Component
    {
        bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set { enabledValue = value; }
        }

        public Material material { get; set; }
        public Material sharedMaterial { get { return material; } set { material = value; } }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        /// <summary>
        /// True whenever the renderer is enabled and its object is active; Unity's isVisible is
        /// true only while some camera renders it.
        /// </summary>
        public bool isVisible { get { return enabledValue && gameObject.activeInHierarchy; } }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Animator : Behaviour
    {
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor; Unity's CreateInstance also calls Awake and OnEnable on the
        /// new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return Activator.CreateInstance<T>(); }
    }
}
