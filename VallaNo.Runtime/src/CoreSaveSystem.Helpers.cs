using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

using UnityEngine.UI;
using System.Runtime.InteropServices;

namespace VallaNo.Runtime
{
#region Core Save System

public static partial class CoreSaveSystem
{
    #region Vault-Only Raw Payload Read
    /// <summary>
    /// Gives the RAW JSON string for a profile in outPlainJson; false when it is not in RAM or its
    /// KeyM check fails.
    /// </summary>
    private static bool TryGetPayloadRaw(
        out string outPlainJson, out bool usedEnc,
        out bool keymOk, out bool keymVerified,
        ref SaveContext c)
    {
        // Every out value gets a neutral default first, so a caller that finds nothing in RAM sees
        // no JSON, no encryption, and a KeyM result that counts as passed but not verified.
        outPlainJson = null;
        usedEnc = false;
        keymOk = true;
        keymVerified = false;

        string encPayload;
        // The encrypted slot is checked before the raw slot. When both hold data the raw slot is
        // never read, even if the KeyM check fails.
        if (RamVault.Json.TryGetJson(RamPayloadKey(c.profileName), out encPayload) && !string.IsNullOrEmpty(encPayload))
        {
            // usedEnc reflects the config's encryption requirement, not whether the stored text
            // was actually ciphertext.
            usedEnc = IsEncryptionEnabled(c.cfg);
            outPlainJson = DecryptPayloadIfEnabled(encPayload, c.cfg);

            // KeyM presence/validity check.
            string keymRaw;
            // The return value is ignored on purpose. A missing KeyM entry leaves keymRaw null,
            // and VerifyKeyMForRamLoad decides what null means.
            RamVault.Json.TryGetJson(RamKeyMKey(c.profileName), out keymRaw);

            keymOk = VerifyKeyMForRamLoad(outPlainJson, c.cfg, keymRaw, out keymVerified);

            // Deletion happens only on a failed check and only when a config exists and opts in.
            // outPlainJson still holds the decrypted text, and the method returns false.
            if (!keymOk && c.cfg != null && c.cfg.keyMFailRemoveProfile)
            {
                DeleteProfile(c.profileName);
            }
            return keymOk;
        }

        string rawJson;
        // An empty raw string counts as absent, the same as a missing key.
        if (RamVault.Json.TryGetJson(RamJsonKey(c.profileName), out rawJson) && !string.IsNullOrEmpty(rawJson))
        {
            outPlainJson = rawJson;
            return true;
        }

        // RAM-ONLY: nothing in the vault for this profile.
        return false;
    }

    /// <summary>
    /// Logs and notifies of a skipped load. RAM is already correct, so no callback error.
    /// </summary>
    private static void LogSkip(string reason, ref SaveContext c)
    {
        ASLog.Log($"[RAM Load] {reason} (profile '{c.profileName}').");
        // The completion callback still runs on a skip, so a caller waiting on onCompleted is
        // never left hanging.
        c.onCompleted?.Invoke(c.mgr);
    }
    #endregion

    #region Vault Metadata (Tag-Free Prefab Detection)
    /// <summary>
    /// Lightweight accessor: grabs a primitive bool field/prop on an object via reflection.
    /// </summary>
    internal static bool TryGetPrimitiveBool(object o, string name, out bool v)
    {
        v = false;
        if (o == null || string.IsNullOrEmpty(name)) return false;
        var t = o.GetType();
        // Fields are checked before properties. A bool field wins over a property with the same
        // name, and a field of another type falls through to the property lookup.
        var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (f != null && f.FieldType == typeof(bool)) { v = (bool)f.GetValue(o); return true; }
        var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (p != null && p.PropertyType == typeof(bool) && p.CanRead) { v = (bool)p.GetValue(o); return true; }
        return false;
    }

    /// <summary>True if the assembly-qualified name resolves to Transform or a RectTransform-derived type.</summary>
    internal static bool IsTransformType(string aqn)
    {
        if (string.IsNullOrEmpty(aqn)) return false;
        var t = Type.GetType(aqn, throwOnError: false);
        if (t == null)
        {
            // If the full assembly-qualified name does not resolve, the lookup retries with only
            // the type name, which is the text before the first comma. For example,
            // "UnityEngine.Transform, UnityEngine.CoreModule" becomes "UnityEngine.Transform".
            var nameOnly = aqn.Split(',')[0].Trim();
            t = Type.GetType(nameOnly, throwOnError: false);
        }
        // Transform needs an exact match, while RectTransform accepts subclasses. An unresolved
        // name returns false.
        return t == typeof(Transform)
            || (t != null && typeof(UnityEngine.RectTransform).IsAssignableFrom(t));
    }

