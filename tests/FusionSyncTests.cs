using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    // Two machines share one lobby over the loopback: this test process (the mod as TestHost starts it) and
    // a second host program, driven by commands on its standard input.
    public class FusionSyncTests
    {
        private const string Host = "<root>/Multiplayer/Host Settings/";

        // This process hosts, the peer joins.
        private static Peer Guest(int port)
        {
            TestHost.Fresh();
            TestHost.Do("lobby host " + port);
            var peer = new Peer();
            peer.Do("lobby join " + port);
            try { Peer.Until(() => Net.Players().Count == 1, peer); }
            catch { peer.Dispose(); TestHost.Do("lobby leave"); throw; }
            return peer;
        }

        // The peer hosts, this process joins.
        private static Peer Hosted()
        {
            int port = Peer.FreePort();
            TestHost.Fresh();
            var peer = new Peer();
            peer.Do("lobby host " + port);
            try { Peer.Until(() => peer.Output.Contains("Hosting a lobby"), peer); }
            catch { peer.Dispose(); throw; }
            TestHost.Do("lobby join " + port);
            return peer;
        }

        [Fact]
        public void HostStrikeShowsInTheGuestsScene()
        {
            int port = Peer.FreePort();
            using var peer = Guest(port);
            try
            {
                TestHost.Do("set <root>/Airstrikes/Strike Type Artillery", "press <root>/Airstrikes/Test: Strike 30m Ahead");
                Peer.Until(() => peer.Output.Contains("RadioStrike_Shell"), peer, "run 0.2", "scene RadioStrike_Shell");
            }
            finally { TestHost.Do("lobby leave"); }
        }

        [Fact]
        public void GuestStrikeIsRefusedThenAllowedAndRunsOnBoth()
        {
            int port = Peer.FreePort();
            using var peer = Guest(port);
            try
            {
                TestHost.Do("set " + Host + "Let Players Call Strikes false");
                peer.Do("set <root>/Airstrikes/Strike Type Artillery");
                Peer.Until(() => Net.TryGetHead(1, out _), peer, "run 0.1");
                peer.Do("press <root>/Airstrikes/Test: Strike 30m Ahead");
                Peer.Until(() => peer.Output.Contains("No radio: The host hasn't given you the radio"), peer, "run 0.1");
                // An aircraft from the same menu call is refused as well.
                peer.Do("set <root>/Airstrikes/Strike Type A10GunRun", "press <root>/Airstrikes/Test: Strike 30m Ahead",
                    "set <root>/Airstrikes/Strike Type Artillery");
                Peer.Until(() => peer.Output.Split("No radio:").Length == 3, peer, "run 0.1");
                Assert.DoesNotContain("Hog inbound", peer.Output);
                TestHost.Do("set " + Host + "Let Players Call Strikes true");
                Peer.Until(() => peer.Output.Contains("[notice] Radio: The host gave you the radio"), peer, "run 0.1");
                peer.Do("press <root>/Airstrikes/Test: Strike 30m Ahead");
                Peer.Until(() => TestHost.Notices.Contains("called in Artillery"), peer, "run 0.1");
                Peer.Until(() => peer.Output.Contains("RadioStrike_Shell"), peer, "run 0.2", "scene RadioStrike_Shell");
                Assert.True(Strike.ActiveCount > 0);
                // The host's own refusal: the guns are busy with that strike.
                TestHost.Do("run 1.2");
                peer.Do("press <root>/Airstrikes/Test: Strike 30m Ahead");
                Peer.Until(() => peer.Output.Contains("Negative: Guns are busy"), peer, "run 0.1");
            }
            finally { TestHost.Do("set " + Host + "Let Players Call Strikes false", "lobby leave"); }
        }

        [Fact]
        public void HostsPlayersPageListsTheGuest()
        {
            int port = Peer.FreePort();
            using var peer = Guest(port);
            try
            {
                TestHost.Do("press " + Host + "Players (Who Can Call Strikes)/Refresh List");
                Assert.NotNull(Page.FindPath(TestHost.Menu(Host) + "Players (Who Can Call Strikes)/" + Environment.UserName + "-" + peer.Id));
            }
            finally { TestHost.Do("lobby leave"); }
        }

        private static GameObject Car() => GameObject.Live.FirstOrDefault(g => g != null && g.name == "RS_RcCarRemote");

        [Fact]
        public void GuestsRcCarShowsOnTheHostAndGoesWhenRemoved()
        {
            int port = Peer.FreePort();
            using var peer = Guest(port);
            try
            {
                peer.Do("press <root>/Drones & Vehicles/RC Car/Drive RC Car", "button right trigger 1");
                Peer.Until(() => Car() != null, peer, "run 0.1");
                peer.Do("press <root>/Drones & Vehicles/RC Car/Remove RC Car");
                Peer.Until(() => Car() == null, peer);
            }
            finally { TestHost.Do("lobby leave"); }
        }

        [Fact]
        public void JoiningWhereNobodyHostsStaysSolo()
        {
            TestHost.Fresh();
            TestHost.Do("lobby join " + Peer.FreePort(), "press <root>/Airstrikes/Test: Strike 30m Ahead", "run 0.5");
            Assert.Contains("Nobody hosts a lobby", TestHost.Output);
            Assert.False(Net.InLobby);
            Assert.Contains("Shot, over", TestHost.Notices);
        }

        [Fact]
        public void LobbySpawnArrivesHereAndMeetsItsExplosion()
        {
            using var peer = Hosted();
            try
            {
                // This guest waits for the explosion the host spawns for everyone, and scales it when it comes.
                GameObject got = null;
                var at = new Vector3(0f, 0f, 30f);
                Assert.True(Effects.SpawnExplosion(Effects.Missile, at, false, 2f, 1f, null, go => got = go));
                Assert.True(Net.SpawnForLobby(Effects.Missile, at));
                Peer.Until(() => got != null, peer, "run 0.1");
                Assert.Equal(2f, got.transform.localScale.x);
                Peer.Until(() => peer.Output.Contains(Effects.Missile + " (0.0, 0.0, 30.0)"), peer, "scene ExplosionMissile");
            }
            finally { TestHost.Do("lobby leave"); }
        }

        [Fact]
        public void GuestsOwnDroneAndTheHostsDroneWithTheSameIdBothFly()
        {
            using var peer = Hosted();
            try
            {
                // Both machines number their drones from 1, as in a fresh game.
                typeof(Drone).GetField("_nextId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 1);
                TestHost.Do("press <root>/Enemies/Enemy Drones/Send An Enemy Drone Now", "run 0.2");
                peer.Do("press <root>/Enemies/Enemy Drones/Send An Enemy Drone Now");
                Peer.Until(() => GameObject.Live.Count(g => g != null && g.name == "RadioStrike_FpvDrone") == 2, peer, "run 0.1");
            }
            finally { TestHost.Do("lobby leave"); }
        }

        [Fact]
        public void HostTakesPunchAndThrowHitsOnItsDrones()
        {
            TestHost.Fresh();
            try
            {
                TestHost.Do("lobby host " + Peer.FreePort(), "press <root>/Enemies/Enemy Drones/Send An Enemy Drone Now", "run 0.2");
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
