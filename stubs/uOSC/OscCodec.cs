// Stand-in for uOSC's internal packet writer and parser (OSC 1.0 binary format).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace uOSC
{
    /// <summary>
    /// Encodes messages and bundles to OSC 1.0 packets and decodes packets back to messages:
    /// big-endian int32 'i', float32 'f', string 's', blob 'b', all padded to 4 bytes; bundles are
    /// "#bundle", an 8-byte time tag and size-prefixed elements.
    /// </summary>
    internal static class OscCodec
    {
        const ulong Immediately = 1;

        public static byte[] Encode(Message message)
        {
            var ms = new MemoryStream();
            WriteMessage(ms, message);
            return ms.ToArray();
        }

        public static byte[] Encode(Bundle bundle)
        {
            var ms = new MemoryStream();
            WriteBundle(ms, bundle);
            return ms.ToArray();
        }

        static void WriteMessage(MemoryStream ms, Message message)
        {
            var values = message.values ?? new object[0];
            var tags = new StringBuilder(",");
            foreach (var v in values)
            {
                if (v is int) tags.Append('i');
                else if (v is float) tags.Append('f');
                else if (v is string) tags.Append('s');
                else if (v is byte[]) tags.Append('b');
                else throw new ArgumentException("uOSC: unsupported argument type " + (v == null ? "null" : v.GetType().Name));
            }
            WriteString(ms, message.address ?? "");
            WriteString(ms, tags.ToString());
            foreach (var v in values)
            {
                if (v is int i) WriteInt(ms, i);
                else if (v is float f) WriteInt(ms, BitConverter.SingleToInt32Bits(f));
                else if (v is string s) WriteString(ms, s);
                else if (v is byte[] b)
                {
                    WriteInt(ms, b.Length);
                    ms.Write(b, 0, b.Length);
                    Pad(ms);
                }
            }
        }

        static void WriteBundle(MemoryStream ms, Bundle bundle)
        {
            WriteString(ms, "#bundle");
            WriteInt(ms, (int)(Immediately >> 32));
            WriteInt(ms, (int)(Immediately & 0xFFFFFFFF));
            foreach (var element in bundle.elements)
            {
                var bytes = Encode(element);
                WriteInt(ms, bytes.Length);
                ms.Write(bytes, 0, bytes.Length);
            }
        }

        static void WriteInt(MemoryStream ms, int value)
        {
            ms.WriteByte((byte)(value >> 24));
            ms.WriteByte((byte)(value >> 16));
            ms.WriteByte((byte)(value >> 8));
            ms.WriteByte((byte)value);
        }

        static void WriteString(MemoryStream ms, string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            ms.Write(bytes, 0, bytes.Length);
            ms.WriteByte(0);
            Pad(ms);
        }

        static void Pad(MemoryStream ms)
        {
            while (ms.Length % 4 != 0) ms.WriteByte(0);
        }

        /// <summary>Decodes one packet; bundles (nested too) are unpacked into their messages in order.</summary>
        public static List<Message> Decode(byte[] data, int offset, int length)
        {
            var result = new List<Message>();
            Decode(data, offset, length, result);
            return result;
        }

        static void Decode(byte[] data, int offset, int length, List<Message> result)
        {
            int end = offset + length;
            int pos = offset;
            string head = ReadString(data, offset, ref pos, end);
            if (head == "#bundle")
            {
                pos += 8; // time tag: messages are delivered as they arrive
                while (pos + 4 <= end)
                {
                    int size = ReadInt(data, ref pos, end);
                    if (size < 0 || pos + size > end) throw new FormatException("uOSC: bad bundle element size");
                    Decode(data, pos, size, result);
                    pos += size;
                }
                return;
            }
            var values = new List<object>();
            if (pos < end)
            {
                string tags = ReadString(data, offset, ref pos, end);
                if (!tags.StartsWith(",")) throw new FormatException("uOSC: missing type tags");
                for (int t = 1; t < tags.Length; t++)
                {
                    switch (tags[t])
                    {
                        case 'i': values.Add(ReadInt(data, ref pos, end)); break;
                        case 'f': values.Add(BitConverter.Int32BitsToSingle(ReadInt(data, ref pos, end))); break;
                        case 's': values.Add(ReadString(data, offset, ref pos, end)); break;
                        case 'b':
                            int n = ReadInt(data, ref pos, end);
                            if (n < 0 || pos + n > end) throw new FormatException("uOSC: bad blob size");
                            var blob = new byte[n];
                            Buffer.BlockCopy(data, pos, blob, 0, n);
                            pos += (n + 3) & ~3;
                            values.Add(blob);
                            break;
                        default: throw new FormatException("uOSC: unsupported type tag '" + tags[t] + "'");
                    }
                }
            }
            result.Add(new Message(head, values.ToArray()));
        }

        static int ReadInt(byte[] data, ref int pos, int end)
        {
            if (pos + 4 > end) throw new FormatException("uOSC: packet too short");
            int v = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
            pos += 4;
            return v;
        }

        static string ReadString(byte[] data, int start, ref int pos, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, pos, end - pos);
            if (zero < 0) throw new FormatException("uOSC: unterminated string");
            var s = Encoding.UTF8.GetString(data, pos, zero - pos);
            pos = start + ((zero - start + 4) & ~3);
            return s;
        }
    }
}
