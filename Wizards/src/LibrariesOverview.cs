using System;
using System.Collections;
using System.Windows.Forms;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Libraries on network shares that are searched: the ones chosen so far start checked;
    /// Search looks for more below the folder entered. getCurrentState returns a copy of the state
    /// given whose fileLibPaths are the checked rows.
    /// </summary>
    public class LibrariesOverview : WizDialog
    {
        private StateNetworkFiles state;
        private LibraryList libList = new LibraryList();
        private TextBox txtFolder = new TextBox();

        public LibrariesOverview(StateNetworkFiles curState, bool isWizard)
            : base("Libraries on the network", 640, 420)
        {
            state = curState.shallowCopy();
            addLabel("Checked libraries are searched. To find more, enter a shared folder and press Search.", 10, 8, 620, 20);
            libList.SetBounds(0, 30, 640, 350);
            Controls.Add(libList);
            foreach (string path in state.fileLibPaths)
            {
                addRow(path, true);
            }
            txtFolder.SetBounds(10, 391, 300, 22);
            Controls.Add(txtFolder);
            addButton("Search", DialogResult.None, 315, 390).Click += new EventHandler(search_Click);
            addButtons(isWizard, isWizard ? "Next >" : "OK");
        }

        /// <summary>
        /// LibraryList has no call to check a row: its one child is the list view.
        /// </summary>
        private void addRow(string path, bool isChecked)
        {
            libList.Add(displayItem(path));
            ListView lv = (ListView)libList.Controls[0];
            lv.Items[lv.Items.Count - 1].Checked = isChecked;
        }

        private void search_Click(object sender, EventArgs e)
        {
            ArrayList found = new ArrayList();
            Cursor = Cursors.WaitCursor;
            WizFileUtils.searchForFileLibs(txtFolder.Text.Trim(), found, false);
            Cursor = Cursors.Default;
            foreach (string path in found)
            {
                bool known = false;
                foreach (LibraryList.LibraryDisplayItem d in libList.Items)
                {
                    known = known || (string.Compare(d.location, path, true) == 0);
                }
                if (!known)
                {
                    addRow(path, false);
                }
            }
        }

        public StateNetworkFiles getCurrentState()
        {
            state.fileLibPaths = new ArrayList();
            foreach (LibraryList.LibraryDisplayItem d in libList.CheckedItems)
            {
                state.fileLibPaths.Add(d.location);
            }
            return state;
        }
    }
}
