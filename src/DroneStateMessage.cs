/*
 * Serializes a drone's id, position, velocity and down flag, and on receipt forwards them to
 * Drone.ReceiveState after dropping messages from any sender but id 0 and any position or velocity
 * holding NaN or a component of magnitude 100000 or more.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace RadioStrike;

public class DroneStateData : INetSerializable
{
    public int Id;
    public Vector3 Pos;
    public Vector3 Vel;
    public bool Down;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Id);
        serializer.SerializeValue(ref Pos);
        serializer.SerializeValue(ref Vel);
        serializer.SerializeValue(ref Down);
    }
}

/// <summary>Host → everyone: where a lobby drone is, its velocity and whether it's down.</summary>
public class DroneStateMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        if (!received.Sender.HasValue || received.Sender.Value != 0) return;
        var d = received.ReadData<DroneStateData>();
        if (d == null || !Ok(d.Pos) || !Ok(d.Vel)) return;
        // Velocity is clamped to length 80, so a received (0, 0, 200) arrives as (0, 0, 80).
        Drone.ReceiveState(d.Id, d.Pos, Vector3.ClampMagnitude(d.Vel, 80f), d.Down);
    }

    /// <summary>
    /// Infinities fail too, because their absolute value is never below 100000.
    /// </summary>
    internal static bool Ok(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
        && Mathf.Abs(v.x) < 100000f && Mathf.Abs(v.y) < 100000f && Mathf.Abs(v.z) < 100000f;
}
