using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class SceneFlowTests
    {
        /// <summary>
        /// Attaches the listener to the root's "Orchestrator" and gives it the AutoSaveManager
        /// under that root. Returns the profile key.
        /// </summary>
        static string StartWithListener() => FlowHost.Start(root =>
        {
            var listener = root.transform.Find("Orchestrator").gameObject.AddComponent<SceneChangeListener>();
            listener.ASM = root.transform.GetComponentInChildren<AutoSaveManager>();
        });

        [Fact]
        public void ActiveSceneChangeSavesThroughTheListener()
        {
            var key = StartWithListener();
            FlowHost.BoxPosition = new Vector3(1, 2, 3);
            // An additive load leaves the active scene as it is, so the listener must not save
            // yet.
            SceneManager.LoadScene("Menu", LoadSceneMode.Additive);
            Engine.Step();
            Assert.False(FlowHost.Saved(key));

            // Only the active-scene change saves, and it saves the outgoing scene. So the file
            // names "Level" both as last scene and as its only block, not "Menu".
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("Menu"));
            Engine.Step(3);
            var saved = JsonUtility.FromJson<ProfileSave>(CoreSaveSystem.ReadSaveFile_Public(key, AutoSaveConfig.Instance));
            Assert.Equal(("Level", "Level"), (saved.lastSceneName, string.Join(",", saved.scenes.Select(s => s.sceneName))));
            SceneManager.LoadScene("Level");
            TestHost.Settle();
            Assert.Equal(new Vector3(1, 2, 3), FlowHost.BoxPosition);
        }

        /// <summary>Entering a level makes it active before its Start: that change must not save its unloaded state.</summary>
        [Fact]
        public void ListenerDoesNotOverwriteTheSaveOfTheSceneBeingEntered()
        {
            StartWithListener();
            FlowHost.BoxPosition = new Vector3(1, 2, 3);
            // F5 saves at (1,2,3) and F9 loads. The box is back at (1,2,3), not at the unsaved
            // (9,9,9) or at a state saved while the level was entered.
            FlowHost.Press(KeyCode.F5);
            FlowHost.BoxPosition = new Vector3(9, 9, 9);
            FlowHost.Press(KeyCode.F9);
            TestHost.Settle();
            Assert.Equal("Level", SceneManager.GetActiveScene().name);
            Assert.Equal(new Vector3(1, 2, 3), FlowHost.BoxPosition);
        }

        /// <summary>
        /// A scene opened additively loads its own units from its own block only: the open level keeps its
        /// unsaved move, and the new scene's manager is not handed the level's data.
        /// </summary>
        [Fact]
        public void AdditiveSceneLeavesTheOpenScenesUnits()
        {
            // Each scene gets its own orchestrator and manager, and a uniquely named object that
            // shows which scene's units loaded.
            void Build(string obj)
            {
                new GameObject("Orchestrator").AddComponent<AutoSaveManager>();
                new GameObject("Manager").AddComponent<AutoSaveComponents>().RegisterAllComponentsOn(new GameObject(obj));
            }
            TestHost.Start(("Level", () => Build("Crate")), ("Other", () => Build("Lamp")));
            Engine.Step();
            var crate = GameObject.Find("Crate").transform;
            crate.position = new Vector3(1, 2, 3);
            // A save at (1,2,3), then an unsaved move. Crate staying at 99 shows Other's manager
            // did not apply Level's block.
            Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();
            crate.position = new Vector3(99, 9, 9);
            SceneManager.LoadScene("Other", LoadSceneMode.Additive);
            TestHost.Settle();
            Assert.Equal(new Vector3(99, 9, 9), crate.position);
            Assert.NotNull(GameObject.Find("Lamp"));
        }

        [Fact]
        public void SmMakesAnAdditiveSceneActive()
        {
            FlowHost.Start();
            _ = SM.LoadSceneAsync("Menu", LoadSceneMode.Additive);
            Engine.Step(3);
            Assert.Equal("Menu", SceneManager.GetActiveScene().name);
            // Box is still found, so the additive load kept Level open.
            Assert.NotNull(GameObject.Find("Box"));
        }

        [Fact]
        public void SmSavesTheOutgoingSceneAndLoadsTheNewOne()
        {
            FlowHost.Start();
            FlowHost.BoxPosition = new Vector3(1, 2, 3);
            _ = SM.LoadSceneAsync("Other");
            Engine.Step(5);
            Assert.Equal("Other", SceneManager.GetActiveScene().name);
            // The position does not carry into Other, and (1,2,3) on return shows the outgoing
            // scene was saved before it unloaded.
            Assert.Equal(Vector3.zero, FlowHost.BoxPosition);

            SM.LoadScene("Level");
            TestHost.Settle();
            Assert.Equal("Level", SceneManager.GetActiveScene().name);
            Assert.Equal(new Vector3(1, 2, 3), FlowHost.BoxPosition);
        }

        /// <summary>LoadScene drives SM.LoadingView only when asked; LoadSceneAsync always does.</summary>
        [Theory]
        [InlineData("Other", true, "Loading… 100%")]
        [InlineData("Other", false, "Loading… 0%")]
        [InlineData("Nowhere", true, "Loading… 100%")]
        public void SmDrivesTheLoadingViewWhenAsked(string scene, bool showUi, string label)
        {
            FlowHost.Start();
            var ui = new GameObject("LoadingUi");
            // Kept across the single-mode load so its label can be read afterwards.
            Object.DontDestroyOnLoad(ui);
            var view = ui.AddComponent<SMDefaultLoadingView>();
            view.Bind(ui.AddComponent<Canvas>(), ui.AddComponent<CanvasGroup>());
            SM.LoadingView = view;
            try
            {
                SM.LoadScene(scene, showUi: showUi);
                Engine.Step(5);
            }
            finally { SM.LoadingView = null; }

            // With showUi false the view is never driven: its label stays at 0% and it stays
            // active. When shown, it ends hidden at 100%, even for "Nowhere", which is not loaded,
            // so Level stays active.
            Assert.Equal(label, ui.transform.GetComponentInChildren<Text>(true).text);
            Assert.Equal(!showUi, ui.activeSelf);
            Assert.Equal(scene == "Other" ? "Other" : "Level", SceneManager.GetActiveScene().name);
        }

        static Button RestartButton()
        {
            var prefab = Engine.CreatePrefab("Restart", go =>
                FlowHost.Set(go.AddComponent<RestartButtonHandler>(), "restartButton", go.AddComponent<Button>()));
            return Object.Instantiate(prefab).GetComponent<Button>();
        }

        [Fact]
        public void RestartReloadsTheLastSceneThroughTheLoadingScene()
        {
            FlowHost.Start();
            FlowHost.BoxPosition = new Vector3(1, 2, 3);
            Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();
            // Cleared after saving, so (1,2,3) can only come back from the file.
            FlowHost.BoxPosition = Vector3.zero;

            var button = RestartButton();
            Assert.True(button.interactable);
            button.onClick.Invoke();
            // After one step the restart is in the "_isLoading" scene, before Level.
            Engine.Step();
            Assert.Equal("_isLoading", SceneManager.GetActiveScene().name);
            TestHost.Settle();
            Assert.Equal("Level", SceneManager.GetActiveScene().name);
            Assert.Equal(new Vector3(1, 2, 3), FlowHost.BoxPosition);
        }

        /// <summary>Neither the skip key nor a profile whose last scene is not in the build can restart.</summary>
        [Theory]
        [InlineData(false, "Level")]
        [InlineData(true, "Gone")]
        public void RestartIsRefusedForTheSkipKeyOrAMissingScene(bool selectProfile, string lastScene)
        {
            var key = FlowHost.Start(selectProfile: selectProfile);
            if (selectProfile)
            {
                Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();
                // Points the profile's last scene at a name that is not in the build.
                FlowHost.SetLastScene(key, lastScene);
            }
            // A reload would bring a fresh "Box", so finding "Marked" proves nothing was reloaded.
            GameObject.Find("Box").name = "Marked";

            var button = RestartButton();
            Assert.False(button.interactable);
            button.onClick.Invoke();
            Engine.Step(5);
            Assert.NotNull(GameObject.Find("Marked"));
        }

        /// <summary>A save in a scene on the config's ignore lists keeps the last scene that restart goes back to.</summary>
        [Theory]
        [InlineData(true, "Other", "", "Level")]
        [InlineData(true, "", "the", "Level")]
        [InlineData(false, "Other", "the", "Other")]
        public void ScenesOnTheConfigIgnoreListsAreNotTheLastScene(bool filter, string name, string part, string expected)
        {
            FlowHost.Start();
            var cfg = AutoSaveConfig.Instance;
            // "Other" contains "the", so either list can match it. With the filter off, both lists
            // are ignored.
            cfg.filterLastSceneName = filter;
            cfg.lastSceneIgnoreNames.Add(name);
            cfg.lastSceneIgnoreContains.Add(part);
            // The first save records Level and the second is made in Other.
            Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();
            SceneManager.LoadScene("Other");
            Engine.Step(2);
            Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();

            RestartButton().onClick.Invoke();
            Engine.Step(5);
            Assert.Equal(expected, SceneManager.GetActiveScene().name);
        }
    }
}
