/*
 * Animates ejected pilots drifting down under parachutes as a cosmetic effect. Eject builds a
 * small figure with shroud lines and a two-colour canopy, then adds it to a shared list capped at
 * six. Tick moves every pilot each frame through three stages: free-fall tumble, canopy inflation
 * and wind drift, then landing and canopy collapse. Pilots are removed 30 s after landing or 240 s
 * after ejection, and Clear removes them all. Meshes and materials are created once on first use
 * and shared by every pilot, and the wind is shared too until Clear resets it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RadioStrike;

// A downed pilot on a chute. Every tick is a handful of Transform writes; no physics.
internal static class Chute
{
    private static readonly List<Pilot> Pilots = new();
    private static Mesh _goresEven, _goresOdd, _cube, _capsule, _sphere;
    private static Material _orange, _white, _suit, _helmet, _line, _visor;
    /// <summary>
    /// A zero vector means no wind has been picked yet. Eject picks one horizontal wind of 2 to 4.5
    /// m/s, and it holds until Clear.
    /// </summary>
    private static Vector3 _wind;

    private sealed class Pilot
    {
        public GameObject Root;
        public Transform Canopy, Lines;
        public ParticleSystem Smoke;
        public Vector3 Pos, Vel;
        public float Born, OpenAt, Landed = -1f, Seed, Yaw, NextGround, Ground;
        public bool Open;
    }

    public static void Eject(Vector3 at, Vector3 planeVel, Vector3 planeUp)
    {
        try
        {
            if (Pilots.Count >= 6) return;                          // cosmetic props are allowed a cap
            if (_wind == Vector3.zero)
            {
                var w = Random.insideUnitCircle.normalized * Random.Range(2.0f, 4.5f);
                _wind = new Vector3(w.x, 0f, w.y);
            }
            // A near-zero up vector would normalize to garbage, so world up is used in its place.
            var up = planeUp.sqrMagnitude > 0.1f ? planeUp.normalized : Vector3.up;
            // NextGround starts at 0, so the first Tick scans the ground before the first move.
            // The pilot therefore never lands against float.MinValue.
            var p = new Pilot
            {
                Pos = at + up * 1.5f,
                Vel = planeVel * 0.55f + up * 48f,                  // ejection kick along the plane's up, in m/s
                Born = Time.time,
                OpenAt = Time.time + Random.Range(1.6f, 2.4f),
                Seed = Random.value * 100f,
                Yaw = Random.Range(0f, 360f),
                Ground = float.MinValue,
            };
            p.Root = Build(p);
            // Build returns null when the materials could not be made, and the pilot is then
            // dropped without being listed.
            if (p.Root == null) return;
            p.Root.transform.position = p.Pos;
            Boom.Air(p.Pos, 1.2f);                                  // seat-ejection puff instead of parachute appearing from nothing
            // The trail is handed to Boom.Leave by Tick after 0.9 s.
            p.Smoke = Boom.Trail(p.Root.transform, Vector3.zero, false, 0.5f);
            Pilots.Add(p);
        }
        catch { }
    }

    public static void Tick(Vector3 you)
    {
        // dt is capped so a long hitch cannot fling a pilot through the ground. A 0.2 s frame
        // integrates as 0.05 s.
        float now = Time.time, dt = Mathf.Min(Time.deltaTime, 0.05f);
        // Iterating backwards keeps the remaining indexes valid after RemoveAt.
        for (int i = Pilots.Count - 1; i >= 0; i--)
        {
            var p = Pilots[i];
            // A root destroyed elsewhere compares equal to null under Unity's overloaded ==.
            if (p.Root == null) { Pilots.RemoveAt(i); continue; }
            try
            {
                float age = now - p.Born;
                if (p.Smoke != null && age > 0.9f) { Boom.Leave(p.Smoke, 5f); p.Smoke = null; }
                if (now >= p.NextGround)
                {
                    p.NextGround = now + 0.25f;
                    p.Ground = MapScan.Ground(p.Pos, you.y - 1.7f);    // refresh the landing height four times a second
                }
                if (p.Landed < 0f)
                {
                    if (!p.Open && now >= p.OpenAt) p.Open = true;
                    if (!p.Open)
                    {
                        p.Vel += Vector3.down * 9.81f * dt;            // free-fall
                        // Linear drag of 0.35 per second: at dt 0.02 the velocity is multiplied by
                        // 0.993.
                        p.Vel *= 1f - 0.35f * dt;
                    }
                    else
                    {
                        var target = _wind + Vector3.down * 5.5f;      // ~5.5 m/s descent, drifting with the wind
                        // Velocity eases toward the target at 22 m/s². From a fall of (0, -10, 0)
                        // toward a wind of (3, -5.5, 0), the gap is about 5.4 m/s and closes in
                        // about a quarter second.
                        p.Vel = Vector3.MoveTowards(p.Vel, target, 22f * dt);
                    }
                    p.Pos += p.Vel * dt;
                    // The body's centre sits 0.9 above the ground, which puts the feet (legs at
                    // -0.85) on it. Setting Landed from -1 to now ends integration for good.
                    if (p.Pos.y <= p.Ground + 0.9f) { p.Pos.y = p.Ground + 0.9f; p.Landed = now; }
                }

                if (p.Canopy != null)
                {
                    // k runs from 0 to 1 over the 0.9 s after opening.
                    float k = p.Open ? Mathf.Clamp01((now - p.OpenAt) / 0.9f) : 0f;
                    // The overshoot term fades out with (1 - k), so the bounce settles at full inflation.
                    float bulge = k <= 0f ? 0.001f : Mathf.SmoothStep(0.15f, 1f, k) * (1f + 0.08f * Mathf.Sin(k * 9f) * (1f - k));
                    // At k = 0.5 the lines spread to SmoothStep(0.3, 1, 0.5) = 0.65.
                    float lineSpread = k <= 0f ? 0.001f : Mathf.SmoothStep(0.3f, 1f, k);
                    if (p.Landed >= 0f)
                    {
                        // After landing the canopy sinks, spreads and slides downwind over 2.5 s.
                        float settle = Mathf.Clamp01((now - p.Landed) / 2.5f);
                        // At settle 0.5 (1.25 s after landing) the canopy scale is (1.15, 0.54,
                        // 1.15).
                        p.Canopy.localScale = new Vector3(1f + settle * 0.3f, Mathf.Lerp(1f, 0.08f, settle), 1f + settle * 0.3f);
                        // The canopy ends 1.4 times the wind vector away from the pilot; a wind of
                        // 3 m/s puts it about 4.2 m downwind. The world wind is turned into the
                        // root's yaw frame, since the canopy sits in it.
                        p.Canopy.localPosition = Vector3.Lerp(new Vector3(0, 6.6f, 0), Quaternion.Euler(0f, -p.Yaw, 0f) * new Vector3(_wind.x, 0.2f, _wind.z) * 1.4f, settle);
                        // The lines shrink to almost nothing as the canopy settles.
                        p.Lines.localScale = Vector3.one * Mathf.Lerp(1f, 0.001f, settle);
                    }
                    else
                    {
                        // Height grows from 0.7 to 1 of the width, so the canopy looks flatter
                        // while it fills.
                        p.Canopy.localScale = new Vector3(bulge, bulge * (0.7f + 0.3f * k), bulge);
                        p.Lines.localScale = new Vector3(lineSpread, 1f, lineSpread);
                    }
                }

                float sway = p.Open && p.Landed < 0f ? 1f : 0f;        // pendulum swing only while hanging, not on the ground
                // A seed above 50 picks the spin direction, so about half of the pilots turn each
                // way. The fast 220°/s spin applies only before opening, and a landed pilot stops.
                p.Yaw += (p.Landed >= 0f ? 0f : p.Open ? 6f : 220f) * dt * (p.Seed > 50f ? 1f : -1f);
                // While hanging, the pilot swings 11° in pitch and 8° in roll, phase-shifted by
                // Seed. Once landed, sway is 0, so only the yaw is left.
                Quaternion rot = p.Open || p.Landed >= 0f
                    ? Quaternion.Euler(Mathf.Sin((now + p.Seed) * 1.2f) * 11f * sway, p.Yaw, Mathf.Cos((now + p.Seed) * 0.95f) * 8f * sway)
                    : Quaternion.Euler(age * 300f, p.Yaw, age * 140f);  // pre-open tumble
                p.Root.transform.SetPositionAndRotation(p.Pos, rot);

                // Landed pilots go 30 s after touchdown; a pilot that never lands goes after 240
                // s.
                if (p.Landed >= 0f && now - p.Landed > 30f) { Object.Destroy(p.Root); Pilots.RemoveAt(i); }
                else if (age > 240f) { Object.Destroy(p.Root); Pilots.RemoveAt(i); }
            }
            catch
            {
                // Any exception drops the pilot, so a broken one cannot throw again on every
                // frame.
                if (p.Root != null) Object.Destroy(p.Root);
                Pilots.RemoveAt(i);
            }
        }
    }

    public static void Clear()
    {
        foreach (var p in Pilots)
            if (p.Root != null) Object.Destroy(p.Root);
        Pilots.Clear();
        // Resetting the wind makes the next ejection pick a new one.
        _wind = Vector3.zero;
    }

    // 16 gores, alternate ones in each mesh so the canopy can take two colours; the result is double-sided.
    private static Mesh Gores(bool odd)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        // Each call keeps 8 of the 16 gores: even ones for the orange mesh, odd ones for the
        // white.
        for (int g = 0; g < 16; g++)
        {
            if ((g % 2 == 1) != odd) continue;
            int start = v.Count;
            const int rows = 8;
            // Each of the 9 rows adds 3 vertices: two seam points and a mid point, 27 per gore.
            for (int r = 0; r <= rows; r++)
            {
                var row = r / (float)rows;
                // Angle tops out at 0.92 × π/2 ≈ 1.445 rad, giving rim radius ≈ 3.77 and y ≈ 0.263
                // - 0.315 ≈ -0.05.
                float c = row * Mathf.PI * 0.5f * 0.92f;            // rows step evenly in angle, stopping short of the equator
                float rad = Mathf.Sin(c) * 3.8f;
                float y = Mathf.Cos(c) * 2.1f - 0.315f;             // shifted down so the rim sits at about y = 0
                for (int e = 0; e <= 1; e++)
                {
                    // e = 0 and 1 give the gore's left and right seam angles.
                    float a = (g + e) / 16f * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rad, y, Mathf.Sin(a) * rad));
                }
                float am = (g + 0.5f) / 16f * Mathf.PI * 2f;        // mid-gore vertex bulges outward between the seams
                // The lift peaks at 0.08 at half height, where sin(row·π) = 1, and is 0 at the
                // crown and rim.
                v.Add(new Vector3(Mathf.Cos(am) * rad * 1.06f, y + 0.08f * Mathf.Sin(row * Mathf.PI), Mathf.Sin(am) * rad * 1.06f));
            }
            for (int r = 0; r < rows; r++)
            {
                // Row r starts at i (left seam, right seam, mid), and row r+1 starts at i+3. The
                // two quads fill left seam to mid and mid to right seam, giving 32 triangles per
                // gore.
                int i = start + r * 3;
                Quad(t, i, i + 2, i + 3, i + 5);
                Quad(t, i + 2, i + 1, i + 5, i + 4);
            }
        }
        int n = v.Count, tri = t.Count;
        // The vertices are copied and every triangle is re-added with reversed winding, so the
        // canopy shows from inside. Each mesh ends with 432 vertices and 512 triangles.
        for (int i = 0; i < n; i++) v.Add(v[i]);
        for (int i = 0; i < tri; i += 3) { t.Add(t[i] + n); t.Add(t[i + 2] + n); t.Add(t[i + 1] + n); }
        return Missile.Build(v, t, "RadioStrike_Parachute");
    }

    private static void Quad(List<int> t, int a, int b, int c, int d)
    {
        // Both triangles use the same winding order and share the b-c edge.
        t.Add(a); t.Add(b); t.Add(c); t.Add(b); t.Add(d); t.Add(c);
    }

    private static Mesh Prim(PrimitiveType type)
    {
        // The temporary primitive only lends its built-in mesh asset, which stays valid after the
        // object is destroyed.
        var go = GameObject.CreatePrimitive(type);
        var m = go.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(go);
        return m;
    }

    private static GameObject Part(string name, Mesh mesh, Material mat, Transform parent, Vector3 pos, Vector3 scale, Quaternion rot)
    {
        var go = new GameObject(name);
        // worldPositionStays false makes the values below relative to the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.transform.localScale = scale;
        // Shared mesh and material assignments avoid making per-pilot copies.
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = Perf.Shadows;                              // shadows follow the performance setting
        return go;
    }

    private static GameObject Build(Pilot p)
    {
        if (_goresEven == null) _goresEven = Gores(false);
        if (_goresOdd == null) _goresOdd = Gores(true);
        if (_cube == null) _cube = Prim(PrimitiveType.Cube);
        if (_capsule == null) _capsule = Prim(PrimitiveType.Capsule);
        if (_sphere == null) _sphere = Prim(PrimitiveType.Sphere);
        if (_orange == null) _orange = Missile.Paint(new Color(0.85f, 0.38f, 0.10f), 0.2f, 0f, Color.black);
        if (_white == null) _white = Missile.Paint(new Color(0.85f, 0.84f, 0.80f), 0.2f, 0f, Color.black);
        if (_suit == null) _suit = Missile.Paint(new Color(0.24f, 0.27f, 0.20f), 0.2f, 0f, Color.black);
        if (_helmet == null) _helmet = Missile.Paint(new Color(0.75f, 0.75f, 0.72f), 0.6f, 0.1f, Color.black);
        if (_line == null) _line = Missile.Paint(new Color(0.8f, 0.8f, 0.78f), 0.2f, 0f, Color.black);
        if (_visor == null) _visor = Missile.Paint(new Color(0.05f, 0.05f, 0.06f), 0.95f, 0.5f, Color.black);
        // Only the first material is checked; a null here means painting failed, and Eject gives
        // up.
        if (_orange == null) return null;

        var root = new GameObject("RadioStrike_Parachutist");
        var rt = root.transform;
        Part("Body", _capsule, _suit, rt, new Vector3(0, 0, 0), new Vector3(0.42f, 0.62f, 0.32f), Quaternion.identity);
        Part("Helmet", _sphere, _helmet, rt, new Vector3(0, 0.78f, 0.02f), Vector3.one * 0.30f, Quaternion.identity);
        Part("Visor", _sphere, _visor, rt, new Vector3(0, 0.78f, 0.12f), new Vector3(0.24f, 0.13f, 0.12f), Quaternion.identity);
        Part("LegL", _capsule, _suit, rt, new Vector3(-0.11f, -0.85f, 0.05f), new Vector3(0.16f, 0.45f, 0.16f), Quaternion.Euler(10f, 0f, 3f));
        Part("LegR", _capsule, _suit, rt, new Vector3(0.11f, -0.85f, -0.03f), new Vector3(0.16f, 0.45f, 0.16f), Quaternion.Euler(-6f, 0f, -3f));
        Part("ArmL", _capsule, _suit, rt, new Vector3(-0.28f, 0.45f, 0f), new Vector3(0.12f, 0.35f, 0.12f), Quaternion.Euler(0f, 0f, -12f));
        Part("ArmR", _capsule, _suit, rt, new Vector3(0.28f, 0.45f, 0f), new Vector3(0.12f, 0.35f, 0.12f), Quaternion.Euler(0f, 0f, 12f));
        Part("Pack", _cube, _suit, rt, new Vector3(0, 0.15f, -0.24f), new Vector3(0.36f, 0.5f, 0.16f), Quaternion.identity);

        // shroud lines: one cube per line, stretched from the harness to its anchor on the canopy rim
        var lines = new GameObject("Lines").transform;
        lines.SetParent(rt, false);
        // The lines hang from 0.7 up the root, around shoulder height.
        lines.localPosition = new Vector3(0, 0.7f, 0);
        Vector3 anchor = default;
        // Twelve lines are spaced 30° apart on a ring of radius 3.4, 5.6 above the harness.
        for (int i = 0; i < 12; i++)
        {
            float a = i / 12f * Mathf.PI * 2f;
            anchor.Set(Mathf.Cos(a) * 3.4f, 5.6f, Mathf.Sin(a) * 3.4f);
            var mid = anchor * 0.5f;
            // The unit cube is centred at the midpoint, stretched along z to the anchor distance
            // (about 6.55) and aimed at the anchor, so it spans harness to rim.
            Part("Line", _cube, _line, lines, mid, new Vector3(0.025f, 0.025f, anchor.magnitude), Quaternion.LookRotation(anchor));
        }
        p.Lines = lines;

        var canopy = new GameObject("Canopy").transform;
        canopy.SetParent(rt, false);
        // The canopy rests at 6.6, the same value Tick's landing lerp starts from.
        canopy.localPosition = new Vector3(0, 6.6f, 0);
        canopy.localScale = Vector3.one * 0.001f;                 // starts collapsed; inflation grows it from a point
        Part("PanelsA", _goresEven, _orange, canopy, Vector3.zero, Vector3.one, Quaternion.identity);
        Part("PanelsB", _goresOdd, _white, canopy, Vector3.zero, Vector3.one, Quaternion.identity);
        p.Canopy = canopy;
        return root;
    }
}
