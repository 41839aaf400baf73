/*
 * Runs the setup wizard as a state machine over WizStep. A Welcome dialog picks the sources, then
 * the local files, network files and email steps run in that order, each shown only when its flag
 * in the controller's curMetaState is set, and a summary dialog leads to commitChanges. A skipped
 * step passes through in the direction of the last result, so Previous from a later page walks
 * back over steps that are switched off. runWizard returns true only when commitChanges succeeds;
 * cancelling or a fatal commit failure returns false.
 */
namespace Synopsis.Wizards
{
    using System.Windows.Forms;

    public class WizSetupLib
    {
        public WizSetupLib()
        {
        }

        /// <summary>
        /// The controller is built and initialised before the Outlook check, so curMetaState exists
        /// when a failed check forces doEmail off, and the Welcome dialog then reads that value.
        /// </summary>
        public bool runWizard()
        {
            bool committed = false;
            WizController wizard = new WizController(true);
            wizard.setInitialStateVars();
            string reason = string.Empty;
            bool outlookWorks = true;
            // When Outlook access fails, email is switched off up front, and the Welcome dialog
            // receives outlookWorks false together with the reason text.
            if (!EnvironmentChecker.checkOutlookAccess(out reason))
            {
                outlookWorks = false;
                wizard.curMetaState.doEmail = false;
            }
            WizStep curStep = WizStep.Welcome;
            // result holds the direction of the last step; skipped steps read it to decide whether
            // to move forward or back.
            WizController.WizardResult result = WizController.WizardResult.Next;
            while ((curStep != WizStep.Done) && (curStep != WizStep.Cancel))
            {
                switch (curStep)
                {
                    case WizStep.Welcome:
                    {
                        Welcome aDlg;
                        // Reset to Next so that steps skipped after Welcome move forward, even if
                        // Welcome was reached through Previous.
                        result = WizController.WizardResult.Next;
                        // The dialog is preloaded with the current flags, so returning to Welcome
                        // shows the earlier choices.
                        aDlg = new Welcome(wizard.curMetaState.doFile, wizard.curMetaState.doNetwork, wizard.curMetaState.doEmail, wizard.curMetaState.doIe, outlookWorks, reason);
                        DialogResult res = aDlg.ShowDialog();
                        if (res == DialogResult.OK)
                        {
                            wizard.curMetaState.doFile = aDlg.DoFiles;
                            wizard.curMetaState.doEmail = aDlg.DoEmail;
                            wizard.curMetaState.doIe = aDlg.DoIeCache;
                            wizard.curMetaState.doNetwork = aDlg.DoFilesServer;
                            // FilesLocal is always entered next and passes straight through when
                            // doFile is false.
                            curStep = WizStep.FilesLocal;
                        }
                        else
                        {
                            // Any close other than OK cancels the whole wizard.
                            curStep = WizStep.Cancel;
                        }
                        break;
                    }
                    case WizStep.FilesLocal:
                        if (wizard.curMetaState.doFile)
                        {
                            result = wizard.changeLocalFolders();
                            switch (result)
                            {
                                case WizController.WizardResult.Cancel:
                                    curStep = WizStep.Cancel;
                                    break;

                                case WizController.WizardResult.Next:
                                    curStep = WizStep.FilesServer;
                                    break;

                                case WizController.WizardResult.Previous:
                                    curStep = WizStep.Welcome;
                                    break;

                                // Any result other than Cancel, Next or Previous is treated as a
                                // cancel.
                                default:
                                    curStep = WizStep.Cancel;
                                    break;
                            }
                        }
                        else
                        {
                            // For a skipped step, Previous falls back to Welcome and any other
                            // stored result goes on to FilesServer.
                            if (result == WizController.WizardResult.Previous)
                            {
                                curStep = WizStep.Welcome;
                            }
                            else
                            {
                                curStep = WizStep.FilesServer;
                            }
                        }
                        break;

                    case WizStep.FilesServer:
                        if (wizard.curMetaState.doNetwork)
                        {
                            result = wizard.changeNetwork();
                            switch (result)
                            {
                                case WizController.WizardResult.Cancel:
                                    curStep = WizStep.Cancel;
                                    break;

                                case WizController.WizardResult.Next:
                                    curStep = WizStep.Emails;
                                    break;

                                case WizController.WizardResult.Previous:
                                    curStep = WizStep.FilesLocal;
                                    break;

                                default:
                                    curStep = WizStep.Cancel;
                                    break;
                            }
                        }
                        else
                        {
                            // Example: Emails returns Previous while doNetwork is false and doFile
                            // is true; this branch sends control to FilesLocal, which then shows
                            // its page.
                            if (result == WizController.WizardResult.Previous)
                            {
                                curStep = WizStep.FilesLocal;
                            }
                            else
                            {
                                curStep = WizStep.Emails;
                            }
                        }
                        break;

                    case WizStep.Emails:
                        if (wizard.curMetaState.doEmail)
                        {
                            result = wizard.changeEmail();
                            switch (result)
                            {
                                case WizController.WizardResult.Cancel:
                                    curStep = WizStep.Cancel;
                                    break;

                                case WizController.WizardResult.Next:
                                    curStep = WizStep.Commit;
                                    break;

                                case WizController.WizardResult.Previous:
                                    curStep = WizStep.FilesServer;
                                    break;

                                default:
                                    curStep = WizStep.Cancel;
                                    break;
                            }
                        }
                        else
                        {
                            // Email skipped: Previous goes back to FilesServer, anything else goes
                            // forward to the summary.
                            if (result == WizController.WizardResult.Previous)
                            {
                                curStep = WizStep.FilesServer;
                            }
                            else
                            {
                                curStep = WizStep.Commit;
                            }
                        }
                        break;

                    case WizStep.Commit:
                    {
                        ReadyToCommit sum;
                        DialogResult res;
                        // Setting Previous makes a Retry walk backward past skipped steps to the
                        // nearest shown page; with doFile, doNetwork and doEmail all false, Retry
                        // goes Emails, FilesServer, FilesLocal, then Welcome. doIe has no page in
                        // this loop and only reaches the Welcome and summary dialogs.
                        result = WizController.WizardResult.Previous;
                        sum = new ReadyToCommit(wizard.curMetaState.doFile, wizard.curMetaState.doNetwork, wizard.curMetaState.doEmail, wizard.curMetaState.doIe);
                        res = sum.ShowDialog();
                        switch (res)
                        {
                            case DialogResult.Cancel:
                                curStep = WizStep.Cancel;
                                break;

                            // Retry goes back into the step sequence, starting at Emails.
                            case DialogResult.Retry:
                                curStep = WizStep.Emails;
                                break;

                            case DialogResult.OK:
                            {
                                bool fatal;
                                // commitChanges is passed null. Success ends with committed true;
                                // a failure flagged fatal ends with committed false; a non-fatal
                                // failure shows the summary again, so the user can retry, go back
                                // or cancel.
                                if (wizard.commitChanges(null, out fatal))
                                {
                                    committed = true;
                                    curStep = WizStep.Done;
                                }
                                else if (fatal)
                                {
                                    committed = false;
                                    curStep = WizStep.Done;
                                }
                                else
                                {
                                    curStep = WizStep.Commit;
                                }
                                break;
                            }
                            // Any other dialog result cancels.
                            default:
                                curStep = WizStep.Cancel;
                                break;
                        }
                        break;
                    }
                }
            }
            return committed;
        }

        /// <summary>
        /// Steps in wizard order; Cancel and Done are the terminal states that end the loop in
        /// runWizard.
        /// </summary>
        private enum WizStep
        {
            Cancel,
            Welcome,
            FilesLocal,
            FilesServer,
            Emails,
            Commit,
            Done
        }
    }
}
