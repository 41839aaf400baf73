/*
 * Runs one indexing pass over the library paths listed in an XML tasklist, with the content type
 * and mode chosen on the command line. Main takes a named cross-process semaphore, validates the
 * arguments, loads the tasklist and then calls performIndex. performIndex initialises ConfigMgr
 * and gives each path its own SingleLibIndexer, which is checked, locked, initialised for the
 * location type, crawled fully or partially, logged and disposed. Main's finally block releases
 * and closes the semaphore on every exit path, including the early returns.
 */
using System;

using Synopsis.IndexerCore;
using Synopsis.Globals;
using System.IO;
using System.Threading;
using Synopsis.Email;

namespace Synopsis.Testing
{
    /// <summary>
    /// simple indexerstarter
    /// </summary>
    class IndexerStarter
    {
        /// <summary>
        /// arguments understood by program
        /// </summary>
        private const string cmd_tasklist  = "tasklist";  // path to tasklist: -tasklist "..."
        private const string cmd_indexFull = "fullindex"; // full: -fullindex
        private const string cmd_indexPartial = "partialindex"; // partial: -partialindex
        private const string cmd_indexFiles = "files"; // files: -files
        private const string cmd_indexEmails = "emails"; // emails: -emails
        private const string cmd_indexIECache = "iecache"; // ie cache: -iecache

        //check if another of this kind process is running
        private static Synopsis.Globals.Semaphore procCoordinator;
        
        /// <summary>
        /// Marks the main thread as a single-threaded COM apartment; performIndex creates and uses
        /// the OutlookWrapper on this thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // The semaphore is looked up by the shared name in FileNames, so every process
                // started from this program contends for the same one.
                procCoordinator = new Synopsis.Globals.Semaphore(FileNames.interprocSemaphoreName);
                try
                {
                    // Any exception from take ends the run before any indexing. The finally block
                    // still closes the handle, but it only calls release when Status reports
                    // TAKEN.
                    procCoordinator.take(30000); // maximum wait 30 s, then ok . a new instance shall die in most cases instantly - otherwise it needs to wait this time
                }
                catch (Exception e0)
                {
                    Logging.warnMsg("could not take semaphore for indexing, exit",e0);
                    return;
                }

                Logging.infoMsg("IndexerStarter launched " + DateTime.Now.ToString(),null);

                //parse cmd line
                ArgumentParser cmdline;
                try
                {
                    cmdline = new ArgumentParser(args);
                }
                catch (Exception e0)
                {
                    Logging.errMsg("could not parse command line ",e0);
                    return;
                }

                // Equal results mean both flags or neither were given. For example, "-fullindex
                // -partialindex" gives true == true and is rejected, and no flag at all gives
                // false == false and is also rejected.
                if (cmdline.ContainsKey(cmd_indexFull) == cmdline.ContainsKey(cmd_indexPartial))
                {
                    Logging.errMsg("full or partial not specified / or both",null);
                    return;
                }

                bool isFull    = cmdline.ContainsKey(cmd_indexFull);
                bool isFiles   = cmdline.ContainsKey(cmd_indexFiles);
                bool isEmails  = cmdline.ContainsKey(cmd_indexEmails);
                bool isIECache = cmdline.ContainsKey(cmd_indexIECache);
                // The error is reached only when the flags are not "files only", not "emails only"
                // and not "IE cache only". For example, -files -emails makes all three conditions
                // true and is rejected. -emails alone makes the second condition false, so it
                // passes.
                if ((isFiles == false) || isEmails || isIECache)
                {
                    if (isFiles || (isEmails == false) || isIECache)
                    {
                        if (isFiles || isEmails || (isIECache == false))
                        {
                            Logging.errMsg("not exactly one type of content to parse specified",null);
                            return;
                        }
                    }
                }

                // Together with the next check, this leaves partial mode usable only for
                // filesystem content.
                if (isEmails && (isFull == false))
                {
                    Logging.errMsg("can't crawl emails partially",null);
                    return;
                }
                if (isIECache && (isFull == false))
                {
                    Logging.errMsg("can't crawl ieCache partially", null);
                    return;
                }

                // The checks above leave exactly one content flag set, so one of these assignments
                // always replaces unknown.
                LocationType locType = LocationType.unknown;
                if (isFiles) locType = LocationType.filesystem;
                if (isEmails) locType = LocationType.email;
                if (isIECache) locType = LocationType.ieCache;

                //path to tasklist
                string tasklistPath;
                if (cmdline.ContainsKey(cmd_tasklist))
                {
                    tasklistPath = cmdline[cmd_tasklist];
                }
                else //no tasklist? - ERROR
                {
                    Logging.errMsg("Error: need path of Indexer Tasklist File '-tasklist path'",null);
                    return;
                }

                //read tasklist from file
                IndexerTasklist tasklist;
                try
                {
                    // Any exception while reading or deserializing the file is logged and ends the
                    // run. A null result is handled separately below.
                    tasklist = (IndexerTasklist)SerializerUtils.deserializeXml(tasklistPath, typeof(IndexerTasklist));
                }
                catch (Exception e0)
                {
                    Logging.errMsg("could not read tasklist",e0);
                    return;
                }

