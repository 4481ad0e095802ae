/*
 * Carries the host's refusal reason over the network. DenyData serializes a single string.
 * DenyMessage reads it only from sender id 0 and passes the reason to Net.ReceiveDeny.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace RadioStrike
{
    /// <summary>
    /// Why the host refused us.
    /// </summary>
    public class DenyData : INetSerializable
    {
        public string Reason = "";

        public void Serialize(INetSerializer serializer)
        {
            // One call serves both directions, since the ref lets the serializer fill Reason when
            // reading.
            serializer.SerializeValue(ref Reason);
        }
    }

    public class DenyMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Only the host (id 0) may refuse us.
            if (!received.Sender.HasValue || received.Sender.Value != 0) return;

            var data = received.ReadData<DenyData>();
            // When the read returns null, nothing is reported.
            if (data != null) Net.ReceiveDeny(data.Reason);
        }
    }
}