    /// <summary>
    /// Returns ("guid", "aqn") from the first component of the given ObjectSave whose
    /// compKey ("guid|aqn") names a Transform type, or null if there is none.
    ///
    /// Used to identify prefab instances in a v6/v7 container without needing
    /// a per-GameObject PersistPrefabTag component in the scene hierarchy.
    /// </summary>
    internal static (string guid, string aqn)? TryGetPrefabMetadataFromComponents(ObjectSave o)
    {
        if (o?.components == null) return null;
        for (int i = 0; i < o.components.Count; i++)
        {
            var c = o.components[i];
            if (c == null || string.IsNullOrEmpty(c.compKey)) continue;
            // compKey is expected to look like "guid|aqn". Only parts[1] is treated as the type
            // name, so any further '|' segments are ignored.
            var parts = c.compKey.Split('|');
            if (parts.Length < 2) continue;
            var aqn = parts[1];
            // The first component whose type is a transform wins. Later transform entries in the
            // list are never looked at.
            if (IsTransformType(aqn))
                return (parts[0], aqn);
        }
        return null;
    }
    #endregion

    #region Path Helpers
    /// <summary>Returns the part of a member path before the first '.' or '['.</summary>
    internal static string FirstPathSegment(string path)
    {
        // This requires a non-null path, since IndexOf on null throws.
        int dot = path.IndexOf('.');
        int bracket = path.IndexOf('[');
        // The earlier of the two delimiters is the cut point, ignoring any that is missing. For
        // example, "a.b[0]" gives 1 and "arr[2].x" gives 3.
        int cut = dot < 0 ? bracket : bracket < 0 ? dot : Math.Min(dot, bracket);
        if (cut < 0) return path;
        return path.Substring(0, cut);
    }

    /// <summary>Maps an internal "m_" serialized name to its property name; other names are returned unchanged.</summary>
    internal static string ToPropertyName(string r)
    {
        // This is an ordinal-sensitive "m_" prefix check. For example, "m_Color" is converted
        // while "color" comes back unchanged.
        if (!r.StartsWith("m_")) return r;
        return ReflectionPathUtility.ConvertInternalNameToPropertyName(r);
    }
    #endregion

    #region Shared File Reads
    /// <summary>Reads a UTF-8 text file allowing concurrent writers, retrying on IO errors.</summary>
    internal static string ReadAllTextShared(string path, int retries = 3, int delayMs = 8)
    {
        // With retries <= 0 the loop never runs and the method returns null without touching the
        // file.
        for (int attempt = 0; attempt < retries; attempt++)
        {
            try
            {
                // FileShare.ReadWrite lets the read go ahead while another handle has the file
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, new UTF8Encoding(false, false)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                // The last attempt rethrows the IOException. Other exception types, such as
                // UnauthorizedAccessException, are not retried.
                if (attempt + 1 == retries) throw;
                Thread.Sleep(delayMs);
            }
        }
        return null;
    }

