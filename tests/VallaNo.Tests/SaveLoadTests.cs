using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public enum Mood { Calm, Angry }

    /// <summary>
    /// One field per kind of value the save must carry: int, a string with quotes and backslash,
    /// struct, list, object reference, enum, decimal, and dictionaries with string and int keys.
    /// </summary>
    public class Stats : MonoBehaviour
    {
        public int hp = 10;
        public string title = "plain";
        public Vector3 spot;
        public List<int> items = new List<int>();
        public GameObject target;
        public Mood mood;
        public decimal price;
        public Dictionary<string, int> scores = new Dictionary<string, int>();
        public Dictionary<int, string> byId = new Dictionary<int, string>();
    }

    public class SaveLoadTests
    {
        /// <summary>
        /// Looked up on every use, because a load can replace scene objects; tests re-read StatsOfA
        /// after loading.
        /// </summary>
        internal static AutoSaveComponents Manager => Object.FindFirstObjectByType<AutoSaveComponents>();
        internal static Stats StatsOfA => GameObject.Find("A").GetComponent<Stats>();

        /// <summary>A level held as a prefab, as a scene file holds its objects: a manager with A (Stats) and B registered.</summary>
        static GameObject LevelPrefab() => Engine.CreatePrefab("World", root =>
        {
            var mgr = new GameObject("Manager").AddComponent<AutoSaveComponents>();
            mgr.transform.SetParent(root.transform, false);
            var a = new GameObject("A");
            a.transform.SetParent(root.transform, false);
            var stats = a.AddComponent<Stats>();
            var b = new GameObject("B");
            b.transform.SetParent(root.transform, false);
            // Every component on root, A and B is registered, then each Stats field is marked as
            // saved by name.
            mgr.RegisterAllComponentsOn(root);
            mgr.RegisterAllComponentsOn(a);
            mgr.RegisterAllComponentsOn(b);
            foreach (var f in new[] { "hp", "title", "spot", "items", "target", "mood", "price", "scores", "byId" }) mgr.SetFieldSaved(stats, f);
        });

        internal static string StartLevel()
        {
            TestHost.Reset();
            var prefab = LevelPrefab();
            // Two scenes built from the same prefab, so a test can switch to "Other" and still
            // find the same kind of manager.
            TestHost.Boot(("Level", () => Object.Instantiate(prefab)), ("Other", () => Object.Instantiate(prefab)));
            var key = ProfilePipeline.Create("Slot");
            ProfileStorage.SetSelected(key);
            return key;
        }

        [Fact]
        public void SaveThenLoadRestoresValuesAndObjects()
        {
            var key = StartLevel();
            var stats = StatsOfA;
            stats.byId[7] = "old";
            Manager.Save(); // the member paths of Stats are known from here on: byId[7], and no key of scores
            stats.hp = 42; stats.title = "say \"hi\" \\ bye"; stats.spot = new Vector3(1, 2, 3);
            stats.items = new List<int> { 4, 5 }; stats.target = GameObject.Find("B"); stats.mood = Mood.Angry; stats.price = 2.5m;
            stats.scores = new Dictionary<string, int> { ["ann"] = 3, ["bob"] = 4 };
            stats.byId = new Dictionary<int, string> { [7] = "seven", [8] = "eight" };
            GameObject.Find("B").transform.position = new Vector3(7, 8, 9);
            // A null entry at the front of the property list; the save must pass over it.
            Manager.componentProfiles.Find(p => p.component is Stats).properties.Insert(0, null);
            Manager.Save();

            var file = ProfilePaths.File(key, ".json");
            // The profile file holds this manager's data under its guid.
            Assert.Contains(Manager.ManagerGuid, File.ReadAllText(file));

            stats.hp = 1; stats.title = "x"; stats.spot = Vector3.zero; stats.items = new List<int>(); stats.target = null; stats.mood = Mood.Calm; stats.price = 0m;
            stats.scores = new Dictionary<string, int>(); stats.byId = new Dictionary<int, string>();
            // B is destroyed and Extra is registered after the save; the load must bring B back
            // and remove Extra.
            Object.Destroy(GameObject.Find("B"));
            var extra = new GameObject("Extra");
            Manager.RegisterAllComponentsOn(extra);
            // One step so the destroy takes effect before loading.
            Engine.Step();

            Manager.Load();
            TestHost.Settle();

            // Fetched again after the load.
            stats = StatsOfA;
            Assert.Equal(42, stats.hp);
            Assert.Equal("say \"hi\" \\ bye", stats.title);
            Assert.Equal(new Vector3(1, 2, 3), stats.spot);
            Assert.Equal(new[] { 4, 5 }, stats.items);
            Assert.Equal(Mood.Angry, stats.mood);
            Assert.Equal(2.5m, stats.price);
            Assert.Equal(new Dictionary<string, int> { ["ann"] = 3, ["bob"] = 4 }, stats.scores);
            Assert.Equal(new Dictionary<int, string> { [7] = "seven", [8] = "eight" }, stats.byId);
            var b = GameObject.Find("B");
            Assert.NotNull(b);
            Assert.Equal(new Vector3(7, 8, 9), b.transform.position);
            // The reference resolves to the B that exists after the load.
            Assert.Equal(b, stats.target);
            Assert.Null(GameObject.Find("Extra"));
        }

        [Fact]
        public void TwoComponentsOfOneTypeOnAnObjectKeepTheirOwnValues()
        {
            StartLevel();
            var b = GameObject.Find("B");
            // Two components of the same type on one object, told apart only by their order.
            var pair = new[] { b.AddComponent<Stats>(), b.AddComponent<Stats>() };
            foreach (var s in pair) { Manager.RegisterComponent(s); Manager.SetFieldSaved(s, "hp"); }
            pair[0].hp = 1; pair[1].hp = 2;
            Manager.Save();
            pair[0].hp = pair[1].hp = 0;

            Manager.Load();
            TestHost.Settle();
            Assert.Equal(new[] { 1, 2 }, b.GetComponents<Stats>().Select(s => s.hp));
        }

        [Fact]
        public void RehydrateSkipsAnObjectWithoutAGuidOrComponentsWithoutReflectionDataAndRestoresTheRest()
        {
            var key = StartLevel();
            StatsOfA.hp = 42;
            Manager.Save();
            // The blob is edited in memory only; the file stays as saved.
            Assert.True(CoreSaveSystem.TryLoadManagerBlob(key, Manager.ManagerGuid, out var blob));
            blob.objects.Single(o => o.name == "B").objectGuid = null;
            blob.objects.Single(o => o.name.StartsWith("World")).components.ForEach(cs => cs.reflectionData = null);
            StatsOfA.hp = 1;

            // B without a guid and the World components without reflection data are skipped; A
            // still gets its 42.
            AutoSaveRehydrateUtility.RehydrateManagerObjects(blob, Manager.componentList, Manager.componentProfiles);
            Assert.Equal(42, StatsOfA.hp);
        }

        [Fact]
        public void RebuildingAnObjectOutsideALoadSkipsWhatItCannotPlaceAndGoesOn()
        {
            var key = StartLevel();
            var a = GameObject.Find("A");
            a.AddComponent<Refs>();
            Manager.RegisterAllComponentsOn(a);
            Manager.Save();
            Assert.True(CoreSaveSystem.TryLoadManagerBlob(key, Manager.ManagerGuid, out var blob));
            var saved = blob.objects.Single(o => o.name == "A");
            saved.components.Last().reflectionData.entries.Single(e => e.path == "__isDestroyed").valueJson = "true"; // Refs, saved after Stats

            // Outside a load, a component saved as destroyed marks its profile removed instead of
            // stopping the rebuild.
            AutoSaveRehydrateUtility.RebuildSingleObject(saved, Manager.componentList, Manager.componentProfiles);
            Assert.True(Manager.componentProfiles.Single(p => p.component is Refs).isRemoved);
        }

        [Fact]
        public void LoadOfAProfileWithoutFileLeavesTheSceneAndCompletes()
        {
            var key = StartLevel();
            StatsOfA.hp = 77;
            bool done = false;
            // Nothing has been saved for the new profile; the load must still call back and leave
            // scene values alone.
            CoreSaveSystem.LoadManagerByFields(key, Manager, onCompleted: _ => done = true);
            // Ten frames are given for the empty load to call back.
            Engine.Step(10);
            Assert.True(done);
            Assert.Equal(77, StatsOfA.hp);
            Assert.False(CoreSaveSystem.HasManagerData(key, Manager.ManagerGuid));
        }

        [Fact]
        public void ObjectSavedAsDestroyedIsDestroyedAgainAfterTheSceneReloads()
        {
            StartLevel();
            // The first save records B alive; the second records it destroyed.
            Manager.Save();
            Object.Destroy(GameObject.Find("B"));
            Engine.Step();
            Manager.Save();

            // Reloading the scene brings B back; only the load destroys it again.
            SceneManager.LoadScene("Level");
            Engine.Step();
            Assert.NotNull(GameObject.Find("B"));
            Manager.Load();
            TestHost.Settle();
            Assert.Null(GameObject.Find("B"));
        }

        [Fact]
        public void BatchedApplyYieldsOnceAFrameHasSpentItsBudget()
        {
            var key = StartLevel();
            Manager.Save();
            Assert.True(CoreSaveSystem.TryLoadManagerBlob(key, Manager.ManagerGuid, out var blob));

            // Each entry takes a millisecond, so batches of one under a 3 ms budget fit at most three to a frame.
            int done = 0, last = 0, most = 0;
            // Batch size 1, budget 3 ms; the callback's first argument is the running count
            // applied.
            var apply = CoreSaveSystem.ApplyValuesWithDependenciesBatched(Manager, blob, 1, 3, (d, t, _) => { done = d; System.Threading.Thread.Sleep(1); });
            // The jump in the count between yields is the number applied in one frame.
            while (apply.MoveNext()) { most = System.Math.Max(most, done - last); last = done; }
            // The last frame's jump is only known after the loop ends.
            Assert.InRange(System.Math.Max(most, done - last), 1, 3);
        }

        [Fact]
        public void SceneBlockOfAnotherSceneIsSkippedUnlessMismatchIsAllowed()
        {
            var key = StartLevel();
            StatsOfA.hp = 5;
            Manager.Save();
            SceneManager.LoadScene("Other");
            Engine.Step();

            // By default the block saved in "Level" is skipped while "Other" is active, so hp
            // stays at the prefab's 10.
            CoreSaveSystem.LoadManagerByFields(key, Manager);
            TestHost.Settle();
            Assert.Equal(10, StatsOfA.hp);

            CoreSaveSystem.LoadManagerByFields(key, Manager, skipIfSceneMismatch: false);
            TestHost.Settle();
            Assert.Equal(5, StatsOfA.hp);
        }

        [Fact]
        public void LegacyFlatManagersAreMigratedOnLoad()
        {
            var key = StartLevel();
            StatsOfA.hp = 33;
            Manager.Save();
            var file = ProfilePaths.File(key, ".json");
            var c = JsonUtility.FromJson<ProfileSave>(File.ReadAllText(file));
            // Rewritten into the flat layout: managers at the top level and no scenes.
            c.managers = c.scenes[0].managers;
            c.scenes = new List<SceneSave>();
            File.WriteAllText(file, JsonUtility.ToJson(c));
            StatsOfA.hp = 1;

            Manager.Load();
            TestHost.Settle();
            Assert.Equal(33, StatsOfA.hp);
            // After the load, the manager's data is found again with its objects.
            Assert.True(CoreSaveSystem.TryLoadManagerBlob(key, Manager.ManagerGuid, out var blob));
            Assert.NotEmpty(blob.objects);
        }

        [Fact]
        public void FlagsAndQueriesReadTheSavedProfile()
        {
            var key = StartLevel();
            var guid = Manager.ManagerGuid;
            // There is no flag before the first save; that save sets "baseline" to true.
            Assert.False(CoreSaveSystem.TryReadManagerFlag(key, guid, "baseline", out _));
            Manager.Save();

            Assert.True(CoreSaveSystem.TryReadManagerFlag(key, guid, "baseline", out var baseline) && baseline);
            // A flag set to false is still found, so being present and being true are separate.
            CoreSaveSystem.SetManagerFlag(key, guid, "seen", false);
            Assert.True(CoreSaveSystem.TryReadManagerFlag(key, guid, "seen", out var seen));
            Assert.False(seen);
            Assert.True(CoreSaveSystem.HasManagerDataExact(key, guid));
            var statsProfile = Manager.componentProfiles.Find(p => p.component is Stats);
            Assert.True(CoreSaveSystem.HasComponentData(key, guid, statsProfile.guid));
            Assert.True(CoreSaveSystem.TryGetLastSceneName(key, out var last));
            Assert.Equal("Level", last);
        }

        [Fact]
        public void AProfileReadWhileHalfWrittenIsReadAgainOnceWhole()
        {
            var key = StartLevel();
            var guid = Manager.ManagerGuid;
            Manager.Save();
            var file = ProfilePaths.File(key, ".json");
            var text = File.ReadAllText(file);

            // A new run reads the file while it is half written, then once it is whole again.
            TestHost.Reset(Application.persistentDataPath);
            TestHost.Boot();
            // Half a file reads as no data; the whole text written again reads as data, so the
            // failed read is not kept.
            File.WriteAllText(file, text.Substring(0, text.Length / 2));
            Assert.False(CoreSaveSystem.HasManagerDataExact(key, guid));
            File.WriteAllText(file, text);
            Assert.True(CoreSaveSystem.HasManagerDataExact(key, guid));
        }

        [Fact]
        public void PruneDropsEntriesWhoseToggleWasTurnedOff()
        {
            var key = StartLevel();
            Manager.Save();
            var stats = StatsOfA;
            Manager.SetFieldSaved(stats, "hp", false);
            // A null entry again, which pruning must pass over.
            Manager.componentProfiles.Find(p => p.component is Stats).properties.Insert(0, null);
            // Removes entries whose toggle is now off; other saved fields such as "title" stay.
            CoreSaveSystem.PruneObsoleteEntries(key, Manager.ManagerGuid, Manager.componentProfiles);
            Assert.True(CoreSaveSystem.TryLoadManagerBlob(key, Manager.ManagerGuid, out var blob));
            var paths = blob.objects.SelectMany(o => o.components).SelectMany(cs => cs.reflectionData.entries).Select(e => e.path).ToList();
            Assert.DoesNotContain("hp", paths);
            Assert.Contains("title", paths);
        }
    }
}
