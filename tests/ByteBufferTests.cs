/*
 * Checks the ISerialPorts helpers with xUnit facts: ByteBuffer's typed writes and reads, reads at
 * a location, zero-filled slicing and its Pack/Unpack framing with and without a key,
 * ThreadSafeBuffer.TakeRange, two CRC routines against the nine-digit check string, and XTEA's
 * padding and key-length rule. Each fact builds its own objects, so no state passes between them.
 */
using System.Linq;
using System.Text;
using ISerialPorts;
using Xunit;

namespace Tests
{
    public class ByteBufferTests
    {
        [Fact]
        public void TypedValuesComeBackThroughTheReadPointer()
        {
            ByteBuffer b = new ByteBuffer();
            b.Add(0xF0);
            b.AddInt16(-2);
            b.AddUInt32(0xDEADBEEF);
            b.AddInt64(-5000000000);
            b.AddFloat(1.5f);
            b.AddDouble(-2.25);
            b.AddBool(true);
            // The string is added with its terminating NUL, and GetString below returns "abc"
            // without it; the UInt16 read after it still gives 7, so the read pointer steps past
            // the NUL.
            b.AddString("abc\0");
            b.AddUInt16(7);

            Assert.Equal(0xF0, b.GetUInt8());
            Assert.Equal(-2, b.GetInt16());
            Assert.Equal(0xDEADBEEF, b.GetUInt32());
            Assert.Equal(-5000000000, b.GetInt64());
            Assert.Equal(1.5f, b.GetFloat());
            Assert.Equal(-2.25, b.GetDouble());
            Assert.True(b.GetBool());
            Assert.Equal("abc", b.GetString());
            Assert.Equal(7, b.GetUInt16());
        }

        [Fact]
        public void GetAtALocationLeavesTheReadPointer()
        {
            ByteBuffer b = new ByteBuffer(new byte[] { 1, 0, 5, 6 });
            Assert.False(b.GetBool(1));
            // Bytes 5 and 6 at index 2 read as 0x0605, low byte first; the final GetUInt8 still
            // returns the first byte, so neither read at a location moved the read pointer.
            Assert.Equal(0x0605, b.GetUInt16(2));
            Assert.Equal(1, b.GetUInt8());
        }

        [Fact]
        public void ToArrayPastTheEndIsZeroFilled()
        {
            ByteBuffer b = new ByteBuffer(new byte[] { 1, 2, 3, 4, 5 });
            // Starting at 3 with four wanted gives 4, 5 and then two zeros for the part past the
            // end, while starting exactly at Count gives an empty array, not zeros.
            Assert.Equal(new byte[] { 4, 5, 0, 0 }, b.ToArray(3, 4));
            Assert.Empty(b.ToArray(5, 2));
        }

        [Fact]
        public void PackedFrameUnpacksToThePayload()
        {
            ByteBuffer b = new ByteBuffer("hello world");
            b.Pack();
            Assert.True(b.Unpack());
            Assert.Equal("hello world", b.ToString());
        }

        [Fact]
        public void EncryptedFrameUnpacksWithTheKey()
        {
            const string key = "0123456789abcdef";
            ByteBuffer b = new ByteBuffer("hello world");
            b.Pack(key);
            // Past its first four bytes the packed frame is Base64 text, and decoding that text
            // must not show the plaintext.
            Assert.DoesNotContain("hello", Encoding.ASCII.GetString(System.Convert.FromBase64String(b.ToString(4, b.Count))));
            Assert.True(b.Unpack(key));
            // The eleven characters come back with five NULs, padded to sixteen, the next multiple
            // of the eight-byte cipher block, as in the XTEA fact below.
            Assert.Equal("hello world\0\0\0\0\0", b.ToString());
        }

        [Fact]
        public void ChangedFrameFailsToUnpackAndIsLeftAsItWas()
        {
            ByteBuffer b = new ByteBuffer("hello world");
            b.Pack();
            // Byte 10 becomes 'A', or 'B' if it already held 'A', so the frame changes whatever it
            // held; Unpack must then fail and leave the bytes as they were.
            b[10] = (byte)(b[10] == (byte)'A' ? 'B' : 'A');
            byte[] frame = b.ToArray();
            Assert.False(b.Unpack());
            Assert.Equal(frame, b.ToArray());
        }
    }

    public class ThreadSafeBufferTests
    {
        [Fact]
        public void TakeRangeTakesFromItsStart()
        {
            ThreadSafeBuffer b = new ThreadSafeBuffer();
            b.AddRange(new byte[] { 1, 2, 3, 4, 5 });
            // Two bytes from index 2 are removed and returned, and the remaining bytes close up in
            // order.
            Assert.Equal(new byte[] { 3, 4 }, b.TakeRange(2, 2));
            Assert.Equal(new byte[] { 1, 2, 5 }, b.ToArray());
        }
    }

    public class CrcTests
    {
        private static readonly byte[] check = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void CheckValues()
        {
            Assert.Equal(0x0376E6E7u, CRC.CRC32_Ethernet(check, 0xFFFFFFFF));
            Assert.Equal(0x29B1, CRC.CRC16_CCITT(check, 0xFFFF));
        }
    }

    public class XteaTests
    {
        [Fact]
        public void DecryptOfEncryptGivesThePaddedInput()
        {
            XTEA x = new XTEA("0123456789abcdef");
            byte[] plain = Enumerable.Range(1, 13).Select(i => (byte)i).ToArray();
            byte[] cipher = x.Encrypt(plain);
            Assert.Equal(16, cipher.Length);
            Assert.NotEqual(plain.Concat(new byte[3]), cipher);
            Assert.Equal(plain.Concat(new byte[3]), x.Decrypt(cipher));
        }

        [Fact]
        public void AKeyThatIsNotSixteenLongIsRefused()
        {
            Assert.Throws<System.ArgumentException>(() => new XTEA("0123456789"));
            Assert.Throws<System.ArgumentException>(() => new XTEA("0123456789abcdef").importKey(new byte[8]));
        }
    }
}
