/*
 * Connects the game's features to LabFusion's networking. Init registers the module message
 * handlers and patches a postfix onto NetworkAssetSpawner.OnSpawned. After that, the static
 * members report lobby state, look up players and their heads, and wrap each outgoing payload in a
 * relay call on a fixed route. A route goes reliably to the host, reliably or unreliably to the
 * other clients, or reliably to one player id. Incoming night-vision state is read here and handed
 * to IrStrobe.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using MelonLoader;
using LabFusion;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Circuits;
using Circuits = Il2CppSLZ.Marrow.Circuits;

namespace RadioStrike
{
    /// <summary>
    /// Payload holding one flag. SerializeValue takes the field by ref, so the same method serves
    /// both writing and reading.
    /// </summary>
    public class NvgStateData : INetSerializable
    {
        public bool On;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref On);
    }

    public class NvgStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Drops messages that carry no sender and those that come back from the local player.
            // This keeps a client from applying its own state as if another player had sent it.
            if (!received.Sender.HasValue || received.Sender.Value == FusionSync.LocalId) return;
            var data = received.ReadData<NvgStateData>();
            // If the payload can't be read, nothing reaches IrStrobe.
            if (data == null) return;
            IrStrobe.Receive(received.Sender.Value, data.On);
        }
    }

    // The bridge between Net and LabFusion: the only class besides the message files that names Fusion's
    // types, reached from Net through non-inlined wrappers.
    internal static class FusionSync
    {
        /// <summary>
        /// Shared routes reused by the wrappers below. The unreliable one carries drone and pilot
        /// state, and events whose caller passes reliable as false.
        /// </summary>
        private static readonly MessageRoute ToHost = new(RelayType.ToServer, NetworkChannel.Reliable);
        private static readonly MessageRoute ToOthers = new(RelayType.ToOtherClients, NetworkChannel.Reliable);
        private static readonly MessageRoute ToOthersFast = new(RelayType.ToOtherClients, NetworkChannel.Unreliable);

        public static void Init(Harmony h)
        {
            // A message travels under its handler's place in this order, so it must never change.
            ModuleMessageManager.RegisterHandler<StrikeMessage>();
            ModuleMessageManager.RegisterHandler<StrikeRequestMessage>();
            ModuleMessageManager.RegisterHandler<DenyMessage>();
            ModuleMessageManager.RegisterHandler<RulesMessage>();
            ModuleMessageManager.RegisterHandler<FlEventMessage>();
            ModuleMessageManager.RegisterHandler<NvgStateMessage>();
            ModuleMessageManager.RegisterHandler<DroneStateMessage>();
            ModuleMessageManager.RegisterHandler<DroneEventMessage>();
            ModuleMessageManager.RegisterHandler<DroneHitMessage>();
            ModuleMessageManager.RegisterHandler<PilotStateMessage>();
            ModuleMessageManager.RegisterHandler<PilotEventMessage>();
            ModuleMessageManager.RegisterHandler<PilotHitMessage>();
            ModuleMessageManager.RegisterHandler<PilotBoomMessage>();
            // Harmony fills the postfix's barcode and go parameters by matching them by name to
            // OnSpawned's arguments, so Arrived must keep those names.
            h.Patch(AccessTools.Method(typeof(NetworkAssetSpawner), nameof(NetworkAssetSpawner.OnSpawned)),
                postfix: new HarmonyMethod(typeof(FusionSync), nameof(Arrived)));
        }

        // Runs on the main thread for each lobby spawn landing here, the host's own too, so that Effects
        // can match it to the explosion it waits for.
        private static void Arrived(string barcode, GameObject go) => Effects.OnNetArrived(barcode, go);

        public static bool InLobby => NetworkInfo.HasServer;
        public static bool IsHost => NetworkInfo.IsHost;
        /// <summary>
        /// Small byte id of the local player. OtherPlayers and NvgStateMessage compare incoming or
        /// listed ids against it.
        /// </summary>
        public static byte LocalId => PlayerIDManager.LocalSmallID;

        public static bool Spawn(string barcode, Vector3 pos) => NetworkAssetSpawner.Spawn(barcode, pos, Quaternion.identity);

        // The host already runs its own plan, so the plan goes to the others only.
        public static void Send(StrikePlan plan)
        {
            // Only a host inside a lobby sends anything here; on a client or offline this call
            // does nothing.
            if (InLobby && IsHost) MessageRelay.RelayModule<StrikeMessage, StrikeNetData>(StrikeNetData.From(plan), ToOthers);
        }

        public static List<(byte id, string platform)> OtherPlayers()
        {
            var list = new List<(byte id, string platform)>();
            // The local id is read once, so the loop filters against a single value.
            byte me = LocalId;
            foreach (var p in PlayerIDManager.PlayerIDs)
                if (p.SmallID != me) list.Add((p.SmallID, p.PlatformID.ToString()));
            return list;
        }

        public static string PlayerName(byte id)
        {
            // Find returns null when no player has this id, and the checks below fall through in
            // order. A missing or nameless player 7 becomes "Player 7", and a nickname wins over a
            // username.
            var p = PlayerIDManager.PlayerIDs.Find(x => x.SmallID == id);
            if (p != null && !string.IsNullOrEmpty(p.Nickname)) return p.Nickname;
            if (p != null && !string.IsNullOrEmpty(p.Username)) return p.Username;
            return "Player " + id;
        }

        public static bool TryGetHead(byte id, out Vector3 pos)
        {
            bool ok = TryGetHeadTransform(id, out Transform t);
            // On failure pos is Vector3.zero, which is also a real position, so callers must test
            // the return value.
            pos = ok ? t.position : Vector3.zero;
            return ok;
        }

        public static bool TryGetHeadTransform(byte id, out Transform t) => NetworkPlayerManager.TryGetHead(id, out t);

        /// <summary>
        /// Sends the allowed id list and both flags together to every other client.
        /// </summary>
        public static void SendRules(byte[] ids, bool hidePopups, bool pilots) =>
            MessageRelay.RelayModule<RulesMessage, RulesData>(new RulesData { Allowed = ids, HidePopups = hidePopups, Pilots = pilots }, ToOthers);

        public static void SendDeny(byte id, string why) =>
            MessageRelay.RelayModule<DenyMessage, DenyData>(new DenyData { Reason = why }, new MessageRoute(id, NetworkChannel.Reliable));

        // No check of the type here: 200 asks for a supply drop.
        public static void SendRequest(StrikeType t, Vector3 target, Vector3 aim) =>
            MessageRelay.RelayModule<StrikeRequestMessage, StrikeRequestData>(new StrikeRequestData { Type = (byte)t, Target = target, Aim = aim }, ToHost);

        /// <summary>
        /// The reliable flag picks the route, so one event kind can be sent either way depending on
        /// the caller.
        /// </summary>
        public static void SendEvent(byte kind, Vector3 a, Vector3 b, float f, bool reliable) =>
            MessageRelay.RelayModule<FlEventMessage, FlEventData>(new FlEventData { Kind = kind, A = a, B = b, F = f }, reliable ? ToOthers : ToOthersFast);

        public static void SendNvg(bool on) => MessageRelay.RelayModule<NvgStateMessage, NvgStateData>(new NvgStateData { On = on }, ToOthers);

        public static void SendDroneState(int id, Vector3 p, Vector3 v, bool down) =>
            MessageRelay.RelayModule<DroneStateMessage, DroneStateData>(new DroneStateData { Id = id, Pos = p, Vel = v, Down = down }, ToOthersFast);

        public static void SendDroneEvent(int id, byte kind, Vector3 p) =>
            MessageRelay.RelayModule<DroneEventMessage, DroneEventData>(new DroneEventData { Id = id, Kind = kind, Pos = p }, ToOthers);

        public static void SendDroneHit(int id, byte part) =>
            MessageRelay.RelayModule<DroneHitMessage, DroneHitData>(new DroneHitData { Id = id, Part = part }, ToHost);

        public static void SendPilotState(int serial, Vector3 p, Vector3 v, Vector3 euler, bool falling) =>
            MessageRelay.RelayModule<PilotStateMessage, PilotStateData>(new PilotStateData { Serial = serial, Pos = p, Vel = v, Euler = euler, Falling = falling }, ToOthersFast);

        public static void SendPilotEvent(int serial, byte kind, Vector3 p) =>
            MessageRelay.RelayModule<PilotEventMessage, PilotEventData>(new PilotEventData { Serial = serial, Kind = kind, Pos = p }, ToOthers);

        public static void SendPilotHit(byte owner, int serial, byte part) =>
            MessageRelay.RelayModule<PilotHitMessage, PilotHitData>(new PilotHitData { Owner = owner, Serial = serial, Part = part }, new MessageRoute(owner, NetworkChannel.Reliable));

        public static void SendPilotBoom(Vector3 p) => MessageRelay.RelayModule<PilotBoomMessage, PilotBoomData>(new PilotBoomData { Pos = p }, ToHost);
    }
}
