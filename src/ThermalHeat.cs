/*
 * Keeps rig avatars and living AI characters glowing hot on screen. Tick must be called each frame
 * with the camera position. At most once a second it runs Scan, which feeds each found root
 * through Warm to collect its mesh renderers and give it a point light, then drops bodies no
 * longer found or active. Every Tick then pushes the shared hot property block onto each tracked
 * renderer and moves each light toward the camera. Clear undoes all of it, giving renderers back
 * the blocks they had before.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;

namespace RadioStrike
{
    // Whole-body thermal for FPV mode. Every rig and every living NPC gets a hot
    // property block on its renderers and one small point light, kept on the camera
    // side of its largest renderer.

    internal static class ThermalHeat
    {
        /// <summary>
        /// One tracked renderer, its native pointer used as identity, and the property block it had
        /// before heating, or null if it had none.
        /// </summary>
        private sealed class Part
        {
            public Renderer R;
            public nint Ptr;
            public MaterialPropertyBlock Orig;
        }

        /// <summary>
        /// Per-root record: the renderer that anchors the light, the light itself, the OR of its
        /// renderers' layer bits, and a Seen flag that Scan clears and Warm sets.
        /// </summary>
        private sealed class Body
        {
            public nint Key;
            public Transform Root;
            public Renderer Main;
            public GameObject LightGo;
            public Light L;
            public int Layers;
            public bool Seen;
            public readonly List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// Each Body sits in both collections: listed in _bodies for iteration, and keyed by its
        /// root's native pointer in _byRoot. Scan and Clear keep them in step.
        /// </summary>
        private static readonly List<Body> _bodies = new List<Body>();
        private static readonly Dictionary<nint, Body> _byRoot = new Dictionary<nint, Body>(256);

        // Pointers of every tracked part, so Warm() can skip parts already held.
        private static readonly HashSet<nint> _parts = new HashSet<nint>();
        /// <summary>
        /// -1 never equals a count, so the first Scan after start or Clear always logs.
        /// </summary>
        private static int _lastLogged = -1;

        private static readonly Color HotColor = new Color(1f, 0.15f, 0f, 1f);

        // The hot block is rebuilt only when the NVG style changes.
        private static MaterialPropertyBlock _block;
        public static bool NvgStyle;
        private static bool _blockNvg;

        public static void Tick(Vector3 cam)
        {
            // After six failed scans the whole feature stops until Clear resets the counter.
            if (_errors > 5)
                return;
            float now = Time.unscaledTime;
            // Unscaled time keeps the one-second scan rhythm regardless of time scale.
            if (now >= _nextScan)
            {
                _nextScan = now + 1.0f;
                try { Scan(); }
                catch (System.Exception e)
                {
                    _errors++;
                    Main.Log.Warning("FPV thermal bodies: " + e.Message);
                }
            }
            // The block goes onto every part on every call, not only when the part is first found.
            MaterialPropertyBlock block = HeatBlock();
            for (int bi = 0; bi < _bodies.Count; bi++)
            {
                Body b = _bodies[bi];
                try
                {
                    for (int pi = 0; pi < b.Parts.Count; pi++)
                    {
                        Renderer r = b.Parts[pi].R;
                        if (r != null) r.SetPropertyBlock(block);
                    }
                    // The light sits 1.1 units from the anchor's bounds centre toward the camera.
                    // When the camera is within 0.01 of the centre, straight up replaces the
                    // near-zero direction.
                    if (b.L == null || b.Main == null) continue;
                    Vector3 center = b.Main.bounds.center;
                    Vector3 toCam = cam - center;
                    float d = toCam.magnitude;
                    Vector3 dir = d > 0.01f ? toCam / d : Vector3.up;
                    b.LightGo.transform.position = center + dir * 1.1f;
                    // Lights farther than 400 units from the camera are switched off.
                    b.L.enabled = d < 400f;
                }
                catch { }
            }
        }

        public static void Clear()
        {
            // Drop restores each renderer before the lists are emptied. A zero _nextScan makes the
            // next Tick scan at once, and the error reset lets a stopped feature run again.
            for (int i = 0; i < _bodies.Count; i++) Drop(_bodies[i]);
            _bodies.Clear();
            _byRoot.Clear();
            _parts.Clear();
            _nextScan = 0f;
            _errors = 0;
            _lastLogged = -1;
        }

        // Restore the render state a part had before it was put hot, and remove the
        // body's light.
        private static void Drop(Body b)
        {
            for (int i = 0; i < b.Parts.Count; i++)
            {
                try { if (b.Parts[i].R != null) b.Parts[i].R.SetPropertyBlock(b.Parts[i].Orig); }
                catch { }
                // Releasing the pointer lets a later Warm take the renderer again. Removing the
                // body from _bodies and _byRoot is left to the caller.
                _parts.Remove(b.Parts[i].Ptr);
            }
            try { if (b.LightGo != null) Object.Destroy(b.LightGo); }
            catch { }
            b.LightGo = null;
            b.L = null;
        }

        private static MaterialPropertyBlock HeatBlock()
        {
            // One shared block serves every renderer. It is rebuilt only when NvgStyle differs
            // from the style it was built for.
            if (_block != null && _blockNvg == NvgStyle) return _block;
            _blockNvg = NvgStyle;
            _block = new MaterialPropertyBlock();
            Texture2D w = Texture2D.whiteTexture;
            // Mid-red on NVG, so the body still reads as heat against the green.
            Color col = NvgStyle ? new Color(0.75f, 0.20f, 0.03f, 1f) : HotColor;
            // Both naming schemes (_BaseColor/_BaseMap and _Color/_MainTex) are set, so shaders
            // using either pick up the colour. The white texture leaves the colour unmodulated.
            _block.SetColor("_BaseColor", col);
            _block.SetColor("_Color", col);
            _block.SetTexture("_BaseMap", w);
            _block.SetTexture("_MainTex", w);
            // Dim emission on NVG.
            _block.SetColor("_EmissionColor", NvgStyle ? col * 0.12f : HotColor * 2f);
            return _block;
        }

        private static float _nextScan;
        private static int _errors;

        private static void Scan()
        {
            for (int i = 0; i < _bodies.Count; i++)
                _bodies[i].Seen = false;

            var rms = Object.FindObjectsOfType<RigManager>();
            if (rms != null)
            {
                for (int i = 0; i < rms.Length; i++)
                {
                    var rm = rms[i];
                    if (rm == null) continue;
                    Transform tr = null;
                    try { var av = rm.avatar; if (av != null) tr = av.transform; }
                    catch { }
                    if (tr != null) Warm(tr);
                }
            }

            var brains = Object.FindObjectsOfType<AIBrain>();
            if (brains != null)
            {
                for (int i = 0; i < brains.Length; i++)
                {
                    var br = brains[i];
                    if (br == null) continue;
                    bool dead = false;
                    try { dead = br.isDead; }
                    catch { }
                    if (!dead) Warm(br.transform);
                }
            }

            // drop bodies that have gone
            for (int i = _bodies.Count - 1; i >= 0; i--)
            {
                // Walking backward lets RemoveAt run without skipping a body. A body survives only
                // if Warm saw it this scan and its root still exists and is active in the
                // hierarchy.
                Body b = _bodies[i];
                bool alive = b.Seen;
                try { alive &= b.Root != null && b.Root.gameObject.activeInHierarchy; }
                catch { alive = false; }
                if (!alive) { Drop(b); _byRoot.Remove(b.Key); _bodies.RemoveAt(i); }
            }
            if (_bodies.Count != _lastLogged)
            {
                _lastLogged = _bodies.Count;
                Main.Log.Msg("FPV thermal: " + _bodies.Count + " warm bodies (" + _parts.Count + " parts)");
            }
        }

        // ---- per-body-part tracking ----
        private static void Warm(Transform root)
        {
            // The same root transform maps to one Body across scans.
            nint key = root.Pointer;
            Body b;
            if (!_byRoot.TryGetValue(key, out b))
            {
                b = new Body { Key = key, Root = root };
                _byRoot[key] = b;
                _bodies.Add(b);
            }
            b.Seen = true;

            // Inactive children are excluded. The set seen gathers this pass's renderer pointers
            // for the prune below.
            var rends = root.GetComponentsInChildren<Renderer>(false);
            var seen = new HashSet<nint>();
            float bestV = 0f;
            if (rends != null)
            {
                for (int i = 0; i < rends.Length; i++)
                {
                    var rend = rends[i];
                    if (rend == null || !rend.enabled) continue;
                    // Skinned or mesh renderers only.
                    if (rend.TryCast<SkinnedMeshRenderer>() == null
                        && rend.TryCast<MeshRenderer>() == null) continue;
                    if (rend.gameObject.name.StartsWith("RadioStrike")) continue;
                    nint p = rend.Pointer;
                    seen.Add(p);
                    // The largest renderer anchors the body's light.
                    try {
                        // Size compares by squared diagonal: bounds of 0.5 × 1.8 × 0.3 give 0.25 +
                        // 3.24 + 0.09 = 3.58. The anchor is chosen again each scan; if nothing
                        // qualifies, the previous Main stays.
                        var sz = rend.bounds.size;
                        float v = sz.sqrMagnitude;
                        if (v > bestV) { bestV = v; b.Main = rend; }
                    } catch {}
                    // Layer bits are only ever added, so the culling mask keeps layers from
                    // earlier scans.
                    b.Layers |= 1 << rend.gameObject.layer;
                    // _parts spans all bodies, so a renderer already held by any body is not
                    // captured twice and its first Orig is kept.
                    if (_parts.Contains(p)) continue;
                    MaterialPropertyBlock orig = null;
                    try { if (rend.HasPropertyBlock()) { orig = new MaterialPropertyBlock(); rend.GetPropertyBlock(orig); } }
                    catch { orig = null; }
                    b.Parts.Add(new Part { R = rend, Ptr = p, Orig = orig });
                    _parts.Add(p);
                }
            }

            // prune dismembered/de-rendered parts
            for (int i = b.Parts.Count - 1; i >= 0; i--)
                if (!seen.Contains(b.Parts[i].Ptr))
                {
                    // A part missing from this pass gets its earlier block back and its pointer
                    // released.
                    try { if (b.Parts[i].R != null) b.Parts[i].R.SetPropertyBlock(b.Parts[i].Orig); }
                    catch { }
                    _parts.Remove(b.Parts[i].Ptr);
                    b.Parts.RemoveAt(i);
                }

            // one glow per body
            if (b.L == null && b.Parts.Count > 0)
            {
                // Created once per body, only after it has a part. It is left unparented; Tick
                // positions it.
                b.LightGo = new GameObject("RadioStrike_HeatLight");
                b.L = b.LightGo.AddComponent<Light>();
                b.L.type = LightType.Point;
                b.L.color = new Color(1f, 0.12f, 0f);
                b.L.intensity = 6f;
                b.L.range = 3.2f;
                b.L.shadows = LightShadows.None;
                b.L.renderMode = LightRenderMode.ForcePixel;
            }
            if (b.L != null) { b.L.cullingMask = b.Layers; }
        }
    }
}
