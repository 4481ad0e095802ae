/*
 * Builds a small missile model at runtime and keeps the live instances animated. Create lazily
 * builds shared meshes and materials through Prepare, assembles the parts under a new root, adds
 * particle emitters and a point light, and records them all in the static Flying list. Orient,
 * Tick, Detach and Clear then find a missile's parts through that list by its root object. Entries
 * leave the list when Detach runs, when Tick finds the root destroyed, or when Clear runs, so
 * Create must run before the other calls can affect a root.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RadioStrike;

// The Mini Missile model, built at runtime rather than imported. The body pieces are solids of
// revolution: the side profile is revolved about the length axis (local +Z).
internal static class Missile
{
    /// <summary>
    /// Model length in local units along +Z, with the tail at z = 0 and the tip at z = Length.
    /// </summary>
    private const float Length = 3.6f;

    /// <summary>
    /// Radius of the straight tube, which Profile scales for the tail taper and the nose.
    /// </summary>
    private const float Radius = 0.16f;

    /// <summary>
    /// Fraction of the length where the nose starts. Profile's nose spans 0.36, so the radius
    /// reaches zero exactly at t = 1.
    /// </summary>
    private const float NoseStart = 0.64f;

    /// <summary>
    /// Segments around each ring. Rings hold Sides + 1 vertices because the seam vertex is
    /// duplicated.
    /// </summary>
    private const int Sides = 28;

    /// <summary>
    /// The meshes below are built once in Prepare and shared by every missile through sharedMesh.
    /// </summary>
    private static Mesh _body;

    private static Mesh _tip;

    private static Mesh _bandTail;

    private static Mesh _bandNose;

    private static Mesh _fin;

    private static Mesh _flame;

    /// <summary>
    /// Materials shared by all missiles. Paint can return null, and Create checks only _black.
    /// </summary>
    private static Material _black;

    private static Material _orange;

    private static Material _yellow;

    private static Material _tipMat;

    private static Material _flameMat;

    private static Material _flameCore;

    /// <summary>
    /// Set before Skin.Apply runs, so the skin is applied at most once even if Prepare is called
    /// again.
    /// </summary>
    private static bool _skinned;

    // Radius of the body at fraction t of its length: a slight taper at the tail, a straight tube,
    // then a rounded nose from NoseStart to the tip.
    private static float Profile(float t)
    {
        // Tail taper example: at t = 0.03, SmoothStep gives 0.5, so the radius is Radius × 0.91 =
        // 0.1456. At t = 0 it is Radius × 0.82 = 0.1312.
        if (t < 0.06f)
        {
            return Radius * Mathf.Lerp(0.82f, 1f, Mathf.SmoothStep(0f, 1f, t / 0.06f));
        }
        if (t < NoseStart)
        {
            return Radius;
        }
        // Nose example: at t = 0.82, a = 0.5 and 1 − a² = 0.75. That gives 0.75^0.62 ≈ 0.837, so
        // the radius is about 0.134. At t = 1 the radius is 0.
        float a = (t - NoseStart) / 0.36f;
        // Max keeps the base from going negative for t past 1, where Pow would give NaN.
        return Radius * Mathf.Pow(Mathf.Max(0f, 1f - a * a), 0.62f);
    }

    // A solid of revolution: for each ring along the length, push the profile radius out.
    private static Mesh Lathe(float from, float to, int rings, float grow, bool capStart, bool capEnd)
    {
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        int ringStride;
        // Builds rings + 1 rows of vertices, so rings must be at least 1. With 0 the fraction
        // below is 0/0 and becomes NaN.
        for (int ring = 0; ring <= rings; ring++)
        {
            // Example: the body uses Lathe(0, 0.985, 46). Ring 23 has u = 0.4925, which sits at z
            // ≈ 1.773.
            float u = Mathf.Lerp(from, to, (float)ring / (float)rings);
            // A grow above 1 pushes a shell just outside the body surface, as with the bands
            // (1.012) and the tip (1.02).
            float radius = Profile(u) * grow;
            for (int side = 0; side <= Sides; side++)
            {
                float angle = side / (float)Sides * (float)Math.PI * 2f;
                // The vertex at side 0 and the one at side Sides lie at the same position. This
                // lets the quad loop use side + 1 without wrapping the index.
                verts.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, u * Length));
            }
        }
        // Each ring holds Sides + 1 vertices, so this is the index stride between rings.
        ringStride = Sides + 1;
        for (int ring = 0; ring < rings; ring++)
        {
            for (int side = 0; side < Sides; side++)
            {
                // Each quad joins vertices side and side+1 on this ring to the same two on the next
                // ring. It is split into two triangles wound so the outside faces outward.
                int i00 = ring * ringStride + side;
                int i01 = i00 + 1;
                // Example: on ring 1, side 0, i00 = 29 and i10 = 58.
                int i10 = i00 + ringStride;
                int i11 = i10 + 1;
                tris.Add(i00);
                tris.Add(i01);
                tris.Add(i10);
                tris.Add(i01);
                tris.Add(i11);
                tris.Add(i10);
            }
        }
        // Caps are appended after all tube vertices, so the tube indices above stay valid.
        if (capStart)
        {
            Cap(verts, tris, from, grow, false);
        }
        if (capEnd)
        {
            Cap(verts, tris, to, grow, true);
        }
        return Build(verts, tris, "RadioStrike_MissileBody");
    }

    // Closes one end of a lathed section with a triangle fan around its centre.
    private static void Cap(List<Vector3> verts, List<int> tris, float t, float grow, bool facingForward)
    {
        // The centre and rim get their own vertices rather than reusing the tube ring.
        // RecalculateNormals then gives the cap flat normals and keeps its edge sharp.
        int centre = verts.Count;
        verts.Add(new Vector3(0f, 0f, t * Length));
        float radius = Profile(t) * grow;
        int rimFirst = verts.Count;
        for (int i = 0; i <= Sides; i++)
        {
            float angle = i / (float)Sides * (float)Math.PI * 2f;
            verts.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, t * Length));
        }
        for (int j = 0; j < Sides; j++)
        {
            // The winding is reversed between the two ends, so each cap faces outward along ±Z.
            if (facingForward)
            {
                tris.Add(centre);
                tris.Add(rimFirst + j);
                tris.Add(rimFirst + j + 1);
            }
            else
            {
                tris.Add(centre);
                tris.Add(rimFirst + j + 1);
                tris.Add(rimFirst + j);
            }
        }
    }

    // One swept-back fin plate with thickness, its root sitting at the body surface.
    private static Mesh FinMesh()
    {
        // Values are in radial/length coordinates. The root at 0.152 lies slightly inside the 0.16
        // body radius, so the fin meets the surface without a gap.
        float root = 0.152f;
        float span = 0.19999999f;
        float halfThickness = 0.008f;
        // Each point is (distance out from the axis, z). The fin runs from z = −0.036 to z =
        // 0.468, near the tail.
        Vector2[] outline = new Vector2[4]
        {
            new Vector2(root, 0f),
            new Vector2(root, 0.46799996f),
            new Vector2(root + span, 0.126f),
            new Vector2(root + span, -0.036f)
        };
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        // Two copies of the outline, offset ±halfThickness along X. Y becomes the outward
        // direction, and Create spins each copy about Z.
        foreach (float x in new float[2] { halfThickness, -halfThickness })
        {
            int faceFirst = verts.Count;
            foreach (Vector2 p in outline)
            {
                verts.Add(new Vector3(x, p.x, p.y));
            }
            // The two faces use opposite winding, so each one faces away from the plate's centre.
            if (x < 0f)
            {
                tris.Add(faceFirst);
                tris.Add(faceFirst + 1);
                tris.Add(faceFirst + 2);
                tris.Add(faceFirst);
                tris.Add(faceFirst + 2);
                tris.Add(faceFirst + 3);
            }
            else
            {
                tris.Add(faceFirst);
                tris.Add(faceFirst + 2);
                tris.Add(faceFirst + 1);
                tris.Add(faceFirst);
                tris.Add(faceFirst + 3);
                tris.Add(faceFirst + 2);
            }
        }
        // Each outline edge gets its own four vertices for flat normals. Both windings are added,
        // so the thin rim is visible from either side.
        for (int j = 0; j < 4; j++)
        {
            int next = (j + 1) % 4;
            int edgeFirst = verts.Count;
            verts.Add(new Vector3(halfThickness, outline[j].x, outline[j].y));
            verts.Add(new Vector3(halfThickness, outline[next].x, outline[next].y));
            verts.Add(new Vector3(-halfThickness, outline[j].x, outline[j].y));
            verts.Add(new Vector3(-halfThickness, outline[next].x, outline[next].y));
            tris.Add(edgeFirst);
            tris.Add(edgeFirst + 2);
            tris.Add(edgeFirst + 1);
            tris.Add(edgeFirst + 1);
            tris.Add(edgeFirst + 2);
            tris.Add(edgeFirst + 3);
            tris.Add(edgeFirst);
            tris.Add(edgeFirst + 1);
            tris.Add(edgeFirst + 2);
            tris.Add(edgeFirst + 1);
            tris.Add(edgeFirst + 3);
            tris.Add(edgeFirst + 2);
        }
        return Build(verts, tris, "RadioStrike_MissileFin");
    }

    // The flame: a double-sided pointed cone trailing back from the nozzle, length 1.
    private static Mesh FlameMesh()
    {
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        float baseRadius = 0.111999996f;
        float length = 1f;
        // The apex sits at z = −1 behind the nozzle, with the base ring at z = 0. Scaling local Z
        // in Tick therefore stretches the flame backward.
        verts.Add(new Vector3(0f, 0f, -length));
        for (int i = 0; i <= Sides; i++)
        {
            float angle = i / (float)Sides * (float)Math.PI * 2f;
            verts.Add(new Vector3(Mathf.Cos(angle) * baseRadius, Mathf.Sin(angle) * baseRadius, 0f));
        }
        for (int j = 0; j < Sides; j++)
        {
            // Each side triangle is added in both windings, so the cone shows from inside and
            // outside.
            tris.Add(0);
            tris.Add(j + 1);
            tris.Add(j + 2);
            tris.Add(0);
            tris.Add(j + 2);
            tris.Add(j + 1);
        }
        return Build(verts, tris, "RadioStrike_MissileFlame");
    }

    // Turns vertex and triangle lists into a mesh with generated UVs, normals, tangents and bounds.
    internal static Mesh Build(List<Vector3> verts, List<int> tris, string name)
    {
        Mesh mesh = new Mesh();
        mesh.name = name;
        // Vertices are assigned before triangles, because Unity rejects triangle indices beyond
        // the current vertex count.
        mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
        mesh.triangles = new Il2CppStructArray<int>(tris.ToArray());
        mesh.uv = new Il2CppStructArray<Vector2>(AutoUV(verts));
        mesh.RecalculateNormals();
        try
        {
            // Any exception from tangent generation is swallowed, and the mesh is still returned
            // with normals and bounds.
            mesh.RecalculateTangents();
        }
        catch
        {
        }
        mesh.RecalculateBounds();
        // Keeps the cached meshes from being freed by Resources.UnloadUnusedAssets while the
        // static fields still hold them.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    // Generates UVs from the bounding box: flat pieces get a planar projection along their thinnest
    // axis, everything else a cylindrical projection around its longest axis.
    private static Vector2[] AutoUV(List<Vector3> v)
    {
        Vector2[] array = new Vector2[v.Count];
        if (v.Count == 0)
        {
            return array;
        }
        Vector3 min = v[0];
        Vector3 max = v[0];
        foreach (Vector3 item in v)
        {
            min = Vector3.Min(min, item);
            max = Vector3.Max(max, item);
        }
        Vector3 size = max - min;
        Vector3 centre = (min + max) * 0.5f;
        float thinnest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
        float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // A piece counts as flat when its thinnest extent is under 18% of its longest. Example:
        // the fin is 0.016 × 0.2 × 0.504, so it is flat and projects on (y, z). The body is 0.32 ×
        // 0.32 × about 3.55, so it is also flat; X and Y tie and Y wins, giving (x, z). The flame
        // (0.224 × 0.224 × 1) takes the same path.
        bool flat = thinnest < longest * 0.18f;
        for (int i = 0; i < v.Count; i++)
        {
            Vector3 local = v[i] - centre;
            if (flat)
            {
                // Exact float comparison is fine here because thinnest was chosen from these very
                // components. When two axes tie, Y wins first, then X.
                if (size.y == thinnest)
                {
                    array[i] = new Vector2(local.x, local.z);
                }
                else if (size.x == thinnest)
                {
                    array[i] = new Vector2(local.y, local.z);
                }
                else
                {
                    array[i] = new Vector2(local.x, local.y);
                }
            }
            else if (size.z >= size.x && size.z >= size.y)
            {
                Vector2 radial = new Vector2(local.x, local.y);
                float radialLen = radial.magnitude;
                // U is roughly arc length, the angle times the radius. Abs mirrors the two halves
                // so U has no jump at ±π. The 0.05 floor keeps vertices near the axis from
                // collapsing to U = 0.
                array[i] = new Vector2(Mathf.Abs(Mathf.Atan2(local.y, local.x)) * Mathf.Max(radialLen, 0.05f), local.z);
            }
            else if (size.x >= size.y)
            {
                Vector2 radial = new Vector2(local.y, local.z);
                float radialLen = radial.magnitude;
                array[i] = new Vector2(Mathf.Abs(Mathf.Atan2(local.y, local.z)) * Mathf.Max(radialLen, 0.05f), local.x);
            }
            else
            {
                Vector2 radial = new Vector2(local.x, local.z);
                float radialLen = radial.magnitude;
                array[i] = new Vector2(Mathf.Abs(Mathf.Atan2(local.x, local.z)) * Mathf.Max(radialLen, 0.05f), local.y);
            }
        }
        return array;
    }

    // A lit material with the given base colour, smoothness, metalness and optional emission.
    internal static Material Paint(Color c, float smooth, float metal, Color glow)
    {
        // Returns null when no lit shader is found, and Create treats a null _black as a signal to
        // build nothing.
        Shader shader = Fx.RealLitShader();
        if (shader == null)
        {
            return null;
        }
        Material mat = new Material(shader);
        mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        mat.name = "RadioStrike_Missile";
        // Both property-name sets are tried. A shader that has only one of them still gets colour,
        // smoothness and metalness.
        if (mat.HasProperty("_BaseColor"))
        {
            mat.SetColor("_BaseColor", c);
        }
        if (mat.HasProperty("_Color"))
        {
            mat.SetColor("_Color", c);
        }
        if (mat.HasProperty("_Smoothness"))
        {
            mat.SetFloat("_Smoothness", smooth);
        }
        if (mat.HasProperty("_Glossiness"))
        {
            mat.SetFloat("_Glossiness", smooth);
        }
        if (mat.HasProperty("_Metallic"))
        {
            mat.SetFloat("_Metallic", metal);
        }
        // Passing Color.black skips emission entirely. The tip's glow uses components above 1,
        // giving an HDR emission colour.
        if (glow.maxColorComponent > 0f && mat.HasProperty("_EmissionColor"))
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", glow);
        }
        return mat;
    }

    // Builds the shared meshes and materials once.
    private static void Prepare()
    {
        // Each asset is null-checked on its own, so a later call rebuilds only what is still
        // missing.
        if (_body == null)
        {
            // The body ends open at t = 0.985, where its radius is about 0.034. That end lies
            // inside the tip shell (0.955 to 1, scaled 1.02), which closes to a point at t = 1.
            _body = Lathe(0f, 0.985f, 46, 1f, capStart: true, capEnd: false);
        }
        if (_tip == null)
        {
            _tip = Lathe(0.955f, 1f, 6, 1.02f, capStart: false, capEnd: false);
        }
        if (_bandTail == null)
        {
            _bandTail = Lathe(0.165f, 0.19f, 1, 1.012f, capStart: false, capEnd: false);
        }
        if (_bandNose == null)
        {
            _bandNose = Lathe(0.60499996f, 0.62799996f, 1, 1.012f, capStart: false, capEnd: false);
        }
        if (_fin == null)
        {
            _fin = FinMesh();
        }
        if (_flame == null)
        {
            _flame = FlameMesh();
        }
        if (_black == null)
        {
            _black = Paint(new Color(0.025f, 0.025f, 0.030f), 0.88f, 0.35f, Color.black);
        }
        if (_orange == null)
        {
            _orange = Paint(new Color(0.85f, 0.38f, 0.05f), 0.6f, 0.1f, Color.black);
        }
        if (_yellow == null)
        {
            _yellow = Paint(new Color(0.95f, 0.78f, 0.05f), 0.6f, 0.1f, Color.black);
        }
        if (_tipMat == null)
        {
            _tipMat = Paint(new Color(0.35f, 0.05f, 0.02f), 0.7f, 0.2f, new Color(1.2f, 0.25f, 0.05f));
        }
        if (!_skinned && _black != null)
        {
            _skinned = true;
            // The skin is applied to the three body paints only. The glowing tip material is left
            // as built.
            foreach (Material item in new Material[3] { _black, _orange, _yellow })
            {
                Skin.Apply(item, Skin.Kind.Worn, 1.2f);
            }
        }
    }

    /// <summary>
    /// Creates one child with identity local transform. Mesh and material are shared, not copied,
    /// and a null material leaves the renderer with none assigned.
    /// </summary>
    private static GameObject Part(string name, Mesh mesh, Material mat, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        if (mat != null)
        {
            renderer.sharedMaterial = mat;
        }
        renderer.shadowCastingMode = Perf.Shadows;
        renderer.receiveShadows = true;
        return go;
    }

    public static GameObject Create()
    {
        try
        {
            Prepare();
            // Null here means no lit shader was found, so no model is made.
            if (_black == null)
            {
                return null;
            }
            GameObject root = new GameObject("RadioStrike_MiniMissile");
            Transform parent = root.transform;
            Part("Body", _body, _black, parent);
            Part("Tip", _tip, _tipMat, parent);
            Part("TailBand", _bandTail, _orange, parent);
            Part("NoseBand", _bandNose, _yellow, parent);
            for (int i = 0; i < 4; i++)
            {
                // The four fins sit at 45°, 135°, 225° and 315° around the length axis.
                Part("Fin", _fin, _black, parent).transform.localRotation = Quaternion.Euler(0f, 0f, 45f + i * 90f);
            }
            ParticleSystem fire = MakeFire(parent);
            GameObject flame = null;
            // The mesh flame is made only when no fire particle system could be cloned. The bright
            // core mesh is added either way.
            if (fire == null)
            {
                flame = Part("Flame", _flame, Fx.UnlitMaterial(new Color(1f, 0.5f, 0.12f)), parent);
                flame.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            }
            GameObject core = Part("FlameCore", _flame, Fx.UnlitMaterial(new Color(1f, 0.93f, 0.7f)), parent);
            core.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            // This base scale must match the one Tick reapplies each frame, with only Z changed by
            // the flicker.
            core.transform.localScale = new Vector3(0.5f, 0.5f, 0.3f);
            GameObject glowObject = new GameObject("Glow");
            glowObject.transform.SetParent(parent, false);
            glowObject.transform.localPosition = new Vector3(0f, 0f, -0.5f);
            Light glow = glowObject.AddComponent<Light>();
            // Under Perf.Lite the light is still created and configured, only disabled, so Tick
            // can keep setting its intensity.
            if (Perf.Lite)
            {
                glow.enabled = false;
            }
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.6f, 0.25f);
            glow.range = 9f;
            glow.intensity = 4f;
            glow.shadows = LightShadows.None;
            Flying.Add(new Live
            {
                Root = root,
                Flame = flame != null ? flame.transform : null,
                Core = core.transform,
                Glow = glow,
                Trail = MakeTrail(parent),
                Soot = MakeSoot(parent),
                Spin = Random.Range(60f, 120f) * (Random.value < 0.5f ? -1f : 1f)
            });
            return root;
        }
        catch (Exception ex)
        {
            // On failure the method returns null. Any objects already created under the root are
            // not cleaned up here.
            if (Settings.DebugLogging.Value)
            {
                Main.Log.Warning("Mini Missile model failed: " + ex.Message);
            }
            return null;
        }
    }

    private static ParticleSystem CloneEmitter(ParticleSystem src, Transform parent, string name, Vector3 localPos, Quaternion localRot)
    {
        // The clone is activated and then stopped with clearing. It starts with no particles
        // inherited from the template's state.
        GameObject go = Object.Instantiate<GameObject>(src.gameObject);
        go.name = name;
        go.SetActive(true);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = localRot;
        go.transform.localScale = Vector3.one;
        ParticleSystem ps = go.GetComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return ps;
    }

    private static void SetSpeed(ParticleSystem.MainModule main, float lo, float hi)
    {
        try
        {
            // If the min–max curve cannot be set, it falls back to one multiplier at the midpoint.
            // For example, 9 and 15 become 12.
            main.startSpeed = new ParticleSystem.MinMaxCurve(lo, hi);
        }
        catch
        {
            try
            {
                main.startSpeedMultiplier = (lo + hi) * 0.5f;
            }
            catch
            {
            }
        }
    }

    // Lets smoke puffs grow over their life and drift with some turbulence.
    private static void Billow(ParticleSystem ps, float grow, float turbulence)
    {
        try
        {
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size runs from 1/grow to 1 over each particle's life. The trail's grow of 4.5 starts
            // puffs at about 22% of their start size.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f / grow, 1f, 1f));
        }
        catch
        {
        }
        try
        {
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(turbulence);
            noise.frequency = 0.35f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.2f);
            noise.damping = true;
        }
        catch
        {
        }
    }

    private static ParticleSystem MakeFire(Transform parent)
    {
        ParticleSystem template = SmokeCloud.FireTemplate;
        bool isFire = template != null;
        if (template == null)
        {
            template = SmokeCloud.Template;
        }
        if (template == null)
        {
            return null;
        }
        try
        {
            // The 180° turn about Y makes the cone emit toward −Z, out of the nozzle.
            ParticleSystem ps = CloneEmitter(template, parent, "RadioStrike_MissileFire", new Vector3(0f, 0f, -0.02f), Quaternion.Euler(0f, 180f, 0f));
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.startDelayMultiplier = 0f;
            // At 9 to 15 units/s for 0.07 to 0.16 s, the particles travel about 0.6 to 2.4 units,
            // which forms a short jet.
            SmokeCloud.SetLifetime(main, 0.07f, 0.16f);
            SmokeCloud.SetSize(main, 0.22f, 0.48f);
            SetSpeed(main, 9f, 15f);
            main.gravityModifierMultiplier = 0f;
            // Local simulation keeps the jet attached to the moving missile rather than leaving it
            // behind in the world.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 250;
            try
            {
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            }
            catch
            {
            }
            // The paler tint is used with the dedicated fire template. The orange tint colours the
            // smoke fallback.
            SmokeCloud.TrySetColor(main, isFire ? new Color(1f, 0.9f, 0.75f, 1f) : new Color(1f, 0.62f, 0.22f, 0.95f));
            try
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 6f;
                shape.radius = 0.06f;
            }
            catch
            {
            }
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTimeMultiplier = 260f;
            ps.Play(true);
            return ps;
        }
        catch (Exception ex)
        {
            if (Settings.DebugLogging.Value)
            {
                Main.Log.Warning("Missile fire failed: " + ex.Message);
            }
            return null;
        }
    }

    private static ParticleSystem MakeTrail(Transform parent)
    {
        ParticleSystem template = SmokeCloud.Template;
        if (template == null)
        {
            return null;
        }
        try
        {
            // Placed 0.9 behind the tail, the same offset Tick uses for its fallback puffs.
            ParticleSystem ps = CloneEmitter(template, parent, "RadioStrike_MissileTrail", new Vector3(0f, 0f, -0.9f), Quaternion.Euler(0f, 180f, 0f));
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startDelayMultiplier = 0f;
            SmokeCloud.SetLifetime(main, 5f, 8f);
            SmokeCloud.SetSize(main, 0.45f, 0.8f);
            SetSpeed(main, 0.3f, 1.2f);
            main.gravityModifierMultiplier = -0.006f;
            // World simulation leaves puffs where they were emitted, so the trail traces the
            // flight path.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // 200 puffs/s for up to 8 s would be 1600 particles, so this cap of 1400 limits the
            // trail.
            main.maxParticles = 1400;
            try
            {
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            }
            catch
            {
            }
            SmokeCloud.TrySetColor(main, new Color(0.94f, 0.93f, 0.91f, 0.62f));
            try
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 12f;
                shape.radius = 0.1f;
            }
            catch
            {
            }
            Billow(ps, 4.5f, 0.6f);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTimeMultiplier = 200f;
            ps.Play(true);
            return ps;
        }
        catch (Exception ex)
        {
            if (Settings.DebugLogging.Value)
            {
                Main.Log.Warning("Missile trail failed: " + ex.Message);
            }
            return null;
        }
    }

    private static ParticleSystem MakeSoot(Transform parent)
    {
        ParticleSystem template = SmokeCloud.Template;
        if (template == null)
        {
            return null;
        }
        try
        {
            ParticleSystem ps = CloneEmitter(template, parent, "RadioStrike_MissileSoot", new Vector3(0f, 0f, -0.6f), Quaternion.Euler(0f, 180f, 0f));
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startDelayMultiplier = 0f;
            SmokeCloud.SetLifetime(main, 0.9f, 1.6f);
            SmokeCloud.SetSize(main, 0.3f, 0.55f);
            SetSpeed(main, 0.5f, 1.5f);
            main.gravityModifierMultiplier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            SmokeCloud.TrySetColor(main, new Color(0.4f, 0.38f, 0.36f, 0.5f));
            try
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 8f;
                shape.radius = 0.06f;
            }
            catch
            {
            }
            Billow(ps, 2.5f, 0.3f);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            // At 90/s with lifetimes up to 1.6 s, about 144 particles are alive, well under the
            // 300 cap. A failure here returns null without logging.
            emission.rateOverTimeMultiplier = 90f;
            ps.Play(true);
            return ps;
        }
        catch
        {
            return null;
        }
    }

    // Unparents the smoke emitters of a missile so its trail lingers and fades after the missile is gone.
    public static void Detach(GameObject root)
    {
        // The loop runs backward so RemoveAt does not shift entries still to be visited.
        for (int i = Flying.Count - 1; i >= 0; i--)
        {
            Live live = Flying[i];
            if (live.Root != root)
            {
                continue;
            }
            try
            {
                foreach (ParticleSystem ps in new ParticleSystem[] { live.Trail, live.Soot })
                {
                    if (ps == null)
                    {
                        continue;
                    }
                    // The world position is kept. Emission stops, but existing puffs finish their
                    // life. The 10 s delay outlasts the trail's 8 s maximum lifetime.
                    ps.transform.SetParent(null, true);
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    Object.Destroy(ps.gameObject, 10f);
                }
            }
            catch
            {
            }
            // The entry is removed even if detaching threw. The root itself stays for the caller
            // to destroy, and Tick no longer animates it.
            Flying.RemoveAt(i);
        }
    }

    // Points the missile along its flight direction and rolls it at its own spin rate.
    public static void Orient(GameObject root, Vector3 flightDir)
    {
        if (root == null || flightDir.sqrMagnitude < 1e-06f)
        {
            return;
        }
        // A root not found in Flying rolls at a default 90°/s.
        float roll = Time.time * 90f;
        foreach (Live live in Flying)
        {
            if (live.Root == root)
            {
                roll = Time.time * live.Spin;
                break;
            }
        }
        // The roll comes from absolute time, not accumulated, and is applied after LookRotation,
        // so it spins about the model's own +Z length axis.
        root.transform.rotation = Quaternion.LookRotation(flightDir.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, roll);
    }

    // Flickers the flame and glow; without a trail emitter, drops smoke puffs behind the missile instead.
    public static void Tick()
    {
        float now = Time.time;
        for (int i = Flying.Count - 1; i >= 0; i--)
        {
            Live live = Flying[i];
            // Unity's null check is also true for destroyed objects, so destroyed missiles drop
            // out here.
            if (live.Root == null)
            {
                Flying.RemoveAt(i);
                continue;
            }
            try
            {
                // The flicker ranges from about 0.78 to 1.22: a fast ±0.12 sine plus ±0.1 noise.
                // The glow intensity therefore stays between about 4.67 and 5.33.
                float flicker = 1f + Mathf.Sin(now * 47f) * 0.12f + Random.Range(-0.1f, 0.1f);
                if (live.Flame != null)
                {
                    live.Flame.localScale = new Vector3(1f, 1f, 1.1f * flicker);
                }
                if (live.Core != null)
                {
                    live.Core.localScale = new Vector3(0.5f, 0.5f, 0.3f * flicker);
                }
                if (live.Glow != null)
                {
                    live.Glow.intensity = 3.5f + flicker * 1.5f;
                }
                // NextPuff starts at 0, so the first Tick puffs at once. After that a puff follows
                // every 0.03 s.
                if (live.Trail == null && now >= live.NextPuff)
                {
                    live.NextPuff = now + 0.03f;
                    Fx.TrailPuff(live.Root.transform.position - live.Root.transform.forward * 0.9f + Random.insideUnitSphere * 0.08f, Random.insideUnitSphere * 0.4f, Random.Range(0.45f, 0.75f), Random.Range(1.6f, 2.6f));
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Destroys every listed root with its children. Trails already unparented by Detach are not in
    /// the list and expire on their own timers.
    /// </summary>
    public static void Clear()
    {
        foreach (Live live in Flying)
        {
            if (live.Root != null)
            {
                Object.Destroy(live.Root);
            }
        }
        Flying.Clear();
    }

    /// <summary>
    /// Shared by all static methods and keyed by Root. Each Create adds exactly one entry.
    /// </summary>
    private static readonly List<Missile.Live> Flying = new List<Missile.Live>();

    private sealed class Live
    {
        public GameObject Root;

        public Transform Flame;

        public Transform Core;

        public Light Glow;

        public ParticleSystem Trail;

        public ParticleSystem Soot;

        /// <summary>
        /// Time of the next fallback smoke puff. Only used when Trail is null.
        /// </summary>
        public float NextPuff;

        public float Spin;
    }
}
