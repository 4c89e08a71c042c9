// Stand-in for Netcode's FastBufferWriter/FastBufferReader and Unity.Collections.Allocator: real little-endian byte buffers.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Collections {
/// <summary>
/// The real enum has more members, such as TempJob and Persistent; the buffers here ignore the
/// allocator passed and keep managed arrays.
/// </summary>
public enum Allocator { None, Temp }
}

namespace Unity.Netcode {
internal static class UnmanagedSize<T> where T : unmanaged {
    public static readonly int Value = Measure();

    private static int Measure() {
        T probe = default;
        return MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref probe, 1)).Length;
    }
}

public struct FastBufferWriter : IDisposable {
    private sealed class Store {
        public byte[] Data;
        public int Position, MaxCapacity;
    }

    private Store m;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        m = new Store { Data = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
    }

    public byte[] ToArray() {
        var result = new byte[m.Position];
        Buffer.BlockCopy(m.Data, 0, result, 0, result.Length);
        return result;
    }

    public void Dispose() {
        if (m != null) m.Data = Array.Empty<byte>();
        m = null;
    }

    public void WriteByteSafe(byte value) {
        Ensure(1);
        m.Data[m.Position++] = value;
    }

    public void WriteBytesSafe(byte[] value) {
        Ensure(value.Length);
        Buffer.BlockCopy(value, 0, m.Data, m.Position, value.Length);
        m.Position += value.Length;
    }

    public void WriteValueSafe<T>(in T value) where T : unmanaged {
        Ensure(UnmanagedSize<T>.Value);
        PutValue(value);
    }

    private bool Reserve(int bytes) {
        int needed = m.Position + bytes;
        if (needed <= m.Data.Length) return true;
        if (needed > m.MaxCapacity) return false;
        int size = Math.Max(1, m.Data.Length * 2);
        while (size < needed) size *= 2;
        var grown = new byte[Math.Min(size, m.MaxCapacity)];
        Buffer.BlockCopy(m.Data, 0, grown, 0, m.Data.Length);
        m.Data = grown;
        return true;
    }

    private void Ensure(int bytes) {
        if (!Reserve(bytes)) throw new OverflowException("Writing past the end of the buffer");
    }

    private void PutValue<T>(T value) where T : unmanaged {
        MemoryMarshal.Write(m.Data.AsSpan(m.Position), ref value);
        m.Position += UnmanagedSize<T>.Value;
    }
}

public struct FastBufferReader : IDisposable {
    private sealed class Store {
        public byte[] Data;
        public int Position;
    }

    private Store m;

    /// <summary>
    /// The bytes are always copied whatever the allocator, whereas the library throws for
    /// Allocator.None with a byte array.
    /// </summary>
    public FastBufferReader(byte[] buffer, Allocator copyAllocator) {
        m = new Store { Data = (byte[])buffer.Clone() };
    }

    public int Position => m.Position;
    public int Length => m.Data.Length;

    public void Dispose() {
        m = null;
    }

    public void ReadByteSafe(out byte value) {
        Ensure(1);
        value = m.Data[m.Position++];
    }

    public void ReadValueSafe<T>(out T value) where T : unmanaged {
        Ensure(UnmanagedSize<T>.Value);
        value = TakeValue<T>();
    }

    private void Ensure(int bytes) {
        if (m.Position + bytes > m.Data.Length) throw new OverflowException("Reading past the end of the buffer");
    }

    private T TakeValue<T>() where T : unmanaged {
        T value = MemoryMarshal.Read<T>(m.Data.AsSpan(m.Position));
        m.Position += UnmanagedSize<T>.Value;
        return value;
    }
}
}
