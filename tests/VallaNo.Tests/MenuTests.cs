using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VallaNo.Runtime;
using Xunit;
using Object = UnityEngine.Object;

namespace VallaNo.Tests
{
    /// <summary>
    /// The main menu built in code: "Menu" holds a StartNewGame (button "NewGame", field "Name") and a
    /// ProfileListView filling "Content" with ProfileButtonSlot prefabs (a Button with a TMP_Text label).
    /// </summary>
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// The menu prefab and the live copy that the Menu scene instantiates.
        /// </summary>
        GameObject _prefab, _menu;

        // Quitting runs OnDisable, so no StartNewGame stays subscribed to NewGameEvents for the next test.
        public void Dispose() => Engine.Quit();

        void OpenMenu(bool hideDefault = true)
        {
            // LoadScene finds only the scenes named here; "Nowhere" is left out on purpose for the
            // refusal test.
            TestHost.Start(("Boot", () => { }), ("Menu", () => _menu = Object.Instantiate(_prefab)),
                ("StarterScene", () => { }), ("Level2", () => { }), ("Credits", () => { }));
            // Registered before the menu loads, so profile storage has its global list at start.
            Engine.RegisterResource("GlobalProfile", ScriptableObject.CreateInstance<GlobalProfile>());
            var slot = Engine.CreatePrefab("Slot", go =>
            {
                var s = go.AddComponent<ProfileButtonSlot>();
                Set(s, "button", go.AddComponent<Button>());
                Set(s, "label", Child<TMP_Text>(go, "Label"));
            });
            _prefab = Engine.CreatePrefab("Menu", root =>
            {
                var start = root.AddComponent<StartNewGame>();
                Set(start, "newGameButton", Child<Button>(root, "NewGame"));
                Set(start, "profileNameInput", Child<InputField>(root, "Name"));
                var list = root.AddComponent<ProfileListView>();
                Set(list, "contentRoot", Child<Transform>(root, "Content"));
                Set(list, "slotPrefab", slot.GetComponent<ProfileButtonSlot>());
                // hideDefault is set per call to OpenMenu; the default-profile test opens the menu
                // with it both on and off.
                Set(list, "hideDefaultProfile", hideDefault);
            });
            SceneManager.LoadScene("Menu");
            Engine.Step();
        }

