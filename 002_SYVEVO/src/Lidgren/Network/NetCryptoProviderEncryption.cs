/*
 * Encrypts a message by streaming its bytes through a CryptoStream that a subclass supplies. The
 * message is rewritten as a 4-byte plaintext bit length followed by the ciphertext. Decrypt reads
 * that length, checks that it fits, and streams the rest back into storage taken from the peer.
 * Subclasses only provide GetEncryptStream and GetDecryptStream, each wrapping the MemoryStream
 * passed in.
 */
using System.IO;
using System.Security.Cryptography;

namespace Lidgren.Network
{
    /// <summary>
    /// Encryption base
    ///</summary>
    public abstract class NetCryptoProviderEncryption : NetEncryption
    {
        /// <summary>
        /// The returned stream must write through to ms, because Encrypt reads the ciphertext from
        /// ms after closing the stream.
        /// </summary>
        protected abstract CryptoStream GetEncryptStream(MemoryStream ms);
        protected abstract CryptoStream GetDecryptStream(MemoryStream ms);

        /// <summary>
        /// Encryption base
        /// </summary>
        public NetCryptoProviderEncryption(NetPeer peer)
            : base(peer)
        {
        }

        /// <summary>
        /// Encrypt an outgoing message
        /// </summary>
        public override bool Encrypt(NetOutgoingMessage msg)
        {
            int unEncLengthBits = msg.LengthBits;

            // encrypt
            MemoryStream ms = new MemoryStream();
            CryptoStream encStream = GetEncryptStream(ms);


            encStream.Write(msg.m_data, 0, msg.LengthBytes);
            // Closing flushes any final block before ms is read.
            encStream.Close();
            byte[] encrypted = ms.ToArray();
            ms.Close();

            msg.EnsureBufferSize((encrypted.Length + 4) * 8);
            msg.LengthBits = 0; // reset write pointer
            msg.Write((uint)unEncLengthBits);
            msg.Write(encrypted);
            msg.LengthBits = (encrypted.Length + 4) * 8;

            return true;
        }

        /// <summary>
        /// Decrypt an incoming message
        /// </summary>
        public override bool Decrypt(NetIncomingMessage msg)
        {
            // This is the header written by Encrypt; the ciphertext starts at byte 4.
            int unEncLenBits = (int)(msg.ReadUInt32());
            if (unEncLenBits < 0 || unEncLenBits > (msg.LengthBytes - 4) * 8)
                return false; // the length must fit in what was received

            MemoryStream ms = new MemoryStream(msg.m_data, 4, msg.LengthBytes - 4);
            CryptoStream decStream = GetDecryptStream(ms);

            byte[] decrypted = m_peer.GetStorage(unEncLenBits);
            decStream.ReadExactly(decrypted, 0, NetUtility.BytesToHoldBits(unEncLenBits)); // .NET CryptoStream.Read may return one block only
            decStream.Close();
            // Swapping the buffer and resetting the read position lets callers read the plaintext
            // from bit 0.
            msg.m_data = decrypted;
            msg.m_bitLength = unEncLenBits;
            msg.m_readPosition = 0;

            return true;
        }
    }
}
