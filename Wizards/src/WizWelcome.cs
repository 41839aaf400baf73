/*
 * Entry point of the wizard program: it parses the command line to choose between preferences,
 * library admin or the full setup wizard, then runs the chosen mode only after taking a named
 * interprocess semaphore. Each mode first calls ConfigMgr.copyUserFiles, then ConfigMgr.init, then
 * makes sure a user email is set, and it stops without showing its dialog if the user declines to
 * give one. Exceptions from parsing, from taking the semaphore and from each mode are logged
 * rather than passed on, and the finally block releases and closes the semaphore.
 */
namespace Synopsis.Wizards
{
    using System;
    using Synopsis.Globals;
    using System.Windows.Forms;

    public class WizWelcome
    {
        private static Semaphore procCoordinator;

        /// <summary>
        /// STAThread puts the main thread in a single-threaded apartment, which Windows Forms
        /// dialogs expect. When both the prefs and admin options are present, prefs wins; with
        /// neither, setup runs.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            ArgumentParser options = null;
            bool performPrefsOption = false;
            bool performAdminOption = false;
            // General is the panel used when prefs is requested without a Messages or IE panel
            // name.
            FileUtils.PrefPanel panel = FileUtils.PrefPanel.General;
            try
            {
                options = new ArgumentParser(args);
                if (options.ContainsKey(FileNames.cmd_Prefs))
                {
                    Logging.infoMsg("Started wizard with prefs option", null);
                    performPrefsOption = true;
                    // Panel names come from FileUtils.PrefPanelName, indexed by the PrefPanel
                    // value; Messages or IE is selected when named, otherwise General is shown.
                    if (options.ContainsKey(FileUtils.PrefPanelName[(int)FileUtils.PrefPanel.Messages]))
                    {
                        panel = FileUtils.PrefPanel.Messages;
                    }
                    else if (options.ContainsKey(FileUtils.PrefPanelName[(int)FileUtils.PrefPanel.IE]))
                    {
                        panel = FileUtils.PrefPanel.IE;
                    }
                }
                if (options.ContainsKey(FileNames.cmd_Admin))
                {
                    Logging.infoMsg("Started wizard with admin option", null);
                    performAdminOption = true;
                }
            }
            catch (Exception ee)
            {
                // On a parse failure prefs mode is turned off, so the run falls through to admin
                // or setup according to the flags already set.
                Logging.errMsg("could not parse command line, assume no command ", ee);
                performPrefsOption = false;
            }
            try
            {
                try
                {
                    // The semaphore is created inside the try that the finally covers, so cleanup
                    // runs whichever mode runs or fails.
                    procCoordinator = new Semaphore(FileNames.interprocSemaphoreName);
                    try
                    {
                        // Waits with a timeout argument of 10000; if take throws, no mode runs,
                        // and the message box is shown only when prefs was not requested.
                        procCoordinator.take(10000);
                    }
                    catch (Exception se)
                    {
                        Logging.warnMsg("could not take semaphore", se);
                        if (!performPrefsOption)
                        {
                            MessageBox.Show(ContentAccess.getString("err_noexclusive"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        // This return still passes through the outer finally, which closes the
                        // semaphore.
                        return;
                    }
                    if (performPrefsOption)
                    {
                        try
                        {
                            performPrefs(panel);
                        }
                        catch (Exception e)
                        {
                            Logging.errMsg("severe err in options", e);
                        }
                    }
                    else if (performAdminOption)
                    {
                        try
                        {
                            performAdmin();
                        }
                        catch (Exception e)
                        {
                            Logging.errMsg("severe err in options admin", e);
                        }
                    }
                    else
                    {
                        try
                        {
                            performSetup();
                        }
                        catch (Exception e2)
                        {
                            Logging.errMsg("severe error in main at setup", e2);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.errMsg("severe err in outer loop", e);
                }
            }
            finally
            {
                try
                {
                    // Release only when Status reports eBusy; close runs whenever the object was
                    // created. Cleanup exceptions are ignored, so they cannot escape Main.
                    if (procCoordinator != null && procCoordinator.Status == SemaphoreState.eBusy)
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
                }
            }
        }

        /// <summary>
        /// After the shared preparation, opens Prefs on the requested panel, but only once a user
        /// email is known.
        /// </summary>
        private static void performPrefs(FileUtils.PrefPanel panel)
        {
            ConfigMgr.copyUserFiles();
            ConfigMgr.init();
            if (!ensureUserEmail())
            {
                return;
            }
            Prefs aDlg = new Prefs();
            aDlg.setShowPanel(panel);
            aDlg.ShowDialog();
        }

        /// <summary>
        /// Same preparation as performPrefs, then opens LibraryAdmin over the paths that
        /// ConfigMgr.activeLibPaths returns.
        /// </summary>
        private static void performAdmin()
        {
            ConfigMgr.copyUserFiles();
            ConfigMgr.init();
            if (!ensureUserEmail())
            {
                return;
            }
            LibraryAdmin adminDlg = new LibraryAdmin(ConfigMgr.activeLibPaths());
            adminDlg.ShowDialog();
        }

        public static void performSetup()
        {
            ConfigMgr.copyUserFiles();
            ConfigMgr.init();
            if (!ensureUserEmail())
            {
                return;
            }
            WizSetupLib setup = new WizSetupLib();
            // setFirstRunDone, the Completed dialog and the search start happen only when
            // runWizard returns true; a cancelled or failed wizard skips them and shows the
            // failure message instead.
            if (setup.runWizard())
            {
                ConfigMgr.setFirstRunDone();
                Completed aDlg = new Completed();
                aDlg.ShowDialog();
                FileUtils.startSynopsisSearch();
            }
            else
            {
                string text = ContentAccess.getString("setup_failed");
                string errMsg = null;
                string addMsg = null;
                // The failure text is extended from Logging's recorded error scenario when there
                // is one, each part only if it is non-null and non-empty; for example errMsg "X"
                // and addMsg "Y" give the setup_failed text, a blank line, the error_message label
                // with ":X", a blank line, then "Y".
                if (Logging.getErrorScenario(out errMsg, out addMsg))
                {
                    if ((errMsg != null) && (errMsg != string.Empty))
                    {
                        text = text + "\n\n" + ContentAccess.getString("error_message") + ":" + errMsg;
                    }
                    if ((addMsg != null) && (addMsg != string.Empty))
                    {
                        text = text + "\n\n" + addMsg;
                    }
                }
                MessageBox.Show(text, ContentAccess.getString("setup_failed_short"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Returns true at once when ConfigMgr already has a non-empty email; otherwise it asks
        /// through AskUserName and stores the entered address only on OK. Any other dialog result
        /// returns false, which makes every caller return without opening its dialog.
        /// </summary>
        private static bool ensureUserEmail()
        {
            if ((ConfigMgr.getUserEmail() != string.Empty) && (ConfigMgr.getUserEmail() != null))
            {
                return true;
            }
            AskUserName dlgName = new AskUserName();
            DialogResult res = dlgName.ShowDialog();
            if (res == DialogResult.OK)
            {
                ConfigMgr.setUserEmail(dlgName.EmailAddress);
                return true;
            }
            return false;
        }
    }
}
