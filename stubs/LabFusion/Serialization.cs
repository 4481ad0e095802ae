// Stand-in for LabFusion.Network.Serialization: one Serialize method both writes and reads, over a byte buffer
// (little-endian; strings and byte arrays carry an int length, -1 for null). Reading past the end throws.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    /// <summary>
    /// This stub covers only seven kinds of value, while LabFusion's own serializer also handles
    /// others, such as longer integers and quaternions.
    /// </summary>
    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref int value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref byte[] value);
    }

    public sealed class NetWriter : INetSerializer
    {
        private readonly List<byte> _bytes = new();

        public bool IsReader => false;
        public int Length => _bytes.Count;
        public byte[] ToArray() => _bytes.ToArray();

        public static byte[] Write(INetSerializable data)
        {
            var w = new NetWriter();
            data.Serialize(w);
            return w.ToArray();
        }

        public void SerializeValue(ref byte value) => _bytes.Add(value);
        public void SerializeValue(ref bool value) => _bytes.Add(value ? (byte)1 : (byte)0);

        public void SerializeValue(ref int value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(b, value);
            _bytes.AddRange(b.ToArray());
        }

        public void SerializeValue(ref float value)
        {
            int bits = BitConverter.SingleToInt32Bits(value);
            SerializeValue(ref bits);
        }

        public void SerializeValue(ref string value)
        {
            var b = value == null ? null : Encoding.UTF8.GetBytes(value);
            SerializeValue(ref b);
        }

        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x);
            SerializeValue(ref value.y);
            SerializeValue(ref value.z);
        }

        public void SerializeValue(ref byte[] value)
        {
            int n = value?.Length ?? -1;
            SerializeValue(ref n);
            if (value != null) _bytes.AddRange(value);
        }
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly byte[] _data;

        public NetReader(byte[] data) { _data = data ?? Array.Empty<byte>(); }

        public bool IsReader => true;
        public int Position { get; private set; }
        public int Remaining => _data.Length - Position;

        private ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || n > Remaining) throw new EndOfStreamException("Read past the end of the message (" + n + " bytes wanted, " + Remaining + " left)");
            var s = new ReadOnlySpan<byte>(_data, Position, n);
            Position += n;
            return s;
        }

        public void SerializeValue(ref byte value) => value = Take(1)[0];
        public void SerializeValue(ref bool value) => value = Take(1)[0] != 0;
        public void SerializeValue(ref int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void SerializeValue(ref float value) => value = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(Take(4)));

        public void SerializeValue(ref string value)
        {
            byte[] b = null;
            SerializeValue(ref b);
            value = b == null ? null : Encoding.UTF8.GetString(b);
        }

        public void SerializeValue(ref Vector3 value)
        {
            SerializeValue(ref value.x);
            SerializeValue(ref value.y);
            SerializeValue(ref value.z);
        }

        public void SerializeValue(ref byte[] value)
        {
            int n = 0;
            SerializeValue(ref n);
            value = n < 0 ? null : Take(n).ToArray();
        }
    }
}
