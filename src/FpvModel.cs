using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RadioStrike;

// The FPV drone bodies, loaded from embedded resources. 'quad' is the 7-inch frame, with or
// without its warhead. 'kvn', 'ua1' and 'vt40' are the other models, in their own container
// version with their own camera points, materials and motor numbers. Quest builds load the small
// files, PC builds the full resolution ones. A model that fails is remembered and not tried again.
internal static class FpvModel
{
    public sealed class Info
    {
        /// <summary>
        /// These defaults apply when no model loaded at all. They match the full 7-inch quad.
        /// </summary>
        public Vector3 CamLocal = new(0f, 0.006f, 0.16f);
        public Vector3 CamWarhead = new(0f, 0.075f, 0.12f);
        public float Bottom = -0.13f;
        public string Craft = "FPV-7";
        public bool Fiber;
    }

    // Part 'prop' is what the engine spins, 'motor' tells which one. Part 'mat' points into Mats.
    private sealed class Part
    {
        public string Name;
        public bool Prop;
        public int Motor;
        public int Mat;
        public Vector3 Pivot;
        public Mesh Mesh;
    }

    private sealed class Loaded
    {
        public List<Part> Parts;
        public Material[] Mats;
        public Info Info;
    }

    private static readonly Dictionary<DroneKind, Loaded> Cache = [];
    private static readonly HashSet<DroneKind> Failed = [];
    private static readonly Info Fallback = new();

    // What the picker and the HUD call the drone.
    public static string Label(DroneKind k) => k switch
    {
        DroneKind.KVN_Fiber_Optic => "KVN fiber-optic",
        DroneKind.Ukraine_FPV => "Ukraine FPV",
        DroneKind.VT40 => "VT-40",
        DroneKind.Quad_No_Bomb => "7-inch quad (no bomb)",
        _ => "7-inch quad",
    };

    // The drone kind sits in the top byte of the serial. Anything unknown is the 7-inch quad.
    public static DroneKind FromSerial(int serial)
    {
        // The top byte holds the kind. For example, serial 0x03000010 gives 3, and that is used
        // only if 3 is a defined DroneKind.
        var k = (serial >> 24) & 0xFF;
        return System.Enum.IsDefined(typeof(DroneKind), k) ? (DroneKind)k : DroneKind.Quad_7_Inch;
    }

    public static Info Get(DroneKind k) => Load(k)?.Info ?? Fallback;

    private static Stream Res(string name) => typeof(FpvModel).Assembly
        .GetManifestResourceStream("RadioStrike.Model." + name);

    private static Loaded Load(DroneKind k)
    {
        if (Cache.TryGetValue(k, out var hit)) return hit;
        // A kind that failed once is never loaded again for the rest of the session, whether it
        // threw or returned null.
        if (Failed.Contains(k)) return null;
        try
        {
            var m = k == DroneKind.Quad_7_Inch ? LoadQuad(false)
                  : k == DroneKind.Quad_No_Bomb ? LoadQuad(true)
                  : LoadV2(k);
            // If a container is missing, or has the wrong magic or version, it returns null. That
            // counts as a failure in the same way an exception does.
            if (m == null) { Failed.Add(k); return null; }
            Cache[k] = m;
            Main.Log.Msg("FPV drone model loaded: " + Label(k) + " (" + (Perf.Lite ? "Quest" : "PC") + " detail, " + m.Parts.Count + " parts)");
            return m;
        }
        catch (System.Exception e)
        {
            Failed.Add(k);
            Main.Log.Warning("FPV drone model '" + Label(k) + "' failed, using a simpler one: " + e.Message);
            return null;
        }
    }

