using System;
using System.IO;
using Synopsis.Globals;
using Synopsis.Exceptions;

namespace Synopsis.IndexerCore
{
	/// <summary>
    /// This FwdQueue is the stage 1 of 2 queue data structures used during indexing. It buffers the hit lists
    /// per forward barrel in memory and writes them out to the forward barrel files.
    /// 
    /// All of the logging (synopsis.globals.logging) found in this file has been converted to the synopsis projects logging system.
	/// </summary>
	public class FwdQueue : IDisposable
	{

		private const int maxBufferSize = 131072; //for all in memory buffers for bulk i/o
		private const int minBufferSize = 1024;

		private int numFwdBarrels;
		private int fwdBarrelMask;
		private int bufferLength;
		private int[] capacityUsed;
       
		private byte[][] buffers;
		private FileStream[] outStreams;
		private String writeToPath;

		private int[] numhits;
		private int[] numhitsFwd;
        private bool isFirstRun=true;


		public FwdQueue(String writePath, int numberFwdBarrels, int maxMemoryBuffer)
		{

			//allocates the forward barrels, and clears out their memory.

			numFwdBarrels = numberFwdBarrels;
			// This mask only selects a barrel correctly when the number of barrels is a power of
			// two.
			fwdBarrelMask = numFwdBarrels - 1;

			numhits = new int[256];
			numhitsFwd = new int[numFwdBarrels];      

			// The per-barrel buffer is clamped to 1 KiB..128 KiB; for example 1 MiB over 16
			// barrels gives 64 KiB each.
			int memPerBarrel = maxMemoryBuffer / numFwdBarrels;

			//determine the memory for each barrel, within the buffer size limits
			if (memPerBarrel > maxBufferSize)
			{
				bufferLength = maxBufferSize;
			} else if (memPerBarrel < minBufferSize)
			{
				bufferLength = minBufferSize;
			}
			else
			{
				bufferLength = memPerBarrel;
			}

			buffers = new byte[numFwdBarrels][];
			for (int i = 0; i< numFwdBarrels; i++)
			{
				buffers[i] = new byte[bufferLength];
			}

			capacityUsed = new int[numFwdBarrels];
			writeToPath = writePath;

			outStreams = new FileStream[numFwdBarrels];

		}

		/// <summary>
		/// Writes out all final data to hard drives, and closes all associated streams
		/// </summary>
		public void close()
		{

			// The info file holds 256 big-endian 4-byte hit counts, 1024 bytes in all, which is
			// what ReverserFirst reads back.
			if (isFirstRun)
			{
				//write out the forward info:
				FileStream tempOut = null;

				try
				{

					tempOut = new FileStream(FileNames.getFwdInfo(writeToPath), FileMode.Create);

					//write out the number of hits f/o each level

					int i;

					for (i = 0; i < 256; i++)
					{
						tempOut.WriteByte((byte)(numhits[i] >> 24));
						tempOut.WriteByte((byte)((numhits[i] >> 16) & 0xff));
						tempOut.WriteByte((byte)((numhits[i] >> 8) & 0xff));
						tempOut.WriteByte((byte)(numhits[i] & 0xff));
					}
				}
				catch (Exception e)
				{
					Logging.errMsg("err before rethrow", e);
					throw new ExceptionIndexer("could not generate forward info file", e);
				}
				finally
				{
                    if (tempOut != null)
                    {
                        tempOut.Close();
                    }
				}

			}

			//write out rest of forward barrels
			for (int i = 0; i < numFwdBarrels; i++)
			{

				writeToHd(i);

				// The 4-byte hit count is appended after the last flushed data, and only to
				// barrels that were ever opened.
				if (isFirstRun)
				{
					//write out the number of hits for f/o each barrel
					if (outStreams[i] != null)
					{
						outStreams[i].WriteByte((byte)(numhitsFwd[i] >> 24));
						outStreams[i].WriteByte((byte)((numhitsFwd[i] >> 16) & 0xff));
						outStreams[i].WriteByte((byte)((numhitsFwd[i] >> 8) & 0xff));
						outStreams[i].WriteByte((byte)(numhitsFwd[i] & 0xff));
					}
				}

				//finally!
				if (outStreams[i] != null)
				{
					outStreams[i].Close();
					outStreams[i] = null;
				}

			}

		}


