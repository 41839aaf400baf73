using System;
using System.IO;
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

        /// <summary>
        /// Splits a forward file larger than maxBytes into the parts fwd_s_k.bin in tempDir, in the
        /// forward file's own format (records, then the record count BE4). The part comes from the
        /// key bits above the barrel bits, so all records of a key land in one part. Returns the
        /// number of parts; 1 means not split and nothing written.
        /// </summary>
        public int splitTable(string fwdFile, string tempDir, int numFwd, int maxBytes)
        {
            long len = new FileInfo(fwdFile).Length;
            if (len <= maxBytes)
            {
                return 1;
            }
            int parts = 2;
            while (parts < 256 && (long)parts * maxBytes < 2 * len)
            {
                parts <<= 1;
            }
            int shift = 0;
            while ((1 << shift) < numFwd)
            {
                shift++;
            }
            numhitsFwd = new int[parts];
            FileStream[] outs = new FileStream[parts];
            FileStream input = null;
            byte[] rec = new byte[10 + 2 * 255];
            try
            {
                input = new FileStream(fwdFile, FileMode.Open, FileAccess.Read, FileShare.Read, maxSizeOneSplitBuffer);
                int bufSize = Math.Min(maxSizeOneSplitBuffer, maxBufferSizeSplitter / parts);
                for (int k = 0; k < parts; k++)
                {
                    outs[k] = new FileStream(FileNames.getFwdFilePathSub(tempDir, k), FileMode.Create, FileAccess.Write, FileShare.None, bufSize);
                }
                //the last 4 bytes are the record count of the whole file
                while (input.Position < len - 4)
                {
                    readFully(input, rec, 0, 10);
                    int n = 10 + 2 * rec[9];
                    readFully(input, rec, 10, n - 10);
                    int part = (((rec[3] << 8) | rec[4]) >> shift) & (parts - 1);
                    outs[part].Write(rec, 0, n);
                    numhitsFwd[part]++;
                }
                for (int k = 0; k < parts; k++)
                {
                    int c = numhitsFwd[k];
                    outs[k].Write(new byte[] { (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c }, 0, 4);
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("err before rethrow", e);
                throw new ExceptionIndexer("could not split forward file", e);
            }
            finally
            {
                if (input != null)
                {
                    input.Close();
                }
                for (int k = 0; k < parts; k++)
                {
                    if (outs[k] != null)
                    {
                        outs[k].Close();
                    }
                }
            }
            return parts;
        }

        private static void readFully(Stream s, byte[] buf, int pos, int count)
        {
            while (count > 0)
            {
                int got = s.Read(buf, pos, count);
                if (got <= 0)
                {
                    throw new EndOfStreamException("forward file truncated");
                }
                pos += got;
                count -= got;
            }
        }
    }
}
