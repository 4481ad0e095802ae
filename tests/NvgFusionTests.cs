/*
 * Tests the thermal looks of the night vision and the IR strobes of other players. Most checks
 * read live objects by name, or the NPC body's colour from its material property block. Each test
 * that changes the night-vision settings restores them in a finally block, so the next test starts
 * from Green, a size of 15 and hot guns on. The strobe test starts a second program with Peer and
 * joins it to a lobby over loopback.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    // The thermal night vision (NvgFusion) and the other players' IR strobes (IrStrobe).
    public class NvgFusionTests
    {
        private const string Nv = "<root>/Gear/Night Vision/";
        private const string Flip = "press " + Nv + "Flip Night Vision Down / Up";

        /// <summary>
        /// Returns null when nothing matches, which the Assert.Null checks rely on.
        /// </summary>
        private static GameObject Find(string name) => GameObject.Live.FirstOrDefault(g => g && g.name == name);

        // The colour the NPC's body is drawn in, or null while it carries no heat.
        private static Color? NpcHeat()
        {
            var r = Find("NPC Body").GetComponent<SkinnedMeshRenderer>();
            // With no property block set, the body carries no heat tint.
            if (!r.HasPropertyBlock()) return null;
            var b = new MaterialPropertyBlock();
            r.GetPropertyBlock(b);
            return b.GetColor("_BaseColor");
        }

        private static void Defaults() =>
            TestHost.Do("set " + Nv + "Look Green", "set " + Nv + "Thermal Circle Size 15", "set " + Nv + "Hot Guns (thermal) true");

        [Fact]
        public void ThermalLookShowsTheCircleAndWarmBodiesAndFlippingUpClearsThem()
        {
            TestHost.Fresh();
            try
            {
                TestHost.Do(Flip, "run 1");
                Assert.Null(Find("RadioStrike_ThermalCircle"));   // the plain green look has no thermal
                Assert.Null(NpcHeat());
                TestHost.Do("set " + Nv + "Look GreenThermal", "set " + Nv + "Thermal Circle Size 20", "run 1.2");
                var circle = Find("RadioStrike_ThermalCircle");
                Assert.True(circle.activeSelf);
                // tan 20° ≈ 0.364, compared to three decimal places.
                Assert.Equal(Mathf.Tan(20f * Mathf.Deg2Rad), circle.transform.localScale.x, 3);   // 0.5 m out, 20° each side
                Assert.Equal(new Color(0.75f, 0.20f, 0.03f, 1f), NpcHeat());   // night vision's dim red

                TestHost.Do(Flip, "run 1");
                Assert.False(circle.activeSelf);
                Assert.Null(NpcHeat());
                Assert.Null(Find("RadioStrike_HeatLight"));
                // Flipping up also clears the shared night-vision flag on ThermalHeat.
                Assert.False(ThermalHeat.NvgStyle);
            }
            finally { Defaults(); }
        }

        [Fact]
        public void FiredBarrelGlowsInTheCircleAndCools()
        {
            TestHost.Fresh();
            try
            {
                // The hand sits 0.5 m straight ahead, so the barrel lies inside the thermal
                // circle.
                TestHost.Do("set " + Nv + "Look WhiteThermal", Flip, "run 1", "hand right 0 -0.05 0.5");
                // Twenty shots heat the barrel.
                for (int i = 0; i < 20; i++) TestHost.Do("fire");
                TestHost.Do("run 0.1");
                var glow = Find("RadioStrike_HotBarrel");
                Assert.True(glow.activeSelf);
                // Heat is read from the red channel of the glow mesh's first vertex colour.
                Assert.True(glow.GetComponent<MeshFilter>().sharedMesh.colors[0].r > 0.9f);
                TestHost.Do("hand right 0.3 -0.5 0.1", "fire", "run 0.1");   // down by the hip: outside the circle
                Assert.False(glow.activeSelf);
                // After 40 s the barrel has cooled and its glow object is gone.
                TestHost.Do("run 40");
                Assert.Null(Find("RadioStrike_HotBarrel"));
            }
            finally { Defaults(); }
        }

        [Fact]
        public void GogglesUpLeaveTheFpvThermalBodiesAlone()
        {
            // The FPV camera's thermal shares ThermalHeat: night vision may only clear it on the way out.
            TestHost.Fresh();
            const string Fpv = "<root>/Drones & Vehicles/FPV Drone/";
            // The left A button is pressed for 0.1 s and released during the flight; afterwards
            // FpvGoggles.Thermal must be on.
            TestHost.Do("set " + Fpv + "Drone Quad_7_Inch", "press " + Fpv + "Fly Drone", "run 4", "button left a 1", "run 0.1", "button left a 0", "run 1.5");
            Assert.True(FpvGoggles.Thermal);
            // The FPV tint differs from night vision's dim red, so the check shows which source
            // coloured the body.
            Assert.Equal(new Color(1f, 0.15f, 0f, 1f), NpcHeat());
            TestHost.Do("press " + Fpv + "Stop Flying", "run 3");
        }

        [Fact]
        public void GuestsStrobeBlinksOnItsHeadThroughTheHostsGogglesAndGoesWhenItLeaves()
        {
            TestHost.Fresh();
            // Disposing the peer quits and, if needed, kills its process.
            using var peer = new Peer();
            try
            {
                int port = Peer.FreePort();
                TestHost.Do("lobby host " + port);
                peer.Do("lobby join " + port);
                // Until also runs frames on the peer, so the join can finish on both sides.
                Peer.Until(() => Net.Players().Count == 1, peer, "run 0.1");
                TestHost.Do(Flip, "run 0.5");
                peer.Do(Flip);
                Peer.Until(() => Find("RadioStrike_IrStrobe")?.activeSelf == true, peer, "run 0.1");
                // The guest's player id is taken to be 1.
                Net.TryGetHeadTransform(1, out Transform head);
                Assert.True((Find("RadioStrike_IrStrobe").transform.position - head.position).magnitude < 0.2f);
                var r = Find("RadioStrike_IrStrobe").GetComponent<MeshRenderer>();
                bool lit = false, dark = false;
                // Samples the renderer 100 times, 0.02 s apart, and needs to see it both on and
                // off.
                for (int i = 0; i < 100; i++) { TestHost.Do("run 0.02"); lit |= r.enabled; dark |= !r.enabled; }
                Assert.True(lit && dark);   // it blinks

                TestHost.Do(Flip, "run 0.5");
                Assert.False(Find("RadioStrike_IrStrobe").activeSelf);   // invisible to the bare eye
                TestHost.Do(Flip, "run 0.5");
                peer.Do("lobby leave");
                // The strobe must be removed once the guest has left.
                Peer.Until(() => Find("RadioStrike_IrStrobe") == null, peer, "run 0.1");
            }
            finally { TestHost.Do("lobby leave", "run 0.5"); }
        }
    }
}
