/*
 * Builds fighter aircraft at runtime and returns a Parts record holding the root object,
 * afterburner transforms, exhaust light, length and span. Build takes a per-kind Spec from For and
 * turns its body profile and panel outlines into meshes: Lathe makes revolved rings and Plate
 * makes flat double-sided panels. It caches those meshes and the painted materials per kind in
 * static dictionaries, assembles child objects through Part and Box, and finishes with AddDetails.
 * BuildF16 instead loads a prebuilt model through ModelKit.Build, can swap in tinted material
 * copies cached per source material, and adds its own afterburner and glow. Every cache is static,
 * so all fighters share it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RadioStrike
{
    // Ring-extruded fighters: lathed bodies and nozzles plus flat plates for wings, tailplanes
    // and fins, painted with the missile materials.
    internal static class FighterModel
    {
        /// <summary>
        /// Per-kind meshes built once in Build; entries 2 and 4 may be null.
        /// </summary>
        private static readonly Dictionary<Kind, Mesh[]> MeshCache = new();
        /// <summary>
        /// Main and dark painted materials per kind, at index 0 and 1; Build repaints both when
        /// index 0 reads as null.
        /// </summary>
        private static readonly Dictionary<Kind, Material[]> MatCache = new();
        /// <summary>
        /// Radome meshes per kind, filled lazily in AddDetails because each one follows that kind's
        /// nose profile.
        /// </summary>
        private static readonly Dictionary<Kind, Mesh> RadomeCache = new();
        /// <summary>
        /// Detail plates keyed by kind name plus a suffix (LERX, camo patches), filled through
        /// Cached.
        /// </summary>
        private static readonly Dictionary<string, Mesh> PlateCache = new();
        /// <summary>
        /// Enemy-tinted material copies keyed by the native pointer of the source material, so
        /// every renderer sharing one source material gets the same copy.
        /// </summary>
        private static readonly Dictionary<IntPtr, Material> EnemyMats = new();
        /// <summary>
        /// Segments around every lathed ring; Lathe emits Sides + 1 vertices per ring because the
        /// seam vertex is repeated.
        /// </summary>
        private const int Sides = 18;
        /// <summary>
        /// Meshes shared by all kinds, created on first use and rebuilt if they compare equal to
        /// null.
        /// </summary>
        private static Mesh _canopy, _nozzle, _flame;
        private static Material _glass, _metal;

        /// <summary>
        /// Returns a fresh Spec on every call. Raptor, and any value not listed, takes the default
        /// arm. Wing outlines must list the root trailing-edge point and then the root leading-edge
        /// point first, since WingAt reads w[0] and w[1] as the root.
        /// </summary>
        private static Spec For(Kind k) => k switch
        {
            Kind.Lightning => new Spec
            {
                Len = 15.7f, Rad = 1.0f, NoseStart = 0.72f, NoseSharp = 0.65f,
                Wing = new[] { V(1.0f, 0.25f), V(1.0f, 0.56f), V(5.4f, 0.36f), V(5.4f, 0.27f) },
                Stab = new[] { V(1.0f, 0.0f), V(1.0f, 0.17f), V(3.4f, 0.08f), V(3.4f, 0.02f) },
                Fin = new[] { V(0f, 0.08f), V(0f, 0.27f), V(2.5f, 0.14f), V(2.5f, 0.07f) },
                FinX = 1.25f, FinCant = 24f, Engines = 1, EngineX = 0f, NozzleR = 0.62f,
                Main = new Color(0.4f, 0.42f, 0.44f),
                Dark = new Color(0.3f, 0.31f, 0.33f)
            },
            Kind.Flanker => new Spec
            {
                Len = 22.0f, Rad = 0.8f, NoseStart = 0.74f, NoseSharp = 0.8f, FlatY = 0.85f,
                Wing = new[] { V(1.5f, 0.18f), V(1.5f, 0.66f), V(2.2f, 0.52f), V(7.4f, 0.32f), V(7.4f, 0.24f) },
                Stab = new[] { V(2.2f, -0.02f), V(2.2f, 0.14f), V(4.7f, 0.05f), V(4.7f, -0.01f) },
                Fin = new[] { V(0f, 0.04f), V(0f, 0.25f), V(3.6f, 0.1f), V(3.6f, 0.04f) },
                FinX = 2.1f, FinCant = 0f, Engines = 2, EngineX = 1.35f, NozzleR = 0.55f, Nacelles = true,
                Main = new Color(0.48f, 0.53f, 0.58f),
                Dark = new Color(0.22f, 0.25f, 0.3f)
            },
            Kind.NextGen => new Spec
            {
                Len = 19.0f, Rad = 1.0f, NoseStart = 0.7f, NoseSharp = 0.7f, FlatY = 0.7f,
                Wing = new[] { V(1.0f, 0.06f), V(1.0f, 0.7f), V(8.0f, 0.18f), V(8.0f, 0.08f), V(4.2f, 0.13f) },
                Stab = null,
                Fin = new[] { V(0f, 0.1f), V(0f, 0.24f), V(1.9f, 0.15f), V(1.9f, 0.11f) },
                FinX = 2.3f, FinCant = 48f, Engines = 2, EngineX = 0.7f, NozzleR = 0.38f,
                Main = new Color(0.62f, 0.64f, 0.66f),
                Dark = new Color(0.45f, 0.47f, 0.5f)
            },
            _ => new Spec
            {
                Len = 19.0f, Rad = 0.95f, NoseStart = 0.72f, NoseSharp = 0.7f,
                Wing = new[] { V(1.0f, 0.22f), V(1.0f, 0.6f), V(6.8f, 0.32f), V(6.8f, 0.25f), V(3.0f, 0.2f) },
                Stab = new[] { V(1.1f, -0.01f), V(1.1f, 0.15f), V(3.7f, 0.06f), V(3.7f, 0.0f) },
                Fin = new[] { V(0f, 0.05f), V(0f, 0.25f), V(3.2f, 0.13f), V(3.2f, 0.06f) },
                FinX = 1.6f, FinCant = 28f, Engines = 2, EngineX = 0.75f, NozzleR = 0.48f,
                Main = new Color(0.52f, 0.54f, 0.56f),
                Dark = new Color(0.36f, 0.37f, 0.39f)
            },
        };

        // Panel outlines are (x = span offset from centerline, y = length fraction).
        private static Vector2 V(float x, float y) => new(x, y);

        // Revolution mesh. r(t) gives the radius at axial fraction t in [0,1]; capStart and capEnd
        // close the first and last ring with a disc.
        private static Mesh Lathe(Func<float, float> r, float from, float to, int rings, float length, bool capStart, bool capEnd)
        {
            List<Vector3> v = new();
            List<int> t = new();
            // Vertices are rings + 1 rings of Sides + 1 each, laid out ring by ring; ring ri
            // samples the profile at an evenly spaced fraction between from and to and sits at z =
            // fraction * length. Example: the fuselage with 40 rings gives 41 * 19 = 779 vertices
            // before caps.
            for (int ri = 0; ri <= rings; ri++)
            {
                float f = Mathf.Lerp(from, to, ri / (float)rings);
                float rr = r(f);
                for (int s = 0; s <= Sides; s++)
                {
                    // s runs to Sides inclusive so the last vertex repeats the first angle,
                    // closing the seam without wrapping indices.
                    float a = s / (float)Sides * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, f * length));
                }
            }
            int stride = Sides + 1;
            for (int ri = 0; ri < rings; ri++)
            {
                for (int s = 0; s < Sides; s++)
                {
                    // Each quad joins ring ri to ring ri + 1 at columns s and s + 1 and is split
                    // into two triangles with matching winding.
                    int a = ri * stride + s, b = a + 1, c = a + stride, d = c + 1;
                    t.Add(a);
                    t.Add(b);
                    t.Add(c);
                    t.Add(b);
                    t.Add(d);
                    t.Add(c);
                }
            }
            // Each cap gets a centre vertex plus its own copy of the rim ring rather than reusing
            // the side-wall vertices.
            foreach ((float f, bool atEnd) in new[] { (from, false), (to, true) })
            {
                if (atEnd ? !capEnd : !capStart) continue;
                int centre = v.Count;
                v.Add(new Vector3(0f, 0f, f * length));
                int rimNear = v.Count;
                float rr = r(f);
                for (int s = 0; s <= Sides; s++)
                {
                    float a = s / (float)Sides * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, f * length));
                }
                for (int s = 0; s < Sides; s++)
                {
                    // The start and end discs are wound in opposite directions so they face
                    // opposite ways along the axis.
                    if (atEnd) { t.Add(centre); t.Add(rimNear + s); t.Add(rimNear + s + 1); }
                    else { t.Add(centre); t.Add(rimNear + s + 1); t.Add(rimNear + s); }
                }
            }
            return Missile.Build(v, t, "RadioStrike_FighterPart");
        }

        // Flat swept surface facing either straight out (rudders) or up/down (wings): a planform
        // outline (x = span offset, y = length fraction), optionally mirrored across the centreline.
        private static Mesh Plate(Vector2[] outline, float len, float half, bool vertical, bool mirror)
        {
            List<Vector3> v = new();
            List<int> t = new();
            // Each surface is emitted for every mirror side, for both sheets at +half and -half,
            // and in both windings. A mirrored plate therefore holds eight copies of the outline,
            // and every sheet renders from either face.
            float[] sides = mirror ? new[] { 1f, -1f } : new[] { 1f };
            foreach (float s in sides)
                foreach (float h in new[] { half, -half })
                    foreach (bool flip in new[] { false, true })
                    {
                        int baseIdx = v.Count;
                        foreach (Vector2 p in outline)
                            v.Add(vertical ? new Vector3(h, p.x, p.y * len) : new Vector3(p.x * s, h, p.y * len));
                        // Triangle fan from the first outline point, giving outline.Length - 2
                        // triangles per copy, so the outline must be fan-able from that point.
                        // Example: a five-point wing, mirrored, gives 8 copies * 3 = 24 triangles.
                        for (int i = 1; i < outline.Length - 1; i++)
                        {
                            if (flip) { t.Add(baseIdx); t.Add(baseIdx + i + 1); t.Add(baseIdx + i); }
                            else { t.Add(baseIdx); t.Add(baseIdx + i); t.Add(baseIdx + i + 1); }
                        }
                    }
            return Missile.Build(v, t, "RadioStrike_FighterPlate");
        }

        /// <summary>
        /// Creates a named child with a mesh renderer. SetParent with worldPositionStays false
        /// keeps the child's identity local transform relative to parent. A null material leaves
        /// the renderer's default in place.
        /// </summary>
        private static GameObject Part(string name, Mesh mesh, Material mat, Transform parent)
        {
            GameObject g = new(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            r.shadowCastingMode = Perf.Shadows;
            return g;
        }

        private static Mesh Cached(string key, Func<Mesh> make)
        {
            // Rebuilds when the key is missing or the stored mesh compares equal to null, which is
            // how a destroyed Unity object reads.
            if (!PlateCache.TryGetValue(key, out Mesh m) || m == null) { m = make(); PlateCache[key] = m; }
            return m;
        }

        private static Mesh Cube()
        {
            // Borrows the built-in cube mesh from a temporary primitive; the primitive's
            // GameObject is destroyed while its shared mesh is kept in _cube.
            if (_cube != null) return _cube;
            GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = p.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(p);
            return _cube;
        }

        // A panel box is just a cube with non-uniform scale.
        private static GameObject Box(string name, Material mat, Transform parent, Vector3 pos, Vector3 size, Vector3 euler = default)
        {
            // The cube is unit-sized, so size gives the box's full extents in model units, and
            // rotation turns it about its centre.
            GameObject g = Part(name, Cube(), mat, parent);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.transform.localRotation = Quaternion.Euler(euler);
            return g;
        }

        private static Material _missileMat, _red, _green, _white, _black;
        private static Mesh _frame, _radome, _aam, _ring, _cube, _stinger;

        // Span offset and edge length fractions of a wing outline at span fraction s (0 = root, 1 = tip).
        private static void WingAt(Vector2[] w, float s, out float x, out float te, out float le)
        {
            // max is the outermost span offset, taken as the tip; te1 and le1 are the lowest and
            // highest length fractions among points at that offset.
            float max = 0f;
            foreach (Vector2 p in w) max = Mathf.Max(max, p.x);
            float te1 = float.MaxValue, le1 = float.MinValue;
            foreach (Vector2 p in w) if (Mathf.Approximately(p.x, max)) { te1 = Mathf.Min(te1, p.y); le1 = Mathf.Max(le1, p.y); }
            // Straight interpolation from root (w[0] trailing edge, w[1] leading edge) to tip, so
            // intermediate outline points such as a kink are ignored. Example with the default
            // wing at s = 0.5: x = Lerp(1, 6.8) = 3.9, te = Lerp(0.22, 0.25) = 0.235, le =
            // Lerp(0.6, 0.32) = 0.46.
            x = Mathf.Lerp(w[0].x, max, s);
            te = Mathf.Lerp(w[0].y, te1, s);
            le = Mathf.Lerp(w[1].y, le1, s);
        }

        private static void AddDetails(Spec sp, Kind kind, Transform model, Material main, Material dark)
        {
            float L = sp.Len, R = sp.Rad;
            // Shared detail materials and meshes are created once and reused by every kind.
            if (_missileMat == null)
            {
                _missileMat = Missile.Paint(new Color(0.80f, 0.81f, 0.80f), 0.5f, 0.3f, Color.black);
                Skin.Apply(_missileMat, Skin.Kind.Worn, 1.2f);
            }
            if (_black == null) _black = Missile.Paint(new Color(0.05f, 0.05f, 0.055f), 0.4f, 0.3f, Color.black);
            if (_red == null) _red = Fx.UnlitMaterial(new Color(1.0f, 0.12f, 0.08f));
            if (_green == null) _green = Fx.UnlitMaterial(new Color(0.15f, 1.0f, 0.30f));
            if (_white == null) _white = Fx.UnlitMaterial(new Color(1.0f, 1.0f, 1.0f));
            // Canopy frame hoop of radius 0.515, just beyond the canopy's 0.5 peak radius, and
            // 0.07 long.
            if (_frame == null) _frame = Lathe(t => 0.515f, 0f, 1f, 1, 0.07f, false, false);
            // Missile body with radius 0.09 and length 2.9, capped at its rear. The taper only
            // applies past t = 0.85. With six rings the samples there are t = 5/6 (full 0.09) and
            // t = 1, where the 0.02 floor gives 0.09 * sqrt(0.02) ≈ 0.013, so the last segment
            // forms the point.
            if (_aam == null) _aam = Lathe(t => t > 0.85f ? 0.09f * Mathf.Sqrt(Mathf.Max(0.02f, (1f - t) / 0.15f)) : 0.09f, 0f, 1f, 6, 2.9f, true, false);
            // The 1.06 radius is scaled by NozzleR later, so the ring sits just outside the
            // unit-radius nozzle.
            if (_ring == null) _ring = Lathe(t => 1.06f, 0f, 1f, 1, 0.30f, false, false);
            // Tail stinger tapering from 0.38 to 0.16 over 3.2, closed at its narrow end.
            if (_stinger == null) _stinger = Lathe(t => Mathf.Lerp(0.38f, 0.16f, t), 0f, 1f, 3, 3.2f, false, true);

            // Nose radome: a dark cap over the front half of the nose taper.
            if (!RadomeCache.TryGetValue(kind, out Mesh radome))
            {
                float ns = sp.NoseStart, sharp = sp.NoseSharp;
                // jut is halfway along the nose taper. Example for Lightning: NoseStart 0.72 gives
                // jut 0.86, so the radome spans z 13.5 to 15.7 of the 15.7 length.
                float jut = ns + (1f - ns) * 0.5f;
                radome = Lathe(t =>
                {
                    float k = (t - ns) / (1f - ns);
                    // Same profile as the fuselage nose in Build, enlarged by 0.4% so the cap sits
                    // just outside the body skin.
                    return R * 1.004f * Mathf.Pow(Mathf.Max(0f, 1f - k * k), sharp);
                }, jut, 1f, 10, L, false, false);
                RadomeCache[kind] = radome;
            }
            // Scaled exactly as the fuselage (wider on x, FlatY on y) so it stays on the flattened
            // body.
            Part("Radome", radome, dark, model).transform.localScale = new Vector3(
                kind == Kind.NextGen ? 1.25f : 1.1f, sp.FlatY, 1f);

            // This is a length along the body: L * (NoseStart - 0.08), the same spot the canopy
            // is placed in Build.
            float canopyZ = L * (sp.NoseStart - 0.08f);
            // Matches the canopy height used in Build; the three hoops sit 0.5, 1.4 and 2.4 along
            // the 3.2-long canopy.
            float canopyY = R * sp.FlatY * 0.72f;
            foreach (float f in new[] { 0.5f, 1.4f, 2.4f })
                Part("CanopyFrame", _frame, _black, model).transform.localPosition = new Vector3(0f, canopyY, canopyZ + f);

            foreach (float side in new[] { -1f, 1f })
            {
                // Intake panel + dark mouth directly ahead of each wing leading edge.
                if (sp.Nacelles)
                {
                    // The intake box spans z 0.43L to 0.61L below the body, and the mouth sits
                    // just ahead of its front face. Example for Flanker, L = 22: intake 9.46 to
                    // 13.42, mouth at 13.44.
                    Box("Intake", main, model,
                        new Vector3(sp.EngineX * side, -R * 0.75f, L * 0.52f),
                        new Vector3(1.0f, 0.75f, L * 0.18f));
                    Box("IntakeMouth", _black, model,
                        new Vector3(sp.EngineX * side, -R * 0.75f, L * 0.61f + 0.02f),
                        new Vector3(0.9f, 0.62f, 0.1f), new Vector3(-12f, 0f, 0f));
                    // Ventral fins sit outboard of the engines, rolled 15 degrees with opposite
                    // sign per side so the pair is mirror-symmetric.
                    Box("VentralFin", dark, model,
                        new Vector3(sp.EngineX * 1.25f * side, -R * 1.25f, L * 0.08f),
                        new Vector3(0.06f, 0.9f, 1.6f), new Vector3(0f, 0f, 15f * side));
                }
                else
                {
                    // For side intakes, shift is both the box width and part of the outward offset
                    // R * 1.05 + shift * 0.4, and it is narrower for NextGen. The box spans z 0.4L
                    // to 0.6L and is toed 4 degrees.
                    float shift = kind == Kind.NextGen ? 0.55f : 0.7f;
                    Box("Intake", main, model,
                        new Vector3((R * 1.05f + shift * 0.4f) * side, -R * 0.1f, L * 0.50f),
                        new Vector3(shift, R * 0.95f, L * 0.20f), new Vector3(0f, -4f * side, 0f));
                    // Inlet mouth: thin dark panel tilted into the stream, sitting on the nacelle face.
                    Box("IntakeMouth", _black, model,
                        new Vector3((R * 1.05f + shift * 0.4f) * side, -R * 0.1f, L * 0.60f + 0.03f),
                        new Vector3(shift * 0.85f, R * 0.85f, 0.12f), new Vector3(0f, -25f * side, 0f));
                }

                // LERX: a thin flat flap from the body side to each wing leading-edge root.
                Vector2 rootLE = sp.Wing[1];
                // The LERX triangle runs from R * 0.9 at the body side to 0.9 beyond the wing's
                // root leading-edge offset, and reaches 0.14 of the length ahead of the root
                // leading edge. It is built once per kind for the positive side; the lambda only
                // runs on a cache miss.
                Mesh lerx = Cached(kind + "_lerx", () => Plate(new[] {
                    new Vector2(R * 0.9f, rootLE.y - 0.02f), new Vector2(R * 0.9f, rootLE.y + 0.14f),
                    new Vector2(rootLE.x + 0.9f, rootLE.y - 0.02f)
                }, L, 0.05f, false, false));
                GameObject lerxGo = Part("LERX", lerx, main, model);
                // The negative side reuses the same mesh mirrored by scale. The flipped winding
                // still renders because Plate emits both windings.
                if (side < 0) lerxGo.transform.localScale = new Vector3(-1, 1, 1);

                // Camouflage patches: small off-colour plates on the wing skin, so the panel
                // reads as a pattern rather than one slab of colour at distance.
                for (int panel = 0; panel < 2; panel++)
                {
                    // Patch 0 covers span 0.15 to 0.45 and chord 0.25 to 0.65; patch 1 covers span
                    // 0.53 to 0.83 and chord 0.40 to 0.80, with chord measured from trailing to
                    // leading edge. The outboard corners are pulled in (c1 - 0.1, c0 + 0.05) so
                    // each patch narrows toward the tip.
                    float s0 = 0.15f + panel * 0.38f, s1 = s0 + 0.3f;
                    float c0 = 0.25f + panel * 0.15f, c1 = c0 + 0.4f;
                    WingAt(sp.Wing, s0, out float x0, out float te0, out float le0);
                    WingAt(sp.Wing, s1, out float x1, out float te1, out float le1);
                    // A sheet offset of 0.074 is just past the wing's 0.07, so the patches lie on
                    // top of and under the wing skin.
                    Mesh patch = Cached(kind + "_camo" + panel, () => Plate(new[] {
                        new Vector2(x0, Mathf.Lerp(te0, le0, c0)), new Vector2(x0, Mathf.Lerp(te0, le0, c1)),
                        new Vector2(x1, Mathf.Lerp(te1, le1, c1 - 0.1f)), new Vector2(x1, Mathf.Lerp(te1, le1, c0 + 0.05f))
                    }, L, 0.074f, false, false));
                    GameObject pg = Part("CamoPatch", patch, dark, model);
                    if (side < 0) pg.transform.localScale = new Vector3(-1, 1, 1);
                }

                // Two pylons with missiles per wing.
                foreach (float frac in new[] { 0.42f, 0.72f })
                {
                    WingAt(sp.Wing, frac, out float hx, out float hte, out float hle);
                    // The hardpoint sits 35% of the way from trailing to leading edge. Example for
                    // the default wing at 0.42 span: x 3.44, te 0.233, le 0.482, so hz = 0.320 *
                    // 19 ≈ 6.08.
                    float hz = Mathf.Lerp(hte, hle, 0.35f) * L;
                    // The pylon is centred 0.9 ahead of hz and 1.2 long, so it spans hz + 0.3 to
                    // hz + 1.5. It sits over the missile, which runs from hz to hz + 2.9 at y
                    // -0.45.
                    Box("Pylon", dark, model,
                        new Vector3(hx * side, -0.22f, hz + 0.9f), new Vector3(0.08f, 0.30f, 1.2f));
                    Part("Missile", _aam, _missileMat, model).transform.localPosition = new Vector3(hx * side, -0.45f, hz);
                }

                WingAt(sp.Wing, 1f, out float tipX, out float tipTE, out float tipLE);
                // Wing-tip light at 60% of the tip chord: red on the negative-x side, green on the
                // positive.
                Box("NavLight", side < 0 ? _red : _green, model,
                    new Vector3(tipX * side, 0.05f, Mathf.Lerp(tipTE, tipLE, 0.6f) * L), Vector3.one * 0.16f);
            }

            // Dark gun port on the fuselage side.
            Box("GunPort", _black, model,
                new Vector3(R * 0.85f, R * 0.35f, L * 0.66f), new Vector3(0.12f, 0.18f, 0.7f));

            // Anti-collision strobe atop the fuselage.
            Box("Strobe", _white, model,
                new Vector3(0f, R * sp.FlatY + 0.05f, L * 0.38f), Vector3.one * 0.12f);

            for (int i = 0; i < sp.Engines; i++)
            {
                // One engine sits on the centreline. With two, the first takes -EngineX and the
                // second +EngineX, the same placement Build uses for nozzles.
                float ex = sp.Engines == 1 ? 0f : (i == 0 ? -sp.EngineX : sp.EngineX);
                GameObject ring = Part("NozzleRing", _ring, dark, model);
                // The ring spans z -0.75 to -0.45, overlapping the rear of the nozzle that Build
                // places at -0.55, and drops with the nacelles.
                ring.transform.localPosition = new Vector3(ex, sp.Nacelles ? -R * 0.3f : 0f, -0.75f);
                ring.transform.localScale = new Vector3(sp.NozzleR, sp.NozzleR, 1f);
            }

            if (sp.Nacelles)
            {
                // Turned 180 degrees about y, the stinger extends backwards from z -0.2 to about
                // -3.4, between the nacelles.
                GameObject stinger = Part("Stinger", _stinger, dark, model);
                stinger.transform.localPosition = new Vector3(0f, 0f, -0.2f);
                stinger.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
        }

        /// <summary>
        /// Result of both builders. Root is the object to place, Flames holds one afterburner
        /// transform per engine (one in total for BuildF16), and Glow is the exhaust point light.
        /// Length and Span are in model units, with Span the full tip-to-tip width.
        /// </summary>
        public sealed class Parts
        {
            public GameObject Root;
            public List<Transform> Flames = new();
            public Light Glow;
            public float Length;
            public float Span;
        }

        /// <summary>
        /// Geometry and colour for one kind, in model units. NoseStart is the length fraction where
        /// the nose taper begins and NoseSharp its exponent. A null Stab means no tailplanes. FinX
        /// is each fin's lateral offset and FinCant its tilt in degrees, and FlatY squashes the
        /// body vertically.
        /// </summary>
        private sealed class Spec
        {
            public float Len;
            public float Rad;
            public float NoseStart;
            public float NoseSharp;
            public Vector2[] Wing;
            public Vector2[] Stab;
            public Vector2[] Fin;
            public float FinX;
            public float FinCant;
            public int Engines;
            public float EngineX;
            public float NozzleR;
            public bool Nacelles;
            public Color Main;
            public Color Dark;
            /// <summary>
            /// Vertical squash used by the specs that don't set FlatY (Lightning and the default
            /// arm).
            /// </summary>
            public float FlatY = 0.82f;
        }

        public enum Kind
        {
            Raptor,
            Lightning,
            Flanker,
            NextGen,
        }

        // Loads the F-16 model; returns null when it cannot be built.
        public static Parts BuildF16(bool enemy)
        {
            // Afterburner cone with radius 1 at its base, tapering to a point over length 1 and
            // open at both ends; Build uses the same field.
            if (_flame == null) _flame = Lathe(t => 1f - t, 0f, 1f, 6, 1f, false, false);
            GameObject root = new("RadioStrike_Fighter_F16");
            bool ok;
            try
            {
                var frame = new GameObject("Model").transform;
                frame.SetParent(root.transform, false);
                // The prebuilt model goes under a Model child of the root, and a false result or
                // any exception counts as failure.
                ok = ModelKit.Build("f16", frame, null);
            }
            catch
            {
                ok = false;
            }
            // Failure destroys the partly built root before returning.
            if (!ok)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Shadow mode is set on every renderer, including inactive ones, before the enemy
                // check, so friendly builds get it too.
                mr.shadowCastingMode = Perf.Shadows;
                if (!enemy) continue;
                // Enemies get a tinted copy of each shared material.
                try
                {
                    // Errors while tinting are swallowed, leaving that renderer on the material it
                    // already had.
                    Material mat = mr.sharedMaterial;
                    if (mat == null) continue;
                    // Keyed by the interop object's native pointer, so the key follows the native
                    // material rather than whichever wrapper object returned it.
                    IntPtr key = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)mat).Pointer;
                    // One tinted copy per distinct material, cached for reuse.
                    if (!EnemyMats.TryGetValue(key, out Material tinted) || tinted == null)
                    {
                        // DontUnloadUnusedAsset keeps the copy alive when Unity unloads unused
                        // assets, so the cache entry stays usable; an entry that reads as null is
                        // recreated.
                        tinted = new Material(mat) { name = mat.name + "_Aggressor", hideFlags = HideFlags.DontUnloadUnusedAsset };
                        Color tint = new(0.58f, 0.62f, 0.70f, 1f);
                        // The tint multiplies whichever colour properties exist. Example: a white
                        // base (1, 1, 1) becomes (0.58, 0.62, 0.70).
                        if (tinted.HasProperty("_BaseColor")) tinted.SetColor("_BaseColor", tinted.GetColor("_BaseColor") * tint);
                        if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", tinted.GetColor("_Color") * tint);
                        EnemyMats[key] = tinted;
                    }
                    mr.sharedMaterial = tinted;
                }
                catch
                {
                }
            }
            // Length and span are fixed values for this model rather than measured, and unlike in
            // Build the root is not re-centred.
            Parts o = new() { Root = root, Length = 15.06f, Span = 9.96f };
            Vector3 exhaust = new(0f, -1.14f, -7.1f);
            GameObject fl = Part("Afterburner", _flame, Fx.UnlitMaterial(new Color(1f, 0.60f, 0.22f)), root.transform);
            fl.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fl.transform.localPosition = exhaust;
            // Turned 180 degrees about y, the cone extends backwards from the exhaust point, 2.2
            // long with radius 0.42.
            fl.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            fl.transform.localScale = new Vector3(0.42f, 0.42f, 2.2f);
            // The core is a child of the flame, so its scale is relative: radius 0.42 * 0.6 ≈ 0.25
            // and length 2.2 * 0.5 = 1.1.
            GameObject cr = Part("Core", _flame, Fx.UnlitMaterial(new Color(1f, 0.93f, 0.78f)), fl.transform);
            cr.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cr.transform.localScale = new Vector3(0.6f, 0.6f, 0.5f);
            o.Flames.Add(fl.transform);
            GameObject gl = new("Glow");
            gl.transform.SetParent(root.transform, false);
            // The glow sits 2 units behind the exhaust.
            gl.transform.localPosition = exhaust + new Vector3(0f, 0f, -2f);
            Light light = gl.AddComponent<Light>();
            // In lite mode the light is still created and returned, but left disabled.
            if (Perf.Lite) light.enabled = false;
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.3f);
            light.range = 16f;
            light.intensity = 4f;
            light.shadows = LightShadows.None;
            o.Glow = light;
            return o;
        }

        public static Parts Build(Kind kind)
        {
            // A new Spec is made on every call; only meshes and materials are cached.
            Spec sp = For(kind);
            if (!MeshCache.TryGetValue(kind, out Mesh[] m))
            {
                float len = sp.Len, R = sp.Rad, ns = sp.NoseStart, sharp = sp.NoseSharp;
                // Fuselage radius by length fraction t (0 = tail, 1 = nose). It widens from 0.7R
                // to 0.85R over the first 6% and reaches R by 18%. It stays at R until NoseStart,
                // then follows R * (1 - k^2)^NoseSharp to zero at the nose. Example for Lightning
                // at t = 0.86: k = 0.5 and 0.75^0.65 ≈ 0.83, so the radius is ≈ 0.83R.
                Func<float, float> body = t =>
                {
                    if (t < 0.06f) return R * Mathf.Lerp(0.7f, 0.85f, t / 0.06f);
                    if (t < 0.18f) return R * Mathf.Lerp(0.85f, 1f, (t - 0.06f) / 0.12f);
                    if (t < ns) return R;
                    float k = (t - ns) / (1f - ns);
                    return R * Mathf.Pow(Mathf.Max(0f, 1f - k * k), sharp);
                };
                // The index order is fixed and used below: 0 fuselage (lathed from 4% of the
                // length, uncapped), 1 mirrored wings, 2 tailplanes or null, 3 a single fin reused
                // on both sides, 4 nacelle or null. The nacelle is half the body length, NozzleR *
                // 1.1 over its first 10% and 1.25 after, narrowing to 60% over its last 20%, and
                // is closed there.
                m = new[] {
                    Lathe(body, 0.04f, 1f, 40, len, false, false),
                    Plate(sp.Wing, len, 0.07f, false, true),
                    sp.Stab != null ? Plate(sp.Stab, len, 0.045f, false, true) : null,
                    Plate(sp.Fin, len, 0.05f, true, false),
                    sp.Nacelles
                        ? Lathe(t => sp.NozzleR * (t < 0.1f ? 1.1f : 1.25f) * (t > 0.8f ? Mathf.Lerp(1f, 0.6f, (t - 0.8f) / 0.2f) : 1f),
                            0f, 1f, 8, len * 0.5f, false, true)
                        : null
                };
                MeshCache[kind] = m;
            }
            // Rebuilt when index 0 compares equal to null; both materials get the same panel skin.
            if (!MatCache.TryGetValue(kind, out Material[] mt) || mt[0] == null)
            {
                mt = new[] {
                    Missile.Paint(sp.Main, 0.45f, 0.4f, Color.black),
                    Missile.Paint(sp.Dark, 0.45f, 0.4f, Color.black)
                };
                Skin.Apply(mt[0], Skin.Kind.Panels, 4f);
                Skin.Apply(mt[1], Skin.Kind.Panels, 4f);
                MatCache[kind] = mt;
            }

            if (_canopy == null) _canopy = Lathe(t => { float x = (t - 0.5f) * 2f; return 0.5f * Mathf.Sqrt(Mathf.Max(0f, 1f - x * x)); }, 0f, 1f, 14, 3.2f, false, false);
            if (_nozzle == null) _nozzle = Lathe(t => 1f, 0f, 1f, 1, 0.9f, true, false);
            if (_flame == null) _flame = Lathe(t => 1f - t, 0f, 1f, 6, 1f, false, false);
            if (_glass == null) _glass = Missile.Paint(new Color(0.15f, 0.11f, 0.05f), 0.98f, 0.7f, Color.black);
            if (_metal == null) _metal = Missile.Paint(new Color(0.20f, 0.19f, 0.18f), 0.7f, 0.9f, new Color(0.45f, 0.16f, 0.05f));

            // Nothing is assembled if the main material is still null after painting.
            if (mt[0] == null) return null;

            Parts o = new() { Length = sp.Len };
            // Span is twice the outermost wing offset, e.g. 2 * 6.8 = 13.6 for the default wing.
            foreach (Vector2 w in sp.Wing) o.Span = Mathf.Max(o.Span, w.x * 2f);
            GameObject root = new("RadioStrike_Fighter_" + kind);
            Transform model = new GameObject("Model").transform;
            model.SetParent(root.transform, false);
            // Body z runs from 0 to Len inside Model, so this offset puts the root at mid-length.
            model.localPosition = new Vector3(0f, 0f, -sp.Len * 0.5f);
            o.Root = root;

            // Widened by 1.25 for NextGen or 1.1 otherwise and flattened by FlatY; the radome in
            // AddDetails copies this scale.
            Part("Fuselage", m[0], mt[0], model).transform.localScale =
                new Vector3(kind == Kind.NextGen ? 1.25f : 1.1f, sp.FlatY, 1f);
            Part("Wings", m[1], mt[0], model);
            if (m[2] != null) Part("Tailplanes", m[2], mt[1], model);
            foreach (float side in new[] { -1f, 1f })
            {
                // The fin mesh has its span on y, so rolling by -FinCant * side tips each fin's
                // top outward toward its own side. Example: NextGen's 48 degrees leans both fins
                // well out, while Flanker's 0 keeps them upright.
                GameObject fin = Part("Fin", m[3], mt[1], model);
                fin.transform.localPosition = new Vector3(sp.FinX * side, sp.Rad * 0.35f, 0f);
                fin.transform.localRotation = Quaternion.Euler(0f, 0f, -sp.FinCant * side);
            }

            // The canopy starts 8% of the length behind the start of the nose taper; AddDetails
            // places its frame hoops with the same formula.
            Part("Canopy", _canopy, _glass, model).transform.localPosition =
                new Vector3(0f, sp.Rad * sp.FlatY * 0.72f, sp.Len * (sp.NoseStart - 0.08f));

            for (int i = 0; i < sp.Engines; i++)
            {
                float ex = sp.Engines == 1 ? 0f : (i == 0 ? -sp.EngineX : sp.EngineX);
                if (sp.Nacelles)
                {
                    GameObject nacelle = Part("Nacelle", m[4], mt[1], model);
                    // Nacelles and nozzles drop by 0.3R below the body centreline when the spec
                    // has nacelles.
                    nacelle.transform.localPosition = new Vector3(ex, -sp.Rad * 0.3f, -0.4f);
                }
                GameObject nozzle = Part("Nozzle", _nozzle, _metal, model);
                // The unit cylinder, capped at its rear and scaled by NozzleR, runs from z -0.55
                // to 0.35.
                nozzle.transform.localPosition = new Vector3(ex, sp.Nacelles ? -sp.Rad * 0.3f : 0f, -0.55f);
                nozzle.transform.localScale = new Vector3(sp.NozzleR, sp.NozzleR, 1f);

                // Afterburner: elongated cone with a hot white core, shadows off.
                GameObject flame = Part("Afterburner", _flame, Fx.UnlitMaterial(new Color(1.0f, 0.6f, 0.22f)), model);
                flame.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The flame shares the nozzle's position and is reversed like the one in BuildF16.
                // Its radius is 0.85 of the nozzle's, so it fits inside.
                flame.transform.localPosition = nozzle.transform.localPosition;
                flame.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                flame.transform.localScale = new Vector3(sp.NozzleR * 0.85f, sp.NozzleR * 0.85f, 2.2f);
                GameObject core = Part("Core", _flame, Fx.UnlitMaterial(new Color(1.0f, 0.93f, 0.78f)), flame.transform);
                core.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                core.transform.localScale = new Vector3(0.6f, 0.6f, 0.5f);
                // One flame is recorded per engine, in engine order.
                o.Flames.Add(flame.transform);
            }

            // Details go on after the main parts and reuse this kind's main and dark materials.
            AddDetails(sp, kind, model, mt[0], mt[1]);

            GameObject glow = new("Glow");
            // The glow hangs under Model at z -2, 2 units behind the body's tail end.
            glow.transform.SetParent(model, false);
            glow.transform.localPosition = new Vector3(0f, 0f, -2f);
            Light lt = glow.AddComponent<Light>();
            if (Perf.Lite) lt.enabled = false;
            lt.type = LightType.Point;
            lt.color = new Color(1f, 0.6f, 0.3f);
            lt.range = 16f;
            lt.intensity = 4f;
            lt.shadows = LightShadows.None;
            o.Glow = lt;
            return o;
        }
    }
}
