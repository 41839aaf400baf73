/*
 * Collects the fixed names used across the program: web addresses, command-line switch words, an
 * interprocess object name, index directory names and file names inside a library directory. The
 * static helpers only join a caller-given directory with a fixed file name, or with a name built
 * from a number, through Path.Combine. They do no file access and never check that anything
 * exists. The temporary picture helpers are the exception: they take their directory from
 * ConfigMgr.
 */
using System.IO;

namespace Synopsis.Globals
{
    /// <summary>
    /// Class to collect all the names of metadata files and other names
    /// </summary>
    public class FileNames
    {
        // url for bug fixing
        public const string bugsUrl = "http://support.searchvendor.example/FogBUGZ/default.asp?pg=pgPublicEdit";
        public const string faqUrl="http://www.searchvendor.example/en/faq.html";
        public const string mbzHomeUrl = "http://www.searchvendor.example";
        public const string ES15BuyUrl = "http://www.searchvendor.example/en/buy.html";

        /// <summary>
        /// Verbatim string, so the backslash between the two parts is kept exactly as written.
        /// </summary>
        public const string regPath = @"CALRAREX\Enterprise Search 1.5";

        // from installer
        public const string appMainDirectory = "calrarex enterprise search";

        // command line params
        public const string cmd_Prefs = "prefs";
        /// <summary>
        /// Switch words for the settings program; FileUtils.startWizardProc prefixes them with '-',
        /// giving for example '-prefs -About' or '-admin'.
        /// </summary>
        public const string cmd_Admin = "admin";

        // interprocess comm
        public const string interprocSemaphoreName = "calrarex_es";

        // temp files
        private const string prefixTempPic = "pic_temp";

        // for indexing
        public const string dirNameLib = "calrarex_idx";
        public const string dirNameLibIe = "calrarex_ie_idx";
        public const string dirNameLibMail = "calrarex_mail_idx";

        // for viewing
        public const string fileNameMainHtml = "main.html";

        /// <summary>
        /// Kept private; callers get the full path through getPointerContent.
        /// </summary>
        private const string pointerBody = "pointer_body.bin";

        // for merging
        public const string pointerTemp = "_pointer.bin";

        public const string helpFile = "ES1.5-EN.chm";

        #region Path methods


        /// <summary>
        /// Kept private; callers get the full path through getPointerHeader.
        /// </summary>
        private const string pointerHeader = "pointer_header.bin";

        public FileNames()
        {

        }

        #region Version Files

        /// <summary>
        /// Two version names, A and B, each with an in-process variant; getVersionApath(dir) gives
        /// dir\versionA.bin.
        /// </summary>
        public static string getInProcessApath(string aDir)
        {
            return Path.Combine(aDir, @"versionAinProc.bin");
        }

        public static string getInProcessBpath(string aDir)
        {
            return Path.Combine(aDir, @"versionBinProc.bin");
        }

        public static string getVersionApath(string aDir)
        {
            return Path.Combine(aDir, @"versionA.bin");
        }

        public static string getVersionBpath(string aDir)
        {
            return Path.Combine(aDir, @"versionB.bin");
        }

        #endregion

        #region Lib Path

        /// <summary>
        /// The lock file is one of the three files clearLibDirExceptLibInfo keeps when it empties a
        /// library directory.
        /// </summary>
        public static string getLibLockPath(string aDir)
        {
            return Path.Combine(aDir, @"lock.bin");
        }

        public static string getLibErrLog(string aDir)
        {
            return Path.Combine(aDir, @"errorlog.xml");
        }

        #endregion

        #region Pointer Path

        public static string getPointerContent(string aDir)
        {
            return Path.Combine(aDir, pointerBody);
        }

        public static string getPointerHeader(string aDir)
        {
            return Path.Combine(aDir, pointerHeader);
        }

        public static string getFilePathPointerRollback(string aDir)
        {
            return Path.Combine(aDir, @"point_rollback.bin");
        }

        public static string getStreamPointerFilePath(string aDir)
        {
            return Path.Combine(aDir, @"point.bin");
        }

        /// <summary>
        /// Without a number the name is point.bin; with one it is point_&lt;num&gt;.bin, so 3 gives
        /// point_3.bin and -3 gives point_-3.bin.
        /// </summary>
        public static string getStreamPointerFilePath(string aDir, int num)
        {
            return Path.Combine(aDir, @"point_" + num.ToString() + ".bin");
        }

