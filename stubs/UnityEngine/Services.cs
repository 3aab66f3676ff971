// Stand-in for the Unity engine: application, logging, system info, resources and scenes, written from the documented behaviour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static string companyName { get; internal set; } = "DefaultCompany";
        public static string productName { get; internal set; } = "";
        public static string version { get; internal set; } = "1.0";
        public static int targetFrameRate = -1;
        internal static bool quitRequested; internal static int exitCode;
        internal static readonly List<string> openedURLs = new List<string>();
        /// <summary>($XDG_CONFIG_HOME or ~/.config)/unity3d/company/product, created on first use as the player does.</summary>
        public static string persistentDataPath
        {
            get
            {
                var cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(cfg)) cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                var p = Path.Combine(cfg, "unity3d", companyName, productName); Directory.CreateDirectory(p); return p;
            }
        }
        public static void Quit() => Quit(0);
        /// <summary>Asks the host to end the run with this exit code.</summary>
        public static void Quit(int code) { quitRequested = true; exitCode = code; }
        /// <summary>Opens nothing; the URL is recorded.</summary>
        public static void OpenURL(string url) => openedURLs.Add(url);
        internal static void Log(string msg, string stack, LogType type)
        {
            Console.Error.WriteLine(type == LogType.Log || type == LogType.Exception ? msg : $"{type}: {msg}");
            try { logMessageReceived?.Invoke(msg, stack ?? "", type); } catch (Exception e) { Console.Error.WriteLine("Exception in logMessageReceived: " + e); }
        }
        /// <summary>Logs an exception as Unity does for one thrown in a message or coroutine.</summary>
        internal static void ReportException(Exception e) { Log($"{e.GetType().Name}: {e.Message}", e.StackTrace, LogType.Exception); if (e.StackTrace != null) Console.Error.WriteLine(e.StackTrace); }
    }

    public static class Debug
    {
        public static void LogError(object m) => Application.Log(m?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
    }

    public static class SystemInfo
    {
        /// <summary>A stable id for this machine and user (a hash of /etc/machine-id, else of the host and user names).</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                string src; try { src = File.ReadAllText("/etc/machine-id").Trim(); } catch (Exception) { src = Environment.MachineName + "/" + Environment.UserName; }
                return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(src))).ToLowerInvariant();
            }
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? data.AsSpan(3) : data);
        public override string ToString() => text;
    }

    /// <summary>Assets under &lt;program dir&gt;/Resources: text files as TextAssets, .asset files as the stand-in's JSON descriptions. One instance per path until unloaded.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly string[] exts = { ".asset", ".json", ".txt", ".bytes" };
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            foreach (var ext in exts)
            {
                var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
                if (!cache.TryGetValue(file, out var o) || !o)
                {
                    if (!File.Exists(file)) continue;
                    o = ext == ".asset" ? Describe(JsonDocument.Parse(File.ReadAllText(file)).RootElement, Path.GetFileName(path)) : new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
                    if (o == null) continue;
                    cache[file] = o;
                }
                if (type.IsInstanceOfType(o)) return o;
            }
            return null;
        }
        /// <summary>Forgets the asset: it compares equal to null from now on and the next Load makes a new one.</summary>
        public static void UnloadAsset(Object o) { if (o is GameObject || o is Component) throw new ArgumentException("UnloadAsset may only be used on individual assets"); foreach (var k in cache.Where(p => ReferenceEquals(p.Value, o)).Select(p => p.Key).ToList()) cache.Remove(k); if (!(o is null)) o.destroyed = true; }
        /// <summary>
        /// In this stub nothing is unloaded and cached assets stay live, unlike Unity, which frees
        /// assets that nothing references any more.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

        static string Str(JsonElement e, string key, string def) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : def;
        static Vector3 Vec(JsonElement e, string key, Vector3 def) => e.TryGetProperty(key, out var v) && v.GetArrayLength() == 3 ? new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle()) : def;
        static Object Describe(JsonElement e, string fileName)
        {
            string name = Str(e, "name", fileName);
            switch (Str(e, "type", ""))
            {
                case "GameObject": return Prefab(e, name, null);
                case "Texture2D": return new Texture2D(e.GetProperty("width").GetInt32(), e.GetProperty("height").GetInt32()) { name = name };
                case "Material":
                    var m = new Material(Shader.Find(Str(e, "shader", "Standard"))) { name = name };
                    if (e.TryGetProperty("color", out var c)) m.color = (Color)JsonUtility.Read(c, typeof(Color), null);
                    return m;
                case "Shader": return Shader.Find(name);
                case "Mesh":
                    var mesh = new Mesh { name = name };
                    if (e.TryGetProperty("vertices", out var vs)) { var f = vs.EnumerateArray().Select(x => x.GetSingle()).ToArray(); mesh.vertices = Enumerable.Range(0, f.Length / 3).Select(i => new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2])).ToArray(); }
                    return mesh;
                case "AudioClip": return AudioClip.Create(name, 0, 1, 44100, false);
                default: return null;
            }
        }
        /// <summary>A template hierarchy kept out of the scene: name, optional active/position/rotation/scale, components (a name, or {"type":..., member: value or asset path}), children.</summary>
        static GameObject Prefab(JsonElement e, string name, Transform parent)
        {
            var g = new GameObject(name, parent == null);
            if (parent != null) g.transform.SetParent(parent, false);
            var t = g.transform;
            t.localPosition = Vec(e, "position", Vector3.zero); t.localRotation = Quaternion.Euler(Vec(e, "rotation", Vector3.zero)); t.localScale = Vec(e, "scale", Vector3.one);
            if (e.TryGetProperty("components", out var cs))
                foreach (var c in cs.EnumerateArray())
                {
                    var comp = g.AddComponent(TypeOf(c.ValueKind == JsonValueKind.String ? c.GetString() : Str(c, "type", "")));
                    if (c.ValueKind == JsonValueKind.Object) foreach (var p in c.EnumerateObject()) if (p.Name != "type") Set(comp, p.Name, p.Value);
                }
            if (e.TryGetProperty("children", out var ch)) foreach (var k in ch.EnumerateArray()) Prefab(k, Str(k, "name", "GameObject"), t);
            if (e.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.False) g.SetActive(false);
            return g;
        }
        static void Set(Component c, string member, JsonElement v)
        {
            var bf = BindingFlags.Instance | BindingFlags.Public;
            var f = c.GetType().GetField(member, bf); var p = f == null ? c.GetType().GetProperty(member, bf) : null;
            var type = f?.FieldType ?? p?.PropertyType ?? throw new ArgumentException($"{c.GetType().Name} has no member {member}");
            object val;
            if (typeof(Object).IsAssignableFrom(type)) val = Load(v.GetString(), type);
            else if (type.IsArray && typeof(Object).IsAssignableFrom(type.GetElementType()))
            {
                var items = v.EnumerateArray().Select(x => Load(x.GetString(), type.GetElementType())).ToArray();
                var arr = Array.CreateInstance(type.GetElementType(), items.Length); Array.Copy(items, arr, items.Length); val = arr;
            }
            else val = JsonUtility.Read(v, type, null);
            if (f != null) f.SetValue(c, val); else p.SetValue(c, val);
        }
        /// <summary>An engine type by short name, else any loaded type by full or short name.</summary>
        internal static Type TypeOf(string n)
        {
            var t = typeof(Object).Assembly.GetType("UnityEngine." + n);
            if (t != null) return t;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = a.GetType(n); if (t != null) return t;
                try { t = a.GetTypes().FirstOrDefault(x => x.Name == n && typeof(Component).IsAssignableFrom(x)); } catch (ReflectionTypeLoadException) { }
                if (t != null) return t;
            }
            throw new ArgumentException("Unknown component type " + n);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Empty: the game only names the namespace.</summary>
    public static class SceneManager { }
}
