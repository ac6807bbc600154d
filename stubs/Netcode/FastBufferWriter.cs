// Stand-in for Unity Netcode and Collections: a growable little-endian message writer, and Allocator.
using System;
using System.IO;
using System.Text;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // Class fields, so copies of the struct share one buffer.
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream(size);
            _writer = new BinaryWriter(_stream);
        }

        public void WriteValueSafe(in bool value) => _writer.Write(value);
        public void WriteValueSafe(in byte value) => _writer.Write(value);
        public void WriteValueSafe(in int value) => _writer.Write(value);
        public void WriteValueSafe(in float value) => _writer.Write(value);
        public void WriteValueSafe(in ulong value) => _writer.Write(value);

        public void WriteValueSafe(in UnityEngine.Vector3 value)
        {
            _writer.Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
        }

        // Length in bytes, then UTF-8; oneByteChars is ignored.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        public void Dispose() => _writer?.Dispose();

        internal byte[] ToArray() => _stream.ToArray();
    }
}
