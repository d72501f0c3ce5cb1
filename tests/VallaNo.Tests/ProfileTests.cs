using System.IO;
using System.Linq;
using UnityEngine;
using VallaNo.Runtime;
using Xunit;
using static VallaNo.Tests.SaveLoadTests;

namespace VallaNo.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// The index is read from disk on every use, so each assertion sees what was actually
        /// written.
        /// </summary>
        static string IndexText => File.ReadAllText(Path.Combine(ProfilePaths.Root, "GlobalProfile.runtime.json"));

        [Fact]
        public void CreateSelectRenameAndDeleteShowInTheIndexOnDisk()
        {
            TestHost.Start();
            int changes = 0;
            // Counts every ProfilesChanged raise; the test only requires at least one.
            ProfileStorage.ProfilesChanged += () => changes++;
            var a = ProfilePipeline.Create("Hero");
            // A second create with a name already in use gets a suffix: "Hero" then "Hero 1".
            var b = ProfilePipeline.Create("Hero");
            Assert.Equal(new[] { "Hero", "Hero 1" }, new[] { a, b });
            ProfileStorage.SetSelected(a);
            Assert.Equal("Hero", ProfileStorage.Selected);

            // A whitespace-only name is refused both as the new name and as the key being renamed.
            Assert.False(ProfilePipeline.Rename(b, "   "));
            Assert.False(ProfilePipeline.Rename("   ", "Mage"));
            Assert.True(ProfilePipeline.Rename(b, "Mage"));
            Assert.Contains("\"Mage\"", IndexText);
            Assert.True(Directory.Exists(ProfilePaths.Dir("Mage")));

            Assert.True(ProfilePipeline.Delete("Mage"));
            Assert.DoesNotContain("\"Mage\"", IndexText);
            Assert.False(Directory.Exists(ProfilePaths.Dir("Mage")));
            // The deleted key stays listed in the tombstone file even after its folder and index
            // entry are gone.
            Assert.Contains("Mage", File.ReadAllText(Path.Combine(ProfilePaths.Root, "ProfileTombstones.json")));
            Assert.True(changes > 0);

            // Renamed to the deleted name, whose folder a failed delete left behind, the profile takes it over.
            Directory.CreateDirectory(ProfilePaths.Dir("Mage"));
            // The leftover folder holds a save and a stray file; after the rename, the target save
            // must be byte for byte what a had.
            File.WriteAllText(ProfilePaths.File("Mage", ".json"), "{}");
            File.WriteAllText(Path.Combine(ProfilePaths.Dir("Mage"), a + ".json"), "{}");
            // Captured before the rename so the moved save can be compared exactly.
            var save = File.ReadAllText(ProfilePaths.File(a, ".json"));
            Assert.True(ProfilePipeline.Rename(a, "Mage"));
            Assert.Equal(save, File.ReadAllText(ProfilePaths.File("Mage", ".json")));
            // Restarting on the same persistent path shows that the takeover was written to the
            // index on disk.
            TestHost.Reset(Application.persistentDataPath);
            TestHost.Boot();
            Assert.Contains("Mage", ProfileStorage.All);
        }

        [Fact]
        public void TombstonedKeyDoesNotComeBackOnReconcile()
        {
            TestHost.Start();
            var key = ProfilePipeline.Create("Ghost");
            ProfilePipeline.Delete(key);
            // Puts back a folder and a well-formed save under the deleted key; reconcile still
            // leaves the key out.
            Directory.CreateDirectory(ProfilePaths.Dir(key));
            File.WriteAllText(ProfilePaths.File(key, ".json"), "{\"lastSceneName\":\"\",\"scenes\":[],\"managers\":[]}");
            ProfileStorage.ReconcileIndexWithStorage();
            Assert.DoesNotContain(key, ProfileStorage.All);

            var orphan = "Orphan";
            Directory.CreateDirectory(ProfilePaths.Dir(orphan));
            File.WriteAllText(ProfilePaths.File(orphan, ".json"), "{}");
            // A folder with a save and no tombstone is adopted into the index, even with a "{}"
            // body.
            ProfileStorage.ReconcileIndexWithStorage();
            Assert.Contains(orphan, ProfileStorage.All);
        }

        [Fact]
        public void ManagerProfileOperationsSwitchAndLoadEachProfilesValues()
        {
            StartLevel();
            var first = ProfileStorage.Selected;
            StatsOfA.hp = 1;
            Manager.Save();
            Manager.CreateProfileWithName("Second");
            Assert.Equal("Second", ProfileStorage.Selected);
            StatsOfA.hp = 2;
            Manager.Save();

            Manager.SelectProfileManaged(first);
            // Selecting a profile loads over several frames; Settle lets the load finish before
            // values are read.
            TestHost.Settle();
            Assert.Equal(1, StatsOfA.hp);
            // With only two profiles, stepping back from the first reaches Second.
            Manager.PrevProfile();
            TestHost.Settle();
            Assert.Equal(2, StatsOfA.hp);
            Assert.Contains("Second", Manager.ListProfilesManaged());

            Manager.DeleteCurrentProfile();
            Assert.DoesNotContain("Second", ProfileStorage.All);
            // Deleting the selected profile moves the selection off it.
            Assert.NotEqual("Second", ProfileStorage.Selected);
        }

        [Fact]
        public void BestProfileForContinueSkipsProfilesWithoutScene()
        {
            TestHost.Start();
            var a = ProfilePipeline.Create("A");
            var b = ProfilePipeline.Create("B");
            ProfileStorage.SetSelected(a);
            // A profile rejected by the predicate is skipped even when it is selected.
            Assert.Equal(b, ProfileStorage.GetBestProfileForContinue(k => k == b));
            // When every profile passes the predicate, the selected one is returned.
            Assert.Equal(a, ProfileStorage.GetBestProfileForContinue(k => true));
        }

        [Fact]
        public void RamSessionSavesInRamAndReachesDiskOnProfileChange()
        {
            var key = StartLevel();
            // Set after StartLevel, so the file already holds the stub that a RAM save must leave
            // untouched.
            AutoSaveConfig.Instance.runtimeMode = AutoSaveConfig.RuntimeSaveLoadMode.RamOnly;
            var file = ProfilePaths.File(key, ".json");
            var stub = File.ReadAllText(file);
            StatsOfA.hp = 55;
            Manager.Save();
            Assert.Equal(stub, File.ReadAllText(file));

            StatsOfA.hp = 3;
            // In RamOnly mode, Load reads the RAM copy: 55 comes back although the file never
            // received it.
            Manager.Load();
            TestHost.Settle();
            Assert.Equal(55, StatsOfA.hp);

            // Renamed mid-session, the selected profile's RAM save goes to the new name on the switch.
            Assert.True(ProfilePipeline.Rename(key, "Renamed"));
            var other = ProfilePipeline.Create("Other", select: false);
            // Switching the selection is what writes the RAM save to disk.
            ProfileStorage.SetSelected(other);
            Assert.Contains("\"hp\"", File.ReadAllText(ProfilePaths.File("Renamed", ".json")));
            // The file under the old name is gone after the rename.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SavingOnDefaultPromotesItAndNeverWritesDefault()
        {
            TestHost.Reset();
            // LevelPrefab is private to SaveLoadTests, so it is reached by reflection.
            var prefab = typeof(SaveLoadTests).GetMethod("LevelPrefab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            TestHost.Boot(("Level", () => Object.Instantiate((GameObject)prefab)));
            AutoSaveConfig.Instance.runtimeMode = AutoSaveConfig.RuntimeSaveLoadMode.RamOnly;
            Assert.Equal("Default", ProfileStorage.Selected);
            StatsOfA.hp = 9;
            // Saving while "Default" is selected moves the selection to a new profile.
            Manager.Save();

            var promoted = ProfileStorage.Selected;
            Assert.NotEqual("Default", promoted);
            // Passes if "Default" has no file, or if its file holds no "hp".
            Assert.False(File.Exists(ProfilePaths.File("Default", ".json")) && File.ReadAllText(ProfilePaths.File("Default", ".json")).Contains("\"hp\""));
            // Switching away writes the RAM save into the promoted profile's file.
            ProfileStorage.SetSelected(ProfilePipeline.Create("Next", select: false));
            Assert.Contains("\"hp\"", File.ReadAllText(ProfilePaths.File(promoted, ".json")));
        }
    }
}
