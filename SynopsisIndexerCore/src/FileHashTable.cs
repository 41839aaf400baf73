using System;
using System.IO;
using Synopsis.Globals;
using System.Collections;
using Synopsis.Exceptions;


namespace Synopsis.IndexerCore
{
	/// <summary>
	/// This class is the C# port of the SimpleBarrelPointerTable.java - That class is a extensible
    /// hashtable (a dynamic hashtable). This port over to C# abstracts the loading of a single barrel.
    /// Each process/indexer that loads and uses this data structure constructs its own set of
    /// tables and addresses.
    /// 
    /// All of the logging (synopsis.globals.logging) found in this file has been converted to the synopsis projects logging system.
    /// </summary>
	public class FileHashTable
	{
		
		/// <summary>
		/// Each address entry is a 3-byte big-endian block number, so at most 2^24 blocks can be
		/// addressed.
		/// </summary>
		private const int bytePerAddressEntry=3;
		private const int defaultDepth=1;
		private const int bufSize = 65536;
		private const int blockSizeHD=4096;
		/// <summary>
		/// Hash entry layout: 5-byte key followed by a 4-byte pointer; 4-byte header + 454 * 9 =
		/// 4090 bytes, which fits a 4096-byte block.
		/// </summary>
		private const int bytesPerHashEntry=9;
		private const int entriesPerBlock=454;
		private const int defaultNumberBlocks=2;

		private String pathAddressTable;
		private bool procAsync;
		private int globalDepth=0;
		private byte[] addressTable;

		private String pathHashFile;
		private FileStream hashFileBase;
		private BlockCache cache;
		private String pathRollback=null;
		private FileStream rollbackFile=null;
		private int originalNumBlocks=0;
		private byte[] blockWrittenRollback;
		private byte[] block1;
		private byte[] block2;
		private byte[] block3;

		private FileStream streamPointer=null;
		private BufferedStream streamPointerBuf=null;
		private String pathAsyncFile;

		
		public FileHashTable(String filePathAddressTable, String filePathHashFile, String filePathAsyncFile, String filePathRollbackFile, bool isFirstTime)
		{
		    //set the paths of all the files used (hash, addresstable, rollback, asyncpointers)
			//create memblocks - therefore, this class is not thread safe, only one thread/proc per instance of this class.
		    procAsync=isFirstTime; //if first time, use the async pointer file instead of the hash files
            pathAsyncFile = filePathAsyncFile;
            pathRollback = filePathRollbackFile;
            pathAddressTable = filePathAddressTable;
		    pathHashFile = filePathHashFile;
		    // In async mode no block buffers exist, so the hash lookup and update methods must not
		    // be called then.
		    if (!procAsync)
		    {
                block1 = new byte[blockSizeHD];
                block2 = new byte[blockSizeHD];
                block3 = new byte[blockSizeHD];
		    }

		}


