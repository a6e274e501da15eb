/*
 * Starts the plugin and checks that its loader patched every method it owns, with no failure or
 * partial-count message.
 */
using System.Linq;
using HarmonyLib;
using ValheimStatsLogger;
using Xunit;

namespace StatsLoggerTests
{
    public class StartTests
    {
        [Fact]
        public void LoaderAppliesEveryPatchAndEveryTranspilerSite()
        {
            Host.Start();

            // A patched method counts once if the plugin's GUID is among its owners.
            Assert.Equal(39, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(StatsLogger.GUID)));
            Assert.DoesNotContain("failed", Host.LoadOutput);
            Assert.DoesNotMatch(@"applied \d+/\d+", Host.LoadOutput);
            Assert.NotNull(UserInterface.StatsLoggerIcon);
        }
    }
}
