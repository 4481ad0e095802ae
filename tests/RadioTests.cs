/*
 * Tests calling strikes with the radio as a player would: key it at the ear, point the hand at the
 * ground, then pull the trigger to mark. The player stands at the origin at 1.7 m eye height, so a
 * spot "metres" ahead lies on +z. The NPC's hit points, which start at 100, show whether a strike
 * landed. Tests that change strike settings set them back, some in finally blocks, so later tests
 * see the usual values.
 */
using System;
using System.Globalization;
using System.Linq;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class RadioTests
    {
        private const string Strikes = "<root>/Airstrikes/";

        // Keys the radio at the ear and brings the hand down, pointing at the ground `metres`
        // ahead, as a player does; waits out any earlier cooldown first.
        private static void Key(float metres)
        {
            // From an eye 1.7 m up, the ground 40 m ahead is atan2(1.7, 40) ≈ 2.43° below level.
            string pitch = (Mathf.Atan2(1.7f, metres) * Mathf.Rad2Deg).ToString(CultureInfo.InvariantCulture);
            TestHost.Do("run 40", "head 0 1.7 0 0 " + pitch, "hand right 0.12 0 0", "button right trigger 1", "run 0.2",
                "button right trigger 0", "hand right 0.2 -0.5 0.3", "run 1");
        }

        // Pulls the trigger to mark the spot the laser points at.
        private static void Mark() => TestHost.Do("button right trigger 1", "run 0.2", "button right trigger 0", "run 0.2");

        private static void CallByRadio(float metres)
        {
            Key(metres);
            Mark();
        }

        /// <summary>
        /// The first AIBrain found; the tests take it to be the only NPC.
        /// </summary>
        private static AIBrain Npc => UnityEngine.Object.FindObjectsOfType<AIBrain>()[0];

        private static int Named(string name) => GameObject.Live.Count(g => g != null && g.name == name);

        // The blast's smoke: the fallback explosion's puffs, or the smoke clouds.
        private static int Smoke() => Named("RadioStrike_Fx") + Named("RadioStrike_Smoke") + Named("RadioStrike_SmokeCloud");

        [Theory]
        [InlineData("Artillery")]
        [InlineData("Mortar")]
        [InlineData("PrecisionBomb")]
        [InlineData("MiniMissile")]
        [InlineData("BomberRaid")]
        [InlineData("A10GunRun")]
        public void EachStrikeTypeComesInWhereTheRadioPoints(string type)
        {
            TestHost.Fresh();
            TestHost.Do("set " + Strikes + "Strike Type " + type);
            CallByRadio(40f);
            int materials = 0;
            // Waits up to 60 × 0.5 s = 30 s, stopping early once the NPC is hurt.
            for (int i = 0; i < 60 && Npc.behaviour.health.cur_hp >= 100f; i++)
            {
                TestHost.Do("run 0.5");
                // Keeps the largest number of distinct materials seen on the effect puffs at any
                // one moment.
                materials = Math.Max(materials, GameObject.Live.Where(g => g != null && g.name == "RadioStrike_Fx")
                    .Select(g => g.GetComponent<MeshRenderer>().sharedMaterial).Distinct().Count());
            }
            // The effect puffs, the missile's trail among them, share a few cached materials.
            Assert.InRange(materials, 0, 20);
            Assert.True(Npc.behaviour.health.cur_hp < 100f, TestHost.Notices);
            Assert.True(Named("RadioStrike_Debris") > 0);
            Assert.True(Smoke() > 0);
            // After 200 s all debris and smoke must have been cleaned up.
            TestHost.Do("run 200");
            Assert.Equal(0, Named("RadioStrike_Debris") + Smoke());
        }

        [Fact]
        public void RangeLimitsRefuseASpotOutsideThem()
        {
            TestHost.Fresh();
            const string mortar = "set " + Strikes + "Strike Settings/Mortar/";
            TestHost.Do("set " + Strikes + "Strike Type Mortar", mortar + "Max Range (m) 25");
            // The close-range setting defaults to 3 m for the mortar.
            Assert.Equal(3f, Settings.For(StrikeType.Mortar).CloseRange.DefaultValue);
            try
            {
                // 40 m is past the 25 m maximum.
                CallByRadio(40f);
                Assert.Contains("Out of range", TestHost.Notices);
                // Now 40 m is inside the 300 m maximum but under the 50 m minimum.
                TestHost.Do(mortar + "Max Range (m) 300", mortar + "Min Range (m) 50");
                // Only marks again; the radio is still keyed from the first call.
                Mark();
                Assert.Contains("Too close", TestHost.Notices);
                TestHost.Do("run 25");
                // Neither refused call hurt the NPC.
                Assert.Equal(100f, Npc.behaviour.health.cur_hp);
            }
            finally { TestHost.Do(mortar + "Max Range (m) 300", mortar + "Min Range (m) 0"); }
        }

        [Fact]
        public void BombCamFollowsThePrecisionBomb()
        {
            TestHost.Fresh();
            TestHost.Do("set " + Strikes + "Strike Type PrecisionBomb", "set " + Strikes + "Bomb Cam (B-2 drop) true");
            CallByRadio(40f);
            float closest = float.MaxValue;
            for (int i = 0; i < 200 && Npc.behaviour.health.cur_hp >= 100f; i++)
            {
                TestHost.Do("run 0.1");
                // The last camera is taken to be the bomb cam; its distance to the target at (0,
                // 0, 40) is tracked.
                if (BombCam.Active) closest = Mathf.Min(closest, Vector3.Distance(Camera.allCameras.Last().transform.position, new Vector3(0f, 0f, 40f)));
            }
            // Turned off before the assert, so a failure does not leave the bomb cam on.
            TestHost.Do("set " + Strikes + "Bomb Cam (B-2 drop) false");
            Assert.True(closest < 10f, "closest " + closest);
        }

        [Fact]
        public void CancelAllStrikesStopsOneInFlight()
        {
            TestHost.Fresh();
            TestHost.Do("set " + Strikes + "Strike Type Artillery");
            CallByRadio(40f);
            Assert.Contains("Shot, over", TestHost.Notices);
            TestHost.Do("press " + Strikes + "Cancel All Strikes", "run 20");
            Assert.Equal(100f, Npc.behaviour.health.cur_hp);
        }

        [Fact]
        public void ModOffMakesTheRadioDoNothing()
        {
            TestHost.Fresh();
            TestHost.Do("set <root>/Mod On false");
            CallByRadio(40f);
            // The mod is switched back on before the asserts, so a failure does not leave it off.
            TestHost.Do("set <root>/Mod On true");
            Assert.DoesNotContain("Fire mission", TestHost.Notices);
            Assert.DoesNotContain("Shot, over", TestHost.Notices);
        }

        [Fact]
        public void RoundsSettingSetsTheCountOfImpacts()
        {
            TestHost.Fresh();
            // Debug logging writes one "Artillery hit" line per impact, and those lines are
            // counted.
            TestHost.Do("set " + Strikes + "Strike Type Artillery", "set " + Strikes + "Strike Settings/Artillery/Rounds 3",
                "set <root>/Settings/Debug Logging true");
            CallByRadio(40f);
            // Rounds goes back to 8.
            TestHost.Do("run 25", "set <root>/Settings/Debug Logging false", "set " + Strikes + "Strike Settings/Artillery/Rounds 8");
            Assert.Equal(3, TestHost.Output.Split('\n').Count(l => l.Contains("Artillery hit")));
        }
    }
}
