using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// Project-wide GUID→Object registry. Create one asset and fill entries; no Addressables.
    /// Place this asset in a Resources folder as "GlobalReferenceLibrary" so it is found at runtime.
    /// </summary>
    [CreateAssetMenu(menuName = "AutoSave/Global Reference Library", fileName = "GlobalReferenceLibrary")]
    public class GlobalReferenceLibrary : ScriptableObject
    {
        /// <summary>
        /// Id entries are stored as written: keys are matched ordinally, so "Sword" and "sword" are
        /// different ids.
        /// </summary>
        [Serializable]
        public struct Entry
        {
            public string  guid;     // manual id (any string)
            public string  label;    // optional logical name
            public UnityEngine.Object asset; // drag target
        }

        [Tooltip("All globally addressable assets (main assets or sub-assets).")]
        public List<Entry> entries = new();

        // ---------- runtime cache ----------
        static GlobalReferenceLibrary _inst;
        /// <summary>
        /// Both maps are static, so every lookup shares one cache built from the single Resources
        /// asset.
        /// </summary>
        static Dictionary<string, UnityEngine.Object> _guid2Obj;
        static Dictionary<UnityEngine.Object, string> _obj2Guid;
        static bool _built;
        static bool _missingLogged;

        // ---------- auto-detection ----------
        private static GlobalReferenceLibrary Inst
        {
            get
            {
                // Unity's overloaded bool test also treats a destroyed asset as missing, which
                // forces a fresh Resources.Load.
                if (_inst) return _inst;
                return _inst = Resources.Load<GlobalReferenceLibrary>("GlobalReferenceLibrary");
            }
        }

        // ---------- key helpers ----------
        static string MakeKey(string guid, long localFileId)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            // A zero or negative file id means the plain guid is the key; for example ("abc", 7)
            // gives "abc|7" and ("abc", 0) gives "abc".
            return localFileId <= 0 ? guid : $"{guid}|{localFileId}";
        }
        public static bool TryParseKey(string key, out string guid, out long localFileId)
        {
            guid = null; localFileId = 0;
            // A key with no bar is a plain guid. With a bar, it succeeds only when the text after
            // the bar parses as a long.
            if (string.IsNullOrEmpty(key)) return false;
            int bar = key.IndexOf('|');
            if (bar < 0) { guid = key; return true; }
            guid = key.Substring(0, bar);
            return long.TryParse(key.Substring(bar + 1), out localFileId);
        }

        // ---------- cache ----------
        static void BuildCache()
        {
            // The cache is rebuilt only when some map has been cleared; _built alone is not
            // trusted.
            if (_built && _guid2Obj != null && _obj2Guid != null) return;

            var library = Inst;
            if (!library)
            {
                if (!_missingLogged)
                {
                    // one-time warning so missing Resources asset is discoverable
                    ASLog.Warn("[GlobalReferenceLibrary] Resources/GlobalReferenceLibrary.asset not found. GUID→asset lookups will return null at runtime unless you include this asset.");
                    _missingLogged = true;
                }
                // When the asset is missing, empty maps are still installed and marked built, so
                // later calls return null instead of reloading on every lookup.
                _guid2Obj = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
                _obj2Guid = new Dictionary<UnityEngine.Object, string>();
                _built = true;
                return;
            }

            _guid2Obj = new(StringComparer.Ordinal);
            _obj2Guid = new();

            foreach (var e in library.entries)
            {
                if (!e.asset || string.IsNullOrEmpty(e.guid)) continue;
                // The first entry wins: a repeated guid or a repeated asset is skipped, so each
                // map stays the exact inverse of the other.
                if (_guid2Obj.ContainsKey(e.guid) || _obj2Guid.ContainsKey(e.asset)) continue;
                _guid2Obj[e.guid] = e.asset;
                _obj2Guid[e.asset] = e.guid;
            }
            _built = true;
        }

        public static void ClearCache() { _guid2Obj = null; _obj2Guid = null; _built = false; }

        // ----- public lookup -----
        public static UnityEngine.Object GetObject(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            BuildCache();
            // An exact key match always wins before the prefix fallback below is tried.
            if (_guid2Obj != null && _guid2Obj.TryGetValue(key, out var o)) return o;
            // If a plain guid was requested but the library stores composite keys "guid|fileId", match the single entry for that guid.
            if (key.Contains("|") == false && _guid2Obj != null)
            {
                // try finding uniquely matching prefix: the guid followed by its bar
                var matches = _guid2Obj.Where(kv => kv.Key.StartsWith(key + "|", StringComparison.Ordinal)).Select(kv => kv.Value).ToList();
                // Any other count gives null: zero prefix matches, or more than one, since an
                // ambiguous guid is never guessed.
                if (matches.Count == 1) return matches[0];
            }
            return null;
        }
        public static UnityEngine.Object GetByGuidAndFileId(string guid, long localFileId)
            => GetObject(MakeKey(guid, localFileId));

        /// <summary>
        /// A stored asset of a different type comes back as null rather than throwing.
        /// </summary>
        public static T Get<T>(string key) where T : UnityEngine.Object => GetObject(key) as T;

        // Compatibility helpers routed to primary lookups:
        public static UnityEngine.Object GetAssetFromEntries(string key) => GetObject(key);
        public static T GetAssetFromEntries<T>(string key) where T : UnityEngine.Object => GetAssetFromEntries(key) as T;

        // find back asset->guid (uses composite if present in the library, else plain guid)
        public static bool TryGetGuid(UnityEngine.Object asset, out string key)
        {
            key = null;
            if (!asset) return false;
            BuildCache();
            // The key returned is the key as entered in the library, either a plain guid or a
            // composite key.
            return _obj2Guid != null && _obj2Guid.TryGetValue(asset, out key);
        }

        // Optional: find by label quickly (linear scan)
        public static UnityEngine.Object FindByLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            // This reads the entries list directly instead of the cache, so duplicates skipped by
            // the cache can still match here; the first matching entry wins.
            var library = Inst; if (!library || library.entries == null) return null;
            var cmp = StringComparison.OrdinalIgnoreCase;
            foreach (var e in library.entries)
                if (e.asset && (string.Equals(e.label, label, cmp) || string.Equals(e.asset.name, label, cmp)))
                    return e.asset;
            return null;
        }

        /// <summary>
        /// OnEnable also runs on load and domain reload, so the statics never keep references from
        /// an earlier state.
        /// </summary>
        void OnEnable() { ClearCache(); } // keep cache in sync when asset is edited in Inspector
    }
}
