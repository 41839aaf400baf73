/*
 * Runs one indexing pass over a library directory and keeps the result crash-safe with two
 * alternating versions, A and B, marked by empty marker files. The constructor works out whether
 * this is a first build and which version was last committed. indexPrepare recovers from any
 * interrupted run, marks the other version as in process, and builds the crawler on a parser, hit
 * collector and forward queue that write forward files into the temp directory. The crawl methods
 * feed that crawler, indexPersist writes the writers into the new version and flushes the queue,
 * reverseMain turns the forward files into reverse tables and the pointer hash, and commit makes
 * the new version current. The crawl and persist steps use objects created in indexPrepare, so it
 * must run first.
 */
using System;
using System.Collections;
using System.IO;

using Synopsis.Globals;

namespace Synopsis.IndexerCore {
	//overall manager for the indexer piece
	public class IndexerMgr {
		/// <summary>
		/// Buffer sizes handed to FwdQueue and HitCollect when indexPrepare builds the pipeline.
		/// </summary>
		private const int bufferSizeFwdQueue = 2097152; //2MB
		private const int bufferSizeHitCollector = 2097152; //2 MB
		/// <summary>
		/// Size of the text buffer allocated in indexPrepare.
		/// </summary>
		private const int bufferSizeData = 5000000; //5MB
		private const int bufferSizeLocWriter = 0x10000; //64k
		private const int maxFileSizeFwdTable = 10485760; //10M. Must be sure to keep in sync with ReverseFwdTable
		private const int maxSizeHashBuilder = 2097152; //2M
		private const int maxSizePointerFile = 5000000; //5M
		
		Crawler crawler;
		FwdQueue queue;
		HitCollect coll;
		TextParser parser;
		ContentMgrWriter contentMgr;
		AbstractMgrWriter abstracter;
		LocationMgrWriter locationMgr;
		String indexDir;
		String tempDir;
		byte[] text;
		bool firstBuild;
		/// <summary>
		/// True when version A is the last committed one; each run writes the opposite version, so
		/// every writer gets !commitedVersionA when it persists.
		/// </summary>
		bool commitedVersionA;
		/// <summary>
		/// Number of forward files the queue spreads hits over; reverseMain walks forward files 0
		/// to fwdFiles-1 in the temp directory.
		/// </summary>
		int fwdFiles;
		int revFiles;
		LocationType myLocType = LocationType.UNKNOWN;

		public IndexerMgr(LocationType locType, String finalIndexDirectory, String tempDirectory) {
			indexDir=finalIndexDirectory;
			tempDir=tempDirectory;
			myLocType = locType;

			// On a first build nothing is committed yet, so the version files are not read.
			firstBuild = getIsFirstTime();

			if(!firstBuild) {
				commitedVersionA = getIsVersionA();
			}
			else {
				// False here makes !commitedVersionA true, so a first build writes and commits
				// version A, matching commit's first-build branch.
				commitedVersionA = false;
			}
		}

		//call everytime start indexer
		//clear in process
		//call rollback if not last commit
		private bool checkForRollbackOk() {
			// An in-process marker means an earlier run stopped between indexPrepare and the end
			// of commit.
			if(!isInProcess()) {
				//no rollback info
				//nothing to do
				return true;
			}
			
			// On a first build there is no committed version to compare with, so any leftover
			// marker goes straight to rollback.
			if(!firstBuild) {
				// The marker names the version that run was building. If it equals the committed
				// version, commitVersion had already written the version file and only marker
				// cleanup was left. Example: A committed, run builds B and writes VERSION_B, so B
				// is now newer, commitedVersionA is false and marker B gives false too, so only
				// cleanup. Without VERSION_B, commitedVersionA stays true and rollback runs.
				if(commitedVersionA==getIsInProcessA()) {
					//the process finished, need to
					//clean up
					removeIsInProcess();
					return true;
				}
			}

			//normal rollback
			if(!rollback()) {
				return false;
			}
			//remove in process files
			removeIsInProcess();

			return true;
		}

		private bool getIsFirstTime() {
			return ConfigMgr.getIsFirstTime(indexDir);
		}

		private bool removeIsInProcess() {
			try {
				// File.Delete does not throw for a missing file, so deleting both markers works
				// when only one exists.
				File.Delete(FileNames.getInProcessApath(indexDir));
				File.Delete(FileNames.getInProcessBpath(indexDir));
			}
			catch(Exception e) {
				Logging.errMsg("could not remove in process files",e);
				return false;
			}
			return true;
		}

