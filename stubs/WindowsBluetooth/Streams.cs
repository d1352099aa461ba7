// Stand-in for Windows.Foundation, Windows.Storage.Streams and the IBuffer.ToArray() extension of
// System.Runtime.InteropServices.WindowsRuntime (only on Windows): the members the BLE files call.
using System.Collections.Generic;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] data;

        internal Buffer(byte[] data)
        {
            this.data = data;
        }

        public uint Length => (uint)data.Length;
    }

    public sealed class DataWriter
    {
        private readonly List<byte> bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            Buffer buffer = new Buffer(bytes.ToArray());
            bytes.Clear();
            return buffer;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            // Works only on this stub's Buffer and throws InvalidCastException for any other
            // IBuffer, unlike the real extension.
            return (byte[])((global::Windows.Storage.Streams.Buffer)source).data.Clone();
        }
    }
}
