using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using VallaNo.Runtime;

// The engine's static state is shared, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VallaNo.Tests
{
    /// <summary>Starts the engine stand-in afresh for a test: a temporary persistentDataPath, the given scenes, the package's start methods.</summary>
    public static class TestHost
    {
        public static readonly Assembly[] Assemblies =
        {
            Assembly.Load("VallaNo.Runtime"),
            Assembly.Load("VallaNo"),
        };

        /// <summary>Resets the engine, registers the scenes (name, builder) in build order and boots into the first.</summary>
        public static string Start(params (string name, Action build)[] scenes)
        {
            var dir = Reset();
            Boot(scenes);
            return dir;
        }

        /// <summary>A fresh engine with the given persistentDataPath, else a temporary one; assets made now are there before play starts.</summary>
        public static string Reset(string dir = null)
        {
            dir ??= Path.Combine(Path.GetTempPath(), "vallano-tests", Guid.NewGuid().ToString("N"));
            Engine.Reset(dir);
            // Each test runs as a fresh start of the player: the profile index and its tombstones
            // are read again from the new folder, as in a new process.
            const BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(ProfilePipeline).GetField("_bootstrapped", bf).SetValue(null, false);
            ((System.Collections.Generic.HashSet<string>)typeof(ProfilePipeline).GetField("_pendingDelete", bf).GetValue(null)).Clear();
            typeof(ProfileTombstoneStore).GetField("s_Loaded", bf).SetValue(null, false);
            typeof(CloudSyncQueue).GetField("s_Loaded", bf).SetValue(null, false);
            typeof(CloudProfileIndex).GetField("s_Loaded", bf).SetValue(null, false);
            typeof(KeyM).GetField("_sealKey", bf).SetValue(null, null);
            return dir;
        }

        /// <summary>
        /// Steps frames until every load's apply runner has finished. The runner plans on a pool
        /// thread in real time while frames here take no time, so a fixed count of frames is not enough.
        /// </summary>
        public static void Settle(int minFrames = 5)
        {
            Engine.Step(minFrames);
            var until = DateTime.UtcNow.AddSeconds(10);
            while (UnityEngine.Object.FindObjectsByType<AsyncApplyRunner>(FindObjectsSortMode.None).Length > 0 && DateTime.UtcNow < until)
            {
                System.Threading.Thread.Sleep(1);
                Engine.Step();
            }
            Engine.Step();
        }

        /// <summary>Registers the scenes in build order and starts play in the first.</summary>
        public static void Boot(params (string name, Action build)[] scenes)
        {
            foreach (var (name, build) in scenes) Engine.RegisterScene(name, build);
            Engine.Boot(scenes.Length > 0 ? scenes[0].name : null, Assemblies);
        }
    }
}
