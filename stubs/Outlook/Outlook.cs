// Stand-in for the Outlook host program's object model (the interop of its "Outlook" type
// library), with only the members that Synopsis.Email (EmailUtils, OutlookAccess) and the
// Redemption stand-in use. Outlook itself is not rebuilt.
//
// It serves one profile, "Outlook", whose mail store is a folder of .eml files:
// - Setting: the environment variable OUTLOOK_STORE holds the path of the store folder. Logon
//   fails (COMException) when it is unset or the folder does not exist.
// - The store folder is the top folder of the store (named like the folder); each subfolder is a
//   mail folder, to any depth; each *.eml file in a folder is a mail item, parsed with MimeKit.
//   GetDefaultFolder finds "Deleted Items" and "Junk E-mail" below the top folder.
// - EntryID of a folder or item: upper-case hex of the UTF-8 bytes of its path relative to the
//   store folder, starting with "/" and with "/" between the parts ("/" is the top folder, then
//   "/Inbox", "/Inbox/a.eml"). StoreID: hex of the UTF-8 bytes of the store folder's name.
// - Nothing is shown. Display of a folder, of an item and of a new mail each append one line to
//   <store folder>/outlook-actions.txt: "display-folder\t/Inbox", "display-item\t/Inbox/a.eml",
//   "new-mail\tbob@example.org".
// - MailItem.SaveAs writes the message as MIME (.eml), whatever type is asked for.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MimeKit;

