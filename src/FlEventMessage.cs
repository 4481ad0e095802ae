/*
 * Sends a small event (a kind byte, two vectors and a float) between players and passes each
 * accepted one to NetEvents.Receive along with its sender. Received events are dropped when they
 * come from the local player or when either vector fails DroneStateMessage.Ok.
 */
using LabFusion.Network;
using LabFusion.SDK.Modules;
using LabFusion.Network.Serialization;
using UnityEngine;

namespace RadioStrike;

public class FlEventData : INetSerializable
{
    public byte Kind;
    public Vector3 A, B;
    public float F;
    /// <summary>
    /// The same call both writes and reads, so the field order here is the wire format and must
    /// match on both ends.
    /// </summary>
    public void Serialize(INetSerializer serializer)
    { serializer.SerializeValue(ref Kind); serializer.SerializeValue(ref A); serializer.SerializeValue(ref B); serializer.SerializeValue(ref F); }
}

public class FlEventMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Skips messages that have no sender and messages that the local player sent.
        if (received.Sender is { } sender && sender != FusionSync.LocalId)
        {
            var d = received.ReadData<FlEventData>();
            if (d != null && DroneStateMessage.Ok(d.A) && DroneStateMessage.Ok(d.B))
                NetEvents.Receive(sender, d.Kind, d.A, d.B, d.F);
        }
    }
}
