using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;

namespace RadioStrike
{
    // Helicopters, both on the hawk model. Attack helicopters make a low, terrain-following pass near
    // the player for the air battle: a gun run and rockets on the ground around them, missiles at
    // nearby jets, flares on the way out; the player's own shots can bring them down. The Black Hawk
    // flies in, lands near the player, waits and leaves. Looks only, no damage, on this machine only.
    internal static class Heli
    {
        const int Mask = ~(1 << 8);
        const float StartBack = 500f;   // the pass starts this far before the pass point...
        const float GoneAt = 600f;      // ...and ends this far past it
        const float LandedFor = 45f;

        // The fuselage as a hit segment, nose to tail, in the model's frame (+z is the way it flies).
        static readonly Vector3 HitA = new Vector3(0f, 1.25f, -8f);
        static readonly Vector3 HitB = new Vector3(0f, 1.25f, 8f);
        const float HitR = 1.6f;

        static readonly List<Ship> Ships = new List<Ship>();
        static readonly List<Hawk> Hawks = new List<Hawk>();

        // ---------------------------------------------------------------- attack helicopters

        public static void Flyover(Vector3 you)
        {
            try
            {
                // A cap, so pressing the menu again and again can't fill the sky.
                if (Ships.Count >= 4) return;
                Vector2 c = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 dir = c.sqrMagnitude > 0.5f ? new Vector3(c.x, 0f, c.y) : Vector3.forward;
                Vector3 cross = Vector3.Cross(Vector3.up, dir);
                // The pass line runs 25-70 m to one side, never straight over the player's head.
                Vector3 pass = you + cross * ((UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(25f, 70f));
                float floor = you.y - 1.7f;
                float h = UnityEngine.Random.Range(22f, 40f);
                float speed = UnityEngine.Random.Range(55f, 68f);
                float now = Time.time;
                int n = UnityEngine.Random.Range(1, 4);
                for (int i = 0; i < n; i++)
                {
                    var root = Build("RadioStrike_AttackHeli", out var rotor, out var tail);
                    if (root == null) return;
                    // Wingmen fly 30 m out to alternating sides, 35 m further back each.
                    Vector3 off = i == 0 ? Vector3.zero : cross * ((i % 2 == 0 ? 1f : -1f) * 30f) - dir * (35f * i);
                    var s = new Ship { Root = root, Rotor = rotor, Tail = tail, Dir = dir, Speed = speed, PassH = h + i * 4f,
                        Born = now, Yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg,
                        NextMissile = now + UnityEngine.Random.Range(2f, 6f) };
                    s.PassPoint = pass + off;
                    s.PassPoint.y = MapScan.Ground(s.PassPoint + Vector3.up * 400f, floor);
                    s.Pos = s.PassPoint - dir * StartBack;
                    s.Pos.y = MapScan.Height(s.Pos, floor) + s.PassH + 20f;
                    s.Vel = dir * speed;
                    Pose(s, now);
                    // The rotor sound follows the recorded track with the sound's travel time,
                    // like the jets'; the track keeps 10 s, so the look-back stays within 9.
                    Record(s, now);
                    s.Air = new AirSound((float t, out Vector3 v) => Sample(s, t, out v), now, 0f,
                        CustomSounds.Get("heliloop") ?? Sfx.RotorClip(), 0.6f, AirSound.SpeedOfSound, true) { MaxLookback = 9f };
                    Ships.Add(s);
                }
            }
            catch (Exception ex) { Main.Log.Warning("Helicopters: " + ex.Message); }
        }

        public static void Tick()
        {
            if (Ships.Count == 0) return;
            Transform head = Player.Head;
            if (head == null) return;
            Vector3 you = head.position;
            float now = Time.time, dt = Mathf.Min(Time.deltaTime, 0.05f);
            for (int i = Ships.Count - 1; i >= 0; i--)
            {
                Ship s = Ships[i];
                try
                {
                    // A root gone with the scene ends it as well.
                    if (s.Root == null || (s.Dead ? Fall(s, you, now, dt) : Fly(s, you, now, dt)))
                    {
                        Remove(s, s.Dead ? 0f : 12f);
                        Ships.RemoveAt(i);
                        continue;
                    }
                    Record(s, now);
                    s.Air?.Update(now);
                    Spin(s.Rotor, s.Tail);
                }
                catch (Exception ex)
                {
                    if (Settings.DebugLogging.Value) Main.Log.Warning("Helicopters: " + ex.Message);
                    Remove(s, 0f);
                    Ships.RemoveAt(i);
                }
            }
        }

        // Called every frame while the air battle runs without helicopters, so it costs nothing when empty.
        public static void Clear()
        {
            if (Ships.Count == 0) return;
            foreach (Ship s in Ships) Remove(s, 0f);
            Ships.Clear();
        }

        // The player's gun: the nearest helicopter whose fuselage the round passes, unless something
        // solid is in the way, as for the drones.
        public static void GunFired(Vector3 muzzle, Vector3 forward)
        {
            Ship hit = null;
            float best = 800f;
            foreach (Ship s in Ships)
            {
                if (s.Dead || s.Root == null) continue;
                Transform t = s.Root.transform;
                float miss = Drone.RayToSegment(muzzle, forward, t.TransformPoint(HitA), t.TransformPoint(HitB), out float along);
                // The allowed miss grows 1 mm per metre of range, for aim spread.
                if (along > 0.2f && along < best && miss < HitR + along * 0.001f) { best = along; hit = s; }
            }
            if (hit == null) return;
            if (Physics.Raycast(muzzle + forward * 0.1f, forward, out RaycastHit wall, Mathf.Max(0.1f, best - 0.6f), Mask, QueryTriggerInteraction.Ignore)
                && wall.distance < best - 1f) return;
            Hurt(hit, muzzle + forward * best);
        }

        static bool Fly(Ship s, Vector3 you, float now, float dt)
        {
            float along = Vector3.Dot(s.Pos - s.PassPoint, s.Dir);
            // Terrain following: pass height over the higher of the ground below and 3 s ahead.
            float floor = you.y - 1.7f;
            float ground = Mathf.Max(MapScan.Height(s.Pos, floor), MapScan.Height(s.Pos + s.Dir * (s.Speed * 3f), floor));
            float climb = Mathf.Clamp((ground + s.PassH - s.Pos.y) * 0.8f, -6f, 10f);
            Vector3 v = s.Dir * s.Speed;
            v.y = Mathf.MoveTowards(s.Vel.y, climb, 12f * dt);
            s.Vel = v;
            s.Pos += v * dt;
            // Backstop: never lower than 5 m over the ground right under it.
            s.Pos.y = Mathf.Max(s.Pos.y, MapScan.Height(s.Pos, floor) + 5f);
            Pose(s, now);

            // Closing in, 450-150 m out: one gun run on a ground spot around the player, half the
            // time with a pair of rockets from the side pods.
            if (!s.Fired && along > -450f && along < -150f)
            {
                s.Fired = true;
                Vector3 spot = AirBattle.PickGroundSpot(you, 25f, 90f);
                AirBattle.Strafe(() => s.Root != null ? s.Root.transform.TransformPoint(new Vector3(0f, 0.5f, 6f)) : s.Pos, spot,
                    () => s.Vel, UnityEngine.Random.Range(1f, 1.8f));
                if (UnityEngine.Random.value < 0.5f)
                    for (int k = -1; k <= 1; k += 2)
                        AirBattle.GroundRocket(s.Root.transform.TransformPoint(new Vector3(1.8f * k, 0.8f, 1f)), s.Vel, spot + Vector3.Cross(Vector3.up, s.Dir) * (4f * k));
            }
            // A missile at any jet of the air battle within 1.5 km, every 8-14 s.
            if (now >= s.NextMissile)
            {
                s.NextMissile = now + UnityEngine.Random.Range(8f, 14f);
                if (AirBattle.NearestJet(s.Pos, 1500f, out _)) AirBattle.FireAtJet(s.Pos - Vector3.up * 1.2f, s.Vel);
            }
            // Half of them pop flares as they break away past the player.
            if (!s.Flared && along > 60f)
            {
                s.Flared = true;
                if (UnityEngine.Random.value < 0.5f) AirBattle.HeliFlares(s.Pos, s.Vel, s.Root.transform.rotation);
            }
            return along > GoneAt || now - s.Born > 60f;
        }

        // Nose a little down for the speed, and a slow sway.
        static void Pose(Ship s, float now)
        {
            var rot = Quaternion.Euler(0f, s.Yaw, 0f) * Quaternion.Euler(7f - s.Vel.y * 0.8f, 0f, Mathf.Sin(now * 0.8f + s.Born) * 3f);
            s.Root.transform.SetPositionAndRotation(s.Pos, rot);
        }

        static void Hurt(Ship s, Vector3 at)
        {
            s.Health--;
            Boom.Sparks(at, 1f);
            // The first hit leaves it trailing smoke.
            if (s.Smoke == null) s.Smoke = Boom.Trail(s.Root.transform, new Vector3(0f, 2.2f, 1.5f), true, 0.7f);
            if (s.Health > 0) return;
            s.Dead = true;
            s.DeadSince = Time.time;
            Boom.Air(s.Pos + Vector3.up * 2f, 4f);
            s.Fire = Boom.Flames(s.Root.transform, new Vector3(0f, 2.2f, 1f), 0.8f);
            Radio.Notify("Air Battle", "Helicopter down!", false, 1.5f);
        }

        // Shot down: it spins round and drops, then blows up and burns where it hits.
        static bool Fall(Ship s, Vector3 you, float now, float dt)
        {
            s.Vel += Vector3.down * (9.81f * dt);
            s.Vel.x *= 1f - 0.4f * dt;
            s.Vel.z *= 1f - 0.4f * dt;
            s.Pos += s.Vel * dt;
            s.Yaw += 260f * dt;
            s.Root.transform.SetPositionAndRotation(s.Pos, Quaternion.Euler(12f, s.Yaw, 10f));
            float ground = MapScan.Ground(s.Pos, you.y - 1.7f);
            if (s.Pos.y > ground + 1f && now - s.DeadSince < 20f) return false;
            Vector3 spot = new Vector3(s.Pos.x, ground, s.Pos.z);
            AirBattle.GroundBlast(spot, true);
            Boom.Air(spot + Vector3.up * 2f, 6f);
            Boom.Column(spot, 1.2f, 30f);
            return true;
        }

        // A soundLinger of 0 silences it at once (shot down or cleared); otherwise the rotor sound
        // still on its way to the player plays out first.
        static void Remove(Ship s, float soundLinger)
        {
            Boom.Leave(s.Smoke, 6f);
            Boom.Leave(s.Fire, 1.5f);
            if (s.Root != null) UnityEngine.Object.Destroy(s.Root);
            if (soundLinger > 0f) s.Air?.Release(soundLinger);
            else s.Air?.Kill();
        }

        // Samples at least 0.05 s apart over the last 10 s, as the air battle records its jets.
        static void Record(Ship s, float now)
        {
            if (s.Trail.Count > 0 && now - s.Trail[s.Trail.Count - 1].t < 0.05f) return;
            s.Trail.Add((now, s.Pos, s.Vel));
            while (s.Trail.Count > 2 && now - s.Trail[0].t > 10f) s.Trail.RemoveAt(0);
        }

        // Where it was at time t: between samples interpolated, outside them carried on by the velocity.
        static Vector3 Sample(Ship s, float t, out Vector3 vel)
        {
            var tr = s.Trail;
            if (tr.Count == 0) { vel = s.Vel; return s.Pos; }
            if (t <= tr[0].t) { vel = tr[0].vel; return tr[0].pos + tr[0].vel * (t - tr[0].t); }
            var last = tr[tr.Count - 1];
            if (t >= last.t) { vel = last.vel; return last.pos + last.vel * (t - last.t); }
            int i = 1;
            while (tr[i].t < t) i++;
            float f = Mathf.InverseLerp(tr[i - 1].t, tr[i].t, t);
            vel = Vector3.Lerp(tr[i - 1].vel, tr[i].vel, f);
            return Vector3.Lerp(tr[i - 1].pos, tr[i].pos, f);
        }

        // ---------------------------------------------------------------- Black Hawk

        public static void CallBlackHawk()
        {
            try
            {
                Transform head = Player.Head;
                if (head == null) return;
                if (Hawks.Count >= 3) { Radio.Notify("Black Hawk", "Three are up already.", true, 2f); return; }
                Vector3 fwd = head.forward.WithY(0f);
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                var root = Build("RadioStrike_BlackHawk", out var rotor, out var tail);
                if (root == null) { Radio.Notify("Black Hawk", "Couldn't build the helicopter.", true, 2.5f); return; }
                var h = new Hawk { Root = root, Rotor = rotor, Tail = tail, Lz = FindLz(head.position, fwd) };
                // In from 600 m behind the player, 60 m up.
                Vector3 from = Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * -fwd;
                h.Pos = h.Lz + from * 600f + Vector3.up * 60f;
                h.Vel = -from * 35f;
                h.Heading = Mathf.Atan2(-from.x, -from.z) * Mathf.Rad2Deg;
                root.transform.SetPositionAndRotation(h.Pos, Quaternion.Euler(0f, h.Heading, 0f));
                try
                {
                    AudioClip clip = CustomSounds.Get("heliloop") ?? Sfx.RotorClip();
                    if (clip != null)
                    {
                        h.Loop = root.AddComponent<AudioSource>();
                        h.Loop.clip = clip;
                        h.Loop.loop = true;
                        h.Loop.spatialBlend = 1f;
                        h.Loop.minDistance = 12f;
                        h.Loop.maxDistance = 450f;
                        h.Loop.volume = 0.9f * Mathf.Clamp01(Settings.Volume.Value);
                        h.Loop.Play();
                    }
                }
                catch { }
                try { h.Wash = Boom.MakeWash(); } catch { h.Wash = null; }
                Set(h, HawkState.Inbound);
                Hawks.Add(h);
                Radio.Notify("Black Hawk", "Inbound. It lands near you.", false, 2.5f);
            }
            catch (Exception ex) { Main.Log.Warning("Black Hawk: " + ex.Message); }
        }

        public static void TickHawks()
        {
            if (Hawks.Count == 0) return;
            float now = Time.time, dt = Mathf.Min(Time.deltaTime, 0.05f);
            for (int i = Hawks.Count - 1; i >= 0; i--)
            {
                Hawk h = Hawks[i];
                bool done;
                try { done = h.Root == null || Step(h, now, dt); }
                catch (Exception ex)
                {
                    if (Settings.DebugLogging.Value) Main.Log.Warning("Black Hawk: " + ex.Message);
                    done = true;
                }
                if (!done) continue;
                Boom.LeaveWash(h.Wash, 2f);
                if (h.Root != null) UnityEngine.Object.Destroy(h.Root);
                Hawks.RemoveAt(i);
            }
        }

        // Scene change (and nothing else): all of them go at once.
        public static void ClearHawks()
        {
            foreach (Hawk h in Hawks)
            {
                try { Boom.LeaveWash(h.Wash, 0f); } catch { }
                if (h.Root != null) UnityEngine.Object.Destroy(h.Root);
            }
            Hawks.Clear();
        }

        // One frame of flight; true once it has left.
        static bool Step(Hawk h, float now, float dt)
        {
            Vector3 to = (h.Lz - h.Pos).WithY(0f);
            float dist = to.magnitude;
            switch (h.State)
            {
                case HawkState.Inbound:
                {
                    // Braking curve v = sqrt(2ad) with a = 3 m/s², at most 40 m/s; from 60 m up it
                    // eases down to 15 m over the spot in the last 250 m, never under 12 m over the ground.
                    float want = Mathf.Min(40f, Mathf.Sqrt(6f * Mathf.Max(0f, dist - 1f)));
                    Vector3 hv = Vector3.MoveTowards(h.Vel.WithY(0f), dist > 0.05f ? to / dist * want : Vector3.zero, 5f * dt);
                    float b = Mathf.Clamp01((dist - 20f) / 230f);
                    float wantY = Mathf.Max(h.Lz.y + Mathf.Lerp(15f, 60f, b * b * (3f - 2f * b)), MapScan.Height(h.Pos, h.Lz.y) + 12f);
                    hv.y = Mathf.MoveTowards(h.Vel.y, Mathf.Clamp((wantY - h.Pos.y) * 0.6f, -6f, 6f), 4f * dt);
                    h.Vel = hv;
                    if (dist < 3f && h.Vel.magnitude < 3f) Set(h, HawkState.Descend);
                    break;
                }
                case HawkState.Descend:
                {
                    // Straight down onto the spot, slowing near the ground but never under 0.55 m/s, as the gunship.
                    float sink = Mathf.Clamp((h.Lz.y - h.Pos.y) * 0.85f, -5f, -0.55f);
                    h.Vel = Vector3.MoveTowards(h.Vel, new Vector3(Mathf.Clamp(to.x, -3f, 3f), sink, Mathf.Clamp(to.z, -3f, 3f)), 6f * dt);
                    if (h.Pos.y + h.Vel.y * dt - h.Lz.y < 0.06f)
                    {
                        h.Pos = h.Lz;
                        h.Vel = Vector3.zero;
                        Set(h, HawkState.Landed);
                        Radio.Notify("Black Hawk", "Landed. It lifts off again in " + Mathf.RoundToInt(LandedFor) + " s.", false, 2.5f);
                    }
                    break;
                }
                case HawkState.Landed:
                    h.Vel = Vector3.zero;
                    if (now - h.StateAt > LandedFor) Set(h, HawkState.Lift);
                    break;
                case HawkState.Lift:
                    // Straight up to 25 m, then on along the way it faces.
                    h.Vel = Vector3.MoveTowards(h.Vel, Vector3.up * 5f, 3f * dt);
                    if (h.Pos.y > h.Lz.y + 25f) Set(h, HawkState.Leave);
                    break;
                default:
                {
                    Vector3 away = Quaternion.Euler(0f, h.Heading, 0f) * Vector3.forward;
                    h.Vel = Vector3.MoveTowards(h.Vel, away * 45f + Vector3.up * 5f, 5f * dt);
                    Transform head = Player.Head;
                    float far = head != null ? (h.Pos - head.position).WithY(0f).magnitude : 999f;
                    if (far > 700f || now - h.StateAt > 40f) return true;
                    break;
                }
            }
            h.Pos += h.Vel * dt;

            // It turns to its track above 4 m/s and tips its nose down with the forward speed.
            Vector3 flat = h.Vel.WithY(0f);
            if (flat.magnitude > 4f)
                h.Heading = Mathf.MoveTowardsAngle(h.Heading, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, 40f * dt);
            float pitch = Mathf.Clamp(Vector3.Dot(flat, Quaternion.Euler(0f, h.Heading, 0f) * Vector3.forward) * 0.2f, -8f, 10f);
            h.Pitch = Mathf.MoveTowards(h.Pitch, pitch, 10f * dt);
            h.Root.transform.SetPositionAndRotation(h.Pos, Quaternion.Euler(0f, h.Heading, 0f) * Quaternion.Euler(h.Pitch, 0f, 0f));
            Spin(h.Rotor, h.Tail);
            float ground = MapScan.Height(h.Pos, h.Lz.y);
            Boom.UpdateWash(h.Wash, h.Pos, ground, h.Vel, 1f - (h.Pos.y - ground) / 30f);
            return false;
        }

        static void Set(Hawk h, HawkState s)
        {
            h.State = s;
            h.StateAt = Time.time;
        }

        // Level, open ground 25 or 35 m ahead, fanning out to the sides: level within 1.5 m at four
        // points 7 m around and nothing in the rotor's sweep above it. Else the ground 25 m ahead.
        static Vector3 FindLz(Vector3 head, Vector3 fwd)
        {
            foreach (float deg in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f })
                foreach (float d in new[] { 25f, 35f })
                {
                    Vector3 p = head + Quaternion.Euler(0f, deg, 0f) * fwd * d;
                    if (!Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 120f, Mask, QueryTriggerInteraction.Ignore)
                        || hit.normal.y < 0.93f
                        || Physics.CheckSphere(hit.point + Vector3.up * 9f, 8f, Mask, QueryTriggerInteraction.Ignore))
                        continue;
                    bool level = true;
                    for (int k = 0; k < 4 && level; k++)
                    {
                        Vector3 q = hit.point + Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward * 7f;
                        level = Physics.Raycast(q + Vector3.up * 40f, Vector3.down, out RaycastHit around, 120f, Mask, QueryTriggerInteraction.Ignore)
                            && Mathf.Abs(around.point.y - hit.point.y) < 1.5f;
                    }
                    if (level) return hit.point;
                }
            Vector3 f = head + fwd * 25f;
            f.y = MapScan.Ground(f, head.y - 1.7f);
            return f;
        }

