using System.Windows.Forms;
using Synopsis.Globals;

namespace Synopsis.Wizards
{
    /// <summary>
    /// First step of the setup: the sources to index. Next is enabled while one is checked. E-mail
    /// can only be chosen when the mail access works, else the reason stands in its place; network
    /// libraries only while the licence or the trial is valid.
    /// </summary>
    public class Welcome : WizDialog
    {
        private InformationSources sources = new InformationSources();

        public Welcome(bool doFile, bool doNetwork, bool doEmail, bool doIe, bool outlookWorks, string reason)
            : base("Setup: what shall be searched?", 632, 408)
        {
            sources.SuspendEvents();
            sources.IndexFilesLocal = doFile;
            sources.IndexFilesServer = doNetwork;
            sources.IndexEmails = doEmail;
            sources.IndexIeCache = doIe;
            sources.EnableEmail = outlookWorks;
            if (!outlookWorks)
            {
                sources.EmailText = reason;
            }
            sources.EnableFilesServer = (ConfigMgr.AppLicState > 0);
            sources.ResumeEvents();
            Controls.Add(sources);
            addButtons(false, "Next >");
            sources.SelectionChanged += new SelectionChangedHandler(updateNext);
            updateNext();
        }

        private void updateNext()
        {
            btnNext.Enabled = DoFiles || DoFilesServer || DoEmail || DoIeCache;
        }

        public bool DoFiles
        {
            get { return sources.IndexFilesLocal; }
        }
        public bool DoFilesServer
        {
            get { return sources.IndexFilesServer; }
        }
        public bool DoEmail
        {
            get { return sources.IndexEmails; }
        }
        public bool DoIeCache
        {
            get { return sources.IndexIeCache; }
        }
    }
}
