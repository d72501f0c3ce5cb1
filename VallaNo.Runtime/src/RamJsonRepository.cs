using System;
using System.Collections.Generic;
using System.IO;


/// <summary>
/// Maps memory keys to file paths and tracks which bound keys changed since their last load or
/// save; the vault holds the bytes, this class only does file IO.
/// </summary>
public sealed class RamJsonRepository
{
    private readonly RamJsonVault _vault;

    /// <summary>
    /// Ordinal comparison so keys match byte-for-byte, the same comparer the vault uses.
    /// </summary>
    private readonly Dictionary<string, string> _bindings =
        new Dictionary<string, string>(128, StringComparer.Ordinal);

    private readonly HashSet<string> _dirty =
        new HashSet<string>(StringComparer.Ordinal);

    public RamJsonRepository(RamJsonVault vault)
    {
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
    }

    // Bind a memory key to a file path. Optionally load on bind.
    public void Bind(string key, string filePath, bool loadIfMissing = true)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Key is null/empty.", nameof(key));
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Path is null/empty.", nameof(filePath));

        // Rebinding an existing key just replaces its path; any dirty flag for the key is kept.
        _bindings[key] = filePath;

        // Loads only when the vault has nothing for the key, so unsaved in-memory data is never
        // overwritten by the file.
        if (loadIfMissing && !_vault.ContainsKey(key))
            TryLoad(key);
    }

    public bool TryLoad(string key)
    {
        if (!_bindings.TryGetValue(key, out var path)) return false;
        // A missing file counts as "nothing to load", not an error; the key stays unset in the
        // vault.
        if (!File.Exists(path)) return false;

        byte[] bytes = File.ReadAllBytes(path);

        // Store as UTF-8 (no decode into UTF-16 string)
        _vault.SetUtf8Bytes(key, bytes);

        // Freshly loaded data matches the file, so it is no longer dirty.
        _dirty.Remove(key);
        return true;
    }

    public bool TrySave(string key, bool createDirs = true)
    {
        if (!_bindings.TryGetValue(key, out var path)) return false;

        // If the vault evicted the entry under its size cap, nothing is written and the key stays
        // dirty. The bytes are copied under the vault's lock, since its pooled buffer can be
        // reused as soon as another thread sets or evicts the key.
        byte[] bytes = null;
        if (!_vault.WithBytes(key, b => bytes = b.ToArray()))
            return false;

        if (createDirs)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        // Write raw UTF-8 bytes
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            fs.Write(bytes, 0, bytes.Length);

        _dirty.Remove(key);
        return true;
    }

    // Set-only (no IO)
    public void SetJson(string key, string json, bool markDirtyIfBound = true)
    {
        _vault.SetJson(key, json);
        // Keys without a file binding are cached only and never become dirty.
        if (markDirtyIfBound && _bindings.ContainsKey(key))
            _dirty.Add(key);
    }

    public void SetUtf8(string key, ReadOnlySpan<byte> utf8Json, bool markDirtyIfBound = true)
    {
        _vault.SetUtf8Bytes(key, utf8Json);
        if (markDirtyIfBound && _bindings.ContainsKey(key))
            _dirty.Add(key);
    }

    // Read-only access
    public bool TryGetJson(string key, out string json, bool autoLoadIfMissing = true)
    {
        if (_vault.TryGetJson(key, out json)) return true;
        // Falls back to disk once; a failed load returns false with json left null.
        if (autoLoadIfMissing && _bindings.ContainsKey(key) && TryLoad(key))
            return _vault.TryGetJson(key, out json);

        return false;
    }

    public void FlushDirty()
    {
        // Iterate over a stable snapshot
        var keys = new List<string>(_dirty);
        for (int i = 0; i < keys.Count; i++)
            TrySave(keys[i]);
    }
}
