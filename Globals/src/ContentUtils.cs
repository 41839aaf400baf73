using System;
using System.Text;

namespace Synopsis.Globals
{
   /// <summary>
   /// What each content type of a content entry holds, the file type of an extension, and the
   /// display texts for both.
   /// </summary>
   public static class ContentUtils
   {
      /// <summary>
      /// Text keys indexed by content type 0..7; type 5 is unused. Types 8..15 are files.
      /// </summary>
      private static readonly string[] headerKeys={"header_filename","header_email","header_emailadr",
         "header_emailfile","header_surfhistory",null,"header_picasa","header_picture"};

      /// <summary>
      /// Text keys indexed by FileType.
      /// </summary>
      private static readonly string[] fileTypeKeys={"filetype_other","filetype_txt","filetype_word",
         "filetype_excel","filetype_powerpoint","filetype_pdf","filetype_music","filetype_link",
         "filetype_html","filetype_picture","filetype_picasa"};

      /// <summary>
      /// Maps ".ext" (any case) to its file type; Invalid when no converter handles it. ".ini" is
      /// Picasa, as only the file picasa.ini is indexed as a Picasa album.
      /// </summary>
      public static FileType convertExtensionToFileType(string extension)
      {
         switch (extension==null ? string.Empty : extension.ToLower())
         {
            case ".txt": return FileType.Txt;
            case ".doc": return FileType.Word;
            case ".xls": return FileType.Excel;
            case ".ppt": case ".pps": return FileType.PowerPoint;
            case ".pdf": return FileType.Pdf;
            case ".mp3": return FileType.Music;
            case ".url": return FileType.Link;
            case ".htm": case ".html": return FileType.Html;
            case ".jpg": case ".jpeg": case ".gif": case ".png": case ".bmp": return FileType.Picture;
            case ".ini": return FileType.Picasa;
         }
         return FileType.Invalid;
      }

      /// <summary>
      /// Regular files have content type 8; the upper types 9..15 count as files as well.
      /// </summary>
      public static bool isFile(int contentType)
      {
         return (contentType & 8)!=0;
      }

      /// <summary>
      /// Every content type stores locations except e-mail addresses.
      /// </summary>
      public static bool hasLocation(int contentType)
      {
         return contentType!=(int)ContentType.EMAIL_ADR;
      }

      public static bool hasThumbnail(int contentType)
      {
         return contentType==(int)ContentType.PIC_FILE;
      }

      /// <summary>
      /// File names and pictures have no text abstract.
      /// </summary>
      public static bool hasAbstract(int contentType)
      {
         return contentType!=(int)ContentType.FILENAME_ONLY && contentType!=(int)ContentType.PIC_FILE;
      }

      /// <summary>
      /// Section title of a content type, e.g. "Files"; empty for the unused type 5.
      /// </summary>
      public static string getHeaderFromContentType(int contentType)
      {
         if (isFile(contentType))
            return ContentAccess.getString("header_file");
         if (contentType<0 || contentType>=headerKeys.Length || headerKeys[contentType]==null)
            return string.Empty;
         return ContentAccess.getString(headerKeys[contentType]);
      }

      /// <summary>
      /// Remark under a section on how many hits could not be shown.
      /// </summary>
      public static string getTextItemsSkipped(int numItemsSkipped)
      {
         return string.Format(ContentAccess.getString("items_skipped"),numItemsSkipped);
      }

      /// <summary>
      /// Description of an extension filter: the text of its file type, or e.g. "AVI files" for
      /// an extension without one.
      /// </summary>
      public static string convertExtensionToFullText(string extension)
      {
         FileType type=convertExtensionToFileType(extension);
         if (type!=FileType.Invalid)
            return convertFileTypeToFullText(type);
         return string.Format(ContentAccess.getString("filetype_extension"),(extension==null ? string.Empty : extension.TrimStart('.').ToUpper()));
      }

      public static string convertFileTypeToFullText(FileType type)
      {
         if ((int)type>=fileTypeKeys.Length)
            return ContentAccess.getString("filetype_other");
         return ContentAccess.getString(fileTypeKeys[(int)type]);
      }

      /// <summary>
      /// Lists the section titles of all content types marked in the 16-slot filter array,
      /// separated by ", ".
      /// </summary>
      public static string convertContentTypeToFullText(byte[] validContentType)
      {
         StringBuilder text=new StringBuilder();
         for (int i=0;validContentType!=null && i<validContentType.Length;i++)
         {
            string header=validContentType[i]>0 ? getHeaderFromContentType(i) : string.Empty;
            if (header==string.Empty)
               continue;
            if (text.Length>0)
               text.Append(", ");
            text.Append(header);
         }
         return text.ToString();
      }
   }
}
