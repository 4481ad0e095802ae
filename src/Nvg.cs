using System;
using BoneLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RadioStrike
{
    /// <summary>
    /// Night vision for the flight helmet: goggles on a flip-up mount at the front of the helmet.
    /// Flip them down to switch the picture on - the goggles click into place, then the world
    /// goes green (or white): phosphor tint, crushed dark end, a little grain, a black eye
    /// vignette, and an illuminator in front of the eye. Flip them up and they're off.
    ///
    /// The picture is a post-process Volume on the layer the player's cameras take effects from.
    /// </summary>
    internal static class Nvg
    {
        static GameObject _go;
        static Volume _vol;
        static ChannelMixer _mix;
        static ColorAdjustments _adj;
        static bool _on, _failed;
        static bool _hidden;
        static bool _whiteWas;
        static int _modeWas = -1;
        static bool _thermalOn;
        static float _flipAt = -10f;
        static bool _lobbyWas = false;
        static float _cool;
        static float _warm = 0f;
        static float _gainWas = -1f;
        static bool _flipDown, _switched;
        static GameObject _flap;
        static Transform _flapSwing;
        static Light _ir;
        const float UpAngle = -105f;
        static AudioSource _src, _whine;
        static AudioClip _clickDown, _clickUp, _whineClip;
        static Vector3 _prevL, _prevR;
        static bool _havePrev;

        /// <summary>Down-stroke of the helmet switch, in seconds.</summary>
        const float FlipTime = 0.32f;
        static Mesh _cyl, _box;
        static Material _housing, _rubber, _lens, _metal;
        static readonly System.Collections.Generic.List<(Camera, VolumeFrameworkUpdateMode)> _modes
            = new System.Collections.Generic.List<(Camera, VolumeFrameworkUpdateMode)>();

        public static bool On { get { return _on; } }
        public static UnityEngine.Transform EyeTransform() { return Eye(); }
        /// <summary>
        /// Counts as seeing only once the warm-up is past a quarter. _warm climbs at 1/0.6 per
        /// second, so that is about 0.15 s after the switch, and it stays false while the picture
        /// is hidden for flying.
        /// </summary>
        public static bool Seeing { get { return _on && !_hidden && _vol != null && _warm > 0.25f; } }

        /// <summary>True when the selected mode is one of the thermal ones.</summary>
        public static bool Thermal { get { return Settings.NvgMode == NvgModeKind.GreenThermal
                                               || Settings.NvgMode == NvgModeKind.WhiteThermal; } }
        public static bool White { get { return Settings.NvgMode == NvgModeKind.White
                                             || Settings.NvgMode == NvgModeKind.WhiteThermal; } }

        /// <summary>The helmet switch, up or down.</summary>
        public static void Toggle()
        {
            // The swing knocks the controller; a second flip inside it would read as a button spam
            if (Time.time - _flipAt < FlipTime + 0.05f) return;
            // Only switching on needs the volume. Once Ensure has failed it keeps returning false,
            // so this warning repeats on every try.
            if (!_on && !Ensure())
            {
                Radio.Notify("Night Vision", "Night vision isn't available here.",
                    BoneLib.Notifications.NotificationType.Warning, 2f, true);
                return;
            }
            _flipDown = !_on;
            _flipAt = Time.time;
            _switched = false;
            // Going up, the picture and light go at once. Going down, Switch(true) waits for
            // Animate at 0.22 s.
            if (!_flipDown) Switch(false);   // coming up: the picture goes now, the flip follows
            Sound(_flipDown ? _clickDown : _clickUp, 0.5f);
            ShowFlap(true);
        }

        public static void Off()
        {
            if (_on) Switch(false);      // no clatter: this is us cleaning up
            ShowFlap(false);
            // Pushing the flip time far into the past makes Animate treat the swing as long over
            // and lets the next Toggle through at once.
            _flipAt = -10f;
        }

        public static void Tick()
        {
            try
            {
                if (!Settings.Enabled.Value)
                {
                    if (_on) Off();
                    return;
                }
                // A multiplayer lobby belongs to the host, not the mod.
                bool inLobby = Net.InLobby;
                // Any change into or out of a lobby switches the goggles off, on either edge.
                if (inLobby != _lobbyWas) { _lobbyWas = inLobby; if (_on) Off(); }
                Input();
                Animate();
                if (_thermalOn) { _thermalOn = false; ThermalHeat.Clear(); ThermalHeat.NvgStyle = false; }
                if (!_on || _vol == null) return;
                // While flying, the picture is hidden by weight only and _on stays true, so it
                // comes back as it was when flying ends.
                bool hide = FpvPilot.Flying;
                if (hide != _hidden)
                {
                    _hidden = hide;
                    // The weight drops to 0 but the volume stays enabled, so nothing needs
                    // rebuilding when it is shown again.
                    _vol.weight = hide ? 0f : 1f;
                    IrLight(!hide);
                    RefreshCameras();
                }
                // Switching modes switches the picture.
                if ((int)Settings.NvgMode != _modeWas) { Phosphor(); RefreshCameras(); }
                // The dial moved the gain: light the air for it and redo the picture
                if (Settings.NvgBrightness.Value != _gainWas)
                {
                    _gainWas = Settings.NvgBrightness.Value;
                    Exposure();
                    if (!_hidden) IrLight(true);
                    RefreshCameras();
                }
                // Warm-up: the tube takes a beat to come alive
                if (_warm < 1f)
                {
                    _warm = Mathf.Min(1f, _warm + Time.deltaTime / 0.6f);
                    Exposure();
                    RefreshCameras();
                }
                // The image tube's own hiss
                if (_whine == null && _whineClip != null)
                {
                    _whine = MakeSource("RadioStrike_NvgWhine");
                    if (_whine != null) { _whine.clip = _whineClip; _whine.loop = true; _whine.Play(); }
                }
                // 0.035 of the master volume, and silent while the picture is hidden.
                if (_whine != null) _whine.volume = 0.035f * Settings.Volume.Value * (_hidden ? 0f : 1f);
            }
            catch { }
        }

        // ===== putting them on =====

        static void Input()
        {
            // One cooldown covers both keyboard and gesture, so a key press also blocks flicks for
            // 0.4 s.
            if (Time.time < _cool) return;

            // Keyboard, so it can also be checked on a computer
            if (Main.IsWindows)
            {
                try
                {
                    var kb = UnityEngine.InputSystem.Keyboard.current;
                    if (kb != null && kb.nKey.wasPressedThisFrame)
                    {
                        _cool = Time.time + 0.4f; Toggle(); return;
                    }
                }
                catch { }
            }

            // In VR: a flick of a hand up by the helmet. The hand may not be holding anything.
            if (!Settings.NvgGesture.Value || FpvPilot.ControlsLocked) { _havePrev = false; return; }
            var head = Player.Head;
            var l = Player.LeftController;
            var r = Player.RightController;
            if (head == null || l == null || r == null) { _havePrev = false; return; }
            var lp = l.transform.position;
            var rp = r.transform.position;
            // The floor on dt keeps the speed division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Needs a previous frame. Every early return above clears _havePrev, so a hand jump
            // after a gap is not read as speed.
            if (_havePrev && (Flick(head, lp, _prevL, dt, Player.LeftHand)
                           || Flick(head, rp, _prevR, dt, Player.RightHand)))
            {
                _cool = Time.time + 0.8f;   // no flutter on the way down
                Toggle();
            }
            _prevL = lp; _prevR = rp; _havePrev = true;
        }

        static bool Flick(Transform head, Vector3 now, Vector3 before, float dt, Il2CppSLZ.Marrow.Hand hand)
        {
            // The switch spot is 0.11 m above and 0.07 m in front of the head. A hand counts if it
            // is within 0.15 m of it now or a frame ago, so a fast flick that leaves the zone
            // still registers.
            var towards = now - (head.position + head.up * 0.11f + head.forward * 0.07f);
            if (towards.magnitude > 0.15f)
            {
                towards = before - (head.position + head.up * 0.11f + head.forward * 0.07f);
                if (towards.magnitude > 0.15f) return false;
            }
            // The vertical speed along the head's up axis, in m/s. A 2 cm drop in a 1/90 s frame
            // is -1.8 m/s, past the 1.1 threshold.
            float up = Vector3.Dot(now - before, head.up) / dt;
            // The direction depends on the state: a downward flick when off and an upward one when
            // on, the same way the goggles move.
            if (!(_on ? up > 1.1f : up < -1.1f)) return false;
            try
            {
                // A hand holding something never flips the goggles. If the lookup throws, the
                // flick still counts.
                if (hand != null && Player.GetObjectInHand(hand) != null) return false;
            }
            catch { }
            return true;
        }

        // ===== the goggles on their mount =====

        static void Animate()
        {
            float since = Time.time - _flipAt;
            // The fallback hide for any swing. After FlipTime + 0.25 = 0.57 s the model is put
            // away whatever the state, so a stray ShowFlap never leaves it hanging.
            if (since > FlipTime + 0.25f)
            {
                if (_flap != null && _flap.activeSelf) ShowFlap(false);
                return;
            }
            if (_flap == null || _flapSwing == null)
            {
                // No model to swing: the switch is still thrown on the way down.
                if (_flipDown && !_switched && since >= 0.22f) { _switched = true; Switch(true); }
                return;
            }
            float a;
            if (_flipDown)
            {
                // A hinged thing accelerating: slow at first, quick at the end, and a touch of
                // settle when it's home - it isn't a motor doing it.
                float t = Mathf.Clamp01(since / 0.2f);
                // Quadratic ease-in over 0.2 s from -105 degrees to 0. At 0.1 s, t = 0.5, so the
                // goggles are at -105 * (1 - 0.25), about -79 degrees: still mostly up.
                a = Mathf.Lerp(UpAngle, 0f, t * t);
                // Once home, a damped wobble of at most 6 degrees. It rings at 40 rad/s and falls
                // by e^-25 per second, so about 0.04 s later it is down to roughly a third.
                if (t >= 1f)
                    a = -6f * Mathf.Exp(-(since - 0.2f) * 25f) * Mathf.Sin((since - 0.2f) * 40f);
                // The click: the switch is thrown a beat before the tubes are in front of the eyes
                if (!_switched && since >= 0.22f) { _switched = true; Switch(true); }
                // From 0.3 s the goggles are on the eyes and the picture takes over, so the model
                // is hidden before the fallback hide in the branch above.
                if (since > 0.3f) { ShowFlap(false); return; }
            }
            else
            {
                float t = Mathf.Clamp01(since / 0.22f);
                // Ease-out for the way up: quick off the eyes, slowing toward -105 degrees by 0.22
                // s.
                a = Mathf.Lerp(0f, UpAngle, 1f - (1f - t) * (1f - t));
            }
            _flapSwing.localRotation = Quaternion.Euler(a, 0f, 0f);
        }

        static void Switch(bool on)
        {
            _on = on;
            _hidden = false;
            IrLight(on);
            Cameras(on);
            if (_vol != null)
            {
                _vol.enabled = on;      // an inactive volume is skipped by the volume stack
                _vol.weight = on ? 1f : 0f;
                // Every switch-on restarts the warm-up from dark. Switching off sets it to 1 so
                // the warm-up branch in Tick stays idle.
                _warm = on ? 0f : 1f;
                if (on) { Phosphor(); Exposure(); }
                RefreshCameras();
            }
            try
            {
                if (on)
                {
                    if (_whineClip == null)
                        _whineClip = FpvGoggles.Synth("RS_NvgWhine", 1f,
                            (t, rnd) => Mathf.Sin(t * Mathf.PI * 2f * 12000f) * 0.25f
                                      + Mathf.Sin(t * Mathf.PI * 2f * 9000f) * 0.12f, false);
                    if (_whine == null) _whine = MakeSource("RadioStrike_NvgWhine");
                    // The hiss starts silent. Tick sets its level from the volume setting each
                    // frame.
                    if (_whine != null) { _whine.clip = _whineClip; _whine.loop = true; _whine.volume = 0f; _whine.Play(); }
                }
                else if (_whine != null) _whine.Stop();
            }
            catch { }
        }

        // ===== the picture =====

        static bool Ensure()
        {
            if (_vol != null) return true;
            if (_failed) return false;
            try
            {
                // The camera's own volume layer, or the object is never blended in anywhere
                int layer = PlayerVolumeLayer();
                if (layer < 0) throw new Exception("no camera takes effects from any layer");
                _go = new GameObject("RadioStrike_NightVision");
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _go.layer = layer;
                _vol = _go.AddComponent<Volume>();
                _vol.isGlobal = true;
                // A high priority so this profile's overrides win over the scene's own global
                // volumes.
                _vol.priority = 8000f;
                var profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
                // The profile exists only in memory. This flag keeps an unused-asset sweep from
                // unloading it while the volume still points at it.
                profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _vol.sharedProfile = profile;

                _mix = profile.Add(Il2CppType.Of<ChannelMixer>(), true).Cast<ChannelMixer>();
                _adj = profile.Add(Il2CppType.Of<ColorAdjustments>(), true).Cast<ColorAdjustments>();
                _adj.saturation.Override(0f);
                _adj.contrast.Override(14f);
                _adj.hueShift.Override(0f);
                _adj.colorFilter.Override(Color.white);

                // The classic dark-end trick: more blacks crushed, signal kept
                try
                {
                    var lgg = profile.Add(Il2CppType.Of<LiftGammaGain>(), true).Cast<LiftGammaGain>();
                    lgg.lift.Override(new Vector4(1f, 1f, 1f, 0.035f));
                    lgg.gamma.Override(new Vector4(1f, 1f, 1f, 0.05f));
                    lgg.gain.Override(new Vector4(1f, 1f, 1f, 0f));
                }
                catch { }

                // A little of the image tube's own buzz
                try
                {
                    var grain = profile.Add(Il2CppType.Of<FilmGrain>(), true).Cast<FilmGrain>();
                    grain.intensity.Override(0.75f);
                    grain.response.Override(0.25f);
                }
                catch { }

                // The rubber eye surround
                try
                {
                    var vig = profile.Add(Il2CppType.Of<UnityEngine.Rendering.Universal.Vignette>(), true).Cast<UnityEngine.Rendering.Universal.Vignette>();
                    vig.color.Override(Color.black);
                    vig.center.Override(new Vector2(0.5f, 0.5f));
                    vig.intensity.Override(0.52f);
                    vig.smoothness.Override(0.28f);
                    vig.rounded.Override(true);
                }
                catch { }

                // The volume is built off. Only Switch turns it on, so building during a flip
                // never flashes the picture early.
                _vol.enabled = false;
                _vol.weight = 0f;
                _clickDown = FpvGoggles.Synth("RS_NvgDown", 0.12f,
                    (t, rnd) => (t < 0.012f ? 1f : Mathf.Exp(-(t - 0.012f) * 90f)) * ((float)rnd.NextDouble() * 2f - 1f) * 0.9f
                              + Mathf.Sin(t * Mathf.PI * 2f * 1800f) * Mathf.Exp(-t * 60f) * 0.4f, false);
                _clickUp = FpvGoggles.Synth("RS_NvgUp", 0.10f,
                    (t, rnd) => (t < 0.008f ? 1f : Mathf.Exp(-(t - 0.008f) * 110f)) * ((float)rnd.NextDouble() * 2f - 1f) * 0.8f
                              + Mathf.Sin(t * Mathf.PI * 2f * 2400f) * Mathf.Exp(-t * 70f) * 0.3f, false);
                Main.Log.Msg("Night vision ready (effects layer " + layer + ")");
                return true;
            }
            catch (Exception e)
            {
                // The failure sticks for the session: Ensure never retries and the partly built
                // object is thrown away.
                _failed = true;
                Main.Log.Warning("Night vision not available: " + e.Message);
                try { if (_go != null) UnityEngine.Object.Destroy(_go); } catch { }
                _go = null;
                _vol = null;
                return false;
            }
        }

        /// <summary>Phosphor-green in green mode, near-greyscale in white mode: every output
        /// channel takes the luminance mix, scaled per channel.</summary>
        static void Phosphor()
        {
            if (_mix == null) return;
            _whiteWas = White;
            _modeWas = (int)Settings.NvgMode;
            // The per-channel scale of the luminance. In green mode red gets 0.32 and blue 0.36 of
            // what green gets.
            var k = _whiteWas ? new Vector3(0.52f, 0.84f, 1.0f) : new Vector3(0.32f, 1f, 0.36f);
            void Row(ClampedFloatParameter r, ClampedFloatParameter g, ClampedFloatParameter b, float v)
            {
                // 30/59/11 sums to 100, the mixer's percent scale, so each output is v times the
                // luminance: a luma-weighted grey turned into one tint.
                r.Override(30f * v); g.Override(59f * v); b.Override(11f * v);
            }
            Row(_mix.redOutRedIn, _mix.redOutGreenIn, _mix.redOutBlueIn, k.x);
            Row(_mix.greenOutRedIn, _mix.greenOutGreenIn, _mix.greenOutBlueIn, k.y);
            Row(_mix.blueOutRedIn, _mix.blueOutGreenIn, _mix.blueOutBlueIn, k.z);
        }

        internal static void SetRow(ClampedFloatParameter r, ClampedFloatParameter g, ClampedFloatParameter b,
                                    float red, float green, float blue)
        {
            r.Override(red); g.Override(green); b.Override(blue);
        }

        /// <summary>Exposure follows the gain dial, rising from -4 stops as the tube warms up.</summary>
        static void Exposure()
        {
            if (_adj == null) return;
            // The gain is clamped to 0.3..2.5, so the full exposure ranges from 0.84 to 7 EV. At a
            // gain of 1 it is 2.8.
            float ev = 2.8f * Mathf.Clamp(Settings.NvgBrightness.Value, 0.3f, 2.5f);
            // Squaring makes the warm-up slow at first. At a gain of 1 with _warm at 0.5, exposure
            // is -4 + 6.8 * 0.25 = -2.3 EV.
            float warm = _warm * _warm;
            _adj.postExposure.Override(Mathf.Lerp(-4f, ev, warm));
        }

        /// <summary>
        /// The player's own volume layer - the one their cameras take effects from.
        /// </summary>
        static int PlayerVolumeLayer()
        {
            int mask = 0;
            foreach (var cam in Camera.allCameras)
            {
                if (cam == null) continue;
                if (cam.gameObject.name.StartsWith("RadioStrike")) continue;
                var d = cam.GetComponent<UniversalAdditionalCameraData>();
                if (d == null) continue;
                // A stereo or main camera is the player's, and its mask wins outright. Otherwise
                // the first camera with URP data is kept as a fallback.
                if (cam.stereoTargetEye != StereoTargetEyeMask.None || cam == Camera.main)
                {
                    mask = d.volumeLayerMask.value;
                    break;
                }
                if (mask == 0) mask = d.volumeLayerMask.value;
            }
            // A zero mask means no camera blends any layer, and Ensure turns that into a failure.
            if (mask == 0) return -1;
            if ((mask & 1) != 0) return 0;          // Default - always in play
            // Otherwise the lowest set layer in the mask, e.g. a mask of 0b1000 gives layer 3.
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) return i;
            return -1;
        }

        /// <summary>A volume swap doesn't reach into a running camera's own volume stack, so the
        /// stacks are updated by hand.</summary>
        static void RefreshCameras()
        {
            try
            {
                foreach (var cam in Camera.allCameras)
                {
                    if (cam == null) continue;
                    try { cam.UpdateVolumeStack(); } catch { }
                }
            }
            catch { }
        }

        // ===== their weight on the body =====

        /// <summary>Goggles hung off the helmet, in front of the eyes, shown while they swing.</summary>
        static void ShowFlap(bool show)
        {
            try
            {
                // Hiding never builds anything. Only a show call creates the model.
                if (!show) { if (_flap != null) _flap.SetActive(false); return; }
                var head = Eye();
                if (head == null) return;
                if (_flap == null) BuildGoggles();
                if (_flap == null) return;
                // The model is re-parented each show, because the eye camera can change between
                // flips.
                if (_flap.transform.parent != head) _flap.transform.SetParent(head, false);
                // The helmet is right on the camera's nose-cone, so the tubes are hung well forward
                // to be seen at all.
                _flap.transform.localPosition = new Vector3(0f, 0.085f, 0.06f);
                _flap.transform.localRotation = Quaternion.identity;
                // Start from where the goggles were: up when flipping down, down when flipping up
                _flapSwing.localRotation = Quaternion.Euler(_flipDown ? UpAngle : 0f, 0f, 0f);
                _flap.SetActive(true);
            }
            catch { }
        }

        static void BuildGoggles()
        {
            UnityEngine.Mesh Prim(PrimitiveType type)
            {
                // A throwaway primitive just to borrow its built-in mesh. The mesh outlives the
                // destroyed object.
                var o = GameObject.CreatePrimitive(type);
                var m = o.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(o);
                return m;
            }
            if (_cyl == null) _cyl = Prim(PrimitiveType.Cylinder);
            if (_box == null) _box = Prim(PrimitiveType.Cube);
            if (_housing == null)
                _housing = Missile.Paint(new Color(.07f, .075f, .065f), .35f, .2f, Color.black);
            if (_rubber == null)
                _rubber = Missile.Paint(new Color(.025f, .025f, .025f), .15f, 0f, Color.black);
            if (_metal == null)
                _metal = Missile.Paint(new Color(.18f, .18f, .19f), .6f, .8f, Color.black);
            if (_lens == null)
                _lens = Missile.Paint(new Color(.04f, .1f, .08f), .97f, .7f, new Color(.02f, .12f, .05f));
            // If painting fails, nothing is built and _flap stays null, so ShowFlap simply shows
            // nothing.
            if (_housing == null) return;

            _flap = new GameObject("RadioStrike_NVG");
            UnityEngine.Object.DontDestroyOnLoad(_flap);
            var swing = new GameObject("Swing").transform;   // pivots on the hinge axis, at the bottom
            GameObject Piece(string name, Mesh mesh, Material mat, Vector3 pos, Vector3 scale, Vector3 euler)
            {
                var g = new GameObject(name);
                g.transform.SetParent(swing, false);
                g.transform.localPosition = pos;
                g.transform.localRotation = Quaternion.Euler(euler);
                g.transform.localScale = scale;
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = g.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                return g;
            }
            swing.SetParent(_flap.transform, false);
            _flapSwing = swing;
            // Where the tubes sit relative to the hinge
            var tube = new Vector3(0f, -0.085f, -0.06f);
            var lie = new Vector3(90f, 0f, 0f);   // cylinders stand up by default
            bool hasModel = false;
            try
            {
                var kit = new GameObject("Binocular").transform;
                kit.SetParent(swing, false);
                kit.localPosition = new Vector3(0f, -0.075f, 0.072f);
                // When the model kit builds, it replaces the primitive tubes, bridge, knob, LED
                // and dovetail. The arm and mount are always built.
                hasModel = ModelKit.Build("nvg", kit, null);
                if (hasModel)
                {
                    foreach (var r in kit.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        r.shadowCastingMode = ShadowCastingMode.Off;
                        r.receiveShadows = false;
                    }
                }
                else UnityEngine.Object.Destroy(kit.gameObject);
            }
            catch { hasModel = false; }
            // Without the kit, one tube set for each eye, 3.2 cm to either side of the centre
            // line.
            foreach (float s in (hasModel ? new float[0] : new[] { -1f, 1f }))
            {
                float sx = 0.032f * s;
                Piece("Tube", _cyl, _housing, tube + new Vector3(sx, 0f, 0.10f),
                  new Vector3(.042f, .042f, .042f), lie);
                Piece("Eyecup", _cyl, _rubber, tube + new Vector3(sx, 0f, 0.052f),
                  new Vector3(.046f, .008f, .046f), lie);
                Piece("FocusRing", _cyl, _rubber, tube + new Vector3(sx, 0f, 0.128f),
                  new Vector3(.046f, .006f, .046f), lie);
                Piece("Objective", _cyl, _housing, tube + new Vector3(sx, 0f, 0.150f),
                  new Vector3(.047f, .012f, .047f), lie);
                Piece("Lens", _cyl, _lens, tube + new Vector3(sx, 0f, 0.1625f),
                  new Vector3(.038f, .0015f, .038f), lie);
            }
            if (!hasModel)
            {
                Piece("Bridge", _box, _housing, tube + new Vector3(0f, 0.004f, 0.10f),
                  new Vector3(.03f, .03f, .06f), Vector3.zero);       // the nose piece between the eyes
                Piece("PowerKnob", _cyl, _rubber, tube + new Vector3(0f, 0.024f, 0.09f),
                  new Vector3(.016f, .006f, .016f), Vector3.zero);
                Piece("IRLed", _cyl, _lens, tube + new Vector3(0f, 0.004f, 0.131f),
                  new Vector3(.010f, .0020f, .010f), lie);
            }

            // The arm down from the hinge, and the dovetail the goggles hang on
            Piece("Arm", _box, _metal, new Vector3(0f, -0.040f, 0.022f),
              new Vector3(.018f, .075f, .010f), new Vector3(-18f, 0f, 0f));
            if (!hasModel)
                Piece("Dovetail", _box, _metal, tube + new Vector3(0f, 0.022f, 0.085f),
                  new Vector3(.020f, .012f, .030f), Vector3.zero);

            // The mount on the helmet: a shoe, then on the shoe the hinge
            var mount = new GameObject("Mount").transform;
            mount.SetParent(_flap.transform, false);
            Piece("Shoe", _box, _metal, new Vector3(0f, 0.008f, -0.010f), new Vector3(.045f, .030f, .022f), Vector3.zero).transform.SetParent(mount, false);
            Piece("Hinge", _cyl, _metal, Vector3.zero, new Vector3(.012f, .025f, .012f),
              new Vector3(0f, 0f, 90f)).transform.SetParent(mount, false);

            _flap.SetActive(false);
        }

        /// <summary>The illuminator at the front of the goggles: a white spot light from the eye,
        /// as strong as the gain dial says.</summary>
        static void IrLight(bool on)
        {
            try
            {
                if (!on)
                {
                    if (_ir != null) _ir.enabled = false;
                    return;
                }
                var eye = Eye();
                if (eye == null) return;
                if (_ir == null)
                {
                    var go = new GameObject("RadioStrike_NvgIR");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _ir = go.AddComponent<Light>();
                    _ir.type = LightType.Spot;
                    _ir.shadows = LightShadows.None;
                    _ir.color = Color.white;
                }
                // The light is only re-seated when the eye changes. Its strength is set on every
                // call, so gain changes apply.
                if (_ir.transform.parent != eye)
                {
                    _ir.transform.SetParent(eye, false);
                    // The light sits 10 cm forward and 2 cm up from the eye, so it lights the
                    // scene ahead rather than the helmet.
                    _ir.transform.localPosition = new Vector3(0f, 0.02f, 0.1f);  // the helmet nose-cone forward of the camera
                    _ir.transform.localRotation = Quaternion.identity;
                }
                _ir.spotAngle = 75f;
                _ir.range = 60f;
                // The same 0.3..2.5 clamp as exposure, so the light runs from 0.66 to 5.5
                // intensity.
                _ir.intensity = 2.2f * Mathf.Clamp(Settings.NvgBrightness.Value, 0.3f, 2.5f);
                _ir.enabled = true;
            }
            catch { }
        }

        static void Cameras(bool on)
        {
            try
            {
                if (on)
                {
                    foreach (var cam in Camera.allCameras)
                    {
                        if (cam == null) continue;
                        if (cam.gameObject.name.StartsWith("RadioStrike")) continue;
                        try
                        {
                            var m = cam.GetVolumeFrameworkUpdateMode();
                            if (m != VolumeFrameworkUpdateMode.EveryFrame)
                            {
                                // Only cameras whose mode was changed are recorded, so switching
                                // off restores just those and leaves the rest alone.
                                _modes.Add((cam, m));
                                cam.SetVolumeFrameworkUpdateMode(VolumeFrameworkUpdateMode.EveryFrame);
                            }
                        }
                        catch { }
                    }
                }
                else
                {
                    // Switching off puts each recorded camera back to its old update mode. A
                    // camera destroyed since then is skipped.
                    foreach (var pair in _modes)
                    {
                        try { if (pair.Item1 != null) pair.Item1.SetVolumeFrameworkUpdateMode(pair.Item2); }
                        catch { }
                    }
                    _modes.Clear();
                }
            }
            catch { }
        }

        static Transform Eye()
        {
            try
            {
                foreach (var cam in Camera.allCameras)
                {
                    // The first enabled stereo camera drawing to the screen. Render-texture
                    // cameras and this mod's own are skipped, then the main camera, then the head.
                    if (cam != null && cam.enabled && cam.targetTexture == null
                        && !cam.gameObject.name.StartsWith("RadioStrike")
                        && cam.stereoTargetEye != StereoTargetEyeMask.None)
                        return cam.transform;
                }
                if (Camera.main != null) return Camera.main.transform;
            }
            catch { }
            return Player.Head;
        }

        static AudioSource MakeSource(string name)
        {
            var head = Player.Head;
            if (head == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(head, false);
            var s = go.AddComponent<AudioSource>();
            // 2D sound: the clicks and hiss are heard inside the helmet, not placed in the world.
            s.spatialBlend = 0f;
            s.playOnAwake = false;
            return s;
        }

        static void Sound(AudioClip clip, float vol)
        {
            if (clip == null) return;
            try
            {
                if (_src == null) _src = MakeSource("RadioStrike_NvgClick");
                // Clicks are scaled by the master volume setting and can overlap through
                // PlayOneShot.
                if (_src != null) _src.PlayOneShot(clip, vol * Settings.Volume.Value);
            }
            catch { }
        }
    }
}
