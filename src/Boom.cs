using System.Collections.Generic;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// Particle visuals of the air battle, gunship, RC car and drones: blasts, trails, smoke, fire and
    /// rotor wash. Looks only, no damage. Every emitter is a retuned clone of the smoke or fire
    /// emitter SmokeCloud has borrowed from the game's effect, or a plain emitter while none is
    /// loaded. One-shot and left-behind effects are kept here until Tick reaps them; the emitters
    /// handed out belong to their callers until Leave.
    /// </summary>
    internal static class Boom
    {
        /// <summary>The downwash of one gunship rotor: a flat dust ring kept under it.</summary>
        internal sealed class WashFx
        {
            public ParticleSystem Ps;
        }

        // An effect Tick looks after: its object goes at Die; an emitter in Ps is stopped at StopAt
        // so its last puffs can live out before it goes; a flash light dims from Peak.
        private sealed class Timed
        {
            public GameObject Go;
            public ParticleSystem Ps;
            public Light L;
            public float Born, StopAt, Die, Peak;
        }

        private static readonly List<Timed> Live = new List<Timed>();

        private static readonly Color Dust = new Color(0.55f, 0.5f, 0.43f, 0.55f);

        public static void Tick()
        {
            float now = Time.time;
            // Backwards, so RemoveAt does not skip the next entry.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Timed t = Live[i];
                // Gone with its parent or the scene: only forgotten.
                if (t.Go == null) { Live.RemoveAt(i); continue; }
                if (now >= t.Die) { UnityEngine.Object.Destroy(t.Go); Live.RemoveAt(i); continue; }
                try
                {
                    if (t.Ps != null && now >= t.StopAt) { t.Ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); t.Ps = null; }
                    if (t.L != null) t.L.intensity = t.Peak * Mathf.Exp(-(now - t.Born) * 6f);
                }
                // One broken effect is dropped rather than throwing every frame.
                catch { UnityEngine.Object.Destroy(t.Go); Live.RemoveAt(i); }
            }
        }

        public static void Clear()
        {
            foreach (Timed t in Live) if (t.Go != null) UnityEngine.Object.Destroy(t.Go);
            Live.Clear();
        }

        /// <summary>Looping world-space trail at the offset: dark damage smoke, else a white trail.
        /// Callers retune its lifetime and rate.</summary>
        public static ParticleSystem Trail(Transform parent, Vector3 localOffset, bool dark, float scale)
        {
            var ps = dark
                ? Make(SmokeCloud.Template, "RadioStrike_DamageSmoke", parent, localOffset, true, 3f, 1.6f * scale, 0.4f, -0.02f, new Color(0.16f, 0.15f, 0.15f, 0.75f), 60f)
                : Make(SmokeCloud.Template, "RadioStrike_Trail", parent, localOffset, true, 1.5f, 0.9f * scale, 0.3f, 0f, new Color(0.95f, 0.95f, 0.96f, 0.55f), 80f);
            return Shape(ps, ParticleSystemShapeType.Sphere, 0.1f * scale, 0f);
        }

        /// <summary>Lets an emitter go: it stays where it is, stops emitting and is destroyed after
        /// the time. Takes null and emitters already destroyed with their carrier.</summary>
        public static void Leave(ParticleSystem ps, float seconds)
        {
            if (ps == null) return;
            try
            {
                // Unparented in place, so the world-space puffs fade where they are instead of
                // vanishing with the plane, flare or drone that carried them.
                ps.transform.SetParent(null, true);
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Keep(ps.gameObject, seconds);
            }
            catch { }
        }

        /// <summary>Air burst: flash, fireball and a smoke puff.</summary>
        public static void Air(Vector3 at, float size)
        {
            Fireball(at, size);
            Shape(Burst(SmokeCloud.Template, "RadioStrike_BoomSmoke", at, 10 + (int)(size * 2f), 4f, size * 1.2f, size * 0.7f, -0.02f,
                new Color(0.3f, 0.29f, 0.28f, 0.6f)), ParticleSystemShapeType.Sphere, size * 0.3f, 0f);
        }

        /// <summary>Ground burst: flash and fireball, dirt thrown up and a dust ring that hangs for
        /// about the linger time.</summary>
        public static void Ground(Vector3 at, float size, float linger)
        {
            Fireball(at + Vector3.up * (size * 0.2f), size);
            // Dirt goes up in a cone and falls back under full gravity.
            Shape(Burst(SmokeCloud.Template, "RadioStrike_BoomDirt", at, 24, 1.6f, size * 0.35f, size * 5f, 1f, Fx.Dirt),
                ParticleSystemShapeType.Cone, size * 0.2f, -90f);
            // The ring rolls out flat along the ground.
            Shape(Burst(SmokeCloud.Template, "RadioStrike_BoomDust", at + Vector3.up * 0.3f, 20, linger, size * 1.1f, size * 1.5f, -0.01f, Dust),
                ParticleSystemShapeType.Circle, size * 0.5f, 90f);
        }

        /// <summary>A small dust kick. Called for every round and skid step, so one small emitter and
        /// no light.</summary>
        public static void Impact(Vector3 at)
        {
            Shape(Burst(SmokeCloud.Template, "RadioStrike_BoomKick", at, 6, 1f, 0.8f, 3f, 0.3f, Dust),
                ParticleSystemShapeType.Cone, 0.2f, -90f);
        }

        public static void Sparks(Vector3 at, float size)
        {
            Shape(Burst(SmokeCloud.FireTemplate ?? SmokeCloud.Template, "RadioStrike_BoomSparks", at, 20, 0.35f, 0.1f * size, 12f * size, 1f,
                new Color(1f, 0.85f, 0.5f, 1f)), ParticleSystemShapeType.Sphere, 0.05f, 0f);
        }

        /// <summary>Looping fire on the parent; with no parent the offset is a world position.</summary>
        public static ParticleSystem Flames(Transform parent, Vector3 offset, float scale)
        {
            return Shape(Make(SmokeCloud.FireTemplate ?? SmokeCloud.Template, "RadioStrike_Flames", parent, offset, true, 0.6f, 1.4f * scale, 1.5f * scale, -0.3f, Fx.Fire, 70f),
                ParticleSystemShapeType.Sphere, 0.4f * scale, 0f);
        }

        /// <summary>Black wreck smoke rising for the given time, then thinning out.</summary>
        public static void Column(Vector3 at, float scale, float seconds)
        {
            var ps = Shape(Make(SmokeCloud.Template, "RadioStrike_SmokeColumn", null, at, true, 9f, 5f * scale, 2.5f * scale, -0.05f, new Color(0.07f, 0.07f, 0.07f, 0.8f), 6f),
                ParticleSystemShapeType.Cone, scale, -90f);
            if (ps == null) return;
            // The last puffs live up to 9 s after the emitter stops.
            Timed t = Keep(ps.gameObject, seconds + 9.5f);
            t.Ps = ps;
            t.StopAt = Time.time + seconds;
        }

        /// <summary>Free dust emitter for a skidding wreck; the caller moves it and sets its rate.</summary>
        public static ParticleSystem Wash()
        {
            return Shape(Make(SmokeCloud.Template, "RadioStrike_SkidDust", null, Vector3.zero, true, 1.8f, 2.5f, 5f, -0.01f, Dust, 30f),
                ParticleSystemShapeType.Circle, 1.5f, 90f);
        }

        /// <summary>Grey gun smoke at the muzzle (world position with no parent); the caller moves it.</summary>
        public static ParticleSystem GunSmoke(Transform parent, Vector3 at)
        {
            return Shape(Make(SmokeCloud.Template, "RadioStrike_GunSmoke", parent, at, true, 1.5f, 0.9f, 0.8f, -0.03f, new Color(0.6f, 0.6f, 0.6f, 0.5f), 40f),
                ParticleSystemShapeType.Sphere, 0.15f, 0f);
        }

        /// <summary>An idle radial dust ring for one gunship; UpdateWash places it and gives it its
        /// rate. Null if it could not be built.</summary>
        public static WashFx MakeWash()
        {
            var ps = Shape(Make(SmokeCloud.Template, "RadioStrike_RotorWash", null, Vector3.zero, true, 1.6f, 3f, 9f, 0f, Dust, 0f),
                ParticleSystemShapeType.Circle, 4f, 90f);
            return ps != null ? new WashFx { Ps = ps } : null;
        }

        /// <summary>Keeps the ring on the ground under the rotor, as strong as strength01 (1 on the
        /// ground, 0 from 30 m up).</summary>
        public static void UpdateWash(WashFx w, Vector3 rotorPos, float groundY, Vector3 vel, float strength01)
        {
            if (w == null || w.Ps == null) return;
            // The dust is blown along the way the rotor moves, so the ring leads it by half a
            // second of its ground speed.
            w.Ps.transform.position = new Vector3(rotorPos.x, groundY + 0.3f, rotorPos.z) + vel.WithY(0f) * 0.5f;
            var em = w.Ps.emission;
            em.rateOverTimeMultiplier = 160f * Mathf.Clamp01(strength01) * Perf.Particles;
        }

        public static void LeaveWash(WashFx w, float seconds)
        {
            if (w == null) return;
            Leave(w.Ps, seconds);
            w.Ps = null;
        }

        // ------------------------------------------------------------------ building blocks

        private static Timed Keep(GameObject go, float life)
        {
            var t = new Timed { Go = go, Born = Time.time, StopAt = float.MaxValue, Die = Time.time + life };
            Live.Add(t);
            return t;
        }

        // Flash and fireball shared by air and ground bursts; the light as in Fx.Explosion.
        private static void Fireball(Vector3 at, float size)
        {
            try
            {
                var g = new GameObject("RadioStrike_BoomFlash");
                g.transform.position = at;
                var light = g.AddComponent<Light>();
                // In Lite mode the flash is kept, unlit, so every burst runs the same path.
                if (Perf.Lite) light.enabled = false;
                light.type = LightType.Point;
                light.color = Fx.Fire;
                light.range = size * 5f;
                light.intensity = 30f;
                light.shadows = LightShadows.None;
                Timed t = Keep(g, 0.9f);
                t.L = light;
                t.Peak = 30f;
            }
            catch { }
            Shape(Burst(SmokeCloud.FireTemplate ?? SmokeCloud.Template, "RadioStrike_BoomFire", at, 24, 0.5f, size * 0.9f, size * 2.5f, 0f, Fx.Fire),
                ParticleSystemShapeType.Sphere, size * 0.25f, 0f);
        }

        // A one-shot: the emitter runs a tenth of a second, and Tick reaps it once its last particle is gone.
        private static ParticleSystem Burst(ParticleSystem template, string name, Vector3 at, int count, float life, float size, float speed,
            float gravity, Color c)
            => Make(template, name, null, at, false, life, size, speed, gravity, c, count * 10f);

        // A clone of the template (a plain emitter while none is loaded) at the offset, local to
        // the parent or world without one, retuned and playing. Lifetime, size and speed run from
        // 60%, 50% and 50% of the given value up to it. World space, so the puffs stay where they
        // were born.
        private static ParticleSystem Make(ParticleSystem template, string name, Transform parent, Vector3 at, bool loop,
            float life, float size, float speed, float gravity, Color c, float rate)
        {
            try
            {
                var g = template != null ? UnityEngine.Object.Instantiate(template.gameObject) : Plain();
                g.name = name;
                g.SetActive(true);
                g.transform.SetParent(parent, false);
                if (parent != null) g.transform.localPosition = at; else g.transform.position = at;
                g.transform.localRotation = Quaternion.identity;
                g.transform.localScale = Vector3.one;

                var ps = g.GetComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = loop;
                main.duration = loop ? 1f : 0.1f;
                main.startDelayMultiplier = 0f;
                SmokeCloud.SetLifetime(main, life * 0.6f, life);
                SmokeCloud.SetSize(main, size * 0.5f, size);
                try { main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed); } catch { }
                main.gravityModifierMultiplier = gravity;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Mathf.Max(20, (int)(400f * Perf.Particles));
                SmokeCloud.TrySetColor(main, c);
                var em = ps.emission;
                em.enabled = true;
                em.rateOverTimeMultiplier = rate * Perf.Particles;
                ps.Play(true);
                if (!loop) Keep(g, 0.6f + life);
                return ps;
            }
            catch { return null; }
        }

        // The templates are preloaded only on PC (on Quest the smoke one comes with the first
        // strike), so until then a plain emitter stands in, drawn with the gun-smoke sprite.
        private static GameObject Plain()
        {
            var g = new GameObject();
            g.AddComponent<ParticleSystem>();
            var r = g.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = MuzzleFlash.PuffMat();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Big puffs close to the eye would otherwise be clamped to half the screen.
            r.maxParticleSize = 6f;
            return g;
        }

        // Sets the emitter's shape; tilt turns it about x: -90 points a cone up, 90 lays a circle flat.
        private static ParticleSystem Shape(ParticleSystem ps, ParticleSystemShapeType type, float radius, float tilt)
        {
            if (ps == null) return null;
            try
            {
                var shape = ps.shape;
                shape.shapeType = type;
                shape.angle = 30f;
                shape.radius = radius;
                ps.transform.rotation = Quaternion.Euler(tilt, 0f, 0f);
            }
            catch { }
            return ps;
        }
    }
}
