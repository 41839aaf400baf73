using System;
using System.Text;
using Synopsis.Globals;

using System.IO;				// arrays and streams
using System.Text.RegularExpressions; 	// For Regular Expressions
using System.Globalization; // culture info

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Extracts id3v1 and id3v2 tags from byte arrays into text information
    /// </summary>
    public class IDv3Extract
    {
        /// <summary>
        /// Standard constructor
        /// </summary>
        public IDv3Extract ()
        {
            
        }
		/********************* PUBLIC METHODS AND PROPERTIES ********************/
        // ***************************** ID3v1 ***********************
        /// <summary>
        /// This method tries exracting 1V1 ID3 Tags
        /// </summary>
        /// <returns>false in case the id3 v1 tag could not be parsed. true in any other case.</returns>
        public static bool     extractID3v1    (byte[]    content,
                                                int               start, 
                                                int               length,
                                                ref string              tags // result is ISO8859/ASCII
                                )
        {
            try
            {
                MemoryStream    mem     =   new MemoryStream ();
                if (extractID3v1Mem (content, start, length, ref mem))
                {
                    if (mem.Length > 0) 
                    {
                        // overwrite all \0 bytes with spaces
                        byte [] memBuffer     =   mem.GetBuffer ();
                        // mem.Length is used and not the buffer size, because GetBuffer can return
                        // extra capacity.
                        for (int i = 0; i < mem.Length; i++)
                        {
                            if (memBuffer [i] == 0)
                                memBuffer [i] = 32;
                        }                        
                        tags                 =   System.Text.Encoding.GetEncoding ("iso-8859-1").GetString (memBuffer, 0, (int) mem.Length); 
                    }
                    else
                        tags                 =   string.Empty;

                    return  true;
                }
                else
                    return  false;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("id3v1", excp);
                return  false;    
            }
        }

        private static bool         appendIDv1              (byte[]    content,
                                                int                     startPos,
                                                int                     maxChars,
                                                MemoryStream              res
                                )
        {
            bool            wroteText           =   false;
            // Copies up to maxChars raw bytes and stops at the first zero. Returns whether
            // anything was copied, which decides whether a CR follows.
            for (int i = 0; (i < maxChars) && (content [startPos + i] != 0); i++)
            {
                res.WriteByte (content [startPos + i]);
                wroteText                       =   true;
            }

            return  wroteText;
        }
        
		/// <summary>
		/// Same fixed 128-byte trailer layout as in ConverterMp3, but the bytes are copied without
		/// filtering characters.
		/// </summary>
		private static bool	extractID3v1Mem (byte[]	content, 
                            int start, 
                            int length,
                            ref MemoryStream		res
					)
		{
			if (length < 128)	// max size of all fields, at least 4, e.g. year empty max Tag width
				return	false;

			int				posInFile		=   start + length - 128;			
			// IDv1 tag exists
		    if	(	(content [posInFile 	]	== (byte) 'T') &&
					(content [posInFile + 1]	== (byte) 'A') &&
					(content [posInFile + 2]	== (byte) 'G') 
				)
			{
                // then parse the following content (there are no length fields, so goes for fixed widths)
                if (appendIDv1 (content, posInFile + 3, 30, res))
                    res.WriteByte ((byte) '\r');
                if (appendIDv1  (content, posInFile + 33, 30, res))
                    res.WriteByte ((byte) '\r');
                if (appendIDv1  (content, posInFile + 63, 30, res))
                    res.WriteByte ((byte) '\r');
                if (appendIDv1  (content, posInFile + 93, 4, res))
                    res.WriteByte ((byte) '\r');
                if (appendIDv1  (content, posInFile + 97, 30, res))
                    res.WriteByte ((byte) '\r');
                return  true;
			}
            else
			    return	false;
		}
      
        /// <summary>
        /// Extracts ID3v2 tags from a byte stream (buffer)
        /// </summary>
        /// <param name="content">the parent buffer</param>
        /// <param name="start">start of the ID3v2 tags</param>
        /// <param name="length">length of the ID3v2 tags</param>
        /// <param name="tags">string containing all extracted id3v2 tags</param>
        /// <returns>false in case the id3 v2 tag could not be parsed</returns>
        public static bool     extractID3v2    (byte[]    content,
                                                int               start, 
                                                int               length,
                                                ref string              tags // result is ISO8859/ASCII
                                )
        {
            try
            {
                MemoryStream    mem     =   new MemoryStream ();
                if      (extractID3v2Mem (content, start, length, ref mem))
                {
                    if (mem.Length > 0) 
                    {
                        // overwrite all \0 bytes with spaces
                        byte [] memBuffer     =   mem.GetBuffer ();
                        for (int i = 0; i < mem.Length; i++)
                        {
                            if (memBuffer [i] == 0)
                                memBuffer [i] = 32;
                        }
                        
                        tags                  =   System.Text.Encoding.GetEncoding ("iso-8859-1").GetString (memBuffer, 0, (int) mem.Length); 
                    }
                    else
                        tags                  =   string.Empty;

                    return  true;
                }
                else
                    return  false;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("id3v2", excp);
                return  false;    
            }
        }
            
		private static bool       extractID3v2Mem (byte[]	content, 
                                int                 start,
                                int                 length,
                                ref MemoryStream          res      
                )
		{
			// search for id3v2 tag in file data
			int 	posInFile		=	start;
			bool					foundTag 	= 	false;
			// Same header scan and syncsafe size reading as in ConverterMp3.extractID3v2Mem.
			while 	(	(posInFile < (start + length - 10))
					&&
					(!foundTag)
				) 
			{
				// prefix is ID3 (for v2) AND
				// byte right after prefix not 0xff
				// byte size identification bytes match
				if 	(			
							(content [posInFile	    ]	==	0x49) // "I" of id3v2 
						&&	
							(content [posInFile + 1	]	==	0x44) // "D"
						&& 
							(content [posInFile + 2	]	==	0x33) // v2
						&&				
							(content [posInFile + 3	]	!= 0xff) // because of comparison re 0xff
						&& 
							(content [posInFile + 4 ]	!= 0xff) // 
						&& 
							(content [posInFile + 6	]	<  0x80) // 7bit res, size identifier
						&& 
							(content [posInFile + 7	]	<  0x80) // 
						&& 
							(content [posInFile + 8	]	<  0x80) // 
						&& 
							(content [posInFile + 9	]	<  0x80) // 
				) 
				{
					foundTag 		= 	true;
				}
				else
					posInFile++;
			}
			
			// no tag found
			if (!foundTag)
				return	false;
			
			// calculate size in id2 v2 tag
			int				startPos 		= 	posInFile;
			int				tagsize         = 	(content [posInFile 	+ 6] 	<< 21);
			tagsize							+=	(content [posInFile 	+ 7] 	<< 14);
			tagsize							+=	(content [posInFile 	+ 8] 	<< 7);
			tagsize							+=	(content [posInFile 	+ 9]);
			// For example, size bytes 00 00 01 00 give 128, so the frames end at startPos + 138.
			int 			endPos 			=	startPos + 10 + tagsize;
			// Frame sizes are syncsafe from ID3v2.4 on; earlier versions use all 8 bits of each byte.
			int				sizeBits		=	(content [startPos + 3] < 4) ? 8 : 7;
			
			// id3 v2 tag is invalid or too long
			if (endPos >= start + length)
				return	false;
			
			posInFile					+=	10;

			// we start in the array of content bytes
			// pot. tag should be at position posInFile on, and fits within size 
			//  indicated in size comment
			int		curTagSize;
			while  (posInFile + 11 < endPos)
			{
                // search for next valid framekeys
                if      ((isValidTag (content [posInFile     ])) && 
                         (isValidTag (content [posInFile + 1 ])) &&
                         (isValidTag (content [posInFile + 2 ])) &&
                         (isValidTag (content [posInFile + 3 ]))
                        )
                {
                    // ID3v2.4 keeps bit 7 of the size values zero; in earlier versions only the
                    // first byte must be below 0x80, as no tag holds a frame of 2 GB
                    if     ((     (content [posInFile  + 4] > 0x7f) ) ||
                            (     (sizeBits == 7) && (content [posInFile  + 5] > 0x7f) ) ||
                            (     (sizeBits == 7) && (content [posInFile  + 6] > 0x7f) ) ||
                            (     (sizeBits == 7) && (content [posInFile  + 7] > 0x7f) )
                            )
                    {                               
                        return      true;
                    }

                    // tag size, size is the size after the header, after the flag in the mp3 std; 
                    // We add the first flag that shows the type of encoding as it is always
                    // available. Reasoning: At minimum we need ISO8959 semantic which does not
                    // waste a single byte or evaluation cycle
                    curTagSize              =          (content [posInFile + 4] << (3 * sizeBits));
                    curTagSize              +=         (content [posInFile + 5] << (2 * sizeBits));
                    curTagSize              +=         (content [posInFile + 6] << sizeBits);
                    curTagSize              +=         (content [posInFile + 7]);

                    // A frame that runs past the tag end stops the walk. The frames read
                    // before it are kept.
                    if (curTagSize > endPos - posInFile - 10)
                    {
                        return  true;
                    }

                    if     (    (content [posInFile + 10] <= 3) && 
                                (curTagSize >  1) // does never happen, but could screw up index size
                           )
                    {
                        // only iso8859 encoded frames are extracted
                        switch (content [posInFile + 10])
                        {
                            case 0x00:
                            {
                                // note that we ignore the eight bit, it does not hold utf 8. logic misconception by id3 tag creators
                                res.Write (content, posInFile + 11, curTagSize - 1);
                                break;
                            }
                        
                        }
                        
                        // A CR is written for every frame whose encoding byte is 3 or less, even
                        // when encodings 1–3 wrote no text.
                        res.WriteByte ((byte) '\r');

                    }

                    posInFile               +=                          10 + curTagSize;
                }
                else
                {
                    return true;
                }
			}

			return	true;
		}

        /// <summary>
        /// Matches ASCII upper-case letters and digits, which is the ID3v2 frame-ID alphabet.
        /// </summary>
        private static bool   isValidTag      (byte x)
        {
            return (    ((x>='A') && (x<='Z'))||
                        ((x>='0') && (x<='9'))
                     );
        }
    }

}