namespace Outlook
{
    public enum OlObjectClass { olUnknown = -1, olContact = 40, olMail = 43, olNote = 44, olTask = 48 }
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderJunk = 23 }
    public enum OlItemType { olMailItem = 0 }
    public enum OlSaveAsType { olMSG = 3 }

    internal static class Store
    {
        public const string Profile = "Outlook";

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("OUTLOOK_STORE");
                if (String.IsNullOrEmpty(root) || !Directory.Exists(root))
                    throw new COMException("No mail store: OUTLOOK_STORE must name a folder of .eml files");
                return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            }
        }

        public static string StoreID { get { return toHex(Path.GetFileName(Root)); } }

        public static string toHex(string text)
        {
            return BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");
        }

        public static string relPath(string full)
        {
            string rel = full.Substring(Root.Length).Replace(Path.DirectorySeparatorChar, '/');
            return rel == String.Empty ? "/" : rel;
        }

        public static object find(string entryID, object storeID, bool isFolder)
        {
            if (storeID is string && (string)storeID != String.Empty && !StoreID.Equals((string)storeID, StringComparison.OrdinalIgnoreCase))
                throw new COMException("The store could not be found.");
            byte[] id = new byte[entryID.Length / 2];
            for (int i = 0; i < id.Length; i++)
                id[i] = Convert.ToByte(entryID.Substring(i * 2, 2), 16);
            string path = Path.Combine(Root, Encoding.UTF8.GetString(id).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            if (isFolder && Directory.Exists(path)) return new MAPIFolder(path);
            if (!isFolder && File.Exists(path)) return new MailItem(path);
            throw new COMException("The item could not be found.");
        }

        public static void record(string action, string what)
        {
            File.AppendAllText(Path.Combine(Root, "outlook-actions.txt"), action + "\t" + what + "\n");
        }
    }

    public class Application
    {
        public NameSpace GetNamespace(string Type) { return new NameSpace(); }
        public object CreateItem(OlItemType ItemType) { return new MailItem(null); }
    }

    public class NameSpace
    {
        public string CurrentProfileName { get { return Store.Profile; } }

        public void Logon(object Profile, object Password, object ShowDialog, object NewSession)
        {
            string profile = Profile as string;
            if (!String.IsNullOrEmpty(profile) && profile != Store.Profile)
                throw new COMException("The profile " + profile + " does not exist.");
            string root = Store.Root;
        }

        public void Logoff() { }

        public Folders Folders { get { return new Folders(new string[] { Store.Root }); } }

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore)
        {
            return (MAPIFolder)Store.find(EntryIDFolder, EntryIDStore, true);
        }

        public object GetItemFromID(string EntryIDItem, object EntryIDStore)
        {
            return Store.find(EntryIDItem, EntryIDStore, false);
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            string path = Path.Combine(Store.Root, FolderType == OlDefaultFolders.olFolderDeletedItems ? "Deleted Items" : "Junk E-mail");
            if (!Directory.Exists(path)) throw new COMException("The folder could not be found.");
            return new MAPIFolder(path);
        }
    }

    public class Folders : IEnumerable
    {
        private readonly string[] dirs;
        internal Folders(string[] dirs) { this.dirs = dirs; }
        public IEnumerator GetEnumerator() { return dirs.Select(d => new MAPIFolder(d)).GetEnumerator(); }
    }

    public class MAPIFolder
    {
        private readonly string path;
        internal MAPIFolder(string path) { this.path = path; }

        public string Name { get { return Path.GetFileName(path); } }
        public string EntryID { get { return Store.toHex(Store.relPath(path)); } }
        public string StoreID { get { return Store.StoreID; } }
        public Folders Folders { get { return new Folders(Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal).ToArray()); } }
        public Items Items { get { return new Items(Directory.GetFiles(path, "*.eml").OrderBy(f => f, StringComparer.Ordinal).ToArray()); } }
        public void Display() { Store.record("display-folder", Store.relPath(path)); }
    }

    public class Items : IEnumerable
    {
        private readonly string[] files;
        internal Items(string[] files) { this.files = files; }
        public IEnumerator GetEnumerator() { return files.Select(f => new MailItem(f)).GetEnumerator(); }
    }

    public class MailItem
    {
        private readonly string path;   // null for a new mail
        private MimeMessage msg;
        internal MailItem(string path) { this.path = path; }

        private MimeMessage Msg
        {
            get
            {
                if (msg == null) msg = path == null ? new MimeMessage() : MimeMessage.Load(path);
                return msg;
            }
        }

        public OlObjectClass Class { get { return OlObjectClass.olMail; } }
        public string EntryID { get { return path == null ? String.Empty : Store.toHex(Store.relPath(path)); } }
        public DateTime LastModificationTime { get { return path == null ? DateTime.Now : File.GetLastWriteTime(path); } }
        public string Subject { get { return Msg.Subject ?? String.Empty; } }
        public string Body { get { return Msg.TextBody ?? String.Empty; } }
        public string HTMLBody { get { return Msg.HtmlBody ?? String.Empty; } }
        public string SenderEmailAddress
        {
            get
            {
                MailboxAddress from = Msg.From.Mailboxes.FirstOrDefault();
                return from == null ? String.Empty : from.Address;
            }
        }
        public Recipients Recipients { get { return new Recipients(Msg); } }
        public Attachments Attachments { get { return new Attachments(Msg); } }

        public void Display(object Modal)
        {
            if (path == null)
                Store.record("new-mail", String.Join("; ", Msg.To.Mailboxes.Select(m => m.Address)));
            else
                Store.record("display-item", Store.relPath(path));
        }

        public void SaveAs(string Path, object Type) { Msg.WriteTo(Path); }
    }

    public class Recipients : IEnumerable
    {
        private readonly MimeMessage msg;
        internal Recipients(MimeMessage msg) { this.msg = msg; }

        public Recipient Add(string Name)
        {
            msg.To.Add(new MailboxAddress(String.Empty, Name));
            return new Recipient(Name);
        }

        public IEnumerator GetEnumerator()
        {
            return msg.To.Mailboxes.Concat(msg.Cc.Mailboxes).Concat(msg.Bcc.Mailboxes).Select(m => new Recipient(m.Address)).GetEnumerator();
        }
    }

    public class Recipient
    {
        private readonly string address;
        internal Recipient(string address) { this.address = address; }
        public string Address { get { return address; } }
    }

    public class Attachments
    {
        private readonly MimePart[] parts;
        internal Attachments(MimeMessage msg) { parts = msg.Attachments.OfType<MimePart>().ToArray(); }

        public int Count { get { return parts.Length; } }
        public Attachment this[object Index] { get { return new Attachment(parts[Convert.ToInt32(Index) - 1]); } }
    }

    public class Attachment
    {
        private readonly MimePart part;
        internal Attachment(MimePart part) { this.part = part; }

        public string FileName { get { return part.FileName ?? String.Empty; } }

        public void SaveAsFile(string Path)
        {
            using (FileStream stream = File.Create(Path))
                part.Content.DecodeTo(stream);
        }
    }
}
