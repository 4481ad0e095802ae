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

    internal static class FusionSync
    {
        public static void Init(HarmonyLib.Harmony h) => throw new System.NotImplementedException("issue 3");
        public static bool InLobby => throw new System.NotImplementedException("issue 3");
        public static bool IsHost => throw new System.NotImplementedException("issue 3");
        public static byte LocalId => throw new System.NotImplementedException("issue 3");
        public static bool Spawn(string barcode, Vector3 pos) => throw new System.NotImplementedException("issue 3");
        public static void Send(StrikePlan plan) => throw new System.NotImplementedException("issue 3");
        public static System.Collections.Generic.List<(byte id, string platform)> OtherPlayers() => throw new System.NotImplementedException("issue 3");
        public static string PlayerName(byte id) => throw new System.NotImplementedException("issue 3");
        public static bool TryGetHead(byte id, out Vector3 pos) => throw new System.NotImplementedException("issue 3");
        public static bool TryGetHeadTransform(byte id, out Transform t) => throw new System.NotImplementedException("issue 3");
        public static void SendRules(byte[] ids, bool hidePopups, bool pilots) => throw new System.NotImplementedException("issue 3");
        public static void SendDeny(byte id, string why) => throw new System.NotImplementedException("issue 3");
        public static void SendRequest(StrikeType t, Vector3 target, Vector3 aim) => throw new System.NotImplementedException("issue 3");
        public static void SendEvent(byte kind, Vector3 a, Vector3 b, float f, bool reliable) => throw new System.NotImplementedException("issue 3");
        public static void SendNvg(bool on) => throw new System.NotImplementedException("issue 3");
        public static void SendDroneState(int id, Vector3 p, Vector3 v, bool down) => throw new System.NotImplementedException("issue 3");
        public static void SendDroneEvent(int id, byte kind, Vector3 p) => throw new System.NotImplementedException("issue 3");
        public static void SendDroneHit(int id, byte part) => throw new System.NotImplementedException("issue 3");
        public static void SendPilotState(int serial, Vector3 p, Vector3 v, Vector3 euler, bool falling) => throw new System.NotImplementedException("issue 3");
        public static void SendPilotEvent(int serial, byte kind, Vector3 p) => throw new System.NotImplementedException("issue 3");
        public static void SendPilotHit(byte owner, int serial, byte part) => throw new System.NotImplementedException("issue 3");
        public static void SendPilotBoom(Vector3 p) => throw new System.NotImplementedException("issue 3");
    }
}
