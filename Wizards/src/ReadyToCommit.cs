namespace Synopsis.Wizards
{
    /// <summary>
    /// Summary before the commit: the chosen sources, shown only. Finish gives OK, Back Retry.
    /// </summary>
    public class ReadyToCommit : WizDialog
    {
        public ReadyToCommit(bool doFile, bool doNetwork, bool doEmail, bool doIe)
            : base("Ready to index", 632, 438)
        {
            addLabel("These sources are indexed now. Press Finish to start; this can take a while.", 10, 8, 610, 20);
            InformationSources sources = new InformationSources();
            sources.IndexFilesLocal = doFile;
            sources.IndexFilesServer = doNetwork;
            sources.IndexEmails = doEmail;
            sources.IndexIeCache = doIe;
            sources.setDisplayOnly();
            sources.Top = 30;
            Controls.Add(sources);
            addButtons(true, "Finish");
        }
    }
}
