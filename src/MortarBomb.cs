using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// Procedural mortar round: a lathed body, grooved bands, fuze and tail boom, four
    /// cruciform fins and four coloured charges at the base. The length runs along local +Z
    /// from the base (t = 0) to the nose (t = 1), so a velocity along local forward flies the
    /// round nose-first.
    /// </summary>
    internal static class MortarBomb
    {
        /// <summary>
        /// Length in metres along +Z; every t in 0..1 is scaled by it.
        /// </summary>
        const float Length = 0.62f;
        const float Radius = 0.05f;
        const int   Sides  = 24;

        static bool _skinned;
        static Mesh _body;
        static Mesh _bands;
        static Mesh _fuze;
        static Mesh _tail;
        static Mesh _fin;
        static Mesh _charge;
        static Material _olive;
        static Material _black;
        static Material _silver;
        static Material _grey;
        static Material _red;
        static Material _blue;

        // Radius at normalised length t.
        static float Profile(float t)
        {
            // Below t = 0.26 the profile is the thin boom; the tail mesh uses its own constant
            // radius instead.
            if (t < 0.26f) return Radius * 0.26f;          // tail boom
            if (t < 0.60f)
            {
                // Power-2.4 swell from 30% of the radius up to the full body radius.
                float u = (t - 0.26f) / 0.34f;
                // Example: at u = 0.5, 1 - 0.5^2.4 is about 0.81, giving about 0.87 of Radius.
                return Radius * Mathf.Lerp(0.30f, 1.0f, 1.0f - Mathf.Pow(1.0f - u, 2.4f));
            }
            if (t < 0.70f) return Radius;
            // Shoulder narrows from full radius to 0.8 over 0.70..0.80.
            if (t < 0.80f) return Radius * Mathf.Lerp(1.0f, 0.8f, (t - 0.70f) / 0.10f);
            // The step to 0.037 m marks the fuze seat; body and fuze overlap on 0.805..0.81 so no
            // gap shows.
            if (t < 0.81f) return 0.037f;
            float v = (t - 0.81f) / 0.19f;
            // Taper to the nose tip.
            return Radius * Mathf.Lerp(0.72f, 0.20f, Mathf.Pow(v, 0.9f));
        }

        // Ring pattern over the band section: alternately slightly proud and slightly sunk.
        static float Grooved(float t)
        {
            // Period is 0.01 of t, so the 0.06 band span has six grooves, each 55% proud and 45%
            // sunk.
            float g = Mathf.Repeat((t - 0.615f) / 0.01f, 1f);
            return Profile(t) * (g < 0.55f ? 1.025f : 0.985f);
        }

        // Closed lathe: ring of verts per t, quads between rings, flat caps at the ends.
        static Mesh Lathe(Func<float, float> radius, float from, float to, int rings,
                          bool capStart, bool capEnd, string name)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Uses rings + 1 rows; rings must be at least 1.
            for (int i = 0; i <= rings; i++)
            {
                float t = Mathf.Lerp(from, to, i / (float) rings), r = radius(t);
                // Sides + 1 verts per ring repeat the seam vertex so the ring closes.
                for (int k = 0; k <= Sides; k++)
                {
                    float a = k / (float) Sides * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, t * Length));
                }
            }
            int row = Sides + 1;
            for (int i = 0; i < rings; i++)
                for (int k = 0; k < Sides; k++)
                {
                    int a = i * row + k, b = a + 1, c = a + row, d = c + 1;
                    // Two triangles per quad; the winding decides which side faces outward.
                    tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c);
                }
            if (capStart) Cap(verts, tris, from, radius(from), false);
            if (capEnd)   Cap(verts, tris, to, radius(to), true);
            // Build is given lists, not arrays; the vertex layout here must match what it expects.
            return Missile.Build(verts, tris, name);
        }

        static void Cap(List<Vector3> verts, List<int> tris, float t, float r, bool forward)
        {
            // Caps use their own ring verts, so the cap edge stays hard instead of sharing the
            // side normals.
            int c0 = verts.Count;
            verts.Add(new Vector3(0f, 0f, t * Length));
            int r0 = verts.Count;
            for (int k = 0; k <= Sides; k++)
            {
                float a = k / (float) Sides * Mathf.PI * 2f;
                verts.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, t * Length));
            }
            for (int k = 0; k < Sides; k++)
            {
                // The forward flag flips winding so the nose cap faces +Z and the base cap faces
                // -Z.
                if (forward) { tris.Add(c0); tris.Add(r0 + k); tris.Add(r0 + k + 1); }
                else         { tris.Add(c0); tris.Add(r0 + k + 1); tris.Add(r0 + k); }
            }
        }

        static Mesh FinMesh()
        {
            // Thin plate: thickness along X, span along Y, chord along Z from the base.
            float baseY = 0.012f, tipY = 0.046f, halfT = 0.0015f;
            float z0 = 0.0f, z1 = 0.1178f;
            var prof = new Vector2[]
            {
                new Vector2(baseY, z0),
                new Vector2(baseY, z1),
                new Vector2(tipY,  z1 - 0.0124f),     // outer tip cropped over the chord
                new Vector2(tipY,  z0),
            };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (float x in new[] { halfT, -halfT })                   // two flat plates
            {
                int b = verts.Count;
                foreach (Vector2 p in prof) verts.Add(new Vector3(x, p.x, p.y));
                // The two plates are wound oppositely so each faces away from the other.
                if (x < 0) { tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3); }
                else       { tris.Add(b); tris.Add(b + 2); tris.Add(b + 1); tris.Add(b); tris.Add(b + 3); tris.Add(b + 2); }
            }
            for (int i = 0; i < 4; i++)                                    // thin rim joining the plates
            {
                int j = (i + 1) % 4;
                int b = verts.Count;
                verts.Add(new Vector3(halfT, prof[i].x, prof[i].y));
                verts.Add(new Vector3(halfT, prof[j].x, prof[j].y));
                verts.Add(new Vector3(-halfT, prof[i].x, prof[i].y));
                verts.Add(new Vector3(-halfT, prof[j].x, prof[j].y));
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 1); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
                // Each rim quad is emitted with both windings, so it shows from either side.
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 1); tris.Add(b + 3); tris.Add(b + 2);
            }
            return Missile.Build(verts, tris, "RadioStrike_MortarFin");
        }

        static void Prepare()
        {
            // Meshes build lazily once and are shared by every round; the body spans only
            // 0.26..0.81, with the tail and fuze covering the ends.
            if (_body == null) _body = Lathe(Profile, 0.26f, 0.81f, 44, false, false, "RadioStrike_MortarBody");
            if (_bands == null) _bands = Lathe(Grooved, 0.615f, 0.675f, 30, false, false, "RadioStrike_MortarBands");
            if (_fuze == null) _fuze = Lathe(Profile, 0.805f, 1f, 12, false, true, "RadioStrike_MortarFuze");
            // The tail runs to 0.27, overlapping the body start at 0.26 to hide the joint.
            if (_tail == null) _tail = Lathe(t => 0.013f, 0f, 0.27f, 2, true, false, "RadioStrike_MortarTail");
            if (_fin == null)  _fin = FinMesh();
            // The charge is a unit-length cylinder squashed by localScale in Create.
            if (_charge == null) _charge = Lathe(t => 0.0085f, 0f, 1f, 1, true, true, "RadioStrike_MortarCharge");
            // Flat colours: olive body, black bands, silver fuze, grey tail and fins,
            // red and blue charges. Body and grey parts get the worn skin once.
            if (_olive == null)  _olive  = Missile.Paint(new Color(0.24f, 0.26f, 0.14f), 0.35f, 0.05f, Color.black);
            if (_black == null)  _black  = Missile.Paint(new Color(0.05f, 0.05f, 0.05f), 0.5f, 0.3f, Color.black);
            if (_silver == null) _silver = Missile.Paint(new Color(0.72f, 0.74f, 0.76f), 0.75f, 0.85f, Color.black);
            if (_grey == null)   _grey   = Missile.Paint(new Color(0.45f, 0.46f, 0.47f), 0.45f, 0.6f, Color.black);
            if (_red == null)    _red    = Missile.Paint(new Color(0.60f, 0.08f, 0.06f), 0.4f, 0.05f, Color.black);
            if (_blue == null)   _blue   = Missile.Paint(new Color(0.08f, 0.12f, 0.40f), 0.4f, 0.05f, Color.black);
            // Skin is applied once; doing it again each call would stack the wear.
            if (!_skinned && _olive != null)
            {
                _skinned = true;
                Skin.Apply(_olive, Skin.Kind.Worn, 0.6f);
                Skin.Apply(_grey, Skin.Kind.Worn, 0.6f);
            }
        }

        static GameObject Part(string name, Mesh mesh, Material mat, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            mr.shadowCastingMode = Perf.Shadows;
            return go;
        }

        public static GameObject Create()
        {
            try
            {
                Prepare();
                // Without the body material the round counts as failed, and the caller gets null.
                if (_olive == null) return null;
                var root = new GameObject("RadioStrike_MortarRound");
                var root_t = root.transform;
                Part("Body", _body, _olive, root_t);
                Part("Bands", _bands, _black, root_t);
                Part("Fuze", _fuze, _silver, root_t);
                Part("Tail", _tail, _grey, root_t);
                // Four fins in a cross about the axis, with a charge between each pair.
                for (int i = 0; i < 4; i++)
                {
                    var fin = Part("Fin", _fin, _grey, root_t);
                    fin.transform.localRotation = Quaternion.Euler(0f, 0f,
                        i * 90f);
                    var ch = Part("Charge", _charge, (i % 2 == 0) ? _red : _blue, root_t);
                    // Charge sits on the diagonal between two fins, near the base.
                    float a = (45 + i * 90) * Mathf.Deg2Rad;
                    ch.transform.localPosition =
                        new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * Radius * 0.48f
                        + new Vector3(0f, 0f, 0.0217f);
                    // Z scale 0.15 gives 0.15 × 0.62 = 0.093 m charges.
                    ch.transform.localScale = new Vector3(1f, 1f, 0.15f);
                }
                return root;
            }
            catch (Exception e)
            {
                if (Settings.DebugLogging.Value) Main.Log.Warning("Mortar model failed: " + e.Message);
                return null;
            }
        }

        // Points the round along its flight direction with a gentle pitch/yaw wobble from two
        // sine terms plus a steady spin about the axis. The per-instance seed keeps
        // neighbours out of step.
        public static void Orient(GameObject root, Vector3 flightDir, float seed)
        {
            // A near-zero direction cannot define a rotation, so the round keeps its last pose.
            if (root == null || flightDir.sqrMagnitude < 1e-6f) return;
            float t = Time.time + seed;
            // 7 and 5.3 are not in simple ratio, so the ±2.5° wobble never settles into a plain
            // loop.
            var wobble = Quaternion.Euler(Mathf.Sin(t * 7f) * 2.5f, Mathf.Cos(t * 5.3f) * 2.5f, 0f);
            // Spin is applied last, about the local axis, at 140°/s.
            root.transform.rotation = Quaternion.LookRotation(flightDir.normalized, Vector3.up)
                                      * wobble * Quaternion.Euler(0f, 0f, t * 140f);
        }
    }
}
