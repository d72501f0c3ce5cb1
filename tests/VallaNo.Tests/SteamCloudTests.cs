using System;
using System.IO;
using System.Linq;
using System.Text;
using Steamworks;
using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class SteamCloudTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own cloud folder and no
        /// files from another.
        /// </summary>
        readonly string _cloud = Path.Combine(Path.GetTempPath(), "vallano-cloud", Guid.NewGuid().ToString("N"));

        public SteamCloudTests()
        {
            SteamRemoteStorage.Folder = _cloud;
            SteamRemoteStorage.CloudEnabled = true;
        }

        public void Dispose()
        {
            // One test turns the cloud off, and SteamRemoteStorage keeps that setting across
            // tests.
            SteamRemoteStorage.CloudEnabled = true;
        }

        static AutoSaveConfig Config(SaveStorageTarget target = SaveStorageTarget.SteamCloud)
        {
            // Mutates the shared AutoSaveConfig.Instance, so each test sets the target it needs.
            var cfg = AutoSaveConfig.Instance;
            cfg.saveTarget = target;
            return cfg;
        }

        static void WriteLocal(string key, string text)
        {
            File.WriteAllText(ProfilePaths.File(key, ".json", true), text);
        }

        bool InCloud(string name) => File.Exists(Path.Combine(_cloud, name));

        [Fact]
        public void RoundtripCheckReadsBackWhatItWrote()
        {
            Assert.True(SteamCloudUtility.TestRoundtripWrite());
        }

        [Fact]
        public void SteamConfigIsReadFromItsAssetUnderResources()
        {
            TestHost.Reset();
            var asset = ScriptableObject.CreateInstance<SteamConfig>();
            asset.enableSteamFeatures = true;
            Engine.RegisterResource("VallaNo/SteamConfig", asset);
            Assert.True(SteamConfig.Instance.UseSteamFeatures);
        }

        [Theory]
        [InlineData(SaveStorageTarget.SteamCloud, true)]
        [InlineData(SaveStorageTarget.LocalDisk, false)]
        public void SavingAProfileThenPumpingMirrorsItToTheCloudWhenTheSettingsNameIt(SaveStorageTarget target, bool mirrored)
        {
            TestHost.Start();
            var cfg = Config(target);
            // Also writes the .keym file, asserted below. 10 ops and 10 s are enough to drain the
            // queue.
            cfg.keyMWriteOnSave = true;
            string key = "Sync" + Guid.NewGuid().ToString("N").Substring(0, 6);

            CoreSaveSystem.SetManagerFlag(key, "manager-1", "opened", true);
            CloudSyncQueue.Pump(cfg, 10, 10000);

            var local = Directory.GetFiles(ProfilePaths.Dir(key)).Where(f => Path.GetFileNameWithoutExtension(f) == key).ToList();
            Assert.Contains(local, f => f.EndsWith(".keym"));
            foreach (var f in local)
            {
                string cloudName = key + "/" + Path.GetFileName(f);
                Assert.Equal(mirrored, InCloud(cloudName));
                if (mirrored) Assert.Equal(File.ReadAllBytes(f), SteamCloudUtility.ReadFile(cloudName));
            }
            // The profile index lists the key only when it was mirrored.
            Assert.Equal(mirrored, CloudProfileIndex.GetLocalProfiles().Contains(key));
        }

        [Fact]
        public void DeletingAProfileRemovesItFromTheCloud()
        {
            TestHost.Start();
            var cfg = Config();
            string key = ProfilePipeline.Create("Gone" + Guid.NewGuid().ToString("N").Substring(0, 6), select: false);
            CloudSyncQueue.EnqueueUploadProfile(key, cfg);
            CloudSyncQueue.Pump(cfg, 10, 10000);
            Assert.True(InCloud(key + "/" + key + ".json"));

            Assert.True(ProfilePipeline.Delete(key));
            CloudSyncQueue.Pump(cfg, 10, 10000);

            Assert.False(InCloud(key + "/" + key + ".json"));
            Assert.DoesNotContain(key, CloudProfileIndex.GetLocalProfiles());
            // The merge from the cloud must not bring the deleted profile back.
            Assert.True(CloudProfileIndex.TryPullFromCloudAndMerge(cfg));
            Assert.DoesNotContain(key, CloudProfileIndex.GetLocalProfiles());
        }

        [Fact]
        public void PersistedQueueSurvivesARestart()
        {
            string dir = TestHost.Start();
            var cfg = Config();
            WriteLocal("Kept", "{\"kept\":1}");
            CloudSyncQueue.Initialize();
            CloudSyncQueue.EnqueueUploadProfile("Kept", cfg);
            // PersistNow writes the queue to disk. Reset(dir) keeps the folder, so the next
            // Initialize reads the upload back and pumps it.
            CloudSyncQueue.PersistNow();

            // A new run in the same folder.
            TestHost.Reset(dir);
            TestHost.Boot();
            cfg = Config();
            CloudSyncQueue.Initialize();
            CloudSyncQueue.Pump(cfg, 10, 10000);

            Assert.Equal("{\"kept\":1}", Encoding.UTF8.GetString(SteamCloudUtility.ReadFile("Kept/Kept.json")));
        }

        [Theory]
        [InlineData(1, 10000, 1)]
        [InlineData(5, 10000, 3)]
        [InlineData(5, 0, 0)]
        public void PumpRunsAtMostMaxOpsWithinTheBudget(int maxOps, int budgetMs, int expected)
        {
            TestHost.Start();
            var cfg = Config();
            foreach (var key in new[] { "P1", "P2", "P3" })
            {
                WriteLocal(key, "{}");
                CloudSyncQueue.EnqueueUploadProfile(key, cfg);
            }

            CloudSyncQueue.Pump(cfg, maxOps, budgetMs);

            Assert.Equal(expected, new[] { "P1", "P2", "P3" }.Count(k => InCloud(k + "/" + k + ".json")));
            // The queue keeps its order: the first ones queued went first.
            Assert.Equal(expected > 0, InCloud("P1/P1.json"));
        }

        [Fact]
        public void NothingIsSyncedOrDownloadedWhileTheCloudIsDisabled()
        {
            TestHost.Start();
            var cfg = Config();
            WriteLocal("Off", "{}");
            CloudSyncQueue.EnqueueUploadProfile("Off", cfg);
            SteamRemoteStorage.CloudEnabled = false;

            Assert.False(SteamCloudUtility.IsEnabled());
            CloudSyncQueue.Pump(cfg, 10, 10000);
            Assert.False(InCloud("Off/Off.json"));
            Assert.False(CloudProfileIndex.TryPullFromCloudAndMerge(cfg));
            Assert.Equal(0, SteamCloudProfileDownloader.DownloadAllProfilesToLocal(cfg));

            // The upload queued while disabled is kept and sent once the cloud is back.
            SteamRemoteStorage.CloudEnabled = true;
            CloudSyncQueue.Pump(cfg, 10, 10000);
            Assert.True(InCloud("Off/Off.json"));
        }

        [Theory]
        [InlineData(false, 1, "local")]
        [InlineData(true, 3, "cloud")]
        public void DownloadAllWritesCloudOnlyProfilesAndKeepsLocalFilesUnlessOverwrite(bool overwrite, int written, string localAfter)
        {
            TestHost.Start();
            var cfg = Config();
            SteamCloudUtility.WriteFile("Remote/Remote.json", Encoding.UTF8.GetBytes("remote"));
            SteamCloudUtility.WriteFile("Mine/Mine.json", Encoding.UTF8.GetBytes("cloud"));
            SteamCloudUtility.WriteFile("CloudProfiles.json", Encoding.UTF8.GetBytes("{\"profiles\":[\"Remote\",\"Mine\"]}"));
            SteamCloudUtility.WriteFile("Mine/Mine.keym", Encoding.UTF8.GetBytes("cloud"));
            WriteLocal("Mine", "local");
            File.WriteAllText(ProfilePaths.File("Mine", ".keym"), "local");

            Assert.Equal(written, SteamCloudProfileDownloader.DownloadAllProfilesToLocal(cfg, overwrite));

            // Profiles live under "AutoSave" in the persistent data path, one folder per key.
            string root = Path.Combine(Application.persistentDataPath, "AutoSave");
            Assert.Equal("remote", File.ReadAllText(Path.Combine(root, "Remote", "Remote.json")));
            Assert.Equal(localAfter, File.ReadAllText(Path.Combine(root, "Mine", "Mine.json")));
            Assert.Equal(localAfter, File.ReadAllText(Path.Combine(root, "Mine", "Mine.keym")));
            Assert.Contains("Remote", ProfilePipeline.ListProfiles());
        }
    }
}
