using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Outlook;
using Redemption;
using Synopsis.Globals;

namespace Synopsis.Email
{
    /// <summary>
    /// The only code that talks to Outlook, and to Redemption for reading a folder's message ids
    /// in one table. OutlookWrapper calls it. One session is kept from logon to logoff; a call
    /// that finds no session logs on with the profile it is given (or the last one used).
    /// Folders and messages are addressed by their entry id and store id (the hex forms of
    /// AddressEmail); attachments by their 0-based position in the message.
    /// </summary>
    public static class OutlookAccess
    {
        private static Application app;
        private static NameSpace session;
        private static string curProfile;
        // folder unique id -> its Items, filled by cacheFolderContents and used by getMsgIds
        private static Hashtable folderContents = new Hashtable();
        // the message getMessage left open for getAttachment
        private static MailItem openMsg;
        private const int maxSubtitleChars = 1000;

        /// <summary>
        /// An empty profile logs on to the default one. The password is passed on as it is.
        /// </summary>
        public static bool logon(string profile, object password)
        {
            try
            {
                if (app == null) app = new Application();
                session = app.GetNamespace("MAPI");
                session.Logon(profile, password, false, false);
                curProfile = String.IsNullOrEmpty(profile) ? session.CurrentProfileName : profile;
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not logon with profile " + profile, e);
                session = null;
                return false;
            }
        }

        /// <summary>
        /// Also forgets the cached folder contents and the open message. Without a session there is
        /// nothing to do and it returns true.
        /// </summary>
        public static bool logoff()
        {
            folderContents.Clear();
            openMsg = null;
            if (session == null) return true;
            try
            {
                session.Logoff();
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not logoff", e);
                return false;
            }
            finally
            {
                session = null;
            }
        }

        private static bool ensureSession(string profile)
        {
            return session != null || logon(String.IsNullOrEmpty(profile) ? curProfile : profile, Type.Missing);
        }

        public static ArrayList getAvailableProfiles()
        {
            ArrayList profiles = new ArrayList();
            string profile = getDefaultProfile();
            if (profile != String.Empty) profiles.Add(profile);
            return profiles;
        }

        public static string getDefaultProfile()
        {
            try
            {
                if (app == null) app = new Application();
                return app.GetNamespace("MAPI").CurrentProfileName;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get default profile", e);
                return String.Empty;
            }
        }

        /// <summary>
        /// Deleted Items and Junk E-mail, as far as the store has them.
        /// </summary>
        public static ArrayList getDefaultExcludeFolders()
        {
            ArrayList folders = new ArrayList();
            if (!ensureSession(curProfile)) return folders;
            foreach (OlDefaultFolders kind in new OlDefaultFolders[] { OlDefaultFolders.olFolderDeletedItems, OlDefaultFolders.olFolderJunk })
            {
                try
                {
                    folders.Add(toAddress(session.GetDefaultFolder(kind)));
                }
                catch (Exception e)
                {
                    Logging.infoMsg("no default folder " + kind, e);
                }
            }
            return folders;
        }

        /// <summary>
        /// Every folder of every store, parents before children. A folder in excludeFolders (by
        /// unique id) is left out, its subfolders are not.
        /// </summary>
        public static ArrayList getAllFolders(ArrayList excludeFolders)
        {
            Hashtable excluded = new Hashtable();
            if (excludeFolders != null)
                foreach (AddressFolder folder in excludeFolders)
                    excluded[folder.getUniqueId()] = folder;
            ArrayList folders = new ArrayList();
            Hashtable seen = new Hashtable();
            ArrayList todo = getRootFolders(seen);
            for (int i = 0; i < todo.Count; i++)
            {
                AddressFolder folder = (AddressFolder)todo[i];
                if (!excluded.ContainsKey(folder.getUniqueId())) folders.Add(folder);
                todo.AddRange(getDirectSubFolders(seen, folder));
            }
            return folders;
        }

        public static ArrayList getAllFolders()
        {
            return getAllFolders(null);
        }

