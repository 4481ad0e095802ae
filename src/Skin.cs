/*
 * Generates three procedural 512×512 surface looks for aircraft materials. Each is an sRGB albedo
 * texture plus a linear normal map built from a matching height field. Get paints colours and
 * heights for one Kind into flat row-major arrays, converts the heights to normals by central
 * differences, and caches the pair. Apply puts the cached pair on whichever standard texture
 * properties a material exposes, and Warmup builds all kinds ahead of time. All sampling wraps
 * through W, noise periods and fixed seeds, so every texture repeats seamlessly and comes out the
 * same on each run. Nothing is built or applied while Perf.Lite is set.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RadioStrike
{
    // Procedural tileable surface textures (albedo + normal map) for aircraft materials.
    internal static class Skin
    {
        /// <summary>
        /// Edge length in pixels of every generated texture; all buffers hold N*N values indexed as
        /// y*N+x, and W wraps indices modulo N.
        /// </summary>
        internal const int N = 512;

        public enum Kind
        {
            Panels = 0,
            Worn = 1,
            Carbon = 2,
        }

        /// <summary>
        /// Cache of generated texture pairs, one per Kind, filled lazily by Get and never cleared
        /// here.
        /// </summary>
        private static readonly Dictionary<Kind, (Texture2D Albedo, Texture2D Normal)> Maps =
            new Dictionary<Kind, (Texture2D Albedo, Texture2D Normal)>();

        /// <summary>
        /// Each property appears under two naming conventions, and both are tried, so the textures
        /// land on whichever one the material's shader uses; properties the material lacks are
        /// skipped.
        /// </summary>
        public static void Apply(Material mat, Kind kind, float metresPerTile)
        {
            if (mat == null || Perf.Lite)
            {
                return;
            }
            try
            {
                var (albedo, normal) = Get(kind);
                if (albedo == null)
                {
                    return;
                }
                // Repeats per UV unit are the reciprocal of the tile size, e.g. metresPerTile 2
                // gives scale 0.5. Values at or below 0.01 are clamped, so zero or negative input
                // yields 100 instead of dividing by zero.
                Vector2 scale = Vector2.one / Mathf.Max(0.01f, metresPerTile);
                foreach (string prop in new[] { "_BaseMap", "_MainTex" })
                {
                    if (mat.HasProperty(prop))
                    {
                        mat.SetTexture(prop, albedo);
                        mat.SetTextureScale(prop, scale);
                    }
                }
                foreach (string prop in new[] { "_BumpMap", "_NormalMap" })
                {
                    if (mat.HasProperty(prop))
                    {
                        mat.SetTexture(prop, normal);
                        mat.SetTextureScale(prop, scale);
                    }
                }
                // Bump strength is set to 1 because the relief is already baked into the map by
                // NormalMap's strength factor.
                foreach (string prop in new[] { "_BumpScale", "_NormalScale" })
                {
                    if (mat.HasProperty(prop))
                    {
                        mat.SetFloat(prop, 1f);
                    }
                }
                if (mat.HasProperty("_Normals"))
                {
                    mat.SetFloat("_Normals", 1f);
                }
                // Both keyword spellings are enabled unconditionally; a shader that does not
                // declare one ignores it.
                foreach (string keyword in new[] { "_NORMALMAP", "_NORMAL_MAP" })
                {
                    mat.EnableKeyword(keyword);
                }
            }
            catch (Exception e)
            {
                // Failures are swallowed so a bad material never breaks the caller, and they are
                // logged only when debug logging is on.
                if (Settings.DebugLogging.Value)
                {
                    Main.Log.Warning("Skin failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Builds every Kind up front, so the costly per-pixel generation happens here rather than
        /// on the first Apply.
        /// </summary>
        public static void Warmup()
        {
            if (Perf.Lite)
            {
                return;
            }
            foreach (Kind kind in Enum.GetValues(typeof(Kind)))
            {
                Get(kind);
            }
        }

        /// <summary>
        /// A cached pair is reused only while its albedo still exists. A destroyed Unity texture
        /// compares equal to null, which triggers a rebuild that overwrites the entry.
        /// </summary>
        private static (Texture2D Albedo, Texture2D Normal) Get(Kind kind)
        {
            if (Maps.TryGetValue(kind, out var cached) && cached.Albedo != null)
            {
                return cached;
            }
            float[] height = new float[N * N];
            Color32[] colors = new Color32[N * N];
            switch (kind)
            {
                case Kind.Panels:
                    PaintPanels(colors, height);
                    break;
                case Kind.Worn:
                    PaintWorn(colors, height);
                    break;
                // Carbon is reached through the default branch, so any Kind not listed above also
                // gets the carbon pattern.
                default:
                    PaintCarbon(colors, height);
                    break;
            }
            Texture2D albedo = Tex(colors, false);
            // Carbon uses a gentler slope factor, 0.9 against 1.3, when its height is turned into
            // normals.
            Texture2D normal = NormalMap(height, kind == Kind.Carbon ? 0.9f : 1.3f);
            Maps[kind] = (albedo, normal);
            return (albedo, normal);
        }

        /// <summary>
        /// Integer hash of a lattice point and a seed, mapped to [0, 1]. Masking with int.MaxValue
        /// clears the sign bit left by the wrapping multiplications, and dividing by int.MaxValue
        /// normalises. The same inputs always give the same value.
        /// </summary>
        private static float Hash(int x, int y, int seed)
        {
            int n = x * 73856093 ^ y * 19349663 ^ seed * 83492791;
            n = n << 13 ^ n;
            return (n * (n * n * 15731 + 789221) + 1376312589 & int.MaxValue) / 2147483647f;
        }

        // Value noise that wraps around periodX / periodY cells, so the result tiles.
        private static float Noise(float x, float y, int periodX, int periodY, int seed)
        {
            int ix = Mathf.FloorToInt(x);
            int iy = Mathf.FloorToInt(y);
            float fx = x - ix;
            float fy = y - iy;
            // Smoothstep fade 3t²−2t³ gives the blend zero slope at cell borders, which avoids
            // visible creases.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // The positive modulo maps negative cells into range, and x1/y1 wrap the last cell
            // back to 0; e.g. period 4 with ix −1 gives x0 3 and x1 0. Periods must be positive.
            int x0 = (ix % periodX + periodX) % periodX;
            int x1 = (x0 + 1) % periodX;
            int y0 = (iy % periodY + periodY) % periodY;
            int y1 = (y0 + 1) % periodY;
            return Mathf.Lerp(
                Mathf.Lerp(Hash(x0, y0, seed), Hash(x1, y0, seed), fx),
                Mathf.Lerp(Hash(x0, y1, seed), Hash(x1, y1, seed), fx),
                fy);
        }

        /// <summary>
        /// Sums octaves of tileable noise. Each octave doubles the cell counts through the shift
        /// and halves the amplitude, and its periods match, so the sum still tiles over u and v in
        /// [0,1]. Dividing by the summed amplitudes keeps the result in [0,1]; e.g. 4 octaves sum
        /// to 0.9375. Each octave gets its own seed offset.
        /// </summary>
        internal static float Fbm(float u, float v, int cellsU, int cellsV, int octaves, int seed)
        {
            float sum = 0f;
            float amplitude = 0.5f;
            float total = 0f;
            for (int octave = 0; octave < octaves; octave++)
            {
                int cu = cellsU << octave;
                int cv = cellsV << octave;
                sum += Noise(u * cu, v * cv, cu, cv, seed + octave * 17) * amplitude;
                total += amplitude;
                amplitude *= 0.5f;
            }
            return sum / total;
        }

        /// <summary>
        /// Each channel is clamped to [0,1] before being scaled to a byte, so brightened shades
        /// such as ×1.25 saturate at 255 instead of wrapping. Alpha is opaque.
        /// </summary>
        private static Color32 C(float r, float g, float b)
        {
            return new Color32((byte)(Mathf.Clamp01(r) * 255f), (byte)(Mathf.Clamp01(g) * 255f), (byte)(Mathf.Clamp01(b) * 255f), 255);
        }

        /// <summary>
        /// Wraps any index into [0, N), e.g. W(−1) is 511 and W(512) is 0, which lets grooves,
        /// rivets and scratches cross the tile edges seamlessly.
        /// </summary>
        private static int W(int i)
        {
            return (i % N + N) % N;
        }

        /// <summary>
        /// Builds skin panels. rowStarts splits the tile into four horizontal bands, and each band
        /// has its own staggered seam positions so seams do not line up between rows. Grooves and
        /// rivets are drawn into separate masks first, then combined with noise into colour and
        /// height.
        /// </summary>
        private static void PaintPanels(Color32[] col, float[] h)
        {
            int[] rowStarts = { 0, 141, 256, 410 };
            int[][] seams =
            {
                new[] { 0, 115, 268, 371 },
                new[] { 60, 190, 330, 460 },
                new[] { 20, 160, 300, 420 },
                new[] { 90, 230, 350, 480 },
            };
            float[] grooves = new float[N * N];
            float[] rivets = new float[N * N];
            for (int band = 0; band < rowStarts.Length; band++)
            {
                int top = rowStarts[band];
                int bottom = band + 1 < rowStarts.Length ? rowStarts[band + 1] : N;
                for (int x = 0; x < N; x++)
                {
                    // Each groove is two pixels wide, full weight on the line and half weight on
                    // the next, which softens one edge.
                    grooves[top * N + x] = 1f;
                    grooves[W(top + 1) * N + x] = 0.5f;
                }
                foreach (int seam in seams[band])
                {
                    for (int y = top; y < bottom; y++)
                    {
                        grooves[y * N + W(seam)] = 1f;
                        grooves[y * N + W(seam + 1)] = 0.5f;
                    }
                }
                // Rivet lines run every 11 pixels along the row, one 5 pixels above the row groove
                // and one 6 pixels below it.
                for (int x = 4; x < N; x += 11)
                {
                    foreach (int offset in new[] { -5, 6 })
                    {
                        Dot(rivets, x, W(top + offset), 1.4f);
                    }
                }
                foreach (int seam in seams[band])
                {
                    // Seam rivets start 6 pixels into the band and stop 4 short of its end, so
                    // they stay clear of the horizontal grooves.
                    for (int y = top + 6; y < bottom - 4; y += 11)
                    {
                        foreach (int offset in new[] { -5, 6 })
                        {
                            Dot(rivets, W(seam + offset), y, 1.4f);
                        }
                    }
                }
            }

            // Small access hatches with a rivet in each corner.
            var rng = new System.Random(31);
            // The fixed seed makes the hatch layout identical every time. Widths fall in 26–65
            // pixels and heights in 20–53, and outlines wrap across tile edges.
            for (int i = 0; i < 7; i++)
            {
                int px = rng.Next(N);
                int py = rng.Next(N);
                int width = 26 + rng.Next(40);
                int height = 20 + rng.Next(34);
                for (int dx = 0; dx <= width; dx++)
                {
                    grooves[W(py) * N + W(px + dx)] = 0.8f;
                    grooves[W(py + height) * N + W(px + dx)] = 0.8f;
                }
                for (int dy = 0; dy <= height; dy++)
                {
                    grooves[W(py + dy) * N + W(px)] = 0.8f;
                    grooves[W(py + dy) * N + W(px + width)] = 0.8f;
                }
                // Corner rivets sit 3 pixels inside each hatch corner and use a slightly larger
                // radius than the seam rivets.
                foreach (var (cx, cy) in new[] { (3, 3), (width - 3, 3), (3, height - 3), (width - 3, height - 3) })
                {
                    Dot(rivets, W(px + cx), W(py + cy), 1.7f);
                }
            }

            for (int y = 0; y < N; y++)
            {
                // Sampling at pixel centres keeps u and v strictly inside (0,1), so the periodic
                // noise joins at the edges.
                float v = (y + 0.5f) / N;
                for (int x = 0; x < N; x++)
                {
                    float u = (x + 0.5f) / N;
                    int idx = y * N + x;
                    float broad = Fbm(u, v, 4, 4, 4, 3);
                    float grain = Hash(x, y, 9) - 0.5f;
                    float streak = Noise(u * 96f, v * 3f, 96, 3, 21);
                    // The tint steps in 64×128 pixel blocks, which divide N evenly, so the pattern
                    // still repeats.
                    float tint = (Hash(x / 64, y / 128, 44) - 0.5f) * 0.05f;
                    // Base grey 0.93 is shifted by large-scale variation (±0.06), per-pixel grain
                    // (±0.015) and block tint (±0.025). It is then darkened by streak noise that
                    // varies quickly across x and slowly down y.
                    float shade = 0.93f + (broad - 0.5f) * 0.12f + grain * 0.03f + tint - streak * 0.07f;
                    float groove = grooves[idx];
                    if (groove > 0f)
                    {
                        // A full groove multiplies the shade by 0.66 and a half groove by 0.83.
                        shade *= 1f - 0.34f * groove;
                    }
                    float rivet = rivets[idx];
                    if (rivet > 0f)
                    {
                        // Rivets scale the shade from 0.92 at their rim to 1.02 at their peak.
                        shade *= 0.92f + rivet * 0.1f;
                    }
                    // Sparse high-frequency patches above 0.83 are brightened by 12%.
                    if (Fbm(u, v, 32, 32, 2, 77) > 0.83f)
                    {
                        shade *= 1.12f;
                    }
                    col[idx] = C(shade, shade, shade * 1.01f);
                    // Height sinks at grooves, rises at rivets and carries a little broad noise,
                    // so the normal map shows recessed seams and domed rivets.
                    h[idx] = -groove + rivet * 0.8f + (broad - 0.5f) * 0.15f;
                }
            }
        }

        // Stamps a hemispherical bump of radius r into buf (keeps the higher value).
        private static void Dot(float[] buf, int cx, int cy, float r)
        {
            // For r 1.4 the reach is 2, giving a 5×5 window. The centre gets 1, and a pixel one
            // step away gets sqrt(1 − (1/1.4)²) ≈ 0.70.
            int reach = Mathf.CeilToInt(r);
            for (int dy = -reach; dy <= reach; dy++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    if (!(dist > r))
                    {
                        int idx = W(cy + dy) * N + W(cx + dx);
                        // Taking the maximum keeps overlapping rivets from stacking above 1.
                        buf[idx] = Mathf.Max(buf[idx], Mathf.Sqrt(1f - dist / r * (dist / r)));
                    }
                }
            }
        }

        private static void PaintWorn(Color32[] col, float[] h)
        {
            float[] scratches = new float[N * N];
            var rng = new System.Random(77);
            for (int i = 0; i < 140; i++)
            {
                float sx = rng.Next(N);
                float sy = rng.Next(N);
                float angle = (float)(rng.NextDouble() * Math.PI * 2d);
                float length = 10 + rng.Next(70);
                for (int step = 0; step < length; step++)
                {
                    // Steps are rounded to the nearest pixel and wrapped, so scratches near an
                    // edge continue on the opposite side.
                    int idx = W(Mathf.RoundToInt(sy + Mathf.Sin(angle) * step)) * N + W(Mathf.RoundToInt(sx + Mathf.Cos(angle) * step));
                    if (rng.NextDouble() < 0.8)
                    {
                        scratches[idx] = 1f;
                    }
                }
            }
            for (int y = 0; y < N; y++)
            {
                float v = (y + 0.5f) / N;
                for (int x = 0; x < N; x++)
                {
                    float u = (x + 0.5f) / N;
                    int idx = y * N + x;
                    float broad = Fbm(u, v, 3, 3, 5, 5);
                    float grain = Hash(x, y, 2) - 0.5f;
                    float dents = Fbm(u, v, 6, 6, 2, 61);
                    float shade = 0.92f + (broad - 0.5f) * 0.18f + grain * 0.04f;
                    // Where the patch noise exceeds 0.8 the paint counts as chipped and brightens
                    // by 25%; C clamps any overflow.
                    bool chipped = Fbm(u, v, 24, 24, 3, 13) > 0.8f;
                    if (chipped)
                    {
                        shade *= 1.25f;
                    }
                    if (scratches[idx] > 0f)
                    {
                        shade *= 1.18f;
                    }
                    col[idx] = C(shade, shade, shade);
                    // Dents give ±0.3 of relief, while scratches cut 0.5 and chips 0.35 below it.
                    h[idx] = (dents - 0.5f) * 0.6f - scratches[idx] * 0.5f - (chipped ? 0.35f : 0f);
                }
            }
        }

        /// <summary>
        /// Carbon weave. The tile is cut into 8-pixel cells in a checkerboard of alternating
        /// orientation. N/8 is 64, an even count, so the checkerboard repeats cleanly.
        /// </summary>
        private static void PaintCarbon(Color32[] col, float[] h)
        {
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    int cellX = x / 8;
                    int cellY = y / 8;
                    // + binds tighter than &, so this tests whether cellX + cellY is even.
                    bool horizontal = (cellX + cellY & 1) == 0;
                    float fu = (x % 8 + 0.5f) / 8f;
                    float fv = (y % 8 + 0.5f) / 8f;
                    // Each cell bulges as half a sine across its width, peaking at 1 in the
                    // middle. Horizontal cells bulge along y and the others along x.
                    float bulge = horizontal ? Mathf.Sin(fv * Mathf.PI) : Mathf.Sin(fu * Mathf.PI);
                    float light = 0.75f + 0.35f * bulge;
                    float grain = Hash(x, y, 4) - 0.5f;
                    // light ranges from 0.75 to 1.10. Horizontal cells get the larger 0.9 factor
                    // against 0.7, so the two weave directions read apart.
                    float shade = (horizontal ? 0.9f : 0.7f) * light + grain * 0.05f;
                    int idx = y * N + x;
                    col[idx] = C(shade, shade, shade);
                    h[idx] = bulge * 0.6f;
                }
            }
        }

        /// <summary>
        /// Builds a mipmapped RGBA32 texture. linear is true for normal maps so they skip sRGB
        /// decoding, and false for colour. Apply(true, false) regenerates mipmaps and keeps the
        /// pixels readable, and DontUnloadUnusedAsset stops unused-asset unloading from freeing the
        /// cached textures.
        /// </summary>
        internal static Texture2D Tex(Color32[] px, bool linear)
        {
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true, linear);
            tex.SetPixels32(new Il2CppStructArray<Color32>(px));
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 8;
            tex.Apply(true, false);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        /// <summary>
        /// Central differences over wrapped neighbours give the slope at each pixel, scaled by
        /// strength. The normal (−dx, −dy, 1) is normalised and packed from [−1,1] into bytes, so a
        /// flat height yields (127, 127, 255).
        /// </summary>
        internal static Texture2D NormalMap(float[] h, float strength)
        {
            Color32[] pixels = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float dx = (h[y * N + W(x + 1)] - h[y * N + W(x - 1)]) * strength;
                    float dy = (h[W(y + 1) * N + x] - h[W(y - 1) * N + x]) * strength;
                    Vector3 n = new Vector3(-dx, -dy, 1f).normalized;
                    pixels[y * N + x] = new Color32((byte)((n.x * 0.5f + 0.5f) * 255f), (byte)((n.y * 0.5f + 0.5f) * 255f), (byte)((n.z * 0.5f + 0.5f) * 255f), 255);
                }
            }
            return Tex(pixels, true);
        }
    }
}
