using System;
using System.Collections;
using System.Collections.Specialized;

using Synopsis.Globals;
using Synopsis.Email;
using System.IO;
using System.Windows.Forms;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Contains the navigation part for the create-email-lib dialog.
    /// </summary>
    public class WizCreateEmailLib
    {
        public WizCreateEmailLib()
        {
        }

        /// <summary>
        /// Shows the message when the email library directory cannot be created.
        /// </summary>
        private void errCreateLibEmails()
        {
            MessageBox.Show(ContentAccess.getString("err_create_dir_mails"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Starts the email creation wizard. 
        /// </summary>
        /// <param name="toCrawlPaths">new path2 be added + get crawled</param>
        /// <param name="onlyAddPaths">new path2 be added but no crawl</param>
        /// <param name="libsToDelete">paths which have to be deleted</param>
        /// <param name="cancel">always false</param>
        public bool startWizard(out ArrayList toCrawlPaths, out ArrayList onlyAddPaths, out ArrayList libsToDelete, out bool cancel)
        {
            toCrawlPaths = new ArrayList();
            onlyAddPaths = new ArrayList();
            libsToDelete = new ArrayList();
            cancel = false;
            try
            {
                // first get paths and meta info on the current state
                StateEmails stateEmails = new StateEmails();
                stateEmails.emailLibPaths = ConfigMgr.activeLibPathsEmail();
                // Before the dialog runs, stateEmails holds the exclude folders as currently saved.
                stateEmails.excludeFolders = ConfigMgr.getExcludeEmailFolders(stateEmails.emailLibPaths);

                CreateEmailLib dlgCreateEmail = new CreateEmailLib(stateEmails, true);
                DialogResult dlgRes = dlgCreateEmail.ShowDialog();

                if (dlgRes == DialogResult.OK)
                {
                    // Collects the unique ids of the current exclusions. Duplicate ids are stored
                    // once.
                    ArrayList excludeFolders = stateEmails.excludeFolders;
                    StringCollection excludeIds = new StringCollection();

                    // create id string list for comparison, easier for us
                    foreach (AddressFolder folder in excludeFolders)
                    {
                        if (!excludeIds.Contains(folder.getUniqueId()))
                            excludeIds.Add(folder.getUniqueId());
                    }

                    // all email address libs which were alreadey in the selection
                    // can stay ... but there must be no new email address lib
                    bool onlyAdd = false;
                    // With no existing email library there is nothing to keep, so a new library is
                    // always created.
                    if (stateEmails.emailLibPaths.Count > 0)
                    {
                        onlyAdd = true;
                        ArrayList excludeFoldersNew = dlgCreateEmail.getCurrentState().excludeFolders;
                        // Each id from the edited exclusions must match an existing one, and
                        // matched ids are removed. An unknown id means the exclusions changed.
                        foreach (AddressFolder folder in excludeFoldersNew)
                        {
                            if (!excludeIds.Contains(folder.getUniqueId()))
                            {
                                onlyAdd = false;
                                break;
                            }
                            else
                            {
                                excludeIds.Remove(folder.getUniqueId());
                            }
                        }

                        if (onlyAdd)
                        {
                            // Ids left over mean an exclusion was removed. Example: saved {A,B}
                            // and edited {A} leaves B, so the library is rebuilt.
                            onlyAdd = excludeIds.Count == 0;
                        }
                    }

                    if (onlyAdd)
                    {
                        // no changes in email folders, keep the current paths
                        onlyAddPaths.AddRange(stateEmails.emailLibPaths);
                    }
                    else
                    {
                        // there have been some changes in the excluded 
                        // email addresses delete the current paths and recreate
                        libsToDelete.AddRange(stateEmails.emailLibPaths);

                        string emailLibPath = deriveFinalLibPath(ConfigMgr.defaultPathEmailLibrary());
                        // first create the directory itself
                        try
                        {
                            Directory.CreateDirectory(emailLibPath);
                        }
                        catch (Exception errCreate)
                        {
                            Logging.errMsg("could not create lib ", errCreate);
                            errCreateLibEmails();
                            // Nothing is reported for crawling, but the old paths are already in
                            // libsToDelete.
                            return false;
                        }

                        // create the lib config file
                        if (LibCreator.createLibConfig(emailLibPath, false, false,
                            null, true, dlgCreateEmail.getCurrentState().excludeFolders, false, WizFileUtils.isLocalPath(emailLibPath),
                            true, ContentAccess.getString("description_email_lib")))
                        {
                            toCrawlPaths.Add(emailLibPath);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }

                // Also reached when the dialog is not OK. cancel is never set in this method.
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("err create mail", e);
                return false;
            }
        }

        private string deriveFinalLibPath(string basePath)
        {
            // The fixed suffix keeps email indexes in their own directory under the base path.
            return FileUtils.deriveFinalLibPath(basePath, "calrarex_mail_idx");
        }
    }
}
