/*
 * Spawns coloured signal smoke at a point. Mat lazily builds one shared transparent material from
 * an embedded PNG, and Marker creates a particle plume leaning in a random horizontal direction
 * plus a small canister prop. Marker registers a Stopper, so Tick, called repeatedly, can halt
 * emission after the requested seconds while live particles fade out. The plume root is destroyed
 * 12 s after emission should end and the canister 20 s after, both by Unity timers independent of
 * Tick. Perf.Lite lowers particle counts and lifetimes and drops the noise module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace RadioStrike
{
    // Coloured marker smoke with a small canister prop; emission stops after the requested time.
    internal static class Smoke
    {
        /// <summary>
        /// Shared material built once by Mat. _matFailed latches after any failure, so later calls
        /// return null without retrying.
        /// </summary>
        private static Material _mat;
        private static bool _matFailed;

        private static readonly List<Stopper> Stoppers = new List<Stopper>();

        /// <summary>
        /// One pending emission stop. At is when emission ends, Until is when the entry is dropped
        /// and matches the root's destroy time, and Stopped prevents stopping twice.
        /// </summary>
        private sealed class Stopper
        {
            public ParticleSystem Ps;
            public float At;
            public float Until;
            public bool Stopped;
        }

        private static Material Mat()
        {
            if (_mat != null || _matFailed)
            {
                return _mat;
            }
            try
            {
                // Sprites/Default is tried first, then UI/Default; if neither is found, smoke
                // stays disabled from then on.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                if (shader == null)
                {
                    _matFailed = true;
                    return null;
                }
                byte[] bytes;
                // The PNG is embedded in the assembly, and a missing resource disables smoke the
                // same way.
                using (Stream stream = typeof(Smoke).Assembly.GetManifestResourceStream("RadioStrike.Fx.smoke.png"))
                {
                    if (stream == null)
                    {
                        _matFailed = true;
                        return null;
                    }
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        bytes = buffer.ToArray();
                    }
                }
                // The 2×2 size is only a placeholder, since LoadImage resizes the texture to the
                // decoded image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                tex.name = "RadioStrike_MarkerSmoke";
                if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(bytes), false))
                {
                    _matFailed = true;
                    return null;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var mat = new Material(shader);
                mat.name = "RadioStrike_MarkerSmokeMat";
                mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                mat.mainTexture = tex;
                // 3000 is the start of Unity's Transparent queue, so smoke draws after opaque
                // geometry.
                mat.renderQueue = 3000;
                _mat = mat;
                try
                {
                    // Sets the UI shader's depth compare to CompareFunction.LessEqual so scenery
                    // hides the smoke. A failure here is ignored, so the material is still kept.
                    _mat.SetFloat("unity_GUIZTestMode", 4f);
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                // Any failure latches _matFailed and clears _mat, so later callers see null.
                Main.Log.Warning("Marker smoke material: " + e.Message);
                _matFailed = true;
                _mat = null;
            }
            return _mat;
        }

        /// <summary>
        /// Exposes the smoke texture for use elsewhere; null when the material could not be built.
        /// </summary>
        internal static Texture Texture()
        {
            Material mat = Mat();
            if (mat == null)
            {
                return null;
            }
            return mat.mainTexture;
        }

        /// <summary>
        /// Returns false when no material exists or setup throws, and destroys any partly built
        /// root in that case. True means the plume is playing and registered for stopping.
        /// </summary>
        public static bool Marker(Vector3 pos, float seconds, Color color)
        {
            Material mat = Mat();
            if (mat == null)
            {
                return false;
            }
            GameObject root = null;
            try
            {
                bool lite = Perf.Lite;
                root = new GameObject("RadioStrike_MarkerSmoke");
                root.transform.position = pos;
                // drift is a random horizontal unit vector. Adding 0.22–0.4 of it to up leans the
                // plume's forward axis about 12° to 22° from vertical, and the cone emits along
                // that axis.
                Vector3 drift = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                root.transform.rotation = Quaternion.LookRotation((Vector3.up + drift * UnityEngine.Random.Range(0.22f, 0.4f)).normalized, drift);

                ParticleSystem ps = root.AddComponent<ParticleSystem>();
                // A freshly added system may already be playing, so it is stopped and cleared
                // first; Unity rejects changing the duration of a playing system.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Adding a ParticleSystem also adds its renderer, so the renderer is fetched
                // rather than added.
                ParticleSystemRenderer renderer = root.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = mat;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.sortMode = ParticleSystemSortMode.Distance;
                renderer.maxParticleSize = 6f;
                renderer.minParticleSize = 0f;

                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
                // Looping on a 2 s cycle keeps the plume emitting until Tick stops it.
                main.loop = true;
                main.duration = 2f;
                main.startDelayMultiplier = 0f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(lite ? 5f : 6.5f, lite ? 7f : 9.5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                Color colorA = color;
                Color colorB = Color.Lerp(color, new Color(1f, 0.55f, 0.45f), 0.25f);
                colorA.a = 0.95f;
                colorB.a = 0.85f;
                main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
                // The slightly negative gravity makes puffs keep rising slowly after their start
                // speed.
                main.gravityModifierMultiplier = -0.015f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = lite ? 70 : 180;

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;
                // The quality factor is floored at half; e.g. Perf.Particles 0.2 still gives 20 ×
                // 0.5 = 10 puffs per second outside lite mode.
                emission.rateOverTimeMultiplier = (lite ? 10f : 20f) * Mathf.Max(0.5f, Perf.Particles);

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 14f;
                shape.radius = 0.06f;

                // Each optional module sits in its own try, so one failing module leaves the rest
                // of the plume intact.
                try
                {
                    ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
                    sizeOverLifetime.enabled = true;
                    var curve = new AnimationCurve();
                    curve.AddKey(0f, 0.35f);
                    curve.AddKey(0.15f, 1.6f);
                    curve.AddKey(0.5f, 4.5f);
                    // The curve multiplies the start size, so puffs grow from 0.35× to 8× and end
                    // 2.8 to 5.6 units across.
                    curve.AddKey(1f, 8f);
                    sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, curve);
                }
                catch
                {
                }
                try
                {
                    ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
                    colorOverLifetime.enabled = true;
                    // Colour greys slightly over life, while alpha fades in over the first 4% and
                    // out to zero at the end, so puffs neither pop in nor vanish abruptly.
                    var gradient = new Gradient();
                    gradient.SetKeys(
                        new Il2CppStructArray<GradientColorKey>(new[]
                        {
                            new GradientColorKey(Color.white, 0f),
                            new GradientColorKey(new Color(0.92f, 0.86f, 0.86f), 0.5f),
                            new GradientColorKey(new Color(0.75f, 0.72f, 0.72f), 1f),
                        }),
                        new Il2CppStructArray<GradientAlphaKey>(new[]
                        {
                            new GradientAlphaKey(0f, 0f),
                            new GradientAlphaKey(1f, 0.04f),
                            new GradientAlphaKey(0.85f, 0.3f),
                            new GradientAlphaKey(0.4f, 0.7f),
                            new GradientAlphaKey(0f, 1f),
                        }));
                    colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
                }
                catch
                {
                }
                try
                {
                    ParticleSystem.RotationOverLifetimeModule rotationOverLifetime = ps.rotationOverLifetime;
                    rotationOverLifetime.enabled = true;
                    rotationOverLifetime.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                }
                catch
                {
                }
                if (!lite)
                {
                    try
                    {
                        ParticleSystem.NoiseModule noise = ps.noise;
                        noise.enabled = true;
                        noise.strength = new ParticleSystem.MinMaxCurve(0.5f);
                        noise.frequency = 0.35f;
                        noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.2f);
                        noise.damping = true;
                    }
                    catch
                    {
                    }
                }
                ps.Play(true);

                try
                {
                    GameObject can = Fx.Primitive(PrimitiveType.Cylinder, new Color(0.18f, 0.2f, 0.14f), false, "SmokeCan");
                    // root was created without a parent, so this places the can at the scene top
                    // level rather than under root. The can therefore outlives the plume and is
                    // destroyed on its own timer 8 s later.
                    can.transform.SetParent(root.transform.parent, false);
                    can.transform.position = pos + Vector3.up * 0.07f;
                    can.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-8f, 8f));
                    // A Unity cylinder is 2 units tall and 1 wide, so this makes the can 0.065
                    // wide and 0.14 tall, and the 0.07 lift rests its base on pos.
                    can.transform.localScale = new Vector3(0.065f, 0.07f, 0.065f);
                    GameObject band = Fx.Primitive(PrimitiveType.Cylinder, color, false, "SmokeCanBand");
                    band.transform.SetParent(can.transform, false);
                    band.transform.localPosition = new Vector3(0f, 0.6f, 0f);
                    // The band sits near the can's top and is 4% wider, so it shows over the can's
                    // surface in the smoke colour.
                    band.transform.localScale = new Vector3(1.04f, 0.18f, 1.04f);
                    UnityEngine.Object.Destroy(can, seconds + 20f);
                }
                catch
                {
                }

                // Emission stops at seconds via Tick, and the root with any remaining particles is
                // destroyed 12 s later, longer than the longest 9.5 s lifetime. For example,
                // seconds 30 stops emission at 30 s, removes the root at 42 s and the can at 50 s.
                Stoppers.Add(new Stopper { Ps = ps, At = Time.time + seconds, Until = Time.time + seconds + 12f });
                UnityEngine.Object.Destroy(root, seconds + 12f);
                return true;
            }
            catch (Exception e)
            {
                Main.Log.Warning("Marker smoke: " + e.Message);
                // root is still null if creating the GameObject itself threw.
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                }
                return false;
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries. Entries are dropped once their
        /// system is destroyed or Until has passed; otherwise emission is stopped the first time At
        /// is reached.
        /// </summary>
        public static void Tick()
        {
            float now = Time.time;
            for (int i = Stoppers.Count - 1; i >= 0; i--)
            {
                Stopper stopper = Stoppers[i];
                if (stopper.Ps == null || now > stopper.Until)
                {
                    Stoppers.RemoveAt(i);
                }
                else if (!stopper.Stopped && now >= stopper.At)
                {
                    stopper.Stopped = true;
                    try
                    {
                        // StopEmitting lets existing particles finish their lifetimes instead of
                        // clearing them.
                        stopper.Ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
