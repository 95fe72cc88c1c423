/*
 * Stand-in for Netcode for GameObjects' buffers (Unity.Netcode.FastBufferWriter and
 * FastBufferReader) and Unity.Collections.Allocator: they write and read real little-endian bytes;
 * writing past the size limit or reading past the end throws. Copies of one buffer share it, as
 * the real ones share their native memory.
 */
using System;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        sealed class Store
        {
            public byte[] data;
            public int length;
            public int max;
        }

        readonly Store _s;

        /// <summary>
        /// The allocator is ignored, and the bytes live in a managed array; Netcode uses the
        /// allocator to get native memory.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _s = new Store { data = new byte[Math.Max(size, 1)], max = maxSize < size ? size : maxSize };
        }

        public int Length => _s.length;

        void Put(byte[] bytes)
        {
            if (_s.length + bytes.Length > _s.max) throw new OverflowException("Writing past the end of the buffer");
            if (_s.length + bytes.Length > _s.data.Length) Array.Resize(ref _s.data, Math.Min(_s.max, Math.Max(_s.data.Length * 2, _s.length + bytes.Length)));
            Buffer.BlockCopy(bytes, 0, _s.data, _s.length, bytes.Length);
            _s.length += bytes.Length;
        }

        public void WriteValueSafe(byte value) => Put(new[] { value });
        public void WriteValueSafe(bool value) => Put(new[] { (byte)(value ? 1 : 0) });
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(uint value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));

        public void WriteValueSafe(Vector3 value)
        {
            WriteValueSafe(value.x); WriteValueSafe(value.y); WriteValueSafe(value.z);
        }

        public void WriteValueSafe(Quaternion value)
        {
            WriteValueSafe(value.x); WriteValueSafe(value.y); WriteValueSafe(value.z); WriteValueSafe(value.w);
        }

        /// <summary>The length as a uint, then each char as one byte or as two.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            Put(oneByteChars ? Array.ConvertAll(s.ToCharArray(), c => (byte)c) : Encoding.Unicode.GetBytes(s));
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            var bytes = new byte[size < 0 ? value.Length : size];
            Buffer.BlockCopy(value, offset, bytes, 0, bytes.Length);
            Put(bytes);
        }

        public byte[] ToArray()
        {
            var copy = new byte[_s.length];
            Buffer.BlockCopy(_s.data, 0, copy, 0, _s.length);
            return copy;
        }

        /// <summary>
        /// Does nothing here; Netcode's Dispose frees the buffer's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Store
        {
            public byte[] data;
            public int position;
        }

        readonly Store _s;

        /// <summary>
        /// The allocator is ignored; the buffer is cloned into a managed array, where Netcode
        /// copies it into native memory.
        /// </summary>
        public FastBufferReader(byte[] buffer, Collections.Allocator copyAllocator)
        {
            _s = new Store { data = (byte[])buffer.Clone() };
        }

        public int Length => _s.data.Length;
        public int Position => _s.position;

        byte[] Take(int n)
        {
            if (_s.position + n > _s.data.Length) throw new OverflowException("Reading past the end of the buffer");
            var bytes = new byte[n];
            Buffer.BlockCopy(_s.data, _s.position, bytes, 0, n);
            _s.position += n;
            return bytes;
        }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out uint value) => value = BitConverter.ToUInt32(Take(4), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x); ReadValueSafe(out float y); ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        public void ReadValueSafe(out Quaternion value)
        {
            ReadValueSafe(out float x); ReadValueSafe(out float y); ReadValueSafe(out float z); ReadValueSafe(out float w);
            value = new Quaternion(x, y, z, w);
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Buffer.BlockCopy(Take(size), 0, value, offset, size);

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            if (length > _s.data.Length) throw new OverflowException("Reading past the end of the buffer");
            byte[] bytes = Take((int)length * (oneByteChars ? 1 : 2));
            s = oneByteChars ? new string(Array.ConvertAll(bytes, b => (char)b)) : Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// Does nothing here, where Netcode frees the copied native memory.
        /// </summary>
        public void Dispose() { }
    }
}
