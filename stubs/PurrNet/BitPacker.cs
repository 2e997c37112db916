// Stand-in for PurrNet.Packing.BitPacker (PurrNet networking library): a growable buffer written and read bit by bit,
// least significant bit first.
using System;
using System.IO;

namespace PurrNet.Packing
{
    public sealed class BitPacker
    {
        byte[] buffer;
        int lengthInBits;

        public BitPacker(int initialSize = 64) { buffer = new byte[Math.Max(1, initialSize)]; }
        public BitPacker(byte[] data) { buffer = data ?? Array.Empty<byte>(); lengthInBits = buffer.Length * 8; }

        public int positionInBits { get; private set; }
        public int length => (lengthInBits + 7) / 8;
        public void ResetPosition() => positionInBits = 0;
        public byte[] ToArray() => buffer.AsSpan(0, length).ToArray();

        public void WriteBits(ulong value, int bits)
        {
            int needed = (positionInBits + bits + 7) / 8;
            if (needed > buffer.Length) Array.Resize(ref buffer, Math.Max(needed, buffer.Length * 2));
            for (int i = 0; i < bits; i++, positionInBits++)
            {
                int mask = 1 << (positionInBits & 7);
                if ((value >> i & 1) != 0) buffer[positionInBits >> 3] |= (byte)mask;
                else buffer[positionInBits >> 3] &= (byte)~mask;
            }
            lengthInBits = Math.Max(lengthInBits, positionInBits);
        }

        public ulong ReadBits(int bits)
        {
            if (positionInBits + bits > lengthInBits)
                throw new EndOfStreamException($"Cannot read {bits} bits at bit {positionInBits} of {lengthInBits}.");
            ulong value = 0;
            for (int i = 0; i < bits; i++, positionInBits++)
                if ((buffer[positionInBits >> 3] & 1 << (positionInBits & 7)) != 0) value |= 1UL << i;
            return value;
        }

        public void WriteBytes(ReadOnlySpan<byte> bytes)
        {
            foreach (byte b in bytes) WriteBits(b, 8);
        }

        public byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++) bytes[i] = (byte)ReadBits(8);
            return bytes;
        }
    }
}
