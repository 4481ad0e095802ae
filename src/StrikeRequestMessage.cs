/*
 * Carries a strike request (type byte, target point and aim vector) over the network. On the host,
 * the handler passes it with the sender's identity to Net.ReceiveRequest.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace RadioStrike;

public class StrikeRequestData : INetSerializable
{
    public byte Type;
    public Vector3 Target;
    public Vector3 Aim;

    /// <summary>
    /// One method both writes and reads, so Type, Target and Aim must stay in this order for both
    /// ends to agree.
    /// </summary>
    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Type);
        serializer.SerializeValue(ref Target);
        serializer.SerializeValue(ref Aim);
    }
}

public class StrikeRequestMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Only the host acts on requests, and a message with no known sender is dropped before its
        // payload is read.
        if (!NetworkInfo.IsHost) return;
        if (!received.Sender.HasValue) return;

        var data = received.ReadData<StrikeRequestData>();
        if (data == null) return;

        Net.ReceiveRequest(received.Sender.Value, data.Type, data.Target, data.Aim);
    }
}
