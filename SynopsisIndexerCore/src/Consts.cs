namespace Synopsis.IndexerCore {
    // shared constants between indexer and searchEngine
    public class Consts {
        //blank amount that should still be free after writing the index on HD - otherwise abort index process
        public const int minimumHdFreeSpaceMbForIndex = 100;

        //define io constants for how much data to read at once => 32 KByte blocks are ok, more doesn't matter much!
        public const int bufferSizeLocation = 32 * 1024;    //in byte

        //Text bigger than 5 MB (only chars) are not indexed!
        public const int maxSizeDoc = 5000000;

        //the higher the bitmask value of a hit the better (0-15)
        public const byte hitPrioFileName = 5;
        /// <summary>
        /// Hit priorities take 0-15; only values 0-7 fit the parser's 3-bit priority field.
        /// </summary>
        public const byte hitPrioEmailAdr = 1;
        public const byte hitPrioEmailAdrInText = 1;
        public const byte hitPrioEmailAdrInSender = 6;
        public const byte hitPrioEmailAdrInRecipient = 5;

        //maximum number of iterations to be used when looking up a hash entry in the subindex meta HT
        public const int maxIterationsSubindex = 1024;
    }
}
