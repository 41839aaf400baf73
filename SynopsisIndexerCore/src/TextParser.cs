using System;
using System.Collections;
using Synopsis.Globals;

namespace Synopsis.IndexerCore {
    /// <summary>
    /// Splits UTF-8 text into words, lowercases them in place and sends hashed word and n-gram hits
    /// to the collector.
    /// </summary>
    public class TextParser : IDisposable {
        private HitCollect coll;
        private Hasher hasher;
        private HashUtils extensionHasher = new HashUtils();
        private const int maxWordLen = 20;
        private byte[] bytesPerChar; // number of bytes of each character of the current word
        
        private const int maxEmailAddressPerDoc = 1000;

        public TextParser(HitCollect collector) {
            this.coll = collector;
            this.hasher = new Hasher();
            this.bytesPerChar = new byte[TextParser.maxWordLen];
        }

        public void Dispose() {
            this.hasher = null;
        }

        /// <summary>
        /// Adds one hit to the document parsed last under the restrict id of its file's extension
        /// (".pdf"), made as SearchFilter.setFilterExtension makes it, so that an n-gram search
        /// with an extension filter finds the document.
        /// </summary>
        public void addExtensionHit(string ext) {
            if (ext.Length > 1) {
                byte[] id = new byte[5];
                extensionHasher.getHashId40(ext.ToLower(), id);
                id[0] |= 0x80;
                coll.addHit(id, 0, 0);
            }
        }

        /// <summary>
        /// Writes the char back as UTF-8 over the bytes it was read from, so the lowercase form
        /// must take as many bytes as the original.
        /// </summary>
        private void writeUtf8Char(byte[] text, int startPos, char achar) {
            int codepoint = achar;
            if (codepoint < 128) {
                text[startPos] = (byte)codepoint;
                return;
            }
            if (codepoint < 2048) {
                text[startPos] = (byte)(192 + (codepoint >> 6));
                text[startPos + 1] = (byte)(128 + (codepoint & 63));
                return;
            }
            if (codepoint < 65536) {
                text[startPos] = (byte)(224 + (codepoint >> 12));
                text[startPos + 1] = (byte)(128 + ((codepoint >> 6) & 63));
                text[startPos + 2] = (byte)(128 + (codepoint & 63));
                return;
            }
            if (codepoint <= 2097151) {
                text[startPos] = (byte)(240 + (codepoint >> 18));
                text[startPos + 1] = (byte)(128 + ((codepoint >> 12) & 63));
                text[startPos + 2] = (byte)(128 + ((codepoint >> 6) & 63));
                text[startPos + 3] = (byte)(128 + (codepoint & 63));
            }
            Logging.errMsg("Invalid codepoint encountered!" + codepoint, null);
        }