        /// <summary>
        /// The top folder of each store. A folder whose unique id is already a key of seenFolders
        /// is skipped; the others are added to it.
        /// </summary>
        public static ArrayList getRootFolders(Hashtable seenFolders)
        {
            ArrayList folders = new ArrayList();
            try
            {
                if (ensureSession(curProfile)) addFolders(session.Folders, seenFolders, folders);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get root folders", e);
            }
            return folders;
        }

        public static ArrayList getDirectSubFolders(Hashtable seenFolders, AddressFolder folder)
        {
            ArrayList folders = new ArrayList();
            try
            {
                if (ensureSession(folder.profile)) addFolders(getFolder(folder).Folders, seenFolders, folders);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get subfolders of " + folder.folderName, e);
            }
            return folders;
        }

        private static void addFolders(Folders children, Hashtable seenFolders, ArrayList folders)
        {
            foreach (MAPIFolder child in children)
            {
                AddressFolder adr = toAddress(child);
                if (seenFolders != null)
                {
                    if (seenFolders.ContainsKey(adr.getUniqueId())) continue;
                    seenFolders[adr.getUniqueId()] = adr;
                }
                folders.Add(adr);
            }
        }

        private static AddressFolder toAddress(MAPIFolder folder)
        {
            AddressFolder adr = new AddressFolder();
            adr.profile = curProfile;
            adr.folderName = folder.Name;
            adr.setItemIdString(folder.EntryID);
            adr.setStoreIdString(folder.StoreID);
            return adr;
        }

        private static MAPIFolder getFolder(AddressFolder folder)
        {
            return session.GetFolderFromID(folder.getItemIdString(), folder.getStoreIdString());
        }

        public static void cacheFolderContents(ArrayList folders)
        {
            if (folders == null) return;
            foreach (AddressFolder folder in folders)
            {
                try
                {
                    if (ensureSession(folder.profile)) folderContents[folder.getUniqueId()] = getFolder(folder).Items;
                }
                catch (Exception e)
                {
                    Logging.errMsg("could not cache folder " + folder.folderName, e);
                }
            }
        }

        /// <summary>
        /// Writes one row per item of the folder from buffer[0] on, through EmailUtils.writeMapiRow:
        /// [id length][entry id][8 bytes of the last modification ticks]. Returns the number of bytes
        /// written (0 for none or on error); buffer may be replaced by a larger one.
        /// </summary>
        public static int getMsgIds(AddressFolder folder, ref byte[] buffer)
        {
            int pos = 0;
            try
            {
                if (!ensureSession(folder.profile)) return 0;
                Items items = (Items)folderContents[folder.getUniqueId()];
                if (items == null) items = getFolder(folder).Items;
                MAPITable table = new MAPITable();
                table.Item = items;
                table.Columns = new object[] { EmailConsts.PR_ENTRYID, EmailConsts.PR_LAST_MODIFICATION_TIME };
                table.GoToFirst();
                for (object row = table.GetRow(); row != null; row = table.GetRow())
                    EmailUtils.writeMapiRow((System.Array)row, ref buffer, ref pos);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get msg ids of " + folder.folderName, e);
            }
            return pos;
        }

        /// <summary>
        /// obj gets the subject, a body excerpt, the sender's address, the recipients' addresses
        /// (separated by "; "), the body as text, the item type and the number of attachments.
        /// With keepMessageOpen the message stays open for getAttachment.
        /// </summary>
        public static bool getMessage(AddressEmail address, out OutlookObject obj, bool keepMessageOpen)
        {
            obj = null;
            openMsg = null;
            try
            {
                if (!ensureSession(address.profile)) return false;
                object item = session.GetItemFromID(address.getItemIdString(), address.getStoreIdString());
                MailItem mail = item as MailItem;
                if (mail == null) return false;
                obj = new OutlookObject();
                switch (EmailUtils.getObjectClass(item))
                {
                    case OlObjectClass.olMail: obj.type = EmailObjectType.Msg; break;
                    case OlObjectClass.olNote: obj.type = EmailObjectType.Note; break;
                    case OlObjectClass.olTask: obj.type = EmailObjectType.Task; break;
                    case OlObjectClass.olContact: obj.type = EmailObjectType.Contact; break;
                    default: obj.type = EmailObjectType.EMAIL_OBJECT_TYPE_UNKNOWN; break;
                }
                obj.headline = mail.Subject;
                obj.body = mail.Body;
                if (String.IsNullOrEmpty(obj.body)) obj.body = EmailUtils.convertHtmlToTxt(mail.HTMLBody);
                string excerpt = Regex.Replace(obj.body, "\\s+", " ").Trim();
                obj.subtitle = excerpt.Length > maxSubtitleChars ? excerpt.Substring(0, maxSubtitleChars) : excerpt;
                obj.addtlText1 = mail.SenderEmailAddress;
                StringBuilder recipients = new StringBuilder();
                foreach (Recipient recipient in mail.Recipients)
                {
                    if (recipients.Length > 0) recipients.Append("; ");
                    recipients.Append(recipient.Address);
                }
                obj.addtlText2 = recipients.ToString();
                obj.numAttachments = mail.Attachments.Count;
                if (keepMessageOpen) openMsg = mail;
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get message " + address.getItemIdString(), e);
                obj = null;
                return false;
            }
        }

