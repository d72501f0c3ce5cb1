// Stand-in for the Unity engine packages (Collections, Jobs, Burst, Mathematics), not Unity
// itself. Everything lives in managed memory, and jobs run at once on the calling thread.
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        TempJob = 3,
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1,
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
        public ReadOnlyAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute
    {
        public WriteOnlyAttribute() { }
    }

    /// <summary>
    /// A fixed-length array over a managed array. Copies of the struct share the same items.
    /// A NativeList's AsArray gives a view of the list's items.
    /// </summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] m_Buffer;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Buffer = new T[length];
            m_Length = length;
        }

        internal NativeArray(T[] buffer, int length)
        {
            m_Buffer = buffer;
            m_Length = length;
        }

        public bool IsCreated => m_Buffer != null;

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return m_Buffer[index];
            }
            set
            {
                CheckIndex(index);
                m_Buffer[index] = value;
            }
        }

        private void CheckIndex(int index)
        {
            if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray has been disposed or was never created.");
            if ((uint)index >= (uint)m_Length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
        }

        public void Dispose()
        {
            if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray has already been disposed or was never created.");
            m_Buffer = null;
            m_Length = 0;
        }
    }

    /// <summary>
    /// A growable list. Copies of the struct, and its parallel writers, share the same items.
    /// </summary>
    public struct NativeList<T> : IDisposable where T : struct
    {
        internal sealed class Data
        {
            public T[] items;
            public int length;
        }

        private Data m_Data;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            if (initialCapacity < 0) throw new ArgumentOutOfRangeException(nameof(initialCapacity), "Capacity must be >= 0");
            m_Data = new Data { items = new T[initialCapacity], length = 0 };
        }

        public int Length => Check().length;

        /// <summary>A NativeArray over the list's current items; it shares the list's memory.</summary>
        public NativeArray<T> AsArray()
        {
            var d = Check();
            return new NativeArray<T>(d.items, d.length);
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter(Check());

        public void Dispose()
        {
            var d = Check();
            d.items = null;
            d.length = 0;
            m_Data = null;
        }

        private Data Check()
        {
            if (m_Data == null || m_Data.items == null)
                throw new ObjectDisposedException("The NativeList has been disposed or was never created.");
            return m_Data;
        }

        public struct ParallelWriter
        {
            private readonly Data m_Data;

            internal ParallelWriter(Data data) { m_Data = data; }

            /// <summary>Adds an item; the list must already have room for it.</summary>
            public void AddNoResize(T value)
            {
                lock (m_Data)
                {
                    if (m_Data.items == null) throw new ObjectDisposedException("The NativeList has been disposed.");
                    if (m_Data.length >= m_Data.items.Length)
                        throw new InvalidOperationException($"AddNoResize assumes that list capacity is sufficient (Capacity {m_Data.items.Length}, Length {m_Data.length})!");
                    m_Data.items[m_Data.length++] = value;
                }
            }
        }
    }

    /// <summary>The keys and values of a hash map, copied into two arrays of equal length.</summary>
    public struct NativeKeyValueArrays<TKey, TValue> : IDisposable
        where TKey : struct
        where TValue : struct
    {
        public NativeArray<TKey> Keys;
        public NativeArray<TValue> Values;

        internal NativeKeyValueArrays(NativeArray<TKey> keys, NativeArray<TValue> values)
        {
            Keys = keys;
            Values = values;
        }

        public void Dispose()
        {
            Keys.Dispose();
            Values.Dispose();
        }
    }

    /// <summary>
    /// A hash map over a Dictionary. Copies of the struct, and its parallel writers, share the
    /// same entries.
    /// </summary>
    public struct NativeParallelHashMap<TKey, TValue> : IDisposable
        where TKey : struct, IEquatable<TKey>
        where TValue : struct
    {
        private Dictionary<TKey, TValue> m_Map;

        public NativeParallelHashMap(int capacity, Allocator allocator)
        {
            if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be >= 0");
            m_Map = new Dictionary<TKey, TValue>(capacity);
        }

        /// <summary>Adds the pair unless the key is already present; returns whether it was added.</summary>
        public bool TryAdd(TKey key, TValue item) => Check().TryAdd(key, item);

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator)
        {
            var map = Check();
            var keys = new NativeArray<TKey>(map.Count, allocator);
            var values = new NativeArray<TValue>(map.Count, allocator);
            int i = 0;
            foreach (var pair in map)
            {
                keys[i] = pair.Key;
                values[i] = pair.Value;
                i++;
            }
            return new NativeKeyValueArrays<TKey, TValue>(keys, values);
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter(Check());

        public void Dispose()
        {
            Check();
            m_Map = null;
        }

        private Dictionary<TKey, TValue> Check()
        {
            if (m_Map == null) throw new ObjectDisposedException("The NativeParallelHashMap has been disposed or was never created.");
            return m_Map;
        }

        public struct ParallelWriter
        {
            private readonly Dictionary<TKey, TValue> m_Map;

            internal ParallelWriter(Dictionary<TKey, TValue> map) { m_Map = map; }

            /// <summary>Adds the pair unless the key is already present; returns whether it was added.</summary>
            public bool TryAdd(TKey key, TValue item)
            {
                lock (m_Map) return m_Map.TryAdd(key, item);
            }
        }
    }

    /// <summary>A hash set over a HashSet. Copies of the struct share the same items.</summary>
    public struct NativeParallelHashSet<T> : IDisposable where T : struct, IEquatable<T>
    {
        private HashSet<T> m_Set;

        public NativeParallelHashSet(int capacity, Allocator allocator)
        {
            if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be >= 0");
            m_Set = new HashSet<T>(capacity);
        }

        public bool Add(T item) => Check().Add(item);

        public bool Contains(T item) => Check().Contains(item);

        public void Dispose()
        {
            Check();
            m_Set = null;
        }

        private HashSet<T> Check()
        {
            if (m_Set == null) throw new ObjectDisposedException("The NativeParallelHashSet has been disposed or was never created.");
            return m_Set;
        }
    }

    // ---------------------------------------------------------------------------------------
    // Fixed strings: UTF-8 bytes held inside the struct, so copies are independent values.
    // Length and the indexer work in bytes. Appending past the capacity throws.
    // ---------------------------------------------------------------------------------------

    [InlineArray(62)]
    internal struct FixedBytes62 { private byte _element0; }

    [InlineArray(126)]
    internal struct FixedBytes126 { private byte _element0; }

    [InlineArray(510)]
    internal struct FixedBytes510 { private byte _element0; }

    internal static class FixedStringUtility
    {
        internal static void Append(Span<byte> buffer, ref ushort length, int capacity, ReadOnlySpan<char> text)
        {
            int count = Encoding.UTF8.GetByteCount(text);
            if (length + count > capacity)
                throw new ArgumentException($"Appending {count} bytes to a fixed string of length {length} exceeds its capacity of {capacity} bytes.");
            Encoding.UTF8.GetBytes(text, buffer.Slice(length));
            length = (ushort)(length + count);
        }

        internal static bool StartsWith(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> prefix) => bytes.StartsWith(prefix);

        internal static int Hash(ReadOnlySpan<byte> bytes)
        {
            var h = new HashCode();
            h.AddBytes(bytes);
            return h.ToHashCode();
        }

        internal static byte At(ReadOnlySpan<byte> bytes, int index)
        {
            if ((uint)index >= (uint)bytes.Length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{bytes.Length}' Length.");
            return bytes[index];
        }
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        internal const int Capacity = 61;
        internal ushort utf8LengthInBytes;
        internal FixedBytes62 bytes;

        [UnscopedRef] internal readonly ReadOnlySpan<byte> Bytes => ((ReadOnlySpan<byte>)bytes).Slice(0, utf8LengthInBytes);

        public bool Equals(FixedString64Bytes other) => Bytes.SequenceEqual(other.Bytes);
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => FixedStringUtility.Hash(Bytes);
        public override string ToString() => Encoding.UTF8.GetString(Bytes);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        internal const int Capacity = 125;
        internal ushort utf8LengthInBytes;
        internal FixedBytes126 bytes;

        [UnscopedRef] internal readonly ReadOnlySpan<byte> Bytes => ((ReadOnlySpan<byte>)bytes).Slice(0, utf8LengthInBytes);

        public int Length => utf8LengthInBytes;

        /// <summary>The UTF-8 byte at the given position.</summary>
        public byte this[int index] => FixedStringUtility.At(Bytes, index);

        public bool Equals(FixedString128Bytes other) => Bytes.SequenceEqual(other.Bytes);
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => FixedStringUtility.Hash(Bytes);
        public override string ToString() => Encoding.UTF8.GetString(Bytes);
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        internal const int Capacity = 509;
        internal ushort utf8LengthInBytes;
        internal FixedBytes510 bytes;

        [UnscopedRef] internal readonly ReadOnlySpan<byte> Bytes => ((ReadOnlySpan<byte>)bytes).Slice(0, utf8LengthInBytes);

        public int Length => utf8LengthInBytes;

        /// <summary>The UTF-8 byte at the given position.</summary>
        public byte this[int index] => FixedStringUtility.At(Bytes, index);

        public bool Equals(FixedString512Bytes other) => Bytes.SequenceEqual(other.Bytes);
        public override bool Equals(object obj) => obj is FixedString512Bytes other && Equals(other);
        public override int GetHashCode() => FixedStringUtility.Hash(Bytes);
        public override string ToString() => Encoding.UTF8.GetString(Bytes);
    }

    public static class FixedStringMethods
    {
        /// <summary>Appends the text as UTF-8; throws if it does not fit.</summary>
        public static void Append(ref this FixedString64Bytes fs, string s)
            => FixedStringUtility.Append(fs.bytes, ref fs.utf8LengthInBytes, FixedString64Bytes.Capacity, s.AsSpan());

        public static void Append(ref this FixedString128Bytes fs, string s)
            => FixedStringUtility.Append(fs.bytes, ref fs.utf8LengthInBytes, FixedString128Bytes.Capacity, s.AsSpan());

        public static void Append(ref this FixedString128Bytes fs, char c)
            => FixedStringUtility.Append(fs.bytes, ref fs.utf8LengthInBytes, FixedString128Bytes.Capacity, new ReadOnlySpan<char>(in c));

        public static void Append(ref this FixedString512Bytes fs, string s)
            => FixedStringUtility.Append(fs.bytes, ref fs.utf8LengthInBytes, FixedString512Bytes.Capacity, s.AsSpan());

        public static void Append(ref this FixedString512Bytes fs, char c)
            => FixedStringUtility.Append(fs.bytes, ref fs.utf8LengthInBytes, FixedString512Bytes.Capacity, new ReadOnlySpan<char>(in c));

        /// <summary>True when the bytes of fs begin with the bytes of other.</summary>
        public static bool StartsWith(ref this FixedString128Bytes fs, in FixedString128Bytes other)
            => FixedStringUtility.StartsWith(fs.Bytes, other.Bytes);

        public static bool StartsWith(ref this FixedString512Bytes fs, in FixedString512Bytes other)
            => FixedStringUtility.StartsWith(fs.Bytes, other.Bytes);
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    /// <summary>Jobs finish when they are scheduled, so there is nothing to wait for.</summary>
    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        /// <summary>Runs the job at once on the calling thread.</summary>
        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
        }
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>Runs Execute for every index in order on the calling thread, then returns a finished handle.</summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++)
                jobData.Execute(i);
            return default;
        }
    }
}

namespace Unity.Burst
{
    /// <summary>Marks code for the Burst compiler; it has no effect here.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
    }
}

namespace Unity.Mathematics
{
#pragma warning disable CS8981 // the engine package names this type in lower case
    public static class math
    {
        public static int max(int x, int y) => x > y ? x : y;
    }
#pragma warning restore CS8981
}
