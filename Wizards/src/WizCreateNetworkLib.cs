using System.Collections;
using System.Windows.Forms;

using Synopsis.Globals;
using Synopsis.Grep;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Contains the navigation for the create-network-lib dialog. Each instance should
    /// only be used once.
    /// </summary>
    public class WizCreateNetworkLib
    {
        public WizCreateNetworkLib()
        {
        }

        /// <summary>
        /// asks whether new network drives should be added. if not cancel will be set to true.
        /// in this case the return value does NOT indicate an error
        /// otherwise the new paths will be added and returned in networklibs
        /// </summary>
        public bool startWizard(out ArrayList networkLibs, out bool cancel)
        {
            cancel = false;
            networkLibs = new ArrayList();

            LibrariesOverview dlgCreateNetworkLib = new LibrariesOverview(
                WizFileUtils.getCurrentStateNetworkFiles(), true);

            DialogResult dlgRes = dlgCreateNetworkLib.ShowDialog();
            if (dlgRes == DialogResult.Cancel)
            {
                cancel = true;
                return true;
            }
            else
            {
                // Returns all library paths in the dialog state, not only the new ones.
                networkLibs = dlgCreateNetworkLib.getCurrentState().fileLibPaths;
                return true;
            }
        }
    }
}
