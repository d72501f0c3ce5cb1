using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class InstanceTests
    {
        static AutoSaveComponents Manager => Object.FindFirstObjectByType<AutoSaveComponents>();

        /// <summary>
        /// The guid field is non-public, so it is set by reflection; the string has to match the
        /// field name in PersistPrefabTag.
        /// </summary>
        internal static void Tag(GameObject prefab, string guid)
            => typeof(PersistPrefabTag).GetField("prefabGuid", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(prefab.AddComponent<PersistPrefabTag>(), guid);

        /// <summary>
        /// Clearing the cache after registering keeps lookups from serving entries left by an
        /// earlier test.
        /// </summary>
        internal static GlobalReferenceLibrary Library(params (string guid, string label, Object asset)[] items)
        {
            var lib = ScriptableObject.CreateInstance<GlobalReferenceLibrary>();
            foreach (var (guid, label, asset) in items) lib.entries.Add(new GlobalReferenceLibrary.Entry { guid = guid, label = label, asset = asset });
            Engine.RegisterResource("GlobalReferenceLibrary", lib);
            GlobalReferenceLibrary.ClearCache();
            return lib;
        }

        /// <summary>A level whose manager is a prefab instance, so its GUID survives reloads, and a crate prefab in the library.</summary>
        static GameObject StartLevel()
        {
            // The scene builder captures level and runs only on LoadScene, after level has been
            // assigned below.
            GameObject level = null;
            TestHost.Start(("Boot", () => { }), ("Level", () => Object.Instantiate(level)));
            level = Engine.CreatePrefab("World", root => root.AddComponent<AutoSaveComponents>());
            var crate = Engine.CreatePrefab("Crate", go =>
            {
                Tag(go, "crate-guid");
                go.AddComponent<Stats>();
                // A manager nested in the crate prefab; the adopt test checks that it is stripped
                // from registered instances.
                new GameObject("Embedded").AddComponent<AutoSaveComponents>().transform.SetParent(go.transform, false);
            });
            Library(("crate-guid", "Crate", crate));
            SceneManager.LoadScene("Level");
            Engine.Step();
            ProfileStorage.SetSelected(ProfilePipeline.Create("Slot"));
            return crate;
        }

        [Fact]
        public void SpawnedPrefabInstanceComesBackAfterTheSceneReloads()
        {
            var crate = StartLevel();
            var inst = AutoSaveInstanceAPI.SpawnAndRegister(crate, new Vector3(4, 5, 6), Quaternion.identity);
            // The spawned instance has to be saved before the reload, or Load has nothing to
            // restore.
            Engine.Step(2);

            SceneManager.LoadScene("Level");
            Engine.Step();
            // A reload alone must not bring the instance back; only Load may.
            Assert.Null(GameObject.Find(inst.name));
            Manager.Load();
            TestHost.Settle();

            var back = GameObject.Find(inst.name);
            Assert.NotNull(back);
            Assert.NotNull(back.GetComponent<Stats>());
            Assert.Equal(new Vector3(4, 5, 6), back.transform.position);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AdoptedInstanceIsSavedNowOrSoonWithoutItsEmbeddedManager(bool soon)
        {
            var crate = StartLevel();
            var inst = Object.Instantiate(crate);
            inst.name = "Adopted";
            var opts = AutoSaveInstanceAPI.Options.Default;
            // With immediate saving off, only SaveSoon or SaveNow writes the instance.
            opts.saveImmediately = false;
            AutoSaveInstanceAPI.RegisterExisting(inst, opts);
            // SaveSoon is requested before the move, so the deferred save must still pick up the
            // position set after it.
            if (soon) AutoSaveInstanceAPI.SaveSoon();
            inst.transform.position = new Vector3(1, 1, 1);
            if (!soon) AutoSaveInstanceAPI.SaveNow();
            Engine.Step();
            // Registration removes the embedded manager, inactive ones included, so it never saves
            // alongside the scene manager.
            Assert.Empty(inst.GetComponentsInChildren<AutoSaveComponents>(true));

            SceneManager.LoadScene("Level");
            Engine.Step();
            Manager.Load();
            TestHost.Settle();
            Assert.Equal(new Vector3(1, 1, 1), GameObject.Find("Adopted").transform.position);
        }
    }
}
