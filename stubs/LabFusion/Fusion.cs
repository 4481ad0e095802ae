// Stand-in for LabFusion: handlers, received messages and the network state the mod's message files use
// (the lobby itself comes later).
using LabFusion.Network.Serialization;
using MelonLoader;

namespace LabFusion
{
    public class FusionMod : MelonMod { }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        private static volatile bool _isHost;

        public static bool IsHost { get => _isHost; set => _isHost = value; }
    }

    public sealed class ReceivedMessage
    {
        public ReceivedMessage(byte? sender, byte[] bytes)
        {
            Sender = sender;
            Bytes = bytes;
        }

        public byte? Sender { get; }
        public byte[] Bytes { get; }

        public static ReceivedMessage Of(byte? sender, INetSerializable data) => new ReceivedMessage(sender, NetWriter.Write(data));

        public T ReadData<T>() where T : INetSerializable, new()
        {
            if (Bytes == null) return default;
            var data = new T();
            data.Serialize(new NetReader(Bytes));
            return data;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected virtual void OnHandleMessage(Network.ReceivedMessage received) { }

        public void Handle(Network.ReceivedMessage received) => OnHandleMessage(received);
    }
}

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        public byte SmallID;
        public ulong PlatformID;
        public string Username, Nickname;
    }
}

namespace LabFusion.Utilities
{
    public static class FusionLogger
    {
        public static void Log(string text) => MelonLogger.Print("LabFusion", null, text);
        public static void Warn(string text) => MelonLogger.Print("LabFusion", "Warning", text);
    }
}
