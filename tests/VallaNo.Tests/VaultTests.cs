using System.Buffers;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

namespace VallaNo.Tests
{
    public class VaultTests
    {
        [Fact]
        public void VaultSetsGetsMovesAndRemovesJsonByKey()
        {
            TestHost.Start();
            var vault = RamVault.Json;
            vault.SetJson("a", "{\"name\":\"Ænne\"}");
            Assert.True(vault.TryGetJson("a", out var json));
            Assert.Equal("{\"name\":\"Ænne\"}", json);
            Assert.True(vault.TryGetSizeBytes("a", out var size));
            // The text is 15 characters, but Æ takes two UTF-8 bytes, so the size is 16.
            Assert.Equal(16, size);

            Assert.True(vault.TryMoveKey("a", "b"));
            Assert.False(vault.ContainsKey("a"));
            Assert.True(vault.TryGetJson("b", out json));
            Assert.Equal("{\"name\":\"Ænne\"}", json);
            // Moving a key onto itself succeeds and keeps its value.
            Assert.True(vault.TryMoveKey("b", "b"));
            Assert.True(vault.TryGetJson("b", out json));
            Assert.Equal("{\"name\":\"Ænne\"}", json);

            vault.SetJson("c", "{}");
            // With overwrite off the move is refused because "c" exists; only the "{}" of "c" is
            // left afterwards.
            Assert.False(vault.TryMoveKey("b", "c", overwrite: false));
            Assert.True(vault.Remove("b"));
            Assert.Equal(new[] { "c" }, vault.GetKeysSnapshot());
            Assert.Equal(2, vault.CurrentBytes);
        }

        [Fact]
        public void BoundRepositoryLoadsFromItsFileAndFlushesOnQuit()
        {
            var dir = TestHost.Start();
            var file = Path.Combine(dir, "slots", "hero.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"hp\":3}");

            // Bind loads the file into the shared RamVault.Json.
            RamVault.Repo.Bind("hero", file);
            Assert.True(RamVault.Json.TryGetJson("hero", out var json));
            Assert.Equal("{\"hp\":3}", json);

            RamVault.Repo.SetJson("hero", "{\"hp\":4}");
            RamVault.Repo.SetJson("loose", "{}");
            // SetJson does not write the file; Engine.Quit flushes it. "loose" has no bound file.
            Assert.Equal("{\"hp\":3}", File.ReadAllText(file));
            Engine.Quit();
            Assert.Equal("{\"hp\":4}", File.ReadAllText(file));
        }

        [Fact]
        public void SizeCapEvictsLeastRecentlyUsedEntries()
        {
            var vault = new RamJsonVault(maxBytes: 10);
            vault.SetJson("a", "1111");
            vault.SetJson("b", "2222");
            // Reading "a" makes "b" the least recent, so adding "c" evicts "b": 8 of 10 bytes.
            vault.TryGetJson("a", out _);
            vault.SetJson("c", "3333");
            Assert.Equal(new[] { "a", "c" }, vault.GetKeysSnapshot());
            Assert.Equal(8, vault.CurrentBytes);

            // An 11-byte value cannot fit under 10, and the vault ends up empty.
            vault.SetJson("big", "12345678901");
            Assert.Equal(0, vault.Count);

            vault.SetJson("a", "1111");
            vault.SetJson("c", "3333");
            // Lowering the cap evicts down to 5 bytes, dropping the least recent "a".
            vault.MaxBytes = 5;
            Assert.Equal(new[] { "c" }, vault.GetKeysSnapshot());
        }

        [Fact]
        public void EvictedBoundKeyIsNotWrittenAndReadsBackFromItsFile()
        {
            var dir = TestHost.Start();
            var file = Path.Combine(dir, "hero.json");
            File.WriteAllText(file, "{\"hp\":3}");
            var vault = new RamJsonVault(maxBytes: 10);
            var repo = new RamJsonRepository(vault);
            repo.Bind("hero", file, loadIfMissing: false);

            // This value is 12 bytes, over the cap, so it is not kept; TrySave fails and the read
            // falls back to the file.
            repo.SetJson("hero", "{\"hp\":12345}");
            Assert.False(repo.TrySave("hero"));
            Assert.True(repo.TryGetJson("hero", out var json));
            Assert.Equal("{\"hp\":3}", json);
        }

        [Fact]
        public void SaveWritesTheKeysBytesWhileAnotherThreadSetsKeys()
        {
            var file = Path.Combine(TestHost.Reset(), "hero.json");
            var vault = new RamJsonVault(pool: ArrayPool<byte>.Create());
            var repo = new RamJsonRepository(vault);
            repo.Bind("hero", file, loadIfMissing: false);
            bool stop = false;
            // Both values are 8 bytes, so only their content tells hero's from foe's in the saved
            // file.
            var other = new Thread(() => { while (!Volatile.Read(ref stop)) { vault.SetJson("hero", "{\"hp\":1}"); vault.SetJson("foe", "{\"hp\":2}"); } });
            other.Start();
            try
            {
                // Saves may fail under contention; only successful ones are checked.
                for (int i = 0; i < 300; i++)
                    if (repo.TrySave("hero")) Assert.Equal("{\"hp\":1}", File.ReadAllText(file));
            }
            finally { Volatile.Write(ref stop, true); other.Join(); }
        }
    }
}
