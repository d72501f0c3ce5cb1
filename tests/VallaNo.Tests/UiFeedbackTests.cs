using TMPro;
using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class UiFeedbackTests
    {
        /// <summary>A UI object with a label child, then T added on it, as laid out in a scene.</summary>
        static T Build<T>(out TMP_Text label) where T : Component
        {
            TestHost.Start();
            // The toast casts its transform to RectTransform, so the object needs one from the
            // start.
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            label = new GameObject("Label", typeof(RectTransform)).AddComponent<TMP_Text>();
            label.transform.SetParent(go.transform, false);
            return go.AddComponent<T>();
        }

        [Fact]
        public void ToastSlidesInHoldsAndSlidesOutWhilePaused()
        {
            var toast = Build<DashboardToastUI>(out var label);
            var group = toast.GetComponent<CanvasGroup>();
            var rect = (RectTransform)toast.transform;
            // The checks below pass with time scale 0, so the toast animates on unscaled time.
            Time.timeScale = 0f;

            toast.ShowSaved();
            Assert.Equal("Game Saved", label.text);
            // After 5 frames the toast is partly faded in and still sliding from x = 420 toward 0.
            Engine.Step(5);
            Assert.InRange(group.alpha, 0.1f, 0.99f);
            Assert.InRange(rect.anchoredPosition.x, 1f, 419f);
            Engine.Step(45);
            Assert.Equal(1f, group.alpha);
            Assert.Equal(Vector2.zero, rect.anchoredPosition);
            Assert.False(group.blocksRaycasts);
            // At frame 110 it has faded out and slid back to x = 420.
            Engine.Step(60);
            Assert.Equal(0f, group.alpha);
            Assert.Equal(new Vector2(420f, 0f), rect.anchoredPosition);
        }

        [Fact]
        public void NewToastMessageRestartsTheSequence()
        {
            var toast = Build<DashboardToastUI>(out var label);
            var group = toast.GetComponent<CanvasGroup>();
            toast.ShowSaved();
            // At frame 90 it is past its hold; Show starts over, fully visible 30 frames later.
            Engine.Step(90);
            toast.Show("Checkpoint");
            Assert.Equal("Checkpoint", label.text);
            Engine.Step(30);
            Assert.Equal(1f, group.alpha);
        }

        [Theory]
        [InlineData("Saving", "Saving")]
        [InlineData("", "Loading")]
        public void CurtainBlocksWithCyclingDotsUntilHidden(string text, string shown)
        {
            var curtain = Build<DashboardLoadingCurtainUI>(out var label);
            var group = curtain.GetComponent<CanvasGroup>();
            Time.timeScale = 0f;

            curtain.ShowLoading(text);
            Assert.True(group.blocksRaycasts);
            var seen = new string[4];
            // Samples at frames 8, 23, 38 and 53; the dots go 3, 2, 1, then wrap back to 3.
            for (int i = 0; i < 4; i++) { Engine.Step(i == 0 ? 8 : 15); seen[i] = label.text; }
            Assert.Equal(new[] { shown + "...", shown + "..", shown + ".", shown + "..." }, seen);
            Assert.Equal(1f, group.alpha);

            curtain.Hide();
            // Input unblocks at once while alpha fades over the next frames; the label stays at
            // three dots.
            Assert.False(group.blocksRaycasts);
            Engine.Step(30);
            Assert.Equal(0f, group.alpha);
            Assert.Equal(shown + "...", label.text);
        }

        static CallControlledCounter Counter(CallControlledCounter.Mode mode, CallControlledCounter.LabelFormat format, out TMP_Text label)
        {
            TestHost.Start();
            var go = new GameObject("Counter");
            // Fields are set while inactive so the component is enabled with them in place.
            // Renaming those private fields breaks this helper at runtime.
            go.SetActive(false);
            label = new GameObject("Label").AddComponent<TMP_Text>();
            label.transform.SetParent(go.transform, false);
            var counter = go.AddComponent<CallControlledCounter>();
            var t = typeof(CallControlledCounter);
            const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            t.GetField("mode", F).SetValue(counter, mode);
            t.GetField("format", F).SetValue(counter, format);
            t.GetField("labelUpdateHz", F).SetValue(counter, 0f);
            go.SetActive(true);
            return counter;
        }

        [Fact]
        public void CounterCountsSecondsOnItsLabelAndRaisesItsEvents()
        {
            var counter = Counter(CallControlledCounter.Mode.Seconds, CallControlledCounter.LabelFormat.Time_mm_ss_ff, out var label);
            var log = "";
            counter.onStarted = new UnityEngine.Events.UnityEvent();
            counter.onStarted.AddListener(() => log += "start ");
            counter.onStopped = new UnityEngine.Events.UnityEvent();
            counter.onStopped.AddListener(() => log += "stop ");
            counter.onReset = new UnityEngine.Events.UnityEvent();
            counter.onReset.AddListener(() => log += "reset ");
            float last = -1f;
            counter.onValueChanged = new CallControlledCounter.FloatEvent();
            counter.onValueChanged.AddListener(v => last = v);
            // 300 frames of 0.25 s make 75 s, shown as "01:15.00". Engine.FrameStep is shared, so
            // finally restores 1/60.
            Engine.FrameStep = 0.25f;
            try
            {
                counter.StartCounter();
                Engine.Step(300);
                Assert.Equal("01:15.00", label.text);
                counter.StopCounter();
                Engine.Step(4);
                Assert.Equal(75f, counter.Value);
                Assert.Equal(75f, last);
                // Reset sends 0 through onValueChanged, and the three events arrive in call order.
                counter.ResetCounter();
                Assert.Equal("00:00.00", label.text);
                Assert.Equal("start stop reset ", log);
                Assert.Equal(0f, last);
            }
            finally { Engine.FrameStep = 1f / 60f; }
        }

        [Theory]
        [InlineData(CallControlledCounter.Mode.Seconds, CallControlledCounter.LabelFormat.RawNumber, "5.00")]
        [InlineData(CallControlledCounter.Mode.UnscaledSeconds, CallControlledCounter.LabelFormat.Integer, "10")]
        [InlineData(CallControlledCounter.Mode.Frames, CallControlledCounter.LabelFormat.Time_mm_ss, "00:20")]
        public void CounterModesCountTheirOwnClockWithTheirFormat(CallControlledCounter.Mode mode, CallControlledCounter.LabelFormat format, string expected)
        {
            var counter = Counter(mode, format, out var label);
            // With scale 0.5 and 20 frames of 0.5 s: Seconds counts 20 × 0.5 × 0.5 = 5,
            // UnscaledSeconds 10, Frames 20.
            Time.timeScale = 0.5f;
            Engine.FrameStep = 0.5f;
            try
            {
                counter.StartCounter();
                Engine.Step(20);
                Assert.Equal(expected, label.text);
            }
            finally { Engine.FrameStep = 1f / 60f; }
        }

        [Fact]
        public void StopwatchCountsFromItsStartValueAndIgnoresSetValue()
        {
            var counter = Counter(CallControlledCounter.Mode.StopwatchWallClock, CallControlledCounter.LabelFormat.Custom, out var label);
            // The stopwatch counts wall-clock time, so after one step its value is only bounded
            // below by the start value.
            counter.SetStartValue(10f);
            counter.StartCounter();
            Engine.Step();
            counter.StopCounter();
            var stopped = counter.Value;
            Assert.True(stopped >= 10f);
            Assert.Equal(stopped.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), label.text);
            counter.SetValue(99f);
            Assert.Equal(stopped, counter.Value);
            counter.ResetCounter();
            Assert.Equal(10f, counter.Value);
            Assert.Equal("10.00", label.text);

            counter.StartCounter();
            // Toggling the object does not stop it, and Value grows from real elapsed time with no
            // engine step.
            counter.gameObject.SetActive(false);
            counter.gameObject.SetActive(true);
            System.Threading.Thread.Sleep(5);
            Assert.True(counter.Running);
            Assert.True(counter.Value > 10f);
        }
    }
}
