using System;
using System.IO;
using System.Reflection;
using UnityEngine;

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
            var dir = Path.Combine(Path.GetTempPath(), "vallano-tests", Guid.NewGuid().ToString("N"));
            Engine.Reset(dir);
            foreach (var (name, build) in scenes) Engine.RegisterScene(name, build);
            Engine.Boot(scenes.Length > 0 ? scenes[0].name : null, Assemblies);
            return dir;
        }
    }
}
