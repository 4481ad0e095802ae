// Stand-in for LabFusion's network layer: a lobby over TCP on 127.0.0.1, so that two host programs on one
// machine share one. The host (player 0) listens; each guest connects, says hello and gets the next free small
// id; the host relays what guests send. Everything travels as bytes, in frames of [int length][kind][fields].
// A network thread per socket reads the frames and hands module messages straight to their handlers; head
// poses and spawns wait for Update, which the host program calls on its main thread every frame.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BoneLib;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion.Network
{
    public static class LoopbackLayer
    {
        private const byte Hello = 0, Welcome = 1, List = 2, Head = 3, Message = 4, Spawned = 5;

        private sealed class Peer
        {
            public TcpClient Tcp;
            public Stream Stream;
            public byte Id;
        }

        // This program's player: the process id stands for the account, so two programs on one machine differ.
        private static readonly PlayerID Me = new PlayerID
        {
            PlatformID = (ulong)Environment.ProcessId,
            Username = Environment.UserName + "-" + Environment.ProcessId,
        };

        // Gate guards the lists below; the network threads and the main thread share them.
        private static readonly object Gate = new();
        private static readonly List<PlayerID> Ids = new();
        private static readonly List<Peer> Peers = new(); // the host's guests, or a guest's link to the host
        private static readonly Dictionary<byte, (Vector3 pos, Quaternion rot)> Poses = new();
        private static readonly ConcurrentQueue<(string barcode, Vector3 pos, Quaternion rot)> Spawns = new();
        private static readonly Dictionary<byte, Transform> Heads = new(); // main thread only
        private static TcpListener _listener;
        private static volatile byte _localId;

        public static byte LocalId => _localId;

        public static List<PlayerID> Players()
        {
            lock (Gate) return new List<PlayerID>(Ids);
        }

        public static void Host(int port)
        {
            Leave();
            var l = new TcpListener(IPAddress.Loopback, port);
            try { l.Start(); }
            catch (SocketException e) { FusionLogger.Warn("Can't host on 127.0.0.1:" + port + " (" + e.Message + "): playing solo."); return; }
            lock (Gate)
            {
                _listener = l;
                Me.SmallID = 0;
                Ids.Add(Me);
            }
            _localId = 0;
            NetworkInfo.IsHost = true;
            NetworkInfo.HasServer = true;
            Background(() => Accept(l));
            FusionLogger.Log("Hosting a lobby on 127.0.0.1:" + port + " as player 0 (" + Me.Username + ").");
        }

        public static void Join(int port)
        {
            Leave();
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(IPAddress.Loopback, port);
                var p = new Peer { Tcp = tcp, Stream = tcp.GetStream() };
                Write(p, Frame(Hello, w => { w.Write(Me.PlatformID); w.Write(Me.Username); }));
                // A listener that never answers is no host either.
                tcp.ReceiveTimeout = 3000;
                var f = ReadFrame(p.Stream);
                if (f.ReadByte() != Welcome) throw new IOException("no welcome");
                tcp.ReceiveTimeout = 0;
                byte id = f.ReadByte();
                lock (Gate)
                {
                    Me.SmallID = id;
                    Peers.Add(p);
                }
                _localId = id;
                NetworkInfo.IsHost = false;
                NetworkInfo.HasServer = true;
                Background(() => Serve(p));
                FusionLogger.Log("Joined the lobby on 127.0.0.1:" + port + " as player " + id + " (" + Me.Username + ").");
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
            {
                tcp.Close();
                FusionLogger.Warn("Nobody hosts a lobby on 127.0.0.1:" + port + ": playing solo.");
            }
        }

        public static void Leave()
        {
            TcpListener l;
            List<Peer> peers;
            lock (Gate)
            {
                l = _listener;
                _listener = null;
                peers = new List<Peer>(Peers);
                Peers.Clear();
                Ids.Clear();
                Poses.Clear();
            }
            bool was = NetworkInfo.HasServer;
            NetworkInfo.HasServer = false;
            NetworkInfo.IsHost = false;
            _localId = 0;
            l?.Stop();
            foreach (var p in peers) p.Tcp.Close();
            Spawns.Clear();
            Update();
            if (was) FusionLogger.Log("Left the lobby.");
        }

        // The main thread's part, each frame: spawns that came in, this player's head to the lobby, and the
        // other players' heads moved to their last poses (made on first pose, gone when the player goes).
        public static void Update()
        {
            while (Spawns.TryDequeue(out var s)) SpawnHere(s.barcode, s.pos, s.rot);
            // Only the head is shared here; LabFusion itself sends each player's whole rig and
            // shows it as a full avatar.
            Transform mine = BoneLib.Player.Head;
            if (NetworkInfo.HasServer && mine != null)
            {
                byte[] f = Frame(Head, w => { w.Write(_localId); W(w, mine.position); W(w, mine.rotation); });
                foreach (var p in Others(null)) Write(p, f);
            }
            var poses = new Dictionary<byte, (Vector3 pos, Quaternion rot)>();
            lock (Gate)
                foreach (var kv in Poses)
                    if (Ids.Exists(x => x.SmallID == kv.Key)) poses[kv.Key] = kv.Value;
            foreach (var id in new List<byte>(Heads.Keys))
                if (!poses.ContainsKey(id) || Heads[id] == null)
                {
                    if (Heads[id] != null) UnityEngine.Object.Destroy(Heads[id].gameObject);
                    Heads.Remove(id);
                }
            foreach (var kv in poses)
            {
                if (!Heads.TryGetValue(kv.Key, out var t)) Heads[kv.Key] = t = new GameObject("Fusion Player " + kv.Key + " Head").transform;
                t.SetPositionAndRotation(kv.Value.pos, kv.Value.rot);
            }
        }

        public static bool TryGetHead(byte id, out Transform head)
        {
            head = null;
            if (!NetworkInfo.HasServer) return false;
            head = id == _localId ? BoneLib.Player.Head : Heads.TryGetValue(id, out var t) ? t : null;
            return head != null;
        }

        internal static void Send(int tag, byte[] data, MessageRoute route)
        {
            if (!NetworkInfo.HasServer) return;
            if (NetworkInfo.IsHost) Route(_localId, route.Type, route.Target, route.Channel, tag, data);
            else foreach (var p in Others(null)) Write(p, MessageFrame(_localId, route.Type, route.Target, route.Channel, tag, data));
        }

        internal static bool Spawn(string barcode, Vector3 pos, Quaternion rot)
        {
            if (!NetworkInfo.HasServer) return false;
            byte[] f = Frame(Spawned, w => { w.Write(barcode); W(w, pos); W(w, rot); });
            foreach (var p in Others(null)) Write(p, f);
            if (NetworkInfo.IsHost) SpawnHere(barcode, pos, rot);
            return true;
        }

        private static void SpawnHere(string barcode, Vector3 pos, Quaternion rot) =>
            HelperMethods.SpawnCrate(barcode, pos, rot, Vector3.one, true, go => NetworkAssetSpawner.OnSpawned(barcode, go));

        // The host hands a message on as its route says: to itself, to the guests but the sender, or to one.
        private static void Route(byte sender, RelayType type, byte target, NetworkChannel channel, int tag, byte[] data)
        {
            bool here = type == RelayType.ToServer || (type == RelayType.ToTarget ? target == _localId : sender != _localId);
            byte[] f = MessageFrame(sender, type, target, channel, tag, data);
            foreach (var p in Others(sender))
                if (type == RelayType.ToOtherClients || (type == RelayType.ToTarget && p.Id == target)) Write(p, f);
            if (here) ModuleMessageManager.Dispatch(tag, sender, data);
        }

        private static void Accept(TcpListener l)
        {
            try
            {
                while (true)
                {
                    var tcp = l.AcceptTcpClient();
                    Background(() => Greet(l, new Peer { Tcp = tcp, Stream = tcp.GetStream() }));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { } // stopped by Leave
        }

        // The host's side of a guest's hello: the next free id, the answer, and the new list for everyone.
        private static void Greet(TcpListener l, Peer p)
        {
            PlayerID id;
            try
            {
                p.Tcp.ReceiveTimeout = 3000;
                var f = ReadFrame(p.Stream);
                if (f.ReadByte() != Hello) throw new IOException("no hello");
                p.Tcp.ReceiveTimeout = 0;
                id = new PlayerID { PlatformID = f.ReadUInt64(), Username = f.ReadString() };
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { p.Tcp.Close(); return; }
            lock (Gate)
            {
                if (_listener != l) { p.Tcp.Close(); return; }
                byte n = 1;
                while (Ids.Exists(x => x.SmallID == n)) n++;
                id.SmallID = p.Id = n;
                Ids.Add(id);
                Peers.Add(p);
            }
            Write(p, Frame(Welcome, w => w.Write(p.Id)));
            FusionLogger.Log(id.Username + " joined as player " + p.Id + ".");
            SendList();
            Serve(p);
        }

        private static void SendList()
        {
            var ids = Players();
            byte[] f = Frame(List, w =>
            {
                w.Write(ids.Count);
                foreach (var id in ids) { w.Write(id.SmallID); w.Write(id.PlatformID); w.Write(id.Username ?? ""); w.Write(id.Nickname ?? ""); }
            });
            foreach (var p in Others(null)) Write(p, f);
        }

        // Reads one socket's frames until it closes; then the guest is gone, or (for a guest) the lobby is.
        private static void Serve(Peer p)
        {
            try
            {
                while (true)
                {
                    var f = ReadFrame(p.Stream);
                    bool host = NetworkInfo.IsHost;
                    lock (Gate) if (!Peers.Contains(p)) return;
                    switch (f.ReadByte())
                    {
                        case List:
                            var ids = new List<PlayerID>();
                            for (int i = f.ReadInt32(); i > 0; i--)
                                ids.Add(new PlayerID { SmallID = f.ReadByte(), PlatformID = f.ReadUInt64(), Username = f.ReadString(), Nickname = f.ReadString() });
                            lock (Gate) { Ids.Clear(); Ids.AddRange(ids); }
                            break;
                        case Head:
                        {
                            // The host trusts no guest's word on who it is.
                            byte id = f.ReadByte();
                            if (host) id = p.Id;
                            Vector3 pos = V(f);
                            Quaternion rot = Q(f);
                            lock (Gate) Poses[id] = (pos, rot);
                            if (host)
                            {
                                byte[] on = Frame(Head, w => { w.Write(id); W(w, pos); W(w, rot); });
                                foreach (var o in Others(id)) Write(o, on);
                            }
                            break;
                        }
                        case Message:
                        {
                            byte sender = f.ReadByte();
                            var type = (RelayType)f.ReadByte();
                            byte target = f.ReadByte();
                            var channel = (NetworkChannel)f.ReadByte();
                            int tag = f.ReadInt32();
                            byte[] data = f.ReadBytes(f.ReadInt32());
                            if (host) Route(p.Id, type, target, channel, tag, data);
                            else ModuleMessageManager.Dispatch(tag, sender, data);
                            break;
                        }
                        case Spawned:
                        {
                            string barcode = f.ReadString();
                            Vector3 pos = V(f);
                            Quaternion rot = Q(f);
                            Spawns.Enqueue((barcode, pos, rot));
                            // A guest's spawn is made by the host for everyone, the asking guest too.
                            if (host)
                            {
                                byte[] all = Frame(Spawned, w => { w.Write(barcode); W(w, pos); W(w, rot); });
                                foreach (var o in Others(null)) Write(o, all);
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { }
            finally { Drop(p); }
        }

        private static void Drop(Peer p)
        {
            bool host;
            string name;
            lock (Gate)
            {
                if (!Peers.Remove(p)) { p.Tcp.Close(); return; }
                host = NetworkInfo.IsHost;
                name = Ids.Find(x => x.SmallID == p.Id)?.Username ?? "Player " + p.Id;
                if (host)
                {
                    Ids.RemoveAll(x => x.SmallID == p.Id);
                    Poses.Remove(p.Id);
                }
                else
                {
                    Ids.Clear();
                    Poses.Clear();
                }
            }
            p.Tcp.Close();
            if (host)
            {
                FusionLogger.Log(name + " left the lobby.");
                SendList();
                return;
            }
            NetworkInfo.HasServer = false;
            _localId = 0;
            FusionLogger.Log("The host closed the lobby: playing solo.");
        }

        // The sockets to write to: every guest but one (the host), or the link to the host (a guest).
        private static List<Peer> Others(byte? but)
        {
            lock (Gate) return Peers.FindAll(p => !NetworkInfo.IsHost || p.Id != but);
        }

        private static void Write(Peer p, byte[] frame)
        {
            try { lock (p) p.Stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { p.Tcp.Close(); }
        }

        private static byte[] MessageFrame(byte sender, RelayType type, byte target, NetworkChannel channel, int tag, byte[] data) =>
            Frame(Message, w => { w.Write(sender); w.Write((byte)type); w.Write(target); w.Write((byte)channel); w.Write(tag); w.Write(data.Length); w.Write(data); });

        private static byte[] Frame(byte kind, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write(kind);
            body(w);
            w.Flush();
            byte[] b = ms.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(b, b.Length - 4);
            return b;
        }

        private static BinaryReader ReadFrame(Stream s)
        {
            var head = new byte[4];
            s.ReadExactly(head);
            int n = BinaryPrimitives.ReadInt32LittleEndian(head);
            if (n < 1 || n > 1 << 20) throw new IOException("bad frame length " + n);
            var body = new byte[n];
            s.ReadExactly(body);
            return new BinaryReader(new MemoryStream(body));
        }

        private static void W(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static void W(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        private static Vector3 V(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private static Quaternion Q(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private static void Background(ThreadStart run) => new Thread(run) { IsBackground = true }.Start();
    }
}