    // One sub-mesh, everything packed the way it was dumped: vertices, normals, uv, then triangles.
    private static Mesh ReadMesh(BinaryReader r, string name, bool tangents)
    {
        var n = r.ReadInt32();
        var v = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n];
        for (var i = 0; i < n; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        for (var i = 0; i < n; i++) nm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        for (var i = 0; i < n; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
        // The count here is triangles, not indices, and each index is a 16-bit unsigned value. So
        // one sub-mesh can address at most 65536 vertices.
        var tris = new int[r.ReadInt32() * 3];
        for (var i = 0; i < tris.Length; i++) tris[i] = r.ReadUInt16();
        var m = new Mesh { name = "RadioStrike_Fpv_" + name };
        m.vertices = v; m.normals = nm; m.uv = uv; m.triangles = tris;
        m.RecalculateBounds();
        // Tangents are rebuilt only where a normal map is used, which is the PC quad.
        if (tangents) m.RecalculateTangents();
        // This keeps Unity's unused-asset sweep from freeing cached meshes that are still
        // referenced from Cache.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    // Without the warhead: deletes every triangle whose centre sits low in the nose notch or
    // sticks out forward below the frame.
    private static void StripWarhead(Mesh m)
    {
        var v = m.vertices; var idx = m.triangles;
        var keep = new List<int>(idx.Length);
        for (var i = 0; i + 2 < idx.Length; i += 3)
        {
            var p = (v[idx[i]] + v[idx[i + 1]] + v[idx[i + 2]]) / 3f;
            // The first rule drops triangles whose centre is below y -0.008 within 0.08 of the
            // centre line. The second drops those past z 0.2 that are lower than y 0.01.
            if (p.y < -0.008f && Mathf.Abs(p.x) < 0.08f) continue;
            if (p.z > 0.2f && p.y < 0.01f) continue;
            keep.Add(idx[i]); keep.Add(idx[i + 1]); keep.Add(idx[i + 2]);
        }
        m.triangles = keep.ToArray();
        m.RecalculateBounds();
    }

    /// <summary>
    /// A name is a length byte followed by that many chars, so it can be at most 255 chars.
    /// </summary>
    private static string ReadName(BinaryReader r) => new(r.ReadChars(r.ReadByte()));

    // The 7-inch quad, version 1 container: one camera point, parts, one shared material.
    private static Loaded LoadQuad(bool noBomb)
    {
        using var s = Res(Perf.Lite ? "fpv_q.bin" : "fpv_pc.bin");
        if (s == null) return null;
        using var r = new BinaryReader(s);
        // The magic is checked before the version because of the || order. If the magic is wrong,
        // the version int is never read.
        if (new string(r.ReadChars(4)) != "FPVM" || r.ReadInt32() != 1) return null;
        var cam = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var n = r.ReadInt32();
        var parts = new List<Part>();
        var motor = 0;
        for (var i = 0; i < n; i++)
        {
            var p = new Part { Name = ReadName(r), Prop = r.ReadByte() != 0 };
            p.Pivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            p.Mesh = ReadMesh(r, p.Name, !Perf.Lite);
            // Only non-prop parts are cut. Blades never lose triangles, even when they reach into
            // the stripped region.
            if (noBomb && !p.Prop) StripWarhead(p.Mesh);
            // Version 1 files carry no motor numbers. Each prop gets the next free one in file
            // order, and other parts get -1, which keeps them out of any group.
            p.Motor = p.Prop ? motor++ : -1;
            parts.Add(p);
        }
        var mat = QuadMaterial(); if (mat == null) return null;
        return new Loaded
        {
            Parts = parts,
            Mats = [mat],
            Info = new Info
            {
                CamLocal = cam + new Vector3(0f, 0f, 0.012f),
                CamWarhead = new Vector3(cam.x, 0.075f, 0.095f),
                Bottom = noBomb ? -0.03f : -0.13f,
                Craft = noBomb ? "FPV-7R" : "FPV-7"
            }
        };
    }

    // The three other models, version 2 container: both camera points, the bottom, a list of
    // materials, then parts that carry their own motor and material numbers.
    private static Loaded LoadV2(DroneKind k)
    {
        var stem = k == DroneKind.KVN_Fiber_Optic ? "kvn" : k == DroneKind.Ukraine_FPV ? "ua1" : "vt40";
        using var s = Res(stem + (Perf.Lite ? "_q.bin" : "_pc.bin"));
        if (s == null) return null;
        using var r = new BinaryReader(s);
        if (new string(r.ReadChars(4)) != "FPVM" || r.ReadInt32() != 2) return null;
        var inf = new Info
        {
            CamLocal = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            CamWarhead = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            Bottom = r.ReadSingle(),
            Fiber = k == DroneKind.KVN_Fiber_Optic,
            Craft = k == DroneKind.KVN_Fiber_Optic ? "KVN" : k == DroneKind.Ukraine_FPV ? "FPV-UA" : "VT-40"
        };
        var nm = r.ReadInt32();
        var mats = new Material[nm];
        for (var i = 0; i < nm; i++)
        {
            // The texture name is read without an extension. The detail suffix is added here, so
            // one file serves both Quest and PC textures.
            var tex = ReadName(r) + (Perf.Lite ? "_q.jpg" : "_pc.jpg");
            mats[i] = PlainMaterial(tex);
            // If any material fails, the whole model is rejected. A later part could point at that
            // slot.
            if (mats[i] == null) return null;
        }
        var n = r.ReadInt32();
        var parts = new List<Part>();
        for (var i = 0; i < n; i++)
        {
            var p = new Part { Name = ReadName(r), Prop = r.ReadByte() != 0, Motor = r.ReadSByte(), Mat = r.ReadByte() };
            p.Pivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            p.Mesh = ReadMesh(r, stem + "_" + p.Name, false);
            // A material number past the end of the list falls back to the first material rather
            // than failing the whole model.
            if (p.Mat >= mats.Length) p.Mat = 0;
            parts.Add(p);
        }
        return new Loaded { Parts = parts, Mats = mats, Info = inf };
    }

    private static Texture2D LoadTex(string name, bool linear)
    {
        using var s = Res(name);
        if (s == null) return null;
        var bytes = new byte[s.Length];
        // Read may return fewer bytes than asked for, so it loops until the buffer is full or the
        // stream ends.
        for (var got = 0; got < bytes.Length;)
        {
            var n = s.Read(bytes, got, bytes.Length - got);
            if (n <= 0) break;
            got += n;
        }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "RadioStrike_Fpv_" + name };
        // LoadImage resizes the 2x2 placeholder to the image. Passing true marks the texture
        // non-readable after upload, and a decode failure gives null.
        if (!ImageConversion.LoadImage(t, bytes, true)) return null;
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear;
        t.anisoLevel = Perf.Lite ? 1 : 4;
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    private static Material NewLit(string name, Texture2D baseTex)
    {
        // Returns null when the shader or texture is missing, and every caller treats that as a
        // failed material.
        var sh = Fx.RealLitShader(); if (sh == null || baseTex == null) return null;
        var m = new Material(sh) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", baseTex);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", baseTex);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        return m;
    }

    // One baked colour map. Metal and plastic are already in the pixels, so just keep it from
    // looking like a mirror.
    private static Material PlainMaterial(string tex)
    {
        var m = NewLit("RadioStrike_FpvDrone_" + tex, LoadTex(tex, false)); if (m == null) return null;
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.15f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.3f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.3f);
        return m;
    }

