/*
 * Starts the program: with no active library paths it runs the setup wizard, otherwise it runs the
 * search window's message loop, logging and reporting any exception that escapes it.
 */
using Synopsis.Globals;
using System;
using System.Windows.Forms;

namespace Synopsis.DisplayCore
{
    public class StartSynopsis
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // start wizard if no configuration found
            if (ConfigMgr.activeLibPaths() == null || ConfigMgr.activeLibPaths().Count == 0)
            {
                FileUtils.startWizard();
            }
            else
            {
                try
                {
                    // Must run before any form is created, so it precedes constructing SearchGui.
                    Application.EnableVisualStyles();
                    Application.Run(new SearchGui());
                }
                catch (Exception e)
                {
                    // Logging or the message lookup may throw as well; swallowing that keeps Main
                    // from failing.
                    try
                    {
                        Logging.errMsg("a severe error occurred in main loop, exit app", e);
                        MessageBox.Show(ContentAccess.getString("severe_error"), String.Empty, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch (Exception) { }
                }
                // Reached after a normal exit or a caught error, but never on the wizard path.
                Logging.transmitErrorMsg();
            }
        }
    }
}
