/*
 * Drives the SearchGui window on its own STA thread over a files library and a mail library, and
 * reads what the embedded browser control shows after each step. The Window fixture indexes the
 * libraries, points XDG_CONFIG_HOME at a private folder, marks both libraries active and starts
 * the window, then reaches the window's private fields by reflection. Act, Type, Enter, Click,
 * Menu and Pick each run their action on the window thread and wait for the page to change or the
 * menu to pop up. Because every test shares one window, the WindowTests constructor resets detail
 * level, item count and font before each test. One test instead starts SynopsisSearch.exe with an
 * empty config folder and looks for the wizard process it leaves running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AxSHDocVw;
using Synopsis.DisplayCore;
using Synopsis.Globals;
using Synopsis.SearchCore;
using Xunit;

namespace Synopsis.Tests
{
    /// <summary>
    /// SynopsisSearch.exe as a user runs it, and its window SearchGui over a library IndexerConsole.exe
    /// wrote: typed into, clicked, its pages read through the browser stand-in.
    /// </summary>
    public class WindowTests : IClassFixture<WindowTests.Window>
    {
        /// <summary>
        /// The window on its own UI thread, over the user's one active library: all kinds of files,
        /// twelve that hold "kilo" (six of March 2005, four of July 2008, two of January 2010) and one
        /// whose text has an ampersand; and an e-mail library over the store of EmailTests.MakeStore.
        /// </summary>
        public class Window : IDisposable
        {
            public TestLibrary Lib = TestLibrary.WithAllKinds();
            public TestLibrary Mail;
            public string Store;
            public SearchGui Gui;
            public AxWebBrowser Browser;
            readonly string userEnv = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            readonly Thread ui;

            public Window()
            {
                for (int i = 0; i < 12; i++)
                {
                    Lib.Write("kilo" + i + ".txt", "kilo lima number" + i);
                    // i < 6 picks the first month, i < 10 the second, and the rest the third; day
                    // 10 is used throughout, so i = 7 lands in the second month.
                    File.SetLastWriteTime(Path.Combine(Lib.Seed, "kilo" + i + ".txt"), new DateTime(i < 6 ? 2005 : i < 10 ? 2008 : 2010, i < 6 ? 3 : i < 10 ? 7 : 1, 10));
                }
                Lib.Write("mike.txt", "mike & oscar");
                Lib.Index("-fullindex", "-files");
                Mail = EmailTests.MailLibrary(out Store);
                // The private config folder sits under the test library's root, so marking
                // libraries active leaves the user's own list alone; Dispose switches back.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Lib.Root, "cfg"));
                ConfigMgr.copyUserFiles();
                ConfigMgr.init();
                ConfigMgr.markNewActiveLib(Lib.Lib);
                ConfigMgr.markNewActiveLib(Mail.Lib);
                // Commits the two marked libraries so the window starts with both of them active.
                ConfigMgr.commitMarkedLibs();
                var shown = new ManualResetEvent(false);
                ui = new Thread(() =>
                {
                    Gui = new SearchGui();
                    Gui.Shown += delegate { shown.Set(); };
                    // Application.Run gives this thread its message loop. The window is created on
                    // this thread, so every later access must go through Invoke.
                    Application.Run(Gui);
                });
                // a window left open must not keep the test run alive
                ui.IsBackground = true;
                // The browser control and the clipboard both need a single-threaded apartment.
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                // Waits up to 30 s for the Shown event before any field is read.
                Assert.True(shown.WaitOne(30000), "the window did not open");
                // The browser is the first child control of the displayer field, fetched on the
                // window thread.
                Browser = On(() => (AxWebBrowser)Field<HtmlDisplayer>("displayer").Controls[0]);
                var agg = On(() => Field<SearchAggregator>("aggregator"));
                // Allows up to 200 × 50 ms = 10 s for the aggregator to load both libraries.
                for (int i = 0; i < 200 && !agg.LibsLoaded; i++) Thread.Sleep(50);
                Assert.True(agg.LibsLoaded, "the library did not load");
            }

            public void Dispose()
            {
                // Closing through BeginInvoke ends Application.Run, after which the thread can be
                // joined. Gui stays null if the window was never built.
                if (Gui != null) Gui.BeginInvoke(new MethodInvoker(Gui.Close));
                ui.Join(10000);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userEnv);
                // Reloads the configuration from the restored folder so that later test classes
                // see the user's settings.
                ConfigMgr.init();
            }

            public T Field<T>(string name)
            {
                // Reads a private instance field by name. If SearchGui has no field of that name,
                // GetField returns null and this line throws.
                return (T)typeof(SearchGui).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Gui);
            }

            /// <summary>
            /// Runs f on the window thread and waits for its result.
            /// </summary>
            public T On<T>(Func<T> f) { return (T)Gui.Invoke(f); }

            /// <summary>
            /// Runs the action on the window's thread and returns the text of the page it leads to.
            /// </summary>
            public string Act(Action act)
            {
                // Compares HTML rather than page text. An action that leaves the HTML unchanged
                // times out after 200 polls of 50 ms, about 10 s.
                string before = On(() => Browser.CurrentHtml);
                Gui.Invoke(act);
                for (int i = 0; i < 200; i++, Thread.Sleep(50))
                    if (On(() => Browser.CurrentHtml) != before) return On(() => Browser.PageText);
                throw new TimeoutException("no new page");
            }

            /// <summary>
            /// Types the text; the search as you type follows the last key.
            /// </summary>
            public string Type(string text)
            {
                var box = Field<TextBox>("txtEntry");
                // Clearing first makes the final assignment a change even when the box already
                // holds the same text.
                return Act(() => { box.Text = string.Empty; box.Text = text; });
            }

            public string Enter(string text)
            {
                var box = Field<TextBox>("txtEntry");
                return Act(() =>
                {
                    box.Text = text;
                    // OnKeyDown is protected, so it is called by reflection to deliver the Enter
                    // key as if it were typed.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
                });
            }

            public string Href(string linkText)
            {
                // Takes the first link whose text contains the given text; First throws if there
                // is none.
                return On(() => Browser.Links.First(l => l.Text.Contains(linkText)).Href);
            }

            public string Click(string linkText)
            {
                string href = Href(linkText);
                return Act(() => Browser.Navigate(href));
            }

            /// <summary>
            /// Follows a link that leads to no new page; the window handles the click on its next turn.
            /// </summary>
            public void Launch(string href)
            {
                Gui.Invoke(new MethodInvoker(() => Browser.Navigate(href)));
                // An empty Invoke returns only after the window thread has run it, which happens
                // after the messages queued before it.
                Gui.Invoke(new MethodInvoker(() => { }));
            }

            /// <summary>
            /// Follows the link to the window's context menu and picks the item: the menu runs its own
            /// loop, so the item is picked from inside it.
            /// </summary>
            public void Pick(string menuField, string href, string text)
            {
                var menu = Field<ContextMenu>(menuField);
                var picked = new ManualResetEvent(false);
                // Runs when the menu pops up, while the menu's own loop is blocking; BeginInvoke
                // queues the pick so that loop processes it.
                EventHandler pick = delegate
                {
                    Gui.BeginInvoke(new MethodInvoker(() =>
                    {
                        // Ampersands mark mnemonics in menu text, so they are removed before
                        // comparing; Single throws unless exactly one item matches.
                        menu.MenuItems.Cast<MenuItem>().Single(m => m.Text.Replace("&", "") == text).PerformClick();
                        // Hide is looked up with both public and non-public binding, so the call
                        // works however it is declared.
                        typeof(ContextMenu).GetMethod("Hide", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(menu, null);
                        picked.Set();
                    }));
                };
                menu.Popup += pick;
                try
                {
                    Launch(href);
                    Assert.True(picked.WaitOne(20000), "no context menu");
                }
                finally { menu.Popup -= pick; }
            }

            public string Menu(string text)
            {
                // Searches the items one level below the main menu's top entries.
                MenuItem item = Gui.Menu.MenuItems.Cast<MenuItem>().SelectMany(m => m.MenuItems.Cast<MenuItem>()).Single(m => m.Text.Replace("&", "") == text);
                return Act(item.PerformClick);
            }
        }

        readonly Window w;

        public WindowTests(Window w)
        {
            this.w = w;
            // each test starts from the default layout
            w.Gui.Invoke(new MethodInvoker(() =>
            {
                var controller = w.Field<UIController>("controller");
                controller.SetDetailLevel(DetailLevel.STANDARD);
                controller.ShowNumItems(10);
                controller.ChangeFontMedium();
            }));
        }

        [Fact]
        public void Without_an_active_library_the_program_starts_the_wizard_and_opens_no_window()
        {
            string cfg = TestLibrary.NewRoot();
            // Starts the program with an empty config folder of its own, so it finds no active
            // library.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(TestLibrary.Bin, "SynopsisSearch.exe") + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = cfg;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
                if (!p.WaitForExit(30000))
                {
                    p.Kill();
                    Assert.Fail("the search window opened");
                }
            // the wizard runs on as a process of this user's
            string wizard = Path.Combine(TestLibrary.Bin, "Wizards.exe");
            string pid = null;
            for (int i = 0; i < 100 && pid == null; i++, Thread.Sleep(100))
                pid = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).FirstOrDefault(d =>
                {
                    try
                    {
                        return File.ReadAllText("/proc/" + d + "/cmdline").Contains(wizard) && File.ReadAllText("/proc/" + d + "/environ").Contains("XDG_CONFIG_HOME=" + cfg + "\0");
                    }
                    catch (IOException) { return false; }
                    catch (UnauthorizedAccessException) { return false; }
                });
            Assert.NotNull(pid);
            // Kills the wizard so it does not outlive the test.
            Process.GetProcessById(int.Parse(pid)).Kill();
        }

        [Fact]
        public void Typing_shows_the_matches_by_content_type_with_size_folder_date_and_abstract_and_Enter_finds_whole_words()
        {
            string page = w.Type("kil");
            // kilo11.txt holds kilo lima number11, which is 18 characters, plus the three-byte
            // UTF-8 byte-order mark: 21 bytes. It has the newest write time and leads the first
            // page of ten.
            Assert.Matches(@"Files \(12\)\r\nResults 1 - 10 Next\r\nkilo11\.txt \(21 Bytes\) .+/docs/\r\n" + Regex.Escape(new DateTime(2010, 1, 10).ToShortDateString()) + "\r\nkilo lima number11\r\n", page);
            Assert.True(page.IndexOf("kilo11.txt") < page.IndexOf("File names (12)"));
            // Enter searches whole words only, so kil matches no file.
            Assert.DoesNotContain("Files (", w.Enter("kil"));
            page = w.Enter("kilo");
            Assert.Contains("Files (12)", page);
            Assert.DoesNotContain("File names (", page);
            // text is encoded once, with the word highlighted, in the abstract as in the file name
            page = w.Enter("mike");
            Assert.Contains("\r\nmike & oscar\r\nmike & oscar\r\n", page);
            Assert.Matches(@"File names \(1\)\r\nResults 1 - 1\r\nmike\.txt /", page);
            Assert.Contains("background-color:#ffff80\">mike</span> &amp; oscar", w.On(() => w.Browser.CurrentHtml));
        }

        [Fact]
        public void Filter_letters_extensions_and_quotes_in_the_query_restrict_the_results()
        {
            Assert.Contains("File names (1)", w.Type("phot"));
            // A leading p restricts the query to pictures, so the file-name section drops out.
            string page = w.Type("p phot");
            Assert.Contains("Pictures (1)", page);
            Assert.DoesNotContain("File names (", page);
            Assert.Contains("paper.pdf", w.Enter("zebra .pdf"));
            // Extension filters apply while typing as well as on Enter.
            Assert.Contains("paper.pdf", w.Type("zebr .pdf"));
            Assert.DoesNotContain("paper.pdf", w.Type("zebr .txt"));
            Assert.DoesNotContain("Files (", w.Enter("kilo .pdf"));
            Assert.Contains("Files (12)", w.Enter("\"kilo lima\""));
            // Quotes search the words as a phrase in that order, and no file has lima before kilo.
            Assert.DoesNotContain("Files (", w.Enter("\"lima kilo\""));
        }

        [Fact]
        public void Next_pages_through_a_section_and_more_and_fewer_items_change_its_length()
        {
            w.Enter("kilo");
            string page = w.Click("Next");
            // Page two of the twelve results, newest first, holds 11-12, including the oldest
            // file, kilo0.txt.
            Assert.Contains("Results 11 - 12", page);
            Assert.Contains("kilo0.txt", page);
            Assert.DoesNotContain("kilo11.txt", page);
            w.Enter("kilo");
            // The constructor reset the count to ten. More items raises it so all twelve fit, and
            // Fewer items brings it back.
            Assert.Contains("Results 1 - 12", w.Menu("More items"));
            Assert.Contains("Results 1 - 10", w.Menu("Fewer items"));
        }

        [Fact]
        public void Back_and_forward_skip_typed_pages_and_a_breadcrumb_returns_to_its_page()
        {
            var back = w.Field<Button>("btnBack");
            var fwd = w.Field<Button>("btnFwd");
            var box = w.Field<TextBox>("txtEntry");
            w.Enter("kilo");
            // Typed pages are left out of history, so going back from mike skips the mi and mik
            // pages.
            w.Type("mi");
            w.Type("mik");
            w.Enter("mike");
            Assert.StartsWith("Containing the words kilo", w.Act(back.PerformClick));
            Assert.Equal("kilo", w.On(() => box.Text));
            Assert.StartsWith("Containing the words mike", w.Act(fwd.PerformClick));
            // On the newest page, forward is disabled.
            Assert.False(w.On(() => fwd.Enabled));

            w.Enter("kilo");
            w.Click("Next");
            // The breadcrumb lists the query page and then its Files section page.
            Assert.Equal("Containing the words kilo > Containing the words kilo (Files)", w.On(() => w.Field<Label>("lblCrumbs").Text));
            Assert.Contains("Results 1 - 10", w.Click("Containing the words kilo"));
        }

        [Fact]
        public void Detail_level_from_the_box_and_the_page_icons_and_font_size_change_the_page()
        {
            var detail = w.Field<ComboBox>("cboDetail");
            w.Enter("kilo");
            // The compressed view drops the abstract line but keeps the file name.
            string page = w.Act(() => detail.SelectedIndex = (int)DetailLevel.COMPRESSED);
            Assert.Contains("kilo11.txt", page);
            Assert.DoesNotContain("kilo lima number11", page);
            Assert.Contains("kilo lima number11", w.Click("Detailed view"));
            // The Detailed view link on the page also updates the detail box.
            Assert.Equal((int)DetailLevel.DETAIL, w.On(() => detail.SelectedIndex));
            // the folder on a row of its own, under its icon
            Assert.Contains("folderlight.bmp", w.On(() => w.Browser.CurrentHtml));
            w.Menu("Large font");
            // Large and small font swap the stylesheet the page imports.
            Assert.Contains("@import \"synopsis2.css\"", w.On(() => w.Browser.CurrentHtml));
            w.Menu("Small font");
            Assert.Contains("@import \"synopsis0.css\"", w.On(() => w.Browser.CurrentHtml));
        }

        [Fact]
        public void A_date_slot_drills_into_the_results_of_that_month()
        {
            string july = new DateTime(2008, 7, 10).ToShortDateString();
            // Four files, kilo6 to kilo9, share that month.
            Assert.Contains("July 2008 (4)", w.Type("kil"));
            string page = w.Click("July 2008");
            Assert.Contains("Files (4)", page);
            // All four results carry that date, and none from the first month remains.
            Assert.Equal(4, Regex.Matches(page, Regex.Escape(july)).Count);
            Assert.DoesNotContain(new DateTime(2005, 3, 10).ToShortDateString(), page);
        }

        [Fact]
        public void Copy_path_in_the_context_menu_of_a_file_puts_its_path_on_the_clipboard()
        {
            w.Enter("mike");
            w.Pick("fileMenu", w.Href("Click for options"), "Copy path");
            // The clipboard is read on the window thread, which is STA.
            Assert.Equal(Path.Combine(w.Lib.Seed, "mike.txt"), w.On(() => Clipboard.GetText()));
        }

        [Fact]
        public void Email_results_are_found_by_a_word_of_the_message_its_sender_and_the_text_of_its_attachment_but_not_in_an_excluded_folder()
        {
            Assert.Matches(@"E-mails \(1\)\r\nResults 1 - 1\r\nalice@example\.org > bob@example\.org\r\n.+\r\nPlanning\r\nkiwi meeting tomorrow\r\nInbox", w.Enter("kiwi"));
            string page = w.Enter("carol@example.org");
            Assert.Matches(@"E-mails \(1\)\r\nResults 1 - 1\r\ncarol@example\.org > bob@example\.org\r\n.+\r\nOld\r\nlemon archive\r\n", page);
            Assert.Matches(@"E-mail addresses \(1\)\r\nResults 1 - 1\r\ncarol@example\.org\r\n", page);
            Assert.Matches(@"Files \(1\)\r\nResults 1 - 1\r\nplan\.txt \(12 Bytes\) in e-mail\r\n.+\r\nmango agenda\r\n", w.Enter("mango"));
            // nectarine must find nothing at all, because it appears only in an excluded folder.
            Assert.DoesNotContain("Results", w.Enter("nectarine"));
            Assert.DoesNotContain("dave", w.Enter("bob"));
        }

        [Fact]
        public void Email_results_open_the_message_or_its_folder_save_it_extract_its_attachment_and_write_to_or_copy_an_address()
        {
            // The mail store writes each request it gets to this file, one tab-separated line per
            // action.
            string actions = Path.Combine(w.Store, "outlook-actions.txt");
            w.Enter("kiwi");
            w.Launch(w.Href("alice@example.org"));
            w.Launch(w.Href("Inbox"));
            w.Pick("fileMenu", w.Href("Click for options"), "Copy");
            // Copying a message puts a file path on the clipboard, and that file holds the message
            // text.
            Assert.Contains("kiwi meeting tomorrow", File.ReadAllText(w.On(() => Clipboard.GetText())));
            w.Enter("mango");
            w.Launch(w.Href("plan.txt"));
            // Opening the attachment extracts it into the launch folder.
            Assert.Equal("mango agenda", File.ReadAllText(Path.Combine(ConfigMgr.launchDir, "plan.txt")).Trim());
            w.Enter("bob");
            w.Launch(w.Href("bob@example.org"));
            // Three requests in order: open the message, open its folder, write to the address.
            Assert.Equal("display-item\t/Inbox/a.eml\ndisplay-folder\t/Inbox\nnew-mail\tbob@example.org\n", File.ReadAllText(actions));
            // On the bob page, the last options link belongs to the e-mail address result.
            w.Pick("emailAdrMenu", w.On(() => w.Browser.Links.Last(l => l.Text == "Click for options").Href), "Copy");
            Assert.Equal("bob@example.org", w.On(() => Clipboard.GetText()));
        }

        [Fact]
        public void A_link_that_is_no_command_leaves_the_results_page_as_it_is()
        {
            w.Enter("kilo");
            string html = w.On(() => w.Browser.CurrentHtml);
            w.Launch("http://example.org/");
            // A link that is no command must leave the HTML exactly as it was.
            Assert.Equal(html, w.On(() => w.Browser.CurrentHtml));
        }
    }
}
