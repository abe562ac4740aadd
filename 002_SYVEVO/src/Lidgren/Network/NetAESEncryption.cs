using System.Security.Cryptography;

namespace Lidgren.Network
{
    /// <summary>
    /// AES encryption
    /// </summary>
    public class NetAESEncryption : NetCryptoProviderBase
    {
		/// <summary>
		/// AES encryption using a random secret key
		/// </summary>
		public NetAESEncryption(NetPeer peer)
                    : base(peer, new AesCryptoServiceProvider())
		{
		}
        /// <summary>
        /// AES encryption using an ASCII key
        /// </summary>
        public NetAESEncryption(NetPeer peer, string key)
                    : base(peer, new AesCryptoServiceProvider())
        {
		    // Runs after the base constructor, so the key set from the string replaces the random
		    // key and IV generated there.
		    SetKey(key);
        }

        /// <summary>
        /// AES encryption using a binary key
        /// </summary>
        public NetAESEncryption(NetPeer peer, byte[] data, int offset, int count)
			: base(peer, new AesCryptoServiceProvider())
        {
		    // The bytes are repeated cyclically to fill the key and IV, as done in
		    // NetCryptoProviderBase.SetKey.
		    SetKey(data, offset, count);
        }
    }
}