		private bool isInProcess() {
			return File.Exists(FileNames.getInProcessApath(indexDir))
				|| File.Exists(FileNames.getInProcessBpath(indexDir));
		}

		/// <summary>
		/// Writes an empty marker naming the version this run is building; FileMode.Create
		/// truncates an existing one.
		/// </summary>
		private bool setIsInProcess(bool isVersionA) {

			FileStream fs=null;
			try {

				if(isVersionA) {
					fs = new FileStream(FileNames.getInProcessApath(indexDir),FileMode.Create,FileAccess.Write);
				}
				else {
					fs = new FileStream(FileNames.getInProcessBpath(indexDir),FileMode.Create,FileAccess.Write);
				}
			}catch(Exception e) {
				if(fs!=null) {
					fs.Close();
				}
				Logging.errMsg("could not commit version",e);
				return false;
			}
			finally {
				if(fs!=null) {
					fs.Close();
				}
			}
			return true;
		}

		//call when indexer successfully indexes everything and
		//all that remains is clean up
		public bool commit() {
			// A first build always commits version A.
			if(firstBuild) {
				return commitVersion(true);
			}
			return commitVersion(!commitedVersionA);
		}

		//enables true or false file and also successfully commits changes
		private bool commitVersion(bool isVersionA) {

			// The version file is written before the in-process markers are removed. A stop
			// between the two steps is then seen by checkForRollbackOk as finished, not rolled
			// back.
			FileStream fs=null;
			try {

				if(isVersionA) {
					fs = new FileStream(FileNames.getVersionApath(indexDir),FileMode.Create,FileAccess.Write);
				}
				else {
					fs = new FileStream(FileNames.getVersionBpath(indexDir),FileMode.Create,FileAccess.Write);
				}
			}catch(Exception e) {
				if(fs!=null) {
					fs.Close();
				}
				Logging.errMsg("could not commit version",e);
				return false;
			}
			finally {
				if(fs!=null) {
					fs.Close();
				}
			}

			//remove bits of things not needed
			if(!removeIsInProcess()) {
				return false;
			}
			// Rollback files are dropped only once the new version is committed, since they are
			// needed to undo an uncommitted run.
			deleteRollbackFiles();

			return true;
		}

		//check for IN_PROCESS A or B
		private bool getIsInProcessA() {

			if(File.Exists(FileNames.getInProcessApath(indexDir))) {
				return true;
			}
			else if(File.Exists(FileNames.getInProcessBpath(indexDir))) {
				return false;
			}

			// Reached only when neither marker exists; callers check isInProcess first, and false
			// is returned here.
			Logging.errMsg("Severe logical error in getIsInProcessA",null);
			return false;
		}

		//check for VERSION_A or VERSION_B, then
		//compare the last modified times
		//for the version files
		private bool getIsVersionA() {

			FileInfo fA = new FileInfo(FileNames.getVersionApath(indexDir));
			FileInfo fB = new FileInfo(FileNames.getVersionBpath(indexDir));

			if(fA.Exists && !fB.Exists) {
				return true;
			}
			else if(!fA.Exists && fB.Exists) {
				return false;
			}

			// When both files exist, the most recently written one is taken as committed, since
			// commitVersion rewrites its file on each commit. Equal times give B.
			return fA.LastWriteTime.Ticks > fB.LastWriteTime.Ticks;
		}

		//called after commit succeeds
		//delete old version files
		private void deleteVersionedFile(String path, bool isVersionA) {
			try {
				// StringUtils.versionPath picks the A or B variant of path from the flag.
				File.Delete(StringUtils.versionPath(path,isVersionA));
			}catch(Exception e) {
				Logging.errMsg("could not delete file"+path, e);
			}
		}