        // ---------------------------------------------------------------- shared

        // The hawk model, with the tail rotor in an axle transform of its own as on the gunship.
        static GameObject Build(string name, out Transform rotor, out Transform tail)
        {
            rotor = tail = null;
            var root = new GameObject(name);
            var parts = new Dictionary<string, Transform>();
            if (!ModelKit.Build("hawk", root.transform, parts))
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }
            parts.TryGetValue("rotor", out rotor);
            if (parts.TryGetValue("tail_rotor", out tail))
            {
                var tilt = new GameObject("TailTilt").transform;
                tilt.SetParent(root.transform, false);
                tilt.localPosition = tail.localPosition;
                tail.SetParent(tilt, false);
                tail.localPosition = Vector3.zero;
            }
            return root;
        }

        // Rotor speeds as the gunship's, from the clock, so every helicopter turns the same.
        static void Spin(Transform rotor, Transform tail)
        {
            float t = Time.time;
            if (rotor != null) rotor.localRotation = Quaternion.Euler(0f, t * 1500f % 360f, 0f);
            if (tail != null) tail.localRotation = Quaternion.Euler(t * 4600f % 360f, 0f, 0f);
        }

        sealed class Ship
        {
            public GameObject Root;
            public Transform Rotor, Tail;
            public Vector3 Pos, Vel, Dir, PassPoint;
            public float Speed, PassH, Yaw, Born, DeadSince, NextMissile;
            public int Health = 5;
            public bool Dead, Fired, Flared;
            public AirSound Air;
            public ParticleSystem Smoke, Fire;
            public readonly List<(float t, Vector3 pos, Vector3 vel)> Trail = new List<(float, Vector3, Vector3)>();
        }

        sealed class Hawk
        {
            public GameObject Root;
            public Transform Rotor, Tail;
            public AudioSource Loop;
            public Boom.WashFx Wash;
            public Vector3 Pos, Vel, Lz;
            public float Heading, Pitch, StateAt;
            public HawkState State;
        }

        enum HawkState
        {
            Inbound,
            Descend,
            Landed,
            Lift,
            Leave,
        }
    }
}
