/*
 * Reads a .url shortcut from memory line by line and looks for the first line starting with "URL="
 * that comes after the "[InternetShortcut]" header. It writes the file name and that URL's host,
 * each followed by a newline, as UTF-8 into text. If no such line is found, only the bare file
 * name is written. Any exception is logged and yields 0, for example a URL that Uri cannot parse
 * or a text buffer too small for the output.
 */
using System;
using System.Text;
using Synopsis.Globals;
using System.IO;

namespace Synopsis.IndexerCore
{
    public class ConverterUrl
    {
        public ConverterUrl ()
        {
            
        }
        
        /// <summary>
        /// Processes the contents of a .url file
        /// </summary>
        /// <param name="content">content of the .url file to process</param>
        ///<param name="text">content deliverd</param>
        /// <returns>amount of bytes written to text</returns>
        public int     process  (byte[]    content,
                                 int     len,
                                 byte []      text,            
                                    string          filePath
                                )
        {
            try
            {
                string          foundUrl    =       string.Empty;
                string          fileName    =       Path.GetFileNameWithoutExtension (filePath);
                    
                // An empty file returns 0 before the file name is used, so it adds no text at all.
                if (len == 0)
                    return 0;
                
                // set up stream reader to iterate through file content
                MemoryStream    stream      =       new MemoryStream (content, 0, len, false);
                StreamReader    reader      =       new StreamReader (stream);
                bool            foundUrlTag =       false;
                bool            reachedUrlTags      =   false;
                
                while ((reader.Peek() >= 0) && (!foundUrlTag))
                {                    
                    string          line    =       reader.ReadLine ();
                    if (reachedUrlTags)
                    {
                        // A "URL=" line before the header is ignored, and the loop ends at the
                        // first match after it.
                        if (line.IndexOf ("URL=") == 0)
                        {
                            // get the path pointed to and set extension url
                            foundUrl        =       line.Substring (4);
                            foundUrlTag     =       true;
                        }
                    }
                    else
                    {
                        if (line.IndexOf ("[InternetShortcut]") == 0)
                            reachedUrlTags      =   true;
                    }

                }
                
                // create output string depending on wehther we found an url or not
                string  outputString    =   null;
                if (!foundUrlTag)
                {
                    Logging.warnMsg ("found no url in .url file", null);
                    outputString        =       fileName;
                }
                else
                {
                    // Only the host part of the URL is kept; the scheme, path and query are
                    // dropped.
                    string  host =       new Uri (foundUrl).Host;
                    // A file named News.url with host h gives "News\nh\n".
                    outputString    =   fileName + "\n" + host + "\n";
                }
                
                UTF8Encoding    encoder     =       new UTF8Encoding (false, true);
                
                // The result counts bytes, not chars, so a non-ASCII name takes more bytes than
                // its length. The encoder throws on invalid surrogates, and that exception is
                // caught below.
                return  encoder.GetBytes (outputString, 0, outputString.Length, text, 0);
            }
            catch (Exception excp)
            {
                Logging.errMsg ("could not convert url file", excp);
                return 0;
            }
        }
    }
}
