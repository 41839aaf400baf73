/*
 * Copies a picture's leading meta bytes unchanged into the text buffer, stopping at len, at the
 * first zero byte or after 1024 bytes, whichever comes first.
 */
using System;
using Synopsis.Globals;

namespace Synopsis.IndexerCore
{
    public class ConverterPic
    {
        public ConverterPic ()
        {
            
        }
        
        /// <summary>
        /// Process all content in a picture
        /// </summary>
        /// <returns>amount of bytes written to text</returns>
        public int    process ( byte[]    content,
                                int     len,
                                byte []      text           
                                )
        {
            try
            {
                int             i  =       0;
                // The loop counter doubles as the result: content starting "abc\0" with len 100
                // stops at i = 3 and returns 3.
                for (; (i < len) && (content [i] != 0) && (i < 1024); i++)
                    text [i]    =       content [i];
               
                return  i;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("could not copy pic meta info", excp);
                return 0;
            }
        }
    }
}
