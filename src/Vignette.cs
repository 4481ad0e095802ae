/*
 * Darkens the view's edges for a short while when a strike lands close. Begin takes a closeness
 * from 0 to 1 and a duration, sets a peak opacity and starts the effect. On first use it builds a
 * dome mesh of vertex alpha parented to the main camera, or to the player's head when there is no
 * main camera. Tick must run each frame: it sets the material opacity from Strength, a quick
 * fade-in and slower fade-out, and hides the dome once the duration ends. Clear destroys the
 * object, material and mesh.
 */
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace RadioStrike
{
    // Close-range pressure: a head-centred dome that darkens the edges of view when a
    // strike lands close, then fades out again.

    internal static class Vignette
    {
        /// <summary>
        /// Dome radius in the parent's local space; the bowl is 0.44 across.
        /// </summary>
        private const float Radius = 0.22f;
        /// <summary>
        /// Angles are measured from the parent's forward (+z) axis. Vertices inside 22° are clear
        /// and those past 72° fully black.
        /// </summary>
        private const float ClearAngle = 22f;
        private const float BlackAngle = 72f;

        private static GameObject _go;
        private static Material _mat;
        private static Mesh _dome;
        private static Transform _parent;
        private static bool _active;
        private static float _start;
        private static float _duration;
        private static float _peak;

        public static void Begin(float close, float duration)
        {
            // Values at or below 0.02 do nothing. The peak scales linearly from 0.35 to 0.92, so
            // close 0.5 gives 0.635.
            close = Mathf.Clamp01(close);
            if (close <= 0.02f) return;
            // Follow-ups must not reset a fade that is already stronger: new pressure
            // restarts the overlay only when stronger than the one currently visible.
            float next = Mathf.Lerp(0.35f, 0.92f, close);
            if (_active && Strength(Time.time) >= next) return;
            if (!Ensure()) return;
            _peak = next;
            // Durations under 1.5 s are raised to 1.5 s.
            _duration = Mathf.Max(1.5f, duration);
            _start = Time.time;
            _active = true;
            _go.SetActive(true);
        }

        public static void Tick()
        {
            if (!_active) return;
            // If the object or its parent has been destroyed, the effect simply stops.
            if (_go == null || _parent == null) { _active = false; return; }
            float now = Time.time;
            float age = now - _start;
            if (age >= _duration) { Hide(); return; }
            SetAlpha(Strength(now));
        }

        private static float Strength(float now)
        {
            float age = now - _start;
            // Attack rises over the first 0.25 s. Release holds until a quarter of the duration,
            // then falls to zero at its end. With peak 0.635 and duration 2, age 1 gives attack 1,
            // release 1 − smooth(0.333) ≈ 0.741 and strength ≈ 0.47.
            float attack = Smooth(Mathf.Clamp01(age / 0.25f));
            float release = 1f - Smooth(Mathf.InverseLerp(0.25f, 1f, age / _duration));
            return _peak * attack * release;
        }

        public static void Clear()
        {
            _active = false;
            // Ensure also calls this when the parent changes, so a new camera gets a fresh
            // material and mesh.
            if (_go != null) Object.Destroy(_go);
            // The material and the mesh are kept through unloads, so they go here with the object.
            if (_mat != null) Object.Destroy(_mat);
            if (_dome != null) Object.Destroy(_dome);
            _go = null; _parent = null;
        }

        private static void Hide()
        {
            _active = false;
            if (_go != null) _go.SetActive(false);
        }

        private static void SetAlpha(float a)
        {
            if (_mat == null) return;
            // Only alpha varies. Sprites/Default multiplies this tint into the dome's vertex
            // alpha, so the centre stays clear at any strength.
            var c = new Color(0f, 0f, 0f, Mathf.Clamp01(a));
            if (_mat.HasProperty("_Color")) _mat.SetColor("_Color", c);
            if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", c);
        }

        private static bool Ensure()
        {
            var cam = Camera.main;
            // With neither a main camera nor a head, the effect cannot start.
            Transform parent = cam != null ? cam.transform : Player.Head;
            if (parent == null) return false;
            // The existing dome is reused as long as the parent is unchanged.
            if (_go != null && _parent == parent) return true;
            Clear();
            try
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) return false;
                var mat = new Material(shader);
                mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Queue 4000 draws the dome after the standard transparent queue.
                mat.renderQueue = 4000;
                _mat = mat;

                _go = new GameObject("RadioStrike_Vignette");
                _go.layer = 0;
                // Zero local position and rotation centre the dome on the parent, with its clear
                // axis along the parent's forward.
                _go.transform.SetParent(parent, false);
                _go.transform.localPosition = Vector3.zero;
                _go.transform.localRotation = Quaternion.identity;

                var mf = _go.AddComponent<MeshFilter>();
                mf.sharedMesh = _dome = BuildDome();
                var mr = _go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;

                _parent = parent;
                // Built hidden with zero alpha; Begin activates it.
                SetAlpha(0f);
                _go.SetActive(false);
                return true;
            }
            catch (System.Exception e)
            {
                // Failures are logged only with debug logging on, and Begin then does nothing.
                if (Settings.DebugLogging.Value) Main.Log.Warning("Vignette failed: " + e.Message);
                return false;
            }
        }

        private static Mesh BuildDome()
        {
            // A head-centred bowl: clear over the centre of view, fading smoothly to
            // black between ClearAngle and BlackAngle.
            const int stacks = 28, sectors = 48;
            // 29 rings of 48 vertices (1392) are laid out every 110/28 ≈ 3.93° out to 110°. Ring 0
            // puts all its vertices on the forward pole.
            var verts = new Vector3[(stacks + 1) * sectors];
            var colors = new Color[verts.Length];
            for (int si = 0; si <= stacks; si++)
            {
                float degrees = 110f * si / stacks;
                // Smoothstep between the two limits: 47° gives tRaw 0.5 and t 0.5, and 60° gives
                // tRaw 0.76 and t ≈ 0.85.
                float tRaw = Mathf.Clamp01(Mathf.InverseLerp(ClearAngle, BlackAngle, degrees));
                float t = tRaw * tRaw * (3f - 2f * tRaw);
                float phi = degrees * Mathf.Deg2Rad;
                for (int i = 0; i < sectors; i++)
                {
                    float theta = (i / (float)sectors) * Mathf.PI * 2f;
                    int vi = si * sectors + i;
                    verts[vi] = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Sin(phi) * Mathf.Sin(theta), Mathf.Cos(phi)) * Radius;
                    colors[vi] = new Color(0f, 0f, 0f, t);
                }
            }
            // Two triangles per quad between ring si and si+1 give 28 × 48 × 6 = 8064 indices.
            var tris = new int[stacks * sectors * 6];
            int ti = 0;
            for (int si = 0; si < stacks; si++)
                for (int i = 0; i < sectors; i++)
                {
                    // The modulo wraps the last sector back to the first, closing the seam.
                    int a = si * sectors + i, b = si * sectors + (i + 1) % sectors;
                    int c = (si + 1) * sectors + i, d = (si + 1) * sectors + (i + 1) % sectors;
                    tris[ti++] = a;
                    tris[ti++] = c;
                    tris[ti++] = b;
                    tris[ti++] = b;
                    tris[ti++] = c;
                    tris[ti++] = d;
                }
            var m = new Mesh();
            m.name = "RadioStrike_VignetteDome";
            // Managed arrays are wrapped in Il2CppStructArray for the IL2CPP mesh setters.
            m.vertices = new Il2CppStructArray<Vector3>(verts);
            m.colors = new Il2CppStructArray<Color>(colors);
            m.triangles = new Il2CppStructArray<int>(tris);
            m.RecalculateBounds();
            // The computed bounds, 0.44 across, are replaced by a 2-unit cube centred on the
            // origin.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        private static float Smooth(float x)
        {
            // Smoothstep, 3x² − 2x³: 0 maps to 0, 0.5 to 0.5 and 1 to 1, flat at both ends.
            // BuildDome writes the same curve inline.
            return x * x * (3f - 2f * x);
        }
    }
}
