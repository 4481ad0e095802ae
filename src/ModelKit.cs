/*
 * Loads custom models from embedded resources and instantiates them as child objects. Load caches
 * each parsed model by name and records failures, so a name is read from resources at most once.
 * Read picks the Quest or PC detail file from Perf.Lite, unzips it if it starts with the gzip
 * magic bytes, checks the "FPVM" header, then builds one material per texture name and one mesh
 * per part, using the float or the quantized layout by version. Build places each part at its
 * pivot under the given parent, and returns false when the model cannot be loaded. The cache key
 * is the name alone, so the detail level chosen on first load stays for that name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace RadioStrike
{
    /// <summary>
    /// Custom models. The model files are embedded "FPVM" binaries that carry mesh parts
    /// (vertices, normals, UVs, triangles) plus the names of their JPEG textures. Each part's
    /// mesh is centred at its pivot. When a model is absent the caller falls back to the
    /// primitive builds.
    /// </summary>
    internal static class ModelKit
    {
        /// <summary>
        /// Resource names are "RadioStrike.Model." plus the file name; a missing resource gives a
        /// null stream, which callers treat as "model absent".
        /// </summary>
        private static System.IO.Stream Res(string file)
        {
            // Look the resource up on ModelKit's own assembly.
            return typeof(ModelKit).Assembly
                .GetManifestResourceStream("RadioStrike.Model." + file);
        }

        /// <summary>
        /// One length byte, so a name has at most 255 characters; the count is in characters as
        /// decoded by the reader, not raw bytes.
        /// </summary>
        private static string ReadName(BinaryReader r) => new string(r.ReadChars(r.ReadByte()));

        /// <summary>One mesh part of a loaded model.</summary>
        private sealed class Part
        {
            public string Name;
            /// <summary>
            /// Index into Loaded.Mats.
            /// </summary>
            public int Mat;
            /// <summary>
            /// Local position of the part under the model root; the mesh is authored around this
            /// point.
            /// </summary>
            public Vector3 Pivot;
            public Mesh Mesh;
        }

        private sealed class Loaded
        {
            public List<Part> Parts;
            public Material[] Mats;
        }

        /// <summary>
        /// Successfully parsed models, shared by every Build call with the same name.
        /// </summary>
        private static readonly Dictionary<string, Loaded> Cache = new Dictionary<string, Loaded>();
        /// <summary>
        /// Names that failed once; they are never read again.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();

        private static Loaded Load(string name)
        {
            if (Cache.TryGetValue(name, out var hit)) return hit;
            if (Failed.Contains(name)) return null;
            Loaded loaded;
            try { loaded = Read(name); }
            catch (Exception e) { Main.Log.Warning("Model '" + name + "' failed: " + e.Message); loaded = null; }
            // Both a null result (missing file, bad header, unknown version, missing texture or
            // shader) and a thrown exception end here.
            if (loaded == null) { Failed.Add(name); return null; }
            Cache[name] = loaded;
            Main.Log.Msg("Model loaded: " + name + " (" + (Perf.Lite ? "Quest" : "PC") + " detail, " +
                         loaded.Parts.Count + " parts)");
            return loaded;
        }

        private static Loaded Read(string name)
        {
            // Lite (Quest) and PC detail files; a file may be gzipped (magic sniffed).
            byte[] raw;
            using (var s = Res(name + (Perf.Lite ? "_q.bin" : "_pc.bin")))
            {
                if (s == null) return null;
                raw = ReadAll(s);
            }
            // 0x1F 0x8B is the gzip signature; plain files are used as they are.
            if (raw.Length > 2 && raw[0] == 0x1F && raw[1] == 0x8B) raw = Gunzip(raw);
            using (var r = new BinaryReader(new MemoryStream(raw)))
            {
                if (new string(r.ReadChars(4)) != "FPVM") return null;
                int ver = r.ReadInt32();
                if (ver != 2 && ver != 3) return null;             // 2 = float mesh, 3 = quantized mesh
                // The seven header floats are read only to keep the reader aligned with the
                // material table.
                for (int i = 0; i < 7; i++) r.ReadSingle();      // header floats, unused
                int nMats = r.ReadInt32();
                var mats = new Material[nMats];
                for (int i = 0; i < nMats; i++)
                {
                    string tex = ReadName(r);
                    mats[i] = MakeMat(tex + (Perf.Lite ? "_q.jpg" : "_pc.jpg"));
                    // One missing texture or shader fails the whole model, so Build falls back to
                    // the primitives.
                    if (mats[i] == null) return null;
                }
                int nParts = r.ReadInt32();
                var parts = new List<Part>();
                for (int i = 0; i < nParts; i++)
                {
                    var p = new Part();
                    p.Name = ReadName(r);
                    // Two bytes are skipped to reach the material index.
                    r.ReadByte(); r.ReadSByte();                 // unused
                    p.Mat = r.ReadByte();
                    p.Pivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // Each mesh is named after the model and part, for example "RadioStrike_" +
                    // name + "_" + part.
                    p.Mesh = ver == 3 ? ReadMesh3(r, name + "_" + p.Name) : ReadMesh(r, name + "_" + p.Name);
                    // An out-of-range material index falls back to the first material.
                    if (p.Mat >= mats.Length) p.Mat = 0;
                    parts.Add(p);
                }
                return new Loaded { Parts = parts, Mats = mats };
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static byte[] Gunzip(byte[] raw)
        {
            using (var m = new MemoryStream(raw))
            using (var g = new System.IO.Compression.GZipStream(m, System.IO.Compression.CompressionMode.Decompress))
            using (var o = new MemoryStream())
            {
                // The whole file is decompressed into memory before parsing.
                g.CopyTo(o);
                return o.ToArray();
            }
        }

        private static byte[] ReadAll(System.IO.Stream s)
        {
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        /// <summary>Quantized (version-3) mesh block: u16 positions and UVs scaled from an offset, sbyte normals.</summary>
        private static Mesh ReadMesh3(BinaryReader r, string name)
        {
            int n = r.ReadInt32();
            var bmin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Positions are u16 steps from bmin: with bmin.x = -0.5, step 0.001 and raw 500, x =
            // -0.5 + 0.5 = 0.
            var posStep = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var verts = new Vector3[n];
            for (int i = 0; i < n; i++)
                verts[i] = new Vector3(bmin.x + r.ReadUInt16() * posStep.x,
                                       bmin.y + r.ReadUInt16() * posStep.y,
                                       bmin.z + r.ReadUInt16() * posStep.z);
            var normals = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Normals are signed bytes; a vector this short points nowhere, so e.g. (0,127,0)
                // normalises to (0,1,0) and (0,0,0) becomes up.
                var nv = new Vector3(r.ReadSByte(), r.ReadSByte(), r.ReadSByte());
                normals[i] = nv.sqrMagnitude > 0.5f ? nv.normalized : Vector3.up;
            }
            var uvLo = new Vector2(r.ReadSingle(), r.ReadSingle());
            var uvStep = new Vector2(r.ReadSingle(), r.ReadSingle());
            var uvs = new Vector2[n];
            // UVs use the same offset-plus-step scheme, with uvStep as the step.
            for (int i = 0; i < n; i++) uvs[i] = new Vector2(uvLo.x + r.ReadUInt16() * uvStep.x,
                                                             uvLo.y + r.ReadUInt16() * uvStep.y);
            // The count is triangles, so it is multiplied by 3 for indices; indices are u16, so at
            // most 65536 vertices are addressable.
            var tris = new int[r.ReadInt32() * 3];
            for (int i = 0; i < tris.Length; i++) tris[i] = r.ReadUInt16();
            var mesh = new Mesh();
            mesh.name = "RadioStrike_" + name;
            // Il2CppStructArray wraps the managed arrays for the IL2CPP Mesh setters.
            mesh.vertices = new Il2CppStructArray<Vector3>(verts);
            mesh.normals = new Il2CppStructArray<Vector3>(normals);
            mesh.uv = new Il2CppStructArray<Vector2>(uvs);
            mesh.triangles = new Il2CppStructArray<int>(tris);
            // Bounds are rebuilt from the new vertices so culling uses the real extent.
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        private static Mesh ReadMesh(BinaryReader r, string name)
        {
            // Version-2 layout: all positions, then all normals, then all UVs, each as raw floats.
            int n = r.ReadInt32();
            var verts = new Vector3[n];
            var normals = new Vector3[n];
            var uvs = new Vector2[n];
            for (int i = 0; i < n; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++) uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            var tris = new int[r.ReadInt32() * 3];
            for (int i = 0; i < tris.Length; i++) tris[i] = r.ReadUInt16();
            var mesh = new Mesh();
            mesh.name = "RadioStrike_" + name;
            mesh.vertices = new Il2CppStructArray<Vector3>(verts);
            mesh.normals = new Il2CppStructArray<Vector3>(normals);
            mesh.uv = new Il2CppStructArray<Vector2>(uvs);
            mesh.triangles = new Il2CppStructArray<int>(tris);
            mesh.RecalculateBounds();
            // Unclaimed meshes must not be unloaded.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        /// <summary>
        /// Albedo JPEG + the game's lit shader. Glass textures take a smoked tint and a
        /// higher smoothness than the rest.
        /// </summary>
        private static Material MakeMat(string tex)
        {
            var albedo = LoadTex(tex);
            var shader = Fx.RealLitShader();
            // Returning null here makes Read reject the model.
            if (shader == null || albedo == null) return null;
            var m = new Material(shader);
            m.name = "RadioStrike_" + tex;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Both texture and colour are set under two property-name schemes, so whichever the
            // shader has is filled.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", albedo);
            if (m.HasProperty("_MainTex"))  m.SetTexture("_MainTex", albedo);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Color"))     m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Metallic"))  m.SetFloat("_Metallic", 0.2f);
            // Glass parts take a smoked tint in both base-colour slots.
            bool glass = tex.StartsWith("hawkglass");
            if (glass)
            {
                var smoked = new Color(0.32f, 0.38f, 0.42f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", smoked);
                if (m.HasProperty("_Color"))     m.SetColor("_Color", smoked);
            }
            // Glass is glossy at 0.9; every other part stays at 0.32.
            float sm = glass ? 0.9f : 0.32f;
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", sm);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", sm);
            return m;
        }

        private static Texture2D LoadTex(string file)
        {
            using (var s = Res(file))
            {
                if (s == null) return null;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends.
                var data = new byte[s.Length];
                int o = 0;
                while (o < data.Length)
                {
                    int k = s.Read(data, o, data.Length - o);
                    if (k <= 0) break;
                    o += k;
                }
                // The 2x2 size is replaced by LoadImage; mipmaps are on and the texture is sampled
                // as sRGB.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                tex.name = "RadioStrike_" + file;
                // The final true makes the texture non-readable after upload, dropping its CPU
                // copy.
                if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(data), true)) return null;
                // "hawk" textures repeat, the rest clamp.
                tex.wrapMode = file.StartsWith("hawk") ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                // Quest detail uses anisotropy 1, PC uses 4.
                tex.anisoLevel = Perf.Lite ? 1 : 4;
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return tex;
            }
        }

        /// <summary>Builds the model as children of <paramref name="parent"/>. Returns false → use the primitives.</summary>
        public static bool Build(string name, Transform parent, Dictionary<string, Transform> parts)
        {
            var model = Load(name);
            if (model == null) return false;
            foreach (var p in model.Parts)
            {
                var go = new GameObject(p.Name);
                // Passing false keeps the local pivot and rotation relative to the parent rather
                // than world space.
                go.transform.SetParent(parent, false);
                go.transform.localPosition = p.Pivot;        // mesh is centred at its pivot
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = p.Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                // Math.Min keeps the index within the material array.
                mr.sharedMaterial = model.Mats[Math.Min(p.Mat, model.Mats.Length - 1)];
                mr.shadowCastingMode = Perf.Shadows;
                // Parts with the same name overwrite each other in the map, so the last one wins.
                if (parts != null) parts[p.Name] = go.transform;
            }
            return true;
        }
    }
}
