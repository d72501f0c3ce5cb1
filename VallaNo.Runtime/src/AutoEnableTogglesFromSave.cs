/*
 * Marks members as saved in component profiles, based on what a manager save actually contains.
 * Run walks every object and component in the save and splits each compKey into a component GUID
 * and a type name. It then finds or creates the matching ComponentProfile and reduces every
 * reflection path to its top-level member name. MarkRoot turns each distinct name into a field or
 * property entry with isSaved set. It works on the entry lists through reflection, so it never
 * needs their element types at compile time. Profiles are changed in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace VallaNo.Runtime
{
    internal static class AutoEnableTogglesFromSave
    {
        /// <summary>
        /// Member lookups in this class cover public and non-public instance members, so private
        /// fields and properties are found too.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // ---------- tiny utilities ----------

        private static string RootOf(string path)
        {
            // Returns the top-level member of a reflection path by cutting at whichever of '.' or
            // '[' comes first. For "items[2].x", '[' is at 5 and '.' at 8, so the result is
            // "items". A path with neither separator comes back whole, and null or empty comes
            // back unchanged.
            if (string.IsNullOrEmpty(path)) return path;
            if (path.StartsWith("__")) return path; // meta/synthetic (e.g., __self)

            int dot = path.IndexOf('.');
            int br = path.IndexOf('[');

            int cut = dot < 0 ? br : (br < 0 ? dot : Math.Min(dot, br));
            return cut >= 0 ? path.Substring(0, cut) : path;
        }

        private static Type ResolveType(string aqn)
        {
            if (string.IsNullOrEmpty(aqn)) return null;
            var t = Type.GetType(aqn, throwOnError: false);
            if (t != null) return t;

            string name = aqn.Split(',')[0].Trim(); // strip ", Assembly"
            // Fallback: the name without its assembly part is looked up in every loaded assembly
            // and the first hit wins; exceptions from single assemblies are swallowed so the
            // search continues.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                try { t = asm.GetType(name, throwOnError: false); if (t != null) return t; } catch { }
            return null;
        }

        // Find or create a ComponentProfile by GUID (CompKey)
        private static ComponentProfile GetOrCreateProfile(
            List<ComponentProfile> profiles, string guid, string ownerGuid, string aqn)
        {
            // Profiles are matched by GUID alone and null list entries are skipped; a missing
            // profile is appended, so later components with the same GUID reuse it.
            var p = profiles.FirstOrDefault(x => x != null && x.guid == guid);
            if (p == null)
            {
                p = new ComponentProfile { guid = guid };
                profiles.Add(p);
            }
            // A null owner or type name keeps the stored value, and isRemoved is cleared because
            // the component is present in the save.
            p.ownerGuid = ownerGuid ?? p.ownerGuid;
            p.typeAqn = aqn ?? p.typeAqn;
            p.isRemoved = false;

            // Ensure lists exist without knowing their element type
            // (We still *touch* the same fields; we just don't construct typed items.)
            var fieldsInfo = typeof(ComponentProfile).GetField("fields", BindingFlags.Instance | BindingFlags.Public);
            if (fieldsInfo == null) { /* no fields field? skip */ }
            else
            {
                // A null list is replaced by a new empty List of the nested entry type, so the
                // Ensure methods can cast it to IList and read its generic argument; an existing
                // list is written back as it is.
                var cur = typeof(ComponentProfile).GetField("fields", Flags)!.GetValue(p);
                if (cur == null) typeof(ComponentProfile).GetField("fields", Flags)!.SetValue(p,
                    Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(ComponentProfile).Assembly.GetType("VallaNo.Runtime.ComponentProfile+FieldEntry") ?? typeof(ComponentProfile)))
                    );
                else typeof(ComponentProfile).GetField("fields", Flags)!.SetValue(p, cur);
            }

            var propertiesInfo = typeof(ComponentProfile).GetField("properties", BindingFlags.Instance | BindingFlags.Public);
            if (propertiesInfo == null) { /* no properties field? skip */ }
            else
            {
                var cur = typeof(ComponentProfile).GetField("properties", Flags)!.GetValue(p);
                if (cur == null) typeof(ComponentProfile).GetField("properties", Flags)!.SetValue(p,
                    Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(ComponentProfile).Assembly.GetType("VallaNo.Runtime.ComponentProfile+PropertyEntry") ?? typeof(ComponentProfile)))
                    );
                else typeof(ComponentProfile).GetField("properties", Flags)!.SetValue(p, cur);
            }

            return p;
        }

        // Add/at-least-enable a PropertyEntry by mutating any element that has propertyName == name
        private static void EnsurePropertySaved(ComponentProfile p, string name)
        {
            // Finds the first entry whose propertyName matches by ordinal comparison and sets its
            // isSaved; a new entry is created only if none matches, so repeated calls add no
            // duplicates. Each member is read as a field first, and as a property when no such
            // field exists.
            var propsObj = typeof(ComponentProfile).GetField("properties", Flags)!.GetValue(p);
            IList list = (IList)propsObj;
            Type elemT = list.GetType().GetGenericArguments()[0];

            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                var nameField = elemT.GetField("propertyName", Flags);
                var itemName = nameField?.GetValue(item) ?? elemT.GetProperty("propertyName", Flags)?.GetValue(item, null);
                if (string.Equals((string)itemName, name, StringComparison.Ordinal))
                {
                    var itemSavedField = elemT.GetField("isSaved", Flags);
                    if (itemSavedField != null) itemSavedField.SetValue(item, true);
                    else elemT.GetProperty("isSaved", Flags)?.SetValue(item, true, null);
                    return;
                }
            }

            // New entries come from the element type's parameterless constructor and get their
            // name and isSaved = true through whichever of field or property the type declares.
            var entry = Activator.CreateInstance(elemT);
            elemT.GetField("propertyName", Flags)?.SetValue(entry, name);
            elemT.GetProperty("propertyName", Flags)?.SetValue(entry, name, null);
            var isSavedField = elemT.GetField("isSaved", Flags);
            (isSavedField != null ? (Action<object, bool>)((o, v) => isSavedField.SetValue(o, v))
                                  : (o, v) => elemT.GetProperty("isSaved", Flags)?.SetValue(o, v, null))(entry, true);

            list.Add(entry);
        }

        private static void EnsureFieldSaved(ComponentProfile p, string rawFieldName)
        {
            // Same search-or-add logic as EnsurePropertySaved, but over the fields list, keyed by
            // fieldName.
            var fieldsObj = typeof(ComponentProfile).GetField("fields", Flags)!.GetValue(p);
            IList list = (IList)fieldsObj;
            Type elemT = list.GetType().GetGenericArguments()[0];

            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                var nameField = elemT.GetField("fieldName", Flags);
                var itemName = nameField?.GetValue(item) ?? elemT.GetProperty("fieldName", Flags)?.GetValue(item, null);
                if (string.Equals((string)itemName, rawFieldName, StringComparison.Ordinal))
                {
                    var itemSavedField = elemT.GetField("isSaved", Flags);
                    if (itemSavedField != null) itemSavedField.SetValue(item, true);
                    else elemT.GetProperty("isSaved", Flags)?.SetValue(item, true, null);
                    return;
                }
            }

            var entry = Activator.CreateInstance(elemT);
            elemT.GetField("fieldName", Flags)?.SetValue(entry, rawFieldName);
            elemT.GetProperty("fieldName", Flags)?.SetValue(entry, rawFieldName, null);
            var isSavedField = elemT.GetField("isSaved", Flags);
            (isSavedField != null ? (Action<object, bool>)((o, v) => isSavedField.SetValue(o, v))
                                  : (o, v) => elemT.GetProperty("isSaved", Flags)?.SetValue(o, v, null))(entry, true);

            list.Add(entry);
        }

        private static void MarkRoot(ComponentProfile p, Type compType, string root)
        {
            if (string.IsNullOrEmpty(root) || root.StartsWith("__")) return;

            // Prefer property if it exists on type
            var pi = compType?.GetProperty(root, Flags);
            // A property with exactly that name on the component type wins, and its declared name
            // is stored.
            if (pi != null) { EnsurePropertySaved(p, pi.Name); return; }

            // Otherwise try a field by exact or mangled name
            var fi = compType?.GetFields(Flags).FirstOrDefault(f => !f.IsStatic &&
                     (string.Equals(f.Name.StartsWith("m_", StringComparison.Ordinal)
                         ? ReflectionPathUtility.ConvertInternalNameToPropertyName(f.Name)
                         : f.Name, root, StringComparison.Ordinal)));
            // A field matches when its own name equals the root, or, for names starting with "m_",
            // when the converted name does; the field's real name is stored, not the root, so a
            // root that maps to "m_X" saves an entry named "m_X".
            if (fi != null) { EnsureFieldSaved(p, fi.Name); return; }

            // Fallback (dictionary or runtime member not on the type at design-time)
            EnsurePropertySaved(p, root);
        }

        public static void Run(ManagerSave mgrBlob, List<ComponentProfile> profiles)
        {
            if (mgrBlob?.objects == null) return;
            profiles ??= new List<ComponentProfile>();

            foreach (var o in mgrBlob.objects)
            {
                if (o?.components == null) continue;

                foreach (var c in o.components)
                {
                    if (c?.reflectionData?.entries == null) continue;

                    // compKey format from your save writer
                    var parts = c.compKey?.Split('|');
                    // compKey is read as "guid|typeName": for "abc|Ns.Door, Game" the GUID is
                    // "abc" and the type name is "Ns.Door, Game". Keys with no '|' are skipped,
                    // and anything after a second '|' is ignored.
                    if (parts == null || parts.Length < 2) continue;

                    string compGuid = parts[0];
                    string aqn = parts[1];
                    // compType is null when the type cannot be resolved; MarkRoot then stores
                    // every root as a property entry.
                    Type compType = ResolveType(aqn);

                    var profile = GetOrCreateProfile(profiles, compGuid, o.objectGuid, aqn);

                    // Collect unique roots (ignore meta paths that start with "__")
                    var roots = new HashSet<string>(StringComparer.Ordinal);
                    // Roots go into a set first, so a member reached by many paths, such as
                    // "pos.x" and "pos.y", is marked only once per component.
                    for (int i = 0; i < c.reflectionData.entries.Count; i++)
                    {
                        var e = c.reflectionData.entries[i];
                        if (e == null || string.IsNullOrEmpty(e.path) || e.path.StartsWith("__"))
                            continue;
                        roots.Add(RootOf(e.path));
                    }

                    foreach (var root in roots)
                        MarkRoot(profile, compType, root);
                }
            }
        }
    }
}
