/*
 * Builds an on-disk hash table from a temporary file of 9-byte pointer records: a header of 3-byte
 * block addresses and a body of 4096-byte blocks, each holding the records whose key falls in that
 * block. generatePointers first finds a block count that fits every record, then writes the
 * header. It then fills the body one part at a time, either straight from the input or, when the
 * body is too big for one buffer, from part files that splitPointers has written first.
 * forEachRecord is the shared reader that hands each complete record to a callback. cleanup
 * removes the temporary pointer file afterwards.
 */
using System;

using System.IO;
using Synopsis.Globals;

using Synopsis.Exceptions;

namespace Synopsis.IndexerCore
{
    public class FileHashGenerator
    {
        /// <summary>
        /// Upper limit of 32 KB on the stream buffer of each part file opened by splitPointers.
        /// </summary>
        const int maxSizeOneSplitBuffer = 1 << 15;
        /// <summary>
        /// A record is 5 key bytes followed by a 4-byte big-endian offset; every file read or
        /// written here is a plain run of such records.
        /// </summary>
        const int lenRecord = 9;
        const float expectedFillFactor = 0.690f;        
        const int blockSizeHd = 4096;
        /// <summary>
        /// 454 records of 9 bytes take 4086 bytes, plus the 4-byte block header makes 4090, which
        /// still fits one 4096-byte block.
        /// </summary>
        const int recordsPerBlock = 454;

        /// <summary>
        /// Total buffer memory to share among all part files in splitPointers.
        /// </summary>
        int maxBufferSizeSplitter;
        
        public FileHashGenerator(int maxMemoryBuffer)
        {
            maxBufferSizeSplitter = maxMemoryBuffer;         
        }

