using System.Linq;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class A10Tests
    {
        private const string GunRun = "press <root>/Airstrikes/A-10 Gun Run Where I'm Looking (BRRRT)";

        private static AIBrain Npc => Object.FindObjectsOfType<AIBrain>()[0];

        private static GameObject[] Named(string name) => GameObject.Live.Where(g => g != null && g.name == name).ToArray();

        // A fresh level, with any earlier run's cooldown waited out.
        private static void Fresh()
        {
            TestHost.Fresh();
            TestHost.Do("run 20");
        }

        [Fact]
        public void MenuCallFliesInGunsTheTargetAndLeaves()
        {
            Fresh();
            TestHost.Do(GunRun);
            Assert.Contains("Hog inbound", TestHost.Notices);
            var jet = Assert.Single(Named("RadioStrike_A10"));
            Assert.True(jet.transform.position.z < -1000f && jet.transform.position.y > 200f);
            TestHost.Do("run 8");
            Assert.True(Npc.behaviour.health.cur_hp < 100f);
            // Impacts lie on the ground along the line through the NPC the player looked at.
            var hits = Named("RadioStrike_Boom").Select(g => g.transform.position).Where(p => p.y < 1f).ToArray();
            Assert.True(hits.Length >= 6 && hits.All(p => Mathf.Abs(p.x) < 4f) && hits.Min(p => p.z) < 25f && hits.Max(p => p.z) > 55f);
            TestHost.Do("run 11");
            Assert.Empty(Named("RadioStrike_A10"));
            Assert.Empty(Named("RadioStrike_AirSound"));
        }

        [Fact]
        public void LookingAtTheSkyCallsItOnTheGroundAhead()
        {
            Fresh();
            TestHost.Do("head 0 1.7 0 0 -30", GunRun, "run 8", "head 0 1.7 0 0 0");
            var hits = Named("RadioStrike_Boom").Select(g => g.transform.position).Where(p => p.y < 1f).ToArray();
            Assert.NotEmpty(hits);
            Assert.InRange(hits.Average(p => p.z), 45f, 75f);
        }

        [Fact]
        public void SecondCallAtOnceIsRefused()
        {
            Fresh();
            TestHost.Do(GunRun, "run 1", GunRun);
            Assert.Contains("next gun run can be called in", TestHost.Notices);
            Assert.Single(Named("RadioStrike_A10"));
        }

        [Fact]
        public void PeersRunIsReplayedAndCapped()
        {
            Fresh();
            for (int i = 0; i < 3; i++) NetEvents.Receive(3, NetEvents.A10Run, new Vector3(0f, 0f, 40f), Vector3.forward, 1234f);
            TestHost.Do("run 1");
            Assert.Contains("Player 3 called in an A-10 gun run", TestHost.Notices);
            Assert.Equal(2, Named("RadioStrike_A10").Length);
            TestHost.Do("run 8");
            Assert.True(Npc.behaviour.health.cur_hp < 100f);
        }

        [Fact]
        public void CancelAllOrALevelChangeRemovesTheRun()
        {
            Fresh();
            TestHost.Do(GunRun, "run 1", "press <root>/Airstrikes/Cancel All Strikes", "run 10");
            Assert.Empty(Named("RadioStrike_A10"));
            Assert.Empty(Named("RadioStrike_AirSound"));
            Assert.Equal(100f, Npc.behaviour.health.cur_hp);
            TestHost.Do("run 20", GunRun, "run 1", "level");
            Assert.Empty(Named("RadioStrike_A10"));
        }
    }
}
