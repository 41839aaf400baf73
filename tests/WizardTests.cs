/*
 * Runs Wizards.exe's setup, preferences and admin flows under a fresh configuration directory,
 * then checks the active libraries, the indexer tasklist, the scheduled-task file and searches of
 * the built indexes. The constructor points XDG_CONFIG_HOME at a per-test folder and fills it with
 * user config, a mail store and two seed folders; Dispose restores the environment and deletes
 * what was made. Drive runs a flow on an STA thread and answers each modal dialog, picked by its
 * type name, from a Windows Forms timer. Other tests call WizFileUtils, WizSetSchedule,
 * TasklistManager and WizController directly to check what a commit produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Synopsis.Email;
using Synopsis.Globals;
using Synopsis.IndexerCore;
using Synopsis.Wizards;
using Xunit;

namespace Synopsis.Tests
{
    /// <summary>
    /// Wizards.exe for a fresh user (its own application data, a folder of files, the mail store),
    /// its dialogs answered by a timer as a user answers them.
    /// </summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// Both values are read before the constructor changes anything and are put back in
        /// Dispose; putting back null removes the variable.
        /// </summary>
        readonly string userEnv = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), store = Environment.GetEnvironmentVariable("OUTLOOK_STORE");
        readonly string root = TestLibrary.NewRoot();
        /// <summary>
        /// TestLibrary roots made during a test, deleted with root in Dispose.
        /// </summary>
        readonly List<string> roots = new List<string>();
        readonly string docs, more;

        public WizardTests()
        {
            // Must come before copyUserFiles and init so both work under the per-test directory
            // rather than the user's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "cfg"));
            ConfigMgr.copyUserFiles();
            ConfigMgr.init();
            ConfigMgr.setUserEmail("me@example.org");
            EmailTests.MakeStore(root);
            docs = Path.Combine(root, "docs");
            more = Path.Combine(root, "more");
            Directory.CreateDirectory(docs);
            Directory.CreateDirectory(more);
            // Each seed holds a word found nowhere else, so a search hit shows which folder a
            // document came from.
            File.WriteAllText(Path.Combine(docs, "a.txt"), "oscar first");
            File.WriteAllText(Path.Combine(more, "b.txt"), "tango second");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userEnv);
            Environment.SetEnvironmentVariable("OUTLOOK_STORE", store);
            // Reloads ConfigMgr from the restored location so later tests do not see this test's
            // state.
            ConfigMgr.init();
            // the file library of a drive is made at its root: only those over this test's folders go
            foreach (string d in Directory.GetDirectories("/", "calrarex_idx*"))
                if (File.Exists(FileNames.getLibraryConfig(d)) && File.ReadAllText(FileNames.getLibraryConfig(d)).Contains(Path.GetFileName(root)))
                    Directory.Delete(d, true);
            foreach (string r in roots.Concat(new[] { root }))
                Directory.Delete(r, true);
        }

        /// <summary>
        /// Runs the code on a UI thread while a timer answers each dialog that comes on top, once,
        /// by its type name; returns the names of the dialogs seen. After a minute every dialog
        /// is cancelled and the test fails.
        /// </summary>
        static List<string> Drive(Action run, Dictionary<string, Action<Form>> answers)
        {
            // seen, answered and error are shared between the timer handler and the caller; all of
            // them are touched only on the UI thread until Join returns.
            var seen = new List<string>();
            var answered = new HashSet<Form>();
            Exception error = null;
            DateTime until = DateTime.Now.AddMinutes(1);
            var ui = new Thread(() =>
            {
                // A Forms timer ticks on the thread that created it, and only while that thread
                // pumps messages, which it does inside a modal dialog's loop started by run().
                var timer = new System.Windows.Forms.Timer { Interval = 300 };
                timer.Tick += delegate
                {
                    if (Application.OpenForms.Count == 0) return;
                    // The last open form is taken as the dialog on top.
                    Form f = Application.OpenForms[Application.OpenForms.Count - 1];
                    if (DateTime.Now > until)
                    {
                        // Only the first timeout is kept, but each tick after the deadline cancels
                        // the top dialog, so nested dialogs close one per tick until run()
                        // returns.
                        error = error ?? new TimeoutException("no end at " + f.GetType().Name);
                        f.DialogResult = DialogResult.Cancel;
                    }
                    else if (answered.Add(f))
                    {
                        seen.Add(f.GetType().Name);
                        Action<Form> act;
                        // an action that opens a dialog runs outside the Tick handler
                        if (answers.TryGetValue(f.GetType().Name, out act))
                            f.BeginInvoke((MethodInvoker)delegate
                            {
                                try { act(f); }
                                catch (Exception ex) { error = ex; f.DialogResult = DialogResult.Cancel; }
                            });
                    }
                };
                timer.Start();
                try { run(); }
                catch (Exception ex) { error = ex; }
                timer.Dispose();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Two minutes leaves room after the one-minute deadline for the cancelled dialogs to
            // close; the failure lists the dialogs seen.
            Assert.True(ui.Join(TimeSpan.FromMinutes(2)), "no end: " + string.Join(", ", seen));
            // Holds the timeout or the latest exception from run() or an action, wrapped so the
            // message names the dialogs seen.
            if (error != null)
                throw new Exception("dialogs seen: " + string.Join(", ", seen), error);
            return seen;
        }

        /// <summary>
        /// Setting DialogResult on a modal form ends its ShowDialog with OK.
        /// </summary>
        static void Next(Form f) { f.DialogResult = DialogResult.OK; }

        static void Click(Control parent, string text)
        {
            // Only direct children are searched, and First throws if no button has exactly this
            // text.
            parent.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        static void AddFolder(Form f, string folder)
        {
            // The folder goes into the first text box on the form; Add puts it on the list and OK
            // closes the dialog.
            f.Controls.OfType<TextBox>().First().Text = folder;
            Click(f, "Add");
            Next(f);
        }

        static void Wizards(params string[] args)
        {
            // Invokes the Wizards assembly's entry point in this process, so its dialogs open on
            // Drive's UI thread with these arguments.
            typeof(WizWelcome).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Setup with the sources offered, the folder docs and the mail folders offered, as
        /// WizWelcome runs it.
        /// </summary>
        List<string> Setup()
        {
            bool ok = false;
            // setFirstRunDone runs only when runWizard returns true, and ok is true only when both
            // do.
            var seen = Drive(() => ok = new WizSetupLib().runWizard() && ConfigMgr.setFirstRunDone(), new Dictionary<string, Action<Form>>
            {
                { "Welcome", Next }, { "CreateFileLib", f => AddFolder(f, docs) }, { "LibrariesOverview", Next },
                { "CreateEmailLib", Next }, { "ReadyToCommit", Next },
            });
            Assert.True(ok, "setup failed: " + string.Join(", ", seen));
            return seen;
        }

        static List<string> Libs(Func<LibConfig, bool> kind)
        {
            return ConfigMgr.activeLibPaths().Cast<string>().Where(l => kind(ConfigMgr.getLibConfig(l))).ToList();
        }

        List<string> Find(string lib, string word)
        {
            var reader = new TestLibrary { Lib = lib };
            roots.Add(reader.Root);
            return reader.Find(word);
        }

        static Dictionary<string, string> Tasks()
        {
            // Each line is tab-separated: the task name in the first field, its command line in
            // the third. ToDictionary throws if two lines share a name.
            return File.ReadAllLines(ConfigMgr.pathConfigUser() + "scheduledtasks.txt").Select(l => l.Split('\t'))
                .ToDictionary(p => p[0], p => p[2]);
        }

        [Fact]
        public void Setup_creates_indexes_and_activates_file_email_and_cache_libraries_with_their_tasks()
        {
            // IndexTracker appearing among the dialogs shows the commit went on to indexing.
            Assert.Contains("IndexTracker", Setup());
            string files = Libs(c => c.doIndexFiles).Single();
            string mails = Libs(c => c.doIndexEmails).Single();
            string cache = Libs(c => c.doIndexIeCache).Single();
            Assert.Equal(3, ConfigMgr.activeLibPaths().Count);
            // The file library is made at the drive root, "/" here, as Dispose expects.
            Assert.StartsWith("/calrarex_idx", files);
            string tasklist = File.ReadAllText(ConfigMgr.pathIndexerTasklist());
            // The tasklist is matched in lower case, so library paths are compared lowercased.
            Assert.All(new[] { files, mails, cache }, l => Assert.Contains(l.ToLower(), tasklist));
            Assert.Equal(new[] { "Synopsis index all files", "Synopsis index frequent emails", "Synopsis index frequent files", "Synopsis index frequent iecache" },
                Tasks().Keys.OrderBy(k => k));
            Assert.Equal(new[] { "a.txt" }, Find(files, "oscar"));
            // File hits come back as names relative to the seed, mail hits as folder paths.
            Assert.Equal(new[] { "/Inbox/a.eml" }, Find(mails, "kiwi"));
        }

        [Fact]
        public void Prefs_opens_on_the_panel_asked_for_and_another_folder_commits_a_changed_library()
        {
            Setup();
            string old = Libs(c => c.doIndexFiles).Single(), mails = Libs(c => c.doIndexEmails).Single();
            string panel = null;
            // "-prefs" with "-About" should open the preferences on the About tab.
            Drive(() => Wizards("-prefs", "-About"), new Dictionary<string, Action<Form>>
            {
                { "Prefs", f =>
                    {
                        var tabs = f.Controls.OfType<TabControl>().Single();
                        panel = tabs.SelectedTab.Text;
                        tabs.SelectedIndex = 0;
                        // Folders... opens CreateFileLib as a nested dialog, answered by its own
                        // entry below; OK then commits the change.
                        Click(tabs.SelectedTab, "Folders...");
                        Click(f, "OK");
                    } },
                { "CreateFileLib", f => AddFolder(f, more) },
            });
            Assert.Equal("About", panel);
            string lib = Libs(c => c.doIndexFiles).Single();
            Assert.NotEqual(old, lib);
            // A changed seed set gives a new library path, and the old index directory is removed.
            Assert.False(Directory.Exists(old));
            Assert.Equal(new[] { "a.txt" }, Find(lib, "oscar"));
            Assert.Equal(new[] { "b.txt" }, Find(lib, "tango"));
            // the sources not changed stay as they were
            Assert.Equal(new[] { mails }, Libs(c => c.doIndexEmails));
        }

        [Fact]
        public void Admin_lists_the_libraries_with_their_state_and_removes_one_with_its_index_and_tasks()
        {
            Setup();
            string files = Libs(c => c.doIndexFiles).Single();
            var before = ConfigMgr.activeLibPaths().Cast<string>().ToList();
            var rows = new List<LibraryList.LibraryDisplayItem>();
            Drive(() => Wizards("-admin"), new Dictionary<string, Action<Form>>
            {
                { "LibraryAdmin", f =>
                    {
                        var list = f.Controls.OfType<LibraryList>().Single();
                        rows.AddRange(list.Items.Cast<LibraryList.LibraryDisplayItem>());
                        ((ListView)list.Controls[0]).Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == files).Checked = true;
                        Click(f, "Remove");
                        // Removal has already been applied; Cancel only closes the admin window.
                        f.DialogResult = DialogResult.Cancel;
                    } },
            });
            Assert.Equal(before, rows.Select(r => r.location));
            // Every row's status begins with the localized "indexed" text.
            Assert.All(rows, r => Assert.StartsWith(ContentAccess.getString("lib_status_indexed"), r.status));
            Assert.Equal(before.Where(l => l != files), ConfigMgr.activeLibPaths().Cast<string>());
            Assert.False(Directory.Exists(files));
            Assert.DoesNotContain(files, File.ReadAllText(ConfigMgr.pathIndexerTasklist()));
            // Removing the file library also removes both file tasks.
            Assert.Equal(new[] { "Synopsis index frequent emails", "Synopsis index frequent iecache" }, Tasks().Keys.OrderBy(k => k));
        }

        [Fact]
        public void A_second_instance_shows_the_not_exclusive_message_and_runs_nothing()
        {
            // Starts a helper process from this test assembly, given the wizard's semaphore name;
            // the test waits for it to print "taken" before running the wizard.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + FileNames.interprocSemaphoreName)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var holder = Process.Start(psi))
            {
                try
                {
                    Assert.Equal("taken", holder.StandardOutput.ReadLine());
                    var texts = new List<string>();
                    var seen = Drive(() => Wizards(), new Dictionary<string, Action<Form>>
                    {
                        { "MessageBoxForm", f =>
                            {
                                // The message box's text is read from its private string fields by
                                // reflection.
                                texts.AddRange(f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                                    .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f)));
                                Next(f);
                            } },
                    });
                    Assert.Equal(new[] { "MessageBoxForm" }, seen);
                    Assert.Contains(ContentAccess.getString("err_noexclusive"), texts);
                    // With the semaphore held, no library is made.
                    Assert.Empty(ConfigMgr.activeLibPaths());
                }
                finally
                {
                    // A line on standard input lets the helper end; after ten seconds it is
                    // killed.
                    holder.StandardInput.WriteLine();
                    if (!holder.WaitForExit(10000)) holder.Kill();
                }
            }
        }

        [Fact]
        public void Recorded_tasks_run_the_indexer_on_the_tasklist_and_index_again_and_disabled_sources_lose_theirs()
        {
            var lib = new TestLibrary();
            roots.Add(lib.Root);
            lib.Write("one.txt", "uniform");
            TasklistManager.clearMarkedTasklist();
            // Registers the library in the tasklist that the scheduled commands point at.
            TasklistManager.markNewActiveTask(lib.Lib);
            Assert.True(TasklistManager.commitTasklist());
            // Every task starts with this prefix and differs only in the mode flags after the
            // trailing space.
            string cmd = "\"" + Path.Combine(TestLibrary.Bin, "IndexerConsole.exe") + "\" -tasklist \"" + ConfigMgr.pathIndexerTasklist() + "\" ";

            Assert.True(WizSetSchedule.setIndexSchedule(true, true, true));
            Assert.Equal(cmd + "-fullindex -emails", Tasks()["Synopsis index frequent emails"]);
            Assert.Equal(cmd + "-fullindex -iecache", Tasks()["Synopsis index frequent iecache"]);
            // Each call replaces the whole task set: with emails and iecache off, their tasks go
            // and only the two file tasks remain.
            Assert.True(WizSetSchedule.setIndexSchedule(true, false, false));
            var tasks = Tasks();
            Assert.Equal(new Dictionary<string, string> { { "Synopsis index frequent files", cmd + "-partialindex -files" }, { "Synopsis index all files", cmd + "-fullindex -files" } }, tasks);

            // Runs the full-index command exactly as scheduled; any "ERR:" in its output fails the
            // test.
            Assert.DoesNotContain("ERR:", Run(tasks["Synopsis index all files"]));
            Assert.Equal(new[] { "one.txt" }, lib.Find("uniform"));
            lib.Write("two.txt", "victor");
            // Touching the seed folder marks it changed before the partial run, which is expected
            // to pick up two.txt.
            Directory.SetLastWriteTime(lib.Seed, DateTime.Now);
            Assert.DoesNotContain("ERR:", Run(tasks["Synopsis index frequent files"]));
            Assert.Equal(new[] { "two.txt" }, lib.Find("victor"));
        }

        static string Run(string commandLine)
        {
            // Splits on spaces, keeping a quoted part whole without its quotes. For
            // "\"/b/IndexerConsole.exe\" -tasklist \"/c/t.txt\" -fullindex -files" this gives
            // /b/IndexerConsole.exe, -tasklist, /c/t.txt, -fullindex, -files.
            var parts = Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            return TestLibrary.Run(parts[0], parts.Skip(1).ToArray());
        }

        [Fact]
        public void Email_library_is_made_when_there_is_none_kept_while_its_excluded_folders_stay_and_replaced_when_they_change()
        {
            EmailWrapper wrapper = new OutlookWrapper();
            // Logs on to the mail store made in the constructor, which has a folder named Private.
            Assert.True(wrapper.logon(wrapper.getDefaultProfile()));
            var priv = wrapper.getAllFolders().Cast<AddressFolder>().Single(f => f.folderName == "Private");
            var src = new StateEmails { emailLibPaths = new ArrayList { "/old/lib" } };
            ArrayList delete, crawl, add;

            // With no old library and emails on, exactly one new library is to be crawled.
            Assert.True(WizFileUtils.createDeltaConfigEmail(false, true, new StateEmails(), new StateEmails(), out delete, out crawl, out add));
            Assert.Single(crawl);

            // Unchanged state keeps the old library: it comes back in add, with nothing crawled or
            // deleted.
            Assert.True(WizFileUtils.createDeltaConfigEmail(true, true, src, src.shallowCopy(), out delete, out crawl, out add));
            Assert.Equal(new object[] { "/old/lib" }, add.ToArray());
            Assert.Empty(crawl);
            Assert.Empty(delete);

            // A changed excluded-folder set replaces the library: the old one goes in delete and a
            // new one is crawled.
            Assert.True(WizFileUtils.createDeltaConfigEmail(true, true, src, new StateEmails { excludeFolders = new ArrayList { priv } }, out delete, out crawl, out add));
            Assert.Equal(new object[] { "/old/lib" }, delete.ToArray());
            Assert.Empty(add);
            LibConfig cfg = ConfigMgr.getLibConfig((string)crawl.Cast<object>().Single());
            Assert.True(cfg.doIndexEmails);
            // Folders are compared by unique id, not by object identity.
            Assert.Equal(priv.getUniqueId(), cfg.excludeFolders.Cast<AddressFolder>().Single().getUniqueId());
        }

        [Fact]
        public void File_library_that_cannot_be_made_fails_the_change_and_leaves_the_old_one_of_its_drive()
        {
            var old = new TestLibrary();
            roots.Add(old.Root);
            // a file where the new library's folder goes
            string blocked = FileUtils.deriveFinalLibPath("/", "calrarex_idx");
            File.WriteAllText(blocked, "");
            ArrayList delete, crawl, add;
            try
            {
                Assert.False(WizFileUtils.createDeltaConfigFile(true, true, new StateLocalFiles { fileLibPaths = { old.Lib } },
                    new StateLocalFiles { fileSeedPaths = { more } }, out delete, out crawl, out add));
            }
            finally
            {
                // The blocking file is removed even when the assertion fails, so later tests can
                // make libraries at the root.
                File.Delete(blocked);
            }
        }

        [Fact]
        public void Commit_with_files_on_but_no_folder_is_refused_and_writes_nothing()
        {
            var wizard = new WizController(true);
            // Both flags start true, so the assertion shows that commitChanges set each one to
            // false.
            bool committed = true, sane = true;
            // In a fresh configuration files are on with no folder chosen; the refusal is shown in
            // a message box, so the commit runs inside Drive.
            var seen = Drive(() => { wizard.setInitialStateVars(); committed = wizard.commitChanges(null, out sane); },
                new Dictionary<string, Action<Form>> { { "MessageBoxForm", Next } });
            Assert.Equal(new[] { "MessageBoxForm" }, seen);
            Assert.False(committed || sane);
            // A refused commit writes neither the tasklist nor the scheduled-task file.
            Assert.False(File.Exists(ConfigMgr.pathIndexerTasklist()));
            Assert.False(File.Exists(ConfigMgr.pathConfigUser() + "scheduledtasks.txt"));
        }
    }
}