    // Colour map, normal map and a metallic/occlusion/smoothness map on PC. On Quest only the
    // colour map, with fixed metal and smoothness values. Each value goes to whichever of the
    // property names the shader has.
    private static Material QuadMaterial()
    {
        var m = NewLit("RadioStrike_FpvDrone", LoadTex(Perf.Lite ? "fpv_base_512.jpg" : "fpv_base_1024.jpg", false));
        if (m == null) return null;
        void Num(string prop, float v) { if (m.HasProperty(prop)) m.SetFloat(prop, v); }
        void Tex(string prop, Texture2D t) { if (t != null && m.HasProperty(prop)) m.SetTexture(prop, t); }
        if (!Perf.Lite)
        {
            // The normal and mask maps are loaded as linear data, so no sRGB conversion is applied
            // to them.
            var n = LoadTex("fpv_normal_1024.jpg", true);
            var mas = LoadTex("fpv_mas_512.png", true);
            Tex("_BumpMap", n); Tex("_NormalMap", n);
            // The keyword and scale are set only when the texture loaded. A material with no map
            // then keeps the default flat normals.
            if (n != null) { m.EnableKeyword("_NORMALMAP"); Num("_Normals", 1f); Num("_BumpScale", 1f); }
            Tex("_MetallicGlossMap", mas); Tex("_MASMap", mas);
            // With the mask texture present, metal and smoothness are set to 1, so the mask's
            // channels fully drive them.
            if (mas != null) { m.EnableKeyword("_METALLICSPECGLOSSMAP"); m.EnableKeyword("_METALLICGLOSSMAP"); Num("_Metallic", 1f); Num("_Smoothness", 1f); Num("_GlossMapScale", 1f); }
        }
        else { Num("_Metallic", 0.3f); Num("_Smoothness", 0.35f); Num("_Glossiness", 0.35f); }
        return m;
    }

