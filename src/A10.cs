using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// A-10 gun run: the jet dives in along the heading, walks a line of 30 mm impacts through
    /// the target, pulls out over it and breaks away climbing. The run is seeded, so every
    /// machine in a lobby flies and lands the same one.
    /// </summary>
    internal static class A10
    {
        private const float Speed = 170f;        // ~610 km/h
        private const float StartBack = 1600f;   // distance before the target where the jet enters
        private const float EndPast = 1500f;     // distance past the target where it leaves
        private const float Low = 90f;           // pull-out height over the target
        private const float Slope = 0.2f;        // dive and climb gradient, about 11 degrees
        private const float Round = 500f;        // how gently the dive rounds into the climb
        private const float Turn = 4000f;        // break turn: sideways drift = past² / Turn
        private const float FireFrom = 1000f;    // the burst starts this far before the target...
        private const float FireTo = 650f;       // ...and stops here
        private const float Walk = 50f;          // length of the line of impacts, centred on the target

        // The whole pass, about 18 s.
        private const float Pass = (StartBack + EndPast) / Speed;

        private static float _readyAt;
        private static readonly List<Run> Runs = new();

        private sealed class Run
        {
            public Vector3 Target, Dir, Side;
            public float T0, Lift, Break;
            public GameObject Jet;
            public AirSound Air;
            public Vector3[] Hits;     // impact points in firing order
            public float[] LandAt;     // path time of each impact
            public int Landed;
            public float NextGun;      // path time of the next cannon clip
        }

        /// <summary>Call a run onto the point the player is looking at.</summary>
        public static void Call()
        {
            var head = Player.Head;
            if (head == null) return;
            Vector3 target;
            // Layer 8 and triggers are ignored, as in the radio's aim.
            if (Physics.Raycast(head.position, head.forward, out var hit,
                    Settings.For(StrikeType.A10GunRun).MaxRange.Value, ~(1 << 8), QueryTriggerInteraction.Ignore))
                target = hit.point;
            else
            {
                // Looking at the sky: the ground 60 m ahead, as the radio's menu call does for aircraft.
                Vector3 d = head.forward; d.y = 0;
                target = head.position + (d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward) * 60f;
                target.y = MapScan.Ground(target, head.position.y - 1.7f);
            }
            CallAt(target, head.forward);
        }

        public static bool CallAt(Vector3 target, Vector3 aimDir)
        {
            try
            {
                if (!Settings.Enabled.Value) return false;
                // The menu calls reach this without the radio's own check, so the host's permission is checked here.
                if (Radio.NoRadio()) return false;
                float now = Time.time;
                if (now < _readyAt)
                {
                    Radio.Notify("A-10", $"The next gun run can be called in {Mathf.CeilToInt(_readyAt - now)}s.",
                        NotificationType.Warning, 2, true);
                    return false;
                }
                Vector3 dir = aimDir; dir.y = 0;
                dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
                // One jet of one's own at a time: the next call waits until this pass is over.
                _readyAt = now + Pass;
                int seed = UnityEngine.Random.Range(1, 30000);
                var r = Start(target, dir, seed);
                // Seeds stay below 30000, so the float in F holds them exactly.
                NetEvents.Send(NetEvents.A10Run, target, dir, seed, true);
                Radio.Notify("A-10", $"Hog inbound. Guns on the target in about {Mathf.CeilToInt(r.LandAt[0])} seconds.",
                    NotificationType.Information, 3f, true);
                return true;
            }
            catch (System.Exception ex) { Main.Log.Warning("A-10: " + ex.Message); return false; }
        }

        public static void Remote(byte sender, Vector3 target, Vector3 dir, float seed)
        {
            // Dropped once two runs are already flying here, which caps the load from other
            // players' calls.
            if (!Settings.Enabled.Value || Runs.Count > 1) return;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            Start(target, dir, Mathf.RoundToInt(seed));
            Radio.Notify("A-10", Net.PlayerName(sender) + " called in an A-10 gun run.", NotificationType.Information, 2.5f);
        }

        private static Run Start(Vector3 target, Vector3 dir, int seed)
        {
            var rng = new System.Random(seed);
            var r = new Run { Target = target, Dir = dir, Side = Vector3.Cross(Vector3.up, dir), T0 = Time.time,
                Break = rng.NextDouble() < 0.5 ? 1f : -1f };
            // The whole path is lifted until it clears the ground along the corridor by 40 m,
            // sampled every 100 m.
            for (float t = 0f; t <= Pass; t += 100f / Speed)
            {
                Vector3 p = Path(r, t, out _);
                // p already carries the lift found so far, so only the shortfall is added.
                r.Lift += Mathf.Max(0f, MapScan.Height(p, target.y) + 40f - p.y);
            }

            // Impacts walk evenly from short of the target to past it, scattered a little, each
            // landing after its round's flight at about 1000 m/s.
            int n = Perf.Lite ? 9 : 13;
            r.Hits = new Vector3[n];
            r.LandAt = new float[n];
            for (int i = 0; i < n; i++)
            {
                float u = i / (n - 1f);
                Vector3 p = target + dir * (Walk * (u - 0.5f) + Jitter(rng, 3f)) + r.Side * Jitter(rng, 4f);
                // The middle round lands on the mark itself.
                if (i == n / 2) p = target;
                p.y = MapScan.Ground(p, target.y);
                float fired = (StartBack - Mathf.Lerp(FireFrom, FireTo, u)) / Speed;
                r.Hits[i] = p;
                r.LandAt[i] = fired + Vector3.Distance(Path(r, fired, out _), p) / 1000f;
            }
            r.NextGun = (StartBack - FireFrom) / Speed;

            // No A-10 model exists: the twin-nacelle fighter stands in, without the afterburner
            // the A-10 does not have.
            var parts = FighterModel.Build(FighterModel.Kind.Flanker);
            if (parts != null)
            {
                r.Jet = parts.Root;
                r.Jet.name = "RadioStrike_A10";
                foreach (var fl in parts.Flames) fl.gameObject.SetActive(false);
                if (parts.Glow != null) parts.Glow.enabled = false;
            }
            try
            {
                var rr = r;
                r.Air = new AirSound((float t, out Vector3 v) => Path(rr, t, out v), 0f, r.T0,
                    Sfx.JetRoarClip(), 0.35f, AirSound.SpeedOfSound, false);
            }
            catch { }
            Place(r, 0f);
            Runs.Add(r);
            return r;
        }

        private static float Jitter(System.Random rng, float size) => (float)(rng.NextDouble() - 0.5) * size;

        /// <summary>
        /// Position and velocity at <paramref name="t"/> seconds into the run: a hyperbola in
        /// height, diving at Slope toward the target, lowest (Low) over it and climbing past it,
        /// with the break turn drifting sideways once past.
        /// </summary>
        private static Vector3 Path(Run r, float t, out Vector3 vel)
        {
            float s = Speed * t - StartBack;
            float k = Mathf.Sqrt(s * s + Round * Round);
            float past = Mathf.Max(0f, s);
            vel = (r.Dir + Vector3.up * (Slope * s / k) + r.Side * (r.Break * 2f * past / Turn)) * Speed;
            return r.Target + r.Dir * s + Vector3.up * (r.Lift + Low + Slope * (k - Round))
                   + r.Side * (r.Break * past * past / Turn);
        }

        private static void Place(Run r, float t)
        {
            if (r.Jet == null) return;
            Vector3 pos = Path(r, t, out var vel);
            // Rolls into the break over the first 150 m past the target.
            float bank = 55f * Mathf.Clamp01((Speed * t - StartBack) / 150f) * -r.Break;
            r.Jet.transform.SetPositionAndRotation(pos,
                Quaternion.LookRotation(vel.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, bank));
        }

        public static void Tick()
        {
            if (Runs.Count == 0) return;
            float now = Time.time;
            for (int i = Runs.Count - 1; i >= 0; i--)
            {
                var r = Runs[i];
                bool alive;
                try { alive = TickRun(r, now); }
                catch (System.Exception ex) { Main.Log.Warning("A-10: " + ex.Message); alive = false; }
                if (!alive) { End(r); Runs.RemoveAt(i); }
            }
        }

        private static bool TickRun(Run r, float now)
        {
            float t = now - r.T0;
            if (t > Pass) return false;
            Place(r, t);
            // The sound must not stop the run.
            try { r.Air?.Update(now); } catch { }
            // The 1.1 s cannon clip holds full level for 0.85 s, so clips 0.85 s apart make one
            // burst. Each is heard from where the jet fired it, after the sound's travel.
            if (t >= r.NextGun && r.NextGun <= (StartBack - FireTo) / Speed)
            {
                r.NextGun += 0.85f;
                Effects.PlayDistant(Sfx.CannonClip(), Path(r, t, out _), 1.5f, 150f, 1f);
            }
            while (r.Landed < r.Hits.Length && t >= r.LandAt[r.Landed])
                Strike.DetonateAs(StrikeType.A10GunRun, r.Hits[r.Landed++]);
            return true;
        }

        private static void End(Run r)
        {
            if (r.Jet != null) Object.Destroy(r.Jet);
            try { r.Air?.Kill(); } catch { }
        }

        public static void Clear()
        {
            foreach (var r in Runs) End(r);
            Runs.Clear();
        }
    }
}
