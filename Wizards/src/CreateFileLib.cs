/*
 * Keeps the folder list only in the list box while the dialog is open. The constructor fills the
 * box from a copy of the seed paths, Add and Remove change the box alone, and getCurrentState
 * rebuilds the copy's seed paths from the box's items in their listed order. Browse only fills the
 * text box, so a browsed folder still has to be added with Add.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;

namespace Synopsis.Wizards
{
    /// <summary>
    /// The folders on this computer whose files are indexed (the seed paths). Edits a copy of the
    /// state given; getCurrentState returns it with the folders listed.
    /// </summary>
    public class CreateFileLib : WizDialog
    {
        private StateLocalFiles state;
        private ListBox lstFolders = new ListBox();
        private TextBox txtFolder = new TextBox();

        public CreateFileLib(StateLocalFiles curState, bool isWizard)
            : base("Folders on this computer", 520, 300)
        {
            // Works on a copy, and getCurrentState assigns a new collection rather than editing
            // fileSeedPaths, so this dialog does not change the caller's list.
            state = curState.shallowCopy();
            addLabel("The files in these folders are indexed. Enter or browse for a folder and press Add.", 10, 10, 500, 20);
            lstFolders.SetBounds(10, 35, 500, 190);
            foreach (string s in state.fileSeedPaths)
            {
                lstFolders.Items.Add(s);
            }
            txtFolder.SetBounds(10, 240, 230, 22);
            Controls.Add(lstFolders);
            Controls.Add(txtFolder);
            addButton("Add", DialogResult.None, 245, 239).Click += new EventHandler(add_Click);
            addButton("Browse...", DialogResult.None, 335, 239).Click += new EventHandler(browse_Click);
            addButton("Remove", DialogResult.None, 425, 239).Click += new EventHandler(remove_Click);
            addButtons(isWizard, isWizard ? "Next >" : "OK");
        }

        private void add_Click(object sender, EventArgs e)
        {
            string path = txtFolder.Text.Trim();
            // A path that is not an existing folder is ignored without a message and stays in the
            // text box for correction.
            if (Directory.Exists(path))
            {
                // Normalised so that the same folder typed with a trailing separator is found by
                // Contains, e.g. "C:\Data\" becomes "C:\Data"; the length check keeps a
                // one-character path from being trimmed to empty.
                path = Path.GetFullPath(path);
                if (path.Length > 1)
                {
                    path = path.TrimEnd('\\', '/');
                }
                if (!lstFolders.Items.Contains(path))
                {
                    lstFolders.Items.Add(path);
                }
                txtFolder.Text = string.Empty;
            }
        }

        private void browse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                txtFolder.Text = dlg.SelectedPath;
            }
        }

        private void remove_Click(object sender, EventArgs e)
        {
            // With nothing selected the index is -1, so the click does nothing.
            if (lstFolders.SelectedIndex >= 0)
            {
                lstFolders.Items.RemoveAt(lstFolders.SelectedIndex);
            }
        }

        public StateLocalFiles getCurrentState()
        {
            // A fresh collection on each call, so calling this twice does not add the folders
            // twice.
            state.fileSeedPaths = new StringCollection();
            foreach (string s in lstFolders.Items)
            {
                state.fileSeedPaths.Add(s);
            }
            return state;
        }
    }
}
