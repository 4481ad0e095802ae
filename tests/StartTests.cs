/*
 * Checks that the mod starts, builds its menu, follows menu commands and runs more than 100 frames
 * without logging an update error.
 */
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace RadioStrike.Tests
{
    public class StartTests
    {
        [Fact]
        public void ModStartsBuildsItsMenuAndRunsFrames()
        {
            TestHost.Fresh();
            Assert.NotNull(Page.FindPath(TestHost.Menu("<root>/Airstrikes/Strike Type")));
            TestHost.Do("set <root>/Airstrikes/Strike Type Mortar", "press <root>/Airstrikes/Cancel All Strikes", "run 2");
            Assert.Equal(StrikeType.Mortar, Settings.CurrentStrike);
            Assert.Contains("Check fire", TestHost.Notices);
            Assert.True(Time.frameCount > 100);
            Assert.DoesNotContain("Update error", TestHost.Output);
        }
    }
}
