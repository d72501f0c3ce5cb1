using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class ContinueTests
    {
        /// <summary>Saves the level as "Slot" with the box at (1, 2, 3), then opens the menu with a Continue button.</summary>
        static (string key, Button button) SaveThenOpenMenu(string lastScene = "Level", string ignore = null, string skipKey = "Default")
        {
            // FlowHost.Start returns the new profile key, and the test later expects this key to
            // become the selected profile.
            var key = FlowHost.Start();
            FlowHost.BoxPosition = new Vector3(1, 2, 3);
            Object.FindFirstObjectByType<AutoSaveManager>().SaveAllImmediate();
            FlowHost.SetLastScene(key, lastScene);
            // LoadScene finishes on the next frame, so the step makes Menu the active scene before
            // the prefab is created in it.
            SceneManager.LoadScene("Menu");
            Engine.Step();

            var prefab = Engine.CreatePrefab("Continue", root =>
            {
                var cont = root.AddComponent<ContinueGameButton>();
                var child = new GameObject("Button");
                child.transform.SetParent(root.transform, false);
                cont.continueButton = child.AddComponent<Button>();
                FlowHost.Set(cont, "skipProfileKey", skipKey);
                if (ignore != null) FlowHost.Set(cont, "ignoreScenes", new[] { ignore });
            });
            // includeInactive is true because a hidden Continue button is inactive and would not
            // be found otherwise.
            return (key, Object.Instantiate(prefab).transform.GetComponentInChildren<Button>(true));
        }

        [Fact]
        public void ContinueSelectsTheProfileAndBringsItsSceneBack()
        {
            var (key, button) = SaveThenOpenMenu();
            // Selecting the skip profile first means only the click can switch the selection to
            // the saved key.
            ProfileStorage.SetSelected("Default");
            Assert.True(button.gameObject.activeSelf);

            button.onClick.Invoke();
            TestHost.Settle();
            Assert.Equal(key, ProfileStorage.Selected);
            Assert.Equal("Level", SceneManager.GetActiveScene().name);
            // The box position shows the save itself was loaded, not just its scene.
            Assert.Equal(new Vector3(1, 2, 3), FlowHost.BoxPosition);
        }

        /// <summary>No Continue for a last scene missing from the build, on the ignore list, or of the skip key.</summary>
        [Theory]
        [InlineData("Gone", null, "Default")]
        [InlineData("Level", "Level", "Default")]
        [InlineData("Level", null, "Slot")]
        public void ContinueIsHiddenWithoutAPlayableScene(string lastScene, string ignore, string skipKey)
        {
            var (_, button) = SaveThenOpenMenu(lastScene, ignore, skipKey);
            Assert.False(button.gameObject.activeSelf);
        }

        [Fact]
        public void ASecondClickWhileLoadingIsDropped()
        {
            var (_, button) = SaveThenOpenMenu();
            int loads = 0;
            SceneManager.sceneLoaded += (s, m) => loads++;
            button.onClick.Invoke();
            button.onClick.Invoke();
            // Ten frames let the first load finish; a second accepted click would raise
            // sceneLoaded again.
            Engine.Step(10);
            Assert.Equal(1, loads);
        }
    }
}
