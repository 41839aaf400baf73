using System;
using Synopsis.Globals;
using System.IO;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Class that contains the excel converter
    /// </summary>
    public class ConverterXls
    {
        /// <summary>
        /// Largest BIFF8 record payload. Records claiming more are taken as false matches.
        /// </summary>
        const uint maxRecordSizeBiff8       =   8224;
        const uint maxStringNum             =   5000000;
        /// <summary>
        /// CR goes after each extracted string.
        /// </summary>
        int             codepointCR        =        (char) 13;
        
        /// <summary>
        /// Standard constructor
        /// </summary>
        public ConverterXls ()
        {
            
        }
        
        /// <summary>
        /// Converts excel content 
        /// </summary>
        /// <param name="content">data in format of excel to be converted</param>
        /// <param name="len">number bytes in data to be converted</param>
        /// <param name="dest">buffer to write indexable data to, not nulled before!</param>
        /// <returns>number of bytes written to dest</returns>
        public int      process (byte[] content, int len,  
                                 byte [] dest 
                                )
        {
            
            try
            {
                // Only OLE2 workbooks are handled. Older formats and xlsx give 0.
                if (!ConverterUtils.isOleFormat (ref content, len))
                {
                    Logging.warnMsg ("Xls format is not ole2, possibly older version, content skipped", null);
                    return  0;   
                }
            }
            catch (Exception excp)
            {
                Logging.errMsg ("could not check ole format", excp);
                return 0;   
            }
  
            bool            found          =        false;
            bool            processFinished =    false;
            uint            pos             =    0;
            uint            destCurPos      =   0;
            try
            {
                // Scans for SST records by their FC 00 id and parses the first one that succeeds.
                // A failed parse clears the output and scans on from where parsing stopped.
                while (!found)
                {
                    bool    foundSST    =   searchSST (content, ref pos, len); // we read the string stream ID
                    if (foundSST)
                    {
                       // go step by step att forward:
                       pos             +=    2; // seek ahead for struct size
                       // The record length follows the 2-byte id. pos already points past it, so
                       // continue searches on from that point.
                       uint            curStructSize   =   ConverterUtils.get2ByteNum (content, pos);

                       pos             +=    2;
                       uint            lastPos         =   pos + curStructSize;
                       if (    (curStructSize == 0) ||
                               (curStructSize > maxRecordSizeBiff8) ||
                               (lastPos > len)
                           )
                       {
                        continue; // search for next SST string
                       }
                        
                       else // we know wo got a valid number
                       {
                            // An SST body starts with total and unique string counts, 4 bytes each
                            // in little-endian order.
                            uint    numTotalStrings =   ConverterUtils.get4ByteNum (content, pos);
                            pos             +=    4;
                            uint    numUniqueStrings=   ConverterUtils.get4ByteNum (content, pos);
                            pos             +=    4;
                            
                            // Zero counts, unique above total, or counts of 5,000,000 or more are
                            // taken as false matches.
                            if (    (numUniqueStrings > 0) && 
                                (numTotalStrings > 0) &&
                                (numUniqueStrings <= numTotalStrings) &&
                                ((numUniqueStrings < maxStringNum) && (numTotalStrings < maxStringNum))
                            )
                            {
                                // we found the next string stream struct
                                if (processStrings (content, ref pos, lastPos, (uint) len, ref numUniqueStrings, dest, ref destCurPos))       
                                {
                                    found               =   true;
                                    processFinished     =   true;
                                }
                                else
                                {
                                    // A failed parse can leave partial text in dest. Resetting
                                    // destCurPos makes the next try overwrite it.
                                    destCurPos          =   0;
                                    processFinished     =   false;
                                    found               =   false;
                                }
                            }
                            else
                                continue; // search for next SST string
                        }
                    }
                    else
                    {
                        // No SST left means nothing is returned, even text from an earlier partial
                        // try.
                        found                   =      true;
                        processFinished         =       false;
                    }                    
                }
                
                if (processFinished)
                    return  (int)   destCurPos;
                
                // something went wrong, so we return an empty file to the index service
                return  0;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("error in converting xls ", excp);
                return 0;
            }
        }
       
        /// <summary>
        /// is this a unicode flag?
        /// </summary>
        private bool    isUnicode       (byte flag)
        {
            // Bit 0 of the option flags: characters are 2 bytes when it is set and 1 byte when
            // clear.
            if (((flag & 0x01) >> 0) == 0)
                return  false;
            return  true;
        }

        /// <summary>
        /// is this a rich text flag?
        /// </summary>
        private bool    isRichText      (byte flag)
        {
            // Bit 3: a rich-text run count comes after the char count.
            if (((flag & 0x08) >> 3) == 0)
                return  false;
            return  true;
        }

        /// <summary>
        /// is this a far eastern flag?
        /// </summary>
        private bool    isFarEastern      (byte flag)
        {
            // Bit 2: a far-east (phonetic) block size comes after that.
            if (((flag & 0x04) >> 2) == 0)
                return  false;
            return  true;
        }

        /// <summary>
        /// Do the option flags contain data compatible with our converter?
        /// </summary>
        private bool    isValidOptionFlag           (byte flag)
        {
            // Only combinations of bits 0, 2 and 3 are accepted. Any other bit ends the table as
            // unparseable.
            if (    (flag == 0x00)  || 
                (flag == 0x01)  ||
                (flag == 0x08)  || // i.e. offset 4 by 4 
                (flag == 0x09)  ||  // i.e.same
                (flag == 0x04)  ||  // a string block consisting of Pronentiation guides (asia speciality)
                (flag == 0x05)  ||  // a string block consisting of Pronentiation guides (asia speciality)
                (flag == 0x0c)  ||  // a string block consisting of Pronentiation guides (asia speciality)
                (flag == 0x0d)      // a string block consisting of Pronentiation guides (asia speciality)
                )                
                return  true;
            return  false;
        }

        /// <summary>
        /// The algorithm was informed by the document labelead OpenOffice Common Binary File format Chapter 6.4. (Shared string table)
        /// A string is considered in the document by number of characters, occurences of chars with rich text and occurences of far eastern
        /// information. In the BIFF 8 version there can be carry overs into new CONTINUE records, which needs special attention.
        /// </summary>
        /// <param name="content">The whole excel Content</param>
        /// <param name="curpos">The current pos in the stream, which should pick up on the data section</param>
        /// <param name="lastPos">The last pos in the stream before which we are to stop and search for CONTINUE records</param>
        /// <param name="contentLen">the len of the record portion we are leaving at</param>
        /// <param name="numStringsToProcess">the amount of sub strings in one shared string stream</param>
        /// <param name="dest">the destination array for indexable text</param>
        /// <param name="desPos">the current position in the indexable text stream</param>
        /// <returns>false if the string table could not be parsed</returns>
        private bool    processStrings      (       byte []     content, 
                                                ref uint        curpos, 
                                                uint            lastPos,
                                                uint            contentLen,
                                                ref uint        numStringsToProcess,
                                                        byte [] dest,
                                                ref uint        desPos
                                            )
        {
            /*  
             *  structure contents is as follows (uc16 means a 16 Bit Unicode Character
             * 
             *                      |               CUR POS
             * *************************************************
             * structsize           CU *2
             * i.e. 4 Bytes
             * *************************************************
             * total num strings    CU  *4
             * i.e. 8 Bytes
             * *************************************************
             *  unique num strings  CU  *4 * not needed (duplicates not processed anyway) 
             * i.e. 12 Bytes
             * *************************************************
             *  len of String       CU  *2
             * i.e. 14 Bytes
             * *************************************************
             *  option flags        CU  *1
             * ***** Bit 0          0       *0x01 see isUnicode ()
             *                      1
             * ***** Bit 1          M
             * ***** Bit 3          0       *0x08 see misRichText ()
             *                      1              
             * ***** Bit 4          0       *0x10
             *                      1
             * ***** Bit 7:5        0       *0e0
             *          MUST BE ZERO
             * ***** Bit [i] at level n never comes down to level < n
             * i.e 15 Bytes
             * *************************************************
             *  text                CU
             *  formattingblock     2 bytes for each block which comes in len indicated by 
             *                      isRichText ()
             *  farEast Block       if the header says that there is far eastern information
             *                      there is the block length before unicode string and after rich text block
             *  
             *          foreast block       skip bitwise to next data address () if far eastern information present
                        uint32          varying
            */
           
            try
            {
                // Reads each SST string: char count, flags, optional run count and far-east size,
                // then the chars. A string can split over CONTINUE records, each starting with a
                // new flags byte.
                bool            stringEndReached=   false;
                while ((!stringEndReached) && (numStringsToProcess > 0))
                {
                    /* ***** structure ***** 
                    UNICODESTRING       ARRAY record( variable ) 
                    Record length in bytes, high byte is always 0 
                    uint32 Flag 
                    Read char if Flag==1, read uint16 otherwise
                    result: utf8 written to buffer
                    */
                    uint    numChars        =   ConverterUtils.get2ByteNum (content, curpos);
                    // The count is in characters, not bytes, so one record can hold it as 1- or
                    // 2-byte chars.
                    curpos                  +=  2;

                    byte    flag            =   content [curpos];
                    curpos++;
                    
                    if (isValidOptionFlag (flag))
                    {
                        // read in option flags at position 14
                        bool        unicode                 =   isUnicode       (flag);
                        
                        // buffers are iniailized
                        uint        richTextLen             =   0;
                        uint        farEastBlockSize        =   0;
                        
                        // if rich text or far eastern, we get the corresponding block lengths 
                        // and we set the curpos to the unicode string beginning
                        if (isRichText (flag))
                        {
                            // Each rich-text run takes 4 bytes and is skipped once the chars are
                            // read.
                            richTextLen             =   ConverterUtils.get2ByteNum (content, curpos);
                            curpos                  +=  2;
                        }
                        
                        if (isFarEastern (flag))
                        {
                            farEastBlockSize        =   ConverterUtils.get4ByteNum (content, curpos);                
                            curpos                  +=  4;
                        }

                        // convert the actual string into utf8; an empty string passes once, to be counted
                        uint    textPos             =   0;
                        do
                        {
                            // read characters until the string or the current record ends
                            while ((textPos < numChars) && (curpos < lastPos))
                            {
                                int     codepoint       =   0;
                                if (unicode)
                                {
                                    codepoint           =   (int) ConverterUtils.get2ByteNum (content, curpos);
                                    curpos              +=  2;
                                }
                                else
                                {
                                    codepoint           =   content [curpos];
                                    curpos              +=  1;
                                }
                                desPos                  +=  (uint) TextUtils.writeUtf8Char (dest, (int) desPos, codepoint);
                                // Reaching the buffer limit counts as success, so the text cut so
                                // far is kept.
                                if (desPos >= dest.Length - 4)
                                {
                                    Logging.infoMsg ("buffer for xls file exceeded, cutting text", null);
                                    return  true; // we indexed as much as fits
                                }
                                textPos++;
                            }

                            if (textPos == numChars)
                            {
                                // skipping rich text block together with the farEast block, as both
                                // continue in a CONTINUE record without a flags byte
                                farEastBlockSize    +=      richTextLen * 4;

                                // skipping farEast block
                                if (farEastBlockSize > 0)
                                {                            
                                    // I don't know whether it makes sense to have the continue records also intersect with the
                                    // fe blocks, for the time being i don't generate code but a warning and make the indexer code
                                    // ignore the continue records 
                                    if ((curpos + farEastBlockSize) > lastPos)
                                    {
                                        farEastBlockSize    -=  lastPos - curpos;
                                        curpos              =   lastPos;
                                        // 0x003C is the CONTINUE record id, stored little-endian
                                        // as 3C 00.
                                        if ((content [curpos] == 0x3c) && (content [curpos + 1] == 0x00))
                                        {
                                            curpos                  +=  2;
                                            // length of CONTINUE Record
                                            uint    newRecordLen    =   ConverterUtils.get2ByteNum (content, curpos);
                                            
                                            curpos                  +=  2;
                                            lastPos                 =   curpos + newRecordLen;
                                            // IS the length reasonable
                                            if ( (newRecordLen <= maxRecordSizeBiff8) && 
                                                 (lastPos <= contentLen)
                                               ) 
                                            {
                                               // The part of the far-east block left after the
                                               // record break is skipped inside the new record,
                                               // which has no flags byte.
                                               curpos               +=  farEastBlockSize;
                                            }
                                            else
                                            {
                                                Logging.warnMsg ("Invalid CONTINUE Record in XLS converter", null);
                                                return  false;
                                            }
                                        }
                                        else
                                        {
                                            Logging.warnMsg ("Far eastern map problem, did not find continue record", null);
                                            return      false;
                                        }
                                    }
                                    else
                                    {
                                        curpos              +=      farEastBlockSize;
                                    }
                                }

                                numStringsToProcess         -=      1;
                                
                                desPos                      +=  (uint) TextUtils.writeUtf8Char (dest, (int) desPos, codepointCR);
                                if (desPos >= dest.Length - 4)
                                {
                                    Logging.infoMsg ("buffer for xls file exceeded, cutting text", null);
                                    return  true; // we indexed as much as fits
                                }
                            }
                            // record ends within the string: CONTINUE Record exists?
                            else if ( (content [curpos] == 0x3c) && (content [curpos + 1] == 0x00))
                            {
                                curpos                  +=  2;
                                // length of CONTINUE Record
                                uint    newRecordLen    =   ConverterUtils.get2ByteNum (content, curpos);
                                curpos                  +=  2;
                                lastPos                 =   curpos + newRecordLen;
                                // IS the length reasonable
                                if ( (newRecordLen <= maxRecordSizeBiff8) && 
                                     (lastPos <= contentLen)
                                   ) 
                                {
                                    // read in the option flags of continue record and go on with the string
                                    flag                =   content [curpos];
                                    curpos              +=  1;
                                   
                                    unicode             =   isUnicode       (flag);
                                }
                                else
                                {
                                    Logging.warnMsg ("Invalid CONTINUE Record in XLS converter", null);
                                    return  false;
                                }
                            }
                            else
                            {
                                // A string cut at a record end with no CONTINUE after it makes the
                                // whole table be rejected.
                                Logging.warnMsg ("xls no continue record found while instring", null);
                                return  false;
                            }
                        } while (textPos < numChars);
                    }
                    else
                    {
                         return  false; // unknown format
                    }
                    
                    // we handled one complete sub string structure, see whether we should find a following CONTINUE flag,
                    // which would mean that we have u find more at CONTINUE. CONTINUE records do not form a real bridge here as
                    // in SST for the string index differ per string. Hence there is no carry over, we always have to determine
                    // a whole new string.
                    if ((curpos >= lastPos) && (numStringsToProcess > 0))
                    {
                        // Once the current record is used up, the next string must start in a
                        // CONTINUE record with no flags byte of its own.
                        if ((content [curpos] == 0x3c) && (content [curpos + 1] == 0x00))
                        {
                            // CONTINUE Record exists
                            curpos                  +=  2;
                            // length of CONTINUE Record
                            uint    newRecordLen    =   ConverterUtils.get2ByteNum (content, curpos);                            
                            curpos                  +=  2;                            
                            lastPos                 =   curpos + newRecordLen;
                            // IS the length reasonable
                            if ( 
                                 (newRecordLen <= maxRecordSizeBiff8) && 
                                 (lastPos <= contentLen)
                                )  
                            {
                                continue;
                            }
                            else
                            {
                                Logging.warnMsg ("Invalid CONTINUE Record in XLS converter", null);
                                return  false;
                            }
                        }
                        else
                        {
                            Logging.warnMsg ("no continue record found", null);
                            return  false;
                        }
                    }
                }
                
                return  true;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("error in process String ", excp);
                return  false;
            }
        }
        
        /// <summary>
        /// Ends with the position attribute set to the beginning of the size of a single string struct 2 * 0x00FC
        /// </summary>
        /// <param name="source">the data from the xls file</param>
        /// <param name="pos">the current position of the reader</param>
        /// <param name="len">the len of the xls file/stream</param>
        /// <returns>TRUE on a valid found SST, FALSE otherwise</returns>
        private bool    searchSST           (       byte []     source,
                                                    ref uint    pos,
                                                    int         len
                                            )
        {
            bool        res =   false;
            
            // A match needs only the 2-byte id FC 00, so false matches are common and get filtered
            // by the caller's checks. pos is left at the id.
            while ((pos + 3) < len && (!res)) // min string 2 * 0x0000 + total + unique = 8 Byte
            {
                if     ( (source [pos    ] == 0xfc) && 
                         (source [pos + 1] == 0x00)
                        )
                {
                    res                 =       true;
                }                    
                else
                    pos++;
            }
            
            return  res;
        }
    }
}
