using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using VallaNo.Builtins;
using VallaNo.Runtime;
using Xunit;
using Object = UnityEngine.Object;

namespace VallaNo.Tests
{
    /// <summary>
    /// OnSave always throws, so collection must step past a hook that fails.
    /// </summary>
    public class BrokenHook : MonoBehaviour, IAutoSaveHook
    {
        public string OnSave(Component ctx) => throw new InvalidOperationException("broken");
        public void OnLoad(Component ctx, string json) { }
    }

    [Serializable]
    public class Label
    {
        public string text;
    }

    public class Painted : MonoBehaviour
    {
        public Color tint;
        public Label label;
    }

    public class Sign : ScriptableObject
    {
        public Label label;
    }

    /// <summary>Writes a Label as a prefixed string; throws instead when asked to.</summary>
    public class LabelHook : IAutoSaveTypeHook
    {
        readonly string _prefix;
        readonly bool _throws;
        public LabelHook(string prefix, bool throws = false) { _prefix = prefix; _throws = throws; }
        public bool CanHandle(Type type) => type == typeof(Label);
        /// <summary>
        /// Output is a JSON string literal: prefix "A:" with text "door" gives "A:door" in quotes.
        /// Deserialize trims the quotes and drops as many characters as the prefix has.
        /// </summary>
        public string Serialize(object value) => _throws ? throw new InvalidOperationException() : "\"" + _prefix + ((Label)value).text + "\"";
        public object Deserialize(string json, Type type) => new Label { text = json.Trim('"').Substring(_prefix.Length) };
    }

    public class HookTests
    {
        static AutoSaveComponents Manager => Object.FindFirstObjectByType<AutoSaveComponents>();
        static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();

        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// GradientHook keeps its gradient in a private field named target, so tests reach it by
        /// reflection.
        /// </summary>
        static readonly FieldInfo GradientField = typeof(GradientHook).GetField("target", Private);

        /// <summary>Stands in for the id a scene file holds for the object.</summary>
        internal static void SavedId(GameObject go, string id)
            => typeof(UniqueId).GetField("_id", Private).SetValue(go.AddComponent<UniqueId>(), id);

        static GameObject Child(GameObject root, string name, string id)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            SavedId(go, id);
            return go;
        }

        /// <summary>A level prefab: a manager, an Animator, a particle system and a gradient, each with its hook and a saved UniqueId.</summary>
        static void StartLevel()
        {
            // The Level loader's lambda captures level and reads it only when that scene loads, by
            // which time the prefab below has been assigned.
            GameObject level = null;
            TestHost.Start(("Boot", () => { }), ("Level", () => Object.Instantiate(level)));
            level = Engine.CreatePrefab("World", root =>
            {
                var mgr = root.AddComponent<AutoSaveComponents>();
                var anim = Child(root, "Anim", "anim-id").AddComponent<Animator>();
                anim.runtimeAnimatorController = new RuntimeAnimatorController();
                anim.AddParameter("Speed", AnimatorControllerParameterType.Float);
                anim.AddParameter("Grounded", AnimatorControllerParameterType.Bool);
                mgr.AddHookToComponent(anim, typeof(AnimatorStateHook));
                mgr.AddHookToComponent(Child(root, "Fx", "fx-id").AddComponent<ParticleSystem>(), typeof(ParticleSystemStateHook));
                // GradientHook is a component on its own object, not attached through
                // AddHookToComponent.
                Child(root, "Colors", "colors-id").AddComponent<GradientHook>();
            });
            SceneManager.LoadScene("Level");
            Engine.Step();
            // A fresh profile is selected so saves go to its own file.
            ProfileStorage.SetSelected(ProfilePipeline.Create("Slot"));
        }

