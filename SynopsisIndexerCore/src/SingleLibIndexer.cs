/*
 * Runs one indexing job for a single library. preCheckOk and init load and check the library
 * config: the machine serial, the enabled location type and, for email, the logged-in user.
 * acquireLock takes the library lock, and each crawl method then runs prepare, its crawl step and
 * finish. finish persists the index, builds the reverse part, commits, releases the lock and
 * cleans the temp folder. While a crawl runs, free-space watches under this instance's token cover
 * the library and temp folders. writeLog afterwards clears or extends the library's error history.
 */
using System;

using Synopsis.Globals;
using System.IO;

using Synopsis.Exceptions;

namespace Synopsis.IndexerCore
{
    public class SingleLibIndexer
    {
        string myLib;

        string myTemp;

        LibConfig libConfig;

        LibIndexConfig libIndexConfig = null;

        Uri baseUri;

        LocationType myLocType;

        IndexLocker indexLocker;

        /// <summary>
        /// A unique token per instance, so removeWatch drops only this instance's watch orders.
        /// </summary>
        string observerToken = Guid.NewGuid().ToString();


        public SingleLibIndexer(string libPath, string tempPath)
        {
            this.myLib = libPath;
            this.myTemp = tempPath;
            // The trailing backslash makes the base URI a folder, so relative seed paths resolve
            // inside the library rather than replacing its last segment.
            baseUri = new Uri(libPath + @"\", true);
        }

        public bool preCheckOk()
        {
            try
            {
                //1. exists
                try
                {
                    // The library config must load and not be null.
                    libConfig = ConfigMgr.getLibConfig(myLib);
                }
                catch (Exception e)
                {
                    Logging.errMsg("could not read lib config", e);
                    return false;
                }

                
                if (libConfig == null)
                {
                    return false;
                }
                //2. os serial
                if (libConfig.osSerial == null || libConfig.osSerial == String.Empty)
                {
                    //not set, ok
                }
                else
                {
                    // A serial that is set must equal this machine's serial.
                    if (libConfig.osSerial != ConfigMgr.getOsSerial())
                    {
                        //hm, os serial mismatch? don't handle.
                        return false;
                    }
                }
                //well.
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("severe err in precheckok", e);
                return false;
            }
        }

        public bool acquireLock()
        {
            this.indexLocker = new IndexLocker(this.myLib);
            if (!this.indexLocker.acquireLock())
            {                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reuses the config loaded by preCheckOk when there is one, and loads it otherwise.
        /// </summary>
        public bool init(LocationType locType)
        {
            this.myLocType = locType;

            //1. get libconfig
            if (libConfig == null)
            {
                try
                {
                    libConfig = ConfigMgr.getLibConfig(myLib);
                }
                catch (Exception e)
                {
                    Logging.errMsg("could not read lib config", e);
                    return false;
                }
            }

            if (libConfig == null)
            {
                return false;
            }

            //2. should read?
            if (libConfig.numberForwardFiles <= 0)
            {
                // A library needs at least one forward and one reverse file.
                return false;
            }
            if (libConfig.numberReverseFiles <= 0)
            {
                return false;
            }

            // The requested location type must be enabled in the config; email also requires the
            // configured user to be logged in. Types without a case pass this step.
            switch(locType)
            {
                case LocationType.File:
                    if (!libConfig.doIndexFiles)
                    {
                        Logging.warnMsg("tried to index files, but no files to index in lib", null);
                        return false;
                    }
                    break;
                case LocationType.Email:
                    if (!libConfig.doIndexEmails)
                    {
                        Logging.warnMsg("tried to index emails, but no emails to index in lib", null);
                        return false;
                    }
                    if (libConfig.emailUser != ConfigMgr.getLoggedInUser())
                    {
                        Logging.warnMsg("tried to index emails, but wrong user", null);
                        return false;
                    }
                    // As in preCheckOk, an empty or missing osSerial allows any machine.
                    if (libConfig.osSerial != null && libConfig.osSerial != String.Empty &&  libConfig.osSerial != ConfigMgr.getOsSerial())
                    {
                        Logging.warnMsg("user matched, but osserial not", null);
                        return false;
                    }
                    Logging.infoMsg("indexing of emails allowed", null);
                    break;
                case LocationType.IeCache:
                    if (!libConfig.doIndexIeCache)
                    {
                        Logging.warnMsg("tried to index ie cache, but no index ie cache in libconfig", null);
                        return false;
                    }
                    break;
            }


            //3. get indexconfig
            try
            {
                // The index config is loaded last; prepare needs both configs.
                libIndexConfig = ConfigMgr.getLibIndexConfig(myLib);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not read lib index config", e);
                return false;
            }
            if (libIndexConfig == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// get temp, ready etc
        /// </summary>
        bool prepare(out IndexerMgr mgr)
        {
            mgr = null;
            
            
            if (this.libConfig == null || this.libIndexConfig == null)
            {
                Logging.errMsg("try to prepare, but libConfig or indexconfig not initialized",null);
                return false;
            }

            //create indexermgr
            try
            {
                mgr = new IndexerMgr(this.myLocType, this.myLib, this.myTemp);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not create IndexerMgr", e);
                mgr = null;
                return false;
            }
            //prepare
            try
            {
                // A failed prepare is cancelled here, while an exception only logs (see below).
                if (!mgr.indexPrepare(libConfig.numberForwardFiles, libConfig.numberReverseFiles))
                {
                    mgr.indexCancel();
                    mgr = null;
                    GC.Collect();
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not prep index", e);
                //esp allocation of index failed run out of mem but still approvd file falls through to here
                //so we don't need to explicit ask for cancel.
                return false;
            }              

            return true;
        }

        /// <summary>
        /// Steps in order: persist, build the reverse part, commit, release the lock, clean the
        /// temp folder. Only a persist failure cancels; a later failure returns false and can leave
        /// the lock held, which Dispose or releaseLockForced can release.
        /// </summary>
        bool finish(ref IndexerMgr mgr)
        {
            try
            {
                // Adds a second pair of watch orders under the same token; the finally below
                // removes every order with that token, so none remain once finish returns.
                setWatch();
                ProgressMonitor.setLastArea(ContentAccess.getString("index_finalize"));
                if (!mgr.indexPersist())
                {
                    mgr.indexCancel();
                    mgr = null;
                    GC.Collect();
                    return false;
                }

                if (!mgr.reverseMain())
                {
                    return false;
                }

                if (!mgr.commit())
                {
                    return false;
                }

                //release lock
                if (!this.indexLocker.releaseLock())
                {
                    return false;
                }

                //cleanup tempdir
                if (!mgr.cleanupTemp())
                {
                    return false;
                }

                // Clearing through ref also drops the caller's reference to the manager.
                mgr = null;
                GC.Collect();


                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not finish ", e);
                return false;
            }
            finally
            {
                removeWatch();
            }
        }

        /// <summary>
        /// Releases the library lock if a failed run still holds it.
        /// </summary>
        public void Dispose()
        {
            if (indexLocker != null && indexLocker.isLocked())
            {
                indexLocker.releaseLock();
            }
        }

        /// <summary>
        /// Releases without checking isLocked, unlike Dispose; errors are logged and not thrown.
        /// </summary>
        public void releaseLockForced()
        {
            try
            {
                if (indexLocker != null)
                {
                    indexLocker.releaseLock();
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not release lock", e);
            }
        }
       
        public bool crawlPartial()
        {
            try
            {
                setWatch();
                IndexerMgr mgr;
                if (!prepare(out mgr))
                {
                    mgr = null;
                    return false;
                }

                //recrawl a subset
                if (this.libIndexConfig.lastPartialIndex < 0)
                {
                    // A negative index means no partial run has happened yet, so the cycle starts
                    // at subset 0.
                    this.libIndexConfig.lastPartialIndex = 0;
                    this.libIndexConfig.lastPartialSubIndex = 0;
                }
                else
                {
                    libIndexConfig.lastPartialIndex++;
                }

                // Wraps after 1023, so subsets 0 to 1023 repeat in turn; for example, 1023 goes to
                // 1024 and then back to 0.
                if (this.libIndexConfig.lastPartialIndex >= 1024)
                {
                    this.libIndexConfig.lastPartialIndex = 0;
                }


                try
                {
                    // The advanced index is only saved after a successful finish, so a failed run
                    // repeats the same subset next time.
                    if (!mgr.crawlSubset(libIndexConfig.lastPartialIndex))
                    {
                        mgr.indexCancel();
                        mgr = null;
                        GC.Collect();
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Logging.errMsg("could not crawl subset ", e);
                    mgr.indexCancel();
                    mgr.cleanupTemp();
                    mgr = null;
                    return false;
                }

                // The lock and temp handling happen inside finish.
                if (!finish(ref mgr))
                {
                    return false;
                }

                //save index config so next subsequent partial will crawl next part of lib
                return ConfigMgr.setLibIndexConfig(libIndexConfig, this.myLib);
            }
            finally
            {
                removeWatch();
            }
        }

        /// <summary>
        /// crawls only seeds 
        /// (note, crawldir doesnt check for newer.
        /// </summary>
        /// <returns></returns>
        public bool crawlSeeds()
        {
            try
            {
                setWatch();
                IndexerMgr mgr;
                if (!prepare(out mgr))
                {
                    mgr = null;
                    return false;
                }
                try
                {
                    // A failing seed is logged and skipped, so finish still runs even when every
                    // seed fails.
                    foreach (string seedPath in libConfig.seedPaths)
                    {
                        try
                        {
                            // A relative seed such as "docs" resolves to the docs folder inside
                            // the library; an absolute seed path replaces the base.
                            string path = new Uri(baseUri, seedPath, true).LocalPath;
                            if (!mgr.crawlDirectory(path))
                            {
                                Logging.errMsg("could not crawl " + path, null);
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.errMsg("problems with a path in seedpaths ", e);
                        }
                    }

                    return this.finish(ref mgr);
                }
                catch (Exception e)
                {
                    Logging.errMsg("error during full crawl", e);
                    mgr = null;
                    return false;
                }
            }
            finally
            {
                removeWatch();
            }
        }


        public bool crawlAll(EmailWrapper wrapper)
        {
            // Declared outside the try so the catch blocks can cancel and clean up.
            IndexerMgr mgr = null;
            try
            {
                setWatch();
                if (!prepare(out mgr))
                {
                    mgr = null;
                    return false;
                }

                bool crawlOk = false;
                // A location type without a case leaves crawlOk false and the run is cancelled.
                switch (myLocType)
                {
                    case LocationType.File:

                        crawlOk = mgr.recrawlAllFiles(libConfig);
                        break;
                    case LocationType.Email:
                        crawlOk = mgr.recrawlAllEmails(wrapper,
                            libConfig.excludeFolders);
                        break;
                    case LocationType.IeCache:
                        crawlOk = mgr.recrawlIeCache();
                        break;
                }

                if (!crawlOk)
                {
                    mgr.indexCancel();
                    mgr = null;
                    GC.Collect();
                    return false;
                }

                return this.finish(ref mgr);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                // The runtime raises ThreadAbortException again when this block ends, so the
                // cleanup runs but the abort still reaches the caller. Each cleanup step swallows
                // its own errors so both are attempted.
                Logging.warnMsg("thread aborted", e);
                if (mgr != null)
                {
                    try
                    {
                        mgr.indexCancel();
                    }
                    catch (Exception) { }
                    try
                    {
                        mgr.cleanupTemp();
                    }
                    catch (Exception) { }
                }
                mgr = null;
                GC.Collect();
                return false;
            }
            catch (Exception e)
            {
                Logging.errMsg("error during full crawl", e);
                if (mgr != null)
                {
                    try
                    {
                        mgr.indexCancel();
                    }
                    catch (Exception) { }
                    try
                    {
                        mgr.cleanupTemp();
                    }
                    catch (Exception) { }
                }
                mgr = null;
                GC.Collect();
                return false;
            }
            finally
            {
                removeWatch();
            }            
        }


        /// <summary>
        /// On success the library's error log is deleted. On failure the last logged errors (or
        /// "unknown") are added to the XML error history, and a new history is started if the file
        /// is missing or unreadable. All errors are logged and none are thrown.
        /// </summary>
        public void writeLog(bool isSuccess)
        {
            try
            {
                string fileErrLog = FileNames.getLibErrLog(this.myLib);
                if (isSuccess)
                {
                    try
                    {
                        if (File.Exists(fileErrLog))
                        {
                            File.Delete(fileErrLog);
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.errMsg("could not delete old err log file", e);
                    }
                }
                else
                {
                    //write err history
                    try
                    {
                        string histMsg = Logging.getLastErrorMsgs();
                        if (histMsg == null || histMsg == String.Empty)
                        {
                            histMsg = "unknown";
                        }
                        //get new
                        ErrorHistory errOnLibs = null;
                        try
                        {
                            if (File.Exists(fileErrLog))
                            {
                                errOnLibs = (ErrorHistory)SerializerUtils.deserializeXml(fileErrLog,
                                typeof(ErrorHistory));
                            }
                        }
                        catch (Exception e)
                        {
                            Logging.errMsg("could not get new error file", e);
                            errOnLibs = null;
                        }

                        if (errOnLibs == null)
                        {
                            errOnLibs = new ErrorHistory();
                        }
                        errOnLibs.addError(histMsg);

                        try
                        {
                            SerializerUtils.serializeXml(errOnLibs, fileErrLog);
                        }
                        catch (Exception e)
                        {
                            Logging.errMsg("could not write history", e);
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.errMsg("could not write history", e);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not handle write Log", e);
            }
        }

        /// <summary>
        /// The library and temp folders are watched with the same free-space threshold.
        /// </summary>
        void setWatch()
        {
            MemObserver.addWatchOrder(this.observerToken, this.myLib, Consts.minimumHdFreeSpaceMbForIndex);
            MemObserver.addWatchOrder(this.observerToken, this.myTemp, Consts.minimumHdFreeSpaceMbForIndex);
        }

        void removeWatch()
        {
            MemObserver.removeWatchOrderAll(this.observerToken);
        }

    }
}
