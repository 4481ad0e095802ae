/*
 * Relays small feature events between lobby members, each a kind code with two vectors and a
 * float. Send forwards through Net only while in a lobby, and Receive queues incoming events from
 * network callbacks. Tick, on the main thread, hands each event by kind to that feature's remote
 * handler and limits how many it handles per call.
 */
using System.Collections.Concurrent;
using UnityEngine;

namespace RadioStrike
{
    // Lobby side of the feature events (Net.cs handles the strike/rules traffic).
    internal static class NetEvents
    {
        public const byte SupplyRun = 1;
        public const byte GunshipLz = 2;       // A=position, marked with smoke
        public const byte GunshipShot = 3;     // A=muzzle, B=velocity
        public const byte GunshipAim = 4;      // A=direction, Sender=shooter
        public const byte RcState = 5;         // A=pos, B=euler, F=speed 0..1, Sender=driver
        public const byte RcBoom = 6;
        public const byte RcGone = 7;          // A=position, Sender=driver
        public const byte A10Run = 15;
        public const byte BomberRaidRun = 16;
        public const byte GunshipWings = 12;   // F=value
        public const byte GunshipGoto = 13;    // move here: A=position, Sender=caller
        public const byte GunshipInfo = 14;    // F=id, A=position

        /// <summary>
        /// One event as sent. What A, B and F mean depends on Kind, as noted at the constants
        /// above.
        /// </summary>
        private struct Ev { public byte Sender, Kind; public Vector3 A, B; public float F; }
        private static readonly ConcurrentQueue<Ev> Inbox = new();
        public static void Receive(byte sender, byte kind, Vector3 a, Vector3 b, float f)
        {
            // Events arriving while 512 are already waiting are dropped, which bounds the queue if
            // Tick falls behind.
            if (Inbox.Count < 512) Inbox.Enqueue(new Ev { Sender = sender, Kind = kind, A = a, B = b, F = f });
        }

        public static void Send(byte kind, Vector3 a, Vector3 b, float f, bool reliable = true)
        { if (Net.InLobby) Net.SendEvent(kind, a, b, f, reliable); }

        public static void Tick()
        {
            Ev e; int done = 0;
            // At most 64 events per call, so a burst spreads over several calls. For example, 150
            // queued take three calls: 64, 64, then 22.
            while (done++ < 64 && Inbox.TryDequeue(out e))
            {
                try
                {
                    // A kind with no case here is taken off the queue and ignored. An exception in
                    // one handler is logged and does not stop the loop.
                    switch (e.Kind)
                    {
                        case SupplyRun: SupplyDrop.RemoteRun(e.A, e.B, e.F); break;
                        case GunshipLz: Fx.MarkerSmoke(e.A + Vector3.up * 0.1f, 45f); break;
                        case GunshipShot: Gunship.RemoteShot(e.A, e.B); break;
                        case GunshipAim: Gunship.RemoteAim(e.Sender, e.A); break;
                        case RcState: RcCar.RemoteState(e.Sender, e.A, e.B, e.F); break;
                        case RcBoom: RcCar.RemoteGone(e.Sender, e.A, true); break; // e.A carries the detonation point
                        case RcGone: RcCar.RemoteGone(e.Sender, e.A, false); break;
                        case GunshipGoto: Gunship.RemoteGoto(e.Sender, e.A); break;
                        case GunshipInfo: Gunship.RemoteInfo(Mathf.RoundToInt(e.F), e.A); break;
                        case GunshipWings: Gunship.RemoteWings(Mathf.RoundToInt(e.F)); break;
                        case A10Run: A10.Remote(e.Sender, e.A, e.B, e.F); break;
                        case BomberRaidRun: BomberRaid.Remote(e.Sender, e.A, e.B, e.F); break;
                    }
                }
                catch (System.Exception ex) { Main.Log.Warning("Lobby event " + e.Kind + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Discards pending events without running them.
        /// </summary>
        public static void Clear() { while (Inbox.TryDequeue(out _)) { } }
    }
}