    /// <summary>Reads up to 64 MB of a file allowing concurrent writers, retrying on IO errors.</summary>
    internal static byte[] ReadAllBytesShared(string path, int retries = 3, int delayMs = 8)
    {
        for (int attempt = 0; attempt < retries; attempt++)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The read is capped at 64 MiB (67108864 bytes), and anything past that is
                    // silently dropped. The cast to int is safe because the value never exceeds
                    // this cap.
                    int length = (int)Math.Min(fs.Length, 67108864L);
                    var buffer = new byte[length];
                    // Only one Read call is made, so a short read returns just the bytes obtained
                    // so far rather than looping to the end.
                    int read = fs.Read(buffer, 0, length);
                    if (read == length) return buffer;
                    if (read > 0)
                    {
                        var trimmed = new byte[read];
                        Buffer.BlockCopy(buffer, 0, trimmed, 0, read);
                        return trimmed;
                    }
                    return Array.Empty<byte>();
                }
            }
            catch (IOException)
            {
                if (attempt + 1 == retries) throw;
                Thread.Sleep(delayMs);
            }
        }
        return null;
    }

    /// <summary>True if the first non-whitespace character within the first 8 is '{' or '['.</summary>
    internal static bool LooksLikeJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // Only the first 8 characters are looked at. Text with 8 or more leading whitespace
        // characters returns false.
        for (int i = 0; i < s.Length && i < 8; i++)
        {
            char ch = s[i];
            if (!char.IsWhiteSpace(ch))
                return ch == '{' || ch == '[';
        }
        return false;
    }
    #endregion

    #region KeyM Key Derivation
    /// <summary>Derives the KeyM key (from the configured secret or the app identity) and the build-bound salt.</summary>
    internal static void DeriveKeyMKeyAndSalt(AutoSaveConfig c, out byte[] key, out byte[] salt)
    {
        // An empty or null configured secret falls back to the cloud project id, company and
        // product name joined with '|'.
        string secret = !string.IsNullOrEmpty(c.keyMProtectorSecret)
            ? c.keyMProtectorSecret
            : Application.cloudProjectId + "|" + Application.companyName + "|" + Application.productName;
        key = Sha256Bytes(secret);
        // The salt depends on Application.buildGUID, so a different build derives a different salt
        // from the same key.
        salt = Sha256Bytes("AutoSave-KeyM|" + Application.buildGUID);
    }

    internal static byte[] Sha256Bytes(string s)
    {
        using (var sha = SHA256.Create())
        {
            // A null input hashes the same as an empty string.
            return sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
        }
    }
    #endregion

    #region JSON Cache (Single-Parse Optimization)
    private static class ProfileCache
    {
        private static readonly Dictionary<string, ProfileSave> _cache
        = new Dictionary<string, ProfileSave>(StringComparer.Ordinal);

        public static ProfileSave Get(string profile, AutoSaveConfig cfg,
            Func<string, AutoSaveConfig, string> readFileFn)
        {
            // A cached profile is returned as-is, and readFileFn is not called again until Clear
            // removes the entry.
            if (_cache.TryGetValue(profile, out var cached))
                return cached;

            var plainJson = readFileFn(profile, cfg);
            var container = new ProfileSave();

            if (!string.IsNullOrEmpty(plainJson))
            {
                // A parse failure gives null and is not cached, so the next Get reads the file
                // again instead of handing out an empty container as the profile.
                try { JsonUtility.FromJsonOverwrite(plainJson, container); }
                catch (Exception ex) { ASLog.Warn($"LoadContainer overwrite failed for '{profile}': {ex.Message}"); return null; }
            }

            // The scenes list is guaranteed to be non-null for every cached container, including
            // ones built from an empty read.
            if (container.scenes == null)
                container.scenes = new List<SceneSave>();

            _cache[profile] = container;
            return container;
        }

        public static void Put(string profile, ProfileSave container)
        => _cache[profile] = container;

        public static void Clear(string profile = null)
        {
            // Passing null clears every profile. Passing a name removes only that entry.
            if (profile == null) _cache.Clear();
            else _cache.Remove(profile);
        }
    }
    #endregion

    #region Reflection GUID Helpers
    /// <summary>
    /// Utility to ensure runtime-stable GUIDs for components and their properties/fields.
    /// </summary>
    public static class FieldGuidUtility
    {
        // Generate a stable GUID for a component field or property
        public static string GenerateGuid(Component comp, string name, bool isProperty)
        {
            // The key is made of the component type's full name, the member name and "P" or "F".
            // The same name used as both a field and a property still gets two different GUIDs.
            string input = comp.GetType().FullName + ":" + name + ":" + (isProperty ? "P" : "F");
            return StableGuidFromString(input);
        }

        // Stable, collision-resistant GUID derived from a string (e.g., enum name)
        public static string StableGuidFromString(string input)
        {
            using var sha1 = SHA1.Create();
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = sha1.ComputeHash(bytes);
            // The 20-byte SHA-1 digest is cut to the 16 bytes a Guid needs. The same input always
            // gives the same GUID across runs and machines.
            Array.Resize(ref hash, 16);
            var guid = new Guid(hash);
            return guid.ToString();
        }
    }
    #endregion

    #region Encryption Helpers

    /// <summary>
    /// Minimal AES-256 protector for KeyM. Input and output remain byte arrays.
    /// </summary>
    private sealed class AesProtector
    {
        private readonly byte[] _key;

        public AesProtector(byte[] key)
        {
            _key = key;
        }

        public byte[] Protect(byte[] data)
        {
            // The key must be 32 bytes to match KeySize 256. A new random IV is made for every
            // call.
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = _key;
            aes.GenerateIV();

            using var enc = aes.CreateEncryptor();
            var encrypted = enc.TransformFinalBlock(data, 0, data.Length);
            // The output layout is the 16-byte IV followed by the ciphertext. Unprotect depends on
            // this exact order.
            var result = new byte[aes.IV.Length + encrypted.Length];
            Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
            Buffer.BlockCopy(encrypted, 0, result, aes.IV.Length, encrypted.Length);
            return result;
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = _key;

            var iv = new byte[BinaryEncryptionUtility.AesBlockSizeBytes];
            // The input must be at least 16 bytes, or the IV copy throws. Tampered or wrongly
            // keyed data usually fails during PKCS7 unpadding.
            Buffer.BlockCopy(protectedData, 0, iv, 0, BinaryEncryptionUtility.AesBlockSizeBytes);
            aes.IV = iv;

            var cipher = new byte[protectedData.Length - BinaryEncryptionUtility.AesBlockSizeBytes];
            Buffer.BlockCopy(protectedData, BinaryEncryptionUtility.AesBlockSizeBytes, cipher, 0, cipher.Length);

            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(cipher, 0, cipher.Length);
        }
    }
    #endregion



    /// <summary>
    /// Holds the saved component data of a transform.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct TransformSlot
    {
        public ComponentSave tfSave;
    }

    /// <summary>
    /// Collects all shared inputs required by load flow helper methods.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SaveContext
    {
        public string profileName;
        public AutoSaveConfig cfg;
        public Action<AutoSaveComponents> onCompleted;
        public AutoSaveComponents mgr;
    }

    /// <summary>Serializable wrapper for a single bool.</summary>
    [Serializable]
    private struct BoolBox
    {
        public bool v;
    }

    #region Runtime Session State
    /// <summary>
    /// Runtime-only session state. Intentionally NOT serialized.
    /// </summary>
    private static class RamSession
    {
        /// <summary>
        /// None of these fields are cleared here. They keep their values only for the lifetime of
        /// the domain.
        /// </summary>
        public static string ActiveProfileKey; // runtime-only, NOT serialized/persisted
        public static bool IsPrimed;
        public static bool IsSwitching;
    }
    #endregion
}