    // Builds the model under an empty parent. 'props' receives one transform per motor, sorted by
    // quadrant. 'kind' picks the model; one that does not load falls back to the 7-inch quad.
    public static GameObject Build(List<Transform> props, DroneKind kind = DroneKind.Quad_7_Inch)
    {
        var m = Load(kind);
        // Any kind that fails tries the 7-inch quad next. A result of null only comes back when
        // the quad fails too.
        if (m == null && kind != DroneKind.Quad_7_Inch) m = Load(DroneKind.Quad_7_Inch);
        if (m == null) return null;
        var root = new GameObject("RadioStrike_FpvDrone");
        var model = new GameObject("Model").transform;
        model.SetParent(root.transform, false);
        var groups = new Dictionary<int, Transform>();
        foreach (var p in m.Parts)
        {
            Transform parent = model; var pivot = p.Pivot;
            if (p.Prop)
            {
                // All prop parts with the same motor number share one 'Prop' transform, so
                // spinning that transform turns every blade of the motor together.
                if (!groups.TryGetValue(p.Motor, out var g))
                {
                    g = new GameObject("Prop").transform;
                    g.SetParent(model, false);
                    g.localPosition = p.Pivot;
                    groups[p.Motor] = g;
                }
                parent = g;
                // Blade meshes sit relative to their group, which is already placed at the first
                // blade's pivot. The first blade lands at zero, and later blades of the same motor
                // keep their offset from it.
                pivot = p.Pivot - g.localPosition;
            }
            var go = new GameObject(p.Prop ? "Blades" : p.Name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pivot;
            go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // The clamp keeps the index inside Mats even for a part whose number was never checked
            // against the list.
            mr.sharedMaterial = m.Mats[System.Math.Min(p.Mat, m.Mats.Length - 1)];
            mr.shadowCastingMode = Perf.Shadows;
        }
        if (props != null)
        {
            var ordered = new List<Transform>(groups.Values);
            // Rotors end up ordered front left, front right, back right, back left, so index i of
            // 'props' always means the same corner whatever order the file listed them in.
            ordered.Sort((a, b) => Quadrant(a.localPosition).CompareTo(Quadrant(b.localPosition)));
            props.AddRange(ordered);
        }
        return root;
    }

    // Quadrant of a rotor: front left, front right, back right, back left.
    private static int Quadrant(Vector3 p) => p.z >= 0f ? (p.x < 0f ? 0 : 1) : (p.x >= 0f ? 2 : 3);
}
