using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    // Issue 11: indoor muffling (Indoors), the precision bomb's PC materials (BombSkin) and the
    // laser colour after a level change (Laser).
    public class IndoorsTests
    {
        private const string Muffle = "<root>/Settings/Effects & Sound/Muffled Indoors";
        private const string MortarRange = "<root>/Airstrikes/Strike Settings/Mortar/Max Range (m)";

        // Stands the player at the point facing north, calls a mortar strike 30 m ahead from the
        // menu and listens to its first blasts: whether every blast was low-passed to the indoor
        // 650 Hz, and whether the building rumble played.
        private static (bool Muffled, bool Rumble) StrikeHeardFrom(string head)
        {
            TestHost.Fresh();
            TestHost.Do("set <root>/Airstrikes/Strike Type Mortar", "head " + head, "press <root>/Airstrikes/Test: Strike 30m Ahead");
            int blasts = 0, muffled = 0;
            bool rumble = false;
            for (int i = 0; i < 100; i++)
            {
                TestHost.Do("run 0.1");
                var booms = GameObject.Live.Where(g => g != null && g.name == "RadioStrike_Boom").ToList();
                blasts = System.Math.Max(blasts, booms.Count);
                muffled = System.Math.Max(muffled, booms.Count(g => g.GetComponent<AudioLowPassFilter>().cutoffFrequency <= 650f));
                rumble |= Object.FindObjectsOfType<AudioSource>().Any(s => s.clip != null && s.clip == Sfx.BuildingRumbleClip());
            }
            Assert.True(blasts > 0, "no blast heard");
            Assert.True(muffled == 0 || muffled == blasts, $"{muffled} of {blasts} muffled");
            return (muffled > 0, rumble);
        }

        [Fact]
        public void StrikeOutsideIsMuffledInTheShelterAndTheBuildingRumbles()
        {
            Assert.Equal((true, true), StrikeHeardFrom("20 1.7 0"));
        }

        [Fact]
        public void NotMuffledWithTheSettingOffStandingOutsideOrThroughTheDoor()
        {
            TestHost.Fresh();
            TestHost.Do("set " + Muffle + " false");
            Assert.Equal((false, false), StrikeHeardFrom("20 1.7 0"));
            TestHost.Do("set " + Muffle + " true");
            Assert.Equal((false, false), StrikeHeardFrom("10 1.7 0"));
            // Under the roof, but the blast is in plain view through the west door.
            Assert.False(Indoors.Shielded(new Vector3(20f, 1.7f, 0f), new Vector3(-10f, 0f, 0f)));
        }

        [Fact]
        public void BombSkinPaintsTheBodyAndTheFins()
        {
            TestHost.Fresh();
            Material body = BombSkin.BodyMaterial(), fins = BombSkin.PartMaterial();
            var tex = (Texture2D)body.GetTexture("_BaseMap");
            // The row behind the nose carries the yellow band; the row the end caps sample is the
            // olive-grey paint.
            Color Row(float v) => tex.GetPixels().Skip((int)(v * Skin.N) * Skin.N).Take(Skin.N).Aggregate((a, b) => a + b) / Skin.N;
            Color band = Row(0.78f), cap = Row(0.45f);
            Assert.True(band.r > 2f * band.b && cap.r < 1.5f * cap.b, $"band {band}, cap {cap}");
            Assert.NotNull(fins.GetTexture("_BaseMap"));
            Assert.NotEqual(body.name, fins.name);
        }

        [Fact]
        public void AfterALevelChangeAnOutOfRangeAimIsDrawnBadAtOnce()
        {
            TestHost.Fresh();
            TestHost.Do("set <root>/Airstrikes/Strike Type Mortar", "set " + MortarRange + " 25");
            // Keys the radio at the ear, then points the hand at the ground 40 m ahead.
            string pitch = (Mathf.Atan2(1.7f, 40f) * Mathf.Rad2Deg).ToString(CultureInfo.InvariantCulture);
            string[] aim = { "head 0 1.7 0 0 " + pitch, "hand right 0.12 0 0", "button right trigger 1", "run 0.2",
                "button right trigger 0", "hand right 0.2 -0.5 0.3", "run 0.2" };
            Color Reticle() => GameObject.Live.Single(g => g != null && g.name == "RadioStrike_Reticle").GetComponent<MeshRenderer>().sharedMaterial.color;
            TestHost.Do(aim);
            Assert.Equal(Fx.LaserBad, Reticle());
            TestHost.Do("level");
            TestHost.Do(aim);
            Assert.Equal(Fx.LaserBad, Reticle());
            TestHost.Do("set " + MortarRange + " 300");
        }
    }
}
