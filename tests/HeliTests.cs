/*
 * Tests helicopter support and the enemy air battle. Each test resets the level with
 * TestHost.Fresh and drives the mod with menu commands: "press" clicks a button, "run N" advances
 * frames, "head" places the view, "fire" shoots and "level" changes level. Each test then checks
 * which named GameObjects are alive and which notices were sent. The time passed with "run" is
 * what lets a flight arrive, land and leave, so the order and length of the runs in a test matter.
 */
using System.Globalization;
using System.Linq;
using BoneLib.Notifications;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class HeliTests
    {
        /// <summary>
        /// Prefix of a press command; a button name such as "Call Gunship" is appended to it.
        /// </summary>
        private const string Gunship = "press <root>/Support/Black Hawk Gunship (Mk 19)/";

        /// <summary>
        /// Returns an array so Assert.Single and Assert.Empty can check the count; the null check
        /// drops destroyed objects that are still listed.
        /// </summary>
        private static GameObject[] Named(string name) => GameObject.Live.Where(g => g != null && g.name == name).ToArray();

        /// <summary>
        /// Invariant culture with three decimals, so the "head" command reads "12.500" the same way
        /// on any machine locale.
        /// </summary>
        private static string F(float v) => v.ToString("F3", CultureInfo.InvariantCulture);

        [Fact]
        public void BlackHawkComesInLandsNearThePlayerAndLeaves()
        {
            TestHost.Fresh();
            TestHost.Do("press <root>/Support/Call In Black Hawk (Lands)", "run 5");
            var hawk = Assert.Single(Named("RadioStrike_BlackHawk"));
            // Just after the call the hawk is over 30 m up and over 150 m from the origin, so it
            // has to fly in rather than appear at the landing spot.
            Assert.True(hawk.transform.position.y > 30f && hawk.transform.position.magnitude > 150f);
            TestHost.Do("run 35");
            Assert.Contains("Black Hawk: Landed", TestHost.Notices);
            Assert.True(hawk.transform.position.y < 0.1f && hawk.transform.position.magnitude < 40f, hawk.transform.position.ToString());
            TestHost.Do("run 90");
            // Ninety seconds after landing it has flown off and been removed.
            Assert.Empty(Named("RadioStrike_BlackHawk"));
        }

        [Fact]
        public void AttackHelicoptersPassShootingAndGo()
        {
            TestHost.Fresh();
            TestHost.Do("press <root>/Enemies/Air Battle/Send Attack Helicopters Now", "run 2");
            Assert.InRange(Named("RadioStrike_AttackHeli").Length, 1, 3);
            Assert.NotEmpty(Named("RadioStrike_Tracer"));
            TestHost.Do("run 6");
            // Only x and z go into the distance, so at least one helicopter must pass within 150 m
            // across the ground, whatever its altitude.
            Assert.Contains(Named("RadioStrike_AttackHeli"), h => new Vector2(h.transform.position.x, h.transform.position.z).magnitude < 150f);
            TestHost.Do("run 14");
            Assert.Empty(Named("RadioStrike_AttackHeli"));
        }

        [Fact]
        public void ShotsAtAnAttackHelicopterBringItDown()
        {
            TestHost.Fresh();
            TestHost.Do("press <root>/Enemies/Air Battle/Send Attack Helicopters Now", "run 8");
            // Points 1.25 m above the helicopter's pivot, measured from an eye at 1.7 m, which
            // gives the vector from the head to the target.
            Vector3 to = Named("RadioStrike_AttackHeli")[0].transform.position + Vector3.up * 1.25f - new Vector3(0f, 1.7f, 0f);
            // A yaw of 0 looks along +z; pitch is negated, so a target 10 m ahead and 10 m up
            // gives a pitch of -45.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            TestHost.Do("head 0 1.7 0 " + F(yaw) + " " + F(pitch), "fire");
            Assert.NotEmpty(Named("RadioStrike_BoomSparks"));
            Assert.NotEmpty(Named("RadioStrike_DamageSmoke"));
            // Five hits in all bring it down.
            TestHost.Do("fire", "fire", "fire", "fire");
            Assert.Contains("Helicopter down!", TestHost.Notices);
            TestHost.Do("run 10");
            Assert.NotEmpty(Named("RadioStrike_SmokeColumn"));
        }

        [Fact]
        public void GunshipIsBuiltFromTheHawkModelAndLands()
        {
            TestHost.Fresh();
            TestHost.Do(Gunship + "Call Gunship", "run 40");
            Assert.Contains("Gunship: Landed", TestHost.Notices);
            Assert.True(Assert.Single(Named("RS_Gunship")).transform.position.y < 0.1f);
        }

        [Fact]
        public void GettingInOnTheWayStillWaitsForTheOthersAfterLanding()
        {
            TestHost.Fresh();
            TestHost.Do(Gunship + "Call Gunship", "run 5", Gunship + "Get In (Teleport To The Gun)");
            // Polls one run at a time, at most 60 times, so the wait ends as soon as "Landed"
            // appears.
            for (int i = 0; i < 60 && !TestHost.Notices.Contains("Gunship: Landed"); i++) TestHost.Do("run 1");
            // Three more seconds, enough for a wrong take-off to show.
            TestHost.Do("run 3");
            Assert.Contains("Gunship: Landed", TestHost.Notices);
            Assert.DoesNotContain("Taking off", TestHost.Notices);
            Assert.True(Assert.Single(Named("RS_Gunship")).transform.position.y < 0.1f);
        }

        [Fact]
        public void NextGunshipAfterALevelChangeIsNoLongerOnADropOff()
        {
            TestHost.Fresh();
            TestHost.Do(Gunship + "Call Gunship", "run 40", Gunship + "Take Off", "run 45");
            Assert.Contains("Drop-off!", TestHost.Notices);
            TestHost.Do(Gunship + "Send It Home", "level");
            // Clears the notices so the earlier "Drop-off!" cannot decide the check after the
            // second call.
            Notifier.Clear();
            TestHost.Do(Gunship + "Call Gunship", "run 70");
            Assert.DoesNotContain("Drop-off!", TestHost.Notices);
            Assert.True(Assert.Single(Named("RS_Gunship")).transform.position.y < 0.1f);
        }
    }
}
