/*
 * Shows the local-file library dialog on the saved local-file state. On OK it passes the edited
 * library and seed paths to WizFileUtils.changeLocalFileConfig, which fills the three output
 * lists.
 */
using System;
using System.Collections;

using Synopsis.Globals;
using Synopsis.Config;
using System.Windows.Forms;

namespace Synopsis.Wizards
{
    public class WizCreateFileLib
    {
        public WizCreateFileLib()
        {
        }

        public bool startWizard(out ArrayList toCrawlPaths, out ArrayList onlyAddPaths, out ArrayList libsToDelete, out bool cancel)
        {
            toCrawlPaths = new ArrayList();
            onlyAddPaths = new ArrayList();
            libsToDelete = new ArrayList();
            cancel = false;
            try
            {
                // first get paths and meta info on the current state
                StateLocalFiles stateLocal = WizFileUtils.getCurrentStateLocalFiles();

                CreateFileLib dlgCreateLib = new CreateFileLib(stateLocal, true);

                DialogResult dlgRes = dlgCreateLib.ShowDialog();

                if (dlgRes == DialogResult.OK)
                {
                    StateLocalFiles changedState = dlgCreateLib.getCurrentState();
                    // The out lists are replaced by those changeLocalFileConfig produces; its
                    // failure returns false.
                    if (!WizFileUtils.changeLocalFileConfig(changedState.fileLibPaths, changedState.fileSeedPaths, out toCrawlPaths, out onlyAddPaths, out libsToDelete))
                    {
                        return false;
                    }
                }
                else
                {
                    // Any non-OK result returns true with empty lists and cancel set.
                    cancel = true;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not create file libs", e);
                return false;
            }
            return true;
        }
    }
}
