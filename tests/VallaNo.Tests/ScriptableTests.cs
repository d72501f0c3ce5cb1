using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class Inventory : ScriptableObject
    {
        public int coins;
        public string title = "none";
        public List<string> items = new List<string>();
    }

    /// <summary>
    /// Card derives from ScriptableWithId. Deck holds a Card so a reference between assets goes
    /// through the JSON.
    /// </summary>
    public class Card : ScriptableWithId
    {
        public int power;
    }

    public class Deck : ScriptableObject
    {
        public Card top;
    }

    public class ScriptableTests
    {
        /// <summary>
        /// Each asset is named because the save blocks record scriptables by name, as the asserts
        /// below show.
        /// </summary>
        static Inventory Asset(string name)
        {
            var so = ScriptableObject.CreateInstance<Inventory>();
            so.name = name;
            return so;
        }

        [Fact]
        public void ScriptableFieldsComeBackFromTheGlobalAndTheSceneBlock()
        {
            TestHost.Start(("Level", () => { }));
            var key = ProfilePipeline.Create("Slot");
            ProfileStorage.SetSelected(key);
            var shared = Asset("Shared");
            var local = Asset("Local");
            var mgr = new GameObject("SO").AddComponent<ScriptableObjectManager>();
            mgr.globalScriptables.Add(shared);
            mgr.localScriptables.Add(local);
            shared.coins = 7; shared.items = new List<string> { "key" };
            local.title = "cave";
            // Globals go to the "__GLOBAL__" block and locals to the active scene's block.
            mgr.SaveAll();

            var c = JsonUtility.FromJson<ProfileSave>(File.ReadAllText(ProfilePaths.File(ProfileStorage.Selected, ".json")));
            Assert.Equal("Shared", c.scenes.Single(s => s.sceneName == "__GLOBAL__").scriptables.Single().name);
            Assert.Equal("Local", c.scenes.Single(s => s.sceneName == "Level").scriptables.Single().name);

            // The lists are replaced, not cleared, so the assert checks restored content, not the
            // same list object.
            shared.coins = 0; shared.items = new List<string>(); local.title = "x";
            mgr.LoadAll();
            Assert.Equal(7, shared.coins);
            Assert.Equal(new[] { "key" }, shared.items);
            Assert.Equal("cave", local.title);
        }

        [Fact]
        public void ASaveWhoseReadFailsLeavesTheProfileAsItWas()
        {
            TestHost.Start(("Level", () => { }));
            ProfileStorage.SetSelected(ProfilePipeline.Create("Slot"));
            var shared = Asset("Shared");
            var local = Asset("Local");
            var mgr = new GameObject("SO").AddComponent<ScriptableObjectManager>();
            mgr.globalScriptables.Add(shared);
            mgr.localScriptables.Add(local);
            mgr.SaveAll();
            var file = ProfilePaths.File(ProfileStorage.Selected, ".json");
            var saved = File.ReadAllText(file);

            // Another program holds the file while it is read, and lets it go just after.
            FileStream held = null;
            // held is reassigned on each pass, so the log handler releases whichever lock is
            // current; the later Dispose on an already closed stream does nothing.
            System.Action<string, string, LogType, Object> release = (m, s, t, c) => { if (m.Contains("Read failed")) held.Dispose(); };
            ConsoleBridge.OnMessage += release;
            try
            {
                // Both the scene-local and the global save paths must keep this rule.
                foreach (var save in new System.Action[] { () => CoreScriptableIO.Save(local), () => CoreScriptableIOGlobal.Save(shared) })
                {
                    held = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
                    save();
                    held.Dispose();
                    Assert.Equal(saved, File.ReadAllText(file));
                }
            }
            finally { ConsoleBridge.OnMessage -= release; }
        }

        [Theory]
        [InlineData("Level", "cave")]
        [InlineData("Other", "x")]
        public void LoadOnStartRestoresGlobalsEverywhereAndLocalsOnlyInTheirScene(string scene, string localTitle)
        {
            Inventory shared = null, local = null;
            // Build captures shared and local by reference; they are assigned before Level loads,
            // so each scene's manager gets the assets.
            void Build() { var m = new GameObject("SO").AddComponent<ScriptableObjectManager>(); m.globalScriptables.Add(shared); m.localScriptables.Add(local); }
            // Boot comes first so that Level is entered by a real scene load.
            TestHost.Start(("Boot", () => { }), ("Level", Build), ("Other", Build));
            ProfileStorage.SetSelected(ProfilePipeline.Create("Slot"));
            shared = Asset("Shared"); local = Asset("Local");
            SceneManager.LoadScene("Level");
            Engine.Step();
            shared.coins = 7; local.title = "cave";
            Object.FindFirstObjectByType<ScriptableObjectManager>().SaveAll();

            shared.coins = 0; local.title = "x";
            // In "Level" both assets come back. In "Other" only the global one does, and the local
            // one keeps "x".
            SceneManager.LoadScene(scene);
            Engine.Step(2);
            Assert.Equal(7, shared.coins);
            Assert.Equal(localTitle, local.title);
        }

        [Fact]
        public void AnAssetSavedByNameIsFoundAfterItGetsALibraryGuid()
        {
            TestHost.Start(("Level", () => { }));
            ProfileStorage.SetSelected(ProfilePipeline.Create("Slot"));
            var so = Asset("Potion");
            so.coins = 3;
            // The save happens while the asset has only a name. The load runs after a library
            // entry gives it "potion-guid" and must still find the record saved by name.
            CoreSaveSystem.SaveScriptables(so);

            so.coins = 0;
            InstanceTests.Library(("potion-guid", "Potion", so));
            CoreSaveSystem.LoadScriptables(so);
            Assert.Equal(3, so.coins);
        }

        [Fact]
        public void RuntimeScriptablesSaveThroughTheirHandleAndResolveAsSoGuidTokens()
        {
            TestHost.Start(("Level", () => { }));
            ProfileStorage.SetSelected(ProfilePipeline.Create("Slot"));
            Card a = ScriptableObject.CreateInstance<Card>(), b = ScriptableObject.CreateInstance<Card>(), c = ScriptableObject.CreateInstance<Card>();
            // b and c share a name, so the name cannot tell them apart. Getting 7 and 9 back on
            // the right objects shows the handle keys them some other way.
            a.name = "Ace"; b.name = c.name = "Card";
            var handle = new GameObject("Handle").AddComponent<RuntimeScriptableHandle>();
            handle.RegisterMany(new[] { a, b, c });
            a.power = 5; b.power = 7; c.power = 9;
            handle.Save();
            CoreScriptableIOGlobal.Save(b, c);
            a.power = b.power = c.power = 0;
            handle.Load();
            Assert.Equal((5, 7, 9), (a.power, b.power, c.power));
            b.power = c.power = 0;
            CoreScriptableIOGlobal.Load(b, c);
            Assert.Equal((7, 9), (b.power, c.power));

            var deck = ScriptableObject.CreateInstance<Deck>();
            deck.top = b;
            // The Card reference is written as a "__SOGUID__:" token and must resolve to the same
            // instance, not a copy.
            var json = ReflectionJsonUtility.ToJsonReflectionExact(deck, new[] { "top" });
            Assert.Contains("__SOGUID__:", json);
            deck.top = null;
            ReflectionJsonUtility.FromJsonReflection(deck, json);
            Assert.Same(b, deck.top);
        }
    }
}
