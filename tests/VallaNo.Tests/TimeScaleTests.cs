using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class TimeScaleTests
    {
        /// <summary>
        /// Compared to 5 and 6 digits because scaled fixed steps are float products, e.g. 0.02 * 2.
        /// </summary>
        static void AssertClock(float scale, float fixedDelta, SimulationMode physics3D, SimulationMode2D physics2D)
        {
            Assert.Equal(scale, Time.timeScale, 5);
            Assert.Equal(fixedDelta, Time.fixedDeltaTime, 6);
            Assert.Equal(physics3D, Physics.simulationMode);
            Assert.Equal(physics2D, Physics2D.simulationMode);
        }

        [Fact]
        public void ControllerPausesResumesAndSetsScale()
        {
            TestHost.Start();
            var ctl = new GameObject("Time").AddComponent<TimeScaleController>();
            ctl.SetTimeScale(2f);
            Assert.Equal(2f, Time.timeScale);
            ctl.Pause();
            Assert.Equal(0f, Time.timeScale);
            // Resuming from pause gives 1, not the 2 set before.
            ctl.TogglePause();
            Assert.Equal(1f, Time.timeScale);
            // A negative scale is clamped to 0.
            ctl.SetTimeScale(-1f);
            Assert.Equal(0f, Time.timeScale);
            ctl.Resume();
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void SecondControllerRemovesItselfAndADisabledControllerRestoresNormalScale()
        {
            TestHost.Start();
            var ctl = new GameObject("Time").AddComponent<TimeScaleController>();
            ctl.Pause();
            var second = new GameObject("Time2").AddComponent<TimeScaleController>();
            Engine.Step();
            // Unity's bool conversion is false once the duplicate has destroyed itself.
            Assert.False(second);
            Assert.Same(ctl, TimeScaleController.Instance);
            Assert.Equal(0f, Time.timeScale);

            // Disabling the controller puts the scale back to 1 even while it is paused.
            ctl.enabled = false;
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void UtilityPausesPhysicsAndScalesTheFixedStep()
        {
            TestHost.Start();
            TimeScaleUtility.ResetToDefault();
            TimeScaleUtility.Set(2f);
            // The fixed step scales with time: 0.02 * 2 = 0.04.
            AssertClock(2f, 0.04f, SimulationMode.FixedUpdate, SimulationMode2D.FixedUpdate);
            TimeScaleUtility.Pause();
            AssertClock(0f, 0.000002f, SimulationMode.Script, SimulationMode2D.Script);
            TimeScaleUtility.Resume();
            AssertClock(2f, 0.04f, SimulationMode.FixedUpdate, SimulationMode2D.FixedUpdate);

            // Pauses only 2D physics and keeps the 0.04 step. Disposing restores the scale and
            // mode.
            using (TimeScaleUtility.ScopedPause(pausePhysics3D: false, adjustFixedDelta: false))
                AssertClock(0f, 0.04f, SimulationMode.FixedUpdate, SimulationMode2D.Script);
            AssertClock(2f, 0.04f, SimulationMode.FixedUpdate, SimulationMode2D.FixedUpdate);

            TimeScaleUtility.ResetToDefault();
            AssertClock(1f, 0.02f, SimulationMode.FixedUpdate, SimulationMode2D.FixedUpdate);
        }

        [Fact]
        public void NestedPushesPopInReverseOrderAndAnEmptyPopResumes()
        {
            TestHost.Start();
            TimeScaleUtility.ResetToDefault();
            TimeScaleUtility.PushScale(0.5f);
            TimeScaleUtility.PushScale(0f, pausePhysics3D: true);
            TimeScaleUtility.Pause(pausePhysics3D: false);
            AssertClock(0f, 0.000002f, SimulationMode.Script, SimulationMode2D.Script);

            // Each pop returns the state below it: paused, then 0.5 (step 0.02 * 0.5 = 0.01), then
            // 1.
            TimeScaleUtility.PopScale(restorePhysics: false);
            AssertClock(0f, 0.000002f, SimulationMode.Script, SimulationMode2D.Script);
            TimeScaleUtility.PopScale();
            AssertClock(0.5f, 0.01f, SimulationMode.FixedUpdate, SimulationMode2D.FixedUpdate);
            TimeScaleUtility.PopScale();
            AssertClock(1f, 0.02f, SimulationMode.FixedUpdate, SimulationMode2D.FixedUpdate);

            TimeScaleUtility.Set(3f);
            TimeScaleUtility.Set(0f);
            Physics.simulationMode = SimulationMode.Script;
            // Popping an empty stack resumes to the last scale set, 3 (step 0.02 * 3 = 0.06), and
            // puts 3D physics back on FixedUpdate though restorePhysics is false.
            TimeScaleUtility.PopScale(restorePhysics: false);
            AssertClock(3f, 0.06f, SimulationMode.FixedUpdate, SimulationMode2D.FixedUpdate);
        }
    }
}
