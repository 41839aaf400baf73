/*
 * Builds a small mail store of three folders of .eml files, points the OUTLOOK_STORE variable at
 * it, indexes it with its Private folder excluded, and checks which words are found and how each
 * hit is reported. MakeStore has to run before MailLibrary creates the OutlookWrapper, because it
 * sets the variable that the wrapper is used with afterwards. The test then edits the stored
 * library config, adds a message and runs a second full index.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Synopsis.Email;
using Synopsis.Globals;
using Xunit;

namespace Synopsis.Tests
{
    /// <summary>
    /// A mail store of .eml files served by the Outlook stand-in, indexed by IndexerConsole.exe.
    /// </summary>
    public class EmailTests
    {
        public static string MakeStore(string root)
        {
            string store = Path.Combine(root, "store");
            Directory.CreateDirectory(Path.Combine(store, "Inbox"));
            Directory.CreateDirectory(Path.Combine(store, "Archive"));
            Directory.CreateDirectory(Path.Combine(store, "Private"));
            // Message a is multipart: its text body holds kiwi and its attachment plan.txt holds
            // mango, so the test can tell a message hit from an attachment hit.
            File.WriteAllText(Path.Combine(store, "Inbox", "a.eml"),
                "From: Alice <alice@example.org>\r\nTo: bob@example.org\r\nSubject: Planning\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n--XX\r\nContent-Type: text/plain\r\n\r\nkiwi meeting tomorrow\r\n" +
                "--XX\r\nContent-Type: text/plain; name=\"plan.txt\"\r\nContent-Disposition: attachment; filename=\"plan.txt\"\r\n\r\nmango agenda\r\n--XX--\r\n");
            File.WriteAllText(Path.Combine(store, "Archive", "b.eml"),
                "From: carol@example.org\r\nTo: bob@example.org\r\nSubject: Old\r\n\r\nlemon archive\r\n");
            File.WriteAllText(Path.Combine(store, "Private", "c.eml"),
                "From: dave@example.org\r\nTo: bob@example.org\r\nSubject: Secret\r\n\r\nnectarine secret\r\n");
            // The variable is set for the whole process, so each later MakeStore call repoints it
            // to its own newer store.
            Environment.SetEnvironmentVariable("OUTLOOK_STORE", store);
            return store;
        }

        /// <summary>
        /// An e-mail library over a new store, its Private folder excluded as the wizard lists it, fully indexed.
        /// </summary>
        public static TestLibrary MailLibrary(out string store)
        {
            store = MakeStore(TestLibrary.NewRoot());
            EmailWrapper wrapper = new OutlookWrapper();
            Assert.True(wrapper.logon(wrapper.getDefaultProfile()));
            // The exclusion list holds the AddressFolder objects the wrapper returns, matched by
            // folderName. Assert.Single makes sure exactly one folder matched.
            var exclude = new ArrayList(wrapper.getAllFolders().Cast<AddressFolder>().Where(f => f.folderName == "Private").ToList());
            Assert.Single(exclude);
            var lib = new TestLibrary(indexFiles: false, indexEmails: true, excludeFolders: exclude);
            // Success is judged only by the absence of "ERR:" in the text that Index returns.
            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-emails"));
            return lib;
        }

        [Fact]
        public void Full_index_of_emails_finds_messages_attachments_and_addresses_but_not_excluded_folders()
        {
            string store;
            var lib = MailLibrary(out store);
            Assert.Equal(new[] { "/Inbox/a.eml" }, lib.Find("kiwi"));
            Assert.Equal(new[] { "/Archive/b.eml" }, lib.Find("lemon"));
            // An attachment hit is reported by its file name, while message hits are
            // folder-relative paths.
            Assert.Equal(new[] { "plan.txt" }, lib.Find("mango"));
            Assert.Contains("address", lib.Find("carol"));
            // Nectarine occurs only in the excluded Private folder, so an empty result shows that
            // the exclusion held.
            Assert.Empty(lib.Find("nectarine"));

            // a library config that records no machine serial allows any machine
            LibConfig config = ConfigMgr.getLibConfig(lib.Lib);
            config.osSerial = null;
            SerializerUtils.serializeXml(config, FileNames.getLibraryConfig(lib.Lib));
            // The second full index has to pick up the new message, which shows that indexing
            // still runs with the edited config.
            File.WriteAllText(Path.Combine(store, "Inbox", "d.eml"), "From: erin@example.org\r\nSubject: New\r\n\r\nolive news\r\n");
            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-emails"));
            Assert.Equal(new[] { "/Inbox/d.eml" }, lib.Find("olive"));
        }
    }
}
