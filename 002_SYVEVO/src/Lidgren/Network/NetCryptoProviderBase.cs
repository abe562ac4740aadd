/*
 * Wraps a .NET symmetric algorithm for message encryption. Encrypt replaces the message with a
 * 4-byte header holding the plaintext bit length, followed by the algorithm's ciphertext. Decrypt
 * reads that header, decrypts the rest into storage taken from the peer and swaps that storage in
 * as the message data. SetKey derives both key and IV from one caller byte pattern, so two ends
 * using the same pattern get matching settings.
 */
using System.IO;
using System.Security.Cryptography;

namespace Lidgren.Network
{
    /// <summary>
    /// Base class for symmetric algorithm
    /// </summary>
    public abstract class NetCryptoProviderBase : NetEncryption
    {
        protected SymmetricAlgorithm m_algorithm;

        /// <summary>
        /// Base class for symmetric algorithm
        /// </summary>
        public NetCryptoProviderBase(NetPeer peer, SymmetricAlgorithm algo)
            : base(peer)
        {
            m_algorithm = algo;
            // A random key and IV make the instance usable before SetKey, but two ends that never
            // call SetKey hold unrelated keys.
            m_algorithm.GenerateKey();
            m_algorithm.GenerateIV();
        }

        /// <summary>
        /// Set the key and IV used in the symmetric algorithm
        /// </summary>
        public override void SetKey(byte[] data, int offset, int count)
        {
            // The key is filled by cycling through the given bytes. With a 16-byte key and count
            // 5, the five bytes repeat three times and the last key byte is data[offset].
            int patternLen = m_algorithm.Key.Length;

            byte[] bythepowerofgrayskull = new byte[patternLen];
            for (int i = 0; i < patternLen; i++)
                bythepowerofgrayskull[i] = data[offset + (i % count)];

            m_algorithm.Key = bythepowerofgrayskull;

            patternLen = m_algorithm.IV.Length;
            bythepowerofgrayskull = new byte[patternLen];
            for (int i = 0; i < patternLen; i++)
                bythepowerofgrayskull[patternLen - (1 + i)] = data[offset + (i % count)];

            m_algorithm.IV = bythepowerofgrayskull;
        }

        /// <summary>
        /// Encrypt an outgoing message
        /// </summary>
        public override bool Encrypt(NetOutgoingMessage msg)
        {
            int unEncLengthBits = msg.LengthBits;

            // encrypt
            MemoryStream ms = new MemoryStream();
            CryptoStream encStream = new CryptoStream(ms, m_algorithm.CreateEncryptor(), CryptoStreamMode.Write);

            encStream.Write(msg.m_data, 0, msg.LengthBytes);
            // Closing flushes the final padded block into ms; calling ToArray before this would
            // miss that block.
            encStream.Close();
            byte[] encrypted = ms.ToArray();
            ms.Close();

            msg.EnsureBufferSize((encrypted.Length + 4) * 8);
            // Rewinding lets the header and the ciphertext overwrite the plaintext from the start
            // of the buffer.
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
            int unEncLenBits = (int)(msg.ReadUInt32());
            if (unEncLenBits < 0 || unEncLenBits > (msg.LengthBytes - 4) * 8)
                return false; // the length must fit in what was received

            MemoryStream ms = new MemoryStream(msg.m_data, 4, msg.LengthBytes - 4);
            CryptoStream decStream = new CryptoStream(ms, m_algorithm.CreateDecryptor(), CryptoStreamMode.Read);

            // Only the plaintext bytes are read, e.g. 83 bits needs 11 bytes; any trailing padding
            // is not read into the result.
            int bytesNeeded = NetUtility.BytesToHoldBits(unEncLenBits);
            byte[] decrypted = m_peer.GetStorage(bytesNeeded);

            decStream.ReadExactly(decrypted, 0, bytesNeeded); // .NET CryptoStream.Read may return one block only
            decStream.Close();

            // The message now points at the peer's storage, and reading restarts at the first
            // plaintext bit.
            msg.m_data = decrypted;
            msg.m_bitLength = unEncLenBits;
            msg.m_readPosition = 0;

            return true;
        }
    }
}
