using System;

using System.IO;
using Synopsis.Globals;

using Synopsis.Exceptions;

namespace Synopsis.IndexerCore
{
    public class FileHashGenerator
    {
        const int maxSizeOneSplitBuffer = 1 << 15;
        const int lenRecord = 9;
        /// <summary>
        /// 454 records of 9 bytes take 4086 bytes, which fits in one 4096-byte block.
        /// </summary>
        const float expectedFillFactor = 0.690f;        
        const int blockSizeHd = 4096;
        const int recordsPerBlock = 454;

        int maxBufferSizeSplitter;
        
        public FileHashGenerator(int maxMemoryBuffer)
        {
            maxBufferSizeSplitter = maxMemoryBuffer;         
        }

        public void cleanup(string pathTempPointer)
        {
            try
            {
                File.Delete(pathTempPointer);                
            }
            catch (Exception e)
            {
                Logging.errMsg("Err in cleanup", e);
            }
        }
    }
}
