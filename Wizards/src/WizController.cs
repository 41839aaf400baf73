/*
 * Keeps an initial and a current snapshot for each of four source kinds (local files, network
 * files, email, IE cache), plus a meta state that says which kinds are enabled. The change*
 * methods show dialogs that edit the current snapshots. commitChanges compares each pair, writes
 * deltas through WizFileUtils and then rebuilds the index schedule. setInitialStateVars must run
 * before commitChanges, which reads both meta states without null checks. The file, network and
 * email snapshots load lazily on the first dialog visit, and a loaded initial snapshot marks that
 * kind as changed at commit.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Synopsis.Globals;

namespace Synopsis.Wizards
{
	public class WizController
	{
		/// <summary>
		/// Passed unchanged to every dialog this controller creates.
		/// </summary>
		private bool isWizard;
		/// <summary>
		/// The init/cur pairs start null; a non-null init snapshot tells commitChanges the user
		/// opened that page.
		/// </summary>
		private StateLocalFiles initLocalFiles = null;
		private StateLocalFiles curLocalFiles = null;
		private StateNetworkFiles initNetworkFiles = null;
		private StateNetworkFiles curNetworkFiles = null;
		private StateEmails initEmails = null;
		private StateEmails curEmails = null;
		private StateIe initIe = null;
		private StateIe curIe = null;
		/// <summary>
		/// Only IE is loaded eagerly alongside these, in setInitialStateVars.
		/// </summary>
		public StateSourcesMeta initMetaState;
		public StateSourcesMeta curMetaState;

		public WizController(bool isWizardController)
		{
			isWizard = isWizardController;
		}

		/// <summary>
		/// Sets the initial state attributes that we got back from
		/// wizfileutils.
		/// </summary>
		public void setInitialStateVars()
		{
			try
			{
				this.initMetaState = WizFileUtils.getCurrentMetaState();
				// On first run every source starts enabled except network; otherwise a copy of the
				// saved state is used, so an untouched commit finds no flag differences.
				if (ConfigMgr.isFirstRun())
				{
					this.curMetaState = new StateSourcesMeta();
					this.curMetaState.doFile = true;
					// Network starts enabled only for a positive AppLicState; for example, 0 gives
					// false.
					this.curMetaState.doNetwork = (ConfigMgr.AppLicState > 0);
					this.curMetaState.doEmail = true;
					this.curMetaState.doIe = true;
				}
				else
				{
					this.curMetaState = initMetaState.shallowCopy();
				}

				initIe = WizFileUtils.getCurrentStateIe();
				this.curIe = this.initIe.shallowCopy();
			}
			catch (Exception e)
			{
				// Fields assigned before the exception keep their values, so curMetaState or curIe
				// can stay null.
				Logging.errMsg("could not set init vars", e);
			}
		}

		/// <summary>
		/// Start of the wizard dialog for the network config.
		/// Enables to add network libs and keeps the resulting state.
		/// </summary>
		public WizardResult changeNetwork()
		{
			// Stays Cancel for any dialog result other than OK or Retry, and on exceptions.
			WizardResult wizResult = WizardResult.Cancel;
			try
			{
				// Loaded only on the first visit, so returning to this page reopens the dialog
				// with the earlier edits.
				if (this.initNetworkFiles == null)
				{
					this.initNetworkFiles = WizFileUtils.getCurrentStateNetworkFiles();
					this.curNetworkFiles = this.initNetworkFiles.shallowCopy();
				}

				LibrariesOverview dlgNetLib = new LibrariesOverview(this.curNetworkFiles, isWizard);

				DialogResult res = dlgNetLib.ShowDialog();

				// The dialog state is read back after this branch for every result, Cancel
				// included, while changeLocalFolders and changeEmail keep their previous state on
				// Cancel.
				if (res == DialogResult.OK)
				{
					wizResult = WizardResult.Next;
				}
				else if (res == DialogResult.Retry)
				{
					// Retry is the dialog's back navigation.
					wizResult = WizardResult.Previous;
				}

				// in this case we need to update the local binding
				this.curNetworkFiles = dlgNetLib.getCurrentState();
			}
			catch (Exception e)
			{
				Logging.errMsg("could not set network detail", e);
			}
			return wizResult;
		}

		// start up dialog to create new local drive libraries, update to the current state
		// if it's getting back from a later state
		public WizardResult changeLocalFolders()
		{
			WizardResult wizResult = WizardResult.Cancel;
			try
			{
				if (this.initLocalFiles == null)
				{
					this.initLocalFiles = WizFileUtils.getCurrentStateLocalFiles();
					this.curLocalFiles = this.initLocalFiles.shallowCopy();
				}

				CreateFileLib doCreateFileLib = new CreateFileLib(curLocalFiles, isWizard);
				DialogResult res = doCreateFileLib.ShowDialog();

				// Only OK and Retry adopt the dialog's state; on Cancel curLocalFiles keeps its
				// previous value.
				if (res == DialogResult.OK)
				{
					wizResult = WizardResult.Next;
					this.curLocalFiles = doCreateFileLib.getCurrentState();
				}
				else if (res == DialogResult.Retry)
				{
					wizResult = WizardResult.Previous;
					this.curLocalFiles = doCreateFileLib.getCurrentState();
				}
			}
			catch (Exception e)
			{
				Logging.errMsg("could not set local drive detail", e);
			}
			return wizResult;
		}

		public WizardResult changeEmail()
		{
			WizardResult wizResult = WizardResult.Cancel;
			try
			{
				if (this.initEmails == null)
				{
					this.initEmails = WizFileUtils.getCurrentStateEmails();
					this.curEmails = this.initEmails.shallowCopy();

					if (ConfigMgr.isFirstRun())
					{
						// Default exclusions apply only at the first load, so later visits keep
						// the user's edits.
						this.curEmails.excludeFolders = EnvironmentChecker.getDefaultExcludeFolders();
					}
				}

				CreateEmailLib doCreateEmailLib = new CreateEmailLib(curEmails, isWizard);
				DialogResult res = doCreateEmailLib.ShowDialog();

				if (res == DialogResult.OK)
				{
					wizResult = WizardResult.Next;
					this.curEmails = doCreateEmailLib.getCurrentState();
				}
				else if (res == DialogResult.Retry)
				{
					wizResult = WizardResult.Previous;
					this.curEmails = doCreateEmailLib.getCurrentState();
				}
			}
			catch (Exception e)
			{
				Logging.errMsg("could not set btn email", e);
			}
			return wizResult;
		}

		// Ok pressed, read in new entries and set paths
		// index again if requested
		public bool commitChanges(DisableAll disableAllDelegate, out bool sanityCheckOk)
		{
			// The check rejects two cases: file indexing newly enabled with the local page never
			// opened or with no seed paths; and file indexing on, the page opened, and no seed
			// paths. For example, doFile false→true with curLocalFiles null fails. doFile true in
			// both with the page never opened passes.
			sanityCheckOk = true;
			try
			{
				if ((this.curMetaState.doFile && !this.initMetaState.doFile && (this.curLocalFiles == null || this.curLocalFiles.fileSeedPaths == null || this.curLocalFiles.fileSeedPaths.Count == 0)) ||
					(this.curMetaState.doFile && this.curLocalFiles != null && (this.curLocalFiles.fileSeedPaths == null || this.curLocalFiles.fileSeedPaths.Count == 0)))
				{
					MessageBox.Show(ContentAccess.getString("err_files_must_be_checked"), String.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
					sanityCheckOk = false;
					return false;
				}

				if (disableAllDelegate != null)
				{
					// Runs only after the check passes, so the early return leaves the UI enabled.
					disableAllDelegate();
				}

				// true means every step succeeded; each failure sets it to false.
				bool noError = true;
				// A kind counts as changed if its page was opened or its enable flag flipped. IE
				// counts only flag flips because initIe is always loaded at setup.
				bool doFilesChanged = (this.initLocalFiles != null) || 
					this.curMetaState.doFile != this.initMetaState.doFile;
				
				bool doNetworkChanged = (this.initNetworkFiles != null) || 
					this.curMetaState.doNetwork != this.initMetaState.doNetwork;
				
				bool doEmailChanged = (this.initEmails != null ) || 
					this.curMetaState.doEmail != this.initMetaState.doEmail;
				
				bool doIeChanged = this.curMetaState.doIe != this.initMetaState.doIe;
				
				// Must precede the deltas; the matching commitActiveLibsTasks runs only when
				// noError ends true.
				WizFileUtils.prepareActiveLibsTasks(doFilesChanged, doNetworkChanged, doEmailChanged, doIeChanged);

				// either create delta config file or delete all entries
				// now commit changes to file
				ArrayList libsToCrawlIe;
				ArrayList libsToDeleteIe;
				ArrayList libsToAddIe;

				if (doIeChanged)
				{
					// A kind enabled by flag alone was never visited, so its init snapshot is
					// loaded here while its current snapshot stays null.
					if (initIe == null)
						initIe = WizFileUtils.getCurrentStateIe();

					// Kinds are processed in the order IE, email, network, files. A failure clears
					// noError but does not stop the later kinds.
					if (WizFileUtils.createDeltaConfigIe(initMetaState.doIe, curMetaState.doIe, this.initIe, this.curIe,
						out libsToDeleteIe, out libsToCrawlIe, out libsToAddIe))
					{
						// then commit to our config file
						if (WizFileUtils.commitDeltaConfigIe(libsToDeleteIe, libsToCrawlIe, libsToAddIe))
						{
							Logging.infoMsg("commited ie lib", null);
						}
						else
						{
							Logging.warnMsg("could not commit ie", null);
							noError = false;
						}
					}
					else
					{
						Logging.warnMsg("could not create delta config ie", null);
						noError = false;
					}
				}

				ArrayList libsToCrawlEmail;
				ArrayList libsToDeleteEmail;
				ArrayList libsToAddEmail;

				// update the delta config file
				if (doEmailChanged)
				{
					if (initEmails == null)
						initEmails = WizFileUtils.getCurrentStateEmails();

					if (WizFileUtils.createDeltaConfigEmail(initMetaState.doEmail, curMetaState.doEmail, this.initEmails, this.curEmails,
						out libsToDeleteEmail, out libsToCrawlEmail, out libsToAddEmail))
					{
						// then commit to our config file
						if (WizFileUtils.commitDeltaConfigEmail(libsToDeleteEmail, libsToCrawlEmail, libsToAddEmail))
						{
							Logging.infoMsg("commited email files", null);
						}
						else
						{
							Logging.warnMsg("could not commit emails", null);
							// no return here we have to do files as well
							noError = false;
						}
					}
					else
					{
						Logging.warnMsg("could not create delta config emails", null);
						noError = false;
					}
				}

				ArrayList networkCrawlLater;
				ArrayList networkCrawlNow;
				ArrayList networkDoNotCrawl;

				// update the network delta config file ...
				if (doNetworkChanged)
				{
					if (initNetworkFiles == null)
						initNetworkFiles = WizFileUtils.getCurrentStateNetworkFiles();

					if (WizFileUtils.createDeltaConfigNetwork(initMetaState.doNetwork, curMetaState.doNetwork,
						this.initNetworkFiles, this.curNetworkFiles, out networkCrawlNow, out networkCrawlLater, out networkDoNotCrawl))
					{
						// then commit to our config file
						if (WizFileUtils.commitDeltaConfigNetwork(networkCrawlNow, networkCrawlLater, networkDoNotCrawl))
						{
							Logging.infoMsg("commited network files", null);
						}
						else
						{
							Logging.warnMsg("could not commit network", null);
							noError = false;
						}
					}
					else
					{
						Logging.warnMsg("could not create delta config", null);
						noError = false;
					}
				}

				// update the delta config file ...
				ArrayList libsToCrawl;
				ArrayList libsToDelete;
				ArrayList libsToAdd;

				if (doFilesChanged)
				{
					if (this.initLocalFiles == null)
						this.initLocalFiles = WizFileUtils.getCurrentStateLocalFiles();

					if (WizFileUtils.createDeltaConfigFile(initMetaState.doFile, curMetaState.doFile, 
						this.initLocalFiles, this.curLocalFiles,
						out libsToDelete, out libsToCrawl, out libsToAdd))
					{
						// then commit to our config file
						if (WizFileUtils.commitDeltaConfigFile(libsToDelete, libsToCrawl, libsToAdd))
						{
							Logging.infoMsg("commited files successfully", null);
						}
						else
						{
							noError = false;
							Logging.warnMsg("files commit failed", null);
						}
					}
					// we got nothing to commit or an error occurred
					else
					{
						Logging.warnMsg("delta config file returned error", null);
						noError = false;
					}
				}

				if (!noError)
				{
					// Defaults to No; Yes treats the failures as accepted and goes on to commit
					// tasks and schedule.
					if (MessageBox.Show(ContentAccess.getString("setup_step_failed"), String.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
						== DialogResult.Yes)
					{
						noError = true;
					}
				}
				
				if (noError)
				{
					WizFileUtils.commitActiveLibsTasks();
				
					// File and network flags are OR'ed into one argument; doFile false with
					// doNetwork true still creates the file tasks.
					if (!Wizards.WizSetSchedule.setIndexSchedule(curMetaState.doFile | curMetaState.doNetwork, curMetaState.doEmail, curMetaState.doIe))
					{
						// A schedule failure only shows a notice and does not change the return
						// value.
						MessageBox.Show(ContentAccess.getString("setup_success_noschedule"), 
							ContentAccess.getString("setup_success_short"),
							MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}

				// Returns true even when steps failed and the user answered No; false means only a
				// failed check or an exception.
				return true;
			}
			catch (Exception e)
			{
				Logging.errMsg("severe err when press ok in Prefs", e);
				return false;
			}
		}

		public enum WizardResult
		{
			/// <summary>
			/// Values start at 1, not 0.
			/// </summary>
			Cancel = 1,
			Next = 2,
			Previous = 3
		}
		public delegate void DisableAll();
	}
}