		//called when index failure
		//rollback to last safe state
		private bool rollback() {

			// With no committed version, undoing means emptying the final directory while keeping
			// the library info.
			if(firstBuild) {
				//nothing to rollback to
				try {
					//clean whatever is in final dir
					if(!FileUtils.clearLibDirExceptLibInfo(indexDir)) {
						return false;
					}
				}
				catch(Exception e) {
					Logging.errMsg("could not delete final Index Dir during rollback", e);
					return false;
				}
				return true;
			}

			try {
				// This writer is built only to run its rollback; the address and content tables
				// are passed as null.
				locationMgr = new LocationMgrWriter(myLocType, 
					FileNames.getLocationFile(indexDir),
					null,
					null,
					FileNames.getLocationRollback(indexDir),
					false,
					FileNames.getIeLocationfile(indexDir));
				if(!locationMgr.rollback()) {
					return false;
				}
				locationMgr = null;
				
				// The pointer content file is restored from its rollback file the same way.
				FileHashTable pointerTable = new FileHashTable(null,
					FileNames.getPointerContent(indexDir),
					null,
					FileNames.getFilePathPointerRollback(indexDir),
					false);
				if(!pointerTable.rollback()) {
					return false;
				}
				
				//delete new version files
				deleteOldVersionFiles(!commitedVersionA);
				return true;
			}
			catch(Exception e) {
				Logging.errMsg("could not roll back", e);
				return false;
			}
		}

		private void deleteRollbackFiles() {
			try {
				File.Delete(FileNames.getLocationRollback(indexDir));
			}catch(Exception e) {
				Logging.warnMsg("could not delete rollback file for location", e);
			}

			try {
				File.Delete(FileNames.getFilePathPointerRollback(indexDir));
			}catch(Exception e) {
				Logging.errMsg("could not delete pointer rollback file, continue", e);
			}

			// The IE file's backup belongs to the run it was taken in; left in place, a later
			// rollback would restore it over newer data.
			try {
				File.Delete(LocationMgrWriter.getIeBackupFile(FileNames.getIeLocationfile(indexDir)));
			}catch(Exception e) {
				Logging.warnMsg("could not delete backup of the IE location file", e);
			}

			return;
		}

		/// <summary>
		/// Only the versioned files are listed; the pointer content file is not versioned
		/// (reverseMain versions only the pointer header). Each delete logs its own failure and the
		/// next one still runs.
		/// </summary>
		private void deleteOldVersionFiles(bool deleteVersionA) {
			try {
				deleteVersionedFile(FileNames.getAbstractAddress(indexDir),deleteVersionA);
				deleteVersionedFile(FileNames.getAbstractContent(indexDir),deleteVersionA);
				deleteVersionedFile(FileNames.getContentMgrAddressTable(indexDir),deleteVersionA);
				deleteVersionedFile(FileNames.getContentMgrContentTable(indexDir),deleteVersionA);
				deleteVersionedFile(FileNames.getLocationAddressTable(indexDir),deleteVersionA);
				deleteVersionedFile(FileNames.getLocationContentTable(indexDir),deleteVersionA);
				deleteVersionedFile(FileNames.getPointerHeader(indexDir),deleteVersionA);
			}catch(Exception e) {
				Logging.errMsg("could not delete versioned files, continue", e);
			}
			return;
		}
		
