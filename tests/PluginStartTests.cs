using System.Text.RegularExpressions;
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
    }
}
