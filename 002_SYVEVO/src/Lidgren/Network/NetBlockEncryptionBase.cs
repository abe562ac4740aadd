/*
 * Encrypts a message in place, one block at a time. Encrypt pads the payload up to whole blocks
 * and replaces each block with its cipher output, then appends the original bit length as a 32-bit
 * trailer. Decrypt reverses the blocks and restores the bit length from that trailer. Subclasses
 * supply the block size and the per-block transforms.
 */
using System;
using System.Security.Cryptography;

namespace Lidgren.Network
{
    /// <summary>
    /// Block encryption base
    /// </summary>
    public abstract class NetBlockEncryptionBase : NetEncryption
    {
        /// <summary>
        /// One block of scratch output, reused by every Encrypt and Decrypt call on this instance.
        /// </summary>
        private byte[] m_tmp;

        public abstract int BlockSize
        {
            get;
        }

        protected abstract void EncryptBlock(byte[] source, int sourceOffset, byte[] destination);
        protected abstract void DecryptBlock(byte[] source, int sourceOffset, byte[] destination);

        /// <summary>
        /// Block encryption base
        /// </summary>
        public NetBlockEncryptionBase(NetPeer peer)
            : base(peer)
        {
            // BlockSize is read before the derived constructor body runs, so its value must not
            // depend on state set there.
            m_tmp = new byte[BlockSize];
        }

        /// <summary>
        /// Encrypt a message
        /// </summary>
        public override bool Encrypt(NetOutgoingMessage msg)
        {
            int unEncLenBits = msg.LengthBits;
            int unEncLenBytes = msg.LengthBytes;

            int blockSize = this.BlockSize;
            // Rounds up to whole blocks, e.g. 10 bytes with 8-byte blocks gives 2 blocks and 16
            // encrypted bytes.
            int blocks = (int)Math.Ceiling((double)unEncLenBytes / (double)blockSize);

            int totalLen = blocks * blockSize;

            // The size is in bits: room for the padded blocks plus the 32-bit length trailer.
            msg.EnsureBufferSize(totalLen * 8 + 32); // plz no resize...
            msg.LengthBits = blocks * blockSize * 8;

            for (int i = 0; i < blocks; i++)
            {
                EncryptBlock(msg.m_data, i * blockSize, m_tmp);
                Buffer.BlockCopy(m_tmp, 0, msg.m_data, i * blockSize, m_tmp.Length);
            }

            msg.Write((uint)unEncLenBits); // append length

            return true;
        }

        /// <summary>
        /// Decrypt a message
        /// </summary>
        public override bool Decrypt(NetIncomingMessage msg)
        {
            int unEncLenBytes = msg.LengthBytes - 4;

            int blockSize = this.BlockSize;
            int blocks = unEncLenBytes / blockSize;

            // A body that is not a whole number of blocks cannot have come from Encrypt.
            if ((blocks * blockSize) != unEncLenBytes)
                return false;

            for (int i = 0; i < blocks; i++)
            {
                DecryptBlock(msg.m_data, i * blockSize, m_tmp);
                Buffer.BlockCopy(m_tmp, 0, msg.m_data, i * blockSize, m_tmp.Length);
            }

            // The trailer written by Encrypt sits right after the last block.
            uint fullLen = NetBitWriter.ReadUInt32(msg.m_data, 32, unEncLenBytes * 8);

            msg.m_bitLength = (int)fullLen;

            return true;
        }
    }
}
