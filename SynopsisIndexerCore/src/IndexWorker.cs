/*
 * Runs one indexing pass over one library directory and reports the outcome through four events.
 * work() raises IndexingStart and creates a SingleLibIndexer over the library and the configured
 * temp directory. It then takes the lock, initializes the indexer for the location type, and runs
 * a full crawl (with the email wrapper) or a partial crawl depending on IsFullIndex. Finally it
 * writes the log and raises success or failure. If the lock cannot be taken, IndexingLocked is
 * raised instead. On an exception the error is logged, the lock is force-released and failure is
 * raised, unless an outcome event had already been raised.
 */
using System;

using Synopsis.Globals;
using Synopsis.Exceptions;


namespace Synopsis.IndexerCore
{
	/// <summary>
	/// Summary description for IndexWorker.
	/// </summary>
	public class IndexWorker
	{
		public event IndexingStartEventHandler IndexingStart;
		public event IndexingSuccessEventHandler IndexingSuccess;
		public event IndexingFailureEventHandler IndexingFailure;
		public event IndexingLockedEventHandler IndexingLocked;
		
		private string libDir;
		private LocationType doIndexLocationType;
		private EmailWrapper emailWrapper;
		/// <summary>
		/// Full indexing is the default. The three-argument constructor keeps it, and the
		/// IsFullIndex setter can change it between calls to work.
		/// </summary>
		private bool isFullIndex = true;
		
		public IndexWorker(string libPath, LocationType indexLocType, EmailWrapper wrapper)
		{
			libDir=libPath;
			doIndexLocationType=indexLocType;
			emailWrapper = wrapper;
		}

		public IndexWorker(string libPath, LocationType indexLocType, EmailWrapper wrapper, bool isFullIdx)
		{
			libDir=libPath;
			doIndexLocationType=indexLocType;
			emailWrapper = wrapper;
			isFullIndex = isFullIdx;
		}

		public bool IsFullIndex
		{
			get { return isFullIndex; }
			set { isFullIndex = value; }
		}

		/// <summary>
		/// Handlers run directly on the thread calling work. An exception thrown by a handler lands
		/// in work's catch blocks.
		/// </summary>
		private void OnIndexingStart()
		{
			if (IndexingStart != null) 
				IndexingStart();
		}
		private void OnIndexingSuccess()
		{
			if (IndexingSuccess != null) 
				IndexingSuccess();
		}
		private void OnIndexingFailure()
		{
			if (IndexingFailure != null) 
				IndexingFailure();
		}	
		private void OnIndexingLocked()
		{
			if (IndexingLocked != null) 
				IndexingLocked();
		}

		/// <summary>
		/// Runs one indexing pass on the library; on any exception the lock is force-released and
		/// failure is raised, unless an outcome was raised already.
		/// </summary>
		public void work()
		{
			SingleLibIndexer lib = null;
			// Set once the outcome is raised, so a throwing listener does not add a failure.
			bool raised = false;
			try 
			{
				OnIndexingStart();
				lib = new SingleLibIndexer(libDir, ConfigMgr.tempDir());
				// When the lock is not acquired, nothing is initialized or crawled; only
				// IndexingLocked is raised.
				if (lib.acquireLock()) 
				{
					bool ok = false;
					if (lib.init(doIndexLocationType)) 
					{
						if (isFullIndex) 
						{
							Logging.infoMsg("Start indexing full update on library "+libDir);
							if (!lib.crawlAll(emailWrapper)) 
							{
								Logging.errMsg("crawl not successful "+libDir);
							} 
							else 
							{
								ok = true;
							}
						}
						else 
						{
							Logging.infoMsg("Start indexing partial update on library "+libDir);
							if (!lib.crawlPartial()) 
							{
								Logging.errMsg("partial not successful "+libDir);
							} 
							else 
							{
								ok = true;
							}
						}
					} 
					else 
					{
						Logging.errMsg("init of idx not successful "+libDir);
					}
					// The log is written for both outcomes, including a failed init, before the
					// indexer reference is dropped.
					lib.writeLog(ok);
					lib = null;
					GC.Collect();
					// Set before the outcome handler runs, so if the handler throws, the catch
					// neither raises failure a second time nor force-releases the lock, because
					// lib is already null.
					raised = true;
					if (ok)
						OnIndexingSuccess();
					else
						OnIndexingFailure();
				}
				else
				{
					raised = true;
					OnIndexingLocked();
				}
			} 
			catch (System.Threading.ThreadAbortException e) 
			{
				Logging.warnMsg("init of idx not successful, thread abort "+libDir, e);
				// A non-null lib means the exception came before the normal path cleared it, so
				// the lock may still be held.
				if (lib!=null)
					lib.releaseLockForced();
				lib = null;
				GC.Collect();
				if (!raised)
					OnIndexingFailure();
			}
			catch (Exception e) 
			{
				Logging.errMsg("init of idx not successful "+libDir, e);
				if (lib!=null)
					lib.releaseLockForced();
				lib = null;
				GC.Collect();
				if (!raised)
					OnIndexingFailure();
			} 
		}
	}
}
