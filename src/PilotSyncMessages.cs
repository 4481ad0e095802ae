/*
 * Defines the LabFusion messages for the FPV pilot: three payload classes plus a blast request,
 * and handlers that check each message before passing it to FpvPilot. Each Serialize both reads
 * and writes through the same calls, so the order of those calls is the wire layout on every peer.
 * The state and event handlers ignore messages sent by the local player. The hit handler accepts
 * only hits addressed to the local id, and the boom handler acts only on the host. Vector fields
 * are checked with DroneStateMessage.Ok before use.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>The pilot's position, velocity and rotation, sent by its owner.</summary>
    public class PilotStateData : INetSerializable
    {
        public int Serial;
        public Vector3 Pos;
        public Vector3 Vel;
        public Vector3 Euler;
        public bool Falling;

        /// <summary>
        /// Serial, Pos, Vel, Euler, Falling: adding or reordering fields changes the wire layout.
        /// </summary>
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Serial);
            serializer.SerializeValue(ref Pos);
            serializer.SerializeValue(ref Vel);
            serializer.SerializeValue(ref Euler);
            serializer.SerializeValue(ref Falling);
        }
    }

    /// <summary>One-shot pilot events.</summary>
    public class PilotEventData : INetSerializable
    {
        public int Serial;
        /// <summary>Event kind, 0..3.</summary>
        public byte Kind;
        /// <summary>
        /// Checked with DroneStateMessage.Ok by the receiving handler.
        /// </summary>
        public Vector3 Pos;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Serial);
            serializer.SerializeValue(ref Kind);
            serializer.SerializeValue(ref Pos);
        }
    }

    /// <summary>Tells the pilot's owner that one of its parts (0 to 3) was hit.</summary>
    public class PilotHitData : INetSerializable
    {
        /// <summary>
        /// The player id of the pilot's owner, compared with FusionSync.LocalId on receipt.
        /// </summary>
        public byte Owner;
        public int Serial;
        public byte Part;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Owner);
            serializer.SerializeValue(ref Serial);
            serializer.SerializeValue(ref Part);
        }
    }
    public class PilotHitMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // A message without a sender is dropped, because the sender id is passed on.
            if (!received.Sender.HasValue) return;
            var d = received.ReadData<PilotHitData>();
            // Parts above 3 are dropped, so a malformed message cannot reach ReceiveHit.
            if (d == null || d.Part > 3 || d.Owner != FusionSync.LocalId) return;
            FpvPilot.ReceiveHit(received.Sender.Value, d.Serial, d.Part);
        }
    }

    /// <summary>Asks the host to set off a blast at <see cref="Pos"/>.</summary>
    public class PilotBoomData : INetSerializable
    {
        public Vector3 Pos;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Pos);
    }
    public class PilotBoomMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Only the host acts on a blast request. Other peers drop it.
            if (!NetworkInfo.IsHost || !received.Sender.HasValue) return;
            var d = received.ReadData<PilotBoomData>();
            if (d != null && DroneStateMessage.Ok(d.Pos)) FpvPilot.ReceiveBoom(received.Sender.Value, d.Pos);
        }
    }

    public class PilotStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Ignores this player's own state.
            if (!received.Sender.HasValue || received.Sender.Value == FusionSync.LocalId) return;
            var d = received.ReadData<PilotStateData>();
            if (d == null || !DroneStateMessage.Ok(d.Pos) || !DroneStateMessage.Ok(d.Vel) || !DroneStateMessage.Ok(d.Euler)) return;
            // Velocity keeps its direction but is capped at 90. A length of 120 becomes 90.
            FpvPilot.ReceiveState(received.Sender.Value, d.Serial, d.Pos, Vector3.ClampMagnitude(d.Vel, 90f), d.Euler, d.Falling);
        }
    }
    public class PilotEventMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            if (!received.Sender.HasValue || received.Sender.Value == FusionSync.LocalId) return;
            var d = received.ReadData<PilotEventData>();
            // Kinds above 3 are dropped, like hit parts above 3.
            if (d == null || d.Kind > 3 || !DroneStateMessage.Ok(d.Pos)) return;
            FpvPilot.ReceiveEvent(received.Sender.Value, d.Serial, d.Kind, d.Pos);
        }
    }
}