#region Detached Tombstone Registry (Removed-Object Persistence)
/// <summary>
/// Persistent registry of destroyed/hidden persistable objects ("tombstones"), keyed by unique id
/// and stored per profile in a "&lt;profile&gt;.tombs.json" sidecar under persistentDataPath.
/// </summary>
public static class TombstoneStore
{
    /// <summary>
    /// Serializable snapshot of the tombstone set.
    /// </summary>
    [Serializable]
    public class Payload
    {
        public List<string> dead = new List<string>(); // removed unique-ids
        public int rev = 1; // schema version

        public Payload() { }
    }

    /// <summary>Profile this store's sidecar is bound to (set by Init()).</summary>
    private static string s_Profile = null;

    /// <summary>Absolute path of this profile's tombstone sidecar: persistentDataPath + "/" + profile + ".tombs.json"; null if s_Profile is null/empty.</summary>
    private static string SidecarPath
    {
        get
        {
            // This is null until Init binds a non-empty profile, and SaveSidecar returns early in
            // that case.
            if (!string.IsNullOrEmpty(s_Profile))
            {
                return Path.Combine(Application.persistentDataPath, s_Profile + ".tombs.json");
            }
            return null;
        }
    }

    /// <summary>The live set of dead unique-ids, compared ordinally.</summary>
    private static readonly HashSet<string> s_Dead = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>True when in-memory tombstones differ from disk; gates SaveSidecar() so loads and no-op mark-dead calls skip redundant writes.</summary>
    private static bool s_Dirty = false;

