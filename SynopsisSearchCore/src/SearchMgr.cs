using System;
using System.IO;

using Synopsis.Globals;


namespace Synopsis.SearchCore
{
	//***************************************

	public class SearchMgr:IDisposable
	{
		/// <summary>
		/// Hash table mapping each 5-byte word fingerprint to a 4-byte offset in a reverse file.
		/// </summary>
		private FileHashTableRead pointer;
		
		private const int maxHitDistanceToCount = 20;
		private const int defaultSizeReadRev = 4096;
		private const int defaultSearchResSize = 256;

		private ContentMgrBase contentMgr = null;
		private AbstractMgrBase abstractMgr = null;
		private LocationMgrBase locationMgr = null;

		private DateTime lastLibWriteTime;
		string libPath;
		int numRevFiles;
		byte myServerID;
		bool isVersA = false;
		bool isInitialized = false;
		

		/// <summary>
		/// Only builds the readers; nothing is opened until init() succeeds, so every read path
		/// stays disabled until then.
		/// </summary>
		public SearchMgr(string libraryPath, byte serverID)
		{
			myServerID = serverID;
			libPath = libraryPath;
	
			pointer = new FileHashTableRead(FileNames.getPointerHeader(libPath),FileNames.getPointerContent(libPath));
			contentMgr = new ContentMgrBase(FileNames.getContentMgrAddressTable(libraryPath),FileNames.getContentMgrContentTable(libraryPath),true);	
			abstractMgr = new Synopsis.Globals.AbstractMgrBase(FileNames.getAbstractFile(libraryPath),FileNames.getAbstractAddress(libraryPath),FileNames.getAbstractContent(libraryPath),true);	
			locationMgr = new LocationMgrBase(FileNames.getLocationFile(libraryPath),FileNames.getLocationAddressTable(libraryPath),FileNames.getLocationContentTable(libraryPath),null,true);

			isInitialized = false;

		}
		


		/// <summary>
		/// Returns int.MaxValue when the library opened fully, otherwise this server's ID,
		/// including when no config or no data exists yet.
		/// </summary>
		public int init()
		{
			LibConfig libConfig = ConfigMgr.getLibConfig(libPath);
			if(libConfig == null)
				return myServerID;
			else
				numRevFiles = libConfig.numberReverseFiles;


			try
			{
				if(getIsFirstTime())
				{
					// no data found.
					return myServerID;
				}

		
				// at last check as to time stamps


				isVersA = getIsVersionA(out lastLibWriteTime);
			


				// All four stores must open on the same version (A or B); any failure leaves
				// isInitialized false.
				if(!pointer.openExistingFileHash(isVersA))
					return myServerID;
			
				if(!contentMgr.openExisting(isVersA))
					return myServerID;

			
				if(!abstractMgr.openExisting(isVersA))
					return myServerID;
					

				if(!locationMgr.openExisting(isVersA))
					return myServerID;


				// if this point is reached, all indices were opened corectly and lib is filled with valid data
				isInitialized = true;
			

			}
			catch(Exception ex)
			{
				Logging.errMsg("could not init successfully",ex);
				return myServerID;

			}


			return int.MaxValue;



		}



		/// <summary>
		/// Reloads only when the newer of the version files has a write time other than the one
		/// recorded at the last open.
		/// </summary>
		public void checkUpdate()
		{
			if(getIsFirstTime())
			{
				Logging.warnMsg("tried to checkupdate, but this is first time", null);
				return;
			}


			DateTime lastRead;
			bool isA = getIsVersionA(out lastRead);
			if(lastRead != lastLibWriteTime)
			{
				Logging.infoMsg("update necessary", null);
				update(isA,lastRead);
			}
		}


