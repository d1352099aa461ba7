/*
 * Computes bitwise CRCs of 32 and 16 bits over a byte array, feeding each byte's most significant
 * bit first, with no reflection and no final XOR; the two wrappers only fix the polynomial.
 */
using System;

namespace ISerialPorts
{
    public class CRC
    {
        public static uint CRC32(byte[] data, uint poly, uint firstCRC)
        {
            // The start value lets CRCs be chained: CRC32(b, poly, CRC32(a, poly, init)) equals
            // the CRC of a followed by b, and empty data returns firstCRC unchanged.
            uint ret = firstCRC;

            for (int i = 0; i < data.Length; i++)
            {
                // Each byte enters the top 8 bits, then eight shifts push bits out, and poly is
                // XORed in whenever the bit leaving was set.
                ret ^= (uint)(data[i] << 24);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((ret & 0x80000000) != 0)
                    {
                        ret = (ret << 1) ^ poly;
                    }
                    else
                    {
                        ret = ret << 1;
                    }
                }

            }
            return ret;
        }

        public static uint CRC32_Ethernet(byte[] data, uint firstCRC)
        {
            return CRC32(data, 0x04C11DB7, firstCRC);
        }

        public static UInt16 CRC16(byte[] data, UInt16 poly, UInt16 firstCRC)
        {
            UInt16 ret = firstCRC;
            for (int i = 0; i < data.Length; i++)
            {
                ret ^= (UInt16)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((ret & 0x8000) > 0)
                        ret = (UInt16)((ret << 1) ^ poly);
                    else
                        ret <<= 1;
                }
            }
            return ret;
        }

        public static UInt16 CRC16_CCITT(byte[] data, UInt16 firstCRC)
        {
            return CRC16(data, 0x1021, firstCRC);
        }
    }
}
