// Stand-in for the Lidgren networking library's peer and encryption base: only the buffer storage and key
// setting the in-repo encryption classes use; no networking.
using System.Text;

namespace Lidgren.Network
{
    public class NetPeer
    {
        /// <summary>A buffer of at least the given size for the caller to keep (nothing here gives buffers back, so no pool).</summary>
        internal byte[] GetStorage(int minimumCapacityInBytes)
        {
            return new byte[minimumCapacityInBytes];
        }
    }

    public abstract class NetEncryption
    {
        protected NetPeer m_peer;

        protected NetEncryption(NetPeer peer)
        {
            m_peer = peer;
        }

        /// <summary>Sets the key from the string's ASCII bytes.</summary>
        public void SetKey(string str)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            SetKey(bytes, 0, bytes.Length);
        }

        public abstract void SetKey(byte[] data, int offset, int count);

        public abstract bool Encrypt(NetOutgoingMessage msg);

        public abstract bool Decrypt(NetIncomingMessage msg);
    }
}
