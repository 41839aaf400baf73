/*
 * Provides one IE cache library. If ConfigMgr already lists active IE cache paths, they are
 * returned as onlyAddPaths with nothing to crawl. Otherwise a directory is created under the
 * default IE library path, a library config is written, and the new path is returned in
 * toCrawlPaths. libsToDelete is always returned empty.
 */
using System;
using System.Collections;

using Synopsis.Globals;
using System.IO;
using System.Windows.Forms;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Creates an internet explorer cache library. This library can only be
    /// created once for each machine.
    /// </summary>
    public class WizCreateIELib
    {
        public WizCreateIELib()
        {
        }

        private void errCreateLibIE()
        {
            MessageBox.Show(ContentAccess.getString("err_create_dir_ie"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public bool startWizard(out ArrayList toCrawlPaths, out ArrayList onlyAddPaths, out ArrayList libsToDelete, out bool cancel)
        {
            toCrawlPaths = new ArrayList();
            onlyAddPaths = new ArrayList();
            libsToDelete = new ArrayList();
            cancel = false;
            try
            {
                // A null or empty list falls through to creating a library; in the null case
                // onlyAddPaths stays null on return.
                onlyAddPaths = ConfigMgr.activeLibPathsIeCache();
                if (onlyAddPaths != null && onlyAddPaths.Count > 0)
                {
                    return true;
                }

                string libPath = deriveFinalLibPath(ConfigMgr.defaultPathIeLibrary());
                // first create the directory itself
                try
                {
                    Directory.CreateDirectory(libPath);
                }
                catch (Exception errCreate)
                {
                    Logging.errMsg("could not create lib ", errCreate);
                    // Directory failure shows a message and returns false with cancel still false.
                    errCreateLibIE();
                    return false;
                }

                // create the lib config file
                if (LibCreator.createLibConfig(libPath, false, false, null, false, null, true, WizFileUtils.isLocalPath(libPath),
                    true, ContentAccess.getString("description_ie_lib")))
                {
                    // The path is returned for crawling only once its config file has been
                    // written.
                    toCrawlPaths.Add(libPath);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("err in libie", e);
                // Unlike the directory failure, an unexpected exception also sets cancel.
                cancel = true;
            }
            return false;
        }

        private string deriveFinalLibPath(string basePath)
        {
            return FileUtils.deriveFinalLibPath(basePath, "calrarex_ie_idx");
        }
    }
}
