using System;
using System.Collections;

namespace Synopsis.Globals
{
   /// <summary>
   /// Access to a mail store, as the indexer, the search window and the wizard use it.
   /// </summary>
   public interface EmailWrapper
   {
      void cacheFolderContents(ArrayList folders);
      int getMsgIds(AddressFolder folder, ref byte[] buffer);
      bool logon(string profile);
      bool logoff();
      ArrayList getAvailableProfiles();
      string getDefaultProfile();
      ArrayList getDefaultExcludeFolders();
      ArrayList getAllFolders(ArrayList excludeFolders);
      ArrayList getAllFolders();
      ArrayList getRootFolders(Hashtable seenFolders);
      ArrayList getSubFolders(AddressFolder folder, Hashtable seenFolders);
      bool getMessage(AddressEmail address, out OutlookObject obj, bool keepMessageOpen);
      bool getAttachment(int attachmentNr, ref byte[] content, out int length, out uint totalSize, out string filename, out string saveToPath);
      void launchFolder(AddressFolder adr);
      void newMailMsg(string emailAdr);
      void launchObject(AddressEmail adr);
      bool saveAsObject(AddressEmail adr, string path);
      string extractAttachment(AddressEmailAttachment adr, string destDir);
   }

   /// <summary>
   /// One item of the mail store: its texts for the index and the abstract.
   /// </summary>
   public class OutlookObject
   {
      public string headline=string.Empty;     // subject
      public string subtitle=string.Empty;     // body excerpt
      public string addtlText1=string.Empty;   // sender
      public string addtlText2=string.Empty;   // recipients
      public string body=string.Empty;
      public EmailObjectType type=EmailObjectType.Msg;
      public int numAttachments=0;

      public string asString()
      {
         return headline+"\n"+addtlText1+"\n"+addtlText2+"\n"+body;
      }
      public int headlineToArray(ref byte[] content,int start,int maxChars)
      {
         return StringUtils.stringToArray(headline,ref content,start,maxChars);
      }
      public int subtitleToArray(ref byte[] content,int start,int maxChars)
      {
         return StringUtils.stringToArray(subtitle,ref content,start,maxChars);
      }
      public int addtlText1ToArray(ref byte[] content,int start,int maxChars)
      {
         return StringUtils.stringToArray(addtlText1,ref content,start,maxChars);
      }
      public int addtlText2ToArray(ref byte[] content,int start,int maxChars)
      {
         return StringUtils.stringToArray(addtlText2,ref content,start,maxChars);
      }
   }

   /// <summary>
   /// An attachment as a location record keeps it; filenameArr holds the UTF-8 file name.
   /// </summary>
   public class OutlookAttachment
   {
      public uint contentID;
      public uint filenameID;
      public byte[] filenameArr;
   }
}
