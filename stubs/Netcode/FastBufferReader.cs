// Stand-in for Unity Netcode: reads back what FastBufferWriter wrote; reading past the end throws.
using System;
using System.IO;
using System.Text;

namespace Unity.Netcode
{
    public struct FastBufferReader : IDisposable
    {
        private readonly BinaryReader _reader;

        internal FastBufferReader(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data));
        }

        /// <summary>
        /// Reading past the end throws EndOfStreamException from BinaryReader here. Netcode's
        /// reader throws OverflowException instead.
        /// </summary>
        public void ReadValueSafe(out bool value) => value = _reader.ReadBoolean();
        public void ReadValueSafe(out int value) => value = _reader.ReadInt32();
        public void ReadValueSafe(out float value) => value = _reader.ReadSingle();
        public void ReadValueSafe(out ulong value) => value = _reader.ReadUInt64();

        public void ReadValueSafe(out UnityEngine.Vector3 value)
        {
            value = new UnityEngine.Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        }

        public void ReadValueSafe(out string value)
        {
            int length = _reader.ReadInt32();
            byte[] bytes = _reader.ReadBytes(length);
            if (bytes.Length < length)
            {
                throw new EndOfStreamException();
            }
            value = Encoding.UTF8.GetString(bytes);
        }

        public void Dispose() => _reader?.Dispose();
    }
}
