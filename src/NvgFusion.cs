using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering;

namespace RadioStrike
{
    /// <summary>
    /// The thermal layer of the night vision. In a thermal look, with the goggles down, a circle in
    /// the middle of the view marks the thermal channel: the cold world inside it is dimmed, warm
    /// bodies glow through ThermalHeat in its night-vision red, and gun barrels that have been
    /// firing glow until they cool. It also tells the lobby when the goggles (and so the helmet's
    /// IR strobe) are on, and holds the quad mesh and glow texture the sprites share.
    /// </summary>
    internal static class NvgFusion
    {
        /// <summary>How far in front of the eye the circle hangs; its size follows from the angle.</summary>
        const float CircleDist = 0.5f;
        /// <summary>Heat a shot adds (full after 20) and heat lost per second (cold in about 33 s).</summary>
        const float ShotHeat = 0.05f, CoolRate = 0.03f;

        sealed class HotGun
        {
            public Gun G;
            public float Heat;
            public GameObject Go;
            public Mesh M;
        }

        static readonly List<HotGun> _guns = new List<HotGun>();
        static GameObject _circle;
        static Mesh _circleMesh;
        static Texture2D _glow, _ring;
        static Material _glowMat, _ringMat;
        static bool _heating;
        static bool _sentOn;
        static float _nextSend;

        public static void Init()
        {
            // Every shot warms its barrel, looked at or not, so a gun fired before the goggles go
            // down is already hot in the picture.
            Hooking.OnPostFireGun += new System.Action<Gun>(Fired);
        }

        static void Fired(Gun gun)
        {
            if (gun == null || !Settings.HotGuns.Value) return;
            HotGun h = _guns.Find(x => x.G == gun);
            if (h == null) _guns.Add(h = new HotGun { G = gun });
            h.Heat = Mathf.Min(1f, h.Heat + ShotHeat);
        }

        public static void Tick()
        {
            SendState();
            Cool();
            var eye = Nvg.EyeTransform();
            if (!(Nvg.Seeing && Nvg.Thermal) || eye == null)
            {
                // Only on the way out: the FPV goggles use ThermalHeat too while the night vision
                // picture is hidden, and clearing every frame would cool their bodies as well.
                if (_heating) Off();
                return;
            }
            if (!_heating)
            {
                _heating = true;
                ThermalHeat.NvgStyle = true;
            }
            ThermalHeat.Tick(eye.position);
            Circle(eye);
            Barrels(eye);
        }

        public static void Clear()
        {
            Off();
            foreach (var h in _guns) Drop(h);
            _guns.Clear();
            if (_circle != null) Object.Destroy(_circle);
            if (_circleMesh != null) Object.Destroy(_circleMesh);
            _circle = null;
            _circleMesh = null;
            // A new level or lobby gets the state again on the next tick.
            _sentOn = false;
            _nextSend = 0f;
        }

        /// <summary>Bodies cool, the style goes back to the FPV goggles' white-hot, and the circle
        /// and barrel glows are hidden.</summary>
        static void Off()
        {
            _heating = false;
            ThermalHeat.Clear();
            ThermalHeat.NvgStyle = false;
            if (_circle != null) _circle.SetActive(false);
            foreach (var h in _guns) if (h.Go != null) h.Go.SetActive(false);
        }

        /// <summary>
        /// The goggles' state goes to the lobby whenever it changes, and again every five seconds
        /// so players who join later see the strobe too. With "My IR Strobe" off it reads as off.
        /// </summary>
        static void SendState()
        {
            if (!Net.InLobby) { _sentOn = false; _nextSend = 0f; return; }
            bool on = Nvg.On && Settings.NvgIrStrobe.Value;
            if (on == _sentOn && Time.time < _nextSend) return;
            _sentOn = on;
            _nextSend = Time.time + 5f;
            Net.SendNvg(on);
        }

        static void Cool()
        {
            for (int i = _guns.Count - 1; i >= 0; i--)
            {
                var h = _guns[i];
                h.Heat -= CoolRate * Time.deltaTime;
                // A gun gone with its level, or cold again, is forgotten with its glow, and so is
                // every gun once "Hot Guns" is turned off.
                if (h.Heat <= 0f || h.G == null || !Settings.HotGuns.Value) { Drop(h); _guns.RemoveAt(i); }
            }
        }

        static void Drop(HotGun h)
        {
            try { if (h.Go != null) Object.Destroy(h.Go); if (h.M != null) Object.Destroy(h.M); }
            catch { }
            h.Go = null;
            h.M = null;
        }

        static void Circle(Transform eye)
        {
            if (_circle == null)
            {
                // The old circle went with its eye; its mesh did not.
                if (_circleMesh != null) Object.Destroy(_circleMesh);
                _circle = Billboard("RadioStrike_ThermalCircle", RingMat(), out _circleMesh);
                if (_circle == null) return;
            }
            // The eye camera can change between flips, as for the goggles' own model.
            if (_circle.transform.parent != eye) _circle.transform.SetParent(eye, false);
            // The setting is the circle's radius in degrees from the middle of the view.
            float d = 2f * CircleDist * Mathf.Tan(Settings.NvgThermalSize.Value * Mathf.Deg2Rad);
            _circle.transform.localPosition = new Vector3(0f, 0f, CircleDist);
            _circle.transform.localRotation = Quaternion.identity;
            _circle.transform.localScale = new Vector3(d, d, 1f);
            _circle.SetActive(true);
        }