		public bool indexPrepare(int numFwdFiles, int numRevFiles) {
			//make sure directories intact
			//if directories already there, 
			//wipe out
			if(!Directory.Exists(indexDir)) {
				try {
					Directory.CreateDirectory(indexDir);
				}catch(Exception e) {
					Logging.errMsg("could not ensure index directory",e);
					return false;
				}
			}

			// Temp is recreated empty so forward files left by an earlier run are not reversed,
			// since reverseMain processes any forward file it finds.
			if(Directory.Exists(tempDir)) {
				try {
					Directory.Delete(tempDir, true);
				}catch(Exception e) {
					Logging.errMsg("Could not delete temp directory",e);
					return false;
				}
			}
			try {
				Directory.CreateDirectory(tempDir);
			}catch(Exception e) {
				Logging.errMsg("Could not re-create temp directory",e);
				return false;
			}	

			try {
				// Must run before setIsInProcess; the new marker would otherwise look like an
				// interrupted run.
				if(!checkForRollbackOk()) {
					return false;
				}
			}catch(Exception e) {
				Logging.errMsg("error in check for rollback",e);
				return false;
			}

			fwdFiles = numFwdFiles;
			revFiles = numRevFiles;
			
			//create new versions of stuff
			if(firstBuild) {
				if(!setIsInProcess(true)) {
					return false;
				}
			}
			else {
				// The marker names the version this run will write, the one not committed.
				if(!setIsInProcess(!commitedVersionA)) {
					return false;
				}

				//old versions might not have been deleted
				//so clean up what we can
				deleteOldVersionFiles(!commitedVersionA);

				//also clean up files we know we don't need
				deleteRollbackFiles();
			}
			
			try {
				// Pipeline order: parser feeds the hit collector, the collector feeds the forward
				// queue, and the queue writes fwdFiles forward files into temp.
				queue = new FwdQueue(tempDir, fwdFiles, bufferSizeFwdQueue);

				coll = new HitCollect(queue, bufferSizeHitCollector);
				
				parser = new TextParser(coll);
				//data size for storing text of a file
				text = new byte[bufferSizeData];
			
				//prepare content, location, and abstracter
				contentMgr = new ContentMgrWriter(FileNames.getContentMgrAddressTable(indexDir),
					FileNames.getContentMgrContentTable(indexDir),
					false);
				if(firstBuild) {
					contentMgr.createNew();
				}
				else if(!contentMgr.openExisting(commitedVersionA)) {
					return false;
				}
				locationMgr = new LocationMgrWriter(myLocType, 
					FileNames.getLocationFile(indexDir),
					FileNames.getLocationAddressTable(indexDir),
					FileNames.getLocationContentTable(indexDir),
					FileNames.getLocationRollback(indexDir),
					false,
					FileNames.getIeLocationfile(indexDir));
				if(firstBuild) {
					if(!locationMgr.createNew()) {
						return false;
					}
				}
				else if(!locationMgr.openExisting(commitedVersionA)) {
					return false;
				}
				abstracter = new AbstractMgrWriter(FileNames.getAbstractFile(indexDir),
					FileNames.getAbstractAddress(indexDir),
					FileNames.getAbstractContent(indexDir),
					false);
				if(firstBuild) {
					if(!abstracter.createNew()) {
						return false;
					}
				}
				else if(!abstracter.openExisting(commitedVersionA)) {
					return false;
				}

				crawler = new Crawler(parser,abstracter,contentMgr,locationMgr, firstBuild);
			}
			catch(Exception e) {
				Logging.errMsg("error in index prepare",e);
				// Releases whatever was already built so no file stays open after a failed
				// prepare.
				indexCancel();
				return false;
			}

			return true;
		}

		public bool crawlDirectory(String startDir) {
			return crawler.crawlPaths(startDir,indexDir,0);
		}

		public bool crawlSubset(int thisIteration) {
			//crawl the subset.
			bool ret = true;
			ArrayList subsetList;
			try {
				subsetList = locationMgr.getEntriesSubset(thisIteration, 1, 0);
				Logging.infoMsg("Subset Length: " + (subsetList == null ? 0 : subsetList.Count), null);
			}catch(Exception e) {
				Logging.errMsg("could not get subset ",e);
				return false;
			}

			if(subsetList == null || subsetList.Count == 0) {
				Logging.infoMsg("no subs found in iteration ",null);
				return true;
			}
			// A failing directory does not stop the loop; the result is false if any directory
			// failed. The runtime re-raises a ThreadAbortException at the end of its catch block,
			// so an abort still ends the loop.
			foreach(uint dirID in subsetList) {
				try {
					if(!crawler.crawlPaths(null, indexDir, dirID)) {
						ret = false;
					}
				}
				catch(System.Threading.ThreadAbortException e) {
					Logging.warnMsg("thread aborted", e);
					ret = false;
				}
				catch(Exception e) {
					Logging.errMsg("could not crawl successfully",e);
					ret = false;
				}
			}
			return ret;
		}

		public bool crawlDirectoryID(uint dirID) {
			return crawler.crawlPaths(null, indexDir, dirID);
		}

		public bool recrawlAllFiles(LibConfig config) {
			if(firstBuild) {
				foreach(string path in config.seedPaths) {
					// Path.Combine returns path unchanged when it is absolute, so seed paths can
					// be absolute or relative to indexDir.
					string realPath = Path.Combine(indexDir,path);
					if(!crawler.crawlPaths(realPath,indexDir,0)) {
						return false;
					}
				}
				return true;
			}
			// Later builds recrawl from what the crawler already has stored, not from seed paths.
			return crawler.recrawlFiles(indexDir);
		}

		public bool recrawlIeCache() {
			return crawler.recrawlIeCache();
		}

