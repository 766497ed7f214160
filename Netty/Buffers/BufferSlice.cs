/*
 * Names a region of a byte array by offset and count, the unit handed to a channel as its receive
 * buffer.
 */
namespace Netty.Buffers
{
    public class BufferSlice
    {
        public BufferSlice(byte[] buffer, int offset, int count)
        {
            Buffer = buffer;
            Offset = offset;
            Count = count;
        }

        public byte[] Buffer { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }
}
