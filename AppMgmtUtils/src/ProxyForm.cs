/*
 * Builds a fixed-size proxy dialog with a checkbox and four labelled text boxes, and fills them
 * from ProxyMgr.getProxySettings when it is constructed. save writes the boxes back through
 * ProxyMgr.setProxySettings. Test and OK both call save first, so Test stores the shown settings
 * before ProxyMgr.getProxySettingsOk checks them. OK closes the dialog only when save succeeds.
 */
using System;
using System.Windows.Forms;
using Synopsis.Globals;

namespace Synopsis.Products
{
    /// <summary>
    /// The proxy dialog: edits the settings ProxyMgr stores, and tests them.
    /// </summary>
    public class ProxyForm : Form
    {
        public CheckBox useProxy = new CheckBox();
        public TextBox host = new TextBox(), port = new TextBox(), user = new TextBox(), pwd = new TextBox();
        private Label status = new Label();

        public ProxyForm()
        {
            Text = "Proxy";
            ClientSize = new System.Drawing.Size(300, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            useProxy.Text = "Use a proxy";
            useProxy.SetBounds(10, 10, 280, 20);
            pwd.PasswordChar = '*';
            string[] names = { "Host", "Port", "User", "Password" };
            TextBox[] boxes = { host, port, user, pwd };
            // Each row sits 28 pixels below the one before it. For example, Password (i=3) is at
            // y=40+84=124, which leaves room for the status label at 150.
            for (int i = 0; i < boxes.Length; i++)
            {
                Label l = new Label();
                l.Text = names[i];
                l.SetBounds(10, 40 + i * 28, 80, 20);
                boxes[i].SetBounds(100, 40 + i * 28, 190, 20);
                Controls.Add(l);
                Controls.Add(boxes[i]);
            }
            status.SetBounds(10, 150, 280, 20);
            Button test = new Button(), ok = new Button(), cancel = new Button();
            test.Text = "Test";
            ok.Text = "OK";
            cancel.Text = "Cancel";
            test.SetBounds(10, 175, 80, 25);
            ok.SetBounds(120, 175, 80, 25);
            cancel.SetBounds(210, 175, 80, 25);
            // Because && short-circuits, a failed save shows "No connection" without running the
            // connection check.
            test.Click += delegate { status.Text = save() && ProxyMgr.getProxySettingsOk() ? "Connection ok" : "No connection"; };
            ok.Click += delegate { if (save()) { DialogResult = DialogResult.OK; Close(); } else status.Text = "Could not save"; };
            // Cancel closes the dialog through its DialogResult alone, so nothing is saved.
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { useProxy, status, test, ok, cancel });

            bool use; string h, u, p; int po;
            ProxyMgr.getProxySettings(out use, out h, out po, out u, out p);
            useProxy.Checked = use;
            host.Text = h;
            // A stored port of 0 shows as an empty box instead of "0".
            port.Text = po == 0 ? string.Empty : po.ToString();
            user.Text = u;
            pwd.Text = p;
        }

        /// <summary>
        /// Stores what the dialog shows; false when the port is no number or the write fails.
        /// </summary>
        public bool save()
        {
            int po = 0;
            // The port is parsed only when a proxy is used. Otherwise 0 is stored, and any
            // non-numeric port text is ignored.
            if (useProxy.Checked && !int.TryParse(port.Text, out po))
                return false;
            return ProxyMgr.setProxySettings(useProxy.Checked, host.Text, po, user.Text, pwd.Text);
        }
    }
}
