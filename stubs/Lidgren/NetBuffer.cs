// Stand-in for the Lidgren networking library's message bit buffer (NetBuffer and the two message kinds).
// Writes append at the bit length (LengthBits is also the write position); reads start at m_readPosition.
// Bits are packed least significant first within each byte, as in Lidgren.
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Assembly-CSharp")]
[assembly: InternalsVisibleTo("Tests")]

namespace Lidgren.Network
{
    public class NetBuffer
    {
        internal byte[] m_data;
        internal int m_bitLength;
        internal int m_readPosition;

        /// <summary>Length in bits; setting it also moves the write position (and grows the buffer).</summary>
        public int LengthBits
        {
            get { return m_bitLength; }
            set { m_bitLength = value; EnsureBufferSize(value); }
        }

        public int LengthBytes { get { return NetUtility.BytesToHoldBits(m_bitLength); } }

        /// <summary>Grows m_data to hold at least numberOfBits, keeping its content.</summary>
        public void EnsureBufferSize(int numberOfBits)
        {
            int bytes = NetUtility.BytesToHoldBits(numberOfBits);
            if (m_data == null) m_data = new byte[bytes + 4];
            else if (m_data.Length < bytes) Array.Resize(ref m_data, bytes + 4);
        }

        public void Write(uint source)
        {
            EnsureBufferSize(m_bitLength + 32);
            NetBitWriter.WriteUInt32(source, 32, m_data, m_bitLength);
            m_bitLength += 32;
        }

        public void Write(byte[] source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            EnsureBufferSize(m_bitLength + source.Length * 8);
            NetBitWriter.WriteBytes(source, 0, source.Length, m_data, m_bitLength);
            m_bitLength += source.Length * 8;
        }

        public uint ReadUInt32()
        {
            if (m_readPosition + 32 > m_bitLength) throw new InvalidOperationException("Reading past the end of the buffer");
            uint v = NetBitWriter.ReadUInt32(m_data, 32, m_readPosition);
            m_readPosition += 32;
            return v;
        }
    }

    public sealed class NetOutgoingMessage : NetBuffer
    {
        public NetOutgoingMessage() { }
    }

    public sealed class NetIncomingMessage : NetBuffer
    {
        public NetIncomingMessage() { }

        /// <summary>A received message holding the first lengthBits of data (e.g. a sent message's Data).</summary>
        public NetIncomingMessage(byte[] data, int lengthBits)
        {
            m_data = data;
            m_bitLength = lengthBits;
        }
    }

    public static class NetBitWriter
    {
        public static uint ReadUInt32(byte[] fromBuffer, int numberOfBits, int readBitOffset)
        {
            uint v = 0;
            for (int i = 0; i < numberOfBits; i++)
            {
                int bit = readBitOffset + i;
                if ((fromBuffer[bit >> 3] & (1 << (bit & 7))) != 0) v |= 1u << i;
            }
            return v;
        }

        public static void WriteUInt32(uint source, int numberOfBits, byte[] destination, int destinationBitOffset)
        {
            for (int i = 0; i < numberOfBits; i++)
            {
                int bit = destinationBitOffset + i;
                if ((source & (1u << i)) != 0) destination[bit >> 3] |= (byte)(1 << (bit & 7));
                else destination[bit >> 3] &= (byte)~(1 << (bit & 7));
            }
        }

        public static void WriteBytes(byte[] source, int sourceByteOffset, int numberOfBytes, byte[] destination, int destinationBitOffset)
        {
            if ((destinationBitOffset & 7) == 0)
            {
                Buffer.BlockCopy(source, sourceByteOffset, destination, destinationBitOffset >> 3, numberOfBytes);
                return;
            }
            for (int i = 0; i < numberOfBytes; i++)
                WriteUInt32(source[sourceByteOffset + i], 8, destination, destinationBitOffset + i * 8);
        }
    }

    public static class NetUtility
    {
        public static int BytesToHoldBits(int numBits)
        {
            return (numBits + 7) / 8;
        }
    }
}
