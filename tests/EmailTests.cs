using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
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
            File.WriteAllText(Path.Combine(store, "Inbox", "a.eml"),
                "From: Alice <alice@example.org>\r\nTo: bob@example.org\r\nSubject: Planning\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n--XX\r\nContent-Type: text/plain\r\n\r\nkiwi meeting tomorrow\r\n" +
                "--XX\r\nContent-Type: text/plain; name=\"plan.txt\"\r\nContent-Disposition: attachment; filename=\"plan.txt\"\r\n\r\nmango agenda\r\n--XX--\r\n");
            File.WriteAllText(Path.Combine(store, "Archive", "b.eml"),
                "From: carol@example.org\r\nTo: bob@example.org\r\nSubject: Old\r\n\r\nlemon archive\r\n");
            File.WriteAllText(Path.Combine(store, "Private", "c.eml"),
                "From: dave@example.org\r\nTo: bob@example.org\r\nSubject: Secret\r\n\r\nnectarine secret\r\n");
            Environment.SetEnvironmentVariable("OUTLOOK_STORE", store);
            return store;
        }

        [Fact]
        public void Full_index_of_emails_finds_messages_attachments_and_addresses_but_not_excluded_folders()
        {
            string root = TestLibrary.NewRoot();
            string store = MakeStore(root);
            EmailWrapper wrapper = new OutlookWrapper();
            Assert.True(wrapper.logon(wrapper.getDefaultProfile()));
            var exclude = new ArrayList(wrapper.getAllFolders().Cast<AddressFolder>().Where(f => f.folderName == "Private").ToList());
            Assert.Single(exclude);
            var lib = new TestLibrary(indexFiles: false, indexEmails: true, excludeFolders: exclude);

            Assert.DoesNotContain("ERR:", lib.Index("-fullindex", "-emails"));
            Assert.Equal(new[] { "/Inbox/a.eml" }, lib.Find("kiwi"));
            Assert.Equal(new[] { "/Archive/b.eml" }, lib.Find("lemon"));
            Assert.Equal(new[] { "plan.txt" }, lib.Find("mango"));
            Assert.Contains("address", lib.Find("carol"));
            Assert.Empty(lib.Find("nectarine"));
        }

        [Fact]
        public void Message_actions_go_through_OutlookAccess_to_the_store()
        {
            string root = TestLibrary.NewRoot();
            string store = MakeStore(root);
            EmailWrapper wrapper = new OutlookWrapper();
            Assert.True(wrapper.logon(wrapper.getDefaultProfile()));
            AddressFolder inbox = wrapper.getAllFolders().Cast<AddressFolder>().Single(f => f.folderName == "Inbox");
            var msg = new AddressEmail(inbox.profile, Encoding.UTF8.GetBytes("/Inbox/a.eml"), inbox.storeId);
            OutlookObject obj;
            Assert.True(wrapper.getMessage(msg, out obj, false));
            Assert.Equal("Planning", obj.headline);
            Assert.Equal(EmailObjectType.Msg, obj.type);

            wrapper.launchObject(msg);
            wrapper.newMailMsg("alice@example.org");
            Assert.True(wrapper.saveAsObject(msg, Path.Combine(root, "saved.msg")));
            Assert.Contains("kiwi meeting", File.ReadAllText(Path.Combine(root, "saved.msg")));
            string extracted = wrapper.extractAttachment(msg.getCloneWithAttachment(0, "plan.txt"), root);
            Assert.Equal("mango agenda", File.ReadAllText(extracted).Trim());
            string actions = File.ReadAllText(Path.Combine(store, "outlook-actions.txt"));
            Assert.Contains("display-item\t/Inbox/a.eml", actions);
            Assert.Contains("new-mail\talice@example.org", actions);
        }
    }
}
