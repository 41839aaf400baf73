/*
 * Computes CRC-32 style hashes over byte ranges and strings, giving 32-bit ids and 5-byte 40-bit
 * ids. Every hash uses the lookup table built once in the constructor. A 40-bit id keeps the CRC
 * in bytes 0, 1, 3 and 4 and fills byte 2 with the top byte of a multiplicative hash of up to four
 * final bytes. The n-gram method walks a word byte by byte, builds such an id for each prefix that
 * ends on a whole UTF-8 character, and hands it to a HitCollect. The hashing methods are
 * Synchronized, so calls on one instance never share the reused string buffer at the same time.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using Synopsis.Globals;

namespace Synopsis.IndexerCore {
    public class Hasher {
        private UTF8Encoding utf8Encoder = new UTF8Encoding();
        /// <summary>
        /// Multiplier whose 32-bit product with the final bytes gives byte 2 of each 40-bit id
        /// through its top 8 bits.
        /// </summary>
        private const uint hashmult = 0x9E3779B9;//golden ratio of 2^32
        private byte[] stringBuffer = null;
        /// <summary>
        /// File hashes cover at most this many leading bytes, so two files sharing their first
        /// 100000 bytes get the same id.
        /// </summary>
        private const int useBytesToGenerateFileHash = 100000;
        /// <summary>
        /// Lower bound for the first string buffer, so a run of slightly growing short strings does
        /// not reallocate each time.
        /// </summary>
        private const int minStringBufferSize = 256;

        /// <summary>
        /// One entry per byte value, used to advance the CRC register by a whole byte per step.
        /// </summary>
        private uint[] crc32Table;

        public Hasher() {
            // CRC-32 polynomial in bit-reversed form, matching the right-shifting update used in
            // every hash loop.
            const uint reflectedPoly = 0xedb88320;

            this.crc32Table = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint value = i;

                // Eight steps, one per bit: shift right, and XOR in the polynomial whenever the
                // bit shifted out was 1.
                for (uint j = 8; j > 0; j--) {
                    if ((value & 1) == 1) {
                        value = (value >> 1) ^ reflectedPoly;
                    } else {
                        value >>= 1;
                    }
                }
                this.crc32Table[i] = value;
            }
        }
        ////res is a 5 byte small byte array
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void getHashId40(byte[] buffer, int start, int len, byte[] res) {
            // Starts from all ones, and no final inversion is applied, so the value is the bitwise
            // complement of the usual CRC-32 of the same bytes.
            uint crc = 0xffffffff;
            for (int i = start; i < start + len; i++) {
                //with flowing index slows down
                crc = (crc >> 8) ^ this.crc32Table[(buffer[i] ^ crc) & 0xff];
            }
            // Byte 2 is left for the multiplicative hash, so the four CRC bytes go to positions 0,
            // 1, 3 and 4, highest byte first.
            res[0] = (byte)(crc >> 24);
            res[1] = (byte)((crc >> 16) & 0xff); 
            res[3] = (byte)((crc >> 8) & 0xff);
            res[4] = (byte)(crc & 0xff);
            // Up to the last four bytes are packed with the final byte highest; for len 2 with
            // bytes 0x61, 0x62 this gives 0x6261.
            if (len >= 4) {
                crc = (uint)buffer[start + len - 1] << 24
                    | (uint)buffer[start + len - 2] << 16
                    | (uint)buffer[start + len - 3] << 8
                    | (uint)buffer[start + len - 4];
            } else if (len == 3) {
                crc = (uint)buffer[start + 2] << 16
                    | (uint)buffer[start + 1] << 8
                    | (uint)buffer[start];
            } else if (len == 2) {
                crc = (uint)buffer[start + 1] << 8
                    | (uint)buffer[start];
            } else if (len == 1) {
                crc = (uint)buffer[start];
            } else {
                // An empty range gives 0 here, so byte 2 becomes 0 and the CRC bytes all stay
                // 0xff.
                crc = 0;
            }
            // Uint multiplication wraps modulo 2^32; for a value of 1 the product is 0x9E3779B9,
            // so byte 2 becomes 0x9E.
            res[2] = (byte)((crc * hashmult) >> 24); //multiplicative hash of the last bytes
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public uint getHashId32(byte[] buffer, int start, int len) {
            uint crc = 0xffffffff;
            for (int i = start; i < start + len; i++) {
                //with flowing index slows down
                crc = (crc >> 8) ^ this.crc32Table[(buffer[i] ^ crc) & 0xff];
            }
            // Returns the raw register, with no final inversion.
            return crc;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void getHashId32(byte[] buffer, int start, int len, byte[] res, int offsetRes) {
            uint crc = 0xffffffff;
            for (int i = start; i < start + len; i++) {
                //with flowing index slows down
                crc = (crc >> 8) ^ this.crc32Table[(buffer[i] ^ crc) & 0xff];
            }
            // Writes highest byte first, so res must have four bytes free from offsetRes.
            res[offsetRes] = (byte)(crc >> 24);
            res[offsetRes + 1] = (byte)((crc >> 16) & 0xff);
            res[offsetRes + 2] = (byte)((crc >> 8) & 0xff);
            res[offsetRes + 3] = (byte)(crc & 0xff);
        }

        /// <summary>
        /// The buffer must hold at least the smaller of fileLen and 100000 bytes.
        /// </summary>
        public uint getHashID32File(byte[] buffer, int fileLen) {
            return this.getHashId32(buffer, 0, Math.Min(fileLen, Hasher.useBytesToGenerateFileHash));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void getHashID32string(string content, byte[] res, int offsetRes) {
            // Lowercased before hashing, so the result does not depend on case nor on the culture.
            content = content.ToLowerInvariant();
            // The buffer only grows and is kept between calls, which is why this method holds the
            // instance lock.
            int numNeed = this.utf8Encoder.GetByteCount(content);
            if (this.stringBuffer == null) {
                this.stringBuffer = new byte[Math.Max(numNeed, Hasher.minStringBufferSize)];
            } else if (numNeed > this.stringBuffer.Length) {
                this.stringBuffer = new byte[numNeed];
            }
            // Only the bytes actually encoded are hashed, so leftover bytes from a longer earlier
            // string are ignored.
            numNeed = this.utf8Encoder.GetBytes(content, 0, content.Length, this.stringBuffer, 0);
            this.getHashId32(this.stringBuffer, 0, numNeed, res, offsetRes);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public uint getHashID32string(string content) {
            // Same steps as the overload above; lowercasing first makes "ABC" and "abc" give the
            // same id.
            content = content.ToLowerInvariant();
            int numNeed = this.utf8Encoder.GetByteCount(content);
            if (this.stringBuffer == null) {
                this.stringBuffer = new byte[Math.Max(numNeed, Hasher.minStringBufferSize)];
            } else if (numNeed > this.stringBuffer.Length) {
                this.stringBuffer = new byte[numNeed];
            }
            numNeed = this.utf8Encoder.GetBytes(content, 0, content.Length, this.stringBuffer, 0);
            return this.getHashId32(this.stringBuffer, 0, numNeed);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void getHashId40Ngrams(byte[] buffer, int start, int len, byte[] res, HitCollect coll, byte hit1, byte hit2, bool includeWordID) {
            // Updated once per byte, so after byte i the register holds the CRC of the prefix from
            // start to i, the same value getHashId40 would compute for it.
            uint crc = 0xffffffff;
            uint lastBytes;
            int prefixLen;
            bool midChar;
            // Counts the continuation bytes still due before the last one: 0 for a two-byte char,
            // 1 for three bytes, 2 for four. It lets the last continuation byte end the char.
            int useBytesPerChar = 0;
            for (int i = start; i < start + len; i++) {
                //put each hash into the history and also into the hitCollect
                crc = (crc >> 8) ^ this.crc32Table[(buffer[i] ^ crc) & 0xff];
                midChar = false;
                // UTF-8 continuation bytes set midChar so that no hash is emitted in the middle
                // of a multi-byte char.
                if (buffer[i] >= 128) {
                    //leading stuff
                    if (buffer[i] >= 192) { //110x xxxx
                        // A lead byte never ends a character, so no prefix is emitted here.
                        midChar = true;
                        useBytesPerChar = 0;
                        if (buffer[i] >= 224) {
                            useBytesPerChar = 1;
                        }
                        if (buffer[i] >= 240) {
                            useBytesPerChar = 2;
                        }
                    } else if (useBytesPerChar > 0) { //10xx xxxx
                        useBytesPerChar--;
                        midChar = true;
                    }
                }
                if (!midChar) {
                    // Prefix length in bytes, not characters.
                    prefixLen = i - start + 1;
                    //length 1 are always single letters, the rest always not!
                    if (prefixLen > 1 || prefixLen == len) {
                        //copy hash to final buffer
                        res[0] = (byte)(crc >> 24);
                        res[1] = (byte)((crc >> 16) & 0xff);
                        res[3] = (byte)((crc >> 8) & 0xff);
                        res[4] = (byte)(crc & 0xff);
                        //get bytes to form byte containing MSB from knuth mult for hashing
                        if (prefixLen >= 4) {
                            // Same final-bytes rule as getHashId40, so a prefix id matches
                            // getHashId40 over those bytes apart from the top flag bit.
                            lastBytes = (uint)buffer[start + prefixLen - 1] << 24
                                | (uint)buffer[start + prefixLen - 2] << 16
                                | (uint)buffer[start + prefixLen - 3] << 8
                                | (uint)buffer[start + prefixLen - 4];
                        } else if (prefixLen == 3) {
                            lastBytes = (uint)buffer[start + 2] << 16
                                | (uint)buffer[start + 1] << 8
                                | (uint)buffer[start];
                        } else if (prefixLen == 2) {
                            lastBytes = (uint)buffer[start + 1] << 8
                                | (uint)buffer[start];
                        } else if (prefixLen == 1) {
                            lastBytes = (uint)buffer[start];
                        } else {
                            lastBytes = 0;
                        }
                        res[2] = (byte)((lastBytes * hashmult) >> 24); //Golden Ratio
                        //do not store fractions of whole words in wordid ht (= less memory usage)
                        if (prefixLen > 1) {//n-Gram
                            // The high bit of byte 0 marks an n-gram id; n-gram hits carry 0, 0
                            // instead of hit1 and hit2. For "ab" the prefix "a" is skipped and
                            // "ab" is added both as n-gram and as word.
                            res[0] = (byte)(res[0] | 128);
                            //add n-gram hit
                            coll.addHit(res, 0, 0);
                        }
                        //the whole word gets the word id hit
                        if (prefixLen == len) {
                            if (includeWordID) {
                                // Clearing the flag gives the whole-word id, which differs from
                                // the n-gram id of the same bytes only in that bit.
                                res[0] = (byte)(res[0] & 127);//clear bit that n-Gram indic. flag
                                coll.addHit(res, hit1, hit2);
                            }
                        }

                    }
                }
            }
        }
    }
}
