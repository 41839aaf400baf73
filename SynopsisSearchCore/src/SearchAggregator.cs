using System;
using System.Collections;
using Synopsis.Globals;
using System.Threading;

namespace Synopsis.SearchCore
{
    public class SearchAggregator
    {
        #region Fields

        public bool doRemote = false;
        /// <summary>
        /// These masks are not used.
        /// </summary>
        private const ulong m1 = 0xf0000000000000ff;
        private const ulong m2 = 0x0ffffffff0000000;
        private const ulong m3 = 0x000000000fffff00;
        private const ulong mCtype = 0xf000000000000000;        //content type mask

        private const int defaultSearchResBufferSize = 1024;
        private const int maxNumSearchMgr = 64;
        private const int pollIntervalMS = 10000;
        private const int firstPollAfterMs = 20000;
        private const int multiplePollUpdateSearchMgr = 6;

        private int curMaxSearchMgr;                //tells how many search managers are allocated
        /// <summary>
        /// curMaxSearchMgr only grows until the manager table is cleared; curNumSearchMgr drops
        /// when a manager fails to load.
        /// </summary>
        private int curNumSearchMgr;                //tells how many search managers are currently alive, different from above in case one died
        private SearchMgr[] searchMgrs;
        private int numMgrsRequested;
        private int numMgrsDone;

        private Timer updatePoller;           //Thread that polls for changes in .exe.Config file
        private int curPoll = 0;
        private bool isInUpdate = false;

        #endregion

        #region Properties

        public bool LibsLoaded
        {
            // Non-short-circuit & is harmless here. This stays false until at least one load was
            // requested and every requested load has called back.
            get { return numMgrsRequested > 0 & numMgrsDone >= numMgrsRequested; }
        }

        #endregion

        #region Methods

        //CONSTRUCTOR; new SearchAggregator
        public SearchAggregator()
        {
            searchMgrs = new SearchMgr[maxNumSearchMgr];
            curMaxSearchMgr = 0;
            curNumSearchMgr = 0;

            //create polling thread
            TimerCallback method = new TimerCallback( updatePoller_Elapsed );
            // The first poll runs after 20 s, then every 10 s, on a thread-pool thread.
            updatePoller = new Timer( method, null, firstPollAfterMs, pollIntervalMS );
        }

        //DESTRUCTOR;
        public void shutdown()
        {
            // Stopping the timer does not wait for a callback that is already running; such a
            // callback can still see searchMgrs as null.
            if (updatePoller != null)
                updatePoller.Change(Timeout.Infinite, Timeout.Infinite);
            updatePoller = null;
            searchMgrs = null;
        }

        private bool allocateSearchMgrNum(ref int freeSlot)
        {
            if (curNumSearchMgr == maxNumSearchMgr)
                return false;

            // Fresh slots are handed out in order first; only after all 64 have been used once are
            // freed slots reused.
            if (curMaxSearchMgr < maxNumSearchMgr)
            {
                freeSlot = curMaxSearchMgr;
                ++curMaxSearchMgr;
                ++curNumSearchMgr;
                return true;
            }

            for (int i = 0; i < maxNumSearchMgr; ++i)
            {
                if (searchMgrs[i] == null)
                {
                    freeSlot = i;
                    ++curNumSearchMgr;
                    return true;
                }
            }
            return false;
        }

        public delegate int AsyncInit();
        /// <summary>
        /// Runs on a thread-pool thread. init returns Int32.MaxValue on success and the manager's
        /// slot number on failure, and the failed manager is freed. The counters and slots are
        /// changed under the lock on this aggregator.
        /// </summary>
        private void loadCallbackMethod(IAsyncResult ar)
        {
            AsyncInit del = (AsyncInit)ar.AsyncState;
            int mgrNo = del.EndInvoke(ar);
            lock (this)
            {
                ++numMgrsDone;
                if (mgrNo != Int32.MaxValue)
                {
                    // A reload may have reset the table meanwhile; the slot is freed only while it
                    // still holds the manager of this load.
                    SearchMgr mgr = (SearchMgr)del.Target;
                    mgr.Dispose();
                    if (searchMgrs[mgrNo] == mgr)
                    {
                        searchMgrs[mgrNo] = null;
                        --curNumSearchMgr;
                    }
                }
            }
        }

        /// <summary>
        /// Loads all lib files that are supplied in the arraylist libPath
        /// non-blocking: loads each searchmgr (lib) in an extra thread
        /// </summary>
        public void loadSearchMgrs( ArrayList libPaths )
        {
            // Unless remote libs are allowed, non-local lib paths are removed before loading.
            if (!doRemote)
                libPaths = FileUtils.filterLocalLibs(libPaths);

            foreach( string singleLibPath in libPaths )
            {
                if( !loadSearchMgr( singleLibPath ) )
                    Logging.errMsg( "could not load lib " + singleLibPath, null );
            }
        }

