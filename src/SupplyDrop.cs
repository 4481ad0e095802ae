// Supply drop: a C-17 flies over the spot in front of the caller and pushes a crate out of
// the ramp; the crate comes down under a cargo canopy and, once it has landed, breaks open
// into ammo boxes and health packs. In a lobby only the host spawns the boxes (for everyone,
// with the host's numbers); the other machines replay the plane, crate and canopy.

using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;

namespace RadioStrike
{
    internal static class SupplyDrop
    {
        public static MelonPreferences_Entry<int> LightBoxes, MediumBoxes, HeavyBoxes, HealthPacks;
        public static MelonPreferences_Entry<float> Cooldown;
        public static MelonPreferences_Entry<bool> LetPlayers;

        // The game's crates spawned out of a landed drop.
        private const string LightBarcode = "c1534c5a-683b-4c01-b378-6795416d6d6f";
        private const string MediumBarcode = "c1534c5a-57d4-4468-b5f0-c795416d6d6f";
        private const string HeavyBarcode = "c1534c5a-97a9-43f7-be30-6095416d6d6f";
        private const string HealthBarcode = "SLZ.BONELAB.Content.Spawnable.HealthPack";

        private const float Speed = 70f;          // ~250 km/h, a slow drop pass
        private const float StartBack = 600f;     // where the plane enters, behind the spot
        private const float EndPast = 900f;       // where it leaves, past the spot
        private const float DropHeight = 120f;    // above the spot, so the whole drop takes ~25 s
        private const float Ahead = 6f;           // the spot's distance in front of the caller: clear of the canopy
        private const float MaxReach = 30f;       // a guest's spot may be this far from their head as the host sees it
        // The crate leaves with the plane's speed and loses it at HDrag per second, so it
        // travels Speed / HDrag = 47 m forward: it is released that far short of the spot.
        private const float HDrag = 1.5f, Lead = Speed / HDrag;
        private const float Sink = 7f;            // m/s under the full canopy
        private const float Linger = 40f;         // seconds the collapsed canopy stays after landing

        // Next allowed call per player id; the local player uses Net.LocalId (0 solo and as host).
        private static readonly Dictionary<byte, float> ReadyAt = new();
        private static readonly List<Drop> Drops = new();

        private sealed class Drop
        {
            public Vector3 Target, Dir;
            public float T0, Alt, Y, Vy, LandedAt = -1f;
            public bool Spawn, Released, Opened;
            public GameObject Plane, Crate;
            public AirSound Sound;
            public Parachute Chute;
        }

        public static void InitSettings(MelonPreferences_Category cat)
        {
            LightBoxes = cat.CreateEntry("SupplyLightBoxes", 2, "Supply drop: light ammo boxes (0-10)");
            MediumBoxes = cat.CreateEntry("SupplyMediumBoxes", 2, "Supply drop: medium ammo boxes (0-10)");
            HeavyBoxes = cat.CreateEntry("SupplyHeavyBoxes", 1, "Supply drop: heavy ammo boxes (0-10)");
            HealthPacks = cat.CreateEntry("SupplyHealthPacks", 2, "Supply drop: health packs (0-10)");
            Cooldown = cat.CreateEntry("SupplyCooldown", 60f, "Supply drop: seconds before the same person can call another (10-600)");
            LetPlayers = cat.CreateEntry("SupplyLetPlayers", true, "Hosting: let players who have this mod call supply drops in your lobby");
        }

