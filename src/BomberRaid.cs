using BoneLib;
using BoneLib.Notifications;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// Flight of B-26 Marauder medium bombers, flying at altitude straight through the target.
/// Bombs release as the planes reach the drop point and fall with drag, so a pass lays a
/// belt of craters along the heading.
/// </summary>
internal static class BomberRaid
{
    private const float Speed = 72f;          // ~260 km/h
    private const float StartBack = 1700f;    // distance behind the target where the formation enters
    private const float EndPast = 1500f;      // distance past the target where the formation leaves
    private const float Drag = 0.32f;
    private const float StickGap = 0.34f;     // time between bombs leaving the same cradle
    private const float ZoneStart = -60f;

    private static float _readyAt;
    private static float[] _fallDist, _fallTime;   // downrange travel and time, indexed by drop height
    private static int _whistles;
    private static readonly System.Collections.Generic.List<Raid> Raids = new();
    private static readonly System.Collections.Generic.List<Fall> Falls = new();

    private sealed class Plane
    {
        public GameObject Go;
        public Transform PropL, PropR;   // spun here and nowhere else
        public Vector3 Off;              // stream position in the formation's own axes
        public int BombsLeft;
        public float NextDrop;
        public float Phase, Delay;
        // no per-plane sound: one bed per raid (see Raid.Drone)
    }

    private sealed class Raid
    {
        public Vector3 Target, Dir, Side;
        public float T0, Alt;
        public bool OverMe, Said;
        public readonly System.Collections.Generic.List<Plane> Planes = new();
        public AirSound[] Drone = new AirSound[2];
    }

    private sealed class Fall
    {
        public GameObject Go;
        public Vector3 Pos, Vel;
        public float Born;
    }

    /// <summary>
    /// Call a raid onto the player's POSITION, not onto an aim point: the ground below the
    /// head if there is any within reach, otherwise roughly where they are standing. The
    /// formation flies along the player's horizontal heading.
    /// </summary>
    public static void CallOverMe()
    {
        var head = Player.Head;
        if (head == null) return;
        Vector3 lookDir = head.forward; lookDir.y = 0;
        lookDir = lookDir.sqrMagnitude > 0.001f ? lookDir.normalized : Vector3.forward;

        Vector3 target = head.position;
        // Layer 8 and triggers are ignored. The ground must lie within 10 m below the head.
        if (Physics.Raycast(head.position, Vector3.down, out var g, 10f, ~(1 << 8),
            QueryTriggerInteraction.Ignore))
            target = g.point;
        else
            target.y -= 1.7f;   // off a roof: roughly where they are standing, not at their eyes

        CallAt(target, lookDir, true);
    }

    public static bool CallAt(Vector3 target, Vector3 lookDir, bool overMe)
    {
        try
        {
            if (!Settings.Enabled.Value) return false;
            // The menu calls reach this without the radio's own check, so the host's permission is checked here.
            if (Radio.NoRadio()) return false;
            float now = Time.time;
            if (now < _readyAt)
            {
                Radio.Notify("Bomber Raid", $"The next raid can be called in {Mathf.CeilToInt(_readyAt - now)}s.",
                    NotificationType.Warning, 2, true);
                return false;
            }
            var head = Player.Head;
            Vector3 self = head != null ? head.position : target;
            Vector3 dir = target - self; dir.y = 0;
            // Within 30 m, or when calling onto oneself, the bearing from the caller is too short
            // to trust, so the facing is used as the heading.
            if (overMe || dir.magnitude < 30f) { dir = lookDir; dir.y = 0; }
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;

            // The cooldown only starts once a call gets past the enabled and cooldown checks. The
            // 40 s is close to the ~44 s (3200 m / 72 m/s) a pass lasts.
            _readyAt = now + 40f;
            int seed = UnityEngine.Random.Range(1, 30000);
            Start(target, dir, seed, overMe);
            // The seed and the over-me flag travel in one number: seed * 2 + flag. Seeds stay
            // below 30000, so the largest value, 59999, is held exactly as a float and Remote can
            // split it back with / 2 and & 1.
            NetEvents.Send(NetEvents.BomberRaidRun, target, dir, seed * 2 + (overMe ? 1 : 0), true);
            Radio.Notify("Bomber Raid", overMe
                ? "Marauders inbound behind you. They'll start dropping once they're overhead. Keep your head down!"
                : "Marauders inbound. Bombs on the target in about 25 seconds.",
                NotificationType.Information, 3.5f, true);
            return true;
        }
        catch (System.Exception ex) { Main.Log.Warning("Bomber raid: " + ex.Message); return false; }
    }

