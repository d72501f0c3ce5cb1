using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    public class TombstoneTests
    {
        /// <summary>
        /// Each profile has its own sidecar file, so the tests read it directly to see what was
        /// persisted.
        /// </summary>
        static string Sidecar(string profile) => Path.Combine(Application.persistentDataPath, profile + ".tombs.json");

        [Fact]
        public void DeadIdsAreKeptPerProfileInTheSidecar()
        {
            TestHost.Start();
            TombstoneStore.Init("Slot");
            TombstoneStore.MarkDead("crate-1");
            Assert.Contains("crate-1", File.ReadAllText(Sidecar("Slot")));

            // "Other" has no dead ids, and switching back to "Slot" reloads crate-1 from its
            // sidecar.
            TombstoneStore.Init("Other");
            Assert.False(TombstoneStore.IsDead("crate-1"));
            TombstoneStore.Init("Slot");
            Assert.True(TombstoneStore.IsDead("crate-1"));

            // Apply replaces the whole set rather than merging, drops the empty id, and rewrites
            // the sidecar.
            TombstoneStore.Apply(new TombstoneStore.Payload { dead = new List<string> { "door-2", "" } });
            Assert.False(TombstoneStore.IsDead("crate-1"));
            Assert.Equal(new[] { "door-2" }, TombstoneStore.Capture().dead);
            Assert.DoesNotContain("crate-1", File.ReadAllText(Sidecar("Slot")));
        }

        [Fact]
        public void MarkDeadWithoutWriteThroughWaitsForSaveSidecar()
        {
            TestHost.Start();
            TombstoneStore.Init("Slot");
            // With writeThrough off the id lives only in memory; no file exists until SaveSidecar.
            TombstoneStore.MarkDead("crate-1", writeThrough: false);
            Assert.True(TombstoneStore.IsDead("crate-1"));
            Assert.False(File.Exists(Sidecar("Slot")));

            TombstoneStore.SaveSidecar();
            Assert.Contains("crate-1", File.ReadAllText(Sidecar("Slot")));
        }
    }
}
