using System;
using System.IO;
using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class ProfileUpdaterTests
    {
        /// <summary>A save-all stamps the profile's index entry, in the index file too; only Screenshot mode writes its PNG.</summary>
        [Theory]
        [InlineData(GlobalProfile.ImageMode.Screenshot, true)]
        [InlineData(GlobalProfile.ImageMode.StaticByScene, false)]
        public void SaveAllStampsTheIndexEntryAndTakesTheScreenshot(GlobalProfile.ImageMode mode, bool png)
        {
            GlobalProfile index = null;
            // The index is given both to the pipeline and to the updater's "globalProfile" member,
            // set by name.
            var key = FlowHost.Start(root =>
            {
                index = ScriptableObject.CreateInstance<GlobalProfile>();
                ProfilePipeline.AssignIndexAsset(index);
                var updater = root.transform.Find("Orchestrator").gameObject.AddComponent<GlobalProfileAutoUpdater>();
                FlowHost.Set(updater, "globalProfile", index);
            });
            var entry = index.Find(key);
            entry.imageMode = mode;
            // Taken before the save, so the stamp can be checked as not older than this.
            var before = DateTime.UtcNow;

            UnityEngine.Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();
            // The entry is read only after two frames have run past the save.
            Engine.Step(2);
            Assert.True(entry.lastSaveUtc >= before);
            Assert.Equal("Level", entry.lastSceneName);
            // The file check expects a space after the colon, so it depends on how the index file
            // is formatted.
            Assert.Contains("\"lastSceneName\": \"Level\"", File.ReadAllText(Path.Combine(ProfilePaths.Root, "GlobalProfile.runtime.json")));
            // A PNG counts only when a path is set and a file exists at that path.
            Assert.Equal(png, entry.screenshotPath != null && File.Exists(entry.screenshotPath));
        }
    }
}
