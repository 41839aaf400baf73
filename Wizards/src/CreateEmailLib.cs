using System.Windows.Forms;
using Synopsis.Email;

namespace Synopsis.Wizards
{
    /// <summary>
    /// The mail folders that are indexed: the folder tree of the mail store, a folder checked
    /// unless it is in the state's excludeFolders. getCurrentState returns a copy of the state
    /// given whose excludeFolders are the unchecked folders. Next is enabled while one is checked.
    /// </summary>
    public class CreateEmailLib : WizDialog
    {
        private StateEmails state;
        private TreeViewSpec tree = new TreeViewSpec();

        public CreateEmailLib(StateEmails curState, bool isWizard)
            : base("E-mail folders", 420, 400)
        {
            state = curState.shallowCopy();
            addLabel("The e-mails in the checked folders are indexed.", 10, 10, 400, 20);
            tree.SetBounds(10, 35, 400, 355);
            Controls.Add(tree);
            addButtons(isWizard, isWizard ? "Next >" : "OK");
            OutlookFolderRendering.render(tree.MainTreeView, new OutlookWrapper(), state.excludeFolders);
            tree.SelectionHandler += new HasSelectionHandler(hasSelection);
            tree.NoSelectionHandler += new HasNoSelectionHandler(hasNoSelection);
            btnNext.Enabled = tree.hasCheckedItems();
        }

        private void hasSelection()
        {
            btnNext.Enabled = true;
        }

        private void hasNoSelection()
        {
            btnNext.Enabled = false;
        }

        public StateEmails getCurrentState()
        {
            state.excludeFolders = tree.getAllUncheckedTags();
            return state;
        }
    }
}
