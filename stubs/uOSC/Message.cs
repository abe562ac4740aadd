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
    }

    /// <summary>An OSC bundle of messages; its time tag is "immediately".</summary>
    public class Bundle
    {
        internal readonly List<Message> elements = new List<Message>();

        public Bundle()
        {
        }

        public void Add(Message message)
        {
            elements.Add(message);
        }
    }
}
