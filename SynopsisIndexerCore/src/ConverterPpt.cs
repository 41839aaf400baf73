using System;
using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Scans an OLE2 PowerPoint file for text atoms by byte pattern, without reading the compound
    /// file structure. Each atom's text is written as UTF-8 followed by a CR.
    /// </summary>
    public class ConverterPpt
    {
        /// <summary>
        /// Atoms claiming more than 64 KiB are treated as false matches.
        /// </summary>
        const uint      maxTextLenPPT   =   65536;
        int             codepointCR        =        (char) 13;
        
        /// <summary>
        /// Standard constructor
        /// </summary>
        public ConverterPpt ()
        {
            
        }
        
        /// <summary>
        /// Converts ppt data to indexable text
        /// </summary>
        public int      process (byte[] content, int len,  
                                 byte [] dest 
                                )
        {
            
            uint            destPos =   0;

            try
            {
                // Files without the OLE2 signature, such as pptx or very old formats, give no
                // text.
                if (!ConverterUtils.isOleFormat (ref content, len))
                {
                    Logging.warnMsg ("PPT format is not ole2, possibly older version, content skipped", null);
                    return  0;   
                }
            }
            catch (Exception excp)
            {
                Logging.errMsg ("could not check ole format", excp);
                return 0;   
            }

            // Processing powerpoint, first scan for "0F 00 xx xx 00 00 00 00 00 00" + 18 
            bool    reachedEndOfStream;
            uint    i;
            try
            {
                reachedEndOfStream  =   false;
                // The scan starts after the 128-byte header, so searchTextAtom can safely look up
                // to 5 bytes back.
                i                   =   128; // Ole2 Header
                
                while ((!reachedEndOfStream) && (i + 10 < len))
                {
                    bool    foundTextAtom   =   searchTextAtom (content, ref i, len);
                    if (foundTextAtom)
                    {
                        // text found, check for unicode and retrieve length of section
                        bool    isUnicode   =   (content [i] == 0xA0);
                        i                  +=  2;
                        
                        // The 4-byte little-endian record length follows the 2-byte type. For
                        // example, 10 00 00 00 means 16 bytes.
                        uint    atomLen     =   ConverterUtils.get4ByteNum (content, i);
                        i                   +=   4;

                        // make sure section is valid
                        if ((atomLen > 0) && (atomLen <= maxTextLenPPT) && 
                            ((i + atomLen) <= len)
                        )
                        {
                            // ok! right now we ignore the paragraph level; hence no need to parse the atom type                            
                            if (!processTextAtom (ref content, ref dest, ref destPos, ref i, isUnicode, atomLen))
                            {
                                reachedEndOfStream  =       true;
                            } 
                        }
                        else
                            continue;
                    }
                    else
                        reachedEndOfStream          =       true;
                }
                
                return  (int) destPos;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("error in converting ppt ", excp);
                return 0;
            }

        }

        // handle a text atom, eventually returns false if content is full (no exception is raised)
        private bool    processTextAtom     (       ref byte[]  content,
                                                    ref byte[]  dest,
                                                    ref uint    destPos,
                                                    ref uint    startPos,
                                                    bool        isUnicode,
                                                    uint        atomLen
                                            )
        {
            try
            {
                // For Unicode atoms atomLen is a byte count, so endPos is right for both 1- and
                // 2-byte chars.
                uint        endPos                  =   startPos + atomLen;
                while (startPos < endPos)
                {
                    int     codepoint;
                    if (isUnicode)
                    {
                        // UTF-16 units are encoded one at a time, so surrogate pairs are not
                        // joined.
                        codepoint                       =   (int) ConverterUtils.get2ByteNum (content, startPos);
                        startPos                        +=  2;
                    }
                    else
                    {
                        codepoint                       =   content [startPos];
                        startPos++;
                    }
                    
                    destPos                             +=  (uint) TextUtils.writeUtf8Char (dest, (int) destPos, codepoint);
                    if (destPos + 4 >= dest.Length)
                        return  false;
                    
                }

                destPos                             +=  (uint) TextUtils.writeUtf8Char (dest, (int) destPos, codepointCR);
                if (destPos + 4 >= dest.Length)
                    return  false;                
                
                return  true;
            }
            catch (Exception excp)
            {
                // An exception inside one atom is logged and the scan carries on, which can leave
                // that atom's text partly written.
                Logging.errMsg ("error processing one atom, attempt to continue within file", excp);
                return  true;
            }
        }

        // seeks for a text atom,  returns false if none found
        private bool    searchTextAtom      (       byte []     source,
                                                    ref uint    pos,
                                                    int         len
                                            )
        {
            bool        res         =   false;

            while (((pos + 3) < len) && (!res)) 
            {
                // identifiers are A0 0F for unicode and A8 0F for 8 bit text
                if      (   (   (source [pos    ] == 0xa8) ||
                                (source [pos    ] == 0xa0)      
                        ) &&
                        (source [pos + 1] == 0x0f)      
                    )
                {
                    // we need to reject MSOFFICE paragraph directories 0fa0 ("_PPT9"),0f9f,0f9e
                    // or others which are labelled a0 and don't belong to A000 range (i.e. 0F9E).
                    // we are looking for 3 zero bytes preceding from left
                    int zeroBytes =   0;
                    // A real atom header has a 2-byte version/instance field before the type, and
                    // it is mostly zero. Three or more zeros in the 5 bytes before are needed to
                    // accept a match.
                    if (source [pos - 1] == 0x00) zeroBytes++;
                    if (source [pos - 2] == 0x00) zeroBytes++;
                    if (source [pos - 3] == 0x00) zeroBytes++;
                    if (source [pos - 4] == 0x00) zeroBytes++;
                    if (source [pos - 5] == 0x00) zeroBytes++;
                    
                    if (zeroBytes >= 3) // we need at least 3 of 5 from the left
                        return      true;
                    pos++;                    
               }
               else
                    pos++;
            }
            
            return  res;
        }
    }
}