    /// <summary>Adds a unique-id to the dead set; if it was new, marks dirty and (if writeThrough) writes the sidecar.</summary>
    public static void MarkDead(string uniqueId, bool writeThrough = true)
    {
        if (string.IsNullOrEmpty(uniqueId)) return;
        // The HashSet ignores duplicates, so marking the same id twice writes the sidecar at most
        // once.
        bool added = s_Dead.Add(uniqueId);
        if (added)
        {
            s_Dirty = true;
            // Write-through sidecar only when allowed AND the set changed.
            if (writeThrough) { SaveSidecar(); }
        }
    }

    /// <summary>Binds the store to a profile, clears the live set and loads that profile's sidecar if it exists.</summary>
    /// <param name="profileName">Save profile this sidecar belongs to; may be null (s_Profile becomes "" and SidecarPath null).</param>
    public static void Init(string profileName)
    {
        // Init throws away any unsaved tombstones of the previously bound profile without writing
        // them.
        s_Profile = profileName ?? "";
        s_Dead.Clear();
        s_Dirty = false;

        if (string.IsNullOrEmpty(s_Profile)) return;
        try
        {
            string sidecarPath = SidecarPath;
            if (!string.IsNullOrEmpty(sidecarPath) && File.Exists(sidecarPath))
            {
                // A corrupt sidecar is only logged, which leaves the set empty. Apply marks the
                // set dirty, so the next SaveSidecar rewrites the file even when nothing changed.
                Apply(JsonUtility.FromJson<Payload>(File.ReadAllText(sidecarPath)),
                    writeSidecar: false); // loading the current sidecar shouldn't re-write it
            }
        }
        catch (Exception ex) { ASLog.Warn("TombstoneStore.Init load failed: " + ex.Message); }
    }

    /// <summary>True iff `uniqueId` is currently in the live dead set. Returns false for null/empty input and for IDs never marked.</summary>
    public static bool IsDead(string uniqueId)
    {
        return !string.IsNullOrEmpty(uniqueId) && s_Dead.Contains(uniqueId);
    }

    /// <summary>Builds a Payload snapshot from the current live set (a fresh list) with rev = 1.</summary>
    public static Payload Capture()
    {
        return new Payload
        {
            dead = s_Dead.ToList(),
            rev = 1,
        };
    }

    /// <summary>Replaces the live set wholesale: clears s_Dead, repopulates from payload.dead if non-null, then marks dirty and (if writeSidecar) calls SaveSidecar().</summary>
    public static void Apply(Payload payload, bool writeSidecar = true)
    {
        s_Dead.Clear();
        // A null payload or null list results in an empty set, and empty ids are skipped.
        if (payload?.dead != null)
            foreach (var id in payload.dead)
                if (!string.IsNullOrEmpty(id)) 
                    s_Dead.Add(id);

        // The set is marked dirty unconditionally, even when the new set is the same as the old
        // one.
        s_Dirty = true;

        if (writeSidecar) { SaveSidecar(); }
    }

    /// <summary>Writes the current Capture() to this profile's *.tombs.json sidecar, only if s_Dirty is true.</summary>
    public static void SaveSidecar()
    {
        if (string.IsNullOrEmpty(s_Profile)) return;
        if (!s_Dirty) return; // Nothing new to persist.

        try
        {
            var json = JsonUtility.ToJson(Capture());
            // s_Dirty is cleared only after a successful write, so a failed write is retried on
            // the next save.
            File.WriteAllText(SidecarPath, json);
            s_Dirty = false;
        }
        catch (Exception ex) { ASLog.Warn("TombstoneStore.SaveSidecar failed: " + ex.Message); }
    }
}
#endregion

#endregion

#region AutoSave Hook Registry

public static class AutoSaveHookRegistry
{
    /// <summary>
    /// Read-only projection of all registered hooks, keyed by GUID.
    /// </summary>
    public static IReadOnlyDictionary<string, HookDelegates> Hooks => _hooks;

    /// <summary>
    /// Registers (or overwrites) a hook under the specified GUID.
    /// </summary>
    public static void Register(string guid, HookDelegates del) => _hooks[guid] = del;

    /// <summary>
    /// Attempts to retrieve a hook by GUID.
    /// </summary>
    public static bool TryGetHook(string guid, out HookDelegates del) => _hooks.TryGetValue(guid, out del);