		public bool recrawlAllEmails(EmailWrapper wrapper, ArrayList excludeFolders) {
			return crawler.recrawlEmails(wrapper, excludeFolders);
		}

		//cancel crawl
		public void indexCancel() {

			// Drops everything without persisting; the in-process marker stays, so the next
			// indexPrepare rolls this run back.
			crawler = null;
			if(locationMgr != null) {
				try {
					locationMgr.Dispose();
				}catch(Exception) {
				}
			}
			locationMgr = null;
			if(abstracter != null) {
				try {
					abstracter.Dispose();
				}catch(Exception) {
				}
			}
			abstracter = null;
			if(contentMgr!=null) {
				contentMgr = null;
			}
			if(parser!=null) {
				try {
					parser.Dispose();
				}catch(Exception) {
				}
			}
			parser = null;
			text = null;
			
			if(coll!=null) {
				try {
					coll.Dispose();
				}catch(Exception) {
				}
			}
			coll = null;
			if(queue!=null) {
				try {
					queue.Dispose();
				}catch(Exception) {
				}
			}
			queue = null;

			// Forces a collection so released buffers and any mapped files are freed at once.
			System.GC.Collect();
		}

		//ok crawl
		public bool indexPersist() {

			bool crawlCompleted = true;

			crawler = null;
			if(locationMgr!=null) {
				// Writers persist into the uncommitted version. Every step runs even after a
				// failure so all objects are released, and any failure makes the result false.
				crawlCompleted=locationMgr.persist(!commitedVersionA);
			}
			else {
				crawlCompleted=true;
			}
			locationMgr = null;

			if(abstracter!=null)	{
				if(!abstracter.persist(!commitedVersionA)) {
					crawlCompleted=false;
				}
				abstracter = null;
			}
		
			if(contentMgr!=null) {
				if(!contentMgr.persist(!commitedVersionA)) {
					crawlCompleted=false;
				}
				contentMgr=null;
			}

			if(parser!=null) {
				try {
					parser.Dispose();
				}catch(Exception) {
					crawlCompleted=false;
				}
			}
			parser = null;
			text = null;
			
			if(coll!=null) {
				try {
					// The collector was built on the queue, so its hits are dumped before the
					// queue is closed.
					coll.dumpAll();
				}catch(Exception) {
					crawlCompleted=false;
				}
			}

			if(coll!=null) {
				try {
					coll.Dispose();
				}catch(Exception) {
					crawlCompleted=false;
				}
			}
			coll = null;
			
			if(queue!=null) {
				try {
					queue.close();
				}catch(Exception) {
					crawlCompleted=false;
				}
			}
			if(queue!=null) {
				try {
					queue.Dispose();
				}catch(Exception) {
					crawlCompleted=false;
				}
			}
			queue = null;

			System.GC.Collect();

			return crawlCompleted;
		}

