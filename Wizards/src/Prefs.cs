/*
 * Works through a WizController whose current meta state holds which sources are on. showState
 * copies that state into the source check boxes and the step buttons, and sourcesChanged writes
 * the check boxes back into it. Each step button reopens that source's step through the
 * controller, and OK hands everything to the controller's commit. The About text comes from the
 * licence state read once in the constructor: 2 is shown as licensed, 1 as a trial with its end
 * date, and any other value as an ended trial.
 */
using System;
using System.Windows.Forms;
using Synopsis.Globals;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Preferences, one tab per FileUtils.PrefPanel: General (the sources, their folders, the
    /// proxy), About (version and licence state) and Support (where the logs are). Ticking a
    /// source opens its step (a cancelled step unticks it); OK commits as the setup does.
    /// </summary>
    public class Prefs : WizDialog
    {
        private WizController controller = new WizController(false);
        private TabControl tabs = new TabControl();
        private InformationSources sources = new InformationSources();
        private Button btnFolders, btnNetwork, btnEmail;

        public Prefs()
            : base("Preferences", 640, 480)
        {
            // Must run before showState, which reads curMetaState.
            controller.setInitialStateVars();
            tabs.SetBounds(0, 0, 640, 480);
            Controls.Add(tabs);
            TabPage general = addPage("General");
            general.Controls.Add(sources);
            btnFolders = addPageButton(general, "Folders...", 5, new EventHandler(folders_Click));
            btnNetwork = addPageButton(general, "Network...", 145, new EventHandler(network_Click));
            btnEmail = addPageButton(general, "E-mail folders...", 285, new EventHandler(email_Click));
            addPageButton(general, "Proxy...", 495, new EventHandler(proxy_Click));
            int lic = ConfigMgr.AppLicState;
            // Network files can be chosen only when the licence state is above zero, that is,
            // during a trial or with a licence.
            sources.EnableFilesServer = (lic > 0);
            showState();
            // Subscribed only after showState, so setting the boxes in the constructor raises no
            // change.
            sources.SelectionChanged += new SelectionChangedHandler(sourcesChanged);

            addPage("About").Controls.Add(pageLabel("Version " + ConfigMgr.CurrentAssemblyVersion + "\n\n" +
                (lic == 2 ? "Licensed" : (lic == 1 ? "Trial version, valid until " + ConfigMgr.TPer.ToShortDateString() : "The trial period has ended"))));
            addPage("Support").Controls.Add(pageLabel("The log files are in " + ConfigMgr.logDir()));

            addButtons(false, "OK");
            // None keeps the OK button from closing the form by itself; ok_Click decides whether
            // it closes.
            btnNext.DialogResult = DialogResult.None;
            btnNext.Click += new EventHandler(ok_Click);
        }

        private TabPage addPage(string title)
        {
            TabPage page = new TabPage(title);
            tabs.TabPages.Add(page);
            return page;
        }

        private Button addPageButton(TabPage page, string text, int x, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.SetBounds(x, 415, 135, 25);
            b.Click += click;
            page.Controls.Add(b);
            return b;
        }

        private Label pageLabel(string text)
        {
            Label l = new Label();
            l.Text = text;
            l.SetBounds(10, 10, 600, 200);
            return l;
        }

        public void setShowPanel(FileUtils.PrefPanel panel)
        {
            // The tab index is the enum's numeric value, so the enum must follow the order in
            // which the pages are added: General, About, Support.
            tabs.SelectedIndex = (int)panel;
        }

        private void showState()
        {
            StateSourcesMeta m = controller.curMetaState;
            // Events are suspended so that setting the boxes here does not feed back into
            // sourcesChanged and reopen a step.
            sources.SuspendEvents();
            sources.IndexFilesLocal = m.doFile;
            sources.IndexFilesServer = m.doNetwork;
            sources.IndexEmails = m.doEmail;
            sources.IndexIeCache = m.doIe;
            sources.ResumeEvents();
            btnFolders.Enabled = m.doFile;
            btnNetwork.Enabled = m.doNetwork;
            btnEmail.Enabled = m.doEmail;
        }

        private void sourcesChanged()
        {
            StateSourcesMeta m = controller.curMetaState;
            // The web cache has no step, so its box is taken as it is.
            m.doIe = sources.IndexIeCache;
            // A source that was off opens its step when ticked and stays on only if the step ends
            // with Next; a source already on keeps its settings without a step; an unticked box
            // turns the source off, and the short-circuit means no step opens.
            m.doFile = sources.IndexFilesLocal && (m.doFile || controller.changeLocalFolders() == WizController.WizardResult.Next);
            m.doNetwork = sources.IndexFilesServer && (m.doNetwork || controller.changeNetwork() == WizController.WizardResult.Next);
            m.doEmail = sources.IndexEmails && (m.doEmail || controller.changeEmail() == WizController.WizardResult.Next);
            showState();
        }

        private void folders_Click(object sender, EventArgs e)
        {
            // The result is not used here: the step edits the controller's state, which OK
            // commits.
            controller.changeLocalFolders();
        }

        private void network_Click(object sender, EventArgs e)
        {
            controller.changeNetwork();
        }

        private void email_Click(object sender, EventArgs e)
        {
            controller.changeEmail();
        }

        private void proxy_Click(object sender, EventArgs e)
        {
            ProxyMgr.setProxySettings();
        }

        /// <summary>
        /// Stays open only when the check before the commit refused it.
        /// </summary>
        private void ok_Click(object sender, EventArgs e)
        {
            bool sanityOk;
            // Closes when the commit succeeds, or when it fails after the check passed, so only a
            // refused check keeps the window open; disableAll is handed to the commit.
            if (controller.commitChanges(new WizController.DisableAll(disableAll), out sanityOk) || sanityOk)
            {
                DialogResult = DialogResult.OK;
            }
        }

        private void disableAll()
        {
            // Disabling the tab control also disables every page and the controls on it.
            tabs.Enabled = false;
            btnNext.Enabled = false;
        }
    }
}
