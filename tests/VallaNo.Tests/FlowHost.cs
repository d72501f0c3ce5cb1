using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNo.Runtime;

namespace VallaNo.Tests
{
    /// <summary>
    /// A game as the scene flow sees it: "Boot", "_isLoading" with a LoadingSceneReloader, "Menu", then "Level"
    /// and "Other", each built from one prefab (AutoSaveManager and AutoSaveHotkeys on "Orchestrator", an
    /// AutoSaveComponents with the object "Box" registered).
    /// </summary>
    public static class FlowHost
    {
        public static Vector3 BoxPosition
        {
            get => GameObject.Find("Box").transform.position;
            set => GameObject.Find("Box").transform.position = value;
        }

        /// <summary>Boots, opens "Level" and selects a new profile "Slot" (unless told not to); returns the selected key.</summary>
        public static string Start(Action<GameObject> fill = null, bool selectProfile = true)
        {
            TestHost.Reset();
            var prefab = Engine.CreatePrefab("World", root =>
            {
                var orch = new GameObject("Orchestrator");
                orch.transform.SetParent(root.transform, false);
                orch.AddComponent<AutoSaveManager>();
                orch.AddComponent<AutoSaveHotkeys>();
                var mgr = new GameObject("Manager").AddComponent<AutoSaveComponents>();
                mgr.transform.SetParent(root.transform, false);
                var box = new GameObject("Box");
                box.transform.SetParent(root.transform, false);
                mgr.RegisterAllComponentsOn(box);
                _ = mgr.ManagerGuid; // as the editor stores it in the scene
                fill?.Invoke(root);
            });
            TestHost.Boot(("Boot", () => { }),
                ("_isLoading", () => new GameObject("Loader").AddComponent<LoadingSceneReloader>()),
                ("Menu", () => { }),
                ("Level", () => UnityEngine.Object.Instantiate(prefab)),
                ("Other", () => UnityEngine.Object.Instantiate(prefab)));
            SceneManager.LoadScene("Level");
            Engine.Step(2);
            if (!selectProfile) return ProfileStorage.Selected;
            var key = ProfilePipeline.Create("Slot");
            ProfileStorage.SetSelected(key);
            return key;
        }

        /// <summary>Whether the level's manager has data in the profile.</summary>
        public static bool Saved(string key)
            => CoreSaveSystem.HasManagerData(key, UnityEngine.Object.FindFirstObjectByType<AutoSaveComponents>().ManagerGuid);

        /// <summary>Rewrites the scene the profile's save and its index entry name as its last.</summary>
        public static void SetLastScene(string key, string scene)
        {
            var cfg = AutoSaveConfig.Instance;
            var c = JsonUtility.FromJson<ProfileSave>(CoreSaveSystem.ReadSaveFile_Public(key, cfg));
            c.lastSceneName = scene;
            CoreSaveSystem.WriteContainer_Public(key, c, cfg);
            ProfileStorage.GetEntry(key).lastSceneName = scene;
        }

        /// <summary>Sets a serialized field, as the Inspector does.</summary>
        public static void Set(object target, string field, object value)
            => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .SetValue(target, value);

        public static void Press(KeyCode key, params KeyCode[] held)
        {
            foreach (var h in held) Engine.PressKey(h);
            Engine.PressKey(key);
            Engine.Step();
            Engine.ReleaseKey(key);
            foreach (var h in held) Engine.ReleaseKey(h);
            Engine.Step();
        }

        /// <summary>Runs body and returns what it wrote to the console.</summary>
        public static string Console(Action body)
        {
            var old = System.Console.Out;
            var w = new StringWriter();
            System.Console.SetOut(w);
            try { body(); }
            finally { System.Console.SetOut(old); }
            return w.ToString();
        }
    }
}
