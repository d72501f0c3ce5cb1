using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace VallaNo.Runtime
{
    /// <summary>
    /// One journaled live edit, keyed in the journal by componentGuid plus path.
    /// </summary>
    [Serializable]
    public class DeltaEntry
    {
        public string objectGuid;      // UniqueId of host object
        public string componentGuid;   // Component GUID assigned during save
        public string componentAqn;    // For diagnostics
        public string path;            // Reflection path
        public string typeAqn;         // Exact value type
        public string valueJson;       // Atomic JSON encoding of the value
        public long ts;                // Unix ms
    }

    [Serializable] public class DeltaPayload { public List<DeltaEntry> entries = new(); public int rev = 1; }

    /// <summary>
    /// Per-profile delta journal. Live edits call DeltaJournal.Set(...);
    /// it persists a small "&lt;Profile&gt;.journal.json" sidecar holding the latest
    /// value per component and reflection path.
    /// Capture() returns the current entries (no I/O).
    /// </summary>
    public static class DeltaJournal
    {
        /// <summary>
        /// An empty profile disables persistence. SidecarPath is then null and SaveSidecar returns
        /// early.
        /// </summary>
        static string s_Profile;
        static readonly Dictionary<(string comp, string path), DeltaEntry> s_Last = new();
        static bool s_Dirty;

        static string SidecarPath =>
            string.IsNullOrEmpty(s_Profile) ? null : Path.Combine(Application.persistentDataPath, s_Profile + ".journal.json");

        public static void Init(string profileName)
        {
            s_Profile = profileName ?? "";
            // Memory is reset before the file is read, so a failed read leaves an empty journal,
            // not the previous profile's entries.
            s_Last.Clear(); s_Dirty = false;
            if (string.IsNullOrEmpty(s_Profile)) return;
            try
            {
                string p = SidecarPath;
                if (File.Exists(p))
                {
                    var txt = File.ReadAllText(p);
                    var payload = JsonUtility.FromJson<DeltaPayload>(txt);
                    if (payload?.entries != null)
                        foreach (var e in payload.entries) s_Last[(e.componentGuid, e.path)] = e;
                }
            }
            catch (Exception ex) { ASLog.Warn("DeltaJournal.Init failed: " + ex.Message); }
        }

        public static List<DeltaEntry> Capture() => s_Last.Values.ToList();

        public static void Clear()
        {
            // Persists the empty state immediately, so the sidecar is truncated as well.
            s_Last.Clear(); SaveSidecar();
        }

        private static void SaveSidecar()
        {
            if (string.IsNullOrEmpty(s_Profile)) return;
            try
            {
                var payload = new DeltaPayload { entries = s_Last.Values.ToList(), rev = 1 };
                var json = JsonUtility.ToJson(payload);
                File.WriteAllText(SidecarPath, json);
                s_Dirty = false;
            }
            catch (Exception ex) { ASLog.Warn("DeltaJournal.SaveSidecar failed: " + ex.Message); }
        }

        // ---------- Public API used by live editing ----------
        public static void Set(AutoSaveComponents mgr, Component comp, string reflectionPath, object value)
        {
            if (!comp || mgr == null || string.IsNullOrEmpty(reflectionPath)) return;

            // Ensure stable ids
            var uid = comp.GetComponent<UniqueId>();
            // Adds a UniqueId on demand, so calling Set changes the scene object itself.
            if (!uid) uid = comp.gameObject.AddComponent<UniqueId>();
            if (string.IsNullOrEmpty(uid.Id)) uid.ForceId(System.Guid.NewGuid().ToString());
            string objectGuid = uid.Id;
            string compGuid = mgr.EnsureGuid(comp);

            string typeAqn = value == null ? typeof(object).AssemblyQualifiedName : value.GetType().AssemblyQualifiedName;
            string json = SerializeAtomic(value);

            var de = new DeltaEntry
            {
                objectGuid = objectGuid,
                componentGuid = compGuid,
                componentAqn = comp.GetType().AssemblyQualifiedName,
                path = reflectionPath,
                typeAqn = typeAqn,
                valueJson = json,
                ts = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            // Only the newest value per component and path is kept. The file is rewritten on every
            // Set, which costs a full write per edit.
            s_Last[(compGuid, reflectionPath)] = de; // newest attempt wins
            s_Dirty = true;
            SaveSidecar();
        }

        // Minimal atomic JSON for primitives, otherwise fallback to JsonUtility
        private static string SerializeAtomic(object v)
        {
            // Strings escape only backslash and quote, and primitives use invariant culture, so
            // 1.5f is written as "1.5" in every locale.
            if (v == null) return "null";
            var t = v.GetType();
            if (t == typeof(string)) return "\"" + ((string)v).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            // An enum is written as its number, as ReflectionJsonUtility.JsonToValue reads it.
            if (t.IsEnum) return ((Enum)v).ToString("D");
            if (t.IsPrimitive || t == typeof(decimal)) return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            // JsonUtility only handles serializable objects and structs. Other types produce JSON
            // that may not round-trip.
            return JsonUtility.ToJson(v);
        }
    }
}
