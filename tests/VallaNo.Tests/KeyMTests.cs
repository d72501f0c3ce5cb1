using System;
using System.IO;
using System.Text;
using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class Gauge : MonoBehaviour { public int level = 1; }

    public class KeyMTests
    {
        /// <summary>
        /// Four lines; the second, `  "hp": 42,`, is 11 characters long, which the KeyM cases below
        /// rely on.
        /// </summary>
        const string Text = "{\n  \"hp\": 42,\n  \"name\": \"Valla\"\n}";

        /// <summary>Turns the sidecar on, as the game's settings do; KeyM takes its key from them.</summary>
        static AutoSaveConfig SidecarSettings()
        {
            var cfg = AutoSaveConfig.Instance;
            cfg.keyMWriteOnSave = cfg.keyMVerifyOnLoad = true;
            // A ratio of 1 samples every character, so a single changed digit fails verification.
            cfg.keyMSampleRatio = 1f;
            return cfg;
        }

        /// <summary>Saves a manager holding a Gauge at level 7 with the sidecar on, then sets the live level to 1.</summary>
        static (AutoSaveComponents mgr, Gauge gauge, string key) SaveGauge()
        {
            TestHost.Start(("Level", () => { }));
            var go = new GameObject("Holder");
            var mgr = go.AddComponent<AutoSaveComponents>();
            var gauge = go.AddComponent<Gauge>();
            mgr.RegisterComponent(gauge);
            mgr.SetFieldSaved(gauge, "level");
            Engine.Step();
            SidecarSettings();
            gauge.level = 7;
            mgr.Save();
            gauge.level = 1;
            return (mgr, gauge, ProfileStorage.Selected);
        }

        /// <summary>Changes the saved level from 7 to 9 on disk; returns the 1-based line and the index of the change.</summary>
        static (int line, int index) EditSavedLevel(string key)
        {
            var path = ProfilePaths.File(key, ".json");
            var lines = File.ReadAllText(path).Split('\n');
            // The save file is pretty-printed, so the entry reads "valueJson": "7" with a space
            // after the colon.
            int l = Array.FindIndex(lines, s => s.Contains("\"valueJson\": \"7\""));
            // The index is 0-based within the line, while the returned line number is 1-based, as
            // in the failure message.
            int i = lines[l].IndexOf('7');
            lines[l] = lines[l].Replace("\"7\"", "\"9\"");
            File.WriteAllText(path, string.Join("\n", lines));
            return (l + 1, i);
        }

        internal static string Log(Action act)
        {
            var log = new StringBuilder();
            Action<string, string, LogType, UnityEngine.Object> h = (m, s, t, c) => log.AppendLine(m);
            ConsoleBridge.OnMessage += h;
            // The handler is removed in finally, so a throwing act leaves nothing subscribed for
            // later tests.
            try { act(); } finally { ConsoleBridge.OnMessage -= h; }
            return log.ToString();
        }

        [Fact]
        public void SavedProfileGetsItsSidecarAndItsUntouchedFileLoads()
        {
            var (mgr, gauge, key) = SaveGauge();
            Assert.True(File.Exists(ProfilePaths.File(key, ".keym")));

            var log = Log(() => { mgr.Load(); TestHost.Settle(); });
            Assert.Equal(7, gauge.level);
            Assert.DoesNotContain("KeyM verification FAILED", log);
            // When verification passes, the public read returns the file exactly as it is on disk.
            Assert.Equal(File.ReadAllText(ProfilePaths.File(key, ".json")), CoreSaveSystem.ReadSaveFile_Public(key, AutoSaveConfig.Instance));
        }

        [Theory]
        [InlineData(false, false, 9)]
        [InlineData(true, false, 1)]
        [InlineData(false, true, 1)]
        public void EditedFileFailsAtItsLineAndTheSettingsDecideTheLoad(bool blocks, bool remove, int level)
        {
            var (mgr, gauge, key) = SaveGauge();
            AutoSaveConfig.Instance.keyMFailBlocksLoad = blocks;
            AutoSaveConfig.Instance.keyMFailRemoveProfile = remove;
            var (line, index) = EditSavedLevel(key);

            var log = Log(() => { mgr.Load(); TestHost.Settle(); });
            Assert.Contains($"KeyM verification FAILED (line {line}, index {index})", log);
            Assert.Equal(level, gauge.level);
            Assert.Equal(!remove, File.Exists(ProfilePaths.File(key, ".json")));
        }

        [Fact]
        public void EditedFileWhoseSidecarIsGoneFailsAsWell()
        {
            var (mgr, gauge, key) = SaveGauge();
            EditSavedLevel(key);
            File.Delete(ProfilePaths.File(key, ".keym"));

            // Once the sidecar is gone, an edited file yields no blob to load.
            Assert.Null(CoreSaveSystem.PrepareRunnerBlobFor(key, mgr));
            mgr.Load();
            TestHost.Settle();
            Assert.Equal(1, gauge.level);

            // A RAM session takes the file in without a sidecar.
            AutoSaveConfig.Instance.runtimeMode = AutoSaveConfig.RuntimeSaveLoadMode.RamOnly;
            CoreSaveSystem.EnsureRamProfilePrimed(key, forceReload: true);
            mgr.Load();
            TestHost.Settle();
            Assert.Equal(1, gauge.level);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NewProfileLoadsWhatItSavesUnderTheSidecarSettings(bool ram)
        {
            var (mgr, gauge, _) = SaveGauge();
            // Removal is switched on so that a fresh profile with nothing saved yet would be
            // deleted if it were wrongly judged to fail.
            AutoSaveConfig.Instance.keyMFailRemoveProfile = true;
            if (ram) AutoSaveConfig.Instance.runtimeMode = AutoSaveConfig.RuntimeSaveLoadMode.RamOnly;
            var key = ProfilePipeline.Create("Fresh");
            ProfileStorage.SetSelected(key);

            var log = Log(() => { mgr.Load(); TestHost.Settle(); gauge.level = 5; mgr.Save(); gauge.level = 1; mgr.Load(); TestHost.Settle(); });
            Assert.Equal(5, gauge.level);
            Assert.DoesNotMatch("FAILED|blocked", log);
        }

        [Theory]
        [InlineData(false, false, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void PublicReadHandsOutOrWithholdsAnEditedFileBySettings(bool blocks, bool remove, bool handedOut)
        {
            var (_, _, key) = SaveGauge();
            var (line, index) = EditSavedLevel(key);
            var edited = File.ReadAllText(ProfilePaths.File(key, ".json"));
            // The game starts again and reads the profile before it saves anything.
            TestHost.Reset(Application.persistentDataPath);
            TestHost.Boot();
            var cfg = SidecarSettings();
            cfg.keyMFailBlocksLoad = blocks;
            cfg.keyMFailRemoveProfile = remove;

            string json = null;
            var log = Log(() => json = CoreSaveSystem.ReadSaveFile_Public(key, cfg));
            Assert.Contains($"(line {line}, index {index})", log);
            // A withheld file comes back as an empty string, not null.
            Assert.Equal(handedOut ? edited : string.Empty, json);
            Assert.Equal(!remove, File.Exists(ProfilePaths.File(key, ".json")));
        }

        /// <summary>A RAM session's save makes a fresh sidecar, so its own load and its flush pass.</summary>
        [Fact]
        public void RamSaveMakesAFreshSidecarThatItsLoadAndFlushPass()
        {
            var (mgr, gauge, key) = SaveGauge();
            AutoSaveConfig.Instance.runtimeMode = AutoSaveConfig.RuntimeSaveLoadMode.RamOnly;
            var other = ProfilePipeline.Create("Other", select: false);
            ProfileStorage.SetSelected(other);
            ProfileStorage.SetSelected(key);
            gauge.level = 8;
            mgr.Save();
            gauge.level = 1;

            // Selecting the other profile flushes the RAM session, so the file on disk must hold 8
            // afterwards.
            var log = Log(() => { mgr.Load(); TestHost.Settle(); ProfileStorage.SetSelected(other); });
            Assert.Equal(8, gauge.level);
            Assert.DoesNotContain("FAILED", log);
            Assert.Contains("\"valueJson\": \"8\"", File.ReadAllText(ProfilePaths.File(key, ".json")));
        }

        [Theory]
        [InlineData("{\n  \"hp\": 43,\n  \"name\": \"Valla\"\n}", 1f, "aad", 2, 9)]   // sampled character changed
        [InlineData("{\n  \"hp\": 420,\n  \"name\": \"Valla\"\n}", 0f, "aad", 2, 11)] // unsampled line, other length
        [InlineData("{\n  \"hp\": 42,\n  \"name\": \"Valla\"\n}\n", 1f, "aad", 5, 0)] // line added
        [InlineData(Text, 1f, "other", -1, -1)]                                        // other AAD: sidecar does not open
        public void ChangedTextOrOtherAadFailsWithItsLineAndIndex(string text, float ratio, string aad, int line, int index)
        {
            KeyM.ConfigureProtector(new byte[32], new byte[32]);
            // The blob is always made from Text with "aad"; only the checked text, the ratio and
            // the verify AAD vary.
            var blob = KeyM.CreateEncryptedKey(Text, ratio, 0, "aad");
            Assert.False(KeyM.VerifyText(text, blob, aad, out int badLine, out int badIndex));
            Assert.Equal((line, index), (badLine, badIndex));
        }
    }
}
