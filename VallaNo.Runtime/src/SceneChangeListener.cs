/*
 * Subscribes to Unity scene events while enabled and unsubscribes when disabled, so handlers are
 * not left attached after the object goes away. Loads and unloads are only logged. Each change of
 * the active scene calls SaveAll on the assigned ASM before logging the change.
 */
using VallaNo.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
public class SceneChangeListener : MonoBehaviour
{
    public AutoSaveManager ASM;
            void OnEnable()
            {
                SceneManager.sceneLoaded += OnLoaded;
                SceneManager.activeSceneChanged += OnActiveChanged;
                SceneManager.sceneUnloaded += OnUnloaded;
            }
    
            void OnDisable()
            {
                SceneManager.sceneLoaded -= OnLoaded;
                SceneManager.activeSceneChanged -= OnActiveChanged;
                SceneManager.sceneUnloaded -= OnUnloaded;
            }
    
            void OnLoaded(Scene scene, LoadSceneMode mode)
            {
                Debug.Log($"Scene loaded: {scene.name} ({mode})");
            }
    
            void OnActiveChanged(Scene oldScene, Scene newScene)
            {
                // The save runs before the log line, on every active-scene switch, including the
                // switch after a single-mode load.
                ASM.SaveAll();
                Debug.Log($"Active scene changed: {oldScene.name} -> {newScene.name}");
            }

            void OnUnloaded(Scene scene)
            {
                Debug.Log($"Scene unloaded: {scene.name}");
            }
}
