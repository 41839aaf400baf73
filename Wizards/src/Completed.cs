using System.Windows.Forms;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Last page of a successful setup; the search window is started after it closes.
    /// </summary>
    public class Completed : WizDialog
    {
        public Completed()
            : base("Setup completed", 400, 60)
        {
            addLabel("Your libraries are set up and indexed. The search window opens when you press Finish.", 10, 10, 380, 45);
            AcceptButton = addButton("Finish", DialogResult.OK, 305, 67);
        }
    }
}
