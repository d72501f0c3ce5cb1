using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNo.Runtime;

// Plays the engine's part for the save system on the engine stand-in: holds the scenes, boots the
// package's assemblies, steps frames and presses keys. Saving and reloading are the package's.

var dataPath = Path.Combine(Path.GetTempPath(), "vallano-example");
if (Directory.Exists(dataPath)) Directory.Delete(dataPath, true); // a fresh save folder each run
Engine.Reset(dataPath);

// The level as its scene file holds it: the orchestrator with its hotkeys, and a manager with two
// objects registered on it.
var level = Engine.CreatePrefab("Level", root =>
{
    var orchestrator = new GameObject("Orchestrator");
    orchestrator.transform.SetParent(root.transform, false);
    orchestrator.AddComponent<AutoSaveManager>();
    orchestrator.AddComponent<AutoSaveHotkeys>();
    var manager = new GameObject("Manager").AddComponent<AutoSaveComponents>();
    manager.transform.SetParent(root.transform, false);
    foreach (var name in new[] { "Crate", "Lamp" })
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        manager.RegisterAllComponentsOn(go);
    }
    _ = manager.ManagerGuid; // the editor stores it in the scene file
});

Engine.RegisterScene("_isLoading", () => new GameObject("Loader").AddComponent<LoadingSceneReloader>());
Engine.RegisterScene("Level", () => UnityEngine.Object.Instantiate(level));
Engine.Boot("Level", Assembly.Load("VallaNo.Runtime"), Assembly.Load("VallaNo"));
Engine.Step();

var key = ProfilePipeline.Create("Slot");
ProfileStorage.SetSelected(key);

string State()
{
    var crate = GameObject.Find("Crate");
    return $"scene={SceneManager.GetActiveScene().name,-11} Crate at {(crate ? crate.transform.position.ToString() : "-")}";
}

void Show(string step) => Console.WriteLine($"> {step,-12} {State()}");

void Press(KeyCode k)
{
    Engine.PressKey(k);
    Engine.Step();
    Engine.ReleaseKey(k);
}

Show("start");
GameObject.Find("Crate").transform.position = new Vector3(1, 2, 3);
Show("moved");
Press(KeyCode.F5);
Show("F5");
GameObject.Find("Crate").transform.position = new Vector3(7, 7, 7);
Show("moved again");

// F9 goes through "_isLoading" back to the profile's last scene, whose Start loads the save.
bool reloaded = false;
SceneManager.sceneLoaded += (scene, _) => reloaded |= scene.name == "Level";
Press(KeyCode.F9);
Show("F9");
// Frames run until the level is back and its load has been applied; a frame is printed when the
// scene or the position changes.
var last = State();
for (int frame = 1; !reloaded || UnityEngine.Object.FindAnyObjectByType<AsyncApplyRunner>(); frame++)
{
    Thread.Sleep(1); // the apply runner plans on a pool thread in real time
    Engine.Step();
    if (State() != last) Show($"frame {frame}");
    last = State();
}

Console.WriteLine($"> save file: {ProfilePaths.File(key, ".json")}");
