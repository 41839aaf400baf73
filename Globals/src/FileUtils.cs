/*
 * Static helpers shared by the programs. They launch companion executables from the directory of
 * the running assembly, delete temporary pictures and library files, and provide small path-string
 * helpers and directory copy, size and delete routines. They also fill a fixed-layout preview
 * buffer from mp3 or picture data together with a hash key. A group of filters reads each
 * library's libconfig.xml through getLibConfig and keeps the paths whose flags match. Many methods
 * catch their own exceptions, log them through Logging, and report failure as false, 0, null or an
 * empty string instead of throwing.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.IO;

namespace Synopsis.Globals
{
    public class FileUtils
    {
        #region Start Applications

        /// <summary>
        /// Argument words indexed by the PrefPanel value; the enum's alias names share the three
        /// values, so they map to these same words.
        /// </summary>
        public static readonly string [] PrefPanelName = {"Default", "About", "Support"};

        public enum PrefPanel : int {
            Default = 0,
            About = 1,
            Support = 2,
            General = Default,
            Messages = About,
            IE = Support
        };

        public static void startWizard()
        {
            startWizardProc(false, false, PrefPanel.Default);
        }

        public static void startPrefs()
        {
            startWizardProc(true, false, PrefPanel.Default);
        }

        public static void startAdmin()
        {
            startWizardProc(false, true, PrefPanel.Default);
        }

        public static void startPrefs(PrefPanel showPanel)
        {
            startWizardProc(true, false, showPanel);
        }

        /// <summary>
        /// Starts the wizard executable beside the executing assembly. Settings mode passes '-prefs
        /// -&lt;panel name&gt;', so PrefPanel.Messages gives '-prefs -About'. A panel value outside
        /// 0..2 starts nothing and logs nothing. isPrefs is tested before isAdmin, so it wins when
        /// both are set. A failing start is logged, not thrown.
        /// </summary>
        private static void startWizardProc(bool isPrefs, bool isAdmin, PrefPanel panel)
        {
            try
            {
                string connectorDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);                  
                string execPath = Path.Combine(connectorDir, @"Wizards.exe");

                if (isPrefs)
                {
                    if ((int)panel >= 0 && (int)panel < PrefPanelName.Length)
                    {
                        Process.Start(execPath, "-" + FileNames.cmd_Prefs + " -" + PrefPanelName[(int)panel]);
                    }
                }
                else if (isAdmin)
                {
                    Process.Start(execPath, "-" + FileNames.cmd_Admin);
                }
                else
                {
                    Process.Start(execPath); 
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not start wizard", e);
            }
        }

        /// <summary>
        /// Starts the search executable beside the executing assembly without arguments; a failure
        /// is only logged.
        /// </summary>
        public static void startSynopsisSearch()
        {
            try
            {
                string connectorDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string execPath = Path.Combine(connectorDir, @"SynopsisSearch.exe");

                Process.Start(execPath);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not start synopsissearch", e);
            }
        }

        #endregion

        #region Clear files

        /// <summary>
        /// Deletes every file matching the temporary picture pattern in the picture directory. A
        /// file that cannot be deleted is logged and skipped without changing the result; only a
        /// failure to list the directory returns false.
        /// </summary>
        public static bool clearTempAbstractPictures()
        {
            try
            {
                string []files = Directory.GetFiles(FileNames.tempPathAbstractPic(), FileNames.getPatternForAbstracPic());

                foreach (string path in files)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception e)
                    {
                        Logging.errMsg("temp file not deleted", e);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not clear temp jpegs", e);
                return false;
            }
 
            return true;
        }

        /// <summary>
        /// Goes through the lib directory without recursion and deletes all files except
        /// libconfig.xml, libindex.xml and lock.bin. This is used when a lib has to be recreated.
        /// </summary>
        /// <param name="libDir"></param>
        /// <returns></returns>
        public static bool clearLibDirExceptLibInfo(string libDir)
        {
            // The kept paths are built from libDir the same way Directory.GetFiles builds its
            // results, and both sides are lower-cased, so the comparison ignores letter case. With
            // libDir C:\Lib, the file C:\Lib\LibConfig.XML is kept.
            string libConfigPath = FileNames.getLibraryConfig(libDir).ToLower();
            string libIndexConfigPath = FileNames.getLibraryIndexConfig(libDir).ToLower();
            string libLockPath = FileNames.getLibLockPath(libDir).ToLower();

            // Stays true unless a delete fails; the loop goes on with the remaining files either
            // way.
            bool allDeleted = true;

            try
            {
                string []files = Directory.GetFiles(libDir);

                // go through files and delete all others
                foreach (string path in files)
                {
                    string lcpath = path.ToLower();

                    if (lcpath != libConfigPath && lcpath != libIndexConfigPath && lcpath != libLockPath)
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception e)
                        {
                            Logging.errMsg("could not delete " + path, e);
                            allDeleted = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not clear directory", e);
                return false;
            }

            return allDeleted;
        }

        #endregion

        #region Path Utilities

        /// <summary>
        /// Returns an available name for the full lib path. This deliminator is a number, e.g. _1
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="libName"></param>
        /// <returns></returns>
        public static string deriveFinalLibPath(string basePath, string libName)
        {
            // Tries libName, then libName_1, libName_2 and so on until no directory of that name
            // exists. With docs and docs_1 present it returns basePath\docs_2. Nothing is created
            // here.
            string pathTemp =  Path.Combine(basePath, libName);

            int num = 0;

            while (Directory.Exists(pathTemp))
            {
                num++;
                pathTemp = Path.Combine(basePath, libName + "_" + num.ToString());
            }

            return pathTemp;
        }

        /// <summary>
        /// Returns the last path segment after the final separator, e.g.
        /// "C:\a\b" gives "b". A path with no separator, or with a trailing one, gives an empty
        /// string.
        /// </summary>
        public static string getLastPathSegment(string dir)
        {
            try
            {
                if (dir == null || dir == String.Empty)
                {
                    return String.Empty;
                }

                // Scans from the end for Path.DirectorySeparatorChar only; the alternate separator
                // is not counted, so 'C:/a/b' gives an empty string where the two differ.
                for (int i = dir.Length - 1; i >= 0; --i)
                {
                    if (dir[i] == Path.DirectorySeparatorChar)
                    {
                        return dir.Substring(i + 1);
                    }                      
                }

                return String.Empty;
            }
            catch (Exception e)
            {
                Logging.errMsg("parent dir err", e);
                return String.Empty;
            }
        }

        public static bool hasTrailingPathSeparator(string x)
        {
            if (x == null || x == String.Empty)
            {
                return false;
            }

            return x[x.Length - 1] == Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Removes at most one trailing separator, so 'C:\a\\' becomes 'C:\a\'; null or empty input
        /// comes back unchanged.
        /// </summary>
        public static string removeTrailingPathSeparator(string x)
        {
            if (x == null || x == String.Empty)
            {
                return x;
            }

            if (x[x.Length - 1] == Path.DirectorySeparatorChar)
            {
                return x.Substring(0, x.Length-1);
            }
            else
            {
                return x;
            }
        }

        #endregion

        #region Preview

        /// <summary>
        /// For an mp3 preview, fileData must hold 8320 bytes (8192 + 128), or the whole file when
        /// it is under 10000 bytes.
        /// </summary>
        private const int mp3headerLen = 8192;
        private const int mp3endLen = 128;
        public const int maxLenTextMetaInfo = 256;
        /// <summary>
        /// For a picture preview, fileData must hold 132096 bytes: the 1024-byte text block plus
        /// 131072 picture bytes.
        /// </summary>
        public const int picIdLen = 131072;

        // write up to 256 chars for meta info (lower case - no \r\n), padded to 1024 bytes
        // plus 128k of the pic

        // write up to 8k of header
        // and 128 bytes of footer

        public static int readMp3FromArray(byte []mp3, int mp3Len, byte []fileData, out byte []key)
        {
            try
            {          
                // Wraps the first mp3Len bytes in a read-only stream that can seek, as the stream
                // reader needs to reach the footer; mp3Len serves as the file size.
                MemoryStream ms = new MemoryStream(mp3, 0, mp3Len, false, false);               
                return readMp3FromStream(mp3Len, ms, fileData, out key);
            }
            catch (Exception e)
            {
                key = null;
                Logging.errMsg("could not read mp3 from array", e);
                return 0;
            }           
        }

        /// <summary>
        /// Fills fileData from offset 0 and returns the number of bytes placed there. key hashes
        /// the first min(Crypter.HashBlockSize, bytes read) bytes of fileData. Any exception gives
        /// 0 and a null key.
        /// </summary>
        public static int readMp3FromStream(int fileSize, Stream fs, byte[] fileData, out byte[] key)
        {
            try
            {
                int nofBytes = 0;
                
                // small mp3 files
                if (fileSize < 10000)
                {
                    // Files under 10000 bytes are copied whole. Read may return fewer bytes than
                    // asked, and the count returned is what actually arrived.
                    nofBytes = fs.Read(fileData, 0, fileSize);
                    key = Crypter.getEncryptionHash(fileData, 0, Math.Min(Crypter.HashBlockSize, nofBytes));
                }
                // normal mp3 files
                else
                {
                    // Larger files: the header goes to 0..8191, then a seek to fileSize - 128 puts
                    // the footer at 8192..8319, whatever the header read returned. A
                    // 5,000,000-byte file copies bytes 0..8191 and 4,999,872..4,999,999 and
                    // returns 8320 when both reads are full. The stream must support seeking.
                    nofBytes = fs.Read(fileData, 0, mp3headerLen);
                    fs.Seek(fileSize - mp3endLen, SeekOrigin.Begin);
                    nofBytes += fs.Read(fileData, mp3headerLen, mp3endLen);
                    key = Crypter.getEncryptionHash(fileData, 0, Math.Min(Crypter.HashBlockSize, nofBytes));
                }

                return nofBytes;
            }
            catch (Exception e)
            {
                Logging.errMsg("err read mp3", e);
                key = null;
                return 0;
            }
        }

        public static int readPicFromStream(Stream fs, string picMetaInfoFull, byte[] fileData, out byte[] key)
        {
            try
            {
                // only utf-8 in
                UTF8Encoding uni = new UTF8Encoding(false, true);
                // At most 256 characters are encoded, which takes at most 768 UTF-8 bytes, so the
                // text fits before offset 1024. The encoder throws on an unpaired surrogate in
                // that range, and the method then returns 0.
                int end = uni.GetBytes(picMetaInfoFull, 0, Math.Min(picMetaInfoFull.Length, maxLenTextMetaInfo), fileData, 0);

                // fill up
                for (int i = end; i < 1024; ++i)
                {
                    fileData[i] = 0;
                }

                // Picture bytes follow the text block. The key hashes only picture bytes from
                // offset 1024, not the text, and the return counts the text block as a full 1024
                // bytes, so a 50,000-byte picture read in full returns 51,024.
                int nofBytes = fs.Read(fileData, 1024, picIdLen);
                key = Crypter.getEncryptionHash(fileData, 1024, Math.Min(nofBytes, Crypter.HashBlockSize));

                return nofBytes + 1024;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not read pic", e);
                key = null;
                return 0;
            }
        }

        public static int readPicFromArray(byte[] pic, int picLen, string picMetaInfoFull, byte[] fileData, out byte[] key)
        {
            try
            {
                MemoryStream ms = new MemoryStream(pic, 0, picLen, false, false);              
                return readPicFromStream(ms, picMetaInfoFull, fileData, out key);
            }
            catch (Exception e)
            {
                key = null;
                Logging.errMsg("could not read pic from array", e);
                return 0;
            }
        }

        public static int readPicFromPath(FileStream fs, string origPath, byte[] fileData, out byte[] key)
        {
            // The text block is the parent folder name and the file name without extension,
            // lower-cased and joined by a space. 'C:\Photos\Beach.JPG' gives 'photos beach'. A
            // file directly under a root, such as 'C:\Beach.jpg', gives ' beach' because the root
            // path ends in a separator.
            string dirName = getLastPathSegment(Path.GetDirectoryName(origPath)).ToLower();
            string fileName = Path.GetFileNameWithoutExtension(origPath).ToLower();
          
            string picMetaInfoFull = dirName + " " + fileName;

            return readPicFromStream(fs, picMetaInfoFull, fileData, out key);
        }

        #endregion

        #region Dir Manipulation

        /// <summary>
        /// Deletes the directory tree, trying up to retryAttempts + 1 times and sleeping
        /// msWaitRetry ms after each failure, the last one included. retryAttempts 2 with 500 ms
        /// gives at most three tries and 1.5 s of waiting. A negative count makes no attempt and
        /// returns false.
        /// </summary>
        public static bool deleteDirectory(string path, int retryAttempts, int msWaitRetry)
        {
            bool deleted = false;

            while (!deleted && retryAttempts >= 0)
            {
                try
                {
                    Directory.Delete(path, true);
                    deleted = true;
                }
                catch (Exception e)
                {
                    Logging.warnMsg("could not delete dir", e);

                    Thread.Sleep(msWaitRetry);
                    --retryAttempts;
                }
            }

            return deleted;
        }

        /// <summary>
        /// Sums the lengths of files directly in path; subdirectories and their contents are not
        /// counted. A missing directory gives 0, and so does any logged error, so 0 does not tell
        /// an empty directory from a failure.
        /// </summary>
        public static long getDirSize(string path)
        {
            try
            {
                long totalSize = 0;
                DirectoryInfo dir = new System.IO.DirectoryInfo(path);

                if (dir.Exists)
                {
                    FileSystemInfo[] infos = dir.GetFileSystemInfos();

                    foreach (FileSystemInfo fileinfo in infos)
                    {
                        if((fileinfo.Attributes & System.IO.FileAttributes.Directory) == 0)
                        // Determine whether the current object represents a directory.
                        {
                            if (fileinfo.GetType().Equals(typeof(FileInfo)))
                            {
                                // Cast the object to a FileInfo object.
                                FileInfo fi = (FileInfo) fileinfo;
                                totalSize += fi.Length;
                            }
                        }
                    }
                }

                return totalSize;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get dir size", e);
                return 0;
            }
        }

        /// <summary>
        /// Returns true when the directory already exists or was created, and false only after a
        /// logged exception.
        /// </summary>
        public static bool createDirectory(string path)
        {
            try
            {
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch(Exception e)
            {
                Logging.errMsg("could not create directory " +  path, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copy a directory and its files.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destinationPath"></param>
        /// <param name="recurse"></param>
        /// <returns></returns>
        public static bool copyDirectory(string sourcePath, string destinationPath, bool recurse)
        {
            // ok turns false when a nested copy reports failure, but the loop continues. An
            // exception at this level ends the copy of the remaining entries and also gives false.
            bool ok = true;

            try
            {
                // Each destination path is built by appending a file name to this string, so it
                // must end in a separator. An empty destinationPath throws here and ends in the
                // catch with false.
                if (destinationPath[destinationPath.Length - 1] != Path.DirectorySeparatorChar)
                {
                    destinationPath += Path.DirectorySeparatorChar;
                }

                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                string[] sources = Directory.GetFileSystemEntries(sourcePath);

                foreach (string source in sources)
                {
                    if (recurse)
                    {
                        if (Directory.Exists(source))
                        {
                            // recurse
                            if (!copyDirectory(source, destinationPath + Path.GetFileName(source), recurse))
                            {
                                ok = false;
                            }
                        }
                        else
                        {
                            string destPath = destinationPath + Path.GetFileName(source);

                            // Files already present at the destination are left as they are; only
                            // missing ones are copied.
                            if (!File.Exists(destPath))
                            {
                                File.Copy(source, destPath, true);
                            }
                        }
                    }
                    // just the files copied over, no subdirectories
                    else
                    {
                        // Without recursion, subdirectories are skipped and only the top-level
                        // files are copied.
                        if (!Directory.Exists(source))
                        {
                            string destPath = destinationPath + Path.GetFileName(source);

                            if (!File.Exists(destPath))
                            {
                                File.Copy(source, destPath, true);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("copy of directory failed", e);
                ok = false;
            }

            return ok;
        }

        #endregion

        #region Filter by Lib Plugins

        /// <summary>
        /// Keeps, in input order, each library path whose libconfig.xml loads, has doIndexFiles
        /// set, and has isSystemLibrary equal to isSystemLib. A library whose config cannot be read
        /// is dropped, with the error logged by getLibConfig. Every entry of activeLibs must be a
        /// string, because the foreach casts each one.
        /// </summary>
        public static ArrayList filterFileLibs(ArrayList activeLibs, bool isSystemLib)
        {
            ArrayList fileLibs = new ArrayList();

            foreach (string activeLibPath in activeLibs)
            {
                // libconfig.xml
                LibConfig libCfg = getLibConfig(activeLibPath);

                if (libCfg != null && libCfg.doIndexFiles && libCfg.isSystemLibrary == isSystemLib)
                {
                    Logging.infoMsg("add activeLibPath:" + activeLibPath, null);
                    fileLibs.Add(activeLibPath);
                }
            }

            return fileLibs;
        }

        /// <summary>
        /// Same scan, keeping libraries with doIndexEmails set whatever their system flag.
        /// </summary>
        public static ArrayList filterEmailLibs(ArrayList activeLibs)
        {
            ArrayList mailLibs = new ArrayList();

            foreach (string activeLibPath in activeLibs)
            {
                // libconfig.xml
                LibConfig libCfg = getLibConfig(activeLibPath);

                if (libCfg != null && libCfg.doIndexEmails)
                {
                    mailLibs.Add(activeLibPath);
                }
            }

            return mailLibs;
        }

        /// <summary>
        /// Same scan, keeping libraries with doIndexIeCache set.
        /// </summary>
        public static ArrayList filterIeCacheLibs(ArrayList activeLibs)
        {
            ArrayList ieLibs = new ArrayList();

            foreach (string activeLibPath in activeLibs)
            {
                // libconfig.xml
                LibConfig libCfg = getLibConfig(activeLibPath);

                if (libCfg != null && libCfg.doIndexIeCache)
                {
                    ieLibs.Add(activeLibPath);
                }
            }

            return ieLibs;
        }

        /// <summary>
        /// Keeps libraries marked isSystemLibrary, whatever they index.
        /// </summary>
        public static ArrayList filterLocalLibs(ArrayList activeLibs)
        {
            ArrayList localLibs = new ArrayList();

            foreach (string activeLibPath in activeLibs)
            {
                // libconfig.xml
                LibConfig libCfg = getLibConfig(activeLibPath);


                if (libCfg != null && libCfg.isSystemLibrary)
                {
                    localLibs.Add(activeLibPath);
                }
            }

            return localLibs;
        }

        /// <summary>
        /// Deserializes the directory's libconfig.xml. A missing or malformed file yields null
        /// after logging, which every filter above treats as a reason to exclude the library.
        /// </summary>
        public static LibConfig getLibConfig(string dir)
        {
            try
            {
                return (LibConfig) SerializerUtils.deserializeXml(FileNames.getLibraryConfig(dir), typeof(LibConfig));
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get lib config " + dir, e);
                return null;
            }
        }

        #endregion


        /// <summary>
        /// dirty but works
        /// </summary>
        /// <param name="cfg"></param>
        /// <returns></returns>
        public static LocationType getLocationTypeFromLibConfig(LibConfig cfg)
        {
            // Later checks overwrite earlier ones, so when several flags are set IeCache ranks
            // over FileSystem, and FileSystem over the email type. With doIndexEmails and
            // doIndexFiles both true the result is FileSystem. No flag set, or a null config,
            // gives Invalid.
            LocationType type = LocationType.Invalid;

            if (cfg == null)
            {
                return type;
            }

            if (cfg.doIndexEmails)
            {
                type = LocationType.OutlookEmail;
            }

            if (cfg.doIndexFiles)
            {
                type = LocationType.FileSystem;
            }

            if (cfg.doIndexIeCache)
            {
                type = LocationType.IeCache;
            }

            return type;
        }
    }
}
