/*
 * Implements a byte list with a read cursor, used to build and parse binary messages. The Add
 * methods append values in BitConverter's machine byte order, and the matching Get methods read
 * them back, either at the cursor (advancing it) or at a given index (leaving it alone). Pack
 * turns the contents into a framed message: an optional XTEA-encrypted payload behind a CRC32,
 * base64 encoded, behind a four-byte preamble that marks whether it was encrypted. Unpack reverses
 * this in place and restores the original bytes on any failure. Each typed getter copies the whole
 * list to an array first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ISerialPorts
{
    public class ByteBuffer : List<byte>
    {
        /// <summary>
        /// Rejects any location at or past Count, so an empty buffer rejects even 0.
        /// </summary>
        public bool SetPointer(int location)
        {
            if (location < this.Count)
            {
                this.ptr = location;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void RewindPointer()
        {
            this.ptr = 0;
        }

        /// <summary>
        /// Read cursor for the unindexed Get methods. It is reset by Clear, RewindPointer and
        /// GetString reaching the end, but not by Add calls or RemoveRange.
        /// </summary>
        protected int ptr = 0;
        public ByteBuffer() { }

        public ByteBuffer(byte[] b)
        {
            base.AddRange(b);
        }

        public ByteBuffer(string s)
        {
            // ASCII encoding turns characters outside 0–127 into '?' bytes.
            base.AddRange(Encoding.ASCII.GetBytes(s));
        }

        public override string ToString()
        {
            return Encoding.ASCII.GetString(base.ToArray());
        }

        public string ToString(int start, int len)
        {
            string s = "";

            if (start < this.Count)
            {
                s = Encoding.ASCII.GetString(base.ToArray());
                // Clamps the length to the bytes that remain: with Count 10, start 6 and len 8,
                // llen is 4 and four characters are returned. A start at or past Count returns "".
                int llen = ((start + len) < this.Count) ? len : (this.Count - start);
                s = s.Substring(start, llen);
            }

            return s;
        }

        /// <summary>
        /// Decodes the buffer's ASCII text as base64 and replaces the contents with the result;
        /// invalid text leaves the buffer unchanged and returns false.
        /// </summary>
        public bool FromB64()
        {
            try
            {
                byte[] b = Convert.FromBase64String(this.ToString());
                this.Clear();
                base.AddRange(b);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This hides List.Clear rather than overriding it, so a call made through a
        /// List&lt;byte&gt; reference clears the bytes but leaves ptr where it was.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            this.ptr = 0;
        }

        public void AddRange(byte[] src, int srcOffset, int count)
        {
            List<byte> Temp = new List<byte>(src);
            // GetRange throws ArgumentException when srcOffset plus count runs past the end of
            // src.
            base.AddRange(Temp.GetRange(srcOffset, count));
        }

        public void AddUInt16(UInt16 value)
        {
            // Like the other numeric Add methods, appends the value's full width in BitConverter's
            // machine byte order, which the matching Get methods read back in the same order.
            byte[] bytes = System.BitConverter.GetBytes(value);

            base.AddRange(bytes);
        }

        public void AddInt16(Int16 value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);

            base.AddRange(bytes);
        }

        public void AddUInt32(UInt32 value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            base.AddRange(bytes);
        }

        public void AddInt32(Int32 value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            base.AddRange(bytes);
        }

        public void AddUInt64(UInt64 value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            base.AddRange(bytes);
        }

        public void AddInt64(Int64 value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            base.AddRange(bytes);
        }

        public void AddFloat(float value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            base.AddRange(bytes);
        }

        public void AddDouble(double value)
        {
            byte[] bytes = System.BitConverter.GetBytes(value);
            base.AddRange(bytes);
        }

        public void AddBool(bool value)
        {
            // Appends a single byte: 1 for true, 0 for false.
            byte[] bytes = System.BitConverter.GetBytes(value);
            base.AddRange(bytes);
        }

        public void AddString(string value)
        {
            // No terminator is appended, so a later GetString on this data reads on into the bytes
            // that follow, up to the next NUL or the end.
            base.AddRange(Encoding.ASCII.GetBytes(value));
        }

        public void AddByteBuffer(ByteBuffer buffer)
        {
            // Appends every byte of the other buffer, whatever its read cursor points at.
            base.AddRange(buffer.ToArray());
        }

        public byte[] ToArray(int start, int length)
        {
            byte[] arr = new byte[0];
            int llen = 0;

            // A start at or past Count yields an empty array.
            if (!(start < this.Count))
                return arr;

            if ((start + length) > this.Count)
                llen = this.Count - start;
            else
                llen = length;

            byte[] src = base.ToArray();
            arr = new byte[length];
            Buffer.BlockCopy(src, start, arr, 0, llen);
            return arr;
        }

        public byte GetUInt8()
        {
            // Throws ArgumentOutOfRangeException from the List indexer once ptr reaches Count.
            return this[ptr++];
        }

        public SByte GetInt8()
        {
            return (sbyte)this[ptr++];
        }

        public Int16 GetInt16()
        {
            // Throws if fewer than two bytes remain from ptr. The cursor only advances after a
            // successful read, so a failed read can be retried.
            Int16 val = System.BitConverter.ToInt16(base.ToArray(), ptr);
            ptr += 2;
            return val;
        }

        public UInt16 GetUInt16()
        {
            UInt16 val = System.BitConverter.ToUInt16(base.ToArray(), ptr);
            ptr += 2;
            return val;
        }

        public Int32 GetInt32()
        {
            Int32 val = System.BitConverter.ToInt32(base.ToArray(), ptr);
            ptr += 4;
            return val;
        }

        public UInt32 GetUInt32()
        {
            UInt32 val = System.BitConverter.ToUInt32(base.ToArray(), ptr);
            ptr += 4;
            return val;
        }

        public Int64 GetInt64()
        {
            Int64 val = System.BitConverter.ToInt64(base.ToArray(), ptr);
            ptr += 8;
            return val;
        }

        public UInt64 GetUInt64()
        {
            UInt64 val = System.BitConverter.ToUInt64(base.ToArray(), ptr);
            ptr += 8;
            return val;
        }

        public float GetFloat()
        {
            float val = System.BitConverter.ToSingle(base.ToArray(), ptr);
            ptr += 4;
            return val;
        }

        public double GetDouble()
        {
            double val = System.BitConverter.ToDouble(base.ToArray(), ptr);
            ptr += 8;
            return val;
        }

        public bool GetBool()
        {
            try
            {
                // Any nonzero byte reads as true. An index past the end is caught and returns
                // false without moving ptr, so false does not tell a zero byte from a missing one.
                bool val = Convert.ToBoolean(this[ptr]);
                ptr++;
                return val;
            }
            catch
            {
                return false;
            }
        }

        public string GetString()
        {
            int tempPtr = ptr;
            byte nextByte = 0;

            do
            {
                // Reads one byte before the loop condition is tested, so calling this on an empty
                // buffer or with ptr at Count throws.
                nextByte = this[tempPtr];
                tempPtr++;
            } while ((nextByte != '\0') && (tempPtr < this.Count));


            // Takes the bytes up to and including the NUL. For "AB\0C" with ptr 0 this is "AB\0",
            // and ptr moves to 3.
            List<byte> range = this.GetRange(ptr, tempPtr - ptr);

            ptr = tempPtr;

            if (ptr >= this.Count)
            {
                // When the read reaches the end, the cursor wraps to 0: reading "C" in the example
                // above sets ptr to 4, which equals Count, so it resets.
                ptr = 0;
            }

            // Trim removes the terminator and any NULs at either end of the text.
            return Encoding.ASCII.GetString(range.ToArray()).Trim('\0');
        }

        public Int16 GetInt16(int location)
        {
            // Like every overload that takes a location, this reads at an absolute index and
            // leaves ptr unchanged.
            Int16 val = System.BitConverter.ToInt16(base.ToArray(), location);
            return val;
        }

        public UInt16 GetUInt16(int location)
        {
            UInt16 val = System.BitConverter.ToUInt16(base.ToArray(), location);
            return val;
        }

        public Int32 GetInt32(int location)
        {
            Int32 val = System.BitConverter.ToInt32(base.ToArray(), location);
            return val;
        }

        public UInt32 GetUInt32(int location)
        {
            UInt32 val = System.BitConverter.ToUInt32(base.ToArray(), location);
            return val;
        }

        public Int64 GetInt64(int location)
        {
            Int64 val = System.BitConverter.ToInt64(base.ToArray(), location);
            return val;
        }

        public UInt64 GetUInt64(int location)
        {
            UInt64 val = System.BitConverter.ToUInt64(base.ToArray(), location);
            return val;
        }

        public float GetFloat(int location)
        {
            float val = System.BitConverter.ToSingle(base.ToArray(), location);
            return val;
        }

        public double GetDouble(int location)
        {
            double val = System.BitConverter.ToDouble(base.ToArray(), location);
            return val;
        }

        public bool GetBool(int location)
        {
            try
            {
                bool val = Convert.ToBoolean(this[location]);
                return val;
            }
            catch
            {
                return false;
            }
        }

        private static readonly UInt32 preamble_e = 0x3A407E23;
        /// <summary>
        /// Holds the bitwise complement of preamble_e. Pack writes one of the two values first to
        /// mark the frame as plain or encrypted.
        /// </summary>
        private static readonly UInt32 preamble_u = (preamble_e ^ 0xFFFFFFFF);

        /// <summary>
        /// Packs a Byte Buffer into a stream in an unencrypted format
        /// </summary>
        public void Pack()
        {
            Pack((XTEA)null);
        }

        /// <summary>
        /// Packs a Byte Buffer into a stream in an unencrypted format
        /// </summary>
        /// <param name="c">Append a command byte to the packed byte buffer</param>
        public void Pack(byte c)
        {
            Pack((XTEA)null);
            // The command byte goes after the packed text, outside the CRC and the base64.
            Add(c);
        }

        /// <summary>
        /// Packs a Byte Buffer into a stream encrypted with XTEA.
        /// </summary>
        /// <param name="key">16 character "Key" used to create the XTEA object</param>
        public void Pack(string key)
        {
            XTEA enc = null;

            if (key != null)
            {
                // The length check throws before the buffer is touched, and a null key packs
                // without encryption.
                if (key.Length != 16)
                    throw new ArgumentException("XTEA Key needs to be 16 bytes long exactly");

                enc = new XTEA(key);
            }

            this.Pack(enc);
        }

        /// <summary>
        /// Packs a Byte Buffer into a stream, encrypted when an XTEA object is given; the preamble
        /// marks which.
        /// </summary>
        /// <param name="enc">A fully initialized XTEA object.</param>
        public void Pack(XTEA enc)
        {
            // The payload is encrypted first, so the CRC covers what Unpack checks before it decrypts.
            byte[] buff = (enc == null) ? base.ToArray() : enc.Encrypt(base.ToArray());
            // Unpack uses the same seed, so the two CRCs agree.
            UInt32 crc = CRC.CRC32_Ethernet(buff, 0xFFFFFFFF);

            // turn it into a b64 string before sending
            this.Clear();

            // Add crc and contents
            this.AddInt32((Int32)crc);
            // At this point the contents are [CRC, 4 bytes][payload]. A 5-byte payload becomes 9
            // bytes, which encode to 12 base64 characters, giving 16 bytes in total once the
            // preamble is added.
            base.AddRange(buff);

            buff = base.ToArray();
            string b64string = Convert.ToBase64String(buff);
            this.Clear();

            // preamble
            this.AddUInt32((enc == null) ? preamble_u : preamble_e);
            this.AddString(b64string);
        }

        /// <summary>
        /// Unpack an Unencrypted Byte Buffer stream into an unencrypted format
        /// </summary>
        /// <returns>True if successful</returns>
        public Boolean Unpack()
        {
            return Unpack((XTEA)null);
        }

        /// <summary>
        /// Unpack an encrypted Byte Buffer stream into an unencrypted format
        /// </summary>
        /// <param name="key">16 character shared secret key to unencrypt the buffer contents</param>
        /// <returns>True if successful unpacking of buffer</returns>
        public Boolean Unpack(string key)
        {
            XTEA enc = null;

            if (key != null)
            {
                if (key.Length != 16)
                    throw new ArgumentException("XTEA Key needs to be 16 bytes long exactly");

                enc = new XTEA(key);
            }

            return this.Unpack(enc);
        }

        /// <summary>
        /// Unpacks a Byte Buffer stream that was encrypted with the XTEA object.
        /// </summary>
        /// <param name="enc">A fully initialized XTEA object.</param>
        /// <returns>True of successful at unpacking the stream in order to extract the buffer contents</returns>
        public Boolean Unpack(XTEA enc)
        {
            byte[] temp = this.ToArray();

            try
            {
                // A buffer shorter than 9 bytes is rejected, with its contents unchanged.
                if (this.Count < 9) // preamble + crc
                    return false;

                // check the preamble (check for if encrypted or not)
                UInt32 preamble = this.GetUInt32(0);

                // Taken before the check below, so it is set even when the first four bytes are
                // not a known preamble; that low byte later decides whether to decrypt.
                byte p = (byte)preamble;

                // removes any packaging that is an issue for b64 conversion
                if ((preamble == preamble_u) || (preamble == preamble_e))
                {
                    // Only a known preamble is stripped. Otherwise the whole buffer, including
                    // those four bytes, is decoded as base64.
                    this.RemoveRange(0, 4);
                }

                string ss = this.ToString();
                // Invalid base64 throws here, and the catch restores the saved bytes.
                byte[] b = Convert.FromBase64String(ss);
                this.Clear();
                this.AddRange(b);

                // Convert the data in the buffer from b64 to binary
                UInt32 crcin = this.GetUInt32(0);
                this.RemoveRange(0, 4);
                // The CRC covers the bytes after the CRC field, which are the ciphertext when the
                // frame is encrypted, matching Pack.
                UInt32 crc = CRC.CRC32_Ethernet(this.ToArray(), 0xFFFFFFFF);
                if (crcin == crc)
                {
                    if (p == '#')
                    {
                        // If enc is null, this throws, and the catch restores the original frame
                        // and returns false.
                        b = enc.Decrypt(this.ToArray());
                        this.Clear();
                        this.AddRange(b);
                    }
                }
                else
                {
                    this.Clear();
                    // The snapshot taken on entry restores the frame exactly as it was, so the
                    // caller can retry with other settings.
                    this.AddRange(temp);
                    return false;
                }
            }
            catch
            {
                this.Clear();
                this.AddRange(temp);
                return false;
            }
            // On success the buffer holds only the payload, and ptr is 0 because Clear ran.
            return true;
        }
    };
}