        #endregion

        #region Document Path

        /// <summary>
        /// Bare file name without a directory, so 12 gives rev_12.bin; getRevFilePath joins it with
        /// a directory.
        /// </summary>
        public static string getRevFile(int fileNum)
        {
            return @"rev_" + fileNum.ToString() + ".bin";
        }

        public static string getRevFilePath(string dir, int fileNum)
        {
            return Path.Combine(dir, getRevFile(fileNum));
        }

        public static string getFwdFile(int fileNum)
        {
            return @"fwd_" + fileNum.ToString() + ".bin";
        }

        /// <summary>
        /// The sub variant inserts 's_', so file number 2 gives fwd_2.bin and fwd_s_2.bin.
        /// </summary>
        public static string getFwdFileSub(int fileNum)
        {
            return @"fwd_s_" + fileNum.ToString() + ".bin";
        }

        public static string getFwdFilePath(string dir, int fileNum)
        {
            return Path.Combine(dir, getFwdFile(fileNum));
        }

        public static string getFwdFilePathSub(string dir, int fileNum)
        {
            return Path.Combine(dir, getFwdFileSub(fileNum));
        }

        public static string getFwdInfo(string dir)
        {
            return Path.Combine(dir, @"fwd_info.bin");
        }

        public static string getAbstractFile(string dir)
        {
            return Path.Combine(dir, @"abstracts.bin");
        }

        public static string getAbstractAddress(string dir)
        {
            return Path.Combine(dir, @"abstract_adr.bin");
        }

        public static string getAbstractContent(string dir)
        {
            return Path.Combine(dir, @"abstract_content.bin");
        }

        public static string getContentMgrAddressTable(string dir)
        {
            return Path.Combine(dir, @"contentmgr_adr.bin");
        }

        public static string getContentMgrContentTable(string dir)
        {
            return Path.Combine(dir, @"contentmgr_content.bin");
        }

        public static string getLocationAddressTable(string dir)
        {
            return Path.Combine(dir, @"location_adr.bin");
        }

        public static string getLocationContentTable(string dir)
        {
            return Path.Combine(dir, @"location_content.bin");
        }

        public static string getLocationFile(string dir)
        {
            return Path.Combine(dir, @"locations.bin");
        }

        public static string getIeLocationfile(string dir)
        {
            return Path.Combine(dir, @"locationsIe.bin");
        }

        public static string getLocationRollback(string dir)
        {
            return Path.Combine(dir, @"locations_rollback.bin");
        }

        /// <summary>
        /// libconfig.xml is read by FileUtils.getLibConfig and, like libindex.xml, survives
        /// clearLibDirExceptLibInfo.
        /// </summary>
        public static string getLibraryConfig(string dir)
        {
            return Path.Combine(dir, @"libconfig.xml");
        }

        public static string getLibraryIndexConfig(string dir)
        {
            return Path.Combine(dir, @"libindex.xml");
        }

        /// <summary>
        /// Small and large pictures differ only by the _s_ or _l_ part: picId 42 small gives
        /// pic_temp_s_42.jpg in the tempPathAbstractPic directory. Both shapes start with pic_temp,
        /// so the pattern below finds them.
        /// </summary>
        public static string getTempPathForAbstractPic(uint picId, bool isSmall)
        {
            if (isSmall)
            {
                return Path.Combine(tempPathAbstractPic(), "pic_temp_s_" + picId.ToString().Trim() + ".jpg");
            }
            else
            {
                return Path.Combine(tempPathAbstractPic(), "pic_temp_l_" + picId.ToString().Trim() + ".jpg");
            }
        }

        /// <summary>
        /// Search pattern used with Directory.GetFiles by FileUtils.clearTempAbstractPictures; it
        /// matches every name getTempPathForAbstractPic builds.
        /// </summary>
        public static string getPatternForAbstracPic()
        {
            return "pic_temp*.jpg";
        }

        /// <summary>
        /// The same directory holds the temporary pictures and is the search root when they are
        /// cleared.
        /// </summary>
        public static string tempPathAbstractPic()
        {
            return ConfigMgr.pathDisplayUser();
        }

        #endregion


        #endregion
    }
}
