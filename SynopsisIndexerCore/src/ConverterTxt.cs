using System;
using System.Text;
using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Extracts plain text files, e.g. c,h,txt,ini as well as html files
    /// </summary>
    public class ConverterTxt
    {
        /// <summary>
        /// Standard constructor
        /// </summary>
        public ConverterTxt ()
        {
            
        }
        
        /// <summary>
        /// Converts plain text content into UTF-8 text
        /// </summary>
        /// <param name="content">the content to extract text from</param>
        /// <returns>amount of bytes written to text, -1 on error</returns>
        public int      process     (byte[] content, int len,
                                     byte [] text
                                    )
        { 
            // Picks the decoding from a BOM: UTF-16 LE, UTF-16 BE or UTF-8. Without a BOM it
            // decodes as ISO-8859-1, one char per byte as the other converters read 8-bit text.
            try
            {
                byte []         encodedBuf  = null;
                bool            encodeFound =   false;
                int             encodedLen  =   0;
                int             start       =   0;

                // The BOM tests need len > 2 or len > 3, so content made of only a BOM gets no BOM
                // handling and goes through the ISO-8859-1 path.
                if (len > 2 && content [0] == 0xff && content [1] == 0xfe )
                {
                    encodedBuf              =   System.Text.Encoding.Convert
                                            (
                                                System.Text.Encoding.Unicode, 
                                                System.Text.Encoding.UTF8, 
                                                content,
                                                2,
                                                len - 2
                                            );
                    encodedLen              =   encodedBuf.Length;       
                    encodeFound             =   true;
                }
                else if (len > 2 && content [0] == 0xfe && content [1] == 0xff )
                {
                    encodedBuf              =   System.Text.Encoding.Convert
                                            (
                                                System.Text.Encoding.BigEndianUnicode, 
                                                System.Text.Encoding.UTF8, 
                                                content,
                                                2,
                                                len - 2
                                            );
                    encodedLen              =   encodedBuf.Length;  
                    encodeFound             =   true;

                }
                else if (len > 3 && content [0] == 0xef && content [1] == 0xbb && content [2] == 0xbf)
                {
                    // UTF-8 input is not copied. start skips the 3-byte BOM while reading from
                    // content.
                    encodedBuf              =   content;
                    encodedLen              =   len - 3;  
                    start                   =    3;
                    encodeFound             =   true;
                }

                if (!encodeFound)
                {
                    // fallback to iso-8859-1
                    encodedBuf    =   System.Text.Encoding.Convert
                                  (
                                      System.Text.Encoding.GetEncoding ("iso-8859-1"), 
                                      System.Text.Encoding.UTF8, 
                                      content,
                                      0,
                                      len
                                  );
                    encodedLen  =       encodedBuf.Length;  
                }

                // we write the buffer into the text array and truncate if content is too long
                int     copyLen         =   System.Math.Min (text.Length - 1, encodedLen);
                            
                for (int i = 0; i < copyLen; i++)
                    text [i]        =   encodedBuf [i + start];

                // add a hacky space, so indexer will no match two parts of text as a new word or sentence
                // yeah, yeah - it should be a \n but it does not matter
                text [copyLen]  =   32;
                            
                // The count includes the trailing space, so empty input gives 1, not 0.
                return  copyLen + 1;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("conversion txt not successful", excp);
                return -1;
            }

        }


    }
}