		/// <summary>
		/// Opens a complete second set of readers before touching the live ones, so a failed reload
		/// keeps the current set in use.
		/// </summary>
		private void update(bool isVersionA, DateTime lastWriteTime)
		{

			try
			{
				// An uninitialized manager is never upgraded here; only init() can first enable
				// it.
				if(!isInitialized)
				{

					return;
				}


				bool success = true;
				FileHashTableRead newPointer = new FileHashTableRead(FileNames.getPointerHeader(libPath),FileNames.getPointerContent(libPath));
				ContentMgrBase newContentMgr = new ContentMgrBase(FileNames.getContentMgrAddressTable(libPath),FileNames.getContentMgrContentTable(libPath),true);	
				AbstractMgrBase newAbstractMgr = new Synopsis.Globals.AbstractMgrBase(FileNames.getAbstractFile(libPath),FileNames.getAbstractAddress(libPath),FileNames.getAbstractContent(libPath),true);
				LocationMgrBase newLocationMgr = new LocationMgrBase(FileNames.getLocationFile(libPath),FileNames.getLocationAddressTable(libPath),FileNames.getLocationContentTable(libPath),null,true);


				if(!newPointer.openExistingFileHash(isVersionA))
					success = false;
			
				if(!newContentMgr.openExisting(isVersionA))
					success = false;

			
				if(!newAbstractMgr.openExisting(isVersionA))
					success = false;

				if(!newLocationMgr.openExisting(isVersionA))
					success = false;


				if(success)
				{
					// Closes the old readers only after all new readers opened, then swaps them
					// in.
					close();

					pointer = newPointer;
					contentMgr = newContentMgr;
					abstractMgr = newAbstractMgr;
					locationMgr = newLocationMgr;
					lastLibWriteTime = lastWriteTime;
					isInitialized = true;
					Logging.infoMsg("content of search mgr has been updated", null);
				}
				else
				{
					Logging.warnMsg("update in searchmgr not successful", null);


					if(newPointer != null)
						newPointer.closeHashTable();

					newPointer = null;

					if(newContentMgr != null)
						newContentMgr = null;
				
					if(newAbstractMgr != null)
						newAbstractMgr.Dispose();
					newAbstractMgr = null;

					if(newLocationMgr != null)
						newLocationMgr.Dispose();
					newLocationMgr = null;




					GC.Collect();
				}

			}
			catch(Exception e)
			{
				// Any exception during reload disables searching rather than leaving a
				// half-swapped state.
				Logging.errMsg("severe err in checkupdate, deactivate lib",e);
				isInitialized = false;

			}


		}



		

		/// <summary>
		/// Picks the version whose marker file is newer; when only one exists it wins. Returns that
		/// file's write time for change detection.
		/// </summary>
		private bool getIsVersionA(out DateTime lastWrite)
		{
			bool isA;
			FileInfo fileA = new FileInfo(FileNames.getVersionApath(libPath));
			FileInfo fileB = new FileInfo(FileNames.getVersionBpath(libPath));
			

			
			if(fileA.Exists && !fileB.Exists)
			{
				isA = true;
			}
			else if(!fileA.Exists && fileB.Exists)
			{
				isA = false;
			}
			else
			{
				isA = fileA.LastWriteTime.Ticks > fileB.LastWriteTime.Ticks;
			}


			if(isA)
				lastWrite = fileA.LastWriteTime;
			else
				lastWrite = fileB.LastWriteTime;
			
			return isA;

		}

		private bool getIsFirstTime()
		{
			return ConfigMgr.getIsFirstTime(libPath);
		}



