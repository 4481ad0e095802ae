using BoneLib;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace RadioStrike;

public class DroneHitData : INetSerializable
{
    public int Id;
    public byte Part;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Id);
        serializer.SerializeValue(ref Part);
    }
}

/// <summary>Client → host: a player hit a drone. Only the host applies it.</summary>
public class DroneHitMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Clients ignore hits; the sender's id goes along so the host knows who hit.
        if (!NetworkInfo.IsHost || !received.Sender.HasValue) return;
        var d = received.ReadData<DroneHitData>();
        // Only parts 0 to 3 are accepted.
        if (d == null || d.Part > 3) return;
        Drone.ReceiveHit(received.Sender.Value, d.Id, d.Part);
    }
}
