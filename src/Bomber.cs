using MelonLoader;
using UnityEngine;

namespace RadioStrike;

// Stealth bomber flyover that accompanies a strike: a dark matte delta-wing flies a smooth path that passes
// over the release point, banks through its turns, opens its bay doors around the pass and carries its own
// flyby sound. Purely visual — no payload, no damage.
internal static class Bomber
{
    public const float Lead = 9.4f;
    public const float ReleaseHeight = 230f;
    public const float ReleaseBack = 560f;

    private const float Span = 26f;
    private const float NoseZ = 10.5f;      // nose apex, well forward of the centerline
    private const float Sweep = 0.65f;      // leading-edge sweep per metre of spanwise offset (high swept delta)

    private static Mesh _top, _bottom, _cube;
    private static Material _skin, _dark, _glass, _bay, _edge, _stain, _lip;
    private static bool _skinned;
    private static readonly System.Collections.Generic.List<Flight> Flights = new System.Collections.Generic.List<Flight>();

    // Flyby clip timings: FlybyPeak[i] = seconds into clip i at which its loudest moment falls.
    // Recompute if a clip is replaced.
    private static readonly float[] FlybyPeak = { 7.4f, 1.8f, 5f, 7.5f };

    private sealed class Flight
    {
        public GameObject Root;
        public AirSound Air;
        public bool VisualGone;
        public Vector3[] P; public float[] T; public float Release;
        public System.Collections.Generic.List<(Transform t, float sign)> Doors = new System.Collections.Generic.List<(Transform, float)>();
        public System.Collections.Generic.List<Transform> Beacons = new System.Collections.Generic.List<Transform>();
        public Quaternion LastRot;
        public bool HasRot;
        public float Seed;
    }

    // releasePoint: the point the bomber passes over at releaseTime.
    // approach: ground heading (toward the strike). releaseTime: Time.time of the overhead pass.
    public static void Run(Vector3 releasePoint, Vector3 approach, float releaseTime)
    {
        try
        {
            Vector3 fwd = approach; fwd.y = 0f;
            // A near-vertical or zero approach has no usable ground heading, so it falls back to
            // world forward.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 up = Vector3.up;
            Vector3 tip = releasePoint + up * 1.5f;
            // The seed comes only from the release position quantised to 0.2 m, so the same strike
            // spot always gives the same flank, departure side, clip and wobble phase.
            var rng = new System.Random(Mathf.RoundToInt(tip.x * 5f) * 83492791 ^ Mathf.RoundToInt(tip.z * 5f) * 2971215 ^ 1458);

            // side picks the flank it approaches from, flip which side it departs toward.
            float side = rng.NextDouble() < 0.5 ? 1f : -1f;
            // lat is horizontal and perpendicular to fwd; side mirrors the whole approach onto the
            // other flank.
            Vector3 lat = Vector3.Cross(up, fwd).normalized * side;
            // flip is -1 with probability 0.6; it decides whether the egress continues on the
            // approach side or crosses over.
            float flip = rng.NextDouble() < 0.6 ? -1f : 1f;

            var flight = new Flight();
            flight.P = new[] {
                tip - fwd * 1350f + up * 70f + lat * 160f,    // approach, high, off to one side
                tip - fwd * 680f  + up * 20f + lat * 45f,     // closing in, lower
                tip,                                            // passes directly over the release point
                tip + fwd * 680f  + up * 8f - lat * 30f * flip, // past, low, crossing to the other side
                tip + fwd * 1280f + up * 60f - lat * 230f * flip, // egress off in the distance
                tip + fwd * 1800f + up * 200f - lat * 680f * flip };       // ...climbing away
            // T holds path times in seconds relative to releaseTime and must stay strictly
            // increasing and the same length as P; PathAt and Tangent divide by their differences.
            // Index 2 (time 0) is the overhead pass.
            flight.T = new float[] { -9.2f, -4.6f, 0f, 4.6f, 9f, 14f };
            flight.Release = releaseTime;
            flight.Seed = (float)rng.NextDouble() * 100f;
            // Keep every waypoint except the overhead one at least 60 m above the terrain.
            for (int gi = 0; gi < flight.P.Length; gi++)
            {
                // The overhead waypoint is left exactly at the release point so the pass happens
                // there regardless of terrain.
                if (gi == 2) continue;
                // The ground probe is given the release point's ground height as its fallback
                // reference.
                float ground = MapScan.Height(flight.P[gi], tip.y - ReleaseHeight) + 60f;
                if (flight.P[gi].y < ground) flight.P[gi].y = ground;
            }

            flight.Root = Build(flight);
            // When materials cannot be made, the flight is never registered, so Tick and Clear
            // never see a flight without a model.
            if (flight.Root == null) return;
            Flights.Add(flight);
            // Setting the pose at once with dt 0 snaps the rotation instead of easing in from
            // identity on the first frame.
            Place(flight, Time.time, 0f);
            StartFlyby(flight, rng);
        }
        catch (System.Exception ex)
        {
            if (Settings.DebugLogging.Value) Main.Log.Warning("Bomber failed: " + ex.Message);
        }
    }