        /// <summary>
        /// increments the number of libs that are (re)loaded at the moment
        /// loads one search manager
        /// </summary>
        private bool loadSearchMgr(string libPath)
        {
            int mgrNo = 0;
            lock (this)
            {
                if (allocateSearchMgrNum(ref mgrNo))
                {
                    // Counted before BeginInvoke, so LibsLoaded cannot turn true between starting this
                    // load and its callback.
                    numMgrsRequested++;
                    searchMgrs[mgrNo] = new SearchMgr(libPath, (byte)mgrNo);
                    AsyncInit init = searchMgrs[mgrNo].init;
                    // The delegate is passed as state so the callback can call EndInvoke on it.
                    init.BeginInvoke( new AsyncCallback(loadCallbackMethod), init);
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Searches every loaded library: n-gram keys (bit 7 of the first key byte set) through the
        /// n-gram search, whole-word keys through the word search. results gets the packed items
        /// sorted ascending by content type, then (word search) rank, then date, as RenderEngine
        /// walks each type block downward from its top; searchStats[type] counts the items of each
        /// of the 16 content types. An empty query or no library gives no results.
        /// </summary>
        public int search(byte[] seeds, SearchFilter filter, bool isPhrase, ref ulong[] results, ref int[] searchStats)
        {
            SearchMgr[] mgrs = searchMgrs;
            ulong[] res = new ulong[defaultSearchResBufferSize];
            int[] ranks = new int[defaultSearchResBufferSize];
            int num = 0;
            bool isWord = seeds != null && (seeds[0] & 0x80) == 0;

            for (int i = 0; seeds != null && seeds.Length >= 5 && mgrs != null && i < curMaxSearchMgr; ++i)
            {
                SearchMgr mgr = mgrs[i];
                if (mgr == null)
                    continue;
                if (isWord)
                    mgr.searchWord(seeds, isPhrase, ref res, ref ranks, ref num, filter);
                else
                    mgr.searchNgram(seeds, ref res, ref num, filter);
            }

            results = new ulong[num];
            searchStats = new int[16];
            ulong[] keys = new ulong[num];
            for (int i = 0; i < num; ++i)
            {
                results[i] = res[i];
                searchStats[res[i] >> 60]++;
                if (isWord) // type, rank, 20-bit date
                    keys[i] = (res[i] & mCtype) | ((ulong)ranks[i] << 20) | ((res[i] >> 40) & 0xfffff);
            }
            if (isWord)
                Array.Sort(keys, results);
            else
                Array.Sort(results);
            return num;
        }

        /// <summary>
        /// Reads a thumbnail from the disk, returns the name in string path and stores the content of the file in content
        /// </summary>
        public bool readThumbnailPath(uint baseID, ref byte[] content, out string path, bool isSmall, byte searchMgrNum, byte[] key)
        {
            try
            {
                // An unknown manager number or a freed slot throws here, and the exception is
                // logged and reported as false.
                return searchMgrs[searchMgrNum].getThumbnail(baseID, out path, isSmall, ref content, key);
            }
            catch (Exception e)
            {
                path = string.Empty;
                Logging.errMsg("could not read thumbnail", e);
                return false;
            }
        }

        public void closeTempStreams()
        {
            // Closes the open streams of every live manager; empty slots are skipped.
            for (int i = 0; i < maxNumSearchMgr; ++i)
            {
                if (searchMgrs[i] != null)
                {
                    searchMgrs[i].closeAbstract();
                    searchMgrs[i].closeLocation();
                    searchMgrs[i].closePointerTable();
                }
            }
        }

        /// <summary>
        /// Reads a memory/random memory file.
        /// </summary>
        /// <param name="baseID">The base ID to seek.</param>
        /// <param name="content">The variable to store the content in, ref parameter so memory only has to be allocated once.</param>
        /// <param name="searchMgrNum">The search mgr number to</param>
        /// <returns>The length compared to content's array length.</returns>
        public int readAbstract( uint baseID, ref byte[] content, byte searchMgrNum , byte[] key)
        {
            try
            {
                return searchMgrs[searchMgrNum].readAbstract(baseID, ref content, key);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not read abstract", e);
                return 0;
            }
        }

        /// <summary>
        /// Reads the pointer entry.
        /// </summary>
        /// <param name="contentID">The contentID to lookup.</param>
        /// <param name="locationID">Should be in docLocation.</param>
        /// <param name="searchMgrNum">The search mgr used.</param>
        /// <returns>False if the enty does not exist.</returns>
        public bool readLocationId( uint contentID, byte searchMgrNum , out uint locationID)
        {
            // These readers have no try/catch, so a null or freed manager slot throws to the
            // caller.
            return searchMgrs[searchMgrNum].readLocationId(contentID, out locationID );
        }

        /// <summary>
        /// Reads entry form location file.
        /// </summary>
        /// <param name="locID">Location ID to lookup</param>
        /// <param name="container">The container in Globals.GenericAddress</param>
        /// <param name="searchMgrNum">SearchMgrNum to use.</param>
        /// <returns>False if entry was not found.</returns>
        public bool readLocationDetail( uint locID, out GenericAddress container , byte searchMgrNum)
        {
            return searchMgrs[ searchMgrNum ].readLocationDetail(locID, out container );
        }

        public bool readLocationInfo(uint contentID, out GenericAddress adr, out GenericAddress container, byte searchMgrNum, out byte[] key)
        {
            return searchMgrs[searchMgrNum].readLocationInfo(contentID, out adr, out container, out key);
        }

        public bool readInfoFile(uint contentID, out DateTime date, out int docExtension, out uint fileSize, byte searchMgrNum)
        {
            return searchMgrs[searchMgrNum].getEntryFile(contentID, out date, out docExtension, out fileSize);
        }
        public bool readInfoSurfhistory(uint contentID, out DateTime date, out uint fileSize, byte searchMgrNum)
        {
            return searchMgrs[searchMgrNum].getEntrySurfhistory(contentID, out date, out fileSize);
        }
        public bool readInfoFilename(uint contentID, out DateTime date, byte searchMgrNum)
        {
            return searchMgrs[searchMgrNum].getEntryFilename(contentID, out date);
        }
        public bool readInfoEmail(uint contentID, out DateTime date, out EmailObjectType emailType, out int numAttachments, byte searchMgrNum)
        {
            return searchMgrs[searchMgrNum].getEntryEmail(contentID, out date, out emailType, out numAttachments);
        }
        public bool readInfoEmailAdr(uint contentID, out DateTime date, byte searchMgrNum)
        {
            return searchMgrs[searchMgrNum].getEntryEmailAdr(contentID, out date);
        }
        #endregion

        #region UpdateSearchmgr
        /// <summary>
        /// Loads/Kills search mgrs if update triggered by frontend. Poll for update of search mgrs.
        /// </summary>
        /// <param name="x">not used</param>
        private void updatePoller_Elapsed(object x)
        {
            Logging.infoMsg("Frontend poll requested", null);
            try
            {
                updateSearchMgrs();
            }
            catch (Exception e)
            {
                Logging.errMsg("could not update, severe error", e);
            }
        }

        /// <summary>
        /// Updates the lib, if lib name(s) were changed. Otherwise polls every x seconds for updates.
        /// </summary>
        private void updateSearchMgrs()
        {
            // Skips the run when the previous one is still busy; the flag is read before the lock,
            // so the lock still keeps updates one at a time.
            if (isInUpdate)
                return;

            lock (updatePoller)
            {
                isInUpdate = true;
                try
                {
                    //the update is done synchronously due to maximum resource usage
                    if (ConfigMgr.userConfigChanged())
                    {
                        //kill them all!
                        Logging.infoMsg("user config change detected", null);
                        // Every manager is disposed; a load still running frees its slot only
                        // while the slot holds its own manager.
                        lock (this)
                        {
                            for (int i = 0; i < maxNumSearchMgr; ++i)
                            {
                                if (searchMgrs[i] != null)
                                    searchMgrs[i].Dispose();
                                searchMgrs[i] = null;
                            }

                            curMaxSearchMgr = 0;
                            curNumSearchMgr = 0;
                        }

                        // The checkpoint is set after the reload, so this change is not detected again
                        // on the next poll.
                        ConfigMgr.forceUpdateUserConfig();
                        ConfigMgr.setUserConfigCheckpoint();
                        loadSearchMgrs(ConfigMgr.activeLibPaths());
                    }
                    else
                    {
                        // Managers are checked for updates only every 6 polls, that is every 60 s at a
                        // 10 s interval.
                        ++curPoll;
                        if (curPoll >= multiplePollUpdateSearchMgr)
                        {
                            Logging.infoMsg("poll propagated to update all search mgrs", null);
                            curPoll = 0;
                            for (int i = 0; i < maxNumSearchMgr; ++i)
                            {
                                if (searchMgrs[i] != null)
                                    searchMgrs[i].checkUpdate();
                            }
                        }
                    }
                }
                finally
                {
                    // Reset even if an exception escapes, so later polls update again.
                    isInUpdate = false;
                }
            }
        }
        #endregion
    }
}
