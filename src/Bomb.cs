/*
 * Builds a procedural bomb model and aims it in flight. The body, fin and cube meshes and the
 * materials are cached in static fields shared by every bomb. Warmup fills whichever caches are
 * still empty, and Create calls it anyway, adds fallback materials for any that failed, then
 * assembles the bomb hierarchy through Part. Orient only rotates the root, so it works on any
 * object Create returned.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace RadioStrike;

// Procedural precision-bomb model: a round body with nose and tail taper, four swept
// fins with root plates, four strakes along the body and two bands.
internal static class Bomb
{
    /// <summary>
    /// Model-space z runs from 0 at Profile's t = 0 to Length at t = 1, and Radius is the widest
    /// cross-section.
    /// </summary>
    private const float Length = 6.2f;
    private const float Radius = 0.4f;
    /// <summary>
    /// Each ring stores Sides + 1 vertices: the last repeats the first at u = 1 so the texture seam
    /// does not wrap back to u = 0.
    /// </summary>
    private const int Sides = 48;

    /// <summary>
    /// These caches are shared by every bomb Create builds. A mesh or material changed here changes
    /// all of them.
    /// </summary>
    private static Mesh _body, _fin, _cube;
    private static Material _skin, _metal, _plain;

    // Radius along the body (t = 0 nose, 1 tail): rounded nose, narrow neck, collar,
    // full-width body, then a tapering tail down to a small floor.
    private static float Profile(float t)
    {
        // Nose: t = 0 gives 0.4 × 0.7 = 0.28 and t = 0.03 gives 0.4 × 0.92 = 0.368, which matches
        // the constant on the next segment so the surface has no step.
        if (t < 0.03f) return Radius * Mathf.Lerp(0.7f, 0.92f, Mathf.Sqrt(t / 0.03f));
        if (t < 0.15f) return 0.368f;
        // The neck narrows to 0.32, and the collar then widens back to the full 0.4 by t = 0.26.
        // SmoothStep flattens both ends of each change.
        if (t < 0.2f) return Radius * Mathf.Lerp(0.92f, 0.8f, Mathf.SmoothStep(0, 1, (t - 0.15f) / 0.05f));
        if (t < 0.26f) return Radius * Mathf.Lerp(0.8f, 1f, Mathf.SmoothStep(0, 1, (t - 0.2f) / 0.06f));
        if (t < 0.8f) return Radius;
        // Tail: a goes from 0 to 1. At t = 0.9, a = 0.5 and 0.75^0.62 ≈ 0.837, giving a radius of
        // about 0.335. At t = 1 the curve reaches 0, and the Max floor holds it at 0.02.
        float a = (t - 0.8f) / 0.2f;
        return Radius * Mathf.Max(0.05f, Mathf.Pow(Mathf.Max(0f, 1f - a * a), 0.62f));
    }

    private static Mesh MakeMesh(System.Collections.Generic.List<Vector3> v,
        System.Collections.Generic.List<Vector2> uv, System.Collections.Generic.List<int> t, string name)
    {
        Mesh m = new Mesh { name = name };
        // The interop mesh properties take Il2Cpp arrays, so the lists are copied into them.
        // Vertices go in before triangles because Unity rejects indices beyond the current vertex
        // count.
        m.vertices = new Il2CppStructArray<Vector3>(v.ToArray());
        m.uv = new Il2CppStructArray<Vector2>(uv.ToArray());
        m.triangles = new Il2CppStructArray<int>(t.ToArray());
        m.RecalculateNormals(); m.RecalculateTangents(); m.RecalculateBounds();
        // Stops an unload of unused assets from freeing meshes the static caches still point to.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    // x = around the axis, y = along the axis.
    private static Mesh BodyMesh()
    {
        var v = new System.Collections.Generic.List<Vector3>();
        var uv = new System.Collections.Generic.List<Vector2>();
        var t = new System.Collections.Generic.List<int>();
        // 110 stacks make 111 rings of 49 vertices each, 5439 side vertices in all.
        const int Stacks = 110;
        for (int i = 0; i <= Stacks; i++)
        {
            float f = i / (float)Stacks;
            float r = Profile(f);
            for (int s = 0; s <= Sides; s++)
            {
                float u = s / (float)Sides;
                // The −π/2 offset puts the u = 0 seam at the bottom (−y) of the body.
                float a = u * Mathf.PI * 2f - Mathf.PI * 0.5f;
                v.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, f * Length));
                uv.Add(new Vector2(u, f));
            }
        }
        int ring = Sides + 1;
        for (int i = 0; i < Stacks; i++)
            for (int s = 0; s < Sides; s++)
            {
                // a and b sit on ring i, and c and d sit one ring further along. Each quad becomes
                // two triangles.
                int a = i * ring + s, b = a + 1, c = a + ring, d = c + 1;
                t.Add(a); t.Add(b); t.Add(c);
                t.Add(b); t.Add(d); t.Add(c);
            }
        // Caps at both ends.
        foreach (bool rear in new[] { false, true })
        {
            // Cap vertices are added separately from the side rings, so RecalculateNormals gives
            // the caps flat normals instead of averaging them with the sides.
            float f = rear ? 1f : 0f;
            int tip = v.Count;
            v.Add(new Vector3(0, 0, f * Length));
            uv.Add(new Vector2(0.5f, 0.45f));
            int rimStart = v.Count;
            float r = Profile(f);
            for (int s = 0; s <= Sides; s++)
            {
                float u = s / (float)Sides;
                float a = u * Mathf.PI * 2f - Mathf.PI * 0.5f;
                v.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, f * Length));
                uv.Add(new Vector2(u, 0.45f));
            }
            for (int s = 0; s < Sides; s++)
            {
                // The winding is opposite at the two ends so each cap faces outward along its own
                // end of the axis.
                if (rear) { t.Add(tip); t.Add(rimStart + s); t.Add(rimStart + s + 1); }
                else { t.Add(tip); t.Add(rimStart + s + 1); t.Add(rimStart + s); }
            }
        }
        return MakeMesh(v, uv, t, "RadioStrike_BombBody");
    }

    // Flat swept fin in the (y, z) plane: y = radial, z = along the axis, 6 cm thick.
    private static Mesh FinMesh()
    {
        float inner = 0.32f, outer = 0.552f;
        // Maps axial position over the fin's 0.093–0.899 span to u and radial position between
        // inner and outer to v.
        Vector2 UV(Vector2 p) => new Vector2((p.y - 0.093f) / 0.806f, (p.x - inner) / (outer - inner));
        const float halfWidth = 0.03f;
        // Points are (radial, axial). The root edge runs along radius 0.32, and the shorter tip
        // edge at 0.552 is shifted between them, which gives the swept outline.
        Vector2[] raw = { new Vector2(inner, 0.093f), new Vector2(inner, 0.899f), new Vector2(outer, 0.682f), new Vector2(outer, 0.186f) };
        var v = new System.Collections.Generic.List<Vector3>();
        var uv = new System.Collections.Generic.List<Vector2>();
        var t = new System.Collections.Generic.List<int>();
        foreach (float x in new[] { halfWidth, -halfWidth })
        {
            int start = v.Count;
            foreach (Vector2 q in raw)
            {
                v.Add(new Vector3(x, q.x, q.y));
                uv.Add(UV(q));
            }
            // The +x and −x faces use opposite windings so each one faces away from the other.
            if (x > 0f) { t.Add(start); t.Add(start + 2); t.Add(start + 1); t.Add(start); t.Add(start + 3); t.Add(start + 2); }
            else { t.Add(start); t.Add(start + 1); t.Add(start + 2); t.Add(start); t.Add(start + 2); t.Add(start + 3); }
        }
        // Edge faces, wound to face away from the fin's centre.
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = raw[i], b = raw[(i + 1) % 4];
            int s = v.Count;
            v.Add(new Vector3(halfWidth, a.x, a.y));
            v.Add(new Vector3(halfWidth, b.x, b.y));
            v.Add(new Vector3(-halfWidth, b.x, b.y));
            v.Add(new Vector3(-halfWidth, a.x, a.y));
            uv.Add(new Vector2(0f, 0f));
            uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(1f, 0.05f));
            uv.Add(new Vector2(0f, 0.05f));
            Vector3 centre = new Vector3(0f, (raw[0].x + raw[1].x + raw[2].x + raw[3].x) * 0.25f, (raw[0].y + raw[1].y + raw[2].y + raw[3].y) * 0.25f);
            // The winding is chosen by comparing the quad's normal with the direction from the fin
            // centre to the quad's middle, so every edge strip faces outward.
            Vector3 n = Vector3.Cross(v[s + 1] - v[s], v[s + 2] - v[s]);
            Vector3 mid = (v[s] + v[s + 2]) * 0.5f;
            if (Vector3.Dot(n, mid - centre) >= 0f) { t.Add(s); t.Add(s + 1); t.Add(s + 2); t.Add(s); t.Add(s + 2); t.Add(s + 3); }
            else { t.Add(s); t.Add(s + 2); t.Add(s + 1); t.Add(s); t.Add(s + 3); t.Add(s + 2); }
        }
        return MakeMesh(v, uv, t, "RadioStrike_BombFin");
    }

    private static Mesh CubeMesh()
    {
        // Borrows Unity's built-in cube mesh. Destroy removes only the temporary object, and the
        // shared mesh reference is kept.
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Mesh m = o.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(o);
        return m;
    }

    // Builds the meshes and materials ahead of time so the first spawn is cheap.
    public static void Warmup()
    {
        try
        {
            // Each cache is filled only if empty, so a later call retries only what failed. If one
            // builder throws, the remaining ones in this call are skipped.
            if (_body == null) _body = BodyMesh();
            if (_fin == null) _fin = FinMesh();
            if (_cube == null) _cube = CubeMesh();
            // In Perf.Lite mode a plain painted material replaces the BombSkin material.
            if (_skin == null) _skin = Perf.Lite ? Missile.Paint(new Color(0.4f, 0.42f, 0.38f), 0.35f, 0.4f, Color.black) : BombSkin.BodyMaterial();
            if (_metal == null) _metal = Perf.Lite ? Missile.Paint(new Color(0.3f, 0.31f, 0.3f), 0.4f, 0.6f, Color.black) : BombSkin.PartMaterial();
        }
        catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Bomb skin failed: " + e.Message); }
    }

    public static GameObject Create()
    {
        try
        {
            Warmup();   // no-op once the caches are built
            // Dark gunmetal fallbacks if the skins could not be built.
            if (_skin == null) _skin = Missile.Paint(new Color(0.085f, 0.09f, 0.088f), 0.4f, 0.3f, Color.black);
            if (_metal == null) _metal = Missile.Paint(new Color(0.11f, 0.115f, 0.11f), 0.35f, 0.4f, Color.black);
            if (_plain == null) _plain = Missile.Paint(new Color(0.1f, 0.105f, 0.1f), 0.3f, 0.35f, Color.black);
            // Without a body mesh or skin there is nothing to show, so callers must handle null.
            if (_skin == null || _body == null) return null;

            GameObject root = new GameObject("RadioStrike_PrecisionBomb");
            Transform r = root.transform;
            // Model centred on the root along its axis.
            Transform model = new GameObject("Model").transform;
            model.SetParent(r, false);
            // Shifting the model by −3.1 along z puts the bomb's midpoint on the root, so Orient
            // turns it about its centre.
            model.localPosition = new Vector3(0, 0, -Length * 0.5f);

            Part(_body, _skin, model);
            for (int i = 0; i < 4; i++)
            {
                // Fins sit at 45°, 135°, 225° and 315°, forming an X, while the strakes below sit
                // at 0°, 90°, 180° and 270°.
                Part(_fin, _metal, model).transform.localRotation = Quaternion.Euler(0, 0, 45f + i * 90f);
                // Root plate under each fin.
                Transform finRoot = new GameObject("FinRoot").transform;
                finRoot.SetParent(model, false);
                finRoot.localRotation = Quaternion.Euler(0, 0, 45f + i * 90f);
                GameObject plate = Part(_cube, _plain ?? _metal, finRoot);
                // The plate is centred at model z 0.496 with length 0.5, covering 0.246–0.746,
                // inside the fin root edge at 0.093–0.899.
                plate.transform.localPosition = new Vector3(0, 0.36f, 0.496f);
                plate.transform.localScale = new Vector3(0.11f, 0.06f, 0.5f);
            }
            for (int i = 0; i < 4; i++)
            {
                Transform s = new GameObject("Strake").transform;
                s.SetParent(model, false);
                s.localRotation = Quaternion.Euler(0, 0, i * 90f);
                GameObject strake = Part(_cube, _plain ?? _metal, s);
                // Each strake spans z 1.891–3.441, and its tilted end piece at 3.526 closes the
                // rear.
                strake.transform.localPosition = new Vector3(0, 0.47f, 2.666f);
                strake.transform.localScale = new Vector3(0.08f, 0.16f, 1.55f);
                GameObject end = Part(_cube, _plain ?? _metal, s);
                end.transform.localPosition = new Vector3(0, 0.435f, 3.526f);
                end.transform.localRotation = Quaternion.Euler(28f, 0, 0);
                end.transform.localScale = new Vector3(0.075f, 0.09f, 0.3f);
                GameObject foot = Part(_cube, _plain ?? _metal, s);
                foot.transform.localPosition = new Vector3(0, 0.405f, 2.666f);
                foot.transform.localScale = new Vector3(0.16f, 0.03f, 1.62f);
            }
            // Bands sit at 0.36 × 6.2 ≈ 2.23 and 0.6 × 6.2 = 3.72 along the model.
            foreach (float z in new[] { 0.36f, 0.6f })
            {
                GameObject band = Part(_cube, _plain ?? _metal, model);
                band.transform.localPosition = new Vector3(0, 0.435f, z * Length);
                band.transform.localScale = new Vector3(0.09f, 0.08f, 0.16f);
                GameObject bandFoot = Part(_cube, _plain ?? _metal, model);
                bandFoot.transform.localPosition = new Vector3(0, 0.395f, z * Length);
                bandFoot.transform.localScale = new Vector3(0.18f, 0.03f, 0.26f);
            }
            return root;
        }
        catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Bomb model failed: " + e.Message); return null; }
    }

    private static GameObject Part(Mesh mesh, Material mat, Transform parent)
    {
        GameObject g = new GameObject("Part");
        g.transform.SetParent(parent, false);
        // Every part shares the cached mesh and material instead of owning a copy.
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = Perf.Shadows;
        return g;
    }

    // Blends the nose from the level carry direction toward the flight direction as k grows.
    public static void Orient(GameObject root, Vector3 flightDir, Vector3 carryDir, float k)
    {
        // A near-zero flight direction has no heading, so the current rotation is kept.
        if (root == null || flightDir.sqrMagnitude < 1e-6f) return;
        Vector3 carry = carryDir;
        // Flattening the carry direction keeps the starting attitude level.
        carry.y = 0f;
        if (carry.sqrMagnitude < 1e-4f) carry = flightDir;    // no level carry direction: use the flight direction
        // The blend saturates once k reaches about 0.455. For example, k = 0.2 gives a clamped
        // value of 0.44 and a SmoothStep result of about 0.41.
        float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(k * 2.2f));
        Vector3 z = Vector3.Slerp(carry.normalized, flightDir.normalized, blend);
        root.transform.rotation = Quaternion.LookRotation(z, Vector3.up);
    }
}
