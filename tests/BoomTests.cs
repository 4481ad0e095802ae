using System.Linq;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class BoomTests
    {
        private static int Named(string name) => GameObject.Live.Count(g => g != null && g.name == name);

        private static GameObject First(string name) => GameObject.Live.FirstOrDefault(g => g != null && g.name == name);

        [Fact]
        public void BlownUpRcCarShowsABurstThatClearsAway()
        {
            TestHost.Fresh();
            TestHost.Do("press <root>/Drones & Vehicles/RC Car/Spawn RC Car", "run 2",
                "press <root>/Drones & Vehicles/RC Car/Blow It Up", "run 0.05");
            string[] burst = { "RadioStrike_BoomFlash", "RadioStrike_BoomFire", "RadioStrike_BoomSmoke", "RadioStrike_BoomDirt",
                "RadioStrike_BoomDust", "RadioStrike_BoomSparks" };
            foreach (var n in burst) Assert.True(Named(n) > 0, n);
            TestHost.Do("run 10");
            foreach (var n in burst) Assert.Equal(0, Named(n));
        }

        [Fact]
        public void LandingGunshipRaisesDustUnderItsRotor()
        {
            TestHost.Fresh();
            TestHost.Do("press <root>/Support/Call In Black Hawk (Lands)");
            for (int i = 0; i < 90 && !TestHost.Notices.Contains("Landed"); i++) TestHost.Do("run 1");
            Assert.Contains("Landed", TestHost.Notices);
            GameObject wash = First("RadioStrike_RotorWash");
            Assert.NotNull(wash);
            Assert.Equal(0.3f, wash.transform.position.y, 2);
            Assert.True(wash.GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier > 0f);
        }

        [Fact]
        public void AirBattleTrailsAndBlastsComeAndGoUntilTheSkyIsCleared()
        {
            TestHost.Fresh();
            TestHost.Do("set <root>/Settings/Debug Logging true", "set <root>/Enemies/Air Battle/Air Battle On true");
            int trails = 0, blasts = 0;
            for (int i = 0; i < 12; i++)
            {
                TestHost.Do("run 5");
                trails = Mathf.Max(trails, Named("RadioStrike_Trail") + Named("RadioStrike_DamageSmoke"));
                blasts = Mathf.Max(blasts, Named("RadioStrike_BoomFire") + Named("RadioStrike_BoomDust"));
            }
            TestHost.Do("set <root>/Settings/Debug Logging false");
            Assert.True(trails > 0 && blasts > 0, "trails " + trails + ", blasts " + blasts);
            Assert.DoesNotContain("Air battle:", TestHost.Output);
            Assert.DoesNotContain("RadioStrike.Boom.", TestHost.Output);

            string[] boom = { "Flash", "Fire", "Smoke", "Dirt", "Dust", "Kick", "Sparks" };
            string[] held = { "Trail", "DamageSmoke", "Flames", "SmokeColumn", "SkidDust", "GunSmoke" };
            var names = boom.Select(n => "RadioStrike_Boom" + n).Concat(held.Select(n => "RadioStrike_" + n)).ToHashSet();
            bool Any() => GameObject.Live.Any(g => g != null && names.Contains(g.name));
            // The battle is random: wait for some effect to be about, so the clear has one to remove.
            for (int i = 0; i < 30 && !Any(); i++) TestHost.Do("run 1");
            Assert.True(Any());
            TestHost.Do("set <root>/Enemies/Air Battle/Air Battle On false", "press <root>/Enemies/Clear The Sky Now", "run 0.05");
            Assert.Empty(GameObject.Live.Where(g => g != null && names.Contains(g.name)).Select(g => g.name));
        }
    }
}