		//this writes out a single fwd barrel.
		private void writeToHd(int barrelNum)
		{

			if (capacityUsed[barrelNum] > 0)
			{
				//write out the barrels - if the file is not open yet, open it up for output
				if (outStreams[barrelNum] == null)
				{
					//main (forward barrels)
					FileStream fstream;
					try
					{
						// Append mode keeps data from earlier flushes and earlier runs in the same
						// barrel file.
						fstream = new FileStream(filePathFromBarrelNum(barrelNum), FileMode.Append, FileAccess.Write, FileShare.None);
					}
					catch (Exception e)
					{
						Logging.errMsg("err before rethrow", e);
						throw new ExceptionIndexer("Forward barrel could not be created", e);
					}

					outStreams[barrelNum] = fstream; //outStreams is an array of streams - see initiation in constructor

				}

			
				//in all cases, write the buffer to the output stream for the current forward barrel
				outStreams[barrelNum].Write(buffers[barrelNum], 0, capacityUsed[barrelNum]);
            


				//all done - set capacity to zero
				capacityUsed[barrelNum] = 0;
			}
		}

		/// <summary>
		/// Queues one forward record into barrel key[4] &amp; mask (the reverse file takes the same
		/// bits): [key 5][docID BE4][number of hits 1][hits 2 each], the hits being
		/// buf[first..lastInclusive]. N-gram keys come with no hits.
		/// </summary>
		public void addHits(byte[] key, uint docID, byte[] buf, int first, int lastInclusive)
		{
			int barrel = key[4] & fwdBarrelMask;
			int len = lastInclusive - first + 1;
			if (capacityUsed[barrel] + 10 + len > bufferLength)
			{
				writeToHd(barrel);
			}
			byte[] b = buffers[barrel];
			int p = capacityUsed[barrel];
			Array.Copy(key, 0, b, p, 5);
			b[p + 5] = (byte)(docID >> 24);
			b[p + 6] = (byte)(docID >> 16);
			b[p + 7] = (byte)(docID >> 8);
			b[p + 8] = (byte)docID;
			b[p + 9] = (byte)(len / 2);
			Array.Copy(buf, first, b, p + 10, len);
			capacityUsed[barrel] = p + 10 + len;
			//records per key[4] (fwd_info.bin) and per barrel (trailer of the barrel file)
			numhits[key[4]]++;
			numhitsFwd[barrel]++;
		}

		private String filePathFromBarrelNum(int barrelNum)
		{
			return Path.Combine(writeToPath, "fwd_" + barrelNum.ToString() + ".bin");
		}

		#region IDisposable Members

		/// <summary>
		/// Releases streams in bad states, in odd cases
		/// </summary>
		public void Dispose()
		{
			if (outStreams != null)
			{
				for (int i = 0; i < numFwdBarrels; i++)
				{
					if (outStreams[i] != null)
					{
						try
						{
							outStreams[i].Close();
						}
						catch (Exception e) { }
						outStreams[i] = null;
					}
				}
			}

			outStreams = null;
			buffers = null;
			capacityUsed = null;
		}

		#endregion
	}

	/// <summary>
    /// HitCollect is a Facade(object pattern)/helper class that hides away all of 
    /// the complex processes involved in storing unordered and complex hit lists with a Document,
    /// and expands them into one larger buffer that is worked on based upon ids.
    /// </summary>
	public partial class HitCollect : IDisposable
	{

		#region Constants - block sizes and information

		private const int maxNumIdPerBlock = 10; //maximum number of ids held in a block

		//block layout: 1 byte number of ids, 40 bytes of ids (4 bytes each), 1 byte hits left,
		//1 byte number of hits per id, then the hit lists (2 bytes per hit)
		int numBlocks;
		int blockMask;


