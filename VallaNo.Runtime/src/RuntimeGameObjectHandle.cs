// VallaNo.Runtime
// A runtime (play-mode) registry that collects GameObjects and lets you apply Auto-Save
// markings by component TYPE (not by instance), either to roots or to all descendants.
//
// Design goals:
// - No editor-only APIs; safe for player builds.
// - Deterministic registration/marking on AutoSaveComponents.
// - Simple chaining: Register(...).ApplyRulesToAll(); then Save via AutoSaveComponents.
//
// Drop this in the same asmdef as AutoSaveComponents.

using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Serialization;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Central runtime authority that collects GameObjects and applies save rules by COMPONENT TYPE.
    /// Rules can be applied to roots and optionally all children (scene + prefabs).
    /// Includes generated-default helpers for per-component tags and baselines.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("VallaNo/Runtime GameObject Handle")]
    public sealed class RuntimeGameObjectHandle : MonoBehaviour
    {
        // ----------------------------------------------------------------------
        // Serialized config
        // ----------------------------------------------------------------------

        [Header("AutoSave")]
        [SerializeField] private AutoSaveComponents autoSave;

        [Header("Rule Scan Controls")]
        [SerializeField] private bool includeChildren = true;
        [SerializeField] private bool includeInactiveChildren = true;

        [Header("Generated Defaults (Tag + Baseline)")]

        [SerializeField] private bool adoptGeneratedDefaultsOnRegister = true;
        [Tooltip("If true, also adopt defaults on children (only if scanChildren is true).")]
        [SerializeField] private bool adoptGeneratedDefaultsOnChildren = false;
        [Tooltip("Max distinct writable roots per component for generic fallback in AdoptGeneratedDefaults.")]
        [SerializeField] private int generatedDefaultsMaxRootsPerComponent = 16;

        [Header("Save Rules (per component type)")]
        [SerializeField] private List<RuntimeSaveRule> rules = new List<RuntimeSaveRule>();

        // ----------------------------------------------------------------------
        // Internals
        // ----------------------------------------------------------------------

        private readonly List<GameObject> _items = new List<GameObject>();
        /// <summary>
        /// The set rejects duplicates, while _items keeps registration order for ApplyRulesToAll.
        /// </summary>
        private readonly HashSet<GameObject> _set = new HashSet<GameObject>();

        public IReadOnlyList<GameObject> Items => _items;
        public IReadOnlyList<RuntimeSaveRule> Rules => rules;

        // ----------------------------------------------------------------------
        // Public API
        // ----------------------------------------------------------------------

        public void Register(GameObject go, bool includeChildrenOverride = false)
        {
            // The Unity null check also rejects destroyed objects.
            if (!go) return;

            // A repeated Register still re-applies defaults and rules, but the object is listed
            // only once.
            if (_set.Add(go))
                _items.Add(go);

            ResolveAutoSave();
            if (!autoSave) return;

            // The override can add a child scan but cannot turn one off when includeChildren is
            // true.
            var scan = includeChildrenOverride || includeChildren;

            if (adoptGeneratedDefaultsOnRegister)
            {

                AutoSaveGeneratedDefaultsExtensions.AdoptGeneratedDefaults(autoSave, go, generatedDefaultsMaxRootsPerComponent);

                if (adoptGeneratedDefaultsOnChildren && scan)
                {
                    // GetComponentsInChildren includes the root's own Transform, so the root
                    // adopts defaults a second time here.
                    foreach (var t in go.GetComponentsInChildren<Transform>(includeInactiveChildren))
                    {
                        if (!t) continue;
                        AutoSaveGeneratedDefaultsExtensions.AdoptGeneratedDefaults(autoSave, t.gameObject, generatedDefaultsMaxRootsPerComponent);
                    }
                }
            }

            // Rules run after generated defaults, so rule flags are added on top of adopted ones.
            ApplyRulesTo(go, scan);
        }

        /// <summary>
        /// Optional bulk registration helper.
        /// </summary>
        public void RegisterMany(IEnumerable<GameObject> gos, bool includeChildrenOverride = false)
        {
            if (gos == null) return;
            foreach (var go in gos)
                Register(go, includeChildrenOverride);
        }

        /// <summary>
        /// Applies all rules to the given root (using the global includeChildren setting).
        /// </summary>
        public int ApplyRulesTo(GameObject root)
        {
            return ApplyRulesTo(root, includeChildren);
        }

        /// <summary>
        /// Applies rules to a specific root. If scanChildren = false, only the root components are considered.
        /// Matching components found right now are registered and get their save flags and hooks.
        /// </summary>
        public int ApplyRulesTo(GameObject root, bool scanChildren)
        {
            if (!root) return 0;

            ResolveAutoSave();
            if (!autoSave) return 0;
            if (rules == null || rules.Count == 0) return 0;

            int touched = 0;

            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                if (rule == null) continue;
                if (string.IsNullOrWhiteSpace(rule.typeName)) continue;

                // Type resolution is repeated for every rule on every call, scanning loaded
                // assemblies when the name is not an assembly-qualified one.
                var compType = ResolveType(rule.typeName);
                if (compType == null) continue;
                // Non-Component types are skipped, since GetComponent needs a Component type.
                if (!typeof(Component).IsAssignableFrom(compType)) continue;
                // UniqueId components never receive save flags, and neither do types derived from
                // it.
                if (IsIgnoredType(compType)) continue;

                // Build target component set from the given root
                var targets = new List<Component>(8);

                // Root components first
                if (rule.applyToSelf)
                {
                    var self = root.GetComponent(compType);
                    if (self) targets.Add(self);
                }

                // Then children
                if (rule.applyToChildren && scanChildren)
                {
                    // With respectGlobalInactiveToggle off, inactive children are always excluded,
                    // whatever the global setting.
                    var includeInactive = rule.respectGlobalInactiveToggle ? includeInactiveChildren : false;
                    var children = root.GetComponentsInChildren(compType, includeInactive);
                    if (children != null && children.Length > 0)
                    {
                        // Avoid double adding root
                        for (int c = 0; c < children.Length; c++)
                        {
                            var child = children[c];
                            if (!child) continue;
                            // GetComponentsInChildren also returns components on the root itself,
                            // so a children-only rule drops them here.
                            if (!rule.applyToSelf && child.gameObject == root) continue; // if children-only, avoid root duplicates
                            targets.Add(child);
                        }
                    }
                }

                if (targets.Count == 0) continue;

                // Dedup by reference
                var uniq = new HashSet<Component>();
                for (int t = 0; t < targets.Count; t++)
                {
                    var c = targets[t];
                    if (!c) continue;
                    if (!uniq.Add(c)) continue;
                    if (IsIgnoredType(c.GetType())) continue;

                    // Ensure registered
                    autoSave.RegisterComponent(c);

                    // Fields
                    if (rule.fields != null)
                    {
                        for (int f = 0; f < rule.fields.Length; f++)
                        {
                            var fname = rule.fields[f];
                            if (string.IsNullOrWhiteSpace(fname)) continue;
                            // Names are trimmed, so " health " and "health" mark the same field.
                            autoSave.SetFieldSaved(c, fname.Trim(), true);
                        }
                    }

                    // Properties
                    if (rule.properties != null)
                    {
                        for (int p = 0; p < rule.properties.Length; p++)
                        {
                            var pname = rule.properties[p];
                            if (string.IsNullOrWhiteSpace(pname)) continue;
                            autoSave.SetPropertySaved(c, pname.Trim(), true);
                        }
                    }

                    // Optional hooks by AQN/FullName
                    if (rule.hookTypeNames != null)
                    {
                        for (int h = 0; h < rule.hookTypeNames.Length; h++)
                        {
                            var hookTypeName = rule.hookTypeNames[h];
                            if (string.IsNullOrWhiteSpace(hookTypeName)) continue;

                            // Hook types that cannot be resolved are skipped silently.
                            var hookType = ResolveType(hookTypeName);
                            if (hookType == null) continue;

                            // Attach hook type to this component
                            autoSave.AddHookToComponent(c, hookType);
                        }
                    }

                    // Counts components, not rules, so a component matched by two rules is counted
                    // twice.
                    touched++;
                }
            }

            return touched;
        }

        /// <summary>
        /// Applies rules to all registered roots (using current global scan settings).
        /// </summary>
        public int ApplyRulesToAll()
        {
            int total = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                var go = _items[i];
                if (!go) continue;
                // Uses the global includeChildren setting, not any override given at Register
                // time.
                total += ApplyRulesTo(go, includeChildren);
            }
            return total;
        }

        private void ResolveAutoSave()
        {
            if (autoSave) return;
            // Cached after the first hit; if none is found, the search repeats on each call.
            autoSave = FindFirstObjectByType<AutoSaveComponents>();
        }

        private static bool IsIgnoredType(Type t)
        {
            // ignore UniqueId and derived
            return t == typeof(UniqueId) || typeof(UniqueId).IsAssignableFrom(t);
        }

        /// <summary>
        /// Example: "My.Ns.Foo, MyAsm" fails Type.GetType if MyAsm is not yet resolvable; the scan
        /// then looks up "My.Ns.Foo" in each loaded assembly and returns the first match.
        /// </summary>
        private static Type ResolveType(string aqnOrFullName)
        {
            if (string.IsNullOrWhiteSpace(aqnOrFullName)) return null;

            // Try Type.GetType first (AQN or FullName in current assemblies)
            var t = Type.GetType(aqnOrFullName, throwOnError: false);
            if (t != null) return t;

            // If we got FullName only, attempt scanning loaded assemblies
            var simpleName = aqnOrFullName.Split(',')[0].Trim();
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                try
                {
                    var at = asms[i].GetType(simpleName, throwOnError: false);
                    if (at != null) return at;
                }
                catch { }
            }

            return null;
        }

        // ----------------------------------------------------------------------
        // Nested rule model
        // ----------------------------------------------------------------------

        [Serializable]
        public sealed class RuntimeSaveRule
        {
            [Tooltip("Type name to match (AssemblyQualifiedName or Namespace.TypeName).")]
            [FormerlySerializedAs("componentTypeName")]
            public string typeName;

            [Tooltip("Apply to the registered root itself.")]
            public bool applyToSelf = true;

            [Tooltip("Apply to children of the registered root (also requires global includeChildren).")]
            public bool applyToChildren = false;

            [Tooltip("If true, use global includeInactiveChildren. If false, always exclude inactive children for this rule.")]
            public bool respectGlobalInactiveToggle;

            [Header("What to save on this component type")]
            [FormerlySerializedAs("savedFields")]
            public string[] fields;

            [FormerlySerializedAs("savedProperties")]
            public string[] properties;

            [Header("Optional hooks to attach (by type name)")]
            public string[] hookTypeNames;
        }
    }
}