    // The flyby soundscape: a jet roar that follows the path, plus one randomly picked flyby clip (b2flyN),
    // timed so its loudest moment reaches the listener with the closest pass and gain-tapered by distance.
    private static void StartFlyby(Flight f, System.Random rng)
    {
        int slot = rng.Next(FlybyPeak.Length);
        try
        {
            AirSound.PathFn path = (float t, out Vector3 v) => PathAt(f, t, out v);
            float t0 = f.T[0], t1 = f.T[f.T.Length - 1] + 4f;
            f.Air = new AirSound(path, t0, f.Release, Sfx.JetRoarClip(), 0.14f, AirSound.SpeedOfSound, estimateCaps: false);
            Transform hd = BoneLib.Player.Head;
            // Without a player head the overhead waypoint stands in as the listener position.
            Vector3 head = hd != null ? hd.position : f.P[2];
            // Closest is searched up to 4 s past the last waypoint, where PathAt continues in a
            // straight line.
            float dWhoosh, tWhoosh = AirSound.Closest(path, t0, t1, head, out dWhoosh);
            AudioClip clip = CustomSounds.Get("b2fly" + (slot + 1));
            if (clip != null)
            {
                // Schedule the clip so its peak reaches the listener together with the closest
                // pass: release time plus the path time of closest approach plus the sound travel
                // time at 343 m/s, minus the clip's peak offset. Example: closest at +0.5 s and
                // 686 m away, slot 0 gives wait = Release + 0.5 + 2 - 7.4 = Release - 4.9.
                float wait = f.Release + tWhoosh + dWhoosh / AirSound.SpeedOfSound - FlybyPeak[slot];
                float offset = 0f, earliest = f.Release + t0;
                // A clip may not start before the path's first time; if the computed start is
                // earlier, the clip starts late and skips its head by the same amount so the peak
                // still lands on time.
                if (wait < earliest) { offset = earliest - wait; wait = earliest; }
                f.Air.ScheduleClip(clip, wait, offset,
                    Mathf.Clamp(1.4f - dWhoosh / 1100f, 0.45f, 1f), 0.08f);
            }
        }
        catch { }
    }

