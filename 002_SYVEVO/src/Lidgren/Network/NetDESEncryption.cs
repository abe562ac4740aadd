using System.Security.Cryptography;

namespace Lidgren.Network
{
    /// <summary>
    /// DES encryption
    /// </summary>
    public class NetDESEncryption : NetCryptoProviderBase
    {
		/// <summary>
		/// DES encryption using a random secret key
		/// </summary>
		public NetDESEncryption(NetPeer peer)
			: base(peer, new DESCryptoServiceProvider())
		{
		}
		/// <summary>
		/// DES encryption using an ASCII key
		/// </summary>
		public NetDESEncryption(NetPeer peer, string key)
			: base(peer, new DESCryptoServiceProvider())
		{
			// Runs after the base constructor, so the key set from the string replaces the random
			// key and IV generated there.
			SetKey(key);
		}

		/// <summary>
		/// DES encryption using a binary key
		/// </summary>
		public NetDESEncryption(NetPeer peer, byte[] data, int offset, int count)
			: base(peer, new DESCryptoServiceProvider())
		{
			// The bytes are repeated cyclically to fill the 8-byte DES key and IV.
			SetKey(data, offset, count);
		}
	}
}
