using System;
using UnityEngine;

namespace RadioStrike
{
    // Painted materials for the precision bomb on PC (on Lite, Bomb.Warmup paints plain colours).
    // Unlike Skin's tiling panels, these textures are laid out on the meshes' own UVs, so bands,
    // straps, seams and worn edges land where they belong on the model.
    internal static class BombSkin
    {
        private const int N = Skin.N;

        // The colours Bomb.Warmup paints on Lite, so both builds show the same bomb.
        private static readonly Color BodyPaint = new Color(0.4f, 0.42f, 0.38f);
        private static readonly Color FinPaint = new Color(0.3f, 0.31f, 0.3f);
        private static readonly Color Yellow = new Color(0.78f, 0.62f, 0.12f);
        private static readonly Color Strap = new Color(0.2f, 0.21f, 0.2f);
        private static readonly Color Bare = new Color(0.55f, 0.56f, 0.54f);

        // Body UVs (Bomb.BodyMesh): u round the body from the bottom, v from the tail (0) to the
        // nose (1). The end caps all sample v = 0.45, which stays plain paint.
        public static Material BodyMaterial()
        {
            return Make("RadioStrike_BombBody", 0.35f, 0.4f, (u, v) =>
            {
                // Suspension straps under Bomb's two lugs (at 0.36 and 0.6 of the length), as
                // wide as the lugs' 16 cm.
                bool strap = Mathf.Abs(v - 0.36f) < 0.013f || Mathf.Abs(v - 0.6f) < 0.013f;
                // Yellow bands just ahead of the tail joint and just behind the nose mark a live
                // filling.
                bool band = Mathf.Abs(v - 0.28f) < 0.01f || Mathf.Abs(v - 0.78f) < 0.01f;
                // The body is 2.5 m round and 6.2 m long, so 2.5 times the noise cells along v
                // keep the mottling round on the surface.
                var (c, h) = Worn(strap ? Strap : band ? Yellow : BodyPaint, u, v, 4, 10);
                if (strap)
                {
                    h += 0.6f;
                }
                // Seams where the tail cone (0.26) and the nose (0.8) join the body, where
                // Bomb.Profile changes shape.
                if (Mathf.Abs(v - 0.26f) < 1.5f / N || Mathf.Abs(v - 0.8f) < 1.5f / N)
                {
                    c *= 0.6f;
                    h = -1f;
                }
                return (c, h);
            });
        }

        // Fin UVs (Bomb.FinMesh): u along the chord from the trailing root corner (0) to the
        // leading one (1), v from the root (0) to the tip (1); the edge faces sample the root strip.
        public static Material PartMaterial()
        {
            return Make("RadioStrike_BombFin", 0.4f, 0.6f, (u, v) =>
            {
                // The fin is 0.8 m in chord and 0.23 m in span: 7 by 2 cells keep the noise round.
                var (c, h) = Worn(FinPaint, u, v, 7, 2);
                // Metres to the nearest outer edge: the leading edge sweeps from u = 1 to 0.73 and
                // the trailing edge from 0 to 0.115 between root and tip.
                float edge = Mathf.Min(Mathf.Min(1f - 0.269f * v - u, u - 0.115f * v) * 0.806f, (1f - v) * 0.232f);
                // The paint wears through on the outer 1.5 cm, where handling and airflow rub it.
                if (edge < 0.015f)
                {
                    c = Bare * (0.9f + 0.1f * Skin.Fbm(u, v, 56, 16, 2, 5));
                    h -= 0.3f;
                }
                return (c, h);
            });
        }

        // Weathered paint: broad mottling and fine grain shade the colour, and chips go down to
        // bare metal. Returns the colour and the height for the normal map.
        private static (Color, float) Worn(Color paint, float u, float v, int cellsU, int cellsV)
        {
            float broad = Skin.Fbm(u, v, cellsU, cellsV, 4, 3);
            float grain = Skin.Fbm(u, v, cellsU * 32, cellsV * 32, 1, 9);
            if (Skin.Fbm(u, v, cellsU * 6, cellsV * 6, 3, 13) > 0.8f)
            {
                // A chip sits a little below the paint around it.
                return (Bare * (0.9f + grain * 0.1f), -0.35f);
            }
            return (paint * (0.9f + (broad - 0.5f) * 0.16f + grain * 0.06f), (broad - 0.5f) * 0.2f);
        }

        private static Material Make(string name, float smooth, float metal, Func<float, float, (Color, float)> paint)
        {
            // Missile.Paint is the lit base; white, since the colour is in the texture. It is null
            // without a lit shader, and Bomb then paints its gunmetal instead.
            Material mat = Missile.Paint(Color.white, smooth, metal, Color.black);
            if (mat == null)
            {
                return null;
            }
            mat.name = name;
            var col = new Color32[N * N];
            var height = new float[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    var (c, h) = paint((x + 0.5f) / N, (y + 0.5f) / N);
                    // Shading scales alpha too; it is set back to opaque.
                    c.a = 1f;
                    col[y * N + x] = c;
                    height[y * N + x] = h;
                }
            }
            Texture2D albedo = Skin.Tex(col, false);
            Texture2D normal = Skin.NormalMap(height, 1.2f);
            // The URP and built-in property names, as in Skin.Apply; the UVs already span the
            // mesh, so the texture scale stays 1.
            foreach (string prop in new[] { "_BaseMap", "_MainTex" })
            {
                if (mat.HasProperty(prop))
                {
                    mat.SetTexture(prop, albedo);
                }
            }
            foreach (string prop in new[] { "_BumpMap", "_NormalMap" })
            {
                if (mat.HasProperty(prop))
                {
                    mat.SetTexture(prop, normal);
                }
            }
            // Without the keyword the shader variant never samples the normal map.
            mat.EnableKeyword("_NORMALMAP");
            mat.EnableKeyword("_NORMAL_MAP");
            return mat;
        }
    }
}
