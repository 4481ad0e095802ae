// Stand-in for LabFusion: module message handlers and their registration, sending on routes and channels,
// received messages, the network state, the players (small ids, names, platform ids, heads) and network
// spawning. The lobby itself travels over the loopback layer (Loopback.cs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace LabFusion
{
    public class FusionMod : MelonMod { }
}

namespace LabFusion.Network
{
    // Set by the loopback layer; read from any thread.
    public static class NetworkInfo
    {
        private static volatile bool _isHost, _hasServer;

        public static bool HasServer { get => _hasServer; set => _hasServer = value; }
        public static bool IsHost { get => _isHost; set => _isHost = value; }
    }

    // Both channels travel in order over the one loopback socket; the channel only rides along.
    public enum NetworkChannel : byte { Reliable, Unreliable }

    public enum RelayType : byte { ToServer, ToOtherClients, ToTarget }

    public readonly struct MessageRoute
    {
        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Target = 0; Channel = channel; }
        public MessageRoute(byte target, NetworkChannel channel) { Type = RelayType.ToTarget; Target = target; Channel = channel; }

        public RelayType Type { get; }
        public byte Target { get; }
        public NetworkChannel Channel { get; }
    }

    public static class MessageRelay
    {
        // Sends the data to the route's players, under the tag of the handler that reads it there. Outside
        // a lobby it goes nowhere.
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
            => LoopbackLayer.Send(ModuleMessageManager.TagOf(typeof(TMessage)), NetWriter.Write(data), route);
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

    public static class NetworkAssetSpawner
    {
        // Spawns the crate on every machine of the lobby (a guest asks the host, which spawns it for all);
        // false outside a lobby.
        public static bool Spawn(string barcode, Vector3 position, Quaternion rotation) => LoopbackLayer.Spawn(barcode, position, rotation);

        // Called on the main thread for each network spawn made on this machine, the host's own included.
        // Kept out of line so that Harmony can patch it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSpawned(string barcode, GameObject go) { }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected virtual void OnHandleMessage(Network.ReceivedMessage received) { }

        public void Handle(Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly List<ModuleMessageHandler> Handlers = new();

        // A handler's tag is its place in the registration order, so every machine registers the same
        // handlers in the same order.
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            lock (Handlers) Handlers.Add(new T());
        }

        internal static int TagOf(Type handler)
        {
            lock (Handlers)
            {
                int tag = Handlers.FindIndex(h => h.GetType() == handler);
                return tag >= 0 ? tag : throw new InvalidOperationException(handler.Name + " is not registered");
            }
        }

        // Runs on the thread the message arrived on; a failing handler is reported and the lobby goes on.
        internal static void Dispatch(int tag, byte sender, byte[] bytes)
        {
            ModuleMessageHandler h;
            lock (Handlers) h = tag >= 0 && tag < Handlers.Count ? Handlers[tag] : null;
            try { h?.Handle(new Network.ReceivedMessage(sender, bytes)); }
            catch (Exception e) { Utilities.FusionLogger.Warn(h.GetType().Name + " failed: " + e.Message); }
        }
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

    public static class PlayerIDManager
    {
        // The lobby's players, this one included (a copy: the list changes on the network threads).
        public static List<PlayerID> PlayerIDs => Network.LoopbackLayer.Players();
        public static byte LocalSmallID => Network.LoopbackLayer.LocalId;
    }

    public static class NetworkPlayerManager
    {
        // A player's head: the local one, or another's once its pose has arrived (main thread).
        public static bool TryGetHead(byte smallId, out Transform head) => Network.LoopbackLayer.TryGetHead(smallId, out head);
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