                //tasklist is null?
                if (tasklist == null)
                {
                    Logging.errMsg("could not read tasklist, is null",null);
                    return;
                }

                // An empty path list is logged as a warning rather than an error, and no indexing
                // is attempted.
                if (tasklist.pathCount() == 0)
                {
                    Logging.warnMsg("indexing not possible because libpaths empty",null);
                    return;
                }

                //act according to commandline args
                performIndex(tasklist,isFull,locType);

            }
            catch (Exception e0)
            {
                Logging.errMsg("severe err in mainloop",e0);
            }
            finally
            {
                try
                {
                    // Release runs only if take succeeded. Close runs whenever the semaphore
                    // object was created, even if take threw.
                    if ((procCoordinator != null) && (procCoordinator.Status == SemaphoreState.TAKEN))
                    {
                        procCoordinator.release();
                    }
                    if (procCoordinator != null)
                    {
                        procCoordinator.close();
                    }
                }
                catch (Exception)
                {
                    //eat - we're quitting anyway
                }
            }
        }

        /// <summary>
        /// perform indexing using the tasklist
        /// </summary>
        /// <param name="tasklist"></param>
        private static void performIndex(IndexerTasklist tasklist, bool isFull, LocationType locType)
        {
            Logging.infoMsg("Start index, value ISFULL:" + isFull.ToString(),null);
            Logging.infoMsg("Start index, value loctype :" + locType.ToString(),null);

            // ConfigMgr must be initialised before ConfigMgr.tempDir() is passed to each
            // SingleLibIndexer below.
            if (ConfigMgr.init() == false)
            {
                Logging.errMsg("could not init configmgr, abort",null);
                return;
            }

            //now crawl all paths
            try
            {
                // Each path has its own try block, so a failure on one library is logged and the
                // loop goes on to the next path.
                foreach (string libPath in tasklist.getPaths())
                {
                    Logging.infoMsg("Attempt to index " + libPath,null);

                    SingleLibIndexer sli = null;
                    try
                    {
                        sli = new SingleLibIndexer(libPath, ConfigMgr.tempDir());

                        //obtain lock - will be released at program end / failure 
                        if ((sli.preCheckOk() == true) && (sli.acquireLock() == true))
                        {
                            // Stays false unless a crawl reports success or init declines the
                            // library.
                            bool success = false;

                            // The indexer is initialised for the single location type chosen in
                            // Main.
                            if (sli.init(locType))
                            {
                                if (isFull) // delete then recreate
                                {
                                    // An OutlookWrapper is created only for email. For filesystem
                                    // and IE cache, crawlAll receives null.
                                    EmailWrapper wrapper = null;
                                    if (locType == LocationType.email)
                                    {
                                        wrapper = new OutlookWrapper();
                                    }
                                    if (sli.crawlAll(wrapper) == false)
                                    {
                                        Logging.errMsg("crawl not successful " + libPath,null);
                                    }
                                    else
                                    {
                                        success = true;
                                    }
                                }
                                else // remaining init was ok in this case
                                {
                                    // Partial crawls take no wrapper, because Main already rejects
                                    // partial mode for emails and IE cache.
                                    if (sli.crawlPartial() == false)
                                    {
                                        Logging.errMsg("crawl partial not successful " + libPath,null);
                                    }
                                    else
                                    {
                                        success = true;
                                    }
                                }
                            }
                            else
                            {
                                Logging.warnMsg("init of idx not successful, probably because of file vs email in lib " + libPath,null);
                                // A library whose init fails is reported as a success in writeLog,
                                // and the loop continues normally.
                                success = true; // it is not really a failure of the system, thus pretend success
                            }

                            // writeLog runs before Dispose so it still has a live indexer. When an
                            // exception escapes the crawl, writeLog is skipped and the catch below
                            // logs it; Dispose then runs in the finally.
                            sli.writeLog(success);
                            sli.Dispose();
                            // Clearing the reference keeps the finally block from disposing the
                            // same indexer a second time.
                            sli = null;
                            // Forces a garbage collection after each library has been disposed,
                            // before the next one is opened.
                            GC.Collect();
                        }
                        else
                        {
                            // The && short-circuits, so acquireLock is never attempted when
                            // preCheckOk fails. In both cases the indexer is still disposed in the
                            // finally block.
                            Logging.infoMsg("either osserial not match or lock not obtained, skip lib",null);
                        }
                    }
                    catch (ThreadAbortException taex)
                    {
                        // The runtime re-raises a ThreadAbortException at the end of this catch.
                        // The finally block still disposes the indexer, and then the outer handler
                        // logs the abort and the remaining paths are not processed.
                        Logging.warnMsg("thread aborted" + libPath,taex);
                    }
                    catch (Exception e0)
                    {
                        Logging.errMsg("init of idx not successful " + libPath,e0);
                    }
                    finally
                    {
                        // This disposes the indexer when an exception escaped the crawl or when
                        // the library was skipped. On the normal path sli is already null here.
                        if (sli != null)
                        {
                            sli.Dispose();
                        }
                    }
                }
            }
            catch (ThreadAbortException taex)
            {
                Logging.warnMsg("thread aborted",taex);
            }
            catch (Exception ex)
            {
                Logging.errMsg("severe error in perform index full",ex);
            }
        }
    }
}
