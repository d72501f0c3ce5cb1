using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    /// <summary>
    /// Only hp is marked saved, so mood can reach a save only through the journal.
    /// </summary>
    public class Health : MonoBehaviour
    {
        public int hp = 10;
        public Mood mood;
    }

    public class JournalTests
    {
        static AutoSaveComponents Manager => Object.FindFirstObjectByType<AutoSaveComponents>();

        /// <summary>A level with a manager saving hp of A, and C outside the manager.</summary>
        static string StartLevel()
        {
            GameObject prefab = null;
            TestHost.Start(("Boot", () => { }), ("Level", () => Object.Instantiate(prefab)));
            prefab = Engine.CreatePrefab("World", root =>
            {
                var mgr = new GameObject("Manager").AddComponent<AutoSaveComponents>();
                mgr.transform.SetParent(root.transform, false);
                var a = new GameObject("A");
                a.transform.SetParent(root.transform, false);
                var health = a.AddComponent<Health>();
                mgr.RegisterAllComponentsOn(a);
                // Only hp is marked. Nothing registers C with a manager.
                mgr.SetFieldSaved(health, "hp");
                new GameObject("C").AddComponent<Health>().transform.SetParent(root.transform, false);
            });
            SceneManager.LoadScene("Level");
            Engine.Step();
            var key = ProfilePipeline.Create("Slot");
            ProfileStorage.SetSelected(key);
            return key;
        }

        [Fact]
        public void LiveEditIsJournaledAndWinsOverTheSnapshotOnSave()
        {
            var key = StartLevel();
            DeltaJournal.Init(key);
            var a = GameObject.Find("A").GetComponent<Health>();
            DeltaJournal.Set(Manager, a, "hp", 99);
            DeltaJournal.Set(Manager, a, "mood", Mood.Angry);

            // The sidecar is written on each Set, with each value stored as a JSON string, so 99
            // appears as "99".
            var sidecar = Path.Combine(Application.persistentDataPath, key + ".journal.json");
            Assert.Contains("\"valueJson\":\"99\"", File.ReadAllText(sidecar));
            // A second Init reads both entries back from the sidecar.
            DeltaJournal.Init(key);
            Assert.Equal(2, DeltaJournal.Capture().Count);

            Manager.Save();
            // The live values are changed after the save, so the load must bring back the
            // journaled 99 and Angry.
            a.hp = 1; a.mood = Mood.Calm;
            Manager.Load();
            TestHost.Settle();
            Assert.Equal(99, a.hp);
            Assert.Equal(Mood.Angry, a.mood);
        }

        [Fact]
        public void JournalEntryOfAnObjectMissingFromTheSnapshotIsDropped()
        {
            var key = StartLevel();
            DeltaJournal.Init(key);
            var c = GameObject.Find("C");
            DeltaJournal.Set(Manager, c.GetComponent<Health>(), "hp", 55);
            var cGuid = c.GetComponent<UniqueId>().Id;
            Object.Destroy(c);
            Engine.Step();

            Manager.Save();
            var saved = File.ReadAllText(ProfilePaths.File(key, ".json"));
            Assert.Contains(GameObject.Find("A").GetComponent<UniqueId>().Id, saved);
            Assert.DoesNotContain(cGuid, saved);
            Assert.Single(DeltaJournal.Capture());

            // Clear must also empty what Init reads from disk, or the fresh Init would find the
            // old entry.
            DeltaJournal.Clear();
            DeltaJournal.Init(key);
            Assert.Empty(DeltaJournal.Capture());
        }
    }
}
