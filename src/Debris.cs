using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// Concrete/dirt chunks that pop off where the round hits, with the impact point's own colour.
    /// Colour comes from the surface under the impact, read in this order:
    ///
    /// 1. A colour guessed from a name: the game's SurfaceData name, or for a Terrain the LAYER being
    ///    painted at that exact point (dirt vs grass vs sand, sampled out of the splat map), or the
    ///    shared material's name; then the material's name; then the collider's name.
    /// 2. The game's per-surface particle tint (ImpactProperties -> SurfaceData -> ParicleColorTint).
    /// 3. Lastly the material's own _BaseColor / _Color.
    ///
    /// When the struck material has a usable shader, the chunks wear that material (and a darker copy
    /// of it). Otherwise they get a lit copy tinted with that colour - on terrain with the layer's own
    /// diffuseTexture as the albedo. If no lit shader is found there is no material and nothing spawns.
    ///
    /// Throttled: at most PerFrame new chunks a frame, and only ever DebrisMax (capped by
    /// Perf.DebrisCap) alive - the oldest goes first.
    /// </summary>
    internal static class Debris
    {
        private const float ShrinkTime = 1.2f; // chunks shrink over the tail of their life instead of popping
        private const int GroundMask = -2082476847;

        /// <summary>
        /// Chunks carry their own lifetime, picked from the setting when they were spawned.
        /// </summary>
        private sealed class Chunk { public GameObject Go; public float Born; public float Life; public Vector3 Scale; }
        private static readonly List<Chunk> Chunks = new();
        private static readonly Dictionary<int, Material> Tinted = new();

        public static void Clear()
        {
            foreach (var chunk in Chunks)
            {
                // Pending batches still hold Surface references to cached materials; they and both
                // caches are cleared together so nothing outlives the scene.
                if (chunk.Go != null) Object.Destroy(chunk.Go);
            }
            Chunks.Clear();
            Pending.Clear();
            foreach (var m in Tinted.Values) if (m != null) Object.Destroy(m);
            Tinted.Clear();
        }

        public static void Tick()
        {
            SpawnPending();

            var now = Time.time;
            // Walked backwards so RemoveAt does not skip the entry that slides into index i.
            for (var i = Chunks.Count - 1; i >= 0; i--)
            {
                var chunk = Chunks[i];
                // The GameObject can already be gone (a scene unload, or another destroy), so the
                // stale entry is only dropped.
                if (chunk.Go == null) { Chunks.RemoveAt(i); continue; }
                var age = now - chunk.Born;
                if (age >= chunk.Life)
                {
                    Object.Destroy(chunk.Go);
                    Chunks.RemoveAt(i);
                    continue;
                }
                // Shrink to nothing over the last stretch, so a chunk that fell into a hole or off into
                // space still goes *somewhere* rather than hanging around forever.
                var left = chunk.Life - age;
                // Scale falls linearly to 1% at the end of life, never to exactly zero. With 0.6 s
                // left it is half size.
                if (left < ShrinkTime) chunk.Go.transform.localScale = chunk.Scale * Mathf.Max(0.01f, left / ShrinkTime);
            }
        }

        public static void Spawn(Vector3 pos, float size, int countOverride = 0, float sizeMul = 1f, float speedMul = 1f, float amountMul = 1f)
        {
            var surface = Surface.At(pos);
            // Without a lit shader and without a usable struck material there is nothing to draw
            // the chunks with, so the whole impact is dropped.
            if (surface.MaterialFor(0) == null) return;

            // Count and size both scale with the gun: a .50 shatters into far chunkier pieces than a
            // 5.56. Everything is also run past the FPS budget.
            var baseCount = countOverride > 0 ? countOverride : Mathf.Clamp(Mathf.RoundToInt(size * 2.2f), 14, 40);
            // Same cap formula as SpawnPending: DebrisMax rounded and floored at 10, then held
            // under Perf.DebrisCap. A setting of 3 gives 10; a setting of 500 with a Perf cap of
            // 120 gives 120.
            var cap = Mathf.Min(Mathf.Max(10, Mathf.RoundToInt(Settings.DebrisMax.Value)), Perf.DebrisCap);
            // The final count is never above that cap, and a negative amount setting or multiplier
            // counts as zero, so nothing is queued. Example: size 12 gives 26 base chunks; at
            // amount 1, mul 1 and Perf 0.5 that is 13.
            var count = Mathf.Clamp(Mathf.RoundToInt(baseCount * Mathf.Max(0f, Settings.DebrisAmount.Value) * Mathf.Max(0f, amountMul) * Perf.DebrisMul), 0, cap);

            if (count > 0)
            {
                // A near-zero normal from a degenerate hit would send every chunk sideways, so
                // world up stands in for it.
                var up = surface.Normal.sqrMagnitude > 0.1f ? surface.Normal : Vector3.up;
                // These are spawned over the following frames rather than all at once - 40 chunks on
                // one frame is enough to drop it, and a spread-out break-up reads the same anyway.
                Pending.Add(new Batch
                {
                    Surface = surface,
                    Remaining = count,
                    Up = up,
                    SpeedScale = Mathf.Clamp(Mathf.Sqrt(size / 8f), 0.7f, 2.2f) * speedMul * Mathf.Max(0.05f, Settings.DebrisForce.Value),
                    SizeScale = Mathf.Clamp(size / 12f, 0.7f, 1.5f) * sizeMul * Mathf.Max(0.05f, Settings.DebrisSize.Value),
                    Spread = 0.8f * Mathf.Sqrt(Mathf.Max(1f, count / 30f)),
                });

                if (Settings.DebugLogging.Value)
                    Main.Log.Msg($"Debris x{count} on '{surface.Name}' colour={surface.Color} material={(surface.Ground != null ? surface.Ground.name : "none")}");
            }
        }

        private sealed class Batch
        {
            public Surface Surface;
            public int Remaining;
            public int Index;
            public float SpeedScale, SizeScale, Spread;
            public Vector3 Up;
        }
        private static readonly List<Batch> Pending = new();
        private const int PerFrame = 45; // chunks spawned a frame.

        /// <summary>
        /// Spawns up to PerFrame queued chunks. The cap on chunks alive is enforced here: once it is
        /// reached, the oldest chunk is destroyed to make room for each new one.
        /// </summary>
        private static void SpawnPending()
        {
            var quota = PerFrame;
            // Read every frame, so a change to the setting or to Perf takes effect on the next
            // spawn.
            var maxChunks = Mathf.Min(Mathf.Max(10, Mathf.RoundToInt(Settings.DebrisMax.Value)), Perf.DebrisCap);
            while (quota > 0 && Pending.Count > 0)
            {
                var batch = Pending[0];
                // An exhausted batch costs no quota; the loop moves straight on to the next one.
                if (batch.Remaining <= 0) { Pending.RemoveAt(0); continue; }

                // Chunks is kept in spawn order, so index 0 is always the oldest. The Count > 0
                // test ends the loop if maxChunks were ever 0 or less.
                while (Chunks.Count >= maxChunks && Chunks.Count > 0)
                {
                    if (Chunks[0].Go != null) Object.Destroy(Chunks[0].Go);
                    Chunks.RemoveAt(0);
                }

                try
                {
                    SpawnOne(batch);
                }
                catch (System.Exception e)
                {
                    if (Settings.DebugLogging.Value) Main.Log.Warning("Debris failed: " + e.Message);
                    // Set to 0 so that the decrement below takes it negative and the batch is
                    // dropped on the next pass instead of failing again on every chunk.
                    batch.Remaining = 0;
                }

                batch.Remaining--;
                // Index drives shape and material choice, so it advances even after a failure.
                batch.Index++;
                quota--;
            }
        }

        private static void SpawnOne(Batch batch)
        {
            var i = batch.Index;

            // Mostly cubes, every fourth one a sphere, each keeping its own collider.
            var chunk = GameObject.CreatePrimitive(i % 4 != 0 ? PrimitiveType.Cube : PrimitiveType.Sphere);
            chunk.name = "RadioStrike_Debris";
            chunk.layer = 0;

            // Two sizes: most are bits, roughly one in seven is a big slab.
            var size = (Random.value < 0.15f ? Random.Range(0.06f, 0.12f) : Random.Range(0.015f, 0.055f)) * batch.SizeScale;
            var scale = new Vector3(size * Random.Range(0.6f, 1.5f), size * Random.Range(0.4f, 1.1f), size * Random.Range(0.6f, 1.5f));
            chunk.transform.localScale = scale;

            // Lifted 0.25 plus the chunk size along the normal so a new chunk does not start
            // inside the surface it came off.
            chunk.transform.position = batch.Surface.Point + batch.Up * (0.25f + size) + Random.insideUnitSphere * batch.Spread;
            chunk.transform.rotation = Random.rotation;

            var renderer = chunk.GetComponent<MeshRenderer>();
            var material = batch.Surface.MaterialFor(i);
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }

            var body = chunk.AddComponent<Rigidbody>();
            var volume = scale.x * scale.y * scale.z;
            // Mass tracks volume but stays between 0.2 and 25. A 0.04 cube weighs 0.14 by volume
            // and so is raised to 0.2.
            body.mass = Mathf.Clamp(volume * 2200f, 0.2f, 25f); // light
            body.drag = 0.05f;
            body.angularDrag = 0.2f;

            // Mostly up and out, like spalling.
            var horizontal = Random.insideUnitCircle.normalized;
            // The horizontal part is normalised, so when insideUnitCircle returns zero the chunk
            // just goes straight up the normal.
            var direction = (batch.Up * Random.Range(0.7f, 1.6f) + new Vector3(horizontal.x, 0f, horizontal.y) * Random.Range(0.3f, 1f)).normalized;
            body.velocity = direction * Random.Range(6f, 17f) * batch.SpeedScale;
            body.angularVelocity = Random.insideUnitSphere * 15f;

            // Lifetime is never below 2 s, and each chunk varies it by 20% either way so a batch
            // does not vanish all at once.
            var life = Mathf.Max(2f, Settings.DebrisLifetime.Value);
            Chunks.Add(new Chunk
            {
                Go = chunk,
                Born = Time.time,
                Life = life * Random.Range(0.8f, 1.2f),
                Scale = scale,
            });

        }

        /// <summary>
        /// What the ground is made of, as a colour, read off the name the game gave the surface/material
        /// (`Surface_GenericConcrete`, `metal_steel`...) and of the GameObject it hit. First match wins,
        /// so ordered from the most specific words down to the generic ones. Null = no match, and the
        /// caller keeps its own colour.
        /// </summary>
        private static Color? ColorFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var n = name.ToLowerInvariant();
            // Order matters: "gravel_dirt" must match dirt before the generic "gravel" under
            // stone, and "ground" catches terrain names before the later checks.
            if (Has(n, "snow", "ice")) return new Color(0.88f, 0.9f, 0.93f);
            if (Has(n, "sand", "desert", "beach")) return new Color(0.74f, 0.64f, 0.45f);
            if (Has(n, "grass", "foliage", "leaf", "moss", "lawn")) return new Color(0.3f, 0.33f, 0.16f);
            if (Has(n, "dirt", "mud", "soil", "earth", "ground", "terrain", "gravel_dirt", "trench")) return new Color(0.34f, 0.24f, 0.15f);
            if (Has(n, "brick")) return new Color(0.52f, 0.27f, 0.2f);
            if (Has(n, "wood", "plank", "timber", "crate")) return new Color(0.46f, 0.32f, 0.19f);
            if (Has(n, "metal", "steel", "iron", "aluminum", "aluminium", "sheet")) return new Color(0.36f, 0.37f, 0.39f);
            if (Has(n, "asphalt", "tarmac", "road")) return new Color(0.2f, 0.2f, 0.21f);
            if (Has(n, "concrete", "cement", "stone", "rock", "tile", "plaster", "gravel", "pavement", "sidewalk"))
                return new Color(0.5f, 0.5f, 0.48f);
            return null;
        }

        private static bool Has(string s, params string[] words)
        {
            foreach (var w in words) if (s.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Where "the ground at the impact" is, as nearly and as tidily as it can be.
        /// </summary>
        private sealed class Surface
        {
            public Vector3 Point;
            public Vector3 Normal = Vector3.up;
            public string Name = "unknown";
            public Color Color = new(0.42f, 0.41f, 0.39f);

            // The struck surface's own material and a darker copy of it, used on every third chunk so
            // the break-up reads as mixed pieces. Flat/FlatDark are lit tints for when there is no
            // usable material to copy.
            public Material Ground;
            public Material Darker;
            public Material Flat, FlatDark;

            public Material MaterialFor(int i)
            {
                // A struck material always beats the flat tints. Every third chunk (i = 2, 5,
                // 8...) gets the dark variant when there is one.
                if (Ground != null) return i % 3 == 2 && Darker != null ? Darker : Ground;
                return i % 3 == 2 && FlatDark != null ? FlatDark : Flat;
            }

            public static Surface At(Vector3 pos)
            {
                var s = new Surface { Point = pos };

                RaycastHit hit;
                // Cast down from 2 m above the impact, at most 16 m. A miss keeps the default grey
                // and the flat tints only.
                if (!Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out hit, 16f, GroundMask, QueryTriggerInteraction.Ignore))
                {
                    s.Flat = LitMaterial(s.Color, null);
                    s.FlatDark = LitMaterial(s.Color * 0.6f, null);
                    return s;
                }

                s.Point = hit.point;
                s.Normal = hit.normal;

                var collider = hit.collider;

                // 1. The game's ImpactProperties -> SurfaceData: a per-SURFACE name and particle tint,
                //    one colour per slate/brick/wood panel rather than a random pixel out of a texture.
                //    Null = unknown to that table (Terrain...).
                Color? surfaceTint = null;
                try
                {
                    var props = collider.GetComponent<ImpactProperties>() ?? collider.GetComponentInParent<ImpactProperties>();
                    // Compared as a UnityEngine.Object so that a destroyed component counts as
                    // null.
                    var data = (Object)props != null ? props.surfaceData : null;
                    if (data != null)
                    {
                        s.Name = data.name ?? s.Name;
                        var c = data.ParicleColorTint;
                        // Tints that are nearly transparent, pure white or pure black are treated
                        // as unset and skipped.
                        if (c.a > 0.05f && !IsNearWhite(c) && !IsNearBlack(c)) surfaceTint = c;
                    }
                }
                catch { }

                // 2. Terrain: the texture in the splat map AT this spot. This is what picks up dirt
                //    over sand - the single shared terrain material cannot tell them apart, and its
                //    name is the map's, identical everywhere.
                Texture2D tex = null;
                try
                {
                    var terrain = collider.GetComponent<Terrain>();
                    if (terrain != null)
                    {
                        var layer = TerrainLayerAt(terrain, hit.point);
                        if (layer != null)
                        {
                            tex = layer.diffuseTexture;
                            // The layer's name replaces the SurfaceData name here, so terrain
                            // colour comes from the painted layer.
                            s.Name = layer.name ?? (tex != null ? tex.name : "terrain");
                        }
                    }
                }
                catch { }

                // 3. Otherwise the renderer's shared material, copied onto the chunks when its shader
                //    is usable (not on terrain, where the layer's texture wins).
                Renderer renderer = null;
                try
                {
                    renderer = collider.GetComponent<Renderer>() ?? collider.GetComponentInParent<Renderer>();
                    if (renderer == null && collider.transform.parent != null)
                        renderer = collider.transform.parent.GetComponentInChildren<Renderer>();
                }
                catch { }

                Material material = null;
                try { material = renderer != null ? renderer.sharedMaterial : null; } catch { }

                // A terrain layer texture, if found, wins over the material, so terrain chunks
                // always get the flat tinted copy.
                if (tex == null && material != null && IsUsable(material))
                {
                    s.Ground = material;
                    s.Darker = DarkerCopy(material);
                    // Only set when neither SurfaceData nor a terrain layer named the surface.
                    if (s.Name == "unknown") s.Name = material.name;
                }

                // A colour from a name first (surface, material, then collider), then the surface's
                // particle tint, then the material's own colour.
                s.Color = ColorFromName(s.Name)
                          ?? ColorFromName((Object)material != null ? material.name : null)
                          ?? ColorFromName(collider.name)
                          ?? surfaceTint
                          ?? (material != null && TryMaterialColor(material, out var c3) ? c3 : s.Color);

                s.Flat = LitMaterial(s.Color, tex);
                s.FlatDark = LitMaterial(s.Color * 0.6f, tex);
                return s;
            }
        }

        private static readonly Dictionary<string, Material> LitCache = new();

        /// <summary>
        /// Whether this material is worth copying. The game swaps surface materials around at runtime
        /// and the impact frame is not always the wanted one - it can hand us `Hidden/...` or an
        /// `Unlit` one, which only draws its flat colour and leaked into debris as the odd outlier.
        /// </summary>
        private static bool IsUsable(Material material)
        {
            try
            {
                var shader = material.shader;
                if (shader == null) return false;
                var name = ((Object)shader).name ?? "";
                return name.Length > 0
                    && name.IndexOf("Hidden", System.StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Legacy", System.StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Terrain", System.StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Transparent", System.StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Error", System.StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Skybox", System.StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Water", System.StringComparison.OrdinalIgnoreCase) < 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The colour a surface is painted, whichever property this SRP's material uses for it, or
        /// none.
        /// </summary>
        private static bool TryMaterialColor(Material m, out Color c)
        {
            c = default;
            try
            {
                if (m.HasProperty("_BaseColor")) c = m.GetColor("_BaseColor");
                else if (m.HasProperty("_Color")) c = m.GetColor("_Color");
                else return false;
                return !IsNearWhite(c) && !IsNearBlack(c);
            }
            catch { return false; }
        }

        /// <summary>
        /// A darker copy of a ground material, cached by the original's instance id.
        /// </summary>
        private static Material DarkerCopy(Material m)
        {
            var id = m.GetInstanceID();
            // A cached copy whose native object has been destroyed compares as null and is
            // rebuilt.
            if (Tinted.TryGetValue(id, out var cached) && cached != null) return cached;
            try
            {
                cached = new Material(m);
                // Kept across unused-asset unloads, because chunks and the cache keep using it.
                cached.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Both colour properties are darkened to 65% when both exist, whichever one the
                // shader reads.
                if (cached.HasProperty("_BaseColor")) cached.SetColor("_BaseColor", cached.GetColor("_BaseColor") * 0.65f);
                if (cached.HasProperty("_Color")) cached.SetColor("_Color", cached.GetColor("_Color") * 0.65f);
                Tinted[id] = cached;
                return cached;
            }
            catch { return null; }
        }

        /// <summary>
        /// A lit material in this colour, with the texture as the albedo when there is one, cached by
        /// shader, texture and colour. Null when no lit shader is found.
        /// </summary>
        private static Material LitMaterial(Color c, Texture2D tex)
        {
            var shader = Fx.RealLitShader();
            if (shader == null) return null;

            // The colour is rounded to two decimals in the key, so near-identical tints share one
            // material.
            var key = $"{shader.GetInstanceID()}_{(tex != null ? tex.GetInstanceID() : 0)}_{c.r:0.00}_{c.g:0.00}_{c.b:0.00}";
            if (LitCache.TryGetValue(key, out var cached) && cached != null) return cached;
            try
            {
                cached = new Material(shader);
                cached.hideFlags = HideFlags.DontUnloadUnusedAsset;
                cached.name = "RadioStrike_Debris";

                // On a texture the colour only nudges the tint, so the texture's own colours show through.
                var tint = tex != null ? Color.Lerp(Color.white, c, 0.25f) * 0.85f : c;
                tint.a = 1f;
                if (cached.HasProperty("_BaseColor")) cached.SetColor("_BaseColor", tint);
                if (cached.HasProperty("_Color")) cached.SetColor("_Color", tint);
                if (tex != null)
                {
                    if (cached.HasProperty("_BaseMap")) cached.SetTexture("_BaseMap", tex);
                    if (cached.HasProperty("_MainTex")) cached.SetTexture("_MainTex", tex);
                }
                if (cached.HasProperty("_Smoothness")) cached.SetFloat("_Smoothness", 0.1f);
                if (cached.HasProperty("_Metallic")) cached.SetFloat("_Metallic", 0f);

                LitCache[key] = cached;
                return cached;
            }
            catch { return null; }
        }

        /// <summary>
        /// The terrain layer painted most heavily at a world point, read from the splat map there.
        /// If that cannot be read, the first layer named like dirt, else the first layer.
        /// </summary>
        internal static TerrainLayer TerrainLayerAt(Terrain terrain, Vector3 world)
        {
            var data = terrain.terrainData;
            if (data == null) return null;

            var layers = data.terrainLayers;
            if (layers == null || layers.Length == 0) return null;
            // A single layer is the answer wherever it is painted, so the splat map is not read.
            if (layers.Length == 1) return layers[0];

            try
            {
                var local = world - terrain.transform.position;
                var size = data.size;
                // The position along the terrain is mapped onto the alphamap grid and clamped, so
                // a hit just past the edge reads the edge texel.
                var x = Mathf.Clamp((int)(local.x / size.x * (data.alphamapWidth - 1)), 0, data.alphamapWidth - 1);
                var y = Mathf.Clamp((int)(local.z / size.z * (data.alphamapHeight - 1)), 0, data.alphamapHeight - 1);

                // A 1x1 sample is one weight per layer; read it as a flat array.
                var weights = new Il2CppStructArray<float>(data.GetAlphamaps(x, y, 1, 1).Pointer);
                var best = 0;
                var bestWeight = -1f;
                // Bounded by both lengths in case the splat map and the layer list disagree.
                for (var i = 0; i < Mathf.Min(weights.Length, layers.Length); i++)
                {
                    if (weights[i] > bestWeight)
                    {
                        bestWeight = weights[i];
                        best = i;
                    }
                }
                return layers[best];
            }
            catch
            {
                // Used only when the splat map could not be read.
                foreach (var layer in layers)
                {
                    var n = ((layer != null ? layer.name : null) ?? "").ToLowerInvariant();
                    if (n.Contains("dirt") || n.Contains("mud") || n.Contains("soil") || n.Contains("ground")) return layer;
                }
                return layers[0];
            }
        }

        private static bool IsNearWhite(Color c) { return c.r > 0.9f && c.g > 0.9f && c.b > 0.9f; }
        private static bool IsNearBlack(Color c) { return c.r < 0.04f && c.g < 0.04f && c.b < 0.04f; }
    }
}
