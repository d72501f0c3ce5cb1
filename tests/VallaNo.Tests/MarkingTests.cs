using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VallaNo.Builtins;
using VallaNo.Runtime;
using Xunit;

namespace VallaNo.Tests
{
    /// <summary>A rule applier whose roots the game (here the test) supplies.</summary>
    public class ListedRootsApplier : ComponentRuleApplier
    {
        public List<GameObject> roots = new List<GameObject>();
        public AutoSaveComponents manager;
        /// <summary>
        /// -1 means OnAfterApply never ran.
        /// </summary>
        public int matched = -1;
        protected override IEnumerable<GameObject> EnumerateRoots() => roots;
        protected override IRuleTargetAdapter CreateAdapter() => new AutoSaveRuleAdapter(manager);
        protected override void OnAfterApply(IRuleTargetAdapter adapter, bool saveAfter, int totalMatched) => matched = totalMatched;
    }

    public class MarkingTests
    {
        static AutoSaveComponents StartScene()
        {
            TestHost.Start(("Level", () => new GameObject("Manager").AddComponent<AutoSaveComponents>()));
            return Object.FindFirstObjectByType<AutoSaveComponents>();
        }

        static GameObject Tree()
        {
            var root = new GameObject("Root");
            root.AddComponent<Stats>();
            foreach (var (name, active) in new[] { ("On", true), ("Off", false) })
            {
                var kid = new GameObject(name);
                kid.transform.SetParent(root.transform, false);
                kid.AddComponent<Stats>();
                kid.SetActive(active);
            }
            return root;
        }

        static Stats StatsOf(string name) => Object.FindObjectsByType<Stats>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(s => s.name == name);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MassMarkerMarksTransformMeshAndMaterialWithTheDestroyedFlag(bool automatic)
        {
            var mgr = StartScene();
            var go = new GameObject("Rock");
            var filter = go.AddComponent<MeshFilter>();
            var rend = go.AddComponent<MeshRenderer>();
            // The components are put straight into componentList rather than registered.
            mgr.componentList.AddRange(new Component[] { go.transform, filter, rend });
            var marker = new GameObject("Marker").AddComponent<AutoSaveMassMarker>();
            marker.runAutomatically = automatic;
            // Automatic marking needs frames to pass; three steps give it time to run.
            if (automatic) Engine.Step(3); else marker.ApplyNow();

            Assert.True(mgr.GetPropertySaved(go.transform, "localPosition"));
            Assert.True(mgr.GetPropertySaved(go.transform, "localScale"));
            Assert.True(mgr.GetPropertySaved(filter, "mesh"));
            Assert.True(mgr.GetPropertySaved(rend, "material"));
            // Every listed component also gets the __isDestroyed flag.
            Assert.All(new Component[] { go.transform, filter, rend }, c => Assert.True(mgr.GetPropertySaved(c, "__isDestroyed")));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void HandleRulesMarkTheRootAndChildrenInactiveOnesOnlyWhenAsked(bool respectInactiveToggle, bool offMarked)
        {
            var mgr = StartScene();
            var handle = new GameObject("Handle").AddComponent<RuntimeGameObjectHandle>();
            ((List<RuntimeGameObjectHandle.RuntimeSaveRule>)handle.Rules).Add(new RuntimeGameObjectHandle.RuntimeSaveRule
            {
                typeName = typeof(Stats).FullName, applyToChildren = true, respectGlobalInactiveToggle = respectInactiveToggle,
                fields = new[] { " hp " }, properties = new[] { "enabled" },
            });
            // The rule lists " hp " with spaces around it, so marking hp shows that names are
            // trimmed.
            var root = Tree();
            handle.Register(root);

            // Register tags the root as generated and marks its transform as well as the ruled
            // components.
            Assert.NotNull(root.GetComponent<AutoSaveGeneratedTag>());
            Assert.True(mgr.GetPropertySaved(root.transform, "localPosition"));
            Assert.True(mgr.GetFieldSaved(StatsOf("On"), "hp"));
            Assert.True(mgr.GetPropertySaved(StatsOf("On"), "enabled"));
            Assert.Equal(offMarked, mgr.GetFieldSaved(StatsOf("Off"), "hp"));

            var late = new GameObject("Late");
            late.transform.SetParent(root.transform, false);
            late.AddComponent<Stats>();
            // Root, On and Late count 3; Off adds a fourth only when the inactive toggle lets it
            // in.
            Assert.Equal(offMarked ? 4 : 3, handle.ApplyRulesToAll());
            Assert.True(mgr.GetFieldSaved(StatsOf("Late"), "hp"));
        }

        [Fact]
        public void RuleApplierMarksMembersAndAttachesHooksThroughTheAdapter()
        {
            var mgr = StartScene();
            var root = Tree();
            var anim = root.AddComponent<Animator>();
            var applier = new GameObject("Rules").AddComponent<ListedRootsApplier>();
            applier.manager = mgr;
            applier.roots.Add(root);
            // The Stats rule matches Root and On but not the inactive Off (2), and the Animator
            // rule matches 1. The unknown type matches nothing, so the total is 3.
            applier.rules.Add(new ComponentRule { typeName = typeof(Stats).FullName, applyToChildren = true, fields = new[] { "title" } });
            // The type name is accepted in either full or assembly-qualified form.
            applier.rules.Add(new ComponentRule { typeName = typeof(Animator).AssemblyQualifiedName, hookTypeNames = new[] { typeof(AnimatorStateHook).FullName } });
            applier.rules.Add(new ComponentRule { typeName = "No.Such.Type" });
            applier.ApplyNow();

            Assert.Equal(3, applier.matched);
            Assert.True(mgr.GetFieldSaved(StatsOf("Root"), "title"));
            Assert.True(mgr.GetFieldSaved(StatsOf("On"), "title"));
            Assert.Contains(StatsOf("On"), mgr.componentList);
            Assert.DoesNotContain(StatsOf("Off"), mgr.componentList);
            var hook = anim.GetComponent<AnimatorStateHook>();
            // The hook's non-public target must point at the animator it was attached for.
            Assert.Same(anim, typeof(AnimatorStateHook).GetField("target", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(hook));
        }

        [Fact]
        public void GeneratedDefaultsMarkWritableMembersUpToTheCapAndAreSaved()
        {
            var mgr = StartScene();
            ProfileStorage.SetSelected(ProfilePipeline.Create("Slot"));
            var go = new GameObject("Spawned");
            var stats = go.AddComponent<Stats>();
            // At most four saved roots are marked per component.
            mgr.AdoptGeneratedDefaults(go, maxRootsPerComponent: 4);

            var marked = mgr.componentProfiles.Single(p => p.component == stats).fields.Where(f => f.isSaved).Select(f => f.fieldName).ToList();
            Assert.Equal(4, marked.Count); // spot's paths spot.x, spot.y, spot.z take one of the four
            Assert.All(marked, f => Assert.Contains(f, new[] { "hp", "title", "spot", "items", "target" }));
            // The transform is marked too, which lets the position below survive the save.
            Assert.True(mgr.GetPropertySaved(go.transform, "localRotation"));

            stats.hp = 42; go.transform.localPosition = new Vector3(1, 2, 3);
            mgr.Save();
            stats.hp = 0; go.transform.localPosition = Vector3.zero;
            mgr.Load();
            TestHost.Settle();
            Assert.Equal(42, stats.hp);
            Assert.Equal(new Vector3(1, 2, 3), go.transform.localPosition);
        }
    }
}