    public static void Remote(byte sender, Vector3 target, Vector3 dir, float f)
    {
        // A remote call is dropped once two raids are already flying here, which caps the load
        // from other players' calls.
        if (!Settings.Enabled.Value || Raids.Count > 1) return;
        dir.y = 0;
        dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
        // Rounding recovers the packed integer. Even means an aim-point raid and odd means an
        // over-me raid.
        int packed = Mathf.RoundToInt(f);
        Start(target, dir, packed / 2, (packed & 1) == 1);
        Radio.Notify("Bomber Raid", Net.PlayerName(sender) + " called in a bomber raid.", NotificationType.Information, 2.5f);
    }

    private static void Start(Vector3 target, Vector3 dir, int seed, bool overMe)
    {
        Tables();
        // Every peer seeds with the same value, so the formation offsets, bob phases and drop
        // delays match across the session.
        var rng = new System.Random(seed);
        var r = new Raid { Target = target, Dir = dir, Side = Vector3.Cross(Vector3.up, dir),
            T0 = Time.time, OverMe = overMe };

        // Waves in trail, each three planes in a vee. Height clears the highest ground
        // along the whole corridor, sampled every 100 m from entry to exit.
        float highest = target.y;
        // The loop runs from -1700 to +1500 in 100 m steps, which gives 33 samples along the 3200
        // m path.
        for (float s = -StartBack; s <= EndPast; s += 100f)
        {
            Vector3 p = target + dir * s;
            highest = Mathf.Max(highest, MapScan.Height(p, target.y));
        }
        // The raid flies at least 170 m above the target and at least 80 m above the highest
        // sampled point of the corridor.
        r.Alt = Mathf.Max(target.y + 170f, highest + 80f);
        Vector3[] waveOff = Perf.Lite
            ? new[] { new Vector3(0, 0, 0), new Vector3(-55, 14, -70), new Vector3(55, -10, -80) }
            : new[] { new Vector3(0, 0, 0), new Vector3(-55, 14, -70), new Vector3(55, -10, -80),
                      new Vector3(0, 24, -150) };
        Vector3[] posOff = { new Vector3(0, 0, 0), new Vector3(-22, -3, -16), new Vector3(22, 3, -16) };
        int perPlane = Perf.Lite ? 3 : 4;
        foreach (var w in waveOff)
            foreach (var s in posOff)
            {
                // jitter so the formation positions don't read as a rigid grid
                Vector3 j = new((float)(rng.NextDouble() - 0.5) * 6f, (float)(rng.NextDouble() - 0.5) * 4f,
                    (float)(rng.NextDouble() - 0.5) * 8f);
                var p = new Plane { Off = w + s + j, BombsLeft = perPlane,
                    Phase = (float)rng.NextDouble() * 10f, Delay = (float)rng.NextDouble() * 35f };
                if (Build(p)) r.Planes.Add(p);
            }
        // If no plane could be built, the raid is not registered and no sound is started, but the
        // cooldown and the network send in CallAt still happen.
        if (r.Planes.Count == 0) return;
        // two bed loops for the whole raid, not one per plane: each follows the lead along
        // the flightpath at its own offset, so the raid is in stereo as it passes
        for (int i = 0; i < 2; i++)
            try
            {
                // The second bed trails 110 m behind the lead and sits on the other side, so the
                // two loops pan apart as the raid passes.
                float back = i == 0 ? 0f : -110f;
                float side = i == 0 ? -25f : 30f;
                var s = new AirSound((float t, out Vector3 v) =>
                    { v = r.Dir * Speed; return Lead(r, t) + r.Dir * back + r.Side * side; },
                    0f, r.T0, AircraftSounds.BomberDrone(), Perf.Lite ? 0.75f : 0.65f, 343f, false);
                r.Drone[i] = s;
            }
            catch { }
        Raids.Add(r);
    }

    private static bool Build(Plane p)
    {
        var holder = new GameObject("RadioStrike_Marauder");
        var parts = new System.Collections.Generic.Dictionary<string, Transform>();
        bool ok = false;
        try { ok = ModelKit.Build("b26", holder.transform, parts); } catch { }
        if (!ok)
        {
            Object.Destroy(holder);
            // The fallback model has no propeller transforms, so PropL and PropR stay null and the
            // spin code skips them.
            var l = FighterModel.Build(FighterModel.Kind.Lightning);   // fallback model
            if (l == null) return false;
            p.Go = l.Root;
            return true;
        }
        parts.TryGetValue("propL", out p.PropL);
        parts.TryGetValue("propR", out p.PropR);
        p.Go = holder;
        return true;
    }