    // Cubic Hermite through the waypoints with finite-difference tangents; before the first and after the
    // last waypoint the path continues in a straight line.
    private static Vector3 PathAt(Flight f, float t, out Vector3 vel)
    {
        Vector3[] P = f.P;
        float[] T = f.T;
        int n = P.Length;
        // Outside the waypoint times the path extends linearly with the end tangent, so times
        // before T[0] or after the last entry still give a position and a non-zero velocity.
        if (t <= T[0]) { vel = Tangent(P, T, 0); return P[0] + vel * (t - T[0]); }
        if (t >= T[n - 1]) { vel = Tangent(P, T, n - 1); return P[n - 1] + vel * (t - T[n - 1]); }
        int i = 0;
        while (i < n - 2 && t > T[i + 1]) i++;
        float h = T[i + 1] - T[i];
        Vector3 m0 = Tangent(P, T, i), m1 = Tangent(P, T, i + 1);
        float u = (t - T[i]) / h, u2 = u * u, u3 = u2 * u;
        float h00 = 2f * u3 - 3f * u2 + 1f, h10 = u3 - 2f * u2 + u,
              h01 = -2f * u3 + 3f * u2, h11 = u3 - u2;
        // Tangents are per second, so they are scaled by the segment length h to match the unit
        // parameter u.
        Vector3 pos = h00 * P[i] + h10 * (h * m0) + h01 * P[i + 1] + h11 * (h * m1);
        float d00 = 6f * u2 - 6f * u, d10 = 3f * u2 - 4f * u + 1f,
              d01 = -6f * u2 + 6f * u, d11 = 3f * u2 - 2f * u;
        // Dividing the derivative with respect to u by h gives velocity in metres per second.
        vel = (d00 * P[i] + d10 * (h * m0) + d01 * P[i + 1] + d11 * (h * m1)) / h;
        return pos;
    }

    private static Vector3 Tangent(Vector3[] P, float[] T, int i)
    {
        // End tangents are one-sided differences; inner ones are central differences across both
        // neighbours.
        if (i == 0) return (P[1] - P[0]) / (T[1] - T[0]);
        if (i == P.Length - 1) return (P[i] - P[i - 1]) / (T[i] - T[i - 1]);
        return (P[i + 1] - P[i - 1]) / (T[i + 1] - T[i - 1]);
    }

    private static void Place(Flight f, float now, float dt)
    {
        float local = now - f.Release;
        Vector3 vel, pos = PathAt(f, local, out vel);
        Vector3 vp, vn;
        // Velocities 0.3 s either side give the acceleration over a 0.6 s span; this smooths the
        // turn estimate.
        PathAt(f, local - 0.3f, out vp); PathAt(f, local + 0.3f, out vn);
        // Acceleration estimated over the finite-difference span plus gravity gives the lift direction,
        // which becomes the aircraft's up — so turns bank and pull-ups pitch.
        Vector3 acc = (vn - vp) / 0.6f + Vector3.up * 9.81f;
        // wobble is a slow two-sine sway seeded per flight, used both as a small height bob and
        // as extra pitch and roll.
        float wobble = Mathf.Sin((now + f.Seed) * 0.9f) * 0.5f + Mathf.Sin((now + f.Seed) * 2.3f) * 0.2f;
        f.Root.transform.position = pos + Vector3.up * wobble * 0.8f;
        // Below 1 m/s there is no reliable heading, so only the position is updated and the last
        // rotation is kept.
        if (vel.sqrMagnitude < 1f) return;
        Vector3 fwd = vel.normalized;
        Vector3 lift = acc - fwd * Vector3.Dot(acc, fwd);
        // With no sideways or vertical acceleration left, world up is used so LookRotation gets a
        // valid up vector.
        if (lift.sqrMagnitude < 0.01f) lift = Vector3.up;
        Quaternion attitude = Quaternion.LookRotation(fwd, lift.normalized)
                              * Quaternion.Euler(wobble * 0.6f, 0f, wobble * 1.2f);
        if (!f.HasRot || dt <= 0f) { f.LastRot = attitude; f.HasRot = true; }
        else f.LastRot = Quaternion.Slerp(f.LastRot, attitude, 1f - Mathf.Exp(-dt * 3f));
        f.Root.transform.rotation = f.LastRot;
    }