		/// <summary>
		/// Each entry starts with a 4-byte big-endian total length that includes the header itself.
		/// Reads 4096 bytes first and rereads from the offset only when the entry is longer.
		/// Returns 0 on any I/O error.
		/// </summary>
		private int readRev(ref byte[] revEntryDisk, int revFile, int offset)
		{
			FileStream fs = null;
			try
			{
				fs = new FileStream(FileNames.getRevFilePath(libPath,revFile),FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
				fs.Seek(offset,SeekOrigin.Begin);

				if(revEntryDisk == null || revEntryDisk.Length < defaultSizeReadRev)
					revEntryDisk = new byte[defaultSizeReadRev];

				fs.Read(revEntryDisk,0,defaultSizeReadRev);
		

				// Example: header bytes 00 00 00 0C give 12, that is the header plus two 4-byte
				// hits.
				int totalLen = (revEntryDisk[0]<<24) + (revEntryDisk[1]<<16) + (revEntryDisk[2]<<8) + revEntryDisk[3];
				if(totalLen > defaultSizeReadRev)
				{
					// overflow, restart and read whole len
					if(revEntryDisk.Length < totalLen)
						revEntryDisk = new byte[totalLen];


					fs.Seek(offset,SeekOrigin.Begin);
					fs.Read(revEntryDisk,0,totalLen);
				}
	
				return totalLen;
	
			}
			catch(Exception e)
			{
				Logging.errMsg("could not open rev file for read ",e);
				return 0;
			}
			finally
			{
				if(fs != null)
					fs.Close();
				fs = null;
			}
			
		}



		public bool getEntryFile(uint contentID, out DateTime date, out int docExtension, out uint fileSize)
		{
			return contentMgr.getEntryFile(contentID,out date, out docExtension,out fileSize);
		}

		public bool getEntrySurfhistory(uint contentID, out DateTime date, out uint fileSize)
		{
			return contentMgr.getEntrySurfhistory(contentID,out date, out fileSize);
		}

		public bool getEntryFilename(uint contentID, out DateTime date)
		{
			return contentMgr.getEntryBasic(contentID,out date);
		}


		public bool getEntryEmail(uint contentID, out DateTime date, out EmailObjectType emailType, out int numAttachments)
		{
			return contentMgr.getEntryEmail(contentID,out date,out emailType, out numAttachments);
		}

		public bool getEntryEmailAdr(uint contentID, out DateTime date)
		{
			return contentMgr.getEntryBasic(contentID,out date);
		}


	

		/// <summary>
		/// Returns the first stored location of the item; false when the entry is missing, its type
		/// has no location or it has zero locations.
		/// </summary>
		public bool readLocationId(uint contentID, out uint locationID)
		{
			if(!isInitialized)
			{
				locationID = 0;
				return false;

			}



			byte date0=0,date1=0,date2=0;
			byte type=0, numLocations=0;
			bool hasAdditional = false;
			int pointerAdditional = 0;
			byte typeMSB = 0;

			if(contentMgr.getEntry(contentID, ref date0,ref date1,ref date2, ref type, ref numLocations, ref hasAdditional, ref pointerAdditional, ref typeMSB)
				&& ContentUtils.hasLocation(type) && numLocations > 0)
			{
				locationID = contentMgr.getAddtlLocationID(pointerAdditional,0);
				return true;
			}

			locationID = 0;
			return false;
		}

		public bool readLocationDetail(uint locationID, out GenericAddress container)
		{
			return locationMgr.readLocationDetail(locationID,out container);
		}


		public bool readLocationInfo(uint contentID, out GenericAddress adr, out GenericAddress container, out byte[] key)
		{
			adr = null;
			container = null;
			key = null;


			if(!isInitialized)
				return false;


			byte date0=0,date1=0,date2=0;
			byte type=0, numLocations=0;
			bool hasAdditional = false;
			int pointerAdditional = 0;
			byte typeMSB = 0;

			if(!contentMgr.getEntry(contentID, ref date0,ref date1,ref date2, ref type, ref numLocations, ref hasAdditional, ref pointerAdditional, ref typeMSB))
			{
				return false;
			}


			if(ContentUtils.hasLocation(type) && numLocations > 0)
			{
				uint locationID = contentMgr.getAddtlLocationID(pointerAdditional,0);
				// The third argument is true only for content type 0.
				return locationMgr.readContentInfo(locationID,contentID,type == 0,true,out adr,out container,out key);
			}

			return false;
		}

		



		public int readAbstract(uint baseID, ref byte[] content, byte[] key)
		{
			if(!isInitialized)
				return 0;


			return abstractMgr.readAbstract(baseID, ref content,key);
		}

		public void closeAbstract()
		{
			if(abstractMgr != null)
				abstractMgr.closeReadOnlyStream();
		}


		public void closeLocation()
		{
			if(locationMgr != null)
				locationMgr.close();
		}

		public void closePointerTable()
		{
			if(pointer != null)
				pointer.closeHashTable();
		}


		/// <summary>
		/// The abstract is decoded as a picture only when it read at least one byte.
		/// </summary>
		public bool getThumbnail(uint baseID, out string path, bool isSmall, ref byte[] content, byte[] key)
		{
			if(!isInitialized)
			{
				path = String.Empty;
				return false;
			}


			int len = abstractMgr.readAbstract(baseID,ref content, key);
			if(len > 0)
			{
				return AbstractMgrBase.decodeAbstractPicture(ref content,len, isSmall,baseID,out path);	
			}

			path = String.Empty;
			return false;
		}

		/// <summary>
		/// Intersects the hit lists of all 5-byte fingerprints in ngrams and appends one packed
		/// ulong per matching item at res[addFrom], advancing addFrom. Any missing fingerprint or
		/// empty list ends with no hits; on an exception addFrom is reset so partial results are
		/// dropped.
		/// </summary>
		public void searchNgram(byte[] ngrams, ref ulong[] res, ref int addFrom, SearchFilter filter)
		{
			if(!isInitialized)
				return;

			int old = addFrom;

			try
			{
				byte[] ngram = new byte[5];
				byte[] address = new byte[4];

				if(ngrams == null || ngrams.Length < 5)
				{
					// nothing in input
					return;
				}
				int numWords = ngrams.Length / 5;
				RevFwder[] revFwder = new RevFwder[numWords];
						
				for(int i=0;i<numWords;i++)
				{
					ngram[0] = ngrams[i*5]; ngram[1] = ngrams[i*5+1]; 
					ngram[2] = ngrams[i*5+2];ngram[3] = ngrams[i*5+3]; 
					ngram[4] = ngrams[i*5+4];

					if(pointer.getEntry(ngram,address))
					{
						int offset = (address[0] << 24) + (address[1] << 16)+(address[2] << 8)+(address[3]);
						// The last fingerprint byte selects the reverse file; the mask picks a
						// valid file only when numRevFiles is a power of two, e.g. 0xB7 & 7 = 7.
						int revFile = ngram[4] & (numRevFiles-1);

						byte[] rev = null;
						int size = readRev(ref rev, revFile,offset);

						if(size == 0)
						{
							// no rev for reverse file found, i.e. sth went wrong (on access violation)
							return;
						}
						else if(size == 4)
						{
							// no hits for this ngram
							return;
						}
						else
						{
							// ok
							int numEntries = (size-4)/4;
							// Entries after the 4-byte header are 4 bytes each, e.g. size 12 gives
							// 2.
							revFwder[i] = new RevFwder(rev,numEntries);
						}
						

					}
					else
					{
						// not all ngrams exist, sure no result
						return;
					}
				}




				// now all revlists are recevied and OK
				// iterate over results
				uint highestStart = 0;
				uint highest = 0;
				bool nextIter;
				
				int start = 0;

				byte date0=0,date1=0,date2=0,contentType=0;
				byte numLoc=0;
				bool hasAdditional = false;
				int pointerAdditional = 0;
				byte typeMSB = 0;

				if(res == null)
					res = new ulong[defaultSearchResSize];

				while(true)
				{
					nextIter = false;

					// test if next group has higher iDocStart
					for(uint j = (uint)start; j< (uint)numWords; j++)
					{
						// Each list is advanced to at least highestStart; a larger ID becomes the
						// new target and forces another pass. The first list ending ends the whole
						// search.
						if(revFwder[j].advanceToId(highestStart,ref highest))
						{
							if(highestStart != highest)
							{
								nextIter = true;
								highestStart = highest;
							}

						}
						else
						{
							// end of rev list

							return;
						}
					}



					// Every list now sits on the same ID, so the item contains all words.
					if(!nextIter)
					{
						// all NGRAMS have same iDs -> check all matched
						if(contentMgr.getEntry(highestStart, ref date0,ref date1,ref date2, ref contentType, ref numLoc, ref hasAdditional, 
							ref pointerAdditional, ref typeMSB))
						{
							// check if filter matches
							if(isFilterOk(filter,date0,date1,date2, contentType, numLoc, hasAdditional, pointerAdditional, typeMSB) && (!ContentUtils.hasLocation(contentType) || numLoc != 0))
							{
								// copy and realloc array if necessary
								if(addFrom >= res.Length)
								{
									// Doubles capacity so repeated appends stay cheap; the caller
									// receives the new array through ref.
									ulong[] newRes = new ulong[res.Length*2];
									for(int i=0;i<res.Length;i++)
										newRes[i] = res[i];

									res = newRes;
									
								}


								res[addFrom] = pack(highestStart, contentType, date0, date1, date2, numLoc);
								addFrom++;
							}

						}
						else
						{
							// result not reflected in content mgr, probably simply not inserted, but reverse index not updated

							Logging.errMsg("reverse entry not reflected in contentMgr",null);

						}


						// advance search id
						if(!revFwder[0].advanceToNext(ref highestStart))
						{
							return;
						}

						// Only list 0 was advanced, so the next pass can start from list 1.
						start = 1;
					}
					else
					{
						// next iter == true
						nextIter = false;

						start = 0;
					}


					

				}

			}
			catch(Exception e)
			{
				Logging.errMsg("severe error in search in seachrmgr",e);

				addFrom = old;
			}

		}

		/// <summary>
		/// Packs an item as RenderEngine reads it: content type in bits 60-63, the 20-bit date in
		/// bits 40-59, the item ID in bits 8-39, bit 7 set for several locations and the server ID
		/// in bits 0-5. The fields do not overlap, and sorting orders by type, then date.
		/// </summary>
		private ulong pack(uint id, byte contentType, byte date0, byte date1, byte date2, byte numLoc)
		{
			ulong res = ((ulong)contentType<<60) | ((ulong)date0<<56) | ((ulong)date1<<48) | ((ulong)date2<<40) | ((ulong)id<<8) | myServerID;
			if(ContentUtils.hasLocation(contentType) && numLoc >1)
				res |= 128; // has several locations
			return res;
		}

		/// <summary>
		/// Whole-word search: intersects the word lists of all 5-byte fingerprints in words and
		/// appends one packed ulong per matching item at res[addFrom], its rank at ranks[addFrom],
		/// advancing addFrom. Every word must occur; with isPhrase the words must also stand next
		/// to each other in order. A missing word ends with no hits; on an exception addFrom is
		/// reset so partial results are dropped.
		/// </summary>
		public void searchWord(byte[] words, bool isPhrase, ref ulong[] res, ref int[] ranks, ref int addFrom, SearchFilter filter)
		{
			if(!isInitialized || words == null || words.Length < 5)
				return;

			int old = addFrom;
			try
			{
				int numWords = words.Length / 5;
				RevFwderWord[] revFwder = new RevFwderWord[numWords];
				byte[] word = new byte[5];
				byte[] address = new byte[4];
				for(int i=0;i<numWords;i++)
				{
					Array.Copy(words,i*5,word,0,5);
					if(!pointer.getEntry(word,address))
						return; // not all words exist, sure no result

					byte[] rev = null;
					int size = readRev(ref rev, word[4] & (numRevFiles-1), (address[0] << 24) + (address[1] << 16) + (address[2] << 8) + address[3]);
					if(size <= 4)
						return;
					revFwder[i] = new RevFwderWord(rev,size);
				}

				uint id = 0, found = 0;
				byte date0=0,date1=0,date2=0,contentType=0,numLoc=0,typeMSB=0;
				bool hasAdditional = false;
				int pointerAdditional = 0;

				while(true)
				{
					// Moves every list to at least id; a larger id becomes the new target and the
					// pass is repeated until all lists stand on the same item.
					bool same = true;
					for(int i=0;i<numWords;i++)
					{
						if(!revFwder[i].advanceToId(id,ref found))
							return;
						if(found != id)
						{
							id = found;
							same = false;
						}
					}
					if(!same)
						continue;

					int rank = rankItem(revFwder, isPhrase);
					if(rank >= 0 && contentMgr.getEntry(id, ref date0,ref date1,ref date2, ref contentType, ref numLoc, ref hasAdditional, ref pointerAdditional, ref typeMSB)
						&& isFilterOk(filter,date0,date1,date2, contentType, numLoc, hasAdditional, pointerAdditional, typeMSB) && (!ContentUtils.hasLocation(contentType) || numLoc != 0))
					{
						if(addFrom >= res.Length)
							Array.Resize(ref res, res.Length*2);
						if(addFrom >= ranks.Length)
							Array.Resize(ref ranks, res.Length);
						res[addFrom] = pack(id, contentType, date0, date1, date2, numLoc);
						ranks[addFrom] = rank;
						addFrom++;
					}

					if(!revFwder[0].advanceToNext(ref id))
						return;
				}
			}
			catch(Exception e)
			{
				Logging.errMsg("severe error in word search in searchmgr",e);
				addFrom = old;
			}
		}

		/// <summary>
		/// Ranks the item all lists stand on. Per prio, each hit of the first word is set against
		/// the closest hit of every other word i in that prio, expected i places later: a pair at
		/// most maxHitDistanceToCount apart adds termDistWeight[prio, distance bucket]. With one
		/// word each hit adds termDistWeight[prio, 0]. Returns -1 when isPhrase and no hit of the
		/// first word has all the other words right after it in order.
		/// </summary>
		private static int rankItem(RevFwderWord[] revFwder, bool isPhrase)
		{
			int rank = 0, pos = 0;
			bool phraseFound = false;
			foreach(RevFwderWord r in revFwder)
				r.readPrios();

			for(int prio=0;prio<Consts.numPrios;prio++)
			{
				foreach(RevFwderWord r in revFwder)
					r.resetCheckedPrio();
				for(int n=0;n<revFwder[0].getEntriesInPrio(prio) && revFwder[0].getNthPosInPrio(prio,n,ref pos);n++)
				{
					bool inPhrase = true;
					if(revFwder.Length == 1)
						rank += termDistWeight[prio,0];
					for(int i=1;i<revFwder.Length;i++)
					{
						int delta = revFwder[i].getPosClosestPosDelta(prio,pos+i);
						if(delta <= maxHitDistanceToCount)
							rank += termDistWeight[prio,RevFwderWord.getBucketFromPos(delta)];
						inPhrase &= delta == 0;
					}
					phraseFound |= inPhrase;
				}
			}
			return isPhrase && !phraseFound ? -1 : rank;
		}

		/// <summary>
		/// A null filter accepts everything; the extension check applies only to file entries.
		/// </summary>
		private bool isFilterOk(SearchFilter filter, byte date0, byte date1, byte date2, byte contentType, byte numLocations, bool hasAddtl, int pointerAddtl, byte fileTypeMSB)
		{
			if(filter == null)
				return true;

			if(!filter.isValidDate(date0,date1,date2))
				return false;

			if(!filter.isValidContentType(contentType))
				return false;

			if(contentType == ContentTypes.file)
			{
				DateTime date;
				int docExtension;
				uint fileSize;
				contentMgr.decodeFileEntry(date0,date1,date2,numLocations,hasAddtl,pointerAddtl,fileTypeMSB, out date, out docExtension, out fileSize);
				if(!filter.isValidExtension(docExtension))
					return false;
			}


			return true;
		}
	




		#region IDisposable Members

		public void Dispose()
		{
			close();
		}

		#endregion



		/// <summary>
		/// Closes the pointer table and the abstract and location files; the content table is held
		/// in memory only.
		/// </summary>
		private void close() {
			isInitialized = false;

			if(pointer != null)
				pointer.closeHashTable();
			
			pointer = null;

			
			if(contentMgr != null)
				contentMgr = null;

			closeAbstract();
			closeLocation();
		}

        private static int[,] termDistWeight = new int[Consts.numPrios, Consts.numBuckets]{
             {  100 ,   71 ,   51 ,   36 ,   26 ,   19 ,   13 , 9 , 7 , 5  }, 
             {  140 ,  100 ,   71 ,   51 ,   36 ,   26 ,   19 ,   13,9,7 },
             {  196 ,  140 ,  100 ,   71 ,   51 ,   36 ,   26 ,  19,13,9 },
             {  274 ,  196 ,  140 ,  100 ,   71 ,   51 ,   36  , 26 ,19,13 },
             {  384 ,  274 ,  196 ,  140 ,  100 ,   71 ,   51  , 36, 26, 19 },
             {  538 ,  384 ,  274 ,  196 ,  140 ,  100 ,   71  , 51 ,36 , 26},
             {  753 ,  538 ,  384 ,  274 ,  196 ,  140 ,  100  , 71,  51 ,36}, 
             { 1054 ,  753 ,  538 ,  384 ,  274 ,  196 ,  140  ,100,  71 , 51},
            

         };



	}
}
