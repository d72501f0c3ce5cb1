using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class HotkeyTests
    {
        [Fact]
        public void F5SavesAndF9ReloadsTheLastSceneThroughTheLoadingScene()
        {
            var key = FlowHost.Start();
            FlowHost.BoxPosition = new Vector3(1, 2, 3);
            FlowHost.Press(KeyCode.F5);
            Assert.True(FlowHost.Saved(key));

            FlowHost.BoxPosition = new Vector3(9, 9, 9);
            // F9 is held for two frames before release, and mid-reload the flow sits in the
            // _isLoading scene.
            Engine.PressKey(KeyCode.F9);
            Engine.Step(2);
            Engine.ReleaseKey(KeyCode.F9);
            Assert.Equal("_isLoading", SceneManager.GetActiveScene().name);
            TestHost.Settle();

            Assert.Equal("Level", SceneManager.GetActiveScene().name);
            Assert.Equal(new Vector3(1, 2, 3), FlowHost.BoxPosition);
        }

        [Theory]
        [InlineData(KeyCode.LeftControl, true)]
        [InlineData(null, false)]
        public void CtrlSSavesOnlyWithCtrlOrCommandHeld(KeyCode? held, bool saved)
        {
            var key = FlowHost.Start();
            // Without a modifier, S alone must not save.
            if (held.HasValue) FlowHost.Press(KeyCode.S, held.Value);
            else FlowHost.Press(KeyCode.S);
            Assert.Equal(saved, FlowHost.Saved(key));
        }

        [Fact]
        public void WithSceneReloadOffF9LoadsInPlace()
        {
            // With loadViaSceneReload off, loading restores state into the current scene objects.
            FlowHost.Start(root => FlowHost.Set(root.transform.GetComponentInChildren<AutoSaveHotkeys>(), "loadViaSceneReload", false));
            FlowHost.BoxPosition = new Vector3(4, 5, 6);
            FlowHost.Press(KeyCode.F5);
            var box = GameObject.Find("Box");
            FlowHost.BoxPosition = Vector3.zero;

            // Ctrl+L also loads, and RightControl counts as Ctrl.
            FlowHost.Press(KeyCode.L, KeyCode.RightControl);
            TestHost.Settle();
            // The same Box instance shows the scene was not reloaded.
            Assert.Same(box, GameObject.Find("Box"));
            Assert.Equal(new Vector3(4, 5, 6), FlowHost.BoxPosition);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KeysAreIgnoredWhileATextFieldHasFocus(bool imgui)
        {
            var key = FlowHost.Start();
            // The renamed Box survives only if no reload happened.
            GameObject.Find("Box").name = "Marked";
            // Any nonzero keyboardControl means an IMGUI control has keyboard focus.
            if (imgui) GUIUtility.keyboardControl = 7;
            else
            {
                EventSystem.current = new GameObject("Events").AddComponent<EventSystem>();
                // A selected InputField is the uGUI form of a focused text field.
                EventSystem.current.currentSelectedGameObject = new GameObject("Name").AddComponent<InputField>().gameObject;
            }
            FlowHost.Press(KeyCode.F5);
            FlowHost.Press(KeyCode.F9);
            Engine.Step(3);
            Assert.False(FlowHost.Saved(key));
            Assert.NotNull(GameObject.Find("Marked"));
        }

        /// <summary>
        /// The skip key and a last scene missing from the build both fall back to reloading the active scene.
        /// </summary>
        [Theory]
        [InlineData("Default", "Level", "Level")]
        [InlineData("Slot", "Level", "Other")]
        [InlineData("Default", "Gone", "Other")]
        public void F9ReloadsTheLastSceneUnlessSkippedOrNotInTheBuild(string skipKey, string lastScene, string expected)
        {
            var key = FlowHost.Start(root => FlowHost.Set(root.transform.GetComponentInChildren<AutoSaveHotkeys>(), "skipProfileKey", skipKey));
            FlowHost.Press(KeyCode.F5);
            // The last scene is overwritten after the save and Other is made active, so F9 must
            // choose between them.
            FlowHost.SetLastScene(key, lastScene);
            SceneManager.LoadScene("Other");
            Engine.Step(2);
            GameObject.Find("Box").name = "Marked";

            FlowHost.Press(KeyCode.F9);
            Engine.Step(5);
            Assert.Equal(expected, SceneManager.GetActiveScene().name);
            // In every case some scene is reloaded, so the marked Box is gone.
            Assert.Null(GameObject.Find("Marked"));
        }
    }
}
