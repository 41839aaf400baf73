/*
 * Builds the dialog from WizDialog's helpers: a label, one text box and a single OK button, with
 * the address read back from the box only when asked.
 */
using System.Windows.Forms;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Asks the user's e-mail address; OK gives it in EmailAddress.
    /// </summary>
    public class AskUserName : WizDialog
    {
        private TextBox txtEmail = new TextBox();

        public AskUserName()
            : base("Your e-mail address", 400, 60)
        {
            addLabel("Please enter your e-mail address:", 10, 10, 380, 20);
            txtEmail.SetBounds(10, 35, 380, 22);
            Controls.Add(txtEmail);
            addButtons(false, "OK");
        }

        public string EmailAddress
        {
            // Trimmed on every read, so surrounding spaces never reach the caller; an empty box
            // gives an empty string.
            get { return txtEmail.Text.Trim(); }
        }
    }
}
