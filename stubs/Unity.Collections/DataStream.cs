// Stand-in for the Unity.Collections types that RelaySession uses, not the package: an allocator
// tag and little-endian byte stream writer and reader over a plain byte array.
using System;
using System.Buffers.Binary;

namespace Unity.Collections {
    public enum Allocator { Temp = 2 }

    public struct DataStreamWriter {
        internal byte[] Buffer;
        internal int Length;
        internal object Target; // The transport's connection end and pipeline this message goes to.
        internal int Pipeline;

        internal DataStreamWriter(int capacity, object target, int pipeline) {
            Buffer = new byte[capacity]; Length = 0; Target = target; Pipeline = pipeline;
        }

        public bool WriteUInt(uint value) {
            if (Length + 4 > Buffer.Length) return false;
            BinaryPrimitives.WriteUInt32LittleEndian(Buffer.AsSpan(Length), value);
            Length += 4;
            return true;
        }

        public bool WriteBytes(Span<byte> data) {
            if (Length + data.Length > Buffer.Length) return false;
            data.CopyTo(Buffer.AsSpan(Length));
            Length += data.Length;
            return true;
        }
    }

    public struct DataStreamReader {
        readonly byte[] data;
        int position;

        internal DataStreamReader(byte[] data) { this.data = data; position = 0; }

        public int Length => data?.Length ?? 0;

        public uint ReadUInt() {
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position));
            position += 4;
            return value;
        }

        public void ReadBytes(Span<byte> destination) {
            data.AsSpan(position, destination.Length).CopyTo(destination);
            position += destination.Length;
        }
    }
}
