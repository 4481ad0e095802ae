/*
 * Plans, builds and flies a one-off jet pass timed to a strike release, and keeps it animated
 * until it is gone. Run asks Plan for nine seeded control points with times relative to the
 * release, then Fly builds the model, adds a Flight to the shared Flights list, places it once and
 * starts its sound. Tick must run every frame: it advances the sound, moves the jet along the
 * Hermite spline from PathAt, drives the flame, light and vapour from throttle and G load, and
 * fires the sonic boom once. The visual is removed 1.5 s after the last point and the record 9 s
 * after it. Meshes and materials are built lazily once and shared by every jet.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace RadioStrike
{
    // A fighter flyover timed to a strike release. The path is a seeded Hermite spline
    // through space and time: a curved approach, the release point at t = 0, then a
    // climbing turn away. The jet is the modded F-16 when ModelKit has it, otherwise a
    // procedural fallback, with afterburner, navigation lamps, wingtip vapour and sound.
    internal static class Jet
    {
        // -- Shape ------------------------------------------------------------
        private const float Len = 15f;       // fuselage length, nose toward +Z
        private const float Rad = 0.78f;     // fuselage maximum radius
        /// <summary>
        /// Segments around each lathed ring; each ring stores Sides + 1 vertices, so the first and
        /// last vertex sit at the same angle and close the seam.
        /// </summary>
        private const int Sides = 22;

        /// <summary>
        /// Shared by every jet and built only by Prepare; instances reference them through
        /// sharedMesh, so they outlive any one flight.
        /// </summary>
        private static Mesh _fuselage, _radome, _wing, _lerx, _stab, _fin, _ventral,
                            _canopy, _frame, _nozzle, _nozzleInner, _intake,
                            _flame, _pylonMissile, _pitot, _lamp;
        private static Material _grey, _lightGrey, _darkGrey, _radomeMat, _glass, _metal;
        /// <summary>
        /// Set once the skin pass has been applied to the shared materials, so Skin.Apply does not
        /// stack on later builds.
        /// </summary>
        private static bool _skinned;

        /// <summary>
        /// Plan compresses the approach so its first point lies no more than Lead - 0.15 = 4.05 s
        /// before release.
        /// </summary>
        public const float Lead        = 4.2f;
        public const float ReleaseHeight = 85f;
        public const float ReleaseBack   = 130f;

        /// <summary>
        /// Output of Plan, read by Fly and StartSound; P and T hold nine entries each, matched by
        /// index.
        /// </summary>
        private sealed class Design
        {
            public Vector3[] P;
            public float[]   T;       // seconds relative to release; P[3] is at T == 0
            public float     RollDir;
            public float     RollStart;
            public float     Seed;
            public bool      Boom;
            /// <summary>
            /// The same seeded generator goes on to StartSound, so the flyby clip choice follows
            /// the release point too.
            /// </summary>
            public System.Random Rng;
            public Vector3   Approach, Right, Side, BreakAway;
        }

        /// <summary>
        /// Flattens the approach to horizontal and seeds the generator from the release position
        /// rounded to 1/7 m across and 1/3 m up. Example: release.x = 10.3 rounds 72.1 to 72, so
        /// nearby points within that rounding give the same path.
        /// </summary>
        private static Design Plan(Vector3 release, Vector3 approach)
        {
            Vector3 a = approach;
            a.y = 0f;
            // A zero or straight-down approach has no horizontal direction, so world forward is
            // used instead.
            if (a.sqrMagnitude < 0.0001f) a = Vector3.forward;
            a.Normalize();
            Vector3 up = Vector3.up;
            // The hash products overflow int for large coordinates; unchecked makes them wrap
            // instead of throwing in a checked build.
            unchecked
            {
                System.Random rng = new System.Random(
                    Mathf.RoundToInt(release.x * 7f) * 73856093 ^
                    Mathf.RoundToInt(release.z * 7f) * 19349663 ^
                    Mathf.RoundToInt(release.y * 3f));
                // Picks which side the approach curls in from; side is right or left of the
                // approach line.
                float pullDir = rng.NextDouble() < 0.5 ? 1f : -1f;
                Vector3 right = Vector3.Cross(up, a).normalized;
                Vector3 side = right * pullDir;
                // About 70% of the time breakSign is -1, so the climb-out turns back across the
                // approach side rather than carrying on away from it.
                float breakSign = rng.NextDouble() < 0.7 ? -1f : 1f;
                // Scales only the two outer approach offsets, between 0.8 and 1.3, so far entries
                // vary while the last turn-in stays fixed.
                float osc = 0.8f + (float)rng.NextDouble() * 0.5f;
                // Points 0 to 2 descend and swing in from the chosen side, point 3 sits 3 m over
                // the release, point 4 dips 15 m past it, and points 5 to 8 climb to 960 m while
                // turning by breakSign.
                Design d = new Design
                {
                    Approach = a, Right = right, Side = side,
                    BreakAway = -side * breakSign,
                    Rng = rng,
                    P = new[]
                {
                    release - a*1300f + up*320f + side*420f*osc,
                    release - a*850f  + up*170f + side*230f*osc,
                    release - a*420f  + up*58f  + side*80f,
                    release           + up*3f,
                    release + a*275f  - up*15f  + side*6f,
                    release + a*570f  + up*40f  - side*50f*breakSign,
                    release + a*820f + up*195f - side*210f*breakSign,
                    release + a*1010f + up*470f - side*500f*breakSign,
                    release + a*1200f + up*960f - side*980f*breakSign
                }
                };
                // Every point but the release point keeps a minimum clearance above the ground.
                float[] need = { 45f, 45f, 25f, -1f, 25f, 45f, 45f, 45f, 45f };
                for (int i = 0; i < d.P.Length; i++)
                {
                    if (i == 3) continue;
                    // A point is only lifted, to the returned ground height plus its clearance; a
                    // point already high enough keeps its height.
                    float ground = MapScan.Height(d.P[i], release.y - 90f);
                    float min = need[i];
                    if (min > 0f && d.P[i].y < ground + min) d.P[i].y = ground + min;
                }
                d.RollDir = rng.NextDouble() < 0.5 ? 1f : -1f;
                d.Seed = (float)rng.NextDouble() * 100f;
                // Cruise speeds in m/s, one per segment, eight for the eight gaps between nine
                // points.
                float[] speedOver = { 370f, 385f, 395f, 395f, 385f, 365f, 335f, 300f };
                // cum[i] is the arrival time at point i: each step adds segment length over that
                // segment's speed, for example 470 m at 370 m/s adds 1.27 s.
                float[] cum = new float[d.P.Length];                    // time in SEGMENT [i]
                for (int i = 1; i < cum.Length; i++)
                    cum[i] = cum[i - 1] + Vector3.Distance(d.P[i], d.P[i - 1]) / speedOver[i - 1];
                // Shifting by the arrival time at point 3 makes the release time 0, with approach
                // times negative and climb-out times positive.
                float rel = cum[3];                               // release=0
                for (int i = 0; i < cum.Length; i++) cum[i] -= rel;
                // The approach never starts more than this long before the release.
                float preLimit = Lead - 0.15f;
                // Example: cum[0] = -5.0 gives f = 4.05 / 5.0 = 0.81, so points 0 to 2 become
                // earlier by 19% less and the approach is flown faster. Scaling negatives by a
                // positive factor keeps them ordered and below zero.
                if (cum[0] < -preLimit)
                {
                    float f = preLimit / -cum[0];
                    for (int i = 0; i < 3; i++) cum[i] *= f;
                }
                d.T = cum;
                // The roll begins 0.05 to 0.25 s after the jet reaches point 5, on the climb-out.
                d.RollStart = cum[5] + 0.05f + (float)rng.NextDouble() * 0.2f;
                d.Boom = rng.NextDouble() < 0.4;   // a sonic boom on occasion
                return d;
            }
        }

        // `approach` points from the entry toward the target. The jet makes one full roll.
        public static void Run(Vector3 releasePoint, Vector3 approach, float releaseTime)
        {
            // One full roll; Fly scales the roll time by the square root of this count.
            Fly(Plan(releasePoint, approach), releaseTime, 1f);
        }

        /// <summary>
        /// Creates the runtime record, builds the visual and registers it only when Build returned
        /// a root; any exception drops the flight and is logged only with debug logging on.
        /// </summary>
        private static void Fly(Design d, float releaseTime, float rolls)
        {
            try
            {
                Flight f = new Flight
                {
                    P = d.P, T = d.T, Release = releaseTime, RollDir = d.RollDir,
                    Seed = d.Seed, RollStart = d.RollStart, Rolls = rolls
                };
                // One roll takes 1.7 s; two would take 1.7 * sqrt(2), about 2.4 s, so extra rolls
                // are flown faster.
                f.RollEnd = f.RollStart + 1.7f * Mathf.Sqrt(rolls);
                f.Root = Build(f);
                if (f.Root == null) return;
                Flights.Add(f);
                // dt = 0 makes Place snap the rotation instead of smoothing from an unset previous
                // value.
                Place(f, Time.time, 0f);
                StartSound(f, d.Rng, d.Boom);
            }
            catch (Exception e)
            {
                if (Settings.DebugLogging.Value) Main.Log.Warning("Jet failed: " + e.Message);
            }
        }

        // Engine roar follows the path; the flyby clip and the boom are timed to when the
        // closest pass is heard at the player's head.
        private static void StartSound(Flight f, System.Random rng, bool boom)
        {
            // Selects one of the FlybyPeak entries; the clip loaded is "jetfly" followed by pick +
            // 1.
            int pick = rng.Next(FlybyPeak.Length);
            try
            {
                // Lets AirSound sample the same spline the visual flies, in seconds relative to
                // release.
                AirSound.PathFn path = (float t, out Vector3 v) => PathAt(f, t, out v);
                float from = f.T[0];
                // Searches up to 3 s past the last point, where PathAt keeps extrapolating in a
                // straight line.
                float to = f.T[f.T.Length - 1] + 3f;
                f.Air = new AirSound(path, from, f.Release, Sfx.JetRoarClip(), 0.35f, 520f, false);
                Transform head = Player.Head;
                // Without a player head the release point stands in as the listening position.
                Vector3 ear = head != null ? head.position : f.P[3];
                float closestT = AirSound.Closest(path, from, to, ear, out float dist);
                // Absolute time the closest pass reaches the ear, using 520 m/s as travel speed.
                // Example: closest at 0.4 s and 260 m away gives release + 0.4 + 0.5.
                float heardAt = f.Release + closestT + dist / 520f;
                AudioClip clip = CustomSounds.Get("jetfly" + (pick + 1).ToString());
                // Louder when closer: 450 m gives 0.9, 900 m or more clamps to 0.4, and under 180
                // m clamps to 1.2.
                float volume = Mathf.Clamp(1.4f - dist / 900f, 0.4f, 1.2f);
                if (clip != null)
                {
                    // The clip starts lead seconds early at offset FlybyPeak - lead, so its loud
                    // peak lands on heardAt. Peak 5.5 starts 2.8 s early at 2.7 s in; peak 2.7
                    // starts at the clip's beginning.
                    float lead = Mathf.Min(2.8f, FlybyPeak[pick]);
                    f.Air.ScheduleClip(clip, heardAt - lead, FlybyPeak[pick] - lead, volume, 0.9f);
                }
                if (boom)
                {
                    // The vapour cone appears at the closest-pass flight time, kept between the
                    // second and second-to-last points.
                    f.BoomAt = Mathf.Clamp(closestT, f.T[1], f.T[f.T.Length - 2]);
                    // The boom sound is scheduled separately at the heard time, so it can trail
                    // the visual cone.
                    f.BoomSoundAt = heardAt;
                }
            }
            catch { }
        }

        /// <summary>
        /// Per-jet runtime state kept in Flights; Release is an absolute Time.time while T stays
        /// relative to it.
        /// </summary>
        private sealed class Flight
        {
            public GameObject Root;
            public Transform  Flame;
            public ParticleSystem Fire;      // the afterburner particles
            public ParticleSystem VaporL, VaporR;   // condensation trails off the two wingtips
            public Light Burner;             // point light from the afterburner
            public AirSound Air;
            /// <summary>
            /// float.MaxValue means no boom unless StartSound set a time.
            /// </summary>
            public float BoomSoundAt = float.MaxValue;
            public bool BoomHeard;
            /// <summary>
            /// True once the model is destroyed; the record stays so the sound can play out.
            /// </summary>
            public bool VisualGone;
            public Vector3[] P;
            public float[]   T;
            public float     Release, RollStart, RollEnd, RollDir, Rolls = 1f;
            /// <summary>
            /// Smoothed rotation carried between frames; HasRot says whether it holds a value yet.
            /// </summary>
            public Quaternion LastRot;
            public bool HasRot;
            public float BoomAt = float.MaxValue;
            public bool  Boomed;
            public float Seed;
        }
        /// <summary>
        /// All active flights, updated by Tick and emptied by Clear.
        /// </summary>
        private static readonly List<Flight> Flights = new List<Flight>();

        /// <summary>
        /// Cubic Hermite interpolation over non-uniform times with finite-difference tangents; vel
        /// is the time derivative in m/s. Before the first or after the last time the path
        /// continues in a straight line along the end tangent.
        /// </summary>
        private static Vector3 PathAt(Flight f, float t, out Vector3 vel)
        {
            Vector3[] P = f.P;
            float[] T = f.T;
            int n = P.Length;
            if (t <= T[0])
            {
                vel = Tangent(P, T, 0);
                return P[0] + vel * (t - T[0]);
            }
            if (t >= T[n - 1])
            {
                vel = Tangent(P, T, n - 1);
                return P[n - 1] + vel * (t - T[n - 1]);
            }
            int k = 0;
            while (k < n - 2 && t > T[k + 1]) k++;
            // Tangents are per second, so they are multiplied by the segment duration h to match
            // the 0 to 1 parameter s.
            float h = T[k + 1] - T[k];
            Vector3 m0 = Tangent(P, T, k);
            Vector3 m1 = Tangent(P, T, k + 1);
            float s = (t - T[k]) / h;
            float s2 = s * s;
            float s3 = s2 * s;
            // Hermite basis: at s = 0 only h00 is 1, giving P[k]; at s = 1 only h01 is 1, giving
            // P[k + 1].
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            Vector3 pos = h00 * P[k] + h10 * h * m0 + h01 * P[k + 1] + h11 * h * m1;
            // Derivatives of the basis with respect to s; dividing the sum by h turns them into
            // velocity per second.
            float d00 = 6f * s2 - 6f * s;
            float d10 = 3f * s2 - 4f * s + 1f;
            float d01 = -6f * s2 + 6f * s;
            float d11 = 3f * s2 - 2f * s;
            vel = (d00 * P[k] + d10 * h * m0 + d01 * P[k + 1] + d11 * h * m1) / h;
            return pos;
        }

        /// <summary>
        /// One-sided differences at the ends and a central difference across both neighbours
        /// inside, which keeps velocity continuous through every point.
        /// </summary>
        private static Vector3 Tangent(Vector3[] P, float[] T, int i)
        {
            if (i == 0) return (P[1] - P[0]) / (T[1] - T[0]);
            if (i == P.Length - 1) return (P[i] - P[i - 1]) / (T[i] - T[i - 1]);
            return (P[i + 1] - P[i - 1]) / (T[i + 1] - T[i - 1]);
        }

        // Positions and orients the jet; returns the felt G load.
        private static float Place(Flight f, float now, float dt)
        {
            // Acceleration is a central difference of velocity 0.15 s either side; adding gravity
            // gives the felt load. Level flight gives 9.81 up and g = 1; a 30 m/s² upward pull
            // gives about 4.1.
            float ft = now - f.Release;
            Vector3 pos = PathAt(f, ft, out Vector3 vel);
            PathAt(f, ft - 0.15f, out Vector3 before);
            PathAt(f, ft + 0.15f, out Vector3 after);
            Vector3 load = (after - before) / 0.3f + Vector3.up * 9.81f;
            float g = load.magnitude / 9.81f;
            // Two sines offset by Seed so jets do not bob in step; the sum stays within ±0.75, at
            // most 0.45 m of vertical drift.
            float bob = Mathf.Sin((now + f.Seed) * 3.1f) * 0.5f + Mathf.Sin((now + f.Seed) * 7.7f) * 0.25f;
            f.Root.transform.position = pos + Vector3.up * bob * 0.6f;
            // With almost no velocity there is no heading to face, so only the position is set.
            if (vel.sqrMagnitude < 1f) return g;

            // Bank so the lift vector carries the load; then add the scripted roll.
            Vector3 fwd = vel.normalized;
            // The part of the load across the flight direction becomes the up vector, so the jet
            // banks its top toward the turn.
            Vector3 lift = load - fwd * Vector3.Dot(load, fwd);
            if (lift.sqrMagnitude < 0.01f) lift = Vector3.up;
            Quaternion rot = Quaternion.LookRotation(fwd, lift.normalized);
            // InverseLerp clamps to 0..1, so the roll angle is 0 before RollStart and a whole
            // number of turns after RollEnd, ending level.
            float roll = Mathf.InverseLerp(f.RollStart, f.RollEnd, ft);
            float angle = Mathf.SmoothStep(0f, 1f, roll) * 360f * f.Rolls * f.RollDir;
            rot *= Quaternion.Euler(bob * 0.8f, 0f, angle + bob * 1.5f);
            // The first placement, or a call with no elapsed time, snaps straight to the target.
            if (!f.HasRot || dt <= 0f)
            {
                f.LastRot = rot;
                f.HasRot = true;
            }
            else
            {
                // Frame-rate independent easing: at 60 fps the step is 1 - e^-0.15, about 0.14 of
                // the remaining rotation per frame.
                f.LastRot = Quaternion.Slerp(f.LastRot, rot, 1f - Mathf.Exp(-dt * 9f));
            }
            f.Root.transform.rotation = f.LastRot;
            return g;
        }

        /// <summary>
        /// Must be called once per frame; walks the list backwards so RemoveAt does not skip the
        /// next flight.
        /// </summary>
        public static void Tick()
        {
            float now = Time.time, dt = Time.deltaTime;
            for (int i = Flights.Count - 1; i >= 0; i--)
            {
                Flight f = Flights[i];
                float ft = now - f.Release;
                float end = f.T[f.T.Length - 1];

                // Sound keeps updating after the visual is removed and until the record is
                // dropped.
                try { f.Air?.Update(now); } catch { }
                // Fires once at the heard time from the current sound source position; the flag is
                // set first, so a missing clip or source is not retried.
                if (!f.BoomHeard && now >= f.BoomSoundAt)
                {
                    f.BoomHeard = true;
                    var src = f.Air != null ? f.Air.Source : null;
                    var clip = CustomSounds.Get("sonicboom");
                    if (clip != null && src != null) Effects.PlayNow(clip, src.position, 2.2f, 250f, 1f);
                }

                // The model is destroyed 1.5 s after the last point, or at once if Build left no
                // root.
                if (f.VisualGone || f.Root == null || ft > end + 1.5f)
                {
                    if (!f.VisualGone) { RemoveVisual(f); f.VisualGone = true; }
                }
                else
                {
                    try
                    {
                        float gLoad = Place(f, now, dt);
                        // Reduced throttle until 0.8 s after release, then full, which lengthens
                        // the flame and brightens the light.
                        float throttle = ft < 0.8f ? 0.75f : 1f;
                        // About ±8% sine flicker plus up to ±6% random jitter, applied to flame
                        // length and light.
                        float flick = 1f + Mathf.Sin(now * 53f) * 0.08f + UnityEngine.Random.Range(-0.06f, 0.06f);
                        // Flame length runs from 1.425 at reduced throttle to 1.7 at full, before
                        // flicker.
                        if (f.Flame != null) f.Flame.localScale = new Vector3(1f, 1f, (0.6f + throttle * 1.1f) * flick);
                        if (f.Burner != null) f.Burner.intensity = (3f + throttle * 5f) * flick;
                        if (f.Fire != null) f.Fire.emission.rateOverTimeMultiplier = 120f + throttle * 220f;
                        // Wingtip vapour only under hard manoeuvring.
                        float vap = Mathf.Clamp01((gLoad - 3f) / 5f);
                        // Example: 5.5 g gives vap = 0.5 and 110 particles per second per wingtip;
                        // 8 g or more gives the full 220.
                        if (f.VaporL != null) f.VaporL.emission.rateOverTimeMultiplier = vap * 220f;
                        if (f.VaporR != null) f.VaporR.emission.rateOverTimeMultiplier = vap * 220f;
                        // The visual vapour cone fires once when flight time reaches BoomAt.
                        if (!f.Boomed && ft >= f.BoomAt)
                        {
                            f.Boomed = true;
                            SonicBoom(f);
                        }
                    }
                    catch { }
                }

                // The record lives 9 s past the last point, then the sound is killed and the
                // flight forgotten.
                if (ft > end + 9f)
                {
                    f.Air?.Kill();
                    Flights.RemoveAt(i);
                }
            }
        }

        // Detaches the vapour trails so they fade out in place, then destroys the jet.
        private static void RemoveVisual(Flight f)
        {
            try
            {
                // The trails simulate in world space, so once detached their existing particles
                // stay in place; each is destroyed 4 s later.
                foreach (var ps in new[] { f.VaporL, f.VaporR })
                {
                    if (ps == null) continue;
                    ps.transform.SetParent(null, true);
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    UnityEngine.Object.Destroy(ps.gameObject, 4f);
                }
            }
            catch { }
            if (f.Root != null) UnityEngine.Object.Destroy(f.Root);
            f.Root = null;
        }

        /// <summary>
        /// Destroys every jet and sound at once; detached trails and vapour cones already carry
        /// their own timed destroy, and the shared meshes and materials are kept.
        /// </summary>
        public static void Clear()
        {
            foreach (var f in Flights)
            {
                if (f.Root != null) UnityEngine.Object.Destroy(f.Root);
                f.Air?.Kill();
            }
            Flights.Clear();
        }

        // A short burst of vapour in a cone around the jet, left behind where it happened.
        private static void SonicBoom(Flight f)
        {
            try
            {
                // Needs the smoke template; without one there is no cone.
                ParticleSystem template = SmokeCloud.Template;
                if (template == null) return;
                var g = UnityEngine.Object.Instantiate(template.gameObject);
                g.name = "RadioStrike_VaporCone";
                g.SetActive(true);
                // Parented only to place it 0.5 m ahead of the root facing backward; it is
                // detached below with its world pose, so the cone stays where the boom happened.
                g.transform.SetParent(f.Root.transform, false);
                g.transform.localPosition = new Vector3(0f, 0f, 0.5f);
                g.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var ps = g.GetComponent<ParticleSystem>();
                // Clears whatever the template was emitting before it is reconfigured.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = false;
                main.duration = 0.35f;
                main.startDelayMultiplier = 0f;
                SmokeCloud.SetLifetime(main, 0.35f, 0.6f);
                SmokeCloud.SetSize(main, 1.6f, 3.2f);
                try { main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 10f); } catch { }
                main.gravityModifierMultiplier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = 300;
                SmokeCloud.TrySetColor(main, new Color(0.97f, 0.97f, 0.98f, 0.8f));
                try
                {
                    var shape = ps.shape;
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = 38f;
                    shape.radius = 1.248f;
                }
                catch { }
                var em = ps.emission;
                em.enabled = true;
                // 700 per second over the 0.35 s duration gives about 245 particles, under the 300
                // cap.
                em.rateOverTimeMultiplier = 700f;
                ps.Play(true);
                g.transform.SetParent(null, true);
                // Two seconds is longer than the 0.35 s burst plus the longest particle life.
                UnityEngine.Object.Destroy(g, 2f);
            }
            catch { }
        }

        // -- Geometry ---------------------------------------------------------
        private static readonly float[] FlybyPeak = { 5.5f, 5.5f, 5.5f, 3.9f, 5.5f, 2.7f, 5.5f, 3.2f };
        /// <summary>
        /// Fuselage radius at fraction t of the length, tail at 0 and nose at 1. Example t = 0.9: u
        /// = 0.5, 0.75^0.7 is about 0.82, giving about 0.46 m.
        /// </summary>
        private static float Body(float t)
        {
            if (t < 0.05f) return Rad * Mathf.Lerp(0.66f, 0.82f, t / 0.05f);
            if (t < 0.16f) return Rad * Mathf.Lerp(0.82f, 1f, (t - 0.05f) / 0.11f);
            if (t < 0.58f) return Rad;
            if (t < 0.80f) return Rad * Mathf.Lerp(1f, 0.72f, (t - 0.58f) / 0.22f);
            float u = (t - 0.8f) / 0.2f;
            // At u = 0 this continues the previous piece. It reaches 0 at the nose tip.
            return Rad * 0.72f * Mathf.Pow(Mathf.Max(0f, 1f - u * u), 0.7f);
        }

        /// <summary>
        /// Revolves the radius function around Z: rings + 1 rings of Sides + 1 vertices, at z = u *
        /// length, so from and to are fractions of length.
        /// </summary>
        private static Mesh Lathe(Func<float, float> r, float from, float to, int rings,
                                  float length, bool capStart, bool capEnd = false)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            int ring = Sides + 1;
            for (int k = 0; k <= rings; k++)
            {
                float u = Mathf.Lerp(from, to, k / (float)rings);
                float rad = r(u);
                for (int s = 0; s <= Sides; s++)
                {
                    float a = s / (float)Sides * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad, u * length));
                }
            }
            for (int k = 0; k < rings; k++)
                for (int s = 0; s < Sides; s++)
                {
                    // Two triangles per quad between ring k and ring k + 1.
                    int i = k * ring + s;
                    t.Add(i); t.Add(i + 1); t.Add(i + ring);
                    t.Add(i + 1); t.Add(i + ring + 1); t.Add(i + ring);
                }
            foreach ((float u, bool isEnd) in new[] { (from, false), (to, true) })
            {
                if (isEnd ? !capEnd : !capStart) continue;
                // Each cap is a fan from a centre vertex over its own copy of the rim, wound
                // opposite at the two ends.
                int centre = v.Count;
                v.Add(new Vector3(0f, 0f, u * length));
                int rimFirst = v.Count;
                float rad = r(u);
                for (int s = 0; s <= Sides; s++)
                {
                    float a = s / (float)Sides * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad, u * length));
                }
                for (int s = 0; s < Sides; s++)
                {
                    if (isEnd) { t.Add(centre); t.Add(rimFirst + s); t.Add(rimFirst + s + 1); }
                    else       { t.Add(centre); t.Add(rimFirst + s + 1); t.Add(rimFirst + s); }
                }
            }
            return Missile.Build(v, t, "RadioStrike_JetPart");
        }

        /// <summary>
        /// Open cylinder from z = 0 to length with no caps; its triangles are wound opposite to
        /// Lathe's sides.
        /// </summary>
        private static Mesh Tube(float radius, float length)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int k = 0; k <= 1; k++)
                for (int s = 0; s <= Sides; s++)
                {
                    float a = s / (float)Sides * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, k * length));
                }
            int ring = Sides + 1;
            for (int s = 0; s < Sides; s++)
            {
                int i = s;
                t.Add(i); t.Add(i + ring); t.Add(i + 1);
                t.Add(i + 1); t.Add(i + ring); t.Add(i + ring + 1);
            }
            return Missile.Build(v, t, "RadioStrike_JetTube");
        }

        // A thin horizontal or vertical slab from a 2-D planform. Both faces.
        private static Mesh Plate(Vector2[] outline, float half, bool vertical, bool mirror)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            // Mirroring adds a copy with x negated, giving left and right surfaces from one
            // outline.
            float[] signs = mirror ? new[] { 1f, -1f } : new[] { 1f };
            foreach (float m in signs)
                foreach (float side in new[] { half, -half })
                    for (int face = 0; face < 2; face++)
                    {
                        int b = v.Count;
                        foreach (var p in outline)
                            v.Add(vertical ? new Vector3(side, p.x, p.y)
                                           : new Vector3(p.x * m, side, p.y));
                        // Fan triangulation from the first outline vertex, which needs a convex
                        // outline listed in order.
                        for (int i = 1; i < outline.Length - 1; i++)
                        {
                            if (face == 0) { t.Add(b); t.Add(b + i); t.Add(b + i + 1); }
                            else           { t.Add(b); t.Add(b + i + 1); t.Add(b + i); }
                        }
                    }
            return Missile.Build(v, t, "RadioStrike_JetPlate");
        }

        /// <summary>
        /// Builds each shared mesh and material only if it is still null, so repeated calls cost
        /// little.
        /// </summary>
        private static void Prepare()
        {
            if (_fuselage == null)
                _fuselage = Lathe(u => Body(u), 0.03f, 0.86f, 46, Len, false);
            if (_radome == null)
                _radome = Lathe(u => Body(u), 0.86f, 1f, 12, Len, false);
            if (_nozzle == null)
                _nozzle = Lathe(u => Rad * Mathf.Lerp(0.6f, 0.68f, u / 0.04f), 0f, 0.04f, 2, Len, false);
            if (_nozzleInner == null)
                _nozzleInner = Tube(Rad * 0.56f, 0.7f);
            if (_canopy == null)
                _canopy = Lathe(
                    u =>
                    {
                        // x runs -1 to 1 along the canopy, giving an elliptic bubble closed at
                        // both ends.
                        float x = (u - 0.5f) * 2f;
                        return 0.52f * Mathf.Sqrt(Mathf.Max(0f, 1f - x * x));
                    }, 0f, 1f, 18, 3.4f, false);
            if (_frame == null)
                _frame = Lathe(u => 0.535f, 0f, 1f, 1, 0.07f, false);
            if (_intake == null)
                _intake = Lathe(
                    u =>
                    {
                        // Constant 0.5 m radius, widening 8% over the last tenth; only the front
                        // end is capped.
                        if (u <= 0.9f) return 0.5f;
                        return 0.5f * Mathf.Lerp(1f, 1.08f, (u - 0.9f) / 0.1f);
                    }, 0f, 1f, 4, 4.6f, false, true);
            if (_pylonMissile == null)
                _pylonMissile = Lathe(
                    u => u <= 0.85f ? 0.11f : 0.11f * Mathf.Sqrt(Mathf.Max(0f, (1f - u) / 0.15f)),
                    0f, 1f, 8, 2.9f, true);
            if (_pitot == null)
                _pitot = Lathe(u => 0.03f, 0f, 1f, 1, 1.1f, false, true);
            if (_lamp == null)
                _lamp = Lathe(
                    u =>
                    {
                        float x = (u - 0.5f) * 2f;
                        return 0.09f * Mathf.Sqrt(Mathf.Max(0f, 1f - x * x));
                    }, 0f, 1f, 6, 0.18f, false);

            // Outlines are (span x, length z) in metres from the tail, matching the fuselage's z
            // from 0 to Len.
            if (_wing == null)
                _wing = Plate(new Vector2[]
                {
                    new Vector2(0.6f, 4.5f), new Vector2(0.6f, 8.7f),
                    new Vector2(4.9f, 5.55f), new Vector2(4.9f, 4.35f)
                }, 0.06f, false, true);
            if (_lerx == null)
                _lerx = Plate(new Vector2[]
                {
                    new Vector2(0.55f, 8.4f), new Vector2(0.55f, 11.1f),
                    new Vector2(1.05f, 8.55f)
                }, 0.05f, false, true);

            if (_stab == null)
                _stab = Plate(new Vector2[]
                {
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 2.55f),
                    new Vector2(2.9f, 1.2f), new Vector2(2.9f, 0.15f)
                }, 0.04f, false, true);
            if (_fin == null)
                _fin = Plate(new Vector2[]
                {
                    new Vector2(0.55f, 0.6f), new Vector2(0.55f, 4.5f),
                    new Vector2(4.2f, 1.95f), new Vector2(4.2f, 0.9f)
                }, 0.05f, true, false);
            if (_ventral == null)
                _ventral = Plate(new Vector2[]
                {
                    new Vector2(0f, 0.75f), new Vector2(0f, 2.25f),
                    new Vector2(0.75f, 1.2f), new Vector2(0.75f, 0.75f)
                }, 0.03f, true, false);

            if (_flame == null)
                _flame = Lathe(u => 0.45f * (1f - u), 0f, 1f, 6, 1f, false);

            // Natural metal greys for the airframe, tinted glass, heat-stained nozzle metal.
            if (_grey == null)    _grey = Missile.Paint(new Color(0.42f, 0.45f, 0.48f), 0.55f, 0.4f, Color.black);
            if (_lightGrey == null) _lightGrey = Missile.Paint(new Color(0.55f, 0.58f, 0.61f), 0.5f, 0.35f, Color.black);
            if (_darkGrey == null) _darkGrey = Missile.Paint(new Color(0.27f, 0.29f, 0.31f), 0.5f, 0.45f, Color.black);
            if (_radomeMat == null) _radomeMat = Missile.Paint(new Color(0.33f, 0.35f, 0.37f), 0.65f, 0.2f, Color.black);
            if (_glass == null)   _glass = Missile.Paint(new Color(0.16f, 0.12f, 0.05f), 0.98f, 0.7f, Color.black);
            if (_metal == null)   _metal = Missile.Paint(new Color(0.22f, 0.2f, 0.18f), 0.7f, 0.9f,
                                                          new Color(0.5f, 0.18f, 0.05f));
            // Only runs once the greys exist; the flag is set before applying.
            if (!_skinned && _grey != null)
            {
                // Panel seams on the airframe greys, a worn finish on the radome.
                _skinned = true;
                foreach (Material m in new[] { _grey, _lightGrey, _darkGrey })
                    Skin.Apply(m, Skin.Kind.Panels, 4f);
                Skin.Apply(_radomeMat, Skin.Kind.Worn, 2f);
            }
        }

        // A body part.
        private static GameObject Part(string name, Mesh mesh, Material mat,
                                       Transform parent)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            // Shadow mode comes from Perf for every part; Lamp and the flame turn it off
            // afterwards.
            mr.shadowCastingMode = Perf.Shadows;
            return g;
        }

        // A navigation lamp.
        private static GameObject Lamp(Transform parent, Vector3 pos, Color c)
        {
            // Unlit and shadowless, so the lamp reads as a light rather than a lit surface.
            var g = Part("NavLight", _lamp, Fx.UnlitMaterial(c), parent);
            g.transform.localPosition = pos;
            g.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            return g;
        }

        /// <summary>
        /// The model sits under a Model child shifted back by half of Len, so the root pivot is at
        /// mid-fuselage and Place moves that point along the path.
        /// </summary>
        private static GameObject Build(Flight f)
        {
            Prepare();
            // Without the main material nothing is built and Fly registers no flight.
            if (_grey == null) return null;

            var root = new GameObject("RadioStrike_Jet");
            var t = root.transform;
            var m = new GameObject("Model").transform;
            m.SetParent(t, false);
            m.localPosition = new Vector3(0f, 0f, -Len / 2f);

            // Prefer the modded F-16 model; the procedural parts are the fallback.
            bool hasModel = false;
            try
            {
                var mt = new GameObject("F16").transform;
                mt.SetParent(m, false);
                mt.localPosition = new Vector3(0f, 1.14f, 7.08f);
                hasModel = ModelKit.Build("f16", mt, null);
                // A failed build removes its empty holder, and the procedural parts are used.
                if (!hasModel) UnityEngine.Object.Destroy(mt.gameObject);
            }
            catch { hasModel = false; }

            if (hasModel)
            {
                // Wingtip navigation lamps and a white beacon on the model.
                Lamp(m, new Vector3(-5.15f, -0.05f, 4.9f), new Color(1f, 0.1f, 0.08f));
                Lamp(m, new Vector3(5.15f, -0.05f, 4.9f), new Color(0.15f, 1f, 0.3f));
                Lamp(m, new Vector3(0f, 3.3f, 0.3f), Color.white);
            }
            else
            {
                Part("Fuselage", _fuselage, _grey, m).transform.localScale = new Vector3(1f, 0.86f, 1f);
                Part("Radome", _radome, _radomeMat, m).transform.localScale = new Vector3(1f, 0.86f, 1f);
                Part("Pitot", _pitot, _darkGrey, m).transform.localPosition = new Vector3(0f, 0f, Len - 0.05f);
                Part("Nozzle", _nozzle, _metal, m);
                Part("NozzleInner", _nozzleInner, _metal, m).transform.localPosition = new Vector3(0f, 0f, -0.05f);

                var canopy = Part("Canopy", _canopy, _glass, m);
                // Canopy starts at 0.64 of Len, 9.6 m from the tail.
                canopy.transform.localPosition = new Vector3(0f, Rad * 0.66f, 0.32f * Len * 2f);
                canopy.transform.localScale = new Vector3(1f, 1.05f, 1f);
                foreach (float z in new[] { 0.35f, 1.1f, 2f })
                    Part("CanopyFrame", _frame, _darkGrey, canopy.transform)
                        .transform.localPosition = new Vector3(0f, 0f, z);

                Part("Wings", _wing, _grey, m);
                Part("LERX", _lerx, _grey, m);
                Part("Tailplanes", _stab, _darkGrey, m).transform.localPosition = new Vector3(0f, -0.08f, 0f);
                Part("Fin", _fin, _darkGrey, m).transform.localPosition = new Vector3(0f, 0.1f, 0f);
                foreach (float side in new[] { -1f, 1f })
                {
                    var vf = Part("VentralFin", _ventral, _darkGrey, m);
                    vf.transform.localPosition = new Vector3(0.45f * side, -0.4836f, 0f);
                    // Flipped under the fuselage and canted 22° outward on each side.
                    vf.transform.localRotation = Quaternion.Euler(0f, 0f, 180f - 22f * side);
                }

                var intake = Part("Intake", _intake, _lightGrey, m);
                intake.transform.localPosition = new Vector3(0f, -0.6396f, 4.5f);
                intake.transform.localScale = new Vector3(1.15f, 0.75f, 1f);

                foreach (float x in new[] { -4.95f, 4.95f, -2.8f, 2.8f })
                    Part("Missile", _pylonMissile, _lightGrey, m)
                        .transform.localPosition = new Vector3(x, Mathf.Abs(x) > 4f ? 0f : -0.35f, 4.5f);

                // Marker lights at the wingtips.
                Lamp(m, new Vector3(-4.95f, 0.15f, 4.95f), new Color(1f, 0.1f, 0.08f));
                Lamp(m, new Vector3(4.95f, 0.15f, 4.95f), new Color(0.15f, 1f, 0.3f));

                // Beacon on top.
                Lamp(m, new Vector3(0f, 4.3f, 1.05f), Color.white);
            }

            // Afterburner flame cone pointing out of the tail, with a brighter core.
            var flame = Part("Afterburner", _flame,
                             Fx.UnlitMaterial(new Color(1f, 0.62f, 0.25f)), m);
            flame.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            // The flame cone points along +Z; the 180° turn points it out of the tail.
            flame.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var core = Part("AfterburnerCore", _flame,
                            Fx.UnlitMaterial(new Color(1f, 0.93f, 0.8f)), flame.transform);
            core.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            // A narrower, shorter bright core inside the outer flame.
            core.transform.localScale = new Vector3(0.6f, 0.6f, 0.55f);
            // May be null when no particle template exists; Tick checks before using it.
            f.Fire = Afterburner(m);

            // Point light from the afterburner, off in Lite mode.
            var glowGo = new GameObject("Burner");
            glowGo.transform.SetParent(m, false);
            glowGo.transform.localPosition = new Vector3(0f, 0f, -1.5f);
            var burner = glowGo.AddComponent<Light>();
            // In Lite mode the light is still created but disabled, and Tick still sets its
            // intensity.
            if (Perf.Lite) burner.enabled = false;
            burner.type = LightType.Point;
            burner.color = new Color(1f, 0.6f, 0.3f);
            burner.range = 18f;
            burner.intensity = 5f;
            burner.shadows = LightShadows.None;

            // Condensation trails at the wingtips.
            if (!hasModel)
            {
                f.VaporL = Vapor(m, new Vector3(-4.95f, 0f, 4.35f));
                f.VaporR = Vapor(m, new Vector3(4.95f, 0f, 4.35f));
            }
            else
            {
                f.VaporL = Vapor(m, new Vector3(-5f, -0.1f, 4.6f));
                f.VaporR = Vapor(m, new Vector3(5f, -0.1f, 4.6f));
            }

            f.Flame = flame.transform;
            f.Burner = burner;
            return root;
        }

        // Afterburner particles out of the nozzle, using the fire template when there is one.
        private static ParticleSystem Afterburner(Transform parent)
        {
            // Prefers the fire template; the tint set below differs with which template was used.
            var template = SmokeCloud.FireTemplate ?? SmokeCloud.Template;
            if (template == null) return null;
            try
            {
                var g = UnityEngine.Object.Instantiate(template.gameObject);
                g.name = "RadioStrike_JetFire";
                g.SetActive(true);
                g.transform.SetParent(parent, false);
                g.transform.localPosition = new Vector3(0f, 0f, -0.1f);
                g.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                g.transform.localScale = Vector3.one;

                var ps = g.GetComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // Looping and in local space, so the plume stays fixed to the nozzle as the jet
                // moves.
                main.loop = true;
                main.duration = 1f;
                main.startDelayMultiplier = 0f;
                // 14 to 22 m/s over 0.06 to 0.14 s keeps the plume roughly 0.8 to 3 m long.
                SmokeCloud.SetLifetime(main, 0.06f, 0.14f);
                SmokeCloud.SetSize(main, 0.5f, 0.95f);
                try { main.startSpeed = new ParticleSystem.MinMaxCurve(14f, 22f); } catch { }
                main.gravityModifierMultiplier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = 300;
                SmokeCloud.TrySetColor(main, SmokeCloud.FireTemplate != null
                    ? new Color(1f, 0.85f, 0.7f, 1f)
                    : new Color(1f, 0.6f, 0.25f, 0.9f));

                try
                {
                    var shape = ps.shape;
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = 4f;
                    shape.radius = 0.351f;
                }
                catch { }
                var em = ps.emission;
                em.enabled = true;
                em.rateOverTimeMultiplier = 250f;
                ps.Play(true);
                return ps;
            }
            catch { return null; }
        }

        // A wingtip vapour trail in world space; its rate is driven from Tick.
        private static ParticleSystem Vapor(Transform parent, Vector3 at)
        {
            // World space lets particles stay behind as a trail; emission starts at zero until
            // Tick raises it with G load.
            var template = SmokeCloud.Template;
            if (template == null) return null;
            try
            {
                var g = UnityEngine.Object.Instantiate(template.gameObject);
                g.name = "RadioStrike_WingVapor";
                g.SetActive(true);
                g.transform.SetParent(parent, false);
                g.transform.localPosition = at;
                g.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                g.transform.localScale = Vector3.one;

                var ps = g.GetComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.duration = 1f;
                main.startDelayMultiplier = 0f;
                SmokeCloud.SetLifetime(main, 0.6f, 1.1f);
                SmokeCloud.SetSize(main, 0.18f, 0.35f);
                try { main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f); } catch { }
                main.gravityModifierMultiplier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 400;
                SmokeCloud.TrySetColor(main, new Color(0.97f, 0.97f, 0.98f, 0.55f));

                try
                {
                    var shape = ps.shape;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.05f;
                }
                catch { }
                var em = ps.emission;
                em.enabled = true;
                em.rateOverTimeMultiplier = 0f;
                ps.Play(true);
                return ps;
            }
            catch { return null; }
        }
    }
}
