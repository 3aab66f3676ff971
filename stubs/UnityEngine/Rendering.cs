// Stand-in for the Unity engine: cameras, meshes, renderers, materials, textures, lights and audio. Nothing is drawn or played:
// what the game reads back (projection, mesh data, bounds, pixels, material properties) is computed or stored.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum TextAlignment { Left, Center, Right }

    /// <summary>Perspective or orthographic projection from the transform; Render draws nothing.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000, orthographicSize = 5, depth;
        public bool orthographic, allowHDR = true;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(.19f, .3f, .47f, 0);
        public int cullingMask = -1;
        public Rect rect = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture;
        float? _aspect;
        /// <summary>Width over height of the pixel rect unless assigned.</summary>
        public float aspect { get { var r = pixelRect; return _aspect ?? (r.height > 0 ? r.width / r.height : 1); } set => _aspect = value; }
        public Rect pixelRect { get { float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height; return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h); } }
        /// <summary>
        /// Empty body: Unity renders the camera's view into its target here, so nothing read back
        /// afterwards reflects a render.
        /// </summary>
        public void Render() { }
        /// <summary>0..1 across the view (bottom-left origin), z = eye depth in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform; var l = Quaternion.Inverse(t.rotation) * (p - t.position);
            float hh = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * Math.PI / 360) * l.z;
            return new Vector3(l.x / (hh * aspect) * .5f + .5f, l.y / hh * .5f + .5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ScreenToViewportPoint(Vector3 s) { var r = pixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }
        /// <summary>Ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 v)
        {
            var t = transform; float nx = v.x * 2 - 1, ny = v.y * 2 - 1;
            if (orthographic) return new Ray(t.position + t.rotation * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane), t.forward);
            float th = (float)Math.Tan(fieldOfView * Math.PI / 360); var d = new Vector3(nx * th * aspect, ny * th, 1);
            return new Ray(t.position + t.rotation * (d * nearClipPlane), t.rotation * d);
        }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));
    }

    /// <summary>Vertex data; bounds follow the vertices.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
        public Vector3[] normals = new Vector3[0];
        public Color[] colors = new Color[0];
        public Vector4[] tangents = new Vector4[0];
        public int subMeshCount = 1;
        public IndexFormat indexFormat;
        public Bounds bounds;
        readonly Dictionary<int, int[]> subs = new Dictionary<int, int[]>();
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])v.Clone(); set { v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// Only channel 0 is stored and other channels are dropped, while Unity keeps several UV
        /// channels per mesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uv = list.ToArray(); }
        public void SetColors(List<Color> list) => colors = list.ToArray();
        public void SetTriangles(List<int> list, int submesh) => SetTriangles(list.ToArray(), submesh);
        public void SetTriangles(int[] tris, int submesh) { subs[submesh] = tris; triangles = subs.OrderBy(p => p.Key).SelectMany(p => p.Value).ToArray(); }
        /// <summary>
        /// Tangents are left as they were, whereas Unity's Clear removes all vertex data, tangents
        /// included.
        /// </summary>
        public void Clear() { v = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; normals = new Vector3[0]; colors = new Color[0]; subs.Clear(); bounds = default; }
        public void RecalculateBounds() { if (v.Length == 0) { bounds = default; return; } var b = new Bounds(v[0], Vector3.zero); foreach (var p in v) b.Encapsulate(p); bounds = b; }
        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[v.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3) { int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2]; var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]); n[a] += f; n[b] += f; n[c] += f; }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        /// <summary>
        /// Empty body: tangents stay whatever was assigned, while Unity computes them from the
        /// mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// The copy's tangents are not carried over and stay an empty array, whereas Unity's
        /// Instantiate copies every mesh attribute.
        /// </summary>
        internal override Object CloneAsset() { var m = new Mesh { triangles = (int[])triangles.Clone(), uv = (Vector2[])uv.Clone(), normals = (Vector3[])normals.Clone(), colors = (Color[])colors.Clone(), subMeshCount = subMeshCount, indexFormat = indexFormat }; m.vertices = v; foreach (var p in subs) m.subs[p.Key] = p.Value; return m; }
        /// <summary>Unit cube (8 corners) or quad (XY plane) centred on the origin; other shapes use the cube's box.</summary>
        internal static Mesh Primitive(PrimitiveType t)
        {
            var m = new Mesh { name = t.ToString() };
            if (t == PrimitiveType.Quad) { m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) }; m.triangles = new[] { 0, 3, 1, 3, 0, 2 }; m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) }; }
            else { var c = new Vector3[8]; for (int i = 0; i < 8; i++) c[i] = new Vector3((i & 1) - .5f, ((i >> 1) & 1) - .5f, ((i >> 2) & 1) - .5f); m.vertices = c; m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }; }
            m.RecalculateNormals(); return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>The filter's own copy of the shared mesh, made on first access.</summary>
        public Mesh mesh { get { if (sharedMesh != null && !owned) { sharedMesh = Instantiate(sharedMesh); owned = true; } return sharedMesh; } set { sharedMesh = value; owned = true; } }
        bool owned;
    }

    public class Collider : Component { public bool enabled = true; }
    public sealed class BoxCollider : Collider { }
    public sealed class MeshCollider : Collider { }

    /// <summary>Material slots, visibility and world bounds; sharedMaterials returns a copy, material instantiates on first access.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] mats = new Material[0];
        bool instanced;
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = false; } }
        public Material material
        {
            get { if (!instanced && mats.Length > 0 && mats[0] != null) { mats = (Material[])mats.Clone(); mats[0] = new Material(mats[0]) { name = mats[0].name + " (Instance)" }; instanced = true; } return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }
        /// <summary>World-space box around the mesh (a point at the position when there is none).</summary>
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix; var lb = mesh.bounds; Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock b, int index) { b.Clear(); if (blocks.TryGetValue(index, out var s)) b.CopyFrom(s); }
        public void SetPropertyBlock(MaterialPropertyBlock b, int index) { if (b == null) { blocks.Remove(index); return; } var s = new MaterialPropertyBlock(); s.CopyFrom(b); blocks[index] = s; }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth = 1, endWidth = 1, widthMultiplier = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public void SetPositions(Vector3[] p) { if (p.Length > points.Length) Array.Resize(ref points, p.Length); Array.Copy(p, points, p.Length); }
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 W(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
                var b = new Bounds(W(points[0]), Vector3.zero); foreach (var p in points) b.Encapsulate(W(p)); return b;
            }
        }
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public TextAnchor anchor;
        public TextAlignment alignment;
        public int fontSize;
        public float characterSize = 1;
        public Color color = Color.white;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        /// <summary>The shader of that name (every name resolves, as built-in and project shaders do in the player).</summary>
        public static Shader Find(string name) { if (name == null) return null; if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name }; return s; }
        public static void SetGlobalFloat(string n, float v) => globals[n] = v;
    }

    /// <summary>Named properties (colours, floats, textures, vectors) stored and read back.</summary>
    public class Material : Object
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.props) props[p.Key] = p.Value; keywords.UnionWith(source.keywords); }
        static Material def;
        internal static Material Default => def ? def : def = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        T Get<T>(string n, T d) => props.TryGetValue(n, out var v) && v is T t ? t : d;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex_ST_s", Vector2.one); set => props["_MainTex_ST_s"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_ST_o", Vector2.zero); set => props["_MainTex_ST_o"] = value; }
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void EnableKeyword(string k) => keywords.Add(k);
        internal override Object CloneAsset() => new Material(this);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void Clear() => props.Clear();
        internal void CopyFrom(MaterialPropertyBlock b) { foreach (var p in b.props) props[p.Key] = p.Value; }
    }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    /// <summary>Pixels with (0,0) at the bottom-left, row by row from the bottom; blank (transparent) until set.</summary>
    public class Texture2D : Texture
    {
        Color[] px;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { w = width; h = height; this.format = format; }
        Color[] P => px ??= new Color[w * h];
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return white; } }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) P[y * w + x] = c; }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge; Unity clamps or repeats
        /// them according to wrapMode, so a Repeat texture read outside its size gives other pixels
        /// there.
        /// </summary>
        public Color GetPixel(int x, int y) { if (px == null || w == 0 || h == 0) return Color.clear; return px[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)]; }
        public void SetPixels(Color[] c) { if (c.Length != w * h) throw new ArgumentException("SetPixels: array size does not match the texture"); px = (Color[])c.Clone(); }
        public void SetPixels(int x, int y, int bw, int bh, Color[] c) { for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) SetPixel(x + i, y + j, c[j * bw + i]); }
        public Color[] GetPixels() => (Color[])P.Clone();
        public void SetPixels32(Color32[] c) => SetPixels(c.Select(x => (Color)x).ToArray());
        public void Apply() { }
        /// <summary>Copies a block of the active RenderTexture (blank screen when none) to (dx,dy).</summary>
        public void ReadPixels(Rect src, int dx, int dy)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)src.height; y++) for (int x = 0; x < (int)src.width; x++)
                    SetPixel(dx + x, dy + y, rt == null ? Color.black : rt.Pixel((int)src.x + x, (int)src.y + y));
        }
        /// <summary>An 8-bit RGBA PNG of the pixels (top row first, as PNG stores them).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--) { raw.WriteByte(0); for (int x = 0; x < w; x++) { Color32 c = GetPixel(x, y); raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); } }
            var z = new MemoryStream(); using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var o = new MemoryStream(); o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13]; BE(hdr, 0, w); BE(hdr, 4, h); hdr[8] = 8; hdr[9] = 6;
            Chunk(o, "IHDR", hdr); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        static void BE(byte[] b, int i, int v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
        static void Chunk(Stream o, string type, byte[] data)
        {
            var b = new byte[4]; BE(b, 0, data.Length); o.Write(b);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); o.Write(td);
            uint crc = 0xFFFFFFFF; foreach (var x in td) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            BE(b, 0, (int)~crc); o.Write(b);
        }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.px = px == null ? null : (Color[])px.Clone(); return t; }
    }

    /// <summary>An off-screen target; cameras draw nothing into it, so its pixels stay blank (transparent black).</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int depth, antiAliasing = 1;
        public RenderTexture(int width, int height, int depth) { w = width; h = height; this.depth = depth; }
        internal Color Pixel(int x, int y) => Color.clear;
        public void Release() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1, shadowStrength = 1, shadowBias = .05f;
        public LightShadows shadows;
    }

    public static class RenderSettings
    {
        public static Material skybox;
        public static Light sun;
        public static AmbientMode ambientMode;
        public static Color ambientSkyColor, ambientEquatorColor, ambientGroundColor;
        public static float ambientIntensity = 1, reflectionIntensity = 1;
        public static bool fog;
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows = ShadowQuality.All;
        public static AnisotropicFiltering anisotropicFiltering = AnisotropicFiltering.Enable;
        public static int antiAliasing, vSyncCount = 1;
        public static float lodBias = 1;
    }

    public static class DynamicGI { public static void UpdateEnvironment() { } }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency == 0 ? 0 : samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { int n = Math.Min(d.Length, data.Length - offset * channels); if (n <= 0) return false; Array.Copy(d, 0, data, offset * channels, n); return true; }
    }

    /// <summary>Plays nothing; stores what is set.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, pitch = 1;
        public bool loop;
        public void Play() { }
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour { public static float volume = 1; }

    public static class ScreenCapture
    {
        /// <summary>Writes the screen record (what the last frame drew, one item a line) as text to the path.</summary>
        public static void CaptureScreenshot(string path) { var d = Path.GetDirectoryName(Path.GetFullPath(path)); Directory.CreateDirectory(d); File.WriteAllText(path, GUI.ScreenRecordText()); }
    }
}