    /// <summary>Position of the formation's lead at <paramref name="t"/>: enters behind the target and carries through.</summary>
    private static Vector3 Lead(Raid r, float t)
    {
        // The lead reaches the target at t = 1700 / 72, about 23.6 s, which is where the "about 25
        // seconds" message comes from.
        var p = r.Target - r.Dir * StartBack + r.Dir * (Speed * t);
        p.y = r.Alt;
        return p;
    }

    /// <summary>
    /// Horizontal travel and fall time for a bomb released at cruise speed, for drop heights
    /// from 0 to 800 m in 10 m steps. Built once.
    /// </summary>
    private static void Tables()
    {
        if (_fallDist != null) return;
        // There are 81 entries for 0..800 m. Entry 0 is zero because the loop never runs for a
        // zero drop.
        _fallDist = new float[81];
        _fallTime = new float[81];
        for (int i = 0; i <= 80; i++)
        {
            float want = i * 10f;
            float horiz = 0, y = 0, v = Speed, vy = 0, t = 0;
            // This integrates in 10 ms steps. The per-step gravity of 0.0981 and drag of 0.0032
            // are 9.81 and Drag times 0.01, so the table matches TickBomb. The fall is capped at
            // 30 s.
            for (; y > -want && t < 30f; t += 0.01f)
            {
                vy -= 0.0981f; v *= 1f - 0.0032f; horiz += v * 0.01f; y += vy * 0.01f;
            }
            _fallDist[i] = horiz;
            _fallTime[i] = t;
        }
    }

    /// <summary>Lookup by drop height, interpolated and clamped to the table's range.</summary>
    private static float Lookup(float[] tab, float h)
    {
        // Clamping to 79.999 keeps i + 1 at 80 or below. For example, h = 125 gives x = 12.5,
        // halfway between the 120 m and 130 m entries.
        float x = Mathf.Clamp(h / 10f, 0f, 79.999f);
        int i = (int)x;
        return Mathf.Lerp(tab[i], tab[i + 1], x - i);
    }

    public static void Tick()
    {
        if (Raids.Count == 0 && Falls.Count == 0) return;
        float now = Time.time, dt = Time.deltaTime;
        // The lists are walked backwards so that RemoveAt does not skip the next entry.
        for (int i = Raids.Count - 1; i >= 0; i--)
        {
            var r = Raids[i];
            bool alive;
            try { alive = TickRaid(r, now); }
            catch (System.Exception ex) { Main.Log.Warning("Bomber raid: " + ex.Message); alive = false; }
            if (!alive) { End(r); Raids.RemoveAt(i); }
        }
        for (int i = Falls.Count - 1; i >= 0; i--)
            if (!TickBomb(Falls[i], now, dt)) Falls.RemoveAt(i);
    }

    private static bool TickRaid(Raid r, float now)
    {
        float t = now - r.T0;
        float travelled = Speed * t;
        // The pass is over once the lead has covered 1700 + 1500 = 3200 m.
        if (travelled > StartBack + EndPast) return false;   // well past, despawn
        Vector3 lead = Lead(r, t);
        var look = Quaternion.LookRotation(r.Dir, Vector3.up);

        foreach (var p in r.Planes)
        {
            if (p.Go == null) continue;
            // Station-keeping: small, out-of-phase bobbing breaks the rigid grid and
            // decorrelates the planes' drop gates.
            float bob = Mathf.Sin(t * 0.45f + p.Phase) * 1.6f;
            float weave = Mathf.Sin(t * 0.31f + p.Phase * 1.7f) * 2.2f;
            var pos = lead + r.Side * (p.Off.x + weave) + Vector3.up * (p.Off.y + bob) + r.Dir * p.Off.z;
            // Bank and climb with the weave
            float bank = Mathf.Cos(t * 0.31f + p.Phase * 1.7f) * -3f;
            float clim = Mathf.Cos(t * 0.45f + p.Phase) * -1.2f;
            p.Go.transform.SetPositionAndRotation(pos, look * Quaternion.Euler(clim, 0f, bank));
            // props counter-rotate at ~250 RPM
            float spin = 1500f * Time.deltaTime;
            if (p.PropL != null) p.PropL.Rotate(0f, 0f, -spin, Space.Self);
            if (p.PropR != null) p.PropR.Rotate(0f, 0f, spin, Space.Self);

            // NextDrop starts at 0, so a plane's first bomb is held back only by the drop gate.
            if (p.BombsLeft <= 0 || now < p.NextDrop) continue;
            float passed = Vector3.Dot(pos - r.Target, r.Dir);
            bool go;
            // Over the player, each plane waits until it is 0..35 m past the target, so the bombs
            // begin beyond the caller instead of on them.
            if (r.OverMe) go = passed >= p.Delay;   // once the plane is past the player
            else
            {
                // Drop when the point where bombs released now would land reaches the target.
                float drop = pos.y - r.Target.y;
                // Release starts once the predicted impact point is within 60 m short of the
                // target. StickGap then spaces the bombs about 72 * 0.34 ≈ 24 m apart along the
                // heading.
                go = passed + Lookup(_fallDist, drop) >= ZoneStart;
            }
            if (!go) continue;
            p.BombsLeft--;
            p.NextDrop = now + StickGap;
            // The bomb inherits the plane's forward speed but no vertical speed, the same start
            // the fall table assumes.
            Release(pos + Vector3.down * 1.1f, r.Dir * Speed, r.Target.y);
            if (!r.Said) { r.Said = true; Radio.Notify("Bomber Raid", "Bombs away!", NotificationType.Warning, 2f); }
        }
        foreach (var s in r.Drone) s?.Update(now);
        return true;
    }

