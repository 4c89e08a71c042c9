// Stand-in for Netcode's FastBufferWriter/FastBufferReader and Unity.Collections.Allocator: real little-endian byte buffers.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Collections {
public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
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
        public int Position, Length, MaxCapacity, AllowedWriteMark;
    }

    private Store m;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        m = new Store { Data = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
    }

    public bool IsInitialized => m != null;
    public int Position => m.Position;
    public int Length => Math.Max(m.Length, m.Position);
    public int Capacity => m.Data.Length;
    public int MaxCapacity => m.MaxCapacity;

    public void Seek(int where) {
        where = Math.Max(0, Math.Min(where, Capacity));
        // Length is a high-water mark: seeking back keeps what was written.
        if (m.Position > m.Length && where < m.Position) m.Length = m.Position;
        m.Position = where;
    }

    public void Truncate(int where = -1) {
        if (where == -1) where = Position;
        if (m.Position > where) m.Position = where;
        if (m.Length > where) m.Length = where;
    }

    public bool TryBeginWrite(int bytes) {
        if (!Reserve(bytes)) return false;
        m.AllowedWriteMark = m.Position + bytes;
        return true;
    }

    public bool TryBeginWriteValue<T>(in T value) where T : unmanaged => TryBeginWrite(UnmanagedSize<T>.Value);

    public byte[] ToArray() {
        var result = new byte[Length];
        Buffer.BlockCopy(m.Data, 0, result, 0, result.Length);
        return result;
    }

    public void Dispose() {
        if (m != null) m.Data = Array.Empty<byte>();
        m = null;
    }

    public void WriteByte(byte value) {
        Check(1);
        m.Data[m.Position++] = value;
    }

    public void WriteByteSafe(byte value) {
        Ensure(1);
        m.Data[m.Position++] = value;
    }

    public void WriteBytes(byte[] value, int size = -1, int offset = 0) {
        if (size == -1) size = value.Length - offset;
        Check(size);
        Put(value, offset, size);
    }

    public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) {
        if (size == -1) size = value.Length - offset;
        Ensure(size);
        Put(value, offset, size);
    }

    public void WriteValue<T>(in T value) where T : unmanaged {
        Check(UnmanagedSize<T>.Value);
        PutValue(value);
    }

    public void WriteValueSafe<T>(in T value) where T : unmanaged {
        Ensure(UnmanagedSize<T>.Value);
        PutValue(value);
    }

    public void WriteValue<T>(T[] value) where T : unmanaged {
        Check(sizeof(int) + value.Length * UnmanagedSize<T>.Value);
        PutArray(value);
    }

    public void WriteValueSafe<T>(T[] value) where T : unmanaged {
        Ensure(sizeof(int) + value.Length * UnmanagedSize<T>.Value);
        PutArray(value);
    }

    public void WriteValue(string s, bool oneByteChars = false) {
        Check(sizeof(uint) + s.Length * (oneByteChars ? 1 : 2));
        PutString(s, oneByteChars);
    }

    public void WriteValueSafe(string s, bool oneByteChars = false) {
        Ensure(sizeof(uint) + s.Length * (oneByteChars ? 1 : 2));
        PutString(s, oneByteChars);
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
        if (m.AllowedWriteMark < m.Position + bytes) m.AllowedWriteMark = m.Position + bytes;
    }

    private void Check(int bytes) {
        if (m.Position + bytes > m.AllowedWriteMark) throw new OverflowException("Attempted to write without first calling TryBeginWrite()");
    }

    private void Put(byte[] value, int offset, int size) {
        Buffer.BlockCopy(value, offset, m.Data, m.Position, size);
        m.Position += size;
    }

    private void PutValue<T>(T value) where T : unmanaged {
        MemoryMarshal.Write(m.Data.AsSpan(m.Position), ref value);
        m.Position += UnmanagedSize<T>.Value;
    }

    private void PutArray<T>(T[] value) where T : unmanaged {
        PutValue(value.Length);
        var bytes = MemoryMarshal.AsBytes(value.AsSpan());
        bytes.CopyTo(m.Data.AsSpan(m.Position));
        m.Position += bytes.Length;
    }

    private void PutString(string s, bool oneByteChars) {
        PutValue((uint)s.Length);
        foreach (char c in s) {
            if (oneByteChars) m.Data[m.Position++] = (byte)c;
            else PutValue(c);
        }
    }
}