        public static void CallFromMenu()
        {
            try
            {
                var head = Player.Head;
                if (head == null) return;
                Vector3 fwd = head.forward; fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();
                // The ground in front, as RcCar.Spawn finds it; none within reach: roughly
                // where the feet are.
                Vector3 spot = head.position + fwd * Ahead;
                if (Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4f, ~(1 << 8),
                    QueryTriggerInteraction.Ignore))
                    spot = hit.point;
                else
                    spot.y -= 1.7f;

                if (Net.InLobby && !Net.IsHost)
                {
                    // The host checks the call and starts it for everyone; a refusal comes back as
                    // a denial. RequestSupply has no guard of its own.
                    try { Net.RequestSupply(spot); }
                    catch (Exception ex) { Main.Log.Warning("Supply drop request: " + ex.Message); return; }
                    Radio.Notify("Supply Drop", "Asked the host for a supply drop.", NotificationType.Information, 2f, true);
                    return;
                }
                string why = Claim(Net.LocalId);
                if (why != null) { Radio.Notify("Supply Drop", why, NotificationType.Warning, 2f, true); return; }
                Begin(spot, fwd);
                Radio.Notify("Supply Drop", "C-17 inbound. The crate comes down in front of you in about 25 seconds.",
                    NotificationType.Information, 3f, true);
            }
            catch (Exception ex) { Main.Log.Warning("Supply drop: " + ex.Message); }
        }

        /// <summary>The host's answer to a guest's call: null once the drop has started, else why not.</summary>
        public static string HostRequest(byte sender, Vector3 target, Vector3 head, string name)
        {
            if (!LetPlayers.Value) return "The host doesn't let players call supply drops.";
            float d = Vector3.Distance(head, target);
            if (d > MaxReach) return $"Too far: {d:0} m from you. Drops land within {MaxReach:0} m.";
            string why = Claim(sender);
            if (why != null) return why;
            // The plane comes from behind the caller, as it does for a call made here.
            Begin(target, target - head);
            Radio.Notify("Supply Drop", name + " called a supply drop.", NotificationType.Information, 2f);
            return null;
        }

        /// <summary>A = spot, B = heading, F = planeAlt, the plane's height: the caller's map scan may differ
        /// from ours, and the same height keeps the crate landing at the same moment.</summary>
        public static void RemoteRun(Vector3 spot, Vector3 heading, float planeAlt)
        {
            // Caps the load other machines' calls can put on this one, like BomberRaid.Remote.
            if (Drops.Count > 3) return;
            // A NaN fails both tests too.
            float alt = planeAlt > spot.y + 30f && planeAlt < spot.y + 1000f ? planeAlt : spot.y + DropHeight;
            Start(spot, heading, alt, false);
            Radio.Notify("Supply Drop", "A supply drop is inbound.", NotificationType.Information, 2f);
        }

        /// <summary>The per-person cooldown; a call that passes starts that person's next wait.</summary>
        private static string Claim(byte id)
        {
            float now = Time.time;
            if (ReadyAt.TryGetValue(id, out float at) && now < at)
                return $"The next supply drop can be called in {Mathf.CeilToInt(at - now)}s.";
            ReadyAt[id] = now + Cooldown.Value;
            return null;
        }

        /// <summary>Starts a drop here with the boxes, and has the lobby replay it.</summary>
        private static void Begin(Vector3 target, Vector3 dir)
        {
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            // Height clears the highest ground along the whole pass, sampled every 100 m.
            float deck = target.y;
            for (float s = -StartBack; s <= EndPast; s += 100f)
                deck = Mathf.Max(deck, MapScan.Height(target + dir * s, target.y));
            float alt = Mathf.Max(target.y + DropHeight, deck + 60f);
            Start(target, dir, alt, true);
            NetEvents.Send(NetEvents.SupplyRun, target, dir, alt, true);
        }

        private static void Start(Vector3 target, Vector3 dir, float alt, bool spawn)
        {
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            var d = new Drop { Target = target, Dir = dir, Alt = alt, T0 = Time.time, Spawn = spawn };
            d.Plane = BuildPlane();
            d.Plane.transform.SetPositionAndRotation(PlanePos(d, 0f), Quaternion.LookRotation(dir, Vector3.up));
            try
            {
                d.Sound = new AirSound((float t, out Vector3 v) => { v = d.Dir * Speed; return PlanePos(d, t); },
                    0f, d.T0, AircraftSounds.C17(), 0.8f);
            }
            catch { }
            Drops.Add(d);
        }

