using System;

namespace Synopsis.Globals
{
   /// <summary>
   /// Kind of a location record; the value is byte 0 of the record, the same for writer and reader.
   /// The parts name the members differently: the aliases share one value.
   /// </summary>
   public enum LocationType : byte
   {
      Invalid=0, UNKNOWN=Invalid, unknown=Invalid,
      FileSystem=1, File=FileSystem, FILESYSTEM=FileSystem, filesystem=FileSystem, computer=FileSystem,
      OutlookEmail=2, Email=OutlookEmail, Outlook=OutlookEmail, email=OutlookEmail,
      IeCache=3, InternetExplorer=IeCache, ieCache=IeCache, cache=IeCache, WEB=IeCache,
      Url=4
   }

   public enum AddressType
   {
      FileSystem, FILE_SYSTEM=FileSystem, addr_file_system=FileSystem,
      FileDirectory, DIRECTORY=FileDirectory, addr_dir=FileDirectory,
      EmailMessage, EMAIL=EmailMessage, addr_email=EmailMessage, Outlook=EmailMessage,
      EmailAttachment, EMAIL_ATTACHMENT=EmailAttachment, addr_emailAttachment=EmailAttachment,
      EmailFolder, FOLDER=EmailFolder, addr_folder=EmailFolder, OutlookFolder=EmailFolder,
      Url, URL=Url, addr_url=Url
   }

   public enum StoreType {Email, File, Url}

   /// <summary>
   /// File type of a regular file, stored in 7 bits (the doc extension of a content entry).
   /// </summary>
   public enum FileType : byte
   {
      Invalid=0, UNKNOWN=Invalid,
      Txt=1, TXT=Txt,
      Word=2, DOC=Word,
      Excel=3, XLS=Excel,
      PowerPoint=4, PPT=PowerPoint,
      Pdf=5, PDF=Pdf,
      Music=6, MP3=Music,
      Link=7, URL=Link,
      Html=8, HTM=Html,
      Picture=9,
      Picasa=10
   }

   /// <summary>
   /// The content-type byte of a content entry.
   /// </summary>
   public enum ContentType : byte
   {
      FILENAME_ONLY=0,
      EMAIL_MESSAGE=1,
      EMAIL_ADR=2,
      EMAIL_FILE=3,
      FIREFOXHISTORY=4,
      PICASA_FILE=6,
      PIC_FILE=7,
      REGULAR_FILE=8
   }

   public class ContentTypes
   {
      public const byte file=(byte)ContentType.REGULAR_FILE;
   }

   public enum EmailObjectType : byte {Msg, Note, Task, Contact, EMAIL_OBJECT_TYPE_UNKNOWN}

   public enum KnownInternetSite {Google, Yahoo, Other}

   public class Constants
   {
      /// <summary>
      /// Type byte of an abstract record; EncryptedMask is a flag or'ed onto it.
      /// </summary>
      public enum AbstractType : byte {Text=1, EmailItem=2, SurfHistory=3, IM=4, Image=5, EncryptedMask=0x80}
   }

   public delegate void CheckedChanged();
}
