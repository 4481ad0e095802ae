// Stand-in for UnityEngine (rendering: renderers, meshes, materials, shaders, textures, lights, cameras).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        private bool _own;
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { _mats = new[] { value }; _own = false; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set { _mats = value == null ? new Material[0] : (Material[])value.Clone(); _own = false; } }

        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (!_own && m != null) { sharedMaterial = new Material(m) { name = m.name + " (Instance)" }; _own = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _own = true; }
        }

        internal virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }

        public Bounds bounds
        {
            get
            {
                var m = BoundsMesh;
                if (m == null) return new Bounds(transform.position, Vector3.one);
                Bounds lb = m.bounds, wb = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return wb;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock b) => _block = b == null ? null : new MaterialPropertyBlock(b);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(_block);
        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The mesh getter returns the shared mesh itself in this stub, so edits reach every user
        /// of it, unlike Unity, which first gives this filter its own copy of the mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _pts = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => _pts[i] = p;
        public Vector3 GetPosition(int i) => _pts[i];
    }

    public class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _c = new Color[0];
        private Vector4[] _t = new Vector4[0];
        private int[] _tri = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => _v.Length;
        public Il2CppStructArray<Vector3> vertices { get => Out(_v); set { _v = In(value); RecalculateBounds(); } }
        public Il2CppStructArray<Vector3> normals { get => Out(_n); set => _n = In(value); }
        public Il2CppStructArray<Vector2> uv { get => Out(_uv); set => _uv = In(value); }
        public Il2CppStructArray<Color> colors { get => Out(_c); set => _c = In(value); }
        public Il2CppStructArray<Vector4> tangents { get => Out(_t); set => _t = In(value); }
        /// <summary>
        /// Assigning triangles leaves bounds unchanged in this stub, where only assigning vertices
        /// recalculates them, unlike Unity, which recalculates the bounds when triangles are
        /// assigned.
        /// </summary>
        public Il2CppStructArray<int> triangles { get => Out(_tri); set => _tri = In(value); }
        private static Il2CppStructArray<T> Out<T>(T[] a) where T : unmanaged => new Il2CppStructArray<T>((T[])a.Clone());
        private static T[] In<T>(Il2CppStructArray<T> a) where T : unmanaged => a == null ? new T[0] : (T[])((T[])a).Clone();

        // The built-in primitives as boxes of their size (for GameObject.CreatePrimitive).
        private static readonly Dictionary<PrimitiveType, Mesh> Prims = new();

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Prims.TryGetValue(type, out var m) && m != null) return m;
            // Every primitive, the sphere and cube included, gets 8 shared corner vertices with
            // zero UVs and averaged corner normals in this stub, so vertexCount, normals and uv
            // differ from Unity's primitive meshes.
            var s = type switch { PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f), PrimitiveType.Plane => new Vector3(10f, 0f, 10f), PrimitiveType.Quad => new Vector3(1f, 1f, 0f), _ => Vector3.one } * 0.5f;
            m = new Mesh { name = type.ToString(), hideFlags = HideFlags.DontUnloadUnusedAsset, _v = new Vector3[8], _uv = new Vector2[8] };
            for (int i = 0; i < 8; i++) m._v[i] = Vector3.Scale(s, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
            var tri = new List<int>();
            for (int a = 0; a < 3; a++)
                for (int side = 0; side < 2; side++)
                {
                    int u = 1 << (a + 1) % 3, w = 1 << (a + 2) % 3, b = side << a;
                    int[] q = { b, b | u, b | u | w, b | w };
                    var f = Vector3.Cross(m._v[q[1]] - m._v[q[0]], m._v[q[2]] - m._v[q[0]]);
                    if (Vector3.Dot(f, m._v[b]) < 0f) Array.Reverse(q);
                    tri.AddRange(new[] { q[0], q[1], q[2], q[0], q[2], q[3] });
                }
            m._tri = tri.ToArray();
            m.RecalculateNormals(); m.RecalculateBounds();
            return Prims[type] = m;
        }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            for (int i = 0; i + 2 < _tri.Length; i += 3)
            {
                int a = _tri[i], b = _tri[i + 1], c = _tri[i + 2];
                var f = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        public void RecalculateTangents()
        {
            // Tangents here are built from the normals alone, a vector perpendicular to each
            // normal with w = 1, unlike Unity, which derives them from the normals and the UV
            // layout.
            _t = new Vector4[_v.Length];
            for (int i = 0; i < _t.Length; i++)
            {
                var n = i < _n.Length ? _n[i] : Vector3.up;
                var t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                _t[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any name that is not empty yields a shader in this stub, created on first use,
            // unlike Unity, where Shader.Find returns null for a shader it does not know.
            if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Props = new();
        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock b) => CopyFrom(b);
        internal void CopyFrom(MaterialPropertyBlock b) { Props.Clear(); if (b != null) foreach (var kv in b.Props) Props[kv.Key] = kv.Value; }
        public bool isEmpty => Props.Count == 0;
        public void Clear() => Props.Clear();
        public void SetColor(string n, Color c) => Props[n] = c;
        public void SetFloat(string n, float v) => Props[n] = v;
        public void SetTexture(string n, Texture t) => Props[n] = t;
        public Color GetColor(string n) => Props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public float GetFloat(string n) => Props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string n) => Props.TryGetValue(n, out var v) ? v as Texture : null;
    }

    public class Material : Object
    {
        private static readonly HashSet<string> Common = new() { "_Color", "_MainTex", "_BaseColor", "_BaseMap", "_EmissionColor", "_Metallic", "_Smoothness", "_Glossiness" };
        private readonly Dictionary<string, object> _p = new();
        private readonly HashSet<string> _kw = new();
        private readonly Dictionary<string, string> _tags = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source._p) _p[kv.Key] = kv.Value;
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
            _kw.UnionWith(source._kw);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// The common names count as present on every material in this stub, whatever its shader,
        /// unlike Unity, where HasProperty depends on the properties the shader declares.
        /// </summary>
        public bool HasProperty(string n) => _p.ContainsKey(n) || Common.Contains(n);
        public void SetColor(string n, Color c) => _p[n] = c;
        public Color GetColor(string n) => _p.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float v) => _p[n] = v;
        public float GetFloat(string n) => _p.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int v) => _p[n] = (float)v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetTexture(string n, Texture t) => _p[n] = t;
        public Texture GetTexture(string n) => _p.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetTextureScale(string n, Vector2 s) => _p[n + "_ST.scale"] = s;
        public void SetTextureOffset(string n, Vector2 o) => _p[n + "_ST.offset"] = o;
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white, _black;
        private Color32[] _px;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public static Texture2D whiteTexture => _white ??= Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => _black ??= Solid("UnityBlack", new Color32(0, 0, 0, 255));

        private static Texture2D Solid(string n, Color32 c)
        {
            var t = new Texture2D(4, 4) { name = n, hideFlags = HideFlags.DontUnloadUnusedAsset };
            Array.Fill(t._px, c);
            return t;
        }

        public bool Reinitialize(int w, int h)
        {
            width = Math.Max(1, w); height = Math.Max(1, h);
            _px = new Color32[width * height];
            return true;
        }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = c; }
        /// <summary>
        /// Coordinates outside the texture are always clamped here, unlike Unity, where GetPixel
        /// clamps or repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Il2CppStructArray<Color> colors) { Color[] c = colors; for (int i = 0; i < _px.Length && i < c.Length; i++) _px[i] = c[i]; }
        public void SetPixels32(Il2CppStructArray<Color32> colors) { Color32[] c = colors; Array.Copy(c, _px, Math.Min(c.Length, _px.Length)); }
        public Il2CppStructArray<Color> GetPixels() => new Il2CppStructArray<Color>(Array.ConvertAll(_px, c => (Color)c));
        public Il2CppStructArray<Color32> GetPixels32() => new Il2CppStructArray<Color32>((Color32[])_px.Clone());
        /// <summary>
        /// Apply uploads nothing, and after makeNoLongerReadable the pixel getters and setters
        /// still work in this stub, unlike Unity, which reports an error when reading a texture
        /// that is no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        internal Color32[] Pixels => _px;
    }

    public class RenderTexture : Texture
    {
        private bool _created;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
    }

    public static class ImageConversion
    {
        // Reads a PNG: the size from its header; the pixels for 8-bit grey, grey+alpha, RGB or RGBA without interlacing.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable = false)
        {
            byte[] d = data;
            // Only PNG data is accepted in this stub; JPG data returns false, unlike Unity, which
            // also decodes JPG.
            if (tex == null || d == null || d.Length < 33 || d[0] != 0x89 || d[1] != 'P' || d[2] != 'N' || d[3] != 'G') return false;
            int Be(int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
            int w = Be(16), h = Be(20), depth = d[24], type = d[25], interlace = d[28];
            if (w <= 0 || h <= 0) return false;
            var idat = new System.IO.MemoryStream();
            for (int o = 8; o + 8 <= d.Length;)
            {
                int len = Be(o);
                if (len < 0 || o + 12 + len > d.Length) break;
                if (d[o + 4] == 'I' && d[o + 5] == 'D' && d[o + 6] == 'A' && d[o + 7] == 'T') idat.Write(d, o + 8, len);
                o += 12 + len;
            }
            tex.Reinitialize(w, h);
            int ch = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            // PNGs with other bit depths, with palettes or with interlacing load as a plain grey
            // texture of the right size and still return true in this stub, unlike Unity, which
            // decodes their real pixels.
            if (depth != 8 || ch == 0 || interlace != 0) { Array.Fill(tex.Pixels, new Color32(128, 128, 128, 255)); return true; }
            int stride = w * ch;
            var raw = new byte[(stride + 1) * h];
            try
            {
                idat.Position = 0;
                using var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress);
                for (int got = 0, n; got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0;) got += n;
            }
            catch (System.IO.InvalidDataException) { return false; }
            var px = tex.Pixels;
            for (int y = 0; y < h; y++)
            {
                int row = y * (stride + 1) + 1, prev = row - stride - 1;
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= ch ? raw[row + x - ch] : 0, b = y > 0 ? raw[prev + x] : 0, c = x >= ch && y > 0 ? raw[prev + x - ch] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    raw[row + x] += (byte)(raw[row - 1] switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
                }
                for (int x = 0; x < w; x++)
                {
                    int s = row + x * ch;
                    byte r = raw[s], g = ch >= 3 ? raw[s + 1] : r, bl = ch >= 3 ? raw[s + 2] : r, al = ch == 4 ? raw[s + 3] : ch == 2 ? raw[s + 1] : (byte)255;
                    px[(h - 1 - y) * w + x] = new Color32(r, g, bl, al);
                }
            }
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        private static Camera _main;
        private float _aspect = -1f;
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public float depth { get; set; }
        public int targetDisplay { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float aspect { get => _aspect > 0f ? _aspect : targetTexture != null ? (float)targetTexture.width / targetTexture.height : 16f / 9f; set => _aspect = value; }

        // The host names the player's camera with SetMain; otherwise the first enabled camera on an object named "Head".
        public static void SetMain(Camera cam) => _main = cam;

        public static Camera main
        {
            get
            {
                if (_main != null) return _main.isActiveAndEnabled ? _main : null;
                // The fallback search goes by the object's name in this stub, unlike Unity, where
                // Camera.main is the first enabled camera tagged MainCamera.
                foreach (var c in allCameras) if (c.gameObject.name == "Head") return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var c in FindObjectsOfType<Camera>()) if (c != null && c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        /// <summary>
        /// Render draws nothing in this stub and leaves targetTexture untouched, unlike Unity,
        /// which renders the camera's view into it.
        /// </summary>
        public void Render() { }
        internal override void OnAttached() { base.OnAttached(); if (GetComponent<Rendering.Universal.UniversalAdditionalCameraData>() == null) gameObject.AddComponent<Rendering.Universal.UniversalAdditionalCameraData>(); }
    }
}
