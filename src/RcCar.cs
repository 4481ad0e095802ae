// Radio-controlled car — drives around under its own power (gas/brake/steer), and
// when it hits something at a good clip it goes off with a little bang. There's a knob
// for turning that off. Spawned in front of you; A flips it over, B gets out. Built
// from the rccar model, or out of primitives if that isn't there, and it explodes
// with the same booming as the mortar.

using System;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;

namespace RadioStrike
{
    internal static class RcCar
    {
        public static MelonPreferences_Entry<bool> ExplodeOnHit;
        public static MelonPreferences_Entry<float> TopSpeed;
        public static MelonPreferences_Entry<float> HitSpeed;

        private static GameObject _car;
        private static Rigidbody _rb;
        private static GameObject _led;
        private static AudioSource _motor;
        private static readonly Transform[] _spin = new Transform[4];
        private static readonly Transform[] _hang = new Transform[4];
        private static readonly float[] _dist = new float[4];
        /// <summary>Other players' cars in our world, by player id. Each is a copy
        /// we build ourselves and drive from what they send.</summary>
        private static readonly Dictionary<byte, Ghost> _ghosts = new Dictionary<byte, Ghost>();
        private static readonly List<byte> _ghostDrop = new List<byte>();

        private sealed class Ghost
        {
            public GameObject Go;
            public Rigidbody Rb;
            public AudioSource Motor;
            public Transform[] Hang;
            public Transform[] Spin;
            public Vector3 Pos, PrevPos, Vel;
            public Quaternion Rot;
            public float Speed, Steer, WheelSpin;
            public float Heard, PrevHeard;
        }

        private static bool _driving;          // we're the ones at the sticks
        private static bool _cam;              // the goggle camera is showing the car's view
        private static float _endAt = -1f;     // set once it's popped — a moment left over to keep the picture up while the thing goes off
        private static float _spawnTime;
        private static float _steer;
        private static float _wheelSpin;
        private static readonly Vector3[] WheelLocal = new Vector3[]
        {
            new Vector3(-TrackX, AnchorY, +AxleZ), new Vector3(+TrackX, AnchorY, +AxleZ),
            new Vector3(-TrackX, AnchorY, -AxleZ), new Vector3(+TrackX, AnchorY, -AxleZ),
        };
        /// <summary>
        /// Suspension ray reach is Rest + WheelR = 0.14 m below each wheel anchor. _dist moves
        /// between the hit distance and that full reach.
        /// </summary>
        private const float TrackX = 0.175f, AxleZ = 0.19f, AnchorY = -0.02f, WheelR = 0.07f, Rest = 0.07f;
        private const float Mass = 7f;
        // Every layer but 8.
        private const int GroundMask = ~(1 << 8);
        // Lobby event ids for the car's state, its blast and its removal.
        private const byte RcStateEvent = 5, RcBoomEvent = 6, RcGoneEvent = 7;
        // Onboard camera: same FPV goggles as the drone, just low down looking along
        // its nose.
        private static Quaternion _camRot = Quaternion.identity;
        private static readonly Vector3 CamLocal = new Vector3(0f, 0.046f, 0.232f);
        private static float _hudNext;
        // The last physics step's velocity. A crash is read off the change from
        // one step to the next, in FixedTick, and not off rb.velocity in Update —
        // by that point the solver has already bounced it off whatever was hit.
        private static Vector3 _lastVel;
        private static bool _hadLastVel;
        // An explosion raised while the solver is still going is deferred to the
        // next frame rather than spawned inline.
        private static bool _pendingBoom;
        private static Vector3 _boomAt;

        private static readonly Color Shell = new Color(0.32f, 0.33f, 0.3f);
        private static readonly Color Chassis = new Color(0.06f, 0.06f, 0.07f);
        private static readonly Color Alu = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color ShockGreen = new Color(0.35f, 0.85f, 0.15f);
        private static readonly Color C4 = new Color(0.72f, 0.66f, 0.5f);
        private static readonly Color Tape = new Color(0.1f, 0.1f, 0.1f);
        private static readonly Color Pipe = new Color(0.28f, 0.3f, 0.22f);

        private static float _gas, _brake, _steerIn;
        private static bool _saved;
        private static RemapRig _rr;
        private static ControllerRig _cr;
        private static bool _jumpWas;
        private static float _maxVelWas;
        private static bool _menuTapWas; // wrist/other taps won't pop the Bonelab menu while driving

        public static bool Driving { get { return _driving; } }
        public static bool Exists { get { return _car != null; } }
        public static Vector3 Position { get { return _car != null ? _car.transform.position : Vector3.zero; } }

        public static void InitSettings(MelonPreferences_Category cat)
        {
            ExplodeOnHit = cat.CreateEntry("RcExplodeOnHit", true, "RC car explodes when it hits something hard");
            TopSpeed = cat.CreateEntry("RcTopSpeed", 11f, "RC car top speed (m/s)");
            HitSpeed = cat.CreateEntry("RcHitSpeed", 3.5f, "RC car: how fast it has to be going to explode on a hit (m/s)");
        }

        // ------------------------------------------------------------ build
        private static GameObject Part(Transform parent, PrimitiveType t, Vector3 lp, Vector3 ls, Color c,
            Vector3 euler = default(Vector3), bool unlit = false)
        {
            GameObject g = Fx.Primitive(t, c, unlit, "Part");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = lp;
            g.transform.localRotation = Quaternion.Euler(euler);
            g.transform.localScale = ls;
            return g;
        }

        /// <summary>A cylinder rod of the given diameter and length, tilted about
        /// local X (90 lays it along local Z).</summary>
        private static GameObject RodZ(Transform p, Vector3 lp, float diameter, float length, Color c, float tilt = 90f)
        {
            // Unity's cylinder is 2 units tall, so the Y scale is half the length.
            return Part(p, PrimitiveType.Cylinder, lp, new Vector3(diameter, length * 0.5f, diameter), c,
                new Vector3(tilt, 0f, 0f));
        }

        private static void Build(Vector3 pos, Quaternion rot)
        {
            _car = new GameObject("RS_RcCar");
            _car.transform.SetPositionAndRotation(pos, rot);
            Transform root = _car.transform;

            // One box collider for the whole body.
            GameObject colH = new GameObject("Collider");
            colH.transform.SetParent(root, false);
            BoxCollider col = colH.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.015f, 0f);
            col.size = new Vector3(0.3f, 0.09f, 0.56f);