        /// <summary>
        /// Saves attachment attachmentNr (0-based) of the message getMessage left open into
        /// "mailatt" under the temp folder (saveToPath, which the caller may delete) and reads it
        /// whole into content, which is replaced by a larger array when it is too small.
        /// </summary>
        public static bool getAttachment(int attachmentNr, ref byte[] content, out int length, out uint totalSize, out string filename, out string saveToPath)
        {
            length = 0;
            totalSize = 0;
            filename = String.Empty;
            saveToPath = String.Empty;
            try
            {
                if (openMsg == null || attachmentNr < 0 || attachmentNr >= openMsg.Attachments.Count) return false;
                Attachment att = openMsg.Attachments[attachmentNr + 1];
                filename = att.FileName;
                string dir = Path.Combine(ConfigMgr.tempDir(), "mailatt");
                Directory.CreateDirectory(dir);
                saveToPath = Path.Combine(dir, filename);
                att.SaveAsFile(saveToPath);
                byte[] data = File.ReadAllBytes(saveToPath);
                if (content == null || content.Length < data.Length) content = new byte[data.Length];
                Array.Copy(data, content, data.Length);
                length = data.Length;
                totalSize = (uint)data.Length;
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not get attachment " + attachmentNr, e);
                return false;
            }
        }

        public static void launchFolder(string profile, string itemId, string storeId)
        {
            try
            {
                if (ensureSession(profile)) session.GetFolderFromID(itemId, storeId).Display();
            }
            catch (Exception e)
            {
                Logging.errMsg("could not launch folder", e);
            }
        }

        public static void launchObject(string profile, string itemId, string storeId)
        {
            try
            {
                if (ensureSession(profile)) ((MailItem)session.GetItemFromID(itemId, storeId)).Display(false);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not launch item", e);
            }
        }

        public static void newMailMsg(string emailAdr)
        {
            try
            {
                if (app == null) app = new Application();
                MailItem mail = (MailItem)app.CreateItem(OlItemType.olMailItem);
                mail.Recipients.Add(emailAdr);
                mail.Display(false);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not create new mail to " + emailAdr, e);
            }
        }

        public static bool saveAsObject(string profile, string itemId, string storeId, string path)
        {
            try
            {
                if (!ensureSession(profile)) return false;
                ((MailItem)session.GetItemFromID(itemId, storeId)).SaveAs(path, OlSaveAsType.olMSG);
                return true;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not save item to " + path, e);
                return false;
            }
        }

        /// <summary>
        /// Saves attachment nThElem (0-based) of the message into destDir under its own file name
        /// and returns the file's path, or null on failure.
        /// </summary>
        public static string extractAttachment(string destDir, string profile, string itemId, string storeId, int nThElem)
        {
            try
            {
                if (!ensureSession(profile)) return null;
                Attachment att = ((MailItem)session.GetItemFromID(itemId, storeId)).Attachments[nThElem + 1];
                Directory.CreateDirectory(destDir);
                string path = Path.Combine(destDir, att.FileName);
                att.SaveAsFile(path);
                return path;
            }
            catch (Exception e)
            {
                Logging.errMsg("could not extract attachment " + nThElem, e);
                return null;
            }
        }
    }
}