		public bool reverseMain() {

			FileHashTable tempPointerHashTable=null;

			try {
	
				// On a first build, reverse passes collect pointers in _pointer.bin in temp, which
				// the FileHashGenerator step below reads.
				tempPointerHashTable = new FileHashTable(FileNames.getPointerHeader(indexDir),
					FileNames.getPointerContent(indexDir),
					Path.Combine(tempDir,"_pointer.bin"),
					FileNames.getFilePathPointerRollback(indexDir),
					firstBuild);
				if(!firstBuild) {
					tempPointerHashTable.openExistingFileHash(commitedVersionA);
				}

				//for each file build the reverse table
				//one forward file at a time
				for(int i=0;i<fwdFiles;i++) {
					
					//get the right file
					System.String fwdFileNameActual = FileNames.getFwdFilePath(tempDir,i);
			
					// A forward file may be missing and is then skipped.
					if(File.Exists(fwdFileNameActual)) {
						//file exists, so needs to be reversed
						ForwardSplitter tempFwdSplitter = new ForwardSplitter();
						// splitTable returns how many pieces of at most maxFileSizeFwdTable bytes
						// it made; 1 means the original file is used unsplit.
						int numReallyUsed = tempFwdSplitter.splitTable(fwdFileNameActual,
							tempDir,
							fwdFiles,
							maxFileSizeFwdTable);

						//get rid of tempFwdSplitter
						if(numReallyUsed>1) {
							tempFwdSplitter = null;
							//have to collect to get rid of mapped file
							System.GC.Collect();
						}

						for(int k=0;k<numReallyUsed;k++) {

							System.String correctedFilePath=null;
							if(numReallyUsed==1) {
								correctedFilePath = fwdFileNameActual;
							}
							else {
								correctedFilePath = FileNames.getFwdFilePathSub(tempDir,k);
							}

							byte[] fwdTableData = null;
							FileStream fs = null;
							try {
								fs = new FileStream(correctedFilePath,FileMode.Open);
								fwdTableData= new byte[fs.Length];
								fs.Read(fwdTableData,0,(int)fs.Length);

							}catch(Exception except) {
								Logging.errMsg("err before rethrow",except);
								throw new Exceptions.ExceptionIndexer("could not open forward file succesfully",except);
							}finally {
								if(fs!=null) {
									fs.Close();
								}
							}

							ReverserFirst rf = new ReverserFirst(tempPointerHashTable, 
								FileNames.getFwdInfo(tempDir));

							if(firstBuild) {
								// Each piece gets its own slot among numReallyUsed * fwdFiles.
								// Example: fwdFiles = 4 and file 2 split into 3 gives 12 slots,
								// with pieces at slots 2, 6 and 10.
								rf.processFwd(fwdTableData, indexDir, revFiles, numReallyUsed * fwdFiles, k * fwdFiles + i);
							}
							else {
								rf.processFwdUpdate(fwdTableData, indexDir, revFiles, numReallyUsed * fwdFiles, k * fwdFiles + i);
							}

							//free up memory
							fwdTableData = null;
							rf = null;
							//have to collect to get rid of mapped file
							System.GC.Collect();
						}
						
						//clean up
						if(numReallyUsed>1) {
							// Piece names depend only on k, so pieces are deleted before the next
							// forward file is split into the same names.
							for(int k=0;k<numReallyUsed;k++) {
								try {
									File.Delete(FileNames.getFwdFilePathSub(tempDir,k));
								}catch(Exception e) {
									Logging.errMsg("err before rethrow",e);
									throw new Exceptions.ExceptionIndexer("could not delete temp split files",e);
								}
							}
						}
					}

					
				}//got all reverse tables
								
			}catch(Exception e) {
				Logging.errMsg("error in reverse main ",e);
				if(tempPointerHashTable!=null) {
					tempPointerHashTable.close(false,false);
				}
				return false;
			}finally {
				if(tempPointerHashTable!=null) {
					tempPointerHashTable.close(true,!commitedVersionA);
				}
			}

			//build the file hash
			try {
				// Only a first build generates the pointer file, writing the new version's header
				// and the shared content file from _pointer.bin.
				if(firstBuild) {
					FileHashGenerator pointerTable = null;
					try {
						pointerTable = new FileHashGenerator(maxSizeHashBuilder);
						pointerTable.generatePointers(Path.Combine(tempDir,"_pointer.bin"),
							tempDir,
							maxSizePointerFile,
							StringUtils.versionPath(FileNames.getPointerHeader(indexDir), !commitedVersionA),
							FileNames.getPointerContent(indexDir));
					}catch(Exception e) {
						Logging.errMsg("could not create pointer file", e);
						if(pointerTable!=null) {
							pointerTable.cleanup(Path.Combine(tempDir,"_pointer.bin"));
						}
						return false;
					}finally {
						if(pointerTable!=null) {
							pointerTable.cleanup(Path.Combine(tempDir,"_pointer.bin"));
						}
						pointerTable = null; 
						//have to collect to get rid of mapped file
						System.GC.Collect();
					}
				}
			}catch(Exception e) {
				Logging.errMsg("Error in building file hash",e);
				return false;
			}
			return true;
		}
	
		//clean up temp directory
		public bool cleanupTemp() {
			// Empties temp by deleting and recreating it, so it exists for the next run.
			try {
				Directory.Delete(tempDir,true);
			}catch(Exception e) {
				Logging.errMsg("could not delete temp dir",e);
				return false;
			}
			try {
				Directory.CreateDirectory(tempDir);
			}catch(Exception e) {
				Logging.errMsg("could not re-create temp dir",e);
				return false;
			}

			return true;
		}

		//dump all the files in the table
		public void _dump() {
			crawler._testloc();
		}
		public ArrayList _dumpAllFiles(String baseDir) {
			return crawler._getAllFiles(baseDir);
		}
	}
}
