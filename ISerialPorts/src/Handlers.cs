/*
 * Declares delegate signatures for events carrying a ConnectionResponse, a ByteBuffer, or a string
 * message.
 */
using ISerialPorts;

namespace ISerialPorts {
    public delegate void ConnectionEvent(object sender, ConnectionResponse r);
    public delegate void DataEvent(object sender, ByteBuffer b);
    public delegate void MessageEvent(object obj, string msg);
}
