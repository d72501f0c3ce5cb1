using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class DeferredTests
    {
        [Theory]
        [InlineData(AutoSaveRestoreDelay.NextFrame, 1, 1)]
        [InlineData(AutoSaveRestoreDelay.EndOfFrame, 1, 1)]
        [InlineData(AutoSaveRestoreDelay.Frames, 3, 3)]
        [InlineData(AutoSaveRestoreDelay.Frames, 0, 1)]
        public void SchedulerRunsRestoresAfterTheirDelay(AutoSaveRestoreDelay delay, int frames, int runsAfter)
        {
            TestHost.Start(("Level", () => { }));
            bool ran = false;
            AutoSaveRestoreScheduler.Enqueue(() => ran = true, delay, frames);
            // Stepping one frame short of the delay, the restore must not have run yet.
            Engine.Step(runsAfter - 1);
            Assert.False(ran);
            Engine.Step();
            Assert.True(ran);
        }

        [Fact]
        public void EndOfFrameRestoreQueuedByAnotherRunsAtTheNextEndOfFrame()
        {
            TestHost.Start(("Level", () => { }));
            bool ran = false;
            // The inner restore is queued while the end-of-frame pass is running, so it waits for
            // the next frame's end instead of joining the same pass.
            AutoSaveRestoreScheduler.Enqueue(() => AutoSaveRestoreScheduler.Enqueue(() => ran = true, AutoSaveRestoreDelay.EndOfFrame), AutoSaveRestoreDelay.EndOfFrame);
            Engine.Step();
            Assert.False(ran);
            Engine.Step();
            Assert.True(ran);
        }

        [Fact]
        public void DeferredDeactivateAndDestroyHappenOnTheNextFrameOrOnFlush()
        {
            TestHost.Start(("Level", () => { }));
            var hide = new GameObject("Hide");
            var gone = new GameObject("Gone");
            AutoSaveDeferredLifecycle.DeferDeactivate(hide);
            AutoSaveDeferredLifecycle.DeferDestroy(gone);
            Assert.True(hide.activeSelf);
            Engine.Step();
            Assert.False(hide.activeSelf);
            // A destroyed UnityEngine.Object compares equal to null through Unity's == operator,
            // which Assert.Null would not use.
            Assert.True(gone == null);

            var later = new GameObject("Later");
            AutoSaveDeferredLifecycle.DeferDeactivate(later);
            // FlushNow applies pending deactivations at once, without waiting for a frame.
            AutoSaveDeferredLifecycle.FlushNow();
            Assert.False(later.activeSelf);
        }
    }
}