        ////parse text and write resulting hits to a file - special characters are ignored
        ////fancy - current file document is a fancy file or a real file so the bits must be set at the beginning 
        ////include subgrams?
        // length must take into account the 0 at the end of the text array
        // atPositions returns positions where an @ has been caught in the text (for real docs only)
        public bool parse(byte[] text, int startPos, int length, uint docId, bool isFancy, byte fancyPriority, bool includeSubGrams, bool isFileName, bool detectEmailAdr, out ArrayList atPositions) {
            // Top bit set plus the priority in bits 4-6; e.g. priority 5 gives 128 + 80 = 208.
            byte mask = (byte)(128 + (fancyPriority * 16));    //calc first byte mask in advance for speed reasons
            if (detectEmailAdr) {
                atPositions = new ArrayList();
            } else {
                atPositions = null;
            }
            try {
                // The last byte is never read as part of a word; callers must pass length
                // including a trailing terminator byte.
                int limit = startPos + length - 1; //compare faster than when using real limit => exit loop with trailing 0 char
                int curPos = startPos;
                int tmpPos, wordLen, charPos;
                byte bit1h, bit2h;
                int lastDot = int.MinValue;
                int wordID = 1;
                char charGot;
                byte[] docIdHash = new byte[5];
                coll.setDocId(docId);
                while (curPos < limit) {
                    //skip spaces at the beginning and remember a leading dot position
                    charGot = ' ';
                    tmpPos = curPos;
                    Globals.TextUtils.getNextUtf8Char(text, ref curPos, startPos + length, ref charGot);
                    if (charGot == '.') {
                        lastDot = tmpPos;
                    }
                    while (!Char.IsLetterOrDigit(charGot) && curPos <= limit) {
                        tmpPos = curPos;
                        Globals.TextUtils.getNextUtf8Char(text, ref curPos, startPos + length, ref charGot);
                    }
                    if (!Char.IsLetterOrDigit(charGot)) {
                        break;
                    }
                    // lowercase the first character
                    if (Char.IsUpper(charGot)) {
                        writeUtf8Char(text, tmpPos, Char.ToLower(charGot));
                    }
                    // calculate length bytes in advance => avoid jumping forth and back  
                    wordLen = 0;
                    // bytesPerChar holds each char's UTF-8 byte count, so subgram starts can be
                    // found later without decoding again.
                    bytesPerChar[wordLen] = (byte)(curPos - tmpPos);
                    wordLen++;
                    bool limitReached = false;
                    int curEnd = 0;
                    charPos = curPos;
                    Globals.TextUtils.getNextUtf8Char(text, ref curPos, startPos + length, ref charGot);
                    while (Char.IsLetterOrDigit(charGot) && curPos <= limit) {
                        //check that the max. wordLen is not exceeded!
                        if (!limitReached) {
                            if (wordLen < TextParser.maxWordLen) {
                                bytesPerChar[wordLen] = (byte)(curPos - charPos);
                                wordLen++;
                            } else {
                                // Past 20 chars the word is still read to its end, but only its
                                // first 20 chars are hashed.
                                limitReached = true;
                                curEnd = charPos;
                            }
                        }
                        if (Char.IsUpper(charGot)) {
                            writeUtf8Char(text, charPos, Char.ToLower(charGot));
                        }
                        charPos = curPos;
                        Globals.TextUtils.getNextUtf8Char(text, ref curPos, startPos + length, ref charGot);
                    }
                    if (detectEmailAdr && charGot == '@' && atPositions.Count < maxEmailAddressPerDoc) {
                        // charPos is the byte offset of the '@' that ends this word; at most 1000
                        // are kept per document.
                        atPositions.Add(charPos);
                    }
                    if (!isFancy) {
                        // Plain documents clamp the word id to 15 bits, so every word after 32767
                        // shares the value 0x7FFF.
                        if (wordID > Int16.MaxValue) {
                            bit1h = 127;
                            bit2h = 255;
                        } else {
                            bit1h = (byte)(wordID >> 8);
                            bit2h = (byte)(wordID & 255);
                        }
                    } else {
                        // Fancy documents have only 12 bits for the word id under the mask; ids of
                        // 4096 and up become 0xFFF.
                        if (wordID >= 4096) {
                            bit1h = (byte)(15 + mask);
                            bit2h = 255;
                        } else {
                            bit1h = (byte)((wordID >> 8) + mask);
                            bit2h = (byte)(wordID & 255);
                        }
                    }
                    if (charGot == '.') {
                        lastDot = curPos - 1;
                    }
                    int wordEnd;
                    if (limitReached) {
                        wordEnd = curEnd;
                    } else {
                        wordEnd = charPos;
                    }
                    int wordBytes = wordEnd - tmpPos;
                    hasher.getHashId40Ngrams(text, tmpPos, wordBytes, docIdHash, coll, bit1h, bit2h, true);
                    if (includeSubGrams) {
                        //skip length == 1 as it doesn't have subgrams
                        charPos = tmpPos;
                        // Hashes each suffix that starts at a later char, so a word of n chars
                        // adds n - 1 more n-gram passes.
                        for (int i = 0; i < wordLen - 1; i++) {
                            charPos += bytesPerChar[i];
                            hasher.getHashId40Ngrams(text, charPos, wordEnd - charPos, docIdHash, coll, bit1h, bit2h, false);
                        }
                    }
                    wordID++;
                }
                //handle file name end
                if (isFileName) {
                    // For file names the part after the last dot is also hashed as a whole,
                    // starting at the dot itself, with no word id.
                    if (lastDot >= 0) {
                        charGot = ' ';
                        int tmpFileNameStop = lastDot + 1;
                        int curFileNameStop = tmpFileNameStop;
                        Globals.TextUtils.getNextUtf8Char(text, ref tmpFileNameStop, startPos + length, ref charGot);
                        while (Char.IsLetterOrDigit(charGot) && tmpFileNameStop <= limit) {
                            curFileNameStop = tmpFileNameStop;
                            Globals.TextUtils.getNextUtf8Char(text, ref tmpFileNameStop, startPos + length, ref charGot);
                        }
                        if (curFileNameStop - lastDot > 1) {
                            hasher.getHashId40Ngrams(text, lastDot, curFileNameStop - lastDot, docIdHash, coll, 0, 0, false); //no ngrams!
                        }
                    }
                }
            } catch (Exception e) {
                Logging.errMsg("could not parse successfully", e);
                return false;
            }
            return true;
        }
    }
}
