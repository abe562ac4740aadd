// Stand-in for uOSC's Message and Bundle (OSC 1.0 message and bundle values).
using System.Collections.Generic;

namespace uOSC
{
    /// <summary>One OSC message: an address pattern and its arguments (int, float, string, byte[]).</summary>
    public struct Message
    {
        public string address;
        public object[] values;

        public Message(string address, params object[] values)
        {
            this.address = address;
            this.values = values ?? new object[0];
        }

        public override string ToString()
        {
            return address + " " + string.Join(", ", values ?? new object[0]);
        }
    }

    /// <summary>An OSC bundle of messages and nested bundles; its time tag is "immediately".</summary>
    public class Bundle
    {
        internal readonly List<object> elements = new List<object>();

        public Bundle()
        {
        }

        public void Add(Message message)
        {
            elements.Add(message);
        }

        public void Add(Bundle bundle)
        {
            elements.Add(bundle);
        }
    }
}
