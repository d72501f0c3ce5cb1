/*
 * Holds one process-wide RamJsonVault and a RamJsonRepository built over it, both created lazily
 * behind a single lock. Json and Repo go through EnsureJson_NoLock, which builds a new vault when
 * none exists or the current one is disposed. Repo is replaced whenever the vault instance
 * changes, so bindings and dirty flags in the old repository go with it. At startup Init empties
 * the vault and registers a quit handler, which writes dirty keys, disposes the vault and clears
 * every field.
 */
using System;


using System.Buffers;
using UnityEngine;
public static class RamVault
{
    private const long DefaultMaxBytes = 256L * 1024 * 1024; // 256 MB

    // Tightly cap pooled buffers so returned buffers can't grow forever.
    // Tweak if you store bigger JSON entries regularly.
    private static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Create(maxArrayLength: 256 * 1024 * 1024, maxArraysPerBucket: 2);

    private static RamJsonVault _json;
    private static RamJsonRepository _repo;
    /// <summary>
    /// Records which vault _repo wraps, so a replaced vault can be detected.
    /// </summary>
    private static RamJsonVault _repoBoundJson;

    private static readonly object _gate = new object();

    public static RamJsonVault Json
    {
        get
        {
            lock (_gate)
            {
                return EnsureJson_NoLock();
            }
        }
    }

    public static RamJsonRepository Repo
    {
        get
        {
            lock (_gate)
            {
                var json = EnsureJson_NoLock();

                // Comparing instances catches a vault swapped out by RecreateJson or by
                // EnsureJson_NoLock.
                if (_repo == null || !ReferenceEquals(_repoBoundJson, json))
                {
                    _repo = new RamJsonRepository(json);
                    _repoBoundJson = json;
                }

                return _repo;
            }
        }
    }

    private static RamJsonVault EnsureJson_NoLock()
    {
        bool needsRecreate = false;

        if (_json == null)
        {
            needsRecreate = true;
        }
        else
        {
            try
            {
                // IsDisposed reads the vault's flag under its own lock.
                if (_json.IsDisposed)
                    needsRecreate = true;
            }
            catch (ObjectDisposedException)
            {
                needsRecreate = true;
            }
            catch
            {
                needsRecreate = true; // extra safety
            }
        }

        if (needsRecreate)
        {
            try { _json?.Dispose(); } catch {}

            _json = new RamJsonVault(DefaultMaxBytes, Pool, clearReturnedBuffers: false);
            _repo = null;
            _repoBoundJson = null;

            // The null case takes this branch too, so the message is also logged on first
            // creation.
            Debug.Log("[RamVault] Recreated RamJsonVault (self-heal).");
        }

        // Keep repo pinned to current instance
        if (_repoBoundJson != null && !ReferenceEquals(_repoBoundJson, _json))
        {
            _repo = null;
            _repoBoundJson = null;
        }

        return _json;
    }

    // Optional explicit hard reset (call before loading a save if you disposed on quit)
    public static void RecreateJson(bool flushDirty = false, bool disposeOld = false)
    {
        lock (_gate)
        {
            // Dirty keys are written through the current repository before it is dropped along
            // with its bindings.
            if (flushDirty)
            {
                try { _repo?.FlushDirty(); }
                catch (Exception e) { Debug.LogWarning("[RamVault] FlushDirty before recreate failed: " + e.Message); }
            }

            if (disposeOld)
            {
                try { _json?.Dispose(); } catch {}
            }

            // With disposeOld false the old vault stays usable by anyone still holding it,
            // separately from the new one.
            _json = new RamJsonVault(DefaultMaxBytes, Pool, clearReturnedBuffers: false);
            _repo = null;
            _repoBoundJson = null;
        }
    }

    /// <summary>
    /// SubsystemRegistration runs early at startup, before the first scene loads, including
    /// play-mode starts where static fields survive from the last run.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Init()
    {
        // Clear RAM at boot
        try
        {
            Json.Clear();
        }
        catch (ObjectDisposedException)
        {
            RecreateJson();
            Json.Clear();
        }

        // Make sure quit handler isn't duplicated across domain reload / reinit
        Application.quitting -= OnQuitting;
        // Removing first keeps a single subscription if Init runs more than once in the same
        // domain.
        Application.quitting += OnQuitting;
    }

    private static void OnQuitting()
    {
        // IMPORTANT: don't call Json/Repo here; they will recreate on access.
        lock (_gate)
        {
            // Flushing comes before Dispose because the repository reads each key's bytes from the
            // vault.
            try { _repo?.FlushDirty(); }
            catch (Exception e) { Debug.LogWarning("[RamVault] FlushDirty on quit failed: " + e.Message); }

            try { _json?.Dispose(); } catch {}
            _json = null;
            _repo = null;
            _repoBoundJson = null;
        }
    }
}