public struct FastBufferReader : IDisposable {
    private sealed class Store {
        public byte[] Data;
        public int Position, AllowedReadMark;
    }

    private Store m;

    public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0) {
        if (length == -1) length = buffer.Length - offset;
        m = new Store { Data = new byte[length] };
        Buffer.BlockCopy(buffer, offset, m.Data, 0, length);
    }

    public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        : this(buffer.Array, copyAllocator, length == -1 ? buffer.Count - offset : length, buffer.Offset + offset) {}

    public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
        : this(writer.ToArray(), copyAllocator, length == -1 ? writer.Length - offset : length, offset) {}

    public bool IsInitialized => m != null;
    public int Position => m.Position;
    public int Length => m.Data.Length;

    public void Seek(int where) {
        m.Position = Math.Max(0, Math.Min(where, Length));
    }

    public bool TryBeginRead(int bytes) {
        if (m.Position + bytes > m.Data.Length) return false;
        m.AllowedReadMark = m.Position + bytes;
        return true;
    }

    public bool TryBeginReadValue<T>(in T value) where T : unmanaged => TryBeginRead(UnmanagedSize<T>.Value);

    public byte[] ToArray() => (byte[])m.Data.Clone();

    public void Dispose() {
        m = null;
    }

    public void ReadByte(out byte value) {
        Check(1);
        value = m.Data[m.Position++];
    }

    public void ReadByteSafe(out byte value) {
        Ensure(1);
        value = m.Data[m.Position++];
    }

    public void ReadBytes(ref byte[] value, int size, int offset = 0) {
        Check(size);
        Take(value, offset, size);
    }

    public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) {
        Ensure(size);
        Take(value, offset, size);
    }

    public void ReadValue<T>(out T value) where T : unmanaged {
        Check(UnmanagedSize<T>.Value);
        value = TakeValue<T>();
    }

    public void ReadValueSafe<T>(out T value) where T : unmanaged {
        Ensure(UnmanagedSize<T>.Value);
        value = TakeValue<T>();
    }

    public void ReadValue<T>(out T[] value) where T : unmanaged {
        Check(sizeof(int));
        value = TakeArray<T>(false);
    }

    public void ReadValueSafe<T>(out T[] value) where T : unmanaged {
        Ensure(sizeof(int));
        value = TakeArray<T>(true);
    }

    public void ReadValue(out string s, bool oneByteChars = false) {
        Check(sizeof(uint));
        s = TakeString(oneByteChars, false);
    }

    public void ReadValueSafe(out string s, bool oneByteChars = false) {
        Ensure(sizeof(uint));
        s = TakeString(oneByteChars, true);
    }

    private void Ensure(int bytes) {
        if (m.Position + bytes > m.Data.Length) throw new OverflowException("Reading past the end of the buffer");
        if (m.AllowedReadMark < m.Position + bytes) m.AllowedReadMark = m.Position + bytes;
    }

    private void Check(int bytes) {
        if (m.Position + bytes > m.AllowedReadMark) throw new OverflowException("Attempted to read without first calling TryBeginRead()");
    }

    private void Take(byte[] value, int offset, int size) {
        Buffer.BlockCopy(m.Data, m.Position, value, offset, size);
        m.Position += size;
    }

    private T TakeValue<T>() where T : unmanaged {
        T value = MemoryMarshal.Read<T>(m.Data.AsSpan(m.Position));
        m.Position += UnmanagedSize<T>.Value;
        return value;
    }

    private T[] TakeArray<T>(bool safe) where T : unmanaged {
        int count = TakeValue<int>();
        if (count < 0) throw new OverflowException("Reading past the end of the buffer");
        int bytes = count * UnmanagedSize<T>.Value;
        if (safe) Ensure(bytes);
        else Check(bytes);
        var value = new T[count];
        m.Data.AsSpan(m.Position, bytes).CopyTo(MemoryMarshal.AsBytes(value.AsSpan()));
        m.Position += bytes;
        return value;
    }

    private string TakeString(bool oneByteChars, bool safe) {
        int count = (int)TakeValue<uint>();
        int bytes = count * (oneByteChars ? 1 : 2);
        if (safe) Ensure(bytes);
        else Check(bytes);
        var chars = new char[count];
        for (int i = 0; i < count; i++) chars[i] = oneByteChars ? (char)m.Data[m.Position++] : TakeValue<char>();
        return new string(chars);
    }
}
}
