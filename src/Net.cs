/*
 * Connects the strike system to an optional lobby layer. Every call first checks whether the lobby
 * mod was found at Init, then goes through a non-inlined wrapper into FusionSync, and uses a local
 * default when that mod is absent or the call throws. Network callbacks only add to thread-safe
 * queues of requests, incoming plans and notices, and Tick empties them on the main thread, so
 * nothing received takes effect until Tick runs. As host, Tick also rebroadcasts the allow list
 * and settings, and checks each player's strike or supply request against the rate limit,
 * permission, cooldown, strikes in the air and range before calling it in. As a player in another
 * lobby, the host's rules arrive as flags, and any change is turned into an on-screen notice.
 */
using System.Collections.Concurrent;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using BoneLib.Notifications;

namespace RadioStrike
{
    // Optional multiplayer through LabFusion (not a hard dependency). When Fusion is
    // installed, the host's strikes are sent to the whole lobby and other players' strike
    // requests are checked by the host. LabFusion is only touched from FusionSync through
    // non-inlined wrappers, so this mod still works without it.
    internal static class Net
    {
        // Strike requests handled on the main thread. One second between requests per player.
        private struct Request { public byte Sender; public byte Type; public Vector3 Target; public Vector3 Aim; }
        /// <summary>
        /// Filled by ReceiveRequest from network callbacks and emptied by Tick, so HandleRequest
        /// runs on the main thread, where Time.time and game objects can be used.
        /// </summary>
        private static readonly ConcurrentQueue<Request> Requests = new();
        /// <summary>
        /// Time.time of each sender's last request that passed the one-second check, read and
        /// written only in HandleRequest. TickRules clears it on leaving a lobby.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<byte, float> LastRequest = new();

        // Request type used by players asking the host for a supply drop.
        private const byte SupplyRequest = 200;

        /// <summary>
        /// Set only in Init. Public members test it before anything else, so no FusionSync code is
        /// reached when the lobby mod is not loaded.
        /// </summary>
        private static bool _fusion;
        /// <summary>
        /// These flags are written from network callbacks and read on the main thread, hence
        /// volatile. TickRules resets all three to false whenever this machine is not in a lobby.
        /// </summary>
        private static volatile bool _allowedByHost;
        private static volatile bool _hostAllowsPilots;
        private static volatile bool _hostHidesPopups;

        // The host's per-player overrides of who may call in, keyed by platform id. Everyone
        // else follows AllowPlayers. Players get the allowed list with the host's popup and
        // pilot settings.
        private static readonly System.Collections.Generic.Dictionary<string, bool> Overrides = new();

        // A player may call again once their strike is over plus the type's cooldown.
        private static readonly System.Collections.Generic.Dictionary<byte, float> ReadyAt = new();
        private const int MaxStrikesInAir = 4; // then turn players away, not queue unlimited

        /// <summary>
        /// Lobby plans are applied solo or as host. In someone else's lobby they are applied only
        /// if the local InOtherLobbies setting is on.
        /// </summary>
        public static bool ExtrasAllowed => Settings.InOtherLobbies.Value || !InLobby || IsHost;

        public static bool InLobby
        {
            get
            {
                if (!_fusion) return false;
                // Any exception counts as not being in a lobby, so a failure behaves like solo
                // play.
                try { return LobbyFusion(); } catch { return false; }
            }
        }

        public static bool IsHost
        {
            get
            {
                // Solo or on error this reads as host, so a lone player takes the host-only paths
                // locally.
                if (!_fusion) return true;
                try { return HostFusion(); } catch { return true; }
            }
        }

        /// <summary>
        /// As a member of another lobby, only the host's last broadcast pilot flag decides. Solo or
        /// hosting gives true.
        /// </summary>
        public static bool PilotsAllowed => !InLobby || IsHost || _hostAllowsPilots;
        /// <summary>
        /// The local ShowPopups setting must be on in every case. The host's hide flag can only
        /// suppress popups while this machine is a non-host member.
        /// </summary>
        public static bool PopupsAllowed => Settings.ShowPopups.Value && (!_hostHidesPopups || !InLobby || IsHost);
        /// <summary>
        /// A non-host needs both the host's grant and their own InOtherLobbies opt-in. For example,
        /// being granted with InOtherLobbies off gives false.
        /// </summary>
        public static bool AllowedByHost => !InLobby || IsHost || (_allowedByHost && Settings.InOtherLobbies.Value);

