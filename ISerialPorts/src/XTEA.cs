/*
 * Encrypts and decrypts byte data in 8-byte blocks with XTEA under a 128-bit key. A key is
 * imported as 16 bytes packed big-endian into four words. Encrypt zero-pads the input to a
 * multiple of 8, splits it into 32-bit words, runs each word pair through the rounds and rejoins
 * the words. Decrypt runs the same path backwards but leaves any padding in place.
 */
using System;
using System.Text;

namespace ISerialPorts
{
    public class XTEA
    {
        /// <summary>
        /// Both block methods read this count, so a change applies to encryption and decryption
        /// alike and round-trips stay intact.
        /// </summary>
        private uint rounds = 32;
        private uint[] key = new uint[4];

        public XTEA(string pKey)
        {
            importKey(pKey);
        }

        public void importKey(string newkey)
        {
            try
            {
                // The length is checked in characters; ASCII encoding gives one byte per
                // character, so 16 characters yield the 16 key bytes.
                if (newkey.Length == 16)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(newkey);
                    for (int i = 0; i < key.Length; i++)
                    {
                        // Bytes are packed big-endian: key bytes 0x11 0x22 0x33 0x44 give key[0] =
                        // 0x11223344.
                        key[i] = (((uint)(bytes[i * 4]) << 24));
                        key[i] += (((uint)(bytes[i * 4 + 1])) << 16);
                        key[i] += (((uint)(bytes[i * 4 + 2])) << 8);
                        key[i] += ((uint)(bytes[i * 4 + 3]));
                    }
                }
                else throw new ArgumentOutOfRangeException();
            }
            catch (ArgumentOutOfRangeException)
            {
                //key length error
                throw new ArgumentException("XTEA Key needs to be 16 bytes long exactly");
            }
        }

        public void importKey(byte[] newkey)
        {
            try
            {
                if (newkey.Length == 16)
                {
                    for (int i = 0; i < key.Length; i++)
                    {
                        key[i] = (((uint)(newkey[i * 4]) << 24));
                        key[i] += (((uint)(newkey[i * 4 + 1])) << 16);
                        key[i] += (((uint)(newkey[i * 4 + 2])) << 8);
                        key[i] += ((uint)(newkey[i * 4 + 3]));
                    }
                }
                else throw new ArgumentOutOfRangeException();
            }
            catch (ArgumentOutOfRangeException)
            {
                //key length error
                throw new ArgumentException("XTEA Key needs to be 16 bytes long exactly");
            }
        }

        public byte[] Encrypt(byte[] byteArray)
        {
            // Array.Resize makes a new array, so padding changes only this local reference and
            // leaves the caller's array untouched; e.g. 13 bytes grow to 16, while 16 stay 16 and
            // 0 stay 0, giving an empty result.
            padData(ref byteArray);
            uint[] uintArray = toUintArray(byteArray);

            for (int x = 0; x < uintArray.Length; x += 2)
                encryptBlock(ref uintArray[x], ref uintArray[x + 1], key);

            byte[] ret = toByteArray(uintArray);
            return ret;
        }

        public byte[] Encrypt(string str)
        {
            byte[] byteArray = Encoding.ASCII.GetBytes(str);
            padData(ref byteArray);
            uint[] uintArray = toUintArray(byteArray);

            for (int x = 0; x < uintArray.Length; x += 2)
                encryptBlock(ref uintArray[x], ref uintArray[x + 1], key);

            byte[] ret = toByteArray(uintArray);

            return ret;
        }

        public byte[] Decrypt(byte[] byteArray)
        {
            // The input length should be a multiple of 8, as Encrypt produces; the output keeps
            // any zero padding, which the caller must trim.
            uint[] uintArray = toUintArray(byteArray);

            for (int x = 0; x < uintArray.Length; x += 2)
                decryptBlock(ref uintArray[x], ref uintArray[x + 1], key);

            byte[] ret = toByteArray(uintArray);
            return ret;
        }

        private uint[] toUintArray(byte[] byteArray)
        {
            // Any trailing bytes beyond a multiple of 4 are dropped.
            uint[] uintArray = new uint[byteArray.Length / 4];

            // BitConverter uses the machine's byte order, while toByteArray writes the least
            // significant byte first, so the two are inverses on little-endian hosts.
            for (int i = 0; i < uintArray.Length; i++)
                uintArray[i] = BitConverter.ToUInt32(byteArray, i * 4);

            return uintArray;
        }

        private byte[] toByteArray(uint[] uintArray)
        {
            byte[] byteArray = new byte[uintArray.Length * 4];

            for (int i = 0; i < uintArray.Length; i++)
            {
                byteArray[i * 4 + 3] = (byte)(uintArray[i] >> 24);
                byteArray[i * 4 + 2] = (byte)((uintArray[i] >> 16) & 0xff);
                byteArray[i * 4 + 1] = (byte)((uintArray[i] >> 8) & 0xff);
                byteArray[i * 4] = (byte)(uintArray[i] & 0xff);
            }
            return byteArray;
        }

        private void padData(ref byte[] byteArray)
        {
            int pad = byteArray.Length % 8;
            if (pad > 0)
                Array.Resize(ref byteArray, byteArray.Length + (8 - pad));
        }

        private void encryptBlock(ref uint vx, ref uint vy, uint[] key)
        {

            uint v0 = vx;
            uint v1 = vy;
            uint sum = 0;
            uint delta = 0x9E3779B9;

            for (int i = 0; i < rounds /*64 cycles*/; i++)
            {
                // The key word is picked by the low two bits of sum here, and by bits 11 and 12
                // after sum advances.
                v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
                sum += delta;
                v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
            }
            vx = v0;
            vy = v1;
        }

        private void decryptBlock(ref uint vx, ref uint vy, uint[] key)
        {
            uint v0 = vx;
            uint v1 = vy;
            uint delta = 0x9E3779B9;
            // sum starts where encryption ended, delta times rounds wrapping modulo 2^32, and the
            // steps undo encryption's steps in reverse order.
            uint sum = delta * rounds;

            for (uint i = 0; i < rounds; i++)
            {
                v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
                sum -= delta;
                v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
            }
            vx = v0;
            vy = v1;
        }
    }
}
