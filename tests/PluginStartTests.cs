/*
 * Checks plugin startup and teardown. The load log must report every patch class applied ("Applied
 * N of M" with N equal to M) and no error, and shared storage must be enabled. Destroying the
 * plugin must remove its Harmony patches until it is loaded again.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace AdvancedWard.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void LoadingAppliesEveryPatchClassAndKeepsSharedStorage()
        {
            Host.Start();
            Match applied = Regex.Match(Host.LoadLog, @"Applied (\d+) of (\d+) patch classes");
            Assert.True(applied.Success, Host.LoadLog);
            Assert.Equal(applied.Groups[2].Value, applied.Groups[1].Value);
            Assert.DoesNotContain("Error", Host.LoadLog);
            Assert.True(SharedStorage.Enabled);
        }

        [Fact]
        public void DestroyingThePluginUnpatchesTheGame()
        {
            Host.Start();
            UnityEngine.Object.Destroy(Plugin.Instance);
            Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
            Host.LoadPlugin();
            Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
        }
    }
}
