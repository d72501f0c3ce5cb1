/*
 * Applies per-type rules to components found under a set of root objects. Each ComponentRule names
 * a component type plus field names, property names and hook type names. ApplyRulesInternal
 * resolves the type through TypeNameResolver and gathers matching components from each root and,
 * where the rule asks, from its children. It passes each component to an adapter that registers
 * it, marks the listed members saved and attaches the hooks. Subclasses supply the roots, the
 * adapter and an optional step that runs afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    [Serializable]
    public sealed class ComponentRule
    {
        [Tooltip("Type name to match (AssemblyQualifiedName or Namespace.TypeName).")]
        public string typeName;

        [Tooltip("Apply to the root itself.")]
        public bool applyToSelf = true;

        [Tooltip("Apply to children of the root.")]
        public bool applyToChildren;

        [Tooltip("If true, use global includeInactiveChildren. If false, always exclude inactive children for this rule.")]
        public bool respectGlobalInactiveToggle;

        [Header("What to apply")]
        [Tooltip("Exact field paths/names (as used by your reflection-path map).")]
        public string[] fields;

        [Tooltip("Exact property paths/names (as used by your reflection-path map).")]
        public string[] properties;

        [Header("Optional virtual hooks to attach (by type name)")]
        [Tooltip("IAutoSaveHook types (or any hook type) to register/attach for every matched component.")]
        public string[] hookTypeNames;
    }

    public static class TypeNameResolver
    {
        /// <summary>
        /// Results are cached per input string, including null for names that failed, so a failed
        /// name returns null again without another assembly scan.
        /// </summary>
        private static readonly Dictionary<string, Type> Cache = new(StringComparer.Ordinal);

        public static Type Resolve(string aqnOrFullName)
        {
            if (string.IsNullOrWhiteSpace(aqnOrFullName)) return null;
            if (Cache.TryGetValue(aqnOrFullName, out var t)) return t;

            // 1) Direct AQN
            var direct = Type.GetType(aqnOrFullName, throwOnError: false);
            if (direct != null) { Cache[aqnOrFullName] = direct; return direct; }

            // 2) Namespace.TypeName (ignore assembly suffix if present)
            var name = aqnOrFullName.Split(',')[0].Trim();
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            // The name without its assembly suffix is tried in each loaded assembly in order; the
            // first match is cached under the original string.
            for (int i = 0; i < asms.Length; i++)
            {
                try
                {
                    var found = asms[i].GetType(name, throwOnError: false);
                    if (found != null) { Cache[aqnOrFullName] = found; return found; }
                }
                catch { /* ignore dynamic/disposed */ }
            }
            Cache[aqnOrFullName] = null;
            return null;
        }
    }

    /// <summary>
    /// Applies ComponentRule list to roots supplied by a concrete derived class.
    /// This base class has NO dependency on CoreSaveSystem and NO Editor APIs.
    /// </summary>
    public abstract class ComponentRuleApplier : MonoBehaviour
    {
        [Header("Scan Controls")]
        public bool includeChildren = true;
        public bool includeInactiveChildren = true;

        [Header("Rules (per component type)")]
        public List<ComponentRule> rules = new();

        /// <summary>Return the root GameObjects to process (active & inactive are both fine).</summary>
        protected abstract IEnumerable<GameObject> EnumerateRoots();

        /// <summary>
        /// Provide a runtime adapter that performs the actual engine calls
        /// (register, set flags, attach hooks, etc).
        /// </summary>
        protected abstract IRuleTargetAdapter CreateAdapter();

        [ContextMenu("Rules/Apply Now")]
        public void ApplyNow() => ApplyRulesInternal(saveAfter: false);

        public void ApplyNow(bool saveAfter) => ApplyRulesInternal(saveAfter);

        private void ApplyRulesInternal(bool saveAfter)
        {
            var adapter = CreateAdapter();
            if (adapter == null)
            {
                Debug.LogWarning("[ComponentRuleApplier] No adapter provided; rules skipped.");
                return;
            }

            var roots = EnumerateRoots();
            if (roots == null) return;

            int totalMatched = 0;

            // Work runs root by root and, within a root, rule by rule in list order, so adapter
            // calls for one component can come from several rules.
            foreach (var root in roots)
            {
                if (!root) continue;

                foreach (var rule in rules)
                {
                    if (rule == null || string.IsNullOrWhiteSpace(rule.typeName)) continue;
                    var type = TypeNameResolver.Resolve(rule.typeName);
                    // Unresolved names and types that are not Component subclasses are skipped
                    // with a warning; the check runs per root, so the warning repeats for every
                    // root.
                    if (type == null || !typeof(Component).IsAssignableFrom(type))
                    {
                        Debug.LogWarning($"[ComponentRuleApplier] Rule type resolve failed: '{rule.typeName}'.");
                        continue;
                    }

                    // Build candidate set
                    var candidates = new List<Component>(8);

                    if (rule.applyToSelf)
                    {
                        // GetComponent returns only the first component of the type on the root;
                        // further instances on the root itself are reached only through the
                        // children search.
                        var self = root.GetComponent(type);
                        if (self) candidates.Add(self);
                    }

                    if (includeChildren && rule.applyToChildren)
                    {
                        // A rule that does not respect the global toggle always excludes inactive
                        // children; otherwise includeInactiveChildren decides. includeChildren =
                        // false turns children off for every rule.
                        bool includeInactive = rule.respectGlobalInactiveToggle ? includeInactiveChildren : false;
                        var kids = root.GetComponentsInChildren(type, includeInactive);
                        if (kids != null && kids.Length > 0)
                        {
                            for (int i = 0; i < kids.Length; i++)
                            {
                                var c = kids[i];
                                if (!c) continue;
                                // GetComponentsInChildren also returns the root's own components,
                                // so they are filtered out here when the rule does not target the
                                // root.
                                if (!rule.applyToSelf && c.gameObject == root) continue;
                                candidates.Add(c);
                            }
                        }
                    }

                    if (candidates.Count == 0) continue;

                    // Apply to each candidate
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        var comp = candidates[i];
                        if (!comp) continue;

                        // Dedup by instance
                        bool seen = false;
                        // With both applyToSelf and applyToChildren on, a root component can
                        // appear twice, once from GetComponent and once from the children search;
                        // this backward scan skips the repeat.
                        for (int j = 0; j < i; j++) { if (candidates[j] == comp) { seen = true; break; } }
                        if (seen) continue;

                        adapter.RegisterComponent(comp);

                        if (rule.fields != null)
                        {
                            for (int k = 0; k < rule.fields.Length; k++)
                            {
                                var f = rule.fields[k];
                                // Names are trimmed before being passed on, so " pos " is applied
                                // as "pos".
                                if (!string.IsNullOrWhiteSpace(f))
                                    adapter.SetFieldSaved(comp, f.Trim(), true);
                            }
                        }

                        if (rule.properties != null)
                        {
                            for (int k = 0; k < rule.properties.Length; k++)
                            {
                                var p = rule.properties[k];
                                if (!string.IsNullOrWhiteSpace(p))
                                    adapter.SetPropertySaved(comp, p.Trim(), true);
                            }
                        }

                        if (rule.hookTypeNames != null)
                        {
                            for (int k = 0; k < rule.hookTypeNames.Length; k++)
                            {
                                var hn = rule.hookTypeNames[k];
                                if (string.IsNullOrWhiteSpace(hn)) continue;
                                var ht = TypeNameResolver.Resolve(hn);
                                // Hook names that do not resolve are skipped without a warning,
                                // unlike the rule's own type.
                                if (ht == null) continue;
                                adapter.AddHook(comp, ht);
                            }
                        }

                        // totalMatched counts component-rule pairs, so one component matched by
                        // two rules, or reached from two roots, is counted twice.
                        totalMatched++;
                    }
                }
            }

            // OnAfterApply runs once after all roots, even when nothing matched, and receives the
            // saveAfter flag unchanged.
            OnAfterApply(adapter, saveAfter, totalMatched);
        }

        /// <summary>If a derived class wants to persist immediately (e.g., only in Editor or dev builds).</summary>
        protected virtual void OnAfterApply(IRuleTargetAdapter adapter, bool saveAfter, int totalMatched)
        {
        }
    }
}