        /// <summary>The plane at <paramref name="t"/> seconds into the pass, level at the drop height.</summary>
        private static Vector3 PlanePos(Drop d, float t) =>
            (d.Target - d.Dir * StartBack + d.Dir * (Speed * t)).WithY(d.Alt);

        /// <summary>No C-17 model ships, so it is built from primitives: fuselage, high wing
        /// with four engines, and the T-tail.</summary>
        private static GameObject BuildPlane()
        {
            var root = new GameObject("RadioStrike_C17");
            var grey = new Color(0.42f, 0.45f, 0.47f);
            Part(root, PrimitiveType.Cylinder, grey, new Vector3(0f, 0f, 0f), new Vector3(6.5f, 25f, 6.5f), new Vector3(90f, 0f, 0f));
            Part(root, PrimitiveType.Cube, grey, new Vector3(0f, 2.6f, 2f), new Vector3(50f, 0.8f, 8f), Vector3.zero);
            Part(root, PrimitiveType.Cube, grey, new Vector3(0f, 7f, -22f), new Vector3(0.8f, 10f, 7f), Vector3.zero);
            Part(root, PrimitiveType.Cube, grey, new Vector3(0f, 12f, -23f), new Vector3(20f, 0.6f, 5f), Vector3.zero);
            foreach (float x in new[] { -15f, -8f, 8f, 15f })
                Part(root, PrimitiveType.Cylinder, grey * 0.8f, new Vector3(x, 1f, 4f), new Vector3(2.2f, 2.5f, 2.2f), new Vector3(90f, 0f, 0f));
            return root;
        }

        private static void Part(GameObject root, PrimitiveType type, Color c, Vector3 at, Vector3 scale, Vector3 euler)
        {
            var p = Fx.Primitive(type, c, false, "Part");
            p.transform.SetParent(root.transform, false);
            p.transform.localPosition = at;
            p.transform.localRotation = Quaternion.Euler(euler);
            p.transform.localScale = scale;
        }

        /// <summary>The crate's root stays unscaled with its pivot at the bottom, so the canopy's
        /// Follow can hang it 1 m (the crate's height) above the pivot.</summary>
        private static GameObject BuildCrate()
        {
            var root = new GameObject("RadioStrike_SupplyCrate");
            Part(root, PrimitiveType.Cube, new Color(0.3f, 0.33f, 0.2f), new Vector3(0f, 0.55f, 0f), new Vector3(1.2f, 0.9f, 1.2f), Vector3.zero);
            Part(root, PrimitiveType.Cube, new Color(0.35f, 0.25f, 0.15f), new Vector3(0f, 0.05f, 0f), new Vector3(1.3f, 0.1f, 1.3f), Vector3.zero);
            return root;
        }

        public static void Tick()
        {
            if (Drops.Count == 0) return;
            float now = Time.time, dt = Time.deltaTime;
            // Backwards, so that RemoveAt does not skip the next entry.
            for (int i = Drops.Count - 1; i >= 0; i--)
            {
                bool alive;
                try { alive = TickDrop(Drops[i], now, dt); }
                catch (Exception ex) { Main.Log.Warning("Supply drop: " + ex.Message); alive = false; }
                if (!alive) { End(Drops[i]); Drops.RemoveAt(i); }
            }
        }

