using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    // Two machines share one lobby over the loopback: this test process (the mod as TestHost starts it) and
    // a second host program, driven by commands on its standard input.
    public class FusionSyncTests
    {
        private const string Host = "Frontline/Multiplayer/Host Settings/";

        private sealed class Peer : IDisposable
        {
            private readonly Process _p;
            private readonly StringBuilder _out = new StringBuilder();
            private readonly string _work = Directory.CreateTempSubdirectory("fusion").FullName;

            public Peer()
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "example", "Example.csproj"))) dir = Path.GetDirectoryName(dir);
                var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "example/bin/Debug/net10.0/Example.dll") + "\"")
                { WorkingDirectory = _work, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                _p = Process.Start(info);
                _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
                _p.BeginOutputReadLine();
            }

            public int Id => _p.Id;
            public string Output { get { lock (_out) return _out.ToString(); } }

            public void Do(params string[] lines)
            {
                foreach (var l in lines) _p.StandardInput.WriteLine(l);
                _p.StandardInput.Flush();
            }

            public void Dispose()
            {
                try { Do("quit"); } catch (IOException) { }
                if (!_p.WaitForExit(5000)) _p.Kill();
                _p.Dispose();
                Directory.Delete(_work, true);
            }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Runs frames here (and the peer's lines there) until the condition holds, for at most 20 s.
        private static void Until(Func<bool> done, Peer peer, params string[] peerLines)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < 20)
            {
                peer.Do(peerLines);
                TestHost.Do("run 0.1");
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out; here:\n" + TestHost.Notices + "\nthe peer said:\n" + peer.Output);
        }

        // This process hosts, the peer joins.
        private static Peer Guest(int port)
        {
            TestHost.Fresh();
            TestHost.Do("lobby host " + port);
            var peer = new Peer();
            peer.Do("lobby join " + port);
            try { Until(() => Net.Players().Count == 1, peer); }
            catch { peer.Dispose(); TestHost.Do("lobby leave"); throw; }
            return peer;
        }

        [Fact]
        public void HostStrikeShowsInTheGuestsScene()
        {
            int port = FreePort();
            using var peer = Guest(port);
            try
            {
                TestHost.Do("set Frontline/Airstrikes/Strike Type Artillery", "press Frontline/Airstrikes/Test: Strike 30m Ahead");
                Until(() => peer.Output.Contains("RadioStrike_Shell"), peer, "run 0.2", "scene RadioStrike_Shell");
            }
            finally { TestHost.Do("lobby leave"); }
        }

        [Fact]
        public void GuestStrikeIsRefusedThenAllowedAndRunsOnBoth()
        {
            int port = FreePort();
            using var peer = Guest(port);
            try
            {
                TestHost.Do("set " + Host + "Let Players Call Strikes false");
                peer.Do("set Frontline/Airstrikes/Strike Type Artillery");
                Until(() => Net.TryGetHead(1, out _), peer, "run 0.1");
                peer.Do("press Frontline/Airstrikes/Test: Strike 30m Ahead");
                Until(() => peer.Output.Contains("No radio: The host hasn't given you the radio"), peer, "run 0.1");
                TestHost.Do("set " + Host + "Let Players Call Strikes true");
                Until(() => peer.Output.Contains("[notice] Radio: The host gave you the radio"), peer, "run 0.1");
                peer.Do("press Frontline/Airstrikes/Test: Strike 30m Ahead");
                Until(() => TestHost.Notices.Contains("called in Artillery"), peer, "run 0.1");
                Until(() => peer.Output.Contains("RadioStrike_Shell"), peer, "run 0.2", "scene RadioStrike_Shell");
                Assert.True(Strike.ActiveCount > 0);
                // The host's own refusal: the guns are busy with that strike.
                TestHost.Do("run 1.2");
                peer.Do("press Frontline/Airstrikes/Test: Strike 30m Ahead");
                Until(() => peer.Output.Contains("Negative: Guns are busy"), peer, "run 0.1");
            }
            finally { TestHost.Do("set " + Host + "Let Players Call Strikes false", "lobby leave"); }
        }

        [Fact]
        public void HostsPlayersPageListsTheGuest()
        {
            int port = FreePort();
            using var peer = Guest(port);
            try
            {
                TestHost.Do("press " + Host + "Players (Who Can Call Strikes)/Refresh List");
                Assert.NotNull(Page.FindPath(Host + "Players (Who Can Call Strikes)/" + Environment.UserName + "-" + peer.Id));
            }
            finally { TestHost.Do("lobby leave"); }
        }

        private static GameObject Car() => GameObject.Live.FirstOrDefault(g => g != null && g.name == "RS_RcCarRemote");

        [Fact]
        public void GuestsRcCarShowsOnTheHostAndGoesWhenRemoved()
        {
            int port = FreePort();
            using var peer = Guest(port);
            try
            {
                peer.Do("press Frontline/Drones & Vehicles/RC Car/Drive RC Car", "button right trigger 1");
                Until(() => Car() != null, peer, "run 0.1");
                peer.Do("press Frontline/Drones & Vehicles/RC Car/Remove RC Car");
                Until(() => Car() == null, peer);
            }
            finally { TestHost.Do("lobby leave"); }
        }

        [Fact]
        public void JoiningWhereNobodyHostsStaysSolo()
        {
            TestHost.Fresh();
            TestHost.Do("lobby join " + FreePort(), "press Frontline/Airstrikes/Test: Strike 30m Ahead", "run 0.5");
            Assert.Contains("Nobody hosts a lobby", TestHost.Output);
            Assert.False(Net.InLobby);
            Assert.Contains("Shot, over", TestHost.Notices);
        }

        [Fact]
        public void LobbySpawnArrivesHereAndMeetsItsExplosion()
        {
            int port = FreePort();
            TestHost.Fresh();
            using var peer = new Peer();
            try
            {
                peer.Do("lobby host " + port);
                Until(() => peer.Output.Contains("Hosting a lobby"), peer);
                TestHost.Do("lobby join " + port);
                // This guest waits for the explosion the host spawns for everyone, and scales it when it comes.
                GameObject got = null;
                var at = new Vector3(0f, 0f, 30f);
                Assert.True(Effects.SpawnExplosion(Effects.Missile, at, false, 2f, 1f, null, go => got = go));
                Assert.True(Net.SpawnForLobby(Effects.Missile, at));
                Until(() => got != null, peer, "run 0.1");
                Assert.Equal(2f, got.transform.localScale.x);
                Until(() => peer.Output.Contains(Effects.Missile + " (0.0, 0.0, 30.0)"), peer, "scene ExplosionMissile");
            }
            finally { TestHost.Do("lobby leave"); }
        }

        [Fact]
        public void HostTakesPunchAndThrowHitsOnItsDrones()
        {
            TestHost.Fresh();
            try
            {
                TestHost.Do("lobby host " + FreePort(), "press Frontline/Enemies/Enemy Drones/Send An Enemy Drone Now", "run 0.2");
                int id = (int)typeof(Drone).GetField("_nextId", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) - 1;
                // Part 3: the warhead struck by a punch or a throw.
                Net.SendDroneHit(id, 3);
                TestHost.Do("run 0.2");
                Assert.Contains("Drone destroyed", TestHost.Notices);
            }
            finally { TestHost.Do("lobby leave"); }
        }
    }
}
