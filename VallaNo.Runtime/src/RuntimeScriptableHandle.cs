using System.Collections.Generic;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Tracks ScriptableObject assets/instances for Save/Load across runtime, prefabs, and scenes.
    /// Keeps a live list and provides bulk Save()/Load() that delegate to CoreScriptableIO.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("VallaNo/Runtime Scriptable Handle")]

    public sealed class RuntimeScriptableHandle : MonoBehaviour
    {
        [SerializeField] private bool registerInRuntimeRegistry = true;

        [System.NonSerialized]
        private readonly List<ScriptableObject> _items = new List<ScriptableObject>();

        [System.NonSerialized]
        private readonly HashSet<ScriptableObject> _set = new HashSet<ScriptableObject>();

        public IReadOnlyList<ScriptableObject> Items => _items;

        public void Register(ScriptableObject so)
        {
            if (!so) return;
            if (_set.Add(so)) _items.Add(so);

            // Unregister and Clear remove entries only from this handle, not from
            // RuntimeScriptableRegistry.
            if (registerInRuntimeRegistry)
            {
                // The registry key is built from the object itself, so two objects with the same
                // key collide there.
                RuntimeScriptableRegistry.Register(CoreScriptableGuidUtility.BuildRuntimeSoGuid(so), so);
            }
        }

        public void RegisterMany(IEnumerable<ScriptableObject> items)
        {
            if (items == null) return;
            foreach (var s in items) Register(s);
        }

        public void Unregister(ScriptableObject so)
        {
            if (!so) return;
            if (_set.Remove(so)) _items.Remove(so);
        }

        public void Clear()
        {
            _set.Clear();
            _items.Clear();
        }

        /// <summary>Save every registered ScriptableObject using CoreScriptableIO.</summary>
        public void Save()
        {
            // An empty list never reaches CoreScriptableIO.
            if (_items.Count == 0) return;
            CoreScriptableIO.Save(_items);
        }

        /// <summary>Load into every registered ScriptableObject using CoreScriptableIO.</summary>
        public void Load()
        {
            if (_items.Count == 0) return;
            CoreScriptableIO.Load(_items);
        }

        /// <summary>
        /// Per-instance ID keyed by asset name:
        /// GUID from (Type.FullName + ":" + asset.name).
        /// </summary>
        private static string RuntimeSoGuid(ScriptableObject so)
        {
            return CoreSaveSystem.FieldGuidUtility.StableGuidFromString($"{so.GetType().FullName}:{so.name}");
        }
    }
}
