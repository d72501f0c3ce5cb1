/*
 * Keeps JSON text in memory as UTF-8 inside buffers rented from an ArrayPool, holding total size
 * under a byte budget by evicting the least recently used keys. A dictionary maps each key to an
 * Entry (buffer, valid length, LRU node), and the linked list runs from most recent at the head to
 * next-to-evict at the tail. Every public member takes _gate, and the _NoLock helpers assume it is
 * already held. A write rents a new buffer, copies into it, and ReplaceOrAdd frees any old entry,
 * puts the key at the head and evicts from the tail until the budget fits. After Dispose, writes
 * throw while reads and removals just report failure.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Thread-safe, byte-accurate RAM cache for JSON strings (stored as UTF-8 bytes).
/// - Writes can come from background threads.
/// - Reads can happen on main thread (Unity-safe).
/// - LRU eviction with max bytes cap.
/// - Uses pooled buffers to reduce GC.
/// </summary>
public sealed class RamJsonVault : IDisposable
{
    /// <summary>
    /// ReadOnlySpan&lt;byte&gt; is a ref struct and cannot be the type argument of Action&lt;T&gt;,
    /// so this delegate carries the span for WithBytes.
    /// </summary>
    public delegate void ReadOnlyBytesHandler(ReadOnlySpan<byte> bytes);

    private readonly object _gate = new object();
    private readonly ArrayPool<byte> _pool;

    private readonly Dictionary<string, Entry> _map =
        new Dictionary<string, Entry>(capacity: 256, comparer: StringComparer.Ordinal);

    /// <summary>
    /// Nodes hold the key so that eviction from the tail can find the matching dictionary entry.
    /// </summary>
    private readonly LinkedList<string> _lru = new LinkedList<string>();

    private long _maxBytes;
    /// <summary>
    /// Sums Entry.Length, not rented array sizes: 1000 bytes of JSON in a 1024-byte pooled array
    /// counts as 1000.
    /// </summary>
    private long _currentBytes;

    private bool _disposed;
    /// <summary>
    /// Decides whether buffers are zeroed when they go back to the pool.
    /// </summary>
    private readonly bool _clearReturnedBuffers;
    public RamJsonVault(long maxBytes = 32L * 1024 * 1024, ArrayPool<byte> pool = null, bool clearReturnedBuffers = false)
    {
        // A negative cap is stored as 0, and a cap of 0 keeps nothing.
        _maxBytes = Math.Max(0, maxBytes);
        _pool = pool ?? ArrayPool<byte>.Shared;
        _clearReturnedBuffers = clearReturnedBuffers;
    }

    public long MaxBytes
    {
        get { lock (_gate) return _maxBytes; }
        set
        {
            lock (_gate)
            {
                ThrowIfDisposed_NoLock();
                _maxBytes = Math.Max(0, value);
                // Lowering the cap evicts at once, oldest use first.
                EvictIfNeeded_NoLock();
            }
        }
    }

    public long CurrentBytes
    {
        get { lock (_gate) return _currentBytes; }
    }

    public int Count
    {
        get { lock (_gate) return _map.Count; }
    }
    public bool ContainsKey(string key)
    {
        if (key == null) return false;
        lock (_gate)
        {
            if (_disposed) return false;
            return _map.ContainsKey(key);
        }
    }
    public bool IsDisposed { get { lock (_gate) return _disposed; } }
    /// <summary>
    /// Stores JSON by encoding with UTF-8 into a pooled buffer.
    /// </summary>
    public void SetJson(string key, string json)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        if (json == null) throw new ArgumentNullException(nameof(json));

        lock (_gate)
        {
            ThrowIfDisposed_NoLock();

            // Counts first so the rented array is big enough; Rent may return a larger array, so
            // written, not the array length, is the stored length.
            int byteCount = Encoding.UTF8.GetByteCount(json);

            byte[] rented = _pool.Rent(byteCount);
            int written = Encoding.UTF8.GetBytes(json, 0, json.Length, rented, 0);

            ReplaceOrAdd_NoLock(key, rented, written);
        }
    }

    /// <summary>
    /// Stores already-UTF8 JSON bytes.
    /// Use this if you want more control / lower allocations upstream.
    /// </summary>
    public void SetUtf8Bytes(string key, ReadOnlySpan<byte> utf8Json)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));

        lock (_gate)
        {
            ThrowIfDisposed_NoLock();

            int length = utf8Json.Length;
            // An empty span rents a zero-length request and stores an entry of length 0.
            byte[] rented = _pool.Rent(length);

            utf8Json.CopyTo(rented);

            ReplaceOrAdd_NoLock(key, rented, length);
        }
    }
    /// <summary>
    /// Gets JSON as a managed string (Unity-friendly).
    /// Decodes UTF-8 in this process memory.
    /// </summary>
    public bool TryGetJson(string key, out string json)
    {
        json = null;
        if (key == null) return false;

        lock (_gate)
        {
            if (_disposed) return false;
            if (!_map.TryGetValue(key, out Entry entry)) return false;

            // A read counts as a use and protects the key from eviction.
            Touch_NoLock(entry);

            // Decode to string
            json = Encoding.UTF8.GetString(entry.Buffer, 0, entry.Length);
            return true;
        }
    }

    /// <summary>
    /// Returns the raw UTF-8 bytes of the cached JSON.
    /// WARNING: Buffer may be reused later. Use immediately, don't store.
    /// </summary>
    public bool TryGetBytes(string key, out ArraySegment<byte> utf8Json)
    {
        utf8Json = default;
        if (key == null) return false;

        lock (_gate)
        {
            if (_disposed) return false;
            if (!_map.TryGetValue(key, out Entry entry)) return false;

            Touch_NoLock(entry);

            utf8Json = new ArraySegment<byte>(entry.Buffer, 0, entry.Length);
            return true;
        }
    }

    /// <summary>
    /// Calls your action with a zero-copy view of the UTF-8 bytes.
    /// This is the recommended "no extra GC" path.
    /// </summary>
    public bool WithBytes(string key, ReadOnlyBytesHandler action)
    {
        if (key == null) return false;
        if (action == null) throw new ArgumentNullException(nameof(action));

        lock (_gate)
        {
            if (_disposed) return false;
            if (!_map.TryGetValue(key, out Entry entry)) return false;

            Touch_NoLock(entry);
            // The callback runs while the lock is held, so no other thread can replace or evict
            // the buffer during it; those threads wait, and anything kept must be copied out
            // before returning.
            action(new ReadOnlySpan<byte>(entry.Buffer, 0, entry.Length));
            return true;
        }
    }

    public string[] GetKeysSnapshot()
    {
        lock (_gate)
        {
            if (_disposed) return Array.Empty<string>();
            var arr = new string[_map.Count];
            int i = 0;
            // The keys are copied so callers can iterate without holding the lock; the array can
            // be stale once returned.
            foreach (var k in _map.Keys) arr[i++] = k;
            return arr;
        }
    }

    public bool TryGetSizeBytes(string key, out int sizeBytes)
    {
        sizeBytes = 0;
        if (key == null) return false;

        lock (_gate)
        {
            if (_disposed) return false;
            // Unlike the getters above, this lookup does not change LRU order.
            if (!_map.TryGetValue(key, out var e)) return false;
            sizeBytes = e.Length;
            return true;
        }
    }
    public bool Remove(string key)
    {
        if (key == null) return false;

        lock (_gate)
        {
            if (_disposed) return false;
            if (!_map.TryGetValue(key, out Entry entry)) return false;

            RemoveInternal_NoLock(key, entry);
            return true;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_disposed) return;

            // Each buffer goes back to the pool before the map is emptied, and the byte total is
            // reset to match.
            foreach (var kv in _map)
            {
                var e = kv.Value;
                if (e?.Buffer != null) _pool.Return(e.Buffer, _clearReturnedBuffers);
            }

            _map.Clear();
            _lru.Clear();
            _currentBytes = 0;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Clear runs before the flag is set because it returns early once _disposed is true;
            // the nested lock is fine because Monitor locks are reentrant.
            Clear();
            _disposed = true;
        }
    }

    private void ReplaceOrAdd_NoLock(string key, byte[] rented, int length)
    {
        // The old entry leaves first, so its bytes come off the total and its buffer goes back to
        // the pool before the new one counts.
        if (_map.TryGetValue(key, out Entry oldEntry))
            RemoveInternal_NoLock(key, oldEntry);

        var entry = new Entry
        {
            Buffer = rented,
            Length = length,
            LruNode = _lru.AddFirst(key)
        };

        _map[key] = entry;
        _currentBytes += length;
        // The new key is at the head, so older keys go first; but if it alone exceeds the cap it
        // is evicted too. With cap 100 and A(60) stored, adding B(50) gives 110 and evicts A,
        // leaving 50; adding C(150) then evicts B and C, leaving 0.
        EvictIfNeeded_NoLock();
    }

    private void EvictIfNeeded_NoLock()
    {
        // With a cap of 0 every write is discarded right after it is stored.
        if (_maxBytes <= 0)
        {
            Clear();
            return;
        }

        while (_currentBytes > _maxBytes && _lru.Last != null)
        {
            string lruKey = _lru.Last.Value;

            // A node with no matching entry frees no bytes, so dropping it is what lets the loop
            // move on.
            if (_map.TryGetValue(lruKey, out Entry entry))
                RemoveInternal_NoLock(lruKey, entry);
            else
                _lru.RemoveLast(); // self-heal
        }
    }

    private void Touch_NoLock(Entry entry)
    {
        // The List check skips a node that has already been detached from this list.
        if (entry.LruNode != null && entry.LruNode.List == _lru)
        {
            _lru.Remove(entry.LruNode);
            // A node's Value is still readable after Remove; AddFirst makes a new node, so the
            // entry's reference is updated to it.
            entry.LruNode = _lru.AddFirst(entry.LruNode.Value);
        }
    }

    private void RemoveInternal_NoLock(string key, Entry entry)
    {
        _map.Remove(key);

        if (entry.LruNode != null && entry.LruNode.List == _lru)
            _lru.Remove(entry.LruNode);

        if (entry.Buffer != null)
        {
            _pool.Return(entry.Buffer, _clearReturnedBuffers);
            // Nulling the buffer and zeroing the length make a repeat removal of the same Entry
            // change neither the pool nor the byte total.
            entry.Buffer = null;
        }

        _currentBytes -= entry.Length;
        entry.Length = 0;
    }
    /// <summary>
    /// Renames a key while keeping its buffer, length and LRU position; existing equals fromEntry
    /// only when both keys are the same.
    /// </summary>
    public bool TryMoveKey(string fromKey, string toKey, bool overwrite = true)
    {
        if (fromKey == null || toKey == null) return false;

        lock (_gate)
        {
            if (_disposed) return false;
            if (!_map.TryGetValue(fromKey, out Entry fromEntry)) return false;

            if (_map.TryGetValue(toKey, out Entry existing))
            {
                if (!overwrite) return false;
                // A key moved onto itself stays as it is.
                if (existing == fromEntry) return true;
                // Overwriting frees the destination's buffer and takes its length off the total.
                RemoveInternal_NoLock(toKey, existing);
            }

            _map.Remove(fromKey);

            // Renaming the node in place keeps its LRU position, and later eviction reads the new
            // key from it.
            if (fromEntry.LruNode != null)
                fromEntry.LruNode.Value = toKey;

            // No eviction check is needed, since a move can only lower the total.
            _map[toKey] = fromEntry;
            return true;
        }
    }
    private void ThrowIfDisposed_NoLock()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(RamJsonVault));
    }

    /// <summary>
    /// A mutable class lets Touch and removal update an entry without writing it back to the
    /// dictionary.
    /// </summary>
    private sealed class Entry
    {
        public byte[] Buffer;
        public int Length;
        public LinkedListNode<string> LruNode;
    }
}