        static T Child<T>(GameObject root, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            // A new GameObject already has a Transform, so Child<Transform> returns that one
            // instead of adding a second.
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        static void Set(object target, string field, object value)
            => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// Unity's bool conversion drops slots destroyed earlier in the frame that still sit under
        /// Content.
        /// </summary>
        Transform[] Slots => _menu.transform.Find("Content").Cast<Transform>().Where(t => t).ToArray();

        string Labels => string.Join(",", Slots.Select(t => t.GetComponentInChildren<TMP_Text>().text));

        // ---------------- new game ----------------

        [Theory]
        [InlineData(false, "StarterScene")]
        [InlineData(true, "Level2")]
        public void NewGameLeavesANewSelectedProfileOnDiskAndLoadsTheStarterScene(bool byEvent, string scene)
        {
            OpenMenu();
            if (byEvent) NewGameEvents.Trigger("Hero", scene);
            else
            {
                _menu.transform.Find("Name").GetComponent<InputField>().text = "Hero";
                _menu.transform.Find("NewGame").GetComponent<Button>().onClick.Invoke();
            }

            // The slot list is refreshed at once, before the frame that loads the scene.
            Assert.Contains("Hero", Labels.Split(','));
            // The scene switch happens on the next frame.
            Engine.Step();
            Assert.Equal(scene, SceneManager.GetActiveScene().name);
            Assert.Equal("Hero", ProfileStorage.Selected);
            var entry = ProfileStorage.GetEntry("Hero");
            Assert.Equal(scene, entry.lastSceneName);
            Assert.NotEqual(DateTime.MinValue, entry.lastSaveUtc);
            // The profile file records the scene, and the global runtime file lists the new key.
            Assert.Contains($"\"lastSceneName\": \"{scene}\"", File.ReadAllText(ProfilePaths.File("Hero", ".json")));
            Assert.Contains("\"Hero\"", File.ReadAllText(Path.Combine(ProfilePaths.Root, "GlobalProfile.runtime.json")));
        }

        [Theory]
        [InlineData("  My/Hero  Save ", "MyHero Save")]
        [InlineData(" / ", "Profile")]
        [InlineData("A Very Long Adventurer Name Here And More", "A Very Long Adventurer Name Here")]
        [InlineData("hero", "hero 1")]
        public void NewGameNamesAreSanitisedCutAndMadeUnique(string typed, string key)
        {
            OpenMenu();
            // Creates the "Hero" profile that the "hero" case clashes with.
            ProfilePipeline.Create("Hero", select: false);
            _menu.GetComponent<StartNewGame>().NewGame(typed);
            Assert.Equal(key, ProfileStorage.Selected);
            Assert.True(File.Exists(ProfilePaths.File(key, ".json")));
        }

        [Fact]
        public void NewGameRefusesASceneNotInTheBuild()
        {
            OpenMenu();
            var log = CaptureConsole(() => _menu.GetComponent<StartNewGame>().NewGame("Hero", "Nowhere"));
            Engine.Step();

            // This message goes to standard output, which is why CaptureConsole redirects
            // Console.Out.
            Assert.Contains("Scene 'Nowhere' is not in Build Settings", log);
            Assert.Null(ProfileStorage.GetEntry("Hero"));
            Assert.Equal("Menu", SceneManager.GetActiveScene().name);
            // After a refusal the button must be usable again and no profile may be left behind.
            Assert.True(_menu.transform.Find("NewGame").GetComponent<Button>().interactable);
        }

        static string CaptureConsole(Action body)
        {
            var old = Console.Out;
            var w = new StringWriter();
            // The old writer is restored in finally, so a throwing body does not leave output
            // redirected.
            Console.SetOut(w);
            try { body(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }

        // ---------------- profile list ----------------

        [Fact]
        public void TheListShowsOneSlotPerProfileByDisplayNameAndAClickSelectsIt()
        {
            OpenMenu();
            ProfilePipeline.Create("Alpha", select: false);
            ProfilePipeline.Create("Beta", select: false);
            // A display name replaces the key on the label, but clicking still selects by key.
            ProfileStorage.GetEntry("Beta").displayName = "Knight";
            _menu.GetComponent<ProfileListView>().RefreshNow();
            Engine.Step();

            // Slots follow creation order, so Beta's slot is second and shows "Knight".
            Assert.Equal("Alpha,Knight", Labels);
            Slots[1].GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Beta", ProfileStorage.Selected);
        }

        [Theory]
        [InlineData(true, true, "Alpha")]
        [InlineData(false, true, "Alpha,Default")]
        [InlineData(true, false, "Default")]
        public void DefaultIsHiddenWhenAskedUnlessNothingElseIsLeft(bool hide, bool withAlpha, string labels)
        {
            OpenMenu(hide);
            if (withAlpha) ProfilePipeline.Create("Alpha", select: false);
            _menu.GetComponent<ProfileListView>().Rebuild();
            Engine.Step();
            Assert.Equal(labels, Labels);
        }

        // ---------------- playtime ----------------

        /// <summary>A persistent tracker whose object also holds the catalog, which lists "Credits"; the catalog excludes only when assigned.</summary>
        static void AddTracker(bool excludeCatalog = false)
        {
            var go = new GameObject("Tracker");
            var catalog = go.AddComponent<SceneProfileCatalog>();
            Set(catalog, "entries", new System.Collections.Generic.List<SceneProfileCatalog.Entry>
                { new SceneProfileCatalog.Entry { scenePath = "Assets/Scenes/Credits.unity", displayName = "Credits" } });
            var tracker = go.AddComponent<ProfilePlaytimeTracker>();
            // The catalog sits on the same object but excludes only once it is assigned.
            if (excludeCatalog) Set(tracker, "excludeCatalog", catalog);
        }

        [Theory]
        [InlineData("StarterScene", false, "0:00:00:01")]
        [InlineData("Menu", false, "0:00:00:00")]
        [InlineData("Credits", false, "0:00:00:01")]
        [InlineData("Credits", true, "0:00:00:00")]
        public void PlaytimeCountsUnscaledSecondsOnlyOutsideExcludedScenes(string scene, bool excludeCatalog, string formatted)
        {
            OpenMenu();
            ProfileStorage.SetSelected(ProfilePipeline.Create("Hero", select: false));
            AddTracker(excludeCatalog);
            // A time scale of 0 shows that playtime counts unscaled time.
            Time.timeScale = 0f;
            SceneManager.LoadScene(scene);
            // 90 frames make 1.5 s, which is formatted down to whole seconds as 0:00:00:01.
            Engine.Step(90);

            Assert.Equal(formatted, ProfilePlaytimeTracker.GetFormatted("Hero"));
            Assert.Equal(formatted == "0:00:00:00" ? 0 : 1.5, ProfileStorage.GetEntry("Hero").playSeconds, 2);
        }

        [Fact]
        public void PlaytimeFollowsTheSelectedProfile()
        {
            OpenMenu();
            var a = ProfilePipeline.Create("A", select: false);
            var b = ProfilePipeline.Create("B", select: false);
            ProfileStorage.SetSelected(a);
            AddTracker();
            SceneManager.LoadScene("StarterScene");
            // 60 frames (1.0 s) go to A; the 30 after the switch (0.5 s) go to B.
            Engine.Step(60);
            ProfileStorage.SetSelected(b);
            Engine.Step(30);

            Assert.True(ProfilePlaytimeTracker.TryGetPlaySeconds(a, out var secondsA));
            Assert.Equal(1.0, secondsA, 2);
            Assert.Equal(0.5, ProfileStorage.GetEntry(b).playSeconds, 2);
            // An unknown profile reports false, and asking about it creates no entry.
            Assert.False(ProfilePlaytimeTracker.TryGetPlaySeconds("Ghost", out _));
            Assert.Null(ProfileStorage.GetEntry("Ghost"));
        }

        [Theory]
        [InlineData(90061, "1:01:01:01", "01d 01h 01m 01s")]
        [InlineData(-5, "0:00:00:00", "00d 00h 00m 00s")]
        public void PlaytimeFormats(double seconds, string dhms, string entryText)
        {
            // 90061 = 86400 + 3600 + 60 + 1, one of each unit. Negative seconds show as zero.
            Assert.Equal(dhms, ProfilePlaytimeTracker.FormatDHMS(seconds));
            Assert.Equal(entryText, new GlobalProfile.ProfileEntry { playSeconds = seconds }.PlaytimeFormatted);
        }

        // ---------------- scene catalog ----------------

        [Fact]
        public void TheCatalogNamesTheSceneOfAProfile()
        {
            OpenMenu();
            var forest = Resources.GetBuiltinResource<Sprite>("Forest");
            var catalog = new GameObject("Catalog").AddComponent<SceneProfileCatalog>();
            Set(catalog, "entries", new System.Collections.Generic.List<SceneProfileCatalog.Entry>
            {
                new SceneProfileCatalog.Entry { scenePath = "Assets/Scenes/StarterScene.unity", displayName = "Forest", staticImage = forest },
                new SceneProfileCatalog.Entry { scenePath = "Assets/Old/StarterScene.unity", displayName = "Old Forest" },
            });
            var key = ProfilePipeline.Create("Hero", select: false);

            ProfileStorage.RefreshDisplayNameFromCatalog(key, "StarterScene");
            Assert.Equal("Forest", ProfileStorage.GetEntry(key).displayName);
            Assert.Contains("\"Forest\"", File.ReadAllText(Path.Combine(ProfilePaths.Root, "GlobalProfile.runtime.json")));
            Assert.Equal("Old Forest", SceneProfileCatalog.ResolveDisplayNameForScene("Assets/Old/StarterScene.unity"));
            Assert.Same(forest, catalog.GetSpriteForScene("Assets/Scenes/StarterScene.unity"));
            // This catalog has no Credits entry, so it resolves to null.
            Assert.Null(SceneProfileCatalog.ResolveDisplayNameForScene("Credits"));
        }
    }
}
