/*
 * Every change goes through commit. It indexes the new paths one at a time in the index wizard and
 * removes paths from the shared activeLibPaths list. It then writes the active libraries, the
 * tasklist and the schedule. The list passed to the constructor is the caller's own ArrayList and
 * is edited in place, and fillList redraws the view from it after each change. The add buttons
 * differ only in the wizard they run and the location type they hand to commit; network libraries
 * first go through the setup's delta functions.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Synopsis.Globals;
using Synopsis.IndexerCore;

namespace Synopsis.Wizards
{
    /// <summary>
    /// The active libraries with their state. Add runs the one-library wizards and indexes each new
    /// library first; Index again and Remove act on the checked rows. Removing deletes the
    /// libraries this user's setup made (system libraries) and only drops the others (network).
    /// After each change the active list, the tasklist and the schedule are written again.
    /// </summary>
    public class LibraryAdmin : WizDialog
    {
        private ArrayList activeLibPaths;
        private LibraryList libList = new LibraryList();

        public LibraryAdmin(ArrayList activeLibPaths)
            : base("Libraries", 640, 360)
        {
            // Not copied, so removals in commit change the caller's list as well.
            this.activeLibPaths = activeLibPaths;
            libList.SetBounds(0, 0, 640, 360);
            Controls.Add(libList);
            // Texts and handlers are paired by index, so the two arrays must keep the same length
            // and order; the buttons sit 90 pixels apart from x=5, so the sixth starts at 455,
            // left of Close at 550.
            string[] texts = { "Add files...", "Add e-mail...", "Add web", "Add network", "Index again", "Remove" };
            EventHandler[] clicks = { new EventHandler(addFiles_Click), new EventHandler(addEmail_Click), new EventHandler(addIe_Click),
                                      new EventHandler(addNetwork_Click), new EventHandler(reindex_Click), new EventHandler(remove_Click) };
            for (int i = 0; i < texts.Length; i++)
            {
                Button b = addButton(texts[i], DialogResult.None, 5 + i * 90, 367);
                b.Click += clicks[i];
            }
            CancelButton = addButton("Close", DialogResult.Cancel, 550, 367);
            fillList();
        }

        private void fillList()
        {
            // Cleared first, so a redraw shows each path only once.
            libList.ClearList();
            foreach (string path in activeLibPaths)
            {
                libList.Add(displayItem(path));
            }
        }

        private ArrayList checkedPaths()
        {
            ArrayList paths = new ArrayList();
            foreach (LibraryList.LibraryDisplayItem d in libList.CheckedItems)
            {
                paths.Add(d.location);
            }
            return paths;
        }

        private void addFiles_Click(object sender, EventArgs e)
        {
            ArrayList toCrawl, onlyAdd, toDelete;
            bool cancel;
            // The change is committed only when the wizard returns true and was not cancelled;
            // otherwise nothing is written.
            if (new WizCreateFileLib().startWizard(out toCrawl, out onlyAdd, out toDelete, out cancel) && !cancel)
            {
                commit(toCrawl, LocationType.File, toDelete);
            }
        }

        private void addEmail_Click(object sender, EventArgs e)
        {
            ArrayList toCrawl, onlyAdd, toDelete;
            bool cancel;
            if (new WizCreateEmailLib().startWizard(out toCrawl, out onlyAdd, out toDelete, out cancel) && !cancel)
            {
                commit(toCrawl, LocationType.Email, toDelete);
            }
        }

        private void addIe_Click(object sender, EventArgs e)
        {
            ArrayList toCrawl, onlyAdd, toDelete;
            bool cancel;
            if (new WizCreateIELib().startWizard(out toCrawl, out onlyAdd, out toDelete, out cancel) && !cancel)
            {
                commit(toCrawl, LocationType.IeCache, toDelete);
            }
        }

        /// <summary>
        /// The chosen network libraries are marked as the setup does (own ones never indexed are
        /// indexed now); the ones no longer chosen are dropped.
        /// </summary>
        private void addNetwork_Click(object sender, EventArgs e)
        {
            ArrayList chosen, now, later, never;
            bool cancel;
            if (new WizCreateNetworkLib().startWizard(out chosen, out cancel) && !cancel)
            {
                // The setup's current state is read before the change, so the dropped paths can be
                // found by comparing the old paths with the chosen ones.
                StateNetworkFiles cur = WizFileUtils.getCurrentStateNetworkFiles();
                StateNetworkFiles dest = new StateNetworkFiles();
                dest.fileLibPaths = chosen;
                // commit below runs whatever this returns, so dropped libraries are removed even
                // when no delta was made.
                if (WizFileUtils.createDeltaConfigNetwork(true, true, cur, dest, out now, out later, out never))
                {
                    WizFileUtils.commitDeltaConfigNetwork(now, later, never);
                }
                ArrayList dropped = new ArrayList();
                foreach (string path in cur.fileLibPaths)
                {
                    if (!chosen.Contains(path))
                    {
                        dropped.Add(path);
                    }
                }
                // There is nothing new to index; the location type is passed only because commit
                // takes one, and commit uses it only for paths to index.
                commit(new ArrayList(), LocationType.File, dropped);
            }
        }

        private void reindex_Click(object sender, EventArgs e)
        {
            foreach (string path in checkedPaths())
            {
                // Each checked library is indexed again, one wizard after another, with the
                // location type read from its own config; the result is not checked and nothing is
                // written afterwards.
                new WizIndexLibFirst().startWizard(path, FileUtils.getLocationTypeFromLibConfig(ConfigMgr.getLibConfig(path)));
            }
            fillList();
        }

        private void remove_Click(object sender, EventArgs e)
        {
            // Removing is a commit with nothing to index.
            commit(new ArrayList(), LocationType.File, checkedPaths());
        }

        /// <summary>
        /// Indexes the new libraries (kept only when that succeeds), removes the old ones, then
        /// writes the active list (marks merged in), the tasklist (every active library of this
        /// user) and the schedule.
        /// </summary>
        private void commit(ArrayList toIndex, LocationType locType, ArrayList toRemove)
        {
            foreach (string path in toIndex)
            {
                // A library whose first index fails is not marked.
                if (new WizIndexLibFirst().startWizard(path, locType))
                {
                    ConfigMgr.markNewActiveLib(path);
                }
            }
            foreach (string path in toRemove)
            {
                // Read first, because whether the folder is deleted depends on this config.
                LibConfig cfg = ConfigMgr.getLibConfig(path);
                // The path leaves the list whatever its config; the folder is deleted only when a
                // config is found and marks it as a system library.
                activeLibPaths.Remove(path);
                if (cfg != null && cfg.isSystemLibrary)
                {
                    FileUtils.deleteDirectory(path, 3, 500);
                }
            }
            ConfigMgr.commitMarkedLibs(false);
            // The tasklist is cleared and then refilled from activeLibPaths, so it holds only
            // libraries still in that list.
            TasklistManager.clearMarkedTasklist();
            foreach (string path in activeLibPaths)
            {
                LibConfig cfg = ConfigMgr.getLibConfig(path);
                // A library joins the tasklist when it is a system library, or when it has this
                // machine's OS serial and the logged-in user as its creator, with names compared
                // ignoring case; other libraries, and paths with no config, stay active but are
                // left out.
                if (cfg != null && (cfg.isSystemLibrary || (cfg.osSerial == ConfigMgr.getOsSerial() && string.Compare(cfg.creator, ConfigMgr.getLoggedInUser(), true) == 0)))
                {
                    TasklistManager.markNewActiveTask(path);
                }
            }
            TasklistManager.commitTasklist();
            bool doFile, doEmail, doIe, doNetwork;
            ConfigMgr.hasLibPathsByType(out doFile, out doEmail, out doIe, out doNetwork);
            // Local and network libraries share one flag, so either of them sets the first
            // argument.
            WizSetSchedule.setIndexSchedule(doFile | doNetwork, doEmail, doIe);
            // Redrawn last, so the view shows the list after the removals.
            fillList();
        }
    }
}
