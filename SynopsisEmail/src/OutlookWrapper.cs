/*
 * Wraps the static OutlookAccess layer behind the EmailWrapper type. Each member except
 * getAttachment first checks ConfigMgr.isOutlookDisabled, and if Outlook is disabled returns a
 * neutral value (false, 0, an empty list or string, or nothing) instead of calling OutlookAccess.
 * Callers therefore see a disabled Outlook as an empty source, not as an error. The class keeps no
 * fields, so any session or message state lives in OutlookAccess.
 */
using System;
using System.Collections;
using Synopsis.Globals;
using System.Net.Mail;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Synopsis.Email
{
    public class OutlookWrapper : EmailWrapper
    {
        public OutlookWrapper()
        {
        }

        public void cacheFolderContents(ArrayList folders)
        {
            if (ConfigMgr.isOutlookDisabled()) { return; }

            OutlookAccess.cacheFolderContents(folders);
        }

        /// <summary>
        /// Returns 0 when disabled and leaves buffer untouched; otherwise OutlookAccess decides how
        /// buffer is filled and what the count means.
        /// </summary>
        public int getMsgIds(AddressFolder folder, ref byte[] buffer)
        {
            if (ConfigMgr.isOutlookDisabled()) { return 0; }
            return OutlookAccess.getMsgIds(folder, ref buffer);
        }

        public bool logon(string profile)
        {
            if (ConfigMgr.isOutlookDisabled()) { return false; }
            // Type.Missing is the standard marker for an omitted optional COM argument, so only
            // the profile name is supplied.
            return OutlookAccess.logon(profile, Type.Missing);
        }

        public bool logoff()
        {
            if (ConfigMgr.isOutlookDisabled()) { return false; }
            return OutlookAccess.logoff();
        }

        public ArrayList getAvailableProfiles()
        {
            if (ConfigMgr.isOutlookDisabled()) { return new ArrayList(); }
            return OutlookAccess.getAvailableProfiles();
        }

        public string getDefaultProfile()
        {
            if (ConfigMgr.isOutlookDisabled()) { return string.Empty; }
            return OutlookAccess.getDefaultProfile();
        }

        public ArrayList getDefaultExcludeFolders()
        {
            if (ConfigMgr.isOutlookDisabled()) { return new ArrayList(); }
            return OutlookAccess.getDefaultExcludeFolders();
        }

        public ArrayList getAllFolders(ArrayList excludeFolders)
        {
            if (ConfigMgr.isOutlookDisabled()) { return new ArrayList(); }
            return OutlookAccess.getAllFolders(excludeFolders);
        }

        public ArrayList getAllFolders()
        {
            if (ConfigMgr.isOutlookDisabled()) { return new ArrayList(); }
            return OutlookAccess.getAllFolders();
        }

        public ArrayList getRootFolders(Hashtable seenFolders)
        {
            if (ConfigMgr.isOutlookDisabled()) { return new ArrayList(); }
            return OutlookAccess.getRootFolders(seenFolders);
        }

        public ArrayList getSubFolders(AddressFolder folder, Hashtable seenFolders)
        {
            if (ConfigMgr.isOutlookDisabled()) { return new ArrayList(); }
            // OutlookAccess takes its arguments in the opposite order (seenFolders first, then
            // folder), so keep this order if either signature changes.
            return OutlookAccess.getDirectSubFolders(seenFolders, folder);
        }

        public bool getMessage(AddressEmail address, out OutlookObject obj, bool keepMessageOpen)
        {
            // The out parameter must be assigned on every path, so the disabled branch sets obj to
            // null before returning false.
            if (ConfigMgr.isOutlookDisabled()) { obj = null; return false; }
            return OutlookAccess.getMessage(address, out obj, keepMessageOpen);
        }

        /// <summary>
        /// Takes no message or address argument, so which message's attachment is read is decided
        /// inside OutlookAccess. This member forwards regardless of the disabled setting.
        /// </summary>
        public bool getAttachment(int attachmentNr, ref byte[] content, out int length, out uint totalSize, out string filename, out string saveToPath)
        {
            return OutlookAccess.getAttachment(attachmentNr, ref content, out length, out totalSize, out filename, out saveToPath);
        }

        public void launchFolder(AddressFolder adr)
        {
            if (ConfigMgr.isOutlookDisabled()) { return; }
            // A null address is ignored silently rather than passed on.
            if (adr != null)
            {
                OutlookAccess.launchFolder(adr.profile, adr.getItemIdString(), adr.getStoreIdString());
            }
        }

        public void newMailMsg(string emailAdr)
        {
            if (ConfigMgr.isOutlookDisabled()) { return; }
            if (emailAdr != null)
            {
                OutlookAccess.newMailMsg(emailAdr);
            }
        }

        public void launchObject(AddressEmail adr)
        {
            if (ConfigMgr.isOutlookDisabled()) { return; }
            if (adr != null)
            {
                OutlookAccess.launchObject(adr.profile, adr.getItemIdString(), adr.getStoreIdString());
            }
        }

        public bool saveAsObject(AddressEmail adr, string path)
        {
            if (ConfigMgr.isOutlookDisabled()) { return false; }
            // The && short-circuits, so OutlookAccess is not called for a null address and the
            // result is false.
            return adr != null && OutlookAccess.saveAsObject(adr.profile, adr.getItemIdString(), adr.getStoreIdString(), path);
        }

        public string extractAttachment(AddressEmailAttachment adr, string destDir)
        {
            // Callers must handle two different empty results: string.Empty when Outlook is
            // disabled, and null when adr is null.
            if (ConfigMgr.isOutlookDisabled()) { return string.Empty; }
            if (adr != null)
            {
                return OutlookAccess.extractAttachment(destDir, adr.profile, adr.getItemIdString(), adr.getStoreIdString(), adr.nThElem);
            }
            else
            {
                return null;
            }
        }
    }
}