        static Gradient RedToBlue()
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1, 0, 0, 1), 0f), new GradientColorKey(new Color(0, 0, 1, 1), 1f) },
                new[] { new GradientAlphaKey(0.5f, 0f) });
            return g;
        }

        [Fact]
        public void AnimatorParticlesAndGradientComeBackAfterTheSceneReloads()
        {
            StartLevel();
            var anim = Find<Animator>();
            anim.SetFloat("Speed", 2.5f); anim.SetBool("Grounded", true);
            anim.Play(Animator.StringToHash("Run"), 0, 0.25f); anim.speed = 1.5f;
            // Simulate leaves the system paused at 3 seconds, and that paused state is expected
            // back after the load.
            Find<ParticleSystem>().Simulate(3f);
            GradientField.SetValue(Find<GradientHook>(), RedToBlue());
            Manager.Save();

            SceneManager.LoadScene("Level");
            Engine.Step();
            // Manager is a lookup, so after the reload it refers to the new scene's manager.
            Manager.Load();
            TestHost.Settle();
            // Settle followed by five frames gives restores that are delayed by frames or to the
            // end of the frame time to run.
            Engine.Step(5);

            // The reload destroyed the earlier objects, so each one is looked up again.
            anim = Find<Animator>();
            Assert.Equal(2.5f, anim.GetFloat(Animator.StringToHash("Speed")));
            Assert.True(anim.GetBool(Animator.StringToHash("Grounded")));
            Assert.Equal(Animator.StringToHash("Run"), anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
            Assert.Equal(0.25f, anim.GetCurrentAnimatorStateInfo(0).normalizedTime);
            Assert.Equal(1.5f, anim.speed);
            var fx = Find<ParticleSystem>();
            Assert.True(fx.isPaused);
            Assert.Equal(3f, fx.time);
            var g = (Gradient)GradientField.GetValue(Find<GradientHook>());
            Assert.Equal(new Color(0, 0, 1, 1), g.colorKeys[1].color);
            Assert.Equal(0.5f, g.alphaKeys[0].alpha);

            // Second round without a reload: the saved state must overwrite a live Animator in
            // place.
            anim.Play(Animator.StringToHash("Open"), 0, 1f);
            Manager.Save();
            anim.Play(Animator.StringToHash("Run"), 0, 0f);
            Manager.Load();
            TestHost.Settle();
            Engine.Step(5);
            Assert.Equal(Animator.StringToHash("Open"), anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
            Assert.Equal(1f, anim.GetCurrentAnimatorStateInfo(0).normalizedTime);
        }

        [Fact]
        public void GlobalHookDataRoundTripsToTheLiveHook()
        {
            StartLevel();
            var gh = Find<GradientHook>();
            GradientField.SetValue(gh, RedToBlue());
            HookManagerService.SaveAllHookData();

            // A blank gradient between save and load means only the load can bring back the blue
            // key.
            GradientField.SetValue(gh, new Gradient());
            HookManagerService.LoadAllHookData();
            Assert.Equal(new Color(0, 0, 1, 1), ((Gradient)GradientField.GetValue(gh)).colorKeys[1].color);
        }

        [Fact]
        public void NavMeshAgentHookPutsTheAgentBackAtTheEndOfTheFrameAndRemovedHooksGo()
        {
            StartLevel();
            var agent = new GameObject("Walker").AddComponent<NavMeshAgent>();
            Manager.AddHookToComponent(agent, typeof(NavMeshAgentStateHook));
            agent.transform.position = new Vector3(3, 0, 4);
            Manager.Save();
            // This count is compared after the hook is removed.
            var saved = Manager.HookData.Count;
            agent.transform.position = Vector3.zero;

            Manager.Load();
            TestHost.Settle();
            Engine.Step(5);
            Assert.Equal(new Vector3(3, 0, 4), agent.transform.position);
            // nextPosition must match as well as the transform, and the agent must end enabled.
            Assert.Equal(new Vector3(3, 0, 4), agent.nextPosition);
            Assert.True(agent.enabled);

            Manager.RemoveHookFromComponent(agent, typeof(NavMeshAgentStateHook));
            // Removal is deferred: the hook component stays until the next frame.
            Assert.NotNull(agent.GetComponent<NavMeshAgentStateHook>());
            Engine.Step();
            Assert.Null(agent.GetComponent<NavMeshAgentStateHook>());

            Manager.Save();
            // One entry fewer shows the removed hook no longer saves.
            Assert.Equal(saved - 1, Manager.HookData.Count);
            agent.transform.position = new Vector3(5, 0, 5);
            Manager.Load();
            TestHost.Settle();
            Engine.Step(5);
            // With the hook gone, the load leaves the agent at its new position.
            Assert.Equal(new Vector3(5, 0, 5), agent.transform.position);
        }

        [Fact]
        public void CollectHookDataSkipsHooksThatFailOrHaveNothingToSave()
        {
            StartLevel();
            GradientField.SetValue(Find<GradientHook>(), RedToBlue());
            new GameObject("Broken").AddComponent<BrokenHook>();
            new GameObject("Idle").AddComponent<Animator>().gameObject.AddComponent<AnimatorStateHook>();
            // Five hooks: the Animator, particle and gradient hooks from the level, plus Broken
            // and Idle.
            Assert.Equal(5, Manager.RegisterComponentHooksOnce());

            Manager.CollectHookData();
            // Only three entries remain: the throwing hook and the idle Animator's hook add none,
            // and no payload is the literal text null.
            Assert.Equal(3, Manager.HookData.Count);
            Assert.All(Manager.HookData, e => Assert.NotEqual("null", e.jsonPayload));
        }

        [Fact]
        public void ColorAndGameClassFieldsGoThroughTheirTypeHooksAndComeBack()
        {
            StartLevel();
            Assert.IsType<TypeHook_Color>(AutoSaveHookRegistry.TypeHooks.Get(typeof(Color)));
            var ints = AutoSaveHookRegistry.TypeHooks.Get(typeof(int));
            // The built-in int hook round-trips 42 unchanged.
            Assert.Equal(42, ints.Deserialize(ints.Serialize(42), typeof(int)));
            var hook = new LabelHook("A:");
            // The registry is shared, so the hook is unregistered in finally to keep it out of
            // other tests.
            AutoSaveHookRegistry.RegisterTypeHook(hook);
            try
            {
                var painted = new GameObject("Painted").AddComponent<Painted>();
                Manager.RegisterComponent(painted);
                // Both fields are marked saved before any values are set.
                Manager.SetFieldSaved(painted, "tint");
                Manager.SetFieldSaved(painted, "label");
                painted.tint = new Color(0.25f, 0.5f, 0.75f, 1f);
                painted.label = new Label { text = "door" };
                var sign = ScriptableObject.CreateInstance<Sign>();
                sign.label = new Label { text = "exit" };
                Manager.Save();
                // The ScriptableObject is written to the same profile file as the component, so
                // one read finds both prefixed texts.
                CoreScriptableIO.Save(sign);
                var file = System.IO.File.ReadAllText(ProfilePaths.File(ProfileStorage.Selected, ".json"));
                Assert.Contains("A:door", file);
                Assert.Contains("A:exit", file);

                painted.tint = new Color(0, 0, 0, 0);
                // Values are cleared so the asserts can pass only if the load restores them.
                painted.label = null; sign.label = null;
                Manager.Load();
                TestHost.Settle();
                CoreScriptableIO.Load(sign);
                Assert.Equal(new Color(0.25f, 0.5f, 0.75f, 1f), painted.tint);
                Assert.Equal("door", painted.label.text);
                Assert.Equal("exit", sign.label.text);
            }
            finally { AutoSaveHookRegistry.UnregisterTypeHook(hook); }
        }

        [Theory]
        [InlineData(false, "A:")]
        [InlineData(true, "B:")]
        public void FirstRegisteredTypeHookThatWorksWritesAndReadsItsType(bool firstThrows, string used)
        {
            StartLevel();
            var first = new LabelHook("A:", firstThrows);
            var second = new LabelHook("B:");
            AutoSaveHookRegistry.RegisterTypeHook(first);
            AutoSaveHookRegistry.RegisterTypeHook(second);
            try
            {
                var painted = new GameObject("Painted").AddComponent<Painted>();
                painted.label = new Label { text = "door" };
                // Only the label field is written, so the prefix in the text shows which hook
                // serialized it.
                var json = ReflectionJsonUtility.ToJsonReflectionExact(painted, new[] { "label" });
                Assert.Contains(used + "door", json);

                var copy = new GameObject("Copy").AddComponent<Painted>();
                ReflectionJsonUtility.FromJsonReflection(copy, json);
                Assert.Equal("door", copy.label.text);
            }
            finally
            {
                AutoSaveHookRegistry.UnregisterTypeHook(first);
                AutoSaveHookRegistry.UnregisterTypeHook(second);
            }
        }
    }
}
