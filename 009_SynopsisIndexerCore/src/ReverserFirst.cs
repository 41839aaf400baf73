using System;
using System.IO;
using Synopsis.Globals;
using Synopsis.Exceptions;



namespace Synopsis.IndexerCore
{
	/// <summary>
	/// First stage of the reverse pass - reads the forward info file (number of hits per level)
	/// and holds the pointer table used while building the reverse file.
	/// </summary>
	public class ReverserFirst {
		private const int revBufferSize=131072;
		private const int defaultRevTableBlockSize= 4096;
		private const int defaultSizeHitSortArray=32768;
    
		private int[] numhits;
		//pointer tables
		private FileHashTable myPointerRev;
		private ushort[] hitsSort;
    
		public ReverserFirst(FileHashTable pointerRev, string filePathInfoFile)
		{
			hitsSort = new ushort[defaultSizeHitSortArray];
			this.myPointerRev = pointerRev;


			//init constructor - initialize the fwd info file input (numhits array)
			numhits = new int[256];
			byte[] buffer = new byte[256 * 4];
			FileStream tempIn = null;
			try
			{
				tempIn = new FileStream(filePathInfoFile, FileMode.Open, FileAccess.Read);
				// The file must match FwdQueue.close: 256 big-endian 4-byte counts; a shorter file
				// leaves zeros in the missing counts.
				tempIn.Read(buffer, 0, 1024);
				int i;
				for (i = 0; i < 256; i++)
				{
					numhits[i] = (buffer[i * 4] << 24) + (buffer[i * 4 + 1] << 16) + (buffer[i * 4 + 2] << 8) + buffer[i * 4 + 3];
				}

			}
			catch (Exception e)
			{
				Logging.errMsg("err before rethrow",e);
				throw new ExceptionIndexer("could not read or build fwd info file in reverser", e);
			}
			finally
			{
				if (tempIn !=null)
				{
					tempIn.Close();
				}
			}
		}
	}
}
