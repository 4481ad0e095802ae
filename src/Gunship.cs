/*
 * Runs a player-called helicopter with a door gun as a static state machine. Call builds the
 * airframe, gun and wingmen, then sets the Inbound state. FixedTick applies the current state's
 * flight law to _pos and _vel, turns the result into heading, pitch and roll in Attitude, and
 * hands the pose to Move, which also carries riders through Pin and Ride. Tick does the per-frame
 * work: it drains received poses, flies grenades, makes seats, spins rotors and runs the gun. On a
 * machine that did not call it, the first received pose builds a copy in the Remote state that
 * only eases toward the streamed pose. All of this shares static fields, so Destroy, Clear and
 * ClearAll are the only resets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace RadioStrike
{
    // "Call the gunship": a Hawk three-door with a working Mk 19 on a pintle in the right door.
    // The airframe is a kinematic Rigidbody with child box colliders; riders stand on it or sit in its
    // seats. It lands by the smoke, flies to drop-off spots or circles, then returns and lands again.
    internal static class Gunship
    {
        /// <summary>
        /// Preference entries, null until InitSettings runs, so InitSettings must come before Call,
        /// FixedTick or CircleHere. FixedTick clamps each value before use: the radius to 15-200 m,
        /// the height to 12-120 m and the speed to 4-40 m/s.
        /// </summary>
        public static MelonPreferences_Entry<float> OrbitRadius;
        public static MelonPreferences_Entry<float> OrbitHeight;
        public static MelonPreferences_Entry<float> OrbitSpeed;
        /// <summary>
        /// Read only in Detonate. When false, local rounds still show their blast effects but spawn
        /// no explosion and deal no damage.
        /// </summary>
        public static MelonPreferences_Entry<bool> GrenadeDamage;
        /// <summary>
        /// Call clamps this to 0-4, the number of WingSlots, and broadcasts the clamped count so
        /// followers build the same formation.
        /// </summary>
        public static MelonPreferences_Entry<int> Wingmen;
        /// <summary>
        /// Tag passed with every pose that FixedTick sends through Net.SendPilotState.
        /// </summary>
        public const int NetTag = 1778384896;   // the gunship pose stream

        /// <summary>
        /// Crate barcode spawned once per grip in RequestHandles.
        /// </summary>
        const string HandleBarcode = "c1534c5a-f6f9-4c96-b88e-91d74c656164";

        /// <summary>
        /// The state every tick switches on. Active is true for any value but Off, including
        /// Remote.
        /// </summary>
        static State _state = State.Off;
        /// <summary>
        /// Time.time at the last Set call. The Landed timers and the Depart removal timer count
        /// from it, and LandAndGetOff resets it to restart the hop-out wait.
        /// </summary>
        static float _stateAt;

        /// <summary>
        /// The airframe root. It is moved only by Place (a teleport) and by Move (MovePosition and
        /// MoveRotation on _rb).
        /// </summary>
        static GameObject _root;
        /// <summary>
        /// Kinematic body of the airframe. The gun's joint connects to it and seats are made on it,
        /// so riders and the gun inherit its motion.
        /// </summary>
        static Rigidbody _rb;
        /// <summary>
        /// Every airframe box collider made by Col. BuildGun and AttachHandle use this list to
        /// switch off collisions between the gun, its grips and the airframe, so it must be filled
        /// before BuildGun runs.
        /// </summary>
        static readonly List<Collider> _cols = new List<Collider>();
        /// <summary>
        /// Main rotor transform, spun about its local up axis in Tick.
        /// </summary>
        static Transform _rotor;
        /// <summary>
        /// Tail rotor transform, spun about local X inside its own TailTilt parent.
        /// </summary>
        static Transform _tail;
        /// <summary>
        /// Looping rotor sound. Tick ramps it to half volume while the player is aboard.
        /// </summary>
        static AudioSource _loop;
        /// <summary>
        /// Rotor wash effect. Tick feeds it the ground height, and Destroy hands it to
        /// Boom.LeaveWash instead of deleting it outright.
        /// </summary>
        static Boom.WashFx _wash;

        // The Mk 19 in the door: its own body on a ConfigurableJoint to the airframe, traversed by hand.
        static GameObject _gunRoot;
        /// <summary>
        /// The gun's own dynamic body, joined to _rb. It is turned by the real grips, SimpleGrip or
        /// FollowRemoteAim, and kicked by recoil in TryFire.
        /// </summary>
        static Rigidbody _gunRb;
        static ConfigurableJoint _gunJoint;
        /// <summary>
        /// Yoke transform reparented onto the airframe. TickGun sets it each frame to the gun's
        /// yaw.
        /// </summary>
        static Transform _yoke;
        /// <summary>
        /// Gun barrel mesh. It is the frame for GripL, GripR and Muzzle when present; otherwise the
        /// gun root is used.
        /// </summary>
        static Transform _gunMesh;
        /// <summary>
        /// Fallback flash sphere, made only when MuzzleFlash.Create returns null, and toggled by
        /// _flashUntil.
        /// </summary>
        static GameObject _flash;
        /// <summary>
        /// Muzzle flash object. TickGun ticks it each frame and TryFire or RemoteShot triggers it.
        /// </summary>
        static MuzzleFlash _mflash;
        /// <summary>
        /// Index 0 is the left grip and 1 the right. IsHandle checks held objects against these, so
        /// only welded grips count as holding the gun.
        /// </summary>
        static readonly GameObject[] _handles = new GameObject[2];      // the Mk 19's grips, if the spawn lands
        /// <summary>
        /// Filled by the spawn callback. TickGun moves an entry into _handles only once its object
        /// is active in the hierarchy.
        /// </summary>
        static readonly GameObject[] _pending = new GameObject[2];      // spawn callback result, not yet attached
        /// <summary>
        /// Guard so RequestHandles spawns grips once per build. Destroy and ClearAll reset it.
        /// </summary>
        static bool _handlesRequested;
        /// <summary>
        /// Start of the 6 s window TickGun allows for both grips to arrive.
        /// </summary>
        static float _handlesAskedAt;
        /// <summary>
        /// Once set, TickGun destroys any still-pending crate and the rest of the session uses
        /// SimpleGrip.
        /// </summary>
        static bool _handlesFailed;     // gave up waiting, so the simple grip takes over
        /// <summary>
        /// Latched simple-grip holds. Once set they stay true while the grip button is held, even
        /// if the hand drifts past the 20 cm catch distance.
        /// </summary>
        static bool _proxL;
        static bool _proxR;

        /// <summary>
        /// Authoritative position. Every state writes it, Move pushes it to the body, and it is the
        /// pivot for Ride's per-body offsets.
        /// </summary>
        static Vector3 _pos;
        /// <summary>
        /// Velocity in m/s that the flight laws steer. Move does not use it for riders; it derives
        /// velocity from the actual change in position.
        /// </summary>
        static Vector3 _vel;
        /// <summary>
        /// Yaw in degrees from Atan2(x, z), so 0 faces world +Z and 90 faces +X.
        /// </summary>
        static float _heading;
        static float _roll;      // banking, degrees
        static float _pitch;     // degrees, nose up positive
        /// <summary>
        /// Last step's _vel, so Attitude can difference it into an acceleration.
        /// </summary>
        static Vector3 _prevVel;
        /// <summary>
        /// Clamped to 15 m/s² and low-pass filtered at rate 4 per second before it tilts the
        /// airframe.
        /// </summary>
        static Vector3 _acc;     // smoothed world acceleration, for wind-up and lag
        /// <summary>
        /// Filtered yaw rate. Attitude turns it into bank with speed times turn rate over g.
        /// </summary>
        static float _yawRate;   // degrees per second
        /// <summary>
        /// Amplitude of the touchdown bob, set when Descend lands and decayed by 1.1 per second in
        /// Attitude.
        /// </summary>
        static float _settle;    // landing touchdown bob still playing

        /// <summary>
        /// Set falls back to false on each entry into Lift, so AutoDest runs at most once per
        /// climb.
        /// </summary>
        static bool _liftTried;         // tried to pick a destination on the way up
        /// <summary>
        /// Landing spot that Inbound, Descend and Return fly to. Travel overwrites it with the
        /// destination on arrival.
        /// </summary>
        static Vector3 _lz;
        /// <summary>
        /// Centre of the orbit ring. It follows _lz on arrival and moves under the aircraft in
        /// CircleHere.
        /// </summary>
        static Vector3 _center;
        /// <summary>
        /// Horizontal unit direction used while departing. Depart picks it, and FixedTick bends it
        /// inward near the map edge.
        /// </summary>
        static Vector3 _departDir;
        /// <summary>
        /// True once LandAndGetOff asks for the ride to end. Landed then waits for the rider to
        /// leave instead of lifting off, and SetDest or TakeOff clear it.
        /// </summary>
        static bool _leaveAfterLanding;

        /// <summary>
        /// Rotor angles in degrees, wrapped to 0-360 in Tick. Wingmen reuse them with fixed
        /// offsets.
        /// </summary>
        static float _rotorAngle;
        static float _tailAngle;

        /// <summary>
        /// Whether the local player counts as a rider. Move keeps it in step with PlayerInside or
        /// the pin, and GetIn sets it directly while airborne.
        /// </summary>
        static bool _aboard;
        /// <summary>
        /// False after a build, GetIn or Destroy. Move's next call then takes the current pose as
        /// the previous one and derives zero velocity, so riders get no jump.
        /// </summary>
        static bool _havePrev;
        static Vector3 _prevPos;
        static float _prevHeading;
        static Quaternion _prevRot = Quaternion.identity;
        /// <summary>
        /// Cached rig bodies for Ride. Pin and Unpin drop the cache, and Ride rebuilds it when the
        /// first entry is gone.
        /// </summary>
        static Rigidbody[] _rigRbs;
        /// <summary>
        /// Time of Ride's last put-back teleport, so it teleports at most once per second.
        /// </summary>
        static float _lastSnap;

        // Riding: each rig body gets the heli's point velocity at its offset added to its velocity.
        static Vector3 _ffV;    // heli world velocity at the end of the previous step
        /// <summary>
        /// Angular velocity from the previous Ride step, paired with _ffV so each step adds only
        /// the change in carried velocity.
        /// </summary>
        static Vector3 _ffW;    // heli angular velocity in world, rad/s
        /// <summary>
        /// False means Ride takes the current helicopter velocities as the baseline on its next
        /// call, so it adds no velocity change that step.
        /// </summary>
        static bool _ffInit;
        /// <summary>
        /// Ride calls left that cancel the whole average slip instead of the gentle correction.
        /// GetIn and the put-back teleport set it to 5.
        /// </summary>
        static int _matchSteps; // settling frames: full velocity match, then back to the gentle correction

        /// <summary>
        /// Set before MakeSeats does any work, so a failed seat build is not retried every frame.
        /// </summary>
        static bool _seatsMade;
        /// <summary>
        /// Altitude the orbit climbs or sinks toward at 3 m/s, chasing the wanted height.
        /// </summary>
        static float _orbitAlt;         // ramped toward the target altitude each orbit tick
        /// <summary>
        /// Highest ground sampled on the ring. float.MinValue means none, and the Orbit case then
        /// skips the floor rule.
        /// </summary>
        static float _orbitFloor = float.MinValue;  // the ring's highest ground, so the circle clears it
        /// <summary>
        /// Cruise altitude for Inbound, Return and Travel. Call, LandAndGetOff and BeginTravel set
        /// it from PathTop.
        /// </summary>
        static float _transitAlt;

        // Travel: fly to a chosen spot and land there.
        static Vector3 _dest;
        /// <summary>
        /// _hasDest means a destination is pending. _arrived means the current Landed stop is a
        /// drop-off. _arrivedSaid makes the drop-off notice play once per stop.
        /// </summary>
        static bool _hasDest;
        static bool _arrived;
        static bool _arrivedSaid;

        /// <summary>
        /// Seconds a drop-off stop waits before moving on, longer in a lobby.
        /// </summary>
        const float StopWait = 25f;
        const float StopWaitLobby = 35f;
        /// <summary>
        /// Seconds after someone boards before a landed aircraft lifts off by itself, longer in a
        /// lobby so others can get in.
        /// </summary>
        const float BoardWait = 6f;
        const float BoardWaitLobby = 15f;
        /// <summary>
        /// Time the rider boarded. Move sets it on entry, and Descend resets it at touchdown.
        /// </summary>
        static float _aboardSince;
        /// <summary>
        /// Last whole second announced by a countdown. A notice plays only when the rounded count
        /// changes to one of the announced values.
        /// </summary>
        static int _lastCount = -1;   // countdown notice, so it says it once

        /// <summary>
        /// Live wingmen, in WingSlots order.
        /// </summary>
        static readonly List<Wing> _wings = new List<Wing>();
        /// <summary>
        /// -1 until a formation count arrives. HandleInbox then builds that many wingmen for a
        /// remote aircraft instead of the local setting.
        /// </summary>
        static int _remoteWings = -1;   // the caller's count rides the open message; the follower matches it

        // Caller-to-lobby pose stream.
        static float _nextSend;
        /// <summary>
        /// Next time the held gun's aim may be sent. TickGun spaces sends 0.1 s apart.
        /// </summary>
        static float _nextAimSend;
        /// <summary>
        /// Gun direction in airframe-local space from another player. Starting _remoteAimAt at -10
        /// keeps FollowRemoteAim idle until the first message arrives.
        /// </summary>
        static Vector3 _remoteAim;
        static float _remoteAimAt = -10f;
        /// <summary>
        /// Sender of the first pose that built the remote copy. Poses from any other sender are
        /// ignored.
        /// </summary>
        static byte _remoteOwner;
        /// <summary>
        /// Time of the last pose from the owner. FixedTick extrapolates from it, and HandleInbox
        /// clears the copy after 3 s without one.
        /// </summary>
        static float _lastRemote;
        static Vector3 _remotePos;
        static Vector3 _remoteVel;
        static float _remoteHeading;
        static float _remotePitch;
        static float _remoteRoll;
        /// <summary>
        /// Landed flag from the owner. It opens the door bars and steps, and makes the gun's
        /// collider hold-only, just as the local Landed state does.
        /// </summary>
        static bool _remoteLanded;
        /// <summary>
        /// Poses queued by ReceiveState and drained only in HandleInbox, so pose handling happens
        /// inside Tick.
        /// </summary>
        static readonly ConcurrentQueue<NetState> Inbox = new ConcurrentQueue<NetState>();

        /// <summary>
        /// _nextShot enforces the fire rate. A non-zero _reloadUntil blocks firing until that time.
        /// _flashUntil keeps the fallback flash lit.
        /// </summary>
        static float _nextShot;
        static float _reloadUntil;
        static float _flashUntil;
        /// <summary>
        /// Rounds per can. TryFire starts a reload when the trigger is pulled with the can empty,
        /// not on the last round.
        /// </summary>
        const int CanSize = 48;
        static int _ammo = CanSize;
        /// <summary>
        /// Shots per second: 1/5.5 is about 0.18 s between rounds, so a full can of 48 lasts about
        /// 8.7 s of held trigger.
        /// </summary>
        const float FireRate = 5.5f;
        /// <summary>
        /// Round speed in m/s along the barrel. The aircraft's velocity is added on top.
        /// </summary>
        const float MuzzleVel = 150f;
        /// <summary>
        /// Local and remote rounds in flight. TickGrenades steps this list every frame, even while
        /// the state is Off, so rounds already fired still land.
        /// </summary>
        static readonly List<Grenade> Grenades = new List<Grenade>();
        /// <summary>
        /// The gun's collider. TickGun turns it off on the ground while the gun is not held.
        /// </summary>
        static BoxCollider _gunCol;

        /// <summary>
        /// The map-edge probe runs at most every 0.1 s. _edgeOut keeps the last answer and also
        /// drives the Depart turn-back.
        /// </summary>
        static float _edgeCheckAt;
        static bool _edgeOut;

        /// <summary>
        /// True while the rider's controls are locked and Ride carries them.
        /// </summary>
        static bool _pinned;
        /// <summary>
        /// Stand spot chosen by Pin. Index 0 is the door gun.
        /// </summary>
        static int _spot;
        /// <summary>
        /// True while the original jump and speed values are saved, so Pin saves them once and
        /// Unpin writes them back once.
        /// </summary>
        static bool _lockSaved;
        static bool _jumpWas;
        static float _maxVelWas;
        /// <summary>
        /// The rig whose controls were changed, so Unpin restores the same object.
        /// </summary>
        static RemapRig _lockRr;

        /// <summary>
        /// Radius of Avoid's forward sphere cast, so the whole rotor disc is checked and not only
        /// the fuselage centre.
        /// </summary>
        const float BodyRadius = 4.2f;

        /// <summary>
        /// Colliders across the open doors. Move enables them only in the air.
        /// </summary>
        static readonly List<Collider> _doorBars = new List<Collider>();
        /// <summary>
        /// Two step colliders per side. Move enables them only on the ground.
        /// </summary>
        static readonly List<Collider> _steps = new List<Collider>();
        /// <summary>
        /// Boxes that stand in for benches until MakeSeats succeeds.
        /// </summary>
        static readonly List<Collider> _seatBlocks = new List<Collider>();
        /// <summary>
        /// Seats made on the airframe. GetIn, LocalSeated and Destroy walk this list.
        /// </summary>
        static readonly List<Seat> _seats = new List<Seat>();

        /// <summary>
        /// Airframe-local pivot of the gun. Place, BuildGun, the joint's connected anchor and the
        /// yoke all use it, so moving the gun means changing only this value.
        /// </summary>
        static readonly Vector3 TrunnionLocal = new Vector3(1.32f, 1.6f, -0.05f);
        /// <summary>
        /// Grip points in the gun mesh's local space: 0.204 m apart and 0.434 m behind the pivot,
        /// opposite the muzzle.
        /// </summary>
        static readonly Vector3 GripL = new Vector3(-0.102f, 0.158f, -0.434f);
        static readonly Vector3 GripR = new Vector3(0.102f, 0.158f, -0.434f);
        /// <summary>
        /// Muzzle point in gun-local space. Rounds, smoke and the flash start here.
        /// </summary>
        static readonly Vector3 Muzzle = new Vector3(0f, 0.072f, 0.733f);
        /// <summary>
        /// Cabin box in the airframe's yaw-only frame. PlayerInside tests the head against it, and
        /// Ride tests the feet against it with wider margins.
        /// </summary>
        static readonly Vector3 CabinMin = new Vector3(-1.6f, 0.75f, -3f);
        static readonly Vector3 CabinMax = new Vector3(1.75f, 2.6f, 2.3f);
        /// <summary>
        /// Floor stand points in airframe-local space. GetIn teleports to index 0, Pin picks the
        /// nearest with a bias toward index 0, and Ride puts an escaped rider back on the plain
        /// nearest one.
        /// </summary>
        static readonly Vector3[] Spots =
        {
            new Vector3(0.62f, 0.87f, -0.05f),     // the door gun
            new Vector3(-0.9f, 0.87f, -0.45f),
            new Vector3(-0.3f, 0.87f, -0.45f),
            new Vector3(0.3f, 0.87f, -0.45f),
            new Vector3(0.9f, 0.87f, -0.45f),
            new Vector3(-0.65f, 0.87f, 0.72f),
            new Vector3(0.05f, 0.87f, 0.72f),
        };
        /// <summary>
        /// Formation offsets in the lead's yaw frame. Negative z is behind the lead, x splits the
        /// pair left and right, and the second pair sits twice as far back and out.
        /// </summary>
        static readonly Vector3[] WingSlots =
        {
            new Vector3(-24f, 1.5f, -22f),
            new Vector3(24f, 1.5f, -22f),
            new Vector3(-48f, 3f, -44f),
            new Vector3(48f, 3f, -44f),
        };

        public static bool Active { get => _state != State.Off; }
        public static bool Aboard { get => _aboard; }

        /// <summary>
        /// Registers the five preferences in the given category. It must run before any method that
        /// reads .Value on them.
        /// </summary>
        public static void InitSettings(MelonPreferences_Category cat)
        {
            OrbitRadius = cat.CreateEntry("GunshipRadius", 45f, "Gunship: radius of the circle it flies around the landing spot (m)");
            OrbitHeight = cat.CreateEntry("GunshipHeight", 28f, "Gunship: height it circles at, above the ground (m)");
            OrbitSpeed = cat.CreateEntry("GunshipSpeed", 12f, "Gunship: orbit speed (m/s)");
            Wingmen = cat.CreateEntry("GunshipWingmen", 2, "Gunship: how many extra helicopters fly with it in formation (0-4), each with seats so more players can ride");
            GrenadeDamage = cat.CreateEntry("GunshipDamage", true, "Gunship: Mk 19 grenades really hurt things");
        }

        static void Notify(string msg, float t = 2.5f, bool bad = false)
        {
            // Every message goes out under the Gunship label. t is the display time and bad marks
            // a warning.
            Radio.Notify("Gunship", msg, bad, t);
        }

        /// <summary>
        /// Starts a local gunship. It picks a landing spot ahead of the player, builds everything,
        /// spawns the aircraft far out on the map and sets Inbound. Any exception is logged and
        /// ends in Clear.
        /// </summary>
        public static void Call()
        {
            try
            {
                // A copy flying for another player blocks calling a new one, as does a local one
                // in any other state.
                if (_state == State.Remote) { Notify("Someone else's gunship is already up. Climb in!", 2.5f, true); return; }
                if (_state != State.Off) { Notify("Already on the way. Use Take Off, Land & Get Off or Send It Home.", 2.5f, true); return; }
                var head = Player.Head;
                if (head == null) return;
                // The player's view is flattened to a horizontal direction. Looking almost
                // straight up or down leaves almost nothing, so it falls back to world +Z.
                Vector3 fwd = head.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();

                // The orbit centre starts on the landing spot, so a later Orbit circles where it
                // landed.
                _lz = FindLz(head.position, fwd);
                _center = _lz;

                // Build destroys any old aircraft first and fails if the model lacks its rotor
                // parts.
                if (!Build()) { Notify("Couldn't build the helicopter.", 2.5f, true); return; }

                // Spawn out on an open side of the map and fly in.
                var dir = SpawnFrom(_lz, -fwd, out float dist);
                // SpawnFrom searches around the direction behind the player. With a 380 m result
                // the aircraft appears 380 m out and 70 m above the spot, before the transit
                // height is applied below.
                _pos = _lz + dir * dist + Vector3.up * 70f;
                // It starts already flying at 35 m/s toward the landing spot, so Cruise does not
                // have to accelerate from rest.
                _vel = -dir * 35f;
                // Heading that faces the landing spot. For dir = (0,0,-1), -dir is +Z, and
                // Atan2(0, 1) gives 0 degrees.
                _heading = Mathf.Atan2(-dir.x, -dir.z) * Mathf.Rad2Deg;
                Place(_pos, Quaternion.Euler(0f, _heading, 0f));
                _leaveAfterLanding = false;
                _hasDest = _arrived = _arrivedSaid = false;
                _dest = Vector3.zero;
                _ammo = CanSize;

                // Wingmen are built after the lead is placed, since BuildWing positions them from
                // _pos and _heading.
                int extra = Mathf.Clamp(Wingmen.Value, 0, 4);
                BuildWings(extra);
                // Broadcast the formation size so the other machines build the same wingmen.
                NetEvents.Send(NetEvents.GunshipWings, Vector3.zero, Vector3.zero, extra, true);

                // Climb to a transit height high enough to clear anything on the way in.
                _transitAlt = Mathf.Max(_lz.y + 25f, PathTop(_pos, _lz) + 14f);
                // The transit height only raises the spawn height. Example: a spot at y 10 with
                // the highest path ground at 40 gives max(35, 54) = 54.
                _pos.y = Mathf.Max(_pos.y, _transitAlt);
                Place(_pos, Quaternion.Euler(0f, _heading, 0f));
                // Forget any old ring floor, so the next orbit measures its own.
                _orbitFloor = float.MinValue;
                Set(State.Inbound);

                // Mark the LZ while it's out there.
                try
                {
                    // Both the smoke and the network event are inside their own try, so a failure
                    // here does not undo the call.
                    Fx.MarkerSmoke(_lz + Vector3.up * 0.1f, 45f);
                    NetEvents.Send(NetEvents.GunshipLz, _lz, Vector3.zero, 0f, true);
                }
                catch { }

                Notify("Inbound. It lands by the smoke: climb in, then Take Off.", 3f, false);
            }
            catch (Exception ex)
            {
                // Anything half-built is torn down and the state returns to Off.
                Main.Log.Warning("Gunship: " + ex);
                Clear();
            }
        }

        public static void TakeOff()
        {
            // Take-off works only from Landed. Clearing _leaveAfterLanding turns a hop-out stop
            // back into a ride.
            if (_state == State.Landed)
            {
                _leaveAfterLanding = false;
                Set(State.Lift);
                Notify("Taking off. Hold on.", 2f, false);
            }
            else if (_state == State.Remote)
                Notify("The player who called it flies it.", 2f, true);
        }

        /// <summary>
        /// Teleports the player onto the door-gun spot. It first leaves any seat, since a seated
        /// rider would otherwise stay attached to the seat.
        /// </summary>
        public static void GetIn()
        {
            if (_root == null) { Notify("No gunship around. Call one first.", 2f, true); return; }
            try
            {
                var rm = Player.RigManager;
                if (rm != null)
                {
                    foreach (var s in _seats)
                        if (SeatKit.HasMe(s)) SeatKit.Leave(s, true);
                    // The airframe's right axis is passed as the facing direction, the side the
                    // door gun faces.
                    rm.Teleport(_root.transform.TransformPoint(Spots[0]), _root.transform.right, true);
                    // Dropping the previous pose and reseeding Ride, with five full-match steps,
                    // stops the teleport from reading as a sudden velocity change.
                    _havePrev = false;
                    _matchSteps = 5;    // full velocity match for the settling burst
                    _ffInit = false; // re-seed baseline
                    // In the air the player is pinned at once on the door gun. On the ground, Move
                    // decides boarding from PlayerInside.
                    if (_state != State.Landed)
                    {
                        _aboard = true;
                        if (!_pinned) Pin();
                        _spot = 0;
                    }
                }
            }
            catch (Exception ex) { Main.Log.Warning("Gunship get in: " + ex.Message); }
        }

        public static void LandAndGetOff()
        {
            // Only a locally flown aircraft that is up can be told to land; Off and Remote ignore
            // it.
            if (_state == State.Off || _state == State.Remote) return;
            _leaveAfterLanding = true;
            // Already on the ground: restart the state timer, so the Landed branch's 8 s hop-out
            // wait counts from now.
            if (_state == State.Landed) { _stateAt = Time.time; Notify("Hop out. It leaves in a bit.", 2f, false); return; }

            // Travelling to a spot still counts: reaching it makes this the end of the ride.
            _arrived = false;
            // A pending destination is dropped, so landing at the current spot becomes the end of
            // the ride.
            _hasDest = false;
            // Inbound and Descend already head for _lz. Other states switch to Return with a
            // transit height no lower than now and 12 m above the path's highest ground.
            if (_state != State.Inbound && _state != State.Descend)
            {
                _transitAlt = Mathf.Max(_pos.y, Mathf.Max(_lz.y + 18f, PathTop(_pos, _lz) + 12f));
                Set(State.Return);
            }
            Notify("Heading back to the landing spot.", 2.5f, false);
        }

        /// <summary>
        /// With the player aboard this lands first, so the rider can get out. Otherwise the
        /// aircraft leaves straight away.
        /// </summary>
        public static void SendHome()
        {
            if (_state == State.Off || _state == State.Remote) return;

            if (_aboard) { LandAndGetOff(); return; }
            Depart();
        }

        /// <summary>
        /// Builds the airframe from scratch. Any previous aircraft is destroyed, the model is
        /// built, colliders are added, then the gun, rotor sound and wash. Seats are left for Tick
        /// once SeatKit is ready. Returns false, with nothing left behind, if the model lacks its
        /// rotor parts.
        /// </summary>
        static bool Build()
        {
            Destroy();
            _root = new GameObject("RS_Gunship");
            var parts = new Dictionary<string, Transform>();
            // Both rotor parts are required, because Tick spins them every frame.
            if (!ModelKit.Build("hawk", _root.transform, parts) ||
                !parts.TryGetValue("rotor", out _rotor) || !parts.TryGetValue("tail_rotor", out var tail))
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
                return false;
            }
            // Keep the tail rotor's axle in a transform of its own, so the spin never overwrites its tilt.
            var tailTilt = new GameObject("TailTilt").transform;
            // The wrapper copies the tail's position and starts unrotated. The tail's own rotation
            // becomes the spin angle Tick writes, while any tilt stays on the wrapper.
            tailTilt.SetParent(_root.transform, false);
            tailTilt.localPosition = tail.localPosition;
            tailTilt.localRotation = Quaternion.identity;
            tail.SetParent(tailTilt, false);
            tail.localPosition = Vector3.zero;
            _tail = tail;

            _rb = _root.AddComponent<Rigidbody>();
            // Kinematic, so only Move drives it. Interpolation smooths the motion between fixed
            // steps for riders and the camera.
            _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;

            // Colliders are plain boxes in airframe space. Some are also recorded in side lists
            // through _cols' last entry, so each Add must directly follow its Col call.
            _cols.Clear();
            Col(new Vector3(0f, 0.8f, -0.35f), new Vector3(3.1f, 0.12f, 5.3f));   // cabin floor
            Col(new Vector3(0f, 2.47f, 0.2f), new Vector3(3.1f, 0.1f, 6.4f));     // roof
            Col(new Vector3(0f, 1.65f, -3.05f), new Vector3(3.1f, 1.7f, 0.1f));   // cockpit front
            Col(new Vector3(-1.58f, 1.65f, -1.95f), new Vector3(0.08f, 1.7f, 2.1f));
            Col(new Vector3(-1.58f, 1.65f, 1.7f), new Vector3(0.08f, 1.7f, 1.8f));
            Col(new Vector3(1.58f, 1.65f, -1.95f), new Vector3(0.08f, 1.7f, 2.1f));
            Col(new Vector3(1.58f, 1.65f, 1.7f), new Vector3(0.08f, 1.7f, 1.8f));
            // Door bars: solid in flight, switched off on the ground so players can walk in.
            _doorBars.Clear();
            // Left door bar. Each bar spans the door opening 1.75 m along z, centred on the gun's
            // z.
            Col(new Vector3(-1.64f, 1.63f, -0.05f), new Vector3(0.05f, 1.55f, 1.75f));
            _doorBars.Add(_cols[_cols.Count - 1]);
            Col(new Vector3(1.64f, 1.63f, -0.05f), new Vector3(0.05f, 1.55f, 1.75f));
            _doorBars.Add(_cols[_cols.Count - 1]);
            // Door steps: only active on the ground.
            _steps.Clear();
            // side is -1 for the left door and +1 for the right: an outer low step and an inner
            // taller one on each side.
            for (int side = -1; side <= 1; side += 2)
            {
                Col(new Vector3(1.96f * side, 0.15f, -0.05f), new Vector3(0.8f, 0.3f, 1.6f));
                _steps.Add(_cols[_cols.Count - 1]);
                Col(new Vector3(1.76f * side, 0.29f, -0.05f), new Vector3(0.4f, 0.58f, 1.6f));
                _steps.Add(_cols[_cols.Count - 1]);
            }
            Col(new Vector3(0f, 1.6f, 3.4f), new Vector3(2.4f, 1.5f, 1.8f));      // rear bulkhead
            Col(new Vector3(0f, 0.4f, 0.5f), new Vector3(2.6f, 0.7f, 7.8f));      // belly
            Col(new Vector3(0f, 1.8f, -6.2f), new Vector3(1.1f, 1.6f, 6.2f));     // nose
            // Bench blocks under the seat rows, switched off once real seats exist.
            _seatBlocks.Clear();
            // Back-row bench block. Its centre and size match the four back seats that MakeSeats
            // places at the same z.
            Col(new Vector3(0f, 1.14f, -1.215f), new Vector3(2.3f, 0.56f, 0.53f));     // back row
            _seatBlocks.Add(_cols[_cols.Count - 1]);
            Col(new Vector3(0f, 1.92f, -1.54f), new Vector3(2.3f, 1f, 0.1f));    // back row backrest
            Col(new Vector3(-0.645f, 1.14f, 1.455f), new Vector3(0.57f, 0.56f, 0.53f));   // middle pair
            _seatBlocks.Add(_cols[_cols.Count - 1]);
            Col(new Vector3(0.645f, 1.14f, 1.455f), new Vector3(0.57f, 0.56f, 0.53f));
            _seatBlocks.Add(_cols[_cols.Count - 1]);
            Col(new Vector3(-0.645f, 1.84f, 1.76f), new Vector3(0.57f, 0.84f, 0.08f));   // middle pair backrests
            Col(new Vector3(0.645f, 1.84f, 1.76f), new Vector3(0.57f, 0.84f, 0.08f));

            // The gun is built after all colliders exist, since BuildGun ignores collisions
            // against every entry in _cols.
            BuildGun();

            // Seats are made later in Tick. SeatKit.Request asks for them here, and Tick keeps
            // asking until SeatKit.Ready.
            _seats.Clear();
            _seatsMade = false;
            SeatKit.Request();

            try
            {
                // A custom "heliloop" clip wins over the built-in rotor clip. With neither, there
                // is no loop.
                AudioClip rotor = CustomSounds.Get("heliloop") ?? Sfx.RotorClip();
                if (rotor != null)
                {
                    _loop = _root.AddComponent<AudioSource>();
                    _loop.clip = rotor;
                    _loop.loop = true;
                    // Fully 3D sound, audible from 12 m at full level out to 450 m.
                    _loop.spatialBlend = 1f;
                    _loop.minDistance = 12f;
                    _loop.maxDistance = 450f;
                    _loop.volume = 0.9f * Mathf.Clamp01(Settings.Volume.Value);
                    _loop.Play();
                }
            }
            catch { }
            // If the wash cannot be made it stays null, and Tick skips it.
            try { _wash = Boom.MakeWash(); } catch { _wash = null; }
            // Every airframe mesh uses the shadow mode from Perf.
            foreach (var mr in _root.GetComponentsInChildren<MeshRenderer>())
                mr.shadowCastingMode = Perf.Shadows;
            _havePrev = false;
            return true;
        }

        static void Col(Vector3 c, Vector3 size)
        {
            var g = new GameObject("Col");
            g.transform.SetParent(_root.transform, false);
            var bc = g.AddComponent<BoxCollider>();
            bc.center = c; bc.size = size;
            _cols.Add(bc);
        }

        // The Mk 19 on its pintle in the right door, turned to face out.
        static void BuildGun()
        {
            // Creates the door gun on its own body at the trunnion. The pose is the airframe's
            // rotation turned 90 degrees to face out to the right and pitched 18 degrees
            // nose-down. A joint connects it to the airframe, and grip crates are requested.
            _gunRoot = new GameObject("RS_Mk19");
            _gunRoot.transform.SetPositionAndRotation(_root.transform.TransformPoint(TrunnionLocal),
                _root.transform.rotation * Quaternion.Euler(18f, 90f, 0f));
            var parts = new Dictionary<string, Transform>();
            // Part lookups below are optional, so a model without a yoke or gun mesh still builds.
            ModelKit.Build("mk19", _gunRoot.transform, parts);
            if (parts.TryGetValue("yoke", out var yk))
            {
                // Keeping world position while moving the yoke onto the airframe leaves it fixed
                // to the aircraft. TickGun then only turns it to follow the gun.
                yk.SetParent(_root.transform, true);   // the yoke rides the aircraft, not the gun
                _yoke = yk;
            }
            parts.TryGetValue("gun", out _gunMesh);

            _gunRb = _gunRoot.AddComponent<Rigidbody>();
            // 25 kg with heavy angular drag, so the gun settles quickly when let go.
            _gunRb.mass = 25f;
            _gunRb.drag = 0.5f;
            _gunRb.angularDrag = 6f;
            _gunRb.interpolation = RigidbodyInterpolation.Interpolate;
            // Centre of mass slightly forward. The small z inertia resists roll less than pitch or
            // yaw.
            _gunRb.centerOfMass = new Vector3(0f, 0f, 0.08f);
            _gunRb.inertiaTensor = new Vector3(1.2f, 1.2f, 0.4f);
            _gunRb.inertiaTensorRotation = Quaternion.identity;
            // Caps how fast grip steering or recoil can spin the gun.
            _gunRb.maxAngularVelocity = 12f;

            var col = _gunRoot.AddComponent<BoxCollider>(); _gunCol = col;
            col.center = new Vector3(0f, 0.08f, 0.12f);
            col.size = new Vector3(0.24f, 0.25f, 0.7f);

            // The gun overlaps the airframe where it mounts, so collisions with every airframe box
            // are turned off.
            foreach (var c in _cols)
                Physics.IgnoreCollision(col, c, true);

            // Locked in place on the trunnion, limited in elevation and traverse.
            var joint = _gunRoot.AddComponent<ConfigurableJoint>();
            // Anchors the gun root's origin to TrunnionLocal on the airframe body. autoConfigure
            // is off so the anchor stays exactly there.
            joint.connectedBody = _rb;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            joint.connectedAnchor = TrunnionLocal;
            joint.axis = Vector3.right;
            joint.secondaryAxis = Vector3.up;
            // Position is locked and roll is locked. Elevation is limited from -45 to 55 degrees
            // about the joint's X axis, and traverse to ±80 degrees.
            joint.xMotion = ConfigurableJointMotion.Locked;
            joint.yMotion = ConfigurableJointMotion.Locked;
            joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = ConfigurableJointMotion.Limited;
            joint.angularYMotion = ConfigurableJointMotion.Limited;
            joint.angularZMotion = ConfigurableJointMotion.Locked;
            joint.lowAngularXLimit = new SoftJointLimit { limit = -45f };
            joint.highAngularXLimit = new SoftJointLimit { limit = 55f };
            joint.angularYLimit = new SoftJointLimit { limit = 80f };

            // No spring, only damping, so the gun stays where it is aimed and does not return to
            // centre.
            var drive = new JointDrive { positionSpring = 0f, positionDamper = 25f, maximumForce = float.MaxValue };
            joint.angularXDrive = drive;
            joint.angularYZDrive = drive;

            // Projection pulls the gun back once it drifts more than 3 degrees or 2 cm past the
            // joint's limits, such as when the airframe moves hard.
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionAngle = 3f;
            joint.projectionDistance = 0.02f;

            _gunJoint = joint;

            Transform host = _gunMesh != null ? _gunMesh : _gunRoot.transform;
            // The flash sits 2 cm past the muzzle, on the barrel mesh when there is one, so it
            // follows elevation.
            _mflash = MuzzleFlash.Create(host, Muzzle + new Vector3(0f, 0f, 0.02f), 1f);
            if (_mflash == null)
            {
                _flash = Fx.Primitive(PrimitiveType.Sphere, new Color(1f, 0.75f, 0.35f), true, "Flash");  // fallback only
                _flash.transform.SetParent(host, false);
                _flash.transform.localPosition = Muzzle + new Vector3(0f, 0f, 0.05f);
                _flash.transform.localScale = new Vector3(0.18f, 0.18f, 0.3f);
                _flash.SetActive(false);
            }

            // The flag is reset first, because RequestHandles returns early while it is set.
            _handlesRequested = false;
            RequestHandles();
        }

        static void RequestHandles()
        {
            // Only once per build, and only while a gun exists.
            if (_handlesRequested || _gunRoot == null) return;
            _handlesRequested = true;
            _handlesAskedAt = Time.time;
            _handlesFailed = false;
            // Both grips, each spawned as a crate and welded on once it arrives.
            for (int h = 0; h < 2; h++)
            {
                // Copy of the loop index: the callback runs later and must write to its own slot.
                int idx = h;
                try
                {
                    Vector3 at = _gunRoot.transform.TransformPoint(idx == 0 ? GripL : GripR);
                    // The callback only stores and hides the object. TickGun attaches it once the
                    // object is active, so welding never happens inside the spawn callback.
                    HelperMethods.SpawnCrate(HandleBarcode, at, _gunRoot.transform.rotation, Vector3.one, true,
                        new Action<GameObject>(go => { _pending[idx] = go; HideAll(go); }), null);
                }
                catch (Exception ex) { Main.Log.Warning("Mk 19 handle: " + ex.Message); }
            }
        }

        // The grip crate is only there to be held, so its renderers and lights stay off.
        static void HideAll(GameObject go)
        {
            // Turns off every renderer and light under the object, including inactive children.
            // TickGun repeats this every 20 frames, so later-enabled parts go dark again.
            try
            {
                if (go == null) return;
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) r.enabled = false;
                foreach (var l in go.GetComponentsInChildren<Light>(true))
                    l.enabled = false;
            }
            catch { }
        }

        // Scale the spawned grip down, line it up on the gun and weld it on with a FixedJoint.
        static void AttachHandle(int idx, GameObject go)
        {
            // Welds a spawned grip crate onto the gun. It measures the crate's renderer bounds,
            // scales its longest axis to about 20 cm, stands that axis along the gun's up at the
            // grip point, and fixes it to the gun body with a joint. A crate with no body, or a
            // gun that is gone, means the crate is destroyed instead.
            try
            {
                if (go == null) return;
                if (_gunRoot == null || _gunRb == null)
                {
                    // The gun left while the grip was still loading; there is nothing to weld it to.
                    UnityEngine.Object.Destroy(go);
                    return;
                }
                var rb = go.GetComponentInChildren<Rigidbody>(true);
                if (rb == null)
                {
                    Main.Log.Warning($"Mk 19 handle {idx}: the Lead Pipe has no physics body, using the simple grip instead.");
                    UnityEngine.Object.Destroy(go);
                    return;
                }

                // Bounds are gathered from all renderers and the renderers are turned off in the
                // same pass. With no renderers, a 0.6 m long thin default size is used.
                bool any = false;
                UnityEngine.Bounds b = default;
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                    r.enabled = false;
                }
                foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;

                var t = rb.transform;
                // Rotating the world bounds size into the body's frame, then taking absolute
                // values, estimates the extent along each local axis.
                Vector3 e = any ? Quaternion.Inverse(t.rotation) * b.size : new Vector3(0.05f, 0.6f, 0.05f);
                e = new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z));
                // The longest local axis is the one that will point along the gun's up.
                Vector3 along = e.x > e.y && e.x > e.z ? Vector3.right : (e.z > e.y ? Vector3.forward : Vector3.up);
                float length = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
                // Scales the longest side to 0.2 m within 0.15 to 1. For example, 1 m gives 0.2,
                // 0.1 m gives 2 (clamped to 1), and 2 m gives 0.1 (clamped to 0.15).
                float k = Mathf.Clamp(0.2f / Mathf.Max(length, 0.05f), 0.15f, 1f);
                go.transform.localScale = go.transform.localScale * k;

                // Offset of the bounds centre in the body's frame, measured before the move and
                // scaled by k below, so the visual centre lands on the grip point.
                Vector3 bOff = any ? t.InverseTransformPoint(b.center) : Vector3.zero;
                Quaternion fix = _gunRoot.transform.rotation * Quaternion.FromToRotation(along, Vector3.up);
                t.rotation = fix;
                Vector3 gripWorld = _gunRoot.transform.TransformPoint(idx == 0 ? GripL : GripR);
                // The body's position is set so its scaled, rotated offset puts the bounds centre
                // exactly on the grip point.
                t.position = gripWorld - t.rotation * (bOff * k);

                // Leftover spawn motion is cleared. A 1 kg mass keeps the grip from weighing down
                // the 25 kg gun.
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.mass = 1f;

                // The joint lives on the crate's body, with the gun body as its connected body, so
                // the two move as one.
                var linked = rb.gameObject.AddComponent<FixedJoint>();
                linked.connectedBody = _gunRb;

                // Grip colliders would touch the airframe near the door, so those contacts are
                // turned off as with the gun.
                foreach (var hc in go.GetComponentsInChildren<Collider>(true))
                    foreach (var c in _cols)
                        Physics.IgnoreCollision(hc, c, true);

                // Only now does IsHandle accept this grip for holding.
                _handles[idx] = go;
                Main.Log.Msg($"Mk 19 handle {idx} attached (real grip).");
            }
            catch (Exception ex) { Main.Log.Warning("Mk 19 handle attach: " + ex.Message); }
        }

        static void Place(Vector3 p, Quaternion r)
        {
            // Teleports the airframe and its body together, then puts the gun back on the trunnion
            // with its fixed built pose. It is used on spawn, not each step, so the gun's current
            // aim is reset.
            _root.transform.SetPositionAndRotation(p, r);
            _rb.position = p;
            _rb.rotation = r;
            if (_gunRoot != null)
            {
                _gunRoot.transform.SetPositionAndRotation(_root.transform.TransformPoint(TrunnionLocal),
                    r * Quaternion.Euler(18f, 90f, 0f));
                if (_gunRb != null) { _gunRb.position = _gunRoot.transform.position; _gunRb.rotation = _gunRoot.transform.rotation; }
            }
        }

        // Look for the flattest open ground in a fan ahead of the player; fall back to the ground 16 m ahead.
        static Vector3 FindLz(Vector3 head, Vector3 fwd)
        {
            // Picks a landing spot in a fan ahead of the head position. It samples 12 bearings
            // from -90 to +75 degrees in 15-degree steps, at 14, 20 and 26 m. A sample is rejected
            // on a slope, or when any of six probes 6 m around it is over 3 m higher. Score is the
            // roughest height difference plus 0.01 per degree off straight, so straight ahead wins
            // ties.
            var best = head + fwd * 16f;
            float bestScore = float.MaxValue;
            for (int i = 0; i < 12; i++)
            {
                float bearing = (i - 6) * 15f;
                var dir = Quaternion.Euler(0f, bearing, 0f) * fwd;
                for (float d = 14f; d <= 26f; d += 6f)
                {
                    // Each probe casts down from 40 m above, up to 120 m, with the shared layer
                    // mask and ignoring triggers.
                    if (!Physics.Raycast(head + dir * d + Vector3.up * 40f, Vector3.down, out var hit, 120f, -257, QueryTriggerInteraction.Ignore))
                        continue;
                    float rough = 0f;
                    bool wall = false;
                    for (int k = 0; k < 6 && !wall; k++)
                    {
                        if (Physics.Raycast(hit.point + Quaternion.Euler(0f, k * 60f, 0f) * Vector3.forward * 6f + Vector3.up * 40f,
                                Vector3.down, out var around, 120f, -257, QueryTriggerInteraction.Ignore))
                        {
                            rough = Mathf.Max(rough, Mathf.Abs(around.point.y - hit.point.y));
                            // Only ground more than 3 m higher counts as a wall. Drops add to
                            // roughness but never reject a sample.
                            if (around.point.y - hit.point.y > 3f) wall = true;
                        }
                    }
                    // A normal with up-dot under 0.93 is a slope over about 21.6 degrees.
                    if (wall || Vector3.Dot(hit.normal, Vector3.up) < 0.93f) continue;
                    // Example: a 0.4 m rough sample 30 degrees off scores 0.7 and loses to a 0.5 m
                    // rough one straight ahead.
                    float score = rough + Mathf.Abs(bearing) * 0.01f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = hit.point;
                    }
                }
            }
            // If nothing qualified, the default 16 m ahead at head height is dropped onto whatever
            // ground is below it.
            if (bestScore == float.MaxValue &&
                Physics.Raycast(best + Vector3.up * 40f, Vector3.down, out var ground, 120f, -257, QueryTriggerInteraction.Ignore))
                best = ground.point;
            return best;
        }

        // Leave along the bearing with the most map ahead of it, preferring straight on.
        static void Depart()
        {
            // Picks the leaving direction and sets Depart. Each of 12 bearings, 30 degrees apart
            // starting from the airframe's forward, is scored by how far 80 m steps stay on the
            // map (up to 800 m). Bearings other than straight lose 40 m of score, and since
            // distances come in 80 m steps, a turn wins only when it reaches at least one step
            // farther. Example: straight 320 m against 400 m to the side, 360 > 320, so it turns.
            Vector3 preferred = _root != null ? _root.transform.forward : Vector3.forward;
            preferred.y = 0f;
            preferred = preferred.sqrMagnitude > 0.01f ? preferred.normalized : Vector3.forward;

            var best = preferred;
            // Starting below zero means straight ahead is always taken first, even when its first
            // step is already off the map.
            float bestClear = -1f;
            for (int i = 0; i < 12; i++)
            {
                var dir = Quaternion.Euler(0f, i * 30f, 0f) * preferred;
                float clear = 0f;
                for (float d = 80f; d <= 800f; d += 80f)
                {
                    if (!MapScan.InMap(_pos + dir * d, 0f)) break;
                    clear = d;
                }
                float score = clear - (i == 0 ? 0f : 40f);
                if (score > bestClear) { bestClear = score; best = dir; }
            }
            _departDir = best;
            Set(State.Depart);
        }

        // Near the map edge, bend the flight path back toward the map and slow down a little.
        static void EdgeGuard(float dt)
        {
            // Near the map edge, turns the horizontal velocity toward the map and slows it. It
            // does nothing under 2 m/s. The probe is 4 s of travel plus 40 m ahead: at 30 m/s that
            // is 160 m out.
            var vf = Flat(_vel);
            float v = vf.magnitude;
            if (v < 2f) { _edgeOut = false; return; }

            float t = Time.time;
            if (t >= _edgeCheckAt)
            {
                // The probe runs at most every 0.1 s. Between probes the last answer holds, and
                // Depart also reads it.
                _edgeCheckAt = t + 0.1f;
                _edgeOut = !MapScan.InMap(_pos + vf * 4f + vf / v * 40f, 0f);
            }
            if (!_edgeOut) return;

            var inward = MapScan.Inward(_pos);
            // A weak or empty inward direction leaves the velocity alone.
            if (inward.sqrMagnitude < 0.5f) return;
            // Bend toward the map: 70 degrees a second, gentle enough to read as a turn and not a snap.
            vf = Vector3.RotateTowards(vf, inward * v, 70f * Mathf.Deg2Rad * dt, 0f);
            // Horizontal speed falls by 25% per second while the edge is ahead. The vertical speed
            // is untouched.
            vf *= 1f - 0.25f * dt;
            _vel.x = vf.x;
            _vel.z = vf.z;
        }

        // The spawn direction: the first bearing, fanning out from the preferred one, that stays on the map.
        static Vector3 SpawnFrom(Vector3 lz, Vector3 pref, out float dist)
        {
            // Finds a spawn direction and distance from the landing spot. Distances are tried from
            // 380 m down to 180 m. For each, bearings fan out from the preferred one in the order
            // 0, -40, +40, -80, +80 and so on to ±160. A direction qualifies when the far point
            // passes MapScan.InMap with margin 40 and the halfway point passes with margin 0. If
            // none qualify, it returns 90 m along the preferred direction.
            foreach (float want in new float[] { 380f, 270f, 180f })
            {
                for (int i = 0; i < 9; i++)
                {
                    float deg = (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 40f;
                    Vector3 dir = Quaternion.Euler(0f, deg, 0f) * pref;
                    if (MapScan.InMap(lz + dir * want, 40f) && MapScan.InMap(lz + dir * (want * 0.5f), 0f))
                    {
                        dist = want;
                        return dir;
                    }
                }
            }

            dist = 90f;
            return pref;
        }

        /// <summary>
        /// Every state change goes through here, so _stateAt always marks the last change. Entering
        /// Lift also re-arms the one-time destination search.
        /// </summary>
        static void Set(State s) { _state = s; _stateAt = Time.time; if (s == State.Lift) _liftTried = false; }

        // ---------------------------------------------------------------- simulation

        public static void FixedTick()
        {
            // Does nothing while Off. If the root object vanished while a state was active,
            // everything is cleared.
            if (_state == State.Off || _root == null || _rb == null)
            { if (_state != State.Off && _root == null) Clear(); return; }

            // Simulation uses the fixed step, but timers use Time.time.
            float dt = Time.fixedDeltaTime;
            float t = Time.time;

            if (_state == State.Remote)
            {
                // The pose arrives in bursts, so extrapolate by its age (capped) and ease toward it.
                Vector3 ahead = _remotePos + _remoteVel * Mathf.Min(t - _lastRemote, 0.25f);
                // Blend factor 1 - exp(-24·dt): at a 0.02 s step that is about 0.38 of the gap per
                // step, the same share at any step size. Extrapolation is capped at 0.25 s, so a
                // stalled stream does not fly the copy away.
                _pos = Vector3.Lerp(_pos, ahead, 1f - Mathf.Exp(-24f * dt));
                // The received velocity is kept so wash and grenade muzzle velocity on this
                // machine match the owner's.
                _vel = _remoteVel;
                _heading = Mathf.LerpAngle(_heading, _remoteHeading, 1f - Mathf.Exp(-20f * dt));
                _pitch = Mathf.Lerp(_pitch, _remotePitch, 1f - Mathf.Exp(-8f * dt));
                _roll = Mathf.Lerp(_roll, _remoteRoll, 1f - Mathf.Exp(-8f * dt));
                // Move still runs, so the remote copy carries riders and toggles its doors and
                // steps.
                Move(dt);
                return;
            }

            // The preference values are clamped each step, so bad settings cannot send it
            // underground or out of reach.
            float alt = Mathf.Clamp(OrbitHeight.Value, 12f, 120f);
            float radius = Mathf.Clamp(OrbitRadius.Value, 15f, 200f);
            float speed = Mathf.Clamp(OrbitSpeed.Value, 4f, 40f);
            // When false, the heading does not follow the velocity. Descend, Landed and Lift hold
            // their heading.
            bool move = true;
            // A non-zero aimWorld fixes the heading, as Orbit does with its tangent.
            Vector3 aimWorld = Vector3.zero;

            switch (_state)
            {
                case State.Inbound:
                {
                    // Cruise reports arrival once it is hovering about 16 m over the spot. Descend
                    // then takes over.
                    bool here = Cruise(_lz, Mathf.Max(_lz.y + 18f, _transitAlt), 40f, dt);
                    if (here) Set(State.Descend);
                    break;
                }

                case State.Descend:
                {
                    // Straight down onto the marker.
                    var dv = _lz - _pos;
                    // Sink rate toward the spot: 0.85 per metre, between 0.55 and 8 m/s. 20 m up
                    // gives -8, 2 m gives -1.7, and 0.3 m gives -0.55, so the last centimetres do
                    // not crawl. Below the spot it climbs at up to 2 m/s.
                    float desc = dv.y < 0f ? Mathf.Clamp(dv.y * 0.85f, -8f, -0.55f) : Mathf.Clamp(dv.y, 0f, 2f);
                    // Horizontal drift is pulled back at 1.5 m/s per metre off, capped at 8 m/s.
                    Vector3 target = new Vector3(Mathf.Clamp(dv.x * 1.5f, -8f, 8f), desc, Mathf.Clamp(dv.z * 1.5f, -8f, 8f));
                    Vector3 accel = target - _vel;
                    // The change toward the target velocity is capped at 6 m/s² horizontally and 9
                    // m/s² vertically.
                    _vel += new Vector3(Mathf.Clamp(accel.x, -6f * dt, 6f * dt),
                                        Mathf.Clamp(accel.y, -9f * dt, 9f * dt),
                                        Mathf.Clamp(accel.z, -6f * dt, 6f * dt));
                    // Integrated directly, without Step, so EdgeGuard and Avoid cannot push it off
                    // the spot while it descends.
                    _pos += _vel * dt;
                    move = false;
                    // Touchdown is 6 cm above the spot. It snaps to the spot's height so Landed
                    // sits exactly on it.
                    if (_pos.y - _lz.y < 0.06f)
                    {
                        _pos.y = _lz.y;
                        // Bob amplitude grows with sink speed. Touching at 0.55 m/s gives 0.22 +
                        // 0.35 = 0.57, and 2.5 m/s or faster gives 1.35.
                        _settle = Mathf.Clamp01(-_vel.y / 2.5f) + 0.35f;     // touchdown bob
                        _vel = Vector3.zero;
                        Set(State.Landed);
                        // Whoever got in on the way counts as boarding from touchdown, so the
                        // boarding wait still gives the others their time.
                        _aboardSince = t;
                        // On a hop-out landing, the notice tells riders to get out.
                        if (_leaveAfterLanding)
                            Notify("Landed. Hop out, it leaves in a bit.", 2.5f, false);
                        else
                            Notify("Landed. Climb in the right door, then Take Off.", 3f, false);
                    }
                    break;
                }

                // Holds still and picks one branch by priority: a drop-off stop, then a hop-out,
                // then a boarded rider, then the idle timeout.
                case State.Landed:
                    _vel = Vector3.zero;
                    move = false;
                    // A drop-off stop reached by Travel, not cancelled by LandAndGetOff.
                    if (_arrived && !_leaveAfterLanding)
                    {
                        // At the chosen spot: wait a while, then move on with whoever is still aboard.
                        float wait = Net.InLobby ? StopWaitLobby : StopWait;
                        if (!_arrivedSaid)
                        {
                            _arrivedSaid = true;
                            Notify($"Drop-off! Hop out. Anyone still aboard goes on to the next spot in {Mathf.RoundToInt(wait)}s.", 3f, false);
                            // Tells the lobby a drop-off happened, code 2, at this position.
                            Info(2, _pos);
                        }
                        // Time left in the stop. Example: the 25 s wait, 15.3 s in, leaves 9.7,
                        // which rounds up to 10 and plays the 10 s notice once.
                        float leftArr = wait - (t - _stateAt);
                        int nArr = Mathf.CeilToInt(leftArr);
                        if (nArr != _lastCount && (nArr == 10 || nArr == 5) && leftArr > 0f)
                            Notify($"{(_aboard ? "Moving on" : "Leaving")} in {nArr}s.", 1.5f, false);
                        _lastCount = nArr;
                        if (leftArr <= 0f)
                        {
                            _arrived = false;
                            // It leaves for a new spot if anyone is aboard or a destination was
                            // picked. Lift then searches for one if none is set. An empty aircraft
                            // departs.
                            if (_aboard || _hasDest) { Set(State.Lift); Notify("Taking off for the next spot.", 2f, false); Info(3, _pos); }
                            else Depart();
                        }
                    }
                    else if (_leaveAfterLanding)
                    {
                        // Somebody is getting off: give them a moment, then it's gone.
                        if (!_aboard && (t - _stateAt) > 8f) Depart();
                    }
                    else if (_aboard)
                    {
                        // Someone aboard: take off on its own once they've had time to find a seat.
                        float left = (Net.InLobby ? BoardWaitLobby : BoardWait) - (t - _aboardSince);
                        // Whole seconds left on the boarding wait, rounded up. The solo wait is 6
                        // s, so only the 5 and 3 s notices ever play. The 15 s lobby wait also
                        // plays the 10 s notice.
                        int n = Mathf.CeilToInt(left);
                        if (n != _lastCount && (n == 10 || n == 5 || n == 3) && left > 0f)
                            Notify($"Lifting off in {n}s{(Net.InLobby ? ". Everyone get in!" : ".")}", 1.5f, false);
                        _lastCount = n;
                        // Countdown over: it lifts off with the rider and sends code 3.
                        if (left <= 0f)
                        {
                            Set(State.Lift);
                            Notify("Taking off. Grab the door gun, or sit tight.", 2.5f, false);
                            Info(3, _pos);
                        }
                    }
                    else if (!_aboard && (t - _stateAt) > 150f)
                    {
                        // Nobody boarded within 150 s of landing, so it leaves empty.
                        Notify("Nobody got in. It's leaving.", 2f, false);
                        Depart();
                    }
                    break;

                case State.Lift:
                {
                    // Climbs toward the orbit height over the landing spot.
                    Vector3 want = _lz + Vector3.up * alt;
                    Vector3 accel = want - _pos;
                    // Velocity is steered at 3.5 m/s² toward the gap itself. The vertical part is
                    // clamped to 0-5 m/s, so the climb never sinks, while horizontal drift is
                    // pulled back over the spot.
                    _vel = Vector3.MoveTowards(_vel, new Vector3(accel.x, Mathf.Clamp(accel.y, 0f, 5f), accel.z), 3.5f * dt);
                    _pos += _vel * dt;
                    move = false;

                    // Once it's clear of the ground, see if there's somewhere to fly to. Only once.
                    if (!_hasDest && !_liftTried && _pos.y > _lz.y + 3f)
                    {
                        // The flag is set first, so a search that finds nothing is not repeated
                        // this climb.
                        _liftTried = true;
                        _hasDest = AutoDest(out _dest);
                    }

                    // Travel may start early once the aircraft is 6 m up and Roof finds nothing
                    // within about 8.5 m above the rotor height.
                    bool clear = _pos.y > _lz.y + 6f && !Roof(_pos + Vector3.up * 1.8f, 6f);
                    if (_hasDest && clear) BeginTravel();
                    else if (_pos.y > want.y - 2f)
                    {
                        // At orbit height with a destination, it travels. Without one, it circles
                        // starting at its current height, with the ring's highest ground measured
                        // once here.
                        if (_hasDest) BeginTravel();
                        else
                        {
                            _orbitAlt = _pos.y;
                            _orbitFloor = RingTop(_center, radius);
                            Set(State.Orbit);
                        }
                    }
                    break;
                }

                case State.Travel:
                {
                    // Out over the world to the chosen spot, then descend onto it.
                    if (Cruise(_dest, Mathf.Max(_dest.y + 18f, _transitAlt), 44f, dt))
                    {
                        // On arrival the destination becomes the new landing spot and orbit
                        // centre. _arrived marks the coming landing as a drop-off stop with its
                        // own wait.
                        _lz = _dest;
                        _center = _dest;
                        _hasDest = false;
                        _arrived = true;
                        _arrivedSaid = false;
                        Set(State.Descend);
                    }
                    break;
                }

                case State.Orbit:
                {
                    // Circle the centre with the nose along the tangent.
                    var rel0 = Flat(_pos - _center);
                    // Radial unit vector from the centre. Right at the centre it uses the
                    // heading's left direction, so the tangent below still exists.
                    float dist = rel0.magnitude;
                    if (dist < 1f) { rel0 = -(Quaternion.Euler(0f, _heading, 0f) * Vector3.right); dist = 1f; }
                    else rel0 /= dist;
                    // Tangent for clockwise travel seen from above: east of the centre it points
                    // along -Z, north of it along +X.
                    Vector3 tang = new Vector3(rel0.z, 0f, -rel0.x);
                    // The wanted height is measured from the higher of the ground at the centre
                    // and the ground under the aircraft, ignoring the aircraft itself.
                    float ground = GroundAt(_center, _center.y);
                    if (Physics.Raycast(_pos - Vector3.up * 0.3f, Vector3.down, out var beneath, 300f, -257, QueryTriggerInteraction.Ignore)
                        && !IsMine(beneath.collider))
                        ground = Mathf.Max(ground, beneath.point.y);
                    float want = ground + alt;
                    // The ring's highest ground plus 12 m raises the height, but never more than
                    // 60 m above the normal height.
                    if (_orbitFloor > float.MinValue) want = Mathf.Max(want, Mathf.Min(_orbitFloor + 12f, ground + alt + 60f));
                    // If the tracked orbit altitude is somehow below the ground, it restarts from
                    // the current height.
                    if (_orbitAlt < ground) _orbitAlt = _pos.y;
                    _orbitAlt = Mathf.MoveTowards(_orbitAlt, want, 3f * dt);

                    // Speed along the ring eases off away from the ring. With radius 45, at 45 m
                    // it is full speed. At 18 m, 27 m off over 27 m of tolerance gives nearness 0
                    // and 30% speed.
                    float nearness = Mathf.Clamp01(1f - Mathf.Abs(radius - dist) / (radius * 0.6f));
                    // The radial term steers 0.5 m/s per metre off the ring, capped at ±6 m/s.
                    Vector3 vel = tang * (speed * Mathf.Lerp(0.3f, 1f, nearness))
                                + rel0 * Mathf.Clamp((radius - dist) * 0.5f, -6f, 6f);
                    vel.y = Mathf.Clamp((_orbitAlt - _pos.y) * 0.8f, -3f, 3f);
                    // The velocity can change by 3 m/s² at most, so entering the orbit from a
                    // climb stays smooth.
                    _vel = Vector3.MoveTowards(_vel, vel, 3f * dt);

                    // Step adds the edge guard and obstacle avoidance before moving.
                    Step(dt);
                    move = false;
                    aimWorld = tang;
                    break;
                }

                case State.Return:
                    // Like Inbound but slower, 30 m/s, then Descend onto _lz.
                    if (Cruise(_lz, Mathf.Max(_lz.y + 18f, _transitAlt), 30f, dt)) Set(State.Descend);
                    break;

                case State.Depart:
                {
                    // Near the edge, turn back toward the map at 70 degrees a second and climb harder.
                    if (_edgeOut)
                    {
                        var inward = MapScan.Inward(_pos);
                        if (inward.sqrMagnitude > 0.5f)
                            _departDir = Vector3.RotateTowards(_departDir, inward, 70f * Mathf.Deg2Rad * dt, 0f).normalized;
                    }
                    // 45 m/s out along the chosen direction while climbing 7 m/s, or 12 m/s while
                    // the edge probe is out.
                    var wantv = _departDir * 45f + Vector3.up * (_edgeOut ? 12f : 7f);
                    _vel = Vector3.MoveTowards(_vel, wantv, 6f * dt);
                    Step(dt);
                    // Removal is checked only when the local player is not aboard.
                    if (!_aboard)
                    {
                        var head = Player.Head;
                        // With no head, the distance counts as 999 m, so the distance tests pass.
                        float away = head != null ? Flat(_pos - head.position).magnitude : 999f;
                        // Removed once out of sight: past 25 s and over 200 m from the
                        // player's head, over 220 m while heading off the map, or after 45 s
                        // regardless. It is never removed with the player aboard.
                        if (((t - _stateAt > 25f) && away > 200f) || (_edgeOut && away > 220f) || (t - _stateAt > 45f))
                        {
                            // Clear destroys everything and returns to Off. The return skips the
                            // attitude and send for this step, since the objects are gone.
                            Clear();
                            return;
                        }
                    }
                    break;
                }
            }

            // Heading target: a fixed aim direction wins; otherwise the horizontal velocity
            // direction over 4 m/s when move is true; otherwise the heading holds.
            var hv = Flat(_vel);
            float targetHeading = _heading;
            if (aimWorld.sqrMagnitude > 0.01f) targetHeading = Mathf.Atan2(aimWorld.x, aimWorld.z) * Mathf.Rad2Deg;
            else if (move && hv.magnitude > 4f) targetHeading = Mathf.Atan2(hv.x, hv.z) * Mathf.Rad2Deg;

            // Attitude turns heading, velocity and acceleration into pitch and roll. Move then
            // applies the pose.
            Attitude(targetHeading, hv, t, dt);
            Move(dt);

            // Stream the pose to the lobby at ~30 Hz.
            if (Net.InLobby && t >= _nextSend)
            {
                // About 30 sends a second. The landed flag lets followers open doors and steps.
                _nextSend = t + 0.033f;
                try
                {
                    Net.SendPilotState(NetTag, _pos, _vel, new Vector3(_pitch, _heading, _roll), _state == State.Landed);
                }
                catch { }
            }
        }

        /// <summary>
        /// Applies the pose to the body, ticks the wingmen, toggles door bars and steps, derives
        /// velocity and angular velocity from the change since the last call, decides whether the
        /// player is aboard, and pins and carries them in the air.
        /// </summary>
        static void Move(float dt)
        {
            // Yaw first, then pitch and roll within the yaw frame, matching how Attitude computes
            // them.
            var q = Quaternion.Euler(0f, _heading, 0f) * Quaternion.Euler(_pitch, 0f, _roll);
            // The first call after a reset uses the current pose as the previous one, so derived
            // velocity and turn rate start at zero.
            var prevPos = _havePrev ? _prevPos : _pos;
            _rb.MovePosition(_pos);
            _rb.MoveRotation(q);

            // Wingmen follow the pose just set. Their errors are swallowed so they cannot stop the
            // lead.
            try { TickWings(dt); } catch { }

            // On the ground the door bars open and the steps appear.
            bool ground = _state == State.Landed || (_state == State.Remote && _remoteLanded);
            foreach (var bar in _doorBars)
                if (bar != null && bar.enabled == ground) bar.enabled = !ground;
            foreach (var st in _steps)
                if (st != null && st.enabled != ground) st.enabled = ground;

            var prevRot = _havePrev ? _prevRot : q;
            // Velocity comes from the real position change, so the remote easing and any snap are
            // included in what riders feel.
            var vel = dt > 0f ? (_pos - prevPos) / dt : Vector3.zero;
            var angVel = Vector3.zero;
            (q * Quaternion.Inverse(prevRot)).ToAngleAxis(out float turnAngle, out var turnAxis);
            // The delta rotation's angle can come back above 180; it is wrapped to a signed angle.
            if (turnAngle > 180f) turnAngle -= 360f;
            // Near-identity rotations give a tiny angle or an undefined axis. Both leave angular
            // velocity at zero.
            if (dt > 0f && Mathf.Abs(turnAngle) > 1e-4f && !float.IsNaN(turnAxis.x) && !float.IsInfinity(turnAxis.x))
            {
                // Example: 0.5 degrees of yaw in a 0.02 s step gives 0.5 × 0.01745 / 0.02 ≈ 0.44
                // rad/s about the turn axis.
                angVel = turnAxis.normalized * (turnAngle * Mathf.Deg2Rad / dt);
            }

            // A pinned rider stays aboard regardless of where the head is. Otherwise the cabin box
            // test decides.
            bool insideNow = _pinned || PlayerInside();
            if (insideNow && !_aboard)
            {
                _aboard = true;
                // Entering the cabin starts the boarding countdown used by the Landed state.
                _aboardSince = Time.time;
            }
            else if (!insideNow && _aboard)
                _aboard = false;

            // Riders are carried only in the air. Landing unpins them, which restores their
            // controls so they can walk out.
            if (_aboard && !ground)
            {
                if (!_pinned) Pin();
                Ride(q, vel, angVel);
            }
            else if (_pinned) Unpin();

            // This pose becomes the baseline for the next call's velocity.
            _prevPos = _pos;
            _prevHeading = _heading;
            _prevRot = q;
            _havePrev = true;
        }

        // True while the local player's head is inside the cabin volume (in the heli's yaw frame).
        static bool PlayerInside()
        {
            // Tests the head in a frame that undoes only yaw, so pitch and roll are not applied.
            try
            {
                var head = Player.Head;
                if (head == null) return false;
                var local = Quaternion.Inverse(Quaternion.Euler(0f, _heading, 0f)) * (head.position - _pos);
                // Once aboard, the box grows 0.35 m on each side to leave. With CabinMax.x 1.75,
                // the head must pass 2.1 m to count as out.
                float margin = _aboard ? 0.35f : 0f;   // hysteresis: a hovering or slightly-tilted heli no longer drops riders
                return local.x > CabinMin.x - margin && local.x < CabinMax.x + margin &&
                       local.y > CabinMin.y - margin && local.y < CabinMax.y + margin &&
                       local.z > CabinMin.z - margin && local.z < CabinMax.z + margin;
            }
            catch { return false; }
        }

        // Start riding: latch the nearest spot and lock jumping and walking speed.
        static void Pin()
        {
            // Locks the rider in. Ride's caches and settling steps are reset, the nearest stand
            // spot is chosen, and jumping and walking speed are saved once and then held down.
            _pinned = true;
            _rigRbs = null;
            _ffInit = false;
            _matchSteps = 0;

            int nearest = 0;
            try
            {
                var head = Player.Head;
                if (head != null)
                {
                    var local = Quaternion.Inverse(Quaternion.Euler(0f, _heading, 0f)) * (head.position - _pos);
                    float best = float.MaxValue;
                    for (int i = 0; i < Spots.Length; i++)
                    {
                        var off = new Vector2(local.x - Spots[i].x, local.z - Spots[i].z);
                        // Squared distances, with the door gun's halved. It wins unless another
                        // spot is more than about 1.41 times closer: 0.6 m from the gun beats 0.45
                        // m from a seat spot, since 0.18 < 0.2025.
                        float d = off.sqrMagnitude * (i == 0 ? 0.5f : 1f);   // the door gun wins ties
                        if (d < best) { best = d; nearest = i; }
                    }
                }
            }
            catch { }
            _spot = nearest;
            try
            {
                _lockRr = Player.RemapRig;
                // Values are saved only when not already saved, so a second Pin cannot overwrite
                // the originals with the locked ones.
                if (_lockRr != null && !_lockSaved)
                {
                    _jumpWas = _lockRr.jumpEnabled;
                    _maxVelWas = _lockRr.maxVelocity;
                    _lockRr.jumpEnabled = false;
                    // Jump off and walking speed held at 0.05 while riding.
                    _lockRr.maxVelocity = 0.05f;
                    _lockSaved = true;
                }
            }
            catch { }
            Notify(LocalSeated() ? "Strapped in. Hold on." : (_spot == 0 ? "On the door gun. Hold on." : "Riding. Walk into a seat to sit down."), 2f, false);
            if (Settings.DebugLogging.Value) Main.Log.Msg($"Gunship: riding (nearest spot {_spot})");
        }

        static void Unpin()
        {
            // Releases the rider and writes back the saved controls. A saved speed of 0.1 or lower
            // is not written back, so the locked 0.05 is never restored as if it were the
            // original.
            _pinned = false;
            _rigRbs = null;
            _ffInit = false;
            _matchSteps = 0;
            if (_lockSaved)
            {
                try
                {
                    if (_lockRr != null)
                    {
                        _lockRr.jumpEnabled = _jumpWas;
                        if (_maxVelWas > 0.1f) _lockRr.maxVelocity = _maxVelWas;
                    }
                }
                catch { }
                _lockSaved = false;
            }
            _lockRr = null;
        }

        // Two rows of BONELAB seats in the cabin plus the side seats; the bench blocks go once any exist.
        static void MakeSeats()
        {
            // Builds the cabin seats on the airframe body: four back-row seats, two middle seats
            // turned 180 degrees, and the side seats. Once at least one exists, the bench blocks
            // are turned off so they do not overlap the seats.
            _seatsMade = true;
            if (_root == null || _rb == null) return;

            int made = 0;
            for (int i = 0; i < 4; i++)
            {
                // Back-row centres at -0.8625, -0.2875, 0.2875 and 0.8625 m. Four 0.575 m seats
                // fill the 2.3 m bench block exactly.
                var s = SeatKit.Make(_root.transform, _rb, new Vector3(-0.8625f + i * 0.575f, 1.42f, -1.215f),
                    0f, 0.575f, 0.53f, 0.56f);
                if (s != null) { _seats.Add(s); made++; }
            }
            for (int side = -1; side <= 1; side += 2)
            {
                var seat = SeatKit.Make(_root.transform, _rb, new Vector3(0.645f * side, 1.42f, 1.455f), 180f,
                    0.57f, 0.53f, 0.56f);
                if (seat != null) { _seats.Add(seat); made++; }
            }
            made += SideSeats(_root.transform, _rb, _seats);
            if (made > 0) foreach (var b in _seatBlocks) if (b != null) b.enabled = false;
            // The count includes side seats, so it reports every seat made.
            Main.Log.Msg($"Gunship: {made} BONELAB seats ready (walk into one to sit, like the go-kart).");
        }

        static bool LocalSeated()
        {
            // True when any cabin seat holds the local player.
            foreach (var s in _seats)
                if (SeatKit.HasMe(s)) return true;
            return false;
        }

        // Carry a standing rider: each rig body gets the change in the heli's point velocity at its offset,
        // then a small correction pulls the rig's average velocity back toward the cabin's. A rider whose
        // feet end up outside the cabin is put back on the nearest spot.
        static void Ride(Quaternion rot, Vector3 heliV, Vector3 heliW)
        {
            // A seated rider is moved by the seat. Ride only resets its baseline, so it adds no
            // carried velocity after they stand up.
            if (LocalSeated())
            {
                _ffInit = false;
                return;
            }
            try
            {
                var rm = Player.RigManager;
                if (rm == null) return;
                var phys = rm.physicsRig;
                if (phys == null) return;

                // Rig bodies are collected once and refetched only when the array is empty or its
                // first body is gone.
                if (_rigRbs == null || _rigRbs.Length == 0 || _rigRbs[0] == null)
                {
                    var list = new List<Rigidbody>();
                    foreach (var r in phys.GetComponentsInChildren<Rigidbody>(true))
                        if (r != null) list.Add(r);
                    _rigRbs = list.ToArray();
                }

                var up = rot * Vector3.up;
                // Feet when the rig has them, otherwise the head.
                var feet = phys.feet != null ? phys.feet.transform : Player.Head;
                var localFeet = Quaternion.Inverse(rot) * (feet.position - _pos);

                // Feet margins are 0.45 m to the sides, 0.6 m below and 0.4 m above the cabin box.
                // Outside that, the rider is put back, at most once a second.
                if ((localFeet.x < CabinMin.x - 0.45f || localFeet.x > CabinMax.x + 0.45f ||
                     localFeet.z < CabinMin.z - 0.45f || localFeet.z > CabinMax.z + 0.45f ||
                     localFeet.y < CabinMin.y - 0.6f || localFeet.y > CabinMax.y + 0.4f)
                    && Time.time - _lastSnap > 1f)
                {
                    _lastSnap = Time.time;
                    // Plain nearest stand spot, without the door-gun bias Pin uses.
                    int back = 1;
                    float dBack = float.MaxValue;
                    for (int i = 0; i < Spots.Length; i++)
                    {
                        var off = new Vector2(localFeet.x - Spots[i].x, localFeet.z - Spots[i].z);
                        float d = off.sqrMagnitude;
                        if (d < dBack) { dBack = d; back = i; }
                    }
                    // The teleport lands 6 cm above the spot along the aircraft's up, so the feet
                    // do not start inside the floor.
                    rm.Teleport(_pos + rot * Spots[back] + up * 0.06f, false);
                    _matchSteps = 5;
                    _ffInit = false;    // re-seed first so the correction doesn't land on the old velocities
                    Main.Log.Msg("Gunship: you ended up outside the cabin, put you back inside.");
                }

                // Seeding the baseline from this step's velocities makes the first carried change
                // zero.
                if (!_ffInit) { _ffV = heliV; _ffW = heliW; _ffInit = true; }

                float mass = 0f;
                Vector3 slip = Vector3.zero;
                foreach (var r in _rigRbs)
                {
                    if (r == null || r.isKinematic) continue;
                    // Offset from the helicopter's origin, so carried velocity includes the turn:
                    // v + w × r.
                    var off = r.worldCenterOfMass - _pos;
                    var carry = heliV + Vector3.Cross(heliW, off);
                    // Only the change in carried velocity since the last step is added. A rider
                    // standing still keeps moving with the cabin, and their own motion is left
                    // alone. Example: forward speed rising from 10 to 10.2 m/s adds 0.2 m/s to
                    // every body.
                    var v = r.velocity + (carry - (_ffV + Vector3.Cross(_ffW, off)));
                    r.velocity = v;
                    // Mass-weighted sum of each body's velocity relative to the cabin at its
                    // point.
                    slip += (v - carry) * r.mass;
                    mass += r.mass;
                }
                _ffV = heliV;
                _ffW = heliW;
                // With no dynamic bodies there is nothing to correct.
                if (mass <= 0f) return;

                slip /= mass;
                // Average slip split into a part along the aircraft's up and a part across it.
                float vert = Vector3.Dot(slip, up);
                var horiz = slip - up * vert;
                Vector3 fix;
                // During settling, all slip is removed in one step per call.
                if (_matchSteps > 0)
                {
                    _matchSteps--;
                    fix = -slip;
                }
                else
                {
                    // Otherwise 5% of the sideways slip is removed per step. Vertical slip is
                    // corrected only beyond ±2.5 m/s, by 30% of the excess: 4 m/s up gives a fix
                    // of -0.45 m/s.
                    fix = -horiz * 0.05f;
                    if (vert > 2.5f) fix += up * ((2.5f - vert) * 0.3f);
                    else if (vert < -2.5f) fix += up * ((-2.5f - vert) * 0.3f);
                }
                // The same correction is added to every dynamic body, so the rig's pose is kept
                // while its average is moved.
                if (fix.sqrMagnitude > 1e-8f)
                {
                    foreach (var r in _rigRbs)
                        if (r != null && !r.isKinematic) r.velocity += fix;
                }
            }
            catch (Exception ex)
            {
                if (Settings.DebugLogging.Value) Main.Log.Warning("Gunship ride: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts Travel to _dest, reports the distance and sends code 1 to the lobby. Example: at
        /// 60 m, heading for a spot at 12 m over a path peaking at 50 m, the transit height is
        /// max(60, 37, 64) = 64.
        /// </summary>
        static void BeginTravel()
        {
            // Travel height is at least the current height and 25 m over the
            // destination, and 14 m over the highest ground on the way.
            _transitAlt = Mathf.Max(_pos.y, Mathf.Max(_dest.y + 25f, PathTop(_pos, _dest) + 14f));
            Set(State.Travel);
            float dist = Flat(_dest - _pos).magnitude;
            Notify($"Flying to the drop-off, {Mathf.RoundToInt(dist)} m out.", 2.5f, false);
            Info(1, _dest);
        }

        // The flattest open, solid ground within searchRadius of p, searched in rings outward.
        static bool FlatNear(Vector3 p, float searchRadius, out Vector3 spot)
        {
            // Searches rings at 0, 1/3, 2/3 and all of searchRadius, with 1, 8, 16 and 24 samples.
            // It returns at the end of the first ring that has any valid spot, so a nearer ring
            // wins even if a farther one is flatter.
            spot = p;
            float best = float.MaxValue;
            for (int ring = 0; ring <= 3; ring++)
            {
                float r = searchRadius * ring / 3f;
                int count = ring == 0 ? 1 : 8 * ring;
                for (int i = 0; i < count; i++)
                {
                    Vector3 at = p + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * r;
                    // Casts from 400 m above p down up to 900 m. The first hit must be level to
                    // within the 0.93 up-dot and solid, or the sample is skipped.
                    if (!Physics.Raycast(new Vector3(at.x, p.y + 400f, at.z), Vector3.down, out var hit, 900f, -257, QueryTriggerInteraction.Ignore)
                        || hit.normal.y < 0.93f || !Solid(hit.collider))
                        continue;
                    float rough = 0f;
                    bool wall = false;
                    for (int k = 0; k < 6 && !wall; k++)
                    {
                        if (Physics.Raycast(hit.point + Quaternion.Euler(0f, k * 60f, 0f) * Vector3.forward * 7f + Vector3.up * 40f,
                                Vector3.down, out var around, 120f, -257, QueryTriggerInteraction.Ignore))
                        {
                            // Here both rises and drops count, and any probe over 3 m off rejects
                            // the sample.
                            float dy = Mathf.Abs(around.point.y - hit.point.y);
                            rough = Mathf.Max(rough, dy);
                            wall = dy > 3f;
                        }
                    }
                    if (wall) continue;
                    // Within a ring, roughness plus 0.02 per metre from the centre: the outer ring
                    // of a 30 m search adds 0.6.
                    float score = rough + r * 0.02f;
                    if (score < best)
                    {
                        best = score;
                        spot = hit.point;
                    }
                }
                if (best < float.MaxValue) return true;
            }
            return false;
        }

        // Pick a drop-off a few hundred metres ahead, well away from the current landing spot.
        static bool AutoDest(out Vector3 dest)
        {
            // Picks the next drop-off from the current heading. Bearings go 0, -30, +30 and so on
            // to -180. Ranges are tried in the order 420, 320, 560 and 240 m. The point needs map
            // margin 60, its midpoint must be on the map, FlatNear must find ground within 30 m,
            // and the spot must be over 150 m from the current landing spot with margin 40.
            dest = _pos;
            Vector3 fwd = Quaternion.Euler(0f, _heading, 0f) * Vector3.forward;
            float[] ranges = { 420f, 320f, 560f, 240f };
            for (int i = 0; i < 12; i++)
            {
                float deg = (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 30f;
                Vector3 dir = Quaternion.Euler(0f, deg, 0f) * fwd;
                foreach (float range in ranges)
                {
                    Vector3 at = _pos + dir * range;
                    if (MapScan.InMap(at, 60f) && MapScan.InMap(_pos + dir * (range * 0.5f), 0f) && FlatNear(at, 30f, out var spot))
                    {
                        if (Flat(spot - _lz).magnitude > 150f && MapScan.InMap(spot, 40f))
                        {
                            dest = spot;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static void FlyToLook()
        {
            // Aims from the player's head along their view for up to 2.5 km.
            var head = Player.Head;
            if (head == null) return;
            Vector3 aim = Vector3.zero;
            bool found = false;
            float nearest = float.MaxValue;
            // RaycastAll gives hits in no set order, so the closest solid one is found by
            // distance.
            foreach (var hit in Physics.RaycastAll(head.position, head.forward, 2500f, -257, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance < nearest && Solid(hit.collider))
                {
                    nearest = hit.distance;
                    aim = hit.point;
                    found = true;
                }
            }
            if (!found)
            {
                Notify("Look at the ground where you want to go.", 2f, true);
                return;
            }
            // A follower only forwards the spot. The owner's RemoteGoto applies it.
            if (_state == State.Remote)
            {
                NetEvents.Send(NetEvents.GunshipGoto, aim, Vector3.zero, 0f, true);
                Notify("Asked the pilot to fly there.", 2f, false);
                return;
            }
            if (_state == State.Off)
            {
                Notify("Call the gunship first.", 2f, true);
                return;
            }
            // A locally flown aircraft validates and applies the spot itself, with no name.
            SetDest(aim, null);
        }

        public static void RemoteGoto(byte sender, Vector3 aim)
        {
            // Only the machine flying the aircraft acts on a request; it names the player who sent
            // it.
            if (_state == State.Off || _state == State.Remote) return;
            SetDest(aim, Net.PlayerName(sender));
        }

        static void SetDest(Vector3 aim, string who)
        {
            // The aimed point needs map margin 20 and flat ground within 45 m. The chosen spot
            // replaces the aimed point.
            if (!MapScan.InMap(aim, 20f))
            {
                Notify("That's off the edge of the map. Pick a spot on it.", 2.5f, true);
                return;
            }
            if (!FlatNear(aim, 45f, out var spot))
            {
                Notify("Can't land there. Pick a flatter, open spot.", 2.5f, true);
                return;
            }
            _dest = spot;
            _hasDest = true;
            // A new destination cancels a pending hop-out.
            _leaveAfterLanding = false;
            if (who != null) Notify(who + " picked the next drop-off.", 2f, false);

            switch (_state)
            {
                // On the ground it lifts off at once. Lift sees _hasDest and starts travelling
                // once clear.
                case State.Landed:
                    _arrived = false;
                    Set(State.Lift);
                    Info(3, _pos);
                    break;
                case State.Orbit:
                case State.Return:
                case State.Depart:
                case State.Travel:
                    // In the air it turns for the spot straight away, even while departing.
                    BeginTravel();
                    break;
                default:
                    // In Inbound, Descend and Lift the spot is only stored; Lift's checks pick it
                    // up on the next climb.
                    Notify("Got it. It goes there after it lands.", 2f, false);
                    break;
            }
        }

        public static void CircleHere()
        {
            // Only in Travel, Orbit or Return. Descend and Depart are not included.
            if (_state != State.Travel && _state != State.Orbit && _state != State.Return)
            {
                Notify("It has to be in the air for that.", 2f, true);
                return;
            }
            _hasDest = false;
            // The centre is the ground under the aircraft, or 30 m below it when nothing is hit.
            // The orbit starts at the current height.
            _center = new Vector3(_pos.x, GroundAt(_pos, _pos.y - 30f), _pos.z);
            _orbitAlt = _pos.y;
            _orbitFloor = RingTop(_center, Mathf.Clamp(OrbitRadius.Value, 15f, 200f));
            Set(State.Orbit);
            Notify("Circling here.", 2f, false);
        }

        static void Info(int code, Vector3 at)
        {
            // Code 1 is flying to a spot, 2 is a drop-off and 3 is take-off. RemoteInfo mirrors
            // them as notices.
            NetEvents.Send(NetEvents.GunshipInfo, at, Vector3.zero, code, true);
        }

        public static void RemoteInfo(int code, Vector3 at)
        {
            // Only a remote copy shows these. The owner already showed its own notice.
            if (_state != State.Remote) return;
            switch (code)
            {
                case 1:
                    // Distance measured from this machine's copy to the sent spot.
                    Notify($"Flying to the drop-off, {Mathf.RoundToInt(Flat(at - _pos).magnitude)} m out.", 2.5f, false);
                    break;
                case 2:
                    Notify("Drop-off! Hop out, or stay aboard for the next spot.", 3f, false);
                    break;
                case 3:
                    Notify("Taking off. Sit down or hold on.", 2f, false);
                    break;
            }
        }

        public static void RemoteWings(int count)
        {
            // Stores the count for when a remote copy is first built. An existing remote copy is
            // rebuilt only when the count differs.
            count = Mathf.Clamp(count, 0, 4);
            _remoteWings = count;
            if (_state == State.Remote && _wings.Count != count) BuildWings(count);
        }

        static int SideSeats(Transform root, Rigidbody rb, List<Seat> into)
        {
            // Two seats on each side wall, turned -90 and 90 degrees, slightly lower and narrower
            // than the bench seats. Returns how many were made.
            int made = 0;
            foreach (float z in new float[] { -0.62f, 0.52f })
            {
                var s = SeatKit.Make(root, rb, new Vector3(-1.42f, 0.98f, z), -90f, 0.5f, 0.42f, 0.62f);
                if (s != null) { into.Add(s); made++; }
            }
            foreach (float z in new float[] { -0.74f, 0.62f })
            {
                var s = SeatKit.Make(root, rb, new Vector3(1.42f, 0.98f, z), 90f, 0.46f, 0.42f, 0.62f);
                if (s != null) { into.Add(s); made++; }
            }
            return made;
        }

        // ---------------------------------------------------------------- wingmen

        static void BuildWings(int count)
        {
            // Old wingmen are removed first. At most WingSlots.Length are built, and one failing
            // does not stop the rest.
            DestroyWings();
            for (int i = 0; i < count && i < WingSlots.Length; i++)
            {
                try
                {
                    var w = BuildWing(WingSlots[i]);
                    if (w != null) _wings.Add(w);
                }
                catch (Exception ex) { Main.Log.Warning("Gunship wingman: " + ex.Message); }
            }
        }

        static Wing BuildWing(Vector3 slot)
        {
            // A wingman gets the same hull colliders and steps as the lead, but no door bars,
            // bench blocks or gun. Its colliders are found through its body in IsMine, not through
            // _cols.
            var w = new Wing { Offset = slot };
            w.Root = new GameObject("RS_GunshipWingman");
            var parts = new Dictionary<string, Transform>();
            if (!ModelKit.Build("hawk", w.Root.transform, parts))
            {
                UnityEngine.Object.Destroy(w.Root);
                return null;
            }
            parts.TryGetValue("rotor", out w.Rotor);
            // The tail gets the same spin-wrapper as in Build, but a wingman without rotor parts
            // is still built.
            if (parts.TryGetValue("tail_rotor", out var tail))
            {
                var tailTilt = new GameObject("TailTilt").transform;
                tailTilt.SetParent(w.Root.transform, false);
                tailTilt.localPosition = tail.localPosition;
                tail.SetParent(tailTilt, false);
                tail.localPosition = Vector3.zero;
                w.Tail = tail;
            }
            w.Rb = w.Root.AddComponent<Rigidbody>();
            w.Rb.isKinematic = true;
            w.Rb.interpolation = RigidbodyInterpolation.Interpolate;

            WCol(w, new Vector3(0f, 0.8f, -0.35f), new Vector3(3.1f, 0.12f, 5.3f));
            WCol(w, new Vector3(0f, 2.47f, 0.2f), new Vector3(3.1f, 0.1f, 6.4f));
            WCol(w, new Vector3(0f, 1.65f, -3.05f), new Vector3(3.1f, 1.7f, 0.1f));
            WCol(w, new Vector3(-1.58f, 1.65f, -1.95f), new Vector3(0.08f, 1.7f, 2.1f));
            WCol(w, new Vector3(-1.58f, 1.65f, 1.7f), new Vector3(0.08f, 1.7f, 1.8f));
            WCol(w, new Vector3(1.58f, 1.65f, -1.95f), new Vector3(0.08f, 1.7f, 2.1f));
            WCol(w, new Vector3(1.58f, 1.65f, 1.7f), new Vector3(0.08f, 1.7f, 1.8f));
            WCol(w, new Vector3(0f, 1.6f, 3.4f), new Vector3(2.4f, 1.5f, 1.8f));
            WCol(w, new Vector3(0f, 0.4f, 0.5f), new Vector3(2.6f, 0.7f, 7.8f));
            WCol(w, new Vector3(0f, 1.8f, -6.2f), new Vector3(1.1f, 1.6f, 6.2f));
            for (int side = -1; side <= 1; side += 2)
            {
                w.Steps.Add(WCol(w, new Vector3(1.96f * side, 0.15f, -0.05f), new Vector3(0.8f, 0.3f, 1.6f)));
                w.Steps.Add(WCol(w, new Vector3(1.76f * side, 0.29f, -0.05f), new Vector3(0.4f, 0.58f, 1.6f)));
            }

            try
            {
                AudioClip rotor = Sfx.RotorClip();
                if (rotor != null)
                {
                    w.Loop = w.Root.AddComponent<AudioSource>();
                    w.Loop.clip = rotor;
                    w.Loop.loop = true;
                    w.Loop.spatialBlend = 1f;
                    w.Loop.minDistance = 8f;
                    w.Loop.maxDistance = 400f;
                    w.Loop.volume = 0.7f * Mathf.Clamp01(Settings.Volume.Value);
                    // Each wingman's rotor pitch is slightly randomised, so several loops do not
                    // phase together.
                    w.Loop.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                    w.Loop.Play();
                }
            }
            catch { }

            // Starts at its slot in the lead's yaw frame. TickWings takes over from the next Move.
            w.Root.transform.SetPositionAndRotation(_pos + Quaternion.Euler(0f, _heading, 0f) * slot, Quaternion.Euler(0f, _heading, 0f));
            return w;
        }

        static Collider WCol(Wing w, Vector3 c, Vector3 size)
        {
            var g = new GameObject("Col");
            g.transform.SetParent(w.Root.transform, false);
            var bc = g.AddComponent<BoxCollider>();
            bc.center = c; bc.size = size;
            return bc;
        }

        // Ground height under p, ignoring our own aircraft, players and loose props.
        static float GroundNotUs(Vector3 p, float fallback)
        {
            // Casts from 60 m above p down 300 m and keeps the closest solid hit. With none, the
            // fallback height is returned.
            float nearest = float.MaxValue;
            float y = fallback;
            foreach (var hit in Physics.RaycastAll(new Vector3(p.x, p.y + 60f, p.z), Vector3.down, 300f, -257, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance < nearest && Solid(hit.collider))
                {
                    nearest = hit.distance;
                    y = hit.point.y;
                }
            }
            return y;
        }

        // Wingmen follow their formation slot with lag; low down they follow the terrain at the lead's height.
        static void TickWings(float dt)
        {
            // Moves each wingman toward its slot. Within 28 m of the ground, slots follow the
            // terrain at the lead's height above ground; higher up they keep slot height with 12 m
            // clearance. Attitude is derived from each wingman's own motion, with the lead's
            // formula.
            if (_wings.Count == 0) return;
            var yaw = Quaternion.Euler(0f, _heading, 0f);
            // The lead's ground is taken from 50 m below it if nothing is hit.
            float leadGround = GroundNotUs(_pos, _pos.y - 50f);
            float leadAgl = _pos.y - leadGround;
            bool low = leadAgl < 28f;
            foreach (var w in _wings)
            {
                if (w.Root == null || w.Rb == null) continue;
                Vector3 want = _pos + yaw * w.Offset;
                float ground = GroundNotUs(want, leadGround);
                // Low flight: the slot's ground plus the lead's height above its own ground, so
                // wingmen land and climb with the terrain.
                if (low) want.y = ground + Mathf.Max(0f, leadAgl);
                else want.y = Mathf.Max(want.y, ground + 12f);

                // A new wingman, or one over 120 m from its slot (14400 = 120²), snaps straight
                // there.
                if (!w.Init || (w.Pos - want).sqrMagnitude > 14400f)
                {
                    w.Pos = want;
                    w.Heading = _heading;
                    w.Init = true;
                }

                // Eases toward the slot faster when low: at a 0.02 s step, k is about 0.077 low
                // and 0.043 high.
                float k = 1f - Mathf.Exp(-(low ? 4f : 2.2f) * dt);
                Vector3 oldPos = w.Pos;
                float oldHeading = w.Heading;
                w.Pos = Vector3.Lerp(w.Pos, want, k);
                w.Heading = Mathf.LerpAngle(w.Heading, _heading, k);
                float sdt = Mathf.Max(dt, 0.001f);
                // Velocity and filtered acceleration come from the eased motion, with dt floored
                // at 1 ms so a zero step cannot divide by zero.
                Vector3 vel = (w.Pos - oldPos) / sdt;
                w.Acc = Vector3.Lerp(w.Acc, Vector3.ClampMagnitude((vel - w.Vel) / sdt, 15f), 1f - Mathf.Exp(-4f * dt));
                w.Vel = vel;
                w.YawRate = Mathf.Lerp(w.YawRate, Mathf.DeltaAngle(oldHeading, w.Heading) / sdt, 1f - Mathf.Exp(-5f * dt));

                var inv = Quaternion.Inverse(Quaternion.Euler(0f, w.Heading, 0f));
                Vector3 lv = inv * vel;
                Vector3 la = inv * w.Acc;
                float hs = new Vector3(vel.x, 0f, vel.z).magnitude;
                // On the ground a wingman copies the lead's pitch and roll.
                bool onGround = w.Pos.y - ground < 0.5f;
                float hover = 1f - Mathf.Clamp01(hs / 10f);
                // Airborne pitch and roll use the same terms as Attitude, plus a slow sway that
                // grows as it hovers. The random Seed keeps wingmen out of step.
                float pitch = onGround ? _pitch
                    : Mathf.Clamp(lv.z * 0.11f + la.z * 1.8f, -13f, 15f) + Mathf.Sin(Time.time * 0.67f + w.Seed) * 0.9f * hover;
                float roll = onGround ? _roll
                    : Mathf.Clamp(-Mathf.Atan(hs * w.YawRate * Mathf.Deg2Rad / 9.81f) * Mathf.Rad2Deg - la.x * 1.5f - lv.x * 0.25f, -32f, 32f)
                      + Mathf.Sin(Time.time * 0.49f + w.Seed * 1.3f) * 1.2f * hover;
                w.Pitch = Mathf.MoveTowards(w.Pitch, pitch, 16f * dt);
                w.Roll = Mathf.MoveTowards(w.Roll, roll, 22f * dt);

                var rot = Quaternion.Euler(0f, w.Heading, 0f) * Quaternion.Euler(w.Pitch, 0f, w.Roll);
                w.Rb.MovePosition(w.Pos);
                w.Rb.MoveRotation(rot);

                // Steps appear within 0.4 m of the ground.
                bool steps = w.Pos.y - ground < 0.4f;
                foreach (var st in w.Steps)
                    if (st != null && st.enabled != steps) st.enabled = steps;
            }
        }

        static void AnimateWings(float dt)
        {
            // Rotors copy the lead's angles with fixed offsets, so they turn at the same rate out
            // of phase. Seats are made once per wingman, the first frame SeatKit is ready.
            foreach (var w in _wings)
            {
                if (w.Root == null) continue;
                if (w.Rotor != null) w.Rotor.localRotation = Quaternion.Euler(0f, _rotorAngle + 37f, 0f);
                if (w.Tail != null) w.Tail.localRotation = Quaternion.Euler(_tailAngle + 50f, 0f, 0f);
                if (!w.SeatsMade && SeatKit.Ready)
                {
                    w.SeatsMade = true;
                    for (int i = 0; i < 4; i++)
                    {
                        var s = SeatKit.Make(w.Root.transform, w.Rb, new Vector3(-0.8625f + i * 0.575f, 1.42f, -1.215f),
                            0f, 0.575f, 0.53f, 0.56f);
                        if (s != null) w.Seats.Add(s);
                    }
                    for (int side = -1; side <= 1; side += 2)
                    {
                        var s = SeatKit.Make(w.Root.transform, w.Rb, new Vector3(0.645f * side, 1.42f, 1.455f), 180f,
                            0.57f, 0.53f, 0.56f);
                        if (s != null) w.Seats.Add(s);
                    }
                    SideSeats(w.Root.transform, w.Rb, w.Seats);
                }
            }
        }

        static void DestroyWings()
        {
            // Seats holding a rider are left first. Each step is isolated, so one failure does not
            // keep the list from clearing.
            foreach (var w in _wings)
            {
                foreach (var s in w.Seats)
                {
                    try
                    {
                        if (s != null && s._rig != null) SeatKit.Leave(s, true);
                    }
                    catch { }
                }
                try
                {
                    if (w.Root != null) UnityEngine.Object.Destroy(w.Root);
                }
                catch { }
            }
            _wings.Clear();
        }

        // ---------------------------------------------------------------- flight helpers

        static void Step(float dt)
        {
            // The edge guard and obstacle avoidance adjust the velocity first, each isolated so a
            // failure cannot stop integration. The position then moves.
            try { EdgeGuard(dt); } catch { }
            try { Avoid(dt); } catch { }
            _pos += _vel * dt;
        }

        // Static world geometry: not a trigger, not ours, not a loose prop and not a player.
        internal static bool Solid(Collider c)
        {
            // Rejects null, triggers, this aircraft's own parts, anything on a dynamic body, and
            // anything under a player rig. Only the remaining static world counts.
            if (c == null || c.isTrigger || IsMine(c)) return false;
            var rb = c.attachedRigidbody;
            if (rb != null && !rb.isKinematic) return false;
            try
            {
                if (c.GetComponentInParent<RigManager>() != null) return false;
            }
            catch { }
            return true;
        }

        // Steer off obstacles ahead and keep a minimum height over the ground.
        static void Avoid(float dt)
        {
            // Sweeps a 4.2 m sphere from rotor height along the velocity and reacts to the nearest
            // solid hit. It then keeps at least 7 m above the ground below and 2.5 s ahead.
            Vector3 from = _pos + Vector3.up * 1.8f;
            float speed = _vel.magnitude;
            if (speed > 0.5f)
            {
                Vector3 dir = _vel / speed;
                // Look-ahead grows with speed: at 20 m/s it reaches 7 + 44 = 51 m.
                float reach = 7f + speed * 2.2f;
                RaycastHit nearest = default;
                bool any = false;
                foreach (var hit in Physics.SphereCastAll(from, BodyRadius, dir, reach, -257, QueryTriggerInteraction.Ignore))
                {
                    if (!Solid(hit.collider)) continue;
                    if (!any || hit.distance < nearest.distance)
                    {
                        nearest = hit;
                        any = true;
                    }
                }
                if (any)
                {
                    // Urgency is 0 at the edge of the reach and 1 at contact.
                    float urgency = 1f - Mathf.Clamp01(nearest.distance / reach);
                    // A hit at distance 0 began inside the obstacle, where the normal is not
                    // usable, so the reverse of the travel direction is used instead.
                    Vector3 away = Flat(nearest.distance > 0f ? nearest.normal : -dir);
                    if (away.sqrMagnitude > 0.0001f)
                    {
                        away.Normalize();
                        Vector3 hv = Flat(_vel);
                        float into = Vector3.Dot(hv, away);
                        if (into < 0f)
                        {
                            // Removes 35% of the speed into the obstacle when it is far and 105%
                            // when close. Past 100%, a close obstacle also pushes it slightly
                            // away.
                            hv -= away * into * Mathf.Lerp(0.35f, 1.05f, urgency);
                            _vel.x = hv.x;
                            _vel.z = hv.z;
                        }
                    }
                    // With open sky overhead it climbs at least 2 to 10 m/s by urgency.
                    if (!Roof(from, 7f))
                        _vel.y = Mathf.Max(_vel.y, Mathf.Lerp(2f, 10f, urgency));
                    else if (away.sqrMagnitude > 0.0001f)
                    {
                        // Under cover it sidesteps instead, by 60·urgency·dt m/s per step.
                        _vel.x += away.x * 6f * urgency * dt * 10f;
                        _vel.z += away.z * 6f * urgency * dt * 10f;
                    }
                }
            }

            float floor = GroundBelow(from);
            Vector3 ahead = from + Flat(_vel) * 2.5f;
            floor = Mathf.Max(floor, GroundBelow(ahead));
            if (floor > float.MinValue)
            {
                // Climb rate is 1.3 per metre short of the 7 m floor, between 1.5 and 9 m/s: 3 m
                // up gives 4 m short and 5.2 m/s.
                float minY = floor + 7f;
                if (_pos.y < minY && !Roof(from, 6f))
                    _vel.y = Mathf.Max(_vel.y, Mathf.Clamp((minY - _pos.y) * 1.3f, 1.5f, 9f));
            }
        }

        static float GroundBelow(Vector3 from)
        {
            // Starts 1.5 m above the point and returns the closest solid hit within 200 m, or
            // float.MinValue when there is none.
            float y = float.MinValue;
            float nearest = float.MaxValue;
            foreach (var hit in Physics.RaycastAll(from + Vector3.up * 1.5f, Vector3.down, 200f, -257, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance < nearest && Solid(hit.collider))
                {
                    nearest = hit.distance;
                    y = hit.point.y;
                }
            }
            return y;
        }

        internal static bool Roof(Vector3 from, float within)
        {
            // Reaches 2.5 m beyond within. Any solid hit counts as a roof.
            foreach (var hit in Physics.RaycastAll(from, Vector3.up, within + 2.5f, -257, QueryTriggerInteraction.Ignore))
                if (Solid(hit.collider)) return true;
            return false;
        }

        // The highest ground along the flight line from a to b, in a 14 m wide strip.
        static float PathTop(Vector3 a, Vector3 b)
        {
            float top = Mathf.Max(a.y, b.y) - 400f;
            Vector3 fa = Flat(a);
            Vector3 fb = Flat(b);
            int n = Mathf.Clamp(Mathf.CeilToInt((fb - fa).magnitude / 10f), 1, 80);
            float castY = Mathf.Max(a.y, b.y) + 250f;
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = Vector3.Lerp(fa, fb, (float)i / n);
                for (int s = -1; s <= 1; s++)
                {
                    // Offset perpendicular to the leg. If a and b share x and z, the direction is
                    // zero and all three casts coincide.
                    Vector3 side = Vector3.Cross(Vector3.up, (fb - fa).normalized) * (s * 7f);
                    if (Physics.Raycast(new Vector3(p.x + side.x, castY, p.z + side.z), Vector3.down, out var hit, 700f, -257, QueryTriggerInteraction.Ignore)
                        && !IsMine(hit.collider))
                        top = Mathf.Max(top, hit.point.y);
                }
            }
            return top;
        }

        // The highest ground on the orbit ring around c.
        static float RingTop(Vector3 c, float radius)
        {
            // 24 bearings 15 degrees apart, each cast at radius-7, radius and radius+7 from 250 m
            // above the centre. With no hits it returns float.MinValue, which the Orbit case
            // skips.
            float top = float.MinValue;
            float castY = c.y + 250f;
            for (int i = 0; i < 24; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
                for (int s = -1; s <= 1; s++)
                {
                    Vector3 p = c + dir * (radius + s * 7f);
                    if (Physics.Raycast(new Vector3(p.x, castY, p.z), Vector3.down, out var hit, 700f, -257, QueryTriggerInteraction.Ignore)
                        && !IsMine(hit.collider))
                        top = Mathf.Max(top, hit.point.y);
                }
            }
            return top;
        }

        // Heading, pitch from speed and acceleration, bank from the turn rate; a bob after touchdown.
        static void Attitude(float targetHeading, Vector3 hv, float now, float dt)
        {
            // Differences velocity into acceleration (clamped to 15 m/s², then filtered), turns
            // the heading at a rate that grows with speed, and sets the pitch and roll targets.
            // The actual angles chase those targets at a limited rate.
            Vector3 acc = (_vel - _prevVel) / Mathf.Max(dt, 0.001f);
            _prevVel = _vel;
            acc = Vector3.ClampMagnitude(acc, 15f);
            _acc = Vector3.Lerp(_acc, acc, 1f - Mathf.Exp(-4f * dt));

            float speed = hv.magnitude;
            float oldHeading = _heading;
            // Turn rate goes from 28 deg/s at 6 m/s or slower up to 75 deg/s at 20 m/s or faster.
            _heading = Mathf.MoveTowardsAngle(_heading, targetHeading, Mathf.Lerp(28f, 75f, Mathf.InverseLerp(6f, 20f, speed)) * dt);
            _yawRate = Mathf.Lerp(_yawRate, Mathf.DeltaAngle(oldHeading, _heading) / Mathf.Max(dt, 0.001f), 1f - Mathf.Exp(-5f * dt));

            var inv = Quaternion.Inverse(Quaternion.Euler(0f, _heading, 0f));
            Vector3 lv = inv * _vel;
            Vector3 la = inv * _acc;
            bool landed = _state == State.Landed;
            float pitch, roll;
            if (landed)
            {
                // On the ground, a decaying wobble of up to 2.2 degrees pitch and 1.4 degrees
                // roll.
                float since = now - _stateAt;
                pitch = Mathf.Sin(since * 9f) * 2.2f * _settle;
                roll = Mathf.Sin(since * 7f + 1.3f) * 1.4f * _settle;
                _settle = Mathf.MoveTowards(_settle, 0f, 1.1f * dt);
            }
            else
            {
                // Nose-down when moving forward or speeding up: 0.11 degrees per m/s plus 1.8 per
                // m/s², kept between -13 and 15.
                pitch = Mathf.Clamp(lv.z * 0.11f + la.z * 1.8f, -13f, 15f);
                // Bank is atan(v·ω/g). At 20 m/s turning 10 deg/s: 20 × 0.1745 / 9.81 ≈ 0.356, or
                // about 19.6 degrees. Sideways acceleration and drift add to it.
                roll = -Mathf.Atan(speed * _yawRate * Mathf.Deg2Rad / 9.81f) * Mathf.Rad2Deg - la.x * 1.5f - lv.x * 0.25f;
                // With the player aboard, bank is capped at 24 degrees instead of 32.
                float maxRoll = _aboard ? 24f : 32f;
                roll = Mathf.Clamp(roll, -maxRoll, maxRoll);
                float hover = 1f - Mathf.Clamp01(speed / 10f);
                pitch += Mathf.Sin(now * 0.71f) * 0.8f * hover;
                roll += Mathf.Sin(now * 0.53f + 1f) * 1.1f * hover;
            }
            // Tracks at 16 deg/s pitch and 22 deg/s roll in the air, 40 on the ground, so the bob
            // is followed closely.
            _pitch = Mathf.MoveTowards(_pitch, pitch, (landed ? 40f : 16f) * dt);
            _roll = Mathf.MoveTowards(_roll, roll, (landed ? 40f : 22f) * dt);
        }

        // Fly toward dest at cruise altitude, easing down to 16 m over it; true once hovering there.
        static bool Cruise(Vector3 dest, float alt, float maxSpeed, float dt)
        {
            // Flies toward dest horizontally while blending height from cruise alt to 16 m over
            // dest. It brakes on a square-root curve and limits turn rate and turning speed to
            // about 0.6 g. True once within 3 m, under 3 m/s and within 6 m of that hover height.
            Vector3 to = Flat(dest - _pos);
            float dist = to.magnitude;
            Vector3 hv = Flat(_vel);
            float hs = hv.magnitude;

            // Smoothstep blend over 20 to 210 m: at 115 m it is 0.5, halfway between dest.y + 16
            // and alt.
            float blend = Mathf.Clamp01((dist - 20f) / 190f);
            blend = blend * blend * (3f - 2f * blend);
            float wantY = Mathf.Lerp(dest.y + 16f, alt, blend);
            // Farther than 20 m out, it stays at least 10 m above the ground under it.
            if (dist > 20f) wantY = Mathf.Max(wantY, GroundAt(_pos, dest.y) + 10f);
            float climb = wantY - _pos.y;

            // Braking curve v = sqrt(2·3.3·d), ending 1.5 m short: at 100 m that is about 25.5
            // m/s, below the cap.
            float want = Mathf.Min(maxSpeed, Mathf.Sqrt(6.6f * Mathf.Max(0f, dist - 1.5f)));
            // While more than 4 m below the wanted height, speed drops toward 7 m/s, reaching it
            // 26 m below.
            if (climb > 4f) want = Mathf.Min(want, Mathf.Lerp(maxSpeed, 7f, Mathf.Clamp01((climb - 4f) / 22f)));

            Vector3 dir = dist > 0.05f ? to / dist : Vector3.zero;
            // Banked turning applies only above 7 m/s and farther than 28 m. Otherwise the
            // velocity is simply steered toward the wanted one.
            if (hs > 7f && dist > 28f)
            {
                // Turn at a bounded rate and slow down for tight turns.
                Vector3 cur = hv / hs;
                float off = Vector3.SignedAngle(cur, dir, Vector3.up);
                // Turn rate for 0.6 g: at 20 m/s, 5.886 / 20 = 0.29 rad/s or about 17 deg/s, kept
                // between 12 and 50.
                float rate = Mathf.Clamp(0.6f * 9.81f / hs * Mathf.Rad2Deg, 12f, 50f);
                Vector3 turned = Quaternion.Euler(0f, Mathf.Clamp(off, -rate * dt, rate * dt), 0f) * cur;
                float absOff = Mathf.Abs(off);
                if (absOff > 8f)
                {
                    // Radius of the arc that leaves along the current direction and ends at the
                    // target: d / (2 sin θ). At 100 m and 90 degrees off, that is 50 m.
                    float turnRadius = dist / (2f * Mathf.Sin(Mathf.Min(absOff, 90f) * Mathf.Deg2Rad));
                    // Speed that arc allows at 0.6 g, times 0.85, but never under 8 m/s. For 50 m:
                    // sqrt(294.3) × 0.85 ≈ 14.6 m/s.
                    want = Mathf.Min(want, Mathf.Max(8f, Mathf.Sqrt(5.886f * turnRadius) * 0.85f));
                }
                // Speeds up at 4.5 m/s² and slows at 5.5 m/s² along the turned direction.
                float newSpeed = Mathf.MoveTowards(hs, want, (want > hs ? 4.5f : 5.5f) * dt);
                hv = turned * newSpeed;
            }
            else
                hv = Vector3.MoveTowards(hv, dir * want, 5f * dt);

            _vel.x = hv.x;
            _vel.z = hv.z;
            // Vertical speed is 0.6 per metre of height error, capped at ±6 m/s and changing by at
            // most 4 m/s².
            _vel.y = Mathf.MoveTowards(_vel.y, Mathf.Clamp(climb * 0.6f, -6f, 6f), 4f * dt);
            Step(dt);
            // Arrival hands off close above the spot, so Descend covers only the last 16 m or so.
            return dist < 3f && _vel.magnitude < 3f && Mathf.Abs(_pos.y - (dest.y + 16f)) < 6f;
        }

        static void FlyTo(Vector3 t, float maxSpeed, float accel, float dt)
        {
            Vector3 to = t - _pos;
            float dist = to.magnitude;
            float want = Mathf.Min(maxSpeed, Mathf.Sqrt(2f * accel * dist) * 0.85f);
            Vector3 wantv = dist > 0.01f ? to / dist * want : Vector3.zero;
            _vel = Vector3.MoveTowards(_vel, wantv, accel * dt);
            Step(dt);
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        static float GroundAt(Vector3 p, float fallback)
        {
            // Returns the first hit, or the fallback when nothing is hit or the first hit is this
            // aircraft.
            if (Physics.Raycast(new Vector3(p.x, p.y + 60f, p.z), Vector3.down, out var hit, 250f, -257, QueryTriggerInteraction.Ignore)
                && !IsMine(hit.collider))
                return hit.point.y;
            return fallback;
        }

        internal static bool IsMine(Collider c)
        {
            // A collider counts as this aircraft's when its body is a wingman's, the airframe's,
            // the gun's, or part of a welded grip. A collider without a body never counts.
            if (c == null) return false;
            var rb = c.attachedRigidbody;
            if (rb != null)
            {
                foreach (var w in _wings)
                    if (w.Rb == rb) return true;
            }
            if (rb != null)
                return rb == _rb || rb == _gunRb || IsHandle(rb.gameObject);
            return false;
        }

        static bool IsHandle(GameObject g)
        {
            // True when g is one of the welded grips or sits under one.
            for (int i = 0; i < 2; i++)
                if (_handles[i] != null && g != null && g.transform.IsChildOf(_handles[i].transform)) return true;
            return false;
        }

        // ---------------------------------------------------------------- network

        public static void ReceiveState(byte sender, Vector3 pos, Vector3 vel, Vector3 euler, bool landed)
        {
            // Only queues the pose. All state changes happen when Tick drains the queue in
            // HandleInbox.
            Inbox.Enqueue(new NetState { Sender = sender, Pos = pos, Vel = vel, Euler = euler, Landed = landed });
        }

        static void HandleInbox(float now)
        {
            // Drains every queued pose. The owner's latest one wins.
            while (Inbox.TryDequeue(out var st))
            {
                // A machine flying its own aircraft ignores others' poses.
                if (_state != State.Off && _state != State.Remote) continue;
                if (_state == State.Off)
                {
                    // The first pose while Off builds a local copy owned by its sender, placed and
                    // facing as sent, with the broadcast wingman count or the local setting.
                    if (!Build()) continue;
                    _remoteOwner = st.Sender;
                    _pos = st.Pos;
                    _heading = st.Euler.y;
                    Place(_pos, Quaternion.Euler(0f, _heading, 0f));
                    Set(State.Remote);
                    BuildWings(_remoteWings >= 0 ? _remoteWings : Mathf.Clamp(Wingmen.Value, 0, 4));
                }
                if (st.Sender == _remoteOwner)
                {
                    _remotePos = st.Pos;
                    _remoteVel = st.Vel;
                    _remotePitch = st.Euler.x;
                    _remoteHeading = st.Euler.y;
                    _remoteRoll = st.Euler.z;
                    _remoteLanded = st.Landed;
                    _lastRemote = now;
                }
            }
            // Three seconds without a pose from the owner removes the copy.
            if (_state == State.Remote && now - _lastRemote > 3f) Clear();
        }

        // ---------------------------------------------------------------- per-frame

        public static void Tick()
        {
            // Per-frame work. Inbox, grenades and seat upkeep run even while Off. The rest needs a
            // live aircraft. dt is capped at 0.05 s so a hitch cannot jump rotors or grips.
            float now = Time.time;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            HandleInbox(now);
            TickGrenades(now, dt);
            SeatKit.Tick();
            if (_state == State.Off || _root == null) return;

            if (!_seatsMade)
            {
                // Seats are made the first frame SeatKit is ready. Until then it keeps asking.
                if (SeatKit.Ready) MakeSeats();
                else SeatKit.Request();
            }

            if (_loop != null)
            {
                // Target volume halves aboard. The volume slides toward it at 1 per second, and
                // only when off by more than 0.01.
                float vol = (_aboard ? 0.45f : 0.9f) * Mathf.Clamp01(Settings.Volume.Value);
                if (Mathf.Abs(_loop.volume - vol) > 0.01f) _loop.volume = Mathf.MoveTowards(_loop.volume, vol, dt);
            }

            try
            {
                // Main rotor turns 1500 deg/s, about 4.2 turns per second. The tail turns 4600
                // deg/s, about 12.8.
                _rotorAngle = (_rotorAngle + 1500f * dt) % 360f;
                _tailAngle = (_tailAngle + 4600f * dt) % 360f;
                if (_rotor != null) _rotor.localRotation = Quaternion.Euler(0f, _rotorAngle, 0f);
                if (_tail != null) _tail.localRotation = Quaternion.Euler(_tailAngle, 0f, 0f);
                AnimateWings(dt);
                if (_wash != null)
                {
                    float ground = GroundAt(_pos, _pos.y - 100f);
                    // Wash strength is 1 at ground level, falling to 0 at 30 m: at 15 m up it is
                    // 0.5.
                    Boom.UpdateWash(_wash, _pos, ground, _vel, Mathf.Clamp01(1f - (_pos.y - ground) / 30f));
                }
                TickGun(now, dt);
            }
            catch (Exception ex)
            {
                if (Settings.DebugLogging.Value) Main.Log.Warning("Gunship: " + ex.Message);
            }
        }

        static bool Holding(Hand hand)
        {
            try
            {
                // A hand counts as holding the gun only when its held object is a welded grip.
                if (hand == null) return false;
                var held = Player.GetObjectInHand(hand);
                return held != null && IsHandle(held);
            }
            catch { return false; }
        }

        static float Trigger(BaseController c)
        {
            // Primary button axis from 0 to 1, or 0 when the controller is missing or the read
            // fails.
            try { return c != null ? c.GetPrimaryInteractionButtonAxis() : 0f; }
            catch { return 0f; }
        }

        static void TickGun(float now, float dt)
        {
            // Runs the gun each frame: it attaches grips as they arrive, gives up on them after 6
            // s, turns the yoke, reads holds and triggers, shares or follows aim, fires, reloads
            // and shows the flash.
            if (_gunRoot == null) return;

            for (int i = 0; i < 2; i++)
            {
                var go = _pending[i];
                // A spawned grip is welded once active. Until then its object may not be ready.
                if (go != null && _handles[i] == null && go.activeInHierarchy)
                {
                    _pending[i] = null;
                    AttachHandle(i, go);
                }
                // Re-hides each grip every 20 frames. Grip 0 goes on frames where frameCount % 20
                // is 0 and grip 1 where it is 1, so they never share a frame.
                if (_handles[i] != null && Time.frameCount % 20 == i) HideAll(_handles[i]);
            }
            if (!_handlesFailed && _handlesRequested && now - _handlesAskedAt > 6f)
            {
                // If either grip is still missing after 6 s, any late crate is destroyed and the
                // simple grip takes over.
                if (_handles[0] == null || _handles[1] == null)
                {
                    _handlesFailed = true;
                    Main.Log.Warning("Mk 19: real grips didn't attach in time, using the simple grip (hand near the handle + grip).");
                    for (int i = 0; i < 2; i++)
                    {
                        if (_pending[i] != null)
                        {
                            try { UnityEngine.Object.Destroy(_pending[i]); } catch { }
                            _pending[i] = null;
                        }
                    }
                }
            }

            if (_yoke != null)
            {
                // The yoke turns only in yaw: the gun's forward in airframe space gives the angle,
                // ignoring elevation.
                Vector3 local = _root.transform.InverseTransformDirection(_gunRoot.transform.forward);
                float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                _yoke.localPosition = TrunnionLocal;
                _yoke.localRotation = Quaternion.Euler(0f, yaw, 0f);
            }

            bool left = Holding(Player.LeftHand);
            bool right = Holding(Player.RightHand);
            // With either real grip missing, SimpleGrip can add holds and steer the gun.
            if (_handles[0] == null || _handles[1] == null) SimpleGrip(dt, ref left, ref right);

            if (_gunCol != null)
            {
                // On the ground the gun only collides while held, so it doesn't block the door.
                bool ground = _state == State.Landed || (_state == State.Remote && _remoteLanded);
                // In the air the gun always collides. On the ground it collides only while held.
                bool on = left || right || !ground;
                if (_gunCol.enabled != on) _gunCol.enabled = on;
            }

            if (left || right)
            {
                // The holder shares the gun's airframe-local direction with the lobby at most 10
                // times a second.
                if (Net.InLobby && now >= _nextAimSend && _gunRoot != null)
                {
                    _nextAimSend = now + 0.1f;
                    try
                    {
                        NetEvents.Send(NetEvents.GunshipAim, _root.transform.InverseTransformDirection(_gunRoot.transform.forward), Vector3.zero, 0f, false);
                    }
                    catch { }
                }
            }
            else FollowRemoteAim(now, dt);

            // Either holding hand past 0.55 on its trigger fires. TryFire limits the rate.
            if ((left && Trigger(Player.LeftController) > 0.55f) || (right && Trigger(Player.RightController) > 0.55f))
                TryFire(now);

            // Reload completes when its time passes, refilling to a full can.
            if (_reloadUntil > 0f && now >= _reloadUntil)
            {
                _reloadUntil = 0f;
                _ammo = CanSize;
                Notify($"Loaded. {CanSize} rounds.", 1.5f, false);
            }

            _mflash?.Tick();
            if (_flash != null)
            {
                bool lit = now < _flashUntil;
                if (_flash.activeSelf != lit) _flash.SetActive(lit);
                // The fallback flash gets a random roll each lit frame, so repeated shots look
                // different.
                if (lit) _flash.transform.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            }
        }

        // Without the real grips: a hand within 20 cm of a grip with the grip button held swings the gun.
        static void SimpleGrip(float dt, ref bool lHold, ref bool rHold)
        {
            // Without welded grips, a grip press within 20 cm of either grip point latches that
            // hand. The gun is then swung so the barrel points from the hands' average position
            // through the pivot.
            Transform host = _gunMesh != null ? _gunMesh : _gunRoot.transform;
            Vector3 gl = host.TransformPoint(GripL);
            Vector3 gr = host.TransformPoint(GripR);
            Transform lh = null;
            Transform rh = null;
            try
            {
                lh = Player.LeftHand.transform;
                rh = Player.RightHand.transform;
            }
            catch { }

            bool lPress = GripPressed(Player.LeftController);
            bool rPress = GripPressed(Player.RightController);
            if (!lPress) _proxL = false;
            else if (!_proxL && lh != null && Mathf.Min((lh.position - gl).magnitude, (lh.position - gr).magnitude) < 0.2f)
                _proxL = true;
            if (!rPress) _proxR = false;
            else if (!_proxR && rh != null && Mathf.Min((rh.position - gl).magnitude, (rh.position - gr).magnitude) < 0.2f)
                _proxR = true;

            lHold |= _proxL;
            rHold |= _proxR;
            // The hold flags are updated even when nothing is latched, so the collider and fire
            // logic agree.
            if (!_proxL && !_proxR) return;

            Vector3 sum = Vector3.zero;
            int n = 0;
            if (_proxL && lh != null) { sum += lh.position; n++; }
            if (_proxR && rh != null) { sum += rh.position; n++; }
            if (n == 0 || _gunRb == null) return;
            sum /= n;

            // Point the barrel away from the hands.
            Vector3 want = (_gunRoot.transform.position - sum).normalized;
            // The rotation axis comes from the cross product. Its length is the sine of the angle,
            // so asin gives the angle for gaps up to 90 degrees.
            Vector3 axis = Vector3.Cross(_gunRoot.transform.forward, want);
            float angle = Mathf.Asin(Mathf.Clamp(axis.magnitude, 0f, 1f));
            // Angular velocity is 14 rad/s per radian of error, blended in at rate 20 per second,
            // so the gun swings fast without snapping.
            Vector3 w = axis.sqrMagnitude > 1e-8f ? axis.normalized * (angle * 14f) : Vector3.zero;
            _gunRb.angularVelocity = Vector3.Lerp(_gunRb.angularVelocity, w, 1f - Mathf.Exp(-20f * dt));
        }

        static bool GripPressed(BaseController c)
        {
            // Grip counts as pressed above 0.5 on the secondary axis.
            try { return c != null && c.GetSecondaryInteractionButtonAxis() > 0.5f; }
            catch { return false; }
        }

        static void TryFire(float now)
        {
            // Fire-rate limiting and reload both block. An empty can starts a 3.5 s reload on this
            // pull instead of firing.
            if (now < _nextShot || _reloadUntil > 0f) return;
            if (_ammo <= 0)
            {
                _reloadUntil = now + 3.5f;
                Notify("Out of rounds. Reloading...", 2f, true);
                return;
            }
            _nextShot = now + 1f / FireRate;
            _ammo--;

            Transform host = _gunMesh != null ? _gunMesh : _gunRoot.transform;
            Vector3 muzzle = host.TransformPoint(Muzzle);
            // Up to 0.6 degrees of random spread in pitch and yaw around the barrel.
            Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(-0.6f, 0.6f), 0f) * host.forward;
            var go = Fx.Primitive(PrimitiveType.Sphere, new Color(1f, 0.55f, 0.2f), true, "RS_40mm");
            go.transform.localScale = Vector3.one * (Perf.Lite ? 0.06f : 0.05f);
            go.transform.position = muzzle;
            // The round starts with muzzle speed plus the aircraft's velocity, so fire from a
            // moving aircraft carries its motion. The same values go to the lobby as a remote
            // shot.
            Grenades.Add(new Grenade { Go = go, Pos = muzzle, Vel = dir * MuzzleVel + _vel, Born = now });
            try { NetEvents.Send(NetEvents.GunshipShot, muzzle, dir * MuzzleVel + _vel, 0f, true); } catch { }

            _flashUntil = now + 0.045f;
            _mflash?.Trigger();
            try
            {
                // A backward and upward kick at the muzzle gives the gun visible recoil through
                // its joint.
                if (_gunRb != null)
                    _gunRb.AddForceAtPosition(-host.forward * 55f + host.up * 25f, muzzle, ForceMode.Impulse);
            }
            catch { }
            try
            {
                // A custom firing clip if there is one; otherwise the built-in cannon clip at a
                // lower pitch and range.
                AudioClip fire = CustomSounds.Get("mk19fire");
                if (fire != null) Effects.PlayNow(fire, muzzle, 1f, 8f, UnityEngine.Random.Range(0.97f, 1.03f));
                else
                {
                    AudioClip cannon = Sfx.CannonClip();
                    if (cannon != null) Effects.PlayNow(cannon, muzzle, 0.85f, 6f, UnityEngine.Random.Range(0.42f, 0.5f));
                }
                MuzzleFlash.Smoke(muzzle, dir, _vel);
            }
            catch { }
        }

        static void TickGrenades(float now, float dt)
        {
            // Runs backwards so hit rounds can be removed by index without skipping others.
            for (int i = Grenades.Count - 1; i >= 0; i--)
            {
                var g = Grenades[i];
                // Exact position after one step under constant gravity. The raycast checks the
                // straight chord between positions: at 150 m/s and a 0.016 s step, about 2.4 m.
                Vector3 next = g.Pos + g.Vel * dt + 0.5f * Physics.gravity * dt * dt;
                Vector3 step = next - g.Pos;
                bool hitSomething = false;
                Vector3 at = next;
                // This aircraft and the local player never stop a round.
                if (step.sqrMagnitude > 1e-6f
                    && Physics.Raycast(g.Pos, step.normalized, out var hit, step.magnitude + 0.05f, -257, QueryTriggerInteraction.Ignore)
                    && !IsMine(hit.collider) && !IsPlayer(hit.collider))
                {
                    hitSomething = true;
                    // The blast point sits 10 cm off the surface along its normal.
                    at = hit.point + hit.normal * 0.1f;
                }
                g.Vel += Physics.gravity * dt;
                g.Pos = next;
                if (g.Go != null) g.Go.transform.position = g.Pos;

                // Rounds end on a hit or after 8 s of flight. Only hits detonate.
                if (hitSomething || now - g.Born > 8f)
                {
                    if (g.Go != null) UnityEngine.Object.Destroy(g.Go);
                    Grenades.RemoveAt(i);
                    if (hitSomething) Detonate(at, g.Remote);
                }
            }
        }

        static bool IsPlayer(Collider c)
        {
            try
            {
                var rm = Player.RigManager;
                // True only for colliders under the local player's rig.
                return rm != null && c != null && c.transform.IsChildOf(rm.transform);
            }
            catch { return false; }
        }

        public static void RemoteShot(Vector3 muzzle, Vector3 vel)
        {
            // Remote rounds are dropped while the mod is disabled or once 60 rounds are in flight.
            if (!Settings.Enabled.Value || Grenades.Count > 60) return;
            float now = Time.time;
            var go = Fx.Primitive(PrimitiveType.Sphere, new Color(1f, 0.55f, 0.2f), true, "RS_40mm");
            go.transform.localScale = Vector3.one * (Perf.Lite ? 0.06f : 0.05f);
            go.transform.position = muzzle;
            // Remote rounds fly the same path but only show effects when they hit.
            Grenades.Add(new Grenade { Go = go, Pos = muzzle, Vel = vel, Born = now, Remote = true });
            // The muzzle flash shows only when the shot starts within 6 m of this copy's root (36
            // = 6²).
            if (_root != null && (muzzle - _root.transform.position).sqrMagnitude < 36f)
            {
                _flashUntil = now + 0.045f;
                _mflash?.Trigger();
            }
            try
            {
                AudioClip fire = CustomSounds.Get("mk19fire");
                if (fire != null) Effects.PlayNow(fire, muzzle, 1f, 8f, UnityEngine.Random.Range(0.97f, 1.03f));
                MuzzleFlash.Smoke(muzzle, vel.normalized, Vector3.zero);
            }
            catch { }
        }

        public static void RemoteAim(byte sender, Vector3 localDir)
        {
            // Directions shorter than 0.5 are dropped as unusable. The rest are normalised.
            if (localDir.sqrMagnitude < 0.25f) return;
            _remoteAim = localDir.normalized;
            _remoteAimAt = Time.time;
        }

        // Swing the unheld gun toward where another player is aiming it.
        static void FollowRemoteAim(float now, float dt)
        {
            // Aim older than 0.6 s is ignored, so the gun stops following once the other player
            // lets go.
            if (now - _remoteAimAt > 0.6f || _gunRb == null || _gunRoot == null || _root == null) return;
            Vector3 want = _root.transform.TransformDirection(_remoteAim);
            Vector3 axis = Vector3.Cross(_gunRoot.transform.forward, want);
            float angle = Mathf.Asin(Mathf.Clamp(axis.magnitude, 0f, 1f));
            // For gaps past 90 degrees, asin alone would give the smaller angle. The dot product
            // sends it to π minus that instead.
            if (Vector3.Dot(_gunRoot.transform.forward, want) < 0f) angle = Mathf.PI - angle;
            Vector3 w = axis.sqrMagnitude > 1e-8f ? axis.normalized * (angle * 14f) : Vector3.zero;
            _gunRb.angularVelocity = Vector3.Lerp(_gunRb.angularVelocity, w, 1f - Mathf.Exp(-20f * dt));
        }

        static void Detonate(Vector3 at, bool remote = false)
        {
            try
            {
                // Effects are smaller in lite mode, which also skips the ground effect.
                Boom.Air(at + Vector3.up * 0.2f, Perf.Lite ? 1.1f : 1.5f);
                if (!Perf.Lite) Boom.Ground(at, 1.1f, 3.5f);
                AudioClip boom = CustomSounds.Get("mortarboom");
                if (boom != null) Effects.PlayDistant(boom, at, 1.35f, 40f, UnityEngine.Random.Range(1.25f, 1.45f));
                Rumble.At(at, 3f);
            }
            catch { }
            // Remote rounds are only visuals; the shooter's machine does the damage.
            if (!GrenadeDamage.Value || remote) return;
            // With damage on and the round local: in a lobby, the host spawns a networked
            // explosion (a Blast fallback if spawning fails) and other players send the point to
            // the host. Alone, the explosion spawns here with the same fallback.
            try
            {
                // Small damage, force and radius, and almost no loudness, for one 40 mm round.
                var p = new StrikeParams { Damage = 0.8f, Force = 0.8f, Radius = 0.75f, Loudness = 0.01f, SoundRange = 8f };
                if (Net.InLobby)
                {
                    if (Net.IsHost)
                    {
                        if (!Effects.SpawnExplosion("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, true, 0.6f, 0.8f, p, null, 3f))
                            Blast.Explode(at, StrikeProfile.For(StrikeType.Mortar), p);
                    }
                    else Net.SendPilotBoom(at);
                }
                else if (!Effects.SpawnHere("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, 0.6f, p))
                    Blast.Explode(at, StrikeProfile.For(StrikeType.Mortar), p);
            }
            catch (Exception ex)
            {
                if (Settings.DebugLogging.Value) Main.Log.Warning("Mk 19 round: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- teardown

        static void Destroy()
        {
            // Tears down every object and reference from a build, but leaves the state to Clear.
            // The rider is unpinned first so controls come back. Seats are left before objects go,
            // and the wash is left to fade for 2 s.
            if (_pinned) Unpin();
            DestroyWings();
            // Only seats that hold a rig are left.
            foreach (var s in _seats)
                if (s != null && s._rig != null) SeatKit.Leave(s, true);
            _seats.Clear();
            _seatsMade = false;
            _steps.Clear();
            _seatBlocks.Clear();
            _gunCol = null;
            // Welded and pending grips are destroyed, and the request flag is cleared so the next
            // build asks again.
            for (int i = 0; i < 2; i++)
            {
                if (_handles[i] != null)
                {
                    try { UnityEngine.Object.Destroy(_handles[i]); } catch { }
                }
                _handles[i] = null;
            }
            _handlesRequested = false;
            for (int i = 0; i < 2; i++)
            {
                if (_pending[i] != null)
                {
                    try { UnityEngine.Object.Destroy(_pending[i]); } catch { }
                }
                _pending[i] = null;
            }
            _proxL = _proxR = false;
            if (_wash != null)
            {
                try { Boom.LeaveWash(_wash, 2f); } catch { }
                _wash = null;
            }
            if (_gunRoot != null)
            {
                try { UnityEngine.Object.Destroy(_gunRoot); } catch { }
            }
            if (_root != null)
            {
                try { UnityEngine.Object.Destroy(_root); } catch { }
            }
            _cols.Clear();
            _root = null;
            _rb = null;
            _gunRoot = null;
            _gunRb = null;
            _gunJoint = null;
            _gunMesh = null;
            _yoke = null;
            _rotor = null;
            _tail = null;
            _loop = null;
            _flash = null;
            // The muzzle flash is destroyed through its own method, not through the gun's objects.
            _mflash?.Destroy();
            _mflash = null;
            // Aboard and the previous pose are reset, so the next build starts with no rider and
            // zero derived velocity.
            _aboard = false;
            _havePrev = false;
        }

        public static void Clear()
        {
            // Full stop: objects destroyed, then the state set to Off, so ticks do nothing until
            // the next Call or received pose.
            Destroy();
            _state = State.Off;
        }

        // Scene change: everything is already gone, so only forget the references.
        public static void ClearAll()
        {
            // References to the scene objects are dropped without destroying them. The saved
            // controls are forgotten rather than written back. Queued poses and grenade visuals
            // are cleared.
            _pinned = false;
            _lockSaved = false;
            _lockRr = null;
            for (int i = 0; i < 2; i++) _handles[i] = null;
            _wash = null;
            _cols.Clear();
            _root = null;
            _rb = null;
            _gunRoot = null;
            _gunRb = null;
            _aboard = false;
            _havePrev = false;
            _handlesRequested = false;
            _hasDest = _arrived = _arrivedSaid = false;
            _dest = Vector3.zero;
            _state = State.Off;
            // Poses from before the scene change are discarded, so they cannot rebuild an aircraft
            // in the new scene.
            while (Inbox.TryDequeue(out _)) { }
            foreach (var g in Grenades)
            {
                if (g.Go != null)
                {
                    try { UnityEngine.Object.Destroy(g.Go); } catch { }
                }
            }
            Grenades.Clear();
        }

        /// <summary>
        /// One round in flight. Pos and Vel are stepped by TickGrenades, Born starts the 8 s
        /// lifetime, and Remote rounds show effects but deal no damage.
        /// </summary>
        sealed class Grenade
        {
            public GameObject Go;
            public Vector3 Pos;
            public Vector3 Vel;
            public float Born;
            public bool Remote;
        }

        /// <summary>
        /// Per-wingman data. Offset is the formation slot. Pos and Heading are eased toward it.
        /// Vel, Acc and YawRate are derived each step to set Pitch and Roll. Seed offsets its sway.
        /// Steps are toggled near the ground.
        /// </summary>
        sealed class Wing
        {
            public GameObject Root;
            public Rigidbody Rb;
            public Transform Rotor;
            public Transform Tail;
            public Vector3 Offset;
            public bool SeatsMade;
            public Vector3 Pos;
            public float Heading;
            public bool Init;
            public AudioSource Loop;
            public Vector3 Vel;
            public Vector3 Acc;
            public float Pitch;
            public float Roll;
            public float YawRate;
            public readonly List<Seat> Seats = new List<Seat>();
            public float Seed = UnityEngine.Random.value * 10f;
            public readonly List<Collider> Steps = new List<Collider>();
        }

        /// <summary>
        /// One received pose. Euler holds pitch, heading and roll in x, y and z, and Landed mirrors
        /// the owner's Landed state.
        /// </summary>
        struct NetState
        {
            public byte Sender;
            public Vector3 Pos;
            public Vector3 Vel;
            public Vector3 Euler;
            public bool Landed;
        }

        /// <summary>
        /// Local flight runs Inbound, Descend, Landed, Lift, then Orbit or Travel. Return and
        /// Travel lead back to Descend, and Depart ends in Off. Remote is used only for a copy
        /// driven by another player's poses.
        /// </summary>
        enum State
        {
            Off = 0,
            Inbound = 1,
            Descend = 2,
            Landed = 3,
            Lift = 4,
            Orbit = 5,
            Return = 6,
            Depart = 7,
            Travel = 8,
            Remote = 9,
        }
    }
}