        /// <summary>
        /// Builds the pointer hash from the 9-byte [key][offset BE4] records of the temp pointer file
        /// (a missing file gives an empty table): 2^d blocks, d the smallest depth (at least 1) at
        /// which no block gets more than 454 records at the expected fill, block i at local depth d
        /// holding the keys whose low d bits are i, address i pointing to block i. When the body
        /// exceeds maxFileBytes the records are first split by the high bits of the block number
        /// into point_k.bin in tempDir and the body is built one part at a time.
        /// </summary>
        public void generatePointers(string tmpPointerFile, string tempDir, int maxFileBytes, string headerPathAlreadyVersioned, string bodyPath)
        {
            // Integer division counts only whole records; a trailing partial record is ignored.
            long numRecords = File.Exists(tmpPointerFile) ? new FileInfo(tmpPointerFile).Length / lenRecord : 0;
            int depth = 1;
            // First guess from the expected fill. For example, 1000 records: depth 1 gives
            // 2*454*0.69 = 626.5 < 1000, depth 2 gives 1253 >= 1000, so depth starts at 2.
            while ((1L << depth) * recordsPerBlock * expectedFillFactor < numRecords)
            {
                depth++;
            }
            // Exact check: every record is counted per block at this depth, and depth grows until
            // no block exceeds 454, since the key spread can beat the expected fill. Each retry
            // reads the whole input again.
            while (true)
            {
                int[] counts = new int[1 << depth];
                forEachRecord(tmpPointerFile, (buf, p) => counts[bucket(buf, p, depth)]++);
                if (Array.TrueForAll(counts, c => c <= recordsPerBlock))
                {
                    break;
                }
                depth++;
            }

            int numBlocks = 1 << depth;
            int blocksPerPart = 1;
            // blocksPerPart becomes the largest power of two not above numBlocks whose blocks fit
            // in maxFileBytes, but at least 1. For example, maxFileBytes 1048576 allows 256
            // blocks, so with 1024 blocks there are 4 parts; both are powers of two, so the
            // division is exact.
            while (blocksPerPart < numBlocks && (blocksPerPart * 2L) * blockSizeHd <= maxFileBytes)
            {
                blocksPerPart *= 2;
            }
            int parts = numBlocks / blocksPerPart;

            // Each address is the block number as 3 big-endian bytes, so address i points at block
            // i. For example, block 300 is stored as 00 01 2C.
            byte[] header = new byte[numBlocks * 3];
            for (int i = 0; i < numBlocks; i++)
            {
                header[i * 3] = (byte)(i >> 16);
                header[i * 3 + 1] = (byte)(i >> 8);
                header[i * 3 + 2] = (byte)i;
            }
            File.WriteAllBytes(headerPathAlreadyVersioned, header);

            // With a single part the body is filled directly from the input and no part files are
            // made.
            if (parts > 1)
            {
                splitPointers(tmpPointerFile, tempDir, parts, blocksPerPart, depth);
            }
            using (FileStream body = new FileStream(bodyPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                // One part's blocks are built in memory; the buffer is allocated once and cleared
                // before each part.
                byte[] blocks = new byte[blocksPerPart * blockSizeHd];
                int[] num = new int[blocksPerPart];
                for (int k = 0; k < parts; k++)
                {
                    Array.Clear(blocks, 0, blocks.Length);
                    Array.Clear(num, 0, blocksPerPart);
                    forEachRecord(parts > 1 ? FileNames.getStreamPointerFilePath(tempDir, k) : tmpPointerFile, (buf, p) => {
                        // Block index within the current part; every record of part k has a block
                        // number from k*blocksPerPart up to (k+1)*blocksPerPart-1, and with one
                        // part k is 0.
                        int b = bucket(buf, p, depth) - k * blocksPerPart;
                        // The record goes after the 4-byte block header at slot num[b]; the count
                        // check above keeps num[b] at most 454, so the copy stays inside the
                        // block.
                        Array.Copy(buf, p, blocks, b * blockSizeHd + 4 + num[b] * lenRecord, lenRecord);
                        num[b]++;
                    });
                    for (int b = 0; b < blocksPerPart; b++)
                    {
                        // Block header: local depth as 2 big-endian bytes, then the record count
                        // as 2 big-endian bytes.
                        blocks[b * blockSizeHd] = (byte)(depth >> 8);
                        blocks[b * blockSizeHd + 1] = (byte)depth;
                        blocks[b * blockSizeHd + 2] = (byte)(num[b] >> 8);
                        blocks[b * blockSizeHd + 3] = (byte)num[b];
                    }
                    // Parts are written in order of k, so block i ends up at byte offset i*4096 of
                    // the body.
                    body.Write(blocks, 0, blocks.Length);
                    if (parts > 1)
                    {
                        // The part file is deleted as soon as its blocks are written.
                        File.Delete(FileNames.getStreamPointerFilePath(tempDir, k));
                    }
                }
            }
        }

        //block of a record: the low depth bits of its 40-bit big-endian key (depth stays below 24)
        private static int bucket(byte[] buf, int p, int depth)
        {
            // Bytes p+2 to p+4 are the low 24 bits of the key. For example, key bytes ending 01 02
            // 03 at depth 8 give block 0x03.
            return ((buf[p + 2] << 16) | (buf[p + 3] << 8) | buf[p + 4]) & ((1 << depth) - 1);
        }

        private void splitPointers(string tmpPointerFile, string tempDir, int parts, int blocksPerPart, int depth)
        {
            FileStream[] outs = new FileStream[parts];
            try
            {
                // Each stream buffer gets an equal share of the memory, at least one record and at
                // most 32 KB. For example, 1048576 bytes over 4 parts gives 262144, which is
                // capped to 32768.
                int bufSize = Math.Min(maxSizeOneSplitBuffer, Math.Max(lenRecord, maxBufferSizeSplitter / parts));
                for (int k = 0; k < parts; k++)
                {
                    outs[k] = new FileStream(FileNames.getStreamPointerFilePath(tempDir, k), FileMode.Create, FileAccess.Write, FileShare.None, bufSize);
                }
                // Dividing by blocksPerPart keeps the high bits of the block number, so each part
                // file gets exactly the records of one contiguous run of blocks.
                forEachRecord(tmpPointerFile, (buf, p) => outs[bucket(buf, p, depth) / blocksPerPart].Write(buf, p, lenRecord));
            }
            finally
            {
                // Entries stay null for streams that were never opened when a constructor threw,
                // so only the opened ones are closed.
                foreach (FileStream f in outs)
                {
                    if (f != null)
                    {
                        f.Close();
                    }
                }
            }
        }

        private static void forEachRecord(string path, Action<byte[], int> onRecord)
        {
            if (!File.Exists(path))
            {
                return;
            }
            // The buffer holds a whole number of records: 7281 * 9 = 65529 bytes.
            byte[] buf = new byte[lenRecord * 7281];
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int have = 0, got;
                while ((got = f.Read(buf, have, buf.Length - have)) > 0)
                {
                    have += got;
                    // Only complete records go to the callback; the bytes of a record cut off by
                    // the read are moved to the front, and the next read appends to them. The
                    // callback gets the shared buffer and must copy what it keeps before
                    // returning, and leftover bytes at end of file are dropped.
                    int whole = have - have % lenRecord;
                    for (int p = 0; p < whole; p += lenRecord)
                    {
                        onRecord(buf, p);
                    }
                    Array.Copy(buf, whole, buf, 0, have - whole);
                    have -= whole;
                }
            }
        }

        /// <summary>
        /// Deletes the temporary pointer file; errors are logged and not thrown.
        /// </summary>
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
