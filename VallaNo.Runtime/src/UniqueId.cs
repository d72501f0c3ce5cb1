/*
 * Gives each GameObject carrying it a GUID string in a serialized field, and keeps a static map
 * from id to component so TryFind can look an object up by id. Because of ExecuteAlways, this runs
 * in edit mode as well as play mode. Components enter the map when they enable or get a new id on
 * validation, and leave it when they disable or are destroyed. Ensure gives a fresh GUID to an
 * empty id or to one already held by another live component. Claim moves a chosen id onto a given
 * component and gives the former holder a new GUID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UniqueId : MonoBehaviour
    {
        [HideInInspector, SerializeField] private string _id;

        public string Id => _id;

        /// <summary>
        /// Keys compare ordinally, so ids differing only in case are separate entries. Each id maps
        /// to one component, and the last registration wins.
        /// </summary>
        private static readonly Dictionary<string, UniqueId> s_ById =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Runs before the first scene loads in play mode, so entries left over from an earlier
        /// session, which may point at destroyed objects, are dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_ById.Clear();
        }

        private static UniqueId[] FindAll()
        {
            // Includes inactive objects, which the enable-driven registration never reaches.
            return FindObjectsByType<UniqueId>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        }

        private static bool IsPrefabAsset(GameObject go) => false; // legacy guard; editor excluded

        private void Reset() => Ensure();
        private void Awake() => Ensure();
        /// <summary>
        /// Ensure runs first, so the entry goes under an id that no other live component holds.
        /// </summary>
        private void OnEnable() { Ensure(); Register(this); }
        private void OnDisable() => Unregister(this);
        private void OnDestroy() => Unregister(this);

        private void OnValidate()
        {
            if (IsPrefabAsset(gameObject))
            {
                if (!string.IsNullOrEmpty(_id)) _id = string.Empty;
                return;
            }

            var old = _id;
            Ensure();

            // On an id change, the old entry is removed only if it still points here, then the new
            // one is added.
            if (old != _id)
            {
                Unregister(old, this);
                Register(this);
            }
        }

        /// <summary>
        /// With duplicate ids, whichever instance is enumerated last wins. FindObjectsSortMode.None
        /// leaves that order unspecified.
        /// </summary>
        public static void RebuildRegistry()
        {
            s_ById.Clear();
            foreach (var u in FindAll())
            {
                if (!u || string.IsNullOrEmpty(u._id)) continue;
                s_ById[u._id] = u;
            }
        }

        private static void Register(UniqueId u)
        {
            if (!u || string.IsNullOrEmpty(u._id)) return;
            s_ById[u._id] = u;
        }

        private static void Unregister(UniqueId u)
        {
            if (!u || string.IsNullOrEmpty(u._id)) return;
            // Removes the entry only if it still points to this component, so a component that
            // lost its id never evicts the new holder.
            if (s_ById.TryGetValue(u._id, out var cur) && cur == u)
                s_ById.Remove(u._id);
        }

        private static void Unregister(string id, UniqueId u)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (s_ById.TryGetValue(id, out var cur) && cur == u)
                s_ById.Remove(id);
        }

        public static bool TryFind(string id, out GameObject go)
        {
            go = null;
            if (string.IsNullOrEmpty(id)) return false;

            // Destroyed components test false, so a stale entry falls through to a full scan.
            if (s_ById.TryGetValue(id, out var u) && u && u.gameObject)
            {
                go = u.gameObject;
                return true;
            }

            // Registers every instance it passes before the match, so later lookups of those ids
            // hit the map. Each miss costs a scan over all instances.
            foreach (var candidate in FindAll())
            {
                if (!candidate || string.IsNullOrEmpty(candidate._id)) continue;
                s_ById[candidate._id] = candidate;
                if (candidate._id == id)
                {
                    go = candidate.gameObject;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: A holds "x" and Claim("x", B) runs. A gets a new GUID, B's old entry is
        /// dropped, and "x" then maps to B. An empty id or missing component does nothing.
        /// </summary>
        public static void Claim(string id, UniqueId prefer)
        {
            if (string.IsNullOrEmpty(id) || !prefer) return;

            if (s_ById.TryGetValue(id, out var owner) && owner && owner != prefer)
            {
                owner._id = Guid.NewGuid().ToString();
                Register(owner);
            }

            // prefer's entry under its previous id is dropped, so that id no longer finds it.
            Unregister(prefer);
            prefer._id = id;
            Register(prefer);
        }

        public void ForceId(string v)
        {
            if (string.IsNullOrEmpty(v)) return;
            Claim(v, this);
        }

        private void Ensure()
        {
            // Prefab assets are not scene instances; skip entirely
            if (IsPrefabAsset(gameObject)) return;

            if (string.IsNullOrEmpty(_id) ||
                (s_ById.TryGetValue(_id, out var owner) && owner && owner != this))
            {
                _id = System.Guid.NewGuid().ToString();
            }
        }
    }
}
