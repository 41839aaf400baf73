/*
 * Builds the wizard's picture of which libraries exist and turns the user's choices into library
 * changes for local files, network files, e-mail and the IE cache. Each source has a
 * createDeltaConfig* method that compares the current state with the chosen state. It sorts paths
 * into libraries to crawl now, libraries to keep and libraries to delete, creating new library
 * directories and configs on the way. The matching commitDeltaConfig* method runs the first-index
 * wizard for new libraries, marks kept ones in ConfigMgr and TasklistManager, and deletes the rest
 * last. prepareActiveLibsTasks clears those marks and re-marks untouched sources.
 * commitActiveLibsTasks then commits whatever is marked.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Collections;
using System.Windows.Forms;

using Synopsis.Globals;
using Synopsis.Email;
using Synopsis.IndexerCore;

using ROOT.CIMV2.Win32;

namespace Synopsis.Wizards {

    public delegate void LibraryCheckedHandler(LibraryList.LibraryDisplayItem libItem);
    public delegate void LibraryUncheckedHandler(LibraryList.LibraryDisplayItem libItem);

    public class WizFileUtils {

        /// <summary>
        /// One planned library: the directory to create and the seed paths grouped under it. As a
        /// struct it is copied on every read from a Hashtable or ArrayList, and only the seedPaths
        /// list is shared between copies.
        /// </summary>
        private struct FileLib {
            public String libPath;
            public ArrayList seedPaths;
        }

        //-----------------------------------------------------------------------
        // search for libs in directory and return them as Collection
        public static bool searchForFileLibs(String basePath, ArrayList indexPaths, bool stopAtFirst) {
            // Breadth-first walk from basePath that collects library directories into indexPaths.
            // A directory holding a library config is never descended into, so libraries nested
            // inside another library are not found. The result is true only if this call added at
            // least one new path; paths already in indexPaths do not count.
            bool found = false;
            Queue q = new Queue();

            // Null or empty input returns false before any progress is reported.
            if (basePath == null || basePath == String.Empty) {
                return false;
            }

            // add path to list
            q.Enqueue(basePath);

            // loop over list
            while (q.Count > 0) {

                bool alreadyExists = false;
                string dirName = string.Empty;
                try {
                    dirName = (string)q.Dequeue();
                } catch (System.Threading.ThreadAbortException e) {
                    Logging.warnMsg("thread was aborted, probably user cancel in begin", e);
                }

                // Counts one processed item per dequeued directory, including ones that turn out
                // to be libraries.
                ProgressMonitor.addProcessedItems(1);


                // chk if there is a config file
                try {
                    // A directory is a library when its config file exists. It is added only if
                    // its config indexes files and has at least one seed path. Any library
                    // directory stops the descent, whether it was added, skipped as a duplicate or
                    // rejected by its config.
                    if (File.Exists(FileNames.getLibraryConfig(dirName))) {
                         if (!indexPaths.Contains(dirName)) {
                            LibConfig lib = ConfigMgr.getLibConfig(dirName);
                            if (lib != null && lib.doIndexFiles && lib.seedPaths != null && lib.seedPaths.Count > 0) {
                                found = true;
                                indexPaths.Add(dirName);

                                if (stopAtFirst) {
                                    return true;
                                }
                            }
                        }

                        // dont search in dirs below a found lib
                        alreadyExists = true;
                    }
                } catch (System.Threading.ThreadAbortException e) {
                    Logging.warnMsg("thread was aborted, probably user cancel", e);
                } catch (Exception e) {
                    Logging.errMsg("err trying to check for lib", e);
                }


                // get all subdirectories
                if (!alreadyExists) {
                    try {

                        // Directories that cannot be listed raise UnauthorizedAccessException,
                        // which is dropped without logging, and that branch stays unexplored.
                        DirectoryInfo di = new DirectoryInfo(dirName);

                        if (di.Exists) {
                            DirectoryInfo[] dirs = di.GetDirectories();

                            foreach (DirectoryInfo subDir in dirs) {
                                // do not add system/temporary directories!
                                if ((subDir.Attributes & FileAttributes.System) != FileAttributes.System && (subDir.Attributes & FileAttributes.Temporary) != FileAttributes.Temporary) {
                                    // Subdirectories marked System or Temporary are never queued,
                                    // so nothing below them is searched.
                                    q.Enqueue(subDir.FullName);
                                }
                            }
                        }
                    } catch (UnauthorizedAccessException) {
                    } catch (System.Threading.ThreadAbortException e) {
                        Logging.warnMsg("thread was aborted, probably user cancel", e);
                    } catch (Exception e) {
                        Logging.errMsg("could not get subdirs", e);
                    }
                }
            }

            // Stays false when every library met was already in indexPaths or failed the config
            // test.
            return found;
        }

        //-----------------------------------------------------------------------
        // get local drives
        public static ArrayList getLocalDrives() {
            // Asks WMI for logical disks matching the drive-type filter, so drives not matching
            // the filter are left out.
            ArrayList drives = new ArrayList();

            try {
                drives = new ArrayList();
                // loop over disk instances rather than drives because we get CD-Drives, too
                foreach (Logicaldisk ld in Logicaldisk.GetInstances("drivetype = 3")) {
                    string name;

                    try {
                        // A disk whose name cannot be read is logged and skipped, and the
                        // remaining disks are still collected.
                        name = ld.Name;

                        drives.Add(name);

                    } catch (Exception e2) {
                        Logging.errMsg("could not retrieve local drive", e2);
                    }
                }

            } catch (Exception e) {
                Logging.errMsg("could not get a local drive", e);
            }


            // If the query itself fails, the list is returned empty or with the names gathered so
            // far.
            return drives;
        }

        /// <summary>
        /// Runs a fresh WMI query on every call.
        /// </summary>
        public static bool isLocalPath(String path) {

            // get drives
            ArrayList drives = getLocalDrives();

            // chk path against each dirive
            path = path.ToLower();
            // Case-insensitive prefix test against each drive name. For example "c:\data" matches
            // the drive "C:", while a UNC path such as "\\server\share" matches none and yields
            // false.
            foreach (String drive in drives) {
                if (path.StartsWith(drive.ToLower())) {
                    return true;
                }
            }
            
            return false;
        }

        public static bool isDirEmpty(String path) {
            String[] entries;
            try {
                entries = Directory.GetFileSystemEntries(path);

                // True only for a readable directory with no files or subdirectories.
                if (entries == null || entries.GetLength(0) == 0) {
                    return true;
                } else {
                    return false;
                }

            } catch (Exception e) {
                Logging.errMsg("could not check dir for empty", e);
                // Any error, such as a missing directory, reports the directory as not empty.
                return false;
            }
        }

        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------

        public static StateSourcesMeta getCurrentMetaState() {
            // Snapshot of which source kinds currently have libraries, filled through the four out
            // flags.
            StateSourcesMeta meta = new StateSourcesMeta();

            // has lib of which type
            ConfigMgr.hasLibPathsByType(out meta.doFile, out meta.doEmail, out meta.doIe, out meta.doNetwork);

            return meta;
        }

        public static StateLocalFiles getCurrentStateLocalFiles() {

            // Current local-file libraries plus the seed paths stored in their configs. This is
            // what createDeltaConfigFile receives as source state.
            StateLocalFiles fileState = new StateLocalFiles();

            fileState.fileLibPaths = ConfigMgr.activeLibPathsFilesSystem();
            fileState.fileSeedPaths = ConfigMgr.getSeedPathsForLibs(fileState.fileLibPaths);

            return fileState;
        }

        public static StateNetworkFiles getCurrentStateNetworkFiles() {

            // Network state holds only library paths and no seed paths.
            StateNetworkFiles network = new StateNetworkFiles();

            network.fileLibPaths = ConfigMgr.activeLibPathsNetwork();

            return network;
        }

        public static StateEmails getCurrentStateEmails() {
            // The exclude folders come from the configs of the current e-mail libraries. They are
            // later compared by unique ID in createDeltaConfigEmail.
            StateEmails emails = new StateEmails();

            emails.emailLibPaths = ConfigMgr.activeLibPathsEmail();
            emails.excludeFolders = ConfigMgr.getExcludeEmailFolders(emails.emailLibPaths);

            return emails;
        }

        public static StateIe getCurrentStateIe() {
            // IE state holds only library paths.
            StateIe ie = new StateIe();

            ie.ieLibPaths = ConfigMgr.activeLibPathsIeCache();

            return ie;
        }

        //-----------------------------------------------------------------------

        public static void prepareActiveLibsTasks(bool localFileChanged, bool networkFileChanged, bool emailChanged, bool ieChanged) {
            // clear everything which may be set
            ConfigMgr.clearMarkedActiveLibs();
            // Both marked sets start empty. This must run before the commitDeltaConfig* calls, or
            // the marks they add would be cleared again.
            TasklistManager.clearMarkedTasklist();

            // set new ones which we dont touch
            if (!localFileChanged) {
                // A source the user did not change has its current libraries and tasks marked
                // again, so they survive the commit. Changed sources are left for their
                // commitDeltaConfig* method to mark.
                ConfigMgr.markNewActiveLib(ConfigMgr.activeLibPathsFilesSystem());
                TasklistManager.markNewActiveTask(TasklistManager.activeTasksLocalFiles());
            }

            if (!networkFileChanged) {
                ConfigMgr.markNewActiveLib(ConfigMgr.activeLibPathsNetwork());
                TasklistManager.markNewActiveTask(TasklistManager.activeTasksNetworkFiles());
            }

            if (!emailChanged) {
                ConfigMgr.markNewActiveLib(ConfigMgr.activeLibPathsEmail());
                TasklistManager.markNewActiveTask(TasklistManager.activeTasksEmail());
            }

            if (!ieChanged) {
                ConfigMgr.markNewActiveLib(ConfigMgr.activeLibPathsIeCache());
                TasklistManager.markNewActiveTask(TasklistManager.activeTasksIeCache());
            }
        }

        public static void commitActiveLibsTasks() {
            // Commits the libraries and tasks marked by prepareActiveLibsTasks and the
            // commitDeltaConfig* methods.
            ConfigMgr.commitMarkedLibs();
            TasklistManager.commitTasklist();
        }

        //-----------------------------------------------------------------------

        public static bool commitDeltaConfigNetwork(ArrayList networkCrawlNow, ArrayList networkCrawlLater, ArrayList networkDoNotCrawl) {

            // Libraries to crawl now get the first-index wizard and are then marked as both
            // library and task. Crawl-later libraries are marked without the wizard. Do-not-crawl
            // libraries are marked only as libraries and get no task.
            try {

                if (networkCrawlNow != null) {
                    foreach (String path in networkCrawlNow) {
                        WizIndexLibFirst w = new WizIndexLibFirst();
                        // A cancelled or failed wizard returns false at once. Earlier paths stay
                        // marked and the remaining lists are never processed.
                        if (w.startWizard(path, LocationType.computer)) {

                            // now push back some stuff like everything ok, do not crawl and crawl later here
                            ConfigMgr.markNewActiveLib(path);
                            TasklistManager.markNewActiveTask(path);

                        } else {
                            return false;
                        }
                    }
                }

                if (networkCrawlLater != null) {
                    foreach (String path in networkCrawlLater) {
                        ConfigMgr.markNewActiveLib(path);
                        TasklistManager.markNewActiveTask(path);
                    }
                }

                if (networkDoNotCrawl != null) {
                    foreach (String path in networkDoNotCrawl) {
                        ConfigMgr.markNewActiveLib(path);
                    }
                }
                return true;
            } catch (Exception e) {
                Logging.errMsg("severe err in commit delta network", e);
                return false;
            }
        }

        //-----------------------------------------------------------------------
        public static bool createDeltaConfigNetwork(bool initDoNetwork, bool destDoNetwork, StateNetworkFiles srcNetwork, StateNetworkFiles destNetwork, out ArrayList networkCrawlNow, out ArrayList networkCrawlLater, out ArrayList networkDoNotCrawl) {
            // The out lists are always new, so callers get empty lists, not nulls, on every
            // return.
            networkCrawlNow = new ArrayList();
            networkCrawlLater = new ArrayList();
            networkDoNotCrawl = new ArrayList();

            // Network sources are never deleted here; turning the source off just yields three
            // empty lists and success.
            if (!destDoNetwork) {
                return true;
            }

            if (srcNetwork == null || destNetwork == null) {
                Logging.errMsg("err in src dest network");
                return false;
            }

            try {

                //--- check config of each path
                if (destNetwork.fileLibPaths != null) {
                    foreach (String path in destNetwork.fileLibPaths) {

                        // A path without a readable library config lands in none of the three
                        // lists, so it is dropped from the marks.
                        LibConfig libConfig = ConfigMgr.getLibConfig(path);

                        // this does not seem to be a library, do not ever crawl this lib and directly go home
                        if (libConfig == null) {
                            continue;
                        }

                        // created by same user on same os
                        if (libConfig.osSerial == ConfigMgr.getOsSerial() && string.Compare(libConfig.creator, ConfigMgr.getLoggedInUser(), true) == 0) {

                            // directly crawl it
                            if (ConfigMgr.getIsFirstTime(path)) {
                                // Only libraries created on this OS by the logged-in user
                                // (compared case-insensitively) are crawled. A first-time library
                                // goes to crawl-now, and one already indexed goes to crawl-later.
                                networkCrawlNow.Add(path);
                                // do not crawl, show later
                            } else {
                                networkCrawlLater.Add(path);
                            }

                            // do not crawl this lib
                        } else {
                            // A library from another user or OS is kept as a library but gets no
                            // crawl task.
                            networkDoNotCrawl.Add(path);
                        }
                    }
                }

                return true;
            } catch (Exception e) {
                Logging.errMsg("err in create delta config", e);
                return false;
            }
        }

        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------


        public static bool commitDeltaConfigIe(ArrayList libsToDelete, ArrayList ieCrawl, ArrayList ieAdd) {

            try {

                // create new libraies we have to crawl
                WizIndexLibFirst w = new WizIndexLibFirst();
                // One wizard instance is reused for every cache path in this list.
                if (ieCrawl != null) {
                    foreach (String path in ieCrawl) {
                        if (w.startWizard(path, LocationType.cache)) {

                            // now push back some stuff like everything ok, do not crawl and crawl later here
                            ConfigMgr.markNewActiveLib(path);
                            TasklistManager.markNewActiveTask(path);

                        } else {
                            // Returning here skips the deletion step, so old IE libraries stay on
                            // disk when the wizard fails.
                            return false;
                        }
                    }
                }

                if (ieAdd != null) {
                    foreach (String path in ieAdd) {
                        ConfigMgr.markNewActiveLib(path);
                        TasklistManager.markNewActiveTask(path);
                    }
                }

                // delete all that are requested to delete
                if (libsToDelete != null) {
                    // Deletion runs last, after all new and kept libraries were marked.
                    deleteLib(libsToDelete);
                }

                return true;
            } catch (Exception e) {
                Logging.errMsg("severe err in commit delta config ie", e);
                return false;
            }
        }

        public static bool createDeltaConfigIe(bool initDoIe, bool destDoIe, StateIe srcIe, StateIe destIe, out ArrayList libsToDelete, out ArrayList ieCrawl, out ArrayList ieAdd) {
            // Decides the IE cache libraries. If the source is off, all current IE libraries are
            // deleted. If it was on already, they are kept. If it is newly turned on, a new
            // library is created and listed for crawling.
            libsToDelete = new ArrayList();
            ieCrawl = new ArrayList();
            ieAdd = new ArrayList();

            try {

                //--- shall now *not* be defined
                if (!destDoIe) {
                    // A null source state here gives success with nothing to delete.
                    if (srcIe != null && srcIe.ieLibPaths != null) {
                        libsToDelete.AddRange(srcIe.ieLibPaths);
                    }

                    return true;
                }
                //--- defined in src & dest--------------------------------------

                // everything except path should remain the same, ie seed path and subdirs
                if (srcIe == null || destIe == null) {
                    Logging.errMsg("ie src dest null");
                    return false;
                }

                // init-> add, keep mind creation need not happen here
                if (initDoIe) {
                    // The source was already on, so its existing libraries are re-marked as they
                    // are and no new library is made.
                    if (srcIe.ieLibPaths != null) {
                        ieAdd.AddRange(srcIe.ieLibPaths);
                    }

                    return true;
                }

                // not init-> create new config & crawl there
                String ieCachePath = FileUtils.deriveFinalLibPath(ConfigMgr.defaultPathIeLibrary(), "calrarex_ie_idx");
                // A failure to create the directory is shown to the user in a message box and
                // aborts with false.
                try {
                    Directory.CreateDirectory(ieCachePath);
                } catch (Exception e) {
                    Logging.errMsg("could not create lib ", e);
                    MessageBox.Show(ContentAccess.getString("err_create_dir_ie"), String.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // create libconfig fro ie cache
                if (LibCreator.createLibConfig(ieCachePath, false, false, null, false, null, true, isLocalPath(ieCachePath), true, ContentAccess.getString("description_ie_lib"))) {
                    // The path is listed for crawling only after its library config was written.
                    ieCrawl.Add(ieCachePath);

                    return true;
                } else {
                    return false;
                }
            } catch (Exception e) {
                Logging.errMsg("severe err in delta config ie", e);
                return false;
            }
        }

        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------

        public static bool createDeltaConfigEmail(bool initDoEmail, bool destDoEmail, StateEmails srcEmails, StateEmails destEmails, out ArrayList libsToDelete, out ArrayList emailsCrawl, out ArrayList emailsAdd) {
            // Decides the e-mail libraries by comparing the source and chosen exclude-folder sets
            // by unique ID. Equal sets keep the current libraries. Different sets, or no current
            // library, delete all current e-mail libraries and create one new library using the
            // chosen exclude folders.
            libsToDelete = new ArrayList();
            emailsCrawl = new ArrayList();
            emailsAdd = new ArrayList();

            try {

                //--- this should not be there anymore
                if (!destDoEmail) {
                    Logging.infoMsg("requested to delete all libpaths for emails");
                    if (srcEmails != null && srcEmails.emailLibPaths != null) {
                        libsToDelete.AddRange(srcEmails.emailLibPaths);
                    }

                    return true;
                }
                
                //--- must be there in src & dest
                if (srcEmails == null || destEmails == null) {
                    Logging.errMsg("err in src email, empty var");
                    return false;
                }
                
                ArrayList srcExcludeFolders = srcEmails.excludeFolders;
                if (srcExcludeFolders == null) {
                    srcExcludeFolders = new ArrayList();
                }

                StringCollection sc = new StringCollection();
                // Duplicate IDs in the source are collapsed, so the source side is compared as a
                // set.
                foreach (AddressFolder addr in srcExcludeFolders) {
                    if (!sc.Contains(addr.getUniqueId())) {
                        sc.Add(addr.getUniqueId());
                    }
                }

                bool unchanged = true;
                ArrayList destExcludeFolders = destEmails.excludeFolders;
                if (destExcludeFolders == null) {
                    destExcludeFolders = new ArrayList();
                }

                // Each dest ID removes one matching src ID. If any dest ID is missing, the loop
                // stops with unchanged = false: the sets differ.
                foreach (AddressFolder addr in destExcludeFolders) {

                    // Examples: src {A,B} against dest [B,A] empties the collection and counts as
                    // unchanged. Dest [A] leaves B behind, and dest [A,C] stops at C; both count
                    // as changed. A dest ID listed twice also counts as changed, because its first
                    // occurrence already removed it.
                    if (!sc.Contains(addr.getUniqueId())) {
                        unchanged = false;
                        break;
                    } else {
                        sc.Remove(addr.getUniqueId());
                    }
                }


                // if still something which was not crawled remaining then does not match
                if (unchanged) {
                    // Source IDs left over mean folders were removed from the exclude set.
                    unchanged = (sc.Count == 0);
                }

                // With no e-mail library yet there is nothing to keep, so one is created even when
                // both exclude sets are empty.
                if (srcEmails.emailLibPaths == null || srcEmails.emailLibPaths.Count == 0) {
                    unchanged = false;
                }


                //--- create new lib at destPath
                if (!unchanged) {
                    // libs must be deleted
                    if (srcEmails.emailLibPaths != null) {
                        // All old e-mail libraries are replaced by one new library rather than
                        // edited in place.
                        libsToDelete.AddRange(srcEmails.emailLibPaths);
                    }

                    // craete new path
                    String emailLibPath = FileUtils.deriveFinalLibPath(ConfigMgr.defaultPathEmailLibrary(), "calrarex_mail_idx");
                    try {
                        Directory.CreateDirectory(emailLibPath);
                    } catch (Exception e) {
                        Logging.errMsg("could not create lib ", e);
                        MessageBox.Show(ContentAccess.getString("err_create_dir_mails"), String.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return false;
                    }

                    // The new library's config carries the chosen exclude folders, which is how
                    // the user's choice takes effect.
                    if (LibCreator.createLibConfig(emailLibPath, false, false, null, true, destEmails.excludeFolders, false, isLocalPath(emailLibPath), true, ContentAccess.getString("description_email_lib"))) {
                        emailsCrawl.Add(emailLibPath);

                        return true;
                    } else {
                        return false;
                    }

                    // should not be changed
                } else {
                    // Unchanged sets keep the current library paths; they are re-marked in the
                    // commit without a new crawl.
                    if (srcEmails.emailLibPaths != null) {
                        emailsAdd.AddRange(srcEmails.emailLibPaths);
                    }

                    return true;
                }
            } catch (Exception e) {
                Logging.errMsg("severe err in delta email", e);
                return false;
            }
        }

        public static bool commitDeltaConfigEmail(ArrayList libsToDelete, ArrayList emailsCrawl, ArrayList emailsAdd) {

            try {

                // create new libraies we have to crawl
                if (emailsCrawl != null) {
                    // A new wizard instance is made per e-mail library to crawl.
                    foreach (String path in emailsCrawl) {
                        WizIndexLibFirst w = new WizIndexLibFirst();
                        if (w.startWizard(path, LocationType.email)) {

                            // now push back some stuff like everything ok, do not crawl and crawl later here
                            ConfigMgr.markNewActiveLib(path);
                            TasklistManager.markNewActiveTask(path);

                        } else {
                            // A failed wizard returns before deletion, so the old e-mail libraries
                            // stay on disk.
                            return false;
                        }
                    }

                }

                if (emailsAdd != null) {
                    foreach (String path in emailsAdd) {
                        ConfigMgr.markNewActiveLib(path);
                        TasklistManager.markNewActiveTask(path);
                    }
                }


                // delete all that are requested to delete
                if (libsToDelete != null) {
                    deleteLib(libsToDelete);
                }

                return true;
            } catch (Exception e) {
                Logging.errMsg("err in commit delta config email", e);
                return false;
            }
        }

        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------

        public static bool createDeltaConfigFile(bool initDoFile, bool destDoFile, StateLocalFiles srcFiles, StateLocalFiles destFiles, out ArrayList libsToDelete, out ArrayList filesCrawl, out ArrayList filesAdd) {
            // Decides the local-file libraries. If the source is off, every current file library
            // is deleted. Otherwise the chosen seed paths are grouped into one library per drive
            // and matched against existing libraries by changeLocalFileConfig.
            libsToDelete = new ArrayList();
            filesCrawl = new ArrayList();
            filesAdd = new ArrayList();

            try {

                //--------------------------------------------------------
                //--- not in config, only add needed
                if (!destDoFile) {
                    Logging.infoMsg("requested to delete all libpaths for files");
                    if (srcFiles != null && srcFiles.fileLibPaths != null) {
                        // A null source state gives success with empty lists.
                        libsToDelete.AddRange(srcFiles.fileLibPaths);
                    }

                    //--------------------------------------------------------
                    //--- in config
                } else {

                    // must not be null in src/dest
                    if (srcFiles == null || destFiles == null) {
                        Logging.errMsg("src or dest in file is null");
                        return false;
                    }

                    // some selected
                    if (!changeLocalFileConfig(srcFiles.fileLibPaths, destFiles.fileSeedPaths,
                                        out filesCrawl, out filesAdd, out libsToDelete)) {
                        // Reached when a library could not be created. The out lists then already
                        // hold changeLocalFileConfig's results, including libraries to delete, but
                        // the caller receives false.
                        return false;
                    }
                }

                return true;

            } catch (Exception e) {
                Logging.errMsg("err in try to create delta config file", e);
                return false;
            }
        }

        public static bool commitDeltaConfigFile(ArrayList libsToDelete, ArrayList filesCrawl, ArrayList filesAdd) {

            try {

                // create new libraies we have to crawl
                if (filesCrawl != null) {
                    // Each new file library gets its own wizard instance, run as a computer
                    // location.
                    foreach (String path in filesCrawl) {
                        WizIndexLibFirst w = new WizIndexLibFirst();
                        if (w.startWizard(path, LocationType.computer)) {

                            // now push back some stuff like everything ok, do not crawl and crawl later here
                            ConfigMgr.markNewActiveLib(path);
                            TasklistManager.markNewActiveTask(path);

                        } else {
                            // Stops before the remaining libraries and before deletion, so old
                            // libraries survive a cancelled wizard.
                            return false;
                        }
                    }
                    
                }

                if (filesAdd != null) {
                    foreach (String path in filesAdd) {
                        // just change writing of add paths to new value
                        ConfigMgr.markNewActiveLib(path);
                        TasklistManager.markNewActiveTask(path);
                    }
                }


                // delete all that are requested to delete
                if (libsToDelete != null) {
                    // Deletion comes after marking, so a library that was both kept and deleted
                    // cannot occur here: generateLibConfig puts each existing library in only one
                    // list.
                    deleteLib(libsToDelete);
                }

                return true;
            } catch (Exception e) {
                Logging.errMsg("err in delta config file", e);
                return false;
            }
        }

        
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------


        private static void deleteLib(ArrayList libsToDelete) {
            // Each path is handed to FileUtils.deleteDirectory, and its outcome is not checked, so
            // a failed deletion still lets the commit return true.
            if (libsToDelete != null && libsToDelete.Count > 0) {
                foreach (String path in libsToDelete) {
                    FileUtils.deleteDirectory(path, 3, 500);
                }
            }
        }


        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------


        
        /// <summary>
        /// get a list of all paths (not valid libpaths) which must crawled
        /// </summary>
        /// <param name="activeLibPathsFiles"></param>
        /// <param name="selectedPaths"></param>
        /// <param name="toCrawlPaths"></param>
        /// <returns>false if a library could not be created</returns>
        public static bool changeLocalFileConfig(ArrayList activeLibPathsFiles, StringCollection selectedPaths, out ArrayList toCrawlPaths, out ArrayList onlyAddPaths, out ArrayList libsToDelete) {
            // Groups the chosen seed paths into one planned library per drive. It keeps existing
            // libraries whose seeds match exactly and marks the other existing ones for deletion,
            // then creates directories and configs for the rest. The result is false if any
            // library could not be created, but the loop still tries every planned library, so
            // toCrawlPaths holds the ones that worked.
            toCrawlPaths = new ArrayList();
            bool ok = true;

            // convert to list
            ArrayList libsToCreate = convertPathsToLibList(selectedPaths);




            // Removes matched entries from both libsToCreate and activeLibPathsFiles in place, so
            // the caller's list of current libraries shrinks as a side effect.
            generateLibConfig(libsToCreate, activeLibPathsFiles, out libsToDelete, out onlyAddPaths);

            // loop over libs to create
            if (libsToCreate != null && libsToCreate.Count > 0) {
                foreach (FileLib fileLibToCreate in libsToCreate) {

                    // create subdir; shall not be there!
                    if (Directory.Exists(fileLibToCreate.libPath)) {
                        // A planned library whose directory already exists is not created or
                        // crawled, and the overall result becomes false.
                        Logging.errMsg("try to create lib in existing dir! must delete first");
                        ok = false;
                    } else {
                        try {
                            Directory.CreateDirectory(fileLibToCreate.libPath);

                            // create lib config
                            if (!LibCreator.createLibConfig(fileLibToCreate.libPath, true, true, fileLibToCreate.seedPaths, false, null, false, isLocalPath(fileLibToCreate.libPath), true, ContentAccess.getString("description_file_lib"))) {
                                Logging.errMsg("could not create lib in " + fileLibToCreate.libPath);
                                ok = false;
                            } else {
                                // Only libraries whose config was written are listed for crawling.
                                toCrawlPaths.Add(fileLibToCreate.libPath);
                            }

                        } catch (Exception e) {
                            Logging.errMsg("Could not create dir", e);
                            ok = false;
                        }
                    }
                }
            }
            return ok;
        }

        private static ArrayList convertPathsToLibList(StringCollection paths) {
            // Groups seed paths by drive root, compared in lower case. For example C:\a, c:\b and
            // D:\x give two libraries: one with seeds [C:\a, c:\b] and one with [D:\x]. The order
            // of the returned list follows the Hashtable and is not fixed.
            Hashtable hash = new Hashtable();
            String key;
            FileLib fLib;

            foreach (String path in paths) {

                // by drives
                key = Path.GetPathRoot(path).ToLower();

                // The stored struct is a copy, but its seedPaths list is shared. The Add therefore
                // reaches the list stored in the table, and the remove-and-add writes the copy
                // back unchanged.
                if (hash.ContainsKey(key)) {
                    fLib = (FileLib)hash[key];

                    // add
                    fLib.seedPaths.Add(path);

                    // synch
                    hash.Remove(key);
                    hash.Add(key, fLib);

                    // else create
                } else {
                    // The library base path comes from the first seed seen on that drive.
                    fLib.libPath = ConfigMgr.libBasePathFromSeed(path);
                    fLib.seedPaths = new ArrayList();
                    fLib.seedPaths.Add(path);
                    hash.Add(key, fLib);
                }
            }

            // kill hash, return arraylist
            ArrayList ret = new ArrayList();
            foreach (FileLib driveLib in hash.Values) {
                FileLib finalLib;

                // The final directory is derived from the base path with the given suffix.
                finalLib.libPath = FileUtils.deriveFinalLibPath(driveLib.libPath, "calrarex_idx");
                finalLib.seedPaths = driveLib.seedPaths;

                ret.Add(finalLib);
            }

            return ret;
        }

        private static void generateLibConfig(ArrayList libsToCreate, ArrayList existingLibs, out ArrayList libsToDelete, out ArrayList libsToKeep) {
            // Pairs planned libraries with existing ones. An exact match drops the plan and keeps
            // the existing library. A library on the same drive that doesn't match is marked for
            // deletion while the plan stays. Existing libraries on drives no longer chosen are all
            // deleted at the end.
            libsToDelete = new ArrayList();
            libsToKeep = new ArrayList();


            // optimiziation, find subsets, ie always new seedspath with changed path or direct match
            int i = 0;
            while (i < libsToCreate.Count) {
                FileLib libToAdd = (FileLib)libsToCreate[i];
                int index;


                // chk for match in existing libs either direct path matching (same count, dir path) or only seed path change
                if (getUnchangedLibConfig(libToAdd, existingLibs, out index)) {
                    libsToCreate.RemoveAt(i);
                    // The kept entry is the existing library path, not the planned one, so no new
                    // directory is made for it.
                    libsToKeep.Add(existingLibs[index]);
                    existingLibs.RemoveAt(index);

                // new directory must be created
                } else {

                    // overwrite setting if a changed version was detected
                    if (index >= 0) {
                        // index points at the first existing library on the same drive; it is
                        // replaced by the planned one.
                        libsToDelete.Add(existingLibs[index]);
                        existingLibs.RemoveAt(index);
                    }

                    // i advances only when nothing was removed at i, because RemoveAt shifts the
                    // next plan into position i.
                    i++;
                }
            }

            // did not match these
            libsToDelete.AddRange(existingLibs);
        }

        /// <summary>
        /// searches for existing libs... maybe name changed or seedpath / index path :-)
        /// </summary>
        /// <param name="lib">info of path where to start crawling</param>
        /// <param name="existingLibs">existing libs at this library</param>
        /// <param name="index">index where found if found lib on changed config</param>
        /// <returns>true if existing lib found with unchanged config</returns>
        private static bool getUnchangedLibConfig(FileLib lib, ArrayList existingLibs, out int index) {
            // Only the first existing library on the same drive root as lib.libPath is checked. On
            // a mismatch index stays at that library, and -1 means no existing library shares the
            // drive.
            String searchedBasePath = Path.GetPathRoot(lib.libPath);

            index = 0;
            while (index < existingLibs.Count) {
                String existingBasePath = Path.GetPathRoot((String)existingLibs[index]);

                // same parent drive
                if (String.Compare(searchedBasePath, existingBasePath, true) == 0) {
                    // A library whose config cannot be read, has no seeds or has a different seed
                    // count counts as changed.
                    LibConfig libConfig = ConfigMgr.getLibConfig((String)existingLibs[index]);

                    // same config
                    if (libConfig != null && libConfig.seedPaths != null && libConfig.seedPaths.Count == lib.seedPaths.Count) {

                        // compare all seed paths
                        lib.seedPaths.Sort(new CaseInsensitiveComparer());
                        // Stored seeds are passed through StringUtils.getAbsolutePaths with the
                        // library path. Both lists are sorted case-insensitively, so seed order
                        // does not matter. The sort reorders lib.seedPaths in place.
                        ArrayList absoluteSeedPaths = StringUtils.getAbsolutePaths((String)existingLibs[index], libConfig.seedPaths);
                        absoluteSeedPaths.Sort(new CaseInsensitiveComparer());

                        // loop over path config, chk equal to destPath according to its source path
                        // pretty straight forward as we know that its even crawled
                        for (int j = 0; j < lib.seedPaths.Count; j++) {
                            // One differing seed, compared case-insensitively, makes the whole
                            // library count as changed.
                            if (String.Compare((String)lib.seedPaths[j], (String)absoluteSeedPaths[j], true) != 0) {
                                return false;
                            }
                        }

                        // every path matches, general match :-)
                        return true;
                    } else {
                        // Same drive but an unusable config or a different seed count returns
                        // false with index at this library, so the caller deletes it.
                        return false;
                    }
                }

                index++;
            }

            // neither there have been the same drive, nor there is perfectly the same config
            index = -1;
            // No existing library on this drive, so the caller creates the planned one without
            // deleting anything.
            return false;
        }
    }
}
