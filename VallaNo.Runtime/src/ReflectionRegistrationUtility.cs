/*
 * Records, for one component, whether a normalized member path is saved or ignored. It finds or
 * creates that component's profile on the first AutoSaveComponents that FindAnyObjectByType
 * returns, then adds or updates a field or property toggle on that profile. RegisterPath does the
 * lookup and the insert-or-update, and RegisterMultiple calls it once per path with the same
 * flags. The manager's componentProfiles and componentList are changed in place.
 */
using VallaNo.Runtime;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    public static class ReflectionRegistrationUtility
    {
        /// <summary>
        /// Registers a reflection path (e.g. Rigidbody.velocity or spriteRenderer.color)
        /// into the appropriate ComponentProfile for serialization or ignore.
        /// Also stores typeAqn + hierarchyPath as backups for remapping/searching on ID change.
        /// </summary>
        public static void RegisterPath(Component comp, string path, bool isProperty, bool isSaved, bool log = false)
        {
            // A null component or a blank path returns without any change, and the warning is
            // written only when log is true.
            if (comp == null || string.IsNullOrWhiteSpace(path))
            {
                if (log) ASLog.Warn("[RegisterPath] Invalid.");
                return;
            }

            // The manager is searched for on every call, so a batch repeats this search for each
            // path; without a manager nothing is recorded.
            var manager = Object.FindAnyObjectByType<AutoSaveComponents>();
            if (manager == null)
            {
                if (log) ASLog.Warn("[RegisterPath] AutoSaveManager not found.");
                return;
            }

            // The normalized form is the key used to match toggles, so two spellings that
            // normalize alike update the same toggle.
            string norm = ReflectionPathUtility.NormalizePath(path);

            // find matching ComponentProfile
            var profile = manager.componentProfiles
                .FirstOrDefault(p => p.component == comp);

            // A new profile gets a fresh random guid plus the type name and hierarchy path as
            // backups, and the component is added to componentList only if it is not already
            // there.
            if (profile == null)
            {
                profile = new ComponentProfile
                {
                    component = comp,
                    guid = System.Guid.NewGuid().ToString(),
                    isRemoved = false,
                    typeAqn = comp.GetType().AssemblyQualifiedName,
                    hierarchyPath = ReflectionPathUtility.GetHierarchyPath(comp.transform)
                };

                manager.componentProfiles.Add(profile);

                if (!manager.componentList.Contains(comp))
                    manager.componentList.Add(comp);
            }
            else
            {
                // Update backups if they were missing
                if (string.IsNullOrEmpty(profile.typeAqn))
                    profile.typeAqn = comp.GetType().AssemblyQualifiedName;
                // Existing backups are kept, not refreshed, even if the component has since moved
                // in the hierarchy.
                if (string.IsNullOrEmpty(profile.hierarchyPath))
                    profile.hierarchyPath = ReflectionPathUtility.GetHierarchyPath(comp.transform);

                // Registering a path again clears a removed mark on the profile.
                profile.isRemoved = false;
            }

            // register or update toggle
            if (isProperty)
            {
                // Only the first toggle with the same name is updated, so registering "velocity"
                // as saved and then as ignored leaves one toggle whose isSaved is false.
                var prop = profile.properties.FirstOrDefault(p => p.propertyName == norm);
                if (prop == null)
                    profile.properties.Add(new PropertyToggle { propertyName = norm, isSaved = isSaved });
                else
                    prop.isSaved = isSaved;
            }
            else
            {
                var fld = profile.fields.FirstOrDefault(f => f.fieldName == norm);
                if (fld == null)
                    profile.fields.Add(new FieldToggle { fieldName = norm, isSaved = isSaved });
                else
                    fld.isSaved = isSaved;
            }

            if (log)
                ASLog.Log($"[RegisterPath] {(isProperty ? "Property" : "Field")} '{norm}' → {(isSaved ? "Saved" : "Ignored")} on {comp.name}/{comp.GetType().Name}");
        }

        /// <summary>
        /// Batch-register multiple paths at once for convenience.
        /// </summary>
        public static void RegisterMultiple(Component comp, System.Collections.Generic.IEnumerable<string> paths,
            bool isProperty, bool isSaved, bool logEach = false)
        {
            // Each path is handled on its own, so an invalid entry is skipped by RegisterPath's
            // checks while the others still register.
            foreach (var p in paths)
                RegisterPath(comp, p, isProperty, isSaved, logEach);
        }
    }
}
