using System.Collections.Generic;
using System.Linq;
using BoneLib;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class AirSoundTests
    {
        private static GameObject Find(string name) => GameObject.Live.FirstOrDefault(g => g != null && g.name == name);

        [Fact]
        public void JetThatDropsTheMiniMissileIsHeardWhereItWasOneSoundDelayAgo()
        {
            TestHost.Fresh();
            TestHost.Do("set <root>/Airstrikes/Strike Type MiniMissile",
                        "set <root>/Airstrikes/Strike Settings/Mini Missile/Jet Drops It true",
                        "press <root>/Airstrikes/Test: Strike 30m Ahead", "run 1");
            var proxy = Find("RadioStrike_AirSound");
            var loop = proxy.GetComponents<AudioSource>().Single(s => s.loop);
            var lp = proxy.GetComponent<AudioLowPassFilter>();
            // 1.5 km out, the engine has not reached the player yet.
            Assert.Equal(0f, loop.volume);
            float farCutoff = lp.cutoffFrequency;

            var seen = new List<(float t, Vector3 p)>();
            bool clipPlayed = false;
            for (float end = Time.time + 5f; Time.time < end;)
            {
                TestHost.Do("run 0.01");
                var jet = Find("RadioStrike_Jet");
                if (jet != null) seen.Add((Time.time, jet.transform.position));
                clipPlayed |= proxy.GetComponents<AudioSource>().Any(s => !s.loop && s.isPlaying);
            }
            // The sound comes from where the jet was when it left: now - then = distance / 520 m/s.
            Vector3 heard = proxy.transform.position;
            var then = seen.OrderBy(s => (s.p - heard).sqrMagnitude).First();
            // Frames are 1/90 s apart, some 3.4 m of flight.
            Assert.True((then.p - heard).magnitude < 3f);
            Assert.InRange(Time.time - then.t, (heard - Player.Head.position).magnitude / 520f - 0.05f,
                           (heard - Player.Head.position).magnitude / 520f + 0.05f);
            Assert.True(loop.volume > 0f);
            Assert.True(lp.cutoffFrequency > farCutoff);

            // The flyby clip played around the pass and its spent source is gone afterwards.
            TestHost.Do("run 6");
            Assert.True(clipPlayed);
            Assert.Single(proxy.GetComponents<AudioSource>());
        }

        [Fact]
        public void DownedJetsPilotComesDownUnderACanopy()
        {
            TestHost.Fresh();
            Random.InitState(7);
            TestHost.Do("set <root>/Enemies/Air Battle/Helicopters false",
                        "set <root>/Enemies/Air Battle/Air Battle On true", "run 5");
            Assert.NotNull(Find("RadioStrike_AirSound"));
            GameObject pilot = null;
            for (int i = 0; i < 24 && pilot == null; i++)
            {
                TestHost.Do("run 5");
                pilot = Find("RadioStrike_Parachutist");
            }
            TestHost.Do("run 3", "set <root>/Enemies/Air Battle/Air Battle On false");
            Assert.NotNull(pilot);
            Assert.True(pilot.transform.Find("Canopy").localScale.x > 0.5f);
        }

        [Fact]
        public void GunshipMarkerSmokeStopsAfterItsTime()
        {
            TestHost.Fresh();
            TestHost.Do("press <root>/Support/Black Hawk Gunship (Mk 19)/Call Gunship", "run 44");
            var smoke = Find("RadioStrike_MarkerSmoke").GetComponent<ParticleSystem>();
            Assert.True(smoke.isEmitting);
            TestHost.Do("run 2");
            Assert.False(smoke.isEmitting);
        }
    }
}
