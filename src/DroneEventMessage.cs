/*
 * Carries a drone event (id, kind byte, position) across the lobby and, on receipt, passes it to
 * Drone.ReceiveEvent only when it came from sender 0, its kind is at most 4 and its position
 * passes DroneStateMessage.Ok.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace RadioStrike;

public class DroneEventData : INetSerializable
{
    public int Id;
    public byte Kind;
    public Vector3 Pos;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Id);
        serializer.SerializeValue(ref Kind);
        serializer.SerializeValue(ref Pos);
    }
}

public class DroneEventMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        if (!received.Sender.HasValue || received.Sender.Value != 0) return;
        var d = received.ReadData<DroneEventData>();
        if (d == null || d.Kind > 4 || !DroneStateMessage.Ok(d.Pos)) return;
        Drone.ReceiveEvent(d.Id, d.Kind, d.Pos);
    }
}