    private static void Release(Vector3 at, Vector3 vel, float groundY)
    {
        var holder = new GameObject("RadioStrike_GPBomb");
        bool ok = false;
        try { ok = ModelKit.Build("gpbomb", holder.transform, null); } catch { }
        if (!ok)
        {
            Object.Destroy(holder);
            holder = Fx.Primitive(PrimitiveType.Capsule, new Color(0.18f, 0.2f, 0.12f), false, "RadioStrike_GPBomb");
            holder.transform.localScale = new Vector3(0.36f, 0.75f, 0.36f);
        }
        holder.transform.SetPositionAndRotation(at, Quaternion.LookRotation(vel.normalized, Vector3.up));
        var f = new Fall { Go = holder, Pos = at, Vel = vel, Born = Time.time };
        // At most 10 whistling bombs exist at once. Kill gives a slot back when it destroys a bomb
        // that carries an AudioSource.
        if (_whistles < 10 && Random.value < 0.45f)
            try
            {
                // The whistle length is rounded to a quarter second, so a 7.38 s fall gives 7.25.
                float sec = Mathf.Round(Lookup(_fallTime, at.y - groundY) * 4f) / 4f;
                Sfx.AttachWhistle(holder, sec, 1500f, 520f);
                _whistles++;
            }
            catch { }
        Falls.Add(f);
    }

    private static bool TickBomb(Fall f, float now, float dt)
    {
        if (f.Go == null) return false;
        var start = f.Pos;
        f.Vel.y -= 9.81f * dt;
        float damp = 1f - Drag * dt;
        f.Vel.x *= damp; f.Vel.z *= damp;
        f.Pos += f.Vel * dt;

        Vector3 delta = f.Pos - start;
        float dist = delta.magnitude;
        // The ray reaches 0.3 m past this frame's step and skips layer 8 and triggers. A
        // zero-length step is never tested.
        bool hit = dist > 1e-4f &&
                   Physics.Raycast(start, delta / dist, out var rh, dist + 0.3f, ~(1 << 8), QueryTriggerInteraction.Ignore)
                   && !IsBomb(rh.collider);
        // A bomb that hits nothing within 22 s is removed without exploding.
        if (!hit && now - f.Born > 22f) { Kill(f); return false; }   // fell off the world
        if (hit) { Physics.Raycast(start, delta / dist, out var at, dist + 0.3f, ~(1 << 8), QueryTriggerInteraction.Ignore); Kill(f); Strike.DetonateAs(StrikeType.BomberRaid, at.point); return false; }
        f.Go.transform.SetPositionAndRotation(f.Pos, Quaternion.LookRotation(f.Vel.normalized, Vector3.up));
        return true;
    }

    private static bool IsBomb(Collider c) =>
        c != null && c.transform.root.name.StartsWith("RadioStrike_GPBomb");

    private static void Kill(Fall f)
    {
        if (f.Go == null) return;
        if (f.Go.GetComponent<AudioSource>() != null) _whistles = Mathf.Max(0, _whistles - 1);
        Object.Destroy(f.Go);
    }

    private static void End(Raid r)
    {
        foreach (var p in r.Planes) if (p.Go != null) Object.Destroy(p.Go);
        foreach (var s in r.Drone) { try { s?.Kill(); } catch { } }
    }

    public static void Clear()
    {
        foreach (var r in Raids) End(r);
        Raids.Clear();
        foreach (var f in Falls) Kill(f);
        Falls.Clear();
        // Clear resets the whistle count outright, because every bomb is gone. Kill only
        // decrements it and never lets it drop below zero.
        _whistles = 0;
    }
}