    /// <summary>
    /// Removes a hook by GUID. Returns <c>true</c> if it existed and was removed.
    /// </summary>
    public static bool Unregister(string guid) => _hooks.Remove(guid);

    private static readonly Dictionary<string, HookDelegates> _hooks = new();
    #region Type Hooks

    /// <summary>
    /// Ordered list of registered Type Hooks. Ordering is registration order.
    /// Read-only view; registration happens through the static API below.
    /// </summary>
    public static IReadOnlyList<IAutoSaveTypeHook> TypeHooks => _typeHooks;

    /// <summary>Registers a Type Hook. Registration order is the match order.</summary>
    public static void RegisterTypeHook(IAutoSaveTypeHook hook)
    {
        // Duplicate detection uses the hook's Equals. A repeated registration keeps the hook in
        // its original position.
        if (hook != null && !_typeHooks.Contains(hook)) _typeHooks.Add(hook);
    }

    /// <summary>Removes a Type Hook. Returns <c>true</c> if it existed and was removed.</summary>
    public static bool UnregisterTypeHook(IAutoSaveTypeHook hook)
    {
        if (hook == null) return false;
        return _typeHooks.Remove(hook);
    }

    /// <summary>
    /// Clears all Type Hook registrations.
    /// </summary>
    public static void ClearTypeHooks() => _typeHooks.Clear();

    /// <summary>First Type Hook whose CanHandle(t) is true, else null.</summary>
    public static bool TryGet(this IEnumerable<IAutoSaveTypeHook> list, Type t, out IAutoSaveTypeHook hook)
    {
        // The first match in list order wins, so an early, broad hook hides any later, narrower
        // ones.
        hook = list.FirstOrDefault(h => h.CanHandle(t));
        return hook != null;
    }

    /// <summary>First Type Hook whose CanHandle(t) is true; throws if none.</summary>
    public static IAutoSaveTypeHook Get(this IEnumerable<IAutoSaveTypeHook> list, Type t) =>
        list.First(h => h.CanHandle(t));

    private static readonly List<IAutoSaveTypeHook> _typeHooks = new();

    /// <summary>Clears both instance hooks and Type Hooks.</summary>
    internal static void ClearAll() { _hooks.Clear(); _typeHooks.Clear(); }
    #endregion
}

/// <summary>
/// Delegates representing a save and load operation bound to a specific hook key.
/// </summary>
public readonly struct HookDelegates
{
    public readonly AutoSaveDelegate Save;
    public readonly AutoLoadDelegate Load;

    public HookDelegates(AutoSaveDelegate save, AutoLoadDelegate load)
    {
        Save = save;
        Load = load;
    }
}
#endregion

#region AutoSave Runtime Components

/// <summary>
/// Identity/metadata component recording which prefab an instance came from.
/// Holds no per-instance data.
/// </summary>
[DisallowMultipleComponent]
public sealed class PersistPrefabTag : MonoBehaviour
{
    [SerializeField] private string prefabGuid;

    public string PrefabGuid => prefabGuid;

    public static string GetPrefabGuid(GameObject go)
    {
        if (go == null) return string.Empty;
        return go.TryGetComponent<PersistPrefabTag>(out var c) ? c.prefabGuid : string.Empty;
    }

    public static string GetPrefabGuid(Component comp)
    {
        // This uses Unity's bool conversion, so a destroyed component counts as missing, not just
        // a null reference.
        return comp ? GetPrefabGuid(comp.gameObject) : string.Empty;
    }
}

/// <summary>
/// A ScriptableObject base class that assigns and persists a stable unique ID.
/// IDs are serialized as hidden fields, ensuring consistency across save/load cycles.
/// </summary>
public abstract class ScriptableWithId : ScriptableObject
{
    [HideInInspector]
    [SerializeField] private string _id;

    /// <summary>Stable, hidden identifier for this asset.</summary>
    public string Id => _id;

    /// <summary>Assigns a random UUID if no ID has been set yet.</summary>
    public void EnsureId()
    {
        // An existing id is never replaced here. Only RegenerateId overwrites it.
        if (string.IsNullOrEmpty(_id))
            _id = Guid.NewGuid().ToString("N");
    }

    /// <summary>Forces a new UUID regardless of whether one already exists.</summary>
    public void RegenerateId() => _id = Guid.NewGuid().ToString("N");
}

#endregion
}