    public static void Tick()
    {
        float now = Time.time, dt = Time.deltaTime;
        // Iterates backwards because finished flights are removed in the same loop.
        for (int i = Flights.Count - 1; i >= 0; i--)
        {
            Flight f = Flights[i];
            float local = now - f.Release;
            float end = f.T[f.T.Length - 1];
            try { f.Air?.Update(now); } catch { }
            // Shortly after the last waypoint the model goes; the sound keeps running until the flight retires.
            if (!f.VisualGone && (f.Root == null || local > end + 1.5f))
            {
                if (f.Root != null) DestroyModel(f.Root);
                f.Root = null; f.VisualGone = true;
            }
            else if (!f.VisualGone)
            {
                try
                {
                    Place(f, now, dt);
                    // bay doors open around the overhead pass
                    float open = Mathf.Clamp01(Mathf.Min((local + 3.5f) / 1.2f, (2.5f - local) / 1.2f));
                    float ang = Mathf.SmoothStep(0f, 1f, open) * 85f;
                    // sign sets which way each hinge swings, so paired doors open away from each
                    // other.
                    foreach (var (t, sign) in f.Doors) if (t != null) t.localRotation = Quaternion.Euler(0, 0, ang * sign);
                    // beacons flash once every 1.3 s
                    bool flash = Mathf.Repeat(now + f.Seed, 1.3f) < 0.12f;
                    // Hidden beacons are shrunk to near zero rather than disabled.
                    foreach (var t in f.Beacons) if (t != null) t.localScale = Vector3.one * (flash ? 0.32f : 0.001f);
                }
                catch { }
            }
            // The flight retires 10 s after the last waypoint, leaving room for the flyby sound to
            // finish after the model is gone.
            if (local > end + 10f)
            {
                if (f.Air != null) f.Air.Kill();
                Flights.RemoveAt(i);
            }
        }
    }

    public static void Clear()
    {
        foreach (var f in Flights)
        {
            if (f.Root != null) DestroyModel(f.Root);
            if (f.Air != null) f.Air.Kill();
        }
        Flights.Clear();
    }

    // The panels' meshes are built for each flight, and destroying the model doesn't free them.
    private static void DestroyModel(GameObject root)
    {
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            if (mf.sharedMesh != null && mf.sharedMesh.name == "RadioStrike_BomberPanel") Object.Destroy(mf.sharedMesh);
        Object.Destroy(root);
    }

    // ---------------------------------------------------------------- geometry

    private static float LeadingEdge(float x) { return NoseZ - Mathf.Abs(x) * Sweep; }

    // Trailing edge: a sawtooth of straight segments from the root out to the wingtip.
    private static float Trail(float x)
    {
        float ax = Mathf.Abs(x);
        // Trailing edge in plan z: forward from -9 to -4.8 over the first 6 m, back to -9.6 by 12
        // m, then forward to -7.3 at the tip.
        if (ax < 6f) return Mathf.Lerp(-9f, -4.8f, ax / 6f);
        if (ax < 12f) return Mathf.Lerp(-4.8f, -9.6f, (ax - 6f) / 6f);
        return Mathf.Lerp(-9.6f, -7.3f, (ax - 12f) / (Span - 12f));
    }

    // Wing thickness: thinning toward the tips, with a raised centre hump and raised lobes over the engines.
    private static float Thick(float x)
    {
        float ax = Mathf.Abs(x);
        float baseT = Mathf.Lerp(0.95f, 0.07f, ax / Span);
        float hump = 1.55f * Mathf.Exp(-(x / 2.1f) * (x / 2.1f));
        float engineLobe = 0.95f * Mathf.Exp(-((ax - 4.6f) / 1.5f) * ((ax - 4.6f) / 1.5f));
        return baseT + hump + engineLobe;
    }