		byte[] content; //works as both ids and hits to insert


		uint masterDocID;
		FwdQueue masterQueue;

		private int sizeBlock = 256;
		#endregion


		/// <summary>
        /// Essentially binds together a forward queue and the a memory space for a hash bucket, reduces this complexity to a simple interface
		/// </summary>
		/// <param name="aQueue"></param>
		/// <param name="maxMemoryBuffer"></param>
		public HitCollect(FwdQueue aQueue, int maxMemoryBuffer)
		{

			numBlocks = maxMemoryBuffer / sizeBlock;
			// The block mask only covers every block when the block count is a power of two; for
			// example 64 KiB / 256 = 256 blocks gives mask 255.
			blockMask = numBlocks - 1;

			masterQueue = aQueue;

			content = new byte[numBlocks * sizeBlock];

		}


		/// <summary>
		/// Releases the memory buffer
		/// </summary>
		public void Dispose()  //Implements IDisposable
		{
			content = null;
		}


		public void setDocId(uint docID)
		{
			//this method is called once per doc, before its hits are added
			//Thus we must dump anything left over for the previous doc - b/c that doc may have ended

			dumpAll();

			masterDocID = docID; //for dump to work we need a doc id handy

		}

		public void addHit(byte[] id, byte hit1, byte hit2)
		{
			//write to local buffers and insert into forward queues

			int blockNum = ((id[3]<<8) | id[4]) & blockMask; // & masks below)

			int blockStart = blockNum*sizeBlock;

			int idNr = insertId(id, blockStart);
			//good to go - write in the hit amounts
			if (id[0] < 128) { insertHit(blockStart, idNr, hit1, hit2); }


		}



		//Method: dump()- dump all blocks into the masterqueue, and de-initialize them
		public void dumpAll()
		{

			for (int i = 0; i < numBlocks; i++)
			{
				freeBlock(i * sizeBlock);
			}
		}


		/// <summary>
        /// Test to see how much space is needed to insert another hit for this id.
        /// The allocation nearly doubles each time (2,4,8,16,32,64,128,256).
		/// </summary>
		/// <param name="blockStart"></param>
		/// <param name="idNr"></param>
		/// <param name="isNgram"></param>
		/// <returns></returns>
		private int deltaSpaceRequiredForInsert(int blockStart, int idNr, bool isNgram)
		{
			//forget about it for ngram related hits
			if (isNgram)
			{
				return 0;
			}

			int currlyAllocated = hitsAllocatedAtPos(blockStart, idNr);

			//return how big the overflow hitlist must be:
			if (currlyAllocated == 255)
			{
				// 255 is treated as a saturated count, which sends the list to overflow.
				return int.MaxValue;  //return the max, so the hitlist is put on a temporary overflow frame
			}


			int requiredSpace = totalHitsAlloc(currlyAllocated);

			if (requiredSpace > currlyAllocated)
			{
				return 0;
			}  //0 denotes no allocation is necessary             
			if (requiredSpace == 0)
			{
				return 2;
			} //start out with the double byte requirement
			return requiredSpace;
		}




		private int hitsAllocatedAtPos(int blockStart, int idNr)
		{
			return content[getNrHitsPos(blockStart, idNr)];
		}


		/// <summary>
        /// Give the amount of hits to allow for in the document at this position
		/// </summary>
		/// <param name="currentlyAllocated"></param>
		/// <returns></returns>
		private int totalHitsAlloc(int currentlyAllocated)
		{
			// Rounds a count up to the next power of two: 5 becomes 8 and 9 becomes 16.
			if (currentlyAllocated > 128) { return 256; }
			if (currentlyAllocated > 64) { return 128; }
			if (currentlyAllocated > 32) { return 64; }
			if (currentlyAllocated > 16) { return 32; }
			if (currentlyAllocated > 8) { return 16; }
			if (currentlyAllocated > 4) { return 8; }
			if (currentlyAllocated > 2) { return 4; }
			if (currentlyAllocated > 0) { return 2; }
			return 0;
		}

