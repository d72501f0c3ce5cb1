using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void PackageLinesReachTheConsoleWithTheirType()
        {
            FlowHost.Start();
            var text = FlowHost.Console(() =>
            {
                Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();
                ASLog.Warn("careful");
                // A pushed message bypasses ASLog, so it carries its type but not the [AutoSave]
                // prefix.
                ConsoleBridge.Push("broken", LogType.Error);
            });
            // Manager lines carry both the package prefix and the class prefix.
            Assert.Contains("[AutoSave] [AutoSaveManager] Saved 1 unit(s).", text);
            Assert.Contains("[Warning] [AutoSave] careful", text);
            Assert.Contains("[Error] broken", text);
        }

        /// <summary>SetOverride wins over AutoSaveConfig.enableLogging until it is cleared.</summary>
        [Theory]
        [InlineData(false, null, false)]
        [InlineData(false, true, true)]
        [InlineData(true, false, false)]
        public void AsLogFollowsTheConfigAndTheOverride(bool enabled, bool? overrideValue, bool seen)
        {
            FlowHost.Start();
            AutoSaveConfig.Instance.enableLogging = enabled;
            // A null override leaves enableLogging in charge.
            ASLog.SetOverride(overrideValue);
            // The override is cleared in finally, so it cannot leak into later tests.
            try
            {
                var text = FlowHost.Console(() => Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate());
                Assert.Equal(seen, text.Contains("[AutoSaveManager] Saved"));
            }
            finally { ASLog.SetOverride(null); }
        }
    }
}
