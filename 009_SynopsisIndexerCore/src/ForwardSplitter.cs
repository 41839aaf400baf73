using Synopsis.Globals;

using Synopsis.Exceptions;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Splits indexed forward tables into many entries...
    /// </summary>
    public class ForwardSplitter
    {
        //max buffer size per splitbuffer, per thread! lock memory
        const int maxSizeOneSplitBuffer =  1 << 15;

        //max total buffer memory size
        const int maxBufferSizeSplitter = 1 << 21;

        int[] numhitsFwd;

        public ForwardSplitter()
        {
        }
    }
}
