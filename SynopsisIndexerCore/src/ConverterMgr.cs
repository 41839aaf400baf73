using System;
using Synopsis.Globals;
using Synopsis.IndexerCore;
using System.IO;
using System.Text;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Chooses which files and e-mail attachments can be turned into text and sends each one to the
    /// converter for its file type.
    /// </summary>
    public class ConverterMgr
    {
        
        const int       maxTextLenEmail         =       1000000;
        
        /// <summary>
        /// Standard constructor
        /// </summary>
        public ConverterMgr ()
        {
            
        }

        /// <summary>
        /// An attachment counts as convertible when its extension maps to a known type. Picasa
        /// files are refused here because one only counts by its exact file name, and an attachment
        /// has no place in an album folder.
        /// </summary>
        public static bool          canConvertEmail                 (string filename)
        {
            string extension    =       Path.GetExtension (filename);
            FileType    type    =       ContentUtils.convertExtensionToFileType (extension);
            
            if ((type == FileType.Invalid) || 
                (type == FileType.Picasa))
                return  false;
            return  true;
        }

        public static bool          canConvert                      (string filename)
        {
            string extension    =       Path.GetExtension (filename);
            FileType    type    =       ContentUtils.convertExtensionToFileType (extension);
            
            if (type ==  FileType.Picasa )
            {
                // A Picasa file is accepted only when the name, compared without regard to case,
                // is exactly "picasa.ini". A path with a folder in front never matches, so callers
                // must pass the bare file name.
                if (string.Compare (filename, "picasa.ini", true) == 0)
                    return  true;
                else
                    return  false;
            }
            else
            {
                if (type != FileType.Invalid)
                    return  true;
                else
                    return  false;
            }
        }

        /// <summary>
        /// This makes the same case-insensitive full-name match as canConvert, so a bare file name
        /// is needed here too.
        /// </summary>
        public static bool          isPicasaInfo                    (string filename)
        {
            if (string.Compare (filename, "picasa.ini", true) == 0)
                return  true;
            return  false;
        }

        public static bool          isPictureExtension              (string extension)
        {
            if (ContentUtils.convertExtensionToFileType (extension) == FileType.Picture)
                return true;
            
            return false;
        }


        /// <summary>
        /// Converts the content of objects email to text representation
        /// </summary>
        /// <param name="obj">the outlook object to convert to text</param>
        /// <param name="convertedData">converted data will be written into this buffer</param>
        /// <returns>the amount of bytes in convertedData</returns>
        public static int           convertEmail            (OutlookObject obj, ref byte []      convertedData)
        {
            if (obj == null)
                return  0;

            // Returns 0 for a null object or empty text. The caller's buffer is then left as it
            // was.
            string     wholeText          =       obj.asString ();
            if (wholeText == null || wholeText == string.Empty)
                return  0;

            // The cap counts UTF-16 chars, not bytes. Up to 1,000,000 chars can still become up to
            // about 3,000,000 UTF-8 bytes. A surrogate pair on the cut is left out whole.
            if (wholeText.Length > maxTextLenEmail)
                wholeText               =       wholeText.Substring (0, char.IsHighSurrogate (wholeText [maxTextLenEmail - 1]) ? maxTextLenEmail - 1 : maxTextLenEmail);

            // The encoder writes no BOM and throws on invalid surrogates. A throw here is not
            // caught and goes up to the caller.
            System.Text.UTF8Encoding enc =       new UTF8Encoding (false, true);
            int     length              =       enc.GetByteCount (wholeText);
            // The buffer is replaced only when it is too small. That is why it is passed by ref,
            // and why bytes past the returned count can hold old data.
            if (convertedData == null || convertedData.Length < length)
                convertedData = new byte [length];

            return  enc.GetBytes (wholeText, 0, wholeText.Length, convertedData, 0); 
        }
        
        /// <summary>
        /// Converts all content definied by fileDir and fileExtension to plain text
        /// </summary>
        /// <param name="fileData">the content itself. can be null depending on fileExtension</param>
        /// <param name="length">the length of the content</param>
        /// <param name="convertedData">convert and separate data will be written into this stream</param>
        /// <param name="fileExtension">here you are: ._DOC,_XLS,_PPT or _TXT to help to decide whether we go for the bits in fileData</param>
        /// <param name="fileDir">the file dir in case of pdf</param>
        /// <returns>the amount of bytes in convertedData</returns>
        public static int           convert
            (
                 byte []        fileData,
                 int            length,
                 byte []        convertedData,
                 string         fileExtension,
                 string         fileDir,
                 string         metaInfo
            )
        {
            // The converters write into convertedData starting at offset 0 and never resize it.
            // Their return value is the number of valid bytes.
            int     retVal          =   0;
            FileType    type    =       ContentUtils.convertExtensionToFileType (fileExtension);
            
            try
            {
                switch (type)
                {
                    case    FileType.Pdf:
                        // PDF is read from its path in fileDir, not from fileData. The extracted
                        // text is still written into convertedData.
                        retVal  =   new ConverterPdf ().process  (fileDir, convertedData);
                        break;

                    case    FileType.Txt:
                        retVal  =   new ConverterTxt ().process  (fileData, length, convertedData);
                        break;
                    
                    case    FileType.Word:
                        retVal  =   new ConverterDoc ().process  (fileData, length, convertedData);
                        break;
                        
                    case    FileType.Excel:
                        retVal  =   new ConverterXls ().process  (fileData, length, convertedData);
                        break;
    
                    case    FileType.PowerPoint:
                        retVal  =   new ConverterPpt ().process  (fileData, length, convertedData);
                        break;
                        
                    case    FileType.Music:
                        retVal  =   new ConverterMp3 ().process (fileData, length, convertedData);
                        break;
                        
                    case    FileType.Link:
                        // fileDir is passed on so the shortcut's file name can be indexed together
                        // with its host.
                        retVal  =   new ConverterUrl ().process (fileData, length, convertedData, fileDir);
                        break;
                        
                    case    FileType.Picture:
                        retVal  =   new ConverterPic ().process (fileData, length, convertedData);
                        break;

                    case    FileType.Picasa:
                        retVal  =   new ConverterPicasa ().process (fileData, length, convertedData);
                        break;
                        
                    case    FileType.Html:
                        retVal  =   new ConverterHtml  ().process (fileData, length, convertedData);
                        break;
                        
                    default:
                        Logging.warnMsg ("could not convert extension " + fileExtension, null);
                        break;
                }
            }
            catch (Exception excp)
            {
                // Any exception in a converter is logged and reported as 0 bytes, so a single bad
                // file does not stop indexing.
                Logging.errMsg ("error in indexing ", excp);
                return  0;
            }
            
            // A negative result is logged here but still returned. The Txt converter returns -1 on
            // error.
            if (retVal <= 0)
                Logging.infoMsg ("Conversion finished with 0 bytes", null);
            
            return  retVal;
        }

    }
}
