using UnityEngine;
using MelonLoader;
using LabFusion;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Circuits;
using Circuits = Il2CppSLZ.Marrow.Circuits;

namespace RadioStrike
{
    public class NvgStateData : INetSerializable
    {
        public bool On;
        /// <summary>
        /// The same call writes when sending and reads when receiving.
        /// </summary>
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref On);
    }

    public class NvgStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Messages without a sender, or echoed back from the local player, are dropped so only
            // remote players' night vision state reaches the strobe display.
            if (!received.Sender.HasValue || received.Sender.Value == FusionSync.LocalId) return;
            var data = received.ReadData<NvgStateData>();
            if (data == null) return;
            IrStrobe.Receive(received.Sender.Value, data.On);
        }
    }
}