            // The model body first, the primitive one only if it isn't there.
            Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
            bool loaded = false;
            try
            {
                loaded = ModelKit.Build("rccar", root, parts);
            }
            catch (Exception ex) { Main.Log.Warning("RC car model: " + ex.Message); }

            if (!loaded)
            {
            // The body — flat dark plate the gear sits on.
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, -0.025f, 0f), new Vector3(0.20f, 0.018f, 0.50f), Chassis);
            // Front and rear bumpers
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, -0.015f, 0.27f), new Vector3(0.24f, 0.030f, 0.030f), Chassis,
                new Vector3(-20f, 0f, 0f));
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, -0.01f, -0.27f), new Vector3(0.200f, 0.035f, 0.025f), Chassis);
            // Suspension arms toward the wheels.
            for (int side = -1; side <= 1; side += 2)
            {
                Part(root, PrimitiveType.Cube,
                    new Vector3(side * 0.1f, -0.025f, AxleZ), new Vector3(0.13f, 0.012f, 0.030f), Chassis);
                Part(root, PrimitiveType.Cube,
                    new Vector3(side * 0.1f, -0.025f, -AxleZ), new Vector3(0.13f, 0.012f, 0.030f), Chassis);
            }

            // Shell strapped to the top, nose slanting
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.005f, -0.04f), new Vector3(0.17f, 0.045f, 0.30f), Shell);
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0f, 0.15f), new Vector3(0.15f, 0.030f, 0.14f), Shell,
                new Vector3(8f, 0f, 0f));
            // Front plate and its bracket
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.060f, 0.170f), new Vector3(0.260f, 0.050f, 0.010f), Chassis);
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.035f, 0.165f), new Vector3(0.07f, 0.06f, 0.012f), Alu);

            // Shock absorbers — green cylinders with black caps
            for (int side = -1; side <= 1; side += 2)
            {
                Part(root, PrimitiveType.Cylinder,
                    new Vector3(side * 0.1f, 0.055f, 0.185f), new Vector3(0.034f, 0.026f, 0.034f), ShockGreen,
                    new Vector3(0f, 0f, side * -18f));
                Part(root, PrimitiveType.Cylinder,
                    new Vector3(side * 0.112f, 0.020f, 0.185f), new Vector3(0.026f, 0.022f, 0.026f), Tape,
                    new Vector3(0f, 0f, side * -18f));
                Part(root, PrimitiveType.Sphere,
                    new Vector3(side * 0.093f, 0.085f, 0.185f), new Vector3(0.016f, 0.016f, 0.016f), Alu);
                Part(root, PrimitiveType.Cylinder,
                    new Vector3(side * 0.1f, 0.040f, -0.200f), new Vector3(0.030f, 0.030f, 0.030f), ShockGreen,
                    new Vector3(0f, 0f, side * -18f));
            }

            // Spoiler off the back on two struts
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.115f, -0.260f), new Vector3(0.28f, 0.006f, 0.09f), Chassis,
                new Vector3(-10f, 0f, 0f));
            Part(root, PrimitiveType.Cube,
                new Vector3(-0.06f, 0.070f, -0.25f), new Vector3(0.006f, 0.08f, 0.03f), Chassis);
            Part(root, PrimitiveType.Cube,
                new Vector3(0.06f, 0.070f, -0.25f), new Vector3(0.006f, 0.08f, 0.03f), Chassis);

            // Two charges taped to the deck.
            Part(root, PrimitiveType.Cube,
                new Vector3(-0.04f, 0.050f, -0.120f), new Vector3(0.075f, 0.045f, 0.150f), C4);
            Part(root, PrimitiveType.Cube,
                new Vector3(0.04f, 0.050f, -0.120f), new Vector3(0.075f, 0.045f, 0.150f), C4);
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.050f, -0.070f), new Vector3(0.17f, 0.05f, 0.015f), Tape);
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.050f, -0.170f), new Vector3(0.17f, 0.05f, 0.015f), Tape);

            // Side pipes with collars
            for (int side = -1; side <= 1; side += 2)
            {
                RodZ(root, new Vector3(side * 0.105f, 0.030f, -0.02f),
                    0.040f, 0.260f, Pipe, 90f);
                // collars
                RodZ(root, new Vector3(side * 0.105f, 0.030f, 0.115f), 0.046f, 0.012f, Alu, 90f);
                RodZ(root, new Vector3(side * 0.105f, 0.030f, -0.155f), 0.046f, 0.012f, Alu, 90f);
                Part(root, PrimitiveType.Cube,
                    new Vector3(side * 0.105f, 0.030f, -0.02f), new Vector3(0.050f, 0.050f, 0.012f), Tape);
            }

            // Receiver box with its status light, and three wires leading back
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.045f, 0.080f), new Vector3(0.08f, 0.035f, 0.055f),
                new Color(0.12f, 0.12f, 0.13f));
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.0635f, 0.09f), new Vector3(0.050f, 0.004f, 0.020f),
                new Color(0.05f, 0.35f, 0.12f), unlit: true);
            RodZ(root, new Vector3(-0.02f, 0.070f, -0.010f),
                0.005f, 0.160f, new Color(0.85f, 0.1f, 0.08f), 80f);
            RodZ(root, new Vector3(0.015f, 0.068f, -0.010f),
                0.005f, 0.160f, new Color(0.15f, 0.3f, 0.9f), 80f);
            RodZ(root, new Vector3(0f, 0.072f, -0.010f),
                0.005f, 0.160f, new Color(0.9f, 0.85f, 0.2f), 82f);

            // The antenna, and a small block on the deck
            Part(root, PrimitiveType.Cylinder,
                new Vector3(0.07f, 0.160f, -0.18f), new Vector3(0.004f, 0.130f, 0.004f), Tape);
            Part(root, PrimitiveType.Cube,
                new Vector3(0f, 0.085f, -0.055f), new Vector3(0.035f, 0.030f, 0.040f), Tape);
            }

            // Status LED on the body, blinking faster while driving
            _led = Part(root, PrimitiveType.Sphere,
                new Vector3(0.026f, 0.062f, 0.068f), new Vector3(0.012f, 0.012f, 0.012f),
                new Color(1f, 0.05f, 0.03f), unlit: true);

            // Wheels: each one sits in a Spin node inside a Hang node; the hang
            // moves with the suspension and turns for steering, the spin rolls.
            // The model's wheel is used where there is one, otherwise one is built
            // out of primitives.
            for (int i = 0; i < 4; i++)
            {
                GameObject hang = new GameObject("Hang" + i.ToString());
                hang.transform.SetParent(root, false);
                // The 0.035 m drop is only the wheel's starting pose. Tick repositions every hang
                // from _dist on the first frame.
                hang.transform.localPosition = WheelLocal[i] - new Vector3(0f, 0.035f, 0f);
                GameObject spin = new GameObject("Spin" + i.ToString());
                spin.transform.SetParent(hang.transform, false);
                float hand = (i % 2 == 0) ? -1f : 1f;
                _hang[i] = hang.transform;
                _spin[i] = spin.transform;
                _dist[i] = Rest + WheelR;
                Transform w;
                // The model's wheel is used only when one is found under "wheel" plus the index.
                // Otherwise a primitive wheel is built.
                if (loaded && parts.TryGetValue("wheel" + i.ToString(), out w) && w != null)
                {
                    // The tire has its own local position in the mesh, burned
                    // in — zero it here or every other wheel sits somewhere
                    // else entirely and the car looks broken.
                    w.SetParent(spin.transform, false);
                    w.localPosition = Vector3.zero;
                    w.localRotation = Quaternion.identity;
                }
                else
                {
                    // Tire
                    Part(spin.transform, PrimitiveType.Cylinder, Vector3.zero,
                        new Vector3(WheelR * 2f, 0.032f, WheelR * 2f), new Color(0.07f, 0.07f, 0.07f),
                        new Vector3(0f, 0f, 90f));
                    // Tread blocks around the rim
                    for (int s = 0; s < 8; s++)
                    {
                        float ang = s * 45f;
                        Vector3 d = Quaternion.Euler(ang, 0f, 0f) * new Vector3(0f, WheelR, 0f);
                        Part(spin.transform, PrimitiveType.Cube, d, new Vector3(0.062f, 0.012f, 0.022f),
                            new Color(0.1f, 0.1f, 0.1f), new Vector3(ang, 0f, 0f));
                    }
                    // The lighter alu insert and the buggy's black plastic cross inside it
                    Part(spin.transform, PrimitiveType.Cylinder, new Vector3(hand * 0.031f, 0f, 0f),
                        new Vector3(WheelR * 1.15f, 0.004f, WheelR * 1.15f), Alu,
                        new Vector3(0f, 0f, 90f));
                    Part(spin.transform, PrimitiveType.Cube, new Vector3(hand * 0.034f, 0f, 0f),
                        new Vector3(0.004f, WheelR, 0.012f), Chassis);
                    Part(spin.transform, PrimitiveType.Cube, new Vector3(hand * 0.034f, 0f, 0f),
                        new Vector3(0.004f, 0.012f, WheelR), Chassis);
                    _hang[i] = hang.transform;
                    _spin[i] = spin.transform;
                    _dist[i] = Rest + WheelR;
                }
            }

            _rb = _car.AddComponent<Rigidbody>();
            _rb.mass = Mass;
            _rb.drag = 0.05f;
            _rb.angularDrag = 2.0f;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _rb.centerOfMass = new Vector3(0f, -0.04f, 0f);
            _rb.maxAngularVelocity = 20f;

            // One looped motor sample, pitched with how fast it's going and how
            // hard it's being driven.
            try
            {
                AudioClip motor = Sfx.RotorClip();
                if (motor != null)
                {
                    _motor = _car.AddComponent<AudioSource>();
                    _motor.clip = motor;
                    _motor.loop = true;
                    _motor.spatialBlend = 1f;
                    _motor.minDistance = 0.6f;
                    _motor.maxDistance = 25f;
                    _motor.volume = 0f;
                    _motor.Play();
                }
            }
            catch { /* silent motor is fine */ }
        }

        public static void Spawn()
        {
            try
            {
                Despawn();
                Transform head = Player.Head;
                if (head == null) { return; }
                Vector3 fwd = head.forward; fwd.y = 0f;
                // If the player is looking straight up or down, the car faces world forward
                // instead.
                if (fwd.sqrMagnitude < 0.01f) { fwd = Vector3.forward; }
                fwd.Normalize();
                Vector3 at = head.position + fwd * 1.4f;
                RaycastHit hit;
                if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 4.0f,
                    GroundMask, QueryTriggerInteraction.Ignore))
                {
                    // The car is placed 0.2 m above the ground, or at head height level if there
                    // is no ground within 4 m.
                    at = hit.point + Vector3.up * 0.2f;
                }
                Build(at, Quaternion.LookRotation(fwd, Vector3.up));
                _spawnTime = Time.time;
                _hadLastVel = false;
                _steer = 0f;
            }
            catch (Exception ex) { Main.Log.Warning("RC car spawn: " + ex); }
        }

        public static void Despawn()
        {
            // StopDriving runs first so controls and the camera are released even if there is no
            // car.
            StopDriving(false);
            if (_car != null)
            {
                // Other players are told to remove our car before it is destroyed here.
                NetEvents.Send(RcGoneEvent, Vector3.zero, Vector3.zero, 0f, true);
                try { UnityEngine.Object.Destroy(_car); } catch { }
            }
            _car = null;
            _rb = null;
            _motor = null;
            _led = null;
        }

        /// <summary>Wipe out the other players' cars too — new match, fresh start.</summary>
        public static void Clear()
        {
            foreach (Ghost g in _ghosts.Values)
            {
                try { if (g.Go != null) { UnityEngine.Object.Destroy(g.Go); } } catch { }
            }
            _ghosts.Clear();
            // Our own car goes too, and driving stops, so the movement lock is restored.
            Despawn();
            _car = null; _rb = null; _motor = null; _led = null;
            if (_cam) { try { FpvGoggles.Close(); } catch { } }
            _driving = false; _cam = false; _endAt = -1f; _saved = false;
            _rr = null; _cr = null;
            _pendingBoom = false;
        }

        // ------------------------------------------------------------ drive
        public static void StartDriving()
        {
            if (!Exists) { Spawn(); }
            if (!Exists) { return; }
            // The goggles show one camera at a time — stop any FPV flight first.
            try { if (FpvPilot.Active) { FpvPilot.Stop(); } } catch { }
            CloseMenu();
            _cam = false;
            try
            {
                // The goggles are only set up when they open. Otherwise driving continues without
                // the camera.
                if (FpvGoggles.Open())
                {
                    _cam = true;
                    try
                    {
                        Camera cam = FpvGoggles.Cam;
                        if (cam != null)
                        {
                            cam.nearClipPlane = 0.015f;
                            // Wide enough that what's under the wheels and the bit of
                            // body around them is still in it.
                            cam.fieldOfView = 95f;
                        }
                    }
                    catch { }
                    // Flat picture, no analog look on this feed.
                    try { FpvGoggles.SetAnalog(false); } catch { }
                    _camRot = _car.transform.rotation;
                }
            }
            catch (Exception ex) { Main.Log.Warning("RC car camera: " + ex.Message); }
            if (!_cam)
            {
                Radio.Notify("RC Car", "Couldn't start the car camera, driving without it.",
                    BoneLib.Notifications.NotificationType.Warning, 2f);
            }
            _endAt = -1f;
            _driving = true;
            Lock(true);
            Radio.Notify("RC Car", "R-trigger gas, L-trigger brake/reverse, L-stick steer. A flips it, B exits.",
                BoneLib.Notifications.NotificationType.Information, 3.5f);
        }

        public static void StopDriving(bool notify = true)
        {
            _endAt = -1f;
            if (_cam) { _cam = false; try { FpvGoggles.Close(); } catch { } }
            if (!_driving) { return; }
            _driving = false;
            _gas = 0f; _brake = 0f; _steerIn = 0f;
            Lock(false);
            if (notify)
            {
                Radio.Notify("RC Car", "Stopped driving.",
                    BoneLib.Notifications.NotificationType.Information, 1.5f);
            }
        }

        /// <summary>Close the Bonelab pop-up menu if it's open, so nobody lands
        /// in it mid-drive.</summary>
        private static void CloseMenu()
        {
            try
            {
                UIRig ui = Player.UIRig;
                if (ui != null && ui.popUpMenu != null && ui.popUpMenu.isActive)
                {
                    ui.popUpMenu.Deactivate();
                }
            }
            catch { }
        }

        private static void Lock(bool on)
        {
            if (on)
            {
                // _saved stops a second Lock(true) from overwriting the saved original values with
                // the locked ones.
                if (_saved) { return; }
                try
                {
                    _cr = Player.ControllerRig;
                    _rr = Player.RemapRig;
                    if (_cr != null)
                    {
                        _menuTapWas = _cr.IsMenuTapDisabled;
                        _cr.IsMenuTapDisabled = true;
                    }
                    if (_rr != null)
                    {
                        _jumpWas = _rr.jumpEnabled;
                        _rr.jumpEnabled = false;
                        _maxVelWas = _rr.maxVelocity;
                        // Locomotion is nearly frozen so the sticks can drive the car without
                        // moving the player.
                        _rr.maxVelocity = 0.05f;
                    }
                    _saved = true;
                }
                catch { }
                return;
            }
            if (!_saved) { return; }
            _saved = false;
            try { if (_cr != null) { _cr.IsMenuTapDisabled = _menuTapWas; } } catch { }
            try
            {
                if (_rr != null)
                {
                    _rr.jumpEnabled = _jumpWas;
                    // A saved max velocity of 0.1 or less is not restored, so an already locked
                    // value is never put back.
                    if (_maxVelWas > 0.1f) { _rr.maxVelocity = _maxVelWas; }
                }
            }
            catch { }
            _cr = null; _rr = null;
        }

        /// <summary>Right trigger (or left stick forward) for gas, left trigger
        /// (or left stick back) for brake/reverse, either stick sideways for
        /// steering, A to flip it back over, B to get out of driving mode.</summary>
        private static void ReadInput(out bool exit, out bool flip)
        {
            float gas = 0f, brake = 0f, steer = 0f;
            exit = false; flip = false;
            try
            {
                BaseController left = Player.LeftController, right = Player.RightController;
                if (right != null)
                {
                    gas = right.GetPrimaryInteractionButtonAxis();
                    exit |= right.GetBButtonDown();
                    flip |= right.GetAButtonDown();
                    float x = right.GetThumbStickAxis().x;
                    // The stick pushed furthest sideways wins, whichever hand it is on.
                    if (Mathf.Abs(x) > Mathf.Abs(steer)) { steer = x; }
                }
                if (left != null)
                {
                    brake = left.GetPrimaryInteractionButtonAxis();
                    exit |= left.GetBButtonDown();
                    flip |= left.GetAButtonDown();
                    Vector2 s = left.GetThumbStickAxis();
                    if (Mathf.Abs(s.x) > Mathf.Abs(steer)) { steer = s.x; }
                    // The ±0.2 dead zone on the left stick's forward and back keeps a resting
                    // thumb from driving.
                    if (s.y > 0.2f) { gas = Mathf.Max(gas, s.y); }
                    else if (s.y < -0.2f) { brake = Mathf.Max(brake, -s.y); }
                }
            }
            catch { }
            // Sideways stick below 0.08 counts as centred.
            if (Mathf.Abs(steer) < 0.08f) { steer = 0f; }
            _gas = gas; _brake = brake; _steerIn = steer;
        }

        /// <summary>Per frame: other players' cars, our state to the lobby, a
        /// queued blast, the controls, wheels, motor sound and the camera.</summary>
        public static void Tick()
        {
            float now = Time.time;
            // Every other player's car, whether or not we ourselves have one
            // spawned right now, then tell the lobby where ours is about fifteen
            // times a second.
            try
            {
                // dt is capped at 0.05 so a frame hitch doesn't spin ghost wheels or jump the
                // easing.
                TickGhosts(now, Mathf.Min(Time.deltaTime, 0.05f));
                if (_car != null && _rb != null && Net.InLobby && now >= _nextSend)
                {
                    _nextSend = now + 0.066f;
                    // Forward speed plus the steering angle in whole degrees × 1000,
                    // packed into one number.
                    NetEvents.Send(RcStateEvent, _car.transform.position, _car.transform.eulerAngles,
                        Vector3.Dot(_rb.velocity, _car.transform.forward) + Mathf.Round(Mathf.Clamp(_steer, -40f, 40f)) * 1000f,
                        false);
                }
            }
            catch { }
            if (_pendingBoom)
            {
                _pendingBoom = false;
                Explode(_boomAt);
            }
            // A pop keeps the picture going for a moment so the flash
            // doesn't just cut — counts down, then cuts.
            if (_endAt > 0f)
            {
                if (_cam)
                {
                    try
                    {
                        FpvGoggles.Frame(0f, 1f, 0.6f, false, 0f);  // noise out
                        FpvGoggles.Motor(0f, 0f);
                    }
                    catch { }
                }
                if (now >= _endAt) { StopDriving(false); }
                return;
            }
            // The car may have been destroyed outside this code. In that case driving is dropped
            // and the Unity-null reference is cleared.
            if (_car == null || _rb == null)
            {
                if (_driving) { StopDriving(false); }
                _car = null;
                return;
            }
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            if (_driving)
            {
                bool exit, flip;
                ReadInput(out exit, out flip);
                if (exit) { StopDriving(); return; }
                if (flip) { FlipUp(); }
            }
            Transform t = _car.transform;
            float fwd = Vector3.Dot(_rb.velocity, t.forward);
            // The top speed setting is clamped to 2–40 m/s here and in FixedTick, so a zero
            // setting can't divide by zero.
            float cap = Mathf.Clamp(TopSpeed.Value, 2f, 40f);
            // Wheel turn
            _wheelSpin = (_wheelSpin + (fwd / WheelR) * Mathf.Rad2Deg * dt) % 360f;
                for (int w = 0; w < 4; w++)
                {
                    if (_hang[w] == null) { continue; }
                    // The wheel drops by _dist − WheelR below its anchor. At full reach (0.14) it
                    // hangs 0.07 m down, and fully squashed to 0.07 it sits at the anchor.
                    _hang[w].localPosition = WheelLocal[w] - new Vector3(0f, _dist[w] - WheelR, 0f);
                    // Only the front axle steers.
                    _hang[w].localRotation = w < 2
                        ? Quaternion.Euler(0f, _steer, 0f)
                        : Quaternion.identity;
                    _spin[w].localRotation = Quaternion.Euler(_wheelSpin, 0f, 0f);
                }
            // Status light, blinking faster while driving.
            if (_led != null)
            {
                // The LED is on for the first half of each cycle: 3 cycles a second while driving,
                // 1.2 while idle.
                _led.SetActive(Mathf.Repeat(now * (_driving ? 3f : 1.2f), 1f) < 0.5f);
            }
            if (_motor != null)
            {
                float demand = Mathf.Max(_gas, _brake);
                _motor.volume = _driving ? Mathf.Lerp(0.06f, 0.4f, Mathf.Max(demand, Mathf.Clamp01(Mathf.Abs(fwd) / cap))) : 0f;
                _motor.pitch = Mathf.Lerp(1.0f, 2.6f, Mathf.Clamp01(Mathf.Abs(fwd) / cap) * 0.75f + demand * 0.25f);
            }
            if (_cam)
            {
                try
                {
                    // Ease toward where it's pointed rather than snapping, with a
                    // little shake that grows with speed.
                    _camRot = Quaternion.Slerp(_camRot, t.rotation, 1f - Mathf.Exp(-25f * dt));
                    float rough = Mathf.Clamp01(Mathf.Abs(fwd) / cap) * 0.35f;
                    Quaternion shake = Quaternion.Euler(
                        (Mathf.PerlinNoise(now * 23f, 0f) - 0.5f) * rough * 2f,
                        (Mathf.PerlinNoise(0f, now * 19f) - 0.5f) * rough, 0f);
                    FpvGoggles.Aim(t.TransformPoint(CamLocal), _camRot * Quaternion.Euler(2f, 0f, 0f) * shake);
                    FpvGoggles.Frame(1f, 0f, 0f, false, 0f);   // no analog snow — this feed is meant to be crisp-ish
                    FpvGoggles.Motor(0f, 0f);
                    if (now >= _hudNext)
                    {
                        _hudNext = now + (Perf.Lite ? 0.25f : 0.1f);
                        // The speed readout is converted from m/s to km/h.
                        DrawHud(Mathf.Abs(fwd) * 3.6f, now);
                    }
                }
                catch { }
            }
            // A car that falls out of the world is removed.
            if (t.position.y < -300f) { Despawn(); }
        }

        /// <summary>Speed readout and an ARMED/SAFE tag, drawn onto the goggle
        /// feed.</summary>
        private static void DrawHud(float kmh, float now)
        {
            string s = Mathf.RoundToInt(kmh).ToString();
            Osd.Clear();
            Osd.PText(34, 380, s, Osd.White, -1, 4, 12);
            Osd.PText(34 + Osd.PWidth(s, 4, 12) + 10, 398, "KM/H", Osd.White, -1, 2, 12);
            bool armed = ExplodeOnHit.Value;
            Osd.PText(766, 26, armed ? "ARMED" : "SAFE", armed ? Osd.Red : Osd.Green, 1, 2, 12);
            if (armed && Mathf.Repeat(now * 2f, 1f) < 0.5f)
            {
                Osd.PDot(766 - Osd.PWidth("ARMED", 2, 12) - 16, 35, 4, Osd.Red);
            }
            FpvGoggles.Upload();
        }

        /// <summary>Physics-step half: this is where the suspension, grip,
        /// gas/brake and steering actually get applied — on a fixed timestep, so
        /// acceleration doesn't depend on frame rate. Ends with the crash check.</summary>
        public static void FixedTick()
        {
            // After the car has blown up (_endAt set), the physics step does nothing while the
            // camera holds its last moments.
            if (_car == null || _rb == null || _endAt > 0f) { return; }
            float fdt = Time.fixedDeltaTime;
            Transform t = _car.transform;
            Vector3 up = t.up;
            Vector3 vel = _rb.velocity;
            float fwd = Vector3.Dot(vel, t.forward);
            float cap = Mathf.Clamp(TopSpeed.Value, 2f, 40f);
            float gas = _driving ? _gas : 0f, brake = _driving ? _brake : 0f;
            float steer = _driving ? _steerIn : 0f;
            // Turn a bit tighter at a crawl than at speed, so it doesn't feel stuck on
            // tracks but still doesn't go sideways off a fast straight.
            float maxSteer = Mathf.Lerp(30f, 11f, Mathf.Clamp01(Mathf.Abs(fwd) / 10f));
            // The wheels reach their target angle at no more than 180° per second, so flicking the
            // stick doesn't snap them.
            _steer = Mathf.MoveTowards(_steer, steer * maxSteer, 180f * fdt);

            // Each wheel carries a quarter of the car's mass.
            float perWheel = Mass * 0.25f;
            // Suspension and drive, one ray a corner, as far as the wheel hangs.
            const float range = Rest + WheelR;
            int grounded = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector3 origin = t.TransformPoint(WheelLocal[i]);
                RaycastHit hit;
                if (Physics.Raycast(origin, -up, out hit, range, GroundMask, QueryTriggerInteraction.Ignore)
                    && !IsMine(hit.collider))
                {
                    _dist[i] = hit.distance;
                    grounded++;
                    Vector3 pv = _rb.GetPointVelocity(origin);
                    float squash = range - hit.distance;

                    // Spring on how far the wheel is squashed, damped by how fast
                    // the corner moves along up; it only ever pushes.
                    float upward = Mathf.Max(0f, squash * 1100f - Vector3.Dot(pv, up) * 60f);
                    _rb.AddForceAtPosition(up * upward, origin, ForceMode.Force);

                    Vector3 heading = (i < 2) ? (Quaternion.AngleAxis(_steer, up) * t.forward) : t.forward;
                    Vector3 side = Vector3.Cross(up, heading);
                    Vector3 point = hit.point + up * 0.03f;

                    // Sideways grip. The rear wheels let go a little under hard
                    // braking at speed.
                    float lat = Vector3.Dot(pv, side);
                    float grip = (brake > 0.5f && fwd > 4f && i >= 2) ? 0.25f : 0.6f;
                    // This force tries to cancel the sideways velocity in one step, scaled by grip
                    // × 0.5. At grip 0.6 about 30% of the slip goes each step, and when the rear
                    // lets go under braking only 12.5% does.
                    _rb.AddForceAtPosition(-side * lat * perWheel * grip / fdt * 0.5f,
                        point, ForceMode.Force);

                    // Fore/aft: drive up to the top speed, brake hard while going
                    // forwards, ease into reverse otherwise, and roll to a stop with
                    // nothing pressed.
                    float along = Vector3.Dot(pv, heading);
                    float f = 0f;
                    // Drive force falls linearly to zero as the wheel's forward speed reaches cap,
                    // so it never pushes past top speed. Example: at half of cap, full gas gives 9
                    // per kg of wheel mass.
                    if (gas > 0.02f) { f += gas * 18f * Mathf.Clamp01(1f - along / cap); }
                    if (brake > 0.02f)
                    {
                        if (along > 0.5f) { f -= brake * 24f; }
                        else { f -= brake * 12f * Mathf.Clamp01(1f + along / (cap * 0.45f)); }
                    }
                    if (gas <= 0.02f && brake <= 0.02f)
                    {
                        // Coasting drag is proportional to speed but clamped to ±3, so it brakes
                        // gently at speed and settles to a stop.
                        f -= Mathf.Clamp(along * 2.5f, -3.0f, 3.0f);
                    }
                    _rb.AddForceAtPosition(heading * f * perWheel, point, ForceMode.Force);
                }
                else
                {
                    _dist[i] = Mathf.MoveTowards(_dist[i], range, fdt * 1.5f);
                }
            }
            if (grounded > 0)
            {
                // Downforce, growing with the square of the speed.
                _rb.AddForce(-up * vel.sqrMagnitude * 0.06f, ForceMode.Force);
            }
            else if (_driving)
            {
                // Nothing under it: gas/brake pitch it and the steering rolls it.
                _rb.AddTorque(
                    (t.right * (gas - brake) * 1.2f + t.forward * (-steer) * 0.8f) * 7f * 0.05f,
                    ForceMode.Impulse);
            }

            CheckHit(fdt);
        }

        /// <summary>A collider that belongs to our own car's rigidbody.</summary>
        private static bool IsMine(Collider c)
        {
            return c != null && _rb != null && c.attachedRigidbody == _rb;
        }

        /// <summary>Lift it a little and set it back on its wheels, facing the
        /// way it was.</summary>
        private static void FlipUp()
        {
            // This relies on _rb and _car being set and cleared together.
            if (_rb == null) { return; }
            Transform t = _car.transform;
            Vector3 f = t.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 0.01f) { f = Vector3.forward; }
            t.position = t.position + Vector3.up * 0.3f;
            // Only yaw is kept, so the car lands level.
            t.rotation = Quaternion.LookRotation(f.normalized, Vector3.up);
            _rb.velocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            _hadLastVel = false;
            _spawnTime = Time.time;
            _camRot = t.rotation;
        }

        /// <summary>Compares this physics step's velocity with the last one's to
        /// spot a crash, and queues the blast if it finds one.</summary>
        private static void CheckHit(float dt)
        {
            Vector3 vel = _rb.velocity;
            if (!_hadLastVel)
            {
                _lastVel = vel;
                _hadLastVel = true;
                return;
            }
            Vector3 before = _lastVel;
            _lastVel = vel;
            // Crash checks pause for 1.2 s after a spawn or flip, so the drop into place and the
            // reset jolt don't count. _lastVel keeps updating during that time so the next
            // comparison stays fresh.
            if (_pendingBoom || !ExplodeOnHit.Value || Time.time - _spawnTime < 1.2f) { return; }
            float thresh = Mathf.Clamp(HitSpeed.Value, 1f, 30f);
            Vector3 flatBefore = new Vector3(before.x, 0f, before.z);
            Vector3 flatNow = new Vector3(vel.x, 0f, vel.z);
            // Only horizontal speed counts for wall hits. With the default 3.5 threshold, a car
            // over 3.5 m/s has to lose more than about 1.93 m/s sideways or forward in one step to
            // go off.
            float knock = flatBefore.magnitude;
            // A sharp change in horizontal speed — it ran into something.
            if (knock > thresh && (flatBefore - flatNow).magnitude > thresh * 0.55f) { QueueBoom(_car.transform.position); return; }
            // A hard landing after a fast fall.
            if (before.y < -thresh * 2.5f && vel.y > before.y * 0.3f) { QueueBoom(_car.transform.position); return; }
            // Going fast toward a wall or a loose object right in front of it
            // counts too — the four rays only ever test straight down.
            if (knock > thresh * 0.7f)
            {
                Transform t = _car.transform;
                Vector3 dir = flatBefore / knock;
                RaycastHit hit;
                // The look-ahead is 0.3 m plus twice one step's travel, so it reaches further the
                // faster the car goes.
                if (Physics.SphereCast(t.position + Vector3.up * 0.03f, 0.08f, dir, out hit,
                    0.3f + knock * dt * 2f, GroundMask, QueryTriggerInteraction.Ignore) && !IsMine(hit.collider))
                {
                    // A normal steeper than about 57° from up counts as a wall, so ramps and
                    // floors don't trigger it.
                    bool wall = Vector3.Dot(hit.normal, Vector3.up) < 0.55f;
                    bool physicsProp = hit.collider.attachedRigidbody != null;
                    if (wall || physicsProp) { QueueBoom(hit.point); return; }
                }
            }
        }

        /// <summary>Defer the explosion to the next Update instead of doing it right here
        /// from FixedUpdate, where spawning the blast's GameObjects makes the physics
        /// engine sync off the body in the middle of stepping.</summary>
        private static void QueueBoom(Vector3 at) { _pendingBoom = true; _boomAt = at; }

        // Explosion

        /// <summary>Blow the car up: tell the lobby, play the blast effects and
        /// sound, remove the car, then spawn the explosion prefab — on the host in
        /// a lobby — falling back to the mortar blast if that can't be spawned.</summary>
        public static void Explode(Vector3 at)
        {
            // If we're watching through the car's camera, the picture stays up a
            // moment while it goes off.
            bool inside = _driving && _cam;
            // The blast is announced before the car is destroyed.
            NetEvents.Send(RcBoomEvent, at, Vector3.zero, 0f, true);
            try { BoomFx(at); } catch (Exception ex) { if (Settings.DebugLogging.Value) { Main.Log.Warning("RC car fx: " + ex.Message); } }
            if (_car != null)
            {
                try { UnityEngine.Object.Destroy(_car); } catch { }
            }
            _car = null; _rb = null; _motor = null; _led = null;
            // Driving by camera keeps the view up 0.9 s. Otherwise driving stops straight away.
            if (inside)
            {
                _endAt = Time.time + 0.9f;
                try { FpvGoggles.Beep(2); } catch { }
            }
            else
            {
                StopDriving(false);
            }
            try
            {
                StrikeParams p = new StrikeParams
                {
                    Damage = 1.0f, Force = 1.0f, Radius = 1.0f,
                    Loudness = 0.010f, SoundRange = 10f,
                };
                if (Net.InLobby)
                {
                    if (Net.IsHost)
                    {
                        // The host spawns it so it shows up for everyone.
                        if (!Effects.SpawnExplosion("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, true, 0.8f, 1.0f, p, null, 3f))
                        {
                            Blast.Explode(at, StrikeProfile.For(StrikeType.Mortar), p);
                        }
                    }
                    else
                    {
                        Net.SendPilotBoom(at);
                    }
                }
                else
                {
                    if (!Effects.SpawnHere("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, 0.8f, p))
                    {
                        Blast.Explode(at, StrikeProfile.For(StrikeType.Mortar), p);
                    }
                }
                // Shake everyone nearby
                try { Rumble.At(at, 6f); } catch { }
            }
            catch (Exception ex) { if (Settings.DebugLogging.Value) { Main.Log.Warning("RC car blast: " + ex.Message); } }
        }

        private static void BoomFx(Vector3 at)
        {
            Boom.Air(at + Vector3.up * 0.3f, 2.8f);
            RaycastHit h;
            if (Physics.Raycast(at + Vector3.up, Vector3.down, out h, 4f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                Boom.Ground(h.point, 2.3f, 6f);
            }
            AudioClip boom = CustomSounds.Get("mortarboom");
            if (boom != null) { Effects.PlayDistant(boom, at, 1.6f, 40f, UnityEngine.Random.Range(1.05f, 1.20f)); }
            try { Boom.Sparks(at, 1.5f); } catch { }
        }

        // ------------------------------------------------------------ lobby
        private static float _nextSend;

        /// <summary>Another player's car, where it is and how it's being driven.
        /// `packed` is its forward speed plus its steering angle in whole degrees
        /// × 1000.</summary>
        public static void RemoteState(byte sender, Vector3 pos, Vector3 euler, float packed)
        {
            if (!Settings.Enabled.Value) { return; }
            // The sender adds round(steer, clamped to ±40) × 1000 to the forward speed, so
            // rounding packed/1000 recovers the steering. Example: 25° at 3.2 m/s is sent as
            // 25003.2; packed/1000 rounds to 25 and 3.2 is what is left. This holds only while the
            // speed stays under 500 m/s.
            float steer = Mathf.Round(packed / 1000f);
            float speed = packed - steer * 1000f;
            float now = Time.time;
            Ghost g;
            // First we've heard of it, or its body is gone: build a copy.
            if (!_ghosts.TryGetValue(sender, out g) || g.Go == null)
            {
                g = BuildGhost(pos, Quaternion.Euler(euler));
                if (g == null) { return; }
                g.Pos = pos;
                g.PrevPos = pos;
                // A first sample has no earlier one, so one send interval (0.066 s) is assumed.
                // Since Pos equals PrevPos, the first velocity comes out as zero.
                g.PrevHeard = now - 0.066f;
                _ghosts[sender] = g;
            }
            else
            {
                g.PrevPos = g.Pos;
                g.PrevHeard = g.Heard;
                g.Pos = pos;
            }
            // The gap is floored at 0.02 s so two packets arriving in the same frame don't divide
            // by near zero.
            float gap = Mathf.Max(0.02f, now - g.PrevHeard);
            g.Vel = (g.Pos - g.PrevPos) / gap;
            // Anything over 60 m/s is treated as a jump, not a real speed, and zeroed.
            if (g.Vel.sqrMagnitude > 60f * 60f) { g.Vel = Vector3.zero; }   // a respawn/teleport reads as a position jump, not a real speed
            g.Rot = Quaternion.Euler(euler);
            g.Speed = speed;   // forward speed, negative in reverse
            g.Steer = steer;
            g.Heard = now;
        }

        /// <summary>Drive each other player's car toward its last reported spot,
        /// run from <c>Tick()</c> like our own — no interpolation buffer to speak
        /// of, just easing onto their latest sample. Drops any that stopped
        /// sending too long ago (match ended, or they turned it off without
        /// popping it).</summary>
        private static void TickGhosts(float now, float dt)
        {
            if (_ghosts.Count == 0) { return; }
            _ghostDrop.Clear();
            foreach (KeyValuePair<byte, Ghost> kv in _ghosts)
            {
                Ghost g = kv.Value;
                // Ghosts are only collected here and removed after the loop, because removing from
                // a Dictionary while enumerating it throws.
                if (g.Go == null || now - g.Heard > 3f || !Net.InLobby) { _ghostDrop.Add(kv.Key); continue; }
                // Extrapolation along the last velocity is capped at 0.2 s, so a late packet can't
                // fling the car far ahead.
                Vector3 target = g.Pos + g.Vel * Mathf.Min(now - g.Heard, 0.2f);
                Transform t = g.Go.transform;
                // Frame-rate-independent easing. At 60 fps, k = 1 − e^(−14/60) ≈ 0.21 of the
                // remaining gap each frame.
                float k = 1f - Mathf.Exp(-14f * dt);
                Vector3 p = Vector3.Lerp(t.position, target, k);
                // If the ghost is more than 3 m off its target, it snaps there instead of easing
                // across the gap.
                if ((t.position - target).sqrMagnitude > 3f * 3f) { p = target; }
                Quaternion r = Quaternion.Slerp(t.rotation, g.Rot, k);
                // The kinematic body is moved through MovePosition and MoveRotation, and the
                // transform is also set so the pose shows up this frame.
                if (g.Rb != null) { g.Rb.MovePosition(p); g.Rb.MoveRotation(r); }   // not teleported — see BuildGhost
                t.SetPositionAndRotation(p, r);
                g.WheelSpin = (g.WheelSpin + (g.Speed / WheelR) * Mathf.Rad2Deg * dt) % 360f;
                for (int w = 0; w < 4; w++)
                {
                    if (g.Hang[w] != null) { g.Hang[w].localRotation = (w < 2) ? Quaternion.Euler(0f, g.Steer, 0f) : Quaternion.identity; }
                    if (g.Spin[w] != null) { g.Spin[w].localRotation = Quaternion.Euler(g.WheelSpin, 0f, 0f); }
                }
                if (g.Motor != null)
                {
                    float speed01 = Mathf.Clamp01(Mathf.Abs(g.Speed) / 12f);
                    g.Motor.volume = (0.06f + 0.35f * speed01) * Mathf.Clamp01(Settings.Volume.Value);
                    g.Motor.pitch = 1.4f + 1.8f * speed01;
                }
            }
            // Removal goes through RemoteGone with boom false, so a dropped ghost is destroyed
            // silently.
            foreach (byte id in _ghostDrop) { RemoteGone(id, Vector3.zero, false); }
        }

        /// <summary>Another player's car, in our world: built by the same
        /// <c>Build</c> that builds ours, with its Rigidbody switched to kinematic
        /// and moved from TickGhosts. Our own car's fields are put back
        /// afterwards.</summary>
        private static Ghost BuildGhost(Vector3 pos, Quaternion rot)
        {
            GameObject keepGo = _car; Rigidbody keepRb = _rb; AudioSource keepMotor = _motor; GameObject keepLed = _led;
            // Build writes straight into the shared _car, _rb, _motor, _led, _hang, _spin and
            // _dist. The arrays are cloned because Build overwrites them in place. Without this
            // save and the restore in finally, building another player's car would take over our
            // own.
            Transform[] keepHang = (Transform[])_hang.Clone(), keepSpin = (Transform[])_spin.Clone();
            float[] keepDist = (float[])_dist.Clone();
            Ghost g = null;
            try
            {
                Build(pos, rot);
                g = new Ghost
                {
                    Go = _car, Rb = _rb, Motor = _motor,
                    Hang = (Transform[])_hang.Clone(), Spin = (Transform[])_spin.Clone(),
                    Rot = rot,
                };
                g.Go.name = "RS_RcCarRemote";
                if (g.Rb != null) { g.Rb.isKinematic = true; g.Rb.interpolation = RigidbodyInterpolation.None; }
                // Set the wheels at their resting height; TickGhosts only turns them.
                for (int i = 0; i < 4; i++)
                {
                    // Rest height is what Tick sets when _dist equals Rest + WheelR: WheelLocal −
                    // (_dist − WheelR) = WheelLocal − Rest, which is the same 0.07 as WheelR.
                    if (g.Hang[i] != null) { g.Hang[i].localPosition = WheelLocal[i] - new Vector3(0f, WheelR, 0f); }
                }
            }
            catch (Exception ex)
            {
                Main.Log.Warning("Other player's RC car: " + ex.Message);
                if (g != null && g.Go != null) { UnityEngine.Object.Destroy(g.Go); }
                g = null;
            }
            finally
            {
                // This runs on success and on failure, so our own car's fields always come back
                // exactly as they were before the ghost was built.
                _car = keepGo; _rb = keepRb; _motor = keepMotor; _led = keepLed;
                Array.Copy(keepHang, _hang, 4); Array.Copy(keepSpin, _spin, 4); Array.Copy(keepDist, _dist, 4);
            }
            return g;
        }

        public static void RemoteGone(byte sender, Vector3 at, bool boom)
        {
            if (boom) { try { BoomFx(at); } catch { } }
            Ghost g;
            if (_ghosts.TryGetValue(sender, out g))
            {
                try { if (g.Go != null) { UnityEngine.Object.Destroy(g.Go); } } catch { }
                _ghosts.Remove(sender);
            }
        }
    }
}
