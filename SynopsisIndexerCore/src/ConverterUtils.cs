namespace Synopsis.IndexerCore
{
    /// <summary>
    /// These are just some tools for ole converters, as for doc, xls and ppt
    /// file types a similar storage format is used
    /// </summary>
    public class ConverterUtils
    {
        /// <summary>
        /// Shared helpers for the OLE2-based converters: a signature check and little-endian
        /// integer reads.
        /// </summary>
        public ConverterUtils ()
        {
            
        }
        
        /// <summary>
        /// is it ole2 format?
        /// </summary>
        /// <param name="content">file content</param>
        /// <returns>False if not ole2</returns>
        public static bool  isOleFormat             (    ref byte [] content,
                                    int                    len
                                )
        {
            if (len < 8)
                return false;
            
            if (content == null)
                return  false;
            
            if (content.Length < 8)
                return  false;
            
            // The 8-byte OLE2 compound document signature.
            if (            (content [0] == 0xd0) &&
                            (content [1] == 0xcf) &&
                            (content [2] == 0x11) &&
                            (content [3] == 0xe0) &&
                            (content [4] == 0xa1) &&
                            (content [5] == 0xb1) &&
                            (content [6] == 0x1a) &&
                            (content [7] == 0xe1) 
                    )
                return  true;
            return  false;
        }
        
        /// <summary>
        /// Gets 4 bytes located at position pos
        /// </summary>
        /// <param name="source">the source buffer</param>
        /// <param name="pos">the first byte to beging with</param>
        /// <returns>an integer</returns>
        public static uint       get4ByteNum   (byte [] source, uint pos)
        {
            // Little-endian read. For example, bytes 10 27 00 00 give 10000. There is no bounds
            // check, so callers must keep pos + 3 inside the buffer.
            return      (uint)     (   (source [pos    ])         +
                             ((source [pos + 1] ) <<  8) +
                             ((source [pos + 2] ) << 16) +
                             ((source [pos + 3] ) << 24)                               
                         );
        }
        
        /// <summary>
        /// Gets 2 bytes located at position pos
        /// </summary>
        /// <param name="source">the source buffer</param>
        /// <param name="pos">the first byte to beging with</param>
        /// <returns>an integer</returns>
        public static uint       get2ByteNum       (byte [] source, uint pos)
        {    
            // Little-endian read. For example, 3C 00 gives 60. The caller keeps pos + 1 inside the
            // buffer.
            return  (uint)  (     (source [pos    ])         +
                             ((source [pos + 1] ) <<  8) 
                        );
        }
    }
}
