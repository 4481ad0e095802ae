/*
 * Tests the supply drop. A C-17 flies over, drops a crate under a parachute, and the crate turns
 * into the configured boxes on the ground. Ready sets a 10 s cooldown per person and waits it out
 * before each test. HostRequest returns null when the host accepts a guest's call and a refusal
 * message otherwise. A replayed network event shows the flight but spawns no boxes.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class SupplyDropTests
    {
        private const string Drop = "<root>/Support/Supply Drop/";
        private const string Setup = Drop + "What's In A Drop (Host)/";

        private static GameObject[] Named(string name) => Having(n => n == name);

        /// <summary>
        /// The name test picks objects by prefix or substring, such as the spawned boxes.
        /// </summary>
        private static GameObject[] Having(System.Func<string, bool> name) =>
            GameObject.Live.Where(g => g != null && name(g.name)).ToArray();

        // A short cooldown, waited out, so no earlier test's call refuses this one.
        private static void Ready()
        {
            TestHost.Fresh();
            TestHost.Do("set " + Setup + "Cooldown Per Person (s) 10", "run 10");
        }

        [Fact]
        public void MenuCallDropsTheConfiguredBoxesInFrontOfThePlayer()
        {
            Ready();
            // 2 light + 1 medium = 3 boxes expected.
            TestHost.Do("set " + Setup + "Light Ammo Boxes 2", "set " + Setup + "Medium Ammo Boxes 1",
                "set " + Setup + "Heavy Ammo Boxes 0", "set " + Setup + "Health Packs 0",
                "press " + Drop + "Call Supply Drop", "run 3");
            Assert.Single(Named("RadioStrike_C17"));
            TestHost.Do("run 7");
            // Ten seconds in, the crate is still over 20 m up.
            Assert.True(Named("RadioStrike_SupplyCrate").Single().transform.position.y > 20f);
            Assert.Single(Named("RadioStrike_Parachute"));
            TestHost.Do("run 20");
            // Once the crate lands it is removed and the boxes take its place.
            Assert.Empty(Named("RadioStrike_SupplyCrate"));
            var boxes = Having(n => n.StartsWith("c1534c5a"));
            Assert.Equal(3, boxes.Length);
            // Every box lies in front of the player (z over 2) and on the ground (y under 1).
            Assert.All(boxes, b => Assert.True(b.transform.position.z > 2f && b.transform.position.y < 1f));
            Assert.Empty(Having(n => n.Contains("HealthPack")));
        }

        [Fact]
        public void SecondCallInsideTheCooldownIsRefused()
        {
            Ready();
            TestHost.Do("press " + Drop + "Call Supply Drop", "run 1", "press " + Drop + "Call Supply Drop", "run 1");
            Assert.Contains("next supply drop can be called in", TestHost.Notices);
            Assert.Single(Named("RadioStrike_C17"));
        }

        [Fact]
        public void HostRefusesGuestsByTheRules()
        {
            Ready();
            Vector3 head = new Vector3(0f, 1.7f, 0f);
            TestHost.Do("set " + Setup + "Let Players Call Drops false");
            Assert.Contains("doesn't let players", SupplyDrop.HostRequest(3, new Vector3(0f, 0f, 6f), head, "Guest"));
            TestHost.Do("set " + Setup + "Let Players Call Drops true");
            // 60 m ahead is refused as too far; 6 m is accepted.
            Assert.Contains("Too far", SupplyDrop.HostRequest(3, new Vector3(0f, 0f, 60f), head, "Guest"));
            Assert.Null(SupplyDrop.HostRequest(3, new Vector3(0f, 0f, 6f), head, "Guest"));
            // The same guest id, 3, asking again inside its cooldown is refused.
            Assert.Contains("can be called in", SupplyDrop.HostRequest(3, new Vector3(0f, 0f, 6f), head, "Guest"));
            // The cooldown is per person: another guest still gets one.
            Assert.Null(SupplyDrop.HostRequest(4, new Vector3(0f, 0f, 6f), head, "Other"));
            TestHost.Do("run 1");
            // Both accepted guest calls sent a plane.
            Assert.Equal(2, Named("RadioStrike_C17").Length);
        }

        [Fact]
        public void ReplayedDropShowsPlaneCrateAndCanopyButSpawnsNoBoxes()
        {
            Ready();
            // Replays a supply run event as received from player 0, aimed 6 m ahead and flying
            // along +z.
            NetEvents.Receive(0, NetEvents.SupplyRun, new Vector3(0f, 0f, 6f), Vector3.forward, 120f);
            TestHost.Do("run 10");
            Assert.Single(Named("RadioStrike_C17"));
            Assert.Single(Named("RadioStrike_SupplyCrate"));
            Assert.Single(Named("RadioStrike_Parachute"));
            TestHost.Do("run 20");
            // The replay shows the flight only; no boxes appear.
            Assert.Empty(Having(n => n.StartsWith("c1534c5a")));
        }
    }
}