    // Chordwise profile: 0 at trailing and leading edge, peaking in between.
    private static float Foil(float v) { return Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(v), 1.35f)); }

    private static Mesh Surface(bool top)
    {
        var verts = new System.Collections.Generic.List<Vector3>();
        var tris = new System.Collections.Generic.List<int>();
        const int cols = 64;
        const int rows = 18;
        for (int i = 0; i <= cols; i++)
        {
            float t = i / (float)cols * 2f - 1f;                                  // -1..1 across the span
            // The power 1.25 packs columns toward the centerline, where the thickness changes
            // fastest.
            float x = Mathf.Sign(t) * Mathf.Pow(Mathf.Abs(t), 1.25f) * Span;
            float le = LeadingEdge(x), te = Trail(x);
            for (int j = 0; j <= rows; j++)
            {
                float v = j / (float)rows;
                float z = Mathf.Lerp(te, le, v);
                // The underside is a thin mirror of the top, 0.45 m deep at the root and 0.06 m at
                // the tip.
                float y = (top ? Thick(x) * Foil(v) : -Mathf.Lerp(0.45f, 0.06f, Mathf.Abs(x) / Span) * Foil(v));
                verts.Add(new Vector3(x, y, z));
            }
        }
        int stride = rows + 1;
        for (int i = 0; i < cols; i++)
        {
            for (int j = 0; j < rows; j++)
            {
                int a = i * stride + j, b = a + stride, c = a + 1, d = b + 1;
                // The two surfaces use opposite winding so each faces outward, the top upward and
                // the bottom downward.
                if (top) { tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d); }
                else { tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c); }
            }
        }
        return Missile.Build(verts, tris, top ? "RadioStrike_BomberTop" : "RadioStrike_BomberBottom");
    }

    // ---------------------------------------------------------------- model

    private static Mesh CubeMesh()
    {
        // The primitive cube's shared mesh is kept and the temporary object destroyed, so one cube
        // mesh serves every box.
        if (_cube != null) return _cube;
        var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _cube = c.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(c);
        return _cube;
    }

    private static GameObject Part(string name, Mesh mesh, Material mat, Transform parent)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = g.AddComponent<MeshRenderer>();
        if (mat != null) mr.sharedMaterial = mat;
        mr.shadowCastingMode = Perf.Shadows;
        return g;
    }

    private static GameObject Box(string name, Material mat, Transform parent, Vector3 pos, Vector3 size, Vector3 euler)
    {
        var g = Part(name, CubeMesh(), mat, parent);
        g.transform.localPosition = pos;
        g.transform.localScale = size;
        g.transform.localRotation = Quaternion.Euler(euler);
        return g;
    }

    // The upper surface's height at (x,z), so panels and intakes sit on the skin at any spot.
    private static float TopY(float x, float z)
    {
        float le = LeadingEdge(x);
        // InverseLerp clamps, so points outside the chord give a foil height of zero.
        float v = Mathf.InverseLerp(Trail(x), le, z);
        return Thick(x) * Foil(v);
    }

    // A quad patch laid on the upper surface (corners in plan x/z), double-sided
    private static Mesh Panel(Vector2[] corners, float lift)
    {
        var verts = new System.Collections.Generic.List<Vector3>();
        var tris = new System.Collections.Generic.List<int>();
        // two copies with opposite winding so it stays visible from both sides
        foreach (bool top in new[] { false, true })
        {
            int s = verts.Count;
            foreach (var c in corners) verts.Add(new Vector3(c.x, TopY(c.x, c.y) + lift, c.y));
            if (top) { tris.Add(s); tris.Add(s + 2); tris.Add(s + 1); tris.Add(s); tris.Add(s + 3); tris.Add(s + 2); }
            else { tris.Add(s); tris.Add(s + 1); tris.Add(s + 2); tris.Add(s); tris.Add(s + 2); tris.Add(s + 3); }
        }
        return Missile.Build(verts, tris, "RadioStrike_BomberPanel");
    }

    private static GameObject Build(Flight f)
    {
        if (_top == null) _top = Surface(true);
        if (_bottom == null) _bottom = Surface(false);
        if (_skin == null) _skin = Missile.Paint(new Color(0.34f, 0.36f, 0.38f), 0.30f, 0.25f, Color.black); // radar-absorbent matte coat
        if (_edge == null) _edge = Missile.Paint(new Color(0.29f, 0.31f, 0.33f), 0.35f, 0.25f, Color.black);
        if (_stain == null) _stain = Missile.Paint(new Color(0.17f, 0.17f, 0.18f), 0.25f, 0.30f, Color.black); // exhaust-stained deck
        if (_lip == null) _lip = Missile.Paint(new Color(0.42f, 0.44f, 0.46f), 0.40f, 0.3f, Color.black);      // intake fairing lips
        if (_dark == null) _dark = Missile.Paint(new Color(0.06f, 0.065f, 0.07f), 0.3f, 0.2f, Color.black);
        if (_bay == null) _bay = Missile.Paint(new Color(0.22f, 0.23f, 0.24f), 0.20f, 0.30f, Color.black); // bay door undersides
        if (_glass == null) _glass = Missile.Paint(new Color(0.04f, 0.05f, 0.06f), 0.97f, 0.6f, Color.black);
        // Only the skin material is checked; the other materials are created the same way.
        if (_skin == null) return null;                                   // material creation failed: skip cleanly
        if (!_skinned)
        {
            // The skin materials are shared by every flight, so the skin textures are applied once per session.
            _skinned = true;
            foreach (var sm in new[] { _skin, _edge, _lip, _bay }) Skin.Apply(sm, Skin.Kind.Panels, 6f);
            Skin.Apply(_stain, Skin.Kind.Worn, 3f);
        }

        var g = new GameObject("RadioStrike_Bomber");
        var root = g.transform;

        // ---- ModelKit mesh "b2", if present; its bay door hinges are looked up by name.
        var hinges = new System.Collections.Generic.Dictionary<string, Transform>();
        bool kit = false;
        // Any failure building the kit model falls back to the procedural model.
        try { kit = ModelKit.Build("b2", root, hinges); } catch { kit = false; }
        if (kit)
        {
            // Each kit hinge has its own swing sign; hinges missing by name are skipped and those
            // doors stay shut.
            foreach (var (nm, sign) in new[] { ("bay_ro", 1f), ("bay_ri", -1f), ("bay_li", 1f), ("bay_lo", -1f) })
                if (hinges.TryGetValue(nm, out var piv)) f.Doors.Add((piv, sign));
            // dark blocks closing off the inside of each bay
            Box("BayInside", _dark, root, new Vector3(-1.2f, -1.2f, 1f), new Vector3(2.2f, 0.5f, 7.1f), Vector3.zero);
            Box("BayInside", _dark, root, new Vector3(1.2f, -1.2f, 1f), new Vector3(2.2f, 0.5f, 7.1f), Vector3.zero);
            // navigation lights at the wingtips and two flashing beacons on the centerline
            Box("NavLight", null, root, new Vector3(-25.4f, -0.38f, -7.6f), Vector3.one * 0.18f, Vector3.zero).GetComponent<MeshRenderer>().sharedMaterial = Fx.UnlitMaterial(new Color(1f, 0.12f, 0.08f)); // red, port wingtip
            Box("NavLight", null, root, new Vector3(25.4f, -0.38f, -7.6f), Vector3.one * 0.18f, Vector3.zero).GetComponent<MeshRenderer>().sharedMaterial = Fx.UnlitMaterial(new Color(0.15f, 1f, 0.3f)); // green, starboard
            foreach (float beaconY in new[] { 1.9f, -1.64f })
            {
                var bc = Box("Beacon", null, root, new Vector3(0f, beaconY, 3f), Vector3.one * 0.32f, Vector3.zero);
                bc.GetComponent<MeshRenderer>().sharedMaterial = Fx.UnlitMaterial(new Color(1f, 0.08f, 0.05f));
                f.Beacons.Add(bc.transform);
            }
            return g;
        }

        // ---- upper / lower aerodynamic shell
        Part("TopSkin", _top, _skin, root);
        Part("BottomSkin", _bottom, _skin, root);

        // ---- cockpit glazing, either side of the centerline
        foreach (float s in new[] { -1f, 1f })
        {
            float z = 7.7f, gx = 0.42f * s;
            Box("Window", _glass, root, new Vector3(gx, TopY(gx, z) - 0.06f, z), new Vector3(0.62f, 0.10f, 0.85f), new Vector3(-30f, 14f * s, 0f));
            float z2 = 7.0f, gx2 = 1.05f * s;
            Box("SideWindow", _glass, root, new Vector3(gx2, TopY(gx2, z2) - 0.07f, z2), new Vector3(0.45f, 0.10f, 0.55f), new Vector3(-18f, 38f * s, 0f));
        }
        Box("WindowFrame", _dark, root, new Vector3(0f, TopY(0f, 7.7f) - 0.02f, 7.7f), new Vector3(0.12f, 0.10f, 0.9f), new Vector3(-30f, 0f, 0f));
        Box("RefuelDoor", _edge, root, new Vector3(0f, TopY(0f, 5f) - 0.03f, 5f), new Vector3(0.7f, 0.06f, 0.9f), new Vector3(-14f, 0f, 0f));

        // ---- twin engine intakes and exhausts on the upper surface
        foreach (float s in new[] { -1f, 1f })
        {
            // main intake, with a fairing lip on its leading edge
            float ix = 4.6f * s, iz = 3.2f;
            Box("Intake", _dark, root, new Vector3(ix, TopY(ix, iz) - 0.04f, iz), new Vector3(1.9f, 0.4f, 1.1f), new Vector3(-12f, 0f, 0f));
            Box("IntakeLip", _lip, root, new Vector3(ix, TopY(ix, iz + 0.6f) + 0.02f, iz + 0.62f), new Vector3(2.0f, 0.06f, 0.18f), new Vector3(-12f, 0f, 0f));
            // two small auxiliary inlets behind the main intake
            Box("AuxInlet", _dark, root, new Vector3(ix + 0.55f * s, TopY(ix, 1.7f) - 0.02f, 1.7f), new Vector3(0.5f, 0.06f, 0.35f), Vector3.zero);
            Box("AuxInlet", _dark, root, new Vector3(ix - 0.55f * s, TopY(ix, 1.7f) - 0.02f, 1.7f), new Vector3(0.5f, 0.06f, 0.35f), Vector3.zero);
            // exhaust slot, plus the stained deck behind it on the trailing wing
            Box("Exhaust", _dark, root, new Vector3(ix * 1.06f, TopY(ix, -3.6f) * 0.75f, -3.6f), new Vector3(2.3f, 0.12f, 0.9f), new Vector3(8f, 6f * s, 0f));
            Part("ExhaustDeck", Panel(new[] { new Vector2(ix * 1.06f - 1.4f, -4.0f), new Vector2(ix * 1.06f + 1.4f, -4.0f), new Vector2(ix * 1.06f + 1.7f, Trail(ix * 1.06f + 1.7f) + 0.15f), new Vector2(ix * 1.06f - 1.4f, Trail(ix * 1.06f - 1.4f) + 0.15f) }, 0.015f), _stain, root);
        }

        // ---- control surfaces: two elevon segments per wing along the trailing edge
        foreach (float s in new[] { -1f, 1f })
            foreach (var (x0, x1) in new[] { (13.2f, 18.8f), (19.2f, 23.6f) })
            {
                float ax0 = x0 * s, ax1 = x1 * s;
                Part("Elevon", Panel(new[] { new Vector2(ax0, Trail(ax0) + 0.05f), new Vector2(ax1, Trail(ax1) + 0.05f), new Vector2(ax1, Trail(ax1) + 1.5f), new Vector2(ax0, Trail(ax0) + 1.5f) }, 0.012f), _edge, root);
            }
        // split drag rudders near the wingtips, splayed open above and below
        foreach (float s in new[] { -1f, 1f })
        {
            float rx = 24.9f * s;
            Box("DragRudder", _edge, root, new Vector3(rx, 0.32f, Trail(rx) + 0.75f), new Vector3(1.8f, 0.05f, 1.3f), new Vector3(-28f, -18f * s, 0f));
            Box("DragRudder", _edge, root, new Vector3(rx, -0.28f, Trail(rx) + 0.75f), new Vector3(1.8f, 0.05f, 1.3f), new Vector3(24f, -18f * s, 0f));
        }

        // ---- landing-gear doors on the belly, outboard of the bays
        foreach (float s in new[] { -1f, 1f })
        {
            float d0 = 5.6f * s;
            Box("GearDoor", _edge, root, new Vector3(d0, -0.42f, 0.6f), new Vector3(1.3f, 0.03f, 3.0f), Vector3.zero);
        }
        Box("NoseGearDoor", _edge, root, new Vector3(0f, -0.44f, 6f), new Vector3(0.9f, 0.03f, 2.0f), Vector3.zero);

        // ---- beavertail aft fairing at the centre of the trailing edge
        Part("BeaverTail", Panel(new[] { new Vector2(-1.6f, Trail(-1.6f) + 0.05f), new Vector2(0f, Trail(0f) + 0.05f), new Vector2(1.6f, Trail(1.6f) + 0.05f), new Vector2(0f, Trail(0f) + 2.4f) }, 0.012f), _edge, root);

        // ---- weapons bay doors: each bay has two doors hinged at its outer edges, so they swing open outward.
        // Closed they sit flush with the belly; a dark recess sits just inside for depth.
        foreach (float s in new[] { -1f, 1f })
        {
            float x = 1.25f * s;
            // dark recess under the open slot
            Box("BayInside", _dark, root, new Vector3(x, -0.445f, 1.0f), new Vector3(1.9f, 0.02f, 5.2f), Vector3.zero);
            var hinge = new GameObject("DoorHinge").transform;
            hinge.SetParent(root, false);
            hinge.localPosition = new Vector3(x - 0.95f * s, -0.475f, 1.0f);
            Box("BayDoor", _bay, hinge, new Vector3(0.475f * s, 0f, 0f), new Vector3(0.95f, 0.05f, 5.2f), Vector3.zero);
            // The two doors of a bay take opposite signs so both swing outward from their outer
            // hinges.
            f.Doors.Add((hinge, -s));
            // the second door of the bay, hinged at the opposite edge
            var hinge2 = new GameObject("DoorHinge").transform;
            hinge2.SetParent(root, false);
            hinge2.localPosition = new Vector3(x + 0.95f * s, -0.475f, 1.0f);
            Box("BayDoor", _bay, hinge2, new Vector3(-0.475f * s, 0f, 0f), new Vector3(0.95f, 0.05f, 5.2f), Vector3.zero);
            f.Doors.Add((hinge2, s));
        }

        // navigation lights: port (red) and starboard (green) at the wingtips, plus a red flashing beacon
        // on top of the centre body and one beneath
        Box("NavLight", null, root, new Vector3(-25.6f, 0.05f, LeadingEdge(-25.6f) - 0.3f), Vector3.one * 0.18f, Vector3.zero).GetComponent<MeshRenderer>().sharedMaterial = Fx.UnlitMaterial(new Color(1.0f, 0.12f, 0.08f));
        Box("NavLight", null, root, new Vector3(25.6f, 0.05f, LeadingEdge(25.6f) - 0.3f), Vector3.one * 0.18f, Vector3.zero).GetComponent<MeshRenderer>().sharedMaterial = Fx.UnlitMaterial(new Color(0.15f, 1.0f, 0.30f));
        foreach (float beaconY in new[] { TopY(0f, 3f) + 0.05f, -0.5f })
        {
            var bcn = Box("Beacon", null, root, new Vector3(0f, beaconY, 3f), Vector3.one * 0.32f, Vector3.zero);
            bcn.GetComponent<MeshRenderer>().sharedMaterial = Fx.UnlitMaterial(new Color(1f, 0.08f, 0.05f));
            f.Beacons.Add(bcn.transform);
        }
        return g;
    }
}