        /// <summary>A hot barrel is a soft red glow just behind the muzzle, shown only inside the
        /// thermal circle and as bright as the barrel is hot.</summary>
        static void Barrels(Transform eye)
        {
            foreach (var h in _guns)
            {
                Transform fp = null;
                try { fp = h.G.firePointTransform; }
                catch { }
                if (fp == null) continue;
                var pos = fp.position - fp.forward * 0.12f;
                var to = pos - eye.position;
                bool inside = Vector3.Angle(eye.forward, to) <= Settings.NvgThermalSize.Value;
                if (h.Go == null)
                {
                    if (!inside) continue;
                    h.Go = Billboard("RadioStrike_HotBarrel", GlowMat(), out h.M);
                    if (h.Go == null) continue;
                }
                h.Go.SetActive(inside);
                if (!inside) continue;
                // Additive: the colour's brightness is the glow, so it fades to black as it cools.
                var c = new Color(1f, 0.3f, 0.05f, 1f) * h.Heat;
                h.M.colors = new Il2CppStructArray<Color>(new[] { c, c, c, c });
                float s = 0.06f + 0.1f * h.Heat;
                h.Go.transform.position = pos;
                if (to.sqrMagnitude > 0.0001f) h.Go.transform.rotation = Quaternion.LookRotation(to.normalized);
                h.Go.transform.localScale = new Vector3(s, s, s);
            }
        }

        /// <summary>A quad object with its own mesh (so its colours are its own) and no shadows; the
        /// caller places and turns it.</summary>
        internal static GameObject Billboard(string name, Material mat, out Mesh mesh)
        {
            mesh = null;
            if (mat == null) return null;
            var go = new GameObject(name);
            mesh = Quad(false, 1f, 1f);
            var w = Color.white;
            mesh.colors = new Il2CppStructArray<Color>(new[] { w, w, w, w });
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// A new w×h quad centred on its origin, UV 0..1, facing -Z like Unity's own quad, so a
        /// sprite turned with LookRotation(away from the eye) shows its face. twoSided adds the back.
        /// </summary>
        public static Mesh Quad(bool twoSided, float w, float h)
        {
            float x = w * 0.5f, y = h * 0.5f;
            var m = new Mesh { name = "RadioStrike_Quad" };
            m.vertices = new Il2CppStructArray<Vector3>(new[] { new Vector3(-x, -y, 0f), new Vector3(x, -y, 0f), new Vector3(-x, y, 0f), new Vector3(x, y, 0f) });
            m.uv = new Il2CppStructArray<Vector2>(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
            var n = Vector3.back;
            m.normals = new Il2CppStructArray<Vector3>(new[] { n, n, n, n });
            m.triangles = new Il2CppStructArray<int>(twoSided ? new[] { 0, 3, 1, 3, 0, 2, 0, 1, 3, 3, 2, 0 } : new[] { 0, 3, 1, 3, 0, 2 });
            m.RecalculateBounds();
            return m;
        }

        /// <summary>A soft round white glow: white throughout, its alpha falling off smoothly from the
        /// middle, so it works both alpha-blended and additive.</summary>
        public static Texture2D GlowTex()
        {
            if (_glow != null) return _glow;
            _glow = Disc("RadioStrike_Glow", 64, r =>
            {
                float a = Mathf.Clamp01(1f - r);
                return new Color(1f, 1f, 1f, a * a * (3f - 2f * a));
            });
            return _glow;
        }

        /// <summary>The circle: a thin bright rim round a dark, see-through middle that dims the cold
        /// world so the warm bodies stand out. The picture's phosphor tints it with the rest.</summary>
        static Texture2D RingTex()
        {
            if (_ring != null) return _ring;
            _ring = Disc("RadioStrike_ThermalRing", 256, r =>
            {
                float rim = Mathf.Clamp01(1f - Mathf.Abs(r - 0.975f) / 0.02f);
                return r > 1f ? Color.clear : Color.Lerp(new Color(0f, 0f, 0f, 0.35f), new Color(1f, 1f, 1f, 0.8f), rim);
            });
            return _ring;
        }

        /// <summary>A square texture painted by its distance from the middle (1 at the edge).</summary>
        static Texture2D Disc(string name, int size, System.Func<float, Color> paint)
        {
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float fx = (x + 0.5f) / size * 2f - 1f, fy = (y + 0.5f) / size * 2f - 1f;
                    px[y * size + x] = paint(Mathf.Sqrt(fx * fx + fy * fy));
                }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true, false) { name = name };
            tex.SetPixels(new Il2CppStructArray<Color>(px));
            tex.Apply(true, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // Kept in a static field, so it must outlive unused-asset unloads.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        /// <summary>The additive glow material the hot barrels and the IR strobes share: it adds
        /// light, so black vertex colours make a sprite invisible.</summary>
        internal static Material GlowMat()
        {
            if (_glowMat != null) return _glowMat;
            var sh = Shader.Find("Legacy Shaders/Particles/Additive");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            _glowMat = new Material(sh) { name = "RadioStrike_Glow", hideFlags = HideFlags.DontUnloadUnusedAsset, mainTexture = GlowTex(), renderQueue = 3100 };
            return _glowMat;
        }

        static Material RingMat()
        {
            if (_ringMat != null) return _ringMat;
            var sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            // Drawn after the other see-through effects, so the circle lies over them all.
            _ringMat = new Material(sh) { name = "RadioStrike_ThermalCircle", hideFlags = HideFlags.DontUnloadUnusedAsset, mainTexture = RingTex(), renderQueue = 3200 };
            return _ringMat;
        }
    }
}
