using System.IO;
using System.Linq;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class EffectsTests
    {
        private const string Artillery = "<root>/Airstrikes/Strike Settings/Artillery/";

        private static int Named(string name) => GameObject.Live.Count(g => g != null && g.name == name);

        [Fact]
        public void WithTheExplosiveDevicesInstalledAStrikeSpawnsTheirExplosionWithItsMultipliersAndSmoke()
        {
            string pallet = Path.Combine(MelonEnvironment.ModsDirectory, "BaBaCorp.MiscExplosiveDevices");
            Directory.CreateDirectory(pallet);
            try
            {
                TestHost.Fresh();
                TestHost.Do("set <root>/Airstrikes/Strike Type Artillery", "set " + Artillery + "Rounds 1", "set " + Artillery + "Damage x 2",
                    "press <root>/Airstrikes/Test: Strike 30m Ahead", "run 12");
                GameObject blast = GameObject.Live.Single(g => g != null && g.name == Effects.MedBigDamage);
                Assert.True(AssetWarehouse.Instance.TryGetCrate(new Barcode(Effects.MedBigDamage), out SpawnableCrate crate));
                Assert.Equal(2f * crate.MainGameObject.Asset.GetComponent<DamageVolume>()._damage, blast.GetComponent<DamageVolume>()._damage);
                Assert.True(Named("RadioStrike_Smoke") > 0);
                // An effect with no smoke emitter of its own takes the kept, inactive template.
                SmokeCloud.Preload();
                SmokeCloud.FromEffect(new GameObject("Effect"), new Vector3(0f, 0f, 30f), new StrikeParams());
                Assert.Contains(GameObject.Live, g => g != null && g.name == "RadioStrike_SmokeCloud");
                Assert.All(GameObject.Live.Where(g => g != null && g.name == "RadioStrike_SmokeCloud"), g => Assert.True(g.activeSelf));
                TestHost.Do("run 200");
                Assert.Equal(0, Named("RadioStrike_Smoke"));
            }
            finally
            {
                Directory.Delete(pallet);
                TestHost.Do("set " + Artillery + "Rounds 8", "set " + Artillery + "Damage x 1");
            }
        }
    }
}
