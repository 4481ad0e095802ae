using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace RadioStrike
{
    /// <summary>
    /// The FPV goggles, for the pilot's drone and the RC car: a camera on the craft renders into a
    /// texture shown on a screen just before the player's eyes, with analog snow over it and the
    /// OSD canvas on top, and the motor whine and beeps in the ears.
    ///
    /// 360 view turns the camera with the player's head, so they look around out of the craft;
    /// off, the camera looks straight ahead like a flat-screen game. Either way the picture is
    /// sized to the camera's own field of view, so it fills the view one to one.
    /// </summary>
    internal static class FpvGoggles
    {
        /// <summary>Metres from the eye to the screen: inside the helmet, past the near plane.</summary>
        private const float Dist = 0.2f;
        /// <summary>
        /// Half the OSD's width as an angle at OSD size 1: its corners stay well inside a headset's
        /// view, where the picture itself runs out past the edges.
        /// </summary>
        private const float OsdHalfAngle = 36f;
        private const int SnowW = 160, SnowH = 90;
        private const int Rate = 44100;

        private static bool _open, _frozen, _thermal, _analog;
        private static Camera _cam;
        private static RenderTexture _rt;
        private static Transform _eye, _picture, _osd;
        private static GameObject _snow;
        private static Material _videoMat;
        private static Texture2D _snowTex, _osdTex;
        private static readonly Color32[] SnowPx = new Color32[SnowW * SnowH];
        private static float _snowNext;
        private static Quaternion _ahead = Quaternion.identity;
        private static AudioSource _motor, _beep;
        private static ColorAdjustments _adj;
        private static LensDistortion _lens;
        private static FilmGrain _grain;
        /// <summary>Everything Open made, destroyed by Close in one sweep.</summary>
        private static readonly List<Object> Made = new List<Object>();
        /// <summary>Renderers of the pilot's drone kept out of the picture, with how they were.</summary>
        private static readonly List<(Renderer, ShadowCastingMode)> Hidden = new List<(Renderer, ShadowCastingMode)>();
        private static readonly System.Random Rng = new System.Random(77);
        private static AudioClip _motorClip;
        private static readonly AudioClip[] Beeps = new AudioClip[3];

        /// <summary>False once anything the picture needs is gone (a level unload destroys it), which ends the flight.</summary>
        public static bool IsOpen => _open && _cam != null && _picture != null;
        public static Camera Cam => _cam;
        public static Transform CamTransform => _cam != null ? _cam.transform : null;
        public static Vector3 CamPos => _cam != null ? _cam.transform.position : Vector3.zero;
        public static bool Frozen => _frozen;
        public static bool Thermal => _thermal;

        public static bool Open()
        {
            Close();
            try
            {
                _eye = Nvg.EyeTransform();
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
                if (_eye == null || shader == null) return false;
                GameObject camGo = BombCam.MakeCamera(out _cam);
                Made.Add(camGo);
                if (_cam == null) throw new Exception("no camera");
                camGo.name = "RadioStrike_FpvCam";
                _rt = new RenderTexture(Perf.Lite ? 960 : 1280, Perf.Lite ? 540 : 720, 24) { name = "RadioStrike_FpvVideo" };
                _rt.Create();
                Made.Add(_rt);
                // Off the headset and into the texture; a wide lens, and near enough for the
                // warhead sitting in front of it.
                _cam.stereoTargetEye = StereoTargetEyeMask.None;
                _cam.targetTexture = _rt;
                _cam.fieldOfView = 80f;
                _cam.nearClipPlane = 0.03f;
                _cam.farClipPlane = Mathf.Max(_cam.farClipPlane, 5000f);
                _cam.enabled = true;

                var screen = new GameObject("RadioStrike_FpvScreen");
                Made.Add(screen);
                screen.transform.SetParent(_eye, false);
                // Queues past everything else, in order: picture, snow, OSD.
                _picture = Quad("Video", shader, _rt, 4000, screen.transform, out _videoMat);
                _snowTex = Tex("Snow", SnowW, SnowH);
                _snow = Quad("Snow", shader, _snowTex, 4001, _picture, out _).gameObject;
                _snow.transform.localPosition = new Vector3(0f, 0f, -0.001f);
                _snow.SetActive(false);
                _osdTex = Tex("Osd", Osd.W, Osd.H);
                _osd = Quad("Osd", shader, _osdTex, 4002, screen.transform, out _);
                Osd.Clear();
                _open = true;
                Upload();

                // The way the head faces now is straight ahead out of the craft.
                _ahead = Quaternion.Euler(0f, _eye.eulerAngles.y, 0f);
                Transform head = Player.Head;
                if (head != null)
                {
                    var ears = new GameObject("RadioStrike_FpvAudio");
                    Made.Add(ears);
                    ears.transform.SetParent(head, false);
                    _motor = Source(ears);
                    _motor.loop = true;
                    _motor.clip = _motorClip ??= Synth("RS_FpvMotor", 1f, (t, rnd) =>
                    {
                        // Whole cycles in the second, so the loop has no seam; two motors 3 Hz
                        // apart beat against each other.
                        float s = 0f;
                        for (int k = 1; k <= 4; k++)
                            s += (Mathf.Sin(2f * Mathf.PI * 190f * k * t) + Mathf.Sin(2f * Mathf.PI * 193f * k * t)) / k;
                        return s * 0.2f + ((float)rnd.NextDouble() * 2f - 1f) * 0.06f;
                    }, false);
                    _beep = Source(ears);
                }
                Size();
                return true;
            }
            catch (Exception e)
            {
                Main.Log.Warning("FPV goggles failed: " + e.Message);
                Close();
                return false;
            }
        }

        public static void Close()
        {
            // Bodies warmed for the thermal picture cool down with it.
            if (_thermal) { try { ThermalHeat.Clear(); } catch { } }
            foreach (var (r, mode) in Hidden)
                try { if (r != null) r.shadowCastingMode = mode; } catch { }
            Hidden.Clear();
            foreach (Object o in Made)
                try { if (o != null) { if (o is RenderTexture rt) rt.Release(); Object.Destroy(o); } } catch { }
            Made.Clear();
            _open = _frozen = _thermal = _analog = false;
            _cam = null; _rt = null; _eye = _picture = _osd = null; _snow = null;
            _videoMat = null; _snowTex = _osdTex = null;
            _motor = _beep = null;
            _adj = null; _lens = null; _grain = null;
        }

        private static Transform Quad(string name, Shader shader, Texture tex, int queue, Transform parent, out Material mat)
        {
            GameObject go = Fx.Primitive(PrimitiveType.Quad, Color.white, true, "RadioStrike_Fpv" + name);
            go.transform.SetParent(parent, false);
            mat = new Material(shader) { name = go.name, mainTexture = tex, renderQueue = queue };
            Made.Add(mat);
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        private static Texture2D Tex(string name, int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false, false) { name = "RadioStrike_Fpv" + name };
            t.wrapMode = TextureWrapMode.Clamp;
            // Snow is meant blocky; the OSD font is scaled up from single pixels anyway.
            t.filterMode = name == "Snow" ? FilterMode.Point : FilterMode.Bilinear;
            Made.Add(t);
            return t;
        }

        private static AudioSource Source(GameObject go)
        {
            var s = go.AddComponent<AudioSource>();
            // Inside the helmet, not out in the world.
            s.spatialBlend = 0f;
            s.playOnAwake = false;
            return s;
        }

        /// <summary>
        /// The picture takes the camera's field of view at the screen's distance (the car widens
        /// it after Open); the OSD takes the OSD size setting.
        /// </summary>
        private static void Size()
        {
            float h = 2f * Dist * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _picture.localPosition = new Vector3(0f, 0f, Dist);
            _picture.localScale = new Vector3(h * _cam.aspect, h, 1f);
            float w = 2f * Dist * Mathf.Tan(OsdHalfAngle * Mathf.Deg2Rad) * Mathf.Clamp(Settings.GoggleSize.Value, 0.3f, 2f);
            // A hair nearer than the picture, so nothing sorts it behind.
            _osd.localPosition = new Vector3(0f, 0f, Dist - 0.002f);
            _osd.localScale = new Vector3(w, w * Osd.H / Osd.W, 1f);
        }

        public static void Aim(Vector3 pos, Quaternion rot)
        {
            if (!IsOpen) return;
            // 360 view: the head's turn from straight ahead turns the camera on the craft.
            if (Settings.PilotFullView.Value && _eye != null) rot *= Quaternion.Inverse(_ahead) * _eye.rotation;
            _cam.transform.SetPositionAndRotation(pos, rot);
            Size();
        }

        /// <summary>
        /// Keeps the drone's own body out of its camera, which sits inside it. Its shadow stays, and
        /// Close puts it back before it becomes a wreck.
        /// </summary>
        public static void HideFromDrone(GameObject drone)
        {
            if (drone == null) return;
            foreach (Renderer r in drone.GetComponentsInChildren<Renderer>(true))
            {
                Hidden.Add((r, r.shadowCastingMode));
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        /// <summary>
        /// One video frame: video 1 shows the picture, 0 leaves it black; streak tears bright
        /// lines across it, grain is the snow over it, and breakup the analog link's own
        /// interference, seen only with the analog look. The flag is unused (always false).
        /// </summary>
        public static void Frame(float video, float streak, float grain, bool flag, float breakup)
        {
            if (!IsOpen) return;
            float v = Mathf.Clamp01(video);
            _videoMat.color = new Color(v, v, v, 1f);
            float analog = _analog ? Mathf.Clamp01(breakup) : 0f;
            bool any = streak > 0.01f || grain > 0.01f || analog > 0.01f;
            if (_snow.activeSelf != any) _snow.SetActive(any);
            // Snow moves at a video frame rate, not the headset's.
            if (!any || Time.time < _snowNext) return;
            _snowNext = Time.time + 1f / 30f;
            // A dark band rolls slowly up the picture, as a weak analog signal does.
            float roll = (1f - Time.time * 0.4f % 1f) * SnowH;
            for (int y = 0; y < SnowH; y++)
            {
                int tearFrom = Rng.NextDouble() < streak * 0.15f ? Rng.Next(SnowW) : SnowW;
                float band = Mathf.Abs(y - roll) < 5f ? analog * 0.35f : 0f;
                for (int x = 0; x < SnowW; x++)
                {
                    int n = Rng.Next(256);
                    float a = grain * (0.35f + 0.65f * n / 255f) + analog * 0.08f + band;
                    if (x >= tearFrom) { n = 255; a = Mathf.Max(a, streak); }
                    else if (band > 0f) n /= 4;
                    SnowPx[y * SnowW + x] = new Color32((byte)n, (byte)n, (byte)n, (byte)(Mathf.Clamp01(a) * 255f));
                }
            }
            _snowTex.SetPixels32(SnowPx);
            _snowTex.Apply(false);
        }

        /// <summary>Pushes the Osd canvas to the screen.</summary>
        public static void Upload()
        {
            if (!_open || _osdTex == null) return;
            _osdTex.SetPixels32(Osd.Px);
            _osdTex.Apply(false);
        }

        /// <summary>Hold the last picture: the camera stops drawing and the texture keeps its frame.</summary>
        public static void Freeze()
        {
            if (!IsOpen) return;
            _cam.enabled = false;
            _frozen = true;
        }

        public static void Unfreeze()
        {
            if (_cam != null) _cam.enabled = true;
            _frozen = false;
        }

        /// <summary>Motor whine in the ears; silent at (0, 0) or with the motor sound setting off.</summary>
        public static void Motor(float throttle01, float spin01)
        {
            if (_motor == null) return;
            float vol = Settings.PilotSound.Value ? Mathf.Clamp01(spin01) * (0.12f + 0.28f * Mathf.Clamp01(throttle01)) * Settings.Volume.Value : 0f;
            _motor.volume = vol;
            _motor.pitch = 0.6f + 0.5f * spin01 + 0.6f * throttle01;
            if (vol > 0f) { if (!_motor.isPlaying) _motor.Play(); }
            else if (_motor.isPlaying) _motor.Stop();
        }

        /// <summary>0 positive (rising), 1 alert (three quick pips), 2 negative or warning (falling).</summary>
        public static void Beep(int kind)
        {
            if (_beep == null) return;
            kind = Mathf.Clamp(kind, 0, 2);
            if (Beeps[kind] == null)
                Beeps[kind] = kind == 0 ? Synth("RS_FpvBeepGood", 0.17f, (t, r) => Tone(t, 0f, 0.07f, 1200f) + Tone(t, 0.09f, 0.16f, 1800f), false)
                    : kind == 1 ? Synth("RS_FpvBeepAlert", 0.22f, (t, r) => Tone(t, 0f, 0.05f, 2200f) + Tone(t, 0.08f, 0.13f, 2200f) + Tone(t, 0.16f, 0.21f, 2200f), false)
                    : Synth("RS_FpvBeepBad", 0.21f, (t, r) => Tone(t, 0f, 0.09f, 700f) + Tone(t, 0.11f, 0.2f, 450f), false);
            _beep.PlayOneShot(Beeps[kind], 0.6f * Settings.Volume.Value);
        }

        /// <summary>A sine between a and b seconds, with 4 ms edges so it doesn't click.</summary>
        private static float Tone(float t, float a, float b, float hz) =>
            t < a || t >= b ? 0f : Mathf.Sin(2f * Mathf.PI * hz * t) * Mathf.Min(1f, Mathf.Min(t - a, b - t) / 0.004f) * 0.5f;

        /// <summary>
        /// Analog look: colour washed out, a fisheye bend and grain on the picture, and the link's
        /// interference in the snow (Frame). The car turns it off for its crisper feed.
        /// </summary>
        public static void SetAnalog(bool on)
        {
            if (!IsOpen) return;
            _analog = on && Look();
            ApplyLook();
        }

        /// <summary>White-hot: false when the picture can't take the look here.</summary>
        public static bool SetThermal(bool on)
        {
            if (!IsOpen || on && !Look()) return false;
            if (!on && _thermal) ThermalHeat.Clear();
            // Bodies glow in the goggles' full white-hot, not night vision's dim red.
            if (on) ThermalHeat.NvgStyle = false;
            _thermal = on;
            ApplyLook();
            return true;
        }

        /// <summary>
        /// A post-process volume only the goggle camera takes: on a layer no other camera blends,
        /// added to the camera's own layers so the level's look stays.
        /// </summary>
        private static bool Look()
        {
            if (_adj != null) return true;
            try
            {
                int used = 0;
                foreach (Camera c in Camera.allCameras)
                {
                    if (c == null || c == _cam) continue;
                    var d = c.GetComponent<UniversalAdditionalCameraData>();
                    if (d != null) used |= d.volumeLayerMask.value;
                }
                int layer = 31;
                while (layer > 0 && (used & (1 << layer)) != 0) layer--;
                if (layer == 0) return false;
                var data = _cam.GetUniversalAdditionalCameraData();
                data.volumeLayerMask = data.volumeLayerMask.value | (1 << layer);
                data.renderPostProcessing = true;
                var go = new GameObject("RadioStrike_FpvLook");
                Made.Add(go);
                go.layer = layer;
                var vol = go.AddComponent<Volume>();
                vol.isGlobal = true;
                vol.priority = 9000f;
                var profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
                Made.Add(profile);
                vol.sharedProfile = profile;
                _lens = profile.Add(Il2CppType.Of<LensDistortion>(), true).Cast<LensDistortion>();
                // Positive bends the middle out like a wide cheap lens; the scale crops the
                // stretched edges back in.
                _lens.intensity.Override(0.35f);
                _lens.scale.Override(1.1f);
                _grain = profile.Add(Il2CppType.Of<FilmGrain>(), true).Cast<FilmGrain>();
                _adj = profile.Add(Il2CppType.Of<ColorAdjustments>(), true).Cast<ColorAdjustments>();
                return true;
            }
            catch (Exception e)
            {
                Main.Log.Warning("FPV goggle look not available: " + e.Message);
                _adj = null;
                return false;
            }
        }

        private static void ApplyLook()
        {
            if (_adj == null) return;
            // Thermal drains the colour and darkens the cold world, so the bodies ThermalHeat
            // lights burn white; it wins over the analog colour when both are on.
            _adj.active = _analog || _thermal;
            _adj.saturation.Override(_thermal ? -100f : -35f);
            _adj.contrast.Override(_thermal ? 40f : -12f);
            _adj.postExposure.Override(_thermal ? -1.5f : 0f);
            _lens.active = _analog;
            _grain.active = _analog || _thermal;
            _grain.intensity.Override(_analog ? 0.6f : 0.3f);
        }

        /// <summary>
        /// A mono clip of sample(t, rng) at 44.1 kHz; the random source is seeded the same each
        /// time, so a clip always sounds the same. stream is passed on as AudioClip.Create's stream.
        /// </summary>
        public static AudioClip Synth(string name, float seconds, Func<float, System.Random, float> sample, bool stream)
        {
            var rng = new System.Random(1);
            var data = new float[Math.Max(1, (int)(seconds * Rate))];
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Clamp(sample(i / (float)Rate, rng), -1f, 1f);
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, stream);
            clip.SetData(new Il2CppStructArray<float>(data), 0);
            // Kept in static fields by the callers, so it must outlive unused-asset unloads.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}
