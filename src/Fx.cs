/*
 * Spawns short-lived visual effects (an explosion flash, fireballs, smoke, debris cubes, trail
 * puffs and marker smoke) built from engine primitives and cached colored materials. Each spawner
 * builds a GameObject and registers an Effect in a shared list. Tick, which the caller runs each
 * frame with the frame delta, ages every entry and destroys it once its Life is reached or if its
 * Step throws; otherwise the entry moves, scales or dims. Materials come from Mat, which resolves
 * shaders through FindShaders and caches one material per color and lit/unlit pair. Clear destroys
 * every tracked effect object but keeps that cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;

namespace RadioStrike
{
    /// <summary>
    /// Cheap, self-cleaning particle effects.
    /// Everything is built from primitives (spheres and cubes) with simple
    /// material colors — no prefab loading, no VFX graphs needed.
    /// Each effect is one GameObject with an Effect state machine that stops
    /// itself after its lifetime, so nothing ever accumulates.
    /// </summary>
    internal static class Fx
    {
        /// <summary>
        /// Set by FindShaders. Afterwards both are set (possibly to the same shader when only one
        /// kind was found) or both are null.
        /// </summary>
        private static Shader _unlit, _lit;
        /// <summary>
        /// Makes sure the chosen shader names are logged only on the first FindShaders call.
        /// </summary>
        private static bool _shadersLogged;
        private static Shader _realLit;            // matte prop shader for settled debris
        /// <summary>
        /// Set after the first RealLitShader search, so later misses only rescan on frames whose
        /// count is a multiple of 600.
        /// </summary>
        private static bool _realLitSearched;

        /// <summary>
        /// The material cache is not touched, so later effects reuse the same materials.
        /// </summary>
        public static void Clear()
        {
            foreach (Effect e in Effects) if (e.Go != null) UnityEngine.Object.Destroy(e.Go);
            Effects.Clear();
        }

        public static void Tick(float dt)
        {
            // Iterates backwards so RemoveAt(i) does not shift entries still to be visited.
            for (int i = Effects.Count - 1; i >= 0; --i)
            {
                Effect e = Effects[i];
                // An object destroyed elsewhere is dropped without being stepped.
                if (e.Go == null) { Effects.RemoveAt(i); continue; }
                // Age is advanced before the lifetime check, so Step only runs while Age is below
                // Life, which keeps Puff's fade factor above zero.
                e.Age += dt;
                if (e.Age >= e.Life) { UnityEngine.Object.Destroy(e.Go); Effects.RemoveAt(i); continue; }
                // An effect whose Step throws is destroyed and removed at once, and the exception
                // goes no further, so the remaining effects still tick.
                try { e.Step(dt); }
                catch { UnityEngine.Object.Destroy(e.Go); Effects.RemoveAt(i); }
            }
        }

        private static void FindShaders()
        {
            // Returns early only when both shaders are cached; if either is missing, the name
            // lookups run again.
            if (_unlit != null && _lit != null) return;

            string[] unlitNames = {
                "Universal Render Pipeline/Unlit",
                "Universal Render Pipeline/Particles/Unlit",
                "Unlit/Color",
                "Sprites/Default",
            };
            string[] litNames = {
                "Universal Render Pipeline/Lit",
                "Universal Render Pipeline/Simple Lit",
                "SLZ/LitMAS/LitMAS Opaque",
            };

            // Each list is tried in order, and the first shader that Shader.Find returns wins.
            if (_unlit == null) foreach (var n in unlitNames) { _unlit = Shader.Find(n); if (_unlit != null) break; }
            if (_lit == null)   foreach (var n in litNames)   { _lit = Shader.Find(n);   if (_lit   != null) break; }

            // Search all shaders by substring as a last resort.
            if (_unlit == null || _lit == null)
            {
                try
                {
                    // The first loaded shader whose name contains "Unlit" but not "Hidden" fills
                    // _unlit. The first whose name contains "Lit" but neither "Unlit" nor "Hidden"
                    // fills _lit. If the scan fails, a warning is logged and the fallbacks below
                    // still run.
                    foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>()))
                    {
                        var s = o.TryCast<Shader>();
                        if (s == null) continue;
                        string n = s.name ?? "";
                        if (_unlit == null && n.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0
                            && n.IndexOf("Hidden", StringComparison.OrdinalIgnoreCase) < 0) _unlit = s;
                        if (_lit == null && n.IndexOf("Lit", StringComparison.OrdinalIgnoreCase) >= 0
                            && n.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) < 0
                            && n.IndexOf("Hidden", StringComparison.OrdinalIgnoreCase) < 0) _lit = s;
                        if (_unlit != null && _lit != null) break;
                    }
                }
                catch (Exception e) { Main.Log.Warning("Shader search failed: " + e.Message); }
            }

            // Legacy lit shaders are not the lit pipeline – they can render black
            // under URP. Prefer ours.
            if (_lit != null && (_lit.name ?? "").StartsWith("Legacy")) _lit = null;
            // Each missing kind borrows the other, so Mat has a shader whenever either search
            // succeeded.
            if (_lit == null) _lit = _unlit;
            if (_unlit == null) _unlit = _lit;

            if (!_shadersLogged)
            {
                _shadersLogged = true;
                Main.Log.Msg($"Effects shaders: unlit='{(_unlit != null ? _unlit.name : "none")}', lit='{(_lit != null ? _lit.name : "none")}'");
            }
        }

        /// <summary>A real SLZ/URP material shader for debris
        /// ("SLZ/LitMAS/LitMAS Opaque" — the vanilla prop shader — first,
        /// any other lit URP shader after).</summary>
        public static Shader RealLitShader()
        {
            // Once found, the shader is kept for the rest of the session and no search runs again.
            if (_realLit != null) return _realLit;
            if (_realLitSearched && Time.frameCount % 600 != 0) return null;  // re-try every ~10 s
            _realLitSearched = true;
            // Exact names are tried first, in this order.
            string[] direct = { "SLZ/LitMAS/LitMAS Opaque", "Universal Render Pipeline/Lit",
                                "Universal Render Pipeline/Simple Lit" };
            foreach (var n in direct)
            {
                Shader s = Shader.Find(n);
                if (s != null) { _realLit = s; break; }
            }
            if (_realLit == null)
            {
                try
                {
                    // Shaders whose lowercased name contains an excluded word are skipped; the
                    // rest are scored, and the highest score wins, with ties keeping the first one
                    // seen. Because best starts at 0, a shader that scores 0 is never picked. For
                    // example, "SLZ/LitMAS/LitMAS Opaque" scores 5 and beats "Universal Render
                    // Pipeline/Lit" at 4.
                    int best = 0;
                    foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Shader>()))
                    {
                        Shader s = o.TryCast<Shader>();
                        string nm = s != null ? (s.name ?? "") : "";
                        if (nm.Length == 0) continue;
                        string l = nm.ToLowerInvariant();
                        if (l.Contains("legacy") || l.Contains("hidden") || l.Contains("unlit") ||
                            l.Contains("sprite") || l.Contains("particle") || l.Contains("skybox") ||
                            l.Contains("ui/") || l.Contains("terrain") || l.Contains("transparent") ||
                            l.Contains("decal")) continue;
                        int score = l.Contains("litmas opaque") ? 5 : l.Contains("universal render pipeline/lit") ? 4
                            : l.Contains("litmas") ? 3 : l.Contains("simple lit") ? 2
                            : l.EndsWith("/lit") ? 1 : 0;
                        if (score > best) { best = score; _realLit = s; }
                    }
                }
                catch { }
            }
            // Logs only on the call that finds the shader, since later calls return at the cache
            // check.
            if (_realLit != null) Main.Log.Msg("Debris shader: '" + _realLit.name + "'");
            return _realLit;
        }

        private static Material Mat(Color c, bool unlit)
        {
            // The key is the color hash times 397, XORed with 1 for unlit, so the same color gets
            // separate lit and unlit entries.
            FindShaders();
            int key = c.GetHashCode() * 397 ^ (unlit ? 1 : 0);
            // A cached material that has been destroyed compares equal to null, so it is rebuilt
            // and overwritten.
            if (MatCache.TryGetValue(key, out Material m) && m != null) return m;
            Shader sh = unlit ? _unlit : _lit;
            // With no shader this returns null, and callers leave the primitive's default material
            // in place.
            if (sh == null) return null;
            m = new Material(sh);
            // Keeps the material from being unloaded as an unused asset while the cache still
            // references it.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Both color property names are tried because URP shaders read _BaseColor and built-in
            // ones read _Color.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            // Unlit materials also glow, with emission at twice the base color: Fire (1, 0.55,
            // 0.15) emits (2, 1.1, 0.3).
            if (unlit && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c * 2f);
            }
            MatCache[key] = m;
            return m;
        }

        /// <summary>
        /// Every live effect; filled by the spawners and drained by Tick and Clear.
        /// </summary>
        private static readonly List<Effect> Effects = new List<Effect>();
        private static readonly Dictionary<int, Material> MatCache = new Dictionary<int, Material>();

        public static readonly Color Fire = new Color(1f, 0.55f, 0.15f);
        public static readonly Color FireCore = new Color(1f, 0.92f, 0.6f);
        public static readonly Color Smoke = new Color(0.22f, 0.21f, 0.2f);
        public static readonly Color SmokeLight = new Color(0.45f, 0.43f, 0.4f);
        public static readonly Color Dirt = new Color(0.25f, 0.18f, 0.12f);
        public static readonly Color MarkerRed = new Color(1f, 0.1f, 0.08f);
        public static readonly Color LaserOk = new Color(1f, 0.05f, 0.05f);
        public static readonly Color LaserBad = new Color(1f, 0.6f, 0f);

        /// <summary>A plain unlit material of the given color (cached).</summary>
        public static Material UnlitMaterial(Color c) => Mat(c, true);

        /// <summary>Gun-trail smoke: a single gray puff that rises and fades near
        /// the bullet path.</summary>
        public static void TrailPuff(Vector3 pos, Vector3 vel, float size, float life)
        {
            // The shade is rounded to steps of 0.02, so the puffs share a few cached materials.
            float g = Mathf.Round(UnityEngine.Random.Range(0.62f, 0.78f) * 50f) / 50f;
            // The puff grows over the first quarter of its life and drifts up 0.3 units/s on top
            // of vel. Example shade: a roll of 0.7135 becomes 35.675, rounds to 36, and gives
            // 0.72.
            AddPuff(PrimitiveType.Sphere, new Color(g, g, g * 0.98f), false, pos,
                vel + Vector3.up * 0.3f, size, life * 0.25f, life, 0f, 0.8f);
        }

        public static GameObject Primitive(PrimitiveType type, Color c, bool unlit, string name)
        {
            // The result has no active collider, casts and receives no shadows, and uses the
            // cached material for its color.
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame.
            if (col != null) { col.enabled = false; UnityEngine.Object.Destroy(col); }
            var rend = go.GetComponent<MeshRenderer>();
            if (rend != null)
            {
                Material m = Mat(c, unlit);
                if (m != null) rend.sharedMaterial = m;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            return go;
        }

        public static void SetColor(GameObject go, Color c, bool unlit)
        {
            // Does nothing when the object, its MeshRenderer or a material is missing.
            if (go == null) return;
            var r = go.GetComponent<MeshRenderer>();
            Material m = Mat(c, unlit);
            if (r != null && m != null) r.sharedMaterial = m;
        }

        public static void Explosion(Vector3 pos, float size)
        {
            // central flash
            var flashGo = new GameObject("RadioStrike_Flash");
            // The light sits 1.5 units above the impact point, and its range grows with size: size
            // 7 gives a range of 35.
            flashGo.transform.position = pos + Vector3.up * 1.5f;
            var light = flashGo.AddComponent<Light>();
            // Under Perf.Lite the light is still created and tracked, but it stays disabled.
            if (Perf.Lite) light.enabled = false;
            light.type = LightType.Point;
            light.color = Fire;
            light.range = size * 5f;
            light.intensity = 30f;
            light.shadows = LightShadows.None;
            // Flash dims this light from Peak, and Tick removes it after 0.9 s.
            Effects.Add(new Flash { Go = flashGo, L = light, Peak = 30f, Life = 0.9f });

            // main fireball + core
            AddPuff(PrimitiveType.Sphere, Fire, true, pos + Vector3.up * (size * 0.25f),
                Vector3.up * 3f, size * 1.1f, 0.12f, 0.55f);
            // The core is smaller, lower and shorter-lived than the fireball; both are unlit, so
            // they glow.
            AddPuff(PrimitiveType.Sphere, FireCore, true, pos + Vector3.up * (size * 0.2f),
                Vector3.up * 2f, size * 0.7f, 0.06f, 0.3f);

            // ground-hugging smoke ring: a flattened puff spreading outward
            var plume = AddPuff(PrimitiveType.Sphere, SmokeLight, false, pos + Vector3.up * 0.3f,
                Vector3.zero, size * 2.2f, 0.25f, 1.6f, 0f, 1.5f);
            // Squashes the plume to 12% of its height, so it reads as a disk spreading over the
            // ground.
            plume.ScaleAxes = new Vector3(1f, 0.12f, 1f);

            // lofted smoke puffs, count clamped to 4..10
            int smokeCount = Mathf.Clamp((int)(size * 0.9f), 4, 10);
            var smokeVel = default(Vector3);
            // Example: size 7 gives (int)6.3 = 6 puffs, while size 3 gives 2, which is raised to
            // the minimum of 4.
            for (int i = 0; i < smokeCount; i++)
            {
                Vector3 off = UnityEngine.Random.insideUnitSphere * size * 0.35f;
                // The offset is mirrored upward so no puff starts below the impact point.
                off.y = Mathf.Abs(off.y);
                smokeVel = new Vector3(off.x * 0.6f, UnityEngine.Random.Range(2.5f, 6f), off.z * 0.6f);
                Color sc = (i % 2 == 0) ? Smoke : SmokeLight;
                AddPuff(PrimitiveType.Sphere, sc, false,
                    pos + off, smokeVel,
                    size * UnityEngine.Random.Range(0.45f, 0.8f), UnityEngine.Random.Range(0.4f, 0.9f),
                    UnityEngine.Random.Range(4f, 7f), 0f, 0.6f);
            }

            // debris chunks: lofted into the air with gravity, tumbling.
            int debrisCount = Mathf.Clamp((int)(size * 1.5f), 6, 16);
            // Size 7 gives (int)10.5 = 10 chunks.
            for (int i = 0; i < debrisCount; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // Adding 0.6 to the absolute y tilts every direction upward before it is
                // normalized.
                dir.y = Mathf.Abs(dir.y) + 0.6f;
                // Launch speed is 8 to 18 scaled by sqrt(size/7), so size 28 doubles it. Gravity
                // 9.81 pulls the chunks down, and growTime 0 lets them reach full size at once.
                var chunk = AddPuff(PrimitiveType.Cube, Dirt, false, pos + Vector3.up * 0.3f,
                    dir.normalized * (UnityEngine.Random.Range(8f, 18f) * Mathf.Sqrt(size / 7f)),
                    UnityEngine.Random.Range(0.15f, 0.4f), 0f, UnityEngine.Random.Range(1.2f, 2.2f), 9.81f, 0.1f);
                // Only the spawn rotation is random; Puff.Step moves and scales but never rotates.
                chunk.Go.transform.rotation = UnityEngine.Random.rotation;
            }
        }

        private static Puff AddPuff(PrimitiveType type, Color c, bool unlit, Vector3 pos, Vector3 vel,
            float maxScale, float growTime, float life, float gravity = 0f, float drag = 0f)
        {
            // Starts at 0.01 scale, so nothing shows at full size before the first Step sets the
            // real scale.
            GameObject go = Primitive(type, c, unlit, "RadioStrike_Fx");
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * 0.01f;
            var p = new Puff { Go = go, Vel = vel, MaxScale = maxScale, GrowTime = growTime, Life = life, Gravity = gravity, Drag = drag };
            Effects.Add(p);
            return p;
        }

        public static void MarkerSmoke(Vector3 pos, float seconds)
        {
            // When Smoke.Marker returns true, it has handled the marker and no puffs are spawned
            // here.
            if (RadioStrike.Smoke.Marker(pos, seconds, MarkerRed)) return;

            var off = default(Vector3);
            // Six red puffs are stacked 0.2 units apart, each living 0.3 s longer than the one
            // below it, so the column disappears from the bottom up.
            for (int i = 0; i < 6; i++)
            {
                off = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), i * 0.2f, UnityEngine.Random.Range(-0.4f, 0.4f));
                AddPuff(PrimitiveType.Sphere, MarkerRed, false, pos + off,
                    new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(0.6f, 1.4f), UnityEngine.Random.Range(-0.2f, 0.2f)),
                    UnityEngine.Random.Range(0.8f, 1.6f), 1.5f, seconds + i * 0.3f, 0f, 0.15f);
            }
        }

        /// <summary>
        /// Go is the object Tick destroys, Age is the seconds Tick has accumulated, and Life is the
        /// age at which Tick removes the effect.
        /// </summary>
        private abstract class Effect
        {
            public GameObject Go;
            public float Age, Life;

            public abstract void Step(float dt);

            public bool Dead => Go == null || Age >= Life;
        }

        /// <summary>
        /// Point-mass motion with a scale that grows, then fades.
        /// </summary>
        private sealed class Puff : Effect
        {
            public Vector3 Vel, ScaleAxes = Vector3.one;
            public float Drag, Gravity, GrowTime, MaxScale;

            public override void Step(float dt)
            {
                // Gravity is applied before drag. The Max stops the drag factor from going
                // negative when Drag*dt exceeds 1; for example, drag 1.5 at dt 0.02 scales
                // velocity by 0.97.
                Vel += Vector3.down * Gravity * dt;
                Vel *= Mathf.Max(0f, 1f - Drag * dt);
                Transform t = Go.transform;
                t.position += Vel * dt;
                // Scale follows the square roots of growth progress and of remaining life after
                // GrowTime. Example: Life 1.6, GrowTime 0.25, Age 0.925 gives grow 1 and fade
                // 0.675/1.35 = 0.5, so the scale is about 0.71 of MaxScale.
                float grow = GrowTime <= 0f ? 1f : Mathf.Clamp01(Age / GrowTime);
                float fade = Mathf.Clamp01((Life - Age) / Mathf.Max(0.01f, Life - GrowTime));
                float s = MaxScale * Mathf.Sqrt(grow) * Mathf.Sqrt(fade);
                // The 0.0001 floor keeps the scale from reaching zero.
                Go.transform.localScale = Vector3.Scale(ScaleAxes, Vector3.one * Mathf.Max(0.0001f, s));
            }
        }

        private sealed class Flash : Effect
        {
            public Light L;
            public float Peak;

            public override void Step(float dt)
            {
                // Once the light is gone the object still lives until Life.
                if (L == null) return;
                // Intensity decays as e^(-6·Age): with Peak 30 it is about 1.5 at 0.5 s.
                L.intensity = Peak * Mathf.Exp(-Age * 6f);
            }
        }
    }
}
