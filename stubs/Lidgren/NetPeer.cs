// Stand-in for the Lidgren networking library's peer and encryption base: only the byte-buffer pool and key
// setting the in-repo encryption classes use; no networking.
using System.Collections.Generic;
using System.Text;

namespace Lidgren.Network
{
    public class NetPeer
    {
        readonly List<byte[]> m_storagePool = new List<byte[]>();

        /// <summary>A buffer of at least the given size, taken from the pool (or new); it now belongs to the caller.</summary>
        internal byte[] GetStorage(int minimumCapacityInBytes)
        {
            lock (m_storagePool)
            {
                for (int i = 0; i < m_storagePool.Count; i++)
                {
                    byte[] b = m_storagePool[i];
                    if (b.Length >= minimumCapacityInBytes)
                    {
                        m_storagePool.RemoveAt(i);
                        return b;
                    }
                }
            }
            return new byte[minimumCapacityInBytes];
        }

        /// <summary>Gives a buffer back to the pool for a later GetStorage.</summary>
        public void Recycle(byte[] storage)
        {
            if (storage == null) return;
            lock (m_storagePool) m_storagePool.Add(storage);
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
