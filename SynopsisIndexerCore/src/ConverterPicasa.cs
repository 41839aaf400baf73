using System;
using System.Text;
using Synopsis.Globals;
using System.IO;

namespace Synopsis.IndexerCore
{
    /// <summary>
    /// Keeps only the values of name=, description= and category= lines. Section headers and all
    /// other keys are dropped.
    /// </summary>
    public class ConverterPicasa
    {
        public ConverterPicasa ()
        {
            
        }
        
        /// <summary>
        /// processes a picasa info file
        /// </summary>
        /// <param name="content">content of picasa info file</param>
        /// <returns>amount of bytes written to text, the text content of picasa.ini file without section names and keys</returns>
        public int    process (    byte[]    content,
                                  int     len,
                                  byte []      text           
        )
        {
            // The encoder throws on invalid surrogates or a full text buffer. The catch keeps the
            // values written before.
            int             posText =       0;
            try
            {
                System.Text.UTF8Encoding enc =   new UTF8Encoding (false, true);
                
                MemoryStream    stream  =       new MemoryStream (content, 0, len, false);
                // Content is decoded as UTF-8 with BOM detection. Bytes that are not UTF-8 become
                // U+FFFD.
                StreamReader    reader  =       new StreamReader (stream, System.Text.Encoding.UTF8);
                
                while (reader.Peek () >= 0) 
                {
                    string      line    =       reader.ReadLine ();
                    // Key prefixes are matched with case and at the start of the line. A key with
                    // no value is skipped by the length test.
                    if (line.StartsWith ("name=") && (line.Length > 5))
                    {                       
                        posText +=    enc.GetBytes (line, 5, line.Length - 5, text, posText);
                        text [posText] =    (byte)    '\r';
                        posText++;                   
                    }
                    else if (line.StartsWith ("description=") && (line.Length > 12))
                    {                     
                        posText +=    enc.GetBytes (line, 12, line.Length - 12, text, posText);
                        text [posText] =    (byte)    '\r';
                        posText++;
                    }
                    else if (line.StartsWith ("category=") && (line.Length > 9))
                    {   
                        posText +=    enc.GetBytes (line, 9, line.Length - 9, text, posText);
                        text [posText] =    (byte)    '\r';
                        posText++;
                    }
                }
                
                stream.Close ();

                return  posText;
            }
            catch (Exception excp)
            {
                Logging.errMsg ("conversion picasa", excp);
                return posText;
            }
        }
    }
}
