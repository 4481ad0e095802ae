/*
 * Flies one player-controlled FPV drone from takeoff to shutdown and shows other players' drones
 * in a lobby. Tick runs every frame. It drains the network inbox, moves remote drones and falling
 * wrecks, then steps the local drone through the Off, Connecting, Flying and Lost phases. In those
 * phases it reads the controllers or a pad, integrates the flight physics, handles crashes and
 * warheads, and feeds the goggles' picture and text. All state sits in static fields, so only one
 * local drone exists at a time. Every ending passes through GoLost or EndNow, and EndNow gives
 * back the locked body controls. The Receive methods only enqueue messages, which HandleInbox
 * applies later from Tick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RadioStrike
{
    /// <summary>
    /// The player-flown FPV drone: takeoff, flight, the goggles' picture, crashes and warheads,
    /// and everyone else's drones in the lobby.
    /// </summary>
    internal static class FpvPilot
    {
        /// <summary>
        /// Copied from Settings.PilotAcro at each Start, so changing the setting mid-flight does
        /// not change the mode until the next takeoff.
        /// </summary>
        private static bool _acro;
        /// <summary>
        /// Set by ReadInput each frame, and true only while a gamepad used within the last 60 s has
        /// taken over the controls. It selects the slower acro rates in FlyStep and the folded-down
        /// OSD.
        /// </summary>
        private static bool _padSimple;

        /// <summary>
        /// Camera uptilt in degrees. TickMine subtracts the PilotCamTilt setting from it, so in
        /// level mode a setting of 20 leaves the camera looking straight along the nose.
        /// </summary>
        private static float CamUptilt { get { return Acro ? 30f : 20f; } }

        private static bool Acro { get { return _acro; } }

        /// <summary>
        /// Layer mask for every physics query in this class: all layers except layer 8.
        /// </summary>
        private static int Mask { get { return ~(1 << 8); } }

        /// <summary>
        /// Yaw rate multiplier, clamped to 0.3–3. It scales the turn rate in both flight modes.
        /// </summary>
        private static float TurnMul { get { return Mathf.Clamp(Settings.TurnSpeed.Value, 0.3f, 3f); } }

        /// <summary>
        /// Clamped to 0.3–2. It scales the acro pitch and roll rate and the level-mode maximum
        /// tilt, which is then capped at 80°.
        /// </summary>
        private static float TiltMul { get { return Mathf.Clamp(Settings.TiltAmount.Value, 0.3f, 2f); } }

        /// <summary>
        /// Collision sphere radius in metres. It is used for the local drone, wrecks and remote
        /// drones, and it is also the minimum ground clearance when the drone is set down at start.
        /// </summary>
        private const float Radius = 0.17f;
        private const float VideoOnAt = 1.5f;     // the picture comes up this long after takeoff
        /// <summary>
        /// Together with VideoOnAt, the Connecting phase lasts 1.5 + 2.2 = 3.7 s from takeoff
        /// before TickMine switches to Flying.
        /// </summary>
        private const float ConnectedFor = 2.2f;  // how long the connected screen stays after the picture comes up

        private static HarmonyLib.Harmony _harmony;
        private static bool _patched;

        /// <summary>
        /// True in every phase except Off, so it includes Connecting and Lost, not only
        /// Phase.Flying.
        /// </summary>
        public static bool Flying { get { return _phase != Phase.Off; } }

        // ================================================================ my drone

        private static Phase _phase = Phase.Off;
        /// <summary>
        /// Time the current phase began. Start and GoLost set it, and the Lost timeline in TickMine
        /// is measured from it.
        /// </summary>
        private static float _phaseAt;
        /// <summary>
        /// Takeoff time. Video start, the help text window and the satellite count are all measured
        /// from it.
        /// </summary>
        private static float _startedAt;
        /// <summary>
        /// Low 24 bits count takeoffs and wrap within 0xFFFFFF. The top byte holds the DroneKind,
        /// so receivers can build the right model from the serial alone. Example: with a previous
        /// serial of 0x02000004 and kind 2, the next flight gets 0x02000005.
        /// </summary>
        private static int _serial;
        /// <summary>Which drone this is: every other player knows the body from this number, the camera placement comes from the same table.</summary>
        private static DroneKind _kind;
        /// <summary>Whether the drone is flown over a fibre cable</summary>
        private static bool Fiber { get { return _info != null && _info.Fiber; } }
        /// <summary>
        /// Replaced with FpvModel.Get at each Start. Camera offsets, Fiber and Craft are read from
        /// it.
        /// </summary>
        private static FpvModel.Info _info = new FpvModel.Info();

        /// <summary>Whether there's a warhead on the nose. Without one it's always a crash.</summary>
        private static bool Bomb { get { return _kind != DroneKind.Quad_No_Bomb; } }
        /// <summary>
        /// The live model. In ToWreck its ownership passes to a Wreck, or Detonate or EndNow
        /// destroys it; after any of these the field is null.
        /// </summary>
        private static GameObject _drone;
        /// <summary>
        /// Propeller transforms filled by Drone.BuildModel. They are spun each frame, and ToWreck
        /// hands a copy of the list to the wreck.
        /// </summary>
        private static readonly List<Transform> _props = new List<Transform>();
        private static float _propAngle;
        private static AudioSource _buzz;
        private static GameObject _led;
        /// <summary>
        /// World position, integrated by Move. The model's transform is set from it each frame, not
        /// the other way round.
        /// </summary>
        private static Vector3 _pos;
        /// <summary>
        /// Velocity in m/s.
        /// </summary>
        private static Vector3 _vel;
        /// <summary>
        /// Acceleration from the last flight step.
        /// </summary>
        private static Vector3 _acc;
        /// <summary>
        /// In level mode this is rebuilt each frame from yaw, pitch and roll. In acro it is
        /// integrated directly, and those three angles are read back out of it.
        /// </summary>
        private static Quaternion _rot = Quaternion.identity;
        private static float _yaw;
        private static float _pitch;
        private static float _roll;
        /// <summary>
        /// Time of the next line-of-sight test from the pilot's head to the drone. The test runs
        /// four times a second.
        /// </summary>
        private static float _nextLos;
        /// <summary>
        /// Height above ground in metres, refreshed every 0.2 s.
        /// </summary>
        private static float _agl;
        private static float _nextAgl;
        /// <summary>
        /// Acceleration along the drone's up axis in m/s². A value of 9.81 hovers when level, and
        /// it is capped at 41.202 (4.2 × 9.81).
        /// </summary>
        private static float _thrust;
        /// <summary>
        /// 1 is full and 0 is empty. It drains only while powered and armed.
        /// </summary>
        private static float _battery = 1f;
        /// <summary>
        /// Smoothed link quality, 0–1. It drives the picture noise, warnings and the SIGNAL LOST
        /// cut-off.
        /// </summary>
        private static float _signal = 1f;
        /// <summary>
        /// 1 with a clear line from the head, 0.85 when something is in the way.
        /// </summary>
        private static float _los = 1f;
        /// <summary>
        /// Time the signal dropped below 0.12, or -1 while it is above that.
        /// </summary>
        private static float _lowSince = -1f;
        /// <summary>
        /// Goes false when a fall starts. The props then wind down and the battery stops draining.
        /// </summary>
        private static bool _powered;
        private static bool _falling;
        /// <summary>
        /// Whether the current fall spins the drone fast. It is carried into the wreck.
        /// </summary>
        private static bool _tumble;
        /// <summary>
        /// True from Start until the trigger drops below 0.35, so detonating needs a fresh pull
        /// past 0.8 after takeoff.
        /// </summary>
        private static bool _trigHeld;
        /// <summary>
        /// Motors on. It starts false when the drone is set down on ground at start, and true when
        /// it starts in the air.
        /// </summary>
        private static bool _armed;

        /// <summary>
        /// Flight record for the stats page: armed flying time, top speed, height, distance from
        /// home, the lowest estimated cell voltage, and an ESC temperature that drifts towards a
        /// thrust-based target.
        /// </summary>
        private static float _flySecs;
        private static float _maxSpeed;
        private static float _maxAlt;
        private static float _maxDist;
        private static float _minCell = 4.2f;
        private static float _escTemp = 30f;
        /// <summary>
        /// Time power was lost. Prop spin and the fall timeout are measured from it.
        /// </summary>
        private static float _fallSince;
        /// <summary>
        /// Text of the first fall cause, later shown on the Lost screen.
        /// </summary>
        private static string _fallReason = "";
        /// <summary>
        /// Title and reason shown on the Lost screen. GoLost sets them.
        /// </summary>
        private static string _lostTitle = "DISCONNECTED";
        private static string _lostReason = "";
        private static ParticleSystem _smoke;
        /// <summary>
        /// Next times for the OSD redraw, the state packet, the warning beep and the player
        /// proximity check.
        /// </summary>
        private static float _hudNext;
        private static float _stateNext;
        private static float _warnNext;
        private static float _nearNext;
        /// <summary>
        /// Time the pilot's own body last took damage. The -100 start keeps every "now - x &lt;
        /// 1.5" test false until a real hit.
        /// </summary>
        private static float _bodyHitAt = -100f;
        /// <summary>
        /// Time of the last hard contact. It adds picture streaks, noise and camera shake for
        /// 0.25–0.3 s.
        /// </summary>
        private static float _bumpAt = -100f;
        /// <summary>
        /// Hit points. A body shot costs 2 and a graze 1, so one of each brings the drone down.
        /// </summary>
        private static int _hp = 3;
        /// <summary>
        /// Time the drone last took damage without falling. The OSD flags it for 1.2 s.
        /// </summary>
        private static float _droneHitAt = -100f;
        /// <summary>
        /// Cooldown for ThrownCheck: 0.3 s after a punch or thrown hit.
        /// </summary>
        private static float _nextThrown;

        /// <summary>
        /// Head position from the previous frame. A jump of more than 14 m in one frame (196 = 14²)
        /// is treated as the player dying.
        /// </summary>
        private static Vector3 _lastHead;
        /// <summary>
        /// Head position at takeoff. Distance, the home arrow and the OSD coordinates are measured
        /// from it.
        /// </summary>
        private static Vector3 _home;

        /// <summary>
        /// Values saved by LockControls(true) so that LockControls(false) can put them back on the
        /// same rig objects.
        /// </summary>
        private static bool _menuTapWas, _jumpWas, _savedRig;
        private static float _maxVelWas;
        private static bool _closeMenu;
        private static ControllerRig _lockedCr;
        private static RemapRig _lockedRr;

        /// <summary>
        /// Set by ReadInput only on a frame where the thermal button was pressed, so each press
        /// toggles once.
        /// </summary>
        private static bool _thermalReq;

        /// <summary>
        /// The fibre cable playing out behind the drone and settling on the ground.
        /// </summary>
        private static LineRenderer _fiber;
        /// <summary>
        /// Owns the LineRenderer. Destroying it in FiberClear removes the whole cable.
        /// </summary>
        private static GameObject _fiberGo;
        /// <summary>
        /// One cable point: its current position, the ground height it falls to, its downward
        /// speed, and whether it has landed.
        /// </summary>
        private struct FiberPt { public Vector3 Pos; public float RestY; public float Vy; public bool Down; }
        private static readonly List<FiberPt> FiberPts = new List<FiberPt>();
        /// <summary>
        /// Spacing in metres between points laid behind the drone.
        /// </summary>
        private const float FiberStep = 1.2f;
        /// <summary>
        /// Point cap. Above it the oldest point after index 0 is dropped, so the start near the
        /// pilot stays put.
        /// </summary>
        private const int FiberMax = 900;
        /// <summary>How many of the line's points are already matching what's on the drone: the fall stops at the first one still moving</summary>
        private static int _fiberDrawn;
        private static float _fiberDropAt = -1f;
        private static bool _fiberLogged;
        private const float FreezeTime = 1.0f;
        /// <summary>
        /// How long the Lost phase holds the frozen last frame: 1.6 s when the freeze took,
        /// otherwise 0.
        /// </summary>
        private static float _freezeFor;
        /// <summary>
        /// True while a frozen frame is pending. When the hold ends, TickMine shuts down straight
        /// away instead of showing the Lost screen.
        /// </summary>
        private static bool _freezeOnly;
        /// <summary>The pad's own disarm button: it only does anything on the ground</summary>
        private static bool _disarmReq;

        // ================================================================ everyone else's

        private sealed class Wreck
        {
            public GameObject Go;
            public List<Transform> Props;
            public AudioSource Buzz;
            public ParticleSystem Smoke;
            public Vector3 Pos, Vel;
            public Quaternion Rot;
            public bool Tumble;
            public float Since;
            /// <summary>
            /// Chance from 0 to 1 that the first impact sets off the warhead. GoLost passes 0.35
            /// when an armed drone is lost with explodeLater, otherwise 0.
            /// </summary>
            public float ExplodeChance;
            public float PropAngle;
            public int Serial;
        }

        /// <summary>
        /// Iterated backwards in TickWrecks, so entries can be removed inside the loop.
        /// </summary>
        private static readonly List<Wreck> Wrecks = new List<Wreck>();

        private enum Phase : int { Off = 0, Connecting = 1, Flying = 2, Lost = 3 }

        /// <summary>
        /// Event codes, sent over the network as a byte.
        /// </summary>
        internal enum PilotKind : byte { Spawn = 0, Down = 1, Detonate = 2, Remove = 3 }

        /// <summary>
        /// One queued network message. Which fields carry data depends on What.
        /// </summary>
        private struct Msg
        {
            public byte What;          // 0 state, 1 event, 2 shot, 3 boom
            public byte Sender;
            public byte Part;
            public int Serial;
            public PilotKind Kind;
            public Vector3 Pos, Vel;
            public Vector3 Euler;
            public bool Falling;
        }

        /// <summary>
        /// Filled by the Receive methods and drained by HandleInbox, which takes at most 256
        /// messages per frame.
        /// </summary>
        private static readonly ConcurrentQueue<Msg> Inbox = new ConcurrentQueue<Msg>();

        /// <summary>
        /// Another player's drone. The Net fields hold the last received state, while Pos and Rot
        /// are the smoothed values actually shown.
        /// </summary>
        private sealed class Remote
        {
            public byte Owner;
            public int Serial;
            public GameObject Go;
            public readonly List<Transform> Props = new List<Transform>();
            public float PropAngle;
            public AudioSource Buzz;
            public GameObject Led;
            public ParticleSystem Smoke;
            public Vector3 Pos, Vel;
            public Quaternion Rot = Quaternion.identity;
            public Vector3 NetPos, NetVel;
            public Quaternion NetRot = Quaternion.identity;
            public float NetTime;
            public bool Falling;
            public float FallSince;
            /// <summary>
            /// Earliest time another hit on this drone may be reported. Gunfire and thrown-object
            /// checks share it.
            /// </summary>
            public float NextHit;
        }

        /// <summary>
        /// Keyed by Key(owner, serial), so one player can have several drones listed, for example a
        /// falling one and a new one.
        /// </summary>
        private static readonly Dictionary<long, Remote> Remotes = new Dictionary<long, Remote>();
        /// <summary>
        /// Host side: the time each sender's last warhead blast was honoured, used for a 0.12 s
        /// rate limit.
        /// </summary>
        private static readonly Dictionary<byte, float> LastBoom = new Dictionary<byte, float>();
        /// <summary>
        /// Reused scratch list. Drones are removed from Remotes only after the foreach over its
        /// values has finished.
        /// </summary>
        private static readonly List<Remote> _gone = new List<Remote>();

        /// <summary>
        /// The owner goes in the upper 32 bits and the serial in the lower 32. Casting through uint
        /// stops a serial with its top bit set from sign-extending over the owner bits. Example:
        /// owner 3, serial 0x02000005 → 0x0000000302000005.
        /// </summary>
        private static long Key(byte owner, int serial) { return ((long)owner << 32) | (uint)serial; }

        // ================================================================
        // BOOTSTRAP
        // ================================================================

        public static void Init(HarmonyLib.Harmony harmony)
        {
            // Keeps the Harmony instance and subscribes to BoneLib's death and damage hooks. If
            // subscribing throws, the failure is only logged.
            _harmony = harmony;
            try
            {
                // Death can be reported through either hook, so both are watched.
                Hooking.OnPlayerDeathImminent += delegate(RigManager rig)
                {
                    if (IsMe(rig)) Died();
                };
                Hooking.OnPlayerDeath += delegate(RigManager rig)
                {
                    if (IsMe(rig)) Died();
                };
                Hooking.OnPlayerDamageReceived += delegate(RigManager rig, float dmg)
                {
                    // Damage is timestamped only while a drone is up. The OSD and the warning beep
                    // react to it for 1.5 s.
                    if (IsMe(rig) && Active) _bodyHitAt = Time.time;
                };
            }
            catch (Exception e) { Main.Log.Warning("FPV drone: could not watch for player death: " + e.Message); }
        }
        /// <summary>
        /// Also returns true when the rig is null, the player's rig is unknown, or reading it
        /// throws, so a doubtful death report still ends the flight.
        /// </summary>
        private static bool IsMe(RigManager rig)
        {
            try
            {
                RigManager mine = Player.RigManager;
                return rig == null || mine == null || rig == mine;
            }
            catch { return true; }
        }

        // ================================================================
        // START
        // ================================================================

        private static void Step(string what) { Main.Log.Msg("FPV drone: " + what); }

        /// <summary>
        /// Uses the same condition as Active and Flying: any phase except Off.
        /// </summary>
        public static bool ControlsLocked { get { return _phase != Phase.Off; } }

        /// <summary>Whether a drone is up at all</summary>
        public static bool Active { get { return _phase != Phase.Off; } }

        /// <summary>Keeps the body still while flying: no menu tap, no jump, next to no walking</summary>
        private static void LockControls(bool on)
        {
            // Originals are read before being overwritten so they can be restored. A maxVelocity
            // of 0.05 leaves next to no walking. _savedRig becomes true only after the whole block
            // has run.
            if (on)
            {
                _savedRig = false;
                try
                {
                    _lockedCr = Player.ControllerRig;
                    _lockedRr = Player.RemapRig;
                    if (_lockedCr != null)
                    {
                        _menuTapWas = _lockedCr.IsMenuTapDisabled;
                        _lockedCr.IsMenuTapDisabled = true;
                    }
                    if (_lockedRr != null)
                    {
                        _jumpWas = _lockedRr.jumpEnabled;
                        _lockedRr.jumpEnabled = false;
                        _maxVelWas = _lockedRr.maxVelocity;
                        _lockedRr.maxVelocity = 0.05f;
                    }
                    _savedRig = true;
                }
                catch { }
            }
            else
            {
                // Restores only after a lock that completed. Each restore has its own try, so one
                // failing property does not stop the others.
                if (!_savedRig) return;
                _savedRig = false;
                try { if (_lockedCr != null) _lockedCr.IsMenuTapDisabled = _menuTapWas; } catch { }
                try { if (_lockedRr != null) _lockedRr.jumpEnabled = _jumpWas; } catch { }
                // maxVelocity is put back only if the saved value is above 0.1.
                try { if (_lockedRr != null && _maxVelWas > 0.1f) _lockedRr.maxVelocity = _maxVelWas; } catch { }
                _lockedCr = null;
                _lockedRr = null;
            }
        }

        /// <summary>
        /// Hides the pop-up menu if it is showing. Tick calls this one frame after Start, through
        /// _closeMenu.
        /// </summary>
        private static void CloseMenu()
        {
            try
            {
                UIRig ui = Player.UIRig;
                if (ui != null && ui.popUpMenu != null && ui.popUpMenu.isActive) ui.popUpMenu.Deactivate();
            }
            catch { }
        }

        /// <summary>
        /// Starts a flight. It checks the mod, lobby permission and head, places the drone in front
        /// of the face, builds the model and sound, opens the goggles, locks the body, resets all
        /// flight state and announces the spawn. Any exception ends through EndNow(true).
        /// </summary>
        public static void Start()
        {
            if (_phase != Phase.Off)
            {
                Radio.Notify("FPV Drone", "You're already flying one.", NotificationType.Warning, 1.5f, true);
                return;
            }
            if (!Settings.Enabled.Value)
            {
                Radio.Notify("FPV Drone", "Turn the mod on first (Enabled).", NotificationType.Warning, 2f, true);
                return;
            }

            if (!Net.ExtrasAllowed)
            {
                Radio.Notify("FPV Drone", "Turn on 'Use In Other Lobbies' to fly in someone else's lobby.",
                    NotificationType.Warning, 2.5f, true);
                return;
            }
            if (!Net.PilotsAllowed)
            {
                Radio.Notify("FPV Drone", "The host hasn't allowed FPV drones in this lobby. They can turn on 'Let Players Fly Drones (Host)'.",
                    NotificationType.Warning, 3f, true);
                return;
            }

            Transform head = Player.Head;
            if (head == null) return;

            try
            {
                Step("start");
                // The head's forward direction, flattened. When looking almost straight up or down
                // it falls back to world forward.
                Vector3 fwd = head.forward.WithY(0f);
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();

                // Right in front of the face, a little below the eyes.
                Vector3 want = head.position + fwd * 1.5f - Vector3.up * 0.25f;
                // A sphere cast from the head towards the spot. If something is in the way, the
                // drone stops 0.2 m short of it but never closer than 0.35 m to the head. Example:
                // a wall at 1.0 m gives 0.8 m.
                Vector3 tip = want - head.position;
                RaycastHit hit;
                if (Physics.SphereCast(head.position, 0.2f, tip.normalized, out hit,
                    tip.magnitude, Mask, QueryTriggerInteraction.Ignore))
                    want = head.position + tip.normalized * Mathf.Max(0.35f, hit.distance - 0.2f);
                _armed = true;

                // Close above the ground it's set down there, disarmed.
                RaycastHit down;
                // With ground within 3.5 m below, the drone sits on it, disarmed. Clearance is the
                // larger of Radius and the model's bottom offset plus 2 cm.
                if (Physics.Raycast(want, Vector3.down, out down, 3.5f, Mask, QueryTriggerInteraction.Ignore))
                {
                    want = down.point + Vector3.up * Mathf.Max(Radius, -FpvModel.Get(Settings.DroneModel).Bottom + 0.02f);
                    _armed = false;
                }

                _pos = want;
                _vel = Vector3.zero;
                _acc = Vector3.zero;

                // Attitude starts level, facing the flattened head direction.
                _acro = Settings.PilotAcro.Value;
                _yaw = Quaternion.LookRotation(fwd).eulerAngles.y;
                _pitch = 0f;
                _roll = 0f;
                _rot = Quaternion.Euler(0f, _yaw, 0f);

                _props.Clear();
                Step("model");
                _kind = Settings.DroneModel;
                _info = FpvModel.Get(_kind);
                _drone = Drone.BuildModel(_props, _kind);
                // If the model cannot be built, the phase is still Off and nothing needs undoing.
                if (_drone == null)
                {
                    Radio.Notify("FPV Drone", "Couldn't build the drone here.", NotificationType.Warning, 2f, true);
                    return;
                }
                _drone.name = "RadioStrike_MyFpvDrone";
                _drone.transform.SetPositionAndRotation(_pos, _rot);

                _led = AddLed(_drone.transform);
                _buzz = Drone.MakeBuzz(_drone);
                if (_buzz != null) _buzz.volume = 0f;

                Step("goggles");
                // If the goggles fail to open, the model is destroyed and the phase stays Off.
                if (!FpvGoggles.Open())
                {
                    Object.Destroy(_drone);
                    _drone = null;
                    Radio.Notify("FPV Drone", "Couldn't start the drone camera.", NotificationType.Warning, 2f, true);
                    return;
                }
                // Analog look only where it's switched on
                try { if (Settings.AnalogLook.Value) FpvGoggles.SetAnalog(true); } catch { }
                if (!Settings.PilotSeeDrone.Value) FpvGoggles.HideFromDrone(_drone);
                // The menu is closed one frame later in Tick, not here.
                _closeMenu = true;

                Step("lock");
                _phase = Phase.Connecting;
                LockControls(true);

                Step("flying");
                // Masks off the old kind byte, adds one within 24 bits, then ORs in the current
                // kind.
                _serial = ((_serial & 0xFFFFFF) + 1) & 0xFFFFFF;
                _serial |= (int)_kind << 24;
                // Called after _info is assigned, because Fiber reads _info.
                FiberStart(head.position);
                _battery = 1f; _signal = 1f; _los = 1f; _lowSince = -1f;
                _thrust = 0f;
                _powered = true;
                _falling = false;
                _tumble = false;
                _smoke = null;
                // Forces a trigger release before the first detonation is possible.
                _trigHeld = true;
                _flySecs = 0f;
                _maxSpeed = 0f;
                _maxAlt = 0f;
                _maxDist = 0f;
                _minCell = 4.2f;
                // The ESC temperature starts at 28 and then moves towards its target at 1.5 per
                // second in TickMine.
                _escTemp = 28f;
                _phaseAt = _startedAt = Time.time;
                _lastHead = head.position;
                _home = head.position;
                _hudNext = 0f;
                _stateNext = 0f;
                _bodyHitAt = -100f;
                _bumpAt = -100f;
                _hp = 3;
                _droneHitAt = -100f;
                _nextThrown = 0f;

                // Other players build their copy from this event or from the first state packet.
                SendEvent(PilotKind.Spawn, _pos);
            }
            catch (Exception e)
            {
                Main.Log.Warning("FPV drone failed to start: " + e.Message);
                EndNow(true);
            }
        }

        /// <summary>They pressed the goggles button: fly it out entirely first</summary>
        public static void Stop()
        {
            if (_phase == Phase.Off) return;
            if (_phase == Phase.Lost) { EndNow(true); return; }
            GoLost("DISCONNECTED", "PILOT DISCONNECTED", false, false);
        }

        /// <summary>The player's own rig died: shut down</summary>
        private static void Died()
        {
            // Ends through EndNow(true), so the drone is left to fall as a wreck.
            if (_phase == Phase.Off) return;
            EndNow(true);
            Radio.Notify("FPV Drone", "Disconnected.", NotificationType.Warning, 1.5f, true);
        }

        // ================================================================
        // THE FIBRE CABLE
        // ================================================================

        private static void FiberStart(Vector3 from)
        {
            // Always clears any previous cable first. A new one is built only for fibre drones.
            FiberClear();
            if (!Fiber) return;
            try
            {
                _fiberGo = new GameObject("RadioStrike_FiberCable");
                _fiber = _fiberGo.AddComponent<LineRenderer>();
                _fiber.useWorldSpace = true;
                // A thread, a few millimetres across
                _fiber.startWidth = _fiber.endWidth = 0.004f;
                _fiber.numCapVertices = 0;
                _fiber.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _fiber.receiveShadows = false;
                _fiber.material = Fx.UnlitMaterial(new Color(0.85f, 0.85f, 0.8f));

                FiberPts.Clear();
                FiberLay(from + Vector3.down * 0.6f);     // it hangs a touch below the goggles to start
            }
            catch { FiberClear(); }
        }

        /// <summary>Record where the drone now is as a new point on the line, and where the ground is underneath it</summary>
        private static void FiberLay(Vector3 p)
        {
            // With no ground within 300 m below, the rest height is 60 m under the point. A hit
            // puts the rest height 1.2 cm above the ground, and it is never above the point
            // itself. A point within 1 cm of its rest height starts out landed.
            float rest = p.y - 60f;
            try
            {
                RaycastHit hit;
                if (Physics.Raycast(p + Vector3.down * 0.05f, Vector3.down, out hit, 300f,
                    Mask, QueryTriggerInteraction.Ignore))
                    rest = hit.point.y + 0.012f;
            }
            catch { }
            if (rest > p.y) rest = p.y;

            FiberPts.Add(new FiberPt { Pos = p, RestY = rest, Down = p.y - rest < 0.01f });

            // Too many points: drop the oldest one after the start and draw the whole line again, so the count stays put
            if (FiberPts.Count > FiberMax) { FiberPts.RemoveAt(1); _fiberDrawn = 0; }
        }

        private static void FiberTick()
        {
            // Does nothing without a cable or without the drone, for example after Detonate.
            if (_fiber == null || _drone == null) return;

            // Where the end of it sits: a little behind the drone.
            Vector3 tail = _drone.transform.TransformPoint(new Vector3(0f, 0f, -0.25f));

            // Lay points out until the last one is back within a step of where it is now
            Vector3 lastPt = FiberPts[FiberPts.Count - 1].Pos;
            float moved = Vector3.Distance(tail, lastPt);
            if (moved > FiberStep)
            {
                // Number of whole steps covered, capped at 40 per frame. Example: 3.7 m moved lays
                // points at 1.2, 2.4 and 3.6 m along. The remainder waits for a later frame, and a
                // gap longer than 48 m is closed over several frames.
                int add = Mathf.Min(40, Mathf.FloorToInt(moved / FiberStep));
                for (int i = 1; i <= add; i++) FiberLay(Vector3.Lerp(lastPt, tail, (i * FiberStep) / moved));
            }

            // Points fall first, then the line is drawn with one extra final point at the tail.
            FiberFall(Time.deltaTime);
            FiberDraw(tail, true);
        }

        /// <summary>Let every point still up in the air fall towards the ground under it</summary>
        private static void FiberFall(float dt)
        {
            // Each airborne point speeds up at 9.81 m/s² up to 9 m/s. When it reaches RestY it is
            // snapped there and marked landed for good.
            for (int i = 0; i < FiberPts.Count; i++)
            {
                FiberPt fp = FiberPts[i];
                if (fp.Down) continue;
                fp.Vy = Mathf.Min(fp.Vy + 9.81f * dt, 9f);
                fp.Pos.y -= fp.Vy * dt;
                if (fp.Pos.y <= fp.RestY)
                {
                    fp.Pos.y = fp.RestY;
                    fp.Down = true;
                }
                FiberPts[i] = fp;
            }
        }

        /// <summary>Point the line at everything currently up in the air: only those points are touched, the ones on the ground are left where they are from last time</summary>
        private static void FiberDraw(Vector3 tail, bool toDrone)
        {
            if (_fiber == null) return;
            // One extra slot holds the live tail when the drone is still attached.
            int total = FiberPts.Count + (toDrone ? 1 : 0);
            int had = _fiber.positionCount;
            if (had != total)
            {
                _fiber.positionCount = total;
                // Whenever the count goes down, everything is redrawn from point 0.
                if (total < had) _fiberDrawn = 0;
            }
            // Points before _fiberDrawn have landed and already sit in the line. The loop rewrites
            // the rest, and the first still-airborne index becomes the new start. Example: points
            // 0–9 landed, 10 airborne, 11 landed → the next frame starts at 10.
            int from = Mathf.Min(_fiberDrawn, FiberPts.Count);
            int firstDown = FiberPts.Count;
            for (int i = from; i < FiberPts.Count; i++)
            {
                _fiber.SetPosition(i, FiberPts[i].Pos);
                if (!FiberPts[i].Down && i < firstDown) firstDown = i;
            }
            _fiberDrawn = Mathf.Min(firstDown, FiberPts.Count);
            if (toDrone) _fiber.SetPosition(total - 1, tail);
            if (!_fiberLogged) { _fiberLogged = true; Main.Log.Msg("FPV drone: fiber cable laid (" + total + " points)"); }
        }

        /// <summary>Puts every point straight onto the ground and leaves it lying there: used when the drone is no longer there</summary>
        private static void FiberSettle()
        {
            // Drops every point onto its rest height and redraws the line without a tail.
            if (_fiber == null) return;
            try
            {
                for (int i = 0; i < FiberPts.Count; i++)
                {
                    FiberPt fp = FiberPts[i];
                    fp.Pos.y = fp.RestY;
                    fp.Down = true;
                    FiberPts[i] = fp;
                }
                FiberDraw(Vector3.zero, false);
            }
            catch { }
        }

        /// <summary>
        /// Destroys the cable object and resets the draw bookkeeping. The point list itself is
        /// cleared by the next FiberStart.
        /// </summary>
        private static void FiberClear()
        {
            try { if (_fiberGo != null) Object.Destroy(_fiberGo); } catch { }
            _fiberGo = null;
            _fiber = null;
            _fiberDropAt = -1f;
            _fiberDrawn = 0;
        }

        // ================================================================
        // SHUTTING OFF
        // ================================================================

        private static void EndNow(bool dropDrone)
        {
            // Order of shutdown: cable, drone audio, goggles, body controls, then the model.
            FiberClear();

            DroneEars.Detach();
            try { FpvGoggles.Close(); } catch { }
            LockControls(false);

            if (_drone != null)
            {
                // ToWreck hands the model to Wrecks. That reports Down now, and Detonate or Remove
                // on impact.
                if (dropDrone)
                {
                    // Falls and settles instead of being destroyed
                    ToWreck(false, 0f);
                }
                else
                {
                    try { Object.Destroy(_drone); } catch { }
                    _drone = null;
                    // The model is gone at once, so other players are told to remove their copy.
                    SendEvent(PilotKind.Remove, _pos);
                }
            }
            _drone = null;

            _phase = Phase.Off;
        }

        /// <summary>It's over, but the drone is still somewhere: keep going until it has crashed and gone, then shut down</summary>
        private static void GoLost(string title, string reason, bool explodeLater, bool freeze = false)
        {
            // Ignored once Lost or Off, so the first reason given is the one shown.
            if (_phase == Phase.Lost || _phase == Phase.Off) return;
            DroneEars.Detach();
            _phase = Phase.Lost;
            _phaseAt = Time.time;
            _lostTitle = title;
            _lostReason = reason;
            _hudNext = 0f;

            // When the frozen frame takes, it is held for 1.6 s and then the flight ends without
            // the Lost screen.
            _freezeFor = 0f;
            _freezeOnly = false;
            if (freeze)
            {
                FpvGoggles.Freeze();
                // Only if the freeze took: anything else and we go on to Lost at once
                if (FpvGoggles.Frozen) { _freezeFor = 1.6f; _freezeOnly = true; }
            }
            if (_freezeFor <= 0f) FpvGoggles.Beep(1);

            // The drone keeps its tumble as a wreck. An armed drone lost with explodeLater gets a
            // 35% chance of blowing up when it lands.
            if (_drone != null) ToWreck(_tumble, explodeLater && Bomb ? 0.35f : 0f);
        }

        /// <summary>Removes everything at once: used when the level unloads or the mod is switched off</summary>
        public static void Clear()
        {
            // EndNow(false) destroys the drone outright and sends Remove. Wrecks and remote copies
            // are destroyed without sending anything, and queued messages are discarded.
            if (_phase != Phase.Off) EndNow(false);
            foreach (Wreck w in Wrecks) KillWreck(w, false);
            Wrecks.Clear();
            foreach (Remote r in Remotes.Values) KillRemote(r);
            Remotes.Clear();
            Msg m;
            while (Inbox.TryDequeue(out m)) { }
        }

        // ================================================================
        // THE MAIN LOOP
        // ================================================================

        public static void Tick()
        {
            // dt is capped at 0.05 s, so one long frame moves things by at most a twentieth of a
            // second.
            float now = Time.time;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Each part has its own try, so a failure in one does not stop the others or the local
            // flight.
            try { HandleInbox(now); } catch { }
            try { TickRemotes(now, dt); } catch { }
            try { TickWrecks(now, dt); } catch { }

            // While pad calibration runs, it gets the pad and the local drone is not ticked this
            // frame.
            if (PadCal.Running)
            {
                try { PadCal.Tick(); } catch { }
                return;
            }

            if (_phase == Phase.Off)
            {
                // Not flying: the pad's start button takes off
                if (Main.IsWindows && Settings.PilotPad.Value && Settings.Enabled.Value)
                {
                    // Start may have moved the phase to Connecting, so the phase is checked again
                    // before returning.
                    try { Pad.Poll(); if (Pad.StartPressed) Start(); } catch { }
                }
                if (_phase == Phase.Off) return;
            }

            if (_closeMenu)
            {
                // A frame later, once the start-up press has let go
                _closeMenu = false;
                Step("close menu");
                CloseMenu();
                Step("first frame");
            }

            // Any error during the flight ends it, with the drone left falling as a wreck.
            try { TickMine(now, dt); }
            catch (Exception e)
            {
                Main.Log.Warning("FPV drone error, disconnecting: " + e.Message);
                EndNow(true);
            }
        }

        /// <summary>
        /// One frame of the local flight. It runs safety checks, plays the Lost timeline, reads
        /// input, steps flight or fall, then handles battery, signal, cable, model, camera, audio,
        /// picture, OSD, warnings and the state packet, in that order.
        /// </summary>
        private static void TickMine(float now, float dt)
        {
            Transform head = Player.Head;
            // Ends at once if the head is missing or the goggles have been closed from elsewhere.
            if (head == null || !FpvGoggles.IsOpen) { EndNow(true); return; }

            // The host turned drones off
            if (!Net.PilotsAllowed)
            {
                if (_phase == Phase.Connecting || _phase == Phase.Flying)
                {
                    GoLost("DISCONNECTED", "HOST TURNED DRONES OFF", false, false);
                    return;
                }
            }
            // The head moving more than 14 m in one frame is handled like death.
            if ((head.position - _lastHead).sqrMagnitude > 196f) { Died(); return; }
            _lastHead = head.position;

            // The Lost timeline: the cable keeps settling, any frozen frame is held first, then
            // streaks fade out over 0.35 s while the Lost page redraws every 0.1 s, and the flight
            // ends 2.5 s in. The freeze hold is not counted in those 2.5 s.
            if (_phase == Phase.Lost)
            {
                try { if (_fiber != null) { FiberFall(Time.deltaTime); FiberDraw(Vector3.zero, false); } } catch { }
                float since = now - _phaseAt;
                // A frozen last frame is held a moment first
                if (_freezeFor > 0f)
                {
                    if (since < _freezeFor)
                    {
                        FpvGoggles.Frame(1f, 0f, 0f, false, 0f);
                        FpvGoggles.Motor(0f, 0f);
                        return;
                    }
                    if (_freezeOnly) { _freezeOnly = false; EndNow(true); return; }
                    if (FpvGoggles.Frozen) { FpvGoggles.Unfreeze(); FpvGoggles.Beep(1); _hudNext = 0f; }
                    since -= _freezeFor;
                }
                // Example: 0.175 s into Lost gives a fade of 0.5.
                float fade = since < 0.35f ? Mathf.Clamp01(1f - since / 0.35f) : 0f;
                FpvGoggles.Frame(0f, fade, fade, false, 0f);
                FpvGoggles.Motor(0f, 0f);
                if (now >= _hudNext) { _hudNext = now + 0.1f; DrawLost(since); }
                if (since > 2.5f) EndNow(true);
                return;
            }

            // Connecting turns into Flying at 3.7 s. Video, sticks and the thermal toggle work
            // from 1.5 s.
            float t = now - _startedAt;
            if (_phase == Phase.Connecting && t > VideoOnAt + ConnectedFor) _phase = Phase.Flying;
            bool live = t > VideoOnAt;

            Vector2 ls, rs;
            float trig, turbo;
            bool exit, arm;
            ReadInput(out ls, out rs, out trig, out turbo, out exit, out arm);

            if (exit) { GoLost("DISCONNECTED", "PILOT DISCONNECTED", false, false); return; }

            if (_thermalReq && live)
            {
                bool on = !FpvGoggles.Thermal;
                if (!FpvGoggles.SetThermal(on)) Radio.Notify("Thermal", "Thermal camera isn't available here.", NotificationType.Warning, 2f, true);
                else FpvGoggles.Beep(on ? 0 : 2);
            }

            // Before video, sticks, turbo and arm are ignored. The trigger is still read, but
            // detonation also needs live.
            if (!live) { ls = Vector2.zero; rs = Vector2.zero; turbo = 0f; arm = false; }
            if (_disarmReq && _armed) arm = true;        // the pad's own button, any time, straight to disarm
            // Arming works whenever the drone is not falling. Disarming works only below 0.6 m
            // above ground and under 1.5 m/s, and it also stops the drone dead.
            if (arm && !_falling)
            {
                if (!_armed) { _armed = true; FpvGoggles.Beep(0); }
                else if (_agl < 0.6f && _vel.magnitude < 1.5f) { _armed = false; _vel = Vector3.zero; FpvGoggles.Beep(2); }
            }
            // Detonating needs the trigger released below 0.35 and then pulled past 0.8. It also
            // needs video, arming, no fall and a warhead.
            if (trig < 0.35f) _trigHeld = false;
            if (live && _armed && !_trigHeld && trig > 0.8f && !_falling && Bomb)
            { Detonate(_pos, "WARHEAD DETONATED"); return; }

            // A disarmed drone sits level in place with zero thrust and velocity. The armed,
            // not-falling case is flown by FlyStep.
            if (_falling) FallStep(now, dt);
            else if (!_armed) { _thrust = 0f; _vel = Vector3.zero; _rot = Quaternion.Euler(0f, _yaw, 0f); _pitch = 0f; _roll = 0f; }
            else FlyStep(ls, rs, turbo, dt, head.position);
            // FlyStep or FallStep may already have ended the flight, for example by detonating,
            // which also nulls the model used below.
            if (_phase != Phase.Connecting && _phase != Phase.Flying) return;

            // Flight record for the stats screen: only while armed and flying
            if (_armed && !_falling)
            {
                _flySecs += dt;
                _maxSpeed = Mathf.Max(_maxSpeed, _vel.magnitude);
                _maxAlt = Mathf.Max(_maxAlt, _agl);
                _maxDist = Mathf.Max(_maxDist, (_pos - _home).magnitude);
                // Estimated cell voltage: 4.2 V full to 3.3 V empty along battery^0.7, minus up to
                // 0.22 V sag at full thrust. Example: half battery gives 3.3 + 0.9 × 0.616 ≈ 3.85
                // V, and about 3.74 V at half thrust.
                float cell = Mathf.Lerp(3.3f, 4.2f, Mathf.Pow(Mathf.Clamp01(_battery), 0.7f))
                    - Mathf.Clamp01(_thrust / 41.202f) * 0.22f;
                _minCell = Mathf.Min(_minCell, cell);
            }
            // Target is 30 disarmed, and from 50 at zero thrust up to 120 at full thrust when
            // armed. The value moves 1.5 per second towards it.
            _escTemp = Mathf.MoveTowards(_escTemp, 30f + (_armed ? 20f + Mathf.Clamp01(_thrust / 41.202f) * 70f : 0f), dt * 1.5f);

            // Battery
            if (_powered && _armed)
            {
                // Drains 0.0032 per second at zero thrust up to 0.0117 at full thrust. Hovering
                // (thrust 0.238 of max) uses about 0.0052 per second, so a full battery hovers for
                // roughly 190 s.
                _battery -= (0.0032f + 0.0085f * Mathf.Clamp01(_thrust / 41.202f)) * dt;
                // An empty battery starts a plain fall: no tumble and no smoke.
                if (_battery <= 0f) { _battery = 0f; StartFalling("BATTERY DEAD", false); }
            }

            // Signal
            Vector3 d = _pos - head.position;
            float dist = d.magnitude;

            if (now >= _nextLos)
            {
                _nextLos = now + 0.25f;
                _los = Physics.Linecast(head.position, _pos, Mask, QueryTriggerInteraction.Ignore) ? 0.85f : 1f;
            }
            float rng = Settings.PilotRange.Value;
            // Full quality up to 70% of the range setting, falling linearly to 0 at the full
            // range. Settings of 9999 or more mean no limit. Example: with a range of 100, 85 m
            // gives 1 − 15/30 = 0.5.
            float rangeQ = rng >= 9999f ? 1f : Mathf.Clamp01(1f - (dist - rng * 0.7f) / (rng * 0.3f));
            if (Fiber) { rangeQ = 1f; _los = 1f; }      // the cable itself is the whole link: walls and range don't matter
            // Eases exponentially towards the target at a rate of 3 per second, independent of
            // frame rate.
            _signal = Mathf.Lerp(_signal, rangeQ * _los, 1f - Mathf.Exp(-dt * 3f));
            FiberTick();

            if (FpvGoggles.Thermal && Settings.ThermalPeople.Value)
                try { ThermalHeat.Tick(FpvGoggles.CamPos); } catch { }

            // Below 0.12 for more than 1.2 s the link is lost. The drone then falls as a
            // non-tumbling wreck with no freeze.
            if (_signal < 0.12f && !_falling)
            {
                // The link has gone: let go after a moment
                if (_lowSince < 0f) _lowSince = now;
                else if (now - _lowSince > 1.2f) { _tumble = false; GoLost("DISCONNECTED", "SIGNAL LOST", false, false); return; }
            }
            else _lowSince = -1f;

            if (now >= _nextAgl)
            {
                _nextAgl = now + 0.2f;
                RaycastHit gh;
                // With no ground within 2000 m, height is measured above a floor taken as 1.7 m
                // under the pilot's head.
                _agl = Physics.Raycast(_pos, Vector3.down, out gh, 2000f, Mask, QueryTriggerInteraction.Ignore)
                    ? gh.distance : _pos.y - (head.position.y - 1.7f);
            }

            // The drone in the world
            _drone.transform.SetPositionAndRotation(_pos, _rot);
            // Prop and motor level, 0–1. It reaches 1 at thrust 25.506 (2.6 × 9.81). A level hover
            // gives about 0.385.
            float propT = Mathf.Clamp01(_thrust / 25.506f);
            float back = Mathf.Clamp(Settings.PilotCamBack.Value, 0f, 0.6f);
            // The camera sits at the warhead mount when the pilot sees the drone, otherwise at the
            // plain camera offset. PilotCamBack (0–0.6) moves it back by that amount and up by
            // 0.45 of it.
            Vector3 camLocal = (Settings.PilotSeeDrone.Value ? _info.CamWarhead : _info.CamLocal) + new Vector3(0f, back * 0.45f, -back);
            float camTilt = CamUptilt - Mathf.Clamp(Settings.PilotCamTilt.Value, -30f, 60f);
            FpvGoggles.Aim(_drone.transform.TransformPoint(camLocal), _rot * Quaternion.Euler(-camTilt, 0f, 0f) * Shake(now, propT));

            // Spin is 0 disarmed, and 0.45–1 with thrust while powered. After power loss it runs
            // down to 0 over 1.25 s.
            float spin = !_armed ? 0f : _powered ? Mathf.Lerp(0.45f, 1f, propT) : Mathf.Max(0f, 1f - (now - _fallSince) * 0.8f);
            // Up to 3200° per second. Neighbouring props turn opposite ways, each offset by 45°
            // per index.
            _propAngle = (_propAngle + 3200f * spin * dt) % 360f;
            for (int i = 0; i < _props.Count; i++)
                if (_props[i] != null) _props[i].localRotation = Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * _propAngle + i * 45f, 0f);
            // The LED is steady when disarmed, blinks at 1 Hz when armed, and is off once power is
            // lost.
            if (_led != null) _led.SetActive(_powered && (!_armed || Mathf.Repeat(now, 1f) < 0.5f));

            if (_buzz != null)
            {
                _buzz.pitch = (0.8f + propT * 0.45f + _vel.magnitude / 140f) * Mathf.Lerp(0.35f, 1f, spin);
                // Muted while the pilot hears through DroneEars.
                _buzz.volume = Mathf.Clamp01(0.9f * Settings.Volume.Value) * spin * (DroneEars.Active ? 0f : 1f);
            }
            FpvGoggles.Motor(propT, spin);

            // The pilot hears from the drone once the picture is up
            if (t >= VideoOnAt && !_falling && !DroneEars.Active && Settings.PilotHearDrone.Value) DroneEars.Attach();
            DroneEars.Follow();

            // Snow
            float snow, streak, momentary;
            // Before video there is no picture, only heavy streaks of 0.82–1. After that, streaks
            // come from a 0.5 s fade-in, signal loss, falling and recent bumps. Below 0.6 signal a
            // random full-streak frame can appear, up to an 18% chance per frame at zero signal.
            if (t < VideoOnAt) { snow = 0f; streak = 0.82f + Random.value * 0.18f; }
            else
            {
                snow = 1f;
                float fade = Mathf.Clamp01(1f - (t - VideoOnAt) / 0.5f);
                float crumble = Mathf.Clamp01(Mathf.Pow(1f - _signal, 1.6f) * 1.25f) * (0.75f + 0.5f * Random.value);
                float ground = !_falling ? 0f : (0.35f + 0.5f * Random.value);
                if (now - _bumpAt < 0.25f) ground = Mathf.Max(ground, 0.5f * Random.value);
                streak = Mathf.Max(fade * (0.6f + 0.4f * Random.value), Mathf.Max(crumble, ground));
                if (Random.value < Mathf.Clamp01(0.6f - _signal) * 0.3f) streak = 1f;
            }
            // Base noise is 0.1 on fibre and 0.26 on radio. Signal loss × 1.1, a bump within 0.3 s
            // (+0.5) and falling (+0.3) are added, and the sum is clamped to 0–1.
            momentary = snow > 0f
                ? Mathf.Clamp01((Fiber ? 0.1f : 0.26f) + (1f - _signal) * 1.1f + (now - _bumpAt < 0.3f ? 0.5f : 0f) + (_falling ? 0.3f : 0f))
                : 0f;
            FpvGoggles.Frame(snow, streak, Mathf.Max(streak, 0.08f), false, momentary);

            if (now >= _hudNext)
            {
                // The OSD is redrawn about 8 times a second, or twice a second in Perf.Lite. The
                // connecting pages are used until 3.7 s.
                _hudNext = now + (Perf.Lite ? 0.5f : 0.12f);
                if (t < VideoOnAt + ConnectedFor) DrawConnecting(t);
                else DrawOsd(now, dist);
            }

            // Beeps every 1.6 s while the battery is under 20% with power on, the signal is under
            // 0.35, or the pilot's body was hit within 1.5 s.
            if ((_battery < 0.2f && _powered || _signal < 0.35f || now - _bodyHitAt < 1.5f) && now >= _warnNext)
            {
                _warnNext = now + 1.6f;
                FpvGoggles.Beep(2);
            }

            // Sends state about 12.5 times a second. Receivers drop a remote drone after 3 s
            // without a packet.
            if (now >= _stateNext && Net.InLobby && Settings.PilotSync.Value)
            {
                _stateNext = now + 0.08f;
                Net.SendPilotState(_serial, _pos, _vel, _rot.eulerAngles, _falling);
            }
        }

        /// <summary>
        /// Camera jitter in degrees from three Perlin noise channels. It grows with thrust, with
        /// powered descent faster than 2.5 m/s, and jumps by 2 after a bump. Example: thrust 0.4
        /// while sinking at 4.5 m/s gives 0.1 + 0.18 + 0.8 = 1.08, so pitch and yaw swing up to
        /// ±1.08° and roll ±0.54°.
        /// </summary>
        private static Quaternion Shake(float now, float thr)
        {
            if (!_armed) return Quaternion.identity;
            float wind = _vel.y < -2.5f && thr > 0.3f ? Mathf.Clamp01((-_vel.y - 2.5f) / 4f) : 0f;
            float jitter = 0.1f + thr * 0.45f + wind * 1.6f + (Time.time - _bumpAt < 0.3f ? 2f : 0f);
            float n1 = Mathf.PerlinNoise(now * 23f, 1.3f) - 0.5f;
            float n2 = Mathf.PerlinNoise(4.1f, now * 27f) - 0.5f;
            float n3 = Mathf.PerlinNoise(now * 19f, 7.7f) - 0.5f;
            return Quaternion.Euler(n1 * jitter * 2f, n2 * jitter * 2f, n3 * jitter);
        }

        // ================================================================
        // INPUT
        // ================================================================

        private static void ReadInput(out Vector2 ls, out Vector2 rs, out float trig, out float turbo, out bool exit, out bool arm)
        {
            // Everything is reset each call, so a missing controller or a read error yields no
            // input.
            ls = rs = Vector2.zero;
            trig = turbo = 0f;
            exit = arm = false;
            _thermalReq = false;
            try
            {
                BaseController left = Player.LeftController, right = Player.RightController;
                // Left hand: stick for throttle and yaw, trigger for turbo, A for thermal. Right
                // hand: stick for pitch and roll, trigger for detonate, A for arm. B on either
                // hand exits.
                if (left != null) { ls = left.GetThumbStickAxis(); turbo = left.GetPrimaryInteractionButtonAxis(); exit |= left.GetBButtonDown(); _thermalReq |= left.GetAButtonDown(); }
                if (right != null) { rs = right.GetThumbStickAxis(); trig = right.GetPrimaryInteractionButtonAxis(); exit |= right.GetBButtonDown(); arm = right.GetAButtonDown(); }
            }
            catch { }
            // Shaped before it's mixed in, so the pad sticks and the hand controllers get the same feel.
            ls = Shape(ls); rs = Shape(rs);

            // The gamepad or radio.
            _disarmReq = false;
            _padSimple = false;
            if (!Main.IsWindows) return;
            try
            {
                Pad.Poll();
                // A gamepad in use takes over the controls completely.
                if (Pad.Active == Pad.Kind.Gamepad && Time.unscaledTime - Pad.LastUse < 60f)
                {
                    _padSimple = true;     // the OSD folds down to just what's on this setup
                    _thermalReq = Pad.ThermalPressed;
                    // The sticks swap hands between the two flight modes.
                    Vector2 padLeft = Shape(Pad.Left), padRight = Shape(Pad.Right);
                    // In acro the physical left stick is the throttle and yaw side, in level mode it
                    // is the roll and pitch side.
                    if (_acro) { ls = padLeft; rs = padRight; } else { rs = padLeft; ls = padRight; }
                    turbo = Pad.RT;
                    trig = Pad.Boom ? 1f : 0f;
                    exit = Pad.ExitPressed;
                    // Stick up arms it while disarmed.
                    arm = Pad.ArmPressed || (!_armed && ls.y > 0.5f);
                }
                else if (Pad.Active != Pad.Kind.None)
                {
                    // A radio adds to the controllers: the larger deflection wins.
                    // Absolute-throttle radios always set the throttle.
                    Vector2 padLeft = Pad.Active == Pad.Kind.Radio ? Pad.Left : Shape(Pad.Left);
                    Vector2 padRight = Pad.Active == Pad.Kind.Radio ? Pad.Right : Shape(Pad.Right);
                    // Example: hand throttle 0.3 and radio stick −0.6 give −0.6. With absolute
                    // throttle the radio value is always used.
                    if (Pad.AbsoluteThrottle) ls.y = padLeft.y; else if (Mathf.Abs(padLeft.y) > Mathf.Abs(ls.y)) ls.y = padLeft.y;
                    if (Mathf.Abs(padLeft.x) > Mathf.Abs(ls.x)) ls.x = padLeft.x;
                    // The other stick: whichever deflects more.
                    if (padRight.sqrMagnitude > rs.sqrMagnitude) rs = padRight;
                    trig = Mathf.Max(trig, Pad.Detonate);
                    turbo = Mathf.Max(turbo, Pad.Turbo);
                    exit |= Pad.ExitPressed;
                    arm |= Pad.ArmPressed;
                    _thermalReq |= Pad.ThermalPressed;
                    // The pad's disarm button only registers while armed. TickMine then turns it
                    // into an arm toggle, which disarms under the ground and speed limits.
                    if (Pad.DisarmPressed && _armed) _disarmReq = true;
                }
            }
            catch { }
        }

        /// <summary>Dead zone, expo and sensitivity for a stick.</summary>
        private static Vector2 Shape(Vector2 v)
        {
            // Example: deadzone 0.1, expo 0.5, sensitivity 1 and magnitude 0.55 give n = 0.45 /
            // 0.9 = 0.5, then 0.25 + 0.0625 = 0.3125. The direction is kept and only the length
            // changes.
            float m = v.magnitude;
            float dz = Mathf.Clamp(Settings.StickDeadzone.Value, 0f, 0.4f);
            // Inside the deadzone, below 0.02, or NaN returns zero.
            if (m < dz || m < 0.02f || float.IsNaN(m)) return Vector2.zero;
            float range = 1f - dz;
            float n = Mathf.Clamp01((m - dz) / range);
            // Expo: blends towards a cubic curve for finer control around the centre.
            float expo = Mathf.Clamp01(Settings.StickExpo.Value);
            n = n * (1f - expo) + n * n * n * expo;
            n = Mathf.Clamp01(n * Mathf.Clamp(Settings.StickSens.Value, 0.3f, 4f));
            return v / m * n;
        }

        // ================================================================
        // FLIGHT
        // ================================================================

        private static void FlyStep(Vector2 ls, Vector2 rs, float turbo, float dt, Vector3 head)
        {
            // Turns stick input into attitude and thrust, integrates velocity with gravity and
            // drag, and moves with collision. It then checks a nose-first wall, punches and thrown
            // objects, and other players. Each of those can detonate or crash the drone and return
            // early.
            Vector3 up;
            float tilt;
            // Acro: the sticks turn the drone at a rate and it keeps whatever angle it was left at.
            // Up and down still climbs and descends.
            if (Acro)
            {
                // Rates in degrees per second, applied in the body frame. Pitch and roll run
                // 430–650 (330–520 on a gamepad) with turbo, times TiltMul. Yaw runs 230–330 with
                // turbo, times TurnMul.
                float rate = (_padSimple ? Mathf.Lerp(330f, 520f, turbo) : Mathf.Lerp(430f, 650f, turbo)) * TiltMul;
                _rot = _rot * Quaternion.Euler(rs.y * rate * dt, ls.x * Mathf.Lerp(230f, 330f, turbo) * TurnMul * dt, -rs.x * rate * dt);
                Vector3 ea = _rot.eulerAngles;
                _yaw = ea.y;
                _pitch = Mathf.DeltaAngle(0f, ea.x);
                _roll = -Mathf.DeltaAngle(0f, ea.z);
                up = _rot * Vector3.up;
                tilt = 1f;
                // Centre stick gives 1 g whatever the tilt. Full up gives 3.3 g, or 4.2 g with
                // turbo, which is the cap. Full down gives 0.
                float climb = ls.y >= 0f ? 1f + ls.y * (2.3f + turbo * 0.9f) : 1f + ls.y;
                _thrust = Mathf.Clamp(9.81f * climb, 0f, 41.202f);
            }
            else
            {
                // Maximum tilt is 40–62° with turbo, times TiltMul, capped at 80°. The attitude
                // eases towards the stick at a rate of 9 per second.
                float maxTilt = Mathf.Min(Mathf.Lerp(40f, 62f, turbo) * TiltMul, 80f);
                float k = 1f - Mathf.Exp(-dt * 9f);
                _pitch = Mathf.Lerp(_pitch, rs.y * maxTilt, k);
                _roll = Mathf.Lerp(_roll, rs.x * maxTilt, k);
                _yaw += ls.x * Mathf.Lerp(150f, 210f, turbo) * TurnMul * dt;
                _rot = Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(_pitch, 0f, -_roll);
                up = _rot * Vector3.up;
                // Dividing by the up vector's height keeps centre stick at constant altitude while
                // tilted. The 0.35 floor limits this to about 2.9×. Example: a pure 40° pitch
                // gives up.y ≈ 0.766, so the thrust is about 12.8.
                tilt = Mathf.Max(0.35f, up.y);
                float climb = ls.y >= 0f ? 1f + ls.y * (1.4f + turbo * 0.8f) : 1f + ls.y * 0.9f;
                _thrust = Mathf.Min(9.81f * climb / tilt, 41.202f);
            }

            // Ceiling: far above the pilot it can only hold its height
            if (_pos.y - head.y > 1500f && _thrust * up.y > 9.81f) _thrust = 9.81f / tilt;

            // Drag has a quadratic and a linear part. At 20 m/s the factor is 0.36, which slows
            // the drone by 7.2 m/s².
            Vector3 drag = _vel * (_vel.magnitude * 0.012f + 0.12f);
            _acc = up * _thrust + Vector3.down * 9.81f - drag;
            // In level mode with the right stick centred, horizontal speed is also braked at 0.5
            // per second.
            if (!Acro && rs.sqrMagnitude < 0.0001f) _acc -= _vel.WithY(0f) * 0.5f;
            _vel += _acc * dt;

            // A detonation inside Move puts the phase into Lost and nulls the model, so the checks
            // below must not run.
            Move(dt, true);
            if (_phase == Phase.Lost) return;

            // Into a wall nose first.
            RaycastHit wall;
            // Moving along the nose faster than 0.8 m/s with a surface within 0.42 m ahead sets
            // off the warhead. Hitting an object with a rigidbody is reported as TARGET HIT.
            if (Bomb && _armed && _powered && !_falling && Vector3.Dot(_vel, _rot * Vector3.forward) > 0.8f &&
                Physics.Raycast(_pos, _rot * Vector3.forward, out wall, 0.42f, Mask, QueryTriggerInteraction.Ignore))
            { Detonate(wall.point, wall.collider != null && wall.collider.attachedRigidbody != null ? "TARGET HIT" : "IMPACT"); return; }

            // Swatted out of the air?
            try { ThrownCheck(dt); } catch { }
            if (_phase == Phase.Lost) return;

            // Flying into another player
            if (Net.InLobby && Time.time >= _nearNext)
            {
                _nearNext = Time.time + 0.1f;
                foreach (var p in Net.Players())
                {
                    Vector3 h;
                    if (!Net.TryGetHead(p.Item1, out h)) continue;
                    if ((_pos - h).magnitude >= 1.3f && (_pos - (h + Vector3.down * 0.5f)).magnitude >= 1.1f) continue;
                    if (Bomb) { Detonate(_pos, "TARGET HIT"); return; }
                    if (_vel.magnitude > 4f) { Crash(_pos, "CRASHED INTO " + Short(Net.PlayerName(p.Item1))); return; }
                }
            }
        }

        /// <summary>
        /// Sweeps the sphere along this frame's step. On contact the drone may detonate or crash,
        /// or it slides along the surface. A fall (flying false) ends on contact harder than 2 m/s.
        /// </summary>
        private static void Move(float dt, bool flying)
        {
            Vector3 step = _vel * dt;
            float dist = step.magnitude;
            if (dist < 1e-5f) return;
            Vector3 dir = step / dist;
            RaycastHit hit;
            if (Physics.SphereCast(_pos, Radius, dir, out hit, dist, Mask, QueryTriggerInteraction.Ignore))
            {
                // intoSpeed is the speed into the surface in m/s; everything below compares it
                // to impact speeds.
                float intoSpeed = -Vector3.Dot(_vel, hit.normal);

                Rigidbody rb = hit.collider != null ? hit.collider.attachedRigidbody : null;
                bool target = rb != null && !rb.isKinematic;
                bool nose = Vector3.Dot((hit.point - _pos).normalized, _rot * Vector3.forward) > 0.45f;

                // A powered, armed warhead drone in flight detonates on nose contact above 1.2
                // m/s, on any surface hit above 5.5 m/s into it, or on a movable rigidbody above
                // 2.5 m/s.
                if (flying && _powered && _armed && Bomb && ((nose && _vel.magnitude > 1.2f) || intoSpeed > 5.5f || (target && _vel.magnitude > 2.5f)))
                { Detonate(hit.point + hit.normal * 0.15f, target ? "TARGET HIT" : "IMPACT"); return; }
                // A drone without a warhead only crashes into a fall when it hits above 6.5 m/s
                // into the surface.
                if (flying && _powered && !Bomb && intoSpeed > 6.5f) { Crash(hit.point, "CRASHED"); return; }

                // Stops 1 cm short of the hit and keeps only the motion along the surface: 55% of
                // it after a hit above 2 m/s, otherwise 92%. Above 2.5 m/s a quarter of the impact
                // speed bounces back out. Example: 4 m/s into a wall adds 1 m/s away from it.
                _pos += dir * Mathf.Max(0f, hit.distance - 0.01f);
                _vel = Vector3.ProjectOnPlane(_vel, hit.normal) * (intoSpeed > 2f ? 0.55f : 0.92f);
                if (intoSpeed > 2.5f) { _vel += hit.normal * intoSpeed * 0.25f; _bumpAt = Time.time; }

                // At the very end of a fall the ground or a wall stops it dead
                if (!flying && intoSpeed > 2f) { GoLost("DISCONNECTED", _fallReason, _tumble, true); return; }
            }
            else _pos += step;
        }

        // ================================================================
        // CRASHING AND EXPLODING
        // ================================================================

        private static void Crash(Vector3 at, string reason)
        {
            Boom.Sparks(at, 1f);
            _bumpAt = Time.time;
            StartFalling(reason, true, false);
        }

        /// <summary>
        /// Runs once per flight. It cuts power and reports Down. A tumble keeps 60% of the
        /// velocity, adds a random kick of up to 3 m/s plus 1.5 m/s upwards, and can start a smoke
        /// trail.
        /// </summary>
        private static void StartFalling(string reason, bool tumble, bool smoke = true)
        {
            if (_falling) return;
            _falling = true;
            _powered = false;
            _tumble = tumble;
            _fallSince = Time.time;
            _fallReason = reason;
            _thrust = 0f;

            if (tumble)
            {
                if (smoke)
                {
                    try { if (_smoke == null && _drone != null) _smoke = Boom.Trail(_drone.transform, Vector3.zero, true, 0.25f); } catch { }
                }
                _vel = _vel * 0.6f + Random.insideUnitSphere * 3f + Vector3.up * 1.5f;
            }

            SendEvent(PilotKind.Down, _pos);
        }

        /// <summary>
        /// Gravity with drag of 0.3 per second. A tumble spins fast on all axes, while a plain fall
        /// slowly noses over. Move then ends the fall on a hard enough contact.
        /// </summary>
        private static void FallStep(float now, float dt)
        {
            _vel += Vector3.down * 9.81f * dt;
            _vel *= 1f - 0.3f * dt;
            if (_tumble) _rot = _rot * Quaternion.Euler(380f * dt, 240f * dt, 520f * dt);
            else _rot = Quaternion.Slerp(_rot, _rot * Quaternion.Euler(25f, 0f, 10f), dt);
            Move(dt, false);

            // A tumble lasts at most 1.4 s before the Lost screen; a plain fall with no ground hit
            // lasts 2.2 s.
            if (_phase != Phase.Lost && now - _fallSince > (_tumble ? 1.4f : 2.2f))
                GoLost("DISCONNECTED", _fallReason, _tumble, true);
        }

        /// <summary>
        /// Plays the blast and sends Detonate, leaves the smoke to fade over 3 s, destroys the
        /// model instead of turning it into a wreck, drops the cable, then goes Lost with the last
        /// frame frozen.
        /// </summary>
        private static void Detonate(Vector3 at, string reason)
        {
            Blow(at, true);
            SendEvent(PilotKind.Detonate, at);
            Boom.Leave(_smoke, 3f);
            _smoke = null;
            if (_drone != null) { Object.Destroy(_drone); _drone = null; }
            FiberClear();       // the warhead takes the end of the fibre with it
            _tumble = false;
            GoLost("DISCONNECTED", reason, false, true);
        }

        /// <summary>
        /// The warhead going off at a point. Only the pilot's own blast (mine) does damage.
        /// </summary>
        private static void Blow(Vector3 at, bool mine)
        {
            try
            {
                Boom.Air(at, 3.2f);
                RaycastHit ground;
                if (Physics.Raycast(at + Vector3.up, Vector3.down, out ground, 5f, Mask, QueryTriggerInteraction.Ignore))
                    Boom.Ground(ground.point, 2.5f, 5f);

                AudioClip boom = RadioStrike.CustomSounds.Get("mortarboom");
                if (boom != null) Effects.PlayDistant(boom, at, 1.6f, 40f, Random.Range(1.05f, 1.2f));

                if (!mine || !Settings.PilotDamage.Value) return;

                StrikeParams sp = new StrikeParams { Damage = 1f, Force = 1f, Radius = 1f, Loudness = 0.01f, SoundRange = 10f };
                if (Net.InLobby)
                {
                    if (Net.IsHost)
                    {
                        if (!Effects.SpawnExplosion("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, true, 0.8f, 1f, sp, null, 3f))
                            Blast.Explode(at, StrikeProfile.For(StrikeType.Mortar), sp);
                    }
                    else Net.SendPilotBoom(at);
                }
                else if (!Effects.SpawnHere("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, 0.8f, sp))
                {
                    Blast.Explode(at, StrikeProfile.For(StrikeType.Mortar), sp);
                }

                try { Rumble.At(at, 6f); } catch { }
            }
            catch (Exception e)
            {
                if (Settings.DebugLogging.Value) Main.Log.Warning("FPV drone blast: " + e.Message);
            }
        }

        // ================================================================
        // A WRECK THAT SETTLES
        // ================================================================

        private static void ToWreck(bool tumble, float explodeChance)
        {
            // Moves the model, props, sound and smoke into a Wreck and clears the local
            // references, so the local loop no longer touches them. Down is sent here only if
            // StartFalling has not already sent it.
            if (_drone == null) return;
            if (!_falling) SendEvent(PilotKind.Down, _pos);

            Wreck w = new Wreck
            {
                Go = _drone,
                Props = new List<Transform>(_props),
                Buzz = _buzz,
                Smoke = _smoke,
                Pos = _pos,
                Vel = _vel,
                Rot = _rot,
                Tumble = tumble,
                Since = Time.time,
                ExplodeChance = explodeChance,
                PropAngle = _propAngle,
                Serial = _serial
            };
            if (_led != null) _led.SetActive(false);
            Wrecks.Add(w);

            _drone = null;
            _buzz = null;
            _smoke = null;
            _led = null;
            _props.Clear();
        }

        /// <summary>
        /// Each wreck falls under gravity with 0.3 per second drag, its props run down over 1 s,
        /// and its sound fades. On first contact it either blows up (chance ExplodeChance, and the
        /// blast does damage) or thuds, sends Detonate or Remove under its own serial, and is
        /// removed.
        /// </summary>
        private static void TickWrecks(float now, float dt)
        {
            for (int i = Wrecks.Count - 1; i >= 0; i--)
            {
                Wreck w = Wrecks[i];
                if (w.Go == null) { Wrecks.RemoveAt(i); continue; }

                w.Vel += Vector3.down * 9.81f * dt;
                w.Vel *= 1f - 0.3f * dt;
                if (w.Tumble) w.Rot = w.Rot * Quaternion.Euler(380f * dt, 240f * dt, 520f * dt);

                float age = now - w.Since;
                w.PropAngle = (w.PropAngle + 3200f * Mathf.Max(0f, 1f - age) * dt) % 360f;
                for (int k = 0; k < w.Props.Count; k++)
                    if (w.Props[k] != null) w.Props[k].localRotation = Quaternion.Euler(0f, (k % 2 == 0 ? 1f : -1f) * w.PropAngle + k * 45f, 0f);
                // Pitch drops by 0.7 per second to no lower than 0.3, and volume by 0.6 per second
                // to zero.
                if (w.Buzz != null) { w.Buzz.pitch = Mathf.Max(0.3f, w.Buzz.pitch - dt * 0.7f); w.Buzz.volume = Mathf.Max(0f, w.Buzz.volume - dt * 0.6f); }

                Vector3 step = w.Vel * dt;
                RaycastHit hit;
                if (step.sqrMagnitude > 1e-8f && Physics.SphereCast(w.Pos, Radius, step.normalized, out hit,
                    step.magnitude, Mask, QueryTriggerInteraction.Ignore))
                {
                    Vector3 at = hit.point + hit.normal * 0.1f;

                    if (Random.value < w.ExplodeChance)
                    {
                        Blow(at, true);
                        SendEvent(PilotKind.Detonate, at, w.Serial);
                    }
                    else
                    {
                        Boom.Impact(at);
                        SendEvent(PilotKind.Remove, at, w.Serial);
                    }

                    KillWreck(w, false);
                    Wrecks.RemoveAt(i);
                    continue;
                }

                w.Pos += step;
                w.Go.transform.SetPositionAndRotation(w.Pos, w.Rot);

                // A wreck that never lands is removed after 15 s
                if (age > 15f) { SendEvent(PilotKind.Remove, w.Pos, w.Serial); KillWreck(w, false); Wrecks.RemoveAt(i); }
            }
        }

        /// <summary>
        /// The smoke is left to fade for 4 s while the model is destroyed right away.
        /// </summary>
        private static void KillWreck(Wreck w, bool send)
        {
            Boom.Leave(w.Smoke, 4f);
            if (w.Go != null) Object.Destroy(w.Go);
            w.Go = null;
            if (send) SendEvent(PilotKind.Remove, w.Pos, w.Serial);
        }

        // ================================================================
        // THE LIGHT ON TOP
        // ================================================================

        private static GameObject AddLed(Transform parent)
        {
            try
            {
                // A small green sphere parented to the drone, so it moves with it and goes when
                // the drone is destroyed.
                GameObject led = Fx.Primitive(PrimitiveType.Sphere, new Color(0.2f, 1f, 0.35f), true, "LinkLed");
                led.transform.SetParent(parent, false);
                // On top, towards the back.
                led.transform.localPosition = new Vector3(0f, 0.035f, -0.17f);
                led.transform.localScale = Vector3.one * 0.022f;
                return led;
            }
            catch { return null; }
        }

        // ================================================================
        // THE PICTURE'S TEXT
        // ================================================================

        private static OsdState State(float now)
        {
            float thr = 0f;
            try { BaseController left = Player.LeftController; if (left != null) thr = left.GetPrimaryInteractionButtonAxis(); } catch { }

            // Seconds since the picture came up. It is negative during the first 1.5 s.
            float sv = now - _startedAt - VideoOnAt;
            // Example values: satellites rise by one every 1.5 s from 4 up to 16, so 8 at 6 s.
            // Used mAh is (1 − battery) × 1550, so 775 at half battery. The coordinates are fixed
            // base values shifted by the offset from home, with z in units of 111320 m and x in
            // units of 75800 m.
            return new OsdState
            {
                Now = now, SinceVideo = sv,
                Battery = _battery, Signal = _signal, Alt = _agl,
                Speed = _vel.magnitude,
                Thrust01 = Mathf.Clamp01(_thrust / 41.202f), FlightSecs = _flySecs,
                Dist = (_pos - _home).magnitude, HomeAngle = HomeAngle(), Mah = (1f - _battery) * 1550f,
                Clock = System.DateTime.Now.ToString("h:mm tt"),
                Falling = _falling, BodyHit = now - _bodyHitAt < 1.5f, DroneHit = now - _droneHitAt < 1.2f,
                Acro = Acro, Pad = _padSimple, Turbo = thr > 0.3f,
                // The controls help shows for the first seconds of video
                ShowHelp = sv < 8.2f,
                FallReason = _fallReason, LostTitle = _lostTitle, LostReason = _lostReason,
                Armed = _armed, Heading = Mathf.Repeat(_yaw, 360f), Pitch = _pitch, Roll = _roll,
                Vario = _vel.y, EscTemp = _escTemp, Sats = Mathf.Min(16, 4 + (int)((now - _startedAt) / 1.5f)),
                Lat = 47.123456 + (_pos.z - _home.z) / 111320.0, Lon = 8.456789 + (_pos.x - _home.x) / 75800.0, MaxSpeed = _maxSpeed, MaxAlt = _maxAlt, MaxDist = _maxDist, MinCell = _minCell,
                PlayStation = _padSimple && Pad.PlayStation, Thermal = FpvGoggles.Thermal, Fiber = Fiber, Craft = _info != null ? _info.Craft : null, Kind = _kind
            };
        }

        // How far home is off from where the nose points, in degrees (- to one side, + to the other).
        // Both are flattened so pitching up doesn't change it.
        private static float HomeAngle()
        {
            // Example: with home directly to the right of the nose the result is +90, and directly
            // to the left it is −90. Home within 10 cm gives 0.
            Vector3 toHome = (_home - _pos).WithY(0f);
            if (toHome.sqrMagnitude < 0.01f) return 0f;
            Vector3 heading = (_rot * Vector3.forward).WithY(0f);
            // With the nose pointing almost straight up or down, the yaw angle gives the heading
            // instead.
            if (heading.sqrMagnitude < 0.0001f) heading = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            return Vector3.SignedAngle(heading, toHome, Vector3.up);
        }

        /// <summary>
        /// Shows the connecting page before video, then the connected page timed from video start,
        /// and sends the result to the goggles.
        /// </summary>
        private static void DrawConnecting(float t)
        {
            OsdState s = State(Time.time);
            if (t < VideoOnAt) FpvOsd.Connecting(s, t);
            else FpvOsd.Connected(s, t - VideoOnAt);
            FpvGoggles.Upload();
        }

        private static void DrawOsd(float now, float dist)
        {
            OsdState s = State(now);
            FpvOsd.Flying(s);
            FpvGoggles.Upload();
        }

        private static void DrawLost(float t)
        {
            OsdState s = State(Time.time);
            FpvOsd.Lost(s, t, false);
            FpvGoggles.Upload();
        }

        // ================================================================
        // HAND-OFF FROM THE NETWORK
        // ================================================================

        public static void ReceiveState(byte sender, int serial, Vector3 pos, Vector3 vel,
            Vector3 euler, bool falling)
        {
            // The gunship reuses this channel: split out here by its own high byte
            if ((serial & unchecked((int)0xFF000000)) == 0x6A000000) { Gunship.ReceiveState(sender, pos, vel, euler, falling); return; }
            // Every other state is queued for HandleInbox.
            Inbox.Enqueue(new Msg { What = 0, Sender = sender, Serial = serial, Pos = pos, Vel = vel,
                Euler = euler, Falling = falling });
        }

        /// <summary>
        /// The kind byte is cast straight to PilotKind. Values outside the four codes fall through
        /// every branch in HandleInbox.
        /// </summary>
        public static void ReceiveEvent(byte sender, int serial, byte kind, Vector3 pos)
        {
            Inbox.Enqueue(new Msg { What = 1, Sender = sender, Serial = serial, Kind = (PilotKind)kind, Pos = pos });
        }

        /// <summary>
        /// part says where the drone was hit. MyDroneHit decides the outcome.
        /// </summary>
        public static void ReceiveHit(byte shooter, int serial, byte part)
        {
            Inbox.Enqueue(new Msg { What = 2, Sender = shooter, Serial = serial, Part = part });
        }

        /// <summary>
        /// Only the host acts on this, in HostBoom.
        /// </summary>
        public static void ReceiveBoom(byte pilot, Vector3 pos)
        {
            Inbox.Enqueue(new Msg { What = 3, Sender = pilot, Pos = pos });
        }

        /// <summary>
        /// A serial of −1 means the current flight. Wrecks pass their own serial, so events about
        /// an older drone still name it after a new flight has started.
        /// </summary>
        private static void SendEvent(PilotKind kind, Vector3 pos, int serial = -1)
        {
            if (Net.InLobby && Settings.PilotSync.Value) Net.SendPilotEvent(serial < 0 ? _serial : serial, (byte)kind, pos);
        }

        /// <summary>
        /// Looks up a remote drone and, when asked to, creates it. The model comes from the
        /// serial's kind byte. Nothing is stored if the mod is off, extras are not allowed here, or
        /// the model cannot be built.
        /// </summary>
        private static Remote GetRemote(byte owner, int serial, Vector3 pos, bool make)
        {
            Remote r;
            if (Remotes.TryGetValue(Key(owner, serial), out r)) return r;
            if (!make || !Settings.Enabled.Value || !Net.ExtrasAllowed) return null;

            r = new Remote { Owner = owner, Serial = serial, Pos = pos, NetPos = pos, NetTime = Time.time };
            r.Go = Drone.BuildModel(r.Props, FpvModel.FromSerial(serial));
            if (r.Go == null) return null;
            r.Go.name = "RadioStrike_PlayerFpvDrone";
            r.Go.transform.position = pos;
            r.Led = AddLed(r.Go.transform);
            r.Buzz = Drone.MakeBuzz(r.Go);
            Remotes[Key(owner, serial)] = r;
            return r;
        }

        /// <summary>
        /// Takes at most 256 messages per frame and leaves the rest for later frames. Hit reports
        /// skip the sender permission check because they concern our own drone. Each message has
        /// its own try, so one bad message does not stop the rest.
        /// </summary>
        private static void HandleInbox(float now)
        {
            int n = 0;
            Msg m;
            while (n++ < 256 && Inbox.TryDequeue(out m))
            {
                try
                {
                    if (m.What != 2 && !Net.PilotAllowedFor(m.Sender)) continue;      // their drone isn't welcome here
                    switch (m.What)
                    {
                        case 0:     // position
                        {
                            Remote r = GetRemote(m.Sender, m.Serial, m.Pos, true);
                            if (r != null)
                            {
                                r.NetPos = m.Pos;
                                r.NetVel = m.Vel;
                                r.NetRot = Quaternion.Euler(m.Euler);
                                r.NetTime = now;
                                // Only the first packet marked falling starts the remote drone's
                                // fall.
                                if (m.Falling && !r.Falling) RemoteDown(r, now);
                            }
                            break;
                        }

                        case 1:     // one of its events
                        {
                            // Only a Spawn event creates a remote drone. Down or Remove for an
                            // unknown drone is ignored, while a Detonate still plays its sight and
                            // sound.
                            Remote r = GetRemote(m.Sender, m.Serial, m.Pos, m.Kind == PilotKind.Spawn);
                            if (m.Kind == PilotKind.Detonate)
                            {
                                // The sight and sound only: the damage comes from the pilot's side
                                if (Settings.Enabled.Value && Net.ExtrasAllowed) Blow(m.Pos, false);
                                if (r != null) RemoveRemote(r);
                            }
                            else if (r != null)
                            {
                                if (m.Kind == PilotKind.Down) { r.Pos = m.Pos; RemoteDown(r, now); }
                                else if (m.Kind == PilotKind.Remove) { Boom.Impact(m.Pos); RemoveRemote(r); }
                            }
                            break;
                        }

                        case 2:     // they hit us
                            MyDroneHit(m);
                            break;

                        case 3:     // one of their warheads is going off where we host
                            HostBoom(m, now);
                            break;
                    }
                }
                catch (Exception e)
                {
                    if (Settings.DebugLogging.Value) Main.Log.Warning("FPV drone (lobby): " + e.Message);
                }
            }
        }

        /// <summary>
        /// The drone takes over its last reported velocity, turns off its LED and starts a smoke
        /// trail. TickRemotes then lets it fall locally.
        /// </summary>
        private static void RemoteDown(Remote r, float now)
        {
            r.Falling = true;
            r.FallSince = now;
            r.Vel = r.NetVel;
            if (r.Led != null) r.Led.SetActive(false);
            try { if (r.Smoke == null && r.Go != null) r.Smoke = Boom.Trail(r.Go.transform, Vector3.zero, true, 0.25f); } catch { }
        }

        private static void RemoveRemote(Remote r)
        {
            KillRemote(r);
            Remotes.Remove(Key(r.Owner, r.Serial));
        }

        private static void KillRemote(Remote r)
        {
            Boom.Leave(r.Smoke, 4f);
            if (r.Go != null) Object.Destroy(r.Go);
            r.Go = null;
        }

        /// <summary>
        /// Falling drones get gravity, drag and a tumble, stop on contact, and are removed after 16
        /// s. Live ones are predicted ahead from the last packet, eased towards it, and removed
        /// after 3 s of silence. Thrown-object hits on them are reported to their owner.
        /// </summary>
        private static void TickRemotes(float now, float dt)
        {
            if (Remotes.Count == 0) return;
            _gone.Clear();
            foreach (Remote r in Remotes.Values)
            {
                if (r.Go == null) { _gone.Add(r); continue; }

                if (r.Falling)
                {
                    r.Vel += Vector3.down * 9.81f * dt;
                    r.Vel *= 1f - 0.3f * dt;
                    r.Rot = r.Rot * Quaternion.Euler(380f * dt, 240f * dt, 520f * dt);
                    Vector3 step = r.Vel * dt;
                    RaycastHit hit;
                    if (step.sqrMagnitude > 1e-8f && Physics.SphereCast(r.Pos, Radius, step.normalized, out hit,
                        step.magnitude, Mask, QueryTriggerInteraction.Ignore))
                        r.Vel = Vector3.zero;
                    else r.Pos += step;
                    if (now - r.FallSince > 16f) { _gone.Add(r); continue; }
                }
                else
                {
                    // No word from it for a while: it's gone
                    if (now - r.NetTime > 3f) { _gone.Add(r); continue; }
                    // Prediction reaches at most 0.3 s ahead. Example: 0.1 s after a packet at 10
                    // m/s, the target is 1 m past NetPos. k eases towards it at a rate of 14 per
                    // second.
                    float ahead = Mathf.Min(0.3f, now - r.NetTime);
                    float k = 1f - Mathf.Exp(-dt * 14f);
                    r.Pos = Vector3.Lerp(r.Pos, r.NetPos + r.NetVel * ahead, k);
                    r.Rot = Quaternion.Slerp(r.Rot, r.NetRot, k);
                    if (r.Led != null) r.Led.SetActive(Mathf.Repeat(now, 1f) < 0.5f);
                }

                r.Go.transform.SetPositionAndRotation(r.Pos, r.Rot);

                if (!r.Falling && now >= r.NextHit)
                {
                    try
                    {
                        bool swat;
                        if (Drone.ThrownHit(r.Pos, r.NetVel, r.Go.transform, dt, out swat))
                        {
                            r.NextHit = now + 0.5f;
                            Boom.Sparks(r.Pos, 1f);
                            // Part 3 is a swat through the rotors, part 2 a plain thrown hit.
                            // Another hit on the same drone waits 0.5 s.
                            Net.SendPilotHit(r.Owner, r.Serial, (byte)(swat ? 3 : 2));
                        }
                    }
                    catch { }
                }

                float spin = r.Falling ? Mathf.Max(0f, 1f - (now - r.FallSince)) : 1f;
                r.PropAngle = (r.PropAngle + 3200f * spin * dt) % 360f;
                for (int i = 0; i < r.Props.Count; i++)
                    if (r.Props[i] != null) r.Props[i].localRotation = Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * r.PropAngle + i * 45f, 0f);
                if (r.Buzz != null)
                {
                    r.Buzz.volume = Mathf.Clamp01(0.9f * Settings.Volume.Value) * spin;
                    r.Buzz.pitch = (0.95f + r.NetVel.magnitude / 120f) * Mathf.Lerp(0.35f, 1f, spin);
                }
            }
            // Removal waits until after the loop, since Remotes cannot change during the foreach.
            foreach (Remote r in _gone) RemoveRemote(r);
        }

        /// <summary>Someone else reports hitting our drone: part 1 the body, 2 thrown at it, 3 into the rotors, anything else a graze</summary>
        private static void MyDroneHit(Msg m)
        {
            // Ignored unless the serial is this flight's, the drone is Connecting or Flying and
            // not falling, and the shooter's head is known and within 700 m.
            if (m.Serial != _serial || (_phase != Phase.Flying && _phase != Phase.Connecting) || _falling || _drone == null) return;
            Vector3 shooter;
            if (!Net.TryGetHead(m.Sender, out shooter)) return;
            if ((shooter - _pos).magnitude > 700f) return;

            string who = Net.PlayerName(m.Sender);
            switch (m.Part)
            {
                case 1:
                    // A body shot on a warhead drone sets it off half the time, otherwise it costs
                    // 2 hit points.
                    if (Bomb && Random.value < 0.5f) { Detonate(_pos, "WARHEAD SHOT BY " + Short(who)); return; }
                    Damage(2, "SHOT DOWN BY " + Short(who));
                    return;
                case 2:
                    Crash(_pos, "KNOCKED DOWN BY " + Short(who));
                    return;
                case 3:
                    if (Bomb) { Detonate(_pos, "HIT BY " + Short(who)); return; }
                    Crash(_pos, "KNOCKED DOWN BY " + Short(who));
                    return;
                default:
                    Damage(1, "SHOT DOWN BY " + Short(who));
                    return;
            }
        }

        /// <summary>
        /// With 3 hit points, a body shot (2) plus a graze (1), or three grazes, starts a tumbling
        /// fall with smoke. A hit that does not bring the drone down gives a random kick of up to
        /// 2.5 m/s and a beep.
        /// </summary>
        private static void Damage(int dmg, string reason)
        {
            if (_falling) return;
            _hp -= dmg;
            Boom.Sparks(_pos, 0.8f);
            if (_hp <= 0) { StartFalling(reason, true, true); return; }
            _droneHitAt = Time.time;
            _vel += Random.insideUnitSphere * 2.5f;
            try { FpvGoggles.Beep(1); } catch { }
        }

        /// <summary>Punched or hit by something thrown while flying. A swat through the rotors sets off the warhead.</summary>
        private static void ThrownCheck(float dt)
        {
            // Not checked in the first 1.5 s of armed flight, or within 0.3 s of the last hit.
            if (_drone == null || _falling || Time.time < _nextThrown) return;
            if (!_armed || _flySecs < 1.5f) return;
            Vector3 punchDir;
            bool punchRotors;
            bool swat;
            // A punch pushes the drone 5 m/s along the punch direction. A punch through the rotors
            // counts as a swat.
            if (Drone.Punched(_pos, _drone.transform, out punchDir, out punchRotors))
            {
                swat = punchRotors;
                _vel += punchDir * 5f;
            }
            else if (!Drone.ThrownHit(_pos, _vel, _drone.transform, dt, out swat)) return;
            _nextThrown = Time.time + 0.3f;

            if (swat && Bomb) { Detonate(_pos, "WARHEAD HIT"); return; }

            Crash(_pos, "KNOCKED OUT OF THE SKY");
        }

        /// <summary>
        /// Keeps printable ASCII only, trims it, and cuts it to 18 characters. A name with nothing
        /// left, or an empty name, becomes SOMEONE.
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "SOMEONE";
            // Only printable ASCII goes into the picture's text
            var b = new System.Text.StringBuilder();
            foreach (char c in s) if (c >= 32 && c < 127) b.Append(c);
            string t = b.ToString().Trim();
            if (t.Length == 0) t = "SOMEONE";
            return t.Length > 18 ? t.Substring(0, 18) : t;
        }

        /// <summary>
        /// Runs only on the host, with the mod and pilots allowed and PilotDamage on. Blasts from
        /// one sender closer than 0.12 s apart are dropped, and the sender must be a listed player
        /// whose head is within 900 m of the blast.
        /// </summary>
        private static void HostBoom(Msg m, float now)
        {
            float last;
            if (!Net.InLobby || !Net.IsHost || !Settings.Enabled.Value || !Settings.AllowPilots.Value ||
                !Settings.PilotDamage.Value || LastBoom.TryGetValue(m.Sender, out last) && now - last < 0.12f) return;

            bool known = false;
            foreach (var p in Net.Players()) if (p.Item1 == m.Sender) { known = true; break; }

            Vector3 head;
            if (!known || !Net.TryGetHead(m.Sender, out head) || (head - m.Pos).magnitude > 900f) return;

            LastBoom[m.Sender] = now;
            StrikeParams sp = new StrikeParams { Damage = 1f, Force = 1f, Radius = 1f, Loudness = 0.01f, SoundRange = 10f };
            if (!Effects.SpawnExplosion("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", m.Pos, true, 0.8f, 1f, sp, null, 3f))
                Blast.Explode(m.Pos, StrikeProfile.For(StrikeType.Mortar), sp);
        }

        // ---- hit detection (shooter side): a shot travelling from origin along dir --------------------------

        public static void GunFired(Vector3 o, Vector3 dir)
        {
            // Each remote drone is tested against two segments. One is the body line, 8.75 cm
            // below the drone's origin, from 0.35 m behind to 0.45 m ahead. The other is a 0.3 m
            // hub line across the origin along its forward axis. A shot counts only 0.2–600 m
            // along its path.
            if (Remotes.Count == 0) return;
            float now = Time.time;
            foreach (Remote r in Remotes.Values)
            {
                if (r.Go == null || r.Falling || now < r.NextHit) continue;
                Transform tr = r.Go.transform;
                Vector3 tail = tr.TransformPoint(new Vector3(0f, -0.0875f, -0.35f));
                Vector3 nose = tr.TransformPoint(new Vector3(0f, -0.0875f, 0.45f));
                float bodyAlong;
                float bodyMiss = Drone.RayToSegment(o, dir, tail, nose, out bodyAlong);
                float hubAlong;
                float hubMiss = Drone.RayToSegment(o, dir, tr.position - tr.forward * 0.15f, tr.position + tr.forward * 0.15f, out hubAlong);
                // The allowed miss grows with distance: 5 cm + 0.6 mm per metre for the body, and
                // 15 cm + 1 mm per metre for the hub. At 100 m that is 0.11 m and 0.25 m.
                bool body = bodyAlong > 0.2f && bodyAlong < 600f && bodyMiss < 0.05f + bodyAlong * 0.0006f;
                bool hub = hubAlong > 0.2f && hubAlong < 600f && hubMiss < 0.15f + hubAlong * 0.001f;
                if (!body && !hub) continue;

                // Something solid in the way stops the shot
                float at = body ? bodyAlong : hubAlong;
                RaycastHit wall;
                // A raycast to 0.6 m short of the drone. Only something solid more than 1 m before
                // the drone blocks the shot.
                if (Physics.Raycast(o + dir * 0.1f, dir, out wall, Mathf.Max(0.1f, at - 0.6f), Mask, QueryTriggerInteraction.Ignore)
                    && wall.distance < at - 1f) continue;

                // Another hit on this drone waits 0.2 s. Part 1 reports a body hit, part 0 a hub
                // graze.
                r.NextHit = now + 0.2f;
                Boom.Sparks(r.Pos, 0.7f);
                Net.SendPilotHit(r.Owner, r.Serial, (byte)(body ? 1 : 0));
            }
        }
    }
}
