/*
 * Turns controller input into artillery and air-strike calls, as a two-state machine (Idle and
 * Aiming) driven by repeated Tick calls. Each Tick feeds both hands' trigger axes through
 * HandInput, which turns them into one-tick press edges. In Idle, a press with an empty hand near
 * the ear keys the radio. In Aiming, a raycast drives the laser and a press either cancels (near
 * the ear) or goes through the range checks to Confirm. Confirm, CallSpecial and CallAhead send
 * the strike to the aircraft, to the host over the network, or to Strike.Call, and set the shared
 * _readyAt that TryKey checks before keying again.
 */
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// Call For Fire. Press a trigger near your ear to key the radio, point the
    /// laser and squeeze the trigger to mark the target.
    /// Squeeze near your ear again while aiming to cancel.
    /// </summary>
    internal sealed class Radio
    {
        // Layers the aiming raycast can hit.
        private const int AimMask = -2080375599;
        /// <summary>
        /// Seconds allowed in Aiming, counted from _aimStarted; once they run out, Tick cancels
        /// with audio and popup feedback.
        /// </summary>
        private const float AimTimeout = 20f;

        private enum State { Idle, Aiming }

        /// <summary>
        /// One edge detector per hand; both are updated on every Tick that gets past the enabled
        /// and rig checks, whatever the state.
        /// </summary>
        private readonly HandInput _left = new HandInput(), _right = new HandInput();
        private readonly Laser _laser = new Laser();
        private State _state;
        private bool _aimLeft;
        /// <summary>
        /// _readyAt is a Time.time value; before it, TryKey refuses to key the radio.
        /// </summary>
        private float _aimStarted, _readyAt;

        // Whether each hand's index trigger has ever reported a real pull.
        private bool _leftSawIndex, _rightSawIndex;

        /// <summary>
        /// Destroys the laser rather than hiding it, and clears Held so each hand's next Update
        /// uses the 0.75 press threshold; a trigger still pulled past 0.75 then reads as a fresh
        /// press. _readyAt and the index-seen flags are left as they are.
        /// </summary>
        public void Reset()
        {
            _state = State.Idle;
            _laser.Destroy();
            _left.Held = _right.Held = false;
        }

        public void Tick()
        {
            if (!Settings.Enabled.Value)
            {
                // The cancel is silent here, and HandInput is not updated while disabled.
                if (_state != State.Idle) Cancel(false);
                return;
            }
            if (!Player.HandsExist || !Player.ControllersExist || Player.Head == null) return;

            var leftCtrl = Player.LeftController;
            var rightCtrl = Player.RightController;

            _left.Update(TriggerAxis(Player.LeftHand, leftCtrl, ref _leftSawIndex));
            _right.Update(TriggerAxis(Player.RightHand, rightCtrl, ref _rightSawIndex));

            if (_state == State.Idle)
            {
                // Left is tried first. TryKey returns true for refusals too, so a refused left
                // press stops the right hand from keying on the same Tick.
                if (!TryKey(true, leftCtrl, _left))
                    TryKey(false, rightCtrl, _right);
                return;
            }

            var aimCtrl = _aimLeft ? leftCtrl : rightCtrl;
            var hand = _aimLeft ? Player.LeftHand : Player.RightHand;
            var input = _aimLeft ? _left : _right;

            // Checked before anything else: keyed at 100 s, the Tick at 120.01 s cancels.
            if (Time.time - _aimStarted > AimTimeout) { Cancel(true); return; }

            bool near = NearEar(aimCtrl.transform);

            // Something held in the aiming hand: hide the laser until it is let go.
            if (Player.GetObjectInHand(hand) != null) { _laser.Hide(); return; }

            var origin = hand.transform.position;
            var dir = AimDirection(aimCtrl.transform);

            var profile = Settings.For(Settings.CurrentStrike);
            // Max is at least 10 m and min at least 0 m. Min is not clamped against max, so with
            // min above max no hit is in range.
            float max = Mathf.Max(10f, profile.MaxRange.Value);
            float min = Mathf.Max(0f, profile.MinRange.Value);

            // The ray starts 0.1 m along the aim and reaches the larger of max + 50 m and 2000 m.
            // Targets past max are still hit and reported as out of range rather than as no
            // target: max 3000 gives 3050 m, max 500 gives 2000 m.
            bool hit = Physics.Raycast(origin + dir * 0.1f, dir, out var rhit, Mathf.Max(max + 50f, 2000f), AimMask, QueryTriggerInteraction.Ignore);
            // Distance from the player, not from the hand.
            float hitDist = hit ? Vector3.Distance(Player.Head.position, rhit.point) : 0f;
            bool inRange = hit && hitDist <= max && hitDist >= min;
            // On a miss the laser is drawn 60 m out along the aim.
            var drawTo = hit ? rhit.point : origin + dir * 60f;

            // The laser is hidden while the hand is at the ear, which is where a press cancels
            // instead of firing.
            if (near) _laser.Hide();
            else _laser.Show(origin + dir * 0.08f, drawTo, inRange);

            if (!input.Pressed) return;

            // A press at the ear cancels before any range check.
            if (near) { Cancel(true); return; }

            // Each refusal below stays in Aiming, so the player can re-aim, while the timeout
            // keeps running.
            if (!hit)
            {
                Sfx.RadioNegative(aimCtrl.transform);
                Notify("No target", "Point the laser at the ground or a target.", NotificationType.Warning, 1.5f);
                Buzz(aimCtrl, 0.2f);
                return;
            }
            if (hitDist > max)
            {
                Sfx.RadioNegative(aimCtrl.transform);
                Notify("Out of range", $"Target is {hitDist:0} m out. Max range is {max:0} m.", NotificationType.Warning, 1.8f);
                Buzz(aimCtrl, 0.2f);
                return;
            }
            if (hitDist < min)
            {
                Sfx.RadioNegative(aimCtrl.transform);
                Notify("Too close", $"Target is only {hitDist:0} m away. Minimum is {min:0} m.", NotificationType.Warning, 1.8f);
                Buzz(aimCtrl, 0.2f);
                return;
            }

            Confirm(rhit.point, dir, aimCtrl);
        }

        /// <summary>Trigger axis for one hand, according to the selected button mode.</summary>
        private static float TriggerAxis(Hand hand, BaseController c, ref bool sawIndex)
        {
            // Errors from either read count as an axis of 0.
            float primary = 0f, index = 0f;
            try { primary = c.GetPrimaryInteractionButtonAxis(); } catch { }
            try { if (hand != null) index = hand.GetIndexTriggerAxis(); } catch { }
            // Once set, this latch is never cleared in this class.
            if (index > 0.5f) sawIndex = true;

            switch (Settings.RadioButtonMode)
            {
                case RadioButton.OldButton:
                    return primary;
                case RadioButton.TriggerOnly:
                    // If this rig only reports a primary axis, using the trigger axis
                    // would make the mode dead.
                    return sawIndex ? index : primary;
                default:
                    // The default mode takes whichever of the two axes is pulled further.
                    return Mathf.Max(primary, index);
            }
        }

        /// <summary>
        /// Returns false only when this hand is not trying to key (no press, hand full, or not at
        /// the ear), which lets Tick try the other hand. It returns true once the press is handled,
        /// whether it was refused or keyed.
        /// </summary>
        private bool TryKey(bool left, BaseController ctrl, HandInput input)
        {
            if (!input.Pressed) return false;
            var hand = left ? Player.LeftHand : Player.RightHand;
            if (Player.GetObjectInHand(hand) != null) return false;   // holding something
            if (!NearEar(ctrl.transform)) return false;               // not at the ear yet

            if (!Net.AllowedByHost)
            {
                Sfx.RadioNegative(ctrl.transform);
                Notify("No radio", "The host hasn't given you the radio. Ask them, or host your own server.", NotificationType.Warning, 2.5f);
                Buzz(ctrl, 0.2f);
                return true; // handled
            }

            if (Time.time < _readyAt || Strike.AnyActive)
            {
                // The wait is the later of _readyAt and the last strike's end plus cooldown, minus
                // now. For example, _readyAt 50, LatestEnd 40 and cooldown 15 at time 45 give
                // max(50, 55) − 45 = 10 s. The displayed value is never below 1 s, even while a
                // strike is still active past both.
                float wait = Mathf.Max(_readyAt, Strike.LatestEnd + Settings.For(Settings.CurrentStrike).Cooldown.Value) - Time.time;
                Sfx.RadioNegative(ctrl.transform);
                Notify("Negative", $"Guns are busy. Try again in {Mathf.CeilToInt(Mathf.Max(1f, wait))}s.", NotificationType.Warning, 1.5f);
                Buzz(ctrl, 0.2f);
                return true;
            }

            // The press that keyed the radio is used up here, so marking a target needs a new
            // press.
            _state = State.Aiming;
            _aimLeft = left;
            _aimStarted = Time.time;
            Sfx.RadioKeyOn(ctrl.transform);
            Buzz(ctrl, 0.35f);
            Notify("Fire mission", StrikeProfile.For(Settings.CurrentStrike).Name + " ready. Point and pull the trigger to mark the target.", NotificationType.Information, 2.5f);
            return true;
        }

        private void Confirm(Vector3 target, Vector3 aimDir, BaseController ctrl)
        {
            // Going back to Idle first means every return below ends the aim.
            _state = State.Idle;
            _laser.Hide();

            // Permission is checked again because it can change while aiming.
            if (!Net.AllowedByHost)
            {
                Sfx.RadioNegative(ctrl.transform);
                Notify("No radio", "The host hasn't given you the radio. Ask them, or host your own server.", NotificationType.Warning, 2.5f);
                return;
            }

            var type = Settings.CurrentStrike;

            // Aircraft strikes are handled on their own.
            if (CallSpecial(type, target, aimDir))
            {
                Sfx.RadioConfirm(ctrl.transform);
                Buzz(ctrl, 0.5f);
                return;
            }

            // A client asks the host to run the strike.
            if (Net.InLobby && !Net.IsHost)
            {
                Net.RequestStrike(type, target, aimDir);
                // A client sets only a fixed 3 s wait, because it gets no strike end time from
                // Strike.Call.
                _readyAt = Time.time + 3f; // debounce repeat taps
                Sfx.RadioConfirm(ctrl.transform);
                Buzz(ctrl, 0.5f);
                Notify("Fire mission sent", StrikeProfile.For(type).Name + " requested. Waiting on the host.", NotificationType.Information, 2f);
                return;
            }

            var p = Settings.For(type);

            var strike = Strike.Call(type, target, aimDir, Player.Head.position);
            // The ETA is clamped at 0, so a strike that has already landed shows "0s".
            float eta = Mathf.Max(0f, strike.FirstImpact - Time.time);
            _readyAt = strike.EndTime + Mathf.Max(0f, p.Cooldown.Value);

            Sfx.RadioConfirm(ctrl.transform);
            Buzz(ctrl, 0.5f);

            float dist = Vector3.Distance(Player.Head.position, target);
            var prof = StrikeProfile.For(type);
            // DANGER CLOSE uses 1.5 times the scaled blast radius: a profile radius of 20 with a
            // setting of 1 warns under 30 m.
            string danger = dist < prof.Radius * p.Radius.Value * 1.5f ? " DANGER CLOSE!" : "";
            Notify("Shot, over", $"{prof.Name} inbound, {dist:0} m. Splash in {Mathf.CeilToInt(eta)}s.{danger}", NotificationType.Success, 2.5f);

            if (Settings.DebugLogging.Value) Main.Log.Msg($"Strike {type} at {target} ({dist:0} m)");
        }

        /// <summary>The aircraft strikes. Returns false for a normal shell volley.</summary>
        private bool CallSpecial(StrikeType t, Vector3 target, Vector3 aimDir)
        {
            bool launched;
            if (t == StrikeType.A10GunRun) launched = A10.CallAt(target, aimDir);
            else if (t == StrikeType.BomberRaid) launched = BomberRaid.CallAt(target, aimDir, false);
            else return false;

            // _readyAt is extended only on launch: cooldown plus 30 s for the bomber raid and plus
            // 8 s for the A10. With a cooldown of 10 the bomber is blocked for 40 s from now.
            if (launched)
            {
                // The aircraft clear the guns for far longer than a shell volley does.
                _readyAt = Time.time + Mathf.Max(0f, Settings.For(t).Cooldown.Value)
                                     + (t == StrikeType.BomberRaid ? 30f : 8f);
            }
            // Reached for either aircraft type, so any true result means the call was taken,
            // launched or not.
            return true;
        }

        /// <summary>Menu button: call a strike right where you are facing, no laser.</summary>
        public void CallAhead(float metres)
        {
            // This path does not check _readyAt, Strike.AnyActive or the aiming state, so a call
            // here leaves any aim in progress running.
            var head = Player.Head;
            if (head == null) return;

            // With an aircraft selected, call it where you are facing, at least 60 m out.
            if (Settings.CurrentStrike == StrikeType.A10GunRun || Settings.CurrentStrike == StrikeType.BomberRaid)
            {
                // Facing is flattened to the horizontal. If the head points almost straight up or
                // down, world forward is used instead.
                Vector3 dir = head.forward; dir.y = 0;
                dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
                Vector3 tgt = head.position + dir * Mathf.Max(metres, 60f);
                // The ground probe starts 40 m above and reaches 80 m below the target point. It
                // uses its own layer mask, not AimMask.
                if (Physics.Raycast(tgt + Vector3.up * 40f, Vector3.down, out var groundHit, 120f, -257, QueryTriggerInteraction.Ignore)) tgt = groundHit.point;
                CallSpecial(Settings.CurrentStrike, tgt, dir);
                return;
            }

            // A client asks the host to run the strike.
            if (Net.InLobby && !Net.IsHost)
            {
                // Only this client branch checks NoRadio before calling.
                if (NoRadio()) return;
                Vector3 d = head.forward; d.y = 0;
                if (d.sqrMagnitude < 0.001f) d = Vector3.forward;
                d = d.normalized;
                Vector3 requestTarget = head.position + d * metres;
                // If nothing is under the point, the request keeps the target at head height.
                if (Physics.Raycast(requestTarget + Vector3.up * 30f, Vector3.down, out var requestHit, 80f, AimMask, QueryTriggerInteraction.Ignore)) requestTarget = requestHit.point;
                Net.RequestStrike(Settings.CurrentStrike, requestTarget, d);
                Notify("Fire mission sent", "Waiting on the host.", NotificationType.Information, 1.5f);
                return;
            }

            Vector3 facing = head.forward; facing.y = 0;
            if (facing.sqrMagnitude < 0.001f) facing = Vector3.forward;
            facing = facing.normalized;

            // The point is at head height, metres ahead on the flattened facing.
            Vector3 target = head.position + facing * metres;
            // Snap to whatever is under it so a wall does not eat the barrage.
            if (Physics.Raycast(target + Vector3.up * 30f, Vector3.down, out var hit, 80f, AimMask, QueryTriggerInteraction.Ignore))
                target = hit.point;

            var p = Settings.For(Settings.CurrentStrike);
            var strike = Strike.Call(Settings.CurrentStrike, target, facing, head.position);
            _readyAt = strike.EndTime + Mathf.Max(0f, p.Cooldown.Value);
            Notify("Shot, over", $"{StrikeProfile.For(Settings.CurrentStrike).Name} inbound {metres:0} m ahead.", NotificationType.Success, 2f);
        }

        private void Cancel(bool feedback)
        {
            _state = State.Idle;
            _laser.Hide();
            // Tick passes false when the mod is disabled, so that cancel makes no sound or popup.
            if (feedback)
            {
                // The controller is taken from _aimLeft, so the cancel sound plays on the hand
                // that was aiming.
                var c = _aimLeft ? Player.LeftController : Player.RightController;
                if (c != null) Sfx.RadioCancel(c.transform);
                Notify("Fire mission cancelled", "", NotificationType.Information, 1.2f);
            }
        }

        // ---------- helpers ----------

        /// <summary>Controller within the ear distance setting of the head.</summary>
        private static bool NearEar(Transform controller)
        {
            var head = Player.Head;
            // Returns false without a head. The comparison is strict, so a distance exactly equal
            // to the setting is not near.
            return head != null && Vector3.Distance(controller.position, head.position) < Settings.EarDistance.Value;
        }

        /// <summary>
        /// Controller forward, tilted about the controller's own right axis by the
        /// aim pitch setting.
        /// </summary>
        private static Vector3 AimDirection(Transform controller)
        {
            float pitch = Settings.AimPitch.Value;
            // Zero pitch skips the rotation. Otherwise a positive setting turns the aim upward,
            // away from the controller's forward.
            if (pitch == 0f) return controller.forward;
            return Quaternion.AngleAxis(-pitch, controller.right) * controller.forward;
        }

        private static void Buzz(BaseController c, float amp)
        {
            try
            {
                // The second argument grows with amp: 0.2 gives 0.1 and 0.5 gives 0.13. Any
                // exception from the controller is swallowed.
                if (c != null)
                    c.HapticAction(0f, 0.08f + amp * 0.1f, 160f, amp);
            }
            catch { }
        }

        /// <summary>True, once the player is told, when the host hasn't given them the radio.</summary>
        internal static bool NoRadio()
        {
            if (Net.AllowedByHost) return false;
            // Sent without force, so this message too is suppressed when popups are not allowed.
            Notify("No radio", "The host hasn't given you the radio. Ask them, or host your own server.", NotificationType.Warning, 2.5f);
            return true;
        }

        internal static void Notify(string title, string msg, NotificationType type, float duration)
        {
            // Defaults to not forced, which makes the popup depend on Net.PopupsAllowed.
            Notify(title, msg, type, duration, false);
        }

        /// <summary>
        /// bad true maps to a Warning; false maps to Information.
        /// </summary>
        internal static void Notify(string title, string message, bool bad, float seconds) => Notify(title, message, bad ? NotificationType.Warning : NotificationType.Information, seconds);

        internal static void Notify(string title, string msg, NotificationType type,
                                    float duration, bool force)
        {
            // force is the only way past the popup setting.
            if (!force && !Net.PopupsAllowed) return;
            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText(title),
                    Message = new NotificationText(msg),
                    ShowTitleOnPopup = true,
                    PopupLength = duration,
                    Type = type
                });
            }
            catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Notification failed: " + e.Message); }
        }

        /// <summary>Press / hold / release for one hand.</summary>
        private sealed class HandInput
        {
            public bool Held;
            public bool Pressed;
            /// <summary>
            /// Uses hysteresis: a press starts above 0.75 and is held until the axis falls to 0.35
            /// or lower. Readings of 0.8, 0.5 and 0.3 give Pressed true, then false while still
            /// held, then a release. Pressed is true for one Update only.
            /// </summary>
            public void Update(float axis)
            {
                bool down = Held ? axis > 0.35f : axis > 0.75f;
                Pressed = down && !Held;
                Held = down;
            }
        }
    }
}