		private int getHitsLeft(int blockStart)
		{
			return content[getHitsLeftPos(blockStart)];
		}

		//skips the nr of ids, the ids and the hits left counter
		private int getNrHitsPos(int blockStart, int idNr)
		{
			// The hit-count slots start 42 bytes into the block, one byte per id.
			return blockStart + 1 + 40 + 1 + idNr;
		}


		//returns position of nrHitsAvailable. This value is initialized to the max hits in a block
		private int getHitsLeftPos(int blockStart)
		{
			return blockStart + 1 + 40;
		}

		private int getIdPos(int blockStart, int idNr)
		{
			return blockStart + 1 + 4 * idNr;
		}

		//hit list start position
		private int getHitlistStartPos(int blockStart)
		{
			return blockStart + 1 + 40 + 1 + maxNumIdPerBlock;
		}

		private int getHitlistStartPosIdnr(int blockStart, int idNr)
		{
			int countBytesSkip = 0;
			for (int i = 0; i < idNr; i++)
			{
				// Hit lists are packed back to back, each sized to the rounded-up allocation of
				// the ids before it, at 2 bytes per hit.
				countBytesSkip += 2 * totalHitsAlloc(hitsAllocatedAtPos(blockStart, i));
			}
			return getHitlistStartPos(blockStart) + countBytesSkip;
		}

		private int getHitlistInsertPosIdnr(int blockStart, int idNr)
		{
			return getHitlistStartPosIdnr(blockStart, idNr) + 2 * hitsAllocatedAtPos(blockStart, idNr);
		}

		private int getHitlistLastPosIdnr(int blockStart, int idNr)
		{
			return getHitlistInsertPosIdnr(blockStart, idNr) - 1;
		}


		//note - this is only the size of the hit lists
		private byte getMaxHitsInBlock()
		{
			// (256 - 52) / 2 = 102 hits fit in one block.
			return (byte)((sizeBlock - 1 - 40 - 1 - maxNumIdPerBlock) / 2);
		}


		//Method: freeblock - this is the main place where most processing takes place for this class
		/// <summary>
		/// Queue the data out into forward barrels, and then put it in the right
		/// state for the next usage
		/// </summary>
		/// <param name="blockStart"></param>
		private void freeBlock(int blockStart)
		{

			//if there is anything in the block
			if (content[blockStart] > 0)
			{

				// The block index becomes the fifth key byte, so the block's ids go out with that
				// barrel byte.
				byte barrelNum = (byte)((blockStart / sizeBlock) & 0xFF);

				//prepare the ids with a precalculated barrel number
				byte[] tempID = { 0, 0, 0, 0, barrelNum };

				//the record of the nr of ids - index
				int nrIdsPos = blockStart;
				int nrIds = content[nrIdsPos];

				int startPosHits;
				int lastPosHits;
				int posId;

				for (int i = 0; i < nrIds; i++)
				{

					//copy the 4 bytes of the id out of the block
					posId = getIdPos(blockStart, i);
					for (int j = 0; j < 4; j++)
					{
						tempID[j] = content[posId + j];
					}

					startPosHits = getHitlistStartPosIdnr(blockStart, i);

					// The end position passed is inclusive, the last byte of the list.
					lastPosHits = getHitlistLastPosIdnr(blockStart, i);
					masterQueue.addHits(tempID, masterDocID, content, startPosHits, lastPosHits);
				}

			}

			// Every block is reset even when empty, so dumpAll also initializes fresh buffers.
			initBlock(blockStart); //resets the headers of the block for the next usage

		}



		private void initBlock(int blockStart)
		{
			//set the number of ids found in the block to 0
			content[blockStart] = 0;
			//set the number of hits allocated spot to their maximum.
			content[getHitsLeftPos(blockStart)] = getMaxHitsInBlock();

		}


	}



}
