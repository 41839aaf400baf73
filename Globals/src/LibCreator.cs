/*
 * Creates a new library on disk. It turns seed folders into paths relative to the library folder,
 * writes a LibConfig as XML, then writes a LibIndexConfig. Libraries on a local drive are also
 * added to the history. The short overload picks file counts by library size and uses the
 * logged-in user as creator. Each step returns false on failure and skips the rest, so a failed
 * call can leave earlier files written.
 */
using System;
using System.Collections;
using System.Resources;
using System.Xml.Serialization;

namespace Synopsis.Globals
{
    public class LibCreator
    {
		/// <summary>
		/// File counts for a normal-size library; large libraries use 256 instead.
		/// </summary>
		private const int numRevFilesNormalLib = 64;
		private const int numFwdFilesNormalLib = 64;
		private const int numRevFilesLargeLib = 256;
		private const int numFwdFilesLargeLib = 256;
        
        /// <summary>
        /// initialises an LibCreator
        /// </summary>
        public LibCreator()
        {
        }

        /// <summary>
        /// creates a new lib by calling createLibConfig with the current user and the numRev and numFwd sizes
        /// </summary>
        /// <param name="libPath"></param>
        /// <param name="isLargeLib"></param>
        /// <param name="absoluteSeedPaths"></param>
        public static bool createLibConfig(string libPath, bool isLargeLib, bool indexFiles, ArrayList absoluteSeedPaths, 
            bool indexEmails, ArrayList excludeFolders, bool indexIeCache, bool isLocalDrive, bool isSystemLib, string description)
        {
            int numFwd = 0;
            int numRev = 0;
            // Counts come from either the large or the normal constants.
            getFwdRevFileNum(isLargeLib, out numFwd, out numRev);

            return createLibConfig(libPath, numFwd, numRev, indexFiles, absoluteSeedPaths, indexEmails, excludeFolders, indexIeCache, 
                isLocalDrive, isSystemLib, ConfigMgr.getLoggedInUser(), description);
        }

        /// <summary>
        /// create a library maplist
        /// </summary>
        /// <param name="libPath">path to the LIBRARY directory</param>
        /// <param name="numRevFiles">number reverse files</param>
        /// <param name="numFwdFiles">number forward files</param>
        /// <param name="absoluteSeedPaths">all directories to be indexed</param>
        /// <param name="excludeFolders">all directories to NOT be indexed</param>
        /// <param name="creator">creator of the library</param>
        public static bool createLibConfig(string libPath, int numRevFiles, int numFwdFiles, 
            bool indexFiles, ArrayList absoluteSeedPaths, 
            bool indexEmails, ArrayList excludeFolders, bool indexIeCache, bool isLocalDrive, bool isSystemLib, string creator,
            string description)
        {
            ArrayList allSeedPaths = null;

            if (indexFiles)
            {
                try
                {
                    // The trailing backslash makes the library path a folder base for
                    // MakeRelative, e.g. library c:\lib and seed c:\data\docs give
                    // "../data/docs/".
                    Uri libUri = new Uri(libPath + "\\", true);
                    allSeedPaths = new ArrayList();
                    // absoluteSeedPaths must be non-null when indexFiles is true. A null list
                    // throws here, and the method returns false before anything is written.
                    foreach (string ab in absoluteSeedPaths)
                    {
                        string relPath = libUri.MakeRelative(new Uri(ab + "\\", true));
                        allSeedPaths.Add(relPath);
                    }
                }
                catch (Exception ex)
                {
                    Logging.errMsg("could not create rel paths " + libPath, ex);
                    return false;
                }
            }

            //create the LibConfig object
            //
            LibConfig lc = null;
            try
            {
                lc = new LibConfig();
                lc.numberReverseFiles = numRevFiles;
                lc.numberForwardFiles = numFwdFiles;
                // Stores the machine's OS serial from ConfigMgr in the config.
                lc.osSerial = ConfigMgr.getOsSerial();
                lc.isSystemLibrary = isSystemLib;
                lc.creator = creator;
                lc.description = description;
                lc.doIndexFiles = indexFiles;
                if (indexFiles)
                {
                    // Seed paths are stored only for libraries that index files.
                    lc.seedPaths = allSeedPaths;
                }
                lc.doIndexEmails = indexEmails;

                if (indexEmails)
                {
                    // The e-mail user and excluded folders are stored only when e-mails are
                    // indexed.
                    lc.emailUser = ConfigMgr.getLoggedInUser();
                    lc.excludeFolders = excludeFolders;
                }
                lc.doIndexIeCache = indexIeCache;

                //create directory and write file
                FileUtils.createDirectory(libPath);
                // A false result from the serializer aborts without a log entry here; the
                // directory may already have been created.
                if (!SerializerUtils.serializeXml(lc, FileNames.getLibraryConfig(libPath)))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not write library config " + libPath, ex);
                return false;
            }

            //create maplist index config
            //
            try
            {
                // Runs only after the library config was written, so a failure here returns false
                // while that config file stays on disk.
                LibIndexConfig mlIndexCfg = new LibIndexConfig();
                // Both partial index markers start at -1 in a new library.
                mlIndexCfg.lastPartialIndex = -1;
                mlIndexCfg.lastPartialSubIndex = -1;
                if (!ConfigMgr.setLibIndexConfig(mlIndexCfg, libPath))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not write library config " + libPath, ex);
                return false;
            }

            if (isLocalDrive)
            {
                // Libraries not on a local drive are created but not added to the history.
                ConfigMgr.addToLibHistory(libPath, lc);
            }

            return true;
        }

		/// <summary>
		/// determin the number of forward and reverse files for a new lib
		/// </summary>
		/// <param name="isLargeLib"></param>
		private static void getFwdRevFileNum(bool isLargeLib, out int numFwd, out int numRev)
		{
            // Picks the constant pair for the requested size.
            if (isLargeLib)
            {
                numFwd = numFwdFilesLargeLib;
                numRev = numRevFilesLargeLib;
                return;
            }

            numFwd = numFwdFilesNormalLib;
            numRev = numRevFilesNormalLib;
		}
    }
}
