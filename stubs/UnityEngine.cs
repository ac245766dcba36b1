// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): a small component model and
// a frame loop (Engine.Frame calls Awake, Update and OnGUI as Unity does), Input fed by the start, and a GUI
// that records what a frame draws instead of rendering it. Only the members the plug-in and the game use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates a slice of Unity in which GameObjects sit in one static scene list and hold
    /// components. Engine.Frame calls Update and then OnGUI on enabled behaviours through
    /// reflection, and clears Input afterwards. GUI records draw calls into a list that is emptied
    /// before each OnGUI pass. Destruction, scene loads and asset lookups all act at once on these
    /// static lists.
    /// </summary>
    public class Object
    {
        private string objectName = "";
        /// <summary>
        /// Unity makes a destroyed object compare equal to null; this stub has no such operator, so
        /// a destroyed object stays non-null and only this flag marks it.
        /// </summary>
        internal bool destroyed;
        // A component's name is its object's.
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : objectName;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else objectName = value; }
        }

        public static T[] FindObjectsOfType<T>() where T : class
        {
            return GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Unlike Unity, which copies serialized fields and calls Awake on the copy, this makes
        /// shallow copies and calls no Awake.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject(original.name + "(Clone)") { layer = original.layer };
            foreach (Component c in original.components)
            {
                Component k = (Component)c.MemberwiseClone();
                k.gameObject = copy;
                copy.components.Add(k);
            }
            return copy;
        }

        /// <summary>
        /// This takes effect at once, while Unity delays destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            GameObject g = o as GameObject;
            if (g != null) { g.destroyed = true; GameObject.scene.Remove(g); foreach (Component c in g.components) c.destroyed = true; }
            else if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); }
        }

        public static void DontDestroyOnLoad(Object o) { ((o as GameObject) ?? (o as Component).gameObject).keep = true; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        public int layer;
        public bool activeSelf = true;
        public bool activeInHierarchy => activeSelf && !destroyed;

        public GameObject(string name) { this.name = name; scene.Add(this); }

        // A prefab: an object kept out of the scene, used only as the original of Instantiate.
        public static GameObject Asset(string name) { GameObject g = new GameObject(name); scene.Remove(g); return g; }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            // This calls Awake even on an inactive object, which Unity defers until activation.
            if (scene.Contains(this)) Engine.Call(c, "Awake");
            return c;
        }

        public Component AddComponent(Type t)
        {
            Component c = (Component)Activator.CreateInstance(t);
            c.gameObject = this;
            components.Add(c);
            if (scene.Contains(this)) Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        /// <summary>
        /// This ignores includeInactive and searches only this object, while Unity also searches
        /// the children.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    // The engine's frame: input for the frame, then every Update, then every OnGUI.
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string name)
        {
            Type t = c.GetType();
            if (!methods.TryGetValue((t, name), out MethodInfo m))
            {
                for (Type k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(t, name)] = m;
            }
            m?.Invoke(c, null);
        }

        public static void Frame()
        {
            foreach (MonoBehaviour b in Behaviours()) if (b.enabled && !b.destroyed) Call(b, "Update");
            GUI.drawn.Clear();
            foreach (MonoBehaviour b in Behaviours()) if (b.enabled && !b.destroyed) Call(b, "OnGUI");
            Input.EndFrame();
        }

        private static List<MonoBehaviour> Behaviours() =>
            GameObject.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        // Drops every object, kept ones too: a new start of the whole game.
        public static void Reset() { foreach (GameObject g in GameObject.scene.ToList()) Object.Destroy(g); }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0.3f, 0.3f);
        public static Color green => new Color(0.4f, 1, 0.4f);
        public static Color yellow => new Color(1, 0.92f, 0.2f);
        public static Color cyan => new Color(0.4f, 1, 1);
        public static Color grey => new Color(0.6f, 0.6f, 0.6f);

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            v = max;
            s = max <= 0 ? 0 : d / max;
            if (d <= 0) { h = 0; return; }
            if (max == c.r) h = (c.g - c.b) / d;
            else if (max == c.g) h = 2 + (c.b - c.r) / d;
            else h = 4 + (c.r - c.g) / d;
            h /= 6;
            if (h < 0) h += 1;
        }
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public bool HasProperty(int id) => colors.ContainsKey(id);
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;
        public void SetColor(int id, Color c) { colors[id] = c; }
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { public Texture2D texture; }

    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "", "", "", "Water", "UI", "", "", "wall", "item", "Projectile", "Player", "LethalTerrain", "NonLethalTerrain" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        public static void Log(object message) { Logged?.Invoke(message?.ToString()); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector3 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    // Assets by folder, as the stand-in game registers them.
    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> assets = new Dictionary<string, List<Object>>();
        public static T[] LoadAll<T>(string path) where T : Object =>
            assets.TryGetValue(path, out List<Object> l) ? l.OfType<T>().ToArray() : new T[0];
        public static void Add(string path, Object asset)
        {
            if (!assets.TryGetValue(path, out List<Object> l)) assets[path] = l = new List<Object>();
            l.RemoveAll(a => a.name == asset.name);
            l.Add(asset);
        }
    }

    public static class Screen
    {
        public static int width = 1280;
        public static int height = 720;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Mouse0, Mouse1, Mouse2
    }

    // What the keyboard and mouse did this frame; the start feeds it with Press and Click.
    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<int> mouse = new HashSet<int>();
        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// This is the same as GetKeyDown, true only in the frame of a Press, while Unity's GetKey
        /// stays true as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => mouse.Contains(button);
        public static bool GetMouseButton(int button) => mouse.Contains(button);

        public static void Press(KeyCode key, string typed) { down.Add(key); inputString += typed ?? ""; }
        public static void Click(int button, Vector3 at) { mousePosition = at; mouse.Add(button); }
        internal static void EndFrame() { down.Clear(); mouse.Clear(); inputString = ""; }
    }

    public class GUIContent
    {
        public string text; public Texture image;
        public GUIContent(string text, Texture image = null) { this.text = text; this.image = image; }
    }

    // Records what each frame draws: the renderer is not rebuilt.
    public static class GUI
    {
        public struct Drawn { public Rect rect; public string text; public Texture image; public Color color; }
        internal static readonly List<Drawn> drawn = new List<Drawn>();
        public static IReadOnlyList<Drawn> Frame => drawn;
        public static Color color = Color.white;

        public static void Box(Rect r, string text) { drawn.Add(new Drawn { rect = r, text = text, color = color }); }
        public static void Label(Rect r, string text) { drawn.Add(new Drawn { rect = r, text = text, color = color }); }
        public static void Label(Rect r, GUIContent c) { drawn.Add(new Drawn { rect = r, text = c.text, image = c.image, color = color }); }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // Six scenes that are no level (menus and the like), then the levels.
        public static int sceneCountInBuildSettings = 6 + 64;

        // Unloads the scene: every object not kept with DontDestroyOnLoad goes.
        public static void LoadScene(int index)
        {
            foreach (GameObject g in GameObject.scene.ToList()) if (!g.keep) Object.Destroy(g);
        }
    }
}
