using System;

namespace Synopsis.Globals
{
    /// <summary>
    /// contains the last partial index
    /// </summary>
    [Serializable]    
    public class LibIndexConfig
    {
        /// <summary>
        /// LibCreator sets both to -1 when a library is created.
        /// </summary>
        public int lastPartialIndex;
        public int lastPartialSubIndex;
    }
}