		/// <summary>
		/// If a rollback file exists (not 0'd out, not removed), perform the rollback
		/// This method does all of the reading of the filestreams, and is called 
		/// before the hastable itself is loaded.
		/// </summary>
		public bool rollback()
		{

            try
            {
                if (!File.Exists(pathRollback))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("Could not test for rollback file",e);
                return false;
            }
		
			
			FileStream hashFileRollback=null;
			int numbBlocks=0;
			long blockLocInFile;
			byte[] writeBytes;
			int i;

			try
			{
				hashFileRollback = new FileStream(pathRollback,FileMode.Open,FileAccess.Read,FileShare.None);
				// Each rollback record is a 4-byte big-endian block number followed by the
				// 4096-byte block image; a trailing partial record is ignored by the integer
				// division.
				numbBlocks = (int)(hashFileRollback.Length/(blockSizeHD+4)); //write num block and block itself

                hashFileBase = new FileStream(pathHashFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

				writeBytes = new byte[blockSizeHD+4];
				for (i = 0;i <numbBlocks; i++)
				{
					hashFileRollback.Read(writeBytes, 0, blockSizeHD+4);
					// Block number to byte offset: block 3 starts at 3 * 4096 = 12288.
					blockLocInFile = (writeBytes[0] << 24) + (writeBytes[1] << 16) + (writeBytes[2] << 8) + writeBytes[3];
					blockLocInFile  *= blockSizeHD;
					hashFileBase.Seek(blockLocInFile,SeekOrigin.Begin);
					hashFileBase.Write(writeBytes, 4, blockSizeHD);
				}
				
			}
			catch (Exception e)
			{
				Logging.errMsg("Err in rollback", e);

				if (hashFileRollback != null)
				{
					hashFileRollback.Close();
				}
				if (hashFileBase != null)
				{
					hashFileBase.Close();
				}
				
				return false;
			}
			finally
			{
				// This runs in the finally block, so it is logged even when the rollback failed
				// and returns false.
				Logging.infoMsg("rollback performed in file hashtable", null);

				if(hashFileRollback != null){hashFileRollback.Close();}
				if (hashFileBase != null){hashFileBase.Close();}
			}
			return true;

		}

		/// <summary>
		/// Two blocks at local depth 1 and an address table of 2 entries of 3 bytes give a global
		/// depth of 1, with address 0 pointing to block 0 and address 1 to block 1.
		/// </summary>
		public void createNewFileHash(bool isVersionA)
		{
			//Set up the initial values of each block - this is normally done in the update portion of this code, but for the initial section, these initial values are hardcoded.
			if (!procAsync)
			{
				setInitialValuesHashes();

				addressTable = new byte[(int)(Math.Pow(2,defaultDepth)*bytePerAddressEntry)];
				globalDepth = defaultDepth;
			
				//set up the address table
			
				addressTable[0] = 0;											//h(0)	0x000000 block1 -
				addressTable[1] = 0;
				addressTable[2] = 0;
				addressTable[3] = 0;											//h(1) 0x000001 block2 -
				addressTable[4] = 0;
				addressTable[5] = 1;
			
				//This will write out the address table as a byte[] array.
				persistAddressTable(isVersionA);

			}
		}

		
		private void setInitialValuesHashes()
		{
			//this sets the initial values of the memtables.
			loadHashTable(!procAsync);
			setMemBlock(block1, 1, 0);
			writeHashBlock(block1,0);

			// block1 is reused with the same header; only the header bytes are set, so the rest of
			// the block keeps whatever the buffer held.
			setMemBlock(block1, 1, 0);
			writeHashBlock(block1,1);
		}

		/// <summary>
		/// We just need to read in the address table, this will provide enough info to loadHashTable
		/// </summary>
		public void openExistingFileHash(bool isVersionA)
		{
			//open up the addresstable file, read its bytes, and load it into this.addressTable
			FileStream tableIn = null;
		
			String pathToOpen = StringUtils.versionPath(pathAddressTable, isVersionA);
			try
			{
				tableIn = new FileStream(pathToOpen,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
				addressTable = new byte[tableIn.Length];
				tableIn.Read(addressTable,0,(int)tableIn.Length);
			}
			catch(Exception e)
			{
				Logging.errMsg("err before rethrow", e);
				throw new ApplicationException("Could not open existing file Hash (address table)",e);
			}
			finally
			{
				//need to close localized version of the addresstablefile
				if (tableIn != null)
				{
					tableIn.Close();
				}

			}

			// Global depth comes from the table size: a 24-byte table holds 8 entries, so the
			// depth is log2(8) = 3.
			globalDepth = (int)Math.Round(Math.Log(addressTable.Length/bytePerAddressEntry,2));
			//now we can loadthe hashtable:
			loadHashTable(!procAsync);

		}


		//common to both new and existing file hashes
		private void loadHashTable(bool createRollback)
		{

		    try
			{
                hashFileBase = new FileStream(pathHashFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			}
			catch(Exception e)
			{
				Logging.errMsg("err before rethrow", e);
				throw new ApplicationException("Could not load Hashtable", e);
			}
		
			//initialize the filecache object
			cache = new BlockCache(hashFileBase);

			if (createRollback)
			{
				try
				{
					// FileMode.Create truncates any earlier rollback file, so rollback() must run
					// before this or the pending records are lost.
					rollbackFile = new FileStream(pathRollback,FileMode.Create,FileAccess.Write,FileShare.None);
				}
				catch(Exception e)
				{
					Logging.errMsg("could not create rollback file",e);
					throw new ApplicationException("Could not create rollback",e);
				}
			

				//determine how many blocks were in the file
				originalNumBlocks = cache.blocksAllocated();
				//the array that denotes if a block has been written to
				blockWrittenRollback = new byte[originalNumBlocks/8 +1];
			}
		}

	

		public void close(bool doPersistAddressTable, bool isVersionA)
		{
			//calls various methods to close the streams

			if (rollbackFile != null)
			{
				rollbackFile.Close();
			}
			rollbackFile=null;
		
			// In async mode the pointer file is flushed and closed, and the hash file when one was
			// opened; the address table is not persisted.
			if (procAsync)
			{
				if (streamPointerBuf != null)
				{
					streamPointerBuf.Close();
				}

				if (streamPointer != null)
				{
					streamPointer.Close();
				}
				if (cache != null)
				{
					closeHashTable();
				}
				return;
			}

			if (doPersistAddressTable)
			{
				persistAddressTable(isVersionA);
			}

			closeHashTable();

		}

		private void persistAddressTable(bool isVersionA)
		{
			FileStream tableOut=null;
			String pathToWrite = StringUtils.versionPath(pathAddressTable, isVersionA);
			try
			{
				// OpenOrCreate does not truncate, so a shorter table would leave stale trailing
				// bytes; the table only grows by doubling.
				tableOut = new FileStream(pathToWrite,FileMode.OpenOrCreate,FileAccess.Write,FileShare.ReadWrite);
				tableOut.Write(addressTable, 0, addressTable.Length);
			}
			catch (Exception e)
			{
				Logging.errMsg("err before rethrow", e);
				throw new ApplicationException("could not write address table",e);
			}
			finally
			{
				if (tableOut!=null)
				{
					tableOut.Close();
				}


			}
		}

		
		private void closeHashTable()
		{
			//closes down the cache object, and then the filestream
			cache.close();
			if (hashFileBase!=null)
			{
				hashFileBase.Close();
			}
		}

		private void writeHashBlock(byte[] block, int blocknum)
		{
			// The first write to a block that existed at load time logs [blockNo BE4][old block]
			// to the rollback file, before the block is changed.
			if (rollbackFile != null && blocknum < originalNumBlocks && (blockWrittenRollback[blocknum / 8] & (1 << (blocknum % 8))) == 0)
			{
				byte[] oldBlock = new byte[blockSizeHD];
				cache.readBlock(oldBlock, blocknum);
				rollbackFile.Write(new byte[] { (byte)(blocknum >> 24), (byte)(blocknum >> 16), (byte)(blocknum >> 8), (byte)blocknum }, 0, 4);
				rollbackFile.Write(oldBlock, 0, blockSizeHD);
				rollbackFile.Flush();
				blockWrittenRollback[blocknum / 8] |= (byte)(1 << (blocknum % 8));
			}
			cache.writeBlock(block, blocknum);
		}

		private bool readHashBlock(byte[] block, int blocknum)
		{
			cache.readBlock(block,blocknum);
			return true;
		}

		public bool getEntry(byte[] idbuf, int offset, byte[] content)
		{
			int addressNum = addressNumFromId(idbuf,offset);
			int blockNum = blockNumFromAddressNum(addressNum);
			readHashBlock(block1,blockNum);

			// Block header: bytes 0-1 hold the local depth and bytes 2-3 the entry count, both
			// big-endian.
			int nument = (block1[2]<<8) + block1[3];

			bool found = false;
			int entryCount = 0;
		    int arrayPos=4; //first entry is after the 4 byte block header
			// This is a linear scan over up to 454 entries, comparing all 5 key bytes.
			while (!found && entryCount<nument){

				//does the key match at this position?
				if (block1[arrayPos]==idbuf[offset] && block1[arrayPos+1]==idbuf[offset+1] && block1[arrayPos+2]==idbuf[offset+2] && block1[arrayPos+3]==idbuf[offset+3] && block1[arrayPos+4]==idbuf[offset+4] ) 
				{
					//yes - set the output variable, break out of loop
                    for (int i = 0; i < 4; i++)
                    {
                        content[i] = block1[arrayPos + 5 + i];
                    }
					found = true;
				}else
				{
					entryCount += 1;
					arrayPos += bytesPerHashEntry;
				}
			}

			return found;
	    
		}

		public bool getEntry(byte[] id, byte[] content)
		{
			int addressNum = addressNumFromId(id);

			int blockNum = blockNumFromAddressNum(addressNum);
			readHashBlock(block1,blockNum);

			int nument = (block1[2]<<8) + block1[3];

			bool found = false;
			int entryCount = 0;
			int arrayPos = 4;
			while (!found && entryCount<nument)
			{
				//does the key match at this position?
				if (block1[arrayPos]==id[0] && block1[arrayPos+1]==id[1] && block1[arrayPos+2]==id[2] && block1[arrayPos+3]==id[3] && block1[arrayPos+4]==id[4])
				{
					//yes - set the output variable, break out of loop
					for (int i = 0; i < 4; i++)
					{
						content[i] = block1[arrayPos + 5 + i];
					}
					found = true;
				}
				else
				{
					entryCount += 1;
					arrayPos += bytesPerHashEntry;
				}
			}
	    
			return found;
		}

		public void updateEntry(byte[] id, byte[] content)
		{
			int addressNum = addressNumFromId(id);

			int blockNum = blockNumFromAddressNum(addressNum);
			readHashBlock(block1,blockNum);

			// The content is only written back if the key already exists in the block; a missing
			// key is not inserted here.
			updateContent(block1, id, content);

			writeHashBlock(block1,blockNum);
		}


		/// <summary>
		/// Inserts a key that is not in the table yet (update runs). A full block is split on the
		/// next key bit into itself and a new block at the end of the file, doubling the address
		/// table when its local depth equals the global depth, until the key's block has room.
		/// </summary>
		public void insertEntry(byte[] id, byte[] content)
		{
			int addressNum = addressNumFromId(id);
			int blockNum = blockNumFromAddressNum(addressNum);
			readHashBlock(block1, blockNum);
			while (!hasInsertSpace(block1))
			{
				int locDepth = (block1[0] << 8) + block1[1];
				if (locDepth == globalDepth)
				{
					doubleAddress();
				}
				splitBlock(block1, block2, block3, locDepth);
				int newBlock = cache.blocksAllocated();
				writeHashBlock(block2, blockNum);
				writeHashBlock(block3, newBlock);
				//addresses of the old block with the split bit set now point to the new block
				int low = addressNum & ((1 << locDepth) - 1);
				for (int a = low | (1 << locDepth); a < (1 << globalDepth); a += 1 << (locDepth + 1))
				{
					addressTable[a * bytePerAddressEntry] = (byte)(newBlock >> 16);
					addressTable[a * bytePerAddressEntry + 1] = (byte)(newBlock >> 8);
					addressTable[a * bytePerAddressEntry + 2] = (byte)newBlock;
				}
				addressNum = addressNumFromId(id);
				blockNum = blockNumFromAddressNum(addressNum);
				readHashBlock(block1, blockNum);
			}
			insertContent(block1, id, content);
			writeHashBlock(block1, blockNum);
		}

		public void insertEntryAsync(byte[] content, int fromPos,  int pointer)
		{
			//writes the 5 byte key and the 4 byte pointer out to the async pointer file
			ensureStream();
			// Each async record is 9 bytes: the 5-byte key followed by the pointer, big-endian.
			streamPointerBuf.Write(content,fromPos,5);
		
			streamPointerBuf.WriteByte((byte)(pointer >> 24));
			streamPointerBuf.WriteByte((byte)(pointer >> 16 & 0xFF));
			streamPointerBuf.WriteByte((byte)(pointer >> 8 & 0xFF));
			streamPointerBuf.WriteByte((byte)(pointer & 0xFF));

		}


		private void ensureStream()
		{
			if (streamPointer==null)
			{
				try
				{
					streamPointer = new FileStream(pathAsyncFile,FileMode.Create,FileAccess.Write,FileShare.None);
					streamPointerBuf = new BufferedStream(streamPointer,bufSize);
				}
				catch(Exception e)
				{
					Logging.errMsg("err before rethrow", e);
					throw new ExceptionIndexer("could not open reverse file for openOrCreate",e);
				}
			}
		}


		//*************** The acual hash table methods ***************
    
		//block number (offet) from an addressnum
		private int blockNumFromAddressNum(int addressNum)
		{
			// The entry is read as a 24-bit big-endian number, for example bytes 00 01 02 give
			// block 258.
			uint blockNum = ((uint)(addressTable[addressNum*bytePerAddressEntry]<<16)) + ((uint)(addressTable[addressNum*bytePerAddressEntry+1]<<8))+ (uint)addressTable[addressNum*bytePerAddressEntry+2];
			return (int)blockNum;
		}

		//addressNum from an id (key) or an id inside a buffer at an offset
		private int addressNumFromId(byte[] id)
		{
			ulong mask = (1ul << globalDepth) - 1ul;
			// The key's low globalDepth bits select the address; with depth 3 a key ending in byte
			// 0x0D maps to address 5.
			ulong idVal = ((ulong)id[0] << 32) + ((ulong)id[1] << 24) + ((ulong)id[2] << 16) + ((ulong)id[3] << 8) + id[4];
			
			return (int)(idVal & mask);
		}

		private int addressNumFromId(byte[] idbuffer, int offset)
		{
			
			ulong mask = (1ul << globalDepth) - 1ul;
			
			ulong idVal = ((ulong)idbuffer[offset] << 32) + ((ulong)idbuffer[offset + 1] << 24) + ((ulong)idbuffer[offset + 2] << 16)
									+ ((ulong)idbuffer[offset + 3] << 8) + idbuffer[offset + 4];

			return (int)(idVal & mask);
		}


		//Method : doubleAddress()
		//Description - double the amount of address key buffers
		private void doubleAddress()
		{
			int oldsize = addressTable.Length;
			byte[] newTable = new byte[oldsize*2];
			int i;
			for (i=0;i<oldsize;i++)
			{
				newTable[i] = addressTable[i];
				// Doubling copies the table into both halves, so the new address i + oldsize
				// points to the same block as address i until a split repoints it.
				newTable[i+oldsize] = addressTable[i];
			}

			addressTable = newTable;
			globalDepth+=1;
		}

		
		//Method: splitBlock - given a block that needs to split, split up any entries in said block and return two new blocks (first two args of method)
		//Requires: block to be split, usingbitn (which bit we are using to split the blocks)
		private void splitBlock(byte[] block, byte[] block_s0, byte[] block_s1, int useBitN)
		{
			int[] entries = new int[2];
			entries[0] = 0; entries[1]=0;

			//byte offset and bit within that byte of the bit used to split the entries
			int offset = 4 - useBitN / 8;
			int shiftBit = useBitN - (4 - offset) * 8;
			int j = 4; //offset in block (it has the block header first, 4 bytes)

			byte mask = (byte)(1 << shiftBit);

			// All 454 slots are walked, not just the counted entries, so the block is expected to
			// be full when split.
			for (int i = 0; i < entriesPerBlock; i++)
			{

				if ((block[j + offset] & mask) == 0)
				{
					// no - its block 0
					for (int k=0; k<bytesPerHashEntry; k++)
					{
						block_s0[4+entries[0]*bytesPerHashEntry+k] = block[j+k];
					}
					entries[0]  +=1;
				}
				else
				{
					// yes - goes into second block
					for (int k=0;k<bytesPerHashEntry;k++)
					{
						block_s1[4+entries[1]*bytesPerHashEntry+k] = block[j+k];
					}

					entries[1]  += 1;
				}

				j += bytesPerHashEntry;
			}

			//write out the increased local depth and the entry counts to the block headers

			int locDepth = (block[0]<<8) + block[1];
			// Both halves get the old local depth plus one, since they now differ on one more key
			// bit.
			locDepth+=1;

			block_s0[0] = (byte)(locDepth>>8);
			block_s0[1] = (byte)(locDepth & 0xFF);


			block_s1[0] = (byte)(locDepth>>8);
			block_s1[1] = (byte)(locDepth & 0xFF);

			block_s0[2] = (byte)(entries[0]>>8);
	        block_s0[3] = (byte)(entries[0] & 0xFF);
        
			block_s1[2] = (byte)(entries[1]>>8);
			block_s1[3] = (byte)(entries[1] & 0xFF);
	 
	    
		}


		private bool hasInsertSpace(byte[] block)
		{
			//readblock is called before this
			int nument = (block[2]<<8) + block[3];
			return nument < entriesPerBlock;
		}

		//updates the content for an id in the block, returns true if the id was found
		private bool updateContent(byte[] block, byte[] id, byte[] content)
		{

			int nument = (block[2]<<8) + block[3];

			bool found = false;
			int entryCount = 0;

			//where the entries are located - jump by 9s
			int a = 4;
			while (!found && entryCount<nument)
			{
				if (block[a]==id[0] && block[a+1]==id[1] && block[a+2]==id[2] && block[a+3]==id[3] && block[a+4]==id[4])
				{
					for (int i = 0; i < 4; i++)
					{
						block[a + 5 + i] = content[i];
					}
					found = true;
				}
				else
				{
					entryCount += 1;
					a += bytesPerHashEntry;
				}
			}


			return found;

		}

		//Method: insertContent -> pass in a block, and insert into it.
		private void insertContent(byte[] block, byte[] id, byte[] content)
		{
			int nument = (block[2]<<8) + block[3];
			// Appends after the last entry; the caller must check hasInsertSpace first or the
			// write runs past the block end.
			int cellpos = nument*bytesPerHashEntry+4;
			int j;
			block[cellpos] = id[0];
			block[cellpos+1] = id[1];
			block[cellpos+2] = id[2];
			block[cellpos+3] = id[3];
			block[cellpos+4] = id[4];
			for (j=0;j<content.Length;j++)
			{
				block[cellpos+5+j]=content[j];
			}

			//update the number entries counter:
			nument += 1;
			block[2] = (byte)(nument>>8);
			block[3] = (byte)(nument & 0xFF);

		}

		//sets the memory blocks header - local depth and number of entries
		private void setMemBlock(byte[] myblock, short localDepth, short numEntries)
		{
			myblock[0] = (byte)(localDepth>>8);
			myblock[1] = (byte)(localDepth & 0xFF);
			myblock[2] = (byte)(numEntries>>8);
			myblock[3] = (byte)(numEntries & 0xFF);
	    
		}
	}

}
