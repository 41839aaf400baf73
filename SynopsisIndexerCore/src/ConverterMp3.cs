using System;
using System.Text;
using Synopsis.Globals;
using Synopsis.IndexerCore;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Writes text from ID3v2 frames and the ID3v1 trailer as UTF-8. Each field ends with a CR, and
    /// the caller's buffer is never grown.
    /// </summary>
    public class ConverterMp3
    {
        int         codepointCR        =        (char) 13;
        
        /// <summary>
        /// Standard Constructor
        /// </summary>
        public  ConverterMp3 ()
        {
            
        }
        
        /// <summary>
        /// Process all tags in an mp3
        /// </summary>
        /// <param name="content">content of the mp3 file to convert</param>
        /// <returns>amount of bytes written to text</returns>
        public int       process    (byte[]    content,
            int                     len, 
            byte []                 text // result is ISO8859/ASCII    
        )
        { 
            // Write offset shared by both tag passes, so the v1 text is appended after the v2
            // text.
            int             posText      =    0; // next position to write to text array
            
            try
            {               
                // The bool result is ignored. A file with no v2 tag still goes on to the v1 pass.
                extractID3v2Mem (content, 0, len, ref text, ref posText);
            }
            catch (Exception excp)
            {
                Logging.errMsg ("conversion mp3 not successful", excp);
                return 0;
            }

            // leave if buffer is full
            if ((posText + 4) >= text.Length)
                return  posText;

            // this is optional, most music does not contain id3v1
            try
            {
                extractID3v1Mem (content, 0, len, ref text, ref posText);
            }
            catch (Exception excp)
            {
                Logging.errMsg ("conversion mp3 v1 not successful", excp);
                // A failed v1 pass throws away v2 text that was already written, since it returns
                // 0 rather than posText.
                return 0;
            }                        

            return  posText;
        }
        
        /// <summary>
        /// extracts id3 v2 information from a buffer
        /// </summary>
        /// <param name="content">buffer that contains an id3v2 tag</param>
        /// <param name="start">start of the id3v2 tag</param>
        /// <param name="length">length of the id3v2 tag</param>
        /// <param name="text">Text representation stream</param>
        /// <param name="posText">cur pos in text stream to write to</param>
        /// <returns>false on error</returns>
        private bool    extractID3v2Mem         (byte[]    content, 
            int                 start, 
            int                 length,
            ref byte []          text,  // result is ISO8859/ASCII
            ref int             posText       // next position to write to text array)
        )
        {
            // Scans for the first ID3v2 header in the buffer and then walks its frames. Only
            // frames with encoding byte 0 (ISO-8859-1) are written out.
            int                posInFile;
           
            try
            {
                // search for id3v2 tag in file data
                posInFile                   =   start;
                bool                    foundTag            =   false;
                // The header is 10 bytes long, so the scan stops 10 bytes before the end to keep
                // the index reads inside the range.
                while (    (posInFile < (start + length - 10))
                        && (!foundTag)
                    ) 
                {
                    // prefix is ID3 (for v2) AND
                    // byte right after prefix not 0xff
                    // byte size identification bytes match
                    if (            
                           (content[posInFile]       ==  0x49) // "I" of id3v2 
                        && (content[posInFile + 1]   ==  0x44) // "D"
                        && (content[posInFile + 2]   ==  0x33) // v2
                        && (content[posInFile + 3]   != 0xff) // because of comparison re 0xff
                        && (content[posInFile + 4]   != 0xff) // 
                        && (content[posInFile + 6]   <  0x80) // 7bit res, size identifier
                        && (content[posInFile + 7]   <  0x80) // 
                        && (content[posInFile + 8]   <  0x80) // 
                        && (content[posInFile + 9]   <  0x80) // 
                    ) 
                    {
                        foundTag        =       true;
                    }
                    else
                        posInFile++;
                }
                
                // no tag found
                if (!foundTag)
                    return      false;
                
                // calculate size of the id3 v2 tag
                int     startPos        =   posInFile;
                // The size is a syncsafe integer with 7 bits per byte. For example, bytes 00 00 02
                // 01 give 2*128 + 1 = 257.
                int     tagsize         =                      (content[posInFile +  6] << 21);
                tagsize                 +=                     (content[posInFile +  7] << 14);
                tagsize                 +=                     (content[posInFile +  8] << 7);
                tagsize                 +=                     (content[posInFile +  9]);
                // The size leaves out the 10-byte header, so that is added back. A tag reaching
                // the end of the buffer is rejected.
                int     endPos          =           startPos + 10 + tagsize;
                // Frame sizes are syncsafe from ID3v2.4 on; earlier versions use all 8 bits of each
                // byte.
                int     sizeBits        =           (content[startPos + 3] < 4) ? 8 : 7;

                // id3 v2 tag is invalid or too long
                if (endPos >= start + length)
                    return      false;
                
                posInFile               +=                  10;
                
                // we start in the array of content bytes
                // pot. tag should be at position posInFile on, and fits within size 
                //  indicated in size comment
                int     curTagSize;
                bool    res;
                // Each frame needs a 10-byte header plus an encoding byte, so at least 11 bytes
                // must be left.
                while  (posInFile + 11 < endPos)
                {
                    // Frame IDs use only A–Z and 0–9. Anything else is taken as padding or the end
                    // of the frames, and the walk ends without an error.
                    if      (         (isValidTag (content[posInFile]     )) && 
                                      (isValidTag (content[posInFile + 1] )) &&
                                      (isValidTag (content[posInFile + 2] )) &&
                                      (isValidTag (content[posInFile + 3] ))
                            )
                    {
                        // A frame size byte with bit 7 set is not syncsafe in ID3v2.4, and a size
                        // of 2 GB or more fits no tag. Parsing stops there but keeps the text found
                        // so far.
                        if      ((     (content[posInFile  + 4] > 0x7f) ) ||
                                 (     (sizeBits == 7) && (content[posInFile  + 5] > 0x7f) ) ||
                                 (     (sizeBits == 7) && (content[posInFile  + 6] > 0x7f) ) ||
                                 (     (sizeBits == 7) && (content[posInFile  + 7] > 0x7f) )
                                 )
                        {                               
                            return      true;
                        }

						// tag size, size is the size after the header, after the flag in the mp3 std; 
						// We add the first flag that shows the type of encoding as it is always
						// available. Reasoning: At minimum we need ISO8959 semantic which does not
						// waste a single byte or evaluation cycle
                        curTagSize              =          (content[posInFile + 4] << (3 * sizeBits));
                        curTagSize              +=         (content[posInFile + 5] << (2 * sizeBits));
                        curTagSize              +=         (content[posInFile + 6] << sizeBits);
                        curTagSize              +=         (content[posInFile + 7]);

                        // A frame that does not fit inside the tag ends the walk, so nothing is
                        // read past endPos.
                        if (curTagSize > endPos - posInFile - 10)
                        {
                            return  true;
                        }

                        // we will ignore all tags greater than 3 or with empty size as we can't understand them anyway
                        // we also ignore id3v1 which sometimes side by side with id3v2 (always at end of file 
                        // would screw up our offsets)
                        if (    (content[posInFile + 10] <= 3) &&
                                (curTagSize >  1) // does never happen, but could screw up index size
                            )
                        { 
                            // Encodings 1–3 are let through this check but write nothing. Only
                            // case 0 produces text.
                            res             =       true;
                            switch (content[posInFile + 10])
                            {
                                case 0x00: // iso8859 encoded text
                                    // The text starts after the encoding byte, which is why one is
                                    // taken off the length.
                                    res     =       parseText (content,     posInFile + 11,  curTagSize - 1, text, ref posText, System.Text.Encoding.ASCII, false);
                                    break;
                            }
                            
                            // false means the output buffer is full. Returning true stops here but
                            // keeps what was already written.
                            if (!res)
                                return  true;                                                          
                        }

                        // Steps past the 10-byte frame header and the payload, for every frame
                        // that was read or skipped.
                        posInFile           +=                          10 + curTagSize;
                    }
                    else
                    {
                        return true;
                    }
                }

                return  true;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("could not extract idv2 tag", excp);
                return  false;
            }
        }

        /// <summary>
        /// Is the character part of a valid tag, we need this to minimize risks 
        /// </summary>
        /// <param name="x">char to test</param>
        /// <returns>true if part of valid tag</returns>
        private static bool   isValidTag      (byte x)
        {
            // Only ASCII upper-case letters and digits count, which is the ID3v2 frame-ID
            // alphabet.
            return (    ((x>=(byte)'A') && (x<=(byte)'Z'))||
                        ((x>=(byte)'0') && (x<=(byte)'9'))
                     );
        }
        

        /// <summary>
        /// Parses text from id3 tags
        /// </summary>
        /// <param name="source">Source buffer of text to add</param>
        /// <param name="start">starting position in buffer</param>
        /// <param name="len">length of characters to extract</param>
        /// <param name="dest">destination buffer for chracters to write to</param>
        /// <param name="destPos">destination position for the next character</param>
        /// <returns>false, in case of an error</returns>
        private bool    parseText       (   byte [] source, 
                                            int start, 
                                            int len,
                                            byte []      dest,
                                            ref int     destPos,
                                            System.Text.Encoding   encoding,
                                            bool        breakOnZero     /* in case of utf 16, zeroes can be valid LIs*/
                                        )
        {
            // this conversion only supports iso9959/ascii
            if (encoding == System.Text.Encoding.ASCII)
            {
                // A CR goes after a field only if at least one valid char was written. Fields made
                // only of invalid chars or zeros get no separator.
                bool        wroteText   =   false;
                for (int j = start; j < start + len; j++)
                {
                    // Invalid bytes are written as spaces, so neighbouring words stay apart
                    // instead of running together.
                    int     insertChar  =   (char) 32;
                    
                    // always assume valid char, only insert next char in case we have a single \0 in the tag
                    if ((breakOnZero) && (source [j] == 0))
                        break;
  
                    if (isValidChar (source [j]))
                    {
                        wroteText   =       true;
                        insertChar  =       source [j];
                    }
                    // Each byte is taken as a Latin-1 code point and encoded as UTF-8, so bytes
                    // 0x80–0xFF take two output bytes.
                    destPos     +=    TextUtils.writeUtf8Char (dest, destPos, insertChar);

                    // leave if text stream is full, leaving does not cause an exception for the caller
                    if (destPos + 4 >= dest.Length)
                        return  false;
                }
                
                if (wroteText)
                {
                    destPos     +=    TextUtils.writeUtf8Char (dest, destPos, codepointCR);
                    if (destPos + 4 >= dest.Length)
                        return  false;
                }
            }
            // Encodings other than ASCII write nothing and still report success.
            return      true;
        }
        
        /// <summary>
        /// Is the character a valid character we want to extract from a file, and later store
        /// </summary>
        /// <param name="codepoint">char to test</param>
        /// <returns>True unless char is not valid for output</returns>
        private bool    isValidChar     (int    codepoint)
        {
            // Zero padding is never output as a char. The caller turns it into a space.
            if (codepoint == 0)
                return  false;
            
            // we only support 8 Bit right now, which is the most common case anyway
            char        c       =       (char) codepoint;
            // The byte is read as a Latin-1 char. Control chars and symbols such as '+' or '$'
            // fail this test and become spaces.
            if ((char.IsLetterOrDigit (c)) || (char.IsWhiteSpace (c)) || (char.IsPunctuation (c)))
                return  true;
            return  false;
        }

        /// <summary>
        /// Extracts ID3-v1 tags, which are placed at the end of the file
        /// </summary>
        /// <param name="content">the file content</param>
        /// <param name="start">start in the file</param>
        /// <param name="length">length of the file</param>
        /// <param name="text">text stream to write extracted parts into</param>
        /// <returns>false if no id3v1 tag is present</returns>
        private bool    extractID3v1Mem         (byte[]    content, 
            int                     start, 
            int                     length,
            ref byte []              text, // result is ISO8859/ASCII
            ref int                 posText      // next position to write to text array)
        )
        {
            // The ID3v1 tag is a fixed 128 bytes at the very end of the data. Shorter data cannot
            // hold one.
            if (length < 128)   // max size of all fields, at least 4, e.g. year empty max Tag width
                return      false;
            
            int             posInFile       =   start + length - 128;            
            // IDv1 tag exists
            if (    (content [posInFile    ]    == (byte) 'T') &&
                    (content [posInFile + 1]    == (byte) 'A') &&
                    (content [posInFile + 2]    == (byte) 'G') 
                )
            {
                // then parse the following content (there are no length fields, so goes for fixed widths)
                if (!parseText (content, posInFile + 3,    30,     text, ref posText, System.Text.Encoding.ASCII, true))
                    return  true;
                
                if (!parseText (content, posInFile + 33,    30,     text, ref posText, System.Text.Encoding.ASCII, true))
                    return  true;
                
                if (!parseText (content, posInFile + 63,    30,     text, ref posText, System.Text.Encoding.ASCII, true))
                    return  true;
                
                if (!parseText (content, posInFile + 93,    4,      text, ref posText, System.Text.Encoding.ASCII, true))
                    return  true;
                
                if (!parseText (content, posInFile + 97,    30,     text, ref posText, System.Text.Encoding.ASCII, true))
                    return  true;
                
            }
            else
                return  false;
            return  true;
        }
    }
}
