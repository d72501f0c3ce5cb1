using UnityEngine;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    /// <summary>
    /// A minimal asset with one value, used as the local, global and runtime unit.
    /// </summary>
    public class Tuning : ScriptableObject
    {
        public int volume = 1;
    }

    public class SaveAllTests
    {
        [Fact]
        public void SaveAllImmediateAndLoadAllCoverEveryKindOfUnit()
        {
            Tuning local = null, global = null, runtime = null;
            FlowHost.Start(root =>
            {
                local = ScriptableObject.CreateInstance<Tuning>(); local.name = "Local";
                global = ScriptableObject.CreateInstance<Tuning>(); global.name = "Global";
                runtime = ScriptableObject.CreateInstance<Tuning>(); runtime.name = "Runtime";
                var so = root.AddComponent<ScriptableObjectManager>();
                so.localScriptables.Add(local);
                so.globalScriptables.Add(global);
            });
            // Registered through a handle after the level is up, outside the
            // ScriptableObjectManager.
            var handle = new GameObject("Handle").AddComponent<RuntimeScriptableHandle>();
            handle.Register(runtime);
            var orchestrator = Object.FindFirstObjectByType<AutoSaveManager>();
            int completed = 0;
            orchestrator.OnSaveAllCompleted.AddListener(() => completed++);
            FlowHost.BoxPosition = new Vector3(1, 2, 3);
            local.volume = 2; global.volume = 3; runtime.volume = 4;

            var text = FlowHost.Console(orchestrator.SaveAllImmediate);
            // The unit count comes from the console output; completion fires once per
            // SaveAllImmediate.
            Assert.Contains("Saved 3 unit(s).", text);
            Assert.Equal(1, completed);

            FlowHost.BoxPosition = Vector3.zero;
            local.volume = global.volume = runtime.volume = 0;
            orchestrator.LoadAll();
            // LoadAll finishes over several frames.
            TestHost.Settle();
            Assert.Equal(new Vector3(1, 2, 3), FlowHost.BoxPosition);
            Assert.Equal((2, 3, 4), (local.volume, global.volume, runtime.volume));
        }

        [Fact]
        public void SaveAllSavesOneUnitPerFrameThenCompletes()
        {
            var key = FlowHost.Start(root => root.AddComponent<ScriptableObjectManager>());
            var orchestrator = Object.FindFirstObjectByType<AutoSaveManager>();
            int completed = 0;
            orchestrator.OnSaveAllCompleted.AddListener(() => completed++);

            // SaveAll saves the first unit at once, then one unit per frame; completion fires on
            // the second step and not before.
            orchestrator.SaveAll();
            Assert.True(FlowHost.Saved(key));
            Assert.Equal(0, completed);
            Engine.Step();
            Assert.Equal(0, completed);
            Engine.Step();
            Assert.Equal(1, completed);
        }
    }
}