        private static bool TickDrop(Drop d, float now, float dt)
        {
            float t = now - d.T0;
            if (d.Plane != null)
            {
                if (t > (StartBack + EndPast) / Speed)
                {
                    UnityEngine.Object.Destroy(d.Plane);
                    d.Plane = null;
                    try { d.Sound?.Kill(); } catch { }
                    d.Sound = null;
                }
                else
                {
                    d.Plane.transform.position = PlanePos(d, t);
                    // The sound must not stop the drop.
                    try { d.Sound?.Update(now); } catch { }
                }
            }

            // Out of the ramp once the plane is Lead short of the spot.
            float releaseT = (StartBack - Lead) / Speed;
            if (!d.Released && t >= releaseT)
            {
                d.Released = true;
                d.Y = d.Alt - 4f;
                d.Crate = BuildCrate();
                d.Chute = Parachute.Make();
            }
            if (!d.Released) return true;

            if (d.LandedAt < 0f)
            {
                float tau = t - releaseT;
                // Free fall for 0.8 s, then the canopy opens over 1.6 s and brakes the fall to Sink.
                float open = Mathf.Clamp01((tau - 0.8f) / 1.6f);
                d.Vy = Mathf.Max(d.Vy - 9.81f * dt, -Mathf.Lerp(40f, Sink, open));
                d.Y += d.Vy * dt;
                Vector3 p = (d.Target - d.Dir * (Lead * Mathf.Exp(-HDrag * tau))).WithY(Mathf.Max(d.Y, d.Target.y));
                if (d.Crate != null) d.Crate.transform.SetPositionAndRotation(p, Quaternion.LookRotation(d.Dir, Vector3.up));
                if (d.Crate != null) d.Chute?.Follow(d.Crate.transform, 1f, open, now);
                if (d.Y <= d.Target.y)
                {
                    d.LandedAt = now;
                    // The canopy falls away along the drift.
                    d.Chute?.Collapse(p, d.Dir, d.Target.y, now);
                }
                // Never landed (it fell through the world): give up.
                return tau < 120f;
            }

            d.Chute?.Tick(now);
            // A second after touchdown the crate breaks open into the boxes.
            if (!d.Opened && now - d.LandedAt > 1f)
            {
                d.Opened = true;
                Vector3 at = d.Crate != null ? d.Crate.transform.position : d.Target;
                if (d.Crate != null) UnityEngine.Object.Destroy(d.Crate);
                d.Crate = null;
                if (d.Spawn) SpawnBoxes(at);
            }
            return now - d.LandedAt < Linger;
        }

        /// <summary>The configured boxes and packs on a small spiral around the landing point.</summary>
        private static void SpawnBoxes(Vector3 at)
        {
            var list = new List<string>();
            for (int i = 0; i < LightBoxes.Value; i++) list.Add(LightBarcode);
            for (int i = 0; i < MediumBoxes.Value; i++) list.Add(MediumBarcode);
            for (int i = 0; i < HeavyBoxes.Value; i++) list.Add(HeavyBarcode);
            for (int i = 0; i < HealthPacks.Value; i++) list.Add(HealthBarcode);
            for (int i = 0; i < list.Count; i++)
            {
                // 2.4 rad is close to the golden angle, so the boxes spread without stacking.
                float r = 0.8f * Mathf.Sqrt(i + 1), a = i * 2.4f;
                Vector3 p = at + new Vector3(Mathf.Cos(a) * r, 0.3f, Mathf.Sin(a) * r);
                try
                {
                    // In a lobby the host's spawn reaches everyone; solo, or if that fails, here only.
                    if (Net.InLobby && Net.SpawnForLobby(list[i], p)) continue;
                    HelperMethods.SpawnCrate(list[i], p, Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f), Vector3.one, true,
                        (Action<GameObject>)(_ => { }));
                }
                catch (Exception ex) { Main.Log.Warning("Supply drop: spawning " + list[i] + " failed: " + ex.Message); }
            }
        }

        private static void End(Drop d)
        {
            if (d.Plane != null) UnityEngine.Object.Destroy(d.Plane);
            if (d.Crate != null) UnityEngine.Object.Destroy(d.Crate);
            try { d.Sound?.Kill(); } catch { }
            d.Chute?.Destroy();
        }

        public static void Clear()
        {
            foreach (var d in Drops) End(d);
            Drops.Clear();
        }
    }
}
