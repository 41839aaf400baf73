/*
 * Computes a five-byte identifier for a text or a byte range. Bytes 0, 1, 3 and 4 take the CRC-32
 * register over the range, most significant byte first. Byte 2 mixes the last four input bytes (or
 * fewer) with a multiplier. The lookup table is built once in the constructor.
 */
using System;
using System.Text;

namespace Synopsis.Globals
{
    public class HashUtils
    {
        const uint hashmult = 2654435769;

        public void getHashId40(String text, byte[] res)
        {
            // The second argument makes the encoder throw on invalid input instead of replacing
            // it; no byte order mark is emitted.
            UTF8Encoding encoder = new UTF8Encoding(false, true);
            byte[] b = encoder.GetBytes(text);
            getHashId40(b, 0, b.Length, res);
        }

        /// <summary>
        /// res needs at least five bytes; byte 2 is written last, after the CRC bytes.
        /// </summary>
        public void getHashId40(byte[] buffer, int start, int len, byte[] res)
        {
            uint nLeft = 0xFFFFFFFF;
            for (int i = start; i < start + len; i++)
            {
                nLeft = (nLeft >> 8) ^ crc32Table[buffer[i] ^ (nLeft & 0xFF)];
            }
            res[0] = (byte)(nLeft >> 24);
            res[1] = (byte)((nLeft >> 16) & 0xFF);
            res[3] = (byte)((nLeft >> 8) & 0xFF);
            res[4] = (byte)(nLeft & 0xFF);

            if (len >= 4)
            {
                // Reads the last four bytes little-endian, e.g. trailing bytes 01,02,03,04 give
                // 0x04030201. Shorter ranges use all their bytes, and an empty range gives 0.
                nLeft = (uint)buffer[start + len - 1] << 24 | (uint)buffer[start + len - 2] << 16 | (uint)buffer[start + len - 3] << 8 | (uint)buffer[start + len - 4];
            }
            else if (len == 3)
            {
                nLeft = (uint)buffer[start + 2] << 16 | (uint)buffer[start + 1] << 8 | (uint)buffer[start];
            }
            else if (len == 2)
            {
                nLeft = (uint)buffer[start + 1] << 8 | (uint)buffer[start];
            }
            else if (len == 1)
            {
                nLeft = (uint)buffer[start];
            }
            else
            {
                nLeft = 0;
            }
            // Keeps the top eight bits of the 32-bit product, which wraps on overflow.
            res[2] = (byte)(nLeft * hashmult >> 24);
        }

        private uint[] crc32Table;
        /// <summary>
        /// Initializes the object
        /// </summary>
        public HashUtils()
        {
            // Builds the 256-entry table for this reversed polynomial, one entry per byte value
            // after eight shift steps.
            uint reversedPolynomial = 0xedb88320;
            crc32Table = new uint[256];

            for (uint i = 0; i < 256; i++)
            {
                uint curFill;
                uint curValue = i;

                for (curFill = 8; curFill > 0; curFill--)
                {
                    if ((curValue & 1) == 1)
                    {
                        curValue = (curValue >> 1) ^ reversedPolynomial;
                    }
                    else
                    {
                        curValue >>= 1;
                    }
                }
                crc32Table[i] = curValue;
            }
        }
    }
}