        public static void Init(Harmony harmony)
        {
            try
            {
                // Detection is by registered mod name only. If anything below throws, _fusion is
                // reset to false so later calls stay local.
                _fusion = MelonBase.RegisteredMelons.Any(m => m.Info != null && m.Info.Name == "LabFusion");
                if (!_fusion) { Main.Log.Msg("Fusion not found: strikes are local only."); return; }
                InitFusion(harmony);
                Main.Log.Msg("Fusion found: the lobby host's strikes reach everyone, even players without this mod.");
            }
            catch (System.Exception e)
            {
                _fusion = false;
                Main.Log.Warning("Fusion support failed to start (strikes stay local): " + e.Message);
            }
        }

        /// <summary>
        /// NoInlining keeps each FusionSync reference in its own method. The lobby mod's types are
        /// then only resolved when a wrapper actually runs, and wrappers are only reached after
        /// _fusion is set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InitFusion(Harmony harmony) => FusionSync.Init(harmony);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool LobbyFusion() => FusionSync.InLobby;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HostFusion() => FusionSync.IsHost;

        /// <summary>
        /// Returns false when solo. On an exception it logs a warning and also returns false.
        /// </summary>
        public static bool SpawnForLobby(string barcode, Vector3 pos)
        {
            if (!_fusion) return false;
            try { return SpawnFusion(barcode, pos); }
            catch (System.Exception e) { Main.Log.Warning("Could not spawn explosion for the lobby: " + e.Message); return false; }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool SpawnFusion(string barcode, Vector3 pos) => FusionSync.Spawn(barcode, pos);

        /// <summary>
        /// Broadcasts a plan this machine has already decided on. Errors are logged, not thrown.
        /// </summary>
        public static void Send(StrikePlan plan)
        {
            if (!_fusion) return;
            try { SendFusion(plan); }
            catch (System.Exception e) { Main.Log.Warning("Could not send strike to lobby: " + e.Message); }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SendFusion(StrikePlan plan) => FusionSync.Send(plan);

        /// <summary>
        /// Can be called from a network callback, so the plan is only queued here and run by Tick.
        /// Null plans are dropped.
        /// </summary>
        public static void Receive(StrikePlan plan)
        {
            if (plan != null) Incoming.Enqueue(plan);
        }

        /// <summary>
        /// Solo play and sender 0 pass. For any other sender, the host uses its own AllowPilots
        /// setting and a player uses the host's broadcast flag.
        /// </summary>
        public static bool PilotAllowedFor(byte sender)
        {
            if (InLobby && sender != 0)
                return IsHost ? Settings.AllowPilots.Value : _hostAllowsPilots;
            return true;
        }

        /// <summary>
        /// A notice is queued only when the value changes while this machine is a non-host member,
        /// so repeated rule broadcasts stay silent. The leading + or - picks the popup style in
        /// Tick.
        /// </summary>
        public static void SetHostAllowsPilots(bool allowed)
        {
            if (allowed != _hostAllowsPilots && InLobby && !IsHost)
                Notices.Enqueue(allowed ? "+The host lets you fly FPV drones in this lobby." : "-The host turned off FPV drones for players.");
            _hostAllowsPilots = allowed;
        }

        public static void MarkRulesDirty() { _rulesDirty = true; }

        public static void SetHostHidesPopups(bool hide) { _hostHidesPopups = hide; }

        /// <summary>
        /// Same rule as SetHostAllowsPilots: a notice appears only on an actual change while this
        /// machine is a non-host member.
        /// </summary>
        public static void SetAllowedByHost(bool allowed)
        {
            if (allowed != _allowedByHost && InLobby && !IsHost)
                Notices.Enqueue(allowed ? "+The host gave you the radio. Hand to your ear + trigger to call strikes." : "-The host took the radio away.");
            _allowedByHost = allowed;
        }

        /// <summary>
        /// Empty reasons are ignored. The - prefix makes Tick show it as a Negative warning.
        /// </summary>
        public static void ReceiveDeny(string reason)
        {
            if (!string.IsNullOrEmpty(reason)) Notices.Enqueue("-" + reason);
        }

        public static void RulesChanged() { _rulesDirty = true; }

        /// <summary>
        /// Queued as received. Sender, type and both vectors are only checked later, in
        /// HandleRequest.
        /// </summary>
        public static void ReceiveRequest(byte sender, byte type, Vector3 target, Vector3 aim)
        {
            Requests.Enqueue(new Request { Sender = sender, Type = type, Target = target, Aim = aim });
        }

        public static bool IsAllowed(string platform)
        {
            // A player with no override, or with a null platform id, falls back to the
            // AllowPlayers setting.
            if (platform == null || !Overrides.TryGetValue(platform, out bool allowed)) return Settings.AllowPlayers.Value;
            return allowed;
        }

        public static void SetAllowed(string platform, bool allowed)
        {
            if (platform == null) return;
            Overrides[platform] = allowed;
            // Marking the rules dirty makes the next TickRules broadcast the new allow list at
            // once instead of up to 5 s later.
            _rulesDirty = true;
        }

        public static System.Collections.Generic.List<(byte id, string platform, string name)> Players()
        {
            var list = new System.Collections.Generic.List<(byte id, string platform, string name)>();
            // Empty when not in a lobby. If a lookup throws, the players gathered before the error
            // are returned.
            if (!InLobby) return list;
            try
            {
                foreach (var p in OthersFusion())
                    list.Add((p.id, p.platform, NameFusion(p.id)));
            }
            catch { }
            return list;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static System.Collections.Generic.List<(byte id, string platform)> OthersFusion() => FusionSync.OtherPlayers();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string NameFusion(byte id) => FusionSync.PlayerName(id);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HeadFusion(byte id, out Vector3 pos) => FusionSync.TryGetHead(id, out pos);
        /// <summary>
        /// One broadcast carries the allowed ids together with the host's popup-hiding and pilot
        /// settings.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RulesFusion(byte[] ids) => FusionSync.SendRules(ids, Settings.HidePopupsForPlayers.Value, Settings.AllowPilots.Value);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DenyFusion(byte id, string why) => FusionSync.SendDeny(id, why);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RequestFusion(StrikeType t, Vector3 target, Vector3 aim) => FusionSync.SendRequest(t, target, aim);

        /// <summary>
        /// Reports a player's head position, which HandleRequest uses for range checks. Returns
        /// false when solo, leaving pos at zero.
        /// </summary>
        public static bool TryGetHead(byte id, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (!_fusion || !InLobby) return false;
            try { return HeadFusion(id, out pos); } catch { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HeadTFusion(byte id, out Transform t) => FusionSync.TryGetHeadTransform(id, out t);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void NvgFusionSend(bool on) => FusionSync.SendNvg(on);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static byte LocalIdFusion() => FusionSync.LocalId;

        /// <summary>
        /// 0 when solo or on error, the id that PilotAllowedFor lets through without a check.
        /// </summary>
        public static byte LocalId
        {
            get
            {
                if (!_fusion) return 0;
                try { return LocalIdFusion(); } catch { return 0; }
            }
        }

        public static bool TryGetHeadTransform(byte id, out Transform t)
        {
            t = null;
            if (!_fusion || !InLobby) return false;
            try { return HeadTFusion(id, out t); } catch { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void EventFusion(byte kind, Vector3 a, Vector3 b, float f, bool reliable) => FusionSync.SendEvent(kind, a, b, f, reliable);

        /// <summary>
        /// Like the other Send methods below: does nothing when solo, and exceptions are swallowed
        /// without logging.
        /// </summary>
        public static void SendEvent(byte kind, Vector3 a, Vector3 b, float f, bool reliable)
        {
            if (!_fusion) return;
            try { EventFusion(kind, a, b, f, reliable); } catch { }
        }

        public static void SendNvg(bool on)
        {
            if (!_fusion) return;
            try { NvgFusionSend(on); } catch { }
        }

        /// <summary>
        /// Falls back to "Player " plus the id, for example "Player 3".
        /// </summary>
        public static string PlayerName(byte id)
        {
            if (!_fusion) return "Player " + id;
            try { return NameFusion(id); } catch { return "Player " + id; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DroneStateFusion(int id, Vector3 p, Vector3 v, bool down) => FusionSync.SendDroneState(id, p, v, down);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DroneEventFusion(int id, byte kind, Vector3 p) => FusionSync.SendDroneEvent(id, kind, p);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DroneHitFusion(int id, byte part) => FusionSync.SendDroneHit(id, part);

        public static void SendDroneState(int id, Vector3 p, Vector3 v, bool down)
        {
            if (!_fusion) return;
            try { DroneStateFusion(id, p, v, down); } catch { }
        }

        public static void SendDroneEvent(int id, byte kind, Vector3 p)
        {
            if (!_fusion) return;
            try { DroneEventFusion(id, kind, p); } catch { }
        }

        public static void SendDroneHit(int id, byte part)
        {
            if (!_fusion) return;
            try { DroneHitFusion(id, part); } catch { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PilotStateFusion(int serial, Vector3 p, Vector3 v, Vector3 e, bool falling) => FusionSync.SendPilotState(serial, p, v, e, falling);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PilotEventFusion(int serial, byte kind, Vector3 p) => FusionSync.SendPilotEvent(serial, kind, p);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PilotHitFusion(byte owner, int serial, byte part) => FusionSync.SendPilotHit(owner, serial, part);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PilotBoomFusion(Vector3 p) => FusionSync.SendPilotBoom(p);

        public static void SendPilotState(int serial, Vector3 p, Vector3 v, Vector3 euler, bool falling)
        {
            if (!_fusion) return;
            try { PilotStateFusion(serial, p, v, euler, falling); } catch { }
        }

        public static void SendPilotEvent(int serial, byte kind, Vector3 p)
        {
            if (!_fusion) return;
            try { PilotEventFusion(serial, kind, p); } catch { }
        }

        public static void SendPilotHit(byte owner, int serial, byte part)
        {
            if (!_fusion) return;
            try { PilotHitFusion(owner, serial, part); } catch { }
        }

        public static void SendPilotBoom(Vector3 p)
        {
            if (!_fusion) return;
            try { PilotBoomFusion(p); } catch { }
        }

        /// <summary>
        /// Only a non-host member sends this. Byte 200 travels in the strike type slot with the
        /// target repeated as aim, and HandleRequest catches it before the StrikeType check.
        /// </summary>
        public static void RequestSupply(Vector3 target)
        {
            if (InLobby && !IsHost) RequestFusion((StrikeType)SupplyRequest, target, target);
        }

        /// <summary>
        /// The host checks the request in HandleRequest, then either runs the strike or answers
        /// with a denial.
        /// </summary>
        public static void RequestStrike(StrikeType type, Vector3 target, Vector3 aim)
        {
            if (!_fusion) return;
            try { RequestFusion(type, target, aim); }
            catch (System.Exception e) { Main.Log.Warning("Could not send strike request: " + e.Message); }
        }

        private static void Deny(byte id, string why)
        {
            // Shown to the requester as "Negative".
            try { DenyFusion(id, why); } catch { }
        }
        /// <summary>
        /// The host runs its checks in a fixed order: rate limit, lobby membership, then either the
        /// supply path or the strike path. The one-second window is recorded before any other
        /// check, so a refused request still starts it. Silent drops (rate limit, unknown sender,
        /// bad type, bad vectors) send no reply.
        /// </summary>
        private static void HandleRequest(Request r)
        {
            if (!InLobby || !IsHost) return; // the host's mod validates, then syncs
            float now = Time.time;
            // Example: requests at t=10.0 and t=10.6. The second is dropped without a reply and
            // does not move the stored time.
            if (LastRequest.TryGetValue(r.Sender, out float prev) && now - prev < 1f) return;
            LastRequest[r.Sender] = now;
            // Only people currently in this lobby may call things.
            string platform = null;
            foreach (var p in Players())
                if (p.id == r.Sender) { platform = p.platform; break; }
            // Finding the platform id here also gives the key for the per-player override check
            // below.
            if (platform == null) return; // unknown or stale id
            // Supply requests skip the enabled, permission, cooldown and range checks below.
            // SupplyDrop.HostRequest returns refusal text, which is sent back as a denial, or
            // null.
            if (r.Type == SupplyRequest)
            {
                // A bad target is dropped silently, before the requester's position is looked up.
                if (!Finite(r.Target)) return;
                if (!HeadFusion(r.Sender, out Vector3 hp)) { Deny(r.Sender, "The host can't find you on the map."); return; }
                var why = SupplyDrop.HostRequest(r.Sender, r.Target, hp, NameFusion(r.Sender));
                if (why != null) Deny(r.Sender, why);
                return;
            }
            // From here on each refusal is sent back through Deny, except the malformed-input drop
            // below.
            if (!Settings.Enabled.Value) { Deny(r.Sender, "The host has the radio turned off."); return; }
            if (!IsAllowed(platform)) { Deny(r.Sender, "The host hasn't given you the radio."); return; }
            // Checked before the cast below, so an arbitrary byte never becomes an undefined
            // StrikeType.
            if (!System.Enum.IsDefined(typeof(StrikeType), (int)r.Type) || !Finite(r.Target) || !Finite(r.Aim)) return;
            var t = (StrikeType)r.Type;
            var set = Settings.For(t);
            // Example: ReadyAt 42.3 and now 40.0 give "Try again in 3s", because 2.3 rounds up.
            if (ReadyAt.TryGetValue(r.Sender, out float again) && now < again) { Deny(r.Sender, $"Guns are busy. Try again in {Mathf.CeilToInt(again - now)}s."); return; }
            // Counts every active strike, the host's own included, not only this sender's.
            if (Strike.ActiveCount >= MaxStrikesInAir) { Deny(r.Sender, "Too many strikes in the air. Wait a moment."); return; }
            if (!HeadFusion(r.Sender, out Vector3 start)) { Deny(r.Sender, "The host can't find you on the map."); return; }
            // Range is measured from the requester's head, not the host's. For example, 180 m
            // against a MaxRange of 150 is refused as "Out of range: 180 m".
            float d = Vector3.Distance(start, r.Target);
            if (d > set.MaxRange.Value) { Deny(r.Sender, $"Out of range: {d:0} m. Max is {set.MaxRange.Value:0} m."); return; }
            if (d < set.MinRange.Value) { Deny(r.Sender, $"Too close: {d:0} m. Minimum is {set.MinRange.Value:0} m."); return; }
            var s = Strike.CallFor(t, r.Target, r.Aim, start);
            // The cooldown starts when this strike ends. For example, EndTime 60 and cooldown 30
            // give ReadyAt 90, and a negative cooldown counts as 0.
            ReadyAt[r.Sender] = s.EndTime + Mathf.Max(0f, set.Cooldown.Value);
            Radio.Notify("Fire mission", NameFusion(r.Sender) + " called in " + StrikeProfile.For(t).Name + ".", NotificationType.Information, 2f);
        }
        /// <summary>
        /// Rejects NaN and any coordinate whose magnitude is 1e5 or more. Infinities fail the
        /// magnitude test too.
        /// </summary>
        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            System.Math.Abs(v.x) < 1e5 && System.Math.Abs(v.y) < 1e5 && System.Math.Abs(v.z) < 1e5;

        /// <summary>
        /// Starts true so the first host tick broadcasts at once. SetAllowed, MarkRulesDirty and
        /// RulesChanged set it again, and so does leaving a lobby.
        /// </summary>
        private static volatile bool _rulesDirty = true;
        private static float _nextRules;
        /// <summary>
        /// Leaving a lobby forgets the host's grants and the per-sender timers, so the next lobby
        /// starts fresh. As host, the allow list is sent at once when dirty and otherwise every 5
        /// s, which also reaches players who joined since.
        /// </summary>
        private static void TickRules()
        {
            if (!InLobby) { _allowedByHost = false; _hostAllowsPilots = false; _hostHidesPopups = false; ReadyAt.Clear(); LastRequest.Clear(); _rulesDirty = true; return; }
            if (!IsHost) return;
            float now = Time.time;
            if (!_rulesDirty && now < _nextRules) return;
            _rulesDirty = false; _nextRules = now + 5f;
            var allowed = new System.Collections.Generic.List<byte>();
            foreach (var p in Players())
                if (IsAllowed(p.platform)) allowed.Add(p.id);
            try { RulesFusion(allowed.ToArray()); } catch { }
        }
        /// <summary>
        /// Must run on the main thread. Queued lobby plans are emptied even when the lobby mod is
        /// absent.
        /// </summary>
        public static void Tick()
        {
            if (_fusion)
            {
                try { TickRules(); } catch { }
                // Requests from other players; only the host acts on them.
                while (Requests.TryDequeue(out var r))
                    try { HandleRequest(r); } catch (System.Exception e) { Main.Log.Warning("Strike request failed: " + e.Message); }
                // Messages for this machine: denials and the host's rule changes.
                while (Notices.TryDequeue(out var why))
                {
                    // The first character only picks the style and is cut before display: "+"
                    // gives a Radio success popup, anything else a Negative warning.
                    bool granted = why.StartsWith("+");
                    Radio.Notify(granted ? "Radio" : "Negative", why.Substring(1), granted ? NotificationType.Success : NotificationType.Warning, 2.5f);
                }
            }
            StrikePlan plan;
            while (Incoming.TryDequeue(out plan))
            {
                try
                {
                    // Plans that arrive while the radio is off, or in another lobby without the
                    // opt-in, are still taken off the queue and dropped.
                    if (Settings.Enabled.Value && ExtrasAllowed)
                    {
                        Strike.Execute(plan, false);
                        if (Settings.DebugLogging.Value) Main.Log.Msg($"Lobby strike: {plan.Type} at {plan.Target}");
                    }
                }
                catch (System.Exception e) { Main.Log.Warning("Lobby strike failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Written by Receive from network callbacks and read only in Tick and Clear.
        /// </summary>
        private static readonly ConcurrentQueue<StrikePlan> Incoming = new();

        // Messages for this machine, starting with "+" when something was granted and "-"
        // when refused, e.g. "Out of range".
        private static readonly ConcurrentQueue<string> Notices = new();

        /// <summary>
        /// Drops only pending lobby strikes. Requests and notices stay queued.
        /// </summary>
        public static void Clear()
        {
            while (Incoming.TryDequeue(out _)) { }
        }
    }
}
